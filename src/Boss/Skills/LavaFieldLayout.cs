/*
 * Builds a square grid of cells over a circular arena floor, marks each cell as lava or safe, and
 * serialises the map to a pipe-separated string that Decode turns back into the same grid.
 * Generate scores the valid cells with Perlin noise and makes the top share safe. It then protects
 * spawn and plaza cells and turns small unprotected islands to lava. ConnectAll (a 0-1 BFS) carves
 * lava paths until the safe regions join, and a final loop frees lava next to safe cells until the
 * safe fraction is met. Label fills the Comp region cache read by ComponentAt and Reachable;
 * Decode leaves Comp null until CarveDisc runs ConnectAll.
 */
namespace Rift.Boss.Skills
{
    using System.Collections.Generic;
    using UnityEngine;

    /// <summary>
    /// 용암 격자 바닥: 원형 아레나를 칸 격자(한 변 최대 MaxDim 칸)로 잘라, 칸마다 용암/안전 여부를 정한다.
    /// 씨앗으로 만들고 문자열로 인코딩해 보내며, 받는 쪽은 디코드해 같은 맵을 쓴다.
    /// 안전 칸 연결과 안전 칸 최소 비율을 함께 맞춘다.
    /// </summary>
    internal sealed class LavaFieldLayout
    {
        /// <summary>
        /// Upper bound for Dim in Generate; Decode rejects any encoded Dim outside 4..MaxDim.
        /// </summary>
        internal const int MaxDim = 100;
        /// <summary>
        /// First field of the encoded string; Decode refuses any other tag.
        /// </summary>
        private const string Version = "L1";
        internal int Seed;
        internal int Dim;                           // 격자 한 변 칸 수, 최대 MaxDim(약 50m @ 0.5m 칸)
        internal float Cell;                        // 칸 한 변 (월드 m)
        internal float Radius;                      // 바닥 반경 = floorRadius
        internal Vector3 Origin;                    // 격자 중심(x/z) + 격자 바닥 y(월드)
        internal bool[] Lava;                       // [dim*dim] 현재 용암 칸 맵
        internal bool[] Valid;                      // [dim*dim] 원형 바닥 안의 칸
        internal int[] Comp;                        // [dim*dim] 유효·비용암 칸의 안전 구간 번호(라벨 캐시)
        /// <summary>
        /// Number of regions found by the last Label call; region ids run from 0 to CompCount-1.
        /// </summary>
        internal int CompCount;

        /// <summary>
        /// Half the grid's side in world units, so the grid spans Origin ± Half on x and z; e.g.
        /// Dim 20, Cell 2 gives Half 20.
        /// </summary>
        internal float Half => Dim * Cell * 0.5f;

        internal Vector3 CellCenter(int ix, int iz)
        {
            // Cell (0,0) is the corner at minimum x/z; with Origin.x 0, Half 20, Cell 2, ix 0
            // centres at x = -19.
            return new Vector3(Origin.x - Half + (ix + 0.5f) * Cell, Origin.y, Origin.z - Half + (iz + 0.5f) * Cell);
        }

        internal bool TryCell(Vector3 pos, out int ix, out int iz)
        {
            // Shifts the position by Half so the grid corner maps to 0; e.g. x 3, Half 20, Cell 2
            // gives floor(11.5) = 11.
            ix = Mathf.FloorToInt((pos.x - Origin.x + Half) / Cell);
            iz = Mathf.FloorToInt((pos.z - Origin.z + Half) / Cell);
            // ix and iz are written even when this returns false, so they can be negative or ≥ Dim
            // and must not be used as indices then.
            return ix >= 0 && ix < Dim && iz >= 0 && iz < Dim;
        }

        /// <summary>해당 위치의 칸이 용암인지. 격자 밖은 안전.</summary>
        internal bool IsLava(Vector3 pos)
        {
            // Arrays are row-major: index = iz * Dim + ix. A position off the grid short-circuits
            // to false.
            return TryCell(pos, out int ix, out int iz) && Lava[iz * Dim + ix];
        }

