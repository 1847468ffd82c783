/*
 * Turns numbered boss events into three ring effects: a pulsing warning circle, a ring wave that
 * sweeps outward, and a pull wave that contracts inward. Warns and Waves hold the live object for
 * each event id, so a later event with the same id can find, replace or end it. Prune drops
 * entries whose objects are already destroyed. A sweep runs as warning (70), then fire (71), which
 * takes the warning's position and direction and removes the warning, then end (72). Every created
 * object also schedules its own destruction, capped at 60 s, so it goes away even if no end event
 * arrives.
 */
using System.Collections.Generic;
using Rift.Audio;
using Rift.Boss;
using Rift.Config;
using UnityEngine;

namespace Rift.VFX
{
    // Mist phase 3 *circle* attacks:
    //
    // * WARNING CIRCLE: a pulsing inner ring, an outer ring at the wave's end
    //   radius, a fill disc and the "Rift_ShockCharge" particles, colored per
    //   direction (red = DOWN / pale blue = UP).
    // * RING WAVE: the bundled "Mist_RingWaveUp" / "Mist_RingWaveDown" model (or a
    //   fallback strip mesh) sweeping outward from where the warning was.
    // * PULL WAVE: the same wave in violet, contracting inward from the pull radius.
    internal static class MistPhase3RingVFX
    {
        /// <summary>
        /// The meaning of f depends on the type: a direction flag for 70, the wave speed for 71,
        /// and the end mode for 72. Only 70 and 71 return the created root.
        /// </summary>
        internal static GameObject Event(BossPhaseController owner, int id, int type, Vector3 pos, float f)
        {
            switch (type)
            {
                case 70:         // warning: f>0.5 = UP / else DOWN
                    return Warn(owner, id, pos, f > 0.5f);
                case 71:         // spawn the wave where the warning was
                    return Fire(owner, id, pos, f);
                case 72:         // end: f<0.5 = normal end
                    KillWarn(id);
                    // The wave leaves the dictionary before End runs, so a repeated 72 for this id
                    // finds nothing to end. f < 0.5 fades the wave out; anything else removes it
                    // at once.
                    if (Waves.TryGetValue(id, out RingWave w)) { Waves.Remove(id); if (w != null) w.End(f < 0.5f); }
                    return null;
                default: return null;
            }
        }

        private static readonly Color DownColor = new Color(0.9f, 0.22f, 0.5f, 1f);     // red — DOWN
        private static readonly Color UpColor = new Color(0.45f, 0.72f, 1f, 1f);        // pale blue — UP
        private static readonly Color PullColor = new Color(0.62f, 0.3f, 0.85f, 1f);    // violet — pull wave contracting in
        /// <summary>
        /// Each id maps to at most one object. A new warning or wave for an id destroys the
        /// previous one first.
        /// </summary>
        private static readonly Dictionary<int, GameObject> Warns = new Dictionary<int, GameObject>();
        private static readonly Dictionary<int, RingWave> Waves = new Dictionary<int, RingWave>();

        /// <summary>
        /// Unity's overloaded == reports destroyed objects as null, so this catches entries removed
        /// by timed Destroy calls. Keys are collected first because removing entries inside the
        /// foreach would throw, and the list is only allocated when something is dead.
        /// </summary>
        private static void Prune<T>(Dictionary<int, T> dict) where T : UnityEngine.Object
        {
            List<int> dead = null;
            foreach (var kv in dict) if (kv.Value == null) (dead ?? (dead = new List<int>())).Add(kv.Key);
            if (dead != null) foreach (var k in dead) dict.Remove(k);
        }

        private static void KillWarn(int id)
        {
            // The entry is removed even when its object has already been destroyed.
            if (Warns.TryGetValue(id, out var w)) { Warns.Remove(id); if (w != null) UnityEngine.Object.Destroy(w); }
        }

        private class WarnView : MonoBehaviour
        {
            internal Color Color;
            internal LineRenderer Inner, Outer;
            internal MeshRenderer FillRenderer;
            private float _born;
            private readonly MaterialPropertyBlock _block = new MaterialPropertyBlock();
            private void Awake() => _born = Time.time;

