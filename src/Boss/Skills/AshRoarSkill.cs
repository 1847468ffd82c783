/*
 * Runs the phase-3 roar once: a warning at the boss's feet, a sampling wait that records who is
 * blocking, then a single pulse. The pulse is judged for every player within height range by
 * damage scale, push distance and silence. Blocking is taken from live state or from a timestamp
 * recorded within the grace window, so a block released just before the pulse still counts. The
 * push is trimmed so nobody is thrown past the safe radius. The finally block always ends the cast
 * and sends an end event, marked 0 when the roar finished and 1 when it was cut short.
 * ResolveMotion is also used by the purify skill to pick its roar animation.
 */
using System.Collections;
using System.Collections.Generic;
using Rift.Config;
using UnityEngine;

namespace Rift.Boss.Skills
{
    // P3 포효: 예고 후 보스 발치 전천후 펄스. 근접/원거리에 따라 밀림 거리가 다르고,
    // 방패 방어 시 감면된다. 침묵은 펄스 맞은 인원 기준이며, 침묵 신호는 펄스 순간 한 번 보낸다.
    internal static class AshRoarSkill
    {
        internal const string Id = "fader_roar";
        internal const int EvWarn = 140;
        internal const int EvBlast = 141;
        internal const int EvResult = 142;
        internal const int EvEnd = 143;

        internal static IEnumerator RunOnce(AshSummit s, Dictionary<string, object> p, double stopAtHp)
        {
            var boss = s.Boss;
            var nview = s.NView;
            if (!MistSkillCommon.CanRun(boss, stopAtHp)) yield break;

            float heightRange = (float)RiftJson.GetNum(p, "heightRange", 3);
            // Nothing is sent and no cast starts when no player is in height range.
            if (s.Players(heightRange).Count == 0) yield break; // 정산할 사람이 없으면 소리부터 내지 않는다

            // The warning lasts at least 0.5 s and the after-wait is never negative.
            float warn = Mathf.Max(0.5f, (float)RiftJson.GetNum(p, "warnSeconds", 2.5));
            float after = Mathf.Max(0f, (float)RiftJson.GetNum(p, "afterSeconds", 1));
            float nearRadius = (float)RiftJson.GetNum(p, "nearRadius", 8);
            double damage = RiftJson.GetNum(p, "damagePercent", 0.2);
            float nearPush = (float)RiftJson.GetNum(p, "nearPushDistance", 8);
            float farPush = (float)RiftJson.GetNum(p, "farPushDistance", 4);
            double blockReduction = RiftJson.GetNum(p, "blockReduction", 0.6);
            long graceMs = RiftJson.GetInt(p, "blockGraceMs", 300);
            double facingDot = RiftJson.GetNum(p, "facingDot", 0.5);
            // Safe radius is the arena radius minus the margin, with a minimum of 1. A radius of
            // 30 with margin 3 gives 27.
            float safeR = Mathf.Max(1f, s.Radius - (float)RiftJson.GetNum(p, "edgeMargin", 3));
            float overshoot = (float)RiftJson.GetNum(p, "pushOvershoot", 1.4);
            float minPush = (float)RiftJson.GetNum(p, "minPush", 0.5);
            float silenceBase = (float)RiftJson.GetNum(p, "silenceSeconds", 6);
            float soloMult = (float)RiftJson.GetNum(p, "soloSilenceMult", 0.5);
            string trigger = ResolveMotion(boss, RiftJson.GetStr(p, "animTriggerName", "roar"));

            // 펄스 전에 받아 둔 방어 입력.
            var lastBlock = new Dictionary<long, long>();
            // Kept null until the cast starts and reset to null after it ends, so the finally
            // block's EndCast only acts on a cast that is still open.
            BaseAI seat = null;
            bool ended = false;
            try
            {
                AshSkillCommon.Taunt(boss, "rift_taunt_ash_roar");
                s.Banner(AshSkillCommon.BannerMagmaRoar);
                var footEcho = new Vector3(boss.transform.position.x, s.Top, boss.transform.position.z);
                // The event index carries the near radius scaled by 10, so 8 becomes 80.
                AshSkillCommon.Evt(nview, Mathf.RoundToInt(nearRadius * 10), AshRoarSkill.EvWarn, footEcho, warn);
                seat = SwampSkillCommon.BeginCast(boss, trigger);
                // SampleWait records blockers every 0.1 s during the warning.
                yield return SampleWait(boss, stopAtHp, warn, lastBlock);
                if (!MistSkillCommon.CanRun(boss, stopAtHp) || !nview.IsValid()) yield break;
                // One last sample is taken at the pulse moment, so anyone blocking right now also
                // gets a fresh timestamp.
                RecordBlocks(lastBlock);
                Judge(s, heightRange, nearRadius, damage, nearPush, farPush, blockReduction, graceMs, facingDot,
                    safeR, overshoot, minPush, silenceBase, soloMult, lastBlock);
                SwampSkillCommon.EndCast(seat); // 펄스 직후 시전을 끝낸다.
                seat = null;
                yield return MistSkillCommon.Wait(boss, after, stopAtHp);
                // Set only when the whole sequence completes. The finally block uses it to tell a
                // finished roar from one that was interrupted.
                ended = true;
            }
            finally
            {
                SwampSkillCommon.EndCast(seat);
                AshSkillCommon.Evt(nview, 0, AshRoarSkill.EvEnd,
                    boss != null ? boss.transform.position : Vector3.zero, ended ? 0f : 1f);
            }
        }

