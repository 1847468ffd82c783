using System.Collections;
using System.Collections.Generic;
using Rift.Config;
using UnityEngine;
namespace Rift.Boss.Skills
{
    // Mini volcanoes: after firstDelay, erupt 3 mini-volcanoes at the corners of a triangle around the arena
    // centre (random angle offset, within FloorRadius), alive lifetimeSeconds, the egg rises riseSeconds and
    // sinks sinkSeconds. While alive a volcano lobs meteors every ~meteorInterval, one more per volley for each
    // phase threshold the boss has passed, landing on a random player or near one. A volcano whose body was
    // destroyed blocks its corner for volcanoRespawnBlockSeconds. Each meteor leaves a short spot fire.
    internal static class MiniVolcanoSkill
    {
        /// <summary>
        /// Static, so volcano ids keep rising across every run of this skill. Each id ties the
        /// spawn, lob and kill RPCs of one volcano together.
        /// </summary>
        private static int _nextId;

        private class VolcanoState { internal Character Body; internal bool Killed; internal bool Done; }

        // Entry point: p is the skill's config dictionary.
        internal static IEnumerator Run(BossPhaseController owner, Character boss, Dictionary<string, object> p)
        {
            float firstDelay = (float)RiftJson.GetNum(p, "firstDelay", 8.0);
            float repeatInterval = (float)RiftJson.GetNum(p, "repeatInterval", 18.0);
            float triangleRadius = (float)RiftJson.GetNum(p, "triangleRadius", 20.0);
            float lifetime = (float)RiftJson.GetNum(p, "lifetimeSeconds", 16.0);
            float rise = (float)RiftJson.GetNum(p, "riseSeconds", 1.5);
            float sink = (float)RiftJson.GetNum(p, "sinkSeconds", 1.5);
            float edgeMargin = (float)RiftJson.GetNum(p, "edgeMargin", 6.0);
            float maxDefer = (float)RiftJson.GetNum(p, "maxDeferSeconds", 20.0);
            float arenaCheckRadius = (float)RiftJson.GetNum(p, "arenaCheckRadius", 80.0);
            double stopAtHpPercent = RiftJson.GetNum(p, "stopAtHpPercent", 0);
            float respawnBlock = (float)RiftJson.GetNum(p, "volcanoRespawnBlockSeconds", 30.0);
            // One expiry time per triangle corner, indexed by slot 0..2. The array is shared with
            // every VolcanoRoutine and WatchBody started below, so a kill recorded there blocks
            // that corner on the next cycles of this loop.
            float[] blockedUntil = new float[3]; // per triangle corner, frozen after its volcano dies

            if (Owned(boss, stopAtHpPercent) == null) yield break;
            Rift.VFX.PlainsBundle.Preload();
            // spot fires burn for the whole skill
            owner.StartCoroutine(FireTicks(owner, boss, p));

            if (firstDelay > 0) yield return new WaitForSeconds(firstDelay);

            bool first = true;
            // Remembers the hazard window already handled, so a window change is noticed once. It
            // can extend the volcanoes' life, and it ends the wait at the bottom of the loop
            // early.
            int seenWindow = owner.Hazards.WindowSerial;
            while (true)
            {
                ZNetView nview = Owned(boss, stopAtHpPercent);
                if (nview == null) yield break;
                // Defers while the hazard state is busy, but never longer than maxDefer. After
                // that the volcanoes erupt even if the hazards are still busy.
                for (float waited = 0f; Time.time < owner.Hazards.BusyUntil && waited < maxDefer;
                     waited += 0.5f)
                {
                    yield return new WaitForSeconds(0.5f);
                    if (boss == null || boss.IsDead()) yield break;
                }
                // Ownership and health are checked again because the boss can drop below the stop
                // threshold or change owner during the defer.
                nview = Owned(boss, stopAtHpPercent);
                if (nview == null) yield break;
                // Another phase skill is active: wait for it to end (up to maxDefer), then check again.
                if (owner.Hazards.PhaseSkillActive)
                {
                    for (float waited = 0f; owner.Hazards.PhaseSkillActive && waited < maxDefer;
                         waited += 0.5f)
                    {
                        yield return new WaitForSeconds(0.5f);
                        if (boss == null || boss.IsDead()) yield break;
                    }
                    // Starts the whole cycle over, so the busy defer, the ownership check and the
                    // arena check all run again. The phase-skill wait can also end after maxDefer
                    // while that skill is still active.
                    continue;
                }

                Rift.Arena.ArenaLifecycleComponent arena = MountainSkillCommon.FindArena(boss.transform.position);
                List<Player> players = arena != null
                    ? PlayersInside(boss, arena, arenaCheckRadius) : null;
                if (players == null || players.Count == 0)
                {
                    // With no arena or no players on the floor, this polls every second without
                    // spending a cycle or the first taunt.
                    yield return new WaitForSeconds(1f);
                    continue;
                }

                if (first)
                    PlainsSkillCommon.Taunt(boss, "rift_taunt_volcano");
                first = false;
                // A new hazard window began: keep the volcanoes alive at least until its lull ends.
                float life = lifetime;
                // Only the first cycle after a window change is extended. Example: lifetime 16 and
                // a lull ending 25s from now gives life 25.
                if (owner.Hazards.WindowSerial != seenWindow)
                {
                    seenWindow = owner.Hazards.WindowSerial;
                    life = Mathf.Max(lifetime, owner.Hazards.LullUntil - Time.time);
                }
                float floorY = PlainsSkillCommon.FloorY(arena, boss);
                List<Vector3> spots = Triangle(arena, triangleRadius, edgeMargin);
                for (int slot = 0; slot < spots.Count; slot++)
                {
                    if (Time.time < blockedUntil[slot]) continue; // this corner's volcano was destroyed recently
                    // The same id goes to the spawn RPC and to the routine, so its later lob and
                    // kill RPCs refer to this volcano.
                    int id = ++_nextId;
                    Vector3 pos = new Vector3(spots[slot].x, floorY, spots[slot].z);
                    // life, rise and sink travel packed in one Vector3.
                    nview.InvokeRPC(ZNetView.Everybody, "Rift_PlainsVolcano",
                        id, pos, new Vector3(life, rise, sink));
                    owner.StartCoroutine(VolcanoRoutine(owner, boss, id, pos, p, slot, blockedUntil,
                        respawnBlock, life));
                }

                // The next eruption comes only after this cycle's volcanoes have expired plus
                // repeatInterval (16 + 18 = 34s by default). A new hazard window cuts the wait
                // short.
                float end = Time.time + life + repeatInterval; // don't overlap my own window
                while (Time.time < end && owner.Hazards.WindowSerial == seenWindow)
                {
                    yield return new WaitForSeconds(0.5f);
                    if (boss == null || boss.IsDead()) yield break;
                }
            }
        }

