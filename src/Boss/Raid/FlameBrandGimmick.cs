/*
 * Runs a raid gimmick that brands half of the arena players with a ring that follows them through
 * a countdown, then resolves an explosion for each brand. Each Brand record keeps its target,
 * current position, last broadcast position and last zone position. The tick loop updates these
 * while limiting how often network events and zone refreshes are sent. Resolve then decides for
 * each brand whether its ring overlaps another or is shared by exactly one unbranded player,
 * gathers a damage percent per player and applies it once. Success needs every surviving brand to
 * be shared with no overlaps and leads to zone clearing and a boss stagger; any early exit inside
 * the try sends an abort from the finally block.
 */
using System.Collections;
using System.Collections.Generic;
using Rift.Boss.Skills;
using Rift.Config;
using UnityEngine;

namespace Rift.Boss.Raid
{
    // 불의 낙인: 생존자 절반(내림, 최소 1)에게 낙인 링 표시. 카운트다운 동안 링은 대상을 따라가고 구역은 주기적으로 갱신.
    // 폭발 시 낙인끼리 겹치면 대상 overlapPercent, 링 안에 다른 한 명만 있으면 둘 다 sharedPercent, 그 외 대상 explodePercent.
    internal static class FlameBrandGimmick
    {
        /// <summary>
        /// Brand zones use ids ZoneBase plus the brand id, reused by AddZone for refreshes and by
        /// RemoveZone when a target is lost.
        /// </summary>
        private const int ZoneBase = 2000;
        private const float TickSeconds = 0.25f;
        private const float ZoneRefreshSeconds = 1f;
        /// <summary>
        /// A zone is re-added only when its target has moved more than this horizontally since the
        /// last zone update, and at most once per ZoneRefreshSeconds.
        /// </summary>
        private const float ZoneMoveThreshold = 1f;
        /// <summary>
        /// Position events are sent once the target has moved at least this far in 3D; comparing
        /// squared lengths avoids a square root.
        /// </summary>
        private const float PosSendThreshold = 0.2f;

        internal static IEnumerator Run(RaidGimmickContext ctx)
        {
            if (!RaidGimmickUtil.HostAlive(ctx)) yield break;
            var p = ctx.Params;
            float countdown = (float)RiftJson.GetNum(p, "countdownSeconds", 8);
            float ringRadius = (float)RiftJson.GetNum(p, "ringRadius", 6);
            float explodePct = (float)RiftJson.GetNum(p, "explodePercent", 0.30);
            float overlapPct = (float)RiftJson.GetNum(p, "overlapPercent", 0.60);
            float sharedPct = (float)RiftJson.GetNum(p, "sharedPercent", 0.15);
            float staggerSeconds = (float)RiftJson.GetNum(p, "staggerSeconds", 3);

            int aliveCount = RaidGimmickCommon.ArenaPlayers(ctx).Count;
            // At least two players are needed because a shared brand needs an unbranded partner;
            // with fewer, the run ends before the try, so no result or abort event is sent.
            if (aliveCount < 2)
            {
                ctx.Success = false;
                Plugin.Log.LogInfo("[Rift] 불의 낙인 건너뜀: 아레나 생존 인원 " + aliveCount + " < 2");
                yield break;
            }

            var brands = new List<Brand>();
            bool resultSent = false, success = false;

            try
            {
                yield return RaidGimmickCommon.ShoutName(ctx, ctx.GimmickIndex);
                if (!RaidGimmickUtil.HostAlive(ctx)) yield break;

                RaidGimmickCommon.Announce(ctx, 7);

                var alive = RaidGimmickCommon.ArenaPlayers(ctx);
                // The count is checked again after the shout because players may have left or died
                // in the meantime.
                if (alive.Count < 2) yield break;
                RaidGimmickUtil.Shuffle(alive);
                // Integer halving after the shuffle: two or three players give one brand and five
                // give two, and the branded targets are the first entries of the random order.
                int count = Mathf.Max(1, alive.Count / 2);
                for (int i = 0; i < count; i++)
                {
                    var b = new Brand { Id = i, Target = alive[i], Pos = alive[i].transform.position };
                    b.ZonePos = b.Pos;
                    b.SentPos = b.Pos;
                    brands.Add(b);
                    RaidGimmickCommon.Evt(ctx.Nview, b.Id, 20, b.Pos, ringRadius);
                    RaidGimmickCommon.AddZone(ctx, ZoneBase + b.Id, b.Pos, ringRadius);
                }

                RaidGimmickCommon.Announce(ctx, 13);

                float endAt = Time.time + countdown;
                RaidGimmickCommon.Countdown(ctx, countdown);
                float nextZoneAt = Time.time + ZoneRefreshSeconds;
                while (Time.time < endAt)
                {
                    // Waits a normal tick but shortens the last one to the time left, never below
                    // 0.02 s, so resolution lands close to endAt.
                    yield return new WaitForSeconds(Mathf.Min(TickSeconds, Mathf.Max(0.02f, endAt - Time.time)));
                    if (!RaidGimmickUtil.HostAlive(ctx)) yield break;
                    bool refreshZones = Time.time >= nextZoneAt;
                    if (refreshZones) nextZoneAt = Time.time + ZoneRefreshSeconds;
                    foreach (var b in brands)
                    {
                        if (!b.Active) continue;
                        // A target that is no longer valid deactivates its brand: an event with
                        // radius -1 is sent, the zone is removed, and the brand is left out of
                        // Resolve.
                        if (!RaidGimmickUtil.Valid(b.Target))
                        {
                            b.Active = false;
                            RaidGimmickCommon.Evt(ctx.Nview, b.Id, 21, b.Pos, -1f);
                            RaidGimmickCommon.RemoveZone(ctx, ZoneBase + b.Id);
                            continue;
                        }
                        b.Pos = b.Target.transform.position;
                        if ((b.Pos - b.SentPos).sqrMagnitude >= PosSendThreshold * PosSendThreshold)
                        {
                            b.SentPos = b.Pos;
                            RaidGimmickCommon.Evt(ctx.Nview, b.Id, 21, b.Pos, ringRadius);
                        }
                        if (refreshZones && SwampSkillCommon.Horizontal(b.Pos, b.ZonePos) > ZoneMoveThreshold)
                        {
                            b.ZonePos = b.Pos;
                            RaidGimmickCommon.AddZone(ctx, ZoneBase + b.Id, b.Pos, ringRadius);
                        }
                    }
                }

                success = Resolve(ctx, brands, ringRadius, explodePct, overlapPct, sharedPct);
                resultSent = true;
                RaidGimmickCommon.Evt(ctx.Nview, -1, 23, ctx.Boss.transform.position,
                    success ? 1f : 0f);
                RaidGimmickCommon.Announce(ctx, success ? 10 : 11);
                ctx.Success = success;
            }
            finally
            {
                if (!resultSent) RaidGimmickCommon.SendAbort(ctx, 23);
            }

            if (success && RaidGimmickUtil.HostAlive(ctx))
            {
                // Zones are cleared only on success, just before the stagger, which runs outside
                // the try.
                RaidGimmickCommon.ClearZones(ctx);
                yield return RaidGimmickCommon.StaggerBoss(ctx.Boss, staggerSeconds);
            }
        }

