/*
 * Runs a repeating boss attack, but only on the client that owns the boss's network view. Each
 * cycle takes a hazard phase and casts, then fires several rounds of marked meteors. Each meteor
 * damages players inside its mark and leaves either a heal zone or a damage zone. Spread and Clear
 * keep new marks apart from each other and from zones that are still live, with the required
 * distance depending on zone kind. Damage zones run as separate DamageZone coroutines on the
 * controller. Heal zones go to the controller's single MeteorHealRule, whose Watch loop stuns the
 * boss once every arena player has touched enough distinct heal zones, and Run pauses while that
 * stun lasts.
 */
using System.Collections;
using System.Collections.Generic;
using Rift.Arena;
using Rift.Config;
using Rift.Util;
using UnityEngine;
using Object = UnityEngine.Object;
using Random = UnityEngine.Random;

namespace Rift.Boss.Skills;

/// <summary>운석 낙하: 표식 뒤 운석이 떨어져 피해를 주고, 떨어진 자리에 회복 또는 피해 장판을 남긴다.</summary>
internal static class MeteorFallSkill
{
    /// <summary>
    /// Key passed to AcquirePhase and EndPhase, so both calls must use the same value.
    /// </summary>
    internal const string Id = "meteor_fall";
    internal const float FallSeconds = 0.5f;
    /// <summary>
    /// Shared by every Run. It is pre-incremented, so the first id is 1. Each id names one meteor's
    /// events and is also its heal-zone id in MeteorHealRule.
    /// </summary>
    private static int _nextMeteorId;

