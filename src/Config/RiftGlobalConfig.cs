/*
 * Builds the mod's typed global settings from a parsed JSON tree of string-keyed dictionaries.
 * RiftGlobalConfig.FromJson hands each named sub-object to the matching section class. Each
 * section's FromJson reads its own keys through RiftJson getters that take a fallback, so a
 * missing key yields the default written beside it. A few percentages are clamped to 0–100 as they
 * are read, while the other numbers are kept as given. SpawnConfig also turns one nested object
 * into an integer-keyed map.
 */
using System.Collections.Generic;

namespace Rift.Config
{
    /// <summary>
    /// Root of the settings. Each section field is filled from the JSON key with the same name in
    /// camel case, for example MistlandsAltar from "mistlandsAltar" and ForceNext from "forceNext".
    /// </summary>
    internal class RiftGlobalConfig
    {
        /// <summary>
        /// Read from "enabled" at the root, separate from the Enabled fields inside ForceNextConfig
        /// and SkillTreeIntegrationConfig.
        /// </summary>
        public bool Enabled;
        public GeneralConfig General;
        public AdminConfig Admin;
        public ArenaConfig Arena;
        public SpawnConfig Spawn;
        public AggroConfig Aggro;
        public LivesConfig Lives;
        public RewardsConfig Rewards;
        public BossConfig Boss;
        public HellConfig Hell;
        public IntegrationConfig Integration;
        public MistlandsAltarConfig MistlandsAltar;
        public EventConfig Event;
        public ForceNextConfig ForceNext;

        internal static RiftGlobalConfig FromJson(Dictionary<string, object> root)
        {
            // Enabled falls back to true, so a root object without that key leaves the mod on.
            // Each section is built by its own FromJson from the sub-object of its key.
            return new RiftGlobalConfig
            {
                Enabled = RiftJson.GetBool(root, "enabled", true),
                General = GeneralConfig.FromJson(RiftJson.GetObj(root, "general")),
                Admin = AdminConfig.FromJson(RiftJson.GetObj(root, "admin")),
                Arena = ArenaConfig.FromJson(RiftJson.GetObj(root, "arena")),
                Spawn = SpawnConfig.FromJson(RiftJson.GetObj(root, "spawn")),
                Aggro = AggroConfig.FromJson(RiftJson.GetObj(root, "aggro")),
                Lives = LivesConfig.FromJson(RiftJson.GetObj(root, "lives")),
                Rewards = RewardsConfig.FromJson(RiftJson.GetObj(root, "rewards")),
                Boss = BossConfig.FromJson(RiftJson.GetObj(root, "boss")),
                Hell = HellConfig.FromJson(RiftJson.GetObj(root, "hell")),
                Integration = IntegrationConfig.FromJson(RiftJson.GetObj(root, "integration")),
                MistlandsAltar = MistlandsAltarConfig.FromJson(RiftJson.GetObj(root, "mistlandsAltar")),
                Event = EventConfig.FromJson(RiftJson.GetObj(root, "event")),
                ForceNext = ForceNextConfig.FromJson(RiftJson.GetObj(root, "forceNext")),
            };
        }
    }

    internal class GeneralConfig
    {
        /// <summary>
        /// Falls back to 1 when "cooldownDays" is absent.
        /// </summary>
        public int CooldownDays;
        public double Party2MobHealthPercent;          // 2인 파티 몬스터 체력 %
        public double Party2DamageTakenReducePercent;  // 2인 파티 몬스터가 받는 피해 % 감소
        public double Party2AttackPowerPercent;        // 2인 파티 공격력 %
        public bool HealOnWaveClear;
        public double ClearHealHealthPercent;          // 클리어 회복: 체력 회복 퍼센트 (0~100, 기본 100)
        public double ClearHealStaminaPercent;         // 클리어 회복: 스태미나 회복 퍼센트
        public double ClearHealEitrPercent;            // 클리어 회복: 에이틴 회복 퍼센트
        public double RespawnHealHealthPercent;        // 부활 회복: 체력 회복 퍼센트
        public double RespawnHealStaminaPercent;       // 부활 회복: 스태미나 회복 퍼센트
        public double RespawnHealEitrPercent;          // 부활 회복: 에이틴 회복 퍼센트
        /// <summary>
        /// WaveDropPercent and WaveExpPercent default to 15 and 25. Unlike the heal percentages
        /// they are not clamped, so values above 100 or below 0 pass through unchanged.
        /// </summary>
        public double WaveDropPercent;
        public double WaveExpPercent;
        /// <summary>
        /// Read as an int with default 10; no lower or upper bound is applied here.
        /// </summary>
        public int RecordBoardRows;                    // 기록 보드 표시 행 수 (기본 10)
        public bool RecordBoardEnabled;                // 기록 보드 표시 토글
        public bool LevelCapEnabled;                   // 레벨 캡 활성화 (기본 false)
        /// <summary>
        /// Read as a plain number with default 30, with no bound applied.
        /// </summary>
        public double LevelCapMessageSeconds;          // 레벨 캡 제한 메시지 간격(초, 기본 30)
        public bool EquipCapEnabled;                   // 장비 착용 제한 (기본 false)
        public bool CraftCapEnabled;                   // 조합/업그레이드 제한 (기본 false)

