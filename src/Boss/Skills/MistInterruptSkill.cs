/*
 * Runs one round of a shared interrupt gauge against the boss's cast. After its checks it starts
 * the cast, opens the damage log, computes the target from boss max health and player count, shows
 * the gauge (event 107), then every 0.25 s re-reads players, sends weighted progress (108) and
 * stops early once the target is reached. The outcome goes out as event 109 with 1 or 0; success
 * staggers the boss, failure hits each remaining player and heals the boss. The finally block ends
 * the log and the cast, and closes a gauge left open with -1.
 */
using System.Collections;
using System.Collections.Generic;
using Rift.Config;
using Rift.Boss.Raid;
using UnityEngine;

namespace Rift.Boss.Skills
{
    // 공용 차단 게이지. 성공은 경직, 실패는 대상 플레이어 체력비례 피해 + 보스 회복.
    internal static class MistInterruptSkill
    {
        private const float Tick = 0.25f;
        private static int _round;
        internal static bool Enabled(BossPhaseController owner) { return owner.PhaseParams("mist_interrupt", 0.4).Count > 0; }

        internal static IEnumerator RunOnce(BossPhaseController owner, Character boss,
            Dictionary<string, object> p, float arenaCheckRadius, double stopAtHp)
        {
            if (!MistSkillCommon.CanRun(boss, stopAtHp)) yield break;
            ZNetView nview = boss.GetComponent<ZNetView>(); if (nview == null || !nview.IsValid()) yield break;
            var cfg = new InterruptCfg(p);
            var arena = MountainSkillCommon.FindArena(boss.transform.position);
            List<Player> players = MistRolesSkill.Targets(boss, arena, arenaCheckRadius);
            if (players.Count == 0) yield break;
            string bossKey = MistDamageLog.KeyOf(nview); if (bossKey == null) yield break;
            MistRoleCoach.Announce(owner, boss, MistRoleCoach.SkillCrown, players.Count);
            // The counter is shared by every call and masked to 16 bits, so the 65536th round id
            // wraps to 0.
            int round = (++_round) & 0xffff;
            string anim = PlainsSkillCommon.ResolveCastTrigger(boss, Param(p));
            BaseAI ai = null; bool cast = false, crownShown = false, resolved = false;
            double target = 0;
            try
            {
                MistSkillCommon.Taunt(boss, "rift_taunt_interrupt");
                // cast is set right after BeginCast so the finally block ends only a cast that
                // actually began.
                ai = SwampSkillCommon.BeginCast(boss, anim, false); cast = true;
                MistDamageLog.Begin(bossKey);
                target = MistInterruptMath.TargetDamage(boss.GetMaxHealth(), players.Count, cfg.PercentPerPlayer, cfg.PercentSolo);
                // Exits before the gauge is shown, so the finally block sends no close event.
                if (target <= 0) yield break;
                MistSkillCommon.Evt(nview, round, 107, boss.transform.position + Vector3.up * 5f, cfg.CastSeconds);
                crownShown = true; bool success = false; float t0 = Time.time;
                while (Time.time - t0 < cfg.CastSeconds)
                {
                    if (!MistSkillCommon.CanRun(boss, stopAtHp) || !nview.IsValid()) yield break;
                    yield return new WaitForSeconds(Tick);
                    if (!MistSkillCommon.CanRun(boss, stopAtHp)) yield break;
                    // Players are re-read each tick; if none remain the round aborts, and Fail
                    // later uses this latest list.
                    players = MistRolesSkill.Targets(boss, arena, arenaCheckRadius);
                    if (players.Count == 0) yield break;
                    double gauge = WeightedGauge(owner, cfg.DealerWeight);
                    MistSkillCommon.Evt(nview, round, 108, boss.transform.position,
                        (float)MistInterruptMath.Progress(gauge, target));
                    if (MistInterruptMath.Reached(gauge, target)) { success = true; break; }
                }
                // Set before the outcome event so the finally block sends no -1 close after a real
                // result.
                resolved = true;
                MistSkillCommon.Evt(nview, round, 109, boss.transform.position + Vector3.up * 5f, success ? 1f : 0f);
                crownShown = false;
                if (success)
                {
                    MistSkillCommon.Evt(nview, 2, 136, boss.GetCenterPoint(), cfg.StaggerSeconds);
                    MistDamageLog.End();
                    yield return RaidGimmickCommon.StaggerBoss(boss, cfg.StaggerSeconds);
                }
                else { MistDamageLog.End(); Fail(boss, nview, players, cfg); }
            }
            finally
            {
                MistDamageLog.End();
                if (cast) SwampSkillCommon.EndCast(ai);
                if (crownShown && !resolved) MistSkillCommon.Evt(nview, round, 109, boss.transform.position, -1);
            }
        }

        private static double WeightedGauge(BossPhaseController owner, double dealerWeight)
        {
            // Players missing from the role table count as role 0, which weighs 1.
            return MistDamageLog.Weighted(id => { int role; return (float)MistInterruptMath.Weight(
                owner.Roles.Roles.TryGetValue(id, out role) ? role : 0, dealerWeight); });
        }
        private static void Fail(Character boss, ZNetView nview, List<Player> players, InterruptCfg cfg)
        {
            // Solo is judged from the list at failure time, not from the count at the start.
            bool solo = players.Count == 1;
            foreach (Player player in players)
            {
                // A player at 60 of 120 health gives ratio 0.5; zero max health gives 0.
                double ratio = player.GetMaxHealth() <= 0 ? 0 : player.GetHealth() / player.GetMaxHealth();
                double hit = MistInterruptMath.FailHit(cfg.FailPercent, solo, ratio, cfg.SoloFailCapPercent);
                if (hit > 0) RaidGimmickCommon.HitMaxPercent(boss, nview, player, (float)hit);
            }
            // The boss regains FailHealPercent of its max: 0.02 of 100000 is 2000.
            boss.Heal(boss.GetMaxHealth() * (float)cfg.FailHealPercent, true);
        }
        private static string Param(Dictionary<string, object> p) { return RiftJson.GetStr(p, "animTriggerName", ""); }
    }
}
