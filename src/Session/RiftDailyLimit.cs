/*
 * Enforces a per-tier cooldown in in-game days, kept separately for solo and duo. The last use day
 * is stored as a number string in the player's custom data. MarkUsedToday writes the current day,
 * and CanUseToday compares the current day with the stored one.
 */
namespace Rift.Session;

internal static class RiftDailyLimit
{
    private const string KeyPrefix = "RiftLastUseDay_";
    private const string DuoKeyPrefix = "RiftLastUseDayDuo_";

    private static string Key(string tierId, bool duo) => (duo ? DuoKeyPrefix : KeyPrefix) + tierId;

    internal static bool CanUseToday(Player player, string tierId, bool duo)
    {
        // A value of zero or below turns the limit off.
        int cooldownDays = Plugin.Global.General.CooldownDays;
        if (cooldownDays <= 0)
        {
            return true;
        }

        int today = EnvMan.instance.GetCurrentDay();
        bool allowed;
        if (!TryGetLastUseDay(player, tierId, duo, out int lastDay))
        {
            allowed = true;
        }
        else if (lastDay > today)
        {
            // A record that is later than today is treated like no record.
            allowed = true; // 오늘보다 뒤인 기록은 차단 근거로 쓰지 않는다
        }
        else
        {
            // Example: cooldown 1 and last use 10 allow day 11 (1 ≥ 1) and block day 10 (0). The
            // long cast keeps the subtraction from overflowing.
            allowed = (long)today - lastDay >= cooldownDays;
        }
        // The record is read a second time only for the log text.
        Plugin.Log.LogInfo($"[Rift] 일일 제한 판정: tier={tierId} 모드={(duo ? "2인" : "1인")} 오늘={today} 마지막 사용={(TryGetLastUseDay(player, tierId, duo, out int shown) ? shown.ToString() : "없음")} 대기일수={cooldownDays} -> {(allowed ? "사용 가능" : "차단")}");
        return allowed;
    }

    internal static void MarkUsedToday(Player player, string tierId, bool duo)
    {
        if (player == null || player.m_customData == null)
        {
            return;
        }
        player.m_customData[Key(tierId, duo)] = EnvMan.instance.GetCurrentDay().ToString();
    }

    private static bool TryGetLastUseDay(Player player, string tierId, bool duo, out int lastDay)
    {
        lastDay = 0;
        if (player == null || player.m_customData == null)
        {
            return false;
        }
        // A missing or non-numeric value returns false, which counts as never used.
        return player.m_customData.TryGetValue(Key(tierId, duo), out string value)
            && int.TryParse(value, out lastDay);
    }
}
