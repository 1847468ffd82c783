/*
 * Runs one sweep cast on the boss's owner. A MistDiscCore is built at the boss's position on the
 * mist floor, and peers get the charge event, then the rotate and act events together. After the
 * disc's judge start, the coroutine steps the disc until its total time, flushes it and sends the
 * end event. All deadlines are measured from the single start time t0, and the cast begun before
 * the try is ended in finally on every exit.
 */
using System.Collections;
using System.Collections.Generic;
using Rift.Arena;
using Rift.Config;
using Rift.Util;
using UnityEngine;

namespace Rift.Boss.Skills;

// 이벤트 50 충전 → 54 회전 → 51 본체 → 53 종료
internal static class MistSweepSkill
{
    private const int StCharge = 50;
    private const int StRot = 54;
    private const int StAct = 51;
    private const int StEnd = 53;
    private const double AnchorSeconds = 4d;

    // 지정 시각까지 살아있는지 확인하며 대기
    internal static IEnumerator WaitUntilTime(Character boss, double stopAtHpPercent, float untilTime)
    {
        while (Time.time < untilTime)
        {
            if (!MistSkillCommon.CanRun(boss, stopAtHpPercent)) yield break;
            yield return null;
        }
    }
    internal static IEnumerator RunOnce(BossPhaseController owner, Character boss, Dictionary<string, object> p, float arenaCheckRadius, double stopAtHpPercent, int cycleIndex = 0)
    {
        if (!MistSkillCommon.CanRun(boss, stopAtHpPercent)) yield break;
        ZNetView nview = boss.GetComponent<ZNetView>();
        if (nview == null) yield break;

        string animTriggerName = RiftJson.GetStr(p, "animTriggerName", "");

        MistSkillCommon.Taunt(boss, "rift_taunt_sweep");

        ArenaLifecycleComponent arena = MountainSkillCommon.FindArena(boss.transform.position);
        MistCycle3Skill.TrimMinionsToPlayers(boss, arena, arenaCheckRadius);
        float floorY = MistLevel.BaseY(owner, arena, boss);
        // Boss x and z with the floor height taken from MistLevel.
        Vector3 center = new(boss.transform.position.x, floorY, boss.transform.position.z);
        MistDiscCore disc = new(boss, nview, p, AnchorSeconds, arena, floorY, center, MistSkillCommon.NextId(),
            MistDiscCore.CycleRotateScale(cycleIndex), owner.Lanterns);

        bool ended = false; // 끝까지 갔는지 — 중단 시 원을 치워서 바닥에 멈춘 그림자가 남지 않게
        animTriggerName = PlainsSkillCommon.ResolveCastTrigger(boss, animTriggerName);
        BaseAI baseAI = SwampSkillCommon.BeginCast(boss, animTriggerName, false);
        try
        {
        float t0 = Time.time;
        MistSkillCommon.Evt(nview, disc.Id, StCharge, center, disc.ChargeSeconds);
        yield return WaitUntilTime(boss, stopAtHpPercent, t0 + disc.ChargeSeconds);
        if (!MistSkillCommon.CanRun(boss, stopAtHpPercent)) yield break;

        MistSkillCommon.Evt(nview, disc.Id, StRot, center, disc.RotateSeconds);
        MistSkillCommon.Evt(nview, disc.Id, StAct, center, disc.GrowSeconds);
        yield return WaitUntilTime(boss, stopAtHpPercent, t0 + disc.JudgeStart);
        if (!MistSkillCommon.CanRun(boss, stopAtHpPercent)) yield break;

        // 판정 구간 — 끝날 때까지 원판을 한 단계씩 진행
        float last = Time.time;
        while (Time.time < t0 + disc.Total)
        {
            if (!MistSkillCommon.CanRun(boss, stopAtHpPercent) || !nview.IsValid()) yield break;
            float now = Time.time;
            // Passes the time since t0, the current time and the time since the previous step.
            disc.Step(now - t0, now, now - last);
            last = now;
            // Waits between 0.02 and 0.1 s: with 1 s left it waits 0.1, with 0.05 left it waits
            // 0.05, and when the deadline has passed it waits 0.02.
            yield return new WaitForSeconds(Mathf.Min(0.1f, Mathf.Max(0.02f, t0 + disc.Total - Time.time)));
        }
        disc.Flush();
        ended = true;
        MistSkillCommon.Evt(nview, disc.Id, StEnd, center, 0f);
        }
        finally
        {
            SwampSkillCommon.EndCast(baseAI);
            // A finished run has already sent the end event with f=0, so only an interrupted run
            // sends it here.
            if (!ended) MistSkillCommon.Evt(nview, disc.Id, StEnd, center, 1f); // 중단: f=1로 종료를 알린다
        }
    }
}
