/*
 * Runs one ring-wave cast for the mist boss as a coroutine. It reads tuning values from the
 * skill's parameter dictionary and builds a rotating disc. It then schedules a series of rings
 * that alternate between two kinds, starting with a random kind. After a charge wait and a grow
 * wait, a fixed-step loop advances the disc and every ring until the disc's total time elapses.
 * StepRings moves each ring through warned, fired and done states, emitting one network event per
 * transition and resolving players as the ring's radius expands. A finally block ends the cast
 * animation and emits closing events for any ring or disc left unfinished.
 */
using System.Collections;
using System.Collections.Generic;
using Rift.Arena;
using Rift.Config;
using UnityEngine;

namespace Rift.Boss.Skills
{
    internal static class MistRingWaveSkill
    {
        /// <summary>
        /// Longest wait between loop ticks, in seconds.
        /// </summary>
        private const float Step = 0.05f;

        /// <summary>
        /// Per-ring state. Times are measured from the cast start. Id stays 0 until the ring is
        /// warned.
        /// </summary>
        private sealed class Ring
        {
            internal int Id;
            internal bool Up;
            internal bool Warned;
            internal bool Fired;
            internal bool Done;
            internal float WarnT;
            internal float FireT;
            /// <summary>
            /// Ids already passed to ResolveReachedPlayers for this ring; each ring keeps its own
            /// set.
            /// </summary>
            internal readonly HashSet<long> Resolved = new HashSet<long>();
        }

        internal static IEnumerator RunOnce(BossPhaseController owner, Character boss, Dictionary<string, object> p, float arenaCheckRadius, double stopAtHpPercent, int cycleIndex = 0)
        {
            if (!MistSkillCommon.CanRun(boss, stopAtHpPercent)) yield break;
            ZNetView nview = boss.GetComponent<ZNetView>();
            if (nview == null) yield break;

            int pulseCount = Mathf.Max(1, RiftJson.GetInt(p, "pulseCount", 6));
            float pulseInterval = Mathf.Max(0.5f, (float)RiftJson.GetNum(p, "pulseInterval", 3.5));
            float gather = Mathf.Max(0f, (float)RiftJson.GetNum(p, "chargeLeadSeconds", 0.3));
            float warning = Mathf.Max(0.1f, (float)RiftJson.GetNum(p, "warningDuration", 2.8));
            float waveSpeed = Mathf.Max(1f, (float)RiftJson.GetNum(p, "waveSpeed", 28));
            float endRadius = Mathf.Max(1f, (float)RiftJson.GetNum(p, "waveEndRadius", 28));
            float knockback = (float)RiftJson.GetNum(p, "knockbackDistance", 5);
            float grace = Mathf.Max(0f, (float)RiftJson.GetNum(p, "ringGraceSeconds", 2));
            var tiers = WaveDamage.ParseTiers(p, RiftJson.GetNum(p, "damagePercentOfMaxHealth", 0.15), owner.Tier);
            string anim = RiftJson.GetStr(p, "animTriggerName", "");
            MistSkillCommon.Taunt(boss, "rift_taunt_rings");
            Vector3 bp = boss.transform.position;
            ArenaLifecycleComponent arena = MountainSkillCommon.FindArena(bp);
            MistCycle3Skill.TrimMinionsToPlayers(boss, arena, arenaCheckRadius);
            float floorY = PlainsSkillCommon.FloorY(arena, boss);
            Vector3 center = new Vector3(bp.x, floorY, bp.z);
            MistDiscCore disc = new MistDiscCore(boss, nview, p, 2.5, arena, floorY, center, MistSkillCommon.NextId(),
                MistDiscCore.CycleRotateScale(cycleIndex));
            // The disc must last until the last ring finishes. With the defaults (6 pulses, 3.5 s
            // apart), the last ring warns 17.5 s after the first. Swell is 0.3 + 2.8 + 28/28 + 2 =
            // 6.1 s. HoldSeconds is therefore raised to at least 23.6 − 2 × RotateSeconds.
            float waveTime = (pulseCount - 1) * pulseInterval;
            float swell = gather + warning + endRadius / waveSpeed + grace;
            disc.HoldSeconds = Mathf.Max(disc.HoldSeconds, waveTime + swell - 2f * disc.RotateSeconds);
            bool first = Random.value < 0.5f;
            var rings = new List<Ring>();
            for (int i = 0; i < pulseCount; i++)
            {
                float judge = disc.JudgeStart + i * pulseInterval;
                // == binds tighter than ^, so Up is first XOR (i is odd). If first is true, rings
                // 0, 2 and 4 are Up and rings 1, 3 and 5 are not. Ring i warns at JudgeStart + i ×
                // pulseInterval and fires gather + warning later.
                rings.Add(new Ring { Up = first ^ (i & 1) == 1, WarnT = judge, FireT = judge + gather + warning });
            }

            bool completed = false;
            anim = PlainsSkillCommon.ResolveCastTrigger(boss, anim);
            var animState = SwampSkillCommon.BeginCast(boss, anim);
            try
            {
                float castStart = Time.time;
                MistSkillCommon.Evt(nview, disc.Id, 50, center, disc.ChargeSeconds);
                // The boss state is re-checked after each wait, before the next events go out.
                yield return MistSweepSkill.WaitUntilTime(boss, stopAtHpPercent, castStart + disc.ChargeSeconds);

                if (!MistSkillCommon.CanRun(boss, stopAtHpPercent)) yield break;
                MistSkillCommon.Evt(nview, disc.Id, 54, center, disc.RotateSeconds);
                MistSkillCommon.Evt(nview, disc.Id, 51, center, disc.GrowSeconds);
                yield return MistSweepSkill.WaitUntilTime(boss, stopAtHpPercent, castStart + disc.JudgeStart);

                if (!MistSkillCommon.CanRun(boss, stopAtHpPercent)) yield break;
                float last = Time.time;
                while (Time.time < castStart + disc.Total)
                {
                    if (!MistSkillCommon.CanRun(boss, stopAtHpPercent) || !nview.IsValid()) yield break;
                    float now = Time.time;
                    float t = now - castStart;
                    disc.Step(t, now, now - last);
                    last = now;
                    StepRings(boss, nview, rings, t, center, waveSpeed, endRadius, tiers, knockback);
                    // Sleeps a full step, or less near the end, but never under 0.02 s. This keeps
                    // the last tick close to castStart + disc.Total.
                    yield return new WaitForSeconds(Mathf.Min(Step, Mathf.Max(0.02f, castStart + disc.Total - Time.time)));
                }
                disc.Flush();
                // Marks a normal finish so the finally block skips the aborted-disc event.
                completed = true;
                MistSkillCommon.Evt(nview, disc.Id, 53, center, 0f);
            }
            finally
            {
                SwampSkillCommon.EndCast(animState);
                foreach (Ring ring in rings)
                {
                    // Rings that were warned but never reached their end radius are closed with
                    // value 1, matching the abort value used for the disc below.
                    if (ring.Warned && !ring.Done) MistSkillCommon.Evt(nview, ring.Id, 72, center, 1f);
                }
                if (!completed) MistSkillCommon.Evt(nview, disc.Id, 53, center, 1f);
            }
        }

