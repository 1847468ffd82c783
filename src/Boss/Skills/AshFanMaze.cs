/*
 * Geometry, wire encoding and group planning for a ring-shaped maze that surrounds a central hall
 * and is split into four quadrants. Cfg reads the settings, FallbackReason decides whether the
 * maze may run at all, and GroupPlan.Make assigns players to groups and to quadrants. A Layout,
 * normally produced by Decode, holds one bit byte per cell. Open, HasWall, Linked, CellAt and
 * IsInsideSolid read that Layout to answer walking and collision queries. These readers index
 * Bits, Door and Entrance directly, so they need a Layout whose Bits length equals CellCount and
 * whose doors and entrances are in range, which Decode checks.
 */
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;

namespace Rift.Boss.Skills
{
    /// Pure predicates and numerics for the ash-fan maze. No Unity types in the signatures.
    /// Rows 1..Rings run outward from the inner radius; rows from SplitRow on have twice
    /// SectorsInner sectors (the fan). CellAt clamps to the grid, so no cell has out-of-range
    /// neighbours. A sector's quadrant is sector / PerQuadrant(row).
    internal static class AshFanMaze
    {
        /// <summary>
        /// Each quadrant owns SectorsAt(row) / 4 consecutive sectors; SectorsInner must be a
        /// multiple of 4 so PerQuadrant divides exactly.
        /// </summary>
        internal const int Quadrants = 4;
        /// <summary>
        /// Also bounds Rings, both in GridValid and in Decode.
        /// </summary>
        internal const int MaxPlayers = 16;

        /// Cell bits (low four, sent as one hex digit): 1 = the cell is open (a clear bit means
        /// closed), 2 = passage to the next sector, 4 = passage outward, 8 = passage outward to the
        /// odd (right) child across the split row.
        internal const int BitOpen = 1, BitNorth = 2, BitUp = 4, BitUpRight = 8;

        /// <summary>
        /// First wire field; Decode rejects any string whose prefix differs.
        /// </summary>
        private const string Version = "M2";

        /// <summary>
        /// FallbackReason needs the band to be at least Rings * 3.5 m wide; with the default 8
        /// rings that is 28 m.
        /// </summary>
        private const float MinCellMeters = 3.5f; // floor for the ring width per row

        /// <summary>
        /// A nibble's value is its index here; Decode uses IndexOf, so uppercase digits give -1 and
        /// are rejected.
        /// </summary>
        private const string Hex = "0123456789abcdef";

        /// How far inside the inner radius a hall point sits.
        internal const float HallPointInset = 3f;

        /// Null when the maze may run, otherwise a plain reason why not.
        internal static string FallbackReason(Cfg cfg, int players, float floorR)
        {
            // The checks run in this order and the first failing one supplies the reason.
            if (!cfg.Enabled) return "mazeEnabled false";
            if (cfg.Inner <= 0f) return "fanInnerRadius 0";
            if (players < cfg.MinPlayers) return "players below mazeMinPlayers";
            if (players > MaxPlayers) return "players above " + MaxPlayers;
            if (!cfg.GridValid) return "fan grid invalid (fanSectorsInner/fanSplitRow/fanRings)";
            // Usable band width is floorR minus margin minus inner radius; for example, 60 - 0.5 -
            // 18 = 41.5 passes against 8 * 3.5 = 28.
            if (floorR - cfg.OuterMargin - cfg.Inner < cfg.Rings * MinCellMeters) return "band too narrow";
            return null;
        }

        /// True when the cell lies in the grid and its open bit is set.
        internal static bool Open(Layout l, int row, int sector)
        {
            // Bounds are tested before Bits is indexed, so out-of-grid coordinates yield false
            // instead of throwing.
            return row >= 1
                && row <= l.Rings
                && sector >= 0
                && sector < l.SectorsAt(row)
                && (l.Bits[l.Key(row, sector)] & BitOpen) != 0;
        }

        /// Same as Open.
        internal static bool IsOpen(Layout l, int row, int sector)
        {
            return Open(l, row, sector);
        }

