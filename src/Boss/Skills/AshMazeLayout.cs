/*
 * Builds, validates, serializes and queries a seeded polar maze on an annulus, split into four
 * quadrants. Cfg reads tuning values, FallbackReason decides whether the maze can run at all, and
 * GroupPlan spreads players over shuffled quadrants. Generate fills Layout.Bits quadrant by
 * quadrant with BuildQuadrant, which uses FindPath, PickJunction, GrowBranch and Link, and then
 * accepts the result only if Check, backed by Analyze, finds no faults. Encode and Decode turn a
 * Layout into a pipe-separated string and back. CellAt, HasWall, IsInsideSolid and the other
 * queries read the same Bits array at runtime.
 */
namespace Rift.Boss.Skills;

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using UnityEngine;

/// <summary>
/// Pure maze geometry model for the ash phase-2 maze. Unity Mathf only.
///
/// The maze is Sectors x Rings cells on the floor disc: row 0 is the lane, rows 1..Rings are
/// maze rings. It is split into 4 independent quadrants; each has exactly one lane door and one
/// entrance in the outer ring, joined by a unique open path, with short branches off junctions
/// along it, so the quadrant's open cells form a tree.
/// </summary>
internal static class AshMazeLayout
{
    /// <summary>
    /// Sets how many sectors must divide evenly, the size of Entrance, and the four bits of
    /// ActiveMask.
    /// </summary>
    internal const int Quadrants = 4;
    /// <summary>
    /// FallbackReason rejects any player count above this.
    /// </summary>
    internal const int MaxPlayers = 16;
    /// <summary>
    /// Written as the first field by Encode; Decode returns null when it differs.
    /// </summary>
    private const string Version = "M1";
    /// <summary>
    /// Extra angular padding, in metres before conversion to an angle, used only by ValidDoors and
    /// not when BuildQuadrant opens lane cells.
    /// </summary>
    private const float WallClearance = 0.2f;
    /// <summary>
    /// Minimum radial width per ring that FallbackReason requires of the band.
    /// </summary>
    private const float MinCellMeters = 3.5f;
    /// <summary>
    /// OnLaneStairs treats a foot at least this far above FloorTop as standing on the stairs.
    /// </summary>
    internal const float StairClimbHeight = 0.8f;
    /// <summary>
    /// Total recursive expansions one FindPath call may make for a single try; it is shared by
    /// reference across the whole recursion.
    /// </summary>
    private const int PathSearchBudget = 20000;

    // ints only, so a layout round-trips through Encode/Decode exactly. Lengths are centimetres.
    internal sealed class Layout
    {
        /// <summary>
        /// Kept so Encode can carry it; none of the query methods read it.
        /// </summary>
        internal int Seed;
        /// <summary>
        /// Degrees in 0..359 after Generate normalises it; it rotates sector 0 away from the +x
        /// axis in CellAt, IsInsideSolid and EntrancePoint.
        /// </summary>
        internal int BaseYaw;
        /// <summary>
        /// Holds one bit per quadrant; Decode accepts only 0..15, and no method here reads it.
        /// </summary>
        internal int ActiveMask;
        internal int Rings;
        internal int Sectors;
        /// <summary>
        /// Centimetre integers for the lane, rings and heights; the float properties below divide
        /// them by 100.
        /// </summary>
        internal int LaneInnerCm, LaneCm, RingWidthCm, WallTopCm, RoofThickCm, FloorTopCm;
        // bit0 open, bit1 passage to (row, sector+1), bit2 passage to (row+1, sector); rows 0..Rings
        internal byte[] Bits;
        internal readonly int[] Entrance = new int[Quadrants];   // global, in the outer ring
        internal float LaneInner  => LaneInnerCm * 0.01f;
        internal float LaneOuter  => (LaneInnerCm + LaneCm) * 0.01f;
        internal float RingWidth  => RingWidthCm * 0.01f;
        /// <summary>
        /// Outer radius of the last ring, for example 24 m + 4 m + 3 * 4.2 m = 40.6 m.
        /// </summary>
        internal float MazeOuter  => (LaneInnerCm + LaneCm + Rings * RingWidthCm) * 0.01f;
        internal float WallTop       => WallTopCm * 0.01f;
        internal float RoofThickness => RoofThickCm * 0.01f;
        internal float FloorTop      => FloorTopCm * 0.01f;
        /// <summary>
        /// Vertical room between floor top and the roof underside; the defaults give 4.4 - 0.4 -
        /// 0.3 = 3.7 m.
        /// </summary>
        internal float ClearHeight   => WallTop - RoofThickness - FloorTop;
        /// <summary>
        /// Decode never sets this, so a decoded layout has 0 here unless a caller fills it in.
        /// </summary>
        internal float StairBand;   // not encoded
        /// <summary>
        /// Assumes Sectors divides by Quadrants, which Generate, Check and Decode all enforce.
        /// </summary>
        internal int PerQuadrant => Sectors / Quadrants;
        internal float SectorDeg => 360f / Sectors;
        /// <summary>
        /// Row 0 is the lane and rows 1..Rings are rings of equal width; with LaneInner 20,
        /// LaneOuter 24 and width 5, row 2 spans 29..34 m.
        /// </summary>
        internal float RowInner(int row) => row == 0 ? LaneInner : LaneOuter + (row - 1) * RingWidth;
        internal float RowOuter(int row) => row == 0 ? LaneOuter : LaneOuter + row * RingWidth;
    }

    /// <summary>
    /// Filled by Analyze for one quadrant. Door is a global lane sector or -1, while Path holds
    /// local indices from entrance to door. EndsClean keeps its default true when the door cannot
    /// be reached.
    /// </summary>
    internal sealed class QuadStats
    {
        internal int OpenCells;
        internal int Passages;
        internal int PathCells;
        internal int Junctions;
        internal float PathMeters;
        internal bool Reachable;
        internal bool Connected;
        internal int Door = -1;
        internal bool EndsClean = true;
        internal readonly List<int> BranchSizes = new List<int>();
        internal readonly List<int> BranchesPerJunction = new List<int>();
        internal readonly List<int> Path = new List<int>();
    }

    internal sealed class GroupPlan
    {
        /// <summary>
        /// When non-null, Make returns at once and every array stays empty with Groups 0.
        /// </summary>
        internal string Fallback;
        internal int Groups;
        internal int ActiveMask;
        internal int[] GroupOfPlayer = new int[0];
        internal int[] QuadrantOfGroup = new int[0];
        internal int[] SizeOfGroup = new int[0];

