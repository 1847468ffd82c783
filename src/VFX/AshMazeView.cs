/*
 * Handles the maze messages for a boss phase and supplies helpers that build the maze geometry.
 * OnRpc clears the maze when op is 0; for any other op it gets a driver centred on the arena, or
 * on the owner, at height f and passes it the payload. SolidCell and Wall both reduce to Box,
 * which writes a top, a bottom and four side quads through Face into shared vertex, colour and
 * index lists. AddColliders turns finished meshes into static colliders. The other helpers pick or
 * describe materials, summarise the call stack and schedule a delayed check of the fan maze
 * against the local player.
 */
using System.Collections.Generic;
using BepInEx;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;

namespace Rift.VFX
{
    internal static class AshMazeView
    {
        internal static void OnRpc(Rift.Boss.BossPhaseController owner, int op, float f, string payload)
        {
            if (owner == null) return;
            if (op == 0)
            {
                MistAscentVFX.DriverFor(owner)?.ClearMaze();
            }
            else
            {
                // Whether a driver existed is recorded before GetDriver runs, so the height
                // correction below applies only to a driver that was already there.
                bool exists = MistAscentVFX.DriverFor(owner) != null;
                var arena = Rift.Boss.Skills.MountainSkillCommon.FindArena(owner.transform.position);
                Vector3 pos = arena != null ? arena.transform.position : owner.transform.position;
                var drv = MistAscentVFX.GetDriver(owner, new Vector3(pos.x, f, pos.z));
                // The tolerance is 0.05: a centre at y 10.00 with f 10.03 is left alone, but with
                // f 10.10 the centre is moved to 10.10.
                if (exists && Mathf.Abs(drv.Center.y - f) >= 0.05f)
                {
                    Plugin.Log.LogWarning($"[Rift] 미로 뷰: 기준 y 보정 {drv.Center.y:0.##} -> {f:0.##}");
                    drv.Center = new Vector3(drv.Center.x, f, drv.Center.z);
                }
                drv.SetMaze(payload, true);
            }
        }


        /// <summary>
        /// Converts a radius and an angle in radians to a point on the XZ plane at y 0; for example
        /// r 2 and a π/2 give (0, 0, 2).
        /// </summary>
        internal static Vector3 P(float r, float a) => new Vector3(r * Mathf.Cos(a), 0f, r * Mathf.Sin(a));

        private static readonly Color WallColor = new Color(0.16f, 0.14f, 0.14f, 1f);
        private static readonly Color TopColor  = new Color(0.26f, 0.22f, 0.20f, 1f);

        private static Vector3 Y(Vector3 p, float y)
        {
            p.y = y;
            return p;
        }

        /// <summary>
        /// Splits the angular span a0..a1 into two equal parts and makes a straight-edged box for
        /// each, from rin to rout; a0 0 and a1 0.6 give boxes over 0–0.3 and 0.3–0.6. The base sits
        /// at y 0, which comes from P, and the top sits at top.
        /// </summary>
        internal static void SolidCell(List<Vector3> v, List<Color> c, List<int> t,
            float rin, float rout, float a0, float a1, float top)
        {
            for (int k = 0; k < 2; k++)
            {
                float t0 = Mathf.Lerp(a0, a1, (float)k / 2);
                float t1 = Mathf.Lerp(a0, a1, (float)(k + 1) / 2);
                Box(v, c, t, new[] { P(rin, t0), P(rin, t1), P(rout, t1), P(rout, t0) }, top);
            }
        }


        /// <summary>
        /// Builds a box 2×half wide around the segment from→to and stretches it by half past each
        /// end, so walls that meet at a shared point overlap instead of leaving a notch.
        /// </summary>
        internal static void Wall(List<Vector3> v, List<Color> c, List<int> t,
            Vector3 from, Vector3 to, float half, float floor, float top)
        {
            Vector3 dir = (to - from).normalized;
            // A zero-length segment normalises to zero, so the box ends up with no width or
            // length.
            Vector3 n = new Vector3(-dir.z, 0f, dir.x) * half;
            Vector3 along = dir * half;
            from -= along;
            to += along;
            Box(v, c, t, new[] { Y(from - n, floor), Y(to - n, floor), Y(to + n, floor), Y(from + n, floor) }, top);
        }


