/*
 * Turns numbered boss events into client-side visuals for a shared-shield round: a gathering
 * circle, a count of players inside it, a success or failure impact, and a separate lava field.
 * One ShieldView circle and one lava view are held in static fields, and announcing a new one
 * retires the previous one. Gather needs an existing circle. ShowCircle resets the gather dedupe
 * fields that Gather reads, and Judge resolves the circle before round-over fades it. Banners from
 * Guide and positional sounds reach only a living local player near the spot, while lava uses ops
 * 1–3 for announce, activate and fade.
 */
using UnityEngine;
using Rift.Boss;
using Rift.Boss.Skills;

namespace Rift.VFX
{
    /// <summary>
    /// Order 21 consumer: gilded share-shield + emblem gathering circle + judgement burst, plus Order 22's wide telegraphed lava field.
    /// Events: 95 circle spawn; 96 gather progress; 97 judge; 98 round over.
    /// v0.3.19: the shield circle is the boss's Rift_ShareShield prefab (telegraph animation + 6 Shield_i/On emblems,
    /// lit = players inside; Burst/Disappear particles on resolve); procedural only as fallback.
    /// </summary>
    internal static class PlainsShieldVFX
    {
        /// <summary>
        /// Looked up in PlainsBundle. When the lookup yields nothing, the procedural meshes and
        /// rings are used instead.
        /// </summary>
        internal const string ShieldPrefab = "Rift_ShareShield";
        internal const string LavaPrefab = "Rift_LavaField";
        /// <summary>
        /// EmblemCap limits the procedural emblems. BundleShields is how many Shield_i/On children
        /// are searched for in the prefab, indices 0 to 5.
        /// </summary>
        private const int EmblemCap = 12;
        private const int BundleShields = 6;
        /// <summary>
        /// Lifetime backstops for when the matching removal event never arrives.
        /// </summary>
        private const float CircleLifeSeconds = 40f;
        private const float LavaSafetySeconds = 90f;
        /// <summary>
        /// Height above the target where the impact streak begins.
        /// </summary>
        private const float SkyHeight = 22f;

        /// <remarks>Only living local players near the spot get the banner.</remarks>
        private static void Guide(Vector3 center, string text, bool urgent = false)
        {
            Player p = Player.m_localPlayer;
            if (p != null && !p.IsDead() && PlainsVFX.NearLocal(center, GuideNearRange))
            {
                // The banner is shown for 5 seconds. The urgent flag is passed through unchanged.
                RiftCenterBanner.Show(text, 5f, urgent);
            }
        }

        private const float GuideNearRange = 70f;
        private const float BurstLifeSeconds = 3f;
        private const float DisappearLifeSeconds = 2f;
        private static readonly Color Gold = new Color(1f, 0.82f, 0.28f, 1f);
        private static readonly Color Dim = new Color(0.5f, 0.42f, 0.18f, 1f);
        // Dedupe the gather guide by its own content (inside, total) so repeated identical gather events don't re-ping the banner.
        private static int _lastInside = -1;
        private static int _lastTotal = -1;
        private static ShieldView _circle;
        private static PlainsLavaView _lava;
        private static Mesh _shieldMesh;
        /// <summary>
        /// Time the gather banner was last shown. It is used to throttle identical repeats.
        /// </summary>
        private static float _lastGather;
        /// <summary>
        /// Gather banners are suppressed until this time, so the first round's start text is not
        /// overwritten right away.
        /// </summary>
        private static float _holdGatherUntil;

        /// <summary>
        /// Unknown types are ignored. The meaning of id and f depends on the type: round and radius
        /// for 95, players inside and the total rounded from f for 96, success flag and radius for
        /// 97.
        /// </summary>
        internal static void Event(int type, int id, Vector3 pos, float f)
        {
            switch (type)
            {
                case 95:
                    ShowCircle(id, pos, f);
                    break;
                case 96:
                    Gather(id, Mathf.RoundToInt(f));
                    break;
                case 97:
                    // Only an id of exactly 1 counts as success.
                    Judge(id == 1, pos, f);
                    break;
                case 98:
                    RemoveCircle();
                    PlainsGiantMeteorVFX.End();
                    break;
            }
        }

