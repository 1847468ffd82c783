/*
 * Parses a dungeon floor description from JSON into rooms, corridors and, for formatVersion 2,
 * floor cuts and platforms, then checks it in stages. TryParse runs ReadRoot, then Validate only
 * if reading raised no errors, then ValidateTraps only if Validate raised none. This gating lets
 * later checks rely on resolved corridor ends, corridor bounds and the outline. Validate fills
 * each corridor's rooms, axis, bounds and height through TryResolveCorridor, and it ends by
 * computing the outline, whose reach is capped. Errors are collected as lines instead of stopping
 * at the first one, except where a stage returns early.
 */
using System;
using System.Collections.Generic;
using Rift.Arena;
using Rift.Config;
using UnityEngine;

namespace Rift.Dungeon
{
    // Dungeon floor layout (JSON) -> validated rooms, corridors, traps and arena outline.
    // Ordinal comparisons only (no culture-sensitive compare).
    internal sealed class DungeonLayout
    {
        /// <summary>
        /// ReadRoot accepts formatVersion values from SupportedFormatVersion to MaxFormatVersion;
        /// version 2 adds floor cuts and platforms.
        /// </summary>
        internal const int SupportedFormatVersion = 1;
        internal const int MinFormatVersion = 1;
        internal const int MaxFormatVersion = 2;
        internal const float MinRoomSize = 4f;
        internal const float MinRoomHeight = 2.5f;
        internal const float MinCorridorWidth = 2f;
        internal const float MinCorridorLength = 0.5f;
        /// <summary>
        /// Added on every side of the combined room and corridor bounds.
        /// </summary>
        internal const float OutlineMargin = 1f;
        // Cap on the outline's reach radius around the origin.
        internal const float MaxReachRadius = 260f;
        /// <summary>
        /// Tolerance for overlap and containment; shapes that only share an edge do not count as
        /// overlapping.
        /// </summary>
        private const float Eps = 0.001f;

        internal int FormatVersion;
        internal string Name = "";
        internal string Comment = "";
        internal float OriginX;
        internal float OriginZ;

        /// <summary>
        /// ReadRoot does not read these fields, the door list, or the trap lists other than floor
        /// cuts and platforms, so a parsed layout holds their defaults.
        /// </summary>
        internal int FloorIndex;
        internal int GenVer;
        internal int Seed;
        internal float BaseY;
        internal readonly List<RoomDef> Rooms = new List<RoomDef>();
        internal readonly List<CorridorDef> Corridors = new List<CorridorDef>();
        internal readonly List<DoorDef> Doors = new List<DoorDef>();
        internal int DoorPlanVersion;

        // TDD-15: 함정. Floor cut-outs ("pits") and the platforms moving across them (formatVersion 2).
        internal readonly List<FloorCutDef> FloorCuts = new List<FloorCutDef>();
        internal readonly List<PlatformDef> Platforms = new List<PlatformDef>();
        internal readonly List<TrapDef> TrapDefs = new List<TrapDef>();
        internal readonly List<PendulumDef> Pendulums = new List<PendulumDef>();
        internal readonly List<ArrowTrapDef> Arrows = new List<ArrowTrapDef>();
        internal TrapTuning TrapTuning = new TrapTuning();
        internal int TrapPlanVersion;

        /// <summary>
        /// Set by ComputeOutline: the combined room and corridor bounds widened by OutlineMargin,
        /// with MaxHeight set to the tallest room.
        /// </summary>
        internal float OutlineMinX, OutlineMaxX, OutlineMinZ, OutlineMaxZ;
        internal float MaxHeight;

        /// <summary>
        /// Example: an outline of X -1..21 and Z -1..11 with origin (5, 0) gives a center of (5, 5)
        /// and half extents of 11 and 6.
        /// </summary>
        internal Vector2 OutlineCenterLocal =>
            new Vector2((OutlineMinX + OutlineMaxX) / 2f - OriginX, (OutlineMinZ + OutlineMaxZ) / 2f - OriginZ);

        internal float OutlineHalfX => (OutlineMaxX - OutlineMinX) / 2f;
        internal float OutlineHalfZ => (OutlineMaxZ - OutlineMinZ) / 2f;

        // Outline as an ArenaShape, relative to the origin.
        internal ArenaShape Shape => ArenaShape.Rect(OutlineHalfX, OutlineHalfZ, OutlineCenterLocal);

