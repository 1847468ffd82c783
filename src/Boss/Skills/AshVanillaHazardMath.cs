/*
 * Classifies hazards that use vanilla objects and meters their damage. Names decide whether a
 * hazard is Fader-made or a meteor, and which kind it is: floor, meteor or breath. IsHazard
 * decides whether a hit should count, using its owner. Percent picks the configured value for the
 * kind, and Amount gives each hit's share, limited by a cooldown and by the cap left.
 */
using System;

namespace Rift.Boss.Skills
{
    internal static class AshVanillaHazardMath
    {
        internal const string FaderPrefix = "Fader_";

        internal static bool IsFaderName(string name)
        {
            // The prefix match is case-sensitive, unlike the meteor checks.
            return name != null && name.StartsWith(FaderPrefix, StringComparison.Ordinal);
        }

        internal static bool IsMeteorName(string name)
        {
            return name != null && (name.StartsWith("projectile_meteor", StringComparison.OrdinalIgnoreCase) || name.StartsWith("Fader_Meteor", StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Breath is tested before meteor, so a chain containing both words is a Breath. Null and
        /// unmatched names fall back to Floor.
        /// </summary>
        internal static VanillaHazardKind Classify(string nameChain)
        {
            if (nameChain == null)
            {
                return VanillaHazardKind.Floor;
            }
            if (nameChain.IndexOf("flamebreath", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return VanillaHazardKind.Breath;
            }
            if (nameChain.IndexOf("meteor", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return VanillaHazardKind.Meteor;
            }
            return VanillaHazardKind.Floor;
        }

        /// <summary>
        /// A player-owned object counts only when it has a Fader name and was cast recently. Any
        /// other object counts when it has a Fader name or its owner is the ash boss.
        /// </summary>
        internal static bool IsHazard(bool nameFader, bool hasOwner, bool ownerIsPlayer, bool ownerIsAshBoss, bool castRecent)
        {
            if (hasOwner && ownerIsPlayer)
            {
                return nameFader && castRecent;
            }
            return nameFader || ownerIsAshBoss;
        }

        internal static double Percent(VanillaHazardKind kind, double floor, double meteor, double breath)
        {
            switch (kind)
            {
                case VanillaHazardKind.Breath:
                    return breath;
                case VanillaHazardKind.Meteor:
                    return meteor;
                default:
                    return floor;
            }
        }

        internal static double Cooldown(double hitInterval)
        {
            // The cooldown never drops below 0.5 s.
            return hitInterval > 0.5 ? hitInterval : 0.5;
        }

        internal static double Amount(double now, double last, double total, double cooldown, double percent, double cap)
        {
            // Returns 0 until the cooldown has passed since the last hit. Otherwise it gives the
            // percent, trimmed to what is left of the cap. Example: percent 5, cap 20, total 18 →
            // 2.
            if (percent <= 0.0 || now - last < cooldown)
            {
                return 0.0;
            }
            double remaining = cap - total;
            if (remaining <= 1e-9)
            {
                return 0.0;
            }
            return percent < remaining ? percent : remaining;
        }
    }
}
