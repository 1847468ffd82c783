/*
 * Runs a repeating boss skill that raises rows of ice steps, each step taller than the one before
 * it, and then, when any step went up, warns of and freezes the arena floor. Each cast first tries
 * to place a row near one of the players inside the arena (TryPlaceNear), and falls back to a
 * random spot inside the arena (TryPlaceSet). Both placement paths check a candidate row with
 * StepsFree against one list of step positions that the whole cast shares. Steps are created on
 * every client through the Rift_IcePlatform RPC. FloorFreeze is internal, and the landing quake
 * skill reuses it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Extensions;
using Jotunn.Managers;
using Jotunn.Utils;
using Rift.Arena;
using Rift.Config;
using UnityEngine;
using UnityEngine.UI;

namespace Rift.Boss.Skills
{
    // Raises rows of rising ice steps across the arena, then freezes the floor so players
    // have to stand on the steps.
    internal static class IcePlatformSkill
    {
        // A set is a row of steps, each one taller than the last. Sets are placed near a
        // player where possible, otherwise anywhere inside the arena.
        internal static IEnumerator Run(BossPhaseController owner, Character boss,
            Dictionary<string, object> p)
        {
            int sets = RiftJson.GetInt(p, "sets", 2);
            // Steps are clamped to at least one. Sets are not clamped, so a value of zero or less
            // raises no rows, which also skips the freeze.
            int steps = Mathf.Max(1, RiftJson.GetInt(p, "steps", 3));
            float height = (float)RiftJson.GetNum(p, "stepHeight", 1.2);
            float radius = (float)RiftJson.GetNum(p, "radius", 2.0);
            float stepGap = (float)RiftJson.GetNum(p, "stepGap", 3.2);
            float lifetime = (float)RiftJson.GetNum(p, "lifetime", 30);
            float repeat = (float)RiftJson.GetNum(p, "repeatInterval", 35);
            float minPlayerDistance = (float)RiftJson.GetNum(p, "minPlayerDistance", 3.0);
            float edgeMargin = (float)RiftJson.GetNum(p, "edgeMargin", 8.0);
            int tries = RiftJson.GetInt(p, "placementTries", 16);
            float nearMin = (float)RiftJson.GetNum(p, "nearMin", 4.0);
            float nearMax = (float)RiftJson.GetNum(p, "nearMax", 7.0);
            double stopAt = RiftJson.GetNum(p, "stopAtHpPercent", 0);
            float warning = (float)RiftJson.GetNum(p, "freezeMoveSeconds", 4.0);
            float freezeSeconds = (float)RiftJson.GetNum(p, "freezeSeconds", 2.0);
            float freezeSafeHeight = (float)RiftJson.GetNum(p, "freezeSafeHeight", 1.0);
            while (true)
            {
                // With the default stopAt of 0, the health check only ends the loop once health
                // reaches zero. Otherwise the boss has to fall to or below that value.
                if (boss == null || boss.IsDead() || boss.GetHealthPercentage() <= stopAt) yield break;
                ZNetView nview = boss.GetComponent<ZNetView>();
                // Only the owner of the boss's network view drives the skill, so the RPCs go out
                // once. Losing ownership ends the coroutine and does not pause it.
                if (nview == null || !nview.IsOwner()) yield break;
                ArenaLifecycleComponent arena = MountainSkillCommon.FindArena(boss.transform.position);
                // Without an arena the loop polls once a second. It does not taunt, and it does
                // not wait the full repeat interval.
                if (arena == null) { yield return new WaitForSeconds(1f); continue; }
                SwampSkillCommon.Taunt(boss, "rift_taunt_platform");
                // Shared by all sets of this cast, so later sets keep clear of earlier steps.
                List<Vector3> all = new List<Vector3>();
                Vector3 center = arena.transform.position;
                // This caps the start of a fallback row, so that a row of any heading ends within
                // FloorRadius - edgeMargin. For example, radius 30, margin 8, three steps 3.2
                // apart: 30 - 8 - 6.4 = 15.6. A negative result is clamped to 0 in TryPlaceSet,
                // which pins the start to the centre.
                float inner = arena.FloorRadius - edgeMargin - (steps - 1) * stepGap; // set centre
                // This caps every step of a player-anchored row so that the step's disc stays on
                // the floor. For example, 30 - 2 - 1 = 27.
                float outer = arena.FloorRadius - radius - 1f;                         // whole steps inside
                // Players more than 2 m past the floor edge are dropped, so no row is anchored on
                // someone outside the arena.
                List<Player> targets = MountainSkillCommon.Targets(boss, arena.FloorRadius * 2f + 10f, 0f);
                targets.RemoveAll(pl => SwampSkillCommon.Horizontal(pl.transform.position, center) >
                    arena.FloorRadius + 2f);
                for (int i = 0; i < sets; i++)
                {
                    // Sets cycle through the targets. With two sets and one player, both rows are
                    // tried near that same player.
                    Player anchor = targets.Count > 0 ? targets[i % targets.Count] : null;
                    Vector3 start = center;
                    Vector3 dir = Vector3.forward;
                    // When there is no anchor, TryPlaceNear is not called. When it fails,
                    // TryPlaceSet overwrites start and dir.
                    bool placed = anchor != null &&
                        TryPlaceNear(anchor, center, outer, steps, stepGap, radius,
                            minPlayerDistance, nearMin, nearMax, tries, all, out start, out dir);
                    // When both placements fail, this set raises nothing and the loop moves on to
                    // the next set.
                    if (!placed && !TryPlaceSet(center, inner, steps, stepGap, radius,
                            minPlayerDistance, tries, all, out start, out dir)) continue;
                    for (int s = 0; s < steps; s++)
                    {
                        // Each step is recorded in all before the next set is placed, so later
                        // rows avoid it. With a height of 1.2 the steps rise to 1.2, 2.4 and 3.6.
                        Vector3 pos = start + dir * (s * stepGap);
                        all.Add(pos);
                        nview.InvokeRPC(ZNetView.Everybody, "Rift_IcePlatform", pos, radius,
                            height * (s + 1), lifetime);
                    }
                }
                float tookMaterialising = 0f;
                if (freezeSeconds > 0f && all.Count > 0)
                {
                    // The freeze warning lasts 2.2 s plus freezeMoveSeconds, which gives 6.2 s
                    // with the defaults. That time is then taken off the repeat wait.
                    tookMaterialising = 2.2f + warning;
                    yield return FloorFreeze(owner, boss, nview, arena, tookMaterialising,
                        freezeSeconds, freezeSafeHeight, true);
                }
                // With the defaults this waits 35 - 6.2 = 28.8 s. The wait never falls below 1 s.
                yield return new WaitForSeconds(Mathf.Max(1f, repeat - tookMaterialising));
            }
        }

        // Floor freeze: an optional ground warning over the arena, then the freeze event,
        // which spares anyone standing at least safeHeight above the floor.
        internal static IEnumerator FloorFreeze(BossPhaseController owner, Character boss,
            ZNetView nview, ArenaLifecycleComponent arena, float warning, float freezeSeconds,
            float safeHeight, bool showWarning)
        {
            if (arena == null || freezeSeconds <= 0f) yield break;
            // Seekers are held off for the warning, the freeze and one spare second. From the ice
            // platform cast that is 6.2 + 2 + 1 = 9.2 s.
            owner.SuppressSeekers(warning + freezeSeconds + 1f);
            Vector3 center = arena.transform.position;
            if (showWarning)
                nview.InvokeRPC(ZNetView.Everybody, "Rift_MtnEvt", 0, 30, center, warning);
            yield return new WaitForSeconds(warning);
            // The boss can die during the warning, and then no freeze is sent.
            if (boss == null || boss.IsDead() || arena == null) yield break;
            // The safe height travels as an integer in hundredths, so 1.0 m becomes 100. The
            // method returns straight after sending, without waiting freezeSeconds.
            nview.InvokeRPC(ZNetView.Everybody, "Rift_MtnEvt", Mathf.RoundToInt(safeHeight * 100f),
                31, center, freezeSeconds);
        }

        // Starts a row a few metres from the anchor player, leading roughly away from them,
        // with every step inside stepLimit and clear of players and other steps.
        internal static bool TryPlaceNear(Player anchor, Vector3 center, float stepLimit,
            int steps, float stepGap, float radius, float minPlayerDistance,
            float nearMin, float nearMax, int tries,
            List<Vector3> placed, out Vector3 start, out Vector3 dir)
        {
            start = center;
            dir = Vector3.forward;
            Vector3 player = anchor.transform.position;
            // The near placement gets twice the tries, which is 32 with the default 16.
            for (int i = 0; i < Mathf.Max(1, tries) * 2; i++)
            {
                float angle = UnityEngine.Random.value * Mathf.PI * 2f;
                Vector3 outward = new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle));
                // The start is flattened to the arena centre's height, so every step rises from
                // the floor level and not from the player's feet.
                Vector3 near = new Vector3(player.x, center.y, player.z) +
                    outward * UnityEngine.Random.Range(nearMin, nearMax);
                // The row runs outward, turned up to 40 degrees either way.
                Vector3 d = Quaternion.Euler(0f, UnityEngine.Random.Range(-40f, 40f), 0f) * outward;
                if (!StepsFree(near, d, center, stepLimit, steps, stepGap, radius,
                        minPlayerDistance, placed)) continue;
                start = near;
                dir = d;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Accepts a row only when each step is within stepLimit of the centre, at least radius +
        /// minPlayerDistance (5 m by default) from every player, and at least radius * 2 + 1 (5 m)
        /// from each step already placed. The candidate's own steps are not in placed yet, so steps
        /// 3.2 m apart in one row never rule each other out.
        /// </summary>
        private static bool StepsFree(Vector3 start, Vector3 dir, Vector3 center, float stepLimit,
            int steps, float stepGap, float radius, float minPlayerDistance, List<Vector3> placed)
        {
            for (int s = 0; s < steps; s++)
            {
                Vector3 p = start + dir * (s * stepGap);
                if (SwampSkillCommon.Horizontal(p, center) > stepLimit) return false;
                foreach (Player pl in Player.GetAllPlayers())
                    if (pl != null && SwampSkillCommon.Horizontal(
                        pl.transform.position, p) < radius + minPlayerDistance) return false;
                // Keep clear of steps already placed.
                foreach (Vector3 other in placed)
                    if (SwampSkillCommon.Horizontal(other, p) < radius * 2f + 1f) return false;
            }
            return true;
        }

        // Fallback: a row starting anywhere within limit of the centre.
        private static bool TryPlaceSet(Vector3 center, float limit,
            int steps, float stepGap, float radius, float minPlayerDistance, int tries,
            List<Vector3> placed, out Vector3 start, out Vector3 dir)
        {
            start = center;
            dir = Vector3.forward;
            for (int i = 0; i < Mathf.Max(1, tries); i++)
            {
                // Scaling the unit circle by the clamped limit keeps the start within inner of the
                // centre.
                Vector2 c = UnityEngine.Random.insideUnitCircle * Mathf.Max(0f, limit);
                Vector3 startCandidate = new Vector3(center.x + c.x, center.y, center.z + c.y);
                float angle = UnityEngine.Random.value * Mathf.PI * 2f;
                Vector3 d = new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle));
                // Passing float.MaxValue turns off the per-step cap here, because inner already
                // reserves (steps - 1) * stepGap for the row's length.
                if (!StepsFree(startCandidate, d, center, float.MaxValue, steps, stepGap,
                        radius, minPlayerDistance, placed)) continue;
                start = startCandidate;
                dir = d;
                return true;
            }
            return false;
        }
    }
}
