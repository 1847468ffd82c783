using System;
using System.Collections.Generic;

namespace Rift.Boss.Skills {
    /// <summary>아슈를로 2페이즈 순수 규칙. Unity 컴포넌트 없이 동작한다.</summary>
    internal static class AshP2Math {
        private const float TwoPi = (float)(Math.PI * 2);
        private const float Eps = 0.0001f;

        /// <summary>각도 차이를 -π..π 로 정규화(양수=b 에서 a 로 반시계).</summary>
        internal static float AngleDiff(float a, float b) {
            // C# % keeps the dividend's sign, so d lies in (-2π, 2π) and one correction lands it
            // in -π..π. For example, a=3 and b=-3 give d=6, and 6-2π ≈ -0.283.
            float d = (a - b) % TwoPi;
            if (d > (float)Math.PI) d -= TwoPi; else if (d < -(float)Math.PI) d += TwoPi;
            return d;
        }

        /// <summary>(px,pz) 가 (ox,oz) 〔원점+angle 방향〕 부채꼴(반각 halfAngleDeg, 길이 length) 안인가.
        /// 원점 자체(|d| < ε)는 안으로 친다. 방향각은 atan2(dz,dx) 기준.</summary>
        internal static bool InFan(float ox, float oz, float angle, float px, float pz,
            float halfAngleDeg, float length) {
            float dx = px - ox, dz = pz - oz;
            float dist = (float)Math.Sqrt(dx * dx + dz * dz);
            if (dist > length + Eps) return false;
            // A point at the origin has no usable atan2 direction, so it counts as inside.
            if (dist < Eps) return true;
            float a = (float)Math.Atan2(dz, dx);
            float diff = Math.Abs(AngleDiff(a, angle));
            return diff <= halfAngleDeg * ((float)Math.PI / 180f) + Eps;
        }

        /// <summary>선분 A(ax,az)→B(bx,bz) 가 원 (cx,cz,r) 을 지나는가(최근접 거리 ≤ r).</summary>
        internal static bool SegmentBlocked(float ax, float az, float bx, float bz,
            float cx, float cz, float r) {
            // 점 C 를 선분 A→B(t∈[0,1])에 사영한다.
            float abx = bx - ax, abz = bz - az;
            float ab2 = abx * abx + abz * abz;
            // When A and B coincide, t=0 measures the distance to A and avoids dividing by zero.
            float t = ab2 < 1e-8f ? 0f :
                ((cx - ax) * abx + (cz - az) * abz) / ab2;
            // Clamping keeps the nearest point on the segment, not the infinite line. A circle
            // behind the boss or beyond the player does not block.
            if (t < 0) t = 0; else if (t > 1) t = 1;
            float qx = ax + abx * t, qz = az + abz * t;
            float hx = qx - cx, hz = qz - cz;
            return Math.Sqrt(hx * hx + hz * hz) <= r + Eps;
        }

        /// <summary>보스→플레이어 선분을 막는 첫 번째 살아 있는 기둥 인덱스(목록 순) 또는 -1.</summary>
        internal static int PillarCovering(float bx, float bz, float px, float pz,
            IList<AshPoint> pillars, IList<bool> alive, float radius) {
            for (int i = 0; i < pillars.Count; i++) {
                // A null alive list treats every pillar as standing.
                if (alive != null && !alive[i]) continue;
                if (SegmentBlocked(bx, bz, px, pz, pillars[i].X, pillars[i].Z, radius)) return i;
            }
            return -1;
        }

        /// <summary>기둥 원(중심 P, 반지름 r)이 부채꼴(원점+angle, 반각 halfAngleDeg, 길이 length)에 일부라도 걸리는가.
        /// |P-원점| > length+r 이면 아니고, |P-원점| ≤ r(원점이 원 안)이면 걸리며,
        /// 그 밖에는 방향각 차이 ≤ 반각 + asin(min(1, r/|P-원점|)) 로 본다.</summary>
        internal static bool PillarInFan(float ox, float oz, float angle, AshPoint pillar,
            float radius, float halfAngleDeg, float length) {
            float dx = pillar.X - ox, dz = pillar.Z - oz;
            float dist = (float)Math.Sqrt(dx * dx + dz * dz);
            if (dist > length + radius + Eps) return false;
            // If the origin is inside the pillar circle it always overlaps, and asin is never
            // reached with a ratio above 1.
            if (dist <= radius) return true;
            // dist > radius here, so the ratio is below 1; Min only guards rounding. For example,
            // r=2 and dist=4 widen the cone by asin(0.5) = 30°.
            float angular = (float)Math.Asin(Math.Min(1f, radius / dist));
            float diff = Math.Abs(AngleDiff((float)Math.Atan2(dz, dx), angle));
            return diff <= halfAngleDeg * ((float)Math.PI / 180f) + angular + Eps;
        }