        private static bool Resolve(RaidGimmickContext ctx, List<Brand> brands,
            float ringRadius, float explodePct, float overlapPct, float sharedPct)
        {
            // Only active brands with valid targets take part; if none remain, allShared starts
            // false and the result is failure.
            var active = brands.FindAll(b => b.Active && RaidGimmickUtil.Valid(b.Target));
            foreach (var b in active) b.Pos = b.Target.transform.position;
            bool anyOverlap = false;
            bool allShared = active.Count > 0;
            var players = RaidGimmickCommon.ArenaPlayers(ctx);
            var damage = new Dictionary<Player, float>();
            var inZone = new Dictionary<Player, Brand>();
            foreach (var pl in players)
            {
                // Branded players are never counted as partners, and every other player is
                // assigned to the first ring that contains them, so a player under two rings helps
                // only one.
                if (active.Exists(b => b.Target == pl)) continue;
                foreach (var b in active) if (SwampSkillCommon.Horizontal(pl.transform.position, b.Pos) <= ringRadius)
                { inZone[pl] = b; break; }
            }
            for (int i = 0; i < active.Count; i++)
            {
                var b = active[i];
                bool overlapsAny = false;
                // Rings overlap when their centres are closer than two radii: with ringRadius 6,
                // brands 10 apart overlap and both targets take overlapPct.
                for (int j = 0; j < active.Count; j++) if (j != i &&
                    SwampSkillCommon.Horizontal(b.Pos, active[j].Pos) < 2f * ringRadius)
                { overlapsAny = true; break; }
                if (overlapsAny) anyOverlap = true;
                Player inside = null;
                int insideCount = 0;
                foreach (var kv in inZone)
                    if (ReferenceEquals(kv.Value, b)) { insideCount++; inside = kv.Key; }
                // Shared needs exactly one assigned partner; zero partners, or two or more, make
                // the brand explode at explodePct on its target alone.
                bool shared = !overlapsAny && insideCount == 1;
                if (!shared) allShared = false;
                // The target's percent is picked in priority order: overlap first, then shared,
                // then a plain explosion.
                float pct = overlapsAny ? overlapPct : (shared ? sharedPct : explodePct);
                Keep(damage, b.Target, pct);
                if (shared) Keep(damage, inside, sharedPct);
                RaidGimmickCommon.Evt(ctx.Nview, b.Id, 22, b.Pos, ringRadius);
            }
            foreach (var kv in damage) RaidGimmickCommon.HitMaxPercent(ctx.Boss, ctx.Nview, kv.Key, kv.Value);
            // Success requires that no brand overlapped and that every active brand was shared.
            return !anyOverlap && allShared;
        }

        /// <summary>
        /// Stores the percent for a player, keeps the larger value if one is already recorded, and
        /// ignores a null player.
        /// </summary>
        private static void Keep(Dictionary<Player, float> d, Player p, float pct)
        {
            if (p == null) return;
            float old;
            if (!d.TryGetValue(p, out old) || pct > old) d[p] = pct;
        }

        /// <summary>
        /// Per-brand state; Active turns false once the target is lost and stays false.
        /// </summary>
        private sealed class Brand
        {
            internal int Id;
            internal Player Target;
            internal Vector3 Pos;
            internal Vector3 ZonePos;
            internal Vector3 SentPos;
            internal bool Active = true;
        }
    }
}
