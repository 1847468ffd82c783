/*
 * Runs phase two as a sequence of volcano and nova skills. On the first run for a boss, tracked by
 * a ZDO flag, it opens with a single-cycle nova that knocks back arena players the moment the wave
 * starts; later runs skip it. Each step gets a copy of its phase parameters with the health stop
 * and wait time added. The sequence stops if the boss dies, ownership is lost or health falls to
 * stopAtHpPercent. RunNovaOnce starts the nova coroutine, watches the hazard state's active phase
 * skill to see when it starts and ends, and reduces the boss's incoming damage in the meantime.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Rift.Arena;
using Rift.Config;
using Rift.Util;
using Rift.Wave;
using UnityEngine;

namespace Rift.Boss.Skills
{
    // plains_phase2(시퀀스): sequence 순서대로 스킬을 한 번씩 실행한다(기본: 꺼진 화산 → 물결 → 꺼진 화산).
    // 첫 진입에만 진입 물결과 넉백을 낸다. 체력이 stopAtHpPercent 이하가 되면 즉시 이탈.
    internal static class PlainsPhase2Skill
    {
        internal const string Id = "plains_phase2";
        private const string EntryDoneKey = "Rift_Phase2EntryDone";   // 두 번째 실행부터는 진입 물결/넉백 생략

        internal static IEnumerator Run(BossPhaseController owner, Character boss, Dictionary<string, object> p)
        {
            List<string> sequence = new List<string>();
            // Non-string and empty entries are dropped. A missing array, or one with no valid
            // entries, falls back to the default sequence.
            foreach (object o in RiftJson.GetArr(p, "sequence"))
            {
                string s = o as string;
                if (!string.IsNullOrEmpty(s)) sequence.Add(s);
            }
            if (sequence.Count == 0)
            {
                // 기본 시퀀스
                sequence.Add("rage_volcano");
                sequence.Add("rage_nova");
                sequence.Add("rage_volcano");
            }
            double stopAtHpPercent = RiftJson.GetNum(p, "stopAtHpPercent", 0d);
            // 물결 중 보스가 받는 피해 배율.
            float novaMult = (float)RiftJson.GetNum(p, "novaDamageReduceMult", 0.7);
            double phaseWait = RiftJson.GetNum(p, "phaseWaitSeconds", 40d);
            if (boss == null || boss.IsDead()) yield break;
            ZNetView nview = boss.GetComponent<ZNetView>();
            if (nview == null || !nview.IsOwner()) yield break;

            ZDO zdo = nview.GetZDO();
            // The flag is set before the entry wave runs, so a wave that gets interrupted is not
            // replayed on the next run.
            if (zdo != null && zdo.GetInt(EntryDoneKey, 0) == 0)
            {
                // 첫 진입에만: 진입 물결(넉백 포함).
                zdo.Set(EntryDoneKey, 1);
                yield return EntryWave(owner, boss, nview, p, novaMult, (float)phaseWait);
                if (boss == null || boss.IsDead() || nview == null
                    || !nview.IsValid() || !nview.IsOwner())
                    yield break;
            }

            // 시퀀스 시작 문구.
            int startIndex = RiftYagluthTexts.IndexOf("rift_yag_seq_start");
            // A negative index means the text key is missing, and no start event is sent.
            if (startIndex >= 0)
                PlainsSkillCommon.Evt(nview, startIndex, 99, Vector3.zero, 0f);

            foreach (string skillId in sequence)
            {
                if (boss == null || boss.IsDead() || nview == null
                    || !nview.IsValid() || !nview.IsOwner()) yield break;
                if (boss.GetHealthPercentage() <= stopAtHpPercent) yield break;

                // Copied so the added keys stay in this step's own dictionary.
                Dictionary<string, object> sub = new Dictionary<string, object>(owner.PhaseParams(skillId));
                sub["stopAtHpPercent"] = stopAtHpPercent;
                sub["phaseWaitSeconds"] = phaseWait;
                sub["pairWindowSeconds"] = 0d;
                if (skillId == "rage_volcano")
                    yield return RageVolcanoSkill.Run(owner, boss, sub);
                else if (skillId == "rage_nova")
                    yield return RunNovaOnce(owner, boss, nview, sub, novaMult, (float)phaseWait);
                else
                    Plugin.Log.LogWarning("[Rift] plains_phase2: 지원하지 않는 시퀀스 항목 건너뜀: " + skillId);
            }
        }

        // 진입 물결: 단일 사이클 rage_nova, 물결이 시작되는 순간 아레나 전원을 넉백한다.
        private static IEnumerator EntryWave(BossPhaseController owner, Character boss,
            ZNetView nview, Dictionary<string, object> p, float novaMult, float phaseWait)
        {
            Dictionary<string, object> sub = new Dictionary<string, object>(owner.PhaseParams("rage_nova"));
            sub["stopAtHpPercent"] = 0d;
            sub["phaseWaitSeconds"] = (double)phaseWait;
            sub["pairWindowSeconds"] = 0d;
            sub["singleCycle"] = true;
            // A zero or negative distance turns the knockback into a no-op in KnockEveryone.
            float distance = (float)RiftJson.GetNum(p, "phase2EntryKnockback", 10d);
            PlainsHint.Send(nview, boss.transform.position, "rift_phase2_entry_hint", -1f);
            yield return RunNovaOnce(owner, boss, nview, sub, novaMult, phaseWait,
                () => KnockEveryone(boss, distance));
        }

        // 넉백: 아레나 안 플레이어 전원을 보스 위치 기준으로 밀어낸다.
        private static void KnockEveryone(Character boss, float distance)
        {
            if (boss == null || distance <= 0f) return;
            ArenaLifecycleComponent arena = MountainSkillCommon.FindArena(boss.transform.position);
            Vector3 center = boss.transform.position;
            foreach (Player pl in MistSkillCommon.ArenaPlayers(boss, arena, 100f))
                WaveKnockback.Send(pl, center, distance);
        }

        // 물결 1회 실행: rage_nova가 페이즈 슬롯을 잡았다 놓을 때까지 기다린다. 처음 잡는 순간
        // onWaveStart를 1회 호출한다. 실행 중 보스 피해 감소를 걸고, 보스 이탈이나 제한 시간 초과 시 중단.
        private static IEnumerator RunNovaOnce(BossPhaseController owner, Character boss, ZNetView nview,
            Dictionary<string, object> sub, float mult, float phaseWait, Action onWaveStart = null)
        {
            // Forces the nova to start without its usual first delay.
            sub["firstDelay"] = 0d;
            float charge = (float)RiftJson.GetNum(sub, "chargeSeconds", 5d);
            float gap = (float)RiftJson.GetNum(sub, "waveGapSeconds", 2.5);
            int waves = Mathf.Max(1, RiftJson.GetInt(sub, "waveCount", 3));
            float speed = Mathf.Max(1f, (float)RiftJson.GetNum(sub, "waveSpeed", 14d));
            float endRadius = Mathf.Max(1f, (float)RiftJson.GetNum(sub, "waveEndRadius", 34d));
            // Estimated nova length. Defaults give 5 + 3 * 2.5 + 34 / 14 + 1 ≈ 15.9 s.
            float cycle = charge + waves * gap + endRadius / speed + 1f;
            PlainsHazardState hazards = owner.Hazards;
            // The reduction is set to last phaseWait + cycle + 15 s, about 40 + 15.9 + 15 ≈ 70.9 s
            // with defaults, and finally clears it.
            RiftDamagePatch.SetReduce(nview, mult, phaseWait + cycle + 15f);
            Coroutine co = null;
            bool aborted = false;
            try
            {
                co = owner.StartCoroutine(RageNovaSkill.Run(owner, boss, sub));
                bool sawActive = false;
                float t0 = Time.time;
                while (true)
                {
                    yield return new WaitForSeconds(0.1f);
                    if (boss == null || boss.IsDead() || nview == null
                        || !nview.IsValid() || !nview.IsOwner())
                    {
                        aborted = true;
                        break;
                    }
                    // The nova counts as started once the hazard state shows rage_nova as the
                    // active phase skill, and as finished when it stops being active after that.
                    // onWaveStart fires only on the first active poll.
                    bool active = hazards.ActivePhaseSkill == "rage_nova";
                    if (active && !sawActive) onWaveStart?.Invoke();
                    if (active) sawActive = true;
                    else if (sawActive) break;
                    // Before the nova starts, the wait is capped at phaseWait + 10 s (50 s by
                    // default); after it starts, at phaseWait + cycle + 15 s. Going past either
                    // cap counts as an abort.
                    float limit = sawActive ? phaseWait + cycle + 15f : phaseWait + 10f;
                    if (Time.time - t0 > limit)
                    {
                        aborted = true;
                        break;
                    }
                }
            }
            finally
            {
                // Stopping the nova coroutine and clearing its running flag happen on every exit.
                // Only aborted runs also end the phase slot and the boss's cast.
                if (co != null && owner != null) owner.StopCoroutine(co);
                hazards.SetPhaseSkillRunning("rage_nova", false);
                if (aborted)
                {
                    hazards.EndPhase("rage_nova");
                    if (boss != null)
                        SwampSkillCommon.EndCast(boss.GetComponent<BaseAI>());
                }
                RiftDamagePatch.ClearReduce(nview);
            }
        }
    }
}
