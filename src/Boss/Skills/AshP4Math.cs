/*
 * Side-effect-free math for a phase-four boss fight, built only on the System libraries: timing
 * stages, flat XZ geometry tests, shrinking radii, random placement, rubble state text, packed
 * strike ids and shield sound clip choice. Callers keep all state themselves; only EclipseSfxReady
 * and HolyProgressCue update a value passed by reference. The random placement methods draw only
 * from the System.Random they are given, so a fixed seed with the same inputs reproduces the same
 * layout. PackStrike and UnpackStrike, and SerializeRubble and ParseRubble, are matched pairs that
 * must change together.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Rift.Boss.Skills
{
    internal static class AshP4Math
    {
        /// <summary>
        /// Stages returned by EclipseBrandStage, numbered in the order time passes through them.
        /// </summary>
        internal const int EclipseWaiting = 0;
        internal const int EclipseTracking = 1;
        internal const int EclipseLocked = 2;
        internal const int EclipseBurst = 3;
        /// <summary>
        /// HolyProgressCue stores this in its state before any progress has been reported; -1 there
        /// marks an interrupted run.
        /// </summary>
        internal const float HolyCueFresh = -2f;
        internal const int HolyCueNone = 0;
        internal const int HolyCueStart = 1;
        internal const int HolyCueBreak = 2;
        internal const int HolyCueResume = 3;
        internal const float DefaultPhase4DamageMult = 0.5f;
        /// <summary>
        /// Strike kinds occupy the two low bits of a PackStrike id, so they must stay within 0..3.
        /// </summary>
        internal const int StrikeClawL = 0;
        internal const int StrikeClawR = 1;
        internal const int StrikeBite = 2;
        const double PiD = Math.PI;
        internal const string ShieldSfxNone = "none";
        internal const string ShieldSfxDefault = "c+b";
        internal const float ShieldSfxLayerDelay = 0.1f;
        #region EclipseBlackout
        /// <summary>
        /// Fires at most once per cooldown and moves lastAt only when it fires; e.g. lastAt 10,
        /// cooldown 2: now 11.5 returns false, now 12 returns true and sets lastAt to 12.
        /// </summary>
        internal static bool EclipseSfxReady(ref float lastAt, float now, float cooldown)
            { if (now - lastAt < cooldown) return false; lastAt = now; return true; }
        internal static float EclipseSanctuaryRadius(float keptRadius, float minRadius)
            { return Math.Max(0f, Math.Max(keptRadius, minRadius)); }
        /// <summary>
        /// E.g. start 1, track 3, lockSeconds 2: t 0.5 is Waiting, 2 is Tracking, 4.5 is Locked, 6
        /// is Burst.
        /// </summary>
        internal static int EclipseBrandStage(float t, float start, float track, float lockSeconds)
        {
            if (t < start) return EclipseWaiting;
            if (t < start + track) return EclipseTracking;
            return t < start + track + lockSeconds ? EclipseLocked : EclipseBurst;
        }
        #endregion
        #region EclipseGeometry
        /// <summary>
        /// Counts centers whose XZ distance to the point is within radius, boundary included,
        /// comparing squared distances so no square root is needed; null yields 0.
        /// </summary>
        internal static int EclipseCover(IList<AshPoint> centers, float px, float pz, float radius)
        {
            int covers = 0;
            if (centers == null) return covers;
            for (int i = 0; i < centers.Count; i++)
            {
                float dx = centers[i].X - px, dz = centers[i].Z - pz;
                if (dx * dx + dz * dz <= radius * radius)
                    covers++;
            }
            return covers;
        }

        /// <summary>
        /// Only pieces with hits left count, so rubble worn down to zero stops shielding anyone
        /// standing there.
        /// </summary>
        internal static bool EclipseOnRubble(IList<AshRubblePiece> pieces, float px, float pz)
        {
            if (pieces == null) return false;
            for (int i = 0; i < pieces.Count; i++)
            {
                var rubble = pieces[i];
                float dx = rubble.X - px, dz = rubble.Z - pz;
                if (rubble.Hits > 0 && dx * dx + dz * dz <= rubble.Radius * rubble.Radius)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// A player is safe inside the sanctuary radius when within heightRange of the floor;
        /// anywhere else only standing on rubble at least rubbleLift above the floor helps, e.g.
        /// floor+1 on rubble is safe, floor+0.5 is exposed.
        /// </summary>
        internal static bool EclipseExposed(float horizontal, float footY, float floorY,
            float sanctR, bool onRubble, float heightRange = 2.5f, float rubbleLift = 0.8f)
        {
            if (horizontal <= sanctR && Math.Abs(footY - floorY) <= heightRange)
                return false;
            return !onRubble || !(footY >= floorY + rubbleLift);
        }
        #endregion
        #region HolyOrderword
        /// <summary>
        /// Due once hp falls a full step below the last mark, with the epsilon letting an exact hit
        /// count; e.g. mark 0.8, step 0.1: hp 0.7 is due, 0.71 is not. A step of zero or less is
        /// never due.
        /// </summary>
        internal static bool HolyBurstDue(double mark, double hp, double step)
        {
            return step > 0.0 && hp <= mark - step + 1e-6;
        }

        /// <summary>
        /// Returns the next multiple of block above done, capped at total; e.g. done 5, block 4,
        /// total 10 gives 8. A block of zero or less means everything up to total at once.
        /// </summary>
        internal static int HolyBlockEnd(int done, int block, int total)
        {
            if (block <= 0) return total;
            return Math.Min(total, (done / block + 1) * block);
        }

        internal static bool HolyBlockDue(int done, int total, bool tried, int skillsSince, int resume)
        {
            // Due while unfinished when nothing has started yet (done 0 and no try) or when enough
            // skills have passed since, treating resume below 1 as 1.
            return done < total && (!(done != 0 || tried)
                || skillsSince >= Math.Max(1, resume));
        }
        #endregion
        #region HolySpreadPatches
        /// <summary>
        /// Rejection sampling with up to count*30 candidates, each at a uniform angle and a uniform
        /// radius between min and max (max below min collapses to min), kept only if at least gap
        /// from every kept spot; fewer than count may come back.
        /// </summary>
        internal static List<AshPoint> LavaPatchSpots(System.Random rng, AshPoint center,
            int count, float min, float max, float gap)
        {
            var spots = new List<AshPoint>();
            for (int a = 0; a < count * 30 && spots.Count < count; a++)
            {
                double angle = rng.NextDouble() * PiD * 2.0;
                double radius = min + (Math.Max(min, max) - min) * rng.NextDouble();
                var p = new AshPoint(center.X + (float)(Math.Cos(angle) * radius),
                    center.Z + (float)(Math.Sin(angle) * radius));
                bool ok = true;
                foreach (var s in spots) ok &= AshPoint.Dist(p, s) >= gap;
                if (ok) spots.Add(p);
            }
            return spots;
        }

        /// <summary>
        /// Negative ratio signals a break: it cues Break only if progress was running and leaves a
        /// fresh state fresh, otherwise setting -1. A non-negative ratio cues Start from fresh,
        /// Resume after a break, None while running, and is stored as the new state.
        /// </summary>
        internal static int HolyProgressCue(ref float state, float ratio)
        {
            int reason;
            if (ratio < 0f)
            {
                int n = state >= 0f ? HolyCueBreak : HolyCueNone;
                if (state != HolyCueFresh) state = -1f;
                return n;
            }
            reason = state == HolyCueFresh ? HolyCueStart : state < 0f ? HolyCueResume : HolyCueNone;
            state = ratio;
            return reason;
        }


        internal static int HolyDecay(int stage, int keep)
        {
            // Drops one stage per call but never below keep; stages at or under keep stay as they
            // are.
            return stage > keep ? stage - 1 : stage;
        }

        internal static float HolyKeptRadius(float minRadius, int stage, float step)
        {
            // E.g. minRadius 3, stage 2, step 1.5 gives 6; stage 0 or less gives 0, and negative
            // minRadius or step count as 0.
            return stage <= 0 ? 0f : Math.Max(0f, minRadius) + stage * Math.Max(0f, step);
        }
        #endregion
        #region MysteryApproach
        /// <summary>
        /// Counts shrink steps of interval from start that stay above min and at or above safe,
        /// plus one final step to min when safe reaches min, with a 0.01 tolerance. E.g. start 20,
        /// min 8, safe 12, interval 4: 16 and 12 count, 8 fails, so 2.
        /// </summary>
        internal static int ShrinkMilestones(float start, float min, float safe, float interval)
        {
            if (interval <= 0f || start <= min)
                return 0;
            int n = 0;
            for (int k = 1; start - k * interval > min + 0.01f && safe <= start - k * interval + 0.01f; k++)
                n++;
            return safe <= min + 0.01f ? n + 1 : n;
        }
        #endregion
        #region LandingZones
        /// <summary>
        /// Points are drawn uniformly over a disc of radius maxR around the coordinate origin (the
        /// square root spreads them evenly by area), up to 64 tries for one at least bossGap from
        /// the boss.
        /// </summary>
        internal static AshPoint HolyZonePoint(System.Random rng, AshPoint boss, float maxR, float bossGap)
        {
            double zr = Math.Max(0f, maxR);
            for (int i = 0; i < 64; i++)
            {
                double a = rng.NextDouble() * PiD * 2;
                double rr = zr * Math.Sqrt(rng.NextDouble());
                var p = new AshPoint((float)(Math.Cos(a) * rr), (float)(Math.Sin(a) * rr));
                if (AshPoint.Dist(p, boss) >= bossGap)
                    return p;
            }
            double br = Math.Sqrt(boss.X * boss.X + boss.Z * boss.Z);
            // Fallback points away from the boss through the origin, or in a random direction when
            // the boss sits at the origin.
            double away = br > 0.01 ? Math.Atan2(-boss.Z, -boss.X) : rng.NextDouble() * PiD * 2;
            double ca = Math.Cos(away), sa = Math.Sin(away);
            // The disc edge opposite the boss lies br+zr from it; if that is still too close, the
            // point is placed bossGap from the boss even though it then lies outside the disc.
            if (br + zr >= bossGap)
                return new AshPoint((float)(ca * zr), (float)(sa * zr));
            return new AshPoint((float)(boss.X + ca * bossGap), (float)(boss.Z + sa * bossGap));
        }
        #endregion
        #region Phase4Taken
        internal static float Phase4DamageMult(double configured)
        {
            // NaN or negative falls back to 0.5 and values above 1 are capped, so the multiplier
            // can only lower damage; 0 is allowed.
            if (double.IsNaN(configured) || configured < 0.0) return DefaultPhase4DamageMult;
            return (float)Math.Min(1.0, configured);
        }

        internal static float FinalTakenMult(float taken, float phase4Mult, float guardMult)
        {
            // Only guardMult is capped at 1 here; taken and phase4Mult pass through unchanged.
            return taken * phase4Mult * Math.Min(1f, guardMult);
        }
        #endregion
        #region NovaPattern
        internal static List<bool> NovaPattern(int count, bool startHigh)
        {
            var pattern = new List<bool>(Math.Max(0, count));
            for (int i = 0; i < count; i++)
                pattern.Add(startHigh ? i % 2 == 0 : i % 2 == 1);
            return pattern;
        }

        internal static float NovaRadius(float bossToCenter, float floorR, float margin, float overrideRadius)
        {
            // A positive override wins; otherwise boss-to-center distance plus floor radius plus
            // margin, so the ring reaches the far floor edge from the boss.
            return overrideRadius > 0f ? overrideRadius : Math.Max(0f, bossToCenter) + Math.Max(0f, floorR) + margin;
        }
        #endregion
        #region Waves
        internal static float WaveFront(float ringRadius, float t)
        {
            float x = Math.Max(0f, Math.Min(1f, t));
            // The front grows with the square of t clamped to 0..1; e.g. radius 20 at t 0.5 has
            // reached 5.
            return ringRadius * x * x;
        }

        internal static float ArrivalTime(float ringRadius, float distance)
        {
            if (ringRadius <= 0f)
                return 1f;
            // Inverse of WaveFront: radius 20 and distance 5 give 0.5; distances past the ring
            // clamp to 1, and a ring of zero or less always returns 1.
            return Math.Max(0f, Math.Min(1f, (float)Math.Sqrt(Math.Max(0f, distance) / ringRadius)));
        }
        #endregion
        #region Storm
        internal static float SafeRadius(float start, float min, float elapsed, float delay, float total)
        {
            // The floor is min clamped into 0..start. E.g. start 30, min 10, delay 5, total 20,
            // elapsed 15: t 10 gives 30 - 20*0.5 = 20; a total of zero or less jumps straight to
            // the floor.
            float floor = Math.Min(start, Math.Max(0f, min));
            float t = elapsed - Math.Max(0f, delay);
            if (t <= 0f) return start;
            if (total <= 0f || t >= total) return floor;
            return start + (floor - start) * (t / total);
        }

        internal static bool InLava(float horizontal, float footY, float floorY, float safeRadius, float yRange)
        {
            // Only feet within yRange above the floor count, so being high enough above it outside
            // the safe radius escapes the lava.
            return horizontal > safeRadius && footY <= floorY + yRange;
        }

        internal static int MeteorCount(int players, int perPlayer, int extra, int max)
        {
            if (players <= 0) return 0;
            // players*perPlayer+extra, held between 1 and max (max below 1 counts as 1); e.g. 3
            // players, 2 each, extra 1, max 6 gives 6. No players gives 0.
            return Math.Max(1, Math.Min(Math.Max(1, max), players * Math.Max(0, perPlayer) + Math.Max(0, extra)));
        }
        #endregion
        #region Chase
        internal static int ChaseSteps(float chaseSeconds, float interval)
        {
            if (interval <= 0f)
                return 1;
            // Whole intervals in chaseSeconds, at least 1; e.g. 5 seconds at 1.5 gives 3. An
            // interval of zero or less gives 1.
            return Math.Max(1, (int)Math.Floor(Math.Max(0f, chaseSeconds) / interval));
        }
        #endregion
        #region Purify
        internal static int PurifyRequired(int altars, int alive)
        {
            if (alive <= 0) return 0;
            // The smaller of altars and living players, 0 when nobody is alive; negative altar
            // counts give 0.
            return Math.Max(0, Math.Min(altars, alive));
        }

        internal static float AltarRadius(float configured, float safeRadius, float edgeMargin, float minRadius)
        {
            // Keeps edgeMargin inside the safe radius, but minRadius wins even when it exceeds
            // that bound.
            return Math.Max(minRadius, Math.Min(configured, safeRadius - edgeMargin));
        }

        /// <summary>
        /// Returns the first of at most 30 thresholds (one bit each in doneMask) that hp has
        /// reached and whose bit is unset, or -1; list order decides which comes first, and setting
        /// the bit is left to the caller.
        /// </summary>
        internal static int PurifyDue(double hpRatio, int doneMask, IList<double> thresholds)
        {
            for (int i = 0; i < thresholds.Count && i < 30; i++)
                if (hpRatio <= thresholds[i] && (doneMask & (1 << i)) == 0)
                    return i;
            return -1;
        }
        #endregion
        #region RubbleFootprint
        internal static float RubbleRadius(int index)
        {
            // Cycles 1.5, 1.7, 1.9 by index; the double modulo keeps negative indices in 0..2,
            // e.g. -1 gives 1.9.
            return 1.5f + 0.2f * (((index % 3) + 3) % 3);
        }

        /// <summary>
        /// Grows chains of stepping stones in the band between bandMin and bandMax. Seeds sit
        /// within 4 of the inner edge, and a second chain is seeded only when count is at least 8.
        /// Each round extends one chain in turn outward from its stone farthest from center. Once
        /// that stone nears the outer edge, or after a failed round, a random stone grows in any
        /// direction. Candidates must stay in the band and minGap from every stone. Attempts stop
        /// at count*200, so fewer than count may return.
        /// </summary>
        internal static List<AshPoint> PlaceStepRubble(System.Random rng, AshPoint center, float bandMin, float bandMax,
            int count, float minGap, float maxLink)
        {
            var placed = new List<AshPoint>(Math.Max(0, count));
            if (count <= 0) return placed;
            float inner = Math.Max(0f, Math.Min(bandMin, bandMax));
            float outer = Math.Max(bandMin, bandMax);
            float link = Math.Max(maxLink, minGap);
            int chains = count >= 8 ? 2 : 1;
            var chainOf = new List<int>();
            double startAngle = rng.NextDouble() * PiD * 2.0;
            double startRadius = inner + rng.NextDouble() * Math.Min(4f, outer - inner);
            placed.Add(new AshPoint(center.X + (float)(Math.Cos(startAngle) * startRadius),
                center.Z + (float)(Math.Sin(startAngle) * startRadius)));
            chainOf.Add(0);
            if (chains == 2)
            {
                for (int tries = 0; tries < 200 && placed.Count < 2; tries++)
                {
                    double angle = rng.NextDouble() * PiD * 2.0;
                    double dist = minGap + rng.NextDouble() * (link - minGap);
                    var p = new AshPoint(placed[0].X + (float)(Math.Cos(angle) * dist),
                        placed[0].Z + (float)(Math.Sin(angle) * dist));
                    float fromCenter = AshPoint.Dist(p, center);
                    if (fromCenter < inner || fromCenter > Math.Min(outer, inner + 4f)) continue;
                    placed.Add(p);
                    chainOf.Add(1);
                }
            }
            // If the second seed never fit, this falls back to a single chain so the chain index
            // below stays valid.
            chains = placed.Count;
            bool stalled = false;
            for (int t = 0; placed.Count < count && t < count * 200; t++)
            {
                int chain = placed.Count % chains;
                int from = -1;
                float farthest = -1f;
                for (int k = 0; k < placed.Count; k++)
                {
                    if (chainOf[k] != chain) continue;
                    float d = AshPoint.Dist(placed[k], center);
                    if (d > farthest) { farthest = d; from = k; }
                }
                // Outward growth needs the chain's farthest stone at least half a link short of
                // the outer edge.
                bool outward = !stalled && farthest < outer - link * 0.5f;
                // The new stone is still tagged with the rotating chain index, not with the chain
                // of the stone it grew from.
                if (!outward) from = rng.Next(placed.Count);
                AshPoint origin = placed[from];
                bool added = false;
                for (int k = 0; k < 40 && !added; k++)
                {
                    // Outward steps stay within half a radian either side of the radial direction
                    // and run 0.8 to 1 link long, so chains stretch toward the outer edge.
                    double angle = outward
                        ? Math.Atan2(origin.Z - center.Z, origin.X - center.X) + (rng.NextDouble() - 0.5) * 1.0
                        : rng.NextDouble() * PiD * 2.0;
                    double near = Math.Max(minGap, link * 0.8f);
                    double dist = outward
                        ? near + rng.NextDouble() * (link - near)
                        : minGap + rng.NextDouble() * (link - minGap);
                    var p = new AshPoint(origin.X + (float)(Math.Cos(angle) * dist),
                        origin.Z + (float)(Math.Sin(angle) * dist));
                    float fromCenter = AshPoint.Dist(p, center);
                    if (fromCenter < inner || fromCenter > outer) continue;
                    bool clear = true;
                    foreach (var other in placed)
                        if (AshPoint.Dist(p, other) < minGap) { clear = false; break; }
                    if (!clear) continue;
                    placed.Add(p);
                    chainOf.Add(chain);
                    added = true;
                }
                stalled = !added;
            }
            return placed;
        }

        /// <summary>
        /// Writes x:z:radius:hits entries joined by ';' in invariant culture with at most two
        /// decimals, so coordinates lose precision through a ParseRubble round trip; null or empty
        /// input gives an empty string.
        /// </summary>
        internal static string SerializeRubble(IList<AshRubblePiece> pieces)
        {
            var parts = new List<string>(pieces != null ? pieces.Count : 0);
            if (pieces != null)
            {
                foreach (var piece in pieces)
                {
                    parts.Add(piece.X.ToString("0.##", CultureInfo.InvariantCulture) + ":"
                        + piece.Z.ToString("0.##", CultureInfo.InvariantCulture) + ":"
                        + piece.Radius.ToString("0.##", CultureInfo.InvariantCulture) + ":"
                        + piece.Hits.ToString(CultureInfo.InvariantCulture));
                }
            }
            return string.Join(";", parts);
        }

        /// <summary>
        /// Entries without exactly four fields or with any unparsable number are skipped without
        /// error.
        /// </summary>
        internal static List<AshRubblePiece> ParseRubble(string text)
        {
            var result = new List<AshRubblePiece>();
            if (string.IsNullOrEmpty(text)) return result;
            foreach (string entry in text.Split(';'))
            {
                string[] f = entry.Split(':');
                if (f.Length != 4) continue;
                float x, z, radius;
                int hits;
                if (float.TryParse(f[0], NumberStyles.Float, CultureInfo.InvariantCulture, out x)
                    && float.TryParse(f[1], NumberStyles.Float, CultureInfo.InvariantCulture, out z)
                    && float.TryParse(f[2], NumberStyles.Float, CultureInfo.InvariantCulture, out radius)
                    && int.TryParse(f[3], NumberStyles.Integer, CultureInfo.InvariantCulture, out hits))
                    result.Add(new AshRubblePiece(x, z, radius, hits));
            }
            return result;
        }

        /// <summary>
        /// Takes one hit off each live piece whose circle touches the impact circle, stores the
        /// changed piece back at its index, appends that index to changed if given, and returns how
        /// many were hit.
        /// </summary>
        internal static int ApplyImpact(IList<AshRubblePiece> pieces, float ix, float iz, float impactRadius, IList<int> changed)
        {
            int hit = 0;
            for (int i = 0; i < pieces.Count; i++)
            {
                var piece = pieces[i];
                if (piece.Hits <= 0) continue;
                float dx = piece.X - ix, dz = piece.Z - iz;
                if (Math.Sqrt(dx * dx + dz * dz) > piece.Radius + Math.Max(0f, impactRadius)) continue;
                piece.Hits--;
                pieces[i] = piece;
                if (changed != null) changed.Add(i);
                hit++;
            }
            return hit;
        }
        #endregion
        #region Strike
        internal static bool IsSelfInflicted(bool attackerIsTarget, bool hitTypeIsSelf)
        {
            return attackerIsTarget || hitTypeIsSelf;
        }

        internal static bool ShouldBlockBossHit(bool targetIsAshBoss, bool attackerIsPlayer, bool hitTypeUndefined)
        {
            // Blocks hits on the ash boss unless they come from a player or have an undefined hit
            // type.
            return targetIsAshBoss && !attackerIsPlayer && !hitTypeUndefined;
        }

        /// <summary>
        /// True once any cover point lies within radius on XZ, boundary included; null means no
        /// cover.
        /// </summary>
        internal static bool IsCovered(float px, float pz, IList<AshPoint> covers, float radius)
        {
            if (covers == null) return false;
            for (int i = 0; i < covers.Count; i++)
            {
                float dx = covers[i].X - px, dz = covers[i].Z - pz;
                if (dx * dx + dz * dz <= radius * radius)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Maps an angle into (-π, π] by removing whole turns after shifting by π; a result at the
        /// lower bound is reported as +π.
        /// </summary>
        static double Wrap(double a)
        {
            a -= Math.Floor((a + PiD) / (2.0 * PiD)) * 2.0 * PiD;
            return a <= -3.141592653588793 ? PiD : a;
        }

        internal static float StrikeCenter(int kind, float facing, float sideOffset)
        {
            double a = facing;
            // Left claw turns by +sideOffset, right claw by -sideOffset; the bite and other kinds
            // use the facing itself.
            if (kind == StrikeClawL) a += sideOffset;
            else if (kind == StrikeClawR) a -= sideOffset;
            return (float)Wrap(a);
        }

        /// <summary>
        /// Sector test: within radius and within halfAngle of the wrapped center angle, with small
        /// tolerances; a point on the boss always counts, and a radius of zero or less never hits.
        /// </summary>
        internal static bool InStrike(AshPoint boss, float center, float radius, float halfAngle, AshPoint p)
        {
            if (radius <= 0f) return false;
            double dx = (double)p.X - boss.X, dz = (double)p.Z - boss.Z;
            double dist = Math.Sqrt(dx * dx + dz * dz);
            if (dist < 0.001) return true;
            if (dist > radius + 1e-5) return false;
            return Math.Abs(Wrap(Math.Atan2(dz, dx) - center)) <= halfAngle + 1e-5;
        }

        internal static float StrikeMult(bool dodged, bool blocking, bool facing, double blockReduction)
        {
            if (dodged) return 0f;
            // A dodge takes all damage away; a block while facing the boss cuts it by
            // blockReduction clamped to 0..1; blocking without facing takes full damage.
            if (blocking && facing) return (float)(1.0 - Math.Max(0.0, Math.Min(1.0, blockReduction)));
            return 1f;
        }

        /// <summary>
        /// Trims add so the running total stays at cap; e.g. already 8, add 5, cap 10 gives 2, and
        /// a total already over cap gives 0. A cap of zero or less means no cap.
        /// </summary>
        internal static double FlurryCapped(double already, double add, double cap)
        {
            if (cap <= 0.0) return add;
            return Math.Max(0.0, Math.Min(add, cap - already));
        }
        #endregion
        #region FlurryTargets
        internal static int FlurryCombos(int players, int twoFrom, int maxCombos)
        {
            if (players <= 0) return 0;
            int cap = Math.Max(1, maxCombos);
            // One combo, or two once players reach twoFrom, capped by maxCombos treated as at
            // least 1.
            return Math.Min(cap, 1 + (players >= twoFrom ? 1 : 0));
        }

        /// <summary>
        /// Returns the index of the nearest player whose Id is not in used, falling back to the
        /// nearest overall once all are used, or -1 with no players.
        /// </summary>
        internal static int PickFlurryTarget(AshPoint boss,
            IList<AshPlayerPos> players, ICollection<long> used)
        {
            if (players == null || players.Count == 0) return -1;
            int pick = -1, nearest = -1;
            float pickDist = float.MaxValue, nearestDist = float.MaxValue;
            for (int i = 0; i < players.Count; i++)
            {
                float d = AshPoint.Dist(boss, new AshPoint(players[i].X, players[i].Z));
                if (d < nearestDist) { nearestDist = d; nearest = i; }
                if ((used == null || !used.Contains(players[i].Id)) && d < pickDist)
                {
                    pickDist = d; pick = i;
                }
            }
            if (pick >= 0) return pick;
            return nearest;
        }

        internal static float ApproachDistance(float dist, float trigger, float standOff, float maxApproach)
        {
            if (dist <= trigger) return 0f;
            // No move inside trigger; otherwise close to standOff, capped by maxApproach, e.g.
            // dist 12, trigger 6, standOff 3, max 5 gives 5.
            return Math.Max(0f, Math.Min(Math.Max(0f, maxApproach), dist - standOff));
        }

        /// <summary>
        /// Packs kind into id%4 and the angle in tenths of a degree above it; the modulo turns a
        /// 359.96° that rounds to 3600 back into 0. E.g. kind 1 at π/2: 900 tenths, id 1 + 3600 =
        /// 3601.
        /// </summary>
        internal static int PackStrike(int kind, float angle)
        {
            double deg = angle * 180.0 / System.Math.PI;
            deg -= System.Math.Floor(deg / 360.0) * 360.0;
            int tenths = (int)(System.Math.Round(deg * 10.0) % 3600.0);
            return Math.Max(0, Math.Min(3, kind)) + 4 * tenths;
        }

        /// <summary>
        /// Angles come back wrapped to (-π, π], so 270° returns as -π/2; negative ids are read as
        /// 0.
        /// </summary>
        internal static void UnpackStrike(int id, out int kind, out float angle)
        {
            id = Math.Max(0, id);
            kind = id % 4;
            angle = (float)Wrap((id / 4) % 3600 / 10.0 * System.Math.PI / 180.0);
        }
        #endregion
        #region ShieldSfx
        /// <summary>
        /// Options match trimmed and case-insensitive; "none", unknown, null or empty options all
        /// give an empty array, and the default option returns two clips.
        /// </summary>
        internal static string[] ShieldSfxClips(string option)
        {
            if (string.IsNullOrEmpty(option)) return new string[0];
            switch (option.Trim().ToLowerInvariant())
            {
                case "legacy": return new[] { "shield_hit" };
                case "a": return new[] { "ash_shield_hit_a" };
                case "b": return new[] { "ash_shield_hit_b" };
                case "c": return new[] { "ash_shield_hit_c" };
                case ShieldSfxDefault: return new[] { "ash_shield_hit_c", "ash_shield_hit_b" };
                default: return new string[0];
            }
        }

        internal static string ShieldSfxClip(string option)
        {
            var clips = ShieldSfxClips(option);
            return clips.Length > 0 ? clips[0] : null;
        }
        #endregion
        internal static readonly string[] ZeroDamageFields = {
            "blunt", "slash", "pierce", "chop", "pickaxe", "fire", "frost", "lightning",
            "poison", "spirit", "damage", "nonPlayer"
        };
        /// <summary>
        /// Both names here also appear in ZeroDamageFields.
        /// </summary>
        internal static readonly string[] ModifierBlindFields = { "damage", "nonPlayer" };
        /// <summary>
        /// Lists every option string ShieldSfxClips recognizes, plus "none".
        /// </summary>
        internal static readonly string[] ShieldSfxOptions =
            { ShieldSfxNone, "legacy", "a", "b", "c", ShieldSfxDefault };
    }
}
