/*
 * Runs the healing phase for sacrificed players after a successful meteor judgement, using a
 * series of moving healing circles. Each round places one circle, broadcasts it, then heals
 * victims standing inside every half second until the round times out or every victim is capped. A
 * per-player running total caps healing at healPct of max health across all rounds, and the
 * finally block removes any circle left up by an early exit.
 */
using System.Collections;
using System.Collections.Generic;
using Rift.Boss.Skills;
using Rift.Config;
using UnityEngine;

namespace Rift.Boss.Raid
{
    internal static class MeteorSacrificeHeal
    {
        private const float ZoneRadius = 3f;

        private const float Tick = 0.5f;

        private const float HealSecondsToFull = 3f;

        private const int ZoneIdBase = 1010;

        internal static IEnumerator Run(RaidGimmickContext ctx, List<Player> victims, List<Vector3> victimPos)
        {
            Dictionary<string, object> p = ctx.Params;
            float healPct = (float)RiftJson.GetNum(p, "healPercent", 0.15);
            int count = Mathf.Max(0, RiftJson.GetInt(p, "healCount", 3));
            float moveDist = (float)RiftJson.GetNum(p, "healMoveDistance", 10d);
            float timeout = (float)RiftJson.GetNum(p, "healTimeoutSeconds", 15d);
            if (count == 0 || healPct <= 0f || victims.Count == 0) yield break;

            // Running total of the healed fraction per victim; only non-null victims get an entry,
            // and the tick loop skips anyone without one.
            var got = new Dictionary<Player, float>();
            foreach (Player v in victims) if (v != null) got[v] = 0f;

            Vector3 avg = Vector3.zero;
            foreach (Vector3 vp in victimPos) avg += vp;
            // Average of the recorded impact positions; the Max(1) guard only matters when
            // victimPos is empty.
            avg /= Mathf.Max(1, victimPos.Count);

            // zoneId is -1 whenever no circle is live, which tells the finally block whether there
            // is anything to remove.
            int zoneId = -1;
            Vector3 center = avg;
            try
            {
                for (int round = 0; round < count; round++)
                {
                    if (!RaidGimmickUtil.HostAlive(ctx) || AllDone(got, healPct)) yield break;
                    Vector2 dir = Random.insideUnitCircle.normalized;
                    // The first circle lands 2 to 6 m from where the victims stood; later ones
                    // jump moveDist from the previous centre, then are clamped inside the arena
                    // with a 4 m margin.
                    Vector3 target = round == 0
                        ? avg + new Vector3(dir.x, 0f, dir.y) * Random.Range(2f, 6f)
                        : center + new Vector3(dir.x, 0f, dir.y) * moveDist;
                    center = RaidGimmickCommon.ClampInside(ctx.Arena, ctx.Boss, target, ZoneRadius + 1f);
                    zoneId = ZoneIdBase + round;

                    RaidGimmickCommon.Evt(ctx.Nview, round, 17, center, ZoneRadius);
                    RaidGimmickCommon.AddZone(ctx, zoneId, center, ZoneRadius);

                    // Spreads the cap over three seconds. Example: healPct 0.15 gives 0.025 per
                    // 0.5 s tick, so six ticks inside the circle fill a victim.
                    float healPerTick = healPct / HealSecondsToFull * Tick;
                    for (float t = 0f; t < timeout; t += Tick)
                    {
                        yield return new WaitForSeconds(Tick);
                        if (!RaidGimmickUtil.HostAlive(ctx)) yield break;
                        foreach (Player v in victims)
                        {
                            if (v == null || v.IsDead() || !got.ContainsKey(v)) continue;
                            float have = got[v];
                            if (have >= healPct) continue;
                            if (SwampSkillCommon.Horizontal(v.transform.position, center) > ZoneRadius) continue;
                            // Players more than 6 m above or below the centre get nothing even
                            // when horizontally inside.
                            if (Mathf.Abs(v.transform.position.y - center.y) > 6f) continue;
                            // Trims the last tick so the running total lands exactly on healPct.
                            float amount = Mathf.Min(healPerTick, healPct - have);
                            got[v] = have + amount;
                            v.Heal(v.GetMaxHealth() * amount, true);
                        }
                        if (AllDone(got, healPct)) break;
                    }

                    RaidGimmickCommon.Evt(ctx.Nview, round, 18, center, 0f);
                    RaidGimmickCommon.RemoveZone(ctx, zoneId);
                    zoneId = -1;
                }
            }
            finally
            {
                if (zoneId >= 0 && ctx.Nview != null && ctx.Nview.IsValid())
                {
                    // The round index for the end event is recovered from the zone id.
                    RaidGimmickCommon.Evt(ctx.Nview, zoneId - ZoneIdBase, 18, center, 0f);
                    RaidGimmickCommon.RemoveZone(ctx, zoneId);
                }
            }
        }

        /// <summary>
        /// Null or dead players count as done, so only living, uncapped victims keep a round going.
        /// </summary>
        private static bool AllDone(Dictionary<Player, float> got, float healPct)
        {
            foreach (KeyValuePair<Player, float> kv in got)
                if (kv.Key != null && !kv.Key.IsDead() && kv.Value < healPct) return false;
            return true;
        }
    }
}
