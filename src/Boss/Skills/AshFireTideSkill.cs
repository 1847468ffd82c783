/*
 * Runs two boss attacks as coroutines and uses a Harmony patch to block one vanilla attack. The
 * tide skill launches a fixed number of expanding rings from the boss. Each ring judges a player
 * once as its front passes them, and spares those whose bearing falls inside that ring's holes. A
 * parallel chain loop, a minion sweep and a shield value live only for the cast and are released
 * in its finally block. The breath skill aims a fan at a standing player and fires several shots
 * after a warning; living pillars shade players until repeated shots destroy them, and block input
 * sampled during every wait softens the damage. The patch makes CanUseAttack refuse the Fissure
 * attack once a boss's ZDO carries the phase 4 flag.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using HarmonyLib;
using Jotunn.Managers;
using Rift.Config;
using UnityEngine;

namespace Rift.Boss.Skills
{
    // Phase 3: 불파도 - 보스 중심에서 파도가 차례로 퍼진다.
    // 구멍 안에 있으면 통과, 아니면 즉발 피해와 화상.
    internal static class AshFireTideSkill
    {
        internal const string Id = "fader_fire_tide";

        /// <summary>
        /// Holds the tide parameters for one cast, read once from the parameter dictionary.
        /// </summary>
        internal sealed class Cfg
        {
            internal readonly int Waves, Holes;
            internal readonly float Warn, Interval, Speed, Reach;
            internal readonly float Height, WidthDeg, NarrowDeg;
            internal readonly float RotMinDeg, RotMaxDeg, JitterDeg;
            internal readonly float JudgeDelay, BurnSeconds;
            internal readonly float KnockRadius;
            internal readonly double Damage;

            /// <summary>
            /// Counts and most timings are clamped, so a tideWaveCount of 50 becomes 20 and a
            /// tideInterval of 0.1 becomes 0.5. WidthDeg, the rotation range and JitterDeg are
            /// taken as given.
            /// </summary>
            internal Cfg(Dictionary<string, object> p)
            {
                Waves = Mathf.Clamp(RiftJson.GetInt(p, "tideWaveCount", 10), 1, 20);
                Holes = Mathf.Clamp(RiftJson.GetInt(p, "tideHoleCount", 4), 1, 12);
                Warn = Mathf.Max(0.5f, (float)RiftJson.GetNum(p, "tideWarnSeconds", 4.0));
                Interval = Mathf.Max(0.5f, (float)RiftJson.GetNum(p, "tideInterval", 3.0));
                Speed = Mathf.Max(1f, (float)RiftJson.GetNum(p, "tideSpeed", 12.0));
                Reach = Mathf.Max(1f, (float)RiftJson.GetNum(p, "tideReach", 56.0));
                Height = Mathf.Max(1f, (float)RiftJson.GetNum(p, "tideHeight", 20.0));
                KnockRadius = Mathf.Max(0f, (float)RiftJson.GetNum(p, "tideKnockRadius", 25.0));
                WidthDeg = (float)RiftJson.GetNum(p, "tideHoleWidthDeg", 12.0);
                RotMinDeg = (float)RiftJson.GetNum(p, "tideHoleRotMinDeg", 18.0);
                RotMaxDeg = (float)RiftJson.GetNum(p, "tideHoleRotMaxDeg", 26.0);
                NarrowDeg = Mathf.Max(0f, (float)RiftJson.GetNum(p, "tideNarrowWidthDeg", 4.0));
                JitterDeg = (float)RiftJson.GetNum(p, "tideHoleJitterDeg", 4.0);
                JudgeDelay = Mathf.Max(0f, (float)RiftJson.GetNum(p, "tideJudgeDelay", 0.15));
                BurnSeconds = Mathf.Max(0f, (float)RiftJson.GetNum(p, "burnSeconds", 3.0));
                // Damage is a fraction kept between 0 and 1 and passed unchanged to HitFlat.
                Damage = Math.Max(0, Math.Min(1, RiftJson.GetNum(p, "tideDamagePercent", 0.15)));
            }

            /// <summary>
            /// Builds one array of hole bearings per wave, indexed by wave number, from the seed
            /// together with the wave, hole and rotation settings.
            /// </summary>
            internal float[][] HoleAngles(int seed) => AshP3Math.TideHoles(
                seed, Waves, Holes, RotMinDeg, RotMaxDeg, JitterDeg);
        }

        /// <summary>
        /// Coroutine for one tide cast. It returns without effect if the boss cannot run at
        /// stopAtHp or there are no participants. Otherwise it runs until every wave front has
        /// reached Reach or the cast is interrupted.
        /// </summary>
        internal static IEnumerator RunOnce(AshSummit s, Dictionary<string, object> p, double stopAtHp)
        {
            Character boss = s.Boss;
            ZNetView nview = s.NView;
            if (!MistSkillCommon.CanRun(boss, stopAtHp)) yield break;
            Cfg c = new Cfg(p);
            if (s.Participants().Count == 0) yield break;

            // The same seed drives the hole layout and is sent with the start event.
            int seed = UnityEngine.Random.Range(1, int.MaxValue);
            float[][] holes = c.HoleAngles(seed);
            // Waves spread from the boss's horizontal position at the arena top height, and this
            // center stays fixed for the whole cast.
            Vector3 center = new Vector3(boss.transform.position.x, s.Top, boss.transform.position.z);
            string animTrigger = PlainsSkillCommon.ResolveCastTrigger(boss, RiftJson.GetStr(p, "animTriggerName", ""));

            // Planned length of the cast. With the defaults it is 4 + 9·3 + 0.15 + 56/12 ≈ 35.8 s:
            // the last wave launches at 31 s and needs Reach/Speed to reach the edge.
            float total = c.Warn + (c.Waves - 1) * c.Interval + c.JudgeDelay + c.Reach / c.Speed;
            // With NarrowDeg at 0 this stays null, and only the main holes can make a player safe.
            float[][] narrow = c.NarrowDeg > 0f ? Array.ConvertAll(holes, AshP3Math.TideNarrowHoles) : null;
            // judged holds the IDs already decided for each wave, so a player is hit or passed at
            // most once per wave. hit and passed only feed the log, and done marks waves whose
            // front reached Reach.
            var judged = new HashSet<long>[c.Waves];
            var hit = new int[c.Waves];
            var passed = new int[c.Waves];
            var done = new bool[c.Waves];
            for (int k = 0; k < c.Waves; k++) judged[k] = new HashSet<long>();
            BaseAI baseAI = null;
            Coroutine sweep = null;
            IEnumerator chain = null;
            bool ended = false;
            // The shield is set to expire two seconds after the planned end as a margin. The
            // shield, the sweep, the chain loop and the cast state started here are all released
            // in finally, so any exit from the loop releases them.
            try
            {
                // 시전 내내 방패 + 남은 미니언 정리
                AshHolyBlock.Set(nview, PlainsSkillCommon.NowMs() + (long)((total + 2f) * 1000f));
                sweep = s.Owner.StartCoroutine(AshHolyZoneSkill.SweepMinions(boss, nview, s.Arena, "불파도"));
                AshSkillCommon.Taunt(boss, "rift_taunt_ash_tide");
                s.Banner(AshSummit.BannerTide);                                        // 방송
                AshSkillCommon.Evt(nview, seed, AshSummit.EvTideStart, center, c.Warn);
                baseAI = SwampSkillCommon.BeginCast(boss, animTrigger, false);
                // Knockback happens once, before the first wave, and a KnockRadius of 0 disables
                // it.
                if (c.KnockRadius > 0f) KnockAway(s, center, c.KnockRadius);

                // 파도와 병렬로 도는 연쇄 루프
                chain = s.Owner.StartSubRun(AshTideChain.Loop(s, p, stopAtHp));

                // All timing comes from elapsed time since t0, so every front is recomputed each
                // frame and a slow frame shifts no launch or front.
                float t0 = Time.time;
                int launched = 0, finished = 0;
                while (finished < c.Waves)
                {
                    yield return null;
                    // Leaving here skips the normal end event. ended stays false, so finally sends
                    // the end event with 1 instead.
                    if (!MistSkillCommon.CanRun(boss, stopAtHp) || !nview.IsValid()) yield break;
                    float t = Time.time - t0;
                    // At most one wave launches per frame. Wave k is due at Warn + k·Interval, so
                    // with the defaults wave 2 starts at 4 + 2·3 = 10 s. The index is sent before
                    // it is incremented.
                    if (launched < c.Waves && t >= c.Warn + launched * c.Interval)
                        AshSkillCommon.Evt(nview, launched++, AshSummit.EvTideWave, center, 0f);
                    List<Player> players = null;
                    for (int k = 0; k < launched; k++)
                    {
                        if (done[k]) continue;
                        // Capping the front at Reach lets the last frame judge everyone out to the
                        // edge before the wave is marked done.
                        float front = Mathf.Min(c.Reach, AshP3Math.TideFront(
                            t, c.Warn, k, c.Interval, c.JudgeDelay, c.Speed));
                        // Until its judge delay has passed, a wave's front is not positive and it
                        // judges nobody.
                        if (front <= 0f) continue;
                        // Players are fetched at most once per frame, and only when some wave has
                        // a positive front.
                        players ??= s.PlayersWithin(c.Height, c.Reach);
                        foreach (Player player in players)
                        {
                            Vector3 pos = player.transform.position;
                            // A player beyond the front is skipped without being recorded, so they
                            // are judged on the frame the front first reaches them. Add returning
                            // false means they were already judged for this wave.
                            if (SwampSkillCommon.Horizontal(pos, center) > front || !judged[k].Add(player.GetPlayerID()))
                                continue;
                            float dx = pos.x - center.x, dz = pos.z - center.z;
                            // The player's offset from center is tested against this wave's main
                            // holes with WidthDeg, then against its narrow holes with NarrowDeg if
                            // those exist.
                            if (AshP3Math.TideSafe(holes[k], c.WidthDeg, dx, dz) ||
                                (narrow != null && AshP3Math.TideSafe(narrow[k], c.NarrowDeg, dx, dz)))
                            {
                                passed[k]++;   // 구멍으로 지나감
                                continue;
                            }
                            // An unsafe player takes flat damage of Damage and gets an event keyed
                            // by their packed ID that carries the burn duration.
                            BoneCycleCommon.HitFlat(boss, nview, player, c.Damage);
                            AshSkillCommon.Evt(nview, AshDeck.PackId(player.GetPlayerID()), AshSummit.EvBurnBlue, pos, c.BurnSeconds);
                            hit[k]++;
                        }
                        // A wave finishes after judging on the first frame its capped front equals
                        // Reach. The outer loop ends once all waves have finished.
                        if (front >= c.Reach)
                        {
                            done[k] = true;
                            finished++;
                            Plugin.Log.LogInfo($"[Rift] 불파도 {k + 1}: 피격 {hit[k]}, 통과 {passed[k]}");
                        }
                    }
                }
                // ended becomes true only on the normal path, just before the end event sent with
                // 0.
                ended = true;
                AshSkillCommon.Evt(nview, 0, AshSummit.EvTideEnd, center, 0f);
            }
            finally
            {
                // Runs on every exit from the try, and the Owner null checks guard the stop calls.
                if (s.Owner != null) s.Owner.StopSubRun(chain);   // 파도가 끝나면 연쇄 루프 정지
                SwampSkillCommon.EndCast(baseAI);
                if (sweep != null && s.Owner != null) s.Owner.StopCoroutine(sweep);
                AshHolyBlock.Set(nview, 0);
                if (!ended) AshSkillCommon.Evt(nview, 0, AshSummit.EvTideEnd, center, 1f);   // 중단 - 비주얼 정리
            }
        }

        // 시전 순간 참가자를 보스에서 distance 밖으로 밀어냄.
        private static void KnockAway(AshSummit s, Vector3 center, float distance)
        {
            // Only horizontal coordinates are used. TideKnockTarget is given the band from
            // InnerRadius + 2 to Radius − 2 as limits and decides each target; a player it returns
            // false for stays in place.
            var origin = new AshPoint(center.x, center.z);
            int moved = 0;
            foreach (Player player in s.Participants())
            {
                Vector3 pos = player.transform.position;
                if (!AshP3Math.TideKnockTarget(new AshPoint(pos.x, pos.z), origin, s.Flat,
                    distance, s.InnerRadius + 2f, s.Radius - 2f, out AshPoint target))
                    continue;
                // The landing point is placed 0.2 above the arena top height.
                WaveKnockback.SendArc(player, new Vector3(target.X, s.Top + 0.2f, target.Z));
                moved++;
            }
            Plugin.Log.LogInfo($"[Rift] 불파도 시작 넉백: {moved}명 (보스에서 {distance:0.#}m 밖으로)");
        }
    }

    // Phase4 표시가 있는 보스는 기본 Fissure 공격을 쓰지 않는다.
    [HarmonyPatch(typeof(BaseAI), "CanUseAttack")]
    internal static class AshFissureBlock
    {
        /// <summary>
        /// Mark writes this flag and Postfix reads it, both on the boss's ZDO.
        /// </summary>
        internal const string Phase4Key = "Rift_AshPhase4";
        const string FissureAnimation = "attack_Fissure";

        /// <summary>
        /// Writes only when this peer owns the view; on any other peer the call does nothing.
        /// </summary>
        internal static void Mark(ZNetView nview)
        {
            if (nview != null && nview.IsValid() && nview.IsOwner()) nview.GetZDO().Set(Phase4Key, true);
        }

        /// <summary>
        /// This postfix can only turn an allowed attack into a refused one, never the reverse, and
        /// only for items whose attack animation is exactly attack_Fissure.
        /// </summary>
        static void Postfix(BaseAI __instance, ItemDrop.ItemData item, ref bool __result)
        {
            try
            {
                if (!__result || item?.m_shared?.m_attack == null
                    || item.m_shared.m_attack.m_attackAnimation != FissureAnimation)
                    return;
                var nview = __instance.GetComponent<ZNetView>();
                if (nview != null && nview.IsValid() && nview.GetZDO().GetBool(Phase4Key, false))
                    __result = false;
            }
            catch (Exception e)
            {
                // Any exception is logged, and the result computed by the original method is left
                // as it was.
                AshVanillaHazard.Warn("BaseAI.CanUseAttack", e);
            }
        }
    }

    // Phase 3: 불 숨결 - 무작위 플레이어를 향한 부채꼴 즉발 공격.
    // 살아 있는 기둥 뒤는 엄폐되고, 막기 상태에 따라 피해가 감소한다.
    // 기본값: 반각 40°, 길이 40, 3회 발사, 1.5초 간격, 2.5초 예고, 기둥 8개, 기둥당 2회 피격 시 파괴.
    internal static class AshFlameBreathSkill
    {
        internal const string Id = "fader_flame_breath";
        const float FootTolerance = 0.6f;

        /// <summary>
        /// Coroutine for one breath cast. It returns without effect if the boss cannot run or the
        /// deck has no players. Only shots, pillarCount and pillarHits have lower bounds; the other
        /// parameters are used as read.
        /// </summary>
        internal static IEnumerator RunOnce(AshDeck deck, Dictionary<string, object> p, double stopAtHp)
        {
            Character boss = deck.Boss;
            ZNetView nview = deck.NView;
            if (!MistSkillCommon.CanRun(boss, stopAtHp)) yield break;
            List<Player> players = deck.Players();
            if (players.Count == 0) yield break;

            float halfAngle = (float)RiftJson.GetNum(p, "halfAngleDeg", 40.0);
            float length = (float)RiftJson.GetNum(p, "fanLength", 40.0);
            int shots = Mathf.Max(1, RiftJson.GetInt(p, "shots", 3));
            float interval = (float)RiftJson.GetNum(p, "shotInterval", 1.5);
            float warn = (float)RiftJson.GetNum(p, "warnSeconds", 2.5);
            double damage = RiftJson.GetNum(p, "damagePercent", 0.2);
            int pillarCount = Mathf.Max(0, RiftJson.GetInt(p, "pillarCount", 8));
            float pillarRadius = (float)RiftJson.GetNum(p, "pillarRadius", 1.2);
            float pillarRing = (float)RiftJson.GetNum(p, "pillarRingRadius", 30.0);
            float pillarOffset = (float)RiftJson.GetNum(p, "pillarOffset", 0.5);
            int pillarHits = Mathf.Max(1, RiftJson.GetInt(p, "pillarHits", 2));
            double blockReduction = RiftJson.GetNum(p, "blockReduction", 0.6);
            long blockGraceMs = RiftJson.GetInt(p, "blockGraceMs", 300);
            double facingDot = RiftJson.GetNum(p, "facingDot", 0.5);
            string animTrigger = PlainsSkillCommon.ResolveCastTrigger(boss, RiftJson.GetStr(p, "animTriggerName", ""));

            Vector3 bossPos = boss.transform.position;
            var aimable = new List<Player>();
            foreach (Player pl in players)
                if (pl.transform.position.y >= deck.IslandY - FootTolerance) aimable.Add(pl);
            // Only players no more than FootTolerance below IslandY can be aimed at; if none
            // qualify, the direction is random. The angle is in radians in the XZ plane, measured
            // from +X toward +Z.
            float angle;
            if (aimable.Count > 0)
            {
                Vector3 to = aimable[UnityEngine.Random.Range(0, aimable.Count)].transform.position - bossPos;
                angle = Mathf.Atan2(to.z, to.x);
            }
            else angle = UnityEngine.Random.value * Mathf.PI * 2f;
            // The angle is sent as tenths of a degree wrapped into 0–360, so −90° becomes 270° and
            // code 2700.
            int angleCode = Mathf.RoundToInt(Mathf.Repeat(angle * Mathf.Rad2Deg, 360f) * 10f);
            var origin = new Vector3(bossPos.x, deck.IslandY, bossPos.z);

            // 시작 순간 기둥 슬롯 생성, 플레이어 위치는 피한다.
            var rng = new System.Random(UnityEngine.Random.Range(1, int.MaxValue));
            // Pillar slots keep clear of every player's position at cast start by pillarRadius +
            // 1.5, which is 2.7 with the defaults, and the ring starts at a random rotation.
            var avoid = new List<AshPoint>();
            foreach (Player pl in players) avoid.Add(new AshPoint(pl.transform.position.x, pl.transform.position.z));
            List<AshPoint> pillars = AshP2Math.PillarSlots(rng, deck.Center.x, deck.Center.z,
                pillarRing, pillarCount, pillarOffset, UnityEngine.Random.value * Mathf.PI * 2f, avoid, pillarRadius + 1.5f);
            // alive and hits are indexed like pillars and shared by Blast and MeltPillars.
            var alive = new List<bool>(pillars.Count);
            var hits = new int[pillars.Count];
            for (int i = 0; i < pillars.Count; i++) alive.Add(true);
            // Maps a player ID to the last time, in ms, that SampleWait saw that player blocking.
            var lastBlock = new Dictionary<long, long>();

            BaseAI baseAI = null;
            bool ended = false;
            try
            {
                // Sends one event per pillar with its index, deck point and radius, before the
                // warning event and the first wait.
                for (int i = 0; i < pillars.Count; i++)
                    AshSkillCommon.Evt(nview, i, 56, deck.DeckPoint(pillars[i]), pillarRadius);
                AshSkillCommon.Taunt(boss, "rift_taunt_ash_breath");
                deck.Banner(AshDeck.BannerBreath);                                        // 방송
                AshSkillCommon.Evt(nview, angleCode, 54, origin, warn);
                baseAI = SwampSkillCommon.BeginCast(boss, animTrigger, false);
                Face(boss, angle);
                // The warning wait also records block input, so a block held during the warning
                // can still count for the first shot within the grace window.
                yield return SampleWait(boss, stopAtHp, warn, lastBlock);
                if (!MistSkillCommon.CanRun(boss, stopAtHp)) yield break;

                // The direction is fixed at cast start, and Face is reapplied before each shot.
                for (int shot = 1; shot <= shots; shot++)
                {
                    if (shot > 1)
                    {
                        yield return SampleWait(boss, stopAtHp, interval, lastBlock);
                        if (!MistSkillCommon.CanRun(boss, stopAtHp)) yield break;
                    }
                    Face(boss, angle);
                    AshSkillCommon.Evt(nview, angleCode, 55, origin, shot);
                    // Blast runs before MeltPillars, so a pillar broken by this shot still gives
                    // cover for it. With 2 hits per pillar and 3 shots, a pillar in the fan
                    // shields shots 1 and 2 and is gone for shot 3.
                    Blast(deck, origin, angle, halfAngle, length, damage, pillars, alive, pillarRadius,
                          lastBlock, blockReduction, blockGraceMs, facingDot, shot);
                    MeltPillars(deck, origin, angle, halfAngle, length, pillars, alive, hits, pillarRadius, pillarHits);
                }
                // 마지막 발사 뒤 잠시 대기
                yield return SampleWait(boss, stopAtHp, FootTolerance, lastBlock);
                // ended turns true only after the last shot and the trailing wait, which reuses
                // the FootTolerance value 0.6 as seconds.
                ended = true;
            }
            finally
            {
                SwampSkillCommon.EndCast(baseAI);
                // The closing event carries 0 after a full cast and 1 after an interruption.
                AshSkillCommon.Evt(nview, 0, 58, origin, ended ? 0f : 1f);
            }
        }

        /// <summary>
        /// The facing vector (cos, 0, sin) matches the Atan2(z, x) used for the aim, so the boss
        /// looks along the fan.
        /// </summary>
        static void Face(Character boss, float angle)
        {
            if (boss == null) return;
            boss.transform.rotation = Quaternion.LookRotation(
                new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)));
        }

        // 시전/준비 구간의 막기 입력을 0.1초마다 표본화한다.
        static IEnumerator SampleWait(Character boss, double stopAtHp, float seconds, Dictionary<long, long> lastBlock)
        {
            const float Step = 0.1f;
            var wait = new WaitForSeconds(Step);
            // Time advances by counting steps rather than reading the clock. A 2.5 s warning takes
            // about 25 samples, and a value of 0 or less returns at once.
            for (float t = 0f; t < seconds; t += Step)
            {
                if (!MistSkillCommon.CanRun(boss, stopAtHp)) yield break;
                // Timestamps use Time.time in ms, the same clock Blast reads. Every living
                // blocking player is recorded, not only those on the deck.
                long now = (long)(Time.time * 1000f);
                foreach (Player pl in Player.GetAllPlayers())
                    if (pl != null && !pl.IsDead() && pl.IsBlocking()) lastBlock[pl.GetPlayerID()] = now;
                yield return wait;
            }
        }

        // 즉발 피해. 살아 있는 기둥 뒤는 엄폐, 막기 상태에 따라 피해 배율을 적용한다.
        static void Blast(AshDeck deck, Vector3 origin, float angle, float halfAngle, float length, double damage,
            IList<AshPoint> pillars, IList<bool> alive, float pillarRadius,
            Dictionary<long, long> lastBlock, double blockReduction, long graceMs, double facingDot, int shot)
        {
            // These counters only feed the log line.
            int hit = 0, covered = 0, reduced = 0;
            long now = (long)(Time.time * 1000f);
            foreach (Player pl in deck.Players())
            {
                Vector3 p = pl.transform.position;
                // Players more than FootTolerance below the island are left out, matching the
                // aiming rule.
                if (p.y < deck.IslandY - FootTolerance) continue;
                if (!AshP2Math.InFan(origin.x, origin.z, angle, p.x, p.z, halfAngle, length)) continue;
                // A negative index means no living pillar lies between the origin and the player;
                // otherwise the player is covered and takes nothing.
                if (AshP2Math.PillarCovering(origin.x, origin.z, p.x, p.z, pillars, alive, pillarRadius) >= 0) { covered++; continue; }

                Vector3 forward = pl.transform.forward;
                // Blocking counts if the player blocks now, or was sampled blocking recently
                // enough for WasBlocking with graceMs, which is 300 ms by default.
                bool blocking = pl.IsBlocking() || (lastBlock.TryGetValue(pl.GetPlayerID(), out long when)
                    && MistBlockMath.WasBlocking(when, now, graceMs));
                bool facing = MistBlockMath.Facing(forward.x, forward.z, p.x, p.z, origin.x, origin.z, facingDot);
                // Any multiplier below 1 from BreathMult is counted as a reduced hit.
                float mult = AshP2Math.BreathMult(blocking, facing, blockReduction);
                if (mult < 1f) reduced++;
                BoneCycleCommon.HitFlat(deck.Boss, deck.NView, pl, damage * mult);
                hit++;
            }
            Plugin.Log.LogInfo($"[Rift] 불 숨결 {shot}: 피격 {hit}(막기 감소 {reduced}), 엄폐 {covered}");
        }

        // 부채꼴에 걸린 기둥은 피격이 쌓이고, need회가 되면 파괴된다.
        static void MeltPillars(AshDeck deck, Vector3 origin, float angle, float halfAngle, float length,
            IList<AshPoint> pillars, IList<bool> alive, int[] hits, float pillarRadius, int need)
        {
            // Dead pillars are skipped, so they take no more hits and send no more events.
            for (int i = 0; i < pillars.Count; i++)
            {
                if (!alive[i]) continue;
                if (!AshP2Math.PillarInFan(origin.x, origin.z, angle, pillars[i], pillarRadius, halfAngle, length)) continue;
                hits[i]++;
                // left is the number of hits still needed, floored at 0. With need at 2, the first
                // hit sends 1 and the second sends 0 and kills the pillar.
                int left = Mathf.Max(0, need - hits[i]);
                if (left == 0) alive[i] = false;
                AshSkillCommon.Evt(deck.NView, i, 57, deck.DeckPoint(pillars[i]), left);
            }
        }
    }
}
