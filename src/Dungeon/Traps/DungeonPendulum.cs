/*
 * Builds and animates one swinging-blade trap in a room. Create places a pivot at the definition's
 * position, yawed so the swing runs along x or z. It builds a beam across the room, an arm (a
 * bundle prefab or box fallback), an optional curtain and baffle colliders, and leaves the
 * component disabled. The arm angle is derived from the epoch, period and phase, so SetVisible and
 * Update can set it from the clock at any moment. When armed, Update moves the trap set's latest
 * player segment into pendulum space and offers any sweep hit back to the set.
 */
using System;
using UnityEngine;
using Rift.VFX;

namespace Rift.Dungeon.Traps
{
    internal sealed class DungeonPendulum : MonoBehaviour
    {
        internal const float VisibleRange = 60f;
        private PendulumDef _def;
        private TrapTuning _tn;
        private DungeonTrapSet _set;
        private Transform _arm;
        /// <summary>
        /// Starts empty so ClearTrails works when no prefab arm was spawned.
        /// </summary>
        private TrailRenderer[] _trails = new TrailRenderer[0];

        internal int Index { get; private set; }
        internal string RoomId => _def.Room;
        internal Vector3 PivotLocal { get; private set; }

        /// <summary>
        /// Converts parent-local to pendulum-local by removing the pivot offset and then the yaw.
        /// ToSet is the inverse.
        /// </summary>
        internal Vector3 ToPend(Vector3 setLocal) =>
            Quaternion.Inverse(transform.localRotation) * (setLocal - transform.localPosition);
        internal Vector3 ToSet(Vector3 pendLocal) =>
            transform.localPosition + transform.localRotation * pendLocal;
        /// <summary>
        /// The pendulum's local z in parent space, which is the normal of the plane the arm swings
        /// in.
        /// </summary>
        internal Vector3 WAxisSet => transform.localRotation * Vector3.forward;

        private bool _armed;
        private long _epoch;
        private int _layer;
        internal int Layer => _layer;

        /// <summary>
        /// Room extent along the pendulum's local x, measured from the pivot. The beam spans it and
        /// it bounds the hit sweep.
        /// </summary>
        private double _uLo, _uHi;
        internal int EntrySign;

