/*
 * Builds the client-side visuals and local-player checks for a set of swamp boss mechanics: rising
 * pillars, a fan-shaped ground shadow, a rising and receding flood plane, a rotating rope of bars
 * the player must jump, and a rotating sector beam. Each mechanic is a MonoBehaviour made by a
 * factory or set up by its caller, and it then runs itself from Time.time in a coroutine or
 * Update. Visuals come from prefabs fetched by name through SwampBundle. When the prefab or a
 * child is missing, they fall back to primitives or generated meshes. The rope and the beam both
 * take their angle from a BoneCycleMath segment profile that starts after a warn delay, and both
 * raise cues ahead of a reversal.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace Rift.VFX
{
    internal static class SwampPhase3Gimmicks
    {
        /// <summary>
        /// Fixed phase lengths for the pillar routine. The rope view also reuses these: it rises
        /// over SinkSeconds, sinks over RiseSeconds, and uses SinkSeconds as the factor in its cue
        /// reset.
        /// </summary>
        private const float WarnSeconds = 1f, RiseSeconds = 1.2f, SinkSeconds = 1.5f;
        /// <summary>
        /// Cached shader id for _Intensity. BrightenRim and the beam floor materials use it to
        /// avoid a string lookup on each call.
        /// </summary>
        private static readonly int IntensityId = Shader.PropertyToID("_Intensity");

        /// <summary>
        /// Creates a pillar root at floorPos and starts its lifecycle at once. Kind 0 is a rock
        /// that gets a vertical beam. Any other kind is a step whose Top takes topColor. The
        /// returned view lets the caller end the hold early with Sink.
        /// </summary>
        internal static PillarView Pillar(Boss.BossPhaseController host, int kind, Vector3 floorPos,
            float radius, float height, float lifetime, Color topColor)
        {
            GameObject go = new GameObject(kind == 0 ? "Rift_P3Rock" : "Rift_P3Step");
            go.transform.position = floorPos;
            PillarView v = go.AddComponent<PillarView>();
            v.Init(kind, radius, height, lifetime, topColor);
            return v;
        }

        /// <summary>
        /// Runs one pillar through warning, rise with a solid collider, hold, sink and
        /// self-destruction. The root never moves. Only its children are offset, through SetOffset.
        /// </summary>
        internal sealed class PillarView : MonoBehaviour
        {
            /// <summary>
            /// _unitH is both the divisor for the visual's vertical stretch (_scaleY = _height /
            /// _unitH) and the rest height of the Top child in SetOffset.
            /// </summary>
            private int _kind; private float _radius, _height, _lifetime, _unitH, _scaleY;
            private GameObject _warn, _collider, _visual;
            private UnityEngine.Transform _body, _top, _rim;
            private LineRenderer _ring;
            private bool _sink;
            private Material _dissolve;
            /// <summary>
            /// Stays 0 until the rise finishes, then becomes 1 and is never reset.
            /// </summary>
            internal float Rising;

            internal void Init(int kind, float radius, float height, float lifetime, Color topColor)
            {
                _kind = kind; _radius = radius; _height = height; _lifetime = lifetime;
                // Example: a rock with height 7 gets _unitH 3.5, so its visual is stretched by a
                // _scaleY of 2. A step of height 2 gets a _scaleY of 2 as well.
                _unitH = kind == 0 ? 3.5f : 1f;
                // StartCoroutine runs Routine synchronously up to its first yield, so every field
                // must be assigned before this line.
                StartCoroutine(Routine(topColor));
            }

            /// <summary>
            /// Only sets a flag. The hold loop checks it each frame, so a call during the warning
            /// or the rise takes effect as soon as the hold begins, and the sink still plays in
            /// full.
            /// </summary>
            internal void Sink() { _sink = true; }

            /// <summary>
            /// Doubles _Intensity but never lets it fall below 3. For example, 1 becomes 3 and 2.5
            /// becomes 5. It then forces the _Color alpha to 1 and keeps its RGB.
            /// </summary>
            private static void BrightenRim(Material m)
            {
                if (m == null) return;
                if (m.HasProperty(IntensityId)) m.SetFloat(IntensityId, Mathf.Max(m.GetFloat(IntensityId) * 2f, 3f));
                if (m.HasProperty("_Color")) { Color c = m.GetColor("_Color"); c.a = 1f; m.SetColor("_Color", c); }
            }

            /// <summary>
            /// Draws a teal vertical line in local space from just above the floor to 12 units
            /// above the pillar top, fading to alpha 0 at the top end. The base width is a third of
            /// the radius but at least 0.3: radius 2 gives 0.6, and radius 0.5 gives 0.3.
            /// </summary>
            private void Beam()
            {
                GameObject b = new GameObject("Rift_P3RockBeam");
                b.transform.SetParent(transform, false);
                LineRenderer l = b.AddComponent<LineRenderer>();
                l.useWorldSpace = false; l.positionCount = 2;
                l.SetPosition(0, new Vector3(0f, 0.05f, 0f));
                l.SetPosition(1, new Vector3(0f, _height + 12f, 0f));
                l.startWidth = Mathf.Max(0.3f, _radius * 0.3f); l.endWidth = 0.08f;
                l.sharedMaterial = MistVFX.LineMat();
                l.startColor = new Color(SwampPhase3PrefabVFX.Teal.r, SwampPhase3PrefabVFX.Teal.g, SwampPhase3PrefabVFX.Teal.b, 0.75f);
                l.endColor = new Color(SwampPhase3PrefabVFX.Teal.r, SwampPhase3PrefabVFX.Teal.g, SwampPhase3PrefabVFX.Teal.b, 0f);
            }

            private IEnumerator Routine(Color topColor)
            {
                Vector3 floor = transform.position;
                string name = _kind == 0 ? "Rift_BoneRock" : "Rift_BoneStep";
                // This local unitH is the prefab's horizontal size per unit, which is separate
                // from the field _unitH. A rock of radius 2.4 gets an x/z scale of 2.4 / 1.2 = 2.
                float unitH = _kind == 0 ? 1.2f : 1.3f;
                _scaleY = _height / _unitH;
                GameObject bundle = SwampBundle.Get(name);
                if (bundle != null)
                {
                    _visual = Instantiate(bundle, transform);
                    _visual.transform.localPosition = Vector3.zero;
                    _visual.transform.localScale = new Vector3(_radius / unitH, _scaleY, _radius / unitH);
                    _body = _visual.transform.Find("Body");
                    _top = _visual.transform.Find("Top");
                    _rim = _visual.transform.Find("RimGlow");
                    // Counter-scales Top in Y so it keeps its authored thickness inside the
                    // stretched visual. The Max guards against a zero height.
                    if (_top != null) _top.localScale = new Vector3(1f, 1f / Mathf.Max(0.01f, _scaleY), 1f);
                    _warn = _visual.transform.Find("WarnDecal") != null ? _visual.transform.Find("WarnDecal").gameObject : null;
                    // These effects start hidden and are switched on at the start of the rise and
                    // the start of the sink.
                    foreach (string fx in new[] { "RiseBurst", "SinkDust" })
                        SwampJarPrefabVFX.SetChildActive(_visual, fx, false);

                    if (_body != null)
                    {
                        Renderer r = _body.GetComponent<Renderer>();
                        // A per-visual material instance used for the _Dissolve fade. Move writes
                        // to it only while sinking.
                        if (r != null) _dissolve = SwampMaterialTrack.Instance(_visual, r);
                    }
                    if (_top != null && _kind == 1)
                    {
                        Renderer r = _top.GetComponent<Renderer>();
                        if (r != null) SwampJarPrefabVFX.SetCol(SwampMaterialTrack.Instance(_visual, r), topColor);
                    }
                    if (_kind == 0 && _rim != null)
                    {
                        Renderer r = _rim.GetComponent<Renderer>();
                        if (r != null) BrightenRim(SwampMaterialTrack.Instance(_visual, r));
                    }
                    // Starts the visual a full height below its rest pose, so the pillar begins
                    // buried. _collider is still null here, so only visual children move.
                    SetOffset(-_height);
                }
                else
                {
                    // 번들로드 실패: 펄스 링만 표시
                    GameObject ring = ProceduralVFX.CreateExpandingRing(this, floor, _radius, _radius,
                        new Color(0.9f, 0.9f, 0.6f, 0.8f), 1f, 0.12f, 0f);
                    // The fallback ring is reparented while keeping its world position. It is
                    // stored as _warn so the warning step destroys it.
                    if (ring != null) { ring.transform.SetParent(transform, true); _warn = ring; }
                }
                yield return new WaitForSeconds(WarnSeconds);
                // The Unity null check detects that the pillar was destroyed during the warning
                // wait.
                if (this == null) yield break;
                // The fallback ring is a standalone object and is destroyed. The prefab's
                // WarnDecal belongs to _visual, so it is only hidden.
                if (_warn != null && bundle == null) Destroy(_warn); else if (_warn != null) _warn.SetActive(false);
                // The cylinder primitive supplies a mesh. Its default collider is removed and
                // replaced by a MeshCollider built from the same mesh.
                _collider = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
                Mesh mesh = _collider.GetComponent<MeshFilter>().sharedMesh;
                Destroy(_collider.GetComponent<Collider>());
                _collider.name = "Pillar";
                _collider.transform.SetParent(transform, false);
                // The Unity cylinder is 2 tall with radius 0.5, so scale (2r, h/2, 2r) gives
                // radius r and height h. For example, r 1.5 and h 6 give scale (3, 3, 3).
                _collider.transform.localScale = new Vector3(_radius * 2f, _height / 2f, _radius * 2f);
                MeshRenderer mr = _collider.GetComponent<MeshRenderer>();
                // With the prefab present, the cylinder is invisible and serves only as the
                // collision shape.
                if (bundle != null) mr.enabled = false;
                else
                {
                    Color body = _kind == 0 ? new Color(0.62f, 0.78f, 0.72f, 1f) : SwampPhase3PrefabVFX.Ivory;
                    mr.sharedMaterial = SwampJarPrefabVFX.Mat(gameObject, body);
                    // Only fallback steps get a coloured ring marking their top. It sits 3 cm
                    // above the pillar height.
                    _ring = _kind == 1 ? SwampJarPrefabVFX.Ring(transform, "TopRing", _radius * 0.8f, 0.12f, topColor, _height + 0.03f) : null;
                }
                MeshCollider col = _collider.AddComponent<MeshCollider>();
                col.sharedMesh = mesh;
                // A kinematic body lets the collider be moved every frame by its transform without
                // physics pushing it.
                Rigidbody rb = _collider.AddComponent<Rigidbody>();
                rb.isKinematic = true;
                _collider.layer = LayerMask.NameToLayer("static_solid");

                if (_visual != null) SwampJarPrefabVFX.SetChildActive(_visual, "RiseBurst", true);
                if (_kind == 0) Beam();
                // Raises everything from -height to rest over 1.2 s. The collider rises with the
                // visual, so anything standing on it is lifted.
                yield return Move(-_height, 0f, RiseSeconds);
                Rising = 1f;

                // The hold is whatever remains of lifetime after the three fixed phases. For
                // example, lifetime 10 gives 10 - 1 - 1.2 - 1.5 = 6.3 s. Any lifetime under 3.7
                // gives no hold, so the pillar then lives 3.7 s.
                float life = Mathf.Max(0f, _lifetime - WarnSeconds - RiseSeconds - SinkSeconds);
                for (float t = 0f; t < life && !_sink; t += Time.deltaTime) yield return null;
                if (_visual != null)
                {
                    SwampJarPrefabVFX.SetChildActive(_visual, "SinkDust", true);
                }
                // Moving downward is what makes Move drive the dissolve from 0 to 1.
                yield return Move(0f, -_height, SinkSeconds);
                // Guards against the object already being destroyed during the sink.
                if (this != null) Destroy(gameObject);
            }

            /// <summary>
            /// Eases from one offset to another with SmoothStep. For example, at a quarter of the
            /// time k = 0.25² × (3 − 0.5) = 0.15625. The loop can stop just short of the end, so
            /// the last SetOffset snaps exactly to the target.
            /// </summary>
            private IEnumerator Move(float from, float to, float seconds)
            {
                for (float t = 0f; t <= seconds; t += Time.deltaTime)
                {
                    float k = Mathf.SmoothStep(0f, 1f, t / seconds);
                    SetOffset(Mathf.Lerp(from, to, k));
                    // Only a downward move (the sink) touches the dissolve. It follows the same
                    // eased k, from 0 to 1.
                    if (_dissolve != null && to < from) // 침하에서만 재질
                        SwampJarPrefabVFX.SetFloat(_dissolve, Shader.PropertyToID("_Dissolve"), k);
                    yield return null;
                }
                SetOffset(to);
            }

            /// <summary>
            /// The offset is in world units from the rest pose, where negative means buried. The
            /// collider's pivot is at its centre, hence the h/2 term. Body, Rim and Top live under
            /// a visual stretched by _scaleY, so their offset is divided by it. For example, with
            /// rock height 7 and _scaleY 2, an offset of -7 becomes a local -3.5, which is -7 in
            /// world units.
            /// </summary>
            private void SetOffset(float off)
            {
                if (_collider != null) _collider.transform.localPosition = new Vector3(0f, _height / 2f + off, 0f);
                if (_body != null) _body.localPosition = new Vector3(0f, off / Mathf.Max(0.01f, _scaleY), 0f);
                if (_rim != null) _rim.localPosition = new Vector3(0f, off / Mathf.Max(0.01f, _scaleY), 0f);
                if (_top != null) _top.localPosition = new Vector3(0f, _unitH + off / Mathf.Max(0.01f, _scaleY), 0f);
                if (_ring != null) _ring.transform.localPosition = new Vector3(0f, _height + off + 0.03f, 0f);
            }
        }

        /// <summary>
        /// Builds a flat strip on the floor that starts at the circle of radius r around c and runs
        /// maxLen further, along rays from s. It widens with distance like a shadow that c casts
        /// from s. Returns null if s and c are less than 0.5 apart horizontally.
        /// </summary>
        internal static ShadowFade Shadow(Vector3 s, Vector3 c, float r, float floorY, float maxLen)
        {
            Vector2 a = new Vector2(s.x, s.z), b = new Vector2(c.x, c.z);
            Vector2 dir = (b - a); float len = dir.magnitude; if (len < 0.5f) return null;
            // f is the unit direction from s to c, and n is its left-hand perpendicular.
            Vector2 f = dir / len, n = new Vector2(-f.y, f.x);
            Vector2 p0 = b + n * r, p1 = b - n * r;
            // The far corners are pushed maxLen along rays from s through p0 and p1. Because those
            // rays diverge, the far edge is wider than the near edge.
            Vector2 e0 = p0 + (p0 - a).normalized * maxLen, e1 = p1 + (p1 - a).normalized * maxLen;
            // Lifted 3 cm above floorY so it does not fight with the floor surface for depth.
            float y = floorY + 0.03f;
            Mesh mesh = new Mesh(); mesh.name = "Rift_BreathShadow";
            // Splits each edge into three strips: a 12% side fade, a 76% core, and another 12%
            // side fade.
            float[] t = { 0f, 0.12f, 0.88f, 1f };
            Vector3[] verts = new Vector3[8]; Color[] cols = new Color[8];
            for (int ring = 0; ring < 2; ring++)
                for (int k = 0; k < 4; k++)
                {
                    Vector2 a0 = ring == 0 ? p0 : e0, a1 = ring == 0 ? p1 : e1;
                    Vector2 p = Vector2.Lerp(a0, a1, t[k]);
                    verts[ring * 4 + k] = new Vector3(p.x, y, p.y);
                    bool edge = k == 0 || k == 3;
                    // The outer side vertices get alpha 0. Core vertices get 1 at the near edge
                    // and 0.5 at the far edge, so the shadow fades sideways and along its length.
                    cols[ring * 4 + k] = new Color(1f, 1f, 1f, edge ? 0f : (ring == 0 ? 1f : 0.5f));
                }
            var tris = new List<int>();
            for (int seg = 0; seg < 3; seg++)
            {
                // Near-edge vertices are 0–3 and far-edge vertices are 4–7. Each of the three
                // strips is emitted with both windings, so it shows from above and from below.
                int o = seg, i = seg + 1, oO = 4 + seg + 1, iO = 4 + seg;
                tris.AddRange(new[] { o, i, oO, o, oO, iO, oO, i, o, iO, oO, o });
            }
            mesh.vertices = verts; mesh.colors = cols; mesh.triangles = tris.ToArray(); mesh.RecalculateBounds();

            GameObject go = new GameObject("Rift_P3Shadow");
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            ShadowFade v = go.AddComponent<ShadowFade>();
            Material mat = null;
            GameObject bundle = SwampBundle.Get("Rift_BreathShadow");
            // Uses the prefab's Decal material as a template. The copy lets the fade change this
            // shadow's colour without touching the shared prefab material.
            var decal = bundle != null ? bundle.transform.Find("Decal") : null;
            Renderer pr = decal != null ? decal.GetComponent<Renderer>() : null;
            MeshRenderer fade = go.AddComponent<MeshRenderer>();
            if (pr != null && pr.sharedMaterial != null)
            {
                mat = new Material(pr.sharedMaterial);
                fade.sharedMaterial = mat; // Instantiate: 감쇠 색은 이 인스턴스만
                v.Mat = mat;
            }
            else v.Mat = fade.sharedMaterial = MistVFX.NewMat(new Color(SwampPhase3PrefabVFX.Teal.r, SwampPhase3PrefabVFX.Teal.g, SwampPhase3PrefabVFX.Teal.b, 0f));
            // Applies alpha 0 immediately so the shadow starts invisible. The caller raises Target
            // to fade it in.
            v.Own = true; v.Alpha = 0f; v.Apply(); v.MeshRef = mesh;
            return v;
        }

        /// <summary>
        /// Moves Alpha toward Target every frame and writes it into Mat as the teal colour. Flash
        /// briefly boosts the alpha. On destroy it releases the mesh it was given, and the material
        /// when it owns it.
        /// </summary>
        internal sealed class ShadowFade : MonoBehaviour
        {
            internal Material Mat;
            internal Mesh MeshRef;
            internal bool Own;
            internal float Alpha, Target;
            private float _flashUntil;
            internal void Apply()
            {
                if (Mat == null) return;
                // During a flash the alpha gets +0.3, capped at 0.7. For example, 0.2 becomes 0.5,
                // and 0.5 becomes 0.7.
                float a = Time.time < _flashUntil ? Mathf.Min(0.7f, Alpha + 0.3f) : Alpha;
                SwampJarPrefabVFX.SetCol(Mat, new Color(SwampPhase3PrefabVFX.Teal.r, SwampPhase3PrefabVFX.Teal.g, SwampPhase3PrefabVFX.Teal.b, a));
            }
            internal void Flash() { _flashUntil = Time.time + 0.2f; }
            private void Update()
            {
                // The rate is 0.35 / 0.4 = 0.875 per second, so a full 0 to 1 fade takes about
                // 1.14 s.
                Alpha = Mathf.MoveTowards(Alpha, Target, Time.deltaTime * 0.35f / 0.4f);
                Apply();
            }
            private void OnDestroy()
            {
                if (Own && Mat != null) Destroy(Mat);
                if (MeshRef != null) Destroy(MeshRef);
            }
        }

        /// <summary>
        /// Raises a water plane from just under FloorY to FloorY + Level, then later lowers it
        /// below the floor while fading it. Water and Surge must be assigned before Begin, because
        /// Begin reads Water's alpha and shows Surge.
        /// </summary>
        internal sealed class FloodView : MonoBehaviour
        {
            internal float FloorY, Level;
            internal Material Water;
            internal GameObject Surge;
            private float _y, _alpha, _targetY, _targetAlpha, _speedY;
            private float _maxAlpha = 0.6f;
            internal void Begin(float floorY, float level, float rise)
            {
                FloorY = floorY; Level = level;
                // The peak alpha comes from the water material's own colour. If the material has
                // no colour property, the default 0.6 stays.
                if (Water != null && Water.HasProperty(SwampJarPrefabVFX.Color_))
                    _maxAlpha = Water.GetColor(SwampJarPrefabVFX.Color_).a;
                // Starts 5 cm below the floor. The speed covers level + 0.05 in rise seconds, with
                // at least 0.5 s. For example, level 1.5 and rise 2 give 0.775 units per second.
                _y = floorY - 0.05f; _alpha = 1f;
                _targetY = floorY + level; _targetAlpha = 1f;
                _speedY = (level + 0.05f) / Mathf.Max(0.5f, rise);
                // Invoke finds StopSurge by its name string, so renaming that method silently
                // stops the surge from being turned off.
                if (Surge != null) { Surge.SetActive(true); Invoke("StopSurge", rise); }
                transform.position = new Vector3(transform.position.x, _y, transform.position.z);
            }
            private void StopSurge() { if (Surge != null) Surge.SetActive(false); }
            /// <summary>
            /// Lowers the plane to 0.3 below the floor. The speed covers the full Level + 0.3 from
            /// the top. For example, Level 1.5 over 3 s gives 0.6 units per second. Alpha then
            /// falls at 2 per second in Update.
            /// </summary>
            internal void Recede(float seconds)
            {
                _targetY = FloorY - 0.3f; _targetAlpha = 0f;
                _speedY = (Level + 0.3f) / Mathf.Max(0.5f, seconds);
            }
            private void Update()
            {
                _y = Mathf.MoveTowards(_y, _targetY, _speedY * Time.deltaTime);
                // _alpha only affects the output after Recede, once _targetAlpha is 0.
                _alpha = Mathf.MoveTowards(_alpha, _targetAlpha, Time.deltaTime / 0.5f);
                transform.position = new Vector3(transform.position.x, _y, transform.position.z);
                if (Water != null)
                {
                    Color col = Water.HasProperty(SwampJarPrefabVFX.Color_)
                        ? Water.GetColor(SwampJarPrefabVFX.Color_) : SwampPhase3PrefabVFX.Toxic;
                    // Reads the colour back each frame to keep its RGB and rewrites only the
                    // alpha. Before Recede the alpha is held at _maxAlpha. After Recede it scales
                    // down to 0 over 0.5 s.
                    Water.SetColor(SwampJarPrefabVFX.Color_, new Color(col.r, col.g, col.b,
                        _maxAlpha * (_targetAlpha > 0f ? 1f : _alpha)));
                }
            }
        }

        // ---------------- 2. 뼈 줄넘기 ----------------
        internal sealed class BoneRopeView : MonoBehaviour
        {
            /// <summary>
            /// A hub at _s spins _bars bars, each spaced _barDeg apart, following the rope profile.
            /// After the warn delay, any bar that sweeps under the local player counts as a
            /// crossing. If the player has not been airborne within the grace window around that
            /// crossing, they are hit. Each client judges only its own player.
            /// </summary>
            private Boss.BossPhaseController _owner;
            private Vector3 _s;
            /// <summary>
            /// Times are seconds measured from _t0. Angles inside Theta and Judge are radians.
            /// _barDeg is in degrees.
            /// </summary>
            private float _length, _warn, _theta0, _t0, _total, _cueLead, _grace;
            private float _height, _barDeg;
            private double _damage;
            private bool _enraged;
            private int _bars;
            /// <summary>
            /// Per-bar state: the last signed angular offset to the player, whether that offset is
            /// valid, and whether the approach cue has already played.
            /// </summary>
            private float[] _prevDelta;
            private bool[] _hasPrev, _cued;
            private List<Boss.Skills.BoneCycleMath.Seg> _segs;
            private Transform[] _rigs;
            private AudioSource _loop;
            private float _lastPassSfx = -1f, _lastCueSfx = -1f, _lastHitAt = -10f;
            /// <summary>
            /// Times of crossings that are still waiting out the jump grace before being judged.
            /// </summary>
            private readonly List<float> _pending = new List<float>();
            private float _lastAirborne = -10f, _lastHitGuide = -10f;
            private int _pass;
            /// <summary>
            /// Both times are measured from the end of the warning (u). -1 disables the cue.
            /// </summary>
            private float _speedAt = -1f, _reverseAt = -1f;
            private bool _speedCue, _reverseCue, _ended;
            internal bool LocalHit;

            internal static BoneRopeView Create(Boss.BossPhaseController owner, int seed, Vector3 s, float length, float warn, bool enraged)
            {
                GameObject go = new GameObject("Rift_P3Rope");
                go.transform.position = s;
                BoneRopeView v = go.AddComponent<BoneRopeView>();
                v.Init(owner, seed, s, length, warn, enraged);
                return v;
            }

            private void Init(Boss.BossPhaseController owner, int seed, Vector3 s, float length, float warn, bool enraged)
            {
                _owner = owner; _s = s; _length = length; _warn = warn; _enraged = enraged;
                var p = owner.PhaseParams("bone_rope");
                _segs = Boss.Skills.BoneCycleMath.RopeSegs(p, enraged);
                _bars = Boss.Skills.BoneCycleMath.RopeBarCount(p);
                _barDeg = Boss.Skills.BoneCycleMath.RopeBarAngleDeg(p);
                _prevDelta = new float[_bars]; _hasPrev = new bool[_bars]; _cued = new bool[_bars];
                _rigs = new Transform[_bars];
                _total = Boss.Skills.BoneCycleMath.TotalSeconds(_segs);
                _theta0 = Boss.Skills.RageNovaSkill.StartAngle(seed);
                _cueLead = (float)Config.RiftJson.GetNum(p, "ropeCueLead", 0.45);
                _grace = (float)Config.RiftJson.GetNum(p, "ropeJumpGrace", 0.1);
                // The damage fraction defaults to 0.30, or 0.35 when enraged. Hit shows it as a
                // rounded percentage.
                _damage = Config.RiftJson.GetNum(p, enraged ? "enrageRopeDamagePercent" : "ropeDamagePercent", enraged ? 0.35 : 0.30);
                _height = (float)Config.RiftJson.GetNum(p, "ropeHeight", 0.75);
                _t0 = Time.time;
                // The speed-up cue fires when the first segment ends, and only if there is more
                // than one segment. For example, a first segment lasting 4 s gives 4.
                _speedAt = _segs.Count > 1 ? _segs[0].Dur : -1f;
                float acc = 0f;
                for (int i = 0; i < _segs.Count; i++)
                {
                    // The reverse cue is placed 0.3 s before the first zero-speed segment after
                    // the first one. For example, durations of 4 and 3 followed by a stopped
                    // segment give 7 - 0.3 = 6.7.
                    if (_segs[i].DegPerSec == 0f && i > 0) { _reverseAt = acc - 0.3f; break; }
                    acc += _segs[i].Dur;
                }

                BuildVisual();
                // The loop sound starts in Update once the warning has passed.
                _loop = null;
                StartCoroutine(Rise());
                Audio.SwampPhase3Audio.Play("swamp_p3_rope_rise", s, 0f, 1f);
                GameCamera.instance?.AddShake(s, 40f, 1f);
            }

            private void BuildVisual()
            {
                for (int bar = 0; bar < _bars; bar++) BuildBar(bar);
            }

            /// <summary>
            /// Each bar gets its own rig, which runs both ways from the hub in n slots of 2 units.
            /// For example, length 9 gives n = 5 per side.
            /// </summary>
            private void BuildBar(int bar)
            {
                Transform rig = new GameObject("Rig" + bar).transform;
                rig.SetParent(transform, false);
                _rigs[bar] = rig;
                int n = Mathf.CeilToInt(_length / 2f);
                GameObject bundle = SwampBundle.Get("Rift_BoneRope");
                // proto tracks whether the prefab's Segment child exists. If it is missing, the
                // primitive fallback is built even though the prefab instance stays.
                Transform proto = bundle != null ? bundle.transform.Find("Segment") : null;
                if (bundle != null)
                {
                    GameObject go = Instantiate(bundle, rig);
                    go.transform.localPosition = Vector3.zero;
                    var seg = go.transform.Find("Segment");
                    if (seg != null)
                    {
                        // Prefab segments are placed at i × 2 along +z and -z. The -z copies are
                        // turned 180° to face outward.
                        for (int dir = 0; dir < 2; dir++)
                            for (int i = 0; i < n; i++)
                            {
                                var part = Instantiate(seg.gameObject, go.transform);
                                part.SetActive(true);
                                part.transform.localPosition = new Vector3(0f, _height, (dir == 0 ? 1f : -1f) * i * 2f);
                                part.transform.localRotation = Quaternion.Euler(0f, dir == 0 ? 0f : 180f, 0f);
                            }
                    }
                    else proto = null;
                    var tip = go.transform.Find("TipFx");
                    if (tip != null)
                    {
                        // The original tip moves to the +length end, and a turned copy goes to the
                        // -length end.
                        tip.localPosition = new Vector3(0f, _height, _length);
                        var part = Instantiate(tip.gameObject, go.transform);
                        part.transform.localPosition = new Vector3(0f, _height, -_length);
                        part.transform.localRotation = Quaternion.Euler(0f, 180f, 0f);
                    }
                    var trail = go.transform.Find("TrailFx");
                    if (trail != null)
                        for (int dir = 0; dir < 2; dir++)
                            for (int i = 0; i < n; i += 3)
                            {
                                var part = Instantiate(trail.gameObject, go.transform);
                                part.SetActive(true);
                                part.transform.localPosition = new Vector3(0f, _height, (dir == 0 ? 1f : -1f) * i * 2f);
                                part.transform.localRotation = Quaternion.Euler(0f, dir == 0 ? 0f : 180f, 0f);
                            }
                    // The copies were activated one by one, so hiding the two templates leaves
                    // only the copies visible.
                    foreach (string fx in new[] { "Segment", "TrailFx" })
                        SwampJarPrefabVFX.SetChildActive(go, fx, false);
                }
                // Fallback cubes are centred at i × 2 + 1 and are 1.9 long, so each fills its
                // 2-unit slot with a small gap. Only bar 0 draws the shared hub.
                if (bundle == null || proto == null)
                {
                    for (int dir = 0; dir < 2; dir++)
                        for (int i = 0; i < n; i++)
                            SwampJarPrefabVFX.Prim(gameObject, rig, PrimitiveType.Cube, "Seg",
                                SwampPhase3PrefabVFX.Ivory,
                                new Vector3(0f, _height, (dir == 0 ? 1f : -1f) * (i * 2f + 1f)),
                                new Vector3(0.35f, 0.25f, 1.9f), out _);
                    for (int dir = 0; dir < 2; dir++)
                        MistVFX.NewParticles(rig, "Tip", new Vector3(0f, _height, (dir == 0 ? 1f : -1f) * _length),
                            Vector3.zero, new Color(SwampPhase3PrefabVFX.Toxic.r, SwampPhase3PrefabVFX.Toxic.g, SwampPhase3PrefabVFX.Toxic.b, 0.7f), 0.3f, 0.6f, 0.8f, 20f, 0.5f,
                            ParticleSystemShapeType.Sphere, 0.3f);
                    if (bar == 0)
                        SwampJarPrefabVFX.Prim(gameObject, rig, PrimitiveType.Cylinder, "Hub",
                            SwampPhase3PrefabVFX.Ivory, new Vector3(0f, _height * 0.5f, 0f), new Vector3(3f, 0.3f, 3f), out _);
                }
            }

            /// <summary>
            /// Lifts all rigs from 1.5 below to rest over 1.5 s with easing. It stops early if rig
            /// 0 has been destroyed.
            /// </summary>
            private IEnumerator Rise()
            {
                for (float t = 0f; t < SinkSeconds && _rigs[0] != null; t += Time.deltaTime)
                {
                    float y = Mathf.Lerp(-1.5f, 0f, Mathf.SmoothStep(0f, 1f, t / SinkSeconds));
                    SetRigsY(y);
                    yield return null;
                }
                SetRigsY(0f);
            }

            private void SetRigsY(float y)
            {
                foreach (Transform t in _rigs) if (t != null) t.localPosition = new Vector3(0f, y, 0f);
            }

            /// <summary>
            /// The clamp holds the start angle during the warning and freezes the final angle once
            /// the profile's total time has passed.
            /// </summary>
            private float Theta(float t)
            {
                float u = Mathf.Clamp(t - _warn, 0f, _total);
                return _theta0 + Mathf.Deg2Rad * Boss.Skills.BoneCycleMath.ProfileDeg(u, _segs);
            }

            /// <summary>
            /// Repeat calls are ignored. This stops the loop, plays the sink sound, and lowers the
            /// rope before destroying it.
            /// </summary>
            internal void End()
            {
                if (_ended) return;
                _ended = true;
                Audio.SwampPhase3Audio.StopLoop(_loop); _loop = null;
                Audio.SwampPhase3Audio.Play("swamp_p3_rope_sink", _s, 0f, 1f);
                if (_rigs[0] != null) StartCoroutine(Sink());
            }

            /// <summary>
            /// Lowers the rigs linearly to 2 below over 1.2 s, then destroys the whole rope.
            /// </summary>
            private IEnumerator Sink()
            {
                for (float t = 0f; t < RiseSeconds && _rigs[0] != null; t += Time.deltaTime)
                {
                    SetRigsY(-2f * t / RiseSeconds);
                    yield return null;
                }
                Destroy(gameObject);
            }

            private void OnDestroy() { Audio.SwampPhase3Audio.StopLoop(_loop); }

            private void Update()
            {
                // Once ended, the rope stops rotating, cueing and judging.
                if (_ended || _rigs[0] == null) return;
                float now = Time.time, t = now - _t0, u = t - _warn;
                float theta = Theta(t);
                for (int bar = 0; bar < _bars; bar++)
                {
                    float th = theta + bar * _barDeg * Mathf.Deg2Rad;
                    // With Y rotation 90 - th, the rig's local +z points to (cos th, 0, sin th).
                    // That matches the Atan2(z, x) player angle used in Judge.
                    if (_rigs[bar] != null) _rigs[bar].localRotation = Quaternion.Euler(0f, 90f - th * Mathf.Rad2Deg, 0f);
                }
                if (u >= 0f && _loop == null) _loop = Audio.SwampPhase3Audio.StartLoop("swamp_p3_rope_loop", transform, _s);
                // Pitch rises with spin speed. For example, 0°/s gives 0.8, 60°/s gives 1.0, and
                // 120°/s gives 1.2.
                if (_loop != null) Audio.SwampPhase3Audio.SetPitch(_loop, 0.8f
                    + 0.4f * Mathf.Abs(Boss.Skills.BoneCycleMath.OmegaDeg(u, _segs)) / 120f);
                if (!_speedCue && _speedAt >= 0f && u >= _speedAt)
                {
                    _speedCue = true;
                    Cue("swamp_p3_rope_speedup", "rift_p3_rope_faster");
                }
                if (!_reverseCue && _reverseAt >= 0f && u >= _reverseAt)
                {
                    _reverseCue = true;
                    Cue("swamp_p3_rope_reverse", "rift_p3_rope_reverse");
                }
                // Judging uses the same theta as the visuals this frame, so hits match what is
                // drawn.
                Judge(now, u, theta);
            }

            private void Cue(string sound, string key)
            {
                Audio.SwampPhase3Audio.Play(sound, _s, 0.2f, 1f);
                SwampPhase3VFX.Guide(_owner, key);
            }

            private void Judge(float now, float u, float theta)
            {
                Player local = Player.m_localPlayer;
                // If the player is dead, outside the arena, on another level, or beyond the rope
                // length, all history is dropped. Re-entering then starts fresh and cannot count a
                // crossing.
                if (local == null || local.IsDead() || !SwampPhase3VFX.LocalInArena(_owner) ||
                    !Boss.Skills.SwampSkillCommon.SameLevel(_s, local.transform.position) ||
                    Boss.Skills.SwampSkillCommon.Horizontal(local.transform.position, _s) > _length)
                {
                    System.Array.Clear(_hasPrev, 0, _bars);
                    _pending.Clear();
                    return;
                }
                Vector3 lp = local.transform.position;
                // Any frame off the ground refreshes the airborne time used to excuse crossings.
                if (!local.IsOnGround()) _lastAirborne = now;
                float angle = Mathf.Atan2(lp.z - _s.z, lp.x - _s.x);
                float omega = Mathf.Deg2Rad * Boss.Skills.BoneCycleMath.OmegaDeg(u, _segs);
                const float halfPi = Mathf.PI / 2f;
                for (int bar = 0; bar < _bars; bar++)
                {
                    float th = theta + bar * _barDeg * Mathf.Deg2Rad;
                    float delta = Boss.Skills.BoneCycleMath.WrapHalfPi(angle - th);
                    // A crossing is a sign change of a bar's offset while both the old and new
                    // offsets are under π/4. For example, 0.1 followed by -0.05 counts. A jump
                    // from 1.0 to -1.0, as at a wrap boundary, does not.
                    if (u > 0f && _hasPrev[bar] && Mathf.Sign(delta) != Mathf.Sign(_prevDelta[bar])
                        && Mathf.Abs(delta) < halfPi / 2f && Mathf.Abs(_prevDelta[bar]) < halfPi / 2f)
                    {
                        _pending.Add(now);
                        _cued[bar] = false;
                        // The pass sound plays only within 3 units of the hub. Comparing with now
                        // limits it to once per frame even when several bars cross.
                        if (Boss.Skills.SwampSkillCommon.Horizontal(lp, _s) <= 3f && _lastPassSfx != now)
                        {
                            _lastPassSfx = now;
                            Audio.SwampPhase3Audio.Play2D("swamp_p3_rope_pass", 0.2f);
                        }
                    }
                    _prevDelta[bar] = delta; _hasPrev[bar] = true;
                    // The offset and the spin share a sign while the bar is still approaching.
                    // Offset over speed gives the time until it arrives. For example, 0.3 rad at 1
                    // rad/s is 0.3 s, which is within the default lead of 0.45, so the cue fires.
                    if (u > 0f && Mathf.Abs(omega) > 0.01f && delta * omega > 0f)
                    {
                        float timePast = Mathf.Abs(delta) / Mathf.Abs(omega);
                        if (timePast <= _cueLead)
                        {
                            if (!_cued[bar])
                            {
                                _cued[bar] = true;
                                // Bars cued within 0.05 s of each other share one cue sound.
                                if (now - _lastCueSfx > 0.05f)
                                {
                                    _lastCueSfx = now;
                                    Audio.SwampPhase3Audio.Play2D("swamp_p3_rope_cue", 0.15f);
                                }
                            }
                        }
                        else if (timePast > _cueLead * SinkSeconds) _cued[bar] = false;
                    }
                }
                // Walks the list backwards so RemoveAt is safe. Each crossing is judged grace
                // seconds after it happened. For example, with grace 0.1, a crossing at 10.0 is
                // judged at 10.1 or later, and leaving the ground at 9.95 still counts as
                // airborne.
                for (int i = _pending.Count - 1; i >= 0; i--)
                {
                    float ct = _pending[i];
                    if (now < ct + _grace) continue;
                    _pending.RemoveAt(i);
                    _pass++;
                    bool airborne = _lastAirborne >= ct - _grace;
                    Plugin.Log.LogInfo($"[Rift] 뼈 줄넘기: 통과 #{_pass}, 공중={airborne}, 피격={!airborne}");
                    // Hits closer than 0.3 s apart are dropped. The pass is still counted and
                    // logged.
                    if (!airborne && now - _lastHitAt >= 0.3f) Hit(local);
                }
            }

            /// <summary>
            /// Applies the damage to the local player through the shared bone-cycle helper and
            /// flags LocalHit. It broadcasts a hit effect by RPC, plays local feedback, and shows
            /// the guide at most every 2 s. The guide shows the damage as a percent, for example
            /// 0.30 as 30.
            /// </summary>
            private void Hit(Player local)
            {
                ZNetView zTarget = _owner.GetComponent<ZNetView>();
                Boss.Skills.BoneCycleCommon.LocalHit(_owner.Boss, zTarget, _damage);
                LocalHit = true;
                _lastHitAt = Time.time;
                SwampPhase3VFX.MarkLocalDamaged();
                if (zTarget != null && zTarget.IsValid())
                    zTarget.InvokeRPC(ZNetView.Everybody, "Rift_FloorWaveHitVfx",
                        local.transform.position + Vector3.up * 0.3f);
                SwampPhase3PrefabVFX.HitFx(local.transform.position, 3);
                Audio.SwampPhase3Audio.Play2D("swamp_p3_rope_hit", 0.2f);
                GameCamera.instance?.AddShake(local.transform.position, 5f, 1.2f);
                if (Time.time - _lastHitGuide >= 2f)
                {
                    _lastHitGuide = Time.time;
                    SwampPhase3VFX.Guide(_owner, "rift_p3_rope_hit", Mathf.RoundToInt((float)_damage * 100f));
                }
            }
        }

        // ---------------- 3. 고리형 광선 ----------------
        internal sealed class BeamSweepView : MonoBehaviour
        {
            /// <summary>
            /// Alternating red and blue wedges rotate around _s with the beam profile. The red ones
            /// pulse during the warning, then walls rise on the edges of every red wedge. This view
            /// applies no damage. End fades everything out over one second and then destroys it.
            /// </summary>
            private Boss.BossPhaseController _owner;
            private Vector3 _s;
            private float _length, _warn, _a0, _t0, _total, _height;
            private int _sectors;
            private List<Boss.Skills.BoneCycleMath.Seg> _segs;
            private Material _redMat, _blueMat, _wallMat;
            private Color _wallCol;
            private Transform _fan, _walls;
            private bool _ignited;
            private bool _ended;
            private bool _reverseCue;
            private float _reverseAt = -1f;
            private AudioSource _loop;
            /// <summary>
            /// Floor alpha after ignition, and the alpha the end fade starts from.
            /// </summary>
            private const float FloorAlpha = 0.5f;
            /// <summary>
            /// -1 means the view is still running. Once End is called, it counts seconds of fade.
            /// </summary>
            private float _dissolve = -1f;

            internal static BeamSweepView Create(Boss.BossPhaseController owner, int seed, Vector3 s,
                float length, float warn, bool enraged)
            {
                GameObject go = new GameObject("Rift_P3Beam");
                go.transform.position = s;
                BeamSweepView v = go.AddComponent<BeamSweepView>();
                v.Init(owner, seed, s, length, warn, enraged);
                return v;
            }

            private void Init(Boss.BossPhaseController owner, int seed, Vector3 s, float length, float warn, bool enraged)
            {
                _owner = owner; _s = s; _length = length; _warn = warn;
                var p = owner.PhaseParams("poison_beam_sweep");
                _sectors = Boss.Skills.BoneCycleMath.Sectors(p, enraged);
                _segs = Boss.Skills.BoneCycleMath.BeamSegs(p, enraged);
                _total = Boss.Skills.BoneCycleMath.TotalSeconds(_segs);
                _a0 = Boss.Skills.RageNovaSkill.StartAngle(seed);
                _height = (float)Config.RiftJson.GetNum(p, "beamHeight", 4);
                float floorLift = (float)Config.RiftJson.GetNum(p, "floorMarkLift", 0.12);
                _t0 = Time.time;

                float acc = 0f;
                for (int i = 0; i < _segs.Count; i++)
                {
                    // Same rule as the rope: the reverse cue is 0.3 s before the first stopped
                    // segment after the first.
                    if (_segs[i].DegPerSec == 0f && i > 0) { _reverseAt = acc - 0.3f; break; }
                    acc += _segs[i].Dur;
                }
                // Prefers the prefab's FloorFan material. Otherwise it makes a Danger-coloured
                // material at alpha 0.25.
                _redMat = SwampPhase3PrefabVFX.BundleMat("Rift_BeamLane", "FloorFan", gameObject)
                    ?? SwampJarPrefabVFX.Mat(gameObject, new Color(SwampPhase3PrefabVFX.Danger.r, SwampPhase3PrefabVFX.Danger.g, SwampPhase3PrefabVFX.Danger.b, 0.25f));
                _blueMat = SwampPhase3PrefabVFX.BundleMat("Rift_BeamSafe", "FloorFan", gameObject)
                    ?? SwampJarPrefabVFX.Mat(gameObject, new Color(SwampPhase3PrefabVFX.Teal.r, SwampPhase3PrefabVFX.Teal.g, SwampPhase3PrefabVFX.Teal.b, 0.3f));
                _wallCol = new Color(SwampPhase3PrefabVFX.Danger.r, SwampPhase3PrefabVFX.Danger.g, SwampPhase3PrefabVFX.Danger.b, 0.4f);
                _wallMat = SwampJarPrefabVFX.Mat(gameObject, _wallCol);
                foreach (Material m in new[] { _redMat, _blueMat })
                    if (m != null)
                    {
                        // Raising the render queue by 10 draws the fans after transparent surfaces
                        // in the same queue. Intensity is raised to at least 2.
                        m.renderQueue += 10;
                        if (m.HasProperty(IntensityId)) m.SetFloat(IntensityId, Mathf.Max(m.GetFloat(IntensityId), 2f));
                    }
                // The blue floor alpha is forced to 0.5 whichever material was chosen.
                SwampJarPrefabVFX.SetCol(_blueMat, new Color(SwampPhase3PrefabVFX.Teal.r, SwampPhase3PrefabVFX.Teal.g, SwampPhase3PrefabVFX.Teal.b, 0.5f));

                _fan = new GameObject("Fan").transform;
                _fan.SetParent(transform, false);
                var arena = Boss.Skills.MountainSkillCommon.FindArena(s);
                // Looks for the real floor top within 1.6 times the arena floor radius, or 1.6
                // times length when there is no arena. The fan sits 0.06 + floorLift above that
                // top and never below the root.
                float surfaceY = Boss.Skills.SwampSkillCommon.SurfaceY(s,
                    (arena != null ? arena.FloorRadius : length) * 1.6f, arena, s.y, true);
                _fan.localPosition = new Vector3(0f, Mathf.Max(0f, surfaceY - s.y) + 0.06f + floorLift, 0f);
                Plugin.Log.LogInfo($"[Rift] 광선 바닥: 루트 y={(arena != null ? arena.transform.position.y : float.NaN):0.##}, 실제 윗면 y={surfaceY:0.##}, 표시 y={s.y + _fan.localPosition.y:0.##}");
                AddMesh(_fan, FanMesh(true), _redMat);
                AddMesh(_fan, FanMesh(false), _blueMat);
                Audio.SwampPhase3Audio.PlayCharge("swamp_p3_beam_charge", s, warn);
            }

            private static void AddMesh(Transform parent, Mesh mesh, Material mat)
            {
                GameObject part = new GameObject("Part");
                part.transform.SetParent(parent, false);
                part.AddComponent<MeshFilter>().sharedMesh = mesh;
                part.AddComponent<MeshRenderer>().sharedMaterial = mat;
                part.GetComponent<MeshFilter>().sharedMesh.name = "Rift_P3Fan";
                part.AddComponent<MeshOwner>().Mesh = mesh;
            }

            /// <summary>
            /// Splits the circle into _sectors equal wedges. Odd indices go to the red mesh and
            /// even ones to the blue. Each wedge is a centre vertex plus 7 rim points, drawn with
            /// both windings. For example, 8 sectors give 45° wedges, with red at 1, 3, 5 and 7.
            /// </summary>
            private Mesh FanMesh(bool red)
            {
                float w = 2f * Mathf.PI / _sectors;
                var verts = new List<Vector3>();
                var tris = new List<int>();
                for (int i = 0; i < _sectors; i++)
                {
                    if (((i & 1) == 1) != red) continue;
                    int baseV = verts.Count;
                    verts.Add(Vector3.zero);
                    for (int k = 0; k <= 6; k++)
                    {
                        float th = (i + k / 6f) * w;
                        verts.Add(new Vector3(Mathf.Cos(th), 0f, Mathf.Sin(th)) * _length);
                    }
                    for (int k = 0; k < 6; k++)
                    {
                        tris.Add(baseV); tris.Add(baseV + 2 + k); tris.Add(baseV + 1 + k);
                        tris.Add(baseV); tris.Add(baseV + 1 + k); tris.Add(baseV + 2 + k);
                    }
                }
                Mesh m = new Mesh();
                m.vertices = verts.ToArray(); m.triangles = tris.ToArray();
                m.RecalculateBounds();
                return m;
            }

            /// <summary>
            /// Runs once, on the first frame after the warning. It raises walls along both edges of
            /// each red wedge (angles i × w and (i + 1) × w for odd i), plays the burst, and starts
            /// the loop.
            /// </summary>
            private void Ignite()
            {
                _ignited = true;
                float w = 2f * Mathf.PI / _sectors;
                _walls = new GameObject("Curtain").transform;
                _walls.SetParent(transform, false);
                GameObject bundle = SwampBundle.Get("Rift_BeamLane");
                // The prefab instance is both the source of the wall and spark templates and the
                // one-shot burst left at _s.
                GameObject burst = bundle != null ? Instantiate(bundle, _s, Quaternion.identity) : null;
                var proto = burst != null ? burst.transform.Find("Curtain") : null;
                Renderer pr = proto != null ? proto.GetComponent<Renderer>() : null;
                if (pr != null)
                {
                    // The wall material is copied from the template and tracked. The wall colour
                    // is read from it so the end fade keeps its RGB and alpha.
                    _wallMat = SwampJarPrefabVFX.Track(gameObject, new Material(pr.sharedMaterial));
                    _wallCol = _wallMat.HasProperty(SwampJarPrefabVFX.Color_)
                        ? _wallMat.GetColor(SwampJarPrefabVFX.Color_) : _wallCol;
                    var sparks = burst.transform.Find("EdgeSparks");
                    for (int i = 1; i < _sectors; i += 2)
                        foreach (float th in new[] { i * w, (i + 1) * w })
                        {
                            Vector3 dir = new Vector3(Mathf.Cos(th), 0f, Mathf.Sin(th));
                            Quaternion rot = Quaternion.LookRotation(dir);
                            var go = Instantiate(proto.gameObject, _walls);
                            go.SetActive(true);
                            // Each curtain is centred halfway along its edge and stretched to the
                            // full length.
                            go.transform.localPosition = dir * (_length * 0.5f);
                            go.transform.localRotation = rot;
                            go.transform.localScale = new Vector3(1f, _height / 4f, _length);
                            go.GetComponent<Renderer>().sharedMaterial = _wallMat;
                            if (sparks == null) continue;
                            var fx = Instantiate(sparks.gameObject, _walls);
                            fx.transform.localPosition = Vector3.zero;
                            fx.transform.localRotation = rot;
                            var ps = fx.GetComponent<ParticleSystem>();
                            if (ps != null)
                            {
                                var pm = ps.shape;
                                pm.scale = new Vector3(pm.scale.x, pm.scale.y, _length);
                                pm.position = new Vector3(0f, 0f, _length * 0.5f);
                                var em = ps.emission;
                                // Sparks scale with edge length. For example, length 20 gives 120
                                // per second and a cap of 120 particles.
                                em.rateOverTime = 6f * _length;
                                var mm = ps.main;
                                mm.maxParticles = Mathf.CeilToInt(6f * _length);
                            }
                            fx.SetActive(true);
                        }
                }
                else
                {
                    // Fallback: one vertical quad per edge, from the hub out to the rim and
                    // _height tall. Both windings are used, and all quads go into one mesh.
                    var verts = new List<Vector3>();
                    var tris = new List<int>();
                    for (int i = 1; i < _sectors; i += 2)
                        foreach (float th in new[] { i * w, (i + 1) * w })
                        {
                            int baseV = verts.Count;
                            Vector3 top = new Vector3(Mathf.Cos(th), 0f, Mathf.Sin(th)) * _length;
                            verts.Add(Vector3.zero); verts.Add(top);
                            verts.Add(top + Vector3.up * _height); verts.Add(Vector3.up * _height);
                            tris.AddRange(new[] { baseV, baseV + 1, baseV + 2, baseV, baseV + 2, baseV + 3,
                                baseV + 2, baseV + 1, baseV, baseV + 3, baseV + 2, baseV });
                        }
                    Mesh mesh = new Mesh();
                    mesh.vertices = verts.ToArray(); mesh.triangles = tris.ToArray();
                    mesh.RecalculateBounds();
                    AddMesh(_walls, mesh, _wallMat);
                }
                if (burst != null)
                {
                    // The templates are hidden so the burst shows only its other effects before it
                    // is destroyed after 2 s.
                    foreach (string fx in new[] { "FloorFan", "Curtain", "EdgeSparks" })
                        SwampJarPrefabVFX.SetChildActive(burst, fx, false);
                    Destroy(burst, 2f);
                }

                // The ring expands to the beam length, but to no more than 30.
                ProceduralVFX.CreateExpandingRing(_owner, _s, 1f, Mathf.Min(_length, 30f),
                    new Color(SwampPhase3PrefabVFX.Danger.r, SwampPhase3PrefabVFX.Danger.g, SwampPhase3PrefabVFX.Danger.b, 0.9f), 0.6f, 0.2f, 0f);
                Audio.SwampPhase3Audio.Play("swamp_p3_beam_ignite", _s, 0f, 1f);
                _loop = Audio.SwampPhase3Audio.StartLoop("swamp_p3_beam_loop", transform, _s);
                GameCamera.instance?.AddShake(_s, 60f, 1.5f);
            }

            /// <summary>
            /// Repeat calls are ignored. The fade itself runs in Update.
            /// </summary>
            internal void End()
            {
                if (_ended) return;
                _ended = true;
                Audio.SwampPhase3Audio.StopLoop(_loop); _loop = null;
                Audio.SwampPhase3Audio.Play("swamp_p3_beam_end", _s, 0f, 1f);
                _dissolve = 0f;
            }

            private void OnDestroy() { Audio.SwampPhase3Audio.StopLoop(_loop); }

            private void Update()
            {
                float now = Time.time, t = now - _t0;
                float total = _total;
                float u = t - _warn;
                float theta = _a0 + Mathf.Deg2Rad * Boss.Skills.BoneCycleMath.ProfileDeg(Mathf.Clamp(u, 0f, total), _segs);
                // Y rotation by -theta turns the wedges counterclockwise in x-z, the same angle
                // convention as the rope.
                transform.rotation = Quaternion.Euler(0f, -theta * Mathf.Rad2Deg, 0f);

                // Scales every alpha by k, which falls from 1 to 0 over one second, then destroys
                // the view. The early return skips pulsing, ignition and cues during the fade.
                if (_dissolve >= 0f)
                {
                    _dissolve += Time.deltaTime;
                    float k = 1f - Mathf.Clamp01(_dissolve);
                    SwampJarPrefabVFX.SetCol(_redMat, new Color(SwampPhase3PrefabVFX.Danger.r, SwampPhase3PrefabVFX.Danger.g, SwampPhase3PrefabVFX.Danger.b, FloorAlpha * k));
                    SwampJarPrefabVFX.SetCol(_blueMat, new Color(SwampPhase3PrefabVFX.Teal.r, SwampPhase3PrefabVFX.Teal.g, SwampPhase3PrefabVFX.Teal.b, FloorAlpha * k));
                    SwampJarPrefabVFX.SetCol(_wallMat, new Color(_wallCol.r, _wallCol.g, _wallCol.b, _wallCol.a * k));
                    if (_dissolve >= 1f) Destroy(gameObject);
                    return;
                }
                // The warning pulse varies red alpha between 0.26 and 0.50 at 6 rad/s.
                if (!_ignited)
                    SwampJarPrefabVFX.SetCol(_redMat, new Color(SwampPhase3PrefabVFX.Danger.r, SwampPhase3PrefabVFX.Danger.g, SwampPhase3PrefabVFX.Danger.b,
                        0.38f + 0.12f * Mathf.Sin(Time.time * 6f)));

                if (!_ignited && u >= 0f)
                {
                    SwampJarPrefabVFX.SetCol(_redMat, new Color(SwampPhase3PrefabVFX.Danger.r, SwampPhase3PrefabVFX.Danger.g, SwampPhase3PrefabVFX.Danger.b, FloorAlpha));
                    Ignite();
                }
                if (!_reverseCue && _reverseAt >= 0f && u >= _reverseAt)
                {
                    _reverseCue = true;
                    Audio.SwampPhase3Audio.Play("swamp_p3_beam_reverse", _s, 0f, 1f);
                    SwampPhase3VFX.Guide(_owner, "rift_p3_beam_reverse");
                }
            }

            /// <summary>
            /// Destroys the generated mesh together with its part, since a MeshFilter does not free
            /// it.
            /// </summary>
            private sealed class MeshOwner : MonoBehaviour
            {
                internal Mesh Mesh;
                private void OnDestroy() { if (Mesh != null) Destroy(Mesh); }
            }
        }
    }
}
