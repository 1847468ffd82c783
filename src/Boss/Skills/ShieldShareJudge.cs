/*
 * Picks where the shared-shield circle goes, runs one timed round around it, and then judges the
 * round and deals its damage. PlanSites and PickSite both sweep rays out from the boss in 5-degree
 * steps from a random phase. Along each ray they place jittered samples at a fraction of the
 * distance to the usable floor edge, score them with Score, and pick at random among the
 * top-ranked ones. PickSite also filters candidates for lava safety and player reachability, and
 * falls back to looser passes, then a whole-grid scan, and finally to carving away lava. RunRound
 * is a coroutine that polls gatherers every Tick and drives ShieldShareKnock waves and pushes. It
 * then freezes the inside/outside split, reports it through RoundResult and applies damage.
 */
using System.Collections;
using System.Collections.Generic;
using HarmonyLib;
using Jotunn.Managers;
using Rift.Arena;
using Rift.Boss.Raid;
using Rift.Config;
using UnityEngine;

namespace Rift.Boss.Skills
{
    // 분담의 방패 — 마법진 자리 선정, 텔레그래프, 분담 판정, 결과 타격을 담당한다.
    internal static class ShieldShareJudge
    {
        // 후보 위치 샘플링 간격(도). 360도를 이 간격으로 훑어 각 방사선 위에 흔들림 N개.
        private const float AngleStepDeg = 5f;
        /// <summary>
        /// Each sweep tests about 72 rays, and each ray gets up to 3 samples, so one sweep yields
        /// up to about 216 candidates.
        /// </summary>
        private const int JitterSamples = 3;

        /// <summary>
        /// The list is rebuilt on each call, so it reflects where players stand right now; players
        /// on a different level from the boss are left out.
        /// </summary>
        internal static List<Player> Gatherers(Character boss, ArenaLifecycleComponent arena)
        {
            // 보스와 같은 레이어의 아레나 플레이어만 모이기 대상으로 본다.
            List<Player> gatherers = new List<Player>();
            foreach (Player p in RaidGimmickCommon.ArenaPlayers(boss, arena))
                if (SwampSkillCommon.SameLevel(boss.transform.position, p.transform.position)) gatherers.Add(p);
            return gatherers;
        }

        /// <summary>
        /// Grows linearly with the alive count but never goes below radiusMin. With the defaults, 4
        /// players give 2.5 + 0.8*4 = 5.7, while 1 player gives 3.3, so the floor of 3.5 is used
        /// instead.
        /// </summary>
        internal static float Radius(Dictionary<string, object> p, int alive)
        {
            return Mathf.Max((float)RiftJson.GetNum(p, "radiusMin", 3.5), (float)RiftJson.GetNum(p, "radiusBase", 2.5) + (float)RiftJson.GetNum(p, "radiusPerPlayer", 0.8) * alive);
        }

        /// <summary>
        /// Returns a horizontal angle in degrees from +X toward +Z, ranging from -180 to 180, and
        /// ignores y. It matches the cos-on-x, sin-on-z offsets used when sites are placed.
        /// </summary>
        private static float AngleOf(Vector3 from, Vector3 to) { return Mathf.Atan2(to.z - from.z, to.x - from.x) * Mathf.Rad2Deg; }

        // 보스에서 angDeg 방향으로 쏜 반직선이 중심 center, 반지름 limit인 원의 경계에 닿는 거리 (없으면 0).
        internal static float EdgeDistance(Vector3 b, Vector3 center, float limit, float angDeg)
        {
            // Solves |P + t*u|^2 = limit^2 for t, where P = b - center and u is the unit
            // direction, and takes the larger root. If the boss is outside the circle and the ray
            // points away, both roots are negative, so the result is clamped to 0. Example: with
            // the boss at the center and limit 20, half is 0 and disc is 400, so the result is 20.
            float cos = Mathf.Cos(angDeg * Mathf.Deg2Rad), sin = Mathf.Sin(angDeg * Mathf.Deg2Rad);
            float px = b.x - center.x, pz = b.z - center.z;
            float half = px * cos + pz * sin;                                   // 중심에서 수직이 내린 발까지의 부호 있는 거리
            float disc = half * half - (px * px + pz * pz - limit * limit);     // 근의 공식 판별식
            if (disc < 0) return 0;                                             // 원에 닿지 않음
            return Mathf.Max(0, -half + Mathf.Sqrt(disc));
        }

