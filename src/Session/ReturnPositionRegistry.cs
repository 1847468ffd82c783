/*
 * Keeps each player's pre-entry return position in an in-memory map and mirrors it into character
 * data through RiftSessionPersistence. Before storing, the position is pushed out to 3 units from
 * the nearest fireplace within that radius. Clear removes both copies, but TryGet reads only the
 * map, so the map is empty after a restart even when the persisted value remains.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Rift.Session;

internal static class ReturnPositionRegistry
{
    // 귀환 위치가 모닥불에 가까우면 불 영역 밖으로 옮긴다(옮긴 사실은 로그에 남김).
    private const float FireClearance = 3.0f;

    internal static void Set(long playerId, Vector3 position)
    {
        Vector3 safe = OffsetFromFire(position);
        Positions[playerId] = safe;
        RiftSessionPersistence.SaveReturn(playerId, safe);
    }

    private static Vector3 OffsetFromFire(Vector3 position)
    {
        Fireplace nearest = null;
        float nearestSqr = float.MaxValue;
        // Several colliders of one fireplace only re-compare the same distance; the nearest
        // fireplace wins.
        foreach (Collider col in Physics.OverlapSphere(position, FireClearance))
        {
            Fireplace fp = col.GetComponentInParent<Fireplace>();
            if (fp == null)
            {
                continue;
            }
            float sqr = (fp.transform.position - position).sqrMagnitude;
            if (sqr < nearestSqr)
            {
                nearest = fp;
                nearestSqr = sqr;
            }
        }
        if (nearest == null)
        {
            return position;
        }

        Vector3 dir = position - nearest.transform.position;
        dir.y = 0f;
        // When the position is almost directly over the fire (squared horizontal distance under
        // 0.01), it is pushed along +x.
        dir = dir.sqrMagnitude < 0.01f ? Vector3.right : dir.normalized;
        // Example: fire at (0,0,0) and position (1,0,0) give (3,0,0), which is FireClearance from
        // the fire on the horizontal plane.
        Vector3 clear = nearest.transform.position + dir * FireClearance;
        // Sets y to the solid ground height plus 0.1 when the zone system reports one; otherwise
        // the original height is kept.
        if (ZoneSystem.instance != null && ZoneSystem.instance.GetSolidHeight(clear, out float groundY))
        {
            clear.y = groundY + 0.1f;
        }
        else
        {
            clear.y = position.y;
        }
        Plugin.Log.LogInfo($"[Rift] 귀환 위치가 모닥불 근처라 {FireClearance}m 밖으로 이동: {position} -> {clear}");
        return clear;
    }

    internal static bool TryGet(long playerId, out Vector3 position) => Positions.TryGetValue(playerId, out position);

    internal static void Clear(long playerId)
    {
        Positions.Remove(playerId);
        RiftSessionPersistence.ClearReturn(playerId);
    }

    private static readonly Dictionary<long, Vector3> Positions = new();
}
