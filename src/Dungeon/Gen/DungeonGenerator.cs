/*
 * Generates one dungeon floor from a seed and GenParams by retrying placement runs with derived
 * seeds until a run places its pieces, finishes into a result, and passes validation with no
 * non-warning violation. DungeonGenFinish recentres the placed pieces on the origin and turns them
 * into rooms, corridors and a DungeonLayout. It then builds a GenGraph to fill main-path,
 * dead-end, cycle and branch metrics and canonical hashes. Graph lengths are kept in doubled
 * integer units so that centres of odd spans stay exact, and shortest paths run over (corridor,
 * direction) states rather than rooms. GDir, IRect and GXf supply the direction, rectangle and
 * template-transform arithmetic used when template rooms are filled.
 */
using System;
using System.Collections.Generic;

namespace Rift.Dungeon.Gen
{
    /// <summary>
    /// 던전 층 생성기. 시드 하나 + GenParams 로 결정적이다.
    ///  검증(DungeonGenValidator) 통과한 첫 추첨을 채택하고, MaxRetry 소진 시 폴백 결과를 돌려준다.
    /// </summary>
    internal sealed class DungeonGenerator
    {
        /// <summary>생성기 버전.</summary>
        internal const int GenVersion = 4;
        internal const int TargetMainPath = 1300;
        internal const int TargetMargin = 30;
        internal const int UniformStretchPct = 40;
        internal const int StretchMax        = 40;
        internal const int MinCorridor       = 4;
        internal const int WallMargin        = 2;
        internal const int GenRadius         = 258;
        internal const int MaxRetry = 16;
        internal const int PerSlotTries      = 32;
        internal const int MaxBackDepth      = 6;
        internal const int TotalTries        = 3000;

        /// <summary>층 바닥 기본 높이.</summary>
        internal const int BaseFloorY = 8;
        /// <summary>허브(코어 방) 내부 높이.</summary>
        internal const int HubHeight  = 10;
        /// <summary>허브 천장 상한.</summary>
        internal const int MaxCeiling = 20;
        internal const int BranchTries = 1000;

        /// <summary>
        /// Shared, unchanged input handed to every placement run, to the finish step and to the
        /// validator.
        /// </summary>
        readonly DungeonGenData _data;
        internal DungeonGenerator(DungeonGenData data) { _data = data; }
        internal DungeonGenData Data { get { return _data; } }

        /// <summary>
        /// 층 생성. 입력: seed, p. 첫 시도는 seed 그대로, 이후 시도는 seed 에서 파생한 시드로
        /// 최대 MaxRetry 번 더 시도하고, 검증을 통과한 첫 결과를 돌려준다.
        /// 모두 실패하면 마지막 실패 사유를 담은 폴백 결과를 돌려준다.
        /// </summary>
        internal GenResult Generate(int seed, GenParams p)
        {
            var failures = new List<string>();
            // The bound is inclusive, so with MaxRetry = 16 up to 17 attempts run (attempt 0 plus
            // 16 retries) before the fallback is built.
            for (int attempt = 0; attempt <= MaxRetry; attempt++)
            {
                // Attempt 0 keeps the caller's seed so a first-try success reproduces from that
                // seed alone; later attempts mix the seed with the attempt number and mask off the
                // sign bit so effSeed is always a non-negative int.
                int effSeed = attempt == 0 ? seed : (int)(DungeonRng.Mix((uint)seed, (ulong)attempt) & 0x7FFFFFFFu);
                // Each attempt gets a fresh run; the only thing carried between attempts is the
                // failures list.
                var run = new DungeonGenRun(_data, p, effSeed);
                string fail;
                if (run.Run())
                {
                    GenResult r;
                    // TryBuild sets fail through its out parameter when it rejects, so that
                    // message is what gets recorded below in that case.
                    if (DungeonGenFinish.TryBuild(run, _data, p, seed, effSeed, attempt, out r, out fail))
                    {
                        // Violations are stored on the result even when it is accepted, so
                        // warnings stay visible to callers.
                        var vio = DungeonGenValidator.Validate(r, _data);
                        r.LastViolations = vio;
                        GenViolation err = null;
                        // Only the first violation not flagged as a warning matters; warnings
                        // alone never reject a result.
                        foreach (var v in vio) if (!v.Warning) { err = v; break; }
                        if (err == null)
                        {
                            // An accepted result still carries the reasons why earlier attempts
                            // failed, for diagnostics.
                            r.AttemptFailures.AddRange(failures);
                            return r;
                        }
                        // A validation rejection is recorded as code plus message of that first
                        // blocking violation.
                        fail = err.Code + " " + err.Message;
                    }
                }
                else
                {
                    // Placement failures get a prefix that separates them from finish and
                    // validation failures, which carry no prefix.
                    fail = "배치:" + run.FailReason;
                }
                // Reached by every failed attempt, whichever of the three stages rejected it.
                failures.Add(fail);
            }
            // 폴백: 진단용으로 실패 사유를 보존한다.
            var fb = new GenResult { Fallback = true, Params = p, FailReason = failures.Count > 0 ? failures[failures.Count - 1] : "" };
            fb.Meta.Seed     = seed;
            fb.Meta.GenVer   = p.GenVer;
            fb.Meta.FloorIndex = p.FloorIndex;
            // Attempt -1 marks that no attempt was adopted; unlike a real result, GenVer comes
            // from the parameters with no layout behind it.
            fb.Meta.Attempt  = -1;
            fb.AttemptFailures.AddRange(failures);
            return fb;
        }
    }

