/*
 * Spike-pit trap over one rectangular floor cut. Create converts the cut to layout-local metres
 * and takes its timeline from DungeonTrapRules. Given a material, it also builds a hidden cluster
 * of five pyramid spikes. Near, Inside and Landed answer geometry queries, while ShouldReport,
 * MarkReported, TakeRetry and Disarm track landing reports with one retry each. Spike starts the
 * base-class timeline at a point on the pit floor, and Update scales the spikes up and down with
 * it until the timeline reaches Idle.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Rift.Dungeon.Traps
{
    internal sealed class DungeonPitTrap : DungeonTrapBase
    {
        /// <summary>
        /// Spike height in metres, half-width of each pyramid base, and the offset of the four
        /// outer spikes from the centre.
        /// </summary>
        private const float SpikeHeight = 1.2f, SpikeHalf = 0.25f, SpikeSpread = 0.7f;
        /// <summary>
        /// Inset keeps the spike cluster away from the cut edges; NearMargin widens Near's box by 2
        /// m on each side.
        /// </summary>
        private const float Inset = 0.5f, NearMargin = 2f;
        /// <summary>
        /// One mesh shared by every pit, built on first use.
        /// </summary>
        private static Mesh _pyramid;

        private FloorCutDef _cut;
        private TrapTuning _tuning;
        private float _x0, _z0, _x1, _z1;
        private Transform _root;
        private PitArm _arm;
        internal int Index { get; private set; }

        internal static DungeonPitTrap Create(Transform parent, int index, FloorCutDef cut, DungeonLayout layout, Material material)
        {
            var go = new GameObject("Pit_" + cut.Id);
            go.transform.SetParent(parent, false);
            var t = go.AddComponent<DungeonPitTrap>();
            t.Index = index; t._cut = cut; t._tuning = layout.TrapTuning;
            t._x0 = cut.X0 - layout.OriginX; t._z0 = cut.Z0 - layout.OriginZ;
            t._x1 = cut.X1 - layout.OriginX; t._z1 = cut.Z1 - layout.OriginZ;
            t.Timeline = DungeonTrapRules.PitTimeline(layout.TrapTuning);
            // Without a material no spikes exist and _root stays null, so Spike and OnEnter do
            // nothing.
            if (material == null) { t.enabled = false; return t; }

            var spikes = new GameObject("Spikes");
            spikes.transform.SetParent(go.transform, false);
            t._root = spikes.transform;
            // A centre spike plus four spikes 0.7 m away along plus and minus x and z.
            var positions = new[] { Vector2.zero, new Vector2(SpikeSpread, 0), new Vector2(-SpikeSpread, 0), new Vector2(0, SpikeSpread), new Vector2(0, -SpikeSpread) };
            foreach (var p in positions)
            {
                var spike = new GameObject("Spike");
                spike.transform.SetParent(spikes.transform, false);
                spike.transform.localPosition = new Vector3(p.x, 0, p.y);
                spike.AddComponent<MeshFilter>().sharedMesh = Pyramid();
                var mr = spike.AddComponent<MeshRenderer>();
                mr.sharedMaterial = material;
                mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            }
            spikes.SetActive(false);
            t.enabled = false;
            return t;
        }

        private static Mesh Pyramid()
        {
            if (_pyramid != null) return _pyramid;
            // The apex is at height 1, so the root's y scale equals spike height in metres. The
            // base is 0.5 m square, and only the four sides are triangulated.
            var verts = new List<Vector3> { new Vector3(0, 1, 0), new Vector3(-SpikeHalf, 0, -SpikeHalf), new Vector3(-SpikeHalf, 0, SpikeHalf), new Vector3(SpikeHalf, 0, SpikeHalf), new Vector3(SpikeHalf, 0, -SpikeHalf) };
            _pyramid = new Mesh { name = "Rift_DN_SpikePyramid" };
            _pyramid.SetVertices(verts);
            _pyramid.SetTriangles(new List<int> { 0, 1, 2, 0, 2, 3, 0, 3, 4, 0, 4, 1 }, 0);
            _pyramid.RecalculateNormals();
            _pyramid.RecalculateBounds();
            return _pyramid;
        }

        /// <summary>
        /// True within 2 m of the cut horizontally, and from 1 m below the pit floor up to 3 m.
        /// </summary>
        internal bool Near(Vector3 p) => p.x >= _x0 - NearMargin && p.x <= _x1 + NearMargin && p.z >= _z0 - NearMargin && p.z <= _z1 + NearMargin &&
            p.y >= -_cut.Depth - 1f && p.y <= 3f;
        internal bool Inside(float x, float z) => x >= _x0 && x <= _x1 && z >= _z0 && z <= _z1;
        internal bool Landed(Vector3 p, bool grounded, bool onRamp) => DungeonTrapRules.PitLanded(p.x, p.y, p.z, _x0, _z0, _x1, _z1, _cut.Depth, 0f, grounded, onRamp);
        /// <summary>
        /// Passes the current landing state into _arm, which is updated in place and decides
        /// whether to report.
        /// </summary>
        internal bool ShouldReport(Vector3 p, bool grounded, bool onRamp) => _arm.Update(Landed(p, grounded, onRamp), grounded, p.y, 0f);

        private float _reportAt = -1f;
        private bool _retried;
        internal void MarkReported(float now) { _reportAt = now; _retried = false; }
        /// <summary>
        /// Drops the pending report, so TakeRetry returns false until the next MarkReported.
        /// </summary>
        internal void MarkDamaged() => _reportAt = -1f;
        internal bool TakeRetry(float now, bool stillLanded)
        {
            // Grants at most one retry per report, and only once the rules judge it due from the
            // time since the report.
            if (_reportAt < 0f || !DungeonTrapRules.PitRetryDue(now - _reportAt, false, stillLanded, _retried)) return false;
            _retried = true; return true;
        }
        /// <summary>
        /// Resets arming to its default and drops any pending report.
        /// </summary>
        internal void Disarm() { _arm = default; _reportAt = -1f; }

        internal void Spike(Vector3 local)
        {
            if (_root == null) return;
            // The point is clamped into the cut by ClampIntoCut with a 0.5 m inset, then set on
            // the pit floor at -Depth.
            float x = DungeonTrapRules.ClampIntoCut(local.x, _x0, _x1, Inset), z = DungeonTrapRules.ClampIntoCut(local.z, _z0, _z1, Inset);
            _root.localPosition = new Vector3(x, (float)(-_cut.Depth), z);
            // The y scale starts near zero rather than at zero, leaving the spikes flat until
            // Update raises them.
            _root.localScale = new Vector3(1, 0.001f, 1);
            Begin(NowMs());
            enabled = true;
        }

        private void Update()
        {
            var phase = Advance(NowMs());
            if (phase.State == TrapState.Idle) { enabled = false; return; }
            // At least 1 ms, so the division below never divides by zero.
            float rise = Mathf.Max(1, _tuning.SpikeRiseMs);
            // In Active the height rises from 0 to 1 over SpikeRiseMs; in any other non-idle state
            // it falls back. For example, with a 200 ms rise, 100 ms into Active gives 0.5, which
            // is 0.6 m tall.
            float height = phase.State == TrapState.Active ? Mathf.Clamp01(phase.ElapsedMs / rise) : 1f - Mathf.Clamp01(phase.ElapsedMs / rise);
            _root.localScale = new Vector3(1, Mathf.Max(0.001f, height * SpikeHeight), 1);
        }

        protected override void OnEnter(TrapState state)
        {
            // The spikes are visible in every state except Idle.
            if (_root != null) _root.gameObject.SetActive(state != TrapState.Idle);
        }
    }
}
