/*
 * Shared helpers for swamp boss skills: starting and ending a cast, waiting while skills are
 * paused, owner-only taunt text, hits scaled by the player's max health, damage over time, and
 * sampling the arena floor height. BeginCast returns the boss AI, which must be passed to EndCast.
 * EndCast turns the AI back on unless the boss controller has paused skills. Poison calls Hit once
 * per tick.
 */
using System;
using System.Collections;
using UnityEngine;
using Rift.Arena;

namespace Rift.Boss.Skills
{
    internal static class SwampSkillCommon
    {
        /// <summary>
        /// A single shared wait object is reused by every WaitPaused loop instead of allocating a
        /// new one on each poll.
        /// </summary>
        private static readonly WaitForSeconds PausePoll = new WaitForSeconds(0.25f);

        // 시전 시작: 시전 모션을 튼다. restoreIdle 이면 보스를 제자리에 세우고(이동·속도를 멈춘다),
        // 아니면 움직이던 그대로 둔다. holdHands 면 AI 를 꺼서 공격·추적까지 묶고
        // (EndCast 가 되돌린다), 아니면 AI 는 켜 둔 채 제 공격을 계속하게 둔다.
        internal static BaseAI BeginCast(Character boss, string animTriggerName, bool holdHands = true, bool restoreIdle = true)
        {
            BaseAI baseAI = boss.GetComponent<BaseAI>();
            Rigidbody body = boss.GetComponent<Rigidbody>();
            if (restoreIdle) baseAI?.StopMoving();
            if (baseAI != null && holdHands) baseAI.enabled = false;
            if (body != null && restoreIdle) body.velocity = Vector3.zero;
            // An empty trigger string means no cast animation plays.
            string trigger = GroundEruptionSkill.PickAnimatorTrigger(boss, GroundEruptionSkill.ResolveStompTrigger(boss, animTriggerName));
            if (trigger.Length > 0) boss.m_zanim?.SetTrigger(trigger);
            return baseAI;
        }

        internal static void EndCast(BaseAI baseAI)
        {
            BossPhaseController controller = baseAI != null ? baseAI.GetComponent<BossPhaseController>() : null;
            // While skills are paused the AI stays off, and a null AI is ignored.
            if (baseAI != null && (controller == null || !controller.SkillsPaused)) baseAI.enabled = true;
        }

        internal static IEnumerator WaitPaused(BossPhaseController owner, Character boss)
        {
            // The wait ends as soon as the owner or boss is gone, the boss dies or the pause
            // lifts.
            while (owner != null && owner.SkillsPaused && boss != null && !boss.IsDead())
                yield return PausePoll;
        }

        internal static void Taunt(Character boss, string key)
        {
            ZNetView nview = boss != null ? boss.GetComponent<ZNetView>() : null;
            // Only the client that owns the boss shows the taunt.
            if (nview != null && nview.IsOwner())
                DamageText.instance?.ShowText(
                    DamageText.TextType.Bonus,
                    boss.transform.position + Vector3.up * 5f,
                    Util.RiftLocalization.Get(key),
                    false);
        }

        internal static void Hit(Character boss, ZNetView nview, Player player, double percentOfMaxHealth)
        {
            if (player == null || player.IsDead()) return;
            // A player whose height differs from the boss by more than twice the arena boundary
            // height is not hit at all.
            if (!SameLevel(boss.transform.position, player.transform.position)) return;
            // Damage is a share of the player's own max health, reduced by distance. For example,
            // 150 max health at 0.18 gives 27 before the reduction.
            float damage = DistanceDamageReduction.Apply(player.GetMaxHealth() * (float)percentOfMaxHealth, boss.transform.position, player.transform.position);
            HitData hit = new HitData(damage)
            {
                m_dodgeable = false, m_blockable = false,
                m_point = player.transform.position
            };
            hit.SetAttacker(boss);
            player.Damage(hit);
            // The hit effect is broadcast just above the player's feet.
            nview.InvokeRPC(ZNetView.Everybody, "Rift_FloorWaveHitVfx", player.transform.position + Vector3.up * 0.3f);
        }

        internal static IEnumerator Poison(Character boss, ZNetView nview, Player player, double percentPerTick, int ticks)
        {
            // The first tick lands one second after the start, and the tick count sets the total
            // length in seconds. The loop stops early if the boss or the player dies.
            for (int i = 0; i < ticks; i++)
            {
                yield return new WaitForSeconds(1f);
                if (boss == null || boss.IsDead() || player == null || player.IsDead()) yield break;
                Hit(boss, nview, player, percentPerTick);
            }
        }

        internal static float Horizontal(Vector3 a, Vector3 b)
            => new Vector2(a.x - b.x, a.z - b.z).magnitude;
        internal static bool SameLevel(Vector3 bossPos, Vector3 playerPos)
            => Mathf.Abs(playerPos.y - bossPos.y) <= Plugin.Global.Arena.BoundaryHeight * 2f;

        /// <summary>
        /// Nine points are sampled: the center plus eight points at 45-degree steps on a circle of
        /// half the radius. A point with no floor uses the fallback height. After sorting, index 4
        /// is the median. With highest set, the result is the tallest sample at most 1 unit above
        /// the median, which ignores higher spikes. For example, samples of 10, 10.8 and 14 give
        /// 10.8.
        /// </summary>
        internal static float SurfaceY(Vector3 center, float radius, ArenaLifecycleComponent arena, float fallback, bool highest)
        {
            float[] samples = new float[9];
            for (int i = 0; i < 9; i++)
            {
                Vector3 p = center;
                if (i > 0)
                {
                    float a = (i - 1) * Mathf.PI * 0.25f;
                    p += new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)) * (radius * 0.5f);
                }
                p.y = fallback;
                samples[i] = ArenaFloor.TryGetFloorY(p, arena, out float y) ? y : fallback;
            }
            Array.Sort(samples);
            float median = samples[4];
            if (!highest) return median;
            float highestNearby = median;
            foreach (float y in samples)
                if (y <= median + 1f && y > highestNearby) highestNearby = y;
            return highestNearby;
        }
    }
}
