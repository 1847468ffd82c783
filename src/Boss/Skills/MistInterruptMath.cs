/*
 * Holds the interrupt arithmetic with no Unity state: InterruptCfg reads the tunables once from a
 * phase-params dictionary with defaults, and MistInterruptMath turns them into a damage target, a
 * per-role gauge weight, a clamped progress fraction, a reached test and the failure hit.
 */
using System;
using Rift.Config;
using UnityEngine;

namespace Rift.Boss.Skills
{
    // 순수 차단 수식.
    internal sealed class InterruptCfg
    {
        internal readonly float CastSeconds;
        internal readonly float StaggerSeconds;
        internal readonly double PercentPerPlayer;
        internal readonly double PercentSolo;
        internal readonly double DealerWeight;
        internal readonly double FailPercent;
        internal readonly double FailHealPercent;
        internal readonly double SoloFailCapPercent;
        /// <summary>
        /// Delegates to the dictionary constructor with null.
        /// </summary>
        internal InterruptCfg() : this(null) {}
        internal InterruptCfg(System.Collections.Generic.Dictionary<string, object> p)
        {
            CastSeconds = (float)RiftJson.GetNum(p, "interruptCastSeconds", 10);
            StaggerSeconds = (float)RiftJson.GetNum(p, "interruptStaggerSeconds", 5);
            PercentPerPlayer = RiftJson.GetNum(p, "interruptPercentPerPlayer", 0.008);
            PercentSolo = RiftJson.GetNum(p, "interruptPercentSolo", 0.01);
            DealerWeight = RiftJson.GetNum(p, "dealerGaugeWeight", 1.5);
            FailPercent = RiftJson.GetNum(p, "interruptFailPercent", 0.25);
            FailHealPercent = RiftJson.GetNum(p, "interruptFailHealPercent", 0.02);
            SoloFailCapPercent = RiftJson.GetNum(p, "soloInterruptFailCapPercent", 0.4);
        }
    }
    internal static class MistInterruptMath
    {
        internal static double TargetDamage(double maxHealth, int players, double perPlayer, double solo)
        {
            if (maxHealth <= 0 || players <= 0) return 0;
            // Solo uses a flat fraction and groups scale per head: max 100000 with 4 players at
            // 0.008 gives 3200, solo at 0.01 gives 1000. Zero health or no players yields 0.
            return maxHealth * (players == 1 ? solo : perPlayer * players);
        }
        internal static double Weight(int roleCode, double dealerWeight)
        {
            // Role code 2 counts with dealerWeight, floored at 0; every other role counts 1.
            return roleCode == 2 ? Math.Max(0, dealerWeight) : 1d;
        }
        internal static double Progress(double gauge, double target)
        {
            if (target <= 0) return 0;
            double value = gauge / target;
            // A zero target reports 0, and the ratio is clamped to 0..1: gauge 1600 of 3200 gives
            // 0.5.
            return double.IsNaN(value) ? 0 : Math.Max(0, Math.Min(1, value));
        }
        /// <summary>
        /// Requires a positive target, so a zero target is never reached.
        /// </summary>
        internal static bool Reached(double gauge, double target) { return target > 0 && gauge >= target; }
        internal static double FailHit(double pct, bool solo, double healthRatio, double soloCap)
        {
            // Solo failures go through MistPincerMath.SoloCap with the player's health ratio;
            // group failures use pct unchanged.
            return solo ? MistPincerMath.SoloCap(pct, healthRatio, soloCap) : pct;
        }
    }
}
