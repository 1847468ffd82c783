/*
 * Runs a boss's repeating lava-field attack as a coroutine on the peer that owns the boss. After
 * an initial delay, each cycle waits for the shared hazard state to be free and claims a named
 * phase. It then roots the boss and plays a cast, generates lava cells on the arena floor and
 * broadcasts them. While the field is active, it bursts each cell once that cell's eruption delay
 * has passed and periodically burns players standing on erupted lava. Finally it clears the lava,
 * releases the phase and waits before the next cycle. The hazard state comes from owner.Hazards
 * and is shared through it; the outer finally clears lava again whenever the loop ends.
 */
using System.Collections;
using System.Collections.Generic;
using Rift.Arena;
using Rift.Config;
using UnityEngine;

namespace Rift.Boss.Skills
{
    internal static class VolcanoFieldSkill
    {
        /// <summary>
        /// Lower bound applied to tickInterval, so a configured 0.1 s still ticks at 0.2 s.
        /// </summary>
        private const float IntervalMinSeconds = 0.2f;
        /// <summary>
        /// Poll step while deferring for busy hazards; with the default maxDeferSeconds of 20 this
        /// allows at most 40 polls.
        /// </summary>
        private const float IntervalAttemptSeconds = 0.5f;
        /// <summary>
        /// Step of the active-field loop; bursts and burn ticks are resolved only at this
        /// granularity.
        /// </summary>
        private const float SafeCircleCheckSeconds = 0.1f;
        /// <summary>
        /// Extra meters beyond the floor radius within which a player still counts as on the arena
        /// floor.
        /// </summary>
        private const float HorizontalTolerance = 2f;
        private const string SkillVolcano = "volcano_field";
        private const string RpcPlainsField = "Rift_PlainsField";
        private const int EventVolcanoStart = 41;
        private const int EventVolcanoEnd = 42;
        private const int EventVolcanoHoldStart = 45;

