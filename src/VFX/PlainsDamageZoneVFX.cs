/*
 * Show lifts a root object just above the surface point and fills it from the bundled prefab or
 * with a procedural disc and two rings, all scaled by the meteor_fall healRadius. It then starts
 * VisualRoutine on the owner, which fades and pulses the colours, stops particle emission at the
 * start of the fade-out, and destroys the root. Show also schedules a destroy shortly after the
 * duration, which removes the root even if the coroutine stops running.
 */
using System.Collections;
using UnityEngine;
using Rift.Config;
using Rift.Boss;

namespace Rift.VFX
{
    // Damage zone telegram standing on the ground where the meteor will land: the Plains_DamageZone
    // prefab when it is bundled, otherwise a disc with a rim and an inner ring. No light
    internal static class PlainsDamageZoneVFX
    {
        static readonly Color Red = new Color(1f, 0.15f, 0.08f, 1f);
        static readonly Color Ember = new Color(1f, 0.5f, 0.15f, 1f);
        const float FadeIn = 0.3f, FadeOut = 0.6f;
        const float SurfaceOffset = 0.12f; // planted above the terrain to avoid z-fighting

        internal static GameObject Show(BossPhaseController owner, Vector3 pos, float seconds)
        {
            // Nothing is created for a null owner or a non-positive duration, and callers get
            // null.
            if (owner == null || seconds <= 0f) return null;
            // The radius defaults to 4 and is floored at 0.5, so a configured 0.2 becomes 0.5; it
            // scales X and Z of whichever visual is built.
            float healRadius = Mathf.Max(0.5f, (float)RiftJson.GetNum(owner.PhaseParams("meteor_fall"), "healRadius", 4.0));
            pos = PlainsRotaryVFX.SurfacePoint(pos);
            var root = new GameObject("Rift_DamageZone") { transform = { position = pos + Vector3.up * SurfaceOffset } };

            MeshRenderer[] discs = null;
            var bundled = PlainsBundle.Get("Plains_DamageZone");
            if (bundled != null)
            {
                var instance = Object.Instantiate(bundled, root.transform);
                instance.transform.localPosition = Vector3.zero;
                var disc = instance.transform.Find("Disc");
                // A prefab with no Disc child is discarded, which leaves discs null so the
                // procedural fallback is built instead.
                if (disc == null) Object.Destroy(instance);
                else
                {
                    instance.transform.localScale = new Vector3(healRadius, 1f, healRadius);
                    // Disc and optional Pulse renderers, inactive ones included, share one
                    // property block so they fade together.
                    var renderers = new System.Collections.Generic.List<MeshRenderer>(disc.GetComponentsInChildren<MeshRenderer>(true));
                    var pulse = instance.transform.Find("Pulse");
                    if (pulse != null) renderers.AddRange(pulse.GetComponentsInChildren<MeshRenderer>(true));
                    discs = renderers.ToArray();
                    foreach (var ps in instance.GetComponentsInChildren<ParticleSystem>(true)) ps.Play(true);
                }
            }
            // Selects the routine's colouring: a white tint carrying only alpha for the prefab, a
            // pulsing red fill for the fallback.
            bool bundle = discs != null;

            LineRenderer[] rings = null;
            if (!bundle)
            {
                var fill = new GameObject("fill");
                fill.transform.SetParent(root.transform, false);
                fill.transform.localScale = new Vector3(healRadius, 1f, healRadius);
                fill.AddComponent<MeshFilter>().sharedMesh = PlainsVFX.DiscMesh();
                var r = fill.AddComponent<MeshRenderer>();
                r.sharedMaterial = PlainsVFX.LineMat();
                discs = new[] { r };

                var rim = PlainsVFX.NewRing(root.transform, "rim", FadeIn, Red);
                rim.transform.localScale = new Vector3(healRadius, 1f, healRadius);
                var inner = PlainsVFX.NewRing(root.transform, "inner", 0.15f, Ember);
                // The inner ring spans 0.6 of the radius, so a radius of 4 gives 2.4.
                inner.transform.localScale = new Vector3(healRadius * FadeOut, 1f, healRadius * FadeOut);
                rings = new[] { rim, inner };
            }

            owner.StartCoroutine(VisualRoutine(root, discs, rings, seconds, bundle));
            Object.Destroy(root, seconds + 1.5f);
            return root;
        }

        static IEnumerator VisualRoutine(GameObject root, MeshRenderer[] discs, LineRenderer[] rings,
            float seconds, bool bundle)
        {
            var block = new MaterialPropertyBlock();
            bool stopped = false;
            // The loop also ends early if the root is destroyed elsewhere.
            for (float t = 0f; t < seconds && root != null; t += Time.deltaTime)
            {
                // Alpha is the lower of two ramps: with seconds = 2, t = 0.15 gives 0.5, t = 1.7
                // gives 0.3/0.6 = 0.5, and mid-way gives 1. Below 0.9 seconds the ramps overlap
                // and alpha never reaches 1.
                float a = Mathf.Min(Mathf.Clamp01(t / FadeIn), Mathf.Clamp01((seconds - t) / FadeOut));
                // Oscillates between 0 and 1 about every 1.57 seconds.
                float pulse = 0.5f + 0.5f * Mathf.Sin(t * 4f);

                block.SetColor("_Color", bundle
                    ? new Color(1f, 1f, 1f, a)
                    : new Color(Red.r, Red.g, Red.b, (0.3f + 0.15f * pulse) * a));
                foreach (var r in discs) if (r != null) r.SetPropertyBlock(block);
                if (rings != null)
                {
                    // Index 0 is the rim and 1 the inner ring, matching the order built in Show.
                    rings[0].startColor = rings[0].endColor = new Color(Red.r, Red.g, Red.b, 0.95f * a);
                    rings[1].startColor = rings[1].endColor = new Color(Ember.r, Ember.g, Ember.b, (0.5f + 0.3f * pulse) * a);
                }

                // Emission stops only once, so particles already alive can die out during the fade
                // instead of vanishing.
                if (!stopped && seconds - t < FadeOut)
                {
                    stopped = true;
                    foreach (var ps in root.GetComponentsInChildren<ParticleSystem>(true))
                        ps.Stop(true, ParticleSystemStopBehavior.StopEmitting);
                }
                yield return null;
            }
            if (root != null) Object.Destroy(root);
        }
    }
}