        internal static DungeonPendulum Create(DungeonTrapSet set, Transform parent, int index, PendulumDef def,
            DungeonLayout layout, int[] room, Material[] mats, int layer)
        {
            var tn = layout.TrapTuning;
            var go = new GameObject("Pend_" + def.Id) { layer = layer };
            go.transform.SetParent(parent, false);
            var p = go.AddComponent<DungeonPendulum>();
            p.Index = index; p._def = def; p._tn = tn; p._set = set; p._layer = layer;

            // Bit 0 of SwingDir sets orientation. When set, local x stays along the layout's x;
            // when clear, a -90 degree yaw points local x along +z.
            bool own = (def.SwingDir & 1) == 1;
            float lx = def.XDm / 10f - layout.OriginX, lz = def.ZDm / 10f - layout.OriginZ;
            // The pivot sits PendPivotM up. Its x and z come from decimetres, relative to the
            // layout origin.
            p.PivotLocal = new Vector3(lx, (float)tn.PendPivotM, lz);
            go.transform.localPosition = p.PivotLocal;
            go.transform.localRotation = own ? Quaternion.identity : Quaternion.Euler(0f, -90f, 0f);

            // room holds x0, z0, x1, z1 in metres, and the pair on the swing axis minus the pivot
            // coordinate gives the bounds. For example, room x from 10 to 20 with XDm 140 gives -4
            // and 6.
            float uLo = (own ? room[0] - layout.OriginX : room[1] - layout.OriginZ) - (own ? lx : lz);
            float uHi = (own ? room[2] - layout.OriginX : room[3] - layout.OriginZ) - (own ? lx : lz);
            p._uLo = uLo; p._uHi = uHi;
            // The beam is centred between the bounds at pivot height and uses mats[0]. Box skips
            // it if that material is missing.
            p.Box(go.transform, "Beam", new Vector3((uLo + uHi) / 2, 0, 0), new Vector3(uHi - uLo, 0.4f, 0.4f),
                mats, 0, layer);

            var arm = new GameObject("Arm") { layer = layer };
            arm.transform.SetParent(go.transform, false);
            p._arm = arm.transform;
            var pf = DnTrapBundle.SpawnPendulumArm();
            if (pf != null)
            {
                pf.transform.SetParent(p._arm, false);
                pf.transform.localPosition = Vector3.zero;
                pf.transform.localRotation = Quaternion.identity;
                pf.transform.localScale = Vector3.one;
                // Prefab children are moved to the trap's layer and their shadows turned off,
                // matching the generated parts.
                foreach (var t in pf.GetComponentsInChildren<Transform>(true)) t.gameObject.layer = layer;
                foreach (var r in pf.GetComponentsInChildren<Renderer>(true)) r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                // Trails are kept so they can be cleared whenever the arm is snapped to a new
                // angle.
                p._trails = pf.GetComponentsInChildren<TrailRenderer>(true);
            }
            else
            {
                float s = 0.3f;
                // Fallback arm: a chain running PendArmM down from the pivot and a blade centred
                // at its end, both using mats[1].
                p.Box(p._arm, "Chain", new Vector3(0, -tn.PendArmM / 2f, 0), new Vector3(s, (float)tn.PendArmM, s), mats, 1, layer);
                p.Box(p._arm, "Blade", new Vector3(0, (float)(-tn.PendArmM), 0), new Vector3(3.44f, 2f, 0.35f), mats, 1, layer);
            }

            var cf = DnTrapBundle.SpawnCurtain();
            if (cf != null)
            {
                // a child of the pivot rather than of the arm so it doesn't swing with it
                float drop = (float)(tn.PendPivotM - PendulumMath.OverheadFootM(tn));
                // drop is the pivot height minus OverheadFootM. The curtain is scaled to the beam
                // length across and to drop in height.
                cf.transform.SetParent(go.transform, false);
                cf.transform.localPosition = new Vector3((uLo + uHi) / 2, -drop, 0);
                cf.transform.localRotation = Quaternion.identity;
                cf.transform.localScale = new Vector3(uHi - uLo, drop, 1);
                foreach (var t in cf.GetComponentsInChildren<Transform>(true)) t.gameObject.layer = layer;
                foreach (var r in cf.GetComponentsInChildren<Renderer>(true))
                { r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off; r.receiveShadows = false; r.reflectionProbeUsage = UnityEngine.Rendering.ReflectionProbeUsage.Off; }
            }

            // Room bounds go back to decimetres to match the definition's units for Baffles, and
            // each returned box is converted back to metres below.
            int[] rm = new[] { room[0] * 10, room[1] * 10, room[2] * 10, room[3] * 10 };
            foreach (var b in PendulumMath.Baffles(def.XDm, def.ZDm, def.SwingDir, rm, tn))
            {
                float[] d = { b[0] / 10f, b[1] / 10f, b[2] / 10f, b[3] / 10f };
                var bf = new GameObject("Baffle") { layer = layer };
                // Baffles are parented to the trap set's transform rather than the pivot, so they
                // are not yawed and their corners map directly onto layout x and z.
                bf.transform.SetParent(parent, false);
                // Centre of the box in layout-local metres, raised by half the baffle height so
                // its base sits at y = 0.
                bf.transform.localPosition = new Vector3((d[0] + d[2]) / 2 - layout.OriginX, tn.PendBaffleH / 2f,
                    (d[1] + d[3]) / 2 - layout.OriginZ);
                var bsz = new Vector3(d[2] - d[0], (float)tn.PendBaffleH, d[3] - d[1]);
                // The collider is always added; a visible model is added only when mats[2] exists.
                bf.AddComponent<BoxCollider>().size = bsz;
                if (mats != null && mats.Length > 2 && mats[2] != null)
                {
                    var bm = new GameObject("Model") { layer = layer };
                    bm.transform.SetParent(bf.transform, false);
                    bm.transform.localScale = bsz;
                    bm.AddComponent<MeshFilter>().sharedMesh = DungeonPlatform.Cube();
                    var bmr = bm.AddComponent<MeshRenderer>();
                    bmr.sharedMaterial = mats[2];
                    bmr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                }
            }
            // The arm rests at full amplitude until first shown. Trails are cleared so this pose
            // leaves no streak.
            p.SetAngle(tn.PendAmpDeg);
            p.ClearTrails();
            p.enabled = false;
            return p;
        }

