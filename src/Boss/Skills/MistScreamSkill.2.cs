/*
 * Runs one scream attack as a coroutine on the boss owner. It charges, places lights, then loops
 * every Step seconds to launch and advance pull waves and check for touched lights, and ends with
 * either damage to arena players or a stun window with the boss AI disabled. Each scream, light,
 * wave and stun gets its own id, and the visual that opens under an id is closed by a later event
 * under the same id. The two local lists of waves and lights are changed in place by the helper
 * methods. The finally block sends whatever closing events are still owed when the coroutine exits
 * early, and ends the cast.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Rift.Config;
using UnityEngine;

namespace Rift.Boss.Skills
{
    // 비명(돌발). 보스가 chargeSeconds 동안 비명을 모은 뒤 아레나 안에 빛 lightCount개를 깐다.
    // 제한 시간 동안 보스 자리를 중심으로 바깥에서 안쪽으로 좁혀 드는 흡인 파도가 주기적으로
    // 출발해, 닿은 플레이어를 보스 쪽으로 끌어당긴다. 시간 안에 빛을 모두 밟으면 보스가
    // defenselessSeconds 동안 무방비로 멈추고, 실패하면 아레나 안의 플레이어 모두가
    // failDamagePercent 피해를 입는다.
    internal static class MistScreamSkill
    {
        /// <summary>
        /// Step is the main loop's poll period. TouchInterval throttles light checks, so at 0.05 s
        /// steps they run about every other step.
        /// </summary>
        private const float Step = 0.05f;
        private const float TouchInterval = 0.1f;
        private const float TouchHeight = 3f;

        /// <summary>
        /// Event type codes passed as the type argument of MistSkillCommon.Evt. Charge/End,
        /// Wave/WaveStop, LightRpc/LightGone and StunStart/StunEnd each share one id between the
        /// opening and closing event.
        /// </summary>
        private const int ScreamCharge = 80;
        private const int ScreamEnd = 81;
        private const int ScreamWave = 82;
        private const int ScreamWaveStop = 83;
        private const int ScreamLightRpc = 84;
        private const int ScreamLightLit = 85;
        private const int ScreamLightGone = 86;
        private const int ScreamStunStart = 87;
        private const int ScreamStunEnd = 88;

        internal static IEnumerator RunOnce(BossPhaseController owner, Character boss, Dictionary<string, object> p,
            float arenaCheckRadius, double stopAtHpPercent, Action onLightsPlaced = null)
        {
            // The clamps keep times and speeds positive. waveSpeed of at least 1 keeps startRadius
            // / waveSpeed in StepWaves finite, and chargeSeconds never drops below 2 * Step = 0.1
            // s.
            float chargeSeconds = Mathf.Max(Step * 2f, (float)RiftJson.GetNum(p, "chargeSeconds", 5d));
            float timeLimitSeconds = Mathf.Max(1f, (float)RiftJson.GetNum(p, "timeLimitSeconds", 30d));
            int lightCount = Mathf.Max(1, RiftJson.GetInt(p, "lightCount", 3));
            float lightRadius = (float)RiftJson.GetNum(p, "lightRadius", 2.5d);
            float touchRadius = Mathf.Max(0.5f, (float)RiftJson.GetNum(p, "lightTouchRadius", 1.5d));
            float lightMinSep = (float)RiftJson.GetNum(p, "lightMinSeparation", 6d);
            float lightMinBossDist = (float)RiftJson.GetNum(p, "lightMinBossDistance", 8d);
            float lightWallMargin = (float)RiftJson.GetNum(p, "lightWallMargin", 3d);
            float pullInterval = Mathf.Max(0.5f, (float)RiftJson.GetNum(p, "pullWaveInterval", 3.5d));
            float waveSpeed = Mathf.Max(1f, (float)RiftJson.GetNum(p, "waveSpeed", 14d));
            float waveStartRadius = Mathf.Max(3f, (float)RiftJson.GetNum(p, "waveStartRadius", 28d));
            float pullDistance = (float)RiftJson.GetNum(p, "pullDistance", 4d);
            float pullMinBossDist = (float)RiftJson.GetNum(p, "pullMinBossDistance", 1.5d);
            float defenseless = Mathf.Max(0f, (float)RiftJson.GetNum(p, "defenselessSeconds", 12d));
            // failDamagePercent is not clamped and reaches SwampSkillCommon.Hit as read.
            double failDamagePercent = RiftJson.GetNum(p, "failDamagePercent", 0.25d);
            string castTrigger = RiftJson.GetStr(p, "animTriggerName", "");

            // Checked before any event is sent, so a peer that does not own the boss shows nothing
            // and leaves the lists empty for finally.
            if (!MistSkillCommon.CanRun(boss, stopAtHpPercent)) yield break;
            var nview = boss.GetComponent<ZNetView>();
            if (nview == null) yield break;

            var arena = MountainSkillCommon.FindArena(boss.transform.position);
            float floorY = PlainsSkillCommon.FloorY(arena, boss);
            Vector3 bossFloor = new Vector3(boss.transform.position.x, floorY, boss.transform.position.z);
            // With no arena, lights centre on the boss's floor point and a floor radius of 25 is
            // assumed.
            Vector3 arenaCenter = arena != null ? new Vector3(arena.transform.position.x, floorY, arena.transform.position.z) : bossFloor;
            float floorRadius = arena != null ? arena.FloorRadius : 25f;
            var lights = new List<ScreamLight>();
            var waves = new List<PullWave>();
            int screamId = MistSkillCommon.NextId();
            // These flags tell finally which closing events are still owed: screamShown for the
            // charge visual, resolved for the stun.
            bool screamShown = false, resolved = false;
            BaseAI ai = null;
            try
            {
                MistSkillCommon.Taunt(boss, "rift_taunt_scream_start");
                castTrigger = PlainsSkillCommon.ResolveCastTrigger(boss, castTrigger);
                ai = SwampSkillCommon.BeginCast(boss, castTrigger);
                // Set right after BeginCast, so an interruption inside the charge Wait still sends
                // ScreamEnd from finally.
                screamShown = true;
                MistSkillCommon.Evt(nview, screamId, ScreamCharge, bossFloor, chargeSeconds);
                // Wait returns early when CanRun fails without reporting it, so the CanRun check
                // after EndCast is what tells completion apart from interruption.
                yield return MistSkillCommon.Wait(boss, chargeSeconds, stopAtHpPercent);
                screamShown = false;
                MistSkillCommon.Evt(nview, screamId, ScreamEnd, bossFloor, 0f);
                SwampSkillCommon.EndCast(ai);
                if (!MistSkillCommon.CanRun(boss, stopAtHpPercent)) yield break;

                // Current player positions only matter on Place's first attempt. With the default
                // touchRadius of 1.5, lights avoid them by 3.5, so no light starts under a
                // player's feet.
                var occupied = new List<Vector3>();
                foreach (var pl in MistSkillCommon.ArenaPlayers(boss, arena, arenaCheckRadius))
                    occupied.Add(pl.transform.position);
                // 빛은 벽에서 lightWallMargin만큼 안쪽, 보스와 서로에게서 떨어진 자리에 깔고,
                // 첫 선택에서는 지금 플레이어가 선 자리도 피한다
                var placed = MistSkillCommon.Place(arenaCenter,
                    Mathf.Max(1f, floorRadius - lightWallMargin), lightCount, lightMinSep,
                    boss.transform.position, lightMinBossDist, occupied, touchRadius + 2f);
                // Place always returns lightCount positions, so lights.Count equals lightCount and
                // the success test below compares against it.
                foreach (var pos in placed)
                {
                    var light = new ScreamLight { Id = MistSkillCommon.NextId(), Pos = pos };
                    lights.Add(light);
                    MistSkillCommon.Evt(nview, light.Id, ScreamLightRpc, pos, lightRadius);
                }
                // Invoked only after every light event has been sent.
                onLightsPlaced?.Invoke();

                float overallStart = Time.time;
                // Both timers start at the loop start, so the first wave and the first touch check
                // happen on the first iteration.
                float nextPullAt = overallStart;
                float nextTouchAt = overallStart;
                int litCount = 0;

                while (Time.time - overallStart < timeLimitSeconds && litCount < lights.Count)
                {
                    if (!MistSkillCommon.CanRun(boss, stopAtHpPercent) || !nview.IsValid()) yield break;
                    float now = Time.time;
                    // The player list is rebuilt every step, so players who enter the arena
                    // mid-window can be pulled and can light lights.
                    var currentPlayers = MistSkillCommon.ArenaPlayers(boss, arena, arenaCheckRadius);

                    if (now >= nextPullAt)
                    {
                        nextPullAt = now + pullInterval;
                        // Launching before StepWaves lets a new wave be stepped in the same tick
                        // at front = startRadius. With defaults (28 radius, speed 14) a wave
                        // collapses in 2 s, which is under the 3.5 s interval, so only one wave is
                        // active at a time.
                        LaunchWave(nview, boss, waves, currentPlayers, floorY, waveStartRadius, waveSpeed, now);
                    }
                    StepWaves(nview, boss, waves, currentPlayers, waveStartRadius, waveSpeed, pullDistance, pullMinBossDist, now);

                    if (now >= nextTouchAt)
                    {
                        nextTouchAt = now + TouchInterval;
                        // TouchLights counts only newly lit lights, so litCount never counts a
                        // light twice.
                        litCount += TouchLights(nview, lights, currentPlayers, touchRadius);
                    }
                    yield return new WaitForSeconds(Step);
                }
                // CanRun can also fail during the last WaitForSeconds, after which the loop
                // condition alone would let the code go on.
                if (!MistSkillCommon.CanRun(boss, stopAtHpPercent)) yield break;

                bool success = litCount >= lights.Count;
                // The wave-stop float is 1 on success and 0 on failure. The finally pass always
                // sends 1.
                StopWaves(nview, waves, success ? 1f : 0f);
                foreach (var light in lights)
                {
                    // 라이트는 성패와 무관하게 같은 연출로 꺼진다
                    light.Gone = true;
                    MistSkillCommon.Evt(nview, light.Id, ScreamLightGone, light.Pos, 0f);
                }
                if (!success)
                {
                    // 실패: 아레나 안의 플레이어 모두에게 failDamagePercent 피해
                    foreach (var pl in MistSkillCommon.ArenaPlayers(boss, arena, arenaCheckRadius))
                        SwampSkillCommon.Hit(boss, nview, pl, failDamagePercent);
                    // On failure resolved stays false, so finally sends no stun end.
                    yield break;
                }

                MistSkillCommon.Taunt(boss, "rift_taunt_scream_broken");
                // 성공: 새 트리거를 걸지 않고 AI만 멈춰 defenselessSeconds 동안 무방비로 둔다
                ai = boss.GetComponent<BaseAI>();
                if (ai != null)
                {
                    ai.StopMoving();
                    ai.enabled = false;
                }
                var rb = boss.GetComponent<Rigidbody>();
                if (rb != null) rb.velocity = Vector3.zero;
                // resolved is set before ScreamStunStart, so ScreamStunEnd is owed from this point
                // even if the stun wait is cut short.
                resolved = true;
                MistSkillCommon.Evt(nview, MistSkillCommon.NextId(), ScreamStunStart, boss.transform.position, defenseless);
                // The stun ends early if CanRun fails, for example when the boss dies or ownership
                // moves.
                yield return MistSkillCommon.Wait(boss, defenseless, stopAtHpPercent);

            }
            finally
            {
                // Runs on completion and on every yield break above, and closes only what is still
                // open.
                if (screamShown) MistSkillCommon.Evt(nview, screamId, ScreamEnd, bossFloor, 0f);
                // StopWaves skips waves already marked Done, so no wave gets two stop events.
                StopWaves(nview, waves, 1f);
                foreach (var light in lights)
                    if (!light.Gone) MistSkillCommon.Evt(nview, light.Id, ScreamLightGone, light.Pos, 1f);
                // The stun end is sent at bossFloor, the position captured at the start, not the
                // boss's current position.
                if (resolved) MistSkillCommon.Evt(nview, MistSkillCommon.NextId(), ScreamStunEnd, bossFloor, 0f);
                SwampSkillCommon.EndCast(ai);
            }
        }

        // 보스 자리를 중심으로 startRadius에서 출발해 안쪽으로 좁혀 드는 흡인 파도.
        // 출발 때 이미 그 반경 밖에 선 플레이어는 맞은 것으로 쳐서 건너뛴다.
        private static void LaunchWave(ZNetView nview, Character boss, List<PullWave> waves, List<Player> players,
            float floorY, float startRadius, float waveSpeed, float now)
        {
            // The wave centre is fixed at launch, so it does not follow the boss as the front
            // moves.
            var w = new PullWave { Id = MistSkillCommon.NextId(), StartT = now,
                Center = new Vector3(boss.transform.position.x, floorY, boss.transform.position.z) };
            foreach (var pl in players)
                if (SwampSkillCommon.Horizontal(pl.transform.position, w.Center) > startRadius) w.Resolved.Add(pl.GetPlayerID());
            waves.Add(w);
            MistSkillCommon.Evt(nview, w.Id, ScreamWave, w.Center, waveSpeed);
        }

        private static void StepWaves(ZNetView nview, Character boss, List<PullWave> waves, List<Player> players,
            float startRadius, float waveSpeed, float pullDistance, float minBossDistance, float now)
        {
            foreach (var w in waves)
            {
                if (w.Done) continue;
                // The front shrinks linearly. With start 28 and speed 14, after 1 s the front is
                // at 14, and unresolved players at distance 14 or more are pulled.
                float front = startRadius - waveSpeed * (now - w.StartT);  // 바깥둘레에서 안쪽으로
                if (front <= 0f)
                {
                    w.Done = true;
                    MistSkillCommon.Evt(nview, w.Id, ScreamWaveStop, w.Center, 0f);
                    continue;
                }
                foreach (var pl in players)
                {
                    long id = pl.GetPlayerID();
                    if (w.Resolved.Contains(id)) continue;
                    // Players inside the front have not been reached yet. Each player is handled
                    // once per wave, when the front first passes them.
                    if (SwampSkillCommon.Horizontal(pl.transform.position, w.Center) < front) continue;
                    w.Resolved.Add(id);
                    // The id is recorded before the ground check, so a player who is airborne when
                    // the front passes escapes that wave's pull entirely.
                    if (!pl.IsOnGround()) continue;
                    WaveKnockback.SendToward(pl, boss.transform.position, pullDistance, minBossDistance);
                }
            }
            // Done waves are dropped once their age passes startRadius / waveSpeed + 1 s, which is
            // 3 s with defaults.
            waves.RemoveAll(w => w.Done && now - w.StartT > startRadius / waveSpeed + 1f);
        }

        /// <summary>
        /// Marks every active wave Done and sends its stop event with the given float. Waves
        /// already Done are left alone.
        /// </summary>
        private static void StopWaves(ZNetView nview, List<PullWave> waves, float quiet)
        {
            foreach (var w in waves)
            {
                if (w.Done) continue;
                w.Done = true;
                MistSkillCommon.Evt(nview, w.Id, ScreamWaveStop, w.Center, quiet);
            }
        }

        // 땅에 선 플레이어가 수평 touchRadius, 높이 TouchHeight 안에 들어온 빛을 밝히고
        // 새로 밝힌 수를 돌려준다
        private static int TouchLights(ZNetView nview, List<ScreamLight> lights, List<Player> players,
            float touchRadius)
        {
            // One grounded player within range is enough to light a light. The inner break moves
            // on so the same light cannot be counted twice.
            int lit = 0;
            foreach (var light in lights)
            {
                if (light.Lit) continue;
                foreach (var pl in players)
                {
                    // 공중에서 스친 것으로는 바닥에 깔린 빛이 켜지지 않는다
                    if (!pl.IsOnGround()) continue;

                    var pp = pl.transform.position;
                    if (SwampSkillCommon.Horizontal(pp, light.Pos) > touchRadius
                        || Mathf.Abs(pp.y - light.Pos.y) > TouchHeight) continue;

                    light.Lit = true;
                    lit++;
                    MistSkillCommon.Evt(nview, light.Id, ScreamLightLit, light.Pos, 0f);
                    break;
                }
            }
            return lit;
        }

        /// <summary>
        /// Lit records a touch. Gone records that ScreamLightGone was sent, and is what finally
        /// checks.
        /// </summary>
        private sealed class ScreamLight
        {
            internal int Id;
            internal Vector3 Pos;
            internal bool Lit, Gone;
        }

        /// <summary>
        /// Resolved holds the ids of players this wave has already pulled or exempted at launch.
        /// StartT and Center drive the front computed in StepWaves.
        /// </summary>
        private sealed class PullWave
        {
            internal int Id;
            internal float StartT;
            internal Vector3 Center;
            internal bool Done;
            internal readonly HashSet<long> Resolved = new HashSet<long>();
        }
    }
}
