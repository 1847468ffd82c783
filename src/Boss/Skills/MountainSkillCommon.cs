using System.Collections.Generic;
using Rift.Arena;
using UnityEngine;

namespace Rift.Boss.Skills;

internal static class MountainSkillCommon
{
    // 300m 안에서 가장 가까운 활성 아레나
    internal static ArenaLifecycleComponent FindArena(Vector3 pos)
    {
        ArenaLifecycleComponent best = null;
        // Starts at 300 and uses >=, so an arena at 300 m or farther is never returned; on a tie
        // the first one is kept.
        float bestDist = 300f;
        foreach (ArenaLifecycleComponent arena in ArenaLifecycleComponent.Active)
        {
            if (arena == null) continue;
            float d = Vector3.Distance(arena.transform.position, pos);
            if (d >= bestDist) continue;
            bestDist = d;
            best = arena;
        }
        return best;
    }

    // checkRadius 안의 살아 있는 플레이어 — minDistance가 있으면 보스에 너무 가까운 플레이어는 뺀다
    internal static List<Player> Targets(Character boss, float checkRadius, float minDistance = 0f)
    {
        List<Player> list = new();
        foreach (Player player in Player.GetAllPlayers())
        {
            if (player == null || player.IsDead()) continue;
            // The radius uses 3D distance, while minDistance uses horizontal distance.
            if (Vector3.Distance(player.transform.position, boss.transform.position) > checkRadius) continue;
            if (minDistance > 0f && SwampSkillCommon.Horizontal(player.transform.position, boss.transform.position) < minDistance) continue;
            list.Add(player);
        }
        return list;
    }

    internal static Vector3 ClampInside(Vector3 pos, Vector3 center, float limit)
    {
        Vector2 offset = new(pos.x - center.x, pos.z - center.z);
        // Horizontal clamp that keeps pos.y. For example, centre at origin, (30,5,40) with limit
        // 10 becomes (6,5,8).
        if (offset.magnitude <= limit) return pos;
        offset = offset.normalized * Mathf.Max(0f, limit);
        return new Vector3(center.x + offset.x, pos.y, center.z + offset.y);
    }
}
