/*
 * Runs a fixed cycle after waiting for any running phase to finish: a taunt, then one flame pillar
 * cycle, one rage nova cycle and one light pillar step, then an attack window opens. Sub builds
 * one-shot parameter copies so that each sub-ability runs a single cycle and leaves HP checks to
 * this loop. LightPillarStep defers while BusyUntil is in the future, then retries AcquirePhase
 * until it holds volcano_field. It shows the safe circle, sends the eruption after the warning,
 * and always releases the phase. Each new cycle first waits until LullUntil has passed.
 */
using System.Collections;
using System.Collections.Generic;
using Rift.Arena;
using Rift.Config;
using Rift.Util;
using UnityEngine;

namespace Rift.Boss.Skills {
    // plains_phase4 메타 스킬. 주기마다 대사를 치고 화염 기둥, 분노 파동, 빛기둥을 한 주기씩
    // 차례로 재생한 뒤 공격 창을 열고 주기 수를 센다.
    internal static class PlainsPhase4Skill {
        internal const string Id = "plains_phase4";

        internal static IEnumerator Run(BossPhaseController owner, Character boss,
            Dictionary<string, object> p) {
            if (owner == null || boss == null) yield break;
            var nview = boss.GetComponent<ZNetView>();
            if (nview == null || !nview.IsOwner()) yield break;

            // Passed to PhaseParams when each sub-skill's settings are built, not used as a stop
            // condition.
            double paramsHp = RiftJson.GetNum(p, "paramsHpThreshold", 0.35);
            float tauntLead = Mathf.Max(0f, (float)RiftJson.GetNum(p, "cycleTauntLeadSeconds", 2.5));
            float stepGap = Mathf.Max(0f, (float)RiftJson.GetNum(p, "stepGapSeconds", 3));
            float window = (float)RiftJson.GetNum(p, "attackWindowSeconds", 60);
            float entryWait = (float)RiftJson.GetNum(p, "entryWaitSeconds", 60);
            float phaseWait = (float)RiftJson.GetNum(p, "phaseWaitSeconds", 40);
            PlainsHazardState hazards = owner.Hazards;

            // 진행 중인 단계가 끝날 때까지(최대 entryWait) 기다린다.
            for (float waited = 0f; hazards.ActivePhaseSkill.Length > 0 && waited < entryWait; waited += 0.25f) {
                if (!Running(boss, nview)) yield break;
                yield return new WaitForSeconds(0.25f);
            }

            // Counts finished cycles; passed to flame pillars as cycleIndexStart.
            int cycle = 0;
            while (true) {
                // 직전 주기의 휴지가 남아 있으면 그 끝까지 기다린 뒤 다음 주기를 시작한다.
                while (Time.time < hazards.LullUntil) {
                    if (!Running(boss, nview)) yield break;
                    yield return new WaitForSeconds(0.25f);
                }
                if (!Running(boss, nview)) yield break;

                // 주기 구분 대사를 치고 잠시 뒤 첫 걸음으로 넘어간다.
                int tauntIndex = RiftYagluthTexts.IndexOf("rift_yag_cycle_taunt");
                if (tauntIndex >= 0) PlainsSkillCommon.Evt(nview, tauntIndex, 99, Vector3.zero, 0);
                yield return new WaitForSeconds(tauntLead);
                if (!Running(boss, nview)) yield break;

                Dictionary<string, object> fp = Sub(owner, "flame_pillars", paramsHp, phaseWait);
                // Overridden after Sub because only flame pillars takes the cycle index.
                fp["cycleIndexStart"] = cycle;
                yield return FlamePillarsSkill.Run(owner, boss, fp);
                if (!Running(boss, nview)) yield break;
                yield return new WaitForSeconds(stepGap);

                yield return RageNovaSkill.Run(owner, boss, Sub(owner, "rage_nova", paramsHp, phaseWait));
                if (!Running(boss, nview)) yield break;
                yield return new WaitForSeconds(stepGap);

                yield return LightPillarStep(owner, boss, nview,
                    Sub(owner, "volcano_field", paramsHp, phaseWait), phaseWait);
                if (!Running(boss, nview)) yield break;

                // The window opens only after all three steps finish, and the counter advances
                // only then.
                hazards.OpenWindow(window);
                cycle++;
            }
        }

