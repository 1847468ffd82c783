/*
 * Builds and validates radial lines of stepping stones that lead outward from the stair's entry
 * tiles, and computes a travelling-wave bob for them. Lines places evenly pitched stones on the
 * ray from the center through each entry tile. Bob gives a stone's vertical offset from time and
 * radius. Check counts rule violations in a layout: overlaps, spacing, reach to the ring, and
 * climb heights. It allows for the worst height difference that the bob can add between
 * neighbours.
 */
using System;
using System.Collections.Generic;

namespace Rift.Boss.Skills
{
    internal static class AshStepPathMath
    {
        internal const float FirstGap = 0.8f;

        /// <summary>
        /// Minimum edge clearance that Check requires between a stone and the ring's outer edge,
        /// the summit, the spire tiles and every other stone.
        /// </summary>
        private const float OverlapMargin = 0.5f;

        /// <summary>
        /// Tolerance added on both sides of the gapMin..gapMax range when Check tests stone
        /// spacing.
        /// </summary>
        private const float GapSlack = 0.05f;

        internal static List<List<AshSpireTile>> Lines(float cx, float cz, IList<AshSpireTile> firsts, float stepR, float stoneR, float pitch, float gap0, int count, float baseTop)
        {
            var all = new List<List<AshSpireTile>>();
            // With count at or below zero, no lines are built at all, rather than one empty line
            // per entry. Check then sees lines.Count differ from firsts.Count and returns 1.
            if (count <= 0)
            {
                return all;
            }
            foreach (AshSpireTile first in firsts)
            {
                float th = (float)Math.Atan2(first.Z - cz, first.X - cx);
                // The first stone's edge starts gap0 beyond the entry tile's edge. Example: entry
                // at radius 10, stepR 1, gap0 0.8, stoneR 0.5 gives a start radius of 12.3. Later
                // stones sit k·pitch further out, all at baseTop.
                float start = Radius(cx, cz, first) + stepR + gap0 + stoneR;
                var line = new List<AshSpireTile>(count);
                for (int k = 0; k < count; k++)
                {
                    float r = start + (k * pitch);
                    line.Add(new AshSpireTile(cx + (r * (float)Math.Cos(th)), cz + (r * (float)Math.Sin(th)), baseTop));
                }
                all.Add(line);
            }
            return all;
        }

        internal static float Bob(float amp, float period, float wavelength, float r, long nowMs)
        {
            // The phase is the fraction of the current period elapsed, minus r / wavelength, so
            // the wave moves outward with radius. Example: period 2 s at nowMs 500 gives 0.25
            // before the radius shift. A non-positive amplitude or period gives 0.
            long periodMs = (long)Math.Round(period * 1000.0);
            if (amp <= 0f || periodMs <= 0)
            {
                return 0f;
            }
            double phase = ((double)(nowMs % periodMs) / periodMs) - (wavelength > 0f ? r / (double)wavelength : 0.0);
            return (float)(amp * Math.Sin((Math.PI * 2.0) * phase));
        }

        internal static bool IsStone(float top, float ledgeTop)
        {
            return top > ledgeTop + 0.01f;
        }

        internal static int Check(float cx, float cz, IList<List<AshSpireTile>> lines, IList<AshSpireTile> firsts, IList<AshSpireTile> spire, float stepR, float stoneR, float gapMin, float gapMax, float maxRise, float summitR, float ringTop, float ringOuter, float amp, float wavelength)
        {
            // A line list that does not pair one-to-one with entry tiles is reported as a single
            // violation without further checks.
            if (lines.Count != firsts.Count)
            {
                return 1;
            }
            int v = 0;
            var all = new List<AshSpireTile>();
            for (int li = 0; li < lines.Count; li++)
            {
                List<AshSpireTile> line = lines[li];
                if (line.Count == 0)
                {
                    v++;
                    continue;
                }
                for (int k = 0; k < line.Count; k++)
                {
                    AshSpireTile p = line[k];
                    // A stone's outer edge must stay at least OverlapMargin inside ringOuter. The
                    // 0.001 terms absorb float rounding.
                    if (Radius(cx, cz, p) + stoneR > ringOuter - OverlapMargin + 0.001f) v++;
                    if (AshSpireMath.GapToSummit(p, stoneR, cx, cz, summitR) < (OverlapMargin - 0.001f)) v++;
                    foreach (AshSpireTile st in spire)
                        if (AshSpireMath.EdgeGap(p.X, p.Z, stoneR, st.X, st.Z, stepR) < (OverlapMargin - 0.001f)) v++;
                    // "all" holds the stones of earlier lines and the earlier stones of this line,
                    // so each stone pair is tested once.
                    foreach (AshSpireTile q in all)
                        if (AshSpireMath.EdgeGap(p.X, p.Z, stoneR, q.X, q.Z, stoneR) < (OverlapMargin - 0.001f)) v++;
                    all.Add(p);
                    if (k == 0)
                    {
                        continue;
                    }
                    AshSpireTile prev = line[k - 1];
                    float gap = AshSpireMath.EdgeGap(prev.X, prev.Z, stoneR, p.X, p.Z, stoneR);
                    // Two stones bobbing with amplitude amp whose phases differ by Δr / wavelength
                    // can differ in height by up to 2·amp·|sin(π·Δr / wavelength)|. Example: Δr
                    // equal to half a wavelength gives 2·amp.
                    float bobL = wavelength > 0f ? 2f * amp * (float)Math.Abs(Math.Sin(Math.PI * (Radius(cx, cz, p) - Radius(cx, cz, prev)) / wavelength)) : 0f;
                    if (gap < gapMin - GapSlack || gap > gapMax + GapSlack || Math.Abs(p.Top - prev.Top) + bobL > maxRise + 0.001f) v++;
                }
                AshSpireTile first = line[0];
                AshSpireTile tip = line[line.Count - 1];
                AshSpireTile entry = firsts[li];
                // The outermost stone at the peak of its bob may stand at most maxRise above the
                // ring top.
                if (tip.Top + amp - ringTop > maxRise + 0.001f) v++;
                float fg = AshSpireMath.EdgeGap(first.X, first.Z, stoneR, entry.X, entry.Z, stepR);
                // The first stone must keep a legal gap to its entry tile. Even at the low point
                // of its bob, it may lie at most maxRise below that tile.
                if (fg < gapMin - GapSlack || fg > gapMax + GapSlack || entry.Top - (first.Top - amp) > maxRise + 0.001f) v++;
            }
            return v;
        }

        internal static float[] AlignThetas(IList<float> outerEnds, int n, float fallbackBase)
        {
            // Takes the given angles only when exactly n are supplied, and otherwise spaces n
            // angles evenly from fallbackBase. Example: n 4 and base 0 give 0, π/2, π and 3π/2. A
            // negative n yields an empty array.
            var t = new float[Math.Max(0, n)];
            bool use = outerEnds != null && outerEnds.Count == n;
            for (int k = 0; k < t.Length; k++)
            {
                t[k] = use ? outerEnds[k] : fallbackBase + (k * (float)(2 * Math.PI) / n);
            }
            return t;
        }

        private static float Radius(float cx, float cz, AshSpireTile t)
        {
            float dx = t.X - cx, dz = t.Z - cz;
            return (float)Math.Sqrt((dx * dx) + (dz * dz));
        }
    }
}
