/*
 * Runs a boss skill on the boss's owning peer only. It holds a phase lock from the shared hazard
 * state and books a busy window long enough for the whole skill. It then builds a lava layout from
 * a random seed, broadcasts it, ignites it after a warning, and runs a burn loop alongside a
 * series of judged rounds, each with a freshly picked safe site. A successful round makes the boss
 * vulnerable and staggers it. The finally block fades any lava already sent, clears the circle,
 * releases the lock and clears the booking only if it is still its own. A second class stuns
 * monsters by routing a request to the owner of their ZDO, and a Harmony postfix on ZNet.Awake
 * registers that RPC.
 */
using System.Collections;
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Managers;
using Rift.Arena;
using Rift.Audio;
using Rift.Boss.Raid;
using Rift.Config;
using Rift.VFX;
using UnityEngine;

namespace Rift.Boss.Skills
{
    /// <summary>
    /// 분담의 방패. 시전하면 쐐기 용암이 경고 후 점화되어 닿은 플레이어를 주기적으로 태우고, 라운드마다
    /// 안전지대를 새로 골라 판정한다. 라운드에 성공하면 보스가 취약해지고 비틀거린다.
    /// 용암 배치는 보스의 자유 시드(Random.Range(1, int.MaxValue))로 만들어 RPC로 실어 보낸다.
    /// </summary>
    internal static class ShieldShareSkill
    {
        internal const string Id = "shield_share";
        /// <summary>쐐기 점화 시 유지하는 짧은 캐스팅 모션 시간.</summary>
        private const float CastSeconds = 1.2f;
        /// <summary>라운드마다 더해지는 낙하 연출 시간. 스킬 전체 소요 시간 예약에 쓰인다.</summary>
        internal const float FallSeconds = 0.5f;
        internal const string LavaRpc = "Rift_PlainsLava";
        /// <summary>
        /// Cached waits reused on every yield; the warning loop steps its counter by 0.1 and the
        /// gap loop by 0.25 so that elapsed time matches these.
        /// </summary>
        private static readonly WaitForSeconds LavaPoll = new WaitForSeconds(0.1f);
        private static readonly WaitForSeconds GapPoll = new WaitForSeconds(0.25f);

        /// <summary>
        /// 용암 값 갱신 RPC. op 1=배치 전송(f=경고 초), 2=점화, 3=소멸(f=소멸 초).
        /// </summary>
        internal static void SendLava(ZNetView nview, int op, float f, string payload)
        {
            // Updates are dropped once the view is gone, and a null payload goes out as an empty
            // string.
            if (nview == null || !nview.IsValid()) return;
            nview.InvokeRPC(ZNetView.Everybody, LavaRpc, op, f, payload ?? "");
        }

