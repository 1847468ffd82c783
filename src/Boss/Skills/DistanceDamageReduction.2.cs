using Rift.Config;
using UnityEngine;

namespace Rift.Boss.Skills
{
    /// <summary>
    /// 거리에 따른 보스 피해 감소. 보스가 받는 피해에 적용되는 기본값.
    ///
    /// 배율 = clamp01(1 − 감소% ÷ 100)
    ///
    /// 거리: 수평 거리만 사용한다. 가장 먼 구간 밖에서는 감소가 없다.
    /// </summary>
    internal static class DistanceDamageReduction
    {
        internal static float Apply(float damage, Vector3 bossPos, Vector3 playerPos)
        {
            GeneralConfig cfg = Plugin.Global.General;
            float dist = new Vector2(playerPos.x - bossPos.x, playerPos.z - bossPos.z).magnitude;

            double percent = 0;
            // Bands are checked nearest first, so each range must exceed the previous one for the
            // later bands to apply.
            if (dist < cfg.DistReduceNearRange) percent = cfg.DistReduceNearPercent;
            else if (dist < cfg.DistReduceMidRange) percent = cfg.DistReduceMidPercent;
            else if (dist < cfg.DistReduceFarRange) percent = cfg.DistReduceFarPercent;

            // Clamp01 keeps the multiplier within 0..1, e.g. 40% gives 0.6 and 150% gives 0.
            return damage * Mathf.Clamp01(1f - (float)percent / 100f);
        }
    }
}