        /// <summary>
        /// Linear search using ordinal string equality; returns the first room with that id, or
        /// null.
        /// </summary>
        internal RoomDef FindRoom(string id)
        {
            foreach (var r in Rooms)
                if (r.Id == id) return r;
            return null;
        }

        // Parse + validate. Returns error lines for every problem found.
        internal static bool TryParse(string name, string json, out DungeonLayout layout, out string error)
        {
            // layout stays null on every failure path, so only a fully checked layout is handed
            // out.
            layout = null;
            var errors = new List<string>();
            var l = new DungeonLayout { Name = name ?? "" };
            try
            {
                // A top-level value that is not an object fails here before any field is read.
                var root = RiftJson.Parse(json) as Dictionary<string, object>;
                if (root == null) { error = "최상위가 JSON 객체가 아님"; return false; }
                l.ReadRoot(root, errors);
            }
            catch (Exception ex) when (ex is FormatException || ex is IndexOutOfRangeException || ex is ArgumentOutOfRangeException || ex is OverflowException)
            {
                // Only these parse-related exception types become an error message; any other
                // exception propagates to the caller.
                error = "JSON 파싱 실패: " + ex.Message;
                return false;
            }
            // Validate needs every room and corridor read cleanly, so it runs only when ReadRoot
            // reported nothing.
            if (errors.Count == 0)
                l.Validate(errors);
            if (errors.Count == 0)
                l.ValidateTraps(errors);   // TDD-15 G-5a. cut/platform shape against the rooms just read in
            if (errors.Count > 0) { error = string.Join("\n", errors); return false; }
            layout = l; error = null;
            return true;
        }

        // Authoring-tool entry: run the same checks against an already-built layout.
        internal static bool TryValidate(DungeonLayout layout, out string error)
        {
            // Uses the same order and gating as TryParse, and the layout must not be null.
            // Validate rewrites corridor resolution and the outline on the given object.
            var errors = new List<string>();
            layout.Validate(errors);
            if (errors.Count == 0)
                layout.ValidateTraps(errors);
            error = errors.Count > 0 ? string.Join("\n", errors) : null;
            return errors.Count == 0;
        }

        private void ReadRoot(Dictionary<string, object> root, List<string> errors)
        {
            // A missing formatVersion reads as -1 and is reported as unsupported; reading
            // continues so that more errors can be listed.
            FormatVersion = RiftJson.GetInt(root, "formatVersion", -1);
            if (FormatVersion < SupportedFormatVersion || FormatVersion > MaxFormatVersion)
                errors.Add($"지원하지 않는 formatVersion: {FormatVersion} (지원={SupportedFormatVersion}~{MaxFormatVersion})");
            Comment = RiftJson.GetStr(root, "_comment", "");

            // origin is optional and defaults to (0, 0); when present it must be a pair of
            // numbers.
            if (root.ContainsKey("origin"))
            {
                if (TryVec2(root["origin"], out float ox, out float oz)) { OriginX = ox; OriginZ = oz; }
                else errors.Add("origin은 [x, z] 숫자 2개여야 함");
            }

            int i = 0;
            foreach (object ro in RiftJson.GetArr(root, "rooms"))
            {
                string at = $"rooms[{i++}]";
                // Non-object entries are reported and skipped, but the index still advances, so
                // later messages name the right position.
                if (!(ro is Dictionary<string, object> rd)) { errors.Add(at + " 항목이 객체가 아님"); continue; }
                // Rooms with bad fields are still added so that every problem is listed; a missing
                // height reads as 0, which Validate then rejects.
                var r = new RoomDef { Id = RiftJson.GetStr(rd, "id", "") };
                string st = RiftJson.GetStr(rd, "type", "");
                if (!TryRoomType(st, out r.Type)) errors.Add($"{at}({r.Id}) 알 수 없는 type: '{st}'");
                if (!rd.ContainsKey("center") || !TryVec2(rd["center"], out r.CenterX, out r.CenterZ)) errors.Add($"{at}({r.Id}) center는 [x, z] 숫자 2개여야 함");
                if (!rd.ContainsKey("size") || !TryVec2(rd["size"], out r.SizeX, out r.SizeZ)) errors.Add($"{at}({r.Id}) size는 [x, z] 숫자 2개여야 함");
                r.Height = (float)RiftJson.GetNum(rd, "height", 0);
                Rooms.Add(r);
            }

            i = 0;
            foreach (object co in RiftJson.GetArr(root, "corridors"))
            {
                string at = $"corridors[{i++}]";
                if (!(co is Dictionary<string, object> cd)) { errors.Add(at + " 항목이 객체가 아님"); continue; }
                // Only the raw room references and the width come from JSON; A, B, AlongZ, the
                // bounds and the height are filled in by Validate.
                Corridors.Add(new CorridorDef
                {
                    Id = RiftJson.GetStr(cd, "id", ""),
                    From = RiftJson.GetStr(cd, "from", ""),
                    To = RiftJson.GetStr(cd, "to", ""),
                    Width = (float)RiftJson.GetNum(cd, "width", 0),
                });
            }

            // TDD-15: 함정. v2 전용 — 다른 모든 필드가 그대로이고 두 배열만 있음.
            //   있는 데 버전이 낮으면 조용히 무시하지 않고 거부.
            // 함정은 선택. 없는 파일은 빈 층으로 읽힌다.
            if (root.ContainsKey("floorCuts") || root.ContainsKey("platforms"))
            {
                // Either array under a version other than 2 is an error, and in that case neither
                // array is read.
                if (FormatVersion != 2) errors.Add("formatVersion 1에는 floorCuts/platforms를 둘 수 없음(formatVersion 2 필요)");
                else
                {
                    i = 0;
                    foreach (object co in RiftJson.GetArr(root, "floorCuts"))
                    {
                        // An entry for which ReadCut returns null is skipped; an empty room
                        // reference is reported here, but the cut is still kept.
                        var c = TrapJson.ReadCut(co as Dictionary<string, object>, $"floorCuts[{i++}]", errors);
                        if (c == null) continue;
                        if (c.Room.Length == 0) errors.Add($"구덩이 {c.Id}: room이 비어 있음");
                        FloorCuts.Add(c);
                    }
                    i = 0;
                    foreach (object po in RiftJson.GetArr(root, "platforms"))
                    {
                        var p = TrapJson.ReadPlatform(po as Dictionary<string, object>, $"platforms[{i++}]", errors);
                        if (p != null) Platforms.Add(p);
                    }
                }
            }
        }

