/*
 * Runs the boss's berserk stage as a coroutine on the owning peer only. It first waits, up to
 * configured limits, for any running phase skill and any queued phase requests to clear. It then
 * needs an arena, releases the phase-1 gate and applies the one-time berserk entry. After that it
 * repeats numbered cycles until a Running check fails. Each cycle runs pre-steps and a lava flood
 * only when ChainsMath allows them for that cycle, then runs the chains attack and a summon wave.
 */
using System.Collections;
using System.Collections.Generic;
using Rift;
using Rift.Config;
using Rift.Util;
using UnityEngine;

namespace Rift.Boss.Skills;

internal static class PlainsBerserkSkill
{
    internal const string Id = "plains_berserk";
    internal const string ZdoKey = "Rift_Berserk";
    internal const string CycleKey = "Rift_BerserkCycle";
    private static readonly WaitForSeconds Poll = new(0.25f);

    internal static IEnumerator Run(BossPhaseController owner, Character boss,
        Dictionary<string, object> p)
    {
        if (owner == null || boss == null) yield break;
        var nview = boss.GetComponent<ZNetView>();
        if (nview == null || !nview.IsOwner()) yield break;

        var paramsHp = RiftJson.GetNum(p, "paramsHpThreshold", 0.35);
        // Step gap and settle time are floored at zero, but the wait limits are not, so a zero or
        // negative limit skips its wait loop.
        var stepGap = Mathf.Max(0f, (float)RiftJson.GetNum(p, "stepGapSeconds", 3));
        var entryWait = (float)RiftJson.GetNum(p, "entryWaitSeconds", 60);
        var pendingWait = (float)RiftJson.GetNum(p, "pendingWaitSeconds", 20);
        var settle = Mathf.Max(0f, (float)RiftJson.GetNum(p, "settleSeconds", 1));
        var phaseWait = (float)RiftJson.GetNum(p, "phaseWaitSeconds", 40);
        var hazards = owner.Hazards;

        // 진행 중인 단계 스킬이 끝나길 기다린다.
        for (var waited = 0f; hazards.ActivePhaseSkill.Length > 0
                              && waited < entryWait; waited += 0.25f)
        {
            // Each pass adds 0.25 to match Poll, so entryWait 60 allows at most 240 polls, and on
            // timeout the skill goes on even if a phase skill is still active.
            if (!Running(boss, nview)) yield break;
            yield return Poll;
        }
        // 대기 중인 단계 스킬 요청이 빠지길 기다린다.
        for (var waited = 0f; owner.PendingPhaseCount() > 0
                              && waited < pendingWait; waited += 0.25f)
        {
            if (!Running(boss, nview)) yield break;
            yield return Poll;
        }
        // 짧은 정리 시간.
        yield return new WaitForSeconds(settle);

        if (!Running(boss, nview)) yield break;
        var arena = MountainSkillCommon.FindArena(boss.transform.position);
        if (arena == null)
        {
            Plugin.Log.LogWarning("[Rift] plains_berserk: 아레나를 찾지 못해 건너뜀");
            yield break;
        }

        // 광폭화에 들어가기 전에 1페이즈 관문을 먼저 푼다.
        PlainsPhase1Gate.Release(owner, nview);

        // 진입: 전투 플래그, 도발 1회, "광폭화!" 구간을 한 번만 알린다(가장자리 전이).
        Enter(owner, boss, nview, p);
        var lavaMax = Mathf.Max(0, RiftJson.GetInt(p, "lavaMaxCycles", 4));
        // 소환 상태는 광폭화 전 구간에서 공유한다.
        var summonState = new PlainsChainSummonSkill.State();
        var zdo = nview.GetZDO();
        // The cycle count resumes from the value on the ZDO, so a restarted run continues the
        // numbering instead of starting at 1; with no ZDO the count is kept only in memory.
        var cycle = zdo != null ? zdo.GetInt(CycleKey, 0) : 0;
        try
        {
            while (true)
            {
                if (!Running(boss, nview)) break;
                cycle++;
                zdo?.Set(CycleKey, cycle);
                Plugin.Log.LogInfo($"[Rift] 광폭화 사이클 {cycle} 시작(용암 {(ChainsMath.RunLava(cycle, lavaMax) ? "포함" : "제외")})");

                if (ChainsMath.RunPreSteps(cycle, lavaMax))
                {
                    yield return new WaitForSeconds(stepGap);
                    yield return SwampSkillCommon.WaitPaused(owner, boss);
                    if (!Running(boss, nview)) break;
                    nview.InvokeRPC(ZNetView.Everybody, "Rift_FrostEvt",
                        new object[] { 0, 20, Vector3.zero, 0f });

                    // Rage nova and the light pillar take their parameters from
                    // PlainsPhase4Skill.Sub with paramsHp and phaseWait, not from this skill's
                    // dictionary.
                    yield return RageNovaSkill.Run(owner, boss,
                        PlainsPhase4Skill.Sub(owner, "rage_nova", paramsHp, phaseWait));
                    if (!Running(boss, nview)) break;
                    yield return new WaitForSeconds(stepGap);

                    yield return PlainsPhase4Skill.LightPillarStep(owner, boss, nview,
                        PlainsPhase4Skill.Sub(owner, "volcano_field", paramsHp, phaseWait), phaseWait);
                    if (!Running(boss, nview)) break;
                    yield return new WaitForSeconds(stepGap);
                }

                if (ChainsMath.RunLava(cycle, lavaMax))
                {
                    yield return PlainsLavaFloodSkill.Run(owner, boss, nview, p, phaseWait);
                    if (!Running(boss, nview)) break;
                    yield return SwampSkillCommon.WaitPaused(owner, boss);
                    if (!Running(boss, nview)) break;
                    yield return new WaitForSeconds(stepGap);
                }

                // A failed Running check breaks the endless loop; the summon step needs no check
                // after it because the loop head checks again.
                yield return ChainsOfApocalypseSkill.Run(owner, boss, nview, p, phaseWait);
                if (!Running(boss, nview)) break;
                yield return new WaitForSeconds(stepGap);
                yield return PlainsChainSummonSkill.Run(owner, boss, nview, p, summonState);
            }
        }
        finally
        {
            // 보스가 쓰러졌으면 남은 구속 소환 잡몹을 정리한다.
            if (boss == null || boss.IsDead()) PlainsChainSummonSkill.DestroyAll(boss);
        }
    }

