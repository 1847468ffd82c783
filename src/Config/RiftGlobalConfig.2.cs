/*
 * Turns an already-parsed JSON object tree, made of string-keyed dictionaries, into typed settings
 * classes. RiftGlobalConfig.FromJson reads the root "enabled" flag and passes each named
 * sub-object, fetched with RiftJson.GetObj, to the matching section class's FromJson. Each section
 * reads only its own keys through the RiftJson getters, giving each key an explicit fallback
 * default. Integration goes one level deeper, from "integration" to "skillTree". The sections
 * share no state and are built independently, so the order of the initializer lines has no effect;
 * a few heal and volume percentages are clamped to 0..100 on the way in.
 */
using System.Collections.Generic;

namespace Rift.Config
{
    // 전역 설정 JSON 스키마
    internal class RiftGlobalConfig
    {
        /// <summary>
        /// Read from the root key "enabled" with true as the fallback, unlike most section flags,
        /// which fall back to false.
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


        /// <summary>
        /// Each section gets only its own sub-object, found under a camelCase key such as
        /// "mistlandsAltar" for MistlandsAltar. Adding a section needs both a field above and a
        /// line in this initializer, or the field stays null.
        /// </summary>
        internal static RiftGlobalConfig FromJson(Dictionary<string, object> root)
        {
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
        public int CooldownDays;
        /// <summary>
        /// The three Party2 percentages are stored exactly as read, with no clamping, unlike the
        /// heal percentages below.
        /// </summary>
        public double Party2MobHealthPercent;
        public double Party2DamageTakenReducePercent; 
        public double Party2AttackPowerPercent;
        public bool HealOnWaveClear;
        // 웨이브 클리어 시 회복 비율.
        public double ClearHealHealthPercent;
        /// <summary>
        /// The clear-heal and respawn-heal percentages pass through ClampPercent in FromJson, so a
        /// JSON value of 150 is stored as 100 and -5 as 0.
        /// </summary>
        public double ClearHealStaminaPercent;
        public double ClearHealEitrPercent;
        // 부활 시 회복 비율. 
        public double RespawnHealHealthPercent;
        public double RespawnHealStaminaPercent;
        public double RespawnHealEitrPercent;
        public double WaveDropPercent;
        public double WaveExpPercent;
        /// <summary>라운드 현황 게시판에 표시하는 기록 행 수.</summary>
        public int RecordBoardRows;
        /// <summary>볼륨(0~100).</summary>
        public double MasterVolumePercent;
        /// <summary>
        /// Three range/percent pairs with defaults of 8/50, 13/35 and 20/20. FromJson neither
        /// clamps them nor checks that the ranges rise, so consumers see the JSON numbers
        /// unchanged.
        /// </summary>
        public double DistReduceNearRange;
        public double DistReduceNearPercent;
        public double DistReduceMidRange;
        public double DistReduceMidPercent;
        public double DistReduceFarRange;
        public double DistReduceFarPercent;

        /// <summary>
        /// Applies Min before Max: for 150, Min(100, 150) gives 100 and Max(0, 100) gives 100; for
        /// -5, Min gives -5 and Max gives 0. A NaN input stays NaN, because Math.Min and Math.Max
        /// both return NaN when given it.
        /// </summary>
        internal static double ClampPercent(double v) => System.Math.Max(0, System.Math.Min(100, v));

        /// <summary>
        /// Of these fields, only the six heal percentages and MasterVolumePercent are bounded. The
        /// volume repeats ClampPercent's 0..100 bounds inline, so a missing key yields 65. Every
        /// other number, including CooldownDays (fallback 1) and RecordBoardRows (fallback 10), is
        /// kept as given.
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
            MasterVolumePercent = System.Math.Max(0, System.Math.Min(100, RiftJson.GetNum(o, "masterVolumePercent", 65))),
            DistReduceNearRange = RiftJson.GetNum(o, "distReduceNearRange", 8),
            DistReduceNearPercent = RiftJson.GetNum(o, "distReduceNearPercent", 50),
            DistReduceMidRange = RiftJson.GetNum(o, "distReduceMidRange", 13),
            DistReduceMidPercent = RiftJson.GetNum(o, "distReduceMidPercent", 35),
            DistReduceFarRange = RiftJson.GetNum(o, "distReduceFarRange", 20),
            DistReduceFarPercent = RiftJson.GetNum(o, "distReduceFarPercent", 20),
        };
    }

    internal class EventConfig
    {
        public double HealthPercentPerExtraPlayer;
        public double AttackPercentPerExtraPlayer;
        public double MobCountPercentPerExtraPlayer;

        /// <summary>
        /// The keys inside the "event" object carry their own "event" prefix, for example
        /// "eventHealthPercentPerExtraPlayer", so unprefixed names are not read. The fallbacks are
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
        /// BypassEnabled falls back to false when "bypassEnabled" is absent.
        /// </summary>
        internal static AdminConfig FromJson(Dictionary<string, object> o) => new AdminConfig
        {
            BypassEnabled = RiftJson.GetBool(o, "bypassEnabled", false),
        };
    }

