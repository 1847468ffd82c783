/*
 * Builds the Plains boss nova visuals from a prefab bundle, with procedural fallbacks when a
 * prefab is missing or unsuitable. Charge parents an orb to the boss, and only the procedural orb
 * is scaled by OrbRoutine. Waves creates an unparented root at the centre and starts one coroutine
 * on the owner: RingRoutine drives shader radius values through property blocks, or ArcRoutine
 * rebuilds LineRenderer arcs each frame. Each coroutine stops once its root is destroyed, and a
 * timed Destroy on the root also ends the effect if the coroutine stops early.
 */
using System.Collections;
using System.Collections.Generic;
using Rift.Audio;
using Rift.Boss;
using Rift.Config;
using Rift.Util;
using UnityEngine;

namespace Rift.VFX
{
    // Plains boss nova: a pulsing orb over the boss that grows as it charges, then an expanding ring of fire and water sectors, flame where (i+phase) is odd and water
    // where it is even, rotated by startAngle. With the Plains_NovaRing prefab each ring masks up to four sectors as gaps in the wave; without it the waves
    // fall back to open arcs.
    internal static class PlainsNovaVFX
    {
        /// <summary>
        /// One ring holds at most this many gap slots, so a tint with more masked sectors gets
        /// extra ring instances.
        /// </summary>
        private const int MaxGaps = 4;
        /// <summary>
        /// Indexed 0..MaxGaps-1 in MakeRing, so it must have at least MaxGaps entries.
        /// </summary>
        private static readonly string[] GapIds = { "_Gap0", "_Gap1", "_Gap2", "_Gap3" };
        private static readonly Color FlameColor = new Color(1.00f, 0.32f, 0.08f, 1f);
        /// <summary>
        /// This alpha is multiplied by the fade factor in ArcRoutine.
        /// </summary>
        private static readonly Color WaterColor = new Color(0.30f, 0.65f, 1.00f, 0.7f);

        // The charge-up visual: a glowing orb over the boss that grows larger and pulses faster over the windup, so the nova reads before it lands. It follows the parent.
        internal static void Charge(BossPhaseController owner, Transform parent, Vector3 center, float seconds, float orbHeight, string warnKey = null)
        {
            // Only a local player within 120 units sees the banner; the sound below plays in every
            // case.
            if (Player.m_localPlayer != null && PlainsVFX.NearLocal(center, 120f)) RiftCenterBanner.Show(RiftPlainsTexts.Get(warnKey ?? "rift_nova_warn"), 5f);
            ProceduralAudio.PlayLayeredWarningSfx(center, 1f);
            GameObject orbRoot = null;
            GameObject charge = PlainsBundle.Get("Plains_NovaCharge");
            if (charge != null)
            {
                orbRoot = Object.Instantiate(charge, parent);
                Transform orb = orbRoot.transform.Find("Orb");
                // A charge prefab without an "Orb" child is dropped, and the procedural sphere
                // below is used instead.
                if (orb == null) { Object.Destroy(orbRoot); orbRoot = null; }
                else
                {
                    orbRoot.transform.localPosition = Vector3.zero;
                    orb.localPosition = new Vector3(0f, orbHeight, 0f);
                    // The prefab orb is animated only by its own particle systems; OrbRoutine is
                    // not started for it.
                    foreach (ParticleSystem ps in orbRoot.GetComponentsInChildren<ParticleSystem>(true)) ps.Play(true);
                }
            }
            if (orbRoot == null)
            {
                orbRoot = new GameObject("Rift_NovaOrb"); orbRoot.transform.SetParent(parent, false);
                GameObject orb = new GameObject("orb"); orb.transform.SetParent(orbRoot.transform, false); orb.transform.localPosition = new Vector3(0f, orbHeight, 0f);
                orb.AddComponent<MeshFilter>().sharedMesh = PlainsVFX.PrimMesh(PrimitiveType.Sphere);
                orb.AddComponent<MeshRenderer>().sharedMaterial = PlainsVFX.FlameMat();
                owner.StartCoroutine(OrbRoutine(orbRoot, orb.transform, seconds));
            }
            // Both paths are cleaned up here, and OrbRoutine exits once the root reads as null.
            Object.Destroy(orbRoot, seconds + 0.3f);
        }

