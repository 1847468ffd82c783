using System;
using System.Collections;
using System.Collections.Generic;
using Jotunn.Managers;
using Rift.Arena;
using Rift.Config;
using UnityEngine;

namespace Rift.Boss.Skills
{
    /// <summary>
    /// 미스트 1단계 cycle 페이즈. 파라미터는 페이즈 설정(p)에서 읽는다.
    ///  1) 포자 파트: 요정의 베일 빛기둥 + 포자 지대 배치(part1MaxSeconds 제한).
    ///  2) 휴식(restAfterPart1Seconds).
    ///  3) 맹독의 안개(toxic_mist) 1회.
    ///  4) 휴식(restAfterToxicSeconds).
    /// 보스 체력이 earlyWispHpPercent 이하에 처음 도달하면 휴식을 끊고 포자 파트를 한 번 더 실행한다.
    /// 보스 체력이 stopAtHpPercent 이하가 되면 종료한다.
    /// </summary>
    internal static class MistCycleSkill
    {
        /// <summary>
        /// Shared between the watcher coroutine and the rest loop; it is a class because iterator
        /// methods cannot take ref parameters, so both sides must hold the same object.
        /// </summary>
        private sealed class EarlyWisp
        {
            internal bool Armed; // 휴식 중 임계 도달 - RestWithEarly 가 곧바로 포자 파트로 넘어간다
            /// <summary>
            /// Once set, the watcher exits and no early spore part can happen again in this phase.
            /// </summary>
            internal bool Used;
            internal bool InSpore; // 포자 파트 진행 중 - 임계 도달 시 무장 없이 소진만 한다
        }

