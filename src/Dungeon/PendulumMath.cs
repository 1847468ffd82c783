using System;
using System.Collections.Generic;

namespace Rift.Dungeon
{
    /// <summary>
    /// Pure-math half of the pendulum trap: angle formula, blade/player distance,
    /// sweep hits, report replay and single/chain crossing safety. No Unity
    /// dependencies. Coordinates: u = pit-crossing axis, w = lateral axis,
    /// y up with 0 at the entry floor; the pivot sits at (0, PendPivotM).
    /// </summary>
    internal static class PendulumMath
    {
        /// <summary>
        /// BladeCoreHalf 0.72 plus the capsule radius HeadHalfH 1.0 gives this 1.72, so the blade
        /// segment spans the same length as the collision capsule.
        /// </summary>
        internal const double BladeHalf = 1.72;   // half-length of the blade
        internal const double HeadHalfH = 1.0;    // blade capsule radius in the swing plane
        internal const double HeadHalfW = 0.175;  // blade half-thickness across the swing plane
        internal const double ArmRadius = 0.15;   // arm capsule radius
        internal const double PlayerRadius = 0.4;
        internal const double PlayerHeight = 1.8;
        internal const double JumpApexM = 1.8;
        internal const int DetectStepMs = 10;
        internal const double SlabHalfM = 0.575;  // pit overhead slab, lateral half-width
        internal const double SweepStepM = 0.1;
        internal const int SweepMaxSamples = 32;
        internal const int ReportPastMs = 1500;
        internal const int ReportFutureMs = 200;
        internal const int ReportWindowMs = 40;
        internal const int ReportStepMs = 10;
        internal const double ReportTolM = 0.1;
        internal const double ReportNearM = 20.0;
        internal const double ReportMaxSpeedMps = 45.0;
        internal const int WindowPastMs = 500;
        internal const int WindowFutureMs = 100;
        internal const int WindowStepMs = 20;
        internal const double WindowMarginM = 1.0;
        internal const int SlitHalfDm = 3;
        internal const int PieceOuterDm = 7;
        internal const int BandHalfCm = 150;
        internal const int SimStepMs = 20;      // playback/chain sampling step
        internal const int ChainGapMaxDm = 19;
        internal const int ChainWindowMinMs = 300;
        internal const int ChainMaxWaitMs = 10000;
        internal const int ChainLcmMaxMs = 2000000;
        internal const double ChainLaneInset = 0.4;
        internal const double TunnelMaxY = 100.0;

        private const double BladeCoreHalf = 0.72; // blade core segment half-length (capsule of radius HeadHalfH around it)

