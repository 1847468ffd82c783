/*
 * Recovers players who leave an arena's boundary. While lives remain, TryRescueIntoArena puts them
 * back inside the arena shape up to MaxAttempts times per time window, then returns false.
 * Per-player state sits in four dictionaries keyed by player id: attempt counts, the time of the
 * last attempt, when the player was sent to the ground, and when they were first seen there.
 * ReturnToGround starts the ground wait. CanRejoinFromGround holds back re-entry until the player
 * is out of the rift band and has settled. ExpireGroundWait clears all rift state once the wait
 * runs too long.
 */
using System.Collections.Generic;
using Rift.Session;
using Rift.Util;
using UnityEngine;

namespace Rift.Arena
{
    /// <summary>경계 밖 낙하·지상 재입장의 복구 절차.</summary>
    internal static class ArenaReturnRescue
    {
        private const int MaxAttempts = 2;
        private const float AttemptResetSeconds = 120f;
        private const float ReturnInset = 3f;
        private const float RescueInvulnSeconds = 15f;
        private const float GroundPendingSeconds = 15f;
        private const float GroundWaitExpireSeconds = 600f;
        private const float GroundSettleSeconds = 1.5f;

        private static readonly Dictionary<long, int> Attempts = new Dictionary<long, int>();
        private static readonly Dictionary<long, float> LastAttempt = new Dictionary<long, float>();

        private static readonly Dictionary<long, float> GroundSentAt = new Dictionary<long, float>();

        private static readonly Dictionary<long, float> GroundArrivedAt = new Dictionary<long, float>();

        private static bool HasLivesLeft(long id)
        {
            ArenaDeathState.TryGetDeathCount(id, out int deaths);
            return deaths < ArenaDeathState.MaxDeathsFor(id);
        }

        /// <summary>
        /// Returns true when the player was moved back, or was left alone because they are dead or
        /// teleporting. Returns false when no lives remain or when attempts ran out, and livesLeft
        /// tells these two cases apart.
        /// </summary>
        internal static bool TryRescueIntoArena(Player player, ArenaLifecycleComponent arena, out bool livesLeft)
        {
            long id = player.GetPlayerID();
            livesLeft = HasLivesLeft(id);
            if (!livesLeft)
                return false;

            // 텔레포트/부활 중이거나 낙하 처리 중이면 이 순간의 트랜스폼이 진실이 아님 —
            // 재적재(Player_OnSpawned_RiftReconnectPatch)가 올바른 위치를 수립하게 둔다.
            if (player.IsDead() || player.IsTeleporting())
                return true;

            float now = Time.time;
            // A count whose last attempt is more than 120 seconds old is dropped, so only repeated
            // falls within that window use up the two attempts.
            if (LastAttempt.TryGetValue(id, out float last) && now - last > AttemptResetSeconds)
                Attempts.Remove(id);
            Attempts.TryGetValue(id, out int count);
            // On a third fall within the window both counters are cleared, so the next fall after
            // this starts fresh. False is returned with livesLeft still true.
            if (count >= MaxAttempts)
            {
                Attempts.Remove(id);
                LastAttempt.Remove(id);
                Plugin.Log.LogWarning(string.Format(
                    "[Rift] 아레나 복귀 {0}회 실패 — 지상 귀환으로 전환: 플레이어={1} 아레나={2}",
                    MaxAttempts, player.transform.position, arena.transform.position));
                return false;
            }

            Attempts[id] = count + 1;
            LastAttempt[id] = now;

            // The horizontal offset from the center is clamped 3 units inside the shape. A player
            // 80 out from a 60-radius circle goes to radius 57 in the same direction. The result
            // then passes through SafePosition and ArenaEntryHeight.Rescue to become the target.
            Vector3 center = arena.transform.position;
            Vector3 pos = player.transform.position;
            Vector2 offset = new Vector2(pos.x - center.x, pos.z - center.z);
            offset = arena.Shape.Clamp(offset, ReturnInset);
            Vector3 target = ArenaEntryHeight.Rescue(center,
                ArenaRespawnInvulnerability.SafePosition(new Vector3(center.x + offset.x, center.y, center.z + offset.y)));

            Plugin.Log.LogWarning(string.Format(
                "[Rift] 경계 이탈 — 아레나 안으로 복귀 {0}/{1}: 플레이어={2} 아레나={3}",
                count + 1, MaxAttempts, pos, center));

            // 무적: 복귀 직후 잔존 데미지/코루틴이 다시 낙하시키는 2차 사망을 막는다
            ArenaRespawnInvulnerability.PlaceAt(player, target);
            ArenaEntryProtection.Begin(player, center, RescueInvulnSeconds);

            return true;
        }