        /// <summary>
        /// Groups is ceil(players / GroupSize) clamped to 1..4, and sizes differ by at most one.
        /// For example, 7 players with GroupSize 3 give 3 groups of 3, 2 and 2 on the first three
        /// shuffled quadrants.
        /// </summary>
        internal static GroupPlan Make(Cfg cfg, int players, float floorR, int seed)
        {
            GroupPlan plan = new GroupPlan { Fallback = FallbackReason(cfg, players, floorR) };
            if (plan.Fallback != null) return plan;

            // Scrambles the seed, so this stream does not match a System.Random built on the raw
            // value.
            System.Random rng = new System.Random(seed * 1103515245 + 12345);
            // The clamp means groups grow beyond GroupSize once players exceed 4 * GroupSize.
            int groups = Mathf.Clamp((players + cfg.GroupSize - 1) / cfg.GroupSize, 1, Quadrants);
            int[] order = Identity(players);
            int[] quads = Identity(Quadrants);
            // Shuffling both the player order and the quadrant order makes the membership and
            // placement of each group depend on the seed.
            Shuffle(rng, order);
            Shuffle(rng, quads);
            plan.Groups = groups;
            plan.GroupOfPlayer = new int[players];
            plan.QuadrantOfGroup = new int[groups];
            plan.SizeOfGroup = new int[groups];
            int next = 0;
            for (int g = 0; g < groups; g++)
            {
                plan.QuadrantOfGroup[g] = quads[g];
                plan.ActiveMask |= 1 << quads[g];
                // The first players % groups groups take one extra player, so the sizes always sum
                // to players.
                plan.SizeOfGroup[g] = players / groups + (g < players % groups ? 1 : 0);
                // Walks the shuffled order with a single cursor, so each player is assigned
                // exactly once.
                for (int k = 0; k < plan.SizeOfGroup[g]; k++)
                    plan.GroupOfPlayer[order[next++]] = g;
            }
            return plan;
        }
    }

