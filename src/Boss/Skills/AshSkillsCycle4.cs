/*
 * Handles the holy-zone mechanic and the summon block tied to it. AshHolyBlock stores a block
 * expiry in milliseconds on the boss ZDO, and summon code asks it whether a summon must be
 * skipped. AshHolyZoneSkill keeps two counters in the same ZDO: the restored floor layer (stage)
 * and the next round index (round). DecayCycle lowers the stage after a warning and rewinds the
 * round counter, so that RunOnce or PrepareRestore can schedule restore rounds. Each RunOnce round
 * places a zone, keeps the block active, and raises the stage when players hold the zone long
 * enough. SweepMinions runs alongside and removes minions while the block is active.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Rift.Arena;
using Rift.Config;
using UnityEngine;

namespace Rift.Boss.Skills
{
    /// <summary>
    /// 정화 지역의 소환 차단. 소유자가 ZDO에 차단 기한을 쓰고, 소환 쪽이 그 기한을 읽는다.
    /// </summary>
    internal static class AshHolyBlock
    {
        /// <summary>
        /// Holds an expiry time in milliseconds compared against PlainsSkillCommon.NowMs. An unset
        /// key reads as 0, which counts as no block.
        /// </summary>
        internal const string UntilKey = "Rift_AshHolyUntil";

        /// <summary>
        /// Only the horizontal distance is checked against this radius; height is ignored.
        /// </summary>
        private const float ScanRadius = 120f;

        /// <summary>
        /// Only the ZDO owner writes the expiry. Everyone else, and an invalid view, returns
        /// without doing anything.
        /// </summary>
        internal static void Set(ZNetView nview, long untilMs)
        {
            if (nview == null || !nview.IsValid() || !nview.IsOwner())
            {
                return;
            }
            ZDO zdo = nview.GetZDO();
            if (zdo == null)
            {
                return;
            }
            zdo.Set(UntilKey, untilMs);
            // 차단이 풀리면 로그도 풀어 다음에 다시 기록되게 한다.
            if (untilMs <= 0)
            {
                Logged.Clear();
            }
        }

        /// <summary>
        /// The block is active only while the stored expiry is later than now. It therefore lapses
        /// on its own without another write.
        /// </summary>
        internal static bool Active(ZDO zdo)
        {
            return zdo != null && zdo.GetLong(UntilKey, 0L) > PlainsSkillCommon.NowMs();
        }

        /// <summary>
        /// Checks only the boss's own ZDO. A null boss or an invalid view counts as not blocked.
        /// </summary>
        internal static bool IsBlocked(Character boss, string what)
        {
            ZNetView nview = boss != null ? boss.GetComponent<ZNetView>() : null;
            ZDO zdo = nview != null && nview.IsValid() ? nview.GetZDO() : null;
            if (!Active(zdo))
            {
                return false;
            }
            Note(what);
            return true;
        }

        /// <summary>영역 소환: 지점 기준 반경 120m 안의 캐릭터 중 차단 중인 것이 있으면 건너뛴다.</summary>
        internal static bool IsBlockedAt(Vector3 pos, string what)
        {
            // For summons tied to a position rather than to a boss. Any living non-player
            // character within range whose ZDO holds an active block is enough to skip the summon.
            foreach (Character c in Character.GetAllCharacters())
            {
                if (c == null || c.IsPlayer() || c.IsDead())
                {
                    continue;
                }
                Vector3 d = c.transform.position - pos;
                // The squared distance is compared against 120 × 120 = 14400, which avoids a
                // square root. A character 100 m east and 80 m north gives 16400 and is skipped.
                if (d.x * d.x + d.z * d.z > ScanRadius * ScanRadius)
                {
                    continue;
                }
                ZNetView nview = c.GetComponent<ZNetView>();
                if (nview == null || !nview.IsValid() || !Active(nview.GetZDO()))
                {
                    continue;
                }
                Note(what);
                return true;
            }
            return false;
        }

        /// <summary>막힌 소환은 종류마다 한 번만 기록한다 (건너뛸 때마다 기록하면 로그가 도배된다).</summary>
        private static readonly HashSet<string> Logged = new HashSet<string>();

        /// <summary>
        /// The set keeps the log to one line per summon kind until Set is called with an expiry of
        /// 0 or less, which empties it.
        /// </summary>
        private static void Note(string what)
        {
            // A null kind is stored as an empty string, so every null caller shares a single log
            // entry.
            if (Logged.Add(what ?? ""))
            {
                Plugin.Log.LogInfo($"[Rift] 정화 지역: 소환 차단으로 건너뜀 - {what}");
            }
        }
    }

    /// <summary>페이즈 4 정화 지역.</summary>
    internal static class AshHolyZoneSkill
    {
        /// <summary>
        /// Used as the key when looking up this skill's phase parameters, as in MaxKeptRadius.
        /// </summary>
        internal const string Id = "ash_holy_zone";
        /// <summary>
        /// The number of restored floor layers. Success in RunOnce raises it by one, and DecayCycle
        /// lowers it.
        /// </summary>
        internal const string StageKey = "Rift_AshHolyStage";
        /// <summary>
        /// The index of the next round to run. It is written after every round, so an interrupted
        /// run resumes from the following round.
        /// </summary>
        internal const string RoundKey = "Rift_AshHolyRound";
        internal const string ZonePosKey = "Rift_AshHolyZonePos";
        internal const string ZoneRadiusKey = "Rift_AshHolyZoneR";

        /// <summary>
        /// Event codes sent through AshSkillCommon.Evt, paired with the zone position or the floor
        /// centre.
        /// </summary>
        internal const int EvZone = 44;
        internal const int EvProgress = 45;
        internal const int EvRestore = 46;
        internal const int EvFail = 47;
        internal const int EvRoundEnd = 48;
        internal const int EvClear = 49;

        internal const int DefaultRounds = 6;

        internal const int EvDecayWarn = 198;
        internal const int EvDecay = 199;

        private const float DecayWarnSeconds = 3f;
        private const string DecayedKey = "Rift_AshHolyDecayed";

        /// <summary>
        /// Returns 0 when the boss or its ZDO is missing. In that case AllRoundsDone holds only if
        /// the round count were 0, which RoundCount never returns.
        /// </summary>
        internal static int RoundsDone(Character boss)
        {
            ZNetView nview = boss != null ? boss.GetComponent<ZNetView>() : null;
            ZDO zdo = nview != null && nview.IsValid() ? nview.GetZDO() : null;
            return zdo != null ? zdo.GetInt(RoundKey, 0) : 0;
        }

        internal static int Stage(ZNetView nview)
        {
            ZDO zdo = nview != null && nview.IsValid() ? nview.GetZDO() : null;
            return zdo != null ? zdo.GetInt(StageKey, 0) : 0;
        }

        /// <summary>
        /// Takes the minimum radius from the ash_shrink_lava parameters and the per-layer step from
        /// this skill, and lets AshP4Math turn a stage into the floor radius that stage keeps.
        /// </summary>
        internal static float KeptRadius(BossPhaseController owner, int stage)
        {
            Dictionary<string, object> shrink = owner.PhaseParams("ash_shrink_lava");
            Dictionary<string, object> p = owner.PhaseParams(Id);
            return AshP4Math.HolyKeptRadius((float)RiftJson.GetNum(shrink, "minRadius", 0.0), stage,
                                            (float)RiftJson.GetNum(p, "restoreStepRadius", 4.0));
        }

        /// <summary>
        /// 바닥 감소가 있었으면 남은 되찾기 라운드를 현재 겹부터 예약한다.
        /// 예약했으면 true를 돌려준다.
        /// </summary>
        internal static bool PrepareRestore(Character boss, Dictionary<string, object> p)
        {
            // Only the owner can schedule rounds. The decayed flag is read here but is cleared
            // only when no rounds remain.
            ZNetView nview = boss != null ? boss.GetComponent<ZNetView>() : null;
            ZDO zdo = nview != null && nview.IsValid() && nview.IsOwner() ? nview.GetZDO() : null;
            if (zdo == null)
            {
                return false;
            }
            if (!zdo.GetBool(DecayedKey, false))
            {
                return false;
            }
            int total = RoundCount(p);
            int stage = Mathf.Max(0, zdo.GetInt(StageKey, 0));
            // When every layer is already restored there is nothing to win back, so the flag is
            // dropped and nothing is scheduled.
            if (stage >= total)
            {
                zdo.Set(DecayedKey, false);
                return false;
            }
            // Rewinds the round counter to the stage. With 6 rounds and stage 2, rounds 2 to 5
            // remain, so the log reports 4.
            zdo.Set(RoundKey, stage);
            Plugin.Log.LogInfo($"[Rift] 정화 지역: 페이즈 스킬 뒤 되찾기 {total - stage}회(겹 {stage})");
            return true;
        }

        internal static bool AllRoundsDone(Character boss, Dictionary<string, object> p)
        {
            return RoundsDone(boss) >= RoundCount(p);
        }

        /// <summary>바닥 감소 (경고 뒤 겹을 줄인다). 유지 겹 이하이면 되찾기 라운드를 예약한다.</summary>
        internal static IEnumerator DecayCycle(BossPhaseController owner, Character boss,
                                               Dictionary<string, object> p, float arenaCheckRadius,
                                               double stopAtHp)
        {
            // Runs only on the owner and changes the floor only when HolyDecay returns a different
            // stage. The restore scheduling at the end runs whether or not the stage changed.
            ZNetView nview = boss.GetComponent<ZNetView>();
            ZDO zdo = nview != null && nview.IsValid() && nview.IsOwner() ? nview.GetZDO() : null;
            if (zdo == null)
            {
                yield break;
            }
            int total = RoundCount(p);
            // Clamped to 0 through the round count, so a keep value of 10 with 6 rounds acts as 6.
            int keep = Mathf.Clamp(RiftJson.GetInt(p, "holyKeepStages", 3), 0, total);
            int stage = zdo.GetInt(StageKey, 0);
            int next = AshP4Math.HolyDecay(stage, keep);
            if (next != stage)
            {
                ArenaLifecycleComponent arena = MountainSkillCommon.FindArena(boss.transform.position);
                Vector3 center = AshSkillCommon.ArenaCenter(arena, boss);
                center.y = MistLevel.BaseY(owner, arena, boss);
                float radius = KeptRadius(owner, next);
                // The warning and decay events carry the new stage as their integer and the radius
                // that stage keeps.
                AshSkillCommon.Evt(nview, next, EvDecayWarn, center, radius);
                yield return MistSkillCommon.Wait(boss, DecayWarnSeconds, stopAtHp);
                // After the 3 s warning, ownership and the boss are checked again before the stage
                // is written, so a lost owner never writes a stale value.
                if (!MistSkillCommon.CanRun(boss, stopAtHp) || !nview.IsValid() || !nview.IsOwner())
                {
                    yield break;
                }
                zdo.Set(StageKey, next);
                zdo.Set(DecayedKey, true);
                AshSkillCommon.Evt(nview, next, EvDecay, center, radius);
                Plugin.Log.LogInfo($"[Rift] 정화 지역: 바닥 감소, 겹 {stage} -> {next}, 남는 바닥 반경 {radius:0.#}m");
            }
            // Once the floor is at or below the keep stage, the round counter is set so that only
            // the last block rounds remain.
            if (next <= keep)
            {
                int block = Mathf.Clamp(RiftJson.GetInt(p, "holyBlockRounds", 3), 1, total);
                // Block is clamped to 1 through the total. With 6 rounds and the default 3, the
                // round counter becomes 3, leaving rounds 3, 4 and 5.
                zdo.Set(RoundKey, total - block);
                Plugin.Log.LogInfo($"[Rift] 정화 지역: 되찾기 라운드 {block}회 예약(겹 {next})");
            }
        }

        /// <summary>
        /// The radius when every round is restored. RunOnce uses it as the outer limit when placing
        /// zones.
        /// </summary>
        internal static float MaxKeptRadius(BossPhaseController owner)
        {
            return KeptRadius(owner, RoundCount(owner.PhaseParams(Id)));
        }

        /// <summary>
        /// Falls back to 6 when missing and is clamped to 1 through 8.
        /// </summary>
        internal static int RoundCount(Dictionary<string, object> p)
        {
            return Mathf.Clamp(RiftJson.GetInt(p, "roundCount", DefaultRounds), 1, 8);
        }

        /// <summary>정화 지역 라운드: 지역 배치(ZDO "Rift_AshHolyZonePos"), 점유 진행률 갱신, 성공/실패, 종료 정리.
        /// allRemaining이 true면 남은 되찾기 라운드를 모두 잇는다.</summary>
        internal static IEnumerator RunOnce(BossPhaseController owner, Character boss,
                                            Dictionary<string, object> p, float arenaCheckRadius,
                                            double stopAtHp, Func<IEnumerator> betweenRounds,
                                            bool allRemaining = false)
        {
            // Reads the ZDO without requiring ownership; every round then checks ownership before
            // doing any work. The sweep coroutine starts before the try block, so finally always
            // stops it.
            if (!MistSkillCommon.CanRun(boss, stopAtHp))
            {
                yield break;
            }
            ZNetView nview = boss.GetComponent<ZNetView>();
            ZDO zdo = nview != null && nview.IsValid() ? nview.GetZDO() : null;
            if (zdo == null)
            {
                yield break;
            }
            int roundCount = RoundCount(p);
            float bossGap = Mathf.Max(0f, (float)RiftJson.GetNum(p, "holyBossGap", 4.0));
            bool lavaImmune = RiftJson.GetBool(p, "holyLavaImmune", true);
            float zoneRadius = (float)RiftJson.GetNum(p, "holyZoneRadius", 3.5);
            float holdSeconds = (float)RiftJson.GetNum(p, "holyHoldSeconds", 3.85);
            float limitSeconds = (float)RiftJson.GetNum(p, "holyLimitSeconds", 30.0);
            float warnSeconds = (float)RiftJson.GetNum(p, "holyWarnSeconds", 2.5);
            float gapSeconds = (float)RiftJson.GetNum(p, "holyGapSeconds", 3.0);
            float heightRange = (float)RiftJson.GetNum(p, "holyHeightRange", 2.5);
            float extraSeconds = (float)RiftJson.GetNum(p, "holyBlockExtraSeconds", 2.0);

            ArenaLifecycleComponent arena = MountainSkillCommon.FindArena(boss.transform.position);
            Vector3 center = AshSkillCommon.ArenaCenter(arena, boss);
            float floorY = MistLevel.BaseY(owner, arena, boss);
            Vector3 floorCenter = new Vector3(center.x, floorY, center.z);
            System.Random rng = new System.Random();
            bool completed = false;
            Plugin.Log.LogInfo($"[Rift] 정화 지역: 시작, 라운드 {zdo.GetInt(RoundKey, 0)}/{roundCount}부터, 겹 {zdo.GetInt(StageKey, 0)}");
            // 차단이 켜져 있는 동안 남는 몬스터를 치운다.
            Coroutine sweep = owner.StartCoroutine(SweepMinions(boss, nview, arena));
            try
            {
                // With allRemaining, the run goes to the last round. Otherwise
                // AshP4Math.HolyBlockEnd works out the end from the current round counter, the
                // holyBlockRounds setting and the round count.
                int blockEnd = allRemaining
                    ? roundCount
                    : AshP4Math.HolyBlockEnd(zdo.GetInt(RoundKey, 0),
                                             RiftJson.GetInt(p, "holyBlockRounds", 3), roundCount);
                for (int round = zdo.GetInt(RoundKey, 0); round < blockEnd; round++)
                {
                    if (!MistSkillCommon.CanRun(boss, stopAtHp) || !nview.IsOwner())
                    {
                        yield break;
                    }
                    // 라운드 시작부터 소환을 막는다.
                    AshHolyBlock.Set(nview, PlainsSkillCommon.NowMs() + (long)((warnSeconds + limitSeconds + extraSeconds) * 1000f));

                    // 지역은 현재 바닥과 최대 유지 반경 안에서, 보스와 거리를 두고 뽑는다.
                    float safe = AshShrinkLavaSkill.SafeNow(owner, nview, arenaCheckRadius);
                    // The zone radius is subtracted so the whole zone fits inside both the current
                    // safe floor and the largest kept radius. The result never drops below 0.
                    float maxR = Mathf.Max(0f, Mathf.Min(MaxKeptRadius(owner), safe) - zoneRadius);
                    Vector3 bpos = boss.transform.position;
                    // The offset is measured from the arena centre. The boss offset and the
                    // minimum distance bossGap + zoneRadius (7.5 m with the defaults) are passed
                    // in, so AshP4Math can keep the zone away from the boss.
                    AshPoint off = AshP4Math.HolyZonePoint(rng,
                        new AshPoint(bpos.x - center.x, bpos.z - center.z), maxR,
                        bossGap + zoneRadius);
                    Vector3 zpos = new Vector3(center.x + off.X, floorY, center.z + off.Z);
                    List<AshPoint> flat = new List<AshPoint> { new AshPoint(zpos.x, zpos.z) };
                    zdo.Set(ZonePosKey, zpos);
                    // The radius stored here switches lava immunity on for this zone. When
                    // holyLavaImmune is off it is stored as 0.
                    zdo.Set(ZoneRadiusKey, lavaImmune ? zoneRadius : 0f);
                    string zoneLog = $"({zpos.x:0.#}, {zpos.z:0.#}) 중심 거리 {SwampSkillCommon.Horizontal(zpos, center):0.#}(최대 {maxR:0.#}, 바닥 반경 {safe:0.#}), 보스 거리 {SwampSkillCommon.Horizontal(zpos, bpos):0.#}";
                    Plugin.Log.LogInfo($"[Rift] 정화 지역: 라운드 {round + 1}/{roundCount} 시작, 지역 {zoneLog}");
                    AshSkillCommon.Banner(nview, AshSkillCommon.BannerHolyStart, boss.transform.position);
                    // The integer sent is the warning time in tenths of a second, so 2.5 s goes
                    // out as 25.
                    AshSkillCommon.Evt(nview, Mathf.RoundToInt(warnSeconds * 10f), EvZone, zpos, zoneRadius);
                    yield return MistSkillCommon.Wait(boss, warnSeconds, stopAtHp);
                    if (!MistSkillCommon.CanRun(boss, stopAtHp) || !nview.IsValid() || !nview.IsOwner())
                    {
                        yield break;
                    }

                    AshP1Math.HoldTimer hold = new AshP1Math.HoldTimer();
                    // Single-element arrays, because AshP1Math.Occupy is handed a list with only
                    // this one zone.
                    bool[] none = new bool[1];
                    bool[] occupied = new bool[1];
                    List<Player> near = new List<Player>();
                    bool success = false;
                    float start = Time.time;
                    float last = start;
                    float nextSend = start;
                    // The ratio starts at -2, which no real ratio can equal. The first computed
                    // value therefore always differs, and because the previous value is below 0 it
                    // is sent at once.
                    float lastRatio = -2f;
                    while (Time.time - start < limitSeconds && !success)
                    {
                        yield return new WaitForSeconds(0.1f);
                        if (!MistSkillCommon.CanRun(boss, stopAtHp) || !nview.IsValid() || !nview.IsOwner())
                        {
                            yield break;
                        }
                        float now = Time.time;
                        // Dt comes from the actual time between polls rather than the nominal 0.1
                        // s, so the hold timer follows real time.
                        float dt = now - last;
                        last = now;
                        near.Clear();
                        foreach (Player pl in MistSkillCommon.ArenaPlayers(boss, arena, arenaCheckRadius))
                        {
                            // Only players within the height range of the floor count, which
                            // leaves out anyone standing high above or below the zone.
                            if (pl != null && Mathf.Abs(pl.transform.position.y - floorY) <= heightRange)
                            {
                                near.Add(pl);
                            }
                        }
                        int occ = near.Count > 0
                            ? AshP1Math.Occupy(flat, none, AshSkillCommon.Probes(near), zoneRadius, occupied) : 0;
                        // Success needs at least one occupant plus the hold timer reaching
                        // holdSeconds. Occupy is skipped when nobody is near.
                        success = occ > 0 && hold.Step(occ, 1, dt, holdSeconds);
                        // A ratio of -1 means the zone is empty, which keeps it distinct from a
                        // hold progress of 0.
                        float ratio = occ > 0 ? hold.Ratio(holdSeconds) : -1f;
                        // 진행률 갱신: 값이 바뀌었을 때, 0.25초 간격으로.
                        if (Mathf.Abs(ratio - lastRatio) > 0.001f
                              && (now >= nextSend || ratio < 0f || lastRatio < 0f))
                        {
                            // Changes are sent at most every 0.25 s. A change into or out of the
                            // empty state (a ratio below 0) is sent immediately, so clients see
                            // entries and exits at once.
                            nextSend = now + 0.25f;
                            lastRatio = ratio;
                            AshSkillCommon.Evt(nview, 0, EvProgress, zpos, ratio);
                        }
                    }

                    if (success)
                    {
                        // Success adds one layer. The restore event carries the new stage and the
                        // floor radius it keeps.
                        int stage = zdo.GetInt(StageKey, 0) + 1;
                        zdo.Set(StageKey, stage);
                        float kept = KeptRadius(owner, stage);
                        // 성공하면 바닥을 되찾는다. 값은 되찾은 뒤 남는 바닥 반경이다.
                        AshSkillCommon.Evt(nview, stage, EvRestore, floorCenter, kept);
                        AshSkillCommon.Banner(nview, AshSkillCommon.BannerHolyOk, boss.transform.position);
                        Plugin.Log.LogInfo($"[Rift] 정화 지역: 성공, 겹 {stage}, 남는 바닥 반경 {kept:0.#}m");
                    }
                    else
                    {
                        AshSkillCommon.Evt(nview, 0, EvFail, zpos, 0f);
                        AshSkillCommon.Banner(nview, AshSkillCommon.BannerHolyFail, boss.transform.position);
                        Plugin.Log.LogInfo($"[Rift] 정화 지역: 실패, 겹 {zdo.GetInt(StageKey, 0)} 유지");
                    }
                    // The round counter advances on both success and failure, so a failed round is
                    // not repeated.
                    zdo.Set(RoundKey, round + 1);
                    yield return MistSkillCommon.Wait(boss, 1.2f, stopAtHp);
                    AshSkillCommon.Evt(nview, 0, EvRoundEnd, zpos, 0f);
                    // 라운드가 끝났으므로 지역의 용암 면역을 끈다.
                    zdo.Set(ZoneRadiusKey, 0f);
                    bool more = round + 1 < blockEnd;
                    // Keeps the block for the extra margin, plus the gap time when another round
                    // follows, so summons stay blocked until the next round's own Set.
                    AshHolyBlock.Set(nview,
                        PlainsSkillCommon.NowMs() + (long)((extraSeconds + (more ? gapSeconds : 0f)) * 1000f));
                    if (!more)
                    {
                        break;
                    }
                    yield return MistSkillCommon.Wait(boss, gapSeconds, stopAtHp);
                    // 라운드 사이의 원래 페이즈 스킬.
                    if (betweenRounds != null)
                    {
                        // Holds a 90 s block while the other phase skill runs. Afterwards only the
                        // extra margin is kept.
                        AshHolyBlock.Set(nview, PlainsSkillCommon.NowMs() + 90000L);
                        yield return betweenRounds();
                        AshHolyBlock.Set(nview, PlainsSkillCommon.NowMs() + (long)(extraSeconds * 1000f));
                    }
                }
                completed = true;
            }
            finally
            {
                // Whether the run ends normally, by a stop or by an interruption, the sweep stops
                // and the zone's lava immunity is cleared when this side still owns the view.
                if (owner != null && sweep != null)
                {
                    owner.StopCoroutine(sweep);
                }
                bool dead = boss == null || boss.IsDead();
                if (nview != null && nview.IsValid())
                {
                    if (nview.IsOwner())
                    {
                        zdo.Set(ZoneRadiusKey, 0f);
                    }
                    // The block is lifted early only on an interruption or a dead boss. A normal
                    // finish leaves the short extra window set above. Lifting it also empties the
                    // once-per-kind log set.
                    if (nview.IsOwner() && (!completed || dead))
                    {
                        AshHolyBlock.Set(nview, 0L);
                    }
                    // The clear event is sent by the owner, or by anyone once the boss is dead.
                    if (nview.IsOwner() || dead)
                    {
                        AshSkillCommon.Evt(nview, 0, EvClear, floorCenter, 0f);
                    }
                }
                Plugin.Log.LogInfo($"[Rift] 정화 지역: 종료({(completed ? "정상" : "중단")}), 완료 라운드 {RoundsDone(boss)}/{roundCount}");
            }
        }

        // 차단이 켜져 있는 동안 남은 몬스터를 0.5초마다 제거한다.
        internal static IEnumerator SweepMinions(Character boss, ZNetView nview,
                                                 ArenaLifecycleComponent arena,
                                                 string tag = "정화 지역")
        {
            // The loop stops when the boss dies or ownership is lost. It is not tied to the block
            // itself, so RunOnce stops it explicitly.
            WaitForSeconds wait = new WaitForSeconds(0.5f);
            while (boss != null && !boss.IsDead() && nview != null && nview.IsValid()
                && nview.IsOwner())
            {
                int alive = MistMilestoneSummon.CountAliveMinions(boss);
                // Minions are cleared only while the block is active. The count is taken before
                // clearing, so the log reports how many were removed.
                if (alive > 0 && AshHolyBlock.Active(nview.GetZDO()))
                {
                    MistCycle3Skill.ClearAllMinions(boss, arena);
                    Plugin.Log.LogInfo($"[Rift] {tag}: 몬스터 {alive}마리 제거");
                }
                yield return wait;
            }
        }
    }
}
