/*
 * Holds the raidGimmicks section of the global config: which rift tiers and rift kinds get raid
 * gimmicks, how the gimmick set is picked, the boss HP ratios that trigger them, extra-monster
 * settings and a per-gimmick parameter table. Load reads rift_global.json, and FromJson builds the
 * object from the defaults and clamps it through Sanitize; any failure falls back to the defaults.
 * TrySelect loads the config, checks AppliesTo and picks ids with ResolveSelection. It then
 * flattens the pick, the HP ratios and the numeric settings into strings. ParseIds, ParseRatios
 * and ApplyOverrides turn those strings back into values on another instance. The _gimmicks table
 * is read by GimmickParams and SerializeOverrides and filled by FromJson and ApplyOverrides.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using UnityEngine;

namespace Rift.Config
{
    internal class RaidGimmickConfig
    {
        internal const string MeteorSacrifice = "meteor_sacrifice";
        internal const string FlameBrand = "flame_brand";
        internal const string AltarPurify = "altar_purify";
        internal const string CrystalBreak = "crystal_break";

        /// <summary>
        /// The order of AllIds sets the candidate order before the shuffle and the order of gimmick
        /// entries in SerializeOverrides. Only these ids pass fixed mode, ParseIds and
        /// ApplyOverrides.
        /// </summary>
        internal static readonly string[] AllIds = { MeteorSacrifice, FlameBrand, AltarPurify, CrystalBreak };

        public bool Enabled;
        public bool ApplyToEventRift;
        public bool ApplyToNormalRift;
        public List<string> Tiers;
        public string Mode;
        public int MinCount;
        public int MaxCount;
        public List<string> FixedList;
        /// <summary>
        /// FromJson writes a flag for every id in AllIds, and an id absent from the JSON pool
        /// counts as enabled.
        /// </summary>
        public Dictionary<string, bool> Pool;
        /// <summary>
        /// FromJson stores these as ratios in (0, 1], without duplicates and sorted from highest to
        /// lowest.
        /// </summary>
        public List<double> TriggerHpPercents;
        public int MinPlayers;
        public int NameShoutCount;
        public double NameShoutSeconds;
        public ExtraMonstersConfig ExtraMonsters;

        /// <summary>
        /// Raw gimmicks object keyed by gimmick id. Numeric values are doubles, which Sanitize
        /// clamps in place and ApplyOverrides adds to.
        /// </summary>
        private Dictionary<string, object> _gimmicks;

        internal class ExtraMonstersConfig
        {
            public bool Enabled = true;
            public double Multiplier = 2d;
            public int MaxExtra = 12;
            public int MinExtra = 2;
            public string FallbackPrefab = "";
            public double ExclusionMargin = 1.5;
        }

        /// <summary>
        /// These defaults are the fallback when Load fails, and FromJson starts from them, so any
        /// absent key keeps its default value.
        /// </summary>
        public RaidGimmickConfig()
        {
            Enabled = true;
            ApplyToEventRift = true;
            ApplyToNormalRift = false;
            Tiers = new List<string> { "meadows", "blackforest", "swamp", "mountain", "plains", "mistlands" };
            Mode = "random";
            MinCount = 1;
            MaxCount = 4;
            FixedList = new List<string>();
            Pool = AllIds.ToDictionary(id => id, id => true);
            TriggerHpPercents = new List<double> { 0.75, 0.5, 0.25 };
            MinPlayers = 4;
            NameShoutCount = 3;
            NameShoutSeconds = 3d;
            ExtraMonsters = new ExtraMonstersConfig();
            _gimmicks = new Dictionary<string, object>();
        }

        internal Dictionary<string, object> GimmickParams(string gimmickId)
        {
            return RiftJson.GetObj(_gimmicks, gimmickId);
        }

        internal int MinPlayersFor(string gimmickId)
        {
            // A gimmick's own minPlayers wins over the global MinPlayers and is clamped to 1..40.
            // For example, a gimmick value of 0 gives 1, and an absent key gives the global value.
            return Math.Min(40, Math.Max(1, RiftJson.GetInt(GimmickParams(gimmickId), "minPlayers", MinPlayers)));
        }

        internal static RaidGimmickConfig FromJson(Dictionary<string, object> o)
        {
            RaidGimmickConfig cfg = new RaidGimmickConfig();
            cfg.Enabled = RiftJson.GetBool(o, "enabled", cfg.Enabled);
            cfg.ApplyToEventRift = RiftJson.GetBool(o, "applyToEventRift", cfg.ApplyToEventRift);
            cfg.ApplyToNormalRift = RiftJson.GetBool(o, "applyToNormalRift", cfg.ApplyToNormalRift);
            // Tiers are replaced only when the key exists. An empty array then empties the list,
            // and AppliesTo turns false for every tier.
            if (o.ContainsKey("tiers"))
                cfg.Tiers = Strings(RiftJson.GetArr(o, "tiers"));
            // The mode is trimmed and lower-cased, so "Fixed " counts as fixed. Any value other
            // than "fixed" behaves as random in ResolveSelection.
            cfg.Mode = RiftJson.GetStr(o, "mode", cfg.Mode).Trim().ToLowerInvariant();
            cfg.MinCount = Math.Max(1, RiftJson.GetInt(o, "minCount", cfg.MinCount));
            // MaxCount is raised to MinCount when it is lower. For example, minCount 3 with
            // maxCount 2 gives 3..3.
            cfg.MaxCount = Math.Max(cfg.MinCount, RiftJson.GetInt(o, "maxCount", cfg.MaxCount));
            cfg.FixedList = Strings(RiftJson.GetArr(o, "fixedList"));

            Dictionary<string, object> pool = RiftJson.GetObj(o, "pool");
            foreach (string id in AllIds)
                cfg.Pool[id] = RiftJson.GetBool(pool, id, true);

            // For example, [75, 0.5, 150, -1, "x"] becomes [1, 0.75, 0.5]. Values above 1 are read
            // as percents and capped at 1. Non-positive and non-double entries are dropped.
            // Rounding to four places makes 50 and 0.5 collapse into one entry. A present key with
            // no valid entries leaves the list empty, and TrySelect then returns false.
            if (o.ContainsKey("triggerHpPercents"))
            {
                List<double> ratios = new List<double>();
                foreach (object item in RiftJson.GetArr(o, "triggerHpPercents"))
                {
                    if (!(item is double))
                        continue;
                    double value = (double)item;
                    if (value <= 0d)
                        continue;
                    double ratio = Math.Round(Math.Min(1d, value > 1d ? value / 100d : value), 4);
                    if (ratio > 0d && !ratios.Contains(ratio))
                        ratios.Add(ratio);
                }
                ratios.Sort((x, y) => y.CompareTo(x));
                cfg.TriggerHpPercents = ratios;
            }

            // These three are stored raw here and brought into range by Sanitize.
            cfg.MinPlayers = RiftJson.GetInt(o, "minPlayers", cfg.MinPlayers);
            cfg.NameShoutCount = RiftJson.GetInt(o, "nameShoutCount", cfg.NameShoutCount);
            cfg.NameShoutSeconds = RiftJson.GetNum(o, "nameShoutSeconds", cfg.NameShoutSeconds);

            Dictionary<string, object> extra = RiftJson.GetObj(o, "extraMonsters");
            cfg.ExtraMonsters.Enabled = RiftJson.GetBool(extra, "enabled", cfg.ExtraMonsters.Enabled);
            cfg.ExtraMonsters.Multiplier = RiftJson.GetNum(extra, "multiplier", cfg.ExtraMonsters.Multiplier);
            cfg.ExtraMonsters.MaxExtra = RiftJson.GetInt(extra, "maxExtra", cfg.ExtraMonsters.MaxExtra);
            cfg.ExtraMonsters.MinExtra = RiftJson.GetInt(extra, "minExtra", cfg.ExtraMonsters.MinExtra);
            cfg.ExtraMonsters.FallbackPrefab = RiftJson.GetStr(extra, "fallbackPrefab", cfg.ExtraMonsters.FallbackPrefab).Trim();
            cfg.ExtraMonsters.ExclusionMargin = Math.Max(0d, RiftJson.GetNum(extra, "exclusionMargin", cfg.ExtraMonsters.ExclusionMargin));

            cfg._gimmicks = RiftJson.GetObj(o, "gimmicks");
            // Sanitize runs last so its clamps see every value read above.
            cfg.Sanitize();
            return cfg;
        }

        /// <summary>
        /// MinExtra is clamped after MaxExtra so it never exceeds it. For example, maxExtra 50 and
        /// minExtra 40 become 30 and 30.
        /// </summary>
        private void Sanitize()
        {
            MinPlayers = Math.Min(40, Math.Max(1, MinPlayers));
            NameShoutCount = Math.Min(10, Math.Max(1, NameShoutCount));
            NameShoutSeconds = Math.Min(10d, Math.Max(1d, NameShoutSeconds));
            ExtraMonsters.Multiplier = Math.Min(4d, Math.Max(1d, ExtraMonsters.Multiplier));
            ExtraMonsters.MaxExtra = Math.Min(30, Math.Max(0, ExtraMonsters.MaxExtra));
            ExtraMonsters.MinExtra = Math.Min(ExtraMonsters.MaxExtra, Math.Max(0, ExtraMonsters.MinExtra));
            ExtraMonsters.ExclusionMargin = Math.Max(0d, ExtraMonsters.ExclusionMargin);

            foreach (object entry in _gimmicks.Values)
            {
                Dictionary<string, object> parameters = entry as Dictionary<string, object>;
                if (parameters == null)
                    continue;
                // The keys are copied first because writing parameters[key] while enumerating the
                // dictionary's own Keys would invalidate the enumeration.
                foreach (string key in new List<string>(parameters.Keys))
                {
                    object raw = parameters[key];
                    if (!(raw is double))
                        continue;
                    double value = (double)raw;
                    // The first matching rule wins, and non-double values are left alone. For
                    // example, minPlayers 0.4 becomes 1, and warnDurationSeconds 90 becomes 60.
                    // Any key containing "radius" in any case gets a floor of 0.5. A key
                    // containing "Percent" is held to 0..1, except vulnPercent, which is held to
                    // 0..2. A key such as "radiusPercent" gets only the radius rule.
                    if (key == "minPlayers")
                        parameters[key] = Math.Min(40d, Math.Max(1d, Math.Round(value)));
                    else if (key.EndsWith("durationSeconds", StringComparison.Ordinal) || key.EndsWith("countdownSeconds", StringComparison.Ordinal))
                        parameters[key] = Math.Min(60d, Math.Max(3d, value));
                    else if (key.IndexOf("radius", StringComparison.OrdinalIgnoreCase) >= 0)
                        parameters[key] = Math.Max(0.5, value);
                    else if (key.IndexOf("Percent", StringComparison.Ordinal) >= 0)
                        parameters[key] = Math.Min(key == "vulnPercent" ? 2d : 1d, Math.Max(0d, value));
                }
            }
        }

        /// <summary>
        /// Writes up to six decimals in the invariant culture and drops trailing zeros: 1.5 gives
        /// "1.5" and 2 gives "2".
        /// </summary>
        private static string Num(double v)
        {
            return v.ToString("0.######", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Only letters, digits and underscores are allowed, which keeps '=', ';' and '.' out of
        /// keys so ApplyOverrides can split the string back apart.
        /// </summary>
        private static bool IsPlainKey(string key)
        {
            foreach (char ch in key)
            {
                if (!char.IsLetterOrDigit(ch) && ch != '_')
                    return false;
            }
            return key.Length > 0;
        }

        /// <summary>
        /// Builds "key=value" pairs joined by ';'. Example:
        /// "minPlayers=4;extra.enabled=1;extra.multiplier=2;...;altar_purify.radius=2.5". Gimmick
        /// entries use the form "id.param", listed in AllIds order.
        /// </summary>
        internal string SerializeOverrides()
        {
            List<string> parts = new List<string>
            {
                "minPlayers=" + MinPlayers,
                "extra.enabled=" + (ExtraMonsters.Enabled ? "1" : "0"),
                "extra.multiplier=" + Num(ExtraMonsters.Multiplier),
                "extra.maxExtra=" + ExtraMonsters.MaxExtra,
                "extra.minExtra=" + ExtraMonsters.MinExtra,
                "extra.exclusionMargin=" + Num(ExtraMonsters.ExclusionMargin),
            };
            string fallback = ExtraMonsters.FallbackPrefab ?? "";
            // An empty name is still written so the receiving instance clears its own. A name with
            // other characters is left out, and the receiver keeps its value.
            if (fallback.Length == 0 || IsPlainKey(fallback))
                parts.Add("extra.fallbackPrefab=" + fallback);

            foreach (string id in AllIds)
            {
                foreach (KeyValuePair<string, object> kv in GimmickParams(id))
                {
                    // Only numeric parameters are carried; bools, strings and nested objects are
                    // not.
                    if (kv.Value is double && IsPlainKey(kv.Key))
                        parts.Add(id + "." + kv.Key + "=" + Num((double)kv.Value));
                }
            }
            return string.Join(";", parts);
        }

        /// <summary>
        /// Reads the format written by SerializeOverrides, and parts it cannot use are skipped. The
        /// closing Sanitize pulls every applied value back into range.
        /// </summary>
        internal void ApplyOverrides(string csv)
        {
            if (string.IsNullOrEmpty(csv))
                return;

            foreach (string part in csv.Split(';'))
            {
                int eq = part.IndexOf('=');
                // This skips parts with no '=' and parts whose key is empty.
                if (eq <= 0)
                    continue;
                string key = part.Substring(0, eq).Trim();
                string text = part.Substring(eq + 1).Trim();

                // fallbackPrefab is the only text value, so it is taken before the number parse
                // would drop it.
                if (key == "extra.fallbackPrefab")
                {
                    ExtraMonsters.FallbackPrefab = text;
                    continue;
                }

                double value;
                if (!double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value) || double.IsNaN(value) || double.IsInfinity(value))
                    continue;

                switch (key)
                {
                    case "minPlayers":
                        // The cast truncates, so 4.9 becomes 4, and Sanitize then clamps the
                        // result to 1..40.
                        MinPlayers = (int)value;
                        continue;
                    case "extra.enabled":
                        ExtraMonsters.Enabled = value != 0d;
                        continue;
                    case "extra.multiplier":
                        ExtraMonsters.Multiplier = value;
                        continue;
                    case "extra.maxExtra":
                        ExtraMonsters.MaxExtra = (int)value;
                        continue;
                    case "extra.minExtra":
                        ExtraMonsters.MinExtra = (int)value;
                        continue;
                    case "extra.exclusionMargin":
                        ExtraMonsters.ExclusionMargin = value;
                        continue;
                }

                // The key is split at the first dot. For example, "altar_purify.radius" gives id
                // "altar_purify" and param "radius". Ids not in AllIds are ignored.
                int dot = key.IndexOf('.');
                if (dot <= 0)
                    continue;
                string gimmickId = key.Substring(0, dot);
                if (Array.IndexOf(AllIds, gimmickId) < 0)
                    continue;

                object existing;
                Dictionary<string, object> parameters = null;
                // An existing entry that is not a dictionary is replaced by a new, empty one.
                if (_gimmicks.TryGetValue(gimmickId, out existing))
                    parameters = existing as Dictionary<string, object>;
                if (parameters == null)
                {
                    parameters = new Dictionary<string, object>();
                    _gimmicks[gimmickId] = parameters;
                }
                parameters[key.Substring(dot + 1)] = value;
            }
            Sanitize();
        }

        /// <summary>
        /// Keeps only non-blank strings, trimmed; entries of any other type are dropped.
        /// </summary>
        private static List<string> Strings(List<object> arr)
        {
            List<string> result = new List<string>();
            foreach (object item in arr)
            {
                string s = item as string;
                if (s != null && s.Trim().Length > 0)
                    result.Add(s.Trim());
            }
            return result;
        }

        /// <summary>
        /// Reads the file again on every call. A missing file, a JSON error or a root that is not
        /// an object all log a warning and give the defaults.
        /// </summary>
        internal static RaidGimmickConfig Load()
        {
            try
            {
                string text = File.ReadAllText(RiftConfigLoader.GlobalConfigPath);
                Dictionary<string, object> root = (Dictionary<string, object>)RiftJson.Parse(text);
                return FromJson(RiftJson.GetObj(root, "raidGimmicks"));
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("[Rift] raidGimmicks 섹션 읽기 실패, 기본값 사용: " + ex.Message);
                return new RaidGimmickConfig();
            }
        }

        /// <summary>
        /// The tier id is matched case-insensitively, and then the event or normal flag decides.
        /// </summary>
        internal bool AppliesTo(string tierId, bool isEvent)
        {
            if (!Enabled || string.IsNullOrEmpty(tierId))
                return false;
            if (!Tiers.Exists(t => string.Equals(t, tierId, StringComparison.OrdinalIgnoreCase)))
                return false;
            return isEvent ? ApplyToEventRift : ApplyToNormalRift;
        }

        /// <summary>
        /// Fixed mode keeps FixedList order and duplicates and drops unknown ids. Random mode
        /// shuffles the enabled ids and takes the first count. For example, with 1..4 and two
        /// enabled ids, a roll of 3 is clamped to 2.
        /// </summary>
        internal static List<string> ResolveSelection(RaidGimmickConfig c)
        {
            List<string> result = new List<string>();
            if (c.Mode == "fixed")
            {
                foreach (string id in c.FixedList)
                {
                    if (Array.IndexOf(AllIds, id) >= 0)
                        result.Add(id);
                }
                return result;
            }

            List<string> candidates = new List<string>();
            foreach (string id in AllIds)
            {
                bool on;
                if (c.Pool.TryGetValue(id, out on) && on)
                    candidates.Add(id);
            }
            if (candidates.Count == 0)
                return result;

            // The int overload of Random.Range excludes its upper bound, hence MaxCount + 1.
            int count = Mathf.Clamp(UnityEngine.Random.Range(c.MinCount, c.MaxCount + 1), 1, candidates.Count);
            // Fisher–Yates shuffle: each position i swaps with a random j in 0..i.
            for (int i = candidates.Count - 1; i > 0; i--)
            {
                int j = UnityEngine.Random.Range(0, i + 1);
                string tmp = candidates[i];
                candidates[i] = candidates[j];
                candidates[j] = tmp;
            }
            for (int i = 0; i < count; i++)
                result.Add(candidates[i]);
            return result;
        }

        /// <summary>
        /// Same as the five-argument overload, with the override string discarded.
        /// </summary>
        internal static bool TrySelect(string tierId, bool isEvent, out string gimmickCsv, out string hpCsv)
        {
            string cfgOverrides;
            return TrySelect(tierId, isEvent, out gimmickCsv, out hpCsv, out cfgOverrides);
        }

        /// <summary>
        /// Loads the config from disk on each call. It returns false, with all three outputs left
        /// empty, when the tier or rift kind is not covered, nothing is selected or there are no
        /// trigger ratios.
        /// </summary>
        internal static bool TrySelect(string tierId, bool isEvent, out string gimmickCsv, out string hpCsv, out string cfgOverrides)
        {
            gimmickCsv = "";
            hpCsv = "";
            cfgOverrides = "";
            RaidGimmickConfig cfg = Load();
            if (!cfg.AppliesTo(tierId, isEvent))
                return false;

            List<string> selection = ResolveSelection(cfg);
            if (selection.Count == 0 || cfg.TriggerHpPercents.Count == 0)
                return false;

            gimmickCsv = ToCsv(selection);
            hpCsv = ToCsv(cfg.TriggerHpPercents);
            cfgOverrides = cfg.SerializeOverrides();
            Plugin.Log.LogInfo(string.Format("[Rift] 레이드 기믹 선택 확정: tier={0} event={1} mode={2} 기믹={3} 트리거HP={4}",
                tierId, isEvent, cfg.Mode, gimmickCsv, hpCsv));
            return true;
        }

        internal static string ToCsv(IEnumerable<string> ids)
        {
            return string.Join(",", ids);
        }

        internal static string ToCsv(IEnumerable<double> ratios)
        {
            // Four decimals matches the rounding in FromJson, so 0.75 is written as "0.75".
            return string.Join(",", ratios.Select(r => r.ToString("0.####", CultureInfo.InvariantCulture)));
        }

        /// <summary>
        /// Keeps order and duplicates and drops any part that is not in AllIds.
        /// </summary>
        internal static List<string> ParseIds(string csv)
        {
            List<string> result = new List<string>();
            if (string.IsNullOrEmpty(csv))
                return result;
            foreach (string part in csv.Split(','))
            {
                string id = part.Trim();
                if (Array.IndexOf(AllIds, id) >= 0)
                    result.Add(id);
            }
            return result;
        }

        /// <summary>
        /// Keeps only positive numbers, in text order, with no clamping or sorting.
        /// </summary>
        internal static List<float> ParseRatios(string csv)
        {
            List<float> result = new List<float>();
            if (string.IsNullOrEmpty(csv))
                return result;
            foreach (string part in csv.Split(','))
            {
                float value;
                if (float.TryParse(part.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out value) && value > 0f)
                    result.Add(value);
            }
            return result;
        }
    }
}
