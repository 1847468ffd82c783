/*
 * Places fracture zones on the summit platform, with their count and radius scaled by how far boss
 * health has dropped between two thresholds. Each zone gets a warning event, then after the
 * warning time an eruption event, and during the active time every tick damages each player
 * standing in at least one zone. The end event is sent once: with 0 after a full run, or with 1
 * from the finally block when the run stops early.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

using Rift.Config;

namespace Rift.Boss.Skills
{
    /// <summary>
    /// 갈라지는 왕좌: 플랫폼 위에 균열 구역을 배치하고, 예고 후 활성 시간 동안
    /// 구역 안 플레이어에게 주기적으로 틱 피해를 준다. 개수와 반경은 보스 HP 진행도에 따라 정해진다.
    /// </summary>
    internal static class AshFractureSkill
    {
        internal const string Id = "fader_fracture";

        /// <summary>index + 256 * round(radius * 10) - 반경을 함께 싣는 페이로드.</summary>
        internal static int PackId(int index, float radius)
            => index + 256 * Mathf.RoundToInt(radius * 10f);

        /// <summary>
        /// AshSummit supplies the boss, net view, platform geometry and player queries.
        /// </summary>
        internal static IEnumerator RunOnce(AshSummit s, Dictionary<string, object> p, double stopAtHp)
        {
            Character boss = s.Boss;
            ZNetView nview = s.NView;
            if (!MistSkillCommon.CanRun(boss, stopAtHp)) yield break;

            float heightRange = (float)RiftJson.GetNum(p, "fractureHeightRange", 2.0);
            // Returns before any event is sent when no one has joined the fight.
            if (s.Participants().Count == 0) yield break;           // 전투에 참여한 플레이어가 없다

            List<Player> players = s.Players(3f);                   // 표적(발 전용) 후보는 플랫폼 위
            int minCount = Mathf.Max(1, RiftJson.GetInt(p, "fractureCountMin", 6));
            // Bounds are repaired: at least one zone, maxCount at least minCount, and rMax at
            // least rMin.
            int maxCount = Mathf.Max(minCount, RiftJson.GetInt(p, "fractureCountMax", 10));
            float rMin = (float)RiftJson.GetNum(p, "fractureRadiusMin", 3.0);
            float rMax = Mathf.Max(rMin, (float)RiftJson.GetNum(p, "fractureRadiusMax", 4.5));
            double hpHigh = RiftJson.GetNum(p, "fractureHpHigh", 0.50);
            double hpLow = RiftJson.GetNum(p, "fractureHpLow", 0.25);
            // Warning and active times are floored at 0.5 s and the tick interval at 0.1 s, so the
            // tick loop cannot spin.
            float warn = Mathf.Max(0.5f, (float)RiftJson.GetNum(p, "fractureWarnSeconds", 3.0));
            float active = Mathf.Max(0.5f, (float)RiftJson.GetNum(p, "fractureActiveSeconds", 4.0));
            double tickPercent = RiftJson.GetNum(p, "fractureTickPercent", 0.05);
            float tickInterval = Mathf.Max(0.1f, (float)RiftJson.GetNum(p, "fractureTickInterval", 0.5));
            float bossExclude = (float)RiftJson.GetNum(p, "fractureBossExclude", 3.0);
            float gap = (float)RiftJson.GetNum(p, "fractureGap", 0.5);
            float margin = (float)RiftJson.GetNum(p, "fractureEdgeMargin", 0.3);
            int footMax = Mathf.Max(0, RiftJson.GetInt(p, "fractureFootMax", 3));

            // 서버 배치용 난수
            System.Random rng = new System.Random(Random.Range(1, int.MaxValue));
            // Count and progress come from the same health value and thresholds; one radius is
            // then drawn per zone from the seeded generator.
            float progress = AshP3Math.Progress(boss.GetHealthPercentage(), hpHigh, hpLow);
            int count = AshP3Math.FractureCount(minCount, maxCount, boss.GetHealthPercentage(), hpHigh, hpLow);
            List<float> radii = new List<float>(count);
            for (int i = 0; i < count; i++) radii.Add(AshP3Math.FractureRadius(rng, rMin, rMax, progress));
            Vector3 bossPos = boss.transform.position;
            // Placement can return fewer zones than radii; with none placed the skill ends
            // silently.
            List<AshZone> zones = AshP3Math.PlaceFractures(
                rng, s.Flat, s.Radius, margin, new AshPoint(bossPos.x, bossPos.z), bossExclude,
                AshSkillCommon.Probes(players), AshP3Math.FootCount(players.Count, footMax), radii, gap, s.InnerRadius);
            if (zones.Count == 0) yield break;

            bool ended = false;
            try
            {
                AshSkillCommon.Taunt(boss, "rift_taunt_ash_fracture");
                s.Banner(AshSummit.BannerFracture);
                // Each payload packs the zone index and radius in tenths; e.g. index 2 with radius
                // 3.46 gives 2 + 256 * 35 = 8962, which decodes uniquely only while the index
                // stays below 256.
                for (int i = 0; i < zones.Count; i++)
                    AshSkillCommon.Evt(nview, PackId(i, zones[i].R), AshSummit.EvFractureWarn,
                        s.Point(zones[i].X, zones[i].Z), warn);
                yield return MistSkillCommon.Wait(boss, warn, stopAtHp);
                if (!MistSkillCommon.CanRun(boss, stopAtHp)) yield break;
                for (int i = 0; i < zones.Count; i++)
                    AshSkillCommon.Evt(nview, PackId(i, zones[i].R), AshSummit.EvFractureErupt,
                        s.Point(zones[i].X, zones[i].Z), active);

                // The first tick comes one interval after the eruption; nextTick advances by the
                // interval rather than from the current time, so ticks do not drift, and overdue
                // ticks catch up at one per 0.1 s poll.
                float t0 = Time.time;
                float nextTick = t0 + tickInterval;
                WaitForSeconds wait = new WaitForSeconds(0.1f);
                while (Time.time - t0 < active)
                {
                    yield return wait;
                    if (!MistSkillCommon.CanRun(boss, stopAtHp) || !nview.IsValid()) yield break;
                    if (Time.time < nextTick) continue;
                    nextTick += tickInterval;
                    int hit = 0;
                    // Damage uses fractureHeightRange, which is separate from the 3 used when
                    // picking foot targets.
                    foreach (Player player in s.Players(heightRange))
                    {
                        Vector3 pos = player.transform.position;
                        bool inside = false;
                        foreach (AshZone z in zones)
                            if (AshP3Math.InZone(z, pos.x, pos.z)) { inside = true; break; }
                        if (!inside) continue;
                        BoneCycleCommon.HitFlat(boss, nview, player, tickPercent);
                        hit++;
                    }
                    if (hit > 0) Plugin.Log.LogInfo($"[Rift] 갈라지는 왕좌 {Time.time - t0:0.#}초: 피격 {hit}");
                }
                // Set before the normal end event so the finally block does not send a second one.
                ended = true;
                AshSkillCommon.Evt(nview, 0, AshSummit.EvFractureEnd, s.TopCenter, 0f);
            }
            finally
            {
                if (!ended) AshSkillCommon.Evt(nview, 0, AshSummit.EvFractureEnd, s.TopCenter, 1f);
            }
        }
    }
}
