/*
 * Runs a repeating boss lightning attack as a coroutine, with settings read from a parameter
 * dictionary that falls back to defaults. In each cycle the boss taunts and casts, sends a cloud
 * effect to every client, then plays several rounds of marked strike points: a warning, a strike,
 * and damage to players standing inside any strike circle. The Play methods each pair a visual
 * with a sound for the start, mark and strike stages.
 */
using System.Collections;
using System.Collections.Generic;
using Rift.Audio;
using Rift.Config;
using Rift.VFX;
using UnityEngine;

namespace Rift.Boss.Skills;

internal static class ThunderstormSkill
{
    private const float StrikeVolumeScale = 0.5f;

    internal static IEnumerator Run(BossPhaseController owner,
        Character boss, Dictionary<string, object> p)
    {
        int rounds = RiftJson.GetInt(p, "rounds", 6);
        int extraStrikes = RiftJson.GetInt(p, "extraStrikes", 2);
        float strikeRadius = (float)RiftJson.GetNum(p, "strikeRadius", 3.5);
        float warningSeconds = (float)RiftJson.GetNum(p, "warningSeconds", 1.4);
        float warningSecondsEnd = (float)RiftJson.GetNum(p, "warningSecondsEnd", 0.9);
        float roundGap = (float)RiftJson.GetNum(p, "roundGap", 1.6);
        double damagePercent = RiftJson.GetNum(p, "damagePercentOfMaxHealth", 0.16);
        float cloudHeight = (float)RiftJson.GetNum(p, "cloudHeight", 26.0);
        float repeatInterval = (float)RiftJson.GetNum(p, "repeatInterval", 14.0);
        float arenaCheckRadius = (float)RiftJson.GetNum(p, "arenaCheckRadius", 100.0);
        string animTrigger = RiftJson.GetStr(p, "animTriggerName", "attack_stomp");
        double stopAtHpPercent = RiftJson.GetNum(p, "stopAtHpPercent", 0.0);
        // The attack repeats while the boss lives and its health percentage stays above
        // stopAtHpPercent, so the default of 0 runs it until death.
        while (!(boss == null || boss.IsDead()) && boss.GetHealthPercentage() > stopAtHpPercent)
        {
            ZNetView nv = boss.GetComponent<ZNetView>();
            // Only the owning peer sends the RPCs and applies damage, so if ownership is lost the
            // coroutine ends instead of striking from two places.
            if (nv == null || !nv.IsOwner()) yield break;
            SwampSkillCommon.Taunt(boss, "rift_taunt_storm");
            BaseAI ai = SwampSkillCommon.BeginCast(boss, animTrigger);
            // The cloud duration is planned with the starting warning time, so it is at least as
            // long as the rounds take: with the defaults, 2.5 + 6 × (1.4 + 1.6) + 2 = 22.5
            // seconds.
            float totalDur = 2.5f + rounds * (warningSeconds + roundGap) + 2f;
            nv.InvokeRPC(ZNetView.Everybody, "Rift_StormStart",
                new object[] { boss.transform.position, cloudHeight, totalDur });
            yield return new WaitForSeconds(2.5f);
            SwampSkillCommon.EndCast(ai);
            for (int r = 0; r < rounds; r++)
            {
                if (boss == null || boss.IsDead()) yield break;
                bool isLast = (r == rounds - 1);
                // The warning shrinks linearly over the rounds. With the defaults, round 0 gets
                // 1.4 s, round 2 gets 1.4 − 0.5 × 0.4 = 1.2 s, and round 5 gets 0.9 s. A single
                // round uses the end value.
                float warn = Mathf.Lerp(warningSeconds, warningSecondsEnd,
                    rounds <= 1 ? 1f : (float)r / (rounds - 1));
                // The final round adds two more strike points.
                List<Vector3> strikes = Points(boss, extraStrikes + (isLast ? 2 : 0),
                    strikeRadius, arenaCheckRadius);
                foreach (Vector3 strike in strikes)
                    nv.InvokeRPC(ZNetView.Everybody, "Rift_StormMark",
                        new object[] { strike, strikeRadius, warn });
                yield return new WaitForSeconds(warn);
                // The boss may have died during the warning, so it is checked again before any
                // strike lands.
                if (boss == null || boss.IsDead()) yield break;
                foreach (Vector3 strike in strikes)
                    nv.InvokeRPC(ZNetView.Everybody, "Rift_StormStrike",
                        new object[] { strike, cloudHeight });
                // Hits are judged by horizontal distance at the moment of the strike, so moving
                // out during the warning avoids damage. The break limits each player to one hit
                // per round, even where circles overlap.
                foreach (Player player in Player.GetAllPlayers())
                {
                    if (player == null || player.IsDead()) continue;
                    foreach (Vector3 strike in strikes)
                        if (SwampSkillCommon.Horizontal(player.transform.position, strike) <= strikeRadius)
                        {
                            SwampSkillCommon.Hit(boss, nv, player, damagePercent);
                            break;
                        }
                }
                yield return new WaitForSeconds(roundGap);
            }
            // A pause between cycles; ownership and health are checked again before the next one.
            yield return new WaitForSeconds(repeatInterval);
        }
    }

    private static List<Vector3> Points(Character boss, int extra, float radius, float checkRadius)
    {
        // Living players within checkRadius of the boss are counted so that strikes scale with
        // them: for example, 3 nearby players with extra 2 ask Place for 5 points.
        int count = 0;
        foreach (Player p in Player.GetAllPlayers())
            if (p != null && !p.IsDead() &&
                Vector3.Distance(p.transform.position, boss.transform.position) <= checkRadius)
                count++;
        return PoisonMireSkill.Place(boss, count + extra, count, radius, checkRadius);
    }

    internal static GameObject PlayStartEffect(MonoBehaviour host, Vector3 center, float cloudHeight, float duration)
    {
        GameObject root = MeadowsPrefabVFX.Clouds(host, center, cloudHeight, duration);
        StormAudio.PlayGather(center);
        return root;
    }

    internal static GameObject PlayMarkEffect(MonoBehaviour host, Vector3 pos, float radius, float warn)
    {
        GameObject marker = MeadowsPrefabVFX.Marker(host, pos, radius, warn);
        StormAudio.PlayCharge(pos, warn);
        return marker;
    }

    internal static GameObject PlayStrikeEffect(MonoBehaviour host, Vector3 pos, float cloudHeight)
    {
        GameObject effect = MeadowsPrefabVFX.Strike(host, pos, cloudHeight, 3.6f);
        StormAudio.PlayStrike(pos, StrikeVolumeScale);
        return effect;
    }
}
