/*
 * Draws the boss phase's ring telegraphs, moving ring waves and scream-charge effects from
 * numbered events, each tied to an integer id. Each static class keeps id-keyed dictionaries so
 * later events can find, replace or end the object an earlier event made, and ClearAll tears
 * everything down. Every spawned object also self-destructs after a lifetime capped at 60 s, so
 * the dictionaries can hold destroyed entries, which Prune drops before new spawns. A ring warning
 * stores its position and direction in its GameObject, and the later fire event reads them back.
 * RingWave draws either a bundle prefab driven by shader properties or a procedural mesh rebuilt
 * every frame.
 */
using System.Collections.Generic;
using Rift.Arena;
using Rift.Audio;
using Rift.Boss;
using Rift.Boss.Skills;
using Rift.Config;
using UnityEngine;

namespace Rift.VFX
{
    /// <summary>
    /// Echo's two direction rings. A warning marks the up or down ring
    /// with an annular telegraph (inner + outer line at the origin and a
    /// pulsing fill), then a wave travels outward and despawns at its max
    /// radius.
    /// </summary>
    internal static class MistPhase3RingVFX
    {
        private static readonly Color DownColor = new Color(0.90f, 0.22f, 0.50f); // down ring
        private static readonly Color UpColor = new Color(0.45f, 0.72f, 1.00f); // up ring
        private static readonly Color PullColor = new Color(0.62f, 0.30f, 0.85f); // contracting pull ring
        /// <summary>
        /// Live warning telegraphs by event id; an entry is removed when its ring fires or ends.
        /// </summary>
        private static readonly Dictionary<int, GameObject> Warns = new Dictionary<int, GameObject>();
        /// <summary>
        /// Live waves by event id, shared by the sweep, pull and healer waves; a healer wave's
        /// upper ring sits under the key -id-1, which is negative for any id of 0 or more.
        /// </summary>
        private static readonly Dictionary<int, RingWave> Waves = new Dictionary<int, RingWave>();
        // Tint of the outward healer waves.
        private static readonly Color Unavoidable = new Color(0.95f, 0.20f, 0.65f);
        /// <summary>
        /// Routes a ring event by its type code and returns the new object, or null for the end
        /// event and for unknown codes.
        /// </summary>
        internal static GameObject Event(BossPhaseController owner, int id, int type, Vector3 pos, float f)
        {
            switch (type)
            {
                // 70 → warning, f > 0.5 = up ring.
                case 70: return Warn(owner, id, pos, f > 0.5f);
                // 71 → expanding ring, f = speed.
                case 71: return Fire(owner, id, pos, f);
                // 72 → ring end.
                case 72:
                    // An end event clears both a pending warning and a running wave for the id, so
                    // it also works when the ring never fired.
                    KillWarn(id);
                    RingWave wave;
                    if (Waves.TryGetValue(id, out wave))
                    {
                        Waves.Remove(id);
                        // End(true) fades the wave out, so an f below 0.5 fades it and any larger
                        // f removes it at once.
                        if (wave != null) wave.End(f < 0.5f);
                    }
                    return null;
            }
            return null;
        }

        /// <summary>
        /// Destroys every tracked warning and wave, skipping entries Unity has already destroyed,
        /// then empties both maps.
        /// </summary>
        internal static void ClearAll()
        {
            foreach (GameObject warn in Warns.Values) if (warn != null) Object.Destroy(warn);
            Warns.Clear();
            foreach (RingWave wave in Waves.Values) if (wave != null) Object.Destroy(wave.gameObject);
            Waves.Clear();
        }

        /// <summary>
        /// Drops entries whose object is destroyed; because T is constrained to UnityEngine.Object,
        /// the == null test uses Unity's equality and so catches destroyed objects. Keys are
        /// gathered first because a dictionary cannot change while it is being enumerated.
        /// </summary>
        private static void Prune<T>(Dictionary<int, T> dict) where T : UnityEngine.Object
        {
            List<int> dead = null;
            foreach (KeyValuePair<int, T> e in dict) if (e.Value == null) (dead ?? (dead = new List<int>())).Add(e.Key);
            if (dead != null) foreach (int k in dead) dict.Remove(k);
        }

