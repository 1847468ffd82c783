using System.Collections;
using System.Collections.Generic;
using Rift.Boss;
using Rift.Boss.Skills;
using Rift.Config;
using UnityEngine;

namespace Rift.VFX
{
    /// <summary>Meteor Fall: a burning spike streaks from the sky onto the marked spot; the
    /// impact rings the mark, plays the strike sting and shakes the camera.</summary>
    internal static class PlainsMeteorVFX
    {
        private const float Tilt = 4f;
        private const float Sink = 0.3f;   // embeds past the landing point so no daylight shows through the mound
        private const float FallbackLength = 3.5f; // the procedural body's length

        internal static GameObject Fall(BossPhaseController owner, int id, Vector3 pos)
        {
            Dictionary<string, object> pcfg = owner.PhaseParams("meteor_fall");
            float skyHeight = (float)RiftJson.GetNum(pcfg, "skyHeight", 22);
            float radius = (float)RiftJson.GetNum(pcfg, "markRadius", 3.5);
            float stayS = Mathf.Max(0.5f, (float)RiftJson.GetNum(pcfg, "healZoneSeconds", 8));

            pos = PlainsRotaryVFX.SurfacePoint(pos); // the bundle sits on the ground
            // The approach angle steps by 45° with id, so meteors whose ids differ by less than 8
            // come in from different sides.
            float angle = (id % 8) * 45f * Mathf.Deg2Rad;
            Vector3 from = pos + new Vector3(Mathf.Cos(angle) * Tilt, skyHeight, Mathf.Sin(angle) * Tilt);
            // Because Tilt is small next to skyHeight, the fall is almost vertical: at the
            // defaults it leans about atan(4/22) ≈ 10°.
            Vector3 fallDir = (pos - from).normalized;

            // Body points down the fall so the art runs head-first.
            GameObject root = new GameObject("Rift_Meteor");
            root.transform.position = from;
            root.transform.rotation = Quaternion.FromToRotation(Vector3.up, -fallDir);
            GameObject trailObj = null;
            TrailRenderer trail = null;
            Renderer[] glow = null;

            GameObject asset = PlainsBundle.Get("Plains_MeteorSpike");
            if (asset != null)
            {
                GameObject spike = Object.Instantiate(asset, root.transform);
                spike.transform.localPosition = Vector3.zero;
                spike.transform.localRotation = Quaternion.identity;
                var trailTr = spike.transform.Find("Trail");
                if (trailTr != null) trailObj = trailTr.gameObject;
                foreach (ParticleSystem ps in spike.GetComponentsInChildren<ParticleSystem>(true)) ps.Play(true);
            }
            else
            {
                // Placeholder: a stretched flaming sphere with a trail, laid along the fall.
                GameObject body = new GameObject("rock");
                body.transform.SetParent(root.transform, false);
                // The sphere is shifted half its length along local up, which points back up the
                // fall, so its tip sits at the root and it trails behind.
                body.transform.localPosition = new Vector3(0f, FallbackLength * 0.5f, 0f);
                body.transform.localScale = new Vector3(0.9f, FallbackLength, 0.9f);
                body.AddComponent<MeshFilter>().sharedMesh = PlainsVFX.PrimMesh(PrimitiveType.Sphere);
                MeshRenderer mr = body.AddComponent<MeshRenderer>();
                mr.sharedMaterial = PlainsVFX.FlameMat();
                glow = new Renderer[] { mr };
                trail = root.AddComponent<TrailRenderer>();
                trail.time = 0.4f;
                trail.startWidth = 1.2f;
                trail.endWidth = 0f;
                trail.sharedMaterial = PlainsVFX.LineMat();
                trail.startColor = new Color(1f, 0.6f, 0.15f, 0.9f);
                trail.endColor = new Color(0.9f, 0.15f, 0.05f, 0f);
            }

            // The rock travels to a landing point Sink past the surface, but the ring, sound and
            // shake use the surface point itself.
            owner.StartCoroutine(Routine(owner, root, trailObj, trail, glow, from, pos + fallDir * Sink, pos, radius, stayS));
            // This is a backstop timer: 0.5 s of fall, plus the stay, plus 3 s of slack, in case
            // the coroutine stops before its own cleanup.
            Object.Destroy(root, 0.5f + stayS + 3f);
            return root;
        }

        private static IEnumerator Routine(BossPhaseController owner, GameObject root, GameObject trailObj, TrailRenderer trail, Renderer[] glow, Vector3 from, Vector3 landing, Vector3 impact, float radius, float stay)
        {
            // The fall takes a fixed 0.5 s whatever the height; the root check covers an early
            // destroy.
            for (float t = 0; t < 0.5f && root != null; t += Time.deltaTime)
            {
                root.transform.position = Vector3.Lerp(from, landing, t / 0.5f);
                yield return null;
            }
            if (root == null) yield break;
            // Snaps to the exact landing point, since the last step of the loop stops short of t =
            // 1.
            root.transform.position = landing;
            if (trailObj != null) trailObj.SetActive(false); // the streak ends; the embedded body keeps burning
            if (trail != null) trail.emitting = false;

            GameObject ring = ProceduralVFX.CreateExpandingRing(owner, impact, 0.5f, radius, PlainsVFX.Orange, 0.4f, 0.15f, 0f);
            // The ring keeps its world position as it is reparented, so it lives and dies with the
            // meteor root.
            if (ring != null) ring.transform.SetParent(root.transform, true); // once the meteor is gone the mark goes too
            Rift.Audio.StormAudio.PlayStrike(impact, 1f); // the strike sting
            GameCamera.instance?.AddShake(impact, 30f, 0.8f, false);

            var block = new MaterialPropertyBlock(); // flickers the body's glow while it waits out the zone
            float start = Time.time;
            bool stopped = false;
            while (root != null && Time.time - start < stay)
            {
                float t = Time.time - start;
                if (glow != null)
                {
                    Color c = Color.Lerp(PlainsVFX.Flame, PlainsVFX.DeepRed, 0.5f + 0.5f * Mathf.Sin(t * 3f));
                    block.SetColor("_Color", c);
                    foreach (Renderer rend in glow)
                        if (rend != null) rend.SetPropertyBlock(block);
                }
                // Emitters stop half a second before the end; a stay of 0.5 s stops them on the
                // first frame.
                if (!stopped && stay - t < 0.5f) // stop emitting early so the last puffs clear before the rock goes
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
