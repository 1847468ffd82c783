using System.Collections;
using UnityEngine;

namespace Rift.Boss.Skills
{
    /// <summary>
    /// The server-owned poison damage loop: every tick, arena players (spectators excepted) below the
    /// poison surface and without a support under them take a share of their max health.
    /// </summary>
    internal static class MistAscentPoison
    {
        internal static IEnumerator Loop(BossPhaseController owner, Character boss, MistAscentState st,
            AscentCfg c, float arenaCheckRadius)
        {
            // The finally block clears this flag on every exit from the loop, including the
            // ownership yield break.
            st.PoisonLoopRunning = true;
            // One WaitForSeconds is reused, so the interval is fixed when the loop starts.
            var wait = new WaitForSeconds(c.PoisonTickInterval);
            try
            {
                while (boss != null && !boss.IsDead() && (st.State == MistAscentState.Climbing || st.State == MistAscentState.Upper))
                {
                    // The wait comes first, so the first damage lands one full interval after the
                    // loop starts.
                    yield return wait;
                    // Only the boss's owner ticks the poison.
                    var nview = boss != null ? boss.GetComponent<ZNetView>() : null;
                    // Losing ownership ends this loop instead of pausing it.
                    if (nview == null || !nview.IsValid() || !nview.IsOwner()) yield break;
                    if (!st.PoisonOn) continue;
                    // The state is checked again because it can change during the wait.
                    if (st.State != MistAscentState.Climbing && st.State != MistAscentState.Upper) continue;
                    // PoisonLevel is relative to Y0, so this is the surface's world height.
                    float level = st.Y0 + st.PoisonLevel(PlainsSkillCommon.NowMs());
                    var arena = MountainSkillCommon.FindArena(boss.transform.position);
                    foreach (var p in MistSkillCommon.ArenaPlayers(boss, arena, arenaCheckRadius))
                    {
                        if (Session.SpectateController.IsSpectator(p)) continue;
                        var pos = p.transform.position;
                        // Standing exactly at the surface height counts as above it.
                        if (pos.y >= level || st.Supports(c, pos)) continue;   // above the surface, or on a support
                        Hit(boss, nview, p, c.PoisonTickPercent, c.PoisonUseReduction);
                    }
                }
            }
            finally { st.PoisonLoopRunning = false; }
        }

        // The tick hit: a share of max health, undodgeable and unblockable, optionally reduced by distance;
        // a floor-wave effect is broadcast at the player's feet.
        internal static void Hit(Character boss, ZNetView nview, Player player, double percentOfMaxHealth,
            bool useDistanceReduction)
        {
            if (player == null || player.IsDead()) return;
            if (!SwampSkillCommon.SameLevel(boss.transform.position, player.transform.position)) return;
            // Example: 0.05 × 200 max health = 10 damage per tick.
            float dmg = player.GetMaxHealth() * (float)percentOfMaxHealth;
            if (useDistanceReduction)
                dmg = DistanceDamageReduction.Apply(dmg, boss.transform.position, player.transform.position);
            var hit = new HitData(dmg) { m_dodgeable = false, m_blockable = false, m_point = player.transform.position };
            hit.SetAttacker(boss);
            player.Damage(hit);
            // Ground ring effect at the player's feet (the shared floor-wave RPC).
            nview.InvokeRPC(ZNetView.Everybody, "Rift_FloorWaveHitVfx", player.transform.position + Vector3.up * 0.3f);
        }
    }
}
