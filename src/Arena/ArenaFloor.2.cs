using UnityEngine;

namespace Rift.Arena
{
    // 아레나 바닥 처리 공용 헬퍼.
    //  ① 바닥 높이: 위에서 아래로 레이를 쏴 바닥 높이를 구하고, 못 맞히면 아레나 중심 높이나 지형 높이로 폴백한다.
    //  ② 부유 드롭: 아레나 바닥 안에서 바닥보다 뜬 채 멈춰 있는 내 소유 드롭을 바닥 위로 내려놓는다.
    internal static class ArenaFloor
    {
        /// <summary>
        /// Layers that count as floor; item colliders are left out so drops never count as ground.
        /// </summary>
        private static readonly int GroundMask = LayerMask.GetMask("Default", "static_solid", "piece", "terrain");
        private static readonly int ItemMask = LayerMask.GetMask("item");
        private const float SkyMargin = 5f;
        private const float RayRange = 40f;
        private const float FloatTolerance = 0.4f; // 이 이상 뜬 채 정지한 드롭만 부유로 본다(단차 위 안착 여유)
        private const float RestOffset = 0.1f; // 내려놓은 드롭을 바닥 위로 살짝 — 바닥 콜라이더에 박히지 않게
        private const float StillSpeed = 0.1f; // 이 속도 미만이면 정지한 것으로 본다

        // arena 는 레이가 바닥을 못 맞혔을 때의 폴백 높이로 쓴다(null 이면 지형 높이 폴백).
        internal static bool TryGetFloorY(Vector3 pos, ArenaLifecycleComponent arena, out float y)
        {
            // Starts 5 m above the point so a floor slightly above pos is still hit; 45 m covers
            // the 5 m margin plus RayRange.
            if (Physics.Raycast(pos + Vector3.up * SkyMargin, Vector3.down, out RaycastHit hit, 45f, GroundMask, QueryTriggerInteraction.Ignore))
            {
                y = hit.point.y;
                return true;
            }
            // 레이가 못 닿으면 아레나 중심 높이.
            if (arena != null)
            {
                y = arena.transform.position.y;
                return true;
            }
            // Always returns true; the last fallback is the terrain height, or pos.y itself when
            // there is no zone system.
            y = ZoneSystem.instance != null ? ZoneSystem.instance.GetGroundHeight(pos) : pos.y;
            return true;
        }

        // 아레나 바닥 안에 떠서 멈춰 있는 드롭을 바닥에 안착시킨다(설명 상단 ② 참고).
        // 판정: 내 소유 ZDO + 멈춰 있음(잠들었거나 속도 < 0.1 m/s) + 바닥보다 0.4m 이상 떠 있음.
        internal static void SweepFloatingDrops(ArenaLifecycleComponent arena)
        {
            // An item layer mask of zero means the layer does not exist, so the sweep is skipped.
            if (arena == null || ItemMask == 0) return;
            Vector3 c = arena.transform.position;
            Collider[] cols = Physics.OverlapSphere(c, arena.Radius, ItemMask, QueryTriggerInteraction.Ignore);
            foreach (Collider col in cols)
            {
                ItemDrop drop = col != null ? col.GetComponentInParent<ItemDrop>() : null;
                if (drop == null) continue;
                Vector3 pos = drop.transform.position;
                float dx = pos.x - c.x;
                float dz = pos.z - c.z;
                // The sphere uses Radius, but only drops within FloorRadius measured horizontally
                // are moved.
                if (Mathf.Sqrt(dx * dx + dz * dz) > arena.FloorRadius) continue; // 바닥 반경 밖은 그대로 둔다
                ZNetView nview = drop.GetComponent<ZNetView>();
                Rigidbody body = drop.GetComponent<Rigidbody>();
                // Only the owner moves a drop, so that clients do not contend over its position.
                if (nview == null || !nview.IsValid() || !nview.IsOwner() || body == null) continue; // 내가 소유한 드롭만
                if (!body.IsSleeping() && body.velocity.sqrMagnitude >= StillSpeed * StillSpeed) continue; // 굴러다니는 중 — 정지 후 다음 사이클
                if (!Physics.Raycast(pos + Vector3.up * SkyMargin, Vector3.down, out RaycastHit hit,
                        45f, GroundMask, QueryTriggerInteraction.Ignore)) continue;
                // For example, a drop at y 10.3 over a floor at 10.0 is 0.3 m up, under 0.4, so it
                // is left where it is.
                if (pos.y - hit.point.y < FloatTolerance) continue; // 이미 바닥에 놓여 있음
                drop.transform.position = new Vector3(pos.x, hit.point.y + RestOffset, pos.z);
                // Velocities are cleared so the drop does not keep moving from its old state after
                // the teleport.
                body.velocity = Vector3.zero;
                body.angularVelocity = Vector3.zero;
            }
        }
    }
}
