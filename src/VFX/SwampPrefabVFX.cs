/*
 * Spawns swamp boss effects from bundle prefabs and animates each one with a coroutine started on
 * the caller's MonoBehaviour, and that coroutine destroys the spawned object when its timeline
 * ends. Each internal helper loads its prefab through SwampBundle.Get, instantiates it, and passes
 * the object and its timing arguments to a private routine that advances each frame by
 * Time.deltaTime. The routines look up named children such as Water, Rim, Rune, Core or Ring, and
 * drive their scale and their material colour, alpha and glow through the shared SetTint and
 * SetRim helpers. Every loop re-checks the object each frame, so destroying it early just ends the
 * routine.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace Rift.VFX
{
    /// <summary>
    /// Orchestration for the prefab-authored swamp VFX: the Mire ground fog,
    /// the bone lanes and spikes, and the spore orb plus its marker and impact ring.
    /// Every helper returns null only if the needed asset or host is unavailable,
    /// so a boss phase must already behave without its effect.
    /// </summary>
    internal static class SwampPrefabVFX
    {
        /// <summary>
        /// Property IDs are resolved once so the per-frame Get and Set calls skip string lookups;
        /// _Alpha is written only on the Mire water during its fade, and _Emerge only through a
        /// property block on spikes.
        /// </summary>
        private static readonly int Color_ = Shader.PropertyToID("_Color");
        private static readonly int Alpha_ = Shader.PropertyToID("_Alpha");
        private static readonly int Intensity_ = Shader.PropertyToID("_Intensity");
        private static readonly int Emerge_ = Shader.PropertyToID("_Emerge");

        /// <summary>
        /// PurpleTint recolours the green Mire's water and rune when the purple prefab is missing,
        /// while RimGreen and RimPurple choose the rim colour from the purple flag.
        /// </summary>
        private static readonly Color PurpleTint = new Color(0.62f, 0.30f, 0.95f);
        private static readonly Color RimGreen = new Color(0.55f, 1f, 0.30f);
        private static readonly Color RimPurple = new Color(0.90f, 0.68f, 1f);

        private static Transform Child(GameObject go, string name)
        {
            // Transform.Find returns null when no such child exists, and every caller here
            // tolerates that null.
            return go.transform.Find(name);
        }

        private static void SetActive(Transform t, bool on)
        {
            if (t != null) t.gameObject.SetActive(on);
        }

        private static void StopParticles(GameObject go)
        {
            // Passing true also collects inactive children, so emitters that a routine switched
            // off are stopped as well.
            ParticleSystem[] systems = go.GetComponentsInChildren<ParticleSystem>(true);
            for (int i = 0; i < systems.Length; i++)
            {
                // StopEmitting halts new particles but lets live ones finish, which is why the
                // Mire fade and the orb's 0.7 s wait run before Destroy.
                systems[i].Stop(true, ParticleSystemStopBehavior.StopEmitting);
            }
        }

        // Set the material's alpha, and optionally its glow intensity.
        private static void SetTint(Material m, float alpha, float intensity = -1f)
        {
            // A null material is a no-op, so callers can pass the result for a missing child
            // unchecked; only alpha changes, RGB stays as authored, and the default negative
            // intensity leaves _Intensity untouched.
            if (m == null) return;
            Color c = m.GetColor(Color_);
            c.a = alpha;
            m.SetColor(Color_, c);
            if (intensity >= 0f) m.SetFloat(Intensity_, intensity);
        }

        // Rim blend driver: push both the colour and, optionally, its alpha and glow.
        private static void SetRim(Material m, Color rgb, float alpha = -1f, float intensity = -1f)
        {
            if (m == null) return;
            // HasProperty guards both writes, so a rim material without _Color or _Intensity skips
            // that part; a negative alpha keeps the current one, e.g. SetRim(m, RimGreen,
            // intensity: 1.4f) changes only RGB and glow.
            if (m.HasProperty(Color_))
            {
                Color c = m.GetColor(Color_);
                m.SetColor(Color_, new Color(rgb.r, rgb.g, rgb.b, (alpha >= 0f) ? alpha : c.a));
            }
            if (intensity >= 0f && m.HasProperty(Intensity_)) m.SetFloat(Intensity_, intensity);
        }

        internal static GameObject Mire(MonoBehaviour host, Vector3 center, float radius, float warn, float active, bool purple = false)
        {
            // The green prefab is loaded only when purple is false or the purple lookup fails.
            GameObject res = purple ? SwampBundle.Get("Rift_MirePurple") : null;
            // Without the dedicated purple prefab, recolour the green Mire so the
            // phase still signals poison rather than losing its fog.
            bool tint = false;
            if (res == null)
            {
                res = SwampBundle.Get("Rift_Mire");
                // tint becomes true only when purple was requested but the green prefab stands in
                // for it.
                tint = purple;
            }
            if (res == null || host == null) return null;

            GameObject go = UnityEngine.Object.Instantiate(res, center, Quaternion.identity);
            go.name = purple ? "Rift_PurpleMire" : "Rift_PoisonMire";
            // Radius becomes a uniform scale on the whole object, and the routine receives the
            // same radius for its slow test.
            go.transform.localScale = Vector3.one * radius;
            // Only the dedicated purple prefab gets the jar view attached;
            // the recolour fallback, and the green Mire, do not.
            if (purple && !tint) MireJarView.AttachBundle(go, center, radius);
            host.StartCoroutine(MireRoutine(go, radius, warn, active, purple, tint));
            return go;
        }

        private static IEnumerator MireRoutine(GameObject go, float radius, float warn, float active, bool purple, bool tint)
        {
            Transform water = Child(go, "Water");
            Transform rim = Child(go, "Rim");
            Transform rune = Child(go, "Rune");
            // Materials are fetched through SwampMaterialTrack with the Mire as owner, and every
            // colour, alpha and glow edit below goes to these returned materials.
            Material waterM = water != null ? SwampMaterialTrack.Instance(go, water.GetComponent<Renderer>()) : null;
            Material runeM = rune != null ? SwampMaterialTrack.Instance(go, rune.GetComponent<Renderer>()) : null;
            Material rimM = rim != null ? SwampMaterialTrack.Instance(go, rim.GetComponent<Renderer>()) : null;
            Color rimRgb = purple ? RimPurple : RimGreen;
            // Rim colour is set once here; the green rim keeps its authored alpha for the whole
            // effect, since every later SetRim call runs only when purple.
            SetRim(rimM, rimRgb, intensity: purple ? 2.6f : 1.4f);
            // Green prefab standing in for the purple one: push the fog and rune
            // purple in code while keeping their authored alpha.
            if (tint)
            {
                if (waterM != null && waterM.HasProperty(Color_))
                {
                    Color wc = waterM.GetColor(Color_);
                    waterM.SetColor(Color_, new Color(PurpleTint.r, PurpleTint.g, PurpleTint.b, wc.a));
                }
                if (runeM != null && runeM.HasProperty(Color_))
                {
                    Color rc = runeM.GetColor(Color_);
                    runeM.SetColor(Color_, new Color(PurpleTint.r, PurpleTint.g, PurpleTint.b, rc.a));
                }
            }
            // Particle children stay off during the warn phase and turn on only once the disc
            // reaches full size.
            SetActive(Child(go, "Mist"), false);
            SetActive(Child(go, "Bubbles"), false);
            SetActive(Child(go, "Drops"), false);

            float t = 0f;
            // Start the warn growth hidden so the full-size disc never shows for a frame.
            if (water != null) water.localScale = Vector3.zero;
            if (rim != null) rim.localScale = Vector3.zero;
            // Warn phase: water and rim grow from zero to full size on a smoothstep curve while
            // the rune spins; with warn = 1, at t = 0.5 k is 0.5 and the disc is at half scale. A
            // warn of zero or less skips the loop.
            while (t < warn && go != null)
            {
                t += Time.deltaTime;
                float k = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(t / warn));
                if (water != null) water.localScale = Vector3.one * k;
                if (rim != null) rim.localScale = Vector3.one * k;
                if (rune != null) rune.Rotate(Vector3.up, 22f * Time.deltaTime);
                // Rune alpha ramps from 0.45 to 1, multiplied by a 9 rad/s pulse that swings
                // between 0.5 and 1.
                SetTint(runeM, Mathf.Lerp(0.45f, 1f, k) * (0.75f + 0.25f * Mathf.Sin(t * 9f)));
                if (purple) SetRim(rimM, rimRgb, Mathf.Lerp(0.6f, 1f, k) * (0.8f + 0.2f * Mathf.Sin(t * 15f)),
                    Mathf.Lerp(2.2f, 3.2f, k));
                yield return null;
            }
            // Unity's overloaded null check makes a destroyed object compare equal to null, so
            // early destruction ends the routine here.
            if (go == null) yield break;

            // Full size is set explicitly, which matters when warn is zero or less and the growth
            // loop never ran.
            if (water != null) water.localScale = Vector3.one;
            if (rim != null) rim.localScale = Vector3.one;
            SetActive(Child(go, "Mist"), true);
            SetActive(Child(go, "Bubbles"), true);
            SetActive(Child(go, "Drops"), true);

            // nextSlow starts at 0, so the first active frame already applies the slow, then at
            // most once every 0.4 s after that.
            float elapsed = 0f;
            float nextSlow = 0f;
            while (elapsed < active && go != null)
            {
                elapsed += Time.deltaTime;
                if (rune != null) rune.Rotate(Vector3.up, 8f * Time.deltaTime);
                // In the active phase the rune settles to a dim alpha between 0.2 and 0.4 with
                // glow 1.1.
                SetTint(runeM, 0.3f + 0.1f * Mathf.Sin(elapsed * 3f), 1.1f);
                // The purple rim pulses its alpha between 0.8 and 1 and its glow between 2.1 and
                // 3.5 in step.
                if (purple) SetRim(rimM, rimRgb, 0.9f + 0.1f * Mathf.Sin(elapsed * 6f), 2.8f + 0.7f * Mathf.Sin(elapsed * 6f));

                // Only the green Mire calls the slow; the purple one applies no status here.
                if (!purple && elapsed >= nextSlow)
                {
                    nextSlow = elapsed + 0.4f;
                    // The Mire's current position and the original radius go to
                    // SwampStatus.SlowLocalPlayerIfInside on each tick.
                    SwampStatus.SlowLocalPlayerIfInside(go.transform.position, radius);
                }
                yield return null;
            }
            if (go == null) yield break;

            // Emitters stop first, so particles die out during the 0.7 s fade rather than
            // vanishing at Destroy.
            StopParticles(go);
            float fade = 0f;
            while (fade < 0.7f && go != null)
            {
                fade += Time.deltaTime;
                float k = Mathf.Clamp01(fade / 0.7f);
                // The disc shrinks to 65% while fading; halfway through, at k = 0.5, the scale is
                // 0.825 and the water's _Alpha is 0.46.
                float s = 1f - 0.35f * k;
                if (water != null) water.localScale = Vector3.one * s;
                if (rim != null) rim.localScale = Vector3.one * s;
                if (waterM != null && waterM.HasProperty(Alpha_)) waterM.SetFloat(Alpha_, 0.92f * (1f - k));
                SetTint(runeM, 0.3f * (1f - k));
                if (purple) SetRim(rimM, rimRgb, 1f - k, Mathf.Lerp(2.8f, 0.6f, k));
                yield return null;
            }
            if (go != null) UnityEngine.Object.Destroy(go);
        }

        internal static GameObject Lanes(MonoBehaviour host, Vector3 origin, float baseAngleDeg, int count, float length, float width, float duration)
        {
            GameObject res = SwampBundle.Get("Rift_BoneLane");
            if (res == null || host == null) return null;

            // An empty root parents every lane, so one Destroy removes them all, and it is passed
            // as the owner to SwampMaterialTrack.
            GameObject root = new GameObject("Rift_BoneLanes");
            List<Material> mats = new List<Material>();
            for (int i = 0; i < count; i++)
            {
                // Lanes are spaced evenly around the Y axis: count 4 with base 10 gives 10, 100,
                // 190 and 280 degrees.
                float angle = baseAngleDeg + i * (360f / count);
                GameObject lane = UnityEngine.Object.Instantiate(res, origin, Quaternion.Euler(0f, angle, 0f), root.transform);
                Transform band = Child(lane, "Band");
                // Band scales to width across and length forward, with Y left at 1.
                if (band != null) band.localScale = new Vector3(width, 1f, length);
                Renderer r = lane.GetComponentInChildren<Renderer>();
                // A lane without a renderer still spawns but gets no material and is not animated.
                if (r == null) continue;
                Material m = SwampMaterialTrack.Instance(root, r);
                // The texture repeats once per 3.5 units along the lane, so a length of 7 tiles it
                // twice.
                m.mainTextureScale = new Vector2(1f, length / 3.5f);
                mats.Add(m);
            }
            host.StartCoroutine(LanesRoutine(root, mats, duration));
            return root;
        }

        /// <summary>
        /// mats holds only lanes that had a renderer; with an empty list the timer still runs and
        /// the root is still destroyed at the end.
        /// </summary>
        private static IEnumerator LanesRoutine(GameObject go, List<Material> mats, float duration)
        {
            float t = 0f;
            while (t < duration && go != null)
            {
                t += Time.deltaTime;
                float k = Mathf.Clamp01(t / duration);
                // The flicker speeds up from 6 to 18 rad/s over the duration while alpha rises
                // from 0.4 to 1 and glow from 1.2 to 2.4; at k = 0.5 the base alpha 0.7 is scaled
                // by a flare between 0.56 and 1.
                float flare = 0.78f + 0.22f * Mathf.Sin(t * Mathf.Lerp(6f, 18f, k));
                foreach (Material m in mats)
                {
                    SetTint(m, Mathf.Lerp(0.4f, 1f, k) * flare, Mathf.Lerp(1.2f, 2.4f, k));
                }
                yield return null;
            }
            if (go != null) UnityEngine.Object.Destroy(go);
        }

        /// <summary>
        /// Per-spike timeline record: SpawnAt is the delay before the spike appears, and Started
        /// makes activation happen once.
        /// </summary>
        private class SpikeState
        {
            internal GameObject Root;
            internal Transform Spike;
            internal Renderer Renderer;
            internal float SpawnAt;
            internal bool Started;
        }

        internal static GameObject SpikeBurst(MonoBehaviour host, Vector3 origin, float baseAngleDeg, int count, float length, float width, float speed)
        {
            GameObject[] variants =
            {
                SwampBundle.Get("Rift_BoneSpikeA"),
                SwampBundle.Get("Rift_BoneSpikeB"),
                SwampBundle.Get("Rift_BoneSpikeC")
            };
            if (variants[0] == null || variants[1] == null || variants[2] == null || host == null) return null;

            GameObject root = new GameObject("Rift_BoneSpikes");
            // One spike per 3 units along each lane, with at least one: a length of 10 gives 3
            // segments, at 3, 6 and 9 units.
            int segments = Mathf.Max(1, Mathf.FloorToInt(length / 3f));
            List<SpikeState> spikes = new List<SpikeState>(count * segments);
            for (int i = 0; i < count; i++)
            {
                float angle = baseAngleDeg + i * (360f / count);
                Vector3 dir = Quaternion.Euler(0f, angle, 0f) * Vector3.forward;
                for (int seg = 0; seg < segments; seg++)
                {
                    // Segments start at 3 units, so no spike sits on the origin itself.
                    float dist = (seg + 1) * 3f;
                    // The integer Range excludes its upper bound and so picks variant 0, 1 or 2;
                    // each spike also gets a tilt of up to 6 degrees and a random yaw so that
                    // neighbours differ.
                    GameObject sp = UnityEngine.Object.Instantiate(variants[UnityEngine.Random.Range(0, 3)], origin + dir * dist,
                        Quaternion.Euler(UnityEngine.Random.Range(-6f, 6f), UnityEngine.Random.Range(0f, 360f), UnityEngine.Random.Range(-6f, 6f)), root.transform);
                    Transform spike = Child(sp, "Spike");
                    // A prefab without a Spike child is discarded and leaves no state entry.
                    if (spike == null)
                    {
                        UnityEngine.Object.Destroy(sp);
                        continue;
                    }
                    // Spikes spawn inactive at zero height, and the routine activates each one at
                    // its SpawnAt.
                    spike.localScale = Vector3.zero;
                    sp.SetActive(false);
                    // SpawnAt is distance over speed, with speed clamped to at least 1: at speed 6
                    // the spike at 9 units appears after 1.5 s, and speeds below 1 act as 1.
                    spikes.Add(new SpikeState
                    {
                        Root = sp,
                        Spike = spike,
                        Renderer = spike.GetComponent<Renderer>(),
                        SpawnAt = dist / Mathf.Max(1f, speed)
                    });
                }
            }
            // Travel is the larger of length and segments * 3 over the same clamped speed. The
            // farthest spike sits at segments * 3, which exceeds length when length is under 3.
            // So travel is always at least the last spawn time.
            host.StartCoroutine(SpikeRoutine(root, spikes, width, Mathf.Max(length, segments * 3f) / Mathf.Max(1f, speed)));
            return root;
        }

        private static IEnumerator SpikeRoutine(GameObject go, List<SpikeState> spikes, float width, float travel)
        {
            // Each spike rises over 0.2 s, holds for 1.2 s and sinks over 0.4 s; finish adds these
            // to travel so the last spike completes its cycle before the root is destroyed.
            const float rise = 0.2f;
            const float hold = 1.2f;
            const float buried = 0.4f;
            float finish = travel + rise + hold + buried;
            // One property block is shared by all spikes; reading the renderer's block first keeps
            // any other values it already holds.
            MaterialPropertyBlock block = new MaterialPropertyBlock();
            float elapsed = 0f;
            while (elapsed < finish && go != null)
            {
                elapsed += Time.deltaTime;
                foreach (SpikeState spike in spikes)
                {
                    if (spike.Root == null) continue;
                    float age = elapsed - spike.SpawnAt;
                    if (age < 0f) continue;
                    if (!spike.Started)
                    {
                        spike.Started = true;
                        spike.Root.SetActive(true);
                    }
                    // Height curve: smoothstep up during rise, 1 during hold, then linear down to
                    // 0; at age 1.6, k = 1 - (1.6 - 1.4) / 0.4 = 0.5, so the spike stands 1.1
                    // tall.
                    float k = age < rise ? Mathf.SmoothStep(0f, 1f, age / rise)
                        : age < rise + hold ? 1f : Mathf.Clamp01(1f - (age - rise - hold) / buried);
                    // The 0.001 floor keeps the Y scale above zero; a width of 2 gives 0.9 on X
                    // and Z.
                    spike.Spike.localScale = new Vector3(width * 0.45f, Mathf.Max(0.001f, 2.2f * k), width * 0.45f);
                    if (spike.Renderer != null)
                    {
                        spike.Renderer.GetPropertyBlock(block);
                        // _Emerge climbs 1.15 times as fast as the height and saturates at 1 once
                        // k reaches about 0.87.
                        block.SetFloat(Emerge_, Mathf.Clamp01(k * 1.15f));
                        spike.Renderer.SetPropertyBlock(block);
                    }
                }
                yield return null;
            }
            if (go != null) UnityEngine.Object.Destroy(go);
        }

        internal static GameObject Orb(MonoBehaviour host, Vector3 from, Vector3 to, float flight, float arcHeight)
        {
            GameObject res = SwampBundle.Get("Rift_SporeOrb");
            if (res == null || host == null) return null;

            GameObject go = UnityEngine.Object.Instantiate(res, from, Quaternion.identity);
            go.name = "Rift_SporeOrb";
            host.StartCoroutine(OrbRoutine(go, from, to, flight, arcHeight));
            return go;
        }

        private static IEnumerator OrbRoutine(GameObject go, Vector3 from, Vector3 to, float flight, float arcHeight)
        {
            Transform core = Child(go, "Core");
            Transform shell = Child(go, "Shell");
            float t = 0f;

            // Position lerps in a straight line while a sine adds height: at k = 0.5 the orb is
            // midway and arcHeight above the line, and it is back on the line at both ends.
            while (t < flight && go != null)
            {
                t += Time.deltaTime;
                float k = Mathf.Clamp01(t / flight);
                Vector3 p = Vector3.Lerp(from, to, k);
                p.y += Mathf.Sin(k * Mathf.PI) * arcHeight;
                go.transform.position = p;
                if (core != null) core.Rotate(70f * Time.deltaTime, 110f * Time.deltaTime, 40f * Time.deltaTime);
                // The shell pulses by 10% either way around a base scale of 1.9.
                if (shell != null) shell.localScale = Vector3.one * (1.9f * (1f + 0.1f * Mathf.Sin(t * 14f)));
                yield return null;
            }
            if (go == null) yield break;

            // On arrival the core and shell hide and emission stops; the 0.7 s wait lets live
            // particles finish before Destroy.
            SetActive(core, false);
            SetActive(shell, false);
            StopParticles(go);
            yield return new WaitForSeconds(0.7f);
            if (go != null) UnityEngine.Object.Destroy(go);
        }

        internal static GameObject Marker(MonoBehaviour host, Vector3 pos, float radius, float flight)
        {
            GameObject res = SwampBundle.Get("Rift_OrbMarker");
            if (res == null || host == null) return null;

            // The marker sits 0.05 units above pos and is scaled uniformly by radius.
            GameObject go = UnityEngine.Object.Instantiate(res, pos + Vector3.up * 0.05f, Quaternion.identity);
            go.name = "Rift_OrbMarker";
            go.transform.localScale = Vector3.one * radius;
            host.StartCoroutine(MarkerRoutine(go, flight));
            return go;
        }

        private static IEnumerator MarkerRoutine(GameObject go, float flight)
        {
            Transform fill = Child(go, "Fill");
            Transform rune = Child(go, "Rune");
            Material fillM = fill != null ? SwampMaterialTrack.Instance(go, fill.GetComponent<Renderer>()) : null;
            Material runeM = rune != null ? SwampMaterialTrack.Instance(go, rune.GetComponent<Renderer>()) : null;
            // The fill's authored scale is captured so growth multiplies it: X and Y go from zero
            // to authored size over the flight while Z keeps its value.
            Vector3 fillBase = fill != null ? fill.localScale : Vector3.one;

            float t = 0f;
            while (t < flight && go != null)
            {
                t += Time.deltaTime;
                float k = Mathf.Clamp01(t / flight);
                if (fill != null) fill.localScale = new Vector3(fillBase.x * k, fillBase.y * k, fillBase.z);
                // Rune spin speeds up from 20 to 80 degrees per second as landing nears.
                if (rune != null) rune.Rotate(Vector3.up, Mathf.Lerp(20f, 80f, k) * Time.deltaTime);
                SetTint(runeM, Mathf.Lerp(0.5f, 1f, k) * (0.8f + 0.2f * Mathf.Sin(t * 12f)), Mathf.Lerp(1.2f, 2.2f, k));
                SetTint(fillM, Mathf.Lerp(0.25f, 0.75f, k));
                yield return null;
            }

            // After the flight a 0.3 s flash sets rune glow to 3 while its alpha and the fill fade
            // to zero; this loop's own null check covers an object destroyed during flight.
            float flash = 0f;
            while (flash < 0.3f && go != null)
            {
                flash += Time.deltaTime;
                float k = Mathf.Clamp01(flash / 0.3f);
                SetTint(runeM, 1f - k, 3f);
                SetTint(fillM, 0.9f * (1f - k));
                yield return null;
            }
            if (go != null) UnityEngine.Object.Destroy(go);
        }

        internal static GameObject Impact(MonoBehaviour host, Vector3 pos, float startRadius, float endRadius, float ringDuration)
        {
            GameObject res = SwampBundle.Get("Rift_SporeImpact");
            if (res == null || host == null) return null;

            GameObject go = UnityEngine.Object.Instantiate(res, pos, Quaternion.identity);
            go.name = "Rift_SporeImpact";
            host.StartCoroutine(ImpactRoutine(go, startRadius, endRadius, ringDuration));
            return go;
        }

        private static IEnumerator ImpactRoutine(GameObject go, float startRadius, float endRadius, float ringDuration)
        {
            Transform ring = Child(go, "Ring");
            Material ringM = ring != null ? SwampMaterialTrack.Instance(go, ring.GetComponent<Renderer>()) : null;

            float t = 0f;
            // Long enough for the ring to finish its visible fade, then the whole
            // prefab goes.
            while (t < 2.6f && go != null)
            {
                t += Time.deltaTime;
                if (ring != null)
                {
                    // The radius lerps from start to end over ringDuration and then holds at
                    // endRadius, with Y fixed at 1; with ringDuration 0.5, at t = 0.25 the ring is
                    // halfway.
                    float r = Mathf.Lerp(startRadius, endRadius, Mathf.Clamp01(t / ringDuration));
                    ring.localScale = new Vector3(r, 1f, r);
                    // Alpha holds at 1 until ringDuration, then fades to 0 over 0.25 s, while the
                    // loop keeps the object until 2.6 s whatever ringDuration is.
                    SetTint(ringM, t < ringDuration ? 1f : Mathf.Clamp01(1f - (t - ringDuration) / 0.25f));
                }
                yield return null;
            }
            if (go != null) UnityEngine.Object.Destroy(go);
        }
    }
}