        /// Quadrant is row-independent: the SAME sector range at every ring.
        internal static int QuadrantOf(Layout l, int row, int sector)
        {
            // Past the split both the sector count and PerQuadrant double, so children 2s and 2s+1
            // fall in the same quadrant as s; with 32 inner sectors, sector 20 is in quadrant 2,
            // and its children 40 and 41 (16 per quadrant) are too.
            return sector / l.PerQuadrant(row);
        }

        /// True inside the open-deck radius.
        internal static bool InHall(Layout l, float wallThickness, float dx, float dz)
        {
            // DeckInner is Inner minus the wall thickness, so the hall ends where the doorway slab
            // begins.
            return Mathf.Sqrt(dx * dx + dz * dz) < l.DeckInner(wallThickness);
        }

        /// False outside the maze band. Row and sector are clamped to the grid.
        internal static bool CellAt(Layout l, float dx, float dz, out int row, out int sector)
        {
            // The -1 values remain when the point lies outside the band.
            row = -1;
            sector = -1;
            float r = Mathf.Sqrt(dx * dx + dz * dz);
            if (r < l.Inner || r >= l.MazeOuter)
                return false;
            // With Inner 18 and RingWidth 4, r = 27 gives 1 + (int)(9 / 4) = 3; Min guards float
            // rounding just inside MazeOuter.
            row = Mathf.Min(l.Rings, 1 + (int)((r - l.Inner) / l.RingWidth));
            // Angle of the point measured from +x toward +z, shifted by BaseYaw and wrapped into
            // [0, 360).
            float theta = Mathf.Repeat(Mathf.Atan2(dz, dx) * Mathf.Rad2Deg - l.BaseYaw, 360f);
            // Min keeps a theta that rounds to exactly 360 inside the last sector.
            sector = Mathf.Min(l.SectorsAt(row) - 1, (int)(theta / l.SectorDeg(row)));
            return true;
        }

        internal static void CellCenter(Layout l, int row, int sector, out float dx, out float dz)
        {
            // Radial midpoint of the row; the angle below is the sector's angular midpoint.
            float r = l.RowInner(row) + l.RingWidth * 0.5f;
            float theta = (l.BaseYaw + (sector + 0.5f) * l.SectorDeg(row)) * Mathf.Deg2Rad;
            dx = r * Mathf.Cos(theta);
            dz = r * Mathf.Sin(theta);
        }

        /// True when a solid wall caps that side. dSec -1/+1 = previous/next sector within the row;
        /// dRow -1/+1 = radially inward/outward. `child` (0/1) picks which of the two split cells an
        /// outward link touches.
        internal static bool HasWall(Layout l, int row, int s, int dSec, int dRow, int child = 0)
        {
            // Inward side: the neighbour is the parent cell one row in.
            if (dRow < 0)
            {
                // Row 1 faces the hall slab, which is open only at the quadrant's door sector.
                if (row <= 1)
                    return s != l.Door[s / l.PerQuadrant(1)]; // a sealed doorway reads exactly like a maze edge
                // In the split row two cells share one inner parent at s / 2; the odd child's link
                // is stored on the parent as BitUpRight.
                bool coarseInner = row == l.SplitRow;
                int inner = coarseInner ? s / 2 : s;
                // A closed neighbour returns false; IsInsideSolid already treats a whole closed
                // cell as solid.
                if (!Open(l, row - 1, inner))
                    return false;
                return (l.Bits[l.Key(row - 1, inner)] & (coarseInner && (s & 1) == 1 ? BitUpRight : BitUp)) == 0;
            }
            if (dRow > 0)
            {
                // The outermost row is always capped outward.
                if (row >= l.Rings)
                    return true;
                // When the next row is the split row, child picks outer cell 2s or 2s+1.
                bool coarseOuter = row + 1 == l.SplitRow;
                int outer = coarseOuter ? 2 * s + child : s;
                if (!Open(l, row + 1, outer))
                    return false;
                // Outward links are stored on this cell, the inner one.
                return (l.Bits[l.Key(row, s)] & (coarseOuter && child == 1 ? BitUpRight : BitUp)) == 0;
            }
            // Sideways case: dSec gives the neighbour in the same row.
            int per = l.PerQuadrant(row);
            int n = s + dSec;
            // Grid edges and quadrant boundaries are always walls, and sector 0 does not wrap to
            // the last sector, so quadrants never connect sideways.
            if (n < 0 || n >= l.SectorsAt(row) || n / per != s / per) return true;
            if (!Open(l, row, n))
                return false;
            return (l.Bits[l.Key(row, dSec > 0 ? s : n)] & BitNorth) == 0; // the sector link lives on the lower-indexed cell
        }

