/*
 * Provides the pure 2D geometry behind phase three, all computed on AshPoint and AshZone values:
 * tide hole angles and wave fronts, cool-zone and fracture-zone placement, zone rotation, spiral
 * arm and spiral-wall hit tests, roar knockback and guard outcomes, ring checks and step-path
 * checks. Hole angles and spiral hole radii come from Hash01, so the same integer inputs always
 * give the same layout. The placement methods instead draw from the Random they are given, so the
 * order of calls changes the result.
 */
#nullable disable
using System;
using System.Collections.Generic;

namespace Rift.Boss.Skills
{
    /// <summary>
    /// 阶段 3 纯数学：潮浪的安全缺口、冷区布置与旋转、旋臂螺旋几何、裂震区布置、咆哮击退与回路判定。
    /// </summary>
    internal static class AshP3Math
    {
        internal const float TidePlayerRadius = 0.35f;
        internal const float TideSafeMargin = 0.5f;
        private const float TwoPi = (float)(Math.PI * 2.0);
        /// <summary>
        /// Number of random candidates tried for each relaxation step when placing a cool zone or
        /// fracture zone.
        /// </summary>
        private const int Tries = 200;
        /// <summary>
        /// Upper bound on the fraction of the circle that spiral arms may cover, applied in
        /// ArmHalfWidth.
        /// </summary>
        internal const float MaxHazardFraction = 0.55f;
        private const int PlaceRestarts = 6;
        internal const float KnockHeightSlack = 1.5f;
        internal const float SpiralDefaultReach = 50f;
        internal const float SpiralDefaultTwist = 2.2222223f;
        internal const float SpiralNearDefaultRadius = 3.5f;
        internal const float SpiralNearDefaultStep = 3f;
        internal const float SpiralNearDefaultWidth = 2.2f;

        internal static float[][] TideHoles(int seed, int waves, int holes,
            float rotMinDeg, float rotMaxDeg, float jitterDeg)
        {
            float[][] result = new float[Math.Max(0, waves)][];
            // The starting angle and the rotation direction are both drawn from the seed. The sign
            // is picked once, so every wave turns the same way.
            float baseAngle = Hash01(seed, 0, 0) * TwoPi;
            float sign = Hash01(seed, 0, 1) < 0.5f ? -1f : 1f;
            for (int w = 0; w < result.Length; w++)
            {
                if (w > 0)
                {
                    // Each wave after the first turns by a hashed amount between rotMinDeg and
                    // rotMaxDeg, converted to radians. The angles add up and are never wrapped
                    // into 0..2π.
                    baseAngle += sign * ((rotMinDeg + (rotMaxDeg - rotMinDeg) * Hash01(seed, w, 2)) * ((float)Math.PI / 180f));
                }

                // A holes value below 1 still yields one hole per wave. A negative waves value
                // yields an empty array.
                result[w] = new float[Math.Max(1, holes)];
                for (int h = 0; h < result[w].Length; h++)
                {
                    // Holes are spread evenly and then jittered by up to ±jitterDeg. For example,
                    // 3 holes with a base of 30° land near 30°, 150° and 270°.
                    result[w][h] = baseAngle + h * TwoPi / result[w].Length
                        + (Hash01(seed, w, 3 + h) * 2f - 1f) * jitterDeg * ((float)Math.PI / 180f);
                }
            }

            return result;
        }

        /// <summary>在两洞之间取中线，得到窄通道。</summary>
        internal static float[] TideNarrowHoles(float[] wide)
        {
            float[] result = new float[wide.Length];
            for (int i = 0; i < wide.Length; i++)
            {
                float next = wide[(i + 1) % wide.Length];
                // The modulo and the correction that follows measure the forward gap to the next
                // hole, with the last hole wrapping round to the first. For example, holes at 6.0
                // and 0.2 rad give a gap of 0.483 and a midpoint of 6.24. A single hole gives a
                // gap of 2π, so the narrow hole lands on the opposite side.
                float diff = (next - wide[i]) % TwoPi;
                if (diff <= 0f) diff += TwoPi;
                result[i] = wide[i] + diff * 0.5f;
            }
            return result;
        }

