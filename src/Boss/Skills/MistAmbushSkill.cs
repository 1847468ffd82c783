/*
 * Runs one fog ambush round as a coroutine and provides the seeker summoning helpers used around
 * it. RunOnce reads its tuning from the parameter dictionary and places one real phantom and
 * fakeCount fake phantoms near the players. It announces them through MistSkillCommon.Evt and then
 * polls every 0.2 s: players who come near dispel fakes, and the round ends when the real phantom
 * is reached or the search time runs out. During the round, spore clouds are placed next to each
 * player in turn. Every cloud is registered in the owner's shared Clouds state, so later
 * placements avoid it, and it gets a damage coroutine and an expiry coroutine on the owner.
 * SummonCycleSeekers and SummonTopUp scale seeker counts by the number of arena players and cap
 * them against CountAliveSeekers before spawning through SpawnSeekers.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using BepInEx;
using Jotunn.Managers;
using UnityEngine;
using Rift.Arena;
using Rift.Boss;
using Rift.Config;

namespace Rift.Boss.Skills
{
    // Fog ambush: the boss hides among phantoms placed around the players. Walking up to a fake
    // dispels it; reaching the real one, or running out of search time, ends the ambush. Meanwhile
    // seekers are summoned and spore clouds keep appearing near the players in turn.
    internal static class MistAmbushSkill
    {
        /// <summary>
        /// Used both to look up the spawn prefab and to recognise live seekers by prefab name in
        /// CountAliveSeekers, so the two always refer to the same creature.
        /// </summary>
        private const string SeekerPrefab = "Seeker";
        /// <summary>
        /// PhantomPlayerMin is both the lower bound of a phantom's random distance from its anchor
        /// player and the minimum gap PlacePhantoms tries to keep from every player. CloudMargin is
        /// extra spacing added between cloud edges.
        /// </summary>
        private const float PhantomPlayerMin = 5f, PhantomPlayerMax = 10f, PhantomSeparation = 5f, CloudMargin = 0.5f;
        /// <summary>
        /// If CanRun fails or no players are in the arena, this returns at once and nothing is
        /// spawned. Otherwise the finally block closes every phantom not yet dispelled with value
        /// 3, including when the loop breaks on CanRun or the coroutine is stopped from outside.
        /// quietSummon only turns off the flash on this round's seekers.
        /// </summary>
        internal static IEnumerator RunOnce(BossPhaseController owner, Character boss,
            Dictionary<string, object> p, float arenaCheckRadius, double stopAtHpPercent, bool quietSummon = false)
        {
            int fakeCount = Mathf.Max(0, RiftJson.GetInt(p, "fakeCount", 6));
            float edgeMargin = (float)RiftJson.GetNum(p, "edgeMargin", 3);
            float foundRadius = (float)RiftJson.GetNum(p, "foundRadius", 4);
            // Clamped to at least 1 s, so the round always has a time limit.
            float searchMax = Mathf.Max(1f, (float)RiftJson.GetNum(p, "searchMaxSeconds", 90));
            float cloudInterval = Mathf.Max(0.5f, (float)RiftJson.GetNum(p, "cloudInterval", 3));
            float cloudLife = Mathf.Max(1f, (float)RiftJson.GetNum(p, "cloudLifeSeconds", 120));
            float cloudRadius = (float)RiftJson.GetNum(p, "cloudRadius", 3);
            float aroundMin = (float)RiftJson.GetNum(p, "aroundMin", 3);
            // Raised to aroundMin when configured lower, so the random cloud distance range is
            // never inverted. summonMax below follows the same rule.
            float aroundMax = Mathf.Max(aroundMin, (float)RiftJson.GetNum(p, "aroundMax", 8));
            double tickPercent = RiftJson.GetNum(p, "tickPercentOfMaxHealth", 0.04);
            float tickInterval = Mathf.Max(0.2f, (float)RiftJson.GetNum(p, "tickInterval", 1));
            float contactHeight = (float)RiftJson.GetNum(p, "contactHeight", 2.5);
            int seekerCount = Mathf.Max(0, RiftJson.GetInt(p, "summonSeekerCount", 2));
            float summonMin = (float)RiftJson.GetNum(p, "summonMinDistance", 6);
            float summonMax = Mathf.Max(summonMin, (float)RiftJson.GetNum(p, "summonMaxDistance", 10));
            int monsterLevel = RiftJson.GetInt(p, "monsterLevel", 3);
            float lateDelay = Mathf.Max(0f, (float)RiftJson.GetNum(p, "lateTauntDelaySeconds", 3));

            if (!MistSkillCommon.CanRun(boss, stopAtHpPercent)) yield break;
            ZNetView nview = boss.GetComponent<ZNetView>();
            ArenaLifecycleComponent arena = MountainSkillCommon.FindArena(boss.transform.position);
            List<Player> startPlayers = MistSkillCommon.ArenaPlayers(boss, arena, arenaCheckRadius);
            // PlacePhantoms and the cloud target rotation index players modulo Count, so an empty
            // player list must stop here.
            if (startPlayers.Count == 0) yield break;
            // Phantoms and clouds sit on the arena floor around its center
            Vector3 center = arena != null ? arena.transform.position : boss.transform.position;
            // Without an arena, a 25 m floor around the boss is assumed; CountAliveSeekers and the
            // summon helpers use the same fallback.
            float floorRadius = arena != null ? arena.FloorRadius : 25f;
            float floorY = PlainsSkillCommon.FloorY(arena, boss);
            Vector3 flatCenter = new Vector3(center.x, floorY, center.z);
            // Keeps phantoms edgeMargin inside the floor edge, but never under 5 m: a 25 m floor
            // with margin 3 gives 22, and a 6 m floor gives 5.
            float limit = Mathf.Max(5f, floorRadius - edgeMargin);
            // With the default 6 fakes there are 7 phantoms, and the integer Random.Range picks
            // the real one from indices 0 to 6.
            int phantomCount = 1 + fakeCount;
            List<Vector3> phantomPos = PlacePhantoms(startPlayers, flatCenter, limit, phantomCount);
            int realIndex = UnityEngine.Random.Range(0, phantomCount);
            var ids = new int[phantomCount];
            var gone = new bool[phantomCount];
            // The ids and the gone flags exist before the try block, so finally can close phantoms
            // that were announced even if the round ends early.
            for (int i = 0; i < phantomCount; i++) ids[i] = MistSkillCommon.NextId();
            try
            {
                MistSkillCommon.Taunt(boss, "rift_taunt_ambush_find");
                float start = Time.time;
                bool lateSaid = false;
                // Seekers appear before the phantoms are announced, and the flash is suppressed
                // when quietSummon is set.
                SpawnSeekers(boss, nview, arena, arenaCheckRadius, seekerCount, summonMin, summonMax,
                    monsterLevel, center, floorRadius, floorY, flash: !quietSummon);
                // Event 33 is sent once per phantom, and only the real one carries the value 1.
                for (int i = 0; i < phantomCount; i++)
                    MistSkillCommon.Evt(nview, ids[i], 33, phantomPos[i], i == realIndex ? 1f : 0f);
                // The first cloud comes one interval after the round starts, not at once.
                float nextCloud = start + cloudInterval;
                int targetIndex = 0;
                while (true)
                {
                    if (!MistSkillCommon.CanRun(boss, stopAtHpPercent)) break;
                    float now = Time.time;
                    // The second taunt fires only once, on the first poll at or after lateDelay (3
                    // s by default).
                    if (!lateSaid && now - start >= lateDelay)
                    {
                        lateSaid = true;
                        MistSkillCommon.Taunt(boss, "rift_taunt_ambush_late");
                    }
                    // The player list is read again on every poll, so players who join or leave
                    // the arena count right away.
                    var players = MistSkillCommon.ArenaPlayers(boss, arena, arenaCheckRadius);
                    bool found = false;
                    for (int i = 0; i < phantomCount; i++)
                    {
                        if (gone[i]) continue;
                        // A player within foundRadius reveals this phantom
                        bool near = false;
                        foreach (var pl in players)
                            if (SwampSkillCommon.Horizontal(pl.transform.position, phantomPos[i]) <= foundRadius) { near = true; break; }
                        if (!near) continue;
                        // The real phantom is not marked gone here; the closing pass below handles
                        // it. Several fakes can be dispelled in the same poll.
                        if (i == realIndex) found = true;
                        else
                        {
                            gone[i] = true;
                            MistSkillCommon.Evt(nview, ids[i], 34, phantomPos[i], 0f);
                        }
                    }
                    bool timeUp = now - start >= searchMax;
                    if (found || timeUp)
                    {
                        for (int i = 0; i < phantomCount; i++)
                        {
                            if (gone[i]) continue;
                            gone[i] = true;
                            // Marking every phantom gone here leaves nothing for finally. Fakes
                            // close with 0, and the real one closes with 1 if found or 2 if time
                            // ran out.
                            MistSkillCommon.Evt(nview, ids[i], 34, phantomPos[i], i == realIndex ? (found ? 1f : 2f) : 0f);
                        }
                        break;
                    }
                    // nextCloud advances by one interval per placement attempt. After a stretch
                    // with no players, or a long stall, one cloud per poll is placed until the
                    // schedule catches up.
                    if (now >= nextCloud && players.Count > 0)
                    {
                        nextCloud += cloudInterval;
                        // Cloud targets rotate through the current list: with 3 players they are
                        // 0, 1, 2, 0 and so on. If the count changes, the modulo keeps the index
                        // in range.
                        var target = players[targetIndex++ % players.Count];
                        // If no free spot is found, this interval simply has no cloud; the timer
                        // has already moved on.
                        if (TryPlaceCloud(owner, target.transform.position, flatCenter, floorRadius - 1f,
                                cloudRadius, aroundMin, aroundMax, out var cloudPos))
                            SpawnCloud(owner, boss, nview, arena, cloudPos, cloudRadius, cloudLife, floorY, arenaCheckRadius,
                                contactHeight, tickPercent, tickInterval);
                    }
                    // Reuses one shared 0.2 s wait instead of allocating a new one on every poll.
                    yield return Poll;
                }
            }
            finally
            {
                // The boss may already be destroyed here, so the view is fetched again and can be
                // null when passed to Evt.
                var view = boss != null ? boss.GetComponent<ZNetView>() : null;
                for (int i = 0; i < phantomCount; i++)
                    if (!gone[i]) MistSkillCommon.Evt(view, ids[i], 34, phantomPos[i], 3f);
            }
        }

        // Each phantom anchors on a player in turn; up to 40 random tries look for a spot
        // at least 5m from every player and every other phantom.
        private static List<Vector3> PlacePhantoms(List<Player> players, Vector3 center, float limit, int count)
        {
            var result = new List<Vector3>();
            int anchor = UnityEngine.Random.Range(0, players.Count);
            for (int index = 0; index < count; index++)
            {
                // The anchor starts at a random player and advances one per phantom, so 7 phantoms
                // among 3 players are spread about 3, 2 and 2.
                Vector3 target = players[(anchor + index) % players.Count].transform.position;
                // Any first attempt scores above float.MinValue and replaces this, so the center
                // is never the actual result.
                Vector3 bestPoint = center;
                float bestScore = float.MinValue;
                for (int attempt = 0; attempt < 40; attempt++)
                {
                    float angle = UnityEngine.Random.value * Mathf.PI * 2f;
                    float distance = UnityEngine.Random.Range(PhantomPlayerMin, PhantomPlayerMax);
                    var candidate = new Vector3(target.x + Mathf.Cos(angle) * distance,
                        center.y, target.z + Mathf.Sin(angle) * distance);
                    // Distances are measured after clamping, because pulling a point back inside
                    // the floor can move it toward players or other phantoms.
                    var clamped = MountainSkillCommon.ClampInside(candidate, center, limit);
                    float nearestPlayer = float.MaxValue;
                    foreach (var player in players)
                        nearestPlayer = Mathf.Min(nearestPlayer, SwampSkillCommon.Horizontal(clamped,
                            player.transform.position));
                    float nearestPhantom = float.MaxValue;
                    foreach (var existing in result)
                        nearestPhantom = Mathf.Min(nearestPhantom, SwampSkillCommon.Horizontal(clamped, existing));
                    // The score is 0 when both gaps are met and negative by the shortfall
                    // otherwise. A spot 3 m from a player and 6 m from a phantom scores -2. For
                    // the first phantom the phantom term is 0. If no try reaches 0, the
                    // least-violating point found is kept.
                    float score = Mathf.Min(0f, nearestPlayer - PhantomPlayerMin)
                        + Mathf.Min(0f, nearestPhantom - PhantomSeparation);
                    if (score > bestScore)
                    {
                        bestPoint = clamped;
                        bestScore = score;
                    }
                    if (score >= 0f) break;
                }
                result.Add(bestPoint);
            }
            return result;
        }

        // 매복 추적자 소환. 주기 스킬이 반복될 때마다 호출되므로 상시 전투에서는 누적된다 -
        // 라이브 추적자 상한을 먼저 점검해 소환하고 ZDO가 무한히 쌓이지 않게 한다.
        internal static void SummonCycleSeekers(Character boss, Dictionary<string, object> p, float arenaCheckRadius)
        {
            int count = Mathf.Max(0, RiftJson.GetInt(p, "cycleSummonSeekerCount", 2));
            if (count <= 0 || boss == null) return;
            float min = (float)RiftJson.GetNum(p, "cycleSummonMinDistance", 6);
            float max = Mathf.Max(min, (float)RiftJson.GetNum(p, "cycleSummonMaxDistance", 10));
            int level = RiftJson.GetInt(p, "cycleSummonMonsterLevel", 3);
            int maxAlive = Mathf.Max(0, RiftJson.GetInt(p, "cycleSummonMaxAlive", 12));
            var nview = boss.GetComponent<ZNetView>();
            var arena = MountainSkillCommon.FindArena(boss.transform.position);
            Vector3 center = arena != null ? arena.transform.position : boss.transform.position;
            float floorRadius = arena != null ? arena.FloorRadius : 25f;
            float floorY = PlainsSkillCommon.FloorY(arena, boss);
            // 인원 비례 소환 N배 - 라이브 추적자 상한을 넘는 만큼은 줄이고,
            // 남은 자리가 없으면 건너뛰고 진단 로그를 남긴다
            int baseCount = count;
            int playerCount = ArenaPlayerCount.Get(boss, arena, arenaCheckRadius);
            // Scales by arena players: 2 per player with 3 players gives 6. With a cap of 12 and 9
            // alive, room is 3, so 3 are spawned. If no players are counted, count becomes 0 and
            // the skip branch logs.
            count *= playerCount;
            int alive = CountAliveSeekers(boss, arena);
            // Room goes negative when more seekers are alive than the cap, and that also falls
            // into the skip branch.
            int room = maxAlive - alive;
            if (count > room) count = room;
            if (count <= 0) { Plugin.Log.LogInfo($"[Rift] 추적자 소환 건너뜀: 살아 있는 추적자 {alive} >= 상한 {maxAlive}"); return; }
            Plugin.Log.LogInfo($"[Rift] 추적자 소환: N={playerCount}, {baseCount} -> {count} (살아 있는 추적자 {alive}/{maxAlive})");
            if (nview != null && nview.IsValid())
                nview.InvokeRPC(ZNetView.Everybody, "Rift_MistEvt", 0, 60, boss.transform.position, 0f);
            SpawnSeekers(boss, nview, arena, arenaCheckRadius, count, min, max, level, center, floorRadius, floorY);
        }

        // 추적자 보충 - 인원 비례 목표 수(상한 이내)까지 모자란 만큼만 다시 소환한다.
        // 모두 잡혔다면 목표 수가 한 번에 다시 나온다.
        internal static void SummonTopUp(Character boss, Dictionary<string, object> p, float arenaCheckRadius)
        {
            // Reads the same cycleSummon keys as SummonCycleSeekers, so both helpers aim at the
            // same per-player count and cap.
            int per = Mathf.Max(0, RiftJson.GetInt(p, "cycleSummonSeekerCount", 2));
            if (per <= 0 || boss == null) return;
            float min = (float)RiftJson.GetNum(p, "cycleSummonMinDistance", 6);
            float max = Mathf.Max(min, (float)RiftJson.GetNum(p, "cycleSummonMaxDistance", 10));
            int level = RiftJson.GetInt(p, "cycleSummonMonsterLevel", 3);
            int maxAlive = Mathf.Max(0, RiftJson.GetInt(p, "cycleSummonMaxAlive", 12));
            var nview = boss.GetComponent<ZNetView>();
            var arena = MountainSkillCommon.FindArena(boss.transform.position);
            Vector3 center = arena != null ? arena.transform.position : boss.transform.position;
            float floorRadius = arena != null ? arena.FloorRadius : 25f;
            float floorY = PlainsSkillCommon.FloorY(arena, boss);
            // The target is the per-player count times the arena players, capped by maxAlive: 2
            // per player with 3 players and 4 alive tops up 2.
            int target = Mathf.Min(per * ArenaPlayerCount.Get(boss, arena, arenaCheckRadius), maxAlive);
            int alive = CountAliveSeekers(boss, arena);
            int count = target - alive;
            // Nothing is logged or sent when the target is already met.
            if (count <= 0) return;
            Plugin.Log.LogInfo($"[Rift] 추적자 보충: 목표 {target}, 살아 있는 추적자 {alive} -> {count} 소환");
            if (nview != null && nview.IsValid())
                nview.InvokeRPC(ZNetView.Everybody, "Rift_MistEvt", 0, 60, boss.transform.position, 0f);
            SpawnSeekers(boss, nview, arena, arenaCheckRadius, count, min, max, level, center, floorRadius, floorY);
        }

        // 살아 있는 추적자 수 - 이름 + 아레나 바닥 안에 있는 것으로만 센다
        private static int CountAliveSeekers(Character boss, ArenaLifecycleComponent arena)
        {
            Vector3 center = arena != null ? arena.transform.position : boss.transform.position;
            // Adds 2 m beyond the floor radius, so seekers standing at the edge still count toward
            // the cap.
            float radius = (arena != null ? arena.FloorRadius : 25f) + 2f;
            int n = 0;
            foreach (var c in Character.GetAllCharacters())
            {
                if (c == null || c == boss || c.IsDead() || c.IsPlayer()) continue;
                if (Utils.GetPrefabName(c.gameObject) != SeekerPrefab) continue;
                if (SwampSkillCommon.Horizontal(c.transform.position, center) > radius) continue;
                n++;
            }
            return n;
        }

        /// <summary>
        /// This overload always shows the flash and is used by both cycle summon helpers.
        /// </summary>
        private static void SpawnSeekers(Character boss, ZNetView nview, ArenaLifecycleComponent arena,
            float arenaCheckRadius, int count, float min, float max, int level, Vector3 center, float floorRadius, float floorY)
            { SpawnSeekers(boss, nview, arena, arenaCheckRadius, count, min, max, level, center, floorRadius, floorY, true); }
        private static void SpawnSeekers(Character boss, ZNetView nview, ArenaLifecycleComponent arena,
            float arenaCheckRadius, int count, float min, float max, int level, Vector3 center, float floorRadius, float floorY, bool flash)
        {
            if (count <= 0) return;
            var prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(SeekerPrefab) : null;
            if (prefab == null) { Plugin.Log.LogWarning($"[Rift] 매복 추적자 프리팹 없음: {SeekerPrefab} - 소환 건너뜀"); return; }
            // Each seeker is placed around a randomly chosen arena player, so several may gather
            // around the same one. With no players, nothing spawns even after the prefab was
            // found.
            var players = MistSkillCommon.ArenaPlayers(boss, arena, arenaCheckRadius);
            if (players.Count == 0) return;
            for (int i = 0; i < count; i++)
            {
                var player = players[UnityEngine.Random.Range(0, players.Count)];
                float angle = UnityEngine.Random.value * Mathf.PI * 2f;
                var pos = player.transform.position
                    + new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * UnityEngine.Random.Range(min, max);
                // Seekers stay at least 4 m inside the floor edge, measured from the arena center.
                pos = MountainSkillCommon.ClampInside(pos, center, floorRadius - 4f);
                MistMinionSpawn.Spawn(prefab, boss, nview, arena, level, pos, flash, floorY);
            }
        }

        private static bool TryPlaceCloud(BossPhaseController owner, Vector3 around, Vector3 arenaCenter,
            float arenaLimit, float radius, float aroundMin, float aroundMax, out Vector3 result)
        {
            // Only clouds that were live when the call began are checked. Because one call places
            // at most one cloud, this snapshot is enough.
            var occupied = owner.Clouds.Snapshot();
            for (int tries = 0; tries < 60; tries++)
            {
                float angle = UnityEngine.Random.value * Mathf.PI * 2f;
                // The upper distance grows by 1 m every 5 tries. With the range 3–8, the last try
                // can reach 8 + 59/5 = 19.8 m, after which the clamp keeps the point on the floor.
                float distance = UnityEngine.Random.Range(aroundMin, aroundMax + tries / 5f);
                var pos = new Vector3(around.x + Mathf.Cos(angle) * distance, arenaCenter.y,
                    around.z + Mathf.Sin(angle) * distance);
                var clamped = MountainSkillCommon.ClampInside(pos, arenaCenter, arenaLimit);
                bool free = true;
                foreach (var c in occupied)
                    if (SwampSkillCommon.Horizontal(clamped, c.Pos) < c.Radius + radius + CloudMargin) { free = false; break; }
                if (!free) continue;
                result = clamped;
                return true;
            }
            result = default;
            return false;
        }

        private static void SpawnCloud(BossPhaseController owner, Character boss, ZNetView nview, ArenaLifecycleComponent arena,
            Vector3 pos, float radius, float life, float floorY, float arenaCheckRadius,
            float contactHeight, double tickPercent, float tickInterval)
        {
            // Ambush clouds are marked Bound, so BoundClouds lists them and GrowRandomUnbound
            // never picks them.
            var cloud = new MistCloudState.Cloud { Id = MistSkillCommon.NextId(), Pos = pos, Radius = radius, Bound = true };
            owner.Clouds.Add(cloud);
            MistSkillCommon.Evt(nview, cloud.Id, 20, pos, -radius);
            MistSkillCommon.Evt(nview, cloud.Id, 24, pos, radius);
            // Contact damage is handled by the spore skill's cloud routine.
            owner.StartCoroutine(CreepingSporesSkill.CloudRoutine(owner, boss, nview, cloud, null, floorY, arenaCheckRadius, arena,
                0f, 0f, contactHeight, tickPercent, tickInterval));
            // Expiry runs as its own coroutine, so the cloud's lifetime does not depend on the
            // damage routine.
            owner.StartCoroutine(Expire(owner, boss, nview, cloud, life));
        }

        private static IEnumerator Expire(BossPhaseController owner, Character boss, ZNetView nview,
            MistCloudState.Cloud cloud, float life)
        {
            float end = Time.time + life;
            var wait = new WaitForSeconds(0.5f);
            while (Time.time < end)
            {
                // If the cloud is already dead, the boss is gone or dead, or this client no longer
                // owns the view, the routine stops without removing the cloud or sending the end
                // event.
                if (cloud.Dead || boss == null || boss.IsDead() || !nview.IsOwner()) yield break;
                yield return wait;
            }
            // Checked again because the cloud may have been killed elsewhere between the last poll
            // and the deadline.
            if (cloud.Dead) yield break;
            cloud.Dead = true;
            owner.Clouds.Remove(cloud.Id);
            MistSkillCommon.Evt(nview, cloud.Id, 22, cloud.Pos, 1f);
        }

        /// <summary>
        /// A single static wait object is shared by every RunOnce loop.
        /// </summary>
        private static readonly WaitForSeconds Poll = new WaitForSeconds(0.2f);
    }
}
