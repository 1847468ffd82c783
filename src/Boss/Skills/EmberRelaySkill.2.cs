/*
 * Runs a two-player relay around two totems placed near the pair. On each step one player carries
 * the ember and must stay inside IgniteRadius of the other index's totem until progress fills. The
 * carrier alternates every step, and the starting carrier alternates across runs through the
 * static _lastCarrier. If a step times out, Fail damages both players and the run ends. Completing
 * every step calls Success, which heals the pair and may stagger the boss. The finally block sends
 * event 56 when the iterator is disposed.
 */
using System.Collections;
using System.Collections.Generic;
using Rift.Arena;
using Rift.Config;
using UnityEngine;

namespace Rift.Boss.Skills
{
    /// <summary>
    /// 「불씨 릴레이」. 두 플레이어가 번갈아 불씨를 운반해 상대 토템 곁에
    /// 일정 시간 머물러 점화한다. 단계 반복.
    /// </summary>
    internal static class EmberRelaySkill
    {
        /// <summary>
        /// Elapsed time and progress advance by this fixed amount per wait, not by measured frame
        /// time.
        /// </summary>
        private const float Tick = 0.1f;

        // 이전 실행의 첫 운반자 — 실행마다 교대로 토글.
        private static int _lastCarrier = 1;

        internal static IEnumerator Run(BossPhaseController owner, Character boss, ZNetView nview,
            ArenaLifecycleComponent arena, EmberRelayConfig cfg)
        {
            List<Player> pair = PlainsSkillCommon.Pair(arena);
            if (pair == null) yield break;
            PlainsSkillCommon.Taunt(boss, "rift_taunt_ember");
            // 배치는 공용 PlacePair 로 위임한다.
            Vector3 totemA, totemB;
            PlainsSkillCommon.PlacePair(arena, pair, (float)cfg.IgniteRadius,
                cfg.TotemDistMin, cfg.TotemDistMax, cfg.SeparationMin, cfg.SeparationMax,
                owner.Hazards, out totemA, out totemB);
            Vector3[] totems = new[] { totemA, totemB };
            float floorY = arena.transform.position.y;
            // _lastCarrier starts at 1, so the first run starts with index 0, the next with 1, and
            // so on.
            int first = 1 - _lastCarrier;
            _lastCarrier = first;
            try
            {
            for (int i = 0; i < 2; i++)
                PlainsSkillCommon.DuoEvt(nview, i, 50, totems[i], (float)cfg.IgniteRadius);
            Plugin.Log.LogInfo($"[Rift] 불씨 릴레이 시작: 토템 간격 {SwampSkillCommon.Horizontal(totemA, totemB):F1}m, "
                + $"단계 {cfg.RelaySteps}, 단계당 {cfg.StepSeconds}s");
            int steps = Mathf.Max(1, cfg.RelaySteps);
            for (int step = 0; step < steps; step++)
            {
                // For example, first = 0 with 3 steps gives carriers 0, 1, 0, each heading for the
                // other index's totem.
                int carrier = (first + step) % 2; int target = 1 - carrier;
                // The pair is fetched again every step and every tick; a null result ends the run
                // without Fail or Success.
                pair = PlainsSkillCommon.Pair(arena);
                if (pair == null || boss == null || boss.IsDead() || !nview.IsOwner()) yield break;
                PlainsSkillCommon.DuoEvt(nview, carrier, 51,
                    pair[carrier].transform.position, (float)cfg.StepSeconds);
                float elapsed = 0f, progress = 0f, sendT = 0f;
                float igniteSeconds = Mathf.Max(0.2f, (float)cfg.IgniteSeconds);
                bool lit = false;
                while (elapsed < cfg.StepSeconds)
                {
                    yield return new WaitForSeconds(Tick);
                    if (boss == null || boss.IsDead() || !nview.IsOwner() || arena == null) yield break;
                    pair = PlainsSkillCommon.Pair(arena); if (pair == null) yield break;
                    elapsed += Tick;
                    Vector3 pos = pair[carrier].transform.position;
                    // Being on the zone needs horizontal distance within IgniteRadius and height
                    // within 5 m of the arena origin.
                    bool on = SwampSkillCommon.Horizontal(pos, totems[target]) <= cfg.IgniteRadius
                        && Mathf.Abs(pos.y - floorY) < 5f;
                    // Progress decays when the carrier leaves instead of resetting. For example,
                    // with igniteSeconds 2, the carrier needs 20 more ticks on than off before
                    // StepSeconds runs out.
                    progress = on ? progress + Tick : Mathf.Max(0f, progress - Tick);
                    sendT += Tick;
                    // Event 52 carries the fill fraction clamped to 0–1, sent about every 0.2 s.
                    if (sendT >= 0.2f) { sendT = 0; PlainsSkillCommon.DuoEvt(nview, target, 52, totems[target],
                        Mathf.Clamp01(progress / igniteSeconds)); }
                    if (progress >= igniteSeconds) { lit = true; break; }
                }
                // A step that runs out of time ends the whole relay; later steps are not
                // attempted.
                if (!lit) { Fail(boss, nview, pair, carrier, cfg); yield break; }
                PlainsSkillCommon.DuoEvt(nview, target, 53, totems[target], 0f);
            }
            yield return Success(boss, nview, arena, cfg);
            }
            finally
            {
                // The cleanup event is sent only if the network view is still valid.
                if (nview != null && nview.IsValid())
                    PlainsSkillCommon.DuoEvt(nview, 0, 56, Vector3.zero, 0f);
            }
        }

        private static IEnumerator Success(Character boss, ZNetView nview, ArenaLifecycleComponent arena, EmberRelayConfig cfg)
        {
            Plugin.Log.LogInfo("[Rift] 불씨 릴레이 성공");
            PlainsSkillCommon.DuoEvt(nview, 0, 54, boss.transform.position, 0f);
            List<Player> pair = PlainsSkillCommon.Pair(arena);
            if (pair != null)
                foreach (Player pl in pair)
                    if (pl != null && !pl.IsDead())
                        pl.Heal(pl.GetMaxHealth() * (float)cfg.SuccessHealPercent / 100f, true);
            if (cfg.SuccessStaggerSeconds > 0)
                yield return PlainsSkillCommon.StaggerBoss(boss, (float)cfg.SuccessStaggerSeconds);
        }

        private static void Fail(Character boss, ZNetView nview, List<Player> pair,
            int carrier, EmberRelayConfig cfg)
        {
            Plugin.Log.LogInfo("[Rift] 불씨 릴레이 실패 - 불씨 폭발");
            // The pair passed in comes from the last tick of the failed step.
            PlainsSkillCommon.DuoEvt(nview, carrier, 55, pair[carrier].transform.position, 0f);
            foreach (Player pl in pair)
                if (pl != null && !pl.IsDead())
                    SwampSkillCommon.Hit(boss, nview, pl, cfg.FailDamagePercent / 100.0);
        }
    }
}