    /// <summary>
    /// Applies at most once per ZDO: the Rift_Berserk flag is set first, so later calls return
    /// before taunting or changing the multiplier again, and with no ZDO nothing is applied.
    /// </summary>
    private static void Enter(BossPhaseController owner, Character boss,
        ZNetView nview, Dictionary<string, object> p)
    {
        var zdo = nview.GetZDO();
        if (zdo == null || zdo.GetInt(ZdoKey, 0) == 1) return;
        zdo.Set(ZdoKey, 1);
        // 도발은 진입 시 한 번만 낸다.
        PlainsSkillCommon.Taunt(boss, "rift_berserk_taunt");
        // 도발은 보스 머리 위에만 짧게 묻히므로 전원에게 채팅으로도 밝힌다.
        var hintIndex = RiftPlainsTexts.FrostIndexOf("rift_berserk_hint");
        if (hintIndex >= 0)
            nview.InvokeRPC(ZNetView.Everybody, "Rift_FrostEvt",
                new object[] { hintIndex, 15, boss.transform.position, -1f });
        PlainsSkillCommon.Evt(nview, 0, 110, boss.transform.position, 0f);
        var health = Mathf.Clamp01(boss.GetHealthPercentage());
        var healMult = Mathf.Clamp01((float)RiftJson.GetNum(p, "berserkHealPercent", 0.5));
        // 숨은 회복의 내부 구현: 받는 피해를 체력 비율/(체력 비율+healMult)배로 낮춘다.
        // 체력이 가득일 때 50%는 x0.667이며, 체력표는 실제 체력 비율을 계속 보여준다.
        var healScale = health + healMult > 0f ? health / (health + healMult) : 1f;
        // Both factors are clamped to 0..1, so they can only lower damage taken. For example, hp
        // 0.35 with healMult 0.5 gives healScale 0.35/0.85 ≈ 0.412, and with takenMult 1 and a
        // prior value of 1 the stored multiplier becomes about 0.412.
        var takenMult = Mathf.Clamp01((float)RiftJson.GetNum(p, "berserkDamageTakenMult", 1));
        // 받는 피해 배율은 ZDO에 기존 값과 곱해 기록한다.
        zdo.Set("Rift_TakenMult", Mathf.Max(0f, zdo.GetFloat("Rift_TakenMult", 1f)) * takenMult * healScale);
        Plugin.Log.LogInfo($"[Rift] 야글루스 광폭화 진입: 숨은 회복 {healMult * 100:0.#}%(피해 환산 x{healScale:0.###}), 받는 피해 x{takenMult:0.##}, hp={health:0.00}");
    }

    /// <summary>
    /// Losing network ownership stops the skill just as death does.
    /// </summary>
    private static bool Running(Character boss, ZNetView nview) =>
        boss != null && !boss.IsDead() && nview != null && nview.IsValid() && nview.IsOwner();
}
