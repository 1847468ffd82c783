/*
 * Builds one attempt at a dungeon floor layout: an ordered list of items (main slots, beat rooms
 * in the gaps between them, then an optional branch of rooms ending in a lever room) is placed one
 * after another as rooms joined by corridors and hubs. Run calls BuildItems, fixes the entry room
 * at the origin, then does a depth-first search: for each item it builds scored candidates,
 * commits the best, and backtracks when an item has no candidate left. Committed pieces live in
 * Pieces and each item's place in _placed, so Commit and Undo must stay in strict stack order.
 * Candidates must clear overlap margins, fill corridor gaps exactly and keep the padded bounding
 * box inside a circle of diameter 516. Every random choice is seeded from _floorSeed, so the same
 * seed, version and floor index give the same layout.
 */
using System;
using System.Collections.Generic;

namespace Rift.Dungeon.Gen
{
    // 한 시도 = 배치된 조각 리스트 + 탐색. 슬롯/비트 아이템을 순서대로 놓는다
    //   - 아이템: 슬롯 = 메인 슬롯 + 최종 선택 슬롯, 비트 = 구간 사이의 간결한 전투·함정 방
    //   - 전체 바운딩 박스가 원을 넘으면 백트래킹
    internal sealed class DungeonGenRun
    {
        /// <summary>
        /// Item definitions, slot and beat pools, templates and branch specs all come from here.
        /// </summary>
        private readonly DungeonGenData _d;
        private readonly GenParams _p;
        /// <summary>
        /// Mixed from the effective seed, GenVer and FloorIndex; every plan and candidate RNG is
        /// derived from it, either directly or through an item seed.
        /// </summary>
        private readonly ulong _floorSeed;
        private readonly int _effSeed;

        /// <summary>
        /// Passed to Bounds when only the box of the committed Pieces is wanted.
        /// </summary>
        private static readonly List<GPiece> NoPieces = new List<GPiece>();

        /// <summary>
        /// Multiplies the squared padded diagonal of the bounding box in each candidate's Score.
        /// </summary>
        internal static int BboxWeight = 1;

        // 여유 방향 페널티
        internal static int FreeAhead = 100;
        internal static int FrontierWeight = 400;
        /// <summary>
        /// The scanned strip spans x ± 12 across the exit direction, so it is 24 wide.
        /// </summary>
        internal static int FrontierHalfWidth = 12;

        /// <summary>
        /// Committed pieces in commit order; Undo truncates from an item's PieceStart, so nothing
        /// may be inserted out of that order.
        /// </summary>
        internal readonly List<GPiece> Pieces = new List<GPiece>();
        /// <summary>
        /// One entry per item, at the same index as _items; entries past the current search depth
        /// are default or stale.
        /// </summary>
        private Placed[] _placed;
        private readonly List<Item> _items = new List<Item>();
        /// <summary>
        /// _suffixTrav[i] is the sum of AvgTrav over main items i to _mainCount - 1, with a
        /// trailing 0; e.g. AvgTrav 10, 20, 30 gives 60, 50, 30, 0.
        /// </summary>
        private int[] _suffixTrav;
        /// <summary>
        /// Per-item StretchGap, filled at the end of BuildItems.
        /// </summary>
        internal int[] ItemGap { get => _itemGap; }
        private int[] _itemGap;
        private int _mainCount;      // 메인 슬롯+비트 수. 나머지는 보조 동선

        /// <summary>
        /// One unit to place: a slot room, a beat room, or a branch or lever room.
        /// </summary>
        private sealed class Item
        {
            internal string Id;
            internal SlotDef Slot;                // null = 비트
            internal bool IsBeat => Slot == null;
            internal string BeatKind = "";        // ambush / rest / reward / turn ...
            /// <summary>
            /// Gap index the item's pieces are tagged with: slot i gets i - 1 (slot 0 gets 0), a
            /// beat after slot i gets i, and branch items get their parent's gap.
            /// </summary>
            internal int StretchGap;              // 비트를 넣을 수 있는 구간 (부모→자신)
            internal List<RoomTemplate> Cands;
            /// <summary>
            /// Integer mean of the candidates' traversal lengths, as computed by Avg.
            /// </summary>
            internal int AvgTrav;
            internal ulong Seed;
            /// <summary>
            /// BuildCand uses the Loop shape for this item on every third try index (a % 3 == 0)
            /// when the route runs straight.
            /// </summary>
            internal bool Loop;                   // 이 슬롯 구간은 순수 루프
                                                  // 보조 동선 (열쇠 구조)
            internal bool IsBranch;
            internal bool IsLever;                // 레버 방
            /// <summary>
            /// BuildCand reads _placed[ParentIndex], so this is an item index: the main parent slot
            /// for the first branch room, otherwise the previous branch item.
            /// </summary>
            internal int ParentIndex;             // 메인 아이템의 pieces 인덱스
            /// <summary>
            /// Empty means the parent's main exit is used; otherwise the parent opening is found by
            /// this role.
            /// </summary>
            internal string ParentRole = "";      // 이어 붙일 부모 방의 출구 역할
        }

        /// <summary>
        /// One placement candidate: the new pieces, the new room piece, the cumulative traversal
        /// after that room, a signature string and a score where lower is better.
        /// </summary>
        private sealed class Cand
        {
            internal List<GPiece> News;
            internal GPiece Q;
            internal int Cum;
            internal string Sig;
            internal long Score;
        }

        /// <summary>
        /// Where an item was committed: its room piece, the first index of its pieces in Pieces,
        /// its cumulative traversal and its signature.
        /// </summary>
        private struct Placed
        {
            internal GPiece Room;
            internal int PieceStart;
            internal int Cum;
            internal string Sig;
        }

        /// <summary>
        /// Corridor shapes: Direct is one corridor, HubStraight has a hub partway, Jog steps
        /// sideways, Bend turns at a hub, and Loop adds a parallel detour between two hubs.
        /// </summary>
        private enum Shape
        {
            Direct = 0,
            HubStraight = 1,
            Jog = 2,
            Bend = 3,
            Loop = 4,
        }

        /// <summary>
        /// Chooses item 0's template and allowed rotation with a seed offset of 4096 and centres
        /// its rect on the origin. Cum starts at the traversal from no entrance to the main exit,
        /// or 0 without one.
        /// </summary>
        private bool PlaceEntry()
        {
            var it = _items[0];
            var rng = new DungeonRng(DungeonRng.Mix(it.Seed, 4096));
            var t = it.Cands[rng.Next(it.Cands.Count)];
            var rs = new List<int>();
            for (int r = 0; r < 4; r++) if (t.RotAllowed(r)) rs.Add(r);
            var xf = new GXf { Rot = rs[rng.Next(rs.Count)], Mirror = t.AllowMirror && rng.Next(2) == 1, W = t.W, D = t.D };
            var q = new GenRoom { Id = it.Id, SlotId = it.Id, Kind = GenKind.Slot, Template = t, Xf = xf, Height = t.Height };
            // Integer halving centres the rect; e.g. SizeX 11 gives X0 = -5 and X1 = 6.
            q.Rect = new IRect(-xf.SizeX / 2, -xf.SizeZ / 2, -xf.SizeX / 2 + xf.SizeX, -xf.SizeZ / 2 + xf.SizeZ);
            Pieces.Add(new GPiece { Kind = PieceKind.Room, R = q.Rect, Room = q, Gap = 0 });
            var op = DungeonGenData.MainOutOf(t);
            // The signature is the template id plus "r" and the rotation, and "m" when mirrored.
            _placed[0] = new Placed { Room = Pieces[0], PieceStart = 0, Cum = op != null ? t.Traversal(null, op) : 0, Sig = t.Id + "r" + xf.Rot + (xf.Mirror ? "m" : "") };
            return true;
        }

