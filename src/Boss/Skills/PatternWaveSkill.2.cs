/*
 * Runs a boss attack made of pulses, each an "up" or a "down" wave, taken from a configurable
 * pattern that repeats by index. For each pulse the network owner broadcasts a warning RPC and the
 * coroutine waits a short charge lead. It then grows a damage radius each frame and hands reached
 * players to the shared wave resolver, which spares them by stance, and finally broadcasts an
 * impact RPC. During early pulses the boss AI is switched off and turned back on before the next
 * pulse or when the boss dies. The Play methods build the matching visuals, preferring a prefab
 * effect and falling back to a procedural ring.
 */
using System.Collections;
using System.Collections.Generic;
using Rift.Config;
using Rift.VFX;
using UnityEngine;

namespace Rift.Boss.Skills
{
    /// <summary>
    /// Up/down wave pattern: down = expanding ground wave (airborne players
    /// are spared), up = wave from the boss (crouching or rolling players are spared).
    /// </summary>
    internal static class PatternWaveSkill
    {
        private static readonly Color WarningColorDown = new Color(1f, 0f, 0f, 1f); // Red
        private static readonly Color WarningColorUp = new Color(0.2f, 0.5f, 1f, 1f); // Blue
        private static readonly Color ImpactColor = new Color(1f, 0.9f, 0.2f, 1f); // Yellow
        /// <summary>
        /// Used when the config gives no pattern entries; with the default pulse count of five,
        /// each entry plays once before the health condition alone keeps the loop going.
        /// </summary>
        private static readonly string[] DefaultPattern =
        {
            "up", "down", "up", "up", "down"
        };

        /// <summary>Volume scale for the Meadows wave warning sound.</summary>
        private const float MeadowsWaveVolumeScale = 0.65f;

