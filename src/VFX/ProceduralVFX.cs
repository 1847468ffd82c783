using System;
using System.Collections;
using UnityEngine;

namespace Rift.VFX
{
    /// <summary>
    /// Generates expanding-wave VFX without any asset dependency:
    /// a bright expanding wave line and a filling ground circle,
    /// both built from code.
    /// </summary>
    internal static class ProceduralVFX
    {
        /// <summary>
        /// Each ring line and the disc mesh use this many points; the ring's last point is closed
        /// back to the first by loop = true, so no duplicate point is needed.
        /// </summary>
        private const int Segments = 48;
        private const float GroundRingWidth = 0.35f;
        private const float GroundBurstFlashDuration = 0.35f;

        /// <summary>
        /// Created on first use and reused by every ring from every effect, so it is never
        /// destroyed here; only the per-burst disc material is owned and freed.
        /// </summary>
        private static Material _sharedLineMat;

        /// <summary>
        /// A ring that starts at startRadius and expands to endRadius,
        /// then fades out at the end.
        /// </summary>
        internal static GameObject CreateExpandingRing(MonoBehaviour host, Vector3 center,
            float startRadius, float endRadius, Color color, float duration,
            float height = 0.1f, float delay = 0f)
        {
            // With no host to run the coroutine, nothing is created, so callers must handle a null
            // result.
            if (host == null) return null;
            GameObject go = new GameObject("Rift_ProceduralWave");
            host.StartCoroutine(ExpandingRingRoutine(go, center, startRadius,
                endRadius, color, duration, height, delay));
            return go;
        }

        private static IEnumerator ExpandingRingRoutine(GameObject go, Vector3 center,
            float startRadius, float endRadius, Color color, float duration,
            float height, float delay)
        {
            if (delay > 0f)
            {
                yield return new WaitForSeconds(delay);
                // The caller may destroy the returned object during the delay; stop before adding
                // components to a destroyed object.
                if (go == null) yield break;
            }
            LineRenderer line = go.AddComponent<LineRenderer>();
            line.loop = true;
            line.positionCount = Segments;
            line.useWorldSpace = true;
            line.startWidth = line.endWidth = 1.28f;
            // Shader.Find returns null when a shader is not in the build, so the second name is a
            // fallback; if both are missing the line keeps its default material.
            Shader shader = Shader.Find("Sprites/Default") ?? Shader.Find("Legacy Shaders/Particles/Additive");
            Material ringMat = SharedLineMaterial(shader);
            if (ringMat != null) line.sharedMaterial = ringMat;

            float elapsed = 0f;
            // Checking go each frame lets a caller cut the effect short by destroying the returned
            // object. A duration of zero or less skips the loop and destroys the ring at once.
            while (elapsed < duration && go != null)
            {
                elapsed += Time.deltaTime;
                float t = Mathf.Clamp01(elapsed / duration);
                // Squared progress: at half the time the ring has covered a quarter of the
                // distance, e.g. 1 to 9 gives radius 3 at t = 0.5.
                float eased = t * t;                       // start slow, speed up
                float radius = Mathf.Lerp(startRadius, endRadius, eased);
                // Full alpha for the first 80% of the time, then a linear fade to zero: t = 0.9
                // gives alpha 0.5.
                float alpha = t < 0.8f ? 1f : (1f - t) / 0.2f;
                Color c = new Color(color.r, color.g, color.b, color.a * alpha);
                line.startColor = c;
                line.endColor = c;
                for (int i = 0; i < Segments; i++)
                {
                    float angle = i / (float)Segments * Mathf.PI * 2f;
                    line.SetPosition(i, center + new Vector3(
                        Mathf.Cos(angle) * radius, height, Mathf.Sin(angle) * radius));
                }
                yield return null;
            }
            if (go != null) UnityEngine.Object.Destroy(go);
        }

        /// <summary>
        /// Ground telegraph that FILLS over its whole duration: a filled
        /// disc + crisp rim line; the disc grows from nothing to full
        /// radius while turning from a faint light tint to a dark one,
        /// then the rim blooms outward as a flash when the wave lands.
        /// </summary>
        internal static GameObject CreateGroundBurst(MonoBehaviour host, Vector3 center,
            float radius, Color color, Color flashColor, float duration)
        {
            if (host == null) return null;
            GameObject go = new GameObject("Rift_GroundBurst");
            host.StartCoroutine(GroundBurstRoutine(go, center, radius, color, flashColor, duration));
            return go;
        }

        private static LineRenderer NewRing(GameObject parent, Shader shader, float width)
        {
            GameObject ring = new GameObject("ring");
            ring.transform.SetParent(parent.transform, false);
            LineRenderer line = ring.AddComponent<LineRenderer>();
            line.loop = true;
            line.positionCount = Segments;
            line.useWorldSpace = true;
            line.startWidth = line.endWidth = width;
            Material ringMat = SharedLineMaterial(shader);
            if (ringMat != null) line.sharedMaterial = ringMat;
            return line;
        }

        private static Material SharedLineMaterial(Shader shader)
        {
            // Only the first shader passed in is used; later calls get the same material whatever
            // shader they pass.
            if (_sharedLineMat == null && shader != null) _sharedLineMat = new Material(shader);
            return _sharedLineMat;
        }

