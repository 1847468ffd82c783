using System.Collections;
using System.Collections.Generic;
using Rift.Arena;
using Rift.Config;
using UnityEngine;

namespace Rift.Boss.Skills
{
    internal static class MistCycle2Skill
    {
        /// <summary>
        /// Main loop for phase 2. It repeats the cycle of steps 0–8 until CanRun fails, and each
        /// break lands in the finally block.
        /// </summary>
        internal static IEnumerator Run(BossPhaseController owner, Character boss, Dictionary<string, object> p)
        {
            float restAfterAmbush = (float)RiftJson.GetNum(p, "restAfterAmbushSeconds", 30);
            float restAfterBrood = (float)RiftJson.GetNum(p, "restAfterBroodSeconds", 30);
            float afterBroodToSpores = (float)RiftJson.GetNum(p, "afterBroodToSporesSeconds", 20);
            float afterSporesToBrood = (float)RiftJson.GetNum(p, "afterSporesToBroodSeconds", 5);
            float part1Max = Mathf.Max(1, (float)RiftJson.GetNum(p, "part1MaxSeconds", 90));
            float arenaCheckRadius = (float)RiftJson.GetNum(p, "arenaCheckRadius", 80);
            double stopAtHp = RiftJson.GetNum(p, "stopAtHpPercent", 0.40);
            var ascentParams = owner.PhaseParams("mist_ascent");
            // 산(승천) 구간 — mist_ascent가 설정되어 있으면 기본 돌게 한다. 끄려면 useAscent:false.
            bool useAscent = RiftJson.GetBool(p, "useAscent", true) && ascentParams.Count > 0;

            if (!MistSkillCommon.CanRun(boss, stopAtHp)) yield break;
            InvulnBonusWindow.Begin(owner, boss, 2, owner.PhaseHp("mist_cycle_2"), stopAtHp, p);
            // 사이클이 산 아래에서 선수친 경우, 오르기(비행)를 중단하지 않고 마저 상승한다.
            if (useAscent) MistAscentSkill.Resume(owner, boss, ascentParams, arenaCheckRadius);

            var ambushParams = owner.PhaseParams("mist_ambush");
            var broodParams = owner.PhaseParams("brood_sac");
            var wispParams = owner.PhaseParams("wisp_veil");
            var sporeParams = owner.PhaseParams("creeping_spores");
            var sporeClouds = new List<MistCloudState.Cloud>();
            bool firstCycle = true;
            var noPlayers = new MistSkillCommon.NoPlayerWatch();

            // HP가 임계 아래로 떨어지면(4페 시작선) 알술사를 특수 처리한다 — 다음 차례를
            // 기다리지 않고 바로 생산.
            var earlyBrood = owner.StartCoroutine(EarlyBrood(owner, boss, broodParams,
                arenaCheckRadius, stopAtHp,
                RiftJson.GetNum(p, "earlyBroodHpPercent", 0.52)));
            var seekerLoop = owner.StartCoroutine(SeekerRespawnLoop(owner, boss, p, arenaCheckRadius, stopAtHp,
                useAscent && RiftJson.GetBool(p, "seekerPauseDuringAscent", true)));
            bool demoOpen = false;
            bool demoDone = false;
            try
            {
                while (true)
                {
                    if (!MistSkillCommon.CanRun(boss, stopAtHp)) break;
                    var cycleArena = MountainSkillCommon.FindArena(boss.transform.position);
                    // With nobody in the arena, it idles in 0.5 s ticks without advancing the
                    // cycle, and Reset clears the watch once players return.
                    if (MistSkillCommon.ArenaPlayers(boss, cycleArena, arenaCheckRadius).Count == 0)
                    {
                        noPlayers.Tick(2, boss, cycleArena, arenaCheckRadius);
                        yield return new WaitForSeconds(0.5f);
                        continue;
                    }
                    noPlayers.Reset();
                    // With the invulnerability windows off, the demo gate opens once, on the first
                    // cycle that has players, and closes after that cycle's final rest. The
                    // finally block releases it in any case.
                    if (!demoOpen && !demoDone && !InvulnBonusWindow.Enabled(p))
                    {
                        demoOpen = true;
                        MistDemoGate.Begin(owner, boss, p, 2);
                    }

                    // 2사이클 = 2페의 본체.
                    // ① → 산 승천: 2페 2사이클 시작 시. 각 사이클의 2페 → 1페 사이.
                    if (useAscent && owner.Ascent.State < AscentState.Perched)
                    {
                        yield return MistAscentSkill.RunOnce(owner, boss, ascentParams, arenaCheckRadius, stopAtHp);
                        if (!MistSkillCommon.CanRun(boss, stopAtHp)) break;
                    }

                    // 2사이클 01–02: 검은 콩포자 매복으로 원정대 유인
                    yield return MistSkillCommon.WaitRaid(owner, boss, stopAtHp);
                    // 첫 사이클 이후에는 매 사이클 새 시커 웨이브를 부른다.
                    if (!firstCycle) MistAmbushSkill.SummonCycleSeekers(boss, p, arenaCheckRadius);
                    bool phaseStart = firstCycle;
                    firstCycle = false;
                    MistCycleProgress.Send(owner, boss, 0, 2);
                    yield return InvulnBonusWindow.Track(boss, MistAmbushSkill.RunOnce(owner, boss,
                        ambushParams, arenaCheckRadius, stopAtHp, phaseStart));
                    MistPatternDrain.OnPatternDone(owner, boss, 2, 0);
                    if (!MistSkillCommon.CanRun(boss, stopAtHp)) break;

                    // 2사이클 03: 배회 30초
                    MistCycleProgress.Send(owner, boss, 1, 2);
                    yield return InvulnBonusWindow.Rest(boss, restAfterAmbush, stopAtHp);
                    if (!MistSkillCommon.CanRun(boss, stopAtHp)) break;

                    // 2사이클 04–05: 알술사 / 조각사 생산 (체력바 갱신은 RunOnce 내부)
                    yield return MistSkillCommon.WaitRaid(owner, boss, stopAtHp);
                    MistCycleProgress.Send(owner, boss, 2, 2);
                    yield return InvulnBonusWindow.Track(boss, BroodSacSkill.RunOnce(owner, boss, broodParams, arenaCheckRadius, stopAtHp));
                    MistPatternDrain.OnPatternDone(owner, boss, 2, 2);
                    if (!MistSkillCommon.CanRun(boss, stopAtHp)) break;

                    // 2사이클 06: 배회 20초
                    MistCycleProgress.Send(owner, boss, 3, 2);
                    yield return InvulnBonusWindow.Rest(boss, afterBroodToSpores, stopAtHp);
                    if (!MistSkillCommon.CanRun(boss, stopAtHp)) break;

                    // 2사이클 07: 산 구간이면 승천 서지, 아니면 포자 파트
                    yield return MistSkillCommon.WaitRaid(owner, boss, stopAtHp);
                    MistCycleProgress.Send(owner, boss, 4, 2);

                    // Step 4 runs either the surge or the spore part, never both.
                    if (useAscent)
                        yield return InvulnBonusWindow.Track(boss, MistAscentSkill.RunSurge(
                            owner, boss, ascentParams, arenaCheckRadius, stopAtHp));
                    else
                        yield return InvulnBonusWindow.Track(boss, MistCycleSkill.RunSporePart(
                            owner, boss, wispParams, sporeParams, arenaCheckRadius, stopAtHp, part1Max, sporeClouds));
                    MistPatternDrain.OnPatternDone(owner, boss, 2, 4);
                    if (!MistSkillCommon.CanRun(boss, stopAtHp)) break;

                    // 2사이클 08: 배회 5초
                    MistCycleProgress.Send(owner, boss, 5, 2);
                    yield return InvulnBonusWindow.Rest(boss, afterSporesToBrood, stopAtHp);
                    if (!MistSkillCommon.CanRun(boss, stopAtHp)) break;

                    // 2사이클 09: 한 대 더 — 2페 → 1페 직전
                    yield return MistSkillCommon.WaitRaid(owner, boss, stopAtHp);
                    MistCycleProgress.Send(owner, boss, 6, 2);
                    yield return InvulnBonusWindow.Track(boss, BroodSacSkill.RunOnce(owner, boss, broodParams, arenaCheckRadius, stopAtHp));
                    MistPatternDrain.OnPatternDone(owner, boss, 2, 6);
                    if (!MistSkillCommon.CanRun(boss, stopAtHp)) break;

                    // 2사이클 10: 배회 30초 (끝나면 2사이클 반복)
                    MistCycleProgress.Send(owner, boss, 7, 2);
                    yield return InvulnBonusWindow.Rest(boss, restAfterBrood, stopAtHp);
                    if (demoOpen)
                    {
                        demoOpen = false;
                        demoDone = true;
                        MistDemoGate.End(boss, 0f);
                    }
                    MistCycleProgress.Send(owner, boss, 8, 2);
                }
            }
            finally
            {
                InvulnBonusWindow.Release(boss, 2, stopAtHp);
                MistDemoGate.Release(boss);
                MistCycleProgress.Clear(owner, boss);
                // The brood coroutine is stopped before the leftover eggs are cleared, so it can't
                // lay eggs after the clear.
                if (earlyBrood != null && owner != null) owner.StopCoroutine(earlyBrood);
                BroodSacSkill.ClearLeftoverEggs(boss);
                if (seekerLoop != null && owner != null) owner.StopCoroutine(seekerLoop);
                MistSkillCommon.LogCoordinatorEnd(2, boss, stopAtHp);
                // Retires every live cloud in the owner's shared state, not just the local
                // sporeClouds list.
                if (owner != null) CreepingSporesSkill.Retire(owner, boss, owner.Clouds.Snapshot());
                // 산 상공(upper)에서 끝난 경우는 「다음 페이즈가 산 승천을 이어받는」 상황이라
                // 보스를 공중에 남겨둔다. 그 외(체력 임계 이하 종료·보스 사망·비활성 전환)에는
                // 오를 동안 깔아 둔 아우라 방벽·올라가는 중인 시각 장치를 걷어 낸다.
                bool handToPhase3 = owner != null && MistAscentState.IsHandover(boss, stopAtHp)
                    && RiftJson.GetStr(owner.PhaseParams("mist_cycle_3"), "level", "floor") == "upper";
                // Cleanup runs only when the ascent was used, it is not a handover, and the ascent
                // is not Idle.
                if (useAscent && owner != null && !handToPhase3 && owner.Ascent.State != AscentState.Idle)
                {
                    var bossView = boss != null ? boss.GetComponent<ZNetView>() : null;
                    var st = owner.Ascent;
                    // 덱 꼭대기나 시작선(추락 상공)에 남으면 Stop→MonsterAI.OnDestroy→Destroy 채
                    // 땅으로 뚝 떨어져 이동한다. 여기까지 '온' 경로(⑤②⑦ 분기·비상)라 솜을 남길 이유가
                    // 없으니 원위치로 돌린 뒤 걷어 낸다. 붕괴 경로는 이미 기둥 옆 지면일 수 있어 건드리지 않음.
                    if (boss != null && !boss.IsDead() && bossView != null && bossView.IsValid() && bossView.IsOwner()
                        && boss.transform.position.y > st.Y0 + 1f)
                        MistBossGuard.TeleportTo(boss, new Vector3(st.Center.x, st.Y0 + 0.3f, st.Center.z));
                    MistAscentSkill.FadeFog(bossView, st, new AscentCfg(ascentParams));
                    st.Guard.Unpin(owner, boss);
                    st.Shutdown(bossView, boss, false);
                }
            }
        }

