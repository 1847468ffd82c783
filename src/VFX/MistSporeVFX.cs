using UnityEngine;

namespace Rift.VFX
{
    /// <summary>
    /// Spore cloud: a prefab-based cloud when available, otherwise a procedural one made of a red
    /// danger ring and fill, a purple dome, puffs and bubbles. Slows the local player while inside.
    /// </summary>
    internal static class MistSporeVFX
    {
        const float MaxLifeSeconds = 600f;

        /// <summary>
        /// radius sets the size of both the procedural geometry and the contact test. slowPercent
        /// is clamped later to 0..90.
        /// </summary>
        internal static GameObject Create(Vector3 pos, float radius, float slowPercent, float contactHeight)
        {
            // prefab-derived cloud when available (its own particle motion)
            GameObject go = MistPrefabVFX.Cloud(pos, radius);
            SporeView v;
            if (go != null)
            {
                // The prefab cloud is placed at pos explicitly before SporeView is added.
                go.transform.position = pos;
                v = go.AddComponent<SporeView>();
            }
            else
            {
            go = new GameObject("Rift_SporeCloud");
            go.transform.position = pos;
            v = go.AddComponent<SporeView>();

            // danger look: red ring and fill
            v.Ring = MistVFX.NewRing(go.transform, "Danger", 0.3f, new Color(MistVFX.Red.r, MistVFX.Red.g, MistVFX.Red.b, 0.85f), radius, 0.1f);
            MistVFX.NewDisc(go.transform, "DangerFill", MistVFX.RedFill(), radius, 0.07f);
            // the dome — the mist occupying the area
            MistVFX.NewDisc(go.transform, "Dome", MistVFX.PurpleFill(), radius * 0.9f, 0.5f);
            v.Puffs = MistVFX.NewParticles(go.transform, "Puffs", new Vector3(0f, 0.5f, 0f), new Vector3(90f, 0f, 0f),
                new Color(0.50f, 0.28f, 0.72f, 0.4f), 1.8f, 2.8f, 2.6f, 18f, 0.25f, ParticleSystemShapeType.Circle, radius * 0.7f, 0f, true, 70);
            v.Bubbles = MistVFX.NewParticles(go.transform, "Bubbles", new Vector3(0f, 0.2f, 0f), new Vector3(-90f, 0f, 0f),
                new Color(0.82f, 0.6f, 1f, 0.8f), 0.18f, 0.32f, 1.3f, 14f, 0.8f, ParticleSystemShapeType.Cone, radius * 0.8f, -0.1f, false, 40);
            // burst used when the cloud dissolves
            v.Burst = MistVFX.NewParticles(go.transform, "Disperse", new Vector3(0f, 0.6f, 0f), new Vector3(90f, 0f, 0f),
                new Color(0.8f, 0.6f, 1f, 0.9f), 0.5f, 1.2f, 1.6f, 0f, 3.2f, ParticleSystemShapeType.Circle, radius * 0.4f, 0f, true, 80);
            }

            v.Radius = radius;
            // InitRadius is the radius the geometry was built at. LateUpdate scales relative to
            // it, so changing Radius later grows or shrinks the cloud.
            v.InitRadius = radius;
            v.SlowPercent = slowPercent;
            v.ContactHeight = contactHeight;
            // pinned to its spawn point
            go.AddComponent<MistFollow>().Target = pos;
            // safety lifetime so a missed removal doesn't leave the cloud behind
            Object.Destroy(go, MaxLifeSeconds);
            return go;
        }
    }

    internal class SporeView : MonoBehaviour
    {
        internal float Radius;
        internal float InitRadius;
        internal float SlowPercent;
        internal float ContactHeight;

        internal LineRenderer Ring;
        internal ParticleSystem Puffs;
        internal ParticleSystem Bubbles;
        internal ParticleSystem Burst;

        float _nextSlow;
        bool _dying;
        float _dieStart;
        Vector3 _dieScale = Vector3.one;

