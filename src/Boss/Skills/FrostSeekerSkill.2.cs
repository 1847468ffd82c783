using System.Collections;
using System.Collections.Generic;
using Rift.Arena;
using Rift.Config;
using Rift.Util;
using UnityEngine;

namespace Rift.Boss.Skills
{
    // Frost Seeker — a per-player homing orb.
    //
    // Launched from near the boss toward a player. It follows the player and,
    // on reaching them, deals damage equal to a percentage of max health.
    //
    // A round launches orbsPerPlayer orbs per living target, so the team sees
    // several at once. All motion is simulated on the owner and sent out by RPC.
    internal static class FrostSeekerSkill
    {
        /// <summary>
        /// Orb ids come from one counter shared by every boss running this skill, so ids stay
        /// distinct across rounds and targets. They start high, and the counter is only ever
        /// incremented before use.
        /// </summary>
        private static int _nextOrbId = 100000;

        internal static IEnumerator Run(BossPhaseController owner, Character boss, Dictionary<string, object> p)
        {
            var minDistance = (float)RiftJson.GetNum(p, "minDistance", 8);
            // Clamped to at least 1 so a zero or negative config value still launches one orb per
            // target.
            var orbsPerPlayer = Mathf.Max(1, RiftJson.GetInt(p, "orbsPerPlayer", 1));
            var speed = (float)RiftJson.GetNum(p, "speed", 3.2);
            var lifeSeconds = (float)RiftJson.GetNum(p, "lifeSeconds", 9);
            var hitRadius = (float)RiftJson.GetNum(p, "hitRadius", 1.3);
            var spawnHeight = (float)RiftJson.GetNum(p, "spawnHeight", 2.5);
            var launchGap = (float)RiftJson.GetNum(p, "launchGap", 0.6);
            var damagePercent = RiftJson.GetNum(p, "damagePercentOfMaxHealth", 0.14);
            var repeatInterval = (float)RiftJson.GetNum(p, "repeatInterval", 7);
            var arenaCheckRadius = (float)RiftJson.GetNum(p, "arenaCheckRadius", 120);
            var stopAtHpPercent = RiftJson.GetNum(p, "stopAtHpPercent", 0);

            while (true)
            {
                // Health percentage at or below stopAtHpPercent ends the skill. With the default
                // 0, it runs until the boss dies.
                if (boss == null || boss.IsDead() || boss.GetHealthPercentage() <= stopAtHpPercent) break;
                var nview = boss.GetComponent<ZNetView>();
                // Only the owner simulates orbs. Once ownership moves elsewhere, this coroutine
                // stops and does not keep sending duplicate RPCs.
                if (nview == null || !nview.IsOwner()) break;
                // No new orbs while the boss is flying or seekers are suppressed.
                var targets = (boss.IsFlying() || owner.SeekersSuppressed)
                    ? new List<Player>() : MountainSkillCommon.Targets(boss, arenaCheckRadius, minDistance);
                // With no valid targets the loop polls every half second instead of waiting the
                // full repeatInterval, so a player stepping into range is picked up quickly.
                if (targets.Count == 0) { yield return new WaitForSeconds(0.5f); continue; }

                SwampSkillCommon.Taunt(boss, "rift_taunt_seeker");

                foreach (var player in targets)
                {
                    for (var k = 0; k < orbsPerPlayer; k++)
                    {
                        if (owner.SeekersSuppressed) break; // seekers switched off mid-round
                        owner.StartCoroutine(Orb(owner, boss, nview, ++_nextOrbId, player, speed,
                            lifeSeconds, hitRadius, spawnHeight, damagePercent));
                        yield return new WaitForSeconds(launchGap);
                        // Orbs are launched one at a time, launchGap apart. With 3 targets, 2 orbs
                        // each and a 0.6 gap, a round takes 3.6 s before repeatInterval starts.
                        if (boss == null || boss.IsDead()) yield break;
                    }
                }
                yield return new WaitForSeconds(repeatInterval);
            }
        }

        // One orb, simulated from the owner. It tracks its target each frame so
        // a moving player can still be reached, and straight-lines when they
        // stand still. Expires after lifeSeconds without a hit.
        private static IEnumerator Orb(BossPhaseController owner, Character boss, ZNetView nview, int id,
            Player target, float speed, float life, float hitRadius, float spawnHeight, double damagePercent)
        {
            // The random offset within 1.5 units keeps orbs launched in the same round from
            // stacking on one point.
            var jitter = Random.insideUnitCircle * 1.5f;
            var pos = boss.transform.position + new Vector3(jitter.x, spawnHeight, jitter.y);
            // Event 10 spawns the orb on every client, 11 moves it and 12 removes it. For 12, the
            // last argument is 1 on a hit and 0 on a silent removal.
            nview.InvokeRPC(ZNetView.Everybody, "Rift_MtnEvt", id, 10, pos, life);

            var sendT = 0f;
            for (var t = 0f; t < life; t += Time.deltaTime)
            {
                // Every abort path sends a removal event so clients never keep an orphaned orb on
                // screen.
                if (boss == null || boss.IsDead() || !nview.IsOwner() || boss.IsFlying() || owner == null
                    || owner.SeekersSuppressed || target == null || target.IsDead())
                {
                    if (nview != null && nview.IsValid())
                        nview.InvokeRPC(ZNetView.Everybody, "Rift_MtnEvt", id, 12, pos, 0f);
                    yield break;
                }

                // The aim point is 1.2 units above the player's feet, roughly chest height, so the
                // orb does not skim the ground.
                var chest = target.transform.position + Vector3.up * 1.2f;
                pos = Vector3.MoveTowards(pos, chest, speed * Time.deltaTime);
                if (Vector3.Distance(pos, chest) <= hitRadius)
                {
                    nview.InvokeRPC(ZNetView.Everybody, "Rift_MtnEvt", id, 12, pos, 1f);
                    SwampSkillCommon.Hit(boss, nview, target, damagePercent);
                    yield break;
                }

                sendT += Time.deltaTime;
                // Position updates are throttled to about five per second. Clients see movement at
                // that rate and not every frame.
                if (sendT >= 0.2f)
                {
                    sendT = 0f;
                    nview.InvokeRPC(ZNetView.Everybody, "Rift_MtnEvt", id, 11, pos, 0f);
                }
                yield return null;
            }
            // Lifetime ran out without a hit — just go away.
            nview.InvokeRPC(ZNetView.Everybody, "Rift_MtnEvt", id, 12, pos, 0f);
        }
    }
}
