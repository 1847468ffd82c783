// Stand-in for the engine's ParticleSystem (main/emission/shape/colour-over-lifetime modules, curves, gradients, bursts, particles) and ParticleSystemRenderer: settings and play state held in memory.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum ParticleSystemStopBehavior { StopEmittingAndClear, StopEmitting }
    public enum ParticleSystemShapeType { Sphere = 0, Hemisphere = 2, Cone = 4, Box = 5, Circle = 10 }
    public enum ParticleSystemSimulationSpace { Local, World, Custom }
    public enum ParticleSystemRenderMode { Billboard, Stretch, HorizontalBillboard, VerticalBillboard, Mesh, None }
    public enum ParticleSystemCurveMode { Constant, Curve, TwoCurves, TwoConstants }
    public enum ParticleSystemGradientMode { Color, Gradient, TwoColors, TwoGradients, RandomColor }

    [RequireComponent(typeof(ParticleSystemRenderer))]
    public sealed class ParticleSystem : Component
    {
        [Serializable]
        public struct MinMaxCurve
        {
            public MinMaxCurve(float constant) { mode = ParticleSystemCurveMode.Constant; constantMin = 0f; constantMax = constant; }
            public MinMaxCurve(float min, float max) { mode = ParticleSystemCurveMode.TwoConstants; constantMin = min; constantMax = max; }
            public ParticleSystemCurveMode mode { get; set; }
            public float constant { get => constantMax; set => constantMax = value; }
            public float constantMin { get; set; }
            public float constantMax { get; set; }
            /// <summary>
            /// Curve and TwoCurves modes return constantMax and ignore time, since this stub keeps
            /// no curves, unlike Unity, which evaluates the curves at that time.
            /// </summary>
            public float Evaluate(float time, float lerpFactor) => mode == ParticleSystemCurveMode.TwoConstants ? Mathf.Lerp(constantMin, constantMax, lerpFactor) : constantMax;
            internal float Max => Math.Max(constantMin, constantMax);
            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);
        }

        [Serializable]
        public struct MinMaxGradient
        {
            public MinMaxGradient(Color color) { mode = ParticleSystemGradientMode.Color; colorMin = Color.black; colorMax = color; gradientMin = null; gradientMax = null; }
            public MinMaxGradient(Gradient gradient) { mode = ParticleSystemGradientMode.Gradient; colorMin = Color.black; colorMax = Color.black; gradientMin = null; gradientMax = gradient; }
            public ParticleSystemGradientMode mode { get; set; }
            public Color color { get => colorMax; set => colorMax = value; }
            public Color colorMin { get; set; }
            public Color colorMax { get; set; }
            public Gradient gradient { get => gradientMax; set => gradientMax = value; }
            public Gradient gradientMin { get; set; }
            public Gradient gradientMax { get; set; }
            public Color Evaluate(float time, float lerpFactor)
            {
                switch (mode)
                {
                    case ParticleSystemGradientMode.Color: return colorMax;
                    case ParticleSystemGradientMode.TwoColors: return Color.Lerp(colorMin, colorMax, lerpFactor);
                    case ParticleSystemGradientMode.TwoGradients: return Color.Lerp(gradientMin != null ? gradientMin.Evaluate(time) : Color.white, gradientMax != null ? gradientMax.Evaluate(time) : Color.white, lerpFactor);
                    default: return gradientMax != null ? gradientMax.Evaluate(time) : Color.white;
                }
            }
            public static implicit operator MinMaxGradient(Color color) => new MinMaxGradient(color);
            public static implicit operator MinMaxGradient(Gradient gradient) => new MinMaxGradient(gradient);
        }

        [Serializable]
        public struct Burst
        {
            public Burst(float time, MinMaxCurve count) { this.time = time; this.count = count; }
            public float time { get; set; }
            public MinMaxCurve count { get; set; }
        }

        [Serializable]
        public struct Particle
        {
            public Vector3 position { get; set; }
            public Vector3 velocity { get; set; }
            public float remainingLifetime { get; set; }
            public float startLifetime { get; set; }
            public Color32 startColor { get; set; }
            public float startSize { get; set; }
        }

        public struct EmitParams
        {
            internal bool m_vel, m_size, m_life;
            Vector3 m_velocity; float m_startSize, m_startLifetime;
            public Vector3 velocity { get => m_velocity; set { m_velocity = value; m_vel = true; } }
            public float startSize { get => m_startSize; set { m_startSize = value; m_size = true; } }
            public float startLifetime { get => m_startLifetime; set { m_startLifetime = value; m_life = true; } }
            public bool applyShapeToPosition { get; set; }
        }

        // Modules are reference holders, so `var m = ps.main; m.x = ...` writes through as in the engine.
        public class MainModule
        {
            public float duration { get; set; } = 5f;
            public bool loop { get; set; } = true;
            public bool playOnAwake { get; set; } = true;
            public MinMaxCurve startLifetime { get; set; } = 5f;
            public MinMaxCurve startSpeed { get; set; } = 5f;
            public MinMaxCurve startSize { get; set; } = 1f;
            public MinMaxGradient startColor { get; set; } = Color.white;
            public MinMaxCurve gravityModifier { get; set; } = 0f;
            public ParticleSystemSimulationSpace simulationSpace { get; set; }
            public float simulationSpeed { get; set; } = 1f;
            public int maxParticles { get; set; } = 1000;
            internal MainModule Copy() => (MainModule)MemberwiseClone();
        }

        public class EmissionModule
        {
            Burst[] m_bursts = new Burst[0];
            public bool enabled { get; set; } = true;
            public MinMaxCurve rateOverTime { get; set; } = 10f;
            public float rateOverTimeMultiplier { get => rateOverTime.constant; set { var c = rateOverTime; c.constant = value; rateOverTime = c; } }
            public int burstCount { get => m_bursts.Length; set => Array.Resize(ref m_bursts, Math.Max(0, value)); }
            public Burst GetBurst(int index) => m_bursts[index];
            public void SetBurst(int index, Burst burst) => m_bursts[index] = burst;
            internal EmissionModule Copy() { var c = (EmissionModule)MemberwiseClone(); c.m_bursts = (Burst[])m_bursts.Clone(); return c; }
        }

        public class ShapeModule
        {
            public bool enabled { get; set; } = true;
            public ParticleSystemShapeType shapeType { get; set; } = ParticleSystemShapeType.Cone;
            public float radius { get; set; } = 1f;
            public float radiusThickness { get; set; } = 1f;
            public float angle { get; set; } = 25f;
            public Vector3 position { get; set; }
            public Vector3 scale { get; set; } = Vector3.one;
            internal ShapeModule Copy() => (ShapeModule)MemberwiseClone();
        }

        public class ColorOverLifetimeModule
        {
            public bool enabled { get; set; }
            public MinMaxGradient color { get; set; } = Color.white;
            internal ColorOverLifetimeModule Copy() => (ColorOverLifetimeModule)MemberwiseClone();
        }

        // Per-instance data; after Instantiate the clone copies it on first use (Instantiate shares engine-side references).
        sealed class Data
        {
            public MainModule main = new MainModule();
            public EmissionModule emission = new EmissionModule();
            public ShapeModule shape = new ShapeModule();
            public ColorOverLifetimeModule color = new ColorOverLifetimeModule();
            public List<Particle> particles = new List<Particle>();
            public Data Copy() => new Data { main = main.Copy(), emission = emission.Copy(), shape = shape.Copy(), color = color.Copy() };
        }

        Data m_data = new Data();
        int m_owner;
        bool? m_playing;
        float m_playStart;

        public ParticleSystem() { m_owner = GetInstanceID(); }

        Data D
        {
            get
            {
                if (m_owner != GetInstanceID()) { m_data = m_data.Copy(); m_playing = null; m_owner = GetInstanceID(); }
                return m_data;
            }
        }

        public MainModule main => D.main;
        public EmissionModule emission => D.emission;
        public ShapeModule shape => D.shape;
        public ColorOverLifetimeModule colorOverLifetime => D.color;
        /// <summary>
        /// Particles never move, age or expire on their own here, and the emission rate, bursts and
        /// gravity modifier are only stored. The count therefore changes only through Emit,
        /// SetParticles and Clear, unlike Unity, which simulates and emits every frame.
        /// </summary>
        public int particleCount => D.particles.Count;

        /// <summary>
        /// Elapsed is plain Time.time since Play and does not apply main.simulationSpeed, unlike
        /// Unity, which scales playback by it.
        /// </summary>
        float Elapsed => Time.time - m_playStart;
        bool Expired => !D.main.loop && Elapsed > D.main.duration + D.main.startLifetime.Max;

        // A system that plays on awake counts as playing once its object is active; a non-looping one ends after its duration and lifetime.
        public bool isPlaying
        {
            get
            {
                var d = D;
                if (m_playing == null)
                {
                    if (!d.main.playOnAwake || gameObject == null || !gameObject.activeInHierarchy) return false;
                    m_playing = true; m_playStart = Time.time;
                }
                return m_playing.Value && !Expired;
            }
        }
        public bool IsAlive(bool withChildren)
        {
            foreach (var ps in Targets(withChildren)) if (ps.isPlaying || ps.particleCount > 0) return true;
            return false;
        }
        public bool isEmitting => isPlaying && (D.main.loop || Elapsed <= D.main.duration);

        IEnumerable<ParticleSystem> Targets(bool withChildren)
            => withChildren ? GetComponentsInChildren<ParticleSystem>(true) : new[] { this };

        public void Play() => Play(true);
        public void Play(bool withChildren)
        {
            foreach (var ps in Targets(withChildren))
            {
                var d = ps.D;
                if (ps.m_playing == true && !ps.Expired) continue;
                ps.m_playing = true; ps.m_playStart = Time.time;
            }
        }
        public void Stop() => Stop(true, ParticleSystemStopBehavior.StopEmitting);
        public void Stop(bool withChildren) => Stop(withChildren, ParticleSystemStopBehavior.StopEmitting);
        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior)
        {
            foreach (var ps in Targets(withChildren))
            {
                var d = ps.D;
                ps.m_playing = false;
                if (stopBehavior == ParticleSystemStopBehavior.StopEmittingAndClear) d.particles.Clear();
            }
        }
        public void Clear() => Clear(true);
        public void Clear(bool withChildren) { foreach (var ps in Targets(withChildren)) ps.D.particles.Clear(); }

        public void Emit(int count) { for (int i = 0; i < count; i++) Add(new EmitParams()); }
        public void Emit(EmitParams emitParams, int count) { for (int i = 0; i < count; i++) Add(emitParams); }

        /// <summary>
        /// The shape module, the transform's rotation and applyShapeToPosition are ignored. A
        /// particle starts at the transform's position in World space or at zero otherwise, and it
        /// moves along world forward at startSpeed. Unity places and aims each particle by the
        /// shape module instead. A single random lerp value feeds the speed, lifetime, size and
        /// colour of the particle.
        /// </summary>
        void Add(EmitParams e)
        {
            var d = D;
            if (d.particles.Count >= d.main.maxParticles) return;
            float lerp = Random.value;
            var p = new Particle
            {
                position = d.main.simulationSpace == ParticleSystemSimulationSpace.World ? transform.position : Vector3.zero,
                velocity = e.m_vel ? e.velocity : Vector3.forward * d.main.startSpeed.Evaluate(0f, lerp),
                startLifetime = e.m_life ? e.startLifetime : d.main.startLifetime.Evaluate(0f, lerp),
                startSize = e.m_size ? e.startSize : d.main.startSize.Evaluate(0f, lerp),
                startColor = d.main.startColor.Evaluate(0f, lerp),
            };
            p.remainingLifetime = p.startLifetime;
            d.particles.Add(p);
        }

        public int GetParticles(Particle[] particles)
        {
            var list = D.particles;
            int n = Math.Min(particles.Length, list.Count);
            for (int i = 0; i < n; i++) particles[i] = list[i];
            return n;
        }
        // Particles written back with no lifetime left are dropped, as in the engine.
        public void SetParticles(Particle[] particles, int size)
        {
            var list = D.particles;
            list.Clear();
            for (int i = 0; i < size && i < particles.Length; i++) if (particles[i].remainingLifetime > 0f) list.Add(particles[i]);
        }
    }

    public sealed class ParticleSystemRenderer : Renderer
    {
        public ParticleSystemRenderMode renderMode { get; set; } = ParticleSystemRenderMode.Billboard;
    }
}
