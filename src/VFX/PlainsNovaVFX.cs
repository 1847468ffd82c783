using System.Collections;
using System.Collections.Generic;
using Rift.Boss;
using Rift.Config;
using UnityEngine;

namespace Rift.VFX
{
    // Nova orb + rotary waves (plains-lockdown.md §8.2/§8.5): the Plains_NovaCharge orb
    // (star charges, 4 inward rift chains burst; the orb jitters as it swells) and the
    // alternating fire/water waves.
    //
    // The waves fly as SHADER RINGS (Plains_NovaRing, ring_mat.mat = Plains/NovaRing): mask
    // rings whose gaps are the actual RotarySweep sectors, so the alternation reads true and
    // the detached arc seams are gone. The arc bundle remains as the fallback for a missing
    // or foreign ring prefab.
    internal static class PlainsNovaVFX
    {
        // The ring shader carries 4 gap slots — 8 sectors per pass = two passes.
        private const int MaxGaps = 4;
        /// <summary>
        /// One property name per gap slot, so the array length must equal MaxGaps.
        /// </summary>
        private static readonly string[] GapIds = { "_Gap0", "_Gap1", "_Gap2", "_Gap3" };

        private static readonly Color FlameColor = new Color(1f, 0.32f, 0.08f, 1f);
        private static readonly Color WaterColor = new Color(0.3f, 0.65f, 1f, 0.7f);

        internal static void Charge(BossPhaseController owner, Transform parent,
            Vector3 center, float seconds, float orbHeight, string warnKey = null)
        {
            // Warning banner for a nearby local player; the nova text unless a key is given.
            if (Player.m_localPlayer != null && PlainsVFX.NearLocal(center, 120f))
                RiftCenterBanner.Show(Util.RiftPlainsTexts.Get(warnKey ?? "rift_nova_warn"), 5f);

            // Line 3 (audio-pass.md §2.2): warning pulse + low rumble from the orb itself.
            Audio.ProceduralAudio.PlayLayeredWarningSfx(center);

            GameObject root = null;
            GameObject charge = PlainsBundle.Get("Plains_NovaCharge");
            if (charge != null)
            {
                root = Object.Instantiate(charge, parent);
                Transform orb = root.transform.Find("Orb");
                if (orb == null)            // foreign charge prefab — discarded, never adopted
                {
                    Object.Destroy(root);
                    root = null;
                }
                else
                {
                    root.transform.localPosition = Vector3.zero;
                    orb.localPosition = new Vector3(0f, orbHeight, 0f);
                    foreach (ParticleSystem p in root.GetComponentsInChildren<ParticleSystem>(true))
                        p.Play(true);
                }
            }
            // Also reached when the prefab was discarded above. Only this fallback orb gets the
            // scripted swell.
            if (root == null)
            {
                root = new GameObject("Rift_NovaOrb");
                root.transform.SetParent(parent, false);
                GameObject node = new GameObject("orb");
                node.transform.SetParent(root.transform, false);
                node.transform.localPosition = new Vector3(0f, orbHeight, 0f);
                node.AddComponent<MeshFilter>().sharedMesh = PlainsVFX.PrimMesh(PrimitiveType.Sphere);
                MeshRenderer renderer = node.AddComponent<MeshRenderer>();
                renderer.sharedMaterial = PlainsVFX.FlameMat();
                owner.StartCoroutine(OrbRoutine(root, node.transform, seconds));
            }

            // Both branches are destroyed 0.3 s after the charge time ends.
            Object.Destroy(root, seconds + 0.3f);
        }

        // Jitter on the swell (terminology-ux.md §11.3: increasing jitter for readability —
        // nova_charge.fx.json "warn_jitter"): scale = lerp(start→end) · (1 + amp·sin).
        private static IEnumerator OrbRoutine(GameObject root, Transform orb, float seconds)
        {
            seconds = Mathf.Max(0.1f, seconds);
            for (float t = 0f; t < seconds && root != null; t += Time.deltaTime)
            {
                float k = t / seconds;
                // At the start the scale is 0.4 ±12% wobbling at 6 rad/s. Halfway it is 1.1 at 13
                // rad/s. At the end it is 1.8 at 20 rad/s.
                float scale = Mathf.Lerp(0.4f, 1.8f, k) *
                    (1f + 0.12f * Mathf.Sin(t * Mathf.Lerp(6f, 20f, k)));
                orb.localScale = Vector3.one * scale;
                yield return null;
            }
        }

        internal static GameObject Waves(BossPhaseController owner, Vector3 center,
            float startAngle, int sectors, int phase, Dictionary<string, object> p)
        {
            // The minimum of 1 on speed keeps travel finite. Defaults give 34 / 14 ≈ 2.43 s until
            // the waves reach endRadius.
            float speed = Mathf.Max(1f, (float)RiftJson.GetNum(p, "waveSpeed", 14.0));
            float endRadius = Mathf.Max(1f, (float)RiftJson.GetNum(p, "waveEndRadius", 34.0));
            float width = (float)RiftJson.GetNum(p, "waveWidth", 4.0);
            float height = (float)RiftJson.GetNum(p, "waveHeight", 2.0);
            float travel = endRadius / speed;

            // Line 3 (audio-pass.md §2.2): warning cue as the waves go out.
            Audio.ProceduralAudio.PlayLayeredWarningSfx(center);

            GameObject root = new GameObject("Rift_RotaryWave");
            root.transform.position = center;

            GameObject ringPrefab = PlainsBundle.Get("Plains_NovaRing");
            // If the ring prefab is missing or lacks the mask properties, the waves fall back to
            // line arcs.
            if (ringPrefab != null && SupportsMask(ringPrefab))
            {
                // Ring shader waves: exactly the RotarySweep sector list (12 → 6 + 6), two
                // passes alternating fire/water, each flying its halves outward in sync.
                List<Ring> rings = new List<Ring>();
                for (int pass = 0; pass < 2; pass++)
                {
                    List<Vector2> centers = new List<Vector2>();
                    for (int k = 0; k < sectors; k++)
                        if (((k + phase) & 1) == 1 == (pass == 0))
                            centers.Add(new Vector2(startAngle + (k + 0.5f) * Mathf.PI * 2f / sectors,
                                Mathf.PI / sectors));
                    // Each ring holds up to MaxGaps sectors. With 12 sectors, each pass has 6 and
                    // needs two rings (4 + 2).
                    for (int from = 0; from < centers.Count; from += MaxGaps)
                        rings.Add(MakeRing(ringPrefab, root.transform, pass, centers, from,
                            endRadius, width, height));
                }
                owner.StartCoroutine(RingRoutine(root, rings, speed, travel));
            }
            else
            {
                owner.StartCoroutine(ArcRoutine(root, center, startAngle, sectors, phase,
                    speed, width, travel));
            }

            Object.Destroy(root, travel + 3f);
            return root;
        }