        /// <summary>
        /// Reads every tuning value from p with its default, then loops pulses; the boss can die at
        /// any yield, so each wait rechecks it and turns the AI back on before leaving.
        /// </summary>
        internal static IEnumerator Run(BossPhaseController owner, Character boss, Dictionary<string, object> p)
        {
            string[] pattern = ParsePattern(p);
            // Defaults to one pulse per pattern entry.
            int pulseCount = RiftJson.GetInt(p, "pulseCount", pattern.Length);
            float pulseInterval = (float)RiftJson.GetNum(p, "pulseInterval", 3.5);
            float warningDuration = (float)RiftJson.GetNum(p, "warningDuration", 2.8);
            List<WaveDamage.Tier> damageTiers = WaveDamage.ParseTiers(p,
                RiftJson.GetNum(p, "damagePercentOfMaxHealth", 0.20), owner.Tier);
            float arenaCheckRadius = (float)RiftJson.GetNum(p, "arenaCheckRadius", 100.0);
            float ringRadius = (float)RiftJson.GetNum(p, "ringRadius", 100.0);
            float waveHeight = (float)RiftJson.GetNum(p, "waveHeight", 2.0);
            string animTriggerName = RiftJson.GetStr(p, "animTriggerName", "attack_stomp");
            double stopAtHpPercent = RiftJson.GetNum(p, "stopAtHpPercent", 0.0);
            int unleashAiAfterUpCount = RiftJson.GetInt(p, "unleashAiAfterUpCount", 3);
            float knockbackDistance = (float)RiftJson.GetNum(p, "knockbackDistance", 5.0);
            // Negative values are clamped to zero, which skips the lead loop entirely.
            float chargeLead = Mathf.Max(0f, (float)RiftJson.GetNum(p, "chargeLeadSeconds", 0.3));

            int upCount = 0; // counts completed "up" patterns
            // The first pulseCount pulses run unless the boss dies; after that the loop goes on
            // while GetHealthPercentage stays above stopAtHpPercent. The pattern index wraps, so
            // pulse 7 with a five-entry pattern uses entry 2.
            for (int pulse = 0; pulse < pulseCount || (boss != null && !boss.IsDead() && boss.GetHealthPercentage() > stopAtHpPercent); pulse++)
            {
                if (boss == null || boss.IsDead()) yield break;
                bool isUp = pattern[pulse % pattern.Length] == "up";
                // AI stays off until the configured number of "up" pulses has passed.
                bool aiUnleashed = upCount >= unleashAiAfterUpCount;
                if (isUp) upCount++;

                ZNetView nview = boss.GetComponent<ZNetView>();
                Vector3 pos = boss.transform.position;

                // AI off for the pre-up pulses, on as soon as we reach the target.
                BaseAI baseAI = boss.GetComponent<BaseAI>();

                if (!aiUnleashed)
                {
                    // Planted: motion and AI off while charging.
                    Rigidbody body = boss.GetComponent<Rigidbody>();
                    // Planting only happens on pulses that are not unleashed, which are also the
                    // only pulses that fire the animation trigger.
                    baseAI?.StopMoving();
                    if (baseAI != null) baseAI.enabled = false;
                    if (body != null) body.velocity = Vector3.zero;
                    boss.m_zanim?.SetTrigger(animTriggerName);
                }

                // Only the network owner broadcasts, so each pulse sends one warning instead of
                // one per client.
                if (nview != null && nview.IsOwner())
                {
                    nview.InvokeRPC(ZNetView.Everybody, "Rift_PatternWaveWarning", new object[] { pos, isUp });
                }

                // Let the charge animation lead the ground wave.
                for (float lead = 0f; lead < chargeLead; lead += Time.deltaTime)
                {
                    // Each frame of the charge lead checks for death; the AI is turned back on
                    // here because this pulse may have switched it off.
                    if (boss == null || boss.IsDead())
                    {
                        if (baseAI != null) baseAI.enabled = true;
                        yield break;
                    }
                    yield return null;
                }

                // A new set for each pulse, handed to the shared resolver, so each wave starts
                // with no players handled.
                HashSet<long> resolvedPlayers = new HashSet<long>();

                float elapsed = 0f;
                while (elapsed < warningDuration)
                {
                    if (boss == null || boss.IsDead())
                    {
                        // Restore AI on early exit too.
                        if (baseAI != null) baseAI.enabled = true;
                        yield break;
                    }
                    elapsed += Time.deltaTime;

                    if (nview != null && nview.IsOwner())
                    {
                        // Quadratic growth makes the ring start slowly and then speed up. With the
                        // defaults (radius 100, duration 2.8 s), half the time gives t = 0.5 and a
                        // radius of 25.
                        float t = Mathf.Clamp01(elapsed / warningDuration);
                        float currentRadius = ringRadius * t * t;
                        // Uses the boss's position in the current frame rather than pos, so the
                        // damage ring follows a boss that moves while unleashed.
                        ResolveReachedPlayers(boss, boss.transform.position, currentRadius, arenaCheckRadius,
                            damageTiers, isUp, resolvedPlayers, knockbackDistance);
                    }

                    yield return null;
                }

                // Restore BOSS AI (only if we had turned it off) before the next pulse.
                if (!aiUnleashed && baseAI != null) baseAI.enabled = true;

                // View and position are fetched again because the boss may have moved during the
                // warning, and the impact should play where it now stands.
                if (boss == null || boss.IsDead()) yield break;
                nview = boss.GetComponent<ZNetView>();
                pos = boss.transform.position;

                if (nview != null && nview.IsOwner())
                {
                    nview.InvokeRPC(ZNetView.Everybody, "Rift_PatternWaveImpact", new object[] { pos, isUp });
                }

                // Wait out the rest of the pulse interval.
                float remaining = pulseInterval - warningDuration;
                // The charge lead is not subtracted, so with the defaults a pulse takes 0.3 + 2.8
                // + 0.7 = 3.8 s. A non-positive remainder skips the wait.
                if (remaining > 0f) yield return new WaitForSeconds(remaining);
            }
        }

