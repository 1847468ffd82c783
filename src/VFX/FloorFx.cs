using Rift.Arena;
using Rift.Boss.Skills;
using UnityEngine;

namespace Rift.VFX
{
    // 전투 표지 바닥 보정 — 스킬들 공용. raycast 1차 → 경기장 바닥 높이 2차 순서로
    // 표식을 놓을 면을 찾는다.
    internal static class FloorFx
    {
        private static readonly int GroundMask = LayerMask.GetMask("Default", "static_solid", "piece", "terrain");
        private const float SnapThreshold = 3f; // 기준점 높이와 이만큼 이내의 바닥만 채택
        internal const float Lift = 0.15f; // 일반 지형 들림
        internal const float LiftPlains = 0.12f;
        internal const float LiftRaid = 0.08f;
        internal const float LiftFrost = 0.1f;

        // 기준점 위 4m 에서 아래로 raycast 해 center.y ±3m 이내 지형을 쓰고,
        // 없으면 경기장 바닥 높이를 쓴다.
        internal static Vector3 Probe(Vector3 center)
        {
            Vector3 start = center + Vector3.up * 4f;
            // The ray runs from center+4 down to center-8. Hits farther than 3 m from center.y are
            // rejected.
            if (Physics.Raycast(start, Vector3.down, out RaycastHit hit, 12f,
                GroundMask, QueryTriggerInteraction.Ignore) && Mathf.Abs(hit.point.y - center.y) <= SnapThreshold)
                return new Vector3(center.x, hit.point.y, center.z);
            ArenaLifecycleComponent arena = MountainSkillCommon.FindArena(center);
            ArenaFloor.TryGetFloorY(center, arena, out float floorY);
            return new Vector3(center.x, floorY, center.z);
        }

        internal static Vector3 Surface(Vector3 pos)
        {
            ArenaLifecycleComponent arena = MountainSkillCommon.FindArena(pos);
            ArenaFloor.TryGetFloorY(pos, arena, out float floorY);
            // Outside the 3 m window, pos.y is kept as given.
            if (Mathf.Abs(floorY - pos.y) <= SnapThreshold) pos.y = floorY;
            return pos;
        }

        /// <summary>
        /// Always uses the general Lift, never the biome-specific lifts.
        /// </summary>
        internal static Vector3 Marker(Vector3 pos)
        {
            pos = Surface(pos);
            pos.y += Lift;
            return pos;
        }
    }
}