        // 시커(흑콩포자)를 별도 간격(seekerRespawnInterval)으로 다시 소환.
        // 중앙 매복(MistAmbushSkill)과 독립으로 돌아 모두 잡으면 간격 뒤 한 번에 다시 나온다.
        // 공중에서는 시커가 놀지 않도록(seekerPauseDuringAscent 기본 true) 오르기·붕괴의 공중 대기
        // 구간(AscentState.Flying, 보스가 실제로 날 수 있는 유일한 구간)에서만 일시정지한다.
        private static IEnumerator SeekerRespawnLoop(BossPhaseController owner, Character boss,
            Dictionary<string, object> p, float arenaCheckRadius, double stopAtHp, bool pauseDuringAscent)
        {
            // The interval is at least 1 s. The single WaitForSeconds is reused for every pass.
            float interval = Mathf.Max(1, (float)RiftJson.GetNum(p, "seekerRespawnInterval", 10));
            var wait = new WaitForSeconds(interval);
            while (MistSkillCommon.CanRun(boss, stopAtHp))
            {
                yield return wait;
                if (!MistSkillCommon.CanRun(boss, stopAtHp)) yield break;

                // A skipped summon is not made up later; the next try comes one full interval
                // afterward.
                if (owner != null && owner.RaidActive) continue;

                // Only Flying pauses respawns; Perched and other ascent states still summon.
                if (pauseDuringAscent && owner != null && owner.Ascent.State == AscentState.Flying)
                    continue;

                MistAmbushSkill.SummonTopUp(boss, p, arenaCheckRadius);
            }
        }

        // 알술사(BroodSacSkill)를 페이즈 패턴 순서와 무관하게 HP 임계(earlyBroodHpPercent) 경계로 일찍
        // 발동 — 4페 시작선. 비행(Flying) 중에는 보류.
        private static IEnumerator EarlyBrood(BossPhaseController owner, Character boss,
            Dictionary<string, object> broodParams, float arenaCheckRadius, double stopAtHp, double earlyHpPercent)
        {
            var wait = new WaitForSeconds(0.2f);
            while (MistSkillCommon.CanRun(boss, stopAtHp))
            {
                // HP is checked every 0.2 s. With the defaults, this fires at 52% HP, before the
                // loop stops at 40%. It runs the brood at most once, after any Flying stretch
                // ends.
                if (boss.GetHealthPercentage() <= earlyHpPercent)
                {
                    while (owner != null && owner.Ascent.State == AscentState.Flying && MistSkillCommon.CanRun(boss, stopAtHp))
                        yield return wait;
                    if (!MistSkillCommon.CanRun(boss, stopAtHp)) yield break;
                    yield return BroodSacSkill.RunOnce(owner, boss, broodParams, arenaCheckRadius, stopAtHp);
                    yield break;
                }
                yield return wait;
            }
        }
    }
}
