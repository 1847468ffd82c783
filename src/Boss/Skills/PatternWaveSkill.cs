/*
 * Runs the pattern wave attack. Each pulse picks up or down from the configured pattern, may
 * freeze the boss for the stomp, broadcasts a warning and waits a short lead. A ring then grows
 * over warningDuration, each player it reaches is resolved once through WaveSkillCommon, and
 * finally the impact is broadcast. Damage resolution and the broadcasts run only on the peer
 * owning the boss's view; the Play methods build the local warning, impact and hit visuals.
 */
using System.Collections;
using System.Collections.Generic;
using Rift.Audio;
using Rift.Config;
using Rift.VFX;
using UnityEngine;

namespace Rift.Boss.Skills;

// 위/아래 패턴 파동 — "up"은 숙이거나 구르고, "down"은 점프해서 피한다
internal static class PatternWaveSkill
{
    private const float MeadowsWaveVolumeScale = 0.65f;
    private static readonly Color WarningColorDown = new(1f, 0f, 0f, 1f);
    private static readonly Color WarningColorUp = new(0.2f, 0.5f, 1f, 1f);
    private static readonly Color ImpactColor = new(1f, 0.9f, 0.2f, 1f);
    /// <summary>
    /// Used when the config has no pattern.
    /// </summary>
    private static readonly string[] DefaultPattern = { "up", "down", "up", "up", "down" };

    internal static IEnumerator Run(BossPhaseController owner, Character boss, Dictionary<string, object> p)
    {
        string[] pattern = ParsePattern(p);
        int pulseCount = RiftJson.GetInt(p, "pulseCount", pattern.Length);
        float pulseInterval = (float)RiftJson.GetNum(p, "pulseInterval", 3.5);
        float warningDuration = (float)RiftJson.GetNum(p, "warningDuration", 2.8);
        List<WaveDamage.Tier> damageTiers = WaveDamage.ParseTiers(p, RiftJson.GetNum(p, "damagePercentOfMaxHealth", 0.2), owner.Tier);
        float arenaCheckRadius = (float)RiftJson.GetNum(p, "arenaCheckRadius", 100d);
        float ringRadius = (float)RiftJson.GetNum(p, "ringRadius", 100d);
        float waveHeight = (float)RiftJson.GetNum(p, "waveHeight", 2d);
        string animTriggerName = RiftJson.GetStr(p, "animTriggerName", "attack_stomp");
        double stopAtHpPercent = RiftJson.GetNum(p, "stopAtHpPercent", 0d);
        // Until this many up pulses have started, the boss is stopped and animated on each pulse;
        // after that its AI keeps running.
        int unleashAiAfterUpCount = RiftJson.GetInt(p, "unleashAiAfterUpCount", 3);
        float knockbackDistance = (float)RiftJson.GetNum(p, "knockbackDistance", 5d);
        float chargeLead = Mathf.Max(0f, (float)RiftJson.GetNum(p, "chargeLeadSeconds", 0.3));
        int upCount = 0;

        // 정해진 횟수를 다 친 뒤에는 정지 체력까지 계속 반복
        for (int pulse = 0; pulse < pulseCount || (boss != null && !boss.IsDead() && boss.GetHealthPercentage() > stopAtHpPercent); pulse++)
        {
            if (boss == null || boss.IsDead()) yield break;
            bool isUp = pattern[pulse % pattern.Length] == "up";
            // Checked before this pulse is counted: with the default pattern and a limit of 3,
            // pulses one to four freeze the boss, and the fifth (a down) is the first with the AI
            // left running.
            bool aiUnleashed = upCount >= unleashAiAfterUpCount;
            if (isUp) upCount++;

            ZNetView nview = boss.GetComponent<ZNetView>();
            Vector3 pos = boss.transform.position;
            BaseAI baseAI = boss.GetComponent<BaseAI>();
            if (!aiUnleashed)
            {
                Rigidbody body = boss.GetComponent<Rigidbody>();
                baseAI?.StopMoving();
                // The AI is disabled for this pulse and enabled again after the warning, or on an
                // early exit while waiting.
                if (baseAI != null) baseAI.enabled = false;
                if (body != null) body.velocity = Vector3.zero;
                boss.m_zanim?.SetTrigger(animTriggerName);
            }
            if (nview != null && nview.IsOwner()) nview.InvokeRPC(ZNetView.Everybody, "Rift_PatternWaveWarning", pos, isUp);

            // Lead delay before the ring starts growing; it adds to the pulse period.
            for (float lead = 0f; lead < chargeLead; lead += Time.deltaTime)
            {
                if (boss == null || boss.IsDead())
                {
                    if (baseAI != null) baseAI.enabled = true;
                    yield break;
                }
                yield return null;
            }

            // Holds the ids of players already resolved this pulse, so each is hit or spared at
            // most once.
            HashSet<long> resolvedPlayers = new();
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
                    // Quadratic growth: with ringRadius 100 and a 2.8 s warning, the ring is 25 m
                    // at 1.4 s and 100 m at the end.
                    float currentRadius = ringRadius * t * t;
                    ResolveReachedPlayers(boss, boss.transform.position, currentRadius, arenaCheckRadius, damageTiers, isUp, resolvedPlayers, knockbackDistance);
                }
                yield return null;
            }