        /// <summary>
        /// 近身击退目标点：若玩家离 BOSS 太近，把目标改到环带上、距 BOSS 至少 minDist 的点。
        /// </summary>
        internal static bool TideKnockTarget(AshPoint player, AshPoint boss, AshPoint center,
            float minDist, float ringMin, float ringMax, out AshPoint target)
        {
            target = player;
            float dx = player.X - boss.X;
            float dz = player.Z - boss.Z;
            // A player already at least minDist from the boss is left alone and the method returns
            // false.
            if (dx * dx + dz * dz >= minDist * minDist) return false;
            float bx = boss.X - center.X;
            float bz = boss.Z - center.Z;
            float px = player.X - center.X;
            float pz = player.Z - center.Z;
            float bd = (float)Math.Sqrt(bx * bx + bz * bz);
            // The target radius starts from the player's own radius but is raised to minDist − bd.
            // This makes the circle reach at least minDist from the boss on its far side, and the
            // result is then clamped to the ring band.
            float r = Math.Min(ringMax, Math.Max(ringMin, Math.Max(
                (float)Math.Sqrt(px * px + pz * pz), minDist - bd)));
            float away = (float)Math.Atan2(pz, px);
            if (bd > 0.001f)
            {
                float toBoss = (float)Math.Atan2(bz, bx);
                float diff = AshP2Math.AngleDiff(away, toBoss);
                // By the law of cosines, half is the angle from the boss's direction at which a
                // point on radius r lies exactly minDist from the boss. With r = 10, bd = 10 and
                // minDist = 10, half is 60°. The clamp gives 0 when the whole circle is already
                // far enough away, and π when none of it is.
                float half = (float)Math.Acos(Math.Max(-1f, Math.Min(1f,
                    (r * r + bd * bd - minDist * minDist) / (2f * r * bd))));
                // Only a player inside that arc is moved, to the arc edge on the player's side.
                // Anyone outside it keeps their angle.
                if (Math.Abs(diff) < half) away = toBoss + (diff < 0f ? -half : half);
            }
            target = new AshPoint(center.X + (float)Math.Cos(away) * r,
                center.Z + (float)Math.Sin(away) * r);
            return true;
        }

        internal static float TideFront(float t, float warn, int k, float interval, float delay, float speed)
        {
            // Gives the radius of wave k's front, which is negative before it launches. With speed
            // 8, warn 2, interval 1.5, k = 1, no delay and t = 5, the front is at 8 × 1.5 = 12.
            return speed * (t - warn - k * interval - delay);
        }

        internal static bool TideSafe(float[] holeAngles, float widthDeg, float dx, float dz)
        {
            float dist = (float)Math.Sqrt(dx * dx + dz * dz);
            float ang = (float)Math.Atan2(dz, dx);
            // The player radius plus margin is converted from arc length into an angle at this
            // distance. Distance is floored at 1, so near the centre the extra width never exceeds
            // 0.85 rad. An empty hole list always returns false.
            float half = (widthDeg * 0.5f) * ((float)Math.PI / 180f)
                + (TidePlayerRadius + TideSafeMargin) / Math.Max(dist, 1f);
            foreach (float h in holeAngles)
            {
                if (Math.Abs(AshP2Math.AngleDiff(ang, h)) <= half) return true;
            }

            return false;
        }

        private static float Dist(float ax, float az, float bx, float bz)
        {
            float dx = ax - bx;
            float dz = az - bz;
            return (float)Math.Sqrt(dx * dx + dz * dz);
        }

        /// <summary>arena 内以 c 为心、半径 limit、距心不小于 inner 的均匀随机点。</summary>
        private static AshPoint RandomInDisc(Random rng, AshPoint c, float limit, float inner = 0f)
        {
            float theta = (float)(rng.NextDouble() * (Math.PI * 2.0));
            float r0 = Math.Min(inner, limit);
            // Picking r from the square root of a uniform r² makes points uniform by area across
            // the annulus. An inner radius above limit is clamped, so every point then lies on the
            // limit circle.
            float r = (float)Math.Sqrt(r0 * r0 + (double)(limit * limit - r0 * r0) * rng.NextDouble());
            return new AshPoint(c.X + (float)Math.Cos(theta) * r,
                                c.Z + (float)Math.Sin(theta) * r);
        }

        internal static int CoolZoneCount(int baseCount, int players)
        {
            baseCount = Math.Max(1, baseCount);
            // With a base of 3, one player gets 2 zones, two players get 3 and three or more get
            // 4. The result is never below 1.
            if (players <= 1) return Math.Max(1, baseCount - 1);
            if (players >= 3) return baseCount + 1;
            return baseCount;
        }

