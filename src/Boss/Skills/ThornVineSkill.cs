/*
 * Runs a boss skill that sends vines along the ground toward players and erupts them at the
 * players' feet. Run picks living players within checkRadius who are not horizontally closer than
 * minDistance, taunts, plays an animation and starts VineRoutine for each vine on the owner. It
 * then waits until the vines report done through a shared Counter or a guard time runs out, and
 * pauses for repeatInterval. Each vine broadcasts typed "Rift_VineEvt" events for its start,
 * movement, warning and eruption, and deals damage at the eruption. PlayEvent maps an event type
 * to sound and visuals.
 */
using System.Collections;
using System.Collections.Generic;
using Rift.Audio;
using Rift.Config;
using UnityEngine;

namespace Rift.Boss.Skills
{
    internal static class ThornVineSkill
    {
        /// <summary>
        /// This id counter is shared by all casts and never reset, so each vine gets a distinct id
        /// in its events.
        /// </summary>
        private static int _nextVineId;

        internal static IEnumerator Run(BossPhaseController owner, Character boss, Dictionary<string, object> p)
        {
            int vinesPerPlayer = RiftJson.GetInt(p, "vinesPerPlayer", 2);
            float chaseSeconds = (float)RiftJson.GetNum(p, "chaseSeconds", 2.4);
            float speed = (float)RiftJson.GetNum(p, "vineSpeed", 6.0);
            float warn = (float)RiftJson.GetNum(p, "surfaceWarning", 0.9);
            float radius = (float)RiftJson.GetNum(p, "radius", 2.8);
            double pct = RiftJson.GetNum(p, "damagePercentOfMaxHealth", 0.18);
            float repeat = (float)RiftJson.GetNum(p, "repeatInterval", 9.0);
            float stagger = (float)RiftJson.GetNum(p, "staggerSeconds", 0.8);
            float checkRadius = (float)RiftJson.GetNum(p, "arenaCheckRadius", 100.0);
            float minDistance = (float)RiftJson.GetNum(p, "minDistance", 8.0);
            string anim = RiftJson.GetStr(p, "animTriggerName", "");
            double stopAtHpPercent = RiftJson.GetNum(p, "stopAtHpPercent", 0.0);
            WaitForSeconds longPoll = new WaitForSeconds(0.5f);

            // A stopAtHpPercent of 0 lets the skill run until the boss dies.
            while (boss != null && !boss.IsDead() && boss.GetHealthPercentage() > stopAtHpPercent)
            {
                ZNetView nview = boss.GetComponent<ZNetView>();
                if (nview == null || !nview.IsOwner()) yield break;

                var targets = new List<Player>();
                foreach (var pl in Player.GetAllPlayers())
                {
                    if (pl == null || pl.IsDead()) continue;
                    if (Vector3.Distance(pl.transform.position, boss.transform.position) > checkRadius) continue;
                    if (SwampSkillCommon.Horizontal(pl.transform.position, boss.transform.position) < minDistance) continue;
                    targets.Add(pl);
                }
                // With no valid targets the boss does not cast and checks again after half a
                // second.
                if (targets.Count == 0) { yield return longPoll; continue; }

                SwampSkillCommon.Taunt(boss, "rift_taunt_vine");
                string trigger = GroundEruptionSkill.PickAnimatorTrigger(boss, GroundEruptionSkill.ResolveStompTrigger(boss, anim));
                if (trigger.Length > 0) boss.m_zanim?.SetTrigger(trigger);

                var counter = new Counter();
                int vines = 0;
                foreach (Player target in targets)
                    for (int i = 0; i < vinesPerPlayer; i++)
                    {
                        vines++;
                        // Each later vine for a player starts one stagger later and chases 0.4
                        // seconds longer. For example, with stagger 0.8 the second vine starts at
                        // 0.8 seconds and chases for 2.8 seconds.
                        owner.StartCoroutine(VineRoutine(boss, nview, ++_nextVineId, target, i * stagger,
                            chaseSeconds + i * 0.4f, speed, warn, radius, pct, checkRadius, counter));
                    }

                // The guard stops the wait from running forever if a vine never reports done. For
                // example, 2 vines, 0.8 stagger, 2.4 chase and 0.9 warning give 1.6 + 2.4 + 0.9 +
                // 6 = 10.9 seconds.
                float guard = vinesPerPlayer * stagger + chaseSeconds + warn + 6f, elapsed = 0f;
                while (counter.Done < vines && elapsed < guard)
                {
                    if (boss == null || boss.IsDead()) yield break;
                    yield return null;
                    elapsed += Time.deltaTime;
                }
                yield return new WaitForSeconds(repeat);
            }
        }

