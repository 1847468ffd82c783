/*
 * Runs one chain-sweep attack: a timed disc is stepped from a loop in RunOnce while a separate
 * HopPlatforms coroutine on the owner places platform rocks near each non-spectator arena player
 * every two seconds. RunOnce sends the disc start event, waits through the disc's charge and judge
 * start, and then steps the disc until its total time has passed, sending a single reverse event
 * partway through. Platform spawning has its own deadline one second before the disc ends. Whether
 * the run finishes or is cut short, the finally block ends the cast, stops the platform coroutine
 * and clears all platforms with id 0.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Rift.Arena;
using Rift.Config;
using UnityEngine;

namespace Rift.Boss.Skills
{
    internal static class AshChainSweepSkill
    {
        internal const string Id = "fader_chain_sweep";
        internal const int HopIdBase = 2000;
        internal const float HopHeight = 1.5f;
        internal const float HopLife = 3f;

        private const int EvDisc = 21;
        private const int EvDiscReverse = 22;
        private const int EvDiscEnd = 23;
        private const int EvPlatform = 118;
        private const int EvPlatformClear = 97;  // 불사슬 돌덩이 일괄 해제(id 0)
        private const int PlatformsPerPlayer = 2;
        private const float PlatformRadius = 1.8f;
        private const float PlatformSafeHeight = 1.0f;
        private const float PlatformRingMin = 3.4f;
        private const float PlatformRingMax = 4.8f;
        private const float PlatformGap = 3.2f;
        private const float HopInterval = 2f;   // 새 묶음 주기

        internal static IEnumerator RunOnce(BossPhaseController owner, Character boss, Dictionary<string, object> p,
            float arenaCheckRadius, double stopAtHp)
        {
            if (!MistSkillCommon.CanRun(boss, stopAtHp)) yield break;
            ZNetView nview = boss.GetComponent<ZNetView>();
            if (nview == null) yield break;

            // The parameters are copied so that the defaults and the safeHeight cap below do not
            // change the caller's dictionary, and the blue damage and purple heal values become 0
            // only when they are missing.
            Dictionary<string, object> pp = new Dictionary<string, object>(p);
            if (!pp.ContainsKey("blueDamageBossPercentPerSecond")) pp["blueDamageBossPercentPerSecond"] = 0.0;
            if (!pp.ContainsKey("purpleHealBossPercentPerSecond")) pp["purpleHealBossPercentPerSecond"] = 0.0;
            double safeProbe = RiftJson.GetNum(p, "safeHeight", 1.2);
            // Caps the safe height at 1.0, so the 1.2 default becomes 1.0 and a configured 0.8
            // stays 0.8.
            pp["safeHeight"] = Math.Min(safeProbe, 1.0);

            AshSkillCommon.Taunt(boss, "rift_taunt_ash_chain");

            ArenaLifecycleComponent arena = MountainSkillCommon.FindArena(boss.transform.position);
            float floorY = MistLevel.BaseY(owner, arena, boss);
            Vector3 center = new Vector3(boss.transform.position.x, floorY, boss.transform.position.z);

            MistDiscCore disc = new MistDiscCore(boss, nview, pp, 3.0, arena, floorY, center,
                MistSkillCommon.NextId(), 1f, null);
            disc.AirSafe = true;
            bool discEnded = false;

            Coroutine hops = null;

            string animTrigger = PlainsSkillCommon.ResolveCastTrigger(boss,
                RiftJson.GetStr(p, "animTriggerName", ""));
            BaseAI baseAI = SwampSkillCommon.BeginCast(boss, animTrigger, false);
            try
            {
                float t0 = Time.time;
                AshSkillCommon.Evt(nview, disc.Id, EvDisc, center, disc.ChargeSeconds);
                AshSkillCommon.Banner(nview, AshSkillCommon.BannerChain, center);

                // The deadline of t0 + Total - 1 stops new platform batches from starting within
                // the disc's final second.
                hops = owner.StartCoroutine(HopPlatforms(boss, nview, arena, arenaCheckRadius, stopAtHp, floorY,
                    t0 + disc.Total - 1f));

                yield return MistSweepSkill.WaitUntilTime(boss, stopAtHp, t0 + disc.ChargeSeconds);

                // Leaving the coroutine here still runs the finally block, so the cast ends and
                // the platforms are cleared.
                if (!MistSkillCommon.CanRun(boss, stopAtHp)) yield break;
                yield return MistSweepSkill.WaitUntilTime(boss, stopAtHp, t0 + disc.JudgeStart);

                if (!MistSkillCommon.CanRun(boss, stopAtHp)) yield break;
                // The reverse event is sent once, RotateSeconds after the judge phase begins.
                float reverseAt = t0 + disc.JudgeStart + disc.RotateSeconds;
                bool reversed = false;
                float last = Time.time;
                while (Time.time < t0 + disc.Total)
                {
                    if (!MistSkillCommon.CanRun(boss, stopAtHp) || !nview.IsValid()) yield break;
                    float now = Time.time;
                    // Step receives the time elapsed since t0, the absolute time, and the delta
                    // since the previous step.
                    disc.Step(now - t0, now, now - last);
                    last = now;
                    if (!reversed && now >= reverseAt)
                    {
                        reversed = true;
                        AshSkillCommon.Evt(nview, disc.Id, EvDiscReverse, center, 0f);
                    }
                    // Clamps the wait between 0.02 and 0.1 seconds against the remaining time.
                    // With 0.5 s left it waits 0.1, with 0.05 s left it waits 0.05, and with 0.01
                    // s left it still waits 0.02.
                    float wait = Mathf.Min(0.1f, Mathf.Max(0.02f, t0 + disc.Total - Time.time));
                    yield return new WaitForSeconds(wait);
                }
                disc.Flush();
                // Marking a normal finish keeps the finally block from sending a second end event.
                // An interrupted run sends the end event with 1f.
                discEnded = true;
                AshSkillCommon.Evt(nview, disc.Id, EvDiscEnd, center, 0f);
            }
            finally
            {
                SwampSkillCommon.EndCast(baseAI);
                // The owner is checked because StopCoroutine cannot be called on a destroyed
                // owner.
                if (hops != null && owner != null) owner.StopCoroutine(hops);
                AshSkillCommon.Evt(nview, 0, EvPlatformClear, center, 0f);
                if (!discEnded) AshSkillCommon.Evt(nview, disc.Id, EvDiscEnd, center, 1f);
            }
        }

        /// <summary>
        /// Each pass builds the occupied points (current player positions plus the last two
        /// batches), places PlatformsPerPlayer rocks around each player so they keep PlatformGap
        /// from those points, sends one platform event per rock, then waits HopInterval.
        /// </summary>
        private static IEnumerator HopPlatforms(Character boss, ZNetView nview,
            ArenaLifecycleComponent arena, float arenaCheckRadius, double stopAtHp, float floorY, float until)
        {
            System.Random rng = new System.Random();
            Queue<List<AshPoint>> wave = new Queue<List<AshPoint>>();
            // Platform ids start at 2000 and keep increasing across batches in the run, so each
            // rock gets its own id.
            int seq = HopIdBase;
            int logCount = 0;
            while (Time.time < until && MistSkillCommon.CanRun(boss, stopAtHp) && nview.IsValid())
            {
                List<Player> targets = MistSkillCommon.ArenaPlayers(boss, arena, arenaCheckRadius);
                targets.RemoveAll(Rift.Session.SpectateController.IsSpectator);

                var committed = new List<AshPoint>();
                foreach (Player t in targets)
                {
                    Vector3 tp = t.transform.position;
                    committed.Add(new AshPoint(tp.x, tp.z));
                }
                foreach (List<AshPoint> older in wave) committed.AddRange(older);

                Vector3 arenaCenter = AshSkillCommon.ArenaCenter(arena, boss);
                Vector3 bossPos = boss.transform.position;
                // Keeps rocks 3 units inside the arena edge, with a floor of 1. A radius of 20
                // gives 17, and a radius of 3 gives 1.
                float maxRadius = Mathf.Max(1f, AshSkillCommon.ArenaRadius(arena) - 3f);

                var chainAt = new List<AshPoint>();
                foreach (Player t in targets)
                {
                    Vector3 tp = t.transform.position;
                    AshPoint anchor = new AshPoint(tp.x, tp.z);
                    List<AshPoint> rocks = AshP1Math.PlaceRocksAround(anchor,
                        new AshPoint(bossPos.x, bossPos.z), new AshPoint(arenaCenter.x, arenaCenter.z),
                        PlatformRingMin, PlatformRingMax, PlatformGap, PlatformsPerPlayer, maxRadius, 6f,
                        rng, committed, PlatformGap, float.MaxValue);
                    foreach (AshPoint rock in rocks)
                    {
                        chainAt.Add(rock);
                        // The new rock is added to the occupied points so rocks placed for later
                        // players keep their distance from it.
                        committed.Add(rock);
                    }
                }
                foreach (AshPoint cp in chainAt)
                {
                    AshSkillCommon.Evt(nview, seq++, EvPlatform,
                        new Vector3(cp.X, floorY, cp.Z), PlatformRadius);
                }

                // Only the first batch is logged.
                if (logCount++ == 0)
                    Plugin.Log.LogInfo(string.Format(
                        "[Rift] 불사슬 발판: 첫 묶음 {0}개(플레이어 {1}명), {2:0.#}초마다 갱신",
                        chainAt.Count, targets.Count, HopInterval));
                wave.Enqueue(chainAt);
                // Keeps at most two batches. When the third is queued the oldest is dropped, so
                // new rocks may then overlap its positions.
                if (wave.Count > 2) wave.Dequeue();
                yield return new WaitForSeconds(HopInterval);
            }
        }
    }
}
