using System;
using UnityEngine;

namespace Rift.Arena
{
    /// <summary>
    /// 아레나 배치 위치의 "비어 있는 땅" 판정.
    ///
    /// 판정 반경 구 안에 다른 ZNetView 가 붙은 콜라이더가 있으면 그 자리는 비어 있지 않은 것으로 본다.
    /// 이미 로드된 아레나 자신과, 지형보다 충분히 높이 떠 있는 것은 장애물로 보지 않는다.
    /// </summary>
    internal static class ArenaClearance
    {
        private const float SkyMinHeight = 500f; // 허공 기준: 지형보다 500m 이상 높은 것은 건물로 보지 않는다

        /// <summary>
        /// Both methods share this buffer, so each call overwrites the last result. Only the first
        /// 256 hits are returned, and any beyond that are not checked.
        /// </summary>
        private static readonly Collider[] Buffer = new Collider[256];

        /// <summary>반경 구 안에 ZNetView 가 붙은 콜라이더가 하나도 없는지.</summary>
        internal static bool IsClear(Vector3 position, float radius)
        {
            int count = Physics.OverlapSphereNonAlloc(position, radius, Buffer);
            for (int i = 0; i < count; i++)
            {
                // Any collider with a ZNetView in its parents counts, including the arena's own
                // pieces.
                if (Buffer[i].GetComponentInParent<ZNetView>() != null) return false;
            }
            return true;
        }

        /// <summary>
        /// 반경 구 안에 월드 장애물(ZNetView)이 있으면 이 좌표를 포기한다.
        /// 로드된 아레나 범위 안의 것과 지형보다 충분히 높은 것(허공)은 제외한다.
        /// </summary>
        internal static bool IsClearOfWorld(Vector3 position, float radius)
        {
            int count = Physics.OverlapSphereNonAlloc(position, radius, Buffer);
            for (int i = 0; i < count; i++)
            {
                ZNetView netView = Buffer[i].GetComponentInParent<ZNetView>();
                if (netView == null) continue;

                Vector3 otherPos = netView.transform.position;
                // 로드된 아레나 자신 = 월드 건물 아님. 허공 제외보다 먼저 본다.
                if (IsInsideLoadedRiftArena(otherPos)) continue;
                // Ground is sampled under the other object, not under the centre. For example, an
                // object at y=620 over ground at 100 is skipped, because 620 > 100 + 500.
                float groundHeight = ZoneSystem.instance.GetGroundHeight(otherPos);
                if (otherPos.y > groundHeight + SkyMinHeight) continue;    // 허공에 떠 있음 → 월드 건물 아님

                Plugin.Log.LogInfo($"[Rift] 아레나 자리 장애물: {netView.name} pos={otherPos} (중심에서 {Vector3.Distance(otherPos, position):F1}m)");
                return false;
            }
            return true;
        }

        private static bool IsInsideLoadedRiftArena(Vector3 pos)
        {
            // The zone reaches 20 m past the arena radius, so objects just outside the rim still
            // count as the arena. Null entries are skipped.
            foreach (ArenaLifecycleComponent arena in ArenaLifecycleComponent.Active)
                if (arena != null && Vector3.Distance(arena.transform.position, pos) <= arena.Radius + 20f)
                    return true;
            return false;
        }
    }
}
