using System;
using System.Collections.Generic;
using Rift.Arena;
using Rift.Boss.Skills;
using UnityEngine;
using static Rift.Boss.Skills.SwampSkillCommon;

namespace Rift.Boss.Raid
{
    // ====================================================================
    // ===== 레이드 던전 기믹 시스템 — 감독자 순수 판정 ==================
    // ====================================================================
    internal static class RaidGimmickUtil
    {
        // 라운드·개인 판정·슬롯 안 체크포인트의 호스트 전제(감독자 Run 과 같은 판정).
        internal static bool HostAlive(RaidGimmickContext ctx)
            => ctx.Boss != null && !ctx.Boss.IsDead()
                && ctx.Nview != null && ctx.Nview.IsValid() && ctx.Nview.IsOwner();

        // 레이드 몬스터 후보 판정: 플레이어·테임·보스·BossPhaseController 보유 몬스터 제외,
        // MonsterAI 가 켜져 있어야 한다.
        internal static bool IsRaidMonster(Character c, Character boss)
        {
            // Dead, player, tamed and boss characters are excluded, and so is the boss itself.
            if (c == null || c == boss || c.IsDead() || c.IsPlayer() || c.IsTamed() || c.IsBoss()) return false;
            if (c.GetComponent<BossPhaseController>() != null) return false;
            var ai = c.GetComponent<MonsterAI>();
            return ai != null && ai.enabled;
        }

        internal static void Shuffle<T>(List<T> list)
        {
            for (int i = list.Count - 1; i > 0; i--)
            {
                // The upper bound is exclusive, so i+1 lets an element stay in place. This is a
                // Fisher–Yates shuffle.
                int j = UnityEngine.Random.Range(0, i + 1);
                T tmp = list[i]; list[i] = list[j]; list[j] = tmp;
            }
        }

        /// <summary>
        /// True for a present, living player.
        /// </summary>
        internal static bool Valid(Player p) => p != null && !p.IsDead();
    }
}