        /// <summary>
        /// Filled only after a successful Run, with each item's Sig in item order.
        /// </summary>
        internal readonly List<string> SigParts = new List<string>();

        internal List<string> SlotOrder = new List<string>();
        internal string FailReason = "";
        // =====================================================================
        private List<Cand> GenerateCands(int i)
        {
            var kept = new List<Cand>();
            for (int a = 0; a < DungeonGenerator.PerSlotTries; a++)
            {
                Tries++;
                var c = BuildCand(i, a);
                if (c == null) continue;
                kept.Add(c);
            }
            var o = new List<int>();
            for (int a = 0; a < kept.Count; a++) o.Add(a);
            o.Sort((x, y) => kept[x].Score != kept[y].Score ? kept[x].Score.CompareTo(kept[y].Score) : x.CompareTo(y));
            var list = new List<Cand>(kept.Count);
            foreach (int j in o) list.Add(kept[j]);
            return list;
        }

        private void Commit(int i, Cand c)
        {
            // PieceStart is taken before the append, so Undo can cut exactly this item's pieces.
            int ps = Pieces.Count;
            Pieces.AddRange(c.News);
            _placed[i] = new Placed { Room = c.Q, PieceStart = ps, Cum = c.Cum, Sig = c.Sig };
        }

        /// <summary>
        /// Names the item after the furthest one ever committed, clamped to the last item; e.g.
        /// furthest 4 of 10 items names item 5. The size is that of the committed pieces only.
        /// </summary>
        private string Diag(string what, int furthest)
        {
            Bounds(NoPieces, out var b);
            int x = Math.Min(furthest + 1, _items.Count - 1);
            return what + " 막힘 " + _items[x].Id + " 외곽 " + b.W + "x" + b.D;
        }

        private void Undo(int i)
        {
            // Removes every piece from this item's start to the end, which is right only when i is
            // the most recently committed item; Run undoes in reverse order.
            Pieces.RemoveRange(_placed[i].PieceStart, Pieces.Count - _placed[i].PieceStart);
            _placed[i] = default(Placed);
        }

        internal DungeonGenRun(DungeonGenData data, GenParams p, int effSeed)
        {
            _d = data;
            _p = p;
            _effSeed = effSeed;
            _floorSeed = DungeonRng.Mix((uint)effSeed, (uint)p.GenVer, (uint)p.FloorIndex);
        }

        /// <summary>
        /// cands[i] null means item i's candidates have not been built for the current layout of
        /// earlier items; next[i] is the cursor into them. Success moves forward and clears the
        /// next item's list, so it is rebuilt against the new layout. Exhaustion steps back, undoes
        /// the previous item and tries its next candidate.
        /// </summary>
        internal bool Run()
        {
            BuildItems();
            int m = _items.Count;
            _placed = new Placed[m];
            if (!PlaceEntry()) return false;

            var cands = new List<Cand>[m];
            var next = new int[m];
            int i = 1;
            int furthest = 0;
            while (i < m)
            {
                if (cands[i] == null)
                {
                    // Stops before building a batch that would pass the total budget; e.g. Tries
                    // 950, PerSlotTries 100 and TotalTries 1000 give 1050 and fail. Once the
                    // branch has started, tries since then are held to BranchTries as well.
                    if (Tries + DungeonGenerator.PerSlotTries > DungeonGenerator.TotalTries || (_branchStartTries > 0 && Tries - _branchStartTries + DungeonGenerator.PerSlotTries > DungeonGenerator.BranchTries))
                    {
                        FailReason = Diag("총 배치 시도 상한 초과", furthest);
                        return false;
                    }
                    cands[i] = GenerateCands(i);
                    next[i] = 0;
                }
                if (next[i] < cands[i].Count)
                {
                    // Records the try count the first time the first branch item is about to be
                    // committed, which starts the branch budget above.
                    if (i == _mainCount && _branchStartTries == 0) _branchStartTries = Tries;
                    Commit(i, cands[i][next[i]++]);
                    if (i > furthest) furthest = i;
                    i++;
                    // Forces a rebuild of the next item even if it had candidates from an earlier
                    // pass.
                    if (i < m) cands[i] = null;
                }
                else
                {
                    cands[i] = null;
                    i--;
                    // Index 0 is the fixed entry and is never undone, so backing up to it fails;
                    // so does backing up more than MaxBackDepth items below the furthest one
                    // reached.
                    if (i < 1 || furthest - i > DungeonGenerator.MaxBackDepth)
                    {
                        FailReason = Diag("백트래킹 깊이 초과", furthest);
                        return false;
                    }
                    Undo(i);
                }
            }
            for (int a = 0; a < m; a++) SigParts.Add(_placed[a].Sig);
            return true;
        }

        /// <summary>
        /// Running count of BuildCand calls across the whole run, kept across backtracking.
        /// </summary>
        internal int Tries;

