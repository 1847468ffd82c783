/*
 * Spawns spore clouds around arena players and runs each one as its own coroutine. Each cloud
 * chases a target player along the arena floor and damages any player inside it, with a separate
 * per-player cooldown for each cloud. RunOnce reads the parameters, multiplies the cloud count by
 * the player count and places the clouds one at a time. It registers each cloud both in the
 * caller's spawned list and in owner.Clouds. A cloud that claims an entry from owner.Lights stops
 * moving and shrinks. Retire marks a batch dead, which ends each CloudRoutine loop on its next
 * frame.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Rift.Arena;
using Rift.Config;
using UnityEngine;

namespace Rift.Boss.Skills
{
    /// <summary>
    /// 「포자구름」 — 포자구름이 플레이어를 추적하며 일정 주기로 HP%
    /// 피해를 준다. 발광냉이에 닿으면 위치를 고정하고 지름을 줄인다.
    /// 구름 개수는 아레나 인원 수에 비례한다.
    /// </summary>
    internal static class CreepingSporesSkill
    {
        /// <summary>
        /// The spawned list belongs to the caller and is the same list a later Retire call clears;
        /// clouds are appended to it as they launch.
        /// </summary>
        internal static System.Collections.IEnumerator RunOnce(BossPhaseController owner, Character boss, Dictionary<string, object> p, float arenaCheckRadius, double stopAtHpPercent, List<MistCloudState.Cloud> spawned)
        {
            // The count is floored at 1 before the per-player scaling, so a value of 0 in p still
            // spawns one cloud per player.
            int cloudCount = Mathf.Max(1, RiftJson.GetInt(p, "cloudCount", 3));
            float speed = (float)RiftJson.GetNum(p, "speed", 3);
            float radius = (float)RiftJson.GetNum(p, "radius", 3);
            float spawnMin = (float)RiftJson.GetNum(p, "spawnRadiusMin", 4);
            // Raising spawnMax to at least spawnMin keeps the Random.Range bounds ordered.
            float spawnMax = Mathf.Max(spawnMin, (float)RiftJson.GetNum(p, "spawnRadiusMax", 6));
            float boundShrink = (float)RiftJson.GetNum(p, "boundShrinkPercent", 25);
            float contactHeight = (float)RiftJson.GetNum(p, "contactHeight", 2.5);
            double tickPercent = RiftJson.GetNum(p, "tickPercentOfMaxHealth", 0.04);
            // The tick interval is floored at 0.2 s, so a player inside a cloud is hit at most
            // five times per second by that cloud.
            float tickInterval = Mathf.Max(0.2f, (float)RiftJson.GetNum(p, "tickInterval", 1));
            float launchGap = (float)RiftJson.GetNum(p, "launchGap", 0.5);
            float wallMargin = (float)RiftJson.GetNum(p, "wallMargin", 1);

            if (!MistSkillCommon.CanRun(boss, stopAtHpPercent))
                yield break;

            ZNetView nview = boss.GetComponent<ZNetView>();
            ArenaLifecycleComponent arena = MountainSkillCommon.FindArena(boss.transform.position);
            List<Player> players = MistSkillCommon.ArenaPlayers(boss, arena, arenaCheckRadius);
            if (players.Count == 0)
                yield break;

            // 인원 N배 — 플레이어 수에 비례해 구름 개수를 늘린다.
            int playerN = ArenaPlayerCount.Get(boss, arena, arenaCheckRadius);
            int baseCloudCount = cloudCount;
            // For example, the default of 3 with 2 players gives 6 clouds; if playerN is 0, the
            // loop below runs zero times.
            cloudCount *= playerN;
            Plugin.Log.LogInfo(
                $"[Rift] 포자구름 개수: N={playerN}, {baseCloudCount} -> {cloudCount}");

            float floorY = PlainsSkillCommon.FloorY(arena, boss);
            Vector3 arenaCenter = arena != null ? arena.transform.position : boss.transform.position;
            // Without an arena, clouds are clamped to arenaCheckRadius around the boss instead of
            // the floor radius minus wallMargin.
            float limit = arena != null ? arena.FloorRadius - wallMargin : arenaCheckRadius;
            // Shuffling randomises which player gets the first clouds; targets then cycle with i %
            // players.Count, so 6 clouds over 3 players gives two clouds each.
            Shuffle(players);
            float baseAngle = UnityEngine.Random.Range(0f, 360f);

            for (int i = 0; i < cloudCount; i++)
            {
                Player target = players[i % players.Count];
                // 기준 각도를 무작위로 돌리고, 구름마다 각도를 나눠 겹침을 줄인다.
                float angle = baseAngle + i * (360f / cloudCount) + UnityEngine.Random.Range(-25f, 25f);
                Vector3 dir = Quaternion.AngleAxis(angle, Vector3.up) * Vector3.forward;
                Vector3 raw = target.transform.position
                    + dir * UnityEngine.Random.Range(spawnMin, spawnMax);
                // Both points are flattened to floorY, so clamping works on horizontal distance
                // from the arena centre.
                Vector3 start = MountainSkillCommon.ClampInside(
                    new Vector3(raw.x, floorY, raw.z),
                    new Vector3(arenaCenter.x, floorY, arenaCenter.z), limit);

                MistCloudState.Cloud cloud = new MistCloudState.Cloud
                {
                    Id = MistSkillCommon.NextId(), Pos = start, Radius = radius
                };
                spawned.Add(cloud);
                owner.Clouds.Add(cloud);
                MistSkillCommon.Evt(nview, cloud.Id, 20, start, radius);
                owner.StartCoroutine(CloudRoutine(owner, boss, nview, cloud, target, floorY, arenaCheckRadius,
                    arena, speed, boundShrink, contactHeight, tickPercent, tickInterval));

                // The taunt fires only with the first cloud.
                if (i == 0) MistSkillCommon.Taunt(boss, "rift_taunt_creeping_spores");
                yield return new WaitForSeconds(launchGap);
                // The check is repeated after every gap, so crossing the HP threshold stops
                // further launches, while clouds already started keep running.
                if (!MistSkillCommon.CanRun(boss, stopAtHpPercent))
                    yield break;
            }
        }

        internal static void Retire(BossPhaseController owner, Character boss, List<MistCloudState.Cloud> batch)
        {
            ZNetView nview = boss != null ? boss.GetComponent<ZNetView>() : null;
            // A null owner is tolerated; the events are still sent, and the batch is emptied
            // afterwards.
            foreach (MistCloudState.Cloud c in batch)
            {
                c.Dead = true;
                if (owner != null) owner.Clouds.Remove(c.Id);
                MistSkillCommon.Evt(nview, c.Id, 22, c.Pos, 0f);
            }
            batch.Clear();
        }

        internal static IEnumerator CloudRoutine(BossPhaseController owner, Character boss, ZNetView nview,
            MistCloudState.Cloud cloud, Player target, float floorY, float checkRadius, ArenaLifecycleComponent arena,
            float speed, float boundShrink, float contactHeight, double tickPercent, float tickInterval)
        {
            // Hit times are kept per cloud, so two overlapping clouds can each hit the same player
            // within one interval.
            Dictionary<long, float> lastHit = new Dictionary<long, float>();
            // Accumulates frame time for the 0.2 s position broadcast below.
            float pos = 0f;

            // The loop ends when Retire sets Dead, when the boss dies or is gone, or when this
            // peer no longer owns the boss's network view.
            while (!cloud.Dead && boss != null && !boss.IsDead() && nview.IsOwner())
            {
                if (!cloud.Bound)
                {
                    // 추적 — 접촉 판정은 구름의 실제 지상 높이로 한다.
                    if (target == null || target.IsDead())
                        target = NearestPlayer(MistSkillCommon.ArenaPlayers(boss, arena, checkRadius), cloud.Pos);
                    if (target != null)
                    {
                        Vector3 tp = new Vector3(target.transform.position.x, floorY, target.transform.position.z);
                        // MoveTowards never overshoots, and y stays at floorY, so the cloud glides
                        // along the floor at speed metres per second.
                        cloud.Pos = Vector3.MoveTowards(cloud.Pos, tp, speed * Time.deltaTime);
                    }

                    int lightId;
                    // On a successful claim the light is removed and the cloud becomes Bound. For
                    // example, radius 3 with a 25 percent shrink becomes 2.25, and it no longer
                    // moves or retargets.
                    if (owner.Lights.TryClaim(cloud.Pos, Time.time, out lightId))
                    {
                        owner.Lights.Remove(lightId);
                        MistSkillCommon.Evt(nview, lightId, 2, Vector3.zero, 0f);
                        cloud.Bound = true;
                        cloud.Radius *= 1f - boundShrink / 100f;
                        MistSkillCommon.Evt(nview, cloud.Id, 24, cloud.Pos, cloud.Radius);
                    }
                }

                // 윗판/경로 무관 적중 + 독립 쿨다운 + HP%.
                foreach (Player pl in Player.GetAllPlayers())
                {
                    if (pl == null || pl.IsDead()) continue;
                    Vector3 pp = pl.transform.position;
                    if (SwampSkillCommon.Horizontal(pp, cloud.Pos) > cloud.Radius
                        || Mathf.Abs(pp.y - floorY) > contactHeight) continue;
                    long id = pl.GetPlayerID();
                    float lt;
                    // With an interval of 1, a player standing still inside the cloud takes one
                    // hit per second from that cloud.
                    if (lastHit.TryGetValue(id, out lt) && Time.time - lt < tickInterval) continue;
                    lastHit[id] = Time.time;
                    SwampSkillCommon.Hit(boss, nview, pl, tickPercent);
                }

                if (!cloud.Bound)
                {
                    pos += Time.deltaTime;
                    // Position events go out only while the cloud is unbound, about every 0.2 s.
                    if (pos >= 0.2f) { pos = 0f; MistSkillCommon.Evt(nview, cloud.Id, 21, cloud.Pos, 0f); }
                }
                yield return null;
            }
        }

        /// <summary>
        /// Returns null for an empty list; on equal distances the earlier candidate wins.
        /// </summary>
        private static Player NearestPlayer(List<Player> candidates, Vector3 from)
        {
            Player best = null;
            float bestD = float.MaxValue;
            foreach (Player pl in candidates)
            {
                float d = SwampSkillCommon.Horizontal(pl.transform.position, from);
                if (d < bestD) { bestD = d; best = pl; }
            }
            return best;
        }

        /// <summary>
        /// Fisher–Yates shuffle in place: each position from the end swaps with a random index at
        /// or before it.
        /// </summary>
        private static void Shuffle(List<Player> list)
        {
            for (int i = list.Count - 1; i > 0; i--)
            {
                int j = UnityEngine.Random.Range(0, i + 1);
                Player tmp = list[i]; list[i] = list[j]; list[j] = tmp;
            }
        }
    }
}
