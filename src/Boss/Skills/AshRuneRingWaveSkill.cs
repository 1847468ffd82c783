/*
 * Drives an expanding ring wave from a center point. Each coroutine can send a warning RPC, waits
 * a short charge lead, then grows the reached radius over WarningDuration while
 * ResolveReachedPlayers settles each player it reaches. An impact RPC follows when visuals are on.
 * RunOnce passes IsAirborne and RunOnceUp passes IsCrouchingOrRolling as the predicate, and they
 * use different hit effects. Cfg reads the timing, damage tiers and knockback from the parameter
 * dictionary, and creates a shadow when the parameters define one.
 */
using System.Collections;
using System.Collections.Generic;
using Rift.Config;
using UnityEngine;

namespace Rift.Boss.Skills
{
    internal static class AshRuneRingWaveSkill
    {
        /// <summary>
        /// isFinalNova: the ring belongs to the final nova, which draws it with its own event, so
        /// the ring's own warning and impact are left out.
        /// holdPersistent: the ring's warning and impact effects are kept when the fight moves to
        /// a new act (Rift_PassClear) and end on their own time.
        /// </summary>
        internal static IEnumerator RunOnce(Character boss, Cfg cfg, Vector3 center, float ringRadius, bool visual = true, bool isFinalNova = false, bool holdPersistent = false)
        {
            // A final-nova ring never sends its own warning or impact RPCs.
            if (isFinalNova) visual = false;
            if (!MistSkillCommon.CanRun(boss, 0)) yield break;
            var nview = boss.GetComponent<ZNetView>();
            if (visual) nview.InvokeRPC(ZNetView.Everybody, "Rift_AshRingWaveWarning", new object[] { center, ringRadius, cfg.WarningDuration, cfg.ChargeLead, holdPersistent });
            // The charge lead counts real frame time, so the warning visual leads the damage front
            // by ChargeLead seconds.
            for (float lead = 0f; lead < cfg.ChargeLead; lead += Time.deltaTime)
            {
                if (!MistSkillCommon.CanRun(boss, 0)) yield break;
                yield return null;
            }

            // The same set is passed on every frame so results carry over for the whole wave.
            var resolved = new HashSet<long>();
            // Players are searched 5 units beyond the ring's final radius.
            float checkRadius = ringRadius + 5f;
            var shadow = cfg.NewShadow(nview, center);
            float elapsed = 0f;
            while (elapsed < cfg.WarningDuration)
            {
                if (!MistSkillCommon.CanRun(boss, 0)) yield break;
                elapsed += Time.deltaTime;
                // The radius grows with the square of progress, so it starts slow and speeds up.
                // With radius 20 and a 3.6 s duration, 1.8 s gives 20 × 0.25 = 5.
                float progress = Mathf.Clamp01(elapsed / cfg.WarningDuration);
                WaveSkillCommon.ResolveReachedPlayers(boss, center, ringRadius * progress * progress,
                    checkRadius, cfg.Tiers, resolved, WaveSkillCommon.IsAirborne, player =>
                    {
                        // With a shadow, the hit marker uses the ash hit event sized to the
                        // shadow. Without one, the floor-wave effect plays near the player's feet.
                        if (shadow != null) AshSkillCommon.Evt(nview, 0, AshSkillCommon.EvHit,
                            player.transform.position + Vector3.up * 1.1f, shadow.Radius);
                        else nview.InvokeRPC(ZNetView.Everybody, "Rift_FloorWaveHitVfx",
                            player.transform.position + Vector3.up * 0.3f);
                    }, cfg.KnockbackDistance, shadow);
                yield return null;
            }
            // The impact is skipped if the boss can no longer run at the end of the wave.
            if (visual && MistSkillCommon.CanRun(boss, 0))
                nview.InvokeRPC(ZNetView.Everybody, "Rift_AshRingWaveImpact", center, ringRadius, holdPersistent);
        }

