/*
 * Counts players in a boss's arena through MistSkillCommon.ArenaPlayers, never returning less than
 * 1. The two-argument overload looks up the arena from the boss position with
 * MountainSkillCommon.FindArena.
 */
namespace Rift.Boss.Skills
{
    internal static class ArenaPlayerCount
    {
        /// <summary>보스 아레나 안의 플레이어 수를 센다(최소 1).</summary>
        internal static int Get(Character boss, Rift.Arena.ArenaLifecycleComponent arena, float fallbackRadius)
            => UnityEngine.Mathf.Max(1, MistSkillCommon.ArenaPlayers(boss, arena, fallbackRadius).Count);

        internal static int Get(Character boss, float fallbackRadius)
            => Get(boss, MountainSkillCommon.FindArena(boss.transform.position), fallbackRadius);
    }
}
