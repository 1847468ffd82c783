/*
 * Drives the mist boss's phase-three rotating sweep disc from numbered boss events, and forwards
 * the ring event types to a separate ring effect. A start event spawns a charging orb and
 * registers a SweepView in a shared id-keyed map. Later rise, rotate and end events for the same
 * id adjust or retire that view. Each frame the view shows the charge orb, then reveals the disc.
 * It either feeds angle, sector and growth values to a prefab shader or spins and fades a disc
 * built from fan meshes, spokes and a rim.
 */
using System;
using System.Collections.Generic;
using Jotunn.Managers;
using Rift.Boss;
using Rift.Config;
using UnityEngine;

namespace Rift.VFX
{
    internal static class MistPhase3VFX
    {
        /// <summary>
        /// Per-sweep animator whose clock, ClockStart, measures time from the charge start; Rise
        /// can shift that clock later.
        /// </summary>
        private sealed class SweepView : MonoBehaviour
        {
            private readonly MaterialPropertyBlock _block = new MaterialPropertyBlock();
            /// <summary>
            /// -1 means End has not been called; a non-negative value is the time the fade began
            /// and blocks any second End.
            /// </summary>
            private float _endStart = -1f;
            private bool _shown;

            /// <summary>
            /// Durations in seconds (Charge, Grow, Rotate), lane radius in world units (Lane),
            /// start angle in radians (A0); all are set once by BeginSweep except Grow and Rotate,
            /// which events can override.
            /// </summary>
            internal float Charge;
            internal float Grow;
            internal float Rotate;
            internal float Lane;
            internal float A0;
            internal float ClockStart;
            internal int Sectors;
            internal bool IsFallback;

            /// <summary>
            /// ChargeOrb is non-null only for the built sphere orb, which ShowDisc uses to choose
            /// between hiding the charge effect at once and letting its particles finish.
            /// </summary>
            internal GameObject ChargeFx;
            internal GameObject DiscRoot;
            internal Transform ChargeOrb;
            internal Transform Spin;
            internal Transform PoisonGroup;
            internal MeshRenderer SafeFan;
            internal MeshRenderer[] PoisonLayers;
            internal MeshRenderer[] DiscRenderers;
            internal LineRenderer Rim;

            private const float FadeOut = 0.7f;

            /// <summary>
            /// Grow values of 0.05 or less keep the configured growth time; the clock is rewound so
            /// t equals Charge now, which makes LateUpdate reveal the disc on this frame if it was
            /// still charging.
            /// </summary>
            internal void Rise(float grow)
            {
                if (grow > 0.05f) Grow = grow;
                ClockStart = Time.time - Charge; // sweep opens at t = charge
            }

            /// <summary>
            /// normal=true starts a 0.7 s alpha fade and destroys the object just after it ends;
            /// false removes it immediately.
            /// </summary>
            internal void End(bool normal)
            {
                if (_endStart >= 0f) return;
                if (!normal)
                {
                    UnityEngine.Object.Destroy(gameObject);   // aborted: nothing dissolves
                    return;
                }
                _endStart = Time.time;
                UnityEngine.Object.Destroy(gameObject, FadeOut + 0.05f);
            }

            /// <summary>
            /// Swings the disc half a turn and back: sweep rises 0→1 over Rotate seconds, falls 1→0
            /// over the next Rotate, then stays 0. With Charge 2, Grow 0.8, Rotate 6 the angle
            /// leaves A0 at t=2.8, reaches A0+π at 8.8 and is back at A0 from 14.8 on.
            /// </summary>
            private float Angle(float t)
            {
                float t2 = t - (Charge + Grow); // angle freezes until the sweep opens
                float sweep = 0f;
                if (t2 > 0f)
                    sweep = t2 < Rotate ? t2 / Rotate
                          : t2 < 2f * Rotate ? 2f - t2 / Rotate
                          : 0f;
                return A0 + Mathf.PI * sweep;
            }

            /// <summary>
            /// Runs once, when the charge phase ends, and turns the disc on and the charge effect
            /// off.
            /// </summary>
            private void ShowDisc()
            {
                _shown = true;
                if (DiscRoot != null) DiscRoot.SetActive(true);
                if (ChargeFx != null)
                {
                    foreach (var ps in ChargeFx.GetComponentsInChildren<ParticleSystem>(true))
                        ps.Stop(true, ParticleSystemStopBehavior.StopEmitting);
                    if (ChargeOrb != null)
                        ChargeFx.SetActive(false);
                    else
                    {
                        // Prefab charge effect: its meshes vanish now and the object is removed
                        // 1.5 s later, once the remaining particles have had time to fade.
                        foreach (var r in ChargeFx.GetComponentsInChildren<MeshRenderer>(true)) r.enabled = false;
                        UnityEngine.Object.Destroy(ChargeFx, 1.5f);
                    }
                }
            }

