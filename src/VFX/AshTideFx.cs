/*
 * Draws a fire-tide attack around a centre. Each wave is a ring wall cut into 2-degree cells that
 * expands outward and leaves open gaps at the hole angles from the skill config. Only one tide is
 * shown at a time, through the static _active: Start replaces any previous tide, Wave restarts one
 * wave's front at the current time, and Clear ends the tide at once or after a fade. Build
 * schedules the wave starts and BuildWall creates each wave's meshes once. Update then positions
 * every wave from its elapsed time, and Move rewrites the vertices in place. All meshes are owned
 * by the instance and destroyed with it.
 */
using System;
using System.Collections.Generic;
using Rift.Boss;
using Rift.Boss.Skills;
using UnityEngine;

namespace Rift.VFX
{
    // P3 불의 물결 — 파면마다 톱니 칸으로 갈라진 벽이 퍼져 나가고 구멍 자리만 비워 둡니다.
    internal sealed class AshTideFx : MonoBehaviour
    {
        /// <summary>
        /// Cells times CellDeg covers exactly 360 degrees.
        /// </summary>
        private const int Cells = 180;
        private const float CellDeg = 2f;
        /// <summary>
        /// Angular width of the bright strip on each side of a gap.
        /// </summary>
        private const float EdgeDeg = 1f;
        private const float FadeSeconds = 0.4f;

        private sealed class Wall
        {
            internal GameObject Root;
            internal MeshRenderer Body;   // 세로 면
            internal MeshRenderer Edge;   // 구멍 가장자리의 밝은 띠
            internal Mesh BodyMesh;
            internal Mesh EdgeMesh;
            internal Vector2[] Cell;      // 칸마다 시작·끝 각도(rad)
            internal Vector2[] Rim;       // 구멍을 지키는 둑이 면하는 면의 가장자리
            /// <summary>
            /// Vertex buffers are kept and reused every frame. Each cell or rim strip takes rows*4
            /// consecutive vertices, one quad per row from bottom to top.
            /// </summary>
            internal Vector3[] BodyV;
            internal Vector3[] EdgeV;
            internal Vector2[] BodyUv;
        }

        private static AshTideFx _active;

        private AshFireTideSkill.Cfg _cfg;
        private float[][] _holes;
        private float[] _start;
        private float _life;
        private Wall[] _walls;
        private bool _bundleWall;
        /// <summary>
        /// -1 means no fade has started. Otherwise it holds the time Clear(true) was called.
        /// </summary>
        private float _fadeAt = -1f;
        private readonly MaterialPropertyBlock _block = new MaterialPropertyBlock();
        private readonly List<Mesh> _owned = new List<Mesh>();
        /// <summary>
        /// Four height levels give three rows of quads. Lean and RowAlpha are indexed by the same
        /// level, so all three arrays must keep the same length.
        /// </summary>
        private static readonly float[] HeightRatio = { 0f, 0.35f, 0.75f, 1f };
        private static readonly float[] Lean = { 0f, 0.6f, 1.2f, 0.8f }; // 내림벽의 무너지는 표정
        private static readonly float[] RowAlpha = { 0.95f, 0.75f, 0.45f, 0f }; // 사라지는 윗단
        private static readonly Color Blue = new Color(0.25f, 0.55f, 1.6f, 1f);
        private static readonly Color Bright = new Color(0.7f, 0.9f, 1f, 1f);

        internal static void Start(BossPhaseController owner, int seed, Vector3 center, float warn)
        {
            // The old tide is removed before the arena check, so a Start outside the local arena
            // still clears any earlier tide.
            Clear(false);
            if (owner == null || !MistVFX.LocalInArena(center)) return;
            GameObject go = new GameObject("Rift_AshTide");
            go.transform.position = center;
            _active = go.AddComponent<AshTideFx>();
            _active.Build(owner, seed, warn);
            // Sound and camera shake play only when the local player is within 80 units of the
            // centre.
            if (PlainsVFX.NearLocal(center, 80f))
            {
                Audio.ProceduralAudio.PlayLayeredWarningSfx(center, 1f);
                RaidVfxUtil.Shake(center, 1.6f, 60f);
            }
        }

