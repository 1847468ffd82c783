/*
 * Drives a gateway's lights, tinted renderer materials and live particles toward one shared,
 * slowly drifting colour, recomputed every frame while the local player is within ActiveDistance.
 * Start draws the random Perlin seeds, opens the first hue transition and then gathers the
 * components once through Collect. From then on, LateUpdate asks CurrentColor for a single colour
 * and pushes it to every gathered target. CurrentColor is the only place the transition and glitch
 * state advances, so that state freezes while the player is away. Renderers and particles keep
 * their own alpha; only RGB is replaced.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Rift.Gateway
{
    // 게이트웨이의 색을 여러 색 사이에서 부드럽게 흐르게 하는 연출 (게이트웨이 프리팹에 부착).
    //
    // 시작할 때 자식의 라이트·렌더러·파티클을 한 번만 모은다:
    //  - 라이트는 색을 직접 바꾼다
    //  - 렌더러는 틴트 프로퍼티(흰색·검은색에 가까운 것 제외)를 MaterialPropertyBlock 으로 칠하고 알파는 유지한다
    //  - 파티클은 살아 있는 입자의 Start Color RGB 를 바꾸고, "Color over Lifetime" 은 알파만 남기고 하양으로 바꾼다
    //    (렌더러로 이미 칠하는 파티클은 입자 색을 건드리지 않는다)
    //
    // 흐름: 팔레트의 색 중 색상 거리가 MinHueDistance 이상인 색을 골라 약 3초(±30%) smoothstep 으로 넘어가며,
    // Perlin 흔들림으로 색조·채도·밝기를 요동시킨다. 가끔 짧은 시간 색조를 크게 틀었다 되돌리는 글리치를 섞는다.
    // 로컬 플레이어가 ActiveDistance 안에 있을 때만 갱신한다.
    internal class RiftGatewayColorCycle : MonoBehaviour
    {
        /// <summary>
        /// Hues in the 0..1 HSV range. Transitions move only between these entries, though wobble
        /// and glitches can push the result off them.
        /// </summary>
        private static readonly float[] PaletteHues = { 0.14f, 0.07f, 0.0f, 0.33f, 0.50f, 0.62f, 0.75f };

        /// <summary>
        /// Colour properties checked on every material; whichever ones a material has are tinted.
        /// </summary>
        private static readonly string[] TintProperties = { "_Color", "_TintColor", "_BaseColor", "_MainColor", "_EmissionColor" };

        private const int FirstColorIndex = 0;
        private const int SecondColorIndex = 5;
        private const float MinHueDistance = 0.2f;
        /// <summary>
        /// Upper clamp on the final hue. Hues are clamped, not wrapped, so a shift below 0 lands on
        /// 0 and one above 0.78 lands on 0.78.
        /// </summary>
        private const float MaxHue = 0.78f;
        private const float TransitionSeconds = 3f;
        private const float TransitionJitter = 0.3f;
        private const float HueWobble = 0.05f;
        private const float WobbleSpeed = 2.3f;
        private const float BaseSaturation = 0.9f;
        private const float SaturationFlutter = 0.12f;
        private const float MinBrightness = 0.72f;
        private const float FlickerSpeed = 11f;
        private const float GlitchMinInterval = 1.2f;
        private const float GlitchMaxInterval = 3.5f;
        private const float GlitchMinDuration = 0.12f;
        private const float GlitchMaxDuration = 0.26f;
        private const float GlitchMinHueShift = 0.12f;
        private const float GlitchMaxHueShift = 0.3f;
        /// <summary>
        /// Compared squared in LateUpdate: 80 * 80 = 6400 against sqrMagnitude.
        /// </summary>
        private const float ActiveDistance = 80f;

        private readonly List<ParticleState> _particles = new List<ParticleState>();
        private readonly List<RendererState> _renderers = new List<RendererState>();
        private readonly List<Light> _lights = new List<Light>();

        private float _fromHue;
        private float _toHue;
        private float _transitionStart;
        private float _transitionDuration;
        private float _nextGlitchTime;
        /// <summary>
        /// A negative value means no glitch is running; CurrentColor resets it to -1 when a glitch
        /// ends.
        /// </summary>
        private float _glitchStart = -1f;
        private float _glitchDuration;
        private float _glitchShift;
        /// <summary>
        /// Used as the Perlin y coordinate, so separate gateways wobble out of phase with each
        /// other.
        /// </summary>
        private float _seedA;
        private float _seedB;

        private sealed class ParticleState
        {
            internal ParticleSystem System;
            /// <summary>
            /// Sized once in Collect from maxParticles; GetParticles fills at most this many.
            /// </summary>
            internal ParticleSystem.Particle[] Buffer;
            /// <summary>
            /// Cleared when the system's own renderer is already tinted through a property block.
            /// </summary>
            internal bool RecolorParticles = true;
        }

        private sealed class RendererState
        {
            internal Renderer Renderer;
            internal MaterialPropertyBlock Block = new MaterialPropertyBlock();
            /// <summary>
            /// Kept parallel to Alphas: index i holds a property name and that property's original
            /// alpha.
            /// </summary>
            internal readonly List<string> Properties = new List<string>();
            internal readonly List<float> Alphas = new List<float>();
        }

        private void Start()
        {
            _seedA = UnityEngine.Random.Range(0f, 100f);
            _seedB = UnityEngine.Random.Range(0f, 100f);
            _fromHue = PaletteHues[FirstColorIndex];
            _toHue = PaletteHues[SecondColorIndex];
            // The first transition runs from palette index 0 (0.14) to index 5 (0.62).
            BeginTransition(_fromHue, _toHue);
            _nextGlitchTime = Time.time + UnityEngine.Random.Range(GlitchMinInterval, GlitchMaxInterval);

            Collect();
            Plugin.Log.LogInfo(string.Format("[Rift] 게이트웨이 색상 순환 시작: 파티클={0} 렌더러(틴트)={1} 라이트={2}",
                _particles.Count, _renderers.Count, _lights.Count));
        }

        private void Collect()
        {
            // Passing true also gathers inactive children, so parts switched on later are still
            // driven.
            _lights.AddRange(GetComponentsInChildren<Light>(true));

            // Renderers must be gathered before the particle loop, because the Exists check below
            // looks them up in _renderers.
            foreach (Renderer renderer in GetComponentsInChildren<Renderer>(true))
            {
                RendererState state = BuildRendererState(renderer);
                if (state != null) _renderers.Add(state);
            }

            foreach (ParticleSystem system in GetComponentsInChildren<ParticleSystem>(true))
            {
                var state = new ParticleState
                {
                    System = system,
                    Buffer = new ParticleSystem.Particle[Mathf.Max(1, system.main.maxParticles)]
                };

                // 렌더러 틴트로 이미 칠하는 파티클은 입자 색을 따로 바꾸지 않는다
                ParticleSystemRenderer psr = system.GetComponent<ParticleSystemRenderer>();
                if (psr != null && _renderers.Exists(r => r.Renderer == psr)) state.RecolorParticles = false;

                StripLifetimeColor(system);
                _particles.Add(state);
            }
        }

        /// <summary>
        /// Returns null when no material has a usable tint, so that renderer is never touched. If
        /// several materials share a property name, only the first alpha found for it is kept.
        /// </summary>
        private static RendererState BuildRendererState(Renderer renderer)
        {
            RendererState state = null;
            foreach (Material material in renderer.sharedMaterials)
            {
                if (material == null) continue;

                foreach (string property in TintProperties)
                {
                    if (!material.HasProperty(property)) continue;

                    Color color = material.GetColor(property);
                    // For example, (0.95, 0.92, 0.97) counts as near white, and any colour whose
                    // largest channel is below 0.1 counts as near black.
                    bool nearWhite = color.r > 0.9f && color.g > 0.9f && color.b > 0.9f;
                    bool nearBlack = Mathf.Max(color.r, Mathf.Max(color.g, color.b)) < 0.1f;
                    if (nearWhite || nearBlack) continue;   // 흰 발판·검은 코어 같은 고유 색은 건드리지 않는다

                    if (state == null) state = new RendererState { Renderer = renderer };
                    if (state.Properties.Contains(property)) continue;

                    state.Properties.Add(property);
                    state.Alphas.Add(color.a);
                }
            }

            return state;
        }

        // "Color over Lifetime" 의 색은 하양으로 바꾸고 알파만 남긴다 → 입자 색은 Start Color 를 따른다
        private static void StripLifetimeColor(ParticleSystem system)
        {
            ParticleSystem.ColorOverLifetimeModule module = system.colorOverLifetime;
            // Modules are live views of the system, so assigning module.color below writes
            // straight into the particle system.
            if (!module.enabled) return;

            ParticleSystem.MinMaxGradient current = module.color;
            Gradient source = null;
            switch (current.mode)
            {
                case ParticleSystemGradientMode.Gradient:
                    source = current.gradient;
                    break;
                case ParticleSystemGradientMode.TwoGradients:
                    // With two gradients, the max gradient's alpha keys are the ones that survive.
                    source = current.gradientMax;
                    break;
                case ParticleSystemGradientMode.Color:
                    module.color = new ParticleSystem.MinMaxGradient(new Color(1f, 1f, 1f, current.color.a));
                    return;
                case ParticleSystemGradientMode.TwoColors:
                    module.color = new ParticleSystem.MinMaxGradient(new Color(1f, 1f, 1f, current.colorMax.a));
                    return;
            }

            // Modes other than the four handled here leave source null, and the module keeps its
            // colours.
            if (source == null) return;

            var white = new Gradient();
            white.SetKeys(
                new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                source.alphaKeys);
            module.color = new ParticleSystem.MinMaxGradient(white);
        }

        private void BeginTransition(float from, float to)
        {
            _fromHue = from;
            _toHue = to;
            _transitionStart = Time.time;
            // Duration ranges over 3 * 0.7 to 3 * 1.3, that is 2.1 to 3.9 seconds.
            _transitionDuration = TransitionSeconds * UnityEngine.Random.Range(1f - TransitionJitter, 1f + TransitionJitter);
        }

        private static float PickNextHue(float current)
        {
            // Up to 12 random draws look for a palette hue at least 0.2 away. From 0.14, only
            // 0.50, 0.62 and 0.75 qualify.
            for (int attempt = 0; attempt < 12; attempt++)
            {
                float candidate = PaletteHues[UnityEngine.Random.Range(0, PaletteHues.Length)];
                if (Mathf.Abs(candidate - current) >= MinHueDistance) return candidate;
            }

            // After 12 failed draws it takes the entry three places further on, wrapping round the
            // palette (7 / 2 = 3). From index 0 (0.14), that gives index 3 (0.33).
            return PaletteHues[(Array.IndexOf(PaletteHues, current) + PaletteHues.Length / 2) % PaletteHues.Length];
        }

        private Color CurrentColor()
        {
            float now = Time.time;
            float t = Mathf.Clamp01((now - _transitionStart) / _transitionDuration);
            // The transition is chained only when this runs. After a long time out of range, a
            // single new transition starts from the old target.
            if (t >= 1f)
            {
                BeginTransition(_toHue, PickNextHue(_toHue));
                t = 0f;
            }

            // Smoothstep easing, so the hue changes slowly at both ends. For example, t = 0.5
            // gives 0.5 and t = 0.25 gives about 0.156.
            float eased = t * t * (3f - 2f * t);
            float hue = Mathf.Lerp(_fromHue, _toHue, eased);
            // Adds a hue offset within ±0.05.
            hue += (Mathf.PerlinNoise(now * WobbleSpeed, _seedA) - 0.5f) * 2f * HueWobble;
            // Gives saturation in 0.78..1.02; the top part is clamped to 1 on return.
            float saturation = BaseSaturation + (Mathf.PerlinNoise(now * WobbleSpeed * 1.7f, _seedB) - 0.5f) * 2f * SaturationFlutter;
            float brightness = Mathf.Lerp(MinBrightness, 1f, Mathf.PerlinNoise(now * FlickerSpeed, _seedB + 7.3f));

            if (_glitchStart < 0f && now >= _nextGlitchTime)
            {
                _glitchStart = now;
                _glitchDuration = UnityEngine.Random.Range(GlitchMinDuration, GlitchMaxDuration);
                _glitchShift = UnityEngine.Random.Range(GlitchMinHueShift, GlitchMaxHueShift) * (UnityEngine.Random.value < 0.5f ? -1f : 1f);
            }

            if (_glitchStart >= 0f)
            {
                // The glitch runs on its own clock, separate from the transition.
                float progress = (now - _glitchStart) / _glitchDuration;
                if (progress >= 1f)
                {
                    _glitchStart = -1f;
                    _nextGlitchTime = now + UnityEngine.Random.Range(GlitchMinInterval, GlitchMaxInterval);
                }
                else
                {
                    // The sine pulse goes 0, then 1 halfway through, then back to 0. At the peak,
                    // the full shift (±0.12..0.3) is applied and brightness is forced to 1.
                    float pulse = Mathf.Sin(progress * Mathf.PI);
                    hue += _glitchShift * pulse;
                    brightness = Mathf.Lerp(brightness, 1f, pulse);
                }
            }

            return Color.HSVToRGB(Mathf.Clamp(hue, 0f, MaxHue), Mathf.Clamp01(saturation), Mathf.Clamp01(brightness));
        }

        private void LateUpdate()
        {
            Player player = Player.m_localPlayer;
            // Nothing is updated while there is no local player or the player is out of range.
            if (player == null || (player.transform.position - transform.position).sqrMagnitude > ActiveDistance * ActiveDistance) return;

            Color color = CurrentColor();

            foreach (Light light in _lights)
            {
                if (light != null) light.color = color;
            }

            foreach (RendererState state in _renderers)
            {
                if (state.Renderer == null) continue;

                // The block is read back first so other values already set on it are kept rather
                // than wiped out.
                state.Renderer.GetPropertyBlock(state.Block);
                for (int i = 0; i < state.Properties.Count; i++)
                {
                    state.Block.SetColor(state.Properties[i], new Color(color.r, color.g, color.b, state.Alphas[i]));
                }
                state.Renderer.SetPropertyBlock(state.Block);
            }

            // Converted once here instead of once per particle.
            Color32 color32 = color;
            foreach (ParticleState state in _particles)
            {
                // Skips empty systems to avoid the GetParticles and SetParticles round trip.
                if (!state.RecolorParticles || state.System == null || state.System.particleCount == 0) continue;

                int count = state.System.GetParticles(state.Buffer);
                for (int i = 0; i < count; i++)
                {
                    // Only the RGB channels change; each particle's own start alpha is kept.
                    state.Buffer[i].startColor = new Color32(color32.r, color32.g, color32.b, state.Buffer[i].startColor.a);
                }
                // Passing count writes back only the particles that were read, so the live
                // particle count stays the same.
                state.System.SetParticles(state.Buffer, count);
            }
        }
    }
}