            private void LateUpdate()
            {
                float t = Time.time - ClockStart;
                // a is the end-fade multiplier: 1 until End, then linear down to 0 over FadeOut.
                float a = _endStart >= 0f
                    ? 1f - Mathf.Clamp01((Time.time - _endStart) / FadeOut)
                    : 1f;

                if (!_shown && t >= Charge) ShowDisc();

                float charge01 = Mathf.Clamp01(t / Charge);
                // flicker oscillates between 0.76 and 1.0.
                float flicker = 0.88f + 0.12f * Mathf.Sin(t * 5f);

                if (!_shown)
                {
                    // pre-disc: neutral gathering burst, no prediction yet
                    if (ChargeOrb != null)
                        ChargeOrb.localScale = Vector3.one *
                                               Mathf.Lerp(0.5f, 2.2f, charge01) *
                                               (0.9f + 0.1f * Mathf.Sin(t * 14f));
                    return;
                }

                // Smoothed 0→1 growth over Grow seconds after the charge ends.
                float grow = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((t - Charge) / Grow));
                float a0 = Angle(t);
                if (!IsFallback)
                {
                    // prefab disc: the shader draws angle, sectors and growth
                    _block.Clear();
                    _block.SetFloat("_Angle", a0);
                    _block.SetFloat("_Sectors", Sectors);
                    _block.SetFloat("_Grow", grow);
                    _block.SetFloat("_Pulse", 0.5f + 0.5f * Mathf.Sin(t * 3f));
                    _block.SetFloat("_MaxRadius", Lane);
                    _block.SetColor("_Color", new Color(1f, 1f, 1f, a));
                    foreach (var r in DiscRenderers)
                        if (r != null) r.SetPropertyBlock(_block);
                    return;
                }

                // built-at-runtime dial: transform spin + alpha/radius layers
                Spin.rotation = Quaternion.Euler(0f, -a0 * Mathf.Rad2Deg, 0f);
                // The safe fan fades in with growth; the poison group instead grows in size below.
                MistPhase3VFX.SetAlpha(_block, SafeFan, MistPhase3VFX.Blue, 0.3f * flicker * a * grow);

                // Scale is clamped to 0.001 instead of 0 so the transform never collapses to a
                // zero scale.
                PoisonGroup.localScale = new Vector3(Mathf.Max(0.001f, grow), 1f, Mathf.Max(0.001f, grow));
                // One alpha per poison layer; BuildFallbackDisc creates exactly three, and the
                // middle one is drawn in the haze colour.
                float[] fanAlpha = { 0.34f, 0.2f, 0.12f };
                for (int i = 0; i < PoisonLayers.Length; i++)
                    MistPhase3VFX.SetAlpha(_block, PoisonLayers[i], i == 1 ? MistPhase3VFX.PoisonHaze : MistPhase3VFX.Poison, fanAlpha[i] * flicker * a);

                if (Rim != null)
                    Rim.startColor = Rim.endColor =
                        new Color(MistPhase3VFX.Blue.r, MistPhase3VFX.Blue.g, MistPhase3VFX.Blue.b, 0.5f * a);
            }
        }

        /// <summary>
        /// Event type codes handled here; 70 to 72 are passed on to MistPhase3RingVFX.
        /// </summary>
        private const int SweepStart = 50, SweepRise = 51, SweepEnd = 53, SweepRotate = 54;

        /// <summary>
        /// Live sweeps by event id; entries can be Unity-null once their object is destroyed, hence
        /// the null checks and Prune.
        /// </summary>
        private static readonly Dictionary<int, SweepView> Sweeps = new Dictionary<int, SweepView>();

        internal static readonly Color Blue = new Color(0.45f, 0.72f, 1f, 1f);
        internal static readonly Color Poison = new Color(0.78f, 0.28f, 0.72f, 1f);
        internal static readonly Color PoisonHaze = new Color(0.62f, 0.3f, 0.85f, 1f);