        private static void Judge(AshSummit s, float heightRange, float nearRadius, double damage, float nearPush,
            float farPush, double blockReduction, long graceMs, double facingDot, float safeR, float overshoot,
            float minPush, float silenceBase, float soloMult, Dictionary<long, long> lastBlock)
        {
            var boss = s.Boss;
            var nview = s.NView;
            var bpos = boss.transform.position;
            var all = s.Players(heightRange);
            // Silence length depends on how many players the pulse hits, with a separate
            // multiplier applied through SilenceSeconds.
            float silence = AshP3Math.SilenceSeconds(all.Count, silenceBase, soloMult); // 펄스 맞은 인원 기준
            AshSkillCommon.Evt(nview, Mathf.RoundToInt(s.Radius * 10), AshRoarSkill.EvBlast,
                new Vector3(bpos.x, s.Top, bpos.z)); // 펄스는 한 번만
            // Milliseconds on the same Time.time clock that RecordBlocks uses, so the grace
            // comparison lines up.
            long now = (long)(Time.time * 1000f);
            var origin = new AshPoint(bpos.x, bpos.z);
            var center = s.Flat;
            foreach (var player in all)
            {
                var plp = player.transform.position;
                var plf = new AshPoint(plp.x, plp.z);
                long pid = player.GetPlayerID();
                // A player counts as shielded when blocking now, or when their last recorded block
                // timestamp passes WasBlocking against graceMs.
                bool shield = player.IsBlocking() || (lastBlock.TryGetValue(pid, out long b) && MistBlockMath.WasBlocking(b, now, graceMs));
                var fwd = player.transform.forward;
                // Facing compares the player's horizontal forward with the direction from player
                // to boss against facingDot.
                bool sees = MistBlockMath.Facing(fwd.x, fwd.z, plp.x, plp.z, bpos.x, bpos.z, facingDot);
                // The guard level combines shield, facing, and crouching or rolling. RoarOutcome
                // turns it into damage and push multipliers and the silence flag.
                int guard = AshP3Math.RoarGuard(shield, sees, WaveSkillCommon.IsCrouchingOrRolling(player));
                AshP3Math.RoarOutcome(guard, blockReduction, out double dmgMult, out float pushMult, out bool silenced);
                // The near/far tier comes from the horizontal distance from the boss to the
                // player.
                int tier = AshP3Math.RoarTier(AshPoint.Dist(origin, plf), nearRadius);
                BoneCycleCommon.HitFlat(boss, nview, player, damage * dmgMult);
                if (guard == AshP3Math.RoarGuardGuarded) AshSkillCommon.Evt(nview, 0, AshSkillCommon.EvGuarded, plp, 3f);
                else AshSkillCommon.Evt(nview, 0, AshSkillCommon.EvHit, plp + Vector3.up * 1.1f, 3f);
                // The base push is chosen by tier and then scaled. For example, nearPush 8 with
                // pushMult 0.5 gives 4.
                float push = (tier == AshP3Math.RoarNear ? nearPush : farPush) * pushMult;
                if (push > 0f)
                {
                    var dir = AshP3Math.RoarDir(origin, plf, center);
                    // The requested push is adjusted so the player ends within safeR of the arena
                    // center. A result of 0 or less sends no knockback.
                    float safe = AshP3Math.RoarSafePush(plf, dir, center, safeR, push, overshoot, minPush);
                    Plugin.Log.LogInfo("[Rift] 포효 밀림: " + player.GetPlayerName()
                        + " dir=(" + dir.X.ToString("0.00") + "," + dir.Z.ToString("0.00") + ")"
                        + " 요청 " + push.ToString("0.0") + " -> 안전 " + safe.ToString("0.0"));
                    if (safe > 0f)
                        WaveKnockback.Send(player, bpos, new Vector3(dir.X, 0f, dir.Z), safe);
                }
                // The per-player result event is keyed by the packed player ID and carries the
                // silence seconds, or 0 when not silenced.
                AshSkillCommon.Evt(nview, AshDeck.PackId(pid), AshRoarSkill.EvResult, plp, silenced ? silence : 0f);
            }
        }

