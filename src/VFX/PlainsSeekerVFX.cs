using Rift.Boss;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace Rift.VFX
{
    /// <summary>
    /// The Plains seeker meteor: a fireball called down over the player and homed
    /// toward them.
    ///
    ///   - <see cref="Spawn"/> puts the fireball + trail over the player.
    ///   - <see cref="Move"/> sets the position it glides toward each tick,
    ///     so it reads as homing.
    ///   - <see cref="Lock"/> drops the glowing ground marker.
    ///   - <see cref="Explode"/> tears meteor and marker down and plays the impact.
    ///   - <see cref="Vanish"/> shrinks a meteor away without an impact.
    /// </summary>
    internal static class PlainsSeekerVFX
    {
        // Backstop on a meteor's life past its follow time, so a stray meteor
        // never lingers.
        private const float SafetySeconds = 10f;

        /// <summary>
        /// Spawns the fireball under this id. Returns null only when owner is null. Reusing a live
        /// id replaces its map entry, and the earlier object still dies on its own timer.
        /// </summary>
        internal static GameObject Spawn(BossPhaseController owner, int id, Vector3 pos, float followSeconds)
        {
            if (owner == null) return null;
            // Clears entries whose fireball has already been destroyed, for example by the timer
            // below, so the map does not keep dead meteors.
            PruneStale();
            GameObject go;
            GameObject prefab = PlainsBundle.Get("Plains_Meteor");
            if (prefab != null)
            {
                go = Object.Instantiate(prefab, pos, Quaternion.identity);
                go.name = "Plains_SeekerMeteorVfx";
                foreach (var ps in go.GetComponentsInChildren<ParticleSystem>(true)) ps.Play(true);
            }
            else
            {
                // Fallback: a bright ball + fire trail along its flight.
                go = new GameObject("Rift_SeekerMeteor");
                go.transform.position = pos;
                var ball = new GameObject("ball");
                ball.transform.SetParent(go.transform, false);
                ball.transform.localScale = Vector3.one * 1.2f;
                ball.AddComponent<MeshFilter>().sharedMesh = PlainsVFX.PrimMesh(PrimitiveType.Sphere);
                ball.AddComponent<MeshRenderer>().sharedMaterial = PlainsVFX.FlameMat();
                var tr = go.AddComponent<TrailRenderer>();
                tr.time = 0.45f;
                tr.startWidth = 0.9f;
                tr.endWidth = 0f;
                tr.sharedMaterial = PlainsVFX.LineMat();
                tr.startColor = new Color(1f, 0.6f, 0.15f, 0.9f);
                tr.endColor = new Color(0.9f, 0.15f, 0.05f, 0f);
            }

            // Target starts at the spawn point, so the meteor hovers in place until Move is
            // called.
            var meteor = new Meteor { Root = go, Target = pos };
            Active[id] = meteor;

            if (PlainsVFX.NearLocal(pos, 60f))
                Rift.Audio.ProceduralAudio.PlayGroundBurstSfx(pos, 1f);

            // The routine runs on the owner. If the owner is disabled or destroyed, the chase
            // stops and the fireball sits still until its timer fires.
            owner.StartCoroutine(FollowRoutine(go, meteor));
            // A follow of 5s gives 15s of life in total. A negative follow is treated as 0, which
            // gives 10s.
            Object.Destroy(go, Mathf.Max(0f, followSeconds) + SafetySeconds);
            return go;
        }

        // Eases the meteor toward its live target, so it homes onto the player as
        // they move. Also keeps the marker riding on its own ground spot, and bobs
        // the fireball a touch so a slow homing pass still reads as alive.
        private static IEnumerator FollowRoutine(GameObject root, Meteor meteor)
        {
            // The chase runs on this un-bobbed position. The bob is added on top each frame, so it
            // never feeds back into the homing.
            Vector3 basePos = root.transform.position;
            float born = Time.time;
            while (root != null)
            {
                // ~8/s chase: snappy enough to track a strafing player, smooth enough
                // that a static target still settles onto it.
                basePos = Vector3.Lerp(basePos, meteor.Target, 1f - Mathf.Exp(-8f * Time.deltaTime));
                // The bob is ±0.2 with a period of about 2.1s (2π/3).
                root.transform.position = basePos + Vector3.up * (0.2f * Mathf.Sin((Time.time - born) * 3f));
                if (meteor.Warn != null)
                    meteor.Warn.transform.position = new Vector3(basePos.x, meteor.GroundY + 0.08f, basePos.z);
                yield return null;
            }
        }

        /// <summary>
        /// An unknown id, or one whose fireball is gone, is ignored.
        /// </summary>
        internal static void Move(int id, Vector3 pos)
        {
            if (Active.TryGetValue(id, out var meteor) && meteor.Root != null)
                meteor.Target = pos;
        }

        internal static GameObject Lock(BossPhaseController owner, int id, Vector3 ground, float lockSeconds)
        {
            if (owner == null) return null;
            // Lock time is floored at 0.3s.
            lockSeconds = Mathf.Max(0.3f, lockSeconds);
            var p = owner.PhaseParams("seeker_meteor");
            // Falls back to a radius of 3.5 when the phase gives no blastRadius. The marker is
            // scaled by r on x and z only.
            float r = (float)Rift.Config.RiftJson.GetNum(p, "blastRadius", 3.5);
            // Remember the ground height, so the marker keeps riding on it.
            if (Active.TryGetValue(id, out var held)) held.GroundY = ground.y;

            if (PlainsVFX.NearLocal(ground, 40f))
                Rift.Audio.ProceduralAudio.PlayGroundChargeSfx(ground, lockSeconds, 1f);

            GameObject marker;
            GameObject warn = PlainsBundle.Get("Plains_Warn");
            if (warn != null)
            {
                marker = Object.Instantiate(warn, ground + Vector3.up * 0.08f,
                                            Quaternion.identity);
                marker.transform.localScale = new Vector3(r, 1f, r);
                foreach (var ps in marker.GetComponentsInChildren<ParticleSystem>(true)) ps.Play(true);
                // This is a backstop 1.5s past the lock. Explode normally removes the marker
                // sooner.
                Object.Destroy(marker, lockSeconds + 1.5f);
            }
            else
            {
                marker = ProceduralVFX.CreateGroundBurst(owner, ground, r, PlainsVFX.Orange,
                                                         new Color(1f, 0.85f, 0.4f), lockSeconds);
            }
            // The marker only rides along when the id is still live. Otherwise it stands alone at
            // the ground spot.
            if (held != null) held.Warn = marker;
            return marker;
        }

        /// <summary>
        /// Strike landing: the meteor and its marker torn down, the impact played
        /// over the locked spot.
        /// </summary>
        internal static GameObject Explode(BossPhaseController owner, int id, Vector3 ground)
        {
            if (owner == null) return null;
            var def = owner.PhaseParams("seeker_meteor");
            float r = (float)Rift.Config.RiftJson.GetNum(def, "blastRadius", 3.5);

            // An unknown id still plays the full impact, with only the teardown skipped.
            if (Active.TryGetValue(id, out var meteor))
            {
                if (meteor.Root != null) Object.Destroy(meteor.Root);
                if (meteor.Warn != null) Object.Destroy(meteor.Warn);
                Active.Remove(id);
            }

            // Client-local impact: the strike sound and a camera shake.
            Rift.Audio.StormAudio.PlayStrike(ground, 1f);
            // When there is no game camera, the shake is skipped.
            GameCamera.instance?.AddShake(ground, 30f, 0.6f, false);

            GameObject boom;
            GameObject impact = PlainsBundle.Get("Plains_Impact");
            if (impact != null)
            {
                boom = Object.Instantiate(impact, ground, Quaternion.identity);
                foreach (var ps in boom.GetComponentsInChildren<ParticleSystem>(true)) ps.Play(true);
                // The bundle impact is given 3s to play out.
                Object.Destroy(boom, 3f);
                return boom;
            }
            // Fallback: an expanding ring still reads as the slam.
            boom = ProceduralVFX.CreateExpandingRing(owner, ground, 0.5f, r, PlainsVFX.Orange, 0.4f, 0.15f, 0f);
            return boom;
        }

        internal static void Vanish(BossPhaseController owner, int id)
        {
            if (owner == null || !Active.TryGetValue(id, out var meteor)) return;
            // The entry is removed before the shrink starts, so Move and Explode no longer reach
            // this meteor while it shrinks.
            Active.Remove(id);
            if (meteor.Warn != null) Object.Destroy(meteor.Warn);
            if (meteor.Root != null) owner.StartCoroutine(ShrinkAway(meteor.Root));
        }

        private static IEnumerator ShrinkAway(GameObject root)
        {
            // Emission stops but live particles finish, so the trail fades out rather than popping
            // off.
            foreach (var ps in root.GetComponentsInChildren<ParticleSystem>(true))
                ps.Stop(true, ParticleSystemStopBehavior.StopEmitting);
            Vector3 from = root.transform.localScale;
            const float dur = 0.4f;
            for (float t = 0f; t < dur && root != null; t += Time.deltaTime)
            {
                // The scale falls linearly to zero over 0.4s, e.g. half size at t = 0.2. The loop
                // quits early if the object is destroyed elsewhere.
                root.transform.localScale = from * (1f - t / dur);
                yield return null;
            }
            // The last frame leaves a sliver of scale, so the object is destroyed explicitly.
            if (root != null) Object.Destroy(root);
        }

        private class Meteor
        {
            internal GameObject Root, Warn;
            internal Vector3 Target;   // live home: Move() updates it, the coroutine chases it
            internal float GroundY;    // where the lock landed, so the marker rides at that height
        }
        private static readonly Dictionary<int, Meteor> Active = new Dictionary<int, Meteor>();

        /// <summary>
        /// Drops entries whose meteor object has already been destroyed.
        /// </summary>
        private static void PruneStale()
        {
            // Keys are collected first because removing from the dictionary while enumerating it
            // throws.
            List<int> stale = null;
            foreach (var kv in Active)
                if (kv.Value.Root == null) (stale ?? (stale = new List<int>())).Add(kv.Key);
            if (stale != null) foreach (int id in stale) Active.Remove(id);
        }
    }
}