    internal class ArenaConfig
    {
        public double Altitude;
        public double SlotSpacing;
        public double ClearanceCheckRadius;
        public double WallHeight;
        public double WallOverhang;
        public double BoundaryMargin;
        public double BoundaryHeight;
        public int SlotCount;
        public bool WallIndestructible;
        public bool BlockBuilding;
        public bool BlockTerrainEdit;
        public bool BlockPortal;
        public bool BlockHookshot;

        /// <summary>
        /// Every arena fallback is zero or false, so a missing "arena" object gives zero sizes and
        /// all blocks off. The initializer order differs from the field order, which is harmless
        /// because each assignment stands alone.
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
        public Dictionary<int, int> PillarCountByDiameter;

        internal static SpawnConfig FromJson(Dictionary<string, object> o)
        {
            // Filled from the "pillarCountByDiameter" object, whose JSON keys are strings and must
            // be turned back into integer diameters.
            Dictionary<int, int> pillar = new Dictionary<int, int>();
            foreach (KeyValuePair<string, object> kv in RiftJson.GetObj(o, "pillarCountByDiameter"))
            {
                int key;
                // A key is kept only if int.TryParse accepts it and its value is a boxed double. A
                // key of "x" is skipped, and "12" mapped to 3.9 becomes 12 → 3 because the cast
                // truncates toward zero. If "07" and "7" both appear, both parse to 7 and the one
                // enumerated later overwrites the other.
                if (int.TryParse(kv.Key, out key) && kv.Value is double) pillar[key] = (int)((double)kv.Value);
            }
            return new SpawnConfig
            {
                UseVanillaLevelScaling = RiftJson.GetBool(o, "useVanillaLevelScaling", false),
                GlobalMaxAlive = RiftJson.GetInt(o, "globalMaxAlive", 0),
                SpawnInvulnSeconds = RiftJson.GetNum(o, "spawnInvulnSeconds", 0),
                WaveClearDelaySeconds = RiftJson.GetNum(o, "waveClearDelaySeconds", 0),
                MaxSizeMultiplier = RiftJson.GetNum(o, "maxSizeMultiplier", 2.0),
                ClusterRadius = RiftJson.GetNum(o, "clusterRadius", 6),
                PillarCountByDiameter = pillar,
            };
        }
    }

    internal class ForceNextConfig
    {
        public bool Enabled;
        public double ConfirmWindowSeconds;

        /// <summary>
        /// ForceNext is on by default, with a five-second confirm window when
        /// "confirmWindowSeconds" is absent.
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
        /// All aggro fallbacks are off or zero, so a missing "aggro" object leaves forced aggro
        /// disabled and both timings at 0.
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

        /// <summary>
        /// MaxDeaths falls back to 3 and MaxDeathsParty2 to 5. All other lives settings fall back
        /// to zero or false.
        /// </summary>
        internal static LivesConfig FromJson(Dictionary<string, object> o) => new LivesConfig
        {
            MaxDeaths = RiftJson.GetInt(o, "maxDeaths", 3),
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
        /// Kept as a free string with the fallback "queue". Nothing here checks it against a fixed
        /// set of modes.
        /// </summary>
        public string RewardOfflineMode;
        /// <summary>
        /// A prefab name stored as given, falling back to "Coins".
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
        /// <summary>
        /// The clone prefix and the hell suffix fall back to "Rift_" and "_Hell". Both are plain
        /// strings that FromJson does not validate.
        /// </summary>
        public string ClonePrefix;
        public string HellSuffix;
        /// <summary>
        /// Held as one comma-joined string, by default two item names, and not split here.
        /// </summary>
        public string GoblinKingRemoveItems;
        /// <summary>
        /// Falls back to 12 seconds, the only non-zero numeric fallback in BossConfig.
        /// </summary>
        public double NoNovaAfterPhaseSeconds;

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
        /// KeyTrophy falls back to an empty string and KeyTrophyAmount to 0, so a missing "hell"
        /// section sets no trophy requirement values.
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
        /// Read from the "skillTree" object nested under "integration". It falls back to disabled
        /// with an empty PluginGuid.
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
        /// <summary>
        /// The minimum and maximum entrance distances fall back to 40 and 70. FromJson does not
        /// check that the minimum stays below the maximum.
        /// </summary>
        public double MinEntranceDistance;
        public double MaxEntranceDistance;
        public double MaxSlopeDegrees;
        public double MaxHeightDifference;
        public double MinAltarSpacing;
        public int TrophyCost;

        /// <summary>
        /// MaxHeightDifference falls back to the fractional 1.5, and TrophyCost is read as an
        /// integer with a fallback of 1.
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
        /// The only section that nests a further object: it fetches "skillTree" with GetObj and
        /// passes it to SkillTreeIntegrationConfig.FromJson.
        /// </summary>
        internal static IntegrationConfig FromJson(Dictionary<string, object> o) => new IntegrationConfig
        {
            SkillTree = SkillTreeIntegrationConfig.FromJson(RiftJson.GetObj(o, "skillTree")),
        };
    }
}