        /// <summary>
        /// Static, so the missing-trigger warning is logged at most once while the assembly is
        /// loaded.
        /// </summary>
        private static bool _motionWarned;

        /// <summary>
        /// An exact trigger name match wins even if a prefix match was seen earlier. Otherwise the
        /// first trigger whose name starts with the configured text, ignoring case, is used. For
        /// example, "roar" with triggers Roar_A and roar returns roar, and with only Roar_A it
        /// returns Roar_A. With no match, no Animator or an empty name, it falls back to the
        /// default cast trigger.
        /// </summary>
        internal static string ResolveMotion(Character boss, string configured)
        {
            var anim = boss != null ? boss.GetComponentInChildren<Animator>() : null;
            if (anim != null && !string.IsNullOrEmpty(configured))
            {
                string prefix = null;
                var names = new List<string>();
                foreach (var prm in anim.parameters)
                {
                    if (prm.type != AnimatorControllerParameterType.Trigger) continue;
                    names.Add(prm.name);
                    if (prm.name == configured) return configured;
                    if (prefix == null && prm.name.StartsWith(configured, System.StringComparison.OrdinalIgnoreCase)) prefix = prm.name;
                }
                if (prefix != null) return prefix;
                if (!_motionWarned)
                {
                    _motionWarned = true;
                    Plugin.Log.LogWarning("[Rift] fader_roar 모션 '" + configured + "' 없음 - Animator 트리거: " + string.Join(", ", names));
                }
            }
            return PlainsSkillCommon.ResolveCastTrigger(boss, "");
        }

        /// <summary>
        /// Records a millisecond timestamp for each living player who is blocking, overwriting
        /// older entries. Players who are not blocking keep their previous timestamp.
        /// </summary>
        private static void RecordBlocks(Dictionary<long, long> lastBlock)
        {
            long now = (long)(Time.time * 1000f);
            foreach (var pl in Player.GetAllPlayers())
                if (pl != null && !pl.IsDead() && pl.IsBlocking()) lastBlock[pl.GetPlayerID()] = now;
        }

        /// <summary>
        /// Samples every 0.1 s until the accumulated time reaches the given seconds, so about 25
        /// samples for 2.5 s. It stops early when CanRun fails, and one WaitForSeconds object is
        /// reused.
        /// </summary>
        private static IEnumerator SampleWait(Character boss, double stopAtHp, float seconds, Dictionary<long, long> lastBlock)
        {
            var step = new WaitForSeconds(0.1f);
            for (float t = 0f; t < seconds; t += 0.1f)
            {
                if (!MistSkillCommon.CanRun(boss, stopAtHp)) yield break;
                RecordBlocks(lastBlock);
                yield return step;
            }
        }
    }
}
