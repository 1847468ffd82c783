/*
 * Tests whether a spherical spot is free of networked objects. It collects overlapping colliders
 * with Physics.OverlapSphereNonAlloc and looks up each collider's parents for a ZNetView. IsClear
 * rejects the spot on any hit, while IsClearOfWorld ignores hits near loaded Rift arenas or high
 * above the ground and logs the first blocker it finds.
 */
using UnityEngine;

namespace Rift.Arena
{
    // 아레나 자리 확보 공용 판정 (STEP 5).
    internal static class ArenaClearance
    {
        private const float SkyMinHeight = 500f;
        /// <summary>
        /// Shared by both checks and filled afresh on each call. Only the first 256 overlapping
        /// colliders are examined.
        /// </summary>
        private static readonly Collider[] Buffer = new Collider[256];

        // 반경 안에 네트워크 오브젝트가 하나라도 있으면 비지 않은 것으로 본다
        internal static bool IsClear(Vector3 position, float radius)
        {
            int count = Physics.OverlapSphereNonAlloc(position, radius, Buffer);
            for (int i = 0; i < count; i++)
            {
                if (Buffer[i].GetComponentInParent<ZNetView>() != null) return false;
            }
            return true;
        }

        // 이미 로드된 Rift 아레나 근처의 물체와 지면보다 훨씬 높은 하늘의 물체는 제외하고 판정한다.
        internal static bool IsClearOfWorld(Vector3 position, float radius)
        {
            int count = Physics.OverlapSphereNonAlloc(position, radius, Buffer);
            for (int i = 0; i < count; i++)
            {
                ZNetView nview = Buffer[i].GetComponentInParent<ZNetView>();
                if (nview == null) continue;

                Vector3 pos = nview.transform.position;
                if (IsInsideLoadedRiftArena(pos)) continue;

                // Example: with a ground height of 30, anything above y 530 counts as sky and is
                // ignored.
                if (pos.y > ZoneSystem.instance.GetGroundHeight(pos) + SkyMinHeight) continue;

                Plugin.Log.LogInfo($"[Rift] 아레나 자리 장애물: {nview.name} pos={pos} (중심에서 {Vector3.Distance(pos, position):F1}m)");
                return false;
            }
            return true;
        }

        private static bool IsInsideLoadedRiftArena(Vector3 pos)
        {
            foreach (ArenaLifecycleComponent a in ArenaLifecycleComponent.Active)
                if (a != null && Vector3.Distance(a.transform.position, pos) <= a.Radius + 20f) return true;
            return false;
        }
    }
}