        /// <summary>숨 계수: 최근 기둥에 막혔고 보스를 보고 있으면 1 - reduction(0~1 클램프), 아니면 1.</summary>
        internal static float BreathMult(bool blockedRecently, bool facingBoss, double reduction) =>
            (blockedRecently && facingBoss) ? 1f - (float)Math.Max(0.0, Math.Min(1.0, reduction)) : 1f;

        /// <summary>기둥 슬롯 — 중심(cx,cz) 에서 반경 radius 원 위, j·(2π/count)+startAngle 방향에
        /// ±offsetFrac/2 칸의 흔들림(offsetFrac 0~1 클램프)을 주어 배치하고, avoid 의 점과
        /// clearance 보다 가까우면 다시 뽑는다(최대 12회). rng 는 호출부가 준다.</summary>
        internal static List<AshPoint> PillarSlots(System.Random rng, float cx, float cz,
            float radius, int count, float offsetFrac, float startAngle,
            IList<AshPoint> avoid, float clearance) {
            var slots = new List<AshPoint>(Math.Max(0, count));
            // The Max above avoids a negative capacity, and count ≤ 0 yields an empty list.
            if (count <= 0) return slots;
            float step = TwoPi / count;
            offsetFrac = Math.Max(0f, Math.Min(1f, offsetFrac));
            for (int j = 0; j < count; j++) {
                AshPoint p = default;
                for (int tries = 0; tries < 12; tries++) {
                    // Jitter stays within ±half a slot step, so slot j stays in (j-0.5,
                    // j+0.5)·step and slots never swap order.
                    float jitter = ((float)rng.NextDouble() * 2f - 1f) * offsetFrac * 0.5f; // ±offsetFrac/2
                    float a = startAngle + (j + jitter) * step;
                    p = new AshPoint(cx + (float)Math.Cos(a) * radius, cz + (float)Math.Sin(a) * radius);
                    // After 12 failed tries the last candidate is kept anyway, so the list always
                    // has count points.
                    if (avoid == null || !TooClose(p, avoid, clearance)) break;
                }
                slots.Add(p);
            }
            return slots;
        }
        private static bool TooClose(AshPoint p, IList<AshPoint> others, float dist) {
            // Strict < means a point exactly at clearance distance is accepted.
            for (int i = 0; i < others.Count; i++) if (AshPoint.Dist(p, others[i]) < dist) return true;
            return false;
        }

        // ---- 다리 판정 ----

        internal static bool OnBridge(AshBridgeRect b, float px, float pz, float margin) {
            LocalXZ(b, px, pz, out float along, out float across);
            return Math.Abs(along) <= b.HalfLength + margin &&
                   Math.Abs(across) <= b.Width * 0.5f + margin;
        }

        private static void LocalXZ(AshBridgeRect b, float px, float pz,
                                    out float along, out float across) {
            // Rotates into the bridge frame, with along on the yaw axis and across perpendicular.
            // At yaw 90°, an offset of (0,5) gives along 5 and across 0.
            float yaw = b.YawDeg * (float)Math.PI / 180f;
            float cos = (float)Math.Cos(yaw), sin = (float)Math.Sin(yaw);
            float dx = px - b.X, dz = pz - b.Z;
            along = dx * cos + dz * sin;
            across = -dx * sin + dz * cos;
        }

