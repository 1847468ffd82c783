using System;
using System.Collections;
using System.Collections.Generic;
using Rift.Arena;
using Rift.Boss;
using Rift.Boss.Skills;
using Rift.Config;
using UnityEngine;

namespace Rift.VFX
{
    /// <summary>
    /// Earth's Wrath eruption: lava pillars burst out of the arena floor near the local player,
    /// keeping clear of the safe circles (<see cref="PlainsSafeCircleVFX"/>). Each pillar gets a
    /// random height from the configured span and a random width between
    /// <see cref="WidthMin"/> and <see cref="WidthMax"/>. The pillars rise, hold until the
    /// eruption time is over, then sink back into the floor.
    /// </summary>
    internal static class PlainsEruptionVFX
    {
        const float RiseSeconds = 0.6f;
        const float SinkSeconds = 1.2f;
        const float CircleMargin = 0.5f; // extra clearance added to the safe-circle overlap test
        const float WidthMin = 1.8f;     // pillar width span
        const float WidthMax = 3.6f;
        const float EdgeMargin = 1.5f;   // keeps pillars off the floor rim
        const int CandidateFactor = 3;   // surplus candidates before the nearest ones are kept
        static bool _measured;
        // Horizontal diameter / height of the Spire mesh at localScale 1 — set once from the
        // loaded prefab, so one reference sizes every pillar regardless of the prefab's units.
        static float _baseWidth = 2f;
        static float _baseHeight = 10f;

        /// <summary>Starts the eruption: a ground-burst sound and camera shake at the player,
        /// then up to eruptPillarCount lava pillars near the player, each with a random height
        /// (eruptPillarHeightMin..eruptPillarHeightMax) and width. The pillars rise, hold for
        /// <c>eruptSeconds</c>, then sink. <c>null</c> when there is nothing to erupt under.</summary>
        internal static GameObject Erupt(BossPhaseController owner, int seed, Vector3 center,
                                         float eruptSeconds)
        {
            Player player = Player.m_localPlayer;
            if (owner == null || player == null) return null;

            Dictionary<string, object> p = owner.PhaseParams("volcano_field");
            int count = RiftJson.GetInt(p, "eruptPillarCount", 90);
            float nearR = (float)RiftJson.GetNum(p, "eruptNearPlayerRadius", 50);
            // Height floor of 0.5 keeps the spire scale positive; hMax is lifted to hMin so an
            // inverted config gives fixed heights instead of a reversed span.
            float hMin = Mathf.Max(0.5f, (float)RiftJson.GetNum(p, "eruptPillarHeightMin", 6));
            float hMax = Mathf.Max(hMin, (float)RiftJson.GetNum(p, "eruptPillarHeightMax", 14));
            // Keeps at least the full rise; with a shorter time the sink would start before the
            // pillars finished rising.
            eruptSeconds = Mathf.Max(RiseSeconds, eruptSeconds);

            ArenaLifecycleComponent arena = MountainSkillCommon.FindArena(center);
            float floorR = arena != null ? arena.FloorRadius : 40f;

            Vector3 localPos = player.transform.position;
            // Horizontal distance only: skip when the player is outside the arena floor.
            if (SwampSkillCommon.Horizontal(localPos, center) > floorR + 2f)
                return null;

            // Ground-burst sound with a screen shake at the player.
            Audio.ProceduralAudio.PlayGroundBurstSfx(localPos, 1f);
            GameCamera.instance?.AddShake(localPos, 30f, 0.9f, false);

            // Sound and shake still play when the count is zero or negative; only the pillars are
            // skipped.
            if (count <= 0) return null;
            List<Vector3> spots = PickSpots(new System.Random(seed), center, floorR - EdgeMargin,
                                            localPos, nearR, count);
            if (spots.Count == 0) return null;
            float topSeconds = eruptSeconds + SinkSeconds;

            GameObject root = new GameObject("Rift_Eruption");
            root.transform.position = center;
            Transform[] pillars = new Transform[spots.Count];
            float[] heights = new float[spots.Count];
            // A second generator from a mixed seed keeps heights and widths independent of the
            // spot draws while staying repeatable for the same seed.
            System.Random rng = new System.Random(seed ^ 0x5BD1E995);
            GameObject shaderPillar = PlainsBundle.Get("Plains_LavaPillar");
            for (int i = 0; i < spots.Count; i++)
            {
                // Random height from the configured span, random width from the width span.
                float h = Mathf.Lerp(hMin, hMax, (float)rng.NextDouble());
                float w = Mathf.Lerp(WidthMin, WidthMax, (float)rng.NextDouble());
                heights[i] = h;
                pillars[i] = BuildPillar(root.transform, shaderPillar, spots[i], w, h);
            }

            owner.StartCoroutine(Routine(root, pillars, heights, spots, eruptSeconds));
            // Fallback cleanup in case the coroutine stops early, for example when the owner is
            // disabled; the 4 s slack keeps it from cutting off the sink.
            UnityEngine.Object.Destroy(root, topSeconds + 4f);
            return root;
        }

