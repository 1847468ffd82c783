/*
 * Runs a repeating boss skill in which rotating sectors around the boss's floor centre damage
 * players standing on the floor. Run reads its tuning from the parameter dictionary and flags the
 * skill as running on the shared hazard state. Each loop acquires a phase through that state, runs
 * one Cycle, and always ends the phase. Cycle teleports the boss and broadcasts timed events keyed
 * by a random seed, then calls Judge for two sweep legs and an optional hold. Judge recomputes the
 * sector angle through SectorStart from the same seed and the time since t0, so the damaged area
 * depends only on those two values.
 */
using System.Collections;
using System.Collections.Generic;
using Rift.Arena;
using Rift.Config;
using UnityEngine;

namespace Rift.Boss.Skills
{
    internal static class FlamePillarsSkill
    {
        internal const string Id = "flame_pillars";
        private const float TwoPi = Mathf.PI * 2f;

        /// <summary>
        /// The sector count is read through RageNovaSkill.EvenSectors, so this skill parses it the
        /// same way that skill does.
        /// </summary>
        internal static int Sectors(Dictionary<string, object> p) => RageNovaSkill.EvenSectors(p);

        /// <summary>
        /// Gives the angular speed in radians per second that covers sweepDegrees in one rotate
        /// leg. For example, 180° over 6 s gives π/6 ≈ 0.524 rad/s. The 0.1 floor keeps the divisor
        /// above zero.
        /// </summary>
        internal static float Omega(float rotateSeconds, float sweepDegrees = 180f) =>
            sweepDegrees * Mathf.Deg2Rad / Mathf.Max(0.1f, rotateSeconds);

        // 扇区上边缘是梯形波：0→T1 复位停止 → T1→T1+T2 正转 → T1+T2→T1+2T2 反转回 0 → 停止到下一个技能起点。
        internal static float Sweep(float t, float chargeSeconds, float growSeconds, float rotateSeconds)
        {
            // a is the time since judging began, after charge and grow. With charge 2.5, grow 0.8
            // and rotate 6: at t=6.3, a=3 and the result is 3; at t=12.3, a=9 and the result is
            // 12−9=3; from t=15.3 on, the result is 0. The peak value, rotateSeconds, times Omega
            // equals the full sweep.
            float a = t - (chargeSeconds + growSeconds);
            if (a <= 0f) return 0f;
            if (a < rotateSeconds) return a;
            if (a < 2f * rotateSeconds) return 2f * rotateSeconds - a;
            // After both legs the offset is back at 0, so the hold period judges against the
            // unrotated sectors.
            return 0f;
        }

        /// <summary>
        /// The result is a base angle derived from the seed plus the sweep offset in radians. With
        /// a 180° sweep the offset peaks at π when a equals rotateSeconds.
        /// </summary>
        internal static float SectorStart(int seed, float t, float chargeSeconds, float growSeconds, float rotateSeconds, float sweepDegrees = 180f) =>
            RageNovaSkill.StartAngle(seed) + Omega(rotateSeconds, sweepDegrees) * Sweep(t, chargeSeconds, growSeconds, rotateSeconds);

