/*
 * Runs the inferno spiral attack as a coroutine on the owning instance. It reads and clamps its
 * tuning from the phase parameter dictionary, draws a random start-angle code, derives one hole
 * radius per arm from that code, and announces the start with a network event that carries the
 * same code. After the warning wait it loops every 0.1 s. Each pass tests every nearby player
 * against the rotating walls swept between the previous and the current elapsed time, so a wall
 * that passes over a player between two ticks still hits them. A second coroutine holds the boss
 * at the summit centre, and the finally block stops both helpers, clears the holy block and sends
 * an end event whether the loop finishes or returns early.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Rift.Config;
using UnityEngine;
namespace Rift.Boss.Skills
{
    // 지옥 나선.
    // Owner-only 코루틴이 회전 벽을 실제 시간으로 갱신하고, 이전 스윕과 현재 벽의 교집합으로 접촉을 찾는다(고속 관통 방지).
    internal static class AshInfernoSpiralSkill
    {
        internal const string Id = "fader_inferno_spiral";
        /// <summary>
        /// Player body radius handed to the swept wall test, so contact starts before the player's
        /// centre reaches the wall band.
        /// </summary>
        private const float PlayerRadius = 0.35f;
        // Wire code -> rad (0.1-degree codes).
        internal static float AngleFromCode(int id)
        {
            // The code counts tenths of a degree: if SpiralAngleCode yields 900, then 900 * 0.1 =
            // 90 degrees, which is about 1.571 rad.
            return AshP3Math.SpiralAngleCode(id) * 0.1f * Mathf.Deg2Rad;
        }
        internal static IEnumerator RunOnce(AshSummit s, Dictionary<string, object> p, double stopAtHp)
        {
            Character boss = s.Boss; ZNetView nview = s.NView;
            // Returns before any taunt, banner or event, so nothing is announced when the boss
            // cannot cast.
            if (!MistSkillCommon.CanRun(boss, stopAtHp)) { yield break; }
            float heightRange = (float)RiftJson.GetNum(p, "spiralHeightRange", 12.0);
            // 참가자가 없으면 공지도 내지 않는다.
            if (s.Participants().Count == 0) { yield break; }
            // At least one arm, so the holes array and the sweep test never work on zero arms.
            int arms = Mathf.Max(1, RiftJson.GetInt(p, "spiralArms", 4));
            float turn = AshP3Math.SpiralTurnRad((float)RiftJson.GetNum(p, "spiralTurnSpeed", 33.75), RiftJson.GetBool(p, "spiralClockwise", true));
            // The duration is at least 1 s, the grow time is at least 0, and the warning is at
            // least 0.5 s.
            float seconds = Mathf.Max(1f, (float)RiftJson.GetNum(p, "spiralSeconds", 40.0));
            float grow = Mathf.Max(0f, (float)RiftJson.GetNum(p, "spiralGrowSeconds", 4.0));
            float warn = Mathf.Max(0.5f, (float)RiftJson.GetNum(p, "spiralWarnSeconds", 4.0));
            double tickPercent = RiftJson.GetNum(p, "spiralTick", 0.2);
            // yaml 비율값으로 hitPercent ±1(일격 사망)을 보내는 오설정 차단: 0~1 외에는 보정하되 경고를 남긴다.
            if (double.IsNaN(tickPercent) || tickPercent < 0d || tickPercent > 1d)
            {
                // NaN or negative values fall back to 0.2, and values above 1 are capped at 1; for
                // example, 5 becomes 1 and -0.3 becomes 0.2.
                double safe = double.IsNaN(tickPercent) || tickPercent < 0 ? 0.2 : 1d;
                Plugin.Log.LogWarning("[Rift] spiralTick " + tickPercent + " 은 0~1 범위 밖이라 " + safe + "로 보정");
                tickPercent = safe;
            }
            // The floor of 0.1 s matches the loop's own 0.1 s step, so a shorter interval could
            // not take effect anyway.
            float tickInterval = Mathf.Max(0.1f, (float)RiftJson.GetNum(p, "spiralTickInterval", 0.5));
            float twist = (float)RiftJson.GetNum(p, "spiralTwist", 2.2222223f);
            float wallHalf = (float)RiftJson.GetNum(p, "spiralWallHalfThickness", 0.8);
            float holeW = (float)RiftJson.GetNum(p, "spiralGapWidth", 4.5);
            // Wall reach is at least the arena radius plus 0.5, and the same reachR bounds both
            // the player query and the sweep test.
            float maxR = s.Radius + 0.5f;
            float reachR = Mathf.Max(maxR, (float)RiftJson.GetNum(p, "spiralReachRadius", 50.0));
            string animTrigger = PlainsSkillCommon.ResolveCastTrigger(boss, RiftJson.GetStr(p, "animTriggerName", ""));
            // Random.Range with int bounds excludes 3600, giving 0..3599, which covers the full
            // circle in 0.1 degree steps. The same code goes into the start event and the hole
            // ladder, so both sides can rebuild the same layout.
            int angleCode = UnityEngine.Random.Range(0, 3600);
            float a0 = AngleFromCode(angleCode);
            float minHoleR = (float)RiftJson.GetNum(p, "spiralHoleMinR", 20d);
            float maxHoleR = (float)RiftJson.GetNum(p, "spiralHoleMaxR", 41d);
            float maxStep = (float)RiftJson.GetNum(p, "spiralHoleMaxStep", 7d);
            float burn = Mathf.Max(0f, (float)RiftJson.GetNum(p, "burnSeconds", 3.0));
            // 팔마다 오프셋이 다른 구멍 사다리 — 시작 로그에 실제 분포를 남긴다.
            float[] holes = new float[arms];
            for (int i = 0; i < arms; i++)
            {
                // Each arm's hole radius depends on the angle code and the arm index, bounded by
                // the min/max radius, the gap width and the max step.
                holes[i] = AshP3Math.SpiralHoleRadius(angleCode, i, minHoleR, maxHoleR, holeW, maxStep);
            }
            // Built once and reused in every per-tick hit log, so the logs show the layout that
            // was actually used.
            string holeText = string.Join(", ", Array.ConvertAll(holes, h => h.ToString("0.0")));
            Plugin.Log.LogInfo("[Rift] 지옥 나선 시작: 구멍 r=" + holeText);
            AshPoint center = s.Flat;
            // The boss is pinned 0.3 m above the top centre.
            Vector3 bossSpot = s.TopCenter + Vector3.up * 0.3f;
            float[] near = AshP3Math.SpiralNearHoles(arms, (float)RiftJson.GetNum(p, "spiralNearHoleRadius", 3.5), (float)RiftJson.GetNum(p, "spiralNearHoleStep", 3.0));
            float nearW = (float)RiftJson.GetNum(p, "spiralNearHoleWidth", 2.2f);
            // Starting these as null lets the finally block skip helpers that were never started
            // when an early exit happens.
            BaseAI baseAI = null; Coroutine sweep = null; Coroutine pin = null;
            bool ended = false;
            try
            {
                // 스윕이 잡몹을 홀리 블록에 태운다.
                AshHolyBlock.Set(nview, PlainsSkillCommon.NowMs() + (long)((warn + seconds + 2f) * 1000f));
                sweep = s.Owner.StartCoroutine(AshHolyZoneSkill.SweepMinions(boss, nview, s.Arena, "지옥 나선"));
                AshSkillCommon.Taunt(boss, "rift_taunt_ash_spiral");
                s.Banner(AshSummit.BannerSpiral);
                AshSkillCommon.Evt(nview, AshP3Math.SpiralPackId(angleCode, maxR), AshSummit.EvSpiralStart, s.TopCenter, warn);
                baseAI = SwampSkillCommon.BeginCast(boss, animTrigger, false);
                pin = s.Owner.StartCoroutine(PinAtCenter(boss, nview, baseAI, bossSpot));
                // The wait can end early, so the cast check is repeated before the damage loop
                // starts.
                yield return MistSkillCommon.Wait(boss, warn, stopAtHp);
                if (!MistSkillCommon.CanRun(boss, stopAtHp)) { yield break; }
                // Elapsed time t is measured from the end of the warning, so wall rotation and
                // grow start at zero.
                float t0 = Time.time;
                float prevT = 0f;
                // Maps a player id to the time before which that player cannot be hit again.
                Dictionary<long, float> nextHit = new Dictionary<long, float>();
                WaitForSeconds wait = new WaitForSeconds(0.1f);
                while (Time.time - t0 < seconds)
                {
                    yield return wait;
                    if (!MistSkillCommon.CanRun(boss, stopAtHp) || !nview.IsValid()) { yield break; }
                    float t = Time.time - t0;
                    int hit = 0;
                    foreach (var player in s.PlayersWithin(heightRange, reachR))
                    {
                        Vector3 pos = player.transform.position;
                        long id = player.GetPlayerID();
                        if (nextHit.TryGetValue(id, out float until) && Time.time < until) { continue; }
                        // Positions are relative to the arena's flat centre. The test covers the
                        // wall motion from prevT to t, using the near-hole ladder and its width as
                        // well as the per-arm holes.
                        if (!AshP3Math.InSpiralWallSwept(a0, arms, wallHalf, PlayerRadius, holeW, holes, turn, twist, prevT, t, grow, reachR, pos.x - center.X, pos.z - center.Z, near, nearW))
                        {
                            continue;
                        }
                        // With tickInterval 0.5, a player standing in the wall takes at most one
                        // hit every 0.5 s.
                        nextHit[id] = Time.time + tickInterval;
                        BoneCycleCommon.HitFlat(boss, nview, player, tickPercent);
                        AshSkillCommon.Evt(nview, AshDeck.PackId(id), AshSummit.EvBurnSpiral, pos, burn);
                        hit++;
                    }
                    // prevT advances only after all players are tested, so each 0.1 s sweep window
                    // is checked once for everyone.
                    prevT = t;
                    if (hit > 0)
                    {
                        Plugin.Log.LogInfo("[Rift] 지옥 나선 " + t.ToString("0.#") + "초: 피격 " + hit + " (구멍 r=" + holeText + ")");
                    }
                }
                // Set before the normal end event, so the finally block does not also send the
                // forced-end variant.
                ended = true;
                AshSkillCommon.Evt(nview, 0, AshSummit.EvSpiralEnd, s.TopCenter, 0f); // 정상 종료(선형 fade-out)
            }
            finally
            {
                // The pin is stopped before EndCast, because the pin sets baseAI.enabled to false
                // on every tick.
                if (pin != null && s.Owner != null) { s.Owner.StopCoroutine(pin); }
                SwampSkillCommon.EndCast(baseAI);
                if (sweep != null && s.Owner != null) { s.Owner.StopCoroutine(sweep); }
                // Zero clears the holy block that the start of the run set.
                AshHolyBlock.Set(nview, 0);
                // Value 1 marks a forced stop; the normal path sends 0.
                if (!ended) { AshSkillCommon.Evt(nview, 0, AshSummit.EvSpiralEnd, s.TopCenter, 1f); } // 강제 차단 종료
            }
        }
        /// <summary>
        /// Every 0.1 s while the boss lives and this instance owns its view, the AI is disabled
        /// again. The boss is teleported back if it has drifted more than 0.2 m horizontally or
        /// dropped more than 1.5 m below the spot. Otherwise only its horizontal velocity is
        /// zeroed, which leaves vertical velocity free for gravity.
        /// </summary>
        private static IEnumerator PinAtCenter(Character boss, ZNetView nview, BaseAI baseAI, Vector3 spot)
        {
            Rigidbody body = boss.GetComponent<Rigidbody>();
            WaitForSeconds wait = new WaitForSeconds(0.1f);
            while (boss != null && !boss.IsDead() && nview != null && nview.IsValid() && nview.IsOwner())
            {
                if (baseAI != null) { baseAI.enabled = false; }
                Vector3 pos = boss.transform.position;
                if (SwampSkillCommon.Horizontal(pos, spot) > 0.2f || pos.y < spot.y - 1.5f)
                {
                    MistBossGuard.TeleportTo(boss, spot);
                }
                else if (body != null)
                {
                    body.velocity = new Vector3(0f, body.velocity.y, 0f);
                }
                yield return wait;
            }
        }
    }
}
