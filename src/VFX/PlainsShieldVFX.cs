using System;
using System.Collections.Generic;
using UnityEngine;
using Rift.Util;

namespace Rift.VFX
{
    /// <summary>
    /// Static state: at most one gather circle and one lava field exist on this client at a time,
    /// and every new one replaces the last.
    /// </summary>
    internal static class PlainsShieldVFX
    {
        internal const string ShieldPrefab = "Rift_ShareShield";
        internal const string LavaPrefab = "Rift_LavaField";
        private static readonly Color Gold = new Color(1.0f, 0.82f, 0.28f, 1.0f);
        private static readonly Color Dim = new Color(0.5f, 0.42f, 0.18f, 1.0f);
        private const int EmblemCap = 12;
        private const int BundleShields = 6;
        private const float CircleLifeSeconds = 40f;
        private const float LavaSafetySeconds = 90f;
        private const float StreakHeight = 22f;
        private const float GuideNearRange = 70f;
        private const float BurstLifeSeconds = 3f;
        private const float DisappearLifeSeconds = 2f;
        internal const float SkyHeight = 7f;

        private static ShieldView _circle;
        private static PlainsLavaView _lava;
        private static Mesh _shieldMesh;
        /// <summary>
        /// -1 means no gather update has been seen yet. It fails the repeat check on the first
        /// update, and any first count of 1 or more ticks.
        /// </summary>
        private static int _lastInside = -1;
        private static int _lastTotal = -1;
        private static float _lastGather;
        private static float _holdGatherUntil;

        /// <summary>
        /// For gather events, id is the inside count and f the total, rounded. For verdict events,
        /// id 1 means success and any other id means failure.
        /// </summary>
        internal static void Event(int type, int id, Vector3 pos, float f)
        {
            switch (type)
            {
                case (int)YagluthPhase.PlainsShare:
                    ShowCircle(id, pos, f);
                    break;
                case (int)YagluthPhase.PlainsGather:
                    Gather(id, Mathf.RoundToInt(f));
                    break;
                case (int)YagluthPhase.PlainsJudge:
                    Judge(id == 1, pos, f);
                    break;
                case (int)YagluthPhase.PlainsEnd:
                    RemoveCircle();
                    PlainsGiantMeteorVFX.End();
                    break;
            }
        }

        internal static void ClearAll()
        {
            RemoveCircle();
            PlainsGiantMeteorVFX.ClearAll();
            // Lava is destroyed at once here, while the circle still gets its short fade through
            // RemoveCircle.
            if (_lava != null) UnityEngine.Object.Destroy(_lava.gameObject);
            _lava = null;
        }

        private static void Guide(Vector3 center, string text, bool urgent = false)
        {
            Player p = Player.m_localPlayer;
            // Prompts reach only a living local player within GuideNearRange of the centre.
            // Everyone else sees nothing.
            if (p == null || p.IsDead() || !PlainsVFX.NearLocal(center, GuideNearRange)) return;
            RiftCenterBanner.Show(text, 5f, urgent: urgent);
        }

        private static void ShowCircle(int round, Vector3 pos, float radius)
        {
            RemoveCircle();
            // Radius never drops below 0.5, so the rings, dome and emblem sizing never collapse to
            // zero.
            radius = Mathf.Max(0.5f, radius);

            // Snap the shield to the ground so a circle centered on Yagluth's head
            // doesn't float in mid-air - the ground at the center is the reliable anchor.
            Vector3 center = PlainsRotaryVFX.SurfacePoint(pos);
            GameObject go = new GameObject(ShieldPrefab);
            go.transform.position = center + Vector3.up * 0.1f;
            ShieldView v = go.AddComponent<ShieldView>();
            v.Init(radius, center);
            _circle = v;

            Rift.Audio.YagluthAudio.PlayShieldAppear(center);
            // Reset so the first gather update of this round is never treated as a repeat of the
            // last round's counts.
            _lastInside = _lastTotal = -1;
            _lastGather = 0f;

            // Only the opening round carries the "stand together" prompt; later rounds
            // go straight to the gather count.
            if (round <= 1)
            {
                // The start banner lasts 5s, and gather prompts are held back for its first 2.5s
                // so the count does not replace it at once.
                _holdGatherUntil = Time.time + 2.5f;
                Guide(center, RiftYagluthShieldTexts.Get("rift_shield_start"));
            }
            else
                _holdGatherUntil = 0f;

            // The circle removes itself after 40s even if no PlainsEnd arrives. The stale _circle
            // then compares equal to null, so later calls skip it.
            UnityEngine.Object.Destroy(go, CircleLifeSeconds);
        }

