/*
 * Lays out the ascent pieces around a boss summit. SummitParams merges two parameter maps into the
 * summit settings. Generate builds the central platform (Kind 3) and stair tiles (Kind 1) that
 * spiral up from the ledge to it. Instead of rejecting a bad layout, it counts broken gap, rise,
 * bounds and overlap rules in violations. OuterEndThetas returns the angles of the highest outer
 * stones, which can be fed back as preferredThetas, and ReturnStones lays Kind 0 stones out from
 * the lowest spire tiles. Placement uses UnityEngine.Random, so repeated calls give different
 * layouts.
 */
using System.Collections.Generic;
using Rift.Config;
using UnityEngine;

namespace Rift.Boss.Skills
{
    /// <summary>
    /// One stair tile: a horizontal position and the height of its top surface.
    /// </summary>
    internal struct AshSpireTile
    {
        internal float X; internal float Z; internal float Top;
        internal AshSpireTile(float x, float z, float top) { X = x; Z = z; Top = top; }
    }

    internal static class AshSpireLayout
    {
        private const float TwoPi = 6.2831855f;
        /// <summary>
        /// The smallest allowed edge-to-edge gap between two pieces; checks subtract 0.001 so a gap
        /// of exactly 0.5 passes.
        /// </summary>
        private const float OverlapMargin = 0.5f;

        /// <summary>
        /// Builds a new map, so ap1 is not modified; p2 overrides matching keys, then the summit
        /// keys are derived, for example the default stoneRadius of 14 gives a ledgeInnerRadius of
        /// 10.
        /// </summary>
        internal static Dictionary<string, object> SummitParams(Dictionary<string, object> ap1, Dictionary<string, object> p2)
        {
            Dictionary<string, object> p = new Dictionary<string, object>(ap1);
            foreach (KeyValuePair<string, object> e in p2) p[e.Key] = e.Value;
            p["bossPlatformRadius"] = RiftJson.GetNum(p2, "summitRadius", 22);
            p["bossPlatformTop"] = RiftJson.GetNum(p2, "summitTop", 14.4);
            p["arrivalZone"] = "boss";
            p["ledgeInnerRadius"] = RiftJson.GetNum(p2, "stoneRadius", 14) - 4;
            return p;
        }

