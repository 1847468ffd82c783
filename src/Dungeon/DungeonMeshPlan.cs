/*
 * Turns DungeonGeometry into per-room mesh data and collider boxes without creating Unity objects.
 * Build makes one MeshRoomData per floor box and adds its floor and ceiling quads. When floor cuts
 * name a room, its floor is built through DungeonPitGeometry instead. Build then assigns each wall
 * run to its room by id and adds up to six faces for it. MeshBuffers stores vertices as flat float
 * lists with one triangle list per submesh, and AddQuad picks each quad's winding from the normal
 * it is given. Vertices and boxes are local to the room center, while UVs come from world
 * coordinates divided by the texture size.
 */
using System;
using System.Collections.Generic;

namespace Rift.Dungeon
{
    /// <summary>3성분 점/벡터.</summary>
    internal struct P3 { internal float X, Y, Z; internal P3(float x, float y, float z) { X = x; Y = y; Z = z; } }

    /// <summary>
    /// 방 하나의 메시 재료. 서브메시: 0=바닥, 1=벽, 2=천장(정점 AO는 미포함).
    /// </summary>
    internal sealed class MeshBuffers
    {
        /// <summary>
        /// Submesh indices. SubCount must equal the number of lists in Tris and the number of
        /// renderer materials.
        /// </summary>
        internal const int SubFloor = 0, SubWall = 1, SubCeiling = 2, SubCount = 3;
        /// <summary>
        /// Each vertex adds one x,y,z triple here; Nrm matches Pos entry for entry, and Uv holds
        /// one u,v pair per vertex.
        /// </summary>
        internal readonly List<float> Pos = new List<float>();
        internal readonly List<float> Nrm = new List<float>();
        internal readonly List<float> Uv = new List<float>();
        internal readonly List<int>[] Tris = { new List<int>(), new List<int>(), new List<int>() };
        internal int VertexCount { get { return Pos.Count / 3; } }
        internal int TriangleCount { get { return (Tris[0].Count + Tris[1].Count + Tris[2].Count) / 3; } }

        /// <summary>
        /// 평면 사각(a,b,c,d) + 정점별 UV(쌍). 삼각형 감김 방향은 법선 n과 맞도록 고른다(앞면 하나만).
        /// </summary>
        internal void AddQuad(int sub, P3 a, P3 b, P3 c, P3 d, P3 n, float[] uv)
        {
            // Index of this quad's first vertex, read before its four vertices are appended.
            int start = VertexCount;
            P3[] verts = { a, b, c, d };
            for (int k = 0; k < 4; k++)
            {
                Pos.Add(verts[k].X); Pos.Add(verts[k].Y); Pos.Add(verts[k].Z);
                Nrm.Add(n.X); Nrm.Add(n.Y); Nrm.Add(n.Z);
                Uv.Add(uv[k * 2]); Uv.Add(uv[k * 2 + 1]);
            }
            // e=b−a and f=c−a; g is their cross product, the face normal implied by the order
            // a,b,c.
            float ex = b.X - a.X, ey = b.Y - a.Y, ez = b.Z - a.Z;
            float fx = c.X - a.X, fy = c.Y - a.Y, fz = c.Z - a.Z;
            float gx = ey * fz - ez * fy, gy = ez * fx - ex * fz, gz = ex * fy - ey * fx;
            // When g points against n, both triangles are emitted reversed (a,c,b and a,d,c) so
            // the winding agrees with n. Example: a=(0,0,0), b=(1,0,0), c=(1,0,1) gives
            // g=(0,−1,0). With n=(0,1,0) the dot product is −1, so the reversed order is used.
            bool a0 = gx * n.X + gy * n.Y + gz * n.Z < 0f;
            List<int> t = Tris[sub];
            if (!a0)
            {
                t.Add(start); t.Add(start + 1); t.Add(start + 2);
                t.Add(start); t.Add(start + 2); t.Add(start + 3);
            }
            else
            {
                t.Add(start); t.Add(start + 2); t.Add(start + 1);
                t.Add(start); t.Add(start + 3); t.Add(start + 2);
            }
        }
    }

    /// <summary>충돌 박스: 로컬 좌표(방 중심 원점).</summary>
    internal struct BoxSpec
    {
        internal float Cx, Cy, Cz, Sx, Sy, Sz;
        /// <summary>
        /// Y of the box's upper face. The uncut floor slab (Cy −0.5, Sy 1) gives 0, the walking
        /// surface.
        /// </summary>
        internal float TopY { get { return Cy + Sy / 2f; } }
    }

