/*
 * Runs a meta ability that plays a configured list of sub-abilities in order. Only rage_volcano
 * and rage_nova are supported; other entries are skipped with a warning. Each step gets a copy of
 * that skill's phase parameters, overridden with the meta's HP cutoff and wait time and with a
 * zero pair window. Volcano steps run inline as nested coroutines. Nova steps run as a separate
 * coroutine, watched through the shared hazard state's active phase name, with a damage reduction
 * on the boss that is always cleared afterwards.
 */
using System.Collections;
using System.Collections.Generic;
using Rift.Config;
using Rift.Util;
using Rift.Wave;
using UnityEngine;

namespace Rift.Boss.Skills {
    // plains_phase2 메타 스킬. sequence 항목(rage_volcano / rage_nova)을 차례로 재생하고
    // 분노 파동 재생 동안 보스가 받는 피해를 줄인다.
    internal static class PlainsPhase2Skill {
        internal const string Id = "plains_phase2";

        internal static IEnumerator Run(BossPhaseController owner, Character boss,
            Dictionary<string, object> p) {
            var sequence = new List<string>();
            // Non-string and empty entries are dropped. If nothing usable remains, the default
            // volcano, nova, volcano order is used.
            foreach (object o in RiftJson.GetArr(p, "sequence")) {
                string s = o as string;
                if (s != null && s.Length > 0) sequence.Add(s);
            }
            if (sequence.Count == 0) {
                sequence.Add("rage_volcano");
                sequence.Add("rage_nova");
                sequence.Add("rage_volcano");
            }
            // With the default 0, the per-step HP check below only fails at zero health.
            double stopAtHpPercent = RiftJson.GetNum(p, "stopAtHpPercent", 0);
            float novaMult = (float)RiftJson.GetNum(p, "novaDamageReduceMult", 0.7);
            double phaseWait = RiftJson.GetNum(p, "phaseWaitSeconds", 40);

            if (boss == null || boss.IsDead()) yield break;
            var nview = boss.GetComponent<ZNetView>();
            // Bails out before the start announcement when this client does not own the boss.
            if (nview == null || !nview.IsOwner()) yield break;

            // A negative index means the text key is unknown, and the announcement is skipped.
            int startIndex = RiftYagluthTexts.IndexOf("rift_yag_seq_start");
            if (startIndex >= 0) PlainsSkillCommon.Evt(nview, startIndex, 99, Vector3.zero, 0);

            foreach (string skillId in sequence) {
                if (boss == null || boss.IsDead() || nview == null || !nview.IsValid()
                    || !nview.IsOwner()) yield break;
                if (boss.GetHealthPercentage() <= stopAtHpPercent) yield break;

                // Copying lets the overrides below change only this step and not the dictionary
                // returned by PhaseParams.
                var sub = new Dictionary<string, object>(owner.PhaseParams(skillId));
                sub["stopAtHpPercent"] = stopAtHpPercent;
                sub["phaseWaitSeconds"] = phaseWait;
                sub["pairWindowSeconds"] = 0.0;

                if (skillId == "rage_volcano")
                    yield return RageVolcanoSkill.Run(owner, boss, sub);
                else if (skillId == "rage_nova")
                    yield return RunNovaOnce(owner, boss, nview, sub, novaMult, (float)phaseWait);
                else
                    Plugin.Log.LogWarning($"[Rift] plains_phase2: 지원하지 않는 시퀀스 항목 건너뜀: {skillId}");
            }
        }

        // 분노 파동 한 번을 돌리는 동안 피해 감소를 건다. 파동 단계가 걸렸다가 풀리면 끝나고,
        // 보스가 사라지거나 제한 시간을 넘기면 중단한다. 어느 쪽이든 감소는 회수한다.
        private static IEnumerator RunNovaOnce(BossPhaseController owner, Character boss,
            ZNetView nview, Dictionary<string, object> sub, float mult, float phaseWait) {
            // Removes the sub-ability's opening delay so that the nova starts right away.
            sub["firstDelay"] = 0.0;
            float charge = (float)RiftJson.GetNum(sub, "chargeSeconds", 5);
            float gap = (float)RiftJson.GetNum(sub, "waveGapSeconds", 2.5);
            int waves = Mathf.Max(1, RiftJson.GetInt(sub, "waveCount", 3));
            float speed = Mathf.Max(1f, (float)RiftJson.GetNum(sub, "waveSpeed", 14));
            float endRadius = Mathf.Max(1f, (float)RiftJson.GetNum(sub, "waveEndRadius", 34));
            // Estimated length of one nova cycle. The defaults give 5 + 3*2.5 + 34/14 + 1 ≈ 15.9
            // s.
            float cycle = charge + waves * gap + endRadius / speed + 1f;
            PlainsHazardState hazards = owner.Hazards;
            // The reduction is set to last longer than the longest wait below (40 + 15.9 + 15 ≈
            // 70.9 s with defaults), so it does not lapse mid-cast. The finally block clears it
            // early.
            RiftDamagePatch.SetReduce(nview, mult, phaseWait + cycle + 15f);

            Coroutine co = null;
            bool aborted = false;
            try {
                // Started as its own coroutine, not nested, so that it can be stopped from the
                // finally block if this loop gives up.
                co = owner.StartCoroutine(RageNovaSkill.Run(owner, boss, sub));
                bool sawActive = false;
                float t0 = Time.time;
                while (true) {
                    yield return new WaitForSeconds(0.1f);
                    if (boss == null || boss.IsDead() || nview == null || !nview.IsValid()
                        || !nview.IsOwner()) { aborted = true; break; }

                    // Completion means the rage_nova phase name was seen and has since cleared.
                    // Watching only for "not active" would end the wait before the nova even
                    // began.
                    bool active = hazards.ActivePhaseSkill == "rage_nova";
                    if (active) sawActive = true;
                    else if (sawActive) break;
                    // Both limits count from t0. Before the phase is seen, the timeout is
                    // phaseWait + 10 (50 s by default); after that it grows to the full reduction
                    // span.
                    float limit = sawActive ? phaseWait + cycle + 15f : phaseWait + 10f;
                    if (Time.time - t0 > limit) { aborted = true; break; }
                }
            } finally {
                // Stopping is done even on normal completion, so no leftover nova coroutine keeps
                // running.
                if (co != null && owner != null) owner.StopCoroutine(co);
                // The running flag is always cleared. The phase itself is only force-ended on
                // abort, because a normal finish has already released it.
                hazards.SetPhaseSkillRunning("rage_nova", false);
                if (aborted) {
                    hazards.EndPhase("rage_nova");
                    if (boss != null) SwampSkillCommon.EndCast(boss.GetComponent<BaseAI>());
                }
                // Runs on every exit path, including the coroutine being stopped from outside.
                RiftDamagePatch.ClearReduce(nview);
            }
        }
    }
}
