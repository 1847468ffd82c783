/*
 * Maps one tier object of the JSON config onto TierConfig and its nested option classes.
 * TierConfig.FromJson reads the scalar fields with fallbacks, builds one DifficultyConfig per
 * entry under "difficulties", and hands each nested block to its class's FromJson. GetObj turns an
 * absent block into an empty dictionary, so every nested config is still built and takes its own
 * defaults. Most option classes keep those defaults in field initializers and reuse them as
 * fallbacks through a throwaway instance.
 */
using System.Collections.Generic;
using System;

namespace Rift.Config
{
    internal class TierConfig
    {
        public string TierId;
        public string DisplayName;
        public int Order;
        public bool Enabled;
        /// <summary>
        /// Boss health and damage default to 100 when absent, while the damage reduction defaults
        /// to 0.
        /// </summary>
        public double BossHealthPercent;
        public double BossDamagePercent;
        public double BossDamageReducePercent; // 보스 피해 감소(%)
        public int BossLevel;
        public int MinPlayerLevel;
        public int MaxPlayerLevel;
        /// <summary>
        /// The initializer gives an empty array; FromJson replaces it and maps non-number elements
        /// to 0.0, so [100, "x", 150] becomes {100, 0, 150}.
        /// </summary>
        public double[] WaveDamagePercents = new double[0];
        public int ClearReturnDelaySeconds;
        public DistantFriendshipConfig DistantFriendship;
        public RoleSwapConfig RoleSwap;
        public TwinSealsConfig TwinSeals;
        public EmberRelayConfig EmberRelay;
        public ChainedBondConfig ChainedBond;
        public ClearRewardConfig ClearReward;
        public AltarConfig Altar;            // 보스 제단
        public TierArenaConfig Arena;        // 꾸미기
        /// <summary>
        /// Keys are the property names under "difficulties" exactly as written; RiftUnlockSync
        /// looks up "normal" here.
        /// </summary>
        public Dictionary<string, DifficultyConfig> Difficulties;

        internal static TierConfig FromJson(Dictionary<string, object> root)
        {
            var diffs = new Dictionary<string, DifficultyConfig>();
            foreach (KeyValuePair<string, object> kv in RiftJson.GetObj(root, "difficulties"))
            {
                // A non-object value under "difficulties" is skipped, leaving no entry for that
                // name.
                if (kv.Value is Dictionary<string, object> d) diffs[kv.Key] = DifficultyConfig.FromJson(d);
            }
            // Enabled falls back to false, so a tier needs "enabled": true; TierId and DisplayName
            // fall back to "".
            return new TierConfig
            {
                TierId = RiftJson.GetStr(root, "tierId", ""),
                DisplayName = RiftJson.GetStr(root, "displayName", ""),
                Order = RiftJson.GetInt(root, "order", 0),
                Enabled = RiftJson.GetBool(root, "enabled", false),
                BossHealthPercent = RiftJson.GetNum(root, "bossHealthPercent", 100),
                BossDamagePercent = RiftJson.GetNum(root, "bossDamagePercent", 100),
                BossDamageReducePercent = RiftJson.GetNum(root, "bossDamageReducePercent", 0),
                BossLevel = RiftJson.GetInt(root, "bossLevel", 0),
                MinPlayerLevel = RiftJson.GetInt(root, "minPlayerLevel", 0),
                MaxPlayerLevel = RiftJson.GetInt(root, "maxPlayerLevel", 0),
                WaveDamagePercents = RiftJson.GetArr(root, "waveDamagePercents")
                    .ConvertAll(o => o is double d ? d : 0.0).ToArray(),
                ClearReturnDelaySeconds = RiftJson.GetInt(root, "clearReturnDelaySeconds", 0),
                DistantFriendship = DistantFriendshipConfig.FromJson(RiftJson.GetObj(root, "distantFriendship")),
                RoleSwap = RoleSwapConfig.FromJson(RiftJson.GetObj(root, "roleSwap")),
                TwinSeals = TwinSealsConfig.FromJson(RiftJson.GetObj(root, "twinSeals")),
                EmberRelay = EmberRelayConfig.FromJson(RiftJson.GetObj(root, "emberRelay")),
                ChainedBond = ChainedBondConfig.FromJson(RiftJson.GetObj(root, "chainedBond")),
                ClearReward = ClearRewardConfig.FromJson(RiftJson.GetObj(root, "clearReward")),
                Altar = AltarConfig.FromJson(RiftJson.GetObj(root, "altar")),
                Arena = TierArenaConfig.FromJson(RiftJson.GetObj(root, "arena")),
                Difficulties = diffs,
            };
        }
    }