        internal static List<AscentPiece> Generate(AscentCfg c, float ringInner, Vector3 center, float floorR, int playerCount, float bandOffset, int stairsMax,
            IList<AscentPiece> existing, long nowMs, out int violations, IList<float> preferredThetas = null)
        {
            float bossR = c.BossR;
            float bossY = c.BossTop;
            float ledgeY = c.LedgeTop;
            // Stairs run on a ring bandOffset beyond the platform edge.
            float ringRadius = bossR + bandOffset;
            int nStair = AshSpireMath.StepCount(ledgeY, bossY, c.StepRise);
            // At least one stair is always built, even when stairsMax is zero or negative.
            int stairCount = Mathf.Max(1, stairsMax);
            float stairStep = AshSpireMath.StepAngle(c.StepPitch, ringRadius);
            float stairBase = Random.value * TwoPi;
            float ringSide = Random.value < 0.5f ? -1f : 1f;
            // AlignThetas produces the per-stair start phases that are read as basePhases[s], so
            // it must yield at least stairCount entries.
            float[] basePhases = AshStepPathMath.AlignThetas(preferredThetas, stairCount, stairBase);
            float ringOuter = c.LedgeOuter(floorR);
            AscentPiece platform = new AscentPiece { Kind = 3, X = center.x, Z = center.z, Radius = bossR, Top = bossY, SpawnMs = nowMs };
            List<AscentPiece> pieces = new List<AscentPiece>();
            List<List<AshSpireTile>> stairPaths = new List<List<AshSpireTile>>();
            for (int s = 0; s < stairCount; s++)
            {
                // With more than two stairs, all of them turn the same random way around the ring;
                // with one or two, each stair picks its own direction.
                float planDir = stairCount > 2 ? ringSide : (Random.value < 0.5f ? -1f : 1f);
                List<AshSpireTile> stair = AshSpireMath.Stair(center.x, center.z, ringRadius, basePhases[s], planDir, nStair, stairStep, ledgeY, c.StepRise);
                stairPaths.Add(stair);
                foreach (AshSpireTile t in stair)
                {
                    AscentPiece piece = new AscentPiece
                    {
                        Kind = 1, X = t.X, Z = t.Z, Radius = c.StepRadius, Top = t.Top, SpawnMs = nowMs, Yaw = Random.value * 360f
                    };
                    // Variant depends only on position, so a tile at the same spot always gets the
                    // same variant.
                    piece.Variant = Variant(piece.X, piece.Z);
                    pieces.Add(piece);
                }
            }
            violations = 0;
            foreach (List<AshSpireTile> stair in stairPaths) violations += CountStairViolations(stair, c, ringInner, center, ringOuter, floorR);
            for (int i = 0; i < pieces.Count; i++)
            {
                AscentPiece a = pieces[i];
                // Starting j at i + 1 counts each overlapping pair once, and earlier non-removed
                // stones and stair tiles count as well.
                for (int j = i + 1; j < pieces.Count; j++) if (AshSpireMath.EdgeGap(a.X, a.Z, a.Radius, pieces[j].X, pieces[j].Z, pieces[j].Radius) < OverlapMargin - 0.001f) violations++;
                if (existing != null) foreach (AscentPiece o in existing) if (!o.Removed && (o.Kind == 0 || o.Kind == 1) && AshSpireMath.EdgeGap(a.X, a.Z, a.Radius, o.X, o.Z, o.Radius) < OverlapMargin - 0.001f) violations++;
            }
            // The platform is always first in the returned list, followed by the stair tiles in
            // build order.
            List<AscentPiece> all = new List<AscentPiece>();
            all.Add(platform);
            all.AddRange(pieces);
            return all;
        }

        // Thetas of the highest pieces at or below the ledge top.
        internal static List<float> OuterEndThetas(IList<AscentPiece> pieces, Vector3 center, float ledgeTop)
        {
            List<AscentPiece> outer = new List<AscentPiece>();
            // The first pass finds the highest outer stone at or below the ledge, and the second
            // keeps every stone within 0.01 of it; with no such stones the result is empty.
            float topmost = float.MinValue;
            foreach (AscentPiece p in pieces)
                if (!p.Removed && p.Kind == 0 && p.Top <= ledgeTop + 0.01f)
                {
                    outer.Add(p);
                    topmost = Mathf.Max(topmost, p.Top);
                }
            List<float> thetas = new List<float>();
            foreach (AscentPiece p in outer)
                if (p.Top >= topmost - 0.01f) thetas.Add(Mathf.Atan2(p.Z - center.z, p.X - center.x));
            return thetas;
        }

