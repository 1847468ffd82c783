/*
 * Runs a boss skill that keeps a fixed set of minion slots filled around the boss inside its
 * arena, with settings read from a parameter dictionary. Run checks the slots every half second.
 * It removes living minions and ends when the boss dies or falls to the health cutoff, and it ends
 * without cleanup when this client stops owning the boss. Each slot holds one minion, its next
 * spawn time and, with spawnOnce, a flag that retires the slot after its first minion dies. Spawn
 * places and sets up one minion, while ApplyPlayerScale and KeepChasing adjust minions after they
 * spawn and on each check.
 */
using System.Collections;
using System.Collections.Generic;
using Rift.Arena;
using Rift.Config;
using Rift.Wave;
using UnityEngine;

namespace Rift.Boss.Skills
{
    internal static class SummonMinionSkill
    {
        internal static IEnumerator Run(BossPhaseController owner, Character boss, Dictionary<string, object> p)
        {
            string prefabName = RiftJson.GetStr(p, "prefab", "Hatchling");
            int level = RiftJson.GetInt(p, "level", 3);
            // The count is clamped to at least 1, so a configured 0 or a negative count still
            // gives one slot.
            int count = Mathf.Max(1, RiftJson.GetInt(p, "count", 2));
            float firstDelay = (float)RiftJson.GetNum(p, "firstDelay", 10.0);
            float respawnDelay = (float)RiftJson.GetNum(p, "respawnDelay", 15.0);
            float minDistance = (float)RiftJson.GetNum(p, "minDistance", 8.0);
            float maxDistance = (float)RiftJson.GetNum(p, "maxDistance", 16.0);
            bool scaleCountByPlayers = RiftJson.GetBool(p, "scaleCountByPlayers", true);
            int extraLevelPerPlayer = RiftJson.GetInt(p, "extraLevelPerPlayer", 0);
            float extraHealthPerPlayer = (float)RiftJson.GetNum(p, "extraHealthPercentPerPlayer", 0.0);
            float extraDamagePerPlayer = (float)RiftJson.GetNum(p, "extraDamagePercentPerPlayer", 0.0);
            float stopAtHpPercent = (float)RiftJson.GetNum(p, "stopAtHpPercent", 0.0);
            bool spawnOnce = RiftJson.GetBool(p, "spawnOnce", false);

            // The prefab is looked up once, and if it is missing the skill ends before anything
            // spawns.
            GameObject prefab = (ZNetScene.instance != null) ? ZNetScene.instance.GetPrefab(prefabName) : null;
            if (prefab == null)
            {
                Plugin.Log.LogWarning("[Rift] 하수인 소환 프리팹 없음: " + prefabName + " — summon_minion 중단");
                yield break;
            }

            int configuredCount = count;
            // The slot count is fixed here for the whole run. For example, count 2 with 3 players
            // gives 6 slots, and later changes in player count never resize the arrays.
            int playerCount = ArenaPlayerCount.Get(boss, 100f);
            if (scaleCountByPlayers) count *= playerCount;
            Plugin.Log.LogInfo("[Rift] 하수인 개수: N=" + playerCount + ", " + configuredCount + " -> " + count);

            // These three arrays run in parallel and are indexed by slot.
            Character[] spawned = new Character[count];
            float[] timers = new float[count];
            bool[] permanentlyDone = new bool[count];
            // Every slot waits the same firstDelay before its first spawn.
            for (int i = 0; i < count; i++) timers[i] = Time.time + firstDelay;

            WaitForSeconds poll = new WaitForSeconds(0.5f);
            while (true)
            {
                if (boss == null || boss.IsDead())
                {
                    for (int i = 0; i < count; i++)
                    {
                        if (spawned[i] != null && !spawned[i].IsDead())
                            ArenaLifecycleComponent.DestroyNet(spawned[i].GetComponent<ZNetView>());
                    }
                    yield break;
                }

                ZNetView nview = boss.GetComponent<ZNetView>();
                // Losing ownership ends the skill but leaves the minions alive.
                if (nview == null || !nview.IsOwner()) yield break;
                // A stopAtHpPercent of 0 turns this cutoff off.
                if (stopAtHpPercent > 0f && boss.GetHealthPercentage() <= stopAtHpPercent)
                {
                    for (int i = 0; i < count; i++)
                    {
                        if (spawned[i] != null && !spawned[i].IsDead())
                            ArenaLifecycleComponent.DestroyNet(spawned[i].GetComponent<ZNetView>());
                    }
                    yield break;
                }

                ArenaLifecycleComponent arena = MountainSkillCommon.FindArena(boss.transform.position);
                // allPermanent can only stay true with spawnOnce. Any slot that is not yet retired
                // clears it, so the loop ends once every slot is retired.
                bool allPermanent = spawnOnce;
                for (int i = 0; i < count; i++)
                {
                    if (permanentlyDone[i]) continue;

                    allPermanent = false;
                    if (spawned[i] != null && !spawned[i].IsDead())
                    {
                        KeepChasing(spawned[i], arena);
                        continue;
                    }

                    // A destroyed Unity object compares equal to null with ==, but ReferenceEquals
                    // still sees the old reference. This tells a minion that existed and is now
                    // dead or gone apart from a slot that never spawned. Clearing the slot makes
                    // this branch run once per death, which schedules the respawn respawnDelay
                    // from now.
                    if (!ReferenceEquals(spawned[i], null))
                    {
                        spawned[i] = null;
                        if (spawnOnce)
                        {
                            permanentlyDone[i] = true;
                            continue;
                        }
                        timers[i] = Time.time + respawnDelay;
                    }
                    // Without an arena the slot waits until a later check.
                    if (arena == null || Time.time < timers[i]) continue;

                    // Only players beyond the first count as extra. For example, 3 players with
                    // extraLevelPerPlayer 1 and level 3 gives 2 extra and a minion of level 5.
                    int extra = Mathf.Max(0, ArenaPlayerCount.Get(boss, 100f) - 1);
                    spawned[i] = Spawn(prefab, boss, nview, arena, level + extraLevelPerPlayer * extra, minDistance, maxDistance);
                    if (spawned[i] == null)
                    {
                        // A failed spawn is retried after 5 seconds rather than on the next check.
                        timers[i] = Time.time + 5f;
                        continue;
                    }
                    ApplyPlayerScale(spawned[i], extra, extraHealthPerPlayer, extraDamagePerPlayer);
                    Plugin.Log.LogInfo("[Rift] 하수인 소환: " + prefab.name + " Lv" + spawned[i].GetLevel() + " (추가 인원 " + extra + ")");
                }
                if (allPermanent) yield break;
                yield return poll;
            }
        }