        /// <summary>
        /// b holds the four base corners in order around the outline, and up holds copies of them
        /// raised to top; together they give six quads.
        /// </summary>
        private static void Box(List<Vector3> v, List<Color> c, List<int> t, Vector3[] b, float top)
        {
            var up = new Vector3[4];
            for (int k = 0; k < 4; k++) up[k] = Y(b[k], top);
            // The reference point is the midpoint of the diagonal b0–b2 at half height, and Face
            // uses it to turn every quad outward.
            Vector3 inside = (b[0] + b[2]) * 0.5f;
            inside.y = (b[0].y + top) * 0.5f;
            Face(v, c, t, up[0], up[1], up[2], up[3], inside, TopColor);
            Face(v, c, t, b[0], b[1], b[2], b[3], inside, WallColor);
            for (int k = 0; k < 4; k++)
                Face(v, c, t, b[k], b[(k + 1) % 4], up[(k + 1) % 4], up[k], inside, WallColor);
        }

        private static void Face(List<Vector3> v, List<Color> c, List<int> t,
            Vector3 a, Vector3 b, Vector3 d, Vector3 e, Vector3 inside, Color color)
        {
            // When the quad's cross-product normal points back toward the inside point, the
            // vertices are stored as a, e, d, b instead. This reverses the winding, so each face
            // is oriented away from the box centre.
            bool flip = Vector3.Dot(Vector3.Cross(b - a, d - a), (a + b + d + e) * 0.25f - inside) < 0f;
            int i = v.Count;
            if (!flip) { v.Add(a); v.Add(b); v.Add(d); v.Add(e); }
            else       { v.Add(a); v.Add(e); v.Add(d); v.Add(b); }
            for (int k = 0; k < 4; k++) c.Add(color);
            // Makes two triangles that share the 0–2 diagonal, with indices offset by the vertex
            // count read before the adds.
            t.AddRange(new[] { i, i + 1, i + 2, i, i + 2, i + 3 });
        }

        /// <summary>
        /// Creates one child per mesh, named with its index and placed on the static_solid layer,
        /// with the mesh as its collider.
        /// </summary>
        internal static void AddColliders(Transform parent, Mesh[] meshes)
        {
            int layer = LayerMask.NameToLayer("static_solid");
            for (int n = 0; n < meshes.Length; n++)
            {
                var piece = new GameObject("MazeCollider" + n);
                piece.transform.SetParent(parent, false);
                piece.layer = layer;
                piece.AddComponent<MeshCollider>().sharedMesh = meshes[n];
            }
        }

        internal static string MatInfo(Material m)
            => m == null ? "null"
                : $"{m.name}/{(m.shader != null ? m.shader.name : "셰이더null")}/q{m.renderQueue}";

        /// <summary>
        /// A null input returns null without the fallback. A bundle material is kept only if its
        /// shader exists, is supported and has a render queue of 2450 or less; any other material
        /// is logged and replaced.
        /// </summary>
        internal static Material UsableOrVertex(Material m, string what)
        {
            if (m == null) return null;
            bool ok = m.shader != null && m.shader.isSupported && m.renderQueue <= 2450;
            if (ok) return m;
            Plugin.Log.LogWarning($"[Rift] 미로 뷰: {what} 번들 재질 비정상 {MatInfo(m)} -> 코드 재질 폴백");
            return MistAscentMesh.VertexMaterial();
        }


        internal static string Caller()
        {
            string[] frames = StackTraceUtility.ExtractStackTrace().Split('\n');
            // With 10 frames it skips 2 and joins frames 2–7; with 3 frames it joins only frame 2.
            int from = Mathf.Min(2, frames.Length);
            return string.Join(" < ", frames, from, Mathf.Min(6, frames.Length - from)).Replace("\r", "");
        }

        /// <summary>
        /// Takes the shared material of the first renderer found, inactive children included, or
        /// null when the prefab or renderer is missing.
        /// </summary>
        internal static Material BundleMaterial(string prefabName)
        {
            var g = AshBundle.Get(prefabName);
            var renderer = g != null ? g.GetComponentInChildren<Renderer>(true) : null;
            return renderer != null ? renderer.sharedMaterial : null;
        }

        /// <summary>
        /// Waits delay seconds, then runs the check only if the driver has a fan, a local player
        /// exists and that player is inside the arena.
        /// </summary>
        internal static System.Collections.IEnumerator SelfCheck(AscentDriver d, float delay)
        {
            yield return new WaitForSeconds(delay);
            var p = Player.m_localPlayer;
            if (d != null && d.Fan != null && p != null && MistVFX.LocalInArena(d.Center))
                AshFanMazeMesh.CheckNow(d, p);
        }
    }
}
