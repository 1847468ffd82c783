namespace Rift.Boss.Skills;
using System.Collections.Generic;
using UnityEngine;
/// <summary>
/// Pure-logic maze generation (no Unity objects): builds an AshFanMaze.Layout from a seed and
/// validates it with Check.
/// </summary>
internal static class AshFanMazeGen
{
    /// <summary>Fewest dead ends a quadrant may have.</summary>
    internal const int MinLeaves = 4;

    // =====================================================================
    //  Maze generation (wiring + placement + pruning, seed-driven)
    // =====================================================================
    internal static AshFanMaze.Layout Generate(AshFanMaze.Cfg cfg, int seed, float floorR, int baseYaw, int activeMask)
    {
        if (!cfg.GridValid) return null;
        // BaseYaw is folded into 0..359 even for negative input, so -30 becomes 330. Lengths are
        // stored as whole centimetres.
        var l = new AshFanMaze.Layout
        {
            Seed = seed, BaseYaw = ((baseYaw % 360) + 360) % 360, ActiveMask = activeMask,
            Rings = cfg.Rings, SplitRow = cfg.SplitRow, SectorsInner = cfg.SectorsInner,
            InnerCm = Mathf.RoundToInt(cfg.Inner * 100f),
            LiftRCm = Mathf.RoundToInt(cfg.LiftRadius * 100f),
            WallTopCm = Mathf.RoundToInt(cfg.WallTop * 100f),
            RoofThickCm = Mathf.RoundToInt(cfg.RoofThickness * 100f),
            FloorTopCm = Mathf.RoundToInt(cfg.FloorTop * 100f),
        };
        // The ring width is floored to whole centimetres. The +0.001 keeps a float result such as
        // 299.9999 from dropping to 299, so 12 m over 4 rings gives 300 cm.
        float span = floorR - cfg.OuterMargin - l.Inner;
        l.RingWidthCm = (int)System.Math.Floor(span / cfg.Rings * 100f + 0.001f);
        l.Bits = new byte[l.CellCount];
        var g = new Grid(l);
        // One Random is shared by all four quadrants in order 0..3. The same seed repeats a layout
        // only while every draw stays in this order.
        var rng = new System.Random(seed);
        for (int q = 0; q < 4; q++)
        {
            // A single quadrant that fails its tries discards the whole layout.
            if (!BuildQuadrant(rng, cfg, l, g, q)) return null;
        }
        // A generated layout must also pass Check, or null is returned.
        return Check(l, cfg, null) == 0 ? l : null;
    }