        internal static List<AshPoint> PlaceCoolZones(Random rng, AshPoint center, float summitR,
            float zoneR, float edgeMargin, int count, float gap, float innerR = 0f)
        {
            // The outer radius keeps the whole zone plus its edge margin inside the summit. The
            // inner radius keeps the zone clear of innerR by the same amounts.
            float outer = Math.Max(0f, summitR - zoneR - edgeMargin);
            float inner = innerR > 0f ? Math.Min(outer, innerR + zoneR + edgeMargin) : 0f;
            var result = new List<AshPoint>(Math.Max(0, count));
            float[] gapScales = new[] { 1.0f, 0.5f, 0.0f };
            for (int i = 0; i < count; i++)
            {
                bool ok = false;
                AshPoint chosen = center;
                // The required spacing is relaxed from the full gap to half the gap, then to
                // touching. Each step gets up to Tries random candidates.
                foreach (float gs in gapScales)
                {
                    float minSep = 2f * zoneR + gap * gs;
                    for (int t = 0; t < Tries && !ok; t++)
                    {
                        AshPoint cand = RandomInDisc(rng, center, outer, inner);
                        bool conflict = false;
                        foreach (AshPoint o in result)
                            if (AshPoint.Dist(cand, o) < minSep) { conflict = true; break; }
                        if (conflict) continue;
                        chosen = cand;
                        ok = true;
                    }

                    if (ok) break;
                }

                if (!ok)
                {
                    // If every attempt fails, zones fall back to evenly spaced angles on a fixed
                    // ring. These fallback zones may overlap, and a count of 0 or less returns an
                    // empty list.
                    float a = (float)(Math.PI * 2.0) * i / Math.Max(1, count);
                    float r = inner > 0f ? (inner + outer) * 0.5f : outer * 0.7f;
                    chosen = new AshPoint(center.X + (float)Math.Cos(a) * r,
                                          center.Z + (float)Math.Sin(a) * r);
                }

                result.Add(chosen);
            }

            return result;
        }

        /// <summary>按冷区到中心的平均半径，把漂移线速度换算成统一的角速度。</summary>
        internal static float AngularSpeed(float drift, IList<AshPoint> zones, AshPoint center,
            float minRadius, bool clockwise)
        {
            float sum = 0f;
            foreach (AshPoint z in zones) sum += AshPoint.Dist(z, center);
            float mean = zones.Count > 0 ? sum / zones.Count : 0f;
            // The mean radius is floored at max(0.5, minRadius), so an empty zone list or zones at
            // the centre can't blow up omega. A drift of 2 at a mean radius of 8 gives 0.25 rad/s,
            // negated for clockwise.
            float omega = drift / Math.Max(mean, Math.Max(0.5f, minRadius));
            return clockwise ? -omega : omega;
        }

        internal static AshPoint Rotate(AshPoint p, AshPoint c, float omega, float t)
        {
            // A negative t is treated as 0, so the point never rotates backwards.
            float a = omega * Math.Max(0f, t);
            float cos = (float)Math.Cos(a), sin = (float)Math.Sin(a);
            float dx = p.X - c.X, dz = p.Z - c.Z;
            return new AshPoint(c.X + dx * cos - dz * sin, c.Z + dx * sin + dz * cos);
        }

        internal static bool InAnyCoolZone(IList<AshPoint> starts, AshPoint center, float omega,
            float t, float zoneR, float tolerance, float px, float pz)
        {
            for (int i = 0; i < starts.Count; i++)
            {
                // Zone positions are never stored. Each one is rebuilt from its start point for
                // the queried time, and tolerance widens every zone equally.
                AshPoint p = Rotate(starts[i], center, omega, t);
                if (Dist(p.X, p.Z, px, pz) <= zoneR + tolerance) return true;
            }
            return false;
        }

        /// <summary>单条旋臂的半角 = (危险比例 / 臂数) × π。</summary>
        internal static float ArmHalfWidth(int arms, float hazardFraction)
        {
            arms = Math.Max(1, arms);
            // Arms together cover 2π × f of the circle. For example, 3 arms at 0.45 give each arm
            // a half angle of about 0.471 rad, roughly 27°.
            float f = Math.Min(MaxHazardFraction, Math.Max(0.05f, hazardFraction));
            return (float)Math.PI * f / arms;
        }

        internal static float Reach(float t, float grow, float maxR)
        {
            if (t <= 0f) return 0f;
            // A grow of 0 or less means the arms reach full length at once. Otherwise they extend
            // linearly over grow seconds.
            return grow <= 0f ? maxR : maxR * Math.Min(1f, t / grow);
        }

        internal static float ArmAngle(float a0, int k, int arms, float turnRad, float twist, float t, float u)
        {
            // u is the radius as a fraction of the current reach, so twist bends each arm more the
            // further out it goes.
            return a0 + TwoPi * k / Math.Max(1, arms) + turnRad * t + twist * u;
        }

        internal static float SpiralTurnRad(float speedDegPerSec, bool clockwise)
        {
            // Clockwise forces a negative rate whatever the input sign. Counter-clockwise keeps
            // the sign as given.
            return (clockwise ? -Math.Abs(speedDegPerSec) : speedDegPerSec) * (float)(Math.PI / 180.0);
        }

