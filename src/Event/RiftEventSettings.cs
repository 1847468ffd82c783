/*
 * Holds per-tier event settings and named presets and converts them to and from JSON. The settings
 * cover rewards, raid gimmick selection, slot assignments and minimum-player overrides. Reading
 * goes from RiftJson.Parse into dictionaries, then through RiftEventSettings.FromJson, ParseTiers
 * and EventTierSettings.FromJson into the typed classes. Writing goes through ToObject back to
 * dictionaries and JsonOut.Write to text. Every number travels as a double in dictionary form,
 * because JsonOut prints only doubles and minPlayersOverride is read back only when it is a
 * double.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using Rift.Config;

namespace Rift.Event
{
    internal class EventItem
    {
        public string Prefab = "";
        public int Count = 1;
    }

    /// <summary>
    /// The defaults true, 10, 8 and 8 are repeated in RewardSnapshot, RewardSnapshot.TryParse and
    /// EventTierSettings.FromJson, so changing one here needs the same change there.
    /// </summary>
    internal class EventReward
    {
        public int SkillPoints;
        public int Gold;
        public bool CardCoin = true;
        public float CardHp = 10f;
        public float CardStamina = 8f;
        public float CardEitr = 8f;
        public List<EventItem> Items = new List<EventItem>();
    }

    internal class EventSlot
    {
        public string SlotId = "";   // "bN" / "mN"
        public string GimmickId = "";
    }

    internal class EventRaid
    {
        /// <summary>
        /// Ids are stored as read, only trimmed; EventSlotPlanner.AutoAssign is what filters and
        /// dedupes them.
        /// </summary>
        public List<string> Selected = new List<string>();
        public List<EventSlot> Slots = new List<EventSlot>();
        public Dictionary<string, int> MinPlayersOverride = new Dictionary<string, int>();
    }

    internal class EventTierSettings
    {
        public EventReward Reward = new EventReward();
        public EventRaid Raid = new EventRaid();

        /// <summary>
        /// Only the skill points depend on the tier; every other field keeps its class default.
        /// </summary>
        internal static EventTierSettings Default(string tierId)
        {
            EventTierSettings t = new EventTierSettings();
            t.Reward.SkillPoints = RiftEventSettings.DefaultSkillPoints(tierId);
            return t;
        }

        /// <summary>
        /// Copies by round-tripping through the dictionary form, so the copy shares no lists or
        /// dictionaries with the source. The empty tier id is harmless because ToObject always
        /// writes skillPoints. Item prefabs and slot strings come back trimmed.
        /// </summary>
        internal EventTierSettings Clone() => FromJson(ToObject(this), "");

        internal static EventTierSettings FromJson(Dictionary<string, object> o, string tierId)
        {
            EventTierSettings t = new EventTierSettings();
            Dictionary<string, object> r = RiftJson.GetObj(o, "reward");
            // A missing skillPoints falls back to the tier's default, while the other reward
            // fields fall back to fixed values; nothing is clamped here.
            t.Reward.SkillPoints = RiftJson.GetInt(r, "skillPoints", RiftEventSettings.DefaultSkillPoints(tierId));
            t.Reward.Gold = RiftJson.GetInt(r, "gold", 0);
            t.Reward.CardCoin = RiftJson.GetBool(r, "cardCoin", true);
            t.Reward.CardHp = (float)RiftJson.GetNum(r, "cardHp", 10);
            t.Reward.CardStamina = (float)RiftJson.GetNum(r, "cardStamina", 8);
            t.Reward.CardEitr = (float)RiftJson.GetNum(r, "cardEitr", 8);
            foreach (object obj in RiftJson.GetArr(r, "items"))
            {
                Dictionary<string, object> m = obj as Dictionary<string, object>;
                if (m == null) continue;
                // Entries that are not objects are skipped; prefabs are trimmed, but blank ones
                // are kept.
                t.Reward.Items.Add(new EventItem { Prefab = RiftJson.GetStr(m, "prefab", "").Trim(), Count = RiftJson.GetInt(m, "count", 1) });
            }
            Dictionary<string, object> raid = RiftJson.GetObj(o, "raid");
            foreach (object obj in RiftJson.GetArr(raid, "selected"))
            {
                string id = obj as string;
                if (id != null) t.Raid.Selected.Add(id.Trim());
            }
            foreach (object obj in RiftJson.GetArr(raid, "slots"))
            {
                Dictionary<string, object> m = obj as Dictionary<string, object>;
                if (m == null) continue;
                t.Raid.Slots.Add(new EventSlot { SlotId = RiftJson.GetStr(m, "slotId", "").Trim(), GimmickId = RiftJson.GetStr(m, "gimmickId", "").Trim() });
            }
            foreach (KeyValuePair<string, object> kv in RiftJson.GetObj(raid, "minPlayersOverride"))
            {
                // Only numeric values are kept, and the cast truncates, so 2.9 becomes 2.
                if (kv.Value is double d) t.Raid.MinPlayersOverride[kv.Key] = (int)d;
            }
            return t;
        }

        internal static Dictionary<string, object> ToObject(EventTierSettings t)
        {
            List<object> items = new List<object>();
            // Without the double casts, these ints and floats would fall into JsonOut's default
            // case and be written as null.
            foreach (EventItem it in t.Reward.Items) items.Add(new Dictionary<string, object> { ["prefab"] = it.Prefab, ["count"] = (double)it.Count });
            Dictionary<string, object> reward = new Dictionary<string, object>
            {
                ["skillPoints"] = (double)t.Reward.SkillPoints, ["gold"] = (double)t.Reward.Gold, ["cardCoin"] = t.Reward.CardCoin,
                ["cardHp"] = (double)t.Reward.CardHp, ["cardStamina"] = (double)t.Reward.CardStamina, ["cardEitr"] = (double)t.Reward.CardEitr,
                ["items"] = items,
            };
            List<object> selected = new List<object>();
            foreach (string id in t.Raid.Selected) selected.Add(id);
            List<object> slots = new List<object>();
            foreach (EventSlot s in t.Raid.Slots) slots.Add(new Dictionary<string, object> { ["slotId"] = s.SlotId, ["gimmickId"] = s.GimmickId });
            Dictionary<string, object> min = new Dictionary<string, object>();
            foreach (KeyValuePair<string, int> kv in t.Raid.MinPlayersOverride) min[kv.Key] = (double)kv.Value;
            Dictionary<string, object> raid = new Dictionary<string, object> { ["selected"] = selected, ["slots"] = slots, ["minPlayersOverride"] = min };
            return new Dictionary<string, object> { ["reward"] = reward, ["raid"] = raid };
        }
    }

    // イベント設定全体。
    internal class RiftEventSettings
    {
        public int FormatVersion = 1;
        public Dictionary<string, EventTierSettings> Tiers = new Dictionary<string, EventTierSettings>();
        /// <summary>
        /// Maps a preset name to its own tier-id-to-settings map, stored in JSON under
        /// presets.&lt;name&gt;.tiers.
        /// </summary>
        public Dictionary<string, Dictionary<string, EventTierSettings>> Presets = new Dictionary<string, Dictionary<string, EventTierSettings>>();

        // ティアのクリア報酬のスキルポイントを既定値にする（ティアが無ければ設定の初期値）。
        internal static int DefaultSkillPoints(string tierId)
        {
            TierConfig tier = string.IsNullOrEmpty(tierId) ? null : Plugin.Tiers?.Find(t => t.TierId == tierId);
            // A missing tier list, an unknown id or a tier without ClearReward all fall back to a
            // fresh ClearRewardConfig's DuoSkillPoints.
            return tier?.ClearReward != null ? tier.ClearReward.DuoSkillPoints : new ClearRewardConfig().DuoSkillPoints;
        }

        internal static RiftEventSettings FromJson(Dictionary<string, object> o)
        {
            // A missing formatVersion reads as 1; preset entries whose value is not an object are
            // skipped.
            RiftEventSettings s = new RiftEventSettings { FormatVersion = RiftJson.GetInt(o, "formatVersion", 1) };
            s.Tiers = ParseTiers(RiftJson.GetObj(o, "tiers"));
            foreach (KeyValuePair<string, object> kv in RiftJson.GetObj(o, "presets"))
            {
                Dictionary<string, object> pm = kv.Value as Dictionary<string, object>;
                if (pm != null) s.Presets[kv.Key] = ParseTiers(RiftJson.GetObj(pm, "tiers"));
            }
            return s;
        }

        private static Dictionary<string, EventTierSettings> ParseTiers(Dictionary<string, object> tiers)
        {
            Dictionary<string, EventTierSettings> result = new Dictionary<string, EventTierSettings>();
            foreach (KeyValuePair<string, object> kv in tiers)
            {
                Dictionary<string, object> tm = kv.Value as Dictionary<string, object>;
                // The dictionary key is passed as the tier id, so an entry without skillPoints
                // gets that tier's default; non-object values are skipped.
                if (tm != null) result[kv.Key] = EventTierSettings.FromJson(tm, kv.Key);
            }
            return result;
        }

        /// <summary>
        /// Output is compact with no whitespace, keys follow dictionary enumeration order, and
        /// TryParse reads it back.
        /// </summary>
        internal string ToJson()
        {
            Dictionary<string, object> tiers = new Dictionary<string, object>();
            foreach (KeyValuePair<string, EventTierSettings> kv in Tiers) tiers[kv.Key] = EventTierSettings.ToObject(kv.Value);
            Dictionary<string, object> presets = new Dictionary<string, object>();
            foreach (KeyValuePair<string, Dictionary<string, EventTierSettings>> kv in Presets)
            {
                Dictionary<string, object> pt = new Dictionary<string, object>();
                foreach (KeyValuePair<string, EventTierSettings> pkv in kv.Value) pt[pkv.Key] = EventTierSettings.ToObject(pkv.Value);
                presets[kv.Key] = new Dictionary<string, object> { ["tiers"] = pt };
            }
            Dictionary<string, object> o = new Dictionary<string, object>
            {
                ["formatVersion"] = (double)FormatVersion,
                ["tiers"] = tiers,
                ["presets"] = presets,
            };
            StringBuilder sb = new StringBuilder();
            JsonOut.Write(sb, o);
            return sb.ToString();
        }

        // JSON を読む。深さ超過や解析失敗は false。
        internal static bool TryParse(string json, out RiftEventSettings settings)
        {
            settings = null;
            // Depth is checked on the raw text before RiftJson.Parse runs, so overly nested input
            // is rejected without being parsed. A top-level array or plain value also gives false.
            if (string.IsNullOrEmpty(json) || !DepthOk(json)) return false;
            try
            {
                Dictionary<string, object> o = RiftJson.Parse(json) as Dictionary<string, object>;
                if (o == null) return false;
                settings = FromJson(o);
                return true;
            }
            catch (Exception) { return false; }
        }

        private static bool DepthOk(string json)
        {
            // Counts open brackets outside string literals and fails once more than 8 are open.
            // The deepest path FromJson reads (root, presets, a preset, its tiers, a tier, reward,
            // items, one item) reaches exactly 8, so any extra nesting level in the settings shape
            // would be rejected.
            int depth = 0;
            bool inString = false;
            for (int i = 0; i < json.Length; i++)
            {
                char c = json[i];
                // Inside a string, a backslash skips the next character, so an escaped quote does
                // not end the string.
                if (inString) { if (c == '\\') i++; else if (c == '"') inString = false; continue; }
                if (c == '"') inString = true;
                else if (c == '{' || c == '[') { if (++depth > 8) return false; }
                else if (c == '}' || c == ']') depth--;
            }
            return true;
        }
    }

    internal static class JsonOut
    {
        internal static void Write(StringBuilder sb, object v)
        {
            switch (v)
            {
                case null: sb.Append("null"); break;
                case bool b: sb.Append(b ? "true" : "false"); break;
                // Numbers print with at most four decimals in invariant culture: 10 as "10" and
                // 0.12345 as "0.1235". This also hides float-to-double noise, since 7.1f widens to
                // 7.0999999... but prints as "7.1".
                case double d: sb.Append(d.ToString("0.####", CultureInfo.InvariantCulture)); break;
                case string s: WriteString(sb, s); break;
                case Dictionary<string, object> obj:
                    sb.Append('{');
                    bool first = true;
                    foreach (KeyValuePair<string, object> kv in obj)
                    {
                        if (!first) sb.Append(',');
                        first = false;
                        WriteString(sb, kv.Key);
                        sb.Append(':');
                        Write(sb, kv.Value);
                    }
                    sb.Append('}');
                    break;
                case List<object> list:
                    sb.Append('[');
                    for (int i = 0; i < list.Count; i++)
                    {
                        if (i > 0) sb.Append(',');
                        Write(sb, list[i]);
                    }
                    sb.Append(']');
                    break;
                // Any other type, including int, float and arrays, is written as null.
                default: sb.Append("null"); break;
            }
        }

        private static void WriteString(StringBuilder sb, string s)
        {
            sb.Append('"');
            foreach (char c in s)
            {
                switch (c)
                {
                    case '"': sb.Append("\\\""); break;
                    case '\\': sb.Append("\\\\"); break;
                    case '\n': sb.Append("\\n"); break;
                    case '\r': sb.Append("\\r"); break;
                    case '\t': sb.Append("\\t"); break;
                    default:
                        if (c < 0x20) sb.Append("\\u").Append(((int)c).ToString("x4", CultureInfo.InvariantCulture));
                        else sb.Append(c);
                        break;
                }
            }
            sb.Append('"');
        }
    }
}
