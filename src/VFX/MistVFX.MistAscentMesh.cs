/*
 * Builds and caches procedural ring-sector meshes: a slab between inner and outer radii, spanning
 * arcDegrees centred on local +X, from a bottom height up to top. Sector assembles it from quads:
 * the top, bottom, outer wall and inner wall for each segment, plus two end caps when the arc is
 * not a full circle. Quad orders each quad's corners so its winding is oriented by a requested
 * direction. Colours are baked per vertex, so VertexMaterial supplies one shared white material to
 * show them. Finished meshes are stored under their rounded parameters and returned again on later
 * calls.
 */
using System.Collections.Generic;
using UnityEngine;
namespace Rift.VFX
{
    internal static class MistAscentMesh
    {
        internal static readonly Color TopColor = new Color(0.50f, 0.58f, 0.64f, 1f);
        internal static readonly Color SideColor = new Color(0.22f, 0.27f, 0.32f, 1f);
        private static readonly Dictionary<string, Mesh> Cache = new Dictionary<string, Mesh>();
        private static Material _vertexMat;

        internal static Material VertexMaterial()
            => _vertexMat != null ? _vertexMat : (_vertexMat = MistVFX.NewMat(Color.white, null));

        internal static Mesh Sector(float inner, float outer, float arcDegrees, float top, float thickness)
        {
            string key = string.Format("{0:0.##}|{1:0.##}|{2:0.##}|{3:0.##}|{4:0.##}",
                inner, outer, arcDegrees, top, thickness);
            // The key rounds each parameter to two decimals, so inputs that differ by less share
            // one mesh. A cached mesh that Unity has destroyed compares equal to null and is
            // rebuilt.
            if (Cache.TryGetValue(key, out Mesh cached) && cached != null) return cached;
            bool full = arcDegrees >= 359.9f;
            // There is one segment per 11.25 degrees, rounded up, with at least two; a 90 degree
            // arc gets 8 segments and a full ring 32.
            int segments = Mathf.Max(2, Mathf.CeilToInt(arcDegrees / 11.25f));
            // Thickness is capped at top+100, so the bottom never goes below -100; top=2 with
            // thickness=5 gives bottom=-3.
            float bottom = top - Mathf.Min(thickness, top + 100f);
            var verts = new List<Vector3>();
            var cols = new List<Color>();
            var tris = new List<int>();
            float s0 = -arcDegrees * 0.5f * Mathf.Deg2Rad;
            float step = arcDegrees * Mathf.Deg2Rad / segments;
            for (int i = 0; i < segments; i++)
            {
                float a0 = s0 + i * step, a1 = s0 + (i + 1) * step;
                float am = (a0 + a1) * 0.5f;
                // This is the outward radial direction at the segment's mid-angle, used as the
                // wanted facing for the outer wall and negated for the inner wall.
                var tan = new Vector3(Mathf.Cos(am), 0f, Mathf.Sin(am));
                Quad(verts, cols, tris, PolarPoint(inner, a0, top), PolarPoint(outer, a0, top),
                    PolarPoint(outer, a1, top), PolarPoint(inner, a1, top), Vector3.up, TopColor);
                Quad(verts, cols, tris, PolarPoint(inner, a0, bottom), PolarPoint(outer, a0, bottom),
                    PolarPoint(outer, a1, bottom), PolarPoint(inner, a1, bottom), Vector3.down, SideColor);
                Quad(verts, cols, tris, PolarPoint(outer, a0, bottom), PolarPoint(outer, a1, bottom),
                    PolarPoint(outer, a1, top), PolarPoint(outer, a0, top), tan, SideColor);
                Quad(verts, cols, tris, PolarPoint(inner, a0, bottom), PolarPoint(inner, a1, bottom),
                    PolarPoint(inner, a1, top), PolarPoint(inner, a0, top), -tan, SideColor);
            }
            // A full ring closes on itself, so end caps are added only for partial arcs.
            if (!full)
            {
                // The caps sit at the arc edges -arc/2 and +arc/2, and na and nb are tangents
                // pointing away from the sector at each edge.
                float ea = s0, eb = -s0;
                var na = new Vector3(Mathf.Sin(ea), 0f, -Mathf.Cos(ea));
                var nb = new Vector3(-Mathf.Sin(eb), 0f, Mathf.Cos(eb));
                Quad(verts, cols, tris, PolarPoint(inner, ea, bottom), PolarPoint(outer, ea, bottom),
                    PolarPoint(outer, ea, top), PolarPoint(inner, ea, top), na, SideColor);
                Quad(verts, cols, tris, PolarPoint(inner, eb, bottom), PolarPoint(outer, eb, bottom),
                    PolarPoint(outer, eb, top), PolarPoint(inner, eb, top), nb, SideColor);
            }
            var mesh = new Mesh { name = "Rift_MistSector" };
            mesh.SetVertices(verts);
            mesh.SetColors(cols);
            mesh.SetTriangles(tris, 0);
            // Every quad owns its own four vertices, so the recalculated normals stay flat per
            // face instead of smoothing across edges.
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            Cache[key] = mesh;
            return mesh;
        }

        private static void Quad(List<Vector3> v, List<Color> c, List<int> t,
            Vector3 a, Vector3 b, Vector3 d, Vector3 e, Vector3 want, Color color)
        {
            // If the normal from corners a, b and d opposes want, b and e are swapped, reversing
            // the winding so each quad is oriented consistently with the requested direction.
            bool flipped = Vector3.Dot(Vector3.Cross(b - a, d - a), want) < 0f;
            int o = v.Count;
            if (!flipped) { v.Add(a); v.Add(b); v.Add(d); v.Add(e); }
            else { v.Add(a); v.Add(e); v.Add(d); v.Add(b); }
            for (int i = 0; i < 4; i++) c.Add(color);
            // These are two triangles sharing the diagonal from the first to the third stored
            // corner.
            t.AddRange(new[] { o, o + 1, o + 2, o, o + 2, o + 3 });
        }

        /// <summary>
        /// The angle is in radians, measured from +X toward +Z, at height y.
        /// </summary>
        internal static Vector3 PolarPoint(float r, float ang, float y)
            => new Vector3(r * Mathf.Cos(ang), y, r * Mathf.Sin(ang));
    }
}
