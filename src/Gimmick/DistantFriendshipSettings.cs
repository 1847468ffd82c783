/*
 * Three parallel lookups, each returning the section from the first tier whose TierId equals the
 * given id and whose section is non-null. When there is no match or no tier list, each returns its
 * own default instance. A null tierId matches only a tier whose TierId is also null.
 */
using Rift.Config;

namespace Rift.Gimmick;

/// <summary>티어별 멀리한 우정 설정. 해당 티어 설정이 없으면 기본값.</summary>
internal static class DistantFriendshipSettings
{
    /// <summary>
    /// The same default object is handed to every caller, so a change made to it would affect all
    /// of them.
    /// </summary>
    private static readonly DistantFriendshipConfig Fallback = new DistantFriendshipConfig();

    internal static DistantFriendshipConfig Get(string tierId)
    {
        if (Plugin.Tiers != null)
        {
            foreach (TierConfig tier in Plugin.Tiers)
                if (tier.TierId == tierId && tier.DistantFriendship != null) return tier.DistantFriendship;
        }
        return Fallback;
    }
}

/// <summary>티어별 불씨 릴레이 설정. 해당 티어 설정이 없으면 기본값.</summary>
internal static class EmberRelaySettings
{
    private static readonly EmberRelayConfig Fallback = new EmberRelayConfig();

    internal static EmberRelayConfig Get(string tierId)
    {
        if (Plugin.Tiers != null)
        {
            foreach (TierConfig tier in Plugin.Tiers)
                if (tier.TierId == tierId && tier.EmberRelay != null) return tier.EmberRelay;
        }
        return Fallback;
    }
}

/// <summary>티어별 사슬 결속 설정. 해당 티어 설정이 없으면 기본값.</summary>
internal static class ChainedBondSettings
{
    private static readonly ChainedBondConfig Fallback = new ChainedBondConfig();

    internal static ChainedBondConfig Get(string tierId)
    {
        if (Plugin.Tiers != null)
        {
            foreach (TierConfig tier in Plugin.Tiers)
                if (tier.TierId == tierId && tier.ChainedBond != null) return tier.ChainedBond;
        }
        return Fallback;
    }
}
