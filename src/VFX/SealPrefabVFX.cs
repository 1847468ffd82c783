/*
 * Builds the seal encounter's effects by instantiating prefabs from SealBundle and adjusting their
 * named children ("Fill", "Rune", "Beam", "Sparks", "Shell", "Flash", "Ring" and others). Spawn
 * returns null when a prefab is unavailable, and every public builder passes that null on so the
 * caller can fall back. Seal and Shield give back materials obtained through
 * SwampMaterialTrack.Instance for the caller to animate, and UpdateBeam is meant to be called each
 * frame on the object made by Beam. Hit, Success and Fail are one-shot effects that destroy
 * themselves after a fixed delay. Success and Fail run FlashRoutine coroutines on a
 * caller-supplied MonoBehaviour.
 */
using System.Collections;
using UnityEngine;
using Rift.VFX;
using Object = UnityEngine.Object;

namespace Rift.VFX
{
    /// <summary>
    /// Gameplay FX for the twin-seal encounter, spawned from prefabs of the "riftseal" bundle.
    /// Touched materials are instanced through SwampMaterialTrack.Instance.
    /// </summary>
    internal static class SealPrefabVFX
    {
        /// <summary>
        /// Property IDs are resolved once so per-frame color and intensity writes avoid string
        /// lookups.
        /// </summary>
        private static readonly int Color_ = Shader.PropertyToID("_Color");
        private static readonly int Intensity_ = Shader.PropertyToID("_Intensity");

        private static Transform Child(GameObject go, string name) => go.transform.Find(name);

        /// <summary>
        /// Spawned names get a "Vfx" suffix, e.g. "Rift_SealBeam" becomes "Rift_SealBeamVfx".
        /// </summary>
        private static GameObject Spawn(string prefabName, Vector3 pos, Quaternion rot, Transform parent = null)
        {
            GameObject prefab = SealBundle.Get(prefabName);
            if (prefab == null) return null;
            GameObject go = Object.Instantiate(prefab, pos, rot, parent);
            go.name = prefabName + "Vfx";
            return go;
        }

        /// <summary>
        /// Only alpha changes and the existing RGB is kept. The default intensity of -1 (any
        /// negative value) leaves _Intensity untouched.
        /// </summary>
        internal static void SetAlpha(Material m, float a, float intensity = -1f)
        {
            if (m == null) return;
            Color c = m.GetColor(Color_);
            c.a = a;
            m.SetColor(Color_, c);
            if (intensity >= 0f) m.SetFloat(Intensity_, intensity);
        }

        private static void PlayAll(GameObject go)
        {
            ParticleSystem[] systems = go.GetComponentsInChildren<ParticleSystem>(true);
            foreach (ParticleSystem ps in systems) ps.Play(true);
        }

        /// <summary>
        /// Silently does nothing if the child or its ParticleSystem is absent. The ShapeModule
        /// local writes through to the system.
        /// </summary>
        private static void ShapeRadius(GameObject go, string child, float radius)
        {
            Transform t = Child(go, child);
            ParticleSystem ps = t != null ? t.GetComponent<ParticleSystem>() : null;
            if (ps == null) return;
            ParticleSystem.ShapeModule shape = ps.shape;
            shape.radius = radius;
        }

        /// <summary>Seal circle prefab instance. Fill+Rune scaled to the zone diameter.</summary>
        internal static GameObject Seal(bool sun, Vector3 ground, float radius,
            out Material fill, out Material rune, out Material progress, out Material pillar,
            out Transform progressT, out Transform runeT)
        {
            // Outputs are cleared first so a missing prefab leaves the caller with nulls rather
            // than unassigned values.
            fill = rune = progress = pillar = null;
            progressT = runeT = null;
            GameObject go = Spawn(sun ? "Rift_SealSun" : "Rift_SealMoon", ground, Quaternion.identity);
            if (go == null) return null;
            Transform tFill = Child(go, "Fill"), tRune = Child(go, "Rune"), tProg = Child(go, "Progress"),
                      tPillar = Child(go, "Pillar");
            // Quads are scaled to the diameter, e.g. radius 3 gives 6 x 6 x 1.
            Vector3 diam = new Vector3(radius * 2f, radius * 2f, 1f);
            if (tFill != null) tFill.localScale = diam;
            if (tRune != null) tRune.localScale = diam;
            // Progress quad starts near-zero.
            if (tProg != null) tProg.localScale = new Vector3(0.01f, 0.01f, 1f);
            // Pillar: thin (0.55r) so adjacent seals read as separate columns.
            if (tPillar != null) tPillar.localScale = new Vector3(0.55f * radius, 12f, 0.55f * radius);
            // Mote emission is spread over the same radius as the circle.
            ShapeRadius(go, "Motes", radius);

            fill = Instance(go, tFill);
            rune = Instance(go, tRune);
            progress = Instance(go, tProg);
            pillar = Instance(go, tPillar);
            progressT = tProg;
            runeT = tRune;
            return go;
        }

        private static Material Instance(GameObject root, Transform t)
        {
            Renderer r = t != null ? t.GetComponent<Renderer>() : null;
            return r != null ? SwampMaterialTrack.Instance(root, r) : null;
        }

        /// <summary>Duo-beam prefab instance (endpoints are set per frame by UpdateBeam).</summary>
        internal static GameObject Beam() => Spawn("Rift_SealBeam", Vector3.zero, Quaternion.identity);