        /// <summary>Boss defeat / raid reset: stop every in-flight circle and lava field.</summary>
        internal static void ClearAll()
        {
            RemoveCircle();
            PlainsGiantMeteorVFX.ClearAll();
            if (_lava != null)
            {
                // The lava field is destroyed immediately here, unlike op 3, which fades it.
                Object.Destroy(_lava.gameObject);
            }
            _lava = null;
        }

        private static void ShowCircle(int round, Vector3 pos, float radius)
        {
            // Only one circle exists at a time, so a new round fades out the previous one.
            RemoveCircle();
            // The radius has a floor of 0.5.
            radius = Mathf.Max(0.5f, radius);
            // The event position is projected onto the terrain surface before placing the circle.
            Vector3 ground = PlainsRotaryVFX.SurfacePoint(pos);
            GameObject root = new GameObject("Rift_ShareShield");
            root.transform.position = ground + Vector3.up * 0.10f;
            ShieldView view = root.AddComponent<ShieldView>();
            view.Init(radius, ground);
            _circle = view;
            Rift.Audio.YagluthAudio.PlayShieldAppear(ground);
            _lastInside = _lastTotal = -1; _lastGather = 0f;   // new circle — the first gather count guides (v0.3.19)
            // Example: in round 1 created at time 100, gather banners stay silent until 102.5. In
            // rounds 2 and later there is no hold.
            _holdGatherUntil = round > 1 ? 0f : Time.time + 2.5f; // first round needs no per-round explainer
            if (round <= 1) Guide(ground, Rift.Util.RiftYagluthShieldTexts.Get("rift_shield_start"));
            Object.Destroy(root, CircleLifeSeconds);
        }

        private static void RemoveCircle()
        {
            // A circle already destroyed by its 40 s timer compares equal to null, so no sound
            // plays. The field is cleared either way.
            if (_circle != null)
            {
                Rift.Audio.YagluthAudio.PlayShieldVanish(_circle.Center);
                _circle.PlayDisappear();
                // The circle fades over 0.3 s and ShieldView destroys itself once its alpha factor
                // reaches zero.
                _circle.BeginFade(0.30f);
            }
            _circle = null;
        }

        private static void Gather(int inside, int total)
        {
            if (_circle == null)
            {
                return;
            }

            _circle.SetProgress(inside, total);
            // Ticks only when the count rises above the last one, with −1 treated as 0. For
            // example, 2→3 ticks, 3→2 is silent, and a first count of 0 is silent.
            if (inside > Mathf.Max(0, _lastInside))
            {
                Rift.Audio.YagluthAudio.PlayGatherTick(_circle.Center, inside, total);
            }
            // Identical repeats within 1.2 s of the last banner are dropped. After 1.2 s the same
            // count shows the banner again as a reminder.
            if (inside == _lastInside && total == _lastTotal && Time.time - _lastGather < 1.2f)
            {
                return;
            }
            // These are recorded before the hold check while _lastGather stays put. A count first
            // seen during the hold therefore shows its banner when it repeats after the hold ends.
            _lastInside = inside;
            _lastTotal = total;
            if (Time.time < _holdGatherUntil)
            {
                return;
            }

            _lastGather = Time.time;
            // Progress banners are marked urgent.
            Guide(_circle.Center, Rift.Util.RiftYagluthShieldTexts.Get("rift_shield_gather", inside, total), true);
        }

