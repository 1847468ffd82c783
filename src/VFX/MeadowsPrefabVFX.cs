/*
 * Spawns short-lived attack effects from bundled prefabs and animates them each frame. Each public
 * factory looks up a prefab by name through MeadowsBundle, instantiates it at the given point, and
 * starts a coroutine on the caller's host MonoBehaviour. That coroutine drives shader values
 * through per-instance materials from SwampMaterialTrack and destroys the instance at the end. A
 * factory returns null when the prefab or the host is missing, so callers must check the result.
 * The mist ambush class builds mirages, falling back to quads, particles and a light when
 * MistPrefabVFX.Mirage returns null, and ends live mirages found by id in MistVFX.Live.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace Rift.VFX
{
    /// <summary>
    /// Prefab-backed attack VFX.  Child transforms are found by name, materials are
    /// cloned per instance through the material track, and color is only driven via
    /// _Color / _Radius / _Intensity.  Every coroutine fades its materials out and then
    /// destroys the instance.
    /// </summary>
    internal static class MeadowsPrefabVFX
    {
        /// <summary>
        /// Property IDs are computed once here, so the per-frame SetColor and SetFloat calls do not
        /// hash strings on every frame.
        /// </summary>
        private static readonly int Color_ = Shader.PropertyToID("_Color");
        private static readonly int Radius_ = Shader.PropertyToID("_Radius");
        private static readonly int Intensity_ = Shader.PropertyToID("_Intensity");

        /// <summary>
        /// Transform.Find returns null when no child has that name. Every caller in this class
        /// checks the result before using it.
        /// </summary>
        private static Transform Child(GameObject go, string name) => go.transform.Find(name);

        /// <summary>
        /// Only the alpha channel of _Color is replaced; the RGB stays as the material has it. A
        /// null material is ignored, so routines can pass optional materials without checking. The
        /// default intensity of -1 means _Intensity is left untouched; any value of 0 or more is
        /// written.
        /// </summary>
        private static void SetAlpha(Material m, float a, float intensity = -1f)
        {
            if (m == null) return;
            Color c = m.GetColor(Color_);
            c.a = a;
            m.SetColor(Color_, c);
            if (intensity >= 0f) m.SetFloat(Intensity_, intensity);
        }

        /// <summary>Every authored ParticleSystem under the instance stops emitting;
        /// particles already alive finish their life.</summary>
        private static void StopParticles(GameObject go)
        {
            // Passing true includes inactive children, so systems on disabled objects are stopped
            // as well.
            foreach (ParticleSystem ps in go.GetComponentsInChildren<ParticleSystem>(true))
                ps.Stop(true, ParticleSystemStopBehavior.StopEmitting);
        }

        // ---- Slam: ground ring + rising wall (up), or red ground ring.  Held at alpha 0
        // for `lead` seconds first.
        internal static GameObject Wave(MonoBehaviour host, Vector3 center, float ringRadius,
            float duration, bool isUp, float waveHeight, float lead = 0f)
        {
            // The prefab is chosen by isUp. A missing prefab or host returns before anything is
            // instantiated.
            GameObject prefab = MeadowsBundle.Get(isUp ? "Rift_ShockUp" : "Rift_ShockGround");
            if (prefab == null || host == null) return null;
            GameObject go = Object.Instantiate(prefab, center, Quaternion.identity);
            go.name = isUp ? "Rift_ShockUpVfx" : "Rift_ShockGroundVfx";

            GameObject wall = null;
            if (isUp)
            {
                // The wall is parented under the ring instance, so destroying go also removes it.
                // If the wall prefab is missing, wall stays null and the routine animates the ring
                // alone.
                GameObject wprefab = MeadowsBundle.Get("Rift_ShockWall");
                if (wprefab != null)
                    wall = Object.Instantiate(wprefab, center + Vector3.up * 0.1f,
                        Quaternion.identity, go.transform);
            }

            // StartCoroutine runs WaveRoutine up to its first yield right away, so the materials
            // are fetched before this method returns.
            host.StartCoroutine(WaveRoutine(go, wall, center, ringRadius, duration, waveHeight, isUp, lead));

            // Charge prefab as a short-lived child.
            GameObject charge = MeadowsBundle.Get("Rift_ShockCharge");
            // The charge child has its own 1.6 s timer. Because it is parented to go, it also
            // disappears if the wave ends sooner. Only the ground variant is tinted red.
            if (charge != null)
            {
                GameObject ch = Object.Instantiate(charge, center, Quaternion.identity, go.transform);
                if (!isUp) TintChargeRed(go, ch);
                Object.Destroy(ch, 1.6f);
            }
            return go;
        }

        private static IEnumerator WaveRoutine(GameObject go, GameObject wall, Vector3 center,
            float ringRadius, float duration, float waveHeight, bool isUp, float lead)
        {
            Transform ring = Child(go, "Ring");
            // The wall material is tracked against the root go, not against the wall instance.
            Material ringM = ring != null ? SwampMaterialTrack.Instance(go, ring.GetComponent<Renderer>()) : null;
            Transform wallMesh = wall != null ? Child(wall, "Wall") : null;
            Material wallM = wallMesh != null ? SwampMaterialTrack.Instance(go, wallMesh.GetComponent<Renderer>()) : null;

            // During the lead delay both materials sit at alpha 0 and _Radius is not yet written.
            // The wait stops early if go is destroyed.
            if (lead > 0f)
            {
                SetAlpha(ringM, 0f); SetAlpha(wallM, 0f);
                for (float w = 0f; w < lead && go != null; w += Time.deltaTime) yield return null;
            }

            float t = 0f;
            while (t < duration && go != null)
            {
                t += Time.deltaTime;
                // Worked example: with duration 1 and t = 0.5, k is 0.5 and r is ringRadius ×
                // 0.25. The ring grows slowly at first and fastest near the end.
                float k = Mathf.Clamp01(t / duration);
                float r = ringRadius * k * k; // ease-in expansion
                if (ringM != null) ringM.SetFloat(Radius_, r);
                if (wallMesh != null)
                {
                    // The wall sits waveHeight above its pivot, sunk by 0.35; its radius
                    // tracks the ring.
                    wallMesh.localPosition = new Vector3(0f, Mathf.Max(0f, waveHeight - 0.35f), 0f);
                    // The 0.1 floor stops the wall from collapsing to zero scale early on. For
                    // example, with ringRadius 8 at k = 0.1, r is 0.08 and the scale is clamped to
                    // 0.1.
                    wallMesh.localScale = new Vector3(Mathf.Max(0.1f, r), 0.7f, Mathf.Max(0.1f, r));
                }
                // Both fade out over the last 15% of the run.
                float groundA = isUp ? 0.07f : 1f;
                // The up variant keeps its ground ring faint at 0.07 alpha. Worked fade: at k =
                // 0.85 the factor is 1, at k = 0.925 it is 0.5, and at k = 1 it is 0.
                SetAlpha(ringM, groundA * (k < 0.85f ? 1f : (1f - k) / 0.15f), -1f);
                SetAlpha(wallM, k < 0.85f ? 1f : (1f - k) / 0.15f);
                yield return null;
            }
            // If go was destroyed elsewhere the loop has already ended, and nothing more is done
            // here.
            if (go != null) Object.Destroy(go);
        }

        /// <summary>Recolors the charge prefab's rune and sparks red on the instance.</summary>
        private static void TintChargeRed(GameObject root, GameObject charge)
        {
            Color red = new Color(1f, 0.12f, 0.08f, 1f);
            Transform rune = Child(charge, "Rune");
            Renderer rr = rune != null ? rune.GetComponent<Renderer>() : null;
            if (rr != null)
            {
                // The rune material gets new RGB but keeps its current alpha, so any fade set on
                // it is preserved.
                Material rm = SwampMaterialTrack.Instance(root, rr);
                Color c = rm.GetColor(Color_);
                rm.SetColor(Color_, new Color(red.r, red.g, red.b, c.a));
            }
            Transform sp = Child(charge, "Sparks");
            ParticleSystem ps = sp != null ? sp.GetComponent<ParticleSystem>() : null;
            if (ps != null)
            {
                // Particle modules are structs whose setters write straight through to the system,
                // so assigning to these local copies changes the live system.
                var main = ps.main;
                main.startColor = red;
                var col = ps.colorOverLifetime;
                // Only a single-gradient color-over-lifetime is rebuilt; other modes keep their
                // colors. The original alpha keys are reused, so the particles keep fading over
                // their lifetime.
                if (col.enabled && col.color.mode == ParticleSystemGradientMode.Gradient)
                {
                    Gradient g = new Gradient();
                    g.SetKeys(new GradientColorKey[] { new GradientColorKey(red, 0f), new GradientColorKey(red, 1f) },
                        col.color.gradient.alphaKeys);
                    col.color = new ParticleSystem.MinMaxGradient(g);
                }
            }
        }

        // ---- Impact: short ring burst

        internal static GameObject Impact(MonoBehaviour host, Vector3 center, float ringRadius, float duration = 0.3f)
        {
            // Same pattern as Wave: null prefab or host gives null and nothing is spawned.
            GameObject prefab = MeadowsBundle.Get("Rift_ShockImpact");
            if (prefab == null || host == null) return null;
            GameObject go = Object.Instantiate(prefab, center, Quaternion.identity);
            go.name = "Rift_ShockImpactVfx";
            host.StartCoroutine(ImpactRoutine(go, ringRadius, duration));
            return go;
        }

        private static IEnumerator ImpactRoutine(GameObject go, float ringRadius, float duration)
        {
            Transform ring = Child(go, "Ring");
            Material m = ring != null ? SwampMaterialTrack.Instance(go, ring.GetComponent<Renderer>()) : null;
            float t = 0f;
            while (t < duration && go != null)
            {
                t += Time.deltaTime;
                float k = Mathf.Clamp01(t / duration);
                if (m != null)
                {
                    // The radius widens linearly from 0.9× to 1.15× ringRadius while alpha falls
                    // from 1 to 0. For ringRadius 4 that is 3.6 to 4.6 over the default 0.3 s.
                    m.SetFloat(Radius_, Mathf.Lerp(ringRadius * 0.9f, ringRadius * 1.15f, k));
                    SetAlpha(m, 1f - k);
                }
                yield return null;
            }
            if (go != null) Object.Destroy(go);
        }

        // ---- Storm: clouds overhead, ground markers and lightning strikes.

        internal static GameObject Clouds(MonoBehaviour host, Vector3 center, float cloudHeight, float duration)
        {
            GameObject prefab = MeadowsBundle.Get("Rift_StormClouds");
            if (prefab == null || host == null) return null;
            // The clouds spawn cloudHeight above center.
            GameObject go = Object.Instantiate(prefab, center + Vector3.up * cloudHeight, Quaternion.identity);
            go.name = "Rift_StormCloudsVfx";
            host.StartCoroutine(CloudsRoutine(go, duration));
            return go;
        }

        /// <summary>Every mesh material is cloned through the track and fades 0→0.95→0
        /// over the duration; particles are stopped before the destroy.</summary>
        private static IEnumerator CloudsRoutine(GameObject go, float duration)
        {
            // fade is the length in seconds of both the ramp in and the ramp out.
            const float fade = 2f;
            List<Material> mats = new List<Material>();
            // Only MeshRenderers are collected, so particle renderers are not faded here; their
            // emission is stopped after the loop.
            MeshRenderer[] rends = go.GetComponentsInChildren<MeshRenderer>(true);
            for (int i = 0; i < rends.Length; i++)
                mats.Add(SwampMaterialTrack.Instance(go, rends[i]));
            float t = 0f;
            while (t < duration && go != null)
            {
                t += Time.deltaTime;
                // The two ramps multiply. With duration 10: t = 1 gives 0.5, t = 5 gives 1, t = 9
                // gives 0.5. With a duration under 4 the peak never reaches 1; for duration 3 at t
                // = 1.5 it is 0.75 × 0.75 = 0.5625.
                float k = Mathf.Clamp01(t / fade) * Mathf.Clamp01((duration - t) / fade);
                foreach (Material m in mats) SetAlpha(m, 0.95f * k);
                yield return null;
            }
            // After emission stops, live particles get 1.2 s to finish. go is checked again
            // because it may have been destroyed during the wait.
            if (go != null) { StopParticles(go); yield return new WaitForSeconds(1.2f); if (go != null) Object.Destroy(go); }
        }

        internal static GameObject Marker(MonoBehaviour host, Vector3 pos, float radius, float duration)
        {
            GameObject prefab = MeadowsBundle.Get("Rift_StormMarker");
            if (prefab == null || host == null) return null;
            // The marker is raised 0.05 above pos.
            GameObject go = Object.Instantiate(prefab, pos + Vector3.up * 0.05f, Quaternion.identity);
            go.name = "Rift_StormMarkerVfx";
            // The scale equals radius on all three axes, height included.
            go.transform.localScale = Vector3.one * radius;
            host.StartCoroutine(MarkerRoutine(go, duration));
            return go;
        }

        private static IEnumerator MarkerRoutine(GameObject go, float duration)
        {
            Transform fill = Child(go, "Fill");
            Transform rune = Child(go, "Rune");
            Material fillM = fill != null ? SwampMaterialTrack.Instance(go, fill.GetComponent<Renderer>()) : null;
            Material runeM = rune != null ? SwampMaterialTrack.Instance(go, rune.GetComponent<Renderer>()) : null;
            // The fill's scale is captured once, so it grows on x and y from zero up to this size
            // while z stays fixed.
            Vector3 fillBase = fill != null ? fill.localScale : Vector3.one;
            float t = 0f;
            while (t < duration && go != null)
            {
                t += Time.deltaTime;
                float k = Mathf.Clamp01(t / duration);
                if (fill != null) fill.localScale = new Vector3(fillBase.x * k, fillBase.y * k, fillBase.z);
                // Spin speed rises from 30 to 160 degrees per second about world up as the marker
                // fills.
                if (rune != null) rune.Rotate(Vector3.up, Mathf.Lerp(30f, 160f, k) * Time.deltaTime, Space.World);
                // Pulse that speeds up toward the blast.
                SetAlpha(runeM, Mathf.Lerp(0.5f, 1f, k) *
                    (0.8f + 0.2f * Mathf.Sin(t * Mathf.Lerp(8f, 26f, k))), Mathf.Lerp(1.2f, 2.6f, k));
                SetAlpha(fillM, Mathf.Lerp(0.2f, 0.7f, k));
                yield return null;
            }
            // A 0.25 s flash follows. The rune runs at intensity 3 while its alpha drops to 0, and
            // the fill jumps from 0.7 to 0.8 and then fades to 0.
            float flash = 0f;
            while (flash < 0.25f && go != null)
            {
                flash += Time.deltaTime;
                float k = Mathf.Clamp01(flash / 0.25f);
                SetAlpha(runeM, 1f - k, 3f);
                SetAlpha(fillM, 0.8f * (1f - k));
                yield return null;
            }
            if (go != null) Object.Destroy(go);
        }

        internal static GameObject Strike(MonoBehaviour host, Vector3 pos, float boltHeight, float boltWidth)
        {
            // The integer Random.Range excludes its upper bound, so the name ends in 1, 2 or 3.
            GameObject prefab = MeadowsBundle.Get("Rift_StormStrike" + Random.Range(1, 4));
            if (prefab == null || host == null) return null;
            GameObject go = Object.Instantiate(prefab, pos, Quaternion.identity);
            go.name = "Rift_StormStrikeVfx";
            Transform bolt = Child(go, "Bolt");
            // Width scales x and z, height scales y, replacing the bolt's own scale.
            if (bolt != null) bolt.localScale = new Vector3(boltWidth, boltHeight, boltWidth);
            host.StartCoroutine(StrikeRoutine(go, bolt));
            return go;
        }

        /// <summary>The bolt flickers for 0.32s, the flash fades over 0.28s and the scorch
        /// fades out over the last 1.2s of the 2.4s lifetime.</summary>
        private static IEnumerator StrikeRoutine(GameObject go, Transform bolt)
        {
            Transform flash = Child(go, "Flash");
            Transform scorch = Child(go, "Scorch");
            Material boltM = null, flashM = null, scorchM = null;
            if (bolt != null)
            {
                // The first renderer under the bolt supplies the tracked material. The loop below
                // assigns it to every bolt renderer as their shared material.
                Renderer br = bolt.GetComponentInChildren<Renderer>();
                if (br != null) boltM = SwampMaterialTrack.Instance(go, br);
            }
            if (flash != null) flashM = SwampMaterialTrack.Instance(go, flash.GetComponent<Renderer>());
            if (scorch != null) scorchM = SwampMaterialTrack.Instance(go, scorch.GetComponent<Renderer>());
            if (bolt != null && boltM != null)
            {
                // Repoint every bolt renderer at the tracked material so they all dim together.
                Renderer[] rs = bolt.GetComponentsInChildren<Renderer>();
                for (int i = 0; i < rs.Length; i++) rs[i].sharedMaterial = boltM;
            }
            float t = 0f;
            while (t < 2.4f && go != null)
            {
                t += Time.deltaTime;
                // fl stays 1 until 0.12 s, then falls linearly to 0 at 0.32 s. For example, at t =
                // 0.22 it is 0.5.
                float fl = t < 0.32f ? 1f - Mathf.Clamp01((t - 0.12f) / (0.32f - 0.12f)) : 0f;
                // The fast sine gives a strobe between full and 0.35 brightness. Multiplied by fl,
                // this makes the bolt alpha.
                float flick = t < 0.32f ? (Mathf.Sin(t * 90f) > -0.4f ? 1f : 0.35f) : 0f;
                // After 0.32 s the bolt object is deactivated, so it is hidden for the rest of the
                // run.
                if (bolt != null) bolt.gameObject.SetActive(t < 0.32f);
                SetAlpha(boltM, fl * flick, 3.2f);
                // The flash alpha runs from 1 at spawn to 0 at 0.28 s.
                SetAlpha(flashM, Mathf.Clamp01(1f - t / 0.28f), 3f);
                // The scorch holds at 0.85 until 1.2 s, then fades to 0 at 2.4 s. At t = 1.8 it is
                // 0.425.
                SetAlpha(scorchM, 0.85f * Mathf.Clamp01((2.4f - t) / 1.2f));
                yield return null;
            }
            if (go != null) Object.Destroy(go);
        }
    }

    /// <summary>
    /// Mist ambush mirage figures: the mirage prefab when it can be resolved, otherwise
    /// a fallback of primitive quads (silhouette and eyes), smoke particles and, for the
    /// real one, a red eye light.
    /// </summary>
    internal static class MistAmbushVFX
    {
        /// <summary>
        /// These four materials are built lazily and shared by every fallback mirage, because Quad
        /// assigns them as sharedMaterial.
        /// </summary>
        private static Material _silReal, _silFake, _eyeReal, _eyeFake;
        internal static UnityEngine.GameObject Create(Rift.Boss.BossPhaseController owner,
            UnityEngine.Vector3 pos, bool real)
        {
            // The safety lifetime is searchMaxSeconds from the mist_ambush phase parameters, with
            // 90 passed as the default, plus 15. With the default that is 105 s.
            float fallback = (float)Rift.Config.RiftJson.GetNum(owner.PhaseParams("mist_ambush"), "searchMaxSeconds", 90) + 15f;
            // Warn the local player when the real mirage appears in their arena.
            if (real && MistVFX.LocalInArena(pos))
                Player.m_localPlayer.Message(MessageHud.MessageType.Center,
                    Rift.Util.RiftMistTexts.Get("rift_ambush_warn"), 0, null, false);
            // The prefab route is tried first. Only a null result triggers the primitive build
            // below.
            UnityEngine.GameObject go = Rift.VFX.MistPrefabVFX.Mirage(pos, real);
            bool billboard = false;
            UnityEngine.Transform[] eyes = null;
            UnityEngine.Light glow = null;
            UnityEngine.ParticleSystem smoke = null;
            if (go == null)
            {
                // Billboard is set only on this fallback path. Prefab mirages pass false.
                billboard = true;
                go = new UnityEngine.GameObject("Rift_MirageSeeker");
                go.transform.position = pos;
                // A fake mirage is built at 0.8 of the real size.
                go.transform.localScale = real ? UnityEngine.Vector3.one : UnityEngine.Vector3.one * 0.8f;

                // The silhouette is a 2.2 by 3.4 quad centred 1.7 up. Real and fake use different
                // cached materials.
                Quad(go.transform, "Silhouette", real ? SilReal() : SilFake(),
                    new UnityEngine.Vector3(0f, 1.7f, 0f), new UnityEngine.Vector3(2.2f, 3.4f, 1f));
                eyes = new UnityEngine.Transform[2];
                // The eyes sit 0.28 to each side and slightly forward. Real eyes are 0.55 in size
                // and fake eyes are 0.3.
                eyes[0] = Quad(go.transform, "EyeL", real ? EyeReal() : EyeFake(),
                    new UnityEngine.Vector3(-0.28f, 2.35f, -0.05f), UnityEngine.Vector3.one * (real ? 0.55f : 0.3f));
                eyes[1] = Quad(go.transform, "EyeR", real ? EyeReal() : EyeFake(),
                    new UnityEngine.Vector3(0.28f, 2.35f, -0.05f), UnityEngine.Vector3.one * (real ? 0.55f : 0.3f));
                // The real and fake smoke differ only in color and in one numeric argument, 12
                // against 7.
                smoke = Rift.VFX.MistVFX.NewParticles(go.transform, "Smoke",
                    new UnityEngine.Vector3(0f, 0.2f, 0f), new UnityEngine.Vector3(-90f, 0f, 0f),
                    real ? new UnityEngine.Color(0.5f, 0.25f, 0.7f, 0.45f) : new UnityEngine.Color(0.3f, 0.2f, 0.4f, 0.3f),
                    1f, 1.8f, 3.2f, real ? 12f : 7f, 0.5f, UnityEngine.ParticleSystemShapeType.Cone, 0.6f, 0f, false, 40);

                if (real)
                {
                    UnityEngine.GameObject glowGo = new UnityEngine.GameObject("EyeGlow");
                    glowGo.transform.SetParent(go.transform, false);
                    glowGo.transform.localPosition = new UnityEngine.Vector3(0f, 2.4f, -0.3f);
                    glow = glowGo.AddComponent<UnityEngine.Light>();
                    glow.type = UnityEngine.LightType.Point;
                    glow.color = Rift.VFX.MistVFX.Red;
                    glow.range = 7f;
                    // The light starts at intensity 0. Its reference is handed to MirageView
                    // below.
                    glow.intensity = 0f;
                    // Dynamic real-time light — no shadows.
                    glow.shadows = UnityEngine.LightShadows.None;
                }
            }

            // On the prefab route, eyes, glow and smoke stay null and billboard stays false, so
            // the view receives only the Real flag.
            MirageView view = go.AddComponent<MirageView>();
            view.Real = real;
            view.Billboard = billboard;
            view.Eyes = eyes;
            view.Glow = glow;
            view.Smoke = smoke;
            // Safety net: the mirage goes at the search deadline plus a short coda.
            UnityEngine.Object.Destroy(go, fallback);
            return go;
        }

        /// <summary>
        /// Ends a live mirage.  mode 3 removes it at once; modes 1 and 2 vanish it as a
        /// reveal with the found sound, any other mode vanishes it with the fake sound.
        /// Mode 1 also tells the local player in the arena that the mirage was found.
        /// </summary>
        internal static void End(int id, UnityEngine.Vector3 pos, int mode)
        {
            UnityEngine.GameObject go;
            // An unknown id is a no-op. The entry is removed before any other check, so a second
            // End for the same id does nothing.
            if (!Rift.VFX.MistVFX.Live.TryGetValue(id, out go)) return;
            Rift.VFX.MistVFX.Live.Remove(id);
            // Unity's null check is also true for a destroyed object, for example after the safety
            // timer in Create has fired.
            if (go == null) return;
            MirageView view = go.GetComponent<MirageView>();
            // Without a MirageView the object is removed immediately, with no sound.
            if (view == null) { UnityEngine.Object.Destroy(go); return; }
            if (mode == 3) { UnityEngine.Object.Destroy(go); return; }
            // Worked case: mode 0 gives reveal false, so the view vanishes and the fake sound
            // plays.
            bool reveal = mode == 1 || mode == 2;
            view.Vanish(reveal);
            if (reveal) Rift.Audio.MistAudio.PlayMirageFound(pos);
            else Rift.Audio.MistAudio.PlayMirageFake(pos);
            if (mode == 1 && Rift.VFX.MistVFX.LocalInArena(pos))
                Player.m_localPlayer.Message(MessageHud.MessageType.Center,
                    Rift.Util.RiftMistTexts.Get("rift_ambush_found"), 0, null, false);
        }

        private static UnityEngine.Transform Quad(UnityEngine.Transform parent, string name,
            UnityEngine.Material mat, UnityEngine.Vector3 localPos, UnityEngine.Vector3 scale)
        {
            UnityEngine.GameObject g = UnityEngine.GameObject.CreatePrimitive(UnityEngine.PrimitiveType.Quad);
            UnityEngine.Collider col = g.GetComponent<UnityEngine.Collider>();
            // CreatePrimitive adds a collider. Removing it means the quad adds no collision;
            // Destroy takes effect at the end of the frame.
            if (col != null) UnityEngine.Object.Destroy(col);
            g.name = name;
            g.transform.SetParent(parent, false);
            g.transform.localPosition = localPos;
            g.transform.localScale = scale;
            // Assigning sharedMaterial means any later change to this material shows on every quad
            // that uses it.
            g.GetComponent<UnityEngine.MeshRenderer>().sharedMaterial = mat;
            return g.transform;
        }

        private static UnityEngine.Material SilReal()
        {
            // The material is built on first use. It is rebuilt if the cached one has been
            // destroyed, because Unity's null check then passes.
            if (_silReal == null) _silReal = Rift.VFX.MistVFX.NewMat(new UnityEngine.Color(0.28f, 0.12f, 0.4f, 0.6f), Rift.VFX.MistTextures.SoftDot());
            return _silReal;
        }
        private static UnityEngine.Material SilFake()
        {
            if (_silFake == null) _silFake = Rift.VFX.MistVFX.NewMat(new UnityEngine.Color(0.2f, 0.12f, 0.28f, 0.4f), Rift.VFX.MistTextures.SoftDot());
            return _silFake;
        }
        private static UnityEngine.Material EyeReal()
        {
            if (_eyeReal == null) _eyeReal = Rift.VFX.MistVFX.NewMat(new UnityEngine.Color(1f, 0.12f, 0.1f, 1f), Rift.VFX.MistTextures.SoftDot());
            return _eyeReal;
        }
        private static UnityEngine.Material EyeFake()
        {
            if (_eyeFake == null) _eyeFake = Rift.VFX.MistVFX.NewMat(new UnityEngine.Color(0.55f, 0.1f, 0.1f, 0.7f), Rift.VFX.MistTextures.SoftDot());
            return _eyeFake;
        }
    }
}