        /// Straight rings only. t = wall thickness, deckTop = the deck's top, foot in world metres.
        /// True when the point lies in the doorway slab, a closed cell or a wall strip of an open cell.
        internal static bool IsInsideSolid(Layout l, float t, float deckTop, float dx, float dz, float foot)
        {
            // Returns false beyond the band and inside the hall; otherwise the checks below run in
            // order.
            float r = Mathf.Sqrt(dx * dx + dz * dz);
            float half = t * 0.5f;
            if (r < l.DeckInner(t) || r >= l.MazeOuter)
                return false;
            // Above CeilingTop only height matters: solid while foot is below deckTop minus 0.35
            // m.
            if (foot > l.CeilingTop)
                return foot < deckTop - 0.35f;
            // Between DeckInner and Inner lies the doorway slab, one wall thickness deep.
            if (r < l.Inner)
            {
                int sector = SectorAtAngle(l, dx, dz, 1); // the slab's faces — crossable only through its opening
                return sector != l.Door[sector / l.PerQuadrant(1)];
            }
            if (!CellAt(l, dx, dz, out int row, out int s))
                return false;
            // A closed cell is solid across its whole area.
            if (!Open(l, row, s)) return true;
            float arcDeg = l.SectorDeg(row);
            // Angle from the sector's starting edge, in radians, so local * r is arc distance in
            // metres.
            float local = (Mathf.Repeat(Mathf.Atan2(dz, dx) * Mathf.Rad2Deg - l.BaseYaw, 360f) - s * arcDeg) * Mathf.Deg2Rad;
            // Within half a thickness of the previous-sector edge, and that side is walled.
            if (local * r < half && HasWall(l, row, s, -1, 0)) return true;
            // Same test measured from the next-sector edge.
            if ((arcDeg * Mathf.Deg2Rad - local) * r < half && HasWall(l, row, s, 1, 0)) return true;
            // Row 1 is skipped because its inward face is the slab handled above.
            if (row > 1 && r - l.RowInner(row) < half && HasWall(l, row, s, 0, -1)) return true;
            // The outer edge of the last row uses the full thickness t; the child is 1 when the
            // point lies in the sector's second angular half, matching the two split cells outside
            // it.
            if (l.RowOuter(row) - r < (row == l.Rings ? t : half)
                && HasWall(l, row, s, 0, 1, local * 2f >= arcDeg * Mathf.Deg2Rad ? 1 : 0)) return true;
            return false;
        }

        /// <summary>
        /// Same sector formula as CellAt, for a chosen row and with no radius check.
        /// </summary>
        private static int SectorAtAngle(Layout l, float dx, float dz, int row)
        {
            float theta = Mathf.Repeat(Mathf.Atan2(dz, dx) * Mathf.Rad2Deg - l.BaseYaw, 360f);
            return Mathf.Min(l.SectorsAt(row) - 1, (int)(theta / l.SectorDeg(row)));
        }