        private void Box(Transform parent, string name, Vector3 localPos, Vector3 scale, Material[] mats, int matIndex, int layer)
        {
            // A null array, an index out of range or a null material skips the part silently.
            if (!(mats != null && matIndex < mats.Length) || mats[matIndex] == null) return;
            var go = new GameObject(name) { layer = layer };
            go.transform.SetParent(parent, false);
            go.transform.localPosition = localPos;
            go.transform.localScale = scale;
            go.AddComponent<MeshFilter>().sharedMesh = DungeonPlatform.Cube();
            var r = go.AddComponent<MeshRenderer>();
            r.sharedMaterial = mats[matIndex];
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        }

        internal void SetEpoch(long epoch) => _epoch = epoch;
        internal long Epoch => _epoch;
        internal int PeriodMs => _def.PeriodMs;
        internal int PhaseMs => _def.PhaseMs;
        /// <summary>
        /// World position of the blade end at the arm's current rotation. RestHeadPosition is the
        /// same point with the arm hanging straight down.
        /// </summary>
        internal Vector3 HeadPosition => _arm.TransformPoint(0f, (float)(-_tn.PendArmM), 0f);
        internal Vector3 RestHeadPosition => _arm.position + Vector3.down * (float)_tn.PendArmM;

        internal void SetVisible(bool on)
        {
            // Repeated calls with the same value do nothing.
            if (on == enabled) return;
            enabled = on;
            if (on)
            {
                double deg;
                // On show, the arm jumps to the clock-derived angle and trails are cleared, so no
                // streak is drawn from the stale pose. Hiding also disarms.
                PendulumMath.TryAngleDeg(_epoch, DungeonTrapBase.NowMs(), _def.PeriodMs, _def.PhaseMs, _tn.PendAmpDeg, out deg);
                SetAngle(deg);
                ClearTrails();
            }
            else _armed = false;
        }
        internal void SetArmed(bool on) => _armed = on;

        private void ClearTrails()
        {
            foreach (var t in _trails) if (t != null) t.Clear();
        }

        // head at origin, down is (0,-1,0); the tip points to (sin, -cos, 0)
        private void SetAngle(double deg)
        {
            // At 0 degrees the arm hangs straight down; 90 points it along +x and -90 along -x.
            double th = deg * Math.PI / 180.0;
            _arm.localRotation = Quaternion.FromToRotation(Vector3.down,
                new Vector3((float)Math.Sin(th), (float)(-Math.Cos(th)), 0));
        }

        private void Update()
        {
            long now = DungeonTrapBase.NowMs();
            // The angle is applied every frame; the returned flag only gates hit testing.
            bool moving = PendulumMath.TryAngleDeg(_epoch, now, _def.PeriodMs, _def.PhaseMs, _tn.PendAmpDeg, out var deg);
            SetAngle(deg);

            if (!(_armed && moving && _set != null)) return;
            // Needs two timestamped player positions from the set; without them, nothing is
            // tested.
            if (!_set.PlayerSegment(out var p0, out long t0, out var p1, out long t1)) return;
            // Both ends move into pendulum space. Adding the pivot height turns pivot-relative y
            // into height in the set's space.
            Vector3 a0 = ToPend(p0), a1 = ToPend(p1);
            double pivot = _tn.PendPivotM;

            var h = PendulumMath.SweepHit(_tn, _epoch, _def.PeriodMs, _def.PhaseMs,
                a0.x, a0.z, a0.y + pivot, t0, a1.x, a1.z, a1.y + pivot, t1, _uLo, _uHi, out long tHit, out double hx, out double hz, out double hy);
            // A hit is offered to the set rather than applied here, with its time and
            // pendulum-space point. a0.z is the start point's offset from the swing plane.
            if (h != PendSweep.None) _set.OfferPendHit(this, h, tHit, hx, hz, hy, a0.z);
        }
    }
}
