/*
 * Runs the first ascent transition as a coroutine. It builds a maze of pieces around the arena
 * center and holds the boss while players climb to a lift. It then raises the lift, swaps the deck
 * for the island, and holds the upper fight for a set time. Progress lives in the controller's
 * shared MistAscentState and is saved to the ZNetView, so a restarted run rebuilds the stage from
 * saved pieces and the lift flag and resumes. The phase coroutines share one Flow and report
 * through its Abort and Timeout flags, which the caller checks after each nested yield.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Rift.Arena;
using Rift.Config;
using UnityEngine;

namespace Rift.Boss.Skills
{
    internal static class AshAscend1Skill
    {
        /// <summary>
        /// Poll step for every wait loop here; TimeoutPhase also re-checks pending deaths at this
        /// spacing.
        /// </summary>
        private const float PollSeconds = 0.25f;
        private static readonly WaitForSeconds Poll = new WaitForSeconds(PollSeconds);
        /// <summary>
        /// Extra seconds after warn plus piece rise before MazePhase starts the maze deadline
        /// clock.
        /// </summary>
        private const float RiseBuffer = 0.5f;
        /// <summary>
        /// Added after the lift's computed end so the flow moves on only once the lift has come to
        /// rest.
        /// </summary>
        private const float LiftSettle = 0.15f;

        internal static IEnumerator RunOnce(BossPhaseController owner, Character boss, Dictionary<string, object> p, float arenaCheckRadius, double stopAtHp)
        {
            MistAscentState st = owner.Ascent;
            // A state of 2 or higher, or a boss that fails CanRun against stopAtHp, ends the run
            // before anything is touched.
            if (st.State >= 2 || !MistSkillCommon.CanRun(boss, stopAtHp)) yield break;
            ZNetView nview = boss.GetComponent<ZNetView>();
            ArenaLifecycleComponent arena = MountainSkillCommon.FindArena(boss.transform.position);
            if (nview == null || arena == null) yield break;
            AscentCfg c = new AscentCfg(p);
            AshFanMaze.Cfg mc = new AshFanMaze.Cfg(p);
            AshFanMaze.GroupPlan plan = null;
            AshMazeFlowMath.FanStage stage = AshMazeFlowMath.FanStage.Fresh;
            AshFanMaze.Layout fan;
            // None means a fresh start: the maze is planned from the current target count with a
            // random seed and base yaw. Any other state resumes from the stage derived from the
            // saved pieces and lift flag.
            if (st.State == MistAscentState.None)
            {
                List<Player> targets = MistAscentSkill.Targets(boss, arena, arenaCheckRadius);
                int seed = UnityEngine.Random.Range(1, int.MaxValue);
                int baseYaw = UnityEngine.Random.Range(0, 360);
                plan = AshMazeFlowMath.PlanForFan(mc, targets.Count, arena.FloorRadius, seed, baseYaw, out fan);
                // When the planner reports a fallback reason, the generic ascent runs in its place
                // and this coroutine ends after it; the reason is logged only when the maze config
                // is enabled.
                if (plan.Fallback != null)
                {
                    if (mc.Enabled) Plugin.Log.LogInfo(string.Format("[Rift] 애쉬랜드 전환1 미로 폴백: {0} (대상 {1}명)", plan.Fallback, targets.Count));
                    yield return MistAscentSkill.RunOnce(owner, boss, p, arenaCheckRadius, stopAtHp);
                    yield break;
                }
            }
            else
            {
                stage = AshMazeFlowMath.FanStageOf(st.Pieces, st.LiftOn);
                // A saved Fresh or Expanded stage cannot be resumed by this flow, so the generic
                // ascent takes over; every other stage reuses the saved layout.
                if (stage == AshMazeFlowMath.FanStage.Expanded || stage == AshMazeFlowMath.FanStage.Fresh)
                {
                    yield return MistAscentSkill.RunOnce(owner, boss, p, arenaCheckRadius, stopAtHp);
                    yield break;
                }
                fan = st.Fan;
            }

            // Flow carries everything the phase coroutines need, including the shared Abort,
            // Timeout and RiseDoneAt values they write back.
            Flow f = new Flow
            {
                Owner = owner,
                Boss = boss,
                St = st,
                Nview = nview,
                Arena = arena,
                C = c,
                Mc = mc,
                Fc = new AshMazeFlowMath.FanFlowCfg(p),
                Fan = fan,
                ArenaR = arenaCheckRadius,
                StopAtHp = stopAtHp
            };
            // Stays false on every early exit, abort or exception, which is what lets the finally
            // block shut the state down.
            bool completed = false;
            try
            {
                if (stage == AshMazeFlowMath.FanStage.Fresh)
                {
                    List<Player> players = MistSkillCommon.ArenaPlayers(boss, arena, arenaCheckRadius);
                    // With nobody in the arena nothing is built; the finally block still runs and
                    // shuts down unless this is a handover.
                    if (players.Count == 0) yield break;
                    // Build writes, saves and broadcasts the state before the host exists, so the
                    // host is created afterwards with the returned traps. The plan is non-null
                    // here because Fresh is only kept on the None path.
                    AshMazeTrapHost traps = Build(owner, boss, nview, arena, st, c, fan, plan, players, p, arenaCheckRadius);
                    MistAscentSkill.EnsureLoops(owner, boss, st, c, arenaCheckRadius);
                    f.Host = new AshMazeHost(nview, st, c, fan, f.Fc) { Traps = traps };
                    f.Host.Assign(f.Targets(), plan);
                }
                else
                {
                    f.Host = new AshMazeHost(nview, st, c, fan, f.Fc);
                    // On resume only the Maze stage restarts traps; Lifting and Solidifying go on
                    // without them.
                    if (stage == AshMazeFlowMath.FanStage.Maze) f.Host.Traps = AshMazeTrapHost.Resume(owner, boss, nview, arena, arenaCheckRadius, st, p, fan);
                    MistAscentSkill.EnsureLoops(owner, boss, st, c, arenaCheckRadius);
                }

                // Stages skip ahead: Fresh and Maze run the maze, Lifting starts at the lift,
                // Solidifying skips lift, rescue and solidify.
                if (stage == AshMazeFlowMath.FanStage.Fresh || stage == AshMazeFlowMath.FanStage.Maze)
                {
                    yield return MazePhase(f, stage == AshMazeFlowMath.FanStage.Fresh);
                    if (f.Abort) yield break;
                }

                if (stage != AshMazeFlowMath.FanStage.Solidifying)
                {
                    // Timeout is set by MazePhase when the deadline ran out before players
                    // departed.
                    if (f.Timeout)
                    {
                        yield return TimeoutPhase(f);
                        if (f.Abort) yield break;
                    }
                    // Passing true for a saved Lifting stage keeps the lift's saved start and
                    // waits only its remaining time.
                    yield return LiftPhase(f, stage == AshMazeFlowMath.FanStage.Lifting);
                    if (f.Abort) yield break;
                    AshSkillCommon.Evt(nview, 0, 163, st.Center, f.Fc.ExpandWarnSeconds);
                    int moved = f.Host.Rescue(f.Targets());
                    if (f.Timeout || moved > 0) Plugin.Log.LogInfo(string.Format("[Rift] 애쉬랜드 승강대 도착: 섬 위 구조 {0}명, 시간 초과 {1}", moved, f.Timeout));
                    int violations;
                    // Violations are only logged; the built pieces stay either way.
                    int built = f.Host.Solidify(out violations);
                    if (violations > 0) Plugin.Log.LogWarning(string.Format("[Rift] 애쉬랜드 승강대 이후 조각 검증 위반 {0}건(칸 간격/높이차/겹침), 새 조각 {1}개", violations, built));
                }

                yield return SolidifyPhase(f, stage == AshMazeFlowMath.FanStage.Solidifying);
                if (f.Abort) yield break;

                // The boss is freed and the state moves to Upper with leash radius BossR, then
                // saved, so a restart sees the upper stage.
                st.Guard.Release(boss);
                st.Guard.Unpin(owner, boss);
                st.State = MistAscentState.Upper;
                st.LeashRadius = c.BossR;
                st.Save(nview);
                // Event 95 carries 1 after a timeout and 0 otherwise.
                MistSkillCommon.Evt(nview, f.Timeout ? 1 : 0, 95, boss.transform.position, 0f);
                MistAscentSkill.EnsureLoops(owner, boss, st, c, arenaCheckRadius);

                bool fogFaded = false;
                bool receded = false;
                float fightStart = Time.time;
                // Fog fades and poison recedes each once, gated by flags, at their thresholds from
                // fight start. For example, with FogHoldAfterFight 5 the fade fires on the first
                // poll at or after 5 s.
                while (Time.time - fightStart < c.FightSeconds)
                {
                    if (!MistSkillCommon.CanRun(boss, stopAtHp)) yield break;
                    float t = Time.time - fightStart;
                    if (!fogFaded && t >= c.FogHoldAfterFight)
                    {
                        fogFaded = true;
                        MistAscentSkill.FadeFog(nview, st, c);
                    }
                    if (!receded && t >= c.PoisonHoldAtMax)
                    {
                        receded = true;
                        MistAscentSkill.SetPoison(nview, st, c.PoisonHold, c.PoisonRecede);
                    }
                    yield return Poll;
                }
                completed = true;
            }
            finally
            {
                // Fog still on at exit is faded on every path, completed or not.
                if (st.FogOn && boss != null) MistAscentSkill.FadeFog(nview, st, c);
                st.Guard.Release(boss);
                st.Guard.Unpin(owner, boss);
                // Shutdown happens only for an unfinished run that is not a handover.
                if (!completed && !MistAscentState.IsHandover(boss, stopAtHp)) st.Shutdown(nview, boss, false);
            }
        }

        /// <summary>
        /// A hold window comes first: the boss is held, players are placed once and the host ticks
        /// after the rise. A lift-wait loop follows until DepartWatch reports Early or Timeout.
        /// </summary>
        private static IEnumerator MazePhase(Flow f, bool fresh)
        {
            MistAscentState st = f.St;
            AscentCfg c = f.C;
            float warn = c.WarnSeconds;
            float hold = warn + 2.5f;
            // On resume, elapsed counts from the first live Kind 10 piece, and FanResume turns it
            // and hold into the hold time left and a progress value.
            float elapsed = fresh ? 0f : (PlainsSkillCommon.NowMs() - FirstMazeSpawn(st)) / 1000f;
            float holdLeft;
            float progress;
            AshMazeFlowMath.FanResume(elapsed, hold, out holdLeft, out progress);
            // The deadline clock starts after warn, piece rise and RiseBuffer, measured from
            // spawn. For example, warn 5, PieceRise 2 and elapsed 3 give 5 + 2 + 0.5 − 3 = 4.5 s
            // from now.
            float deadlineStart = Time.time + (warn + c.PieceRise + RiseBuffer - elapsed);
            // Clamped to now so a late resume ticks the host at once.
            f.RiseDoneAt = Mathf.Max(Time.time, deadlineStart);
            bool placed = !fresh;
            // Placement comes one second before warn ends but no sooner than 0.5 s: warn 5 places
            // at 4 s, and warn 1 at 0.5 s. A resumed run is already placed.
            float placeAt = Time.time + Mathf.Max(0.5f, warn - 1f);
            float t0 = Time.time;
            while (Time.time - t0 < holdLeft)
            {
                if (!MistSkillCommon.CanRun(f.Boss, f.StopAtHp))
                {
                    f.Abort = true;
                    yield break;
                }
                MistAscentSkill.Hold(f.Owner, f.Boss, st);
                if (!placed && Time.time >= placeAt)
                {
                    placed = true;
                    f.Host.PlaceAll(f.Targets());
                }
                if (Time.time >= f.RiseDoneAt) f.Host.Tick(f.Targets(), Time.time);
                yield return Poll;
            }

            float bx;
            float bz;
            AshMazeFlowMath.BossWaitPoint(f.Fan != null ? f.Fan.BaseYaw : 0, f.Fc.BossWaitRadius, out bx, out bz);
            Vector3 wait = new Vector3(st.Center.x + bx, st.Y0 + c.LedgeTop + 0.3f, st.Center.z + bz);
            // The boss is moved to the wait point on a fresh run, or when it sits more than 1.5
            // below it.
            if (fresh || f.Boss.transform.position.y < wait.y - 1.5f) MistBossGuard.TeleportTo(f.Boss, wait);
            if (fresh && c.FogRise > 0f)
            {
                st.FogOn = true;
                MistSkillCommon.Evt(f.Nview, 0, 93, st.Center, c.FogRise);
            }
            if (!st.PoisonOn) MistAscentSkill.SetPoison(f.Nview, st, f.Fc.LavaHoldHeight, c.PoisonRise);

            float deadline = f.Fc.DeadlineSeconds;
            int lastOn = -1;
            int lastTotal = -1;
            int notices = 0;
            bool announced = !fresh;
            AshMazeFlowMath.DepartWatch depart = new AshMazeFlowMath.DepartWatch();
            MistSkillCommon.NoPlayerWatch watch = new MistSkillCommon.NoPlayerWatch();
            // With no layout this loop is skipped and Timeout stays false; otherwise it leaves
            // only by abort or a depart result.
            while (f.Fan != null)
            {
                if (!MistSkillCommon.CanRun(f.Boss, f.StopAtHp))
                {
                    f.Abort = true;
                    yield break;
                }
                MistAscentSkill.Hold(f.Owner, f.Boss, st);
                float now = Time.time;
                List<Player> targets = f.Targets();
                int on = f.Host.CountOnLift(targets);
                // Event 94 is sent only when the on-lift or total count changes, not every poll.
                if (on != lastOn || targets.Count != lastTotal)
                {
                    lastOn = on;
                    lastTotal = targets.Count;
                    MistSkillCommon.Evt(f.Nview, on, 94, st.Center, targets.Count);
                }
                // The no-player watch advances only while the target list is empty and restarts
                // once anyone is back.
                if (targets.Count == 0) watch.Tick(2, f.Boss, f.Arena, f.ArenaR);
                else watch.Reset();
                if (now >= f.RiseDoneAt) f.Host.Tick(targets, now);
                if (!announced && now >= deadlineStart)
                {
                    announced = true;
                    AshSkillCommon.Evt(f.Nview, 0, 162, st.Center, deadline);
                }
                // Time before deadlineStart does not count down. For example, deadline 60 and 10 s
                // past the start leave 50.
                float remaining = deadline - Mathf.Max(0f, now - deadlineStart);
                int due = AshMazeFlowMath.TimeLeftNotices(remaining, f.Fc.TimeLeftAt);
                // Event 168 fires only when one more TimeLeftAt threshold has been crossed since
                // the last notice.
                if (due > notices)
                {
                    notices = due;
                    AshSkillCommon.Evt(f.Nview, 0, 168, st.Center, Mathf.Max(0f, remaining));
                }
                // Early and Timeout both end the loop; only Timeout sends the flow through
                // TimeoutPhase.
                AshMazeFlowMath.Depart d = depart.Update(on, targets.Count, f.Host.PendingDead(targets), now, remaining, c.ArriveHold, f.Fc.RespawnWaitSeconds);
                if (d == AshMazeFlowMath.Depart.Early)
                {
                    break;
                }
                if (d == AshMazeFlowMath.Depart.Timeout)
                {
                    f.Timeout = true;
                    break;
                }
                yield return Poll;
            }
        }

        /// <summary>
        /// Hits the targets, waits one second, gathers them to the lift, then polls until
        /// RespawnWaitDone accepts the pending dead count and wait time, and logs the totals.
        /// </summary>
        private static IEnumerator TimeoutPhase(Flow f)
        {
            int hit = f.Host.TimeoutHit(f.Boss, f.Targets());
            yield return f.Until(Time.time + 1f);
            if (f.Abort) yield break;
            int moved = f.Host.GatherToLift(f.Targets());
            float waitStart = Time.time;
            int pending;
            while (true)
            {
                pending = f.Host.PendingDead(f.Targets());
                if (AshMazeFlowMath.RespawnWaitDone(pending, Time.time - waitStart, f.Fc.RespawnWaitSeconds)) break;
                yield return f.Until(Time.time + PollSeconds);
                if (f.Abort) yield break;
            }
            Plugin.Log.LogInfo(string.Format("[Rift] 애쉬랜드 미로 시간 초과: 피해 {0}명, 승강대로 이동 {1}명, 부활 대기 후 남은 사망자 {2}명({3:0.0}초 대기)", hit, moved, pending, Time.time - waitStart));
        }

        /// <summary>
        /// A fresh lift stops the traps, saves the lift timing and announces it. Both fresh and
        /// resumed runs then wait out the saved end time plus LiftSettle.
        /// </summary>
        private static IEnumerator LiftPhase(Flow f, bool resumed)
        {
            MistAscentState st = f.St;
            if (!resumed)
            {
                f.Host.Traps?.Stop(false);
                // Rounded down to 100 ms, e.g. 123456789 becomes 123456700, so the saved start and
                // the encoded event id agree.
                long startMs = PlainsSkillCommon.NowMs() / 100L * 100L;
                st.SetLift(startMs, f.Fan != null ? f.Fan.FloorTop : 0.3f, f.C.BossTop, f.Fc.LiftSeconds);
                st.Save(f.Nview);
                AshSkillCommon.Evt(f.Nview, AshLiftMath.EncodeStartId(startMs), 167, st.Center, f.Fc.LiftSeconds);
            }
            // For example, a start of 1000 ms, an 8 s lift and a now of 5000 ms give 4 + 0.15 =
            // 4.15 s.
            float left = (st.LiftStartMs + (long)(st.LiftSeconds * 1000f) - PlainsSkillCommon.NowMs()) / 1000f + LiftSettle;
            yield return f.Until(Time.time + Mathf.Max(0f, left));
        }

        /// <summary>
        /// Steps run on a timeline anchored at t6: sink at 1.5 s, sweep at 2.3, deck and lift
        /// removal at 2.5, and island clear at 3.0. On resume, t6 is moved back by the age of the
        /// newest Kind 4 piece, so steps already due run at once.
        /// </summary>
        private static IEnumerator SolidifyPhase(Flow f, bool resumed)
        {
            MistAscentState st = f.St;
            AscentCfg c = f.C;
            float age = resumed ? (PlainsSkillCommon.NowMs() - NewestRingSpawn(st)) / 1000f : 0f;
            float t6 = Time.time - age;
            yield return f.Until(t6 + 1.5f);
            if (f.Abort) yield break;
            f.Host.SinkMaze();
            yield return f.Until(t6 + 2.3f);
            if (f.Abort) yield break;
            int swept = f.Host.Sweep(f.Targets());
            if (swept > 0) Plugin.Log.LogInfo(string.Format("[Rift] 애쉬랜드 데크 교체 전 구조 {0}명(바깥 띠/낙오)", swept));
            yield return f.Until(t6 + 2.5f);
            if (f.Abort) yield break;
            // Poison rises to PoisonMax only when RemoveDeckAndLift reports it removed them.
            if (f.Host.RemoveDeckAndLift()) MistAscentSkill.SetPoison(f.Nview, st, c.PoisonMax, f.Fc.LavaAfterRiseSpeed);
            yield return f.Until(t6 + 3f);
            if (f.Abort) yield break;
            f.Host.ClearIslandCenter(f.Targets());
            Vector3 island = new Vector3(st.Center.x, st.Y0 + c.BossTop + 0.3f, st.Center.z);
            Vector3 bp = f.Boss.transform.position;
            // The boss is moved to the island when it is more than 1.5 below it or more than 1 m
            // away horizontally.
            if (bp.y < island.y - 1.5f || Vector2.Distance(new Vector2(bp.x, bp.z), new Vector2(island.x, island.z)) > 1f) MistBossGuard.TeleportTo(f.Boss, island);
        }

        /// <summary>
        /// Samples the floor height 3 m inside the floor edge on +x and resets the state around it.
        /// It generates and stores the pieces, marks Climbing and saves before broadcasting the
        /// maze, starting traps and sending pieces. FirstMazeSpawn works there because the pieces
        /// are already stored.
        /// </summary>
        private static AshMazeTrapHost Build(BossPhaseController owner, Character boss, ZNetView nview, ArenaLifecycleComponent arena, MistAscentState st, AscentCfg c, AshFanMaze.Layout fan, AshFanMaze.GroupPlan plan, List<Player> players, Dictionary<string, object> p, float arenaCheckRadius)
        {
            Vector3 arenaPos = arena.transform.position;
            float floorR = arena.FloorRadius;
            float floorY;
            ArenaFloor.TryGetFloorY(new Vector3(arenaPos.x + floorR - 3f, arenaPos.y, arenaPos.z), arena, out floorY);
            st.Clear();
            st.Y0 = floorY;
            st.Center = new Vector3(arenaPos.x, floorY, arenaPos.z);
            st.FloorR = floorR;
            int violations;
            List<AscentPiece> pieces = AshFanPieces.GenerateFanMaze(c, fan, st.Center, floorR, PlainsSkillCommon.NowMs(), out violations);
            st.Pieces.AddRange(pieces);
            st.State = MistAscentState.Climbing;
            st.MazeText = AshFanMaze.Encode(fan);
            st.Fan = fan;
            st.Save(nview);
            Plugin.Log.LogInfo(string.Format("[Rift] 애쉬랜드 미로 오르막 시작: 조각 {0}개, 그룹 {1}, 시드 {2}, 바닥 y0={3:0.00}", pieces.Count, plan.Groups, fan.Seed, floorY));
            if (violations > 0) Plugin.Log.LogWarning(string.Format("[Rift] 애쉬랜드 미로 오르막 검증 위반 {0}건(데크 높이/승강대 반경/통로 높이/홀 벽 높이)", violations));
            AshSkillCommon.TauntLong(boss, "rift_taunt_ash_ascend1");
            BossPhaseController.SendAshMaze(nview, 1, floorY, st.MazeText);
            AshMazeTrapHost traps = AshMazeTrapHost.Start(owner, boss, nview, arena, arenaCheckRadius, st, c, p, fan, FirstMazeSpawn(st));
            MistSkillCommon.Evt(nview, UnityEngine.Random.Range(1, int.MaxValue), 91, st.Center, c.WarnSeconds);
            AshSkillCommon.Evt(nview, plan.ActiveMask, 160, st.Center, c.WarnSeconds);
            MistAscentSkill.SendPieces(nview, st, pieces);
            st.Guard.Refresh(boss);
            st.Guard.Pin(owner, boss);
            return traps;
        }

        /// <summary>
        /// Spawn time of the first live Kind 10 piece; with none, now is used so the elapsed time
        /// is zero.
        /// </summary>
        private static long FirstMazeSpawn(MistAscentState st)
        {
            foreach (AscentPiece piece in st.Pieces)
            {
                if (!piece.Removed && piece.Kind == 10) return piece.SpawnMs;
            }
            return PlainsSkillCommon.NowMs();
        }

        /// <summary>
        /// Latest spawn among live Kind 4 pieces; with none, now is used so the age is zero.
        /// </summary>
        private static long NewestRingSpawn(MistAscentState st)
        {
            long newest = 0L;
            foreach (AscentPiece piece in st.Pieces)
            {
                if (!piece.Removed && piece.Kind == 4 && piece.SpawnMs > newest) newest = piece.SpawnMs;
            }
            return newest > 0L ? newest : PlainsSkillCommon.NowMs();
        }

        private sealed class Flow
        {
            internal BossPhaseController Owner;
            internal Character Boss;
            internal MistAscentState St;
            internal ZNetView Nview;
            internal ArenaLifecycleComponent Arena;
            internal AscentCfg C;
            internal AshFanMaze.Cfg Mc;
            internal AshMazeFlowMath.FanFlowCfg Fc;
            internal AshFanMaze.Layout Fan;
            internal AshMazeHost Host;
            internal float ArenaR;
            internal float RiseDoneAt;
            internal double StopAtHp;
            internal bool Abort;
            internal bool Timeout;

            internal List<Player> Targets()
            {
                return MistAscentSkill.Targets(Boss, Arena, ArenaR);
            }

            /// <summary>
            /// Waits until the given time while holding the boss each poll; sets Abort and stops
            /// early if the boss can no longer run, so callers must check Abort after it.
            /// </summary>
            internal IEnumerator Until(float at)
            {
                while (Time.time < at)
                {
                    if (!MistSkillCommon.CanRun(Boss, StopAtHp))
                    {
                        Abort = true;
                        yield break;
                    }
                    MistAscentSkill.Hold(Owner, Boss, St);
                    yield return Poll;
                }
            }
        }
    }
}
