/*
 * Covers the arena in damaging mist for a set time and places temporary healing lights on a ring,
 * where standing grants immunity from the mist. RunOnce reads its tunables, plays a cast, places
 * the lights with PlaceOnRing, and sends floor and light events. It then loops once per frame,
 * damaging players on each tick unless they are immune, outside the height band, or inside a light
 * or lantern aura. HostHeal exists only when healInstantPercent is configured; it heals players
 * standing in lights, and its Tail keeps heal-over-time ticking after the mist ends. The finally
 * block unregisters the lights and sends closing events for the floor and any dome ids.
 */
using System.Collections.Generic;
using System.Collections;
using Rift.Arena;
using Rift.Config;
using UnityEngine;

namespace Rift.Boss.Skills
{
    internal static class ToxicMistSkill
    {
        /// <summary>
        /// Random search over up to 60 attempts. Each attempt spaces count points evenly around the
        /// ring from a random rotation, adds jitter, and scores rule breaks. It stops early at zero
        /// violations and returns the lowest-scoring set. For count 3, step is 120, so early
        /// attempts vary the angle by up to ±12 degrees and the distance by up to ±10%.
        /// </summary>
        static List<Vector3> PlaceOnRing(Vector3 center, float ringRadius, int count,
            float minSeparation, Vector3 bossPos, float minBossDistance,
            List<Vector3> playerPos, float playerAvoid,
            List<Vector3> boundPos, float boundAvoid)
        {
            List<Vector3> bestPoints = null;
            int best = int.MaxValue;
            for (int attempt = 0; attempt < 60 && best > 0; attempt++)
            {
                // The first 20 attempts jitter by 10% and later ones by 25%, so the search widens
                // when the tight layout keeps failing.
                float jitter = attempt < 20 ? 0.1f : 0.25f;
                float step = 360f / count;
                float rotation = Random.Range(0f, 360f);
                var points = new List<Vector3>();
                for (int i = 0; i < count; i++)
                {
                    float angle = rotation + i * step + Random.Range(-step * jitter, step * jitter);
                    float distance = ringRadius * (1f + Random.Range(-jitter, jitter));
                    var direction = Quaternion.AngleAxis(angle, Vector3.up) * Vector3.forward;
                    points.Add(center + direction * distance);
                }
                int violations = 0;
                for (int i = 0; i < points.Count; i++)
                {
                    if (SwampSkillCommon.Horizontal(points[i], bossPos) < minBossDistance) violations++;
                    foreach (Vector3 p in playerPos)
                        if (SwampSkillCommon.Horizontal(points[i], p) < playerAvoid) violations++;
                    foreach (Vector3 b in boundPos)
                        if (SwampSkillCommon.Horizontal(points[i], b) < boundAvoid) violations++;
                    for (int j = i + 1; j < points.Count; j++)
                        if (SwampSkillCommon.Horizontal(points[i], points[j]) < minSeparation) violations += 10;
                }
                // Strict less-than keeps the earlier set on ties. Because best starts at
                // int.MaxValue, the first attempt is always taken and the result is never null.
                if (violations < best) { best = violations; bestPoints = points; }
            }
            return bestPoints;
        }