        // The boss's net view if the boss is alive above the stop threshold and owned here; null otherwise.
        private static ZNetView Owned(Character boss, double stopAtHpPercent)
        {
            // The threshold uses the same scale as GetHealthPercentage. A health percentage equal
            // to the threshold already stops the skill.
            if (boss == null || boss.IsDead() || boss.GetHealthPercentage() <= stopAtHpPercent) return null;
            ZNetView nview = boss.GetComponent<ZNetView>();
            return (nview != null && nview.IsOwner()) ? nview : null;
        }

        // Players within the arena floor (plus a 2m margin).
        private static List<Player> PlayersInside(Character boss, Rift.Arena.ArenaLifecycleComponent arena,
            float checkRadius)
        {
            List<Player> targets = MountainSkillCommon.Targets(boss, checkRadius, 0f);
            Vector3 center = arena.transform.position;
            targets.RemoveAll(pl => SwampSkillCommon.Horizontal(pl.transform.position, center)
                                    > arena.FloorRadius + 2f);
            return targets;
        }

        private static List<Vector3> Triangle(Rift.Arena.ArenaLifecycleComponent arena,
            float radius, float edgeMargin)
        {
            Vector3 c = arena.transform.position;
            // The radius is kept edgeMargin inside the floor. Example: FloorRadius 24 and margin 6
            // cap the default 20 to 18. A floor smaller than the margin gives 0, and all three
            // corners fall on the centre.
            float r = Mathf.Min(radius, Mathf.Max(0f, arena.FloorRadius - edgeMargin));
            float t0 = Random.value * 360f;
            List<Vector3> spots = new List<Vector3>(3);
            for (int i = 0; i < 3; i++)
            {
                // The corners are 120° apart starting at a random angle, so the triangle is
                // equilateral but rotated differently every cycle.
                float a = (t0 + i * 120f) * Mathf.Deg2Rad;
                spots.Add(new Vector3(c.x + Mathf.Cos(a) * r, c.y, c.z + Mathf.Sin(a) * r));
            }
            return spots;
        }

