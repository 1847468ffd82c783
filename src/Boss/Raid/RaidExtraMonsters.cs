/*
 * Spawns extra monsters for a raid gimmick, scaled from how many of the boss's summoned monsters
 * are alive in the arena, and later destroys those extras. SpawnExtra copies the prefab and level
 * of a random live monster, or uses a configured fallback prefab when none are alive. The returned
 * list is what RemoveExtras later destroys and clears.
 */
using System.Collections.Generic;
using Rift.Arena;
using Rift.Boss.Skills;
using Rift.Config;
using UnityEngine;

namespace Rift.Boss.Raid
{
    internal static class RaidExtraMonsters
    {
        private const float MinDistance = 6f;

        private const float MaxDistance = 14f;

        internal static List<Character> SpawnExtra(RaidGimmickContext ctx)
        {
            var result = new List<Character>();
            var cfg = ctx.Cfg.ExtraMonsters;
            // Returns an empty list unless the boss is alive and this client owns its net view.
            if (ctx.Boss == null || ctx.Boss.IsDead() || ctx.Nview == null || !ctx.Nview.IsOwner()) return result;
            var arena = ctx.Arena != null ? ctx.Arena : MountainSkillCommon.FindArena(ctx.Boss.transform.position);
            if (arena == null || ZNetScene.instance == null) return result;

            var alive = new List<Character>();
            // Counts the boss's raid monsters within the floor radius plus 2 m of the arena
            // centre.
            foreach (var c in Character.GetAllCharacters())
                if (IsSummonedMonster(c, ctx.Boss, arena)) alive.Add(c);

            int count;
            if (alive.Count > 0)
            {
                // Example: 4 alive with Multiplier 1.5 gives 2 extras, raised to MinExtra if that
                // is larger.
                count = Mathf.RoundToInt(alive.Count * (float)(cfg.Multiplier - 1));
                count = Mathf.Max(count, cfg.MinExtra);
            }
            else if (cfg.FallbackPrefab.Length > 0)
                count = cfg.MinExtra;
            else
            {
                Plugin.Log.LogInfo("[Rift] 추가 몬스터 소환 생략: 살아 있는 소환 몬스터 0마리, fallbackPrefab 없음 (" + ctx.GimmickId + ")");
                return result;
            }
            // The cap is applied last, so MaxExtra wins over MinExtra.
            count = Mathf.Min(count, cfg.MaxExtra);

            for (int i = 0; i < count; i++)
            {
                Character spawned;
                if (alive.Count > 0)
                {
                    var src = alive[Random.Range(0, alive.Count)];
                    var prefab = ZNetScene.instance.GetPrefab(Utils.GetPrefabName(src.gameObject));
                    // An unresolved prefab skips this spawn but still uses up one of the count.
                    spawned = prefab != null
                        ? SummonMinionSkill.Spawn(prefab, ctx.Boss, ctx.Nview, arena, src.GetLevel(), MinDistance, MaxDistance)
                        : null;
                }
                else
                {
                    var prefab = ZNetScene.instance.GetPrefab(cfg.FallbackPrefab);
                    if (prefab == null)
                    {
                        Plugin.Log.LogWarning("[Rift] 추가 몬스터 fallbackPrefab 없음: " + cfg.FallbackPrefab);
                        // A missing fallback prefab stops all remaining spawns rather than
                        // retrying.
                        break;
                    }
                    // Fallback monsters start at level 3, plus the world level when vanilla level
                    // scaling is on.
                    int level = 3;
                    if (Plugin.Global.Spawn.UseVanillaLevelScaling && Game.m_worldLevel > 0)
                        level += Game.m_worldLevel;
                    spawned = SummonMinionSkill.Spawn(prefab, ctx.Boss, ctx.Nview, arena, level, MinDistance, MaxDistance);
                }
                if (spawned != null) result.Add(spawned);
            }
            Plugin.Log.LogInfo($"[Rift] 추가 몬스터 소환: {ctx.GimmickId} 생존 {alive.Count}마리 -> 추가 {result.Count}/{count}마리");
            return result;
        }

        internal static void RemoveExtras(List<Character> list)
        {
            if (list == null) return;
            int removed = 0;
            foreach (var c in list)
            {
                // Dead or already-destroyed entries are skipped but still dropped by the Clear
                // below.
                if (c == null || c.IsDead()) continue;
                ArenaLifecycleComponent.DestroyNet(c.GetComponent<ZNetView>());
                removed++;
            }
            list.Clear();
            if (removed > 0) Plugin.Log.LogInfo($"[Rift] 추가 몬스터 제거(기믹 성공): {removed}마리");
        }

        private static bool IsSummonedMonster(Character c, Character boss, ArenaLifecycleComponent arena)
        {
            if (!RaidGimmickUtil.IsRaidMonster(c, boss)) return false;
            return SwampSkillCommon.Horizontal(c.transform.position,
                arena.transform.position) <= arena.FloorRadius + 2f;
        }
    }
}
