using UnityEngine;

namespace Rift.VFX
{
    /// <summary>Fades a Rift_FxSpringZone bundle prefab out with its timeline: the water layer and
    /// every glow shader (rune band, edge ring) get the same alpha, so the chassis, the runes and the
    /// edge light vanish together. On dissipate the spring's own particles stop emitting and taper
    /// out instead of popping off mid-emit.</summary>
    internal sealed class AshSpringFade
    {
        private static readonly int AlphaId = Shader.PropertyToID("_Alpha");
        private static readonly int ColorId = Shader.PropertyToID("_Color");
        private static readonly MaterialPropertyBlock Block = new MaterialPropertyBlock();

        private readonly Renderer[] _water;
        private readonly Renderer[] _glow;
        /// <summary>
        /// Base values are read once from the shared material, so each fade multiplies the authored
        /// value instead of compounding. A missing property counts as 1 or white.
        /// </summary>
        private readonly float[] _waterBase;
        private readonly Color[] _glowBase;
        private readonly ParticleSystem[] _systems;
        private bool _stopped;

        internal AshSpringFade(GameObject prefab)
        {
            _water = Layer(prefab, "Water");
            // A missing layer child yields an empty array, so that layer is simply skipped.
            _glow = Concat(Layer(prefab, "RuneBand"), Layer(prefab, "EdgeGlow"));

            _waterBase = new float[_water.Length];
            for (int i = 0; i < _water.Length; i++)
            {
                var m = _water[i].sharedMaterial;
                _waterBase[i] = m != null && m.HasProperty(AlphaId) ? m.GetFloat(AlphaId) : 1f;
            }
            _glowBase = new Color[_glow.Length];
            for (int i = 0; i < _glow.Length; i++)
            {
                var m = _glow[i].sharedMaterial;
                _glowBase[i] = m != null && m.HasProperty(ColorId) ? m.GetColor(ColorId) : Color.white;
            }

            _systems = prefab.GetComponentsInChildren<ParticleSystem>(true);
            // Includes inactive children, so every system in the prefab starts.
            foreach (var ps in _systems) ps.Play(true);
        }

        private static Renderer[] Layer(GameObject prefab, string name)
        {
            var t = prefab.transform.Find(name);
            return t != null ? t.GetComponentsInChildren<Renderer>(true) : new Renderer[0];
        }

        private static Renderer[] Concat(Renderer[] a, Renderer[] b)
        {
            var all = new Renderer[a.Length + b.Length];
            a.CopyTo(all, 0);
            b.CopyTo(all, a.Length);
            return all;
        }

        /// <summary>fade: 1 = full, 0 = gone. ending: taper out the spring's particles (once).</summary>
        internal void Apply(float fade, bool ending)
        {
            for (int i = 0; i < _water.Length; i++)
            {
                if (_water[i] == null) continue;
                _water[i].GetPropertyBlock(Block);
                // For example, base alpha 0.6 at fade 0.5 gives 0.3.
                Block.SetFloat(AlphaId, _waterBase[i] * fade);
                _water[i].SetPropertyBlock(Block);
            }
            for (int i = 0; i < _glow.Length; i++)
            {
                if (_glow[i] == null) continue;
                var c = _glowBase[i];
                _glow[i].GetPropertyBlock(Block);
                // Only alpha scales; the hue stays as authored.
                Block.SetColor(ColorId, new Color(c.r, c.g, c.b, c.a * fade));
                _glow[i].SetPropertyBlock(Block);
            }

            // Particles are stopped only on the first ending call.
            if (!ending || _stopped) return;
            _stopped = true;
            // StopEmitting lets live particles finish their lifetime rather than vanish.
            foreach (var ps in _systems)
                if (ps != null) ps.Stop(true, ParticleSystemStopBehavior.StopEmitting);
        }
    }
}