        /// <summary>
        /// The counter is a class so that every vine routine shares one instance by reference. An
        /// int passed in would be copied into each iterator.
        /// </summary>
        private class Counter { internal int Done; }

        private static IEnumerator VineRoutine(Character boss, ZNetView nview, int id, Player target, float startDelay,
            float chase, float speed, float warn, float radius, double damagePercent, float checkRadius, Counter counter)
        {
            // The finally block counts the vine as done on every exit path, including each early
            // yield break.
            try
            {
                if (startDelay > 0f) yield return new WaitForSeconds(startDelay);
                if (boss == null || boss.IsDead() || nview == null || !nview.IsOwner()) yield break;

                Vector2 jitter = Random.insideUnitCircle * 1.5f;
                // The vine head starts at the boss, offset by up to 1.5 units.
                Vector3 head = boss.transform.position + new Vector3(jitter.x, 0f, jitter.y);
                nview.InvokeRPC(ZNetView.Everybody, "Rift_VineEvt", id, 0, head, speed);

                float sendT = 0f;
                for (float t = 0f; t < chase; t += Time.deltaTime)
                {
                    if (boss == null || boss.IsDead() || !nview.IsOwner()) yield break;
                    // A lost target is replaced by the nearest living player within checkRadius.
                    // If none is found, the head stays where it is.
                    if (target == null || target.IsDead()) target = NearestPlayer(head, checkRadius);
                    if (target != null)
                    {
                        // The goal keeps the head's own height, so the head moves only
                        // horizontally.
                        Vector3 goal = new Vector3(target.transform.position.x, head.y, target.transform.position.z);
                        head = Vector3.MoveTowards(head, goal, speed * Time.deltaTime);
                    }
                    sendT += Time.deltaTime;
                    // The head position is broadcast at most every 0.2 seconds instead of every
                    // frame.
                    if (sendT >= 0.2f)
                    {
                        sendT = 0f;
                        nview.InvokeRPC(ZNetView.Everybody, "Rift_VineEvt", id, 1, head, 0f);
                    }
                    yield return null;
                }

                if (target == null || target.IsDead()) target = NearestPlayer(head, checkRadius);
                // The eruption lands on the target's position, or at the head when no player is
                // left.
                Vector3 surface = target != null ? target.transform.position : head;
                nview.InvokeRPC(ZNetView.Everybody, "Rift_VineEvt", id, 2, surface, warn);
                yield return new WaitForSeconds(warn);
                if (boss == null || boss.IsDead()) yield break;
                nview.InvokeRPC(ZNetView.Everybody, "Rift_VineEvt", id, 3, surface, 0f);
                // Every player within the radius is hit, not only the target, and Hit still skips
                // players on a different level.
                foreach (Player pl in Player.GetAllPlayers())
                {
                    if (pl == null || pl.IsDead()) continue;
                    if (SwampSkillCommon.Horizontal(pl.transform.position, surface) <= radius)
                        SwampSkillCommon.Hit(boss, nview, pl, damagePercent);
                }
            }
            finally { counter.Done++; }
        }

        /// <summary>
        /// Returns null when no living player is strictly closer than maxDist.
        /// </summary>
        private static Player NearestPlayer(Vector3 from, float maxDist)
        {
            Player best = null;
            float bestDist = maxDist;
            foreach (Player pl in Player.GetAllPlayers())
            {
                if (pl == null || pl.IsDead()) continue;
                float d = Vector3.Distance(pl.transform.position, from);
                if (d < bestDist) { bestDist = d; best = pl; }
            }
            return best;
        }

        internal static GameObject PlayEvent(MonoBehaviour host, int id, int type, Vector3 pos, float f, float radius)
        {
            // Type 1, the movement update, has no sound.
            switch (type)
            {
                case 0: ForestAudio.PlayVineStart(pos); break;
                case 2: ForestAudio.PlayVineSurface(pos, f); break;
                case 3: ForestAudio.PlayVineErupt(pos); break;
            }
            GameObject vine = VFX.ForestPrefabVFX.VineEvent(host, id, type, pos, f, radius);
            // If the prefab visual returns null for the warning, a procedural ground burst is used
            // instead.
            if (type == 2 && vine == null)
                vine = VFX.ProceduralVFX.CreateGroundBurst(host, pos, radius,
                    new Color(0.45f, 1f, 0.2f, 1f), new Color(0.85f, 1f, 0.5f, 1f), f);
            return vine;
        }
    }
}
