using UnityEngine;

namespace Rift.Arena
{
    /// <summary>
    /// 아레나 바닥 높이 조회와, 바닥 위에 떠 있는 채 멈춘 드롭을 바닥에 내려놓는 정리.
    /// </summary>
    internal static class ArenaFloor
    {
        private const float SkyMargin = 5f;        // 물체 위치보다 이만큼 위에서 하향 레이
        private const float RayRange = 40f;        // SkyMargin 아래로 더 내려가는 레이 거리
        private const float FloatTolerance = 0.4f; // 바닥과의 간격이 이보다 크면 떠 있는 것으로 본다
        private const float RestOffset = 0.1f;     // 안착 y = 바닥 + 이만큼
        private const float StillSpeed = 0.1f;     // 정지 판정 속도

        private static readonly int GroundMask = LayerMask.GetMask("Default", "static_solid", "piece", "terrain");
        private static readonly int ItemMask = LayerMask.GetMask("item");

        /// <summary>바닥 높이: 위에서 하향 레이캐스트, 못 찾으면 아레나 y, 아레나도 없으면 지형 높이.</summary>
        internal static bool TryGetFloorY(Vector3 pos, ArenaLifecycleComponent arena, out float y)
        {
            // The ray starts 5 m above pos and runs 45 m, so it finds floors between 5 m above and
            // 40 m below. Triggers are ignored.
            if (Physics.Raycast(pos + Vector3.up * SkyMargin, Vector3.down, out RaycastHit hit, SkyMargin + RayRange, GroundMask, QueryTriggerInteraction.Ignore))
            {
                y = hit.point.y;
                return true;
            }

            if (arena != null)
            {
                y = arena.transform.position.y;
                return true;
            }

            // Always succeeds. The fallback order is hit point, then arena y, then terrain, then
            // pos.y itself.
            y = ZoneSystem.instance != null ? ZoneSystem.instance.GetGroundHeight(pos) : pos.y;
            return true;
        }

        /// <summary>아레나 안에서 소유권이 있고 멈춰 있는데 바닥 위에 떠 있는 드롭을 바닥으로 내려놓는다.</summary>
        internal static void SweepFloatingDrops(ArenaLifecycleComponent arena)
        {
            // A mask of 0 means no "item" layer exists, so there is nothing to sweep.
            if (arena == null || ItemMask == 0) return;

            Vector3 center = arena.transform.position;
            foreach (Collider col in Physics.OverlapSphere(center, arena.Radius, ItemMask, QueryTriggerInteraction.Ignore))
            {
                ItemDrop drop = col != null ? col.GetComponentInParent<ItemDrop>() : null;
                if (drop == null) continue;

                Vector3 pos = drop.transform.position;
                // The sphere is only a coarse filter. The arena shape decides membership from the
                // XZ offset to the centre.
                if (!arena.Shape.Contains(new Vector2(pos.x - center.x, pos.z - center.z))) continue;

                ZNetView nview = drop.GetComponent<ZNetView>();
                Rigidbody body = drop.GetComponent<Rigidbody>();
                // Only drops this client owns are moved.
                if (nview == null || !nview.IsValid() || !nview.IsOwner() || body == null) continue;
                // Moving bodies are left to physics. A body is still when sleeping or slower than
                // 0.1 m/s.
                if (!body.IsSleeping() && body.velocity.sqrMagnitude >= StillSpeed * StillSpeed) continue;

                if (!Physics.Raycast(pos + Vector3.up * SkyMargin, Vector3.down, out RaycastHit hit, SkyMargin + RayRange, GroundMask, QueryTriggerInteraction.Ignore))
                    continue;

                // Example: a drop at 10.5 over a floor at 10.0 has a gap of 0.5 ≥ 0.4, so it is
                // moved to 10.1.
                if (pos.y - hit.point.y < FloatTolerance) continue;

                drop.transform.position = new Vector3(pos.x, hit.point.y + RestOffset, pos.z);
                // Velocities are cleared so the drop does not carry motion from before the move.
                body.velocity = Vector3.zero;
                body.angularVelocity = Vector3.zero;
            }
        }
    }
}
