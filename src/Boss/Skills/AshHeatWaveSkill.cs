/*
 * Runs one heat-wave cast for an AshSummit boss. It reads tuning values from the parameter
 * dictionary, then places cooling zones that rotate about the arena centre. After the warning, it
 * damages players outside those zones on a fixed tick until heatSeconds runs out. Zone layout and
 * angular speed are computed once and sent to clients by event, so each tick only needs the
 * elapsed time to know where every zone is. The coroutine stops as soon as MistSkillCommon.CanRun
 * fails or the net view turns invalid. On an interrupted run, the finally block still ends the
 * cast and sends the end event.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Rift.Arena;
using Rift.Config;
using UnityEngine;

namespace Rift.Boss.Skills
{
    /// <summary>
    /// 열기 파동. 경고 -> heatSeconds 동안 매 Tick마다 열기 (틱 피해).
    /// 식힘 구역(들)은 파동 경과 시간으로 회전하므로 고정된 자리가 없다.
    /// 식힘 구역은 시작 때 안전선 안에서 겹치지 않게 뽑고, 시전 중 회전한다.
    /// 종료 연출(94)을 보내 플레이어 쪽 화면 효과를 끈다.
    /// </summary>
    internal static class AshHeatWaveSkill
    {
        internal const string Id = "fader_heat_wave";

        internal static IEnumerator RunOnce(AshSummit s,
                                            Dictionary<string, object> p,
                                            double stopAtHp)
        {
            Character boss = s.Boss;
            ZNetView nview = s.NView;
            if (!MistSkillCommon.CanRun(boss, stopAtHp))
            {
                yield break;
            }

            List<Player> initial = s.Participants();
            if (initial.Count == 0)
            {
                yield break;
            }

            // Missing parameters fall back to the defaults shown, and Max floors some of them. A
            // warnSeconds of 0.2 becomes 0.5. The interval is at least 0.25, so the 0.1 s poll
            // below can reach every tick.
            float warn = Mathf.Max(0.5f, (float)RiftJson.GetNum(p, "warnSeconds", 3.0));
            float heatSeconds = Mathf.Max(1f, (float)RiftJson.GetNum(p, "heatSeconds", 10.0));
            float interval = Mathf.Max(0.25f, (float)RiftJson.GetNum(p, "heatTickInterval", 1.0));
            double perSecond = RiftJson.GetNum(p, "heatTickPercent", 0.03);
            float heightRange = (float)RiftJson.GetNum(p, "heatHeightRange", 3.0);
            float zoneR = (float)RiftJson.GetNum(p, "coolZoneRadius", 4.0);
            float drift = (float)RiftJson.GetNum(p, "coolZoneDrift", 1.2);
            float gap = (float)RiftJson.GetNum(p, "coolZoneGap", 1.0);
            float margin = (float)RiftJson.GetNum(p, "coolZoneEdgeMargin", 0.5);
            float tolerance = (float)RiftJson.GetNum(p, "coolZoneTolerance", 0.5);
            int baseCount = Mathf.Max(1, RiftJson.GetInt(p, "coolZoneCount", 3));
            string animTrigger = PlainsSkillCommon.ResolveCastTrigger(boss,
                RiftJson.GetStr(p, "animTriggerName", ""));

            System.Random rng = new System.Random(UnityEngine.Random.Range(1, int.MaxValue));
            // The zone count depends on the configured base and on how many participants were
            // present at the start. The early exit above means this call never sees zero players.
            int count = AshP3Math.CoolZoneCount(baseCount, initial.Count);
            AshPoint center = s.Flat;
            List<AshPoint> zones = AshP3Math.PlaceCoolZones(rng, center, s.Radius, zoneR,
                                                            margin, count, gap, s.InnerRadius);
            // 구역 하나의 각속도. 배치된 구역들이 모두 쓴다.
            float omega = AshP3Math.AngularSpeed(drift, zones, center, zoneR,
                                                 rng.Next(2) == 0);

            BaseAI baseAI = null;
            bool ended = false;
            try
            {
                AshSkillCommon.TauntLong(boss, "rift_taunt_ash_heat");
                s.Banner(AshSummit.BannerHeat);

                // 반경 100배 정수.
                AshSkillCommon.Evt(nview, Mathf.RoundToInt(s.Radius * 100f), AshSummit.EvHeatWarn,
                                   s.TopCenter, warn);
                for (int i = 0; i < zones.Count; i++)
                {
                    // Each zone is sent as its own event, indexed by i, with its start point and
                    // the shared angular speed, so clients can rotate it without further messages.
                    AshSkillCommon.Evt(nview, i, AshSummit.EvCoolZone, s.Point(zones[i].X, zones[i].Z), omega);
                }

                baseAI = SwampSkillCommon.BeginCast(boss, animTrigger, false);
                yield return MistSkillCommon.Wait(boss, warn, stopAtHp);
                // Clearing baseAI after EndCast stops the finally block from ending the cast a
                // second time. The finally call only matters if the warning wait is cut short.
                SwampSkillCommon.EndCast(baseAI);
                baseAI = null;
                if (!MistSkillCommon.CanRun(boss, stopAtHp))
                {
                    yield break;
                }

                AshSkillCommon.Evt(nview, 0, AshSummit.EvHeatStart, s.TopCenter, heatSeconds);
                float t0 = Time.time;
                float next = t0 + interval;
                WaitForSeconds wait = new WaitForSeconds(0.1f);
                while (Time.time - t0 < heatSeconds)
                {
                    yield return wait;
                    if (!MistSkillCommon.CanRun(boss, stopAtHp) || !nview.IsValid())
                    {
                        yield break;
                    }
                    if (Time.time < next)
                    {
                        continue;
                    }
                    // Next advances by a fixed interval rather than from Time.time, so ticks stay
                    // on the original schedule despite 0.1 s polling. Each poll fires at most one
                    // tick.
                    next += interval;
                    float t = Time.time - t0;
                    int hit = 0, cooled = 0;
                    List<Player> near = s.Players(heightRange);
                    for (int i = 0; i < near.Count; i++)
                    {
                        Vector3 pos = near[i].transform.position;
                        if (AshP3Math.InAnyCoolZone(zones, center, omega, t, zoneR, tolerance, pos.x, pos.z))
                        {
                            cooled++;
                        }
                        else
                        {
                            // Damage per tick is perSecond scaled by interval, which keeps the
                            // per-second amount the same for any interval. With the defaults that
                            // is 0.03 × 1.0 = 0.03 per tick; with an interval of 0.5 it is 0.015
                            // twice a second.
                            BoneCycleCommon.HitFlat(boss, nview, near[i], perSecond * interval);
                            hit++;
                        }
                    }
                    if (hit + cooled > 0)
                    {
                        Plugin.Log.LogInfo($"[Rift] 열기 파동 {t:0.#}초: 피격 {hit}, 식힘 구역 안 {cooled}");
                    }
                }
                // The ended flag stops finally from sending a second end event. A normal end sends
                // 0 and an interrupted end sends 1.
                ended = true;
                AshSkillCommon.Evt(nview, 0, AshSummit.EvHeatEnd, s.TopCenter, 0f);
            }
            finally
            {
                SwampSkillCommon.EndCast(baseAI);
                if (!ended)
                {
                    // 시전이 끊겨도 플레이어 쪽 화면 효과는 꺼져야 한다.
                    AshSkillCommon.Evt(nview, 0, AshSummit.EvHeatEnd, s.TopCenter, 1f);
                }
            }
        }
    }
}