        /// <summary>
        /// The line is updated before any of the spark checks, so a missing "Sparks" child or a
        /// zero-length span still leaves the line drawn.
        /// </summary>
        internal static void UpdateBeam(GameObject beam, Vector3 a, Vector3 b, float progress)
        {
            // Beam line between the two endpoints in world space; it swells as progress rises.
            Transform t = Child(beam, "Beam");
            LineRenderer line = t != null ? t.GetComponent<LineRenderer>() : null;
            if (line != null)
            {
                line.useWorldSpace = true;
                line.positionCount = 2;
                line.SetPosition(0, a);
                line.SetPosition(1, b);
                // Mathf.Lerp clamps progress to 0..1, so width runs 0.35 to 1.4, e.g. progress 0.5
                // gives 0.875.
                line.widthMultiplier = Mathf.Lerp(0.35f, 1.4f, progress);
            }
            // Cross-sparks along the live span, emit faster as the beams converge.
            Transform s = Child(beam, "Sparks");
            if (s == null) return;
            Vector3 d = b - a;
            float len = d.magnitude;
            // Endpoints closer than 0.1 skip the spark placement, which avoids normalizing a
            // near-zero vector.
            if (len < 0.1f) return;
            s.position = (a + b) * 0.5f;
            // Turns the spark emitter so its local X axis points from a to b. A 10-unit span gives
            // a shape radius of 5 centered on the midpoint.
            s.rotation = Quaternion.FromToRotation(Vector3.right, d / len);
            ParticleSystem ps = s.GetComponent<ParticleSystem>();
            if (ps == null) return;
            ParticleSystem.ShapeModule shape = ps.shape;
            shape.radius = len * 0.5f;
            ParticleSystem.EmissionModule em = ps.emission;
            // Emission rate runs from 8 to 60, e.g. 34 at progress 0.5.
            em.rateOverTimeMultiplier = Mathf.Lerp(8f, 60f, progress);
        }

        /// <summary>Phase-2 bubble shield attached to the boss, scaled to the given world diameter.
        /// The shell material is instanced and returned to the caller.
        /// parentScale converts world diameter into the parent's local scale.</summary>
        internal static GameObject Shield(Transform parent, Vector3 center, float diameter, out Material shell)
        {
            shell = null;
            GameObject go = Spawn("Rift_SealShield", center, Quaternion.identity, parent);
            if (go == null) return null;
            // Only the parent's lossy X scale is used, floored at 0.01 to avoid dividing by zero.
            float parentScale = parent != null ? Mathf.Max(0.01f, parent.lossyScale.x) : 1f;
            // E.g. diameter 4 under a parent scaled 2 gives local scale 2, which is 4 in world
            // units.
            go.transform.localScale = Vector3.one * diameter / parentScale;
            shell = Instance(go, Child(go, "Shell"));
            return go;
        }

        internal static GameObject Hit(Vector3 point, Vector3 normal)
        {
            // A near-zero normal falls back to identity instead of calling LookRotation on a zero
            // vector.
            Quaternion rot = normal.sqrMagnitude > 0.001f ? Quaternion.LookRotation(normal.normalized) : Quaternion.identity;
            GameObject go = Spawn("Rift_ShieldHit", point, rot);
            if (go == null) return null;
            PlayAll(go);
            Object.Destroy(go, 2.2f);
            return go;
        }

        internal static GameObject Success(MonoBehaviour host, Vector3 bossPos)
        {
            GameObject go = Spawn("Rift_SealSuccess", bossPos, Quaternion.identity);
            // With a null host the instance is returned as spawned, with no particle play, flash
            // or timed destroy.
            if (go == null || host == null) return go;
            PlayAll(go);
            host.StartCoroutine(FlashRoutine(go, "Flash", 7f, 0.6f));
            // The 3.5 s lifetime outlasts the 0.6 s flash.
            Object.Destroy(go, 3.5f);
            return go;
        }

        internal static GameObject Fail(MonoBehaviour host, Vector3 ground)
        {
            GameObject go = Spawn("Rift_SealFail", ground, Quaternion.identity);
            if (go == null || host == null) return go;
            PlayAll(go);
            // Both flashes run at the same time: the ring grows to radius 8 over 0.7 s and the
            // flash to radius 4 over 0.35 s.
            host.StartCoroutine(FlashRoutine(go, "Ring", 8f, 0.7f));
            host.StartCoroutine(FlashRoutine(go, "Flash", 4f, 0.35f));
            Object.Destroy(go, 3.5f);
            return go;
        }

        /// <summary>Expand a quad child's scale outward while its alpha fades to 0.</summary>
        private static IEnumerator FlashRoutine(GameObject go, string child, float endRadius, float seconds)
        {
            Transform t = go != null ? Child(go, child) : null;
            Material m = t != null ? Instance(go, t) : null;
            // Instances the child's material itself, so a child without a renderer ends the
            // coroutine without any animation.
            if (t == null || m == null) yield break;
            // The go != null check stops the loop once the timed Destroy has removed the object.
            for (float e = 0f; e < seconds && go != null; e += Time.deltaTime)
            {
                float k = e / seconds;
                float r = Mathf.Lerp(0.6f, endRadius, k);
                t.localScale = new Vector3(r * 2f, r * 2f, 1f);
                // Alpha falls as 1 - k squared. At the halfway point k = 0.5, alpha is 0.75 and
                // the "Ring" radius is 4.3.
                SetAlpha(m, 1f - k * k);
                yield return null;
            }
            // The loop exits before k reaches 1, so full transparency is set explicitly.
            if (go != null) SetAlpha(m, 0f);
        }
    }
}
