using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using Rift.Config;
using UnityEngine;

namespace Rift.Boss.Skills
{
    /// <summary>
    /// The Mist Ascent settings, field by field from the config dictionary with their defaults.
    /// <c>layoutMode</c> "ring" marks the ring layout (default "ledge"); <c>surfaceKind</c> "lava" marks the
    /// lava surface (default "poison").
    /// </summary>
    internal sealed class AscentCfg
    {
        /// <summary>
        /// PieceRise, PieceSink, StepStagger and WarnSeconds are read straight from config with no
        /// bounds, so zero or negative values pass through unchanged.
        /// </summary>
        internal readonly float WarnSeconds, PieceRise, PieceSink, StepStagger;
        internal readonly float StepRise, StepRadius, StepPitch, StepGapMin, StepGapMax, MaxRise;
        /// <summary>The innermost Stair A radius as an inset from the floor radius.</summary>
        internal readonly float StairAStartInset;
        /// <summary>Upper bound of the per-ascent Stair A stair-count roll.</summary>
        internal readonly int StairACountMax;
        /// <summary>Lower bound of that roll (clamped to 1..StairACountMax).</summary>
        internal readonly int StairAMin;
        internal readonly float BossR, BossTop;
        internal readonly float LedgeInner, LedgeOuterInset, LedgeArc, LedgeTop, LedgeJitter;
        internal readonly int RockCount, RockPerPlayer, RockMax, RockTries;
        internal readonly float RockRMin, RockRMax, RockTopMin, RockTopMax;
        internal readonly float PoisonGrace, PoisonRise, PoisonMax, PoisonHold, PoisonRecede, PoisonTickInterval;
        internal readonly float PoisonHoldAtMax;
        internal readonly double PoisonTickPercent;
        internal readonly bool PoisonUseReduction;
        internal readonly string ArrivalZone;
        internal readonly float ArriveHold, ArriveMax;
        internal readonly float FightSeconds;
        internal readonly float FogRise, FogDensityMax, OverlayAlphaMax, FogHoldAfterFight, FogFade;
        internal readonly float SurgeRise, SurgeHold;
        internal readonly float LeashMargin, PushOut;
        internal readonly int BridgeCount;
        internal readonly float BridgeWidth;
        /// <summary>
        /// The constructor always overwrites this initializer, so the config value wins; both
        /// default to 0.6.
        /// </summary>
        internal readonly float MazeWallThickness = 0.6f;   // maze wall thickness
        internal readonly string LayoutMode, SurfaceKind;
        /// <summary>
        /// The comparison is exact and case-sensitive, so any other spelling falls back to the
        /// ledge layout; IsLava works the same way.
        /// </summary>
        internal bool IsRing => LayoutMode == "ring";
        internal bool IsLava => SurfaceKind == "lava";