        internal static IEnumerator Run(BossPhaseController owner,
            Character boss, Dictionary<string, object> p)
        {
            float restBefore = (float)RiftJson.GetNum(p, "restAfterPart1Seconds", 30);
            float restMid = (float)RiftJson.GetNum(p, "restAfterToxicSeconds", 30);
            float arenaCheckRadius = (float)RiftJson.GetNum(p, "arenaCheckRadius", 80);
            double stopAtHp = RiftJson.GetNum(p, "stopAtHpPercent", 0.6);
            // Clamped to at least 1 s so the spore part's deadline is never zero or negative.
            float part1Max = Mathf.Max(1f, (float)RiftJson.GetNum(p, "part1MaxSeconds", 90));

            // Checked before Begin, which sits outside the try, so an early exit here leaves
            // nothing to release.
            if (!MistSkillCommon.CanRun(boss, stopAtHp)) yield break;
            InvulnBonusWindow.Begin(owner, boss, 1, owner.PhaseHp("mist_cycle"), stopAtHp, p);

            Dictionary<string, object> wispParams = owner.PhaseParams("wisp_veil");
            Dictionary<string, object> sporeParams = owner.PhaseParams("creeping_spores");
            Dictionary<string, object> toxicParams = owner.PhaseParams("toxic_mist");
            // Clouds from every spore part in this phase; bound or fast ones stay here across
            // parts and are retired in the finally.
            List<MistCloudState.Cloud> batchClouds = new List<MistCloudState.Cloud>();

            bool firstEntry = true;
            MistSkillCommon.NoPlayerWatch noPlayer = new MistSkillCommon.NoPlayerWatch();
            EarlyWisp earlyWisp = new EarlyWisp();
            // 보스가 earlyWispHpPercent 이하에 처음 도달하면 휴식을 끊고 포자 파트를 한 번 더 돌린다
            Coroutine earlyWispWatcher = owner.StartCoroutine(WatchEarlyWisp(boss, stopAtHp,
                RiftJson.GetNum(p, "earlyWispHpPercent", 0.68), earlyWisp));
            // 쫄 보충 타이머 - 습격 중에는 보충하지 않는다
            Coroutine seekerRespawn = owner.StartCoroutine(
                SeekerRespawnLoop(owner, boss, p, arenaCheckRadius, stopAtHp));
            // The demo gate begins at most once per phase: it ends after the first full loop, and
            // demoGateDone then blocks a restart.
            bool demoGateBegun = false;
            bool demoGateDone = false;
            try
            {
                for (; MistSkillCommon.CanRun(boss, stopAtHp);)
                {
                    ArenaLifecycleComponent concreteArena = MountainSkillCommon.FindArena(boss.transform.position);
                    // With no players in range, the loop polls every 0.5 s and skips the rest of
                    // the loop.
                    if (MistSkillCommon.ArenaPlayers(boss, concreteArena, arenaCheckRadius).Count == 0)
                    {
                        noPlayer.Tick(1, boss, concreteArena, arenaCheckRadius);
                        yield return new WaitForSeconds(0.5f);
                        continue;
                    }
                    noPlayer.Reset();
                    if (!demoGateBegun && !demoGateDone && !InvulnBonusWindow.Enabled(p))
                    {
                        demoGateBegun = true;
                        MistDemoGate.Begin(owner, boss, p, 1);
                    }
                    yield return MistSkillCommon.WaitRaid(owner, boss, stopAtHp);
                    if (!MistSkillCommon.CanRun(boss, stopAtHp)) break;
                    // Seekers are summoned only on the first entry that has players; later losses
                    // are topped up by SeekerRespawnLoop.
                    if (firstEntry) MistAmbushSkill.SummonCycleSeekers(boss, p, arenaCheckRadius);
                    firstEntry = false;
                    // If the threshold was crossed before this spore part, this part counts as the
                    // early one; without this, the following rest would run a second extra part.
                    if (earlyWisp.Armed) { earlyWisp.Armed = false; earlyWisp.Used = true; } // 이미 포자 파트로 들어가므로 소진만 한다
                    // While set, a threshold crossing only consumes the early part instead of
                    // arming it.
                    earlyWisp.InSpore = true;
                    yield return InvulnBonusWindow.Track(boss, RunSporePart(owner, boss, wispParams, sporeParams,
                        arenaCheckRadius, stopAtHp, part1Max, batchClouds));
                    earlyWisp.InSpore = false;
                    // Health can cross stopAtHp during any yield, so it is checked again after
                    // each step.
                    if (!MistSkillCommon.CanRun(boss, stopAtHp)) break;
                    yield return RestWithEarly(owner, boss, wispParams, sporeParams, arenaCheckRadius, stopAtHp,
                        part1Max, batchClouds, earlyWisp, restBefore);

                    if (!MistSkillCommon.CanRun(boss, stopAtHp)) break;
                    yield return MistSkillCommon.WaitRaid(owner, boss, stopAtHp);
                    if (!MistSkillCommon.CanRun(boss, stopAtHp)) break;
                    yield return InvulnBonusWindow.Track(boss, ToxicMistSkill.RunOnce(owner, boss, toxicParams,
                        arenaCheckRadius, stopAtHp));
                    if (!MistSkillCommon.CanRun(boss, stopAtHp)) break;
                    yield return RestWithEarly(owner, boss, wispParams, sporeParams, arenaCheckRadius, stopAtHp,
                        part1Max, batchClouds, earlyWisp, restMid);
                    // Runs after the first complete spore, rest, toxic, rest loop.
                    if (demoGateBegun)
                    {
                        demoGateBegun = false;
                        demoGateDone = true;
                        MistDemoGate.End(boss, 0f);
                    }
                    concreteArena = null;
                }
            }
            finally
            {
                // Runs on every exit from the loop, including break.
                InvulnBonusWindow.Release(boss, 1, stopAtHp);
                MistDemoGate.Release(boss);
                // Owner may already be destroyed, so the helper coroutines are stopped only when
                // it exists.
                if (earlyWispWatcher != null && owner != null) owner.StopCoroutine(earlyWispWatcher);
                if (seekerRespawn != null && owner != null) owner.StopCoroutine(seekerRespawn);
                MistSkillCommon.LogCoordinatorEnd(1, boss, stopAtHp);
                ZNetView nviewEnd = boss != null ? boss.GetComponent<ZNetView>() : null;
                // Only the owning instance with a live boss keeps bound and fast clouds; otherwise
                // every cloud in the batch is retired.
                bool ownerEnd = boss != null && !boss.IsDead()
                    && nviewEnd != null && nviewEnd.IsOwner();
                if (ownerEnd)
                {
                    List<MistCloudState.Cloud> leftover = new List<MistCloudState.Cloud>();
                    foreach (MistCloudState.Cloud c in batchClouds)
                        if (!c.Bound && !c.Fast) leftover.Add(c);
                    CreepingSporesSkill.Retire(owner, boss, leftover);
                    batchClouds.Clear();
                }
                else CreepingSporesSkill.Retire(owner, boss, batchClouds);
            }
        }

        /// <summary>
        /// 쫄 보충 타이머(seekerRespawnInterval 간격). 습격 중에는 건너뛴다.
        /// Run 의 끝에서 StopCoroutine 된다.
        /// </summary>
        private static IEnumerator SeekerRespawnLoop(BossPhaseController owner, Character boss,
            Dictionary<string, object> p, float arenaCheckRadius, double stopAtHp)
        {
            // One wait object is reused; the interval is clamped to at least 1 s.
            var wait = new WaitForSeconds(
                Mathf.Max(1f, (float)RiftJson.GetNum(p, "seekerRespawnInterval", 15)));
            while (MistSkillCommon.CanRun(boss, stopAtHp))
            {
                yield return wait;
                // Health may have crossed the threshold during the wait.
                if (!MistSkillCommon.CanRun(boss, stopAtHp)) yield break;
                // A raid skips this tick only; the timer keeps running.
                if (owner != null && owner.RaidActive) continue;
                MistAmbushSkill.SummonTopUp(boss, p, arenaCheckRadius);
            }
        }

