/*
 * Runs the third boss cycle as a coroutine until the HP cutoff, which defaults to a quarter. It
 * idles in half-second ticks until the shared ascent state is Upper. It then starts the lava
 * return once a deck can be built, and repeats ash_ascend_2 until that reports completion. After
 * that it places the deck stone and opens the bonus window once, then runs the rotation whenever
 * it is due. Without ascent params, the loop only waits.
 */
using System.Collections;
using System.Collections.Generic;
using Rift.Arena;
using Rift.Config;
using UnityEngine;

namespace Rift.Boss.Skills
{
    // ash_cycle_3 단일 항목 시리즈. 구조물이 2단계에 이르면 용암 귀환을 켜고 ash_ascend_2를 마친 뒤
    // 덱 스톤을 세우고 AshP3Rotation으로 스킬을 돌린다.
    internal static class AshCycle3Skill
    {
        internal static IEnumerator Run(BossPhaseController owner, Character boss,
            Dictionary<string, object> p)
        {
            float arenaCheckRadius = (float)RiftJson.GetNum(p, "arenaCheckRadius", 80d);
            double stopAtHp = RiftJson.GetNum(p, "stopAtHpPercent", 0.25d);

            Dictionary<string, object> ascentParams = owner.PhaseParams(
                Rift.VFX.MistAscentVFX.ParamsIdFor(owner));
            bool useAscent = ascentParams.Count > 0;
            if (!useAscent)
                Plugin.Log.LogWarning("[Rift] ash_ascend_1 항목이 없어 ash_cycle_3의 구조물 인계를 건너뜁니다");

            Dictionary<string, object> ascend2Params = owner.PhaseParams("ash_ascend_2");
            // ash_ascend_2 is used only when both the ascent entry and its own entry exist.
            bool useAscend2 = useAscent && ascend2Params.Count > 0;
            if (useAscent && !useAscend2)
                Plugin.Log.LogWarning("[Rift] ash_ascend_2 항목이 없어 전환2(외곽 넉백)를 건너뜁니다");

            if (!MistSkillCommon.CanRun(boss, stopAtHp))
                yield break;
            AshSkillCommon.Ambient(boss, 3);

            var ascentCfg = new AscentCfg(ascentParams);
            if (useAscend2)
            {
                // The stone settings and ring height are placed on the shared Ascent state before
                // Resume and before the loop runs.
                owner.Ascent.Stones = new AshAscend2Skill.Cfg(ascend2Params);
                owner.Ascent.StoneRingTop = ascentCfg.LedgeTop;
            }

            if (useAscent)
                MistAscentSkill.Resume(owner, boss, ascentParams, arenaCheckRadius);

            var wait = new WaitForSeconds(0.5f);
            // Without ash_ascend_2 this starts true, so the loop goes straight to placing the
            // stone.
            bool ascendDone = !useAscend2;
            bool stoneDone = false;
            var lavaHandle = new AshLavaReturn.Handle();
            Coroutine lavaLoop = null;
            // rotation stays null without ascent. It is never used in that case, because the Upper
            // check below always continues first when useAscent is false.
            AshP3Rotation rotation = useAscent ? new AshP3Rotation(owner, boss, p,
                arenaCheckRadius, stopAtHp) : null;
            try
            {
                while (true)
                {
                    if (!MistSkillCommon.CanRun(boss, stopAtHp)) break;
                    if (!useAscent || owner.Ascent.State != MistAscentState.Upper)
                    {
                        yield return wait;
                        continue;
                    }
                    // The deck is rebuilt each tick until creation succeeds; it is only handed to
                    // the lava loop and not kept.
                    if (lavaLoop == null)
                    {
                        var deck = AshDeck.TryCreate(owner, boss, ascentParams,
                            arenaCheckRadius);
                        if (deck != null)
                            lavaLoop = owner.StartCoroutine(
                                AshLavaReturn.Loop(deck, p, lavaHandle));
                    }
                    if (!ascendDone)
                    {
                        var result = new AshAscend2Skill.Result();
                        yield return AshAscend2Skill.RunOnce(owner, boss, ascentParams,
                            ascend2Params, arenaCheckRadius, stopAtHp, result);
                        // An incomplete run waits half a second and loops back, re-checking CanRun
                        // and the Upper state before retrying.
                        if (!result.Completed) { yield return wait; continue; }
                        ascendDone = true;
                    }
                    if (!stoneDone)
                    {
                        // The flag is set first, so stone placement and the bonus window happen
                        // once per run.
                        stoneDone = true;
                        AshDeckStone.Ensure(owner, boss, ascentCfg);
                        InvulnBonusWindow.Begin(owner, boss, 3,
                            owner.PhaseHp("ash_cycle_3"), stopAtHp, p);
                    }
                    if (rotation.Due) yield return rotation.RunNext();
                    else yield return wait;
                }
            }
            finally
            {
                InvulnBonusWindow.Release(boss, 3, stopAtHp);
                lavaHandle.Stop = true;
                if (lavaLoop != null && owner != null) owner.StopCoroutine(lavaLoop);
                // Unlike cycle 2, stone removal and the barrier-off event also depend on the
                // handover check, so a handover leaves the stone and ascent state in place.
                if (useAscent && owner != null && !MistAscentState.IsHandover(boss, stopAtHp) &&
                    owner.Ascent.State != MistAscentState.StOff)
                {
                    AshDeckStone.Remove(owner.Ascent, ascentCfg);
                    var bossView = boss != null ? boss.GetComponent<ZNetView>() : null;
                    var st = owner.Ascent;
                    MistAscentSkill.FadeFog(bossView, st, ascentCfg);
                    AshSkillCommon.Evt(bossView, 0, AshEventCode.BarrierOff,
                        boss != null ? boss.transform.position : Vector3.zero, 0f);
                    st.Guard.Unpin(owner, boss);
                    st.Shutdown(bossView, boss, false);
                }
            }
        }
    }
}