    internal static IEnumerator Run(BossPhaseController owner, Character boss, Dictionary<string, object> p)
    {
        // Every setting comes from p with a default. healRadius sets the radius of both kinds of
        // zone here, and MeteorHealRule.Get reads the same key for its touch radius.
        var rounds = RiftJson.GetInt(p, "rounds", 3);
        var extraMeteors = RiftJson.GetInt(p, "extraMeteors", 2);
        var markRadius = (float)RiftJson.GetNum(p, "markRadius", 3.5);
        var markMinSpacing = (float)RiftJson.GetNum(p, "markMinSpacing", 12.0);
        var zoneSeparation = (float)RiftJson.GetNum(p, "zoneSeparation", 14.0);
        var zoneKnockback = (float)RiftJson.GetNum(p, "damageZoneKnockback", 8.0);
        var zoneKnockCooldown = (float)RiftJson.GetNum(p, "damageZoneKnockbackCooldown", 3.0);
        var warnStart = (float)RiftJson.GetNum(p, "warningSeconds", 1.8);
        var warnEnd = (float)RiftJson.GetNum(p, "warningSecondsEnd", 1.2);
        var roundGap = (float)RiftJson.GetNum(p, "roundGap", 1.2);
        var damagePercent = RiftJson.GetNum(p, "damagePercentOfMaxHealth", 0.18);
        var healZoneSeconds = (float)RiftJson.GetNum(p, "healZoneSeconds", 8.0);
        var zoneRadius = (float)RiftJson.GetNum(p, "healRadius", 4.0);
        var damageZoneChance = RiftJson.GetNum(p, "damageZoneChance", 0.5);
        var zoneDamagePercent = RiftJson.GetNum(p, "zoneDamagePercentPerSecond", 0.05);
        // The tick interval is floored at 0.2 s, which is also DamageZone's polling period.
        var damageTickInterval = Mathf.Max(0.2f, (float)RiftJson.GetNum(p, "damageTickInterval", 1.0));
        var castSeconds = (float)RiftJson.GetNum(p, "castSeconds", 1.2);
        var repeatInterval = (float)RiftJson.GetNum(p, "repeatInterval", 15.0);
        var arenaCheckRadius = (float)RiftJson.GetNum(p, "arenaCheckRadius", 80.0);
        var phaseWait = (float)RiftJson.GetNum(p, "phaseWaitSeconds", 40.0);
        var animTriggerName = RiftJson.GetStr(p, "animTriggerName", "");
        var stopAtHpPercent = RiftJson.GetNum(p, "stopAtHpPercent", 0);

        // Clients that do not own the boss exit at once and do nothing.
        var startView = boss != null ? boss.GetComponent<ZNetView>() : null;
        if (startView == null || !startView.IsOwner()) yield break;
        // Lives across rounds and cycles so Spread can keep new marks clear of zones that have not
        // expired yet. Spread removes expired entries from it in place.
        var zones = new List<ZoneRec>();
        // Lets the spacing warning be logged at most once per Run.
        var spacingWarned = false;
        while (true)
        {
            if (boss == null || boss.IsDead() || boss.GetHealthPercentage() <= stopAtHpPercent) break;
            var nview = boss.GetComponent<ZNetView>();
            if (nview == null || !nview.IsOwner()) break;
            // If the phase is not granted within phaseWait, the loop retries straight away. It
            // skips the try block, so EndPhase is not called for a phase it never held.
            var ticket = new PlainsHazardState.PhaseTicket();
            yield return owner.Hazards.AcquirePhase(boss, Id, null, phaseWait, 0f, ticket);
            if (boss == null || boss.IsDead()) break;
            if (!ticket.Got) continue;
            try
            {
                // Called every cycle so the rule's settings follow the current p.
                var healRule = MeteorHealRule.Get(owner, boss, nview, p);
                while (healRule.Stunned || owner.SkillsPaused) yield return new WaitForSeconds(0.25f);
                if (boss == null || boss.IsDead() || boss.GetHealthPercentage() <= stopAtHpPercent) break;
                PlainsSkillCommon.Taunt(boss, "rift_taunt_meteor");
                PlainsSkillCommon.Evt(nview, RiftYagluthTexts.IndexOf("rift_yag_meteor_hint"), 99, Vector3.zero, 0f);
                // The resolved trigger is written back, so later cycles pass the already resolved
                // name.
                animTriggerName = PlainsSkillCommon.ResolveCastTrigger(boss, animTriggerName);
                var castAi = SwampSkillCommon.BeginCast(boss, animTriggerName, false);
                // EndCast sits in finally so the cast state ends even if this coroutine is stopped
                // during the wait.
                try { yield return new WaitForSeconds(castSeconds); }
                finally { SwampSkillCommon.EndCast(castAi); }
                for (var round = 0; round < rounds; round++)
                {
                    if (boss == null || boss.IsDead()) yield break;
                    while (healRule.Stunned || owner.SkillsPaused) yield return new WaitForSeconds(0.25f);
                    if (boss == null || boss.IsDead()) yield break;
                    // Warning time shrinks linearly over the rounds. With defaults and 3 rounds:
                    // round 0 gives 1.8 s, round 1 gives 1.5 s, round 2 gives 1.2 s. A single
                    // round uses warnEnd.
                    var warn = Mathf.Lerp(warnStart, warnEnd, rounds <= 1 ? 1f : round / (float)(rounds - 1));
                    var floorY = PlainsSkillCommon.FloorY(MountainSkillCommon.FindArena(boss.transform.position), boss);
                    // Asks for one mark per target plus extraMeteors, for example 2 players + 2 =
                    // 4. damageKinds is sized from what Place actually returns.
                    var players = MountainSkillCommon.Targets(boss, arenaCheckRadius).Count;
                    var points = PoisonMireSkill.Place(boss, players + extraMeteors, players, markRadius, arenaCheckRadius);
                    var damageKinds = new bool[points.Count];
                    // Each mark independently becomes a damage zone with probability
                    // damageZoneChance. A chance of 0 or less never produces one.
                    for (var i = 0; i < damageKinds.Length; i++) damageKinds[i] = Random.value < damageZoneChance;
                    // Spread returns points in the same order, so damageKinds and ids stay
                    // index-aligned.
                    points = Spread(boss, points, damageKinds, markRadius, arenaCheckRadius, markMinSpacing,
                        zoneSeparation, zones, ref spacingWarned);
                    var ids = new int[points.Count];
                    for (var i = 0; i < points.Count; i++)
                    {
                        // Marks are snapped to the arena floor height so events and zones sit on
                        // the ground.
                        points[i] = new Vector3(points[i].x, floorY, points[i].z);
                        ids[i] = ++_nextMeteorId;
                        // Event code 0 announces each mark, with the warning time as its duration.
                        PlainsSkillCommon.Evt(nview, ids[i], 0, points[i], warn);
                    }
                    yield return new WaitForSeconds(warn);
                    if (boss == null || boss.IsDead()) yield break;
                    // Code 1 starts the fall. Damage is applied FallSeconds later.
                    for (var i = 0; i < points.Count; i++) PlainsSkillCommon.Evt(nview, ids[i], 1, points[i]);
                    yield return new WaitForSeconds(FallSeconds);
                    if (boss == null || boss.IsDead()) yield break;
                    // Each living player is hit at most once per round, even when standing in
                    // overlapping marks, because the inner loop breaks after the first hit.
                    foreach (var player in Player.GetAllPlayers())
                    {
                        if (player == null || player.IsDead()) continue;
                        foreach (var pt in points)
                        {
                            if (SwampSkillCommon.Horizontal(player.transform.position, pt) > markRadius) continue;
                            SwampSkillCommon.Hit(boss, nview, player, damagePercent);
                            break;
                        }
                    }
                    for (var i = 0; i < points.Count; i++)
                    {
                        var damageZone = damageKinds[i];
                        // Code 3 spawns a damage zone and code 2 a heal zone, each lasting
                        // healZoneSeconds.
                        PlainsSkillCommon.Evt(nview, ids[i], damageZone ? 3 : 2, points[i], healZoneSeconds);
                        // Both kinds are recorded so later Spread calls respect them.
                        zones.Add(new ZoneRec { Pos = points[i], Expire = Time.time + healZoneSeconds, Damage = damageZone });
                        // A damage zone gets a coroutine only if it would burn or knock back.
                        if (!damageZone) healRule.AddZone(ids[i], points[i], healZoneSeconds);
                        else if (zoneDamagePercent > 0 || zoneKnockback > 0)
                            owner.StartCoroutine(DamageZone(owner, boss, nview, points[i], zoneRadius,
                                healZoneSeconds, damageTickInterval, zoneDamagePercent, zoneKnockback, zoneKnockCooldown));
                    }
                    // The gap also follows the last round, so EndPhase runs only after it.
                    yield return new WaitForSeconds(roundGap);
                }
            }
            finally { owner.Hazards.EndPhase(Id); }
            yield return new WaitForSeconds(repeatInterval);
        }
    }