        internal AscentCfg(Dictionary<string, object> p)
        {
            WarnSeconds = (float)RiftJson.GetNum(p, "warnSeconds", 4.0);
            PieceRise = (float)RiftJson.GetNum(p, "pieceRiseSeconds", 2.2);
            PieceSink = (float)RiftJson.GetNum(p, "pieceSinkSeconds", 1.5);
            StepStagger = (float)RiftJson.GetNum(p, "stepStaggerSeconds", 0.12);
            // The floor of 0.1 keeps BossTop / StepRise finite when Generate derives the stair
            // tile counts.
            StepRise = Mathf.Max(0.1f, (float)RiftJson.GetNum(p, "stepRise", 0.6));
            StepRadius = (float)RiftJson.GetNum(p, "stepRadius", 1.4);
            StepPitch = (float)RiftJson.GetNum(p, "stepPitch", 3.6);
            StepGapMin = (float)RiftJson.GetNum(p, "stepGapMin", 0.5);
            StepGapMax = (float)RiftJson.GetNum(p, "stepGapMax", 1.6);
            MaxRise = (float)RiftJson.GetNum(p, "maxRise", 1.0);
            // This is clamped to at least 1 before StairAMin is read, so the Clamp bounds below
            // are always valid.
            StairACountMax = Mathf.Max(1, RiftJson.GetInt(p, "stairACountMax", 3));
            StairAStartInset = (float)RiftJson.GetNum(p, "stairAStartInset", 5.0);
            StairAMin = Mathf.Clamp(RiftJson.GetInt(p, "stairAMin", 2), 1, StairACountMax);
            BossR = (float)RiftJson.GetNum(p, "bossPlatformRadius", 21.0);
            BossTop = (float)RiftJson.GetNum(p, "bossPlatformTop", 7.2);
            LedgeInner = (float)RiftJson.GetNum(p, "ledgeInnerRadius", 30.0);
            LedgeOuterInset = (float)RiftJson.GetNum(p, "ledgeOuterInset", 1.0);
            LedgeArc = (float)RiftJson.GetNum(p, "ledgeArcDegrees", 100.0);
            LedgeTop = (float)RiftJson.GetNum(p, "ledgeTop", 12.0);
            LedgeJitter = (float)RiftJson.GetNum(p, "ledgeAngleJitter", 30.0);
            RockCount = RiftJson.GetInt(p, "rockCount", 20);
            RockPerPlayer = RiftJson.GetInt(p, "rockPerPlayer", 2);
            RockMax = RiftJson.GetInt(p, "rockMax", 30);
            RockTries = Mathf.Max(1, RiftJson.GetInt(p, "rockTries", 30));
            RockRMin = (float)RiftJson.GetNum(p, "rockRadiusMin", 1.2);
            RockRMax = (float)RiftJson.GetNum(p, "rockRadiusMax", 2.0);
            RockTopMin = (float)RiftJson.GetNum(p, "rockTopMin", 1.0);
            RockTopMax = (float)RiftJson.GetNum(p, "rockTopMax", 4.8);
            PoisonGrace = (float)RiftJson.GetNum(p, "poisonGraceSeconds", 3.0);
            PoisonRise = (float)RiftJson.GetNum(p, "poisonRiseSpeed", 0.10);
            PoisonMax = (float)RiftJson.GetNum(p, "poisonMaxHeight", 6.6);
            PoisonHold = (float)RiftJson.GetNum(p, "poisonHoldHeight", 0.6);
            PoisonRecede = (float)RiftJson.GetNum(p, "poisonRecedeSpeed", 0.15);
            // The floor of 0.2 s stops a zero or negative interval from making the poison loop
            // tick every frame.
            PoisonTickInterval = Mathf.Max(0.2f, (float)RiftJson.GetNum(p, "poisonTickInterval", 1.0));
            // This is a fraction of max health: 0.05 takes 5% per tick.
            PoisonTickPercent = RiftJson.GetNum(p, "poisonTickPercent", 0.05);
            PoisonUseReduction = RiftJson.GetBool(p, "poisonUseDistanceReduction", false);
            PoisonHoldAtMax = (float)RiftJson.GetNum(p, "poisonHoldAtMaxSeconds", 20.0);
            ArrivalZone = RiftJson.GetStr(p, "arrivalZone", "either");
            ArriveHold = (float)RiftJson.GetNum(p, "arriveHoldSeconds", 1.5);
            ArriveMax = (float)RiftJson.GetNum(p, "arriveMaxSeconds", 90.0);
            FightSeconds = (float)RiftJson.GetNum(p, "fightSeconds", 40.0);
            FogRise = (float)RiftJson.GetNum(p, "fogRiseSeconds", 6.0);
            FogDensityMax = (float)RiftJson.GetNum(p, "fogDensityMax", 0.06);
            OverlayAlphaMax = (float)RiftJson.GetNum(p, "overlayAlphaMax", 0.24);
            FogHoldAfterFight = (float)RiftJson.GetNum(p, "fogHoldAfterFightSeconds", 8.0);
            FogFade = (float)RiftJson.GetNum(p, "fogFadeSeconds", 4.0);
            SurgeRise = (float)RiftJson.GetNum(p, "surgeRiseSpeed", 0.15);
            SurgeHold = (float)RiftJson.GetNum(p, "surgeHoldSeconds", 20.0);
            LeashMargin = (float)RiftJson.GetNum(p, "bossLeashMargin", 1.0);
            PushOut = (float)RiftJson.GetNum(p, "pushOutDistance", 3.0);
            // A count of 0 is allowed; only negative values are lifted.
            BridgeCount = Mathf.Max(0, RiftJson.GetInt(p, "bridgeCount", 4));
            BridgeWidth = Mathf.Max(0.5f, (float)RiftJson.GetNum(p, "bridgeWidth", 4.0));
            LayoutMode = RiftJson.GetStr(p, "layoutMode", "ledge");
            SurfaceKind = RiftJson.GetStr(p, "surfaceKind", "poison");
            MazeWallThickness = (float)RiftJson.GetNum(p, "mazeWallThickness", 0.6);
        }

