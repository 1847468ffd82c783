/*
 * Runs a rotating sector shockwave. The boss takes a shared phase turn, moves to the arena centre
 * and charges, then fires a set number of expanding ring waves whose dangerous sectors alternate.
 * The timing, rotation and sector helpers are pure functions of the parameters and a seed, so the
 * effects driven by the RPC seed and the damage checks compute the same angles. Run fires each
 * wave at a fixed offset from the cast start and launches a separate WaveJudge coroutine per wave.
 * Each judge sweeps the expanding ring and hits players standing on the floor in a red sector.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using Random = UnityEngine.Random;

namespace Rift.Boss.Skills
{
    internal static class RageNovaSkill
    {
        internal const string Id = "rage_nova";

        private const float TwoPi = 6.2831855f;

        /// <summary>짝수로 맞춘 섹터 수. 기본 6.</summary>
        internal static int EvenSectors(Dictionary<string, object> p)
        {
            int n = Mathf.Max(2, Rift.Config.RiftJson.GetInt(p, "sectorCount", 6));
            // Odd counts round up so red and safe sectors alternate all the way round; with 5
            // sectors, sectors 4 and 0 would be adjacent and both even. Values below 2 become 2.
            return (n & 1) == 0 ? n : n + 1;
        }

        /// <summary>파동 간격과 자전 정지 길이. 정지는 간격을 넘지 못한다.</summary>
        internal static void Timing(Dictionary<string, object> p, out float waveGap, out float stopSeconds)
        {
            waveGap = Mathf.Max(0.1f,
                (float)Rift.Config.RiftJson.GetNum(p, "waveGapSeconds", 2.5));
            // Clamping to waveGap keeps each rotation pause no longer than the interval between
            // waves.
            stopSeconds = Mathf.Clamp(
                (float)Rift.Config.RiftJson.GetNum(p, "stopSeconds", 0.7), 0f, waveGap);
        }

        /// <summary>t초 시점의 자전 각. 파동이 터진 뒤 stopSeconds 동안은 정지.</summary>
        internal static float Rot(float t, float chargeSeconds, float waveGap, float stopSeconds, int waveCount)
        {
            // Effective rotation time is t minus the pause after each wave that fired strictly
            // before t. With charge 5, gap 2.5, stop 0.7 and t = 8, the waves at 5 and 7.5 remove
            // 0.7 and 0.5, giving 6.8.
            float rot = t;
            for (int n = 0; n < waveCount; n++)
            {
                float f = FireTime(chargeSeconds, waveGap, n);
                if (f < t) rot -= Mathf.Min(stopSeconds, t - f);
            }
            return rot;
        }

        /// <summary>이펙트와 판정이 같은 시작각을 쓰도록 RPC seed에서 뽑는다.</summary>
        internal static float StartAngle(int seed)
        {
            // System.Random with the same seed yields the same value on every peer, and the result
            // lies in [0, 2π).
            return (float)(new System.Random(seed).NextDouble() * TwoPi);
        }

        /// <summary>n번째 파동이 터지는 시점. 기본은 5·7.5·10초.</summary>
        internal static float FireTime(float chargeSeconds, float waveGapSeconds, int n)
        {
            return chargeSeconds + n * waveGapSeconds;
        }

        /// <summary>phase 0=붉은 섹터가 1,3,5…, 1=0,2,4…</summary>
        internal static bool IsRed(float angle, float sectorStart, int sectors, int phase)
        {
            // The sector index counts from sectorStart after wrapping into [0, 2π). The Min guards
            // the float edge where the division reaches sectors. With 6 sectors, an offset of 1.2
            // rad is index 1: red for phase 0 and safe for phase 1.
            float width = TwoPi / sectors;
            int idx = Mathf.Min(sectors - 1,
                Mathf.FloorToInt(Mathf.Repeat(angle - sectorStart, TwoPi) / width));
            return (idx + phase) % 2 == 1;
        }

        internal static IEnumerator Run(BossPhaseController owner, Character boss, Dictionary<string, object> p)
        {
            float firstDelay = (float)Rift.Config.RiftJson.GetNum(p, "firstDelay", 4);
            int sectors = EvenSectors(p);
            float omega = (float)Rift.Config.RiftJson.GetNum(p, "rotateDegPerSec", 37.5) * Mathf.Deg2Rad;
            // Lower bounds on charge time, wave count, speed and end radius keep the fire times
            // increasing and the endRadius / speed divisions positive.
            float chargeSeconds = Mathf.Max(0.1f,
                (float)Rift.Config.RiftJson.GetNum(p, "chargeSeconds", 5));
            int waveCount = Mathf.Max(1, Rift.Config.RiftJson.GetInt(p, "waveCount", 3));
            float waveGap;
            float stopSeconds;
            Timing(p, out waveGap, out stopSeconds);

            float waveSpeed = Mathf.Max(1f, (float)Rift.Config.RiftJson.GetNum(p, "waveSpeed", 14));
            float endRadius = Mathf.Max(1f, (float)Rift.Config.RiftJson.GetNum(p, "waveEndRadius", 34));
            float waveWidth = (float)Rift.Config.RiftJson.GetNum(p, "waveWidth", 4);
            float safeHeight = (float)Rift.Config.RiftJson.GetNum(p, "safeHeight", 1.8);
            double damagePercent = Rift.Config.RiftJson.GetNum(p, "damagePercentOfMaxHealth", 0.25);
            float repeatInterval = (float)Rift.Config.RiftJson.GetNum(p, "repeatInterval", 22);
            string animTriggerName = Rift.Config.RiftJson.GetStr(p, "animTriggerName", "");
            double stopAtHpPercent = Rift.Config.RiftJson.GetNum(p, "stopAtHpPercent", 0);

            float phaseWait = (float)Rift.Config.RiftJson.GetNum(p, "phaseWaitSeconds", 40);
            float turnWait = (float)Rift.Config.RiftJson.GetNum(p, "turnWaitSeconds", 40);
            float pairWindowSeconds = (float)Rift.Config.RiftJson.GetNum(p, "pairWindowSeconds", 0);
            bool singleCycle = Rift.Config.RiftJson.GetBool(p, "singleCycle", false);
            PlainsHazardState hazards = owner.Hazards;
            // Marks the skill as running in the hazard state. The outer finally clears the mark on
            // every exit from the coroutine body, yield break included.
            hazards.SetPhaseSkillRunning(Id, true);

            try
            {
            if (firstDelay > 0f)
                yield return new WaitForSeconds(firstDelay);

            while (true)
            {
                if (boss == null || boss.IsDead() || boss.GetHealthPercentage() <= stopAtHpPercent) yield break;
                ZNetView owningNview = boss.GetComponent<ZNetView>();
                if (owningNview == null || !owningNview.IsOwner()) yield break;

                PlainsHazardState.PhaseTicket turn = new PlainsHazardState.PhaseTicket();
                // Waits for a phase turn shared with flame_pillars. Without the turn, the loop
                // starts over and rechecks the boss.
                yield return hazards.AcquirePhase(boss, Id, "flame_pillars", phaseWait, turnWait, turn);
                if (boss == null || boss.IsDead()) yield break;
                if (!turn.Got) continue;
                try
                {
                PlainsSkillCommon.Taunt(boss, "rift_taunt_nova");

                Rift.Arena.ArenaLifecycleComponent arena = MountainSkillCommon.FindArena(boss.transform.position);
                // The boss is moved before the floor height and centre are read, so the waves
                // start from the post-teleport position at floor level.
                PlainsSkillCommon.TeleportToCenter(boss, owningNview, arena, p);
                float floorY = PlainsSkillCommon.FloorY(arena, boss);
                Vector3 center = new Vector3(boss.transform.position.x, floorY, boss.transform.position.z);

                // A positive seed is sent with each event, and StartAngle derives the same start
                // angle from it.
                int seed = Random.Range(1, int.MaxValue);
                float startAngle = StartAngle(seed);
                animTriggerName = PlainsSkillCommon.ResolveCastTrigger(boss, animTriggerName);
                BaseAI cast = SwampSkillCommon.BeginCast(boss, animTriggerName);
                try
                {
                    // 시전 시점을 이펙트 기준으로 삼는다.
                    float t0 = Time.time;
                    // Wave times are measured from t0 rather than from chained waits, so a late
                    // frame does not push later waves back. A non-positive wait fires at once.
                    PlainsSkillCommon.Evt(owningNview, seed, 30, center, chargeSeconds);
                    for (int n = 0; n < waveCount; n++)
                    {
                        float wait = t0 + FireTime(chargeSeconds, waveGap, n) - Time.time;
                        if (wait > 0f) yield return new WaitForSeconds(wait);
                        if (boss == null || boss.IsDead()) yield break;

                        // The fire angle turns backward at omega radians per second of effective
                        // rotation time. For wave 2 with defaults, Rot gives 10 - 1.4 = 8.6
                        // seconds.
                        float fireAngle = startAngle - omega *
                            Rot(FireTime(chargeSeconds, waveGap, n), chargeSeconds, waveGap, stopSeconds, waveCount);
                        PlainsSkillCommon.Evt(owningNview, seed, 31, center, n);
                        // Each judge runs as its own coroutine on the owner, with the wave index
                        // as phase, so consecutive waves flip which sectors are red. Ending this
                        // loop does not stop the judges.
                        owner.StartCoroutine(WaveJudge(boss, owningNview, arena, center, floorY, fireAngle, n,
                            sectors, waveSpeed, endRadius, waveWidth, safeHeight, damagePercent));
                    }
                    // Waits for the last wave to reach endRadius plus 0.3: 34 / 14 + 0.3 ≈ 2.73
                    // seconds with defaults.
                    yield return new WaitForSeconds(endRadius / waveSpeed + 0.3f);
                    if (boss == null || boss.IsDead()) yield break;
                    PlainsSkillCommon.Evt(owningNview, seed, 32, center, 0f);
                }
                finally
                {
                    // The cast state is ended on any exit from the wave block.
                    SwampSkillCommon.EndCast(cast);
                }
                }
                finally
                {
                    // The phase turn is released even when the coroutine breaks out early.
                    hazards.EndPhase(Id);
                }

                // PairDone is reached only after a full cycle. singleCycle then ends the skill
                // instead of waiting repeatInterval.
                hazards.PairDone(false, pairWindowSeconds);
                if (singleCycle) yield break;
                yield return new WaitForSeconds(repeatInterval);
            }
            }
            finally
            {
                hazards.SetPhaseSkillRunning(Id, false);
            }
        }

        private static IEnumerator WaveJudge(Character boss, ZNetView nview, Rift.Arena.ArenaLifecycleComponent arena,
            Vector3 center, float floorY, float fireAngle, int phase, int sectors,
            float speed, float endRadius, float width, float safeHeight, double damagePercent)
        {
            // Holds the IDs of players already judged this wave. A player is added before the
            // sector test, so crossing the ring in a safe sector spares them for the rest of the
            // wave.
            HashSet<long> struck = new HashSet<long>();
            float t0 = Time.time;
            // The judge runs until the trailing edge passes endRadius, plus a margin: 34/14 + 4/14
            // + 0.5 ≈ 3.21 seconds with defaults.
            float duration = endRadius / speed + width / speed + 0.5f;
            float halfWidth = width * 0.5f;
            float innerR = 0f;  // 직전 프레임의 파동 반경

            while (Time.time - t0 <= duration)
            {
                if (boss == null || boss.IsDead() || nview == null || !nview.IsValid()) yield break;

                float elapsed = Time.time - t0;
                float outerR = Mathf.Min(endRadius, speed * elapsed);

                foreach (Player player in Player.GetAllPlayers())
                {
                    if (player == null || player.IsDead() || struck.Contains(player.GetPlayerID())) continue;
                    Vector3 pos = player.transform.position;

                    // Players more than 2 beyond the arena floor radius are ignored.
                    if (arena != null && SwampSkillCommon.Horizontal(pos, arena.transform.position) > arena.FloorRadius + 2f) continue;

                    float dist = SwampSkillCommon.Horizontal(pos, center);
                    // The hit band spans last frame's radius to this frame's, widened by half the
                    // wave width, so a fast ring cannot skip a player between frames. At speed 14,
                    // going from 13.8 to 14 with width 4 gives a band of 11.8 to 16.
                    if (dist > endRadius || dist < innerR - halfWidth || dist > outerR + halfWidth) continue;
                    struck.Add(player.GetPlayerID());

                    float angle = Mathf.Atan2(pos.z - center.z, pos.x - center.x);
                    // Damage needs both a red sector at the player's angle from the centre and
                    // OnFloorSurface with safeHeight.
                    if (IsRed(angle, fireAngle, sectors, phase) && PlainsSkillCommon.OnFloorSurface(player, floorY, safeHeight))
                        SwampSkillCommon.Hit(boss, nview, player, damagePercent);
                }
                innerR = outerR;
                yield return null;
            }
        }
    }
}
