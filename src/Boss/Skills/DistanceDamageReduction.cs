/*
 * Lowers damage by a percentage chosen from the boss-to-player horizontal distance, using three
 * range bands from the general config.
 */
using UnityEngine;

namespace Rift.Boss.Skills;

internal static class DistanceDamageReduction
{
    internal static float Apply(float damage, Vector3 bossPos, Vector3 playerPos)
    {
        Rift.Config.GeneralConfig g = Plugin.Global.General;
        float dist = new Vector2(playerPos.x - bossPos.x, playerPos.z - bossPos.z).magnitude;
        double percent = 0.0;
        // Bands are tested nearest first, and beyond the far range no reduction applies.
        if (dist < g.DistReduceNearRange) percent = g.DistReduceNearPercent;
        else if (dist < g.DistReduceMidRange) percent = g.DistReduceMidPercent;
        else if (dist < g.DistReduceFarRange) percent = g.DistReduceFarPercent;
        // The clamp keeps the result between 0 and damage for percents outside 0–100.
        return damage * Mathf.Clamp01(1f - (float)percent / 100f);
    }
}