        internal static bool InSpiral(float a0, int arms, float halfWidth, float turnRad, float twist,
            float t, float grow, float maxR, float dx, float dz)
        {
            float r = (float)Math.Sqrt(dx * dx + dz * dz);
            float R = Reach(t, grow, maxR);
            // While the reach is under 0.5 nothing is hit. Points at the exact centre count as
            // hit, because Atan2 gives no angle there.
            if (R < 0.5f || r > R) return false;
            if (r < 1e-4f) return true;
            float u = r / R;
            float ang = (float)Math.Atan2(dz, dx);
            for (int k = 0; k < Math.Max(1, arms); k++)
            {
                if (Math.Abs(AshP2Math.AngleDiff(ang, ArmAngle(a0, k, arms, turnRad, twist, t, u))) <= halfWidth + 1e-4f)
                    return true;
            }

            return false;
        }

        internal static float SafeFraction(float a0, int arms, float halfWidth, float turnRad, float twist,
            float t, float grow, float maxR, float r, int samples)
        {
            int safe = 0;
            for (int i = 0; i < samples; i++)
            {
                // Sample points sit at the middle of each angular slice. A samples value of 0 or
                // less reports the circle as fully safe.
                float ang = TwoPi * (i + 0.5f) / samples;
                if (!InSpiral(a0, arms, halfWidth, turnRad, twist, t, grow, maxR,
                        (float)Math.Cos(ang) * r, (float)Math.Sin(ang) * r))
                    safe++;
            }

            return samples > 0 ? safe / (float)samples : 1f;
        }

        /// <summary>血量从 hpHigh 降到 hpLow 的进度，限制在 0..1。</summary>
        internal static float Progress(double hpPercent, double hpHigh, double hpLow)
        {
            if (hpHigh <= hpLow) return 1f;
            // For example, with hpHigh 60, hpLow 30 and hp 45 the progress is 0.5. A range where
            // hpHigh ≤ hpLow always gives 1.
            return (float)Math.Max(0.0, Math.Min(1.0, (hpHigh - hpPercent) / (hpHigh - hpLow)));
        }

        internal static int FractureCount(int min, int max, double hpPercent, double hpHigh, double hpLow)
        {
            if (max < min) max = min;
            // Math.Round rounds midpoints to even by default. So min 2, max 5 and progress 0.5
            // gives 2 + round(1.5) = 4, while 2.5 would round to 2.
            return min + (int)Math.Round((max - min) * Progress(hpPercent, hpHigh, hpLow));
        }

        internal static int FootCount(int players, int max)
        {
            // This is half the players rounded up, capped at max (treated as at least 1). For
            // example, 3 players give 2, and 0 players give 0.
            if (players <= 0) return 0; else return Math.Max(1, Math.Min(Math.Max(1, max), (players + 1) / 2));
        }

        internal static float FractureRadius(Random rng, float rMin, float rMax, float progress)
        {
            // Half of the mix comes from progress and half from chance. At progress 0 the radius
            // falls between rMin and the midpoint; at progress 1 it falls between the midpoint and
            // rMax.
            float mix = Math.Min(1f, Math.Max(0f, progress * 0.5f + (float)rng.NextDouble() * 0.5f));
            return rMin + (rMax - rMin) * mix;
        }

        /// <summary>
        /// 放置裂震区：多次重试，一旦全部放下即返回，否则取放下最多的一次。
        /// </summary>
        internal static List<AshZone> PlaceFractures(Random rng, AshPoint center, float summitR,
            float edgeMargin, AshPoint boss, float bossExclude,
            IList<AshPlayerPos> players, int footCount, IList<float> radii, float gap,
            float innerR = 0f)
        {
            List<AshZone> bestEffort = null;
            for (int attempt = 0; attempt < PlaceRestarts; attempt++)
            {
                List<AshZone> placed = PlaceFracturesOnce(rng, center, summitR, edgeMargin,
                    boss, bossExclude, players, footCount, radii, gap, innerR);
                // Every attempt shares rng, so each restart draws different candidates. The first
                // full layout wins; otherwise the largest partial one is returned, which may hold
                // fewer zones than radii and shrunk radii.
                if (bestEffort == null || placed.Count > bestEffort.Count) bestEffort = placed;
                if (placed.Count >= radii.Count) return placed;
            }

            return bestEffort;
        }