        /// <summary>바닥(유효 칸) 중 안전 칸 비율.</summary>
        internal float SafeFraction()
        {
            int valid = 0, safe = 0;
            for (int i = 0; i < Lava.Length; i++)
            {
                if (!Valid[i])
                {
                    continue;
                }

                valid++;
                if (!Lava[i])
                {
                    safe++;
                }
            }

            // With no valid cells the fraction counts as 1, so loops waiting for the target
            // fraction stop at once.
            return valid == 0 ? 1f : (float)safe / valid;
        }

        /// <summary>원(중심 c, 반지름 r)과 겹치는 *모든* 칸이 안전(격자 안 + 원형 바닥 안 + 비용암)한지.</summary>
        internal bool CircleSafe(Vector3 c, float r)
        {
            bool ok = true;
            // Cells overlapping the disc but off the grid arrive with inside false and index -1;
            // the !inside test comes first so Valid[-1] is never read.
            ForCellsOverlapping(c, r, (i, inside) => { if (!inside || !Valid[i] || Lava[i]) ok = false; });
            return ok;
        }

        /// <summary>원과 겹치는 용암 칸을 모두 비우고 연결성을 다시 잇는다.</summary>
        internal void CarveDisc(Vector3 c, float r, System.Random rng)
        {
            // Only in-grid valid cells are cleared; ConnectAll then relabels Comp, so the cache
            // matches the carved map afterwards.
            ForCellsOverlapping(c, r, (i, inside) => { if (inside && Valid[i]) { Lava[i] = false; } });
            ConnectAll(rng);
        }

        internal int ComponentAt(Vector3 pos)
        {
            // Returns -1 for positions off the grid and for any layout whose Comp was never
            // labelled, such as one fresh from Decode.
            return TryCell(pos, out int ix, out int iz) && Comp != null ? Comp[iz * Dim + ix] : -1;
        }

        /// <summary>플레이어 위치가 구간 <paramref name="comp"/>와 이어져 있는지. 격자 밖·바닥 밖·용암 칸이면 도달 가능으로 본다.</summary>
        internal bool Reachable(Vector3 playerPos, int comp)
        {
            if (!TryCell(playerPos, out int ix, out int iz))
            {
                return true;
            }

            int idx = iz * Dim + ix;
            // A valid safe cell counts only if Comp exists and holds the same id; with Comp null
            // such a cell returns false.
            return !Valid[idx] || Lava[idx] || (Comp != null && Comp[idx] == comp);
        }

        private void ForCellsOverlapping(Vector3 c, float r, System.Action<int, bool> visit)
        {
            // Half a cell, used to measure distance from the disc centre to the nearest point of
            // each cell square.
            float half = Cell * 0.5f;
            // The x0..x1, z0..z1 cell ranges bound the disc's square and may reach past the grid
            // edges.
            int x0 = Mathf.FloorToInt((c.x - r - Origin.x + Half) / Cell);
            int x1 = Mathf.FloorToInt((c.x + r - Origin.x + Half) / Cell);
            int z0 = Mathf.FloorToInt((c.z - r - Origin.z + Half) / Cell);
            int z1 = Mathf.FloorToInt((c.z + r - Origin.z + Half) / Cell);
            for (int iz = z0; iz <= z1; iz++)
            {
                for (int ix = x0; ix <= x1; ix++)
                {
                    bool inside = ix >= 0 && ix < Dim && iz >= 0 && iz < Dim;
                    Vector3 cc = new Vector3(Origin.x - Half + (ix + 0.5f) * Cell, 0f, Origin.z - Half + (iz + 0.5f) * Cell);
                    // Distance from the circle centre to the cell square per axis, 0 when the
                    // centre lies within the square's span; e.g. offset 2.5 with half 1 gives 1.5.
                    float dx = Mathf.Max(0f, Mathf.Abs(c.x - cc.x) - half);
                    float dz = Mathf.Max(0f, Mathf.Abs(c.z - cc.z) - half);
                    // With dx 1.5, dz 0 and r 1.5, 2.25 is not greater than 2.25, so a cell that
                    // only touches the rim still counts as overlapping.
                    if (dx * dx + dz * dz > r * r)
                    {
                        continue; // 칸이 원과 안 겹침
                    }

                    // Off-grid cells pass -1 with inside false, so every callback must check
                    // inside before indexing.
                    visit(inside ? iz * Dim + ix : -1, inside);
                }
            }
        }

