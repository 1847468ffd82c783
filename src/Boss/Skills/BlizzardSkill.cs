/*
 * Runs a repeating boss attack that drops rounds of warning discs from above the arena onto the
 * floor. The outer loop continues while the boss is alive, network owner and above the health
 * cut-off. Each pass takes off, taunts, then places discs over every live player plus random
 * non-overlapping spots. Each disc runs as its own coroutine on the owner, sharing one counter. A
 * round ends when that counter reaches the disc count or a timeout passes, and TryPlace picks the
 * random spots by rejection sampling.
 */
using System.Collections;
using System.Collections.Generic;
using Rift.Arena;
using Rift.Config;
using UnityEngine;

namespace Rift.Boss.Skills
{
    internal static class BlizzardSkill
    {
        internal static IEnumerator Run(BossPhaseController owner, Character boss, Dictionary<string, object> p)
        {
            // Clamped to at least 1, so the interpolation below only divides by rounds - 1 when
            // there are two or more rounds.
            int rounds = Mathf.Max(1, RiftJson.GetInt(p, "rounds", 3));
            int discs = RiftJson.GetInt(p, "discsPerRound", 10);
            float r0 = (float)RiftJson.GetNum(p, "radius", 4.5), r1 = (float)RiftJson.GetNum(p, "radiusEnd", 6.0);
            float w0 = (float)RiftJson.GetNum(p, "warningSeconds", 1.6), w1 = (float)RiftJson.GetNum(p, "warningSecondsEnd", 1.1);
            float skyHeight = (float)RiftJson.GetNum(p, "skyHeight", 9.0), roundGap = (float)RiftJson.GetNum(p, "roundGap", 1.0);
            double pct = RiftJson.GetNum(p, "damagePercentOfMaxHealth", 0.20);
            float repeat = (float)RiftJson.GetNum(p, "repeatInterval", 18.0);
            int tries = RiftJson.GetInt(p, "placementTries", 12);
            float checkR = (float)RiftJson.GetNum(p, "arenaCheckRadius", 120.0);
            double stopAt = RiftJson.GetNum(p, "stopAtHpPercent", 0.0);
            // With the default stopAt of 0 the skill repeats until the boss dies or is destroyed.
            while (!(boss == null || boss.IsDead()) && boss.GetHealthPercentage() > stopAt)
            {
                ZNetView nview = boss.GetComponent<ZNetView>();
                // Losing ownership ends the coroutine outright rather than waiting to regain it.
                if (nview == null || !nview.IsOwner()) yield break;
                ArenaLifecycleComponent arena = MountainSkillCommon.FindArena(boss.transform.position);
                List<Player> players = MountainSkillCommon.Targets(boss, checkR, 0);
                // Without an arena or targets, poll again after half a second instead of spending
                // the full repeat interval.
                if (arena == null || players.Count == 0) { yield return new WaitForSeconds(0.5f); continue; }
                if (!boss.IsFlying()) boss.TakeOff();
                SwampSkillCommon.Taunt(boss, "rift_taunt_blizzard");
                Vector3 c = arena.transform.position;
                float sky = c.y + skyHeight;
                for (int round = 0; round < rounds; round++)
                {
                    // t runs from 0 to 1 across the rounds; with defaults and 3 rounds, round 1
                    // gives t = 0.5, radius 5.25 and warning 1.35 s, while a single round uses the
                    // end values.
                    float t = rounds > 1 ? (float)round / (rounds - 1) : 1f;
                    float r = Mathf.Lerp(r0, r1, t), wt = Mathf.Lerp(w0, w1, t);
                    var placed = new List<Vector3>();
                    // Player discs go in first so random discs keep clear of them; player discs
                    // themselves may overlap each other.
                    foreach (Player pl in players)
                        if (pl != null && !pl.IsDead()) placed.Add(new Vector3(pl.transform.position.x, sky, pl.transform.position.z));
                    for (int n = 0; n < discs; n++)
                        if (TryPlace(c, arena.FloorRadius - r, r, sky, tries, placed, out Vector3 sp)) placed.Add(sp);
                    var counter = new FrostCeilingSkill.Counter();
                    foreach (Vector3 sp in placed)
                        owner.StartCoroutine(FrostCeilingSkill.Disc(boss, nview, null, sp, 0f, r, 0f, wt, pct, counter));
                    // The cap of warning time plus 3 s ends the wait even if the counter never
                    // reaches the placed count.
                    float deadline = wt + 3f, t0 = 0f;
                    while (counter.Done < placed.Count && t0 < deadline)
                    {
                        if (boss == null || boss.IsDead()) yield break;
                        yield return null; t0 += Time.deltaTime;
                    }
                    // No gap after the final round; the repeat interval follows instead.
                    if (round < rounds - 1) yield return new WaitForSeconds(roundGap);
                }
                yield return new WaitForSeconds(repeat);
            }
        }

        /// <summary>
        /// Tries at least once; a negative limit collapses every candidate onto the centre. A
        /// candidate is accepted only if its horizontal distance to every placed centre is at least
        /// twice the radius, so discs do not overlap; on failure spot stays at the centre and false
        /// is returned.
        /// </summary>
        private static bool TryPlace(Vector3 center, float limit, float radius, float y, int tries, List<Vector3> placed, out Vector3 spot)
        {
            spot = center;
            for (int i = 0; i < Mathf.Max(1, tries); i++)
            {
                Vector2 o = UnityEngine.Random.insideUnitCircle * Mathf.Max(0f, limit);
                var cand = new Vector3(center.x + o.x, y, center.z + o.y);
                bool clear = true;
                foreach (Vector3 q in placed)
                    if (SwampSkillCommon.Horizontal(cand, q) < radius * 2f) { clear = false; break; }
                if (!clear) continue;
                spot = cand;
                return true;
            }
            return false;
        }
    }
}