    /// <summary>
    /// Moves marks so that same-kind marks keep minSpacing and different-kind marks keep the larger
    /// of minSpacing and separation. Each mark is checked against marks already accepted this round
    /// and against live zones.
    /// </summary>
    private static List<Vector3> Spread(Character boss, List<Vector3> raw, bool[] kinds, float markRadius,
        float checkRadius, float minSpacing, float separation, List<ZoneRec> zones, ref bool warned)
    {
        var now = Time.time;
        zones.RemoveAll(z => z.Expire <= now);
        // With both spacings at 0 or less, or no points, the raw list comes back unchanged.
        // Expired zones have still been pruned.
        if (minSpacing <= 0f && separation <= 0f || raw.Count == 0) return raw;
        var arena = MountainSkillCommon.FindArena(boss.transform.position);
        var c = arena != null ? arena.transform.position : boss.transform.position;
        // Clamp radius keeps the whole mark circle on the floor. For example, a floor radius of 30
        // and markRadius 3.5 give 26.5. Without an arena, checkRadius around the boss is used
        // instead.
        var inset = Mathf.Max(0f, (arena != null ? arena.FloorRadius : checkRadius) - markRadius);
        // Spacing relaxes to 100 %, then 75 %, then 50 % when no spot fits.
        float[] steps = { 1f, 0.75f, 0.5f };
        var result = new List<Vector3>(raw.Count);
        var kindsOut = new List<bool>(raw.Count);
        for (var i = 0; i < raw.Count; i++)
        {
            var p = raw[i];
            var kind = kinds[i];
            var best = p;
            var ok = false;
            foreach (var step in steps)
            {
                var sameMin = minSpacing * step;
                // With defaults 12 and 14, step 1 asks for 12 m same-kind and 14 m other-kind.
                // Step 0.5 asks for 6 m and 7 m.
                var otherMin = Mathf.Max(minSpacing, separation) * step;
                // The original point is tried first at every step.
                if (Clear(p, kind, sameMin, otherMin, result, kindsOut, zones)) { ok = true; break; }
                // Up to 40 random candidates per step, at a distance between sameMin and twice the
                // larger minimum. Step 1 with defaults gives 12 to 28 m.
                for (var t = 0; t < 40 && !ok; t++)
                {
                    var a = Random.value * Mathf.PI * 2f;
                    var d = Random.Range(sameMin, Mathf.Max(sameMin, otherMin) * 2f);
                    var cand = p + new Vector3(Mathf.Cos(a) * d, 0f, Mathf.Sin(a) * d);
                    cand = MountainSkillCommon.ClampInside(cand, c, inset);
                    if (!Clear(cand, kind, sameMin, otherMin, result, kindsOut, zones)) continue;
                    best = cand; ok = true;
                }
                if (ok) break;
            }
            // If every step fails, the original point is kept. The logged figures are the 50 %
            // values.
            if (!ok && !warned)
            {
                warned = true;
                Plugin.Log.LogWarning($"[Rift] meteor_fall: 표식 간격(같은 종류 {minSpacing * 0.5f}m / 다른 종류 {Mathf.Max(minSpacing, separation) * 0.5f}m)도 확보하지 못해 원래 위치에 둡니다(markMinSpacing={minSpacing}, zoneSeparation={separation})");
            }
            // result and kindsOut grow together, so each later point is checked against every
            // point accepted before it.
            result.Add(best); kindsOut.Add(kind);
        }
        return result;
    }

