/*
 * Runs one timed boss skill as a coroutine. After a charge wait, it places lights on the arena
 * floor. It then loops every 0.05 s, launching shrinking pull waves centred on the boss and
 * checking every 0.1 s which lights grounded players stand on. RunOnce owns the light and wave
 * lists and passes them to LaunchWave, StepWaves, TouchLights and StopWaves, which change them in
 * place and report each change through network events. If every light is lit before the time
 * limit, the boss AI is stopped for a defenseless period; otherwise every arena player takes fail
 * damage.
 */
using System.Collections;
using System.Collections.Generic;
using Rift.Arena;
using Rift.Boss.Raid;
using Rift.Config;
using Rift.VFX;
using UnityEngine;

namespace Rift.Boss.Skills
{
    /// <summary>
    /// 안개 비명. 보스가 충전한 뒤 바닥에 빛을 배치하고, 보스 쪽으로 좁혀 오는 당김 파동을 주기적으로 보낸다.
    /// 제한 시간 안에 모든 빛을 밟아 켜면 보스가 멈추고 무방비 상태가 된다(역할 모드에서는 취약도 건다).
    /// 하나라도 남으면 전원이 실패 피해를 받는다.
    /// </summary>
    internal static class MistScreamSkill
    {

        /// <summary>
        /// Loop tick: the main loop yields this long between passes, so wave radii advance in 0.05
        /// s steps.
        /// </summary>
        private const float Step = 0.05f;
        /// <summary>
        /// Minimum spacing between light-touch checks, and also the floor for the configured charge
        /// time.
        /// </summary>
        private const float TouchInterval = 0.1f;
        /// <summary>
        /// Largest vertical gap between a player and a light that still counts as a touch.
        /// </summary>
        private const float TouchHeight = 3f;


        /// <summary>
        /// One floor light. Lit is set once by TouchLights. Gone is set once its removal event has
        /// been sent, so cleanup never sends it twice.
        /// </summary>
        internal sealed class ScreamLight
        {
            internal int Id;
            internal Vector3 Pos;
            internal bool Lit;
            internal bool Gone;
        }

        /// <summary>
        /// Role-mode block settings; when null, blocking never softens a pull.
        /// </summary>
        internal sealed class ScreamBlock
        {
            internal long GraceMs;
            internal float Percent;
        }

        /// <summary>
        /// A contracting ring whose radius is derived from StartT each step rather than stored.
        /// Resolved holds the ids of players already handled, so each player is dealt with at most
        /// once per wave.
        /// </summary>
        internal sealed class PullWave
        {
            internal int Id;
            internal float StartT;
            internal Vector3 Center;
            internal readonly HashSet<long> Resolved = new HashSet<long>();
            internal bool Done;
        }

