/*
 * Drops ice discs from above players while the boss flies. Run loops on the owner only, and each
 * round starts one tracking disc per target plus extraDiscs at fixed points near a random target.
 * It then waits until every disc reports through a shared Counter or a timeout passes, and pauses
 * repeatInterval. Each Disc coroutine broadcasts staged Rift_MtnEvt events under its own id,
 * follows its target, waits out the warning, then hits players below it within radius.
 */
using System.Collections;
using System.Collections.Generic;
using Rift.Arena;
using Rift.Config;
using UnityEngine;

namespace Rift.Boss.Skills
{
    internal static class FrostCeilingSkill
    {
        /// <summary>
        /// Incremented for every disc and never reset, so disc ids stay distinct across rounds.
        /// </summary>
        private static int _nextDiscId;

        internal static IEnumerator Run(BossPhaseController owner, Character boss, Dictionary<string, object> p)
        {
            float radius = (float)RiftJson.GetNum(p, "radius", 3.5);
            float heightAboveHead = (float)RiftJson.GetNum(p, "heightAboveHead", 6.0);
            float trackSeconds = (float)RiftJson.GetNum(p, "trackSeconds", 1.6);
            float warningSeconds = (float)RiftJson.GetNum(p, "warningSeconds", 1.2);
            double damagePercent = RiftJson.GetNum(p, "damagePercentOfMaxHealth", 0.16);
            int extraDiscs = RiftJson.GetInt(p, "extraDiscs", 1);
            float repeatInterval = (float)RiftJson.GetNum(p, "repeatInterval", 10.0);
            bool onlyWhileFlying = RiftJson.GetBool(p, "onlyWhileFlying", true);
            float arenaCheckRadius = (float)RiftJson.GetNum(p, "arenaCheckRadius", 120.0);
            double stopAtHpPercent = RiftJson.GetNum(p, "stopAtHpPercent", 0.0);
            while (boss != null && !boss.IsDead() && boss.GetHealthPercentage() > stopAtHpPercent)
            {
                ZNetView nview = boss.GetComponent<ZNetView>();
                if (nview == null || !nview.IsOwner()) yield break;
                List<Player> targets = MountainSkillCommon.Targets(boss, arenaCheckRadius);
                // && binds tighter than ||, so the round is skipped when there are no targets, or
                // when onlyWhileFlying is set and the boss is grounded. Either case polls again
                // after 0.5 s.
                if (targets.Count == 0 || onlyWhileFlying && !boss.IsFlying())
                {
                    yield return new WaitForSeconds(0.5f);
                    continue;
                }
                SwampSkillCommon.Taunt(boss, "rift_taunt_frost_ceiling");
                // Passed by reference to every Disc started this round, so Run can see how many
                // have finished.
                Counter counter = new Counter();
                int discs = 0;
                foreach (Player target in targets)
                {
                    discs++;
                    owner.StartCoroutine(Disc(boss, nview, target, Vector3.zero, heightAboveHead, radius, trackSeconds, warningSeconds, damagePercent, counter));
                }
                ArenaLifecycleComponent arena = MountainSkillCommon.FindArena(boss.transform.position);
                // Extra discs need an arena for clamping and height, so none are placed when no
                // arena is found.
                for (int i = 0; i < extraDiscs && arena != null; i++)
                {
                    Player target = targets[UnityEngine.Random.Range(0, targets.Count)];
                    // Picks a random direction at 1.5–3 radii. With radius 3.5, the distance is
                    // 5.25–10.5 units.
                    Vector2 unit = UnityEngine.Random.insideUnitCircle.normalized * UnityEngine.Random.Range(radius * 1.5f, radius * 3f);
                    // The inset of one radius keeps the whole disc inside the arena floor.
                    Vector3 fixedPos = MountainSkillCommon.ClampInside(target.transform.position + new Vector3(unit.x, 0f, unit.y), arena.transform.position, arena.FloorRadius - radius);
                    fixedPos.y = arena.transform.position.y + heightAboveHead + 1.8f;
                    discs++;
                    // These discs skip tracking and get warningSeconds + trackSeconds of warning,
                    // so they land about when the tracking discs do.
                    owner.StartCoroutine(Disc(boss, nview, null, fixedPos, heightAboveHead, radius, 0f, warningSeconds + trackSeconds, damagePercent, counter));
                }
                // With defaults, 1.6 + 1.2 + 4 = 6.8 s before the round stops waiting on
                // unfinished discs.
                float wait = trackSeconds + warningSeconds + 4f;
                float elapsed = 0f;
                while (counter.Done < discs && elapsed < wait)
                {
                    if (boss == null || boss.IsDead()) yield break;
                    yield return null;
                    elapsed += Time.deltaTime;
                }
                yield return new WaitForSeconds(repeatInterval);
            }
        }