        /// <summary>The ledge's outer edge: the floor radius less the outer inset.</summary>
        internal float LedgeOuter(float floorRadius)
        {
            return floorRadius - LedgeOuterInset;
        }
    }

    /// <summary>
    /// Coordinate math for the ascent arena: the boss platform on the arena centre, the Stair A stairs
    /// rising from the floor, Stair B from the platform towards the ledge, the ledge and the rocks; plus
    /// the wire format and the ID encoding of the pieces.
    /// Piece kinds: 0 Stair A tile, 1 Stair B tile, 2 rock, 3 boss platform, 4 ledge.
    /// </summary>
    internal static class MistAscentLayout
    {
        // Piece kinds by name (5 is the deck tile, which only the views build; 7 to 11 are the fan
        // maze's). Chests and portals count as no surface and are never built as pieces.
        internal const int KindFloor = 0, KindStairs = 1, KindLedge = 4, KindBridge = 6, KindMazeFan = 9,
            KindChest = 12, KindPortal = 13, KindMazeCap = AshFanPieces.KindDeck, KindLift = AshFanPieces.KindLift;

        // Spiral planning: θ(t) = sweep·t, r(t) = lerp(rFrom, rTo, t). Tiles are spaced by arc length
        // along the polyline of the spiral.
        private const float TwoPi = 2f * Mathf.PI;
        private const int SpiralSteps = 240;

        /// <summary>
        /// Build the arena pieces: a rolled number of Stair A stairs (tops StepRise, 2·StepRise, … below the
        /// platform top), Stair B from the platform towards the ledge, the boss platform, the ledge and the
        /// rocks. Up to 40 random ledge angles are tried; the layout with the fewest conflicts is kept.
        /// <paramref name="violations"/> counts spacing/rise breaches plus unresolved conflicts.
        /// </summary>
        internal static List<AscentPiece> Generate(AscentCfg c, Vector3 center, float floorR, int playerCount,
            IList<Vector3> playerPositions, long nowMs, out int rocksSkipped, out int violations)
        {
            var pieces = new List<AscentPiece>();
            rocksSkipped = 0;
            // The tile centre sits StepRadius plus 0.8 outside the platform, so its edge clears
            // the platform rim by 0.8 m (21.8 against 21).
            float rB = c.BossR + c.StepRadius + 0.8f;         // 23.2 at defaults
            // The -1 keeps the highest tile one step below the platform top: 11·0.6 = 6.6 against
            // 7.2. Stair B likewise tops out at 7.2 + 7·0.6 = 11.4 against a ledge top of 12.
            int nA = Mathf.Max(1, Mathf.RoundToInt(c.BossTop / c.StepRise) - 1);      // 11 at defaults
            int nB = Mathf.Max(1, Mathf.RoundToInt((c.LedgeTop - c.BossTop) / c.StepRise) - 1); // 7
            // the per-ascent Stair A count, rolled between StairAMin and StairACountMax
            int stairs = Mathf.Clamp(UnityEngine.Random.Range(c.StairAMin, c.StairACountMax + 1), 1, c.StairACountMax);
            // Nothing orders this against rB, so a small floor radius makes Stair A spiral outward
            // instead of inward.
            float rS = floorR - c.StairAStartInset;            // Stair A start radius
            float rEndB = c.LedgeInner - c.StepRadius - 0.8f;  // 27.8: tile edge 0.8 short of the ledge inner edge
            // The path is (n+1) pitches long and tiles sit at k/(n+1) of it, so centres are about
            // StepPitch apart. With the defaults that is 3.6 − 2·1.4 = 0.8 m edge to edge, inside
            // the 0.5–1.6 gap window.
            float sweepA = SweepFor((nA + 1) * c.StepPitch, rS, rB);
            float sweepB = SweepFor((nB + 1) * c.StepPitch, rB, rEndB);
            float[] usA = SpiralFractions(rS, rB, sweepA, nA);
            float[] usB = SpiralFractions(rB, rEndB, sweepB, nB);
            // The first attempt always beats int.MaxValue, so tiles is never null after the loop.
            var tiles = null as List<AscentPiece>;
            float ledgeAngleRad = 0f;
            int best = int.MaxValue;
            for (int att = 0; att < 40 && best > 0; att++)    // random ledge angles; stops at the first conflict-free layout
            {
                float thetaL = UnityEngine.Random.value * TwoPi;
                var trial = new List<AscentPiece>();
                var starts = new List<float>();
                int bad = 0;
                for (int s = 0; s < stairs; s++)
                    bad += AddStairA(c, center, trial, starts, stairs, nA, rS, rB, sweepA, usA, thetaL, nowMs);
                bad += AddStairB(c, center, trial, nB, rB, rEndB, sweepB, usB, thetaL, nowMs);
                // The strict < keeps the earliest attempt among ties.
                if (bad < best) { tiles = trial; best = bad; ledgeAngleRad = thetaL; }
            }
            violations = 0;
            for (int s = 0; s < stairs; s++)
                violations += CountViolations(tiles.GetRange(s * nA, nA), c);   // the n stair-A stairs do not interleave
            violations += CountViolations(tiles.GetRange(stairs * nA, nB), c);      // Stair B stands alone
            // best is above zero only when all 40 ledge angles produced a conflict.
            if (best > 0) violations += best;                 // unresolved conflicts count too
            pieces.AddRange(tiles);
            pieces.Add(new AscentPiece { Kind = 3, X = center.x, Z = center.z,
                Radius = c.BossR, Top = c.BossTop, SpawnMs = nowMs });
            pieces.Add(new AscentPiece { Kind = KindLedge, X = center.x, Z = center.z,
                Radius = c.LedgeOuter(floorR), Top = c.LedgeTop, Yaw = ledgeAngleRad * Mathf.Rad2Deg, SpawnMs = nowMs });
            // The platform and ledge are already in pieces here, so rocks are tested against them
            // too. Blocked skips the ledge.
            pieces.AddRange(Rocks(c, center, floorR, playerCount, playerPositions, pieces, nowMs, ledgeAngleRad, out rocksSkipped));
            return pieces;
        }

