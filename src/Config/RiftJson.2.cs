/*
 * Turns JSON text into plain .NET objects and reads typed values back out of them. Parse starts a
 * recursive descent in which ParseValue looks at the next character and hands off to the object,
 * array, string, literal or number reader. Each reader advances one shared index passed by ref, so
 * every call begins where the previous one stopped. Objects become Dictionary<string, object>,
 * arrays become List<object>, and every number becomes a double. The Get helpers then pull a key
 * out of a parsed object, giving a fallback or a fresh empty container when the object is null,
 * the key is missing or the value has another type.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace Rift.Config
{
    // 의존성 없는 최소 JSON 파서 — obj {} / arr [] / 문자열 / 숫자 / true / false / null Parse 전용
    internal static class RiftJson
    {
        /// <summary>
        /// The result is null for the literal null, a bool, string or double for scalars, or a
        /// dictionary or list for containers; the readers below signal malformed input with
        /// FormatException.
        /// </summary>
        internal static object Parse(string json)
        {
            int i = 0;
            SkipWhitespace(json, ref i);
            object result = ParseValue(json, ref i);
            return result;
        }

        private static object ParseValue(string s, ref int i)
        {
            SkipWhitespace(s, ref i);
            if (i >= s.Length) throw new FormatException("Unexpected end of JSON");

            // Dispatch is decided by the first character alone: 't', 'f' and 'n' must then spell
            // the whole literal, and anything else falls to ParseNumber, where a character such as
            // 'x' yields an empty substring that double.Parse rejects with FormatException.
            char c = s[i];
            if (c == '{') return ParseObject(s, ref i);
            if (c == '[') return ParseArray(s, ref i);
            if (c == '"') return ParseString(s, ref i);
            if (c == 't') { Expect(s, ref i, "true"); return true; }
            if (c == 'f') { Expect(s, ref i, "false"); return false; }
            if (c == 'n') { Expect(s, ref i, "null"); return null; }
            return ParseNumber(s, ref i);
        }

        private static Dictionary<string, object> ParseObject(string s, ref int i)
        {
            Dictionary<string, object> dict = new Dictionary<string, object>();
            i++; // skip '{'
            SkipWhitespace(s, ref i);
            // An empty object is handled before the loop because the loop always expects a quoted
            // key first.
            if (i < s.Length && s[i] == '}') { i++; return dict; }

            while (true)
            {
                SkipWhitespace(s, ref i);
                // Keys must be quoted strings; ParseString throws FormatException on anything
                // else.
                string key = ParseString(s, ref i);
                SkipWhitespace(s, ref i);
                if (s[i] != ':') throw new FormatException($"Expected ':' at {i}");
                i++;
                object value = ParseValue(s, ref i);
                // Indexer assignment means a repeated key keeps its last value instead of
                // throwing.
                dict[key] = value;

                SkipWhitespace(s, ref i);
                if (i >= s.Length) throw new FormatException("Unexpected end of JSON object");
                // After each member only ',' or '}' may follow; a comma loops back to read another
                // key.
                if (s[i] == ',') { i++; continue; }
                if (s[i] == '}') { i++; break; }
                throw new FormatException($"Expected ',' or '}}' at {i}");
            }
            return dict;
        }

        private static List<object> ParseArray(string s, ref int i)
        {
            List<object> list = new List<object>();
            i++; // skip '['
            SkipWhitespace(s, ref i);
            // An empty array is handled here because the loop always reads a value before looking
            // for ',' or ']'.
            if (i < s.Length && s[i] == ']') { i++; return list; }

            while (true)
            {
                object value = ParseValue(s, ref i);
                list.Add(value);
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
            i++; // skip opening quote
            StringBuilder sb = new StringBuilder();
            // Characters are copied one by one until an unescaped quote; each escape sequence is
            // replaced by the single character it stands for.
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
                            sb.Append((char)int.Parse(hex, NumberStyles.HexNumber, CultureInfo.InvariantCulture));
                            i += 4;
                            break;
                        default:
                            throw new FormatException($"Unknown escape '\\{esc}' at {i}");
                    }
                    // Leaves i on the first character after the escape sequence.
                    i++;
                    continue;
                }
                sb.Append(c);
                i++;
            }
            i++; // skip closing quote
            return sb.ToString();
        }

        private static double ParseNumber(string s, ref int i)
        {
            // Only the extent of the number is found here, by accepting digits, '.', 'e', 'E', '+'
            // and '-'; double.Parse with the invariant culture does the real validation, so
            // "-1.5e3" gives -1500 whatever the machine's decimal separator is.
            int start = i;
            if (s[i] == '-') i++;
            while (i < s.Length)
            {
                char c = s[i];
                if (char.IsDigit(c) || c == '.' || c == 'e' || c == 'E' || c == '+' || c == '-')
                    i++;
                else
                    break;
            }
            string numStr = s.Substring(start, i - start);
            return double.Parse(numStr, CultureInfo.InvariantCulture);
        }

        private static void Expect(string s, ref int i, string literal)
        {
            // The length check comes first so Substring is never asked for characters past the
            // end; text ending in "tru" is reported as a FormatException.
            if (i + literal.Length > s.Length || s.Substring(i, literal.Length) != literal)
                throw new FormatException($"Expected '{literal}' at {i}");
            i += literal.Length;
        }

        private static void SkipWhitespace(string s, ref int i)
        {
            while (i < s.Length && char.IsWhiteSpace(s[i])) i++;
        }

        /// <summary>
        /// A found object is returned as the same instance held in the parsed tree, so changes to
        /// it are visible there; in every other case a new empty dictionary is returned and is not
        /// stored anywhere.
        /// </summary>
        internal static Dictionary<string, object> GetObj(Dictionary<string, object> obj, string key)
        {
            object v;
            if (obj != null && obj.TryGetValue(key, out v) && v is Dictionary<string, object> d) return d;
            return new Dictionary<string, object>();
        }

        internal static List<object> GetArr(Dictionary<string, object> obj, string key)
        {
            object v;
            if (obj != null && obj.TryGetValue(key, out v) && v is List<object> l) return l;
            return new List<object>();
        }

        internal static string GetStr(Dictionary<string, object> obj, string key, string fallback = "")
        {
            object v;
            if (obj != null && obj.TryGetValue(key, out v) && v is string s) return s;
            return fallback;
        }

        internal static double GetNum(Dictionary<string, object> obj, string key, double fallback = 0)
        {
            object v;
            // Only double can match, because ParseNumber produces nothing else.
            if (obj != null && obj.TryGetValue(key, out v) && v is double d) return d;
            return fallback;
        }

        internal static int GetInt(Dictionary<string, object> obj, string key, int fallback = 0)
        {
            // The cast truncates toward zero, so 3.9 becomes 3 and -2.7 becomes -2; the int
            // fallback is widened to double and comes back unchanged.
            return (int)GetNum(obj, key, fallback);
        }

        internal static bool GetBool(Dictionary<string, object> obj, string key, bool fallback = false)
        {
            object v;
            if (obj != null && obj.TryGetValue(key, out v) && v is bool b) return b;
            return fallback;
        }
    }
}