        private static int Phase(Character boss, List<float> thresholds)
        {
            float hp = boss.GetHealthPercentage();
            int n = 0;
            // Counts the thresholds at or above current health. Example: hp 0.4 with the defaults
            // passes 0.75 and 0.5, so phase 2.
            foreach (float t in thresholds) if (hp <= t) n++;
            return n;
        }

        private static List<float> Thresholds(Dictionary<string, object> p)
        {
            List<float> list = new List<float>();
            foreach (object o in RiftJson.GetArr(p, "phaseThresholds"))
                if (o is double) list.Add((float)(double)o);
            // Also used when the array holds no numbers, not only when it is absent.
            if (list.Count == 0) list.AddRange(new[] { 0.75f, 0.5f, 0.25f });
            return list;
        }

        // One volcano: the egg rises, then meteors fall until the volcano starts to sink. Each volley has
        // one more meteor per phase threshold passed; the interval can shrink per phase too.
        private static IEnumerator VolcanoRoutine(BossPhaseController owner, Character boss, int id,
            Vector3 pos, Dictionary<string, object> p, int slot, float[] blockedUntil, float respawnBlock,
            float lifetime)
        {
            float rise = (float)RiftJson.GetNum(p, "riseSeconds", 1.5);
            float sink = (float)RiftJson.GetNum(p, "sinkSeconds", 1.5);
            float firstDelay = (float)RiftJson.GetNum(p, "meteorFirstDelay", 2.5);
            float baseInterval = (float)RiftJson.GetNum(p, "meteorInterval", 4.33);
            float speedStep = (float)RiftJson.GetNum(p, "speedStepPerPhase", 0);
            float stagger = Mathf.Max(0.05f, (float)RiftJson.GetNum(p, "volleyStagger", 0.58));
            List<float> thresholds = Thresholds(p);
            float flight = (float)RiftJson.GetNum(p, "meteorFlightSeconds", 2.67);
            float nearRadius = (float)RiftJson.GetNum(p, "meteorNearPlayerRadius", 4.0);
            float onPlayerChance = (float)RiftJson.GetNum(p, "meteorOnPlayerChance", 0.4);
            float arenaCheckRadius = (float)RiftJson.GetNum(p, "arenaCheckRadius", 80.0);
            double stopAtHpPercent = RiftJson.GetNum(p, "stopAtHpPercent", 0);
            Vector3 from = pos + Vector3.up * 3.5f; // meteors leave from the volcano's body

            VolcanoState state = new VolcanoState();
            try
            {
                float born = Time.time;
                yield return new WaitForSeconds(rise); // the egg rises from the ground
                if (Owned(boss, stopAtHpPercent) == null) yield break;

                state.Body = MiniVolcanoBody.Spawn(p, pos);
                if (state.Body != null)
                    owner.StartCoroutine(WatchBody(boss, id, state, slot, blockedUntil, respawnBlock,
                        stopAtHpPercent));

                // The meteor delay is counted from birth, and rise has already been waited. With
                // the defaults, 2.5 - 1.5 = 1s more.
                yield return new WaitForSeconds(Mathf.Max(0f, firstDelay - rise));
                // Firing stops when sinking begins. With the defaults, lifetime 16 and sink 1.5
                // mean no new volley after 14.5s.
                while (Time.time - born < lifetime - sink)
                {
                    if (state.Killed || Owned(boss, stopAtHpPercent) == null) yield break;
                    // While another phase skill runs, this volcano stays alive but holds fire. Its
                    // lifetime still counts down.
                    if (owner.Hazards.PhaseSkillActive) { yield return new WaitForSeconds(0.5f); continue; }
                    int phase = Phase(boss, thresholds);
                    int shots = 1 + phase; // one more meteor per phase threshold passed
                    // Example: meteorInterval 4.33 with speedStep 0.5 at phase 2 gives 4.33 / 2 =
                    // 2.165s. The floor of 0.3 guards against large steps. With the default step
                    // of 0 the interval never shrinks.
                    float interval = Mathf.Max(0.3f, baseInterval / (1f + speedStep * phase));
                    for (int s = 0; s < shots; s++)
                    {
                        ZNetView nview = Owned(boss, stopAtHpPercent);
                        if (nview == null || state.Killed) yield break;
                        // Only the volley is cut short. The pause below still runs before the loop
                        // checks again.
                        if (owner.Hazards.PhaseSkillActive) break; // another skill owns the floor now
                        Vector3 to;
                        if (TryPickTarget(boss, arenaCheckRadius, nearRadius, onPlayerChance, out to))
                        {
                            nview.InvokeRPC(ZNetView.Everybody, "Rift_PlainsLob", id, from, to, flight);
                            owner.StartCoroutine(Impact(boss, to, flight, p));
                        }
                        if (s + 1 < shots) yield return new WaitForSeconds(stagger);
                    }
                    // The stagger already spent inside the volley is subtracted, so volleys start
                    // about one interval apart. Example: 2.165 × 1.0 − 0.58 × 2 = 1.005s. The wait
                    // is at least 0.2s.
                    yield return new WaitForSeconds(Mathf.Max(0.2f,
                        interval * Random.Range(0.8f, 1.2f) - stagger * (shots - 1)));
                }
            }
            finally
            {
                // Done is set before the body is destroyed. WatchBody sees it and exits, instead
                // of treating this cleanup as a kill and blocking the corner.
                state.Done = true;
                // Clean up in every case, also when the boss dies.
                if (state.Body != null && !state.Body.IsDead())
                    Rift.Arena.ArenaLifecycleComponent.DestroyNet(state.Body.GetComponent<ZNetView>());
            }
        }

