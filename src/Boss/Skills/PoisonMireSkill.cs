/*
 * Runs the boss's repeating poison pool attack on the network owner, and supplies the effect
 * helpers that go with it. Run loops and picks a full or a light cast from boss health and the jar
 * ritual state, then hands each cast to Pools. Pools scales the counts by the players in the arena
 * and asks Place for positions. While a jar ritual is active it marks some pools purple, then
 * broadcasts RPCs and deals damage each second from the normal pools only. Place publishes its
 * under-player count through the static LastUnderPlaced, which Pools reads right after the call.
 * PlayWarningEffect and PlayActiveEffect share PurpleSpots so that a purple pool's activation
 * sound is quieter.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using Random = UnityEngine.Random;

namespace Rift.Boss.Skills
{
    internal static class PoisonMireSkill
    {
        /// <summary>이번에 플레이어 발밑에 실제로 깔린 웅덩이 개수.</summary>
        internal static int LastUnderPlaced;
        /// <summary>
        /// Recently warned purple pool positions, each paired with the Time.time after which the
        /// entry may be pruned. PlayWarningEffect fills it and PlayActiveEffect reads it.
        /// </summary>
        private static readonly List<KeyValuePair<Vector3, float>> PurpleSpots
            = new List<KeyValuePair<Vector3, float>>();

        /// <summary>
        /// Edge-to-edge clearance that Place accepts as good enough to stop searching for a filler
        /// position.
        /// </summary>
        private const float PoolGap = 1f;

        /// <summary>
        /// Boss-side loop that casts either a light or a full pool attack, then waits an interval
        /// chosen by the current state.
        /// </summary>
        internal static IEnumerator Run(BossPhaseController owner, Character boss, Dictionary<string, object> p)
        {
            int poolCount = Rift.Config.RiftJson.GetInt(p, "poolCount", 8);
            int underPlayer = Rift.Config.RiftJson.GetInt(p, "underPlayerCount", 0);
            float repeatInterval = (float)Rift.Config.RiftJson.GetNum(p, "repeatInterval", 14);
            string animTriggerName = Rift.Config.RiftJson.GetStr(p, "animTriggerName", "");
            double stopAtHpPercent = Rift.Config.RiftJson.GetNum(p, "stopAtHpPercent", 0);

            float ritualRepeatInterval = (float)Rift.Config.RiftJson.GetNum(p, "ritualRepeatInterval", 6);

            // 체력 낮을 때 — 항아리 예식이 없으면 가벼운 웅덩이로 시전.
            double lightBelowHp = Rift.Config.RiftJson.GetNum(p, "lightBelowHp", 0);

            while (true)
            {
                yield return SwampSkillCommon.WaitPaused(owner, boss);
                // Each pass first waits out pauses, then ends the coroutine for good if the boss
                // is gone, dead, or at or below stopAtHpPercent.
                if (boss == null || boss.IsDead() || boss.GetHealthPercentage() <= stopAtHpPercent) yield break;
                ZNetView bossNview = boss.GetComponent<ZNetView>();
                // Only the ZNetView owner runs the attack; other peers only receive the RPCs that
                // Pools sends.
                if (bossNview == null || !bossNview.IsOwner()) yield break;

                // Light mode needs lightBelowHp above zero, health at or below it, and no active
                // jar ritual. The taunt is skipped both in light mode and during a ritual.
                bool light = lightBelowHp > 0 && boss.GetHealthPercentage() <= lightBelowHp
                             && !owner.Jars.Active;
                if (!owner.Jars.Active && !light)
                    SwampSkillCommon.Taunt(boss, "rift_taunt_mire");

                // The light cast uses its own counts and leaves underPerPlayer false, so
                // lightUnderPlayerCount is a total. The full cast multiplies underPlayerCount by
                // the player count.
                yield return light
                    ? Pools(owner, boss, Rift.Config.RiftJson.GetInt(p, "lightPoolCount", 3), Rift.Config.RiftJson.GetInt(p, "lightUnderPlayerCount", 0), true, animTriggerName)
                    : Pools(owner, boss, poolCount, underPlayer, true, animTriggerName, true);
                // light is always false while the ritual is active, so the ritual interval takes
                // priority, then the light interval, then repeatInterval.
                yield return new WaitForSeconds(owner.Jars.Active ? ritualRepeatInterval : light
                    ? (float)Rift.Config.RiftJson.GetNum(p, "lightRepeatInterval", 22) : repeatInterval);
            }
        }

        /// <summary>독 웅덩이 깔기. count = 플레이어 한 명당 웅덩이 개수.</summary>
        internal static IEnumerator Pools(BossPhaseController owner, Character boss, int count, int underPlayerCount,
            bool castAi, string animTriggerName = "", bool underPerPlayer = false)
        {
            // Tuning comes from the poison_mire phase parameters, not from the caller's
            // dictionary, so light and full casts share radius, timing and damage.
            Dictionary<string, object> p = owner.PhaseParams("poison_mire");
            float radius = (float)Rift.Config.RiftJson.GetNum(p, "radius", 2.5);
            float warningDuration = (float)Rift.Config.RiftJson.GetNum(p, "warningDuration", 3);
            float duration = (float)Rift.Config.RiftJson.GetNum(p, "activeDuration", 8);
            double tickPercent = Rift.Config.RiftJson.GetNum(p, "tickPercentOfMaxHealth", 0.03);
            float checkRadius = (float)Rift.Config.RiftJson.GetNum(p, "arenaCheckRadius", 100);

            ZNetView bossNview = boss != null ? boss.GetComponent<ZNetView>() : null;
            if (bossNview == null || !bossNview.IsOwner()) yield break;

            // Pool counts scale with the players within checkRadius: count 8 with 3 players
            // becomes 24. underPlayerCount 1 becomes 3 only when underPerPlayer is set.
            int playerCount = ArenaPlayerCount.Get(boss, checkRadius);
            int originalCount = count;
            count = count * playerCount;
            if (underPerPlayer)
                underPlayerCount = underPlayerCount * playerCount;
            Plugin.Log.LogInfo($"[Rift] 독 웅덩이 개수: N={playerCount}, {originalCount} -> {count}");

            // 보라 웅덩이 — 항아리 예식.
            PoisonJarState jars = owner.Jars;
            // A giant jar turns its position into an exclusion zone of NoPoolRadius for Place;
            // without one, no zone is passed.
            Vector3? nopool = jars.HasGiantJar ? (Vector3?)jars.GiantJarPos : null;
            List<Vector3> spots = Place(boss, count, underPlayerCount, radius, checkRadius,
                nopool, jars.HasGiantJar ? jars.NoPoolRadius : 0f);
            // This must be read right after Place, which overwrites the static on every call. The
            // first underPlaced entries of spots are the under-player pools.
            int underPlaced = LastUnderPlaced;
            HashSet<int> purpleIdx = new HashSet<int>();
            if (jars.Active)
            {
                // 최소 플레이어 수만큼은 보라 웅덩이가 나온다.
                int want = Mathf.Max(Mathf.CeilToInt(count * (float)Rift.Config.RiftJson.GetNum(p, "purpleRatio", 0.3)),
                    Rift.Config.RiftJson.GetInt(p, "purpleMinPerPlayer", 1) * playerCount);
                int pool = spots.Count - underPlaced;
                // The count is clamped to the filler spots, because Place may return fewer than
                // count. Picks are random without repetition and start at underPlaced, so a pool
                // under a player is never purple.
                want = Mathf.Clamp(want, 0, pool);
                List<int> candidates = new List<int>();
                for (int c = underPlaced; c < spots.Count; c++) candidates.Add(c);
                for (int k = 0; k < want; k++)
                {
                    int at = Random.Range(0, candidates.Count);
                    purpleIdx.Add(candidates[at]);
                    candidates.RemoveAt(at);
                }
            }

            // The cast animation starts before the RPCs and ends after the warning wait.
            BaseAI cast = castAi ? SwampSkillCommon.BeginCast(boss, animTriggerName) : null;
            List<Vector3> normalSpots = new List<Vector3>();
            float now = Time.time;
            for (int i = 0; i < spots.Count; i++)
            {
                Vector3 pos = spots[i];
                if (purpleIdx.Contains(i))
                {
                    // Purple pools are registered with the jar state for their active window, from
                    // now + warning to now + warning + duration. They stay out of normalSpots, so
                    // they deal no damage in this method.
                    bossNview.InvokeRPC(ZNetView.Everybody, "Rift_MirePurple", pos, radius, warningDuration, duration);
                    jars.AddPurplePool(pos, radius, now + warningDuration, now + warningDuration + duration);
                    continue;
                }
                bossNview.InvokeRPC(ZNetView.Everybody, "Rift_MireStart", pos, radius, warningDuration, duration);
                normalSpots.Add(pos);
            }
            if (purpleIdx.Count > 0)
                Plugin.Log.LogInfo($"[Rift] 독 항아리: 보라 웅덩이 {purpleIdx.Count}/{spots.Count}");

            yield return new WaitForSeconds(warningDuration);
            if (cast != null) SwampSkillCommon.EndCast(cast);
            if (boss == null || boss.IsDead()) yield break;

            // Every pool gets the activation RPC, purple ones included.
            foreach (Vector3 pos in spots)
                bossNview.InvokeRPC(ZNetView.Everybody, "Rift_MireActive", pos);

            // 일반 웅덩이만 데미지.
            for (float t = 0; t < duration; t += 1f)
            {
                // Ticks once per second for duration seconds, rounded up: 8 gives 8 ticks and 8.5
                // gives 9. The boss check after each wait cuts the damage short if the boss died.
                yield return new WaitForSeconds(1f);
                if (boss == null || boss.IsDead()) yield break;
                foreach (Player player in Player.GetAllPlayers())
                {
                    if (player == null || player.IsDead()) continue;
                    // The search breaks at the first match, so a player inside several overlapping
                    // normal pools is hit only once per tick.
                    bool inNormal = false;
                    foreach (Vector3 spot in normalSpots)
                    {
                        if (SwampSkillCommon.Horizontal(player.transform.position, spot) <= radius)
                        { inNormal = true; break; }
                    }
                    if (inNormal) SwampSkillCommon.Hit(boss, bossNview, player, tickPercent);
                }
            }
        }

        /// <summary>웅덩이 위치. 아레나 중심에서 30m 안으로 모으고, underPlayerCount만큼 플레이어 발밑에 깐 뒤 나머지는 겹치지 않게 채운다.
        /// LastUnderPlaced에 플레이어 발밑에 실제로 깔린 개수가 남는다.</summary>
        internal static List<Vector3> Place(Character boss, int count, int underPlayerCount, float radius, float checkRadius,
            Vector3? noPoolCenter = null, float noPoolRadius = 0f)
        {
            // The exclusion distance adds the pool radius so a pool's edge stays out of the zone.
            // NoPoolRadius 4 with radius 2.5 rejects centres closer than 6.5.
            bool hasExcl = noPoolCenter.HasValue;
            Vector3 excl = hasExcl ? noPoolCenter.Value : Vector3.zero;
            float exclR = noPoolRadius + radius;
            Vector3 center = boss.transform.position;
            List<Player> players = new List<Player>();
            foreach (Player player in Player.GetAllPlayers())
            {
                if (player == null || player.IsDead()) continue;
                // A player counts only if alive and within checkRadius of the boss by full 3D
                // distance.
                if (Vector3.Distance(player.transform.position, center) > checkRadius) continue;
                players.Add(player);
            }
            // 가장 가까운 아레나 찾기
            Rift.Arena.ArenaLifecycleComponent arena = null;
            float bestDist = float.MaxValue;
            foreach (Rift.Arena.ArenaLifecycleComponent comp in Rift.Arena.ArenaLifecycleComponent.Active)
            {
                // While FieldStage.Has(boss) is true, every arena is skipped, so arena stays null
                // and the boss position becomes the clamp centre.
                if (comp == null || FieldStage.Has(boss)) continue;
                float dist = SwampSkillCommon.Horizontal(comp.transform.position, center);
                if (dist < bestDist) { bestDist = dist; arena = comp; }
            }
            Vector3 arenaCenter = arena != null ? arena.transform.position : center;
            // The default limit max(0, 30 - radius) keeps a whole pool within 30 of the arena
            // centre, for example 27.5 for radius 2.5. FieldStage.Limit also receives whether an
            // arena was found.
            float maxDist = FieldStage.Limit(boss, arena != null, Mathf.Max(0, 30f - radius), radius);

            List<Vector3> result = new List<Vector3>();
            List<Player> leftover = new List<Player>(players);
            // Under-player pools use distinct random players. A spot inside the exclusion zone is
            // dropped without trying another player but still uses up a slot, so fewer than
            // underPlayerCount may be placed. These spots are not clamped to the arena.
            for (int i = 0; i < underPlayerCount && leftover.Count > 0; i++)
            {
                int idx = Random.Range(0, leftover.Count);
                Vector3 spot = leftover[idx].transform.position;
                leftover.RemoveAt(idx);
                // 예외 구역 안이면 그 자리는 버린다.
                if (hasExcl && SwampSkillCommon.Horizontal(spot, excl) < exclR) continue;
                result.Add(spot);
            }
            // Records the real under-player count before the filler pools are appended after those
            // spots.
            LastUnderPlaced = result.Count;

            List<Vector3> anchors = new List<Vector3> { boss.transform.position };
            foreach (Player player in players) anchors.Add(player.transform.position);

            // 보스와 플레이어 주변에 겹치지 않게 남은 pool 채우기
            for (int i = result.Count; i < count; i++)
            {
                // Filler pools cycle through the boss and the listed players as anchors, starting
                // from the index just after the under-player pools.
                Vector3 anchor = anchors[i % anchors.Count];
                Vector3 best = anchor;
                float bestScore = float.MinValue;
                bool found = false;

                for (int attempt = 0; attempt < 30; attempt++)
                {
                    float angle = Random.value * Mathf.PI * 2;
                    // Candidates lie 2.2 to 5 radii from the anchor, which is 5.5 to 12.5 for
                    // radius 2.5. Each is then pulled back inside maxDist of the arena centre and
                    // keeps the anchor's height.
                    float dist = Random.Range(radius * 2.2f, radius * 5f);
                    Vector3 candidate = anchor + new Vector3(Mathf.Cos(angle) * dist, 0, Mathf.Sin(angle) * dist);

                    // 아레나 범위로 클램프
                    Vector2 v = new Vector2(candidate.x - arenaCenter.x, candidate.z - arenaCenter.z);
                    if (v.magnitude > maxDist) v = v.normalized * maxDist;
                    candidate = new Vector3(arenaCenter.x + v.x, anchor.y, arenaCenter.z + v.y);

                    if (hasExcl && SwampSkillCommon.Horizontal(candidate, excl) < exclR) continue;

                    float nearest = float.MaxValue;
                    // The score is the smallest edge gap to existing pools, meaning centre
                    // distance minus two radii. With no pools yet it stays float.MaxValue, so the
                    // first candidate is taken at once.
                    foreach (Vector3 existing in result) nearest = Mathf.Min(nearest, SwampSkillCommon.Horizontal(candidate, existing) - radius * 2f);
                    if (nearest > bestScore) { bestScore = nearest; best = candidate; found = true; }
                    // The first candidate with at least PoolGap clearance ends the search.
                    // Otherwise the best of 30 is kept even if it overlaps. If every attempt fell
                    // in the exclusion zone the pool is skipped, so the list can be shorter than
                    // count.
                    if (nearest >= PoolGap) break;
                }
                if (found) result.Add(best);
            }

            return result;
        }

        /// <summary>예고 이펙트와 경고음. 보라 웅덩이는 발동 소리 구분을 위해 잠시 기억한다.</summary>
        internal static GameObject PlayWarningEffect(MonoBehaviour host, Vector3 pos, float radius, float warning, float active, bool purple = false)
        {
            GameObject marker = Rift.VFX.SwampVFX.CreateMire(host, pos, radius, warning, active, purple);
            Rift.Audio.SwampAudio.PlayMireWarning(pos, warning);
            if (purple)
            {
                // Expired entries are pruned before adding. Each entry lives until two seconds
                // past the warning, so the activation lookup still finds it.
                PurpleSpots.RemoveAll(s => Time.time > s.Value);
                PurpleSpots.Add(new KeyValuePair<Vector3, float>(pos, Time.time + warning + 2f));
            }
            return marker;
        }

        /// <summary>발동 순간의 소리. 보라 웅덩이는 작게 낸다.</summary>
        internal static void PlayActiveEffect(Vector3 pos)
        {
            // Matches a remembered purple spot within 0.1 (squared distance under 0.01) and passes
            // 0.3 instead of 1 to the activation sound.
            bool purple = PurpleSpots.Exists(s => (s.Key - pos).sqrMagnitude < 0.01f);
            Rift.Audio.SwampAudio.PlayMireActivate(pos, purple ? 0.3f : 1f);
        }
    }
}
