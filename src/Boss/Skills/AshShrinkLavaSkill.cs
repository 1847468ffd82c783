/*
 * Drives a shrinking safe circle whose start time lives in the boss ZDO under StartKey, so every
 * reader derives the radius from the same elapsed time through AshP4Math.SafeRadius. While the
 * boss is alive and Stop is unset, the owner-side Loop ticks every 0.25 s: it broadcasts a
 * predicted radius when the circle has moved enough and damages arena players in the lava at
 * tickInterval. Players inside the holy zone are spared. SafeNow lets other code read the current
 * radius, and Accelerate moves the clock forward by back-dating the stored start. Handle is shared
 * with the caller, which sets Stop, while Loop reports AtMin.
 */
using System.Collections;
using System.Collections.Generic;
using Rift.Arena;
using Rift.Config;
using UnityEngine;

namespace Rift.Boss.Skills
{
    internal static class AshShrinkLavaSkill
    {
        internal const string Id = "ash_shrink_lava";
        internal const string StartKey = "Rift_AshShrinkStart";
        internal const int EvRadius = 115;
        internal const int EvClear = 116;

        /// <summary>
        /// Returns the unshrunk start radius when the phase has no parameters or the clock has not
        /// been stamped yet; otherwise it applies the same holy-zone and eclipse floor as the lava
        /// damage in Loop.
        /// </summary>
        internal static float SafeNow(BossPhaseController owner, ZNetView nview, float arenaCheckRadius)
        {
            Dictionary<string, object> p = owner.PhaseParams(Id);
            float start = Mathf.Max(5f, (float)RiftJson.GetNum(p, "startRadius", 48));
            ZDO zdo = nview != null ? nview.GetZDO() : null;
            long startMs = zdo != null ? zdo.GetLong(StartKey, 0) : 0;
            if (p.Count == 0 || startMs <= 0) return start;
            float elapsed = Mathf.Max(0f, (PlainsSkillCommon.NowMs() - startMs) / 1000f);
            float r = AshP4Math.SafeRadius(start,
                Mathf.Clamp((float)RiftJson.GetNum(p, "minRadius", 0), 0f, start), elapsed,
                (float)RiftJson.GetNum(p, "delaySeconds", 10),
                (float)RiftJson.GetNum(p, "shrinkSeconds", 150));
            // Keep the holy zone and the eclipse's kept outer band inside the lava.
            return Mathf.Max(r, AshHolyZoneSkill.KeptRadius(owner, AshHolyZoneSkill.Stage(nview)), AshEclipseSkill.Kept(zdo));
        }

        /// Moves the shrink clock forward by back-dating its start (owner only).
        internal static void Accelerate(ZNetView nview, float seconds)
        {
            // Only an already stamped clock is moved; for example, 10 seconds subtracts 10000 ms,
            // so the next elapsed time read by Loop or SafeNow is 10 s larger.
            if (nview == null || !nview.IsValid() || !nview.IsOwner() || seconds <= 0f) return;
            ZDO zdo = nview.GetZDO();
            long startMs = zdo != null ? zdo.GetLong(StartKey, 0) : 0;
            if (startMs > 0) zdo.Set(StartKey, startMs - (long)(seconds * 1000f));
        }

        /// <summary>
        /// Stop is set from outside to end Loop; AtMin is written by Loop each tick once the safe
        /// radius is within 0.01 of min.
        /// </summary>
        internal sealed class Handle { internal bool Stop; internal volatile bool AtMin; }

