/*
 * Client-side visuals for a boss meteor that the host simulates and the clients only mirror. Spawn
 * builds the meteor from a bundle prefab or a procedural sphere with a trail, stores it in the
 * static Active map under its id, and starts FollowRoutine on the owner. From then on, Move, Lock,
 * Explode and Vanish act on that entry by id. The coroutine reads the entry's Target, Warn and
 * GroundY every frame, so Move and Lock take effect on the next frame. An entry leaves the map
 * through Explode, Vanish, or pruning once Unity has destroyed its root.
 */
using UnityEngine;
using Rift.Boss;

namespace Rift.VFX
{
    /// <summary>
    /// Order 19 consumer: multiplayer-safe sphere-seeker meteor. VFX only — the authoritative meteor lives on the host.
    /// Keyed by meteor id so several seekers can be in flight at once.
    /// </summary>
    internal static class PlainsSeekerVFX
    {
        /// <summary>
        /// Per-id state shared between the Active map and that meteor's FollowRoutine. The
        /// coroutine holds the same instance, so fields written by Move or Lock are seen without
        /// any other signal.
        /// </summary>
        private sealed class Meteor
        {
            internal GameObject Root;
            internal GameObject Warn;
            /// <summary>
            /// Starts at the spawn position, so a meteor that never receives Move hovers and bobs
            /// where it appeared.
            /// </summary>
            internal Vector3 Target;
            /// <summary>
            /// Set only by Lock. It is read only when Warn is non-null, and Lock also sets Warn, so
            /// the default of zero is never used for placement.
            /// </summary>
            internal float GroundY;
        }

        // Extra lifetime past the follow window, in case the meteor is never explicitly removed.
        private const float SafetySeconds = 10f;
        /// <summary>
        /// A destroyed root compares equal to null under Unity's overloaded equality, which is how
        /// PruneStale and Move detect meteors removed by their lifetime timer.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<int, Meteor> Active =
            new System.Collections.Generic.Dictionary<int, Meteor>();

        /// <summary>Spawn the meteor above pos; it keeps tracking Move() targets until killed. Follow = <paramref name="followSeconds"/>.</summary>
        internal static GameObject Spawn(BossPhaseController owner, int id, Vector3 pos, float followSeconds)
        {
            // Coroutines need a live MonoBehaviour host, so nothing is created without an owner.
            if (owner == null)
            {
                return null;
            }

            // Runs before the new entry is added, so meteors that expired through the safety timer
            // do not accumulate in the map.
            PruneStale();
            GameObject root;
            // A null lookup selects the procedural fallback below.
            GameObject fromBundle = PlainsBundle.Get("Plains_Meteor");
            if (fromBundle != null)
            {
                root = Object.Instantiate(fromBundle, pos, Quaternion.identity);
                root.name = "Plains_SeekerMeteorVfx";
                // includeInactive is true, so disabled child systems are started too.
                foreach (ParticleSystem ps in root.GetComponentsInChildren<ParticleSystem>(true))
                {
                    ps.Play(true);
                }
            }
            else
            {
                root = new GameObject("Rift_SeekerMeteor");
                root.transform.position = pos;
                GameObject ball = new GameObject("ball");
                ball.transform.SetParent(root.transform, false);
                // 1.2 units across, because the primitive sphere mesh is one unit in diameter.
                ball.transform.localScale = Vector3.one * 1.2f;
                ball.AddComponent<MeshFilter>().sharedMesh = PlainsVFX.PrimMesh(PrimitiveType.Sphere);
                ball.AddComponent<MeshRenderer>().sharedMaterial = PlainsVFX.FlameMat();
                TrailRenderer trail = root.AddComponent<TrailRenderer>();
                trail.time = 0.45f; trail.startWidth = 0.9f; trail.endWidth = 0f;
                trail.sharedMaterial = PlainsVFX.LineMat();
                trail.startColor = new Color(1f, 0.6f, 0.15f, 0.9f);
                trail.endColor = new Color(0.9f, 0.15f, 0.05f, 0f);
            }

            Meteor meteor = new Meteor { Root = root, Target = pos };
            // The indexer replaces any entry already stored under this id instead of throwing.
            Active[id] = meteor;
            // The burst sound plays only when the spawn point is within 60 units of the local
            // player.
            if (PlainsVFX.NearLocal(pos, 60f)) Rift.Audio.ProceduralAudio.PlayGroundBurstSfx(pos, 1f);
            // The coroutine runs on the owner, so it stops if the owner's GameObject is
            // deactivated or destroyed.
            owner.StartCoroutine(FollowRoutine(root, meteor));
            // Example: followSeconds 5 destroys the root after 15 s. A negative value clamps to 0,
            // giving 10 s.
            Object.Destroy(root, Mathf.Max(0f, followSeconds) + SafetySeconds);
            return root;
        }