    /// <summary>
    /// Wire one quadrant: grow a random tree over its cells, pick a door/entrance pair whose tree
    /// distance fits the path window, carve that path and keep a few pruned branch rooms hanging
    /// off it. Re-rolls up to Cfg:Tries times; false when no attempt succeeds.
    /// </summary>
    private static bool BuildQuadrant(System.Random rng, AshFanMaze.Cfg cfg, AshFanMaze.Layout l, Grid g, int q)
    {
        // Grid ids are quadrant-local and row 1 starts at id 0, so ids 0..innerN-1 are the
        // inner-row cells.
        int outerRow = l.Rings, outerN = g.N;
        int innerN = g.Per[1], outerRowN = g.Per[outerRow];
        for (int tryN = 0; tryN < cfg.Tries; tryN++)
        {
            // --- GROW a random connected tree (random walk over the grid) ----------------
            var adj = GrowTree(rng, cfg, g);
            // --- candidate (door, entrance) pairs: inner-row and outer-row cells whose
            //     tree distance fits the path window and that lie far enough apart in angle.
            var chain = new List<int>();
            // Bfs resets this array on every call, so it is reused for each door.
            var d0 = new int[outerN];
            for (int di = 0; di < innerN; di++)
            {
                Bfs(adj, di, d0, null);
                for (int ei = 0; ei < outerRowN; ei++)
                {
                    int e = g.Off[outerRow] + ei;
                    // The +1 turns an edge count into a cell count, the unit of PathMin/PathMax.
                    // Door and entrance 5 steps apart make a 6-cell path.
                    int dist = d0[e] + 1;
                    if (dist >= cfg.PathMin && dist <= cfg.PathMax
                        && System.Math.Abs(g.AngleDeg(e) - g.AngleDeg(di)) >= cfg.EntranceMinGapDeg)
                    { chain.Add(di); chain.Add(e); }
                }
            }
            if (chain.Count == 0) continue; // unlucky tree: re-roll
            // Chain holds (door, entrance) pairs flattened. Picking an even index gives every pair
            // the same chance.
            int pick = rng.Next(chain.Count / 2) * 2;
            int dIdx = chain[pick], eIdx = chain[pick + 1];
            // --- carve the main route: the PATH cells, door → entrance ---
            var par = new int[outerN];
            // BFS runs from the entrance, so following par from the door ends at the entrance (par
            // -1). After Reverse, path[0] is the entrance and the last cell is the door.
            Bfs(adj, eIdx, d0, par);
            var path = new List<int>();
            for (int c = dIdx; c != -1; c = par[c]) path.Add(c);
            path.Reverse();
            // Reject routes whose estimated arrival time exceeds the deadline.
            if (cfg.DesignSpeed > 0f
                && ArriveSeconds(cfg, l, PathMeters(l, g, q, path)) > cfg.DeadlineSeconds)
                continue;
            // PRUNE the tree: keep the path plus a few branch rooms off it.
            var keep = Prune(rng, cfg, g, adj, path, out var branches);
            if (keep == null) continue;
            // open cells
            foreach (int c in keep) l.Bits[l.Key(g.Row[c], q * g.Per[g.Row[c]] + g.Sec[c])] |= AshFanMaze.BitOpen;
            for (int i = 1; i < path.Count; i++) Link(l, g, q, path[i - 1], path[i]);
            // branch rooms
            foreach (var b in branches)
                foreach (int c in b.Cells) Link(l, g, q, b.Parent[c], c);
            // --- the door and the entrance ---
            l.Entrance[q] = q * g.Per[outerRow] + g.Sec[eIdx];
            l.Door[q] = q * g.Per[1] + g.Sec[dIdx];
            return true;
        }
        return false;
    }

    /// <summary>Random connected tree over the quadrant's cells: repeatedly pick a frontier cell
    /// (the newest one with probability <c>River</c>, otherwise a random one) and join one of its
    /// unvisited neighbours.</summary>
    private static List<int>[] GrowTree(System.Random rng, AshFanMaze.Cfg cfg, Grid g)
    {
        var adj = new List<int>[g.N];
        for (int i = 0; i < g.N; i++) adj[i] = new List<int>(4);
        var visited = new bool[g.N];
        var frontier = new List<int>();
        // Each cell joins once through one edge, so on a connected grid the result spans all N
        // cells with N-1 edges.
        int start = rng.Next(g.N);
        visited[start] = true;
        frontier.Add(start);
        var options = new List<int>(5);
        while (frontier.Count > 0)
        {
            // River 1 always extends the newest cell, giving long winding corridors. River 0 picks
            // uniformly, giving more short side shoots.
            int idx = rng.NextDouble() < cfg.River ? frontier.Count - 1 : rng.Next(frontier.Count);
            int cur = frontier[idx];
            options.Clear();
            foreach (int nb in g.Adj[cur])
                if (!visited[nb]) options.Add(nb);
            // A cell leaves the frontier only when no unvisited neighbour remains, so the loop
            // ends with every reachable cell visited.
            if (options.Count == 0) { frontier.RemoveAt(idx); continue; }
            int nxt = options[rng.Next(options.Count)];
            visited[nxt] = true;
            frontier.Add(nxt);
            adj[cur].Add(nxt);
            adj[nxt].Add(cur);
        }
        return adj;
    }

    /// <summary>BFS over the tree: dist[] from <paramref name="from"/> (-1 unreachable),
    /// par[] the shortest-path tree toward it (null: not needed).</summary>
    private static void Bfs(List<int>[] tree, int from, int[] dist, int[] par)
    {
        for (int i = 0; i < dist.Length; i++) dist[i] = -1;
        // par uses -2 for unvisited and -1 for the root. Walking par from any reached cell stops
        // at -1.
        if (par != null) for (int i = 0; i < par.Length; i++) par[i] = -2;
        var queue = new Queue<int>();
        dist[from] = 0; if (par != null) par[from] = -1; queue.Enqueue(from);
        while (queue.Count > 0)
        {
            int cur = queue.Dequeue();
            foreach (int nb in tree[cur])
                if (dist[nb] < 0) { dist[nb] = dist[cur] + 1; if (par != null) par[nb] = cur; queue.Enqueue(nb); }
        }
    }