        internal static IEnumerator Run(BossPhaseController owner, Character boss, Dictionary<string, object> p)
        {
            if (owner == null || boss == null) yield break;
            ZNetView nview = boss.GetComponent<ZNetView>();
            // Only the ZDO owner of the boss drives the skill, so each RPC and each burn comes
            // from a single peer.
            if (nview == null || !nview.IsOwner()) yield break;

            int rounds = Mathf.Max(1, RiftJson.GetInt(p, "rounds", 3));
            List<object> roundSecs = RiftJson.GetArr(p, "roundSeconds");
            float warn = Mathf.Max(0f, (float)RiftJson.GetNum(p, "lavaWarnSeconds", 3));
            float fade = Mathf.Max(0f, (float)RiftJson.GetNum(p, "lavaFadeSeconds", 1.5));
            float tickInterval = Mathf.Max(0.2f, (float)RiftJson.GetNum(p, "lavaTickInterval", 1));
            float tickPercent = (float)RiftJson.GetNum(p, "lavaTickPercent", 0.05);
            float safeHeight = (float)RiftJson.GetNum(p, "safeHeight", 1.2);
            float staggerSeconds = (float)RiftJson.GetNum(p, "successStaggerSeconds", 3);
            double vulnPercent = RiftJson.GetNum(p, "successVulnPercent", 20);
            double vulnSeconds = RiftJson.GetNum(p, "successVulnSeconds", 8);
            double stopAtHpPercent = RiftJson.GetNum(p, "stopAtHpPercent", 0);
            float phaseWait = (float)RiftJson.GetNum(p, "phaseWaitSeconds", 40);
            float resultSeconds = Mathf.Max(0f, (float)RiftJson.GetNum(p, "resultSeconds", 1.5));
            PlainsHazardState hazards = owner.Hazards;
            // Estimated run time used for the busy booking. With defaults (warn 3, fade 1.5, 3
            // rounds, result 1.5, gap 10, no roundSeconds so 8 each): 3 + 1.5 + 3×2 + 2×10 + 2 =
            // 32.5, plus 24 from the loop below = 56.5 s.
            float totalSeconds = warn + fade + rounds * (FallSeconds + resultSeconds)
                + (rounds - 1) * Mathf.Max(0f, (float)RiftJson.GetNum(p, "roundGapSeconds", 10)) + 2f;
            for (int i = 0; i < rounds; i++) totalSeconds += RoundSeconds(roundSecs, i);
            // Set before the phase is acquired; the finally block clears it on every path,
            // including a failed acquire.
            hazards.SetPhaseSkillRunning(Id, true);
            bool locked = false;
            bool lavaSent = false;
            bool lavaFaded = false;
            float busyUntil = 0f;
            var lavaState = new LavaState();
            try
            {
                PlainsHazardState.PhaseTicket ticket = new PlainsHazardState.PhaseTicket();
                // Waits up to phaseWait seconds; ticket.Got reports success, and only then is
                // locked set, so finally releases only a phase this run actually holds.
                yield return hazards.AcquirePhase(boss, Id, null, phaseWait, 0f, ticket);
                if (boss == null || boss.IsDead() || !ticket.Got) yield break;
                locked = true;
                // The HP stop is checked after the lock, so an early exit still goes through
                // finally and releases the phase.
                if (boss.GetHealthPercentage() <= stopAtHpPercent) yield break;
                // The booking keeps whichever end is later, its own or an existing one, and
                // remembers the stored value so finally can tell whether anyone replaced it.
                busyUntil = Mathf.Max(hazards.BusyUntil, Time.time + totalSeconds);
                hazards.BusyUntil = busyUntil;
                ArenaLifecycleComponent arena = MountainSkillCommon.FindArena(boss.transform.position);
                if (arena == null) { Plugin.Log.LogWarning("[Rift] 분담의 방패: 아레나를 찾지 못해 건너뜀"); yield break; }
                List<Player> starters = ShieldShareJudge.Gatherers(boss, arena);
                if (starters.Count == 0) yield break;

                // Players' starting positions feed both site planning and lava generation, so the
                // layout is shaped around where the players stand.
                var positions = new List<Vector3>();
                foreach (Player pl in starters) positions.Add(pl.transform.position);
                float floorY = PlainsSkillCommon.FloorY(arena, boss);
                float surfaceY = SwampSkillCommon.SurfaceY(arena.transform.position, arena.FloorRadius, arena, floorY, true);
                float plazaRadius = ShieldShareJudge.Radius(p, starters.Count);
                float cellGuess = Mathf.Max(0.5f, (float)RiftJson.GetNum(p, "lavaCell", 2));
                List<Vector3> anchors = ShieldShareJudge.PlanSites(p, boss.transform.position, arena.transform.position,
                    arena.FloorRadius, cellGuess, positions, plazaRadius, rounds);
                // The seed is drawn here in [1, int.MaxValue); clients get the encoded layout, not
                // the seed.
                LavaFieldLayout lava = LavaFieldLayout.Generate(p, arena.transform.position, surfaceY, arena.FloorRadius,
                    positions, Random.Range(1, int.MaxValue), plazaRadius, rounds, anchors);

                // Op 1 carries the warning time; lavaSent is set right after so that finally knows
                // a fade must be sent.
                SendLava(nview, 1, warn, lava.Encode());
                lavaSent = true;
                // The warning is polled in 0.1 s steps so a dead boss or lost ownership aborts it;
                // with warn 3 that is 30 polls.
                for (float t = 0f; t < warn; t += 0.1f)
                {
                    if (!ShieldShareJudge.Alive(boss, nview)) yield break;
                    yield return LavaPoll;
                }
                if (!ShieldShareJudge.Alive(boss, nview)) yield break;
                SendLava(nview, 2, 0f, "");
                // The burn loop runs as its own coroutine and ends only when the shared LavaState
                // flag is set or the boss check fails.
                owner.StartCoroutine(LavaTick(boss, nview, arena, lava, hazards, lavaState, tickInterval, tickPercent, floorY, safeHeight));

                bool hasPrev = false;
                Vector3 prevSite = Vector3.zero;
                for (int round = 0; round < rounds; round++)
                {
                    if (!ShieldShareJudge.Alive(boss, nview)) yield break;
                    // HP is rechecked from the second round onward; break, unlike yield break,
                    // still reaches the normal fade below.
                    if (round > 0 && boss.GetHealthPercentage() <= stopAtHpPercent) break;
                    List<Player> alive = ShieldShareJudge.Gatherers(boss, arena);
                    if (alive.Count == 0) break;
                    float radius = ShieldShareJudge.Radius(p, alive.Count);
                    bool carved;
                    // carved reports that choosing the site altered the lava, which is why the
                    // layout is resent below; the previous site is passed in so the next choice
                    // can take it into account.
                    Vector3 site = ShieldShareJudge.PickSite(p, boss, arena, lava, alive, radius, hasPrev, prevSite, out carved);
                    if (carved)
                    {
                        // 배치가 바뀌었으니 다시 보내고 바로 점화한다.
                        SendLava(nview, 1, 0f, lava.Encode());
                        SendLava(nview, 2, 0f, "");
                    }
                    hasPrev = true;
                    prevSite = site;
                    // 짧은 캐스팅 모션으로 점화한다.
                    owner.StartCoroutine(CastHand(boss));
                    ShieldShareJudge.RoundResult result = new ShieldShareJudge.RoundResult();
                    yield return ShieldShareJudge.RunRound(boss, nview, arena, p, round, RoundSeconds(roundSecs, round),
                        site, radius, result);
                    // An aborted round ends the series but keeps the normal fade path.
                    if (result.Aborted) break;
                    if (result.Success)
                    {
                        PlainsSkillCommon.ApplyVuln(nview, vulnSeconds, vulnPercent);
                        if (staggerSeconds > 0f) owner.StartCoroutine(PlainsSkillCommon.StaggerBoss(boss, staggerSeconds));
                    }
                    // 결과를 잠시 보여 준 뒤 마법진을 내린다. resultSeconds=0이면 즉시 지운다.
                    if (resultSeconds > 0f) yield return new WaitForSeconds(resultSeconds);
                    // 다음 라운드까지 마법진을 비운다.
                    PlainsSkillCommon.Evt(nview, 0, 98, Vector3.zero, 0f);
                    // No gap follows the last round, and the gap value is re-read from the
                    // parameters each round.
                    if (round < rounds - 1)
                    {
                        float gap = Mathf.Max(0f, (float)RiftJson.GetNum(p, "roundGapSeconds", 10));
                        for (float t = 0f; t < gap; t += 0.25f)
                        {
                            if (!ShieldShareJudge.Alive(boss, nview)) yield break;
                            yield return GapPoll;
                        }
                    }
                }

                // The burn loop is stopped before fade op 3 is sent, and lavaFaded keeps finally
                // from sending a second fade.
                lavaState.Stop = true;
                SendLava(nview, 3, fade, "");
                lavaFaded = true;
                if (fade > 0f) yield return new WaitForSeconds(fade);
            }
            finally
            {
                // Runs on normal completion and on every yield break above, so lava, circle, lock
                // and booking are always cleaned up on those paths.
                lavaState.Stop = true;
                if (nview != null && nview.IsValid())
                {
                    if (lavaSent && !lavaFaded) SendLava(nview, 3, fade, "");
                    PlainsSkillCommon.Evt(nview, 0, 98, Vector3.zero, 0f);
                }
                if (locked) hazards.EndPhase(Id);
                // 예약은 실제로 돈 경우에만 지운다.
                if (locked && hazards.BusyUntil == busyUntil) hazards.BusyUntil = Time.time;
                hazards.SetPhaseSkillRunning(Id, false);
            }
        }