        internal static List<AscentPiece> ReturnStones(AscentCfg c, Vector3 center, float floorR, IList<AscentPiece> pieces, int count, float radius, float pitch,
            float baseTop, float bobAmp, float bobWave, long nowMs, out int violations)
        {
            List<AshSpireTile> spire = new List<AshSpireTile>();
            float low = float.MaxValue;
            // The spire is made of the stair tiles above the ledge, and the stones start from
            // those tiles at its lowest level, within 0.01.
            foreach (AscentPiece p in pieces)
                if (!p.Removed && p.Kind == 1 && p.Top > c.LedgeTop + 0.01f)
                {
                    spire.Add(new AshSpireTile(p.X, p.Z, p.Top));
                    low = Mathf.Min(low, p.Top);
                }
            List<AshSpireTile> candidates = spire.FindAll(delegate(AshSpireTile t) { return t.Top <= low + 0.01f; });
            List<List<AshSpireTile>> lines = AshStepPathMath.Lines(center.x, center.z, candidates, c.StepRadius, radius, pitch, AshStepPathMath.FirstGap, count, baseTop);
            // When no lines could be built there is nothing to check, so violations is zero.
            violations = lines.Count == 0 ? 0 : AshStepPathMath.Check(center.x, center.z, lines, candidates, spire, c.StepRadius, radius,
                c.StepGapMin, c.StepGapMax, c.MaxRise, c.BossR, c.LedgeTop, c.LedgeOuter(floorR), bobAmp, bobWave);
            List<AscentPiece> stones = new List<AscentPiece>();
            foreach (List<AshSpireTile> line in lines) foreach (AshSpireTile p in line)
                stones.Add(new AscentPiece
                {
                    Kind = 0, X = p.X, Z = p.Z, Radius = radius, Top = p.Top, SpawnMs = nowMs, Yaw = Random.value * 360f,
                    Variant = Variant(p.X, p.Z)
                });
            return stones;
        }

        // Gap and rise checks along a stair: first tile from the ring, last tile into the summit
        private static int CountStairViolations(List<AshSpireTile> stair, AscentCfg c, float ringInner, Vector3 center, float ringOuter, float floorR)
        {
            int v = 0;
            // Each step to the next tile must have an edge gap between StepGapMin and StepGapMax,
            // with 0.05 of slack, and a rise of at most MaxRise; each failing step adds one.
            for (int k = 1; k < stair.Count; k++)
            {
                float gap = AshSpireMath.EdgeGap(stair[k - 1].X, stair[k - 1].Z, c.StepRadius, stair[k].X, stair[k].Z, c.StepRadius);
                if (gap < c.StepGapMin - 0.05f || gap > c.StepGapMax + 0.05f || Mathf.Abs(stair[k].Top - stair[k - 1].Top) > c.MaxRise + 0.001f) v++;
            }
            // Reading stair[0] and the last tile requires a non-empty stair.
            AshSpireTile first = stair[0], last = stair[stair.Count - 1];
            // The first tile must be reachable from the ledge ring, neither too high above the
            // ledge nor too far from the ring.
            if (first.Top - c.LedgeTop > c.MaxRise + 0.001f || AshSpireMath.GapToRing(first, c.StepRadius, center.x, center.z, ringInner, ringOuter) > c.StepGapMax + 0.05f) v++;
            float arrivalGap = AshSpireMath.GapToSummit(last, c.StepRadius, center.x, center.z, c.BossR);
            // The last tile must land a legal gap from the summit edge, and at most MaxRise below
            // the summit top.
            if (arrivalGap < c.StepGapMin - 0.05f || arrivalGap > c.StepGapMax + 0.05f ||
                c.BossTop - last.Top > c.MaxRise + 0.001f) v++;
            for (int k = 0; k < stair.Count; k++)
            {
                AshSpireTile t = stair[k];
                // A tile whose outer edge passes floorR adds one; for example, a tile 20 m out
                // with StepRadius 1.5 and floorR 21 reaches 21.5.
                if (new Vector2(t.X - center.x, t.Z - center.z).magnitude + c.StepRadius > floorR) v++;
                // No tile may sit closer to the summit edge than StepGapMin, so a single tile can
                // add two violations in this loop.
                if (AshSpireMath.GapToSummit(t, c.StepRadius, center.x, center.z, c.BossR) < c.StepGapMin - 0.05f) v++;
            }
            return v;
        }

        /// <summary>
        /// Hashes the position at 0.1 m resolution into 0, 1 or 2; x = 1.23 and z = -0.47 give
        /// 12*31 + 5*17 = 457, and 457 % 3 = 1.
        /// </summary>
        private static int Variant(float x, float z) { return (Mathf.Abs(Mathf.RoundToInt(x * 10f)) * 31 + Mathf.Abs(Mathf.RoundToInt(z * 10f)) * 17) % 3; }
    }
}