        /// <summary>
        /// Loops until the boss dies, falls to stopAtHpPercent, or this peer stops owning its
        /// network view. With the default stop value of 0, the loop runs until health reaches zero.
        /// </summary>
        internal static IEnumerator Run(BossPhaseController owner, Character boss, Dictionary<string, object> p)
        {
            float firstDelay = (float)RiftJson.GetNum(p, "firstDelay", 4.0);
            int sectors = Sectors(p);
            float chargeSeconds = Mathf.Max(0.1f, (float)RiftJson.GetNum(p, "chargeSeconds", 2.5));
            float growSeconds = Mathf.Max(0.1f, (float)RiftJson.GetNum(p, "growSeconds", 0.8));
            // Floored at 0.5 s, so each leg lasts at least that long even when the config is
            // smaller.
            float rotateSeconds = Mathf.Max(0.5f, (float)RiftJson.GetNum(p, "rotateSeconds", 6.0));
            float sweepDegrees = (float)RiftJson.GetNum(p, "sweepDegrees", 180.0);
            float holdSeconds = Mathf.Max(0f, (float)RiftJson.GetNum(p, "holdSeconds", 1.0));
            float laneLength = Mathf.Max(1f, (float)RiftJson.GetNum(p, "laneLength", 34.0));
            float tickInterval = Mathf.Max(0.1f, (float)RiftJson.GetNum(p, "tickInterval", 0.5));
            double tickPercent = RiftJson.GetNum(p, "tickPercentOfMaxHealth", 0.1);
            float safeHeight = (float)RiftJson.GetNum(p, "safeHeight", 1.2);
            float repeatInterval = (float)RiftJson.GetNum(p, "repeatInterval", 24.0);
            float phaseWait = (float)RiftJson.GetNum(p, "phaseWaitSeconds", 40.0);
            float turnWait = (float)RiftJson.GetNum(p, "turnWaitSeconds", 40.0);
            float pairWindowSeconds = (float)RiftJson.GetNum(p, "pairWindowSeconds", 0.0);
            string animTriggerName = RiftJson.GetStr(p, "animTriggerName", string.Empty);
            double stopAtHpPercent = RiftJson.GetNum(p, "stopAtHpPercent", 0.0);
            bool singleCycle = RiftJson.GetBool(p, "singleCycle", false);
            PlainsHazardState hazards = owner.Hazards;
            // The flag stays set across all cycles and is reset in the outer finally when the loop
            // exits.
            hazards.SetPhaseSkillRunning(Id, true);
            try
            {
                if (firstDelay > 0f) yield return new WaitForSeconds(firstDelay);
                int cycleIndex = RiftJson.GetInt(p, "cycleIndexStart", 0);
                while (true)
                {
                    if (boss == null || boss.IsDead() || boss.GetHealthPercentage() <= stopAtHpPercent) break;
                    ZNetView nview = boss.GetComponent<ZNetView>();
                    // Only the owner of the boss's network view drives this skill; losing
                    // ownership ends it.
                    if (nview == null || !nview.IsOwner()) break;

                    PlainsHazardState.PhaseTicket ticket = new PlainsHazardState.PhaseTicket();
                    // AcquirePhase is yielded with a fresh ticket and reports through ticket.Got
                    // whether the phase was granted. When it was not, continue retries at once,
                    // without waiting repeatInterval, after the top-of-loop checks.
                    yield return hazards.AcquirePhase(boss, Id, "rage_nova", phaseWait, turnWait, ticket);
                    if (boss == null || boss.IsDead()) break;
                    if (!ticket.Got) continue;
                    try
                    {
                        // Health is checked again because AcquirePhase may have waited. A break
                        // here still runs EndPhase but skips PairDone.
                        if (boss.GetHealthPercentage() <= stopAtHpPercent) break;
                        // Each cycle scales rotateSeconds by
                        // MistDiscCore.CycleRotateScale(cycleIndex) and floors the result at 0.5
                        // again.
                        yield return Cycle(owner, boss, nview, p, sectors, chargeSeconds, growSeconds, Mathf.Max(0.5f, rotateSeconds * MistDiscCore.CycleRotateScale(cycleIndex)), sweepDegrees, holdSeconds, laneLength, tickInterval, tickPercent, safeHeight, animTriggerName);
                        // Advances once per granted cycle, counting from cycleIndexStart, even
                        // when Cycle exited early.
                        cycleIndex++;
                    }
                    finally
                    {
                        // Runs on every exit from the try block, so the phase is released even
                        // when Cycle stops early or the loop breaks.
                        hazards.EndPhase(Id);
                    }
                    // Reached only after a cycle that did not break out of the loop.
                    hazards.PairDone(true, pairWindowSeconds);
                    if (singleCycle) break;
                    yield return new WaitForSeconds(repeatInterval);
                }
            }
            finally
            {
                hazards.SetPhaseSkillRunning(Id, false);
            }
        }