        internal static IEnumerator RunOnceUp(Character boss, Cfg cfg, Vector3 center, float ringRadius, bool visual = true, bool isFinalNova = false)
        {
            if (isFinalNova) visual = false;
            if (!MistSkillCommon.CanRun(boss, 0)) yield break;
            var nview = boss.GetComponent<ZNetView>();
            if (visual)
                nview.InvokeRPC(ZNetView.Everybody, "Rift_AshRingWaveWarningUp", new object[] { center, ringRadius, cfg.WarningDuration, cfg.WaveHeight, cfg.ChargeLead });
            for (float lead = 0f; lead < cfg.ChargeLead; lead += Time.deltaTime)
            {
                if (!MistSkillCommon.CanRun(boss, 0)) yield break;
                yield return null;
            }

            // Runs the same sequence as RunOnce, but with wave-height RPCs, the crouch/roll
            // predicate and a head-height hit effect.
            var resolved = new HashSet<long>();
            float checkRadius = ringRadius + 5f;
            var shadow = cfg.NewShadow(nview, center);
            float elapsed = 0f;
            while (elapsed < cfg.WarningDuration)
            {
                if (!MistSkillCommon.CanRun(boss, 0)) yield break;
                elapsed += Time.deltaTime;
                float progress = Mathf.Clamp01(elapsed / cfg.WarningDuration);
                WaveSkillCommon.ResolveReachedPlayers(boss, center, ringRadius * progress * progress,
                    checkRadius, cfg.Tiers, resolved, WaveSkillCommon.IsCrouchingOrRolling, player =>
                    {
                        if (shadow != null) AshSkillCommon.Evt(nview, 0, AshSkillCommon.EvHit,
                            player.transform.position + Vector3.up * 1.1f, shadow.Radius);
                        else nview.InvokeRPC(ZNetView.Everybody, "Rift_PatternWaveHitVfx",
                            player.GetHeadPoint(), true);
                    }, cfg.KnockbackDistance, shadow);
                yield return null;
            }
            if (visual && MistSkillCommon.CanRun(boss, 0))
                nview.InvokeRPC(ZNetView.Everybody, "Rift_AshRingWaveImpactUp", new object[] { center, ringRadius, cfg.WaveHeight });
        }

        internal sealed class Cfg
        {
            internal readonly float Interval;
            internal readonly float FirstDelay;
            internal readonly float WarningDuration;
            internal readonly float ChargeLead;
            internal readonly float KnockbackDistance;
            internal readonly float RingRadiusOverride;
            internal readonly float WaveHeight;
            internal readonly List<WaveDamage.Tier> Tiers;
            private readonly Dictionary<string, object> _params;
            /// <summary>
            /// A shortcut that takes the tier from the phase controller.
            /// </summary>
            internal Cfg(BossPhaseController owner, Dictionary<string, object> p) : this(owner.Tier, p) { }
            internal Cfg(Rift.Config.TierConfig tier, Dictionary<string, object> p)
            {
                // Interval has a minimum of 1 s and FirstDelay and ChargeLead a minimum of 0.
                // WarningDuration has a minimum of 0.5 s, which also keeps the progress division
                // safe.
                Interval = Mathf.Max(1f, (float)RiftJson.GetNum(p, "ringWaveInterval", 12));
                FirstDelay = Mathf.Max(0f, (float)RiftJson.GetNum(p, "ringWaveFirstDelay", 3));
                WarningDuration = Mathf.Max(0.5f, (float)RiftJson.GetNum(p, "ringWaveWarningDuration", 3.6));
                ChargeLead = Mathf.Max(0f, (float)RiftJson.GetNum(p, "chargeLeadSeconds", 0.3));
                KnockbackDistance = (float)RiftJson.GetNum(p, "knockbackDistance", 5);
                // A value of 0 or less means RingRadius computes the radius instead.
                RingRadiusOverride = (float)RiftJson.GetNum(p, "ringRadius", 0);
                WaveHeight = (float)RiftJson.GetNum(p, "waveHeight", 2);
                // Damage tiers are parsed with a default of 0.2 of max health and the given tier
                // config.
                Tiers = WaveDamage.ParseTiers(p, RiftJson.GetNum(p, "damagePercentOfMaxHealth", 0.2), tier);
                _params = p;
            }
            /// <summary>
            /// Returns null when the parameters define no shadow. Otherwise the shadow sends a
            /// guarded event at each blocked player with its radius, and the impact banner is
            /// announced once.
            /// </summary>
            internal WaveShadow NewShadow(ZNetView nview, Vector3 center)
            {
                var shadow = WaveShadow.FromParams(_params);
                if (shadow == null) return null;
                float radius = shadow.Radius;
                shadow.OnBlocked = pl => AshSkillCommon.Evt(nview, 0, AshSkillCommon.EvGuarded,
                    pl.transform.position, radius);
                AshSkillCommon.AnnounceOnce(nview, AshSkillCommon.BannerMagmaImpact, center);
                return shadow;
            }
            /// <summary>
            /// A positive override wins. Otherwise the radius is the horizontal stone-to-center
            /// distance plus the floor radius plus 2, so 10 plus 12 gives 24.
            /// </summary>
            internal float RingRadius(Vector3 stonePos, Vector3 arenaCenter, float floorR) =>
                RingRadiusOverride > 0f
                    ? RingRadiusOverride
                    : SwampSkillCommon.Horizontal(stonePos, arenaCenter) + floorR + 2f;
        }
    }
}