    /// <summary>
    /// Collect the branches hanging off the path's inner cells (those below Cfg:BranchMin are
    /// dropped), keep one or two branches at Cfg:JunctionMin..Max random junctions, trim each to
    /// Cfg:BranchMin..BranchMax cells and shrink them until the total fits Cfg:OpenMax.
    /// Returns the kept cells (path first), or null when this tree cannot satisfy the rules.
    /// </summary>
    private static List<int> Prune(System.Random rng, AshFanMaze.Cfg cfg, Grid g, List<int>[] tree,
        List<int> path, out List<Branch> kept)
    {
        kept = null;
        var onPath = new bool[g.N];
        foreach (int c in path) onPath[c] = true;
        var cands = new Dictionary<int, List<Branch>>(); // junction -> its hanging branches
        var inBranch = new bool[g.N];
        // Both path ends are skipped, so the entrance and door never get a branch.
        for (int i = 1; i < path.Count - 1; i++)
        {
            // The tree has no cycles, so each non-path neighbour roots its own subtree. inBranch
            // only guards the walk.
            foreach (int nb in tree[path[i]]) // tree order: branches collected in stable order per seed
            {
                if (onPath[nb]) continue;
                var b = new Branch { J = i, Root = nb };
                b.Cells.Add(nb); b.Parent[nb] = path[i]; inBranch[nb] = true;
                for (int k = 0; k < b.Cells.Count; k++)
                    foreach (int nb2 in tree[b.Cells[k]])
                        if (!onPath[nb2] && !inBranch[nb2]) { inBranch[nb2] = true; b.Parent[nb2] = b.Cells[k]; b.Cells.Add(nb2); }
                // Subtrees under BranchMin cells are never kept, and their cells stay closed.
                if (b.Cells.Count < cfg.BranchMin) continue; // too small for a room: dropped
                if (!cands.TryGetValue(i, out var list)) cands[i] = list = new List<Branch>();
                list.Add(b);
            }
        }
        // The keys are sorted before the shuffle so the result depends on the seed alone, not on
        // Dictionary enumeration order.
        var picked = new List<int>(cands.Keys); picked.Sort();
        if (picked.Count < cfg.JunctionMin) return null;
        AshFanMaze.Shuffle(rng, picked);
        // The count is drawn in JunctionMin..JunctionMax and capped by the candidates. With Min 2,
        // Max 3 and 5 candidates it is 2 or 3.
        int want = Mathf.Min(picked.Count,
            cfg.JunctionMin + rng.Next(cfg.JunctionMax - cfg.JunctionMin + 1));
        kept = new List<Branch>();
        for (int i = 0; i < want; i++) // one or two branches per junction, trimmed below
        {
            var pool = cands[picked[i]];
            // Fisher-Yates shuffle of this junction's branches.
            for (int k = pool.Count - 1; k > 0; k--) { int s = rng.Next(k + 1); (pool[k], pool[s]) = (pool[s], pool[k]); }
            // Two branches need at least two candidates. Check accepts only 1 or 2 per junction.
            int n = (rng.NextDouble() < cfg.TripleChance && pool.Count >= 2) ? 2 : 1;
            for (int k = 0; k < n; k++) kept.Add(pool[k]);
        }
        // Every kept branch becomes a room of BranchMin..BranchMax cells.
        foreach (var b in kept) Trim(rng, b, cfg.BranchMin + rng.Next(cfg.BranchMax - cfg.BranchMin + 1));
        // Cell cap: shrink random rooms until the quadrant fits OpenMax.
        var keepCells = new List<int>(path);
        // Each pass removes one leaf, so the total strictly falls and the loop ends.
        for (; ; )
        {
            int total = path.Count;
            foreach (var b in kept) total += b.Cells.Count;
            if (total <= cfg.OpenMax) break;
            var shrinkable = kept.FindAll(d => d.Cells.Count > cfg.BranchMin);
            if (shrinkable.Count == 0) return null; // every room is already at BranchMin: re-roll
            Trim(rng, shrinkable[rng.Next(shrinkable.Count)], int.MaxValue);
        }
        // Path cells come first, then the branch cells.
        foreach (var b in kept) keepCells.AddRange(b.Cells);
        return keepCells;
    }

