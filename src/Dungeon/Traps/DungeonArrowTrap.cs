/*
 * Drives one arrow-trap volley. Create builds a launch point and an optional wall plate for each
 * emitter and leaves the component disabled. StartVolley resets per-emitter state and enables it,
 * and Update then runs each frame until the volley's duration has passed. During a cue window the
 * plates shake and tint toward CueColor. After that, each emitter's arrow travels along its
 * forward axis once its own delay has passed. Arrow distance is computed from elapsed time alone,
 * and at most one hit per volley is reported to the owning trap set.
 */
using UnityEngine;
using Rift.VFX;
using Rift.Dungeon.Gen;

namespace Rift.Dungeon.Traps
{
    internal sealed class DungeonArrowTrap : MonoBehaviour
    {
        /// <summary>
        /// Distance in trap-local metres between the local player and the first emitter. Beyond it
        /// the cue is skipped and arrows are hidden, but hit tests still run.
        /// </summary>
        private const float VisibleRange = 60f;
        /// <summary>
        /// Sideways amplitude of the cue shake in metres, and its frequency in cycles per second.
        /// </summary>
        private const float ShakeM = 0.03f, ShakeHz = 30f;
        /// <summary>
        /// Distance along an emitter's forward axis where its plate sits. Arrows are never drawn
        /// closer to the origin than this.
        /// </summary>
        private const float PlateOffset = 0.53f;

        internal int Index { get; private set; }
        /// <summary>
        /// Gates hit testing only; an unarmed volley still animates and draws.
        /// </summary>
        internal bool Armed;

        private DungeonTrapSet _set;
        private ArrowTrapDef _def;
        private TrapTuning _tn;
        /// <summary>
        /// Per-emitter arrays, all sized to the emitter count in Create. They hold the origin in
        /// trap-local metres and a level unit forward vector.
        /// </summary>
        private Vector3[] _origin, _fwd;
        private Renderer[] _plates;
        private Transform[] _arrows;
        /// <summary>
        /// _prev is the distance reached on the last tested frame, which is where the next hit
        /// sweep starts. _spent marks an emitter as finished for this volley.
        /// </summary>
        private float[] _prev;
        private bool[] _spent;
        private Material _arrowMat;
        private MaterialPropertyBlock _block;
        private Color _plateColor;
        /// <summary>
        /// _reverse selects which per-emitter delays are used. _hit limits a volley to one reported
        /// hit across all emitters.
        /// </summary>
        private bool _reverse, _hit;
        private int _layer;
        /// <summary>
        /// Read only by Ready.
        /// </summary>
        internal bool Active = true;

        internal static DungeonArrowTrap Create(DungeonTrapSet set, Transform parent, int index, ArrowTrapDef def,
            DungeonLayout layout, Material plate, Material arrowFallback, int layer)
        {
            var go = new GameObject("Arrow_" + def.Id) { layer = layer };
            go.transform.SetParent(parent, false);
            var t = go.AddComponent<DungeonArrowTrap>();
            t.Index = index; t._set = set; t._def = def; t._tn = layout.TrapTuning; t._arrowMat = arrowFallback;
            t._layer = layer;
            int n = def.Emitters.Count;
            t._origin = new Vector3[n]; t._fwd = new Vector3[n]; t._plates = new Renderer[n];
            t._arrows = new Transform[n]; t._prev = new float[n]; t._spent = new bool[n];
            if (plate != null && plate.HasProperty("_Color")) t._plateColor = plate.color;
            for (int j = 0; j < n; j++)
            {
                var e = def.Emitters[j];
                // Emitter positions are in decimetres and arrow height is in centimetres, and both
                // become metres relative to the layout origin. For example, XDm 125 with OriginX
                // 10 gives x = 2.5.
                t._origin[j] = new Vector3(e.XDm / 10f - layout.OriginX, t._tn.ArrowHeightCm / 100f, e.ZDm / 10f - layout.OriginZ);
                // Dir indexes GDir's X and Z tables; Y stays zero, so arrows fly level.
                t._fwd[j] = new Vector3(GDir.Dx[e.Dir], 0f, GDir.Dz[e.Dir]);
                // Without a plate material, _plates keeps null entries, which Cue skips.
                if (plate == null) continue;
                var p = new GameObject("Plate") { layer = layer };
                p.transform.SetParent(go.transform, false);
                p.transform.localPosition = t._origin[j] + t._fwd[j] * PlateOffset;
                p.transform.localRotation = Quaternion.LookRotation(t._fwd[j]);
                p.transform.localScale = new Vector3(0.5f, 0.3f, 0.06f);
                p.AddComponent<MeshFilter>().sharedMesh = DungeonPlatform.Cube();
                var mr = p.AddComponent<MeshRenderer>();
                mr.sharedMaterial = plate; mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                t._plates[j] = mr;
            }
            // Stays disabled until StartVolley, so Update does no work between volleys.
            t.enabled = false;
            return t;
        }

