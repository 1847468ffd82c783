/*
 * Runs the fourth-phase cycle as coroutines. Run anchors a flat summit on the arena floor, then
 * plays a fire tide with a lava-patch loop running beside it, an inferno spiral, a heal event and
 * a timed window that keeps calling the caller's between routine. AshP4LavaPatches.Loop repeatedly
 * warns, erupts and ticks flat damage on circles scattered around the boss, and its finally block
 * sends a clear event on exit. Stages re-check MistSkillCommon.CanRun and leave as soon as it
 * fails.
 */
using System.Collections; using System.Collections.Generic;
using Rift.Arena;
using Rift.Config;
using Rift.VFX;
using Rift.Session;
using UnityEngine;
namespace Rift.Boss.Skills {
    /// <summary>4페이즈 일식 뒤 순환 — 불파도(용암 패치 동반) → 지옥 나선 → 회복 이벤트 후 창 시간 동안 between 반복.
    /// 불파도는 넉백 반경 0·정적 연쇄로 돌린다. 창이 닫히거나 보스가 멈추면 즉시 빠진다.</summary>
    internal static class AshP4Finale {
        const float SpiralRadius = 22f;
        /// <summary>
        /// windowSeconds bounds only the closing loop. The earlier stages run to their end unless
        /// CanRun fails, and healTicks of zero or less skips the heal event.
        /// </summary>
        internal static IEnumerator Run(BossPhaseController owner, Character boss, float arenaCheckRadius,
            double stopAtHp, float windowSeconds, int healTicks, System.Func<IEnumerator> between) {
            if (!MistSkillCommon.CanRun(boss, stopAtHp)) yield break;
            ArenaLifecycleComponent arena = MountainSkillCommon.FindArena(boss.transform.position);
            // The height comes from MistLevel.BaseY rather than the arena center, so the later
            // checks against s.Top measure from that level.
            Vector3 center = AshSkillCommon.ArenaCenter(arena, boss); center.y = MistLevel.BaseY(owner, arena, boss);
            AshSummit s = AshSummit.Ground(owner, boss, arenaCheckRadius, center, SpiralRadius);
            if (s == null || s.Participants().Count == 0) yield break;
            Plugin.Log.LogInfo("[Rift] 4페이즈 일식 뒤 반복 시작: 불파도 -> 지옥 나선 -> 회복/공격 시간");
            // The overrides go into a copy, so the dictionary PhaseParams returned keeps its
            // configured values, while this tide gets a knock radius of 0 and a static chain.
            Dictionary<string, object> tide = new Dictionary<string, object>(owner.PhaseParams("fader_fire_tide"));
            tide["tideKnockRadius"] = 0d; tide["tideChainStatic"] = true;
            yield return MistSkillCommon.WaitRaid(owner,boss,stopAtHp);
            // The sub-run starts before the tide and is stopped right after it, so patches exist
            // only while the tide runs. Their active time is fractureActiveSeconds from the
            // fracture params (default 4, floor 0.5).
            IEnumerator patches = owner.StartSubRun(AshP4LavaPatches.Loop(s, owner.PhaseParams("ash_cycle_4"),
                Mathf.Max(0.5f, (float)RiftJson.GetNum(owner.PhaseParams("fader_fracture"), "fractureActiveSeconds", 4)), stopAtHp));
            yield return AshFireTideSkill.RunOnce(s, tide, stopAtHp);
            owner.StopSubRun(patches);
            yield return between();
            if (!MistSkillCommon.CanRun(boss, stopAtHp)) yield break;
            yield return MistSkillCommon.WaitRaid(owner,boss,stopAtHp); yield return AshInfernoSpiralSkill.RunOnce(s, owner.PhaseParams("fader_inferno_spiral"), stopAtHp);
            yield return between();
            if (!MistSkillCommon.CanRun(boss,stopAtHp)) yield break;
            // The event value is healTicks-1 with a 0.5 floor, so 10 ticks sends 9.
            if (healTicks > 0) AshSkillCommon.Evt(s.NView,0,AshSummit.EvCycleHeal,s.TopCenter,Mathf.Max(0.5f,healTicks-1));
            WaitForSeconds wait = new WaitForSeconds(0.5f);
            float end = Time.time + windowSeconds;
            // The window is checked only between passes, so a between call that outlasts the
            // window still runs to its end, followed by a 0.5 s wait.
            while (Time.time < end) {
                yield return between();
                if (!MistSkillCommon.CanRun(boss,stopAtHp)) yield break;
                yield return wait;
            }
        }
    }

