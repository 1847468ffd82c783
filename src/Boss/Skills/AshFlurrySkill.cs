/*
 * Runs a boss attack coroutine: after a cast wait it performs one or more combos, each aimed at a
 * player not yet targeted in this cast, and each combo is three strikes in order (claw, claw,
 * bite). For every strike the boss dashes toward the target, turns to face it, broadcasts a
 * warning, fires the animation a short lead before impact, then judges a sector hit. Every wait
 * and every dash frame records each living player's blocking and dodge-invincibility times, so
 * Judge can honour a guard that ended within a grace window. A per-player running total limits
 * damage across the whole cast, and the finally block ends the cast and always sends an end event.
 */
using System.Collections;
using System.Collections.Generic;
using HarmonyLib;
using Rift.Config;
using UnityEngine;

namespace Rift.Boss.Skills
{
    /// <summary>
    /// 재 연사: 표적 플레이어에게 접근해 3종 타격(할퀴기 L -> 할퀴기 R -> 물기)을 콤보마다 반복한다.
    /// 각 타격은 예고 후 판정하며, 막기/구르기는 유예 시간 안의 표본까지 인정한다.
    /// </summary>
    internal static class AshFlurrySkill
    {
        internal const string Id = "fader_flurry";

        /// <summary>
        /// Event codes passed to AshSkillCommon.Evt at each stage: cast start, target pick, dash,
        /// strike warning, strike impact, and end.
        /// </summary>
        internal const int EvCast = 150;
        internal const int EvTarget = 151;
        internal const int EvApproach = 152;
        internal const int EvWarn = 153;
        internal const int EvStrike = 154;
        internal const int EvEnd = 155;

        /// <summary>
        /// Static, so it is shared by every cast and a missing-motion warning is logged once per
        /// configured name rather than on every cast.
        /// </summary>
        private static readonly HashSet<string> MotionWarned = new HashSet<string>();