        private static void RemoveCircle()
        {
            if (_circle != null)
            {
                Rift.Audio.YagluthAudio.PlayShieldVanish(_circle.Center);
                // Detaches the disappear effect and destroys the bundle instance before the 0.3s
                // fade of what remains.
                _circle.PlayDisappear();
                _circle.BeginFade(0.3f);
            }
            _circle = null;
        }

        private static void Gather(int inside, int total)
        {
            if (_circle == null) return;
            _circle.SetProgress(inside, total);
            // thin tick when someone steps in, so the gather reads as audible progress and an
            // out-of-circle player hears what they failed to do. Silent while strays walk about.
            if (inside > Mathf.Max(0, _lastInside))
                Rift.Audio.YagluthAudio.PlayGatherTick(_circle.Center, inside, total);
            // The same counts within 1.2s are dropped, so an unchanged count re-prompts at most
            // about once every 1.2s. _lastGather only moves once a prompt is actually shown.
            if (inside == _lastInside && total == _lastTotal && Time.time - _lastGather < 1.2f) return;
            _lastInside = inside;
            _lastTotal = total;
            // Suppressed while the opening "stand together" cue is still fresh.
            if (Time.time < _holdGatherUntil) return;
            _lastGather = Time.time;
            Guide(_circle.Center, RiftYagluthShieldTexts.Get("rift_shield_gather", inside, total), urgent: true);
        }

        private static void Judge(bool success, Vector3 pos, float radius)
        {
            Vector3 center = PlainsRotaryVFX.SurfacePoint(pos);
            if (_circle != null)
            {
                _circle.Resolve(success);
                // The bundled burst marks a successful gather.
                if (success)
                    _circle.PlayBurst();
            }

            // Read before OnJudge runs, so the judge sound and the streak choice both see the
            // meteor state from before the verdict is passed on.
            bool meteorRunning = PlainsGiantMeteorVFX.Active;
            Rift.Audio.YagluthAudio.PlayJudge(success, center, meteorRunning);
            PlainsGiantMeteorVFX.OnJudge(success);

            GameObject go = new GameObject("Rift_ShareImpact");
            // A success flash appears at the sky dome's height. A failure flash lands on the
            // ground, where the bolt strikes.
            go.transform.position = success ? center + Vector3.up * SkyHeight : center;
            go.AddComponent<ImpactView>().Init(success, Mathf.Max(0.5f, radius), drawStreak: !meteorRunning);
            Guide(center, RiftYagluthShieldTexts.Get(success ? "rift_shield_success" : "rift_shield_fail"));
            if (PlainsVFX.NearLocal(center, GuideNearRange))
                Rift.Audio.RaidAudio.PlayOnce(success ? "raid_success" : "raid_fail", center, 2f);
        }