        private static void Judge(bool success, Vector3 pos, float radius)
        {
            Vector3 ground = PlainsRotaryVFX.SurfacePoint(pos);
            if (_circle != null)
            {
                // Resolve runs before PlayBurst, and the burst plays only on success. A failed
                // round just turns red.
                _circle.Resolve(success);
                if (success)
                {
                    _circle.PlayBurst();
                }
            }
            // This state is sampled before OnJudge runs. It picks the judge sound and whether
            // ImpactView draws its own streak.
            bool giant = PlainsGiantMeteorVFX.Active;
            Rift.Audio.YagluthAudio.PlayJudge(success, ground, giant);
            PlainsGiantMeteorVFX.OnJudge(success);
            GameObject impact = new GameObject("Rift_ShareImpact");
            impact.transform.position = ground;
            // The streak is skipped when the giant meteor is active. The impact radius has a floor
            // of 0.5.
            impact.AddComponent<ImpactView>().Init(success, Mathf.Max(0.5f, radius), !giant);
            Guide(ground, Rift.Util.RiftYagluthShieldTexts.Get(success ? "rift_shield_success" : "rift_shield_fail"));
            // Near players hear the raid's verdict; the judge cast itself is already audible.
            if (PlainsVFX.NearLocal(ground, GuideNearRange)) Rift.Audio.RaidAudio.PlayOnce(success ? "raid_success" : "raid_fail", ground, 2f);
        }

        /// <summary>
        /// sender is unused here. op 1 decodes the payload and treats f as a lead time; op 3 treats
        /// f as the fade duration. Other ops are ignored.
        /// </summary>
        internal static void OnLava(long sender, int op, float f, string payload)
        {
            switch (op)
            {
                case 1:
                    LavaFieldLayout layout = LavaFieldLayout.Decode(payload);
                    // A payload that does not decode leaves the current field untouched.
                    if (layout == null)
                    {
                        break;
                    }
                    // A re-announced layout before any hazard exists rebuilds the tiles in place instead of stacking a second field.
                    if (_lava != null && f <= 0f)
                    {
                        _lava.Rebuild(layout);
                        break;
                    }
                    // Any other announce replaces the current field outright.
                    if (_lava != null)
                    {
                        Object.Destroy(_lava.gameObject);
                    }
                    GameObject root = new GameObject("Rift_ShareLava");
                    root.transform.position = layout.Origin;
                    _lava = root.AddComponent<PlainsLavaView>();
                    // A negative lead time is clamped to 0.
                    _lava.Init(layout, Mathf.Max(0f, f));
                    Object.Destroy(root, LavaSafetySeconds);
                    Vector3 lavaCenter = layout.Origin;
                    Guide(lavaCenter, Rift.Util.RiftYagluthShieldTexts.Get("rift_shield_lava_warn"));
                    // The procedural warning sounds play only within 120 units and only when
                    // PlayLavaWarn reports false.
                    if (PlainsVFX.NearLocal(lavaCenter, 120f)
                        && !Rift.Audio.YagluthAudio.PlayLavaWarn(lavaCenter))
                    {
                        Rift.Audio.ProceduralAudio.PlayLayeredWarningSfx(lavaCenter, 1f);
                        // The charge sound lasts at least 0.5 s even when the lead time is
                        // shorter.
                        Rift.Audio.ProceduralAudio.PlayGroundChargeSfx(lavaCenter, Mathf.Max(0.5f, f), 1f);
                    }
                    break;
                case 2:
                    if (_lava != null)
                    {
                        // Without an announced field, activation does nothing.
                        _lava.Activate();
                    }
                    break;
                case 3:
                    if (_lava != null)
                    {
                        _lava.BeginFade(f);
                        Guide(_lava.Center, Rift.Util.RiftYagluthShieldTexts.Get("rift_shield_done"));
                        // Dropping the reference makes later op 2 and op 3 events no-ops until the
                        // next announce.
                        _lava = null;
                    }
                    break;
            }
        }

        // ----- shared geometry helpers -----

