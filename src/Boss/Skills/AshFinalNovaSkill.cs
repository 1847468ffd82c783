/*
 * Runs one final-nova cast as a coroutine. It quits early if the boss can't act, has no network
 * view, or no players are in the arena. Otherwise it reads the ring settings from p, starts the
 * cast animation and waits out the wind-up. It then launches one ring per gap as a separate
 * coroutine on owner, choosing the high or low wave from the pattern, and finally waits for the
 * last ring's warning before ending the cast.
 */
#nullable disable
using System.Collections;
using System.Collections.Generic;
using Rift.Arena;
using UnityEngine;

namespace Rift.Boss.Skills
{
    /// <summary>
    /// 最终喷发：高低交错、连续扩散的环形冲击波。
    /// </summary>
    internal static class AshFinalNovaSkill
    {
        internal const string Id = "fader_final_nova";

        internal static IEnumerator RunOnce(BossPhaseController owner, Character boss,
            Dictionary<string, object> p, float arenaCheckRadius, double stopAtHp, bool startHigh)
        {
            if (!MistSkillCommon.CanRun(boss, stopAtHp)) yield break;

            var nview = boss.GetComponent<ZNetView>();
            if (nview == null) yield break;

            Rift.Arena.ArenaLifecycleComponent arena = MountainSkillCommon.FindArena(boss.transform.position);
            if (MistSkillCommon.ArenaPlayers(boss, arena, arenaCheckRadius).Count == 0) yield break;

            // Settings are clamped: rings to 1..8, gap to at least 0.2 s so rings never launch
            // together, and wind-up to 0 or more.
            int rings = Mathf.Clamp(Rift.Config.RiftJson.GetInt(p, "novaRings", 4), 1, 8);
            float gap = Mathf.Max(0.2f, (float)Rift.Config.RiftJson.GetNum(p, "novaGap", 1.2));
            float castSeconds = Mathf.Max(0f, (float)Rift.Config.RiftJson.GetNum(p, "castSeconds", 1.0));
            string animTrigger = PlainsSkillCommon.ResolveCastTrigger(boss, Rift.Config.RiftJson.GetStr(p, "animTriggerName", ""));

            AshRuneRingWaveSkill.Cfg cfg = new AshRuneRingWaveSkill.Cfg(owner, p);

            Vector3 center = AshSkillCommon.ArenaCenter(arena, boss);
            // The boss position is captured once, so every ring expands from the same spot even if
            // the boss moves during the cast.
            Vector3 origin = boss.transform.position;
            float r = SwampSkillCommon.Horizontal(origin, center);
            double cfgRadius = Rift.Config.RiftJson.GetNum(p, "novaRadius", 0.0);
            float radius = AshP4Math.NovaRadius(r, AshSkillCommon.ArenaRadius(arena), 2f, (float)cfgRadius);

            List<bool> pattern = AshP4Math.NovaPattern(rings, startHigh);

            BaseAI ai = SwampSkillCommon.BeginCast(boss, animTrigger, restoreIdle: false);
            try
            {
                AshSkillCommon.TauntLong(boss, "rift_taunt_ash_horn");
                // Announces the whole cast length; with defaults this is 1.0 + 1.2 × 4 = 5.8
                // seconds.
                AshSkillCommon.Evt(nview, 0, 117, boss.transform.position, castSeconds + gap * rings);

                yield return MistSkillCommon.Wait(boss, castSeconds, stopAtHp);

                for (int i = 0; i < pattern.Count; i++)
                {
                    if (!MistSkillCommon.CanRun(boss, stopAtHp)) yield break;
                    AshSkillCommon.Evt(nview, pattern[i] ? 1 : 0, 129, origin, radius);
                    IEnumerator ring = pattern[i]
                        ? AshRuneRingWaveSkill.RunOnceUp(boss, cfg, origin, radius, isFinalNova: false)
                        : AshRuneRingWaveSkill.RunOnce(boss, cfg, origin, radius, isFinalNova: false);
                    // Each ring runs on owner, separately from this loop, so several rings can be
                    // in flight at once.
                    owner.StartCoroutine(ring);
                    yield return MistSkillCommon.Wait(boss, gap, stopAtHp);
                }

                // Keeps the cast open until the last ring's warning and charge lead have elapsed.
                yield return MistSkillCommon.Wait(boss,
                    cfg.WarningDuration + cfg.ChargeLead, stopAtHp);
            }
            finally
            {
                // Runs when the loop ends or when a yield break inside the try fires, so the cast
                // started by BeginCast is ended on those paths.
                SwampSkillCommon.EndCast(ai);
            }
        }
    }
}
