/*
 * Runs a timed lava-flood boss phase. It first waits out the boss's busy window and takes the
 * "volcano_field" phase lock. It then clears ground minions, pauses other hazards, and gives each
 * arena player a summit reached by a stepping-stone path. A 0.1 s polling loop drives stone
 * crumbling and regrowth, burns players standing in the risen lava away from raised stones, and
 * ends early in success once every player holds a different summit long enough. One Flood object
 * holds the event's state, step changes are mirrored into a ZDO string, and cues go out through
 * PlainsSkillCommon.Evt.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using BepInEx.Configuration;
using UnityEngine;
using Rift.Arena;
using Rift.Config;
using Rift.Util;

namespace Rift.Boss.Skills
{
    // ------------------------------------------------------------------
    // 평원 경기장 단계 — 용암 오르기.
    //   시작 때 경기장 지상의 하수인을 제거하고, 경기장 바닥에 용암을 채운다.
    //   플레이어마다 정상 하나와 그리로 이어지는 디딤돌 경로를 세운다. 디딤돌은 밟으면
    //   crumbleSeconds 뒤 가라앉고 regrowSeconds 뒤 다시 솟는다.
    //   모든 플레이어가 서로 다른 정상 위에서 successHoldSeconds를 버티면 보스가 기절하고
    //   받는 피해가 늘며 용암이 내려간다. 발판 밖 용암 속 플레이어는 틱 피해를 받는다.
    // ------------------------------------------------------------------
    internal static class PlainsLavaFloodSkill
    {
        const float SummitMargin = 0.3f;   // 정상 판정 수평 여유
        const float SummitHeightRange = 1.0f; // 정상 윗면 기준 높이 허용 범위
        const float StandTopTolerance = 0.5f; // 발판 윗면 위로 이 높이까지는 발판에 선 것으로 본다
        const float PathAngleMax = 70f;   // 경로 방향의 최대 회전각(±)
        const float PathZigzagChance = 0.25f; // 직전 회전과 반대로 꺾을 확률
        const float PathMargin = 0.5f;    // 경로 간 여유
        const float PathSepExtra = 0.6f;  // 인접 발판의 최소 수평 간격 여유
        const float PathLastGapMin = 2f;  // 마지막 발판 -> 정상 최소 간격 여유
        const float PathLastGapMax = 2.9f;    // 마지막 발판 -> 정상 최대 간격 여유
        const int PathTries = 40;         // 발판 위치 뽑기 최대 시도

        /// <summary>
        /// Keys written in Event: ZdoKey holds the NowMs time the lava starts receding, ZdoFullKey
        /// the time it reaches full height, and ZdoStepsKey the Serialize string; all are reset to
        /// 0 or an empty string when the event finishes.
        /// </summary>
        internal const string ZdoKey = "Rift_LavaFlood";
        internal const string ZdoFullKey = "Rift_LavaFloodFull";
        internal const string ZdoStepsKey = "Rift_LavaSteps";
        /// <summary>
        /// Step timing shared with Step.Risen and Step.Top: a new stone waits StepWarnSeconds, then
        /// rises over StepRiseSeconds, and a crumbling stone sinks over StepSinkSeconds starting at
        /// SinkAt.
        /// </summary>
        internal const float StepWarnSeconds = 1f;
        internal const float StepRiseSeconds = 1.2f;
        internal const float StepSinkSeconds = 1.5f;
        const float AirLimit = 3f;
        const float SafeMargin = 0.25f;   // 발판 가장자리 여유
        const float SafeDepth = 0.35f;     // 발판 윗면 아래 이 깊이까지는 "발판", 그 아래는 "용암 속"

        /// <summary>
        /// Places stone k on a circle of SpiralRadius around the summit at floor height; each k
        /// advances by SpiralDeg, which Cfg.Read sizes so neighbouring spiral stones keep their
        /// spacing.
        /// </summary>
        static Vector3 SpiralPos(Flood st, Vector3 summit, float startDeg, int k)
        {
            // 경로 뽑기가 실패한 발판은 정상 둘레의 나선 위에 놓는다
            float ang = (startDeg + k * st.C.SpiralDeg) * Mathf.Deg2Rad;
            return new Vector3(summit.x + Mathf.Cos(ang) * st.C.SpiralRadius,
                               st.FloorY,
                               summit.z + Mathf.Sin(ang) * st.C.SpiralRadius);
        }

        /// <summary>
        /// Pos.y is the floor height and Height is the raised top above it; the stone starts idle
        /// with SinkAt and RegrowAt at float.MaxValue.
        /// </summary>
        static Step AddStep(Flood st, ZNetView nview, Vector3 pos, float radius, float height,
            bool summit, float now, long nowMs)
        {
            var s = new Step { Pos = pos, Radius = radius, Height = height, Spawn = now, SpawnMs = nowMs,
                Summit = summit };
            st.Steps.Add(s);
            // 반지름·높이를 x100(0.01 m 단위)으로 하나의 정수에 담아 보낸다
            int mag = Mathf.Clamp(Mathf.RoundToInt(radius * 100f), 1, 999) * 1000
                    + Mathf.Clamp(Mathf.RoundToInt(height * 100f), 1, 999);
            // The integer passed here packs both sizes: radius 1.3 and height 1.8 become 130 *
            // 1000 + 180 = 130180, and clamping each to 1..999 keeps the height in the last three
            // digits and the radius above them.
            PlainsSkillCommon.Evt(nview, mag, (int)PlainsSkillCommon.Kind.LavaStepSpawn, pos, 0f);
            return s;
        }

        /// <summary>
        /// Chooses one summit per arena player, or one when nobody is present. It builds each
        /// summit's path, spawns every stone and the summit, stores the serialized steps, and
        /// returns the summit count. Summits are spread evenly round a ring centred on the arena.
        /// </summary>
        static int BuildStairs(Flood st, ZNetView nview, ZDO zdo)
        {
            var c = st.C;
            float now = Time.time;
            long nowMs = PlainsSkillCommon.NowMs();
            var players = MistSkillCommon.ArenaPlayers(st.Boss, st.Arena, 80f);
            int n = Mathf.Max(1, players.Count);
            // Limit is floored at 3 so a small arena still yields a usable ring.
            float limit = Mathf.Max(3f, st.Limit);
            float spiralStart = UnityEngine.Random.value * 360f;
            var summits = new List<Vector3>();
            var fallbacks = new List<int>();
            // 정상 중심이 놓일 수 있는 최대 거리
            float inner = Mathf.Max(limit * 0.4f, limit - (c.PathOuter + c.StepRadius));
            // The ring radius is capped by inner: with FloorRadius 30, PathOuter 8 and StepRadius
            // 1.3, Limit is 19.7 and inner is max(7.88, 10.4) = 10.4. Every try then lands at 10.4
            // because BossMinDist 10 plus PathInner 5 exceeds it.
            for (int id = 0; id < n; id++)
            {
                // 이 정상의 경로가 뻗어 나가는 시작 각도
                float radial = UnityEngine.Random.value * 360f;
                // 정상 위치는 고리 위에 균등 배치(±12° 흔들림)하고, 먼저 엄격한 조건으로, 이어서 겹침만 막는 조건으로 뽑는다
                Vector3 summit = default;
                Vector3[] path = null;
                int fb = 0;
                bool ok = false;
                float spiralDeg = 0f;
                // Two passes of 12 tries. Pass 0 demands full clearance and a valid path from
                // StairOk, while pass 1 only keeps summits apart. The first try of pass 0 uses the
                // exact ring angle, and every other try adds up to ±12° of jitter.
                for (int strict = 0; strict < 2 && !ok; strict++)
                {
                    for (int t = 0; t < 12 && !ok; t++)
                    {
                        float ringDeg = (spiralStart + (float)id * 360f / n
                            + (t == 0 && strict == 0 ? 0f : UnityEngine.Random.Range(-12f, 12f))) * Mathf.Deg2Rad;
                        float dist = Mathf.Min(limit * UnityEngine.Random.Range(PathSepExtra, 0.75f), inner);
                        dist = Mathf.Max(dist, Mathf.Min(inner, c.BossMinDist + c.PathInner));
                        // ClampInside keeps the candidate within Limit of the arena centre.
                        Vector3 s = MountainSkillCommon.ClampInside(
                            new Vector3(st.Center.x + Mathf.Cos(ringDeg) * dist, st.FloorY,
                                        st.Center.z + Mathf.Sin(ringDeg) * dist), st.Center, limit);
                        Vector3[] p = null;
                        if (!StairOk(st, s, radial, players, summits, strict == 0, out p)) continue;
                        summit = s;
                        path = p;
                        // LastPathFallbacks comes from the BuildPath call inside StairOk, so it is
                        // read here before any later BuildPath overwrites it.
                        fb = st.LastPathFallbacks;
                        ok = true;
                    }
                }
                // Reached only when all 24 tries fail. The summit then sits at the unjittered ring
                // angle at min(0.68·limit, inner), with no overlap check.
                if (!ok)
                {
                    // 모두 실패하면 고리 위 기본 위치에 둔다
                    float ringDeg = (spiralStart + (float)id * 360f / n) * Mathf.Deg2Rad;
                    float dist = Mathf.Min(limit * 0.68f, inner);
                    summit = MountainSkillCommon.ClampInside(
                        new Vector3(st.Center.x + Mathf.Cos(ringDeg) * dist, st.FloorY,
                                    st.Center.z + Mathf.Sin(ringDeg) * dist), st.Center, limit);
                }
                summits.Add(summit);
                // Relaxed-pass and default summits arrive without a path, so one is built here.
                if (path == null) { path = BuildPath(st, summit, radial); fb = st.LastPathFallbacks; }
                fallbacks.Add(fb);
                // Stone k (1..StepCount-1) takes path[k-1] and height k*StepRise. With 10 steps
                // and a 0.6 rise, the stones climb 0.6, 1.2 … 5.4 and the summit tops them at 6.0.
                for (int k = 1; k < c.StepCount; k++)
                    AddStep(st, nview, path[k - 1], c.StepRadius, k * c.StepRise, false, now, nowMs);
                float top = c.StepCount * c.StepRise;
                AddStep(st, nview, summit, c.SummitRadius, top, true, now, nowMs);
                // A separate summit event carries the summit radius x100 and its top height.
                PlainsSkillCommon.Evt(nview, Mathf.RoundToInt(c.SummitRadius * 100f), (int)PlainsSkillCommon.Kind.LavaSummitSpawn, summit, top);
            }
            // The whole step list is written once after all summits exist. The log then totals how
            // many stones were spiral placements out of n·(StepCount-1).
            if (zdo != null) zdo.Set(ZdoStepsKey, Serialize(st, now));
            int total = 0;
            foreach (int f in fallbacks) total += f;
            Plugin.Log.LogInfo($"[Rift] 용암 오르기 디딤돌 경로 폴백(SpiralPos): 총 {total}/{n * (c.StepCount - 1)}칸, 정상별 [{string.Join(",", fallbacks)}]");
            return n;
        }

        // 용암 오르기 정상의 겹침·보스·경기장 점검, 실제 경로 생성
        static bool StairOk(Flood st, Vector3 summit, float startDeg, List<Player> players,
            List<Vector3> others, bool strict, out Vector3[] path)
        {
            var c = st.C;
            path = null;
            // 다른 정상과의 최소 중심 간격
            float sep = 2f * (c.PathOuter + c.StepRadius) + (strict ? 1f : -2f);
            // Summit centres must stay at least sep apart: with PathOuter 8 and StepRadius 1.3
            // that is 2·9.3+1 = 19.6 m in the strict pass and 16.6 m in the relaxed one.
            foreach (var o in others)
                if (SwampSkillCommon.Horizontal(summit, o) < sep) return false;
            // Relaxed checks stop here and return a null path, leaving BuildStairs to build one.
            if (!strict) return true;      // 겹침만 막은 완화 뽑기
            path = BuildPath(st, summit, startDeg);
            // k = 0 checks the summit itself and k ≥ 1 each path stone. Each spot must keep
            // BossMinDist (less 0.05) from the boss, avoid spots PoisonJarPlacement marks blocked,
            // and sit at least its radius plus 1 m from every player.
            for (int k = 0; k < c.StepCount; k++)
            {
                Vector3 sp = k == 0 ? summit : path[k - 1];
                if (SwampSkillCommon.Horizontal(sp, st.BossPos) < c.BossMinDist - 0.05f) return false;
                if (PoisonJarPlacement.Blocked(sp, st.Arena)) return false;
                float sr = k == 0 ? c.SummitRadius : c.StepRadius;
                foreach (var pl in players)        // 플레이어가 서 있는 자리에는 발판을 세우지 않는다
                    if (SwampSkillCommon.Horizontal(pl.transform.position, sp) < sr + 1f) return false;
            }
            return true;
        }

        /// <summary>
        /// Advances each stone's crumble cycle once per poll. An idle, fully risen stone that is
        /// stood on gets SinkAt and RegrowAt. A crumbling stone turns Gone at SinkAt and is reset
        /// and re-announced at RegrowAt. Any change sets Dirty so Event rewrites the ZDO list.
        /// </summary>
        static void UpdateSteps(Flood st, ZNetView nview, List<Player> players, float now)
        {
            var c = st.C;
            long nowMs = PlainsSkillCommon.NowMs();
            foreach (var s in st.Steps)
            {
                if (s.Summit) continue;    // 정상은 무너지지 않는다
                if (!s.Idle)               // 무너지는 중인 발판: 가라앉음과 다시 솟음 처리
                {
                    if (!s.Gone && now >= s.SinkAt)
                    {
                        s.Gone = true;
                        st.Dirty = true;
                    }
                    if (now >= s.RegrowAt)     // 다시 솟는다
                    {
                        // Regrowth restarts the spawn timing, so the stone plays its warning and
                        // rise again and Risen stays false until both finish.
                        s.Spawn = now;
                        s.SpawnMs = nowMs;
                        s.CrumbleMs = 0;
                        s.SinkAt = float.MaxValue;
                        s.RegrowAt = float.MaxValue;
                        s.Gone = false;
                        int mag = Mathf.Clamp(Mathf.RoundToInt(s.Radius * 100f), 1, 999) * 1000
                                + Mathf.Clamp(Mathf.RoundToInt(s.Height * 100f), 1, 999);
                        PlainsSkillCommon.Evt(nview, mag, (int)PlainsSkillCommon.Kind.LavaStepSpawn, s.Pos, 0f);
                        st.Dirty = true;
                    }
                    // Crumbling stones skip the touch check, so standing on one never extends its
                    // timer.
                    continue;
                }
                if (!s.Risen(now)) continue;   // 충분히 솟기 전에는 발판이 아니다
                if (!Touched(st, s, players)) continue;
                // With Crumble 3 and Regrow 5, a stone touched at 10 s sinks at 13 s, comes back
                // at 18 s, and counts as risen again at 20.2 s after its 1 s warning and 1.2 s
                // rise.
                s.SinkAt = now + c.Crumble;
                s.RegrowAt = s.SinkAt + c.Regrow;
                // CrumbleMs is the NowMs time shaking begins: Crumble 3 and ShakeLead 1.4 put it
                // 1600 ms after the touch.
                s.CrumbleMs = nowMs + (long)((c.Crumble - c.ShakeLead) * 1000f);   // 가라앉기 ShakeLead 전부터 진동
                PlainsSkillCommon.Evt(nview, 0, (int)PlainsSkillCommon.Kind.LavaCrumble, s.Pos, c.Crumble);
                st.Dirty = true;
            }
        }

        /// <summary>
        /// A player touches a stone when within its radius plus SafeMargin horizontally, with a
        /// height above the floor between Height − SafeDepth and Height + 0.5. For Height 1.8 that
        /// band runs from 1.45 to 2.3.
        /// </summary>
        static bool Touched(Flood st, Step s, List<Player> players)
        {
            foreach (var o in players)
            {
                Vector3 p = o.transform.position;
                if (SwampSkillCommon.Horizontal(p, s.Pos) > s.Radius + SafeMargin) continue;
                float h = p.y - st.FloorY;
                if (h >= s.Height - SafeDepth && h <= s.Height + 0.5f) return true;
            }
            return false;
        }

        /// <summary>
        /// Returns false when there are no players. Each player is matched to the first summit
        /// within its radius plus SummitMargin horizontally and within SummitHeightRange of its
        /// top. HashSet.Add returns false for a summit already claimed, so two players sharing one
        /// fail the check.
        /// </summary>
        static bool AllOnSummits(Flood st, List<Player> players, float now)
        {
            if (players.Count == 0) return false;
            var picked = new HashSet<Step>();
            foreach (var p in players)
            {
                Vector3 pos = p.transform.position;
                Step best = null;
                foreach (var s in st.Steps)
                {
                    if (!s.Summit) continue;
                    if (SwampSkillCommon.Horizontal(pos, s.Pos) > s.Radius + SummitMargin) continue;
                    if (Mathf.Abs(pos.y - (st.FloorY + s.Height)) > SummitHeightRange) continue;
                    best = s;                  // 조건을 지키는 첫 정상
                    break;
                }
                // 모두가 서로 다른 정상에 서 있어야 한다
                if (best == null || !picked.Add(best)) return false;
            }
            return true;
        }

        // 경기장 지상의 살아 있는 하수인(모기 제외)을 모두 제거한다. Die로 죽이지 않고 네트워크 객체를 없앤다.
        static int RemoveGroundMinions()
        {
            // Counts destroyed minions for the start log; mosquitoes are left alive.
            int n = 0;
            // Iterates a copied list so destroying characters does not alter the collection being
            // walked.
            var all = new List<Character>(Character.GetAllCharacters());
            foreach (var c in all)
            {
                if (c == null || c.IsDead() || !PlainsMinionsSkill.IsMinion(c)) continue;
                if (PlainsMinionsSkill.IsMosquito(c)) continue;
                // Removal goes through DestroyNet on the character's ZNetView rather than a kill.
                ArenaLifecycleComponent.DestroyNet(c.GetComponent<ZNetView>());
                n++;
            }
            return n;
        }

        /// <summary>
        /// Builds StepCount-1 stone positions as a walk around the summit. Stone 1 sits near
        /// PathOuter from the summit along startDeg. Each later stone steps from the previous one
        /// while its target distance slides toward PathInner, so the last stone ends nearest the
        /// summit. A stone that fails all PathTries draws is placed by SpiralPos and counted in
        /// LastPathFallbacks.
        /// </summary>
        static Vector3[] BuildPath(Flood st, Vector3 summit, float startDeg)
        {
            var c = st.C;
            var n = c.StepCount - 1;       // 정상을 뺀 발판 수
            var path = new Vector3[n];     // 정상에서 가까운 쪽부터
            // With StepRadius 1.3, StepSpacing 1.2, StepGapMax 2.2 and SummitRadius 1.6, steps are
            // 3.8 to 4.8 m long and stones stay 3.2 m apart. Every stone is at least 3.5 m from
            // the summit, and the last one must be 4.9 to 5.8 m from it.
            float minStep = 2f * c.StepRadius + c.StepSpacing;
            float maxStep = Mathf.Max(minStep, 2f * c.StepRadius + c.StepGapMax);
            float stepGap = 2f * c.StepRadius + PathSepExtra;
            float lastMin = c.StepRadius + c.SummitRadius + PathSepExtra;   // 발판 중심 <-> 정상 최소 거리
            float lastMax = c.StepRadius + c.SummitRadius + PathLastGapMax; // 마지막 발판 <-> 정상 최대 거리
            float lastGapMin = c.StepRadius + c.SummitRadius + 2f;          // 마지막 발판 <-> 정상 최소 거리
            float prevDeg = 0f, prevTurn = 0f;
            int fallbacks = 0;
            Vector3 prev = summit;
            for (int k = 1; k <= n; k++)
            {
                // f runs from 0 to 1 over the stones, so tD falls from PathOuter to PathInner with
                // ±0.8 m of noise; with a single stone f is 1 and tD targets PathInner.
                float f = n > 1 ? (k - 1f) / (n - 1f) : 1f;
                float tD = Mathf.Lerp(c.PathOuter, c.PathInner, f) + UnityEngine.Random.Range(-0.8f, 0.8f);
                // 정상 기준 목표 거리 tD에 가까운 위치를 뽑는다
                bool found = false;
                float turn = 0f;
                Vector3 next = default;
                for (int t = 0; t < PathTries && !found; t++)
                {
                    // The first 25 draws need the summit distance within 1.6 m of tD; draws 25 to
                    // 39 drop that limit.
                    float tStrict = t < 25 ? 1.6f : 99f;   // 뒤쪽 시도에서는 목표 거리 조건을 푼다
                    if (k == 1)
                    {
                        // The first stone is cast straight out from the summit: exactly along
                        // startDeg on the first draw and within ±30° after.
                        float th = (startDeg + (t == 0 ? 0f : UnityEngine.Random.Range(-30f, 30f))) * Mathf.Deg2Rad;
                        next = new Vector3(summit.x + Mathf.Cos(th) * tD, st.FloorY, summit.z + Mathf.Sin(th) * tD);
                    }
                    else
                    {
                        // Later stones step 3.8..4.8 m (by default) from the previous stone,
                        // turning up to ±70° from the last heading. A quarter of the time the turn
                        // is forced opposite to the previous turn, making a zigzag.
                        float d = UnityEngine.Random.Range(minStep, maxStep);
                        turn = UnityEngine.Random.Range(-PathAngleMax, PathAngleMax);
                        if (prevTurn != 0f && UnityEngine.Random.value < PathZigzagChance)
                            turn = -Mathf.Sign(prevTurn) * Mathf.Abs(turn);
                        float th = (prevDeg + turn) * Mathf.Deg2Rad;
                        next = new Vector3(prev.x + Mathf.Cos(th) * d, st.FloorY, prev.z + Mathf.Sin(th) * d);
                    }
                    // A candidate must lie within PathInner−0.5 to PathOuter+0.5 of the summit,
                    // near tD, at least lastMin from it, and outside BossMinDist of the boss. The
                    // last stone must also fall in the lastGapMin..lastMax band.
                    float rN = SwampSkillCommon.Horizontal(next, summit);
                    if (rN < c.PathInner - 0.5f || rN > c.PathOuter + 0.5f) continue;
                    if (Mathf.Abs(rN - tD) > tStrict) continue;
                    if (rN < lastMin) continue;
                    if (SwampSkillCommon.Horizontal(next, st.BossPos) < c.BossMinDist) continue;
                    if (k == n && (rN < lastGapMin || rN > lastMax)) continue;   // 마지막 발판: 정상까지의 수평 거리
                    bool sepOk = true;
                    // Compared with every earlier stone except the one just placed, whose distance
                    // is set by the step length d.
                    for (int j = 1; j < k - 1 && sepOk; j++)   // 앞서 놓인 발판과 겹치지 않게
                        if (SwampSkillCommon.Horizontal(next, path[j - 1]) < stepGap) sepOk = false;
                    if (!sepOk) continue;
                    found = true;
                }
                if (!found)
                {
                    // 뽑기 실패: 나선 위치로 폴백
                    fallbacks++;
                    // The spiral spot is pushed out to minStep from the previous stone if closer,
                    // then out to BossMinDist from the boss along the boss-to-spot direction. A
                    // near-zero direction becomes +x.
                    Vector3 fallbackPos = SpiralPos(st, summit, startDeg, k);
                    // 직전 발판과 최소 간격을 지킨다
                    if (k > 1)
                    {
                        float dp = SwampSkillCommon.Horizontal(fallbackPos, prev);
                        if (dp < minStep)
                        {
                            Vector3 dir = dp > 0.01f ? (fallbackPos - prev) / dp : Vector3.right;
                            fallbackPos = prev + dir * minStep;
                        }
                    }
                    // 보스와의 최소 거리를 지킨다
                    float rB = SwampSkillCommon.Horizontal(fallbackPos, st.BossPos);
                    if (rB < c.BossMinDist)
                    {
                        Vector3 dir = rB > 0.01f ? (fallbackPos - st.BossPos) / rB : Vector3.right;
                        dir.y = 0f;
                        fallbackPos = new Vector3(st.BossPos.x + dir.x * c.BossMinDist, st.FloorY,
                            st.BossPos.z + dir.z * c.BossMinDist);
                    }
                    next = fallbackPos;
                    turn = 0f;
                }
                path[k - 1] = next;
                // After stone 1 the heading is set 90° from the summit-to-stone direction, so the
                // walk starts tangentially around the summit. Later headings follow the last
                // segment.
                prevDeg = k == 1
                    ? Mathf.Atan2(next.z - summit.z, next.x - summit.x) * Mathf.Rad2Deg + 90f
                    : Mathf.Atan2(next.z - prev.z, next.x - prev.x) * Mathf.Rad2Deg;
                // A spiral placement sets turn to 0, which also disables the zigzag rule for the
                // next stone.
                prevTurn = turn;
                prev = next;
            }
            st.LastPathFallbacks = fallbacks;
            return path;
        }

        /// <summary>
        /// True only while the boss is alive and this peer owns a valid ZNetView; every wait loop
        /// checks it and quits once it turns false.
        /// </summary>
        static bool Running(Character boss, ZNetView nview)
            => boss != null && !boss.IsDead() && nview != null && nview.IsValid() && nview.IsOwner();

        internal static IEnumerator Run(BossPhaseController owner, Character boss, ZNetView nview,
            Dictionary<string, object> p, float phaseWait)
        {
            // Waits in 0.5 s steps while the hazards report the boss busy, then starts anyway
            // after maxDeferSeconds (default 20).
            var hz = owner.Hazards;
            // 보스가 다른 동작으로 바쁜 동안 최대 maxDeferSeconds까지 기다린다
            {
                float maxDefer = (float)RiftJson.GetNum(p, "maxDeferSeconds", 20);
                float waited = 0f;
                while (Time.time < hz.BusyUntil && waited < maxDefer)
                {
                    if (!Running(boss, nview)) yield break;
                    yield return new WaitForSeconds(0.5f);
                    waited += 0.5f;
                }
            }
            // 단계 잠금을 얻을 때까지 다시 시도한다
            var ticket = new PlainsHazardState.PhaseTicket();
            // Each AcquirePhase attempt runs as a nested yielded coroutine and reports through the
            // ticket. The loop repeats until ticket.Got and leaves if the boss dies or ownership
            // moves.
            do
            {
                if (!Running(boss, nview)) yield break;
                yield return hz.AcquirePhase(boss, "volcano_field", null, phaseWait, 0f, ticket);
            } while (!ticket.Got);
            // EndPhase sits in finally so the "volcano_field" lock is released however Event
            // finishes, including through its yield break exits.
            try
            {
                yield return Event(owner, boss, nview, p, hz);
            }
            finally
            {
                hz.EndPhase("volcano_field");
            }
        }

        /// <summary>
        /// Sets up per-event state, then follows a fixed timeline measured from t0: warning, lava
        /// rise, the timed event, and recession. It does nothing when no arena is found at the
        /// boss's position.
        /// </summary>
        static IEnumerator Event(BossPhaseController owner, Character boss, ZNetView nview,
            Dictionary<string, object> p, PlainsHazardState hz)
        {
            var arena = MountainSkillCommon.FindArena(boss.transform.position);
            if (arena == null)
            {
                Plugin.Log.LogWarning("[Rift] 용암 오르기: 아레나를 찾지 못해 건너뜀");
                yield break;
            }
            var c = Cfg.Read(p);
            var st = new Flood { C = c, Arena = arena, Boss = boss, BossPos = boss.transform.position };
            // Every stone, the ring centre and all height checks are measured from this floor
            // height.
            ArenaFloor.TryGetFloorY(arena.transform.position, arena, out float floorY);
            st.FloorY = floorY;
            st.Center = new Vector3(arena.transform.position.x, st.FloorY, arena.transform.position.z);
            // 정상과 경로 전체가 경기장 바닥 안에 놓이도록 정상 중심의 최대 거리를 정한다
            st.Limit = arena.FloorRadius - c.PathOuter - c.StepRadius - 1f;

            var zdo = nview.GetZDO();
            BaseAI ai = null;
            bool ended = false, success = false, halted = false;
            int ticks = 0;
            try
            {
                // halted is raised before the pause flags, so finally clears the flags only once
                // they have been set.
                halted = true;
                hz.GroundMinionsHalted = true;
                hz.VolcanoHalted = true;
                int removed = RemoveGroundMinions();
                PlainsSkillCommon.Taunt(boss, "rift_lava_climb_taunt");
                SendHint(nview, st.Center, "rift_lava_climb_hint_stairs", -1);
                SendHint(nview, st.Center, "rift_lava_climb_hint_together", -1);
                SendHint(nview, st.Center, "rift_lava_climb_step_crumble", c.Crumble);
                ai = SwampSkillCommon.BeginCast(boss, PlainsSkillCommon.ResolveCastTrigger(boss, RiftJson.GetStr(p, "animTriggerName", "")), false);
                // With defaults Warn 3, Rise 3, EventSeconds 60 and Recede 3, the rise starts at 3
                // s, the lava is full at 6 s, recession starts at 66 s and everything ends at 69
                // s.
                float t0 = Time.time;
                float riseStart = t0 + c.Warn;
                float full = riseStart + c.Rise;
                st.RecedeStart = full + c.EventSeconds;
                float end = st.RecedeStart + c.Recede;
                long nowMs = PlainsSkillCommon.NowMs();
                if (zdo != null)
                {
                    zdo.Set(ZdoKey, nowMs + (long)((st.RecedeStart - t0) * 1000f));
                    zdo.Set(ZdoFullKey, nowMs + (long)((full - t0) * 1000f));
                    // Clears any earlier step list before new stones are built.
                    zdo.Set(ZdoStepsKey, "");
                }
                // 경고는 발판 생성 전에 송출한다
                PlainsSkillCommon.Evt(nview, 0, (int)PlainsSkillCommon.Kind.LavaFloodStart, st.Center, c.Warn);
                // Pins the boss at its start position for the whole timeline plus 0.5 s, which is
                // 69.5 s with defaults.
                owner.StartCoroutine(BossAnchor.Hold(owner, boss, st.BossPos, end - t0 + 0.5f, "pin", 0.5f));
                int stairs = BuildStairs(st, nview, zdo);
                Plugin.Log.LogInfo($"[Rift] 용암 오르기 시작: 아레나 y {arena.transform.position.y:0.00} / 윗면 y {st.FloorY:0.00}, 계단 {stairs}개, 지상 몬스터 {removed}마리 제거, 경고 {c.Warn:0.#}s, 상승 {c.Rise:0.#}s, 시간 제한 {c.EventSeconds:0.#}s");
                float castEnd = t0 + c.Cast;
                float holdSince = -1f;
                bool riseSent = false;
                // Polls every 0.1 s until the recede time. Each pass ends the cast after Cast
                // seconds, sends the rise event once, updates stones, and rewrites the ZDO list
                // only when Dirty.
                while (Time.time < st.RecedeStart)
                {
                    if (!Running(boss, nview)) yield break;
                    float now = Time.time;
                    if (ai != null && now >= castEnd) { SwampSkillCommon.EndCast(ai); ai = null; }
                    if (!riseSent && now >= riseStart)
                    {
                        riseSent = true;
                        PlainsSkillCommon.Evt(nview, Mathf.RoundToInt(c.Lift * 100f), (int)PlainsSkillCommon.Kind.LavaRiseStart, st.Center, c.Rise);
                    }
                    var players = MistSkillCommon.ArenaPlayers(boss, arena, 80f);
                    UpdateSteps(st, nview, players, now);
                    if (st.Dirty)
                    {
                        st.Dirty = false;
                        if (zdo != null) zdo.Set(ZdoStepsKey, Serialize(st, now));
                    }
                    // Burning and the summit check start only once the lava is full. holdSince
                    // marks when all players first stood on distinct summits and resets whenever
                    // that fails, so SuccessHold 1.5 needs about 15 consecutive passing polls.
                    if (now >= full)
                    {
                        ticks += BurnTick(st, boss, nview, hz, players, now);
                        if (AllOnSummits(st, players, now))
                        {
                            if (holdSince < 0f) holdSince = now;
                            if (now - holdSince >= c.SuccessHold) { success = true; break; }
                        }
                        else holdSince = -1f;
                    }
                    yield return new WaitForSeconds(0.1f);
                }
                float rec = Time.time;
                // On success the recession is pulled forward to now and the ZDO recede time is
                // overwritten. The boss is stunned for Stun seconds and, when SuccessVuln is above
                // 0, takes that percent of extra damage.
                if (success)
                {
                    st.RecedeStart = rec;
                    if (zdo != null) zdo.Set(ZdoKey, PlainsSkillCommon.NowMs());
                    PlainsSkillCommon.Evt(nview, 0, (int)PlainsSkillCommon.Kind.LavaClimbSuccess, boss.transform.position, c.Stun);
                    SendHint(nview, boss.transform.position, "rift_lava_climb_success", c.Stun);
                    owner.StartCoroutine(PlainsLavaClimbStun.Run(owner, boss, nview, c.Stun));
                    if (c.SuccessVuln > 0f)
                        PlainsSkillCommon.ApplyVuln(nview, c.Stun, c.SuccessVuln);
                    Plugin.Log.LogInfo($"[Rift] 용암 오르기 성공: 야글루스 기절 {c.Stun:0.#}초, 받는 피해 +{c.SuccessVuln:0.#}%, 용암 하강");
                }
                else
                    SendHint(nview, boss.transform.position, "rift_lava_climb_fail", -1);
                // 발판은 Linger 뒤 가라앉기 시작한다
                float sinkStart = rec + c.Linger;
                // Any stone set to sink later than rec + Linger is brought forward to that time.
                // Idle stones hold float.MaxValue, so all of them, summits included, sink then.
                foreach (var s in st.Steps)
                    if (s.SinkAt > sinkStart) s.SinkAt = sinkStart;
                PlainsSkillCommon.Evt(nview, Mathf.RoundToInt(c.Linger * 100f), (int)PlainsSkillCommon.Kind.LavaRecede, st.Center, c.Recede);
                if (zdo != null) zdo.Set(ZdoStepsKey, "");    // 새로 접속한 플레이어에게 발판을 보내지 않음
                // Waits until both the lava recession and the last stone sink have played out.
                // Recede 3 against Linger 2 plus the 1.5 s sink gives 3.5 s, in 0.25 s steps.
                for (float w = 0f; w < Mathf.Max(c.Recede, c.Linger + StepSinkSeconds); w += 0.25f)
                {
                    if (!Running(boss, nview)) yield break;
                    yield return new WaitForSeconds(0.25f);
                }
                ended = true;
            }
            finally
            {
                // Runs on every exit, interruption included. It restores the paused hazards, calls
                // EndCast with whatever cast handle remains, and sends the end event and zeroes
                // the ZDO keys only while this peer still owns the view. The log reports
                // interrupted, success or timeout, plus the burn tick count.
                if (halted)
                {
                    hz.GroundMinionsHalted = false;
                    hz.VolcanoHalted = false;
                }
                SwampSkillCommon.EndCast(ai);
                if (nview != null && nview.IsValid() && nview.IsOwner())   // 소유권이 바뀐 뒤 ZDO 쓰기 방지
                {
                    PlainsSkillCommon.Evt(nview, 0, (int)PlainsSkillCommon.Kind.LavaFloodEnd, st.Center, 0f);
                    if (zdo != null) { zdo.Set(ZdoKey, 0L); zdo.Set(ZdoFullKey, 0L); zdo.Set(ZdoStepsKey, ""); }
                }
                Plugin.Log.LogInfo($"[Rift] 용암 오르기 종료({(ended ? (success ? "성공" : "시간 초과") : "중단")}): 피해 틱 {ticks}회");
            }
        }

        /// <summary>
        /// Sends a hint to everyone by its index in RiftPlainsTexts through the Rift_FrostEvt RPC;
        /// a key with no index sends nothing. f carries a duration, or -1 for hints without one.
        /// </summary>
        static void SendHint(ZNetView nview, Vector3 pos, string key, float f)
        {
            int idx = RiftPlainsTexts.FrostIndexOf(key);
            if (idx >= 0) nview.InvokeRPC(ZNetView.Everybody, "Rift_FrostEvt", idx, (int)PlainsSkillCommon.Kind.LavaHintText, pos, f);
        }

        /// <summary>
        /// Burns each player near lava height who is not on a risen stone and returns how many
        /// calls to PlainsSkillCommon.Burn returned true. Players more than Lift + 3 m above the
        /// floor are skipped.
        /// </summary>
        static int BurnTick(Flood st, Character boss, ZNetView nview,
            PlainsHazardState hz, List<Player> players, float now)
        {
            int t = 0;
            foreach (var p in players)
            {
                Vector3 pos = p.transform.position;
                if (pos.y - st.FloorY > st.C.Lift + 3f) continue;    // 용암보다 충분히 높으면 제외
                if (OnSafe(st, pos, now)) continue;                   // 발판(솟는 중 포함) = 안전
                if (PlainsSkillCommon.Burn(boss, nview, p, st.C.Tick, hz)) t++;
            }
            return t;
        }

        /// <summary>
        /// A player is safe over a stone whose current top from Step.Top, partial rise or sink
        /// included, is above the lava surface Lift, if they are no deeper than SafeDepth below
        /// that top. With Lift 0.35, a 1.8 m stone protects once it has risen past 0.35 m.
        /// </summary>
        static bool OnSafe(Flood st, Vector3 pos, float now)
        {
            foreach (var s in st.Steps)
            {
                if (SwampSkillCommon.Horizontal(pos, s.Pos) > s.Radius + SafeMargin) continue;
                float top = s.Top(now);
                if (top > st.C.Lift && pos.y - st.FloorY >= top - SafeDepth) return true;
            }
            return false;
        }

        // ZDO: 발판마다 "x:y:z:r:h:spawnMs:crumbleMs"(좌표·크기는 x100 정수), 발판 사이는 ';'
        static string Serialize(Flood st, float now)
        {
            // Stones already Gone or past SinkAt are left out. A stone at (12.34, 30, -4.2) with
            // radius 1.3 and height 1.8 writes "1234:3000:-420:130:180:" followed by its two
            // millisecond values.
            var sb = new StringBuilder();
            foreach (var s in st.Steps)
            {
                if (s.Gone || s.SinkAt <= now) continue;
                if (sb.Length > 0) sb.Append(';');
                sb.Append(Mathf.RoundToInt(s.Pos.x * 100f)).Append(':')
                  .Append(Mathf.RoundToInt(s.Pos.y * 100f)).Append(':')
                  .Append(Mathf.RoundToInt(s.Pos.z * 100f)).Append(':')
                  .Append(Mathf.RoundToInt(s.Radius * 100f)).Append(':')
                  .Append(Mathf.RoundToInt(s.Height * 100f)).Append(':')
                  .Append(s.SpawnMs).Append(':')
                  .Append(s.CrumbleMs);
            }
            return sb.ToString();
        }

        // ================= 내부 구조 =================
        sealed class Step
        {
            /// <summary>
            /// A stone cycles through idle (SinkAt is float.MaxValue), crumbling (SinkAt and
            /// RegrowAt set, Gone once SinkAt passes) and, after RegrowAt, idle again with a fresh
            /// Spawn. Spawn is game time used by Risen and Top, while SpawnMs and CrumbleMs are the
            /// NowMs values written by Serialize.
            /// </summary>
            internal Vector3 Pos;
            internal float Radius, Height, Spawn;
            internal long SpawnMs, CrumbleMs;
            internal bool Summit;          // 디딤돌이 아닌 정상 — 무너지지 않음
            internal float SinkAt = float.MaxValue;
            internal float RegrowAt = float.MaxValue;
            internal bool Gone;
            // 경고와 상승이 끝나야 밟은 것으로 친다
            internal bool Risen(float now) => now >= Spawn + StepWarnSeconds + StepRiseSeconds;
            internal bool Idle { get => SinkAt == float.MaxValue; }   // 아직 무너지기 시작하지 않음
            // 현재 시각의 발판 윗면 높이(바닥 기준)
            internal float Top(float now)
            {
                // SmoothStep clamps its input, so rise goes from 0 to 1 over the rise window and
                // sink stays 0 while SinkAt is float.MaxValue. For Height 1.8 at 1.6 s after
                // Spawn, the rise input is 0.5 and the top is 0.9.
                float rise = Mathf.SmoothStep(0f, 1f, (now - Spawn - StepWarnSeconds) / StepRiseSeconds);
                float sink = Mathf.SmoothStep(0f, 1f, (now - SinkAt) / StepSinkSeconds);
                return Height * rise * (1f - sink);
            }
        }

        sealed class Cfg
        {
            internal float Warn, Rise, EventSeconds, Recede, Lift, Cast, Crumble, Regrow, ShakeLead, BossMinDist;
            internal float StepRise, StepRadius, SpiralRadius, SpiralDeg, StepSpacing, StepGapMax;
            internal float PathInner, PathOuter, SummitRadius, SuccessHold, Stun, SuccessVuln, Linger;
            internal int StepCount;
            internal double Tick;

            /// <summary>
            /// Builds the config from the phase parameters, clamping each value into a working
            /// range; StepCount stays within 2..30 and Lift within 0.05..0.5.
            /// </summary>
            internal static Cfg Read(Dictionary<string, object> p)
            {
                float crumble = Mathf.Max(0.5f, (float)RiftJson.GetNum(p, "climbCrumbleSeconds", 3));
                float stepR = Mathf.Max(0.5f, (float)RiftJson.GetNum(p, "climbStepRadius", 1.3));
                float spiralDeg = (float)RiftJson.GetNum(p, "climbSpiralDegPerStep", 32);
                // 나선 위 연속한 두 발판이 겹치지 않도록 반지름을 늘린다
                float spiralRadius = Mathf.Max(1f, (float)RiftJson.GetNum(p, "climbSpiralRadius", 3.2));
                // Two spiral stones SpiralDeg apart are 2·R·sin(SpiralDeg/2) apart, so R is raised
                // until that chord fits two radii plus StepSpacing. With 32°, 1.3 and 1.2 the
                // minimum is 3.8 / (2·0.276) ≈ 6.89, replacing the 3.2 default. Angles whose
                // half-sine is 0.05 or less skip this.
                float sg = Mathf.Abs(Mathf.Sin(spiralDeg * 0.5f * Mathf.Deg2Rad));
                if (sg > 0.05f)
                    spiralRadius = Mathf.Max(spiralRadius,
                        (2f * stepR + Mathf.Max(0f, (float)RiftJson.GetNum(p, "climbStepSpacing", 1.2))) / (2f * sg));
                return new Cfg
                {
                    Warn = Mathf.Max(0.5f, (float)RiftJson.GetNum(p, "floodWarnSeconds", 3)),
                    Rise = Mathf.Max(0.5f, (float)RiftJson.GetNum(p, "lavaRiseSeconds", 3)),
                    EventSeconds = Mathf.Max(5f, (float)RiftJson.GetNum(p, "lavaEventSeconds", 60)),
                    Recede = Mathf.Max(0.5f, (float)RiftJson.GetNum(p, "lavaRecedeSeconds", 3)),
                    Tick = RiftJson.GetNum(p, "lavaTickPercentOfMaxHealth", 0.02),
                    Lift = Mathf.Clamp((float)RiftJson.GetNum(p, "lavaSurfaceLift", 0.35), 0.05f, 0.5f),
                    Cast = Mathf.Max(0f, (float)RiftJson.GetNum(p, "lavaCastSeconds", 1.2)),
                    StepCount = Mathf.Clamp(RiftJson.GetInt(p, "climbStepCount", 10), 2, 30),
                    StepRise = Mathf.Clamp((float)RiftJson.GetNum(p, "climbStepRise", 0.6), 0.2f, StepRiseSeconds),
                    StepRadius = stepR,
                    SpiralRadius = spiralRadius,
                    SpiralDeg = spiralDeg,
                    StepSpacing = Mathf.Max(0f, (float)RiftJson.GetNum(p, "climbStepSpacing", 1.2)),
                    StepGapMax = Mathf.Max(0f, (float)RiftJson.GetNum(p, "climbStepGapMax", 2.2)),
                    PathInner = Mathf.Max(2f, (float)RiftJson.GetNum(p, "climbPathInnerRadius", 5)),
                    PathOuter = Mathf.Max(3f, (float)RiftJson.GetNum(p, "climbPathOuterRadius", 8)),
                    BossMinDist = Mathf.Max(0f, (float)RiftJson.GetNum(p, "climbMinBossDistance", 10)),
                    SummitRadius = Mathf.Max(0.5f, (float)RiftJson.GetNum(p, "summitRadius", 1.6)),
                    SuccessHold = Mathf.Max(0f, (float)RiftJson.GetNum(p, "successHoldSeconds", 1.5)),
                    Stun = Mathf.Max(0f, (float)RiftJson.GetNum(p, "climbStunSeconds", 35)),
                    Linger = Mathf.Clamp((float)RiftJson.GetNum(p, "climbLingerSeconds", 2), 0f, 10f),
                    SuccessVuln = Mathf.Max(0f, (float)RiftJson.GetNum(p, "successVulnPercent", 100)),
                    Crumble = crumble,
                    Regrow = Mathf.Max(0f, (float)RiftJson.GetNum(p, "climbRegrowSeconds", 5)),
                    ShakeLead = Mathf.Min(crumble,
                        Mathf.Max(0.2f, (float)RiftJson.GetNum(p, "crumbleSeconds", 1.4))),   // 진동 시간은 가라앉기까지의 시간을 넘지 않음
                };
            }
        }

        /// <summary>
        /// Holds one event's state, shared by every helper: config, arena, boss and its pinned
        /// start position, floor height, ring centre and radius limit, recede time, and all stones.
        /// It also carries the Dirty flag that UpdateSteps raises and Event clears after rewriting
        /// the ZDO.
        /// </summary>
        sealed class Flood
        {
            internal Cfg C;
            internal Arena.ArenaLifecycleComponent Arena;
            internal Character Boss;
            internal Vector3 Center, BossPos;
            internal float FloorY, Limit, RecedeStart;
            internal bool Dirty;
            internal int LastPathFallbacks;   // 최근 경로 계산의 나선 폴백 발판 수(로그용)
            internal readonly List<Step> Steps = new List<Step>();
        }
    }
}
