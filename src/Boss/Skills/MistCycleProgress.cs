/*
 * Broadcasts phase cycle progress through a boss network event. Send reports how many of the 8
 * steps are done, encodes the phase together with the step total in one float, and places the
 * event at the arena or upper-deck center. Clear sends -1 to remove the display. Both return early
 * unless the caller owns a valid network view, so only the owner broadcasts.
 */
using Rift.Arena;
using UnityEngine;

namespace Rift.Boss.Skills
{
    // 사이클 진행도 방송
    internal static class MistCycleProgress
    {
        /// <summary>
        /// Event type shared by Send and Clear, so receivers handle both on one channel.
        /// </summary>
        internal const int EventType = 52;
        internal const int TotalSteps = 8;

        internal static void Send(BossPhaseController owner, Character boss, int done, int phase = 2)
        {
            ZNetView nview = boss != null ? boss.GetComponent<ZNetView>() : null;
            if (nview == null || !nview.IsValid() || !nview.IsOwner()) return;
            // The last argument packs phase and total as phase × 100 + 8, for example 408 for
            // phase 4, and done is clamped to 0..8.
            MistSkillCommon.Evt(nview, Mathf.Clamp(done, 0, TotalSteps), EventType, Center(owner, boss), phase * 100 + TotalSteps);
        }

        internal static void Clear(BossPhaseController owner, Character boss)
        {
            ZNetView nview = boss != null ? boss.GetComponent<ZNetView>() : null;
            if (nview == null || !nview.IsValid() || !nview.IsOwner()) return;
            // A done value of -1 marks the display as cleared.
            MistSkillCommon.Evt(nview, -1, EventType, Center(owner, boss), 0f);
        }

        private static Vector3 Center(BossPhaseController owner, Character boss)
        {
            // On the upper level the event sits at the ascent center, raised to Y0 plus the
            // configured BossTop.
            if (MistLevel.TryUpper(boss, out MistAscentState st, out AscentCfg asc))
                return new Vector3(st.Center.x, st.Y0 + asc.BossTop, st.Center.z);
            ArenaLifecycleComponent a = MountainSkillCommon.FindArena(boss.transform.position);
            Vector3 c = a != null ? a.transform.position : boss.transform.position;
            return new Vector3(c.x, MistLevel.BaseY(owner, a, boss), c.z);
        }
    }
}
