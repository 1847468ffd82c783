/*
 * Shared helpers for the mist boss skills. It provides a process-wide id counter, owner-only
 * taunts, and the "Rift_MistEvt" broadcast that every skill uses for its visual events. It also
 * has run guards, waits that end as soon as the boss can no longer act, player gathering around
 * the arena, diagnostic logging and two random placement routines. Skill coroutines call CanRun
 * before each step and again after each wait, because Wait and WaitRaid end the same way whether
 * time ran out or the guard failed. Placement returns horizontal points at a fixed height and
 * leaves spawning to the caller.
 */
using System;
using System.Collections.Generic;
using Rift.Arena;
using Rift.Config;
using UnityEngine;

namespace Rift.Boss.Skills;

internal static class MistSkillCommon
{
    /// <summary>
    /// Shared by every caller of NextId, so event and light ids do not repeat within a process; the
    /// pre-increment makes the first id 1.
    /// </summary>
    private static int _nextId;
    private const int PlaceTries = 40;
    /// <summary>
    /// One cached yield object reused by every WaitRaid loop, so polling happens four times a
    /// second.
    /// </summary>
    private static readonly WaitForSeconds RaidPoll = new(0.25f);
    internal static int NextId() => ++_nextId;

    /// <summary>
    /// Shown only on the peer that owns the boss's network view; a null boss or a missing view
    /// shows nothing.
    /// </summary>
    internal static void Taunt(Character boss, string key)
    {
        ZNetView view = boss != null ? boss.GetComponent<ZNetView>() : null;
        if (view != null && view.IsOwner()) DamageText.instance?.ShowText(DamageText.TextType.Bonus, boss.transform.position + Vector3.up * 5f, Rift.Util.RiftMistTexts.Get(key), false);
    }
    internal static void TauntLong(Character boss, string key)
    {
        ZNetView view = boss != null ? boss.GetComponent<ZNetView>() : null;
        if (view != null && view.IsOwner()) Rift.VFX.RiftCenterBanner.ShowHead(boss.transform, Vector3.up * 5f, Rift.Util.RiftMistTexts.Get(key), 3.5f);
    }
    /// <summary>
    /// Sends the id, the event type code, a position and one float to all peers; nothing is sent
    /// when the view is missing or invalid.
    /// </summary>
    internal static void Evt(ZNetView nview, int id, int type, Vector3 pos, float f)
    {
        if (nview != null && nview.IsValid()) nview.InvokeRPC(ZNetView.Everybody, "Rift_MistEvt", id, type, pos, f);
    }
    /// <summary>
    /// True only for a living boss whose health fraction is strictly above stopAtHpPercent and
    /// whose view this peer owns; with a stop value of 0.3, health at exactly 0.3 already stops the
    /// skill.
    /// </summary>
    internal static bool CanRun(Character boss, double stopAtHpPercent)
    {
        return !(boss == null || boss.IsDead() || boss.GetHealthPercentage() <= stopAtHpPercent) && boss.GetComponent<ZNetView>() is ZNetView view && view != null && view.IsOwner();
    }
    /// <summary>
    /// Adds up frame time, so a 2-second wait ends on the first frame where the sum reaches 2; it
    /// exits early when CanRun fails, so the caller has to check CanRun again.
    /// </summary>
    internal static System.Collections.IEnumerator Wait(Character boss, float seconds, double stopAtHpPercent)
    {
        for (float t = 0f; t < seconds; t += Time.deltaTime)
        {
            if (!CanRun(boss, stopAtHpPercent)) yield break;
            yield return null;
        }
    }
    /// <summary>
    /// Polls every 0.25 s until the raid flag clears, the controller is gone or CanRun fails.
    /// </summary>
    internal static System.Collections.IEnumerator WaitRaid(BossPhaseController owner, Character boss, double stopAtHpPercent)
    {
        while (owner != null && owner.RaidActive && CanRun(boss, stopAtHpPercent)) yield return RaidPoll;
    }
    /// <summary>
    /// With an arena, a player counts when horizontally within FloorRadius plus 2 m of the arena
    /// centre; without one, the 3D distance to the boss is tested against fallbackRadius, so the
    /// boss transform is read in that case.
    /// </summary>
    internal static List<Player> ArenaPlayers(Character boss, ArenaLifecycleComponent arena, float fallbackRadius)
    {
        // FloorRadius 안의 살아 있는 플레이어만
        List<Player> list = new();
        foreach (Player player in Player.GetAllPlayers())
        {
            if (player == null || player.IsDead()) continue;
            if (arena != null)
            {
                if (SwampSkillCommon.Horizontal(player.transform.position, arena.transform.position) > arena.FloorRadius + 2f) continue;
            }
            else if (Vector3.Distance(player.transform.position, boss.transform.position) > fallbackRadius) continue;
            list.Add(player);
        }
        return list;
    }

