/*
 * Animates a spore cloud and slows the local player who stands inside it. SporeView eases its
 * scale toward the current Radius, pulses its danger ring and checks the slow every 0.4 s until
 * Dissolve shrinks it and removes it. MistSporeVFX.Create builds the cloud from a prefab, or from
 * rings, discs and particles when the prefab is missing. It attaches the view and a follower and
 * caps its lifetime.
 */
using UnityEngine;

namespace Rift.VFX
{
    internal class SporeView : MonoBehaviour
    {
        /// <summary>
        /// Radius may change after creation; scale follows Radius relative to InitRadius.
        /// </summary>
        internal float Radius;
        internal float InitRadius;
        internal float SlowPercent;
        internal float ContactHeight;
        internal LineRenderer Ring;
        internal ParticleSystem Puffs;
        internal ParticleSystem Bubbles;
        internal ParticleSystem Burst;

        private float _nextSlow;
        private bool _dying;
        private float _dieStart;
        private Vector3 _dieScale = Vector3.one;

        private void LateUpdate()
        {
            if (_dying)
            {
                // shrink + thin out: the spore settles back into the mist
                float d = Mathf.Clamp01((Time.time - _dieStart) / 0.6f);
                transform.localScale = new Vector3(_dieScale.x * (1f - d * 0.5f), _dieScale.y, _dieScale.z * (1f - d * 0.5f));
                if (Ring != null) Ring.enabled = false;
                return;
            }

            // ease the scale toward the current radius
            float target = Radius / Mathf.Max(0.01f, InitRadius);
            transform.localScale = Vector3.Lerp(transform.localScale, new Vector3(target, 1f, target),
                1f - Mathf.Exp(-6f * Time.deltaTime));
            // danger ring throbs locally every frame, no event spam
            if (Ring != null)
            {
                // Ring alpha pulses between 0.25 and 0.85.
                float a = 0.55f + 0.3f * Mathf.Sin(Time.time * 4f);
                Ring.startColor = Ring.endColor = new Color(MistVFX.Red.r, MistVFX.Red.g, MistVFX.Red.b, a);
            }

            // slow the local player while inside the cloud
            if (Time.time >= _nextSlow)
            {
                // The checks run every 0.4 s, well within the slow effect's 1 s lifetime.
                _nextSlow = Time.time + 0.4f;
                MistStatus.SlowLocalPlayerIfInside(transform.position, Radius, SlowPercent, ContactHeight);
            }
        }

        /// <summary>
        /// Safe to call repeatedly; only the first call starts the fade and schedules destruction
        /// 2.8 s later.
        /// </summary>
        internal void Dissolve(bool burst)
        {
            if (_dying) return;
            _dying = true;
            _dieStart = Time.time;
            _dieScale = transform.localScale;
            // stop emission before Destroy: no stuck particle GOs
            if (Puffs != null) Puffs.Stop(true, ParticleSystemStopBehavior.StopEmitting);
            if (Bubbles != null) Bubbles.Stop(true, ParticleSystemStopBehavior.StopEmitting);
            // Prefab-built clouds have no assigned systems, so every child particle system is
            // stopped instead.
            if (Puffs == null && Bubbles == null)
                foreach (var ps in GetComponentsInChildren<ParticleSystem>(true))
                    ps.Stop(true, ParticleSystemStopBehavior.StopEmitting);
            if (burst && Burst != null) Burst.Emit(50); // Disperse puff
            UnityEngine.Object.Destroy(gameObject, 2.8f);
        }
    }

    internal static class MistSporeVFX
    {
        private const float MaxLifeSeconds = 600f;

        /// <summary>
        /// Prefab clouds get only the view and follower; the built fallback also supplies the ring
        /// and particle references the view animates.
        /// </summary>
        internal static GameObject Create(Vector3 pos, float radius, float slowPercent, float contactHeight)
        {
            // cached spore cloud; heuristic follower stack when no prefab
            var wrapper = MistPrefabVFX.Cloud(pos, radius);
            SporeView v;
            if (wrapper != null)
            {
                wrapper.transform.position = pos; // cloud follows the locked position
                v = wrapper.AddComponent<SporeView>();
            }
            else
            {
                wrapper = new GameObject("Rift_SporeCloud");
                wrapper.transform.position = pos;
                v = wrapper.AddComponent<SporeView>();

                // danger ring and fill, purple dome + puffs drifting up
                v.Ring = MistVFX.NewRing(wrapper.transform, "Danger", 0.3f,
                    new Color(MistVFX.Red.r, MistVFX.Red.g, MistVFX.Red.b, 0.85f), radius, 0.1f);
                MistVFX.NewDisc(wrapper.transform, "DangerFill", MistVFX.RedFill(), radius, 0.07f);
                MistVFX.NewDisc(wrapper.transform, "Dome", MistVFX.PurpleFill(), radius * 0.9f, 0.5f);
                v.Puffs = MistVFX.NewParticles(wrapper.transform, "Puffs", new Vector3(0f, 0.5f, 0f), new Vector3(90f, 0f, 0f),
                    new Color(0.5f, 0.28f, 0.72f, 0.4f), 1.8f, 2.8f, 2.6f, 18f, 0.25f,
                    ParticleSystemShapeType.Circle, radius * 0.7f, 0f,
                    true, 70);
                // a few spores rise like tiny wisps
                v.Bubbles = MistVFX.NewParticles(wrapper.transform, "Bubbles", new Vector3(0f, 0.2f, 0f), new Vector3(-90f, 0f, 0f),
                    new Color(0.82f, 0.6f, 1f, 0.8f), 0.18f, 0.32f, 1.3f, 14f, 0.8f,
                    ParticleSystemShapeType.Cone, radius * 0.8f, -0.1f,
                    false, 40);
                // Disperse: purple puff as the cloud settles
                v.Burst = MistVFX.NewParticles(wrapper.transform, "Disperse", new Vector3(0f, 0.6f, 0f), new Vector3(90f, 0f, 0f),
                    new Color(0.8f, 0.6f, 1f, 0.9f), 0.5f, 1.2f, 1.6f, 0f, 3.2f,
                    ParticleSystemShapeType.Circle, radius * 0.4f, 0f,
                    true, 80);
            }
            // InitRadius fixes scale 1 to the creation radius, so later Radius changes scale
            // relative to it.
            v.Radius = radius;
            v.InitRadius = radius;
            v.SlowPercent = slowPercent;
            v.ContactHeight = contactHeight;

            // Pins the cloud to the position it was created at.
            wrapper.AddComponent<MistFollow>().Target = pos;

            // hard cap so a cloud can't linger forever
            UnityEngine.Object.Destroy(wrapper, MaxLifeSeconds);
            return wrapper;
        }
    }
}