        internal static IEnumerator Loop(BossPhaseController owner, Character boss, Dictionary<string, object> p, float arenaCheckRadius, Handle handle)
        {
            ZNetView nview = boss != null ? boss.GetComponent<ZNetView>() : null;
            if (nview == null) yield break;
            float start = Mathf.Max(5f, (float)RiftJson.GetNum(p, "startRadius", 48));
            float min = Mathf.Clamp((float)RiftJson.GetNum(p, "minRadius", 0), 0f, start);
            float delay = Mathf.Max(0f, (float)RiftJson.GetNum(p, "delaySeconds", 10));
            float total = Mathf.Max(0f, (float)RiftJson.GetNum(p, "shrinkSeconds", 150));
            double tick = RiftJson.GetNum(p, "tickPercent", 0.05);
            float tickInterval = Mathf.Max(0.2f, (float)RiftJson.GetNum(p, "tickInterval", 1));
            float heightRange = (float)RiftJson.GetNum(p, "heightRange", 3);
            float step = Mathf.Max(0.5f, (float)RiftJson.GetNum(p, "stepMeters", 2));
            ArenaLifecycleComponent arena = MountainSkillCommon.FindArena(boss.transform.position);
            Vector3 center = AshSkillCommon.ArenaCenter(arena, boss);
            float floorY = MistLevel.BaseY(owner, arena, boss);
            ZDO zdo = nview.GetZDO();
            long startMs = zdo != null ? zdo.GetLong(StartKey, 0) : 0;
            // The first run stamps the clock, but only the owner writes it to the ZDO; a non-owner
            // keeps a local start until the ZDO value is read in the loop.
            if (startMs <= 0)
            {
                startMs = PlainsSkillCommon.NowMs();
                if (zdo != null && nview.IsOwner()) zdo.Set(StartKey, startMs);
            }
            // The negative sentinel makes the first tick always broadcast, through the sent < 0
            // test.
            float sent = -999f;
            float nextTick = 0f;
            WaitForSeconds wait = new WaitForSeconds(0.25f);
            try
            {
                while (!handle.Stop && boss != null && !boss.IsDead())
                {
                    yield return wait;
                    // Losing ownership ends the loop, and the finally block still clears the
                    // effect.
                    if (handle.Stop || !nview.IsValid() || !nview.IsOwner()) yield break;
                    if (zdo != null)
                    {
                        // Re-reading the ZDO each tick picks up back-dating done by Accelerate.
                        long serverStart = zdo.GetLong(StartKey, startMs);
                        if (serverStart > 0) startMs = serverStart;
                    }
                    float elapsed = Mathf.Max(0f, (PlainsSkillCommon.NowMs() - startMs) / 1000f);
                    float safe = AshP4Math.SafeRadius(start, min, elapsed, delay, total);
                    handle.AtMin = safe <= min + 0.01f;
                    AshP4Talk.Shrink(nview, boss, p, start, min, safe);
                    // Damage uses floorR, which never drops below the holy zone's or the eclipse's
                    // kept radius, while the broadcast radius below uses the raw safe value.
                    float floorR = Mathf.Max(safe, AshHolyZoneSkill.KeptRadius(owner, AshHolyZoneSkill.Stage(nview)),
                        AshEclipseSkill.Kept(zdo));
                    // Broadcasts only on a change of at least step meters, on the first pass, or
                    // once at min if the last sent value was larger; with step 2 and sent 48, safe
                    // 46.1 is skipped and 45.9 is sent.
                    if (Mathf.Abs(safe - sent) >= step || sent < 0f || (handle.AtMin && sent > safe))
                    {
                        // The event announces the radius 4 s ahead with a 4 s duration, and packs
                        // it into the id at tenths; a target of 37.26 becomes 373.
                        float target = AshP4Math.SafeRadius(start, min, elapsed + 4f, delay, total);
                        sent = safe;
                        AshSkillCommon.Evt(nview, Mathf.RoundToInt(target * 10f), EvRadius, new Vector3(center.x, floorY, center.z), 4f);
                    }
                    // Damage runs on its own tickInterval clock, which is independent of the 0.25
                    // s loop that updates the radius.
                    if (Time.time < nextTick) continue;
                    nextTick = Time.time + tickInterval;
                    float zoneR = zdo != null ? zdo.GetFloat("Rift_AshHolyZoneR", 0f) : 0f;
                    Vector3 zonePos = zoneR > 0f ? zdo.GetVec3("Rift_AshHolyZonePos", center) : center;
                    foreach (Player player in MistSkillCommon.ArenaPlayers(boss, arena, arenaCheckRadius))
                    {
                        Vector3 pos = player.transform.position;
                        float horiz = SwampSkillCommon.Horizontal(pos, center);
                        if (!AshP4Math.InLava(horiz, pos.y, floorY, floorR, heightRange)) continue;
                        // A player inside the holy zone stored on the ZDO is skipped even when
                        // standing in lava.
                        if (zoneR > 0f && SwampSkillCommon.Horizontal(pos, zonePos) <= zoneR) continue;
                        BoneCycleCommon.HitFlat(boss, nview, player, tick);
                    }
                }
            }
            finally
            {
                // The clear event is sent from finally, so it follows a stop, the boss's death and
                // lost ownership alike.
                AshSkillCommon.Evt(nview, 0, EvClear, center, 0f);
            }
        }
    }
}