        internal static void OnLava(long sender, int op, float f, string payload)
        {
            switch (op)
            {
                case (int)LavaOp.Activate:
                    Rift.Boss.Skills.LavaFieldLayout layout = Rift.Boss.Skills.LavaFieldLayout.Decode(payload);
                    // A payload that does not decode is ignored, and any current field stays as it
                    // was.
                    if (layout == null) return;
                    // Repeated lava rounds update the surviving island and shared warning delay
                    // in place instead of destroying/rebuilding every patch every round.
                    if (_lava != null && f <= 0f)
                        _lava.Rebuild(layout);
                    else
                    {
                        if (_lava != null) UnityEngine.Object.Destroy(_lava.gameObject);
                        GameObject go = new GameObject("Rift_ShareLava");
                        go.transform.position = layout.Origin;
                        _lava = go.AddComponent<PlainsLavaView>();
                        // A negative delay is clamped to 0. Reaching this branch with an existing
                        // field means f was positive, and that field is replaced.
                        _lava.Init(layout, Mathf.Max(0f, f));
                        // If no LiftOff ever arrives, the field is still destroyed after 90s.
                        UnityEngine.Object.Destroy(go, LavaSafetySeconds);
                        Vector3 center = layout.Origin;
                        Guide(center, RiftYagluthShieldTexts.Get("rift_shield_lava_warn"));
                        // Bundled warning sound first; the procedural rumble is the fallback.
                        if (PlainsVFX.NearLocal(center, 120f) && !Rift.Audio.YagluthAudio.PlayLavaWarn(center))
                        {
                            Rift.Audio.ProceduralAudio.PlayLayeredWarningSfx(center, 1f);
                            // The ground charge lasts at least 0.5s, even when the warning delay
                            // is 0.
                            Rift.Audio.ProceduralAudio.PlayGroundChargeSfx(center, Mathf.Max(0.5f, f), 1f);
                        }
                    }
                    break;
                case (int)LavaOp.Eruption:
                    if (_lava != null) _lava.Activate();
                    break;
                case (int)LavaOp.LiftOff:
                    // End-of-sweep cleanup: fade the island and drop the reference so the
                    // next round builds from the server's fresh layout.
                    if (_lava != null)
                    {
                        _lava.BeginFade(f);
                        Guide(_lava.Center, RiftYagluthShieldTexts.Get("rift_shield_done"));
                        _lava = null;
                    }
                    break;
            }
        }

        // Shield-shaped emblem mesh, built once and shared.
        private static Mesh ShieldMesh()
        {
            if (_shieldMesh != null) return _shieldMesh;
            Mesh m = new Mesh();
            m.name = "Rift_ShieldEmblem";
            m.vertices = new Vector3[] {
                new Vector3(-0.50f, 0f,  0.50f), new Vector3(0.50f, 0f,  0.50f),
                new Vector3(0.50f, 0f, -0.05f), new Vector3(0.00f, 0f, -0.60f), new Vector3(-0.50f, 0f, -0.05f)
            };
            // Three triangles fanned from vertex 0 cover the five-point outline: a square top
            // narrowing to a point at z -0.6.
            m.triangles = new int[] { 0, 1, 2, 0, 2, 3, 0, 3, 4 };
            _shieldMesh = m;
            _shieldMesh.RecalculateBounds();
            return _shieldMesh;
        }

        private static void Tint(MeshRenderer r, MaterialPropertyBlock b, Color c)
        {
            if (r == null) return;
            // One block is shared per view. Only _Color is set before each apply, so renderers
            // keep the shared material and still take separate colours.
            b.SetColor("_Color", c);
            r.SetPropertyBlock(b);
        }

        private static MeshRenderer AddMesh(Transform parent, string name, Mesh mesh, Material mat)
        {
            GameObject go = new GameObject(name);
            go.transform.SetParent(parent, false);
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            MeshRenderer r = go.AddComponent<MeshRenderer>();
            r.sharedMaterial = mat;
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            r.receiveShadows = false;
            return r;
        }

        // Watches the circle from above: a ward dome hanging in the sky, its emblems ringed around
        // the rim turning gold one by one, with a thin guide ring on the ground.
        private sealed class ShieldView : MonoBehaviour
        {
            internal Vector3 Center;

            private readonly List<MeshRenderer> _emblems = new List<MeshRenderer>();
            private readonly List<GameObject> _ons = new List<GameObject>();
            private readonly MaterialPropertyBlock _block = new MaterialPropertyBlock();
            private float _radius;
            private float _born;
            private float _fadeStart = -1f;
            private float _fadeLen = 0.3f;
            private MeshRenderer _fill;
            private LineRenderer _rim; // shifts colour on the verdict, the shield's one job
            private LineRenderer _inner;
            private LineRenderer _guide; // thin ground-hugging reference ring
            private Transform _sky; // sky anchor the dome and emblems hang from
            private int _lit;
            private int _result; // 0 pending, 1 success, -1 fail (telegraph color)
            private GameObject _inst;
            private Transform _burst, _disappear;