        /// <summary>씨앗으로 레이아웃을 만든다. players = 출현 지점(월드) — 거기 칸은 용암을 빼 안전 보장.</summary>
        internal static LavaFieldLayout Generate(Dictionary<string, object> p, Vector3 arenaCenter, float surfaceY,
            float floorRadius, IList<Vector3> players, int seed,
            float plazaRadius = 0f, int plazaCount = 0, IList<Vector3> plazaAnchors = null)
        {
            // Cell size comes from the config with a 0.5 m floor; the grid side is rounded up and
            // clamped to 4..MaxDim.
            float cell = Mathf.Max(0.5f, (float)Config.RiftJson.GetNum(p, "lavaCell", 2.0));
            int dim = Mathf.Clamp(Mathf.CeilToInt(floorRadius * 2f / cell), 4, MaxDim);
            // E.g. floorRadius 30, cell 0.5 gives 120, clamped to 100; 100 × 0.5 = 50 < 60, so
            // cell becomes 60 / 100 = 0.6.
            if (dim * cell < floorRadius * 2f)
            {
                cell = floorRadius * 2f / dim; // MaxDim에 걸리면 칸을 키워 바닥 전체를 덮는다
            }
            float safeFraction = Mathf.Clamp01((float)Config.RiftJson.GetNum(p, "lavaSafeFraction", 0.45));
            float noiseScale = Mathf.Max(2f, (float)Config.RiftJson.GetNum(p, "lavaNoiseScale", 12.0));
            int minIsland = Mathf.Max(1, Config.RiftJson.GetInt(p, "lavaMinIsland", 6));

            // Every random draw here and in ConnectAll uses this one generator seeded by seed.
            var rng = new System.Random(seed);
            var l = new LavaFieldLayout { Seed = seed, Dim = dim, Cell = cell, Radius = floorRadius,
                Origin = new Vector3(arenaCenter.x, surfaceY, arenaCenter.z),
                Lava = new bool[dim * dim], Valid = new bool[dim * dim] };
            l.ComputeValid();

            // 1) 점수 = 펄린 노이즈 능선(1-|2n-1|) 위주 — 점수 높은 칸부터 안전 비율만큼 안전, 나머지는 용암
            float ox = (float)rng.NextDouble() * 1000f, oz = (float)rng.NextDouble() * 1000f;
            // Pairs of (score, cell index) for valid cells only; cells outside the floor keep Lava
            // false.
            var scored = new List<KeyValuePair<float, int>>();
            for (int i = 0; i < l.Valid.Length; i++)
            {
                if (!l.Valid[i])
                {
                    continue;
                }

                Vector3 c = l.CellCenter(i % dim, i / dim);
                float n1 = Mathf.PerlinNoise(ox + c.x / noiseScale, oz + c.z / noiseScale);
                // 주파수가 다른 잡음을 섞어 능선이 얇은 한 줄이 되지 않게 한다
                float n2 = Mathf.PerlinNoise(ox + 57f + c.x / (noiseScale * 0.45f), oz + 91f + c.z / (noiseScale * 0.45f));
                // Ridge is 1 where n1 is 0.5 and falls to 0 as n1 nears 0 or 1.
                float ridge = 1f - Mathf.Abs(n1 * 2f - 1f);
                // The weights 0.5, 0.3 and 0.2 sum to 1, so the score stays within the noise
                // range.
                scored.Add(new KeyValuePair<float, int>(0.5f * ridge + 0.3f * n2 + 0.2f * n1, i)); // 높을수록 안전(통로) 쪽
            }
            // Sorted in descending order of score, so the safest candidates come first.
            scored.Sort((a, b) => b.Key.CompareTo(a.Key));
            // E.g. safeFraction 0.45 over 200 valid cells gives ceil(90) = 90 safe cells; the
            // other 110 become lava.
            int safeTarget = Mathf.CeilToInt(safeFraction * scored.Count);
            for (int i = 0; i < scored.Count; i++)
            {
                l.Lava[scored[i].Value] = i >= safeTarget;
            }

            // 1.5) 출현 지점 칸은 항상 안전(보호 칸)
            var protectedCells = new HashSet<int>();
            // Spawn points off the grid or outside the floor are skipped and get no protected
            // cell.
            foreach (Vector3 pt in players)
            {
                if (l.TryCell(pt, out int ix, out int iz) && l.Valid[iz * dim + ix])
                {
                    l.Lava[iz * dim + ix] = false;
                    protectedCells.Add(iz * dim + ix);
                }
            }

            // 2) 지정된 플라자 자리를 비우고 보호 칸으로 둔다
            foreach (Vector3 anchor in plazaAnchors ?? new List<Vector3>())
            {
                // A null plazaAnchors list is treated as empty; all in-grid valid cells under each
                // anchor disc are cleared and protected.
                l.ForCellsOverlapping(anchor, plazaRadius, (i, inside) => { if (inside && l.Valid[i]) { l.Lava[i] = false; protectedCells.Add(i); } });
            }

            // 3) 이미 안전한 자리 중 플라자 원이 들어가는 곳을 서로 지름 간격으로 모으고, 모자라면 무작위 자리를 비워 채운다
            var plazaPlaced = new List<Vector3>();
            {
                // Scans safe cells in index order and keeps a spot greedily whenever the whole
                // disc fits within the floor with a one-cell margin and is already safe.
                for (int i = 0; i < l.Valid.Length; i++)
                {
                    if (!l.Valid[i] || l.Lava[i])
                    {
                        continue;
                    }

                    Vector3 c = l.CellCenter(i % dim, i / dim);
                    // 원이 바닥 안에 온전히 들어가는 자리만
                    if (SwampSkillCommon.Horizontal(c, l.Origin) + plazaRadius <= floorRadius - cell
                        && l.CircleSafe(c, plazaRadius))
                    {
                        // Kept spots must be at least one diameter (2 × plazaRadius) from every
                        // spot already kept; spots found in this scan are only counted and not
                        // added to protectedCells.
                        bool far = true;
                        foreach (Vector3 other in plazaPlaced)
                        {
                            if (SwampSkillCommon.Horizontal(other, c) < plazaRadius * 2f) { far = false; break; }
                        }

                        if (far)
                        {
                            plazaPlaced.Add(c);
                        }
                    }
                }

                // Largest distance from Origin at which a random plaza centre still keeps its disc
                // one cell inside the floor; at zero or below, no random plazas are placed.
                float maxRing = floorRadius - plazaRadius - cell;
                // If the scan already found plazaCount or more spots this is zero or negative and
                // the loop is skipped.
                int plazaRemaining = plazaCount - plazaPlaced.Count;
                int tries = 0;
                // At most 80 draws, rejected ones included, so fewer than plazaCount plazas may
                // result.
                while (plazaRemaining > 0 && tries < 80 && maxRing > 0f)
                {
                    // Rejection sampling: a point in the square [-1,1]² is kept only if it lies
                    // within the unit disc, then scaled by maxRing.
                    Vector2 u = new Vector2((float)rng.NextDouble() * 2f - 1f, (float)rng.NextDouble() * 2f - 1f);
                    tries++;
                    if (u.sqrMagnitude > 1f)
                    {
                        continue;
                    }

                    Vector3 at = new Vector3(l.Origin.x + u.x * maxRing, surfaceY, l.Origin.z + u.y * maxRing);
                    bool far = true;
                    foreach (Vector3 other in plazaPlaced)
                    {
                        if (SwampSkillCommon.Horizontal(other, at) < plazaRadius * 2f) { far = false; break; }
                    }

                    if (!far)
                    {
                        continue;
                    }

                    // Random plazas clear lava under their disc and protect those cells, so the
                    // island pass below cannot remove them.
                    l.ForCellsOverlapping(at, plazaRadius, (i, inside) => { if (inside && l.Valid[i]) { l.Lava[i] = false; protectedCells.Add(i); } });
                    plazaPlaced.Add(at);
                    plazaRemaining--;
                }
            }

            // 4) minIsland보다 작은 안전 섬은 용암으로 — 보호 칸이 있는 섬은 면제
            l.Label();
            // Counts cells per region and marks each region that contains a protected cell.
            var compCells = new int[l.CompCount];
            var compProtected = new bool[l.CompCount];
            for (int i = 0; i < l.Comp.Length; i++)
            {
                if (l.Comp[i] >= 0)
                {
                    compCells[l.Comp[i]]++;
                }
            }

            foreach (int pi in protectedCells)
            {
                if (l.Comp[pi] >= 0) { compProtected[l.Comp[pi]] = true; }
            }
            for (int i = 0; i < l.Comp.Length; i++)
            {
                // E.g. with minIsland 6, a 4-cell region with no spawn or plaza cell turns back to
                // lava.
                if (l.Comp[i] >= 0 && compCells[l.Comp[i]] < minIsland && !compProtected[l.Comp[i]])
                {
                    l.Lava[i] = true;
                }
            }

            // 5) 연결한 뒤, 안전 칸에 닿은 용암 칸을 풀어 최소 안전 비율을 채운다
            l.ConnectAll(rng);
            // At most 64 rounds. Each round frees lava cells that already border a safe cell, so
            // freed cells join existing regions and form no new ones.
            for (int guard = 0; guard < 64 && l.SafeFraction() < safeFraction; guard++)
            {
                var movable = new List<int>();
                for (int i = 0; i < l.Lava.Length; i++)
                {
                    if (!l.Valid[i] || !l.Lava[i] || !l.HasSafeNeighbor(i))
                    {
                        continue;
                    }

                    movable.Add(i);
                }

                if (movable.Count == 0)
                {
                    break;
                }

                // 후보를 섞어 앞에서부터 푼다
                for (int i = movable.Count - 1; i > 0; i--)
                {
                    // Fisher–Yates shuffle using the seeded generator, so the choice of freed
                    // cells follows the seed.
                    int r = rng.Next(i + 1);
                    int t = movable[i]; movable[i] = movable[r]; movable[r] = t;
                }

                foreach (int m in movable)
                {
                    // Stops as soon as the target fraction is met, so a round may free only part
                    // of its candidates.
                    if (l.SafeFraction() >= safeFraction)
                    {
                        break;
                    }

                    l.Lava[m] = false;
                }
            }

            // Final relabel so Comp and CompCount match the finished map.
            l.Label();
            return l;
        }