        /// <summary>
        /// Shared by reference so the burn coroutine sees the Stop flag that Run sets.
        /// </summary>
        private sealed class LavaState { internal bool Stop; }

        /// <summary>쐐기 점화용 짧은 손 모션. null/죽은 보스는 건너뛴다.</summary>
        private static IEnumerator CastHand(Character boss)
        {
            if (boss == null || boss.IsDead()) yield break;
            // The AI handle from BeginCast is given back in the finally block, so the cast ends
            // even if the wait is cut short.
            BaseAI ai = SwampSkillCommon.BeginCast(boss, PlainsSkillCommon.ResolveCastTrigger(boss, ""));
            try { yield return new WaitForSeconds(CastSeconds); }
            finally { SwampSkillCommon.EndCast(ai); }
        }

        private static float RoundSeconds(List<object> list, int round)
        {
            // An empty list gives 8 s per round, and a short list reuses its last entry: for [6,
            // 10], round 3 gets 10. A non-number entry gives 8, and anything under 1 is raised to
            // 1.
            if (list.Count == 0) return 8f;
            object value = list[Mathf.Min(round, list.Count - 1)];
            return value is double d ? Mathf.Max(1f, (float)d) : 8f;
        }

        /// <summary>켜진 쐐기에 선 플레이어를 한 틱마다 최대 체력의 percent만큼 태운다. 발판은 LavaFieldLayout.IsLava.</summary>
        private static IEnumerator LavaTick(Character boss, ZNetView nview, ArenaLifecycleComponent arena, LavaFieldLayout lava,
            PlainsHazardState hazards, LavaState state, float interval, float percent, float floorY, float safeHeight)
        {
            // The first burn is due one interval after ignition; with 0.1 s polling, each tick
            // lands up to 0.1 s late, and the next due time is counted from when it actually
            // fired.
            float next = Time.time + interval;
            while (!state.Stop)
            {
                yield return LavaPoll;
                if (state.Stop || !ShieldShareJudge.Alive(boss, nview)) yield break;
                float now = Time.time;
                if (now < next) continue;
                next = now + interval;
                foreach (Player player in RaidGimmickCommon.ArenaPlayers(boss, arena))
                {
                    if (!lava.IsLava(player.transform.position)) continue;
                    // Only players standing on a lit cell and within safeHeight of the floor burn,
                    // so being high enough above the floor avoids the tick.
                    if (!PlainsSkillCommon.OnFloorSurface(player, floorY, safeHeight)) continue;
                    // 한 틱 주기 창 안에서는 1회만 태운다.
                    if (!hazards.CanBurn(player.GetPlayerID(), now, interval * 0.9f)) continue;
                    RaidGimmickCommon.HitMaxPercent(boss, nview, player, percent);
                }
            }
        }
    }