        // 마법진 자리 점수: ① 가장 가까운 플레이어까지의 실제 거리(상한 cap)
        // ② 보스-경계 거리 중 외곽 비율에 가까울수록 가산.
        private static float Score(Dictionary<string, object> p, Vector3 c, Vector3 bossPos, float edge, IList<Vector3> playerPositions)
        {
            // cap both bounds the player-distance term and weights the outer term, so each term
            // ranges from 0 to cap and the best possible score is 2*cap.
            float cap = Mathf.Max(0, (float)RiftJson.GetNum(p, "siteMaxPlayerDistCap", 25));
            float outerFrac = Mathf.Clamp01((float)RiftJson.GetNum(p, "siteOuterFraction", 0.7));

            float score = 0;
            // When there are no player positions or siteFarFromPlayers is off, only the outer term
            // counts.
            if (RiftJson.GetBool(p, "siteFarFromPlayers", true) && playerPositions.Count > 0)
            {
                float minToPlayer = float.MaxValue;
                foreach (Vector3 pp in playerPositions) minToPlayer = Mathf.Min(minToPlayer, SwampSkillCommon.Horizontal(pp, c));
                score += Mathf.Min(minToPlayer, cap);
            }
            // ② 외곽 판정 경계(= edge × 외곽 비율) 근접.
            float outerness = edge > 0.01f ? SwampSkillCommon.Horizontal(c, bossPos) / edge : outerFrac;
            score += cap * Mathf.Clamp01(1f - Mathf.Abs(outerness - outerFrac));
            return score;
        }