            internal void Init(float radius, Vector3 center)
            {
                _radius = radius;
                Center = center;
                _born = Time.time;
                // The dome lives in the sky as a child above the center.
                GameObject sky = new GameObject("sky");
                _sky = sky.transform;
                _sky.SetParent(transform, false);
                _sky.position = center + Vector3.up * PlainsShieldVFX.SkyHeight;

                // The guide ring is parented to the ground object, not to _sky, so it stays on the
                // surface.
                _guide = PlainsVFX.NewRing(transform, "guide", 0.2f, Gold);
                _guide.transform.localScale = new Vector3(radius, 1f, radius);

                // Bundled lit ward dome when present: six shields are the milestones, each lighting
                // as the gather count climbs.
                bool skyless = false;
                GameObject prefab = PlainsBundle.Get(ShieldPrefab);
                if (prefab != null)
                {
                    GameObject inst = UnityEngine.Object.Instantiate(prefab, transform);
                    inst.transform.localPosition = Vector3.zero;
                    // XZ only: Y is lifted to the sky below, so scaling it here would be undone.
                    inst.transform.localScale = new Vector3(radius, 1f, radius);
                    foreach (ParticleSystem ps in inst.GetComponentsInChildren<ParticleSystem>(true)) ps.Play();
                    _inst = inst;
                    _burst = inst.transform.Find("Burst");
                    _disappear = inst.transform.Find("Disappear");
                    // The shield art lives in the sky like the mesh path; Burst/Disappear follow it.
                    Transform ward = inst.transform.Find("Sky");
                    // True only when the bundle has a Sky child. The procedural fill, rim and
                    // inner ring are then never built, and Update skips them because they stay
                    // null.
                    skyless = ward != null;
                    if (skyless) { Lift(ward); Lift(_burst); Lift(_disappear); }
                    // Children are looked up as Shield_0 to Shield_5. Missing ones, or ones
                    // without an On child, are skipped, so _ons may hold fewer than six. They
                    // light in index order.
                    for (int i = 0; i < BundleShields; i++)
                    {
                        Transform born = inst.transform.Find("Shield_" + i);
                        if (skyless) Lift(born);
                        Transform on = born != null ? born.Find("On") : null;
                        if (on != null)
                        {
                            on.gameObject.SetActive(false);
                            _ons.Add(on.gameObject);
                        }
                    }
                }

                if (skyless) return;

                _fill = AddMesh(_sky, "fill", PlainsVFX.DiscMesh(), PlainsVFX.LineMat());
                _fill.transform.localScale = new Vector3(radius, 1f, radius);
                _rim = PlainsVFX.NewRing(_sky, "rim", 0.35f, Gold);
                _rim.transform.localScale = new Vector3(radius, 1f, radius);
                _inner = PlainsVFX.NewRing(_sky, "inner", 0.15f, Gold);
                _inner.transform.localScale = new Vector3(radius * 0.8f, 1f, radius * 0.8f);
            }

            // Raises a bundle child to sky height, keeping its XZ placement.
            private static void Lift(Transform t)
            {
                if (t == null) return;
                Vector3 p = t.localPosition;
                // Only local Y is replaced, so a child's own authored height is lost and it sits
                // exactly SkyHeight above the instance.
                t.localPosition = new Vector3(p.x, SkyHeight, p.z);
            }

            private void SetLit(int lit)
            {
                for (int i = 0; i < _ons.Count; i++)
                    if (_ons[i] != null) _ons[i].SetActive(i < lit);
            }

            internal void PlayBurst() => PlainsGiantMeteorVFX.PlayDetached(_burst, BurstLifeSeconds);

            // The counter-moment: hand the "landed" burst its own life, then retire.
            internal void PlayDisappear()
            {
                if (_disappear == null) return;
                PlainsGiantMeteorVFX.PlayDetached(_disappear, DisappearLifeSeconds);
                // Nulled so a second call returns early. _ons is cleared because those objects are
                // destroyed with _inst.
                _disappear = null;
                if (_inst != null) UnityEngine.Object.Destroy(_inst);
                _inst = null;
                _ons.Clear();
            }

