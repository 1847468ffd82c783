/*
 * Builds a boss skill in which stepping pieces are stacked around the arena centre, and the boss
 * is held on a top platform while poison and fog rise. All of it is broadcast to clients as
 * numbered events on the boss's ZNetView. RunOnce builds the pieces, waits until every
 * non-spectator target stands on high ground or a time cap passes, then switches to chase and runs
 * a timed fight. RunSurge runs only in chase: it sinks one kind of piece, places new rocks and
 * sends a poison surge. All progress lives in owner.Ascent and is saved after each change so that
 * Resume can restore it and restart the poison loop and leash through EnsureLoops.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Rift.Arena;
using Rift.Session;
using UnityEngine;

namespace Rift.Boss.Skills
{
    /// <summary>
    /// 안개 독 오르막: 독 안개와 돌 조각으로 길을 쌓아
    /// 보스 전용 산꼭대기로 보스를 옮긴다.
    /// </summary>
    internal static class MistAscentSkill
    {
        /// <summary>
        /// Event codes passed as the third argument of MistSkillCommon.Evt, one per kind of
        /// broadcast, so clients can tell growth, build, poison, fog, fog info, phase and vanish
        /// messages apart.
        /// </summary>
        private const int EVT_GROW = 90;
        private const int EVT_BUILD = 91;
        private const int EVT_POISON = 92;
        private const int EVT_FOG = 93;
        private const int EVT_FOGINFO = 94;
        private const int EVT_PHASE = 95;
        private const int EVT_VANISH = 96;

        /// <summary>
        /// One WaitForSeconds is shared by every polling loop below, so a 0.25 s tick creates no
        /// new wait object each time.
        /// </summary>
        private static readonly WaitForSeconds Poll = new WaitForSeconds(0.25f);

        // ------------------------------------------------------------ 복구

        /// <summary>저장된 오르막 상태를 복구하고 필요한 루프를 다시 켠다.</summary>
        internal static void Resume(
            BossPhaseController owner,
            Character boss,
            Dictionary<string, object> ap,
            float arenaCheckRadius)
        {
            MistAscentState st = owner.Ascent;
            ZNetView nview = boss != null ? boss.GetComponent<ZNetView>() : null;
            ArenaLifecycleComponent arena = MountainSkillCommon.FindArena(boss.transform.position);
            if (nview == null || arena == null)
                return;
            AscentCfg c = new AscentCfg(ap);
            // Saved data is loaded only while the in-memory state is idle; a run already under way
            // keeps its own state, and the loops are still checked below.
            if (st.State == MistAscentState.S_IDLE
                && st.TryRestore(nview, arena.transform.position, arena.FloorRadius))
            {
                if (st.DeckBuilt)
                {
                    // Deck size is rebuilt from config and the arena radius, not taken from the
                    // save, before the det leash radius is taken from it.
                    st.DeckTop = c.BossTop;
                    // The deck edge sits half a metre inside the floor. For example, a floor
                    // radius of 30 gives DeckOuter 29.5, and in the det state a leash radius of
                    // 27.5.
                    st.DeckOuter = arena.FloorRadius - 0.5f;
                }
                // Det leashes to the deck, chase to the configured BossR; other states keep the
                // restored radius, which EnsureLoops ignores outside chase and det.
                if (st.State == MistAscentState.S_DET)
                    st.LeashRadius = st.DeckOuter - 2f;
                else if (st.State == MistAscentState.S_CHASE)
                    st.LeashRadius = c.BossR;
                Plugin.Log.LogWarning(string.Format(
                    "[Rift] {0} 오르막 상태 복구: 상태={1}, 조각={2}",
                    c.IsRing ? "애쉬랜드" : "안개",
                    st.State,
                    st.Pieces.Count));
            }
            // Runs even when nothing was restored, so a live run whose loop has stopped gets it
            // back.
            EnsureLoops(owner, boss, st, c, arenaCheckRadius);
        }

        /// <summary>상황이 진행 중일 때, 필요한 루프가 꺼져 있으면 다시 켠다.</summary>
        internal static void EnsureLoops(
            BossPhaseController owner,
            Character boss,
            MistAscentState st,
            AscentCfg c,
            float arenaCheckRadius)
        {
            // Each running flag keeps a second copy of a loop from starting; poison is needed in
            // ascend and chase, the leash in chase and det and only with a positive radius.
            if (!st.PoisonLoopRunning
                && (st.State == MistAscentState.S_ASCEND || st.State == MistAscentState.S_CHASE))
                owner.StartCoroutine(MistAscentPoison.Loop(owner, boss, st, c, arenaCheckRadius));
            if (!st.LeashRunning
                && st.LeashRadius > 0f
                && (st.State == MistAscentState.S_CHASE || st.State == MistAscentState.S_DET))
                owner.StartCoroutine(MistBossGuard.Leash(owner, boss, st, c));
        }

        // ------------------------------------------------------------ 1회 실행

        internal static IEnumerator RunOnce(
            BossPhaseController owner,
            Character boss,
            Dictionary<string, object> p,
            float arenaCheckRadius,
            double stopAtHp)
        {
            MistAscentState st = owner.Ascent;
            // Any state at or above S_CHASE ends the run before anything is built; that stage
            // belongs to RunSurge.
            if (st.State >= MistAscentState.S_CHASE || !MistSkillCommon.CanRun(boss, stopAtHp))
                yield break;

            ZNetView nview = boss.GetComponent<ZNetView>();
            ArenaLifecycleComponent arena = MountainSkillCommon.FindArena(boss.transform.position);
            if (nview == null || arena == null)
                yield break;

            AscentCfg c = new AscentCfg(p);
            bool completed = false;
            // Every yield break inside the try still passes through the finally block, which fades
            // fog, frees the boss and, on an early stop, shuts the state down.
            try
            {
                // 0) 시작: 바닥 돌 생성(+ 위험 신호).
                if (st.State == MistAscentState.S_IDLE)
                {
                    List<Player> players = MistSkillCommon.ArenaPlayers(boss, arena, arenaCheckRadius);
                    // With nobody in the arena the run ends at once, and the finally block treats
                    // it as an early stop.
                    if (players.Count == 0)
                        yield break;

                    Build(owner, boss, nview, arena, st, c, players);
                    EnsureLoops(owner, boss, st, c, arenaCheckRadius);
                    float t0 = Time.time;
                    // The boss is re-pinned on every poll during the warning. For example,
                    // WarnSeconds 3 gives 5.5 s of holding, about 22 polls.
                    while (Time.time - t0 < c.WarnSeconds + 2.5f)
                    {
                        if (!MistSkillCommon.CanRun(boss, stopAtHp))
                            yield break;
                        Hold(owner, boss, st);
                        yield return Poll;
                    }

                    // The boss lands 0.3 above the platform top, which stands BossTop above the
                    // floor height y0 at the arena centre.
                    Vector3 onPlatform = new Vector3(st.Center.x, st.Y0 + c.BossTop + 0.3f, st.Center.z);
                    MistBossGuard.TeleportTo(boss, onPlatform);
                    // Fog is sent only for a positive FogRise; FogOn records it so FadeFog and the
                    // finally block know a fade event is owed.
                    if (c.FogRise > 0f)
                    {
                        st.FogOn = true;
                        MistSkillCommon.Evt(nview, 0, EVT_FOG, st.Center, c.FogRise);
                    }
                    t0 = Time.time;
                    while (Time.time - t0 < c.PoisonGrace)
                    {
                        if (!MistSkillCommon.CanRun(boss, stopAtHp))
                            yield break;
                        Hold(owner, boss, st);
                        yield return Poll;
                    }

                    // Poison starts climbing toward PoisonMax at PoisonRise only after the
                    // PoisonGrace wait, so players get time to start climbing.
                    SetPoison(nview, st, c.PoisonMax, c.PoisonRise);
                }

                // 1) 추적: 전원이 올라설 때까지.
                //    경기장 안의 비-관전 대상이 없으면 감시기가 정리를 맡는다.
                bool timeout = false;
                // The -1 values make the first poll always send a fog info event, and holdSince at
                // -1 means the targets are not all up yet.
                float start = Time.time;
                float holdSince = -1f;
                int lastArrived = -1;
                int lastTotal = -1;
                MistSkillCommon.NoPlayerWatch watch = new MistSkillCommon.NoPlayerWatch();
                while (true)
                {
                    if (!MistSkillCommon.CanRun(boss, stopAtHp))
                        yield break;
                    Hold(owner, boss, st);
                    float now = Time.time;
                    List<Player> targets = Targets(boss, arena, arenaCheckRadius);
                    int arrived = 0;
                    foreach (Player pl in targets)
                        if (st.OnHigh(c, pl.transform.position))
                            arrived++;
                    // Arrival counts are broadcast only when the arrived or total count changes:
                    // arrived goes in the second argument, the total in the float.
                    if (arrived != lastArrived || targets.Count != lastTotal)
                    {
                        lastArrived = arrived;
                        lastTotal = targets.Count;
                        MistSkillCommon.Evt(nview, arrived, EVT_FOGINFO, st.Center, targets.Count);
                    }
                    // The watcher is ticked only while no non-spectator target is in the arena and
                    // is reset as soon as one is, so only an unbroken empty stretch counts.
                    if (targets.Count == 0)
                        watch.Tick(2, boss, arena, arenaCheckRadius);
                    else
                        watch.Reset();
                    // All targets must stay up for ArriveHold without a break; one dropping down
                    // resets the timer. For example, with ArriveHold 2 and everyone up at t=10,
                    // the loop leaves at the first poll at or after t=12.
                    if (targets.Count > 0 && arrived == targets.Count)
                    {
                        if (holdSince < 0f)
                            holdSince = now;
                        if (now - holdSince >= c.ArriveHold)
                            break;
                    }
                    else
                        holdSince = -1f;
                    // ArriveMax caps the whole wait from the loop's start whether or not anyone
                    // arrived, and the timeout is reported as 1 in the phase event.
                    if (now - start >= c.ArriveMax)
                    {
                        timeout = true;
                        break;
                    }
                    yield return Poll;
                }

                // 전환(안개 유지).
                st.Guard.Release(boss);
                st.Guard.Unpin(owner, boss);
                st.State = MistAscentState.S_CHASE;
                st.LeashRadius = c.BossR;
                // Saved before the phase event, so a restore after this point resumes in chase
                // with its leash.
                st.Save(nview);
                MistSkillCommon.Evt(nview, timeout ? 1 : 0, EVT_PHASE, boss.transform.position, 0f);
                EnsureLoops(owner, boss, st, c, arenaCheckRadius);

                // 2) 전투.
                bool fogFaded = false;
                bool receded = false;
                float fightStart = Time.time;
                // The fight timeline fires each change once, guarded by its flag: fog fades at
                // FogHoldAfterFight, and poison recedes toward PoisonHold at PoisonRecede once
                // PoisonHoldAtMax has passed.
                while (Time.time - fightStart < c.FightSeconds)
                {
                    if (!MistSkillCommon.CanRun(boss, stopAtHp))
                        yield break;
                    float t = Time.time - fightStart;
                    if (!fogFaded && t >= c.FogHoldAfterFight)
                    {
                        fogFaded = true;
                        FadeFog(nview, st, c);
                    }
                    if (!receded && t >= c.PoisonHoldAtMax)
                    {
                        receded = true;
                        SetPoison(nview, st, c.PoisonHold, c.PoisonRecede);
                    }
                    yield return Poll;
                }
                // Set only after the full FightSeconds; every earlier exit leaves it false.
                completed = true;
            }
            finally
            {
                // Fog fades on every exit, completion included, and the boss is freed in all
                // cases.
                if (st.FogOn && boss != null)
                    FadeFog(nview, st, c);
                st.Guard.Release(boss);
                st.Guard.Unpin(owner, boss);
                // 완료했거나 핸드오버 중이면 조각·복제 루프를 그대로 둔다.
                if (!completed && !MistAscentState.IsHandover(boss, stopAtHp))
                    st.Shutdown(nview, boss, false);
            }
            yield break;
        }

        // ------------------------------------------------------------ 클라이맥스

        internal static IEnumerator RunSurge(
            BossPhaseController owner,
            Character boss,
            Dictionary<string, object> p,
            float arenaCheckRadius,
            double stopAtHp)
        {
            MistAscentState st = owner.Ascent;
            // Surge needs the chase state that RunOnce leaves behind; any other state does
            // nothing.
            if (st.State != MistAscentState.S_CHASE || !MistSkillCommon.CanRun(boss, stopAtHp))
                yield break;

            ZNetView nview = boss.GetComponent<ZNetView>();
            ArenaLifecycleComponent arena = MountainSkillCommon.FindArena(boss.transform.position);
            if (nview == null || arena == null)
                yield break;

            AscentCfg c = new AscentCfg(p);
            bool completed = false;
            try
            {
                MistSkillCommon.Taunt(boss, "rift_taunt_surge");
                MistSkillCommon.Evt(nview, 2, EVT_PHASE, st.Center, 0f);
                // Kind 2 pieces are told to sink over PieceSink seconds and are dropped from the
                // state at once; the coroutine waits that long before placing rocks.
                MistSkillCommon.Evt(nview, 2, EVT_VANISH, st.Center, c.PieceSink);
                foreach (AscentPiece piece in st.Pieces)
                    if (piece.Kind == 2)
                        piece.Removed = true;
                // Removal goes by the Removed flag, so any piece already flagged for another
                // reason is dropped here too.
                st.Pieces.RemoveAll(delegate(AscentPiece piece) { return piece.Removed; });
                yield return MistSkillCommon.Wait(boss, c.PieceSink, stopAtHp);
                if (!MistSkillCommon.CanRun(boss, stopAtHp))
                    yield break;

                // 새 배치: 경기장 플레이어 위치를 기준으로 바위를 놓는다.
                List<Player> players = MistSkillCommon.ArenaPlayers(boss, arena, arenaCheckRadius);
                List<Vector3> positions = new List<Vector3>();
                foreach (Player pl in players)
                    positions.Add(pl.transform.position);

                // 정상 계단의 방향(라디안).
                float ledgeAngle = 0f;
                // The last kind 4 piece in the list sets the angle; with none, the rocks are laid
                // out with angle 0.
                foreach (AscentPiece candidate in st.Pieces)
                    if (candidate.Kind == 4)
                        ledgeAngle = candidate.Yaw * Mathf.Deg2Rad;

                int skipped;
                List<AscentPiece> rocks = MistAscentLayout.Rocks(
                    c,
                    st.Center,
                    st.FloorR,
                    players.Count,
                    positions,
                    st.Pieces,
                    PlainsSkillCommon.NowMs(),
                    ledgeAngle,
                    out skipped);
                // New rocks are appended to the stored pieces, sent to clients and saved, so a
                // restore rebuilds them.
                st.Pieces.AddRange(rocks);
                SendPieces(nview, st, rocks);
                st.Save(nview);

                SetPoison(nview, st, c.PoisonMax, c.SurgeRise);
                // Rise time is the remaining climb divided by the surge speed, read right after
                // the new target is set. For example, PoisonMax 6, a current level of 2 and
                // SurgeRise 2 give 2 s, then SurgeHold is added. The 0.01 floor keeps a zero speed
                // from dividing by zero.
                float rise = Mathf.Max(0f, c.PoisonMax - st.PoisonLevel(PlainsSkillCommon.NowMs()))
                    / Mathf.Max(0.01f, c.SurgeRise);
                yield return MistSkillCommon.Wait(boss, rise + c.SurgeHold, stopAtHp);
                if (!MistSkillCommon.CanRun(boss, stopAtHp))
                    yield break;
                // After the surge the poison falls back to the fight's hold level at the normal
                // recede speed.
                SetPoison(nview, st, c.PoisonHold, c.PoisonRecede);
                completed = true;
            }
            finally
            {
                // 위 RunOnce finally 주석 참조.
                if (!completed && !MistAscentState.IsHandover(boss, stopAtHp))
                    st.Shutdown(nview, boss, false);
            }
            yield break;
        }

        // ------------------------------------------------------------ 보조

        /// <summary>바닥 높이를 구하고 첫 조각들을 배치한다.</summary>
        private static void Build(
            BossPhaseController owner,
            Character boss,
            ZNetView nview,
            ArenaLifecycleComponent arena,
            MistAscentState st,
            AscentCfg c,
            List<Player> players)
        {
            // Floor height is sampled 3 m inside the floor edge on the +x side of the origin. For
            // example, a radius of 30 samples 27 m east.
            Vector3 origin = arena.transform.position;
            float floorR = arena.FloorRadius;
            float y0;
            ArenaFloor.TryGetFloorY(
                new Vector3(origin.x + floorR - 3f, origin.y, origin.z),
                arena,
                out y0);

            // 턴마다 무(無)에서 다시 쌓인다 — 이전 돌·복제 상태는 지운다.
            st.Clear();
            // The centre keeps the arena origin's x and z but takes the sampled floor height,
            // which every piece event and platform height builds on.
            st.Y0 = y0;
            st.Center = new Vector3(origin.x, y0, origin.z);
            st.FloorR = floorR;

            List<Vector3> positions = new List<Vector3>();
            foreach (Player p in players)
                positions.Add(p.transform.position);

            // Starts at 0 because only the mist layout reports skipped rocks; the ring layout
            // leaves it 0 in the log.
            int skipped = 0;
            int violations;
            List<AscentPiece> initial;
            if (c.IsRing)
                initial = AshAscentLayout.Generate(
                    c,
                    st.Center,
                    floorR,
                    players.Count,
                    positions,
                    PlainsSkillCommon.NowMs(),
                    out violations);
            else
                initial = MistAscentLayout.Generate(
                    c,
                    st.Center,
                    floorR,
                    players.Count,
                    positions,
                    PlainsSkillCommon.NowMs(),
                    out skipped,
                    out violations);
            string kind = c.IsRing ? "애쉬랜드" : "안개";

            st.Pieces.AddRange(initial);
            // Switches to ascend and saves before any broadcast, so a restore during the warning
            // sees the run already built.
            st.State = MistAscentState.S_ASCEND;
            st.Save(nview);

            Plugin.Log.LogInfo(string.Format(
                "[Rift] {0} 오르막 시작: 조각 {1}개, 바위 건너뜀 {2}, 바닥 y0={3:0.00}",
                kind,
                initial.Count,
                skipped,
                y0));
            // Violations are only logged; the layout is used as generated.
            if (violations > 0)
                Plugin.Log.LogWarning(string.Format(
                    "[Rift] {0} 오르막 계단 검증 위반 {1}건(칸 간격/높이차)",
                    kind,
                    violations));
            if (c.IsRing)
                AshSkillCommon.TauntLong(boss, "rift_taunt_ash_ascend1");
            else
                MistSkillCommon.Taunt(boss, "rift_taunt_ascent");
            // A random positive first argument goes with each build event, and the float carries
            // the warning time.
            MistSkillCommon.Evt(nview, UnityEngine.Random.Range(1, int.MaxValue),
                EVT_BUILD, st.Center, c.WarnSeconds);
            // Pieces are sent after the build event, one growth event each.
            SendPieces(nview, st, initial);

            // The boss is pinned right away; RunOnce keeps re-pinning it through Hold on every
            // poll.
            st.Guard.Refresh(boss);
            st.Guard.Pin(owner, boss);
        }

        /// <summary>
        /// Each piece becomes one growth event at its x and z on the floor height y0, with its id
        /// and float encoded by MistAscentLayout.
        /// </summary>
        internal static void SendPieces(ZNetView nview, MistAscentState st, IList<AscentPiece> pieces)
        {
            foreach (AscentPiece p in pieces)
                MistSkillCommon.Evt(nview, MistAscentLayout.EncodeId(p), EVT_GROW,
                    new Vector3(p.X, st.Y0, p.Z), MistAscentLayout.EncodeF(p));
        }

        /// <summary>
        /// Called on every poll tick in the build and arrival loops, refreshing the guard before
        /// pinning.
        /// </summary>
        internal static void Hold(BossPhaseController owner, Character boss, MistAscentState st)
        {
            st.Guard.Refresh(boss);
            st.Guard.Pin(owner, boss);
        }

        /// <summary>
        /// Starts the ramp at the current time, saves it, and sends the target in hundredths; for
        /// example, 4.25 is sent as 425 with the speed as the float.
        /// </summary>
        internal static void SetPoison(ZNetView nview, MistAscentState st, float target, float speed)
        {
            st.SetPoison(PlainsSkillCommon.NowMs(), target, speed);
            st.Save(nview);
            MistSkillCommon.Evt(nview, Mathf.RoundToInt(target * 100f), EVT_POISON, st.Center, speed);
        }

        /// <summary>짙게 깔린 안개를 걷는다.</summary>
        internal static void FadeFog(ZNetView nview, MistAscentState st, AscentCfg c)
        {
            // Returns early when fog is already off, so a second call, such as the one in the
            // finally block after the fight, sends nothing.
            if (!st.FogOn)
                return;
            st.FogOn = false;
            MistSkillCommon.Evt(nview, 1, EVT_FOG, st.Center, c.FogFade);
        }

        /// <summary>경기장 안의 플레이어 중 관전자를 뺀 대상.</summary>
        internal static List<Player> Targets(
            Character boss,
            ArenaLifecycleComponent arena,
            float arenaCheckRadius)
        {
            // ArenaPlayers already limits the list to the arena; spectators are removed so they
            // neither count toward arrival nor keep the no-player watcher reset.
            List<Player> targets = MistSkillCommon.ArenaPlayers(boss, arena, arenaCheckRadius);
            targets.RemoveAll(delegate(Player player) { return SpectateController.IsSpectator(player); });
            return targets;
        }
    }
}