        /// <summary>
        /// Plans up to count sites with no lava checks. On the first attempt each later site must
        /// be at least minAngle from the previous site's direction and must not overlap earlier
        /// circles. The result can be shorter than count.
        /// </summary>
        internal static List<Vector3> PlanSites(Dictionary<string, object> p, Vector3 bossPos, Vector3 center,
            float floorRadius, float margin, IList<Vector3> playerPositions, float radius, int count)
        {
            List<Vector3> res = new List<Vector3>();

            float outerFrac = Mathf.Clamp01((float)RiftJson.GetNum(p, "siteOuterFraction", 0.7));
            float jitter = Mathf.Max(0, (float)RiftJson.GetNum(p, "siteFractionJitter", 0.1));
            float topFrac = Mathf.Clamp01((float)RiftJson.GetNum(p, "siteTopPickFraction", 0.25));
            float minAngle = (float)RiftJson.GetNum(p, "minAngleFromPrevious", 90);

            // 마법진이 내부원 안쪽에만 서도록 여유폭(margin)을 뺀다
            float limit = floorRadius - radius - margin;
            // If the floor is too small for radius plus margin, no circle fits and the list stays
            // empty.
            if (limit <= 0) return res;

            // Site i gets at most two attempts; the inner loop condition stops as soon as site i
            // has been added.
            for (int i = 0; i < count; i++)
            {
                // 1차 시도에서 후보가 없으면 각도·간격 조건 없이 한 번 더 시도한다.
                for (int attempt = 0; attempt < 2 && res.Count < i + 1; attempt++)
                {
                    List<KeyValuePair<float, Vector3>> cands = new List<KeyValuePair<float, Vector3>>();
                    // The phase is random in [0, 5), so repeated sweeps sample different rays.
                    float phase = Random.value * AngleStepDeg;        // 매번 다른 방사선을 쓰도록 위상 회전
                    for (float angDeg = phase; angDeg < 360f + phase; angDeg += AngleStepDeg)
                    {
                        float edge = EdgeDistance(bossPos, center, limit, angDeg);
                        if (edge <= 0.01f) continue;
                        // The angle rule compares only against the site just before this one, not
                        // against all earlier sites.
                        if (attempt == 0 && i > 0 && Mathf.Abs(Mathf.DeltaAngle(angDeg, AngleOf(bossPos, res[i - 1]))) < minAngle) continue;

                        for (int j = 0; j < JitterSamples; j++)
                        {
                            // The sample falls at outerFrac ± jitter of edge, clamped to 0..1. For
                            // example, edge 20 with 0.7 ± 0.1 lands between 12 and 16 m from the
                            // boss.
                            float frac = edge * Mathf.Clamp01(outerFrac + Random.Range(-jitter, jitter));
                            Vector3 c = bossPos + new Vector3(Mathf.Cos(angDeg * Mathf.Deg2Rad), 0f, Mathf.Sin(angDeg * Mathf.Deg2Rad)) * frac;

                            // Requires at least 2*radius between centers, so circles do not
                            // overlap; the retry attempt skips this rule.
                            if (attempt == 0 && !SpacedFrom(res, c, radius)) continue;          // (재시도 단계는 간격 무시)
                            cands.Add(new KeyValuePair<float, Vector3>(Score(p, c, bossPos, edge, playerPositions), c));
                        }
                    }
                    // No candidates on this attempt moves on to the relaxed retry, or ends the
                    // attempts.
                    if (cands.Count == 0) continue;

                    // 점수 상위권에서 무작위로 뽑는다.
                    cands.Sort((x, y) => y.Key.CompareTo(x.Key));
                    // Picks uniformly among the top ceil(count*topFrac) candidates, at least 1.
                    // For example, 200 candidates at 0.25 give the best 50; Random.Range excludes
                    // pick itself.
                    int pick = Mathf.Max(1, Mathf.CeilToInt(cands.Count * topFrac));
                    res.Add(cands[Random.Range(0, pick)].Value);
                }

                // Stops planning once a site can't be found even with relaxed rules, so the result
                // holds only the sites found so far.
                if (res.Count < i + 1)
                {
                    break; // 더는 못 찾음
                }
            }
            return res;
        }

        private static bool SpacedFrom(List<Vector3> sites, Vector3 c, float radius)
        {
            foreach (Vector3 t in sites)
                if (SwampSkillCommon.Horizontal(t, c) < radius * 2f) return false; // 원이 겹치지 않도록
            return true;
        }

