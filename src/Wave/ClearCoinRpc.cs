/*
 * Sends an arena clear to every peer and lets each client decide on its own reward. The payload
 * joins drop point, arena centre, radius, tier, owner player ID, partner session ID, event flag
 * and clear seconds with '|', and uses the invariant culture so decimal separators match across
 * locales. A receiver acts only if it is the owner, the partner or in an event, and only if it is
 * inside the arena radius. It then pays coins for solo clears, drops first-clear skill-point coins
 * and reports the clear to ProgressStore.
 */
using Rift.Altar;
using Rift.Config;
using Rift.Integration;
using System;
using System.Globalization;
using UnityEngine;

namespace Rift.Wave
{
    internal static class ClearCoinRpc
    {
        private const string RpcName = "Rift.ClearCoin";

        internal static void Register()
        {
            // Called from the ZNet Awake patch; if no routed RPC instance exists yet, registration
            // is silently skipped.
            ZRoutedRpc.instance?.Register<string>(RpcName, OnReceive);
        }

        internal static void Broadcast(
            Vector3 dropAt, Vector3 arenaCenter, float radius, string tierId, long ownerId, long partnerPeerId,
            bool isEvent = false, float seconds = 0f)
        {
            if (ZRoutedRpc.instance == null) return;
            string payload = string.Join("|", new string[] {
                Vec(dropAt), Vec(arenaCenter),
                radius.ToString(CultureInfo.InvariantCulture), tierId,
                ownerId.ToString(CultureInfo.InvariantCulture),
                partnerPeerId.ToString(CultureInfo.InvariantCulture),
                isEvent ? "1" : "0",
                seconds.ToString(CultureInfo.InvariantCulture)
            });
            // Target 0 sends the payload to every peer, and each one filters for itself in
            // OnReceive.
            ZRoutedRpc.instance.InvokeRoutedRPC(0L, RpcName, payload);
        }

        /// <summary>
        /// For example, (1.5, 2, 3) becomes "1.5,2,3".
        /// </summary>
        private static string Vec(Vector3 v) =>
            string.Format(CultureInfo.InvariantCulture, "{0},{1},{2}", v.x, v.y, v.z);

        private static Vector3 ParseVec(string text)
        {
            string[] parts = text.Split(',');
            return new Vector3(
                float.Parse(parts[0], CultureInfo.InvariantCulture),
                float.Parse(parts[1], CultureInfo.InvariantCulture),
                float.Parse(parts[2], CultureInfo.InvariantCulture));
        }

