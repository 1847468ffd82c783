/*
 * Draws a heal zone that waits at its start point until BeginMoving is called, then orbits a
 * center at rate omega through AshP3Math.Rotate. AshView.Attach runs a per-frame callback for life
 * seconds that moves the root and pulses the fallback disc and ring when no bundle loaded. Once
 * the zone is moving, the callback also heals the local player when they are inside the circle and
 * near topY.
 */
using UnityEngine;
using Rift.Boss.Skills;

namespace Rift.VFX
{
    /// <summary>Water stasis: a local heal zone orbiting the arena center. Players inside are healed
    /// locally with no invulnerability, so they can still answer the animal.</summary>
    internal sealed class AshCoolZoneFx
    {
        internal readonly GameObject Root;
        private float _nextHeal, _nextFx;
        private float _t0 = -1f; // start of orbit motion; -1 = not moving yet (warning phase)

        internal AshCoolZoneFx(AshPoint start, AshPoint center, float omega, float radius, float y,
                               float topY, float healTickPercent, float life)
        {
            Root = new GameObject("Rift_AshCoolZone");
            Root.transform.position = new Vector3(start.X, y, start.Z);

            var disc = AshFx.Disc(Root.transform, "disc", radius, 0f);
            var ring = AshFx.Ring(Root.transform, "ring", radius, 0.22f, AshFx.WithAlpha(AshP3Fx.Cool, 0.95f), 0.02f);
            var bundle = AshP3Fx.AttachBundle(Root.transform, "Rift_FxCoolZone", radius / 4f, Root.transform.position);
            AshP3Fx.Play(Root.transform.Find("Rift_FxCoolZone"));
            // When the bundle loads, the fallback shapes are only hidden, so the callback skips
            // tinting them.
            if (bundle != null) { disc.enabled = false; ring.enabled = false; }

            AshView.Attach(Root, life, (age, _) =>
            {
                // Hold at spawn until moving begins, then ride the rotation.
                float dt = _t0 < 0f ? 0f : Time.time - _t0;
                var p = AshP3Math.Rotate(start, center, omega, dt);
                Root.transform.position = new Vector3(p.X, y, p.Z);

                // The pulse runs from 0 to 1 at 3 radians per second of age.
                float pulse = 0.5f + 0.5f * Mathf.Sin(age * 3f);
                if (bundle == null)
                {
                    AshFx.Tint(disc, AshFx.WithAlpha(AshP3Fx.Cool, 0.20f + 0.10f * pulse));
                    ring.startColor = ring.endColor = AshFx.WithAlpha(AshP3Fx.Cool, 0.7f + 0.25f * pulse);
                }

                // Healing starts only after BeginMoving; during the warning phase the zone is
                // visual only.
                if (_t0 >= 0f) HealLocal(p, radius, topY, healTickPercent);
            });
        }

        /// <summary>
        /// Calling this again resets the clock, so the orbit restarts from the start point.
        /// </summary>
        internal void BeginMoving() { _t0 = Time.time; }

        private void HealLocal(AshPoint q, float radius, float topY, float tickPercent)
        {
            var me = Player.m_localPlayer;
            if (me == null || me.IsDead()) return;
            var mp = me.transform.position;
            float dx = mp.x - q.X, dz = mp.z - q.Z;
            // Compares squared distances; with radius 4, a player is inside when dx² + dz² ≤ 16.
            if (dx * dx + dz * dz > radius * radius) return;
            // Players more than 3 units above or below topY are not healed.
            if (Mathf.Abs(mp.y - topY) > 3f) return;

            float t = Time.time;
            // _nextHeal starts at 0, so the first tick heals at once; after that it heals once per
            // second, e.g. 5% of 200 max health heals 10.
            if (t >= _nextHeal)
            {
                _nextHeal = t + 1f;
                me.Heal(me.GetMaxHealth() * tickPercent, true);
            }

            if (t >= _nextFx)
            {
                // The target effect is throttled to once every 2.5 s while the player stays
                // inside.
                _nextFx = t + 2.5f;
                PlainsHealZoneVFX.AttachTargetFx(me);
            }
        }
    }
}