    /// <summary>Shrink a branch room to <paramref name="target"/> cells by removing random leaf
    /// cells (never the root); <see cref="int.MaxValue"/> removes a single cell.</summary>
    private static void Trim(System.Random rng, Branch b, int target)
    {
        // int.MaxValue means "remove one cell".
        int want = target == int.MaxValue ? b.Cells.Count - 1 : target;
        var leaves = new List<int>();
        // The root is never removed, and a room stops at one cell.
        while (b.Cells.Count > want && b.Cells.Count > 1)
        {
            var parents = new HashSet<int>();
            // A cell that is nobody's parent is a leaf. Removing only leaves keeps the room
            // hanging from its junction. The root's parent is a path cell and never matches a room
            // cell.
            foreach (int c in b.Cells) parents.Add(b.Parent[c]);
            leaves.Clear();
            foreach (int c in b.Cells)
                if (c != b.Root && !parents.Contains(c)) leaves.Add(c);
            // A tree of two or more cells always has a leaf other than the root, so this list is
            // never empty here.
            int drop = leaves[rng.Next(leaves.Count)];
            b.Cells.Remove(drop);
            b.Parent.Remove(drop);
        }
    }

    /// <summary>
    /// Cells are in discovery order. Parent maps each cell to the cell it hangs from; for the root
    /// that is the path cell.
    /// </summary>
    private sealed class Branch { public readonly List<int> Cells = new List<int>(); public readonly Dictionary<int, int> Parent = new Dictionary<int, int>(); public int J, Root; }

    /// <summary>
    /// Rows are 1-based and row r holds ids Off[r]..Off[r+1]-1. With 4, 4 and 8 sectors per row,
    /// Off is 0, 4, 8 and N is 16.
    /// </summary>
    private sealed class Grid
    {
        internal readonly int N;
        internal readonly int[] Row, Sec, Off, Per;
        internal readonly List<int>[] Adj;
        internal Grid(AshFanMaze.Layout l)
        {
            int rings = l.Rings;
            Off = new int[rings + 2]; Per = new int[rings + 2];
            for (int r = 1; r <= rings; r++) { Per[r] = l.PerQuadrant(r); Off[r + 1] = Off[r] + Per[r]; }
            N = Off[rings + 1];
            Row = new int[N]; Sec = new int[N]; Adj = new List<int>[N];
            for (int r = 1; r <= rings; r++)
                for (int s = 0; s < Per[r]; s++) { Row[Off[r] + s] = r; Sec[Off[r] + s] = s; Adj[Off[r] + s] = new List<int>(5); }
            for (int r = 1; r <= rings; r++)
                for (int s = 0; s < Per[r]; s++)
                {
                    int c = Off[r] + s;
                    // There is no wrap from the last sector to the first: quadrant edges are
                    // walls.
                    if (s + 1 < Per[r]) { Adj[c].Add(c + 1); Adj[c + 1].Add(c); } // sector ring
                    if (r < rings) // band change: at the split row, inner sector s -> outer sectors 2s,2s+1
                    {
                        bool split = r + 1 == l.SplitRow;
                        int o = split ? 2 * s : s; // non-split rows keep the band's sector count
                        Adj[c].Add(Off[r + 1] + o); Adj[Off[r + 1] + o].Add(c);
                        if (split) { Adj[c].Add(Off[r + 1] + o + 1); Adj[Off[r + 1] + o + 1].Add(c); }
                    }
                }
        }
        /// <summary>Angle (deg, quadrant-relative) of a cell center.</summary>
        internal float AngleDeg(int id) => (Sec[id] + 0.5f) * 90f / Per[Row[id]];
    }