        private static IEnumerator WatchBody(Character boss, int id, VolcanoState state, int slot,
            float[] blockedUntil, float respawnBlock, double stopAtHpPercent)
        {
            WaitForSeconds wait = new WaitForSeconds(0.2f);
            while (!state.Done)
            {
                yield return wait;
                if (state.Done) break;
                // A missing body counts as a kill the same way a dead one does.
                if (state.Body != null && !state.Body.IsDead()) continue;

                state.Killed = true;
                // The corner is skipped by eruptions until this time, 30s by default.
                blockedUntil[slot] = Time.time + respawnBlock;
                // The corner is blocked even if the boss is no longer owned here. Only the kill
                // RPC needs ownership.
                ZNetView nview = Owned(boss, stopAtHpPercent);
                if (nview != null)
                    nview.InvokeRPC(ZNetView.Everybody, "Rift_PlainsVolcanoKill", id);
                break;
            }
        }

        // A random player inside the arena: on their feet with onPlayerChance, else a random spot near
        // them; the point is kept inside the arena floor.
        private static bool TryPickTarget(Character boss, float checkRadius, float nearRadius,
            float onPlayerChance, out Vector3 to)
        {
            to = Vector3.zero;
            Rift.Arena.ArenaLifecycleComponent arena =
                MountainSkillCommon.FindArena(boss.transform.position);
            if (arena == null) return false;
            List<Player> targets = PlayersInside(boss, arena, checkRadius);
            if (targets.Count == 0) return false;

            Vector3 center = targets[Random.Range(0, targets.Count)].transform.position;
            Vector3 p = center; // onPlayerChance: land on the player's feet
            // A value below onPlayerChance lands on the feet. With 0.4, that is 40% of meteors;
            // the rest land within nearRadius of the player.
            if (Random.value >= onPlayerChance)
            {
                Vector2 c = Random.insideUnitCircle * nearRadius;
                p = new Vector3(center.x + c.x, center.y, center.z + c.y);
            }
            Vector3 arenaCenter = arena.transform.position;
            p = MountainSkillCommon.ClampInside(p, arenaCenter,
                Mathf.Max(0f, arena.FloorRadius - 1f));
            to = new Vector3(p.x, PlainsSkillCommon.FloorY(arena, boss), p.z);
            return true;
        }

