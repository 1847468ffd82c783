/*
 * Holds boss-skill pieces that several arenas share. MountainSkillCommon finds the nearest active
 * arena, collects living players in range and clamps positions into a horizontal circle; the other
 * classes here call it. MistSweepSkill.RunOnce drives one mist-disc attack through timed stages
 * and sends numbered events through the network view, with an end event sent however the coroutine
 * exits. PlainsHazardState is per-boss state: fire and safe-circle zones, lava, per-player burn
 * throttling, a single-owner phase lock, and lull windows that also extend nova suppression.
 * PlainsDuoScheduler alternates two duo attacks on the owning peer, using the boss's hazard state
 * to stay out of the way of lava.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using BepInEx;
using HarmonyLib;
using Jotunn.Utils;
using Rift.Config;
using Rift.VFX;
using Rift.Audio;
using UnityEngine;

namespace Rift.Boss.Skills
{
    // ---- Mountain skills ------------------------------------------------

    internal static class MountainSkillCommon
    {
        /// <summary>
        /// Returns the active arena closest to pos, ignoring any at 300 units or farther, and null
        /// when none qualifies. Because the comparison is strict, the earlier of two equally
        /// distant arenas wins.
        /// </summary>
        internal static Arena.ArenaLifecycleComponent FindArena(Vector3 pos)
        {
            Arena.ArenaLifecycleComponent best = null;
            float bestD = 300f;
            foreach (Arena.ArenaLifecycleComponent a in Arena.ArenaLifecycleComponent.Active)
            {
                if (a == null) continue;
                float d = Vector3.Distance(a.transform.position, pos);
                if (d < bestD) { bestD = d; best = a; }
            }
            return best;
        }

        /// <summary>
        /// Range uses full 3D distance, but minDistance is measured horizontally, and a minDistance
        /// of 0 turns that filter off. Null and dead players are skipped.
        /// </summary>
        internal static List<Player> Targets(Character boss, float checkRadius, float minDistance = 0f)
        {
            List<Player> res = new List<Player>();
            foreach (Player p in Player.GetAllPlayers())
            {
                if (p == null || p.IsDead()) continue;
                if (Vector3.Distance(p.transform.position, boss.transform.position) > checkRadius) continue;
                if (minDistance > 0f && SwampSkillCommon.Horizontal(p.transform.position, boss.transform.position) < minDistance) continue;
                res.Add(p);
            }
            return res;
        }

        /// <summary>
        /// Works only in the XZ plane and keeps pos.y. Example: with the centre at the origin, pos
        /// (6, 2, 8) and limit 5, the offset length 10 exceeds 5, so the result is (3, 2, 4). A
        /// negative limit pulls pos onto the centre.
        /// </summary>
        internal static Vector3 ClampInside(Vector3 pos, Vector3 center, float limit)
        {
            Vector2 offset = new Vector2(pos.x - center.x, pos.z - center.z);
            if (offset.magnitude <= limit) return pos;
            offset = offset.normalized * Mathf.Max(0f, limit);
            return new Vector3(center.x + offset.x, pos.y, center.z + offset.y);
        }
    }

    // ---- Boss patterns --------------------------------------------------

    internal static class MistSweepSkill
    {
        /// <summary>
        /// All stages are timed from one start time: charging until ChargeSeconds, then the rotate
        /// and grow events, then judging from JudgeStart until Total, stepping the disc roughly
        /// every 0.1 s. CanRun is checked again after each wait because the waits end early when
        /// the boss can no longer act.
        /// </summary>
        internal static IEnumerator RunOnce(BossPhaseController owner, Character boss, Dictionary<string, object> p, float arenaCheckRadius, double stopAtHpPercent, int cycleIndex = 0)
        {
            if (!MistSkillCommon.CanRun(boss, stopAtHpPercent)) yield break;
            ZNetView nview = boss.GetComponent<ZNetView>();
            if (nview == null) yield break;
            string animTriggerName = RiftJson.GetStr(p, "animTriggerName", "");
            MistSkillCommon.Taunt(boss, "rift_taunt_sweep");
            Arena.ArenaLifecycleComponent arena = MountainSkillCommon.FindArena(boss.transform.position);
            MistCycle3Skill.TrimMinionsToPlayers(boss, arena, arenaCheckRadius);
            // The disc is centred on the boss horizontally but placed at the arena floor height
            // rather than at the boss's own y.
            float floorY = PlainsSkillCommon.FloorY(arena, boss);
            Vector3 center = new Vector3(boss.transform.position.x, floorY, boss.transform.position.z);
            MistDiscCore disc = new MistDiscCore(boss, nview, p, 4.0, arena, floorY, center,
                MistSkillCommon.NextId(), MistDiscCore.CycleRotateScale(cycleIndex));
            // Set only after a normal finish so that the finally block can tell an early exit from
            // completion: event 53 is sent with 0 on completion and with 1 otherwise.
            bool ended = false;
            animTriggerName = PlainsSkillCommon.ResolveCastTrigger(boss, animTriggerName);
            // BeginCast returns the AI that needs restoring; EndCast in the finally block hands it
            // back on every exit path, including a yield break inside the try.
            BaseAI baseAI = SwampSkillCommon.BeginCast(boss, animTriggerName);
            try
            {
                float start = Time.time;
                MistSkillCommon.Evt(nview, disc.Id, 50, center, disc.ChargeSeconds);
                // This nested coroutine returns early when CanRun fails, which is why the next
                // line checks it again.
                yield return WaitUntilTime(boss, stopAtHpPercent, start + disc.ChargeSeconds);
                if (!MistSkillCommon.CanRun(boss, stopAtHpPercent)) yield break;

                MistSkillCommon.Evt(nview, disc.Id, 54, center, disc.RotateSeconds);
                MistSkillCommon.Evt(nview, disc.Id, 51, center, disc.GrowSeconds);
                yield return WaitUntilTime(boss, stopAtHpPercent, start + disc.JudgeStart);
                if (!MistSkillCommon.CanRun(boss, stopAtHpPercent)) yield break;

                float last = Time.time;
                while (Time.time < start + disc.Total)
                {
                    if (!MistSkillCommon.CanRun(boss, stopAtHpPercent) || !nview.IsValid()) yield break;
                    float now = Time.time;
                    // Step receives the time since the attack started, the absolute time, and the
                    // time since the previous step.
                    disc.Step(now - start, now, now - last);
                    last = now;
                    // Waits between 0.02 and 0.1 s: normally 0.1, shorter near the end so that the
                    // last step lands close to Total; for example, 0.05 s left gives a 0.05 s
                    // wait.
                    yield return new WaitForSeconds(Mathf.Min(0.1f, Mathf.Max(0.02f, start + disc.Total - Time.time)));
                }
                // Flush runs only on the normal path, after the final step.
                disc.Flush();
                ended = true;
                MistSkillCommon.Evt(nview, disc.Id, 53, center, 0f);
            }
            finally
            {
                SwampSkillCommon.EndCast(baseAI);
                if (!ended) MistSkillCommon.Evt(nview, disc.Id, 53, center, 1f);
            }
        }

        /// <summary>
        /// Polls every frame until untilTime. It returns no result, so callers must test CanRun
        /// themselves afterwards.
        /// </summary>
        internal static IEnumerator WaitUntilTime(Character boss, double stopAtHpPercent, float untilTime)
        {
            while (Time.time < untilTime)
            {
                if (!MistSkillCommon.CanRun(boss, stopAtHpPercent)) yield break;
                yield return null;
            }
        }
    }

    // ---- Plains arena hazards and skill synchronization -------------------

    internal class PlainsHazardState
    {
        /// <summary>
        /// Zones expire at their Until time, and the queries skip expired entries even before those
        /// entries are removed.
        /// </summary>
        private struct Fire { internal Vector3 Pos; internal float Radius; internal float Until; }
        private struct SafeCircle
        {
            internal Vector3 Pos;
            internal float Radius;
            internal float Until;
        }
        private readonly List<Fire> _fires = new List<Fire>();
        private readonly List<SafeCircle> _safeCircles = new List<SafeCircle>();
        /// <summary>
        /// Vertical tolerance for safe circles, so a circle does not protect a player more than 3
        /// units above or below it.
        /// </summary>
        private const float SafeCircleHeightRange = 3f;
        /// <summary>
        /// Last burn time per player id, used by CanBurn; entries are never removed here.
        /// </summary>
        private readonly Dictionary<long, float> _lastBurn = new Dictionary<long, float>();
        private VolcanoFieldLayout _lava;
        private float _lavaUntil;
        /// <summary>
        /// Ids of phase skills whose loops are running, as reported through SetPhaseSkillRunning;
        /// AcquirePhase reads this set to decide whether to give a partner skill its turn.
        /// </summary>
        private readonly HashSet<string> _runningPhaseSkills = new HashSet<string>();
        // The volcano field may run alongside other phase skills.
        internal const string VolcanoFieldId = "volcano_field";
        /// <summary>
        /// Completion flags for the flame and nova halves of a pair, cleared once both are set.
        /// </summary>
        private bool _flameDone, _novaDone;

        internal float BusyUntil { get; set; }
        /// <summary>
        /// True while any phase other than the volcano field holds the lock; the volcano field
        /// still takes the lock but does not count here.
        /// </summary>
        internal bool PhaseSkillActive => ActivePhaseSkill.Length > 0 && ActivePhaseSkill != VolcanoFieldId;
        internal void SetPhaseSkillRunning(string id, bool running)
        {
            if (running) _runningPhaseSkills.Add(id);
            else _runningPhaseSkills.Remove(id);
        }
        // Single-owner phase lock.
        internal bool TryBeginPhase(string id)
        {
            // Fails whenever any id holds the lock, including the same id.
            if (ActivePhaseSkill.Length > 0) return false;
            ActivePhaseSkill = id;
            return true;
        }
        internal void EndPhase(string id)
        {
            // Only the current holder can release the lock; calls with other ids are ignored.
            // Except for the volcano field, releasing sets nova suppression to now plus the
            // configured seconds, or 12 when no config is loaded.
            if (ActivePhaseSkill != id) return;
            ActivePhaseSkill = "";
            LastPhaseSkill = id;
            if (id != VolcanoFieldId) NovaSuppressUntil = Time.time + (float)(Plugin.Global?.Boss?.NoNovaAfterPhaseSeconds ?? 12.0);
        }
        internal string ActivePhaseSkill { get; private set; } = "";
        internal string LastPhaseSkill { get; private set; } = "";
        internal float NovaSuppressUntil { get; private set; }
        internal float LullUntil { get; private set; }
        internal int WindowSerial { get; private set; }
        /// <summary>
        /// Records one half of a flame/nova pair; once both halves have finished it clears the
        /// flags, increments WindowSerial and starts a lull. Example: a flame call returns false,
        /// then a nova call returns true. A non-positive window records nothing.
        /// </summary>
        internal bool PairDone(bool flame, float windowSeconds)
        {
            if (windowSeconds <= 0f) return false;
            if (flame) _flameDone = true; else _novaDone = true;
            if (!_flameDone || !_novaDone) return false;
            _flameDone = _novaDone = false;
            WindowSerial++;
            StartLull(windowSeconds);
            return true;
        }
        internal void OpenWindow(float seconds)
        {
            if (seconds <= 0f) return;
            WindowSerial++;
            StartLull(seconds);
        }
        internal void StartLull(float seconds)
        {
            if (seconds <= 0f) return;
            // Taking the maximum means a shorter new lull never cuts an existing one: with a lull
            // until 50, a call at 45 for 3 s leaves it at 50. Nova suppression is raised to at
            // least the end of the lull.
            LullUntil = Mathf.Max(LullUntil, Time.time + seconds);
            NovaSuppressUntil = Mathf.Max(NovaSuppressUntil, LullUntil);
        }
        internal bool NovaSuppressed => PhaseSkillActive || Time.time < NovaSuppressUntil;

        /// <summary>
        /// Coroutines cannot return values, so the outcome goes into ticket.Got. It is cleared
        /// first and stays false if the boss dies or the lock wait runs out.
        /// </summary>
        internal IEnumerator AcquirePhase(Character boss, string id, string alternateWith,
            float lockWait, float turnWait, PhaseTicket ticket)
        {
            ticket.Got = false;
            // Every id except raid_gimmick first waits out the current lull, checking every 0.25
            // s.
            while (id != "raid_gimmick" && Time.time < LullUntil)
            {
                if (boss == null || boss.IsDead()) yield break;
                yield return new WaitForSeconds(0.25f);
            }
            if (!string.IsNullOrEmpty(alternateWith))
            {
                // Gives the partner skill its turn: while the partner is running, this id was the
                // last to finish, and the partner does not already hold the lock, wait for up to
                // turnWait.
                for (float waited = 0f;
                     waited < turnWait && _runningPhaseSkills.Contains(alternateWith)
                     && LastPhaseSkill == id && ActivePhaseSkill != alternateWith;
                     waited += 0.25f)
                {
                    yield return new WaitForSeconds(0.25f);
                    if (boss == null || boss.IsDead()) yield break;
                }
            }
            // Tries the lock every 0.25 s; waited counts attempts rather than real time. With
            // lockWait 1 it tries at 0, 0.25, 0.5, 0.75 and 1, five attempts in all, before giving
            // up.
            for (float waited = 0f;; waited += 0.25f)
            {
                if (boss == null || boss.IsDead()) yield break;
                if (TryBeginPhase(id)) { ticket.Got = true; yield break; }
                if (waited >= lockWait) yield break;
                yield return new WaitForSeconds(0.25f);
            }
        }
        internal sealed class PhaseTicket { internal bool Got; }
        internal bool LavaActive => _lava != null && Time.time < _lavaUntil;
        internal bool HasFires => _fires.Count > 0;
        internal void AddFire(Vector3 pos, float radius, float until)
        {
            _fires.Add(new Fire { Pos = pos, Radius = radius, Until = until });
        }
        /// <summary>
        /// Removal is left to the caller; until then InFire skips expired fires.
        /// </summary>
        internal void RemoveExpired(float now)
        {
            _fires.RemoveAll(f => f.Until <= now);
        }
        internal void AddSafeCircle(Vector3 pos, float radius, float until)
        {
            // Expired circles are removed on each add so that old entries do not pile up in the
            // list.
            _safeCircles.RemoveAll(c => c.Until <= Time.time);
            _safeCircles.Add(new SafeCircle { Pos = pos, Radius = radius, Until = until });
        }
        internal bool InSafeCircle(Vector3 pos, float now)
        {
            foreach (SafeCircle c in _safeCircles)
            {
                if (c.Until <= now) continue;
                if (Mathf.Abs(pos.y - c.Pos.y) > SafeCircleHeightRange) continue;
                if (SwampSkillCommon.Horizontal(pos, c.Pos) <= c.Radius) return true;
            }
            return false;
        }
        internal void SetLava(VolcanoFieldLayout layout, float until)
        {
            _lava = layout;
            _lavaUntil = until;
        }
        internal void ClearLava()
        {
            _lava = null;
            _lavaUntil = 0f;
        }
        /// <summary>
        /// Allows at most one burn per interval per player and records the time only when the burn
        /// is allowed. With interval 1 and a burn at 10, a call at 10.5 fails and a call at 11
        /// succeeds.
        /// </summary>
        internal bool CanBurn(long playerId, float now, float interval)
        {
            if (_lastBurn.TryGetValue(playerId, out float prev) && now - prev < interval) return false;
            _lastBurn[playerId] = now;
            return true;
        }
        internal bool IsHazard(Vector3 pos)
        {
            // Lava counts only while its window is open and the layout reports an eruption at pos.
            return (LavaActive && _lava.IsLavaErupted(pos, Time.time)) || InFire(pos);
        }
        internal bool InFire(Vector3 pos)
        {
            float now = Time.time;
            foreach (Fire f in _fires)
            {
                if (f.Until <= now) continue;
                if (SwampSkillCommon.Horizontal(pos, f.Pos) <= f.Radius) return true;
            }
            return false;
        }
    }

    internal static class PlainsDuoScheduler
    {
        /// <summary>
        /// Requires a tier in which at least one of the two patterns is present.
        /// </summary>
        internal static bool Configured(TierConfig tier)
            => tier != null && ((tier.EmberRelay != null && tier.EmberRelay.Present)
                || (tier.ChainedBond != null && tier.ChainedBond.Present));

        /// <summary>
        /// Runs only while this peer owns the boss's view; losing ownership, death of the boss or
        /// an invalid view ends the loop. Index 0 is the ember relay and index 1 the chained bond,
        /// and ready holds the earliest start time for each.
        /// </summary>
        internal static IEnumerator Run(BossPhaseController owner, Character boss, TierConfig tier)
        {
            ZNetView nview = boss != null ? boss.GetComponent<ZNetView>() : null;
            if (nview == null) yield break;
            EmberRelayConfig ember = tier.EmberRelay;
            ChainedBondConfig chain = tier.ChainedBond;
            float start = Time.time;
            float[] ready = { start + (float)ember.FirstDelay, start + (float)chain.FirstDelay };
            float lastEnd = float.NegativeInfinity;
            int last = -1;
            while (boss != null && !boss.IsDead() && nview.IsValid() && nview.IsOwner())
            {
                bool[] present = { ember.Present && ember.Enabled, chain.Present && chain.Enabled };
                // With neither pattern enabled, the loop checks again after a second; the enable
                // flags are read again on every pass.
                if (!present[0] && !present[1]) { yield return new WaitForSeconds(1f); continue; }
                Arena.ArenaLifecycleComponent arena = MountainSkillCommon.FindArena(boss.transform.position);
                // Needs a nearby arena for which IsParty2 holds and Pair returns a value;
                // otherwise the loop retries every second.
                if (arena == null || !arena.IsParty2() || PlainsSkillCommon.Pair(arena) == null)
                { yield return new WaitForSeconds(1f); continue; }

                // First pick: the pattern that is ready earlier. Afterwards alternate while the other one is enabled.
                int g = last < 0
                    ? (present[1] && (!present[0] || ready[0] > ready[1]) ? 1 : 0)
                    : (present[1 - last] ? 1 - last : last);
                // On the first pick, with both patterns present and ready times of start+10 and
                // start+5, the chained bond goes first; on a tie the ember relay does. The gap
                // belongs to the pattern about to run and is counted from the end of the previous
                // run.
                double gap = g == 0 ? ember.GapSeconds : chain.GapSeconds;
                float now = Time.time;
                // Also holds off while lava is active; these waits are checked every 0.5 s.
                if (now < ready[g] || now < lastEnd + (float)gap || owner.Hazards.LavaActive)
                { yield return new WaitForSeconds(0.5f); continue; }

                // BusyUntil is set a minute ahead to mark the boss busy for the whole run, and
                // finally clears it even if the run is cut short.
                owner.Hazards.BusyUntil = now + 60f;
                try
                {
                    if (g == 0) yield return EmberRelaySkill.Run(owner, boss, nview, arena, ember);
                    else yield return ChainedBondSkill.Run(owner, boss, nview, arena, chain);
                }
                finally { owner.Hazards.BusyUntil = 0f; }
                lastEnd = Time.time;
                // The cooldown is counted from when the run ended, not from when it began.
                ready[g] = Time.time + (float)(g == 0 ? ember.Interval : chain.Interval);
                last = g;
            }
        }
    }
}