    /// <summary>
    /// Open the passage between neighbouring cells <paramref name="a"/> and <paramref name="b"/> of
    /// quadrant <paramref name="q"/>: in the same row the lower sector gets BitNorth; across rows the
    /// inner cell gets BitUp, or BitUpRight toward the odd child at the split row.
    /// </summary>
    private static void Link(AshFanMaze.Layout l, Grid g, int q, int a, int b)
    {
        int ar = g.Row[a], br = g.Row[b];
        int asec = q * g.Per[ar] + g.Sec[a], bsec = q * g.Per[br] + g.Sec[b];
        // Same-row neighbours differ by one sector and never wrap, so the lower sector carries the
        // passage.
        if (ar == br) l.Bits[l.Key(ar, System.Math.Min(asec, bsec))] |= AshFanMaze.BitNorth;
        else
        {
            int inner = ar < br ? a : b, outer = ar < br ? b : a;
            int ir = g.Row[inner]; int isec = q * g.Per[ir] + g.Sec[inner];
            // Only the odd child at the split row uses BitUpRight. Every other upward passage is
            // BitUp.
            l.Bits[l.Key(ir, isec)] |= (byte)(g.Row[outer] != l.SplitRow || (g.Sec[outer] & 1) != 1
                ? AshFanMaze.BitUp : AshFanMaze.BitUpRight); // odd outer sector = the inner's right child
        }
    }

    // =====================================================================
    //  Validation
    // =====================================================================

    /// <summary>
    /// Validate a layout: passage bits against open cells and quadrant bounds, then per quadrant the
    /// door/entrance placement, tree structure, path length, junctions, dead ends, branch sizes and
    /// the arrival estimate. Returns the violation count; when <paramref name="errs"/> is not null
    /// one readable line per violation is appended.
    /// </summary>
    internal static int Check(AshFanMaze.Layout l, AshFanMaze.Cfg cfg, List<string> errs)
    {
        int v = 0;
        void Fail(string m) { v++; if (errs != null) errs.Add(m); }
        // Everything below indexes Bits by this shape, so a bad shape ends the check at once.
        if (l == null || l.Bits == null || l.Rings < 1 || l.SectorsInner < 4 || l.SectorsInner % 4 != 0
            || l.Bits.Length != l.CellCount)
        { Fail("layout shape invalid"); return v; }

        int rings = l.Rings;
        for (int r = 1; r <= rings; r++)
        {
            int per = l.PerQuadrant(r);
            for (int s = 0; s < l.SectorsAt(r); s++)
            {
                byte b = l.Bits[l.Key(r, s)];
                if ((b & AshFanMaze.BitOpen) == 0 && (b & (AshFanMaze.BitNorth | AshFanMaze.BitUp | AshFanMaze.BitUpRight)) != 0)
                    Fail($"closed cell has passage ({r},{s})");
                if ((b & AshFanMaze.BitNorth) != 0)
                {
                    // The last sector of a quadrant may not open toward the next quadrant.
                    if (s % per == per - 1) Fail($"passage crosses quadrant boundary ({r},{s})");
                    else if (!AshFanMaze.Open(l, r, s + 1)) Fail($"passage into closed cell ({r},{s}+1)");
                }
                bool split = (r + 1) == l.SplitRow;
                if ((b & AshFanMaze.BitUp) != 0)
                {
                    if (r == rings) Fail($"outer wall opened ({r},{s})");
                    else if (!AshFanMaze.Open(l, r + 1, split ? 2 * s : s)) Fail($"passage into closed cell ({r}+1,{s})");
                }
                if ((b & AshFanMaze.BitUpRight) != 0)
                {
                    if (!split || r >= rings) Fail($"bit3 outside the split row ({r},{s})");
                    else if (!AshFanMaze.Open(l, r + 1, 2 * s + 1)) Fail($"passage into closed child ({r}+1,{2 * s + 1})");
                }
            }
        }

        for (int q = 0; q < 4; q++)
        {
            int door = l.Door[q], entrance = l.Entrance[q];
            int innerPer = l.PerQuadrant(1), outerRowPer = l.PerQuadrant(rings);
            // Each quadrant owns the global sectors q*per..(q+1)*per-1. A bad door or entrance
            // skips the other tests for that quadrant to avoid follow-on failures.
            if (door < q * innerPer || door >= (q + 1) * innerPer || !AshFanMaze.Open(l, 1, door))
                { Fail($"quadrant {q}: door cell closed or outside the quadrant"); continue; }
            if (entrance < q * outerRowPer || entrance >= (q + 1) * outerRowPer || !AshFanMaze.Open(l, rings, entrance))
                { Fail($"quadrant {q}: entrance not an open outer-row cell"); continue; }
            var s = Analyze(l, q);
            float entrAng = System.Math.Abs((entrance + 0.5f) * l.SectorDeg(rings) - ((door + 0.5f) * l.SectorDeg(1)));
            // The 0.001 slack absorbs float differences from the generator's own angle test.
            if (entrAng + 0.001f < cfg.EntranceMinGapDeg)
                Fail($"quadrant {q}: entrance {entrAng:0.0}deg from the door < {cfg.EntranceMinGapDeg}");
            if (!s.Reachable) { Fail($"quadrant {q}: entrance cannot reach door"); continue; }
            if (!s.Connected) Fail($"quadrant {q}: open cells not all connected");
            // A connected graph is a tree exactly when it has one passage fewer than cells.
            if (s.OpenCells - 1 != s.Passages) Fail($"quadrant {q}: not a tree (open {s.OpenCells}, passages {s.Passages})");
            if (!s.EndsClean) Fail($"quadrant {q}: entrance/door has a branch");
            if (s.OpenCells > cfg.OpenMax) Fail($"quadrant {q}: {s.OpenCells} open cells > {cfg.OpenMax}");
            if (s.PathCells < cfg.PathMin || s.PathCells > cfg.PathMax)
                Fail($"quadrant {q}: path {s.PathCells} cells out of range");
            if (s.Junctions < cfg.JunctionMin || s.Junctions > cfg.JunctionMax)
                Fail($"quadrant {q}: {s.Junctions} junctions out of range");
            // Analyze excludes the entrance and door from the dead-end count.
            if (s.Leaves < MinLeaves) Fail($"quadrant {q}: {s.Leaves} dead ends < {MinLeaves}");
            foreach (int bj in s.BranchesPerJunction)
                if (bj < 1 || bj > 2) Fail($"quadrant {q}: junction has {bj} branches");
            foreach (int bs in s.BranchSizes)
                if (bs < cfg.BranchMin || bs > cfg.BranchMax) Fail($"quadrant {q}: branch size {bs} out of range");
            if (cfg.DesignSpeed > 0f && ArriveSeconds(cfg, l, s.PathMeters) > cfg.DeadlineSeconds + 0.001f)
                Fail($"quadrant {q}: arrival estimate {ArriveSeconds(cfg, l, s.PathMeters):0.0}s > {cfg.DeadlineSeconds}s");
        }
        return v;
    }

