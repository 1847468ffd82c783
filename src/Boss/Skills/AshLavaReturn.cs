/*
 * Returns players stuck in lava to solid ground. The owner-only Loop runs every 0.25 s while the
 * ascent state is Upper. Each tick it rescans the deck's pieces by their Kind codes to decide
 * whether a return path exists, whether the summit or ring fallback applies, and where path hints
 * should point. Per player it works out support and lava contact. In path mode it sends path hints
 * when a player steps off and counts only players sunk to the floor as stuck. StayTracker
 * accumulates lava time, and once the delay is passed the player gets event 70 with a landing
 * point plus flat damage. Diag builds the position summary that each return log carries.
 */
using System.Collections;
using System.Collections.Generic;
using Rift.Config;
using UnityEngine;
namespace Rift.Boss.Skills
{
    // 용암에 갇힌 플레이어를 안전한 곳(재단·발판·링)으로 돌려보내고 기본 피해를 준다.
    internal static class AshLavaReturn
    {
        /// <summary>
        /// The caller sets Stop to true to end Loop; it is checked before and after every wait.
        /// </summary>
        internal sealed class Handle
        {
            internal bool Stop;
        }

        /// <summary>
        /// Returns the last non-removed Kind 3 piece whose radius exceeds RingInner in list order,
        /// or null if there is none.
        /// </summary>
        private static AscentPiece Summit(AshDeck deck)
        {
            AscentPiece best = null;
            foreach (AscentPiece p in deck.St.Pieces)
            {
                if (p.Removed || p.Kind != 3 || p.Radius <= deck.RingInner) { continue; }
                best = p;
            }
            return best;
        }

        // 외곽 복귀 계단(발판 이미 최종 높이).
        private static List<AscentPiece> OuterStarts(AshDeck deck)
        {
            List<AscentPiece> outer = new List<AscentPiece>();
            foreach (AscentPiece p in deck.St.Pieces)
            {
                // Kind 0 pieces whose Top is at most MaxRise (with a 0.001 tolerance) count as
                // outer stair starts.
                if (p.Removed || p.Kind != 0 || p.Top > deck.Cfg.MaxRise + 0.001f) { continue; }
                outer.Add(p);
            }
            return outer;
        }

        // 평탄면 단계(재단 없음)이면 null.
        private static AscentPiece SummitOnly(AshDeck deck)
        {
            // Works like Summit, except that any non-removed Kind 4 piece makes it return null at
            // once, even if a summit piece appeared earlier in the list.
            AscentPiece best = null;
            foreach (AscentPiece p in deck.St.Pieces)
            {
                if (p.Removed) { continue; }
                if (p.Kind == 4) { return null; } // 평탄면 단계 — 재단이 치워졌다
                if (p.Kind != 3 || p.Radius <= deck.RingInner) { continue; }
                best = p;
            }
            return best;
        }

        // 재단 바깥의 가장 낮은 발판(LedgeTop 위)들을 복귀 길 시작점으로 쓴다.
        private static List<AscentPiece> PathStarts(AshDeck deck)
        {
            List<AscentPiece> starts = new List<AscentPiece>();
            AscentPiece summit = Summit(deck);
            // Without a summit, no path starts exist, which keeps path mode off for that tick.
            if (summit == null) { return starts; }
            // The first pass finds the lowest Top among Kind 1 pieces above LedgeTop + 0.01 and
            // outside the summit radius. The second pass collects every such piece within 0.01 of
            // that minimum. For example, tops of 2.0, 2.005 and 3.0 give the first two.
            float first = float.MaxValue;
            foreach (AscentPiece p in deck.St.Pieces)
            {
                if (p.Removed || p.Kind != 1 || p.Top <= deck.Cfg.LedgeTop + 0.01f) { continue; }
                if (SwampSkillCommon.Horizontal(new Vector3(p.X, 0f, p.Z), deck.Center) <= summit.Radius) { continue; } // 재단(평지) 발판은 복귀 후보가 아니다
                first = Mathf.Min(first, p.Top);
            }
            foreach (AscentPiece p in deck.St.Pieces)
            {
                if (p.Removed || p.Kind != 1 || p.Top > first + 0.01f || p.Top <= deck.Cfg.LedgeTop + 0.01f) { continue; }
                if (SwampSkillCommon.Horizontal(new Vector3(p.X, 0f, p.Z), deck.Center) <= summit.Radius) { continue; } // 재단(평지) 발판은 복귀 후보가 아니다
                starts.Add(p);
            }
            return starts;
        }

