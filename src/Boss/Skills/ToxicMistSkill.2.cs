/*
 * Runs one toxic mist cast for a boss as a coroutine. After a taunt and a cast wait, it places
 * healing lights on a ring inside the arena, sends light and cloud spawn events, and then, each
 * frame for the configured duration, damages players near the floor who are not immune. Standing
 * in a light grants timed immunity and, when heal settings are present, heals through HostHeal.
 * PlaceOnRing picks light positions by scoring random layouts, and HostHeal tracks per-player heal
 * state that Tail keeps ticking after the mist ends. The finally block removes the lights and
 * despawns the cloud even if the cast is stopped early.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Rift.Arena;
using Rift.Config;
using UnityEngine;

namespace Rift.Boss.Skills
{
    internal static class ToxicMistSkill
    {
        /// <summary>
        /// Samples up to 60 random ring layouts and keeps the one with the lowest penalty, stopping
        /// as soon as a layout scores zero. A point too close to the boss, a player or a bound
        /// cloud adds 1 for each offender, and each pair of points closer than minSeparation adds
        /// 10, so crowding between lights weighs far more. The best layout is returned even if it
        /// still has conflicts. With count 0 the first attempt gives an empty list with zero
        /// penalty.
        /// </summary>
        private static List<Vector3> PlaceOnRing(Vector3 center, float ringRadius, int count,
            float minSeparation, Vector3 bossPos, float minBossDistance,
            List<Vector3> playerPos, float playerAvoid,
            List<Vector3> boundPos, float boundAvoid)
        {
            List<Vector3> best = null;
            int bestBad = int.MaxValue;
            for (int attempt = 0; attempt < 60 && bestBad > 0; attempt++)
            {
                // The first 20 attempts jitter by 10% and later ones by 25%, loosening the layout
                // to escape conflicts. With count 3 the step is 120°, so angles vary by ±12° and
                // then ±30°, and the radius by ±10% and then ±25%.
                float jitter = attempt < 20 ? 0.1f : 0.25f;
                float step = 360f / count;
                float phase = UnityEngine.Random.Range(0f, 360f);
                List<Vector3> pts = new List<Vector3>();
                for (int i = 0; i < count; i++)
                {
                    float a = phase + i * step + UnityEngine.Random.Range(-step * jitter, step * jitter);
                    float r = ringRadius * (1f + UnityEngine.Random.Range(-jitter, jitter));
                    // Rotating forward about the up axis keeps every point in the horizontal plane
                    // at the center's height.
                    Vector3 dir = Quaternion.AngleAxis(a, Vector3.up) * Vector3.forward;
                    pts.Add(center + dir * r);
                }
                int bad = 0;
                for (int i = 0; i < pts.Count; i++)
                {
                    if (SwampSkillCommon.Horizontal(pts[i], bossPos) < minBossDistance) bad++;
                    foreach (Vector3 p in playerPos) if (SwampSkillCommon.Horizontal(pts[i], p) < playerAvoid) bad++;
                    foreach (Vector3 b in boundPos) if (SwampSkillCommon.Horizontal(pts[i], b) < boundAvoid) bad++;
                    for (int j = i + 1; j < pts.Count; j++)
                        if (SwampSkillCommon.Horizontal(pts[i], pts[j]) < minSeparation) bad += 10;
                }
                if (bad < bestBad) { bestBad = bad; best = pts; }
            }
            return best;
        }

        internal static IEnumerator RunOnce(BossPhaseController owner, Character boss, Dictionary<string, object> p, float arenaCheckRadius, double stopAtHpPercent)
        {
            float seconds = Mathf.Max(1f, (float)RiftJson.GetNum(p, "toxicSeconds", 40.0));
            float interval = Mathf.Max(0.2f, (float)RiftJson.GetNum(p, "toxicTickInterval", 1.0));
            double overTickPercent = RiftJson.GetNum(p, "toxicTickPercentOfMaxHealth", 0.03);
            float graceSeconds = Mathf.Max(0f, (float)RiftJson.GetNum(p, "toxicGraceSeconds", 3.0));
            float contactHeight = (float)RiftJson.GetNum(p, "contactHeight", 2.5);
            float immuneSeconds = Mathf.Max(0f, (float)RiftJson.GetNum(p, "toxicImmuneSeconds", 15.0));
            int lightCount = Mathf.Max(1, RiftJson.GetInt(p, "healLightCount", 3));
            float lightRadius = (float)RiftJson.GetNum(p, "healLightRadius", 2.5);
            float minBossDistance = (float)RiftJson.GetNum(p, "healLightMinBossDistance", 6.0);
            float wallMargin = (float)RiftJson.GetNum(p, "wallMargin", 3.0);
            float ringFraction = Mathf.Clamp((float)RiftJson.GetNum(p, "healLightRingFraction", 0.5), 0.1f, 1f);
            float castSeconds = (float)RiftJson.GetNum(p, "castSeconds", 1.2);
            string castTrigger = RiftJson.GetStr(p, "animTriggerName", "");
            // A HostHeal is created only when the healInstantPercent key is present; otherwise
            // lights grant immunity but no healing.
            HostHeal heal = p == null || !p.ContainsKey("healInstantPercent") ? null : new HostHeal(
                (float)RiftJson.GetNum(p, "healInstantPercent", 0.10),
                (float)RiftJson.GetNum(p, "healDotPercentPerSecond", 0.02),
                Mathf.Max(1f, (float)RiftJson.GetNum(p, "healDotSeconds", 10.0)),
                Mathf.Max(0f, (float)RiftJson.GetNum(p, "healInstantCooldownSeconds", 10.0)));
            // Checked before any taunt or event, so a boss that can't run the skill produces no
            // side effects.
            if (!MistSkillCommon.CanRun(boss, stopAtHpPercent)) yield break;

            ZNetView zz = boss.GetComponent<ZNetView>();
            List<int> eventIds = new List<int>();
            int cloudId = 0;
            try
            {
                MistSkillCommon.Taunt(boss, "rift_taunt_toxic_mist");
                castTrigger = PlainsSkillCommon.ResolveCastTrigger(boss, castTrigger);
                BaseAI ai = SwampSkillCommon.BeginCast(boss, castTrigger);
                // The inner finally ends the cast pose even if the coroutine is stopped during the
                // wait.
                try
                {
                    yield return MistSkillCommon.Wait(boss, castSeconds, stopAtHpPercent);
                }
                finally
                {
                    SwampSkillCommon.EndCast(ai);
                }
                // Checked again because the boss may have died or crossed the HP threshold during
                // the cast.
                if (!MistSkillCommon.CanRun(boss, stopAtHpPercent)) yield break;

                ArenaLifecycleComponent arena = MountainSkillCommon.FindArena(boss.transform.position);
                Vector3 center = arena != null ? arena.transform.position : boss.transform.position;
                // With no arena found, the boss position and a floor radius of 25 stand in for the
                // arena.
                float floorR = arena != null ? arena.FloorRadius : 25f;
                float floorY = PlainsSkillCommon.FloorY(arena, boss);
                float t0 = Time.time;
                int liveN = ArenaPlayerCount.Get(boss, arena, arenaCheckRadius);
                // The light count is scaled by the number of players in the arena, so with zero
                // players no lights are placed.
                int scaled = lightCount * liveN;
                Plugin.Log.LogInfo($"[Rift] 힐 불빛 개수: N={liveN}, {lightCount} -> {scaled}");
                lightCount = scaled;
                List<Vector3> playerPos = new List<Vector3>();
                foreach (Player p2 in MistSkillCommon.ArenaPlayers(boss, arena, arenaCheckRadius)) playerPos.Add(p2.transform.position);
                List<Vector3> boundPos = new List<Vector3>();
                float boundAvoid = 0f;
                // One avoid distance serves every bound cloud: the largest cloud radius plus the
                // light radius plus 0.5.
                foreach (MistCloudState.Cloud bc in owner.Clouds.BoundClouds()) { boundPos.Add(bc.Pos); boundAvoid = Mathf.Max(boundAvoid, bc.Radius + lightRadius + 0.5f); }
                // Ring radius example: floorR 25, lightRadius 2.5, wallMargin 3 and fraction 0.5
                // give (25 - 2.5 - 3) * 0.5 = 9.75. A separation of lightRadius * 2 + 1 keeps
                // light circles at least 1 unit apart.
                List<Vector3> lightPos = PlaceOnRing(center, (floorR - lightRadius - wallMargin) * ringFraction, lightCount,
                    lightRadius * 2f + 1f, boss.transform.position, minBossDistance, playerPos, lightRadius + 2f, boundPos, boundAvoid);
                foreach (Vector3 lp in lightPos)
                {
                    int id = MistSkillCommon.NextId();
                    eventIds.Add(id);
                    // Lights expire one second after the mist's duration. Their ids are kept in
                    // eventIds so the finally block can remove them.
                    owner.Lights.Add(id, lp, lightRadius, t0 + seconds + 1f);
                    MistSkillCommon.Evt(zz, MistSkillCommon.NextId(), (int)BossSkillNetEvents.HealLightSpawn, lp, seconds);
                }
                cloudId = MistSkillCommon.NextId();
                MistSkillCommon.Evt(zz, cloudId, (int)BossSkillNetEvents.ToxicCloudSpawn, center, floorR);

                // graceUntil also serves as the next damage tick time. With grace 3 and interval
                // 1, ticks fall at 3, 4, 5 and so on seconds after t0. It advances by only one
                // interval per tick, so after a long frame the ticks catch up on the following
                // frames.
                float graceUntil = t0 + graceSeconds;
                Dictionary<long, float> immuneUntil = new Dictionary<long, float>();
                while (Time.time - t0 < seconds)
                {
                    if (!MistSkillCommon.CanRun(boss, stopAtHpPercent)) yield break;
                    float now = Time.time;
                    bool overTick = now >= graceUntil;
                    if (overTick) graceUntil += interval;
                    foreach (Player player in MistSkillCommon.ArenaPlayers(boss, arena, arenaCheckRadius))
                    {
                        Vector3 pp = player.transform.position;
                        long pid = player.GetPlayerID();
                        // Immunity is refreshed every frame a player stands in a light and lasts
                        // immuneSeconds after they leave.
                        if (owner.Lights.IsInside(pp, now)) immuneUntil[pid] = now + immuneSeconds;
                        // Heal updates run every frame, not only on damage ticks.
                        if (heal != null) heal.Update(owner, player, now);
                        if (!overTick) continue;
                        // Players more than contactHeight above or below the floor take no mist
                        // damage.
                        if (Mathf.Abs(pp.y - floorY) > contactHeight) continue;
                        if (immuneUntil.TryGetValue(pid, out float until) && now < until) continue;
                        SwampSkillCommon.Hit(boss, zz, player, overTickPercent);
                    }
                    yield return null;
                }
                // Started on owner so the heal-over-time can outlive this coroutine. It is reached
                // only when the loop runs its full duration.
                if (heal != null) owner.StartCoroutine(heal.Tail());
            }
            finally
            {
                // The view is fetched again because the boss may be gone by now. The despawn event
                // is sent only if the cloud spawn was sent.
                ZNetView z2 = boss != null ? boss.GetComponent<ZNetView>() : null;
                foreach (int id in eventIds) owner.Lights.Remove(id);
                if (cloudId != 0) MistSkillCommon.Evt(z2, cloudId, (int)BossSkillNetEvents.ToxicCloudDespawn, Vector3.zero, 0f);
            }
        }

        /// <summary>
        /// Holds heal state per player: a heal-over-time window, its next tick time, and an
        /// instant-heal cooldown for each light.
        /// </summary>
        private sealed class HostHeal
        {
            private readonly float _instantPercent;
            private readonly float _dotPercent;
            private readonly float _dotSeconds;
            private readonly float _cooldown;
            // playerID -> 힐 도트가 끝나는 시각
            private readonly Dictionary<long, float> _dotUntil = new Dictionary<long, float>();
            // playerID -> 다음 도트 힐 시각 (1초 간격)
            private readonly Dictionary<long, float> _nextDot = new Dictionary<long, float>();
            // playerID -> (lightId -> 다음 즉시힐 시각)
            private readonly Dictionary<long, Dictionary<int, float>> _instantReady = new Dictionary<long, Dictionary<int, float>>();

            internal HostHeal(float instantPercent, float dotPercent, float dotSeconds, float cooldown)
            {
                _instantPercent = instantPercent;
                _dotPercent = dotPercent;
                _dotSeconds = dotSeconds;
                _cooldown = cooldown;
            }

            /// <summary>
            /// Standing in a light restarts the heal-over-time window at dotSeconds from now, and
            /// if no window was active the first tick comes one second later. The instant heal
            /// fires at most once per cooldown per light per player: with cooldown 10, 0.10 and max
            /// health 200, that is 20 HP at most every 10 seconds per light.
            /// </summary>
            internal void Update(BossPhaseController owner, Player player, float now)
            {
                long pid = player.GetPlayerID();
                int lightId = LightAt(owner, player.transform.position, now);
                if (lightId != 0)
                {
                    bool wasHealing = _dotUntil.TryGetValue(pid, out float until) && now < until;
                    if (!wasHealing) _nextDot[pid] = now + 1f;
                    _dotUntil[pid] = now + _dotSeconds;
                    if (!_instantReady.TryGetValue(pid, out Dictionary<int, float> perLight))
                        _instantReady[pid] = perLight = new Dictionary<int, float>();
                    if (!perLight.TryGetValue(lightId, out float ready) || now >= ready)
                    {
                        perLight[lightId] = now + _cooldown;
                        player.Heal(player.GetMaxHealth() * _instantPercent, true);
                    }
                }
                TickDot(player, pid, now);
            }

            /// <summary>
            /// Ticks the heal-over-time each frame for living players until none has an active
            /// window, then ends.
            /// </summary>
            internal IEnumerator Tail()
            {
                while (true)
                {
                    float now = Time.time;
                    bool anyHealing = false;
                    foreach (Player p in Player.GetAllPlayers())
                    {
                        if (p == null || p.IsDead()) continue;
                        long pid = p.GetPlayerID();
                        if (!_dotUntil.TryGetValue(pid, out float until) || now >= until) continue;
                        anyHealing = true;
                        TickDot(p, pid, now);
                    }
                    if (!anyHealing) yield break;
                    yield return null;
                }
            }

            /// <summary>
            /// The next tick is scheduled from the previous tick time, not from now, so ticks
            /// missed during a long frame are caught up one per frame. With dotPercent 0.02 and max
            /// health 200, each tick heals 4 HP.
            /// </summary>
            private void TickDot(Player player, long pid, float now)
            {
                if (!_dotUntil.TryGetValue(pid, out float until) || now >= until) return;
                if (!_nextDot.TryGetValue(pid, out float next) || now < next) return;
                _nextDot[pid] = next + 1f;
                player.Heal(player.GetMaxHealth() * _dotPercent, true);
            }

            /// <summary>
            /// Returns the id of the first unexpired light whose horizontal distance is within its
            /// radius and whose height differs by at most 3 units. Returns 0 when no light matches.
            /// </summary>
            private static int LightAt(BossPhaseController owner, Vector3 pos, float now)
            {
                foreach (MistLightState.Light l in owner.Lights.All)
                    if (l.Until > now && Mathf.Abs(pos.y - l.Pos.y) <= 3f && SwampSkillCommon.Horizontal(pos, l.Pos) <= l.Radius)
                        return l.Id;
                return 0;
            }
        }
    }
}
