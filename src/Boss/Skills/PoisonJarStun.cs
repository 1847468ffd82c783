/*
 * Freezes the boss for a given number of seconds. It marks the stun on the controller, pauses
 * skills until the end time, disables the AI and zeroes the boss's velocity. The freeze is
 * re-applied every 0.25 s until time runs out, StunGen changes or the boss dies. A finally block
 * re-enables the AI, clears the pause flags and sends StunEnd if the boss still lives.
 */
using System.Collections;
using Rift.Util;
using UnityEngine;

namespace Rift.Boss.Skills
{
    // 보스 기절 단계(명중 직후부터).
    // 기절 중에는 보스의 AI를 끄고 움직임을 멈추며, 스킬을 일시 중지한다.
    // 시간이 다 되거나 StunGen이 바뀌면 끝난다.
    internal static class PoisonJarStun
    {
        internal static IEnumerator Run(BossPhaseController owner, Character boss, float seconds)
        {
            if (owner == null || boss == null || seconds <= 0f) yield break;
            ZNetView nview = boss.GetComponent<ZNetView>();
            BaseAI ai = boss.GetComponent<BaseAI>();
            Rigidbody body = boss.GetComponent<Rigidbody>();
            // Any code that increments StunGen during the stun, as RunRepeat does on exit, ends
            // this loop at its next check.
            int gen = owner.StunGen;
            owner.StunActive = true;
            owner.SkillsPausedUntil = Time.time + seconds;
            Freeze(boss, ai, body);
            boss.Stagger(Vector3.zero);
            PoisonJarState.Taunt(boss, "rift_taunt_jar_stunned");
            PoisonJarState.Evt(nview, 0, PoisonJarState.Ev.Stun, boss.transform.position, seconds);
            Plugin.Log.LogInfo($"[Rift] 독 항아리: 보스 기절 {seconds:0.#}초");

            float end = Time.time + seconds;
            try
            {
                while (Time.time < end && owner.StunGen == gen)
                {
                    yield return new WaitForSeconds(0.25f);
                    if (owner == null || boss == null || boss.IsDead()) yield break;
                    // Re-freezing each poll keeps the AI disabled and the velocity zero for the
                    // whole stun.
                    Freeze(boss, ai, body);
                }
            }
            finally
            {
                if (ai != null) ai.enabled = true;
                if (owner != null)
                {
                    // The pause is cleared to 0 even if time is left, as when StunGen changed.
                    owner.SkillsPausedUntil = 0f;
                    owner.StunActive = false;
                }
                if (boss != null && !boss.IsDead())
                    PoisonJarState.Evt(nview, 0, PoisonJarState.Ev.StunEnd, boss.transform.position, 0f);
            }
        }

        internal static void Freeze(Character boss, BaseAI ai, Rigidbody body)
        {
            ai?.StopMoving();
            if (ai != null) ai.enabled = false;
            if (body != null) body.velocity = Vector3.zero;
        }

    }
}