        /// <summary>
        /// 보스 체력이 earlyHp 이하에 처음 도달하면 1회 무장(Armed)한다.
        /// 포자 파트 진행 중이면 무장하지 않고 소진(Used)만 한다.
        /// </summary>
        private static IEnumerator WatchEarlyWisp(Character boss, double stopAtHp, double earlyHp, EarlyWisp st)
        {
            // Polls every 0.2 s, so a crossing can be seen up to 0.2 s late.
            var poll = new WaitForSeconds(0.2f);
            // Also exits when Run has already consumed the early part.
            while (!st.Used && MistSkillCommon.CanRun(boss, stopAtHp))
            {
                if (boss.GetHealthPercentage() <= earlyHp)
                {
                    if (st.InSpore) st.Used = true; // 이미 포자 파트 중 - 추가 실행 없음
                    else st.Armed = true;           // 휴식 중이면 RestWithEarly 가 곧바로 끝낸다
                    yield break;
                }
                yield return poll;
            }
        }

        /// <summary>
        /// seconds 동안 매 프레임 쉬지만, 무장되면 남은 시간 없이 끝내고 포자 파트를 한 번 더 실행한 뒤 다시 쉰다.
        /// </summary>
        private static IEnumerator RestWithEarly(BossPhaseController owner, Character boss,
            Dictionary<string, object> wispParams, Dictionary<string, object> sporeParams,
            float arenaCheckRadius, double stopAtHp,
            float part1Max, List<MistCloudState.Cloud> clouds, EarlyWisp st, float seconds)
        {
            // The rest ends at seconds, when armed, or when CutRest returns true; a seconds value
            // of 0 or less skips it.
            for (float t = 0f; t < seconds && !st.Armed && !InvulnBonusWindow.CutRest(boss, t); t += Time.deltaTime)
            {
                if (!MistSkillCommon.CanRun(boss, stopAtHp)) yield break;
                yield return null;
            }
            // Ending by time or CutRest runs no extra spore part.
            if (!st.Armed) yield break;
            st.Armed = false;
            // Consumed before the part runs so the watcher cannot arm it again.
            st.Used = true;
            if (!MistSkillCommon.CanRun(boss, stopAtHp)) yield break;
            st.InSpore = true;
            yield return InvulnBonusWindow.Track(boss, RunSporePart(owner, boss, wispParams, sporeParams,
                arenaCheckRadius, stopAtHp, part1Max, clouds));
            st.InSpore = false;
            if (!MistSkillCommon.CanRun(boss, stopAtHp)) yield break;
            // After the extra part, a full rest of the original length follows, not the remainder.
            yield return InvulnBonusWindow.Rest(boss, seconds, stopAtHp);
        }

        /// <summary>
        /// 포자 파트 1회: 빛기둥(WispVeilSkill)과 포자 배치(SpawnBatch)를 함께 돌린다.
        /// 빛기둥은 part1Max 가 지나거나, 배치 소환이 끝난 뒤 묶이지 않은 구름이 없으면 멎는다.
        /// 끝나면 묶이지 않은 구름을 해제한다.
        /// </summary>
        internal static IEnumerator RunSporePart(BossPhaseController owner,
            Character boss, Dictionary<string, object> wispParams,
            Dictionary<string, object> sporeParams, float arenaCheckRadius,
            double stopAtHp, float part1Max, List<MistCloudState.Cloud> clouds)
        {
            // Only clouds added from here count for AnyUnbound; clouds kept from earlier parts are
            // ignored.
            int batchStart = clouds.Count;
            bool spawnDone = false; // 첫 포자 배치 소환이 끝났는지
            float part1Start = Time.time;
            // Lights stay on within part1Max while the first batch is still spawning or a cloud
            // from this part is unbound. Example: part1Max 90, spawning done at 10 s, all bound at
            // 25 s gives lights until 25 s.
            Func<bool> keepLights = () => Time.time - part1Start < part1Max
                && (!spawnDone || AnyUnbound(clouds, batchStart));

            // Changed through a callback because iterators cannot take ref parameters; the lambda
            // captures this local.
            int extraLightsRunning = 0; // 추가 빛기둥(ExtraLights) 코루틴이 도는 수
            int cloudTotal = CreepingSporesSkill.CloudTotal(boss, sporeParams, arenaCheckRadius);
            Coroutine spawning = owner.StartCoroutine(SpawnBatch(owner, boss, wispParams, sporeParams,
                arenaCheckRadius, stopAtHp, clouds, batchStart, part1Start, part1Max, keepLights,
                () => spawnDone = true,
                delta => extraLightsRunning += delta));
            try
            {
                yield return WispVeilSkill.RunOnce(owner, boss, wispParams, arenaCheckRadius,
                    stopAtHp, keepLights, cloudTotal);
                // 추가 빛기둥이 아직 돌고 있으면 끝날 때까지 기다린다
                while (extraLightsRunning > 0 && MistSkillCommon.CanRun(boss, stopAtHp))
                    yield return null;
            }
            finally
            {
                // The spawner stops when the lights end, even mid-respawn; extra lights are
                // separate coroutines and are not stopped here.
                if (spawning != null && owner != null) owner.StopCoroutine(spawning);
            }

            // When the phase has ended, Run's finally retires the clouds instead.
            if (!MistSkillCommon.CanRun(boss, stopAtHp)) yield break;
            // Collected first because removing from a list inside its own foreach throws.
            List<MistCloudState.Cloud> unbound = new List<MistCloudState.Cloud>();
            foreach (MistCloudState.Cloud c in clouds)
                if (!c.Bound && !c.Fast) unbound.Add(c);
            foreach (MistCloudState.Cloud c in unbound) clouds.Remove(c);
            CreepingSporesSkill.Retire(owner, boss, unbound);
        }