        /// <summary>
        /// First hit along the straight movement (u0,w0,y0)@t0 → (u1,w1,y1)@t1: a crossing of the
        /// tunnel plane w=0 outside the gate inside the pit span, otherwise the first sample inside
        /// the slab band that hits the overhead slab or the swinging blade.
        /// </summary>
        internal static PendSweep SweepHit(TrapTuning tn, long epochMs, int periodMs, int phaseMs,
            double u0, double w0, double y0, long t0,
            double u1, double w1, double y1, long t1,
            double uLo, double uHi, out long tHit, out double hu, out double hw, out double hy)
        {
            tHit = 0; hu = hw = hy = 0;
            double a = w1 - w0, b = u1 - u0, c = y1 - y0;
            // Strictly opposite signs: a segment that only touches w = 0 at an end is not a tunnel
            // crossing. This check runs before the band samples, so it is returned even when a
            // blade hit would come earlier on the same segment.
            if (w0 * w1 < 0) // tunnel w=0 plane: t=w0/(w0-w1)
            {
                double t = w0 / (w0 - w1), bU = u0 + b * t, bY = y0 + c * t;
                // The crossing must lie outside the gate half-width (3 m for a 6 m gate), between
                // the pit ends, and between -1 and 100 m in height.
                if (Math.Abs(bU) > tn.PendGateM / 2.0 && bU > uLo && bU < uHi && bY > -1.0 && bY < TunnelMaxY)
                { tHit = t0 + (long)Math.Round((t1 - t0) * t); hu = bU; hw = 0; hy = bY; return PendSweep.Tunnel; }
            }
            {
                // t-range where the movement stays inside the slab band w∈[-SlabHalfM,SlabHalfM]
                double tIn = 0, tOut = 1;
                // Movement parallel to the band: either the whole segment is inside it or none of
                // it is.
                if (Math.Abs(a) < 1e-9)
                {
                    if (Math.Abs(w0) > SlabHalfM) return PendSweep.None; // w stays out of the band entirely
                }
                else
                {
                    // Parameters where w meets each band edge, clamped to [0,1] so only the part
                    // on this segment counts.
                    double t1s = (-SlabHalfM - w0) / a, t2s = (SlabHalfM - w0) / a;
                    tIn = Math.Max(0, Math.Min(t1s, t2s));
                    tOut = Math.Min(1, Math.Max(t1s, t2s));
                    if (tIn > tOut) return PendSweep.None;
                }
                double span = tOut - tIn;
                double segLen = Math.Sqrt(b * b + a * a + c * c);
                // The sample count follows whichever is finer, 10 ms or 0.1 m, capped at 32. For
                // example, 100 ms and 2 m fully inside the band give max(10, 20) = 20 intervals
                // and 21 samples including both ends.
                int n = (int)Math.Max(1, Math.Min(SweepMaxSamples,
                    Math.Max(Math.Ceiling((double)(t1 - t0) * span / DetectStepMs),
                             Math.Ceiling(segLen * span / SweepStepM))));
                for (int i = 0; i <= n; i++)
                {
                    double t = tIn + (tOut - tIn) * i / n;
                    long ms = t0 + (long)Math.Round((double)(t1 - t0) * t);
                    double u = u0 + b * t;
                    double w = w0 + a * t;
                    double y = y0 + c * t;
                    if (OverheadHit(tn, u, w, y, uLo, uHi)) { tHit = ms; hu = u; hw = w; hy = y; return PendSweep.Hit; }
                    double ang;
                    // A sample without a valid angle (no epoch, time before the epoch, period of 0
                    // or less) can still hit the slab but never the blade.
                    if (!TryAngleDeg(epochMs, ms, periodMs, phaseMs, tn.PendAmpDeg, out ang)) continue;
                    if (Hits(ang, tn, u, w, y)) { tHit = ms; hu = u; hw = w; hy = y; return PendSweep.Hit; }
                }
                return PendSweep.None;
            }
        }

        /// <summary>
        /// Whether a reported hit (u/w/y in cm at time tHit) is plausible: it must be inside the report
        /// window, touch the overhead slab or the blade within ±ReportWindowMs, and, when an earlier
        /// report was seen, be reachable from it.
        /// </summary>
        internal static bool ReportConsistent(TrapTuning tn, long epochMs, int periodMs, int phaseMs,
            long nowMs, long tHit, int uCm, int wCm, int yCm,
            double uLo, double uHi, bool hasSeen, double seenU, double seenW)
        {
            long since = nowMs - tHit;
            // Up to 200 ms in the future and up to 1500 ms in the past are accepted.
            if (since < -ReportFutureMs || since > ReportPastMs) return false; // outside report window
            // Reported centimetres are divided by 100 to get metres.
            double pu = uCm / 100.0, pw = wCm / 100.0, py = yCm / 100.0;
            bool hit = OverheadHit(tn, pu, pw, py, uLo, uHi);
            // The blade is tried at 10 ms steps across ±40 ms of the reported time, with 0.1 m of
            // tolerance over the body radius; the loop stops at the first match.
            for (int off = -ReportWindowMs; off <= ReportWindowMs && !hit; off += ReportStepMs)
            {
                double a;
                hit = TryAngleDeg(epochMs, tHit + off, periodMs, phaseMs, tn.PendAmpDeg, out a)
                      && Distance(a, tn, pu, pw, py) < PlayerRadius + ReportTolM;
            }
            if (!hit) return false;
            if (!hasSeen) return true;
            // Allowed distance from the previous report is 20 m plus 45 m/s of elapsed time; 1000
            // ms ago allows 65 m. A report dated in the future gets only the 20 m.
            double maxD = ReportNearM + ReportMaxSpeedMps * Math.Max(0L, since) / 1000.0;
            double dw = seenU - pu, frontBehind = seenW - pw;
            return dw * dw + frontBehind * frontBehind <= maxD * maxD;
        }