        private int _branchStartTries;
        // ---------------------------------------------------------------------
        private void BuildItems()
        {
            var slots = _d.MainSlots();
            int n = slots.Count;

            // Positions holding a ShuffleSlots id are refilled, left to right, with the ids of one
            // randomly picked valid order; e.g. slots A, B, C, D with B and D shuffled and pick D,
            // B give A, D, C, B.
            var ords = _d.ValidTrapOrders();
            if (ords.Count > 0)
            {
                var pick = ords[new DungeonRng(DungeonRng.Mix(_floorSeed, DungeonRng.Fnv1a64("trap_order"))).Next(ords.Count)];
                int k = 0;
                for (int i = 0; i < n; i++)
                    if (_d.ShuffleSlots.Contains(slots[i].Id)) slots[i] = _d.FindSlot(pick[k++]);
            }
            SlotOrder = new List<string>();
            foreach (var s in slots) SlotOrder.Add(s.Id);

            var rng = new DungeonRng(DungeonRng.Mix(_floorSeed, DungeonRng.Fnv1a64("plan")));
            // seg[j] is the segment of the gap between slot j and j + 1: the count of gate slots
            // among 0 to j. E.g. four slots with slot 1 a gate give seg 0, 1, 1.
            var seg = new int[Math.Max(0, n - 1)];
            int gate = 0;
            for (int j = 0; j < n - 1; j++) { if (slots[j].Gate) gate++; seg[j] = gate; }
            int segCount = gate + 1;

            // put[j] holds the beat kinds planned for gap j.
            var put = new List<string>[Math.Max(1, n)];
            for (int j = 0; j < put.Length; j++) put[j] = new List<string>();
            // Only segments with at least one gap allowing "rest" get beats. Each attempt places
            // one rest, a gallery with chance 1 in 5 outside the first segment, and an ambush or
            // obstacle with chance 1 in 3. Attempts stop once the summed difficulty is in range.
            for (int g = 0; g < segCount; g++)
            {
                var anyRest = new List<int>();
                var all = new List<int>();
                for (int i = 0; i < n - 1; i++)
                {
                    if (seg[i] != g || !_d.GapPools.TryGetValue(i, out var pool)) continue;
                    if (pool.Contains("rest")) anyRest.Add(i);
                    all.Add(i);
                }
                if (anyRest.Count == 0) continue;
                var chosen = new List<KeyValuePair<int, string>>();
                for (int attempt = 0; attempt < 5; attempt++)
                {
                    chosen.Clear();
                    chosen.Add(new KeyValuePair<int, string>(anyRest[rng.Next(anyRest.Count)], "rest"));
                    if (_d.Beats.ContainsKey("gallery") && g >= 1 && rng.Next(5) == 0)
                        AddRandomBeat(chosen, all, "gallery", rng);
                    if (rng.Next(3) == 0) AddRandomBeat(chosen, all, rng.Next(2) == 0 ? "ambush" : "obstacle", rng);

                    int difficulty = 0;
                    // The difficulty of a kind is read from the first template in its beat pool
                    // only.
                    foreach (var item in chosen) difficulty += _d.Beats.TryGetValue(item.Value, out var pool) && pool.Count > 0 ? pool[0].Difficulty : 0;
                    if (difficulty >= _d.SegDifficultyMin && difficulty <= _d.SegDifficultyMax) break;
                }
                // If none of the 5 attempts lands in range, the last attempt's choice is used
                // anyway.
                foreach (var item in chosen) put[item.Key].Add(item.Value);
            }
            // When a gallery beat kind exists and the plan has none, one is added at a random gap
            // whose pool allows it.
            if (_d.Beats.ContainsKey("gallery"))
            {
                bool has = false;
                foreach (var list in put) if (list.Contains("gallery")) has = true;
                if (!has)
                {
                    var cand = new List<int>();
                    for (int i = 0; i < n - 1; i++)
                        if (_d.GapPools.TryGetValue(i, out var pool) && pool.Contains("gallery"))
                            cand.Add(i);
                    if (cand.Count > 0) put[cand[rng.Next(cand.Count)]].Add("gallery");
                }
            }

            for (int i = 0; i < n; i++)
            {
                var sd = slots[i];
                // Slot i is reached through gap i - 1, hence StretchGap max(0, i - 1).
                var it = new Item { Id = sd.Id, Slot = sd, StretchGap = Math.Max(0, i - 1), Cands = new List<RoomTemplate>() };
                foreach (var id in sd.Candidates) it.Cands.Add(_d.Templates[id]);
                // The last slot is averaged without an exit and the first without an entrance.
                it.AvgTrav = Avg(it.Cands, i < n - 1, i > 0);
                // Seeds come from the item id, so an item's candidates depend on its id and the
                // floor seed, not on its position.
                it.Seed = DungeonRng.Mix(_floorSeed, DungeonRng.Fnv1a64(it.Id));
                _items.Add(it);
                // The last slot has no gap after it, so no beats follow it.
                if (i >= n - 1) continue;
                int bi = 0;
                foreach (var kind in put[i])
                {
                    // Beat ids encode gap, order in the gap and kind, e.g. "beat_03_0_rest".
                    var be = new Item
                    {
                        Id = "beat_" + i.ToString("00") + "_" + (bi++) + "_" + kind,
                        BeatKind = kind,
                        StretchGap = i,
                        Cands = _d.Beats[kind],
                    };
                    be.AvgTrav = Avg(be.Cands, true, true);
                    be.Seed = DungeonRng.Mix(_floorSeed, DungeonRng.Fnv1a64(be.Id));
                    _items.Add(be);
                }
            }
            // Everything added so far is the main route; items from here on belong to the branch.
            _mainCount = _items.Count;
            _suffixTrav = new int[_mainCount + 1];
            for (int i = _mainCount - 1; i >= 0; i--) _suffixTrav[i] = _suffixTrav[i + 1] + _items[i].AvgTrav;
            // Marks 1 or 2 main items, never the entry, as Loop; the same item can be drawn twice.
            // This happens only with more than two main items.
            int loops = 1 + rng.Next(2);
            for (int k = 0; k < loops && _mainCount > 2; k++) _items[1 + rng.Next(_mainCount - 1)].Loop = true;

            BuildBranchItems();

            _itemGap = new int[_items.Count];
            for (int i = 0; i < _items.Count; i++) _itemGap[i] = _items[i].StretchGap;
        }

        /// <summary>
        /// Adds one beat of the given kind at a random gap whose pool allows it, and adds nothing
        /// if no gap does or the kind has no beat pool.
        /// </summary>
        private void AddRandomBeat(List<KeyValuePair<int, string>> chosen, List<int> gaps, string kind, DungeonRng rng)
        {
            var ok = new List<int>();
            foreach (int g in gaps) if (_d.GapPools[g].Contains(kind)) ok.Add(g);
            if (ok.Count > 0 && _d.Beats.ContainsKey(kind))
                chosen.Add(new KeyValuePair<int, string>(ok[rng.Next(ok.Count)], kind));
        }

        // ---------------------------------------------------------------------
        private static int Avg(List<RoomTemplate> list, bool needOut, bool hasIn)
        {
            // An empty list gives 0; the mean is truncated, e.g. traversals 10 and 11 give 10.
            if (list.Count == 0) return 0;
            int sum = 0;
            foreach (var t in list)
                sum += t.Traversal(hasIn ? t.Find("in") : null, needOut ? DungeonGenData.MainOutOf(t) : null);
            return sum / list.Count;
        }

        // ---------------------------------------------------------------------
        private static bool Exempt(GPiece x, GPiece y)
        {
            if (x.Kind == PieceKind.Reserve || y.Kind == PieceKind.Reserve)
                return x.Owner == y || y.Owner == x;
            if (x.Kind == PieceKind.Corridor)
            {
                if (y.Kind == PieceKind.Corridor) return x.From == y.From || x.From == y.To || x.To == y.From || x.To == y.To;
                return x.From == y || x.To == y;
            }
            if (y.Kind == PieceKind.Corridor) return y.From == x || y.To == x;
            return false;
        }

        /// <summary>
        /// Tests piece x against every committed piece and every other new piece, skipping x itself
        /// by reference.
        /// </summary>
        private bool Conflicts(GPiece x, List<GPiece> news)
        {
            for (int i = 0; i < Pieces.Count; i++)
            {
                var y = Pieces[i];
                if (x.R.Overlaps(y.R, Margin(x, y))) return true;
            }
            for (int i = 0; i < news.Count; i++)
            {
                var y = news[i];
                if (y == x) continue;
                if (x.R.Overlaps(y.R, Margin(x, y))) return true;
            }
            return false;
        }

        /// <summary>
        /// Order matters: exempt pairs get 0, a branch piece x against a reserve y gets -100000,
        /// pieces on different sides of the branch flag get _branchSeparation, and everything else
        /// 2. A reserve x against a branch y falls through to 2.
        /// </summary>
        private int Margin(GPiece x, GPiece y)
        {
            if (Exempt(x, y)) return 0;
            if (y.Kind == PieceKind.Reserve && x.Branch) return -100000;
            if (x.Branch != y.Branch && x.Kind != PieceKind.Reserve && y.Kind != PieceKind.Reserve) return _branchSeparation;
            return 2;
        }