        /// <summary>
        /// Returns before the try block, and so sends no events at all, when the boss cannot run,
        /// has no ZNetView, or no eligible player exists.
        /// </summary>
        internal static IEnumerator RunOnce(BossPhaseController owner, Character boss,
            Dictionary<string, object> p, float arenaCheckRadius, double stopAtHp, AshRubbleField rubble)
        {
            if (!MistSkillCommon.CanRun(boss, stopAtHp)) yield break;
            ZNetView nview = boss.GetComponent<ZNetView>();
            if (nview == null) yield break;

            Rift.Arena.ArenaLifecycleComponent arena = MountainSkillCommon.FindArena(boss.transform.position);
            float baseY = MistLevel.BaseY(owner, arena, boss);
            // Players whose height differs from baseY by more than this are ignored both for combo
            // count and for every hit check.
            float heightRange = (float)RiftJson.GetNum(p, "heightRange", 2.5);
            List<Player> players = Eligible(boss, arena, arenaCheckRadius, baseY, heightRange);
            if (players.Count == 0) yield break;

            float castSeconds = (float)RiftJson.GetNum(p, "castSeconds", 0.5);
            float afterSeconds = Mathf.Max(0f, (float)RiftJson.GetNum(p, "afterSeconds", 0.6));
            int combos = AshP4Math.FlurryCombos(players.Count, RiftJson.GetInt(p, "twoCombosFromPlayers", 3),
                RiftJson.GetInt(p, "maxCombos", 2));
            float comboGap = (float)RiftJson.GetNum(p, "comboGap", 1.0);
            // When flurryDashAlways is true, -1 is passed to ApproachDistance in place of the
            // configured approachTriggerDistance.
            float triggerDist = RiftJson.GetBool(p, "flurryDashAlways", true)
                ? -1f : (float)RiftJson.GetNum(p, "approachTriggerDistance", 7.0);
            float standOff = (float)RiftJson.GetNum(p, "standOffDistance", 3.0);
            float maxApproach = (float)RiftJson.GetNum(p, "approachMaxDistance", 14.0);
            float speed = Mathf.Max(0.1f, (float)RiftJson.GetNum(p, "approachSpeed", 18.0));
            float wallMargin = (float)RiftJson.GetNum(p, "wallMargin", 3.0);
            float lavaMargin = (float)RiftJson.GetNum(p, "lavaMargin", 1.5);
            float rubbleClearance = (float)RiftJson.GetNum(p, "rubbleClearance", 3.4);
            float clawWarn = (float)RiftJson.GetNum(p, "strikeWarnSeconds", 0.9);
            float biteWarn = (float)RiftJson.GetNum(p, "biteWarnSeconds", 1.1);
            float strikeGap = (float)RiftJson.GetNum(p, "strikeGap", 0.35);
            float motionLead = (float)RiftJson.GetNum(p, "motionLeadSeconds", 0.45);
            float clawRadius = (float)RiftJson.GetNum(p, "clawRadius", 8.0);
            float biteRadius = (float)RiftJson.GetNum(p, "biteRadius", 10.0);
            // Half-angles and the side offset are converted to radians because the strike facing
            // below comes from Atan2.
            float clawHalf = (float)RiftJson.GetNum(p, "clawHalfAngle", 55.0) * Mathf.Deg2Rad;
            float biteHalf = (float)RiftJson.GetNum(p, "biteHalfAngle", 20.0) * Mathf.Deg2Rad;
            float sideOffset = (float)RiftJson.GetNum(p, "clawSideOffset", 30.0) * Mathf.Deg2Rad;
            double clawDamage = RiftJson.GetNum(p, "clawDamagePercent", 0.10);
            double biteDamage = RiftJson.GetNum(p, "biteDamagePercent", 0.14);
            double cap = RiftJson.GetNum(p, "maxPercentPerCast", 0.4);
            double blockReduction = RiftJson.GetNum(p, "blockReduction", 0.6);
            bool hitCritVfx = RiftJson.GetBool(p, "flurryHitCritVfx", true);
            // Grace windows are in milliseconds, matching the Time.time * 1000 timestamps written
            // by RecordSamples.
            long blockGraceMs = RiftJson.GetInt(p, "blockGraceMs", 300);
            long dodgeGraceMs = RiftJson.GetInt(p, "dodgeGraceMs", 250);
            double facingDot = RiftJson.GetNum(p, "facingDot", 0.5);
            int fxMax = Mathf.Max(0, RiftJson.GetInt(p, "hitFxMaxPerStrike", 2));
            string castTrigger = PlainsSkillCommon.ResolveCastTrigger(boss, RiftJson.GetStr(p, "animTriggerName", ""));
            // Resolved once per cast; a null entry only skips the animation, and the strike is
            // still warned and judged.
            string[] triggers =
            {
                ResolveMotion(boss, RiftJson.GetStr(p, "clawLTrigger", "attack_ClawL")),
                ResolveMotion(boss, RiftJson.GetStr(p, "clawRTrigger", "attack_ClawR")),
                ResolveMotion(boss, RiftJson.GetStr(p, "biteTrigger", "attack_bite"))
            };

            Vector3 centerPos = AshSkillCommon.ArenaCenter(arena, boss);
            AshPoint center = new AshPoint(centerPos.x, centerPos.z);
            // Arena radius minus the wall margin, floored at 1 so a tiny arena still gives a
            // positive bound; e.g. radius 20 with margin 3 gives 17.
            float baseEdge = Mathf.Max(1f, AshSkillCommon.ArenaRadius(arena) - wallMargin);
            // used holds player ids already picked this cast; dealt is the cumulative damage
            // fraction per player used for the cap; lastBlock and lastDodge hold the last
            // millisecond each player was seen guarding.
            HashSet<long> used = new HashSet<long>();
            Dictionary<long, double> dealt = new Dictionary<long, double>();
            Dictionary<long, long> lastBlock = new Dictionary<long, long>();
            Dictionary<long, long> lastDodge = new Dictionary<long, long>();
            float bossY = boss.transform.position.y;
            // Estimated combo length, excluding dash time: with defaults 0.78 + 1.8 + 0.7 + 1.1 +
            // 1.0 = 5.38 s, so two combos give 0.5 + 10.76 + 0.6 = 11.86 s, and the cast event is
            // announced for 13.86 s.
            float perCombo = 0.78f + clawWarn * 2f + strikeGap * 2f + biteWarn + comboGap;
            float expected = castSeconds + combos * perCombo + afterSeconds;

            BaseAI baseAI = null;
            bool ended = false;
            try
            {
                AshSkillCommon.TauntLong(boss, "rift_taunt_ash_flurry");
                AshSkillCommon.Banner(nview, AshSkillCommon.BannerFlurry, boss.transform.position);
                // The cast event carries the combo count as its payload.
                AshSkillCommon.Evt(nview, combos, EvCast, boss.transform.position, expected + 2f);
                baseAI = SwampSkillCommon.BeginCast(boss, castTrigger, false);
                // NaN as the facing tells SampleWait not to rotate the boss during the cast wait.
                yield return SampleWait(boss, stopAtHp, castSeconds, lastBlock, lastDodge, float.NaN);
                for (int n = 0; n < combos; n++)
                {
                    if (!MistSkillCommon.CanRun(boss, stopAtHp)) yield break;
                    // Re-evaluated every combo because players can die, leave the height band, or
                    // become spectators between combos.
                    List<Player> targets = Eligible(boss, arena, arenaCheckRadius, baseY, heightRange);
                    Vector3 bp0 = boss.transform.position;
                    int pick = AshP4Math.PickFlurryTarget(new AshPoint(bp0.x, bp0.z),
                        AshSkillCommon.Probes(targets), used);
                    if (pick < 0) break;   // 살아 있는 서로 다른 표적이 없다 -> 전 타격을 완결한 것으로 끝낸다
                    Player target = targets[pick];
                    used.Add(target.GetPlayerID());
                    Vector3 targetPos = target.transform.position;
                    // The payload packs the chosen player's id, and the event lasts the estimated
                    // combo length.
                    AshSkillCommon.Evt(nview, AshDeck.PackId(target.GetPlayerID()), EvTarget, targetPos, perCombo);
                    for (int kind = 0; kind <= 2; kind++)
                    {
                        if (!MistSkillCommon.CanRun(boss, stopAtHp)) yield break;
                        bool bite = kind == 2;
                        float warn = Mathf.Max(0.1f, bite ? biteWarn : clawWarn);
                        float radius = bite ? biteRadius : clawRadius;
                        float half = bite ? biteHalf : clawHalf;
                        // A live target's position is refreshed before each strike; after the
                        // target dies the last known position is kept, so the remaining strikes
                        // still land there.
                        if (target != null && !target.IsDead()) targetPos = target.transform.position;
                        yield return Approach(owner, boss, nview, targetPos, triggerDist, standOff, maxApproach,
                            speed, baseEdge, lavaMargin, rubbleClearance, arenaCheckRadius, stopAtHp, rubble,
                            center, bossY, lastBlock, lastDodge);
                        // Approach may end early on its own checks, so both boss state and the net
                        // view are re-checked before warning.
                        if (!MistSkillCommon.CanRun(boss, stopAtHp) || !nview.IsValid()) yield break;
                        // 잔해가 가로막아 몸을 못 움직인 경우에도 타격각은 '지금' 표적으로 바라본다
                        if (target != null && !target.IsDead()) targetPos = target.transform.position;
                        Vector3 bp = boss.transform.position;
                        // Planar angle from boss to target with x as cosine and z as sine; the
                        // same angle drives the rotation, the packed warning and the strike
                        // centre, so the visuals and the hit test agree.
                        float facing = Mathf.Atan2(targetPos.z - bp.z, targetPos.x - bp.x);
                        boss.transform.rotation = Quaternion.LookRotation(new Vector3(Mathf.Cos(facing),
                            0f, Mathf.Sin(facing)));
                        int packed = AshP4Math.PackStrike(kind, facing);
                        AshSkillCommon.Evt(nview, packed, EvWarn, bp, warn);
                        // The lead is clamped to [0, warn], so the total warning time stays warn;
                        // e.g. claw warn 0.9 with lead 0.45 waits 0.45 s, fires the trigger, then
                        // waits 0.45 s more.
                        float lead = Mathf.Min(warn, Mathf.Max(0f, motionLead));
                        yield return SampleWait(boss, stopAtHp, warn - lead, lastBlock, lastDodge, facing);
                        if (!MistSkillCommon.CanRun(boss, stopAtHp) || !nview.IsValid()) yield break;
                        if (triggers[kind] != null && boss.m_zanim != null) boss.m_zanim.SetTrigger(triggers[kind]);
                        yield return SampleWait(boss, stopAtHp, lead, lastBlock, lastDodge, facing);
                        if (!MistSkillCommon.CanRun(boss, stopAtHp) || !nview.IsValid()) yield break;
                        // A final sample just before judging counts a guard raised in the last
                        // frame.
                        RecordSamples(lastBlock, lastDodge);
                        AshSkillCommon.Evt(nview, packed, EvStrike, boss.transform.position, 0f);
                        // Judges from bp, the boss position captured when the warning was sent, so
                        // the hit area matches the warning shown to players.
                        Judge(boss, nview, arena, arenaCheckRadius, baseY, heightRange, new AshPoint(bp.x, bp.z),
                            AshP4Math.StrikeCenter(kind, facing, sideOffset), radius, half,
                            bite ? biteDamage : clawDamage, cap, blockReduction, blockGraceMs, dodgeGraceMs,
                            facingDot, fxMax, target, lastBlock, lastDodge, dealt, hitCritVfx);
                        // Only the two claws are followed by strikeGap; after the bite the combo
                        // ends, and comboGap is waited only between combos.
                        if (!bite) yield return SampleWait(boss, stopAtHp, strikeGap, lastBlock, lastDodge, facing);
                    }
                    if (n < combos - 1) yield return SampleWait(boss, stopAtHp, comboGap, lastBlock, lastDodge, float.NaN);
                }
                // The cast is ended before the recovery wait, and baseAI is cleared so the finally
                // block does not end it a second time.
                SwampSkillCommon.EndCast(baseAI);
                baseAI = null;
                yield return MistSkillCommon.Wait(boss, afterSeconds, stopAtHp);
                ended = true;
            }
            finally
            {
                // Runs after normal completion and after any yield break inside the try block; it
                // ends the cast if it is still open.
                SwampSkillCommon.EndCast(baseAI);
                // Payload 1 marks an interrupted cast and 0 a completed one; the null check on
                // boss keeps this event sendable after the boss is gone.
                AshSkillCommon.Evt(nview, 0, EvEnd, boss != null ? boss.transform.position : Vector3.zero,
                    ended ? 0f : 1f);
            }
        }