        private void ComputeValid()
        {
            for (int i = 0; i < Valid.Length; i++)
            {
                Vector3 c = CellCenter(i % Dim, i / Dim);
                // A cell is on the floor when its centre, measured from Origin with
                // SwampSkillCommon.Horizontal, is within Radius.
                Valid[i] = SwampSkillCommon.Horizontal(c, Origin) <= Radius;
            }
        }

        /// <summary>
        /// Dx and Dz share an index: d = 0..3 gives +x, -x, +z, -z.
        /// </summary>
        private static readonly int[] Dx = { 1, -1, 0, 0 };
        private static readonly int[] Dz = { 0, 0, 1, -1 };

        /// <summary>상하좌우 이웃 중 유효한 안전 칸이 있는지.</summary>
        private bool HasSafeNeighbor(int i)
        {
            // Turns a flat index back into grid coordinates; out-of-grid neighbours are skipped,
            // not wrapped.
            int x = i % Dim, z = i / Dim;
            for (int d = 0; d < 4; d++)
            {
                int nx = x + Dx[d], nz = z + Dz[d];
                if (nx < 0 || nx >= Dim || nz < 0 || nz >= Dim)
                {
                    continue;
                }

                int n = nz * Dim + nx;
                if (Valid[n] && !Lava[n])
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>유효·안전 칸의 연결 구간 번호를 다시 매긴다(Comp 캐시).</summary>
        private void Label()
        {
            // Comp is reallocated on each call and reset to -1, so lava and off-floor cells keep
            // -1.
            Comp = new int[Dim * Dim];
            for (int i = 0; i < Comp.Length; i++)
            {
                Comp[i] = -1;
            }

            CompCount = 0;
            var stack = new Stack<int>();
            for (int i = 0; i < Comp.Length; i++)
            {
                if (!Valid[i] || Lava[i] || Comp[i] >= 0)
                {
                    continue;
                }

                // Flood fill with an explicit stack over the four neighbours; a cell gets its id
                // when pushed, so it is never pushed twice.
                Comp[i] = CompCount;
                stack.Push(i);
                while (stack.Count > 0)
                {
                    int cur = stack.Pop();
                    int x = cur % Dim, z = cur / Dim;
                    for (int d = 0; d < 4; d++)
                    {
                        int nx = x + Dx[d], nz = z + Dz[d];
                        if (nx < 0 || nx >= Dim || nz < 0 || nz >= Dim)
                        {
                            continue;
                        }

                        int n = nz * Dim + nx;
                        if (!Valid[n] || Lava[n] || Comp[n] >= 0)
                        {
                            continue;
                        }

                        Comp[n] = CompCount;
                        stack.Push(n);
                    }
                }

                CompCount++;
            }
        }

        /// <summary>0-1 bfs(거리: 용암 통과 1, 안전 통과 0)로 가장 큰 안전 구간에서 다른 구간까지 경로상의 용암을 비운다 — 하나로 이어질 때까지 반복.</summary>
        private void ConnectAll(System.Random rng)
        {
            int n = Dim * Dim;
            // At most 512 passes; each pass joins at least one other region to the largest, and
            // Label at the top of the next pass refreshes the ids.
            for (int pass = 0; pass < 512; pass++)
            {
                Label();
                if (CompCount <= 1)
                {
                    return;
                }

                var sizes = new int[CompCount];
                for (int i = 0; i < n; i++)
                {
                    if (Comp[i] >= 0)
                    {
                        sizes[Comp[i]]++;
                    }
                }

                // Anchor is the largest region; on a tie the lower id wins.
                int anchor = 0;
                for (int c = 1; c < CompCount; c++)
                {
                    if (sizes[c] > sizes[anchor])
                    {
                        anchor = c;
                    }
                }

                var dist = new int[n];
                var prev = new int[n];
                var dq = new LinkedList<int>();
                for (int i = 0; i < n; i++)
                {
                    dist[i] = int.MaxValue;
                    prev[i] = -1;
                    // Every anchor cell is a source at distance 0, so the search measures distance
                    // from the whole region.
                    if (Comp[i] == anchor)
                    {
                        dist[i] = 0;
                        dq.AddLast(i);
                    }
                }

                int target = -1;
                while (dq.Count > 0)
                {
                    int u = dq.First.Value;
                    dq.RemoveFirst();
                    // Cells leave the deque in non-decreasing distance, so the first cell met in
                    // another region is reached through the fewest lava cells.
                    if (Comp[u] >= 0 && Comp[u] != anchor)
                    {
                        target = u;
                        break;
                    }

                    int ux = u % Dim, uz = u / Dim;
                    // A random starting direction varies which of several equally short paths is
                    // found.
                    int start = rng.Next(4);
                    for (int k = 0; k < 4; k++)
                    {
                        int d = (start + k) % 4;
                        int nx = ux + Dx[d], nz = uz + Dz[d];
                        if (nx < 0 || nx >= Dim || nz < 0 || nz >= Dim)
                        {
                            continue;
                        }

                        int v = nz * Dim + nx;
                        // Off-floor cells are never crossed, so regions separated only by them
                        // cannot be joined and the search ends with no target.
                        if (!Valid[v])
                        {
                            continue;
                        }

                        int w = Lava[v] ? 1 : 0;
                        int nd = dist[u] + w;
                        if (nd >= dist[v])
                        {
                            continue;
                        }

                        dist[v] = nd;
                        prev[v] = u;
                        // Zero-cost steps go to the front and lava steps to the back, which keeps
                        // the deque ordered by distance.
                        if (w == 0) { dq.AddFirst(v); } else { dq.AddLast(v); }
                    }
                }

                if (target < 0)
                {
                    Plugin.Log.LogWarning("[Rift] 용암 격자: 안전 영역을 하나로 잇지 못함(유효 칸이 끊김)");
                    return;
                }

                // Walks prev back to an anchor cell, whose prev is -1, clearing every cell on the
                // path; cells that are already safe are unaffected.
                for (int cur = target; cur >= 0; cur = prev[cur])
                {
                    Lava[cur] = false;
                }
            }
        }

        internal string Encode()
        {
            var inv = System.Globalization.CultureInfo.InvariantCulture;
            // One bit per cell, lowest bit first within each byte; e.g. 10000 cells pack into 1250
            // bytes.
            var bytes = new byte[(Lava.Length + 7) / 8];
            for (int i = 0; i < Lava.Length; i++)
            {
                if (Lava[i])
                {
                    bytes[i >> 3] |= (byte)(1 << (i & 7));
                }
            }

            // Field order must match the part indices in Decode. Cell is written with 3 decimals
            // and origin and radius with 2, so a decoded grid is built from the rounded values.
            return string.Join("|", new[]
            {
                Version, Seed.ToString(inv), Cell.ToString("F3", inv), Dim.ToString(inv),
                Origin.x.ToString("F2", inv), Origin.y.ToString("F2", inv), Origin.z.ToString("F2", inv),
                Radius.ToString("F2", inv), System.Convert.ToBase64String(bytes),
            });
        }

        internal static LavaFieldLayout Decode(string text)
        {
            try
            {
                var inv = System.Globalization.CultureInfo.InvariantCulture;
                var parts = text.Split('|');
                // Fewer than 9 fields or a different tag fails; any fields after the ninth are
                // ignored.
                if (parts.Length < 9 || parts[0] != Version)
                {
                    throw new System.FormatException("형식 버전/필드 수");
                }

                int dim = int.Parse(parts[3], inv);
                if (dim < 4 || dim > MaxDim)
                {
                    throw new System.FormatException("격자 크기");
                }

                var l = new LavaFieldLayout
                {
                    Seed = int.Parse(parts[1], inv),
                    Cell = float.Parse(parts[2], inv),
                    Dim = dim,
                    Origin = new Vector3(float.Parse(parts[4], inv), float.Parse(parts[5], inv), float.Parse(parts[6], inv)),
                    Radius = float.Parse(parts[7], inv),
                    Lava = new bool[dim * dim],
                    Valid = new bool[dim * dim],
                };
                // A cell size or radius of zero or below is refused, because every grid formula
                // divides by or scales with them.
                if (l.Cell <= 0f || l.Radius <= 0f)
                {
                    throw new System.FormatException("셀/반경");
                }

                byte[] bytes = System.Convert.FromBase64String(parts[8]);
                // The mask must have exactly one bit per cell, rounded up to whole bytes.
                if (bytes.Length != (l.Lava.Length + 7) / 8)
                {
                    throw new System.FormatException("마스크 길이");
                }

                l.ComputeValid();
                for (int i = 0; i < l.Lava.Length; i++)
                {
                    // Valid is recomputed from the decoded values, and lava bits on cells outside
                    // it are dropped.
                    l.Lava[i] = l.Valid[i] && (bytes[i >> 3] & (1 << (i & 7))) != 0;
                }

                return l;
            }
            catch (System.Exception e)
            {
                // Any parse or format error is logged and returns null, so callers must check for
                // null.
                Plugin.Log.LogWarning("[Rift] 용암 격자(방패) 해석 실패 - 표시를 생략합니다: " + e.Message);
                return null;
            }
        }
    }
}