    /// <summary>
    /// The carved path's length in meters: sum of straight-line center distances over an
    /// ordered cell path.
    /// </summary>
    private static float PathMeters(AshFanMaze.Layout l, Grid g, int q, List<int> path)
    {
        float dist = 0f;
        for (int i = 1; i < path.Count; i++)
        {
            int a = path[i - 1], b = path[i];
            AshFanMaze.CellCenter(l, g.Row[a], q * g.Per[g.Row[a]] + g.Sec[a], out float ax, out float az);
            AshFanMaze.CellCenter(l, g.Row[b], q * g.Per[g.Row[b]] + g.Sec[b], out float bx, out float bz);
            dist += Mathf.Sqrt((ax - bx) * (ax - bx) + (az - bz) * (az - bz));
        }
        return dist;
    }

    /// <summary>Estimated arrival time: path + hall, walked at the design speed with the explore
    /// factor, plus the maximum trap wait.</summary>
    internal static float ArriveSeconds(AshFanMaze.Cfg cfg, AshFanMaze.Layout l, float pathMeters)
        => (pathMeters + HallMeters(l)) / cfg.DesignSpeed * cfg.ExploreFactor + cfg.TrapWaitMax;

    /// <summary>Distance from the lift's edge to the maze's inner radius.</summary>
    internal static float HallMeters(AshFanMaze.Layout l) => l.Inner - l.LiftRadius;

