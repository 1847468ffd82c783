/*
 * Every call into the skill-tree plug-in goes through reflection. DetectInstalled reads the
 * integration config, checks the BepInEx chainloader for the configured GUID, and only then
 * resolves the plug-in's types and members through HarmonyLib AccessTools, caching them in static
 * fields. The public Try* and Get* methods route through TryCall or Call, which invoke with a null
 * target and turn a missing plug-in, a missing member or a thrown exception into false or null.
 * Callers then type-test the result, so a reply of an unexpected type also reads as "not
 * available". DetectInstalled must run first; until it does, IsInstalled stays false and every
 * call answers "not available".
 */
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;

namespace Rift.Integration
{
    /// <summary>
    /// Soft link to the skill-tree plug-in (party, job, level, reward coins). It is looked for by
    /// the GUID in rift_global.json integration.skillTree; when it is absent or disabled, or when
    /// a call has no known member on its side, every call answers "not available": no party
    /// members, no job, no level, unknown claims and no coin dropped. Its members are looked up by
    /// name once, when it is detected.
    /// </summary>
    internal static class SkillTreeBridge
    {
        /// <summary>
        /// The gate for every call: only DetectInstalled sets it, and TryCall and TryGetPlayerLevel
        /// both check it before touching a cached member.
        /// </summary>
        internal static bool IsInstalled { get; private set; }

        /// <summary>
        /// Shared by TryCall and TryGetPlayerLevel and never reset, so at most one failure warning
        /// is logged for both together.
        /// </summary>
        private static bool _warned;
        /// <summary>
        /// A null handle means the member was not found, and every call that needs it answers "not
        /// available".
        /// </summary>
        private static PropertyInfo _instance, _level, _initialized;
        private static MethodInfo _members, _jobId, _jobName, _jobIcon, _hasClaimed, _dropCoin, _dropCard,
            _isPending, _addPoints, _healFx, _block, _clear;

        internal static void DetectInstalled()
        {
            // Cleared first so that a repeated detection with the plug-in now disabled or gone
            // turns the bridge off; handles cached earlier stay in place but are never used while
            // this is false.
            IsInstalled = false;
            var cfg = Plugin.Global?.Integration?.SkillTree;
            if (cfg == null || !cfg.Enabled || string.IsNullOrEmpty(cfg.PluginGuid))
                return;
            IsInstalled = Chainloader.PluginInfos.ContainsKey(cfg.PluginGuid);
            // A missing plug-in is logged only when it is not declared a soft dependency, and
            // members are looked up only when the plug-in is present.
            if (IsInstalled)
            {
                Plugin.Log.LogInfo("[Rift] 스킬트리 연동 감지: " + cfg.PluginGuid);
                LookUpMembers();
            }
            else if (!cfg.SoftDependency)
                Plugin.Log.LogWarning("[Rift] 스킬트리 플러그인 없음: " + cfg.PluginGuid);
        }

        private static void LookUpMembers()
        {
            // The level is read through instance properties of a singleton, and all three must
            // resolve; TryGetPlayerLevel refuses to read while any of them is null.
            var levelType = AccessTools.TypeByName("CaptainSkillTree.MMO_System.CaptainLevelSystem");
            _instance = levelType == null ? null : AccessTools.Property(levelType, "Instance");
            _level = levelType == null ? null : AccessTools.Property(levelType, "Level");
            _initialized = levelType == null ? null : AccessTools.Property(levelType, "IsInitialized");
            if (_instance == null || _level == null || _initialized == null)
                Plugin.Log.LogWarning("[Rift] 스킬트리 레벨 멤버를 찾지 못해 레벨을 읽지 않음");
            // The remaining members are resolved by name and exact parameter types and later
            // invoked with a null target, so each has to be static with that signature to be found
            // and called.
            _members = Find("CaptainSkillTree.Party.PartyManager", "GetMembers");
            _jobId = Find("CaptainSkillTree.Jobs.JobManager", "GetJobId", typeof(Player));
            _jobName = Find("CaptainSkillTree.Jobs.JobManager", "GetJobName", typeof(Player));
            _jobIcon = Find("CaptainSkillTree.Jobs.JobManager", "GetJobIcon", typeof(string));
            const string coins = "CaptainSkillTree.Rewards.RewardCoins";
            _hasClaimed = Find(coins, "HasClaimed", typeof(long), typeof(string));
            _dropCoin = Find(coins, "DropCoin", typeof(Vector3), typeof(string), typeof(long), typeof(int));
            _dropCard = Find(coins, "DropCardCoin", typeof(Vector3), typeof(string), typeof(long), typeof(int), typeof(float), typeof(float), typeof(float));
            _isPending = Find(coins, "IsPending", typeof(long));
            _addPoints = Find(coins, "AddPermanentPoints", typeof(long), typeof(int));
            _healFx = Find("CaptainSkillTree.Effects.HealEffect", "Play", typeof(Player));
            _block = Find("CaptainSkillTree.Skills.SkillSilence", "Block", typeof(float), typeof(string));
            _clear = Find("CaptainSkillTree.Skills.SkillSilence", "Clear");
        }