        /// <summary>
        /// Removes the id's warning from the map and destroys it if it still exists; an unknown id
        /// does nothing.
        /// </summary>
        private static void KillWarn(int id)
        {
            GameObject warn;
            if (Warns.TryGetValue(id, out warn))
            {
                Warns.Remove(id);
                if (warn != null) Object.Destroy(warn);
            }
        }

        /// <summary>
        /// Replaces any warning already held under this id, so repeating a warning event never
        /// leaves two telegraphs.
        /// </summary>
        private static GameObject Warn(BossPhaseController owner, int id, Vector3 pos, bool up)
        {
            Prune(Warns);
            KillWarn(id);
            Dictionary<string, object> p = owner.PhaseParams("mist_sweep_rings");
            // Both values are clamped from below; with the defaults the outer line sits at radius
            // 28 and the telegraph lives 2.8 + 0.5 = 3.3 s.
            float end = Mathf.Max(3f, (float)RiftJson.GetNum(p, "waveEndRadius", 28));
            float warning = Mathf.Max(0.5f, (float)RiftJson.GetNum(p, "warningDuration", 2.8)) + 0.5f;
            // Fire reads the direction back from this exact name, so the two names must stay in
            // step with the check there.
            GameObject go = new GameObject(up ? "Rift_MistRingWarnUp" : "Rift_MistRingWarnDown");
            go.transform.position = pos;
            WarnView view = go.AddComponent<WarnView>();
            view.Color = up ? UpColor : DownColor;
            // The inner ring and the fill start at radius 3 and are animated by WarnView, while
            // the outer ring marks where the wave will stop.
            view.Inner = MistVFX.NewRing(go.transform, "Inner", 0.35f, view.Color, 3f, 0.16f);
            view.Outer = MistVFX.NewRing(go.transform, "Outer", 0.25f, view.Color, end, 0.14f);
            GameObject fill = MistVFX.NewDisc(go.transform, "Fill", MistVFX.NewMat(new Color(view.Color.r, view.Color.g, view.Color.b, 0.16f), null), 3f, 0.10f);
            view.FillRenderer = fill.GetComponent<MeshRenderer>();
            GameObject charge = MeadowsBundle.Get("Rift_ShockCharge");
            // The optional charge effect is parented to the telegraph but gets its own 1.6 s
            // lifetime.
            if (charge != null) Object.Destroy(Object.Instantiate(charge, pos, Quaternion.identity, go.transform), 1.6f);
            MistAudio.PlayFogRise(pos);
            Warns[id] = go;
            // Backstop lifetime in case no fire or end event arrives.
            Object.Destroy(go, Mathf.Min(60f, warning));
            return go;
        }

        /// <summary>Contracting wave that travels inward from the start radius to the origin.</summary>
        internal static GameObject Pull(BossPhaseController owner, int id, Vector3 pos, float speed)
        {
            // Any wave already under this id is destroyed before the new one takes its key.
            Prune(Waves);
            RingWave old;
            if (Waves.TryGetValue(id, out old) && old != null) Object.Destroy(old.gameObject);
            Dictionary<string, object> p = owner.PhaseParams("mist_scream");
            // Reads the scream parameters, not the sweep ones; the wave starts at start + width so
            // the whole band begins outside the start radius, for example 28 + 4 = 32 with the
            // defaults.
            float start = Mathf.Max(3f, (float)RiftJson.GetNum(p, "waveStartRadius", 28));
            float width = Mathf.Max(0.5f, (float)RiftJson.GetNum(p, "waveWidth", 4));
            GameObject go = new GameObject("Rift_MistPullWave");
            go.transform.position = pos;
            RingWave wave = go.AddComponent<RingWave>();
            // A contracting, non-up wave; its end radius is used as the starting radius and it
            // shrinks toward the origin, with speed held at 1 or more.
            wave.Setup(false, Mathf.Max(1f, speed), start + width, width, 1f, true);
            Waves[id] = wave;
            MistAudio.PlayFogRise(pos);
            // Outlives the contraction by 4 s, for example 32 / 8 + 4 = 8 s at speed 8; RingWave
            // normally destroys itself earlier when its radius reaches zero.
            Object.Destroy(go, Mathf.Min(60f, (start + width) / Mathf.Max(1f, speed) + 4f));
            return go;
        }