        /// <summary>Shield emblem silhouette: square head narrowing into a lower body that ends in a point.</summary>
        private static Mesh ShieldMesh()
        {
            // Built once and cached. Every procedural emblem shares this mesh.
            if (_shieldMesh != null)
            {
                return _shieldMesh;
            }
            Mesh m = new Mesh();
            m.name = "Rift_ShieldEmblem";
            // Flat in the XZ plane at y = 0, with the square head toward +Z and the point at −Z.
            m.vertices = new[]
            {
                new Vector3(-0.5f, 0f, 0.5f),    // 0 top-left
                new Vector3( 0.5f, 0f, 0.5f),    // 1 top-right
                new Vector3( 0.5f, 0f, -0.05f),  // 2 narrow-right
                new Vector3( 0f,   0f, -0.6f),   // 3 point
                new Vector3(-0.5f, 0f, -0.05f),  // 4 narrow-left
            };
            // Three triangles fanned from vertex 0 cover the pentagon.
            m.triangles = new[] { 0, 1, 2, 0, 2, 3, 0, 3, 4 };
            _shieldMesh = m;
            // Bounds are recomputed for culling after the mesh is assigned to the cache.
            _shieldMesh.RecalculateBounds();
            return _shieldMesh;
        }

        /// <summary>
        /// A null renderer is skipped, which matters on the prefab path where _fill is never
        /// created. One property block is reused for several renderers because SetPropertyBlock
        /// copies its values.
        /// </summary>
        private static void Tint(MeshRenderer r, MaterialPropertyBlock block, Color c)
        {
            if (r == null)
            {
                return;
            }
            // This only affects shaders that expose a _Color property.
            block.SetColor("_Color", c);
            r.SetPropertyBlock(block);
        }

        private static MeshRenderer AddMesh(Transform parent, string name, Mesh mesh, Material mat)
        {
            GameObject go = new GameObject(name);
            go.transform.SetParent(parent, false);
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            MeshRenderer r = go.AddComponent<MeshRenderer>();
            r.sharedMaterial = mat;
            // These overlays neither cast nor receive shadows.
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            r.receiveShadows = false;
            return r;
        }

        // =====================================================================
        // Shield circle: per-round boss call with up to 12 emblems around the rim.
        // =====================================================================
        private sealed class ShieldView : MonoBehaviour
        {
            /// <summary>
            /// Terrain point of the circle, used for sounds and banners.
            /// </summary>
            internal Vector3 Center;
            private float _radius;
            private float _born;
            /// <summary>
            /// A negative value means no fade has started.
            /// </summary>
            private float _fadeStart = -1f;
            private float _fadeLen = 0.3f;
            private MeshRenderer _fill;
            private LineRenderer _rim;
            private LineRenderer _inner;
            private readonly System.Collections.Generic.List<MeshRenderer> _emblems
                = new System.Collections.Generic.List<MeshRenderer>();
            private readonly System.Collections.Generic.List<GameObject> _ons
                = new System.Collections.Generic.List<GameObject>();
            private readonly MaterialPropertyBlock _block = new MaterialPropertyBlock();
            /// <summary>
            /// Number of lit procedural emblems. Prefab emblems are switched on and off instead.
            /// </summary>
            private int _lit;
            /// <summary>
            /// Emblem color depends on this: pending, success or fail.
            /// </summary>
            private int _result;   // 0 pending, 1 success, -1 fail
            /// <summary>
            /// A non-null _inst marks the prefab path. PlayDisappear clears it.
            /// </summary>
            private GameObject _inst;
            private Transform _burst;
            private Transform _disappear;