        /// <summary>
        /// A missing type and a missing method both give null, with one warning for each member
        /// that is not found.
        /// </summary>
        private static MethodInfo Find(string typeName, string name, params System.Type[] args)
        {
            var type = AccessTools.TypeByName(typeName);
            var method = type == null ? null : AccessTools.Method(type, name, args);
            if (method == null)
                Plugin.Log.LogWarning("[Rift] 스킬트리 멤버를 찾지 못해 해당 연동을 건너뜀: " + typeName + "." + name);
            return method;
        }

        /// <summary>Calls a static member of the plug-in; false when it is absent, the member is missing or the call fails.</summary>
        private static bool TryCall(MethodInfo method, out object result, params object[] args)
        {
            result = null;
            if (!IsInstalled || method == null)
                return false;
            try
            {
                // Exceptions raised inside the invoked method arrive wrapped, which is why the log
                // prefers InnerException.
                result = method.Invoke(null, args);
                return true;
            }
            catch (System.Exception e)
            {
                // Only the first failure is logged; every failing call answers "not available".
                if (!_warned)
                {
                    _warned = true;
                    Plugin.Log.LogWarning("[Rift] 스킬트리 호출 실패(연동 없음으로 처리): " + method.Name + " " + (e.InnerException ?? e).Message);
                }
                return false;
            }
        }

        /// <summary>
        /// A failed call and a null return both come back as null.
        /// </summary>
        private static object Call(MethodInfo method, params object[] args) => TryCall(method, out object result, args) ? result : null;

        internal static List<long> GetOtherPartyPeerIds() => new List<long>(GetOtherPartyMembers().Keys);

        /// <summary>Peer id to player name of the other party members.</summary>
        internal static Dictionary<long, string> GetOtherPartyMembers()
        {
            var others = new Dictionary<long, string>();
            // Only a reply of exactly Dictionary<long, string> is used; anything else leaves the
            // result empty.
            if (Call(_members) is Dictionary<long, string> members)
            {
                // Without a network instance, self is 0, so no member is skipped unless one has id
                // 0.
                long self = ZNet.instance != null ? ZNet.instance.GetUID() : 0L;
                foreach (var kv in members)
                    if (kv.Key != self)
                        others[kv.Key] = kv.Value;
            }
            return others;
        }

        internal static bool IsCoinPending()
        {
            var local = Player.m_localPlayer;
            return local != null && Call(_isPending, local.GetPlayerID()) is bool pending && pending;
        }

        /// <summary>Null when the claim cannot be read.</summary>
        internal static bool? TryHasClaimed(Player player, string rewardId)
        {
            if (player == null)
                return null;
            // The cast gives null for a missing or non-bool reply, so the three outcomes are
            // claimed, not claimed and unknown.
            return Call(_hasClaimed, player.GetPlayerID(), rewardId) as bool?;
        }

        /// <summary>
        /// True only when the plug-in answers a bool true; a missing member, a failure or any other
        /// reply gives false.
        /// </summary>
        internal static bool TryDropFirstClearCoin(Vector3 position, string rewardId, long playerId, int points) =>
            Call(_dropCoin, position, rewardId, playerId, points) is bool dropped && dropped;

        internal static bool TryDropCardCoin(Vector3 position, string rewardId, long playerId, int points, float hp, float stamina, float eitr) =>
            Call(_dropCard, position, rewardId, playerId, points, hp, stamina, eitr) is bool dropped && dropped;

        internal static bool TryAddPermanentPoints(Player player, int points) =>
            player != null && Call(_addPoints, player.GetPlayerID(), points) is bool added && added;

        internal static bool TryGetJobId(out string jobId)
        {
            jobId = "";
            var local = Player.m_localPlayer;
            // The result is true whenever the call itself succeeded, even if the reply was not a
            // string, in which case jobId stays "".
            if (local == null || !TryCall(_jobId, out object id, local))
                return false;
            jobId = id as string ?? "";
            return true;
        }

        internal static string TryGetJobName(Player player) => (player == null ? null : Call(_jobName, player) as string) ?? "";

        /// <summary>
        /// Properties are read directly rather than through TryCall, so this method repeats the
        /// installed check and catches its own exceptions. An unexpected property type makes a cast
        /// throw, which is logged once and answered with level 0 and false.
        /// </summary>
        internal static bool TryGetPlayerLevel(out int level)
        {
            level = 0;
            if (!IsInstalled || _instance == null || _level == null || _initialized == null)
                return false;
            try
            {
                var system = _instance.GetValue(null, null);
                // A missing singleton or an uninitialised system answers false without a warning.
                if (system == null || !(bool)_initialized.GetValue(system, null))
                    return false;
                level = (int)_level.GetValue(system, null);
                return true;
            }
            catch (System.Exception e)
            {
                if (!_warned)
                {
                    _warned = true;
                    Plugin.Log.LogWarning("[Rift] 스킬트리 레벨 읽기 실패: " + e.Message);
                }
                return false;
            }
        }

        internal static Sprite TryGetJobIcon(string jobId) => Call(_jobIcon, jobId) as Sprite;

        internal static bool TryPlayHealFx(Player player) => player != null && Call(_healFx, player) is bool played && played;

        /// <summary>
        /// Unlike the bool-returning calls above, success here only means the call did not fail;
        /// the plug-in's reply is ignored.
        /// </summary>
        internal static bool TryBlockSkills(float until, string message) => TryCall(_block, out _, until, message);

        internal static bool TryClearSkillBlock() => TryCall(_clear, out _);
    }
}
