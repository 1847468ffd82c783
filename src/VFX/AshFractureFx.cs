/*
 * Draws a ground patch made of a disc, an inner core and a ring, driven for life seconds through
 * AshView.Attach. Until Erupt is called, the colors shift from Flame to Red and the flicker speeds
 * up over warn seconds. After Erupt, the patch glows at full strength for the eruption seconds,
 * then fades to nothing over 0.6 s. Erupt can also attach a one-shot bundle effect, and HasFx
 * reports whether it did.
 */
using UnityEngine;

namespace Rift.VFX
{
    /// <summary>Geysers (P4 rhythm): a danger tell that becomes a persistent HOT ember patch.
    /// Visual only.</summary>
    internal sealed class AshFractureFx
    {
        internal readonly GameObject Root;
        private readonly float _radius;
        private float _eruptSeconds;
        private bool _fx;
        /// <summary>
        /// A value of -1 selects the warning branch; Erupt sets it to the eruption time.
        /// </summary>
        private float _eruptAt = -1f;

        internal AshFractureFx(Vector3 pos, float radius, float warn, float life)
        {
            _radius = radius;
            Root = new GameObject("Rift_AshFracture");
            Root.transform.position = pos;

            var disc = AshFx.Disc(Root.transform, "disc", radius, 0f);
            var core = AshFx.Disc(Root.transform, "core", radius * 0.55f, 0.01f);
            var ring = AshFx.Ring(Root.transform, "ring", radius, 0.25f, AshFx.WithAlpha(AshFx.Red, 0.9f), 0.02f);

            AshView.Attach(Root, life, (age, _) =>
            {
                if (_eruptAt < 0f)
                {
                    // Warning: flicker in faster as the eruption nears.
                    float f = Mathf.Clamp01(age / Mathf.Max(0.1f, warn));
                    // f climbs from 0 to 1 over warn seconds (floored at 0.1), and the flicker
                    // rate climbs from 5 to 15 radians per second with it.
                    float flicker = 0.7f + 0.3f * Mathf.Sin(age * (5f + 10f * f));
                    var c = Color.Lerp(AshFx.Flame, AshFx.Red, f);
                    // At f=1 with the flicker at its peak, the disc reaches alpha 0.38 and the
                    // core 0.52.
                    AshFx.Tint(disc, AshFx.WithAlpha(c, 0.10f + 0.28f * f * flicker));
                    AshFx.Tint(core, AshFx.WithAlpha(c, 0.12f + 0.40f * f * flicker));
                    ring.startColor = ring.endColor = AshFx.WithAlpha(c, 0.5f + 0.4f * f);
                }
                else
                {
                    // Eruption: a bright HOT column, then a calmer burning patch.
                    float dt = Time.time - _eruptAt;
                    // hot stays 1 while dt ≤ eruptSeconds, then falls linearly to 0 over 0.6 s;
                    // e.g. eruptSeconds 2 at dt=2.3 gives 0.5.
                    float hot = Mathf.Clamp01((_eruptSeconds + 0.6f - dt) / 0.6f);
                    float pulse = 0.85f + 0.15f * Mathf.Sin(dt * 9f);
                    AshFx.Tint(disc, AshFx.WithAlpha(AshFx.Ember, 0.42f * pulse * hot));
                    AshFx.Tint(core, AshFx.WithAlpha(AshFx.Flame, 0.60f * pulse * hot));
                    ring.startColor = ring.endColor = AshFx.WithAlpha(AshFx.Flame, 0.95f * hot);
                }
            });
        }

        internal bool HasFx => _fx;

        /// <summary>called when the geyser erupts: the warning ring flares, then the patch keeps burning</summary>
        internal void Erupt(float seconds, bool allowFx)
        {
            _eruptAt = Time.time;
            // The duration is floored at 0.5 s.
            _eruptSeconds = Mathf.Max(0.5f, seconds);
            // Without allowFx, only the timing changes and HasFx stays false.
            if (!allowFx) return;
            var bundle = AshP3Fx.AttachBundle(Root.transform, "Rift_FxEmberPatch", _radius / 3.5f, Root.transform.position);
            if (bundle == null) return;
            // HasFx turns true only when the bundle actually attached.
            _fx = true;
            AshP3Fx.Play(bundle.transform); // one-shot eruption FX
        }
    }
}
