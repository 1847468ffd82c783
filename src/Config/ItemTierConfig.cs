/*
 * Holds tier-drop settings read from JSON and converts them to and from a compact pipe-delimited
 * string. FromJson applies defaults and clamps and fills Order, TargetTypes, Items and Materials.
 * Serialize writes each item and material as its index in Order, and Parse rebuilds tier names
 * from those indexes using the Order carried in the same string. Rank lookups go through IndexOf,
 * so Order must be filled before Serialize or ParseMap runs. A malformed string makes Parse return
 * null rather than a partial config.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Rift.Config
{
    /// <summary>상위 티어 아이템 drop 도우미의 파싱된 config(boss_taunt.json5 "itemTier").</summary>
    internal class ItemTierConfig
    {
        /// <summary>
        /// ParseMap stores this tier name for an entry whose rank is "n", cannot be parsed, or lies
        /// past the end of Order.
        /// </summary>
        internal const string None = "none";

        /// <summary>
        /// The leading field of the string; Parse rejects any string whose first part differs.
        /// </summary>
        private const string WireVersion = "v1";

        /// <summary>parse-원점 값(config 파일 형태).</summary>
        internal static ItemTierConfig FromJson(Dictionary<string, object> root)
        {
            // Ahead and the cooldown are clamped to at least 0, so a configured -3 becomes 0.
            var conf = new ItemTierConfig
            {
                FormatVersion = RiftJson.GetInt(root, "formatVersion", 1),
                TableVersion = RiftJson.GetInt(root, "tableVersion", 1),
                Ahead = Math.Max(0, RiftJson.GetInt(root, "ahead", 1)),
                DeriveUnlisted = RiftJson.GetBool(root, "deriveUnlisted", true),
                MessageCooldownSeconds = (float)Math.Max(0, RiftJson.GetNum(root, "messageCooldownSeconds", 2.0)),
            };
            // Order and TargetTypes are replaced only if at least one non-empty string survives
            // filtering; otherwise the built-in defaults stay.
            var order = ReadStrings(RiftJson.GetArr(root, "order"));
            if (order.Count > 0) conf.Order = order;
            var targetTypes = ReadStrings(RiftJson.GetArr(root, "targetTypes"));
            if (targetTypes.Count > 0) conf.TargetTypes = new HashSet<string>(targetTypes, StringComparer.Ordinal);
            // Items and Materials always come from the JSON, and only string-valued entries are
            // kept.
            conf.Items = ReadMap(RiftJson.GetObj(root, "items"));
            conf.Materials = ReadMap(RiftJson.GetObj(root, "materials"));
            return conf;
        }

        /// <summary>
        /// Keeps non-empty strings in their original order, duplicates included; values of any
        /// other type are skipped.
        /// </summary>
        static List<string> ReadStrings(List<object> arr)
        {
            var result = new List<string>();
            foreach (var v in arr)
            {
                if (v is string s && s.Length > 0) result.Add(s);
            }
            return result;
        }

        /// <summary>
        /// Drops entries whose value is not a string; keys are compared ordinally, so case matters.
        /// </summary>
        static Dictionary<string, string> ReadMap(Dictionary<string, object> obj)
        {
            var result = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (var kv in obj)
            {
                if (kv.Value is string s) result[kv.Key] = s;
            }
            return result;
        }

        /// <summary>
        /// Returns the position of a tier in Order, or -1 for null or an unlisted name; this
        /// position is the rank that Serialize writes.
        /// </summary>
        internal int IndexOf(string tierId) => tierId == null ? -1 : Order.IndexOf(tierId);

        /// <summary>LB 스냅샷 wire(v1) — 순서 identity + 아이템별 티어 rank, 자리표시자 없음.</summary>
        /// <remarks>
        /// `WireVersion | tableVersion | ahead | derive(0/1) | msgCooldown | order(,) | targetTypes(,) |
        ///  item:rank,... | mat:rank,...`
        /// </remarks>
        internal string Serialize()
        {
            var sb = new System.Text.StringBuilder(32 * 1024);
            // The cooldown is written with up to three decimals, so 2 becomes "2" and 2.5 becomes
            // "2.5". FormatVersion is not written, so a parsed config keeps its default of 1.
            sb.Append(WireVersion).Append('|')
                .Append(TableVersion.ToString(CultureInfo.InvariantCulture)).Append('|')
                .Append(Ahead.ToString(CultureInfo.InvariantCulture)).Append('|')
                .Append(DeriveUnlisted ? '1' : '0').Append('|')
                .Append(MessageCooldownSeconds.ToString("0.###", CultureInfo.InvariantCulture)).Append('|')
                .Append(string.Join(",", Order)).Append('|')
                .Append(string.Join(",", TargetTypes)).Append('|');
            AppendMap(sb, Items);
            sb.Append('|');
            AppendMap(sb, Materials);
            return sb.ToString();
        }

        /// <summary>
        /// Writes key:rank pairs separated by commas. Keys that contain a separator character are
        /// skipped because they could not be split back. With the default Order, a value of swamp
        /// becomes 2, and a value not in Order becomes n.
        /// </summary>
        void AppendMap(System.Text.StringBuilder sb, Dictionary<string, string> map)
        {
            bool first = true;
            foreach (var kv in map)
            {
                if (kv.Key.IndexOfAny(new[] { '|', ',', ':' }) >= 0) continue;
                int rank = IndexOf(kv.Value);
                if (!first) sb.Append(',');
                first = false;
                sb.Append(kv.Key).Append(':').Append(
                    rank >= 0 ? rank.ToString(CultureInfo.InvariantCulture) : "n");
            }
        }

        internal static ItemTierConfig Parse(string data)
        {
            if (string.IsNullOrEmpty(data)) return null;
            var parts = data.Split('|');
            // Exactly nine parts are required: seven header fields plus the item and material
            // maps. A '|' inside an Order or TargetTypes name would shift the count and fail this
            // check.
            if (parts.Length != 9 || parts[0] != WireVersion) return null;
            // Through these catch clauses, a bad number in the header turns into null instead of
            // an exception.
            try
            {
                var conf = new ItemTierConfig
                {
                    TableVersion = int.Parse(parts[1], CultureInfo.InvariantCulture),
                    Ahead = int.Parse(parts[2], CultureInfo.InvariantCulture),
                    DeriveUnlisted = parts[3] == "1",
                    MessageCooldownSeconds = float.Parse(parts[4], CultureInfo.InvariantCulture),
                    Order = new List<string>(parts[5].Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)),
                    TargetTypes = new HashSet<string>(parts[6].Split(new[] { ',' },
                        StringSplitOptions.RemoveEmptyEntries), StringComparer.Ordinal),
                };
                if (conf.Order.Count == 0) return null; // order 없음 — fail-closed
                // Both maps are decoded against the Order just parsed, so ranks resolve to the
                // tier names carried in the string.
                conf.Items = ParseMap(parts[7], conf.Order);
                conf.Materials = ParseMap(parts[8], conf.Order);
                return conf;
            }
            catch (FormatException) { return null; }
            catch (OverflowException) { return null; }
        }

        static Dictionary<string, string> ParseMap(string s, List<string> order)
        {
            var result = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (var kv in s.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
            {
                // The last colon splits key from rank; d <= 0 skips a pair that has no colon or
                // has an empty key.
                int d = kv.LastIndexOf(':');
                if (d <= 0) continue;
                string v = kv.Substring(d + 1);
                // NumberStyles.None rejects signs and spaces, so "-1", "n", or rank 8 with eight
                // tiers all map to None, while "2" with the default Order maps to swamp.
                result[kv.Substring(0, d)] = v != "n" && int.TryParse(v, NumberStyles.None,
                    CultureInfo.InvariantCulture, out int rank) && rank < order.Count ? order[rank] : None;
            }
            return result;
        }

        public int FormatVersion = 1;
        public int TableVersion = 1;
        /// <summary>
        /// A copy of DefaultOrder, so changes to one config's list do not reach the shared array.
        /// </summary>
        public List<string> Order = new List<string>(DefaultOrder);
        public int Ahead = 1;
        public bool DeriveUnlisted = true;
        public float MessageCooldownSeconds = 2f;
        /// <summary>
        /// A copy of DefaultTargetTypes with ordinal, case-sensitive matching.
        /// </summary>
        public HashSet<string> TargetTypes = new HashSet<string>(DefaultTargetTypes, StringComparer.Ordinal);
        public Dictionary<string, string> Items = new Dictionary<string, string>(StringComparer.Ordinal);
        public Dictionary<string, string> Materials = new Dictionary<string, string>(StringComparer.Ordinal);

        /// <summary>
        /// Eight tiers by default, so valid ranks run from 0 to 7.
        /// </summary>
        static readonly string[] DefaultOrder =
        {
            "meadows", "blackforest", "swamp", "mountain", "plains", "mistlands", "ashlands", "deepnorth",
        };

        static readonly string[] DefaultTargetTypes =
        {
            "OneHandedWeapon", "Bow", "Shield", "Helmet", "Chest", "Legs", "Hands", "TwoHandedWeapon",
            "TwoHandedWeaponLeft", "Shoulder", "Utility", "Trinket", "Ammo",
        };
    }
}
