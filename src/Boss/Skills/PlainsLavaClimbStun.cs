/*
 * Runs a timed stun on the boss as a coroutine. It pauses the owner's skills until the stun ends,
 * freezes AI and physics through PoisonJarStun.Freeze, staggers the boss, marks it stunned and
 * broadcasts a Rift_FrostEvt start event. It then re-applies the freeze every 0.25 seconds until
 * time runs out or the boss or its network view stops being alive, valid and owned. The finally
 * block clears the mark, re-enables the AI and resets the pause, and sends the closing event only
 * while a live boss is still owned.
 */
using System.Collections;
using System.Collections.Generic;
using Rift.Config;
using UnityEngine;

namespace Rift.Boss.Skills
{
    // plains_lava_climb용 기절 코루틴: `seconds` 동안 모션·AI·스킬을 멈추고,
    // 만료 시 AI·스킬을 되돌린다.
    internal static class PlainsLavaClimbStun
    {
        internal static IEnumerator Run(BossPhaseController owner, Character boss,
            ZNetView nview, float seconds)
        {
            // A zero or negative duration returns before any pause, freeze or event is set up.
            if (owner == null || boss == null || seconds <= 0f) yield break;

            BaseAI ai = boss.GetComponent<BaseAI>();
            Rigidbody body = boss.GetComponent<Rigidbody>();
            owner.SkillsPausedUntil = Time.time + seconds;
            PoisonJarStun.Freeze(boss, ai, body);
            boss.Stagger(Vector3.zero);
            BossStunMark.Begin(boss, seconds);
            nview.InvokeRPC(ZNetView.Everybody, "Rift_FrostEvt",
                0, 13, boss.transform.position, seconds);

            try
            {
                float end = Time.time + seconds;
                while (Time.time < end)
                {
                    yield return new WaitForSeconds(0.25f);
                    if (owner == null || boss == null || boss.IsDead() || nview == null || !nview.IsValid()
                        || !nview.IsOwner()) break;
                    // 기절 유지 중에도 AI·물리를 계속 묶어 둔다.
                    PoisonJarStun.Freeze(boss, ai, body);
                }
            }
            finally
            {
                BossStunMark.End(boss);
                if (ai != null) ai.enabled = true;
                if (owner != null) owner.SkillsPausedUntil = 0f;
                if (boss != null && !boss.IsDead() && nview != null && nview.IsValid()
                    && nview.IsOwner())
                    nview.InvokeRPC(ZNetView.Everybody, "Rift_FrostEvt",
                        0, 14, boss.transform.position, 0f);
            }
        }
    }
}
