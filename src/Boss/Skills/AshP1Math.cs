/*
 * Pure 2D math for the first phase's hazards, working on AshPoint positions in the XZ plane
 * without touching scene objects. Marks are placed either leniently, where PlaceMarks relaxes
 * spacing and always returns count points, or strictly, where PlaceMarksStrict drops any point it
 * cannot space. Beacons are placed, claimed per player with Occupy and held with HoldTimer until
 * lit. Charges are measured against the arena circle and circular obstacles, then followed with
 * ChargePoint. Randomness comes only from the caller's System.Random, so the same seed and inputs
 * give the same layout.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Rift.Boss.Skills {
    // P1 쏟아지는 심판 순수 계산. 숫자로 주위 상황을 다루고 GameObject/ZDO는 건드리지 않는다.
    internal static class AshP1Math {
        const float TwoPi = Mathf.PI * 2f;

        // 표적 N + 나머지 랜덤. 발밑부터 재시도하고 못 놓으면 간격만 줄여(각 단계 40회) 다시 한다. 끝까지 못 놓으면 마지막 칸에 놓는다.
        internal static List<AshPoint> PlaceMarks(System.Random rng, IList<AshPlayerPos> players, int count, int footCount, AshPoint center, float limit, float minSep, IList<AshPoint> avoid, float avoidSep) {
            List<AshPoint> outp = new List<AshPoint>(Math.Max(0, count));
            // A limit below 1 is raised to 1, so the disc never collapses to a point.
            limit = Math.Max(1f, limit);
            // Separation multipliers tried in order: full minSep, then 75% and 50%.
            float[] steps = { 1f, 0.75f, 0.5f };
            // Foot marks are clamped to 0..min(count, player count), with a null player list
            // giving none; foot mark i targets players[i].
            footCount = Math.Min(Math.Max(0, footCount), Math.Min(count, players == null ? 0 : players.Count));
            for (int i = 0; i < count; i++) {
                bool foot = i < footCount;
                // The center is replaced by the first candidate, so a mark that never fits lands
                // on the last of its 120 candidates, not on the center.
                AshPoint fallback = center;
                bool placed = false;
                for (int s = 0; s < steps.Length && !placed; s++) {
                    float sep = minSep * steps[s];
                    for (int attempt = 0; attempt < 40 && !placed; attempt++) {
                        AshPoint p = foot ? NearPlayer(rng, players[i], attempt, sep, center, limit) : RandomInside(rng, center, limit);
                        fallback = p;
                        if (TooClose(p, outp, sep)) continue;
                        // The avoid list constrains only random marks, and only at full
                        // separation; the relaxed steps ignore it.
                        if (!foot && steps[s] == 1f && avoid != null && TooClose(p, avoid, avoidSep)) continue;
                        placed = true;
                    }
                    if (placed) break;
                }
                // Added whether it fit or not, so the result holds exactly count points when count
                // is positive.
                outp.Add(fallback);
            }
            return outp;
        }

        static AshPoint NearPlayer(System.Random rng, AshPlayerPos player, int attempt, float sep, AshPoint center, float limit) {
            AshPoint p = new AshPoint(player.X, player.Z);
            // Attempt 0 is exactly at the player's feet. Later attempts scatter at sep*(0.5 + u*(1
            // + attempt/10)), so sep 4 at attempt 20 ranges from 2 to 14.
            if (attempt > 0) {
                float a = (float)(rng.NextDouble() * TwoPi);
                float d = sep * (0.5f + (float)rng.NextDouble() * (1f + attempt / 10f));
                p = new AshPoint(p.X + (float)Math.Cos(a) * d, p.Z + (float)Math.Sin(a) * d);
            }
            return ClampInside(p, center, limit);
        }

        static AshPoint RandomInside(System.Random rng, AshPoint center, float limit) {
            float a = (float)(rng.NextDouble() * TwoPi);
            // The square root of the uniform draw spreads points evenly by area instead of
            // bunching them at the center.
            float r = limit * (float)Math.Sqrt(rng.NextDouble());
            return new AshPoint(center.X + (float)Math.Cos(a) * r, center.Z + (float)Math.Sin(a) * r);
        }

        internal static AshPoint ClampInside(AshPoint p, AshPoint center, float limit) {
            float dx = p.X - center.X, dz = p.Z - center.Z;
            float mag = (float)Math.Sqrt(dx * dx + dz * dz);
            // Points inside the limit, or at the center where there is no direction, come back
            // unchanged; others are pulled along their ray onto the edge, so with center (0,0) and
            // limit 10 the point (20,0) becomes (10,0).
            if (mag <= limit || mag < 0.0001f) return p;
            float scale = limit / mag;
            return new AshPoint(center.X + dx * scale, center.Z + dz * scale);
        }

        static bool TooClose(AshPoint p, IList<AshPoint> others, float dist) {
            for (int i = 0; i < others.Count; i++) if (AshPoint.Dist(p, others[i]) < dist) return true;
            return false;
        }

        internal static int FieldOverflow(int count, int max) {
            // Counts how many exceed the cap, with the cap raised to at least 1: count 7 with max
            // 5 gives 2, and max 0 behaves like 1.
            return Math.Max(0, count - Math.Max(1, max));
        }

        internal static int MeteorCount(int baseCount, int perPlayer, int players, int max) {
            int safeMax = Math.Max(0, max);
            // Negative inputs count as 0 and the total is capped: base 3 plus 2 per player for 4
            // players gives 11, cut to 8 when max is 8.
            return Math.Max(0, Math.Min(safeMax, Math.Max(0, baseCount) + Math.Max(0, perPlayer) * Math.Max(0, players)));
        }

        // 정석: 모든 지점은 최소 간격을 지킨다. 정해진 횟수 안에 못 찾은 지점은 뺀다.
        internal static List<AshPoint> PlaceMarksStrict(System.Random rng, IList<AshPlayerPos> players, int count, int footCount, AshPoint center, float limit, float minSep, IList<AshPoint> existing, int attempts) {
            List<AshPoint> outp = new List<AshPoint>(Math.Max(0, count));
            limit = Math.Max(1f, limit);
            footCount = Math.Min(Math.Max(0, footCount), Math.Min(count, players == null ? 0 : players.Count));
            for (int i = 0; i < count; i++) {
                bool foot = i < footCount;
                // Each mark has its own budget of attempts and never relaxes minSep; a budget of
                // zero or less places nothing.
                for (int a = 0; a < attempts; a++) {
                    AshPoint p = foot ? NearPlayer(rng, players[i], a, minSep, center, limit) : RandomInside(rng, center, limit);
                    // Unlike in PlaceMarks, the existing points constrain foot marks as well as
                    // random ones.
                    if (TooClose(p, outp, minSep) || (existing != null && TooClose(p, existing, minSep))) continue;
                    // A dropped foot mark leaves no placeholder, so output positions no longer
                    // line up with player indices.
                    outp.Add(p);
                    break;
                }
            }
            return outp;
        }

        // === 감전 지형 ===
        // 도착 뒤 감전이 켜졌는지.
        internal static bool IsArmed(float now, float landedAt, float armSeconds) {
            // Inclusive test: landing at 10 with arm 1.5 means armed from 11.5 on; IsExpired
            // applies the same test to the lifetime.
            return now - landedAt >= armSeconds;
        }

        /// <summary>
        /// Touch and blast tests include the radius itself and take a distance already measured in
        /// the horizontal plane.
        /// </summary>
        internal static bool Touched(float horizontalDist, float touchRadius) {
            return horizontalDist <= touchRadius;
        }

        internal static bool InBlast(float horizontalDist, float explosionRadius) {
            return horizontalDist <= explosionRadius;
        }

        internal static bool IsExpired(float now, float landedAt, float lifeSeconds) {
            return now - landedAt >= lifeSeconds;
        }

        // === 배기관/벽 ===
        internal static float SweepStartAngle(int id) {
            // The fractional part of id*0.6180339, scaled to a full turn, puts consecutive ids far
            // apart: id 1 gives about 3.88 rad and id 2 about 1.48 rad. A negative id gives a
            // negative angle because % keeps the sign.
            return ((id * 0.6180339f) % 1f) * TwoPi;
        }

        // 판정 시작 뒤에 불이 돈다. 한 방향으로 갔다가 되밟아 기준 위치로 돌아온다.
        // progress = 기준 -> 중간 -> 기준, a0 + pi*progress = start -> mid -> start.
        internal static float SweepProgress(float t, float judgeStart, float rotateSeconds) {
            // Time since judging began; with rotateSeconds 4, e=2 gives 0.5, e=6 gives 0.5 on the
            // way back, and from e=8 on it stays 0.
            float e = t - judgeStart;
            if (e <= 0f) return 0f;
            if (e < rotateSeconds) return e / rotateSeconds;
            if (e < rotateSeconds * 2f) return 2f - e / rotateSeconds;
            return 0f;
        }

        internal static float SweepAngle(float a0, float progress) {
            // Progress 1 is half a turn past a0, so the sweep covers π and returns.
            return a0 + Mathf.PI * progress;
        }

        // sectors칸 번갈아. 시작각에서 튼 각도를 0~2pi로 맞추고 홀수 칸이면 불이다.
        internal static bool IsFire(float angle, float start, int sectors) {
            float width = TwoPi / sectors;
            float d = angle - start;
            // Wraps d into [0, 2π), so angles on either side of start map onto the same sectors.
            d -= (float)Math.Floor(d / TwoPi) * TwoPi;
            // The clamp keeps k in range when rounding pushes d up to 2π; with 4 sectors, d=π/4 is
            // sector 0 (no fire) and d=3π/4 is sector 1 (fire).
            int k = Math.Min(sectors - 1, (int)Math.Floor(d / width));
            return (k & 1) == 1;
        }

        internal static List<AshPoint> BeaconPositions(AshPoint center, float radius, int count, float startAngle) {
            List<AshPoint> outp = new List<AshPoint>(Math.Max(0, count));
            for (int i = 0; i < count; i++) {
                // Equal spacing from startAngle; Math.Max avoids dividing by zero, and a count of
                // 0 or less returns an empty list.
                float a = startAngle + TwoPi * i / Math.Max(1, count);
                outp.Add(new AshPoint(center.X + (float)Math.Cos(a) * radius, center.Z + (float)Math.Sin(a) * radius));
            }
            return outp;
        }

        // 보스에서 min~max 거리, 경기장 안에 놓고 서로 간격을 지킨다. 못 찾으면 간격 없이 다시,
        // 그래도 안 되면 최소 거리에 놓고 가장자리 안으로 당긴다.
        internal static List<AshPoint> BeaconPositionsNearBoss(AshPoint boss, AshPoint center, float minDistance, float maxDistance, int count, float minSpacing, float edgeLimit, System.Random rng) {
            List<AshPoint> outp = new List<AshPoint>(Math.Max(0, count));
            // Distances are ordered and made non-negative, so swapped or negative arguments still
            // form a valid band.
            float min = Math.Max(0f, Math.Min(minDistance, maxDistance));
            float max = Math.Max(min, maxDistance);
            for (int i = 0; i < count; i++) {
                bool done = false;
                for (int pass = 0; pass < 2 && !done; pass++) {
                    // Pass 0 keeps minSpacing and pass 1 drops it, leaving only the band and edge
                    // checks; each pass has 60 random tries.
                    float gap = pass == 0 ? minSpacing : 0f;
                    for (int attempt = 0; attempt < 60 && !done; attempt++) {
                        double a = rng.NextDouble() * TwoPi;
                        double r = min + rng.NextDouble() * (max - min);
                        AshPoint p = new AshPoint(boss.X + (float)Math.Cos(a) * (float)r, boss.Z + (float)Math.Sin(a) * (float)r);
                        if (AshPoint.Dist(p, center) > edgeLimit) continue;
                        bool ok = true;
                        foreach (AshPoint q in outp) if (AshPoint.Dist(p, q) < gap) { ok = false; break; }
                        if (!ok) continue;
                        outp.Add(p);
                        done = true;
                    }
                }
                // Fallback: a random direction at exactly min from the boss, scaled onto the edge
                // circle if outside, so the result always has count points.
                if (!done) {
                    double a = rng.NextDouble() * TwoPi;
                    AshPoint p = new AshPoint(boss.X + (float)Math.Cos(a) * min, boss.Z + (float)Math.Sin(a) * min);
                    float d = AshPoint.Dist(p, center);
                    if (d > edgeLimit && d > 0.0001f) p = new AshPoint(center.X + (p.X - center.X) * edgeLimit / d, center.Z + (p.Z - center.Z) * edgeLimit / d);
                    outp.Add(p);
                }
            }
            return outp;
        }

        // 남은 인원, 최대 인원, 미점화 수 가운데 가장 작은 값. 최소 1.
        internal static int RequiredOccupants(int alive, int maxOccupants, int unlit) {
            int byAlive = Math.Max(0, alive), u = Math.Max(0, unlit);
            // Smallest of alive players, the cap (at least 1) and unlit beacons, never below 1:
            // alive 3, max 2 and unlit 4 give 2, and unlit 0 still gives 1.
            return Math.Max(1, Math.Min(Math.Min(byAlive, Math.Max(1, maxOccupants)), u));
        }

        internal sealed class HoldTimer {
            internal float Held { get; private set; }
            internal bool Step(int occupied, int required, float dt, float holdSeconds) {
                // Any step with too few occupants, or a requirement of zero or less, resets the
                // hold to zero.
                if (occupied < required || required <= 0) { Held = 0f; return false; }
                Held += Math.Max(0f, dt);
                // The small tolerance lets float sums reach holdSeconds; Held resets on success,
                // so true comes once per full hold.
                if (Held + 0.0001f < holdSeconds) return false;
                Held = 0f;
                return true;
            }
            /// <summary>
            /// Fill fraction capped at 1; a hold time of zero or less counts as full.
            /// </summary>
            internal float Ratio(float holdSeconds) { return holdSeconds <= 0f ? 1f : Math.Min(1f, Held / holdSeconds); }
        }

        // 한 사람은 반경 안 가장 가까운 비콘 하나에만 센다. 이미 켜진 비콘은 세지 않는다.
        internal static int Occupy(IList<AshPoint> beacons, IList<bool> lit, IList<AshPlayerPos> players, float radius, bool[] occupied) {
            // occupied is cleared first, and it must be at least as long as beacons.
            for (int i = 0; i < occupied.Length; i++) occupied[i] = false;
            foreach (AshPlayerPos p in players) {
                int best = -1;
                float d = float.MaxValue;
                for (int b = 0; b < beacons.Count; b++) {
                    float dd = AshPoint.Dist(new AshPoint(p.X, p.Z), beacons[b]);
                    // Only the nearest beacon within radius is chosen; lit beacons still compete,
                    // so a player nearest a lit beacon counts for none.
                    if (dd <= radius && dd < d) { best = b; d = dd; }
                }
                if (best >= 0 && !lit[best]) occupied[best] = true;
            }
            int n = 0;
            // Counts distinct beacons, not players, so two players on one beacon count once.
            for (int i = 0; i < occupied.Length; i++) if (occupied[i]) n++;
            return n;
        }

        // === 돌진기 ===
        // 돌진할 수 있는 길이. 경기장 원 안, 장애물 밖. stopKind: 0 끝까지, 1 벽, 2 장애물.
        internal static float ChargeLength(AshPoint start, float angle, float maxLength, AshPoint center, float edgeLimit, IList<AshPoint> obstacles, float obstacleRadius, out int stopKind) {
            stopKind = 0;
            maxLength = Math.Max(0f, maxLength);
            // Unit direction and start offset from the center; b is their dot product, and disc is
            // the discriminant of the ray against the arena circle.
            float dx = (float)Math.Cos(angle), dz = (float)Math.Sin(angle);
            float ox = start.X - center.X, oz = start.Z - center.Z;
            float b = ox * dx + oz * dz;
            float disc = b * b - (ox * ox + oz * oz - edgeLimit * edgeLimit);
            // Starting outside the circle while heading away from it, or missing it entirely,
            // stops at the wall with length 0.
            if (Math.Sqrt(ox * ox + oz * oz) > edgeLimit + 0.00001f && (b >= 0f || disc < 0f)) { stopKind = 1; return 0f; }
            float len = maxLength;
            // Far intersection with the circle: starting at the center with edgeLimit 10 this is
            // 10, so a maxLength of 15 is cut to 10 with stopKind 1.
            float wall = -b + (float)Math.Sqrt(Math.Max(0f, disc));
            if (wall <= len) { len = Math.Max(0f, wall); stopKind = 1; }
            if (obstacles == null) return len;
            for (int i = 0; i < obstacles.Count; i++) {
                float rx = start.X - obstacles[i].X, rz = start.Z - obstacles[i].Z;
                float c = rx * rx + rz * rz;
                if (c <= obstacleRadius * obstacleRadius) continue; // 이미 장애물 안이면 그 장애물은 무시한다.
                float bb = rx * dx + rz * dz;
                float d = bb * bb - (c - obstacleRadius * obstacleRadius);
                if (d < 0f) continue;
                // Near intersection with the obstacle circle. For an obstacle at (6,0) with radius
                // 1 and a +x charge from the center: c=36, bb=-6, d=1, hit=5.
                float hit = -bb - (float)Math.Sqrt(d);
                if (hit < 0f) continue;
                // The closest hit wins, and an obstacle hit replaces a wall stop.
                if (hit < len) { len = hit; stopKind = 2; }
            }
            return len;
        }

        internal static AshPoint ChargePoint(AshPoint start, float angle, float length, float speed, float t) {
            // Speed of zero or less keeps the charger at the start; otherwise distance grows with
            // t and stops at length.
            if (speed <= 0f) return start;
            float d = Math.Min(Math.Max(0f, length), speed * Math.Max(0f, t));
            return new AshPoint(start.X + (float)Math.Cos(angle) * d, start.Z + (float)Math.Sin(angle) * d);
        }

        // === 쇄암 ===
        // 인원이 twoFrom 이상이면 2회, threeFrom 이상이면 3회. 1~max로 자른다.
        internal static int ChargeCount(int players, int twoFrom, int threeFrom, int max) {
            // With twoFrom 3 and threeFrom 5, 4 players give 2; max caps the result, and a max
            // below 1 still yields 1.
            int n = 1;
            if (players >= twoFrom) n++;
            if (players >= threeFrom) n++;
            return Math.Max(1, Math.Min(max, n));
        }

        /// <summary>
        /// Returns an index into players, or -1 when the list is empty; players whose Id is in used
        /// are skipped while any others remain.
        /// </summary>
        internal static int PickChargeTarget(System.Random rng, IList<AshPlayerPos> players, ICollection<long> used) {
            if (players == null || players.Count == 0) return -1;
            List<int> keep = new List<int>(players.Count);
            for (int i = 0; i < players.Count; i++) if (used == null || !used.Contains(players[i].Id)) keep.Add(i);
            if (keep.Count > 0) return keep[rng.Next(keep.Count)];
            return rng.Next(players.Count); // 남은 표적이 없으면 아무나 다시 집는다.
        }

        // 표적 뒤(보스 반대쪽) 부채꼴에 놓는다. 경기장 밖이거나 보스에 너무 가까우면 1.5씩 더 밀어 본다.
        internal static List<AshPoint> PlaceRocksBehind(AshPoint target, AshPoint boss, AshPoint center, float behindDistance, float fanHalfDegrees, int count, float edgeLimit, float minFromBoss) {
            List<AshPoint> outp = new List<AshPoint>();
            if (count <= 0) return outp;
            double bx = target.X - boss.X, bz = target.Z - boss.Z;
            // Angle from boss to target, so rocks land on the far side of the target; a target on
            // top of the boss falls back to angle 0.
            double baseAngle = bx * bx + bz * bz < 0.000001d ? 0d : Math.Atan2(bz, bx);
            double half = Math.Abs(fanHalfDegrees) * Math.PI / 180d;
            for (int i = 0; i < count; i++) {
                // Rocks spread evenly across the fan: count 3 with a 30° half angle gives -30°, 0°
                // and +30°, and a single rock sits on the base angle.
                double ang = baseAngle + (count == 1 ? 0d : -half + (2d * half * i / (count - 1)));
                for (int r = 0; r < 6; r++) {
                    // Tries behindDistance, then up to five further steps of 1.5 each; a rock that
                    // fits at none of them is dropped.
                    float d = behindDistance + r * 1.5f;
                    AshPoint p = new AshPoint(target.X + (float)Math.Cos(ang) * d, target.Z + (float)Math.Sin(ang) * d);
                    if (AshPoint.Dist(p, center) > edgeLimit || AshPoint.Dist(p, boss) < minFromBoss) continue;
                    outp.Add(p);
                    break;
                }
            }
            return outp;
        }

        // 표적 둘레 ringMin~ringMax에 놓는다. 서로 minGap, avoid와는 avoidDist를 지키고 보스와는 minFromBoss~maxFromBoss.
        // 40회 안에 못 찾은 바위는 뺀다.
        internal static List<AshPoint> PlaceRocksAround(AshPoint target, AshPoint boss, AshPoint center, float ringMin, float ringMax, float minGap, int count, float edgeLimit, float minFromBoss, System.Random rng, IList<AshPoint> avoid = null, float avoidDist = 0f, float maxFromBoss = float.MaxValue) {
            List<AshPoint> outp = new List<AshPoint>();
            // Ring bounds are ordered and non-negative; the radius is drawn uniformly, so by area
            // the samples lean toward the inner edge.
            float min = Math.Max(0f, Math.Min(ringMin, ringMax));
            float max = Math.Max(min, ringMax);
            for (int i = 0; i < count; i++) {
                for (int attempt = 0; attempt < 40; attempt++) {
                    double a = rng.NextDouble() * TwoPi;
                    double r = min + rng.NextDouble() * (max - min);
                    AshPoint p = new AshPoint(target.X + (float)Math.Cos(a) * (float)r, target.Z + (float)Math.Sin(a) * (float)r);
                    float bossD = AshPoint.Dist(p, boss);
                    // Arena edge and the boss distance band are checked before spacing against
                    // placed rocks and the avoid list.
                    if (AshPoint.Dist(p, center) > edgeLimit || bossD < minFromBoss || bossD > maxFromBoss) continue;
                    bool ok = true;
                    foreach (AshPoint q in outp) if (AshPoint.Dist(p, q) < minGap) { ok = false; break; }
                    if (ok && avoid != null) foreach (AshPoint q in avoid) if (AshPoint.Dist(p, q) < avoidDist) { ok = false; break; }
                    if (!ok) continue;
                    outp.Add(p);
                    break;
                }
            }
            return outp;
        }

        // === 엇박 ===
        // 벽이나 장애물에 멈췄고 최소 거리 이상 달렸는지.
        internal static bool WallStagger(int stopKind, float traveled, float minTravel) {
            // Any non-zero stop, wall or obstacle, counts, with a small tolerance on the distance
            // traveled.
            return stopKind != 0 && traveled + 0.0001f >= minTravel;
        }

        // === 줄표식 인코드 ===
        // 각도와 길이를 int 하나에 담는다. 각도는 0.1도, 길이는 0.1 눈금.
        internal static int PackLine(float angle, float length) {
            double deg = angle * 180d / Math.PI;
            // Degrees are wrapped into [0, 360), and % 3600 then folds a value that rounds up to
            // 360.0 back to 0.
            deg -= Math.Floor(deg / 360d) * 360d;
            int a = (int)(Math.Round(deg * 10d) % 3600d);
            int l = (int)Math.Round(Math.Max(0f, length) * 10d);
            // The angle fills the low 3600 tenths and the length the multiples of 3600: 90° with
            // length 12.34 packs to 900 + 3600*123 = 443700.
            return a + 3600 * l;
        }

        internal static void UnpackLine(int id, out float angle, out float length) {
            // Negative ids are read as 0; 443700 unpacks to π/2 and 12.3, so both values keep only
            // 0.1 resolution.
            id = Math.Max(0, id);
            angle = (float)(id % 3600 / 10d * Math.PI / 180d);
            length = (id / 3600) / 10f;
        }
    }
}
