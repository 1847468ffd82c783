/*
 * Chooses spawn points inside an arena shape so that points in the same group keep apart. Pick
 * draws a candidate and, while it is closer than the wanted spacing to earlier points of that
 * group, draws up to 24 more and keeps the one farthest from its nearest neighbour. Every result
 * is recorded for later calls.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Rift.Wave;

// 스폰 지점 산개 - 한 웨이브의 마리를 한 점에 몰아 뿌리지 않고 최소 거리 이상 띄운다.
// 최소 거리를 채우지 못하면 후보 중 가장 멀리 떨어진 점을 쓴다.
internal sealed class WaveScatter
{
    private const float AreaFraction = 0.8f;
    private const int MaxTries = 24;           // 후보 추첨 고정 상한
    private const float GroundLift = 0.5f;

    /// <summary>
    /// Points already handed out, grouped by the exact at value; Clear drops every group.
    /// </summary>
    private readonly Dictionary<float, List<Vector3>> _placed = new();

    internal void Clear() => _placed.Clear();

    internal Vector3 Pick(Vector3 arenaCenter, Rift.Arena.ArenaShape arenaShape, float at,
        float minSpacing, double heightMin, double heightMax)
    {
        if (!_placed.TryGetValue(at, out List<Vector3>? placed))
        {
            placed = new List<Vector3>();
            _placed[at] = placed;
        }

        float want = Mathf.Max(0f, minSpacing);
        Vector3 best = Candidate(arenaCenter, arenaShape, heightMin, heightMax);
        // With nothing placed yet the gap is float.MaxValue, so the first candidate is kept
        // without retries; a spacing of 0 or less also skips them.
        float bestGap = NearestGap(best, placed);
        for (int i = 0; i < MaxTries && bestGap < want; i++)
        {
            Vector3 p = Candidate(arenaCenter, arenaShape, heightMin, heightMax);
            float gap = NearestGap(p, placed);
            if (gap > bestGap)
            {
                bestGap = gap;
                best = p;
            }
        }
        placed.Add(best);
        return best;
    }

    private static Vector3 Candidate(Vector3 center, Rift.Arena.ArenaShape shape, double heightMin, double heightMax)
    {
        Vector2 plane = shape.RandomPoint(AreaFraction);
        // Height is drawn uniformly between the bounds, or set to heightMin when the range is
        // empty.
        float lift = heightMax > heightMin ? UnityEngine.Random.Range((float)heightMin, (float)heightMax) : (float)heightMin;
        return center + new Vector3(plane.x, GroundLift + lift, plane.y);
    }

    private static float NearestGap(Vector3 p, List<Vector3> placed)
    {
        float best = float.MaxValue;
        for (int i = 0; i < placed.Count; i++)
        {
            float d = Vector3.Distance(p, placed[i]);
            if (d < best) best = d;
        }
        return best;
    }
}