        /// <summary>
        /// Turns the id's warning into a moving wave, taking the warning's position and direction
        /// when it still exists; without one the wave is a down ring at the event position.
        /// </summary>
        private static GameObject Fire(BossPhaseController owner, int id, Vector3 pos, float speed)
        {
            Prune(Waves);
            GameObject warn;
            // The name test must run before KillWarn destroys the warning, since the name is the
            // only record of the direction.
            if (Warns.TryGetValue(id, out warn) && warn != null) pos = warn.transform.position;
            bool up = warn != null && warn.name == "Rift_MistRingWarnUp";
            KillWarn(id);
            RingWave old;
            if (Waves.TryGetValue(id, out old) && old != null) Object.Destroy(old.gameObject);
            Dictionary<string, object> p = owner.PhaseParams("mist_sweep_rings");
            float end = Mathf.Max(3f, (float)RiftJson.GetNum(p, "waveEndRadius", 28));
            float width = Mathf.Max(0.5f, (float)RiftJson.GetNum(p, "waveWidth", 4));
            float height = Mathf.Max(0.5f, (float)RiftJson.GetNum(p, "waveHeight", 1.4));
            GameObject go = new GameObject(up ? "Rift_MistRingUp" : "Rift_MistRingDown");
            go.transform.position = pos;
            RingWave wave = go.AddComponent<RingWave>();
            // Unlike the pull wave, this wave expands from the origin and stops at the sweep
            // parameters' end radius.
            wave.Setup(up, Mathf.Max(1f, speed), end, width, height);
            Waves[id] = wave;
            ProceduralAudio.PlayLayeredWarningSfx(pos, 1f);
            GameCamera.instance?.AddShake(pos, 40f, 0.5f, false);
            // With end 28 and speed 10 the timer is 6.8 s, well after the wave removes itself at
            // (28 + 1.5) / 10 = 2.95 s; the 4 s margin covers the 1.5 fade tail for any speed of 1
            // or more.
            Object.Destroy(go, Mathf.Min(60f, end / Mathf.Max(1f, speed) + 4f));
            return go;
        }

        /// <summary>The healer waves: a low and a high tinted ring expanding from the origin to the arena edge.</summary>
        internal static GameObject Outward(BossPhaseController owner, int id, Vector3 pos, float speed)
        {
            // Only the lower wave under id is checked for a prior one; the upper ring's key is
            // written without that check.
            Prune(Waves);
            RingWave old;
            if (Waves.TryGetValue(id, out old) && old != null) Object.Destroy(old.gameObject);
            Dictionary<string, object> p = owner.PhaseParams("mist_sweep_rings");
            ArenaLifecycleComponent arena = MountainSkillCommon.FindArena(pos);
            // The waves run one unit past the arena floor radius, or to 41 when no arena is found
            // near the position.
            float end = (arena != null ? arena.FloorRadius : 40f) + 1f;
            float width = Mathf.Max(0.5f, (float)RiftJson.GetNum(p, "waveWidth", 4));
            GameObject go = new GameObject("Rift_MistHealerWave");
            go.transform.position = pos;
            RingWave wave = go.AddComponent<RingWave>();
            // The lower and upper rings use the same speed, end radius and width and the fixed
            // height 1.4, so they travel together.
            wave.Setup(false, Mathf.Max(1f, speed), end, width, 1.4f);
            wave.SetTint(Unavoidable);
            Waves[id] = wave;
            GameObject topGo = new GameObject("Rift_MistHealerWaveUp");
            topGo.transform.position = pos;
            RingWave top = topGo.AddComponent<RingWave>();
            top.Setup(true, Mathf.Max(1f, speed), end, width, 1.4f);
            top.SetTint(Unavoidable);
            // The -id-1 key keeps the upper ring apart from waves stored under a non-negative id.
            Waves[-id - 1] = top;
            Object.Destroy(topGo, Mathf.Min(60f, end / Mathf.Max(1f, speed) + 4f));
            MistAudio.PlayFogRise(pos);
            Object.Destroy(go, Mathf.Min(60f, end / Mathf.Max(1f, speed) + 4f));
            return go;
        }