        internal static IEnumerator RunOnce(BossPhaseController owner, Character boss,
            Dictionary<string, object> p, float arenaCheckRadius, double stopAtHpPercent,
            System.Action onLightsPlaced = null, bool useRoles = false)
        {
            // Config values get floors so zero or negative settings can't stall the skill, e.g. a
            // chargeSeconds of 0 becomes 0.1 and a lightCount of 0 becomes 1.
            float chargeSeconds = Mathf.Max(TouchInterval, (float)RiftJson.GetNum(p, "chargeSeconds", 5));
            float timeLimit = Mathf.Max(1f, (float)RiftJson.GetNum(p, "timeLimitSeconds", 30));
            int lightCount = Mathf.Max(1, RiftJson.GetInt(p, "lightCount", 3));
            float lightRadius = (float)RiftJson.GetNum(p, "lightRadius", 2.5);
            float touchRadius = Mathf.Max(0.5f, (float)RiftJson.GetNum(p, "lightTouchRadius", 1.5));
            float minSep = (float)RiftJson.GetNum(p, "lightMinSeparation", 6);
            float minBoss = (float)RiftJson.GetNum(p, "lightMinBossDistance", 8);
            float wallMargin = (float)RiftJson.GetNum(p, "lightWallMargin", 3);
            float waveInterval = Mathf.Max(0.5f, (float)RiftJson.GetNum(p, "pullWaveInterval", 3.5));
            float waveSpeed = Mathf.Max(1f, (float)RiftJson.GetNum(p, "waveSpeed", 14));
            float startRadius = Mathf.Max(3f, (float)RiftJson.GetNum(p, "waveStartRadius", 28));
            float pullDistance = (float)RiftJson.GetNum(p, "pullDistance", 4);
            float minBossDistance = (float)RiftJson.GetNum(p, "pullMinBossDistance", 1.5);
            float pullDamagePercent = (float)RiftJson.GetNum(p, "pullDamagePercent", 0.15);
            float defenseless = Mathf.Max(0f, (float)RiftJson.GetNum(p, "defenselessSeconds", 12));
            double failDamage = RiftJson.GetNum(p, "failDamagePercent", 0.25);
            string castTrigger = RiftJson.GetStr(p, "animTriggerName", "");
            // 역할 모드: 막 블록한 사람은 당김을 버티고 작은 피해만 받는다.
            ScreamBlock block = useRoles && RiftJson.GetBool(p, "blockResistsPull", true)
                ? new ScreamBlock
                {
                    GraceMs = (long)RiftJson.GetNum(owner.PhaseParams("mist_pincer", 0.4), "blockGraceMs", 300),
                    Percent = (float)RiftJson.GetNum(p, "blockPullDamagePercent", 0.03),
                }
                : null;
            // 역할 모드: 무방비 동안 보스에 거는 취약 비율.
            double defenselessVuln = useRoles ? RiftJson.GetNum(p, "defenselessVulnPercent", 0.25) : 0;

            // Checked before any event is sent, so a boss that already can't run leaves nothing to
            // clean up.
            if (!MistSkillCommon.CanRun(boss, stopAtHpPercent)) yield break;
            ZNetView nview = boss.GetComponent<ZNetView>();
            if (nview == null) yield break;

            ArenaLifecycleComponent arena = MountainSkillCommon.FindArena(boss.transform.position);
            float baseY = MistLevel.BaseY(owner, arena, boss);
            Vector3 seat = new Vector3(boss.transform.position.x, baseY, boss.transform.position.z);
            // Without an arena, lights are placed around the boss's own position on an assumed
            // 25-unit floor radius.
            Vector3 floor = arena != null
                ? new Vector3(arena.transform.position.x, baseY, arena.transform.position.z)
                : seat;
            float floorRadius = arena != null ? arena.FloorRadius : 25f;

            if (useRoles)
            {
                MistRoleCoach.Announce(owner, boss, MistRoleCoach.SkillScream,
                    MistSkillCommon.ArenaPlayers(boss, arena, arenaCheckRadius).Count);
            }

            // Declared before the try so the finally block can close whatever lights and waves
            // exist on any exit, including the yield breaks inside the loop.
            var lights = new List<ScreamLight>();
            var waves = new List<PullWave>();
            int chargeId = MistSkillCommon.NextId();
            // These flags record which effects are open so finally closes only those; charging is
            // true only across the charge wait.
            bool charging = false;
            bool broke = false;
            BaseAI ai = null;
            try
            {
                MistSkillCommon.Taunt(boss, "rift_taunt_scream_start");
                castTrigger = PlainsSkillCommon.ResolveCastTrigger(boss, castTrigger);
                ai = SwampSkillCommon.BeginCast(boss, castTrigger);
                charging = true;
                MistSkillCommon.Evt(nview, chargeId, 80, seat, chargeSeconds);

                yield return MistSkillCommon.Wait(boss, chargeSeconds, stopAtHpPercent);
                // Charging is cleared before the closing event so finally won't send that event a
                // second time.
                charging = false;
                MistSkillCommon.Evt(nview, chargeId, 81, seat, 0f);
                SwampSkillCommon.EndCast(ai);
                // A failed check here exits with no lights or waves yet created, so finally only
                // ends the cast.
                if (!MistSkillCommon.CanRun(boss, stopAtHpPercent)) yield break;

                // 빛은 플레이어들이 서 있는 자리를 피해 배치한다.
                var players = new List<Vector3>();
                foreach (Player pl in MistSkillCommon.ArenaPlayers(boss, arena, arenaCheckRadius))
                    players.Add(pl.transform.position);
                // The placement radius is the floor radius minus wallMargin, but never below 1.
                // touchRadius + 2 is passed with the current player positions so lights land clear
                // of where players already stand.
                List<Vector3> placed = MistSkillCommon.Place(floor,
                    Mathf.Max(1f, floorRadius - wallMargin), lightCount, minSep,
                    boss.transform.position, minBoss, players,
                    touchRadius + 2f);
                foreach (Vector3 pos in placed)
                {
                    var light = new ScreamLight { Id = MistSkillCommon.NextId(), Pos = pos };
                    lights.Add(light);
                    MistSkillCommon.Evt(nview, light.Id, 84, pos, lightRadius);
                }
                // Invoked only after every light's event has been sent.
                onLightsPlaced?.Invoke();

                float start = Time.time;
                float nextWave = start; // 첫 파동부터
                // Touches are also checked on the very first pass.
                float nextTouch = start;
                int lit = 0;
                // Exits on timeout or once lit reaches the light count; lit can't exceed the count
                // because TouchLights skips lights already lit.
                while (Time.time - start < timeLimit && lit < lights.Count)
                {
                    if (!MistSkillCommon.CanRun(boss, stopAtHpPercent) || !nview.IsValid()) yield break;
                    float now = Time.time;
                    // Refetched every pass so waves and touches use current positions and current
                    // arena membership.
                    List<Player> alive = MistSkillCommon.ArenaPlayers(boss, arena, arenaCheckRadius);

                    if (now >= nextWave)
                    {
                        // The next wave is scheduled from this tick, not from the previous due
                        // time, so a late tick delays later waves instead of bunching them.
                        nextWave = now + waveInterval;
                        LaunchWave(nview, boss, waves, alive, floor.y, startRadius, waveSpeed, now);
                    }
                    // Runs every pass so radii shrink smoothly. With defaults, a wave needs 28 /
                    // 14 = 2 s to reach the centre, less than the 3.5 s interval.
                    StepWaves(nview, boss, waves, alive, startRadius, waveSpeed, pullDistance,
                        minBossDistance, pullDamagePercent, now, block);

                    if (now >= nextTouch)
                    {
                        nextTouch = now + TouchInterval;
                        lit += TouchLights(nview, lights, alive, touchRadius);
                    }

                    yield return new WaitForSeconds(Step);
                }
                // The loop may have ended by timeout while the boss stopped qualifying, so this is
                // checked again before success or failure.
                if (!MistSkillCommon.CanRun(boss, stopAtHpPercent)) yield break;

                bool allLit = lit >= lights.Count;
                // Unfinished waves end with quiet 1 after success and 0 after failure; finally
                // always uses 1.
                StopWaves(nview, waves, quiet: allLit ? 1f : 0f);
                foreach (ScreamLight light in lights)
                {
                    // Setting Gone keeps finally from sending a second removal for the same light.
                    if (!light.Gone) { light.Gone = true; MistSkillCommon.Evt(nview, light.Id, 86, light.Pos, 0f); }
                }

                if (!allLit)
                {
                    // Fail damage goes to everyone in the arena at this moment, whether or not
                    // they lit anything; the skill then ends.
                    foreach (Player pl in MistSkillCommon.ArenaPlayers(boss, arena, arenaCheckRadius))
                        SwampSkillCommon.Hit(boss, nview, pl, failDamage);
                    yield break;
                }

                // 성공 — 보스가 멈추고 무방비 상태가 된다.
                MistSkillCommon.Taunt(boss, "rift_taunt_scream_broken");
                // The AI stops moving and is disabled, and its velocity is zeroed, so the boss
                // holds still for the defenseless time. The reference is kept in ai so finally
                // passes it to EndCast.
                ai = boss.GetComponent<BaseAI>();
                if (ai != null) { ai.StopMoving(); ai.enabled = false; }
                Rigidbody body = boss.GetComponent<Rigidbody>();
                if (body != null) body.velocity = Vector3.zero;
                broke = true;
                MistSkillCommon.Evt(nview, MistSkillCommon.NextId(), 87, boss.transform.position, defenseless);
                // Vulnerability applies only in role mode with both a positive percent and a
                // positive duration. The fraction is sent as a percent, e.g. 0.25 becomes 25.
                if (useRoles && defenselessVuln > 0 && defenseless > 0f)
                {
                    PlainsSkillCommon.ApplyVuln(nview, defenseless, defenselessVuln * 100);
                    MistSkillCommon.Evt(nview, 3,
                        136, boss.GetCenterPoint(), defenseless);
                }
                yield return MistSkillCommon.Wait(boss, defenseless, stopAtHpPercent);
            }
            finally
            {
                // On every exit, the charge event is re-sent only if the charge wait was cut
                // short. Lights not already removed get the removal event with 1.
                if (charging) MistSkillCommon.Evt(nview, chargeId, 81, seat, 0f);
                // StopWaves skips waves already Done, so after the normal path this sends nothing
                // new.
                StopWaves(nview, waves, quiet: 1f);
                foreach (ScreamLight light in lights)
                    if (!light.Gone) MistSkillCommon.Evt(nview, light.Id, 86, light.Pos, 1f);
                // The closing event is sent only if the defenseless state was entered.
                if (broke) MistSkillCommon.Evt(nview, MistSkillCommon.NextId(), 88, seat, 0f);
                SwampSkillCommon.EndCast(ai);
            }
        }

