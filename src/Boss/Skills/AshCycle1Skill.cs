/*
 * Drives the first ash loop for one boss. It starts a meteor ticker alongside, waits until a
 * player is in the arena, runs the one-time prologue and ring wave, then rotates four skills with
 * rests until CanRun fails for stopAtHp. The meteor state object is shared between the ticker and
 * the ember skill. Every skill and rest runs through InvulnBonusWindow, which is opened with Begin
 * before the rotation and released in the finally block along with the ticker, meteors, shield and
 * closing signal.
 */
using System.Collections;
using System.Collections.Generic;
using Rift.Arena;
using Rift.Config;
using UnityEngine;

namespace Rift.Boss.Skills
{
    // 단계 2 루프 1: 첫 전투원이 아레나에 들어올 때까지 기다린 뒤, 처음 한 번 오리엔테이션
    // 대사와 소환 링 웨이브를 내고, 4개 스킬을 쉬는 시간과 함께 순환(불의 낙하 → 사슬의 휩쓸림 →
    // 참격 → 신호 불)한다.
    internal static class AshCycle1Skill
    {
        // 오리엔테이션 대사가 이미 나갔는지의 표시(보스 ZDO) — 한 번 나가면 다시 나오지 않는다.
        internal const string PrologueKey = "Rift_AshPrologue";

        private const int EvSignal = 90;
        private const int EvBossEvent = 42;

