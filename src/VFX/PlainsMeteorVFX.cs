using System.Collections;
using System.Collections.Generic;
using Rift.Boss;
using UnityEngine;

namespace Rift.VFX
{
    // Impact-sphere meteor (plains-lockdown.md §8.3): the Plains_MeteorSpike bundle — a dark
    // molten-rock spike (teardrop point at the root) with embers/smoke. The prefab points +Y, so
    // the strike tilts it along the approach so the tip leads.
    //
    // The impact ring fires on the real landing instant (skyHeight only shapes the curve), and
    // the spike's particles stop shortly before its stay ends.
    //
    // BUDGET (frame-lag fix): only one nearby incoming spike and one nearby landed spike hold a
    // particle slot; the rest spawn silent.
    internal static class PlainsMeteorVFX
    {
        /// <summary>
        /// Sideways offset of the sky start from the landing point. With the default skyHeight of
        /// 22, the approach leans about 10° off vertical.
        /// </summary>
        private const float Tilt = 4f;
        /// <summary>
        /// The spike stops this far past the surface point along its flight path, so it ends partly
        /// buried.
        /// </summary>
        private const float Sink = 0.3f;
        private const float FallbackLength = 3.5f;
        private const float ParticleRange = 40f;

        // Live spike effects holding a particle slot: Fall while falling, Stuck once landed.
        private static readonly List<GameObject> FallSlots = new List<GameObject>();
        private static readonly List<GameObject> StuckSlots = new List<GameObject>();

        /// <summary>
        /// Capacity is one per list. Destroyed spikes are pruned first (Unity null), so a spike
        /// destroyed before it releases its slot cannot hold the slot forever.
        /// </summary>
        private static bool TakeSlot(List<GameObject> slots, GameObject root)
        {
            slots.RemoveAll(g => g == null);
            if (slots.Count >= 1) return false;
            slots.Add(root);
            return true;
        }

        // Mute: emission off and every system stopped and cleared.
        private static void SilenceParticles(GameObject go)
        {
            foreach (ParticleSystem particles in go.GetComponentsInChildren<ParticleSystem>(true))
            {
                ParticleSystem.EmissionModule emission = particles.emission;
                // Emission is turned off as well as stopped because Fall later calls Play on every
                // system. A muted spike then plays but emits nothing.
                emission.enabled = false;
                particles.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            }
        }

        // Landed spike with a slot: the embers-smoke comes back on and every system outside
        // the trail emits again.
        private static void RestoreStuckParticles(Transform inst, GameObject trailObj)
        {
            if (inst == null) return;
            // A spike that won a fall slot had Embers/Smoke deactivated, and a spike without one
            // was silenced. Either way this brings it back.
            SetChildActive(inst, "Embers/Smoke", true);
            foreach (ParticleSystem particles in inst.GetComponentsInChildren<ParticleSystem>(true))
            {
                // The trail object is deactivated on landing, so its systems stay off.
                if (trailObj != null && particles.transform.IsChildOf(trailObj.transform)) continue;
                ParticleSystem.EmissionModule emission = particles.emission;
                emission.enabled = true;
                particles.Play(true);
            }
        }

        private static void SetChildActive(Transform parent, string path, bool active)
        {
            Transform child = parent.Find(path);
            if (child != null) child.gameObject.SetActive(active);
        }

        internal static GameObject Fall(BossPhaseController owner, int id, Vector3 pos)
        {
            Dictionary<string, object> p = owner.PhaseParams("meteor_fall");
            float height = (float)Config.RiftJson.GetNum(p, "skyHeight", 22.0);
            float radius = (float)Config.RiftJson.GetNum(p, "markRadius", 3.5);
            float stay = Mathf.Max(0.5f, (float)Config.RiftJson.GetNum(p, "healZoneSeconds", 8.0));
            // Short form: 0.5 s fall and no particle budget.
            return Fall(owner, id, pos, 0.5f, stay, height, radius, false);
        }