        /// <summary>
        /// A single run of the skill. It exits early through CanRun whenever the boss can no longer
        /// act or has dropped to stopAtHpPercent, and the outer finally still cleans up.
        /// </summary>
        internal static IEnumerator RunOnce(BossPhaseController owner, Character boss, Dictionary<string, object> p,
            float arenaCheckRadius, double stopAtHpPercent)
        {
            float castTime = Mathf.Max(1f, (float)RiftJson.GetNum(p, "toxicSeconds", 40));
            float tickInterval = Mathf.Max(0.2f, (float)RiftJson.GetNum(p, "toxicTickInterval", 1));
            double tickPercent = RiftJson.GetNum(p, "toxicTickPercentOfMaxHealth", 0.03);
            float graceSeconds = Mathf.Max(0f, (float)RiftJson.GetNum(p, "toxicGraceSeconds", 3));
            float contactHeight = (float)RiftJson.GetNum(p, "contactHeight", 2.5);
            float toxicImmuneSeconds = Mathf.Max(0f, (float)RiftJson.GetNum(p, "toxicImmuneSeconds", 15));
            int lightCount = Mathf.Max(1, RiftJson.GetInt(p, "healLightCount", 3));
            float lightRadius = (float)RiftJson.GetNum(p, "healLightRadius", 2.5);
            float lightMinBoss = (float)RiftJson.GetNum(p, "healLightMinBossDistance", 6);
            float wallMargin = (float)RiftJson.GetNum(p, "wallMargin", 3);
            float ringFraction = Mathf.Clamp((float)RiftJson.GetNum(p, "healLightRingFraction", 0.5), 0.1f, 1f);
            float castSeconds = (float)RiftJson.GetNum(p, "castSeconds", 1.2);
            string castAnimTrigger = RiftJson.GetStr(p, "animTriggerName", "");
            // The heal system is built only when healInstantPercent is present. Otherwise
            // healSystem stays null and every heal call is skipped through the null-conditional.
            var healSystem = p != null && p.ContainsKey("healInstantPercent")
                ? new HostHeal(
                    (float)RiftJson.GetNum(p, "healInstantPercent", 0.10),
                    (float)RiftJson.GetNum(p, "healDotPercentPerSecond", 0.02),
                    Mathf.Max(1f, (float)RiftJson.GetNum(p, "healDotSeconds", 10)),
                    Mathf.Max(0f, (float)RiftJson.GetNum(p, "healInstantCooldownSeconds", 10)))
                : null;

            if (!MistSkillCommon.CanRun(boss, stopAtHpPercent)) yield break;
            ZNetView nview = boss.GetComponent<ZNetView>();
            // Domes are used only when lanterns are running and fixedLightSeconds is configured.
            // In that mode, lights can be shown for less time than the mist lasts.
            bool anchorDomes = owner.Lanterns.Running && p != null && p.ContainsKey("fixedLightSeconds");
            // Example: fixedLightSeconds 20 with castTime 40 gives 20; with castTime 10 the clamp
            // gives 10.
            float lightDisplaySeconds = anchorDomes
                ? Mathf.Clamp((float)RiftJson.GetNum(p, "fixedLightSeconds", 20), 1f, castTime)
                : castTime;
            // The ids are collected as they are created, so the finally block can undo exactly
            // what was sent even if the coroutine stops partway through.
            var domeIds = new List<int>();
            var lightIds = new List<int>();
            int floorEvtId = 0;
            try
            {
                // 시전 전조 애니메이션
                MistSkillCommon.Taunt(boss, "rift_taunt_toxic_mist");
                castAnimTrigger = PlainsSkillCommon.ResolveCastTrigger(boss, castAnimTrigger);
                var castAi = SwampSkillCommon.BeginCast(boss, castAnimTrigger, false);
                // The inner finally ensures EndCast runs even if the coroutine is stopped or
                // breaks during the cast wait.
                try
                {
                    yield return MistSkillCommon.Wait(boss, castSeconds, stopAtHpPercent);
                }
                finally
                {
                    SwampSkillCommon.EndCast(castAi);
                }
                if (!MistSkillCommon.CanRun(boss, stopAtHpPercent)) yield break;
                ArenaLifecycleComponent arena = MountainSkillCommon.FindArena(boss.transform.position);
                Vector3 arenaCenter = arena != null ? arena.transform.position : boss.transform.position;
                // Without an arena, the boss position and a 25-unit radius stand in for the floor.
                float floorRadius = arena != null ? arena.FloorRadius : 25f;
                float castY = MistLevel.BaseY(owner, arena, boss);
                float castStart = Time.time;
                int playerCount = ArenaPlayerCount.Get(boss, arena, arenaCheckRadius);
                int perPlayerCount = lightCount;
                // Lights scale with player count: 3 per player with 2 players gives 6. Zero
                // players gives zero lights.
                lightCount = lightCount * playerCount;
                Plugin.Log.LogInfo($"[Rift] 힐 불빛 개수: N={playerCount}, {perPlayerCount} -> {lightCount}");
                var playerPos = new List<Vector3>();
                foreach (Player pl in MistSkillCommon.ArenaPlayers(boss, arena, arenaCheckRadius))
                {
                    playerPos.Add(pl.transform.position);
                }
                var boundPos = new List<Vector3>();
                float boundAvoid = 0f;
                foreach (MistCloudState.Cloud c in owner.Clouds.BoundClouds())
                {
                    boundPos.Add(c.Pos);
                    // boundAvoid is the largest cloud radius plus lightRadius plus 0.5 across all
                    // bound clouds, and stays 0 when there are none.
                    boundAvoid = Mathf.Max(boundAvoid, c.Radius + lightRadius + 0.5f);
                }
                // With floorRadius 25, lightRadius 2.5, wallMargin 3 and fraction 0.5, the ring
                // radius is (25-2.5-3)*0.5 = 9.75. Lights must be 6 apart and 4.5 from players.
                List<Vector3> points = PlaceOnRing(arenaCenter,
                    (floorRadius - lightRadius - wallMargin) * ringFraction, lightCount,
                    lightRadius * 2f + 1f, boss.transform.position, lightMinBoss,
                    playerPos, lightRadius + 2f, boundPos, boundAvoid);
                foreach (Vector3 point in points)
                {
                    int lightId = MistSkillCommon.NextId();
                    lightIds.Add(lightId);
                    // The light stays registered one second past its display time, so detection
                    // outlasts the visual slightly.
                    owner.Lights.Add(lightId, point, lightRadius, castStart + lightDisplaySeconds + 1f);
                    MistSkillCommon.Evt(nview, MistSkillCommon.NextId(), 32, point, lightDisplaySeconds);
                }
                floorEvtId = MistSkillCommon.NextId();
                MistSkillCommon.Evt(nview, floorEvtId, 30, arenaCenter, floorRadius);
                // The first damage tick comes only after the grace period.
                float nextTick = castStart + graceSeconds;
                float nextDome = castStart;
                var immuneUntil = new Dictionary<long, float>();
                while (Time.time - castStart < castTime)
                {
                    if (!MistSkillCommon.CanRun(boss, stopAtHpPercent)) yield break;
                    float now = Time.time;
                    bool tickDue = now >= nextTick;
                    if (tickDue)
                        nextTick = nextTick + tickInterval;
                    if (anchorDomes && now >= nextDome)
                    {
                        // Domes are re-sent every 0.25 seconds so they follow lantern positions
                        // and holders.
                        nextDome = now + 0.25f;
                        SendDomes(owner, nview, domeIds);
                    }
                    foreach (Player player in MistSkillCommon.ArenaPlayers(boss, arena, arenaCheckRadius))
                    {
                        Vector3 pp = player.transform.position;
                        long pid = player.GetPlayerID();
                        if (owner.Lights.IsInside(pp, now) || (anchorDomes &&
                            owner.Lanterns.InAura(pp.x, pp.y, pp.z)))
                        { immuneUntil[pid] = now + toxicImmuneSeconds; }
                        // Heals update every frame, independent of the damage tick schedule.
                        healSystem?.Update(owner, player, now);
                        if (!tickDue) continue;
                        if (Mathf.Abs(pp.y - castY) > contactHeight) continue;    // 높이 밴드 밖에는 판정하지 않는다
                        if (immuneUntil.TryGetValue(pid, out float until) && now < until) continue;
                        SwampSkillCommon.Hit(boss, nview, player, tickPercent);
                    }
                    yield return null;
                }
                // Tail runs on the owner so heal-over-time can finish after the mist ends. It is
                // not started if the loop exited early through yield break.
                if (healSystem != null) owner.StartCoroutine(healSystem.Tail());
            }
            finally
            {
                // The view is fetched again here because the boss may already be gone by cleanup
                // time.
                ZNetView cleanupView = boss != null ? boss.GetComponent<ZNetView>() : null;
                foreach (int id in lightIds) owner.Lights.Remove(id);
                // floorEvtId stays 0 until the floor event is sent. It is reused so the closing
                // event targets the same id.
                if (floorEvtId != 0) MistSkillCommon.Evt(cleanupView, floorEvtId, 31, Vector3.zero, 0f);
                // Each lantern that ever received a dome gets one final event with zero position
                // and radius.
                foreach (int id in domeIds) MistSkillCommon.Evt(cleanupView, id, 135, Vector3.zero, 0f);
            }
        }