        /// <summary>
        /// Creates a wave stamped with the launch time and centred on the boss at floor height,
        /// then appends it to the shared list that StepWaves advances.
        /// </summary>
        internal static void LaunchWave(ZNetView nview, Character boss, List<PullWave> waves,
            List<Player> players, float floorY, float startRadius, float waveSpeed, float now)
        {
            PullWave wave = new PullWave
            {
                Id = MistSkillCommon.NextId(),
                StartT = now,
                Center = new Vector3(boss.transform.position.x, floorY, boss.transform.position.z),
            };
            // 파동의 시작 반경 밖에 이미 선 사람은 이 파동에 당겨지지 않는다.
            foreach (Player pl in players)
                if (SwampSkillCommon.Horizontal(pl.transform.position, wave.Center) > startRadius)
                    wave.Resolved.Add(pl.GetPlayerID());
            waves.Add(wave);
            MistSkillCommon.Evt(nview, wave.Id, 82, wave.Center, waveSpeed);
        }

        /// <summary>
        /// 파동들을 좁히고, 가장자리가 지나간 사람은 보스 쪽으로 당긴다. 파동이 중심에 닿으면
        /// explodePercent가 있을 때 보스 주변 explodeRadius 안을 폭발시킨다.
        /// </summary>
        internal static void StepWaves(ZNetView nview, Character boss, List<PullWave> waves,
            List<Player> players, float startRadius, float waveSpeed, float pullDistance,
            float minBossDistance, float pullDamagePercent, float now, ScreamBlock block = null,
            float explodePercent = 0f, float explodeRadius = 0f, System.Func<Player, bool> exclude = null,
            System.Action<PullWave> onRemove = null)
        {
            // Radius is startRadius minus waveSpeed times age. With 28 and 14, a 1.5 s old wave
            // has radius 7; at 2 s it reaches 0 and is marked Done.
            foreach (PullWave wave in waves)
            {
                if (wave.Done) continue;
                float radius = startRadius - waveSpeed * (now - wave.StartT);
                if (radius <= 0f)
                {
                    wave.Done = true;
                    MistSkillCommon.Evt(nview, wave.Id, 83, wave.Center, 0f);
                    // The optional explosion fires once per wave, on the step where it is marked
                    // Done; RunOnce leaves explodePercent at 0.
                    if (explodePercent > 0f)
                        Explode(nview, boss, players, explodePercent,
                            Mathf.Max(1f, explodeRadius), exclude);
                    continue;
                }
                foreach (Player pl in players)
                {
                    long id = pl.GetPlayerID();
                    if (wave.Resolved.Contains(id)) continue;
                    // 아직 가장자리가 지나가지 않았다.
                    if (SwampSkillCommon.Horizontal(pl.transform.position, wave.Center) < radius) continue;
                    // The id is recorded before exclusion and outcome, so a protected, evading or
                    // blocking player is also finished with for this wave.
                    wave.Resolved.Add(id);
                    if (exclude != null && exclude(pl)) continue; // 보호받는 사람
                    // 공중이면 회피, 막 블록했으면 작은 피해만 받고 버틴다.
                    MistBlockMath.PullOutcome outcome = MistBlockMath.ScreamPull(
                        airborne: !pl.IsOnGround(),
                        blockRecent: block != null && MistBlockWatch.Recent(pl, block.GraceMs),
                        blockArmed: block != null);
                    if (outcome == MistBlockMath.PullOutcome.Evade) continue;
                    // A blocked hit costs block.Percent of max health and sends a per-player event
                    // instead of the knockback.
                    if (outcome == MistBlockMath.PullOutcome.BlockedHit)
                    {
                        RaidGimmickCommon.HitMaxPercent(boss, nview, pl, block.Percent);
                        MistSkillCommon.Evt(nview, MistRoleLogic.PlayerHash(id), 133,
                            pl.transform.position, 0f);
                        continue;
                    }
                    // A full pull deals pullDamagePercent of max health, then sends the player
                    // toward the boss with pullDistance and minBossDistance.
                    RaidGimmickCommon.HitMaxPercent(boss, nview, pl, pullDamagePercent);
                    WaveKnockback.SendToward(pl, boss.transform.position, pullDistance, minBossDistance);
                }
            }
            // A finished wave is dropped once it is older than its full travel time plus 1 s, for
            // example 28 / 14 + 1 = 3 s. onRemove hears of each wave dropped.
            waves.RemoveAll(w =>
            {
                bool drop = w.Done && now - w.StartT > startRadius / waveSpeed + 1f;
                if (drop) onRemove?.Invoke(w);
                return drop;
            });
        }

