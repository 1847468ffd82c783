/*
 * Helpers for expanding wave attacks. ResolveReachedPlayers damages and knocks back each player
 * the wave front has reached, using WaveDamage tiers and WaveKnockback. The remaining helpers test
 * player states a skill can count as dodging and spawn a hit effect.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
namespace Rift.Boss.Skills
{
    internal static class WaveSkillCommon
    {
        private static readonly int GroundMask = LayerMask.GetMask(
            "Default", "static_solid", "piece", "terrain");
        private const float RemoteAirborneHeight = 0.4f;
        private const float RaycastOriginOffset = 0.3f;
        private const float RaycastDistance = 30f;

        /// <summary>
        /// Called repeatedly as currentRadius grows. The caller's resolvedPlayers set carries
        /// across calls, so each player is resolved at most once per wave. A player is marked
        /// before the dodged check, so a dodge uses up that single chance. Distance is full 3D, so
        /// height counts toward both radii.
        /// </summary>
        internal static void ResolveReachedPlayers(
            Character boss,
            Vector3 bossPos,
            float currentRadius,
            float checkRadius,
            List<WaveDamage.Tier> damageTiers,
            HashSet<long> resolvedPlayers,
            Func<Player, bool> dodged,
            Action<Player> onHit,
            float knockbackDistance)
        {
            foreach (var player in Player.GetAllPlayers())
            {
                if (player == null || player.IsDead()) continue;
                var playerId = player.GetPlayerID();
                if (resolvedPlayers.Contains(playerId)) continue;
                var dist = Vector3.Distance(player.transform.position, bossPos);
                if (dist > checkRadius) continue;
                if (currentRadius < dist) continue;
                resolvedPlayers.Add(playerId);
                if (dodged(player))
                    continue;
                var percent = WaveDamage.GetPercentForDistance(damageTiers, dist);
                // Damage is the tier percent of the player's max health, adjusted by
                // DistanceDamageReduction and marked unblockable and undodgeable. For example, 0.2
                // of 500 gives 100 before that adjustment.
                var hit = new HitData(
                    DistanceDamageReduction.Apply(
                        player.GetMaxHealth() * (float)percent,
                        bossPos,
                        player.transform.position))
                {
                    m_dodgeable = false,
                    m_blockable = false,
                    m_point = player.transform.position
                };
                hit.SetAttacker(boss);
                player.Damage(hit);
                onHit(player);
                WaveKnockback.Send(player, bossPos, knockbackDistance);
            }
        }

        /// <summary>
        /// The owning peer, or a player with no ZNetView, uses the character's own ground state.
        /// For remote players it casts down from 0.3 m above the feet and counts them airborne when
        /// more than 0.4 m above the hit. No ground within 30 m counts as grounded.
        /// </summary>
        internal static bool IsAirborne(Player player)
        {
            var nview = player.GetComponent<ZNetView>();
            if (nview == null || nview.IsOwner())
                return !player.IsOnGround();
            var pos = player.transform.position;
            if (Physics.Raycast(
                    pos + Vector3.up * RaycastOriginOffset,
                    Vector3.down,
                    out var hit,
                    RaycastDistance,
                    GroundMask))
                return pos.y - hit.point.y > RemoteAirborneHeight;
            return false;
        }

        internal static bool IsCrouchingOrRolling(Player player) =>
            player.IsCrouching()
            || player.InDodge()
            || player.IsDodgeInvincible();

        /// <summary>
        /// Spawns the effect locally through Object.Instantiate; a missing scene or prefab only
        /// logs a warning.
        /// </summary>
        internal static void PlayHitVfx(Vector3 pos)
        {
            var prefab = ZNetScene.instance != null
                ? ZNetScene.instance.GetPrefab("fx_crit")
                : null;
            if (prefab == null)
            {
                Plugin.Log.LogWarning("[Rift] VFX 프리팹 없음: fx_crit");
                return;
            }
            UnityEngine.Object.Instantiate(prefab, pos, Quaternion.identity);
        }
    }
}