        private static long PhaseMsOf(long epochMs, long nowMs, int periodMs, int phaseMs)
        {
            // TryAngleDeg guarantees nowMs >= epochMs and a positive period before calling, so
            // elapsed is non-negative.
            long elapsed = nowMs - epochMs;
            long period = periodMs;
            // The double modulo folds a negative phaseMs: period 2560 with phaseMs -100 gives an
            // offset of 2460.
            return ((elapsed % period + ((phaseMs % period) + period) % period) % period);
        }

        internal static bool TryAngleDeg(long epochMs, long nowMs, int periodMs, int phaseMs, int ampDeg, out double deg)
        {
            // On failure deg holds the amplitude, not a computed angle, so the return value must
            // be checked.
            deg = ampDeg;
            if (epochMs <= 0 || nowMs < epochMs || periodMs <= 0) return false;
            deg = AngleAt(PhaseMsOf(epochMs, nowMs, periodMs, phaseMs), periodMs, ampDeg);
            return true;
        }

        // theta(t) = A·sin(2π·t/T)
        internal static double AngleAt(long tMs, int periodMs, int ampDeg)
            => ampDeg * Math.Sin(2.0 * Math.PI * tMs / periodMs);

        /// <summary>
        /// Blade line segment endpoints at the given angle: centred at the arm tip, ±BladeHalf
        /// along (cosθ, sinθ).
        /// </summary>
        internal static void Blade(double angleDeg, TrapTuning tn,
            out double u0, out double y0, out double u1, out double y1)
        {
            double thetaInRad = angleDeg * Math.PI / 180.0;
            double sinT = Math.Sin(thetaInRad), cosT = Math.Cos(thetaInRad);
            // Arm tip at u = arm·sinθ, y = pivot - arm·cosθ; at 0° with pivot 9 and arm 7 it sits
            // at (0, 2). The blade runs perpendicular to the arm.
            double axialDist = tn.PendArmM * sinT, axialHei = tn.PendPivotM - tn.PendArmM * cosT;
            u0 = axialDist - BladeHalf * cosT; y0 = axialHei - BladeHalf * sinT;
            u1 = axialDist + BladeHalf * cosT; y1 = axialHei + BladeHalf * sinT;
        }

        /// <summary>
        /// Minimum distance from the pendulum (blade capsule and arm capsule) to the player's body
        /// segment (from py+PlayerRadius to py+PlayerHeight-PlayerRadius); 0 means contact.
        /// </summary>
        internal static double Distance(double angleDeg, TrapTuning tn,
            double pu, double pw, double py)
        {
            double thetaInRad = angleDeg * Math.PI / 180.0;
            double sinT = Math.Sin(thetaInRad), cosT = Math.Cos(thetaInRad);
            double axialDist = tn.PendArmM * sinT, axialHei = tn.PendPivotM - tn.PendArmM * cosT;
            // Body axis only; the body radius is applied by the callers' comparisons. With feet at
            // 0 the axis runs from 0.4 to 1.4 m.
            double h = py + PlayerRadius, hHi = py + PlayerHeight - PlayerRadius;
            // body segment endpoints in the blade frame
            double a = (pu - axialDist) * cosT + (h - axialHei) * sinT;
            // Rotating by -θ lays the blade core on the x axis from -BladeCoreHalf to
            // +BladeCoreHalf, so a 2D segment distance is enough in the swing plane.
            double b = (pu - axialDist) * sinT - (h - axialHei) * cosT;
            double c = (pu - axialDist) * cosT + (hHi - axialHei) * sinT;
            double d = (pu - axialDist) * sinT - (hHi - axialHei) * cosT;
            // In-plane gap to the core minus the capsule radius, floored at 0, is combined with
            // the lateral gap beyond the half-thickness as the two sides of a right triangle.
            double planeD = Math.Max(SegDist2D(a, b, c, d, -BladeCoreHalf, 0, BladeCoreHalf, 0) - HeadHalfH, 0);
            double sideD = Math.Max(Math.Abs(pw) - HeadHalfW, 0);
            double bladeD = Math.Sqrt(planeD * planeD + sideD * sideD);
            // The arm runs from the pivot (0, PendPivotM) to the tip; its in-plane gap to the body
            // axis is combined with the lateral offset before the arm radius is subtracted.
            double armPlane = SegDist2D(0, tn.PendPivotM, axialDist, axialHei, pu, h, pu, hHi);
            double armD = Math.Max(Math.Sqrt(armPlane * armPlane + pw * pw) - ArmRadius, 0);
            return Math.Min(bladeD, armD);
        }