    /// <summary>4페이즈 불파도 동안 보스 주변에 용암 패치를 반복 배치 — 경고 뒤 분출하고, 분출 중 상면 높이에서
    /// 패치 위에 선 참가자에게 틱마다 비율 피해. 끝나면 패치를 지운다.</summary>
    internal static class AshP4LavaPatches {
        const float WarnSeconds = 1.5f;
        const float TickSeconds = 0.5f;
        /// <summary>
        /// Players more than this far above or below the summit top count as airborne and take no
        /// damage.
        /// </summary>
        const float JumpClear = 0.8f;
        internal static IEnumerator Loop(AshSummit s, Dictionary<string, object> p, float activeSeconds, double stopAtHp) {
            int count = Mathf.Clamp(RiftJson.GetInt(p, "finaleLavaPatchCount", 6), 0, 16);
            float radius = Mathf.Max(0.5f, (float)RiftJson.GetNum(p, "finaleLavaPatchRadius", 1.6));
            float min = (float)RiftJson.GetNum(p, "finaleLavaPatchMin", 3d);
            float max = (float)RiftJson.GetNum(p, "finaleLavaPatchMax", 9d);
            double damage = RiftJson.GetNum(p, "finaleLavaPatchDamagePercent", 0.05);
            if (count == 0) yield break;
            System.Random rng = new System.Random(Random.Range(1, int.MaxValue));
            WaitForSeconds wait = new WaitForSeconds(TickSeconds);
            try {
                while (MistSkillCommon.CanRun(s.Boss, stopAtHp)) {
                    Vector3 bp = s.Boss.transform.position;
                    List<AshPoint> spots = AshP4Math.LavaPatchSpots(rng, new AshPoint(bp.x, bp.z), count, min, max, radius * 2f + 1f);
                    // The radius goes in tenths above the low 8 bits and the patch index goes in
                    // the low bits. For example, radius 1.6 gives 16<<8 = 4096, so patch 3 sends
                    // 4099. count is clamped to 16, so the index fits.
                    int packedRadius = Mathf.RoundToInt(radius * 10f) << 8;
                    for (int i = 0; i < spots.Count; i++)
                        AshSkillCommon.Evt(s.NView, packedRadius | i, AshSummit.EvPatchWarn, s.Point(spots[i].X, spots[i].Z), WarnSeconds);
                    yield return new WaitForSeconds(WarnSeconds);
                    if (!MistSkillCommon.CanRun(s.Boss, stopAtHp)) yield break;
                    for (int i = 0; i < spots.Count; i++)
                        AshSkillCommon.Evt(s.NView, packedRadius | i, AshSummit.EvPatchErupt, s.Point(spots[i].X, spots[i].Z), activeSeconds);
                    // Ticks every 0.5 s for activeSeconds, so 4 s gives 8 ticks. The outer loop
                    // then draws new spots around the boss's current position.
                    for (float t = 0f; t < activeSeconds; t += TickSeconds) {
                        if (!MistSkillCommon.CanRun(s.Boss, stopAtHp)) yield break;
                        foreach (Player player in s.Participants()) {
                            Vector3 pos = player.transform.position;
                            if (Mathf.Abs(pos.y - s.Top) > JumpClear) continue; // 점프 중이면 피함
                            // A player standing under several patches still takes one hit per
                            // tick.
                            if (AshP4Math.EclipseCover(spots, pos.x, pos.z, radius) > 0)
                                BoneCycleCommon.HitFlat(s.Boss, s.NView, player, damage);
                        }
                        yield return wait;
                    }
                }
            } finally {
                // Also runs after the yield break taken when CanRun fails, so the patches are
                // cleared on that path too.
                AshSkillCommon.Evt(s.NView, 0, AshSummit.EvPatchClear, s.TopCenter, 0f);
            }
        }
    }

    /// <summary>잔해 조각 — 위치(X,Z), 반경, 남은 타격 수.</summary>
    internal struct AshRubblePiece { internal float X,Z,Radius; internal int Hits; internal AshRubblePiece(float x,float z,float r,int h){X=x;Z=z;Radius=r;Hits=h;} }
}
