/*
 * Spawns berserk minion waves around the boss and tags each minion on its ZDO so it can be counted
 * and removed later. Run reads its settings and resolves the three prefabs once per call. For each
 * wave it asks ChainsMath for per-kind counts, a live cap and a spawn order, all based on the
 * arena's player count. It then spawns until the room under the cap is used up. Between waves it
 * waits in quarter-second steps and stops as soon as Running fails.
 */
using System.Collections;
using System.Collections.Generic;
using Rift.Arena;
using Rift.Config;
using Rift.Util;
using UnityEngine;

namespace Rift.Boss.Skills;

internal static class PlainsChainSummonSkill
{
    // 광폭화 잡몹은 일반 소환 한도에 묶이지 않고 별도로 관리한다.
    internal const string SummonKey = "Rift_ChainSummon";

    // 광폭화 전 구간에서 진행한 소환 웨이브 수.
    internal sealed class State { internal int Waves; }

    /// <summary>
    /// A missing scene or prefab yields null, and Run then skips that kind in every wave.
    /// </summary>
    private static GameObject FindPrefab(string name)
    {
        var p = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(name) : null;
        if (p == null)
            Plugin.Log.LogWarning($"[Rift] 구속 소환 프리팹 없음: {name} - 이 종류는 건너뜀");
        return p;
    }

    private static bool IsSummon(Character c)
    {
        var nv = c != null ? c.GetComponent<ZNetView>() : null;
        var z = nv != null ? nv.GetZDO() : null;
        return z != null && z.GetInt(SummonKey, 0) == 1;
    }

    // 현재 아레나 안에 살아 있는 광폭 잡몹 수.
    private static int CountAlive(ArenaLifecycleComponent arena)
    {
        var alive = 0;
        foreach (var c in Character.GetAllCharacters())
        {
            if (c == null || c.IsDead() || !IsSummon(c)) continue;
            // Only tagged minions within the floor radius plus 5 m count toward the cap, so
            // minions outside that ring let more spawn.
            if (SwampSkillCommon.Horizontal(c.transform.position, arena.transform.position) >
                arena.FloorRadius + 5f) continue;
            alive++;
        }
        return alive;
    }

    internal static void DestroyAll(Character boss)
    {
        // Iterates a copy of the character list and removes every live tagged minion anywhere, not
        // only those inside the arena.
        foreach (var c in new List<Character>(Character.GetAllCharacters()))
            if (c != null && !c.IsDead() && IsSummon(c))
                ArenaLifecycleComponent.DestroyNet(c.GetComponent<ZNetView>());
    }

    internal static IEnumerator Run(BossPhaseController owner, Character boss, ZNetView nview,
        Dictionary<string, object> p, State state)
    {
        var interval = Mathf.Max(0.5f, (float)RiftJson.GetNum(p, "summonIntervalSeconds", 10));
        var waves = Mathf.Max(1, RiftJson.GetInt(p, "summonCount", 6));
        var bruteLevel = RiftJson.GetInt(p, "summonLevel", 3);
        var loxLevel = RiftJson.GetInt(p, "summonLoxLevel", 1);
        var maxBase = RiftJson.GetInt(p, "summonMaxAliveBase", 8);
        var maxPerExtra = RiftJson.GetInt(p, "summonMaxAlivePerExtra", 4);
        var minDistance = (float)RiftJson.GetNum(p, "summonMinDistance", 8);
        // maxDistance is raised to minDistance when configured lower, so the spawn ring is never
        // inverted.
        var maxDistance = Mathf.Max(minDistance, (float)RiftJson.GetNum(p, "summonMaxDistance", 25));
        var prefabs = new[]
        {
            FindPrefab(RiftJson.GetStr(p, "summonBrutePrefab", "GoblinBrute")),
            FindPrefab(RiftJson.GetStr(p, "summonShamanPrefab", "GoblinShaman")),
            FindPrefab(RiftJson.GetStr(p, "summonLoxPrefab", "Lox")),
        };
        var levels = new[] { bruteLevel, bruteLevel, loxLevel };
        var kindNames = new[] { "브루트", "주술사", "록스" };

        for (var wave = 1; wave <= waves; wave++)
        {
            if (!Running(boss, nview)) yield break;
            var arena = MountainSkillCommon.FindArena(boss.transform.position);
            // With no arena, or with minions halted, the wave spawns nothing and does not add to
            // state.Waves. It still counts toward the wave total and still waits the interval.
            if (arena != null && !owner.Hazards.GroundMinionsHalted)
            {
                var count = ArenaPlayerCount.Get(boss, arena, 100f);
                ChainsMath.SummonCounts(count, out var bruteCount, out var shamanCount, out var loxCount);
                var cap = ChainsMath.MaxAlive(count, maxBase, maxPerExtra);
                var alive = CountAlive(arena);
                // For example, a cap of 12 with 9 alive gives a budget of 3, so only the first
                // three order entries are tried; at or over the cap nothing spawns.
                var budget = cap - alive;
                var order = ChainsMath.WaveOrder(bruteCount, shamanCount, loxCount);
                var spawned = new int[3];
                // The index counts tried entries, so a skipped prefab or a failed spawn still uses
                // up budget.
                for (var i = 0; i < order.Length && i < budget; i++)
                {
                    var which = order[i];
                    if (prefabs[which] == null) continue;
                    var minion = SummonMinionSkill.Spawn(prefabs[which], boss, nview, arena,
                        levels[which], minDistance, maxDistance, cleanupOnDeath: true);
                    if (minion == null) continue;
                    // 일반 소환 분류 라벨도 같이 건다.
                    var minionView = minion.GetComponent<ZNetView>();
                    var minionZdo = minionView != null ? minionView.GetZDO() : null;
                    if (minionZdo != null) { minionZdo.Set("Rift_PlainsMinion", 1); minionZdo.Set(SummonKey, 1); }
                    spawned[which]++;
                }
                state.Waves++;
                Plugin.Log.LogInfo($"[Rift] 구속 소환 {wave}/{waves}: N={count} " +
                                   $"{kindNames[0]} {spawned[0]}/{kindNames[1]} {spawned[1]}/{kindNames[2]} {spawned[2]} " +
                                   $"(요청 {bruteCount}/{shamanCount}/{loxCount}, 살아 있음 {alive}/{cap})");
            }
            for (var waited = 0f; waited < interval; waited += 0.25f)
            {
                if (!Running(boss, nview)) yield break;
                yield return new WaitForSeconds(0.25f);
            }
        }
    }

    private static bool Running(Character boss, ZNetView nview) =>
        boss != null && !boss.IsDead() && nview != null && nview.IsValid() && nview.IsOwner();
}