        /// <summary>Eruption sites: random points on the floor disc within [nearRadius] of the
        /// player that don't overlap a safe circle, up to [count] kept nearest the player.</summary>
        static List<Vector3> PickSpots(System.Random rng, Vector3 center, float limit,
                                       Vector3 localPos, float nearRadius, int count)
        {
            List<Vector3> spots = new List<Vector3>();
            int desired = count * CandidateFactor;
            int attempts = desired * 4;
            float minWidth = WidthMin;
            for (int a = 0; a < attempts && spots.Count < desired; a++)
            {
                double angle = rng.NextDouble() * Math.PI * 2.0;
                // Square root of a uniform value spreads points evenly by area; a plain uniform
                // distance would crowd them near the centre.
                float dist = limit * Mathf.Sqrt((float)rng.NextDouble());
                Vector3 p = new Vector3(center.x + (float)Math.Cos(angle) * dist, center.y,
                                        center.z + (float)Math.Sin(angle) * dist);
                if (SwampSkillCommon.Horizontal(p, localPos) > nearRadius) continue;
                // Uses the smallest pillar width, so a spot that passes can still take a wider
                // pillar whose edge reaches into a safe circle.
                if (PlainsSafeCircleVFX.OverlapsCircle(p, CircleMargin + minWidth)) continue;
                spots.Add(p);
            }
            spots.Sort((a, b) => SwampSkillCommon.Horizontal(a, localPos)
                                 .CompareTo(SwampSkillCommon.Horizontal(b, localPos)));
            // After the nearest-first sort this keeps the count closest spots; with fewer found,
            // all of them stay.
            if (spots.Count > count) spots.RemoveRange(count, spots.Count - count);
            return spots;
        }