    /// <summary>방 하나의 메시 + 경사로. Colliders = 방 충돌 박스(바닥/천장/벽).</summary>
    internal sealed class MeshRoomData
    {
        internal string Id;
        internal float CenterX, CenterZ, Height;
        internal readonly MeshBuffers Buf = new MeshBuffers();
        internal readonly List<BoxSpec> Colliders = new List<BoxSpec>();
        internal readonly List<RampSpec> Ramps = new List<RampSpec>();
        /// <summary>
        /// Stays at its default value when the room's floor is cut, and no floor slab is added to
        /// Colliders.
        /// </summary>
        internal BoxSpec Floor;      // 바닥 슬래브(자르기 없는 방)
        internal BoxSpec Ceiling;    // 천장 슬래브
        /// <summary>
        /// Incremented once for each wall run that AddWall assigns to this room.
        /// </summary>
        internal int OpeningWallRuns;  // 이 방에 속한 벽 구간 수
    }

    /// <summary>
    /// 지오메트리 → 방별 면/삼각형 데이터(유니티 객체 없음, 에디터 테스트 대상).
    /// 방마다 바닥(윗면)·천장(아랫면, 안쪽)·방에 속한 벽 구간·충돌 박스.
    /// </summary>
    internal static class DungeonMeshPlan
    {
        /// <summary>
        /// Slab thicknesses in metres. Eps keeps a wall that starts or ends within 1 mm of the
        /// floor or the room height from getting a bottom or top face.
        /// </summary>
        internal const float FloorThickness = 1f, CeilingThickness = 0.5f, WallThickness = 1f, Eps = 0.001f;

        /// <summary>기존 호출부 호환(자르기·트랩 조정 없음).</summary>
        internal static List<MeshRoomData> Build(DungeonGeometry geo, float texMeters)
            => Build(geo, texMeters, null, null);

        /// <summary>
        /// cuts가 있는 방은 바닥을 자르기 경로(DungeonPitGeometry.AddCutFloor)로 만들고, 그 외는 바닥 한 장.
        /// 천장·벽면은 그대로.
        /// </summary>
        internal static List<MeshRoomData> Build(DungeonGeometry geo, float texMeters,
            List<FloorCutDef> cuts, TrapTuning tuning)
        {
            // Maps room id to its data for wall ownership. A repeated box id overwrites the entry,
            // so that id's walls go to the later box while both boxes stay in rooms.
            var byId = new Dictionary<string, MeshRoomData>();
            var rooms = new List<MeshRoomData>(geo.Boxes.Count);
            foreach (FloorBox b in geo.Boxes)
            {
                var r = new MeshRoomData { Id = b.Id, CenterX = b.CenterX, CenterZ = b.CenterZ, Height = b.Height };
                // Collects this room's cuts by exact id match. It stays null when none match,
                // which selects the single-quad floor.
                List<FloorCutDef> roomCuts = null;
                if (cuts != null)
                    foreach (FloorCutDef c in cuts)
                        if (c.Room == b.Id)
                        {
                            if (roomCuts == null) roomCuts = new List<FloorCutDef>();
                            roomCuts.Add(c);
                        }
                AddFloorAndCeiling(r, b, texMeters, roomCuts, tuning);
                rooms.Add(r);
                byId[b.Id] = r;
            }
            // Walls are added only after every room exists, since a run may belong to any room. A
            // run with no owner throws instead of being dropped.
            foreach (WallRun run in geo.Runs)
            {
                MeshRoomData owner = OwnerOf(run.Id, byId);
                if (owner == null) throw new InvalidOperationException("벽 구간의 소속 방을 찾지 못함: " + run.Id);
                AddWall(owner, run, texMeters);
            }
            return rooms;
        }

        /// <summary>벽/문설주 id의 방 id 뒤 꼬리(N/S/W/E, *_lintel). 여러 방이 맞으면 최장 방 id 우선.</summary>
        private static readonly string[] EdgeSuffix = { "S", "N", "W", "E", "S_lintel", "N_lintel", "W_lintel", "E_lintel" };

