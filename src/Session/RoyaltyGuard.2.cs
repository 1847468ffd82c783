/*
 * Returns true when any active status effect on the player has "royalty" anywhere in its object
 * name or its m_name, compared case-insensitively.
 */
namespace Rift.Session
{
    /// <summary>
    /// 이름에 "royalty"가 들어간 상태이상을 가졌는지 판정한다.
    /// 복제본도 잡아내도록 name과 m_name을 대소문자 무시로 검사한다.
    /// </summary>
    internal static class RoyaltyGuard
    {
        private const string Token = "royalty";

        internal static bool IsRoyal(Player player)
        {
            // A null player or a missing status effect manager yields false.
            SEMan se = player != null ? player.GetSEMan() : null;
            if (se == null)
            {
                return false;
            }
            foreach (StatusEffect status in se.GetStatusEffects())
            {
                // Null entries in the effect list are skipped, not treated as matches.
                if (status == null)
                {
                    continue;
                }
                if (Matches(status.name) || Matches(status.m_name))
                {
                    return true;
                }
            }
            return false;
        }

        private static bool Matches(string text)
        {
            return !string.IsNullOrEmpty(text)
                && text.IndexOf(Token, System.StringComparison.OrdinalIgnoreCase) >= 0;
        }
    }
}
