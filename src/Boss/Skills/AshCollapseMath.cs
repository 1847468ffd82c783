/*
 * Pure helpers with no network or game objects. They compute fall damage capped so it never kills,
 * place spring points on a ring under a gap rule that relaxes when needed, and encode player-id
 * sets and spring positions as text. Id sets are stored as sorted, comma-separated
 * invariant-culture numbers; springs are stored as a start time, a bar, then x:z pairs joined by
 * semicolons.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
namespace Rift.Boss.Skills;
/// <summary>순수 산식·보조 (네트워크·게임 객체 없음).</summary>
internal static class AshCollapseMath
{
    private const int Tries = 400;
    /// <summary>
    /// Takes percent of max but always leaves at least 1 health, for example max 100, percent 0.3,
    /// current 20 gives min(30, 19) = 19; a current of 1 or less gives 0.
    /// </summary>
    internal static float CalcFallDamage(float max, float current, float percent)
    {
        if (max <= 0f || percent <= 0f || current <= 1f) return 0f;
        double amount = Math.Min(percent * max, current - 1f);
        return (float)Math.Max(0.0, amount);
    }
    internal static double ToPercent(float amount, float max) => max > 0f ? amount / max : 0.0;
    internal static bool IsGrounded(float footY, float floorY, float tolerance) => footY <= floorY + tolerance;
    /// <summary>
    /// Each point gets up to 400 random tries at the full minGap, then up to 400 at half the gap.
    /// The square root spreads the radius evenly over the ring area between lo and hi. If both
    /// rounds fail, the point goes at angle 2πi/count on the middle radius with no gap check.
    /// </summary>
    internal static List<AshPoint> PlaceSprings(Random rng, AshPoint center, float rMin, float rMax, int count, float minGap)
    {
        var points = new List<AshPoint>(count);
        // Swapped or negative bounds are normalised, for example rMin 20 and rMax 10 give lo 10
        // and hi 20.
        float lo = Math.Max(0f, Math.Min(rMin, rMax));
        float hi = Math.Max(rMin, rMax);
        for (int i = 0; i < count; i++)
        {
            bool placed = false;
            for (int relax = 0; relax < 2 && !placed; relax++)
            {
                float gap = relax == 0 ? minGap : minGap * 0.5f;
                for (int attempt = 0; attempt < Tries; attempt++)
                {
                    double angle = rng.NextDouble() * Math.PI * 2.0;
                    double radius = Math.Sqrt(lo * lo + rng.NextDouble() * (hi * hi - lo * lo));
                    var candidate = new AshPoint(center.X + (float)(Math.Cos(angle) * radius), center.Z + (float)(Math.Sin(angle) * radius));
                    bool ok = true;
                    foreach (var p in points)
                        if (AshPoint.Dist(candidate, p) < gap) { ok = false; break; }
                    if (!ok) continue;
                    points.Add(candidate);
                    placed = true;
                    break;
                }
            }
            if (!placed)
            {
                double angle = 2.0 * Math.PI * i / Math.Max(1, count);
                float radius = 0.5f * (lo + hi);
                points.Add(new AshPoint(center.X + (float)(Math.Cos(angle) * radius), center.Z + (float)(Math.Sin(angle) * radius)));
            }
        }
        return points;
    }
    /// <summary>플레이어 ID 집합 CSV 직렬화·파싱.</summary>
    internal static string Serialize(IEnumerable<long> ids)
    {
        // Sorting and removing duplicates make the text the same for equal sets.
        var sorted = new SortedSet<long>();
        if (ids != null) foreach (long id in ids) sorted.Add(id);
        var parts = new List<string>(sorted.Count);
        foreach (long id in sorted) parts.Add(id.ToString(CultureInfo.InvariantCulture));
        return string.Join(",", parts);
    }
    internal static HashSet<long> Parse(string text)
    {
        var set = new HashSet<long>();
        if (string.IsNullOrEmpty(text)) return set;
        // Parts that are not numbers, including empty ones, are skipped.
        foreach (string part in text.Split(','))
            if (long.TryParse(part, NumberStyles.Integer, CultureInfo.InvariantCulture, out long id)) set.Add(id);
        return set;
    }
    internal static string Merge(string stored, long id)
    {
        var set = Parse(stored);
        set.Add(id);
        return Serialize(set);
    }
    internal static bool Contains(string stored, long id) => Parse(stored).Contains(id);
    /// <summary>좌표 직렬화. 포맷: "startMs|x:z;x:z;...".</summary>
    internal static string SerializeSprings(IList<AshPoint> points, long startMs)
    {
        var parts = new List<string>(points == null ? 0 : points.Count);
        if (points != null)
            foreach (var p in points)
                parts.Add(p.X.ToString("0.##", CultureInfo.InvariantCulture) + ":" + p.Z.ToString("0.##", CultureInfo.InvariantCulture));
        // For example startMs 1500 with point (1.234, -5) gives "1500|1.23:-5".
        return startMs.ToString(CultureInfo.InvariantCulture) + "|" + string.Join(";", parts);
    }
    /// <summary>
    /// Checks only that a numeric start time comes before the first bar, so an empty point list
    /// still counts as placed.
    /// </summary>
    internal static bool SpringsPlaced(string stored)
    {
        if (string.IsNullOrEmpty(stored)) return false;
        int bar = stored.IndexOf('|');
        return bar > 0 && long.TryParse(stored.Substring(0, bar), NumberStyles.Integer, CultureInfo.InvariantCulture, out _);
    }
}
