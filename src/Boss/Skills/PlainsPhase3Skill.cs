/*
 * Loops forever over a configured list of steps, shield_share and meteor_fall, until the boss
 * dies, loses ownership or drops to the HP cutoff. A shield step waits out a cooldown since the
 * previous shield, runs inline, then holds a damage window with no other step. A meteor step runs
 * as a separate coroutine, tracked through the shared phase name. After each supported step,
 * BusyUntil on the shared hazard state is pushed forward and the loop pauses for the gap.
 */
using System.Collections;
using System.Collections.Generic;
using Rift.Config;
using UnityEngine;

namespace Rift.Boss.Skills {
    // plains_phase3 메타 스킬. sequence 를 반복하며 보호막 공유와 유성 낙하를 재생하고,
    // 보호막 뒤에는 공격할 시간을 준다.
    internal static class PlainsPhase3Skill {
        internal const string Id = "plains_phase3";

        internal static IEnumerator Run(BossPhaseController owner, Character boss,
            Dictionary<string, object> p) {
            // The ownership check is made once here and again through Running before each step.
            if (owner == null || boss == null) yield break;
            var startView = boss.GetComponent<ZNetView>();
            if (startView == null || !startView.IsOwner()) yield break;

            // An empty sequence is not given defaults; the ability simply does not run.
            List<object> sequence = RiftJson.GetArr(p, "sequence");
            if (sequence.Count == 0) {
                Plugin.Log.LogWarning("[Rift] plains_phase3: sequence가 비어 있어 건너뜀");
                yield break;
            }

            // Defaults to 35% health, unlike the other metas, which default to 0.
            double stopAt = RiftJson.GetNum(p, "stopAtHpPercent", 0.35);
            float phaseWait = (float)RiftJson.GetNum(p, "phaseWaitSeconds", 40);
            float gap = Mathf.Max(0.5f, (float)RiftJson.GetNum(p, "gapSeconds", 3));
            float shieldCooldown = Mathf.Max(0f, (float)RiftJson.GetNum(p, "shieldCooldownSeconds", 10));
            float dealWindow = Mathf.Max(0f, (float)RiftJson.GetNum(p, "dealWindowSeconds", 60));
            // Set far in the past so that the first shield does not wait for the cooldown.
            float lastShieldEnd = -1000f;

            while (true) {
                bool ran = false;
                foreach (object entry in sequence) {
                    if (!Running(boss, stopAt)) yield break;
                    string skillId = entry as string;
                    // Non-string or empty entries are skipped without counting as a run step.
                    if (string.IsNullOrEmpty(skillId)) continue;

                    // A copy, so that setting stopAtHpPercent does not touch the source
                    // parameters.
                    var sp = new Dictionary<string, object>(owner.PhaseParams(skillId));
                    sp["stopAtHpPercent"] = stopAt;

                    if (skillId == "shield_share") {
                        // 직전 보호막 뒤 쿨다운이 지날 때까지 기다린 다음, 보호막 뒤에 공격 시간을 준다.
                        while (Time.time < lastShieldEnd + shieldCooldown) {
                            if (!Running(boss, stopAt)) yield break;
                            yield return Poll;
                        }
                        yield return ShieldShareSkill.Run(owner, boss, sp);
                        lastShieldEnd = Time.time;
                        // Counted in 0.25 steps matching the Poll wait, so the default of 60 is
                        // 240 polls, or roughly 60 s.
                        for (float t = 0f; t < dealWindow; t += 0.25f) {
                            if (!Running(boss, stopAt)) yield break;
                            yield return Poll;
                        }
                    } else if (skillId == "meteor_fall") {
                        yield return RunSingleCycle(owner, boss, sp, phaseWait);
                    } else {
                        Plugin.Log.LogWarning($"[Rift] plains_phase3: 지원하지 않는 단계 {skillId}");
                        // Unsupported steps skip the gap and do not set ran.
                        continue;
                    }

                    if (!Running(boss, stopAt)) yield break;
                    ran = true;
                    // BusyUntil is only raised, never lowered. A gap of 3 makes it at least now +
                    // 4, which other steps read to defer themselves.
                    owner.Hazards.BusyUntil = Mathf.Max(owner.Hazards.BusyUntil,
                        Time.time + gap + 1f);
                    yield return new WaitForSeconds(gap);
                }
                // If a whole pass reached no supported step, the loop body never yielded, so
                // repeating it would spin forever inside one frame.
                if (!ran) {
                    Plugin.Log.LogWarning("[Rift] plains_phase3: 실행할 수 있는 단계가 없어 건너뜀");
                    yield break;
                }
            }
        }

        /// <summary>
        /// A single shared WaitForSeconds instance reused for every 0.25 s poll in this class.
        /// </summary>
        private static readonly WaitForSeconds Poll = new WaitForSeconds(0.25f);

        private static bool Running(Character boss, double stopAt) {
            if (boss == null || boss.IsDead()) return false;
            // The step stops once health is at or below the cutoff, not only strictly below it.
            if (boss.GetHealthPercentage() <= stopAt) return false;
            var view = boss.GetComponent<ZNetView>();
            return view != null && view.IsOwner();
        }

        // 유성 낙하 한 주기를 돌리고, 단계 이름이 걸렸다가 풀릴 때까지(각각 제한 시간 안에서)
        // 기다린다. 끝나면 코루틴을 멈추고 남은 단계를 정리한다.
        private static IEnumerator RunSingleCycle(BossPhaseController owner, Character boss,
            Dictionary<string, object> sp, float phaseWait) {
            PlainsHazardState hazards = owner.Hazards;
            // Started separately so that it can be stopped in finally, whatever state its own loop
            // is in.
            Coroutine cycle = owner.StartCoroutine(MeteorFallSkill.Run(owner, boss, sp));
            try {
                // 단계 이름이 걸릴 때까지 기다린다.
                for (float waited = 0f; hazards.ActivePhaseSkill != "meteor_fall"
                    && waited < phaseWait + 5f; waited += 0.25f) {
                    // This yield break still runs the finally block, stopping the meteor
                    // coroutine.
                    if (boss == null || boss.IsDead()) yield break;
                    yield return Poll;
                }
                // 단계 이름이 풀릴 때까지 기다린다.
                for (float waited = 0f; hazards.ActivePhaseSkill == "meteor_fall"
                    && waited < phaseWait; waited += 0.25f) {
                    if (boss == null || boss.IsDead()) yield break;
                    yield return Poll;
                }
            } finally {
                if (cycle != null && owner != null) owner.StopCoroutine(cycle);
                // The phase is ended only if it still carries this name, so a phase that another
                // skill took over is left alone.
                if (hazards.ActivePhaseSkill == "meteor_fall") hazards.EndPhase("meteor_fall");
            }
        }
    }
}
