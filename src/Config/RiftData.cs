/*
 * Holds config classes for boss phases, reward tables, hell overrides and difficulties. Each is
 * built from a parsed JSON object by a static FromJson that falls back to a default for every
 * missing key. DifficultyConfig.FromJson in turn builds its unlock, reward and floor configs.
 * TierValidator then walks every difficulty's floors of a loaded tier and logs warnings for
 * problems it finds, without changing anything.
 */
using System.Collections.Generic;

namespace Rift.Config
{
    internal class PhaseConfig
    {
        public double HpThreshold;
        public string SkillId;
        public Dictionary<string, object> Params;

        /// <summary>
        /// A missing hpThreshold gives 0 and a missing skillId an empty string; Params is whatever
        /// GetObj returns for the key.
        /// </summary>
        internal static PhaseConfig FromJson(Dictionary<string, object> o) => new PhaseConfig
        {
            HpThreshold = RiftJson.GetNum(o, "hpThreshold", 0d),
            SkillId = RiftJson.GetStr(o, "skillId", ""),
            Params = RiftJson.GetObj(o, "params")
        };
    }

    // ---- 보상표 ----
    internal class RewardItemConfig
    {
        public string Prefab;
        public int Amount;
        /// <summary>
        /// A missing chance defaults to 1.0, while a missing amount defaults to 0.
        /// </summary>
        public double Chance;

        internal static RewardItemConfig FromJson(Dictionary<string, object> o) => new RewardItemConfig
        {
            Prefab = RiftJson.GetStr(o, "prefab", ""),
            Amount = RiftJson.GetInt(o, "amount", 0),
            Chance = RiftJson.GetNum(o, "chance", 1.0)
        };
    }

    internal class RewardTableConfig
    {
        public int Coins;
        public int SkillPoints;
        public List<RewardItemConfig> Items = new List<RewardItemConfig>();

        internal static RewardTableConfig FromJson(Dictionary<string, object> o)
        {
            RewardTableConfig r = new RewardTableConfig
            {
                Coins = RiftJson.GetInt(o, "coins", 0),
                SkillPoints = RiftJson.GetInt(o, "skillPoints", 0)
            };
            // Entries of items that are not JSON objects are skipped silently.
            foreach (object item in RiftJson.GetArr(o, "items"))
            {
                Dictionary<string, object> i = item as Dictionary<string, object>;
                if (i != null) r.Items.Add(RewardItemConfig.FromJson(i));
            }
            return r;
        }
    }

    internal class HellOverrides
    {
        /// <summary>
        /// A missing levelBonus gives 0 and a missing countMult gives 1.0.
        /// </summary>
        public int LevelBonus;
        public double CountMult;         // 웨이브 수량 배율
        public string BossPrefabSuffix;  // 보스 프리팹 이름에 붙는 접미사 (기본 "_Hell")

        internal static HellOverrides FromJson(Dictionary<string, object> o) => new HellOverrides
        {
            LevelBonus = RiftJson.GetInt(o, "levelBonus", 0),
            CountMult = RiftJson.GetNum(o, "countMult", 1.0),
            BossPrefabSuffix = RiftJson.GetStr(o, "bossPrefabSuffix", "_Hell")
        };
    }

    internal class DifficultyConfig
    {
        public UnlockConfig Unlock;
        public List<FloorConfig> Floors = new List<FloorConfig>();
        /// <summary>
        /// Stays null rather than empty when the key is missing, so readers must check for null.
        /// </summary>
        public string InheritFloorsFrom;
        public HellOverrides Overrides;
        public RewardTableConfig Rewards;

        internal static DifficultyConfig FromJson(Dictionary<string, object> o)
        {
            DifficultyConfig d = new DifficultyConfig
            {
                Unlock = UnlockConfig.FromJson(RiftJson.GetObj(o, "unlock")),
                InheritFloorsFrom = RiftJson.GetStr(o, "inheritFloorsFrom", null), // 없으면 null로 둔다
                Rewards = RewardTableConfig.FromJson(RiftJson.GetObj(o, "rewards"))
            };
            // Floor entries that are not JSON objects are skipped silently.
            foreach (object f in RiftJson.GetArr(o, "floors"))
            {
                Dictionary<string, object> fo = f as Dictionary<string, object>;
                if (fo != null) d.Floors.Add(FloorConfig.FromJson(fo));
            }
            // Overrides stays null unless the overrides key is present.
            if (o.ContainsKey("overrides")) d.Overrides = HellOverrides.FromJson(RiftJson.GetObj(o, "overrides"));
            return d;
        }
    }

    internal static class TierValidator
    {
        // 층마다 ringWave 문제와 maxAlive 누락을 경고한다.
        internal static void Validate(string fileName, TierConfig tier)
        {
            // A null tier produces no warnings.
            if (tier == null) return;
            foreach (KeyValuePair<string, DifficultyConfig> kv in tier.Difficulties)
            {
                foreach (FloorConfig f in kv.Value.Floors)
                {
                    // Each string that RingWave.Problems returns for the floor, given its boss
                    // flag and whether it spawns anything, becomes one warning.
                    foreach (string problem in f.RingWave.Problems(f.IsBossFloor, HasSpawn(f)))
                        Plugin.Log.LogWarning(string.Format("[Rift] {0}.json difficulties.{1} {2}층 ringWave: {3}", fileName, kv.Key, f.Floor, problem));
                    // The maxAlive warning fires only when the floor has at least one spawn with a
                    // positive count.
                    if (f.MaxAlive <= 0 && HasSpawn(f))
                        Plugin.Log.LogWarning(string.Format("[Rift] {0}.json difficulties.{1} {2}층: maxAlive가 없거나 0입니다 - 웨이브 몬스터가 소환되지 않고 층이 자동 클리어됩니다. 층마다 maxAlive(예: 40)를 지정하세요.", fileName, kv.Key, f.Floor));
                }
            }
        }

        /// <summary>
        /// Returns true as soon as any spawn in any wave has a Count above zero; a floor with no
        /// waves returns false.
        /// </summary>
        private static bool HasSpawn(FloorConfig floor)
        {
            foreach (WaveConfig w in floor.Waves)
                foreach (SpawnEntryConfig s in w.Spawns)
                    if (s.Count > 0) return true;
            return false;
        }
    }
}