        private static void OnReceive(long sender, string payload)
        {
            Player localPlayer = Player.m_localPlayer;
            // Peers without a local player, such as a dedicated server, ignore the clear.
            if (localPlayer == null) return;

            if (Rift.Session.SpectateController.ExcludedFromClear(localPlayer)) return;

            try
            {
                string[] p = payload.Split('|');
                Vector3 dropAt = ParseVec(p[0]);
                Vector3 arenaCenter = ParseVec(p[1]);
                float arenaRadius = float.Parse(p[2], CultureInfo.InvariantCulture);
                string tierId = p[3];
                long ownerId = long.Parse(p[4], CultureInfo.InvariantCulture);
                long partnerPeerId = long.Parse(p[5], CultureInfo.InvariantCulture);
                // The event flag and the seconds are optional trailing fields, so a shorter
                // payload reads as non-event with 0 seconds.
                bool isEvent = p.Length > 6 && p[6] == "1";
                // Event clears are treated as duo clears even when no partner is set.
                bool isDuo = partnerPeerId != 0L || isEvent;
                float clearSeconds = p.Length > 7 && float.TryParse(p[7], NumberStyles.Float, CultureInfo.InvariantCulture, out var cs) ? cs : 0f;

                // The claim state is read before any coin is dropped, so it reflects the state
                // before this clear; null means it could not be determined.
                bool? hadClaim = SkillTreeBridge.TryHasClaimed(localPlayer, isDuo ? tierId + "_duosp" : tierId);

                // The owner is matched by player ID, while the partner is matched by network
                // session ID.
                bool isOwner = localPlayer.GetPlayerID() == ownerId;
                bool isPartner = partnerPeerId != 0L && ZDOMan.GetSessionID() == partnerPeerId;
                // In an event every receiver passes this check, and only the distance check below
                // applies.
                if (!isEvent && !isOwner && !isPartner)
                {
                    Plugin.Log.LogWarning($"[Rift] 코인 알림 무시 - 이 캐릭터는 균열 소유자/파티원이 아님: 티어={tierId} 로컬ID={localPlayer.GetPlayerID()} 소유자ID={ownerId} 파티원세션={partnerPeerId} 내세션={ZDOMan.GetSessionID()}");
                    return;
                }

                float distance = Vector3.Distance(localPlayer.transform.position, arenaCenter);
                // This is a full 3D distance to the centre, so a player far above or below the
                // arena is also rejected.
                if (distance > arenaRadius)
                {
                    Plugin.Log.LogWarning($"[Rift] 코인 알림 무시 - 아레나 거리 초과: 티어={tierId} 거리={distance:F1}m 반경={arenaRadius:F1}m");
                    return;
                }

                // Only solo clears pay coins here; duo and event clears rely on the skill-point
                // coins alone.
                if (!isDuo) ClearCoinGrant.Grant(localPlayer, tierId);

                string rewardId = isDuo ? tierId + "_duo" : tierId;
                Rift.Config.ClearRewardConfig reward = Plugin.Tiers?.Find(t => t.TierId == tierId)?.ClearReward ?? new Rift.Config.ClearRewardConfig();
                int skillPoints = isDuo ? reward.DuoSkillPoints : reward.SoloSkillPoints;
                Plugin.Log.LogInfo($"[Rift] 코인 보상 ID: {rewardId}, 스킬포인트 {skillPoints}");

                if (isDuo)
                {
                    // A duo clear drops two coins 1.5 m either side of the drop point, one under
                    // the "_duosp" ID and one under the "_duo" ID.
                    Vector3 offset = Vector3.right * 1.5f;
                    SkillTreeBridge.TryDropFirstClearCoin(dropAt - offset, tierId + "_duosp", localPlayer.GetPlayerID(), skillPoints);
                    SkillTreeBridge.TryDropFirstClearCoin(dropAt + offset, rewardId, localPlayer.GetPlayerID(), skillPoints);
                }
                else
                {
                    SkillTreeBridge.TryDropFirstClearCoin(dropAt, rewardId, localPlayer.GetPlayerID(), skillPoints);
                }

                TierConfig currentTier = Plugin.Tiers?.Find(t => t.TierId == tierId);
                int currentLevel = SkillTreeBridge.TryGetPlayerLevel(out int level) ? level : 0;
                // An unknown level (0) always fails, and a bound of 0 or less means that side is
                // open. With a minimum of 20, no maximum and level 25, the check passes.
                bool meetsLevel = currentTier != null
                    && currentLevel > 0
                    && (currentTier.MinPlayerLevel <= 0 || currentLevel >= currentTier.MinPlayerLevel)
                    && (currentTier.MaxPlayerLevel <= 0 || currentLevel <= currentTier.MaxPlayerLevel);
                string status = isEvent ? "event" : isDuo ? "duo" : "solo";
                ProgressStore.ReportClear(
                    tierId, status, clearSeconds, currentLevel,
                    isDuo ? 0 : ClearCoinGrant.AmountFor(tierId),
                    skillPoints, meetsLevel,
                    hadClaim == false && skillPoints > 0 ? skillPoints : -1);
            }
            catch (Exception e)
            {
                // A malformed payload makes parsing throw, so the whole clear is ignored on this
                // peer after a warning.
                Plugin.Log.LogWarning($"[Rift] 코인 알림 처리 실패(무시): {e.Message}");
            }
        }
    }
}