        /// <summary>
        /// Every sweep object is destroyed after this many seconds even if no end event arrives.
        /// </summary>
        internal const float MaxLife = 60f; // hard cap: never outlive the arena

        /// <summary>
        /// Dispatches one boss event; only a sweep start returns the new object. f carries the
        /// per-type value: charge seconds, rotate seconds, grow seconds, or the end mode, where f
        /// below 0.5 fades and anything else aborts.
        /// </summary>
        internal static GameObject Event(BossPhaseController owner, int id, int type, Vector3 pos, float f)
        {
            switch (type)
            {
                case SweepStart: return BeginSweep(owner, id, pos, f);
                case SweepRotate:
                    // Rotate values of 0.1 or less are ignored, keeping the current duration.
                    if (Sweeps.TryGetValue(id, out var v) && v != null && f > 0.1f) v.Rotate = f;
                    return null;
                case SweepRise:
                    if (Sweeps.TryGetValue(id, out var r) && r != null)
                    {
                        r.Rise(f);
                        Audio.MistAudio.PlayFogPeak(r.transform.position); // fog peaks with the disc
                        GameCamera.instance?.AddShake(r.transform.position, 40f, 0.6f,
                            false /*extraEffects*/);
                    }
                    return null;
                case SweepEnd:
                    if (Sweeps.TryGetValue(id, out var u))
                    {
                        // The id is removed before End, so later events for it are ignored even
                        // while the disc fades.
                        Sweeps.Remove(id);
                        if (u != null) u.End(f < 0.5f);
                    }
                    return null;
                case 70:
                case 71:
                case 72:
                    return MistPhase3RingVFX.Event(owner, id, type, pos, f);
                default: return null;
            }
        }

        /// <summary>
        /// Keys are collected first because removing entries while enumerating the dictionary would
        /// throw.
        /// </summary>
        private static void Prune<T>(Dictionary<int, T> dict) where T : UnityEngine.Object
        {
            List<int> dead = null;
            foreach (var kv in dict)
                if (kv.Value == null) { if (dead == null) dead = new List<int>(); dead.Add(kv.Key); }
            if (dead != null) foreach (int k in dead) dict.Remove(k);
        }

        /// <summary>
        /// Golden-ratio spread so consecutive ids start at well-separated angles, e.g. id 2 gives
        /// 0.236·2π ≈ 1.48 rad.
        /// </summary>
        private static float StartAngle(int id) => (id * 0.6180339f % 1f) * Mathf.PI * 2f;

        /// <summary>
        /// Picks whichever of the two phase parameter sets has chargeSeconds within 0.05 of this
        /// charge; e.g. charge 3 with sweep at 2.5 and rings at 3.0 selects rings. With no match it
        /// prefers a non-empty sweep set.
        /// </summary>
        private static Dictionary<string, object> SweepParams(BossPhaseController owner, float charge)
        {
            var sweep = owner.PhaseParams("mist_sweep");
            var rings = owner.PhaseParams("mist_sweep_rings");
            if (Mathf.Abs((float)RiftJson.GetNum(sweep, "chargeSeconds", -1) - charge) < 0.05f) return sweep;
            if (Mathf.Abs((float)RiftJson.GetNum(rings, "chargeSeconds", -1) - charge) < 0.05f) return rings;
            return sweep.Count > 0 ? sweep : rings;
        }

