// Stand-in for the MMO-level plug-in: a player level and experience, fed by the creatures a player kills.
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace EpicMMOSystem
{
    [BepInPlugin("standin.epicmmosystem", "EpicMMOSystem (stand-in)", "1.0.0")]
    public class EpicMMOSystem : BaseUnityPlugin
    {
        public static ConfigEntry<float> rateExp;
        public static ConfigEntry<float> XPforGreaterPotion;
        public static ConfigEntry<float> XPforMediumPotion;
        public static ConfigEntry<float> XPforMinorPotion;

        private void Awake()
        {
            rateExp = Config.Bind("General", "RateExp", 1f, "Experience multiplier.");
            XPforGreaterPotion = Config.Bind("Potions", "XPforGreaterPotion", 2f, "Experience multiplier of the greater potion.");
            XPforMediumPotion = Config.Bind("Potions", "XPforMediumPotion", 1.5f, "Experience multiplier of the medium potion.");
            XPforMinorPotion = Config.Bind("Potions", "XPforMinorPotion", 1.25f, "Experience multiplier of the minor potion.");
            LevelSystem.Instance = new LevelSystem();
            new Harmony(Info.Metadata.GUID).CreateClassProcessor(typeof(MonsterDeath_Path)).Patch();
        }

        private void Update() => MonsterDeath_Path.RegisterRpcs();
    }

    /// <summary>The local player's level and the experience gathered inside it.</summary>
    public class LevelSystem
    {
        public static LevelSystem Instance;

        /// <summary>Extra rate added to rateExp.</summary>
        public float singleRate;
        private int _level = 1;
        private long _exp;

        public int getLevel() => _level;

        public long getCurrentExp() => _exp;

        /// <summary>Experience needed to leave level getLevel() + addLvl.</summary>
        public long getNeedExp(int addLvl) => 100L * (_level + addLvl);

        /// <summary>Adds exp times (rateExp + singleRate, or 1 with noxpMulti) times an active experience potion; levels up while the need is met.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void AddExp(int exp, bool noxpMulti)
        {
            if (exp <= 0) return;
            float mult = noxpMulti ? 1f : EpicMMOSystem.rateExp.Value + singleRate;
            Player player = Player.m_localPlayer;
            if (player != null)
            {
                SEMan seman = player.GetSEMan();
                if (seman.HaveStatusEffect("Potion_MMO_Greater".GetStableHashCode())) mult *= EpicMMOSystem.XPforGreaterPotion.Value;
                else if (seman.HaveStatusEffect("Potion_MMO_Medium".GetStableHashCode())) mult *= EpicMMOSystem.XPforMediumPotion.Value;
                else if (seman.HaveStatusEffect("Potion_MMO_Minor".GetStableHashCode())) mult *= EpicMMOSystem.XPforMinorPotion.Value;
            }
            _exp += (long)(exp * mult);
            while (_exp >= getNeedExp(0))
            {
                _exp -= getNeedExp(0);
                _level++;
            }
            Save();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void AddLevel(int count)
        {
            if (count <= 0) return;
            _level += count;
            Save();
        }

        // The level is shown to others through the player's ZDO.
        private void Save()
        {
            Player player = Player.m_localPlayer;
            ZNetView nview = player != null ? player.GetNView() : null;
            if (nview != null && nview.IsValid()) nview.GetZDO().Set("EpicMMOSystem_level", _level);
        }
    }

    /// <summary>A creature killed by a player sends its name, level, boss flag and place to the killer, who gains the experience.</summary>
    [HarmonyPatch(typeof(Character), nameof(Character.OnDeath))]
    public static class MonsterDeath_Path
    {
        private static ZRoutedRpc _registeredOn;

        internal static void RegisterRpcs()
        {
            if (ZRoutedRpc.instance == null || ZRoutedRpc.instance == _registeredOn) return;
            _registeredOn = ZRoutedRpc.instance;
            ZRoutedRpc.instance.Register<ZPackage>("EpicMMOSystem DeadMonster", RPC_DeadMonster);
            ZRoutedRpc.instance.Register<int, Vector3, int>("EpicMMOSystem AddGroupExp", RPC_AddGroupExp);
        }

        private static void Prefix(Character __instance)
        {
            if (__instance.IsPlayer() || __instance.IsDead()) return;
            Character killer = __instance.GetLastHit()?.GetAttacker();
            if (killer == null || !killer.IsPlayer()) return;
            RegisterRpcs();
            if (ZRoutedRpc.instance == null) return;
            ZPackage pkg = new ZPackage();
            pkg.Write(__instance.gameObject.name);
            pkg.Write(__instance.GetLevel());
            pkg.Write(__instance.IsBoss());
            pkg.Write(__instance.transform.position);
            ZRoutedRpc.instance.InvokeRoutedRPC(killer.GetOwner(), "EpicMMOSystem DeadMonster", pkg);
        }

        /// <summary>Kill experience: 10 per creature level, 100 per level for a boss.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void RPC_DeadMonster(long sender, ZPackage pkg)
        {
            string monster = pkg.ReadString();
            int level = pkg.ReadInt();
            bool boss = pkg.ReadBool();
            Vector3 position = pkg.ReadVector3();
            LevelSystem.Instance?.AddExp((boss ? 100 : 10) * Mathf.Max(1, level), false);
        }

        /// <summary>A share of a party member's kill.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void RPC_AddGroupExp(long sender, int exp, Vector3 position, int monsterLevel)
        {
            LevelSystem.Instance?.AddExp(exp, false);
        }
    }
}
