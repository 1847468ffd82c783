using System.Collections;
using System.Collections.Generic;
using Rift.Arena;
using Rift.Config;
using UnityEngine;

namespace Rift.Boss.Skills;

/// <summary>
/// Health-milestone spawn on the shared mist level: one-shot spawns — the boss
/// summons a set number of normal monsters at each health threshold.
/// </summary>
internal static class MistMilestoneSummon
{
    // Seekers + the elite Seeker (reference monsters).
    internal const string SeekerPrefab = "Seeker";
    internal const string BrutePrefab = "SeekerBrute";

    /// <summary>
    /// One-shot cycle/milestone summon of `count` Seekers around the arena's players (no level
    /// bonus, no attack buff). Thin wrapper over <see cref="SummonMix"/>.
    /// </summary>
    internal static void Summon(Character boss, Dictionary<string, object> p,
        float arenaCheckRadius, int count, string why)
    {
        SummonMix(boss, p, arenaCheckRadius, why,
            new List<MixEntry> { new MixEntry(SeekerPrefab, count) });
    }

    /// <summary>
    /// Summon a MIXED list: each entry's count of monsters, each around a random arena
    /// player, <c>atkMult</c>× their attack, <c>cycleSummonMonsterLevel</c> + <c>levelBonus</c>;
    /// the boss flashes once and the total is logged.
    /// </summary>
    internal static void SummonMix(Character boss, Dictionary<string, object> p,
        float arenaCheckRadius, string why, List<MixEntry> entries, float atkMult = 1f, int levelBonus = 0)
    {
        if (boss == null || entries == null || entries.Count == 0) return;
        var nview = boss.GetComponent<ZNetView>();
        var arena = MountainSkillCommon.FindArena(boss.transform.position);
        var players = MistSkillCommon.ArenaPlayers(boss, arena, arenaCheckRadius);
        if (players.Count == 0) return;

        float minDist = (float)RiftJson.GetNum(p, "cycleSummonMinDistance", 6.0);
        // Max distance is never below min, so Random.Range always gets an ordered pair.
        float maxDist = Mathf.Max(minDist, (float)RiftJson.GetNum(p, "cycleSummonMaxDistance", 10.0));
        int lvl = RiftJson.GetInt(p, "cycleSummonMonsterLevel", 3) + levelBonus;
        var center = arena != null ? arena.transform.position : boss.transform.position;
        // Without an arena, spawns are kept within 25 of the boss.
        float floorRadius = arena != null ? arena.FloorRadius : 25f;
        // Base surface plane for the spawns: the finished upper deck, else the arena floor;
        // AdjustSpawn refines it per monster.
        float floorY = MistLevel.BaseY(boss.GetComponent<BossPhaseController>(), arena, boss);
        // Flash on the boss = the "body flashes" TELEGRAPH. Fires on every peer.
        if (nview != null && nview.IsValid())
            nview.InvokeRPC(ZNetView.Everybody, "Rift_MistEvt",
                0, 60, boss.transform.position, 0f);

        // The flash above fires once even if no monster ends up spawning. want counts only entries
        // whose prefab exists; spawned also excludes spawns that return null.
        int spawned = 0, want = 0;
        foreach (var e in entries)
        {
            if (e.Count <= 0) continue;
            var prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(e.Prefab) : null;
            if (prefab == null)
            {
                Plugin.Log.LogWarning("[Rift] 소환 프리팹 없음: " + e.Prefab + " - 건너뜀");
                continue;
            }
            want += e.Count;
            for (int i = 0; i < e.Count; i++)
            {
                // Each monster picks its own random player, so one set can spread across the
                // party.
                var player = players[Random.Range(0, players.Count)];
                var ang = Random.value * Mathf.PI * 2f;
                var pos = player.transform.position
                          + new Vector3(Mathf.Cos(ang), 0, Mathf.Sin(ang)) * Random.Range(minDist, maxDist);
                // Keeps the point 4 units inside the floor edge, e.g. 21 out of the 25 fallback
                // radius.
                pos = MountainSkillCommon.ClampInside(pos, center, floorRadius - 4f);
                // Per monster: a point on the upper deck while climbing, else the base plane,
                // plus the entry's height offset.
                float spawnY = MistLevel.AdjustSpawn(boss, player.transform.position, ref pos, floorY, minDist, maxDist)
                               + e.Height;
                var monster = MistMinionSpawn.Spawn(prefab, boss, nview, arena, lvl, pos, true, spawnY);
                if (monster == null) continue;
                monster.gameObject.AddComponent<MistKeepMinion>();   // marks it as the boss's minion
                monster.gameObject.AddComponent<MistHatchHunter>().Init(arena);
                if (atkMult != 1f)
                {
                    var monsterView = monster.GetComponent<ZNetView>();
                    var monsterZdo = monsterView != null && monsterView.IsValid() ? monsterView.GetZDO() : null;
                    // Multiplies any existing value rather than replacing it, so repeated buffs
                    // stack.
                    if (monsterZdo != null) monsterZdo.Set("Rift_AtkMult", monsterZdo.GetFloat("Rift_AtkMult", 1f) * atkMult);
                }
                // Height-given monsters are bound to the arena.
                if (e.Height > 0f && arena != null)
                    monster.gameObject.AddComponent<Rift.Wave.FlyerArenaClamp>().Init(arena);
                spawned++;
            }
        }
        Plugin.Log.LogInfo("[Rift] 체력 구간/역할 소환(" + why + "): " + spawned + "/" + want + "마리");
    }