        /// Neighbour keys a player standing in `key` can walk to: a cell connects only through a link
        /// bit that is ON and whose target is Open. Clears `into` first so iterators can reuse one list.
        internal static void Linked(Layout l, int key, List<int> into)
        {
            // The list is cleared even when the cell turns out closed, so callers always get an
            // empty result for closed cells.
            into.Clear();
            l.FromKey(key, out int row, out int s);
            if (!Open(l, row, s))
                return;
            int per = l.PerQuadrant(row);
            int b = l.Bits[key];
            // The rightward step stops at the quadrant's last sector; key + 1 stays in the same
            // row because of that check.
            if (s % per != per - 1 && (b & BitNorth) != 0 && Open(l, row, s + 1)) into.Add(key + 1);
            // The leftward link lives on the left neighbour's BitNorth, matching HasWall.
            if (s % per != 0 && (l.Bits[key - 1] & BitNorth) != 0 && Open(l, row, s - 1)) into.Add(key - 1);
            if (row < l.Rings)
            {
                // This flag is true when the next row is the split row, so two outward children
                // are possible.
                bool inner = row + 1 == l.SplitRow;
                int outer = inner ? 2 * s : s;
                if ((b & BitUp) != 0 && Open(l, row + 1, outer)) into.Add(l.Key(row + 1, outer));
                if (inner && (b & BitUpRight) != 0 && Open(l, row + 1, outer + 1)) into.Add(l.Key(row + 1, outer + 1));
            }
            // Row 1 gets no inward link here; the hall door is not part of the cell graph.
            if (row > 1)
            {
                bool outerSplit = row == l.SplitRow;
                int inner = outerSplit ? s / 2 : s;
                // Mirrors HasWall's inward case: the odd split child reads the parent's
                // BitUpRight.
                if ((l.Bits[l.Key(row - 1, inner)] & (outerSplit && (s & 1) == 1 ? BitUpRight : BitUp)) != 0
                    && Open(l, row - 1, inner)) into.Add(l.Key(row - 1, inner));
            }
        }

        /// Key of quadrant q's doorway cell in row 1, or -1 when the door lies outside the quadrant.
        internal static int DoorCell(Layout l, int q)
        {
            int per = l.PerQuadrant(1);
            // Decode checks only that Door lies in [0, SectorsAt(1)), not inside quadrant q; with
            // 8 per quadrant, q = 1 needs a door in 8..15.
            return l.Door[q] < q * per || l.Door[q] >= (q + 1) * per ? -1 : l.Key(1, l.Door[q]);
        }

        /// Side-by-side point on the outer row's centerline at quadrant q's entrance.
        internal static void EntrancePoint(Layout l, int q, int slot, int count, out float dx, out float dz)
        {
            // Radius of the outer row's centerline and angle of the entrance sector's midpoint.
            float r = l.RowInner(l.Rings) + l.RingWidth * 0.5f;
            float theta = (l.BaseYaw + (l.Entrance[q] + 0.5f) * l.SectorDeg(l.Rings)) * Mathf.Deg2Rad;
            // Offsets spread from -0.9 to +0.9 m; count 3 gives -0.9, 0, +0.9, and count 1 or less
            // gives 0.
            float along = count > 1 ? -0.9f + 1.8f * slot / (count - 1) : 0f;
            // The offset is applied along the tangent (-sin, cos), so the points sit side by side
            // across the entrance.
            dx = r * Mathf.Cos(theta) - along * Mathf.Sin(theta);
            dz = r * Mathf.Sin(theta) + along * Mathf.Cos(theta);
        }

        internal static void DoorPoint(Layout l, int q, out float dx, out float dz)
        {
            // The point sits on the inner radius of the maze, at the door.
            RadialPoint(l, q, l.Inner, out dx, out dz);
        }

        internal static void HallPoint(Layout l, int q, out float dx, out float dz)
        {
            // Same angle as DoorPoint, moved 3 m inward into the hall.
            RadialPoint(l, q, l.Inner - HallPointInset, out dx, out dz);
        }

        private static void RadialPoint(Layout l, int q, float r, out float dx, out float dz)
        {
            // 0.5 sits the point mid-sector on quadrant q's doorway.
            float theta = (l.BaseYaw + (l.Door[q] + 0.5f) * l.SectorDeg(1)) * Mathf.Deg2Rad;
            // Polar to planar offsets from the center, matching CellCenter.
            dx = r * Mathf.Cos(theta);
            dz = r * Mathf.Sin(theta);
        }