    /// <summary>
    /// 생성기 마무리 단계: 원점 이동·레이아웃·그래프·지표·분기 잠금을 채운다.
    /// </summary>
    internal static class DungeonGenFinish
    {
        /// <summary>
        /// 성공한 배치의 마무리: 전체 배치 기하(예약 조각 제외)의 중심을 원점으로 이동하고,
        /// 방·통로를 레이아웃으로 변환한 뒤 이력(Meta)·그래프 지표·분기 잠금을 채운다.
        /// </summary>
        internal static bool TryBuild(DungeonGenRun run, DungeonGenData data, GenParams p, int seed, int effSeed, int attempt,
                                      out GenResult result, out string fail)
        {
            // Both outs are cleared first so every early false return leaves result null.
            result = null; fail = null;
            var P = run.Pieces;

            // 예약 박스를 뺀 모든 조각의 경계 상자 중심을 원점에 둔다.
            IRect wb = P[0].R;
            // Grows the bounding box over every non-reserve piece, so reserve boxes never pull the
            // centre.
            foreach (var piece in P)
            {
                if (piece.Kind == PieceKind.Reserve) continue;
                if (piece.R.X0 < wb.X0) wb.X0 = piece.R.X0;
                if (piece.R.Z0 < wb.Z0) wb.Z0 = piece.R.Z0;
                if (piece.R.X1 > wb.X1) wb.X1 = piece.R.X1;
                if (piece.R.Z1 > wb.Z1) wb.Z1 = piece.R.Z1;
            }
            // Negated integer centre; C# division truncates toward zero, e.g. X0 = -3, X1 = 10
            // gives 7/2 = 3, ox = -3 and a shifted range of -6..7.
            int ox = -((wb.X0 + wb.X1) / 2);
            int oz = -((wb.Z0 + wb.Z1) / 2);

            var g = new GenResult { Params = p };
            var layout = new DungeonLayout();
            layout.Name = "deepnorth_gen_" + seed;
            layout.Comment = "랜덤 생성 레이아웃(md/DEEPNORTH_GENERATOR.md)";
            layout.FormatVersion = 1;
            layout.FloorIndex = p.FloorIndex;
            layout.GenVer = p.GenVer;
            layout.Seed = seed;
            // Floor height is a base of 8 plus the stacking offset for this floor index.
            layout.BaseY = 8f + DungeonFloorStack.BaseY(p.FloorIndex);

            int roomN = 0, corrN = 0;
            foreach (var piece in P)
            {
                if (piece.Kind == PieceKind.Reserve) continue;
                // The shift is written back into the piece itself, corridors included, so the
                // corridor pass below reads already-shifted rects; reserve pieces stay unshifted.
                piece.R = piece.R.Shift(ox, oz);
                if (piece.Kind == PieceKind.Corridor) continue;

                var room = piece.Room;
                if (piece.Kind == PieceKind.Hub)
                {
                    // Hub pieces get a new GenRoom with a sequential id; roomN counts hubs only,
                    // so the eighth hub is hub_07.
                    room = new GenRoom
                    {
                        Id = "hub_" + (roomN++).ToString("00"),
                        Kind = GenKind.Hub,
                        Height = DungeonGenerator.HubHeight
                    };
                }
                room.IsBranch = piece.Branch;
                room.Rect = piece.R;
                // Storing the room back on the piece lets the corridor pass resolve its From/To
                // pieces to rooms with ids.
                piece.Room = room;
                g.Rooms.Add(room);

                // Must follow the Rect assignment, since FillRoom places openings and anchors
                // relative to the shifted Rect corner.
                if (room.Template != null) FillRoom(room);

                var rd = new RoomDef
                {
                    Id = room.Id,
                    Type = room.Template == null ? RoomType.Hub : room.Template.Type,
                    CenterX = (room.Rect.X0 + room.Rect.X1) / 2f,
                    CenterZ = (room.Rect.Z0 + room.Rect.Z1) / 2f,
                    SizeX = room.Rect.W,
                    SizeZ = room.Rect.D,
                    Height = room.Height,
                    SlotId = room.SlotId,
                    TemplateId = room.Template == null ? "" : room.Template.Id,
                    Rot = room.Template == null ? 0 : room.Xf.Rot,
                    Mirror = room.Template != null && room.Xf.Mirror,
                    IsGate = room.Kind == GenKind.Slot && data.FindSlot(room.SlotId) is SlotDef sd && sd.Gate
                };
                // layout.Rooms is kept index-aligned with g.Rooms; the corridor heights and the
                // main-path flags below rely on that alignment.
                layout.Rooms.Add(rd);
            }

            // A second pass, so both end rooms of every corridor already exist with ids and
            // RoomDefs.
            foreach (var piece in P)
            {
                if (piece.Kind != PieceKind.Corridor) continue;
                var co = new GenCorridor();
                // Corridor ids follow piece order, two-digit padded like hub ids.
                co.Id = "c_" + (corrN++).ToString("00");
                co.From = piece.From.Room.Id;
                co.To = piece.To.Room.Id;
                co.Width = piece.Width;
                co.Kind = piece.CK;
                co.Rect = piece.R;
                // Orientation is judged from the two room rects, not from the corridor's own
                // shape.
                co.AlongZ = IsAlongZ(piece.From.R, piece.To.R, piece.Width);
                g.Corridors.Add(co);
                // The corridor's own rect is its footprint, so DungeonGeometry gets real boxes and
                // wall openings; it is as tall as the lower of its two rooms.
                RoomDef a = layout.Rooms[g.Rooms.IndexOf(piece.From.Room)], b = layout.Rooms[g.Rooms.IndexOf(piece.To.Room)];
                layout.Corridors.Add(new CorridorDef { Id = co.Id, From = co.From, To = co.To, Width = co.Width,
                    A = a, B = b, AlongZ = co.AlongZ, Height = Math.Min(a.Height, b.Height),
                    MinX = co.Rect.X0, MaxX = co.Rect.X1, MinZ = co.Rect.Z0, MaxZ = co.Rect.Z1 });
            }
            // Runs only after every room and corridor def is in place.
            layout.ComputeOutline();
            g.Layout = layout;

            var m = g.Meta;
            m.Seed = seed;
            m.EffectiveSeed = effSeed;
            m.GenVer = p.GenVer;
            m.FloorIndex = p.FloorIndex;
            m.Attempt = attempt;
            m.PlacementTries = run.Tries;
            m.BaseY = layout.BaseY;
            m.SlotOrder = run.SlotOrder;
            // Signature is the run's recorded parts joined with "/"; its hash gives a short
            // comparable key.
            m.Signature = string.Join("/", run.SigParts.ToArray());
            m.SignatureHash = DungeonRng.Fnv1a64(m.Signature);
            // Hashes rooms and corridors only, so it does not change with the anchor phases
            // assigned later.
            m.LayoutHash = DungeonGenMetrics.LayoutHash(g);

            // 주경로 = 입구(첫 방)~포탈 방(그래프 지표)
            int portal = -1;
            // No break, so if several rooms carry the portal slot the last one is used.
            for (int i = 0; i < g.Rooms.Count; i++) if (g.Rooms[i].SlotId == "portal") portal = i;
            if (portal < 0) { fail = "포탈 방이 없음"; return false; }

            var graph = new GenGraph(g);
            // Main path always starts at room 0, the entrance.
            var main = DungeonGenMetrics.MainPath(graph, portal);
            if (!main.Found) { fail = "입구에서 포탈까지 경로가 없음"; return false; }
            m.MainPathLength = main.Length;
            m.MaxBeatlessStretch = main.MaxStretch;
            foreach (int ni in main.Nodes)
            {
                layout.Rooms[ni].IsMainPath = true;
                m.MainPath.Add(g.Rooms[ni].Id);
            }
            // Independent cycles of a connected graph, edges minus nodes plus one; e.g. 10 rooms
            // and 12 corridors give 3.
            m.CycleCount = g.Corridors.Count - g.Rooms.Count + 1;
            // Starts at 1 so the entrance never counts as a dead end; the portal and hubs are
            // excluded as well.
            for (int ri = 1; ri < g.Rooms.Count; ri++)
            {
                if (ri == portal || g.Rooms[ri].Kind == GenKind.Hub) continue;
                // A dead end is a room touched by exactly one corridor.
                if (graph.Adj[ri].Count == 1)
                {
                    g.Rooms[ri].IsDeadEnd = true;
                    m.DeadEndCount++;
                }
            }

            // Branch finishing happens only when the data has a branch slot with a branch spec;
            // otherwise the branch metrics stay unset.
            var branchBp = data.BranchSlot()?.Branch;
            if (branchBp != null &&
                !FinishBranch(g, graph, data, branchBp,
                    DungeonRng.Mix((uint)effSeed, (uint)p.GenVer, (uint)p.FloorIndex), portal, out fail))
                return false;

            // Computed after AssignLeverPhases so it reflects the final anchor phases and swap
            // flags.
            m.AnchorHash = DungeonGenMetrics.AnchorHash(g);
            var br = g.Rooms[portal].Rect;
            m.BossCenterX = (br.X0 + br.X1) / 2;
            m.BossCenterZ = (br.Z0 + br.Z1) / 2;
            m.BossDiameter = p.BossDiameter;
            m.BossFloorY = layout.BaseY + 30f;
            // Exclusion circle around the portal room centre, with radius half the boss diameter
            // plus 15.
            m.NextFloorForbidden = new GenCircle(m.BossCenterX, m.BossCenterZ, p.BossDiameter / 2 + 15);

            result = g;
            return true;
        }