        private static IEnumerator OrbRoutine(GameObject root, Transform orb, float seconds)
        {
            // The clamp keeps the division t / seconds finite when seconds is zero or negative.
            seconds = Mathf.Max(0.1f, seconds);
            for (float t = 0f; t < seconds && root != null; t += Time.deltaTime)
            {
                // The base scale goes from 0.4 to 1.8 with a ±12% sine wobble whose rate rises
                // from 6 to 20 rad/s; at k = 0.5 the base is 1.1.
                float k = t / seconds; float s = Mathf.Lerp(0.4f, 1.8f, k) * (1f + 0.12f * Mathf.Sin(t * Mathf.Lerp(6f, 20f, k)));
                orb.localScale = Vector3.one * s;
                yield return null;
            }
        }

        internal static GameObject Waves(BossPhaseController owner, Vector3 center, float startAngle, int sectors, int phase, System.Collections.Generic.Dictionary<string, object> p)
        {
            // Both values are clamped to at least 1, so travel is finite; the defaults give 34 /
            // 14 ≈ 2.43 s.
            float speed = Mathf.Max(1f, (float)RiftJson.GetNum(p, "waveSpeed", 14));
            float endRadius = Mathf.Max(1f, (float)RiftJson.GetNum(p, "waveEndRadius", 34));
            float width = (float)RiftJson.GetNum(p, "waveWidth", 4);
            float height = (float)RiftJson.GetNum(p, "waveHeight", 2);
            float travel = endRadius / speed;
            ProceduralAudio.PlayLayeredWarningSfx(center, 1f);
            GameObject root = new GameObject("Rift_RotaryWave");
            root.transform.position = center;
            GameObject nova = PlainsBundle.Get("Plains_NovaRing");
            // Use the prefab only if its wave materials carry the mask properties; otherwise fall back to the open arcs.
            if (nova != null && SupportsMask(nova))
            {
                List<Ring> rings = new List<Ring>();
                for (int tints = 0; tints < 2; tints++)
                {
                    List<Vector2> centers = new List<Vector2>();
                    for (int i = 0; i < sectors; i++)
                        if (((i + phase) & 1) == 1 == (tints == 0)) centers.Add(new Vector2(startAngle + (i + 0.5f) * Mathf.PI * 2f / sectors, Mathf.PI / sectors));
                    // Centres are split into groups of four, so 5 centres make two rings (4 + 1),
                    // and a tint with no centres gets no ring.
                    for (int f = 0; f < centers.Count; f += MaxGaps) rings.Add(MakeRing(nova, root.transform, tints, centers, f, endRadius, width, height));
                }
                owner.StartCoroutine(RingRoutine(root, rings, speed, travel));
            }
            else owner.StartCoroutine(ArcRoutine(root, center, startAngle, sectors, phase, speed, width, travel));
            // Timed Destroy one to three seconds after travel ends; RingRoutine and ArcRoutine
            // destroy the root themselves when travel ends.
            Object.Destroy(root, travel + 3f);
            return root;
        }

        private static bool SupportsMask(GameObject prefab)
        {
            Transform wave = prefab.transform.Find("Wave");
            if (wave == null) return false;
            foreach (MeshRenderer r in wave.GetComponentsInChildren<MeshRenderer>(true))
            {
                Material m = r.sharedMaterial;
                // A single renderer lacking a material or either property rejects the prefab; a
                // Wave with no renderers passes.
                if (m == null || !m.HasProperty("_Invert") || !m.HasProperty("_Tint")) return false;
            }
            return true;
        }