        private static int Min(List<RoomTemplate> list, bool needOut, bool hasIn)
        {
            // int.MaxValue marks "none seen", so an empty list gives 0.
            int r = int.MaxValue;
            foreach (var t in list)
                r = Math.Min(r, t.Traversal(hasIn ? t.Find("in") : null, needOut ? DungeonGenData.MainOutOf(t) : null));
            return r == int.MaxValue ? 0 : r;
        }

        // ---------------------------------------------------------------------
        private bool Bounds(List<GPiece> news, out IRect box)
        {
            bool has = false;
            box = new IRect(0, 0, 0, 0);
            for (int src = 0; src < 2; src++)
            {
                var list = src == 0 ? Pieces : news;
                for (int i = 0; i < list.Count; i++)
                {
                    if (list[i].Kind == PieceKind.Reserve) continue;
                    var r = list[i].R;
                    if (!has) { box = r; has = true; }
                    else
                    {
                        if (r.X0 < box.X0) box.X0 = r.X0;
                        if (r.Z0 < box.Z0) box.Z0 = r.Z0;
                        if (r.X1 > box.X1) box.X1 = r.X1;
                        if (r.Z1 > box.Z1) box.Z1 = r.Z1;
                    }
                }
            }
            return has;
        }

        /// <summary>
        /// Pads the box by 1 on each side and requires its diagonal to be at most 516; e.g. a 300 x
        /// 400 box gives 302² + 402² = 252808, under 516² = 266256, and fits.
        /// </summary>
        private static bool BoxFits(IRect box)
        {
            long w = box.W + 2, d = box.D + 2;
            long lim = 516;
            return w * w + d * d <= lim * lim;
        }

        /// <summary>
        /// Stays at 2 unless a branch spec sets it.
        /// </summary>
        private int _branchSeparation = 2;

        /// <summary>
        /// Set only when some slot has a branch spec; branch items exist only then, so branch-only
        /// methods can rely on it.
        /// </summary>
        BranchSpec _branch;

        private int _branchTarget;
        /// <summary>
        /// Over branch items only: _brSuffix sums AvgTrav and _brMinSuffix sums the shortest
        /// traversal from each item to the end.
        /// </summary>
        private int[] _brSuffix;
        private int[] _brMinSuffix;

        // 보조 동선(레버 가지) 아이템 구성
        private void BuildBranchItems()
        {
            SlotDef bs = null;
            foreach (var s in _d.Slots) if (s.Branch != null) { bs = s; break; }
            if (bs == null) return;
            var b = _branch = bs.Branch;
            _branchSeparation = b.Separation;
            int parent = -1;
            for (int i = 0; i < _mainCount; i++)
                if (_items[i].Slot != null && _items[i].Slot.Id == bs.BranchOf) parent = i;
            if (parent < 0) return;

            var rng = new DungeonRng(DungeonRng.Mix(_floorSeed, DungeonRng.Fnv1a64("branch_plan")));
            _branchTarget = rng.NextInt(b.TargetMin, b.TargetMax);
            var leverCands = new List<RoomTemplate>();
            foreach (var id in bs.Candidates) leverCands.Add(_d.Templates[id]);
            // Floored at 1 so the per-room step can never be 0.
            int trapTrav = Math.Max(1, Avg(_d.Beats[b.KindTrap], true, true));
            int exitDist = 0;
            foreach (var id in _items[parent].Slot.Candidates)
            {
                var t = _d.Templates[id];
                // Manhattan distance from the template's centre to its branch opening, in
                // unrotated local coordinates, averaged over the parent's candidates.
                t.PointOf(t.Find(b.Opening), out int ox, out int oz);
                exitDist += Math.Abs(t.W / 2 - ox) + Math.Abs(t.D / 2 - oz);
            }
            exitDist /= Math.Max(1, _items[parent].Slot.Candidates.Count);
            int per = trapTrav + 28;
            int rooms = Clamp((_branchTarget - Avg(leverCands, false, true) - exitDist + per - 1) / per, b.RoomsMin, b.RoomsMax);
            int rest = b.RestMin == b.RestMax ? b.RestMin : rng.NextInt(b.RestMin, b.RestMax);
            // Monster count is MonsterMax with chance 1 in 3, otherwise MonsterMin.
            int monster = rng.Next(3) == 0 ? b.MonsterMax : b.MonsterMin;
            int turn = rng.NextInt(b.TurnMin, b.TurnMax);
            while (rooms - rest - monster - turn < b.TrapMin && turn > b.TurnMin) turn--;
            while (rooms - rest - monster - turn < b.TrapMin && monster > b.MonsterMin) monster--;

            var kinds = new string[rooms];
            for (int k = 0; k < rest; k++)
            {
                // Rest rooms go near the middle; a taken spot is probed forward, wrapping past the
                // end.
                int at = Clamp(rooms / 2 + rng.NextInt(-1, 1), 0, rooms - 1);
                while (kinds[at] != null) at = (at + 1) % rooms;
                kinds[at] = b.KindRest;
            }
            // 꺾임 방은 서로 붙지 않게
            for (int k = 0; k < turn; k++)
            {
                int at = -1;
                for (int tr = 0; tr < 20 && at < 0; tr++)
                {
                    int c = rng.Next(rooms);
                    bool ok = kinds[c] == null
                        && (c == 0 || kinds[c - 1] != b.KindTurn)
                        && (c == rooms - 1 || kinds[c + 1] != b.KindTurn);
                    if (ok) at = c;
                }
                if (at >= 0) kinds[at] = b.KindTurn;
            }
            for (int k = 0; k < monster; k++)
            {
                int at = rng.Next(rooms);
                while (kinds[at] != null) at = (at + 1) % rooms;
                kinds[at] = b.KindMonster;
            }
            // Every spot still empty becomes a trap room.
            for (int k = 0; k < rooms; k++) if (kinds[k] == null) kinds[k] = b.KindTrap;

            int gap = _items[parent].StretchGap;
            for (int k = 0; k < rooms; k++)
            {
                // The first branch room hangs off the main parent's branch opening, and each later
                // one off the previous branch item's main exit, because _items.Count - 1 is read
                // before the Add.
                var it = new Item
                {
                    Id = "br_" + k.ToString("00") + "_" + kinds[k],
                    BeatKind = kinds[k],
                    StretchGap = gap,
                    Cands = _d.Beats[kinds[k]],
                    IsBranch = true,
                    ParentIndex = k == 0 ? parent : _items.Count - 1,
                    ParentRole = k == 0 ? b.Opening : "",
                };
                it.AvgTrav = Avg(it.Cands, true, true);
                it.Seed = DungeonRng.Mix(_floorSeed, DungeonRng.Fnv1a64(it.Id));
                _items.Add(it);
            }
            // The lever room closes the chain and is averaged without an exit.
            var lever = new Item { Id = bs.Id, Slot = bs, StretchGap = gap, Cands = leverCands, IsBranch = true, IsLever = true, ParentIndex = _items.Count - 1 };
            lever.AvgTrav = Avg(leverCands, false, true);
            lever.Seed = DungeonRng.Mix(_floorSeed, DungeonRng.Fnv1a64(lever.Id));
            _items.Add(lever);

            _brSuffix = new int[_items.Count + 1];
            _brMinSuffix = new int[_items.Count + 1];
            // Filled backward from the end, so entry k covers items k to the lever; entries below
            // _mainCount stay 0.
            for (int k = _items.Count - 1; k >= _mainCount; k--)
            {
                _brSuffix[k] = _brSuffix[k + 1] + _items[k].AvgTrav;
                _brMinSuffix[k] = _brMinSuffix[k + 1] + Min(_items[k].Cands, !_items[k].IsLever, true);
            }
        }