        /// <summary>
        /// 분기 마무리: 대기실(I_wait)~레버 방 경로를 확인하고, 레버 단계 앵커를 배정한 뒤
        /// 분기 지표(경로 길이, 레버~포탈 거리, 분기 방·바꾸기 방·함정 앵커 수)를 채운다.
        /// </summary>
        static bool FinishBranch(GenResult r, GenGraph graph, DungeonGenData data, BranchSpec b, ulong floorSeed, int portal, out string fail)
        {
            fail = null;
            // Without breaks the last room with each slot id wins.
            int wait = -1, lever = -1;
            for (int i = 0; i < r.Rooms.Count; i++)
            {
                if (r.Rooms[i].SlotId == "I_wait") wait = i;
                if (r.Rooms[i].SlotId == "lever") lever = i;
            }
            if (wait < 0 || lever < 0) { fail = "대기실 또는 레버 방이 없음"; return false; }
            // The route is checked before any phase is assigned, so a missing route leaves anchors
            // untouched.
            var path = DungeonGenMetrics.PathFrom(graph, wait, lever);
            if (!path.Found) { fail = "대기실에서 레버 방까지 경로가 없음"; return false; }

            AssignLeverPhases(r, b, floorSeed);

            var m = r.Meta;
            m.BranchLength = path.Length;
            var fl = r.Rooms[lever].Rect;
            var fp = r.Rooms[portal].Rect;
            // Centre-to-centre Euclidean distance, halving the doubled differences; e.g. dx = 30
            // and dz = 40 give ISqrt(2500) = 50.
            m.LeverPortalDist = DungeonGenMetrics.ISqrt(Sq((fl.X0 + fl.X1 - fp.X0 - fp.X1) / 2) + Sq((fl.Z0 + fl.Z1 - fp.Z0 - fp.Z1) / 2));
            foreach (var rm in r.Rooms)
            {
                if (!rm.IsBranch) continue;
                if (rm.Kind == GenKind.Beat) m.BranchRooms++;
                if (rm.LeverSwap) m.BranchSwapRooms++;
                foreach (var a in rm.Anchors)
                    if (a.Kind == "trap" && a.Phase != "after") m.BranchTrapAnchors++;
            }
            return true;
        }