        // 파면 하나가 출발한 순간.
        internal static void Wave(int k)
        {
            // Out-of-range indices are ignored. Resetting the start to now makes that wave's front
            // begin from zero this frame, in place of its scheduled time.
            if (_active == null || k < 0 || k >= _active._start.Length) return;
            _active._start[k] = Time.time;
            if (PlainsVFX.NearLocal(_active.transform.position, 80f))
            {
                Audio.ProceduralAudio.PlayGroundBurstSfx(_active.transform.position, 1f);
                RaidVfxUtil.Shake(_active.transform.position, 0.6f, 60f);
            }
        }

        internal static void Clear(bool fade)
        {
            if (_active == null) return;
            if (fade)
            {
                // Update scales alpha from 1 to 0 over FadeSeconds, and destruction is delayed by
                // the same time. _active is cleared right away, so a new Start does not touch the
                // fading tide.
                _active._fadeAt = Time.time;
                UnityEngine.Object.Destroy(_active.gameObject, FadeSeconds);
            }
            else UnityEngine.Object.Destroy(_active.gameObject);
            _active = null;
        }

        /// <summary>
        /// Returns null if the prefab, child, renderer or material is missing or its shader is
        /// unsupported. The caller then keeps the default material and vertex-alpha fading.
        /// </summary>
        private static Material BundleMaterial(string prefab, string child)
        {
            GameObject go = AshBundle.Get(prefab);
            Transform t = go != null ? go.transform.Find(child) : null;
            MeshRenderer r = t != null ? t.GetComponent<MeshRenderer>() : null;
            Material m = r != null ? r.sharedMaterial : null;
            return m != null && m.shader != null && m.shader.isSupported ? m : null;
        }

        private void Build(BossPhaseController owner, int seed, float warn)
        {
            _cfg = new AshFireTideSkill.Cfg(owner.PhaseParams("fader_fire_tide"));
            _holes = _cfg.HoleAngles(seed);
            _start = new float[_cfg.Waves];
            for (int k = 0; k < _cfg.Waves; k++)
                _start[k] = Time.time + Mathf.Max(0.5f, warn) + k * _cfg.Interval;
            // 마지막 파도가 지나고 페이드까지 충분한 여유만 남기고 비인다.
            _life = Time.time + warn + _cfg.Waves * _cfg.Interval + _cfg.Reach / _cfg.Speed + 5f;
            Material bundleWall = BundleMaterial("Rift_FxFireTide", "Wall");
            _bundleWall = bundleWall != null;
            _walls = new Wall[_cfg.Waves];
            // Half the hole width in radians, compared against each cell's angular distance from a
            // hole centre.
            float half = _cfg.WidthDeg * 0.5f * Mathf.Deg2Rad;
            for (int k = 0; k < _cfg.Waves; k++) _walls[k] = BuildWall(k, half, bundleWall);
        }

