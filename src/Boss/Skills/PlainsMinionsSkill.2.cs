/*
 * Runs one boss ability that summons alternating minion types around the boss in timed waves,
 * capped by a live-minion limit. Run polls every half second and drops dead or destroyed entries
 * from its own list. A wave fires when its timer expires, or at once when the hazard window serial
 * changes. Each minion is tagged through its ZDO. IsMinion reads that tag, and the CharacterDrop
 * postfix uses it to empty the drop list. Minions are destroyed when the boss dies or falls to the
 * HP cutoff, but not when ownership is lost.
 */
using System.Collections;
using System.Collections.Generic;
using HarmonyLib;
using Rift.Arena;
using Rift.Config;
using UnityEngine;

namespace Rift.Boss.Skills {
    // plains_minions: 주기 간격으로 prefabA/prefabB 를 번갈아 소환한다. 한 웨이브에 최대
    // pairsPerWave*2 마리, 살아 있는 개체는 maxAlive 까지다. 레벨은 level +
    // extraLevelPerPlayer*(인원-1) 이다. 소환수에는 MinionKey 가 붙어 드롭이 막힌다.
    internal static class PlainsMinionsSkill {
        /// <summary>
        /// ZDO int key set to 1 on summoned minions; IsMinion tests for exactly 1, and a missing
        /// key reads as 0.
        /// </summary>
        internal const string MinionKey = "Rift_PlainsMinion";

        /// <summary>
        /// Returns false for a null character, a missing ZNetView or a missing ZDO, so ordinary
        /// creatures without the tag never count as minions.
        /// </summary>
        internal static bool IsMinion(Character c) {
            var nview = c != null ? c.GetComponent<ZNetView>() : null;
            ZDO zdo = nview != null ? nview.GetZDO() : null;
            return zdo != null && zdo.GetInt(MinionKey, 0) == 1;
        }

        /// <summary>
        /// Only the boss's owner spawns, so this loop ends as soon as ownership is lost. Every
        /// parameter is read once at start; later changes to p are not seen.
        /// </summary>
        internal static IEnumerator Run(BossPhaseController owner, Character boss,
            Dictionary<string, object> p) {
            string prefabA = RiftJson.GetStr(p, "prefabA", "GoblinShaman");
            string prefabB = RiftJson.GetStr(p, "prefabB", "GoblinBrute");
            int baseLevel = RiftJson.GetInt(p, "level", 3);
            int extraLevelPerPlayer = RiftJson.GetInt(p, "extraLevelPerPlayer", 1);
            // Clamped to at least 0.5 s, because waves are only checked on the 0.5 s poll anyway.
            float interval = Mathf.Max(0.5f, (float)RiftJson.GetNum(p, "intervalSeconds", 30));
            int maxAlive = Mathf.Max(1, RiftJson.GetInt(p, "maxAlive", 6));
            int pairs = Mathf.Max(1, RiftJson.GetInt(p, "pairsPerWave", 1));
            float firstDelay = Mathf.Max(0f, (float)RiftJson.GetNum(p, "firstDelay", 3));
            float minDistance = (float)RiftJson.GetNum(p, "minDistance", 8f);
            // Raised to minDistance if configured smaller, so the spawn band is never inverted.
            float maxDistance = Mathf.Max(minDistance, (float)RiftJson.GetNum(p, "maxDistance", 20f));
            // Zero (the default) disables the HP cutoff; otherwise it is compared against
            // GetHealthPercentage, e.g. 0.25 stops at a quarter health.
            float stopAtHpPercent = (float)RiftJson.GetNum(p, "stopAtHpPercent", 0f);

            // Prefabs are resolved once up front; a missing one stays null and its turns in each
            // wave are skipped by TrySpawn.
            GameObject prefabObjA = FindPrefab(prefabA);
            GameObject prefabObjB = FindPrefab(prefabB);
            var minions = new List<Character>();
            var wait = new WaitForSeconds(0.5f);
            float nextWaveAt = Time.time + firstDelay;
            // Remembers the hazard window serial so that opening a new window can be detected
            // below.
            int seenWindow = owner.Hazards.WindowSerial;

            while (true) {
                if (boss == null || boss.IsDead()) {
                    DestroyAll(minions);
                    yield break;
                }
                var nview = boss.GetComponent<ZNetView>();
                // Losing ownership exits without DestroyAll, leaving the minions alive.
                if (nview == null || !nview.IsOwner()) yield break;
                if (stopAtHpPercent > 0f && boss.GetHealthPercentage() <= stopAtHpPercent) {
                    DestroyAll(minions);
                    yield break;
                }

                // Prune destroyed or dead entries before counting.
                for (int i = minions.Count - 1; i >= 0; i--)
                    if (minions[i] == null || minions[i].IsDead()) minions.RemoveAt(i);

                // A new window forces a wave on this same tick instead of waiting out the
                // interval.
                if (owner.Hazards.WindowSerial != seenWindow) {
                    seenWindow = owner.Hazards.WindowSerial;
                    nextWaveAt = Time.time;
                }
                if (Time.time >= nextWaveAt) {
                    // With no arena found, nextWaveAt is not advanced, so the wave is retried on
                    // every 0.5 s poll until an arena appears.
                    ArenaLifecycleComponent arena = MountainSkillCommon.FindArena(boss.transform.position);
                    if (arena != null) {
                        nextWaveAt = Time.time + interval;
                        // Spawns fill only the free slots. For example, pairs=1, maxAlive=6 and 5
                        // alive gives min(2, 1) = 1. At or above the cap, room is zero or negative
                        // and nothing spawns.
                        int room = Mathf.Min(2 * pairs, maxAlive - minions.Count);
                        // Players within 100 units, minus the first. With 3 players,
                        // extraLevelPerPlayer=1 and base level 3, the level is 3 + 1*2 = 5.
                        int extraPlayers = Mathf.Max(0, ArenaPlayerCount.Get(boss, arena, 100f) - 1);
                        int level = baseLevel + extraLevelPerPlayer * extraPlayers;
                        // Even indices use prefabA and odd ones prefabB, so a wave of 2 gives one
                        // of each and an odd room favours A.
                        for (int i = 0; i < room; i++)
                            TrySpawn(i % 2 == 0 ? prefabObjA : prefabObjB, boss, nview, arena,
                                level, minDistance, maxDistance, minions);
                    }
                }
                yield return wait;
            }
        }