        /// <summary>
        /// Squares in long so summing two large coordinate differences cannot overflow int.
        /// </summary>
        static long Sq(long v) { return v * v; }

        /// <summary>결정성: 분기 앵커 배정(md/DEEPNORTH_GENERATOR.md §1.10.2).</summary>
        internal static void AssignLeverPhases(GenResult r, BranchSpec b, ulong floorSeed)
        {
            // Candidates are branch template rooms holding at least one "after" trap, not counting
            // the lever room, which is handled separately.
            var afterCand = new List<GenRoom>();
            GenRoom leverRoom = null;
            foreach (var rm in r.Rooms)
            {
                if (!rm.IsBranch || rm.Template == null) continue;
                bool hasAfter = false;
                foreach (var a in rm.Anchors) if (a.Kind == "trap" && a.Phase == "after") hasAfter = true;
                if (rm.SlotId == "lever") leverRoom = rm;
                else if (hasAfter) afterCand.Add(rm);
            }
            // Ordinal sort by id before shuffling makes the outcome depend only on the seed, not
            // on room list order or culture.
            afterCand.Sort(delegate (GenRoom x, GenRoom y) { return string.CompareOrdinal(x.Id, y.Id); });
            // A separate generator stream keyed by a fixed label, so these draws do not disturb
            // other uses of floorSeed.
            var rr = new DungeonRng(DungeonRng.Mix(floorSeed, DungeonRng.Fnv1a64("afterLever")));
            int pct = rr.NextInt(b.PctMin, b.PctMax);
            // Rounds to nearest: 7 candidates at 35% give (245 + 50) / 100 = 2.
            int cnt = (afterCand.Count * pct + 50) / 100;         // 반올림
            // Raised to at least AfterRoomsMin - 1 and capped at the candidate count; e.g.
            // AfterRoomsMin 4 lifts 2 to 3, and 7 candidates cap it at 7.
            cnt = Math.Min(afterCand.Count, Math.Max(cnt, Math.Max(0, b.AfterRoomsMin - 1)));
            rr.Shuffle(afterCand);
            var set = new HashSet<GenRoom>();
            for (int i = 0; i < cnt; i++) set.Add(afterCand[i]);
            // With ForceLever the lever room is always a swap room, even though it never enters
            // the draw.
            if (leverRoom != null && b.ForceLever) set.Add(leverRoom);

            foreach (var rm in r.Rooms)
            {
                if (!rm.IsBranch || rm.Template == null) continue;
                // Swap rooms keep all their anchors with their original phases.
                if (set.Contains(rm))
                {
                    rm.LeverSwap = true;
                    continue;
                }
                // Every other branch room drops its after-lever anchors and turns before-lever
                // ones into always-on, so it ignores the lever.
                rm.Anchors.RemoveAll(delegate (GenAnchor a) { return a.Phase == "after"; });
                foreach (var a in rm.Anchors) if (a.Phase == "before") a.Phase = "both";
            }
        }

        /// <summary>
        /// True when the rooms are separated along Z by at least 1 and their X overlap fits the
        /// width; e.g. X 0..20 and 10..30 overlap 10 ≥ 4, and Z gap 18 - 10 = 8.
        /// </summary>
        static bool IsAlongZ(IRect a, IRect b, int w)
        {
            int lo = Math.Max(a.X0, b.X0), hi = Math.Min(a.X1, b.X1);
            int dz = Math.Max(b.Z0 - a.Z1, a.Z0 - b.Z1);
            return dz >= 1 && hi - lo >= w;
        }

        /// <summary>
        /// 템플릿 방 — 템플릿 로컬 → 월드 좌표·방향으로 변환해 개구부·앵커·인트로 영역을 채운다.
        /// </summary>
        static void FillRoom(GenRoom room)
        {
            var t = room.Template;
            foreach (var o in t.Openings)
            {
                int lx, lz;
                // The template resolves an opening to a local point, which is then mapped like an
                // anchor.
                t.PointOf(o, out lx, out lz);
                int wx, wz;
                // Transformed coordinates are offsets inside the placed footprint, so the room's
                // corner is added to reach world space.
                room.Xf.Apply(lx, lz, out wx, out wz);
                room.Openings.Add(new GenOpening
                {
                    Role = o.Role,
                    X = room.Rect.X0 + wx, Z = room.Rect.Z0 + wz,
                    Dir = room.Xf.Dir(o.Side),
                    Width = o.Width
                });
            }
            foreach (var a in t.Anchors)
            {
                int wx, wz;
                room.Xf.Apply(a.X, a.Z, out wx, out wz);
                room.Anchors.Add(new GenAnchor
                {
                    Kind = a.Kind, Id = a.Id, Type = a.Type,
                    X = room.Rect.X0 + wx, Z = room.Rect.Z0 + wz,
                    Dir = room.Xf.Dir(a.Dir),
                    Phase = a.Phase, Ambush = a.Ambush
                });
            }
            // Both corners are transformed and re-ordered with min/max because mirroring or
            // rotation can swap which corner is lower.
            if (t.HasIntro)
            {
                int ax, az, bx, bz;
                room.Xf.Apply(t.Intro.X0, t.Intro.Z0, out ax, out az);
                room.Xf.Apply(t.Intro.X1, t.Intro.Z1, out bx, out bz);
                room.HasIntro = true;
                room.Intro = new IRect(
                    room.Rect.X0 + Math.Min(ax, bx), room.Rect.Z0 + Math.Min(az, bz),
                    room.Rect.X0 + Math.Max(ax, bx), room.Rect.Z0 + Math.Max(az, bz));
            }
        }
    }