            private void LateUpdate()
            {
                float age = Time.time - _born;
                // Fades in over the first 0.4 s; at 0.2 s the alpha factor is 0.5.
                float fade = Mathf.Clamp01(age / 0.4f);
                // Oscillates between 0.3 and 1.0 at 10 rad/s, which is a period of about 0.63 s.
                float pulse = 0.65f + 0.35f * Mathf.Sin(age * 10f);
                // The inner ring's X/Z scale breathes between 2.55 and 3.45 (3 × 0.85 to 3 ×
                // 1.15), out of phase with the alpha pulse.
                if (Inner != null) { Inner.startColor = Inner.endColor = new Color(Color.r, Color.g, Color.b, fade * pulse); Inner.transform.localScale = new Vector3(3f * (1f + 0.15f * Mathf.Sin(age * 6f)), 1f, 3f * (1f + 0.15f * Mathf.Sin(age * 6f))); }
                if (Outer != null) Outer.startColor = Outer.endColor = new Color(Color.r, Color.g, Color.b, 0.30f * fade);
                // The per-renderer block overrides "_Color" without touching the shared material,
                // and it is cleared each frame before setting. Fill alpha peaks at 0.22.
                if (FillRenderer != null) { _block.Clear(); _block.SetColor("_Color", new Color(Color.r, Color.g, Color.b, 0.22f * fade * pulse)); FillRenderer.SetPropertyBlock(_block); }
            }
        }

        private static GameObject Warn(BossPhaseController owner, int id, Vector3 pos, bool up)
        {
            Prune(Warns);
            KillWarn(id);
            var d = owner.PhaseParams("mist_sweep_rings");
            // Clamped to at least 3, with 28 passed as the default. The outer ring marks this
            // radius, which is also where the fired wave ends.
            float endR = Mathf.Max(3f, (float)RiftJson.GetNum(d, "waveEndRadius", 28));
            float warnDur = Mathf.Max(0.5f, (float)RiftJson.GetNum(d, "warningDuration", 2.8)) + 0.5f;

            var root = new GameObject(up ? "Rift_MistRingWarnUp" : "Rift_MistRingWarnDown");
            root.transform.position = pos;
            var view = root.AddComponent<WarnView>();
            view.Color = up ? UpColor : DownColor;
            view.Inner = MistVFX.NewRing(root.transform, "Inner", 0.35f, view.Color, 3f, 0.16f);
            view.Outer = MistVFX.NewRing(root.transform, "Outer", 0.25f, view.Color, endR, 0.14f);
            var fill = MistVFX.NewDisc(root.transform, "Fill", MistVFX.NewMat(new Color(view.Color.r, view.Color.g, view.Color.b, 0.16f), null), 3f, 0.1f);
            view.FillRenderer = fill.GetComponent<MeshRenderer>();
            var c = MeadowsBundle.Get("Rift_ShockCharge");
            // The particles are parented to the root but get their own 1.6 s lifetime.
            if (c != null) UnityEngine.Object.Destroy(UnityEngine.Object.Instantiate(c, pos, Quaternion.identity, root.transform), 1.6f);
            MistAudio.PlayFogRise(pos);

            // Fire later reads this root's position and name.
            Warns[id] = root;
            UnityEngine.Object.Destroy(root, Mathf.Min(60f, warnDur));
            return root;
        }