        /// <summary>
        /// Sends event 135 only for lanterns with a nonzero Holder. Each lantern id is recorded
        /// once, so cleanup reaches every dome that was shown.
        /// </summary>
        static void SendDomes(BossPhaseController owner, ZNetView nview, List<int> domeIds)
        {
            foreach (Lantern lantern in owner.Lanterns.All)
            {
                if (lantern.Holder == 0L) continue;
                if (!domeIds.Contains(lantern.Id)) domeIds.Add(lantern.Id);
                MistSkillCommon.Evt(nview, lantern.Id, 135,
                    new Vector3((float)lantern.X, (float)lantern.Y, (float)lantern.Z),
                    owner.Lanterns.AuraRadius);
            }
        }

        /// <summary>
        /// Tracks heal state per player ID. Instant heals are gated by a per-player, per-light
        /// cooldown, and heal-over-time ticks once per second within a window.
        /// </summary>
        internal sealed class HostHeal
        {
            readonly float _instantPercent;
            readonly float _dotPercent;
            readonly float _dotSeconds;
            readonly MistHealCooldown _instant;
            readonly Dictionary<long, float> _dotUntil = new Dictionary<long, float>();
            readonly Dictionary<long, float> _nextDot = new Dictionary<long, float>();
            readonly Dictionary<long, float> _dotMult = new Dictionary<long, float>();

