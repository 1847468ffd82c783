/*
 * Builds one mesh for the lava cells of a VolcanoFieldLayout and animates it through vertex
 * heights and colors. The constructor emits a six-slice ring strip per lava cell, records each
 * vertex's owning cell and each cell's eruption delay, and sorts cells by delay. Paint recomputes
 * every vertex from its cell's state at time t. UpdateBursts walks the sorted list with a cursor
 * that only advances, so each cell's delay can trigger bursts at most once.
 */
using System.Collections.Generic;
using Rift.Boss.Skills;
using UnityEngine;

namespace Rift.VFX
{
    // The two-stage lava telegraph: lava cells of the field are shown darkened first, then
    // each cell rises at its eruption delay from a dark tint to a blinking incandescent
    // surface; when ending, the field cools, fades and sinks. Eruption bursts are spawned
    // at the due cells nearest the local player.
    internal sealed class PlainsLavaVFX
    {
        private const float RiseSeconds = 0.7f;
        private const float GroundY = 0.04f;
        private const float SettleY = 0.18f;
        private const float Overshoot = 0.25f;
        private static readonly Color Dark = new Color(0.45f, 0.05f, 0.03f, 1f);
        private static readonly Color Cooled = new Color(0.18f, 0.17f, 0.17f, 1f);
        private const float BurstRange = 60f;
        private const float BurstLifetime = 2f;
        private const int MaxBursts = 24;

        private readonly VolcanoFieldLayout _l;
        private readonly List<int> _order = new List<int>();   // lava cells by ascending delay
        private readonly List<GameObject> _live = new List<GameObject>();
        private readonly List<int> _due = new List<int>();
        private readonly Mesh _mesh;
        private readonly Vector3[] _verts;
        private readonly Color32[] _colors;
        // owning cell of each vertex: per-cell delay lookup without rescanning.
        private readonly int[] _cellOfVertex;
        private readonly float[] _delay;
        private readonly bool _bundleMat;
        /// <summary>
        /// Index into _order of the first cell not yet handled by UpdateBursts; it only ever
        /// increases.
        /// </summary>
        private int _nextBurst;
        /// <summary>
        /// Earliest time the next throttled repaint may run.
        /// </summary>
        private float _nextPaint;

        internal Mesh Mesh => _mesh;
        internal Material Material { get; }

        internal PlainsLavaVFX(VolcanoFieldLayout l)
        {
            _l = l;
            var surface = PlainsFieldVFX.LavaSurfaceMaterial();
            _bundleMat = surface != null;
            Material = surface ?? PlainsVFX.LineMat();
            var verts = new List<Vector3>();
            var tris = new List<int>();
            var cellOf = new List<int>();
            // Indexed by cell id r*Sectors+s, so with 12 sectors, ring 2 sector 5 is cell 29.
            // Non-lava cells keep delay 0 and get no vertices.
            _delay = new float[l.Rings * l.Sectors];
            for (int r = 0; r < l.Rings; r++)
            for (int s = 0; s < l.Sectors; s++)
            {
                if (!l.IsLavaCell(r, s)) continue;
                int cell = r * l.Sectors + s;
                _delay[cell] = l.EruptDelay(r, s);
                _order.Add(cell);
                float rIn = r * l.RingWidth, rOut = (r + 1) * l.RingWidth;
                int vb = verts.Count;
                // Seven spokes, each an inner and outer vertex, split the sector into six slices,
                // stepping i/6 of SectorDeg from AngleOffset.
                for (int i = 0; i <= 6; i++)
                {
                    float a = (l.AngleOffset + (s + i / 6f) * l.SectorDeg) * Mathf.Deg2Rad;
                    verts.Add(new Vector3(Mathf.Cos(a) * rIn, GroundY, Mathf.Sin(a) * rIn));
                    verts.Add(new Vector3(Mathf.Cos(a) * rOut, GroundY, Mathf.Sin(a) * rOut));
                    cellOf.Add(cell); cellOf.Add(cell);
                }
                for (int i = 0; i < 6; i++)
                {
                    // Each slice is two triangles joining the spoke pair at o to the next pair at
                    // o+2.
                    int o = vb + i * 2;
                    tris.Add(o); tris.Add(o + 1); tris.Add(o + 2);
                    tris.Add(o + 2); tris.Add(o + 1); tris.Add(o + 3);
                }
            }
            // Ascending delay order lets Paint read the first and last delays, and lets
            // UpdateBursts advance a cursor.
            _order.Sort((x, y) => _delay[x].CompareTo(_delay[y]));
            _verts = verts.ToArray();
            _cellOfVertex = cellOf.ToArray();
            _colors = new Color32[_verts.Length];
            _mesh = new Mesh { name = "Rift_LavaFill" };
            // Marked dynamic because vertex heights and colors are rewritten as the animation
            // runs.
            _mesh.MarkDynamic();
            _mesh.SetVertices(verts);
            _mesh.SetTriangles(tris, 0);
            _mesh.RecalculateBounds();
        }