        // 마스터 볼륨 %.
        public double MasterVolumePercent;             // 0~100, 기본 40

        /// <summary>
        /// Limits a value to the closed range 0 to 100: 150 becomes 100, -5 becomes 0 and 37.5
        /// stays 37.5. Only the six heal percentages use it; MasterVolumePercent repeats the same
        /// expression inline.
        /// </summary>
        internal static double ClampPercent(double v) { return System.Math.Max(0, System.Math.Min(100, v)); }

        // 거리 구간별 데미지 감소 %
        public double DistReduceNearRange;             // 근거리 기준 거리 (기본 8)
        public double DistReduceNearPercent;           // 근거리 최대 감소 % (기본 30)
        public double DistReduceMidRange;              // 중거리 기준 거리 (기본 13)
        public double DistReduceMidPercent;            // 중거리 최대 감소 % (기본 35)
        public double DistReduceFarRange;              // 원거리 기준 거리 (기본 20)
        public double DistReduceFarPercent;            // 원거리 최대 감소 % (기본 20)

        /// <summary>
        /// Party2 values default to 50 for health, 10 for damage-taken reduction and 20 for attack
        /// power. HealOnWaveClear and RecordBoardEnabled default to true, and the level, equip and
        /// craft cap toggles to false.
        /// </summary>
        internal static GeneralConfig FromJson(Dictionary<string, object> o) => new GeneralConfig
        {
            CooldownDays = RiftJson.GetInt(o, "cooldownDays", 1),
            Party2MobHealthPercent = RiftJson.GetNum(o, "party2MobHealthPercent", 50),
            Party2DamageTakenReducePercent = RiftJson.GetNum(o, "party2DamageTakenReducePercent", 10),
            Party2AttackPowerPercent = RiftJson.GetNum(o, "party2AttackPowerPercent", 20),
            HealOnWaveClear = RiftJson.GetBool(o, "healOnWaveClear", true),
            ClearHealHealthPercent = ClampPercent(RiftJson.GetNum(o, "clearHealHealthPercent", 100)),
            ClearHealStaminaPercent = ClampPercent(RiftJson.GetNum(o, "clearHealStaminaPercent", 100)),
            ClearHealEitrPercent = ClampPercent(RiftJson.GetNum(o, "clearHealEitrPercent", 100)),
            RespawnHealHealthPercent = ClampPercent(RiftJson.GetNum(o, "respawnHealHealthPercent", 100)),
            RespawnHealStaminaPercent = ClampPercent(RiftJson.GetNum(o, "respawnHealStaminaPercent", 100)),
            RespawnHealEitrPercent = ClampPercent(RiftJson.GetNum(o, "respawnHealEitrPercent", 100)),
            WaveDropPercent = RiftJson.GetNum(o, "waveDropPercent", 15),
            WaveExpPercent = RiftJson.GetNum(o, "waveExpPercent", 25),
            RecordBoardRows = RiftJson.GetInt(o, "recordBoardRows", 10),
            RecordBoardEnabled = RiftJson.GetBool(o, "recordBoardEnabled", true),
            LevelCapEnabled = RiftJson.GetBool(o, "levelCapEnabled", false),
            LevelCapMessageSeconds = RiftJson.GetNum(o, "levelCapMessageSeconds", 30),
            EquipCapEnabled = RiftJson.GetBool(o, "equipCapEnabled", false),
            CraftCapEnabled = RiftJson.GetBool(o, "craftCapEnabled", false),
            MasterVolumePercent = System.Math.Max(0, System.Math.Min(100, RiftJson.GetNum(o, "masterVolumePercent", 40))),
            DistReduceNearRange = RiftJson.GetNum(o, "distReduceNearRange", 8),
            DistReduceNearPercent = RiftJson.GetNum(o, "distReduceNearPercent", 30),
            DistReduceMidRange = RiftJson.GetNum(o, "distReduceMidRange", 13),
            DistReduceMidPercent = RiftJson.GetNum(o, "distReduceMidPercent", 35),
            DistReduceFarRange = RiftJson.GetNum(o, "distReduceFarRange", 20),
            DistReduceFarPercent = RiftJson.GetNum(o, "distReduceFarPercent", 20),
        };
    }