        /// <summary>
        /// Index order is kept, so the index that NearestPathStart returns maps straight back into
        /// the piece list.
        /// </summary>
        private static List<AshPoint> ToPoints(List<AscentPiece> pieces)
        {
            List<AshPoint> points = new List<AshPoint>(pieces.Count);
            for (int i = 0; i < pieces.Count; i++)
            {
                points.Add(new AshPoint(pieces[i].X, pieces[i].Z));
            }
            return points;
        }

        // 진단 로그용 위치 요약: 반경·발 높이·수위·용암·지지 여부와 주변 조각 높이.
        private static string Diag(AshDeck deck, Vector3 pos, float level, bool supported, bool lavaOn)
        {
            // Heights in the summary are relative to St.Y0, and r is the horizontal distance from
            // the deck centre.
            float floor = deck.St.Y0; float r = SwampSkillCommon.Horizontal(pos, deck.Center);
            List<string> near = new List<string>();
            foreach (AscentPiece p in deck.St.Pieces)
            {
                // At most six nearby pieces are listed.
                if (p.Removed || near.Count >= 6) { continue; }
                // A Kind 4 piece is near when r lies in the band from RingInner - 0.5 to its
                // radius + 0.5. Any other piece is near when the player is within its radius + 0.5
                // of its centre.
                bool close = p.Kind == 4
                    ? r >= deck.RingInner - 0.5f && r <= p.Radius + 0.5f
                    : SwampSkillCommon.Horizontal(pos, new Vector3(p.X, 0f, p.Z)) <= p.Radius + 0.5f;
                if (close) { near.Add(p.Kind + ":" + p.Top.ToString("0.#")); }
            }
            return "[r=" + r.ToString("0.#") + ", 발y=" + (pos.y - floor).ToString("0.##") + ", 수위=" + (level - floor).ToString("0.##")
                + ", 수위목표=" + deck.St.PoisonTo.ToString("0.#") + ", 용암=" + (lavaOn ? "켜짐" : "꺼짐")
                + ", 지지=" + supported + ", 조각=" + (near.Count > 0 ? string.Join(",", near) : "없음") + "]";
        }