    /// <summary>Counts living, untamed non-player characters other than the boss inside the arena.</summary>
    internal static int CountAliveMinions(Character boss)
    {
        var arena = MountainSkillCommon.FindArena(boss.transform.position);
        Vector3 center = arena != null ? arena.transform.position : boss.transform.position;
        // Counts every living untamed non-player character near the arena, not only ones tagged as
        // minions, with a 2-unit margin past the floor radius.
        float maxDist = (arena != null ? arena.FloorRadius : 25f) + 2f;
        int count = 0;
        foreach (var ch in Character.GetAllCharacters())
        {
            if (ch == null || ch == boss || ch.IsPlayer() || ch.IsTamed() || ch.IsDead()) continue;
            if (SwampSkillCommon.Horizontal(ch.transform.position, center) > maxDist) continue;
            count++;
        }
        return count;
    }

    internal sealed class MixEntry
    {
        internal readonly string Prefab;
        internal readonly int Count;
        internal readonly float Height;
        internal MixEntry(string prefab, int count, float height = 0f)
        { Prefab = prefab; Count = count; Height = height; }
    }

    /// <summary>
    /// Milestone threshold watcher: summons the configured set once whenever the
    /// boss's health fraction passes each threshold (one-shot each). Stops when
    /// <see cref="MistSkillCommon.CanRun"/> says so.
    /// </summary>
    internal static IEnumerator Watch(Character boss, Dictionary<string, object> p,
        float arenaCheckRadius, double stopAtHp, double[] thresholds, string why)
    {
        // `count` normal Seekers per fired threshold.
        int count = Mathf.Max(0, RiftJson.GetInt(p, "milestoneSummonCount", 3));
        // Each threshold fires once. Health at or below it triggers the summon.
        var fired = new bool[thresholds.Length];
        int left = thresholds.Length;
        // With no thresholds the loop never runs. It ends once all have fired or CanRun stops it.
        while (left > 0)
        {
            if (!MistSkillCommon.CanRun(boss, stopAtHp)) yield break;
            float hp = boss.GetHealthPercentage();
            for (int i = 0; i < thresholds.Length; i++)
            {
                // A big hit past several thresholds fires each of them in the same pass, one
                // summon per threshold.
                if (fired[i] || hp > thresholds[i]) continue;
                fired[i] = true;
                left--;
                Summon(boss, p, arenaCheckRadius, count,
                    why + " " + thresholds[i].ToString("0.00"));
            }
            // Polls every half second, so a summon can lag the crossing by up to 0.5 s.
            yield return new WaitForSeconds(0.5f);
        }
    }
}