        /// <summary>
        /// Each config value falls back to the shown default when its key is missing from p. The
        /// loop exits as soon as this peer no longer owns the boss's ZNetView, so only the owner
        /// keeps running the skill.
        /// </summary>
        internal static IEnumerator Run(BossPhaseController owner, Character boss, Dictionary<string, object> p)
        {
            var firstDelay = (float)RiftJson.GetNum(p, "firstDelay", 15.0);
            var repeatInterval = (float)RiftJson.GetNum(p, "repeatInterval", 40.0);
            var castSeconds = (float)RiftJson.GetNum(p, "castSeconds", 1.5);
            var warningSeconds = (float)RiftJson.GetNum(p, "warningSeconds", 4.0);
            var activeSeconds = (float)RiftJson.GetNum(p, "activeSeconds", 12.0);
            var fadeSeconds = (float)RiftJson.GetNum(p, "fadeSeconds", 1.5);
            var tickInterval = Mathf.Max(IntervalMinSeconds, (float)RiftJson.GetNum(p, "tickInterval", 1.0));
            var tickPercent = RiftJson.GetNum(p, "tickPercentOfMaxHealth", 0.05);
            var safeHeight = (float)RiftJson.GetNum(p, "safeHeight", 0.8);
            var burstPercent = RiftJson.GetNum(p, "burstPercentOfMaxHealth", 0.1);
            var maxDeferSeconds = (float)RiftJson.GetNum(p, "maxDeferSeconds", 20.0);
            var phaseWait = (float)RiftJson.GetNum(p, "phaseWaitSeconds", 40.0);
            var arenaCheckRadius = (float)RiftJson.GetNum(p, "arenaCheckRadius", 80.0);
            var animTriggerName = RiftJson.GetStr(p, "animTriggerName", "");
            var stopAtHpPercent = RiftJson.GetNum(p, "stopAtHpPercent", 0.0);
            var holdSeconds = (float)RiftJson.GetNum(p, "holdSeconds", 10.0);
            var holdMode = RiftJson.GetStr(p, "holdMode", "pin");
            var holdSnapDistance = (float)RiftJson.GetNum(p, "holdSnapDistance", 0.5);
            var hazards = owner.Hazards;
            if (firstDelay > 0f)
                yield return new WaitForSeconds(firstDelay);
            try
            {
                while (true)
                {
                    // Checked at the top of each cycle: a missing or dead boss, or health at or
                    // below stopAtHpPercent, ends the skill.
                    if (boss == null || boss.IsDead()
                        || boss.GetHealthPercentage() <= stopAtHpPercent)
                        break;
                    var nview = boss.GetComponent<ZNetView>();
                    if (nview == null || !nview.IsOwner())
                        break;
                    // Waits while the hazards are marked busy, but gives up after maxDeferSeconds
                    // and proceeds anyway; waited counts nominal poll steps, not measured time.
                    for (float waited = 0f;
                         Time.time < hazards.BusyUntil && waited < maxDeferSeconds;
                         waited += IntervalAttemptSeconds)
                        yield return new WaitForSeconds(IntervalAttemptSeconds);
                    if (boss == null || boss.IsDead())
                        break;
                    var arena = MountainSkillCommon.FindArena(boss.transform.position);
                    // With no arena near the boss, it retries every second without claiming a
                    // phase.
                    if (arena == null)
                    {
                        yield return new WaitForSeconds(1f);
                        continue;
                    }
                    // AcquirePhase reports through the ticket whether the phase was granted; if it
                    // was not, the cycle restarts at the top without the repeatInterval wait.
                    var ticket = new PlainsHazardState.PhaseTicket();
                    yield return hazards.AcquirePhase(boss, SkillVolcano, null, phaseWait, 0f, ticket);
                    if (boss == null || boss.IsDead())
                        break;
                    if (!ticket.Got)
                        continue;
                    try
                    {
                        PlainsSkillCommon.Taunt(boss, "rift_taunt_volcano");
                        // The boss is held at its current horizontal position, at arena floor
                        // height, for the cast, warning and hold spans combined: 1.5 + 4 + 10 =
                        // 15.5 s with defaults. The same span is sent with the hold-start event.
                        if (holdSeconds > 0f)
                        {
                            var totalHold = castSeconds + warningSeconds + holdSeconds;
                            var holdPos = new Vector3(
                                boss.transform.position.x,
                                arena.transform.position.y,
                                boss.transform.position.z);
                            owner.StartCoroutine(BossAnchor.Hold(
                                owner,
                                boss,
                                holdPos,
                                totalHold,
                                holdMode,
                                holdSnapDistance));
                            PlainsSkillCommon.Evt(
                                nview, 0, EventVolcanoHoldStart, holdPos, totalHold);
                        }
                        // The resolved trigger is written back, so later cycles pass the resolved
                        // name rather than the configured one.
                        animTriggerName = PlainsSkillCommon.ResolveCastTrigger(boss, animTriggerName);
                        var cast = SwampSkillCommon.BeginCast(boss, animTriggerName);
                        // EndCast sits in a finally so the cast state ends even if the enumerator
                        // is disposed during the wait.
                        try { yield return new WaitForSeconds(castSeconds); }
                        finally { SwampSkillCommon.EndCast(cast); }
                        // A break here leaves the outer loop; the inner finally still releases the
                        // phase.
                        if (boss == null || boss.IsDead()) break;
                        var floorY = arena.transform.position.y;
                        var floorRadius = arena.FloorRadius;
                        var center = new Vector3(
                            boss.transform.position.x, floorY, boss.transform.position.z);
                        // Player positions are sampled once, when the layout is generated, and do
                        // not follow later movement.
                        var targets = MountainSkillCommon.Targets(boss, arenaCheckRadius, 0f);
                        var playerPositions = new List<Vector3>();
                        foreach (var pl in targets)
                            playerPositions.Add(pl.transform.position);
                        var layout = VolcanoFieldLayout.Generate(
                            p,
                            center,
                            arena.transform.position,
                            floorRadius,
                            playerPositions,
                            warningSeconds,
                            activeSeconds);
                        // fieldStart is taken before the warning wait, so eruption delays and
                        // fieldEnd both count from the broadcast. With a largest eruption delay of
                        // 3 s and activeSeconds 12, the field runs until fieldStart + 15.
                        var fieldStart = Time.time;
                        layout.StartTime = fieldStart;
                        var fieldEnd = fieldStart + layout.MaxEruptDelay() + activeSeconds;
                        nview.InvokeRPC(ZNetView.Everybody, RpcPlainsField, center, layout.Encode());
                        // The safe-circle coroutine runs on its own alongside the warning and
                        // active spans.
                        owner.StartCoroutine(SafeCircleSkill.Run(
                            boss, nview, arena, hazards, p, warningSeconds));
                        yield return new WaitForSeconds(warningSeconds);
                        if (boss == null || boss.IsDead()) break;
                        PlainsSkillCommon.SendEruption(owner, nview, boss, arena, p);
                        hazards.SetLava(layout, fieldEnd);
                        PlainsSkillCommon.Evt(nview, 0, EventVolcanoStart, center, activeSeconds);
                        // Lava cells are collected with their eruption delays and sorted
                        // ascending, so a single moving index fires each burst once, in time
                        // order.
                        var bursts = new List<KeyValuePair<float, Vector2Int>>();
                        for (int r = 0; r < layout.Rings; r++)
                        for (int s = 0; s < layout.Sectors; s++)
                            if (layout.IsLavaCell(r, s))
                                bursts.Add(new KeyValuePair<float, Vector2Int>(
                                    layout.EruptDelay(r, s), new Vector2Int(r, s)));
                        bursts.Sort((a, b) => a.Key.CompareTo(b.Key));
                        var nextBurst = 0;
                        var nextTick = Time.time + tickInterval;
                        while (Time.time < fieldEnd)
                        {
                            yield return new WaitForSeconds(SafeCircleCheckSeconds);
                            if (boss == null || boss.IsDead()) break;
                            var now = Time.time;
                            // Fires every burst whose time has passed since the last check;
                            // several can fire in one step.
                            while (nextBurst < bursts.Count
                                   && fieldStart + bursts[nextBurst].Key <= now)
                            {
                                BurstCell(boss, nview, arena, layout, bursts[nextBurst].Value,
                                    floorRadius, burstPercent, hazards, now);
                                nextBurst++;
                            }
                            // Burn ticks are rescheduled from the actual check time, so with
                            // tickInterval 1 the gap is about 1.0 to 1.1 s given the 0.1 s step.
                            if (now < nextTick)
                                continue;
                            nextTick = now + tickInterval;
                            // A burn applies only to living players within the floor radius plus
                            // tolerance, on a cell that has erupted by now, and on the floor
                            // surface as judged against floorY and safeHeight.
                            foreach (var player in Player.GetAllPlayers())
                            {
                                if (player == null || player.IsDead()) continue;
                                if (SwampSkillCommon.Horizontal(
                                        player.transform.position, arena.transform.position)
                                    > floorRadius + HorizontalTolerance)
                                    continue;
                                if (!layout.IsLavaErupted(player.transform.position, now))
                                    continue;
                                if (!PlainsSkillCommon.OnFloorSurface(
                                        player, floorY, safeHeight))
                                    continue;
                                PlainsSkillCommon.Burn(
                                    boss, nview, player, tickPercent, hazards);
                            }
                        }
                        // Lava is cleared and the end event sent here only when the field ran its
                        // full time with the boss alive.
                        if (boss == null || boss.IsDead()) break;
                        hazards.ClearLava();
                        PlainsSkillCommon.Evt(nview, 0, EventVolcanoEnd, center, fadeSeconds);
                    }
                    finally { hazards.EndPhase(SkillVolcano); }
                    // The repeat wait comes after the phase is released, so the phase is not held
                    // during it.
                    yield return new WaitForSeconds(repeatInterval);
                }
            }
            finally
            {
                // Runs whenever the loop ends, so lava set by a cycle that broke early is still
                // cleared.
                hazards.ClearLava();
            }
        }

        /// <summary>
        /// Applies one cell's eruption damage to every living player on the arena floor whose
        /// position TryCell maps to exactly that ring and sector. Players outside the layout are
        /// skipped.
        /// </summary>
        private static void BurstCell(Character boss, ZNetView nview,
            ArenaLifecycleComponent arena, VolcanoFieldLayout layout,
            Vector2Int cell, float floorRadius, double burstPercent,
            PlainsHazardState hazards, float now)
        {
            foreach (var player in Player.GetAllPlayers())
            {
                if (player == null || player.IsDead()) continue;
                var pos = player.transform.position;
                if (SwampSkillCommon.Horizontal(
                        pos, arena.transform.position)
                    > floorRadius + HorizontalTolerance)
                    continue;
                if (!layout.TryCell(pos, out var sr, out var ss)
                    || sr != cell.x || ss != cell.y)
                    continue;
                SwampSkillCommon.Hit(boss, nview, player, burstPercent);
                hazards.CanBurn(player.GetPlayerID(), now, 0f);
            }
        }
    }
}
