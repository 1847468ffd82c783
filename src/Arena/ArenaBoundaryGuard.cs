using Rift.Session;
using UnityEngine;

namespace Rift.Arena
{
    // 아레나 이탈 안전망. 이탈한 참가자를 바닥 원판 위의 안전한 지점으로 되돌린다.
    // 0.2초마다 한 번 확인한다.
    internal class ArenaBoundaryGuard : MonoBehaviour
    {
        private const float CheckIntervalSeconds = 0.2f; // 감시 주기(규칙 10.1)
        private const float CooldownSeconds = 2f;
        private const float MaxHorizontalDistance = 200f; // 감시 범위
        private const float HorizontalSlack = 1f;
        private const float BelowFloorSlack = 1f;
        private const float CeilingMargin = 2f;
        private const float ReturnInset = 3f; // 바닥 가장자리보다 안쪽으로 복귀(규칙 5.3)
        private const float RescueInvulnSeconds = 15f;
        private ArenaLifecycleComponent _arena;
        /// <summary>
        /// Starts far in the past so the first check is never blocked by the cooldown.
        /// </summary>
        private float _lastFix = -1000f;
        private void Start()
        {
            _arena = GetComponent<ArenaLifecycleComponent>();
            if (_arena == null)
            {
                // Without a lifecycle component there is nothing to guard, so the guard removes
                // itself.
                Destroy(this);
                return;
            }

            InvokeRepeating(nameof(Check), CheckIntervalSeconds, CheckIntervalSeconds);
        }

        private void Check()
        {
            Player player = Player.m_localPlayer;
            if (player == null || player.IsDead() || player.IsTeleporting()) return;
            // 예약 단계(파괴 후 복귀 대기)에서는 일부러 맵에 남겨 둔다 — 감시가 여기서
            // 복귀시키면 창을 지나간 참가자가 복귀 즉시 다시 붙들려 버린다
            if (_arena == null || _arena.IsDestroyed || !_arena.IsMember(player)) return;
            if (_arena.HasPendingRejoin(player.GetPlayerID()) || _arena.IsCleared()) return;

            // 직전 복귀 직후에는 감시를 건너뛴다
            if (Time.time - _lastFix < CooldownSeconds) return;

            Vector3 center = transform.position;
            Vector3 offset = player.transform.position - center;
            // 아레나보다 20m 넘게 아래는 감시 대상 밖이다
            if (offset.y < -20f) return;

            float distance = new Vector2(offset.x, offset.z).magnitude;
            float maxHeight = (float)Plugin.Global.Arena.BoundaryHeight;

            // Falling through the floor skips both the entry protection and the distance and
            // height limits. Such a player is returned even right after entering.
            bool belowFloor = distance <= _arena.FloorRadius + HorizontalSlack && offset.y < -BelowFloorSlack;
            if (!belowFloor)
            {
                // 바닥 아래가 아니면 입장 직후 보호 구간에는 개입하지 않는다.
                if (ArenaEntryProtection.IsRecentlyEntered(player)) return;

                // 너무 멀리 벗어난 경우에는 개입하지 않는다
                if (distance > MaxHorizontalDistance || Mathf.Abs(offset.y) > maxHeight * 2f) return;
            }

            string reason;
            // The first matching reason wins. Horizontal escape is checked before depth and
            // height.
            if (distance > _arena.FloorRadius + HorizontalSlack) reason = "수평 이탈";
            else if (offset.y < -BelowFloorSlack) reason = "바닥 아래";
            else if (offset.y > maxHeight - CeilingMargin) reason = "너무 높음";
            else return;

            // 바닥 원판 안쪽의 안전한 지점으로 되돌려 다시 경계가 발동하지 않게 한다(규칙 5.3)
            Vector2 planar = new Vector2(offset.x, offset.z);
            // Target is 3 m inside the floor edge, keeping direction. With FloorRadius 25, a
            // player at 40 m lands at 22 m.
            float safeRadius = _arena.FloorRadius - ReturnInset;
            if (planar.magnitude > safeRadius) planar = planar.normalized * safeRadius;
            Vector3 safePosition = ArenaRespawnInvulnerability.SafePosition(
                new Vector3(center.x + planar.x, center.y, center.z + planar.y));

            // Stamped before teleporting so the next checks within 2 s are skipped.
            _lastFix = Time.time;
            Plugin.Log.LogWarning($"[Rift] 아레나 이탈({reason}) 복귀 처리: 플레이어={player.transform.position} 아레나={center}");

            // 복귀 직후 곧바로 다시 닿을 수 있으므로 짧은 보호 구간 동안 참가자를 보호한다(규칙 5.4)
            ArenaRespawnInvulnerability.PlaceAt(player, safePosition);
            // This protection also makes later checks skip non-floor escapes for its duration.
            ArenaEntryProtection.Begin(player, center, RescueInvulnSeconds);
        }
    }
}
