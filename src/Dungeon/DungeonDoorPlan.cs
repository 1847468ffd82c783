/*
 * Turns a generation result into an ordered door list. Each corridor adds one door at each end,
 * and gate and portal rooms add doors with no corridor. Compute classifies each door from its room
 * and the role of the matched opening, sorts the list, and then numbers ids and state bits in that
 * order. Build is Compute plus copying the list into the layout. Validate re-checks the invariants
 * Compute establishes, and Canonical and DoorHash reduce a list to a string and a 64-bit hash so
 * two lists can be compared.
 */
using System.Collections.Generic;
using Rift.Dungeon.Gen;

namespace Rift.Dungeon
{
    /// <summary>
    /// 문별 조건 배정. 생성 결과만으로 나오는 문 목록이다.
    /// <para>
    /// 순서는 정준 순서다: CorridorId 오름차순 → RoomId 오름차순. 상태 ZDO
    /// 마스크 비트도 이 리스트에서 배정하므로 같은 시드의 모든 동료가 같은 문이 같은 비트를 가진다.
    /// </para></summary>
    internal static class DungeonDoorPlan
    {
        /// <summary>문 목록 버전 — 비트 배정을 바꾸면 이 값을 올린다.</summary>
        internal const int DoorPlanVersion = 1;

        /// <summary>상태 마스크 비트 상한.</summary>
        internal const int MaxBits = 128;

        /// <summary>
        /// 모든 문의 정준 목록을 만들어 레이아웃에 싣는다.
        /// </summary>
        internal static List<DoorDef> Build(GenResult r)
        {
            // Compute runs before the layout list is cleared, so the layout's previous doors are
            // replaced rather than appended to, and the version is stored next to the list it
            // describes.
            List<DoorDef> doors = Compute(r);
            r.Layout.Doors.Clear();
            r.Layout.Doors.AddRange(doors);
            r.Layout.DoorPlanVersion = DoorPlanVersion;
            return doors;
        }

