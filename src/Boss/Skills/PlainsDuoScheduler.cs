/*
 * Alternates two optional two-player gimmicks on the boss's owning peer until the boss dies or
 * ownership is lost. It idles while both gimmicks are off or the arena is not a paired two-player
 * one. It also idles while the chosen gimmick is not yet ready, its gap since the last run has not
 * passed, or lava is active.
 */
using System.Collections;
using Rift.Arena;
using Rift.Config;
using UnityEngine;

namespace Rift.Boss.Skills;

// 불씨 전령 / 연쇄 속박 스케줄러. 2인 파티 아레나에서 두 기믹을 번갈아 하나씩 돌린다.
internal static class PlainsDuoScheduler
{
    internal static bool Configured(TierConfig tier) =>
        tier != null && (tier.EmberRelay is { Present: true } || tier.ChainedBond is { Present: true });

    internal static IEnumerator Run(BossPhaseController owner, Character boss, TierConfig tier)
    {
        var nview = boss != null ? boss.GetComponent<ZNetView>() : null;
        if (nview == null) yield break;
        var ember = tier.EmberRelay;
        var chain = tier.ChainedBond;
        var t0 = Time.time;
        var readyAt = new[] { t0 + (float)ember.FirstDelay, t0 + (float)chain.FirstDelay };  // 0: 전령, 1: 속박
        var lastEnd = float.NegativeInfinity;
        var last = -1;
        while (boss != null && !boss.IsDead() && nview.IsValid() && nview.IsOwner())
        {
            var enabled = new[] { ember.Present && ember.Enabled, chain.Present && chain.Enabled };
            if (!enabled[0] && !enabled[1]) { yield return new WaitForSeconds(1f); continue; }
            var arena = MountainSkillCommon.FindArena(boss.transform.position);
            if (arena == null || !arena.IsParty2() || PlainsSkillCommon.Pair(arena) == null)
            { yield return new WaitForSeconds(1f); continue; }

            // The first pick takes whichever enabled gimmick is ready sooner, with ember winning a
            // tie. Later picks switch to the other gimmick if it is enabled and otherwise repeat.
            // The pick is always an enabled gimmick because the both-off case is handled above.
            int g;
            if (last < 0)
                g = enabled[1] && (!enabled[0] || readyAt[0] > readyAt[1]) ? 1 : 0;
            else
                g = enabled[1 - last] ? 1 - last : last;
            var gap = g == 0 ? ember.GapSeconds : chain.GapSeconds;
            var now = Time.time;
            if (now < readyAt[g] || now < lastEnd + (float)gap || owner.Hazards.LavaActive)
            { yield return new WaitForSeconds(0.5f); continue; }

            owner.Hazards.BusyUntil = now + 60f;
            try
            {
                if (g == 0) yield return EmberRelaySkill.Run(owner, boss, nview, arena, ember);
                else yield return ChainedBondSkill.Run(owner, boss, nview, arena, chain);
            }
            finally { owner.Hazards.BusyUntil = 0f; }
            lastEnd = Time.time;
            // Readiness counts from the end of a run, so a chain run ending at 200 s with Interval
            // 90 is ready again at 290 s.
            readyAt[g] = Time.time + (float)(g == 0 ? ember.Interval : chain.Interval);
            last = g;
        }
    }
}
