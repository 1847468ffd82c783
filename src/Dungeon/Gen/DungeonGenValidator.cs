using System.Collections.Generic;

namespace Rift.Dungeon.Gen
{
    /// <summary>
    /// 생성 결과와 함정 재료의 검증. Errors reject a generator attempt (DungeonGenerator) or the
    /// data load (DungeonGenData); warnings stay in GenResult.LastViolations.
    /// Codes: V1 배치 겹침, V2 생성 반경, V3 주 경로 길이(경고), V18 문 계획, V37 화살, V38 추, V39 템플릿 함정.
    /// </summary>
    internal static class DungeonGenValidator
    {
        internal static List<GenViolation> Validate(GenResult r, DungeonGenData data)
        {
            var v = new List<GenViolation>();
            // Rooms may touch edges (Overlaps is strict), never share area.
            for (int i = 0; i < r.Rooms.Count; i++)
                for (int j = i + 1; j < r.Rooms.Count; j++)
                    if (r.Rooms[i].Rect.Overlaps(r.Rooms[j].Rect, 0))
                        v.Add(new GenViolation("V1", "방이 겹침: " + r.Rooms[i].Id + " / " + r.Rooms[j].Id));
            // The layout is centred on the origin, so every corner must stay inside the generation
            // radius.
            long lim = (long)DungeonGenerator.GenRadius * DungeonGenerator.GenRadius;
            foreach (GenRoom rm in r.Rooms)
                if (FarCorner2(rm.Rect) > lim) v.Add(new GenViolation("V2", "방이 생성 반경 " + DungeonGenerator.GenRadius + " 밖: " + rm.Id));
            foreach (GenCorridor c in r.Corridors)
                if (FarCorner2(c.Rect) > lim) v.Add(new GenViolation("V2", "통로가 생성 반경 " + DungeonGenerator.GenRadius + " 밖: " + c.Id));
            int len = r.Meta.MainPathLength;
            if (len < DungeonGenerator.TargetMainPath - DungeonGenerator.TargetMargin || len > DungeonGenerator.TargetMainPath + DungeonGenerator.TargetMargin)
                v.Add(new GenViolation("V3", "주 경로 길이 " + len + " (목표 " + DungeonGenerator.TargetMainPath + "±" + DungeonGenerator.TargetMargin + ")", true));
            v.AddRange(DungeonDoorPlan.Validate(r, DungeonDoorPlan.Compute(r)));
            return v;
        }

        static long FarCorner2(IRect q)
        {
            long x = System.Math.Max(System.Math.Abs((long)q.X0), System.Math.Abs((long)q.X1));
            long z = System.Math.Max(System.Math.Abs((long)q.Z0), System.Math.Abs((long)q.Z1));
            return x * x + z * z;
        }

        /// <summary>화살 튜닝 값의 범위.</summary>
        internal static List<GenViolation> CheckArrowTuning(TrapTuning t)
        {
            var v = new List<GenViolation>();
            if (t.ArrowSpeedCmps <= 0) v.Add(new GenViolation("V37", "arrowSpeedCmps는 양수여야 함"));
            if (t.ArrowCueMs < 0 || t.ArrowReloadMs < 0 || t.ArrowRehitMs < 0) v.Add(new GenViolation("V37", "화살 시간 값은 음수일 수 없음"));
            if (t.ArrowDamagePct < 0 || t.ArrowDamagePct > 100 * Traps.DungeonTrapRules.MaxDamageFraction)
                v.Add(new GenViolation("V37", "arrowDamagePct는 0~30이어야 함"));
            if (t.ArrowRandomMain < 0 || t.ArrowRandomBranch < 0) v.Add(new GenViolation("V37", "무작위 화살 수는 음수일 수 없음"));
            if (t.ArrowNearMinM > t.ArrowNearMaxM) v.Add(new GenViolation("V37", "arrowNearMinM이 arrowNearMaxM보다 큼"));
            if (t.ArrowPickGapM < 0) v.Add(new GenViolation("V37", "arrowPickGapM은 음수일 수 없음"));
            return v;
        }

