/*
 * Runs a boss charge-slash attack as a coroutine. After a cast wait it performs up to maxDashes
 * dashes, and each dash goes through the same steps: pick a target, place rocks around that
 * target, track it while re-aiming and broadcasting the dash line, lock briefly, then move frame
 * by frame, teleporting the boss along the line and sweeping for hits. Every wait and every dash
 * frame samples block state into the shared lastBlock map, so a block made shortly before a hit
 * still counts. A dash that passes the wall-stagger check stuns the boss and ends the run;
 * finishing every dash runs AshChargeFailPunish instead. The finally block ends the cast and sends
 * a closing event whose value shows whether the run finished normally.
 */
using System.Collections;
using System.Collections.Generic;
using Rift.Arena;
using Rift.Config;
using UnityEngine;
namespace Rift.Boss.Skills;
internal static class AshChargeSlashSkill
{
    internal const string Id = "fader_charge_slash";
    /// <summary>
    /// Each rock of a dash gets its own event id: RockIdBase plus the rock's index in obstacles.
    /// </summary>
    private const int RockIdBase = 1000;
    /// <summary>
    /// Sent before rocks are placed and again after each dash.
    /// </summary>
    private const int EvRockClear = 97;
    /// <summary>
    /// Every tuning value comes from p with the defaults shown and is read once before the first
    /// dash; the coroutine exits at any point where MistSkillCommon.CanRun fails for stopAtHp.
    /// </summary>
    internal static IEnumerator RunOnce(BossPhaseController owner, Character boss, Dictionary<string, object> p,
        float arenaCheckRadius, double stopAtHp)
    {
        if (!MistSkillCommon.CanRun(boss, stopAtHp)) yield break;
        var nview = boss.GetComponent<ZNetView>();
        if (nview == null) yield break;
        var arena = MountainSkillCommon.FindArena(boss.transform.position);
        // This first check uses the boss's current height; all later checks use baseY, which is
        // captured below.
        var eligible = Eligible(boss, arena, arenaCheckRadius, boss.transform.position.y,
            (float)RiftJson.GetNum(p, "heightRange", 2.5));
        // With nobody in range the skill does nothing and never begins a cast.
        if (eligible.Count == 0) yield break;
        Plugin.Log.LogInfo($"[Rift] 돌진 베기 시작: 인원 {eligible.Count}");
        float castSeconds = (float)RiftJson.GetNum(p, "castSeconds", 0.6);
        float trackSeconds = (float)RiftJson.GetNum(p, "trackSeconds", 5.0);
        float lockSeconds = (float)RiftJson.GetNum(p, "lockSeconds", 0.3);
        // The floors on the interval and speed keep the tracking loop advancing and keep the dash
        // duration length / speed finite.
        float trackInterval = Mathf.Max(0.05f, (float)RiftJson.GetNum(p, "trackUpdateInterval", 0.2));
        float speed = Mathf.Max(0.1f, (float)RiftJson.GetNum(p, "dashSpeed", 24.0));
        float maxLength = (float)RiftJson.GetNum(p, "dashMaxLength", 36.0);
        float halfWidth = (float)RiftJson.GetNum(p, "halfWidth", 2.0);
        float heightRange = (float)RiftJson.GetNum(p, "heightRange", 2.5);
        float wallMargin = (float)RiftJson.GetNum(p, "wallMargin", 3.0);
        float rockRadius = Mathf.Max(0.5f, (float)RiftJson.GetNum(p, "rockRadius", 3.5));
        // With defaults this is 3.5 + 1.5 = 5.0, and it is passed to ChargeLength together with
        // the rock positions.
        float obstacleRadius = rockRadius + (float)RiftJson.GetNum(p, "obstacleRadius", 1.5);
        float minTravel = (float)RiftJson.GetNum(p, "staggerMinTravel", 8.0);
        float rockStagger = (float)RiftJson.GetNum(p, "rockStaggerSeconds", 20.0);
        float rockRingMin = (float)RiftJson.GetNum(p, "rockRingMin", 14.0);
        float rockRingMax = (float)RiftJson.GetNum(p, "rockRingMax", 24.0);
        float rockMinGap = (float)RiftJson.GetNum(p, "rockMinGap", 14.0);
        float rockClearance = Mathf.Max(0f, (float)RiftJson.GetNum(p, "rockPlayerClearance", 10.0));
        int rockMin = Mathf.Clamp(RiftJson.GetInt(p, "rockMin", 4), 1, 12);
        // rockMax is clamped to at least rockMin, so rng.Next(rockMin, rockMax + 1) below always
        // has a non-empty range; the defaults give 4 or 5 rocks.
        int rockMax = Mathf.Clamp(RiftJson.GetInt(p, "rockMax", 5), rockMin, 12);
        double damage = RiftJson.GetNum(p, "damagePercent", 0.2);
        bool hitCritVfx = RiftJson.GetBool(p, "hitCritVfx", true);
        double blockReduction = RiftJson.GetNum(p, "blockReduction", 0.6);
        long blockGraceMs = RiftJson.GetInt(p, "blockGraceMs", 300);
        double facingDot = RiftJson.GetNum(p, "facingDot", 0.5);
        float dashGap = (float)RiftJson.GetNum(p, "dashGap", 4.0);
        // At least one dash runs even if the config sets zero or less.
        int dashes = Mathf.Max(1, RiftJson.GetInt(p, "maxDashes", 5));
        bool staggered = false;
        int done = 0;
        string castTrigger = PlainsSkillCommon.ResolveCastTrigger(boss,
            RiftJson.GetStr(p, "animTriggerName", ""));
        string slashTrigger = RiftJson.GetStr(p, "slashTriggerName", "ClawR");
        var c = AshSkillCommon.ArenaCenter(arena, boss);
        var center = new AshPoint(c.x, c.z);
        // Sets the limit passed to the dash-line math, for example arena radius 30 minus
        // wallMargin 3 gives 27, and never less than 1.
        float edgeLimit = Mathf.Max(1f, AshSkillCommon.ArenaRadius(arena) - wallMargin);
        var obstacles = new List<AshPoint>();
        // One seeded System.Random drives both target picks and rock placement for this run.
        var rng = new System.Random(Random.Range(1, int.MaxValue));
        // Collects the ids of targets already chosen in this run and is handed to
        // PickChargeTarget.
        var used = new HashSet<long>();
        // Maps a player id to the last Time.time, in milliseconds, at which that player was seen
        // blocking; SampleWait and the dash loop write it and Sweep reads it.
        var lastBlock = new Dictionary<long, long>();
        // This height is fixed for the whole run and is used for eligibility checks, rock events
        // and every teleported dash position.
        float baseY = boss.transform.position.y;
        BaseAI baseAI = null;
        // This flag becomes true only when the body finishes without a yield break, and it chooses
        // the value sent in the finally event.
        bool ended = false;
        try
        {
            AshSkillCommon.Taunt(boss, "rift_taunt_ash_charge");
            AshSkillCommon.Banner(nview, AshSkillCommon.BannerChargeWarn, boss.transform.position);
            baseAI = SwampSkillCommon.BeginCast(boss, castTrigger, false);
            // Block sampling already runs during the cast wait.
            yield return SampleWait(boss, stopAtHp, castSeconds, lastBlock);
            for (int d = 0; d < dashes; d++)
            {
                if (!MistSkillCommon.CanRun(boss, stopAtHp)) yield break;
                // The candidate list is rebuilt for every dash, so it reflects current positions
                // and membership.
                var live = Eligible(boss, arena, arenaCheckRadius, baseY, heightRange);
                int pick = AshP1Math.PickChargeTarget(rng, AshSkillCommon.Probes(live), used);
                // A negative pick ends the dashing; because done then stays below dashes, the fail
                // punish is skipped.
                if (pick < 0)
                {
                    break;
                }
                var target = live[pick];
                used.Add(target.GetPlayerID());
                var tp = target.transform.position;
                AshSkillCommon.Evt(nview, 0, EvRockClear, boss.transform.position);
                var bp = boss.transform.position;
                obstacles.Clear();
                // The rock count is drawn from rockMin to rockMax inclusive, and every live
                // player's ground position is passed along with rockClearance + rockRadius.
                obstacles.AddRange(AshP1Math.PlaceRocksAround(new AshPoint(tp.x, tp.z),
                    new AshPoint(bp.x, bp.z), center, rockRingMin, rockRingMax, rockMinGap,
                    rng.Next(rockMin, rockMax + 1), edgeLimit, minTravel + obstacleRadius, rng,
                    live.ConvertAll(t => new AshPoint(t.transform.position.x, t.transform.position.z)),
                    rockClearance + rockRadius, maxLength));
                for (int i = 0; i < obstacles.Count; i++)
                    AshSkillCommon.Evt(nview, RockIdBase + i, 118, new Vector3(obstacles[i].X, baseY, obstacles[i].Z), rockRadius);
                // The target marker lasts for the whole tracking and lock time.
                AshSkillCommon.Evt(nview, AshDeck.PackId(target.GetPlayerID()), 134, tp, trackSeconds + lockSeconds);
                float angle = 0f, length = 0f;
                int stop = 0;
                // Each step follows the target while it is alive, re-aims, and sends the packed
                // line with the time left before the dash, for example 5.3 s at the first step
                // with the defaults.
                for (float t = 0f; t < trackSeconds; t += trackInterval)
                {
                    if (!MistSkillCommon.CanRun(boss, stopAtHp)) yield break;
                    if (target != null && !target.IsDead()) tp = target.transform.position;
                    Aim(boss, tp, center, edgeLimit, maxLength, obstacles, obstacleRadius, out angle, out length, out stop);
                    AshSkillCommon.Evt(nview, AshP1Math.PackLine(angle, length), 135,
                        boss.transform.position, trackSeconds + lockSeconds - t);
                    // The last wait is shortened so tracking never runs past trackSeconds.
                    yield return SampleWait(boss, stopAtHp, Mathf.Min(trackInterval, trackSeconds - t), lastBlock);
                }
                if (!MistSkillCommon.CanRun(boss, stopAtHp)) yield break;
                if (target != null && !target.IsDead()) tp = target.transform.position;
                // This is the final aim before the lock; the angle, length and stop from this call
                // drive both the dash and the stagger check.
                Aim(boss, tp, center, edgeLimit, maxLength, obstacles, obstacleRadius, out angle, out length, out stop);
                AshSkillCommon.Evt(nview, AshP1Math.PackLine(angle, length), 136, boss.transform.position, lockSeconds);
                Plugin.Log.LogInfo($"[Rift] 돌진 {d + 1}/{dashes}: " +
                    $"대상 {(target != null ? target.GetPlayerName() : "(없음)")}, " +
                    $"바위 {obstacles.Count}개, 길이 {length:0.#}, stop {stop}");
                yield return SampleWait(boss, stopAtHp, lockSeconds, lastBlock);
                if (!MistSkillCommon.CanRun(boss, stopAtHp)) yield break;
                // The dash starts from wherever the boss stands after the lock, for example a 24 m
                // line at speed 24 lasts 1 s.
                var from = boss.transform.position;
                var start = new AshPoint(from.x, from.z);
                float duration = length / speed;
                AshSkillCommon.Evt(nview, AshP1Math.PackLine(angle, length), 137, from, duration);
                PlaySlash(boss, slashTrigger);
                // A new set for each dash means a player can be hit at most once per dash.
                var hit = new HashSet<long>();
                var prev = start;
                // t advances by frame time and is clamped to duration, so the last frame puts the
                // boss at the end of the line; each frame sweeps the segment from the previous
                // point to the current one, so players lying between two frame positions are
                // tested too.
                for (float t = 0f; ;)
                {
                    // The loop also stops if the network view becomes invalid in the middle of the
                    // dash.
                    if (!MistSkillCommon.CanRun(boss, stopAtHp) || !nview.IsValid()) yield break;
                    t = Mathf.Min(duration, t + Time.deltaTime);
                    var cur = AshP1Math.ChargePoint(start, angle, length, speed, t);
                    MistBossGuard.TeleportTo(boss, new Vector3(cur.X, baseY, cur.Z));
                    boss.transform.rotation = Quaternion.LookRotation(new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)));
                    RecordBlocks(lastBlock);
                    Sweep(boss, nview, arena, arenaCheckRadius, baseY, heightRange, prev, cur, halfWidth,
                        damage, blockReduction, blockGraceMs, facingDot, lastBlock, hit, hitCritVfx);
                    prev = cur;
                    if (t >= duration) break;
                    yield return null;
                }
                AshSkillCommon.Evt(nview, 0, EvRockClear, boss.transform.position);
                done++;
                // A stagger happens only when Aim reported stop code 2 and WallStagger accepts
                // this length and minTravel; the boss is then stunned for rockStagger seconds and
                // no further dashes run.
                if (stop == 2 && AshP1Math.WallStagger(stop, length, minTravel))
                {
                    Plugin.Log.LogInfo($"[Rift] 돌진 기절: 바위 {rockStagger:0.#}초");
                    AshSkillCommon.Evt(nview, stop, 138, boss.transform.position, rockStagger);
                    AshSkillCommon.Banner(nview, AshSkillCommon.BannerChargeWall, boss.transform.position);
                    staggered = true;
                    yield return PlainsSkillCommon.StaggerBoss(boss, rockStagger);
                    break;
                }
                // No gap is waited after the last dash.
                if (d < dashes - 1) yield return SampleWait(boss, stopAtHp, dashGap, lastBlock);
            }
            // The fail punish runs only when every planned dash was performed without a stagger
            // and the boss can still act.
            if (!staggered && done >= dashes && MistSkillCommon.CanRun(boss, stopAtHp))
                yield return AshChargeFailPunish.Run(owner, boss, nview, arena, p,
                    arenaCheckRadius, stopAtHp, castTrigger, baseY);
            ended = true;
        }
        finally
        {
            // EndCast receives null if the run stopped before BeginCast was reached.
            SwampSkillCommon.EndCast(baseAI);
            AshSkillCommon.Evt(nview, 0, 139, boss != null ? boss.transform.position : Vector3.zero, ended ? 0f : 1f);
        }
    }
    /// <summary>
    /// Returns the arena players minus spectators and minus anyone more than heightRange from
    /// baseY, for example with baseY 10 and range 2.5 a player at height 13 is dropped.
    /// </summary>
    private static List<Player> Eligible(Character boss, Rift.Arena.ArenaLifecycleComponent arena,
        float arenaCheckRadius, float baseY, float heightRange)
    {
        var list = MistSkillCommon.ArenaPlayers(boss, arena, arenaCheckRadius);
        list.RemoveAll(pl => Session.SpectateController.IsSpectator(pl) ||
            Mathf.Abs(pl.transform.position.y - baseY) > heightRange);
        return list;
    }
    /// <summary>
    /// The angle is atan2 on the XZ plane from boss to target, in radians measured from +X toward
    /// +Z. ChargeLength shortens the line and reports the reason through stop, and the boss is
    /// turned toward that direction at once.
    /// </summary>
    private static void Aim(Character boss, Vector3 targetPos, AshPoint center, float edgeLimit,
        float maxLength, IList<AshPoint> obstacles, float obstacleRadius,
        out float angle, out float length, out int stop)
    {
        var bp = boss.transform.position;
        angle = Mathf.Atan2(targetPos.z - bp.z, targetPos.x - bp.x);
        length = AshP1Math.ChargeLength(new AshPoint(bp.x, bp.z), angle, maxLength,
            center, edgeLimit, obstacles, obstacleRadius, out stop);
        boss.transform.rotation = Quaternion.LookRotation(new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)));
    }
    /// <summary>
    /// Prefers an animator trigger with exactly this name; otherwise it uses the first trigger
    /// whose name contains it, ignoring case, so "ClawR" would match "AttackClawR". Nothing plays
    /// if no trigger matches.
    /// </summary>
    private static void PlaySlash(Character boss, string name)
    {
        if (string.IsNullOrEmpty(name)) return;
        var animator = boss.GetComponentInChildren<Animator>();
        if (animator == null || boss.m_zanim == null) return;
        string resolved = null;
        foreach (var param in animator.parameters)
        {
            if (param.type != AnimatorControllerParameterType.Trigger) continue;
            if (param.name == name) { resolved = name; break; }
            if (resolved == null && param.name.IndexOf(name, System.StringComparison.OrdinalIgnoreCase) >= 0)
                resolved = param.name;
        }
        if (resolved != null) boss.m_zanim.SetTrigger(resolved);
    }
    /// <summary>
    /// Stamps each living, blocking player with the current time in ms; the players come from the
    /// full player list, not only the arena.
    /// </summary>
    private static void RecordBlocks(Dictionary<long, long> lastBlock)
    {
        long nowMs = (long)(Time.time * 1000f);
        foreach (var pl in Player.GetAllPlayers())
            if (pl != null && !pl.IsDead() && pl.IsBlocking())
                lastBlock[pl.GetPlayerID()] = nowMs;
    }
    /// <summary>
    /// Waits in 0.1 s steps and samples blocks at each step, so the real wait is a whole number of
    /// steps and can run slightly past seconds; a zero or negative duration returns at once.
    /// </summary>
    private static IEnumerator SampleWait(Character boss, double stopAtHp, float seconds,
        Dictionary<long, long> lastBlock)
    {
        var step = new WaitForSeconds(0.1f);
        for (float t = 0f; t < seconds; t += 0.1f)
        {
            if (!MistSkillCommon.CanRun(boss, stopAtHp)) yield break;
            RecordBlocks(lastBlock);
            yield return step;
        }
    }
    /// <summary>
    /// Tests each eligible player not yet in hit against the segment from prev to cur with
    /// halfWidth. A player counts as blocking if blocking now or within graceMs of the last
    /// recorded block, and facing is judged against the boss's current point. BreathMult turns
    /// these into a damage multiplier; below 1 sends the guarded event, otherwise the hit event.
    /// </summary>
    private static void Sweep(Character boss, ZNetView nview, Rift.Arena.ArenaLifecycleComponent arena,
        float arenaCheckRadius, float baseY, float heightRange, AshPoint prev, AshPoint cur,
        float halfWidth, double damage, double blockReduction, long graceMs, double facingDot,
        Dictionary<long, long> lastBlock, HashSet<long> hit, bool hitCritVfx)
    {
        // Uses the same millisecond clock as RecordBlocks, so the grace comparison is consistent.
        long nowMs = (long)(Time.time * 1000f);
        foreach (var pl in Eligible(boss, arena, arenaCheckRadius, baseY, heightRange))
        {
            long id = pl.GetPlayerID();
            if (hit.Contains(id)) continue;
            var tp = pl.transform.position;
            if (!AshP2Math.SegmentBlocked(prev.X, prev.Z, cur.X, cur.Z, tp.x, tp.z, halfWidth)) continue;
            // The player is marked before damage is applied, which enforces one hit per dash.
            hit.Add(id);
            var fwd = pl.transform.forward;
            bool blocked = pl.IsBlocking() ||
                (lastBlock.TryGetValue(id, out long lb) && MistBlockMath.WasBlocking(lb, nowMs, graceMs));
            bool facing = MistBlockMath.Facing(fwd.x, fwd.z, tp.x, tp.z, cur.X, cur.Z, facingDot);
            float mult = AshP2Math.BreathMult(blocked, facing, blockReduction);
            BoneCycleCommon.HitFlat(boss, nview, pl, damage * mult);
            if (hitCritVfx)
                nview.InvokeRPC(ZNetView.Everybody, "Rift_FloorWaveHitVfx", tp + Vector3.up * 1.2f);
            if (mult < 1f) AshSkillCommon.Evt(nview, 0, AshSkillCommon.EvGuarded, tp, 3f);
            else AshSkillCommon.Evt(nview, 0, AshSkillCommon.EvHit, tp + Vector3.up * 1.1f, 3f);
        }
    }
}