        private int BranchPrevCum(int parent, GenRoom pr, int px0, int pz0)
        {
            // Inside the branch the parent's committed Cum is used. For the first branch room it
            // is the Manhattan distance from the parent room's centre to the exit, with doubled
            // coordinates halved; e.g. rect x 0 to 20, z 0 to 10 and exit (20, 5) give (20 + 0) /
            // 2 = 10.
            if (_items[parent].IsBranch) return _placed[parent].Cum;
            var b = pr.Rect;
            return (Math.Abs(b.X0 + b.X1 - 2 * px0) + Math.Abs(b.Z0 + b.Z1 - 2 * pz0)) / 2;
        }
        private bool BranchCumOk(Item it, int i, int cum)
        {
            // The lever must end inside LenMin to LenMax; earlier rooms are rejected only when
            // even the shortest remaining rooms would overshoot LenMax.
            if (it.IsLever) return cum >= _branch.LenMin && cum <= _branch.LenMax;
            return cum + _brMinSuffix[i + 1] <= _branch.LenMax;
        }

        /// <summary>
        /// True when (x, z) is strictly within LeverPortalMin of the centre of the last main item's
        /// room; that centre is also returned.
        /// </summary>
        private bool NearPortal(int x, int z, out int pcx, out int pcz)
        {
            var pb = _placed[_mainCount - 1].Room.R;
            pcx = (pb.X0 + pb.X1) / 2; pcz = (pb.Z0 + pb.Z1) / 2;
            long dx = x - pcx, dz = z - pcz;
            long m = _branch.LeverPortalMin;
            return dx * dx + dz * dz < m * m;
        }
        /// <summary>
        /// Compares the centres of the lever rect and the last main room, rejecting the lever when
        /// they are closer than LeverPortalMin.
        /// </summary>
        private bool LeverFarFromPortal(IRect lever)
        {
            var pb = _placed[_mainCount - 1].Room.R;
            long dx = (lever.X0 + lever.X1 - pb.X0 - pb.X1) / 2;
            long dz = (lever.Z0 + lever.Z1 - pb.Z0 - pb.Z1) / 2;
            long m = _branch.LeverPortalMin;
            return dx * dx + dz * dz >= m * m;
        }

        // 곧 붙일 방 예약 자리
        private bool AddReserve(List<GPiece> news, GPiece owner, TplOpening so)
        {
            // The reserve runs out from the side opening, 2w + 12 deep and 2 * ((w + 4) / 2) wide;
            // e.g. w 6 gives 24 by 10. Direction 0 is +z, 1 is -x, 2 is -z and 3 is +x.
            OpeningWorld(owner.Room, so, out int x, out int z, out int dir, out int w);
            int D = 2 * w + 12;
            int half = (w + 4) / 2;
            IRect rr;
            switch (dir)
            {
                case 0: rr = new IRect(x - half, z, x + half, z + D); break;
                case 1: rr = new IRect(x - D, z - half, x, z + half); break;
                case 2: rr = new IRect(x - half, z - D, x + half, z); break;
                default: rr = new IRect(x, z - half, x + D, z + half); break;
            }
            var pc = new GPiece { Kind = PieceKind.Reserve, R = rr, Owner = owner, Gap = owner.Gap };
            // The reserve may not come within 2 of any non-reserve piece except its owner.
            for (int src = 0; src < 2; src++)
            {
                var list = src == 0 ? Pieces : news;
                for (int i = 0; i < list.Count; i++)
                {
                    var q = list[i];
                    if (q == owner || q.Kind == PieceKind.Reserve) continue;
                    if (rr.Overlaps(q.R, 2)) return false;
                }
            }
            // Bounds skips reserves, so the reserve rect is folded into the box by hand before the
            // circle test.
            Bounds(news, out var box);
            if (rr.X0 < box.X0) box.X0 = rr.X0;
            if (rr.Z0 < box.Z0) box.Z0 = rr.Z0;
            if (rr.X1 > box.X1) box.X1 = rr.X1;
            if (rr.Z1 > box.Z1) box.Z1 = rr.Z1;
            if (!BoxFits(box)) return false;
            news.Add(pc);
            return true;
        }

        // 가지가 붙는 방의 보조 출구 앞 여유 감점
        private long BranchFrontier(List<GPiece> news, GPiece q)
        {
            bool has = false;
            foreach (var s in _d.Slots) if (s.Branch != null && s.BranchOf == q.Room.SlotId) has = true;
            if (!has) return 0;
            long sum = 0;
            foreach (var o in q.Room.Template.Openings)
            {
                if (o.Role != "side") continue;
                OpeningWorld(q.Room, o, out int x, out int z, out int dir, out int _);
                sum += (FreeAhead - FreeRun(news, x, z, dir, true)) * FrontierWeight;
            }
            return sum;
        }

        /// <summary>
        /// Maps the opening's template point through the room transform and offsets it by the rect
        /// origin. dir is the world direction of the opening's side.
        /// </summary>
        private static void OpeningWorld(GenRoom r, TplOpening o, out int x, out int z, out int dir, out int width)
        {
            r.Template.PointOf(o, out int lx, out int lz);
            r.Xf.Apply(lx, lz, out int wx, out int wz);
            x = r.Rect.X0 + wx;
            z = r.Rect.Z0 + wz;
            dir = r.Xf.Dir(o.Side);
            width = o.Width;
        }

        /// <summary>
        /// Gathers trap types from every room placed before item i. A candidate that would bring in
        /// a type not yet seen is kept only if it has an intro area.
        /// </summary>
        private List<RoomTemplate> FilterByIntro(Item it, int i)
        {
            // 직전까지 섞인 유형
            var pool = new List<string>();
            for (int k = 0; k < i; k++)
                foreach (var tt in _placed[k].Room.Room.Template.TrapTypes())
                    if (!pool.Contains(tt)) pool.Add(tt);

            var r = new List<RoomTemplate>();
            foreach (var t in it.Cands)
            {
                bool mixed = false;
                foreach (var tt in t.TrapTypes()) if (!pool.Contains(tt)) mixed = true;
                if (mixed && !t.HasIntro) continue;      // 새 유형 = 안전지대 필수
                r.Add(t);
            }
            return r;
        }

