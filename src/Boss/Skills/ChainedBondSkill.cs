/*
 * Runs a timed two-player coroutine on the owner of the boss's network view. It gets a player pair
 * from the arena and waits out a forming period. It then checks their horizontal separation every
 * 0.1s and ends in one of three ways. If the pair stays over MaxLength for the snap grace time,
 * both take snap damage. If the boss stays near the segment between them long enough, it becomes
 * vulnerable and staggered. If time runs out, both take fail damage. Progress goes out through
 * DuoEvt, and the finally block sends a closing event on every exit while the view is valid.
 */
using System.Collections;
using System.Collections.Generic;
using Jotunn.Extensions;
using Rift.Arena;
using Rift.Config;
using UnityEngine;

namespace Rift.Boss.Skills
{
    internal static class ChainedBondSkill
    {
        private const float Tick = 0.1f;

        internal static IEnumerator Run(BossPhaseController owner, Character boss, ZNetView nview, ArenaLifecycleComponent arena, ChainedBondConfig cfg)
        {
            var pair = PlainsSkillCommon.Pair(arena);
            if (pair == null) yield break;
            PlainsSkillCommon.Taunt(boss, "rift_taunt_chain");
            try
            {
                PlainsSkillCommon.DuoEvt(nview, 0, 60, pair[0].transform.position, (float)cfg.MaxLength);
                Plugin.Log.LogInfo($"[Rift] 묶인 사슬 시작: 최대 길이 {cfg.MaxLength}m, 제한 {cfg.DurationSeconds}s, 충전 {cfg.ChargeSeconds}s");
                for (var t = 0f; t < cfg.FormSeconds; t += Tick)
                {
                    yield return new WaitForSeconds(Tick);
                    // Any loss of boss, ownership or arena ends the skill without damage; the
                    // finally block still runs.
                    if (boss == null || boss.IsDead() || !nview.IsOwner() || arena == null) yield break;
                }
                var elapsed = 0f; var over = 0f; var charge = 0f; var sendT = 0f;
                // The charge requirement has a 0.5s floor, so a ChargeSeconds of 0 still needs 5
                // ticks, and the later division by chargeNeed can never divide by zero.
                var chargeNeed = Mathf.Max(0.5f, (float)cfg.ChargeSeconds);
                while (elapsed < cfg.DurationSeconds)
                {
                    yield return new WaitForSeconds(Tick);
                    if (boss == null || boss.IsDead() || !nview.IsOwner() || arena == null) yield break;
                    pair = PlainsSkillCommon.Pair(arena);
                    if (pair == null) yield break;
                    elapsed += Tick;
                    var a = pair[0].transform.position;
                    var b = pair[1].transform.position;
                    var length = SwampSkillCommon.Horizontal(a, b);
                    // Overstretch time resets as soon as the pair is back within range, so the
                    // grace must be exceeded continuously. For example, a 1s grace needs 10
                    // consecutive ticks over MaxLength.
                    over = length > cfg.MaxLength ? over + Tick : 0f;
                    if (over >= cfg.SnapGraceSeconds)
                    {
                        Plugin.Log.LogInfo("[Rift] 묶인 사슬 실패 - 사슬 끊김");
                        PlainsSkillCommon.DuoEvt(nview, 0, 63, (a + b) * 0.5f, 0);
                        Damage(boss, nview, pair, cfg.SnapDamagePercent);
                        yield break;
                    }
                    // Charge is not reset when the boss leaves the line, so time inside it adds up
                    // across separate passes. It only counts while the chain is at least
                    // MinCrossLength long.
                    if (length >= cfg.MinCrossLength && DistanceToSegment(boss.transform.position, a, b) <= cfg.BossHitRadius) charge += Tick;
                    sendT += Tick;
                    if (sendT >= 0.2f)
                    {
                        sendT = 0f;
                        // Reports separation as a fraction of MaxLength, floored at 1 to avoid
                        // dividing by zero. It can exceed 1 while the pair is overstretched.
                        PlainsSkillCommon.DuoEvt(nview, 0, 61, Vector3.zero, length / Mathf.Max(1f, (float)cfg.MaxLength));
                        PlainsSkillCommon.DuoEvt(nview, 0, 62, Vector3.zero, Mathf.Clamp01(charge / chargeNeed));
                    }
                    if (charge >= chargeNeed)
                    {
                        // Yielding the nested IEnumerator makes Unity run Success to completion,
                        // including the stagger, before this coroutine ends.
                        yield return Success(boss, nview, cfg);
                        yield break;
                    }
                }
                // The pair is fetched again after the timeout because the earlier one may no
                // longer be available.
                pair = PlainsSkillCommon.Pair(arena);
                if (pair == null) yield break;
                Plugin.Log.LogInfo("[Rift] 묶인 사슬 실패 - 사슬 폭발");
                PlainsSkillCommon.DuoEvt(nview, 0, 65, (pair[0].transform.position + pair[1].transform.position) * 0.5f, 0);
                Damage(boss, nview, pair, cfg.FailDamagePercent);
            }
            finally { if (nview != null && nview.IsValid()) PlainsSkillCommon.DuoEvt(nview, 0, 66, Vector3.zero, 0); }
        }

        private static IEnumerator Success(Character boss, ZNetView nview, ChainedBondConfig cfg)
        {
            Plugin.Log.LogInfo("[Rift] 묶인 사슬 성공");
            PlainsSkillCommon.DuoEvt(nview, 0, 64, boss.transform.position, 0);
            PlainsSkillCommon.ApplyVuln(nview, cfg.VulnSeconds, cfg.VulnPercent);
            yield return PlainsSkillCommon.StaggerBoss(boss, (float)cfg.StaggerSeconds);
        }

        private static void Damage(Character boss, ZNetView nview, List<Player> pair, double percent)
        {
            // Converts the percent to a fraction, so 25 becomes 0.25, and skips null or dead
            // players.
            foreach (var p in pair) if (p != null && !p.IsDead()) SwampSkillCommon.Hit(boss, nview, p, percent / 100.0);
        }

        /// <summary>
        /// Measures distance in the XZ plane from p to the nearest point of segment ab. Clamping t
        /// keeps that point on the segment, and a near-zero-length segment falls back to a. With
        /// a=(0,0) and b=(10,0): p=(5,3) gives t=0.5 and a distance of 3, while p=(15,0) clamps t
        /// to 1 and gives 5.
        /// </summary>
        private static float DistanceToSegment(Vector3 p, Vector3 a, Vector3 b)
        {
            var ap = new Vector2(p.x - a.x, p.z - a.z);
            var ab = new Vector2(b.x - a.x, b.z - a.z);
            var ab2 = ab.sqrMagnitude;
            var t = ab2 > 0.0001f ? Mathf.Clamp01(Vector2.Dot(ap, ab) / ab2) : 0f;
            return (ap - ab * t).magnitude;
        }
    }
}
