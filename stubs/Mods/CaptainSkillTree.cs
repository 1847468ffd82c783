// Stand-in for the skill-tree plug-in: its own captain level, fed with experience and read through a level table and its config.
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Configuration;
using CaptainSkillTree.MMO_System;

namespace CaptainSkillTree
{
    [BepInPlugin("standin.captainskilltree", "CaptainSkillTree (stand-in)", "1.0.0")]
    public class CaptainSkillTreePlugin : BaseUnityPlugin
    {
        private void Awake()
        {
            CaptainLevelConfig.EnableCaptainLevel = Config.Bind("Captain Level", "EnableCaptainLevel", true, "Use the captain level.");
            CaptainLevelConfig.RateExp = Config.Bind("Captain Level", "RateExp", 1f, "Experience multiplier.");
            CaptainLevelSystem.Instance = new CaptainLevelSystem();
        }
    }
}

namespace CaptainSkillTree.MMO_System
{
    public static class CaptainLevelConfig
    {
        public static ConfigEntry<bool> EnableCaptainLevel;
        public static ConfigEntry<float> RateExp;

        public static float RateExpValue => RateExp != null ? RateExp.Value : 1f;
    }

    public static class CaptainExpTable
    {
        /// <summary>Experience needed to go from level - 1 to level.</summary>
        public static long GetExpForLevel(int level) => 100L * level;
    }

    /// <summary>The local player's captain level and the experience gathered inside it.</summary>
    public class CaptainLevelSystem
    {
        public static CaptainLevelSystem Instance { get; internal set; }

        public int Level { get; private set; } = 1;
        public long CurrentExp { get; private set; }

        /// <summary>The level belongs to the local player, so it is ready once one exists.</summary>
        public bool IsInitialized => Player.m_localPlayer != null;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void AddExp(int exp)
        {
            if (exp <= 0 || !IsInitialized || CaptainLevelConfig.EnableCaptainLevel == null || !CaptainLevelConfig.EnableCaptainLevel.Value) return;
            CurrentExp += (long)(exp * CaptainLevelConfig.RateExpValue);
            while (CurrentExp >= CaptainExpTable.GetExpForLevel(Level + 1))
            {
                CurrentExp -= CaptainExpTable.GetExpForLevel(Level + 1);
                Level++;
            }
        }
    }
}
