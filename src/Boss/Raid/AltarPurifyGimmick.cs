/*
 * Runs a timed raid gimmick in which players stand on altars spread around the arena edge until
 * each altar fills. The number of altars follows the arena player count within configured bounds.
 * An altar's progress rises only while at least one player is inside its radius, and it never
 * falls back. Progress and completion go out through Evt, and each altar's zone is added and then
 * removed when it finishes. Clearing every altar in time calls Succeed; otherwise players who are
 * not near a finished altar take a percentage hit, and the finally block sends an abort whenever
 * no result event went out.
 */
using System.Collections;
using System.Collections.Generic;
using Rift.Boss.Skills;
using Rift.Config;
using UnityEngine;

namespace Rift.Boss.Raid
{
    internal static class AltarPurifyGimmick
    {
        /// <summary>
        /// Zone ids are ZoneBase plus the altar index, so altar 2 uses zone 2102; AddZone and
        /// RemoveZone are given the same id.
        /// </summary>
        private const int ZoneBase = 2100;
        private const float Step = 0.1f;
        private const float SendInterval = 0.25f;
        private const float SafeRadius = 3f;

        internal static IEnumerator Run(RaidGimmickContext ctx)
        {
            if (!RaidGimmickUtil.HostAlive(ctx)) yield break;
            var p = ctx.Params;
            float duration = (float)RiftJson.GetNum(p, "durationSeconds", 15);
            int minAltars = Mathf.Max(1, RiftJson.GetInt(p, "minAltars", 3));
            int maxAltars = Mathf.Max(minAltars, RiftJson.GetInt(p, "maxAltars", 6));
            float radius = (float)RiftJson.GetNum(p, "radius", 2.5);
            // Floored at Step so a zero or negative setting cannot break the per-tick division by
            // needSeconds.
            float needSeconds = Mathf.Max(Step, (float)RiftJson.GetNum(p, "needSeconds", 3));
            float vulnPercent = (float)RiftJson.GetNum(p, "vulnPercent", 0.25);
            float vulnSeconds = (float)RiftJson.GetNum(p, "vulnSeconds", 10);
            float failPercent = (float)RiftJson.GetNum(p, "failPercent", 0.30);

            var center = ctx.Arena != null ? ctx.Arena.transform.position : ctx.Boss.transform.position;
            float floorRadius = ctx.Arena != null ? ctx.Arena.FloorRadius : 30f;
            int altarCount = 0;
            bool resultSent = false;

            try
            {
                yield return RaidGimmickCommon.ShoutName(ctx, ctx.GimmickIndex);
                if (!RaidGimmickUtil.HostAlive(ctx)) yield break;

                RaidGimmickCommon.Announce(ctx, 8);

                int aliveNow = RaidGimmickCommon.ArenaPlayers(ctx).Count;
                if (aliveNow < 1)
                {
                    Plugin.Log.LogInfo("[Rift] 화염 제단 정화 건너뜀: 아레나 생존 인원 0");
                    yield break;
                }
                // 제단 배치: 생존 인원 수로 개수 클램프, 아레나 가장자리 링에 균등 배치.
                int minA = Mathf.Min(minAltars, aliveNow);
                // The lower bound drops to the player count when there are fewer players than
                // minAltars: with defaults 3 and 6, two players give clamp(2, 2, 6) = 2 altars,
                // eight players give 6 and one player gives 1.
                int maxA = Mathf.Max(minA, maxAltars);
                altarCount = Mathf.Clamp(aliveNow, minA, maxA);
                var pos = new Vector3[altarCount];
                var progress = new float[altarCount];
                var done = new bool[altarCount];
                float start = Random.value * 360f;
                // Altars sit 4 units inside the floor edge and at least 1 from the centre, evenly
                // spaced by 360/altarCount degrees from a random start angle.
                float ringR = Mathf.Max(1f, floorRadius - 4f);
                for (int i = 0; i < altarCount; i++)
                {
                    float a = (start + 360f * i / altarCount) * Mathf.Deg2Rad;
                    pos[i] = RaidGimmickCommon.ClampInside(ctx.Arena, ctx.Boss,
                        new Vector3(center.x + Mathf.Cos(a) * ringR, 0f, center.z + Mathf.Sin(a) * ringR), 3.5f);
                    RaidGimmickCommon.Evt(ctx.Nview, i, 30, pos[i], radius);
                    RaidGimmickCommon.AddZone(ctx, ZoneBase + i, pos[i], radius);
                }

                RaidGimmickCommon.Announce(ctx, 14);

                float endAt = Time.time + duration;
                RaidGimmickCommon.Countdown(ctx, duration);
                float last = Time.time;
                float nextSendAt = Time.time + SendInterval;
                int remaining = altarCount;

                while (Time.time < endAt && remaining > 0)
                {
                    yield return new WaitForSeconds(Step);
                    if (!RaidGimmickUtil.HostAlive(ctx)) yield break;
                    // Time is capped at endAt so the last tick credits no progress past the
                    // deadline, and dt is the measured elapsed time rather than Step because
                    // WaitForSeconds can overshoot.
                    float now = Mathf.Min(Time.time, endAt);
                    float dt = Mathf.Max(0f, now - last);
                    last = now;
                    var players = RaidGimmickCommon.ArenaPlayers(ctx);
                    // Progress updates go out at most once every SendInterval, while completions
                    // are sent on the tick they happen.
                    bool send = Time.time >= nextSendAt;
                    if (send) nextSendAt = Time.time + SendInterval;
                    for (int i = 0; i < altarCount; i++)
                    {
                        if (done[i]) continue;
                        if (!AnyPlayerWithin(players, pos[i], radius)) continue;
                        // With needSeconds 3 and ticks of about 0.1 s, an occupied altar fills in
                        // roughly 30 ticks, and leaving it keeps the progress reached so far.
                        progress[i] = Mathf.Min(1f, progress[i] + dt / needSeconds);
                        if (progress[i] >= 1f)
                        {
                            done[i] = true;
                            remaining--;
                            RaidGimmickCommon.Evt(ctx.Nview, i, 32, pos[i], 0f);
                            RaidGimmickCommon.RemoveZone(ctx, ZoneBase + i);
                        }
                        else if (send)
                        {
                            RaidGimmickCommon.Evt(ctx.Nview, i, 31, pos[i], progress[i]);
                        }
                    }
                }

                bool success = remaining == 0;
                if (success)
                {
                    RaidGimmickCommon.Succeed(ctx, vulnSeconds, vulnPercent);
                }
                else
                {
                    RaidGimmickCommon.Evt(ctx.Nview, -1, 34, center, floorRadius);
                    foreach (var pl in RaidGimmickCommon.ArenaPlayers(ctx))
                    {
                        bool safe = false;
                        // A player is safe only within SafeRadius of an altar that was completed;
                        // unfinished altars give no cover.
                        for (int i = 0; i < altarCount && !safe; i++) safe = done[i] &&
                            SwampSkillCommon.Horizontal(pl.transform.position, pos[i]) <= SafeRadius;
                        if (!safe) RaidGimmickCommon.HitMaxPercent(ctx.Boss, ctx.Nview, pl, failPercent);
                    }
                    RaidGimmickCommon.Announce(ctx, 11);
                }

                // Set before the final Evt so the finally block does not also send an abort for
                // this run.
                resultSent = true;
                RaidGimmickCommon.Evt(ctx.Nview, -1, 33, center, success ? 1f : 0f);
            }
            finally
            {
                // Reached on every early yield break inside the try, such as a failed host check
                // or an arena with no players alive.
                if (!resultSent) RaidGimmickCommon.SendAbort(ctx, 33, center);
            }
        }

        /// <summary>
        /// Checks horizontal distance to each player in turn and returns on the first one inside
        /// the radius; an empty list gives false.
        /// </summary>
        private static bool AnyPlayerWithin(List<Player> players, Vector3 pos, float radius)
        {
            for (int a = 0; a < players.Count; a++)
                if (SwampSkillCommon.Horizontal(players[a].transform.position, pos) <= radius) return true;
            return false;
        }
    }
}
