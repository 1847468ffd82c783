/*
 * Draws the step clock under a boss: a base disc, a ring, and one pie-slice wedge per step, all
 * children of this object. Set is the entry point: it moves the disc to 0.15 above the given
 * position, rebuilds the children only when the step count or phase changes, clamps the done count
 * and recolors. Update recolors every frame with a time-driven pulse. It destroys the disc once
 * the owner or boss is missing or dead, or when Set has not been called for 240 seconds. Flash
 * overrides one wedge with red for 1.2 seconds.
 */
using UnityEngine;
using Rift.Boss;

namespace Rift.VFX
{
    // The visible clock: a disc under the boss that keeps one wedge per step.
    // Cleared steps stay lit, the open step pulses, later steps are hidden. Steps
    // from the style's red step onward use its later color.
    internal sealed class CycleDisc : MonoBehaviour
    {
        internal BossPhaseController Owner;

        private CycleDiscStyle _style;
        /// <summary>
        /// Starting at -1 means the first Set call always runs Build.
        /// </summary>
        private int _total = -1;
        private int _phase = -1;
        private int _done;
        private int _flashStep = -1;
        private float _flashUntil;
        private float _lastSet;
        private const float Lift = 0.15f;
        private const float StaleSeconds = 240f;

        private GameObject[] _wedges;
        private Material[] _mats;
        private LineRenderer _ring;

        internal void Set(Vector3 pos, int total, int done, int phase)
        {
            _lastSet = Time.time;
            transform.position = new Vector3(pos.x, pos.y + Lift, pos.z);
            if (total != _total || phase != _phase) Build(total, phase);
            // Clamped against the new _total after any rebuild, so with 5 steps a done of 7
            // becomes 5: all five wedges stay lit and none pulses, because no index equals 5.
            _done = Mathf.Clamp(done, 0, _total);
            // Time 0 gives a pulse of 0.5, a mid-range alpha for the open step, until the next
            // Update supplies real time.
            Apply(0f);
        }

        private void Build(int total, int phase)
        {
            // Tear down the old children but keep the holder.
            for (int i = transform.childCount - 1; i >= 0; i--)
                Destroy(transform.GetChild(i).gameObject);

            // The style depends on the phase, which is why a phase change alone forces a rebuild.
            _style = CycleDiscStyle.Read(Owner, phase);
            _phase = phase;
            _total = total;
            _wedges = new GameObject[total];
            _mats = new Material[total];

            // Base disc so the plate reads as one object.
            Color baseColor = new Color(0.2f, 0.3f, 0.38f, _style.BaseAlpha);
            GameObject baseDisc = MistVFX.NewDisc(transform, "Base", MistVFX.NewMat(baseColor, null), _style.Radius, 0f);
            baseDisc.transform.localPosition = Vector3.zero;
            Color lineColor = new Color(0.78f, 0.84f, 0.88f, _style.LineAlpha);
            _ring = MistVFX.NewRing(transform, "Ring", 0.12f, lineColor, _style.Radius, 0.01f);

            for (int i = 0; i < total; i++)
            {
                GameObject wedge = new GameObject("Wedge" + i);
                wedge.transform.SetParent(transform, false);
                // Wedges sit 0.02 above the base disc so they draw over it.
                wedge.transform.localPosition = new Vector3(0f, 0.02f, 0f);
                wedge.AddComponent<MeshFilter>().sharedMesh =
                    SectorMesh(i * 360f / total, 360f / total - 1.5f, _style.Radius);
                _mats[i] = MistVFX.NewMat(StepColor(i), null);
                wedge.AddComponent<MeshRenderer>().sharedMaterial = _mats[i];
                _wedges[i] = wedge;
            }
        }

        // A short red flash on one step.
        internal void Flash(int step)
        {
            _flashStep = step;
            _flashUntil = Time.time + 1.2f;
        }

        private void Update()
        {
            if (Owner == null || Owner.Boss == null || Owner.Boss.IsDead() ||
                Time.time - _lastSet > StaleSeconds)
            {
                Destroy(gameObject);
                return;
            }
            Apply(Time.time);
        }

        // Recolor wedges from Done with a gentle pulse on the open one.
        private void Apply(float time)
        {
            if (_mats == null) return;
            float pulse = 0.5f + 0.5f * Mathf.Sin(time * 2.2f);
            for (int i = 0; i < _mats.Length; i++)
            {
                Color c = StepColor(i);
                // Cleared steps take the first color's alpha even when their color is the later
                // one.
                if (i < _done) c.a = _style.First.a;
                else if (i == _done) c.a = Mathf.Lerp(_style.PulseMin, _style.PulseMax, pulse);
                else c.a = 0f;
                // The flash checks Time.time rather than the time argument, so it also shows in
                // the Apply(0f) call from Set. It overrides hidden steps too, and its alpha falls
                // from 0.55 to 0.2 over the 1.2 seconds.
                if (i == _flashStep && Time.time < _flashUntil)
                    c = new Color(1f, 0.35f, 0.3f, Mathf.Lerp(0.2f, 0.55f, (_flashUntil - Time.time) / 1.2f));
                _mats[i].color = c;
                // Wedges whose alpha is near zero are deactivated rather than drawn transparent.
                _wedges[i].SetActive(c.a > 0.001f);
            }
        }

        /// <summary>
        /// RedFromStep counts from 1: with a value of 3, indices 2 and up use the later color.
        /// </summary>
        private Color StepColor(int i) => i + 1 >= _style.RedFromStep ? _style.Later : _style.First;

        // A flat pie slice, apex at the center, going around.
        private static Mesh SectorMesh(float startDeg, float arcDeg, float radius)
        {
            const int steps = 12;
            // One centre vertex plus 13 rim points for 12 segments.
            Vector3[] verts = new Vector3[steps + 2];
            int[] tris = new int[steps * 3];
            verts[0] = Vector3.zero;
            for (int s = 0; s <= steps; s++)
            {
                float a = (startDeg + arcDeg * s / steps) * Mathf.Deg2Rad;
                verts[s + 1] = new Vector3(Mathf.Cos(a) * radius, 0f, Mathf.Sin(a) * radius);
            }
            for (int s = 0; s < steps; s++)
            {
                tris[s * 3] = 0;
                // Centre, next rim point, then previous rim point gives clockwise order seen from
                // above, so the slice faces up.
                tris[s * 3 + 1] = s + 2;
                tris[s * 3 + 2] = s + 1;
            }
            Mesh m = new Mesh { name = "Rift_MistCycleWedge", vertices = verts, triangles = tris };
            m.RecalculateBounds();
            return m;
        }
    }
}