            if (!aiUnleashed && baseAI != null) baseAI.enabled = true;
            if (boss == null || boss.IsDead()) yield break;
            nview = boss.GetComponent<ZNetView>();
            pos = boss.transform.position;
            if (nview != null && nview.IsOwner()) nview.InvokeRPC(ZNetView.Everybody, "Rift_PatternWaveImpact", pos, isUp);

            // The gap after the impact subtracts only the warning time: the defaults give 0.3 +
            // 2.8 + 0.7 = 3.8 s per pulse, and a warning longer than the interval leaves no gap.
            float remaining = pulseInterval - warningDuration;
            if (remaining > 0f) yield return new WaitForSeconds(remaining);
        }
    }

    private static string[] ParsePattern(Dictionary<string, object> p)
    {
        List<object> raw = RiftJson.GetArr(p, "pattern");
        if (raw.Count == 0) return DefaultPattern;
        string[] result = new string[raw.Count];
        // Any entry that is not the string "up" becomes "down".
        for (int i = 0; i < raw.Count; i++) result[i] = raw[i] as string == "up" ? "up" : "down";
        return result;
    }

    private static void ResolveReachedPlayers(Character boss, Vector3 bossPos, float currentRadius, float checkRadius, List<WaveDamage.Tier> damageTiers, bool isUp, HashSet<long> resolvedPlayers, float knockbackDistance)
    {
        // Up waves spare players who are crouching or rolling, and down waves spare airborne ones;
        // a hit sends the hit VFX RPC at the head for up and just above the feet for down.
        WaveSkillCommon.ResolveReachedPlayers(boss, bossPos, currentRadius, checkRadius, damageTiers, resolvedPlayers,
            player => isUp ? WaveSkillCommon.IsCrouchingOrRolling(player) : WaveSkillCommon.IsAirborne(player),
            player =>
            {
                Vector3 hitPos = isUp ? player.GetHeadPoint() : player.transform.position + Vector3.up * 0.3f;
                ZNetView view = boss.GetComponent<ZNetView>();
                if (view != null && view.IsOwner()) view.InvokeRPC(ZNetView.Everybody, "Rift_PatternWaveHitVfx", hitPos, isUp);
            },
            knockbackDistance, null);
    }

    internal static void PlayHitVfx(Vector3 pos, bool isUp) => WaveSkillCommon.PlayHitVfx(pos);

    internal static GameObject PlayWarningEffect(MonoBehaviour host, Vector3 pos, float ringRadius, float warningDuration, float waveHeight, bool isUp, float chargeLead)
    {
        // Blue for up and red for down; a down ring is drawn 0.1 high and an up ring at
        // waveHeight.
        Color color = isUp ? WarningColorUp : WarningColorDown;
        float height = isUp ? waveHeight : 0.1f;
        // Falls back to a procedural ring when the meadows prefab effect returns null.
        GameObject effect = MeadowsPrefabVFX.Wave(host, pos, ringRadius, warningDuration, isUp, waveHeight, chargeLead)
            ?? ProceduralVFX.CreateExpandingRing(host, pos, 0f, ringRadius, color, warningDuration, height, chargeLead);
        ProceduralAudio.PlayLayeredWarningSfx(pos, MeadowsWaveVolumeScale);
        return effect;
    }

    internal static GameObject PlayImpactEffect(MonoBehaviour host, Vector3 pos, float ringRadius, float waveHeight, bool isUp)
    {
        float height = isUp ? waveHeight : 0.1f;
        // The impact lasts 0.3 s; the fallback ring expands from 90% to 115% of ringRadius.
        return MeadowsPrefabVFX.Impact(host, pos, ringRadius, 0.3f)
            ?? ProceduralVFX.CreateExpandingRing(host, pos, ringRadius * 0.9f, ringRadius * 1.15f, ImpactColor, 0.3f, height, 0f);
    }
}