        // ---------------------------------------------------------------------
        // 여유 방향 검사
        private int FreeRun(List<GPiece> news, int x, int z, int dir, bool ignoreReserve = false)
        {
            int h = FrontierHalfWidth;
            int D = FreeAhead;
            int run = D;
            switch (dir)
            {
                case 0: scanStrip(news, new IRect(x - h, z, x + h, z + D)); break;
                case 1: scanStrip(news, new IRect(x - D, z - h, x, z + h)); break;
                case 2: scanStrip(news, new IRect(x - h, z - D, x + h, z)); break;
                default: scanStrip(news, new IRect(x, z - h, x + D, z + h)); break;
            }
            return run;

            void scanStrip(List<GPiece> ps, IRect hr)
            {
                for (int src = 0; src < 2; src++)
                {
                    var list = src == 0 ? Pieces : ps;
                    for (int i = 0; i < list.Count; i++)
                    {
                        if (ignoreReserve && list[i].Kind == PieceKind.Reserve) continue;
                        IRect r = list[i].R;
                        if (!hr.Overlaps(r, 0)) continue;
                        int gap;
                        switch (dir)
                        {
                            case 0: gap = r.Z0 - z; break;
                            case 1: gap = x - r.X1; break;
                            case 2: gap = z - r.Z1; break;
                            default: gap = r.X0 - x; break;
                        }
                        if (gap < 0) gap = 0;
                        if (gap < run) run = gap;
                    }
                }
            }
        }

        private static int Clamp(int v, int lo, int hi) => v < lo ? lo : v > hi ? hi : v;

        // 복도가 두 조각 사이 틈을 정확히 메우는지
        private static bool ResolveOk(GPiece c)
        {
            var a = c.From.R;
            var b = c.To.R;
            int w = c.Width;
            int ox0 = Math.Max(a.X0, b.X0);
            int ox1 = Math.Min(a.X1, b.X1);
            int oz0 = Math.Max(a.Z0, b.Z0);
            int oz1 = Math.Min(a.Z1, b.Z1);
            int gz = Math.Max(b.Z0 - a.Z1, a.Z0 - b.Z1);
            int gx = Math.Max(b.X0 - a.X1, a.X0 - b.X1);
            if (gz >= 1 && ox1 - ox0 >= w)
            {
                int z0 = a.Z1 <= b.Z0 ? a.Z1 : b.Z1;
                return c.R.X0 * 2 == ox0 + ox1 - w && c.R.X1 * 2 == ox0 + ox1 + w && c.R.Z0 == z0 && c.R.Z1 == z0 + gz;
            }
            if (gx >= 1 && oz1 - oz0 >= w)
            {
                int x0 = a.X1 <= b.X0 ? a.X1 : b.X1;
                return c.R.Z0 * 2 == oz0 + oz1 - w && c.R.Z1 * 2 == oz0 + oz1 + w && c.R.X0 == x0 && c.R.X1 == x0 + gx;
            }
            return false;
        }

        // 꺾은선 경로 → 허브 + 복도 조각
        private static bool BuildChain(List<GPiece> news, GPiece P, GPiece Q, int[] px, int[] pz, int w, CorrKind ck, int gap, List<GPiece> hubs, bool endsAreHubs = false)
        {
            int n = px.Length;
            int h = w / 2;
            var nodes = new GPiece[n];
            nodes[0] = P;
            nodes[n - 1] = Q;
            for (int i = 1; i < n - 1; i++)
            {
                var hub = new GPiece { Kind = PieceKind.Hub, R = new IRect(px[i] - h, pz[i] - h, px[i] + h, pz[i] + h), Gap = gap };
                nodes[i] = hub;
                news.Add(hub);
                if (hubs != null) hubs.Add(hub);
            }
            for (int i = 0; i < n - 1; i++)
            {
                int dx = px[i + 1] - px[i];
                int dz = pz[i + 1] - pz[i];
                if ((dx != 0) == (dz != 0)) return false;
                int len = Math.Abs(dx) + Math.Abs(dz);
                // E.g. from a room at (0, 0) to a hub at (0, 20) with h 2, the corridor spans z 0
                // to 18.
                int s0 = i > 0 || endsAreHubs ? h : 0;
                int s1 = i + 1 < n - 1 || endsAreHubs ? h : 0;
                if (len - s0 - s1 < DungeonGenerator.MinCorridor) return false;
                int sx = Math.Sign(dx);
                int sz = Math.Sign(dz);
                int ax = px[i] + sx * s0;
                int az = pz[i] + sz * s0;
                int bx = px[i + 1] - sx * s1;
                int bz = pz[i + 1] - sz * s1;
                var r = dx != 0
                    ? new IRect(Math.Min(ax, bx), pz[i] - h, Math.Max(ax, bx), pz[i] + h)
                    : new IRect(px[i] - h, Math.Min(az, bz), px[i] + h, Math.Max(az, bz));
                news.Add(new GPiece { Kind = PieceKind.Corridor, R = r, From = nodes[i], To = nodes[i + 1], Width = w, CK = ck, Gap = gap });
            }
            return true;
        }

        /// <summary>
        /// Every new piece must clear overlaps and every new corridor must pass ResolveOk; then the
        /// combined box must exist and fit the circle.
        /// </summary>
        private bool AllFit(List<GPiece> news)
        {
            for (int i = 0; i < news.Count; i++)
            {
                if (Conflicts(news[i], news)) return false;
                if (news[i].Kind == PieceKind.Corridor && !ResolveOk(news[i])) return false;
            }
            return Bounds(news, out var box) && BoxFits(box);
        }

        private GenRoom MakeRoom(string id, string slotId, string beatKind, GenKind kind, RoomTemplate t, GXf xf, int ox, int oz)
            => new GenRoom { Id = id, SlotId = slotId, BeatKind = beatKind, Kind = kind, Template = t, Xf = xf, Height = t.Height, Rect = new IRect(ox, oz, ox + xf.SizeX, oz + xf.SizeZ) };

