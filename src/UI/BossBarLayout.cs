/*
 * Turns a boss object name into the segment and phase layout of its health bar. Resolve caches one
 * result per name. Compute reads the boss's phase HP thresholds from the normal-difficulty stage
 * data, or from a built-in table when no stage floor matches. BuildQueen handles the one boss
 * whose bar comes from two specific skill phases. Thresholds become PhaseBounds in descending
 * order; segment i spans SegLower[i] to SegUpper[i], and PhaseAt counts how many bounds an HP
 * ratio has reached.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Rift.Config;

namespace Rift.UI
{
    /// <summary>
    /// 리프트 보스 체력바의 3/4칸 구간 배치.
    /// 보스 프리팹 이름(ObjectName)으로 normal 난이도 보스 층의 phases[].hpThreshold를 구간 경계로 추출한다.
    /// 규칙: 칸 = 경계+1, 단계 = 기본값 + 지난 경계 수(여왕만 기본값 0, 나머지는 1).
    /// </summary>
    internal sealed class BossBarLayout
    {
        private const string QueenPrefix = "Rift_SeekerQueen";

        internal int SegCount;
        internal string PrefabName;
        internal float[] SegUpper;    // 칸 i HP 비율 상한
        internal float[] SegLower;    // 칸 i HP 비율 하한
        internal double[] PhaseBounds; // 임계값 내림차순
        /// <summary>
        /// Phase reported before any bound is passed: 0 for the queen, 1 for every other boss.
        /// </summary>
        private int _phaseBase;

        /// <summary>HP 비율 → 단계 값. PhaseBounds에서 유도한다.</summary>
        internal int PhaseAt(float hp)
        {
            int phase = _phaseBase;
            for (int i = 0; i < PhaseBounds.Length; i++)
            {
                // A bound counts once HP is at or below it. With bounds 0.75, 0.50, 0.25 and base
                // 1, HP 0.6 gives phase 2, and HP exactly 0.50 gives phase 3.
                if (hp <= PhaseBounds[i]) phase++;
            }
            return phase;
        }

        private static readonly Dictionary<string, BossBarLayout> Cache = new Dictionary<string, BossBarLayout>();

        // 스테이지 데이터에서 보스 층을 찾지 못할 때 쓰는 기본 경계
        private static readonly KeyValuePair<string, double[]>[] Fallback = new[]
        {
            new KeyValuePair<string, double[]>("Rift_Eikthyr", new[] { 0.75, 0.50, 0.25 }),
            new KeyValuePair<string, double[]>("Rift_GDKing", new[] { 0.75, 0.50 }),
            new KeyValuePair<string, double[]>("Rift_Bonemass", new[] { 0.80, 0.60 }),
            new KeyValuePair<string, double[]>("Rift_Dragon", new[] { 0.75, 0.50, 0.25 }),
            new KeyValuePair<string, double[]>("Rift_GoblinKing", new[] { 0.80, 0.60, 0.35 }),
        };

        internal static BossBarLayout Resolve(string objectName)
        {
            if (string.IsNullOrEmpty(objectName)) return null;
            if (Cache.TryGetValue(objectName, out BossBarLayout cached)) return cached;
            // Results are cached only once stage data exists, so a lookup made before it loads is
            // computed again later. A null layout is cached too, so an unsupported boss is not
            // recomputed on every call.
            bool cacheable = Plugin.Tiers != null;
            BossBarLayout layout = null;
            try
            {
                layout = Compute(objectName);
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("[Rift] 보스 체력바 구간 계산 실패(" + objectName + "): " + e.Message + " - 바닐라 보스 바 유지");
            }

            if (cacheable) Cache[objectName] = layout;
            if (layout != null) Plugin.Log.LogInfo(string.Format("[Rift] 보스 체력바 구간: {0} 칸 {1}개, 프리팹 {2}, 경계 [{3}]",
                objectName, layout.SegCount, layout.PrefabName,
                string.Join(", ", layout.PhaseBounds.Select(b => b.ToString("0.##")))));
            return layout;
        }

        private static BossBarLayout Compute(string objectName)
        {
            if (objectName.StartsWith(QueenPrefix, StringComparison.Ordinal)) return BuildQueen(objectName);
            double[] bounds = null;
            FloorConfig boss = FindBossFloor(objectName);
            if (boss != null)
            {
                List<PhaseConfig> phases = boss.Phases ?? new System.Collections.Generic.List<PhaseConfig>();
                // Keeps only thresholds strictly between 0 and 1 and removes duplicates. For
                // example, thresholds 0.75, 1.0, 0.5, 0.75 yield the bounds 0.75, 0.5.
                bounds = phases.Select(p => p.HpThreshold).Where(t => t > 0d && t < 1d).Distinct().OrderByDescending(t => t).ToArray();
            }
            else
            {
                // The built-in table is used only when no boss floor matches; a matched floor with
                // an unsupported threshold count does not fall back to it. The first entry whose
                // name is a prefix of the object name wins.
                foreach (KeyValuePair<string, double[]> fb in Fallback)
                {
                    if (objectName.StartsWith(fb.Key, StringComparison.Ordinal))
                    {
                        bounds = fb.Value;
                        break;
                    }
                }

                if (bounds == null) return null;
            }

            int segCount = bounds.Length + 1;
            // Only 2 or 3 bounds are accepted, because only two bar prefabs are named, one for 3
            // segments and one for 4.
            if (segCount != 3 && segCount != 4)
            {
                Plugin.Log.LogWarning(string.Format("[Rift] 보스 체력바 칸 수 {0}는 지원하지 않음({1}) - 바닐라 보스 바 유지", segCount, objectName));
                return null;
            }

            BossBarLayout layout = new BossBarLayout
            {
                SegCount = segCount,
                PrefabName = segCount == 4 ? "RiftBossBar4" : "RiftBossBar",
                PhaseBounds = bounds,
                SegUpper = new float[segCount],
                SegLower = new float[segCount],
                _phaseBase = 1,
            };
            for (int i = 0; i < segCount; i++)
            {
                // Segment edges come from neighbouring bounds. Bounds 0.75, 0.50 give upper edges
                // 1, 0.75, 0.50 and lower edges 0.75, 0.50, 0.
                layout.SegUpper[i] = i == 0 ? 1f : (float)bounds[i - 1];
                layout.SegLower[i] = i == segCount - 1 ? 0f : (float)bounds[i];
            }

            return layout;
        }

        // 여왕: mist_cycle 단계의 HP 임계값과 두 단계의 stopAtHpPercent 로 경계를 정하고, 실패 시 기본값(80/60/40%)
        private static BossBarLayout BuildQueen(string objectName)
        {
            double t1 = 0.80;
            double t2 = 0.60;
            double t3 = 0.40;
            try
            {
                FloorConfig boss = FindBossFloor(objectName);
                if (boss != null)
                {
                    PhaseConfig p1 = boss.Phases?.Find(p => p.SkillId == "mist_cycle");
                    PhaseConfig p2 = boss.Phases?.Find(p => p.SkillId == "mist_cycle_2");
                    double q1 = p1 != null ? p1.HpThreshold : 0d;
                    double q3 = ReadStop(p1);
                    double q4 = ReadStop(p2);
                    // Skill data replaces the defaults only if it is strictly descending inside
                    // (0, 1). For example, 0.85, 0.60, 0.35 is taken, while any missing value,
                    // which reads as 0, keeps the 80/60/40% defaults.
                    if (q1 > 0d && q3 > 0d && q4 > 0d && q1 > q3 && q3 > q4 && q1 < 1d)
                    {
                        t1 = q1;
                        t2 = q3;
                        t3 = q4;
                    }
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("[Rift] 보스 체력바 구간 경계 읽기 실패, 기본값 사용: " + e.Message);
                t1 = 0.80;
                t2 = 0.60;
                t3 = 0.40;
            }

            return new BossBarLayout
            {
                SegCount = 3,
                PrefabName = "RiftBossBar",
                PhaseBounds = new[] { t1, t2, t3 },
                SegUpper = new[] { 1f, (float)t2, (float)t3 },
                SegLower = new[] { (float)t2, (float)t3, 0f },
                _phaseBase = 0,
            };
        }

        private static FloorConfig FindBossFloor(string objectName)
        {
            if (Plugin.Tiers == null) return null;
            foreach (TierConfig tier in Plugin.Tiers)
            {
                // Only the normal difficulty of each tier is searched, and within it only the
                // first boss floor.
                if (!tier.Difficulties.TryGetValue("normal", out DifficultyConfig step)) continue;
                FloorConfig floor = step.Floors.Find(f => f.IsBossFloor);
                if (floor == null) continue;
                // Matches when a boss spawn's prefab name is a prefix of the object name, so a
                // name with extra text appended still matches. The first tier that matches wins.
                if (floor.Waves.Exists(w => w.Spawns.Exists(sp => sp.IsBoss && sp.Prefab != null && objectName.StartsWith(sp.Prefab, StringComparison.Ordinal)))) return floor;
            }

            return null;
        }

        private static double ReadStop(PhaseConfig phase)
        {
            if (phase?.Params == null) return 0d;
            return phase.Params.TryGetValue("stopAtHpPercent", out object raw) && raw != null ? Convert.ToDouble(raw) : 0d;
        }
    }
}