        /// <summary>다리별 위에 선 플레이어 수 — 파괴된 다리엔 -1.</summary>
        internal static int[] CountOnBridges(IList<AshBridgeRect> bridges, IList<bool> intact, IList<AshPlayerPos> players, float margin) {
            // -1 = 파괴된 다리(배제), 0.. = 남은 다리 위 플레이어 수.
            int[] counts = new int[bridges.Count];
            // intact must have at least as many entries as bridges.
            for (int b = 0; b < counts.Length; b++) counts[b] = intact[b] ? 0 : -1;
            // 플레이어마다 첫 적중 다리만 센다.
            foreach (var p in players) {
                for (int b = 0; b < bridges.Count; b++) {
                    if (!intact[b]) continue;
                    // The break counts a player on overlapping bridges only once, on the lowest
                    // index.
                    if (OnBridge(bridges[b], p.X, p.Z, margin)) { counts[b]++; break; }
                }
            }
            return counts;
        }

        /// <summary>소각 다리 개수 — 플레이어가 twoFrom 이상이면 maxBridges(최소 1), 아니면 1.</summary>
        internal static int BridgeBurnCount(int players, int maxBridges, int twoFrom) =>
            players >= twoFrom ? Math.Max(1, maxBridges) : 1;

        /// <summary>소각할 다리 want개 — 플레이어가 가장 많이 선 다리부터, 동률은 주입 난수로 결정.</summary>
        internal static List<int> PickBridges(IList<int> counts, int want, System.Random rng) {
            // 파괴된 다리(-1) 배제, 인원 내림차순 + 동률 난수 타이브레이크.
            var cand = new List<KeyValuePair<int, double>>();
            for (int b = 0; b < counts.Count; b++) {
                if (counts[b] < 0) continue;
                // The random tie key is drawn once per candidate before sorting, so the comparator
                // stays consistent across calls during the sort.
                cand.Add(new KeyValuePair<int, double>(b, rng.NextDouble()));
            }
            cand.Sort((x, y) => {
                int c = counts[y.Key].CompareTo(counts[x.Key]);
                return c != 0 ? c : x.Value.CompareTo(y.Value);
            });
            var picked = new List<int>();
            // A want of 0 or less returns an empty list; fewer intact bridges than want returns
            // them all.
            for (int i = 0; i < cand.Count && picked.Count < want; i++) picked.Add(cand[i].Key);
            return picked;
        }

        /// <summary>용암 판정 — 용암이 켜져 있고 발바닥 월드고도가 레벨보다 낮으며 발판에 서 있지 않을 때.</summary>
        internal static bool InLava(bool lavaOn, float footY, float levelWorldY, bool supported) =>
            lavaOn && footY < levelWorldY && !supported;

        /// <summary>용암 판정 디바운스 누적기.
        /// id 별 연속 용암 시간이 seconds 에 닿으면 true(닿으면 누적 소거).
        /// 한 번이라도 용암 밖이면 누적을 지우고 false.</summary>
        internal sealed class StayTracker {
            private readonly Dictionary<long, float> _time = new Dictionary<long, float>();

            /// <summary>이번 프레임 단계 — 용암 밖이면 누적 지움·false.</summary>
            internal bool Step(long id, bool inLava, float dt, float seconds) {
                // Leaving lava even once wipes the running time, so short dips never add up across
                // exits.
                if (!inLava) { _time.Remove(id); return false; }
                _time.TryGetValue(id, out float t);
                // Negative dt is ignored, so the running time never decreases.
                t += Math.Max(0f, dt);
                // Eps lets summed frame times reach the threshold despite float drift. Removing
                // the entry means the next trigger needs another full `seconds` in lava.
                if (t + Eps >= seconds) { _time.Remove(id); return true; }   // 닿으면 확정 + 소거
                _time[id] = t;
                return false;
            }

            /// <summary>한 id 의 누적 소거.</summary>
            internal void Forget(long id) => _time.Remove(id);

            // 누적을 통째로 지운다.
            internal void Clear() => _time.Clear();

            /// <summary>현재 누적 초.</summary>
            internal float Held(long id) => _time.TryGetValue(id, out float t) ? t : 0f;
        }

