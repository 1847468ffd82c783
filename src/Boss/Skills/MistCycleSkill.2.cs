using System.Collections;
using Rift.Config;
using UnityEngine;

namespace Rift.Boss.Skills
{
    // Phase 2: an endless loop of a spore part, a rest, toxic mist and
    // another rest. Once the boss's health drops to the early-wisp
    // threshold during a rest, an extra spore part runs in that rest.
    internal static class MistCycleSkill
    {
        internal static IEnumerator Run(BossPhaseController owner, Character boss, System.Collections.Generic.Dictionary<string, object> p)
        {
            // These rests are not floored; zero or a negative value makes the rest loop end at
            // once.
            float restAfterPart1 = (float)RiftJson.GetNum(p, "restAfterPart1Seconds", 30.0);
            float restAfterToxic = (float)RiftJson.GetNum(p, "restAfterToxicSeconds", 30.0);
            float arenaCheckRadius = (float)RiftJson.GetNum(p, "arenaCheckRadius", 80.0); // everyone, no-player pause
            double stopAtHp = RiftJson.GetNum(p, "stopAtHpPercent", 0.6);
            // At least one second, so a spore part can never end before it starts.
            float part1Max = Mathf.Max(1f, (float)RiftJson.GetNum(p, "part1MaxSeconds", 90.0));

            if (!MistSkillCommon.CanRun(boss, stopAtHp))
            {
                yield break;
            }

            System.Collections.Generic.Dictionary<string, object> wispParams = owner.PhaseParams("wisp_veil");
            System.Collections.Generic.Dictionary<string, object> sporeParams = owner.PhaseParams("creeping_spores");
            System.Collections.Generic.Dictionary<string, object> toxicParams = owner.PhaseParams("toxic_mist");

            // Owned clouds: each spore part retires its unbound clouds at its
            // end; the bound ones stay in the list.
            System.Collections.Generic.List<MistCloudState.Cloud> clouds = new System.Collections.Generic.List<MistCloudState.Cloud>();

            bool first = true;
            MistSkillCommon.NoPlayerWatch noPlayers = new MistSkillCommon.NoPlayerWatch();
            EarlyWisp earlyWisp = new EarlyWisp();
            // Runs beside the main loop on the owner, so the threshold is noticed during rests and
            // skills alike; it is stopped in the finally block.
            UnityEngine.Coroutine earlyWispWatch = owner.StartCoroutine(WatchEarlyWisp(boss, stopAtHp, RiftJson.GetNum(p, "earlyWispHpPercent", 0.68), earlyWisp));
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
                    System.Collections.Generic.List<Player> players = MistSkillCommon.ArenaPlayers(boss, cycleArena, arenaCheckRadius);
                    if (players.Count == 0)
                    {
                        noPlayers.Tick(1, boss, cycleArena, arenaCheckRadius);
                        yield return new WaitForSeconds(0.5f);
                        continue;
                    }
                    noPlayers.Reset();

                    yield return MistSkillCommon.WaitRaid(owner, boss, stopAtHp);
                    // The first spore part has no summon; every later one opens with field
                    // minions.
                    if (!first)
                    {
                        MistAmbushSkill.SummonCycleSeekers(boss, p, arenaCheckRadius);
                    }
                    first = false;

                    // An early wisp armed before this part is used up by it.
                    if (earlyWisp.Armed)
                    {
                        earlyWisp.Armed = false;
                        earlyWisp.Used = true;
                    }
                    // Tells the watcher that a crossing now belongs to this part, so it marks the
                    // wisp used instead of arming an extra part.
                    earlyWisp.InSpore = true;
                    yield return RunSporePart(owner, boss, wispParams, sporeParams, arenaCheckRadius, stopAtHp, part1Max, clouds);
                    earlyWisp.InSpore = false;
                    if (!MistSkillCommon.CanRun(boss, stopAtHp))
                    {
                        break;
                    }
                    yield return RestWithEarly(owner, boss, wispParams, sporeParams, arenaCheckRadius, stopAtHp, part1Max, clouds, earlyWisp, restAfterPart1);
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
                    yield return RestWithEarly(owner, boss, wispParams, sporeParams, arenaCheckRadius, stopAtHp, part1Max, clouds, earlyWisp, restAfterToxic);
                    if (!MistSkillCommon.CanRun(boss, stopAtHp))
                    {
                        break;
                    }
                }
            }
            finally
            {
                // The owner may already be destroyed when the phase ends, and stopping a coroutine
                // on a destroyed component would throw.
                if (earlyWispWatch != null && (UnityEngine.Object)owner != (UnityEngine.Object)null)
                {
                    owner.StopCoroutine(earlyWispWatch);
                }
                MistSkillCommon.LogCoordinatorEnd(1, boss, stopAtHp);
                // The owner of a living boss retires only the unbound clouds
                // and drops the list; otherwise every owned cloud is handed
                // to Retire.
                ZNetView selfView = boss != null ? boss.GetComponent<ZNetView>() : null;
                // Bound clouds are kept only when this peer owns a living boss; if the boss died
                // or ownership moved, every cloud is retired.
                bool orderly = boss != null && !boss.IsDead() && selfView != null && selfView.IsOwner();
                if (orderly)
                {
                    System.Collections.Generic.List<MistCloudState.Cloud> leftovers = new System.Collections.Generic.List<MistCloudState.Cloud>();
                    foreach (MistCloudState.Cloud leftover in clouds)
                    {
                        if (!leftover.Bound)
                        {
                            leftovers.Add(leftover);
                        }
                    }
                    CreepingSporesSkill.Retire(owner, boss, leftovers);
                    // The list is cleared so the bound clouds are no longer owned by this phase
                    // once it ends.
                    clouds.Clear();
                }
                else
                {
                    CreepingSporesSkill.Retire(owner, boss, clouds);
                }
            }
        }

        /// <summary>
        /// Shared flags between the watcher, the main loop and the rests; Used makes the early wisp
        /// happen at most once per phase.
        /// </summary>
        private sealed class EarlyWisp
        {
            internal bool Armed;
            internal bool Used;
            internal bool InSpore;
        }

        // Polls the boss's health every 0.2 s until it reaches the early
        // threshold: inside a spore part that part uses it up, otherwise it
        // arms an extra part.
        private static IEnumerator WatchEarlyWisp(Character boss, double stopAtHp, double earlyHp, EarlyWisp st)
        {
            WaitForSeconds poll = new WaitForSeconds(0.2f);
            // Stops once the wisp is used or the phase can no longer run, so it never fires twice.
            while (!st.Used && MistSkillCommon.CanRun(boss, stopAtHp))
            {
                if (boss.GetHealthPercentage() <= earlyHp)
                {
                    if (st.InSpore)
                    {
                        st.Used = true;
                    }
                    else
                    {
                        st.Armed = true;
                    }
                    yield break;
                }
                yield return poll;
            }
        }

        // The normal rest. If the early wisp arms while it runs, the rest is
        // cut short, an extra spore part runs and a full rest follows it.
        private static IEnumerator RestWithEarly(BossPhaseController owner, Character boss, System.Collections.Generic.Dictionary<string, object> wispParams, System.Collections.Generic.Dictionary<string, object> sporeParams, float arenaCheckRadius, double stopAtHp, float part1Max, System.Collections.Generic.List<MistCloudState.Cloud> clouds, EarlyWisp st, float seconds)
        {
            // Counts frame time rather than using a single wait, so an arming during the rest is
            // noticed within a frame.
            for (float t = 0f; t < seconds && !st.Armed; t += Time.deltaTime)
            {
                if (!MistSkillCommon.CanRun(boss, stopAtHp))
                {
                    yield break;
                }
                yield return null;
            }
            if (!st.Armed)
            {
                yield break;
            }
            st.Armed = false;
            // Marked used before the extra part starts, so neither the watcher nor the main loop
            // can trigger it again.
            st.Used = true;
            if (!MistSkillCommon.CanRun(boss, stopAtHp))
            {
                yield break;
            }
            st.InSpore = true;
            yield return RunSporePart(owner, boss, wispParams, sporeParams, arenaCheckRadius, stopAtHp, part1Max, clouds);
            st.InSpore = false;
            if (!MistSkillCommon.CanRun(boss, stopAtHp))
            {
                yield break;
            }
            // The full rest length runs again after the extra part, not the time left over.
            yield return MistSkillCommon.Wait(boss, seconds, stopAtHp);
        }

        // One spore part: a wisp veil runs while a batch of creeping spores
        // is spawned beside it; at the end the batch's unbound clouds are
        // taken out of the list and retired.
        internal static IEnumerator RunSporePart(BossPhaseController owner, Character boss, System.Collections.Generic.Dictionary<string, object> wispParams, System.Collections.Generic.Dictionary<string, object> sporeParams, float arenaCheckRadius, double stopAtHp, float part1Max, System.Collections.Generic.List<MistCloudState.Cloud> clouds)
        {
            // Clouds from this part are the ones at or after this index; earlier entries are bound
            // clouds from previous parts.
            int batchStart = clouds.Count;
            bool spawnDone = false;
            float part1Start = Time.time;
            // The veil's lights stay on until the part's time is up, or the
            // batch has spawned and none of its clouds is left unbound.
            System.Func<bool> keepLights = () => Time.time - part1Start < part1Max && (!spawnDone || AnyUnbound(clouds, batchStart));
            int extraLightsRunning = 0;
            Coroutine spawning = null;
            // The spawner runs as its own coroutine so respawns can happen while the veil is
            // running.
            spawning = owner.StartCoroutine(SpawnBatch(owner, boss, wispParams, sporeParams, arenaCheckRadius, stopAtHp, clouds, batchStart, part1Start, part1Max, keepLights, delegate { spawnDone = true; }, delegate(int n) { extraLightsRunning += n; }));
            try
            {
                yield return WispVeilSkill.RunOnce(owner, boss, wispParams, arenaCheckRadius, stopAtHp, keepLights);
                // wait for any extra lights still running
                while (extraLightsRunning > 0 && MistSkillCommon.CanRun(boss, stopAtHp))
                {
                    yield return null;
                }
            }
            finally
            {
                // Ends any respawn still pending once the veil is over, so no spores spawn after
                // the part has ended.
                if (spawning != null && (UnityEngine.Object)owner != (UnityEngine.Object)null)
                {
                    owner.StopCoroutine(spawning);
                }
            }
            // When the phase stops mid-part the unbound clouds stay in the list for the finally
            // block in Run to retire.
            if (!MistSkillCommon.CanRun(boss, stopAtHp))
            {
                yield break;
            }

            System.Collections.Generic.List<MistCloudState.Cloud> unbound = new System.Collections.Generic.List<MistCloudState.Cloud>();
            foreach (MistCloudState.Cloud c in clouds)
            {
                if (!c.Bound)
                {
                    unbound.Add(c);
                }
            }
            // Removed in a second pass because the list cannot be changed while it is being
            // enumerated.
            foreach (MistCloudState.Cloud c in unbound)
            {
                clouds.Remove(c);
            }
            CreepingSporesSkill.Retire(owner, boss, unbound);
        }

        // The batch: one creeping-spores cast right away, then up to
        // sporeRespawnMax respawns every sporeRespawnSeconds while the part
        // lasts and an unbound cloud of the batch remains.
        private static IEnumerator SpawnBatch(BossPhaseController owner, Character boss, System.Collections.Generic.Dictionary<string, object> wispParams, System.Collections.Generic.Dictionary<string, object> sporeParams, float arenaCheckRadius, double stopAtHp, System.Collections.Generic.List<MistCloudState.Cloud> clouds, int batchStart, float part1Start, float part1Max, System.Func<bool> keepLights, System.Action onDone, System.Action<int> extraLightsDelta)
        {
            float lastCast = Time.time;
            yield return CreepingSporesSkill.RunOnce(owner, boss, sporeParams, arenaCheckRadius, stopAtHp, clouds);
            // Marked done after the first cast only, so keepLights may end the lights before any
            // respawn happens.
            onDone();
            float respawnSeconds = (float)RiftJson.GetNum(sporeParams, "sporeRespawnSeconds", 40.0);
            int respawnMax = RiftJson.GetInt(sporeParams, "sporeRespawnMax", 2);
            // A respawn interval of zero or less disables respawns; example: the defaults of 40 s
            // and 2 allow casts near 0, 40 and 80 s within a 90 s part.
            for (int n = 0; n < respawnMax && respawnSeconds > 0f; n++)
            {
                while (Time.time - lastCast < respawnSeconds)
                {
                    if (Time.time - part1Start >= part1Max)
                    {
                        yield break;
                    }
                    yield return null;
                }
                // No respawn if the part's time ran out during the cast, the phase stopped, or
                // nothing from the batch remains to be bound.
                if (Time.time - part1Start >= part1Max || !MistSkillCommon.CanRun(boss, stopAtHp) || !AnyUnbound(clouds, batchStart))
                {
                    yield break;
                }
                // Each respawn also opens an extra set of lights beside the veil.
                lastCast = Time.time;
                owner.StartCoroutine(ExtraLights(owner, boss, wispParams, arenaCheckRadius, stopAtHp, keepLights, extraLightsDelta));
                yield return CreepingSporesSkill.RunOnce(owner, boss, sporeParams, arenaCheckRadius, stopAtHp, clouds);
            }
        }

        private static IEnumerator ExtraLights(BossPhaseController owner, Character boss, System.Collections.Generic.Dictionary<string, object> wispParams, float arenaCheckRadius, double stopAtHp, System.Func<bool> keepLights, System.Action<int> delta)
        {
            // Raised before the lights start and lowered in finally, so the count drops back even
            // if the coroutine is stopped.
            delta(1);
            try
            {
                yield return WispVeilSkill.RunLightsOnly(owner, boss, wispParams, arenaCheckRadius, stopAtHp, keepLights);
            }
            finally
            {
                delta(-1);
            }
        }

        private static bool AnyUnbound(System.Collections.Generic.List<MistCloudState.Cloud> clouds, int from)
        {
            for (int i = from; i < clouds.Count; i++)
            {
                // Dead clouds do not count, so a batch whose unbound clouds are all dead ends its
                // lights and respawns.
                if (!clouds[i].Bound && !clouds[i].Dead)
                {
                    return true;
                }
            }
            return false;
        }
    }
}