        /// <summary>
        /// Returns null, with a warning, when the scene is not ready or the name is unknown.
        /// </summary>
        private static GameObject FindPrefab(string name) {
            GameObject go = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(name) : null;
            if (go == null)
                Plugin.Log.LogWarning($"[Rift] plains_minions 프리팹 없음: {name} - 이 항목은 건너뜀");
            return go;
        }

        private static void TrySpawn(GameObject prefab, Character boss, ZNetView nview,
            ArenaLifecycleComponent arena, int level, float minDistance, float maxDistance,
            List<Character> minions) {
            // A failed lookup or failed spawn just leaves that slot empty; the next wave tries
            // again if room remains.
            if (prefab == null) return;
            Character spawned = SummonMinionSkill.Spawn(prefab, boss, nview, arena, level,
                minDistance, maxDistance, true);
            if (spawned == null) return;
            var minionNview = spawned.GetComponent<ZNetView>();
            ZDO zdo = minionNview != null ? minionNview.GetZDO() : null;
            // Tagged before it can die, so the CharacterDrop patch below always sees the marker.
            if (zdo != null) zdo.Set(MinionKey, 1);
            minions.Add(spawned);
        }

        /// <summary>
        /// Dead minions are skipped because they are already dying; live ones are destroyed over
        /// the network. The list is emptied either way.
        /// </summary>
        private static void DestroyAll(List<Character> minions) {
            foreach (Character c in minions) {
                if (c == null || c.IsDead()) continue;
                ArenaLifecycleComponent.DestroyNet(c.GetComponent<ZNetView>());
            }
            minions.Clear();
        }
    }

    // Minions tagged by plains_minions drop nothing.
    [HarmonyPatch(typeof(CharacterDrop), "GenerateDropList")]
    internal static class PlainsMinionDropPatch {
        /// <summary>
        /// Runs after the game builds the drop list and swaps in an empty list for tagged minions.
        /// </summary>
        [HarmonyPostfix]
        private static void Postfix(CharacterDrop __instance,
            ref List<KeyValuePair<GameObject, int>> __result) {
            // A null or already empty result is left as is, so the tag lookup is only done when
            // there is something to drop.
            if (__result == null || __result.Count == 0) return;
            if (!PlainsMinionsSkill.IsMinion(__instance.m_character)) return;
            // A new empty list replaces the result rather than clearing the original one.
            __result = new List<KeyValuePair<GameObject, int>>();
        }
    }
}