        // Meteor splash: prefab + fields straight from the spec, budgeted on request.
        internal static GameObject Fall(BossPhaseController owner, int id, Vector3 pos,
            float fallSeconds, float stay, float skyHeight, float radius, bool budget)
        {
            // The clamp keeps t / fallSeconds in Routine from dividing by zero.
            fallSeconds = Mathf.Max(0.1f, fallSeconds);
            stay = Mathf.Max(0.5f, stay);
            // Snapping to the surface means the landing, ring and shake all use the ground height,
            // not the requested y.
            pos = PlainsRotaryVFX.SurfacePoint(pos);       // the worldgen bow never hides a spike
            // One of 8 approach directions, 45° apart, so meteors with consecutive ids come in
            // from different sides. Example: id 11 gives 3 · 45° = 135°.
            float angle = (id % 8) * 45f * Mathf.Deg2Rad;
            Vector3 start = pos + new Vector3(
                Mathf.Cos(angle) * Tilt,
                skyHeight, Mathf.Sin(angle) * Tilt);
            Vector3 dir = (pos - start).normalized;        // the spike follows this exactly

            GameObject root = new GameObject("Rift_Meteor");
            root.transform.position = start;
            // Local +Y points back up the path toward the sky, so geometry along +Y trails behind
            // the root and the root end leads the strike.
            root.transform.rotation = Quaternion.FromToRotation(Vector3.up, -dir);

            GameObject trailObj = null;
            TrailRenderer trail = null;
            Renderer[] glow = null;
            GameObject spikePrefab = PlainsBundle.Get("Plains_MeteorSpike");
            if (spikePrefab != null)
            {
                GameObject inst = Object.Instantiate(spikePrefab, root.transform);
                inst.transform.localPosition = Vector3.zero;
                inst.transform.localRotation = Quaternion.identity;
                Transform trailTf = inst.transform.Find("Trail");
                if (trailTf != null) trailObj = trailTf.gameObject;
                if (budget)
                {
                    // A nearby spike with a slot sheds only its heaviest children; any other
                    // spike is muted and stopped outright.
                    if (PlainsVFX.NearLocal(pos, ParticleRange) && TakeSlot(FallSlots, root))
                    {
                        SetChildActive(inst.transform, "Trail/Smoke", false);
                        SetChildActive(inst.transform, "Trail/Sparks", false);
                        SetChildActive(inst.transform, "Embers/Smoke", false);
                    }
                    else SilenceParticles(inst);
                }
                // This also runs on silenced spikes. Their disabled emission keeps them silent.
                foreach (ParticleSystem particles in inst.GetComponentsInChildren<ParticleSystem>(true))
                    particles.Play(true);
            }
            else
            {
                GameObject rock = new GameObject("rock");
                rock.transform.SetParent(root.transform, false);
                // Centered half a length up, so the rock's lower end sits on the root pivot, which
                // is the end that strikes.
                rock.transform.localPosition = new Vector3(0f, FallbackLength / 2f, 0f);
                rock.transform.localScale = new Vector3(0.9f, FallbackLength, 0.9f);
                rock.AddComponent<MeshFilter>().sharedMesh = PlainsVFX.PrimMesh(PrimitiveType.Sphere);
                MeshRenderer renderer = rock.AddComponent<MeshRenderer>();
                renderer.sharedMaterial = PlainsVFX.FlameMat();
                glow = new Renderer[] { renderer };

                trail = root.AddComponent<TrailRenderer>();
                trail.time = 0.4f;
                trail.startWidth = 1.2f;
                trail.endWidth = 0f;
                trail.sharedMaterial = PlainsVFX.LineMat();
                trail.startColor = new Color(1f, 0.6f, 0.15f, 0.9f);
                trail.endColor = new Color(0.9f, 0.15f, 0.05f, 0f);
            }

            // Only a budgeted spike built from the prefab can have touched the slots. The fallback
            // rock has no particle systems.
            owner.StartCoroutine(Routine(owner, root, trailObj, trail, glow, start,
                pos + dir * Sink, pos, radius, stay, fallSeconds,
                budget && spikePrefab != null));
            // Backstop 3 s after the expected end. The coroutine stops if its owner is disabled or
            // destroyed, and the root must still go.
            Object.Destroy(root, fallSeconds + stay + 3f);
            return root;
        }

        // Fall, landing, impact ring and shake, then the glow pulse for the rest of the stay.
        private static IEnumerator Routine(BossPhaseController owner, GameObject root,
            GameObject trailObj, TrailRenderer trail, Renderer[] glow,
            Vector3 from, Vector3 landing, Vector3 impact,
            float radius, float stay, float fallSeconds, bool budget)
        {
            for (float t = 0f; t < fallSeconds && root != null; t += Time.deltaTime)
            {
                root.transform.position = Vector3.Lerp(from, landing, t / fallSeconds);
                yield return null;                  // frame-rate-independent (plains-lockdown.md §8.3)
            }
            if (root == null) yield break;
            // The loop can exit just short of t = fallSeconds, so the final position is snapped
            // here.
            root.transform.position = landing;
            if (trailObj != null) trailObj.SetActive(false);    // ash trail gone on landing
            if (trail != null) trail.emitting = false;

            // Landing: the fall slot is freed; a nearby spike that wins a stuck slot gets its
            // embers-smoke back, any other goes silent.
            if (budget)
            {
                // Remove is a no-op when this spike never held a fall slot.
                FallSlots.Remove(root);
                if (PlainsVFX.NearLocal(impact, ParticleRange) && TakeSlot(StuckSlots, root))
                    RestoreStuckParticles(trailObj != null ? trailObj.transform.parent : null, trailObj);
                else SilenceParticles(root);
            }

            GameObject ring = ProceduralVFX.CreateExpandingRing(owner, impact, 0.5f, radius,
                PlainsVFX.Orange, 0.4f, 0.15f, 0f);
            // Parented with world position kept, so the ring dies with the spike.
            if (ring != null) ring.transform.SetParent(root.transform, true);
            Audio.StormAudio.PlayStrike(impact, 1f);    // crack + rumble
            GameCamera.instance?.AddShake(impact, 30f, 0.8f, false);

            MaterialPropertyBlock block = new MaterialPropertyBlock();
            float start = Time.time;
            bool stopped = false;
            while (root != null && Time.time - start < stay)
            {
                float t = Time.time - start;
                if (glow != null)
                {
                    // The sine is mapped to 0..1, giving a flame-to-deep-red pulse that repeats
                    // about every 2.1 s (2π / 3).
                    Color c = Color.Lerp(PlainsVFX.Flame, PlainsVFX.DeepRed, 0.5f + 0.5f * Mathf.Sin(t * 3f));
                    block.SetColor("_Color", c);
                    foreach (Renderer r in glow) if (r != null) r.SetPropertyBlock(block);
                }
                // Emission stops 0.5 s before the end. Live particles are not cleared and have
                // that half second to finish before the root is destroyed.
                if (!stopped && stay - t < 0.5f)
                {
                    stopped = true;
                    foreach (ParticleSystem p in root.GetComponentsInChildren<ParticleSystem>(true))
                        p.Stop(true, ParticleSystemStopBehavior.StopEmitting);
                }
                yield return null;
            }
            if (root != null) Object.Destroy(root);
        }
    }
}