        /// <summary>
        /// A run belongs to room K only if its id is K, an underscore, then exactly one EdgeSuffix
        /// entry. Example with rooms "hall" and "hall_2": for "hall_2_N" the key "hall" leaves tail
        /// "2_N" (rejected), and "hall_2" leaves "N" (accepted). Keeping the longest match makes
        /// the result independent of dictionary order.
        /// </summary>
        private static MeshRoomData OwnerOf(string runId, Dictionary<string, MeshRoomData> byId)
        {
            MeshRoomData best = null;
            foreach (KeyValuePair<string, MeshRoomData> kv in byId)
            {
                if (!runId.StartsWith(kv.Key + "_", StringComparison.Ordinal)) continue;
                string tail = runId.Substring(kv.Key.Length + 1);
                if (Array.IndexOf(EdgeSuffix, tail) < 0)
                    continue;
                if (best == null || kv.Key.Length > best.Id.Length) best = kv.Value;
            }
            return best; // null이면 상위에서 예외(조용한 실패 금지)
        }

        private static void AddFloorAndCeiling(MeshRoomData r, FloorBox b, float tm,
            List<FloorCutDef> roomCuts, TrapTuning tuning)
        {
            // Half sizes. The floor grows by 0.5 on every side so it reaches under the wall slabs,
            // which extend 0.5 either side of their line.
            float hx = b.SizeX / 2f, hz = b.SizeZ / 2f;
            float px = 0.5f, pz = 0.5f;      // 바닥 풋프린트 반-셀 확장(벽과 겹침)
            float ceilPadX = 0.5f, ceilPadZ = 0.5f;   // 천장 풋프린트 확장
            // Corridors drop the ceiling padding only along their length axis and keep it on the
            // sides.
            if (b.IsCorridor)
            {
                if (b.AlongZ) ceilPadZ = 0f; // 남북 복도: 천장 남/북 확장 없음
                else ceilPadX = 0f;          // 동서 복도: 천장 동/서 확장 없음
            }
            // World-space bounds of the padded floor. Divided by tm they become UVs, so tiling
            // lines up across neighbouring rooms. Example: center X 10, SizeX 4 and tm 2 give fx0
            // 7.5, fx1 12.5 and U from 3.75 to 6.25.
            float fx0 = b.CenterX - hx - px, fx1 = b.CenterX + hx + px;
            float fz0 = b.CenterZ - hz - pz, fz1 = b.CenterZ + hz + pz;
            // 바닥(윗면 Y=0)
            bool cut = roomCuts != null && roomCuts.Count > 0;
            if (cut)
                DungeonPitGeometry.AddCutFloor(r, b, roomCuts, tuning, tm);
            else
                r.Buf.AddQuad(MeshBuffers.SubFloor,
                    new P3(-hx - px, 0f, -hz - pz), new P3(hx + px, 0f, -hz - pz),
                    new P3(hx + px, 0f, hz + pz), new P3(-hx - px, 0f, hz + pz),
                    new P3(0f, 1f, 0f),
                    new[] { fx0 / tm, fz0 / tm, fx1 / tm, fz0 / tm, fx1 / tm, fz1 / tm, fx0 / tm, fz1 / tm });
            // 천장(아랫면 Y=H, 안쪽)
            float cx0 = b.CenterX - hx - ceilPadX, cx1 = b.CenterX + hx + ceilPadX;
            float cz0 = b.CenterZ - hz - ceilPadZ, cz1 = b.CenterZ + hz + ceilPadZ;
            // The ceiling lies at Y=Height with normal −Y, so its front face is seen from inside
            // the room.
            r.Buf.AddQuad(MeshBuffers.SubCeiling,
                new P3(-hx - ceilPadX, b.Height, -hz - ceilPadZ), new P3(hx + ceilPadX, b.Height, -hz - ceilPadZ),
                new P3(hx + ceilPadX, b.Height, hz + ceilPadZ), new P3(-hx - ceilPadX, b.Height, hz + ceilPadZ),
                new P3(0f, -1f, 0f),
                new[] { cx0 / tm, cz0 / tm, cx1 / tm, cz0 / tm, cx1 / tm, cz1 / tm, cx0 / tm, cz1 / tm });
            // Collider slabs use the unpadded room size. The floor slab's top is at Y=0, and the
            // ceiling slab sits just above Height. A cut floor gets no slab here.
            if (!cut)
                r.Floor = new BoxSpec { Cx = 0f, Cy = -FloorThickness / 2f, Cz = 0f,
                    Sx = b.SizeX, Sy = FloorThickness, Sz = b.SizeZ };
            r.Ceiling = new BoxSpec { Cx = 0f, Cy = b.Height + CeilingThickness / 2f, Cz = 0f,
                Sx = b.SizeX, Sy = CeilingThickness, Sz = b.SizeZ };
            if (!cut) r.Colliders.Add(r.Floor);
            r.Colliders.Add(r.Ceiling);
        }