        /// <summary>원환 섬 위 또는 남은 다리 위에서 가장 가까운 안전점.</summary>
        internal static AshPoint NearestSafePoint(float px, float pz, float cx, float cz,
            float inner, float outer, float edgeMargin,
            IList<AshBridgeRect> intactBridges) {
            // 후보1: 플레이어 방향 그대로 반경만 원환 안으로 클램프.
            float dx = px - cx, dz = pz - cz;
            float len = (float)Math.Sqrt(dx * dx + dz * dz);
            // A player exactly at the centre is pushed out along +X.
            float ux = len < Eps ? 1f : dx / len, uz = len < Eps ? 0f : dz / len;
            // The radius is clamped to [inner+margin, outer-margin]. With inner 10, outer 30,
            // margin 1 and len 40, r is 29.
            float r = Math.Max(inner + edgeMargin, Math.Min(outer - edgeMargin, len));
            AshPoint best = new AshPoint(cx + ux * r, cz + uz * r);
            float bestDist = AshPoint.Dist(best, new AshPoint(px, pz));
            // 후보2: 남은 다리마다 사각형 안으로 클램프한 가장 가까운 점.
            if (intactBridges == null) return best;
            foreach (var b in intactBridges) {
                LocalXZ(b, px, pz, out var along, out var across);
                float la = Math.Max(-(b.HalfLength - edgeMargin), Math.Min(b.HalfLength - edgeMargin, along));
                float ac = Math.Max(-(b.Width * 0.5f - edgeMargin), Math.Min(b.Width * 0.5f - edgeMargin, across));
                float yaw = b.YawDeg * (float)Math.PI / 180f;
                float cos = (float)Math.Cos(yaw), sin = (float)Math.Sin(yaw);
                // Inverse of the LocalXZ rotation, mapping the clamped local point back to world
                // XZ.
                AshPoint globalP = new AshPoint(b.X + la * cos - ac * sin, b.Z + la * sin + ac * cos);
                float d = AshPoint.Dist(globalP, new AshPoint(px, pz));
                // Strict < lets the ring point win ties against a bridge point.
                if (d < bestDist) { best = globalP; bestDist = d; }
            }
            return best;
        }

        /// <summary>핵심 수 = 플레이어 수(클램프 1..maxCores).</summary>
        internal static int CoreCount(int players, int maxCores) =>
            Math.Max(1, Math.Min(Math.Max(1, maxCores), players));

        /// <summary>도달 판정·최근접 선택 — 거리 ≤ reach 인 남은(available) 핵심 중 가장 가까운 인덱스, 없으면 -1.
        /// 동률은 낮은 인덱스.</summary>
        internal static int CoreInReach(float px, float pz, IList<AshPoint> cores,
                                        IList<bool> available, float reach) {
            int best = -1; float bestDist = float.MaxValue;
            for (int i = 0; i < cores.Count; i++) {
                if (!available[i]) continue;
                float d = AshPoint.Dist(new AshPoint(px, pz), cores[i]);
                // Strict < keeps the lowest index on equal distance.
                if (d <= reach + Eps && d < bestDist) { best = i; bestDist = d; }
            }
            return best;
        }

        /// <summary>원 판정 — 수평거리 ≤ 반경.</summary>
        internal static bool InCircle(float px, float pz, AshPoint center, float radius) =>
            AshPoint.Dist(new AshPoint(px, pz), center) <= radius + Eps;

        /// <summary>열기 적용 — 핵심을 보유 중이고 어느 샘 원 안에도 없으면 true. 보유 아니면 false.</summary>
        internal static bool HeatApplies(bool carrying, float px, float pz,
                                         IList<AshPoint> springs, float springRadius) {
            if (!carrying) return false;
            for (int i = 0; i < springs.Count; i++)
                if (InCircle(px, pz, springs[i], springRadius)) return false;
            return true;
        }

        /// <summary>석상 좌표 — 첫 다리 방향에서 다리 간격의 절반만큼 돌린 방향으로 offset 만큼 떨어진 점.</summary>
        internal static AshPoint StatuePoint(float cx, float cz, float offset,
                                             float firstBridgeYawDeg, int bridgeCount) {
            // With 4 bridges and the first at 0°, this gives 45°, midway between the first two
            // bridges. With no bridges it uses 0°.
            float pos = bridgeCount > 0 ? firstBridgeYawDeg + 360f / (2f * bridgeCount) : 0;
            float rad = pos * (float)Math.PI / 180f;
            return new AshPoint(cx + (float)Math.Cos(rad) * offset, cz + (float)Math.Sin(rad) * offset);
        }
    }
}