            internal void SetProgress(int inside, int total)
            {
                if (_ons.Count > 0)
                {
                    // Parties larger than the shield count light shields in proportion.
                    SetLit(inside >= total ? _ons.Count
                        : total <= _ons.Count ? inside : Mathf.RoundToInt((float)inside * _ons.Count / total));
                    return;
                }

                // Emblems are only used when the bundle gave no On children. Their count is the
                // party size clamped to 1 to 12, and they are rebuilt only when that count
                // changes. Example: 10 of 20 gives RoundToInt(120/20) = 6.
                int count = Mathf.Clamp(total, 1, EmblemCap);
                if (_emblems.Count != count) BuildEmblems(count);
                _lit = inside >= total
                    ? count
                    : total <= EmblemCap ? inside : Mathf.RoundToInt((float)inside * count / total);
            }

            private void BuildEmblems(int count)
            {
                foreach (MeshRenderer m in _emblems)
                    if (m != null) Destroy(m.gameObject);
                _emblems.Clear();

                // Example: radius 5 gives 0.8, and any radius of about 6.9 or more caps at 1.1.
                float size = Mathf.Clamp(_radius * 0.16f, 0.5f, 1.1f);
                for (int i = 0; i < count; i++)
                {
                    // Evenly spaced at 0.9 of the radius, each one facing outward along its spoke.
                    float ang = ((float)i / count) * Mathf.PI * 2f;
                    Vector3 dir = new Vector3(Mathf.Cos(ang), 0f, Mathf.Sin(ang));
                    MeshRenderer m = AddMesh(_sky, "emblem", ShieldMesh(), PlainsVFX.LineMat());
                    m.transform.localPosition = dir * (_radius * 0.9f);
                    m.transform.localRotation = Quaternion.LookRotation(dir, Vector3.up);
                    m.transform.localScale = new Vector3(size, 1f, size);
                    _emblems.Add(m);
                }
            }

            internal void Resolve(bool success)
            {
                _result = success ? 1 : -1;
                // Mesh emblems need no change here, because Update draws all of them lit once
                // _result is positive.
                if (success) SetLit(_ons.Count); // everyone lit on success
            }

            internal void BeginFade(float seconds)
            {
                _fadeStart = Time.time;
                // The 0.05s floor keeps the fade division in Update away from zero.
                _fadeLen = Mathf.Max(0.05f, seconds);
            }

            private void Update()
            {
                float t = Time.time - _born;
                // Ramps in over 0.4s. Once a fade starts, grow reaches zero after _fadeLen seconds
                // and the view destroys itself.
                float grow = Mathf.Clamp01(t / 0.4f);
                if (_fadeStart >= 0f) grow *= 1f - (Time.time - _fadeStart) / _fadeLen;
                if (grow <= 0f) { Destroy(gameObject); return; }

                float pulse = 0.85f + 0.15f * Mathf.Sin(t * 4f);
                Color c = _result > 0 ? new Color(1f, 0.95f, 0.6f)
                    : _result < 0 ? new Color(1f, 0.3f, 0.15f) : Gold;

                Tint(_fill, _block, new Color(c.r, c.g, c.b, 0.22f * grow * pulse));
                if (_rim != null) { Color rc = new Color(c.r, c.g, c.b, 0.95f * grow); _rim.startColor = _rim.endColor = rc; }
                if (_inner != null) { Color ic = new Color(c.r, c.g, c.b, 0.5f * grow * pulse); _inner.startColor = _inner.endColor = ic; }
                if (_guide != null) { Color gc = new Color(c.r, c.g, c.b, 0.3f * grow); _guide.startColor = _guide.endColor = gc; }
                for (int i = 0; i < _emblems.Count; i++)
                {
                    // An emblem is lit if its index is below _lit, or for every index once the
                    // verdict is a success. Otherwise it is dim and faint.
                    Color ec = i < _lit || _result > 0
                        ? new Color(c.r, c.g, c.b, (0.8f + 0.2f * Mathf.Sin(t * 6f + i)) * grow)
                        : new Color(Dim.r, Dim.g, Dim.b, 0.3f * grow);
                    Tint(_emblems[i], _block, ec);
                }
            }
        }

        // The resolution beat: on failure a judgement bolt drops from above, then a single
        // expanding flash. Success reads warm/bright and goes straight to the flash;
        // fail reads hot orange-red.
        private sealed class ImpactView : MonoBehaviour
        {
            private const float FlashSeconds = 0.6f;

