using System.Collections.Generic;
using Rift.Session;
using UnityEngine;

namespace Rift.Arena
{
    /// <summary>
    /// 플레이어가 경계 밖으로 이탈했을 때의 대응:
    ///   1) 아레나가 있고 목숨이 남아 있음 → 아레나 안 구제 지점으로 텔레포트 + 짧은 무적
    ///   2) 아레나가 없고 목숨이 남아 있음 → 균열 상태를 유지한 채 지상 귀환 + 포탈 재입장 안내
    /// </summary>
    internal static class ArenaReturnRescue
    {
        /// <summary>연속 복귀 시도 상한. 넘으면 지상 귀환으로 전환한다.</summary>
        private const int MaxAttempts = 2;

        /// <summary>마지막 시도 후 120초가 지나면 이전 시도 횟수를 잊는다.</summary>
        private const float AttemptResetSeconds = 120f;

        /// <summary>아레나 반경 안쪽으로 이 거리(m)만큼 들인 지점으로 되돌린다.</summary>
        private const float ReturnInset = 3f;

        /// <summary>복귀하면서 주는 짧은 무적(초).</summary>
        private const float RescueInvulnSeconds = 15f;

        /// <summary>같은 플레이어의 지상 귀환이 이 시간(초) 안에 다시 요청되면 무시한다.</summary>
        private const float GroundPendingSeconds = 15f;

        /// <summary>지상 귀환 후 이 시간(초) 안에 재입장하지 않으면 균열 상태를 정리한다.</summary>
        private const float GroundWaitExpireSeconds = 600f;

        /// <summary>
        /// Attempt counts per player ID; an entry is dropped when the count hits the cap or when
        /// the last attempt is more than 120 seconds old.
        /// </summary>
        private static readonly Dictionary<long, int> Attempts = new Dictionary<long, int>();
        private static readonly Dictionary<long, float> LastAttempt = new Dictionary<long, float>();

        /// <summary>지상 귀환을 보낸 시각.</summary>
        private static readonly Dictionary<long, float> GroundSentAt = new Dictionary<long, float>();

        /// <summary>지상에 "도착"한 시각.</summary>
        private static readonly Dictionary<long, float> GroundArrivedAt = new Dictionary<long, float>();

        /// <summary>지상 도착 후 재입장을 허용하기까지의 안정화 시간(초).</summary>
        private const float GroundSettleSeconds = 1.5f;

        private static bool HasLivesLeft(long id)
        {
            // A failed lookup leaves d at 0, so a player with no recorded deaths counts as having
            // lives left.
            ArenaDeathState.TryGetDeathCount(id, out int d);
            return d < ArenaDeathState.MaxDeathsFor(id);
        }

        /// <summary>아레나 안 구제. 남은 목숨이 없거나 시도 상한에 닿으면 false(호출자가 지상 귀환 처리).</summary>
        internal static bool TryRescueIntoArena(
            Player player, ArenaLifecycleComponent arena, out bool livesLeft)
        {
            long id = player.GetPlayerID();
            livesLeft = HasLivesLeft(id);
            if (!livesLeft) return false;

            // Returns true without counting an attempt, so the caller does not switch to the
            // ground return while death or teleport handling is already under way.
            if (player.IsDead() || player.IsTeleporting()) return true; // 다른 경로가 처리 중

            float now = Time.time;
            // The reset is checked before the cap, so a player who falls again after a long pause
            // gets fresh attempts instead of going straight to the ground.
            if (LastAttempt.TryGetValue(id, out float last) && now - last > AttemptResetSeconds)
                Attempts.Remove(id);

            Attempts.TryGetValue(id, out int attempts);
            if (attempts >= MaxAttempts)
            {
                // Both entries are cleared when the cap is hit, so the next fall after the ground
                // return starts counting from zero.
                Attempts.Remove(id);
                LastAttempt.Remove(id);
                Plugin.Log.LogWarning($"[Rift] 아레나 복귀 {MaxAttempts}회 실패 — 지상 귀환으로 전환: " +
                                      $"플레이어={player.transform.position} 아레나={arena.transform.position}");
                return false;
            }

            Attempts[id] = attempts + 1;
            LastAttempt[id] = now;

            Vector3 center = arena.transform.position;
            Vector3 p = player.transform.position;

            // 반경 -3m 안쪽으로 되돌린다.
            var dir = new Vector2(p.x - center.x, p.z - center.z);
            // The point is clamped to FloorRadius minus 3 m. For example, a player 40 m out on a
            // 30 m floor lands 27 m from the centre in the same horizontal direction. A player
            // already inside that radius keeps their x/z and only gets the arena height.
            float maxRadius = arena.FloorRadius - ReturnInset;
            if (dir.magnitude > maxRadius) dir = dir.normalized * maxRadius;

            Vector3 dest = ArenaRespawnInvulnerability.SafePosition(
                new Vector3(center.x + dir.x, center.y, center.z + dir.y));
            Plugin.Log.LogWarning(
                $"[Rift] 경계 이탈 — 아레나 안으로 복귀 {attempts + 1}/{MaxAttempts}: " +
                $"플레이어={p} 아레나={center}");

            ArenaRespawnInvulnerability.PlaceAt(player, dest);
            ArenaEntryProtection.Begin(player, center, RescueInvulnSeconds);
            return true;
        }

