/*
 * Counts the players in a boss's arena for scaling skills, never returning less than one.
 */
using Rift.Arena;
using UnityEngine;

namespace Rift.Boss.Skills
{
    /// 라운드별 탐지 폭발 수를 실제 아레나 인원에 맞춘다(최소 1명).
    internal static class ArenaPlayerCount
    {
        internal static int Get(Character boss, ArenaLifecycleComponent arena, float fallbackRadius)
        {
            int count = MistSkillCommon.ArenaPlayers(boss, arena, fallbackRadius).Count;
            return Mathf.Max(1, count);
        }

        internal static int Get(Character boss, float fallbackRadius)
        {
            // This overload finds the arena from the boss's current position, then defers to the
            // first overload.
            return Get(boss, MountainSkillCommon.FindArena(boss.transform.position), fallbackRadius);
        }
    }
}