        /// <summary>
        /// 포자 배치를 소환하고, sporeRespawnSeconds 간격으로 최대 sporeRespawnMax 회 재소환한다.
        /// 재소환마다 추가 빛기둥(ExtraLights)을 함께 켠다. part1Max 가 지나거나 묶이지 않은 구름이 없으면 끝난다.
        /// </summary>
        private static IEnumerator SpawnBatch(BossPhaseController owner, Character boss,
            Dictionary<string, object> wispParams, Dictionary<string, object> sporeParams,
            float arenaCheckRadius, double stopAtHp, List<MistCloudState.Cloud> clouds,
            int batchStart, float part1Start, float part1Max, Func<bool> keepLights,
            Action onDone, Action<int> extraLightsDelta)
        {
            // Taken before the first cast, so the respawn interval counts from its start. Example:
            // 40 s interval and a 5 s cast give the next cast 40 s after the start.
            float lastCast = Time.time;
            yield return CreepingSporesSkill.RunOnce(owner, boss, sporeParams, arenaCheckRadius,
                stopAtHp, clouds);
            // From here keepLights also requires an unbound cloud.
            onDone();

            float respawnSeconds = (float)RiftJson.GetNum(sporeParams, "sporeRespawnSeconds", 40);

            int respawnMax = RiftJson.GetInt(sporeParams, "sporeRespawnMax", 2);
            // With respawnSeconds 0 or less there are no respawns; respawnMax 2 allows up to 3
            // batches.
            for (int n = 0; n < respawnMax && respawnSeconds > 0f; n++)
            {
                while (Time.time - lastCast < respawnSeconds)
                {
                    if (Time.time - part1Start >= part1Max) yield break;
                    yield return null;
                }
                if (Time.time - part1Start >= part1Max || !MistSkillCommon.CanRun(boss, stopAtHp)
                    || !AnyUnbound(clouds, batchStart)) yield break; // 묶이지 않은 구름이 없으면 끝
                lastCast = Time.time;
                // Started on owner, outside the spawner, and counted so RunSporePart waits for it.
                owner.StartCoroutine(ExtraLights(owner, boss, wispParams, arenaCheckRadius,
                    stopAtHp, keepLights, extraLightsDelta,
                    CreepingSporesSkill.CloudTotal(boss, sporeParams, arenaCheckRadius)));
                yield return CreepingSporesSkill.RunOnce(owner, boss, sporeParams, arenaCheckRadius,
                    stopAtHp, clouds);
            }
        }

        /// <summary>
        /// 재소환 때 켜는 추가 빛기둥. extraLightsDelta 로 RunSporePart 의 실행 카운터를 올리고 내린다.
        /// </summary>
        private static IEnumerator ExtraLights(BossPhaseController owner,
            Character boss, Dictionary<string, object> wispParams,
            float arenaCheckRadius, double stopAtHp, Func<bool> keepLights, Action<int> extraLightsDelta, int cloudTotal)
        {
            // Paired with the finally so the counter goes back down when this ends.
            extraLightsDelta(1);
            try
            {
                yield return WispVeilSkill.RunLightsOnly(owner, boss, wispParams,
                    arenaCheckRadius, stopAtHp, keepLights, cloudTotal);
            }
            finally
            {
                extraLightsDelta(-1);
            }
        }

        private static bool AnyUnbound(List<MistCloudState.Cloud> clouds, int from)
        {
            for (int i = from; i < clouds.Count; i++)
            {
                // Dead clouds do not count as unbound.
                if (!clouds[i].Bound && !clouds[i].Fast && !clouds[i].Dead) return true;
            }
            return false;
        }
    }
}