        /// <summary>
        /// 순수 함수 — 같은 입력은 같은 목록이다. 레이아웃은 건드리지 않는다.
        /// </summary>
        internal static List<DoorDef> Compute(GenResult r)
        {
            // GenGraph supplies each corridor's end rooms (CFrom/CTo), the room and corridor
            // rectangles, and the doubled-coordinate face point used below.
            GenGraph g = new GenGraph(r);
            List<DoorDef> doors = new List<DoorDef>();

            for (int ci = 0; ci < r.Corridors.Count; ci++)
            {
                GenCorridor c = r.Corridors[ci];
                // End 0 is the CFrom room and end 1 the CTo room, so every corridor yields exactly
                // two doors, which Validate later counts as two per corridor.
                for (int end = 0; end < 2; end++)
                {
                    int ri = end == 0 ? g.CFrom[ci] : g.CTo[ci];
                    GenRoom room = r.Rooms[ri];
                    g.Face2(ri, ci, out int x2, out int z2);
                    IRect n = g.NRect[ri], cr = g.CRect[ci];
                    // The room is placed relative to the corridor on the corridor's own axis. For
                    // a Z-running corridor, a room whose Z1 is at or below the corridor's Z0 gets
                    // 0, otherwise 2. For an X-running corridor, X1 at or below X0 gives 3,
                    // otherwise 1.
                    int dir = g.CAlongZ[ci]
                        ? (n.Z1 <= cr.Z0 ? 0 : 2)          // 북 / 남
                        : (n.X1 <= cr.X0 ? 3 : 1);         // 동 / 서
                    // The role is empty when no opening sits at this face point, and Classify then
                    // returns Open.
                    string role = RoleAt(room, x2, z2);
                    // Width comes from the corridor and Height is the lower of the two end rooms'
                    // heights, so both doors of a corridor share one size. Kind reads
                    // r.Layout.Rooms[ri], which uses the same index as r.Rooms.
                    var d = new DoorDef
                    {
                        CorridorId = c.Id,
                        RoomId = room.Id,
                        Role = role,
                        Kind = Classify(room, r.Layout.Rooms[ri], role),
                        X2 = x2,                            // 칸의 모서리 2배 좌표 = 해당 개구부
                        Z2 = z2,
                        Dir = dir,
                        Width = c.Width,
                        Height = System.Math.Min(r.Rooms[g.CFrom[ci]].Height, r.Rooms[g.CTo[ci]].Height),
                    };
                    doors.Add(d);
                }
            }

            // 통로에 붙지 않는 문: 보스 대기실의 봉인 문과 포탈 방의 포탈
            foreach (GenRoom room in r.Rooms)
            {
                // r.Layout.Rooms is indexed in parallel with r.Rooms, so the room's position in
                // r.Rooms finds its RoomDef.
                RoomDef rd = r.Layout.Rooms[r.Rooms.IndexOf(room)];
                // A gated boss-wait room gets one sealed door for each exitA opening. Openings
                // hold cell coordinates, so they are doubled to match the X2/Z2 of corridor doors.
                if (rd.IsGate && rd.Type == RoomType.BossWait)
                    foreach (GenOpening op in room.Openings)
                        if (op.Role == "exitA")
                            doors.Add(new DoorDef
                            {
                                RoomId = room.Id, Role = op.Role, Kind = DoorKind.Sealed,
                                X2 = 2 * op.X, Z2 = 2 * op.Z, Dir = op.Dir,
                                Width = op.Width, Height = room.Height,
                            });
                if (room.SlotId == "portal")
                {
                    // 보스 포탈 지점 + 보스 중심의 다음 포탈
                    IRect rc = room.Rect;
                    // X0 + X1 is twice the rectangle's centre. For example, X0 = 4 and X1 = 10
                    // give X2 = 14, which is centre 7 doubled.
                    doors.Add(new DoorDef { RoomId = room.Id, Kind = DoorKind.BossPortal, X2 = rc.X0 + rc.X1, Z2 = rc.Z0 + rc.Z1 });
                    // The next portal sits at the doubled boss centre and is given no RoomId.
                    doors.Add(new DoorDef { Kind = DoorKind.NextPortal, X2 = 2 * r.Meta.BossCenterX, Z2 = 2 * r.Meta.BossCenterZ });
                }
            }

            // Ordinal comparison orders ids by character code, so "c10" sorts before "c2". A tie
            // on CorridorId falls back to RoomId.
            doors.Sort((a, b) =>
            {
                int c = string.CompareOrdinal(a.CorridorId, b.CorridorId);
                return c != 0 ? c : string.CompareOrdinal(a.RoomId, b.RoomId);
            });

            // Ids and bits are assigned only after sorting, so both follow the sorted order. For
            // example, kinds Open, ZoneLock, Sealed, RuneDoor get ids 0 to 3, and only ids 1 and 3
            // get bits, 0 and 1.
            int bit = 0;
            for (int i = 0; i < doors.Count; i++)
            {
                DoorDef d = doors[i];
                d.Id = i;
                // The key joins the corridor and room ids with '@', and Validate reports any key
                // that appears twice.
                d.Key = d.CorridorId + "@" + d.RoomId;
                ApplyCondition(d);
                if (NeedsBit(d.Kind)) d.Bit = bit++;       // 정준 순서로 연속 번호
            }
            return doors;
        }

        /// <summary>
        /// An opening matches when its cell coordinates, doubled, equal the door's doubled point.
        /// The first match wins, and no match gives an empty role.
        /// </summary>
        private static string RoleAt(GenRoom room, int x2, int z2)
        {
            foreach (GenOpening op in room.Openings)
                if (2 * op.X == x2 && 2 * op.Z == z2) return op.Role;
            return "";
        }

