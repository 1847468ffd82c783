/*
 * Turns JSON text into nested Dictionary, List, string, double, bool and null values by recursive
 * descent over one shared index, then offers typed getters that read those trees with fallbacks.
 * Each reader advances the ref index past what it consumed, so its caller carries on right after
 * that value. The getters never throw on a missing or mistyped key, and the config classes fill
 * their fields through them.
 */
using System;
using System.Collections.Generic;

namespace Rift.Config
{
    // 외부 파서 없이 JSON을 읽는 최소 리더. 결과는
    // Dictionary<string,object> / List<object> / string / double / bool / null 로 표현된다.
    internal static class RiftJson
    {
        /// <summary>
        /// Only the first value is read and any text after it is ignored, so "{} x" returns an
        /// empty dictionary; empty or all-whitespace input throws FormatException from ParseValue.
        /// </summary>
        internal static object Parse(string json)
        {
            int i = 0;
            SkipWhitespace(json, ref i);
            return ParseValue(json, ref i);
        }

        /// <summary>
        /// Any character that does not open an object, array, string or literal falls through to
        /// ParseNumber, where a stray character ends in a FormatException from double.Parse.
        /// </summary>
        private static object ParseValue(string s, ref int i)
        {
            SkipWhitespace(s, ref i);
            if (i >= s.Length) throw new FormatException("Unexpected end of JSON");
            char c = s[i];
            if (c == '{') return ParseObject(s, ref i);
            if (c == '[') return ParseArray(s, ref i);
            if (c == '"') return ParseString(s, ref i);
            // The literal must match exactly and in lower case, so "True" or "tru" throws.
            if (c == 't') { Expect(s, ref i, "true"); return true; }
            if (c == 'f') { Expect(s, ref i, "false"); return false; }
            if (c == 'n') { Expect(s, ref i, "null"); return null; }
            return ParseNumber(s, ref i);
        }

        private static Dictionary<string, object> ParseObject(string s, ref int i)
        {
            var dict = new Dictionary<string, object>();
            i++; // {
            SkipWhitespace(s, ref i);
            if (i < s.Length && s[i] == '}')
            {
                i++;
                return dict;
            }
            while (true)
            {
                SkipWhitespace(s, ref i);
                // Keys must be quoted strings; a trailing comma as in {"a":1,} arrives here at '}'
                // and throws.
                string key = ParseString(s, ref i);
                SkipWhitespace(s, ref i);
                if (s[i] != ':') throw new FormatException($"Expected ':' at {i}");
                i++;
                object val = ParseValue(s, ref i);
                // A repeated key overwrites the earlier value, so the last one wins.
                dict[key] = val;
                SkipWhitespace(s, ref i);
                if (i >= s.Length) throw new FormatException("Unexpected end of JSON object");
                if (s[i] == ',') { i++; continue; }
                if (s[i] == '}') { i++; break; }
                throw new FormatException($"Expected ',' or '}}' at {i}");
            }
            return dict;
        }

        private static List<object> ParseArray(string s, ref int i)
        {
            var list = new List<object>();
            i++; // [
            SkipWhitespace(s, ref i);
            if (i < s.Length && s[i] == ']')
            {
                i++;
                return list;
            }
            while (true)
            {
                // In [1,] the value after the comma starts at ']', which falls through to
                // ParseNumber and fails on an empty number.
                list.Add(ParseValue(s, ref i));
                SkipWhitespace(s, ref i);
                if (i >= s.Length) throw new FormatException("Unexpected end of JSON array");
                if (s[i] == ',') { i++; continue; }
                if (s[i] == ']') { i++; break; }
                throw new FormatException($"Expected ',' or ']' at {i}");
            }
            return list;
        }

