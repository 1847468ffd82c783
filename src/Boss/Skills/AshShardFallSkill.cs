/*
 * Runs one shard-fall attack as a coroutine: after a cast wait it places one mark per meteor,
 * moves chased marks onto their players for a number of steps, locks them, sends the fall, and
 * then damages players standing under any mark. Each wait is followed by a fresh
 * MistSkillCommon.CanRun check against stopAtHp, so the attack ends early once that check fails.
 * All marks share one per-mark id across their chase, lock and fall events. RandomPoint and Clamp
 * keep every mark on floorY and within limit of the arena center.
 */
using System.Collections;
using System.Collections.Generic;
using Rift.Arena;
using Rift.Config;
using UnityEngine;

namespace Rift.Boss.Skills
{
    internal static class AshShardFallSkill
    {
        internal const string Id = "fader_shard_fall";

        internal static IEnumerator RunOnce(BossPhaseController owner, Character boss, Dictionary<string, object> p, float arenaCheckRadius, double stopAtHp, AshRubbleField rubble = null)
        {
            if (!MistSkillCommon.CanRun(boss, stopAtHp)) yield break;
            ZNetView nview = boss.GetComponent<ZNetView>();
            if (nview == null) yield break;
            ArenaLifecycleComponent arena = MountainSkillCommon.FindArena(boss.transform.position);
            if (MistSkillCommon.ArenaPlayers(boss, arena, arenaCheckRadius).Count == 0) yield break;
            int perPlayer = RiftJson.GetInt(p, "meteorsPerPlayer", 1);
            int extra = RiftJson.GetInt(p, "extraMeteors", 2);
            int max = RiftJson.GetInt(p, "maxMeteors", 12);
            float markRadius = (float)RiftJson.GetNum(p, "markRadius", 3.5);
            float chase = (float)RiftJson.GetNum(p, "chaseSeconds", 3);
            float chaseInterval = Mathf.Max(0.2f, (float)RiftJson.GetNum(p, "chaseInterval", 0.5));
            float chaseMark = Mathf.Max(0.3f, (float)RiftJson.GetNum(p, "chaseMarkSeconds", 0.6));
            float lockSeconds = Mathf.Max(0.3f, (float)RiftJson.GetNum(p, "lockSeconds", 1.2));
            float fallSeconds = Mathf.Max(0.1f, (float)RiftJson.GetNum(p, "fallSeconds", 0.6));
            float castSeconds = Mathf.Max(0f, (float)RiftJson.GetNum(p, "castSeconds", 1));
            double damage = RiftJson.GetNum(p, "damagePercentOfMaxHealth", 0.18);
            // Limit is shrunk by markRadius so a whole mark circle fits inside the arena; with the
            // 25 m fallback arena radius and the defaults, min(50, 25) - 3.5 gives 21.5.
            float limit = Mathf.Min((float)RiftJson.GetNum(p, "arenaLimitRadius", 50), AshSkillCommon.ArenaRadius(arena)) - markRadius;
            string animTrigger = PlainsSkillCommon.ResolveCastTrigger(boss, RiftJson.GetStr(p, "animTriggerName", ""));
            BaseAI cast = SwampSkillCommon.BeginCast(boss, animTrigger, false);
            // EndCast is in finally so it runs both after a normal wait and when the iterator is
            // disposed during the wait.
            try { yield return MistSkillCommon.Wait(boss, castSeconds, stopAtHp); }
            finally { SwampSkillCommon.EndCast(cast); }
            if (!MistSkillCommon.CanRun(boss, stopAtHp)) yield break;
            Vector3 center = AshSkillCommon.ArenaCenter(arena, boss);
            float floorY = MistLevel.BaseY(owner, arena, boss);
            // Players are fetched again after the cast, so targets reflect who is in the arena now
            // rather than when the attack began.
            List<Player> players = MistSkillCommon.ArenaPlayers(boss, arena, arenaCheckRadius);
            int count = AshP4Math.MeteorCount(players.Count, perPlayer, extra, max);
            if (count == 0) yield break;
            Player[] targets = new Player[count];
            // The first chased slots follow players round-robin; with 3 players and perPlayer 2,
            // chased is 6 and slots 0 to 5 follow players 0,1,2,0,1,2, while any later slot stays
            // null and keeps its random mark.
            int chased = players.Count * Mathf.Max(0, perPlayer);
            for (int i = 0; i < count; i++) targets[i] = i < chased ? players[i % players.Count] : null;
            Vector3[] marks = new Vector3[count];
            int[] ids = new int[count];
            // Ids are taken once here and reused by the chase, lock and fall events, so every
            // event for one mark carries the same id.
            for (int i = 0; i < count; i++) { ids[i] = MistSkillCommon.NextId(); marks[i] = RandomPoint(center, floorY, limit); }
            for (int steps = AshP4Math.ChaseSteps(chase, chaseInterval), s = 0; s < steps; s++)
            {
                if (!MistSkillCommon.CanRun(boss, stopAtHp)) yield break;
                for (int i = 0; i < count; i++)
                {
                    // A dead or missing target leaves its mark at the last position, so the marker
                    // stops moving instead of jumping.
                    if (targets[i] != null && !targets[i].IsDead()) marks[i] = Clamp(targets[i].transform.position, center, floorY, limit);
                    AshSkillCommon.Evt(nview, ids[i], 121, marks[i], chaseMark);
                }
                yield return MistSkillCommon.Wait(boss, chaseInterval, stopAtHp);
            }
            if (!MistSkillCommon.CanRun(boss, stopAtHp)) yield break;
            for (int i = 0; i < count; i++)
            {
                // This is the final position update; after the lock event the marks no longer
                // follow players.
                if (targets[i] != null && !targets[i].IsDead()) marks[i] = Clamp(targets[i].transform.position, center, floorY, limit);
                AshSkillCommon.Evt(nview, ids[i], 121, marks[i], lockSeconds);
            }
            yield return MistSkillCommon.Wait(boss, lockSeconds, stopAtHp);
            if (!MistSkillCommon.CanRun(boss, stopAtHp)) yield break;
            for (int i = 0; i < count; i++) AshSkillCommon.Evt(nview, ids[i], 122, marks[i], fallSeconds);
            yield return MistSkillCommon.Wait(boss, fallSeconds, stopAtHp);
            if (!MistSkillCommon.CanRun(boss, stopAtHp)) yield break;
            // Rubble receives the same mark positions that are used for damage.
            if (rubble != null) rubble.Impact(marks, markRadius);
            // All players are scanned rather than only the arena list, and SameLevel filters out
            // those on another level from the boss.
            foreach (Player player in Player.GetAllPlayers())
            {
                if (player == null || player.IsDead() || !SwampSkillCommon.SameLevel(boss.transform.position, player.transform.position)) continue;
                for (int i = 0; i < marks.Length; i++)
                {
                    if (SwampSkillCommon.Horizontal(player.transform.position, marks[i]) > markRadius) continue;
                    BoneCycleCommon.HitFlat(boss, nview, player, damage);
                    // The break limits each player to one hit even when several marks overlap
                    // them.
                    break;
                }
            }
        }

        /// <summary>
        /// Taking the square root of a uniform value spreads points evenly over the disc's area
        /// instead of bunching them at the center, and Max(1, limit) keeps the disc at least 1 m
        /// wide.
        /// </summary>
        private static Vector3 RandomPoint(Vector3 center, float floorY, float limit)
        {
            float angle = Random.value * Mathf.PI * 2f;
            float distance = Mathf.Sqrt(Random.value) * Mathf.Max(1f, limit);
            return new Vector3(center.x + Mathf.Cos(angle) * distance, floorY, center.z + Mathf.Sin(angle) * distance);
        }

        /// <summary>
        /// Pulls a position in along its own direction from the center to at most limit and drops
        /// it to floorY; a player 30 m out with limit 21.5 is moved to 21.5 m on the same bearing.
        /// </summary>
        private static Vector3 Clamp(Vector3 pos, Vector3 center, float floorY, float limit)
        {
            Vector2 d = new Vector2(pos.x - center.x, pos.z - center.z);
            if (d.magnitude > limit) d = d.normalized * limit;
            return new Vector3(center.x + d.x, floorY, center.z + d.y);
        }
    }
}
