using System.Collections;
using System.Collections.Generic;
using Rift.Arena;
using Rift.Audio;
using Rift.Config;
using Rift.Util;
using Rift.VFX;
using UnityEngine;

namespace Rift.Boss.Skills
{
    // Ground Eruption.
    //
    // A multi-area ground skill. Warning circles are laid over the boss and
    // every living player in range, optionally with extra circles around each
    // of them. The boss plays the stomp pose, then the whole set bursts at
    // once. Each circle gets its own effect at its own point, so the glow
    // lands where the damage is.
    internal static class GroundEruptionSkill
    {
        private struct Circle
        {
            public Vector3 Pos;
            public float Radius;
            public Circle(Vector3 pos, float radius) { Pos = pos; Radius = radius; }
        }

        // Stomp trigger per boss name, read once from the attack animations
        // the boss actually carries.
        private static readonly Dictionary<string, string> StompCache = new Dictionary<string, string>();

        internal static IEnumerator Run(BossPhaseController owner, Character boss, Dictionary<string, object> p)
        {
            var radius = (float)RiftJson.GetNum(p, "radius", 8);
            var playerRadius = (float)RiftJson.GetNum(p, "playerRadius", radius);
            var damagePercent = (float)RiftJson.GetNum(p, "damagePercentOfMaxHealth", 0.2);
            // The floor of 0.1 prevents division by zero, and by negatives, in the warning
            // duration below. At most it stretches the warning to ten times its base length.
            var speedMult = Mathf.Max(0.1f, (float)RiftJson.GetNum(p, "speedMult", 1));
            // The countdown is the tell, so it scales with the encounter's speed.
            var warningDuration = (float)RiftJson.GetNum(p, "warningDuration", 3) / speedMult;
            var repeatInterval = (float)RiftJson.GetNum(p, "repeatInterval", 6);
            // Zero or negative values add no extra circles. Only the boss circle and one per
            // player are used.
            var extraPerTarget = RiftJson.GetInt(p, "extraGroundsPerTarget", 0);
            var tries = RiftJson.GetInt(p, "placementTries", 20);
            var arenaCheckRadius = (float)RiftJson.GetNum(p, "arenaCheckRadius", 100);
            // Configured trigger name, or one detected from the boss's attack animations.
            var anim = ResolveStompTrigger(boss, RiftJson.GetStr(p, "animTriggerName", ""));
            var stopAtHpPercent = RiftJson.GetNum(p, "stopAtHpPercent", 0);

            // The taunt text is shown once per activation and only on the owner, not every round.
            if (boss != null)
            {
                var selfView = boss.GetComponent<ZNetView>();
                if (selfView != null && selfView.IsOwner())
                    DamageText.instance?.ShowText(DamageText.TextType.Bonus, boss.transform.position + Vector3.up * 6f, RiftLocalization.Get("rift_taunt_ground"), false);
            }

            while (true)
            {
                if (boss == null || boss.IsDead()) break;
                if (boss.GetHealthPercentage() <= stopAtHpPercent) break;
                var nview = boss.GetComponent<ZNetView>();
                if (nview == null || !nview.IsOwner()) break;

                // Circles are placed at the moment the warning starts. Players who move afterwards
                // can leave them before the burst.
                var circles = BuildCircles(boss, radius, playerRadius, extraPerTarget, tries, arenaCheckRadius);

                // Freeze in place for the stomp. Disabling the AI also stops it
                // overwriting the clip, which is what makes the pose visible.
                var ai = boss.GetComponent<BaseAI>();
                var body = boss.GetComponent<Rigidbody>();
                ai?.StopMoving();
                // Every exit from the warning wait below re-enables the AI, so the boss is never
                // left frozen.
                if (ai != null) ai.enabled = false;
                if (body != null) body.velocity = Vector3.zero;

                // Animator.SetTrigger silently no-ops on an unknown parameter,
                // so check the trigger exists first, with a prefix-match fallback.
                var animTriggerName = PickAnimatorTrigger(boss, anim);
                if (animTriggerName.Length > 0) boss.m_zanim?.SetTrigger(animTriggerName);

                foreach (var circle in circles)
                    nview.InvokeRPC(ZNetView.Everybody, "Rift_GroundWarning", circle.Pos, circle.Radius, warningDuration);

                var t = 0f;
                while (t < warningDuration)
                {
                    if (boss == null || boss.IsDead())
                    {
                        if (ai != null) ai.enabled = true;
                        yield break;
                    }
                    t += Time.deltaTime;
                    yield return null;
                }

                if (ai != null) ai.enabled = true;
                // The death check must come after the AI is re-enabled and before the burst, so a
                // dead boss deals no damage.
                if (boss == null || boss.IsDead()) yield break;

                foreach (var circle in circles)
                    nview.InvokeRPC(ZNetView.Everybody, "Rift_GroundBurst", circle.Pos);
                ResolveBurst(boss, nview, circles, damagePercent);

                yield return new WaitForSeconds(repeatInterval);
            }
        }

