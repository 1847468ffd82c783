/*
 * Summons valkyries into the boss arena. Ensure starts one periodic coroutine per boss. The
 * coroutine checks a Clock every half second and runs a summon cycle while the boss is alive and
 * owned locally. Burst runs a single cycle immediately. A cycle counts the players and the marked
 * valkyries still alive, lets the math decide how many to add, and spreads new spawn points apart
 * with retries. Each spawned creature gets a ZDO mark so later cycles and boss-death cleanup can
 * find it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Rift.Arena;
using Rift.Config;
using Rift.Wave;
using UnityEngine;

namespace Rift.Boss.Skills
{
    internal static class AshValkyrieSummonSkill
    {
        internal const string Id = "ash_valkyrie_summon";

        internal const string MarkKey = "Rift_AshValkyrie";

        private const int SpacingTries = 12;

        /// <summary>
        /// Instance IDs of bosses whose Run coroutine is active. Run adds the ID on entry and
        /// removes it in finally, which keeps one loop per boss.
        /// </summary>
        private static readonly HashSet<int> Running = new HashSet<int>();

        internal static void Ensure(BossPhaseController owner, Character boss)
        {
            if (owner == null || boss == null || Running.Contains(boss.GetInstanceID()))
            {
                return;
            }
            Dictionary<string, object> p = owner.PhaseParams(Id);
            // Missing phase parameters only log a warning; the summon is skipped.
            if (p.Count == 0)
            {
                Plugin.Log.LogWarning("[Rift] ash_valkyrie_summon 항목이 없어 발키리 소환을 건너뜁니다");
                return;
            }
            owner.StartCoroutine(Run(boss, p));
        }

        internal static void Burst(BossPhaseController owner, Character boss)
        {
            ZNetView nview = boss != null ? boss.GetComponent<ZNetView>() : null;
            // Only the client that owns the boss's network object spawns valkyries.
            if (owner == null || nview == null || !nview.IsOwner())
            {
                return;
            }
            Dictionary<string, object> p = owner.PhaseParams(Id);
            if (p.Count == 0)
            {
                Plugin.Log.LogWarning("[Rift] ash_valkyrie_summon 항목이 없어 발키리 소환을 건너뜁니다");
                return;
            }
            ArenaLifecycleComponent arena = MountainSkillCommon.FindArena(boss.transform.position);
            GameObject prefab = FindPrefab(p);
            if (arena == null || arena.IsDestroyed || prefab == null)
            {
                return;
            }
            // Sets the holy block value to 0 before calling SummonCycle, which checks
            // AshHolyBlock.IsBlocked first.
            AshHolyBlock.Set(nview, 0L);
            // Settings are read fresh on each burst, and the burst bypasses the periodic Clock.
            SummonCycle(boss, nview, arena, prefab, ReadSettings(p));
        }

        private static GameObject FindPrefab(Dictionary<string, object> p)
        {
            string prefabName = RiftJson.GetStr(p, "valkyriePrefab", "FallenValkyrie");
            GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(prefabName) : null;
            if (prefab == null)
            {
                Plugin.Log.LogWarning("[Rift] 발키리 소환 프리팹 없음: " + prefabName + " - 소환 중단");
            }
            return prefab;
        }

        private static AshValkyrieMath.Settings ReadSettings(Dictionary<string, object> p)
        {
            string adjusted;
            var s = AshValkyrieMath.Sanitize(
                RiftJson.GetNum(p, "valkyrieIntervalSeconds", 10d),
                RiftJson.GetNum(p, "valkyriePerPlayer", 1d),
                RiftJson.GetNum(p, "valkyrieMaxAlivePerPlayer", 3d),
                RiftJson.GetNum(p, "valkyrieMaxAliveTotal", 24d),
                RiftJson.GetNum(p, "valkyrieLevel", 1d),
                RiftJson.GetNum(p, "valkyrieFirstDelaySeconds", 3d),
                RiftJson.GetNum(p, "valkyrieSpawnHeight", 20d),
                RiftJson.GetNum(p, "valkyrieSpawnHeightMax", 32d),
                RiftJson.GetNum(p, "valkyrieSpawnRadiusMin", 15d),
                RiftJson.GetNum(p, "valkyrieSpawnRadiusMax", 40d),
                RiftJson.GetNum(p, "valkyrieMinSpacing", 12d), out adjusted);
            if (adjusted != null)
            {
                Plugin.Log.LogWarning("[Rift] ash_valkyrie_summon 설정이 안전 범위를 벗어나 조정됐습니다: " + adjusted);
            }
            return s;
        }

        private static IEnumerator Run(Character boss, Dictionary<string, object> p)
        {
            int bossId = boss.GetInstanceID();
            // Add returns false when another Run for this boss is already active, and that second
            // coroutine ends at once.
            if (!Running.Add(bossId))
            {
                yield break;
            }
            try
            {
                AshValkyrieMath.Settings s = ReadSettings(p);
                GameObject prefab = FindPrefab(p);
                if (prefab == null)
                {
                    yield break;
                }
            // The first summon is due FirstDelay seconds after the loop starts.
            var clock = new AshValkyrieMath.Clock(Time.time, s.FirstDelay);
            WaitForSeconds wait = new WaitForSeconds(0.5f);
            while (true)
            {
                if (boss == null || boss.IsDead())
                {
                    // When the boss dies, its marked valkyries are removed. When the boss
                    // reference is null, CleanupAll does nothing.
                    CleanupAll(boss);
                    yield break;
                }
                ZNetView nview = boss.GetComponent<ZNetView>();
                // Losing ownership ends this loop without cleanup. The finally block frees the
                // slot so Ensure can start a loop again.
                if (nview == null || !nview.IsOwner())
                {
                    yield break;
                }
                ArenaLifecycleComponent arena = MountainSkillCommon.FindArena(boss.transform.position);
                // A destroyed arena ends the loop. An arena that is not found only postpones
                // summoning.
                if (arena != null && arena.IsDestroyed)
                {
                    yield break;
                }
                if (arena != null && clock.Due(Time.time))
                {
                    // The Clock advances before the cycle runs, so the interval counts from this
                    // tick. Because the loop polls every 0.5 s, a summon can start up to half a
                    // second late.
                    clock.Advance(Time.time, s.Interval);
                    SummonCycle(boss, nview, arena, prefab, s);
                }
                yield return wait;
            }
            }
            finally
            {
                Running.Remove(bossId);
            }
        }

        private static void SummonCycle(Character boss, ZNetView nview, ArenaLifecycleComponent arena, GameObject prefab, AshValkyrieMath.Settings s)
        {
            if (AshHolyBlock.IsBlocked(boss, "발키리 주기 소환"))
            {
                return;
            }
            // Counts the players that MistSkillCommon finds for the arena within 80 units.
            var players = MistSkillCommon.ArenaPlayers(boss, arena, 80f);
            if (players.Count <= 0)
            {
                return;
            }
            List<Character> alive = AliveSummoned(arena);
            int count = AshValkyrieMath.SpawnCount(players.Count, alive.Count, s.PerPlayer, s.MaxPerPlayer, s.MaxTotal);
            if (count <= 0)
            {
                return;
            }
            Vector3 c = arena.transform.position;
            var placed = new List<AshValkyriePoint>();
            // Existing valkyries seed the spacing list so new spawns also keep their distance from
            // them.
            foreach (Character a in alive)
            {
                placed.Add(new AshValkyriePoint(a.transform.position.x, a.transform.position.y, a.transform.position.z));
            }
            int done = 0;
            for (int n = 0; n < count; n++)
            {
                AshValkyriePoint cand = AshValkyrieMath.SpawnPoint(s, c.x, c.y, c.z, UnityEngine.Random.value, UnityEngine.Random.value, UnityEngine.Random.value);
                float best = AshValkyrieMath.NearestGap(cand, placed);
                // While the best candidate is closer than MinSpacing to a placed point, up to 12
                // more random points are tried and the farthest is kept. If none reaches the
                // spacing, the best one found is used anyway.
                for (int t = 0; t < SpacingTries && best < s.MinSpacing; t++)
                {
                    AshValkyriePoint alt = AshValkyrieMath.SpawnPoint(s, c.x, c.y, c.z, UnityEngine.Random.value, UnityEngine.Random.value, UnityEngine.Random.value);
                    float gap = AshValkyrieMath.NearestGap(alt, placed);
                    if (gap > best)
                    {
                        cand = alt;
                        best = gap;
                    }
                }
                // The point is recorded even when its spawn fails, so later candidates still avoid
                // it.
                placed.Add(cand);
                if (SpawnOne(prefab, boss, nview, arena, s.Level, new Vector3(cand.X, cand.Y, cand.Z)))
                {
                    done++;
                }
            }
        }

        private static bool SpawnOne(GameObject prefab, Character boss, ZNetView nview, ArenaLifecycleComponent arena, int level, Vector3 pos)
        {
            // The last argument is the spawn height minus GroundLift.
            Character c = MistMinionSpawn.Spawn(prefab, boss, nview, arena, level, pos, false, pos.y - AshValkyrieMath.GroundLift);
            if (c == null)
            {
                return false;
            }
            ZNetView nv = c.GetComponent<ZNetView>();
            ZDO zdo = nv != null ? nv.GetZDO() : null;
            if (zdo != null)
            {
                // MarkKey = 1 is what IsSummoned tests, so only these creatures are counted and
                // cleaned up.
                zdo.Set(MarkKey, 1);
                zdo.Set("Rift_PlainsMinion", 1);
            }
            c.gameObject.AddComponent<MistHatchHunter>().Init(arena);
            c.gameObject.AddComponent<FlyerArenaClamp>().Init(arena);
            return true;
        }

        private static List<Character> AliveSummoned(ArenaLifecycleComponent arena)
        {
            var list = new List<Character>();
            Vector3 c = arena.transform.position;
            // Counts a marked, living non-player within FloorRadius + 10 horizontally and within
            // 100 vertically of the arena.
            float r = arena.FloorRadius + 10f;
            foreach (Character ch in Character.GetAllCharacters())
            {
                if (ch == null || ch.IsDead() || ch.IsPlayer() || !IsSummoned(ch))
                {
                    continue;
                }
                if (SwampSkillCommon.Horizontal(ch.transform.position, c) > r ||
                    Mathf.Abs(ch.transform.position.y - c.y) > 100f)
                {
                    continue;
                }
                list.Add(ch);
            }
            return list;
        }

        private static bool IsSummoned(Character c)
        {
            ZNetView nv = c.GetComponent<ZNetView>();
            ZDO zdo = nv != null ? nv.GetZDO() : null;
            return zdo != null && zdo.GetInt(MarkKey, 0) == 1;
        }

        private static void CleanupAll(Character boss)
        {
            if (boss == null)
            {
                return;
            }
            ArenaLifecycleComponent arena = MountainSkillCommon.FindArena(boss.transform.position);
            if (arena == null)
            {
                return;
            }
            int n = 0;
            foreach (Character c in AliveSummoned(arena))
            {
                // Each valkyrie is removed through its network view.
                ArenaLifecycleComponent.DestroyNet(c.GetComponent<ZNetView>());
                n++;
            }
            if (n > 0)
            {
                Plugin.Log.LogInfo(string.Format("[Rift] 보스 사망 - 발키리 소환수 {0}마리 정리", n));
            }
        }
    }
}
