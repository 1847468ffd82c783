/*
 * Builds and animates a lava-field effect around a boss. Field decodes a layout, creates a root
 * object and starts FieldRoutine on the host, which drives everything frame by frame. The routine
 * builds a lava fill mesh and a crack mesh along the borders between lava and non-lava cells,
 * raises cone volcanoes during the warning time, then lights the cracks and throws embers until
 * the time runs out or the field is ended early. After that it fades the cracks and sinks the
 * volcanoes. Only the most recently started field is reachable through _current for SetPhase, and
 * per-field meshes die with the root through MeshCleanup.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Rift.Audio;
using Rift.Boss;
using Rift.Boss.Skills;
using Rift.Config;
using Rift.Util;
using UnityEngine;

namespace Rift.VFX
{
    internal static class PlainsFieldVFX
    {
        /// <summary>
        /// State of the last field started. The routine clears it only while it still points to its
        /// own state, so an older field finishing does not detach a newer one.
        /// </summary>
        private static FieldState _current;
        /// <summary>
        /// Half-width of each crack strip, making every strip 0.3 units wide.
        /// </summary>
        private const float CrackHalfWidth = 0.15f;
        private static Material _lavaSurfaceMat;
        private static bool _lavaSurfaceTried;

        private sealed class FieldState
        {
            internal bool Active, Ending;
        }

        internal static GameObject BundlePrefab(string prefabName) => PlainsBundle.Get(prefabName);

        internal static Material LavaSurfaceMaterial()
        {
            // The cache is returned only when it is also non-null, so a failed lookup is tried
            // again on the next call.
            if (_lavaSurfaceTried && _lavaSurfaceMat != null) return _lavaSurfaceMat;
            _lavaSurfaceTried = true;
            var surface = BundlePrefab("Plains_LavaSurface");
            // Takes the shared material of the MeshRenderer on the prefab's "Surface" child;
            // returns null if the prefab, child or renderer is missing.
            var quad = surface != null ? surface.transform.Find("Surface") : null;
            var renderer = quad != null ? quad.GetComponent<MeshRenderer>() : null;
            _lavaSurfaceMat = renderer != null ? renderer.sharedMaterial : null;
            return _lavaSurfaceMat;
        }

        internal static void SetPhase(int type)
        {
            // Does nothing when no field is running. Code 41 sets only Active; code 42 also sets
            // Ending, which cuts the main loop short and starts the fade.
            if (_current == null) return;
            if (type == 41) _current.Active = true;
            else if (type == 42) { _current.Active = true; _current.Ending = true; }
        }

        internal static GameObject Field(BossPhaseController host, Vector3 center, string layoutText)
        {
            // Returns null when there is no host or the layout text does not decode.
            if (host == null) return null;
            var layout = VolcanoFieldLayout.Decode(layoutText, center);
            if (layout == null) return null;
            var p = host.PhaseParams("volcano_field");
            float fade = (float)RiftJson.GetNum(p, "fadeSeconds", 1.5);
            var root = new GameObject("Rift_LavaField");
            root.transform.position = center;
            var cleanup = root.AddComponent<MeshCleanup>();
            var state = new FieldState();
            // Replaces any earlier field's state as the one SetPhase controls.
            _current = state;
            host.StartCoroutine(FieldRoutine(host, root, cleanup, layout, state, p, fade));
            // Backstop timer, 4 s past the routine's normal end (loop limit
            // MaxEruptDelay+Active+1, then fade). For example, delay 2, active 8 and fade 1.5 give
            // 16.5 s.
            UnityEngine.Object.Destroy(root, layout.MaxEruptDelay() + layout.Active + fade + 5f);
            return root;
        }

        private static IEnumerator FieldRoutine(BossPhaseController host, GameObject root,
            MeshCleanup cleanup, VolcanoFieldLayout l, FieldState state,
            Dictionary<string, object> p, float fade)
        {
            // Cone height and radius come from the phase params, defaulting to 2.5 and 2.
            float height = (float)RiftJson.GetNum(p, "volcanoHeight", 2.5), radius = (float)RiftJson.GetNum(p, "volcanoRadius", 2);
            float start = Time.time;
            var lava = new PlainsLavaVFX(l);
            // dist gets each crack vertex's horizontal distance from the field center, which
            // PaintCracks uses to reveal cracks outward.
            var cracks = BuildCracks(l, out var dist);
            cleanup.Meshes.Add(lava.Mesh);
            cleanup.Meshes.Add(cracks);
            AddMeshObject(root.transform, "fill", lava.Mesh, lava.Material);
            AddMeshObject(root.transform, "cracks", cracks, PlainsVFX.LineMat());
            // One color buffer is reused on every paint, sized to the crack mesh's vertex count.
            var colors = new Color32[cracks.vertexCount];
            // Outer radius of the ring grid.
            float edge = l.Rings * l.RingWidth;
            var volcanoes = new List<Transform>();
            var tops = new List<Vector3>();
            foreach (Vector2Int c in l.Volcanoes)
            {
                Vector3 local = l.CellCenter(c.x, c.y) - l.Center;
                // Each volcano starts buried a full height below the ground.
                var v = new GameObject("volcano"); v.transform.SetParent(root.transform, false); v.transform.localPosition = local + Vector3.down * height;
                var cone = new GameObject("cone"); cone.transform.SetParent(v.transform, false); cone.transform.localScale = new Vector3(radius, height, radius);
                cone.AddComponent<MeshFilter>().sharedMesh = ConeMesh(); cone.AddComponent<MeshRenderer>().sharedMaterial = StoneMat();
                // The crater disc sits at 97% of the cone height with 30% of its radius.
                var crater = new GameObject("crater"); crater.transform.SetParent(v.transform, false); crater.transform.localPosition = new Vector3(0, height * 0.97f, 0); crater.transform.localScale = new Vector3(radius * 0.3f, 1, radius * 0.3f);
                crater.AddComponent<MeshFilter>().sharedMesh = PlainsVFX.DiscMesh(); crater.AddComponent<MeshRenderer>().sharedMaterial = PlainsVFX.FlameMat();
                // Tops are kept in world space for burst sounds and ember spawns.
                volcanoes.Add(v.transform); tops.Add(l.CellCenter(c.x, c.y) + Vector3.up * height);
            }
            // The banner shows only for a local player within 120 units of the center.
            if (Player.m_localPlayer != null && PlainsVFX.NearLocal(l.Center, 120))
                RiftCenterBanner.Show(RiftPlainsTexts.Get("rift_volcano_warn"), 5, false);
            ProceduralAudio.PlayLayeredWarningSfx(l.Center);
            ProceduralAudio.PlayGroundChargeSfx(l.Center, l.Warn);
            var embers = new List<Ember>();
            float nextEmber = 0; bool didBurst = false;
            while (root != null && !state.Ending && Time.time - start < l.MaxEruptDelay() + l.Active + 1)
            {
                float elapsed = Time.time - start;
                if (elapsed < l.Warn)
                {
                    // Max(0.1) keeps a zero warning time from dividing by zero.
                    float t = Mathf.Clamp01(elapsed / Mathf.Max(0.1f, l.Warn));
                    // The reveal front runs from 0 to edge+3, so even the outermost vertices reach
                    // full alpha over PaintCracks' 3-unit ramp.
                    PaintCracks(cracks, colors, dist, t * (edge + 3), new Color(1, 0.35f, 0.06f), 0.9f);
                    float lift = Mathf.SmoothStep(0, 1, t);
                    // lift-1 moves each volcano from -height up to ground level.
                    for (int i = 0; i < volcanoes.Count; i++) SetVolcanoY(volcanoes[i], l, l.Volcanoes[i], (lift - 1) * height);
                }
                else if (!didBurst)
                {
                    // Runs once, on the first frame past the warning: it snaps the volcanoes up,
                    // sets reveal edge+10 so every crack is fully lit, and plays one burst per
                    // top.
                    didBurst = true;
                    for (int i = 0; i < volcanoes.Count; i++) SetVolcanoY(volcanoes[i], l, l.Volcanoes[i], 0);
                    PaintCracks(cracks, colors, dist, edge + 10, new Color(1, .65f, .15f), .95f);
                    foreach (var top in tops) ProceduralAudio.PlayGroundBurstSfx(top);
                }
                lava.Paint(elapsed, false, 0); lava.UpdateBursts(elapsed, root.transform);
                // Every 1.5 s after the burst, three embers are spawned per volcano top.
                if (didBurst && tops.Count > 0 && elapsed >= nextEmber)
                {
                    nextEmber = elapsed + 1.5f;
                    foreach (var top in tops) for (int i = 0; i < 3; i++) embers.Add(NewEmber(root.transform, top));
                }
                UpdateEmbers(embers);
                yield return null;
            }
            // Leftover embers are removed before the fade.
            foreach (var em in embers) if (em.Tr != null) UnityEngine.Object.Destroy(em.Tr.gameObject);
            // If the root was already destroyed, the routine stops here without fading and leaves
            // _current as it is.
            if (root == null) yield break;
            float cooldown = Time.time;
            while (root != null && Time.time - cooldown < fade)
            {
                float t = Mathf.Clamp01((Time.time - cooldown) / Mathf.Max(.1f, fade));
                lava.Paint(Time.time - start, true, t);
                // Crack alpha falls from 0.8 to 0, while the reveal stays past the edge.
                PaintCracks(cracks, colors, dist, edge + 10, new Color(.3f, .12f, .08f), .8f * (1 - t));
                for (int i = 0; i < volcanoes.Count; i++) SetVolcanoY(volcanoes[i], l, l.Volcanoes[i], -Mathf.SmoothStep(0, 1, t) * height);
                yield return null;
            }
            if (ReferenceEquals(state, _current)) _current = null;
            if (root != null) UnityEngine.Object.Destroy(root);
        }

        /// <summary>
        /// Keeps the volcano over its cell's horizontal position and sets only its height.
        /// </summary>
        private static void SetVolcanoY(Transform v, VolcanoFieldLayout l, Vector2Int cell, float offset)
        {
            Vector3 local = l.CellCenter(cell.x, cell.y) - l.Center;
            v.localPosition = new Vector3(local.x, offset, local.z);
        }

        private static void AddMeshObject(Transform parent, string name, Mesh mesh, Material material)
        {
            var o = new GameObject(name);
            o.transform.SetParent(parent, false);
            o.AddComponent<MeshFilter>().sharedMesh = mesh;
            o.AddComponent<MeshRenderer>().sharedMaterial = material;
        }

        /// <summary>
        /// Alpha ramps over the 3 units behind the reveal front. With reveal 6.5, a vertex at
        /// distance 5 gets half alpha, and one at 6.5 or beyond gets 0.
        /// </summary>
        private static void PaintCracks(Mesh mesh, Color32[] colors, float[] dist, float reveal,
            Color c, float alpha)
        {
            for (int i = 0; i < colors.Length; i++)
                colors[i] = new Color(c.r, c.g, c.b, alpha * Mathf.Clamp01((reveal - dist[i]) / 3));
            mesh.colors32 = colors;
        }

        private static Mesh BuildCracks(VolcanoFieldLayout l, out float[] vertexDist)
        {
            // Seeded from the layout's mask hash, so the same layout always gets the same wobble.
            var rng = new System.Random(l.MaskHash());
            var verts = new List<Vector3>();
            var tris = new List<int>();
            var dists = new List<float>();
            float sector = l.SectorDeg;
            // Samples the curve about every 0.6 units (length 3 gives 5 segments and 6 points).
            // Only interior points are shifted sideways by up to ±0.25, so the ends stay put and
            // neighbouring pieces meet.
            void Wobbly(Func<float, Vector3> at, float length)
            {
                int segs = Mathf.Max(1, Mathf.CeilToInt(length / 0.6f));
                var p = new Vector3[segs + 1];
                for (int i = 0; i <= segs; i++) p[i] = at((float)i / segs);
                for (int i = 1; i < segs; i++)
                {
                    Vector3 d = p[i + 1] - p[i - 1], side = new Vector3(-d.z, 0, d.x).normalized;
                    p[i] += side * (float)((rng.NextDouble() - .5) * .5);
                }
                // Each point adds a left and a right vertex lifted 0.09 above the plane, and each
                // segment adds two triangles joining consecutive pairs.
                int start = verts.Count;
                for (int i = 0; i <= segs; i++)
                {
                    Vector3 d = p[Mathf.Min(segs, i + 1)] - p[Mathf.Max(0, i - 1)];
                    Vector3 n = new Vector3(-d.z, 0, d.x).normalized * CrackHalfWidth;
                    verts.Add(p[i] - n + Vector3.up * .09f); verts.Add(p[i] + n + Vector3.up * .09f);
                    float di = new Vector2(p[i].x, p[i].z).magnitude; dists.Add(di); dists.Add(di);
                }
                for (int i = 0; i < segs; i++) { int j = start + i * 2; tris.Add(j); tris.Add(j + 1); tris.Add(j + 2); tris.Add(j + 2); tris.Add(j + 1); tris.Add(j + 3); }
            }
            // Rings outside 0..Rings-1 count as not lava. Sectors wrap, so -1 maps to Sectors-1.
            bool lava(int r, int s) => r >= 0 && r < l.Rings && l.IsLavaCell(r, ((s % l.Sectors) + l.Sectors) % l.Sectors);
            // Draws arcs between ring ri-1 and ri where their lava status differs. When ri equals
            // Rings, it compares the last ring with the outside, which draws the outer border.
            for (int ri = 1; ri <= l.Rings; ri++) for (int si = 0; si < l.Sectors; si++)
            {
                if (lava(ri - 1, si) == lava(ri, si)) continue;
                float radius = ri * l.RingWidth, a0 = l.AngleOffset + si * sector, a1 = a0 + sector;
                Wobbly(u => PolarLocal(radius, Mathf.Lerp(a0, a1, u)), radius * sector * Mathf.Deg2Rad);
            }
            // Draws radial lines at each sector's start angle where it differs from the previous
            // sector, wrapping at sector 0.
            for (int ri = 0; ri < l.Rings; ri++) for (int si = 0; si < l.Sectors; si++)
            {
                if (lava(ri, si - 1) == lava(ri, si)) continue;
                float angle = l.AngleOffset + si * sector, r0 = ri * l.RingWidth, r1 = (ri + 1) * l.RingWidth;
                Wobbly(u => PolarLocal(Mathf.Lerp(r0, r1, u), angle), r1 - r0);
            }
            // Marked dynamic because its colors are rewritten every frame.
            var mesh = new Mesh { name = "Rift_LavaCracks" }; mesh.MarkDynamic();
            mesh.SetVertices(verts); mesh.SetTriangles(tris, 0); mesh.RecalculateBounds();
            vertexDist = dists.ToArray(); return mesh;
        }

        private static Vector3 PolarLocal(float radius, float angleDeg)
        {
            // The angle is in degrees, measured from +x toward +z on the ground plane.
            float r = angleDeg * Mathf.Deg2Rad; return new Vector3(Mathf.Cos(r) * radius, 0, Mathf.Sin(r) * radius);
        }

        private class MeshCleanup : MonoBehaviour
        {
            internal readonly List<Mesh> Meshes = new List<Mesh>();
            /// <summary>
            /// Destroys the per-field meshes together with the root; shared cached meshes and
            /// materials are never added here.
            /// </summary>
            private void OnDestroy() { foreach (var m in Meshes) if (m != null) UnityEngine.Object.Destroy(m); }
        }

        private static Mesh _cone; private static Material _stoneMat;
        private static Mesh ConeMesh()
        {
            if (_cone != null) return _cone;
            // Unit cone: eight rim vertices at y=0 and the apex at index 8, y=1, scaled per
            // volcano. It has side triangles only and no base.
            var verts = new Vector3[9]; var tris = new int[24]; verts[8] = new Vector3(0, 1, 0);
            for (int i = 0; i < 8; i++) { float a = (float)i / 8f * Mathf.PI * 2; verts[i] = new Vector3(Mathf.Cos(a), 0, Mathf.Sin(a)); tris[i * 3] = i; tris[i * 3 + 1] = 8; tris[i * 3 + 2] = (i + 1) % 8; }
            _cone = new Mesh { name = "Rift_PlainsCone", vertices = verts, triangles = tris }; _cone.RecalculateNormals(); _cone.RecalculateBounds(); return _cone;
        }

        private static Material StoneMat() => _stoneMat != null ? _stoneMat : (_stoneMat = PlainsVFX.NewMat(new Color(0.22f, .18f, .16f, 1)));
        private struct Ember { internal Transform Tr; internal Vector3 Start, Velocity; internal float Born; }
        private static Ember NewEmber(Transform parent, Vector3 top)
        {
            var o = new GameObject("ember"); o.transform.SetParent(parent, true); o.transform.position = top; o.transform.localScale = Vector3.one * .4f;
            o.AddComponent<MeshFilter>().sharedMesh = PlainsVFX.PrimMesh(PrimitiveType.Sphere); o.AddComponent<MeshRenderer>().sharedMaterial = PlainsVFX.FlameMat();
            // Horizontal speed is 2–4 in a random direction, and upward speed is 8–10.
            Vector2 xz = UnityEngine.Random.insideUnitCircle.normalized * UnityEngine.Random.Range(2f, 4f);
            return new Ember { Tr = o.transform, Start = top, Velocity = new Vector3(xz.x, UnityEngine.Random.Range(8f, 10f), xz.y), Born = Time.time };
        }
        private static void UpdateEmbers(List<Ember> embers)
        {
            // Walks backward so RemoveAt does not skip entries.
            for (int i = embers.Count - 1; i >= 0; i--)
            {
                var e = embers[i]; float t = Time.time - e.Born;
                if (e.Tr == null) { embers.RemoveAt(i); continue; }
                // Embers live 3 s.
                if (t >= 3) { UnityEngine.Object.Destroy(e.Tr.gameObject); embers.RemoveAt(i); continue; }
                // Ballistic path with gravity 9, since 4.5t² is ½·9·t². With upward speed 9, an
                // ember is 4.5 above the top at t=1 and falls back to it at t=2.
                e.Tr.position = e.Start + e.Velocity * t + Vector3.down * (4.5f * t * t);
            }
        }
    }
}
