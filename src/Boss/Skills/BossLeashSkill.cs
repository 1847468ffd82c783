/*
 * Keeps a flying boss inside its arena for as long as the boss lives and this peer owns it. At the
 * start it applies optional flight tuning from the skill parameters. Then, every checkInterval
 * seconds, it finds the arena under the boss and does two things. It steers the AI's move targets
 * inside a soft radius (floor radius minus edgeMargin) and below a ceiling maxAltitude above the
 * arena centre. It also clamps the boss's own position to a looser radius and ceiling, each
 * widened by hardSlack. Outside any arena a tick does nothing, but the loop continues.
 */
using System.Collections;
using System.Collections.Generic;
using BepInEx.Configuration;
using Jotunn.Managers;
using Rift.Arena;
using UnityEngine;
using Rift.Config;

namespace Rift.Boss.Skills;

internal static class BossLeashSkill
{
    internal static IEnumerator Run(BossPhaseController owner, Character boss, Dictionary<string, object> p)
    {
        float edgeMargin = (float)RiftJson.GetNum(p, "edgeMargin", 8.0);
        float maxAltitude = (float)RiftJson.GetNum(p, "maxAltitude", 12.0);
        float hardSlack = (float)RiftJson.GetNum(p, "hardSlack", 5.0);
        // Flooring the interval at 0.05 s means a zero or negative setting cannot shorten the wait
        // further.
        float interval = Mathf.Max(0.05f, (float)RiftJson.GetNum(p, "checkInterval", 0.1));
        ApplyFlightOverrides(boss, p);
        Rigidbody body = boss.GetComponent<Rigidbody>();
        BaseAI ai = boss.GetComponent<BaseAI>();
        // A single WaitForSeconds is built once and reused on every iteration.
        var wait = new WaitForSeconds(interval);
        while (true)
        {
            if (boss == null || boss.IsDead())
            {
                yield break;
            }
            // The view is read every tick, and losing ownership ends the leash on this peer.
            ZNetView nview = boss.GetComponent<ZNetView>();
            if (nview == null || !nview.IsOwner())
            {
                yield break;
            }
            ArenaLifecycleComponent arena = MountainSkillCommon.FindArena(boss.transform.position);
            if (arena != null)
            {
                Vector3 center = arena.transform.position;
                float softLimit = arena.FloorRadius - edgeMargin;
                if (ai != null)
                {
                    SteerTargets(ai, center, softLimit, center.y + maxAltitude);
                }
                // Worked example with the defaults and FloorRadius 40: targets are held within 32
                // horizontally and 12 above centre, while the body is only clamped once it passes
                // 35 or 17.
                HardClamp(boss, body, center, arena.FloorRadius - hardSlack, center.y + maxAltitude + hardSlack);
            }
            yield return wait;
        }
    }

    // 한계 안쪽 점은 그대로 둔다. 바깥 점은 안쪽 가장자리로 끌어오고 고도도 천장 안으로
    // 내린다. arroundPointTarget = Vector3.zero가 '목표 없음'의 약속이라 그 값은 예외로 둔다.
    private static void SteerTargets(BaseAI ai, Vector3 center, float limit, float ceilingY)
    {
        ai.arroundPointTarget = Inside(ai.arroundPointTarget, center, limit, ceilingY);
        ai.m_randomMoveTarget = Inside(ai.m_randomMoveTarget, center, limit, ceilingY);
    }

    /// <summary>
    /// Horizontal limiting is delegated to ClampInside. Only the height is capped here, so a target
    /// below the ceiling keeps its y.
    /// </summary>
    private static Vector3 Inside(Vector3 target, Vector3 center, float limit, float ceilingY)
    {
        if (target == Vector3.zero)
        {
            return target;
        }
        Vector3 clamped = MountainSkillCommon.ClampInside(target, center, limit);
        if (clamped.y > ceilingY)
        {
            clamped.y = ceilingY;
        }
        return clamped;
    }