        private long _startMs = -1;

        /// <summary>
        /// True before the first volley, or once a full cycle has passed since the last start.
        /// slackMs lets a caller accept a new volley that many milliseconds early.
        /// </summary>
        internal bool Ready(long nowMs, int slackMs = 0) =>
            Active && (_startMs < 0 || nowMs - _startMs >= ArrowMath.CycleMs(_def, _tn) - slackMs);

        internal void StartVolley(long nowMs, int trigger)
        {
            _startMs = nowMs;
            // Trigger 1 selects the reverse delays; any other value uses the forward ones.
            _reverse = trigger == 1;
            _hit = false;
            // Resets per-emitter progress. Arrow objects are hidden but kept for reuse.
            for (int j = 0; j < _prev.Length; j++) { _prev[j] = 0f; _spent[j] = false; Show(j, false); }
            enabled = true;
        }

        private void Update()
        {
            long now = DungeonTrapBase.NowMs(), el = now - _startMs;

            Player localPlayer = Player.m_localPlayer;
            // Player position in this trap's local space, matching _origin and _fwd. With no local
            // player it is zero, and both visible and watch come out false.
            Vector3 pl = localPlayer != null ? transform.InverseTransformPoint(localPlayer.transform.position) : Vector3.zero;
            bool visible = localPlayer != null && (pl - _origin[0]).sqrMagnitude <= VisibleRange * VisibleRange;

            // k runs from 0 to 1 over the cue window, so 150 ms into a 300 ms cue gives 0.5.
            // Passing -1 restores the plates.
            Cue(visible && el < _tn.ArrowCueMs ? Mathf.Clamp01((float)el / _tn.ArrowCueMs) : -1f, el);

            bool watch = Armed && localPlayer != null && !localPlayer.IsDead() && _set != null;
            float range = _def.RangeDm / 10f;
            for (int j = 0; j < _origin.Length; j++)
            {
                var e = _def.Emitters[j];
                // Milliseconds since this emitter fired; this stays negative until both the cue
                // and the emitter's delay have passed.
                long t = el - _tn.ArrowCueMs - (_reverse ? e.DelayRevMs : e.DelayFwdMs);
                if (_spent[j] || t < 0) continue;

                // hit is tested on this frame's path before the head is drawn, so a target behind the bar
                // stops the arrow on that plate rather than one step further
                float d = t * _tn.ArrowSpeedCmps / 100000f;
                // Milliseconds times cm/s divided by 100000 gives metres, so 500 ms at 2000 cm/s
                // is 10 m. The distance used for testing and drawing never passes the range.
                float clamped = Mathf.Min(d, range);
                if (watch && !_hit && !_set.ArrowLocked)
                {
                    // The player offset is split into an along-track part (dot with forward) and a
                    // sideways part (dot with the horizontal perpendicular). These, plus height
                    // against arrow height, are swept from _prev to clamped.
                    var To = pl - _origin[j];
                    var side = Vector3.Cross(Vector3.up, _fwd[j]);
                    if (ArrowMath.SweepHit(0, _prev[j], clamped, Vector3.Dot(To, _fwd[j]),
                        Vector3.Dot(To, side), pl.y, _tn.ArrowHeightCm / 100d))
                    {
                        // The emitter that hit is spent and hidden, and the set is told the trap,
                        // emitter and time. _prev is not advanced.
                        _hit = _spent[j] = true; Show(j, false); _set.OnArrowHit(Index, j, now);
                        continue;
                    }
                }
                _prev[j] = clamped;
                // Reaching the range ends this emitter for the volley.
                if (d >= range) { _spent[j] = true; Show(j, false); continue; }
                // Out of view the arrow is hidden, but its progress and hit tests continue because
                // distance depends only on time.
                if (!visible) { Show(j, false); continue; }
                // Arrow objects are created lazily, the first time they are in view.
                if (_arrows[j] == null) _arrows[j] = MakeArrow(j);
                _arrows[j].localPosition = _origin[j] + _fwd[j] * Mathf.Max(clamped, PlateOffset);
                Show(j, true);
            }

            // After the volley duration, all arrows are hidden and the plates are reset. The
            // component then disables itself until the next StartVolley.
            if (el < ArrowMath.DurationMs(_def, _tn)) return;
            for (int j = 0; j < _arrows.Length; j++) Show(j, false);
            Cue(-1f, el);
            enabled = false;
        }