        private Wall BuildWall(int k, float half, Material wallMat)
        {
            List<Vector2> cells = new List<Vector2>();
            float narrow = _cfg.NarrowDeg * 0.5f * Mathf.Deg2Rad;
            // Extra narrower gaps are added only when NarrowDeg is positive.
            float[] narrows = _cfg.NarrowDeg > 0f
                ? AshP3Math.TideNarrowHoles(_holes[k])
                : new float[0];
            for (int j = 0; j < Cells; j++)
            {
                float a0 = j * CellDeg * Mathf.Deg2Rad;
                float a1 = (j + 1) * CellDeg * Mathf.Deg2Rad;
                float mid = (a0 + a1) * 0.5f;
                bool blocked = false;
                // A cell is dropped when its midpoint lies within half of any hole. Example: a
                // hole at 90° with WidthDeg 20 removes cells 40 to 49, whose midpoints are 81° to
                // 99°, while cells 39 and 50 stay.
                foreach (float h in _holes[k])
                    blocked |= Mathf.Abs(AshP2Math.AngleDiff(mid, h)) <= half;
                foreach (float h in narrows)
                    blocked |= Mathf.Abs(AshP2Math.AngleDiff(mid, h)) <= narrow;
                if (!blocked) cells.Add(new Vector2(a0, a1));
            }
            List<Vector2> rim = new List<Vector2>();
            float eps = EdgeDeg * Mathf.Deg2Rad;
            // Each gap gets two strips just outside its edges, EdgeDeg wide on each side.
            foreach (float h in _holes[k])
            {
                rim.Add(new Vector2(h - half - eps, h - half));
                rim.Add(new Vector2(h + half, h + half + eps));
            }
            foreach (float h in narrows)
            {
                rim.Add(new Vector2(h - narrow - eps, h - narrow));
                rim.Add(new Vector2(h + narrow, h + narrow + eps));
            }
            Wall w = new Wall { Root = new GameObject("wave" + k), Cell = cells.ToArray(), Rim = rim.ToArray() };
            w.Root.transform.SetParent(transform, false);
            int rows = HeightRatio.Length - 1;
            w.BodyV = new Vector3[w.Cell.Length * rows * 4];
            w.BodyUv = new Vector2[w.BodyV.Length];
            w.EdgeV = new Vector3[w.Rim.Length * rows * 4];
            Color[] bodyColors = new Color[w.BodyV.Length];
            for (int j = 0; j < bodyColors.Length; j++)
            {
                // The quad index modulo rows gives its row, matching Move's order. Vertices 0 and
                // 1 sit at the row's lower level and 2 and 3 at the upper one. With the bundle
                // material the colours stay white, because Paint fades it through _Alpha.
                int row = (j / 4) % rows;
                int vert = j % 4 < 2 ? row : row + 1;
                bodyColors[j] = _bundleWall ? Color.white : new Color(1f, 1f, 1f, RowAlpha[vert]);
            }
            Color[] edgeColors = new Color[w.EdgeV.Length];
            for (int j = 0; j < edgeColors.Length; j++)
                edgeColors[j] = new Color(1f, 1f, 1f, RowAlpha[(j / 4) % rows + (j % 4 < 2 ? 0 : 1)]);
            w.BodyMesh = DynamicMesh("Rift_AshTideWall", w.BodyV, bodyColors);
            w.EdgeMesh = DynamicMesh("Rift_AshTideEdge", w.EdgeV, edgeColors);
            // 그림자는 끈다.
            w.Body = AshFx.Shape(w.Root.transform, "body", w.BodyMesh, Vector3.zero, Vector3.one);
            w.Edge = AshFx.Shape(w.Root.transform, "edge", w.EdgeMesh, Vector3.zero, Vector3.one);
            // Only the body takes the bundle material. The edges keep the default line material
            // from Shape.
            if (wallMat != null) w.Body.sharedMaterial = wallMat;
            // Walls start hidden, and Update shows each one only while its front is between 0 and
            // Reach.
            w.Root.SetActive(false);
            return w;
        }

        private void Update()
        {
            if (Time.time > _life)
            {
                UnityEngine.Object.Destroy(gameObject);
                return;
            }
            float fade = _fadeAt < 0f ? 1f : Mathf.Clamp01(1f - (Time.time - _fadeAt) / FadeSeconds);
            for (int k = 0; k < _walls.Length; k++)
            {
                // Front is the wall's distance from the centre. It is negative before the wave
                // starts, so those walls stay hidden.
                float front = _cfg.Speed * (Time.time - _start[k]);
                bool alive = front > 0f && front < _cfg.Reach;
                Wall w = _walls[k];
                if (w.Root.activeSelf != alive) w.Root.SetActive(alive);
                if (!alive) continue;
                Move(w, front);
                // Example: Reach 30 and front 28 give near 0.5. The result is then multiplied by
                // the Clear fade factor.
                float near = Mathf.Clamp01((_cfg.Reach - front) / 4f) * fade; // 도달 거리 끝에서 사라짐
                Paint(w.Body, Blue, near, _bundleWall);
                AshFx.Tint(w.Edge, AshFx.WithAlpha(Bright, near));
            }
        }