        /// <summary>
        /// Pull ring: the same ring wave, but it starts at the pull radius (plus
        /// the wave width) and CONTRACTS inward.
        /// </summary>
        internal static GameObject Pull(BossPhaseController owner, int id, Vector3 pos, float speed)
        {
            Prune(Waves);
            if (Waves.TryGetValue(id, out var old) && old != null) UnityEngine.Object.Destroy(old.gameObject);
            var d = owner.PhaseParams("mist_scream");
            float startR = Mathf.Max(3f, (float)RiftJson.GetNum(d, "waveStartRadius", 28));
            float width = Mathf.Max(0.5f, (float)RiftJson.GetNum(d, "waveWidth", 4));
            var root = new GameObject("Rift_MistPullWave");
            root.transform.position = pos;
            var wave = root.AddComponent<RingWave>();
            // Starting at startR + width puts the band's inner edge at startR. With the defaults,
            // the outer edge starts at 32 and shrinks toward 0. Speed is clamped to at least 1.
            wave.Setup(false, Mathf.Max(1f, speed), startR + width, width, 1f, contract: true);
            Waves[id] = wave;
            MistAudio.PlayFogRise(pos);

            // The lifetime is travel time plus 4 s: with the defaults and speed 8, that is 32/8 +
            // 4 = 8 s.
            UnityEngine.Object.Destroy(root, Mathf.Min(60f, (startR + width) / Mathf.Max(1f, speed) + 4f));
            return root;
        }

        private static GameObject Fire(BossPhaseController owner, int id, Vector3 pos, float speed)
        {
            Prune(Waves);
            // Uses the warning's position when it still exists, otherwise the position from the
            // event.
            if (Warns.TryGetValue(id, out var warn) && warn != null) pos = warn.transform.position;
            // The direction is recovered from the name set in Warn, so the two strings must stay
            // identical. Without a warning the wave is DOWN.
            bool up = warn != null && warn.name == "Rift_MistRingWarnUp";
            KillWarn(id);
            if (Waves.TryGetValue(id, out var old) && old != null) UnityEngine.Object.Destroy(old.gameObject);
            var d = owner.PhaseParams("mist_sweep_rings");
            float endR = Mathf.Max(3f, (float)RiftJson.GetNum(d, "waveEndRadius", 28));
            float width = Mathf.Max(0.5f, (float)RiftJson.GetNum(d, "waveWidth", 4));
            float height = Mathf.Max(0.5f, (float)RiftJson.GetNum(d, "waveHeight", 1.4));

            var root = new GameObject(up ? "Rift_MistRingUp" : "Rift_MistRingDown");
            root.transform.position = pos;
            var wave = root.AddComponent<RingWave>();
            wave.Setup(up, Mathf.Max(1f, speed), endR, width, height);
            Waves[id] = wave;
            Rift.Audio.ProceduralAudio.PlayLayeredWarningSfx(pos, 1f);
            GameCamera.instance?.AddShake(pos, 40f, 0.5f, false);
            // With endR 28 and speed 7, the wave is destroyed after 28/7 + 4 = 8 s.
            UnityEngine.Object.Destroy(root, Mathf.Min(60f, endR / Mathf.Max(1f, speed) + 4f));
            return root;
        }

        /// <summary>
        /// One ring wave. With the bundled model the wave's shader is driven by
        /// per-wave uniforms (radius, width, max radius, fade, color); without it a
        /// fallback strip mesh (floor band + wall) is rebuilt every frame.
        /// </summary>
        private class RingWave : MonoBehaviour
        {
            /// <summary>
            /// 48 segments give 49 vertex columns, because the last column repeats the angle of the
            /// first to close the ring.
            /// </summary>
            private const int Seg = 48;
            private const int Stride = 5;               // 2 floor verts + 3 wall verts
            private bool _up, _contract;
            private float _speed, _end, _width;
            private float _born;
            private const float FadeOut = 0.5f;
            private MeshRenderer[] _renderers;
            private Mesh _mesh;
            private Vector3[] _verts;
            private Color[] _cols;
            /// <summary>
            /// Wall bottom, middle and top heights plus the floor alpha. These are used only by the
            /// fallback mesh.
            /// </summary>
            private float _y0, _ym, _y1, _floorA;
            private float[] _wallA;
            internal void Setup(bool up, float speed, float endRadius, float width, float height, bool contract = false)
            {
                // _end is the final radius for outward waves and the starting radius for
                // contracting ones.
                _up = up; _contract = contract; _speed = speed; _end = endRadius; _width = width;
                _born = Time.time;

                // Prefab path: the bundled wave model, scaled per wave — UP by the
                // end radius and the wave height, DOWN by the end radius only.
                var prefab = MistBundle.Get(up ? "Mist_RingWaveUp" : "Mist_RingWaveDown");
                if (prefab != null)
                {
                    // Parenting the model to this object makes it die with the wave.
                    var model = UnityEngine.Object.Instantiate(prefab, transform);
                    model.transform.localPosition = new Vector3(0f, 0.05f, 0f);
                    var wave = model.transform.Find("Wave");
                    if (wave != null)
                    {
                        wave.localScale = up ? new Vector3(endRadius, height, endRadius) : new Vector3(endRadius, 1f, endRadius);
                        // UP sits 1 m above the floor.
                        if (up) wave.localPosition = new Vector3(0f, 1f, 0f);
                        // A non-null _renderers selects the shader path in LateUpdate. Inactive
                        // children are included.
                        _renderers = wave.GetComponentsInChildren<MeshRenderer>(true);
                        return;
                    }
                    // A model without a "Wave" child is discarded and the fallback mesh is built
                    // instead.
                    UnityEngine.Object.Destroy(model);
                }
                BuildFallback();
            }