    /// <summary>
    /// 생성 결과의 그래프 + 정수 그래프 지표.
    /// 노드 = 방(0..N-1, 방 0 = 입구), 간선 = 통로. 길이는 2배 단위 정수 맨해튼 거리로 계산한다.
    /// </summary>
    internal sealed class GenGraph
    {
        /// <summary>
        /// Nodes are rooms in result order, so index 0 is the entrance; Adj lists corridor indices,
        /// not neighbour nodes.
        /// </summary>
        internal readonly int N;
        internal readonly IRect[] NRect;
        internal readonly bool[] NHub;
        internal readonly int[] CFrom, CTo;
        internal readonly IRect[] CRect;
        internal readonly bool[] CAlongZ;
        internal readonly List<int>[] Adj;

        internal GenGraph(GenResult r)
        {
            N = r.Rooms.Count;
            NRect = new IRect[N];
            NHub = new bool[N];
            Adj = new List<int>[N];
            // Maps room ids to node indices; with duplicate ids the later room takes the id.
            var idx = new Dictionary<string, int>();
            for (int i = 0; i < N; i++)
            {
                NRect[i] = r.Rooms[i].Rect;
                NHub[i] = r.Rooms[i].Kind == GenKind.Hub;
                Adj[i] = new List<int>();
                idx[r.Rooms[i].Id] = i;
            }
            int c = r.Corridors.Count;
            CFrom = new int[c]; CTo = new int[c];
            CRect = new IRect[c]; CAlongZ = new bool[c];
            for (int k = 0; k < c; k++)
            {
                var co = r.Corridors[k];
                CFrom[k] = idx[co.From];
                CTo[k] = idx[co.To];
                CRect[k] = co.Rect;
                CAlongZ[k] = co.AlongZ;
                // Each corridor is listed under both end nodes, so node degree equals Adj count.
                Adj[CFrom[k]].Add(k);
                Adj[CTo[k]].Add(k);
            }
        }

        /// <summary>
        /// The end of corridor c that is not node.
        /// </summary>
        internal int Other(int c, int node) { return CFrom[c] == node ? CTo[c] : CFrom[c]; }

        /// <summary>
        /// 노드 면 중점(2배 단위) = 통로가 노드와 맞닿는 통로 끝 면의 중점.
        /// </summary>
        internal void Face2(int node, int c, out int x2, out int z2)
        {
            var cr = CRect[c];
            var nr = NRect[node];
            // Along Z the face centre's x is the doubled corridor centre, and z is whichever
            // corridor end touches the room: a corridor Z 20..32, X 10..14 below-touching a room
            // ending at Z 20 gives (24, 40).
            if (CAlongZ[c])
            {
                x2 = cr.X0 + cr.X1;
                z2 = nr.Z1 <= cr.Z0 ? 2 * cr.Z0 : 2 * cr.Z1;
            }
            else
            {
                z2 = cr.Z0 + cr.Z1;
                x2 = nr.X1 <= cr.X0 ? 2 * cr.X0 : 2 * cr.X1;
            }
        }

        /// <summary>통로 길이의 2배 = 2·(통로 축 방향 길이).</summary>
        internal int Len2(int c) { return 2 * (CAlongZ[c] ? CRect[c].D : CRect[c].W); }

        /// <summary>
        /// Works on doubled coordinates as passed in; callers keep both points in the same units.
        /// </summary>
        internal static int Manh(int ax, int az, int bx, int bz) { return Math.Abs(ax - bx) + Math.Abs(az - bz); }

        /// <summary>
        /// Doubled distance walked inside a node from the face where corridor cIn meets it to the
        /// face where cOut leaves.
        /// </summary>
        internal int FaceDist2(int node, int cIn, int cOut)
        {
            int ax, az, bx, bz;
            Face2(node, cIn, out ax, out az);
            Face2(node, cOut, out bx, out bz);
            return Manh(ax, az, bx, bz);
        }
    }

    internal sealed class GenPathInfo
    {
        internal bool Found;
        /// <summary>
        /// Doubled units keep half-cell centres exact; Length halves and truncates, so 41 becomes
        /// 20.
        /// </summary>
        internal long Length2;          // 2배 단위 길이 (실제 길이 = /2)
        internal int MaxStretch2;       // 허브를 지나 이어지는 최대 구간 길이(2배 단위)
        internal int Length { get { return (int)(Length2 / 2); } }
        internal int MaxStretch { get { return MaxStretch2 / 2; } }
        /// <summary>
        /// Nodes holds one more entry than Corridors: the start, then each arrival node.
        /// </summary>
        internal List<int> Nodes = new List<int>();
        internal List<int> Corridors = new List<int>();
    }

    /// <summary>
    /// 그래프 지표(정수 전용). 간선 비용 = 한 노드 안에서 들어온 면과 나가는 면 사이의
    /// 2배 맨해튼 거리 + 다음 통로 길이(2배).
    /// </summary>
    internal static class DungeonGenMetrics
    {
        /// <summary>
        /// Main path is defined from the entrance, node 0.
        /// </summary>
        internal static GenPathInfo MainPath(GenGraph g, int target)
        {
            return PathFrom(g, 0, target);
        }

