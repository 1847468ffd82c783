/*
 * Enforces a per-tier cooldown in in-game days between rift uses. The current world day is stored
 * as text in the player's custom data under a key made of a prefix and the tier ID. CanUseToday
 * reads that day and compares it with today, and MarkUsedToday overwrites it with today.
 */
using UnityEngine;

namespace Rift.Session
{
    /// <summary>
    /// 이용권 사용(진입) 빈도 제한: 사용 후 N일 대기, N=0이면 무제한.
    /// Player m_customData에 티어별 마지막 사용일(EnvMan currentDay)을 기록한다.
    /// </summary>
    internal static class RiftDailyLimit
    {
        private const string KeyPrefix = "RiftLastUseDay_";

        internal static bool CanUseToday(Player player, string tierId)
        {
            int cooldownDays = Plugin.Global.General.CooldownDays;
            if (cooldownDays <= 0)
            {
                return true;
            }
            int today = EnvMan.instance.GetCurrentDay();
            bool hasLastDay = TryGetLastUseDay(player, tierId, out int lastDay);
            bool allowed;
            if (!hasLastDay)
            {
                allowed = true;
            }
            else if (lastDay > today)
            {
                // 마지막 사용일이 오늘보다 뒤 = 월드 시간을 되돌렸거나 비정상 값. 차단하지 않는다.
                allowed = true;
            }
            else
            {
                // Use is allowed once the full cooldown has passed. With a 2-day cooldown and use
                // on day 10, days 10 and 11 are blocked and day 12 is allowed.
                allowed = today - lastDay >= cooldownDays;
            }
            Plugin.Log.LogInfo($"[Rift] 일일 제한 판정: tier={tierId} 오늘={today} 마지막 사용={(hasLastDay ? lastDay.ToString() : "없음")} 대기일수={cooldownDays} -> {(allowed ? "사용 가능" : "차단")}");
            return allowed;
        }

        internal static void MarkUsedToday(Player player, string tierId)
        {
            if (player == null || player.m_customData == null)
            {
                return;
            }
            player.m_customData[KeyPrefix + tierId] = EnvMan.instance.GetCurrentDay().ToString();
        }

        private static bool TryGetLastUseDay(Player player, string tierId, out int lastDay)
        {
            lastDay = 0;
            if (player == null || player.m_customData == null)
            {
                return false;
            }
            // A missing or unparsable value counts as never used, so the player is let in.
            return player.m_customData.TryGetValue(KeyPrefix + tierId, out string raw) && int.TryParse(raw, out lastDay);
        }
    }
}
