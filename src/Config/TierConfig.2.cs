/*
 * Describes a rift tier read from JSON as a tree of plain config objects, each built by its own
 * static FromJson from a parsed dictionary. TierConfig.FromJson reads the top-level fields and
 * hands each named sub-object to the matching class. Difficulty profiles go on to build unlock
 * rules, floors, waves, spawns, boss phases and rewards. Every lookup goes through the RiftJson
 * getters, so a missing key, a wrong type or a missing sub-object yields a default value or an
 * empty container. Lists keep only those array elements that are objects.
 */
using System.Collections.Generic;

namespace Rift.Config
{
    // Tier.json — tierId/displayName/order/enabled + difficulties + 보스 설정
    internal class TierConfig
    {
        public string TierId;
        public string DisplayName;
        public int Order;
        /// <summary>
        /// Defaults to false when the key is absent.
        /// </summary>
        public bool Enabled;

        // 보스 배율/레벨
        public double BossHealthPercent;      // 보스 본체 최대HP 배율(%)
        public double BossDamagePercent;      // 보스 본체 공격력 배율(%)
        /// <summary>
        /// Read from bossDamageReducePercent with 0 as fallback, whereas the two percentages above
        /// fall back to 100.
        /// </summary>
        public double BossDamageReducePercent;
        // 단계별 보스 피해 배율(%)
        public double[] WaveDamagePercents = new double[0];
        public int BossLevel;
        public int MinPlayerLevel;
        public int MaxPlayerLevel;

        // 클리어 복귀 유예 초
        public int ClearReturnDelaySeconds;

        // 티어 특성
        public DistantFriendshipConfig DistantFriendship;
        public RoleSwapConfig RoleSwap;
        public TwinSealsConfig TwinSeals;
        public EmberRelayConfig EmberRelay;
        public ChainedBondConfig ChainedBond;

        // 클리어 보상
        public ClearRewardConfig ClearReward;

        // 재료 제단
        public AltarConfig Altar;

        // 티어별 아레나 설정
        public TierArenaConfig Arena;

        /// <summary>
        /// Keyed by the names used under difficulties in the JSON; only object values are kept.
        /// </summary>
        public Dictionary<string, DifficultyConfig> Difficulties;

        /// <summary>
        /// Every sub-config is constructed, from an empty dictionary when its key is missing, so
        /// fields such as Altar, Arena or the trait configs are not left null.
        /// </summary>
        internal static TierConfig FromJson(Dictionary<string, object> root)
        {
            Dictionary<string, DifficultyConfig> diffs = new Dictionary<string, DifficultyConfig>();
            // GetObj gives an empty dictionary when difficulties is absent, so Difficulties ends
            // up empty rather than null.
            foreach (var kv in RiftJson.GetObj(root, "difficulties"))
            {
                if (kv.Value is Dictionary<string, object> d)
                    diffs[kv.Key] = DifficultyConfig.FromJson(d);
            }

            // waveDamagePercents keeps its length, but non-numeric elements become 0: [120, "x",
            // 150] gives {120, 0, 150}. Integer fields fall back to 0 and drop any fraction
            // through GetInt.
            TierConfig t = new TierConfig
            {
                TierId = RiftJson.GetStr(root, "tierId"),
                DisplayName = RiftJson.GetStr(root, "displayName"),
                Order = RiftJson.GetInt(root, "order"),
                Enabled = RiftJson.GetBool(root, "enabled"),
                BossHealthPercent = RiftJson.GetNum(root, "bossHealthPercent", 100),
                BossDamagePercent = RiftJson.GetNum(root, "bossDamagePercent", 100),
                BossDamageReducePercent = RiftJson.GetNum(root, "bossDamageReducePercent", 0),
                WaveDamagePercents = RiftJson.GetArr(root, "waveDamagePercents").ConvertAll(o => o is double _w ? _w : 0.0).ToArray(),
                BossLevel = RiftJson.GetInt(root, "bossLevel"),
                MinPlayerLevel = RiftJson.GetInt(root, "minPlayerLevel"),
                MaxPlayerLevel = RiftJson.GetInt(root, "maxPlayerLevel"),
                ClearReturnDelaySeconds = RiftJson.GetInt(root, "clearReturnDelaySeconds"),
                DistantFriendship = DistantFriendshipConfig.FromJson(RiftJson.GetObj(root, "distantFriendship")),
                RoleSwap = RoleSwapConfig.FromJson(RiftJson.GetObj(root, "roleSwap")),
                TwinSeals = TwinSealsConfig.FromJson(RiftJson.GetObj(root, "twinSeals")),
                EmberRelay = EmberRelayConfig.FromJson(RiftJson.GetObj(root, "emberRelay")),
                ChainedBond = ChainedBondConfig.FromJson(RiftJson.GetObj(root, "chainedBond")),
                ClearReward = ClearRewardConfig.FromJson(RiftJson.GetObj(root, "clearReward")),
                Altar = AltarConfig.FromJson(RiftJson.GetObj(root, "altar")),
                Arena = TierArenaConfig.FromJson(RiftJson.GetObj(root, "arena")),
                Difficulties = diffs
            };
            return t;
        }
    }

