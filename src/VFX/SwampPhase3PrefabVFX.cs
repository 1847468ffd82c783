/*
 * Builds the third-phase swamp boss effects (intro, breath warning and blast, flood warning and
 * surface, enrage, resting stars, hit sparks) by instancing a named prefab from SwampBundle, or by
 * assembling rings, bursts and primitives when that prefab is absent. Each entry point calls Spawn
 * first, returns the instance if there is one, and otherwise builds a plain GameObject root whose
 * procedural children are attached through Parent. Timed warnings animate prefab materials through
 * the Drive coroutine, which runs on the caller's BossPhaseController, so that owner must stay
 * active for the ramp to play. Most roots schedule their own destruction; FloodSurface and Rest
 * are left for the caller to remove.
 */
using System.Collections;
using UnityEngine;
using Rift.Boss;

namespace Rift.VFX
{
    // Vacăul Flămândă Phase 3 prefab-backed flavour. Generic spawn over the Swamp VFX
    // bundle plus the material tracking helpers. Every entry point falls back to
    // procedural geometry when its prefab is missing.
    internal static class SwampPhase3PrefabVFX
    {
        /// <summary>
        /// Shared palette for the effects; fallback rings and particles reuse these RGB values with
        /// their own alpha.
        /// </summary>
        internal static readonly Color Ivory  = new Color(0.91f, 0.87f, 0.77f, 1f);
        internal static readonly Color Teal   = new Color(0.25f, 0.82f, 0.78f, 1f);
        internal static readonly Color Danger = new Color(0.82f, 0.23f, 0.42f, 1f);
        internal static readonly Color Toxic  = new Color(0.50f, 0.82f, 0.23f, 1f);

        /// <summary>
        /// Returns null when the bundle has no such prefab, which is the signal every entry point
        /// uses to switch to procedural geometry. Scale applies to X and Z only, so a flat ground
        /// effect widens without getting taller. A life of zero or less schedules no destruction,
        /// leaving cleanup to the caller.
        /// </summary>
        internal static GameObject Spawn(string prefabName, Vector3 pos, float scale, float life)
        {
            GameObject prefab = SwampBundle.Get(prefabName);
            if (prefab == null) return null;
            GameObject go = Object.Instantiate(prefab, pos, Quaternion.identity);
            go.transform.localScale = new Vector3(scale, 1f, scale);
            if (life > 0f) Object.Destroy(go, life);
            return go;
        }

        // A material copied from a bundle child, tracked so the returned copy dies
        // with `trackRoot`. Null on fallback or missing child.
        internal static Material BundleMat(string prefabName, string child, GameObject trackRoot)
        {
            GameObject prefab = SwampBundle.Get(prefabName);
            Transform c = prefab != null ? prefab.transform.Find(child) : null;
            Renderer r = c != null ? c.GetComponent<Renderer>() : null;
            // The shared material is copied so per-instance changes do not alter the bundle asset
            // used by later spawns.
            return (r != null && r.sharedMaterial != null)
                ? SwampJarPrefabVFX.Track(trackRoot, new Material(r.sharedMaterial)) : null;
        }

        // ---- entry points (prefab, else procedural) -------------------------

        internal static GameObject Intro(BossPhaseController owner, Vector3 pos)
        {
            GameObject go = Spawn("Rift_Phase3Intro", pos, 8f, 4f);
            if (go != null) return go;
            go = new GameObject("Rift_Phase3Intro");
            go.transform.position = pos;
            // Parent re-attaches the ring under the root with its world position kept, so
            // destroying the root later takes the ring with it.
            Parent(go, ProceduralVFX.CreateExpandingRing(owner, pos, 1f, 22f, new Color(Toxic.r, Toxic.g, Toxic.b, 0.9f), 1.2f, 0.15f, 0f));
            SwampJarPrefabVFX.Burst(go.transform, Vector3.up * 3f, Toxic, 60, 6f, 1.6f, 0.8f);
            SwampJarPrefabVFX.Burst(go.transform, Vector3.up * 0.5f, Ivory, 30, 8f, 1.2f, 0.5f);
            Object.Destroy(go, 4f);
            return go;
        }