        // One circle over the boss + one per living player in range. When
        // extraPerTarget > 0, each of those also gets extra circles dropped
        // 2 to 3.5 radii away, clamped to the stage's interior limit around
        // the layout center. Picks the candidate with the most clearance from
        // every circle already placed (spreads them out), not just the last
        // random try.
        private static List<Circle> BuildCircles(Character boss, float radius, float playerRadius,
            int extraPerTarget, int tries, float checkRadius)
        {
            var center = boss.transform.position;
            var circles = new List<Circle> { new Circle(center, radius) };

            foreach (var player in Player.GetAllPlayers())
            {
                if (player == null || player.IsDead()) continue;
                if (Vector3.Distance(player.transform.position, center) > checkRadius) continue;
                circles.Add(new Circle(player.transform.position, playerRadius));
            }

            // Extra circles are seeded only from the boss and player circles. Extras never spawn
            // further extras.
            var baseCircles = new List<Circle>(circles);
            if (extraPerTarget <= 0) return circles;

            // Field stages use no arena, and the layout center then falls back to the boss
            // position.
            var arena = FieldStage.Has(boss) ? null : FindArena(center);
            // The arena's position when one was found, the boss's otherwise.
            var layoutCenter = arena != null ? arena.transform.position : center;

            foreach (var hitCircle in baseCircles)
            {
                // The default limit keeps a circle's edge within 30 units of the center, floored
                // at 0. For example, a radius of 8 gives a limit of 22. The final value comes from
                // FieldStage.Limit.
                var interiorLimit = FieldStage.Limit(boss, arena != null,
                    Mathf.Max(0f, 30f - hitCircle.Radius), hitCircle.Radius);

                for (var k = 0; k < extraPerTarget; k++)
                {
                    var bestPos = hitCircle.Pos;
                    // The starting value means the first attempt is always accepted, so bestPos
                    // never stays at the parent circle's own center unless every attempt lands
                    // there.
                    var bestClearance = float.MinValue;

                    for (var attempt = 0; attempt < Mathf.Max(1, tries); attempt++)
                    {
                        var angle = Random.value * Mathf.PI * 2f;
                        // A distance between 2 and 3.5 radii puts the extra circle at or beyond
                        // touching distance from its parent before clamping. For example, a radius
                        // of 8 gives 16 to 28 units.
                        var dist = Random.Range(hitCircle.Radius * 2f, hitCircle.Radius * 3.5f);
                        var candidate = hitCircle.Pos + new Vector3(Mathf.Cos(angle) * dist, 0f, Mathf.Sin(angle) * dist);

                        var fromCenter = new Vector2(candidate.x - layoutCenter.x, candidate.z - layoutCenter.z);
                        if (fromCenter.magnitude > interiorLimit)
                            fromCenter = fromCenter.normalized * interiorLimit;
                        // The parent's height is kept so the effect and damage test stay at that
                        // circle's ground level.
                        candidate = new Vector3(layoutCenter.x + fromCenter.x, hitCircle.Pos.y, layoutCenter.z + fromCenter.y);

                        var worstOverlap = float.MaxValue;
                        // Clearance is the gap between edges, and a negative value means overlap.
                        // The worst value against every circle placed so far is kept, including
                        // extras added earlier in this loop.
                        foreach (var c in circles) worstOverlap = Mathf.Min(worstOverlap, Horizontal(candidate, c.Pos) - hitCircle.Radius - c.Radius);

                        if (worstOverlap > bestClearance)
                        {
                            bestClearance = worstOverlap;
                            bestPos = candidate;
                        }

                        // The search stops at the first candidate that overlaps nothing, so tries
                        // is an upper bound on attempts.
                        if (worstOverlap >= 0f) break;
                    }

                    circles.Add(new Circle(bestPos, hitCircle.Radius));
                }
            }

            return circles;
        }

        // The active arena nearest to pos.
        private static ArenaLifecycleComponent FindArena(Vector3 pos)
        {
            ArenaLifecycleComponent best = null;
            var bestDist = float.MaxValue;
            foreach (var arena in ArenaLifecycleComponent.Active)
            {
                if (arena == null) continue;
                var d = Horizontal(arena.transform.position, pos);
                if (d < bestDist) { bestDist = d; best = arena; }
            }
            return best;
        }

        // Distance on the ground plane, ignoring height.
        private static float Horizontal(Vector3 a, Vector3 b) => new Vector2(a.x - b.x, a.z - b.z).magnitude;

        // Colors of the generated ground warning effect.
        private static readonly Color WarningColor = new Color(0.45f, 1f, 0.2f, 1f);
        private static readonly Color FlashColor = new Color(0.85f, 1f, 0.5f, 1f);

