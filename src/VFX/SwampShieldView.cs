/*
 * Shows a shield shell and a stun marker around the boss character this component sits on. Update
 * polls the networked ZDO float "Rift_GuardMult" four times a second: a value below 1 raises the
 * shield and a value of 1 or more fades it out. PlayAppear and PlayBreak set three-second windows
 * that override the poll. Each effect uses a bundle prefab when SwampBundle returns one and builds
 * primitives otherwise, and _bundle records which path the shield took. A hum loop starts with the
 * shield and stops when the shield fades or is destroyed.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using Jotunn.Configs;
using Jotunn.Extensions;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;
using Rift.Audio;
using Object = UnityEngine.Object;
using Resources = UnityEngine.Resources;
namespace Rift.VFX
{
    /// <summary>Green-and-purple shield and stun visuals around the Bonemass boss.</summary>
    internal sealed class SwampShieldView : MonoBehaviour
    {
        private static readonly Color ShieldGreen = new Color(0.45f, 0.9f, 0.4f, 0.22f);
        private static readonly Color ShieldPurple = new Color(0.62f, 0.3f, 0.95f, 0.26f);
        /// <summary>
        /// Peak shell alpha for the pulse and the starting alpha for the fade. It is read from the
        /// bundle shell colour, or from ShieldGreen.a on the fallback path.
        /// </summary>
        private float _baseAlpha = 0.22f;
        /// <summary>
        /// Shell colour read from the bundle material. When _bundle is set, this RGB replaces the
        /// green/purple blend but the pulsed alpha is kept.
        /// </summary>
        private Color _bundleRgb = Color.white;
        /// <summary>
        /// Size factor from the boss footprint, at least 2.5. It scales the stun height, orb size
        /// and orbit radius.
        /// </summary>
        private float _stunScale = 1f;
        private Character _boss;
        private ZNetView _nview;
        private GameObject _shield;
        private Material _shellMat;
        private bool _bundle;
        /// <summary>
        /// _brokenUntil blocks Poll from recreating the shield after a break. _forceOnUntil blocks
        /// Poll from fading it after an appear. _t is the running time that drives every sine
        /// animation.
        /// </summary>
        private float _nextPoll, _brokenUntil, _forceOnUntil, _t;
        private AudioSource _hum;
        private GameObject _stun;
        private Transform _stunGround;
        /// <summary>
        /// Filled only for the fallback stun. With a bundle it stays null, so Update does not move
        /// any orbs.
        /// </summary>
        private Transform[] _orbit;
        private float _stunUntil;

        private void Awake()
        {
            _boss  = GetComponent<Character>();
            _nview = GetComponent<ZNetView>();
        }
        /// <summary>
        /// Clears the break lockout and keeps the shield on for 3 s, so a poll that still reads a
        /// multiplier of 1 does not fade it at once. The shield is built with its appear effects
        /// only if none exists yet.
        /// </summary>
        internal void PlayAppear()
        {
            _brokenUntil = 0f;
            _forceOnUntil = Time.time + 3f;
            if (_shield == null) CreateShield(true);
        }
        internal void PlayBreak()
        {
            _brokenUntil = Time.time + 3f;
            _forceOnUntil = 0f;
            // Position and radius must be read before DestroyShield nulls _shield. The world scale
            // stands in for the radius, with 6 used when there is no shield.
            Vector3 at = _shield != null ? _shield.transform.position
                       : _boss != null ? _boss.transform.position : transform.position;
            float rad = _shield != null ? _shield.transform.lossyScale.x : 6f;
            DestroyShield();
            GameObject prefab = SwampBundle.Get("Rift_BonemassShieldBreak");
            GameObject go;
            if (prefab != null)
            {
                go = Object.Instantiate(prefab, at, Quaternion.identity);
                // The break prefab is sized by the shield's world scale. For example, a shield
                // with lossyScale 7 gives a break effect seven times the prefab size.
                go.transform.localScale = Vector3.one * rad;
            }
            else
            {
                go = new GameObject("Rift_ShieldBreak");
                go.transform.position = at;
                // The fallback ring grows from 0.4 to 1.2 times the radius, so a radius of 6 gives
                // a ring from 2.4 to 7.2. Parenting the ring to go keeps it inside the 3 s cleanup
                // below.
                GameObject ring = ProceduralVFX.CreateExpandingRing(this, at, rad * 0.4f, rad * 1.2f,
                    new Color(SwampJarPrefabVFX.Green.r, SwampJarPrefabVFX.Green.g,
                              SwampJarPrefabVFX.Green.b, 0.9f), 0.8f, 0f, 0f);
                if (ring != null) ring.transform.SetParent(go.transform, true);
                SwampJarPrefabVFX.Burst(go.transform, Vector3.zero,
                    new Color(0.7f, 1f, 0.7f, 0.9f), 50, rad * 0.8f, 1.5f, 0.5f);
            }
            Object.Destroy(go, 3f);
            SwampJarAudio.Play("swamp_shield_break", at, 0f);
        }
        private void Update()
        {
            _t += Time.deltaTime;
            if (Time.time >= _nextPoll) { _nextPoll = Time.time + 0.25f; Poll(); }
            if (_shield != null)
            {
                // b pulses between 0 and 1 about every 3.9 s. The hue swings between green and
                // purple about every 12.6 s. The alpha stays between 88% and 100% of _baseAlpha,
                // so a base of 0.22 gives 0.194 to 0.22.
                float b = 0.5f + 0.5f * Mathf.Sin(_t * 1.6f);
                Color col = Color.Lerp(ShieldGreen, ShieldPurple, 0.5f + 0.5f * Mathf.Sin(_t * 0.5f));
                col.a = _baseAlpha * (0.88f + 0.12f * b);
                if (_bundle) col = new Color(_bundleRgb.r, _bundleRgb.g, _bundleRgb.b, col.a);
                SwampJarPrefabVFX.SetCol(_shellMat, col);
            }
            if (_stun != null)
            {
                // The stun is kept one second past _stunUntil before it is torn down.
                if (_boss == null || _boss.IsDead() || Time.time > _stunUntil + 1f) EndStun();
                else
                {
                    // The marker is not parented to the boss, so it is moved above the boss's head
                    // every frame.
                    _stun.transform.position = _boss.transform.position
                        + Vector3.up * (_boss.GetHeight() + 1.2f + 0.6f * _stunScale);
                    if (_stunGround != null) _stunGround.position = _boss.transform.position + Vector3.up * 0.25f;
                    for (int i = 0; _orbit != null && i < _orbit.Length; i++)
                    {
                        // Orbs are spaced evenly: with three, they sit 120° apart and turn at 2.5
                        // rad/s. The orbit radius is 1.1×_stunScale, and the vertical bob is
                        // 0.165×_stunScale.
                        float a = _t * 2.5f + i * Mathf.PI * 2f / _orbit.Length;
                        _orbit[i].localPosition = new Vector3(Mathf.Cos(a), 0.15f * Mathf.Sin(_t * 4f + i), Mathf.Sin(a)) * 1.1f * _stunScale;
                    }
                }
            }
        }
        private void Poll()
        {
            if (_boss == null || _nview == null || !_nview.IsValid()) return;
            ZDO z = _nview.GetZDO(); if (z == null) return;
            // A missing key defaults to 1, which counts as off.
            bool on = z.GetFloat("Rift_GuardMult", 1f) < 1f;
            // Creation waits out the break lockout, and fading waits out the force-on window.
            if (on && _shield == null && Time.time > _brokenUntil) CreateShield(false);
            else if (!on && _shield != null && Time.time > _forceOnUntil) FadeOutShield();
        }
        private void CreateShield(bool appear)
        {
            if (_boss == null) return;
            // The bounds start as a 1-unit cube at the boss position, so they are never empty even
            // with no solid enabled colliders.
            var b = new Bounds(_boss.transform.position, Vector3.one);
            foreach (Collider c in _boss.GetComponentsInChildren<Collider>())
                if (c != null && c.enabled && !c.isTrigger) b.Encapsulate(c.bounds);
            // The size is 1.15 times the largest bounds dimension, with a minimum of 4. Bounds of
            // 5×8×5 give 9.2.
            float ext = Mathf.Max(4f, Mathf.Max(b.size.x, Mathf.Max(b.size.y, b.size.z)) * 1.15f);
            // The shield is a child of the boss, so dividing by the boss scale keeps its world
            // size equal to ext. A boss scale of 2 gives a localScale of 4.6 and a world size of
            // 9.2.
            float radius = ext / Mathf.Max(0.01f, _boss.transform.lossyScale.x);
            GameObject bundle = SwampBundle.Get("Rift_BonemassShield");
            if (bundle != null)
            {
                _shield = Instantiate(bundle, b.center, Quaternion.identity, _boss.transform);
                _shield.transform.position = b.center;
                _shield.transform.localScale = Vector3.one * radius;
                _shellMat = SwampJarPrefabVFX.ChildMat(_shield, "Shell");
                _bundle = true;
                // A shield raised by polling rather than PlayAppear hides the prefab's "Appear"
                // child.
                if (!appear) SwampJarPrefabVFX.SetChildActive(_shield, "Appear", false);
                // Falls back to ShieldPurple when the shell material or its colour property is
                // missing.
                Color shellColor = _shellMat != null && _shellMat.HasProperty(SwampJarPrefabVFX.Color_)
                    ? _shellMat.GetColor(SwampJarPrefabVFX.Color_) : ShieldPurple;
                _baseAlpha = shellColor.a; _bundleRgb = shellColor;
            }
            else
            {
                _shield = GameObject.CreatePrimitive(PrimitiveType.Sphere);
                // The sphere's collider is removed so the visual shell has no collider of its own.
                Destroy(_shield.GetComponent<Collider>());
                _shield.name = "Rift_BonemassShield";
                _shield.transform.SetParent(_boss.transform, true);
                _shield.transform.position = b.center;
                _shield.transform.localScale = Vector3.one * radius;
                _shellMat = SwampJarPrefabVFX.Track(_shield, MistVFX.NewMat(ShieldGreen, null));
                _shield.GetComponent<Renderer>().sharedMaterial = _shellMat;
                _bundle = false;
                _baseAlpha = ShieldGreen.a;
                // The fallback path plays the expanding ring only for an appear.
                if (appear)
                {
                    GameObject rp = ProceduralVFX.CreateExpandingRing(this, b.center, ext * 0.2f, ext * 0.9f,
                        new Color(SwampJarPrefabVFX.Green.r, SwampJarPrefabVFX.Green.g,
                                  SwampJarPrefabVFX.Green.b, 0.8f), 1.2f, 0f, 0f);
                    if (rp != null) rp.transform.SetParent(_shield.transform, true);
                }
            }
            // This guard stops a second hum loop from starting while one is still referenced.
            if (_hum == null)
                _hum = SwampJarAudio.StartLoop("swamp_shield_hum", _boss.transform);
        }
        private void FadeOutShield()
        {
            // _shield is cleared first, so Poll can build a new shield while the old one is still
            // fading.
            GameObject go = _shield; _shield = null;
            StopHum();
            if (go != null)
            {
                // Only bundle shields have a "Pattern" child. Its own alpha is captured so the
                // fade scales from that starting value.
                Material pat = _bundle ? SwampJarPrefabVFX.ChildMat(go, "Pattern") : null;
                float patA = pat != null && pat.HasProperty(SwampJarPrefabVFX.Color_)
                    ? pat.GetColor(SwampJarPrefabVFX.Color_).a : 0f;
                // The material and alpha are passed by value at this moment, so a shield created
                // later that replaces _shellMat does not change this fade.
                StartCoroutine(Fade(go, _shellMat, _baseAlpha, pat, patA));
            }
        }
        private static IEnumerator Fade(GameObject shield, Material mat, float baseAlpha,
                                        Material pattern, float patternAlpha)
        {
            // A 0.6 s linear fade that ends early if the shield object is already gone.
            for (float t = 0f; t < 0.6f && shield != null; t += Time.deltaTime)
            {
                // k falls from 1 to 0. At t = 0.3, k is 0.5, so a base alpha of 0.22 becomes 0.11.
                float k = 1f - t / 0.6f;
                if (mat != null && mat.HasProperty(SwampJarPrefabVFX.Color_))
                {
                    Color c = mat.GetColor(SwampJarPrefabVFX.Color_);
                    c.a = baseAlpha * k;
                    mat.SetColor(SwampJarPrefabVFX.Color_, c);
                }
                if (pattern != null && pattern.HasProperty(SwampJarPrefabVFX.Color_))
                {
                    Color c = pattern.GetColor(SwampJarPrefabVFX.Color_);
                    c.a = patternAlpha * k;
                    pattern.SetColor(SwampJarPrefabVFX.Color_, c);
                }
                yield return null;
            }
            if (shield != null) Destroy(shield);
        }
        private void DestroyShield()
        {
            if (_shield != null) Destroy(_shield);
            _shield = null; StopHum();
        }
        private void StopHum()
        {
            if (_hum != null) SwampJarAudio.StopLoop(_hum);
            _hum = null;
        }
        /// <summary>
        /// Every call first clears any existing stun. The duration counts from now.
        /// </summary>
        internal void SetStun(bool on, float seconds = 0f)
        {
            if (!on) { EndStun(); return; }
            EndStun();
            if (_boss == null) return;
            _stunUntil = Time.time + seconds;
            var b = new Bounds(_boss.transform.position, Vector3.one);
            foreach (Collider c in _boss.GetComponentsInChildren<Collider>())
                if (c != null && c.enabled && !c.isTrigger) b.Encapsulate(c.bounds);
            // The scale is 1.3 times half the larger horizontal size, divided by 1.1, with a
            // minimum of 2.5. A footprint of 6 gives 3.55, and a footprint of 4 gives 2.36, which
            // is raised to 2.5.
            _stunScale = Mathf.Max(2.5f, 1.3f * Mathf.Max(b.size.x, b.size.z) * 0.5f / 1.1f);
            GameObject bundle = SwampBundle.Get("Rift_BonemassStun");
            if (bundle != null)
            {
                _stun = Instantiate(bundle, _boss.transform.position, Quaternion.identity);
                // The bundle animates its own orbit, so only its "Orbit" child is scaled here.
                _orbit = null;
                Transform orbit = _stun.transform.Find("Orbit");
                if (orbit != null) orbit.localScale *= _stunScale;
                _stunGround = _stun.transform.Find("Ground");
                // The ground piece is scaled to half the larger horizontal size, with a minimum of
                // 1.5.
                if (_stunGround != null) _stunGround.localScale = Vector3.one * Mathf.Max(1.5f, Mathf.Max(b.size.x, b.size.z) * 0.5f);
            }
            else
            {
                _stun = new GameObject("Rift_BonemassStun");
                // Three fallback orbs, each 0.35×_stunScale across, are placed by Update each
                // frame.
                _orbit = new Transform[3];
                for (int i = 0; i < 3; i++)
                {
                    GameObject orb = SwampJarPrefabVFX.Prim(_stun, _stun.transform, PrimitiveType.Sphere,
                        "orb" + i,
                        new Color(SwampJarPrefabVFX.Green.r, SwampJarPrefabVFX.Green.g, SwampJarPrefabVFX.Green.b, 0.9f),
                        Vector3.zero, Vector3.one * 0.35f * _stunScale, out _);
                    _orbit[i] = orb.transform;
                }
            }
            // The marker is placed immediately so it does not show at the boss's feet for a frame.
            _stun.transform.position = _boss.transform.position + Vector3.up * (_boss.GetHeight() + 1.2f + 0.6f * _stunScale);
            if (_stunGround != null) _stunGround.position = _boss.transform.position + Vector3.up * 0.25f;
        }
        private void EndStun()
        {
            if (_stun != null) Destroy(_stun);
            _stun = null; _stunGround = null; _orbit = null;
        }
        private void OnDestroy()
        {
            EndStun(); StopHum();
        }
        /// <summary>Shield-hit ripple at a point on the boss shield.</summary>
        internal static void HitRipple(MonoBehaviour host, Vector3 point, Vector3 bossCenter)
        {
            // The fallback ring needs host to run on.
            if (host == null) return;
            GameObject prefab = SwampBundle.Get("Rift_BonemassShieldHit");
            if (prefab != null)
            {
                Vector3 d = point - bossCenter;
                // The prefab faces outward from the boss centre toward the hit. Hits within about
                // 1 cm of the centre use identity rotation.
                Quaternion rot = d.sqrMagnitude > 1e-4f ? Quaternion.LookRotation(d.normalized) : Quaternion.identity;
                GameObject go = Object.Instantiate(prefab, point, rot);
                Object.Destroy(go, 0.8f);
            }
            else
            {
                ProceduralVFX.CreateExpandingRing(host, point, 0.2f, 1.8f,
                    new Color(SwampJarPrefabVFX.Green.r, SwampJarPrefabVFX.Green.g, SwampJarPrefabVFX.Green.b, 0.9f),
                    0.4f, 0f, 0f);
            }
            SwampJarAudio.PlayShieldHit(point, 0.15f);
        }
    }
}