        private static List<AshZone> PlaceFracturesOnce(Random rng, AshPoint center, float summitR,
            float edgeMargin, AshPoint boss, float bossExclude,
            IList<AshPlayerPos> players, int footCount, IList<float> radii, float gap,
            float innerR)
        {
            var placed = new List<AshZone>(radii.Count);
            // Only the first foot radii are tied to players, and radii[i] pairs with players[i]. A
            // null player list gives no player-tied zones.
            int foot = Math.Min(Math.Min(Math.Max(0, footCount), players != null ? players.Count : 0), radii.Count);
            var order = new List<int>(radii.Count);
            for (int i = 0; i < foot; i++) order.Add(i);
            var rest = new List<int>();
            for (int i = foot; i < radii.Count; i++) rest.Add(i);
            // The remaining zones go largest first, so the biggest are placed while the most room
            // is free.
            rest.Sort((x, y) => radii[y].CompareTo(radii[x]));
            order.AddRange(rest);
            float[] shrinks = new[] { 1.0f, 0.9f, 0.8f, 0.7f, 0.6f };
            float[] gapScales = new[] { 1.0f, 0.5f, 0.0f };
            foreach (int i in order)
            {
                bool near = i < foot;
                AshZone chosen;
                if (!TryPlaceOne(rng, center, summitR, edgeMargin, boss, bossExclude,
                        near ? players[i] : null, radii[i], gap, placed,
                        shrinks, gapScales, innerR, out chosen))
                {
                    // A player-tied zone that can't fit near its player is tried once more as a
                    // free random zone. Any other failure drops the zone, so indices in the result
                    // no longer line up with radii.
                    if (!(near && TryPlaceOne(rng, center, summitR, edgeMargin, boss, bossExclude,
                            null, radii[i], gap, placed, shrinks, gapScales, innerR, out chosen)))
                        continue;
                }

                placed.Add(chosen);
            }

            return placed;
        }