        /// <summary>
        /// Place one Stair A stair: a random start angle and direction, tiles at the fractions usA along a
        /// spiral from rS to rTo. A start closer than 0.55 of the even spacing to an earlier stair's start
        /// counts as 3 conflicts. Up to 24 tries; the one with the fewest conflicts is placed and its
        /// conflict count returned.
        /// </summary>
        private static int AddStairA(AscentCfg c, Vector3 center, List<AscentPiece> tiles, List<float> starts,
            int stairs, int nA, float rS, float rTo, float sweepA, float[] usA, float thetaL, long nowMs)
        {
            // This is 55% of an even split. For 3 stairs: 2π/3·0.55 ≈ 1.15 rad ≈ 66°.
            float step = (TwoPi / stairs) * 0.55f;            // minimum angular distance between stair starts
            var best = null as List<AscentPiece>;
            float bestStart = 0f;
            int bestBad = int.MaxValue;
            for (int att = 0; att < 24 && bestBad > 0; att++)
            {
                float g0 = UnityEngine.Random.value * TwoPi;
                float dir = UnityEngine.Random.value < 0.5f ? -1f : 1f;
                int bad = 0;
                foreach (float old in starts)                 // earlier stairs that crowd this start
                    if (Mathf.Abs(Mathf.DeltaAngle(g0 * Mathf.Rad2Deg, old * Mathf.Rad2Deg)) * Mathf.Deg2Rad < step) { bad += 3; break; }
                var trial = new List<AscentPiece>();
                for (int s = 1; s <= nA; s++)
                {
                    float u = usA[s - 1];
                    float r = Mathf.Lerp(rS, rTo, u);
                    float a = g0 + dir * sweepA * u;
                    trial.Add(NewTile(0, center, r, a, c.StepRadius,
                        s * c.StepRise, nowMs));
                }
                // Earlier stairs' tiles are in tiles, so overlaps between stairs count as well as
                // tiles in the ledge band.
                foreach (var t in trial) bad += Conflicts(t, tiles, center, c, thetaL);
                if (bad < bestBad) { best = trial; bestBad = bad; bestStart = g0; }
            }
            // best is always set, because the first try beats int.MaxValue.
            tiles.AddRange(best);
            starts.Add(bestStart);
            return bestBad;
        }