        private static void StepRings(Character boss, ZNetView nview, List<Ring> rings, float t, Vector3 center, float waveSpeed, float endRadius, List<WaveDamage.Tier> tiers, float knockbackDistance)
        {
            Vector3 bossPos = boss.transform.position;
            foreach (Ring ring in rings)
            {
                // A ring is skipped until its warn time and after it is done. Several rings can be
                // active in the same tick.
                if (ring.Done || t < ring.WarnT) continue;
                if (!ring.Warned)
                {
                    ring.Warned = true;
                    // A fresh id is allocated only at warning time, so rings never warned keep Id
                    // 0 and are ignored by the finally block.
                    ring.Id = MistSkillCommon.NextId();
                    MistSkillCommon.Evt(nview, ring.Id, 70, center, ring.Up ? 1f : 0f);
                }
                if (t < ring.FireT) continue;
                if (!ring.Fired)
                {
                    ring.Fired = true;
                    MistSkillCommon.Evt(nview, ring.Id, 71, center, waveSpeed);
                }
                // The radius grows linearly from the fire time. At the default speed of 28, it is
                // 14 after 0.5 s and reaches the default end radius of 28 after 1 s.
                float radius = waveSpeed * (t - ring.FireT);
                bool up = ring.Up;
                // The avoidance test depends on the ring kind: crouching or rolling for Up rings,
                // being airborne for the others. The hit effect plays at the head for Up rings and
                // just above the feet otherwise.
                WaveSkillCommon.ResolveReachedPlayers(boss, bossPos, Mathf.Min(radius, endRadius), endRadius, tiers, ring.Resolved,
                    player => up ? WaveSkillCommon.IsCrouchingOrRolling(player) : WaveSkillCommon.IsAirborne(player),
                    player => nview.InvokeRPC(ZNetView.Everybody, "Rift_FloorWaveHitVfx", new object[] { up ? player.GetHeadPoint() : player.transform.position + Vector3.up * 0.3f }),
                    knockbackDistance);
                // Done is set in the same tick that resolves the capped end radius, so players at
                // the outer edge are checked before the ring closes.
                if (radius >= endRadius)
                {
                    ring.Done = true;
                    MistSkillCommon.Evt(nview, ring.Id, 72, center, 0f);
                }
            }
        }
    }
}
