/*
 * Places timed hazards on a polar fan maze and checks any hazard list against the same rules.
 * Place seeds one Random and runs PlaceQuadrant for each active quadrant. PlaceQuadrant uses Info
 * for the answer path and its side branches. It builds candidates that pass DimensionError, then
 * picks chains and then spaced singles. Phased gives phases, and trailing gates are dropped until
 * BadChainEnd and BudgetError pass; branch hazards are added last. Check rebuilds the same
 * quadrant data and counts every broken rule. Cells, Pose and InShape give a hazard's cells and
 * exact shape, which Hits and ShouldRender use.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Rift.Config;

namespace Rift.Boss.Skills
{
    /// <summary>T2: identical semantics to AshMazeTraps, but the path is a
    /// polar walk and cells are annuli.  Every length below is along the
    /// wall or along a walk, in meters: on a fan an along-wall extent is an
    /// arc length and a radial run is a radius difference.</summary>
    internal static class AshFanTraps
    {
        /// <summary>
        /// Encode and Decode each swap exactly two leading characters, so this header must stay two
        /// characters long; Decode also wants a "|" right after it.
        /// </summary>
        internal const string Version = "T2";

        // Centre-axis half extents of the active shape, metres.
        private const float SpikeHalf = 1.18f;
        /// <summary>
        /// Half width of F across its forward axis (u), used by InShape and by HazardSize as the
        /// width that must fit the passage.
        /// </summary>
        private const float FlameHalf = 1.20f;
        /// <summary>
        /// F's shape is not centred on its pose: it runs forward from FlameZ0 to FlameZ1 along v.
        /// DimensionError also requires a straight run of at least FlameZ1 metres.
        /// </summary>
        private const float FlameZ0 = 0.3f, FlameZ1 = 6.3f;
        /// <summary>
        /// D is a rectangle: DoorHalfX bounds u and feeds HazardSize; DoorHalfZ bounds v and feeds
        /// HazardLen, the length along the walk.
        /// </summary>
        private const float DoorHalfX = 1.25f, DoorHalfZ = 1.6f;
        /// <summary>
        /// Disc radii for L and P in InShape; doubled, they are both the width and the length used
        /// by the pacing model.
        /// </summary>
        private const float BoltRadius = 1.35f;
        private const float PillarRadius = 1.30f;

        // Quantum of a moving trap's phase, cs.
        private const int PhaseUnitCs = 50;
        /// <summary>
        /// Slack that RenderRadiusOk adds on top of MaxTrapExtent.
        /// </summary>
        internal const float RenderMargin = 10f;
        /// <summary>
        /// Added before and after a hazard's length in Geom, so each crossing window starts a metre
        /// early and ends a metre late.
        /// </summary>
        private const float BodyMargin = 1.0f;

        // ----- Footprint ---------------------------------------------------

        /// <summary>The cells a trap's geometry spans.  F returns its two
        /// cells, the nozzle cell first; D its two sides, tangential; every
        /// other kind its single cell.</summary>
        internal static int[] Cells(AshFanMaze.Layout l, AshMazeTraps.Trap t)
        {
            // Key of the trap's own cell; for F this is the nozzle cell and is always listed
            // first.
            int home = l.Key(t.Row, t.Sector);
            // Sector count of this ring, used to wrap sector indices around the full circle.
            int perShell = l.SectorsAt(t.Row);
            if (t.Kind == AshMazeTraps.KindF)
            {
                // F Dir 0 and 1 fire along the arc (toward higher and lower sector); Dir 2 and 3
                // fire across rings (outward and inward).
                if (t.Dir < 2)
                {
                    // Wraps the neighbour sector: Sector 0 with Dir 1 on an 8-sector ring gives (0
                    // - 1 + 8) % 8 = 7.
                    int nxt = (t.Sector + (t.Dir == 0 ? 1 : -1) + perShell) % perShell;
                    return new[] { home, l.Key(t.Row, nxt) };
                }
                int other = t.Row + (t.Dir == 2 ? 1 : -1);
                // A radial F whose second ring falls outside 1..Rings gets -1 as its second cell;
                // DimensionError rejects that as outside the rings.
                return new[] { home, (other < 1 || other > l.Rings) ? -1 : l.Key(other, t.Sector) };
            }
            if (t.Kind == AshMazeTraps.KindD)
                return new[] { home, l.Key(t.Row, (t.Sector + 1) % perShell) };
            return new[] { home };
        }

        /// <summary>The trap's centre and forward direction in metres, walk
        /// frame.  Tangential frames face along the arc, radial frames along
        /// the radius.</summary>
        internal static void Pose(AshFanMaze.Layout l, AshMazeTraps.Cfg cfg, AshMazeTraps.Trap t,
                                   out float ox, out float oz, out float fx, out float fz)
        {
            // Radius of the ring's middle line; tangential poses and disc centres sit on it.
            float rm = (l.RowInner(t.Row) + l.RingWidth * 0.5f);
            // Half the wall thickness, used to step a centre off a wall face.
            float h = cfg.WallThickness * 0.5f;
            float stepDeg = l.SectorDeg(t.Row);
            // Default pose: centre of the cell at mid-radius, facing outward along the radius.
            float a = (l.BaseYaw + (t.Sector + 0.5f) * stepDeg) * Mathf.Deg2Rad;
            float r = rm;
            float sp = 0f;
            bool tangent = false;
            if (t.Kind == AshMazeTraps.KindD)
            {
                // D stands on the boundary between Sector and Sector + 1 and faces toward
                // increasing angle.
                a = (l.BaseYaw + (t.Sector + 1) * stepDeg) * Mathf.Deg2Rad;
                tangent = true; sp = 1f;
            }
            else if (t.Kind == AshMazeTraps.KindF)
            {
                if (t.Dir < 2)
                {
                    // Tangential F puts its nozzle on the cell's own boundary on the side it fires
                    // away from: the lower boundary for Dir 0 and the upper one for Dir 1.
                    a = (l.BaseYaw + (t.Dir == 0 ? t.Sector : t.Sector + 1) * stepDeg) * Mathf.Deg2Rad;
                    tangent = true; sp = (t.Dir == 0) ? 1f : -1f;
                }
                else
                {
                    // Radial F sits half a wall inside the inner wall when firing outward (Dir 2),
                    // or inside the outer wall when firing inward (Dir 3).
                    r = (t.Dir == 2) ? (l.RowInner(t.Row) + h) : (l.RowOuter(t.Row) - h);
                    sp = (t.Dir == 2) ? 1f : -1f;
                }
            }
            float c = Mathf.Cos(a), s = Mathf.Sin(a);
            if (tangent)
            {
                // Forward is sp times the unit tangent (-sin, cos). F's centre is moved h along
                // forward so its shape starts at the wall face, while D stays centred on its
                // boundary line.
                float q = (t.Kind == AshMazeTraps.KindF) ? 1f : 0f;   // centre stands on its wall
                ox = rm * c - sp * h * s * q;
                oz = rm * s + sp * h * c * q;
                fx = -sp * s; fz = sp * c;
            }
            else
            {
                ox = r * c; oz = r * s;
                // S, L and P keep sp = 0, so sg = 1 faces them outward. Radial F with Dir 3 gets
                // sg = -1 and faces inward.
                float sg = sp == 0f ? 1f : sp;
                fx = sg * c; fz = sg * s;
            }
        }

        /// <summary>Exact hit test.  S, F and D read their own u/v extents;
        /// L and P are discs.</summary>
        internal static bool InShape(AshFanMaze.Layout l, AshMazeTraps.Cfg cfg, AshMazeTraps.Trap t, float dx, float dz)
        {
            float ox, oz, fx, fz;
            Pose(l, cfg, t, out ox, out oz, out fx, out fz);
            // u is the point's offset across the forward axis and v its offset along it, both
            // measured from the pose centre. These two lines only rotate the point into the trap's
            // frame.
            float u = (dx - ox) * fz - (dz - oz) * fx;
            float v = (dx - ox) * fx + (dz - oz) * fz;
            switch (t.Kind)
            {
                case AshMazeTraps.KindS: return Mathf.Abs(u) <= SpikeHalf && Mathf.Abs(v) <= SpikeHalf;
                case AshMazeTraps.KindF: return Mathf.Abs(u) <= FlameHalf && v >= FlameZ0 && v <= FlameZ1;
                case AshMazeTraps.KindD: return Mathf.Abs(u) <= DoorHalfX && Mathf.Abs(v) <= DoorHalfZ;
                case AshMazeTraps.KindL: return u * u + v * v <= BoltRadius * BoltRadius;
                case AshMazeTraps.KindP: return u * u + v * v <= PillarRadius * PillarRadius;
            }
            // An unrecognised kind never hits.
            return false;
        }

        /// <summary>Contact of a point at (dx, dz) with the trap, on a
        /// footprint cell.</summary>
        internal static bool Hits(AshFanMaze.Layout l, AshMazeTraps.Cfg cfg, AshMazeTraps.Trap t, float dx, float dz)
        {
            int ri, si;
            // A point outside every maze cell cannot touch any trap.
            if (!AshFanMaze.CellAt(l, dx, dz, out ri, out si)) return false;
            int k = l.Key(ri, si);
            int[] cs = Cells(l, t);
            // The shape only counts inside the trap's own cells, so any part of it that reaches
            // past a wall into another cell hits nothing there.
            foreach (int c in cs) if (c == k) return InShape(l, cfg, t, dx, dz);
            return false;
        }

        /// <summary>Largest extent any hazard can reach, metres, taken over
        /// every ring.</summary>
        internal static float MaxTrapExtent(AshFanMaze.Layout l)
        {
            // Diagonal of a block two cells long and one ring wide, largest over all rings. For
            // example, arc 3 m and ring 4 m give sqrt(36 + 16) ≈ 7.21 m.
            float w = 0f;
            for (int r = 1; r <= l.Rings; r++)
                w = Mathf.Max(w, Mathf.Sqrt(4f * CellArc(l, r) * CellArc(l, r) + l.RingWidth * l.RingWidth));
            return w;
        }

        /// <summary>
        /// A render radius passes only if it covers the largest hazard extent plus RenderMargin.
        /// </summary>
        internal static bool RenderRadiusOk(AshFanMaze.Layout l, Cfg cfg) =>
            cfg.RenderRadius >= MaxTrapExtent(l) + RenderMargin;

        /// <summary>
        /// Compares squared distances from the player to the pose centre, so no square root is
        /// needed.
        /// </summary>
        internal static bool ShouldRender(AshFanMaze.Layout l, Cfg cfg, AshMazeTraps.Trap t, float px, float pz)
        {
            float ox, oz, fx, fz;
            Pose(l, cfg.Base, t, out ox, out oz, out fx, out fz);
            return (ox - px) * (ox - px) + (oz - pz) * (oz - pz) <= cfg.RenderRadius * cfg.RenderRadius;
        }

        // ----- Budget geometry ---------------------------------------------

        private static float CellArc(AshFanMaze.Layout l, int row) =>
            (l.RowInner(row) + l.RingWidth * 0.5f) * l.SectorDeg(row) * Mathf.Deg2Rad;

        /// <summary>
        /// Clear arc width of one cell after one wall thickness. CellArc is the sector angle in
        /// radians times the mid radius: 20° at 10 m gives about 3.49 m.
        /// </summary>
        private static float ArcWidth(AshFanMaze.Layout l, AshMazeTraps.Cfg cfg, int row) =>
            CellArc(l, row) - cfg.WallThickness;

        // ----- Pacing model -----

        private static float HazardSize(char kind)
        {
            // Width across the passage that a kind needs; DimensionError adds 0.2 m to it.
            switch (kind)
            {
                case AshMazeTraps.KindS: return SpikeHalf * 2f;
                case AshMazeTraps.KindD: return DoorHalfX * 2f;
                case AshMazeTraps.KindL: return BoltRadius * 2f;
                case AshMazeTraps.KindF: return FlameHalf * 2f;
                default: return PillarRadius * 2f;
            }
        }

        // Minimum passage height per kind, metres.
        private static float NeedClear(char kind) { switch (kind) { case AshMazeTraps.KindP: return 3.3f; case AshMazeTraps.KindL: return 3.6f; case AshMazeTraps.KindD: return 3.7f; } return 0f; }

        // Extent along the walk, at body level, m.
        private static float HazardLen(char k)
        {
            // F's 6 m equals FlameZ1 - FlameZ0. The others are their full v extent or their
            // diameter. NeedClear above returns 0 for S and F, so those kinds have no height
            // limit.
            return k == AshMazeTraps.KindS ? 2.0f * SpikeHalf :
                   k == AshMazeTraps.KindF ? 6f :
                   k == AshMazeTraps.KindD ? 2f * DoorHalfZ :
                   2f * (k == AshMazeTraps.KindL ? BoltRadius : PillarRadius);
        }

        /// <summary>
        /// Falls back to 5 m/s when DesignSpeed is not positive. BudgetError reads DesignSpeed
        /// directly and skips its arrival check in that case.
        /// </summary>
        private static float Speed(Cfg fc) =>
            (fc.Base.DesignSpeed > 0f) ? fc.Base.DesignSpeed : 5.0f;

        /// <summary>Start a of a gate along the walk, metres including
        /// BodyMargin, and the seconds needed to cross it.</summary>
        private static void Geom(float[] cum, PGate g, float v, out float a, out float dur)
        {
            // Half the hazard length plus BodyMargin on each side. For S, 1.18 + 1 = 2.18 m.
            float need = HazardLen(g.T.Kind) * 0.5f + BodyMargin;
            // The gate's centre is the mean of the walk distances of its first and last cells. S
            // at cum 12 starts at 12 - 2.18 = 9.82 m and lasts 4.36 / 5 ≈ 0.87 s at 5 m/s.
            a = (cum[g.Lo] + cum[g.Hi]) * 0.5f - need;
            dur = 2f * need / v;
        }

        /// <summary>Every sample, 50 ms, over the whole crossing window.
        /// Any hit fails.</summary>
        private static bool CoolFor(AshMazeTraps.TrapSet set, AshMazeTraps.Trap t, float from, float dur)
        {
            // Samples every 50 ms from the start to the end inclusive. The 0.0001 tolerance keeps
            // the final sample despite float drift in s, and times go to StateAt in milliseconds.
            for (float s = 0f; s <= dur + 0.0001f; s += 0.05f)
            {
                float pr;
                if (AshMazeTraps.StateAt(set, t, (long)((from + s) * 1000f), out pr) != AshMazeTraps.Hit.None) return false;
            }
            return true;
        }

        /// <summary>
        /// Longest period among S, F, D and L; the simulations in WorstWait and ChainPassable sweep
        /// start times over multiples of it.
        /// </summary>
        private static float MaxPeriod(Cfg fc)
        {
            float m = 0f;
            foreach (char k in "SFDL") m = Mathf.Max(m, fc.Base.PeriodOf(k));
            return m;
        }

        /// <summary>
        /// Wraps the gates' traps in one TrapSet so StateAt sees the same phases that Phased gave
        /// them.
        /// </summary>
        private static AshMazeTraps.TrapSet SetOf(Cfg fc, IList<PGate> gates)
        {
            var ts = new List<AshMazeTraps.Trap>();
            foreach (PGate g in gates) ts.Add(g.T);
            return AshMazeTraps.MakeSet(fc.Base, ts, 0);
        }

        /// <summary>Worst dead time a run accumulates passing every gate,
        /// taken over the whole cycle: arrival at every later gate carries
        /// the dead time already waited out.</summary>
        internal static float WorstWait(Cfg fc, float[] cum, IList<PGate> gates)
        {
            // Starts every 0.25 s over two periods, beginning one period in. For each start it
            // walks the gates in list order, so callers must pass them sorted by walk index.
            if (gates.Count == 0) return 0f;
            AshMazeTraps.TrapSet set = SetOf(fc, gates);
            float v = Speed(fc), per = MaxPeriod(fc), worst = 0f;
            for (float start = per; start < 3f * per; start += 0.25f)
            {
                float wait = 0f;
                foreach (PGate g in gates)
                {
                    float a, dur;
                    Geom(cum, g, v, out a, out dur);
                    float w = 0f;
                    // Arrival at each gate is pushed back by all dead time waited so far. The
                    // extra wait grows in 50 ms steps until the full crossing window is clear.
                    while (!CoolFor(set, g.T, start + a / v + wait + w, dur))
                    {
                        w += 0.05f;
                        // Gives up at 60 s and returns 60, which BudgetError then compares against
                        // PathDelayMax.
                        if (w > 60f) return 60f;
                    }
                    wait += w;
                }
                worst = Mathf.Max(worst, wait);
            }
            return worst;
        }

        /// <summary>A chain is passable when some start time exists at which
        /// every gate is open at its arrival for a run at design speed
        /// without waiting.</summary>
        internal static bool ChainPassable(Cfg fc, float[] cum, IList<PGate> chain)
        {
            // Only relative timing matters, so each gate's window is offset from the first gate by
            // distance over speed, and no waiting is allowed.
            if (chain.Count == 0) return true;
            AshMazeTraps.TrapSet set = SetOf(fc, chain);
            float v = Speed(fc), per = MaxPeriod(fc);
            float a0, dur0;
            Geom(cum, chain[0], v, out a0, out dur0);
            // Tries start times every 50 ms over one full period of the longest kind; the first
            // start that clears every gate proves the chain passable.
            for (float s0 = per; s0 < 2f * per; s0 += 0.05f)
            {
                bool ok = true;
                foreach (PGate g in chain)
                {
                    float a, dur;
                    Geom(cum, g, v, out a, out dur);
                    if (!CoolFor(set, g.T, s0 + (a - a0) / v, dur)) { ok = false; break; }
                }
                if (ok) return true;
            }
            return false;
        }

        /// <summary>First failure of the full budget, or null.
        /// pathMeters is the walk's own path length.</summary>
        internal static string BudgetError(Cfg cfg, AshFanMaze.Layout l, float pathMeters, float[] cum, IList<PGate> gates)
        {
            // Checks the dead-time limit first, so only that error is reported when both limits
            // fail.
            float wait = WorstWait(cfg, cum, gates);
            if (wait > cfg.Base.PathDelayMax + 1e-4f) return string.Format("worst wait {0:0.00}s > {1}s", wait, cfg.Base.PathDelayMax);
            float v = cfg.Base.DesignSpeed;
            if (v > 0f)
            {
                // Travel time over the path plus the hall is scaled by ExploreFactor, then the
                // worst wait is added. Path 80 m, hall 20 m, 5 m/s and factor 1.3 give 26 s; with
                // a 4 s wait that is 30 s.
                float arrive = (pathMeters + AshFanMazeGen.HallMeters(l)) / v * cfg.ExploreFactor + wait;
                if (arrive > cfg.DeadlineSeconds + 1e-4f)
                    return string.Format("arrival {0:0.00}s > {1}s", arrive, cfg.DeadlineSeconds);
            }
            return null;
        }

        // ----- Reachability ------------------------------------------------

        private static bool Solid(AshFanMaze.Layout l, int row, int sec, int dSec, int dRow)
        {
            // The mappings below show that the SplitRow ring has two sectors for each one in the
            // ring inside it: outward goes to 2*sec and 2*sec+1, inward goes to sec/2.
            bool core = row == l.SplitRow;
            // Inward from ring 1 there is no cell to test, so only the wall bit decides.
            if (dRow < 0 && row <= 1) return AshFanMaze.HasWall(l, row, sec, 0, -1, 0);
            if (dRow > 0 && row < l.Rings && row + 1 == l.SplitRow)
                // Radial across the core boundary: no single bit covers two
                // cells, so open is the OR of two bits and solid the AND.
                return (AshFanMaze.HasWall(l, row, sec, 0, 1, 0) || !AshFanMaze.Open(l, row + 1, 2 * sec))
                    && (AshFanMaze.HasWall(l, row, sec, 0, 1, 1) || !AshFanMaze.Open(l, row + 1, 2 * sec + 1));
            // Otherwise the step is blocked by the wall bit in that direction or by a closed
            // neighbour cell.
            int nr = row + dRow;
            int ns = (dRow < 0 && core) ? sec / 2 : sec + dSec;
            return AshFanMaze.HasWall(l, row, sec, dSec, dRow, 0) || !AshFanMaze.Open(l, nr, ns);
        }

        /// <summary>
        /// True when b is among the cells AshFanMaze.Linked reports as open neighbours of a.
        /// </summary>
        private static bool IsLinked(AshFanMaze.Layout l, int a, int b)
        {
            var ll = new List<int>(5); AshFanMaze.Linked(l, a, ll);
            return ll.Contains(b);
        }

        // ----- Placement candidates ----------------------------------------

        private sealed class Cand
        {
            /// <summary>
            /// Kind is repeated from T so candidates can be filtered by kind cheaply.
            /// </summary>
            internal char Kind;
            internal int I, Span;   // first walk index, walk indices occupied (1 or 2)
            internal AshMazeTraps.Trap T;
        }
        /// <summary>
        /// Per-quadrant path data built by Info and shared by PlaceQuadrant and Check; only Tree
        /// and St are filled when the maze is not a tree.
        /// </summary>
        private sealed class QInfo
        {
            internal AshFanMaze.QuadStats St;
            internal bool Tree;                 // the answer path is the ONLY route
            internal int[] Keys;                // path cell keys in walk order
            internal float Ex, Ez, Gx, Gz;      // entrance point, door point
            internal float[] Cum;               // cumulative metres from the start
            internal readonly Dictionary<int, int> OnPath = new Dictionary<int, int>();
            /// <summary>
            /// Depth counts steps from the path: a branch cell next to the path has depth 1. Root
            /// maps each branch cell to that first cell, and BranchCells lists each branch under
            /// its root.
            /// </summary>
            internal readonly Dictionary<int, int> Depth = new Dictionary<int, int>();
            internal readonly Dictionary<int, int> Root = new Dictionary<int, int>();
            internal readonly List<int> Roots = new List<int>();
            internal readonly Dictionary<int, List<int>> BranchCells = new Dictionary<int, List<int>>();
        }
        /// <summary>
        /// Number of open neighbours; 3 or more marks a junction, which path traps must avoid.
        /// </summary>
        private static int Degree(AshFanMaze.Layout l, int key)
        {
            var ll = new List<int>(5); AshFanMaze.Linked(l, key, ll);
            return ll.Count;
        }
        /// <summary>
        /// True when the cell centre lies strictly within EndClearMeters of the entrance point or
        /// the door point.
        /// </summary>
        private static bool NearEnds(QInfo qi, AshFanMaze.Layout l, AshMazeTraps.Cfg cfg, int key)
        {
            int ri, si; l.FromKey(key, out ri, out si);
            float cx, cz; AshFanMaze.CellCenter(l, ri, si, out cx, out cz);
            float d2 = cfg.EndClearMeters * cfg.EndClearMeters;
            return (cx - qi.Ex) * (cx - qi.Ex) + (cz - qi.Ez) * (cz - qi.Ez) < d2
                || (cx - qi.Gx) * (cx - qi.Gx) + (cz - qi.Gz) * (cz - qi.Gz) < d2;
        }

        // ----- The random placer -------------------------------------------

        /// <param name="activeMask">The quadrants this floor actually renders;
        /// each gets its own maze, cell numbering and path, so candidates,
        /// chains and branch traps stay inside one.</param>
        internal static List<AshMazeTraps.Trap> Place(AshFanMaze.Layout l, Cfg cfg, int seed, int activeMask)
        {
            // A disabled config or a null layout yields no traps.
            var out_ = new List<AshMazeTraps.Trap>();
            if (l == null || !cfg.Base.Enabled) return out_;
            // One Random serves all quadrants in order 0 to 3, so the result depends on both seed
            // and activeMask.
            var rng = new System.Random(seed);
            for (int q = 0; q < 4; q++)
                if ((activeMask & (1 << q)) != 0) PlaceQuadrant(l, cfg, rng, q, out_);
            return out_;
        }

        /// <summary>
        /// Runs these phases in order: candidates, chains, singles, phasing with pruning, then
        /// branch traps. Path traps are appended before branch traps.
        /// </summary>
        private static void PlaceQuadrant(AshFanMaze.Layout l, Cfg fc, System.Random rng, int q, List<AshMazeTraps.Trap> into)
        {
            AshMazeTraps.Cfg cfg = fc.Base;
            QInfo qi = Info(l, q);
            if (!qi.Tree) return;                   // a looped maze has no answer route to guard
            int n = qi.Keys.Length;
            // Number of phase slots, at least 1 even when PeriodCs is under one unit.
            int U = Mathf.Max(1, cfg.PeriodCs / PhaseUnitCs);
            bool[] anchorOK = new bool[n];
            // Only cells at least EndClearCells from both ends can hold a path trap. They must
            // also be off junctions and outside the metre clearance; if the path is too short, no
            // cell qualifies.
            for (int i = cfg.EndClearCells; i <= n - 1 - cfg.EndClearCells; i++)
                anchorOK[i] = Degree(l, qi.Keys[i]) < 3 && !NearEnds(qi, l, cfg, qi.Keys[i]);

            var cands = new List<Cand>();
            foreach (char k in "SFDL")
            {
                // Kinds that are disabled or fail AshMazeTraps.GateError never get candidates.
                if (!cfg.Has(k) || AshMazeTraps.GateError(cfg, k) != null) continue;
                for (int i = 0; i < n; i++)
                {
                    if (!anchorOK[i]) continue;
                    int ri, si; l.FromKey(qi.Keys[i], out ri, out si);
                    // S and L take one cell; every other kind here needs the next walk cell to
                    // qualify as well.
                    if (k == AshMazeTraps.KindS || k == AshMazeTraps.KindL)
                    {
                        Add(l, fc, cands, k, i, 1, new AshMazeTraps.Trap(k, ri, si, 0, 0));
                        continue;
                    }
                    if (i + 1 >= n || !anchorOK[i + 1]) continue;
                    int rj, sj; l.FromKey(qi.Keys[i + 1], out rj, out sj);
                    if (k == AshMazeTraps.KindD)
                    {
                        // D needs both cells on one ring in neighbouring sectors, with the lower
                        // sector stored. A wrap from the last sector to 0 has a difference other
                        // than 1 and is skipped.
                        if (ri == rj && Math.Abs(si - sj) == 1)
                            Add(l, fc, cands, k, i, 2, new AshMazeTraps.Trap(k, ri, Math.Min(si, sj), 0, 0));
                    }
                    else if (ri == rj)
                        Add(l, fc, cands, k, i, 2, new AshMazeTraps.Trap(k, ri, si, sj > si ? 0 : 1, 0));
                    else if (si == sj)
                        Add(l, fc, cands, k, i, 2, new AshMazeTraps.Trap(k, ri, si, rj > ri ? 2 : 3, 0));
                }
            }

            // Path-trap cap. For example, 30 path cells with PathEvery 4 give 7; with PathMax 7
            // and MaxPerQuadrant 8, the cap is 7.
            int cap = Math.Min(Math.Min(cfg.PathMax, n / fc.PathEvery), cfg.MaxPerQuadrant);
            var chosen = new List<Cand>();
            for (int c = 0; c < fc.ChainCount; c++)
            {
                int left = cap - chosen.Count;
                // A chain needs at least two free slots.
                if (left < 2) break;
                var pair = BuildChain(cands, chosen, rng, fc, Math.Min(fc.ChainMax, left));
                if (pair == null) break;
                chosen.AddRange(pair);
            }
            var more = new List<Cand>();
            List<char> kinds = new List<char>();
            // Picks a kind uniformly among kinds that still have a spaced candidate, then a
            // candidate within that kind. Each kind is equally likely however many candidates it
            // has.
            while (chosen.Count < cap)
            {
                kinds.Clear();
                foreach (char k in "SFDL")
                    foreach (Cand c in cands)
                        if (c.Kind == k && SpacedOk(chosen, c, fc.SingleGap)) { kinds.Add(k); break; }
                if (kinds.Count == 0) break;
                char pick = kinds[rng.Next(kinds.Count)];
                more.Clear();
                foreach (Cand c in cands)
                    if (c.Kind == pick && SpacedOk(chosen, c, fc.SingleGap)) more.Add(c);
                chosen.Add(more[rng.Next(more.Count)]);
            }
            // Phased, BadChainEnd and WorstWait all read gates in walk order.
            chosen.Sort((a, b) => a.I.CompareTo(b.I));

            // One random shift applies to every path gate, so their relative phases from Phased
            // are kept.
            int shift0 = rng.Next(U) * PhaseUnitCs;
            List<PGate> gates = Phased(fc, qi, chosen, shift0);
            // Pruning first drops the last gate of any chain that cannot be walked through.
            // Otherwise, while the budget fails, it drops the gate furthest along the path. Phases
            // are rebuilt each time because they are measured from the first gate.
            while (chosen.Count > 0)
            {
                int isolated = BadChainEnd(fc, qi.Cum, gates);
                if (isolated >= 0) { chosen.RemoveAt(isolated); gates = Phased(fc, qi, chosen, shift0); continue; }
                string err = BudgetError(fc, l, qi.St.PathMeters, qi.Cum, gates);
                if (err == null) break;
                chosen.RemoveAt(chosen.Count - 1);
                gates = Phased(fc, qi, chosen, shift0);
            }
            foreach (PGate g in gates) into.Add(g.T);

            // Branch traps only fill what MaxPerQuadrant leaves after path traps; a negative value
            // stops the loop at once.
            int nb = Math.Min(cfg.BranchMax, cfg.MaxPerQuadrant - gates.Count);
            int made = 0;
            var roots = new List<int>(qi.Roots);
            // Shuffled so the capped number of branch traps lands on random branches, with at most
            // one per branch.
            AshFanMaze.Shuffle(rng, roots);
            var leaves = new List<int>();
            var small = new List<char>();
            foreach (int root in roots)
            {
                if (made >= nb) break;
                leaves.Clear();
                // Only cells at depth 2 or more qualify, matching Check's rule against branch
                // traps at depth under 2.
                foreach (int key in qi.BranchCells[root]) if (qi.Depth[key] >= 2) leaves.Add(key);
                if (leaves.Count == 0) continue;
                int leaf = leaves[rng.Next(leaves.Count)];
                int lr, ls; l.FromKey(leaf, out lr, out ls);
                bool canP = cfg.Has(AshMazeTraps.KindP) && DimensionError(l, fc, new AshMazeTraps.Trap(AshMazeTraps.KindP, lr, ls, 0, 0)) == null;
                small.Clear();
                foreach (char k in "SL")
                    if (cfg.Has(k) && DimensionError(l, fc, new AshMazeTraps.Trap(k, lr, ls, 0, 0)) == null) small.Add(k);
                // A branch of exactly two cells never gets P.
                bool stub = qi.BranchCells[root].Count == 2;
                // Chooses P when it fits and the branch is not a stub, always if no S or L fits
                // and otherwise with chance 2 in 3. Else it picks a random S or L; 0 means nothing
                // fits, and the branch is skipped.
                char kind = (canP && !stub && (small.Count == 0 || rng.Next(3) != 0)) ? AshMazeTraps.KindP
                          : (small.Count > 0 ? small[rng.Next(small.Count)] : (char)0);
                if (kind == 0) continue;
                // P gets phase 0; S and L get a random slot.
                into.Add(new AshMazeTraps.Trap(kind, lr, ls, 0, kind == AshMazeTraps.KindP ? 0 : rng.Next(U) * PhaseUnitCs));
                made++;
            }
        }

        /// <summary>
        /// Tries the longest allowed length first, with 24 random attempts per length, and returns
        /// null only if no length from maxLen down to 2 succeeds.
        /// </summary>
        private static List<Cand> BuildChain(List<Cand> cands, List<Cand> chosen, System.Random rng, Cfg fc, int maxLen)
        {
            for (int len = maxLen; len >= 2; len--)
            {
                for (int attempt = 0; attempt < 24; attempt++)
                {
                    // Chain members are checked for spacing against already chosen traps, not
                    // against each other; inside a chain the spacing is ChainGap instead.
                    List<Cand> singles = cands.FindAll(c => SpacedOk(chosen, c, fc.SingleGap));
                    if (singles.Count == 0) return null;
                    var e = new List<Cand>();
                    e.Add(singles[rng.Next(singles.Count)]);
                    while (e.Count < len)
                    {
                        Cand prev = e[e.Count - 1];
                        // The next member must start exactly ChainGap cells after the previous one
                        // ends. With I 10, Span 2 and ChainGap 1, want is 13, leaving cell 12
                        // free.
                        int want = prev.I + prev.Span + fc.ChainGap;
                        List<Cand> adj = cands.FindAll(c => c.I == want && SpacedOk(chosen, c, fc.SingleGap));
                        if (adj.Count == 0) break;
                        // Prefers a kind different from the previous member when one is available
                        // at that index.
                        List<Cand> other = adj.FindAll(c => c.Kind != prev.Kind);
                        List<Cand> use = other.Count > 0 ? other : adj;
                        e.Add(use[rng.Next(use.Count)]);
                    }
                    if (e.Count == len) return e;
                }
            }
            return null;
        }

        /// <summary>Index of the last gate of the first chain that cannot be
        /// walked through, or -1.</summary>
        private static int BadChainEnd(Cfg fc, float[] cum, List<PGate> gates)
        {
            // Walks runs of gates whose gap is exactly ChainGap + 1, the same grouping Check uses.
            // Letting i reach gates.Count closes the last run.
            int start = 0;
            for (int i = 1; i <= gates.Count; i++)
            {
                if (i < gates.Count && gates[i].Lo - gates[i - 1].Hi == fc.ChainGap + 1) continue;
                if (i - start >= 2 && !ChainPassable(fc, cum, gates.GetRange(start, i - start))) return i - 1;
                start = i;
            }
            return -1;
        }

        /// <summary>
        /// Full cycle of one kind in centiseconds. Warn 0.8, On 0.5 and Cool 1.2 give 80 + 50 + 120
        /// = 250.
        /// </summary>
        private static int KindPeriodCs(AshMazeTraps.Cfg cfg, char k) =>
            Mathf.RoundToInt(cfg.Warn(k) * 100) + Mathf.RoundToInt(cfg.On(k) * 100)
            + Mathf.Max(0, Mathf.RoundToInt(cfg.Cool(k) * 100));

        /// <summary>
        /// chosen must be sorted by walk index: a0 comes from the first entry and every phase is
        /// relative to it.
        /// </summary>
        private static List<PGate> Phased(Cfg fc, QInfo qi, List<Cand> chosen, int shift)
        {
            AshMazeTraps.Cfg cfg = fc.Base;
            var gates = new List<PGate>();
            float v = Speed(fc), a0 = 0f;
            for (int i = 0; i < chosen.Count; i++)
            {
                Cand c = chosen[i];
                PGate g = new PGate { Lo = c.I, Hi = c.I + c.Span - 1, T = c.T };
                float a, dur;
                Geom(qi.Cum, g, v, out a, out dur);
                if (i == 0) a0 = a;
                char k = c.Kind;
                // Half of any excess of Cool over the crossing time. Cool 1.2 s against a 0.87 s
                // crossing gives about 0.16 s.
                float holdOv = Mathf.Max(0f, (cfg.Cool(k) - dur) * 0.5f);
                // Arrival offset from the first gate, pulled back by Warn + On and by holdOv. For
                // example, 10 m at 5 m/s is 2 s; minus 0.16 and 1.3, raw is about 0.54 s.
                float raw = (a - a0) / v - holdOv - (cfg.Warn(k) + cfg.On(k));
                int p = KindPeriodCs(cfg, k);
                // The double modulo keeps negative values in range: raw -1.0 with p 250 gives -100
                // % 250 = -100, then (-100 + 250) % 250 = 150.
                int cs = ((Mathf.RoundToInt(raw * 100f) + shift) % p + p) % p;
                g.T = new AshMazeTraps.Trap(c.T.Kind, c.T.Row, c.T.Sector, c.T.Dir, cs);
                gates.Add(g);
            }
            return gates;
        }

        /// <summary>
        /// Candidates that break any geometric rule are dropped here, so later stages never see
        /// them.
        /// </summary>
        private static void Add(AshFanMaze.Layout l, Cfg fc, List<Cand> cands, char kind, int i, int span, AshMazeTraps.Trap t)
        {
            if (DimensionError(l, fc, t) == null)
                cands.Add(new Cand { Kind = kind, I = i, Span = span, T = t });
        }

        /// <summary>
        /// Rejects c if its nearer end lies within gap cells of any chosen trap on either side;
        /// overlaps make both differences negative. With o on 10..11 and gap 3, c at 14 passes and
        /// c at 13 fails.
        /// </summary>
        private static bool SpacedOk(List<Cand> chosen, Cand c, int gap)
        {
            foreach (Cand o in chosen)
                if (c.I - (o.I + o.Span - 1) < gap && o.I - (c.I + c.Span - 1) < gap) return false;
            return true;
        }

        // ----- Check -------------------------------------------------------

        /// <summary>First geometric rule the trap breaks, or null.</summary>
        private static string DimensionError(AshFanMaze.Layout l, Cfg fc, AshMazeTraps.Trap t)
        {
            // Checks run in a fixed order and return at the first failure, so the message names
            // the earliest rule broken.
            AshMazeTraps.Cfg cfg = fc.Base;
            if (AshMazeTraps.Kinds.IndexOf(t.Kind) < 0) return "unknown kind";
            if (!cfg.Has(t.Kind)) return "kind disabled";
            if (t.Row < 1 || t.Row > l.Rings || t.Sector < 0 || t.Sector >= l.SectorsAt(t.Row)) return "cell outside the maze rings";
            if (t.Kind == AshMazeTraps.KindF ? (t.Dir < 0 || t.Dir > 3) : t.Dir != 0) return "bad dir";
            // rw is the ring step of a radial F (+1 outward, -1 inward) and 0 for everything else.
            int rw = (t.Kind == AshMazeTraps.KindF && t.Dir >= 2) ? (t.Dir == 2 ? 1 : -1) : 0;
            if (rw != 0)
            {
                int r2 = t.Row + rw;
                if (r2 < 1 || r2 > l.Rings) return "F leaves the maze rings";
                // A radial F may not span the SplitRow boundary, where the sector count doubles.
                if (Math.Min(t.Row, r2) + 1 == l.SplitRow) return "F crosses the split row";
            }
            int[] cs = Cells(l, t);
            // Quadrant index by sector; every footprint cell must fall in the same quadrant.
            int q = t.Sector / l.PerQuadrant(t.Row);
            foreach (int k in cs)
            {
                if (k < 0) return "cell outside the maze rings";
                int rr, ss; l.FromKey(k, out rr, out ss);
                if (!AshFanMaze.Open(l, rr, ss)) return "cell is closed";
                if (ss / l.PerQuadrant(rr) != q) return "cells cross a quadrant";
            }
            if (l.ClearHeight + 1e-3f < NeedClear(t.Kind)) return string.Format("passage height {0:0.00}m too low", l.ClearHeight);
            // Hazard width plus 0.2 m must fit the clear width. Radial clear width is ring width
            // minus one wall.
            float need = HazardSize(t.Kind) + 0.2f;
            float across = l.RingWidth - cfg.WallThickness;
            switch (t.Kind)
            {
                case AshMazeTraps.KindD:
                    // The second key must equal the first plus one, so a D across the ring's wrap
                    // is rejected, and the two cells must be linked.
                    if (cs[1] != cs[0] + 1 || !IsLinked(l, cs[0], cs[1])) return "D not on a sector-direction (bit1) boundary";
                    if (across < need) return "D wider than passage";
                    break;
                case AshMazeTraps.KindF:
                    if (!IsLinked(l, cs[0], cs[1])) return "F cells not linked";
                    int behind = (t.Dir == 0) ? 1 : ((t.Dir == 1) ? -1 : 0);
                    // Checks the step from the nozzle cell opposite to the firing direction; that
                    // side must be blocked.
                    if (!Solid(l, t.Row, t.Sector, -behind, -rw)) return "F has no wall behind the nozzle";
                    // Across a tangential F lies the ring width; across a radial F lies the arc,
                    // taken as the narrower of its two rings.
                    float along = (t.Dir < 2) ? across : Mathf.Min(ArcWidth(l, cfg, t.Row), ArcWidth(l, cfg, t.Row + rw));
                    if (along < need) return "F wider than passage";
                    // Two cells minus one wall must be at least FlameZ1 long.
                    float runM = (t.Dir < 2) ? 2f * CellArc(l, t.Row) - cfg.WallThickness
                                             : 2f * l.RingWidth - cfg.WallThickness;
                    if (runM < FlameZ1) return string.Format("F straight run {0:0.00}m < {1}m", runM, FlameZ1);
                    break;
                default:
                    if (Mathf.Min(across, ArcWidth(l, cfg, t.Row)) < need) return "hazard wider than passage";
                    break;
            }
            return null;
        }

        /// <summary>Every hard rule the generator is held to, checked
        /// independently; returns the number of violations appended to
        /// errs.</summary>
        internal static int Check(AshFanMaze.Layout l, Cfg fc, List<AshMazeTraps.Trap> traps, List<string> errs)
        {
            // Trap rules are checked one by one, and quadrant totals after that. A count of 0
            // means every rule holds.
            AshMazeTraps.Cfg cfg = fc.Base;
            int v = 0;
            // Every failure raises the count; messages are collected only when errs is given.
            void bad(string m) { v++; if (errs != null) errs.Add(m); }
            if (l == null || traps == null || l.Bits == null) { bad("layout/traps null"); return v; }
            QInfo[] info = new QInfo[4];
            var used = new HashSet<int>();
            var gates = new List<PGate>[4];
            HashSet<int>[] branchRoots = new HashSet<int>[4];
            int[] pathOn = new int[4];
            int[] brOn = new int[4];
            var gated = new HashSet<char>();
            for (int i = 0; i < traps.Count; i++)
            {
                AshMazeTraps.Trap t = traps[i];
                string tag = "trap " + i + " " + t.Kind + "(" + t.Row + "," + t.Sector + "): ";
                string err = DimensionError(l, fc, t);
                if (err != null) { bad(tag + err); continue; }
                int q = t.Sector / l.PerQuadrant(t.Row);
                if ((l.ActiveMask & (1 << q)) == 0) { bad(tag + "quadrant not active"); continue; }
                // S, F, D and L need a phase in [0, max(PeriodCs, KindPeriodCs)); P's phase is not
                // checked.
                if ("SFDL".IndexOf(t.Kind) >= 0 && (t.PhaseCs < 0 || t.PhaseCs >= Math.Max(cfg.PeriodCs, KindPeriodCs(cfg, t.Kind))))
                    bad(tag + "phase outside the period");
                int[] cs = Cells(l, t);
                bool clash = false;
                // Each cell may belong to one trap only across the whole list, in every quadrant.
                foreach (int k in cs) if (!used.Add(k)) clash = true;
                if (clash) { bad(tag + "cell used by more than one trap"); continue; }
                // Quadrant data is built once per quadrant, and only when a trap lands there.
                if (info[q] == null) { info[q] = Info(l, q); gates[q] = new List<PGate>(); branchRoots[q] = new HashSet<int>(); }
                QInfo qi = info[q];
                if (!qi.Tree) { bad(tag + "quadrant maze is not a path tree"); continue; }
                int onP = 0;
                foreach (int k in cs) if (qi.OnPath.ContainsKey(k)) onP++;
                // A trap is either wholly on the answer path or wholly off it.
                if (onP != 0 && onP != cs.Length) { bad(tag + "straddles path and branch"); continue; }
                if (onP == 0)
                {
                    brOn[q]++;
                    if (t.Kind != AshMazeTraps.KindS && t.Kind != AshMazeTraps.KindL && t.Kind != AshMazeTraps.KindP)
                        bad(tag + "kind not allowed on a branch");
                    int d;
                    // A branch cell needs a Depth entry; Info records branches only from interior
                    // path cells.
                    if (!qi.Depth.TryGetValue(cs[0], out d)) { bad(tag + "branch cell not reachable"); continue; }
                    if (d < 2) bad(tag + "branch trap visible from the junction (depth < 2)");
                    // Only one trap may share a branch root.
                    if (!branchRoots[q].Add(qi.Root[cs[0]])) bad(tag + "branch has more than one trap");
                    continue;
                }
                pathOn[q]++;
                if (t.Kind == AshMazeTraps.KindP) { bad(tag + "P not allowed on the answer path"); continue; }
                string ge = AshMazeTraps.GateError(cfg, t.Kind);
                // A gate-rule failure is reported once per kind, not once per trap.
                if (ge != null && gated.Add(t.Kind)) bad(tag + "gate rule: " + ge);
                int lo = int.MaxValue, hi = -1;
                foreach (int k in cs)
                {
                    int ii = qi.OnPath[k];
                    lo = Math.Min(lo, ii); hi = Math.Max(hi, ii);
                    if (Degree(l, k) >= 3) bad(tag + "on a junction cell");
                    if (NearEnds(qi, l, cfg, k))
                        bad(tag + string.Format("within {0}m of the entrance or the door", cfg.EndClearMeters));
                }
                if (lo < cfg.EndClearCells || hi > qi.Keys.Length - 1 - cfg.EndClearCells)
                    bad(tag + "within the entrance/door clear cells");
                if (cs.Length == 2 && hi - lo != 1) bad(tag + "two cells are not consecutive on the path");
                // F's second cell must be the next walk cell, so it fires in the walking
                // direction.
                if (t.Kind == AshMazeTraps.KindF && qi.OnPath[cs[1]] != qi.OnPath[cs[0]] + 1) bad(tag + "F does not fire along the walking direction");
                gates[q].Add(new PGate { Lo = lo, Hi = hi, T = t });
            }
            for (int q = 0; q < 4; q++)
            {
                if (info[q] == null) continue;
                if (pathOn[q] > cfg.PathMax) bad(string.Format("quadrant {0}: {1} path traps > {2}", q, pathOn[q], cfg.PathMax));
                // Mirrors PlaceQuadrant's cap of path cells divided by PathEvery.
                if (info[q].Tree && pathOn[q] > info[q].Keys.Length / fc.PathEvery)
                    bad(string.Format("quadrant {0}: {1} path traps > path cells / {2}", q, pathOn[q], fc.PathEvery));
                if (brOn[q] > cfg.BranchMax) bad(string.Format("quadrant {0}: {1} branch traps > {2}", q, brOn[q], cfg.BranchMax));
                if (pathOn[q] + brOn[q] > cfg.MaxPerQuadrant) bad(string.Format("quadrant {0}: {1} traps > {2}", q, pathOn[q] + brOn[q], cfg.MaxPerQuadrant));
                if (!info[q].Tree) continue;
                var gl = gates[q];
                // Gates are sorted by walk index so the gap tests, chain grouping and BudgetError
                // see walk order.
                gl.Sort((a, b) => a.Lo.CompareTo(b.Lo));
                var run = new List<PGate>();
                int bigChains = 0;
                // Closes a run of chained gates: a run of two or more counts as a chain, must be
                // no longer than ChainMax and must be passable.
                void flush()
                {
                    if (run.Count < 2) return;
                    bigChains++;
                    if (run.Count > fc.ChainMax)
                        bad(string.Format("quadrant {0}: chain of {1} traps > {2}", q, run.Count, fc.ChainMax));
                    if (!ChainPassable(fc, info[q].Cum, run))
                        bad(string.Format("quadrant {0}: chain of {1} traps cannot be walked through without being hit", q, run.Count));
                }
                for (int i = 0; i < gl.Count; i++)
                {
                    // Gap is next Lo minus previous Hi. Exactly ChainGap + 1 chains two gates,
                    // anything smaller is an error, and an unchained gap must reach SingleGap.
                    int gap = (i == 0) ? 0 : gl[i].Lo - gl[i - 1].Hi;
                    bool together = i > 0 && gap == fc.ChainGap + 1;
                    if (i > 0 && gap < fc.ChainGap + 1)
                        bad(string.Format("quadrant {0}: path trap gap {1} < chain gap {2} cells", q, gap, fc.ChainGap + 1));
                    else if (i > 0 && !together && gap < fc.SingleGap)
                        bad(string.Format("quadrant {0}: path trap gap {1} < {2} cells", q, gap, fc.SingleGap));
                    if (!together) { flush(); run = new List<PGate>(); }
                    run.Add(gl[i]);
                }
                flush();
                if (bigChains > fc.ChainCount) bad(string.Format("quadrant {0}: {1} chains > {2}", q, bigChains, fc.ChainCount));
                string bud = BudgetError(fc, l, info[q].St.PathMeters, info[q].Cum, gl);
                if (bud != null) bad(string.Format("quadrant {0}: ", q) + bud);
            }
            return v;
        }

        /// <summary>
        /// Tree needs all open cells reachable and connected and passages one fewer than cells, so
        /// no loops, with a path of at least 3 cells.
        /// </summary>
        private static QInfo Info(AshFanMaze.Layout l, int q)
        {
            var qi = new QInfo { St = AshFanMazeGen.Analyze(l, q) };
            AshFanMaze.QuadStats st = qi.St;
            qi.Tree = st.Reachable && st.Connected && st.OpenCells - 1 == st.Passages && st.Path.Count >= 3;
            if (!qi.Tree) return qi;
            qi.Keys = st.Path.ToArray();
            qi.Cum = new float[qi.Keys.Length];
            for (int i = 0; i < qi.Keys.Length; i++)
            {
                qi.OnPath[qi.Keys[i]] = i;
                if (i != 0)
                {
                    int ar, asc, br, bsc;
                    l.FromKey(qi.Keys[i - 1], out ar, out asc);
                    l.FromKey(qi.Keys[i], out br, out bsc);
                    float x1, z1, x2, z2;
                    AshFanMaze.CellCenter(l, ar, asc, out x1, out z1);
                    AshFanMaze.CellCenter(l, br, bsc, out x2, out z2);
                    // Cum is the running sum of straight-line distances between consecutive cell
                    // centres, not of arc lengths.
                    qi.Cum[i] = qi.Cum[i - 1] + Mathf.Sqrt((x1 - x2) * (x1 - x2) + (z1 - z2) * (z1 - z2));
                }
            }
            AshFanMaze.EntrancePoint(l, q, 0, 1, out qi.Ex, out qi.Ez);
            AshFanMaze.DoorPoint(l, q, out qi.Gx, out qi.Gz);
            var lk = new List<int>(5);
            var lk2 = new List<int>(5);
            // Branches grow from interior path cells only; anything off the first or last path
            // cell gets no Depth or Root.
            for (int i = 1; i < qi.Keys.Length - 1; i++)
            {
                AshFanMaze.Linked(l, qi.Keys[i], lk);
                foreach (int nb in lk)
                {
                    if (qi.OnPath.ContainsKey(nb)) continue;
                    // Breadth-first search that grows comp as it reads it. Depth doubles as the
                    // visited set, so each branch cell gets its distance from the path and its
                    // root.
                    var comp = new List<int> { nb };
                    qi.Roots.Add(nb);
                    qi.BranchCells[nb] = comp;
                    qi.Depth[nb] = 1;
                    qi.Root[nb] = nb;
                    for (int j = 0; j < comp.Count; j++)
                    {
                        AshFanMaze.Linked(l, comp[j], lk2);
                        foreach (int x in lk2)
                            if (!qi.OnPath.ContainsKey(x) && !qi.Depth.ContainsKey(x))
                            {
                                qi.Depth[x] = qi.Depth[comp[j]] + 1;
                                qi.Root[x] = nb;
                                comp.Add(x);
                            }
                    }
                }
            }
            return qi;
        }

        // ----- Environment string ------------------------------------------

        /// <summary>Identical payload syntax to AshMazeTraps, behind a "T2"
        /// header, so a fan set is never read as a stair set (and vice
        /// versa).</summary>
        internal static string Encode(AshMazeTraps.TrapSet s) => Version + AshMazeTraps.Encode(s).Substring(2);

        internal static AshMazeTraps.TrapSet Decode(string text)
        {
            // Accepts only text that starts with Version followed by "|".
            if (string.IsNullOrEmpty(text) || !text.StartsWith(Version + "|", StringComparison.Ordinal)) return null;
            // Puts the base header back and reuses the base parser. Traps with Row below 1,
            // outside the fan's rings, reject the whole set.
            AshMazeTraps.TrapSet s = AshMazeTraps.Decode(AshMazeTraps.Version + text.Substring(2));
            if (s == null) return null;
            foreach (AshMazeTraps.Trap t in s.Traps) if (t.Row < 1) return null;
            return s;
        }

        // ----- Config ------------------------------------------------------

        internal sealed class Cfg
        {
            /// <summary>
            /// AshMazeTraps settings built from the same parameters, with the five fan defaults
            /// added for keys the caller did not set.
            /// </summary>
            internal readonly AshMazeTraps.Cfg Base;
            internal readonly int PathEvery;
            internal readonly int ChainCount;          // chains per quadrant
            internal readonly int ChainMax;            // traps in one chain
            internal readonly int ChainGap;            // free cells between chained traps
            internal readonly float RenderRadius;      // player-local, metres
            internal readonly float ExploreFactor;
            internal readonly float DeadlineSeconds;

            /// <summary>
            /// Copies p first, so adding the defaults never changes the caller's dictionary. The
            /// safe flag selects Cfg.FromJson instead of the constructor.
            /// </summary>
            internal Cfg(Dictionary<string, object> p, bool safe = false)
            {
                Dictionary<string, object> baseParams = new Dictionary<string, object>(p);
                var extra = new Dictionary<string, double>();
                extra["mazeTrapPathMax"] = 7;
                extra["mazeTrapBranchMax"] = 1;
                extra["mazeTrapMaxPerQuadrant"] = 8;
                extra["mazeTrapMinPathGap"] = 3;
                extra["mazeTrapPathDelayMax"] = 6;
                foreach (KeyValuePair<string, double> kv in extra)
                    if (!baseParams.ContainsKey(kv.Key)) baseParams[kv.Key] = kv.Value;
                Base = safe ? AshMazeTraps.Cfg.FromJson(baseParams) : new AshMazeTraps.Cfg(baseParams);
                // Clamped to at least 1, since n / PathEvery and the path-trap cap in Check divide
                // by it.
                PathEvery = Mathf.Max(1, RiftJson.GetInt(p, "mazeTrapPathEvery", 4));
                ChainCount = Mathf.Max(0, RiftJson.GetInt(p, "mazeTrapChainCount", 2));
                // A chain needs at least two traps, so ChainMax never drops below 2.
                ChainMax = Mathf.Max(2, RiftJson.GetInt(p, "mazeTrapChainMax", 3));
                ChainGap = Mathf.Max(0, RiftJson.GetInt(p, "mazeTrapChainGap", 1));
                RenderRadius = (float)RiftJson.GetNum(p, "mazeTrapRenderRadius", 30);
                ExploreFactor = (float)RiftJson.GetNum(p, "mazeExploreFactor", 1.3);
                DeadlineSeconds = (float)RiftJson.GetNum(p, "mazeDeadlineSeconds", 40);
            }

            /// <summary>
            /// At least ChainGap + 2, so an unchained gap can never equal the chained gap of
            /// ChainGap + 1. ChainGap 1 and MinPathGap 3 give 3.
            /// </summary>
            internal int SingleGap { get { return Math.Max(Base.MinPathGap, ChainGap + 2); } }
        }

        /// <summary>
        /// A path trap with its span on the walk: Lo and Hi are the walk indices of its first and
        /// last cells, and T carries its phase.
        /// </summary>
        internal sealed class PGate
        {
            internal int Lo, Hi;
            internal AshMazeTraps.Trap T;
        }
    }
}
