/*
 * Spawns extra monsters around the boss in waves, removes them when the boss dies or drops to a
 * health threshold, and strips their loot. Run is a polling coroutine that, every half second,
 * prunes dead or destroyed entries from its list. When a wave is due, it spawns up to pairsPerWave
 * pairs alternating prefabA and prefabB, as long as the list stays under maxAlive, and tags each
 * spawn in its ZDO with MinionKey. The Harmony postfix on CharacterDrop.GenerateDropList reads
 * that tag through IsMinion and returns an empty drop list for tagged characters.
 */
using System.Collections;
using System.Collections.Generic;
using Rift.Arena;
using Rift.Config;
using UnityEngine;

namespace Rift.Boss.Skills
{
    // plains_minions: 보스 주변에 일반 몬스터 두 종(prefabA/prefabB)을 일정 시간마다 번갈아 소환.
    // 보스가 죽거나 체력이 stopAtHpPercent 이하가 되면 미니언을 전부 정리한다.
    internal static class PlainsMinionsSkill
    {
        // 소환 미니언 표식(ZDO) — 드롭 제거 판정용.
        internal const string MinionKey = "Rift_PlainsMinion";

        /// <summary>
        /// A null character, a missing network view or a missing ZDO all count as not a minion.
        /// </summary>
        internal static bool IsMinion(Character c)
        {
            ZNetView nview = c != null ? c.GetComponent<ZNetView>() : null;
            ZDO zdo = nview != null ? nview.GetZDO() : null;
            return zdo != null && zdo.GetInt(MinionKey, 0) == 1;
        }

        /// <summary>
        /// True when either the name token or the prefab name matches; null is false.
        /// </summary>
        internal static bool IsMosquito(Character c)
            => c != null && (c.m_name == "$enemy_deathsquito"
                 || Utils.GetPrefabName(c.gameObject) == "Deathsquito");

        internal static IEnumerator Run(BossPhaseController owner, Character boss,
            Dictionary<string, object> p)
        {
            string nameA = RiftJson.GetStr(p, "prefabA", "GoblinShaman");
            string nameB = RiftJson.GetStr(p, "prefabB", "GoblinBrute");
            int baseLevel = RiftJson.GetInt(p, "level", 3);
            int extraPerPlayer = RiftJson.GetInt(p, "extraLevelPerPlayer", 1);
            // The interval is floored at 0.5 s, and the alive cap and pairs per wave at 1.
            // maxDistance is raised to at least minDistance so the spawn range is never inverted.
            float interval = Mathf.Max(0.5f, (float)RiftJson.GetNum(p, "intervalSeconds", 30d));
            int maxAlive = Mathf.Max(1, RiftJson.GetInt(p, "maxAlive", 6));
            int pairsPerWave = Mathf.Max(1, RiftJson.GetInt(p, "pairsPerWave", 1));
            float firstDelay = Mathf.Max(0f, (float)RiftJson.GetNum(p, "firstDelay", 3d));
            float minDist = (float)RiftJson.GetNum(p, "minDistance", 8d);
            float maxDist = Mathf.Max(minDist, (float)RiftJson.GetNum(p, "maxDistance", 20d));
            // The default of 0 disables the health stop check in the loop.
            float stopAtHp = (float)RiftJson.GetNum(p, "stopAtHpPercent", 0d);

            // Prefabs are looked up once; a missing one stays null and TrySpawn skips its slots on
            // every wave.
            GameObject prefabA = FindPrefab(nameA);
            GameObject prefabB = FindPrefab(nameB);
            List<Character> minions = new List<Character>();
            WaitForSeconds poll = new WaitForSeconds(0.5f);

            // 첫 소환은 firstDelay 경과 시점, 이후엔 주기마다 소환한다. 경고 창 번호가 바뀌면 즉시 소환.
            float nextAt = Time.time + firstDelay;
            // Remembered serial; when the hazard window serial changes, the next spawn is pulled
            // forward to now.
            int seenWindow = owner.Hazards.WindowSerial;
            while (true)
            {
                if (boss == null || boss.IsDead())
                {
                    DestroyAll(minions);
                    yield break;
                }

                ZNetView nview = boss.GetComponent<ZNetView>();
                // Only the network owner spawns. Losing ownership ends the coroutine without
                // destroying minions, unlike death or the health stop.
                if (nview == null || !nview.IsOwner())
                    yield break;

                if (stopAtHp > 0f && boss.GetHealthPercentage() <= stopAtHp)
                {
                    DestroyAll(minions);
                    yield break;
                }

                // Walks backward so RemoveAt does not skip entries; removing dead minions frees
                // capacity for the next wave.
                for (int i = minions.Count - 1; i >= 0; i--)
                    if (minions[i] == null || minions[i].IsDead()) minions.RemoveAt(i);

                int serial = owner.Hazards.WindowSerial;
                if (serial != seenWindow)
                {
                    seenWindow = serial;
                    nextAt = Time.time;
                }

                if (Time.time >= nextAt)
                {
                    ArenaLifecycleComponent arena = MountainSkillCommon.FindArena(boss.transform.position);
                    // With no arena found, nextAt is not advanced, so spawning is retried on every
                    // poll.
                    if (arena != null)
                    {
                        nextAt = Time.time + interval;
                        // Example: pairsPerWave 1, maxAlive 6 and 5 alive gives min(2, 1) = 1
                        // spawn, and with k = 0 only prefabA. With 6 or more alive the capacity is
                        // zero or negative and the loop does nothing.
                        int capacity = Mathf.Min(2 * pairsPerWave, maxAlive - minions.Count);
                        // The count from ArenaPlayerCount.Get, minus one and floored at 0, raises
                        // the level: with defaults, 3 players give 3 + 1 * 2 = 5.
                        int players = Mathf.Max(0, ArenaPlayerCount.Get(boss, arena, 100f) - 1);
                        int level = baseLevel + extraPerPlayer * players;
                        for (int k = 0; k < capacity; k++)
                            TrySpawn(k % 2 == 0 ? prefabA : prefabB, boss, nview, arena, level,
                                minDist, maxDist, minions, owner.Hazards.GroundMinionsHalted);
                    }
                }

                yield return poll;
            }
        }