    /// <summary>
    /// Checks horizontal distance only. The comparison is strict, so a point exactly at the
    /// threshold passes.
    /// </summary>
    private static bool Clear(Vector3 p, bool kind, float same, float other, List<Vector3> placed, List<bool> placedKinds, List<ZoneRec> zones)
    {
        for (var i = 0; i < placed.Count; i++)
            if (SwampSkillCommon.Horizontal(p, placed[i]) < (placedKinds[i] == kind ? same : other)) return false;
        foreach (var z in zones) if (SwampSkillCommon.Horizontal(p, z.Pos) < (z.Damage == kind ? same : other)) return false;
        return true;
    }

    private sealed class ZoneRec
    {
        internal Vector3 Pos;
        internal float Expire;
        /// <summary>
        /// True for a damage zone, false for a heal zone.
        /// </summary>
        internal bool Damage;
    }

    /// <summary>
    /// Last knockback time per player id. It is static, so the cooldown applies across all damage
    /// zones and runs, and entries are kept.
    /// </summary>
    private static readonly Dictionary<long, float> LastZoneKnock = new();

    /// <summary>
    /// Polls every 0.2 s until the zone expires, the boss dies, or ownership is lost.
    /// </summary>
    private static IEnumerator DamageZone(BossPhaseController owner, Character boss, ZNetView nview, Vector3 center,
        float radius, float seconds, float interval, double percentPerSecond, float knockback, float knockCooldown)
    {
        var end = Time.time + seconds;
        // The first burn comes one interval after the zone appears.
        var nextDamage = Time.time + interval;
        var hit = new HashSet<long>();
        var wait = new WaitForSeconds(0.2f);
        while (boss != null && !boss.IsDead() && nview != null && nview.IsOwner() && Time.time <= end)
        {
            var tick = Time.time >= nextDamage;
            // Advancing by interval rather than resetting to now keeps ticks on schedule. Each
            // tick burns percentPerSecond × interval, for example 0.05 × 1 = 0.05.
            if (tick) nextDamage += interval;
            foreach (var player in Player.GetAllPlayers())
            {
                if (player == null || player.IsDead()) continue;
                var id = player.GetPlayerID();
                // Leaving the zone clears the player from hit, so entering again can trigger
                // knockback again.
                if (SwampSkillCommon.Horizontal(player.transform.position, center) > radius) { hit.Remove(id); continue; }
                // Knockback fires only when a player enters and their shared cooldown has passed.
                if (hit.Add(id) && knockback > 0
                    && (!LastZoneKnock.TryGetValue(id, out var t) || Time.time - t >= knockCooldown))
                {
                    LastZoneKnock[id] = Time.time;
                    WaveKnockback.Send(player, center, knockback);
                }
                if (tick && percentPerSecond > 0) PlainsSkillCommon.Burn(boss, nview, player, percentPerSecond * interval, owner.Hazards);
            }
            yield return wait;
        }
    }
}

