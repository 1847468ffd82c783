/*
 * Runs one ring-wave attack as a coroutine on the boss owner. It reads tuning values from the
 * parameter dictionary and drives a spinning disc presenter. When the disc stops at JudgeStart, it
 * places lights that players must touch before the time limit. While judging is open, rings are
 * queued every pulseInterval, plus any shield-role extra times; StepRings warns, fires and expands
 * each ring and resolves the players it reaches. All times are seconds since fightStart, and
 * EndAll in the finally block closes whatever is still open.
 */
using System.Collections;
using System.Collections.Generic;
using Rift.Arena;
using Rift.Config;
using UnityEngine;

namespace Rift.Boss.Skills
{
    // 지면안개 Phase3 스킬 — 지층 링 파동.
    // 원판이 돌아가다 멎으면 불씨 오브가 깔리고, 판정이 끝날 때까지 일정 간격으로
    // 지층 링 파동이 이어진다. 올라간 링(case 1)은 웅크림/구르기가 안전하고 방패
    // 사용자는 방패 그림자 뒤도 안전, 내려간 링(case 0)은 공중에 있어야 안전하다.
    // 링마다 case가 번갈아 바뀐다.
    internal static class MistRingWaveSkill
    {
        /// <summary>
        /// Base sleep between loop passes in seconds; light touches are gated separately at 0.1 s,
        /// so they are checked about every other pass.
        /// </summary>
        private const float Step = 0.05f;