            internal void Init(float radius, Vector3 center)
            {
                _radius = radius;
                Center = center;
                _born = Time.time;

                // Reference: Rift_ShareShield = circle telegraph (animation + 6 Shield_i emblem objects with On/Off, lit =
                // players inside) + Burst/Disappear particle mounts. Procedural fallback below.
                GameObject fromBundle = PlainsBundle.Get(PlainsShieldVFX.ShieldPrefab);
                if (fromBundle != null)
                {
                    GameObject inst = Object.Instantiate(fromBundle, transform);
                    inst.transform.localPosition = Vector3.zero;
                    // The prefab is scaled by the radius on x and z only.
                    inst.transform.localScale = new Vector3(radius, 1f, radius);
                    foreach (ParticleSystem ps in inst.GetComponentsInChildren<ParticleSystem>(true))
                    {
                        ps.Play(true);
                    }
                    _inst = inst;
                    // Find returns null when a child is missing. PlayDisappear checks for that
                    // case.
                    _burst = inst.transform.Find("Burst");
                    _disappear = inst.transform.Find("Disappear");
                    for (int i = 0; i < BundleShields; i++)
                    {
                        // Missing Shield_i/On children are skipped, so _ons can hold fewer than
                        // six entries. Each one starts switched off.
                        Transform on = inst.transform.Find("Shield_" + i + "/On");
                        if (on != null) { on.gameObject.SetActive(false); _ons.Add(on.gameObject); }
                    }
                }
                else
                {
                    // Gilded ground disc + double golden rim.
                    _fill = AddMesh(transform, "fill", PlainsVFX.DiscMesh(), PlainsVFX.LineMat());
                    _fill.transform.localScale = new Vector3(radius, 1f, radius);
                    _rim = PlainsVFX.NewRing(transform, "rim", 0.35f, Gold);
                    _rim.transform.localScale = new Vector3(radius, 1f, radius);
                }

                // The inner ring exists only on the procedural path. On the prefab path _fill,
                // _rim and _inner stay null, and Update guards each of them.
                if (_inst != null) return;
                _inner = PlainsVFX.NewRing(transform, "inner", 0.15f, Gold);
                _inner.transform.localScale = new Vector3(radius * 0.8f, 1f, radius * 0.8f);
            }

            /// <summary>Reference path: the first <paramref name="lit"/> emblems are switched on, the rest off.</summary>
            private void SetLit(int lit)
            {
                // Indices at or beyond lit are switched off. Null entries are skipped.
                for (int i = 0; i < _ons.Count; i++)
                {
                    if (_ons[i] != null)
                    {
                        _ons[i].SetActive(i < lit);
                    }
                }
            }

            /// <summary>Judged perfectly: the prefab's particles detach to world space before this circle fades (v0.3.19).</summary>
            internal void PlayBurst() => PlainsGiantMeteorVFX.PlayDetached(_burst, BurstLifeSeconds);

            /// <summary>Round resolved (any path): boss removes its share shield with the authored Disappear particles (v0.3.19).</summary>
            internal void PlayDisappear()
            {
                // The check makes a second call a no-op, because _disappear is cleared after the
                // first.
                if (_disappear == null)
                {
                    return;
                }
                PlainsGiantMeteorVFX.PlayDetached(_disappear, DisappearLifeSeconds);
                _disappear = null;
                if (_inst != null)
                {
                    Object.Destroy(_inst);   // the circle fill would otherwise linger over the fade window
                }
                _inst = null;
                // With _ons empty, later SetLit calls change nothing.
                _ons.Clear();
            }

            internal void SetProgress(int inside, int total)
            {
                // Prefab emblems. Example: 6 emblems, 9 players, 4 inside gives round(4 × 6 / 9) =
                // 3 lit. With 6 or fewer players the lit count is the number inside, and when
                // everyone is inside all are lit.
                if (_ons.Count > 0)
                {
                    // Reference emblems: lit count = inside, scaled when the party exceeds the emblem count.
                    SetLit(inside >= total ? _ons.Count
                        : (total <= _ons.Count ? inside : Mathf.RoundToInt(inside * (float)_ons.Count / total)));
                    return;
                }
                // Procedural path. The slot count is the total clamped to 1–12, so a total of 0
                // still builds one emblem.
                int slots = Mathf.Clamp(total, 1, EmblemCap);
                // Emblems are rebuilt only when the slot count changes.
                if (_emblems.Count != slots)
                {
                    BuildEmblems(slots);
                }
                // Example: 20 players, 5 inside gives round(5 × 12 / 20) = 3 lit.
                _lit = inside >= total ? slots : (total <= EmblemCap ? inside : Mathf.RoundToInt(inside * (float)slots / total));
            }