        // 가중 최단경로: 상태 = (통과한 통로, 도착 노드). 전이 비용 = 면 사이 맨해튼 + 통로 길이.
        static void Dijkstra(GenGraph g, int start, long[] dist, int[] prev)
        {
            // State 2k means corridor k walked from CFrom to CTo, 2k+1 the reverse, so costs can
            // depend on which face a room was entered through.
            int c = g.CFrom.Length;
            var done = new bool[2 * c];
            for (int s = 0; s < dist.Length; s++) { dist[s] = long.MaxValue; prev[s] = -1; }
            var sr = g.NRect[start];
            // Start cost is measured from the doubled room centre to each leaving face, plus that
            // corridor's length.
            int sx = sr.X0 + sr.X1, sz = sr.Z0 + sr.Z1;       // 방 중앙의 2배 좌표
            foreach (int k in g.Adj[start])
            {
                int x2, z2;
                g.Face2(start, k, out x2, out z2);
                int s = 2 * k + (g.CFrom[k] == start ? 0 : 1);
                dist[s] = GenGraph.Manh(sx, sz, x2, z2) + g.Len2(k);
            }
            while (true)
            {
                int best = -1;
                // Linear scan for the cheapest open state; ties go to the lower index, keeping the
                // result deterministic.
                for (int s = 0; s < dist.Length; s++)
                    if (!done[s] && dist[s] != long.MaxValue && (best < 0 || dist[s] < dist[best])) best = s;
                if (best < 0) break;
                done[best] = true;
                int k = best >> 1;
                int arrive = (best & 1) == 0 ? g.CTo[k] : g.CFrom[k];
                foreach (int k2 in g.Adj[arrive])
                {
                    // Leaving by the corridor just arrived on is skipped, so paths never turn
                    // straight back.
                    if (k2 == k) continue;
                    int s = 2 * k2 + (g.CFrom[k2] == arrive ? 0 : 1);
                    // Cost to cross the arrival room between faces, then walk the next corridor.
                    long nd = dist[best] + g.FaceDist2(arrive, k, k2) + g.Len2(k2);
                    if (nd < dist[s])
                    {
                        dist[s] = nd;
                        prev[s] = best;
                    }
                }
            }
        }

        /// <summary>start 에서 각 노드 중앙까지의 가중 최단거리(2배 단위, 닿지 않으면 long.MaxValue).</summary>
        internal static long[] Dist2All(GenGraph g, int start)
        {
            int c = g.CFrom.Length;
            var dist = new long[2 * c];
            // Predecessors are not needed here, so a throwaway array is passed.
            Dijkstra(g, start, dist, new int[2 * c]);
            var fwd = new long[g.N];
            for (int i = 0; i < fwd.Length; i++) fwd[i] = long.MaxValue;
            // The start is distance 0 even though no state arrives there.
            fwd[start] = 0;
            for (int s = 0; s < dist.Length; s++)
            {
                if (dist[s] == long.MaxValue) continue;
                int k = s >> 1;
                int node = (s & 1) == 0 ? g.CTo[k] : g.CFrom[k];
                int x2, z2;
                g.Face2(node, k, out x2, out z2);
                var nr = g.NRect[node];
                // Adds the walk from the arrival face to the node centre and keeps the cheapest
                // arrival per node.
                long d = dist[s] + GenGraph.Manh(x2, z2, nr.X0 + nr.X1, nr.Z0 + nr.Z1);
                if (d < fwd[node]) fwd[node] = d;
            }
            return fwd;
        }

        internal static GenPathInfo PathFrom(GenGraph g, int start, int target)
        {
            var info = new GenPathInfo();
            int c = g.CFrom.Length;
            var dist = new long[2 * c];
            var prev = new int[2 * c];
            Dijkstra(g, start, dist, prev);
            int bestState = -1;
            long best = long.MaxValue;
            var tr = g.NRect[target];
            // Only states arriving at the target count, each charged the final walk from its face
            // to the target centre.
            for (int s = 0; s < dist.Length; s++)
            {
                if (dist[s] == long.MaxValue) continue;
                int k = s >> 1;
                int node = (s & 1) == 0 ? g.CTo[k] : g.CFrom[k];
                if (node != target) continue;
                int x2, z2;
                g.Face2(node, k, out x2, out z2);
                long d = dist[s] + GenGraph.Manh(x2, z2, tr.X0 + tr.X1, tr.Z0 + tr.Z1);
                if (d < best) { best = d; bestState = s; }
            }
            // An unreachable target returns Found false with empty node and corridor lists.
            if (bestState < 0) return info;
            info.Found = true;
            info.Length2 = best;

            var rev = new List<int>();
            // prev of the first state is -1, which ends the walk back.
            for (int s = bestState; s >= 0; s = prev[s]) rev.Add(s);
            rev.Reverse();
            info.Nodes.Add(start);
            foreach (int s in rev)
            {
                int k = s >> 1;
                info.Corridors.Add(k);
                info.Nodes.Add((s & 1) == 0 ? g.CTo[k] : g.CFrom[k]);
            }

            // 허브를 지나 다음 통로로 이어지면 구간을 잇고, 허브가 아닌 방에서 구간을 끊는다.
            long cur = 0;
            int worst = 0;
            // Stretches keep growing while the path passes through a hub, and close at any other
            // room or at the path's end; corridors of 10 and 6 through a hub crossed in 4 give 20
            // + 8 + 12 = 40 doubled, a stretch of 20.
            for (int i = 0; i < info.Corridors.Count; i++)
            {
                cur += g.Len2(info.Corridors[i]);
                int node = info.Nodes[i + 1];
                if (g.NHub[node] && i + 1 < info.Corridors.Count)
                    cur += g.FaceDist2(node, info.Corridors[i], info.Corridors[i + 1]);
                else
                {
                    if (cur > worst) worst = (int)cur;
                    cur = 0;
                }
            }
            info.MaxStretch2 = worst;
            return info;
        }

