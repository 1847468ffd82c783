/*
 * Runs the boss's fourth phase as one long coroutine: it sets up damage reduction, structure
 * handover, lava, rubble and a leash, then loops while the boss can act. Each pass picks one
 * action by priority: purify ritual, eclipse ritual, a holy round block or restore, a decay cycle,
 * the finale, and otherwise the next of three rotating skills followed by a rest. Purify and
 * eclipse thresholds fire once each, tracked as bit masks on the boss's networked ZDO. While a
 * holy block runs, a watcher inserts a skill each time health drops by a set step. Nested finally
 * blocks undo the phase's effects in order on exit.
 */
using Rift.Config;
using Rift.Wave;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace Rift.Boss.Skills
{
    // 4페이즈 사이클: 체력 기둥에서 정화·이클립스 의식을 실행하고,
    // 그 사이에 진혼 라운드와 3종 스킬을 번갈아 낸다.
    internal static class AshCycle4Skill
    {
        const string PurifyKey = "Rift_AshPurifyMask";

        /// <summary>
        /// Returns an empty list when the phase has no entry under id, which disables that ritual;
        /// otherwise it returns the two configured health fractions, using the given defaults for
        /// missing keys.
        /// </summary>
        static List<double> Thresholds(BossPhaseController owner, string id, string firstKey,
            double first, string secondKey, double second)
        {
            var p = owner.PhaseParams(id);
            var list = new List<double>();
            if (p.Count == 0) return list; // 항목이 없으면 의식도 없다
            list.Add(RiftJson.GetNum(p, firstKey, first));
            list.Add(RiftJson.GetNum(p, secondKey, second));
            return list;
        }

        static int Mask(Character boss, string key)
        {
            // Yields 0 when the boss, its net view or its ZDO is missing, so a ritual reads as not
            // yet done in that case.
            var nv = boss != null ? boss.GetComponent<ZNetView>() : null;
            var zdo = nv != null ? nv.GetZDO() : null;
            return zdo != null ? zdo.GetInt(key, 0) : 0;
        }

        static void Mark(Character boss, string key, int index)
        {
            var nv = boss != null ? boss.GetComponent<ZNetView>() : null;
            var zdo = nv != null ? nv.GetZDO() : null;
            // Only the ZDO owner writes, ORing in bit index; with mask 1 and index 1 the stored
            // value becomes 3.
            if (zdo != null && nv.IsOwner()) zdo.Set(key, zdo.GetInt(key, 0) | (1 << index));
        }

        static int PurifyNow(BossPhaseController owner, Character boss)
        {
            // Purify defaults to thresholds of 10% and 5% health; the result is a threshold index,
            // and any negative value is treated by callers as nothing due.
            return AshP4Math.PurifyDue(boss.GetHealthPercentage(), Mask(boss, PurifyKey),
                Thresholds(owner, "ember_purify", "purifyHpFirst", 0.1, "purifyHpSecond", 0.05));
        }

        static int EclipseNow(BossPhaseController owner, Character boss)
        {
            // Eclipse uses its own mask key and defaults of 18% and 7%, so the two rituals are
            // tracked independently.
            return AshP4Math.PurifyDue(boss.GetHealthPercentage(), Mask(boss, "Rift_AshEclipseMask"),
                Thresholds(owner, "fader_eclipse", "eclipseHpFirst", 0.18, "eclipseHpSecond", 0.07));
        }

        /// <summary>
        /// Runs at most one pending purify and then at most one pending eclipse, marking each
        /// before it runs so it cannot fire twice, and ends with a leash check; used between holy
        /// rounds and by the finale.
        /// </summary>
        static IEnumerator HolyBetween(BossPhaseController owner, Character boss, float arenaCheckRadius, double stopAtHp,
            AshBossLeash leash, AshRubbleField rubble)
        {
            int due = PurifyNow(owner, boss);
            if (due >= 0)
            {
                Mark(boss, PurifyKey, due);
                yield return AshPurifySkill.RunOnce(owner, boss, owner.PhaseParams("ember_purify"), arenaCheckRadius, stopAtHp);
            }
            // The purify may have taken the boss to the stop threshold, so the eclipse is skipped
            // when the phase can no longer run.
            if (!MistSkillCommon.CanRun(boss, stopAtHp)) yield break;
            due = EclipseNow(owner, boss);
            if (due >= 0)
            {
                Mark(boss, "Rift_AshEclipseMask", due);
                yield return AshEclipseSkill.RunOnce(owner, boss, owner.PhaseParams("fader_eclipse"), arenaCheckRadius, stopAtHp, leash, rubble);
            }
            yield return leash.Check(owner, boss, stopAtHp, false);
        }

        internal static IEnumerator Run(BossPhaseController owner, Character boss, Dictionary<string, object> p)
        {
            float arenaCheckRadius = (float)RiftJson.GetNum(p, "arenaCheckRadius", 80d);
            double stopAtHp = RiftJson.GetNum(p, "stopAtHpPercent", 0);
            var wait = new WaitForSeconds(0.5f);
            if (!MistSkillCommon.CanRun(boss, stopAtHp)) yield break;
            // Done before the first yield, right after the run check.
            AshFissureBlock.Mark(boss.GetComponent<ZNetView>());
            // 상승 항목으로 구조물 인계를 이어받는다.
            var ascentP = owner.PhaseParams(VFX.MistAscentVFX.ParamsIdFor(owner));
            // The ambient setup and valkyrie summon run even when the ascent entry is missing;
            // only the structure resume depends on it.
            AshSkillCommon.Ambient(boss, 4);
            AshValkyrieSummonSkill.Ensure(owner, boss);
            if (ascentP.Count > 0) MistAscentSkill.Resume(owner, boss, ascentP, arenaCheckRadius);
            else Plugin.Log.LogWarning("[Rift] ash_ascend_1 항목이 없어 ash_cycle_4의 구조물 인계를 건너뜁니다");
            ZNetView nv = boss.GetComponent<ZNetView>();
            try
            {
                // 4페이즈는 받는 피해가 줄어든다(기본 절반).
                float damageMult = AshP4Math.Phase4DamageMult(RiftJson.GetNum(p, "phase4DamageMult", 0.5));
                // A multiplier of 1 or more leaves incoming damage unchanged; the reduction is
                // given a 3600 second duration and is cleared in the outer finally.
                if (damageMult < 1f) RiftDamagePatch.SetReduce(nv, damageMult, 3600f);
                AshEclipseSkill.Reset(nv);
                // Collapse runs only when an ascent is in progress, and falls back to defaults
                // when its entry is absent.
                if (owner.Ascent.State != MistAscentState.None)
                {
                    if (owner.PhaseParams("ash_collapse").Count == 0)
                        Plugin.Log.LogWarning("[Rift] ash_collapse 항목이 없어 기본값으로 실행합니다");
                    yield return AshCollapseSkill.Run(owner, boss, arenaCheckRadius, stopAtHp);
                }
                // The 5 second wait follows only when the intro reports that it played.
                if (AshP4Talk.Intro(nv, boss)) yield return MistSkillCommon.Wait(boss, 5f, stopAtHp);
                InvulnBonusWindow.Begin(owner, boss, 4, owner.PhaseHp("ash_cycle_4"), stopAtHp, p);
                float restSeconds = Mathf.Max(0f, (float)RiftJson.GetNum(p, "restSeconds", 8));
                // Rest after a flurry defaults to the normal rest, and both are floored at 0.
                float restAfterFlurry = Mathf.Max(0f, (float)RiftJson.GetNum(p, "restAfterFlurrySeconds", restSeconds));
                if (owner.PhaseParams("fader_flurry").Count == 0)
                    Plugin.Log.LogWarning("[Rift] fader_flurry 항목이 없어 기본값으로 실행합니다");
                // 격노 중에는 쉬는 시간이 줄어든다.
                float berserkRestMult = Mathf.Clamp((float)RiftJson.GetNum(p, "berserkRestMultiplier", 0.6), 0.2f, 1f);
                var fury = new AshShrinkLavaSkill.Handle();
                // The shrinking lava loop starts only when its entry exists; the handle is shared
                // so the loop can be stopped and its AtMin state read to shorten rests.
                var furyRun = owner.PhaseParams("ash_shrink_lava").Count > 0
                    ? owner.StartCoroutine(AshShrinkLavaSkill.Loop(owner, boss, owner.PhaseParams("ash_shrink_lava"), arenaCheckRadius, fury)) : null;
                // 둘레 파편+균열: 4페이즈 아레나 기준으로 만든다.
                Rift.Arena.ArenaLifecycleComponent fieldArena = MountainSkillCommon.FindArena(boss.transform.position);
                AshRubbleField rubble = AshRubbleField.LoadOrCreate(boss, p,
                    AshSkillCommon.ArenaCenter(fieldArena, boss), MistLevel.BaseY(owner, fieldArena, boss));
                // Resends are at least 5 seconds apart; nextResend starting at 0 makes the first
                // loop pass send immediately.
                float resendSeconds = Mathf.Max(5f, (float)RiftJson.GetNum(p, "rubbleResendSeconds", 20));
                float nextResend = 0f;
                // 용암 발판 주기
                var lavaRun = owner.PhaseParams("fader_lava_steps").Count > 0
                    ? owner.StartCoroutine(AshLavaStepSkill.Loop(owner, boss, owner.PhaseParams("fader_lava_steps"), arenaCheckRadius, rubble)) : null;
                var leash = new AshBossLeash(p, fieldArena);
                // 진혼 라운드(ash_holy_zone): 스킬 사이에 라운드 뭉치를 끼우고, 이클립스 뒤에는 조각 복구 창을 연다.
                var holyParams = owner.PhaseParams("ash_holy_zone");
                bool holyEnabled = RiftJson.GetBool(p, "holyZoneEnabled", true) && holyParams.Count > 0;
                bool holyStarted = false;       // 라운드 뭉치를 한 번이라도 시작했는지
                int holySkillsSince = 0;        // 라운드 뭉치 뒤 스킬 수(다음 뭉치 간격)
                bool restoreArmed = false;      // 이클립스·최종결 직후 조각 복구 창을 열 수 있다
                // The first action waits firstDelaySeconds, default 4, after setup.
                float nextActionAt = Time.time + Mathf.Max(0f, (float)RiftJson.GetNum(p, "firstDelaySeconds", 4));
                bool startHigh = false;
                int step = 0;
                // 최종결: 이클립스 마스크가 있고 스킬 라운드가 3번 이상 지났을 때 실행한다.
                bool finaleEnabled = RiftJson.GetBool(p, "finaleEnabled", true);
                float finaleWindow = Mathf.Max(0f, (float)RiftJson.GetNum(p, "finaleWindowSeconds", 20));
                int finaleHealTicks = Mathf.Max(0, RiftJson.GetInt(p, "finaleHealTicks", 10));
                // Starts at 3 so the finale can run at the first free pass once any eclipse bit is
                // set, rather than after three more skills.
                int finaleRoundsSince = 3;
                double burstStep = RiftJson.GetNum(p, "holyBurstHpPercent", 0.02);
                bool bursting = false;
                bool between = false;
                IEnumerator burstRun = null;
                IEnumerator NextSkill()
                {
                    // Rotates nova, flurry, shard fall; with step 4 the kind is 1, flurry, and
                    // step becomes 5.
                    int kind = step++ % 3;
                    switch (kind)
                    {
                        case 0:
                            yield return AshFinalNovaSkill.RunOnce(owner, boss, owner.PhaseParams("fader_final_nova"), arenaCheckRadius, stopAtHp, startHigh);
                            // Alternates the nova's start mode on each nova.
                            startHigh = !startHigh;
                            break;
                        case 1: yield return AshFlurrySkill.RunOnce(owner, boss, owner.PhaseParams("fader_flurry"), arenaCheckRadius, stopAtHp, rubble); break;
                        default: yield return AshShardFallSkill.RunOnce(owner, boss, owner.PhaseParams("fader_shard_fall"), arenaCheckRadius, stopAtHp, rubble); break;
                    }
                }
                // 진혼 중 체력이 일정 폭 떨어질 때마다 스킬 하나를 끼운다.
                IEnumerator WatchBurst()
                {
                    // last only moves when a burst fires, so the drop is measured from the last
                    // burst and not from the previous poll.
                    double last = boss.GetHealthPercentage();
                    while (MistSkillCommon.CanRun(boss, stopAtHp))
                    {
                        yield return wait;
                        double now = boss.GetHealthPercentage();
                        // Skipped while a pillar ritual runs between rounds or a raid is active,
                        // so inserted skills never overlap those.
                        if (!between && !owner.RaidActive && AshP4Math.HolyBurstDue(last, now, burstStep))
                        {
                            last = now;
                            Plugin.Log.LogInfo(string.Format("[Rift] 정화 중 공격: 체력 {0:0.#}%", now * 100d));
                            bursting = true;
                            yield return InvulnBonusWindow.Track(boss, NextSkill());
                            bursting = false;
                        }
                    }
                }
                IEnumerator Burst()
                {
                    // Waits while a burst skill is still running and its sub-run has not finished,
                    // so rituals and burst skills do not overlap.
                    while (bursting && !BossPhaseController.SubRunDone(burstRun))
                        yield return null; // 끼어든 스킬이 끝날 때까지 기둥 의식을 미룬다
                    // between blocks new bursts for the duration of the ritual.
                    between = true;
                    yield return HolyBetween(owner, boss, arenaCheckRadius, stopAtHp, leash, rubble);
                    between = false;
                }
                try
                {
                    while (MistSkillCommon.CanRun(boss, stopAtHp))
                    {
                        // Rubble is resent periodically regardless of which action follows.
                        if (rubble != null && Time.time >= nextResend)
                        {
                            nextResend = Time.time + resendSeconds;
                            rubble.SendAll();
                        }
                        // 정화(10%, 5%)·이클립스(18%, 7%)는 문턱 아래로 내려간 첫 틈에 잡는다.
                        int due = PurifyNow(owner, boss);
                        // Ritual checks come first on each pass and ignore nextActionAt, so a
                        // threshold crossing preempts rests and rotating skills.
                        if (due >= 0)
                        {
                            Mark(boss, PurifyKey, due);
                            yield return AshPurifySkill.RunOnce(owner, boss, owner.PhaseParams("ember_purify"), arenaCheckRadius, stopAtHp);
                            // Leaves at least 2 seconds before the next timed action without
                            // shortening a longer pending rest.
                            nextActionAt = Mathf.Max(nextActionAt, Time.time + 2f);
                            continue;
                        }
                        due = EclipseNow(owner, boss);
                        if (due >= 0)
                        {
                            Mark(boss, "Rift_AshEclipseMask", due);
                            yield return AshEclipseSkill.RunOnce(owner, boss, owner.PhaseParams("fader_eclipse"), arenaCheckRadius, stopAtHp, leash, rubble);
                            // Opens the restore window that the holy check below consumes.
                            restoreArmed = true;
                            nextActionAt = Mathf.Max(nextActionAt, Time.time + 2f);
                            continue;
                        }
                        // Short-circuit order means PrepareRestore is only called once the window
                        // is open and the rest has elapsed.
                        bool restore = holyEnabled && restoreArmed && Time.time >= nextActionAt && AshHolyZoneSkill.PrepareRestore(boss, holyParams);
                        // The armed window lasts a single pass after the rest ends; if no restore
                        // was prepared then, it is dropped.
                        if (Time.time >= nextActionAt) restoreArmed = false;
                        // A restore forces a holy block; otherwise a block is due from rounds
                        // done, roundCount (default 6), whether blocks have started and skills
                        // since the last block (default 3).
                        bool holyDue = restore || (holyEnabled && Time.time >= nextActionAt &&
                            AshP4Math.HolyBlockDue(AshHolyZoneSkill.RoundsDone(boss),
                                RiftJson.GetInt(holyParams, "roundCount", 6), holyStarted, holySkillsSince,
                                RiftJson.GetInt(holyParams, "holyResumeAfterSkills", 3)));
                        if (holyDue)
                        {
                            holyStarted = true;
                            holySkillsSince = 0;
                            // The leash check runs before the watcher starts, so the boss is
                            // repositioned before health drops are measured.
                            yield return leash.Check(owner, boss, stopAtHp, false);
                            // The watcher runs as a sub-run alongside the holy rounds, and Burst
                            // is passed in for the rounds to call between them.
                            burstRun = owner.StartSubRun(WatchBurst());
                            yield return AshHolyZoneSkill.RunOnce(owner, boss, holyParams, arenaCheckRadius, stopAtHp,
                                Burst, restore);
                            // A burst skill still in progress is allowed to finish before the
                            // watcher is stopped.
                            while (bursting && !BossPhaseController.SubRunDone(burstRun))
                                yield return null;
                            owner.StopSubRun(burstRun);
                            bursting = false;
                            nextActionAt = Mathf.Max(nextActionAt, Time.time + 2f);
                            continue;
                        }
                        // With all rounds finished, a decay cycle replaces new blocks once at
                        // least max(1, holyResumeAfterSkills) rotating skills have run.
                        if (holyEnabled && Time.time >= nextActionAt &&
                            holySkillsSince >= Mathf.Max(1, RiftJson.GetInt(holyParams, "holyResumeAfterSkills", 3)) &&
                            AshHolyZoneSkill.AllRoundsDone(boss, holyParams))
                        {
                            holySkillsSince = 0;
                            yield return AshHolyZoneSkill.DecayCycle(owner, boss, holyParams, arenaCheckRadius, stopAtHp);
                            continue;
                        }
                        if (Time.time >= nextActionAt)
                        {
                            // Requires at least one eclipse bit, so the finale never precedes the
                            // first eclipse, and at least three passes since the last finale.
                            if (finaleEnabled && finaleRoundsSince >= 3 && AshCycle4Skill.Mask(boss, "Rift_AshEclipseMask") != 0)
                            {
                                finaleRoundsSince = 0;
                                yield return AshP4Finale.Run(owner, boss, arenaCheckRadius, stopAtHp, finaleWindow, finaleHealTicks,
                                    () => HolyBetween(owner, boss, arenaCheckRadius, stopAtHp, leash, rubble));
                                restoreArmed = true;
                                // No rest after the finale: the next pass can act at once, and the
                                // restore window is open for it.
                                nextActionAt = Time.time;
                                continue;
                            }
                            finaleRoundsSince++;
                            holySkillsSince++;
                            // Read before NextSkill increments step, so it names the skill about
                            // to run.
                            int nextKind = step % 3;
                            yield return InvulnBonusWindow.Track(boss, NextSkill());
                            float rest = nextKind == 1 ? restAfterFlurry : restSeconds;
                            // With the default 8 second rest and multiplier 0.6 while the lava is
                            // at its minimum, the rest is 4.8 seconds; the multiplier is clamped
                            // to 0.2 to 1.
                            nextActionAt = Time.time + (fury.AtMin ? rest * berserkRestMult : rest);
                            continue;
                        }
                        // Idle passes still enforce the leash, polling every 0.5 seconds.
                        yield return leash.Check(owner, boss, stopAtHp, false);
                        yield return wait;
                    }
                }
                finally
                {
                    // Runs on normal exit and when the coroutine is stopped, ending the fury loop
                    // and burst watcher with the phase.
                    fury.Stop = true;
                    if (owner != null) owner.StopSubRun(burstRun);
                    // The rubble field is cleared only on death, leaving it in place when the
                    // phase ends another way.
                    if (rubble != null && boss != null && boss.IsDead()) rubble.Clear();
                    if (furyRun != null && owner != null) owner.StopCoroutine(furyRun);
                    if (lavaRun != null && owner != null) owner.StopCoroutine(lavaRun);
                    // Lava steps are cleared on death or by the valid net view owner.
                    if (boss != null && (boss.IsDead() || (nv != null && nv.IsValid() && nv.IsOwner()))) AshLavaStepSkill.Clear(nv);
                }
            }
            finally
            {
                // The outer finally also covers exits during collapse or the intro, so the bonus
                // window and damage reduction are always released.
                InvulnBonusWindow.Release(boss, 4, stopAtHp);
                if (nv != null && nv.IsValid() && nv.IsOwner()) RiftDamagePatch.ClearReduce(nv);
                // The ascent is shut down unless the state reports a handover, in which case it is
                // left running.
                if (owner != null && owner.Ascent.State != MistAscentState.None && !MistAscentState.IsHandover(boss, stopAtHp))
                {
                    ZNetView bossView = boss != null ? boss.GetComponent<ZNetView>() : null;
                    owner.Ascent.Guard.Unpin(owner, boss);
                    owner.Ascent.Shutdown(bossView, boss, false);
                }
            }
        }
    }
}