        // 후보: 외곽 비율 근처 → 내부원 안 + 직전 자리와의 각도 + 용암 안전(CircleSafe) + 모든 플레이어가 닿을 수 있는 구획(Reachable).
        // carved = 안전 후보가 전혀 없어 마법진 자리의 용암을 깎았는지.
        internal static Vector3 PickSite(Dictionary<string, object> p, Character boss, ArenaLifecycleComponent arena, LavaFieldLayout lava,
            List<Player> alive, float radius, bool hasPrev, Vector3 prevSite, out bool carved)
        {
            // carved is false on every return path except the final lava-carving fallback.
            carved = false;
            float frac = Mathf.Clamp01((float)RiftJson.GetNum(p, "siteOuterFraction", 0.7));
            float jit = Mathf.Max(0f, (float)RiftJson.GetNum(p, "siteFractionJitter", 0.1));
            float topFrac = Mathf.Clamp01((float)RiftJson.GetNum(p, "siteTopPickFraction", 0.25));
            float minAngle = (float)RiftJson.GetNum(p, "minAngleFromPrevious", 90);
            // The margin is one lava cell wide.
            float margin = lava.Cell;
            Vector3 bossPos = boss.transform.position;
            // Center and floor radius come from the arena when there is one, otherwise from the
            // lava layout.
            Vector3 center = arena != null ? arena.transform.position : lava.Origin;
            float floorRadius = arena != null ? arena.FloorRadius : lava.Radius;
            // Unlike in PlanSites, limit is kept at 1 or more, so the sweep always has a circle to
            // hit.
            float limit = Mathf.Max(1f, floorRadius - radius - margin);
            float prevAngle = hasPrev ? AngleOf(bossPos, prevSite) : 0f;
            List<Vector3> playerPos = new List<Vector3>();
            foreach (Player pl in alive) playerPos.Add(pl.transform.position);
            List<KeyValuePair<float, Vector3>> cands = new List<KeyValuePair<float, Vector3>>();

            // A spot is rejected if its circle pokes out of the inner ring, breaks the angle rule,
            // touches lava, has its center on no component (a negative ComponentAt), or lies in a
            // component some alive player cannot reach. With no alive players, the reachability
            // check passes.
            bool Safe(Vector3 c, bool useAngle)
            {
                if (SwampSkillCommon.Horizontal(c, center) + radius > floorRadius - margin) return false;               // 내부원에서 튀어나옴
                if (useAngle && hasPrev && Mathf.Abs(Mathf.DeltaAngle(AngleOf(bossPos, c), prevAngle)) < minAngle) return false;
                if (!lava.CircleSafe(c, radius)) return false;
                int comp = lava.ComponentAt(c);
                if (comp < 0) return false;
                foreach (Player pl in alive)
                    if (!lava.Reachable(pl.transform.position, comp)) return false;
                return true;
            }

            // Appends to the shared cands list. The second call happens only after the first left
            // the list empty, so the relaxed pass starts clean.
            void Collect(bool useAngle)
            {
                float phase = Random.value * AngleStepDeg;
                for (float angDeg = phase; angDeg < 360f + phase; angDeg += AngleStepDeg)
                {
                    float edge = EdgeDistance(bossPos, center, limit, angDeg);
                    if (edge <= 0.01f) continue;

                    for (int j = 0; j < JitterSamples; j++)
                    {
                        float dist = edge * Mathf.Clamp01(frac + Random.Range(-jit, jit));
                        Vector3 c = bossPos + new Vector3(Mathf.Cos(angDeg * Mathf.Deg2Rad), 0f, Mathf.Sin(angDeg * Mathf.Deg2Rad)) * dist;
                        // Sets y to the lava layout's height, so the safety lookups and the
                        // returned site sit on that plane.
                        c.y = lava.Origin.y;
                        if (Safe(c, useAngle)) cands.Add(new KeyValuePair<float, Vector3>(Score(p, c, bossPos, edge, playerPos), c));
                    }
                }
            }

            // Uses the same top-fraction random pick as PlanSites, and is only reached when cands
            // is non-empty.
            Vector3 PickTop()
            {
                cands.Sort((x, y) => y.Key.CompareTo(x.Key));
                int pick = Mathf.Max(1, Mathf.CeilToInt(cands.Count * topFrac));
                return cands[Random.Range(0, pick)].Value;
            }

            Collect(true);
            if (cands.Count > 0) return PickTop();

            Collect(false);
            if (cands.Count > 0)
            {
                Plugin.Log.LogWarning("[Rift] 분담의 방패: 직전 위치와의 각도 조건을 만족하는 후보가 없어 조건을 완화함");
                return PickTop();
            }

            // 아레나 전체 칸에서 점수가 가장 높은 안전 후보
            Vector3 best = Vector3.zero;
            float bestScore = float.MinValue;
            bool found = false;
            // Scans every valid grid cell: idx maps to column idx % Dim and row idx / Dim. Each
            // cell is scored using the edge along the ray toward it, and the single best score
            // wins without randomness.
            for (int idx = 0; idx < lava.Valid.Length; idx++)
            {
                if (!lava.Valid[idx]) continue;
                Vector3 q = lava.CellCenter(idx % lava.Dim, idx / lava.Dim);
                if (!Safe(q, false)) continue;
                float edge = EdgeDistance(bossPos, center, limit, AngleOf(bossPos, q));
                float s = Score(p, q, bossPos, edge, playerPos);
                if (s > bestScore)
                {
                    bestScore = s;
                    best = q;
                    found = true;
                }
            }
            if (found)
            {
                Plugin.Log.LogWarning("[Rift] 분담의 방패: 외곽 비율 근처에 안전 후보가 없어 아레나에서 점수가 가장 높은 안전 후보로 보정함");
                return best;
            }

            // 마지막 폴백: 자리의 용암을 깎아 안전 지형으로 만든다
            float ang = hasPrev ? prevAngle + 180f : Random.value * 360f;
            float edgeDist = EdgeDistance(bossPos, center, limit, ang);
            Vector3 site = bossPos + new Vector3(Mathf.Cos(ang * Mathf.Deg2Rad), 0f, Mathf.Sin(ang * Mathf.Deg2Rad)) * (edgeDist * frac);
            // The site is passed through ClampInside with center and limit before carving.
            site = MountainSkillCommon.ClampInside(site, center, limit);
            site.y = lava.Origin.y;
            // CarveDisc gets a System.Random seeded from Unity's Random.
            lava.CarveDisc(site, radius, new System.Random(Random.Range(1, int.MaxValue)));
            carved = true;
            Plugin.Log.LogWarning("[Rift] 분담의 방패: 안전 후보가 전혀 없어 마법진 자리의 용암을 깎아 안전 지형으로 보정함");
            return site;
        }