        /// <summary>
        /// Builds one fan mesh layer at the given height under parent; parity selects which set of
        /// alternating sectors the shared mesh builder fills, 0 for the safe fan and 1 for poison.
        /// </summary>
        private static MeshRenderer NewFan(Transform parent, string name, int sectors, int parity, float height)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            go.transform.localPosition = new Vector3(0f, height, 0f);
            go.AddComponent<MeshFilter>().sharedMesh = PlainsRotaryVFX.FanMesh(sectors, parity);
            var r = go.AddComponent<MeshRenderer>();
            r.sharedMaterial = MistVFX.LineMat();
            return r;
        }

        /// <summary>
        /// Replaces the renderer's colour with c at the clamped alpha; a null renderer is skipped.
        /// </summary>
        private static void SetAlpha(MaterialPropertyBlock block, MeshRenderer r, Color c, float alpha)
        {
            if (r == null) return;
            block.Clear();
            block.SetColor("_Color", new Color(c.r, c.g, c.b, Mathf.Clamp01(alpha)));
            r.SetPropertyBlock(block);
        }

        /// <summary>
        /// Draws sectors unit-length spokes evenly spaced (8 sectors → 45° apart); the parent Spin
        /// scale stretches them to lane length.
        /// </summary>
        private static void NewSpokes(Transform parent, int sectors, Color c)
        {
            for (int i = 0; i < sectors; i++)
            {
                float a = i * Mathf.PI * 2f / sectors;
                var go = new GameObject("Spoke");
                go.transform.SetParent(parent, false);
                var lr = go.AddComponent<LineRenderer>();
                lr.useWorldSpace = false;
                lr.positionCount = 2;
                lr.startWidth = lr.endWidth = 0.16f;
                lr.sharedMaterial = MistVFX.LineMat();
                lr.startColor = lr.endColor = c;
                lr.SetPosition(0, new Vector3(0f, 0.2f, 0f));
                lr.SetPosition(1, new Vector3(Mathf.Cos(a), 0.2f, Mathf.Sin(a)));
            }
        }

        /// <summary>
        /// Builds a new sweep for id, replacing any live one with the same id, and returns its
        /// root.
        /// </summary>
        private static GameObject BeginSweep(BossPhaseController owner, int id, Vector3 pos, float charge)
        {
            Prune(Sweeps);
            if (Sweeps.TryGetValue(id, out var dupe) && dupe != null)
                UnityEngine.Object.Destroy(dupe.gameObject);

            var p = SweepParams(owner, charge);
            // Forces an even count of at least 2, e.g. sectorCount 7 becomes 6.
            int sectors = Mathf.Max(2, RiftJson.GetInt(p, "sectorCount", 8)) & ~1; // even sector count
            if (sectors < 2) sectors = 2;

            var go = new GameObject("Rift_MistSweep");
            go.transform.position = pos;
            var v = go.AddComponent<SweepView>();
            // Each duration is floored at 0.1 s and the lane at 3 units, so the division in
            // LateUpdate and Angle never uses zero.
            v.Charge = Mathf.Max(0.1f, charge);
            v.Grow = Mathf.Max(0.1f, (float)RiftJson.GetNum(p, "growSeconds", 0.8));
            v.Rotate = Mathf.Max(0.1f, (float)RiftJson.GetNum(p, "rotateSeconds", 6));
            v.Lane = Mathf.Max(3f, (float)RiftJson.GetNum(p, "laneLength", 28));
            v.Sectors = sectors;
            v.A0 = StartAngle(id);
            v.ClockStart = Time.time;
            v.ChargeFx = NewChargeFx(go.transform, out v.ChargeOrb);

            var floor = MistBundle.Get("Mist_DiscFloor");
            Transform discPrefab = null;
            if (floor != null)
            {
                var root = UnityEngine.Object.Instantiate(floor, go.transform);
                root.name = "DiscFloor";
                root.transform.localPosition = new Vector3(0f, 0.05f, 0f);
                discPrefab = root.transform.Find("Disc");
                // A disc prefab without a Disc child is discarded, and the fallback disc is built
                // in its place below.
                if (discPrefab == null)
                    UnityEngine.Object.Destroy(root);
                else
                {
                    discPrefab.localScale = new Vector3(v.Lane, 1f, v.Lane); // radius-1 prefab to lane size
                    v.DiscRoot = root;
                    v.DiscRenderers = discPrefab.GetComponentsInChildren<MeshRenderer>(true);
                    root.SetActive(false); // armed-but-invisible while charging
                }
            }

            if (v.DiscRoot == null) BuildFallbackDisc(go.transform, v, sectors);

            Audio.MistAudio.PlayFogRise(pos);

            // Registered last, after both disc variants exist, so events only reach a fully built
            // view.
            Sweeps[id] = v;
            UnityEngine.Object.Destroy(go, MaxLife);
            return go;
        }

        /// <summary>
        /// Runtime disc: a Spin transform scaled to the lane carrying the safe fan and spokes, plus
        /// a Poison group with three stacked fans that grows from near-zero; the unscaled rim ring
        /// sits beside Spin.
        /// </summary>
        private static void BuildFallbackDisc(Transform root, SweepView v, int sectors)
        {
            var discRoot = new GameObject("FallbackDisc");
            discRoot.transform.SetParent(root, false);
            var spin = new GameObject("Spin").transform;
            spin.SetParent(discRoot.transform, false);
            // Spin's XZ scale turns the unit-radius fans and spokes into a lane-radius disc.
            spin.localScale = new Vector3(v.Lane, 1f, v.Lane);
            v.Spin = spin;

            v.SafeFan = NewFan(spin, "Safe", sectors, 0, 0.14f);
            NewSpokes(spin, sectors, new Color(0.85f, 0.9f, 1f, 0.55f));

            var poison = new GameObject("Poison").transform;
            poison.SetParent(spin, false);
            // Starts almost invisible; LateUpdate scales it up with growth.
            poison.localScale = new Vector3(0.001f, 1f, 0.001f);
            v.PoisonGroup = poison;
            v.PoisonLayers = new[]
            {
                NewFan(poison, "P0", sectors, 1, 0.2f),
                NewFan(poison, "P1", sectors, 1, 0.9f),
                NewFan(poison, "P2", sectors, 1, 1.6f)
            };

            v.Rim = MistVFX.NewRing(discRoot.transform, "Rim", 0.3f,
                new Color(Blue.r, Blue.g, Blue.b, 0.6f), v.Lane, 0.16f);

            v.DiscRoot = discRoot;
            v.IsFallback = true;
            discRoot.SetActive(false); // armed-but-invisible while charging
        }

        // cached charge prefab with tint; null fallback is a small purple orb.
        // fallbackOrb is the inner orb that LateUpdate pulses.
        internal static GameObject NewChargeFx(Transform parent, out Transform fallbackOrb)
        {
            fallbackOrb = null;
            var prefab = PlainsBundle.Get("Plains_NovaCharge");
            if (prefab != null)
            {
                // The prefab is kept only if it has an Orb child; otherwise the instance is
                // destroyed and a plain sphere orb is built.
                var inst = UnityEngine.Object.Instantiate(prefab, parent);
                var orb = inst.transform.Find("Orb");
                if (orb != null)
                {
                    inst.name = "MistCharge";
                    inst.transform.localPosition = Vector3.zero;
                    orb.localPosition = new Vector3(0f, 2.5f, 0f); // orb in the air
                    TintCharge(inst);                               // Blue/Poison alternate
                    foreach (var ps in inst.GetComponentsInChildren<ParticleSystem>(true)) ps.Play(true);
                    return inst;
                }
                UnityEngine.Object.Destroy(inst);
            }
            var fx = new GameObject("MistChargeOrb");
            fx.transform.SetParent(parent, false);
            var o = new GameObject("Orb");
            o.transform.SetParent(fx.transform, false);
            o.transform.localPosition = new Vector3(0f, 3f, 0f);
            o.AddComponent<MeshFilter>().sharedMesh = PlainsVFX.PrimMesh(PrimitiveType.Sphere);
            o.AddComponent<MeshRenderer>().sharedMaterial = OrbMat();
            fallbackOrb = o.transform;
            return fx;
        }

        /// <summary>
        /// Particle systems alternate colours by enumeration order while keeping their own alpha;
        /// every tinted mesh gets PoisonHaze with its material's own alpha.
        /// </summary>
        private static void TintCharge(GameObject inst) // PoisonHaze and Blue on alternating emitters
        {
            int i = 0;
            foreach (var ps in inst.GetComponentsInChildren<ParticleSystem>(true))
            {
                var main = ps.main;
                var c = (i++ & 1) == 0 ? PoisonHaze : Blue;
                c.a = main.startColor.color.a; // keep the authored particle alpha
                main.startColor = c;
            }
            var block = new MaterialPropertyBlock();
            foreach (var r in inst.GetComponentsInChildren<MeshRenderer>(true))
            {
                var m = r.sharedMaterial;
                if (m == null) continue;
                // _Color takes priority over _TintColor; materials with neither are left
                // untouched.
                string key = m.HasProperty("_Color") ? "_Color" : m.HasProperty("_TintColor") ? "_TintColor" : null;
                if (key == null) continue;
                var c0 = m.GetColor(key);
                block.Clear();
                block.SetColor(key, new Color(PoisonHaze.r, PoisonHaze.g, PoisonHaze.b, c0.a));
                r.SetPropertyBlock(block);
            }
        }

        private static Material _orbMat;

        /// <summary>
        /// Built on first use and rebuilt if the cached material has been destroyed.
        /// </summary>
        private static Material OrbMat() => _orbMat != null
            ? _orbMat
            : (_orbMat = MistVFX.NewMat(new Color(0.85f, 0.4f, 0.9f, 0.8f), MistTextures.SoftDot()));
    }
}