    /// <summary>
    /// Reads every value from a parsed dictionary with a default, and clamps the counts the
    /// generator divides by or passes to Random.Next.
    /// </summary>
    internal sealed class Cfg
    {
        internal readonly bool Enabled;
        internal readonly int MinPlayers, GroupSize, Rings, Sectors, PathMin, PathMax,
                              JunctionMin, JunctionMax, BranchMin, BranchMax, EntranceMinGap, Tries;
        internal readonly float LedgeOuterInset, LaneWidth, StairGap, OuterMargin, WallThickness, FloorTop,
            WallTop, RoofThickness, LavaHoldHeight, DesignSpeed, TripleChance,
            ExpandWarnSeconds, TimeoutDamagePercent, RescueFeatherSeconds, PoisonGrace,
            StepRadius, StepPitch;
        internal readonly int StairTiles;   // round(ledgeTop / stepRise) - 1
        internal Cfg(Dictionary<string, object> p)
        {
            Enabled       = Rift.Config.RiftJson.GetBool(p, "mazeEnabled", false);
            MinPlayers    = Rift.Config.RiftJson.GetInt(p, "mazeMinPlayers", 1);
            // At least 1, because GroupPlan.Make divides by it.
            GroupSize     = Mathf.Max(1, Rift.Config.RiftJson.GetInt(p, "mazeGroupSize", 3));
            LedgeOuterInset = (float)Rift.Config.RiftJson.GetNum(p, "mazeLedgeOuterInset", 0.0);
            LaneWidth     = (float)Rift.Config.RiftJson.GetNum(p, "mazeLaneWidth", 4.0);
            StairGap      = (float)Rift.Config.RiftJson.GetNum(p, "mazeStairGap", 0.6);
            OuterMargin   = (float)Rift.Config.RiftJson.GetNum(p, "mazeOuterMargin", 0.5);
            Rings         = Mathf.Max(1, Rift.Config.RiftJson.GetInt(p, "mazeRings", 3));
            // Raised to at least Quadrants, but not rounded; divisibility by 4 is checked
            // separately.
            Sectors       = Mathf.Max(Quadrants, Rift.Config.RiftJson.GetInt(p, "mazeSectors", 60));
            WallThickness = (float)Rift.Config.RiftJson.GetNum(p, "mazeWallThickness", 0.6);
            FloorTop      = (float)Rift.Config.RiftJson.GetNum(p, "mazeFloorTop", 0.3);
            WallTop       = (float)Rift.Config.RiftJson.GetNum(p, "mazeWallTop", 4.4);
            RoofThickness = (float)Rift.Config.RiftJson.GetNum(p, "mazeRoofThickness", 0.4);
            LavaHoldHeight = (float)Rift.Config.RiftJson.GetNum(p, "mazeLavaHoldHeight", 0.15);
            DesignSpeed   = (float)Rift.Config.RiftJson.GetNum(p, "mazeDesignSpeed", 5.0);
            PathMin       = Rift.Config.RiftJson.GetInt(p, "mazePathMinCells", 7);
            PathMax       = Rift.Config.RiftJson.GetInt(p, "mazePathMaxCells", 12);
            JunctionMin   = Rift.Config.RiftJson.GetInt(p, "mazeJunctionMin", 2);
            // Never below JunctionMin, so the Random.Next argument in BuildQuadrant stays
            // positive; BranchMax below does the same for GrowBranch.
            JunctionMax   = Mathf.Max(JunctionMin, Rift.Config.RiftJson.GetInt(p, "mazeJunctionMax", 3));
            TripleChance  = (float)Rift.Config.RiftJson.GetNum(p, "mazeTripleChance", 0.30);
            BranchMin     = Mathf.Max(1, Rift.Config.RiftJson.GetInt(p, "mazeBranchMinCells", 2));
            BranchMax     = Mathf.Max(BranchMin, Rift.Config.RiftJson.GetInt(p, "mazeBranchMaxCells", 6));
            EntranceMinGap = Rift.Config.RiftJson.GetInt(p, "mazeEntranceMinSectorGap", 5);
            Tries         = Mathf.Max(1, Rift.Config.RiftJson.GetInt(p, "mazeTries", 200));
            ExpandWarnSeconds = (float)Rift.Config.RiftJson.GetNum(p, "expandWarnSeconds", 2.0);
            TimeoutDamagePercent = (float)Rift.Config.RiftJson.GetNum(p, "mazeTimeoutDamagePercent", 0.10);
            RescueFeatherSeconds = (float)Rift.Config.RiftJson.GetNum(p, "mazeRescueFeatherSeconds", 4.0);
            PoisonGrace   = (float)Rift.Config.RiftJson.GetNum(p, "poisonGraceSeconds", 12.0);
            StepRadius    = (float)Rift.Config.RiftJson.GetNum(p, "stepRadius", 1.4);
            StepPitch     = (float)Rift.Config.RiftJson.GetNum(p, "stepPitch", 3.6);
            // The 0.1 floor keeps the StairTiles division finite.
            float stairRise = Mathf.Max(0.1f, (float)Rift.Config.RiftJson.GetNum(p, "stepRise", 0.6));
            float ledgeTop  = (float)Rift.Config.RiftJson.GetNum(p, "ledgeTop", 12.0);
            // With ledgeTop 12 and rise 0.6 this gives round(20) - 1 = 19; it never drops below 1.
            StairTiles    = Mathf.Max(1, Mathf.RoundToInt(ledgeTop / stairRise) - 1);
        }
        internal float LaneInner(float floorR) => floorR - LedgeOuterInset;
        /// <summary>
        /// Radius of the stair step centres, for example floorR 30 and inset 15 give 15 + 0.6 + 1.4
        /// = 17.
        /// </summary>
        internal float StairBand(float floorR) => LaneInner(floorR) + StairGap + StepRadius;
    }
    /// <summary>
    /// Returns the first failing reason as text, or null when the maze can be used; checks run in
    /// the order shown, so a disabled maze reports only that.
    /// </summary>
    internal static string FallbackReason(Cfg cfg, int players, float floorR)
    {
        if (!cfg.Enabled) return "mazeEnabled false";
        if (cfg.LedgeOuterInset <= 0f) return "mazeLedgeOuterInset 0";
        if (players < cfg.MinPlayers) return "players below mazeMinPlayers";
        if (players > MaxPlayers) return "players above " + MaxPlayers;
        if (cfg.Sectors % Quadrants != 0) return "mazeSectors not divisible by 4";
        // The band is LedgeOuterInset wide and must hold the lane plus Rings * MinCellMeters; with
        // the defaults it needs at least 4 + 3 * 3.5 = 14.5 m.
        if (floorR - cfg.LaneInner(floorR) < cfg.LaneWidth + cfg.Rings * MinCellMeters)
            return "band too narrow";
        // Both directions must offer a door, because BuildQuadrant picks a direction at random and
        // gives up when that list is empty.
        if (ValidDoors(cfg, floorR, +1).Count == 0 || ValidDoors(cfg, floorR, -1).Count == 0)
            return "stair arc does not fit a quadrant";
        return null;
    }
    // Local sector slots S whose stair arc, running from (S+0.5)*p towards dir over StairTiles-1
    // step pitches, stays inside the quadrant [0, 360/Quadrants). dir is -1 or +1. The arc's
    // half-width is widened by the wall half-thickness plus a clearance.
    internal static List<int> ValidDoors(Cfg cfg, float floorR, int dir)
    {
        List<int> doors = new List<int>();
        if (cfg.Sectors % Quadrants != 0) return doors;
        int per = cfg.Sectors / Quadrants;
        float sector = 360f / cfg.Sectors;
        float band = cfg.StairBand(floorR);
        // Converts the step chord into a central angle, 2 * asin(pitch / 2R); for R = 26 and pitch
        // 3.6 that is about 7.94 degrees. The Min(1) keeps Asin defined when the band is smaller
        // than the chord.
        float pitch = 2f * Mathf.Asin(Mathf.Min(1f, cfg.StepPitch / (2f * band))) * Mathf.Rad2Deg;
        float half = Mathf.Asin(Mathf.Min(1f, (cfg.StepRadius + cfg.WallThickness * 0.5f + WallClearance) / band))
                     * Mathf.Rad2Deg;
        float span = (cfg.StairTiles - 1) * pitch;
        for (int s = 0; s < per; s++)
        {
            float mid = (s + 0.5f) * sector;
            float far = mid + dir * span;
            // The 0.0001-degree tolerance lets an arc that ends exactly on the quadrant edge count
            // as fitting.
            if (Mathf.Min(mid, far) - half < -0.0001f
                || Mathf.Max(mid, far) + half > per * sector + 0.0001f) continue;
            doors.Add(s);
        }
        return doors;
    }
    /// <summary>
    /// Returns null when sectors do not split into quadrants, when any quadrant exhausts its tries,
    /// or when Check reports any fault.
    /// </summary>
    internal static Layout Generate(Cfg cfg, int seed, float floorR, int baseYaw, int activeMask)
    {
        if (cfg.Sectors % Quadrants != 0) return null;

        Layout l = new Layout();
        l.Seed = seed;
        // Double modulo keeps negative yaws positive, for example -30 becomes 330.
        l.BaseYaw = ((baseYaw % 360) + 360) % 360;
        l.ActiveMask = activeMask;
        l.Rings = cfg.Rings;
        l.Sectors = cfg.Sectors;
        l.LaneInnerCm = Mathf.RoundToInt(cfg.LaneInner(floorR) * 100f);
        l.LaneCm = Mathf.RoundToInt(cfg.LaneWidth * 100f);
        l.WallTopCm = Mathf.RoundToInt(cfg.WallTop * 100f);
        l.RoofThickCm = Mathf.RoundToInt(cfg.RoofThickness * 100f);
        l.FloorTopCm = Mathf.RoundToInt(cfg.FloorTop * 100f);
        l.StairBand = cfg.StairBand(floorR);
        // Uses the already-rounded lane centimetres, so ring widths match what Encode stores.
        float mazeSpan = floorR - cfg.OuterMargin - (l.LaneInnerCm + l.LaneCm) * 0.01f;
        // Truncates to whole centimetres; the +0.001 stops a value like 419.9999 from dropping to
        // 419, so 12.6 m over 3 rings gives 420.
        l.RingWidthCm = (int)Math.Floor(mazeSpan / cfg.Rings * 100f + 0.001f);
        // Row-major storage: a cell sits at row * Sectors + sector, with the lane in row 0.
        l.Bits = new byte[(cfg.Rings + 1) * cfg.Sectors];

        // One generator serves all four quadrants in order 0..3, so each quadrant depends on how
        // much the earlier ones consumed.
        System.Random rng = new System.Random(seed);
        for (int q = 0; q < Quadrants; q++)
            if (!BuildQuadrant(rng, cfg, l, floorR, q)) return null;
        return Check(l, cfg, null) == 0 ? l : null;
    }
    /// <summary>
    /// Works on local indices of one quadrant's ring grid, where local row 0 is ring 1. Neighbours
    /// never wrap across the quadrant edge or reach the lane.
    /// </summary>
    private static void Neighbors(int idx, int per, int rings, List<int> into)
    {
        into.Clear();
        int row = idx / per, sec = idx % per;
        if (sec > 0) into.Add(idx - 1);
        if (sec + 1 < per) into.Add(idx + 1);
        if (row > 0) into.Add(idx - per);
        if (row + 1 < rings) into.Add(idx + per);
    }
    /// <summary>
    /// Depth-first search for a simple path of exactly len cells from cur to goal, trying
    /// neighbours in shuffled order. On success path and vis hold the route; on failure both are
    /// restored before returning.
    /// </summary>
    private static bool FindPath(System.Random rng, int per, int rings, int cur, int goal,
                                 int len, bool[] vis, List<int> path, ref int budget)
    {
        path.Add(cur); vis[cur] = true;
        // Reaching goal with the wrong count is not success; the goal cell is then not expanded,
        // and the search backtracks.
        if (path.Count == len && cur == goal) return true;
        int left = len - path.Count;
        // Prune once the budget is spent or the goal is farther (Manhattan) than the cells left.
        if (cur != goal && left > 0 && --budget > 0 && Mathf.Abs(cur / per - goal / per) + Mathf.Abs(cur % per - goal % per) <= left)
        {
            List<int> nb = new List<int>();
            Neighbors(cur, per, rings, nb);
            Shuffle(rng, nb);
            foreach (int next in nb)
                if (!vis[next] && FindPath(rng, per, rings, next, goal, len, vis, path, ref budget)) return true;
        }
        path.RemoveAt(path.Count - 1); vis[cur] = false;
        return false;
    }
    // Junctions sit at least 3 path steps apart and need 'need' free neighbours.
    private static int PickJunction(List<int> interior, List<int> picked, List<int> path, bool[] used, int per, int rings, int need)
    {
        List<int> nb = new List<int>();
        foreach (int i in interior)
        {
            bool spaced = true;
            // Spacing compares positions along the path, not grid distance.
            foreach (int p in picked) if (Mathf.Abs(i - p) < 3) spaced = false;
            if (!spaced) continue;
            Neighbors(path[i], per, rings, nb);
            if (nb.Count(x => !used[x]) >= need) return i;
        }
        return -1;
    }
    // A branch that stays under BranchMin releases its cells and adds no edges.
    private static bool GrowBranch(System.Random rng, Cfg cfg, int per, int rings, bool[] used,
                                   List<int[]> edges, int j, int first)
    {
        List<int> cells = new List<int> { first };
        List<int[]> e = new List<int[]> { new[] { j, first } };
        // Target size is uniform in BranchMin..BranchMax.
        int target = cfg.BranchMin + rng.Next(cfg.BranchMax - cfg.BranchMin + 1);
        List<int> nb = new List<int>();
        // The 200-step cap ends growth when every branch cell is boxed in by used cells.
        for (int g = 0; cells.Count < target && g < 200; g++)
        {
            int host = cells[rng.Next(cells.Count)];
            Neighbors(host, per, rings, nb);
            nb.RemoveAll(x => used[x]);
            if (nb.Count == 0) continue;
            int pick = nb[rng.Next(nb.Count)];
            used[pick] = true; cells.Add(pick); e.Add(new[] { host, pick });
        }
        // Releasing includes first, so a failed branch leaves used exactly as before the caller
        // reserved it.
        if (cells.Count < cfg.BranchMin)
        {
            foreach (int c in cells) used[c] = false;
            return false;
        }
        edges.AddRange(e);
        return true;
    }
    // Local cell indices (row-1, sector in quadrant) -> passage bit on the lower cell.
    private static void Link(Layout l, int baseSec, int per, int a, int b)
    {
        int ra = a / per + 1, sa = baseSec + a % per;
        int rb = b / per + 1, sb = baseSec + b % per;
        if (ra == rb) l.Bits[ra * l.Sectors + Math.Min(sa, sb)] |= 2;
        else          l.Bits[Math.Min(ra, rb) * l.Sectors + (ra < rb ? sa : sb)] |= 4;
    }
    // Writes one quadrant; returns false when no try succeeds.
    private static bool BuildQuadrant(System.Random rng, Cfg cfg, Layout l, float floorR, int q)
    {
        int per = l.PerQuadrant, rings = l.Rings, sectors = l.Sectors;
        int baseSec = q * per, cells = rings * per;

        for (int retry = 0; retry < cfg.Tries; retry++)
        {
            // Clears rows 0..Rings of this quadrant only, so a failed try leaves no stray bits
            // while other quadrants keep theirs.
            for (int row = 0; row <= rings; row++)
                for (int s = 0; s < per; s++)
                    l.Bits[row * sectors + baseSec + s] = 0;

            // dir is a coin flip.
            int dir = rng.Next(2) == 0 ? -1 : 1;
            List<int> valid = ValidDoors(cfg, floorR, dir);
            // Returns rather than retrying, so an empty list for the chosen direction ends this
            // quadrant and the whole Generate call.
            if (valid.Count == 0) return false;
            // j is the local door sector; the path ends in ring 1 above it.
            int j = valid[rng.Next(valid.Count)];

            // Entrance outer-ring cell: at least EntranceMinGap sectors from j, and reachable
            // within PathMax cells.
            List<int> entrances = new List<int>();
            for (int s = 0; s < per; s++)
            {
                int gap = Math.Abs(s - j);
                // Keeps only entrances where even the shortest allowed path still fits within
                // PathMax.
                if (gap >= cfg.EntranceMinGap && MinLength(cfg, rings, gap) <= cfg.PathMax) entrances.Add(s);
            }
            if (entrances.Count == 0) continue;
            int sEntrance = entrances[rng.Next(entrances.Count)];
            int h = MinLength(cfg, rings, Math.Abs(sEntrance - j));
            // Adds an even number of cells to h, keeping the parity FindPath needs. For example, h
            // 9 and PathMax 12 allow 9 or 11.
            int len = h + 2 * rng.Next((cfg.PathMax - h) / 2 + 1);

            // Local index of the entrance cell in the outermost ring.
            int start = (rings - 1) * per + sEntrance;
            int goal = j;
            List<int> path = new List<int>();
            int budget = PathSearchBudget;
            if (!FindPath(rng, per, rings, start, goal, len, new bool[cells], path, ref budget)) continue;

            bool[] used = new bool[cells];
            List<int[]> edges = new List<int[]>();
            for (int i = 0; i < path.Count; i++)
            {
                used[path[i]] = true;
                if (i > 0) edges.Add(new[] { path[i - 1], path[i] });
            }

            List<int> interior = new List<int>();
            // Excludes both ends, so the entrance and door stay leaves, which Analyze checks as
            // EndsClean.
            for (int i = 1; i < path.Count - 1; i++) interior.Add(i);
            Shuffle(rng, interior);
            // Junction count is uniform in JunctionMin..JunctionMax before any placement.
            int planned = cfg.JunctionMin + rng.Next(cfg.JunctionMax - cfg.JunctionMin + 1);
            List<int> diverge = new List<int>();   // interior path indices
            List<bool> triple = new List<bool>();
            for (int placed = 0; placed < planned; placed++)
            {
                bool wants3 = rng.NextDouble() < cfg.TripleChance;
                int pick = PickJunction(interior, diverge, path, used, per, rings, wants3 ? 2 : 1);
                // A junction that cannot take two branches is retried as a single-branch one
                // before giving up.
                if (pick < 0 && wants3) { wants3 = false;
                    pick = PickJunction(interior, diverge, path, used, per, rings, 1); }
                if (pick < 0) break;
                diverge.Add(pick); triple.Add(wants3);
            }
            // Too few junctions found means a fresh try; this consumes random numbers and changes
            // later quadrants.
            if (diverge.Count < cfg.JunctionMin) continue;

            List<int> nb = new List<int>();
            bool ok = true;
            for (int d = 0; d < diverge.Count && ok; d++)
            {
                int host = path[diverge[d]];
                Neighbors(host, per, rings, nb);
                nb.RemoveAll(x => used[x]);
                Shuffle(rng, nb);
                // Wants two first cells for a triple and one otherwise, limited by what is still
                // free.
                int want = Math.Min(triple[d] ? 2 : 1, nb.Count);
                if (want == 0) { ok = false; break; }
                List<int> firsts = nb.GetRange(0, want);
                // Reserve every first step up front, so the second branch at this junction never
                // grows out of a cell the first one already owns.
                foreach (int f in firsts) used[f] = true;
                for (int k = 0; k < want; k++)
                {
                    if (!GrowBranch(rng, cfg, per, rings, used, edges, host, firsts[k]) && k == 0) { ok = false; break; }
                    // A failed SECOND branch is not fatal: the first one already attaches where planned.
                }
            }
            if (!ok) continue;

            // Converts local index i back to global row i / per + 1 and sector baseSec + i % per.
            for (int i = 0; i < cells; i++)
                if (used[i]) l.Bits[(i / per + 1) * sectors + baseSec + i % per] |= 1;
            foreach (int[] e in edges) Link(l, baseSec, per, e[0], e[1]);

            // Open the ring-0 lane cells under the stair arc from j.
            float band = cfg.StairBand(floorR);
            float sector = l.SectorDeg;
            float pitch = 2f * Mathf.Asin(Mathf.Min(1f, cfg.StepPitch / (2f * band))) * Mathf.Rad2Deg;
            float half = Mathf.Asin(Mathf.Min(1f, cfg.StepRadius / band)) * Mathf.Rad2Deg;
            float c = (j + 0.5f) * sector;
            float far = c + dir * (cfg.StairTiles - 1) * pitch;
            float lo = Mathf.Min(c, far) - half, hi = Mathf.Max(c, far) + half;
            // Opens every lane sector that overlaps the arc even partly.
            for (int s = 0; s < per; s++)
                if (s * sector < hi && (s + 1) * sector > lo)
                    l.Bits[baseSec + s] |= 1;

            // Join neighbouring open lane cells.
            for (int s = 0; s + 1 < per; s++)
                if ((l.Bits[baseSec + s] & 1) != 0 && (l.Bits[baseSec + s + 1] & 1) != 0) l.Bits[baseSec + s] |= 2;

            // Bit 4 on the lane cell joins the lane to ring 1 at the door sector, and it is the
            // only radial passage out of the lane.
            l.Bits[baseSec + j] |= 4;   // lane door

            // Stored as a global sector so queries need not know the quadrant base.
            l.Entrance[q] = baseSec + sEntrance;
            return true;
        }
        return false;
    }
    /// <summary>
    /// Shortest path length is rings - 1 radial steps plus gap sideways steps plus the start cell.
    /// The result is at least PathMin with the same parity as h, because every step flips the
    /// checkerboard colour. For rings 3 and PathMin 7, gap 2 gives 7 and gap 3 gives 8.
    /// </summary>
    private static int MinLength(Cfg cfg, int rings, int sectorGap)
    {
        int h = rings - 1 + sectorGap + 1;                  // cells on the shortest path
        int len = Mathf.Max(cfg.PathMin, h);
        return (len - h) % 2 == 0 ? len : len + 1;          // same parity as h
    }
    private static bool Open(Layout l, int row, int sector)
    {
        // An odd byte means bit 0, the open flag, is set.
        return l.Bits[row * l.Sectors + sector] % 2 == 1;
    }
    /// <summary>
    /// Returns the number of faults and, when errs is non-null, adds one message per fault;
    /// Generate passes null and only needs zero.
    /// </summary>
    internal static int Check(Layout l, Cfg cfg, List<string> errs)
    {
        int bad = 0;
        void Bad(string reason) { bad++; if (errs != null) errs.Add(reason); }

        // A malformed shape stops here, because every later index assumes this size.
        if (l == null || l.Bits == null || l.Rings < 1 || l.Sectors <= 0 || l.Sectors % Quadrants != 0
            || l.Bits.Length != (l.Rings + 1) * l.Sectors)
        {
            Bad("layout shape invalid");
            return bad;
        }
        int sectors = l.Sectors, per = l.PerQuadrant, rings = l.Rings;
        for (int row = 0; row <= rings; row++)
            for (int s = 0; s < sectors; s++)
            {
                int b = l.Bits[row * sectors + s];
                if ((b & 1) == 0 && (b & 6) != 0)
                    Bad(string.Format("closed cell has passage ({0},{1})", row, s));
                if ((b & 2) != 0)
                {
                    // Bit 2 on a quadrant's last sector would join two quadrants, and this also
                    // covers the lane.
                    if (s % per == per - 1) Bad(string.Format("passage crosses quadrant boundary ({0},{1})", row, s));
                    else if (!Open(l, row, s + 1)) Bad(string.Format("passage into closed cell ({0},{1}+1)", row, s));
                }
                if ((b & 4) != 0)
                {
                    // Bit 4 on the outermost ring has no row beyond it.
                    if (row == rings) Bad(string.Format("outer wall opened ({0},{1})", row, s));
                    else if (!Open(l, row + 1, s)) Bad(string.Format("passage into closed cell ({0}+1,{1})", row, s));
                }
            }

        for (int q = 0; q < Quadrants; q++)
        {
            int baseSec = q * per;
            int doors = 0;
            for (int s = baseSec; s < baseSec + per; s++)
                if ((l.Bits[s] & 4) != 0) doors++;
            if (doors != 1) Bad(string.Format("quadrant {0}: lane door count {1} != 1", q, doors));

            QuadStats st = Analyze(l, q);
            // Without a door the remaining checks have no target; the bad count already came from
            // the lane door check.
            if (st.Door < 0) continue;
            if (!Open(l, 0, st.Door) || !Open(l, 1, st.Door))
                Bad(string.Format("quadrant {0}: door cell closed", q));
            int ent = l.Entrance[q];
            if (ent < baseSec || ent >= baseSec + per || !Open(l, rings, ent))
            {
                Bad(string.Format("quadrant {0}: entrance not an open outer-ring cell", q));
                continue;
            }
            // Compares global sectors; both lie in the same quadrant here, so this equals the
            // local gap used in BuildQuadrant.
            if (Math.Abs(ent - st.Door) < cfg.EntranceMinGap)
                Bad(string.Format("quadrant {0}: entrance too close to door", q));
            if (!st.Reachable)
            {
                Bad(string.Format("quadrant {0}: entrance cannot reach door", q));
                continue;
            }
            if (!st.Connected)
                Bad(string.Format("quadrant {0}: open cells not all connected", q));
            // The open cells are connected here, so they form a tree exactly when passages equal
            // cells minus one; Analyze counts ring passages only, not the lane door link.
            if (st.OpenCells - 1 != st.Passages)
                Bad(string.Format("quadrant {0}: not a tree (open {1}, passages {2})", q, st.OpenCells, st.Passages));
            if (!st.EndsClean)
                Bad(string.Format("quadrant {0}: entrance/door has a branch", q));
            if (st.PathCells < cfg.PathMin || st.PathCells > cfg.PathMax)
                Bad(string.Format("quadrant {0}: path {1} cells out of range", q, st.PathCells));
            // Walking time at DesignSpeed must fit the poison grace; 40 m at 5 m/s is 8 s, under
            // the default 12.
            if (cfg.DesignSpeed > 0f && st.PathMeters / cfg.DesignSpeed > cfg.PoisonGrace)
                Bad(string.Format("quadrant {0}: path {1:0.0}m exceeds grace at design speed", q, st.PathMeters));
            if (st.Junctions < cfg.JunctionMin || st.Junctions > cfg.JunctionMax)
                Bad(string.Format("quadrant {0}: {1} junctions out of range", q, st.Junctions));
            foreach (int n in st.BranchesPerJunction)
                if (n < 1 || n > 2) Bad(string.Format("quadrant {0}: junction has {1} branches", q, n));
            foreach (int size in st.BranchSizes)
                if (size < cfg.BranchMin || size > cfg.BranchMax)
                    Bad(string.Format("quadrant {0}: branch size {1} out of range", q, size));
        }
        return bad;
    }
    /// <summary>
    /// Builds an adjacency list over the quadrant's ring cells only, using local indices, then
    /// searches breadth-first from the entrance. It traces the shortest route back from the door
    /// and measures that route, its junctions and the size of each branch.
    /// </summary>
    internal static QuadStats Analyze(Layout l, int q)
    {
        QuadStats st = new QuadStats();
        int per = l.PerQuadrant, rings = l.Rings, sectors = l.Sectors;
        int baseSec = q * per, cells = rings * per;
        st.Door = DoorCell(l, q);

        bool[] open = new bool[cells];
        for (int i = 0; i < cells; i++)
            if (Open(l, i / per + 1, baseSec + i % per)) { open[i] = true; st.OpenCells++; }

        List<int>[] adj = new List<int>[cells];
        for (int i = 0; i < cells; i++) adj[i] = new List<int>();
        for (int i = 0; i < cells; i++)
        {
            if (!open[i]) continue;
            int row = i / per + 1, s = i % per;
            byte b = l.Bits[row * sectors + baseSec + s];
            // The s + 1 < per guard ignores any bit 2 that would lead into the next quadrant.
            if ((b & 2) != 0 && s + 1 < per && open[i + 1])
            { adj[i].Add(i + 1); adj[i + 1].Add(i); st.Passages++; }
            if ((b & 4) != 0 && row < rings && open[i + per])
            { adj[i].Add(i + per); adj[i + per].Add(i); st.Passages++; }
        }

        int ent = l.Entrance[q] - baseSec;
        if (st.Door < 0 || ent < 0 || ent >= per) return st;
        int start = (rings - 1) * per + ent;
        int goal = st.Door - baseSec;
        if (!open[start] || !open[goal]) return st;

        int[] prev = new int[cells];
        // -2 marks unvisited cells and -1 marks the root, so the walk back stops at the entrance.
        for (int i = 0; i < cells; i++) prev[i] = -2;
        Queue<int> queue = new Queue<int>();
        prev[start] = -1;
        queue.Enqueue(start);
        int seen = 0;
        while (queue.Count > 0)
        {
            int cur = queue.Dequeue();
            seen++;
            foreach (int n in adj[cur])
                if (prev[n] == -2) { prev[n] = cur; queue.Enqueue(n); }
        }
        // Set before the reachability test, so it holds even when the door is not reached.
        st.Connected = seen == st.OpenCells;
        if (prev[goal] == -2) return st;
        st.Reachable = true;

        List<int> path = new List<int>();
        for (int c = goal; c != -1; c = prev[c]) path.Add(c);
        path.Reverse();
        st.PathCells = path.Count;
        st.Path.AddRange(path);
        bool[] onPath = new bool[cells];
        foreach (int c in path) onPath[c] = true;

        float sectorRad = l.SectorDeg * Mathf.Deg2Rad;
        for (int i = 1; i < path.Count; i++)
        {
            int a = path[i - 1], b = path[i];
            // A sideways step counts the arc at the ring's mid radius, and a radial step counts
            // one ring width. For example, ring inner 24 m, width 4.2 m and 6-degree sectors give
            // 26.1 * 0.1047, about 2.73 m.
            st.PathMeters += a / per == b / per ? (l.RowInner(a / per + 1) + l.RingWidth * 0.5f) * sectorRad : l.RingWidth;
        }
        st.EndsClean = adj[start].Count == 1 && adj[goal].Count == 1;
        for (int i = 1; i < path.Count - 1; i++)
        {
            // An interior path cell already has two path neighbours, so three or more means at
            // least one branch leaves it.
            if (adj[path[i]].Count < 3) continue;
            st.Junctions++;
            int branches = 0;
            foreach (int n in adj[path[i]])
                if (!onPath[n]) { branches++; st.BranchSizes.Add(FloodSize(adj, n, onPath)); }
            st.BranchesPerJunction.Add(branches);
        }
        return st;
    }
    /// <summary>
    /// Counts the cells reachable from from without entering blocked ones; from itself is counted
    /// even though it is never checked against blocked.
    /// </summary>
    private static int FloodSize(List<int>[] adj, int from, bool[] blocked)
    {
        bool[] seen = new bool[adj.Length];
        Stack<int> stack = new Stack<int>();
        stack.Push(from);
        seen[from] = true;
        int count = 0;
        while (stack.Count > 0)
        {
            int cur = stack.Pop();
            count++;
            foreach (int n in adj[cur])
                if (!seen[n] && !blocked[n]) { seen[n] = true; stack.Push(n); }
        }
        return count;
    }
    /// <summary>
    /// Maps a floor offset from the disc centre to a row and global sector. It returns false with
    /// both set to -1 outside LaneInner..MazeOuter.
    /// </summary>
    internal static bool CellAt(Layout l, float dx, float dz, out int row, out int sector)
    {
        row = -1; sector = -1;
        float r = Mathf.Sqrt(dx * dx + dz * dz);
        if (r < l.LaneInner || r >= l.MazeOuter) return false;
        // The Min guards float rounding just inside MazeOuter that would otherwise give row Rings
        // + 1.
        row = r < l.LaneOuter ? 0 : Mathf.Min(l.Rings, 1 + (int)((r - l.LaneOuter) / l.RingWidth));
        // Angle runs from +x towards +z, minus BaseYaw, wrapped into 0..360.
        float ang = Mathf.Repeat(Mathf.Atan2(dz, dx) * Mathf.Rad2Deg - l.BaseYaw, 360f);
        sector = Mathf.Min(l.Sectors - 1, (int)(ang / l.SectorDeg));
        return true;
    }
    internal static bool IsOpen(Layout l, int row, int sector)
    {
        return row >= 0 && row <= l.Rings && sector >= 0 && sector < l.Sectors && Open(l, row, sector);
    }
    internal static int QuadrantOf(Layout l, int sector) => sector / l.PerQuadrant;
    /// <summary>
    /// The margin widens only the outer edge.
    /// </summary>
    internal static bool InAnnulus(float dx, float dz, float inner, float outer, float margin)
    {
        float r = Mathf.Sqrt(dx * dx + dz * dz);
        return r >= inner && r <= outer + margin;
    }
    /// <summary>
    /// True when a wall stands between a cell and its neighbour one step along dSec or dRow;
    /// callers pass exactly one of them as nonzero with magnitude 1. A closed neighbour returns
    /// false, because closed cells count as solid in IsInsideSolid. Inward from the lane returns
    /// false and outward past the last ring returns true.
    /// </summary>
    internal static bool HasWall(Layout l, int row, int s, int dSec, int dRow)
    {
        int sectors = l.Sectors;
        if (dRow != 0)
        {
            int other = row + dRow;
            if (other < 0) return false;
            if (other > l.Rings) return true;
            if (!Open(l, other, s)) return false;
            return (l.Bits[Math.Min(row, other) * sectors + s] & 4) == 0;
        }
        // Sector index wraps round the full circle, so the seam between quadrant 3 and 0 is tested
        // too.
        int next = (s + dSec + sectors) % sectors;
        if (!Open(l, row, next)) return false;
        return (l.Bits[row * sectors + (dSec > 0 ? s : next)] & 2) == 0;
    }
    /// <summary>
    /// True when the point lies in a closed cell, within half of thickness t of a wall edge, or in
    /// the roof zone. Points outside the grid return false. foot is the height tested against
    /// WallTop.
    /// </summary>
    internal static bool IsInsideSolid(Layout l, float t, float dx, float dz, float foot)
    {
        if (!CellAt(l, dx, dz, out int row, out int sector)) return false;
        float r = Mathf.Sqrt(dx * dx + dz * dz);
        float half = t * 0.5f;
        // A foot within 0.5 m of WallTop counts as solid anywhere from just inside the lane's
        // outer edge outward.
        if (foot > l.WallTop - 0.5f && r >= l.LaneOuter - half) return true;
        if (!Open(l, row, sector)) return true;
        // ang is the angle in radians from the cell's lower sector edge, so ang * r is the arc
        // distance to that edge.
        float ang = (Mathf.Repeat(Mathf.Atan2(dz, dx) * Mathf.Rad2Deg - l.BaseYaw, 360f) - sector * l.SectorDeg) * Mathf.Deg2Rad;
        float width = l.SectorDeg * Mathf.Deg2Rad;
        if (ang * r < half && HasWall(l, row, sector, -1, 0)) return true;
        if ((width - ang) * r < half && HasWall(l, row, sector, 1, 0)) return true;
        if (r - l.RowInner(row) < half && HasWall(l, row, sector, 0, -1)) return true;
        // The outermost ring's outer wall uses the full thickness t, while every other edge uses
        // half of it.
        return l.RowOuter(row) - r < (row == l.Rings ? t : half) && HasWall(l, row, sector, 0, 1);
    }
    /// <summary>
    /// Does not test LaneInner, so any point inside the lane's outer radius high enough counts.
    /// </summary>
    internal static bool OnLaneStairs(Layout l, float dx, float dz, float foot)
    {
        return Mathf.Sqrt(dx * dx + dz * dz) < l.LaneOuter && foot >= l.FloorTop + StairClimbHeight;
    }
    /// <summary>
    /// A caller that has reported stepping on the stairs is never stuck, whatever the geometry
    /// says.
    /// </summary>
    internal static bool IsStuck(Layout l, float t, float dx, float dz, float foot, bool steppedOnStairs)
    {
        return !steppedOnStairs && IsInsideSolid(l, t, dx, dz, foot);
    }
    /// <summary>
    /// Returns the global sector of the first lane cell in the quadrant with bit 4, or -1.
    /// </summary>
    internal static int DoorCell(Layout l, int q)
    {
        for (int s = q * l.PerQuadrant; s < (q + 1) * l.PerQuadrant; s++)
            if ((l.Bits[s] & 4) != 0) return s;
        return -1;
    }
    /// <summary>
    /// Recovers the stair direction from which lane neighbour the door is joined to, testing +1
    /// before -1, and returns 0 when no door or neither side is joined.
    /// </summary>
    internal static int StairDir(Layout l, int q)
    {
        int door = DoorCell(l, q);
        int baseSec = q * l.PerQuadrant;
        if (door < 0) return 0;
        if (door + 1 < baseSec + l.PerQuadrant && (l.Bits[door] & 2) != 0) return 1;
        if (door - 1 >= baseSec && (l.Bits[door - 1] & 2) != 0) return -1;
        return 0;
    }
    /// <summary>
    /// Places slot of count at the entrance cell's mid radius and centre angle, shifted along the
    /// tangent. Slots spread evenly from -0.9 to +0.9 m, so 3 slots sit at -0.9, 0 and +0.9, and a
    /// single slot sits on the centre.
    /// </summary>
    internal static void EntrancePoint(Layout l, int q, int slot, int count, out float dx, out float dz)
    {
        float r = l.RowInner(l.Rings) + l.RingWidth * 0.5f;
        float ang = (l.BaseYaw + (l.Entrance[q] + 0.5f) * l.SectorDeg) * Mathf.Deg2Rad;
        float side = count > 1 ? -0.9f + 1.8f * slot / (count - 1) : 0f;
        dx = r * Mathf.Cos(ang) - side * Mathf.Sin(ang);
        dz = r * Mathf.Sin(ang) + side * Mathf.Cos(ang);
    }
    /// <summary>
    /// Packs three flag bits per cell, least significant first, into bytes encoded as Base64; 4
    /// cells need 12 bits, so 2 bytes. Fields are separated by pipes, 14 in all, and StairBand is
    /// not included.
    /// </summary>
    internal static string Encode(Layout l)
    {
        byte[] packed = new byte[(l.Bits.Length * 3 + 7) / 8];
        for (int i = 0; i < l.Bits.Length; i++)
            for (int k = 0; k < 3; k++)
                if ((l.Bits[i] >> k & 1) != 0)
                    packed[(i * 3 + k) / 8] |= (byte)(1 << (i * 3 + k) % 8);

        StringBuilder sb = new StringBuilder(Version);
        sb.Append('|').Append(l.Seed).Append('|').Append(l.BaseYaw).Append('|').Append(l.LaneInnerCm)
          .Append('|').Append(l.LaneCm).Append('|').Append(l.RingWidthCm).Append('|').Append(l.Rings)
          .Append('|').Append(l.Sectors).Append('|').Append(l.ActiveMask).Append('|');
        for (int q = 0; q < Quadrants; q++)
            sb.Append(q > 0 ? "," : "").Append(l.Entrance[q]);
        sb.Append('|').Append(l.WallTopCm).Append('|').Append(l.RoofThickCm).Append('|').Append(l.FloorTopCm)
          .Append('|').Append(Convert.ToBase64String(packed));
        return sb.ToString();
    }
    /// <summary>
    /// Reads the 14 fields in Encode's order, bounds the grid size, mask and entrances, and unpacks
    /// the bits. Any malformed number or Base64 returns null, and the result is not passed through
    /// Check.
    /// </summary>
    internal static Layout Decode(string text)
    {
        if (string.IsNullOrEmpty(text)) return null;
        string[] parts = text.Split('|');
        if (parts.Length != 14 || parts[0] != Version) return null;
        try
        {
            CultureInfo inv = CultureInfo.InvariantCulture;
            Layout l = new Layout
            {
                Seed = int.Parse(parts[1], inv),
                BaseYaw = int.Parse(parts[2], inv),
                LaneInnerCm = int.Parse(parts[3], inv),
                LaneCm = int.Parse(parts[4], inv),
                RingWidthCm = int.Parse(parts[5], inv),
                Rings = int.Parse(parts[6], inv),
                Sectors = int.Parse(parts[7], inv),
                ActiveMask = int.Parse(parts[8], inv),
                WallTopCm = int.Parse(parts[10], inv),
                RoofThickCm = int.Parse(parts[11], inv),
                FloorTopCm = int.Parse(parts[12], inv),
            };
            // These bounds cap the Bits allocation below at 17 * 720 cells.
            if (l.Rings < 1 || l.Rings > 16 || l.Sectors < Quadrants || l.Sectors > 720
                || l.Sectors % Quadrants != 0 || l.ActiveMask < 0 || l.ActiveMask > 15) return null;

            string[] entrances = parts[9].Split(',');
            if (entrances.Length != Quadrants) return null;
            for (int q = 0; q < Quadrants; q++)
            {
                l.Entrance[q] = int.Parse(entrances[q], inv);
                if (l.Entrance[q] < 0 || l.Entrance[q] >= l.Sectors) return null;
            }

            byte[] packed = Convert.FromBase64String(parts[13]);
            int count = (l.Rings + 1) * l.Sectors;
            // The packed length must equal exactly what Encode would produce for this grid, so a
            // truncated or padded payload is rejected.
            if (packed.Length != (count * 3 + 7) / 8) return null;
            l.Bits = new byte[count];
            for (int i = 0; i < count; i++)
                for (int k = 0; k < 3; k++)
                    if ((packed[(i * 3 + k) / 8] & 1 << (i * 3 + k) % 8) != 0)
                        l.Bits[i] |= (byte)(1 << k);
            return l;
        }
        catch (FormatException) { return null; }
        catch (OverflowException) { return null; }
    }
    /// <summary>
    /// Returns 0..n-1, which Make shuffles into a random order.
    /// </summary>
    private static int[] Identity(int n) { int[] a = new int[n]; for (int i = 0; i < n; i++) a[i] = i; return a; }
    /// <summary>
    /// Fisher-Yates shuffle; each swap draws from the shared generator, so the call order fixes
    /// every later result.
    /// </summary>
    private static void Shuffle(System.Random rng, int[] a)
    {
        for (int i = a.Length - 1; i > 0; i--) { int j = rng.Next(i + 1); int t = a[i]; a[i] = a[j]; a[j] = t; }
    }
    private static void Shuffle(System.Random rng, List<int> a)
    {
        for (int i = a.Count - 1; i > 0; i--) { int j = rng.Next(i + 1); int t = a[i]; a[i] = a[j]; a[j] = t; }
    }
}
