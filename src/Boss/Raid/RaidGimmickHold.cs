using System;
using System.Collections;
using System.Collections.Generic;
using Rift.Arena;
using Rift.Boss.Skills;
using Rift.Config;
using UnityEngine;
using static Rift.Boss.Skills.SwampSkillCommon;

namespace Rift.Boss.Raid
{
    // ====================================================================
    // === 레이드 기믹 중간 슬롯 공용 판정 (HoldOnPhase1 전용) ============
    // --------------------------------------------------------------------
    // 아레나의 GimmickHoldCsv 로 트리거별 보류 여부를 읽고, 페이즈 스킬 종료 대기를 제공한다.
    // ====================================================================
    internal static class RaidGimmickHold
    {
        /// <summary>
        /// The unit is seconds.
        /// </summary>
        internal const float MaxHoldSeconds = 10f;          // 잠긴 시간 내 보고가 없으면 페이즈를 진행한다(멈춤 금지 원칙).
        internal const float PhaseSkillWaitSeconds = 20f;   // 보스가 멈춰 있어도 이 시간을 넘기지 않는다.
        internal const float PhaseSkillIdleSeconds = 1f;    // 스킬이 이 시간 동안 조용하면 "끝난 것"으로 본다.

        // 트리거 i 의 보류 플래그 목록. 이벤트 아레나에서만 읽고, 그 외에는 빈 목록.
        private static List<bool> ReadHolds(ArenaLifecycleComponent arena)
        {
            var list = new List<bool>();
            if (arena == null || !arena.IsEvent()) return list;
            string csv = arena.GimmickHoldCsv;
            if (string.IsNullOrEmpty(csv)) return list;
            foreach (var part in csv.Split(','))
                list.Add(part.Trim() == "1");
            return list;
        }

        internal static bool ShouldHold(Character boss, ZNetView nview)
        {
            var zdo = nview != null ? nview.GetZDO() : null;
            if (boss == null || zdo == null) return false;
            var arena = MountainSkillCommon.FindArena(boss.transform.position);
            var holds = ReadHolds(arena);
            // A null arena yields an empty list here, so arena is never dereferenced below.
            if (holds.Count == 0) return false;
            int idx = zdo.GetInt(RaidGimmickDirector.IdxKey, 0);
            if (idx >= holds.Count || !holds[idx]) return false;
            var ratios = RaidGimmickConfig.ParseRatios(arena.GimmickHpCsv);
            // True only when this trigger is flagged and HP is at or below its ratio.
            return idx < ratios.Count && boss.GetHealthPercentage() <= ratios[idx];
        }

        // 트리거 triggerIndex 가 보류 목록에 있고 보류 플래그가 꺼져 있으면 중간 슬롯으로 본다.
        internal static bool IsMidSlot(ArenaLifecycleComponent arena, int triggerIndex)
        {
            var holds = ReadHolds(arena);
            // Triggers past the end of the list are never mid slots.
            return triggerIndex >= 0 && triggerIndex < holds.Count && !holds[triggerIndex];
        }

        // 보스 AI 가 꺼져 있거나 컨트롤러가 스킬을 멈춘 동안을 페이즈 스킬 진행 중으로 본다.
        private static bool PhaseSkillBusy(RaidGimmickContext ctx)
        {
            if (ctx.Boss == null) return false;
            var ai = ctx.Boss.GetComponent<BaseAI>();
            // A disabled BaseAI counts as busy.
            if (ai != null && !ai.enabled) return true;                   // 스킬 실행 중
            return ctx.Owner != null && ctx.Owner.SkillsPaused;
        }

        internal static IEnumerator WaitPhaseSkills(RaidGimmickContext ctx)
        {
            // 보스 스킬이 1초 연속으로 조용해지면 끝난다. 최대 PhaseSkillWaitSeconds 까지만 기다린다.
            float deadline = Time.time + PhaseSkillWaitSeconds;
            float idleSince = -1f;
            while (Time.time < deadline)
            {
                if (!RaidGimmickUtil.HostAlive(ctx)) yield break;
                if (PhaseSkillBusy(ctx))
                {
                    // Any busy frame restarts the idle timer. Example: busy until t=5 means the
                    // wait returns at t=6.
                    idleSince = -1f;
                }
                else
                {
                    if (idleSince < 0f) idleSince = Time.time;
                    if (Time.time - idleSince >= PhaseSkillIdleSeconds) yield break;
                }
                yield return null;
            }
            // This is reached only on timeout, and the caller then proceeds anyway.
            Plugin.Log.LogWarning($"[Rift] 이벤트 중간 슬롯 기믹이 진행 중 페이즈 스킬 종료를 {PhaseSkillWaitSeconds}초 기다렸지만 끝나지 않아 그대로 실행합니다({ctx.GimmickId})");
        }
    }
}