            /// <summary>Normal end: fade the wall out over FadeOut; otherwise remove it at once.</summary>
            internal void End(bool normal)
            {
                // Once a normal end has started, later End calls are ignored, including abrupt
                // ones.
                if (_endStart >= 0f) return;          // already resolving
                if (!normal) { UnityEngine.Object.Destroy(gameObject); return; }
                _endStart = Time.time;
                // Destruction comes slightly after FadeOut, so the fade in LateUpdate reaches zero
                // first.
                UnityEngine.Object.Destroy(gameObject, FadeOut + 0.05f);
            }

            private float _endStart = -1f;            // >= 0: normal end in progress
            private readonly MaterialPropertyBlock _block = new MaterialPropertyBlock();

            /// <summary>
            /// Fallback-only (prefab missing): our own strip mesh — floor band plus
            /// a three-vertex wall at the outer radius.
            /// </summary>
            private void BuildFallback()
            {
                // UP sits higher, with a faint floor and a wall that is bright only at its middle.
                // DOWN has a stronger floor band and a wall that fades upward.
                if (_up) { _y0 = 1.1f; _ym = 1.7f; _y1 = 2.3f; _floorA = 0.08f; _wallA = new float[] { 0f, 0.6f, 0f }; }
                else { _y0 = 0.18f; _ym = 0.5f; _y1 = 0.9f; _floorA = 0.5f; _wallA = new float[] { 0.55f, 0.4f, 0f }; }
                // 49 columns × 5 vertices = 245 vertices.
                _verts = new Vector3[(Seg + 1) * Stride];
                _cols = new Color[_verts.Length];
                var tris = new List<int>();
                for (int i = 0; i < Seg; i++)
                {
                    // Each segment joins column p to the next column n with three quads: floor
                    // (0–1), lower wall (2–3) and upper wall (3–4). That is 18 indices per segment
                    // and 864 in total.
                    int p = i * Stride, n = p + Stride;
                    tris.AddRange(new[] { p, p + 1, n + 1, p, n + 1, n });
                    tris.AddRange(new[] { p + 2, p + 3, n + 3, p + 2, n + 3, n + 2 });
                    tris.AddRange(new[] { p + 3, p + 4, n + 4, p + 3, n + 4, n + 3 });
                }
                _mesh = new Mesh { name = "Rift_MistRing" };
                _mesh.MarkDynamic();                    // rewritten only in fallback Refresh
                _mesh.vertices = _verts;
                _mesh.SetTriangles(tris, 0);
                gameObject.AddComponent<MeshFilter>().sharedMesh = _mesh;
                gameObject.AddComponent<MeshRenderer>().sharedMaterial = MistVFX.LineMat();
                // Fills the mesh with radius 0 so it is valid before the first LateUpdate.
                Refresh(0f, 1f);
            }