        private static bool SupportsMask(GameObject prefab)
        {
            // The wave is the "Wave" child; it must carry the mask/tint params — a foreign
            // bundle falls back to the arcs rather than rendering a plain shield bubble.
            Transform wave = prefab.transform.Find("Wave");
            if (wave == null) return false;
            foreach (MeshRenderer r in wave.GetComponentsInChildren<MeshRenderer>(true))
            {
                Material m = r.sharedMaterial;
                if (m == null || !m.HasProperty("_Invert") || !m.HasProperty("_Tint")) return false;
            }
            return true;
        }

        private sealed class Ring
        {
            internal MeshRenderer[] Renderers;
            internal MaterialPropertyBlock Block;
        }

        private static Ring MakeRing(GameObject prefab, Transform parent, int tint,
            List<Vector2> centers, int from, float endRadius, float width, float height)
        {
            GameObject wave = Object.Instantiate(prefab, parent);
            wave.transform.localPosition = Vector3.up * 0.1f;    // ride just above the ground
            wave.transform.localScale = new Vector3(endRadius, 1f, endRadius);

            // The prefab's own spark ring stays off — the wave alone carries the read.
            Transform sparks = wave.transform.Find("Sparks");
            if (sparks != null) sparks.gameObject.SetActive(false);

            MaterialPropertyBlock block = new MaterialPropertyBlock();
            block.SetFloat("_Tint", tint);
            block.SetFloat("_Invert", 1f);
            block.SetFloat("_MaxRadius", endRadius);
            block.SetFloat("_Width", width);
            block.SetFloat("_Height", height);
            for (int k = 0; k < MaxGaps; k++)
            {
                int i = from + k;
                // Slots past the end of the list are zeroed. The second ring of a 6-sector pass
                // carries 2 sectors and 2 zero slots.
                block.SetVector(GapIds[k], i < centers.Count
                    ? new Vector4(centers[i].x, centers[i].y, 1f, 0f) : Vector4.zero);
            }

            return new Ring
            {
                Renderers = wave.transform.Find("Wave").GetComponentsInChildren<MeshRenderer>(true),
                Block = block
            };
        }

        private static IEnumerator RingRoutine(GameObject root, List<Ring> rings, float speed, float travel)
        {
            for (float t = 0f; t < travel && root != null; t += Time.deltaTime)
            {
                foreach (Ring ring in rings)
                {
                    // All rings share one radius, so both passes grow in sync and reach endRadius
                    // when t reaches travel.
                    ring.Block.SetFloat("_Radius", speed * t);
                    foreach (MeshRenderer r in ring.Renderers)
                        if (r != null) r.SetPropertyBlock(ring.Block);
                }
                yield return null;      // frame-rate-independent (plains-lockdown.md §8.3)
            }
            if (root != null) Object.Destroy(root);
        }

        private static IEnumerator ArcRoutine(GameObject root, Vector3 center, float startAngle,
            int sectors, int phase, float speed, float width, float travel)
        {
            // One line per sector, each with 12 points along its arc.
            LineRenderer[] arcs = new LineRenderer[sectors];
            for (int k = 0; k < sectors; k++)
                arcs[k] = PlainsVFX.NewFlatLine(root.transform, width, 12);

            // With 12 sectors this is π/12, so one sector spans 30°.
            float halfPi = Mathf.PI / sectors;      // half of one sector's angle
            float y = center.y + 0.4f;
            for (float t = 0f; t < travel && root != null; t += Time.deltaTime)
            {
                float radius = speed * t;
                // Fully opaque until 90% of travel, then a linear fade to 0. With defaults the
                // fade starts near 2.19 s.
                float alpha = t < travel * 0.9f ? 1f : (travel - t) / (travel * 0.1f);
                for (int k = 0; k < sectors; k++)
                {
                    // The same parity rule as the ring passes: odd sectors are fire, even are
                    // water, shifted by phase.
                    bool fire = ((k + phase) & 1) == 1;
                    Color c = fire ? FlameColor : WaterColor;
                    c.a *= alpha;
                    arcs[k].startColor = arcs[k].endColor = c;
                    for (int i = 0; i < 12; i++)
                    {
                        // i / 11 runs from 0 to 1, so the 12 points cover exactly sector k's span.
                        float a = startAngle + (k + i / 11f) * halfPi * 2f;
                        arcs[k].SetPosition(i, new Vector3(
                            center.x + Mathf.Cos(a) * radius, y, center.z + Mathf.Sin(a) * radius));
                    }
                }
                yield return null;      // frame-rate-independent (plains-lockdown.md §8.3)
            }
            if (root != null) Object.Destroy(root);
        }
    }
}