        /// <summary>
        /// 표적 쪽으로 돌진하며 매 프레임 방어 표본을 남긴다. 이미 가깝거나 경로가 막히면 접근을 생략한다.
        /// </summary>
        private static IEnumerator Approach(BossPhaseController owner, Character boss, ZNetView nview,
            Vector3 targetPos, float triggerDist, float standOff, float maxApproach, float speed, float baseEdge,
            float lavaMargin, float rubbleClearance, float arenaCheckRadius, double stopAtHp, AshRubbleField rubble,
            AshPoint center, float bossY, Dictionary<long, long> lastBlock, Dictionary<long, long> lastDodge)
        {
            // Works only in the XZ plane; ApproachDistance turns the current planar distance into
            // a requested dash length, where zero or less means no dash.
            Vector3 from = boss.transform.position;
            float dx = targetPos.x - from.x;
            float dz = targetPos.z - from.z;
            float req = AshP4Math.ApproachDistance(Mathf.Sqrt(dx * dx + dz * dz), triggerDist, standOff, maxApproach);
            if (req <= 0f) { Plugin.Log.LogInfo($"[Rift] 할퀴기 접근 생략: 거리 {Mathf.Sqrt(dx * dx + dz * dz):0.#}m가 standOff {standOff:0.#}m 이내"); yield break; }
            float angle = Mathf.Atan2(dz, dx);
            // The dash limit is the smaller of the wall bound and the larger of the current lava
            // safe radius and the holy zone's kept radius, minus lavaMargin.
            float edge = Mathf.Min(baseEdge, Mathf.Max(AshShrinkLavaSkill.SafeNow(owner, nview, arenaCheckRadius),
                AshHolyZoneSkill.MaxKeptRadius(owner)) - lavaMargin);
            List<AshPoint> obstacles = new List<AshPoint>();
            // Only rubble pieces with Hits above zero block the path.
            if (rubble != null) foreach (AshRubblePiece pc in rubble.Pieces) if (pc.Hits > 0) obstacles.Add(new AshPoint(pc.X, pc.Z));
            int stop;
            // ChargeLength clips the request against that circle and the obstacles; judging by the
            // log text, stop is 1 for the wall or lava limit, 2 for rubble, and anything else for
            // a broken path.
            float len = AshP1Math.ChargeLength(new AshPoint(from.x, from.z), angle, req, center,
                Mathf.Max(1f, edge), obstacles, rubbleClearance, out stop);
            if (len <= 0.05f) { string why = stop == 1 ? "벽/수축 용암 안전 반경" : stop == 2 ? "잔해" : "경로 끊김"; Plugin.Log.LogInfo($"[Rift] 할퀴기 접근 생략: 사유={why}(stop {stop}), 요청 {req:0.#}m, 벽 한계 {baseEdge:0.#} / 안전 반경 한계 {edge:0.#}, 잔해 {obstacles.Count}개"); yield break; }
            Plugin.Log.LogInfo($"[Rift] 할퀴기 접근: 길이 {len:0.#}m (요청 {req:0.#}m)");
            // Constant speed; e.g. a 9 m dash at 18 m/s lasts 0.5 s.
            float duration = len / speed;
            AshSkillCommon.Evt(nview, AshP1Math.PackLine(angle, len), EvApproach, from, duration);
            AshPoint start = new AshPoint(from.x, from.z);
            float moved = 0f;
            // Progress advances by frame time and is clamped to the duration, so the last frame
            // lands exactly at the dash end; the height stays at bossY, which was captured at cast
            // start.
            while (moved < duration)
            {
                if (!MistSkillCommon.CanRun(boss, stopAtHp) || !nview.IsValid()) yield break;
                moved = Mathf.Min(duration, moved + Time.deltaTime);
                AshPoint sp = AshP1Math.ChargePoint(start, angle, len, speed, moved);
                MistBossGuard.TeleportTo(boss, new Vector3(sp.X, bossY, sp.Z));
                boss.transform.rotation = Quaternion.LookRotation(new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)));
                RecordSamples(lastBlock, lastDodge);
                // Leaving before the final yield avoids spending an extra idle frame after
                // arrival.
                if (moved >= duration) break;
                yield return null;
            }
        }

        /// <summary>
        /// 타격 범위 안의 플레이어에게 회피/막기 배율을 적용해 시전당 상한까지 피해를 준다.
        /// 이펙트는 표적을 먼저, 그다음 가까운 순으로 fxMax개까지 보낸다.
        /// </summary>
        private static void Judge(Character boss, ZNetView nview, Rift.Arena.ArenaLifecycleComponent arena,
            float arenaCheckRadius, float baseY, float heightRange, AshPoint bossPt, float center,
            float radius, float half, double damage, double cap, double blockReduction, long blockGraceMs,
            long dodgeGraceMs, double facingDot, int fxMax, Player target, Dictionary<long, long> lastBlock,
            Dictionary<long, long> lastDodge, Dictionary<long, double> dealt, bool hitCritVfx)
        {
            // Uses the same millisecond clock as RecordSamples, so the grace comparisons line up.
            long now = (long)(Time.time * 1000f);
            Vector3 bossPos = boss.transform.position;
            List<(float dist, bool isTarget, Vector3 pos, bool evaded)> fxList =
                new List<(float dist, bool isTarget, Vector3 pos, bool evaded)>();
            foreach (Player pl in Eligible(boss, arena, arenaCheckRadius, baseY, heightRange))
            {
                Vector3 pos = pl.transform.position;
                // Players outside the strike sector, with its centre angle, radius and half-angle,
                // are skipped entirely and get no effects.
                if (!AshP4Math.InStrike(bossPt, center, radius, half, new AshPoint(pos.x, pos.z))) continue;
                long pid = pl.GetPlayerID();
                // A guard counts if it is active now or was last sampled within its grace window.
                bool dodge = pl.IsDodgeInvincible()
                    || (lastDodge.TryGetValue(pid, out long dodgeTick) && MistBlockMath.WasBlocking(dodgeTick, now, dodgeGraceMs));
                bool block = pl.IsBlocking()
                    || (lastBlock.TryGetValue(pid, out long blockTick) && MistBlockMath.WasBlocking(blockTick, now, blockGraceMs));
                Vector3 playerForward = pl.transform.forward;
                bool facing = MistBlockMath.Facing(playerForward.x, playerForward.z, pos.x, pos.z, bossPos.x, bossPos.z, facingDot);
                // A multiplier of zero or less means the strike is fully avoided, so no damage,
                // hit effect or fx entry follows.
                float mult = AshP4Math.StrikeMult(dodge, block, facing, blockReduction);
                if (mult <= 0f) continue;
                dealt.TryGetValue(pid, out double already);
                // Only the amount FlurryCapped allows is dealt and added to the player's running
                // total for this cast.
                double partial = AshP4Math.FlurryCapped(already, damage * mult, cap);
                if (partial > 0)
                {
                    dealt[pid] = already + partial;
                    BoneCycleCommon.HitFlat(boss, nview, pl, partial);
                }
                // Sent for every player who is not fully avoided, even when the cap left nothing
                // to deal, and not limited by fxMax.
                if (hitCritVfx) nview.InvokeRPC(ZNetView.Everybody, "Rift_FloorWaveHitVfx",
                    pos + Vector3.up * 1.2f);
                // Any multiplier below 1 is shown as a guarded hit rather than a plain hit.
                fxList.Add((AshPoint.Dist(bossPt, new AshPoint(pos.x, pos.z)), pl == target, pos, mult < 1f));
            }
            // The primary target sorts first, then the other players by planar distance from the
            // boss point.
            fxList.Sort((a, b) => a.isTarget != b.isTarget ? (a.isTarget ? -1 : 1) : a.dist.CompareTo(b.dist));
            // At most fxMax events are sent; fxMax of 0 sends none.
            for (int i = 0; i < fxList.Count && i < fxMax; i++)
            {
                if (fxList[i].evaded) AshSkillCommon.Evt(nview, 0, AshSkillCommon.EvGuarded, fxList[i].pos, 3f);
                else AshSkillCommon.Evt(nview, 0, AshSkillCommon.EvHit, fxList[i].pos + Vector3.up * 1.1f, 3f);
            }
        }

        /// <summary>관전자와 기준 높이 대역 밖의 플레이어는 제외한다.</summary>
        private static List<Player> Eligible(Character boss, Rift.Arena.ArenaLifecycleComponent arena,
            float arenaCheckRadius, float baseY, float heightRange)
        {
            List<Player> list = MistSkillCommon.ArenaPlayers(boss, arena, arenaCheckRadius);
            // Keeps players within heightRange of baseY; e.g. baseY 10 with range 2.5 keeps
            // heights 7.5 to 12.5.
            list.RemoveAll(pl => Rift.Session.SpectateController.IsSpectator(pl)
                || Mathf.Abs(pl.transform.position.y - baseY) > heightRange);
            return list;
        }

        /// <summary>
        /// 모션 이름: 설정값과 같은 Animator 트리거를 우선하고, 없으면 그 이름으로 시작하는 트리거로 폴백한다.
        /// 일치하거나 시작하는 트리거가 없으면 null -> 시각 모션 생략, 판정은 그대로 진행한다.
        /// </summary>
        private static string ResolveMotion(Character boss, string configured)
        {
            // Returns null when the boss has no Animator or the configured name is empty.
            Animator anim = boss != null ? boss.GetComponentInChildren<Animator>() : null;
            if (anim == null || string.IsNullOrEmpty(configured)) return null;
            string starts = null;
            List<string> triggers = new List<string>();
            foreach (AnimatorControllerParameter prm in anim.parameters)
            {
                if (prm.type != AnimatorControllerParameterType.Trigger) continue;
                triggers.Add(prm.name);
                // An exact, case-sensitive match wins at once, even over a prefix match found
                // earlier in the list.
                if (prm.name == configured) return configured;
                // Otherwise the first trigger, in parameter order, whose name starts with the
                // configured text, ignoring case, is kept as the fallback.
                if (starts == null && prm.name.StartsWith(configured, System.StringComparison.OrdinalIgnoreCase)) starts = prm.name;
            }
            if (starts != null) return starts;
            // Reached only after the whole parameter list is scanned, so the warning lists every
            // trigger name.
            if (MotionWarned.Add(configured)) Plugin.Log.LogWarning($"[Rift] fader_flurry 모션 '{configured}' 없음 - Animator 트리거: {string.Join(", ", triggers)}");
            return null;
        }

        /// <summary>매 틱 플레이어 방어 상태 표본.</summary>
        private static void RecordSamples(Dictionary<long, long> lastBlock, Dictionary<long, long> lastDodge)
        {
            // Samples every living player in the world, not just eligible ones; entries are only
            // overwritten while a guard is active, so each keeps the last time it was seen.
            long now = (long)(Time.time * 1000f);
            foreach (Player pl in Player.GetAllPlayers())
            {
                if (pl == null || pl.IsDead()) continue;
                long id = pl.GetPlayerID();
                if (pl.IsBlocking()) lastBlock[id] = now;
                if (pl.IsDodgeInvincible()) lastDodge[id] = now;
            }
        }

        private static IEnumerator SampleWait(Character boss, double stopAtHp, float seconds,
            Dictionary<long, long> lastBlock, Dictionary<long, long> lastDodge, float face)
        {
            // Waits in 0.1 s steps, rounded up; e.g. 0.45 s runs five steps, about 0.5 s, and zero
            // or negative seconds return at once.
            WaitForSeconds step = new WaitForSeconds(0.1f);
            for (float t = 0f; t < seconds; t += 0.1f)
            {
                if (!MistSkillCommon.CanRun(boss, stopAtHp)) yield break;
                RecordSamples(lastBlock, lastDodge);
                // When a facing is given, the boss is held on it each step so nothing else can
                // turn it during the warning.
                if (!float.IsNaN(face)) boss.transform.rotation = Quaternion.LookRotation(new Vector3(Mathf.Cos(face), 0f, Mathf.Sin(face)));
                yield return step;
            }
        }
    }
}