        internal static bool Hits(double angleDeg, TrapTuning tn, double pu, double pw, double py)
            => Distance(angleDeg, tn, pu, pw, py) < PlayerRadius;

        /// <summary>
        /// Pit overhead slab hit: feet at or above OverheadFootM(tn), inside the slab width
        /// (|w| ≤ SlabHalfM) and inside the pit span (uLo&lt;u&lt;uHi).
        /// </summary>
        internal static bool OverheadHit(TrapTuning tn, double pu, double pw, double py, double uLo, double uHi)
            => py >= OverheadFootM(tn) && Math.Abs(pw) <= SlabHalfM && pu > uLo && pu < uHi;

        /// <summary>
        /// 9 - 7 + 1 = 3 m with the default pivot and arm, one metre above the resting arm tip.
        /// </summary>
        internal static double OverheadFootM(TrapTuning tn) => tn.PendPivotM - tn.PendArmM + 1.0;

        /// <summary>
        /// Feet on or above the slab threshold return to floor level; lower feet keep their height,
        /// but never go below 0.
        /// </summary>
        internal static double ReturnFootY(TrapTuning tn, double footY)
            => footY >= OverheadFootM(tn) ? 0.0 : Math.Max(footY, 0.0);

        /// <summary>
        /// Safety-window predicate: whether the pendulum comes near the player at any sample between
        /// WindowPastMs before and WindowFutureMs after now.
        /// </summary>
        internal static bool NearInWindow(long epochMs, long nowMs, int periodMs, int phaseMs,
            TrapTuning tn, double pu, double pw, double py)
        {
            // 31 samples at 20 ms, from 500 ms before now to 100 ms after.
            for (int dt = -WindowPastMs; dt <= WindowFutureMs; dt += WindowStepMs)
            {
                double ang;
                if (TryAngleDeg(epochMs, nowMs + dt, periodMs, phaseMs, tn.PendAmpDeg, out ang)
                    && Distance(ang, tn, pu, pw, py) < 1.4) // player radius + window margin
                    return true;
            }
            return false;
        }

        // Max reach of the blade capsule at full amplitude.
        internal static double Reach(TrapTuning tn)
        {
            double amp = tn.PendAmpDeg * Math.PI / 180.0;
            // With the defaults: 7·sin36° ≈ 4.11, plus 0.72·cos36° ≈ 0.58, plus 1.0, giving about
            // 5.7 m.
            return tn.PendArmM * Math.Sin(amp) + BladeCoreHalf * Math.Cos(amp) + HeadHalfH;
        }

        /// <summary>
        /// Largest u on the crossing axis at which a standing player is hit at some angle within
        /// ±amplitude (0.5° / 0.05 m sampling).
        /// </summary>
        internal static double Coverage(TrapTuning tn)
        {
            double cov = 0.0;
            // Only u from 0 to 12 m is scanned, so the result never exceeds 12.
            for (double deg = -tn.PendAmpDeg; deg <= tn.PendAmpDeg + 1e-9; deg += 0.5)
            {
                for (double dist = 0.0; dist <= 12.0; dist += 0.05)
                    if (dist > cov && Hits(deg, tn, dist, 0.0, 0.0)) cov = dist;
            }
            return cov;
        }

