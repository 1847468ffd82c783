/*
 * Runs a stomp shockwave made of repeated pulses. In each pulse the boss is halted and a warning
 * RPC is broadcast. After a wind-up, a ring grows from 0 to ringRadius over warningDuration while
 * the owner resolves damage for players it reaches. An impact RPC follows, then the rest of
 * pulseInterval is waited. PlayWarningEffect and PlayImpactEffect build visuals from prefab
 * effects when available and fall back to procedural rings.
 */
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
    internal static class FloorWaveSkill
    {
        private static readonly Color WarningColor = new Color(1f, 0f, 0f, 1f);
        private static readonly Color ImpactColor = new Color(1f, 0.9f, 0.2f, 1f);
        private const float MeadowsWaveVolumeScale = 0.65f;

        internal static IEnumerator Run(BossPhaseController owner, Character boss, Dictionary<string, object> p)
        {
            int pulseCount = RiftJson.GetInt(p, "pulseCount", 5);
            float pulseInterval = (float)RiftJson.GetNum(p, "pulseInterval", 4.5);
            float warningDuration = (float)RiftJson.GetNum(p, "warningDuration", 4f);
            // The damage tiers come from the config, with damagePercentOfMaxHealth as the default
            // and the owner's tier as input.
            List<WaveDamage.Tier> damageTiers = WaveDamage.ParseTiers(p, RiftJson.GetNum(p, "damagePercentOfMaxHealth", 0.20), owner.Tier);
            float arenaCheckRadius = (float)RiftJson.GetNum(p, "arenaCheckRadius", 100.0);
            float ringRadius = (float)RiftJson.GetNum(p, "ringRadius", 100.0);
            string animTriggerName = RiftJson.GetStr(p, "animTriggerName", "attack_stomp");
            double stopAtHpPercent = RiftJson.GetNum(p, "stopAtHpPercent", 0.65);
            float knockbackDistance = (float)RiftJson.GetNum(p, "knockbackDistance", 5d);
            // 头顶说话：施法开始瞬间由 owner 端弹出"震地波"气泡。
            if (boss != null)
            {
                ZNetView tauntNview = boss.GetComponent<ZNetView>();
                // Only the owner shows the taunt text.
                if (tauntNview != null && tauntNview.IsOwner())
                {
                    Vector3 headPos = boss.transform.position + Vector3.up * 4f;
                    DamageText.instance?.ShowText(DamageText.TextType.Bonus, headPos, RiftLocalization.Get("rift_taunt_floor_wave"));
                }
            }
            float chargeLead = Mathf.Max(0f, (float)RiftJson.GetNum(p, "chargeLeadSeconds", 0.3));
            // Runs at least pulseCount pulses, then keeps pulsing while the boss is alive and
            // above stopAtHpPercent. With 5 pulses and a boss still above 0.65, a sixth pulse
            // starts.
            for (int pulse = 0; pulse < pulseCount || (boss != null && !boss.IsDead() && boss.GetHealthPercentage() > stopAtHpPercent); pulse++)
            {
                if (boss == null || boss.IsDead()) yield break;
                ZNetView nview = boss.GetComponent<ZNetView>();
                Vector3 pos = boss.transform.position;
                BaseAI baseAI = boss.GetComponent<BaseAI>();
                Rigidbody body = boss.GetComponent<Rigidbody>();
                baseAI?.StopMoving();
                // The AI stays disabled for the whole pulse. It is re-enabled on each death exit
                // below and after the warning loop.
                if (baseAI != null) baseAI.enabled = false;
                if (body != null) body.velocity = Vector3.zero;
                boss.m_zanim?.SetTrigger(animTriggerName);
                // The warning position is sampled before the wind-up, while damage below uses the
                // boss's live position each frame.
                if (nview != null && nview.IsOwner()) nview.InvokeRPC(ZNetView.Everybody, "Rift_FloorWaveWarning", pos);
                // Waits chargeLead seconds frame by frame before the ring starts growing.
                for (float lead = 0f; lead < chargeLead; lead += Time.deltaTime)
                {
                    if (boss == null || boss.IsDead())
                    {
                        if (baseAI != null) baseAI.enabled = true;
                        yield break;
                    }
                    yield return null;
                }
                // A fresh set for each pulse, passed to the resolver to track players already
                // handled in this pulse.
                HashSet<long> resolvedPlayers = new HashSet<long>();
                float elapsed = 0f;
                while (elapsed < warningDuration)
                {
                    if (boss == null || boss.IsDead())
                    {
                        if (baseAI != null) baseAI.enabled = true;
                        yield break;
                    }
                    elapsed += Time.deltaTime;
                    if (nview != null && nview.IsOwner())
                    {
                        float t = Mathf.Clamp01(elapsed / warningDuration);
                        // The growth is quadratic. Halfway through a 4 s warning with radius 100,
                        // the ring is at 100×0.5² = 25, so it starts slowly and accelerates.
                        float currentRadius = ringRadius * t * t;
                        ResolveReachedPlayers(boss, boss.transform.position, currentRadius, arenaCheckRadius, damageTiers, resolvedPlayers, knockbackDistance);
                    }
                    yield return null;
                }
                if (baseAI != null) baseAI.enabled = true;
                if (boss == null || boss.IsDead()) yield break;
                nview = boss.GetComponent<ZNetView>();
                pos = boss.transform.position;
                if (nview != null && nview.IsOwner()) nview.InvokeRPC(ZNetView.Everybody, "Rift_FloorWaveImpact", pos);
                // With defaults, 4.5 − 4 = 0.5 s. If warningDuration is at least pulseInterval,
                // there is no extra wait, and chargeLead always adds to the pulse length.
                float remaining = pulseInterval - warningDuration;
                if (remaining > 0f) yield return new WaitForSeconds(remaining);
            }
        }

        /// <summary>
        /// Delegates to WaveSkillCommon with the IsAirborne filter. The callback makes the owner
        /// broadcast a hit-effect RPC 0.3 units above each player resolved.
        /// </summary>
        private static void ResolveReachedPlayers(Character boss, Vector3 bossPos, float currentRadius, float checkRadius, List<WaveDamage.Tier> damageTiers, HashSet<long> resolvedPlayers, float knockbackDistance)
        {
            WaveSkillCommon.ResolveReachedPlayers(boss, bossPos, currentRadius, checkRadius, damageTiers, resolvedPlayers, WaveSkillCommon.IsAirborne,
                player => { ZNetView nview = boss.GetComponent<ZNetView>(); if (nview != null && nview.IsOwner()) nview.InvokeRPC(ZNetView.Everybody, "Rift_FloorWaveHitVfx", player.transform.position + Vector3.up * 0.3f); }, knockbackDistance);
        }

        internal static void PlayHitVfx(Vector3 pos) => WaveSkillCommon.PlayHitVfx(pos);
        /// <summary>
        /// Uses the prefab wave when one is returned; otherwise it creates a red procedural ring
        /// growing from 0 to ringRadius. The warning sound plays either way at 0.65 volume.
        /// </summary>
        internal static GameObject PlayWarningEffect(MonoBehaviour host, Vector3 pos, float ringRadius, float warningDuration, float chargeLead)
        {
            GameObject created = MeadowsPrefabVFX.Wave(host, pos, ringRadius, warningDuration, false, 0.1f, chargeLead) ?? ProceduralVFX.CreateExpandingRing(host, pos, 0f, ringRadius, WarningColor, warningDuration, 0.1f, chargeLead);
            ProceduralAudio.PlayLayeredWarningSfx(pos, MeadowsWaveVolumeScale);
            return created;
        }
        /// <summary>
        /// The fallback impact ring spans 0.9× to 1.15× of ringRadius for 0.3 s.
        /// </summary>
        internal static GameObject PlayImpactEffect(MonoBehaviour host, Vector3 pos, float ringRadius) =>
            MeadowsPrefabVFX.Impact(host, pos, ringRadius, 0.3f) ?? ProceduralVFX.CreateExpandingRing(host, pos, ringRadius * 0.9f, ringRadius * 1.15f, ImpactColor, 0.3f, 0.1f);
    }
}
