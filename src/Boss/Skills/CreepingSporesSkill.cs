/*
 * Spawns a batch of spore clouds around the arena players and drives each cloud with its own
 * coroutine until the batch is retired. RunOnce reads tuning from the parameter dictionary and
 * multiplies the cloud count by the arena player count. It launches the clouds launchGap apart and
 * records each cloud in both the caller's spawned list and owner.Clouds. Each CloudRoutine chases
 * its target on the floor plane, and a slow cloud may bind to a light claimed from owner.Lights.
 * While a cloud lives it damages players inside its disc. Retire sets Dead on a batch, which ends
 * those routines on their next loop check.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Rift.Arena;
using Rift.Config;
using UnityEngine;

namespace Rift.Boss.Skills;

internal static class CreepingSporesSkill
{
    internal static IEnumerator RunOnce(BossPhaseController owner, Character boss,
        Dictionary<string, object> p, float arenaCheckRadius, double stopAtHpPercent, List<MistCloudState.Cloud> spawned)
    {
        // The count is held to at least 1 before it is scaled; with the default 3 and two arena
        // players, RunOnce launches 6 clouds.
        int count = Mathf.Max(1, RiftJson.GetInt(p, "cloudCount", 3));
        float speed = (float)RiftJson.GetNum(p, "speed", 1.95f);
        float radius = (float)RiftJson.GetNum(p, "radius", 3.0f);
        float spawnMin = (float)RiftJson.GetNum(p, "spawnRadiusMin", 4.0f);
        // spawnMax is raised to spawnMin when configured lower, so the spawn ring's Random.Range
        // bounds never invert.
        float spawnMax = Mathf.Max(spawnMin, (float)RiftJson.GetNum(p, "spawnRadiusMax", 6.0f));
        float boundShrink = (float)RiftJson.GetNum(p, "boundShrinkPercent", 25.0f);
        float contactHeight = (float)RiftJson.GetNum(p, "contactHeight", 2.5f);
        double tickPct = RiftJson.GetNum(p, "tickPercentOfMaxHealth", 0.04);
        float tickInterval = Mathf.Max(0.2f, (float)RiftJson.GetNum(p, "tickInterval", 1.0f));
        float launchGap = (float)RiftJson.GetNum(p, "launchGap", 0.5f);
        float wallMargin = (float)RiftJson.GetNum(p, "wallMargin", 1.0f);
        int fastCount = Mathf.Max(0, RiftJson.GetInt(p, "fastCloudCount", 1));
        // The multiplier is held to at least 1, so fast clouds are never slower than normal ones.
        float fastMult = Mathf.Max(1f, (float)RiftJson.GetNum(p, "fastCloudSpeedMultiplier", 1.6f));

        // CanRun is checked again after every launch gap, so a batch can stop part way with only
        // some of its clouds spawned.
        if (!MistSkillCommon.CanRun(boss, stopAtHpPercent)) yield break;
        ZNetView nview = boss.GetComponent<ZNetView>();
        ArenaLifecycleComponent arena = MountainSkillCommon.FindArena(boss.transform.position);
        List<Player> participants = MistSkillCommon.ArenaPlayers(boss, arena, arenaCheckRadius);
        // Returning here also keeps the i % participants.Count below from dividing by zero.
        if (participants.Count == 0) yield break;

        int playerCount = ArenaPlayerCount.Get(boss, arena, arenaCheckRadius);
        int baseCount = count;
        count *= playerCount;
        Plugin.Log.LogInfo($"[Rift] 포자구름 개수: N={playerCount}, {baseCount} -> {count}");

        float floorY = PlainsSkillCommon.FloorY(arena, boss);
        Vector3 center = arena != null ? arena.transform.position : boss.transform.position;
        // Without an arena, the boss position and arenaCheckRadius stand in for the arena centre
        // and floor limit.
        float limitRadius = arena != null ? arena.FloorRadius - wallMargin : arenaCheckRadius;

        // Targets are handed out round-robin after the shuffle, so when the count does not divide
        // evenly, the players who get an extra cloud vary between runs.
        Shuffle(participants);
        int fastRemaining = fastCount;
        foreach (MistCloudState.Cloud c in owner.Clouds.Snapshot()) {
            if (c.Fast) fastRemaining--;
        }
        // 이미 살아있는 빠른 친 수도 목표에 포함한다(유지만 하고 추가하지 않음). 음수 방지.
        fastRemaining = Mathf.Clamp(fastRemaining, 0, count);
        float baseAngle = UnityEngine.Random.Range(0f, 360f);
        for (int i = 0; i < count; i++)
        {
            Player target = participants[i % participants.Count];
            // 도넛형 분포에 흩뿌리되 전체 원주를 구름 수로 고르게 나눈 뒤 ±25° 흔들어준다.
            float angle = baseAngle + i * (360f / count) + UnityEngine.Random.Range(-25f, 25f);
            Vector3 dir = Quaternion.AngleAxis(angle, Vector3.up) * Vector3.forward;
            // Each spawn is offset from its target player rather than from the centre, at a random
            // distance between spawnMin and spawnMax.
            Vector3 target3d = target.transform.position + dir * UnityEngine.Random.Range(spawnMin, spawnMax);
            // Y is flattened to the floor before clamping, so the clamp is a horizontal circle of
            // limitRadius around the centre.
            Vector3 spawn = MountainSkillCommon.ClampInside(
                new Vector3(target3d.x, floorY, target3d.z),
                new Vector3(center.x, floorY, center.z), limitRadius);
            // The last fastRemaining clouds are fast. With count 6 and fastRemaining 1, only i = 5
            // is fast; with fastRemaining 0, i >= 6 never holds and none are.
            bool fast = i >= (count - fastRemaining);
            MistCloudState.Cloud cloud = new MistCloudState.Cloud
            {
                Id = MistSkillCommon.NextId(),
                Pos = spawn,
                Radius = radius,
                Fast = fast
            };
            // Both lists hold the same Cloud object, and the spawned list is what Retire later
            // receives for this batch.
            spawned.Add(cloud);
            owner.Clouds.Add(cloud);
            MistSkillCommon.Evt(nview, cloud.Id, 20, spawn, radius);
            owner.StartCoroutine(CloudRoutine(owner, boss, nview, cloud, target, floorY, arenaCheckRadius,
                arena, fast ? speed * fastMult : speed, boundShrink, contactHeight,
                tickPct, tickInterval));

            if (i == 0) MistSkillCommon.Taunt(boss, "rift_taunt_creeping_spores");
            yield return new WaitForSeconds(launchGap);
            if (!MistSkillCommon.CanRun(boss, stopAtHpPercent)) yield break;
        }
    }

    /// <summary>
    /// Computes the same scaled count as RunOnce without spawning anything; RunOnce can still
    /// launch fewer clouds if it stops early or finds no participants.
    /// </summary>
    internal static int CloudTotal(Character boss, Dictionary<string, object> p, float arenaCheckRadius)
    {
        ArenaLifecycleComponent arena = MountainSkillCommon.FindArena(boss.transform.position);
        int baseCount = Mathf.Max(1, RiftJson.GetInt(p, "cloudCount", 3));
        return baseCount * ArenaPlayerCount.Get(boss, arena, arenaCheckRadius);
    }

    internal static void Retire(BossPhaseController owner, Character boss, List<MistCloudState.Cloud> batch)
    {
        // With a null boss the events are sent with a null view, and each cloud is still marked
        // dead.
        ZNetView nview = boss != null ? boss.GetComponent<ZNetView>() : null;
        foreach (MistCloudState.Cloud cloud in batch)
        {
            cloud.Dead = true;
            if (owner != null) owner.Clouds.Remove(cloud.Id);
            MistSkillCommon.Evt(nview, cloud.Id, 22, cloud.Pos, 0f);
        }
        // Clearing the batch makes a second Retire call on the same list do nothing.
        batch.Clear();
    }

    internal static IEnumerator CloudRoutine(BossPhaseController owner, Character boss, ZNetView nview,
        MistCloudState.Cloud cloud, Player target, float floorY, float checkRadius, ArenaLifecycleComponent arena,
        float speed, float boundShrink, float contactHeight, double tickPercent, float tickInterval)
    {
        // Hit times are kept per player id inside this cloud only, so a player standing in two
        // clouds is throttled separately by each.
        var lastTick = new Dictionary<long, float>();
        float announceTimer = 0f;
        while (!cloud.Dead)
        {
            // Losing ownership or the boss ends the routine without setting Dead, so the cloud
            // stays in owner.Clouds until it is retired.
            if (boss == null || boss.IsDead() || !nview.IsOwner()) yield break;
            if (!cloud.Bound)
            {
                // A lost target is replaced with the nearest arena player; with none left,
                // NearestPlayer gives null and the cloud stays where it is.
                if (target == null || target.IsDead()) target = NearestPlayer(MistSkillCommon.ArenaPlayers(boss, arena, checkRadius), cloud.Pos);
                if (target != null)
                {
                    Vector3 targetPos = new Vector3(target.transform.position.x, floorY, target.transform.position.z);
                    // MoveTowards never overshoots, so the cloud settles on the target's floor
                    // position instead of oscillating.
                    cloud.Pos = Vector3.MoveTowards(cloud.Pos, targetPos, speed * Time.deltaTime);
                }
                // Only slow clouds can claim a light. Binding stops movement and position
                // announcements, and shrinks the radius once: the default 25 percent turns a
                // radius of 3 into 2.25.
                if (!cloud.Fast && owner.Lights.TryClaim(cloud.Pos, Time.time, out int lightId))
                {
                    owner.Lights.Remove(lightId);
                    MistSkillCommon.Evt(nview, lightId, 2, Vector3.zero, 0f);
                    cloud.Bound = true;
                    cloud.Radius *= 1f - boundShrink / 100f;
                    MistSkillCommon.Evt(nview, cloud.Id, 24, cloud.Pos, cloud.Radius);
                }
            }

            // 원판 모양 피해 판정: 수평거리 <= 반경, 플레이어 Y가 구름 기준으로부터
            // contactHeight 이상 떨어져 있으면 같은 수평위치여도 피해를 주지 않는다.
            foreach (Player player in Player.GetAllPlayers())
            {
                if (player == null || player.IsDead()) continue;
                Vector3 playerPos = player.transform.position;
                if (SwampSkillCommon.Horizontal(playerPos, cloud.Pos) > cloud.Radius) continue;
                if (Mathf.Abs(playerPos.y - floorY) > contactHeight) continue;

                long playerId = player.GetPlayerID();
                // With tickInterval 1 and a hit at t = 3.0, the same player is next hit no earlier
                // than t = 4.0 while they stay inside.
                if (lastTick.TryGetValue(playerId, out float lastTime) && Time.time - lastTime < tickInterval) continue;
                lastTick[playerId] = Time.time;
                SwampSkillCommon.Hit(boss, nview, player, tickPercent);
            }

            if (!cloud.Bound)
            {
                // Unbound clouds report their moving position about every 0.2 seconds rather than
                // every frame.
                announceTimer += Time.deltaTime;
                if (announceTimer >= 0.2f)
                {
                    announceTimer = 0f;
                    MistSkillCommon.Evt(nview, cloud.Id, 21, cloud.Pos, 0f);
                }
            }
            yield return null;
        }
    }

    /// <summary>
    /// Distance is horizontal only; the first closest candidate wins ties, and an empty list gives
    /// null.
    /// </summary>
    private static Player NearestPlayer(List<Player> candidates, Vector3 from)
    {
        Player best = null;
        float bestDist = float.MaxValue;
        foreach (Player c in candidates)
        {
            float d = SwampSkillCommon.Horizontal(c.transform.position, from);
            if (d < bestDist) { bestDist = d; best = c; }
        }
        return best;
    }

    private static void Shuffle(List<Player> list)
    {
        // This is a Fisher–Yates shuffle; Unity's integer Random.Range excludes its upper bound,
        // so j falls in 0..i.
        for (int i = list.Count - 1; i > 0; i--)
        {
            int j = UnityEngine.Random.Range(0, i + 1);
            Player tmp = list[i]; list[i] = list[j]; list[j] = tmp;
        }
    }
}