        // ---------------------------------------------------------------------
        // 아이템 i의 a번째 후보: 템플릿·회전·복도 모양·길이를 뽑아 조각을 만든다
        private Cand BuildCand(int i, int a)
        {
            var it = _items[i];
            var rng = new DungeonRng(DungeonRng.Mix(it.Seed, 4096UL + (ulong)a));
            int parent = it.IsBranch ? it.ParentIndex : i - 1;
            var pp = _placed[parent].Room;
            var pr = pp.Room;
            // Uses the parent opening named by ParentRole, otherwise the parent template's main
            // exit.
            var po = it.ParentRole.Length > 0 ? pr.Template.Find(it.ParentRole) : DungeonGenData.MainOutOf(pr.Template);
            OpeningWorld(pr, po, out int ex, out int ez, out int edir, out int ew);
            var pool = it.IsBranch ? it.Cands : FilterByIntro(it, i);
            if (pool.Count == 0)
            {
                FailReason = "첫 등장 안전지대 규칙을 만족하는 템플릿이 없음: " + it.Id;
                return null;
            }
            var t = pool[rng.Next(pool.Count)];
            var ti = t.Find("in");
            bool mirror = t.AllowMirror && rng.Next(2) == 1;
            int trav = t.Traversal(ti, DungeonGenData.MainOutOf(t));
            Bounds(NoPieces, out var bb);
            int cx = (bb.X0 + bb.X1) / 2;
            int cz = (bb.Z0 + bb.Z1) / 2;

            // 회전별 가중치: 중심 쪽·직진일수록 높다, 되돌아가기는 금지
            var weights = new int[4];
            var dirs = new int[4];
            for (int r = 0; r < 4; r++)
            {
                var xr = new GXf { Rot = r, Mirror = mirror, W = t.W, D = t.D };
                int dir = xr.Dir(GDir.Opp(ti.Side));
                dirs[r] = dir;
                int turn = (dir - edir) & 3;
                // turn = (dir - edir) & 3: 0 runs straight, 1 and 3 turn, and 2 would double back,
                // so it gets weight 0.
                if (!t.RotAllowed(r) || turn == 2) { weights[r] = 0; continue; }
                // Dot product of the route direction with the vector from the exit to the box
                // centre; near the portal, branch rooms use the negated product toward the portal
                // centre instead, favouring directions away from it.
                int toward = GDir.Dx[dir] * (cx - ex) + GDir.Dz[dir] * (cz - ez);
                if (it.IsBranch && NearPortal(ex, ez, out int pcx, out int pcz))
                    toward = -(GDir.Dx[dir] * (pcx - ex) + GDir.Dz[dir] * (pcz - ez));
                // E.g. toward 100 gives 4 + 4 = 8, plus 1 when straight; toward -200 gives -4,
                // clamped to 1.
                weights[r] = Clamp(4 + toward / 25, 1, 8) + (turn == 0 ? 1 : 0);
            }
            int rot = rng.Pick(weights);
            // A negative pick is treated as no usable rotation.
            if (rot < 0) return null;
            int odir = dirs[rot];
            int turnTo = (odir - edir) & 3;
            var xf = new GXf { Rot = rot, Mirror = mirror, W = t.W, D = t.D };
            // The corridor takes the narrower of the parent exit and the entrance.
            int cw = Math.Min(ew, ti.Width);
            int half = cw / 2;
            int pad = 4;

            Shape shape;
            // Any turn forces Bend. Straight Loop items use Loop on every third try; a beat
            // following a non-slot room draws Direct 55%, HubStraight 30% or Jog 15%, and all
            // other items draw HubStraight 70% or Jog 30%.
            if (turnTo != 0) shape = Shape.Bend;
            else
            {
                bool fromNonSlot = pr.Kind != GenKind.Slot && it.IsBeat;
                int roll = rng.Next(100);
                if (it.Loop && a % 3 == 0) shape = Shape.Loop;
                else if (fromNonSlot) shape = roll < 55 ? Shape.Direct : roll < 85 ? Shape.HubStraight : Shape.Jog;
                else shape = roll < 70 ? Shape.HubStraight : Shape.Jog;
            }
            // Shortest length each shape can be built in; e.g. cw 6 gives 24 for Jog and Loop and
            // 14 for HubStraight.
            int minLen;
            switch (shape)
            {
                case Shape.Direct: minLen = pad + 2; break;
                case Shape.Jog:
                case Shape.Loop: minLen = 2 * cw + 12; break;
                default: minLen = 8 + cw; break;
            }
            if (minLen > DungeonGenerator.StretchMax) return null;

            // Main items split 1330, minus the traversal so far and the average room traversal
            // still ahead, evenly over the remaining main items. E.g. prevCum 300, suffix 500 and
            // 5 items left give share 106, then a length of 79 to 132 before clamping. Branch
            // items use _branchTarget and the branch suffix instead.
            int prevCum = it.IsBranch ? BranchPrevCum(parent, pr, ex, ez) : _placed[i - 1].Cum;
            int left = it.IsBranch ? _branchTarget - prevCum - _brSuffix[i] : 1330 - prevCum - _suffixTrav[i];
            int share = left / ((it.IsBranch ? _items.Count : _mainCount) - i);
            int len = Clamp(share * (75 + rng.Next(51)) / 100, minLen, DungeonGenerator.StretchMax);
            // Some main items ignore the budget and take a uniform random length.
            if (!it.IsBranch && rng.Next(100) < DungeonGenerator.UniformStretchPct) len = rng.NextInt(minLen, DungeonGenerator.StretchMax);
            if (it.IsBranch && !BranchCumOk(it, i, prevCum + len + trav)) return null;

            int fx = GDir.Dx[edir];
            int fz = GDir.Dz[edir];
            // Jog and Loop offset to one side of the exit direction, chosen at random.
            int side = rng.Next(2) == 0 ? GDir.Rot(edir, 1) : GDir.Rot(edir, 3);
            int sx = GDir.Dx[side];
            int sz = GDir.Dz[side];
            int loopOff = 0;

            int[] xs, zs;
            string tag;
            switch (shape)
            {
                // Every shape starts along the exit direction, and each point list's Manhattan
                // length is len.
                case Shape.Direct:
                    xs = new[] { ex, ex + fx * len };
                    zs = new[] { ez, ez + fz * len };
                    tag = "D";
                    break;
                case Shape.HubStraight:
                    {
                        int hd = rng.NextInt(pad + half, len - pad - half);
                        xs = new[] { ex, ex + fx * hd, ex + fx * len };
                        zs = new[] { ez, ez + fz * hd, ez + fz * len };
                        tag = "H";
                        break;
                    }
                // Runs hd along the exit direction, then len - hd along the new direction; turnTo
                // 1 is tagged L and 3 R.
                case Shape.Bend:
                    {
                        int hd = rng.NextInt(pad + half, len - pad - half);
                        int ox = GDir.Dx[odir];
                        int oz = GDir.Dz[odir];
                        int hx = ex + fx * hd;
                        int hz = ez + fz * hd;
                        xs = new[] { ex, hx, hx + ox * (len - hd) };
                        zs = new[] { ez, hz, hz + oz * (len - hd) };
                        tag = turnTo == 1 ? "L" : "R";
                        break;
                    }
                // Forward s0, sideways mid, forward s1; e.g. len 40 and cw 6 could give s0 10, mid
                // 12, s1 18.
                case Shape.Jog:
                    {
                        int mid = rng.NextInt(pad + cw, len - 2 * (pad + half));
                        int s0 = rng.NextInt(pad + half, len - mid - (pad + half));
                        int s1 = len - s0 - mid;
                        int hx = ex + fx * s0;
                        int hz = ez + fz * s0;
                        int jx = hx + sx * mid;
                        int jz = hz + sz * mid;
                        xs = new[] { ex, hx, jx, jx + fx * s1 };
                        zs = new[] { ez, hz, jz, jz + fz * s1 };
                        tag = side == GDir.Rot(edir, 1) ? "Jl" : "Jr";
                        break;
                    }
                // Loop goes straight through two hubs mid apart; loopOff is how far the parallel
                // detour sits to the side.
                default:
                    {
                        int mid = rng.NextInt(pad + cw, len - 2 * (pad + half));
                        int s0 = rng.NextInt(pad + half, len - mid - (pad + half));
                        int s1 = len - s0 - mid;
                        loopOff = rng.NextInt(pad + cw, pad + cw + 10);
                        int hx = ex + fx * s0;
                        int hz = ez + fz * s0;
                        int jx = hx + fx * mid;
                        int jz = hz + fz * mid;
                        xs = new[] { ex, hx, jx, jx + fx * s1 };
                        zs = new[] { ez, hz, jz, jz + fz * s1 };
                        tag = side == GDir.Rot(edir, 1) ? "Ol" : "Or";
                        break;
                    }
            }

            // The room origin is set so the transformed entrance point lands exactly on the
            // route's last point.
            int endX = xs[xs.Length - 1];
            int endZ = zs[zs.Length - 1];
            t.PointOf(ti, out int lx, out int lz);
            xf.Apply(lx, lz, out int ax, out int az);
            var kind = it.IsLever ? GenKind.Lever : it.IsBeat ? GenKind.Beat : GenKind.Slot;
            var q = MakeRoom(it.Id, it.Slot != null ? it.Slot.Id : "", it.BeatKind, kind, t, xf, endX - ax, endZ - az);
            if (it.IsLever && !LeverFarFromPortal(q.Rect)) return null;

            var qp = new GPiece { Kind = PieceKind.Room, R = q.Rect, Room = q, Gap = it.StretchGap, Branch = it.IsBranch };
            var news = new List<GPiece>();
            var hubs = new List<GPiece>();
            if (!BuildChain(news, pp, qp, xs, zs, cw, CorrKind.Main, it.StretchGap, hubs, false)) return null;
            // Hubs and corridors inherit the branch flag so Margin separates them from main-route
            // pieces.
            foreach (var pc in news) pc.Branch = it.IsBranch;
            // Adds a second chain between the centres of the two hubs via the offset side points,
            // trimmed at both ends since both ends are hubs.
            if (shape == Shape.Loop)
            {
                var h0 = hubs[0];
                var h1 = hubs[1];
                int x0 = (h0.R.X0 + h0.R.X1) / 2;
                int z0 = (h0.R.Z0 + h0.R.Z1) / 2;
                int x1 = (h1.R.X0 + h1.R.X1) / 2;
                int z1 = (h1.R.Z0 + h1.R.Z1) / 2;
                var lp = new List<GPiece>();
                int[] lxs = { x0, x0 + sx * loopOff, x1 + sx * loopOff, x1 };
                int[] lzs = { z0, z0 + sz * loopOff, z1 + sz * loopOff, z1 };
                if (!BuildChain(lp, h0, h1, lxs, lzs, cw, CorrKind.Loop, it.StretchGap, null, true)) return null;
                news.AddRange(lp);
            }
            // The room is added last, after its corridors, and side routes are built only for main
            // slot items.
            news.Add(qp);
            if (!AllFit(news)) return null;
            if (!it.IsBeat && !it.IsBranch && !AddSideRoutes(news, qp, it, rng)) return null;

            Bounds(news, out var box);
            long frontier = 0;
            var mo = DungeonGenData.MainOutOf(t);
            if (mo != null)
            {
                OpeningWorld(q, mo, out int mx, out int mz, out int md, out int _);
                // The penalty is scaled by how blocked the new room's main exit is; branch items
                // ignore reserves in this scan.
                frontier = (FreeAhead - FreeRun(news, mx, mz, md, it.IsBranch)) * FrontierWeight;
            }
            if (it.Slot != null && !it.IsBranch) frontier += BranchFrontier(news, qp);

            // Score is the padded squared diagonal times BboxWeight plus the exit penalties; Loop
            // subtracts 10^12 so it sorts ahead of the rest. Sig reads template id, "r" and
            // rotation, "m" if mirrored, then ":", shape tag and length.
            return new Cand
            {
                News = news,
                Q = qp,
                Cum = prevCum + len + trav,
                Sig = t.Id + "r" + rot + (mirror ? "m" : "") + ":" + tag + len,
                Score = ((long)(box.W + 2) * (box.W + 2) + (long)(box.D + 2) * (box.D + 2)) * BboxWeight + frontier - (shape == Shape.Loop ? 1000000000000L : 0L),
            };
        }