        // After the flight: hit players within the mark radius (outside safe circles), then leave a
        // spot fire at the landing point.
        private static IEnumerator Impact(Character boss, Vector3 to, float flight,
            Dictionary<string, object> p)
        {
            float radius = (float)RiftJson.GetNum(p, "markRadius", 3.0);
            double damagePercent = RiftJson.GetNum(p, "damagePercentOfMaxHealth", 0.12);
            float burnRadius = (float)RiftJson.GetNum(p, "burnRadius", 2.5);
            float burnSeconds = (float)RiftJson.GetNum(p, "burnSeconds", 3.0);
            double stopAtHpPercent = RiftJson.GetNum(p, "stopAtHpPercent", 0);
            yield return new WaitForSeconds(flight);
            ZNetView nview = MiniVolcanoSkill.Owned(boss, stopAtHpPercent);
            // Ownership and health are checked again after the flight, since both can change while
            // the meteor is in the air.
            if (nview == null) yield break; // boss died or is not owned here: no hit, no fire
            BossPhaseController owner = boss.GetComponent<BossPhaseController>();
            if (owner == null) yield break;

            // Direct hits within the mark radius of the landing point.
            foreach (Player pl in Player.GetAllPlayers())
            {
                if (pl == null || pl.IsDead()) continue;
                if (SwampSkillCommon.Horizontal(pl.transform.position, to) > radius) continue;
                if (owner.Hazards.InSafeCircle(pl.transform.position, Time.time)) continue;
                SwampSkillCommon.Hit(boss, nview, pl, damagePercent);
            }
            // The fire is added even when no player was hit.
            owner.Hazards.AddFire(to, burnRadius, Time.time + burnSeconds);
        }

        // While any spot fire lives: each tick, burn the players standing in a fire on the arena floor,
        // outside the safe circles. Server owns; the routine ends when the boss dies.
        private static IEnumerator FireTicks(BossPhaseController owner, Character boss,
            Dictionary<string, object> p)
        {
            // The tick is never shorter than 0.2s, however small tickInterval is set.
            float tick = Mathf.Max(0.2f, (float)RiftJson.GetNum(p, "tickInterval", 1.0));
            double pct = RiftJson.GetNum(p, "burnTickPercent", 0.04);
            float safeHeight = (float)RiftJson.GetNum(p, "safeHeight", 0.8);
            PlainsHazardState hz = owner.Hazards;
            while (true)
            {
                yield return new WaitForSeconds(tick);
                // This is the only exit besides losing ownership, so fires keep burning between
                // eruptions for the whole fight.
                if (boss == null || boss.IsDead()) yield break;
                ZNetView nview = boss.GetComponent<ZNetView>();
                if (nview == null || !nview.IsOwner()) yield break;
                // Expired fires are pruned before HasFires, so a burned-out fire does not keep the
                // player scan running.
                hz.RemoveExpired(Time.time);
                if (!hz.HasFires) continue;
                float floorY = PlainsSkillCommon.FloorY(
                    MountainSkillCommon.FindArena(boss.transform.position), boss);
                foreach (Player pl in Player.GetAllPlayers())
                {
                    if (pl == null || pl.IsDead()) continue;
                    if (!hz.InFire(pl.transform.position)) continue; // not in any fire
                    if (hz.InSafeCircle(pl.transform.position, Time.time)) continue;
                    // only on the arena floor surface, not on the volcanoes or in the air
                    if (!PlainsSkillCommon.OnFloorSurface(pl, floorY, safeHeight)) continue;
                    PlainsSkillCommon.Burn(boss, nview, pl, pct, hz);
                }
            }
        }
    }
}