        /// <summary>
        /// Place Stair B from the platform edge towards the ledge, ending at the ledge angle thetaL: tiles at
        /// the fractions usB (radius lerp(rFrom, rTo, u), angle θ_L − μ·sweepB·(1−u)). Both directions μ are
        /// tried; the one with fewer conflicts is placed and its conflict count returned.
        /// </summary>
        private static int AddStairB(AscentCfg c, Vector3 center, List<AscentPiece> tiles,
            int nB, float rFrom, float rTo, float sweepB, float[] usB, float thetaL, long nowMs)
        {
            var best = null as List<AscentPiece>;
            int bestBad = int.MaxValue;
            float[] dirs = { -1f, 1f };
            foreach (float mu in dirs)
            {
                var trial = new List<AscentPiece>();
                int bad = 0;
                for (int s = 1; s <= nB; s++)
                {
                    float u = usB[s - 1];
                    float r = Mathf.Lerp(rFrom, rTo, u);
                    // At u = 0 the angle is thetaL − μ·sweepB. The last tile has u = n/(n+1), so
                    // it stops sweepB/(nB+1) short of thetaL.
                    float a = thetaL - mu * sweepB * (1f - u);
                    trial.Add(NewTile(1, center, r, a, c.StepRadius,
                        c.BossTop + s * c.StepRise, nowMs));
                }
                // NaN turns off the ledge-band test, because this stair is meant to run towards
                // the ledge.
                foreach (var t in trial) bad += Conflicts(t, tiles, center, c, float.NaN);
                if (bad < bestBad) { best = trial; bestBad = bad; }
            }
            tiles.AddRange(best);
            return bestBad;
        }

        private static AscentPiece NewTile(int kind, Vector3 center, float r, float a,
            float radius, float top, long nowMs)
        {
            var p = new AscentPiece
            {
                Kind = kind,
                X = center.x + r * Mathf.Cos(a), Z = center.z + r * Mathf.Sin(a),
                Radius = radius, Top = top, SpawnMs = nowMs
            };
            // Yaw comes from UnityEngine.Random, so other players cannot rebuild the layout
            // themselves; it has to travel in the serialized blob.
            p.Yaw = UnityEngine.Random.value * 360f;
            // Variant is always 0..2; Abs keeps the sum non-negative. Example: x = 1.23, z = −4.56
            // gives (12·31 + 46·17) % 3 = 1154 % 3 = 2.
            p.Variant = Variant(p.X, p.Z);
            return p;
        }

        /// <summary>
        /// Conflicts of a tile with the tiles already placed: each one closer than the two radii + 0.5 m,
        /// and, when thetaL is given, a position inside the ledge arc band (half arc + 0.15 rad) near the
        /// ledge's inner edge.
        /// </summary>
        private static int Conflicts(AscentPiece t, List<AscentPiece> others, Vector3 center,
            AscentCfg c, float thetaL)
        {
            int bad = 0;
            foreach (var o in others)
            {
                float d = new Vector2(o.X - t.X, o.Z - t.Z).magnitude;
                // Every overlapping earlier tile adds one, so one crowded tile can cost several.
                if (d < o.Radius + t.Radius + 0.5f) bad++;
            }
            if (!float.IsNaN(thetaL))
            {
                float ox = t.X - center.x, oz = t.Z - center.z;
                float rr = Mathf.Sqrt(ox * ox + oz * oz);
                float a = Mathf.Atan2(oz, ox) * Mathf.Rad2Deg;
                // At the defaults the band starts at 30 − 1.4 − 1 = 27.6 m and spans ±(50° + 0.15
                // rad), about ±58.6° around thetaL.
                if (rr >= c.LedgeInner - t.Radius - 1.0f
                    && Mathf.Abs(Mathf.DeltaAngle(a, thetaL * Mathf.Rad2Deg)) * Mathf.Deg2Rad
                       <= c.LedgeArc * 0.5f * Mathf.Deg2Rad + 0.15f)
                    bad++;
            }
            return bad;
        }