        private static void ApplyPlayerScale(Character minion, int extra, float healthPerPlayer, float damagePerPlayer)
        {
            // With no extra players the minion keeps its base stats.
            if (extra <= 0) return;
            if (healthPerPlayer > 0f)
            {
                // For example, 200 max health with 0.25 per player and 2 extra gives 300. Current
                // health is set as well, so the minion starts full.
                float hp = minion.GetMaxHealth() * (1f + healthPerPlayer * extra);
                minion.SetMaxHealth(hp);
                minion.SetHealth(hp);
            }
            if (damagePerPlayer > 0f)
            {
                ZNetView nv = minion.GetComponent<ZNetView>();
                // The attack multiplier is stored on the minion's network data, so it stays with
                // the minion object.
                if (nv != null) nv.GetZDO()?.Set("Rift_AtkMult", 1f + damagePerPlayer * extra);
            }
        }

        /// <summary>
        /// Only the owner steers the minion. The search radius is 2.5 times the arena floor radius,
        /// or 125 when there is no arena. A minion already targeting a player keeps that target.
        /// The sensed-target timer is reset on each check while a player is in range.
        /// </summary>
        private static void KeepChasing(Character minion, ArenaLifecycleComponent arena)
        {
            MonsterAI ai = minion.GetComponent<MonsterAI>();
            ZNetView nview = minion.GetComponent<ZNetView>();
            if (ai == null || nview == null || !nview.IsOwner()) return;
            Player closest = Player.GetClosestPlayer(minion.transform.position, (arena != null ? arena.FloorRadius : 50f) * 2.5f);
            if (closest == null) return;

            if (!(ai.GetTargetCreature() is Player))
            {
                ai.Wakeup();
                ai.SetAlerted(true);
                ai.SetTarget(closest);
            }
            ai.m_timeSinceSensedTargetCreature = 0f;
        }

        internal static Character Spawn(GameObject prefab, Character boss, ZNetView nview, ArenaLifecycleComponent arena,
            int level, float minDistance, float maxDistance, bool addWorldLevel = true, bool cleanupOnDeath = false)
        {
            // A missing or destroyed arena returns null, and Run then retries after 5 seconds.
            if (arena == null || arena.IsDestroyed) return null;

            Vector3 arenaCenter = arena.transform.position;
            float a = Random.value * Mathf.PI * 2f;
            // The minion is placed at a random angle and at a random distance between minDistance
            // and maxDistance from the boss, for example 8 to 16.
            Vector3 pos = boss.transform.position + new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)) * Random.Range(minDistance, maxDistance);
            // The position is clamped to 4 units inside the floor edge, and the height is set from
            // the arena center instead of the terrain.
            pos = MountainSkillCommon.ClampInside(pos, arenaCenter, arena.FloorRadius - 4f);
            pos.y = arenaCenter.y + 0.5f;

            GameObject go = Object.Instantiate(prefab, pos, Quaternion.identity);
            Character character = go.GetComponent<Character>();
            if (character == null)
            {
                // A prefab without a Character is removed and counts as a failed spawn.
                Object.Destroy(go);
                return null;
            }

            int minionLevel = level;
            // The world level is added only when the caller allows it, the global setting is on
            // and the world level is above zero. For example, level 5 plus world level 2 gives 7.
            if (addWorldLevel && Plugin.Global.Spawn.UseVanillaLevelScaling && Game.m_worldLevel > 0)
                minionLevel += Game.m_worldLevel;
            character.SetLevel(minionLevel);
            character.m_group = "rift_monsters";
            RiftAllyPatch.Mark(character);
            // The size lock is given the prefab's x scale and the configured maximum size
            // multiplier.
            go.AddComponent<MonsterSizeLock>().Init(prefab.transform.localScale.x, (float)Plugin.Global.Spawn.MaxSizeMultiplier);

            MonsterAI ai = go.GetComponent<MonsterAI>();
            Player nearest = Player.GetClosestPlayer(pos, arena.FloorRadius * 2f);
            if (ai != null && nearest != null)
            {
                ai.Wakeup();
                ai.SetAlerted(true);
                ai.SetTarget(nearest);
            }

            // The spawn position is broadcast to every client through the boss's network view.
            nview.InvokeRPC(ZNetView.Everybody, "Rift_MtnEvt", new object[] { 0, 21, pos, 0f });
            // 보스가 죽으면 살아 남은 소환물도 함께 치운다.
            if (cleanupOnDeath)
                boss.m_onDeath += () =>
                {
                    if (character != null && !character.IsDead())
                        ArenaLifecycleComponent.DestroyNet(character.GetComponent<ZNetView>());
                };
            return character;
        }
    }
}