    /// <summary>
    /// Unlike RoleSwap and TwinSeals, this block is on by default, so a tier with no
    /// "distantFriendship" block still has it enabled.
    /// </summary>
    internal class DistantFriendshipConfig
    {
        public bool Enabled = true;
        public double MinDistance = 10.0;
        public double GraceSeconds = 10.0;
        public double StunSeconds = 2.0;
        public double DamagePercent = 15.0;
        internal static DistantFriendshipConfig FromJson(Dictionary<string, object> o)
        {
            // This instance only supplies the field-initializer values as fallbacks, so each
            // default is written once, in the field declarations.
            var d = new DistantFriendshipConfig();
            return new DistantFriendshipConfig
            {
                Enabled = RiftJson.GetBool(o, "enabled", d.Enabled),
                MinDistance = RiftJson.GetNum(o, "minDistance", d.MinDistance),
                GraceSeconds = RiftJson.GetNum(o, "graceSeconds", d.GraceSeconds),
                StunSeconds = RiftJson.GetNum(o, "stunSeconds", d.StunSeconds),
                DamagePercent = RiftJson.GetNum(o, "damagePercent", d.DamagePercent),
            };
        }
    }

    internal class RoleSwapConfig
    {
        public bool Enabled = false;
        public double MinSeconds = 5.0;
        public double MaxSeconds = 15.0;
        public double PenaltyPercent = 10.0;
        public double HealPercent = 6.0;
        internal static RoleSwapConfig FromJson(Dictionary<string, object> o)
        {
            // Same pattern: a missing key keeps the initializer, so an absent block stays disabled
            // with 5 to 15 seconds.
            var d = new RoleSwapConfig();
            return new RoleSwapConfig
            {
                Enabled = RiftJson.GetBool(o, "enabled", d.Enabled),
                MinSeconds = RiftJson.GetNum(o, "minSeconds", d.MinSeconds),
                MaxSeconds = RiftJson.GetNum(o, "maxSeconds", d.MaxSeconds),
                PenaltyPercent = RiftJson.GetNum(o, "penaltyPercent", d.PenaltyPercent),
                HealPercent = RiftJson.GetNum(o, "healPercent", d.HealPercent),
            };
        }
    }

    internal class TwinSealsConfig
    {
        public bool Enabled = false;
        public double FirstDelay = 20.0;
        public double Interval = 50.0;
        public double SealRadius = 2.5;
        public double SeparationMin = 16.0;
        public double SeparationMax = 22.0;
        public double PlayerDistMin = 6.0;
        public double PlayerDistMax = 10.0;
        public double ChannelSeconds = 3.0;
        public double TimeoutSeconds = 18.0;
        public double StaggerSeconds = 4.0;
        public double VulnSeconds = 8.0;
        public double VulnPercent = 30.0;
        public double HealPercent = 10.0;
        public double FailDamagePercent = 15.0;
        internal static TwinSealsConfig FromJson(Dictionary<string, object> o)
        {
            // Every value missing from the block keeps the initializer above, and the block is off
            // unless "enabled" is true.
            var d = new TwinSealsConfig();
            return new TwinSealsConfig
            {
                Enabled = RiftJson.GetBool(o, "enabled", d.Enabled),
                FirstDelay = RiftJson.GetNum(o, "firstDelay", d.FirstDelay),
                Interval = RiftJson.GetNum(o, "interval", d.Interval),
                SealRadius = RiftJson.GetNum(o, "sealRadius", d.SealRadius),
                SeparationMin = RiftJson.GetNum(o, "separationMin", d.SeparationMin),
                SeparationMax = RiftJson.GetNum(o, "separationMax", d.SeparationMax),
                PlayerDistMin = RiftJson.GetNum(o, "playerDistMin", d.PlayerDistMin),
                PlayerDistMax = RiftJson.GetNum(o, "playerDistMax", d.PlayerDistMax),
                ChannelSeconds = RiftJson.GetNum(o, "channelSeconds", d.ChannelSeconds),
                TimeoutSeconds = RiftJson.GetNum(o, "timeoutSeconds", d.TimeoutSeconds),
                StaggerSeconds = RiftJson.GetNum(o, "staggerSeconds", d.StaggerSeconds),
                VulnSeconds = RiftJson.GetNum(o, "vulnSeconds", d.VulnSeconds),
                VulnPercent = RiftJson.GetNum(o, "vulnPercent", d.VulnPercent),
                HealPercent = RiftJson.GetNum(o, "healPercent", d.HealPercent),
                FailDamagePercent = RiftJson.GetNum(o, "failDamagePercent", d.FailDamagePercent),
            };
        }
    }