        /// <summary>
        /// Counter.Done is incremented in finally, so every exit counts as finished, including
        /// early yield breaks. Run's wait depends on this.
        /// </summary>
        internal static IEnumerator Disc(Character boss, ZNetView nview, Player target, Vector3 fixedPos, float heightAboveHead, float radius, float trackSeconds, float warningSeconds, double damagePercent, Counter counter)
        {
            try
            {
                int id = ++_nextDiscId;
                Vector3 pos = target != null ? HeadSky(target, heightAboveHead) : fixedPos;
                // Stage 0 is sent once, with the starting position and the radius.
                nview.InvokeRPC(ZNetView.Everybody, "Rift_MtnEvt", id, 0, pos, radius);
                float sendT = 0f;
                // Tracks only when a target was given; fixed discs go straight to the warning
                // stage.
                for (float t = 0f; t < trackSeconds && target != null; t += Time.deltaTime)
                {
                    // Losing ownership mid-track ends the disc without dealing damage.
                    if (boss == null || boss.IsDead() || !nview.IsOwner()) yield break;
                    // If the target dies, the disc stops following and keeps its last position.
                    if (target.IsDead()) break;
                    // Follows at 6 units per second, so a fast-moving player can outrun the disc.
                    pos = Vector3.MoveTowards(pos, HeadSky(target, heightAboveHead), 6f * Time.deltaTime);
                    sendT += Time.deltaTime;
                    // The position is broadcast at most once every 0.15 s rather than every frame.
                    if (sendT >= 0.15f)
                    {
                        sendT = 0f;
                        nview.InvokeRPC(ZNetView.Everybody, "Rift_MtnEvt", id, 1, pos, 0f);
                    }
                    yield return null;
                }
                // Stage 2 carries warningSeconds and is followed by that wait. Stage 3 is sent
                // just before damage.
                nview.InvokeRPC(ZNetView.Everybody, "Rift_MtnEvt", id, 2, pos, warningSeconds);
                yield return new WaitForSeconds(warningSeconds);
                if (boss == null || boss.IsDead()) yield break;
                nview.InvokeRPC(ZNetView.Everybody, "Rift_MtnEvt", id, 3, pos, 0f);
                foreach (Player player in Player.GetAllPlayers())
                {
                    if (player == null || player.IsDead()) continue;
                    // Only players at or below the disc's height are checked. The radius test is
                    // horizontal, so a player at any height below the disc can be hit.
                    if (player.transform.position.y > pos.y) continue;
                    if (SwampSkillCommon.Horizontal(player.transform.position, pos) <= radius) SwampSkillCommon.Hit(boss, nview, player, damagePercent);
                }
            }
            finally
            {
                counter.Done++;
            }
        }

        /// <summary>
        /// Adds 1.8 units above heightAboveHead. The fixed discs in Run use the same offset.
        /// </summary>
        private static Vector3 HeadSky(Player target, float heightAboveHead) => target.transform.position + Vector3.up * (heightAboveHead + 1.8f);
        /// <summary>
        /// A reference type, so increments made by each Disc coroutine are seen by Run.
        /// </summary>
        internal class Counter { internal int Done; }
    }
}