        /// <summary>
        /// Maps the type string by exact match; an unknown string sets Safe but returns false, so
        /// the caller records an error.
        /// </summary>
        private static bool TryRoomType(string s, out RoomType t)
        {
            switch (s)
            {
                case "safe": t = RoomType.Safe; return true;
                case "combat": t = RoomType.Combat; return true;
                case "trap": t = RoomType.Trap; return true;
                case "puzzle": t = RoomType.Puzzle; return true;
                case "hub": t = RoomType.Hub; return true;
                case "boss_wait": t = RoomType.BossWait; return true;
                default: t = RoomType.Safe; return false;
            }
        }

        private static bool TryVec2(object o, out float x, out float z)
        {
            x = z = 0;
            // Only a two-element list of doubles is accepted; for any other shape x and z stay 0.
            if (!(o is List<object> l) || l.Count != 2 || !(l[0] is double) || !(l[1] is double)) return false;
            x = (float)(double)l[0]; z = (float)(double)l[1];
            return true;
        }

        /// <summary>
        /// The positive overlap must exceed Eps. For ranges 0..4 and 4..8, min(4, 8) - max(0, 4) =
        /// 0, so rooms and corridors that only touch at an edge pass.
        /// </summary>
        private static bool Overlaps(float aMin, float aMax, float bMin, float bMax) =>
            Math.Min(aMax, bMax) - Math.Max(aMin, bMin) > Eps;

        private static bool RectsOverlap(float aMinX, float aMaxX, float aMinZ, float aMaxZ,
                                         float bMinX, float bMaxX, float bMinZ, float bMaxZ) =>
            Overlaps(aMinX, aMaxX, bMinX, bMaxX) && Overlaps(aMinZ, aMaxZ, bMinZ, bMaxZ);

