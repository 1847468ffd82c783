/*
 * Runs the summit's tide chain: a coroutine that repeatedly spawns a rotating disc hazard over the
 * summit top until the boss can no longer run the skill or its network view becomes invalid.
 * Params derives the disc settings from the chain-sweep phase parameters, with tide overrides.
 * Each disc cycle sends network events: 24 or 25 on start, 22 when a moving disc reverses and 23
 * at the end. A finally block sends a closing event if a disc is still active when the loop exits
 * early.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Rift.Config;

namespace Rift.Boss.Skills
{
    internal static class AshTideChain
    {
        internal const int EvStart = 24;

        internal const int EvStartStatic = 25;

        internal static Dictionary<string, object> Params(Dictionary<string, object> chain, Dictionary<string, object> tide)
        {
            // Copies the chain parameters so the overrides below do not change the phase
            // dictionary.
            var dp = new Dictionary<string, object>(chain);
            dp["laneLength"] = RiftJson.GetNum(tide, "tideChainRadius", 10d);
            // Example: rotateSeconds 6 with a speed multiplier of 0.7 gives about 8.57 s per
            // rotation. The multiplier is floored at 0.1.
            dp["rotateSeconds"] = RiftJson.GetNum(chain, "rotateSeconds", 6d) / Math.Max(0.1, RiftJson.GetNum(tide, "tideChainSpeedMult", 0.7d));
            dp["blueDamageBossPercentPerSecond"] = 0d;
            dp["purpleHealBossPercentPerSecond"] = 0d;
            // The safe height takes the chain value but never exceeds 1.0.
            dp["safeHeight"] = Math.Min(RiftJson.GetNum(chain, "safeHeight", 1.2d), 1.0d);
            return dp;
        }

        internal static IEnumerator Loop(AshSummit s, Dictionary<string, object> tide, double stopAtHp)
        {
            // A non-positive tide chain radius turns the whole skill off.
            if (RiftJson.GetNum(tide, "tideChainRadius", 10d) <= 0d)
            {
                yield break;
            }
            Character boss = s.Boss;
            ZNetView nview = s.NView;
            Dictionary<string, object> p = Params(s.Owner.PhaseParams("fader_chain_sweep"), tide);
            UnityEngine.Vector3 center = s.TopCenter;
            bool still = RiftJson.GetBool(tide, "tideChainStatic", defaultValue: false);
            // Holds the id of the disc in progress, or 0 when none is active. The finally block
            // reads it to close a disc that the loop abandoned.
            int live = 0;
            try
            {
                while (MistSkillCommon.CanRun(boss, stopAtHp) && nview.IsValid())
                {
                    var disc = new MistDiscCore(boss, nview, p, 3, s.Arena, s.Top, center, MistSkillCommon.NextId(), 1f) { AirSafe = true, Static = still };
                    float t0 = UnityEngine.Time.time;
                    live = disc.Id;
                    AshSkillCommon.Evt(nview, disc.Id, still ? EvStartStatic : EvStart, center, disc.ChargeSeconds);
                    // Nothing is stepped during the charge time. Stepping begins at the disc's
                    // judge start.
                    yield return MistSweepSkill.WaitUntilTime(boss, stopAtHp, t0 + disc.JudgeStart);
                    // A moving disc reverses one rotation period after judging begins. A static
                    // disc never sends the reverse event.
                    float reverseAt = t0 + disc.JudgeStart + disc.RotateSeconds;
                    float last = UnityEngine.Time.time;
                    bool reversed = false;
                    while (UnityEngine.Time.time < t0 + disc.Total)
                    {
                        if (!MistSkillCommon.CanRun(boss, stopAtHp) || !nview.IsValid())
                        {
                            yield break;
                        }
                        float now = UnityEngine.Time.time;
                        // Step receives the elapsed time since spawn, the absolute time and the
                        // delta since the previous step.
                        disc.Step(now - t0, now, now - last);
                        last = now;
                        if (!still && !reversed && now >= reverseAt)
                        {
                            reversed = true;
                            AshSkillCommon.Evt(nview, disc.Id, 22, center);
                        }
                        yield return new UnityEngine.WaitForSeconds(0.1f);
                    }
                    disc.Flush();
                    AshSkillCommon.Evt(nview, disc.Id, 23, center);
                    // Cleared after the normal end event so the finally block does not send a
                    // second one.
                    live = 0;
                }
            }
            finally
            {
                if (live != 0)
                {
                    // The closing event for an interrupted disc passes an extra value of 1.
                    AshSkillCommon.Evt(nview, live, 23, center, 1f);
                }
            }
        }
    }
}