        /// <summary>브리지 탐지: 제거하면 그래프가 끊기는 통로를 표시한다.</summary>
        internal static bool[] Bridges(GenGraph g)
        {
            // A discovery time of 0 marks an unvisited node, so the timer starts numbering at 1.
            int c = g.CFrom.Length;
            var isBridge = new bool[c];
            var dsc = new int[g.N];
            var low = new int[g.N];
            int timer = 0;
            for (int i = 0; i < g.N; i++)
                if (dsc[i] == 0) Dfs(g, i, -1, dsc, low, isBridge, ref timer);
            return isBridge;
        }

        static void Dfs(GenGraph g, int v, int parentC, int[] dsc, int[] low, bool[] bridge, ref int timer)
        {
            dsc[v] = low[v] = ++timer;
            foreach (int k in g.Adj[v])
            {
                // The parent is skipped by corridor index, not node, so two parallel corridors
                // between the same rooms are not bridges.
                if (k == parentC) continue;
                int u = g.Other(k, v);
                if (dsc[u] == 0)
                {
                    Dfs(g, u, k, dsc, low, bridge, ref timer);
                    if (low[u] < low[v]) low[v] = low[u];
                    // If nothing under u reaches v or higher except through k, removing k
                    // disconnects that subtree.
                    if (low[u] > dsc[v]) bridge[k] = true;
                }
                else if (dsc[u] < low[v])
                {
                    low[v] = dsc[u];
                }
            }
        }

        /// <summary>막다른 길 길이(2배 단위) = 차수 1 끝점에서 허브를 지나 올라가며 Σ(통로 2배길이 + 면 사이 맨해튼).</summary>
        internal static int DeadEndLength2(GenGraph g, int node)
        {
            // Only degree-1 nodes have a dead-end length; every other node gives 0.
            if (g.Adj[node].Count != 1) return 0;
            int cur = g.Adj[node][0];
            long len = g.Len2(cur);
            int node2 = g.Other(cur, node);
            // Climbs while the next node is a hub with exactly two corridors, adding the crossing
            // and the next corridor; it stops at the first room or at a hub with any other degree.
            while (g.NHub[node2] && g.Adj[node2].Count == 2)
            {
                int other = g.Adj[node2][0] == cur ? g.Adj[node2][1] : g.Adj[node2][0];
                len += g.FaceDist2(node2, cur, other) + g.Len2(other);
                node2 = g.Other(other, node2);
                cur = other;
            }
            return (int)len;
        }

        /// <summary>같은 시드 재현성: 캐노니컬 레이아웃 직렬화(id/템플릿/좌표/통로).</summary>
        internal static string CanonicalLayout(GenResult r)
        {
            var sb = new System.Text.StringBuilder();
            var rooms = new List<GenRoom>(r.Rooms);
            // Ordinal sort by id makes the text independent of list order and culture.
            rooms.Sort(delegate (GenRoom x, GenRoom y) { return string.CompareOrdinal(x.Id, y.Id); });
            foreach (var rm in rooms)
                sb.Append(rm.Id).Append('|').Append(rm.Template == null ? "hub" : rm.Template.Id)
                  .Append('|').Append(rm.Rect.X0).Append(',').Append(rm.Rect.Z0).Append(',').Append(rm.Rect.X1).Append(',').Append(rm.Rect.Z1)
                  .Append('|').Append(rm.Height).Append(';');
            var corrs = new List<GenCorridor>(r.Corridors);
            corrs.Sort(delegate (GenCorridor x, GenCorridor y) { return string.CompareOrdinal(x.Id, y.Id); });
            foreach (var c in corrs)
                sb.Append(c.Id).Append('|').Append(c.From).Append('|').Append(c.To).Append('|').Append(c.Width)
                  .Append('|').Append(c.Rect.X0).Append(',').Append(c.Rect.Z0).Append(',').Append(c.Rect.X1).Append(',').Append(c.Rect.Z1).Append(';');
            return sb.ToString();
        }

        /// <summary>
        /// 64-bit FNV-1a of the canonical text, so equal layouts hash equally.
        /// </summary>
        internal static ulong LayoutHash(GenResult r) { return DungeonRng.Fnv1a64(CanonicalLayout(r)); }

        internal static string AnchorCanonical(GenResult r)
        {
            var sb = new System.Text.StringBuilder();
            var rooms = new List<GenRoom>(r.Rooms);
            rooms.Sort(delegate (GenRoom x, GenRoom y) { return string.CompareOrdinal(x.Id, y.Id); });
            // Anchors keep their list order within each room; phase and swap flag are included, so
            // phase assignment changes this hash.
            foreach (var rm in rooms)
                foreach (var a in rm.Anchors)
                    sb.Append(rm.Id).Append('|').Append(a.Id).Append('|').Append(a.Kind).Append('|').Append(a.Type)
                      .Append('|').Append(a.X).Append(',').Append(a.Z).Append('|').Append(a.Phase)
                      .Append(rm.LeverSwap ? "|s" : "|-").Append(';');
            return sb.ToString();
        }

        internal static ulong AnchorHash(GenResult r) { return DungeonRng.Fnv1a64(AnchorCanonical(r)); }

        /// <summary>
        /// Floor square root; the two loops correct any rounding in the double estimate, e.g. 50
        /// gives 7, and non-positive input gives 0.
        /// </summary>
        internal static int ISqrt(long v)
        {
            if (v <= 0) return 0;
            long r = (long)Math.Sqrt(v);
            while (r * r > v) r--;
            while ((r + 1) * (r + 1) <= v) r++;
            return (int)r;
        }
    }