    internal class ClearRewardConfig
    {
        /// <summary>
        /// FromJson repeats these initial values as literal fallbacks instead of reading them from
        /// an instance, so a changed default must be changed in both places.
        /// </summary>
        public int SoloSkillPoints = 2;
        public int DuoSkillPoints = 2;

        // 함께 깬 사람에게 주는 듀오 보상. CardHp/Stamina/Eitr 중 하나라도 양수면
        // 카드 값이 있는 것으로 본다.
        public int DuoCoins = 0;
        public double DuoCardHp = 0;
        public double DuoCardStamina = 0;
        public double DuoCardEitr = 0;

        /// <summary>
        /// One positive value is enough: Hp 0, Stamina 5, Eitr 0 gives true; zero and negative
        /// values all count as absent.
        /// </summary>
        internal bool HasDuoCardValues => DuoCardHp > 0 || DuoCardStamina > 0 || DuoCardEitr > 0;

        internal static ClearRewardConfig FromJson(Dictionary<string, object> o)
        {
            return new ClearRewardConfig
            {
                SoloSkillPoints = RiftJson.GetInt(o, "soloSkillPoints", 2),
                DuoSkillPoints = RiftJson.GetInt(o, "duoSkillPoints", 2),
                DuoCoins = RiftJson.GetInt(o, "duoCoins", 0),
                DuoCardHp = RiftJson.GetNum(o, "duoCardHp", 0),
                DuoCardStamina = RiftJson.GetNum(o, "duoCardStamina", 0),
                DuoCardEitr = RiftJson.GetNum(o, "duoCardEitr", 0),
            };
        }
    }

    // 보스 제단.
    internal class AltarConfig
    {
        public string BossPrefab;
        public string GlobalKey;
        public bool RequireBossKilled;

        /// <summary>
        /// Missing strings read as "" rather than null, and RequireBossKilled falls back to false.
        /// </summary>
        internal static AltarConfig FromJson(Dictionary<string, object> o) => new AltarConfig
        {
            BossPrefab = RiftJson.GetStr(o, "bossPrefab", ""),
            RequireBossKilled = RiftJson.GetBool(o, "requireBossKilled", false),
            GlobalKey = RiftJson.GetStr(o, "globalKey", ""),
        };
    }

    // 꾸미기. decoSet·environment·gatewayColor·diameter, 전부 선택.
    internal class TierArenaConfig
    {
        public double Diameter;
        public string DecoSet;
        public string Environment;
        public string GatewayColor;

        /// <summary>
        /// A missing diameter reads as 0 and missing strings as "".
        /// </summary>
        internal static TierArenaConfig FromJson(Dictionary<string, object> o) => new TierArenaConfig
        {
            Diameter = RiftJson.GetNum(o, "diameter", 0),
            DecoSet = RiftJson.GetStr(o, "decoSet", ""),
            Environment = RiftJson.GetStr(o, "environment", ""),
            GatewayColor = RiftJson.GetStr(o, "gatewayColor", ""),
        };
    }
}