        void LateUpdate()
        {
            if (_dying)
            {
                // k runs from 0 to 1 over 0.6 s. X and Z shrink to half the scale held at dissolve
                // time, and Y is left alone.
                float k = Mathf.Clamp01((Time.time - _dieStart) / 0.6f);
                transform.localScale = new Vector3(_dieScale.x * (1f - k * 0.5f), _dieScale.y, _dieScale.z * (1f - k * 0.5f));
                if (Ring != null) Ring.enabled = false;
                return;
            }

            // scale to the spore's radius
            float target = Radius / Mathf.Max(0.01f, InitRadius);
            // Exponential smoothing that does not depend on frame rate. At 60 fps about 9.5% of
            // the remaining gap closes each frame.
            transform.localScale = Vector3.Lerp(transform.localScale, new Vector3(target, 1f, target), 1f - Mathf.Exp(-6f * Time.deltaTime));

            if (Ring != null)
            {
                // Ring alpha swings between 0.25 and 0.85.
                float pulse = 0.55f + 0.3f * Mathf.Sin(Time.time * 4f);
                Ring.startColor = Ring.endColor = new Color(MistVFX.Red.r, MistVFX.Red.g, MistVFX.Red.b, pulse);
            }

            // slow the local player while inside
            if (Time.time >= _nextSlow)
            {
                // The check repeats every 0.4 s, shorter than the 1 s slow duration, so the slow
                // keeps being re-added while the player stays inside.
                _nextSlow = Time.time + 0.4f;
                MistStatus.SlowLocalPlayerIfInside(transform.position, Radius, SlowPercent, ContactHeight);
            }
        }

        // shrink, stop emitting and optionally burst before going away
        internal void Dissolve(bool burst)
        {
            // Repeated calls are ignored so the fade timer and the burst happen only once.
            if (_dying) return;
            _dying = true;
            _dieStart = Time.time;
            _dieScale = transform.localScale;
            if (Puffs != null) Puffs.Stop(true, ParticleSystemStopBehavior.StopEmitting);
            if (Bubbles != null) Bubbles.Stop(true, ParticleSystemStopBehavior.StopEmitting);
            // Prefab clouds have no Puffs or Bubbles references, so every child system is stopped
            // instead.
            if (Puffs == null && Bubbles == null) foreach (ParticleSystem ps in GetComponentsInChildren<ParticleSystem>(true)) ps.Stop(true, ParticleSystemStopBehavior.StopEmitting);
            if (burst && Burst != null) Burst.Emit(50);
            // 2.8 s leaves time for emitted particles and the burst to play out. The shrink itself
            // ends at 0.6 s.
            Destroy(gameObject, 2.8f);
        }
    }

    /// <summary>Local slow: a short speed-reducing status effect while the player stands in a cloud.</summary>
    internal static class MistStatus
    {
        const float SlowSeconds = 1f;
        static SE_Stats _slow;
        static float _ratio;

        internal static void SlowLocalPlayerIfInside(Vector3 center, float radius, float slowPercent, float contactHeight)
        {
            Player p = Player.m_localPlayer;
            if (p == null || p.IsDead()) return;
            Vector3 d = p.transform.position - center;
            // The player must be within the horizontal radius and within contactHeight vertically
            // of the centre.
            if (new Vector2(d.x, d.z).magnitude > radius || Mathf.Abs(d.y) > contactHeight) return;
            // The percent becomes a negative speed modifier clamped to 0..90: 35 gives -0.35 and
            // 150 gives -0.9.
            float mod = -Mathf.Clamp(slowPercent, 0f, 90f) / 100f;
            // a fresh instance whenever the percent changes
            if (_slow == null || !Mathf.Approximately(_ratio, mod))
            {
                if (_slow != null) Object.Destroy(_slow);
                _slow = ScriptableObject.CreateInstance<SE_Stats>();
                _slow.name = "Rift_SporeSlow";
                _slow.m_name = "Rift_SporeSlow";
                _slow.m_speedModifier = mod;
                _slow.m_ttl = SlowSeconds;
                _ratio = mod;
            }
            p.GetSEMan()?.AddStatusEffect(_slow, true, 0, 0f, -1);
        }
    }
}