        /// <summary>Warning telegraph: pulsing inner ring, faint outer ring at the end radius and a pulsing floor fill.</summary>
        private sealed class WarnView : MonoBehaviour
        {
            /// <summary>
            /// Colour and renderers are assigned by Warn right after AddComponent, before the first
            /// LateUpdate runs.
            /// </summary>
            internal Color Color;
            internal LineRenderer Inner, Outer;
            internal MeshRenderer FillRenderer;
            private float _born;
            private readonly MaterialPropertyBlock _block = new MaterialPropertyBlock();

            /// <summary>
            /// Awake runs during AddComponent, so the animation clock starts when the telegraph is
            /// created.
            /// </summary>
            private void Awake() { _born = Time.time; }

            private void LateUpdate()
            {
                float a = Time.time - _born;
                // 0.4 s fade-in with a pulsing alpha.
                float fade = Mathf.Clamp01(a / 0.4f);
                // pulse swings between 0.30 and 1.00 at 10 rad/s and scales the inner ring and
                // fill alpha.
                float pulse = 0.65f + 0.35f * Mathf.Sin(a * 10f);
                if (Inner != null)
                {
                    Inner.startColor = Inner.endColor = new Color(Color.r, Color.g, Color.b, fade * pulse);
                    // The inner ring's scale breathes between 2.55 and 3.45 on both horizontal
                    // axes at 6 rad/s.
                    Inner.transform.localScale = new Vector3(3f * (1f + 0.15f * Mathf.Sin(a * 6f)), 1f,
                        3f * (1f + 0.15f * Mathf.Sin(a * 6f)));
                }
                if (Outer != null)
                    Outer.startColor = Outer.endColor = new Color(Color.r, Color.g, Color.b, 0.30f * fade);
                if (FillRenderer != null)
                {
                    _block.Clear();
                    // A property block colours only this renderer, with fill alpha up to 0.22 at
                    // full pulse, and leaves the material itself untouched.
                    _block.SetColor("_Color", new Color(Color.r, Color.g, Color.b, 0.22f * fade * pulse));
                    FillRenderer.SetPropertyBlock(_block);
                }
            }
        }

        /// <summary>
        /// An annular wave expanding from (or contracting to) the origin.
        /// Uses the bundle prefab scaled to the end radius when available;
        /// otherwise a procedural mesh with a lower rim, a wall and a top lip.
        /// </summary>
        private sealed class RingWave : MonoBehaviour
        {
            /// <summary>
            /// _contract reverses travel toward the origin; _hasTint makes _tint override the
            /// direction colours.
            /// </summary>
            private bool _up, _contract, _hasTint; private Color _tint;
            private float _speed, _end, _width, _born;
            /// <summary>
            /// Length in seconds of the fade started by End(true).
            /// </summary>
            private const float FadeOut = 0.5f;
            private UnityEngine.MeshRenderer[] _renderers;
            private Mesh _mesh;
            private Vector3[] _verts;
            private Color[] _cols;
            /// <summary>
            /// Fallback band heights for the lower rim, wall middle and lip, plus floor and wall
            /// alphas, all chosen by the direction in BuildFallback.
            /// </summary>
            private float _y0, _ym, _y1;
            private float[] _wallA;
            private float _floorA;