    /// <summary>
    /// 이벤트에 적용되는 인원 비례 배율.
    /// </summary>
    internal class EventConfig
    {
        public double HealthPercentPerExtraPlayer;   // 혼자가 아닐 때 추가 인원 1명당 몬스터 체력 %
        public double AttackPercentPerExtraPlayer;   // 혼자가 아닐 때 추가 인원 1명당 몬스터 공격력 %
        public double MobCountPercentPerExtraPlayer; // 혼자가 아닐 때 추가 인원 1명당 몬스터 수 %

        /// <summary>
        /// The JSON keys carry an "event" prefix that the field names lack:
        /// HealthPercentPerExtraPlayer reads "eventHealthPercentPerExtraPlayer". The defaults are
        /// 50, 20 and 60.
        /// </summary>
        internal static EventConfig FromJson(Dictionary<string, object> o) => new EventConfig
        {
            HealthPercentPerExtraPlayer = RiftJson.GetNum(o, "eventHealthPercentPerExtraPlayer", 50),
            AttackPercentPerExtraPlayer = RiftJson.GetNum(o, "eventAttackPercentPerExtraPlayer", 20),
            MobCountPercentPerExtraPlayer = RiftJson.GetNum(o, "eventMobCountPercentPerExtraPlayer", 60),
        };
    }

    internal class AdminConfig
    {
        public bool BypassEnabled;

        /// <summary>
        /// BypassEnabled stays false unless the admin section sets "bypassEnabled" to true.
        /// </summary>
        internal static AdminConfig FromJson(Dictionary<string, object> o) => new AdminConfig
        {
            BypassEnabled = RiftJson.GetBool(o, "bypassEnabled", false),
        };
    }

    internal class ArenaConfig
    {
        public double Altitude;
        public int SlotCount;
        public double SlotSpacing;
        public double ClearanceCheckRadius;
        public double WallHeight;
        public double WallOverhang;
        public bool WallIndestructible;   // 경계 벽을 무적(파괴 불가)으로 만들지
        public double BoundaryMargin;      // 경계선이 바닥판 가장자리 바깥으로 벗어나는 거리 (m)
        public double BoundaryHeight;      // 경계선 높이(m)
        public bool BlockBuilding;         // 슬롯 구간 건설 차단
        public bool BlockTerrainEdit;      // 슬롯 구간 지형/식물 수정 차단
        public bool BlockPortal;           // 슬롯 구간 포탈 사용 차단
        public bool BlockHookshot;         // 슬롯 구간 후크샷 사용 차단

        /// <summary>
        /// Every arena number defaults to 0 and every flag to false. An arena object with no keys
        /// therefore gives SlotCount 0, and the building, terrain, portal and hookshot blocks are
        /// all off.
        /// </summary>
        internal static ArenaConfig FromJson(Dictionary<string, object> o) => new ArenaConfig
        {
            Altitude = RiftJson.GetNum(o, "altitude", 0),
            SlotCount = RiftJson.GetInt(o, "slotCount", 0),
            SlotSpacing = RiftJson.GetNum(o, "slotSpacing", 0),
            ClearanceCheckRadius = RiftJson.GetNum(o, "clearanceCheckRadius", 0),
            WallHeight = RiftJson.GetNum(o, "wallHeight", 0),
            WallOverhang = RiftJson.GetNum(o, "wallOverhang", 0),
            WallIndestructible = RiftJson.GetBool(o, "wallIndestructible", false),
            BoundaryMargin = RiftJson.GetNum(o, "boundaryMargin", 0),
            BoundaryHeight = RiftJson.GetNum(o, "boundaryHeight", 0),
            BlockBuilding = RiftJson.GetBool(o, "blockBuilding", false),
            BlockTerrainEdit = RiftJson.GetBool(o, "blockTerrainEdit", false),
            BlockPortal = RiftJson.GetBool(o, "blockPortal", false),
            BlockHookshot = RiftJson.GetBool(o, "blockHookshot", false),
        };
    }