    // 파티 거리 유지 설정
    internal class DistantFriendshipConfig
    {
        public bool Enabled = true;
        public double MinDistance = 10;
        public double GraceSeconds = 10;
        public double StunSeconds = 2;
        public double DamagePercent = 15;
        /// <summary>
        /// Each fallback is read from a fresh default instance, so the field initializers above are
        /// the only place defaults are set; an empty object gives values equal to new
        /// DistantFriendshipConfig().
        /// </summary>
        internal static DistantFriendshipConfig FromJson(Dictionary<string, object> o) => new DistantFriendshipConfig
        {
            Enabled = RiftJson.GetBool(o, "enabled", new DistantFriendshipConfig().Enabled),
            MinDistance = RiftJson.GetNum(o, "minDistance", new DistantFriendshipConfig().MinDistance),
            GraceSeconds = RiftJson.GetNum(o, "graceSeconds", new DistantFriendshipConfig().GraceSeconds),
            StunSeconds = RiftJson.GetNum(o, "stunSeconds", new DistantFriendshipConfig().StunSeconds),
            DamagePercent = RiftJson.GetNum(o, "damagePercent", new DistantFriendshipConfig().DamagePercent)
        };
    }

    // 역할 교대 설정
    internal class RoleSwapConfig
    {
        public bool Enabled = false;
        public double MinSeconds = 5;
        public double MaxSeconds = 15;
        public double PenaltyPercent = 10;
        public double HealPercent = 6;
        /// <summary>
        /// Same pattern as above: absent keys keep the initializer values, so an empty object
        /// leaves Enabled false and the timing window at 5 to 15.
        /// </summary>
        internal static RoleSwapConfig FromJson(Dictionary<string, object> o) => new RoleSwapConfig
        {
            Enabled = RiftJson.GetBool(o, "enabled", new RoleSwapConfig().Enabled),
            MinSeconds = RiftJson.GetNum(o, "minSeconds", new RoleSwapConfig().MinSeconds),
            MaxSeconds = RiftJson.GetNum(o, "maxSeconds", new RoleSwapConfig().MaxSeconds),
            PenaltyPercent = RiftJson.GetNum(o, "penaltyPercent", new RoleSwapConfig().PenaltyPercent),
            HealPercent = RiftJson.GetNum(o, "healPercent", new RoleSwapConfig().HealPercent)
        };
    }

