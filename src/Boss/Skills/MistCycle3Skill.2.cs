/*
 * Runs phase 3 as a coroutine. It reads rest, radius and stop-threshold settings, then fetches the
 * parameters for sweep, rings, toxic mist and scream through owner.PhaseParams. The loop pauses
 * while no players are in the arena and runs a one-time opening of taunt, minion trim and an
 * optional scream. It then runs each attack behind WaitRaid with a rest after it, and adds summons
 * and screams on cycle multiples. ClearMinions keeps the minions closest to the boss, and
 * TrimMinionsToPlayers exposes that trim sized to the current player count.
 */
using System.Collections;
using Rift.Arena;
using Rift.Config;
using UnityEngine;

namespace Rift.Boss.Skills
{
    // Phase 3: an endless loop of mist sweep, ring wave and toxic mist, each
    // followed by a rest. A scream opens the phase and returns every N
    // cycles; on the first cycle with players present the boss taunts and
    // surplus minions are trimmed down to one per player.
    internal static class MistCycle3Skill
    {
        internal static IEnumerator Run(BossPhaseController owner, Character boss, System.Collections.Generic.Dictionary<string, object> p)
        {
            // Negative config is clamped to zero, so a rest can shrink to nothing but never run
            // backwards.
            float restSeconds = Mathf.Max(0f, (float)RiftJson.GetNum(p, "restSeconds", 8f));
            float arenaCheckRadius = (float)RiftJson.GetNum(p, "arenaCheckRadius", 80.0); // everyone, no-player pause
            // The default of 0 is passed to every CanRun check in this coroutine; once CanRun
            // reports false, the phase ends.
            double stopAtHp = RiftJson.GetNum(p, "stopAtHpPercent", 0f);

            // This exit comes before the try block, so LogCoordinatorEnd is not called when the
            // phase cannot start at all.
            if (!MistSkillCommon.CanRun(boss, stopAtHp))
            {
                yield break;
            }

            System.Collections.Generic.Dictionary<string, object> sweepParams = owner.PhaseParams("mist_sweep");
            System.Collections.Generic.Dictionary<string, object> ringsParams = owner.PhaseParams("mist_sweep_rings");
            System.Collections.Generic.Dictionary<string, object> toxicParams = owner.PhaseParams("mist_toxic3");
            System.Collections.Generic.Dictionary<string, object> screamParams = owner.PhaseParams("mist_scream");
            // Zero, or any negative value clamped to zero, disables both the opening scream and
            // the periodic ones. The default of 1 screams after every cycle.
            int screamEvery = Mathf.Max(0, RiftJson.GetInt(screamParams, "screamEveryCycles", 1));

            // Field-minion summons every N cycles: at the scream's lights
            // moment when scream cycles are on, otherwise after the cycle.
            int summonEvery = Mathf.Max(0, RiftJson.GetInt(p, "cycleSummonEveryCycles", 2));

            int cycles = 0;
            bool taunted = false;
            bool cleared = false;

            // The delegate is null when summoning is off. It captures `cycles` by reference, so it
            // tests the count at the moment it is called. During the opening scream, cycles is 0,
            // and 0 % summonEvery is 0, so that check passes.
            System.Action summonAtLights = summonEvery > 0 ? delegate
            {
                if (cycles % summonEvery == 0)
                {
                    MistAmbushSkill.SummonCycleSeekers(boss, p, arenaCheckRadius);
                }
            } : (System.Action)null;
            // One watch lives for the whole phase so its state carries across consecutive empty
            // checks; Reset clears it once players return.
            MistSkillCommon.NoPlayerWatch noPlayers = new MistSkillCommon.NoPlayerWatch();
            try
            {
                while (true)
                {
                    if (!MistSkillCommon.CanRun(boss, stopAtHp))
                    {
                        break;
                    }

                    // Targeting boundary: players from the boss's current floor
                    Rift.Arena.ArenaLifecycleComponent cycleArena = MountainSkillCommon.FindArena(boss.transform.position);
                    // Players are recomputed every cycle from the arena found at the boss's
                    // current position, so a moved boss targets its new floor.
                    System.Collections.Generic.List<Player> players = MistSkillCommon.ArenaPlayers(boss, cycleArena, arenaCheckRadius);
                    if (players.Count == 0)
                    {
                        // A pause re-polls every 0.5 s, and continue skips the cycle without
                        // advancing `cycles`.
                        noPlayers.Tick(3, boss, cycleArena, arenaCheckRadius);
                        yield return new WaitForSeconds(0.5f);
                        continue;
                    }
                    noPlayers.Reset();

                    // Taunt fires once, then leftover minions are trimmed
                    // down to one per player present.
                    if (!taunted)
                    {
                        // The flag is set before the taunt so a later cycle never repeats it.
                        taunted = true;
                        MistSkillCommon.Taunt(boss, "rift_taunt_phase3_start");
                    }
                    if (!cleared)
                    {
                        cleared = true;
                        // The trim keeps one minion per player counted in this cycle.
                        ClearMinions(boss, cycleArena, players.Count);
                        // With scream cycles on, the phase opens with a scream.
                        if (screamEvery > 0)
                        {
                            yield return MistSkillCommon.WaitRaid(owner, boss, stopAtHp);
                            yield return MistScreamSkill.RunOnce(owner, boss, screamParams, arenaCheckRadius, stopAtHp, summonAtLights);
                            // A CanRun check follows each attack and rest, so reaching the stop
                            // threshold mid-cycle leaves before the next step starts. The break
                            // still reaches the finally block.
                            if (!MistSkillCommon.CanRun(boss, stopAtHp))
                            {
                                break;
                            }
                            yield return MistSkillCommon.Wait(boss, restSeconds, stopAtHp);
                            if (!MistSkillCommon.CanRun(boss, stopAtHp))
                            {
                                break;
                            }
                        }
                    }

                    yield return MistSkillCommon.WaitRaid(owner, boss, stopAtHp);
                    // The first cycle passes index 0 to sweep and ring wave; the index grows only
                    // when a whole cycle finishes.
                    yield return MistSweepSkill.RunOnce(owner, boss, sweepParams, arenaCheckRadius, stopAtHp, cycles);
                    if (!MistSkillCommon.CanRun(boss, stopAtHp))
                    {
                        break;
                    }
                    yield return MistSkillCommon.Wait(boss, restSeconds, stopAtHp);
                    if (!MistSkillCommon.CanRun(boss, stopAtHp))
                    {
                        break;
                    }
                    yield return MistSkillCommon.WaitRaid(owner, boss, stopAtHp);
                    yield return MistRingWaveSkill.RunOnce(owner, boss, ringsParams, arenaCheckRadius, stopAtHp, cycles);
                    if (!MistSkillCommon.CanRun(boss, stopAtHp))
                    {
                        break;
                    }
                    yield return MistSkillCommon.Wait(boss, restSeconds, stopAtHp);
                    if (!MistSkillCommon.CanRun(boss, stopAtHp))
                    {
                        break;
                    }

                    yield return MistSkillCommon.WaitRaid(owner, boss, stopAtHp);
                    yield return ToxicMistSkill.RunOnce(owner, boss, toxicParams, arenaCheckRadius, stopAtHp);
                    if (!MistSkillCommon.CanRun(boss, stopAtHp))
                    {
                        break;
                    }
                    yield return MistSkillCommon.Wait(boss, restSeconds, stopAtHp);
                    if (!MistSkillCommon.CanRun(boss, stopAtHp))
                    {
                        break;
                    }

                    // The counter advances only after all three attacks and their rests complete.
                    // Summon and scream cadences below are counted from it.
                    cycles++;
                    // This summon runs only with scream cycles off; otherwise summoning goes
                    // through summonAtLights. With summonEvery 2, summons follow cycles 2, 4, 6
                    // and so on.
                    if (summonEvery > 0 && screamEvery <= 0 && cycles % summonEvery == 0)
                    {
                        yield return MistSkillCommon.WaitRaid(owner, boss, stopAtHp);
                        MistAmbushSkill.SummonCycleSeekers(boss, p, arenaCheckRadius);
                        yield return MistSkillCommon.Wait(boss, restSeconds, stopAtHp);
                        if (!MistSkillCommon.CanRun(boss, stopAtHp))
                        {
                            break;
                        }
                    }
                    // With screamEvery 3, screams follow cycles 3, 6 and so on. The rest after the
                    // scream has no CanRun check here; the check at the top of the loop covers it.
                    if (screamEvery > 0 && cycles % screamEvery == 0)
                    {
                        yield return MistSkillCommon.WaitRaid(owner, boss, stopAtHp);
                        yield return MistScreamSkill.RunOnce(owner, boss, screamParams, arenaCheckRadius, stopAtHp, summonAtLights);
                        if (!MistSkillCommon.CanRun(boss, stopAtHp))
                        {
                            break;
                        }
                        yield return MistSkillCommon.Wait(boss, restSeconds, stopAtHp);
                    }
                }
            }
            finally
            {
                // Phase id 3 matches the id given to noPlayers.Tick; the end is logged on every
                // exit from the loop.
                MistSkillCommon.LogCoordinatorEnd(3, boss, stopAtHp);
            }
        }