        private static void SetRing(LineRenderer line, Vector3 center, float radius,
            float height, Color c)
        {
            line.startColor = c;
            line.endColor = c;
            for (int i = 0; i < Segments; i++)
            {
                float angle = i / (float)Segments * Mathf.PI * 2f;
                line.SetPosition(i, center + new Vector3(
                    Mathf.Cos(angle) * radius, height, Mathf.Sin(angle) * radius));
            }
        }

        private static Mesh BuildDiscMesh()
        {
            Vector3[] v = new Vector3[Segments + 1];
            int[] tri = new int[Segments * 3];
            v[0] = Vector3.zero;
            for (int i = 0; i < Segments; i++)
            {
                float angle = i / (float)Segments * Mathf.PI * 2f;
                v[i + 1] = new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle));
                tri[i * 3] = 0;
                // Winding goes centre, next, current so the triangles face up (+Y) under Unity's
                // clockwise front-face rule; the modulo closes the last slice back onto vertex 1.
                tri[i * 3 + 1] = (i + 1) % Segments + 1;
                tri[i * 3 + 2] = i + 1;
            }
            Mesh m = new Mesh { name = "Rift_GroundDisc", vertices = v, triangles = tri };
            // Unit radius in XZ; the transform's scale sets the real radius, which is why the disc
            // starts at scale zero.
            m.RecalculateBounds();
            return m;
        }

        // The filled-circle colors: from a faint light green at the start
        // to a dark green as the wave lands.
        private static readonly Color FillLightColor = new Color(0.7f, 1f, 0.55f, 0.18f);
        /// <summary>
        /// Alpha climbs from 0.18 to 0.8, so the disc is nearly invisible early and solid when the
        /// wave lands.
        /// </summary>
        private static readonly Color FillDarkColor = new Color(0.1f, 0.55f, 0.08f, 0.8f);

        /// <summary>Cleans the runtime mesh & non-static material we own.</summary>
        private sealed class OwnedAssets : MonoBehaviour
        {
            internal Mesh Mesh;
            internal Material Material;
            /// <summary>
            /// Destroying the burst root also destroys this child, so this frees the per-burst mesh
            /// and material however the burst ends.
            /// </summary>
            private void OnDestroy()
            {
                if (Mesh != null) UnityEngine.Object.Destroy(Mesh);
                if (Material != null) UnityEngine.Object.Destroy(Material);
            }
        }

        private static IEnumerator GroundBurstRoutine(GameObject go, Vector3 center,
            float radius, Color color, Color flashColor, float duration)
        {
            Shader shader = Shader.Find("Sprites/Default") ?? Shader.Find("Legacy Shaders/Particles/Additive");

            LineRenderer rim = NewRing(go, shader, GroundRingWidth * 1.5f);

            // Runtime mesh + material we own: we must clean them up once the
            // flash ends or they leak in VRam (the static line material is
            // shared elsewhere, so it is left alone).
            GameObject discGo = new GameObject("fill");
            discGo.transform.SetParent(go.transform, false);
            // Set after parenting, in world space, slightly above the ground so the disc does not
            // z-fight with the terrain; the rim is drawn higher at 0.1.
            discGo.transform.position = center + Vector3.up * 0.08f;
            Mesh mesh = BuildDiscMesh();
            discGo.AddComponent<MeshFilter>().sharedMesh = mesh;
            Material discMat = new Material(shader);
            discGo.AddComponent<MeshRenderer>().sharedMaterial = discMat;
            OwnedAssets owned = discGo.AddComponent<OwnedAssets>();
            owned.Mesh = mesh; owned.Material = discMat;
            // Zero scale hides the disc until the first frame of the fill loop.
            discGo.transform.localScale = Vector3.zero;

            // the whole duration is spent filling: lighting up and
            // growing toward full radius
            float elapsed = 0f;
            while (elapsed < duration && go != null)
            {
                elapsed += Time.deltaTime;
                float t = Mathf.Clamp01(elapsed / duration);
                SetRing(rim, center, radius, 0.1f,
                    new Color(color.r, color.g, color.b, Mathf.Lerp(0.5f, 1f, t)));
                // Scale equals the world radius because the mesh has unit radius.
                float r = radius * t;                       // linear fill, ends at full radius
                discGo.transform.localScale = new Vector3(r, 1f, r);
                discMat.color = Color.Lerp(FillLightColor, FillDarkColor, t);
                yield return null;
            }
            // The effect was destroyed from outside during the fill; skip the landing and the
            // flash.
            if (go == null) yield break;
            // landing: full radius, darkest color, then the flash bloom
            discGo.transform.localScale = new Vector3(radius, 1f, radius);
            discMat.color = FillDarkColor;
            if (go == null) yield break;

            float flash = 0f;
            while (flash < GroundBurstFlashDuration && go != null)
            {
                flash += Time.deltaTime;
                float t = Mathf.Clamp01(flash / GroundBurstFlashDuration);
                // The rim jumps inward to 90% and then blooms out to 120% of the radius while
                // fading to transparent.
                SetRing(rim, center, Mathf.Lerp(radius * 0.9f, radius * 1.2f, t), 0.15f,
                    new Color(flashColor.r, flashColor.g, flashColor.b, 1f - t));
                yield return null;
            }
            if (go != null) UnityEngine.Object.Destroy(go);
        }
    }
}
