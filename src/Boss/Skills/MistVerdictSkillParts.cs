/*
 * Applies the phase-three verdict. It may first wait for the solo briefing, then runs a warning
 * countdown, marks the boss's ZDO and broadcasts the verdict event carrying the health ratio. It
 * then starts the lanterns, sends role tutorials or a solo announcement and holds a grace period.
 * Throughout, the ascent state's guard is pinned and refreshed every 0.2 s, then unpinned and
 * released in finally; an interrupted run also stops the lanterns and broadcasts phase end.
 */
using System.Collections;
using System.Collections.Generic;
using Rift.VFX;
using Rift.Arena;
using Rift.Config;
using UnityEngine;

namespace Rift.Boss.Skills;

internal static class MistVerdictMath
{
    /// <summary>
    /// Never below 1: max 1000 with ratio 0.5 gives 500, and max 1 with ratio 0.2 gives 1.
    /// </summary>
    internal static float TargetHealth(float max, float ratio) => System.Math.Max(1f, max * ratio);
    /// <summary>
    /// True only when health is above that target: with max 1000 and ratio 0.5, 700 clamps and 400
    /// does not; zero or negative health or max never clamps.
    /// </summary>
    internal static bool ShouldClamp(float health, float max, float ratio)
        => health > 0f && max > 0f && health > TargetHealth(max, ratio);
}

// 3페이즈 전용 선고 — 경고 후 체력 비율을 걸고 등불을 띄운다.
internal static class MistVerdictSkill
{
    internal const string KeyVerdict = "Rift_MistVerdict";
    private const float Tick = 0.2f; // 대기 중 가드 갱신 간격
    private const float LanternDelay = 0.5f;
    private const int StTutorial = 95;
    private const int StVerdictWarn = 100;
    private const int StVerdict = 101;
    private const int StPhaseEnd = 129;
    internal static bool Enabled(BossPhaseController owner)
    {
        // Empty phase params disable the verdict; otherwise verdictEnabled defaults to true.
        var raw = owner.PhaseParams("mist_verdict");
        return raw.Count > 0 && RiftJson.GetBool(raw, "verdictEnabled", true);
    }

    internal static IEnumerator Run(BossPhaseController owner, Character boss, double stopAtHp, float arenaCheckRadius)
    {
        ZNetView nview = boss != null ? boss.GetComponent<ZNetView>() : null;
        if (nview == null || !nview.IsValid() || !MistSkillCommon.CanRun(boss, stopAtHp)) yield break;
        var p = owner.PhaseParams("mist_verdict");
        // Warning and grace are floored at 0 and the ratio is clamped to 0–1; the defaults are 5
        // s, 6 s and 0.5.
        float warnSeconds = Mathf.Max(0f, (float)RiftJson.GetNum(p, "verdictWarnSeconds", 5d));
        float ratio = Mathf.Clamp01((float)RiftJson.GetNum(p, "verdictHealthRatio", 0.5));
        float graceSeconds = Mathf.Max(0f, (float)RiftJson.GetNum(p, "verdictGraceSeconds", 6d));
        MistAscentState st = owner.Ascent;
        ArenaLifecycleComponent arena = MountainSkillCommon.FindArena(boss.transform.position);
        // Uses the ascent centre while ascent is not idle, otherwise the arena position, otherwise
        // the boss position; only the tutorial and phase-end events use it.
        Vector3 center = st.State != MistPhaseState.Idle ? st.Center
            : arena != null ? arena.transform.position : boss.transform.position;
        // The flag lives on the synced ZDO, so a later run on the same boss skips the warning;
        // this exit happens before the try, so the guard is neither pinned nor released.
        if (nview.GetZDO().GetInt(KeyVerdict, 0) == 1)
        {
            // 이미 선고됨 — 등불만 다시 시작
            MistLanternSkill.Begin(owner, boss, stopAtHp, arenaCheckRadius, solo: true);
            yield break;
        }
        bool completed = false;
        try
        {
            st.Guard.Pin(owner, boss);
            st.Guard.Refresh(boss);
            if (MistRoleCoach.IsSolo(owner, MistRolesSkill.Targets(boss, arena, arenaCheckRadius).Count))
            {
                // 솔로는 등장 브리핑(12초)이 끝날 때까지 기다린다
                float introLeft = 12f - Mathf.Max(0f, (PlainsSkillCommon.NowMs() - owner.Roles.StartMs) / 1000f);
                for (float t = 0f; t < introLeft; t += Tick)
                { if (!MistSkillCommon.CanRun(boss, stopAtHp)) yield break; st.Guard.Refresh(boss); yield return new WaitForSeconds(Tick); }
            }
            if (!MistSkillCommon.CanRun(boss, stopAtHp)) yield break;
            MistSkillCommon.Taunt(boss, "rift_taunt_verdict");
            MistSkillCommon.Evt(nview, 0, StVerdictWarn, boss.transform.position, warnSeconds);
            // Each pass waits one 0.2 s tick, so 5 s of warning is 25 ticks, each preceded by a
            // CanRun check and a guard refresh.
            for (float t = 0f; t < warnSeconds; t += Tick)
            { if (!MistSkillCommon.CanRun(boss, stopAtHp)) yield break; st.Guard.Refresh(boss); yield return new WaitForSeconds(Tick); }
            if (!MistSkillCommon.CanRun(boss, stopAtHp)) yield break;
            // Set before the verdict event, so an interruption after this point still sends the
            // next run down the early lantern-only branch.
            nview.GetZDO().Set(KeyVerdict, 1);
            MistSkillCommon.Evt(nview, UnityEngine.Random.Range(1, int.MaxValue), StVerdict, boss.transform.position, ratio);
            for (float t = 0f; t < LanternDelay; t += Tick)
            { if (!MistSkillCommon.CanRun(boss, stopAtHp)) yield break; st.Guard.Refresh(boss); yield return new WaitForSeconds(Tick); }
            if (!MistSkillCommon.CanRun(boss, stopAtHp)) yield break;
            MistLanternSkill.Begin(owner, boss, stopAtHp, arenaCheckRadius, solo: false);
            // Players are counted again after the lanterns start. The count chooses between the
            // solo announcement and tutorial events 9 and 10, and event 10 is sent only when there
            // is no healer.
            List<Player> players = MistRolesSkill.Targets(boss, arena, arenaCheckRadius);
            if (MistRoleCoach.IsSolo(owner, players.Count)) MistRoleCoach.Announce(owner, boss, MistRoleCoach.SkillJudge, players.Count);
            else
            {
                MistSkillCommon.Evt(nview, 9, StTutorial, center, 0f);
                if (MistLanternSkill.HealerCount(owner, players) == 0) MistSkillCommon.Evt(nview, 10, StTutorial, center, 0f);
            }
            // 유예 시간 동안 가드를 유지
            for (float t = 0f; t < graceSeconds; t += Tick)
            { if (!MistSkillCommon.CanRun(boss, stopAtHp)) yield break; st.Guard.Refresh(boss); yield return new WaitForSeconds(Tick); }
            // Reached only after the grace period; any earlier yield break leaves it false for
            // finally.
            completed = true;
        }
        finally
        {
            st.Guard.Unpin(owner, boss);
            st.Guard.Release(boss);
            // 끝까지 못 갔을 때 — 등불을 멈추고 페이즈 종료를 알린다
            if (!completed) { MistLanternSkill.Stop(owner, boss, false); MistSkillCommon.Evt(nview, 0, StPhaseEnd, center, 0f); }
        }
    }
}