        /// <summary>
        /// Whether a player standing at <paramref name="laneU"/> is hit at any instant of one period.
        /// </summary>
        internal static bool LaneHit(TrapTuning tn, double laneU, int periodMs)
        {
            // With a period of 0 or less the loop never runs and the lane reads as never hit.
            for (long t = 0; t < periodMs; t += SimStepMs)
                if (Hits(AngleAt(t, periodMs, tn.PendAmpDeg), tn, laneU, 0, 0)) return true;
            return false;
        }

        /// <summary>
        /// Number of sampled instants in one period at which no position in
        /// [-<paramref name="laneMaxU"/>, <paramref name="laneMaxU"/>] (0.2 m steps) is free of the blade.
        /// </summary>
        internal static int FullyBlockedInstants(TrapTuning tn, double laneMaxU, int periodMs)
        {
            int blocked = 0;
            for (long t = 0; t < periodMs; t += SimStepMs)
            {
                double ang = AngleAt(t, periodMs, tn.PendAmpDeg);
                bool open = false;
                // An instant counts as open as soon as one 0.2 m sample misses the blade.
                for (double u = -laneMaxU; u <= laneMaxU + 1e-9 && !open; u += 0.2)
                    open = !Hits(ang, tn, u, 0, 0);
                if (!open) blocked++;
            }
            return blocked;
        }

        /// <summary>LCM of the chain member periods. 0 for a non-positive period; stops as soon as it exceeds ChainLcmMaxMs.</summary>
        internal static long ChainLcm(int[] periodsMs)
        {
            // Euclid's gcd, then divide before multiplying; l is at most ChainLcmMaxMs before each
            // step, so the product fits in a long. {2560, 2000} gives gcd 80 and LCM 64000.
            long l = 1;
            foreach (int p in periodsMs)
            {
                if (p <= 0) return 0;
                long a = l, b = p, g;
                while (b != 0) { g = a % b; a = b; b = g; }
                l = l / a * p;
                // The oversized value is returned as is; callers compare it against ChainLcmMaxMs.
                if (l > ChainLcmMaxMs) return l;
            }
            return l;
        }

        /// <summary>
        /// Chain of pendulums along the crossing: over one common period (LCM), a start instant is
        /// passable if some lane is safe through every member at the runner's arrival time. Returns the
        /// longest contiguous passable span and, through <paramref name="maxWaitMs"/>, the longest wait.
        /// </summary>
        internal static int ChainRunWindowMs(TrapTuning tn, int[] offsetsDm, int[] periodsMs,
            int[] phasesMs, out int maxWaitMs)
        {
            // Stays int.MaxValue on every early return of 0.
            maxWaitMs = int.MaxValue;
            int c = offsetsDm.Length;
            long L = ChainLcm(periodsMs);
            if (tn.PendRunCmps <= 0 || c == 0 || L <= 0 || L > ChainLcmMaxMs) return 0;
            double v = tn.PendRunCmps / 100.0;                 // run speed in m/s
            double halfDu = 1.5;                               // half of the crossed span
            // Lanes span the gate minus 0.4 m on each side: a 6 m gate gives ±2.6, ±1.3 and 0.
            double gate = tn.PendGateM / 2.0 - ChainLaneInset;
            double[] lanes = { -gate, -gate / 2, 0.0, gate / 2, gate };
            // Time from the start edge to the centre: 1.5 m at 5 m/s is 300 ms.
            long halfMs = (long)Math.Round(halfDu / v * 1000);
            var safeByPeriod = new Dictionary<int, bool[][]>();
            var safe = new bool[c][][];
            var phase = new long[c];
            for (int i = 0; i < c; i++)
            {
                int T = periodsMs[i];
                bool[][] ts;
                // Members with the same period share one table.
                if (!safeByPeriod.TryGetValue(T, out ts)) { ts = RunSafeTable(tn, T, lanes, v, halfDu); safeByPeriod[T] = ts; }
                safe[i] = ts;
                // Each member's clock is shifted by when the runner reaches it; offsets are in dm,
                // so 20 dm at 5 m/s adds 400 ms. The double modulo keeps a negative shift within
                // [0, T).
                long disp = (long)Math.Round(((offsetsDm[i] - offsetsDm[0]) / 10.0) / v * 1000);
                phase[i] = ((disp - halfMs + phasesMs[i]) % T + T) % T;
            }
            int K = (int)((L + SimStepMs - 1) / SimStepMs);
            var waitOk = new bool[K];
            int okC = 0;
            for (int k = 0; k < K; k++)
            {
                long t = k * (long)SimStepMs;
                // A start instant passes if any single lane is safe through every member.
                for (int l = 0; l < lanes.Length && !waitOk[k]; l++)
                {
                    bool okPos = true;
                    for (int i = 0; i < c && okPos; i++)
                        okPos = safe[i][l][(int)(((t + phase[i]) % periodsMs[i]) / SimStepMs)];
                    if (okPos) { waitOk[k] = true; okC++; }
                }
            }
            // Every instant passable: the full LCM with no wait.
            if (okC == K) { maxWaitMs = 0; return (int)L; }
            int bestRun = 0, run = 0, maxGap = 0, gap = 0;
            // Scanning twice around the circular period joins a run that wraps past the end; the
            // Min with K keeps results within one period.
            for (int k = 0; k < 2 * K; k++)
            {
                if (waitOk[k % K]) { run++; gap = 0; if (run > bestRun) bestRun = run; }
                else { gap++; run = 0; if (gap > maxGap) maxGap = gap; }
            }
            maxWaitMs = Math.Min(maxGap, K) * SimStepMs;
            return Math.Min(bestRun, K) * SimStepMs;
        }