        /// <summary>방 유형과 개구부 역할로 문 종류를 정한다.</summary>
        private static DoorKind Classify(GenRoom room, RoomDef def, string role)
        {
            // An unmatched end is checked before the entry rule, so even a stray corridor end on
            // the entry room stays Open.
            if (role.Length == 0) return DoorKind.Open;      // 매칭 안 된 통로 끝 → 열림
            if (room.SlotId == "entry")
                return role == "out" ? DoorKind.EntryHold : DoorKind.Open;
            // Apart from the entry room, non-gate rooms never get a locking door. A corridor end
            // with role exitA falls through to Open here, and Validate flags that case separately.
            if (!def.IsGate) return DoorKind.Open;
            switch (def.Type)
            {
                case RoomType.Combat:
                    if (role == "in" || role == "out") return DoorKind.ZoneLock;
                    return role == "side" ? DoorKind.SwitchDoor : DoorKind.Open;
                case RoomType.Puzzle:
                    if (role == "in") return DoorKind.SwitchIn;
                    if (role == "out") return DoorKind.RuneDoor;
                    return DoorKind.Open;
                case RoomType.BossWait:
                    return role == "exitB" ? DoorKind.Sealed : DoorKind.Open;      // 보스 쪽 문 봉인
            }
            return DoorKind.Open;
        }

        /// <summary>문 종류 → 조건과 초기 상태</summary>
        private static void ApplyCondition(DoorDef d)
        {
            // Only ZoneLock, SwitchIn and the default case start open, and every other kind starts
            // closed.
            switch (d.Kind)
            {
                case DoorKind.EntryHold: d.OpenCondition = "entry_timer"; d.InitialOpen = false; break;
                case DoorKind.ZoneLock: d.OpenCondition = "zone_clear"; d.InitialOpen = true; break;
                case DoorKind.SwitchDoor: d.OpenCondition = "switch_pair"; d.InitialOpen = false; break;
                case DoorKind.SwitchIn: d.OpenCondition = "zone_clear"; d.InitialOpen = true; break;
                case DoorKind.RuneDoor: d.OpenCondition = "rune3"; d.InitialOpen = false; break;
                case DoorKind.LeverDoor: d.OpenCondition = "lever"; d.InitialOpen = false; break;
                case DoorKind.Sealed: d.OpenCondition = "never"; d.InitialOpen = false; break;
                case DoorKind.BossPortal: d.OpenCondition = "lever_and_reach"; d.InitialOpen = false; break;   // 닫힌 채 지음
                case DoorKind.NextPortal: d.OpenCondition = "boss_dead"; d.InitialOpen = false; break;        // 보스 사망 때 켬
                default: d.OpenCondition = "none"; d.InitialOpen = true; break;
            }
        }

        /// <summary>
        /// Six kinds take a state bit. Open, Sealed and the two portal kinds take none, so Compute
        /// never sets their Bit.
        /// </summary>
        internal static bool NeedsBit(DoorKind k)
        {
            return k == DoorKind.EntryHold || k == DoorKind.ZoneLock || k == DoorKind.SwitchDoor
                || k == DoorKind.SwitchIn || k == DoorKind.RuneDoor || k == DoorKind.LeverDoor;
        }