    // 쌍인 설정
    internal class TwinSealsConfig
    {
        public bool Enabled = false;
        public double FirstDelay = 20;
        public double Interval = 50;
        public double SealRadius = 2.5;
        public double SeparationMin = 16;
        public double SeparationMax = 22;
        public double PlayerDistMin = 6;
        public double PlayerDistMax = 10;
        public double ChannelSeconds = 3;
        public double TimeoutSeconds = 18;
        public double StaggerSeconds = 4;
        public double VulnSeconds = 8;
        public double VulnPercent = 30;
        public double HealPercent = 10;
        public double FailDamagePercent = 15;
        /// <summary>
        /// Absent keys keep the initializer values; an empty twinSeals object therefore yields a
        /// disabled config with every number at its default.
        /// </summary>
        internal static TwinSealsConfig FromJson(Dictionary<string, object> o) => new TwinSealsConfig
        {
            Enabled = RiftJson.GetBool(o, "enabled", new TwinSealsConfig().Enabled),
            FirstDelay = RiftJson.GetNum(o, "firstDelay", new TwinSealsConfig().FirstDelay),
            Interval = RiftJson.GetNum(o, "interval", new TwinSealsConfig().Interval),
            SealRadius = RiftJson.GetNum(o, "sealRadius", new TwinSealsConfig().SealRadius),
            SeparationMin = RiftJson.GetNum(o, "separationMin", new TwinSealsConfig().SeparationMin),
            SeparationMax = RiftJson.GetNum(o, "separationMax", new TwinSealsConfig().SeparationMax),
            PlayerDistMin = RiftJson.GetNum(o, "playerDistMin", new TwinSealsConfig().PlayerDistMin),
            PlayerDistMax = RiftJson.GetNum(o, "playerDistMax", new TwinSealsConfig().PlayerDistMax),
            ChannelSeconds = RiftJson.GetNum(o, "channelSeconds", new TwinSealsConfig().ChannelSeconds),
            TimeoutSeconds = RiftJson.GetNum(o, "timeoutSeconds", new TwinSealsConfig().TimeoutSeconds),
            StaggerSeconds = RiftJson.GetNum(o, "staggerSeconds", new TwinSealsConfig().StaggerSeconds),
            VulnSeconds = RiftJson.GetNum(o, "vulnSeconds", new TwinSealsConfig().VulnSeconds),
            VulnPercent = RiftJson.GetNum(o, "vulnPercent", new TwinSealsConfig().VulnPercent),
            HealPercent = RiftJson.GetNum(o, "healPercent", new TwinSealsConfig().HealPercent),
            FailDamagePercent = RiftJson.GetNum(o, "failDamagePercent", new TwinSealsConfig().FailDamagePercent)
        };
    }

    // 클리어 보상 — 솔로는 soloSkillPoints, 파티는 duoSkillPoints
    internal class ClearRewardConfig
    {
        public int SoloSkillPoints = 2;
        public int DuoSkillPoints = 2;
        /// <summary>
        /// Both point counts default to 2 and pass through GetInt, so 2.9 in the JSON reads as 2.
        /// </summary>
        internal static ClearRewardConfig FromJson(Dictionary<string, object> o) => new ClearRewardConfig
        {
            SoloSkillPoints = RiftJson.GetInt(o, "soloSkillPoints", new ClearRewardConfig().SoloSkillPoints),
            DuoSkillPoints = RiftJson.GetInt(o, "duoSkillPoints", new ClearRewardConfig().DuoSkillPoints)
        };
    }

    // 재료 제단 설정
    internal class AltarConfig
    {
        public string BossPrefab;
        public bool RequireBossKilled;

        public string GlobalKey;
        /// <summary>
        /// No fallbacks are passed here, so absent strings become empty and RequireBossKilled
        /// false.
        /// </summary>
        internal static AltarConfig FromJson(Dictionary<string, object> o) => new AltarConfig
        {
            BossPrefab = RiftJson.GetStr(o, "bossPrefab"),
            RequireBossKilled = RiftJson.GetBool(o, "requireBossKilled"),
            GlobalKey = RiftJson.GetStr(o, "globalKey")
        };
    }

    // 티어별 아레나 설정
    internal class TierArenaConfig
    {
        public double Diameter;
        public string DecoSet;
        public string Environment;
        public string GatewayColor;
        /// <summary>
        /// Diameter is 0 and the strings are empty when the arena object or its keys are missing.
        /// </summary>
        internal static TierArenaConfig FromJson(Dictionary<string, object> o) => new TierArenaConfig
        {
            Diameter = RiftJson.GetNum(o, "diameter"),
            DecoSet = RiftJson.GetStr(o, "decoSet"),
            Environment = RiftJson.GetStr(o, "environment"),
            GatewayColor = RiftJson.GetStr(o, "gatewayColor")
        };
    }

    /// <summary>
    /// A prefab name with a count, used for the consume and hold lists of UnlockConfig.
    /// </summary>
    internal class PrefabAmount
    {
        public string Prefab;
        public int Amount;
        internal static PrefabAmount FromJson(Dictionary<string, object> o) => new PrefabAmount
        {
            Prefab = RiftJson.GetStr(o, "prefab"),
            Amount = RiftJson.GetInt(o, "amount")
        };
    }