        internal static void TrimMinionsToPlayers(Character boss, Rift.Arena.ArenaLifecycleComponent arena, float arenaCheckRadius)
        {
            // If no players are found, keep is 0 and ClearMinions returns without destroying
            // anything.
            ClearMinions(boss, arena, MistSkillCommon.ArenaPlayers(boss, arena, arenaCheckRadius).Count);
        }

        // Keeps the `keep` minions closest to the boss inside the arena and
        // destroys the rest.
        private static void ClearMinions(Character boss, Rift.Arena.ArenaLifecycleComponent arena, int keep)
        {
            // A zero or negative keep leaves all minions in place rather than destroying all of
            // them.
            if (keep <= 0)
            {
                return;
            }
            // Without an arena, the search centres on the boss with a fixed 25 radius. With an
            // arena, it uses the floor radius plus a 2 margin.
            Vector3 center = arena != null ? arena.transform.position : boss.transform.position;
            float radius = arena != null ? arena.FloorRadius + 2f : 25f;
            System.Collections.Generic.List<Character> minions = new System.Collections.Generic.List<Character>();
            foreach (Character c in Character.GetAllCharacters())
            {
                // Every living, untamed, non-player character other than the boss counts as a
                // minion.
                if (c == null || c == boss || c.IsPlayer() || c.IsTamed() || c.IsDead())
                {
                    continue;
                }
                // Distance is horizontal only, so characters above or below the floor still count
                // when they are within the radius.
                if (SwampSkillCommon.Horizontal(c.transform.position, center) > radius)
                {
                    continue;
                }
                minions.Add(c);
            }
            if (minions.Count <= keep)
            {
                return;
            }
            Vector3 bossPos = boss.transform.position;
            // Squared distances give the same order as true distances without square roots. With
            // keep 2 and minions at 3, 10 and 5, the order is 3, 5, 10, and only the one at 10 is
            // destroyed.
            minions.Sort((a, b) => (a.transform.position - bossPos).sqrMagnitude.CompareTo((b.transform.position - bossPos).sqrMagnitude));
            for (int i = keep; i < minions.Count; i++)
            {
                Rift.Arena.ArenaLifecycleComponent.DestroyNet(minions[i].GetComponent<ZNetView>());
            }
        }
    }
}