        internal static void ShowReenterHint(Player player) =>
            player.Message(MessageHud.MessageType.Center, RiftReturnTexts.Get("rift_return_reenter_hint"), 0, null);

        /// <summary>
        /// Calls within 15 seconds of the last accepted send are ignored, so one fall starts only
        /// one eviction. Each accepted send also clears the arrival time used by
        /// CanRejoinFromGround.
        /// </summary>
        internal static void ReturnToGround(Player player, Vector3 arenaPos, int deaths, int maxDeaths)
        {
            long id = player.GetPlayerID();
            if (GroundSentAt.TryGetValue(id, out float sentAt) && Time.time - sentAt < GroundPendingSeconds)
                return;
            GroundSentAt[id] = Time.time;
            GroundArrivedAt.Remove(id);

            // A saved return position for the player takes precedence over the profile's home
            // point.
            Vector3 home = ReturnPositionRegistry.TryGet(id, out Vector3 saved)
                ? saved
                : Game.instance.GetPlayerProfile().GetHomePoint();

            Plugin.Log.LogWarning(string.Format(
                "[Rift] 낙하했으나 아레나 없음 + 목숨 남음 — 균열 상태 유지한 채 지상 귀환(포탈 재입장 대기): 플레이어={0} 아레나좌표={1} 목숨 {2}/{3} 귀환={4}",
                player.transform.position, arenaPos, deaths, maxDeaths, home));

            ShowReenterHint(player);

            player.StartCoroutine(Player_OnSpawned_RiftReconnectPatch.Evict(player, home));
        }

        /// <summary>
        /// Acts only after 600 seconds of waiting. It then restores the spawn point and clears the
        /// return position, death state and ground timers, so IsWaitingOnGround turns false.
        /// </summary>
        internal static bool ExpireGroundWait(Player player)
        {
            long id = player.GetPlayerID();
            if (!GroundSentAt.TryGetValue(id, out float sentAt) || Time.time - sentAt < GroundWaitExpireSeconds)
                return false;
            Plugin.Log.LogWarning($"[Rift] 지상 재입장 대기 {GroundWaitExpireSeconds:0}초 만료 - 균열 상태 정리");
            ArenaDeathState.RestoreOriginalSpawnPoint(id);
            ReturnPositionRegistry.Clear(id);
            ArenaDeathState.Clear(id);
            ForgetGround(id);
            player.Message(MessageHud.MessageType.Center, RiftReturnTexts.Get("rift_return_ground_expired"), 0, null);
            return true;
        }

        internal static bool IsWaitingOnGround(long id) =>
            GroundSentAt.ContainsKey(id) && ArenaDeathState.IsInArena(id);

        /// <summary>
        /// Players never sent to the ground may always rejoin. Otherwise the first check made
        /// outside the rift band only records the arrival time and refuses. Later checks allow
        /// rejoining 1.5 seconds after that arrival. Being inside the band refuses without
        /// recording anything.
        /// </summary>
        internal static bool CanRejoinFromGround(Player player)
        {
            long id = player.GetPlayerID();
            if (!GroundSentAt.ContainsKey(id))
                return true;
            if (RiftSessionPersistence.InRiftBand(player.transform.position))
                return false;
            if (!GroundArrivedAt.TryGetValue(id, out float arrived))
            {
                GroundArrivedAt[id] = Time.time;
                return false;
            }
            return Time.time - arrived >= GroundSettleSeconds;
        }

        internal static void ForgetGround(long id)
        {
            GroundSentAt.Remove(id);
            GroundArrivedAt.Remove(id);
        }
    }
}
