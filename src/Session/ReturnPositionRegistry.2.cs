/*
 * Keeps each player's return position in an in-memory map keyed by player ID and mirrors it into
 * persisted character data through RiftSessionPersistence. Set adjusts the position away from any
 * nearby fireplace first, so the map and the saved copy both hold the adjusted point. Clear
 * removes both.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Rift.Session
{
    internal static class ReturnPositionRegistry
    {
        private static readonly Dictionary<long, Vector3> Positions
            = new Dictionary<long, Vector3>();

        // 모닥불은 화염 피해를 주므로 그 바로 위에 착지시키지 않는다. 근처에 모닥불이 있으면
        // 그 반대 방향으로 살짝 옮긴 위치를 돌려준다.
        private const float FireClearance = 3f;

        internal static void Set(long playerId, Vector3 position)
        {
            Vector3 safePosition = OffsetFromFire(position);
            Positions[playerId] = safePosition;
            // 로그아웃/강제종료 시 메모리는 사라지므로 재접속 회수에 쓰게 저장한다.
            RiftSessionPersistence.SaveReturn(playerId, safePosition);
        }

        /// <summary>
        /// Checks colliders within a 3 m sphere for a parent Fireplace and keeps the closest fire
        /// by squared distance. It then places the result 3 m from that fire along the horizontal
        /// direction pointing away from it. Example: a point 1 m east of a fire becomes a point 3 m
        /// east of it.
        /// </summary>
        private static Vector3 OffsetFromFire(Vector3 position)
        {
            Fireplace nearest = null;
            float nearestSqr = float.MaxValue;
            foreach (Collider hit in Physics.OverlapSphere(position, FireClearance))
            {
                Fireplace fire = hit.GetComponentInParent<Fireplace>();
                if (fire == null)
                {
                    continue;
                }
                float d = (fire.transform.position - position).sqrMagnitude;
                if (d < nearestSqr)
                {
                    nearest = fire;
                    nearestSqr = d;
                }
            }
            if (nearest == null)
            {
                return position;
            }

            Vector3 away = position - nearest.transform.position;
            away.y = 0f;
            // When the point is almost straight above the fire (horizontal squared distance under
            // 0.01), there is no usable direction, so +X is used.
            away = away.sqrMagnitude < 0.01f ? Vector3.right : away.normalized;
            Vector3 safe = nearest.transform.position + away * FireClearance;
            if (ZoneSystem.instance != null
                && ZoneSystem.instance.GetSolidHeight(safe, out float ground))
            {
                // The point is set just above the solid ground height found there; otherwise the
                // original y is kept.
                safe.y = ground + 0.1f;
            }
            else
            {
                safe.y = position.y;
            }
            Plugin.Log.LogInfo(
                $"[Rift] 귀환 위치가 모닥불 근처라 {FireClearance}m 밖으로 이동: {position} -> {safe}");
            return safe;
        }

        internal static bool TryGet(long playerId, out Vector3 position)
        {
            return Positions.TryGetValue(playerId, out position);
        }

        internal static void Clear(long playerId)
        {
            Positions.Remove(playerId);
            RiftSessionPersistence.ClearReturn(playerId);
        }
    }
}