            private void BuildEmblems(int count)
            {
                // Old emblem objects are destroyed before new ones are laid out.
                foreach (MeshRenderer old in _emblems)
                {
                    if (old != null) Object.Destroy(old.gameObject);
                }
                _emblems.Clear();
                // Example: radius 5 gives 0.8. Radius 2 hits the 0.5 floor and radius 10 hits the
                // 1.1 cap.
                float emblemSize = Mathf.Clamp(_radius * 0.16f, 0.5f, 1.1f);
                for (int i = 0; i < count; i++)
                {
                    // Emblems sit at evenly spaced angles around the rim, starting on +X.
                    float a = i / (float)count * Mathf.PI * 2f;
                    Vector3 out_ = new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a));
                    MeshRenderer emblem = AddMesh(transform, "emblem", ShieldMesh(), PlainsVFX.LineMat());
                    // Each emblem sits at 90% of the radius, lifted 0.03 above the disc.
                    emblem.transform.localPosition = out_ * (_radius * 0.9f) + Vector3.up * 0.03f;
                    // Emblem's forward (+Z) faces outward from the circle center.
                    emblem.transform.localRotation = Quaternion.LookRotation(out_, Vector3.up);
                    emblem.transform.localScale = new Vector3(emblemSize, 1f, emblemSize);
                    _emblems.Add(emblem);
                }
            }

            internal void Resolve(bool success)
            {
                _result = success ? 1 : -1;
                if (success)
                {
                    // Prefab emblems all light up here. Procedural emblems light through _result
                    // in Update.
                    SetLit(_ons.Count);   // then the disc goes gold below
                }
            }

            internal void BeginFade(float seconds)
            {
                _fadeStart = Time.time;
                // The 0.05 floor keeps the fade division in Update away from zero.
                _fadeLen = Mathf.Max(0.05f, seconds);
            }

