/*
 * Runs the mist boss's repeating second-cycle coroutine until CanRun fails, chaining skill
 * coroutines from other classes with MistSkillCommon waits between them. Each part is preceded by
 * WaitRaid and followed by a CanRun check, so the loop breaks at the first step where the boss can
 * no longer continue. A parallel EarlyBrood coroutine watches health. The finally block stops it,
 * logs the end and retires the live clouds in the owner's shared state.
 */
using System.Collections;
using System.Collections.Generic;
using BepInEx;
using Jotunn.Managers;
using UnityEngine;
using Rift.Arena;
using Rift.Boss;
using Rift.Config;

namespace Rift.Boss.Skills
{
    // The mist boss's second cycle: fog ambush -> brood sac -> spore part -> brood sac, with rests
    // between the parts. Seekers are summoned at the start of every cycle after the first, and a
    // one-off brood sac fires as soon as health drops to the early threshold.
    internal static class MistCycle2Skill
    {
        internal static IEnumerator Run(BossPhaseController owner, Character boss, Dictionary<string, object> p)
        {
            float restAfterAmbush = (float)RiftJson.GetNum(p, "restAfterAmbushSeconds", 30);
            float restAfterBrood = (float)RiftJson.GetNum(p, "restAfterBroodSeconds", 30);
            float afterBroodToSpores = (float)RiftJson.GetNum(p, "afterBroodToSporesSeconds", 20);
            float afterSporesToBrood = (float)RiftJson.GetNum(p, "afterSporesToBroodSeconds", 5);
            float part1Max = Mathf.Max(1f, (float)RiftJson.GetNum(p, "part1MaxSeconds", 90));
            float arenaCheckRadius = (float)RiftJson.GetNum(p, "arenaCheckRadius", 80);
            double stopAtHp = RiftJson.GetNum(p, "stopAtHpPercent", 0.40);
            if (!MistSkillCommon.CanRun(boss, stopAtHp)) yield break;

            var ambushParams = owner.PhaseParams("mist_ambush");
            var broodParams = owner.PhaseParams("brood_sac");
            var wispParams = owner.PhaseParams("wisp_veil");
            var sporeParams = owner.PhaseParams("creeping_spores");
            // One list kept across all cycles and passed to every spore part.
            var sporeClouds = new List<MistCloudState.Cloud>();
            bool firstCycle = true;
            MistSkillCommon.NoPlayerWatch noPlayers = new MistSkillCommon.NoPlayerWatch();
            // Started on the owner apart from the main loop, so it can fire during any part of the
            // cycle.
            Coroutine earlyBrood = owner.StartCoroutine(EarlyBrood(owner, boss, broodParams, arenaCheckRadius, stopAtHp,
                RiftJson.GetNum(p, "earlyBroodHpPercent", 0.52)));
            try
            {
                while (true)
                {
                    if (!MistSkillCommon.CanRun(boss, stopAtHp)) break;
                    ArenaLifecycleComponent cycleArena = MountainSkillCommon.FindArena(boss.transform.position);
                    // With no arena players, the loop idles in 0.5 s steps and feeds
                    // NoPlayerWatch. The watch is reset as soon as players are back.
                    if (MistSkillCommon.ArenaPlayers(boss, cycleArena, arenaCheckRadius).Count == 0)
                    {
                        noPlayers.Tick(2, boss, cycleArena, arenaCheckRadius);
                        yield return new WaitForSeconds(0.5f);
                        continue;
                    }
                    noPlayers.Reset();

                    yield return MistSkillCommon.WaitRaid(owner, boss, stopAtHp);
                    // RunOnce always spawns its own seekers. On the first cycle they come quietly
                    // and there is no cycle summon; on later cycles the cycle summon comes first,
                    // then the ambush's own seekers with the flash.
                    if (!firstCycle) MistAmbushSkill.SummonCycleSeekers(boss, p, arenaCheckRadius);
                    // Captured before firstCycle is cleared, so only the first ambush is quiet.
                    bool phaseStart = firstCycle;
                    firstCycle = false;
                    yield return MistAmbushSkill.RunOnce(owner, boss, ambushParams, arenaCheckRadius, stopAtHp, phaseStart);
                    if (!MistSkillCommon.CanRun(boss, stopAtHp)) break;
                    yield return MistSkillCommon.Wait(boss, restAfterAmbush, stopAtHp);
                    if (!MistSkillCommon.CanRun(boss, stopAtHp)) break;

                    yield return MistSkillCommon.WaitRaid(owner, boss, stopAtHp);
                    yield return BroodSacSkill.RunOnce(owner, boss, broodParams, arenaCheckRadius, stopAtHp);
                    if (!MistSkillCommon.CanRun(boss, stopAtHp)) break;
                    yield return MistSkillCommon.Wait(boss, afterBroodToSpores, stopAtHp);
                    if (!MistSkillCommon.CanRun(boss, stopAtHp)) break;

                    yield return MistSkillCommon.WaitRaid(owner, boss, stopAtHp);
                    yield return MistCycleSkill.RunSporePart(owner, boss, wispParams, sporeParams, arenaCheckRadius, stopAtHp,
                        part1Max, sporeClouds);
                    if (!MistSkillCommon.CanRun(boss, stopAtHp)) break;
                    yield return MistSkillCommon.Wait(boss, afterSporesToBrood, stopAtHp);
                    if (!MistSkillCommon.CanRun(boss, stopAtHp)) break;

                    yield return MistSkillCommon.WaitRaid(owner, boss, stopAtHp);
                    yield return BroodSacSkill.RunOnce(owner, boss, broodParams, arenaCheckRadius, stopAtHp);
                    if (!MistSkillCommon.CanRun(boss, stopAtHp)) break;
                    yield return MistSkillCommon.Wait(boss, restAfterBrood, stopAtHp);
                }
            }
            finally
            {
                // Runs even when the coroutine is stopped from outside. The owner may already be
                // gone, hence the null check.
                if (earlyBrood != null && owner != null) owner.StopCoroutine(earlyBrood);
                MistSkillCommon.LogCoordinatorEnd(2, boss, stopAtHp);
                // Retires every live cloud in the shared state, including ambush clouds whose
                // expiry has not yet run.
                if (owner != null) CreepingSporesSkill.Retire(owner, boss, owner.Clouds.Snapshot());
            }
        }

        // Runs one brood sac as soon as the boss's health reaches the early threshold
        private static IEnumerator EarlyBrood(BossPhaseController owner, Character boss, Dictionary<string, object> broodParams,
            float arenaCheckRadius, double stopAtHp, double earlyHpPercent)
        {
            var poll = new WaitForSeconds(0.2f);
            // Fires at most one brood sac. If CanRun fails before health reaches the threshold,
            // the routine ends without firing.
            while (MistSkillCommon.CanRun(boss, stopAtHp))
            {
                if (boss.GetHealthPercentage() <= earlyHpPercent)
                {
                    yield return BroodSacSkill.RunOnce(owner, boss, broodParams, arenaCheckRadius, stopAtHp);
                    yield break;
                }
                yield return poll;
            }
        }
    }
}
