/*
 * Runs a raid gimmick in which crystal bodies are spawned around the boss and players must kill
 * them before time runs out. One body is spawned per arena player, up to maxCrystals, and each is
 * kept as a Crystal record and added to ctx.TempBodies. A poll loop marks a crystal broken once
 * its body is gone or dead. Breaking every crystal calls Succeed and later staggers the boss;
 * otherwise each arena player takes a percentage hit that grows with the unbroken count, and the
 * boss heals once per unbroken crystal. The finally block destroys surviving bodies, stops
 * tracking them and sends an abort if no result was sent.
 */
using System.Collections;
using System.Collections.Generic;
using Rift.Arena;
using Rift.Boss.Skills;
using Rift.Config;
using UnityEngine;

namespace Rift.Boss.Raid
{
    // 용암 수정 파괴: MiniVolcanoBody로 수정 몸체 소환 -> 파괴 대기.
    // 전부 파괴: 보스 약화 + 기절. 미파괴: 전원 미파괴 수 비례 maxPercent 피해 + 미파괴당 보스 HP 힐(bossHealPercentPerCrystal).
    internal static class CrystalBreakGimmick
    {
        /// <summary>
        /// Crystals spawn at a random distance between MinDist and MaxDist from the boss, then are
        /// pulled inside the arena with a margin of 2.
        /// </summary>
        private const float MinDist = 8f;
        private const float MaxDist = 12f;
        private const float Poll = 0.2f;
        /// <summary>
        /// Caps the failure hit: with failPercentPerCrystal 0.25, three unbroken crystals give 0.75
        /// and four or more give 0.9.
        /// </summary>
        private const float MaxFailPercent = 0.9f;

        internal static IEnumerator Run(RaidGimmickContext ctx)
        {
            if (!RaidGimmickUtil.HostAlive(ctx)) yield break;
            var p = ctx.Params;
            float duration = (float)RiftJson.GetNum(p, "durationSeconds", 25);
            int maxCrystals = Mathf.Max(1, RiftJson.GetInt(p, "maxCrystals", 8));
            float radius = (float)RiftJson.GetNum(p, "radius", 1.5);
            float staggerSeconds = (float)RiftJson.GetNum(p, "staggerSeconds", 5);
            float vulnPercent = (float)RiftJson.GetNum(p, "vulnPercent", 0.25);
            float vulnSeconds = (float)RiftJson.GetNum(p, "vulnSeconds", 8);
            float failPercentPerCrystal = (float)RiftJson.GetNum(p, "failPercentPerCrystal", 0.25);
            float healPerCrystal = (float)RiftJson.GetNum(p, "bossHealPercentPerCrystal", 0.03);
            // Body settings passed to MiniVolcanoBody.Spawn; the level is read as an int and
            // stored as a double.
            var bodyParams = new Dictionary<string, object>
            {
                { "bodyPrefab", RiftJson.GetStr(p, "crystalBodyPrefab", "Hatchling") },
                { "bodyLevel", (double)RiftJson.GetInt(p, "crystalBodyLevel", 3) },
                { "bodyScale", RiftJson.GetNum(p, "crystalBodyScale", 2.0) },
            };

            var crystals = new List<Crystal>();
            bool resultSent = false;
            bool success = false;

            try
            {
                yield return RaidGimmickCommon.ShoutName(ctx, ctx.GimmickIndex);
                if (!RaidGimmickUtil.HostAlive(ctx)) yield break;

                RaidGimmickCommon.Announce(ctx, 9);

                // Zero arena players gives zero crystals, which leads to the empty check below and
                // skips the gimmick.
                int count = Mathf.Min(RaidGimmickCommon.ArenaPlayers(ctx).Count, maxCrystals);
                var center = ctx.Boss.transform.position;
                float start = Random.value * 360f;
                for (int i = 0; i < count; i++)
                {
                    float a = (start + 360f * i / Mathf.Max(1, count)) * Mathf.Deg2Rad;
                    var pos = center + new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)) * Random.Range(MinDist, MaxDist);
                    pos = RaidGimmickCommon.ClampInside(ctx.Arena, ctx.Boss, pos, 2f);
                    var body = MiniVolcanoBody.Spawn(bodyParams, pos);
                    // A failed spawn is skipped without renumbering, so crystal ids keep the loop
                    // index and may have gaps.
                    if (body == null) continue;
                    crystals.Add(new Crystal { Id = i, Pos = pos, Body = body });
                    ctx.TempBodies.Add(body);
                    RaidGimmickCommon.Evt(ctx.Nview, crystals[crystals.Count - 1].Id, 40, pos, radius);
                }