    // 증발 등으로 한 페이즈 코루틴이 도중에 끊길 때 — 원인을 더는 묻지 않도록 구체 상태를 한 줄 남김
    internal static void LogCoordinatorEnd(int phase, Character boss, double stopAtHp)
    {
        // The dash placeholders stay when the boss is null; health is printed with three decimals
        // so it can be compared with the stop value.
        string bossState; string hp = "-"; string owner = "-";
        if (boss == null) bossState = "null";
        else
        {
            bossState = boss.IsDead() ? "사망" : "생존";
            hp = boss.GetHealthPercentage().ToString("0.000");
            ZNetView v = boss.GetComponent<ZNetView>();
            owner = v != null ? v.IsOwner().ToString() : "ZNetView없음";
        }
        Plugin.Log.LogWarning($"[Rift] 안개 {phase}페이즈 코디네이터 종료: 보스={bossState}, 체력={hp}, 정지체력={stopAtHp:0.000}, IsOwner={owner}");
    }
    /// <summary>
    /// Logs a single warning once a run of empty-arena ticks has lasted more than 10 seconds;
    /// calling Reset when players are back starts a fresh clock, so a later gap can warn again.
    /// </summary>
    internal sealed class NoPlayerWatch
    {
        /// <summary>
        /// -1 marks that no empty stretch is being timed.
        /// </summary>
        private float _since = -1f;
        private bool _warned;
        internal void Reset() { _since = -1f; _warned = false; }
        internal void Tick(int phase, Character boss, ArenaLifecycleComponent arena, float fallbackRadius)
        {
            if (_since < 0f) _since = Time.time;
            if (_warned || Time.time - _since <= 10f) return;
            _warned = true;
            int total = Player.GetAllPlayers().Count;
            // With an arena present, the boss transform is read for the distance.
            string where = arena == null ? "아레나 없음" : $"아레나 있음, 보스와 거리={SwampSkillCommon.Horizontal(arena.transform.position, boss.transform.position):0.0}, FloorRadius={arena.FloorRadius:0.0}";
            Plugin.Log.LogWarning($"[Rift] 안개 {phase}페이즈 사이클 대기: 아레나 플레이어 0명이 10초 넘게 이어짐 (전체 플레이어 {total}명, {where}, 대체 반경={fallbackRadius:0})");
        }
    }

    // minBossDistance — 보스 기준 최소 거리. keepAway — 이 점들과도 keepAwayDist 이상 띄움(최초 단계에만 적용).
    // hardAvoid — 단계와 상관없이 지키려는 최소 간격(스폰 사이클 교차 방지용).
    internal static List<Vector3> Place(Vector3 center, float limit, int count, float minSep, Vector3 bossPos, float minBossDistance, IList<Vector3> keepAway, float keepAwayDist, IList<Vector3> hardAvoid = null, float hardAvoidDist = 0f)
    {
        // Always returns exactly count points (none for count ≤ 0), all at center.y and within
        // limit of center horizontally.
        List<Vector3> result = new();
        limit = Mathf.Max(1f, limit);
        for (int i = 0; i < count; i++)
        {
            Vector3 pos = center;
            bool ok = false;
            // Stage 0 uses the full minSep and keepAway; stages 1 and 2 halve the spacing (minSep
            // 6 becomes 3) and drop keepAway. minBossDistance and hardAvoid hold in every stage,
            // with 40 tries each and 120 in all.
            for (int stage = 0; stage < 3 && !ok; stage++)
            {
                float minD = stage >= 1 ? minSep * 0.5f : minSep;
                bool avoidAnchors = stage == 0;
                for (int t = 0; t < PlaceTries; t++)
                {
                    Vector2 r = UnityEngine.Random.insideUnitCircle * limit;
                    Vector3 cand = new(center.x + r.x, center.y, center.z + r.y);
                    if (SwampSkillCommon.Horizontal(cand, bossPos) < minBossDistance) continue;
                    if (hardAvoid != null && TooCloseToAll(cand, hardAvoid, hardAvoidDist)) continue;
                    if (TooCloseToAll(cand, result, minD)) continue;
                    if (avoidAnchors && keepAway != null && TooCloseToAll(cand, keepAway, keepAwayDist)) continue;
                    pos = cand; ok = true; break;
                }
            }
            // When all stages fail, up to 40 more samples honour only hardAvoid; if none does, the
            // last sample is used anyway, so a point is always added.
            if (!ok)
            {
                for (int t = 0; t < PlaceTries; t++)
                {
                    Vector2 r = UnityEngine.Random.insideUnitCircle * limit;
                    pos = new Vector3(center.x + r.x, center.y, center.z + r.y);
                    if (hardAvoid == null || !TooCloseToAll(pos, hardAvoid, hardAvoidDist)) break;
                }
            }
            result.Add(pos);
        }
        return result;
    }