        private static bool Running(Character boss, ZNetView nview) =>
            boss != null && !boss.IsDead() && nview != null && nview.IsValid() && nview.IsOwner();

        // 메타가 한 사이클만 짓도록 본체 설정에 단발 표식과 무한대기 해제를 붙인 복사본.
        internal static Dictionary<string, object> Sub(BossPhaseController owner, string skillId,
            double hpThreshold, float phaseWait) {
            // The copy keeps the stored phase parameters unchanged for later cycles.
            var sub = new Dictionary<string, object>(owner.PhaseParams(skillId, hpThreshold));
            sub["singleCycle"] = true;
            sub["firstDelay"] = 0.0;
            sub["pairWindowSeconds"] = 0.0;
            // A zero cutoff means the sub-abilities do not stop on health; only Running here ends
            // the meta.
            sub["stopAtHpPercent"] = 0.0;
            // Stored as a double to match the other numeric overrides.
            sub["phaseWaitSeconds"] = (double)phaseWait;
            return sub;
        }

        // 빛기둥 걸음: volcano_field 단계를 얻을 때까지 기다린 뒤 안전원을 켜고, 예고 시간이
        // 지나면 분출을 보내고 분출이 끝날 때까지 기다린다. 끝나면 단계를 놓는다.
        internal static IEnumerator LightPillarStep(BossPhaseController owner, Character boss,
            ZNetView nview, Dictionary<string, object> sp, float phaseWait) {
            PlainsHazardState hazards = owner.Hazards;
            // 앞선 걸음이 잡아 둔 BusyUntil 이 지날 때까지(최대 maxDefer) 미룬다.
            float maxDefer = (float)RiftJson.GetNum(sp, "maxDeferSeconds", 20);
            // Polls every 0.5 s; with maxDefer 20 it waits at most 40 polls, then goes ahead even
            // if BusyUntil is still in the future.
            for (float waited = 0f; Time.time < hazards.BusyUntil && waited < maxDefer; waited += 0.5f) {
                if (!Running(boss, nview)) yield break;
                yield return new WaitForSeconds(0.5f);
            }

            // One ticket is reused across attempts; Got tells whether the last AcquirePhase call
            // won the phase.
            var ticket = new PlainsHazardState.PhaseTicket();
            while (true) {
                // An exit here is before the try block, which is correct since no phase is held
                // yet.
                if (!Running(boss, nview)) yield break;
                yield return hazards.AcquirePhase(boss, "volcano_field", null, phaseWait,
                    0f, ticket);
                if (ticket.Got) break;
            }
            // From here on the phase is held, so finally releases volcano_field on normal end, on
            // early exit and on the coroutine being stopped.
            try {
                ArenaLifecycleComponent arena = MountainSkillCommon.FindArena(boss.transform.position);
                // A floor of 0.1 s keeps some warning even if it is configured as zero or
                // negative.
                float warn = Mathf.Max(0.1f, (float)RiftJson.GetNum(sp, "warningSeconds", 6));

                float t0 = Time.time;
                // Started without keeping a handle, so an early exit here does not stop the safe
                // circle coroutine.
                owner.StartCoroutine(SafeCircleSkill.Run(boss, nview, arena, hazards, sp, warn));
                while (Time.time < t0 + warn) {
                    if (!Running(boss, nview)) yield break;
                    yield return null;
                }

                PlainsSkillCommon.SendEruption(owner, nview, boss, arena, sp);
                // Time to hold the phase after the eruption is sent; the defaults give 2.5 + 1.5 =
                // 4 s.
                float tail = Mathf.Max(0f, (float)RiftJson.GetNum(sp, "eruptSeconds", 2.5))
                    + Mathf.Max(0f, (float)RiftJson.GetNum(sp, "eruptTailSeconds", 1.5));
                float end = Time.time + tail;
                while (Time.time < end) {
                    if (!Running(boss, nview)) yield break;
                    yield return null;
                }
            } finally {
                hazards.EndPhase("volcano_field");
            }
        }
    }
}