        private void Validate(List<string> errors)
        {
            // An empty room list stops here, because both reachability and the outline need
            // Rooms[0].
            if (Rooms.Count == 0) { errors.Add("rooms가 비어 있음"); return; }
            var ids = new HashSet<string>();
            foreach (var r in Rooms)
            {
                if (string.IsNullOrEmpty(r.Id)) errors.Add("id가 비어 있는 방이 있음");
                else if (!ids.Add(r.Id)) errors.Add($"방 id 중복: {r.Id}");
                if (r.SizeX < MinRoomSize || r.SizeZ < MinRoomSize)
                    errors.Add($"방 {r.Id} 크기가 너무 작음(최소 {MinRoomSize}m): {r.SizeX}x{r.SizeZ}");
                if (r.Height < MinRoomHeight)
                    errors.Add($"방 {r.Id} 높이가 너무 낮음(최소 {MinRoomHeight}m): {r.Height}");
            }
            // The pairwise room overlap test assumes valid ids and sizes, so it waits until those
            // checks pass.
            if (errors.Count > 0) return;

            for (int i = 0; i < Rooms.Count; i++)
                for (int k = i + 1; k < Rooms.Count; k++)
                {
                    var a = Rooms[i]; var b = Rooms[k];
                    if (RectsOverlap(a.MinX, a.MaxX, a.MinZ, a.MaxZ, b.MinX, b.MaxX, b.MinZ, b.MaxZ))
                        errors.Add($"방 겹침: {a.Id} <-> {b.Id}");
                }

            // Pass 1: ids, endpoint resolution and corridor geometry.
            var corridorIds = new HashSet<string>();
            var pairs = new HashSet<string>();
            foreach (var c in Corridors)
            {
                if (string.IsNullOrEmpty(c.Id)) errors.Add("id가 비어 있는 통로가 있음");
                else if (!corridorIds.Add(c.Id)) errors.Add($"통로 id 중복: {c.Id}");
                // Stores the room references on the corridor for reachability and
                // DungeonGeometry.Build; a missing end skips the geometry checks for that
                // corridor.
                c.A = FindRoom(c.From);
                c.B = FindRoom(c.To);
                if (c.A == null) errors.Add($"통로 {c.Id}: from 방이 없음 '{c.From}'");
                if (c.B == null) errors.Add($"통로 {c.Id}: to 방이 없음 '{c.To}'");
                if (c.A == null || c.B == null) continue;
                if (c.A == c.B) { errors.Add($"통로 {c.Id}: from과 to가 같은 방"); continue; }
                if (c.Width < MinCorridorWidth)
                {
                    errors.Add($"통로 {c.Id} 폭이 너무 좁음(최소 {MinCorridorWidth}m): {c.Width}");
                    continue;
                }
                // Order-independent pair key: a corridor from b to a yields the same "a|b" key as
                // one from a to b, so a second corridor between the same rooms is caught in either
                // direction.
                string pair = string.CompareOrdinal(c.From, c.To) < 0 ? c.From + "|" + c.To : c.To + "|" + c.From;
                if (!pairs.Add(pair)) errors.Add($"통로 {c.Id}: 같은 두 방({c.From},{c.To})을 잇는 통로가 이미 있음");
                if (!TryResolveCorridor(c, out string why))
                    errors.Add($"통로 {c.Id}: " + why);
            }
            // Pass 2 uses corridor bounds, which exist only when every corridor has resolved.
            if (errors.Count > 0) return;

            // Pass 2: corridor footprints (now resolved) vs any room they do not touch, and pairwise.
            for (int i = 0; i < Corridors.Count; i++)
            {
                var c = Corridors[i];
                foreach (var r in Rooms)
                {
                    // A corridor always touches its own two rooms at an edge, so only other rooms
                    // are tested.
                    if (r == c.A || r == c.B) continue;
                    if (RectsOverlap(c.MinX, c.MaxX, c.MinZ, c.MaxZ, r.MinX, r.MaxX, r.MinZ, r.MaxZ))
                        errors.Add($"통로 {c.Id}가 방 {r.Id}를 가로지름");
                }
                for (int k = i + 1; k < Corridors.Count; k++)
                {
                    var d = Corridors[k];
                    if (RectsOverlap(c.MinX, c.MaxX, c.MinZ, c.MaxZ, d.MinX, d.MaxX, d.MinZ, d.MaxZ))
                        errors.Add($"통로 겹침: {c.Id} <-> {d.Id}");
                }
            }

            // Reachability: rooms[0] is the entrance.
            var visited = new HashSet<RoomDef> { Rooms[0] };
            // Breadth-first search from the entrance. Each dequeued room scans the whole corridor
            // list, and visited.Add both marks a room and filters out rooms already seen.
            var queue = new Queue<RoomDef>();
            queue.Enqueue(Rooms[0]);
            while (queue.Count > 0)
            {
                var cur = queue.Dequeue();
                foreach (var c in Corridors)
                {
                    RoomDef next = c.A == cur ? c.B : (c.B == cur ? c.A : null);
                    if (next != null && visited.Add(next)) queue.Enqueue(next);
                }
            }
            foreach (var r in Rooms)
                if (!visited.Contains(r))
                    errors.Add($"방 {r.Id}가 입구({Rooms[0].Id})와 연결되어 있지 않음");
            if (errors.Count > 0) return;

            // The outline is computed only after every earlier check has passed, so Shape and its
            // bounding radius reflect resolved corridors.
            ComputeOutline();
            var shapeR = Shape.BoundingRadius;
            if (shapeR > MaxReachRadius)
                errors.Add($"외곽 도달 반경이 상한을 넘음: {shapeR:F1}m > {MaxReachRadius}m (루트=origin 기준 가장 먼 모서리)");
        }

