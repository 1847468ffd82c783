/*
 * Runs a two-player relay on the arena pair. On each step the current carrier must stay near the
 * other side's totem until progress reaches IgniteSeconds, and then the carrier role passes to
 * that side. Progress rises by Tick while in range and falls by Tick while out. A step whose
 * StepSeconds run out calls Fail, which damages both players. Finishing every step runs Success,
 * and the finally block sends a clear event when the coroutine exits by any yield break or
 * completes.
 */
using System.Collections;
using Rift.Arena;
using Rift.Config;
using UnityEngine;

namespace Rift.Boss.Skills;

// 불씨 릴레이: 두 플레이어가 번갈아 토템으로 불씨를 옮긴다.
internal static class EmberRelaySkill
{
    /// <summary>
    /// elapsed and progress advance by this fixed amount per wait, so they count ticks rather than
    /// measured time.
    /// </summary>
    private const float Tick = 0.1f;
    // 직전 패턴의 첫 운반자(0/1). 다음 패턴은 반대쪽에서 시작한다.
    private static int _lastCarrier = 1;

    internal static IEnumerator Run(BossPhaseController owner, Character boss, ZNetView nview,
        ArenaLifecycleComponent arena, EmberRelayConfig cfg)
    {
        var pair = PlainsSkillCommon.Pair(arena);
        if (pair == null) yield break;

        PlainsSkillCommon.Taunt(boss, "rift_taunt_ember");
        PlainsSkillCommon.PlacePair(arena, pair, (float)cfg.IgniteRadius, cfg.TotemDistMin, cfg.TotemDistMax,
            cfg.SeparationMin, cfg.SeparationMax, owner.Hazards,
            out Vector3 totemA, out Vector3 totemB);
        Vector3[] totems = { totemA, totemB };
        float floorY = arena.transform.position.y;
        // Because _lastCarrier starts at 1, the first run starts with carrier 0.
        int carrier = 1 - _lastCarrier;                    // 직전 패턴과 반대쪽에서 시작
        _lastCarrier = carrier;
        try {
            for (int i = 0; i < 2; i++) PlainsSkillCommon.DuoEvt(nview, i, 50, totems[i], (float)cfg.IgniteRadius);
            Plugin.Log.LogInfo($"[Rift] 불씨 릴레이 시작: 토템 간격 {SwampSkillCommon.Horizontal(totemA, totemB):F1}m, 단계 {cfg.RelaySteps}, 단계당 {cfg.StepSeconds}s");

            int steps = Mathf.Max(1, cfg.RelaySteps);
            for (int step = 0; step < steps; step++)
            {
                int target = 1 - carrier;
                // The pair is fetched again at each step and each tick, and the relay ends as soon
                // as it is unavailable.
                pair = PlainsSkillCommon.Pair(arena);
                if (pair == null || boss == null || boss.IsDead() || !nview.IsOwner()) yield break;
                PlainsSkillCommon.DuoEvt(nview, carrier, 51, pair[carrier].transform.position, (float)cfg.StepSeconds);

                float elapsed = 0f, progress = 0f, sendT = 0f;
                float igniteSeconds = Mathf.Max(0.2f, (float)cfg.IgniteSeconds);
                bool lit = false;
                while (elapsed < cfg.StepSeconds)
                {
                    yield return new WaitForSeconds(Tick);
                    if (boss == null || boss.IsDead() || !nview.IsOwner() || arena == null) yield break;
                    pair = PlainsSkillCommon.Pair(arena);
                    if (pair == null) yield break;
                    elapsed += Tick;
                    Vector3 pos = pair[carrier].transform.position;
                    bool on = SwampSkillCommon.Horizontal(pos, totems[target]) <= cfg.IgniteRadius
                        && Mathf.Abs(pos.y - floorY) < 5f;   // Y는 바닥 보조조건
                    // With igniteSeconds 1, ten ticks in range ignite the totem, and three ticks
                    // out of range take 0.3 back off.
                    progress = on ? progress + Tick : Mathf.Max(0f, progress - Tick);
                    sendT += Tick;
                    // The progress event goes out every second tick and carries progress as a 0–1
                    // fraction of igniteSeconds.
                    if (sendT >= 0.2f) { sendT = 0f; PlainsSkillCommon.DuoEvt(nview, target, 52, totems[target], Mathf.Clamp01(progress / igniteSeconds)); }
                    if (progress >= igniteSeconds) { lit = true; break; }
                }
                // Fail uses the pair fetched on the last tick.
                if (!lit) { Fail(boss, nview, pair, carrier, cfg); yield break; }
                PlainsSkillCommon.DuoEvt(nview, target, 53, totems[target], 0f);     // IgniteDone
                carrier = target;
            }
            yield return Success(boss, nview, arena, cfg);
        }
        finally
        {
            if (nview != null && nview.IsValid()) PlainsSkillCommon.DuoEvt(nview, 0, 56, Vector3.zero, 0f);  // Clear
        }
    }

    private static IEnumerator Success(Character boss, ZNetView nview, ArenaLifecycleComponent arena, EmberRelayConfig cfg)
    {
        Plugin.Log.LogInfo("[Rift] 불씨 릴레이 성공");
        PlainsSkillCommon.DuoEvt(nview, 0, 54, boss.transform.position, 0f);     // Success
        var pair = PlainsSkillCommon.Pair(arena);
        if (pair != null)
        {
            // Each living player is healed by SuccessHealPercent of their own max health.
            foreach (Player p in pair) if (p != null && !p.IsDead()) p.Heal(p.GetMaxHealth() * (float)cfg.SuccessHealPercent / 100f, true);
        }
        if (cfg.SuccessStaggerSeconds > 0)
            yield return PlainsSkillCommon.StaggerBoss(boss, (float)cfg.SuccessStaggerSeconds);
    }

    private static void Fail(Character boss, ZNetView nview, System.Collections.Generic.List<Player> pair, int carrier, EmberRelayConfig cfg)
    {
        Plugin.Log.LogInfo("[Rift] 불씨 릴레이 실패 - 불씨 폭발");
        PlainsSkillCommon.DuoEvt(nview, carrier, 55, pair[carrier].transform.position, 0f);      // FailBurst
        // FailDamagePercent is passed to Hit as a fraction, so 30 becomes 0.3.
        foreach (Player p in pair) if (p != null && !p.IsDead()) SwampSkillCommon.Hit(boss, nview, p, cfg.FailDamagePercent / 100.0);
    }
}
