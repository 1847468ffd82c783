/*
 * Shared helpers for the mist boss skills: an id counter, owner-gated run checks and waits, a
 * broadcast wrapper for the visual RPC, arena player lookup, diagnostic logs, and two random
 * placement routines. CanRun is the common gate, and Wait and WaitRaid stop as soon as it fails.
 * Place returns exactly count positions, while PlaceByClock returns count positions or an empty
 * list when it has no anchors or hours. Distances in the placement code are horizontal, through
 * SwampSkillCommon.Horizontal.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace Rift.Boss.Skills
{
    // 안개 보스 스킬 공용 도우미. 연출 RPC는 모두 "Rift_MistEvt"로 보낸다.
    internal static class MistSkillCommon
    {
        /// <summary>
        /// One counter serves all skills, pre-incremented so the first id is 1. Screams, lights,
        /// waves and stuns therefore never share an id within a run of the process.
        /// </summary>
        private static int _nextId;
        private const int PlaceTries = 40;
        internal static int NextId() => ++_nextId;

        // 보스 머리 위에 대사를 띄운다(보스 소유자에서만).
        internal static void Taunt(Character boss, string key)
        {
            // The text is shown locally and only on the peer that owns the boss.
            var z = boss != null ? boss.GetComponent<ZNetView>() : null;
            if (z != null && z.IsOwner())
                DamageText.instance?.ShowText(DamageText.TextType.Bonus,
                    boss.transform.position + Vector3.up * 5f, Util.RiftMistTexts.Get(key));
        }

        /// <summary>
        /// Broadcasts id, type, position and one float to every peer. What the float means depends
        /// on the event type.
        /// </summary>
        internal static void Evt(ZNetView nview, int id, int type, Vector3 pos, float f)
        {
            // 연출용이라 nview가 없거나 무효면 조용히 건너뛴다
            if (nview != null && nview.IsValid())
                nview.InvokeRPC(ZNetView.Everybody, "Rift_MistEvt", id, type, pos, f);
        }

        /// <summary>
        /// CanRun is false when the boss is missing or dead, when its health is at or below the
        /// threshold (exactly equal already stops), or when this peer is not the owner.
        /// </summary>
        internal static bool CanRun(Character boss, double stopAtHpPercent)
        {
            if (boss == null || boss.IsDead() || boss.GetHealthPercentage() <= stopAtHpPercent)
                return false;
            var z = boss.GetComponent<ZNetView>();
            return z != null && z.IsOwner();
        }

        // Time.deltaTime으로 seconds만큼 기다리고, 그 사이 CanRun이 깨지면 바로 끝낸다.
        internal static IEnumerator Wait(Character boss, float seconds, double stopAtHpPercent)
        {
            // Time is summed from frame deltas and CanRun is checked each frame. If seconds is
            // zero or less, Wait returns at once with no check.
            for (float t = 0f; t < seconds; t += Time.deltaTime)
            {
                if (!CanRun(boss, stopAtHpPercent)) yield break;
                yield return null;
            }
        }

        /// <summary>
        /// One cached WaitForSeconds instance is reused for every poll.
        /// </summary>
        private static readonly WaitForSeconds RaidPoll = new WaitForSeconds(0.25f);

        // owner.RaidActive가 켜져 있는 동안 0.25초 간격으로 기다린다.
        internal static IEnumerator WaitRaid(BossPhaseController owner, Character boss, double stopAtHpPercent)
        {
            // Returns immediately if owner is null or no raid is active.
            while (owner != null && owner.RaidActive && CanRun(boss, stopAtHpPercent))
                yield return RaidPoll;
        }

        /// <summary>
        /// With an arena, the test is horizontal distance to the arena centre within FloorRadius +
        /// 2. Without one, it is full 3D distance to the boss within fallbackRadius, so height
        /// counts only in that case.
        /// </summary>
        internal static List<Player> ArenaPlayers(Character boss, Rift.Arena.ArenaLifecycleComponent arena, float fallbackRadius)
        {
            var list = new List<Player>();
            foreach (var pl in Player.GetAllPlayers())
            {
                if (pl == null || pl.IsDead()) continue;
                if (arena != null)
                {
                    if (SwampSkillCommon.Horizontal(pl.transform.position, arena.transform.position)
                        > arena.FloorRadius + 2f) continue;
                }
                else if (Vector3.Distance(pl.transform.position, boss.transform.position) > fallbackRadius) continue;
                list.Add(pl);
            }
            return list;
        }

        // 코디네이터 종료 원인 로그.
        internal static void LogCoordinatorEnd(int phase, Character boss, double stopAtHp)
        {
            // The HP and owner fields stay "-" when the boss is null.
            string bossState, hpState = "-", ownerState = "-";
            if (boss == null) bossState = "null";
            else
            {
                bossState = boss.IsDead() ? "사망" : "생존";
                hpState = boss.GetHealthPercentage().ToString("0.000");
                var z = boss.GetComponent<ZNetView>();
                ownerState = z != null ? z.IsOwner().ToString() : "ZNetView없음";
            }
            Plugin.Log.LogWarning($"[Rift] 안개 {phase}페이즈 코디네이터 종료: 보스={bossState}, 체력={hpState}, 정지체력={stopAtHp:0.000}, IsOwner={ownerState}");
        }

        // 아레나 플레이어가 없는 상태가 10초 넘게 이어지면 한 번 경고를 남긴다.
        internal sealed class NoPlayerWatch
        {
            /// <summary>
            /// _since &lt; 0 means no window is running. The first Tick starts one, and after more
            /// than 10 s it warns once; Reset clears both fields so a later stretch can warn again.
            /// </summary>
            private float _since = -1f;
            private bool _warned;

            internal void Reset()
            {
                _since = -1f;
                _warned = false;
            }

            internal void Tick(int phase, Character boss, Rift.Arena.ArenaLifecycleComponent arena, float fallbackRadius)
            {
                if (_since < 0f) _since = Time.time;
                if (_warned || Time.time - _since <= 10f) return;
                _warned = true;
                int all = Player.GetAllPlayers().Count;
                string ctx = arena == null ? "아레나 없음"
                    : $"아레나 있음, 보스와 거리={SwampSkillCommon.Horizontal(arena.transform.position, boss.transform.position):0.0}, FloorRadius={arena.FloorRadius:0.0}";
                Plugin.Log.LogWarning($"[Rift] 안개 {phase}페이즈 사이클 대기: 아레나 플레이어 0명이 10초 넘게 이어짐 (전체 플레이어 {all}명, {ctx}, 대체 반경={fallbackRadius:0})");
            }
        }

        // 중심에서 반경 limit 이내, 서로 minSep 이상, 보스에서 minBossDistance 이상,
        // keepAway 위치에서 keepAwayDist 이상(첫 시도에만 적용)인 자리를 고른다.
        // 두 번째 시도부터는 minSep를 절반으로 줄이고, 그래도 없으면 무작위 자리로
        // 떨어진다. hardAvoid(거리 hardAvoidDist)는 마지막 폴백에서도 가능한 한 지킨다.
        internal static List<Vector3> Place(Vector3 center, float limit, int count, float minSep,
            Vector3 bossPos, float minBossDistance, IList<Vector3> keepAway, float keepAwayDist,
            IList<Vector3> hardAvoid = null, float hardAvoidDist = 0f)
        {
            // For each slot there are up to 3 attempts of 40 random points. Attempt 0 uses full
            // minSep plus keepAway, and attempts 1 and 2 use minSep / 2 (for example 6 becomes 3)
            // and ignore keepAway. The boss distance and hardAvoid rules hold throughout. The last
            // fallback ignores everything except hardAvoid, and if all 40 tries fail it keeps the
            // 40th point. The result has count entries, or none when count is 0 or less.
            var result = new List<Vector3>();
            limit = Mathf.Max(1f, limit);
            for (int i = 0; i < count; i++)
            {
                var best = center;
                bool ok = false;
                for (int attempt = 0; attempt < 3 && !ok; attempt++)
                {
                    float sep = attempt >= 1 ? minSep * 0.5f : minSep;
                    bool useKeepAway = attempt == 0;
                    for (int t = 0; t < PlaceTries; t++)
                    {
                        // Points are drawn uniformly over a disc of radius limit and placed at
                        // center.y.
                        var c = Random.insideUnitCircle * limit;
                        var pos = new Vector3(center.x + c.x, center.y, center.z + c.y);
                        if (SwampSkillCommon.Horizontal(pos, bossPos) < minBossDistance) continue;
                        if (hardAvoid != null && TooClose(pos, hardAvoid, hardAvoidDist)) continue;
                        if (TooClose(pos, result, sep)) continue;
                        if (useKeepAway && keepAway != null && TooClose(pos, keepAway, keepAwayDist)) continue;
                        best = pos; ok = true; break;
                    }
                }
                if (!ok)
                {
                    for (int t = 0; t < PlaceTries; t++)
                    {
                        var c = Random.insideUnitCircle * limit;
                        best = new Vector3(center.x + c.x, center.y, center.z + c.y);
                        if (hardAvoid == null || !TooClose(best, hardAvoid, hardAvoidDist)) break;
                    }
                }
                result.Add(best);
            }
            return result;
        }

        // 닻 플레이어가 바라보는 방향을 기준으로 hours(30° 단위) 방향, dMin~dMax 거리에
        // 자리를 고르고 아레나 안으로 밀어넣는다. 다른 자리와 minDist 이상 떨어진 후보
        // 가운데 닻에서 가장 먼 것을 고르고, 없으면 다른 자리와 가장 먼 후보를 쓴다.
        internal static List<Vector3> PlaceByClock(IList<Player> anchors, IList<int> hours,
            int count, float dMin, float dMax, Vector3 arenaCenter, float limit, float radius)
        {
            // The hours are shuffled with Fisher-Yates and reused modulo their count when count is
            // larger. Anchors rotate from a random starting index.
            var result = new List<Vector3>();
            if (anchors == null || anchors.Count == 0 || hours == null || hours.Count == 0) return result;
            var order = new List<int>(hours);
            for (int i = order.Count - 1; i > 0; i--)
            {
                int j = Random.Range(0, i + 1);
                (order[i], order[j]) = (order[j], order[i]);
            }
            // Two radii plus 0.5, so a radius of 1 gives a minimum gap of 2.5.
            float minDist = radius * 2f + 0.5f;
            limit = Mathf.Max(1f, limit);
            int start = Random.Range(0, anchors.Count);
            for (int i = 0; i < count; i++)
            {
                var anchor = anchors[(start + i) % anchors.Count];
                var fwd = Vector3.ProjectOnPlane(anchor.transform.forward, Vector3.up);
                // A forward vector pointing almost straight up or down has no horizontal part, so
                // world forward is used instead.
                fwd = fwd.sqrMagnitude > 0.0001f ? fwd.normalized : Vector3.forward;
                // Each hour turns the facing by 30 degrees about the up axis, so hour 3 gives 90
                // degrees.
                var dir = Quaternion.AngleAxis(30f * order[i % order.Count], Vector3.up) * fwd;
                Vector3 fallback = arenaCenter;
                float best = -1f;
                Vector3 pickedHidden = arenaCenter;
                float bestHidden = -1f;
                for (int a = 0; a < PlaceTries; a++)
                {
                    var raw = anchor.transform.position + dir * Random.Range(dMin, dMax);
                    // Each candidate is set to the arena floor height and passed through
                    // ClampInside with arenaCenter and limit.
                    var p = MountainSkillCommon.ClampInside(new Vector3(raw.x, arenaCenter.y, raw.z), arenaCenter, limit);
                    float nearestOcc = float.MaxValue;
                    // For the first slot result is empty, so nearestOcc stays at MaxValue and
                    // every candidate qualifies.
                    foreach (var o in result) nearestOcc = Mathf.Min(nearestOcc, SwampSkillCommon.Horizontal(p, o));
                    if (nearestOcc >= minDist)
                    {
                        float toAnchor = SwampSkillCommon.Horizontal(p, anchor.transform.position);
                        if (toAnchor > bestHidden)
                        {
                            pickedHidden = p;
                            bestHidden = toAnchor;
                        }
                    }
                    if (nearestOcc > best)
                    {
                        fallback = p;
                        best = nearestOcc;
                    }
                }
                // Among candidates at least minDist from earlier picks, the one farthest from the
                // anchor wins. Otherwise the candidate farthest from its nearest earlier pick is
                // used.
                result.Add(bestHidden >= 0f ? pickedHidden : fallback);
            }
            return result;
        }

        /// <summary>
        /// A strictly smaller distance counts as too close, and an empty list is never too close.
        /// </summary>
        private static bool TooClose(Vector3 pos, IList<Vector3> others, float dist)
        {
            foreach (var o in others)
                if (SwampSkillCommon.Horizontal(pos, o) < dist) return true;
            return false;
        }
    }
}