        /// <summary>
        /// Per lane and per start instant of one period: whether a runner crossing [-half, half] at
        /// speed <paramref name="v"/> is never hit.
        /// </summary>
        private static bool[][] RunSafeTable(TrapTuning tn, int T, double[] lanes, double v, double half)
        {
            // Ceiling division, so a period not divisible by 20 ms still gets a final slot.
            int K = (T + SimStepMs - 1) / SimStepMs;
            var tbl = new bool[lanes.Length][];
            for (int li = 0; li < lanes.Length; li++)
            {
                tbl[li] = new bool[K];
                for (int k = 0; k < K; k++)
                {
                    bool ok = true;
                    for (int m = 0; ok; m++)
                    {
                        double ptU = -half + v * m * SimStepMs / 1000.0;
                        if (ptU > half) break;
                        // Time advances 20 ms per step together with the position, wrapped into
                        // the period.
                        long t = (k * (long)SimStepMs + m * (long)SimStepMs) % T;
                        if (Hits(AngleAt(t, T, tn.PendAmpDeg), tn, lanes[li], ptU, 0))
                            ok = false;
                    }
                    tbl[li][k] = ok;
                }
            }
            return tbl;
        }

        /// <summary>
        /// Longest contiguous span of start instants within one period at which a runner crossing
        /// ±1.5 m at the lane <paramref name="laneU"/> is never hit; the whole period when the lane is
        /// never hit, 0 without a run speed or period.
        /// </summary>
        internal static int PassWindowMs(TrapTuning tn, double laneU, int periodMs)
        {
            if (tn.PendRunCmps <= 0 || periodMs <= 0) return 0;
            int n = (periodMs + SimStepMs - 1) / SimStepMs;
            bool[] safe = new bool[n];
            double v = tn.PendRunCmps / 100.0;               // run speed in m/s
            double half = 1.5;                                // crossing across ±1.5 m
            int hitCount = 0;
            for (int k = 0; k < n; k++)
            {
                bool hit = false;
                for (int m = 0; !hit; m++)
                {
                    double ptU = -half + v * m * SimStepMs / 1000.0;
                    if (ptU > half) break;
                    long t = ((long)k * SimStepMs + m * (long)SimStepMs) % periodMs;
                    hit = Hits(AngleAt(t, periodMs, tn.PendAmpDeg), tn, laneU, ptU, 0);
                }
                safe[k] = !hit;
                if (hit) hitCount++;
            }
            if (hitCount == 0) return periodMs;              // never hit = whole period
            int bestRun = 0, run = 0;
            // Two passes join a safe run that wraps across the period end.
            for (int k = 0; k < 2 * n; k++)
            {
                if (safe[k % n]) { run++; if (run > bestRun) bestRun = run; }
                else run = 0;
            }
            return Math.Min(bestRun, n) * SimStepMs;
        }

