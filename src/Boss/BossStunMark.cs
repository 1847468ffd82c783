/*
 * Stores a boss stun's end time in milliseconds on its ZDO under "Rift_StunUntil". Only the owning
 * peer writes it. Begin keeps whichever end is later, existing or new, so stuns extend but never
 * shorten; End resets it to 0.
 */
using Rift.Boss.Skills;

namespace Rift.Boss
{
    internal static class BossStunMark
    {
        internal const string UntilKey = "Rift_StunUntil";

        internal static void Begin(Character boss, float seconds)
        {
            var nview = boss != null ? boss.GetComponent<ZNetView>() : null;
            // Non-owners, invalid views and durations of zero or less change nothing.
            if (nview == null || !nview.IsValid() || !nview.IsOwner() || seconds <= 0f) return;
            var z = nview.GetZDO();
            z.Set(UntilKey, BossStunMath.UntilFor(PlainsSkillCommon.NowMs(), seconds, z.GetLong(UntilKey, 0L)));
        }

        internal static void End(Character boss)
        {
            var nview = boss != null ? boss.GetComponent<ZNetView>() : null;
            if (nview == null || !nview.IsValid() || !nview.IsOwner()) return;
            nview.GetZDO().Set(UntilKey, 0L);
        }
    }
}