        /// Wire form: "M2|seed|baseYaw|innerCm|ringCm|rings|splitRow|sectorsInner|mask|
        /// e0,e1,e2,e3|d0,d1,d2,d3|wallTopCm|roofCm|floorTopCm|liftRCm|<one hex digit per cell>".
        internal static string Encode(Layout l)
        {
            StringBuilder sb = new StringBuilder(Version);
            // Fields are written in the order Decode reads them: p[1] through p[8].
            sb.Append('|').Append(l.Seed).Append('|').Append(l.BaseYaw)
              .Append('|').Append(l.InnerCm).Append('|').Append(l.RingWidthCm).Append('|').Append(l.Rings)
              .Append('|').Append(l.SplitRow).Append('|').Append(l.SectorsInner)
              .Append('|').Append(l.ActiveMask).Append('|');
            // Four comma-separated entrances, then four doors.
            for (int i = 0; i < 4; i++) sb.Append(i > 0 ? "," : "").Append(l.Entrance[i]);
            sb.Append('|');
            for (int i = 0; i < 4; i++) sb.Append(i > 0 ? "," : "").Append(l.Door[i]);
            sb.Append('|').Append(l.WallTopCm).Append('|').Append(l.RoofThickCm)
              .Append('|').Append(l.FloorTopCm).Append('|').Append(l.LiftRCm).Append('|');
            // One digit per cell in key order; only the low four bits survive.
            foreach (byte b in l.Bits) sb.Append(Hex[b & 0xf]);
            return sb.ToString();
        }

        /// Null on any malformed or out-of-range field.
        internal static Layout Decode(string text)
        {
            // Split must produce exactly 16 fields.
            if (string.IsNullOrEmpty(text)) return null;
            string[] p = text.Split('|');
            if (p.Length != 16 || p[0] != Version) return null;
            try
            {
                // Invariant culture keeps parsing independent of the machine's locale.
                IFormatProvider c = System.Globalization.CultureInfo.InvariantCulture;
                Layout l = new Layout
                {
                    Seed = int.Parse(p[1], c),
                    BaseYaw = int.Parse(p[2], c),
                    InnerCm = int.Parse(p[3], c),
                    RingWidthCm = int.Parse(p[4], c),
                    Rings = int.Parse(p[5], c),
                    SplitRow = int.Parse(p[6], c),
                    SectorsInner = int.Parse(p[7], c),
                    ActiveMask = int.Parse(p[8], c),
                    // p[9] is entrances, p[10] doors.
                    WallTopCm = int.Parse(p[11], c),
                    RoofThickCm = int.Parse(p[12], c),
                    FloorTopCm = int.Parse(p[13], c),
                    LiftRCm = int.Parse(p[14], c),
                };
                // The grid is validated before SectorsAt or CellCount is used below; these are the
                // same limits as Cfg.GridValid.
                if (l.Rings < 1 || l.Rings > MaxPlayers || l.SplitRow < 1 || l.SplitRow > l.Rings + 1
                    || l.SectorsInner < 4 || l.SectorsInner > 360 || l.SectorsInner % 4 != 0 || l.ActiveMask < 0 || l.ActiveMask > 0xf)
                    return null;
                string[] entrances = p[9].Split(',');
                string[] doors = p[10].Split(',');
                if (entrances.Length != Quadrants || doors.Length != Quadrants) return null;
                for (int i = 0; i < Quadrants; i++)
                {
                    l.Entrance[i] = int.Parse(entrances[i], c);
                    l.Door[i] = int.Parse(doors[i], c);
                    // Entrances index the outer row and doors index row 1.
                    if (l.Entrance[i] < 0 || l.Entrance[i] >= l.SectorsAt(l.Rings)
                        || l.Door[i] < 0 || l.Door[i] >= l.SectorsAt(1)) return null;
                }
                int n = l.CellCount;
                // The cell string length must equal CellCount, so Key never runs past Bits.
                if (p[15].Length != n) return null;
                l.Bits = new byte[n];
                for (int i = 0; i < n; i++)
                {
                    int b = Hex.IndexOf(p[15][i]);
                    if (b < 0) return null;
                    l.Bits[i] = (byte)b;
                }
                return l;
            }
            catch (FormatException) { return null; }
            catch (OverflowException) { return null; }
        }

        /// Fisher-Yates over `a` in place, drawing from `rng`.
        internal static void Shuffle(System.Random rng, int[] a)
        {
            // j is drawn from [0, i], so each permutation is equally likely, and a given rng seed
            // always yields the same order.
            for (int i = a.Length - 1; i > 0; i--)
            {
                int j = rng.Next(i + 1);
                int t = a[i];
                a[i] = a[j];
                a[j] = t;
            }
        }

