/*
 * Pins a boss in place for a set time as a coroutine. It zeroes the four movement speeds and stops
 * the AI, and in "idle" mode it also disables the AI. Then on each tick of up to 0.1 s it clears
 * horizontal velocity and snaps the boss back over the anchor once it drifts past snapDistance
 * horizontally. The owner's AnchorDepth counts overlapping holds, so only the first hold saves the
 * original speeds and only the last one to end restores them.
 */
using System.Collections;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using Rift.Arena;
using Rift.Config;
using UnityEngine;

namespace Rift.Boss.Skills;

internal static class BossAnchor
{
    private const float TickSeconds = 0.1f;

    /// <summary>
    /// Only x and z are pulled to the anchor, so the boss can still fall or rise. The try/finally
    /// restores state even when the loop exits early through yield break.
    /// </summary>
    internal static IEnumerator Hold(BossPhaseController owner, Character boss, Vector3 anchorPos, float seconds,
        string holdMode = "pin", float snapDistance = 0.5f)
    {
        if (owner == null || boss == null || seconds <= 0f)
        {
            yield break;
        }

        ZNetView nview = boss.GetComponent<ZNetView>();
        Rigidbody body = boss.GetComponent<Rigidbody>();
        BaseAI baseAI = boss.GetComponent<BaseAI>();
        bool idle = holdMode == "idle";
        bool disabledAi = false;
        // Saving only at depth 0 matters because a nested hold would otherwise save the already
        // zeroed speeds and later restore zeros.
        if (owner.AnchorDepth == 0)
        {
            owner.AnchorSavedSpeeds = new Vector4(boss.m_speed, boss.m_walkSpeed, boss.m_runSpeed, boss.m_swimSpeed);
        }
        owner.AnchorDepth++;
        try
        {
            SetSpeeds(boss, 0f);
            baseAI?.StopMoving();
            if (idle && baseAI != null && baseAI.enabled)
            {
                baseAI.enabled = false;
                disabledAi = true;
            }
            float end = Time.time + seconds;
            while (Time.time < end)
            {
                // The wait is capped at 0.1 s and floored at 0.02 s, so the last tick lands near
                // the end. For example, with 0.05 s left the wait is 0.05 s.
                yield return new WaitForSeconds(Mathf.Min(TickSeconds, Mathf.Max(0.02f, end - Time.time)));
                // The hold stops once the boss dies or this peer no longer owns its network
                // object, so only the owning peer keeps writing its position.
                if (boss == null || boss.IsDead() || nview == null || !nview.IsValid() || !nview.IsOwner())
                {
                    yield break;
                }
                if (body != null)
                {
                    body.velocity = new Vector3(0f, body.velocity.y, 0f);
                }
                Vector3 pos = boss.transform.position;
                float dx = pos.x - anchorPos.x;
                float dz = pos.z - anchorPos.z;
                // This compares squared horizontal distance. With the default 0.5, a drift of 0.4
                // is left alone and a drift of 0.6 snaps back.
                if (dx * dx + dz * dz > snapDistance * snapDistance)
                {
                    Vector3 fixedPos = new Vector3(anchorPos.x, pos.y, anchorPos.z);
                    boss.transform.position = fixedPos;
                    if (body != null)
                    {
                        body.position = fixedPos;
                    }
                }
            }
        }
        finally
        {
            owner.AnchorDepth--;
            if (owner.AnchorDepth <= 0)
            {
                owner.AnchorDepth = 0;
                if (boss != null)
                {
                    Vector4 s = owner.AnchorSavedSpeeds;
                    boss.m_speed = s.x; boss.m_walkSpeed = s.y; boss.m_runSpeed = s.z; boss.m_swimSpeed = s.w;
                }
            }
            // Only the hold that disabled the AI turns it back on.
            if (disabledAi && baseAI != null)
            {
                baseAI.enabled = true;
            }
        }
    }

    private static void SetSpeeds(Character boss, float v)
    {
        boss.m_speed = v;
        boss.m_walkSpeed = v;
        boss.m_runSpeed = v;
        boss.m_swimSpeed = v;
    }
}