        /// <summary>Eased chase toward the meteor's latest target; also keeps its ground warning circle beneath it.</summary>
        private static System.Collections.IEnumerator FollowRoutine(GameObject root, Meteor meteor)
        {
            // basePos tracks the eased position without the bob offset, so the sine wobble never
            // feeds back into the chase.
            Vector3 basePos = root.transform.position;
            float born = Time.time;
            // Ends on the frame after the root is destroyed by Explode, ShrinkAway or the lifetime
            // timer.
            while (root != null)
            {
                // Frame-rate independent easing. Each frame closes the fraction 1 − e^(−8·dt) of
                // the remaining gap, so about 63% of the gap is gone after 1/8 s at any frame
                // rate. At 60 fps that is about 12.5% per frame.
                basePos = Vector3.Lerp(basePos, meteor.Target, 1f - Mathf.Exp(-8f * Time.deltaTime));
                // Vertical bob of ±0.2 units with a period of 2π/3, about 2.1 s.
                root.transform.position = basePos + Vector3.up * (0.2f * Mathf.Sin((Time.time - born) * 3f));
                if (meteor.Warn != null)
                {
                    // The warning circle copies only the horizontal position and stays pinned 0.08
                    // above the recorded ground height, the same lift Lock uses when it spawns the
                    // circle.
                    meteor.Warn.transform.position = new Vector3(basePos.x, meteor.GroundY + 0.08f, basePos.z);
                }
                yield return null;
            }
        }

        /// <summary>
        /// Only retargets. The actual motion happens in FollowRoutine. Unknown ids and destroyed
        /// roots are ignored.
        /// </summary>
        internal static void Move(int id, Vector3 pos)
        {
            Meteor meteor;
            if (Active.TryGetValue(id, out meteor) && meteor.Root != null)
            {
                meteor.Target = pos;
            }
        }

        private static void PruneStale()
        {
            // Keys are collected first because removing from a Dictionary while enumerating it
            // throws. The list is only allocated when something is dead.
            System.Collections.Generic.List<int> dead = null;
            foreach (System.Collections.Generic.KeyValuePair<int, Meteor> kv in Active)
            {
                if (kv.Value.Root == null)
                {
                    (dead ?? (dead = new System.Collections.Generic.List<int>())).Add(kv.Key);
                }
            }

            if (dead != null)
            {
                foreach (int id in dead)
                {
                    Active.Remove(id);
                }
            }
        }

        /// <summary>Ground warning circle for the meteor's lock window — a local approximation shown simultaneously on every client.
        /// A Plains_Warn instance is kept under this meteor's id and followed by the coroutine (VFX stays cosmetic).</summary>
        internal static GameObject Lock(BossPhaseController owner, int id, Vector3 ground, float lockSeconds)
        {
            if (owner == null)
            {
                return null;
            }

            // The lock window has a floor of 0.3 s. It sets the charge sound length and the
            // warning lifetime.
            lockSeconds = Mathf.Max(0.3f, lockSeconds);
            // blastRadius comes from the phase parameters and defaults to 3.5. It sets the x/z
            // scale of the prefab warning and the radius of the fallback burst.
            float radius = (float)Rift.Config.RiftJson.GetNum(owner.PhaseParams("seeker_meteor"), "blastRadius", 3.5);
            Meteor meteor;
            // A missing id still produces a warning. That warning is not attached to any meteor,
            // so it is not moved by FollowRoutine and not removed by Explode or Vanish.
            if (Active.TryGetValue(id, out meteor))
            {
                meteor.GroundY = ground.y;
            }
            if (PlainsVFX.NearLocal(ground, 40f)) Rift.Audio.ProceduralAudio.PlayGroundChargeSfx(ground, lockSeconds, 1f);
            GameObject warn;
            GameObject fromBundle = PlainsBundle.Get("Plains_Warn");
            if (fromBundle != null)
            {
                // The warning is raised 0.08 units, matching the height FollowRoutine keeps it at.
                warn = Object.Instantiate(fromBundle, ground + Vector3.up * 0.08f, Quaternion.identity);
                warn.transform.localScale = new Vector3(radius, 1f, radius);
                foreach (ParticleSystem ps in warn.GetComponentsInChildren<ParticleSystem>(true))
                {
                    ps.Play(true);
                }
                // The prefab warning outlives the lock window by 1.5 s.
                Object.Destroy(warn, lockSeconds + 1.5f);
            }
            else
            {
                warn = ProceduralVFX.CreateGroundBurst(owner, ground, radius, PlainsVFX.Orange,
                    new Color(1f, 0.85f, 0.4f, 1f), lockSeconds);
            }
            // TryGetValue leaves meteor null for an unknown id.
            if (meteor != null)
            {
                meteor.Warn = warn;
            }
            return warn;
        }