    internal class SpawnConfig
    {
        public bool UseVanillaLevelScaling;
        public int GlobalMaxAlive;
        public double SpawnInvulnSeconds;
        public double WaveClearDelaySeconds;
        public double MaxSizeMultiplier;
        public double ClusterRadius;
        public double PartyCountMult2;
        public double PartyCountMult3Plus;
        public double GroupRadius;
        public int PartyLevelPerExtra;
        /// <summary>
        /// Maps an integer diameter to a pillar count, filled from the "pillarCountByDiameter"
        /// object.
        /// </summary>
        public Dictionary<int, int> PillarCountByDiameter;

        internal static SpawnConfig FromJson(Dictionary<string, object> o)
        {
            var pillar = new Dictionary<int, int>();
            var pillarObj = RiftJson.GetObj(o, "pillarCountByDiameter");
            // Keys are strings in the JSON object and are converted to int one by one below.
            foreach (var kv in pillarObj)
            {
                int pillarDiameter;
                // Keys that do not parse as int, and values not boxed as double, are skipped. Kept
                // values are truncated by the cast, so 3.9 becomes 3. Keys "12" and "012" both
                // parse to 12, and whichever comes later in enumeration wins.
                if (int.TryParse(kv.Key, out pillarDiameter) && kv.Value is double pillarValue)
                    pillar[pillarDiameter] = (int)pillarValue;
            }
            // The party multipliers default to 2.0 for two players and 2.5 for three or more.
            // PartyLevelPerExtra defaults to 1, MaxSizeMultiplier to 2.0, ClusterRadius to 6.0 and
            // GroupRadius to 3.0. GlobalMaxAlive and both timers default to 0, and vanilla level
            // scaling is off.
            return new SpawnConfig
            {
                UseVanillaLevelScaling = RiftJson.GetBool(o, "useVanillaLevelScaling", false),
                GlobalMaxAlive = RiftJson.GetInt(o, "globalMaxAlive", 0),
                SpawnInvulnSeconds = RiftJson.GetNum(o, "spawnInvulnSeconds", 0),
                WaveClearDelaySeconds = RiftJson.GetNum(o, "waveClearDelaySeconds", 0),
                MaxSizeMultiplier = RiftJson.GetNum(o, "maxSizeMultiplier", 2.0),
                ClusterRadius = RiftJson.GetNum(o, "clusterRadius", 6.0),
                PartyCountMult2 = RiftJson.GetNum(o, "partyCountMult2", 2.0),       // 2인 몬스터 수 2배
                PartyCountMult3Plus = RiftJson.GetNum(o, "partyCountMult3Plus", 2.5), // 3인 이상 2.5배
                PartyLevelPerExtra = RiftJson.GetInt(o, "partyLevelPerExtra", 1),
                GroupRadius = RiftJson.GetNum(o, "groupRadius", 3.0),
                PillarCountByDiameter = pillar,
            };
        }
    }

    internal class ForceNextConfig
    {
        public bool Enabled;
        public double ConfirmWindowSeconds;

        /// <summary>
        /// Enabled defaults to true and ConfirmWindowSeconds to 5, so the confirm window applies
        /// unless the forceNext object overrides it.
        /// </summary>
        internal static ForceNextConfig FromJson(Dictionary<string, object> o) => new ForceNextConfig
        {
            Enabled = RiftJson.GetBool(o, "enabled", true),
            ConfirmWindowSeconds = RiftJson.GetNum(o, "confirmWindowSeconds", 5),
        };
    }

    internal class AggroConfig
    {
        public bool ForceAggroOnSpawn;
        public double AggroRefreshSeconds;
        public double ViewRangeOverride;

        /// <summary>
        /// Every aggro setting defaults to false or 0 when its key is absent.
        /// </summary>
        internal static AggroConfig FromJson(Dictionary<string, object> o) => new AggroConfig
        {
            ForceAggroOnSpawn = RiftJson.GetBool(o, "forceAggroOnSpawn", false),
            AggroRefreshSeconds = RiftJson.GetNum(o, "aggroRefreshSeconds", 0),
            ViewRangeOverride = RiftJson.GetNum(o, "viewRangeOverride", 0),
        };
    }