        /// <summary>Lava column seated [height] below [pos], so it starts hidden under the floor.
        /// Uses the Plains_LavaPillar prefab with its Spire scaled to [width] × [height] and its
        /// particle systems playing; when the prefab is missing or has no Spire, a hand-built
        /// cylinder with the flame material takes over.</summary>
        static Transform BuildPillar(Transform parent, GameObject prefab, Vector3 pos,
                                     float width, float height)
        {
            // Seated a full height below the floor so the top starts level with the ground and the
            // rise reveals the whole column.
            Vector3 seat   = pos + Vector3.down * height; // floor-seated root; grows upward
            GameObject root = null;
            if (prefab != null)
            {
                root = UnityEngine.Object.Instantiate(prefab, seat, Quaternion.identity, parent);
                Transform spire = root.transform.Find("Spire"); // the engulfing outer flame
                if (spire == null)  // stale / incomplete bundle — hand-built column beats invisible
                {
                    UnityEngine.Object.Destroy(root);
                    root = null;
                }
                else
                {
                    MeasureSpire(spire);
                    // Scale the spire to the requested width and height.
                    spire.localScale = new Vector3(width / _baseWidth, height / _baseHeight,
                                                   width / _baseWidth);
                    foreach (ParticleSystem ps in root.GetComponentsInChildren<ParticleSystem>(true))
                        ps.Play(true);
                }
            }
            if (root == null)
            {
                root = new GameObject("Rift_EruptionPillar");
                root.transform.SetParent(parent, false);
                root.transform.position = seat;

                GameObject body = new GameObject("Spire");
                body.transform.SetParent(root.transform, false);
                // Spire spans 0..height above the seat (half-height scale on a 1m-base mesh).
                body.transform.localPosition = Vector3.up * (height * 0.5f);
                body.transform.localScale    = new Vector3(width, height * 0.5f, width);
                body.AddComponent<MeshFilter>().sharedMesh = PlainsVFX.PrimMesh(PrimitiveType.Cylinder);
                body.AddComponent<MeshRenderer>().sharedMaterial = PlainsVFX.FlameMat();
            }
            return root.transform;
        }

        /// <summary>Measures the loaded prefab's Spire mesh bounds once (localScale = 1 ⇒
        /// renderer.bounds = the authored mesh) and seeds <see cref="_baseWidth"/>/<see cref="_baseHeight"/>.
        /// Only the first call measures; if that measurement is degenerate the defaults stay.</summary>
        static void MeasureSpire(Transform spire)
        {
            if (_measured) return;
            // Set before measuring so a degenerate first result is never retried; every later
            // pillar uses the defaults.
            _measured = true;
            Vector3 saved = spire.localScale;
            // Reset to 1 so the renderer bounds show the authored mesh size rather than a scale
            // set earlier.
            spire.localScale = Vector3.one;
            Bounds bounds = default;
            bool seen = false;
            foreach (MeshRenderer mr in spire.GetComponentsInChildren<MeshRenderer>(true))
            {
                if (!seen) { bounds = mr.bounds; seen = true; }
                else bounds.Encapsulate(mr.bounds);
            }
            // Bounds are world-space, so a rotated or scaled parent would skew the measurement.
            spire.localScale = saved;
            float width = Mathf.Max(bounds.size.x, bounds.size.z);
            if (seen && width > 0.05f && bounds.size.y > 0.05f)
            {
                _baseWidth = width;
                _baseHeight = bounds.size.y;
            }
        }

        /// <summary>Raises every column over RiseSeconds, holds until eruptSeconds, sinks them
        /// over SinkSeconds, then destroys the root.</summary>
        static IEnumerator Routine(GameObject root, Transform[] pillars, float[] heights,
                                   List<Vector3> spots, float eruptSeconds)
        {
            float end = eruptSeconds + SinkSeconds;
            float t = 0f;
            while (t < end && root != null)
            {
                float depth;
                // Depth 1 is fully buried and 0 fully raised; smoothstep eases both ends of the
                // rise.
                if (t < RiseSeconds)                                 // already seated at floor − height
                    depth = 1f - Mathf.SmoothStep(0f, 1f, t / RiseSeconds);
                else if (t > eruptSeconds)                           // receding into the floor
                    depth = Mathf.SmoothStep(0f, 1f, (t - eruptSeconds) / SinkSeconds);
                else
                    depth = 0f;
                for (int i = 0; i < pillars.Length; i++)
                {
                    if (pillars[i] == null) continue;
                    // Offsets by the stored height, so each pillar returns to its own seat when
                    // sinking ends.
                    pillars[i].position = spots[i] + Vector3.down * (heights[i] * depth);
                }
                yield return null;
                // Advanced after the yield, so the first frame draws at t = 0 with the pillars
                // still buried.
                t += Time.deltaTime;
            }
            if (root != null) UnityEngine.Object.Destroy(root);
        }
    }
}