        /// <summary>
        /// Adds one wall run as a 1 m thick box spanning From..To along its axis and
        /// HeightFrom..HeightTo in Y, plus a collider that matches it.
        /// </summary>
        private static void AddWall(MeshRoomData r, WallRun run, float tm)
        {
            r.OpeningWallRuns++;
            float a0 = run.From, a1 = run.To, h0 = run.HeightFrom, h1 = run.HeightTo;
            // Fixed is the wall's world coordinate on the other axis, and the slab spans half a
            // wall thickness on each side of it.
            float wLo = run.Fixed - WallThickness / 2f, wHi = run.Fixed + WallThickness / 2f;
            bool alongX = run.AlongX;

            // 로컬 좌표 변환: a=벽 진행 축, p=고정 축
            P3 M(float a, float p, float y)
                => alongX ? new P3(a - r.CenterX, y, p - r.CenterZ) : new P3(p - r.CenterX, y, a - r.CenterZ);
            // 옆면 법선(고정 축 방향)
            P3 N(float s) => alongX ? new P3(0f, 0f, s) : new P3(s, 0f, 0f);
            // 끝면 법선(진행 축 방향)
            P3 EndN(float s) => alongX ? new P3(s, 0f, 0f) : new P3(0f, 0f, s);

            // 양 옆면
            MeshBuffers m = r.Buf;
            // Side faces take U from the world position along the run and V from height, so the
            // wall texture stays continuous between rooms.
            m.AddQuad(MeshBuffers.SubWall, M(a0, wHi, h0), M(a1, wHi, h0), M(a1, wHi, h1), M(a0, wHi, h1),
                N(1f), new[] { a0 / tm, h0 / tm, a1 / tm, h0 / tm, a1 / tm, h1 / tm, a0 / tm, h1 / tm });
            m.AddQuad(MeshBuffers.SubWall, M(a0, wLo, h0), M(a1, wLo, h0), M(a1, wLo, h1), M(a0, wLo, h1),
                N(-1f), new[] { a0 / tm, h0 / tm, a1 / tm, h0 / tm, a1 / tm, h1 / tm, a0 / tm, h1 / tm });
            // 양 끝면
            m.AddQuad(MeshBuffers.SubWall, M(a1, wLo, h0), M(a1, wHi, h0), M(a1, wHi, h1), M(a1, wLo, h1),
                EndN(1f), new[] { wLo / tm, h0 / tm, wHi / tm, h0 / tm, wHi / tm, h1 / tm, wLo / tm, h1 / tm });
            m.AddQuad(MeshBuffers.SubWall, M(a0, wLo, h0), M(a0, wHi, h0), M(a0, wHi, h1), M(a0, wLo, h1),
                EndN(-1f), new[] { wLo / tm, h0 / tm, wHi / tm, h0 / tm, wHi / tm, h1 / tm, wLo / tm, h1 / tm });
            // 아랫면(바닥에서 떠 있을 때), 윗면(천장에 닿지 않을 때)
            if (h0 > Eps)
                m.AddQuad(MeshBuffers.SubWall, M(a0, wLo, h0), M(a1, wLo, h0), M(a1, wHi, h0), M(a0, wHi, h0),
                    new P3(0f, -1f, 0f), new[] { a0 / tm, wLo / tm, a1 / tm, wLo / tm, a1 / tm, wHi / tm, a0 / tm, wHi / tm });
            // The top face is left out when the run reaches the room height, where the ceiling
            // covers it.
            if (h1 < r.Height - Eps)
                m.AddQuad(MeshBuffers.SubWall, M(a0, wLo, h1), M(a1, wLo, h1), M(a1, wHi, h1), M(a0, wHi, h1),
                    new P3(0f, 1f, 0f), new[] { a0 / tm, wLo / tm, a1 / tm, wLo / tm, a1 / tm, wHi / tm, a0 / tm, wHi / tm });
            // 충돌 박스 — 벽 메시 본체를 감싼다.
            P3 mid = M((a0 + a1) / 2f, run.Fixed, (h0 + h1) / 2f);
            // thick is the run's length; it becomes Sx for runs along X and Sz otherwise. Example:
            // a run along X from 2 to 6 at Fixed 10, heights 0–3, room center (4,10), gives center
            // (0,1.5,0) and size 4×3×1.
            float thick = a1 - a0, hgt = h1 - h0;
            r.Colliders.Add(new BoxSpec { Cx = mid.X, Cy = mid.Y, Cz = mid.Z,
                Sx = alongX ? thick : WallThickness, Sy = hgt, Sz = alongX ? WallThickness : thick });
        }
    }
}