        /// <summary>포탈 재입장 안내 메시지를 화면 가운데에 띄운다.</summary>
        internal static void ShowReenterHint(Player player)
        {
            player.Message(
                MessageHud.MessageType.Center,
                Rift.Util.RiftReturnTexts.Get("rift_return_reenter_hint"));
        }

        /// <summary>
        /// 아레나가 없는데 목숨이 남아 있다 — 균열 상태는 그대로 둔 채 지상 귀환하고 포탈 재입장을 기다린다.
        /// </summary>
        internal static void ReturnToGround(Player player, Vector3 arenaPos, int deaths, int maxDeaths)
        {
            long id = player.GetPlayerID();
            // 짧은 간격 안의 중복 귀환은 무시한다.
            if (GroundSentAt.TryGetValue(id, out float sentAt) && Time.time - sentAt < GroundPendingSeconds)
                return;

            GroundSentAt[id] = Time.time;
            GroundArrivedAt.Remove(id); // 새 귀환이므로 도착 시각을 새로 센다

            // The position saved at entry is preferred; the profile home point is used only when
            // nothing was saved.
            Vector3 homePoint = ReturnPositionRegistry.TryGet(id, out Vector3 saved)
                ? saved
                : Game.instance.GetPlayerProfile().GetHomePoint();

            Plugin.Log.LogWarning(
                $"[Rift] 낙하했으나 아레나 없음 + 목숨 남음 — 균열 상태 유지한 채 지상 귀환(포탈 재입장 대기): " +
                $"플레이어={player.transform.position} 아레나좌표={arenaPos} 목숨 {deaths}/{maxDeaths} 귀환={homePoint}");
            ShowReenterHint(player);

            player.StartCoroutine(Player_OnSpawned_RiftReconnectPatch.Evict(player, homePoint));
        }

        /// <summary>
        /// 지상 귀환 후 대기 시간(600초)이 지나도록 재입장하지 않았다 — 균열 상태를 정리한다.
        /// 대기 중이 아니거나 아직 시간이 남았으면 false(아무 것도 하지 않음).
        /// </summary>
        internal static bool ExpireGroundWait(Player player)
        {
            long id = player.GetPlayerID();
            // A player who was never sent to the ground has no entry and never expires here. The
            // 600 seconds count from sending, not from arrival.
            if (!GroundSentAt.TryGetValue(id, out float sentAt) || Time.time - sentAt < GroundWaitExpireSeconds)
                return false;

            Plugin.Log.LogWarning($"[Rift] 지상 재입장 대기 {GroundWaitExpireSeconds:0}초 만료 - 균열 상태 정리");
            ArenaDeathState.RestoreOriginalSpawnPoint(id);
            ReturnPositionRegistry.Clear(id);
            ArenaDeathState.Clear(id);
            ForgetGround(id);
            player.Message(
                MessageHud.MessageType.Center,
                Rift.Util.RiftReturnTexts.Get("rift_return_ground_expired"));
            return true;
        }

        internal static bool IsWaitingOnGround(long id) =>
            GroundSentAt.ContainsKey(id) && ArenaDeathState.IsInArena(id);

        /// <summary>
        /// 지상 귀환 대기자가 재입장해도 되는지. 균열 고도대에 있으면 아직 아니며,
        /// 지상 도착 후 안정화 시간(1.5초)이 지나야 허용한다.
        /// </summary>
        internal static bool CanRejoinFromGround(Player player)
        {
            long id = player.GetPlayerID();
            // Players with no pending ground return are not held back.
            if (!GroundSentAt.ContainsKey(id)) return true;
            // Still inside the rift altitude band means the eviction has not landed yet, so
            // arrival is not recorded.
            if (Rift.Session.RiftSessionPersistence.InRiftBand(player.transform.position))
                return false;

            // 처음 확인한 시각을 도착 시각으로 기록한다.
            if (!GroundArrivedAt.TryGetValue(id, out float arrived))
            {
                // The first check on the ground only starts the clock. Rejoin is allowed on a
                // later check at least 1.5 s after that.
                GroundArrivedAt[id] = Time.time;
                return false;
            }
            return Time.time - arrived >= GroundSettleSeconds;
        }

        internal static void ForgetGround(long id)
        {
            GroundSentAt.Remove(id);
            GroundArrivedAt.Remove(id); // 도착 시각도 같이 지워야 다음 귀환이 이전 대기 시간을 물려받지 않는다
        }
    }
}
