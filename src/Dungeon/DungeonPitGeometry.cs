/*
 * Cuts rectangular pits out of an axis-aligned room floor and builds their geometry, with y=0 at
 * floor level and pits going down to -Depth. AddCutFloor drives it: FloorPieces splits the
 * remaining floor into rectangles. Then, for each cut, Build derives the inset inner rectangle,
 * four walls and a ramp strip, and AddRamp turns the ramp into surface quads plus a box from
 * RampBox. Quads go to r.Buf and boxes to r.Colliders and r.Ramps, all relative to the floor box
 * centre.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Rift.Dungeon
{
    // §2.5/§2.6/§2.7: выемка floor‑cut'ов — rect‑декомпозиция пола, стен, пандусов и стрелок.
    internal static class DungeonPitGeometry
    {
        /// <summary>
        /// Tolerance for all coordinate comparisons; bands or segments thinner than this are
        /// dropped.
        /// </summary>
        internal const float Eps = 0.001f;
        /// <summary>
        /// Inset of a pit edge that lies on the room edge, and also the minimum thickness of a ramp
        /// collider.
        /// </summary>
        internal const float RampThickness = 0.5f;
        internal const float MarkerOutset = 0.3f;
        internal const float MarkerLength = 1.2f;
        internal const float MarkerWidth = 0.4f;
        internal const float MarkerSpacing = 2f;

        /// <summary>
        /// Splits the room minus all cuts into rectangles: z bands break at every cut edge, each
        /// band is swept along x around the cuts spanning it, and a segment matching one in the
        /// band just before is merged into it. Example: room 0..10 square, cut x 3..5, z 2..4 gives
        /// [0,10]x[0,2], [0,3]x[2,4], [5,10]x[2,4], [0,10]x[4,10]; the last is not merged with the
        /// first because only the adjacent band is checked.
        /// </summary>
        internal static List<PitRect> FloorPieces(PitRect room, List<FloorCutDef> cuts)
        {
            // Cut edges count only when strictly inside the room, so an edge on or beyond a room
            // edge adds no break.
            var cutZ = new List<float> { room.Z0, room.Z1 };
            foreach (var cut in cuts)
            {
                if (cut.Z0 > room.Z0 + Eps && cut.Z0 < room.Z1 - Eps) cutZ.Add(cut.Z0);
                if (cut.Z1 > room.Z0 + Eps && cut.Z1 < room.Z1 - Eps) cutZ.Add(cut.Z1);
            }

            cutZ.Sort();
            var pieces = new List<PitRect>();
            var prevBand = new List<int>();
            for (int i = 0; i + 1 < cutZ.Count; i++)
            {
                float exactZa = cutZ[i], zb = cutZ[i + 1];
                // Cuts that share an edge give zero-width bands; skipping them leaves prevBand on
                // the adjacent band.
                if (zb - exactZa < Eps) continue;
                var holes = new List<float[]>();
                foreach (var cut in cuts)
                {
                    // Because bands break at every inner cut edge, any cut that overlaps the band
                    // spans it fully; its x range is clamped to the room.
                    if (cut.Z0 <= exactZa + Eps && cut.Z1 >= zb - Eps)
                        holes.Add(new[] { Mathf.Max(cut.X0, room.X0), Mathf.Min(cut.X1, room.X1) });
                }

                holes.Sort((a, b) => a[0].CompareTo(b[0]));
                var curBand = new List<int>();
                float x = room.X0;
                for (int h = 0; h <= holes.Count; h++)
                {
                    float segEnd = h < holes.Count ? holes[h][0] : room.X1;
                    if (segEnd - x > Eps) Emit(pieces, prevBand, curBand, x, exactZa, segEnd, zb);
                    // Taking the max stops x moving back when holes overlap or nest, so no floor
                    // is emitted inside the wider hole.
                    if (h < holes.Count) x = Mathf.Max(x, holes[h][1]);
                }

                prevBand = curBand;
            }

            return pieces;
        }

        /// <summary>
        /// Lengthens the previous-band piece that has the same x range and ends where this band
        /// starts, or else adds a new piece; either way the index goes into cur so the next band
        /// can extend it.
        /// </summary>
        private static void Emit(List<PitRect> pieces, List<int> prev, List<int> cur,
            float x0, float za, float x1, float zb)
        {
            // кусок прошлой полосы с тем же x‑диапазоном, примыкающий по z, — продлеваем.
            foreach (int p in prev)
            {
                var pc = pieces[p];
                if (Mathf.Abs(pc.X0 - x0) < Eps && Mathf.Abs(pc.X1 - x1) < Eps
                    && Mathf.Abs(pc.Z1 - za) < Eps)
                {
                    pc.Z1 = zb;
                    pieces[p] = pc;
                    cur.Add(p);
                    return;
                }
            }

            pieces.Add(new PitRect(x0, za, x1, zb));
            cur.Add(pieces.Count - 1);
        }

        // --- solids одной выемки: 4 стены / пандус / дно (§2.5, §2.7) ---
        internal static PitSolids Build(FloorCutDef c, PitRect room, TrapTuning tuning)
        {
            // An inner edge is moved inward by RampThickness only where the cut edge lies on the
            // room edge. Example: room x 0..10, cut x 0..4 gives inner x 0.5..4.
            float t = RampThickness;
            var s = new PitSolids { Depth = c.Depth };
            float ix0 = c.X0 <= room.X0 + Eps ? c.X0 + t : c.X0;
            float ix1 = c.X1 >= room.X1 - Eps ? c.X1 - t : c.X1;
            float iz0 = c.Z0 <= room.Z0 + Eps ? c.Z0 + t : c.Z0;
            float iz1 = c.Z1 >= room.Z1 - Eps ? c.Z1 - t : c.Z1;
            s.Inner = new PitRect(ix0, iz0, ix1, iz1);

            float len = tuning.RampLength(c.Depth);
            float w = c.RampWidth;
            var rr = new PitRect(ix0, iz0, ix1, iz1);
            // RampEdge picks the side of the inner rectangle that the strip of width w hugs: 3
            // high x, 1 low x, 0 high z, otherwise low z.
            switch (c.RampEdge)
            {
                case 3: rr.X0 = ix1 - w; break;
                case 1: rr.X1 = ix0 + w; break;
                case 0: rr.Z0 = iz1 - w; break;
                default: rr.Z1 = iz0 + w; break;
            }

            // RampRise sets a run extent of length len from the cut's own edge: 0 ends at Z1, 2
            // starts at Z0, 1 starts at X0, otherwise it ends at X1. On an axis that RampEdge also
            // set, this step overrides it.
            switch (c.RampRise)
            {
                case 0: rr.Z0 = c.Z1 - len; rr.Z1 = c.Z1; break;
                case 2: rr.Z0 = c.Z0; rr.Z1 = c.Z0 + len; break;
                case 1: rr.X0 = c.X0; rr.X1 = c.X0 + len; break;
                default: rr.X0 = c.X1 - len; rr.X1 = c.X1; break;
            }

            s.Ramp = new PitRamp { Rect = rr, Rise = c.RampRise, Edge = c.RampEdge, Depth = c.Depth };

            // стены по внутреннему прямоугольнику выемки
            s.Walls.Add(new PitWall { AlongX = true, Plane = iz0, From = ix0, To = ix1, Out = -1 });
            // Out is -1 for the low side and +1 for the high side, pointing away from the pit
            // interior.
            s.Walls.Add(new PitWall { AlongX = true, Plane = iz1, From = ix0, To = ix1, Out = 1 });
            s.Walls.Add(new PitWall { AlongX = false, Plane = ix0, From = iz0, To = iz1, Out = -1 });
            s.Walls.Add(new PitWall { AlongX = false, Plane = ix1, From = iz0, To = iz1, Out = 1 });
            return s;
        }

        internal static RampSpec RampBox(PitRamp ramp)
        {
            // (tx, tz) is the uphill direction: Rise 3 +x, 1 -x, 0 +z, 2 -z. fx and fy are the
            // slope's cosine and sine, (tx*fx, fy, tz*fx) is its direction and n its normal.
            // Example: run 4, depth 3 gives len 5, fx 0.8, fy 0.6, thickness max(0.5, 2.4) = 2.4.
            float tx = ramp.Rise == 3 ? 1 : ramp.Rise == 1 ? -1 : 0f;
            float tz = ramp.Rise == 0 ? 1 : ramp.Rise == 2 ? -1 : 0f;
            float runLen = (ramp.Rise == 0 || ramp.Rise == 2)
                ? ramp.Rect.Z1 - ramp.Rect.Z0 : ramp.Rect.X1 - ramp.Rect.X0;
            float len = Mathf.Sqrt(runLen * runLen + ramp.Depth * ramp.Depth);
            float fx = runLen / len, fy = ramp.Depth / len;
            float nx = -tx * fy, ny = fx, nz = -tz * fy;
            float rcx = (ramp.Rect.X0 + ramp.Rect.X1) / 2, rcz = (ramp.Rect.Z0 + ramp.Rect.Z1) / 2;
            // The slope midpoint is at -Depth/2 above the rect centre; moving half the thickness
            // against the normal puts the box's top face on the slope.
            float surfY = -ramp.Depth / 2;
            float th = Mathf.Max(RampThickness, ramp.Depth * fx);
            float ht = th / 2;
            bool ns = ramp.Rise == 0 || ramp.Rise == 2;
            return new RampSpec
            {
                Cx = rcx - nx * ht,
                Cy = surfY - ny * ht,
                Cz = rcz - nz * ht,
                Sx = ns ? ramp.Rect.X1 - ramp.Rect.X0 : ramp.Rect.Z1 - ramp.Rect.Z0,
                Sy = th, Sz = len,
                Fx = tx * fx, Fy = fy, Fz = tz * fx
            };
        }

        // Хитбокс‑предикат ловушки: edge‑inclusive (§2.7).
        internal static bool InVolume(float x, float y, float z,
            float x0, float z0, float x1, float z1, float minY)
            => x >= x0 && x <= x1 && z >= z0 && z <= z1 && y >= minY && y <= 0f;

        // --- стрелки на кромке выемки (§2.7) ---
        internal static List<PitMarker> Markers(FloorCutDef c, PitRect room)
        {
            // Only cut edges strictly inside the room get markers, each row placed MarkerOutset
            // outside the pit.
            var list = new List<PitMarker>();
            if (c.Z0 > room.Z0 + Eps) AddMarkers(list, true, c.Z0 - MarkerOutset, c.X0, c.X1);
            if (c.Z1 < room.Z1 - Eps) AddMarkers(list, true, c.Z1 + MarkerOutset, c.X0, c.X1);
            if (c.X0 > room.X0 + Eps) AddMarkers(list, false, c.X0 - MarkerOutset, c.Z0, c.Z1);
            if (c.X1 < room.X1 - Eps) AddMarkers(list, false, c.X1 + MarkerOutset, c.Z0, c.Z1);
            return list;
        }

        private static void AddMarkers(List<PitMarker> list, bool alongX, float fixedCoord, float from, float to)
        {
            // Math.Round rounds half to even, and the count is at least 1; markers sit at the
            // centres of equal steps. Example: length 5 gives 2 markers, step 2.5, at from+1.25
            // and from+3.75; length 0.6 gives one marker at the midpoint.
            int count = System.Math.Max(1, (int)System.Math.Round((to - from) / MarkerSpacing));
            float step = (to - from) / count;
            for (int i = 0; i < count; i++)
            {
                float c = from + (i + 0.5f) * step;
                list.Add(alongX
                    ? new PitMarker { X = c, Z = fixedCoord, AlongX = true }
                    : new PitMarker { X = fixedCoord, Z = c, AlongX = false });
            }
        }

        // --- совмещённый пол комнаты: полоски пола + стены, дно и пандус каждой выемки (§2.1.1) ---
        internal static void AddCutFloor(MeshRoomData r, FloorBox b,
            List<FloorCutDef> cuts, TrapTuning tuning, float tm)
        {
            var room = new PitRect(b.CenterX - b.SizeX / 2, b.CenterZ - b.SizeZ / 2,
                b.CenterX + b.SizeX / 2, b.CenterZ + b.SizeZ / 2);
            float cx = b.CenterX, cz = b.CenterZ;
            var up = new P3(0, 1, 0);
            foreach (var p in FloorPieces(room, cuts))
            {
                // Each visible side extends 0.5 past the piece unless the 0.5-wide strip beyond it
                // overlaps a cut, so the floor overlaps room edges and seams but not pit openings.
                // The collider keeps the exact piece, 1 unit thick with its top at y=0.
                float ipx0 = p.X0 - (TouchesCut(cuts, p.X0 - 0.5f, p.Z0, p.X0, p.Z1) ? 0f : 0.5f);
                float ipx1 = p.X1 + (TouchesCut(cuts, p.X1, p.Z0, p.X1 + 0.5f, p.Z1) ? 0f : 0.5f);
                float ipz0 = p.Z0 - (TouchesCut(cuts, p.X0, p.Z0 - 0.5f, p.X1, p.Z0) ? 0f : 0.5f);
                float ipz1 = p.Z1 + (TouchesCut(cuts, p.X0, p.Z1, p.X1, p.Z1 + 0.5f) ? 0f : 0.5f);
                r.Buf.AddQuad(0, V(ipx0, 0, ipz0, cx, cz), V(ipx1, 0, ipz0, cx, cz),
                    V(ipx1, 0, ipz1, cx, cz), V(ipx0, 0, ipz1, cx, cz), up,
                    Uv(ipx0, ipz0, ipx1, ipz1, tm));
                r.Colliders.Add(new BoxSpec { Cx = (p.X0 + p.X1) / 2 - cx, Cy = -0.5f,
                    Cz = (p.Z0 + p.Z1) / 2 - cz, Sx = p.X1 - p.X0, Sy = 1f, Sz = p.Z1 - p.Z0 });
            }

            // Floor takes the first collider in the list, which is the first floor piece if the
            // list was empty on entry; it stays unchanged when the list is empty.
            r.Floor = r.Colliders.Count > 0 ? r.Colliders[0] : r.Floor;

            foreach (var c in cuts)
            {
                var solids = Build(c, room, tuning);
                float depth = solids.Depth;
                float thick = 1f;

                foreach (var w in solids.Walls)
                {
                    // The wall quad sits on the inner plane facing into the pit, while its 1-unit
                    // collider extends outward from that plane.
                    float inner = w.Plane, outer = w.Plane + w.Out * thick;
                    var n = w.AlongX ? new P3(0, 0, -w.Out) : new P3(-w.Out, 0, 0);
                    r.Buf.AddQuad(1, VW(w.From, -depth, inner, cx, cz, w), VW(w.To, -depth, inner, cx, cz, w),
                        VW(w.To, 0, inner, cx, cz, w), VW(w.From, 0, inner, cx, cz, w), n,
                        Uv(w.From, -depth, w.To, 0f, tm));
                    float mid = (w.From + w.To) / 2, mp = (inner + outer) / 2;
                    r.Colliders.Add(w.AlongX
                        ? new BoxSpec { Cx = mid - cx, Cy = -depth / 2, Cz = mp - cz,
                            Sx = w.To - w.From, Sy = depth, Sz = thick }
                        : new BoxSpec { Cx = mp - cx, Cy = -depth / 2, Cz = mid - cz,
                            Sx = thick, Sy = depth, Sz = w.To - w.From });
                }

                var rect = solids.Inner;
                r.Buf.AddQuad(0, V(rect.X0, -depth, rect.Z0, cx, cz), V(rect.X1, -depth, rect.Z0, cx, cz),
                    V(rect.X1, -depth, rect.Z1, cx, cz), V(rect.X0, -depth, rect.Z1, cx, cz), up,
                    Uv(rect.X0, rect.Z0, rect.X1, rect.Z1, tm));
                r.Colliders.Add(new BoxSpec { Cx = (rect.X0 + rect.X1) / 2 - cx, Cy = -depth - 0.5f,
                    Cz = (rect.Z0 + rect.Z1) / 2 - cz, Sx = rect.X1 - rect.X0, Sy = 1f,
                    Sz = rect.Z1 - rect.Z0 });

                AddRamp(r, solids.Ramp, cx, cz, tm);
            }
        }

        /// <summary>
        /// Overlap must exceed Eps on both axes; a cut that only touches the rectangle along an
        /// edge does not count.
        /// </summary>
        private static bool TouchesCut(List<FloorCutDef> cuts, float x0, float z0, float x1, float z1)
        {
            foreach (var c in cuts)
                if (c.X0 < x1 - Eps && c.X1 > x0 + Eps && c.Z0 < z1 - Eps && c.Z1 > z0 + Eps)
                    return true;
            return false;
        }

        // §2.7: пандус = наклонная поверхность + треугольная боковая грань + коллайдер‑бокс.
        private static void AddRamp(MeshRoomData r, PitRamp ramp, float cx, float cz, float tm)
        {
            var spec = RampBox(ramp);
            spec.Cx -= cx;
            spec.Cz -= cz;
            r.Ramps.Add(spec);
            var rect = ramp.Rect;
            float depth = ramp.Depth;
            bool ns = ramp.Rise == 0 || ramp.Rise == 2;
            // The y=0 end is the uphill end as in RampBox: the Z1/X1 end for Rise 0 and 3, the
            // Z0/X0 end otherwise. The other end sits at -depth.
            bool originEnd = ramp.Rise == 0 || ramp.Rise == 3;
            float hiPlane = ns ? (originEnd ? rect.Z1 : rect.Z0) : (originEnd ? rect.X1 : rect.X0);
            float loPlane = ns ? (originEnd ? rect.Z0 : rect.Z1) : (originEnd ? rect.X0 : rect.X1);
            float w0 = ns ? rect.X0 : rect.Z0, w1 = ns ? rect.X1 : rect.Z1;
            float tx = ramp.Rise == 3 ? 1 : ramp.Rise == 1 ? -1 : 0f;
            float tz = ramp.Rise == 0 ? 1 : ramp.Rise == 2 ? -1 : 0f;
            float len = Mathf.Sqrt((hiPlane - loPlane) * (hiPlane - loPlane) + depth * depth);
            float fy = depth / len, fx = System.Math.Abs(hiPlane - loPlane) / len;
            var n = new P3(-tx * fy, fx, -tz * fy);
            r.Buf.AddQuad(0, Vr(hiPlane, 0, w0, cx, cz, ns), Vr(hiPlane, 0, w1, cx, cz, ns),
                Vr(loPlane, -depth, w1, cx, cz, ns), Vr(loPlane, -depth, w0, cx, cz, ns), n,
                new[] { hiPlane / tm, w0 / tm, hiPlane / tm, w1 / tm, loPlane / tm, w1 / tm, loPlane / tm, w0 / tm });

            // боковая грань пандуса со стороны выемки — треугольник (последняя вершина повторена)
            float cap = ramp.Edge == 3 ? 1 : ramp.Edge == 1 ? -1 : 0f;
            // The cap is the triangle under the slope, drawn as a quad with its last vertex
            // repeated. It lies on w0 when the Edge sign along the width axis is positive and on
            // w1 otherwise, and its normal is opposite to the Edge direction.
            float capz = ramp.Edge == 0 ? 1 : ramp.Edge == 2 ? -1 : 0f;
            float capPlane = ns ? (cap > 0 ? w0 : w1) : (capz > 0 ? w0 : w1);
            r.Buf.AddQuad(1, Vr(hiPlane, 0, capPlane, cx, cz, ns), Vr(hiPlane, -depth, capPlane, cx, cz, ns),
                Vr(loPlane, -depth, capPlane, cx, cz, ns), Vr(loPlane, -depth, capPlane, cx, cz, ns),
                new P3(-cap, 0, -capz), new[] { hiPlane / tm, 0f, hiPlane / tm, -depth / tm, loPlane / tm, -depth / tm, loPlane / tm, -depth / tm });
        }

        /// <summary>
        /// V makes vertices relative to the box centre, Uv divides by tm to get texture
        /// coordinates, and VW and Vr put along-wall or along-run values on the right axis.
        /// </summary>
        private static P3 V(float x, float y, float z, float cx, float cz) => new P3(x - cx, y, z - cz);
        private static float[] Uv(float a0, float b0, float a1, float b1, float tm)
            => new[] { a0 / tm, b0 / tm, a1 / tm, b0 / tm, a1 / tm, b1 / tm, a0 / tm, b1 / tm };
        private static P3 VW(float a, float yv, float p, float cx, float cz, PitWall w)
            => w.AlongX ? V(a, yv, p, cx, cz) : V(p, yv, a, cx, cz);
        private static P3 Vr(float a, float yv, float wv, float cx, float cz, bool ns)
            => ns ? new P3(wv - cx, yv, a - cz) : new P3(a - cx, yv, wv - cz);
    }
}