        private static GameObject FindPrefab(string name)
        {
            GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(name) : null;
            if (prefab == null) Plugin.Log.LogWarning("[Rift] plains_minions 프리팹 없음: " + name + " - 이 항목은 건너뜀");
            return prefab;
        }

        private static void TrySpawn(GameObject prefab, Character boss, ZNetView nview,
            ArenaLifecycleComponent arena, int level, float minDistance, float maxDistance,
            List<Character> minions, bool haltGround)
        {
            if (prefab == null) return;

            // 지상 몬스터 소환이 멈춘 동안엔 데스퀴토만 허용.
            if (haltGround && prefab.name != "Deathsquito") return;

            // A null result leaves the list untouched, so a failed spawn does not use up capacity.
            Character minion = SummonMinionSkill.Spawn(prefab, boss, nview, arena, level,
                minDistance, maxDistance, true);
            if (minion == null) return;

            ZNetView minionNview = minion.GetComponent<ZNetView>();
            ZDO zdo = minionNview != null ? minionNview.GetZDO() : null;
            // This tag is what IsMinion and the drop patch later check.
            if (zdo != null) zdo.Set(MinionKey, 1);
            minions.Add(minion);
        }

        /// <summary>
        /// Only living minions are destroyed over the network; the list is then emptied either way.
        /// </summary>
        private static void DestroyAll(List<Character> minions)
        {
            foreach (Character m in minions)
                if (m != null && !m.IsDead())
                    ArenaLifecycleComponent.DestroyNet(m.GetComponent<ZNetView>());
            minions.Clear();
        }
    }

    // 소환 미니언은 드롭을 비운다.
    [HarmonyLib.HarmonyPatch(typeof(CharacterDrop), "GenerateDropList")]
    internal static class PlainsMinionDropPatch
    {
        [HarmonyLib.HarmonyPostfix]
        private static void Postfix(CharacterDrop __instance,
            ref System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<UnityEngine.GameObject, int>> __result)
        {
            // Null or empty results are left as they are. For a tagged minion, the list is
            // replaced with a new empty one so nothing drops.
            if (__result == null || __result.Count == 0) return;
            if (PlainsMinionsSkill.IsMinion(__instance.m_character)) __result = new System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<UnityEngine.GameObject, int>>();
        }
    }
}
