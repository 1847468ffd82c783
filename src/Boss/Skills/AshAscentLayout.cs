/*
 * Computes the layout of circular platforms for the ascent as pure logic, with no scene access: a
 * central boss island, a ledge ring around it, one or more spiral stairs of step discs on a circle
 * just outside the ring, and bridges across the gap between island and ring. Generate draws a
 * random stair plan, then places the steps and the bridges. It adds the rule breaks found by the
 * stair, tile and bridge checks into one violations count for the caller. All randomness comes
 * from UnityEngine.Random, so repeated calls give different layouts.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Rift.Boss.Skills
{
    /// <summary>v0.3.44: 격자 폐기 — 원형 발판 배치 계산(순수 로직). §10.11/§10.13.</summary>
    internal static class AshAscentLayout
    {
        private const float TwoPi = (float)(Math.PI * 2.0);
        /// <summary>
        /// Minimum clearance a step disc must keep from a neighbouring disc or a circle edge;
        /// anything closer counts as a violation.
        /// </summary>
        private const float OverlapMargin = 0.5f;
        /// <summary>
        /// Used in two ways: how far each bridge reaches past its span into island and ledge, and
        /// the minimum clearance a step must keep from a bridge.
        /// </summary>
        private const float BridgeOverlap = 0.5f;

        /// <summary>
        /// The returned list holds the stairs first, then the boss island, the ledge ring and the
        /// bridges. violations is zeroed before Stairs because Stairs adds to it by reference; the
        /// tile and bridge checks then add on top.
        /// </summary>
        internal static List<AscentPiece> Generate(AscentCfg c, Vector3 center, float floorR, int playerCount,
            IList<Vector3> playerPositions, long nowMs, out int violations)
        {
            var pieces = new List<AscentPiece>();
            float ledgeOuter = c.LedgeOuter(floorR);
            // Step centres sit one step diameter beyond the ledge edge, so each step's inner edge
            // lies exactly StepRadius outside the ring; for StepRadius 0.5 the radial gap is 0.5.
            float band = ledgeOuter + c.StepRadius * 2f;      // 계단 경로 중심 반경
            DrawStairPlan(c, out var thetas, out var dirs);

            var ring = new AscentPiece { Kind = 4, X = center.x, Z = center.z, Radius = ledgeOuter, Top = c.LedgeTop, Yaw = 0f, SpawnMs = nowMs };
            var boss = new AscentPiece { Kind = 3, X = center.x, Z = center.z, Radius = c.BossR, Top = c.BossTop, SpawnMs = nowMs };
            violations = 0;
            var stair = Stairs(c, center, band, thetas, dirs, nowMs, ring, ref violations);
            violations += TileOverlaps(stair, center, ledgeOuter, boss.Radius, floorR);

            var bridges = Bridges(c, center, nowMs);
            violations += BridgeOverlaps(c, bridges, stair);

            pieces.AddRange(stair); pieces.Add(boss); pieces.Add(ring); pieces.AddRange(bridges);
            return pieces;
        }

        /// <summary>계단 개수, 시작 각, 회전 방향을 무작위로 정한다. 계단이 셋 이상이면 모두 같은 방향으로 돈다.</summary>
        private static void DrawStairPlan(AscentCfg c, out float[] thetas, out float[] dirs)
        {
            int countMax = c.StairACountMax;
            // The int overload of Random.Range excludes its upper bound, hence countMax + 1; the
            // clamp keeps n within 1..countMax even when StairAMin lies outside that range.
            int n = Mathf.Clamp(UnityEngine.Random.Range(c.StairAMin, countMax + 1), 1, countMax);
            float theta0 = UnityEngine.Random.value * TwoPi;
            float dir = UnityEngine.Random.value < 0.5f ? -1f : 1f;
            thetas = new float[n]; dirs = new float[n];
            for (int i = 0; i < n; i++)
            {
                // Stairs start evenly spaced around the circle: for n = 3 they begin at theta0,
                // theta0 + 120° and theta0 + 240°.
                thetas[i] = theta0 + i * TwoPi / n;
                // A direction of 0 tells Stairs to flip its own coin for that stair, so with one
                // or two stairs each one may turn either way.
                dirs[i] = n > 2 ? dir : 0f;
            }
        }

        private static List<AscentPiece> Stairs(AscentCfg c, Vector3 center, float band,
            float[] thetas, float[] dirs, long nowMs, AscentPiece ring, ref int violations)
        {
            // One step fewer than the rises needed to reach LedgeTop, so the ring itself is the
            // last rise: LedgeTop 6 and StepRise 1 give 5 steps with tops 1..5, then the ring at
            // 6.
            int count = Mathf.Max(1, Mathf.RoundToInt(c.LedgeTop / c.StepRise) - 1);   // 계단 개수 = 계단높이/단계높이
            // Angle whose chord on the band circle equals StepPitch: StepPitch 2 on band 10 gives
            // 2·asin(0.1) ≈ 0.2003 rad. The Min keeps the Asin argument at or below 1 when the
            // band is small.
            float pitch = 2f * Mathf.Asin(Mathf.Min(1f, c.StepPitch / (2f * band)));   // v0.3.35: 적용 간격 보장값.
            var output = new List<AscentPiece>();
            for (int stair = 0; stair < thetas.Length; stair++)
            {
                float theta0 = thetas[stair];
                float direction = dirs[stair] != 0f ? dirs[stair] : (UnityEngine.Random.value < 0.5f ? -1f : 1f);
                var local = new List<AscentPiece>();
                for (int i = 1; i <= count; i++)           // 계단 인덱스 1..count
                {
                    // Step i sits i−1 pitches from the stair's start angle along the chosen
                    // direction, climbing one StepRise per step.
                    float theta = theta0 + direction * pitch * (i - 1);
                    // 발판 i는 Top = 계단 인덱스 i × RiseHeight(§10.9, 계단 그리기 공식).
                    var p = new AscentPiece
                    {
                        Kind = 0,
                        X = center.x + band * Mathf.Cos(theta),
                        Z = center.z + band * Mathf.Sin(theta),
                        Radius = c.StepRadius, Top = i * c.StepRise, SpawnMs = nowMs,
                        Yaw = UnityEngine.Random.value * 360f,
                        Variant = Variant(center.x + band * Mathf.Cos(theta), center.z + band * Mathf.Sin(theta)),
                    };
                    local.Add(p);
                }
                // Checks run on each stair before it is merged, so the step-to-step rule only
                // compares consecutive steps of the same stair.
                violations += CountStairViolations(local, ring, c);
                output.AddRange(local);
            }
            return output;
        }

        /// <summary>발판 위반 계산(§10.11).</summary>
        /// <param name="tiles">계단 발판.</param>
        /// <param name="center">중앙.</param>
        private static int TileOverlaps(List<AscentPiece> tiles, Vector3 center, float ringOuter,
            float islandRadius, float floorR)
        {
            int n = 0;
            // v0.3.42: 설계대로라면 M=0.5 여유가 생겨야 하지만, 실제 거리가 M의 경계선(=0.5)과
            //   수학적으로 딱 같아져 float 연산 오차(약 5e-7)에 밀려 `< 0.5`가 안 잡히던 경계 겹침이
            //   boards에 누적됐다. 표현 오차만큼만 여유를 더한 0.001f로 보정해 잡아낸다(간격 M 자체는 불변).
            const float boundaryEps = 0.001f;
            // Each tile can add up to three counts on its own (too near the ring, too near the
            // boss island, reaching past floorR), plus one for each later tile it overlaps; j > i
            // visits each pair once. For tiles on the band the inner edge is ringOuter +
            // StepRadius, so StepRadius 0.5 lands exactly on the margin and is not counted.
            for (int i = 0; i < tiles.Count; i++)
            {
                var t = tiles[i];
                float dist = new Vector2(t.X - center.x, t.Z - center.z).magnitude;
                if (dist - t.Radius < ringOuter + OverlapMargin - boundaryEps) n++;       // ringOuter = LedgeOuter.
                if (dist - t.Radius < islandRadius + OverlapMargin) n++;
                if (dist + t.Radius > floorR) n++;                                        // v0.3.5: 바닥 판 안
                for (int j = i + 1; j < tiles.Count; j++)                                   // 발판 겹침
                    if (new Vector2(t.X - tiles[j].X, t.Z - tiles[j].Z).magnitude < t.Radius + tiles[j].Radius + OverlapMargin) n++;
            }
            return n;
        }

        /// <summary>
        /// Bridges are spaced evenly from a random whole-degree start: BridgeCount 3 and start 90
        /// give yaws 90, 210 and 330. Each sits halfway between the boss edge and the ledge's inner
        /// edge; with BossR 6 and LedgeInner 14 that is polar 10 and half-length 4.5, reaching 0.5
        /// into both.
        /// </summary>
        private static List<AscentPiece> Bridges(AscentCfg c, Vector3 center, long nowMs)
        {
            var list = new List<AscentPiece>();
            if (c.BridgeCount <= 0) return list;
            float start = Mathf.RoundToInt(UnityEngine.Random.value * 360f) % 360;  // v0.3.41: 분리 전 RiftAshAscent.RollBridgeCenters의 시작 각 랜덤화 복원.
            float polar = (c.BossR + c.LedgeInner) * 0.5f;                          // v0.3.41: 분리 전 RiftAshAscent.BridgePolarRadius(r1=BossR, r2=IslandRadius).
            float radius = (c.LedgeInner - c.BossR) * 0.5f + BridgeOverlap;         // v0.3.41: 분리 전 RiftAshAscent.BridgeHalfLength(r1=BossR, r2=IslandRadius, overlap=0.5).
            for (int i = 0; i < c.BridgeCount; i++)
            {
                float deg = (start + Mathf.RoundToInt(i * 360f / c.BridgeCount)) % 360f;
                float rad = deg * Mathf.Deg2Rad;
                list.Add(new AscentPiece
                {
                    Kind = 6,
                    X = center.x + polar * Mathf.Cos(rad), Z = center.z + polar * Mathf.Sin(rad),
                    Radius = radius, Top = c.BossTop, Yaw = deg, SpawnMs = nowMs,
                });
            }
            return list;
        }

        /// <summary>
        /// Counts every tile–bridge pair whose clearance, as measured by AscentBridge.GapToCircle
        /// with the configured bridge width, is under BridgeOverlap.
        /// </summary>
        private static int BridgeOverlaps(AscentCfg c, List<AscentPiece> bridges, List<AscentPiece> tiles)
        {
            int n = 0;
            foreach (var tile in tiles) foreach (var bridge in bridges)
                    if (AscentBridge.GapToCircle(bridge, c.BridgeWidth, tile.X, tile.Z, tile.Radius) < BridgeOverlap) n++;
            return n;
        }

        /// <summary>계단 발판 간 간격·단 높이 위반(§10.11 + 바깥쪽에서 안쪽으로).</summary>
        private static int CountStairViolations(List<AscentPiece> stair, AscentPiece ring, AscentCfg c)
        {
            // A consecutive pair fails when its edge-to-edge gap falls outside
            // StepGapMin..StepGapMax widened by 0.05, or when its tops differ by more than
            // MaxRise; each failing pair adds one.
            int v = 0;
            for (int i = 1; i < stair.Count; i++)                       // 계단 → 계단
            {
                var outer = stair[i - 1]; var inner = stair[i];
                float gap = new Vector2(outer.X - inner.X, outer.Z - inner.Z).magnitude - outer.Radius - inner.Radius;
                if (gap < c.StepGapMin - 0.05f || gap > c.StepGapMax + 0.05f || Mathf.Abs(inner.Top - outer.Top) > c.MaxRise + 0.001f) v++;
            }
            // stair is never empty here because Stairs makes at least one step. For steps on the
            // band, ringGap equals StepRadius, and the rise to the ring is LedgeTop minus the last
            // step's top.
            var last = stair[stair.Count - 1];      // 안쪽 끝 → 고정 링
            float ringGap = new Vector2(last.X - ring.X, last.Z - ring.Z).magnitude - ring.Radius - last.Radius;
            if (ringGap < c.StepGapMin - 0.05f || ringGap > c.StepGapMax + 0.05f || Mathf.Abs(ring.Top - last.Top) > c.MaxRise + 0.001f) v++;
            return v;
        }

        /// <summary>
        /// Position hash picking one of three variant values: x 1.23 and z −0.5 give 12·31 + 5·17 =
        /// 457, and 457 % 3 = 1.
        /// </summary>
        private static int Variant(float x, float z) =>
            (Mathf.Abs(Mathf.RoundToInt(x * 10f)) * 31 + Mathf.Abs(Mathf.RoundToInt(z * 10f)) * 17) % 3;
    }
}