    /// <summary>
    /// 몬스터 스턴: 대상의 BaseAI를 멈추고 비틀거리게 한다. 요청은 대상 ZDO 소유자에게 라우티드 RPC로 보내고,
    /// 소유자가 타이머 컴포넌트로 최대 MaxSeconds까지 유지한 뒤 AI를 다시 켠다.
    /// </summary>
    internal static class ShieldShareStun
    {
        private const string RpcName = "Rift.ShieldShareStun";
        private const float MaxSeconds = 10f;

        internal static void Register()
        {
            ZRoutedRpc.instance?.Register<ZDOID, float>(RpcName, OnReceive);
        }

        internal static void Send(Character c, float seconds)
        {
            // Nothing is sent for non-positive durations or when the ZDO has no owner (0).
            if (c == null || seconds <= 0f || ZRoutedRpc.instance == null) return;
            ZNetView nview = c.GetComponent<ZNetView>();
            ZDO zdo = nview != null && nview.IsValid() ? nview.GetZDO() : null;
            if (zdo == null) return;
            long owner = zdo.GetOwner();
            if (owner == 0) return;
            // Routed to the peer that owns the target's ZDO, because that peer is the one that
            // runs its AI.
            ZRoutedRpc.instance.InvokeRoutedRPC(owner, RpcName, zdo.m_uid, seconds);
        }