        private static string[] ParsePattern(Dictionary<string, object> p)
        {
            List<object> arr = RiftJson.GetArr(p, "pattern");
            // A pattern array with no entries falls back to the default.
            if (arr.Count == 0) return DefaultPattern;
            string[] pattern = new string[arr.Count];
            for (int i = 0; i < arr.Count; i++)
            {
                // Anything other than the exact string "up", including null and values that are
                // not strings, becomes "down", so later code only ever compares against these two
                // values.
                pattern[i] = arr[i] as string == "up"
                    ? "up"
                    : "down";
            }
            return pattern;
        }

        /// <summary>
        /// Adapts the shared resolver to this skill: the first lambda decides who is spared, and
        /// the second, given a player, broadcasts a hit effect at a point on that player.
        /// </summary>
        private static void ResolveReachedPlayers(Character boss, Vector3 bossPos, float currentRadius, float checkRadius, List<WaveDamage.Tier> damageTiers, bool isUp, HashSet<long> resolvedPlayers, float knockbackDistance)
        {
            // down: airborne players are spared; up: crouching or rolling players are spared.
            // The hit effect is at head height for up, near the ground for down.
            WaveSkillCommon.ResolveReachedPlayers(boss, bossPos, currentRadius, checkRadius,
                damageTiers, resolvedPlayers,
                player => isUp
                    ? WaveSkillCommon.IsCrouchingOrRolling(player)
                    : WaveSkillCommon.IsAirborne(player),
                player =>
                {
                    Vector3 hitPos = isUp
                        ? player.GetHeadPoint()
                        : player.transform.position + Vector3.up * 0.3f;
                    // The owner check is repeated so that only one peer broadcasts each hit
                    // effect.
                    ZNetView nv = boss.GetComponent<ZNetView>();
                    if (nv != null && nv.IsOwner())
                        nv.InvokeRPC(ZNetView.Everybody, "Rift_PatternWaveHitVfx", new object[] { hitPos, isUp });
                }, knockbackDistance);
        }

        internal static void PlayHitVfx(Vector3 pos, bool isUp)
            => WaveSkillCommon.PlayHitVfx(pos);

        /// <summary>
        /// When the prefab helper returns null, a procedural ring in the wave's colour is used
        /// instead; the layered warning sound plays in both cases at the reduced volume scale.
        /// </summary>
        internal static GameObject PlayWarningEffect(MonoBehaviour host, Vector3 pos, float ringRadius, float warningDuration, float waveHeight, bool isUp, float chargeLead)
        {
            // up starts at wave height, down starts from the centre.
            Color color = isUp ? WarningColorUp : WarningColorDown;
            // An up wave's ring starts at waveHeight (2 by default) instead of close to zero.
            float startRadius = isUp ? waveHeight : 0.1f;
            GameObject vfx = MeadowsPrefabVFX.Wave(host, pos, ringRadius, warningDuration, isUp, waveHeight, chargeLead)
                ?? ProceduralVFX.CreateExpandingRing(host, pos, 0f, ringRadius, color, warningDuration, startRadius, chargeLead);
            ProceduralAudio.PlayLayeredWarningSfx(pos, MeadowsWaveVolumeScale);
            return vfx;
        }

        internal static GameObject PlayImpactEffect(MonoBehaviour host, Vector3 pos, float ringRadius, float waveHeight, bool isUp)
        {
            float startRadius = isUp ? waveHeight : 0.1f;
            // Lasts a fixed 0.3 s; the fallback ring spans 0.9 to 1.15 of ringRadius, which is 90
            // to 115 for a radius of 100.
            return MeadowsPrefabVFX.Impact(host, pos, ringRadius, 0.3f)
                ?? ProceduralVFX.CreateExpandingRing(host, pos, ringRadius * 0.9f, ringRadius * 1.15f, ImpactColor, 0.3f, startRadius, 0f);
        }
    }
}