    // 한계를 넘어서면 그 안으로 되돌리고, 그 방향으로 향하던 속도 성분만 지운다.
    private static void HardClamp(Character boss, Rigidbody body, Vector3 center, float limit, float ceilingY)
    {
        Vector3 pos = boss.transform.position;
        Vector3 fixedPos = MountainSkillCommon.ClampInside(pos, center, limit);
        // Any change made by ClampInside means the boss was outside the radius.
        bool wideOut = fixedPos != pos;

        bool tooHigh = fixedPos.y > ceilingY;
        // A boss that sank more than 0.5 below the arena centre is lifted to 0.5 above it.
        bool tooLow = fixedPos.y < center.y - 0.5f;
        if (tooHigh)
        {
            fixedPos.y = ceilingY;
        }
        if (tooLow)
        {
            fixedPos.y = center.y + 0.5f;
        }
        if (!wideOut && !tooHigh && !tooLow)
        {
            return;
        }

        if (body != null)
        {
            body.position = fixedPos;
            Vector3 v = body.velocity;
            if (wideOut)
            {
                // Only the outward part of the velocity is removed, so the boss can still slide
                // along the edge or move back inward. For example, velocity (3,0,4) with outward
                // (1,0,0) becomes (0,0,4).
                Vector3 outward = new Vector3(pos.x - center.x, 0f, pos.z - center.z).normalized;
                float speed = Vector3.Dot(v, outward);
                if (speed > 0f)
                {
                    v -= outward * speed;
                }
            }
            if (tooHigh && v.y > 0f)
            {
                v.y = 0f;
            }
            if (tooLow && v.y < 0f)
            {
                v.y = 0f;
            }
            body.velocity = v;
        }
        // The transform is written as well, so the correction still happens when there is no
        // Rigidbody.
        boss.transform.position = fixedPos;
    }

    /// <summary>
    /// Logs the AI's flight values before changing anything. Each override applies only when its
    /// parameter is above zero, so the default 0 keeps the prefab's value. circleTargetDistance
    /// applies only when the AI is a MonsterAI.
    /// </summary>
    private static void ApplyFlightOverrides(Character boss, Dictionary<string, object> p)
    {
        BaseAI ai = boss.GetComponent<BaseAI>();
        if (ai == null)
        {
            return;
        }
        MonsterAI monsterAi = ai as MonsterAI;
        Plugin.Log.LogInfo($"[Rift] 모더 비행 AI 원래 값: randomFly={ai.m_randomFly} flyAlt={ai.m_flyAltitudeMin:F1}~{ai.m_flyAltitudeMax:F1} maxLandAlt={ai.m_maxLandAltitude:F1} air={ai.m_airDuration:F1}s ground={ai.m_groundDuration:F1}s takeoff={ai.m_takeoffTime:F1}s randomMoveRange={ai.m_randomMoveRange:F1} circleDist={(monsterAi != null ? monsterAi.m_circleTargetDistance.ToString("F1") : "-")}");
        float v;
        if ((v = (float)RiftJson.GetNum(p, "flyAltitudeMin", 0.0)) > 0f)
        {
            ai.m_flyAltitudeMin = v;
        }
        if ((v = (float)RiftJson.GetNum(p, "flyAltitudeMax", 0.0)) > 0f)
        {
            ai.m_flyAltitudeMax = v;
        }
        if ((v = (float)RiftJson.GetNum(p, "maxLandAltitude", 0.0)) > 0f)
        {
            ai.m_maxLandAltitude = v;
        }
        if ((v = (float)RiftJson.GetNum(p, "airDuration", 0.0)) > 0f)
        {
            ai.m_airDuration = v;
        }
        if ((v = (float)RiftJson.GetNum(p, "groundDuration", 0.0)) > 0f)
        {
            ai.m_groundDuration = v;
        }
        if ((v = (float)RiftJson.GetNum(p, "randomMoveRange", 0.0)) > 0f)
        {
            ai.m_randomMoveRange = v;
        }
        if (monsterAi != null && (v = (float)RiftJson.GetNum(p, "circleTargetDistance", 0.0)) > 0f)
        {
            monsterAi.m_circleTargetDistance = v;
        }
    }
}