    // ── 스왑 시계 배치 — 앵커 플레이어가 보는 방향을 12시로 두고 시계 방위(30°씩)로 dMin~dMax 떨어진 곳에 스폰 ──
    // anchors: 살아 있는 플레이어 / hours: 쓸 방위(섞어서 차례로 사용)
    // 간격을 지키는 후보가 없으면 기존 배치와 가장 멀리 떨어진 후보로 대신한다
    internal static List<Vector3> PlaceByClock(IList<Player> anchors, IList<int> hours, int count, float dMin, float dMax, Vector3 arenaCenter, float limit, float radius)
    {
        List<Vector3> result = new();
        if (anchors == null || anchors.Count == 0 || hours == null || hours.Count == 0) return result;

        // Fisher–Yates shuffle of a copy, so the caller's hours list is untouched; each point
        // takes the next shuffled hour, wrapping around when count exceeds the list.
        List<int> order = new(hours);
        for (int i = order.Count - 1; i > 0; i--) { int j = UnityEngine.Random.Range(0, i + 1); (order[i], order[j]) = (order[j], order[i]); }
        // Two radii plus half a metre, so a radius of 1.5 gives 3.5 m.
        float minSep = radius * 2f + 0.5f;
        limit = Mathf.Max(1f, limit);
        // Starts at a random anchor, then goes round-robin through the anchors for each further
        // point.
        int offset = UnityEngine.Random.Range(0, anchors.Count);
        for (int i = 0; i < count; i++)
        {
            Player anchor = anchors[(offset + i) % anchors.Count];
            Vector3 head = Vector3.ProjectOnPlane(anchor.transform.forward, Vector3.up);
            // A facing that is close to vertical has no usable flat direction, so world forward
            // stands in.
            head = head.sqrMagnitude > 1e-4f ? head.normalized : Vector3.forward;
            // Rotating about up by 30° per hour turns clockwise as seen from above: hour 0 is
            // straight ahead, 3 is the anchor's right and 6 is behind.
            Vector3 dir = Quaternion.AngleAxis(30f * order[i % order.Count], Vector3.up) * head;

            Vector3 fallback = arenaCenter;
            float fallbackGap = -1f;
            Vector3 farthestSpaced = arenaCenter;
            float farthestSpacedGap = -1f;
            for (int t = 0; t < PlaceTries; t++)
            {
                Vector3 raw = anchor.transform.position + dir * UnityEngine.Random.Range(dMin, dMax);
                Vector3 pos = MountainSkillCommon.ClampInside(new Vector3(raw.x, arenaCenter.y, raw.z), arenaCenter, limit);

                float minGap = float.MaxValue;
                foreach (Vector3 o in result) minGap = Mathf.Min(minGap, SwampSkillCommon.Horizontal(pos, o));
                // The first point has no earlier points, so its minGap stays float.MaxValue and
                // every candidate counts as spaced.
                if (minGap >= minSep)
                {
                    // 충분히 떨어진 후보 중 앵커 플레이어에게서 가장 먼 곳
                    float headGap = SwampSkillCommon.Horizontal(pos, anchor.transform.position);
                    if (headGap > farthestSpacedGap) { farthestSpaced = pos; farthestSpacedGap = headGap; }
                }
                if (minGap > fallbackGap) { fallback = pos; fallbackGap = minGap; }
            }
            // A spaced candidate wins if any was found; otherwise the candidate with the largest
            // nearest gap is used.
            result.Add(farthestSpacedGap >= 0f ? farthestSpaced : fallback);
        }
        return result;
    }

    /// <summary>
    /// True when pos lies within dist of any point in others; an empty list gives false.
    /// </summary>
    private static bool TooCloseToAll(Vector3 pos, IList<Vector3> others, float dist) { foreach (Vector3 o in others) if (SwampSkillCommon.Horizontal(pos, o) < dist) return true; return false; }
}
