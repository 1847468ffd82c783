namespace Rift.Altar;

using System.Collections.Generic;
using Rift.Config;

/// <summary>
/// 관문 티어 해금 규칙.
/// </summary>
internal static class LevelCapRules
{
    /// <summary>해금 레벨 판정.</summary>
    internal static bool IsBreakthroughLevel(int max, int level)
    {
        if (max <= 0)
        {
            return true; // 상한 없는 티어는 항상 해금
        }

        if (level <= 0)
        {
            return false; // 레벨을 알 수 없으면 미해금
        }

        return level >= max;
    }

    /// <summary>
    /// 돌파 판정.
    /// duo: MaxPlayerLevel에 도달하면 돌파.
    /// 그 밖: min 이상이면 돌파.
    /// </summary>
    internal static bool IsBreakthrough(bool duo, int min, int max, int level)
    {
        if (duo)
        {
            return IsBreakthroughLevel(max, level);
        }

        // Without duo, max ≤ 0 means no cap, the same as IsBreakthroughLevel.
        if (max <= 0)
        {
            return true;
        }

        if (level <= 0)
        {
            return false;
        }

        // Example: min 20, max 30, level 25 counts as broken here, while duo needs level 30.
        return min <= 0 || level >= min;
    }

    /// <summary>
    /// 적용 상한 = 유효한 (미돌파) 관문 중 가장 낮은 MaxPlayerLevel. 없으면 0(상한 없음).
    /// broken이 null이면 관문 전부를 유효로 본다.
    /// gates: TierId와 MaxPlayerLevel. broken: 이미 돌파한 TierId 집합. gateTierId에 적용 관문(가장 낮은 것)을 담는다.
    /// </summary>
    internal static int Compute(IEnumerable<(string TierId, int Max)> gates, ISet<string> broken, out string gateTierId)
    {
        gateTierId = string.Empty;
        var best = 0;
        if (gates == null)
        {
            return 0;
        }

        foreach (var (tierId, max) in gates)
        {
            // && binds tighter than ||. A gate is skipped when max ≤ 0, or when broken is non-null
            // and contains it.
            if (max <= 0 || broken != null && broken.Contains(tierId))
            {
                continue; // 0은 상한 없음. 돌파한 관문은 제외
            }

            // best == 0 means no gate has been taken yet. Example: gates (A,20), (B,35), (C,50)
            // with A broken give 35 and B.
            if (best == 0 || max < best)
            {
                best = max;
                gateTierId = tierId;
            }
        }

        return best;
    }

    /// <summary>
    /// 레벨을 함께 보는 적용 상한 = 미돌파 관문 중 level이 넘지 않은 것의 가장 낮은 MaxPlayerLevel.
    /// broken이 null이면 관문 전부를 유효로 본다.
    /// level이 0이면 레벨로 관문을 건너뛰지 않는다.
    /// </summary>
    internal static int Compute(IEnumerable<(string TierId, int Max)> gates, ISet<string> broken, int level, out string gateTierId)
    {
        gateTierId = string.Empty;
        var best = 0;
        if (gates == null)
        {
            return 0;
        }

        foreach (var (tierId, max) in gates)
        {
            if (max <= 0 || broken != null && broken.Contains(tierId))
            {
                continue; // 0은 상한 없음. 돌파한 관문은 제외
            }

            // The test is > and not >=, so a player exactly at max still faces that gate. Example:
            // level 35 with gates 20, 35, 50 skips 20 and returns 35.
            if (level > 0 && level > max)
            {
                continue; // 이미 해금된 관문. 더 높은 관문을 검사한다
            }

            if (best == 0 || max < best)
            {
                best = max;
                gateTierId = tierId;
            }
        }

        return best;
    }

    /// <summary>Enabled이고 MaxPlayerLevel이 0보다 큰 관문 목록.</summary>
    internal static List<(string TierId, int Max)> GatesFrom(IEnumerable<TierConfig> tiers)
    {
        var gates = new List<(string, int)>();
        if (tiers == null)
        {
            return gates;
        }

        foreach (var tier in tiers)
        {
            if (tier != null && tier.Enabled && tier.MaxPlayerLevel > 0)
            {
                gates.Add((tier.TierId, tier.MaxPlayerLevel));
            }
        }

        return gates;
    }
}