        // Lava fill rise animation. Triangles are never resent; outside the growth and
        // ending phases the repaint is throttled to every 0.1s.
        internal void Paint(float t, bool ending, float endK)
        {
            // growing spans from the first delay to RiseSeconds past the last, the period when
            // cells change height; delays of 1 to 4 give t from 1 to 4.7. Outside it, and when not
            // ending, repaints run at most every 0.1s, which still animates the blink and flicker.
            bool growing = !ending && _order.Count > 0 && t >= _delay[_order[0]]
                && t <= LastDelay() + RiseSeconds;
            if (!ending && !growing && t < _nextPaint) return;
            _nextPaint = t + 0.1f;
            for (int i = 0; i < _verts.Length; i++)
            {
                int cell = _cellOfVertex[i];
                CellLook(cell, t, ending, endK, out Color c, out float y);
                _verts[i].y = y;
                _colors[i] = c;
            }
            _mesh.vertices = _verts;
            _mesh.colors32 = _colors;
            // Outside growing and ending, every cell sits at GroundY or SettleY, so the last
            // computed bounds still hold.
            if (growing || ending) _mesh.RecalculateBounds();
        }

        private float LastDelay() => _order.Count > 0 ? _delay[_order[_order.Count - 1]] : 0f;

        private void CellLook(int cell, float t, bool ending, float endK,
            out Color c, out float y)
        {
            // Per-cell incandescent blink baked into the vertex color.
            float blink = 0.5f + 0.5f * Mathf.Sin(t * 3f + cell * 0.63f);
            Color hot = _bundleMat
                ? Color.Lerp(new Color(1f, 0.8f, 0.55f, 1f), new Color(1f, 1f, 0.85f, 1f), blink)
                : Color.Lerp(new Color(1f, 0.3f, 0.03f, 1f), new Color(1f, 0.75f, 0.15f, 1f), blink);
            if (ending)
            {
                // While ending, color reaches Cooled by endK 0.5, while alpha fades to zero and
                // the surface sinks from SettleY to GroundY over endK 0 to 1.
                c = Color.Lerp(hot, Cooled, Mathf.Clamp01(endK * 2f));
                c.a = 1f - Mathf.SmoothStep(0f, 1f, endK);
                y = Mathf.Lerp(SettleY, GroundY, Mathf.SmoothStep(0f, 1f, endK));
                return;
            }
            float local = t - _delay[cell];
            if (local < 0f)
            {
                // Telegraph: darkened and flickering, not yet risen.
                float flick = 0.5f + 0.5f * Mathf.Sin(t * 4f + cell * 0.63f);
                c = Dark;
                c.a = Mathf.Lerp(0.25f, 0.55f, flick);
                y = GroundY;
                return;
            }
            // k runs from 0 to 1 over RiseSeconds, and the sine term adds a bump that is zero at
            // both ends. At k 0.5 the eased height is 0.11, plus 0.25*1*0.5 = 0.125, giving 0.235.
            float k = Mathf.Clamp01(local / RiseSeconds);
            float e = Mathf.SmoothStep(0f, 1f, k);
            c = Color.Lerp(Dark, hot, e);
            c.a = Mathf.Lerp(0.55f, 1f, e);
            y = Mathf.Lerp(GroundY, SettleY, e)
                + Overshoot * Mathf.Sin(k * Mathf.PI) * (1f - k);
        }

        internal void UpdateBursts(float t, Transform parent)
        {
            _due.Clear();
            // Collects every cell whose delay has passed since the last call. These cells are
            // consumed even when the early returns below spawn nothing.
            while (_nextBurst < _order.Count && _delay[_order[_nextBurst]] <= t)
                _due.Add(_order[_nextBurst++]);
            if (_due.Count == 0) return;
            var local = Player.m_localPlayer;
            if (local == null) return;
            var bundle = PlainsFieldVFX.BundlePrefab("Plains_LavaBurst");
            if (bundle == null) return;
            _live.RemoveAll(g => g == null);
            Vector3 lp = local.transform.position;
            // Uses horizontal squared distances only, compared against BurstRange squared.
            var dist = new Dictionary<int, float>();
            foreach (var cell in _due)
            {
                var d = CellPos(cell) - lp;
                dist[cell] = new Vector2(d.x, d.z).sqrMagnitude;
            }
            // Only the nearest due cells within BurstRange get a burst, capped at MaxBursts.
            _due.Sort((a, b) => dist[a].CompareTo(dist[b]));
            foreach (var cell in _due)
            {
                // The list is sorted, so the loop stops at the first cell beyond 60 units or once
                // 24 bursts are alive; every later cell is farther away.
                if (_live.Count >= MaxBursts || dist[cell] > BurstRange * BurstRange) break;
                var g = Object.Instantiate(bundle, CellPos(cell) + Vector3.up * 0.1f,
                    Quaternion.identity, parent);
                Object.Destroy(g, BurstLifetime);
                _live.Add(g);
            }
        }

        /// <summary>
        /// Decodes a cell id back into ring cell / Sectors and sector cell % Sectors.
        /// </summary>
        private Vector3 CellPos(int cell) =>
            _l.CellCenter(cell / _l.Sectors, cell % _l.Sectors);
    }
}
