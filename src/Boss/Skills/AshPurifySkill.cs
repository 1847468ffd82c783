/*
 * Runs the purify mechanic once: it reads its tuning from the parameter dictionary, sets one altar
 * per arena player (up to the configured maximum) on a ring around the arena center, and pulls the
 * boss back to the center first if it has wandered. While a shield is up and the boss slowly
 * heals, players are polled every 0.1 seconds until enough altars are held long enough or the time
 * limit runs out. Success lifts the shield, opens heal zones and staggers the boss; failure heals
 * the boss and speeds up the lava shrink. The finally block logs a summary and clears the shield
 * and altar events on every exit, including early yield breaks.
 */
using System.Collections;
using System.Collections.Generic;
using Rift.Arena;
using Rift.Config;
using UnityEngine;

namespace Rift.Boss.Skills
{
    internal static class AshPurifySkill
    {
        internal const string Id = "ember_purify";

        internal static IEnumerator RunOnce(BossPhaseController owner, Character boss, Dictionary<string, object> p, float arenaCheckRadius, double stopAtHp)
        {
            if (!MistSkillCommon.CanRun(boss, stopAtHp)) yield break;
            var nview = boss.GetComponent<ZNetView>();
            if (nview == null) yield break;

            var arena = MountainSkillCommon.FindArena(boss.transform.position);
            int alive0 = MistSkillCommon.ArenaPlayers(boss, arena, arenaCheckRadius).Count;
            if (alive0 == 0) yield break;

            // One altar per arena player, capped by altarMax and then clamped to 1..8. For
            // example, altarMax 4 with 3 players gives 3, and altarMax 10 with 12 players gives 8.
            int altarCount = Mathf.Clamp(Mathf.Min(RiftJson.GetInt(p, "altarMax", 4), alive0), 1, 8);
            float occupyRadius = (float)RiftJson.GetNum(p, "occupyRadius", 2.5);
            float limitSeconds = (float)RiftJson.GetNum(p, "limitSeconds", 25);
            float holdSeconds = (float)RiftJson.GetNum(p, "holdSeconds", 3);
            float staggerSeconds = (float)RiftJson.GetNum(p, "staggerSeconds", 15);
            float shieldMult = (float)RiftJson.GetNum(p, "shieldMult", 0.1);
            float healSeconds = (float)RiftJson.GetNum(p, "healZoneSeconds", 10);
            double healPerSecond = RiftJson.GetNum(p, "healPercentPerSecond", 0.0012);
            double failHeal = RiftJson.GetNum(p, "failBossHealPercent", 0.015);
            float failShrink = (float)RiftJson.GetNum(p, "failShrinkSeconds", 20);
            string animTrigger = PlainsSkillCommon.ResolveCastTrigger(boss, RiftJson.GetStr(p, "animTriggerName", ""));

            var center = AshSkillCommon.ArenaCenter(arena, boss);
            float floorY = MistLevel.BaseY(owner, arena, boss);
            // The current safe radius is passed to AltarRadius together with the configured
            // radius, edge margin and minimum radius, so the ring can follow the shrinking floor.
            float safe = AshShrinkLavaSkill.SafeNow(owner, nview, arenaCheckRadius);
            float ring = AshP4Math.AltarRadius((float)RiftJson.GetNum(p, "altarRadius", 30), safe,
                (float)RiftJson.GetNum(p, "altarEdgeMargin", 3), (float)RiftJson.GetNum(p, "altarMinRadius", 6));
            // The random start angle, from 0 to 2π radians, rotates the altar layout on each cast.
            var flat = AshP1Math.BeaconPositions(new AshPoint(center.x, center.z), ring, altarCount,
                Random.value * Mathf.PI * 2);
            var altars = new Vector3[altarCount];
            // An all-false mask with one entry per altar, passed to Occupy next to the flat altar
            // positions.
            bool[] none = new bool[altarCount];
            // The 2D ring points are lifted to the arena floor height so altar events appear on
            // the ground.
            for (int i = 0; i < altarCount; i++) altars[i] = new Vector3(flat[i].X, floorY, flat[i].Z);
            // 보스가 아레나 중심에서 멀리 있으면 시작 전에 중앙으로 되돌린다.
            var bp0 = boss.transform.position;
            // Only the horizontal distance is measured, so the boss's height does not affect the
            // return check.
            float bossDist = Mathf.Sqrt((bp0.x - center.x) * (bp0.x - center.x) + (bp0.z - center.z) * (bp0.z - center.z));
            Plugin.Log.LogInfo("[Rift] 정화 제단: " + altarCount + "개, 링 반경 " + ring.ToString("0.#") + "(안전 반경 " + safe.ToString("0.#")
                + "), 아레나 중심 (" + center.x.ToString("0.#") + ", " + center.z.ToString("0.#")
                + "), 보스 거리 " + bossDist.ToString("0.#") + ", 제단 좌표 "
                + string.Join(" ", System.Array.ConvertAll(altars,
                    a => "(" + a.x.ToString("0.#") + ", " + a.z.ToString("0.#") + ")")));

            bool success = false;
            // Start time for the duration printed in the finally summary. It also counts the
            // return-to-center and cast wind-up.
            float t0 = Time.time;
            // 마지막/최대 점유를 별도 변수로 잡아 finally에서 요약한다.
            float maxOcc = 0f, lastOcc = 0f, lastReq = 0f;
            try
            {
                // The boss is returned to the center only when it is more than 8 units away
                // horizontally.
                if (bossDist > 8f)
                {
                    Plugin.Log.LogInfo("[Rift] 정화 시작 전 보스 중앙 복귀: 거리 " + bossDist.ToString("0.#") + " > 8");
                    AshSkillCommon.Taunt(boss, "rift_taunt_ash_roar");
                    var seat = SwampSkillCommon.BeginCast(boss, AshRoarSkill.ResolveMotion(boss, "roar"));
                    // The wait sits in its own try/finally so the roar cast is ended even if the
                    // wait is cut short.
                    try { yield return MistSkillCommon.Wait(boss, 1, stopAtHp); }
                    finally { SwampSkillCommon.EndCast(seat); }
                    // Checked again after the wait, because the boss may have died or reached the
                    // stop HP during the roar.
                    if (!MistSkillCommon.CanRun(boss, stopAtHp)) yield break;
                    // The teleport keeps the boss's current height and moves it only in x/z.
                    MistBossGuard.TeleportTo(boss, new Vector3(center.x, boss.transform.position.y, center.z));
                }
                for (int i = 0; i < altarCount; i++)
                    AshSkillCommon.Evt(nview, i, AshSkillCommon.EvWarn, altars[i], occupyRadius);
                AshSkillCommon.Taunt(boss, "rift_taunt_ash_purify");
                AshSkillCommon.Banner(nview, AshSkillCommon.BannerMagmaBinding, boss.transform.position);
                AshSkillCommon.SetShield(nview, shieldMult, AshSkillCommon.ShieldCleanse);
                // The shield-on event lasts 6 seconds longer than the occupation limit, so 25 s
                // gives 31 s.
                AshSkillCommon.Evt(nview, 0, AshSkillCommon.EvShieldOn, boss.transform.position, limitSeconds + 6);
                var seat2 = SwampSkillCommon.BeginCast(boss, animTrigger);
                try { yield return MistSkillCommon.Wait(boss, 1.5f, stopAtHp); }
                finally { SwampSkillCommon.EndCast(seat2); }

                var timer = new AshP1Math.HoldTimer();
                var occupied = new bool[altarCount];
                var was = new bool[altarCount];
                var lastSent = new float[altarCount];
                // last is used to measure real frame gaps. The loop yields 0.1 s, but actual gaps
                // vary, and the hold timer needs the true dt.
                float start = Time.time, last = start;
                // The first heal tick comes 1 s after start. The banner is announced again every 8
                // s starting at +8 s.
                float nextHeal = start + 1, nextBanner = start + 8;

                while (Time.time - start < limitSeconds && !success)
                {
                    yield return new WaitForSeconds(0.1f);
                    if (!MistSkillCommon.CanRun(boss, stopAtHp) || !nview.IsValid()) yield break;
                    float now = Time.time, dt = now - last;
                    last = now;
                    if (now >= nextBanner) { nextBanner += 8f; AshSkillCommon.Banner(nview, AshSkillCommon.BannerMagmaBinding, boss.transform.position); } // 재고지
                    if (healPerSecond > 0 && now >= nextHeal)
                    {
                        // The next tick time moves by a fixed 1 s step, so heals stay on a
                        // one-per-second schedule. At 0.0012 that is 0.12% of max health per tick,
                        // about 3% over a 25 s limit.
                        nextHeal += 1f;
                        boss.Heal(boss.GetMaxHealth() * (float)healPerSecond, true);
                    }
                    var players = MistSkillCommon.ArenaPlayers(boss, arena, arenaCheckRadius);
                    int alive = players.Count;
                    // With no players, occupancy is 0. Occupy also fills occupied[] with the
                    // per-altar state that is used below.
                    int occ = alive > 0 ? AshP1Math.Occupy(flat, none, AshSkillCommon.Probes(players), occupyRadius, occupied) : 0;
                    // The number of altars that must be held depends on both the altar count and
                    // the number of living players, so players who die mid-mechanic change the
                    // goal.
                    int required = AshP4Math.PurifyRequired(altarCount, alive);
                    // Success needs at least one living player, and HoldTimer.Step reports that
                    // the required occupancy has been held for holdSeconds of accumulated dt.
                    success = alive > 0 && timer.Step(occ, required, dt, holdSeconds);
                    lastOcc = occ; lastReq = required; maxOcc = Mathf.Max(maxOcc, occ);
                    float ratio = timer.Ratio(holdSeconds);
                    for (int i = 0; i < altarCount; i++)
                    {
                        // A hold event is sent when an altar changes state, or every 0.5 s while
                        // it stays occupied to refresh progress. A value of -1 marks an altar that
                        // has just been released.
                        if (occupied[i] != was[i] || (occupied[i] && now - lastSent[i] >= 0.5f))
                        {
                            AshSkillCommon.Evt(nview, i, AshSkillCommon.EvHold, altars[i], occupied[i] ? ratio : -1f);
                            lastSent[i] = now;
                        }
                        was[i] = occupied[i];
                    }
                }

                // The shield is cleared here before the outcome events. The finally block clears
                // it again so early exits are covered too.
                AshSkillCommon.ClearShield(nview);
                if (success)
                {
                    for (int i = 0; i < altarCount; i++) AshSkillCommon.Evt(nview, i, AshSkillCommon.EvDead, altars[i]);
                    AshSkillCommon.Evt(nview, 0, AshSkillCommon.EvShieldOff, boss.transform.position, 0f);
                    AshSkillCommon.Banner(nview, AshSkillCommon.BannerMagmaLifted, boss.transform.position);
                    for (int i = 0; i < altarCount; i++) AshSkillCommon.Evt(nview, i, AshSkillCommon.EvHealZone, altars[i], healSeconds);
                    // The coroutine waits for the whole stagger, so the finally cleanup runs only
                    // after it ends.
                    yield return PlainsSkillCommon.StaggerBoss(boss, staggerSeconds);
                }
                else
                {
                    // A value of 1 marks a failed shield-off, and success sends 0.
                    AshSkillCommon.Evt(nview, 0, AshSkillCommon.EvShieldOff, boss.transform.position, 1f); // 실패는 펄스로
                    AshSkillCommon.Banner(nview, AshSkillCommon.BannerMagmaOverflow, boss.transform.position);
                    // The null and death checks are needed because the boss can change during the
                    // 25-second loop.
                    if (failHeal > 0 && boss != null && !boss.IsDead())
                        boss.Heal(boss.GetMaxHealth() * (float)failHeal, true);
                    AshShrinkLavaSkill.Accelerate(nview, failShrink);
                }
            }
            finally
            {
                // The result reads as failed/aborted whenever success is false, which covers a
                // timeout, a CanRun stop and an invalid view.
                Plugin.Log.LogInfo("[Rift] 정화 종료: " + (success ? "성공" : "실패/중단") + ", " + (Time.time - t0).ToString("0.#")
                    + "초, 마지막 점유 " + lastOcc.ToString("0") + "명/필요 " + lastReq.ToString("0") + "명, 최대 동시 점유 " + maxOcc.ToString("0"));
                AshSkillCommon.ClearShield(nview);
                // EvClear is sent at the arena center so clients drop all altar and shield
                // visuals.
                AshSkillCommon.Evt(nview, 0, AshSkillCommon.EvClear, center);
            }
        }
    }
}