        private static Ring MakeRing(GameObject prefab, Transform parent, int tint, List<Vector2> centers, int from, float endRadius, float width, float height)
        {
            GameObject r = Object.Instantiate(prefab, parent);
            r.transform.localPosition = Vector3.up * 0.1f;
            // Scaled in x and z only; _MaxRadius below passes the same radius to the shader.
            r.transform.localScale = new Vector3(endRadius, 1f, endRadius);
            Transform sparks = r.transform.Find("Sparks");
            if (sparks != null) sparks.gameObject.SetActive(false);
            MaterialPropertyBlock block = new MaterialPropertyBlock();
            block.SetFloat("_Tint", tint); block.SetFloat("_Invert", 1f);
            block.SetFloat("_MaxRadius", endRadius); block.SetFloat("_Width", width); block.SetFloat("_Height", height);
            for (int i = 0; i < MaxGaps; i++)
            {
                int c = from + i;
                // Filled slots carry z = 1, and unused slots are set to all zeros.
                block.SetVector(GapIds[i], c < centers.Count ? new Vector4(centers[c].x, centers[c].y, 1f, 0f) : Vector4.zero);
            }
            // Find("Wave") is non-null here because SupportsMask checked the same prefab before
            // any ring was made.
            return new Ring { Renderers = r.transform.Find("Wave").GetComponentsInChildren<MeshRenderer>(true), Block = block };
        }

        /// <summary>
        /// Pairs a ring's renderers with the one property block that RingRoutine updates every
        /// frame.
        /// </summary>
        private sealed class Ring
        {
            internal MeshRenderer[] Renderers;
            internal MaterialPropertyBlock Block;
        }

        private static IEnumerator RingRoutine(GameObject root, List<Ring> rings, float speed, float travel)
        {
            for (float t = 0f; t < travel && root != null; t += Time.deltaTime)
            {
                foreach (Ring ring in rings)
                {
                    // The radius grows linearly, e.g. 14 units after 1 s at speed 14, reaching
                    // endRadius when t equals travel.
                    ring.Block.SetFloat("_Radius", speed * t);
                    // The changed block is applied to each renderer again every frame; null checks
                    // skip renderers destroyed mid-effect.
                    foreach (MeshRenderer r in ring.Renderers) if (r != null) r.SetPropertyBlock(ring.Block);
                }
                yield return null;
            }
            if (root != null) Object.Destroy(root);
        }

        private static IEnumerator ArcRoutine(GameObject root, Vector3 center, float startAngle, int sectors, int phase, float speed, float width, float travel)
        {
            LineRenderer[] arcs = new LineRenderer[sectors];
            for (int i = 0; i < sectors; i++) arcs[i] = PlainsVFX.NewFlatLine(root.transform, width, 12);
            // span is one sector's angle, and the arcs float 0.4 units above the centre height.
            float span = Mathf.PI * 2f / sectors; float y = center.y + 0.4f;
            for (float t = 0f; t < travel && root != null; t += Time.deltaTime)
            {
                float radius = speed * t;
                // Full opacity for the first 90% of travel, then a linear fade to zero; with
                // travel 2.43 s, alpha is about 0.5 at t ≈ 2.31.
                float alpha = t < travel * 0.9f ? 1f : (travel - t) / (travel * 0.1f);
                for (int i = 0; i < sectors; i++)
                {
                    Color col = ((i + phase) & 1) == 1 ? FlameColor : WaterColor; col.a *= alpha;
                    arcs[i].startColor = arcs[i].endColor = col;
                    for (int k = 0; k < 12; k++)
                    {
                        // k / 11 runs from 0 to 1, so point 0 lies on the sector's start angle and
                        // point 11 on its end, and neighbouring arcs meet.
                        float a = startAngle + (i + k / 11f) * span;
                        arcs[i].SetPosition(k, new Vector3(center.x + Mathf.Cos(a) * radius, y, center.z + Mathf.Sin(a) * radius));
                    }
                }
                yield return null;
            }
            if (root != null) Object.Destroy(root);
        }
    }
}