                if (crystals.Count == 0)
                {
                    Plugin.Log.LogWarning("[Rift] 용암 수정 파괴: 몸체 프리팹이 없어 기믹을 건너뜀");
                    yield break;
                }

                RaidGimmickCommon.Announce(ctx, 15);

                float endAt = Time.time + duration;
                RaidGimmickCommon.Countdown(ctx, duration);
                RaidGimmickCommon.Evt(ctx.Nview, -1, 42, ctx.Boss.transform.position, duration);
                int remaining = crystals.Count;
                while (Time.time < endAt && remaining > 0)
                {
                    yield return new WaitForSeconds(Poll);
                    if (!RaidGimmickUtil.HostAlive(ctx)) yield break;
                    foreach (var c in crystals)
                    {
                        // A crystal counts as broken when its body reference is null or reports
                        // dead, and the Broken flag makes each crystal lower remaining only once.
                        bool dead = !c.Broken && (c.Body == null || c.Body.IsDead());
                        if (!dead) continue;
                        c.Broken = true;
                        remaining--;
                        RaidGimmickCommon.Evt(ctx.Nview, c.Id, 41, c.Pos, 0f);
                    }
                }

                success = remaining == 0;
                if (success)
                {
                    RaidGimmickCommon.Succeed(ctx, vulnSeconds, vulnPercent);
                }
                else
                {
                    RaidGimmickCommon.Evt(ctx.Nview, -1, 44, ctx.Boss.transform.position, remaining);
                    float pct = Mathf.Min(MaxFailPercent, remaining * failPercentPerCrystal);
                    foreach (var pl in RaidGimmickCommon.ArenaPlayers(ctx))
                        RaidGimmickCommon.HitMaxPercent(ctx.Boss, ctx.Nview, pl, pct);
                    // The heal scales with the unbroken count: a boss with 10000 max health, two
                    // unbroken crystals and a rate of 0.03 heals 600.
                    float heal = ctx.Boss.GetMaxHealth() * healPerCrystal * remaining;
                    if (heal > 0f) ctx.Boss.Heal(heal, true);
                    RaidGimmickCommon.Announce(ctx, 11);
                }

                resultSent = true;
                RaidGimmickCommon.Evt(ctx.Nview, -1, 43, ctx.Boss.transform.position, success ? 1f : 0f);
            }
            finally
            {
                // Runs on every exit from the try, so spawned bodies do not outlive the gimmick;
                // only living bodies are destroyed through the network.
                foreach (var c in crystals)
                {
                    if (c.Body != null && !c.Body.IsDead()) ArenaLifecycleComponent.DestroyNet(c.Body.GetComponent<ZNetView>());
                    // Removed from TempBodies even when the body is already dead, so the context
                    // stops tracking every body this run added.
                    ctx.TempBodies.Remove(c.Body);
                }
                if (!resultSent) RaidGimmickCommon.SendAbort(ctx, 43);
            }

            // The stagger happens after the finally block, so cleanup and the result event are
            // done before the boss is held.
            if (success && RaidGimmickUtil.HostAlive(ctx))
            {
                yield return RaidGimmickCommon.StaggerBoss(ctx.Boss, staggerSeconds);
            }
        }

        private sealed class Crystal
        {
            internal int Id;
            internal Vector3 Pos;
            internal Character Body;
            internal bool Broken;
        }
    }
}