            private void OnDestroy()
            {
                // Only the fallback path creates a mesh. On the prefab path _mesh stays null.
                if (_mesh != null) UnityEngine.Object.Destroy(_mesh);
            }

            private void LateUpdate()
            {
                // Radius grows linearly with age: speed 7 at 2 s gives 14.
                float rOut = _speed * (Time.time - _born);
                // Fade stays 1 until the radius passes _end, then falls to 0 at _end + 1.5. With
                // end 28, a radius of 28.75 gives 0.5.
                float fade = Mathf.Clamp01((_end + 1.5f - rOut) / 1.5f);
                if (_contract)
                {
                    // A contracting wave shrinks from _end and fades only over its last 1.5 m. A
                    // radius of 0.75 gives 0.5.
                    rOut = _end - rOut;
                    fade = Mathf.Clamp01(rOut / 1.5f);
                }
                // Halfway through FadeOut (0.25 s) the fade is halved.
                if (_endStart >= 0f) fade *= 1f - Mathf.Clamp01((Time.time - _endStart) / FadeOut);       // resolving out
                // The wave destroys itself once done: at radius 0 when contracting, or at _end +
                // 1.5 when expanding, where the fade is already 0.
                if (_contract ? rOut <= 0f : rOut >= _end + 1.5f) { UnityEngine.Object.Destroy(gameObject); return; }
                if (_renderers != null)
                {
                    // Prefab path: the wave's shader takes this wave's uniforms.
                    _block.Clear();
                    _block.SetFloat("_Radius", rOut);
                    _block.SetFloat("_Width", _width);
                    _block.SetFloat("_MaxRadius", _end);
                    _block.SetFloat("_Fade", fade);
                    Color c = _contract ? PullColor : (_up ? UpColor : DownColor);
                    _block.SetColor("_Color", c);
                    foreach (var r in _renderers) if (r != null) r.SetPropertyBlock(_block);
                }
                else Refresh(rOut, fade);
            }

            private void Refresh(float rOut, float fade)
            {
                Color c = _contract ? PullColor : (_up ? UpColor : DownColor);
                Color cw = Color.Lerp(c, Color.white, 0.35f);
                // Clamped at 0 so that, early on, the band is a filled disc rather than an
                // inverted ring.
                float rIn = Mathf.Max(0f, rOut - _width);
                for (int i = 0; i <= Seg; i++)
                {
                    // At i == Seg the angle is 2π, which duplicates column 0 and closes the seam.
                    float a = i / (float)Seg * Mathf.PI * 2f;
                    Vector3 r = new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a));
                    int p = i * Stride;
                    _verts[p] = r * rIn + Vector3.up * _y0;
                    _verts[p + 1] = r * rOut + Vector3.up * _y0;
                    // Repeats the outer floor vertex as the wall base, so the floor and the wall
                    // can carry different alphas there.
                    _verts[p + 2] = r * rOut + Vector3.up * _y0;
                    _verts[p + 3] = r * rOut + Vector3.up * _ym;
                    _verts[p + 4] = r * rOut + Vector3.up * _y1;
                    // The inner floor edge is transparent, so the band fades toward the center.
                    _cols[p] = new Color(c.r, c.g, c.b, 0f);
                    _cols[p + 1] = new Color(c.r, c.g, c.b, _floorA * fade);
                    _cols[p + 2] = new Color(c.r, c.g, c.b, _wallA[0] * fade);
                    // The wall's middle row uses the color pulled 35% toward white, as a
                    // highlight.
                    _cols[p + 3] = new Color(cw.r, cw.g, cw.b, _wallA[1] * fade);
                    _cols[p + 4] = new Color(c.r, c.g, c.b, _wallA[2] * fade);
                }
                _mesh.vertices = _verts;
                _mesh.colors = _cols;
                // The radius changes every frame, so the bounds must be recomputed or culling
                // would use stale bounds.
                _mesh.RecalculateBounds();
            }
        }
    }
}