        /// Fisher-Yates over a list in place, drawing from rng.
        internal static void Shuffle(System.Random rng, List<int> a)
        {
            // Same algorithm as the array overload.
            for (int i = a.Count - 1; i > 0; i--)
            {
                int j = rng.Next(i + 1);
                int t = a[i];
                a[i] = a[j];
                a[j] = t;
            }
        }

        /// <summary>
        /// Returns 0..n-1, which the shuffles then permute.
        /// </summary>
        internal static int[] Identity(int n)
        {
            int[] a = new int[n];
            for (int i = 0; i < n; i++) a[i] = i;
            return a;
        }

        /// maze* config values with their defaults.
        internal sealed class Cfg
        {
            internal readonly bool Enabled;
            internal readonly int MinPlayers;
            internal readonly int GroupSize;
            internal readonly float Inner;
            internal readonly int Rings;
            internal readonly int SplitRow;
            internal readonly int SectorsInner;
            internal readonly float OuterMargin;
            internal readonly float WallThickness;
            internal readonly float FloorTop;
            internal readonly float WallTop;
            internal readonly float RoofThickness;
            internal readonly float DeckTop;
            internal readonly float LiftRadius;
            internal readonly int PathMin;
            internal readonly int PathMax;
            internal readonly int JunctionMin;
            internal readonly int JunctionMax;
            internal readonly float TripleChance;
            internal readonly int BranchMin;
            internal readonly int BranchMax;
            internal readonly int OpenMax;
            internal readonly float River;
            internal readonly int EntranceMinGapDeg;
            internal readonly int Tries;
            internal readonly float DesignSpeed;
            internal readonly float ExploreFactor;
            internal readonly float DeadlineSeconds;
            internal readonly float TrapWaitMax;

            /// <summary>
            /// Missing keys fall back to the defaults written here; some counts are clamped to at
            /// least 1.
            /// </summary>
            internal Cfg(Dictionary<string, object> p)
            {
                Enabled = Rift.Config.RiftJson.GetBool(p, "mazeEnabled", false);
                MinPlayers = Rift.Config.RiftJson.GetInt(p, "mazeMinPlayers", 1);
                GroupSize = Mathf.Max(1, Rift.Config.RiftJson.GetInt(p, "mazeGroupSize", 3));
                Inner = (float)Rift.Config.RiftJson.GetNum(p, "fanInnerRadius", 18.0);
                Rings = Mathf.Max(1, Rift.Config.RiftJson.GetInt(p, "fanRings", 8));
                SplitRow = Rift.Config.RiftJson.GetInt(p, "fanSplitRow", 5);
                SectorsInner = Rift.Config.RiftJson.GetInt(p, "fanSectorsInner", 32);
                OuterMargin = (float)Rift.Config.RiftJson.GetNum(p, "mazeOuterMargin", 0.5);
                WallThickness = (float)Rift.Config.RiftJson.GetNum(p, "mazeWallThickness", 0.6);
                FloorTop = (float)Rift.Config.RiftJson.GetNum(p, "mazeFloorTop", 0.3);
                WallTop = (float)Rift.Config.RiftJson.GetNum(p, "mazeWallTop", 4.4);
                RoofThickness = (float)Rift.Config.RiftJson.GetNum(p, "mazeRoofThickness", 0.4);
                DeckTop = (float)Rift.Config.RiftJson.GetNum(p, "ledgeTop", 9.6);
                LiftRadius = (float)Rift.Config.RiftJson.GetNum(p, "bossPlatformRadius", 9.0);
                PathMin = Rift.Config.RiftJson.GetInt(p, "mazePathMinCells", 18);
                PathMax = Rift.Config.RiftJson.GetInt(p, "mazePathMaxCells", 28);
                JunctionMin = Rift.Config.RiftJson.GetInt(p, "mazeJunctionMin", 4);
                // JunctionMax and BranchMax are raised to their minimums when configured lower.
                JunctionMax = Mathf.Max(JunctionMin, Rift.Config.RiftJson.GetInt(p, "mazeJunctionMax", 7));
                TripleChance = (float)Rift.Config.RiftJson.GetNum(p, "mazeTripleChance", 0.30);
                BranchMin = Mathf.Max(1, Rift.Config.RiftJson.GetInt(p, "mazeBranchMinCells", 2));
                BranchMax = Mathf.Max(BranchMin, Rift.Config.RiftJson.GetInt(p, "mazeBranchMaxCells", 12));
                OpenMax = Rift.Config.RiftJson.GetInt(p, "mazeOpenMax", 84);
                River = (float)Rift.Config.RiftJson.GetNum(p, "mazeRiver", 0.75);
                EntranceMinGapDeg = Rift.Config.RiftJson.GetInt(p, "mazeEntranceMinGapDeg", 30);
                Tries = Mathf.Max(1, Rift.Config.RiftJson.GetInt(p, "mazeTries", 200));
                DesignSpeed = (float)Rift.Config.RiftJson.GetNum(p, "mazeDesignSpeed", 5.0);
                ExploreFactor = (float)Rift.Config.RiftJson.GetNum(p, "mazeExploreFactor", 1.3);
                DeadlineSeconds = (float)Rift.Config.RiftJson.GetNum(p, "mazeDeadlineSeconds", 40.0);
                TrapWaitMax = (float)Rift.Config.RiftJson.GetNum(p, "mazeTrapPathDelayMax", 6.0);
            }