        /// <summary>
        /// Centres on the boss's current position rather than the wave centre, and hits each listed
        /// player within the radius unless shielded says otherwise.
        /// </summary>
        private static void Explode(ZNetView nview, Character boss, List<Player> players,
            float percent, float radius, System.Func<Player, bool> shielded)
        {
            Vector3 center = boss.transform.position;
            MistSkillCommon.Evt(nview, 0, 56, center, radius);
            foreach (Player pl in players)
            {
                if (SwampSkillCommon.Horizontal(pl.transform.position, center) > radius) continue;
                if (shielded != null && shielded(pl)) continue;
                RaidGimmickCommon.HitMaxPercent(boss, nview, pl, percent);
            }
        }

        /// <summary>
        /// Marks each unfinished wave Done with one event carrying quiet. Waves stay in the list,
        /// so a second call sends nothing.
        /// </summary>
        internal static void StopWaves(ZNetView nview, List<PullWave> waves, float quiet)
        {
            foreach (PullWave w in waves)
                if (!w.Done) { w.Done = true; MistSkillCommon.Evt(nview, w.Id, 83, w.Center, quiet); }
        }

        /// <summary>땅 위에서 빛의 반경 안에 선 사람이 빛을 켠다. 새로 켜진 빛의 수를 돌려준다.</summary>
        internal static int TouchLights(ZNetView nview, List<ScreamLight> lights,
            List<Player> players, float touchRadius)
        {
            // Each unlit light is lit by the first grounded player within touchRadius horizontally
            // and TouchHeight vertically. The break keeps other players from counting the same
            // light again. One player may light several overlapping lights in one call.
            int lit = 0;
            foreach (ScreamLight light in lights)
            {
                if (light.Lit) continue;
                foreach (Player pl in players)
                {
                    if (!pl.IsOnGround()) continue; // 공중이면 켜지지 않는다
                    Vector3 p = pl.transform.position;
                    if (SwampSkillCommon.Horizontal(p, light.Pos) > touchRadius) continue;
                    // 높이 확인 — 수평 반경 안에 있어도 다른 층에 선 사람은 닿은 것이 아니다.
                    if (Mathf.Abs(p.y - light.Pos.y) > TouchHeight) continue;
                    light.Lit = true;
                    lit++;
                    MistSkillCommon.Evt(nview, light.Id, 85, light.Pos, 0f);
                    break;
                }
            }
            return lit;
        }
    }
}
