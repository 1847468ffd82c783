/*
 * Runs three plains-boss skills from a parameter dictionary, using the arena, the boss's ZNetView
 * and shared hazard state. RageVolcanoSpawns is a per-fight handle. Its owner builds it, calls
 * Tick to spawn minions on an interval up to a cap, calls KeepChasing to keep them on players, and
 * calls DestroyAll to remove them. SafeCircleSkill waits until shortly before a wave deadline,
 * then places one safe circle near each living player in the arena into PlainsHazardState and
 * broadcasts it. SeekerMeteorSkill starts one homing-meteor coroutine per picked player; a shared
 * busy set and a cooldown map keep each player to one meteor at a time.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using BepInEx;
using Rift.Arena;
using Rift.Config;
using Rift.VFX;
using Rift.Wave;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Rift.Boss.Skills
{
    // 소환수 - 평원 스킬 전용 소환 핸들.
    internal sealed class RageVolcanoSpawns
    {
        private readonly ZNetView _nview;
        private readonly ArenaLifecycleComponent _arena;
        private readonly Vector3 _volcano;
        private readonly List<string> _names = new List<string>();
        private readonly Dictionary<string, GameObject> _prefabs = new Dictionary<string, GameObject>();
        private readonly List<Character> _alive = new List<Character>();
        private readonly int _level;
        private readonly int _maxAlive;
        private readonly float _interval;
        private readonly float _minDistance;
        /// <summary>
        /// Round-robin cursor into _names. It only grows and is reduced modulo the list length when
        /// read.
        /// </summary>
        private int _next;
        /// <summary>
        /// Time of the next allowed spawn. Starting at Time.time lets the first Tick that passes
        /// the other checks spawn at once.
        /// </summary>
        private float _nextAt;

        internal RageVolcanoSpawns(Dictionary<string, object> p, ZNetView nview, ArenaLifecycleComponent arena, Vector3 volcanoCenter)
        {
            _nview = nview;
            _arena = arena;
            _volcano = volcanoCenter;
            _level = RiftJson.GetInt(p, "bodyLevel", 3);
            // The cap is at least 1 and the interval at least 0.5 s. The volcano distance below is
            // not clamped.
            _maxAlive = Mathf.Max(1, RiftJson.GetInt(p, "summonMaxAlive", 12));
            _interval = Mathf.Max(0.5f, (float)RiftJson.GetNum(p, "summonInterval", 5));
            _minDistance = (float)RiftJson.GetNum(p, "summonMinDistanceFromVolcano", 9);
            // Entries that are not strings, or are empty, are dropped. Duplicates are kept, so a
            // name listed twice comes up twice per cycle.
            foreach (object o in RiftJson.GetArr(p, "summonList"))
            {
                if (o is string name && name.Length > 0) _names.Add(name);
            }

            _nextAt = Time.time;
        }

        /// <summary>
        /// Call repeatedly. Each call prunes dead minions first, so the cap below counts only
        /// living ones.
        /// </summary>
        internal void Tick()
        {
            // 쓰러지거나 파괴된 소환수를 거릅니다.
            for (int i = _alive.Count - 1; i >= 0; i--)
            {
                if (_alive[i] == null || _alive[i].IsDead()) _alive.RemoveAt(i);
            }

            // At the cap, _nextAt is not advanced. Once a slot frees and the interval has passed,
            // the next Tick spawns.
            if (Time.time < _nextAt || _names.Count == 0 || _alive.Count >= _maxAlive) return;
            if (_arena == null || _arena.IsDestroyed) return;
            // The timer is advanced before the attempt, so a failed spawn still waits a full
            // interval.
            _nextAt = Time.time + _interval;

            // 이름을 순서대로 돌며 처음으로 실제 존재하는 프리팹을 고릅니다.
            for (int attempt = 0; attempt < _names.Count; attempt++)
            {
                string name = _names[_next % _names.Count];
                _next++;
                GameObject prefab = FindPrefab(name);
                if (prefab == null) continue;
                Character c = SpawnOne(prefab);
                if (c != null) _alive.Add(c);
                return;
            }
        }

        /// <summary>
        /// Results, nulls included, are cached by name. A missing prefab is warned about once and
        /// not looked up again.
        /// </summary>
        private GameObject FindPrefab(string name)
        {
            if (_prefabs.TryGetValue(name, out GameObject cached)) return cached;
            GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(name) : null;
            if (prefab == null)
                Plugin.Log.LogWarning("[Rift] rage_volcano 소환 프리팹 없음: " + name + " - 이 항목은 건너뜀");
            _prefabs[name] = prefab;
            return prefab;
        }

        private Character SpawnOne(GameObject prefab)
        {
            // 소환수도 4칸 밖으로는 나가지 않으며 화산에서 떨어진 곳에 나옵니다.
            Vector3 c = _arena.transform.position;
            float r = _arena.FloorRadius - 4f;
            // Distance from the arena centre. It is floor radius minus 4, less up to 6 more, but
            // never below min(_minDistance, r). Example: FloorRadius 30 and min distance 9 give r
            // = 26 and a spot 20 to 26 from the centre. FloorRadius 12 gives r = 8 and always 8.
            float limit = Mathf.Max(Mathf.Min(_minDistance, r), r - UnityEngine.Random.Range(0f, 6f));
            float angle = UnityEngine.Random.value * Mathf.PI * 2f;
            Vector3 pos = new Vector3(c.x + Mathf.Cos(angle) * limit, c.y + 0.5f, c.z + Mathf.Sin(angle) * limit);
            // The volcano check uses the volcano position, not the arena centre. A spot that is
            // too close falls back to the +x edge at distance r, and that spot is not checked
            // again.
            if (SwampSkillCommon.Horizontal(pos, _volcano) < _minDistance)
                pos = new Vector3(c.x + r, pos.y, c.z);

            GameObject go = Object.Instantiate(prefab, pos, Quaternion.identity);
            Character ch = go.GetComponent<Character>();
            if (ch == null)
            {
                Object.Destroy(go);
                return null;
            }

            int level = _level;
            // Example: bodyLevel 3 with world level 2 and vanilla scaling on gives level 5.
            if (Plugin.Global.Spawn.UseVanillaLevelScaling && Game.m_worldLevel > 0)
                level += Game.m_worldLevel;
            ch.SetLevel(level);
            ch.m_group = "rift_monsters";
            RiftAllyPatch.Mark(ch);
            go.AddComponent<MonsterSizeLock>().Init(prefab.transform.localScale.x,
                (float)Plugin.Global.Spawn.MaxSizeMultiplier);

            ZNetView minionView = ch.GetComponent<ZNetView>();
            ZDO zdo = minionView != null ? minionView.GetZDO() : null;
            // Tags the minion's network record with the Rift_PlainsMinion key when a ZDO exists.
            if (zdo != null) zdo.Set("Rift_PlainsMinion", 1);

            MonsterAI ai = go.GetComponent<MonsterAI>();
            // With no player within twice the floor radius, the AI is left in its default state.
            Player p = Player.GetClosestPlayer(pos, _arena.FloorRadius * 2f);
            if (ai != null && p != null)
            {
                ai.Wakeup();
                ai.SetAlerted(true);
                ai.SetTarget(p);
            }

            PlainsSkillCommon.Evt(_nview, 0, (int)RiftEventLog.PlainsVfxType.SummonFlash, pos, 0f);
            return ch;
        }

        /// <summary>
        /// Only tracked minions that are still alive are destroyed over the network. The list is
        /// cleared either way.
        /// </summary>
        internal void DestroyAll()
        {
            foreach (Character c in _alive)
            {
                if (c != null && !c.IsDead()) ArenaLifecycleComponent.DestroyNet(c.GetComponent<ZNetView>());
            }

            _alive.Clear();
        }

        // 소환수가 플레이어를 계속 쫓게 합니다.
        internal void KeepChasing()
        {
            // Only minions whose ZNetView this peer owns are changed. Others are skipped.
            foreach (Character c in _alive)
            {
                if (c == null || c.IsDead()) continue;
                MonsterAI ai = c.GetComponent<MonsterAI>();
                ZNetView nv = c.GetComponent<ZNetView>();
                if (ai == null || nv == null || !nv.IsOwner()) continue;
                // The search reaches 2.5 floor radii, wider than the 2 used at spawn.
                Player p = Player.GetClosestPlayer(c.transform.position, _arena.FloorRadius * 2.5f);
                if (p == null) continue;
                // A minion that already targets a player keeps that target, even if another player
                // is closer.
                if (!(ai.GetTargetCreature() is Player))
                {
                    ai.Wakeup();
                    ai.SetAlerted(true);
                    ai.SetTarget(p);
                }

                // Resets the sensed-target timer on every call, so the target does not age out
                // while this runs.
                ai.m_timeSinceSensedTargetCreature = 0f;
            }
        }
    }

    // Yggdrasil-like safe circle.
    internal static class SafeCircleSkill
    {
        // Every candidate lies inside the radius anchored at the player, so even
        // the innermost step still covers that player's feet.
        private static readonly float[] ShrinkSteps = { 1f, 0.75f, 0.5f, 0.25f, 0f };

        // Shrink each player's distance range until a spot is legal, with
        // sixteen tries per step.
        private const int PlaceTries = 16;

        /// <summary>
        /// Scales both ends of the distance range by each step in turn, for up to 5 × 16 = 80
        /// candidates. Example: near 5 to 8 tries 5–8, 3.75–6, 2.5–4, 1.25–2, then 0, which is the
        /// player's own spot. The last step fails only when that spot is within the boss distance.
        /// </summary>
        private static bool TryPlaceShrinking(Vector3 playerPos, Vector3 arenaCenter, float limit,
            Vector3 bossPos, float nearMin, float nearMax, float minBossDistance, out Vector3 pos)
        {
            foreach (float step in ShrinkSteps)
            {
                if (TryPlace(playerPos, arenaCenter, limit, bossPos,
                    nearMin * step, nearMax * step, minBossDistance, out pos)) return true;
            }

            pos = Vector3.zero;
            return false;
        }

        /// <summary>
        /// Picks a random angle and a distance in [nearMin, nearMax] around the player. It clamps
        /// the result inside limit and flattens it to the arena floor height. A candidate too close
        /// to the boss is rejected.
        /// </summary>
        private static bool TryPlace(Vector3 playerPos, Vector3 arenaCenter, float limit,
            Vector3 bossPos, float nearMin, float nearMax, float minBossDistance, out Vector3 pos)
        {
            for (int i = 0; i < PlaceTries; i++)
            {
                float angle = UnityEngine.Random.value * Mathf.PI * 2f;
                Vector3 c = playerPos + new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle))
                    * UnityEngine.Random.Range(nearMin, nearMax);
                c = MountainSkillCommon.ClampInside(c, arenaCenter, limit);
                c.y = arenaCenter.y;
                if (SwampSkillCommon.Horizontal(c, bossPos) < minBossDistance) continue;
                pos = c;
                return true;
            }

            pos = Vector3.zero;
            return false;
        }

        // Runs under the boss's coroutine so both die with the boss.
        internal static IEnumerator Run(Character boss, ZNetView nview, ArenaLifecycleComponent arena, PlainsHazardState hazards, Dictionary<string, object> p, float untilWaveSeconds)
        {
            float radius = (float)RiftJson.GetNum(p, "safeCircleRadius", 2.5);
            float duration = (float)RiftJson.GetNum(p, "safeCircleSeconds", 8);
            if (arena == null || radius <= 0f || duration <= 0f) yield break;

            float lead = (float)RiftJson.GetNum(p, "safeCircleLeadSeconds", 5);
            float nearMin = (float)RiftJson.GetNum(p, "safeCircleNearMin", 5);
            float nearMax = Mathf.Max(nearMin, (float)RiftJson.GetNum(p, "safeCircleNearMax", 8));
            float minBossDistance = (float)RiftJson.GetNum(p, "safeCircleMinBossDistance", 4);
            bool sendRadius = RiftJson.GetBool(p, "safeCircleSendRadius", false);
            bool knockWave = RiftJson.GetBool(p, "safeCircleKnockWave", false);
            // Waits until lead seconds before the wave deadline. Example: 20 s with a 5 s lead
            // waits 15 s. A lead at or past the deadline gives no wait.
            float wavePhaseEnd = Time.time + Mathf.Max(0f, untilWaveSeconds - lead);
            while (Time.time < wavePhaseEnd)
            {
                yield return null;
                if (boss == null || boss.IsDead() || nview == null || !nview.IsValid()) yield break;
            }

            // Checked again after the wait, since the boss or its view may be gone by now.
            if (boss == null || boss.IsDead() || nview == null || !nview.IsValid() || arena == null) yield break;
            Vector3 arenaCenter = arena.transform.position;
            // Keeps the whole circle on the floor with 1 m spare. Example: radius 30 and circle
            // 2.5 give a centre limit of 26.5.
            float limit = arena.FloorRadius - radius - 1f;
            // One circle is made per qualifying player, with no merging. Players standing close
            // together get overlapping circles.
            foreach (Player pl in Player.GetAllPlayers())
            {
                if (pl == null || pl.IsDead()) continue;
                // Players more than 2 m past the floor edge get no circle.
                if (SwampSkillCommon.Horizontal(pl.transform.position, arenaCenter) > arena.FloorRadius + 2f) continue;
                if (!TryPlaceShrinking(pl.transform.position, arenaCenter, limit, boss.transform.position,
                    nearMin, nearMax, minBossDistance, out Vector3 pos))
                {
                    // Every step failed: place it at the player's feet, clamped
                    // inside the arena.
                    Plugin.Log.LogWarning("[Rift] 파란 보호 마법진 위치를 찾지 못해 플레이어 발밑에 배치합니다");
                    pos = MountainSkillCommon.ClampInside(pl.transform.position, arenaCenter, limit);
                    pos.y = arenaCenter.y;
                }

                // Each circle expires on its own at Time.time plus duration.
                hazards.AddSafeCircle(pos, radius, Time.time + duration);
                // With sendRadius, the event id carries the radius in hundredths (2.5 becomes
                // 250). Otherwise the id is a random positive integer.
                if (sendRadius)
                    PlainsSkillCommon.Evt(nview, Mathf.RoundToInt(radius * 100f), 72, pos, duration);
                else
                    PlainsSkillCommon.Evt(nview, UnityEngine.Random.Range(1, int.MaxValue), 70, pos, duration);
                if (knockWave) ShieldShareKnock.GatherWave(p, boss, nview, arena, pos, radius, 73);
            }
        }
    }

    // controlling-seeker - homing meteors.
    internal static class SeekerMeteorSkill
    {
        private const float UpdateInterval = 0.2f;
        /// <summary>
        /// Shared by every run and increased once per meteor, so each meteor's events carry their
        /// own id.
        /// </summary>
        private static int _nextId;

        internal static IEnumerator Run(BossPhaseController owner, Character boss, Dictionary<string, object> p)
        {
            float first = (float)RiftJson.GetNum(p, "firstDelay", 6);
            float repeat = (float)RiftJson.GetNum(p, "repeatInterval", 15);
            float minDistance = (float)RiftJson.GetNum(p, "minDistance", 8);
            // 0 means no limit in Pick.
            int maxTargets = RiftJson.GetInt(p, "maxTargets", 0);
            float checkRadius = (float)RiftJson.GetNum(p, "arenaCheckRadius", 80);
            double stopAtHpPercent = RiftJson.GetNum(p, "stopAtHpPercent", 0);
            // Owned returns a view only while the boss is alive, above the stop threshold and
            // owned by this peer. Every check in this skill goes through it.
            if (Owned(boss, stopAtHpPercent) == null) yield break;
            PlainsBundle.Preload();

            // A meteor stays with the player it started with until it lands or
            // its target dies. Busy targets are left out of the pick.
            var busy = new HashSet<long>();
            var readyAt = new Dictionary<long, float>();
            // The first delay is polled in 0.5 s steps and rounds up. Example: 6 s takes 12 waits,
            // and 6.2 s takes 13.
            for (float elapsed = 0f; elapsed < first; elapsed += 0.5f)
            {
                yield return new WaitForSeconds(0.5f);
                if (Owned(boss, stopAtHpPercent) == null) yield break;
            }

            while (Owned(boss, stopAtHpPercent) != null)
            {
                // Fetched again, since the loop condition's result is not kept.
                ZNetView nv = Owned(boss, stopAtHpPercent);
                if (nv == null) yield break;
                // No meteors while a phase skill is active.
                if (owner.Hazards.ActivePhaseSkill.Length > 0)
                {
                    yield return new WaitForSeconds(0.5f);
                    continue;
                }
                ArenaLifecycleComponent arena = MountainSkillCommon.FindArena(boss.transform.position);
                List<Player> targets = Pick(boss, arena, checkRadius, minDistance, maxTargets, busy, readyAt);
                if (targets.Count == 0)
                {
                    yield return new WaitForSeconds(0.5f);
                    continue;
                }

                PlainsSkillCommon.Taunt(boss, "rift_taunt_seeker");
                foreach (Player target in targets)
                {
                    // The player is marked busy before the meteor starts, so the next pass 0.5 s
                    // later skips them.
                    busy.Add(target.GetPlayerID());
                    owner.StartCoroutine(Meteor(owner, boss, nv, p, arena, target, ++_nextId, busy, readyAt, repeat));
                }

                yield return new WaitForSeconds(0.5f);
            }
        }

        private static ZNetView Owned(Character boss, double stopAtHpPercent)
        {
            if (boss == null || boss.IsDead() || boss.GetHealthPercentage() <= stopAtHpPercent) return null;
            ZNetView nv = boss.GetComponent<ZNetView>();
            return nv != null && nv.IsOwner() ? nv : null;
        }

        private static List<Player> Pick(Character boss, ArenaLifecycleComponent arena, float checkRadius, float minDistance,
            int maxTargets, HashSet<long> busy, Dictionary<long, float> readyAt)
        {
            // Drops players that are busy, still on cooldown, or more than 2 m past the floor
            // edge. It then removes random players until at most maxTargets remain.
            List<Player> targets = MountainSkillCommon.Targets(boss, checkRadius, minDistance);
            targets.RemoveAll(pl =>
                busy.Contains(pl.GetPlayerID()) ||
                readyAt.TryGetValue(pl.GetPlayerID(), out float at) && Time.time < at ||
                // Never while the player is outside the arena.
                arena != null && SwampSkillCommon.Horizontal(pl.transform.position, arena.transform.position) > arena.FloorRadius + 2f);
            while (maxTargets > 0 && targets.Count > maxTargets) targets.RemoveAt(UnityEngine.Random.Range(0, targets.Count));
            return targets;
        }

        private static IEnumerator Meteor(BossPhaseController owner, Character boss, ZNetView nview,
            Dictionary<string, object> p, ArenaLifecycleComponent arena, Player target, int id, HashSet<long> busy,
            Dictionary<long, float> readyAt, float repeatInterval)
        {
            float spawnOffset = (float)RiftJson.GetNum(p, "spawnOffset", 6);
            float hover = (float)RiftJson.GetNum(p, "hoverHeight", 3);
            float followSeconds = (float)RiftJson.GetNum(p, "followSeconds", 8);
            float followSpeed = (float)RiftJson.GetNum(p, "followSpeed", 6.75);
            float lockSeconds = (float)RiftJson.GetNum(p, "lockSeconds", 1);
            float stillSpeed = (float)RiftJson.GetNum(p, "stillSpeed", 0.8);
            float blastRadius = (float)RiftJson.GetNum(p, "blastRadius", 3.5);
            double damage = RiftJson.GetNum(p, "damagePercentOfMaxHealth", 0.15);
            double stopAtHpPercent = RiftJson.GetNum(p, "stopAtHpPercent", 0);
            // Captured before the try, so the finally block can release this player even after the
            // target object is gone.
            long playerId = target.GetPlayerID();
            try
            {
            float floorY = PlainsSkillCommon.FloorY(arena, boss);
            Vector3 center = arena != null ? arena.transform.position : boss.transform.position;
            // Without an arena, the meteor is kept within 80 m of the boss.
            float limit = arena != null ? Mathf.Max(0f, arena.FloorRadius - 1f) : 80f;
            // Hovers above the higher of the floor and the target's feet.
            float altitude = Mathf.Max(floorY, target.transform.position.y) + hover;
            float angle = UnityEngine.Random.value * Mathf.PI * 2f;
            Vector3 pos = target.transform.position + new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * spawnOffset;
            pos = MountainSkillCommon.ClampInside(pos, center, limit);
            pos.y = altitude;
            PlainsSkillCommon.Evt(nview, id, 60, pos, followSeconds);
            float sinceSend = 0f;
            float elapsed = 0f;
            Vector3 prevTarget = target.transform.position;
            bool counting = false;
            bool vanish = false;
            float countdownEnd = 0f;
            while (true)
            {
                // Leaves with no closing event when the boss stops qualifying. The finally block
                // still runs.
                if (Owned(boss, stopAtHpPercent) == null) yield break;
                if (owner.Hazards.ActivePhaseSkill.Length > 0) { vanish = true; break; }
                float dt = Time.deltaTime;
                bool alive = target != null && !target.IsDead();
                if (alive)
                {
                    Vector3 to = target.transform.position - pos;
                    to.y = 0f;
                    // Moves only horizontally, at up to followSpeed·dt, capped at the remaining
                    // gap so it never overshoots. This keeps going whenever the target is alive,
                    // countdown or not.
                    pos += to.normalized * Mathf.Min(to.magnitude, followSpeed * dt);
                    pos = MountainSkillCommon.ClampInside(pos, center, limit);
                }

                elapsed += dt;
                sinceSend += dt;
                // Every 0.2 s it sends a position event and checks the target's speed. Example:
                // 0.1 m moved in 0.2 s is 0.5 m/s, below the 0.8 default, so the countdown starts.
                if (sinceSend >= UpdateInterval)
                {
                    if (!counting && alive &&
                        SwampSkillCommon.Horizontal(target.transform.position, prevTarget) / sinceSend < stillSpeed)
                        counting = true;
                    if (alive) prevTarget = target.transform.position;
                    sinceSend = 0f;
                    PlainsSkillCommon.Evt(nview, id, 61, pos, 0f);
                    // The target died before the countdown began: nothing left
                    // to lock onto, so the meteor quietly goes away. If the
                    // countdown already began, it finishes on the locked spot.
                    if (!counting && !alive) { vanish = true; break; }
                    // Otherwise the countdown starts once followSeconds have passed.
                    if (!counting && elapsed >= followSeconds) counting = true;
                    // The countdown end is set once. After that, only reaching it ends the loop.
                    if (counting && countdownEnd <= 0f)
                    {
                        countdownEnd = Time.time + lockSeconds;
                        PlainsSkillCommon.Evt(nview, id, 62, new Vector3(pos.x, floorY, pos.z), lockSeconds);
                    }
                }

                if (countdownEnd > 0f && Time.time >= countdownEnd) break;
                yield return null;
            }

            // A meteor that vanishes sends its closing event and deals no damage.
            if (vanish)
            {
                PlainsSkillCommon.Evt(nview, id, 64, pos, 0f);
                yield break;
            }

            // Re-check at impact: the boss must be the one dealing the hit.
            Vector3 ground = new Vector3(pos.x, floorY, pos.z);
            // SFX fire off the authoritative position right before LAND is sent.
            PlainsSkillCommon.Evt(nview, id, 61, pos, 0f);
            // If the boss stopped qualifying during the last frame, no impact event is sent and no
            // damage is dealt.
            if (Owned(boss, stopAtHpPercent) == null) yield break;
            PlainsSkillCommon.Evt(nview, id, 63, ground, 0f);
            // Every living player within blastRadius of the impact point is hit, not only the
            // target.
            foreach (Player hit in Player.GetAllPlayers())
            {
                if (hit == null || hit.IsDead()) continue;
                if (SwampSkillCommon.Horizontal(hit.transform.position, ground) > blastRadius) continue;
                SwampSkillCommon.Hit(boss, nview, hit, damage);
            }
            }
            finally
            {
                // Runs on landing and on every early exit, so Pick can choose this player again
                // after repeatInterval (15 s by default).
                busy.Remove(playerId);
                // Reuse cooldown for this player.
                readyAt[playerId] = Time.time + repeatInterval;
            }
        }
    }
}