            internal bool GridValid
            {
                get
                {
                    // These checks mirror Decode's row and sector limits; a split row of Rings + 1
                    // means no row doubles.
                    return SectorsInner >= 4 && SectorsInner % 4 == 0 && SectorsInner <= 360
                        && SplitRow >= 1 && SplitRow <= Rings + 1 && Rings <= MaxPlayers;
                }
            }
        }

        /// One wire layout. Cell bytes are a flat array, inner row first, sector order within a row:
        /// bit 0 = cell open, bit 1 = passage to the next sector, bit 2 = passage outward (to the first
        /// of the two cells past the split), bit 3 = passage outward to the second cell past the split.
        internal sealed class Layout
        {
            /// Per-quadrant entrance (outer row) / door (row 1) sector index.
            internal readonly int[] Entrance = new int[Quadrants];
            /// <summary>
            /// Door values index row 1 sectors and Entrance values index outer-row sectors, as
            /// Decode enforces.
            /// </summary>
            internal readonly int[] Door = new int[Quadrants];

            // ints parsed from the wire: lengths arrive in centimetres
            internal int Seed;
            /// <summary>
            /// Angle offset in degrees for sector 0, applied in every angle conversion.
            /// </summary>
            internal int BaseYaw;
            /// <summary>
            /// One bit per active quadrant, in the same form as GroupPlan.ActiveMask.
            /// </summary>
            internal int ActiveMask;
            internal int Rings;
            internal int SplitRow;
            internal int SectorsInner;
            internal int InnerCm;
            internal int RingWidthCm;
            internal int WallTopCm;
            internal int RoofThickCm;
            internal int FloorTopCm;
            internal int LiftRCm;
            /// <summary>
            /// Flat per-cell bytes indexed by Key; length is CellCount.
            /// </summary>
            internal byte[] Bits;

            /// <summary>
            /// Centimetre fields become metres by multiplying by 0.01.
            /// </summary>
            internal float Inner { get { return InnerCm * 0.01f; } }
            internal float RingWidth { get { return RingWidthCm * 0.01f; } }
            internal float MazeOuter { get { return (InnerCm + Rings * RingWidthCm) * 0.01f; } }
            internal float WallTop { get { return WallTopCm * 0.01f; } }
            internal float RoofThickness { get { return RoofThickCm * 0.01f; } }
            internal float FloorTop { get { return FloorTopCm * 0.01f; } }
            internal float LiftRadius { get { return LiftRCm * 0.01f; } }
            /// <summary>
            /// Underside of the roof; with 440 cm walls and a 40 cm roof this gives 4.0 m.
            /// </summary>
            internal float CeilingTop { get { return WallTop - RoofThickness; } }
            internal float ClearHeight { get { return CeilingTop - FloorTop; } }