        /// <summary>
        /// One cached WaitForSeconds is shared and reused for every poll.
        /// </summary>
        private static readonly WaitForSeconds Tick = new WaitForSeconds(0.2f);

        /// <summary>
        /// Also requires ownership, so a round stops if this instance is no longer the owner.
        /// </summary>
        internal static bool Alive(Character boss, ZNetView nview)
        {
            return boss != null && !boss.IsDead() && nview != null && nview.IsValid() && nview.IsOwner();
        }

        // 한 라운드: 텔레그래프 → 판정 → 결과 타격. 담당(owner)만 실행.
        // res.Aborted = 보스가 죽었거나 대상이 없음 (호출부가 중단 처리).
        internal static IEnumerator RunRound(Character boss, ZNetView nview, ArenaLifecycleComponent arena,
            Dictionary<string, object> p, int round, float seconds, Vector3 site, float radius, RoundResult res)
        {
            // impact is a fraction of max health that is handed to HitMaxPercent.
            float impact = (float)RiftJson.GetNum(p, "impactPercent", 0.6);
            float absorbRemain = Mathf.Max(0f, (float)RiftJson.GetNum(p, "absorbRemainPercent", 0));

            // Both events are keyed by round+1: the first carries the radius, the second the
            // duration.
            PlainsSkillCommon.Evt(nview, round + 1, 95, site, radius);
            PlainsSkillCommon.Evt(nview, round + 1, 100, site, seconds);
            float until = Time.time + seconds;
            // Holds per-monster cooldown end times for ApproachTick; it lives only for this round.
            Dictionary<Character, float> approachCd = new Dictionary<Character, float>();

            // 안에 모인 인원이 늘 때마다 파문을 일으킨다 (최소 간격 gatherWaveMinInterval).
            float gatherWaveMinInterval = Mathf.Max(0f, (float)RiftJson.GetNum(p, "gatherWaveMinInterval", 0.3));
            // Starting at -1000 lets the first rise in the inside count fire a wave at once.
            float gatherWaveLastAt = -1000f;
            int gathererPeak = 0;

            while (Time.time < until)
            {
                if (!Alive(boss, nview)) { res.Aborted = true; yield break; }
                List<Player> current = Gatherers(boss, arena);
                int insideCount = CountInside(current, site, radius);
                // Broadcasts the inside count and the total gatherer count on every tick.
                PlainsSkillCommon.Evt(nview, insideCount, 96, Vector3.zero, current.Count);
                // A wave fires when the inside count beats the recorded peak and the interval has
                // passed. A rise inside the interval leaves the peak unchanged, so the wave fires
                // on a later tick, and drops lower the peak so re-entry fires again. Example: 0→2
                // fires, 2→1 sets the peak to 1, and 1→2 fires again.
                if (insideCount > gathererPeak)
                {
                    if (Time.time - gatherWaveLastAt >= gatherWaveMinInterval)
                    {
                        gatherWaveLastAt = Time.time;
                        gathererPeak = insideCount;
                        ShieldShareKnock.GatherWave(p, boss, nview, arena, site, radius, 101);
                    }
                }
                else
                {
                    gathererPeak = insideCount;
                }
                ShieldShareKnock.ApproachTick(p, boss, arena, site, radius, approachCd);
                float remaining = until - Time.time;
                if (remaining <= 0f) break;
                // The last wait is shortened to the time left, so the loop ends at until.
                yield return remaining < 0.2f ? new WaitForSeconds(remaining) : Tick;
            }
            // 판정 입력(모인 인원과 안/밖)은 여기서 잡혀 타격까지 바뀌지 않음
            List<Player> gatherers = Gatherers(boss, arena);
            if (gatherers.Count == 0) { res.Aborted = true; yield break; }

            List<Player> outside = new List<Player>(), inside = new List<Player>();
            // The boundary is inclusive: a player at exactly radius counts as inside, matching
            // CountInside.
            foreach (Player q in gatherers) (SwampSkillCommon.Horizontal(q.transform.position, site) <= radius ? inside : outside).Add(q);
            // Success needs every gatherer inside the circle.
            res.Success = outside.Count == 0;   // 한 명도 밖에 없으면 성공
            PlainsSkillCommon.Evt(nview, res.Success ? 1 : 0, 97, site, radius);   // 결과 확정
            // There is a half-second gap between the result event and the damage, and the boss is
            // checked again after it.
            yield return new WaitForSeconds(0.5f);
            if (!Alive(boss, nview)) { res.Aborted = true; yield break; }

            if (res.Success)
            {
                ShieldShareKnock.Apply(p, boss, arena, site, radius);   // 마법진 주변 몬스터를 밀어냄
                // Each gatherer takes impact/n*absorbRemain. For example, 0.6 split over 3 players
                // with absorbRemain 0.5 gives 0.1 each; the default of 0 deals nothing.
                if (absorbRemain > 0f) foreach (Player q in gatherers) RaidGimmickCommon.HitMaxPercent(boss, nview, q, impact / gatherers.Count * absorbRemain);  // 분담 성공 → 일부 남김
            }
            else
            {
                // Inside players split impact among themselves, while each outside player takes
                // the full impact. For example, 2 inside and 1 outside give 0.3, 0.3 and 0.6.
                foreach (Player q in inside) RaidGimmickCommon.HitMaxPercent(boss, nview, q, impact / inside.Count);  // 안: impact를 인원수로 나눠서
                foreach (Player q in outside) RaidGimmickCommon.HitMaxPercent(boss, nview, q, impact);                // 밖: 각자 impact
            }
        }

        private static int CountInside(List<Player> players, Vector3 site, float radius)
        {
            int n = 0;
            foreach (Player p in players)
                if (SwampSkillCommon.Horizontal(p.transform.position, site) <= radius) n++;
            return n;
        }

        /// <summary>
        /// Passed in by the caller because a coroutine cannot return a value; both flags start
        /// false.
        /// </summary>
        internal sealed class RoundResult { internal bool Aborted; internal bool Success; }
    }
}