            /// <summary>
            /// Must be called once right after AddComponent; it also restarts the travel clock, and
            /// the chosen render path (prefab renderers or fallback mesh) is fixed here.
            /// </summary>
            internal void Setup(bool up, float speed, float endRadius, float width, float height, bool contract = false)
            {
                _up = up; _contract = contract; _speed = speed; _end = endRadius; _width = width; _born = Time.time;
                var prefab = MistBundle.Get(up ? "Mist_RingWaveUp" : "Mist_RingWaveDown");
                if (prefab != null)
                {
                    var go = Object.Instantiate(prefab, transform);
                    // The prefab sits 0.05 above the origin, which keeps it just over the floor.
                    go.transform.localPosition = new Vector3(0, 0.05f, 0);
                    Transform wave = go.transform.Find("Wave");
                    if (wave != null)
                    {
                        // Only the horizontal axes take the end radius, so the prefab's Wave child
                        // is scaled to span the wave's full reach; an up ring also takes the
                        // height and is raised by one unit.
                        wave.localScale = up
                            ? new Vector3(endRadius, height, endRadius)
                            : new Vector3(endRadius, 1f, endRadius);
                        if (up) wave.localPosition = new Vector3(0, 1f, 0);
                        // Keeping these renderers makes LateUpdate drive the prefab through shader
                        // properties and skip the mesh path.
                        _renderers = wave.GetComponentsInChildren<MeshRenderer>(true);
                        return;
                    }
                    Object.Destroy(go); // prefab without a Wave child: fall through to the mesh shell
                }
                BuildFallback();
            }

            internal void SetTint(Color c) { _hasTint = true; _tint = c; }

            /// <summary>
            /// normal true starts a timed fade of FadeOut seconds and false destroys the wave at
            /// once; a second call while fading is ignored.
            /// </summary>
            internal void End(bool normal)
            {
                if (_endStart >= 0f) return; // already fading
                // 0.5 s fade.
                if (!normal) { Object.Destroy(gameObject); return; }
                _endStart = Time.time;
                // The 0.05 s beyond FadeOut lets the last faded frame draw before removal.
                Object.Destroy(gameObject, FadeOut + 0.05f);
            }

            // ── fallback mesh rings (prefab-less clients only) ──────────────
            // Band stack: lower rim (inner + outer), wall (base, mid, top).
            private const int Wedges = 48, LayerStride = 5;
            /// <summary>
            /// Builds a ring of 48 wedges with 49 columns of five vertices each, the last column
            /// repeating angle zero so the seam closes.
            /// </summary>
            private void BuildFallback()
            {
                // An up ring floats higher with a faint floor and a wall brightest at its middle;
                // a down ring hugs the floor with a strong rim and a wall that fades toward the
                // top.
                if (_up) { _y0 = 1.1f; _ym = 1.7f; _y1 = 2.3f; _floorA = 0.08f; _wallA = new[] { 0f, 0.60f, 0f }; }
                else { _y0 = 0.18f; _ym = 0.50f; _y1 = 0.9f; _floorA = 0.50f; _wallA = new[] { 0.55f, 0.40f, 0f }; }
                _verts = new Vector3[(Wedges + 1) * LayerStride]; _cols = new Color[_verts.Length];
                var tris = new List<int>();
                for (int i = 0; i < Wedges; i++)
                {
                    int a = i * LayerStride, b = a + LayerStride;
                    // Each wedge gets three quads, 18 indices: the floor band between vertices 0
                    // and 1, then wall quads 2 to 3 and 3 to 4; vertices 1 and 2 share a position,
                    // so no quad joins them.
                    tris.AddRange(new[] { a, a + 1, b + 1, a, b + 1, b, a + 2, a + 3, b + 3, a + 2, b + 3, b + 2, a + 3, a + 4, b + 4, a + 3, b + 4, b + 3 });
                }
                // Marked dynamic because Refresh rewrites every vertex each frame.
                _mesh = new Mesh { name = "Rift_MistRing" }; _mesh.MarkDynamic();
                _mesh.vertices = _verts; _mesh.SetTriangles(tris, 0);
                gameObject.AddComponent<MeshFilter>().sharedMesh = _mesh;
                gameObject.AddComponent<MeshRenderer>().sharedMaterial = MistVFX.LineMat();
                // Fills positions and colours once at radius 0 with full alpha before the first
                // frame.
                Refresh(0f, 1f);
            }