            internal HostHeal(float instantPercent, float dotPercent, float dotSeconds, float cooldown)
            {
                _instantPercent = instantPercent;
                _dotPercent = dotPercent;
                _dotSeconds = dotSeconds;
                _instant = new MistHealCooldown(cooldown);
            }

            internal void Update(BossPhaseController owner, Player player, float now)
            {
                // Light-based healing uses a multiplier of 1.
                Update(player, LightAt(owner, player.transform.position, now), now, 1f);
            }

            /// <summary>
            /// Standing in a light refreshes the heal-over-time window and may trigger an instant
            /// heal. The non-short-circuit | makes TickDot run even when the instant heal fired.
            /// Returns whether any heal happened.
            /// </summary>
            internal bool Update(Player player, int lightId, float now, float mult)
            {
                long pid = player.GetPlayerID();
                bool healed = false;
                if (lightId != 0)
                {
                    _dotMult[pid] = mult;
                    bool active = _dotUntil.TryGetValue(pid, out float until) && now < until;
                    // A new window starts its first tick one second later. Example: entering at
                    // t=10 with dotSeconds 10 gives the first tick at 11 and a window until 20,
                    // extended while the player stays in the light.
                    if (!active) _nextDot[pid] = now + 1f;
                    _dotUntil[pid] = now + _dotSeconds;
                    if (_instant.TryTrigger(pid, lightId, now))
                    {
                        player.Heal(player.GetMaxHealth() * _instantPercent * mult, true);
                        healed = true;
                    }
                }
                return TickDot(player, pid, now) | healed;
            }

            /// <summary>
            /// Ticks heal-over-time for every living player with an open window. It ends once no
            /// player has one.
            /// </summary>
            internal IEnumerator Tail()
            {
                while (true)
                {
                    float now = Time.time;
                    bool anyActive = false;
                    foreach (Player player in Player.GetAllPlayers())
                    {
                        if (player == null || player.IsDead()) continue;
                        long pid = player.GetPlayerID();
                        if (!_dotUntil.TryGetValue(pid, out float until) || now >= until) continue;
                        anyActive = true;
                        TickDot(player, pid, now);
                    }
                    if (!anyActive) yield break;
                    yield return null;
                }
            }

            bool TickDot(Player player, long pid, float now)
            {
                if (!_dotUntil.TryGetValue(pid, out float until) || now >= until) return false;
                if (!_nextDot.TryGetValue(pid, out float next) || now < next) return false;
                // Scheduling from next rather than now keeps one heal per second on average, with
                // catch-up ticks after frame gaps.
                _nextDot[pid] = next + 1f;
                float mult = _dotMult.TryGetValue(pid, out float m) ? m : 1f;
                player.Heal(player.GetMaxHealth() * _dotPercent * mult, true);
                return true;
            }

            /// <summary>
            /// Returns the id of the first unexpired light within 3 units vertically and inside its
            /// horizontal radius, or 0 when none matches. Update treats 0 as not standing in a
            /// light.
            /// </summary>
            static int LightAt(BossPhaseController owner, Vector3 pos, float now)
            {
                foreach (MistLightState.Light light in owner.Lights.All)
                {
                    if (light.Until > now && Mathf.Abs(pos.y - light.Pos.y) <= 3f &&
                        SwampSkillCommon.Horizontal(pos, light.Pos) <= light.Radius)
                        return light.Id;
                }
                return 0;
            }
        }
    }
}