            private void Update()
            {
                float age = Time.time - _born;
                // The alpha factor grows from 0 to 1 over the first 0.4 s.
                float pop = Mathf.Clamp01(age / 0.4f);
                if (_fadeStart >= 0f)
                {
                    // Example: a 0.3 s fade at 0.15 s in halves the factor. Once it reaches zero,
                    // Update destroys the circle.
                    pop *= 1f - (Time.time - _fadeStart) / _fadeLen;
                }
                if (pop <= 0f)
                {
                    Destroy(gameObject);
                    return;
                }

                // Blink ranges from 0.7 to 1.0 in brightness.
                float blink = 0.85f + 0.15f * Mathf.Sin(age * 4f);
                // Idle = gilded; success = bright gold; fail = red-orange.
                Color status = _result > 0 ? new Color(1f, 0.95f, 0.6f)
                    : _result < 0 ? new Color(1f, 0.3f, 0.15f) : Gold;

                // Tint skips this on the prefab path, where _fill is null.
                Tint(_fill, _block, new Color(status.r, status.g, status.b, 0.22f * pop * blink));
                if (_rim != null)
                {
                    _rim.startColor = _rim.endColor = new Color(status.r, status.g, status.b, 0.95f * pop);
                }
                if (_inner != null)
                {
                    _inner.startColor = _inner.endColor = new Color(status.r, status.g, status.b, 0.5f * pop * blink);
                }
                for (int i = 0; i < _emblems.Count; i++)
                {
                    bool lit = i < _lit || _result > 0;   // success fills every emblem
                    // Lit emblems shimmer, with the phase offset by index so they do not pulse in
                    // unison. Unlit emblems stay dim at 30% alpha.
                    Color c = lit ? new Color(status.r, status.g, status.b, (0.8f + 0.2f * Mathf.Sin(age * 6f + i)) * pop)
                                  : new Color(Dim.r, Dim.g, Dim.b, 0.3f * pop);
                    Tint(_emblems[i], _block, c);
                }
            }
        }

        // =====================================================================
        // Judgement burst: one-off streak + flash + ground ring at the target.
        // =====================================================================
        private sealed class ImpactView : MonoBehaviour
        {
            private bool _success;
            private float _radius;
            private float _born;
            private LineRenderer _streak;
            private LineRenderer _ring;
            private MeshRenderer _flash;
            private readonly MaterialPropertyBlock _block = new MaterialPropertyBlock();
            private Vector3 _start;

            /// <summary>
            /// drawStreak is false when the giant meteor is active.
            /// </summary>
            internal void Init(bool success, float radius, bool drawStreak)
            {
                _success = success;
                _radius = radius;
                _born = Time.time;
                // The streak starts 22 units up and offset 4 on x and 2 on z from the target.
                _start = transform.position + new Vector3(4f, SkyHeight, 2f);

                // Slim gold/orange bolt falling onto the emblem — skipped when the giant meteor is active.
                if (drawStreak)
                {
                    GameObject streakGo = new GameObject("streak");
                    streakGo.transform.SetParent(transform, false);
                    _streak = streakGo.AddComponent<LineRenderer>();
                    _streak.useWorldSpace = true;
                    _streak.positionCount = 2;
                    _streak.startWidth = 0.1f;
                    // Example: radius 3.5 gives an end width of 1.05, clamped between 0.8 and 1.6.
                    _streak.endWidth = Mathf.Clamp(radius * 0.30f, 0.8f, 1.6f);
                    _streak.sharedMaterial = PlainsVFX.LineMat();
                    _streak.startColor = new Color(1f, 0.5f, 0.1f, 0f);
                    _streak.endColor = new Color(1f, 0.85f, 0.4f, 1f);
                    // Both points start at the sky position, so nothing is visible until Update
                    // moves the head.
                    _streak.SetPosition(0, _start);
                    _streak.SetPosition(1, _start);
                }

                // Flash disc + ground ring (gold on success, orange-red on fail).
                _flash = AddMesh(transform, "flash", PlainsVFX.DiscMesh(), PlainsVFX.LineMat());
                _flash.transform.localPosition = Vector3.up * 0.15f;
                // Flash and ring stay hidden until the strike phase ends.
                _flash.enabled = false;
                _ring = PlainsVFX.NewRing(transform, "ring", 0.5f, Gold);
                _ring.transform.localPosition = Vector3.up * 0.15f;
                _ring.enabled = false;
            }

            private void Update()
            {
                const float strikeSeconds = 0.5f;
                const float flashSeconds = 0.6f;
                float age = Time.time - _born;

                // During the first 0.5 s the head travels from the sky to the target. The tail
                // length is min(8, u × 22): 5.5 at u = 0.25, and capped at 8 from about u = 0.36.
                if (age < strikeSeconds)
                {
                    float u = age / strikeSeconds;
                    if (_streak == null)
                    {
                        // Without a streak, this phase shows nothing and the flash appears at 0.5
                        // s.
                        return;
                    }
                    Vector3 head = Vector3.Lerp(_start, transform.position, u);
                    Vector3 dir = (transform.position - _start).normalized;
                    _streak.SetPosition(1, head);
                    _streak.SetPosition(0, head - dir * Mathf.Min(8f, u * SkyHeight));
                    return;
                }

                if (_streak != null)
                {
                    _streak.enabled = false;
                }
                // The flash phase lasts 0.6 s, so the object lives 1.1 s in total.
                float t = (age - strikeSeconds) / flashSeconds;
                if (t >= 1f)
                {
                    Destroy(gameObject);
                    return;
                }
                Color c = _success ? new Color(1f, 0.9f, 0.45f) : new Color(1f, 0.35f, 0.1f);
                // Size grows from 0.3 × radius to 1.05 × radius on success or 1.5 × radius on
                // failure. The ring is drawn 10% larger, and both fade linearly to transparent.
                float s = _radius * Mathf.Lerp(0.3f, _success ? 1.05f : 1.5f, t);
                _flash.enabled = true;
                _flash.transform.localScale = new Vector3(s, 1f, s);
                Tint(_flash, _block, new Color(c.r, c.g, c.b, 0.7f * (1f - t)));
                _ring.enabled = true;
                _ring.transform.localScale = new Vector3(s * 1.1f, 1f, s * 1.1f);
                _ring.startColor = _ring.endColor = new Color(c.r, c.g, c.b, 0.95f * (1f - t));
            }
        }
    }
}