/// <summary>0.2초 주기로 회복 장판을 점검해 모든 플레이어가 필요한 개수 이상을 밟으면 야글루스 기절.</summary>
internal sealed class MeteorHealRule
{
    /// <summary>
    /// One rule per controller. Destroyed Unity controllers compare equal to null and are purged in
    /// Get.
    /// </summary>
    private static readonly Dictionary<BossPhaseController, MeteorHealRule> Rules = new();
    private static readonly WaitForSeconds Poll = new(0.2f);
    private readonly BossPhaseController _owner;
    private readonly Character _boss;
    private readonly ZNetView _nview;
    private readonly List<Zone> _zones = new();
    /// <summary>
    /// Player id mapped to the distinct heal-zone ids that player has stood in.
    /// </summary>
    private readonly Dictionary<long, HashSet<int>> _touched = new();
    private double _stopAt;
    private float _radius = 4f;
    private float _window = 10f;
    private int _required = 3;
    private bool _stunned;

    private sealed class Zone { internal int Id; internal Vector3 Center; internal float Expire; }

    private MeteorHealRule(BossPhaseController owner, Character boss, ZNetView nview)
    {
        _owner = owner; _boss = boss; _nview = nview;
    }

    /// <summary>
    /// Creates the rule and starts its Watch only once per owner. Settings are overwritten on every
    /// call, while boss and nview stay as they were at creation.
    /// </summary>
    internal static MeteorHealRule Get(BossPhaseController owner, Character boss, ZNetView nview, Dictionary<string, object> p)
    {
        List<BossPhaseController> stale = null;
        foreach (var key in Rules.Keys) if (key == null) (stale ??= new List<BossPhaseController>()).Add(key);
        if (stale != null) foreach (var key in stale) Rules.Remove(key);
        if (!Rules.TryGetValue(owner, out var rule))
        {
            rule = new MeteorHealRule(owner, boss, nview);
            Rules[owner] = rule;
            owner.StartCoroutine(rule.Watch());
        }
        rule._radius = (float)RiftJson.GetNum(p, "healRadius", 4.0);
        // At least one touch is required, and the window is never negative.
        rule._required = Mathf.Max(1, RiftJson.GetInt(p, "healTouchRequired", 3));
        rule._window = Mathf.Max(0f, (float)RiftJson.GetNum(p, "healAttackWindowSeconds", 10.0));
        rule._stopAt = RiftJson.GetNum(p, "stopAtHpPercent", 0);
        return rule;
    }

    internal bool Stunned => _stunned;

    internal void AddZone(int id, Vector3 center, float seconds)
        => _zones.Add(new Zone { Id = id, Center = center, Expire = Time.time + seconds });

    /// <summary>
    /// stopAt applies only when above 0, and then needs health strictly above it.
    /// </summary>
    private bool Running => _boss != null && !_boss.IsDead() && _nview != null && _nview.IsValid() && _nview.IsOwner()
        && (!(_stopAt > 0) || _boss.GetHealthPercentage() > _stopAt);