        internal static IEnumerator RunOnce(BossPhaseController owner, Character boss, Dictionary<string, object> p,
            float arenaCheckRadius, double stopAtHpPercent, int cycleIndex = 0, bool useRoles = false)
        {
            // These early exits happen before the try block, so EndAll and its closing events do
            // not run on them.
            if (!MistSkillCommon.CanRun(boss, stopAtHpPercent)) yield break;
            var nview = boss.GetComponent<ZNetView>();
            if (nview == null) yield break;

            // Each value has a floor: a pulseInterval of 0.2 becomes 0.5, and waveSpeed is at
            // least 1, so rings cannot be queued too densely or fail to expand.
            var pulseInterval = Mathf.Max(0.5f, (float)RiftJson.GetNum(p, "pulseInterval", 3.5));
            var chargeSeconds = Mathf.Max(0f, (float)RiftJson.GetNum(p, "chargeLeadSeconds", 0.3));
            var warningDuration = Mathf.Max(0.1f, (float)RiftJson.GetNum(p, "warningDuration", 2.8));
            var waveSpeed = Mathf.Max(1f, (float)RiftJson.GetNum(p, "waveSpeed", 28.0));
            var endRadius = Mathf.Max(1f, (float)RiftJson.GetNum(p, "waveEndRadius", 28.0));
            // knockbackDistance and the light spacing values below have no floor and are used as
            // given.
            var knockbackDistance = (float)RiftJson.GetNum(p, "knockbackDistance", 5.0);
            var ringGrace = Mathf.Max(0f, (float)RiftJson.GetNum(p, "ringGraceSeconds", 2.0));
            var tiers = WaveDamage.ParseTiers(p,
                RiftJson.GetNum(p, "damagePercentOfMaxHealth", 0.2),
                owner.Tier);
            // 불씨 오브 — 제한 시간 안에 전부 닿지 못하면 남은 개수에 비례한 HP 페널티
            var lightCount = Mathf.Max(1, RiftJson.GetInt(p, "lightCount", 3));
            // 방패 역할 — 역할 투표가 진행 중이고 방패가 채택됐을 때만 낀다
            var shieldOn = owner.Roles != null && owner.Roles.State == 2
                && MistRoleVote.Chosen(owner.Roles) == 1;
            // These shield counts are used only when shieldOn, where they replace lightCount once
            // the player count is known at placement.
            var shieldSolo = Mathf.Max(1, RiftJson.GetInt(p, "shieldLightSolo", 6));
            var shieldBase = RiftJson.GetInt(p, "shieldLightBase", 6);
            var shieldPer = RiftJson.GetInt(p, "shieldLightPerPlayer", 2);
            var shieldExtraWaves = shieldOn ? Mathf.Max(0, RiftJson.GetInt(p, "shieldExtraWaves", 1)) : 0;
            var touchR = (float)RiftJson.GetNum(p, "lightRadius", 2.5);
            // 접촉 판정 반경
            var lightTouch = Mathf.Max(0.5f, (float)RiftJson.GetNum(p, "lightTouchRadius", 1.5));
            var lightSep = (float)RiftJson.GetNum(p, "lightMinSeparation", 6.0);
            var lightBossDist = (float)RiftJson.GetNum(p, "lightMinBossDistance", 8.0);
            var lightWallMargin = (float)RiftJson.GetNum(p, "lightWallMargin", 3.0);
            var timeLimit = Mathf.Max(5f, (float)RiftJson.GetNum(p, "timeLimitSeconds", 40.0));
            var failPct = RiftJson.GetNum(p, "failDamagePercent", 0.25);
            var animTrigger = RiftJson.GetStr(p, "animTriggerName", "");
            MistSkillCommon.Taunt(boss, "rift_taunt_rings");

            var arena = MountainSkillCommon.FindArena(boss.transform.position);
            if (useRoles) MistRoleCoach.Announce(owner, boss, MistRoleCoach.SkillRings, MistRolesSkill.Targets(boss, arena, arenaCheckRadius).Count);
            // 난입으로 인원이 바뀐 만큼 하수인 수를 맞춘다
            MistCycle3Skill.TrimMinionsToPlayers(boss, arena, arenaCheckRadius);
            // center is the boss position flattened onto the floor height and stays fixed for all
            // events, while StepRings measures reach from the boss's live position.
            var floorY = MistLevel.BaseY(owner, arena, boss);
            var center = new Vector3(boss.transform.position.x, floorY, boss.transform.position.z);

            var presenter = new MistDiscCore(boss, nview, p, 2.5, arena, floorY, center,
                MistSkillCommon.NextId(), MistDiscCore.CycleRotateScale(cycleIndex), owner.Lanterns);

            // 판정 종료 시각 — 멈춤(JudgeStart) 뒤 time_limit. 이 시각까지 모든 불씨 오브에
            // 닿지 않으면 남은 개수만큼 HP 감소한다
            var holdEnd = presenter.JudgeStart + 2f * presenter.RotateSeconds;
            var timeEnd = presenter.JudgeStart + timeLimit;
            var ceiling = Mathf.Max(holdEnd, timeEnd + ringGrace);
            presenter.HoldSeconds = Mathf.Max(presenter.HoldSeconds, ceiling - holdEnd);

            // caseUp sets the first ring's case and ringCounter flips it for each later ring,
            // regular and extra alike. With caseUp true, rings 0, 2 and 4 are up and rings 1 and 3
            // are down.
            var caseUp = Random.value < 0.5f;
            var rings = new List<Ring>();
            var ringCounter = 0;
            var extraTimes = MistRoleVote.ExtraWaveTimes(presenter.JudgeStart, timeLimit, shieldExtraWaves);
            var extraIdx = 0;
            // The next regular pulse time starts at JudgeStart, so the first ring is queued on the
            // first judging pass.
            var extraNextAt = presenter.JudgeStart;
            var screamLights = new List<MistScreamSkill.ScreamLight>();
            var placed = false;
            var judged = false;
            var cleared = 0;
            var nextTouchAt = 0f;
            MistShieldShadow shadow = null;
            // The shadow exists only with useRoles; while it is null, no player counts as
            // sheltered by it.
            if (useRoles)
            {
                shadow = new MistShieldShadow(owner, boss, nview, arena, arenaCheckRadius, p);
            }
            var ended = false;
            animTrigger = PlainsSkillCommon.ResolveCastTrigger(boss, animTrigger);
            var cast = SwampSkillCommon.BeginCast(boss, animTrigger, false);

            // Closes everything still open: the cast, the shadow, each warned ring not yet done,
            // the disc unless the normal path already ended it, and each light not yet marked
            // Gone.
            void EndAll()
            {
                SwampSkillCommon.EndCast(cast);
                shadow?.End();
                foreach (var ring in rings)
                    if (ring.Warned && !ring.Done) MistSkillCommon.Evt(nview, ring.Id, 72, center, 1f);
                if (!ended) MistSkillCommon.Evt(nview, presenter.Id, 53, center, 1f);
                if (placed)
                {
                    foreach (var o in screamLights)
                        if (!o.Gone) MistSkillCommon.Evt(nview, o.Id, 86, o.Pos, 1f);
                }
            }

            // EndAll runs from finally when the loop finishes or when any yield break leaves this
            // block.
            try
            {
                // 원판 차징 후 회전 — 채점은 마지막 멈춤 시각
                var fightStart = Time.time;
                MistSkillCommon.Evt(nview, presenter.Id, 50, center, presenter.ChargeSeconds);
                yield return MistSweepSkill.WaitUntilTime(boss, stopAtHpPercent, fightStart + presenter.ChargeSeconds);
                // CanRun is rechecked after each wait because the boss state may have changed
                // during it.
                if (!MistSkillCommon.CanRun(boss, stopAtHpPercent)) yield break;
                MistSkillCommon.Evt(nview, presenter.Id, 54, center, presenter.RotateSeconds);
                MistSkillCommon.Evt(nview, presenter.Id, 51, center, presenter.GrowSeconds);
                yield return MistSweepSkill.WaitUntilTime(boss, stopAtHpPercent, fightStart + presenter.JudgeStart);
                if (!MistSkillCommon.CanRun(boss, stopAtHpPercent)) yield break;
                // The shadow starts when the disc stops, which is also when lights and rings
                // begin.
                shadow?.Begin();
                // 불씨 오브 배치 — 보스 주변과 플레이어 위치를 피해 원판 경계 안쪽에 깐다
                var lanternBlockers = new List<Vector3>();
                // Player positions at this moment are both placement blockers and, by their count,
                // the player count for the shield light formula.
                foreach (var player in MistSkillCommon.ArenaPlayers(boss, arena, arenaCheckRadius))
                    lanternBlockers.Add(player.transform.position);
                if (shieldOn)
                {
                    lightCount = MistRoleVote.ShieldLightCount(lanternBlockers.Count, shieldSolo, shieldBase, shieldPer);
                    Plugin.Log.LogInfo($"[Rift] 방패 역할 링파동: 플레이어 {lanternBlockers.Count}명, "
                        + $"불씨 {lightCount}개, 추가 파동 {shieldExtraWaves}회");
                }
                // Lights go inside the arena floor circle shrunk by lightWallMargin, with a radius
                // of at least 1. Without an arena, a circle of radius 25 around the boss is used,
                // so margin 3 leaves 22.
                var lanternCenter = arena != null ? new Vector3(arena.transform.position.x, floorY, arena.transform.position.z) : center;
                var lanternRadius = arena != null ? arena.FloorRadius : 25f;
                foreach (var pos in MistSkillCommon.Place(lanternCenter, Mathf.Max(1f, lanternRadius - lightWallMargin),
                    lightCount, lightSep, boss.transform.position, lightBossDist, lanternBlockers, lightTouch + 2f))
                {
                    var light = new MistScreamSkill.ScreamLight
                    {
                        Id = MistSkillCommon.NextId(),
                        Pos = pos,
                    };
                    screamLights.Add(light);
                    MistSkillCommon.Evt(nview, light.Id, 84, pos, touchR);
                }
                placed = true;
                var lastStepAt = Time.time;

                // ceiling is reread on each pass, so lowering it when judging ends shortens the
                // loop.
                while (Time.time - fightStart < ceiling)
                {
                    if (!MistSkillCommon.CanRun(boss, stopAtHpPercent) || !nview.IsValid()) yield break;
                    var now = Time.time;
                    var t = now - fightStart;
                    var arenaPlayers = MistSkillCommon.ArenaPlayers(boss, arena, arenaCheckRadius);
                    // 불씨 접촉을 0.1초마다 확인하고, 전부 닿았거나 제한 시간이 지나면 판정 종료
                    if (!judged)
                    {
                        if (now >= nextTouchAt)
                        {
                            nextTouchAt = now + 0.1f;
                            cleared += MistScreamSkill.TouchLights(nview, screamLights, arenaPlayers, lightTouch);
                        }
                        // If placement produced no lights, a cleared count of 0 already equals the
                        // count, so judging ends on the first pass with no fail damage and no
                        // division by zero.
                        var allCleared = cleared >= screamLights.Count;
                        if (allCleared || t >= timeEnd)
                        {
                            // Once judged, the end moves to ringGrace after now but never before
                            // holdEnd: all lights cleared at t 20 with holdEnd 11 and grace 2
                            // gives a ceiling of 22 instead of 47.
                            judged = true;
                            // Every pending ring is marked done here, including queued rings that
                            // were never warned, so no ring fires after judging.
                            MistRingWaveSkill.StopRings(nview, rings, center);
                            foreach (var o in screamLights)
                            {
                                o.Gone = true;
                                MistSkillCommon.Evt(nview, o.Id, 86, o.Pos, 0f);
                            }
                            if (!allCleared)
                            {
                                // The penalty scales with the lights left: failPct 0.25 with 3
                                // lights and 1 cleared gives 0.25 × 2 / 3 ≈ 0.167, passed to Hit
                                // for each arena player.
                                var failDamage = failPct * (screamLights.Count - cleared) / screamLights.Count;
                                foreach (var player in arenaPlayers)
                                    SwampSkillCommon.Hit(boss, nview, player, failDamage);
                            }
                            // 판정이 끝나면 원판 연출과 유예 시간만큼만 더 돈다
                            ceiling = Mathf.Max(holdEnd, t + ringGrace);
                        }
                        else
                        {
                            // 방패 역할 추가 파동
                            while (extraIdx < extraTimes.Length && t >= extraTimes[extraIdx])
                            {
                                // Passed extra times are consumed in order. Each one queues a ring
                                // that warns now and fires chargeSeconds plus warningDuration
                                // later, for example 0.3 + 2.8 = 3.1 s.
                                extraIdx++;
                                rings.Add(new Ring
                                {
                                    Up = caseUp ^ ((ringCounter & 1) == 1),
                                    WarnT = t,
                                    FireT = t + chargeSeconds + warningDuration,
                                });
                                ringCounter++;
                            }
                            // 정기 파동 — 판정 종료 시각 전까지 pulseInterval 간격
                            while (extraNextAt <= t && extraNextAt < timeEnd)
                            {
                                // If a pass runs late, every missed pulse is queued with its
                                // scheduled WarnT, and none at or after timeEnd. With JudgeStart 5
                                // and interval 3.5, rings warn at 5, 8.5, 12 and so on.
                                rings.Add(new Ring
                                {
                                    Up = caseUp ^ ((ringCounter & 1) == 1),
                                    WarnT = extraNextAt,
                                    FireT = extraNextAt + chargeSeconds + warningDuration,
                                });
                                ringCounter++;
                                extraNextAt += pulseInterval;
                            }
                        }
                    }
                    // The presenter steps on every pass, judging or not, so the disc keeps running
                    // until ceiling.
                    presenter.Step(t, now, now - lastStepAt);
                    lastStepAt = now;
                    StepRings(boss, nview, rings, t, center, waveSpeed, endRadius, tiers, knockbackDistance, shadow);
                    // Normally sleeps Step seconds; near the end it sleeps only the time left to
                    // ceiling, but never under 0.02 s.
                    yield return new WaitForSeconds(Mathf.Min(Step, Mathf.Max(0.02f, fightStart + ceiling - Time.time)));
                }

                // On the normal path the disc end event is sent here with value 0, and ended stops
                // EndAll from sending a second one with value 1.
                presenter.Flush();
                ended = true;
                MistSkillCommon.Evt(nview, presenter.Id, 53, center, 0f);
            }
            finally
            {
                EndAll();
            }
        }