        private void Show(int j, bool on)
        {
            var a = _arrows[j];
            // Skips arrows not yet built and avoids redundant SetActive calls.
            if (a == null || a.gameObject.activeSelf == on) return;
            a.gameObject.SetActive(on);
        }

        private static readonly Color CueColor = new Color(0.35f, 0.08f, 0.04f, 1f);

        private void Cue(float k, long elapsedMs)
        {
            // Sideways offset in metres: a 30 Hz sine with 0.03 m amplitude while cueing, and zero
            // when k is negative.
            float dx = k < 0f ? 0f : Mathf.Sin(elapsedMs / 1000f * ShakeHz * 2f * Mathf.PI) * ShakeM;
            for (int j = 0; j < _plates.Length; j++)
            {
                var r = _plates[j];
                if (r == null) continue;
                // The position is rebuilt from the base each call, so the shake never accumulates.
                r.transform.localPosition = _origin[j] + _fwd[j] * PlateOffset
                    + Vector3.Cross(Vector3.up, _fwd[j]) * dx;
                // Clearing the block returns the plate to its shared material's colour.
                if (k < 0f) { r.SetPropertyBlock(null); continue; }
                if (_block == null) _block = new MaterialPropertyBlock();
                // Blends from the plate colour read in Create toward CueColor as k rises.
                _block.SetColor("_Color", Color.Lerp(_plateColor, CueColor, k));
                r.SetPropertyBlock(_block);
            }
        }

        private static readonly Quaternion ArrowMeshRot = Quaternion.identity;

        /// <summary>
        /// The root faces the emitter's forward axis, and a child holds the mesh. This keeps model
        /// rotation and scale separate from flight orientation.
        /// </summary>
        private Transform MakeArrow(int j)
        {
            var root = new GameObject("Arrow") { layer = _layer };
            root.transform.SetParent(transform, false);
            root.transform.localRotation = Quaternion.LookRotation(_fwd[j]);
            var holder = new GameObject("Model") { layer = _layer };
            holder.transform.SetParent(root.transform, false);
            // Uses the mesh and materials of the ArrowWood item prefab when ObjectDB provides
            // them. Otherwise it falls back to a thin cube with the fallback material.
            var proto = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab("ArrowWood") : null;
            var mf = proto != null ? proto.GetComponentInChildren<MeshFilter>(true) : null;
            var pmr = mf != null ? mf.GetComponent<MeshRenderer>() : null;
            var f = holder.AddComponent<MeshFilter>();
            var mr = holder.AddComponent<MeshRenderer>();
            mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            if (pmr != null && mf.sharedMesh != null)
            {
                f.sharedMesh = mf.sharedMesh;
                mr.sharedMaterials = pmr.sharedMaterials;
                holder.transform.localRotation = ArrowMeshRot;
                // Copies the prefab mesh's world scale so the arrow keeps the item's size.
                holder.transform.localScale = mf.transform.lossyScale;
            }
            else
            {
                f.sharedMesh = DungeonPlatform.Cube();
                mr.sharedMaterial = _arrowMat;
                holder.transform.localScale = new Vector3(0.05f, 0.05f, 0.8f);
            }
            return root.transform;
        }
    }
}