    /// <summary>방향: 0=N(+z), 1=W(-x), 2=S(-z), 3=E(+x).</summary>
    internal static class GDir
    {
        /// <summary>
        /// The order matches the turn in GXf.Apply: one step N→W→S→E moves +z to -x.
        /// </summary>
        internal const int N = 0, W = 1, S = 2, E = 3;
        internal static readonly int[] Dx = { 0, -1, 0, 1 };
        internal static readonly int[] Dz = { 1, 0, -1, 0 };
        /// <summary>
        /// Adds k quarter turns modulo 4 via the low two bits, so Rot(E, 1) = N.
        /// </summary>
        internal static int Rot(int d, int k) { return (d + k) & 3; }
        internal static int Opp(int d) { return (d + 2) & 3; }
        /// <summary>X 반사 (x → W-x): 동↔서만 뒤바뀌고 북·남은 그대로다.</summary>
        internal static int MirrorX(int d)
        {
            // Only W and E swap; N and S map to themselves.
            return d == 1 ? 3 : (d == 3 ? 1 : d);
        }
        internal static bool TryParse(string s, out int d)
        {
            switch (s)
            {
                case "N": d = 0; return true;
                case "W": d = 1; return true;
                case "S": d = 2; return true;
                case "E": d = 3; return true;
                // Unknown text yields N with false, so callers must check the return value.
                default: d = 0; return false;
            }
        }
    }

    /// <summary>축 정렬 정수 사각형(X0..X1 × Z0..Z1).</summary>
    internal struct IRect
    {
        internal int X0, Z0, X1, Z1;
        internal IRect(int x0, int z0, int x1, int z1) { X0 = x0; Z0 = z0; X1 = x1; Z1 = z1; }
        /// <summary>
        /// Width and depth are plain differences and would be negative if a rect were built with
        /// swapped corners.
        /// </summary>
        internal int W { get { return X1 - X0; } }
        internal int D { get { return Z1 - Z0; } }
        /// <summary>margin 만큼 넓힌 사각형이 o 와 교차하는지.</summary>
        internal bool Overlaps(IRect o, int margin)
        {
            // Strict comparisons mean rects that only touch do not overlap at margin 0; a positive
            // margin demands that much clearance.
            return X0 - margin < o.X1 && X1 + margin > o.X0 &&
                   Z0 - margin < o.Z1 && Z1 + margin > o.Z0;
        }
        /// <summary>
        /// Bounds are inclusive, unlike Overlaps.
        /// </summary>
        internal bool ContainsPoint(int x, int z) { return x >= X0 && x <= X1 && z >= Z0 && z <= Z1; }
        internal IRect Shift(int dx, int dz) { return new IRect(X0 + dx, Z0 + dz, X1 + dx, Z1 + dz); }
        internal IRect Inflate(int m) { return new IRect(X0 - m, Z0 - m, X1 + m, Z1 + m); }
    }

    /// <summary>
    /// 템플릿 변환: 먼저 X 대칭(Mirror, x → W-x), 그다음 회전 Rot회. 템플릿 로컬은 0..W × 0..D.
    /// 회전 한 번의 점 변환은 (x, z) → (D-z, x) 이고, 크기는 Rot 홀수면 D×W 로 바뀐다.
    /// </summary>
    internal struct GXf
    {
        internal int Rot;        // 0..3
        internal bool Mirror;
        internal int W, D;
        /// <summary>
        /// Odd rotations swap the footprint axes.
        /// </summary>
        internal int SizeX { get { return (Rot & 1) == 0 ? W : D; } }
        internal int SizeZ { get { return (Rot & 1) == 0 ? D : W; } }

        internal void Apply(int x, int z, out int ox, out int oz)
        {
            int w = W, d = D;
            // Mirror runs before rotation, matching Dir, which mirrors the direction before
            // turning it.
            if (Mirror) x = w - x;
            for (int i = 0; i < Rot; i++)
            {
                // One quarter turn within the current box, then the box sides swap; W = 10, D = 6,
                // Rot = 1 maps (2, 1) to (5, 2) inside a 6 × 10 box.
                int nx = d - z, nz = x;
                x = nx; z = nz;
                int t = w; w = d; d = t;
            }
            ox = x; oz = z;
        }

        /// <summary>
        /// Maps a template direction the same way Apply maps points, so openings and anchors keep
        /// facing the right wall.
        /// </summary>
        internal int Dir(int baseDir) { return GDir.Rot(Mirror ? GDir.MirrorX(baseDir) : baseDir, Rot); }
    }

    internal sealed class TplOpening
    {
        internal string Id;
        internal string Role;
        /// <summary>
        /// Side uses the GDir encoding and is mapped through GXf.Dir when placed.
        /// </summary>
        internal int Side;      // 0=N 1=W 2=S 3=E
        internal int Offset;
        internal int Width;
    }

    internal sealed class TplAnchor
    {
        internal string Kind;   // 예: "trap"
        internal string Id;
        internal string Type;
        internal int X, Z;
        internal int Dir;
        internal bool Ambush;

        // 레버 단계 역할: both = 항상, before = 레버 작동 전, after = 레버 작동 후.
        internal const string PhaseBoth   = "both";
        internal const string PhaseBefore = "before";
        internal const string PhaseAfter  = "after";
        /// <summary>
        /// Accepts exactly the three phase names; any other text, null included, fails.
        /// </summary>
        internal static bool IsPhase(string s) { return s == PhaseBoth || s == PhaseBefore || s == PhaseAfter; }
        /// <summary>
        /// Anchors default to always active unless their template sets a phase.
        /// </summary>
        internal string Phase = PhaseBoth;
    }
}