    /// <summary>
    /// Graph facts for one quadrant: open cells, passages, dead ends, connectivity from the
    /// entrance, the entrance-to-door path and its length, junctions on it and the sizes of
    /// the branches hanging off them.
    /// </summary>
    internal static AshFanMaze.QuadStats Analyze(AshFanMaze.Layout l, int q)
    {
        var s = new AshFanMaze.QuadStats();
        int n = l.CellCount, rings = l.Rings;
        s.Door = AshFanMaze.DoorCell(l, q);

        // adj is indexed by Key id and stays null for closed cells and for cells of other
        // quadrants.
        var adj = new List<int>[n];
        var nbr = new List<int>(5);
        for (int r = 1; r <= rings; r++)
        {
            int baseSec = q * l.PerQuadrant(r);
            for (int s2 = baseSec; s2 < (q + 1) * l.PerQuadrant(r); s2++)
            {
                int id = l.Key(r, s2);
                if (!AshFanMaze.Open(l, r, s2)) continue;
                s.OpenCells++;
                AshFanMaze.Linked(l, id, nbr);
                adj[id] = new List<int>(nbr);
                s.Passages += nbr.Count;
                if (nbr.Count == 1) s.Leaves++;
            }
        }
        // The passages were summed from each cell's side, so the two-ended count is halved.
        s.Passages /= 2;
        int start = l.Entrance[q];
        // Early returns leave Reachable false, which Check reports.
        if (s.Door < 0 || start < q * l.PerQuadrant(rings) || start >= (q + 1) * l.PerQuadrant(rings)) return s;
        int startId = l.Key(rings, start), doorId = s.Door;
        if (adj[startId] == null || adj[doorId] == null) return s;

        var par = new int[n];
        for (int i = 0; i < n; i++) par[i] = -2;
        var queue = new System.Collections.Generic.Queue<int>();
        par[startId] = -1; queue.Enqueue(startId); int visited = 0;
        while (queue.Count > 0)
        {
            int cur = queue.Dequeue(); visited++;
            foreach (int nb in adj[cur]) if (par[nb] == -2) { par[nb] = cur; queue.Enqueue(nb); }
        }
        s.Connected = visited == s.OpenCells;
        if (par[doorId] == -2) return s;
        s.Reachable = true;
        // The path is built from the door to the entrance and then reversed, so it starts at the
        // entrance like the generator's.
        for (int c = doorId; c != -1; c = par[c]) s.Path.Add(c);
        s.Path.Reverse();
        s.PathCells = s.Path.Count;

        var onPath = new bool[n];
        foreach (int c in s.Path) onPath[c] = true;
        for (int i = 1; i < s.Path.Count; i++)
        {
            l.FromKey(s.Path[i - 1], out int r1, out int s1);
            l.FromKey(s.Path[i], out int r2, out int s2);
            AshFanMaze.CellCenter(l, r1, s1, out float ax, out float az);
            AshFanMaze.CellCenter(l, r2, s2, out float bx, out float bz);
            s.PathMeters += Mathf.Sqrt((ax - bx) * (ax - bx) + (az - bz) * (az - bz));
        }
        if (adj[startId].Count != 1 || adj[doorId].Count != 1) s.EndsClean = false;
        // The entrance and door at degree 1 are not counted as dead ends. The > 0 test keeps the
        // count from going negative.
        if (s.Leaves > 0 && adj[startId].Count == 1) s.Leaves--;
        if (s.Leaves > 0 && adj[doorId].Count == 1) s.Leaves--;
        // A junction is an inner path cell of degree 3 or more. Each side region is measured with
        // the path blocked.
        for (int i = 1; i < s.Path.Count - 1; i++)
        {
            if (adj[s.Path[i]].Count < 3) continue;
            s.Junctions++;
            int branches = 0;
            foreach (int nb in adj[s.Path[i]])
            {
                if (onPath[nb]) continue;
                branches++;
                s.BranchSizes.Add(FloodSize(adj, nb, onPath));
            }
            s.BranchesPerJunction.Add(branches);
        }
        return s;
    }

    /// <summary>Size of the connected region through <paramref name="from"/> (cell
    /// included), never entering a blocked cell.</summary>
    private static int FloodSize(List<int>[] adj, int from, bool[] blocked)
    {
        var seen = new bool[adj.Length];
        var stack = new System.Collections.Generic.Stack<int>();
        // The start cell is counted even though it is never tested against blocked.
        stack.Push(from); seen[from] = true; int n = 0;
        while (stack.Count > 0)
        {
            int cur = stack.Pop(); n++;
            foreach (int nb in adj[cur]) if (!seen[nb] && !blocked[nb]) { seen[nb] = true; stack.Push(nb); }
        }
        return n;
    }
}