        /// <summary>
        /// Rocks by search: <c>rockCount + rockPerPlayer·N</c> capped at <c>rockMax</c>; radius, top and yaw
        /// random, position uniform over the annulus between the platform and the floor edge. A candidate
        /// is rejected inside the ledge arc band, too close to other pieces or rocks, or on top of a player;
        /// a rock that fails <c>rockTries</c> times counts as skipped.
        /// </summary>
        internal static List<AscentPiece> Rocks(AscentCfg c, Vector3 center, float floorR, int playerCount,
            IList<Vector3> playerPositions, IList<AscentPiece> existing, long nowMs, float ledgeAngleRad,
            out int skipped)
        {
            var rocks = new List<AscentPiece>();
            skipped = 0;
            // A player count of 0 is treated as 1. At the defaults: 20 + 2·1 = 22, and 5 or more
            // players hit the cap of 30.
            int total = Mathf.Min(c.RockMax, c.RockCount + c.RockPerPlayer * Mathf.Max(1, playerCount));
            float halfArc = c.LedgeArc * 0.5f * Mathf.Deg2Rad;
            for (int rk = 0; rk < total; rk++)
            {
                float rr = UnityEngine.Random.Range(c.RockRMin, c.RockRMax);
                // With rr = 1.5 and the default platform, rMin = 24; rMax shrinks with the floor
                // radius.
                float rMin = c.BossR + rr + 1.5f, rMax = floorR - rr - 1.0f;
                // When the annulus is empty the rock is skipped without any tries.
                if (rMax <= rMin) { skipped++; continue; }
                bool placed = false;
                for (int t = 0; t < c.RockTries && !placed; t++)
                {
                    // Drawing r² uniformly and taking the root spreads rocks evenly by area
                    // instead of crowding them towards the platform.
                    float rad = Mathf.Sqrt(UnityEngine.Random.Range(rMin * rMin, rMax * rMax));
                    float a = UnityEngine.Random.value * Mathf.PI * 2f;
                    float x = center.x + rad * Mathf.Cos(a), z = center.z + rad * Mathf.Sin(a);
                    // This is the same ledge band as Conflicts, with the rock's radius in place of
                    // the tile's.
                    if (rad >= c.LedgeInner - rr - 1.0f
                        && Mathf.Abs(Mathf.DeltaAngle(a * Mathf.Rad2Deg, ledgeAngleRad * Mathf.Rad2Deg)) * Mathf.Deg2Rad
                           <= halfArc + 0.15f) continue;   // inside the ledge arc band
                    if (Blocked(x, z, rr, existing, c, false))
                        continue;
                    // rocks holds only rocks, so the rocksOnly flag just avoids the non-rock
                    // branch.
                    if (Blocked(x, z, rr, rocks, c, true))    // pairwise proximity among rocks
                        continue;
                    if (playerPositions != null)
                    {
                        bool nearPlayer = false;
                        foreach (var pp in playerPositions)
                            if (new Vector2(pp.x - x, pp.z - z).magnitude < rr + 1.5f) { nearPlayer = true; break; }
                        if (nearPlayer) continue;             // never on top of a player
                    }
                    rocks.Add(new AscentPiece
                    {
                        Kind = 2, X = x, Z = z, Radius = rr,
                        Top = UnityEngine.Random.Range(c.RockTopMin, c.RockTopMax),
                        Yaw = UnityEngine.Random.value * 360f, Variant = Variant(x, z), SpawnMs = nowMs
                    });
                    placed = true;
                }
                if (!placed) skipped++;
            }
            return rocks;
        }

        /// <summary>Removed pieces and the ledge never block; rocks block within radii + 1.2 m, other
        /// pieces within radii + 1 m unless only rocks are checked.</summary>
        private static bool Blocked(float x, float z, float rr, IList<AscentPiece> others, AscentCfg c, bool rocksOnly)
        {
            foreach (var o in others)
            {
                // The ledge is centred on the arena with radius floorR − 1, so its distance test
                // would reject every rock; it has to be skipped.
                if (o.Removed || o.Kind == KindLedge) continue;
                float d = new Vector2(o.X - x, o.Z - z).magnitude;
                if (o.Kind == 2)
                {
                    if (d < o.Radius + rr + 1.2f) return true;
                }
                else if (!rocksOnly && d < o.Radius + rr + 1.0f) return true;
            }
            return false;
        }