    internal class LivesConfig
    {
        public int MaxDeaths;
        public int MaxDeathsParty2;
        public bool PerPlayer;
        public double RespawnDelaySeconds;
        public double RespawnInvulnSeconds;
        public double RespawnPushRadius;
        public bool KeepItemsOnDeath;
        public bool CreateTombstone;
        public bool BlockSkillLoss;
        public bool KeepBuffsOnDeath;
        public bool PauseWaveOnAllDead;
        public double ClearRejoinGraceSeconds;

        /// <summary>
        /// Both death limits default to 5 and ClearRejoinGraceSeconds to 90. The other numbers
        /// default to 0 and every flag to false. The order of the initializer has no effect on the
        /// result.
        /// </summary>
        internal static LivesConfig FromJson(Dictionary<string, object> o) => new LivesConfig
        {
            ClearRejoinGraceSeconds = RiftJson.GetNum(o, "clearRejoinGraceSeconds", 90),
            MaxDeaths = RiftJson.GetInt(o, "maxDeaths", 5),
            MaxDeathsParty2 = RiftJson.GetInt(o, "maxDeathsParty2", 5),
            PerPlayer = RiftJson.GetBool(o, "perPlayer", false),
            RespawnDelaySeconds = RiftJson.GetNum(o, "respawnDelaySeconds", 0),
            RespawnInvulnSeconds = RiftJson.GetNum(o, "respawnInvulnSeconds", 0),
            RespawnPushRadius = RiftJson.GetNum(o, "respawnPushRadius", 0),
            KeepItemsOnDeath = RiftJson.GetBool(o, "keepItemsOnDeath", false),
            CreateTombstone = RiftJson.GetBool(o, "createTombstone", false),
            BlockSkillLoss = RiftJson.GetBool(o, "blockSkillLoss", false),
            KeepBuffsOnDeath = RiftJson.GetBool(o, "keepBuffsOnDeath", false),
            PauseWaveOnAllDead = RiftJson.GetBool(o, "pauseWaveOnAllDead", false),
        };
    }

    internal class RewardsConfig
    {
        public double DropDistance;
        public bool DropVfx;
        public bool DirectToInventory;
        public bool DropOnInventoryFull;
        public bool RewardEliminatedPlayers;
        /// <summary>
        /// Any string is accepted here. The comment lists skip and queue, and the default is
        /// "queue".
        /// </summary>
        public string RewardOfflineMode;   // skip | queue
        /// <summary>
        /// Defaults to "Coins" when "coinPrefab" is absent.
        /// </summary>
        public string CoinPrefab;

        internal static RewardsConfig FromJson(Dictionary<string, object> o) => new RewardsConfig
        {
            DropDistance = RiftJson.GetNum(o, "dropDistance", 0),
            DropVfx = RiftJson.GetBool(o, "dropVfx", false),
            DirectToInventory = RiftJson.GetBool(o, "directToInventory", false),
            DropOnInventoryFull = RiftJson.GetBool(o, "dropOnInventoryFull", false),
            RewardEliminatedPlayers = RiftJson.GetBool(o, "rewardEliminatedPlayers", false),
            RewardOfflineMode = RiftJson.GetStr(o, "rewardOfflineMode", "queue"),
            CoinPrefab = RiftJson.GetStr(o, "coinPrefab", "Coins"),
        };
    }

    internal class BossConfig
    {
        public bool ClonePrefabs;
        public bool BlockGlobalKey;
        public bool BlockBossPower;
        public bool ClearVanillaDrops;
        public bool ShowBossHud;
        public string ClonePrefix;
        public string HellSuffix;
        public double NoNovaAfterPhaseSeconds;  // 페이즈 변환 후 광역 기술 차단 시간(초, 기본 12)
        public string GoblinKingRemoveItems;    // 페이즈 변환 후 제거할 오브젝트 콤마 구분 (기본 "GoblinKing_Beam,GoblinKing_Meteor")