            /// <summary>
            /// The fallback mesh is created at runtime by this component, so it is destroyed with
            /// it.
            /// </summary>
            private void OnDestroy() { if (_mesh != null) Object.Destroy(_mesh); }

            private void LateUpdate()
            {
                // Distance travelled since Setup; an expanding wave's outer radius grows at _speed
                // units per second.
                float rOut = _speed * (Time.time - _born);
                // Full strength until the radius reaches _end, then a linear fade to zero over the
                // next 1.5 units; with end 28 the fade is 0.5 at radius 28.75.
                float fade = Mathf.Clamp01((_end + 1.5f - rOut) / 1.5f);
                // A contracting wave swaps to radius _end minus the distance travelled and fades
                // over its last 1.5 units before the origin.
                if (_contract) { rOut = _end - rOut; fade = Mathf.Clamp01(rOut / 1.5f); }
                // After End(true), the fade is scaled down further, reaching zero FadeOut seconds
                // later.
                if (_endStart >= 0f) fade *= 1f - Mathf.Clamp01((Time.time - _endStart) / FadeOut);
                // Despawn test matching the two fade ranges: zero radius when contracting, _end +
                // 1.5 when expanding.
                if (_contract ? rOut <= 0f : rOut >= _end + 1.5f) { Object.Destroy(gameObject); return; }
                if (_renderers != null)
                {
                    // The prefab path hands the radius, width, maximum radius and fade to every
                    // renderer through one shared property block.
                    _block.Clear(); _block.SetFloat("_Radius", rOut); _block.SetFloat("_Width", _width);
                    _block.SetFloat("_MaxRadius", _end); _block.SetFloat("_Fade", fade);
                    // The tint overrides all; without one, pull waves use the pull colour and
                    // others their direction colour.
                    Color c = _hasTint ? _tint : (_contract ? PullColor : (_up ? UpColor : DownColor));
                    _block.SetColor("_Color", c);
                    foreach (var r in _renderers) if (r != null) r.SetPropertyBlock(_block);
                    return;
                }
                Refresh(rOut, fade);
            }