        // ----------------------------------------------------- spiral math --
        // θ(t) = sweep·t, r(t) = rFrom + (rTo − rFrom)·t; polyline arc length by chord sums.
        private static float SpiralLength(float rFrom, float rTo, float sweep)
        {
            // The spiral starts at angle 0 and radius rFrom. It is measured with 240 chords, which
            // slightly undercounts the true curve.
            float len = 0f, px = rFrom, pz = 0f;   // t = 0 start
            for (int i = 1; i <= SpiralSteps; i++)
            {
                float t = i / (float)SpiralSteps;
                float r = Mathf.Lerp(rFrom, rTo, t), th = sweep * t;
                float x = r * Mathf.Cos(th), z = r * Mathf.Sin(th);
                len += Mathf.Sqrt((x - px) * (x - px) + (z - pz) * (z - pz));
                px = x; pz = z;
            }
            return len;
        }

        /// <summary>Sweep whose spiral from rFrom to rTo has the required arc length (bisection over 0..4π);
        /// 0 when the straight radial span is already long enough.</summary>
        private static float SweepFor(float length, float rFrom, float rTo)
        {
            // Sweep 0 gives the straight radial length |rTo − rFrom|.
            if (SpiralLength(rFrom, rTo, 0f) >= length) return 0f;   // degenerate radial span
            // The sweep is capped at two turns, so a length beyond what 4π gives comes back as
            // about 4π.
            float lo = 0f, hi = TwoPi * 2f;
            // Thirty halvings of 4π leave an error of about 1.2e-8 rad.
            for (int i = 0; i < 30; i++)
            {
                float mid = (lo + hi) * 0.5f;
                if (SpiralLength(rFrom, rTo, mid) < length) lo = mid; else hi = mid;
            }
            return (lo + hi) * 0.5f;
        }

        /// <summary>t fractions of the polyline where the cumulative arc length is k·L/(n+1), k = 1..n.</summary>
        private static float[] SpiralFractions(float rFrom, float rTo, float sweep, int n)
        {
            var cum = new float[SpiralSteps + 1];   // cum[k]: arc length over t in [0, k/240]
            float px = rFrom, pz = 0f;
            for (int i = 1; i <= SpiralSteps; i++)
            {
                float t = i / (float)SpiralSteps;
                float r = Mathf.Lerp(rFrom, rTo, t), th = sweep * t;
                float x = r * Mathf.Cos(th), z = r * Mathf.Sin(th);
                cum[i] = cum[i - 1] + Mathf.Sqrt((x - px) * (x - px) + (z - pz) * (z - pz));
                px = x; pz = z;
            }
            float[] us = new float[n];
            int k = 1;
            for (int j = 1; j <= n; j++)
            {
                float target = cum[SpiralSteps] * j / (n + 1);
                while (k < SpiralSteps && cum[k] < target) k++;
                float seg = cum[k] - cum[k - 1];
                // This interpolates inside segment k. A zero-length segment, as when the radii
                // match and the sweep is 0, is guarded against division by zero.
                us[j - 1] = (k - 1 + (seg > 1e-6f ? (target - cum[k - 1]) / seg : 0f)) / SpiralSteps;
            }
            return us;
        }

        private static int Variant(float x, float z) =>
            (Mathf.Abs(Mathf.RoundToInt(x * 10f)) * 31 + Mathf.Abs(Mathf.RoundToInt(z * 10f)) * 17) % 3;

        /// <summary>Census: consecutive same-kind pieces must sit between <c>stepGapMin</c> and
        /// <c>stepGapMax</c> apart (edge distance) and never more than maxRise apart in height.</summary>
        private static int CountViolations(List<AscentPiece> tiles, AscentCfg c)
        {
            int bad = 0;
            for (int i = 1; i < tiles.Count; i++)
            {
                var a = tiles[i - 1]; var b = tiles[i];
                // Only neighbouring pieces of the same kind are compared. The tolerances of 0.05 m
                // and 0.001 m absorb rounding.
                if (a.Kind != b.Kind) continue;
                float gap = new Vector2(a.X - b.X, a.Z - b.Z).magnitude - a.Radius - b.Radius;
                if (gap < c.StepGapMin - 0.05f || gap > c.StepGapMax + 0.05f
                    || Mathf.Abs(b.Top - a.Top) > c.MaxRise + 0.001f) bad++;
            }
            return bad;
        }

