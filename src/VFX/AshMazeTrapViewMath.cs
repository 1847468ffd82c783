using System;
using System.Collections.Generic;
using Rift.Boss;
using Rift.Boss.Skills;
using static Rift.Boss.Skills.AshMazeTraps;
using UnityEngine;

namespace Rift.VFX
{
    /// <summary>
    /// 함정 뷰의 순수 계산 — 표시 로직에서 값으로 쓰는 것만 모았다.
    /// </summary>
    internal static class AshMazeTrapViewMath
    {
        internal const float SpikeHidden = -0.95f;
        /// <summary>
        /// Spikes rise in 0.08 s and lower over the last 0.20 s of the on time.
        /// </summary>
        internal const float SpikeRiseSeconds = 0.08f, SpikeLowerSeconds = 0.20f;
        internal const float DoorRotorDegPerSec = 300f, PillarRotorDegPerSec = 360f;
        internal const float StopFadeSeconds = 1f;
        internal const int CircleSegments = 28;

        internal static string PrefabName(char kind)
        {
            switch (kind)
            {
                case 'S': return "Rift_TrapGroundSpikes";
                case 'F': return "Rift_TrapFlameJet";
                case 'D': return "Rift_TrapSpinDoor";
                case 'L': return "Rift_TrapLightning";
                case 'P': return "Rift_TrapSpinPillar";
                default: return null;
            }
        }

        /// <summary>상시 루프 파티클 개수(예산 계산용).</summary>
        internal static int LoopParticles(char kind)
        {
            switch (kind)
            {
                case 'F': return 40;
                case 'D': return 24;
                case 'L': return 21;
                case 'P': return 32;
                default: return 0; // 일회분만 있는 함정은 루프 예산을 쓰지 않는다
            }
        }

        /// <summary>배치 위치(방 중심 기준 오프셋)와 yaw(도).</summary>
        internal static void WorldPose(AshFanMaze.Layout l, AshMazeTraps.Cfg cfg, Trap t, out float ox, out float oz, out float yawDeg)
        {
            AshFanTraps.Pose(l, cfg, t, out ox, out oz, out float dx, out float dz);
            // Yaw is measured from +Z toward +X. A direction of (1, 0) gives 90°.
            yawDeg = Mathf.Atan2(dx, dz) * Mathf.Rad2Deg;
        }

        /// <summary>로컬 좌표를 yaw만큼 돌려 오프셋에 더한다.</summary>
        internal static void LocalToWorld(float ox, float oz, float yawDeg, float lx, float lz, out float wx, out float wz)
        {
            float sin = Mathf.Sin(yawDeg * Mathf.Deg2Rad);
            float cos = Mathf.Cos(yawDeg * Mathf.Deg2Rad);
            wx = ox + lx * cos + lz * sin;
            wz = oz - lx * sin + lz * cos;
        }

        /// <summary>예고 채움(0~1): 경고 중에는 진행률, 발화 중에는 1, 그 밖에는 0.</summary>
        internal static float WarnFill(OpState s, float progress)
        {
            return s == OpState.On ? 1f : s == OpState.Warn ? Mathf.Clamp01(progress) : 0f;
        }

        /// <summary>거리순으로 루프 FX 예산을 나눈다. 예산을 넘는 첫 루프부터 그 뒤는 모두 빠지고,
        /// 일회분은 반경 안이면 허용한다.</summary>
        internal static void SelectFx(IList<float> dist, IList<int> loop, float radius, int budget, bool[] loopOk, bool[] oneShotOk)
        {
            int n = dist.Count;
            var order = new int[n];
            var keys = new float[n];
            // Both masks must be at least n long. Entries outside the radius stay false.
            for (int i = 0; i < n; i++) { order[i] = i; keys[i] = dist[i]; loopOk[i] = false; oneShotOk[i] = dist[i] <= radius; }
            Array.Sort(keys, order);
            int used = 0; bool exhausted = false;
            foreach (int i in order)
            {
                if (dist[i] > radius) continue;
                // Traps with no loop cost inside the radius are allowed even after the budget is
                // exhausted.
                if (loop[i] <= 0) { loopOk[i] = true; continue; } // 루프가 없는 함정은 예산 밖
                if (exhausted || used + loop[i] > budget) { exhausted = true; continue; }
                used += loop[i]; loopOk[i] = true;
            }
        }

        internal static bool IsCircle(char kind) { return kind == 'L' || kind == 'P'; }

        /// <summary>윤곽 점열: 로컬 좌표의 다각형.</summary>
        internal static void Outline(char kind, List<float> lx, List<float> lz)
        {
            lx.Clear(); lz.Clear();
            float x, z, zEnd;
            if (IsCircle(kind))
            {
                float r = kind == 'L' ? 1.35f : 1.30f; float step = Mathf.PI * 2f / CircleSegments;
                for (int i = 0; i < CircleSegments; i++)
                {
                    float a = i * step;
                    lx.Add(r * Mathf.Cos(a)); lz.Add(r * Mathf.Sin(a));
                }
                return;
            }
            // Rectangles span -x..x across and z..zEnd forward. The flame jet runs 0.3 to 6.3 in
            // front.
            x = 1.18f; z = -1.18f; zEnd = 1.18f;
            if (kind == 'F') { x = 1.20f; z = 0.30f; zEnd = 6.30f; }
            else if (kind == 'D') { x = 1.25f; z = -1.60f; zEnd = 1.60f; }
            lx.Add(-x); lz.Add(z); lx.Add(x); lz.Add(z); lx.Add(x); lz.Add(zEnd); lx.Add(-x); lz.Add(zEnd);
        }

        /// <summary>가시 로컬 Y: 발화 중에만 올라왔다가 끝날 무렵 다시 내려간다.</summary>
        internal static float SpikeY(OpState s, float progress, float onSeconds)
        {
            if (s != OpState.On || onSeconds <= 0f) return SpikeHidden;
            float e = Mathf.Clamp01(progress) * onSeconds;
            // For 1.5 s on, spikes rise over 0 to 0.08, hold until 1.3, then lower until 1.5. With
            // less than 0.28 s on, the rise branch is checked first.
            if (e < SpikeRiseSeconds) return Mathf.Lerp(SpikeHidden, 0f, e / SpikeRiseSeconds);
            float fallStart = onSeconds - SpikeLowerSeconds;
            if (e > fallStart) return Mathf.Lerp(0f, SpikeHidden, (e - fallStart) / SpikeLowerSeconds);
            return 0f;
        }

        /// <summary>
        /// Fades linearly from 1 to 0 over StopFadeSeconds; 0.25 s after the stop gives 0.75.
        /// </summary>
        internal static float StopFade(bool immediate, float secondsSinceStop) { return immediate ? 0f : 1f - Mathf.Clamp01(secondsSinceStop / StopFadeSeconds); }
    }
}