        internal static IEnumerator Run(BossPhaseController owner, Character boss, System.Collections.Generic.Dictionary<string, object> p)
        {
            // By default the loop stops at 75% health and counts players within 80 units.
            double stopAtHp = RiftJson.GetNum(p, "stopAtHpPercent", 0.75);
            float arenaCheckRadius = (float)RiftJson.GetNum(p, "arenaCheckRadius", 80);
            float prologueSeconds = (float)RiftJson.GetNum(p, "prologueSeconds", 3);
            // 스킬 순환표의 쉬는 시간:
            // 불의 낙하 → 사슬의 휩쓸림 → 참격 → 신호 불, 각 다음의 쉬는 시간(다섯 번째는 돌아가 첫 번째).
            float[] rests = new[]
            {
                (float)RiftJson.GetNum(p, "restAfterEmberSeconds", 12),
                (float)RiftJson.GetNum(p, "restAfterChainSeconds", 12),
                (float)RiftJson.GetNum(p, "restAfterChargeSeconds", 10),
                (float)RiftJson.GetNum(p, "restAfterBeaconSeconds", 15)
            };
            if (!MistSkillCommon.CanRun(boss, stopAtHp)) yield break;
            ZNetView nview = boss.GetComponent<ZNetView>();
            if (nview == null) yield break;
            AshWeaponLog.LogOnce(boss);

            Dictionary<string, object> emberParams = owner.PhaseParams("ash_ember_fall");
            Dictionary<string, object> chainParams = owner.PhaseParams("fader_chain_sweep");
            Dictionary<string, object> chargeParams = owner.PhaseParams("fader_charge_slash");
            Dictionary<string, object> beaconParams = owner.PhaseParams("beacon_ignite");
            // Empty parameter sets are only logged, and the skills still run on them.
            if (emberParams.Count == 0 || chainParams.Count == 0 || chargeParams.Count == 0 || beaconParams.Count == 0)
                Plugin.Log.LogWarning("[Rift] ash_cycle_1: ash_ember_fall/fader_chain_sweep/fader_charge_slash/beacon_ignite 항목 중 없는 것이 있어 기본값으로 실행합니다");

            AshSkillCommon.Evt(nview, 0, EvSignal, boss.transform.position, 0f);
            AshSkillCommon.Ambient(boss, 1);
            AshSkillCommon.ClearShield(nview);
            AshMeteorState meteors = new AshMeteorState(); // 불똥 추적
            // The ticker runs as a separate coroutine on the owner, sharing meteors with the ember
            // skill's runs.
            Coroutine meteorTick = owner.StartCoroutine(AshEmberFallSkill.TickMeteors(owner, boss, emberParams, meteors));
            try
            {
                // 첫 전투원이 아레나에 들어올 때까지 기다린다.
                WaitForSeconds wait = new WaitForSeconds(0.5f);
                ArenaLifecycleComponent arena = MountainSkillCommon.FindArena(boss.transform.position);
                // While waiting, the arena is looked up again every 0.5 s.
                while (MistSkillCommon.ArenaPlayers(boss, arena, arenaCheckRadius).Count == 0)
                {
                    if (!MistSkillCommon.CanRun(boss, stopAtHp)) yield break;
                    yield return wait;
                    arena = MountainSkillCommon.FindArena(boss.transform.position);
                }
                // 오리엔테이션 대사 — 첫 도착 1회만.
                ZDO zdo = nview.GetZDO();
                // The flag is written before the taunt and the wait, so a later run on the same
                // ZDO never replays the prologue, even if this wait is cut short.
                if (zdo != null && !zdo.GetBool(PrologueKey, false))
                {
                    zdo.Set(PrologueKey, true);
                    AshSkillCommon.Taunt(boss, "rift_taunt_ash_prologue");
                    AshSkillCommon.Evt(nview, 0, EvBossEvent, AshSkillCommon.ArenaCenter(arena, boss), prologueSeconds);
                    yield return MistSkillCommon.Wait(boss, prologueSeconds, stopAtHp);
                    // 소환 링 웨이브 — 대사 뒤에 한 번 낸다.
                    if (RiftJson.GetBool(p, "spawnRingEnabled", true) && MistSkillCommon.CanRun(boss, stopAtHp)
                        && MistSkillCommon.ArenaPlayers(boss, arena, arenaCheckRadius).Count > 0)
                    {
                        // The ring wave runs only when it is enabled, the boss can still run, and
                        // at least one player remains in the arena after the prologue.
                        AshRuneRingWaveSkill.Cfg ringCfg = new AshRuneRingWaveSkill.Cfg(owner, p);
                        Vector3 origin = boss.transform.position;
                        float ringRadius = ringCfg.RingRadius(origin, AshSkillCommon.ArenaCenter(arena, boss), AshSkillCommon.ArenaRadius(arena));
                        Plugin.Log.LogInfo(string.Format("[Rift] 소환 링 웨이브: 반경 {0:0.#}, 피해 {1:P0}", ringRadius, ringCfg.Tiers[0].DamagePercent));
                        yield return AshRuneRingWaveSkill.RunOnce(boss, ringCfg, origin, ringRadius, true);
                    }
                }
                // 무적 보너스 창을 열고 불의 낙하부터 순환한다.
                InvulnBonusWindow.Begin(owner, boss, 1, owner.PhaseHp("ash_cycle_1"), stopAtHp, p);
                int step = 0;
                while (true)
                {
                    if (!MistSkillCommon.CanRun(boss, stopAtHp)) break;
                    arena = MountainSkillCommon.FindArena(boss.transform.position);
                    // With nobody in the arena, step is not advanced, so the same skill runs once
                    // players return.
                    if (MistSkillCommon.ArenaPlayers(boss, arena, arenaCheckRadius).Count == 0) { yield return wait; continue; }
                    yield return MistSkillCommon.WaitRaid(owner, boss, stopAtHp);
                    switch (step % 4)
                    {
                        case 0: yield return InvulnBonusWindow.Track(boss, AshEmberFallSkill.RunOnce(owner, boss, emberParams, arenaCheckRadius, stopAtHp, meteors)); break;
                        case 1: yield return InvulnBonusWindow.Track(boss, AshChainSweepSkill.RunOnce(owner, boss, chainParams, arenaCheckRadius, stopAtHp)); break;
                        case 2: yield return InvulnBonusWindow.Track(boss, AshChargeSlashSkill.RunOnce(owner, boss, chargeParams, arenaCheckRadius, stopAtHp)); break;
                        default: yield return InvulnBonusWindow.Track(boss, AshBeaconSkill.RunOnce(owner, boss, beaconParams, arenaCheckRadius, stopAtHp)); break;
                    }
                    if (!MistSkillCommon.CanRun(boss, stopAtHp)) break;
                    // rests[step % 4] is the pause after the skill just run: 12 s after ember, 12
                    // after chain, 10 after charge and 15 after beacon. step then wraps back to
                    // the ember fall.
                    yield return InvulnBonusWindow.Rest(boss, rests[step % 4], stopAtHp);
                    step++;
                }
            }
            finally
            {
                InvulnBonusWindow.Release(boss, 1, stopAtHp);
                // Stopping the ticker and clearing meteors here keeps both from outliving the loop
                // on any exit.
                if (meteorTick != null && owner != null) owner.StopCoroutine(meteorTick);
                meteors.Clear();
                AshSkillCommon.ClearShield(nview);
                AshSkillCommon.Evt(nview, 0, EvSignal, boss != null ? boss.transform.position : Vector3.zero, 0f);
            }
        }
    }
}
