using System.Collections.Generic;
using BepInEx.Bootstrap;
using UnityEngine;

namespace Rift.Integration
{
    /// <summary>
    /// Soft link to the skill-tree plug-in (party, job, level, reward coins). It is looked for by
    /// the GUID in rift_global.json integration.skillTree; when it is absent or disabled, or when
    /// a call has no known member on its side, every call answers "not available": no party
    /// members, no job, no level, unknown claims and no coin dropped.
    /// </summary>
    internal static class SkillTreeBridge
    {
        internal static bool IsInstalled { get; private set; }

        internal static void DetectInstalled()
        {
            IsInstalled = false;
            var cfg = Plugin.Global?.Integration?.SkillTree;
            if (cfg == null || !cfg.Enabled || string.IsNullOrEmpty(cfg.PluginGuid))
                return;
            IsInstalled = Chainloader.PluginInfos.ContainsKey(cfg.PluginGuid);
            if (IsInstalled)
                Plugin.Log.LogInfo("[Rift] 스킬트리 연동 감지: " + cfg.PluginGuid);
            else if (!cfg.SoftDependency)
                Plugin.Log.LogWarning("[Rift] 스킬트리 플러그인 없음: " + cfg.PluginGuid);
        }

        internal static List<long> GetOtherPartyPeerIds() => new List<long>();

        /// <summary>Peer id to player name of the other party members.</summary>
        internal static Dictionary<long, string> GetOtherPartyMembers() => new Dictionary<long, string>();

        internal static bool IsCoinPending() => false;

        /// <summary>Null when the claim cannot be read.</summary>
        internal static bool? TryHasClaimed(Player player, string rewardId) => null;

        internal static bool TryDropFirstClearCoin(Vector3 position, string rewardId, long playerId, int points) => false;

        internal static bool TryDropCardCoin(Vector3 position, string rewardId, long playerId, int points, float hp, float stamina, float eitr) => false;

        internal static bool TryAddPermanentPoints(Player player, int points) => false;

        internal static bool TryGetJobId(out string jobId)
        {
            jobId = "";
            return false;
        }

        internal static string TryGetJobName(Player player) => "";

        internal static bool TryGetPlayerLevel(out int level)
        {
            level = 0;
            return false;
        }

        internal static Sprite TryGetJobIcon(string jobId) => null;

        internal static bool TryPlayHealFx(Player player) => false;
    }
}