    /// <summary>
    /// Each poll prunes expired heal zones and, while not stunned, updates touch progress for arena
    /// players within 100 m.
    /// </summary>
    private IEnumerator Watch()
    {
        while (Running)
        {
            var now = Time.time;
            _zones.RemoveAll(z => z.Expire <= now);
            if (!_stunned)
            {
                var players = MistSkillCommon.ArenaPlayers(_boss, MountainSkillCommon.FindArena(_boss.transform.position), 100f);
                // With no players present, progress is left untouched.
                if (players.Count != 0)
                {
                    var alive = new HashSet<long>();
                    var all = true;
                    foreach (var player in players)
                    {
                        var id = player.GetPlayerID();
                        alive.Add(id);
                        if (!_touched.TryGetValue(id, out var hit)) _touched[id] = hit = new HashSet<int>();
                        var old = hit.Count;
                        var pos = player.transform.position;
                        foreach (var zone in _zones)
                            if (Mathf.Abs(pos.y - zone.Center.y) <= 3f && SwampSkillCommon.Horizontal(pos, zone.Center) <= _radius) hit.Add(zone.Id);
                        // Progress is sent only when it changes, capped at _required.
                        if (hit.Count != old) SendProgress(id, Mathf.Min(hit.Count, _required));
                        if (hit.Count < _required) all = false;
                    }
                    // 떠난 사람은 진행도를 비워 다음 기회에는 다시 모은다.
                    foreach (var id in new List<long>(_touched.Keys)) if (!alive.Contains(id)) _touched.Remove(id);
                    // StartCoroutine runs Stun up to its first yield at once, so _stunned is
                    // already set before the next poll.
                    if (all) _owner.StartCoroutine(Stun());
                }
            }
            if (!Running) break;
            yield return Poll;
        }
        // Removes itself only if still the registered rule, so it never removes a newer one. The
        // next Get then creates a fresh rule.
        if (Rules.TryGetValue(_owner, out var current) && ReferenceEquals(current, this)) Rules.Remove(_owner);
    }

    private void SendProgress(long playerId, int count)
    {
        // The value packs both numbers together, for example 2 of 3 becomes 2003.
        if (_nview != null && _nview.IsValid()) _nview.InvokeRPC(ZNetView.Everybody, "Rift_FrostPlayer", playerId, 3, count * 1000f + _required);
    }

    /// <summary>
    /// Freezes the boss for _window seconds and sets SkillsPausedUntil to the end of that window.
    /// The early check stops stuns from overlapping.
    /// </summary>
    private IEnumerator Stun()
    {
        if (_stunned) yield break;
        _stunned = true;
        var ai = _boss.GetComponent<BaseAI>();
        var body = _boss.GetComponent<Rigidbody>();
        _owner.SkillsPausedUntil = Time.time + _window;
        PoisonJarStun.Freeze(_boss, ai, body); _boss.Stagger(Vector3.zero);
        BossStunMark.Begin(_boss, _window);
        PlainsSkillCommon.Evt(_nview, 0, 90, _boss.transform.position, _window);
        PlainsHint.Send(_nview, _boss.transform.position, "rift_meteor_heal_stun", _window);
        Plugin.Log.LogInfo($"[Rift] meteor_fall: 모든 플레이어가 힐 운석 {_required}개 이상을 밟아 야글루스 기절 {_window:0.#}초");
        try
        {
            var end = Time.time + _window;
            // Re-freezes every 0.25 s, and exits through finally as soon as Running turns false.
            while (Time.time < end) { yield return new WaitForSeconds(0.25f); if (!Running) yield break; PoisonJarStun.Freeze(_boss, ai, body); }
        }
        finally
        {
            BossStunMark.End(_boss);
            // Restores the AI and clears the pause. Clearing _touched means players must gather
            // touches again before the next stun.
            if (ai != null) ai.enabled = true; if (_owner != null) _owner.SkillsPausedUntil = 0f;
            _stunned = false; _touched.Clear();
            // The end event and hint are sent only when the boss is still alive and its view is
            // valid.
            if (_boss != null && !_boss.IsDead() && _nview != null && _nview.IsValid())
            {
                PlainsSkillCommon.Evt(_nview, 0, 91, _boss.transform.position);
                PlainsHint.Send(_nview, _boss.transform.position, "rift_meteor_heal_end", -1f);
            }
        }
    }
}