        internal static GameObject BreathWarn(BossPhaseController owner, Vector3 pos, float charge)
        {
            // Lifetime is charge plus two seconds, so the warning outlives its charge-up ramp;
            // with charge 1.5 it is destroyed at 3.5 s.
            GameObject go = Spawn("Rift_BreathWarn", pos, 4f, charge + 2f);
            if (go != null)
            {
                Material ring = SwampJarPrefabVFX.ChildMat(go, "GroundRing");
                Material mouth = SwampJarPrefabVFX.ChildMat(go, "MouthGlow");
                // Drive feeds k from 0 toward 1 over the charge time, so the ground ring fills and
                // the mouth glow brightens together, ending at exactly 1.
                owner.StartCoroutine(Drive(go, charge, k =>
                {
                    SwampJarPrefabVFX.SetFloat(ring, SwampJarPrefabVFX.Fill_, k);
                    SwampJarPrefabVFX.SetFloat(mouth, SwampJarPrefabVFX.Intensity_, k);
                }));
                return go;
            }
            go = new GameObject("Rift_BreathWarn");
            go.transform.position = pos;
            Parent(go, ProceduralVFX.CreateExpandingRing(owner, pos, 12f, 2f, new Color(Toxic.r, Toxic.g, Toxic.b, 0.8f), charge, 0.12f, 0f));
            ParticleSystem inhale = MistVFX.NewParticles(go.transform, "Inhale", Vector3.up * 1f, Vector3.zero, new Color(Toxic.r, Toxic.g, Toxic.b, 0.6f), 0.3f, 0.7f, 1.2f, 30f, -3f, ParticleSystemShapeType.Sphere, 8f, 0f, true, 120);
            Object.Destroy(go, charge + 2f);
            return go;
        }

        internal static GameObject BreathBlast(BossPhaseController owner, Vector3 pos, float radius)
        {
            GameObject go = Spawn("Rift_BreathBlast", pos, radius, 2.5f);
            if (go != null) return go;
            go = new GameObject("Rift_BreathBlast");
            go.transform.position = pos;
            Parent(go, ProceduralVFX.CreateExpandingRing(owner, pos, 1f, radius, new Color(Toxic.r, Toxic.g, Toxic.b, 0.85f), 0.9f, 1.2f, 0f));
            Parent(go, ProceduralVFX.CreateExpandingRing(owner, pos, 1f, radius, new Color(Toxic.r, Toxic.g, Toxic.b, 0.5f), 0.9f, 0.2f, 0f));
            SwampJarPrefabVFX.Burst(go.transform, Vector3.up * 1.5f, Toxic, 80, 18f, 1.4f, 1.2f);
            Object.Destroy(go, 2.5f);
            return go;
        }

        internal static GameObject FloodWarn(BossPhaseController owner, Vector3 center, float radius, float warn)
        {
            GameObject go = Spawn("Rift_FloodWarn", center, radius, warn + 1.5f);
            if (go != null)
            {
                Material cracks = SwampJarPrefabVFX.ChildMat(go, "Cracks");
                // Cracks start empty before the coroutine's first frame, so the prefab's authored
                // fill value never shows.
                SwampJarPrefabVFX.SetFloat(cracks, SwampJarPrefabVFX.Fill_, 0f);
                owner.StartCoroutine(Drive(go, warn, k => SwampJarPrefabVFX.SetFloat(cracks, SwampJarPrefabVFX.Fill_, k)));
                return go;
            }
            go = new GameObject("Rift_FloodWarn");
            go.transform.position = center;
            // The three rings differ only in their final argument, which steps by 0.2 × warn; with
            // warn 2 it is 0, 0.4 and 0.8.
            for (int i = 0; i < 3; i++)
                Parent(go, ProceduralVFX.CreateExpandingRing(owner, center, 1f, radius, new Color(Toxic.r, Toxic.g, Toxic.b, 0.7f), warn * 0.8f, 0.15f, i * warn * 0.2f));
            Object.Destroy(go, warn + 1.5f);
            return go;
        }

        // The rising green surface; PoisonFloodEffect drives the fade-in and the
        // surging-foam toggle off the handles.
        internal static GameObject FloodSurface(Vector3 center, float radius,
                                                out Material fadeMat, out GameObject surge)
        {
            fadeMat = null; surge = null;
            // Life 0 means this surface is never auto-destroyed; the caller owns its removal. The
            // extra unit of radius makes the water slightly wider than the area passed in.
            GameObject go = Spawn("Rift_FloodSurface", center, radius + 1f, 0f);
            if (go != null)
            {
                fadeMat = SwampJarPrefabVFX.ChildMat(go, "Water");
                // Foam starts hidden and is handed back through the out parameter so the caller
                // can toggle it later.
                SwampJarPrefabVFX.SetChildActive(go, "SurgeFoam", false);
                Transform t = go.transform.Find("SurgeFoam");
                surge = t != null ? t.gameObject : null;
                return go;
            }
            go = new GameObject("Rift_FloodSurface");
            go.transform.position = center;
            // In the fallback path surge stays null, so callers must tolerate a missing foam
            // handle.
            fadeMat = SwampJarPrefabVFX.Mat(go, new Color(Toxic.r, Toxic.g, Toxic.b, 0.6f));
            GameObject w = new GameObject("Water");
            w.transform.SetParent(go.transform, false);
            w.transform.localScale = new Vector3(radius + 1f, 1f, radius + 1f);
            w.AddComponent<MeshFilter>().sharedMesh = MistVFX.DiscMesh();
            w.AddComponent<MeshRenderer>().sharedMaterial = fadeMat;
            return go;
        }

