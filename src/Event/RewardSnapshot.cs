/*
 * Converts an EventReward to and from a compact key=value text, with fields separated by ';' and
 * items written as prefab:count pairs separated by ','. Build writes every scalar field, and
 * writes items only when there are any. TryParse reads the text into a RewardSnapshot, clamping
 * values and leaving unknown, malformed or missing fields at their defaults.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Rift.Config;

namespace Rift.Event
{
    // 報酬設定を1行のテキストにしたスナップショット。
    internal class RewardSnapshot
    {
        public int SkillPoints;
        public int Gold;
        public bool CardCoin = true;
        public float CardHp = 10f;
        public float CardStamina = 8f;
        public float CardEitr = 8f;
        public List<EventItem> Items = new List<EventItem>();

        internal static string Build(EventReward r)
        {
            // 解析側 TryParse と対で、項目省略時の既定値は EventReward の初期値と揃える。
            List<string> parts = new List<string>();
            // Build writes values unclamped while TryParse clamps them, so sp=30 reads back as 20
            // and gold=-5 as 0.
            parts.Add("sp=" + r.SkillPoints);
            parts.Add("gold=" + r.Gold);
            parts.Add("card=" + (r.CardCoin ? "1" : "0"));
            parts.Add("ch=" + Num(r.CardHp));
            parts.Add("cs=" + Num(r.CardStamina));
            parts.Add("ce=" + Num(r.CardEitr));
            if (r.Items.Count > 0)
            {
                List<string> items = new List<string>();
                foreach (EventItem it in r.Items) items.Add(it.Prefab + ":" + it.Count);
                parts.Add("items=" + string.Join(",", items));
            }
            return string.Join(";", parts);
        }

        /// <summary>
        /// Up to two decimals with a '.' separator in any culture: 10 gives "10" and 7.5 gives
        /// "7.5".
        /// </summary>
        private static string Num(float v) => v.ToString("0.##", CultureInfo.InvariantCulture);

        internal static bool TryParse(string text, out RewardSnapshot snap)
        {
            snap = null;
            // Any non-empty text succeeds, even with no recognised key; a later duplicate of a
            // scalar key overwrites an earlier one, while repeated items keys keep appending.
            if (string.IsNullOrEmpty(text)) return false;
            RewardSnapshot s = new RewardSnapshot();
            string[] parts = text.Split(';');
            foreach (string part in parts)
            {
                int eq = part.IndexOf('=');
                // Pieces with no '=' or an empty key are skipped; only the first '=' splits, so a
                // value may contain more.
                if (eq <= 0) continue;
                string key = part.Substring(0, eq);
                string val = part.Substring(eq + 1);
                switch (key)
                {
                    case "sp": s.SkillPoints = Math.Min(20, Math.Max(0, ParseInt(val))); break;
                    case "gold": s.Gold = Math.Min(100000, Math.Max(0, ParseInt(val))); break;
                    case "card": s.CardCoin = val == "1"; break;
                    case "ch": s.CardHp = ParseCard(val, 10f); break;
                    case "cs": s.CardStamina = ParseCard(val, 8f); break;
                    case "ce": s.CardEitr = ParseCard(val, 8f); break;
                    case "items": ParseItems(val, s.Items); break;
                }
            }
            snap = s;
            return true;
        }

        /// <summary>
        /// Unparsable text becomes 0, which the callers then clamp.
        /// </summary>
        private static int ParseInt(string v) => int.TryParse(v, NumberStyles.Integer, CultureInfo.InvariantCulture, out int n) ? n : 0;

        private static float ParseCard(string v, float fallback)
        {
            if (!float.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out float f) || float.IsNaN(f) || float.IsInfinity(f)) return fallback;
            return Math.Min(200f, Math.Max(0f, f));
        }

        private static void ParseItems(string v, List<EventItem> items)
        {
            string[] parts = v.Split(',');
            foreach (string part in parts)
            {
                // Splitting at the last ':' keeps any earlier colons in the prefab name; the list
                // is capped at 8 items and each count is clamped to 1..9999, so "x:abc" gives
                // count 1.
                int c = part.LastIndexOf(':');
                if (c <= 0) continue;
                string prefab = part.Substring(0, c).Trim();
                if (prefab.Length == 0 || items.Count >= 8) continue;
                items.Add(new EventItem { Prefab = prefab, Count = Math.Min(9999, Math.Max(1, ParseInt(part.Substring(c + 1)))) });
            }
        }
    }
}