        // The configured trigger name if given; otherwise the first attack
        // animation among the boss's default and random weapons whose name
        // contains "stomp". Cached per boss name.
        internal static string ResolveStompTrigger(Character boss, string configured)
        {
            if (!string.IsNullOrEmpty(configured)) return configured;

            // The cache key is the instance name, so bosses sharing a name share a result. An
            // empty result is also cached, so a missed detection is logged only once.
            if (StompCache.TryGetValue(boss.name, out var cached)) return cached;

            var candidates = new List<string>();
            var humanoid = boss as Humanoid;
            if (humanoid != null)
            {
                var items = new List<GameObject>();
                if (humanoid.m_defaultItems != null) items.AddRange(humanoid.m_defaultItems);
                if (humanoid.m_randomWeapon != null) items.AddRange(humanoid.m_randomWeapon);

                foreach (var prefab in items)
                {
                    var drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
                    var anim = drop?.m_itemData?.m_shared?.m_attack?.m_attackAnimation;
                    if (!string.IsNullOrEmpty(anim)) candidates.Add(anim);
                }
            }

            // The match is case-insensitive, and the first match in default-then-random item order
            // wins.
            var pick = candidates.Find(n => n.ToLowerInvariant().Contains("stomp")) ?? "";
            if (pick.Length == 0)
                Plugin.Log.LogWarning($"[Rift] {boss.name} stomp 애니메이션을 찾지 못함 - 공격 애니메이션 후보: {string.Join(", ", candidates)}");
            else
                Plugin.Log.LogInfo($"[Rift] {boss.name} stomp 트리거 자동 탐지: {pick}");
            StompCache[boss.name] = pick;
            return pick;
        }

        // Animator.SetTrigger ignores unknown parameters, so check the trigger
        // exists. Prefer the exact baseName, then a random trigger parameter
        // sharing that prefix.
        internal static string PickAnimatorTrigger(Character boss, string baseName)
        {
            // An empty name means no trigger is fired at all.
            if (baseName.Length == 0) return "";

            var animator = boss.GetComponentInChildren<Animator>();
            // Without an animator the name cannot be checked, so it is returned unchanged.
            if (animator == null) return baseName;

            var prefixed = new List<string>();
            foreach (var param in animator.parameters)
            {
                if (param.type != AnimatorControllerParameterType.Trigger) continue;
                // An exact match wins immediately, even if prefixed variants were already
                // collected.
                if (param.name == baseName) return baseName;
                if (param.name.StartsWith(baseName)) prefixed.Add(param.name);
            }
            // Several prefixed variants, such as numbered stomp triggers, are chosen between at
            // random on each call.
            return prefixed.Count > 0 ? prefixed[Random.Range(0, prefixed.Count)] : baseName;
        }

        // Damage is determined now, at burst time, not at warning time, so
        // anyone who stepped out of a circle during the warning escapes it.
        private static void ResolveBurst(Character boss, ZNetView nview, List<Circle> circles, float damagePercent)
        {
            foreach (var player in Player.GetAllPlayers())
            {
                if (player == null || player.IsDead()) continue;
                // Players on another level, for example above or below the arena, are skipped even
                // when they stand horizontally inside a circle.
                if (!SwampSkillCommon.SameLevel(boss.transform.position, player.transform.position)) continue;

                var hit = false;
                foreach (var c in circles)
                    if (Horizontal(player.transform.position, c.Pos) <= c.Radius) { hit = true; break; }
                if (!hit) continue;

                // The base damage is a share of the player's own max health, then scaled by
                // distance from the boss. For example, 0.2 of 150 is 30 before reduction.
                var hitData = new HitData(DistanceDamageReduction.Apply(player.GetMaxHealth() * damagePercent, boss.transform.position, player.transform.position))
                {
                    // The hit cannot be dodged or blocked, so leaving the circle is the only way
                    // to avoid it.
                    m_dodgeable = false,
                    m_blockable = false,
                    m_point = player.transform.position
                };
                hitData.SetAttacker(boss);
                player.Damage(hitData);
                nview.InvokeRPC(ZNetView.Everybody, "Rift_FloorWaveHitVfx", player.transform.position + Vector3.up * 0.3f);
            }
        }

        // Ground warning effect: the forest prefab effect when one is
        // available, otherwise a generated ground burst; plus a charge-up
        // sound over the warning's duration.
        internal static GameObject PlayWarningEffect(MonoBehaviour host, Vector3 pos, float radius, float duration)
        {
            var prefab = ForestPrefabVFX.Ground(host, pos, radius, duration)
                ?? ProceduralVFX.CreateGroundBurst(host, pos, radius, WarningColor, FlashColor, duration);

            ProceduralAudio.PlayGroundChargeSfx(pos, duration, 1f);

            return prefab;
        }
    }
}