        /// <summary>
        /// WarnT and FireT are seconds since fightStart. Id is assigned only when the warning is
        /// sent, and Resolved is the same set handed to the resolver on every step for this ring.
        /// </summary>
        private sealed class Ring
        {
            internal int Id;
            internal bool Up;
            internal bool Warned;
            internal bool Fired;
            internal bool Done;
            internal float WarnT;
            internal float FireT;
            internal readonly HashSet<long> Resolved = new HashSet<long>();
        }

        /// <summary>
        /// Rings never warned have no Id yet, so only warned rings get a closing event.
        /// </summary>
        private static void StopRings(ZNetView nview, List<Ring> rings, Vector3 center)
        {
            foreach (var ring in rings)
            {
                if (ring.Done) continue;
                ring.Done = true;
                if (ring.Warned) MistSkillCommon.Evt(nview, ring.Id, 72, center, 0f);
            }
        }

        private static void StepRings(Character boss, ZNetView nview, List<Ring> rings, float t, Vector3 center,
            float waveSpeed, float endRadius, List<WaveDamage.Tier> tiers, float knockbackDistance,
            MistShieldShadow shadow)
        {
            var origin = boss.transform.position;
            foreach (var ring in rings)
            {
                // A ring moves through warning, firing and expanding as t passes WarnT and then
                // FireT; each phase event is sent once, guarded by its flag.
                if (ring.Done || t < ring.WarnT) continue;
                if (!ring.Warned)
                {
                    ring.Warned = true;
                    ring.Id = MistSkillCommon.NextId();
                    MistSkillCommon.Evt(nview, ring.Id, 70, center, ring.Up ? 1f : 0f);
                }
                if (t < ring.FireT) continue;
                if (!ring.Fired)
                {
                    ring.Fired = true;
                    MistSkillCommon.Evt(nview, ring.Id, 71, center, waveSpeed);
                }
                // The radius grows linearly from firing: waveSpeed 28 gives 14 after 0.5 s and
                // reaches endRadius 28 after 1 s, when the ring is closed; the resolver gets the
                // radius capped at endRadius.
                var radius = waveSpeed * (t - ring.FireT);
                var up = ring.Up;
                // Down rings spare only airborne players. The hit effect is placed at the head for
                // up rings and 0.3 above the feet for down rings.
                WaveSkillCommon.ResolveReachedPlayers(boss, origin, Mathf.Min(radius, endRadius), endRadius, tiers,
                    ring.Resolved,
                    // 올라간 링은 웅크림/구르기와 방패 그림자가 보호한다
                    player => up
                        ? WaveSkillCommon.IsCrouchingOrRolling(player) || (shadow != null && shadow.Shelters(player))
                        : WaveSkillCommon.IsAirborne(player),
                    player => nview.InvokeRPC(ZNetView.Everybody, "Rift_FloorWaveHitVfx",
                        up ? player.GetHeadPoint() : player.transform.position + Vector3.up * 0.3f),
                    knockbackDistance);
                if (radius >= endRadius)
                {
                    ring.Done = true;
                    MistSkillCommon.Evt(nview, ring.Id, 72, center, 0f);
                }
            }
        }
    }
}