        // TDD-15: 함정. Floor cuts and platforms against the rooms and each other.
        private void ValidateTraps(List<string> errors)
        {
            // For a duplicate cut id, the first cut stays in byId; platforms resolve their cut
            // through this map.
            var byId = new Dictionary<string, FloorCutDef>();
            foreach (var c in FloorCuts)
            {
                if (byId.ContainsKey(c.Id)) errors.Add($"구덩이 id 중복: {c.Id}"); else byId[c.Id] = c;
                var room = FindRoom(c.Room);
                // A cut whose room is missing skips the remaining shape checks.
                if (room == null) { errors.Add($"구덩이 {c.Id}: room '{c.Room}'이 없음"); continue; }
                // The cut must lie within the room's box, with Eps of slack on each side.
                if (c.X0 < room.MinX - Eps || c.X1 > room.MaxX + Eps || c.Z0 < room.MinZ - Eps || c.Z1 > room.MaxZ + Eps)
                    errors.Add($"구덩이 {c.Id}가 방 {room.Id} 밖");
                // Limits: each side at least 3 m, depth from 2 to 5 inclusive, and ramp width at
                // least 2.
                if (c.X1 - c.X0 < 3 || c.Z1 - c.Z0 < 3)
                    errors.Add($"구덩이 {c.Id}의 한 변이 3m보다 짧음");
                if (c.Depth < 2 || c.Depth > 5)
                    errors.Add($"구덩이 {c.Id} depth {c.Depth}는 2~5여야 함");
                if (c.RampWidth < 2)
                    errors.Add($"구덩이 {c.Id} 경사로 폭 {c.RampWidth}는 2 이상이어야 함");
            }
            for (int i = 0; i < FloorCuts.Count; i++)
                for (int j = i + 1; j < FloorCuts.Count; j++)
                {
                    var a = FloorCuts[i]; var b = FloorCuts[j];
                    if (RectsOverlap(a.X0, a.X1, a.Z0, a.Z1, b.X0, b.X1, b.Z0, b.Z1))
                        errors.Add($"구덩이 겹침: {a.Id} <-> {b.Id}");
                }

            var platformIds = new HashSet<string>();
            foreach (var p in Platforms)
            {
                if (!platformIds.Add(p.Id)) errors.Add($"발판 id 중복: {p.Id}");
                // A platform whose cut is missing skips the containment and motion checks.
                if (!byId.TryGetValue(p.Cut, out var cut)) { errors.Add($"발판 {p.Id}: cut '{p.Cut}'이 없음"); continue; }
                p.Swept(out int sx0, out int sz0, out int sx1, out int sz1);
                // The rectangle reported by Swept must lie inside the cut, with no tolerance.
                if (sx0 < cut.X0 || sx1 > cut.X1 || sz0 < cut.Z0 || sz1 > cut.Z1)
                    errors.Add($"발판 {p.Id}(경로 포함)가 구덩이 {cut.Id} 밖");
                string motion = p.MovingError();
                if (motion != null) errors.Add($"발판 {p.Id}: {motion}");
            }
            for (int i = 0; i < Platforms.Count; i++)
                for (int j = i + 1; j < Platforms.Count; j++)
                {
                    var a = Platforms[i]; var b = Platforms[j];
                    // Platforms are compared by the rectangles Swept reports, using the same Eps
                    // overlap test as rooms.
                    a.Swept(out int ax0, out int az0, out int ax1, out int az1);
                    b.Swept(out int bx0, out int bz0, out int bx1, out int bz1);
                    if (RectsOverlap(ax0, ax1, az0, az1, bx0, bx1, bz0, bz1))
                        errors.Add($"발판 겹침: {a.Id} <-> {b.Id}");
                }
        }

