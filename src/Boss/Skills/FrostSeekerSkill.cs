/*
 * Sends waves of homing orbs from the boss at players for as long as the boss lives and its health
 * stays above stopAtHpPercent. Each wave re-checks ownership, picks targets through
 * MountainSkillCommon.Targets, and targets no one while the boss flies or seekers are suppressed;
 * in that case it polls every 0.5 s. Each orb is its own coroutine that chases the target's chest,
 * broadcasts spawn, move and end through the Rift_MtnEvt RPC, and applies damage through
 * SwampSkillCommon.Hit on contact. Orb ids come from a static counter.
 */
using System.Collections;
using System.Collections.Generic;
using Rift.Arena;
using Rift.Config;
using UnityEngine;

namespace Rift.Boss.Skills
{
    internal static class FrostSeekerSkill
    {
        /// <summary>
        /// Values for the type argument of Rift_MtnEvt.
        /// </summary>
        private const int OrbSpawn = 10;
        private const int OrbMove = 11;
        private const int OrbEnd = 12;

        internal static IEnumerator Run(BossPhaseController owner, Character boss,
            Dictionary<string, object> p)
        {
            float minDistance = (float)RiftJson.GetNum(p, "minDistance", 8);
            int orbsPerPlayer = Mathf.Max(1, RiftJson.GetInt(p, "orbsPerPlayer", 1));
            float speed = (float)RiftJson.GetNum(p, "speed", 3.2);
            float lifeSeconds = (float)RiftJson.GetNum(p, "lifeSeconds", 9);
            float hitRadius = (float)RiftJson.GetNum(p, "hitRadius", 1.3);
            float spawnHeight = (float)RiftJson.GetNum(p, "spawnHeight", 2.5);
            float launchGap = (float)RiftJson.GetNum(p, "launchGap", 0.6);
            double damagePercent = RiftJson.GetNum(p, "damagePercentOfMaxHealth", 0.14);
            float repeatInterval = (float)RiftJson.GetNum(p, "repeatInterval", 7);
            float arenaCheckRadius = (float)RiftJson.GetNum(p, "arenaCheckRadius", 120);
            // With the default of 0 the waves continue until the boss's health reaches zero.
            double stopAtHpPercent = RiftJson.GetNum(p, "stopAtHpPercent", 0);

            while (!(boss == null || boss.IsDead()) && boss.GetHealthPercentage() > stopAtHpPercent)
            {
                var nview = boss.GetComponent<ZNetView>();
                // Ownership is checked at each wave, so a peer that loses the boss stops
                // launching.
                if (nview == null || !nview.IsOwner()) yield break;

                var targets = !boss.IsFlying() && !owner.SeekersSuppressed
                    ? MountainSkillCommon.Targets(boss, arenaCheckRadius, minDistance)
                    : new List<Player>();
                if (targets.Count == 0)
                {
                    yield return new WaitForSeconds(0.5f);
                    continue;
                }

                SwampSkillCommon.Taunt(boss, "rift_taunt_seeker");
                foreach (var player in targets)
                {
                    for (int k = 0; k < orbsPerPlayer; k++)
                    {
                        // Suppression is checked for each orb, so a wave can stop partway through.
                        if (owner.SeekersSuppressed) break;
                        // Ids come from a static counter that starts at 100000 and is shared by
                        // every boss using this skill.
                        owner.StartCoroutine(Orb(owner, boss, nview, ++_nextOrbId, player,
                            speed, lifeSeconds, hitRadius, spawnHeight, damagePercent));
                        yield return new WaitForSeconds(launchGap);
                        // The boss dying during the launch gap ends the whole coroutine.
                        if (boss == null || boss.IsDead()) yield break;
                    }
                }
                // The interval counts from the last launch: with 2 targets, 1 orb each and a 0.6 s
                // gap, the next wave starts about 1.2 + 7 s after the first orb.
                yield return new WaitForSeconds(repeatInterval);
            }
        }

        private static IEnumerator Orb(BossPhaseController owner, Character boss, ZNetView nview,
            int id, Player target, float speed, float life, float hitRadius, float spawnHeight,
            double damagePercent)
        {
            // Spawn points are scattered within 1.5 m horizontally around the boss, raised by
            // spawnHeight.
            var jitter = Random.insideUnitCircle * 1.5f;
            var pos = boss.transform.position + new Vector3(jitter.x, spawnHeight, jitter.y);
            nview.InvokeRPC(ZNetView.Everybody, "Rift_MtnEvt",
                id, OrbSpawn, pos, life);

            float sendT = 0;
            for (float t = 0; t < life; t += Time.deltaTime)
            {
                // Any of these conditions removes the orb with an end event whose flag is 0,
                // meaning no hit.
                if (boss == null || boss.IsDead() || !nview.IsOwner() || boss.IsFlying()
                    || owner == null || owner.SeekersSuppressed || target == null
                    || target.IsDead())
                {
                    if (nview != null && nview.IsValid())
                        nview.InvokeRPC(ZNetView.Everybody, "Rift_MtnEvt",
                            id, OrbEnd, pos, 0f);
                    yield break;
                }

                // The aim point is recomputed every frame, 1.2 m above the target's feet, so the
                // orb homes in.
                var chest = target.transform.position + Vector3.up * 1.2f;
                pos = Vector3.MoveTowards(pos, chest, speed * Time.deltaTime);
                if (Vector3.Distance(pos, chest) <= hitRadius)
                {
                    // An end flag of 1 marks a hit, and damage follows right after.
                    nview.InvokeRPC(ZNetView.Everybody, "Rift_MtnEvt",
                        id, OrbEnd, pos, 1f);
                    SwampSkillCommon.Hit(boss, nview, target, damagePercent);
                    yield break;
                }

                sendT += Time.deltaTime;
                // Position updates are throttled to about five per second instead of being sent
                // every frame.
                if (sendT >= 0.2f)
                {
                    sendT = 0;
                    nview.InvokeRPC(ZNetView.Everybody, "Rift_MtnEvt",
                        id, OrbMove, pos, 0f);
                }
                yield return null;
            }
            // The lifetime ran out without a hit, so the orb ends with flag 0.
            nview.InvokeRPC(ZNetView.Everybody, "Rift_MtnEvt", id, OrbEnd, pos, 0f);
        }

        private static int _nextOrbId = 100000;
    }
}