        // ------------------------------------------------------ wire blob --
        // centimetre-exact for X/Z/Radius/Top, whole degrees for Yaw.

        internal static string Serialize(IList<AscentPiece> pieces)
        {
            var sb = new StringBuilder();
            foreach (var p in pieces)
            {
                // Removed pieces are left out, so indices after deserializing can differ from the
                // source list.
                if (p.Removed) continue;
                if (sb.Length > 0) sb.Append(';');
                // The field order is kind:x:z:radius:top:yaw:variant:spawnMs, and Deserialize
                // reads it by position. Example: a tile at 23.456 is sent as 2346 and comes back
                // as 23.46.
                sb.Append(p.Kind).Append(':').Append(Cm(p.X)).Append(':').Append(Cm(p.Z)).Append(':')
                  .Append(Cm(p.Radius)).Append(':').Append(Cm(p.Top)).Append(':')
                  .Append(Mathf.RoundToInt(p.Yaw)).Append(':').Append(p.Variant).Append(':')
                  .Append(p.SpawnMs.ToString(CultureInfo.InvariantCulture));
            }
            return sb.ToString();
        }

        /// <summary>Inverse of <see cref="Serialize"/>; malformed entries are skipped.</summary>
        internal static List<AscentPiece> Deserialize(string text)
        {
            var list = new List<AscentPiece>();
            if (string.IsNullOrEmpty(text)) return list;
            foreach (var tok in text.Split(';'))
            {
                var f = tok.Split(':');
                // Entries with fewer than 8 fields are dropped; extra fields are ignored.
                if (f.Length < 8) continue;
                try
                {
                    list.Add(new AscentPiece
                    {
                        Kind = int.Parse(f[0], CultureInfo.InvariantCulture),
                        X = int.Parse(f[1], CultureInfo.InvariantCulture) / 100f,
                        Z = int.Parse(f[2], CultureInfo.InvariantCulture) / 100f,
                        Radius = int.Parse(f[3], CultureInfo.InvariantCulture) / 100f,
                        Top = int.Parse(f[4], CultureInfo.InvariantCulture) / 100f,
                        Yaw = int.Parse(f[5], CultureInfo.InvariantCulture),
                        Variant = int.Parse(f[6], CultureInfo.InvariantCulture),
                        SpawnMs = long.Parse(f[7], CultureInfo.InvariantCulture)
                    });
                }
                catch (FormatException) { }
            }
            return list;
        }

        /// <summary>
        /// Rounds to whole centimetres: 1.4 becomes 140.
        /// </summary>
        private static int Cm(float v) => Mathf.RoundToInt(v * 100f);

        // ID (int): kind·10^8 + clamp(r·100,0..9999)·10^4 + clamp(t·100,0..9999).
        // F (float): yaw in [0,360) + 1000·variant.
        internal static int EncodeId(AscentPiece p) => p.Kind * 100000000
            + Mathf.Clamp(Cm(p.Radius), 0, 9999) * 10000 + Mathf.Clamp(Cm(p.Top), 0, 9999);

        /// <summary>
        /// Yaw is kept in [0,360) by Repeat (−90 becomes 270), which is below 1000, so the variant
        /// remains separable as floor(F/1000).
        /// </summary>
        internal static float EncodeF(AscentPiece p) => Mathf.Repeat(p.Yaw, 360f) + 1000f * p.Variant;

        /// <summary>
        /// Kind sits in the top digits. Example: kind 0, radius 1.4, top 0.6 encodes as 1400060 and
        /// decodes back to 0, 1.4, 0.6. Values above 99.99 m come back as 99.99.
        /// </summary>
        internal static void DecodeId(int id, out int kind, out float radius, out float top)
        {
            kind = id / 100000000;
            int rest = id % 100000000;
            radius = (rest / 10000) / 100f;
            top = (rest % 10000) / 100f;
        }
    }
}
