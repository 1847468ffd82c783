/*
 * Runs the volcano field boss skill as one coroutine on the boss's owning peer, after an initial
 * delay and then on a repeating cycle. Each cycle waits for the shared hazard state to be free and
 * claims the "volcano_field" phase through a ticket. It then casts, lays out lava cells around the
 * boss and broadcasts that layout. After the warning time it damages players as each cell erupts
 * and burns those who stand on erupted lava at a fixed tick. Nested finally blocks release the
 * phase and clear lava on every exit path, including a break or a dead boss.
 */
using System.Collections;
using Rift.Arena;
using UnityEngine;

namespace Rift.Boss.Skills
{
    /// <summary>화산 필드: 원형 영역 용암 확산(결정론 안전 구역 + 폭발 예고) → 용암 갈라짐. 일정 주기 반복.</summary>
    internal static class VolcanoFieldSkill
    {
        internal static IEnumerator Run(BossPhaseController owner, Character boss, System.Collections.Generic.Dictionary<string, object> p)
        {
            float firstDelay = (float)Config.RiftJson.GetNum(p, "firstDelay", 15);
            float repeatInterval = (float)Config.RiftJson.GetNum(p, "repeatInterval", 40);
            float castSeconds = (float)Config.RiftJson.GetNum(p, "castSeconds", 1.5);
            float warningSeconds = (float)Config.RiftJson.GetNum(p, "warningSeconds", 4);
            float activeSeconds = (float)Config.RiftJson.GetNum(p, "activeSeconds", 12);
            float fadeSeconds = (float)Config.RiftJson.GetNum(p, "fadeSeconds", 1.5);
            // Ticks are floored at 0.2 seconds, so a zero or negative setting cannot make the burn
            // check run on every 0.1 second poll.
            float tickInterval = Mathf.Max(0.2f, (float)Config.RiftJson.GetNum(p, "tickInterval", 1.0));
            double tickPercent = Config.RiftJson.GetNum(p, "tickPercentOfMaxHealth", 0.05);
            float safeHeight = (float)Config.RiftJson.GetNum(p, "safeHeight", 0.8);
            double burstPercent = Config.RiftJson.GetNum(p, "burstPercentOfMaxHealth", 0.10);
            float maxDeferSeconds = (float)Config.RiftJson.GetNum(p, "maxDeferSeconds", 20);
            float phaseWait = (float)Config.RiftJson.GetNum(p, "phaseWaitSeconds", 40);
            float arenaCheckRadius = (float)Config.RiftJson.GetNum(p, "arenaCheckRadius", 80);
            string animTriggerName = Config.RiftJson.GetStr(p, "animTriggerName", "");
            double stopAtHpPercent = Config.RiftJson.GetNum(p, "stopAtHpPercent", 0);
            float holdSeconds = (float)Config.RiftJson.GetNum(p, "holdSeconds", 10);
            string holdMode = Config.RiftJson.GetStr(p, "holdMode", "pin");
            float holdSnapDistance = (float)Config.RiftJson.GetNum(p, "holdSnapDistance", 0.5);
            PlainsHazardState hazards = owner.Hazards;
            // A firstDelay of zero or less starts the first cycle immediately.
            if (firstDelay > 0f) yield return new WaitForSeconds(firstDelay);
            try
            {
                while (true)
                {
                    // With the default stopAtHpPercent of 0 the skill ends only when the boss
                    // dies, despawns or reaches zero health; a higher value ends it earlier.
                    if (boss == null || boss.IsDead() || boss.GetHealthPercentage() <= stopAtHpPercent) break;
                    var nview = boss.GetComponent<ZNetView>();
                    // Only the peer that owns the boss's network view drives the skill; losing
                    // ownership ends the loop, and the outer finally clears lava.
                    if (nview == null || !nview.IsOwner()) break;
                    // While another hazard holds BusyUntil this polls every 0.5 seconds, giving up
                    // after maxDeferSeconds (20 by default, so at most 40 polls). After that it
                    // goes on to AcquirePhase anyway.
                    for (float waited = 0f; Time.time < hazards.BusyUntil && waited < maxDeferSeconds; waited += 0.5f)
                    {
                        yield return new WaitForSeconds(0.5f);
                        if (boss == null || boss.IsDead()) yield break;
                    }
                    yield return SwampSkillCommon.WaitPaused(owner, boss);
                    if (boss == null || boss.IsDead()) break;
                    if (!nview.IsOwner()) break;
                    var arena = MountainSkillCommon.FindArena(boss.transform.position);
                    // With no arena near the boss the cycle retries once a second without claiming
                    // a phase.
                    if (arena == null) { yield return new WaitForSeconds(1f); continue; }

                    var ticket = new PlainsHazardState.PhaseTicket();
                    yield return hazards.AcquirePhase(boss, "volcano_field", null, phaseWait, 0f, ticket);
                    if (boss == null || boss.IsDead()) break;
                    // A ticket that was not granted within phaseWait skips straight to the next
                    // attempt, with no repeatInterval wait.
                    if (!ticket.Got) continue;
                    try
                    {
                        PlainsSkillCommon.Taunt(boss, "rift_taunt_volcano");
                        if (holdSeconds > 0f)
                        {
                            // The hold covers the cast and the warning; with defaults that is 1.5
                            // + 4 + 10 = 15.5 seconds. The hold position is kept at the arena
                            // floor height rather than the boss's own height.
                            float totalHold = castSeconds + warningSeconds + holdSeconds;
                            Vector3 holdPos = new Vector3(boss.transform.position.x, arena.transform.position.y, boss.transform.position.z);
                            owner.StartCoroutine(BossAnchor.Hold(owner, boss, holdPos, totalHold, holdMode, holdSnapDistance));
                            PlainsSkillCommon.Evt(nview, 0, PlainsBossNet.FieldEvent.FieldHold, holdPos, totalHold);
                        }
                        // The resolved trigger is written back into animTriggerName, so later
                        // cycles pass the already resolved name.
                        animTriggerName = PlainsSkillCommon.ResolveCastTrigger(boss, animTriggerName);
                        BaseAI castAi = SwampSkillCommon.BeginCast(boss, animTriggerName);
                        try
                        {
                            yield return new WaitForSeconds(castSeconds);
                        }
                        finally
                        {
                            // EndCast sits in a finally so the boss's AI is released even when the
                            // coroutine is stopped during the cast wait.
                            SwampSkillCommon.EndCast(castAi);
                        }
                        if (boss == null || boss.IsDead()) break;

                        float floorY = arena.transform.position.y;
                        float floorRadius = arena.FloorRadius;
                        Vector3 center = new Vector3(boss.transform.position.x, floorY, boss.transform.position.z);

                        // Target positions are captured once, after the cast, so the layout is
                        // built around where players stand at that moment.
                        var targets = MountainSkillCommon.Targets(boss, arenaCheckRadius, 0f);
                        var playerPositions = new System.Collections.Generic.List<Vector3>();
                        foreach (var pl in targets) playerPositions.Add(pl.transform.position);

                        var layout = VolcanoFieldLayout.Generate(p, center, arena.transform.position, floorRadius, playerPositions, warningSeconds, activeSeconds);
                        // Eruption delays and fieldEnd are measured from fieldStart, which is
                        // taken before the warning wait. For example, a largest delay of 6 seconds
                        // with activeSeconds 12 ends the field 18 seconds after this point.
                        float fieldStart = Time.time;
                        layout.StartTime = fieldStart;
                        float fieldEnd = fieldStart + layout.MaxEruptDelay() + activeSeconds;

                        // Every peer receives the center and the encoded layout, so each one can
                        // show the same cells as the host uses for damage.
                        nview.InvokeRPC(ZNetView.Everybody, "Rift_PlainsField", center, layout.Encode());
                        owner.StartCoroutine(SafeCircleSkill.Run(boss, nview, arena, hazards, p, warningSeconds));

                        yield return new WaitForSeconds(warningSeconds);
                        if (boss == null || boss.IsDead()) break;

                        PlainsSkillCommon.SendEruption(owner, nview, boss, arena, p);
                        hazards.SetLava(layout, fieldEnd);
                        PlainsSkillCommon.Evt(nview, 0, PlainsBossNet.FieldEvent.FieldLava, center, activeSeconds);

                        // Every lava cell is listed with its eruption delay and sorted ascending.
                        // A single cursor (nextBurst) can then fire each cell exactly once, in
                        // order.
                        var bursts = new System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<float, Vector2Int>>();
                        for (int r = 0; r < layout.Rings; r++)
                            for (int s = 0; s < layout.Sectors; s++)
                                if (layout.IsLavaCell(r, s))
                                    bursts.Add(new System.Collections.Generic.KeyValuePair<float, Vector2Int>(layout.EruptDelay(r, s), new Vector2Int(r, s)));
                        bursts.Sort((a, b) => a.Key.CompareTo(b.Key));
                        int nextBurst = 0;
                        float nextTick = Time.time + tickInterval;
                        bool aborted = false;
                        while (Time.time < fieldEnd)
                        {
                            yield return new WaitForSeconds(0.1f);
                            if (boss == null || boss.IsDead()) { aborted = true; break; }
                            float now = Time.time;
                            // Every cell that came due since the last 0.1 second poll fires in the
                            // same step, so cells with close delays are not delayed further.
                            while (nextBurst < bursts.Count && fieldStart + bursts[nextBurst].Key <= now)
                            {
                                BurstCell(boss, nview, arena, layout, bursts[nextBurst].Value, floorRadius, burstPercent, hazards, now);
                                nextBurst++;
                            }
                            if (now < nextTick) continue;
                            // The next tick is scheduled from the actual poll time, so with a 1
                            // second interval ticks fall on the first poll at or after each
                            // second.
                            nextTick = now + tickInterval;
                            foreach (var player in Player.GetAllPlayers())
                            {
                                if (player == null || player.IsDead()) continue;
                                // Players more than 2 m beyond the floor edge, measured
                                // horizontally, are never burned.
                                if (SwampSkillCommon.Horizontal(player.transform.position, arena.transform.position) > floorRadius + 2f) continue;
                                if (!layout.IsLavaErupted(player.transform.position, now)) continue;
                                // The surface check is given floorY and safeHeight, so only a
                                // player it accepts on the floor surface takes the tick.
                                if (!PlainsSkillCommon.OnFloorSurface(player, floorY, safeHeight)) continue;
                                PlainsSkillCommon.Burn(boss, nview, player, tickPercent, hazards);
                            }
                        }
                        // An aborted field skips the fade event; the outer finally still clears
                        // the lava.
                        if (aborted) break;
                        hazards.ClearLava();
                        PlainsSkillCommon.Evt(nview, 0, PlainsBossNet.FieldEvent.FieldLavaFade, center, fadeSeconds);
                    }
                    finally
                    {
                        hazards.EndPhase("volcano_field");
                    }
                    // The repeat interval counts from the end of the field (or from a failed
                    // cycle), not from the start of the cast.
                    yield return new WaitForSeconds(repeatInterval);
                }
            }
            finally
            {
                hazards.ClearLava();
            }
        }

        /// <summary>
        /// Hits only living players whose position maps through TryCell to exactly the erupting
        /// ring and sector. Players outside the grid, or more than 2 m past the floor edge, are
        /// skipped. Each hit player is then passed to CanBurn with the current time and zero.
        /// </summary>
        private static void BurstCell(Character boss, ZNetView nview, ArenaLifecycleComponent arena, VolcanoFieldLayout layout, Vector2Int cell, float floorRadius, double burstPercent, PlainsHazardState hazards, float now)
        {
            foreach (var player in Player.GetAllPlayers())
            {
                if (player == null || player.IsDead()) continue;
                Vector3 pos = player.transform.position;
                if (SwampSkillCommon.Horizontal(pos, arena.transform.position) > floorRadius + 2f) continue;
                if (!layout.TryCell(pos, out int r, out int s) || r != cell.x || s != cell.y) continue;
                SwampSkillCommon.Hit(boss, nview, player, burstPercent);
                hazards.CanBurn(player.GetPlayerID(), now, 0f);
            }
        }
    }
}