        // 슬롯 방의 보조 출구: 가지가 붙으면 예약, 열쇠 방이면 필수, 아니면 보상 방 시도
        private bool AddSideRoutes(List<GPiece> news, GPiece owner, Item it, DungeonRng rng)
        {
            var q = owner.Room;
            SlotDef br = null;
            foreach (var s in _d.Slots) if (s.BranchOf == it.Slot.Id) br = s;
            foreach (var so in q.Template.Openings)
            {
                if (so.Role != "side") continue;
                if (br != null && br.Branch != null)
                {
                    if (!AddReserve(news, owner, so)) return false;
                    continue;
                }
                bool keyed = br != null;
                var tpls = new List<RoomTemplate>();
                if (keyed) foreach (var id in br.Candidates) tpls.Add(_d.Templates[id]);
                else tpls.AddRange(_d.Beats["reward"]);
                int lmin = keyed ? 40 : 20;
                int lmax = keyed ? 120 : 100;
                string endId = keyed ? br.Id : "reward_" + it.Slot.Id;
                bool ok = false;
                for (int k = 0; k < (keyed ? 6 : 3) && !ok; k++)
                    ok = TryOneSide(news, owner, so, tpls, endId, keyed ? br.Id : "", lmin, lmax, rng);
                if (!ok && keyed) return false;
            }
            return true;
        }

        /// <summary>
        /// Keeps only rotations whose entrance faces back toward the opening, builds a straight
        /// route through one hub and places the room at its end. On success the chain stays in
        /// news; on failure news is cut back to its earlier length.
        /// </summary>
        private bool TryOneSide(List<GPiece> news, GPiece owner, TplOpening so, List<RoomTemplate> tpls, string endId, string endSlot, int lmin, int lmax, DungeonRng rng)
        {
            OpeningWorld(owner.Room, so, out int x, out int z, out int dir, out int w);
            var t = tpls[rng.Next(tpls.Count)];
            var ti = t.Find("in");
            bool mirror = t.AllowMirror && rng.Next(2) == 1;
            var rs = new List<int>();
            for (int r = 0; r < 4; r++)
                if (t.RotAllowed(r) && new GXf { Rot = r, Mirror = mirror, W = t.W, D = t.D }.Dir(GDir.Opp(ti.Side)) == dir) rs.Add(r);
            if (rs.Count == 0) return false;
            var xf = new GXf { Rot = rs[rng.Next(rs.Count)], Mirror = mirror, W = t.W, D = t.D };
            int cw = Math.Min(w, ti.Width);
            int half = cw / 2;
            int pad = 4;
            // Length is at least max(lmin, 8 + cw), so a side route is never shorter than a hubbed
            // corridor of this width needs.
            int len = rng.NextInt(Math.Max(lmin, 8 + cw), lmax);
            int hd = rng.NextInt(pad + half, len - pad - half);
            int dx = GDir.Dx[dir];
            int dz = GDir.Dz[dir];
            int[] xs = { x, x + dx * hd, x + dx * len };
            int[] zs = { z, z + dz * hd, z + dz * len };
            t.PointOf(ti, out int lx, out int lz);
            xf.Apply(lx, lz, out int ax, out int az);
            var q = MakeRoom(endId, endSlot, "", GenKind.Side, t, xf, xs[2] - ax, zs[2] - az);
            var qp = new GPiece { Kind = PieceKind.Room, R = q.Rect, Room = q, Gap = owner.Gap };
            int start = news.Count;
            var chain = new List<GPiece>();
            if (!BuildChain(chain, owner, qp, xs, zs, cw, CorrKind.Side, owner.Gap, null, false)) return false;
            chain.Add(qp);
            news.AddRange(chain);
            // AllFit rechecks the whole list, pieces added earlier included, against the new
            // chain.
            if (AllFit(news)) return true;
            news.RemoveRange(start, news.Count - start);
            return false;
        }
    }
}