        /// <summary>
        /// The four baffle rects in decimetres on both sides of the pivot line, leaving the gate
        /// around the pivot open.
        /// </summary>
        internal static int[][] Baffles(int pivotXDm, int pivotZDm, int swingDir, int[] roomDm, TrapTuning tn)
        {
            // PendGateM·10/2: a 6 m gate gives 30 dm on each side of the pivot.
            int gate = tn.PendGateM * 5;            // half gate in decimetres
            // An odd swingDir makes x the along-swing axis; otherwise the x and z roles swap.
            bool eastFacing = (swingDir & 1) == 1;
            int px = eastFacing ? pivotXDm : pivotZDm, perp = eastFacing ? pivotZDm : pivotXDm;
            int n0 = eastFacing ? roomDm[0] : roomDm[1], n1 = eastFacing ? roomDm[2] : roomDm[3];
            var baffles = new int[4][];
            for (int side = 0; side < 2; side++)
            {
                // Each side is a 4 dm strip from 3 to 7 dm off the pivot line, leaving a 6 dm slit
                // along the line itself.
                int lo = side == 0 ? perp - PieceOuterDm : perp + SlitHalfDm;
                int hi = side == 0 ? perp - SlitHalfDm : perp + PieceOuterDm;
                // Rects are [x0, z0, x1, z1] in room dm: room edge to gate, then gate to far edge.
                baffles[side * 2] = eastFacing ? new[] { n0, lo, px - gate, hi } : new[] { lo, n0, hi, px - gate };
                baffles[side * 2 + 1] = eastFacing ? new[] { px + gate, lo, n1, hi } : new[] { lo, px + gate, hi, n1 };
            }
            return baffles;
        }

        /// <summary>Blade band swept rect in decimetres across the room.</summary>
        internal static int[] Band(int pivotXDm, int pivotZDm, int swingDir, int[] roomDm)
        {
            int b = 7;
            return (swingDir & 1) == 1
                ? new[] { roomDm[0], pivotZDm - b, roomDm[2], pivotZDm + b }
                : new[] { pivotXDm - b, roomDm[1], pivotXDm + b, roomDm[3] };
        }

        /// <summary>Point-to-segment distance in 2D.</summary>
        private static double PointSeg(double px, double py, double ax, double ay, double bx, double by)
        {
            double vx = bx - ax, vy = by - ay, aLen2 = vx * vx + vy * vy;
            // Projection clamped to the segment; a zero-length segment measures to its start
            // point.
            double ww = aLen2 <= 0 ? 0 : Math.Max(0, Math.Min(1, ((px - ax) * vx + (py - ay) * vy) / aLen2));
            double dx = ax + ww * vx - px, dy = ay + ww * vy - py;
            return Math.Sqrt(dx * dx + dy * dy);
        }

        private static double Orient(double ax, double ay, double bx, double by, double cx, double cy)
            => (bx - ax) * (cy - ay) - (by - ay) * (cx - ax);

        // Segment-to-segment distance in 2D: 0 on a proper intersection.
        internal static double SegDist2D(double ax, double ay, double bx, double by, double cx, double cy, double dx, double dy)
        {
            double d1 = Orient(ax, ay, bx, by, cx, cy), d2 = Orient(ax, ay, bx, by, dx, dy);
            double d3 = Orient(cx, cy, dx, dy, ax, ay), d4 = Orient(cx, cy, dx, dy, bx, by);
            // Only strict sign changes count here; touching or collinear cases fall through to the
            // endpoint distances, which give 0 when the segments touch.
            if ((d1 * d2 < 0) && (d3 * d4 < 0)) return 0;
            return Math.Min(Math.Min(PointSeg(ax, ay, cx, cy, dx, dy), PointSeg(bx, by, cx, cy, dx, dy)),
                            Math.Min(PointSeg(cx, cy, ax, ay, bx, by), PointSeg(dx, dy, ax, ay, bx, by)));
        }
    }
}
