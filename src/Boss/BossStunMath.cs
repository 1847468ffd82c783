/*
 * Pure stun helpers with no game state: end-time merging, activity test, and a visual scale and
 * lift derived from boss height.
 */
using UnityEngine;

namespace Rift.Boss
{
    internal static class BossStunMath
    {
        internal static long UntilFor(long nowMs, float seconds, long existing)
        {
            long until = nowMs + (long)(seconds * 1000.0);
            return existing > until ? existing : until;
        }

        internal static bool IsActive(long untilMs, long nowMs) => untilMs > nowMs;

        internal static float Scale(float bossHeight)
        {
            if (bossHeight <= 0f) return 1f;
            float scale = bossHeight / 2.2f;
            // Height divided by 2.2 is clamped to [1, 6]. For example, 11 gives 5, 1.1 gives 1,
            // and 20 gives 6.
            return scale < 1f ? 1f : (scale > 6f ? 6f : scale);
        }

        internal static float Lift(float scale) => 0.35f * scale;
    }
}