        /// <summary>문 목록 자체의 검증([V18]).</summary>
        internal static List<GenViolation> Validate(GenResult r, List<DoorDef> doors)
        {
            // Every violation is collected instead of stopping at the first one, and each is
            // tagged V18 with false.
            List<GenViolation> v = new List<GenViolation>();
            HashSet<string> keys = new HashSet<string>();
            Dictionary<string, int> idx = new Dictionary<string, int>();
            // Maps each room id to its index, so a door's RoomId finds its room in r.Rooms and in
            // the parallel r.Layout.Rooms.
            for (int i = 0; i < r.Rooms.Count; i++) idx[r.Rooms[i].Id] = i;

            int corridorDoors = 0, expectedBit = 0;
            for (int i = 0; i < doors.Count; i++)
            {
                DoorDef d = doors[i];
                if (d.Id != i)
                    v.Add(new GenViolation("V18", $"문 id가 정렬 순번과 다름: {d.Key} id={d.Id} != {i}", false));
                if (!keys.Add(d.Key))
                    v.Add(new GenViolation("V18", "문 키 중복: " + d.Key, false));
                if (NeedsBit(d.Kind))
                {
                    // expectedBit advances only for bit-taking kinds, so bits must run 0, 1, 2 in
                    // list order with no gap or repeat.
                    if (d.Bit != expectedBit)
                        v.Add(new GenViolation("V18", $"상태 비트가 연속이 아님: {d.Key} bit={d.Bit} != {expectedBit}", false));
                    expectedBit++;
                }
                else if (d.Bit != -1)
                    v.Add(new GenViolation("V18", $"비트 문이 아닌데 비트가 있음: {d.Key} bit={d.Bit}", false));
                if (d.CorridorId.Length == 0) continue;          // 보스 포탈·다음 포탈·봉인 문 — 통로가 없다
                corridorDoors++;
                if (!idx.TryGetValue(d.RoomId, out int ri))
                {
                    v.Add(new GenViolation("V18", "문의 방이 없음: " + d.Key, false));
                    continue;
                }
                GenRoom room = r.Rooms[ri];
                // A gate or entry room must have every corridor end sitting on one of its
                // openings.
                if ((r.Layout.Rooms[ri].IsGate || room.SlotId == "entry") && d.Role.Length == 0)
                    v.Add(new GenViolation("V18", $"관문/입구 방 {room.Id}의 통로 {d.CorridorId} 끝이 개구부와 일치하지 않음", false));
                if (d.Role == "exitA")
                    v.Add(new GenViolation("V18", "봉인 문 exitA에 통로가 붙음: " + d.Key, false));
                // Direction is compared only when an opening with the same role sits on the same
                // doubled point.
                if (d.Role.Length > 0)
                    foreach (GenOpening op in room.Openings)
                        if (op.Role == d.Role && 2 * op.X == d.X2 && 2 * op.Z == d.Z2 && op.Dir != d.Dir)
                            v.Add(new GenViolation("V18", "개구부 방향과 통로 방향이 다름: " + d.Key, false));
            }
            // Each corridor must appear at both ends. For example, 5 corridors need exactly 10
            // corridor doors.
            if (corridorDoors != 2 * r.Corridors.Count)
                v.Add(new GenViolation("V18", $"통로 끝 수가 맞지 않음: {corridorDoors} != {2 * r.Corridors.Count}", false));
            // expectedBit ends as the count of bit-taking doors, so 129 such doors exceed the
            // 128-bit limit.
            if (expectedBit > MaxBits)
                v.Add(new GenViolation("V18", $"상태 비트 수가 상한을 넘음: {expectedBit} > {MaxBits}", false));
            return v;
        }

        /// <summary>문 배정의 정준 문자열 표현</summary>
        internal static string Canonical(List<DoorDef> doors)
        {
            // Fields are written in a fixed order with '|' between them and ';' after each door,
            // so equal lists give equal strings.
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            foreach (DoorDef d in doors)
                sb.Append(d.Id).Append('|').Append(d.Key).Append('|').Append(d.Kind).Append('|').Append(d.Role)
                  .Append('|').Append(d.X2).Append(',').Append(d.Z2).Append('|').Append(d.Dir)
                  .Append('|').Append(d.Width).Append('x').Append(d.Height)
                  .Append('|').Append(d.Bit).Append(';');
            return sb.ToString();
        }

        /// <summary>
        /// The hash is FNV-1a 64 over the canonical string, so a change to any field written there
        /// changes its input.
        /// </summary>
        internal static ulong DoorHash(List<DoorDef> doors) => DungeonRng.Fnv1a64(Canonical(doors));
    }
}