            /// <summary>
            /// Rewrites every fallback vertex position and colour for the current outer radius and
            /// fade.
            /// </summary>
            private void Refresh(float rOut, float fade)
            {
                Color baseC = _hasTint ? _tint : (_contract ? PullColor : (_up ? UpColor : DownColor));
                // The wall's middle vertex uses a colour 35% of the way to white, giving the wall
                // a lighter band.
                Color lite = Color.Lerp(baseC, Color.white, 0.35f);
                // The floor band spans width inward from the outer edge but never crosses the
                // centre; with rOut 2 and width 4, rIn is 0 and the band becomes a full disc.
                float rIn = Mathf.Max(0f, rOut - _width);
                for (int i = 0; i <= Wedges; i++)
                {
                    float a = i / (float)Wedges * Mathf.PI * 2f;
                    Vector3 dir = new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a));
                    int o = i * LayerStride;
                    _verts[o]     = dir * rIn  + Vector3.up * _y0;  // lower rim, inner
                    _verts[o + 1] = dir * rOut + Vector3.up * _y0;  // lower rim, outer
                    _verts[o + 2] = dir * rOut + Vector3.up * _y0;  // wall base (shares foot)
                    _verts[o + 3] = dir * rOut + Vector3.up * _ym;  // wall, mid
                    _verts[o + 4] = dir * rOut + Vector3.up * _y1;  // lip/top
                    // The inner rim vertex is fully transparent, so the floor band fades from its
                    // outer edge inward.
                    _cols[o]     = new Color(baseC.r, baseC.g, baseC.b, 0f);
                    _cols[o + 1] = new Color(baseC.r, baseC.g, baseC.b, _floorA * fade);
                    _cols[o + 2] = new Color(baseC.r, baseC.g, baseC.b, _wallA[0] * fade);
                    _cols[o + 3] = new Color(lite.r, lite.g, lite.b, _wallA[1] * fade);
                    _cols[o + 4] = new Color(baseC.r, baseC.g, baseC.b, _wallA[2] * fade);
                }
                // Bounds are recalculated so they follow the ring as it grows or shrinks.
                _mesh.vertices = _verts; _mesh.colors = _cols; _mesh.RecalculateBounds();
            }
            /// <summary>
            /// -1 means no fade has started; End sets it to the fade start time.
            /// </summary>
            private float _endStart = -1f;
            private readonly MaterialPropertyBlock _block = new MaterialPropertyBlock();
        }
    }
    /// <summary>
    /// Scream presentation: a growing orb during the charge, a dimmable
    /// light, and the contracting pull ring.
    /// </summary>
    internal static class MistPhase3ScreamVFX
    {
        /// <summary>
        /// Animates the scream charge orb and stops its effects gracefully when the charge is
        /// cancelled.
        /// </summary>
        private sealed class ChargeView : MonoBehaviour
        {
            internal float Charge;
            internal float Born;
            internal GameObject Fx;
            internal Transform Orb;
            private bool _stopped;

            /// <summary>
            /// Runs its teardown only once, stopping particle emission so live particles can
            /// finish, hiding mesh renderers and removing the object 1.5 s later.
            /// </summary>
            internal void Stop()
            {
                if (_stopped) return;
                _stopped = true;
                if (Fx != null)
                {
                    foreach (ParticleSystem p in Fx.GetComponentsInChildren<ParticleSystem>(true))
                        p.Stop(true, UnityEngine.ParticleSystemStopBehavior.StopEmitting);
                    foreach (MeshRenderer r in Fx.GetComponentsInChildren<MeshRenderer>(true)) r.enabled = false;
                }
                Object.Destroy(gameObject, 1.5f);
            }

            private void LateUpdate()
            {
                if (_stopped || Orb == null) return;
                // Charge progress from 0 to 1; Charge is at least 0.1 when set by BeginCharge, so
                // the division is safe.
                float p = Mathf.Clamp01((Time.time - Born) / Charge);
                // The orb grows from 0.5 to 2.2 over the charge and stays at 2.2 afterwards,
                // wobbling between 80% and 100% of that at 14 rad/s.
                Orb.localScale = Vector3.one * Mathf.Lerp(0.5f, 2.2f, p) * (0.9f + 0.1f * Mathf.Sin((Time.time - Born) * 14f));
            }
        }

        /// <summary>
        /// Live charges and dim lights by event id, kept apart from the ring maps.
        /// </summary>
        private static readonly Dictionary<int, ChargeView> Charges = new Dictionary<int, ChargeView>();
        private static readonly Dictionary<int, GameObject> Lights = new Dictionary<int, GameObject>();
        internal static void ClearAll()
        {
            foreach (GameObject light in Lights.Values) if (light != null) Object.Destroy(light);
            Lights.Clear();
            foreach (ChargeView charge in Charges.Values) if (charge != null) Object.Destroy(charge.gameObject);
            Charges.Clear();
        }

        /// <summary>
        /// Routes scream events; the pull wave and its end go through the ring class, so they share
        /// its Waves map, and the pull end also clears any ring warning that uses the same id.
        /// </summary>
        internal static GameObject Event(BossPhaseController owner, int id, int type, Vector3 pos, float f)
        {
            switch (type)
            {
                // 80 → charge begins, f = charge seconds.
                case 80: return BeginCharge(id, pos, f);
                // 81 → charge cancelled.
                case 81:
                    ChargeView cancel;
                    // A cancel removes the entry before stopping it, so the stopping view is no
                    // longer tracked and a repeat cancel does nothing.
                    if (Charges.TryGetValue(id, out cancel)) { Charges.Remove(id); if (cancel != null) cancel.Stop(); }
                    return null;
                // 82 → contracting pull wave.
                case 82: return MistPhase3RingVFX.Pull(owner, id, pos, f);
                // 83 → pull wave end.
                case 83: return MistPhase3RingVFX.Event(owner, id, 72, pos, f);
                // 84 = create the dim light, 85 = relight it.
                case 84:
                    Prune(Lights);
                    // The new light is made before any prior light under this id is destroyed,
                    // then takes its key.
                    GameObject light = MistVFX.CreateDimLight(pos, f);
                    GameObject priorDimmed;
                    if (Lights.TryGetValue(id, out priorDimmed) && priorDimmed != null) UnityEngine.Object.Destroy(priorDimmed);
                    Lights[id] = light;
                    return light;
                case 85:
                    GameObject dim;
                    // Relighting an id with no live light does nothing and plays no sound.
                    if (Lights.TryGetValue(id, out dim) && dim != null)
                    {
                        MistVFX.IgniteLight(dim);
                        MistAudio.PlayLightOn(dim.transform.position);
                    }
                    return null;
                // 86 → light ends; f > 0.5 destroys it at once, otherwise it fades.
                case 86:
                    GameObject gone;
                    if (Lights.TryGetValue(id, out gone))
                    {
                        // The entry is removed even if its light is already destroyed.
                        Lights.Remove(id);
                        if (gone != null)
                        {
                            if (f > 0.5f) UnityEngine.Object.Destroy(gone);
                            else MistVFX.FadeLight(gone);
                        }
                    }
                    return null;
                // 87 → fog peak with camera shake, 88 → fog rise.
                case 87:
                    MistAudio.PlayFogPeak(pos);
                    // Same shake as a fired sweep ring: radius 40 and strength 0.5.
                    GameCamera.instance?.AddShake(pos, 40f, 0.5f, false);
                    return null;
                case 88: MistAudio.PlayFogRise(pos); return null;
            }
            return null;
        }

        private static void Prune<T>(Dictionary<int, T> dict) where T : UnityEngine.Object
        {
            List<int> dead = null;
            foreach (KeyValuePair<int, T> e in dict) if (e.Value == null) (dead ?? (dead = new List<int>())).Add(e.Key);
            if (dead != null) foreach (int k in dead) dict.Remove(k);
        }

        /// <summary>
        /// Starts a charge view, replacing at once any prior one under the same id without its
        /// graceful stop.
        /// </summary>
        private static GameObject BeginCharge(int id, Vector3 pos, float charge)
        {
            Prune(Charges);
            ChargeView prior;
            if (Charges.TryGetValue(id, out prior) && prior != null) Object.Destroy(prior.gameObject);
            GameObject go = new GameObject("Rift_MistScreamCharge");
            go.transform.position = pos;
            ChargeView view = go.AddComponent<ChargeView>();
            // The lower bound of 0.1 s keeps the orb's growth division away from zero.
            view.Charge = Mathf.Max(0.1f, charge);
            // The effect factory also returns the orb transform that LateUpdate scales.
            view.Fx = MistPhase3VFX.NewChargeFx(go.transform, out view.Orb);
            view.Born = Time.time;
            MistAudio.PlayFogRise(pos);
            Charges[id] = view;
            // A backstop lifetime of the charge plus 10 s, capped at 60 s, in case no cancel
            // arrives.
            Object.Destroy(go, Mathf.Min(60f, view.Charge + 10f));
            return go;
        }
    }
}