        /// <summary>Blast: detonate the meteor, remove its warning circle.</summary>
        internal static GameObject Explode(BossPhaseController owner, int id, Vector3 ground)
        {
            if (owner == null)
            {
                return null;
            }

            // The radius is only used by the procedural ring fallback.
            float radius = (float)Rift.Config.RiftJson.GetNum(owner.PhaseParams("seeker_meteor"), "blastRadius", 3.5);
            Meteor meteor;
            if (Active.TryGetValue(id, out meteor))
            {
                // Destroying the root also ends its FollowRoutine on the next frame.
                if (meteor.Root != null) Object.Destroy(meteor.Root);
                if (meteor.Warn != null) Object.Destroy(meteor.Warn);
                // After removal, a later Vanish for this id does nothing.
                Active.Remove(id);
            }
            Rift.Audio.StormAudio.PlayStrike(ground, 1f);
            GameCamera.instance?.AddShake(ground, 30f, 0.6f, false);
            GameObject fromBundle = PlainsBundle.Get("Plains_Impact");
            if (fromBundle != null)
            {
                GameObject impact = Object.Instantiate(fromBundle, ground, Quaternion.identity);
                foreach (ParticleSystem ps in impact.GetComponentsInChildren<ParticleSystem>(true))
                {
                    ps.Play(true);
                }
                Object.Destroy(impact, 3f);
                return impact;
            }
            // The fallback ring expands from 0.5 to the blast radius.
            return ProceduralVFX.CreateExpandingRing(owner, ground, 0.5f, radius, PlainsVFX.Orange, 0.4f, 0.15f, 0f);
        }

        /// <summary>Dodged: shrink the sphere away, then remove it.</summary>
        internal static void Vanish(BossPhaseController owner, int id)
        {
            Meteor meteor;
            // An id that already exploded or vanished is ignored.
            if (owner == null || !Active.TryGetValue(id, out meteor))
            {
                return;
            }

            // The entry is removed up front, so the shrinking root is no longer reachable by Move
            // or Explode, though FollowRoutine keeps moving it until it is destroyed.
            Active.Remove(id);
            if (meteor.Warn != null) Object.Destroy(meteor.Warn);
            if (meteor.Root != null)
            {
                owner.StartCoroutine(ShrinkAway(meteor.Root));
            }
        }

        private static System.Collections.IEnumerator ShrinkAway(GameObject root)
        {
            foreach (ParticleSystem ps in root.GetComponentsInChildren<ParticleSystem>(true))
            {
                // StopEmitting halts new particles and lets the ones already alive finish while
                // the root shrinks.
                ps.Stop(true, ParticleSystemStopBehavior.StopEmitting);
            }
            Vector3 from = root.transform.localScale;
            // Linear shrink over 0.4 s. At t = 0.2 the scale is half the original. The loop exits
            // early if something else destroys the root.
            for (float t = 0f; t < 0.4f && root != null; t += Time.deltaTime)
            {
                root.transform.localScale = from * (1f - t / 0.4f);
                yield return null;
            }
            // The final frame never reaches scale zero exactly, so the root is destroyed
            // explicitly.
            if (root != null) Object.Destroy(root);
        }
    }
}
