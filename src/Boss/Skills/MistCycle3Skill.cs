/*
 * Runs the boss's third mist phase and provides the shared pattern loop that the fourth phase also
 * drives. Run opens an invulnerability bonus window and, on the upper level, resumes the ascent.
 * It then starts a milestone summon watcher at 30% HP and hands control to RunLoop. Its finally
 * block releases the window and demo gate and, on the upper level, stops the lanterns and shuts
 * the ascent down unless a handover is underway. RunLoop repeats sweep, optional pincer, ring
 * wave, toxic mist, optional interrupt and periodic scream patterns, each tracked by the bonus
 * window and followed by a rest. CanRun is rechecked after most steps, so the loop ends as soon as
 * the boss may no longer act.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Rift.Arena;
using Rift.Config;
using UnityEngine;

namespace Rift.Boss.Skills
{
    internal static class MistCycle3Skill
    {
        internal static IEnumerator Run(BossPhaseController owner, Character boss, Dictionary<string, object> p)
        {
            // The level parameter defaults to "floor", so any value other than "upper" runs the
            // floor variant, which skips the ascent resume, deck unification and deck stone.
            bool upper = RiftJson.GetStr(p, "level", "floor") == "upper";
            MistAscentState st = owner.Ascent;
            ZNetView nview = boss != null ? boss.GetComponent<ZNetView>() : null;
            float arenaCheckRadius = (float)RiftJson.GetNum(p, "arenaCheckRadius", 80.0);
            double stopAtHp = RiftJson.GetNum(p, "stopAtHpPercent", 0.0);
            // Begin runs before the try, and the finally's Release for phase 3 pairs with it
            // however the coroutine ends, including being stopped at a yield.
            InvulnBonusWindow.Begin(owner, boss, 3, owner.PhaseHp("mist_cycle_3"), stopAtHp, p);
            if (upper)
            {
                MistAscentSkill.Resume(owner, boss, owner.PhaseParams("mist_ascent"), arenaCheckRadius);
                // The flag is set only after Resume and only on the upper level, and the finally
                // clears it under the same condition.
                st.Cycle3Running = true;
            }
            try
            {
                // The watcher is started on the owner as a separate coroutine, so it runs
                // alongside the loop rather than blocking it; the single threshold 0.30 fires one
                // mid-phase summon.
                owner.StartCoroutine(MistMilestoneSummon.Watch(boss, p, arenaCheckRadius, stopAtHp, new double[] { 0.30 },
                    "3페이즈 중간"));
                // Eggs left from an earlier phase are removed before any pattern runs.
                BroodSacSkill.ClearLeftoverEggs(boss);
                // Unify is awaited first, so the deck stone is only ensured after unification has
                // finished.
                if (upper) yield return MistDeckSkill.Unify(owner, boss, arenaCheckRadius, stopAtHp);
                if (upper) MistDeckStone.Ensure(owner, boss);
                // The callback ends the demo gate with no delay once the first full pass of the
                // loop completes.
                yield return RunLoop(owner, boss, p, "rift_taunt_phase3_start", 0.4, 3,
                    () => MistDemoGate.End(boss, 0f));
            }
            finally
            {
                InvulnBonusWindow.Release(boss, 3, stopAtHp);
                MistDemoGate.Release(boss);
                if (upper)
                {
                    st.Cycle3Running = false;
                    MistLanternSkill.Stop(owner, boss,
                        MistAscentState.IsHandover(boss, stopAtHp));
                    // During a handover the ascent state is left running so the next phase can
                    // pick it up, as MistCycle4Skill does with Resume; otherwise any non-idle
                    // ascent is shut down here.
                    if (st.State != AscentState.Idle &&
                        !MistAscentState.IsHandover(boss, stopAtHp))
                        st.Shutdown(nview, boss, false);
                }
            }
        }

        // 공용 루프 — 사이클마다 패턴을 순서대로 돌린다
        internal static IEnumerator RunLoop(BossPhaseController owner, Character boss, Dictionary<string, object> p,
            string tauntKey, double paramsHp, int phaseNumber, Action onFirstLoopDone = null, bool useRoles = false)
        {
            // A negative configured rest is clamped to zero so each Rest call still receives a
            // valid duration.
            float restSeconds = Mathf.Max(0f, (float)RiftJson.GetNum(p, "restSeconds", 8.0));
            float arenaCheckRadius = (float)RiftJson.GetNum(p, "arenaCheckRadius", 80.0);
            double stopAtHp = RiftJson.GetNum(p, "stopAtHpPercent", 0.0);
            // Exits before reading any pattern parameters if the boss already cannot act.
            if (!MistSkillCommon.CanRun(boss, stopAtHp)) yield break;

            Dictionary<string, object> sweepParams = owner.PhaseParams("mist_sweep", paramsHp);
            Dictionary<string, object> ringsParams = owner.PhaseParams("mist_sweep_rings", paramsHp);
            Dictionary<string, object> toxicParams = owner.PhaseParams("mist_toxic3", paramsHp);
            Dictionary<string, object> screamParams = owner.PhaseParams("mist_scream", paramsHp);
            if (phaseNumber == 3 || phaseNumber == 4)
            {
                // 안개 치유 축소 — 기본값 3페이즈 50%, 4페이즈 25%
                double healMult = phaseNumber == 4
                    ? RiftJson.GetNum(p, "purpleHealMultPhase4", 0.25)
                    : RiftJson.GetNum(p, "purpleHealMultPhase3", 0.5);
                // ScaledPurpleHeal returns copies, so the owner's parameter dictionaries are not
                // modified; with default values phase 3 heals 0.02 × 0.5 = 0.01 percent per
                // second.
                sweepParams = ScaledPurpleHeal(sweepParams, healMult);
                ringsParams = ScaledPurpleHeal(ringsParams, healMult);
            }
            Dictionary<string, object> pincerParams = owner.PhaseParams("mist_pincer", paramsHp);
            Dictionary<string, object> interruptParams = owner.PhaseParams("mist_interrupt", paramsHp);
            // Role patterns need both the caller's flag and a non-empty pincer parameter set.
            bool roles = useRoles && pincerParams.Count > 0;
            // A value of 0 turns the scream off, and a summon interval of 0 turns cycle summons
            // off; negative values are clamped to 0.
            int screamEvery = Mathf.Max(0, RiftJson.GetInt(screamParams, "screamEveryCycles", 1));
            int summonEvery = Mathf.Max(0, RiftJson.GetInt(p, "cycleSummonEveryCycles", 2));
            int cycles = 0;
            bool taunted = false;
            bool cleared = false;

            // The closure reads cycles when the scream calls it, not when it is created; with
            // summonEvery 2 it summons on the opening scream (cycles 0) and on later screams when
            // cycles is 2, 4 and so on. Phase 4 gets null and never summons here.
            Action summonAtLights = summonEvery > 0 && phaseNumber != 4
                ? () => { if (cycles % summonEvery == 0) MistAmbushSkill.SummonCycleSeekers(boss, p, arenaCheckRadius); }
                : (Action)null;

            // The watcher ticks while the arena is empty and is reset as soon as players are found
            // again.
            MistSkillCommon.NoPlayerWatch noPlayers = new MistSkillCommon.NoPlayerWatch();
            if (roles) MistBlockWatch.Begin(owner, boss, stopAtHp);
            try
            {
                while (true)
                {
                    if (!MistSkillCommon.CanRun(boss, stopAtHp)) yield break;
                    // The arena and its player list are looked up again each pass, so players who
                    // leave or join between cycles are seen.
                    ArenaLifecycleComponent cycleArena = MountainSkillCommon.FindArena(boss.transform.position);
                    List<Player> players = MistSkillCommon.ArenaPlayers(boss, cycleArena, arenaCheckRadius);
                    // An empty arena polls every half second without advancing cycles or running
                    // any pattern.
                    if (players.Count == 0)
                    {
                        noPlayers.Tick(phaseNumber, boss, cycleArena, arenaCheckRadius);
                        yield return new WaitForSeconds(0.5f);
                        continue;
                    }
                    noPlayers.Reset();

                    // The taunt is played once per RunLoop call, on the first pass that finds
                    // players.
                    if (!taunted)
                    {
                        taunted = true;
                        MistSkillCommon.Taunt(boss, tauntKey);
                    }
                    // Only on the first pass with players, minions are trimmed to one per player,
                    // and the opening scream runs if screams are enabled.
                    if (!cleared)
                    {
                        cleared = true;
                        ClearMinions(boss, cycleArena, players.Count);
                        if (screamEvery > 0)
                        {
                            yield return MistSkillCommon.WaitRaid(owner, boss, stopAtHp);
                            yield return InvulnBonusWindow.Track(boss, MistScreamSkill.RunOnce(owner, boss, screamParams, arenaCheckRadius, stopAtHp, summonAtLights, roles));
                            // The opening scream reports pattern index -1, apart from the 0, 2, 4
                            // and 6 used by the patterns inside the cycle.
                            MistPatternDrain.OnPatternDone(owner, boss, phaseNumber, -1);
                            if (!MistSkillCommon.CanRun(boss, stopAtHp)) yield break;
                            yield return InvulnBonusWindow.Rest(boss, restSeconds, stopAtHp);
                            if (!MistSkillCommon.CanRun(boss, stopAtHp)) yield break;
                        }
                    }
                    yield return MistSkillCommon.WaitRaid(owner, boss, stopAtHp);
                    // In phase 4, progress steps 0 to 7 are sent before and after each pattern, so
                    // clients see a fill of up to 8 steps per cycle.
                    if (phaseNumber == 4) MistCycleProgress.Send(owner, boss, 0, 4);
                    yield return InvulnBonusWindow.Track(boss, MistSweepSkill.RunOnce(owner, boss, sweepParams, arenaCheckRadius, stopAtHp, cycles));
                    MistPatternDrain.OnPatternDone(owner, boss, phaseNumber, 0);
                    if (!MistSkillCommon.CanRun(boss, stopAtHp)) yield break;
                    if (phaseNumber == 4) MistCycleProgress.Send(owner, boss, 1, 4);
                    yield return InvulnBonusWindow.Rest(boss, restSeconds, stopAtHp);
                    if (!MistSkillCommon.CanRun(boss, stopAtHp)) yield break;
                    if (roles)
                    {
                        yield return MistSkillCommon.WaitRaid(owner, boss, stopAtHp);
                        yield return InvulnBonusWindow.Track(boss, MistPincerSkill.RunOnce(owner, boss, pincerParams, arenaCheckRadius, stopAtHp));
                        if (!MistSkillCommon.CanRun(boss, stopAtHp)) yield break;
                        yield return InvulnBonusWindow.Rest(boss, restSeconds, stopAtHp);
                        if (!MistSkillCommon.CanRun(boss, stopAtHp)) yield break;
                    }
                    yield return MistSkillCommon.WaitRaid(owner, boss, stopAtHp);
                    if (phaseNumber == 4) MistCycleProgress.Send(owner, boss, 2, 4);
                    yield return InvulnBonusWindow.Track(boss, MistRingWaveSkill.RunOnce(owner, boss, ringsParams, arenaCheckRadius, stopAtHp, cycles, roles));
                    MistPatternDrain.OnPatternDone(owner, boss, phaseNumber, 2);
                    if (!MistSkillCommon.CanRun(boss, stopAtHp)) yield break;
                    if (phaseNumber == 4) MistCycleProgress.Send(owner, boss, 3, 4);
                    yield return InvulnBonusWindow.Rest(boss, restSeconds, stopAtHp);
                    if (!MistSkillCommon.CanRun(boss, stopAtHp)) yield break;
                    yield return MistSkillCommon.WaitRaid(owner, boss, stopAtHp);
                    if (phaseNumber == 4) MistCycleProgress.Send(owner, boss, 4, 4);
                    yield return InvulnBonusWindow.Track(boss, ToxicMistSkill.RunOnce(owner, boss, toxicParams, arenaCheckRadius, stopAtHp));
                    MistPatternDrain.OnPatternDone(owner, boss, phaseNumber, 4);
                    if (!MistSkillCommon.CanRun(boss, stopAtHp)) yield break;
                    if (phaseNumber == 4) MistCycleProgress.Send(owner, boss, 5, 4);
                    yield return InvulnBonusWindow.Rest(boss, restSeconds, stopAtHp);
                    if (!MistSkillCommon.CanRun(boss, stopAtHp)) yield break;
                    if (roles && interruptParams.Count > 0)
                    {
                        yield return MistSkillCommon.WaitRaid(owner, boss, stopAtHp);
                        yield return InvulnBonusWindow.Track(boss, MistInterruptSkill.RunOnce(owner, boss, interruptParams, arenaCheckRadius, stopAtHp));
                        if (!MistSkillCommon.CanRun(boss, stopAtHp)) yield break;
                        yield return InvulnBonusWindow.Rest(boss, restSeconds, stopAtHp);
                        if (!MistSkillCommon.CanRun(boss, stopAtHp)) yield break;
                    }
                    // cycles is incremented after the core patterns, so the modulo checks below
                    // see a 1-based count; with screamEvery 2 the cycle-end scream runs after
                    // cycles 2, 4, 6.
                    cycles++;
                    // This seeker summon stands in for the scream's own summon, so it runs only
                    // when screams are off and the phase is not 4.
                    if (phaseNumber != 4 && summonEvery > 0 && screamEvery <= 0 && cycles % summonEvery == 0)
                    {
                        // 사이클 비명이 꺼져 있으면 N사이클마다 추적자를 다시 보낸다
                        yield return MistSkillCommon.WaitRaid(owner, boss, stopAtHp);
                        MistAmbushSkill.SummonCycleSeekers(boss, p, arenaCheckRadius);
                        yield return InvulnBonusWindow.Rest(boss, restSeconds, stopAtHp);
                        if (!MistSkillCommon.CanRun(boss, stopAtHp)) yield break;
                    }
                    if (screamEvery > 0 && cycles % screamEvery == 0)
                    {
                        yield return MistSkillCommon.WaitRaid(owner, boss, stopAtHp);
                        if (phaseNumber == 4) MistCycleProgress.Send(owner, boss, 6, 4);
                        yield return InvulnBonusWindow.Track(boss, MistScreamSkill.RunOnce(owner, boss, screamParams, arenaCheckRadius, stopAtHp, summonAtLights, roles));
                        MistPatternDrain.OnPatternDone(owner, boss, phaseNumber, 6);
                        if (!MistSkillCommon.CanRun(boss, stopAtHp)) yield break;
                        if (phaseNumber == 4) MistCycleProgress.Send(owner, boss, 7, 4);
                        yield return InvulnBonusWindow.Rest(boss, restSeconds, stopAtHp);
                    }
                    // Phase 4 ends each cycle by launching an egg wave, which skips itself while
                    // earlier eggs are alive.
                    if (phaseNumber == 4) MistCycleEggSkill.Launch(owner, boss, p, arenaCheckRadius, stopAtHp);
                    // The callback is copied and cleared before it is called, so it runs exactly
                    // once even though the loop repeats.
                    if (onFirstLoopDone != null) { Action done = onFirstLoopDone; onFirstLoopDone = null; done(); }
                }
            }
            finally
            {
                // Stopping the block watch under the same roles condition as its Begin keeps the
                // two paired on every exit path.
                if (roles) MistBlockWatch.Stop();
                MistSkillCommon.LogCoordinatorEnd(phaseNumber, boss, stopAtHp);
            }
        }

        /// <summary>
        /// Copies the source before writing the heal rate, so the caller's dictionary is left
        /// unchanged; a negative multiplier becomes 0, which turns off the purple heal.
        /// </summary>
        private static Dictionary<string, object> ScaledPurpleHeal(Dictionary<string, object> src, double mult)
        {
            Dictionary<string, object> o = new Dictionary<string, object>(src);
            o["purpleHealBossPercentPerSecond"] =
                RiftJson.GetNum(src, "purpleHealBossPercentPerSecond", 0.02) * Math.Max(0.0, mult);
            return o;
        }

        // 플레이어 수만큼 보스에 가까운 소환수만 남기고 나머지를 제거한다
        internal static void TrimMinionsToPlayers(Character boss, ArenaLifecycleComponent arena, float arenaCheckRadius)
        {
            // With no players in the arena keep is 0, and ClearMinions then returns without
            // removing anything.
            int keep = MistSkillCommon.ArenaPlayers(boss, arena, arenaCheckRadius).Count;
            ClearMinions(boss, arena, keep);
        }

        internal static void ClearAllMinions(Character boss, ArenaLifecycleComponent arena)
        {
            // all=true both bypasses the zero-keep early return and includes minions marked
            // MistKeepMinion, so every matching minion is destroyed.
            ClearMinions(boss, arena, 0, true);
        }

        private static void ClearMinions(Character boss, ArenaLifecycleComponent arena, int keep, bool all = false)
        {
            // A non-positive keep without all is a no-op rather than a full clear.
            if (keep <= 0 && !all) return;
            Vector3 arenaCenter = arena != null ? arena.transform.position : boss.transform.position;
            // Minions up to 2 units past the arena floor edge still count; without an arena a
            // 25-unit radius around the boss is used.
            float floorRadius = arena != null ? arena.FloorRadius + 2f : 25f;
            List<Character> extra = new List<Character>();
            foreach (Character c in Character.GetAllCharacters())
            {
                // Players, tamed creatures, dead characters and the boss itself are never removed.
                if (c == null || c == boss || c.IsPlayer() || c.IsTamed() || c.IsDead()) continue;
                if (!all && c.GetComponent<MistKeepMinion>() != null) continue;
                if (SwampSkillCommon.Horizontal(c.transform.position, arenaCenter) > floorRadius) continue;
                extra.Add(c);
            }
            // Nothing is destroyed when the count is already within keep.
            if (extra.Count <= keep) return;
            Vector3 bossPos = boss.transform.position;
            // Sorting by squared distance puts the nearest minions first; with 5 minions and keep
            // 2, indexes 2 to 4, the three farthest, are destroyed over the network.
            extra.Sort((a, b) => (a.transform.position - bossPos).sqrMagnitude.CompareTo(
                                  (b.transform.position - bossPos).sqrMagnitude));
            for (int i = keep; i < extra.Count; i++)
                ArenaLifecycleComponent.DestroyNet(extra[i].GetComponent<ZNetView>());
        }
    }
}