            private readonly MaterialPropertyBlock _block = new MaterialPropertyBlock();
            private bool _success;
            private float _radius;
            private float _born;
            private LineRenderer _streak;
            private LineRenderer _ring;
            private MeshRenderer _flash;
            private Vector3 _start;

            internal void Init(bool success, float radius, bool drawStreak)
            {
                _success = success;
                _radius = radius;
                _born = Time.time;
                // The bolt starts 22 above the impact point and offset 4 on x and 2 on z.
                _start = transform.position + new Vector3(4f, StreakHeight, 2f); // slight offset so it feels like coming down rather than vertical line

                // No bolt while the meteor is falling; the meteor carries the verdict then.
                if (drawStreak)
                {
                    GameObject sg = new GameObject("streak");
                    sg.transform.SetParent(transform, false);
                    _streak = sg.AddComponent<LineRenderer>();
                    _streak.useWorldSpace = true;
                    _streak.positionCount = 2;
                    _streak.startWidth = 0.1f;
                    // Example: radius 4 gives 1.2 at the bottom, clamped between 0.8 and 1.6.
                    _streak.endWidth = Mathf.Clamp(radius * 0.3f, 0.8f, 1.6f); // thicker at the bottom, thin at the top
                    _streak.sharedMaterial = PlainsVFX.LineMat();
                    _streak.startColor = new Color(1f, 0.5f, 0.1f, 0f);
                    _streak.endColor = new Color(1f, 0.85f, 0.4f, 1f);
                    _streak.SetPosition(0, _start);
                    _streak.SetPosition(1, _start);
                }

                _flash = AddMesh(transform, "flash", PlainsVFX.DiscMesh(), PlainsVFX.LineMat());
                _flash.transform.localPosition = Vector3.up * 0.15f;
                _flash.enabled = false;

                _ring = PlainsVFX.NewRing(transform, "ring", 0.5f, Gold);
                _ring.transform.localPosition = Vector3.up * 0.15f;
                _ring.enabled = false;
            }

            private void Update()
            {
                float t = Time.time - _born;
                // A success has no drop phase and goes straight to the flash. A failure spends
                // 0.5s on the bolt first.
                float streakDur = _success ? 0f : 0.5f;

                if (t < streakDur)
                {
                    // judgement comes down like a lightning bolt - a 0.5s drop from
                    // _start down to the impact point, head first with the trail behind it.
                    float p = t / streakDur;
                    // Without a streak the failure flash still waits the full 0.5s, with nothing
                    // drawn.
                    if (_streak == null) return;
                    Vector3 head = Vector3.Lerp(_start, transform.position, p);
                    Vector3 down = (transform.position - _start).normalized;
                    _streak.SetPosition(1, head);
                    // The trail reaches its 8m cap at about p = 0.36 of the drop (0.36 × 22).
                    _streak.SetPosition(0, head - down * Mathf.Min(8f, p * StreakHeight)); // trail grows with the drop, at most 8m long
                }
                else
                {
                    if (_streak != null) _streak.enabled = false;

                    // A flash disc and ring expand from the impact point over FlashSeconds
                    // and fade out as a ripple.
                    float u = (t - streakDur) / FlashSeconds;
                    if (u >= 1f) { Destroy(gameObject); return; }

                    Color c = _success ? new Color(1f, 0.9f, 0.45f) : new Color(1f, 0.35f, 0.1f);
                    // The flash grows from 0.3 of the radius to 1.05 on success, or 1.5 on
                    // failure. Example: radius 10 on a failure grows from 3 to 15, with the ring
                    // 10% wider.
                    float size = _radius * Mathf.Lerp(0.3f, _success ? 1.05f : 1.5f, u);
                    _flash.enabled = true;
                    _flash.transform.localScale = new Vector3(size, 1f, size);
                    Tint(_flash, _block, new Color(c.r, c.g, c.b, 0.7f * (1f - u)));
                    _ring.enabled = true;
                    _ring.transform.localScale = new Vector3(size * 1.1f, 1f, size * 1.1f);
                    _ring.startColor = _ring.endColor = new Color(c.r, c.g, c.b, 0.95f * (1f - u));
                }
            }
        }
    }
}
