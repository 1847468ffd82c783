/*
 * Reports whether the player has any status effect whose object name or m_name contains the token
 * in any letter case; a null player or SEMan gives false.
 */
namespace Rift.Session;

// 이름에 'royalty'가 들어간 상태 효과가 걸려 있는지 검사한다.
internal static class RoyaltyGuard
{
    private const string Token = "royalty";

    internal static bool IsRoyal(Player player)
    {
        SEMan seman = player != null ? player.GetSEMan() : null;
        if (seman == null)
        {
            return false;
        }
        foreach (StatusEffect effect in seman.GetStatusEffects())
        {
            if (effect == null)
            {
                continue;
            }
            // Both the Unity object name and m_name are checked; Matches skips null or empty
            // names.
            if (Matches(effect.name) || Matches(effect.m_name))
            {
                return true;
            }
        }
        return false;
    }

    private static bool Matches(string text) => !string.IsNullOrEmpty(text) && text.IndexOf(Token, System.StringComparison.OrdinalIgnoreCase) >= 0;
}
