/*
 * Turns a skill's distance-tier config into a sorted list of damage percentages and looks up the
 * percent for a given distance from the boss. ParseTiers builds the list once and can override its
 * percents by index from a difficulty tier's array; GetPercentForDistance reads the list for each
 * hit.
 */
using System;
using System.Collections.Generic;
using Rift.Config;
namespace Rift.Boss.Skills
{
    internal static class WaveDamage
    {
        internal struct Tier
        {
            public float MaxDistance;
            public double DamagePercent;
        }

        /// <summary>
        /// Entries that are not maps are skipped, and an entry without a numeric maxDistance
        /// becomes an unbounded tier. With no valid entries, a single unbounded tier at
        /// fallbackFlatPercent is returned, so the list is never empty.
        /// </summary>
        internal static List<Tier> ParseTiers(
            Dictionary<string, object> p, double fallbackFlatPercent,
            TierConfig tier)
        {
            var tiers = new List<Tier>();
            foreach (var obj in RiftJson.GetArr(p, "distanceDamageTiers"))
            {
                if (!(obj is Dictionary<string, object> tierMap))
                    continue;
                var hasMax = tierMap.TryGetValue("maxDistance", out var max) && max is double;
                tiers.Add(new Tier
                {
                    MaxDistance = hasMax ? (float)(double)max : float.MaxValue,
                    DamagePercent = RiftJson.GetNum(tierMap, "damagePercent", fallbackFlatPercent),
                });
            }
            if (tiers.Count == 0)
            {
                tiers.Add(new Tier { MaxDistance = float.MaxValue, DamagePercent = fallbackFlatPercent });
                return tiers;
            }
            // Overrides apply after sorting, so tierPercents[0] replaces the nearest tier. Surplus
            // entries on either side are ignored; for example, three tiers with two overrides keep
            // the third tier's own percent.
            tiers.Sort((a, b) => a.MaxDistance.CompareTo(b.MaxDistance));
            var tierPercents = tier != null ? tier.WaveDamagePercents : null;
            if (tierPercents != null && tierPercents.Length > 0)
            {
                Tier entry;
                for (var i = 0; i < tiers.Count && i < tierPercents.Length; i++)
                {
                    entry = tiers[i];
                    tiers[i] = new Tier { MaxDistance = entry.MaxDistance, DamagePercent = tierPercents[i] };
                }
            }
            Plugin.Log.LogInfo($"[Rift] 웨이브 피해율 적용({tier?.TierId}): " + string.Join(", ", tiers.ConvertAll(t =>
                $"{(t.MaxDistance >= float.MaxValue ? "inf" : t.MaxDistance.ToString("0"))}m={t.DamagePercent:P0}").ToArray()));
            return tiers;
        }

        /// <summary>
        /// Returns the first tier whose MaxDistance is at least distance: with tiers at 5 m and 10
        /// m, a distance of 7 m gets the 10 m tier. Beyond every bound it uses the last tier.
        /// </summary>
        internal static double GetPercentForDistance(List<Tier> tiers, float distance)
        {
            foreach (var tier in tiers)
                if (distance <= tier.MaxDistance)
                    return tier.DamagePercent;
            return tiers[tiers.Count - 1].DamagePercent;
        }
    }
}