        private static bool TryPlaceOne(Random rng, AshPoint center, float summitR,
            float edgeMargin, AshPoint boss, float bossExclude,
            AshPlayerPos? near, float radius, float gap, List<AshZone> placed,
            float[] shrinks, float[] gapScales, float innerR, out AshZone chosen)
        {
            chosen = default;
            // The search order is shrink (100% down to 60%), then gap scale, then Tries
            // candidates. That allows up to 3000 tries per zone before giving up.
            foreach (float shrink in shrinks)
            {
                float r = radius * shrink;
                float outer = Math.Max(0f, summitR - edgeMargin - r);
                float inner = innerR > 0f ? innerR + r : 0f;
                foreach (float gapScale in gapScales)
                {
                    for (int t = 0; t < Tries; t++)
                    {
                        AshPoint cand;
                        if (near.HasValue)
                        {
                            AshPlayerPos pos = near.Value;
                            cand = new AshPoint(pos.X, pos.Z);
                            // The first candidate is the player's exact spot. Later ones scatter
                            // uniformly by area within 0.6 of the zone radius around the player.
                            if (t > 0)
                            {
                                float theta = (float)(rng.NextDouble() * (Math.PI * 2.0));
                                float radial = r * 0.6f * (float)Math.Sqrt(rng.NextDouble());
                                cand = new AshPoint(pos.X + (float)Math.Cos(theta) * radial,
                                    pos.Z + (float)Math.Sin(theta) * radial);
                            }

                            cand = AshP1Math.ClampInside(cand, center, outer);
                            float cd = AshPoint.Dist(cand, center);
                            // A candidate that is too close to the centre is pushed outward just
                            // past inner. One at the exact centre is moved along +X.
                            if (cd < inner) cand = cd > 1e-3f
                                ? new AshPoint(center.X + (cand.X - center.X) * (inner + 0.01f) / cd,
                                    center.Z + (cand.Z - center.Z) * (inner + 0.01f) / cd)
                                : new AshPoint(center.X + inner + 0.01f, center.Z);
                        }
                        else
                        {
                            cand = RandomInDisc(rng, center, outer, inner);
                        }

                        float dc = AshPoint.Dist(cand, center);
                        // The small tolerance allows for rounding after clamping. Candidates must
                        // also keep r plus bossExclude away from the boss and must not overlap any
                        // placed zone plus its scaled gap.
                        if (dc > outer + 1e-3f || dc < inner) continue;
                        if (AshPoint.Dist(cand, boss) < r + bossExclude) continue;
                        bool conflict = false;
                        foreach (AshZone o in placed)
                            if (Dist(cand.X, cand.Z, o.X, o.Z) < r + o.R + gap * gapScale)
                            {
                                conflict = true;
                                break;
                            }

                        if (conflict) continue;
                        chosen = new AshZone(cand.X, cand.Z, r);
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// The boundary is inclusive, so a point exactly on the edge is inside.
        /// </summary>
        internal static bool InZone(AshZone z, float px, float pz) => Dist(z.X, z.Z, px, pz) <= z.R;

        /// <summary>RoarTier's near tier and RoarGuard's front block.</summary>
        internal const int RoarNear = 0;
        internal const int RoarGuardGuarded = 1;

        internal static int RoarTier(float dist, float nearRadius)
        {
            // The distance test is inclusive, so a player exactly at nearRadius is in the near
            // tier, 0, which matches RoarNear.
            return dist <= nearRadius ? 0 : 1;
        }

        internal static AshPoint RoarDir(AshPoint boss, AshPoint player, AshPoint center)
        {
            float vx = player.X - boss.X, vz = player.Z - boss.Z;
            float m = (float)Math.Sqrt(vx * vx + vz * vz);
            // If the player stands on the boss, the direction is taken from the centre instead. If
            // the player is also at the centre, it falls back to +X, so the result is always a
            // unit vector.
            if (m < 1e-3f)
            {
                vx = player.X - center.X;
                vz = player.Z - center.Z;
                m = (float)Math.Sqrt(vx * vx + vz * vz);
                if (m < 1e-3f) return new AshPoint(1f, 0f);
            }

            return new AshPoint(vx / m, vz / m);
        }

        /// <summary>沿 dir 推出 safeR 圆所需的推力，不超过 request；小于 minPush 时不推。</summary>
        internal static float RoarSafePush(AshPoint p, AshPoint dir, AshPoint c, float safeR,
            float request, float overshoot, float minPush)
        {
            if (request <= 0f) return 0f;
            double dx = p.X - c.X;
            double dz = p.Z - c.Z;
            double d2 = dx * dx + dz * dz;
            double safe2 = (double)safeR * safeR;
            if (d2 >= safe2) return 0f;
            double along = dx * dir.X + dz * dir.Z;
            // This solves |p − c + s·dir| = safeR for the positive s, which assumes dir has unit
            // length. Because the point is inside the circle, exit is positive. For example, at
            // the centre with safeR 10 the exit is 10; with overshoot 2 the push is min(request,
            // 5).
            double exit = -along + Math.Sqrt(Math.Max(0.0, along * along - (d2 - safe2)));
            float push = Math.Min(request, (float)(exit / Math.Max(0.001f, overshoot)));
            return push < minPush ? 0f : push;
        }

        /// <summary>0 = 无防护，1 = 正面格挡，2 = 蹲伏或翻滚。</summary>
        internal static int RoarGuard(bool blockedRecently, bool facing, bool crouchOrRoll)
        {
            // A block only counts when the player is also facing the boss. Crouching or rolling
            // counts only when that check fails.
            if (blockedRecently && facing) return 1;
            return crouchOrRoll ? 2 : 0;
        }

        internal static void RoarOutcome(int guard, double blockReduction,
            out double damageMult, out float pushMult, out bool silence)
        {
            // Guard 1 reduces damage by blockReduction (0.6 leaves 0.4) and is neither pushed nor
            // silenced. Guard 2 takes full damage and is silenced but not pushed. Guard 0 takes
            // full damage, is pushed and is silenced.
            damageMult = guard == 1 ? 1.0 - blockReduction : 1.0;
            pushMult = guard == 0 ? 1f : 0f;
            silence = guard != 1;
        }

        internal static float SilenceSeconds(int players, float baseSeconds, float soloMult)
        {
            if (players <= 0) return 0f;
            // A lone player gets the solo multiplier; with no players the result is 0.
            return players == 1 ? baseSeconds * soloMult : baseSeconds;
        }

        /// <summary>沿咆哮方向把玩家击退到 targetR 圆外；已在圆外则不动。</summary>
        internal static AshPoint KnockTarget(AshPoint player, AshPoint boss, AshPoint center,
            float targetR, out AshPoint dir, out float distance)
        {
            dir = RoarDir(boss, player, center);
            distance = 0f;
            double dx = player.X - center.X;
            double dz = player.Z - center.Z;
            double d2 = dx * dx + dz * dz;
            double target2 = (double)targetR * targetR;
            if (d2 >= target2) return player;
            double along = dx * dir.X + dz * dir.Z;
            // This is the same ray-circle exit as RoarSafePush, but without cap or overshoot. The
            // out distance stays 0 when the player is already outside targetR.
            double exit = -along + Math.Sqrt(Math.Max(0.0, along * along - (d2 - target2)));
            distance = (float)Math.Max(0.0, exit);
            return new AshPoint(player.X + dir.X * distance, player.Z + dir.Z * distance);
        }

        internal static bool KnockSkip(float r, float foot, float ringTop, float ringInner,
            float ringOuter, float innerMargin)
        {
            // A player is skipped only when standing on the ring band and no more than the slack
            // below the ring top.
            return r >= ringInner + innerMargin && r <= ringOuter && foot >= ringTop - KnockHeightSlack;
        }

        internal static bool KnockNeedsFix(float r, float foot, float ringTop, float ringInner)
        {
            // A fix is needed when the player has dropped the slack or more below the ring top, or
            // is inside the ring's inner edge.
            return foot <= ringTop - KnockHeightSlack || r < ringInner;
        }

        internal static AshPoint KnockFixPoint(AshPoint player, AshPoint center, float fixR)
        {
            float vx = player.X - center.X, vz = player.Z - center.Z;
            float m = (float)Math.Sqrt(vx * vx + vz * vz);
            // The player is projected straight out to radius fixR. A player at the exact centre
            // goes along +X.
            if (m < 1e-3f) return new AshPoint(center.X + fixR, center.Z);
            return new AshPoint(center.X + vx / m * fixR, center.Z + vz / m * fixR);
        }

        internal static bool RingFlooded(bool isRing, bool poisonOn, float poisonTo, float ringTop)
        {
            // The ring counts as flooded only once the rising poison reaches the ring top.
            return isRing && poisonOn && poisonTo >= ringTop;
        }

        internal static bool FloorStuck(float foot, float ringTop, float depth) => foot < ringTop - depth;

        internal static int NearestPathStart(float px, float pz, IList<AshPoint> starts)
        {
            int best = -1;
            float bestDist = float.MaxValue;
            // A null or empty list returns -1. On ties the earlier start is kept.
            for (int i = 0; starts != null && i < starts.Count; i++)
            {
                float d = Dist(px, pz, starts[i].X, starts[i].Z);
                if (d < bestDist)
                {
                    bestDist = d;
                    best = i;
                }
            }

            return best;
        }

        /// <summary>
        /// 从首级台阶沿离心方向再外推 stepRadius + margin 的回程点。
        /// </summary>
        internal static AshPoint PathReturnPoint(AshPoint first, AshPoint center,
            float stepRadius, float margin)
        {
            float vx = first.X - center.X, vz = first.Z - center.Z;
            float m = (float)Math.Sqrt(vx * vx + vz * vz);
            float dist = stepRadius + margin;
            // The point lies straight outward from the first step. If that step sits on the
            // centre, it falls back to +X.
            if (m < 1e-3f) return new AshPoint(first.X + dist, first.Z);
            return new AshPoint(first.X + vx / m * dist, first.Z + vz / m * dist);
        }

        internal static bool PathReachable(float ringTop, float level, IList<AshSpireTile> steps,
            float summitTop, float maxRise, float clearance)
        {
            if (steps == null || steps.Count == 0) return false;
            float prev = ringTop;
            foreach (AshSpireTile s in steps)
            {
                // Each step must stay clearance above level and rise no more than maxRise from the
                // previous top, starting from ringTop; drops are not limited. For example, ring
                // 10, steps 11.5 and 13, summit 14.8 and maxRise 2 pass.
                if (s.Top < level + clearance || s.Top - prev > maxRise + 1e-3f) return false;
                prev = s.Top;
            }

            return summitTop - prev <= maxRise + 1e-3f;
        }

        /// <summary>第 armIndex 条旋臂的缺口半径：各臂缺口尽量相互错开 holeWidth，且与前面的缺口相差不超过 maxStep。</summary>
        internal static float SpiralHoleRadius(int angleCode, int armIndex,
            float minR, float maxR, float holeWidth, float maxStep = 0f)
        {
            float lo = minR + holeWidth * 0.5f;
            float hi = Math.Max(lo, maxR - holeWidth * 0.5f);
            // Radii for every arm up to armIndex are recomputed in order, so an arm's hole depends
            // on all earlier arms and on angleCode alone.
            float[] r = new float[Math.Max(0, armIndex) + 1];
            for (int i = 0; i < r.Length; i++)
            {
                float floor = lo;
                float ceil = hi;
                // With maxStep above 0, the window is narrowed to within maxStep of every earlier
                // hole.
                for (int j = 0; j < i && maxStep > 0f; j++)
                {
                    floor = Math.Max(floor, r[j] - maxStep);
                    ceil = Math.Min(ceil, r[j] + maxStep);
                }

                // Up to 64 hashed tries look for a radius at least holeWidth from every earlier
                // hole. If none is clear, the last try is kept.
                for (int attempt = 0; attempt < 64; attempt++)
                {
                    r[i] = floor + (ceil - floor) * Hash01(angleCode, i, attempt);
                    bool clear = true;
                    for (int j = 0; j < i && clear; j++) clear = Math.Abs(r[i] - r[j]) >= holeWidth;
                    if (clear) break;
                }
            }

            return r[r.Length - 1];
        }

        internal static float[] SpiralNearHoles(int arms, float nearR, float step)
        {
            if (nearR <= 0f) return null;
            float[] r = new float[Math.Max(1, arms)];
            // Even arms get nearR and odd arms nearR + step. A null result tells InSpiralWall to
            // use no near holes.
            for (int k = 0; k < r.Length; k++) r[k] = (k & 1) == 0 ? nearR : nearR + step;
            return r;
        }

        internal static int SpiralPackId(int angleCode, float maxR)
        {
            // The angle code goes in the low 12 bits and maxR in tenths above them. For example,
            // 300 and 42.3 give 300 + 4096 × 423 = 1,732,908, which unpacks back to 300 and 42.3.
            // This only round-trips for a non-negative angleCode below 4096.
            return angleCode + 4096 * (int)Math.Round(maxR * 10f);
        }

        internal static int SpiralAngleCode(int id) => id & 4095;
        internal static float SpiralMaxR(int id) => (id >> 12) / 10f;

        internal static bool InSpiralWallSwept(float a0, int arms, float halfThickness, float playerRadius,
            float holeW, float[] holeRadii, float turnRad, float twist, float t0, float t1,
            float grow, float R, float dx, float dz, float[] nearRadii = null, float nearW = 0f)
        {
            // The wall is sampled at five evenly spaced times after t0, up to and including t1.
            // This catches walls that sweep past a point between updates, but t0 itself is not
            // tested.
            for (int i = 1; i <= 5; i++)
            {
                if (InSpiralWall(a0, arms, halfThickness, playerRadius, holeW, holeRadii,
                        turnRad, twist, t0 + (t1 - t0) * i / 5f, grow, R, dx, dz, nearRadii, nearW))
                    return true;
            }

            return false;
        }

        private static float Hash01(int angleCode, int arm, int attempt)
        {
            // The three inputs are combined, then shifted and multiplied so nearby inputs give
            // unrelated outputs.
            uint h = (uint)(angleCode * unchecked((int)0x9E3779B1)
                            ^ (arm + 1) * 40503
                            ^ (attempt + 1) * unchecked((int)0x85EBCA77));
            h ^= h >> 16;
            h *= 0x85EBCA6Bu;
            h ^= h >> 13;
            h *= 0xC2B2AE35u;
            h ^= h >> 16;
            // The top 24 bits are scaled into the range 0 (inclusive) to 1 (exclusive).
            return (h >> 8) / 16777216f;
        }

        internal static float SpiralWallAngle(float a0, int i, int arms, float turnRad,
            float twist, float t, float r, float R)
        {
            return a0 + turnRad * t + TwoPi * i / Math.Max(1, arms)
                   + twist * (R > 0f ? r / R : 0f);
        }

        internal static bool InSpiralWall(float a0, int arms, float halfThickness, float playerRadius,
            float holeW, float[] holeRadii, float turnRad, float twist, float t, float grow,
            float R, float dx, float dz, float[] nearRadii = null, float nearW = 0f)
        {
            float r = (float)Math.Sqrt(dx * dx + dz * dz);
            if (r > Reach(t, grow, R) || r < 1e-4f) return false;
            float ang = (float)Math.Atan2(dz, dx);
            // slope is r·dθ/dr of the spiral, and ca is the cosine of the angle between the wall
            // and the radial line. Multiplying the arc offset r·sin(diff) by ca gives the
            // perpendicular distance to the wall.
            float slope = r * twist / R;
            float ca = 1f / (float)Math.Sqrt(1f + slope * slope);
            for (int i = 0; i < Math.Max(1, arms); i++)
            {
                // Inside an arm's hole band, or its near-hole band, that arm is passable at this
                // radius.
                if (holeRadii != null && i < holeRadii.Length && Math.Abs(r - holeRadii[i]) <= holeW * 0.5f)
                    continue;
                if (nearRadii != null && i < nearRadii.Length && Math.Abs(r - nearRadii[i]) <= nearW * 0.5f)
                    continue;
                float diff = AshP2Math.AngleDiff(ang, SpiralWallAngle(a0, i, arms, turnRad, twist, t, r, R));
                // Offsets of a quarter turn or more are ignored, so a point on the opposite side
                // of the centre isn't matched to this arm.
                if (Math.Abs(diff) >= (float)Math.PI * 0.5f) continue;
                if (r * (float)Math.Sin(Math.Abs(diff)) * ca <= halfThickness + playerRadius) return true;
            }

            return false;
        }
    }
}
