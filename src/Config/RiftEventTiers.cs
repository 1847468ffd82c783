/*
 * Maps region names typed by the user to canonical tier ids and reports which tiers are loaded and
 * enabled. TryResolve trims the input and matches it case-insensitively against an alias table of
 * full names, short forms and the numbers 1 to 8, while IsEnabled looks the id up in the plugin's
 * loaded tier list.
 */
using System;
using System.Collections.Generic;

namespace Rift.Config
{
    // 지역 인자를 티어 id로 해석한다.
    internal static class RiftEventTiers
    {
        /// <summary>
        /// Gives the supported ids joined with commas, for use in messages.
        /// </summary>
        internal static string RegionList { get { return string.Join(", ", Supported); } }

        internal static List<string> Options()
        {
            // Returns a new list, so callers cannot change Supported.
            return new List<string>(Supported);
        }

        internal static bool TryResolve(string input, out string tierId)
        {
            tierId = null;
            // For example, " BF " trims to "BF" and resolves to blackforest. Null, empty or
            // unknown input returns false, and tierId is left null.
            return !string.IsNullOrEmpty(input) && Aliases.TryGetValue(input.Trim(), out tierId);
        }

        internal static bool IsPlanned(string input)
        {
            return !string.IsNullOrEmpty(input) && Planned.Contains(input.Trim());
        }

        internal static bool IsEnabled(string tierId)
        {
            // Returns false when no tier list is loaded, no tier has this id, or the tier is
            // disabled.
            TierConfig tier = Plugin.Tiers?.Find(t => t.TierId == tierId);
            return tier != null && tier.Enabled;
        }

        private static readonly string[] Supported = { "meadows", "blackforest", "swamp",
            "mountain", "plains", "mistlands", "ashlands", "deepnorth" };

        /// <summary>
        /// Uses a case-insensitive comparer, so "Mist" and "MIST" both resolve to mistlands.
        /// </summary>
        private static readonly Dictionary<string, string> Aliases =
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { "meadows", "meadows" }, { "meadow", "meadows" }, { "medow", "meadows" }, { "1", "meadows" },
            { "blackforest", "blackforest" }, { "bf", "blackforest" }, { "forest", "blackforest" }, { "2", "blackforest" },
            { "swamp", "swamp" }, { "3", "swamp" },
            { "mountain", "mountain" }, { "mt", "mountain" }, { "4", "mountain" },
            { "plains", "plains" }, { "5", "plains" },
            { "mistlands", "mistlands" }, { "mist", "mistlands" }, { "6", "mistlands" },
            { "ashlands", "ashlands" }, { "ash", "ashlands" }, { "7", "ashlands" },
            { "deepnorth", "deepnorth" }, { "dn", "deepnorth" }, { "north", "deepnorth" }, { "8", "deepnorth" }
        };

        private static readonly HashSet<string> Planned = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    }
}