            /// <summary>
            /// Rows from SplitRow outward have double the sector count.
            /// </summary>
            internal int SectorsAt(int row) { return row >= SplitRow ? SectorsInner * 2 : SectorsInner; }
            internal int PerQuadrant(int row) { return SectorsAt(row) / Quadrants; }
            internal float SectorDeg(int row) { return 360f / SectorsAt(row); }
            internal float RowInner(int row) { return (InnerCm + (row - 1) * RingWidthCm) * 0.01f; }
            /// <summary>
            /// RowOuter(row) equals RowInner(row + 1), so rows tile without gaps.
            /// </summary>
            internal float RowOuter(int row) { return (InnerCm + row * RingWidthCm) * 0.01f; }
            /// Open-deck radius.
            internal float DeckInner(float wallThickness) { return RowInner(1) - wallThickness; }

            /// Number of cells in the rows before `row`.
            internal int RowOffset(int row)
            {
                int o = 0;
                // With 32 inner sectors, SplitRow 5 and 8 rings, the offset of row 5 is 4 * 32 =
                // 128.
                for (int r = 1; r < row; r++) o += SectorsAt(r);
                return o;
            }

            /// <summary>
            /// For the same example: 128 + 4 * 64 = 384 cells.
            /// </summary>
            internal int CellCount { get { return RowOffset(Rings + 1); } }
            /// <summary>
            /// Key(5, 3) = 128 + 3 = 131.
            /// </summary>
            internal int Key(int row, int sector) { return RowOffset(row) + sector; }

            internal void FromKey(int key, out int row, out int sector)
            {
                row = 1;
                // The loop stops at the last row, so a key beyond CellCount yields a sector past
                // that row's range.
                while (row < Rings && key >= SectorsAt(row))
                {
                    key -= SectorsAt(row);
                    row++;
                }
                sector = key;
            }
        }

        internal sealed class QuadStats
        {
            internal int OpenCells;
            internal int Passages;
            internal int PathCells;
            internal int Junctions;
            internal int Leaves;
            internal float PathMeters;
            internal bool Reachable;
            internal bool Connected;
            /// <summary>
            /// -1 matches DoorCell's value for a door outside the quadrant.
            /// </summary>
            internal int Door = -1;
            internal bool EndsClean = true;
            internal readonly List<int> BranchSizes = new List<int>();
            internal readonly List<int> BranchesPerJunction = new List<int>();
            internal readonly List<int> Path = new List<int>();
        }

        internal sealed class GroupPlan
        {
            internal int Groups;
            internal int ActiveMask;
            internal string Fallback;
            internal int[] GroupOfPlayer = new int[0];
            internal int[] QuadrantOfGroup = new int[0];
            internal int[] SizeOfGroup = new int[0];

            internal static GroupPlan Make(Cfg cfg, int players, float floorR, int seed)
            {
                GroupPlan g = new GroupPlan();
                // On fallback the plan returns with zero groups and empty arrays.
                g.Fallback = FallbackReason(cfg, players, floorR);
                if (g.Fallback != null)
                    return g;
                // The rng is derived only from seed, so equal seed and player count give the same
                // plan.
                System.Random rng = new System.Random(seed * 1103515245 + 12345);
                // Ceiling division capped at 4 groups; 10 players with a group size of 3 gives 4,
                // and 16 gives 6, clamped to 4.
                int groups = Mathf.Clamp((players + cfg.GroupSize - 1) / cfg.GroupSize, 1, Quadrants);
                int[] order = Identity(players);
                int[] quads = Identity(Quadrants);
                // Shuffling both arrays randomizes which players share a group and which quadrants
                // are used.
                Shuffle(rng, order);
                Shuffle(rng, quads);
                g.Groups = groups;
                g.GroupOfPlayer = new int[players];
                g.QuadrantOfGroup = new int[groups];
                g.SizeOfGroup = new int[groups];
                int next = 0;
                for (int i = 0; i < groups; i++)
                {
                    g.QuadrantOfGroup[i] = quads[i];
                    // Sets one bit per used quadrant, in the same form as Layout.ActiveMask.
                    g.ActiveMask |= 1 << quads[i];
                    // 10 players in 4 groups gives sizes 3, 3, 2, 2.
                    g.SizeOfGroup[i] = players / groups + (i < players % groups ? 1 : 0); // sizes differ by <= 1
                    // Players are taken in shuffled order, so group membership follows the shuffle
                    // rather than player index.
                    for (int j = 0; j < g.SizeOfGroup[i]; j++) g.GroupOfPlayer[order[next++]] = i;
                }
                return g;
            }
        }
    }
}