        /// <summary>
        /// Clone names default to the prefix "Rift_" and the suffix "_Hell". GoblinKingRemoveItems
        /// is kept as one comma-separated string and is not split here. All boolean flags default
        /// to false.
        /// </summary>
        internal static BossConfig FromJson(Dictionary<string, object> o) => new BossConfig
        {
            ClonePrefabs = RiftJson.GetBool(o, "clonePrefabs", false),
            ClonePrefix = RiftJson.GetStr(o, "clonePrefix", "Rift_"),
            HellSuffix = RiftJson.GetStr(o, "hellSuffix", "_Hell"),
            BlockGlobalKey = RiftJson.GetBool(o, "blockGlobalKey", false),
            BlockBossPower = RiftJson.GetBool(o, "blockBossPower", false),
            ClearVanillaDrops = RiftJson.GetBool(o, "clearVanillaDrops", false),
            ShowBossHud = RiftJson.GetBool(o, "showBossHud", false),
            GoblinKingRemoveItems = RiftJson.GetStr(o, "goblinKingRemoveItems", "GoblinKing_Beam,GoblinKing_Meteor"),
            NoNovaAfterPhaseSeconds = RiftJson.GetNum(o, "noNovaAfterPhaseSeconds", 12),
        };
    }

    internal class HellConfig
    {
        public string KeyTrophy;
        public int KeyTrophyAmount;
        public bool KeyTrophyConsumed;

        /// <summary>
        /// KeyTrophy defaults to an empty string, with KeyTrophyAmount 0 and consumption off.
        /// </summary>
        internal static HellConfig FromJson(Dictionary<string, object> o) => new HellConfig
        {
            KeyTrophy = RiftJson.GetStr(o, "keyTrophy", ""),
            KeyTrophyAmount = RiftJson.GetInt(o, "keyTrophyAmount", 0),
            KeyTrophyConsumed = RiftJson.GetBool(o, "keyTrophyConsumed", false),
        };
    }

    internal class SkillTreeIntegrationConfig
    {
        public bool Enabled;
        public bool SoftDependency;
        public string PluginGuid;

        /// <summary>
        /// PluginGuid defaults to an empty string; Enabled and SoftDependency default to false.
        /// </summary>
        internal static SkillTreeIntegrationConfig FromJson(Dictionary<string, object> o) => new SkillTreeIntegrationConfig
        {
            Enabled = RiftJson.GetBool(o, "enabled", false),
            PluginGuid = RiftJson.GetStr(o, "pluginGuid", ""),
            SoftDependency = RiftJson.GetBool(o, "softDependency", false),
        };
    }

    internal class MistlandsAltarConfig
    {
        public double MinEntranceDistance;   // 던전 입구 최소 이격 (m)
        public double MaxEntranceDistance;   // 던전 입구 최대 이격 (m)
        public double MaxSlopeDegrees;       // 경사 허용치 (도)
        public double MaxHeightDifference;   // 최대 높낮이 차이 (m). 낮을수록 평탄
        public double MinAltarSpacing;       // 중심↔중심 최소 거리 (m)
        public int TrophyCost;

        /// <summary>
        /// The defaults are an entrance distance of 40 to 70 m, a 10 degree slope, a 1.5 m height
        /// difference, 30 m spacing and a trophy cost of 1. The minimum and maximum distances are
        /// read independently.
        /// </summary>
        internal static MistlandsAltarConfig FromJson(Dictionary<string, object> o) => new MistlandsAltarConfig
        {
            MinEntranceDistance = RiftJson.GetNum(o, "minEntranceDistance", 40),
            MaxEntranceDistance = RiftJson.GetNum(o, "maxEntranceDistance", 70),
            MaxSlopeDegrees = RiftJson.GetNum(o, "maxSlopeDegrees", 10),
            MaxHeightDifference = RiftJson.GetNum(o, "maxHeightDifference", 1.5),
            MinAltarSpacing = RiftJson.GetNum(o, "minAltarSpacing", 30),
            TrophyCost = RiftJson.GetInt(o, "trophyCost", 1),
        };
    }

    internal class IntegrationConfig
    {
        public SkillTreeIntegrationConfig SkillTree;

        /// <summary>
        /// Only the "skillTree" sub-object is read, and it is passed on to
        /// SkillTreeIntegrationConfig.FromJson.
        /// </summary>
        internal static IntegrationConfig FromJson(Dictionary<string, object> o) => new IntegrationConfig
        {
            SkillTree = SkillTreeIntegrationConfig.FromJson(RiftJson.GetObj(o, "skillTree")),
        };
    }
}
