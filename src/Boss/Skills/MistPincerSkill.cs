/*
 * Runs one pincer cast as a coroutine. It picks a target, shows a ring on them and a fan from the
 * boss, and re-aims both every tick. At the end it judges who was caught and applies hits, heal or
 * stagger. Visuals go out as MistSkillCommon.Evt events, keyed by a player hash for the ring and
 * an EncodeId value for the fan. The ringShown and fanShown flags track what is still up, so the
 * finally block removes only that.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using Rift.Boss.Raid;
using Rift.Config;
using Rift.Arena;
using Rift.VFX;

namespace Rift.Boss.Skills {
    internal static class MistPincerSkill {
        private const float Tick = 0.1f;
        private const float RingRadius = 1.3f;
        /// <summary>
        /// The fan is re-sent once its aim drifts at least this many degrees from the last sent
        /// yaw.
        /// </summary>
        private const float ResendYawDeg = 2f;

        private const int EvtRing = 105;
        private const int EvtFan = 106;
        private const int EvtBlock = 114;
        private const int EvtPlayerStagger = 132;
        private const int EvtBossStagger = 136;

        /// <summary>
        /// This counter is shared by every cast, and only its low 19 bits reach the event id.
        /// </summary>
        private static int _number;

        internal static bool Enabled(BossPhaseController owner) { return owner.PhaseParams("mist_pincer", 0.4).Count > 0; }

        internal static IEnumerator RunOnce(BossPhaseController owner, Character boss,
                                          Dictionary<string, object> p, float arenaCheckRadius, double stopAtHp) {
            if (!MistSkillCommon.CanRun(boss, stopAtHp)) yield break;
            ZNetView nview = boss.GetComponent<ZNetView>();
            if (nview == null || !nview.IsValid()) yield break;
            PincerCfg cfg = new PincerCfg(p);
            ArenaLifecycleComponent arena = MountainSkillCommon.FindArena(boss.transform.position);
            List<Player> players = MistRolesSkill.Targets(boss, arena, arenaCheckRadius);
            Player target = Choose(owner, boss, players, null);
            if (target == null) yield break;
            MistRoleCoach.Announce(owner, boss, MistRoleCoach.SkillPincer, players.Count);
            float floorY = MistLevel.BaseY(owner, arena, boss);
            Vector3 floor = new Vector3(boss.transform.position.x, floorY, boss.transform.position.z);
            Vector3 dir = DirTo(boss, target);
            // Masking can wrap to 0, so 0 is skipped and each cast number is non-zero.
            int number = ++_number & MistPincerMath.NumberMask;
            if (number == 0) number = ++_number & MistPincerMath.NumberMask;
            string anim = PlainsSkillCommon.ResolveCastTrigger(boss, Rift.Config.RiftJson.GetStr(p, "animTriggerName", ""));
            BaseAI baseAI = null;
            bool cast = false;
            bool ringShown = false;
            bool fanShown = false;
            double sentYaw = 0.0;
            int ringHash = 0;
            try {
                MistSkillCommon.Taunt(boss, "rift_taunt_pincer");
                baseAI = SwampSkillCommon.BeginCast(boss, anim, false);
                cast = true;
                Face(boss, dir);
                ringHash = ShowRing(nview, target, 0);
                ringShown = true;
                // sentYaw is the yaw actually broadcast. The loop compares against it, and the
                // finally block rebuilds the same fan id from it.
                sentYaw = SendFan(nview, number, floor, dir, cfg.CastSeconds);
                fanShown = true;
                float t0 = Time.time;
                while (Time.time - t0 < cfg.CastSeconds) {
                    // The state is checked before and after each wait because it can change during
                    // the wait. A yield break still runs the finally block.
                    if (!MistSkillCommon.CanRun(boss, stopAtHp) || !nview.IsValid()) yield break;
                    yield return new WaitForSeconds(Tick);
                    if (!MistSkillCommon.CanRun(boss, stopAtHp)) yield break;
                    players = MistRolesSkill.Targets(boss, arena, arenaCheckRadius);
                    Player next = Choose(owner, boss, players, target);
                    if (next == null) yield break;
                    // Choose keeps the current target while present, so a change means they left
                    // the list and the ring moves.
                    bool changed = next != target;
                    if (changed) ringHash = ShowRing(nview, next, ringHash);
                    target = next;
                    dir = DirTo(boss, target);
                    Face(boss, dir);
                    double yaw = MistPincerMath.YawDeg(dir.x, dir.z);
                    if (changed || AngleDiff(yaw, sentYaw) >= ResendYawDeg)
                        sentYaw = SendFan(nview, number, floor, dir, Mathf.Max(Tick, cfg.CastSeconds - (Time.time - t0)));
                }
                // Last-moment snap to whoever is the valid target now.
                players = MistRolesSkill.Targets(boss, arena, arenaCheckRadius);
                Player last = Choose(owner, boss, players, target);
                if (last == null) yield break;
                if (last != target) {
                    ringHash = ShowRing(nview, last, ringHash);
                    target = last;
                }
                dir = DirTo(boss, target);
                Face(boss, dir);
                // The ring goes out with -1 and the fan with 0, the same values the finally block
                // sends. Clearing the flags stops them being sent twice.
                MistSkillCommon.Evt(nview, ringHash, EvtRing, target.transform.position, -1f);
                ringShown = false;
                MistSkillCommon.Evt(nview, MistPincerMath.EncodeId(number, MistPincerMath.YawDeg(dir.x, dir.z)), EvtFan, floor, 0f);
                fanShown = false;
                PincerResult result = Judge(boss, nview, players, target, dir, cfg);
                if (result.BlockSuccess) {
                    Vector3 tp = target.transform.position;
                    int hash = MistRoleLogic.PlayerHash(target.GetPlayerID());
                    MistSkillCommon.Evt(nview, hash, EvtBlock, tp, 0f);
                    MistSkillCommon.Evt(nview, hash, EvtPlayerStagger, tp, cfg.StaggerSeconds);
                    MistSkillCommon.Evt(nview, 1, EvtBossStagger, boss.GetCenterPoint(), cfg.StaggerSeconds);
                    // On a block, the block and both stagger events go out first, then the boss is
                    // staggered for StaggerSeconds.
                    yield return RaidGimmickCommon.StaggerBoss(boss, cfg.StaggerSeconds);
                }
            } finally {
                if (cast) SwampSkillCommon.EndCast(baseAI);
                if (ringShown) MistSkillCommon.Evt(nview, ringHash, EvtRing, target != null ? target.transform.position : floor, -1f);
                if (fanShown) MistSkillCommon.Evt(nview, MistPincerMath.EncodeId(number, sentYaw), EvtFan, floor, 0f);
            }
        }

        /// <summary>
        /// Victims are built in players order, so result.Percent[i] belongs to players[i]. blockOk
        /// needs the target in the fan, MistBlockWatch.Recent within BlockGraceMs, and
        /// MistBlockMath.Facing within FacingDot.
        /// </summary>
        private static PincerResult Judge(Character boss, ZNetView nview, List<Player> players, Player target, Vector3 dir, PincerCfg cfg) {
            Vector3 bossPos = boss.transform.position;
            List<PincerVictim> victims = new List<PincerVictim>(players.Count);
            foreach (Player player in players) {
                Vector3 pos = player.transform.position;
                bool inFan = MistPincerMath.InFan(bossPos.x, bossPos.z, dir.x, dir.z, pos.x, pos.z, cfg.HalfAngle, cfg.Range);
                bool isTarget = player == target;
                bool blockOk = false;
                if (isTarget && inFan) {
                    Vector3 forward = player.transform.forward;
                    blockOk = MistBlockWatch.Recent(player, cfg.BlockGraceMs)
                        && MistBlockMath.Facing(forward.x, forward.z, pos.x, pos.z, bossPos.x, bossPos.z, cfg.FacingDot);
                }
                victims.Add(new PincerVictim(player.GetPlayerID(), inFan, isTarget, blockOk));
            }
            PincerResult result = MistPincerMath.Resolve(victims, cfg);
            // Only a lone player is capped. A zero max health gives ratio 0, which the 0.05 margin
            // turns into no hit.
            bool solo = players.Count == 1;
            for (int i = 0; i < players.Count; i++) {
                double pct = result.Percent[i];
                if (pct <= 0.0) continue;
                Player player = players[i];
                if (solo)
                    pct = MistPincerMath.SoloCap(pct,
                        player.GetMaxHealth() > 0f ? player.GetHealth() / player.GetMaxHealth() : 0f,
                        cfg.SoloCapPercent);
                if (pct > 0.0) RaidGimmickCommon.HitMaxPercent(boss, nview, player, (float)pct);
            }
            // A miss with players present heals the boss by MissHealPercent of its max health.
            if (result.Rage) boss.Heal(boss.GetMaxHealth() * (float)cfg.MissHealPercent, true);
            return result;
        }

        private static Player Choose(BossPhaseController owner, Character boss, List<Player> players, Player current) {
            List<PincerCand> cands = new List<PincerCand>(players.Count);
            foreach (Player player in players) {
                int role;
                // Players without a role entry get role 0, which is not a tank role.
                if (!owner.Roles.Roles.TryGetValue(player.GetPlayerID(), out role)) role = 0;
                cands.Add(new PincerCand(player.GetPlayerID(), role, player.transform.position.x, player.transform.position.z));
            }
            Vector3 bossPos = boss.transform.position;
            long id;
            if (!MistPincerMath.ChooseTarget(current != null ? current.GetPlayerID() : 0L, current != null, cands, bossPos.x, bossPos.z, out id))
                return null;
            foreach (Player player in players)
                if (player.GetPlayerID() == id) return player;
            return null;
        }

        private static int ShowRing(ZNetView nview, Player target, int oldHash) {
            // The old ring is sent with -1 before the new one appears under its own hash. oldHash
            // 0 means no ring was up.
            if (oldHash != 0) MistSkillCommon.Evt(nview, oldHash, EvtRing, target.transform.position, -1f);
            int hash = MistRoleLogic.PlayerHash(target.GetPlayerID());
            MistSkillCommon.Evt(nview, hash, EvtRing, target.transform.position, RingRadius);
            return hash;
        }

        private static double SendFan(ZNetView nview, int number, Vector3 floor, Vector3 dir, float secondsLeft) {
            double yaw = MistPincerMath.YawDeg(dir.x, dir.z);
            // The duration is floored at 0.05 seconds. The yaw is returned so the caller knows
            // what was sent.
            MistSkillCommon.Evt(nview, MistPincerMath.EncodeId(number, yaw), EvtFan, floor, Mathf.Max(0.05f, secondsLeft));
            return yaw;
        }

        private static double AngleDiff(double a, double b) {
            // For example, 350 and 10 give 340, which folds to 20.
            double diff = Math.Abs(a - b) % 360.0;
            return diff > 180.0 ? 360.0 - diff : diff;
        }

        private static Vector3 DirTo(Character boss, Player target) {
            Vector3 dir = target.transform.position - boss.transform.position;
            dir.y = 0f;
            // If the target stands on the boss, the boss's own facing is used, and Vector3.forward
            // if that is also vertical.
            if (dir.sqrMagnitude < 0.0001f) {
                dir = boss.transform.forward;
                dir.y = 0f;
            }
            return dir.sqrMagnitude < 0.0001f ? Vector3.forward : dir.normalized;
        }

        private static void Face(Character boss, Vector3 dir) {
            boss.transform.rotation = Quaternion.LookRotation(dir, Vector3.up);
            boss.SetLookDir(dir, 0f);
        }
    }
}