        // 용암에 일정 시간 머문 플레이어를 복귀시킨다. 복귀 길이 있으면 발판을 벗어난 플레이어에게 첫 칸을 알려준다.
        internal static IEnumerator Loop(AshDeck deck, Dictionary<string, object> p, Handle handle)
        {
            float delaySec = (float)RiftJson.GetNum(p, "lavaReturnSeconds", 3.0);
            double damage = RiftJson.GetNum(p, "lavaReturnDamagePercent", 0.1);
            float margin = (float)RiftJson.GetNum(p, "lavaReturnEdgeMargin", 1.2);
            float feather = (float)RiftJson.GetNum(p, "lavaReturnFeatherSeconds", 4.0);
            float stuckDepth = (float)RiftJson.GetNum(p, "lavaStuckDepth", 1.5);
            float pathHint = (float)RiftJson.GetNum(p, "pathHintSeconds", 4.0);
            float pathHintCd = (float)RiftJson.GetNum(p, "pathHintCooldown", 8.0);
            bool teleport = RiftJson.GetBool(p, "lavaReturnTeleport", true);
            Dictionary<long, float> lastLog = new Dictionary<long, float>();
            WaitForSeconds tick = new WaitForSeconds(0.25f);
            // Reads the ash_ascend_2 phase parameters only to learn whether outer stairs are kept
            // or return stairs are counted.
            AshAscend2Skill.Cfg fallCfg = new AshAscend2Skill.Cfg(deck.Owner.PhaseParams("ash_ascend_2"));
            bool outerStairs = fallCfg.KeepOuterStairs || fallCfg.ReturnCount > 0;
            // Accumulates lava time per player, and Step reports when a player has passed
            // delaySec.
            AshP2Math.StayTracker stayTracker = new AshP2Math.StayTracker();
            Dictionary<long, bool> wasSupported = new Dictionary<long, bool>();
            Dictionary<long, float> lastHinted = new Dictionary<long, float>();
            // Holds the last printed path diagnostic, so the line is logged only when one of its
            // values changes.
            string hintDiag = null; // 진단: 상태가 바뀐 때만 출력
            Character boss = deck.Boss;
            ZNetView nview = deck.NView;
            while (!handle.Stop && boss != null && !boss.IsDead() && deck.St.State == MistAscentState.Upper)
            {
                yield return tick;
                // Rechecks Stop and ownership after the wait, so only the current owner moves and
                // damages players.
                if (handle.Stop || nview == null || !nview.IsValid() || !nview.IsOwner()) { yield break; }
                bool lavaOn = deck.St.PoisonOn;
                // World lava height is St.Y0 plus the level evaluated at the current millisecond
                // clock.
                float lavaLevel = deck.St.Y0 + deck.St.PoisonLevel(PlainsSkillCommon.NowMs());
                bool flooded = AshP3Math.RingFlooded(deck.Cfg.IsRing, lavaOn, deck.St.PoisonTo, deck.Cfg.LedgeTop);
                bool hasSummit = Summit(deck) != null;
                List<AscentPiece> pathStarts = PathStarts(deck);
                List<AscentPiece> outer = OuterStarts(deck);
                // When outer stairs apply, path mode needs a summit and at least one path start or
                // outer stair. Otherwise it needs a flooded ring and at least one path start.
                bool pathMode = outerStairs ? hasSummit && (pathStarts.Count > 0 || outer.Count > 0) : flooded && pathStarts.Count > 0;
                // padCount feeds only the diagnostic line.
                int padCount = 0; foreach (AscentPiece pp in deck.St.Pieces) { if (!pp.Removed && pp.Kind == 0 && AshStepPathMath.IsStone(pp.Top, deck.Cfg.LedgeTop)) { padCount++; } }
                string hintDiagNow = "[Rift] 용암 복귀 길(P" + (hasSummit ? 3 : 2) + "): flooded=" + flooded + ", 나선 첫 칸 " + pathStarts.Count + ", 외곽 계단 " + outer.Count + ", 디딤돌 " + padCount
                    + ", pathMode=" + pathMode + ", 용암=" + (lavaOn ? "켜짐" : "꺼짐")
                    + ", 수위목표=" + deck.St.PoisonTo.ToString("0.#") + ", 링모드=" + deck.Cfg.IsRing;
                if (hintDiagNow != hintDiag) { Plugin.Log.LogInfo(hintDiag = hintDiagNow); }
                foreach (Player player in deck.Players())
                {
                    Vector3 pos = player.transform.position;
                    bool supported = deck.St.Supports(deck.Cfg, pos);
                    long id = player.GetPlayerID();
                    bool inLava = AshP2Math.InLava(lavaOn, pos.y, lavaLevel, supported);
                    if (pathMode)
                    {
                        // Stuck is judged from the height above St.Y0 against LedgeTop and
                        // stuckDepth.
                        bool floorStuck = AshP3Math.FloorStuck(pos.y - deck.St.Y0, deck.Cfg.LedgeTop, stuckDepth);
                        bool outerMode = outerStairs && floorStuck && outer.Count > 0; // 갇혔고 외곽 계단이 있으면 외곽 분기
                        List<AscentPiece> starts = outerMode ? outer : pathStarts;
                        // wasOutside is true only on the tick a supported player loses support. In
                        // outer mode, gotOutside stays true on every unsupported tick, so only the
                        // cooldown limits repeat hints.
                        bool wasOutside = wasSupported.TryGetValue(id, out bool outs) && outs && !supported;
                        bool gotOutside = outerMode && !supported && pathHintCd > 0f;
                        // lastHinted stores the time when the next hint is allowed; with
                        // pathHintCd 8, a player gets at most one hint every 8 s.
                        if (pathHint > 0f && starts.Count > 0 && (wasOutside || gotOutside)
                            && Time.time >= (lastHinted.TryGetValue(id, out float coolAt) ? coolAt : 0f))
                        {
                            lastHinted[id] = Time.time + pathHintCd;
                            AscentPiece first = starts[AshP3Math.NearestPathStart(pos.x, pos.z, ToPoints(starts))];
                            // The hint marker sits on top of the nearest start piece, and a
                            // negative duration marks an outer-stairs hint.
                            AshSkillCommon.Evt(nview, AshDeck.PackId(id), AshSummit.EvPathHint, new Vector3(first.X, deck.St.Y0 + first.Top, first.Z),
                                outerMode ? -pathHint : pathHint);
                        }
                        // Recorded for the next tick's step-off check.
                        wasSupported[id] = supported;
                        // In path mode, a player in lava counts as in lava only when sunk to the
                        // floor, so they are not returned before that.
                        inLava &= floorStuck;
                    }
                    // StayTracker로 체류를 정산한 뒤 임계 시간을 넘긴 경우에만 복귀시킨다.
                    if (!stayTracker.Step(id, inLava, 0.25f, delaySec))
                    {
                        continue;
                    }
                    // With teleport off nothing moves, and the skip log is throttled to one line
                    // per player every 5 s.
                    if (!teleport)
                    {
                        float now = Time.time;
                        float last = lastLog.TryGetValue(id, out float t) ? t : 0f;
                        if (now >= last)
                        {
                            lastLog[id] = now + 5f;
                            Plugin.Log.LogInfo("[Rift] 용암 복귀 생략(lavaReturnTeleport=false): player=" + id + ", " + Diag(deck, pos, lavaLevel, supported, lavaOn));
                        }
                        continue;
                    }
                    if (pathMode && pathStarts.Count > 0)
                    {
                        AscentPiece path = pathStarts[AshP3Math.NearestPathStart(pos.x, pos.z, ToPoints(pathStarts))];
                        // The landing point is derived from the nearest start piece, the deck's
                        // flat centre, that piece's radius and margin.
                        AshPoint dest = AshP3Math.PathReturnPoint(new AshPoint(path.X, path.Z), deck.Flat, path.Radius, margin);
                        // Landing height is the larger of the surface height at the point and
                        // DeckY, so the player is never placed below the deck level.
                        Vector3 safeHit = new Vector3(dest.X, Mathf.Max(deck.St.SurfaceWorldY(deck.Cfg, dest.X, dest.Z), deck.DeckY), dest.Z);
                        // Uses the same event 70 as the fallback branch; feather is its duration
                        // value.
                        AshSkillCommon.Evt(nview, AshDeck.PackId(id), 70, safeHit, feather);
                        BoneCycleCommon.HitFlat(boss, nview, player, damage);
                        Plugin.Log.LogInfo("[Rift] 용암 갇힘 복귀: player=" + id + ", (" + pos.x.ToString("0.#") + "," + pos.z.ToString("0.#") + ") -> (" + dest.X.ToString("0.#") + "," + dest.Z.ToString("0.#") + ") " + Diag(deck, pos, lavaLevel, supported, lavaOn));
                        continue;
                    }
                    AscentPiece onlySummit = SummitOnly(deck);
                    // With a summit, the safe point is searched within the disc from 0 to the
                    // summit radius. Without one, it is searched within the ring from RingInner to
                    // RingOuter, limited by the intact rectangles.
                    AshPoint safe = onlySummit != null
                        ? AshP2Math.NearestSafePoint(pos.x, pos.z, deck.Center.x, deck.Center.z, 0f, onlySummit.Radius, margin, null)
                        : AshP2Math.NearestSafePoint(pos.x, pos.z, deck.Center.x, deck.Center.z, deck.RingInner, deck.RingOuter, margin, deck.IntactRects());
                    // The summit landing uses the summit piece's top; the ring landing uses DeckY.
                    float safeY = onlySummit != null ? deck.St.Y0 + onlySummit.Top : deck.DeckY;
                    Vector3 landing = new Vector3(safe.X, safeY, safe.Z);
                    AshSkillCommon.Evt(nview, AshDeck.PackId(id), 70, landing, feather);
                    BoneCycleCommon.HitFlat(boss, nview, player, damage);
                    Plugin.Log.LogInfo("[Rift] 용암 복귀: player=" + id + ", (" + pos.x.ToString("0.#") + "," + pos.z.ToString("0.#") + ") -> (" + safe.X.ToString("0.#") + "," + safe.Z.ToString("0.#") + ") " + Diag(deck, pos, lavaLevel, supported, lavaOn));
                }
            }
        }
    }
}