        /// <summary>
        /// The default material is tinted with colour plus alpha. The bundle material keeps its own
        /// colour and takes only the _Alpha float.
        /// </summary>
        private void Paint(Renderer r, Color c, float alpha, bool bundle)
        {
            if (!bundle)
            {
                AshFx.Tint(r, AshFx.WithAlpha(c, alpha));
                return;
            }
            r.GetPropertyBlock(_block);
            _block.SetFloat("_Alpha", alpha);
            r.SetPropertyBlock(_block);
        }

        /// <summary>
        /// Quad corners run bottom-start, bottom-end, top-end, top-start, matching QuadTriangles'
        /// (0,1,2) and (0,2,3). Each level's radius is front plus its Lean, so the upper rows bulge
        /// outward.
        /// </summary>
        private void Move(Wall w, float front)
        {
            float h = _cfg.Height;
            int rows = HeightRatio.Length - 1;
            int i = 0;
            foreach (Vector2 c in w.Cell)
                for (int r = 0; r < rows; r++)
                    for (int k = 0; k < 4; k++, i++)
                    {
                        float a = k == 1 || k == 2 ? c.y : c.x;
                        int vert = k >= 2 ? r + 1 : r;
                        float rad = front + Lean[vert];
                        w.BodyV[i] = new Vector3(Mathf.Cos(a) * rad, HeightRatio[vert] * h, Mathf.Sin(a) * rad);
                        // U is arc length divided by 4, so the texture repeats every 4 units along
                        // the wall and more often as the ring grows. V follows the height level.
                        w.BodyUv[i] = new Vector2(a * rad / 4f, HeightRatio[vert]);
                    }
            i = 0;
            foreach (Vector2 rp in w.Rim)
                for (int r = 0; r < rows; r++)
                    for (int k = 0; k < 4; k++, i++)
                    {
                        float a = k == 1 || k == 2 ? rp.y : rp.x;
                        int vert = k >= 2 ? r + 1 : r;
                        // The edge strips sit 0.05 units outside the body so the two surfaces do
                        // not coincide.
                        float rad = front + Lean[vert] + 0.05f;
                        w.EdgeV[i] = new Vector3(Mathf.Cos(a) * rad, HeightRatio[vert] * h, Mathf.Sin(a) * rad);
                    }
            w.BodyMesh.vertices = w.BodyV;
            w.BodyMesh.uv = w.BodyUv;
            w.BodyMesh.RecalculateBounds();
            w.EdgeMesh.vertices = w.EdgeV;
            w.EdgeMesh.RecalculateBounds();
        }

        /// <summary>
        /// Needs a vertex count that is a multiple of 4, and emits two triangles per group of four.
        /// </summary>
        private static int[] QuadTriangles(int vertices)
        {
            int[] t = new int[vertices / 4 * 6];
            for (int v = 0, ti = 0; v < vertices; v += 4)
            {
                t[ti++] = v; t[ti++] = v + 1; t[ti++] = v + 2;
                t[ti++] = v; t[ti++] = v + 2; t[ti++] = v + 3;
            }
            return t;
        }

        private Mesh DynamicMesh(string name, Vector3[] v, Color[] colors)
        {
            if (colors == null)
            {
                colors = new Color[v.Length];
                for (int i = 0; i < colors.Length; i++) colors[i] = Color.white;
            }
            // Vertices are assigned before triangles so the indices are valid when set.
            // MarkDynamic suits the per-frame vertex rewrites in Move.
            Mesh m = new Mesh { name = name, vertices = v, colors = colors, triangles = QuadTriangles(v.Length) };
            m.MarkDynamic();
            _owned.Add(m);
            return m;
        }

        private void OnDestroy()
        {
            foreach (Mesh m in _owned)
                if (m != null) UnityEngine.Object.Destroy(m);
            // _active is cleared only if it still points here, so a fading old tide cannot null
            // out a newer one.
            if (_active == this) _active = null;
        }
    }
}