    internal class UnlockKeyConfig
    {
        public string Prefab;
        public int Players;
        internal static UnlockKeyConfig FromJson(Dictionary<string, object> o) => new UnlockKeyConfig
        {
            Prefab = RiftJson.GetStr(o, "prefab"),
            Players = RiftJson.GetInt(o, "players")
        };
    }

    internal class UnlockConfig
    {
        public List<UnlockKeyConfig> Keys = new List<UnlockKeyConfig>();
        public List<PrefabAmount> Consume = new List<PrefabAmount>();
        public List<PrefabAmount> Hold = new List<PrefabAmount>();
        /// <summary>
        /// Each of the three arrays keeps only its object elements, in file order; a missing array
        /// leaves its list empty rather than null.
        /// </summary>
        internal static UnlockConfig FromJson(Dictionary<string, object> o)
        {
            UnlockConfig u = new UnlockConfig();
            foreach (object key in RiftJson.GetArr(o, "keys"))
                if (key is Dictionary<string, object> kd) u.Keys.Add(UnlockKeyConfig.FromJson(kd));
            foreach (object c in RiftJson.GetArr(o, "consume"))
                if (c is Dictionary<string, object> cd) u.Consume.Add(PrefabAmount.FromJson(cd));
            foreach (object h in RiftJson.GetArr(o, "hold"))
                if (h is Dictionary<string, object> hd) u.Hold.Add(PrefabAmount.FromJson(hd));
            return u;
        }
    }

    internal class SpawnEntryConfig
    {
        public bool SpawnAtCenter;
        public string Prefab;        // 몬스터 프리팹 이름
        public int Count;
        public int Level;
        public int LevelMax;
        public bool IsBoss;
        public double Scale;         // 기본 1
        public double SpeedMult;     // 기본 1

        /// <summary>
        /// Scale and SpeedMult fall back to 1, while every other field falls back to 0, false or an
        /// empty string.
        /// </summary>
        internal static SpawnEntryConfig FromJson(Dictionary<string, object> o) => new SpawnEntryConfig
        {
            SpawnAtCenter = RiftJson.GetBool(o, "spawnAtCenter"),
            Prefab = RiftJson.GetStr(o, "prefab"),
            Count = RiftJson.GetInt(o, "count"),
            Level = RiftJson.GetInt(o, "level"),
            LevelMax = RiftJson.GetInt(o, "levelMax"),
            IsBoss = RiftJson.GetBool(o, "isBoss"),
            Scale = RiftJson.GetNum(o, "scale", 1),
            SpeedMult = RiftJson.GetNum(o, "speedMult", 1)
        };
    }

    internal class WaveConfig
    {
        public double At;
        public List<SpawnEntryConfig> Spawns = new List<SpawnEntryConfig>();

        /// <summary>
        /// Spawns keep their file order, and non-object entries are skipped.
        /// </summary>
        internal static WaveConfig FromJson(Dictionary<string, object> o)
        {
            WaveConfig w = new WaveConfig { At = RiftJson.GetNum(o, "at") };
            foreach (object s in RiftJson.GetArr(o, "spawns"))
                if (s is Dictionary<string, object> sd) w.Spawns.Add(SpawnEntryConfig.FromJson(sd));
            return w;
        }
    }

    internal class FloorConfig
    {
        public int Floor;
        public int MaxAlive;
        public bool IsBossFloor;
        public List<WaveConfig> Waves = new List<WaveConfig>();
        // 이 층의 보스 페이즈 목록
        public List<PhaseConfig> Phases = new List<PhaseConfig>();

        /// <summary>
        /// Waves and phases are read independently, so a floor carries both lists whatever
        /// IsBossFloor says.
        /// </summary>
        internal static FloorConfig FromJson(Dictionary<string, object> o)
        {
            FloorConfig f = new FloorConfig
            {
                Floor = RiftJson.GetInt(o, "floor"),
                MaxAlive = RiftJson.GetInt(o, "maxAlive"),
                IsBossFloor = RiftJson.GetBool(o, "isBossFloor")
            };
            foreach (object w in RiftJson.GetArr(o, "waves"))
                if (w is Dictionary<string, object> wd) f.Waves.Add(WaveConfig.FromJson(wd));
            foreach (object ph in RiftJson.GetArr(o, "phases"))
                if (ph is Dictionary<string, object> pd) f.Phases.Add(PhaseConfig.FromJson(pd));
            return f;
        }
    }

