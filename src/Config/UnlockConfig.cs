/*
 * Models a tier's entry rule as three lists read from JSON: keys that carry a player count, items
 * consumed, and items only checked as held. UnlockConfig.FromJson fills each list from its array,
 * skipping non-object elements, and a missing array leaves that list empty.
 */
using System.Collections.Generic;

namespace Rift.Config
{
    internal class PrefabAmount
    {
        public string Prefab;
        public int Amount;
        internal static PrefabAmount FromJson(Dictionary<string, object> o) => new PrefabAmount
        {
            Prefab = RiftJson.GetStr(o, "prefab", ""),
            Amount = RiftJson.GetInt(o, "amount", 0),
        };
    }

    // 키 묶음 1개가 몇 명용인지(인원 기반 입장).
    internal class UnlockKeyConfig
    {
        public string Prefab;
        /// <summary>
        /// Truncated from the JSON number; a missing value reads as 0.
        /// </summary>
        public int Players;
        internal static UnlockKeyConfig FromJson(Dictionary<string, object> o) => new UnlockKeyConfig
        {
            Prefab = RiftJson.GetStr(o, "prefab", ""),
            Players = RiftJson.GetInt(o, "players", 0),
        };
    }

    // 입장 규칙: keys는 인원별 요구 키, consume은 소모, hold는 보유 확인.
    internal class UnlockConfig
    {
        public List<UnlockKeyConfig> Keys = new List<UnlockKeyConfig>();
        public List<PrefabAmount> Consume = new List<PrefabAmount>();
        /// <summary>
        /// Read only from the local file; RiftUnlockSync replaces Keys and Consume but leaves this
        /// list as loaded.
        /// </summary>
        public List<PrefabAmount> Hold = new List<PrefabAmount>();

        internal static UnlockConfig FromJson(Dictionary<string, object> o)
        {
            var u = new UnlockConfig();
            foreach (object e in RiftJson.GetArr(o, "keys"))
            {
                if (e is Dictionary<string, object> d) u.Keys.Add(UnlockKeyConfig.FromJson(d));
            }
            foreach (object e in RiftJson.GetArr(o, "consume"))
            {
                if (e is Dictionary<string, object> d) u.Consume.Add(PrefabAmount.FromJson(d));
            }
            foreach (object e in RiftJson.GetArr(o, "hold"))
            {
                if (e is Dictionary<string, object> d) u.Hold.Add(PrefabAmount.FromJson(d));
            }
            return u;
        }
    }
}