        // Ivory star ring over the defeated boss.
        internal static GameObject Rest(Vector3 pos, float bossHeight)
        {
            // Prefab scale is a third of the boss height with a floor of 1; height 6 gives 2, and
            // height 2 gives 1.
            GameObject go = Spawn("Rift_BoneRest", pos, Mathf.Max(1f, bossHeight / 3f), 0f);
            if (go != null) return go;
            go = new GameObject("Rift_BoneRest");
            go.transform.position = pos;
            for (int i = 0; i < 3; i++)
            {
                // Stars are created at the origin; SpinStars places them every frame, so their
                // starting position never matters.
                SwampJarPrefabVFX.Prim(go, go.transform, PrimitiveType.Sphere, "Star" + i,
                    Ivory, Vector3.zero, Vector3.one * 0.4f, out _);
            }
            go.AddComponent<SpinStars>();
            return go;
        }

        internal static GameObject Enrage(BossPhaseController owner, Vector3 pos)
        {
            GameObject go = Spawn("Rift_P3Enrage", pos, 6f, 0f);
            // The prefab is spawned with life 0 and then destroyed explicitly after 3 s, matching
            // the fallback's lifetime.
            if (go != null) { Object.Destroy(go, 3f); return go; }
            go = new GameObject("Rift_P3Enrage");
            go.transform.position = pos;
            Parent(go, ProceduralVFX.CreateExpandingRing(owner, pos, 1f, 14f, new Color(Danger.r, Danger.g, Danger.b, 0.9f), 0.9f, 0.2f, 0f));
            SwampJarPrefabVFX.Burst(go.transform, Vector3.up * 2f, Danger, 50, 7f, 1.4f, 0.8f);
            Object.Destroy(go, 3f);
            return go;
        }

        internal static void HitFx(Vector3 pos, int kind)
        {
            string[] names = { "", "Fx_Breath", "Fx_Flood", "Fx_Rope", "Fx_Beam" };
            Color[] cols = { Color.white, Toxic, Toxic, Ivory, Danger };
            // Out-of-range kinds are clamped, so 0 behaves as 1 and 7 behaves as 4; index 0 of
            // both tables is therefore never used.
            kind = Mathf.Clamp(kind, 1, 4);
            GameObject go = Spawn("Rift_P3HitFx", pos, 1f, 1.5f);
            if (go != null)
            {
                // Exactly the child matching kind is enabled and the other three are disabled, so
                // a single prefab serves all four hit types.
                for (int i = 1; i < names.Length; i++)
                    SwampJarPrefabVFX.SetChildActive(go, names[i], i == kind);
                return;
            }
            go = new GameObject("Rift_P3HitFx");
            go.transform.position = pos;
            SwampJarPrefabVFX.Burst(go.transform, Vector3.up * 0.8f, cols[kind], 14, 3f, 0.8f, 0.35f);
            Object.Destroy(go, 1.5f);
        }

        // ---- helpers ---------------------------------------------------------

        private static IEnumerator Drive(GameObject go, float seconds, System.Action<float> apply)
        {
            // The loop stops early if the object is destroyed. When seconds is zero or negative
            // the body never runs and only the final apply(1) fires.
            for (float t = 0f; go != null && t < seconds; t += Time.deltaTime)
            {
                apply(Mathf.Clamp01(t / seconds));
                yield return null;
            }
            // The final call guarantees the end value of 1, which the loop can miss because t
            // usually steps past seconds between frames.
            if (go != null) apply(1f);
        }

        private static void Parent(GameObject root, GameObject child)
        {
            // A null child is skipped, so a procedural constructor that returned nothing leaves
            // the root empty rather than throwing.
            if (child != null) child.transform.SetParent(root.transform, true);
        }

        /// <summary>
        /// Orbits every child around the root at radius 1.6 and height 3.2, turning 1.2 radians per
        /// second.
        /// </summary>
        private sealed class SpinStars : MonoBehaviour
        {
            private void Update()
            {
                for (int i = 0; i < transform.childCount; i++)
                {
                    // Children are spaced a third of a turn apart; at time 0, child 1 sits at
                    // angle about 2.094, i.e. local (-0.8, 3.2, 1.386). A fourth child would
                    // overlap child 0.
                    float a = Time.time * 1.2f + i * Mathf.PI * 2f / 3f;
                    transform.GetChild(i).localPosition =
                        new Vector3(Mathf.Cos(a) * 1.6f, 3.2f, Mathf.Sin(a) * 1.6f);
                }
            }
        }
    }
}