        /// <summary>
        /// Runs one full cast. A single seed and t0 are shared by every event and every Judge call.
        /// The cast animation is started here and ended in finally.
        /// </summary>
        private static IEnumerator Cycle(BossPhaseController owner, Character boss, ZNetView nview, Dictionary<string, object> p, int sectors, float chargeSeconds, float growSeconds, float rotateSeconds, float sweepDegrees, float holdSeconds, float laneLength, float tickInterval, double tickPercent, float safeHeight, string animTriggerName)
        {
            PlainsSkillCommon.Taunt(boss, "rift_taunt_flame_pillars");
            ArenaLifecycleComponent arena = MountainSkillCommon.FindArena(boss.transform.position);
            PlainsSkillCommon.TeleportToCenter(boss, nview, arena, p);
            float floorY = PlainsSkillCommon.FloorY(arena, boss);
            // The centre uses the boss's x/z after the teleport and the floor height of the arena.
            Vector3 center = new Vector3(boss.transform.position.x, floorY, boss.transform.position.z);
            // The seed starts at 1 and is both broadcast and used by SectorStart, so events and
            // damage refer to the same sector layout.
            int seed = UnityEngine.Random.Range(1, int.MaxValue);
            // With defaults, 2.5 + 0.8 + 2×6 + 1 = 16.3 s from t0 to the end of the hold.
            float total = chargeSeconds + growSeconds + 2f * rotateSeconds + holdSeconds;
            animTriggerName = PlainsSkillCommon.ResolveCastTrigger(boss, animTriggerName);
            BaseAI baseAI = SwampSkillCommon.BeginCast(boss, animTriggerName);
            try
            {
                // Each wait targets an absolute time after t0 through WaitUntilTime, so late
                // frames do not push later phases back.
                float t0 = Time.time;
                PlainsSkillCommon.Evt(nview, seed, 80, center, chargeSeconds);
                yield return WaitUntilTime(t0 + chargeSeconds);
                if (boss == null || boss.IsDead()) yield break;
                PlainsSkillCommon.Evt(nview, seed, 84, center, rotateSeconds);
                PlainsSkillCommon.Evt(nview, seed, 81, center, growSeconds);
                yield return WaitUntilTime(t0 + chargeSeconds + growSeconds);
                if (boss == null || boss.IsDead()) yield break;

                // Shared by both legs and the hold, so a player's tickInterval cooldown carries
                // across phase boundaries.
                Dictionary<long, float> lastHit = new Dictionary<long, float>();
                float judgeStart = chargeSeconds + growSeconds;
                for (int leg = 0; leg < 2; leg++)
                {
                    // With defaults, leg 0 ends at t0+9.3 and leg 1 at t0+15.3.
                    float legEnd = t0 + judgeStart + rotateSeconds * (leg + 1);
                    // The payload is +1 for the first leg and −1 for the second, matching the
                    // forward and return halves of Sweep.
                    PlainsSkillCommon.Evt(nview, seed, 82, center, leg == 0 ? 1f : -1f);
                    yield return Judge(boss, nview, arena, center, floorY, t0, seed, sectors, chargeSeconds, growSeconds, rotateSeconds, sweepDegrees, legEnd, laneLength, tickInterval, tickPercent, safeHeight, lastHit);
                    if (boss == null || boss.IsDead()) yield break;
                }
                // During the hold Judge runs until t0+total, while Sweep is already 0.
                if (holdSeconds > 0f)
                {
                    yield return Judge(boss, nview, arena, center, floorY, t0, seed, sectors, chargeSeconds, growSeconds, rotateSeconds, sweepDegrees, t0 + total, laneLength, tickInterval, tickPercent, safeHeight, lastHit);
                    if (boss == null || boss.IsDead()) yield break;
                }
                // This event is sent only when the boss survives the whole cast.
                PlainsSkillCommon.Evt(nview, seed, 83, center, 0f);
            }
            finally
            {
                // The cast is ended on every exit path, including the early yield breaks.
                SwampSkillCommon.EndCast(baseAI);
            }
        }

        /// <summary>
        /// If untilTime has already passed, this returns without waiting.
        /// </summary>
        private static IEnumerator WaitUntilTime(float untilTime)
        {
            float wait = untilTime - Time.time;
            if (wait > 0f) yield return new WaitForSeconds(wait);
        }

        /// <summary>
        /// Ticks until untilTime, or until the boss dies or the network view becomes invalid. Each
        /// tick hits every player who is in a red sector, inside the lane and arena, on the floor,
        /// and off cooldown.
        /// </summary>
        private static IEnumerator Judge(Character boss, ZNetView nview, ArenaLifecycleComponent arena, Vector3 center, float floorY, float t0, int seed, int sectors, float chargeSeconds, float growSeconds, float rotateSeconds, float sweepDegrees, float untilTime, float laneLength, float tickInterval, double tickPercent, float safeHeight, Dictionary<long, float> lastHit)
        {
            while (Time.time < untilTime && boss != null && !boss.IsDead() && nview != null && nview.IsValid())
            {
                float now = Time.time;
                // Recomputed every tick from elapsed time, so the sector angle moves continuously.
                float start = SectorStart(seed, now - t0, chargeSeconds, growSeconds, rotateSeconds, sweepDegrees);
                foreach (Player player in Player.GetAllPlayers())
                {
                    if (player == null || player.IsDead()) continue;
                    long id = player.GetPlayerID();
                    // Skips players hit within the last tickInterval seconds.
                    if (lastHit.TryGetValue(id, out float last) && now - last < tickInterval) continue;
                    Vector3 pos = player.transform.position;
                    // Players more than 2 units beyond the arena floor radius are ignored.
                    if (arena != null && SwampSkillCommon.Horizontal(pos, arena.transform.position) > arena.FloorRadius + 2f) continue;
                    if (SwampSkillCommon.Horizontal(pos, center) > laneLength) continue;
                    // Gives the angle in radians in the range −π..π, measured from +x toward +z,
                    // which is the angle passed to RageNovaSkill.IsRed.
                    float angle = Mathf.Atan2(pos.z - center.z, pos.x - center.x);
                    if (!RageNovaSkill.IsRed(angle, start, sectors)) continue;
                    // Players not on the floor surface, as judged with safeHeight, avoid the
                    // damage.
                    if (!PlainsSkillCommon.OnFloorSurface(player, floorY, safeHeight)) continue;
                    // The cooldown is stamped before the hit, whatever Hit does.
                    lastHit[id] = now;
                    SwampSkillCommon.Hit(boss, nview, player, tickPercent);
                }
                // The wait is clamped between 0.02 and 0.1 s. With 0.05 s left it waits 0.05 s;
                // with 2 s left it waits 0.1 s; past the end it waits 0.02 s.
                yield return new WaitForSeconds(Mathf.Min(0.1f, Mathf.Max(0.02f, untilTime - Time.time)));
            }
        }
    }
}