        private static string ParseString(string s, ref int i)
        {
            if (s[i] != '"') throw new FormatException($"Expected '\"' at {i}");
            i++;
            var sb = new System.Text.StringBuilder();
            while (s[i] != '"')
            {
                char c = s[i];
                if (c == '\\')
                {
                    i++;
                    char esc = s[i];
                    switch (esc)
                    {
                        case '"': sb.Append('"'); break;
                        case '\\': sb.Append('\\'); break;
                        case '/': sb.Append('/'); break;
                        case 'n': sb.Append('\n'); break;
                        case 't': sb.Append('\t'); break;
                        case 'r': sb.Append('\r'); break;
                        case 'b': sb.Append('\b'); break;
                        case 'f': sb.Append('\f'); break;
                        case 'u':
                            string hex = s.Substring(i + 1, 4);
                            sb.Append((char)int.Parse(hex, System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture));
                            i += 4;
                            break;
                        default: throw new FormatException($"Unknown escape '\\{esc}' at {i}");
                    }
                    i++;
                }
                else
                {
                    sb.Append(c);
                    i++;
                }
            }
            i++; // closing "
            return sb.ToString();
        }

        private static double ParseNumber(string s, ref int i)
        {
            // Scans greedily over digits, signs, dots and exponent letters without checking their
            // order and leaves validation to double.Parse; the invariant culture makes "1.5" parse
            // the same under any locale, and "1-2" is taken as one token and rejected.
            int start = i;
            if (s[i] == '-') i++;
            while (i < s.Length && (char.IsDigit(s[i]) || s[i] == '.' || s[i] == 'e' || s[i] == 'E' || s[i] == '+' || s[i] == '-')) i++;
            return double.Parse(s.Substring(start, i - start), System.Globalization.CultureInfo.InvariantCulture);
        }

        private static void Expect(string s, ref int i, string literal)
        {
            if (i + literal.Length > s.Length || s.Substring(i, literal.Length) != literal)
                throw new FormatException($"Expected '{literal}' at {i}");
            i += literal.Length;
        }

        private static void SkipWhitespace(string s, ref int i)
        {
            while (i < s.Length && char.IsWhiteSpace(s[i])) i++;
        }

        // ---- 타입 안전 헬퍼 -------------------------------------------------

        internal static Dictionary<string, object> GetObj(Dictionary<string, object> obj, string key)
        {
            // Never returns null, so nested FromJson calls still run on an absent block and fall
            // back to their own defaults.
            if (obj != null && obj.TryGetValue(key, out var v) && v is Dictionary<string, object> d) return d;
            return new Dictionary<string, object>();
        }

        /// <summary>
        /// The copy is shallow: nested dictionaries and lists inside it are still the parsed ones.
        /// </summary>
        internal static Dictionary<string, object> GetMap(Dictionary<string, object> obj, string key)
        {
            // Unlike GetObj, a missing or non-object value gives null, and a found object comes
            // back as a copy, so the caller may add to it without touching the config.
            if (obj != null && obj.TryGetValue(key, out var v) && v is Dictionary<string, object> d) return new Dictionary<string, object>(d);
            return null;
        }

        internal static List<object> GetArr(Dictionary<string, object> obj, string key)
        {
            // Returns the stored list itself, not a copy; an absent or non-array value gives a new
            // empty list, so callers can foreach without a null check.
            if (obj != null && obj.TryGetValue(key, out var v) && v is List<object> l) return l;
            return new List<object>();
        }

        internal static string GetStr(Dictionary<string, object> obj, string key, string fallback = "")
        {
            // Only an actual string counts; "tierId": 3 gives the fallback, not "3".
            if (obj != null && obj.TryGetValue(key, out var v) && v is string s) return s;
            return fallback;
        }

        internal static double GetNum(Dictionary<string, object> obj, string key, double fallback = 0d)
        {
            // The parser stores every number as double, so any JSON number matches; a quoted "5"
            // or a bool gives the fallback.
            if (obj != null && obj.TryGetValue(key, out var v) && v is double d) return d;
            return fallback;
        }

        internal static int GetInt(Dictionary<string, object> obj, string key, int fallback = 0)
        {
            // The cast truncates toward zero: 2.9 becomes 2 and -1.5 becomes -1.
            return (int)GetNum(obj, key, fallback);
        }

        internal static bool GetBool(Dictionary<string, object> obj, string key, bool defaultValue = false)
        {
            if (obj != null && obj.TryGetValue(key, out var v) && v is bool b) return b;
            return defaultValue;
        }
    }
}
