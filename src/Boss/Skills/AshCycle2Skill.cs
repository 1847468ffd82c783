/*
 * Runs the second boss cycle as a coroutine that keeps going until MistSkillCommon.CanRun fails
 * against the HP cutoff, which defaults to half. While the shared ascent state is below 2, it runs
 * the wall ascent whenever arena players are present. Once a deck exists, it does one-time setup:
 * bridges, lava return, deck stone, ring-wave timing and the bonus window. Each later pass with
 * players on the deck runs one of three skills in turn, then rests in half-second ticks and fires
 * ring waves on a timer. The finally block tears this down on break or yield break.
 */
using System.Collections;
using System.Collections.Generic;
using Rift.Arena;
using Rift.Config;
using Rift.VFX;
using UnityEngine;

namespace Rift.Boss.Skills
{
    // ash_cycle_2 단일 항목 시리즈. 성벽 상승 후 덱에서 화염 브레스→코어 운반→다리 소각을 차례로
    // 돌리고, 휴식 중에는 룬 링 파동을 주기적으로 쏜다.
    internal static class AshCycle2Skill
    {
        internal static IEnumerator Run(BossPhaseController owner, Character boss,
            Dictionary<string, object> p)
        {
            float arenaCheckRadius = (float)RiftJson.GetNum(p, "arenaCheckRadius", 80d);
            double stopAtHp = RiftJson.GetNum(p, "stopAtHpPercent", 0.5d);

            Dictionary<string, object> ascentParams = owner.PhaseParams(
                Rift.VFX.MistAscentVFX.ParamsIdFor(owner));
            // An empty params dictionary for the ascent id means no ascent entry, so every ascent
            // step is skipped.
            bool useAscent = ascentParams.Count > 0;
            if (!useAscent)
                Plugin.Log.LogWarning("[Rift] ash_ascend_1 항목이 없어 전환1(성벽 상승)을 건너뜁니다");
            // Checked before Ambient, so a boss already past the cutoff starts nothing and never
            // enters the try block.
            if (!MistSkillCommon.CanRun(boss, stopAtHp))
                yield break;
            AshSkillCommon.Ambient(boss, 2);

            if (useAscent)
                MistAscentSkill.Resume(owner, boss, ascentParams, arenaCheckRadius);

            float rest = (float)RiftJson.GetNum(p, "restSeconds", 10d);
            Dictionary<string, object> breathParams = owner.PhaseParams("fader_flame_breath");
            Dictionary<string, object> coreParams = owner.PhaseParams("core_carry");
            Dictionary<string, object> bridgeParams = owner.PhaseParams("fader_bridge_burn");
            // Missing entries only log a warning; each skill still receives its possibly empty
            // dictionary and uses its own defaults.
            if (breathParams.Count == 0 || coreParams.Count == 0 || bridgeParams.Count == 0)
                Plugin.Log.LogWarning("[Rift] ash_cycle_2: fader_flame_breath/core_carry/" +
                    "fader_bridge_burn 항목 중 없는 것이 있어 기본값으로 실행합니다");
            var nview = boss.GetComponent<ZNetView>();
            AshDeck deck = null;
            var lavaHandle = new AshLavaReturn.Handle();
            Coroutine lavaLoop = null;
            int step = 0;
            // A single WaitForSeconds instance is reused for every half-second tick.
            var wait = new WaitForSeconds(0.5f);
            var ascentCfg = new AscentCfg(ascentParams);
            AshRuneRingWaveSkill.Cfg ringCfg = null;
            float nextWave = 0f;
            bool ringFromBoss = RiftJson.GetBool(p, "ringWaveFromBoss", false);
            try
            {
                while (true)
                {
                    if (!MistSkillCommon.CanRun(boss, stopAtHp)) break;
                    // Until the ascent state reaches 2, the loop only polls: it runs one ascent
                    // attempt when players are in range, then waits and retries.
                    if (useAscent && owner.Ascent.State < 2)
                    {
                        var arena = MountainSkillCommon.FindArena(boss.transform.position);
                        if (MistSkillCommon.ArenaPlayers(boss, arena, arenaCheckRadius).Count > 0)
                            yield return AshAscend1Skill.RunOnce(owner, boss, ascentParams,
                                arenaCheckRadius, stopAtHp);
                        yield return wait;
                        continue;
                    }
                    // Deck creation is retried every tick until it succeeds, and the deck is then
                    // kept for the rest of the phase.
                    deck = deck ?? AshDeck.TryCreate(owner, boss, ascentParams,
                        arenaCheckRadius);
                    if (deck == null)
                    {
                        yield return wait;
                        continue;
                    }
                    // A null lavaLoop acts as the one-time setup flag. Once the lava coroutine is
                    // started, this block is skipped. It also creates ringCfg, which the rest loop
                    // below reads. Example: a FirstDelay of 5 at time 100 makes the first wave due
                    // at 105.
                    if (lavaLoop == null)
                    {
                        deck.RestoreAllBridges();
                        AshSkillCommon.ClearShield(nview);
                        AshSkillCommon.Evt(nview, 0, AshEventCode.GateOpen,
                            boss.transform.position, 0f);
                        lavaLoop = owner.StartCoroutine(
                            AshLavaReturn.Loop(deck, p, lavaHandle));
                        AshDeckStone.Ensure(owner, boss, ascentCfg);
                        ringCfg = new AshRuneRingWaveSkill.Cfg(owner, p);
                        nextWave = Time.time + ringCfg.FirstDelay;
                        InvulnBonusWindow.Begin(owner, boss, 2,
                            owner.PhaseHp("ash_cycle_2"), stopAtHp, p);
                    }
                    if (deck.Players().Count > 0)
                    {
                        yield return MistSkillCommon.WaitRaid(owner, boss, stopAtHp);
                        // step picks the skill in rotation: 0 is breath, 1 is core, 2 is bridge,
                        // and 3 is breath again. step only advances when a skill actually ran, so
                        // an empty deck does not skip one.
                        switch (step % 3)
                        {
                            case 0:
                                yield return InvulnBonusWindow.Track(boss,
                                    AshFlameBreathSkill.RunOnce(deck, breathParams, stopAtHp));
                                break;
                            case 1:
                                yield return InvulnBonusWindow.Track(boss,
                                    AshCoreCarrySkill.RunOnce(deck, coreParams, stopAtHp));
                                break;
                            default:
                                yield return InvulnBonusWindow.Track(boss,
                                    AshBridgeBurnSkill.RunOnce(deck, bridgeParams, stopAtHp));
                                break;
                        }
                        step++;
                    }

                    if (!MistSkillCommon.CanRun(boss, stopAtHp)) break;
                    // t counts nominal half-second ticks, not real time, so a rest of 10 allows up
                    // to 20 ticks. Time spent inside a ring wave adds to that without advancing t.
                    // CutRest can end the rest early.
                    for (float t = 0f; t < rest &&
                        !InvulnBonusWindow.CutRest(boss, t); t += 0.5f)
                    {
                        if (!MistSkillCommon.CanRun(boss, stopAtHp)) yield break;
                        if (Time.time >= nextWave)
                        {
                            AshDeckStone.Ensure(owner, boss, ascentCfg);
                            Vector3 stonePos = ringFromBoss ? boss.transform.position :
                                AshDeckStone.Position(deck.St, ascentCfg);
                            // The timer is re-armed before the wave runs, so the interval counts
                            // from the wave's start. A wave that is skipped for lack of players
                            // still re-arms the timer.
                            nextWave = Time.time + ringCfg.Interval;
                            if (deck.Players().Count > 0)
                                yield return AshRuneRingWaveSkill.RunOnce(boss, ringCfg,
                                    stonePos, ringCfg.RingRadius(stonePos,
                                        deck.St.Center, deck.St.FloorR), true);
                        }
                        yield return wait;
                    }
                }
            }
            finally
            {
                InvulnBonusWindow.Release(boss, 2, stopAtHp);
                lavaHandle.Stop = true;
                if (lavaLoop != null && owner != null) owner.StopCoroutine(lavaLoop);
                // Bridges are only restored while the boss is alive.
                if (deck != null && boss != null && !boss.IsDead()) deck.RestoreAllBridges();
                AshSkillCommon.ClearShield(nview);
                AshSkillCommon.Evt(nview, 0, AshEventCode.GateOpen,
                    boss != null ? boss.transform.position : Vector3.zero, 0f);
                if (useAscent && owner != null) AshDeckStone.Remove(owner.Ascent, ascentCfg);
                // When IsHandover reports true or the state is already off, the ascent is left as
                // is rather than faded and shut down.
                if (useAscent && owner != null &&
                    !MistAscentState.IsHandover(boss, stopAtHp) && owner.Ascent.State != MistAscentState.StOff)
                {
                    var bossView = boss != null ? boss.GetComponent<ZNetView>() : null;
                    var st = owner.Ascent;
                    MistAscentSkill.FadeFog(bossView, st, new AscentCfg(ascentParams));
                    st.Guard.Unpin(owner, boss);
                    st.Shutdown(bossView, boss, false);
                }
            }
        }
    }
}
