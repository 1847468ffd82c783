/*
 * Runs a boss skill that fires a quake whenever the boss lands, or after it has gone long enough
 * without one, in which case it forces a landing. The coroutine polls the boss's flying state
 * every 0.2 s and, once triggered, waits for touchdown. It then sends warning events, raises
 * escape steps near each player, optionally starts the floor freeze, and launches staggered rings.
 * Each Ring runs as its own coroutine that grows a band out from the landing point, and it hits
 * each grounded player at most once. The cooldown counter only advances between quakes, and it
 * resets after the last ring finishes.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Extensions;
using Jotunn.Managers;
using Jotunn.Utils;
using Rift.Arena;
using Rift.Config;
using UnityEngine;
using UnityEngine.UI;

namespace Rift.Boss.Skills
{
    // Landing Burst: every landing sends shockwave rings out through the whole arena.
    internal static class LandingQuakeSkill
    {
        internal static IEnumerator Run(BossPhaseController owner, Character boss, Dictionary<string, object> p)
        {
            float forceLandAfter = (float)RiftJson.GetNum(p, "forceLandAfter", 16);
            float minGap = (float)RiftJson.GetNum(p, "repeatInterval", 14.0);
            float warningSeconds = (float)RiftJson.GetNum(p, "warningSeconds", 3.5);
            int ringCount = Mathf.Max(1, RiftJson.GetInt(p, "ringCount", 2));
            float ringGap = (float)RiftJson.GetNum(p, "ringGap", 1.2);
            float ringEndRadius = (float)RiftJson.GetNum(p, "ringEndRadius", 50);
            // Ring divides by ringDuration, so the 0.2 s floor keeps that division away from zero.
            float ringDuration = Mathf.Max(0.2f, (float)RiftJson.GetNum(p, "ringDuration", 3));
            float ringWidth = (float)RiftJson.GetNum(p, "ringWidth", 3);
            float safeHeight = (float)RiftJson.GetNum(p, "safeHeight", 1.0);
            // Damage per ring hit, as a fraction of the player's max health.
            double damagePercent = RiftJson.GetNum(p, "damagePercentOfMaxHealth", 0.25);
            int escapeSteps = Mathf.Max(1, RiftJson.GetInt(p, "escapeSteps", 2));
            float stepHeight = (float)RiftJson.GetNum(p, "stepHeight", 1.2);
            float escapeRadius = (float)RiftJson.GetNum(p, "escapeRadius", 2.2);
            float stepGap = (float)RiftJson.GetNum(p, "stepGap", 3.4);
            float escapeMin = (float)RiftJson.GetNum(p, "escapeDistanceMin", 5);
            float escapeMax = (float)RiftJson.GetNum(p, "escapeDistanceMax", 11);
            double stopAt = RiftJson.GetNum(p, "stopAtHpPercent", 0);
            float freezeSeconds = (float)RiftJson.GetNum(p, "freezeSeconds", 2.0);
            bool wasFlying = boss != null && boss.IsFlying();
            // Starting the counter at the full gap lets the very first landing fire at once.
            float sinceQuake = minGap;
            WaitForSeconds wait = new WaitForSeconds(0.2f);
            while (true)
            {
                if (boss == null || boss.IsDead() || boss.GetHealthPercentage() <= stopAt) yield break;
                ZNetView nview = boss.GetComponent<ZNetView>();
                if (nview == null || !nview.IsOwner()) yield break;

                bool flying = boss.IsFlying();
                // A landing is the edge from flying on the last poll to not flying on this one. A
                // boss that is never seen flying has no such edge.
                bool landedNow = wasFlying && !flying;
                wasFlying = flying;
                bool trigger = false;
                // Once the gap has passed, a landing fires the quake. A boss still flying at
                // forceLandAfter (16 s by default) is ordered to land, and a boss that stayed
                // grounded that long fires anyway.
                if (sinceQuake >= minGap)
                {
                    if (landedNow) trigger = true;
                    else if (flying && sinceQuake >= forceLandAfter)
                    {
                        boss.Land();
                        wasFlying = false;
                        trigger = true;
                    }
                    else if (!flying && sinceQuake >= forceLandAfter) trigger = true;
                }
                if (!trigger)
                {
                    // The counter grows by a fixed 0.2 per poll, so it tracks polling time and not
                    // time spent inside a quake.
                    sinceQuake += 0.2f;
                    yield return wait;
                    continue;
                }

                // Wait out the touchdown so the rings start at the ground, for both triggers.
                BaseAI ai = boss.GetComponent<BaseAI>();
                // Waits at most 3 s, frame by frame, for the altitude to drop to 1.5 or lower.
                // Without a BaseAI it goes on at once.
                for (float t = 0f; t < 3f && ai != null && ai.GetAltitude() > 1.5f; t += Time.deltaTime)
                {
                    if (boss == null || boss.IsDead()) yield break;
                    yield return null;
                }

                ArenaLifecycleComponent arena = MountainSkillCommon.FindArena(boss.transform.position);
                // With no arena, the boss's own position gives the floor height. Escape steps and
                // the freeze are then skipped.
                Vector3 center = arena != null ? arena.transform.position : boss.transform.position;
                float floorY = center.y;
                Vector3 origin = new Vector3(boss.transform.position.x, floorY, boss.transform.position.z);
                SwampSkillCommon.Taunt(boss, "rift_taunt_quake");
                // Two events go out at the landing point. The second is the warning, whose radius
                // travels in tenths, so 50 m becomes 500.
                nview.InvokeRPC(ZNetView.Everybody, "Rift_MtnEvt", 0, 21, origin, 0f);
                // Ground warning covering the full ring radius.
                nview.InvokeRPC(ZNetView.Everybody, "Rift_MtnEvt",
                    (int)(ringEndRadius * 10f), 32, origin, warningSeconds);
                // Escape steps let players get above safeHeight before the rings arrive.
                float pillarLife = warningSeconds + ringGap * (ringCount - 1) + ringDuration + 4f;
                // The steps outlive the whole quake by 4 s. With the defaults that is 3.5 + 1.2 *
                // 1 + 3 + 4 = 11.7 s.
                if (arena != null)
                {
                    RaiseEscapeRocks(nview, arena, origin, escapeSteps, stepHeight, escapeRadius,
                        stepGap, escapeMin, escapeMax, pillarLife);
                }
                // This covers the warning, the ring stagger, the last ring and a spare second: 3.5
                // + 1.2 + 3 + 1 = 8.7 s with the defaults.
                owner.SuppressSeekers(warningSeconds + ringGap * (ringCount - 1) + ringDuration + 1f);
                // Either branch lets warningSeconds pass before the rings. FloorFreeze skips its
                // own warning here, because the quake warning already went out.
                if (freezeSeconds > 0f && arena != null)
                    yield return IcePlatformSkill.FloorFreeze(owner, boss, nview, arena,
                        warningSeconds, freezeSeconds, safeHeight, false);
                else yield return new WaitForSeconds(warningSeconds);
                if (boss == null || boss.IsDead()) yield break;
                for (int i = 0; i < ringCount; i++)
                {
                    // The ring duration is sent in milliseconds, so 3 s becomes 3000.
                    nview.InvokeRPC(ZNetView.Everybody, "Rift_MtnEvt",
                        (int)(ringDuration * 1000f), 20, origin, ringEndRadius);
                    // Each ring runs on the owner as a separate coroutine, so rings overlap. Each
                    // one tracks its own hit players, so a player can be hit once per ring.
                    owner.StartCoroutine(Ring(boss, nview, origin, floorY, ringEndRadius,
                        ringDuration, ringWidth, safeHeight, damagePercent));
                    if (i < ringCount - 1) yield return new WaitForSeconds(ringGap);
                    if (boss == null || boss.IsDead()) yield break;
                }
                // This waits for the last ring to finish before the cooldown restarts from zero.
                yield return new WaitForSeconds(ringDuration);
                sinceQuake = 0f;
            }
        }

        /// <summary>
        /// Places one row of rising steps for each living player within FloorRadius + 2 of the
        /// centre. The row starts minDist to maxDist from the player and runs straight outward from
        /// them. All steps share the given lifetime.
        /// </summary>
        private static void RaiseEscapeRocks(ZNetView nview, ArenaLifecycleComponent arena,
            Vector3 origin, int steps, float stepHeight, float radius, float stepGap,
            float minDist, float maxDist, float lifetime)
        {
            Vector3 center = arena.transform.position;
            float limit = arena.FloorRadius - radius - 2f;
            List<Vector3> placed = new List<Vector3>();
            // Every living player inside the arena gets a row of steps near them.
            foreach (Player pl in Player.GetAllPlayers())
            {
                if (pl == null || pl.IsDead()) continue;
                Vector3 near = pl.transform.position;
                if (SwampSkillCommon.Horizontal(near, center) > arena.FloorRadius + 2f) continue;
                // Each player gets up to 20 random headings. When all of them fail, that player
                // gets no row.
                for (int tries = 0; tries < 20; tries++)
                {
                    // A random direction from the player; the row starts a few metres out
                    // and leads further along it.
                    float angle = UnityEngine.Random.value * Mathf.PI * 2f;
                    Vector3 towards = new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle));
                    Vector3 start = near + towards * UnityEngine.Random.Range(minDist, maxDist);
                    start.y = center.y;
                    bool placedIt = true;
                    // A step is rejected when it lies past limit (FloorRadius - 2.2 - 2), within
                    // radius + 4 (6.2 m) of the landing point, within radius + 1.5 of any player,
                    // or within radius * 2 + 0.5 (4.9 m) of an accepted step.
                    for (int s = 0; s < steps && placedIt; s++)
                    {
                        Vector3 p = start + towards * (s * stepGap);
                        if (SwampSkillCommon.Horizontal(p, center) > limit) placedIt = false;
                        if (SwampSkillCommon.Horizontal(p, origin) < radius + 4f) placedIt = false;
                        foreach (Player check in Player.GetAllPlayers())
                            if (check != null && SwampSkillCommon.Horizontal(
                                    check.transform.position, p) < radius + 1.5f) placedIt = false;
                        foreach (Vector3 other in placed)
                            if (SwampSkillCommon.Horizontal(other, p) < radius * 2f + 0.5f) placedIt = false;
                    }
                    if (!placedIt) continue;
                    // Steps rise by stepHeight each, to 1.2 and 2.4 m with the defaults. They are
                    // added to placed so that later players' rows keep clear of them.
                    for (int s = 0; s < steps; s++)
                    {
                        Vector3 p = start + towards * (s * stepGap);
                        placed.Add(p);
                        nview.InvokeRPC(ZNetView.Everybody, "Rift_IcePlatform", p, radius,
                            stepHeight * (s + 1), lifetime);
                    }
                    break;
                }
            }
        }

        /// <summary>
        /// Grows a ring out from origin and damages each grounded player the band crosses, at most
        /// once each. The ring stops early when the boss dies.
        /// </summary>
        private static IEnumerator Ring(Character boss, ZNetView nview, Vector3 origin, float floorY,
            float endRadius, float duration, float width, float safeHeight, double damagePercent)
        {
            HashSet<long> hit = new HashSet<long>();
            for (float t = 0f; t < duration; t += Time.deltaTime)
            {
                if (boss == null || boss.IsDead()) yield break;
                // The radius grows with the square of elapsed time, so the ring starts slowly and
                // then speeds up. With 50 m over 3 s it reaches 12.5 m at 1.5 s.
                float nowRadius = endRadius * (t / duration) * (t / duration);
                foreach (Player pl in Player.GetAllPlayers())
                {
                    if (pl == null || pl.IsDead() || hit.Contains(pl.GetPlayerID())) continue;
                    // A player at or above safeHeight is skipped without being recorded, so
                    // dropping back to the floor before the band passes can still get them hit.
                    if (pl.transform.position.y - floorY >= safeHeight) continue;
                    // A player is hit only within half the width of the ring's current radius.
                    // That band is ±1.5 m with a width of 3.
                    if (Mathf.Abs(SwampSkillCommon.Horizontal(pl.transform.position, origin) - nowRadius) > width * 0.5f)
                        continue;
                    hit.Add(pl.GetPlayerID());
                    SwampSkillCommon.Hit(boss, nview, pl, damagePercent);
                }
                yield return null;
            }
        }
    }
}