        /// <summary>추 주기: 각 주기는 2ms 이상, 전체 주기의 최소공배수는 사슬 계산 상한 이하.</summary>
        internal static List<GenViolation> CheckPendulumTuning(TrapTuning t, List<int> periodsMs)
        {
            var v = new List<GenViolation>();
            foreach (int p in periodsMs)
                if (p < 2) v.Add(new GenViolation("V38", "추 주기 " + p + "ms는 2ms 이상이어야 함"));
            if (v.Count == 0 && PendulumMath.ChainLcm(periodsMs.ToArray()) > PendulumMath.ChainLcmMaxMs)
                v.Add(new GenViolation("V38", "추 주기들의 최소공배수가 " + PendulumMath.ChainLcmMaxMs + "ms를 넘음"));
            if (t.PendArmM >= t.PendPivotM) v.Add(new GenViolation("V38", "pendArmM은 pendPivotM보다 짧아야 함"));
            return v;
        }

        /// <summary>템플릿 하나의 함정 구조: 자르기·발판·추가 템플릿 안에 있고, 발판이 있는 자르기를 가리키는지.</summary>
        internal static List<GenViolation> CheckTemplateTraps(RoomTemplate tpl, TrapTuning t)
        {
            var v = new List<GenViolation>();
            var cuts = new HashSet<string>();
            foreach (FloorCutDef c in tpl.Cuts)
            {
                cuts.Add(c.Id);
                if (c.X0 < 0 || c.Z0 < 0 || c.X1 > tpl.W || c.Z1 > tpl.D || c.X1 <= c.X0 || c.Z1 <= c.Z0)
                    v.Add(new GenViolation("V39", "자르기 " + c.Id + "가 템플릿 밖이거나 비어 있음"));
            }
            foreach (PlatformDef p in tpl.Platforms)
            {
                if (p.Cut.Length > 0 && !cuts.Contains(p.Cut))
                    v.Add(new GenViolation("V39", "발판 " + p.Id + "의 자르기 " + p.Cut + "가 없음"));
                if (p.X0 < 0 || p.Z0 < 0 || p.X1 > tpl.W || p.Z1 > tpl.D)
                    v.Add(new GenViolation("V39", "발판 " + p.Id + "가 템플릿 밖"));
            }
            foreach (PendulumDef p in tpl.Pendulums)
                if (p.XDm < 0 || p.ZDm < 0 || p.XDm > tpl.W * 10 || p.ZDm > tpl.D * 10)
                    v.Add(new GenViolation("V39", "추 " + p.Id + "가 템플릿 밖"));
            return v;
        }

        /// <summary>
        /// 화살 후보 하나의 오류, 통과하면 null: 이미터가 1~MaxEmitters개이고 모두 방 안이며, 트리거 블록도
        /// 방 안에 있어야 한다.
        /// </summary>
        internal static string ArrowSpotError(GenResult r, GenGraph g, int room, ArrowTrapDef d, string ownAnchor)
        {
            if (d.Emitters.Count == 0) return "이미터 없음";
            if (d.Emitters.Count > ArrowMath.MaxEmitters) return "이미터 " + d.Emitters.Count + "개 > " + ArrowMath.MaxEmitters;
            IRect q = g.NRect[room];
            int x0 = q.X0 * 10, z0 = q.Z0 * 10, x1 = q.X1 * 10, z1 = q.Z1 * 10;
            foreach (ArrowEmitterDef e in d.Emitters)
                if (e.XDm < x0 || e.XDm > x1 || e.ZDm < z0 || e.ZDm > z1)
                    return "이미터가 방 밖" + (ownAnchor != null ? " (앵커 " + ownAnchor + ")" : "");
            foreach (int[] tb in d.Triggers)
                if (tb == null || tb.Length < 4 || tb[0] < x0 || tb[2] > x1 || tb[1] < z0 || tb[3] > z1)
                    return "트리거가 방 밖";
            return null;
        }
    }
}