        private static void OnReceive(long sender, ZDOID id, float seconds)
        {
            if (ZNetScene.instance == null) return;
            GameObject go = ZNetScene.instance.FindInstance(id);
            Character c = go != null ? go.GetComponent<Character>() : null;
            ZNetView nview = c != null ? c.GetComponent<ZNetView>() : null;
            // Ownership is checked again on receipt, because the target may have changed hands
            // while the message was in flight.
            if (c == null || c.IsDead() || nview == null || !nview.IsOwner()) return;

            BaseAI ai = c.GetComponent<BaseAI>();
            if (ai == null) return;
            MonsterStunTimer timer = c.GetComponent<MonsterStunTimer>();
            if (timer == null)
            {
                // If the AI is already disabled by something else, no timer is added, so this code
                // never re-enables an AI it did not turn off.
                if (!ai.enabled) return;
                timer = c.gameObject.AddComponent<MonsterStunTimer>();
                timer.Begin(c, ai);
            }

            // Repeat requests extend the existing timer instead of stacking, with each request
            // clamped to 0–10 s.
            timer.Extend(Mathf.Clamp(seconds, 0f, MaxSeconds));
        }

        private sealed class MonsterStunTimer : MonoBehaviour
        {
            private Character _c;
            private BaseAI _ai;
            private float _until;
            private float _hardEnd;

            internal void Begin(Character c, BaseAI ai)
            {
                _c = c;
                _ai = ai;
                // The hard end is fixed at the first stun. For example, with a stun at t=0 for 6 s
                // and a request at t=5 for 8 s, _until = min(13, 10) = 10.
                _hardEnd = Time.time + MaxSeconds;
                ai.StopMoving();
                ai.enabled = false;
            }

            internal void Extend(float seconds)
            {
                _until = Mathf.Min(Mathf.Max(_until, Time.time + seconds), _hardEnd);
                // Every extension staggers the target again.
                if (_c != null && !_c.IsDead()) _c.Stagger(Vector3.zero);
            }

            private void Update()
            {
                // Begin and Extend run together in OnReceive, so _until is already set by the
                // first Update; destroying the timer re-enables the AI in OnDestroy.
                if (_c == null || _c.IsDead() || Time.time >= _until) Destroy(this);
            }

            private void OnDestroy()
            {
                if (_ai != null) _ai.enabled = true;
            }
        }
    }

    /// <summary>
    /// ZNet이 깨어날 때 스턴 RPC를 등록한다.
    /// </summary>
    [HarmonyPatch(typeof(ZNet), "Awake")]
    internal static class ZNet_Awake_ShieldShareStunRpcPatch
    {
        /// <summary>
        /// Registration runs on each ZNet Awake, so the handler exists before any stun request can
        /// arrive.
        /// </summary>
        [HarmonyPostfix]
        private static void Postfix() => ShieldShareStun.Register();
    }
}