    internal class PhaseConfig
    {
        public double HpThreshold;
        public string SkillId;
        /// <summary>
        /// The raw params object as parsed, with untyped values; an empty dictionary when absent,
        /// so it is never null.
        /// </summary>
        public Dictionary<string, object> Params;

        internal static PhaseConfig FromJson(Dictionary<string, object> o) => new PhaseConfig
        {
            HpThreshold = RiftJson.GetNum(o, "hpThreshold"),
            SkillId = RiftJson.GetStr(o, "skillId"),
            Params = RiftJson.GetObj(o, "params")
        };
    }

    internal class RewardItemConfig
    {
        public string Prefab;
        public int Amount;
        public double Chance;  // 0.0 ~ 1.0, 기본값 1.0
        /// <summary>
        /// Chance falls back to 1.0 only when the key is missing or not a number; an explicit 0 is
        /// kept.
        /// </summary>
        internal static RewardItemConfig FromJson(Dictionary<string, object> o) => new RewardItemConfig
        {
            Prefab = RiftJson.GetStr(o, "prefab"),
            Amount = RiftJson.GetInt(o, "amount"),
            Chance = RiftJson.GetNum(o, "chance", 1.0)
        };
    }

    internal class RewardTableConfig
    {
        public int Coins;
        public List<RewardItemConfig> Items = new List<RewardItemConfig>();
        public int SkillPoints;

        /// <summary>
        /// Coins and SkillPoints pass through GetInt and lose any fraction; item entries keep their
        /// file order.
        /// </summary>
        internal static RewardTableConfig FromJson(Dictionary<string, object> o)
        {
            RewardTableConfig r = new RewardTableConfig
            {
                Coins = RiftJson.GetInt(o, "coins"),
                SkillPoints = RiftJson.GetInt(o, "skillPoints")
            };
            foreach (object it in RiftJson.GetArr(o, "items"))
                if (it is Dictionary<string, object> id2) r.Items.Add(RewardItemConfig.FromJson(id2));
            return r;
        }
    }

    // Hell 프로필 덮어쓰기 (levelBonus·countMult·bossPrefabSuffix)
    internal class HellOverrides
    {
        public int LevelBonus;
        public double CountMult;
        public string BossPrefabSuffix;

        /// <summary>
        /// An empty overrides object gives LevelBonus 0, CountMult 1 and BossPrefabSuffix "_Hell".
        /// </summary>
        internal static HellOverrides FromJson(Dictionary<string, object> o) => new HellOverrides
        {
            LevelBonus = RiftJson.GetInt(o, "levelBonus"),
            CountMult = RiftJson.GetNum(o, "countMult", 1),
            BossPrefabSuffix = RiftJson.GetStr(o, "bossPrefabSuffix", "_Hell")
        };
    }

    // 난이도 프로필
    internal class DifficultyConfig
    {
        public UnlockConfig Unlock;
        public List<FloorConfig> Floors = new List<FloorConfig>();
        /// <summary>
        /// Null, not empty, when inheritFloorsFrom is absent, because null is the fallback passed
        /// to GetStr.
        /// </summary>
        public string InheritFloorsFrom;
        /// <summary>
        /// Stays null unless the overrides key exists.
        /// </summary>
        public HellOverrides Overrides;
        public RewardTableConfig Rewards;

        internal static DifficultyConfig FromJson(Dictionary<string, object> o)
        {
            DifficultyConfig d = new DifficultyConfig
            {
                Unlock = UnlockConfig.FromJson(RiftJson.GetObj(o, "unlock")),
                InheritFloorsFrom = RiftJson.GetStr(o, "inheritFloorsFrom", null),
                Rewards = RewardTableConfig.FromJson(RiftJson.GetObj(o, "rewards"))
            };
            foreach (object f in RiftJson.GetArr(o, "floors"))
                if (f is Dictionary<string, object> fd) d.Floors.Add(FloorConfig.FromJson(fd));
            // ContainsKey tests only for the key, so "overrides": null or a non-object value still
            // produces a HellOverrides with its defaults, while an absent key leaves Overrides
            // null.
            if (o.ContainsKey("overrides"))
                d.Overrides = HellOverrides.FromJson(RiftJson.GetObj(o, "overrides"));
            return d;
        }
    }
}