        // Finds a straight segment between two facing room sides.
        private static bool TryResolveCorridor(CorridorDef c, out string why)
        {
            // Tries the Z axis first and then X; Height is set to the lower room height even when
            // resolution fails.
            var a = c.A; var b = c.B;
            float overlapX = Math.Min(a.MaxX, b.MaxX) - Math.Max(a.MinX, b.MinX);
            float overlapZ = Math.Min(a.MaxZ, b.MaxZ) - Math.Max(a.MinZ, b.MinZ);
            // Positive only when the rooms are separated along Z, in which case the value is the
            // size of that separation.
            float gapZ = Math.Max(b.MinZ - a.MaxZ, a.MinZ - b.MaxZ);   // >0 when facing along Z
            float gapX = Math.Max(b.MinX - a.MaxX, a.MinX - b.MaxX);   // >0 when facing along X
            why = null;
            c.Height = Math.Min(a.Height, b.Height);

            // Example: a spans X 0..10, Z 0..10 and b spans X 4..14, Z 15..25, with width 2. Then
            // overlapX = 6 and gapZ = 5, so the corridor is centred at X 7 and spans X 6..8 and Z
            // 10..15.
            if (gapZ >= MinCorridorLength && overlapX >= c.Width - Eps)
            {
                float cx = (Math.Max(a.MinX, b.MinX) + Math.Min(a.MaxX, b.MaxX)) / 2f;
                c.AlongZ = true;
                c.MinX = cx - c.Width / 2f; c.MaxX = cx + c.Width / 2f;
                // Starts at the near side of the lower room: a's MaxZ when a lies below b,
                // otherwise b's MaxZ.
                c.MinZ = a.MaxZ <= b.MinZ ? a.MaxZ : b.MaxZ;
                c.MaxZ = c.MinZ + gapZ;
                return true;
            }
            if (gapX >= MinCorridorLength && overlapZ >= c.Width - Eps)
            {
                float cz = (Math.Max(a.MinZ, b.MinZ) + Math.Min(a.MaxZ, b.MaxZ)) / 2f;
                c.AlongZ = false;
                c.MinZ = cz - c.Width / 2f; c.MaxZ = cz + c.Width / 2f;
                c.MinX = a.MaxX <= b.MinX ? a.MaxX : b.MaxX;
                c.MaxX = c.MinX + gapX;
                return true;
            }
            // Diagonal neighbours, touching rooms, rooms closer than MinCorridorLength, and facing
            // overlaps narrower than the width all end here.
            why = $"{a.Id}와 {b.Id}를 직선으로 이을 수 없음(마주 보는 변이 폭 {c.Width}m 이상 겹치고 {MinCorridorLength}m 이상 떨어져야 함)";
            return false;
        }

        /// <summary>
        /// Resets all bounds and MaxHeight first, so it can be rerun after rooms or corridors
        /// change without values carrying over.
        /// </summary>
        internal void ComputeOutline()
        {
            OutlineMinX = OutlineMinZ = float.MaxValue;
            OutlineMaxX = OutlineMaxZ = float.MinValue;
            MaxHeight = 0;
            foreach (var r in Rooms)
            {
                Expand(r.MinX, r.MaxX, r.MinZ, r.MaxZ);
                if (r.Height > MaxHeight) MaxHeight = r.Height;
            }
            foreach (var c in Corridors) Expand(c.MinX, c.MaxX, c.MinZ, c.MaxZ);
            OutlineMinX -= OutlineMargin; OutlineMinZ -= OutlineMargin;
            OutlineMaxX += OutlineMargin; OutlineMaxZ += OutlineMargin;
        }

        private void Expand(float minX, float maxX, float minZ, float maxZ)
        {
            if (minX < OutlineMinX) OutlineMinX = minX;
            if (maxX > OutlineMaxX) OutlineMaxX = maxX;
            if (minZ < OutlineMinZ) OutlineMinZ = minZ;
            if (maxZ > OutlineMaxZ) OutlineMaxZ = maxZ;
        }
    }
}
