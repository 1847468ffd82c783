/*
 * Builds the boss's role-selection step, in which players claim tank, dealer or healer roles by
 * standing in ground zones arranged around the boss. RoleCfg reads the zone layout, timings and
 * per-role caps from phase parameters. MistRoleLayout turns those slots into world positions and
 * checks the spacing. MistRoleOccupancy follows which zone each player stands in and for how long,
 * and Run drives the whole step as a coroutine. The progress state is written to the boss ZDO
 * before and after assignment, so a later run can resume the same rotation and start time, or
 * restore finished roles.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using static System.Math;
using Rift.Arena;
using Rift.Config;
using Rift.Session;
using Rift.VFX;
using UnityEngine;

namespace Rift.Boss.Skills
{
    /// <summary>
    /// Configuration for the role step, read once from the phase parameter dictionary; each value
    /// falls back to its default when the key is absent.
    /// </summary>
    internal sealed class RoleCfg
    {
        internal readonly float ZoneRadius;
        internal readonly float ZoneHeight;
        internal readonly float MinBossGap;
        internal readonly float MinZoneGap;
        internal readonly float EdgeMargin;
        internal readonly float RiseSeconds;
        internal readonly float SelectSeconds;
        internal readonly float HoldSeconds;
        internal readonly float ConfirmSeconds;
        internal readonly float TickSeconds;
        internal readonly int TankCap;
        internal readonly int HealerCap;
        internal readonly int DealerCap;
        internal readonly bool SoloSkip;
        internal readonly bool Vote;
        internal readonly string LateJoin;
        /// <summary>
        /// Zone slots in listed order; a slot's index is its identity for occupancy and cap checks
        /// elsewhere.
        /// </summary>
        internal readonly List<RoleSlotCfg> Slots = new List<RoleSlotCfg>();

        internal RoleCfg() : this(null) { }

        internal RoleCfg(Dictionary<string, object> p)
        {
            // Entries that are not objects, or whose role is not one of the three known names, are
            // dropped silently.
            foreach (object it in RiftJson.GetArr(p, "roleSlots"))
            {
                Dictionary<string, object> d = it as Dictionary<string, object>;
                if (d == null) continue;
                string role = RiftJson.GetStr(d, "role", "");
                if (MistRoleLayout.RoleCode(role) == 0) continue;
                Slots.Add(new RoleSlotCfg(role, RiftJson.GetStr(d, "emblem", ""),
                    RiftJson.GetNum(d, "angleDeg", 0.0), RiftJson.GetNum(d, "radius", 0.0)));
            }
            // Only when no configured entry survives does the built-in six-slot ring apply, so one
            // valid entry replaces the whole default set.
            if (Slots.Count == 0) Slots.AddRange(DefaultSlots());
            ZoneRadius = (float)RiftJson.GetNum(p, "roleZoneRadius", 2.5);
            ZoneHeight = (float)RiftJson.GetNum(p, "roleZoneHeight", 1.0);
            MinBossGap = (float)RiftJson.GetNum(p, "roleMinBossGap", 8.0);
            MinZoneGap = (float)RiftJson.GetNum(p, "roleMinZoneGap", 7.0);
            EdgeMargin = (float)RiftJson.GetNum(p, "roleEdgeMargin", 3.0);
            RiseSeconds = (float)RiftJson.GetNum(p, "roleRiseSeconds", 1.5);
            SelectSeconds = (float)RiftJson.GetNum(p, "roleSelectSeconds", 15.0);
            HoldSeconds = (float)RiftJson.GetNum(p, "roleHoldSeconds", 1.5);
            ConfirmSeconds = (float)RiftJson.GetNum(p, "roleConfirmSeconds", 1.5);
            TickSeconds = (float)RiftJson.GetNum(p, "roleTickSeconds", 0.2);
            TankCap = RiftJson.GetInt(p, "roleTankCap", 1);
            HealerCap = RiftJson.GetInt(p, "roleHealerCap", 2);
            DealerCap = RiftJson.GetInt(p, "roleDealerCap", 3);
            SoloSkip = RiftJson.GetBool(p, "roleSoloSkip", true);
            Vote = RiftJson.GetBool(p, "roleVote", false);
            LateJoin = RiftJson.GetStr(p, "roleLateJoin", "dps");
        }

        /// <summary>
        /// Angles are degrees offset from the layout's base yaw, and radii are distances from the
        /// boss. With the default 2.5 zone radius, the tank at 8.5 clears the 8 boss gap, and the
        /// tank and the 0° dealer at 15.5 are exactly 7 apart, which meets the 7 zone gap only
        /// because Validate allows a small tolerance.
        /// </summary>
        internal static RoleSlotCfg[] DefaultSlots()
        {
            return new[]
            {
                new RoleSlotCfg("tank", "shield", 0, 8.5), new RoleSlotCfg("dealer", "sword", -75, 12),
                new RoleSlotCfg("dealer", "bow", 75, 12), new RoleSlotCfg("dealer", "staff", 0, 15.5),
                new RoleSlotCfg("healer", "cross", -45, 15.5), new RoleSlotCfg("healer", "cross", 45, 15.5)
            };
        }

        /// <summary>
        /// Maps a role code (1 tank, 2 dealer, 4 healer) to its cap; any other code gets 0, so its
        /// slots are never counted as fillable.
        /// </summary>
        internal int Cap(int role)
        {
            return role == 1 ? TankCap
                : role == 2 ? DealerCap
                : role == 4 ? HealerCap : 0;
        }
    }

    /// <summary>
    /// Result of a layout check. The minimum fields start at double.MaxValue so the first measured
    /// distance always replaces them.
    /// </summary>
    internal sealed class RoleLayoutReport
    {
        internal double MaxEdgeExtent;
        internal bool BossGapViolated;
        internal bool ZoneGapViolated;
        internal bool EdgeViolated;
        internal readonly List<string> Violations = new List<string>();
        internal double MinBossDistance = double.MaxValue;
        internal double MinZoneGap = double.MaxValue;
        internal bool Ok { get { return Violations.Count == 0; } }
    }

    internal static class MistRoleLayout
    {
        /// <summary>
        /// Slack used in the gap and edge comparisons, so layouts that sit exactly on a limit are
        /// not flagged because of floating-point rounding.
        /// </summary>
        internal const double Tolerance = 1e-6;

        internal static int RoleCode(string name)
        {
            switch (name) { case "tank": return 1; case "dealer": return 2; case "healer": return 4; default: return 0; }
        }

        /// <summary>
        /// Places each slot at its radius along base yaw plus its own angle, using X = cx + r·cos
        /// and Z = cz + r·sin. At base yaw 0, a slot at 0° and radius 8.5 lands at (cx+8.5, cz).
        /// </summary>
        internal static RoleSlot[] Slots(RoleCfg cfg, double baseAngleRad, double centerX, double centerZ)
        {
            RoleSlot[] slots = new RoleSlot[cfg.Slots.Count];
            for (int i = 0; i < slots.Length; i++)
            {
                RoleSlotCfg sc = cfg.Slots[i];
                double a = baseAngleRad + sc.AngleDeg * Math.PI / 180.0;
                slots[i] = new RoleSlot { Index = i, Role = sc.Role, Emblem = sc.Emblem,
                    X = centerX + sc.Radius * Math.Cos(a), Z = centerZ + sc.Radius * Math.Sin(a) };
            }
            return slots;
        }

        /// <summary>
        /// Measures the layout around the origin with zero yaw. Distances to the boss and between
        /// slots do not change under rotation or translation, so the result holds for any
        /// placement.
        /// </summary>
        internal static RoleLayoutReport Validate(RoleCfg cfg, double platformRadius)
        {
            RoleLayoutReport rep = new RoleLayoutReport();
            RoleSlot[] slots = Slots(cfg, 0, 0, 0);
            // A zone's outer rim must stay EdgeMargin inside the platform. For a platform of 40
            // and margin 3, rims may reach 37, and the default outermost slot reaches 15.5 + 2.5 =
            // 18.
            double limitEdge = platformRadius - cfg.EdgeMargin;
            for (int i = 0; i < slots.Length; i++)
            {
                double bd = Sqrt(slots[i].X * slots[i].X + slots[i].Z * slots[i].Z);
                if (bd < rep.MinBossDistance) rep.MinBossDistance = bd;
                // Violations are collected rather than thrown, so one report lists every failing
                // slot and pair.
                if (bd < cfg.MinBossGap - Tolerance) { rep.BossGapViolated = true; rep.Violations.Add("slot " + i + " boss distance " + bd.ToString("0.###") + " < " + cfg.MinBossGap); }
                double ext = bd + cfg.ZoneRadius;
                if (ext > rep.MaxEdgeExtent) rep.MaxEdgeExtent = ext;
                if (ext > limitEdge + Tolerance) { rep.EdgeViolated = true; rep.Violations.Add("slot " + i + " edge " + ext.ToString("0.###") + " > " + limitEdge); }
                // Every unordered pair is checked once; six slots give fifteen pairs.
                for (int j = i + 1; j < slots.Length; j++)
                {
                    double dx = slots[i].X - slots[j].X, dz = slots[i].Z - slots[j].Z;
                    double dist = Sqrt(dx * dx + dz * dz);
                    if (dist < rep.MinZoneGap) rep.MinZoneGap = dist;
                    if (dist < cfg.MinZoneGap - Tolerance) { rep.ZoneGapViolated = true; rep.Violations.Add("slots " + i + "-" + j + " gap " + dist.ToString("0.###") + " < " + cfg.MinZoneGap); }
                }
            }
            // With fewer than two slots no pair exists, so the pair minimum is reported as 0
            // instead of staying at double.MaxValue.
            if (slots.Length < 2) rep.MinZoneGap = 0;
            return rep;
        }
    }

    /// <summary>
    /// Player ID plus world position, the only input occupancy needs.
    /// </summary>
    internal struct RoleProbe
    {
        internal long Id;
        internal double X, Y, Z;
        internal RoleProbe(long id, double x, double y, double z) { Id = id; X = x; Y = y; Z = z; }
    }

    /// <summary>
    /// Keeps per-player zone entry times across repeated Evaluate calls, so an instance has to
    /// persist for the whole selection window for dwell times to grow.
    /// </summary>
    internal sealed class MistRoleOccupancy
    {
        private struct Track { internal int Slot; internal long EnterMs; }
        private readonly Dictionary<long, Track> _track = new Dictionary<long, Track>();

        /// <summary>
        /// Returns one entry per probe, in probe order, with the zone index (-1 for none) and the
        /// seconds spent in that zone. Leaving a zone or moving to another one resets the entry
        /// time.
        /// </summary>
        internal List<RolePlayer> Evaluate(IList<RoleProbe> probes, RoleSlot[] slots, double floorY, float radius, float height, long nowMs)
        {
            List<RolePlayer> result = new List<RolePlayer>(probes.Count);
            HashSet<long> seen = new HashSet<long>();
            foreach (RoleProbe p in probes)
            {
                seen.Add(p.Id);
                int s = SlotAt(p, slots, floorY, radius, height);
                Track t;
                if (s < 0) _track.Remove(p.Id);
                else if (!_track.TryGetValue(p.Id, out t) || t.Slot != s) _track[p.Id] = new Track { Slot = s, EnterMs = nowMs };
                // Players outside every zone report a dwell and entry time of 0.
                float dwell = 0f; long enter = 0;
                if (s >= 0) { enter = _track[p.Id].EnterMs; dwell = (nowMs - enter) / 1000f; }
                result.Add(new RolePlayer(p.Id, s, dwell, enter, p.X, p.Z));
            }
            List<long> stale = new List<long>();
            // IDs missing from this call's probes are forgotten, so a player who drops out of the
            // target list and comes back starts timing again.
            foreach (long id in _track.Keys) if (!seen.Contains(id)) stale.Add(id);
            foreach (long id in stale) _track.Remove(id);
            return result;
        }

        /// <summary>
        /// Returns the index of the nearest zone whose centre lies within the radius on the ground
        /// plane, or -1. The probe must also be within height of the floor vertically.
        /// </summary>
        internal static int SlotAt(RoleProbe p, RoleSlot[] slots, double floorY, float radius, float height)
        {
            if (Abs(p.Y - floorY) > height) return -1;
            // Squared distances avoid a square root. With radius 2.5, r² is 6.25, and a probe 1.5
            // and 2 away gives 6.25, which still counts as inside.
            int best = -1; double bestD = double.MaxValue; double r2 = (double)radius * radius;
            for (int s = 0; s < slots.Length; s++)
            {
                double dx = p.X - slots[s].X, dz = p.Z - slots[s].Z;
                double d = dx * dx + dz * dz;
                // The strict less-than keeps the lower index when two zone centres are equally
                // close.
                if (d <= r2 + 1e-9 && d < bestD) { best = s; bestD = d; }
            }
            return best;
        }

        /// <summary>초과자 판정만 수행한다.</summary>
        internal static List<long> OverflowIds(IList<RolePlayer> players, RoleSlot[] slots, RoleCfg cfg)
        {
            // Marks the first Cap(role) slots of each role, in slot order, as fillable. With
            // default caps (tank 1, dealer 3, healer 2) all six default slots qualify, but a
            // dealer cap of 2 would leave the third dealer slot unfillable.
            bool[] vacant = new bool[slots.Length];
            Dictionary<int, int> count = new Dictionary<int, int>();
            for (int s = 0; s < slots.Length; s++)
            {
                int filled; count.TryGetValue(slots[s].Role, out filled);
                if (filled < cfg.Cap(slots[s].Role)) { vacant[s] = true; count[slots[s].Role] = filled + 1; }
            }
            List<RolePlayer> sorted = new List<RolePlayer>(players);
            // Orders by zone entry time and then ID, so the earliest arrival in a slot keeps it
            // whatever order the players were probed in.
            sorted.Sort(delegate(RolePlayer a, RolePlayer b) { int c = a.EnterMs.CompareTo(b.EnterMs); return c != 0 ? c : a.Id.CompareTo(b.Id); });
            bool[] taken = new bool[slots.Length];
            List<long> overflow = new List<long>();
            foreach (RolePlayer rp in sorted)
            {
                if (rp.Slot < 0) continue;                       // 미점유는 초과가 아님
                // Standing in an unfillable slot, or in a slot already taken by an earlier
                // arrival, makes the player overflow.
                if (rp.Slot >= slots.Length || !vacant[rp.Slot] || taken[rp.Slot]) overflow.Add(rp.Id);
                else taken[rp.Slot] = true;
            }
            return overflow;
        }
    }

    internal static class MistRolesSkill
    {
        /// <summary>
        /// ZDO key holding the serialized role state that Run reads on start and SaveZdo writes.
        /// </summary>
        internal const string KeyRoles = "Rift_MistRoles";
        private const int PhaseNumber = 3;
        private const float Tick = 0.2f;
        private const float SoloIntroGap = 4f;
        internal const float SoloIntroSeconds = 12f;

        /// <summary>
        /// The step counts as enabled only when the phase has some mist_roles parameters and the
        /// rolesEnabled flag is not set to false.
        /// </summary>
        internal static bool Enabled(BossPhaseController owner)
        {
            Dictionary<string, object> p = owner.PhaseParams("mist_roles");
            return p.Count > 0 && RiftJson.GetBool(p, "rolesEnabled", true);
        }

        /// <summary>
        /// Coroutine for one role-selection run. It either restores finished roles, handles a lone
        /// player, or runs the rise, selection and confirm stages. Every stage stops early once
        /// MistSkillCommon.CanRun fails.
        /// </summary>
        internal static IEnumerator Run(BossPhaseController owner, Character boss, double stopAtHp, float arenaCheckRadius)
        {
            ZNetView nview = boss != null ? boss.GetComponent<ZNetView>() : null;
            if (nview == null || !nview.IsValid() || !MistSkillCommon.CanRun(boss, stopAtHp)) yield break;
            RoleCfg cfg = new RoleCfg(owner.PhaseParams("mist_roles"));
            MistAscentState st = owner.Ascent;
            ArenaLifecycleComponent arena = MountainSkillCommon.FindArena(boss.transform.position);
            // Uses the ascent centre while an ascent is active, otherwise the arena, otherwise the
            // boss's own position.
            Vector3 center = st.State != MistLevelPhase.Idle ? st.Center : (arena != null ? arena.transform.position : boss.transform.position);
            float floorY = MistLevel.BaseY(owner, arena, boss);

            RoleParsed parsed;
            if (!MistRoleState.TryParse(nview.GetZDO().GetString(KeyRoles, ""), out parsed)) parsed = null;

            // State 2 marks completed assignment; roles are restored against the players currently
            // present, and the marks are sent again instead of selecting again.
            if (parsed != null && parsed.State == 2)
            {
                RestoreRoles(owner, MistRoleState.Restore(parsed, LiveIds()));
                // Sends the same event a fresh assignment sends, but with value 1 instead of 0.
                MistSkillCommon.Evt(nview, 0, 104, center, 1f);
                SendMarks(nview, owner.Roles, center);
                yield break;
            }

            List<Player> players = Targets(boss, arena, arenaCheckRadius);
            if (players.Count == 0) yield break;           // 플레이어 없으면 현재 시각을 시작 시각으로 확정하지 않는다
            long nowMs = PlainsSkillCommon.NowMs();

            // A lone player skips zones entirely unless voting is on. Assign is given an empty
            // slot array, and the saved state uses yaw 0.
            if (players.Count == 1 && cfg.SoloSkip && !cfg.Vote)
            {
                List<RolePlayer> sole = new List<RolePlayer>();
                sole.Add(new RolePlayer(players[0].GetPlayerID(), -1, 0, 0, players[0].transform.position.x, players[0].transform.position.z));
                SetRoles(owner, MistRoleAssign.Assign(sole, new RoleSlot[0], cfg), 0, nowMs);
                SaveZdo(nview, owner.Roles);
                MistSkillCommon.Evt(nview, 6, 95, center, 0f);
                // The intro messages run as a separate coroutine on the owner, so this run ends at
                // once.
                owner.StartCoroutine(SoloIntro(nview, boss, stopAtHp, center));
                yield break;
            }

            // A saved state that is not yet complete keeps its yaw and start time, so the zones
            // reappear in the same places and the timer continues.
            float yawDeg = parsed != null ? parsed.YawDeg : MistEggFieldSkill.TakeRoleYaw(UnityEngine.Random.Range(0f, 360f));
            long startMs = parsed != null ? parsed.StartMs : nowMs;
            double yawRad = yawDeg * Math.PI / 180.0;
            RoleSlot[] slots = MistRoleLayout.Slots(cfg, yawRad, center.x, center.z);
            RoleLayoutReport lay = MistRoleLayout.Validate(cfg, st.DeckBuilt ? st.DeckOuter : (arena != null ? arena.FloorRadius : 40f));
            // A layout that breaks the spacing rules is only logged; the configured positions are
            // still used.
            if (!lay.Ok) Plugin.Log.LogWarning("[Rift] 역할 자리 배치가 설계 조건을 벗어남(설정값 그대로 사용): " + string.Join("; ", lay.Violations.ToArray()));
            // Horizontal unit vector along the base yaw, which points at any slot with a 0° offset
            // (the default tank slot).
            Vector3 look = new Vector3((float)Cos(yawRad), 0f, (float)Sin(yawRad));

            bool completed = false;
            try
            {
                // State 1 is saved before anything else, so an interrupted run can be resumed with
                // the same yaw and start time.
                owner.Roles.Clear();
                owner.Roles.State = 1;
                owner.Roles.Phase = PhaseNumber;
                owner.Roles.StartMs = startMs;
                owner.Roles.Yaw0 = yawDeg;
                SaveZdo(nview, owner.Roles);

                st.Guard.Pin(owner, boss);
                st.Guard.Refresh(boss);
                // Places the boss 0.3 above the floor at the layout centre, so the zones sit
                // around it.
                MistBossGuard.TeleportTo(boss, new Vector3(center.x, floorY + 0.3f, center.z));
                Face(boss, look);
                if (parsed == null) MistSkillCommon.Taunt(boss, "rift_taunt_roles");

                float elapsed = Mathf.Max(0f, (PlainsSkillCommon.NowMs() - startMs) / 1000f);
                // Selection time left after the rise period. Resumed 5 s after start with rise 1.5
                // and select 15, this gives 15 − 3.5 = 11.5 s. A fresh start with elapsed near 0
                // keeps the full 15.
                float selectLeft = Mathf.Max(0f, cfg.SelectSeconds - Mathf.Max(0f, elapsed - cfg.RiseSeconds));
                // Each zone event carries the slot index and the remaining selection time.
                for (int s = 0; s < slots.Length; s++) MistSkillCommon.Evt(nview, s, 102,
                    new Vector3((float)slots[s].X, floorY, (float)slots[s].Z), selectLeft);

                // On a fresh start this runs 8 ticks of 0.2 s to cover the 1.5 s rise; on a resume
                // past the rise it runs none.
                for (float t = Mathf.Max(0f, elapsed); t < cfg.RiseSeconds; t += Tick)
                {
                    if (!MistSkillCommon.CanRun(boss, stopAtHp)) yield break;
                    Hold(st, boss, look);
                    yield return new WaitForSeconds(Tick);
                }
                if (parsed == null) MistSkillCommon.Evt(nview, 5, 95, center, 0f);

                // A fresh tracker on every run means dwell times restart after a resume.
                MistRoleOccupancy occ = new MistRoleOccupancy();
                HashSet<long> notified = new HashSet<long>();
                players = Targets(boss, arena, arenaCheckRadius);
                // Evaluated once before the loop, so current holds a value even when no selection
                // time is left and the loop body never runs.
                List<RolePlayer> current = occ.Evaluate(Probes(players), slots, floorY, cfg.ZoneRadius, cfg.ZoneHeight, PlainsSkillCommon.NowMs());
                float t0 = Time.time;
                // Measured with Time.time from the loop's own start, while selectLeft was worked
                // out from the saved wall-clock start.
                while (Time.time - t0 < selectLeft)
                {
                    if (!MistSkillCommon.CanRun(boss, stopAtHp)) yield break;
                    Hold(st, boss, look);
                    players = Targets(boss, arena, arenaCheckRadius);
                    current = occ.Evaluate(Probes(players), slots, floorY, cfg.ZoneRadius, cfg.ZoneHeight, PlainsSkillCommon.NowMs());
                    bool ready = cfg.Vote ? MistRoleVote.AllReady(current, cfg.HoldSeconds) : MistRoleAssign.AllReady(current, slots, cfg);
                    if (ready) break;
                    // Overflow warnings are sent only in slot mode; voting has no caps to exceed.
                    if (!cfg.Vote) NotifyOverflow(nview, current, slots, cfg, notified, center);
                    yield return new WaitForSeconds(Tick);
                }
                if (!MistSkillCommon.CanRun(boss, stopAtHp)) yield break;

                RoleAssignResult result;
                if (cfg.Vote)
                {
                    // The random function supplies an index below n, which Pick uses to choose
                    // among the candidates.
                    int chosen = MistRoleVote.Pick(current, slots, n => UnityEngine.Random.Range(0, n));
                    result = MistRoleVote.AssignAll(current, chosen);
                    Plugin.Log.LogInfo("[Rift] 안개 4페이즈 역할 투표: 참여 " + current.Count + "명, 뽑힌 역할 " + chosen);
                }
                else result = MistRoleAssign.Assign(current, slots, cfg);
                // Stored with the original start time and yaw, then saved at state 2, so any later
                // run takes the restore branch.
                SetRoles(owner, result, yawDeg, startMs);
                SaveZdo(nview, owner.Roles);
                SendMarks(nview, owner.Roles, center);
                MistSkillCommon.Evt(nview, 0, 104, center, 0f);

                // Holds the boss in place a little longer after assignment before the run counts
                // as completed.
                for (float t = 0f; t < cfg.ConfirmSeconds; t += Tick)
                {
                    if (!MistSkillCommon.CanRun(boss, stopAtHp)) yield break;
                    Hold(st, boss, look);
                    yield return new WaitForSeconds(Tick);
                }
                completed = true;
            }
            finally
            {
                // Also runs when a CanRun failure exits the coroutine with yield break, so the
                // boss guard is always released on those paths.
                st.Guard.Unpin(owner, boss);
                st.Guard.Release(boss);
                // Sent only when the run stopped before the confirm stage ended; the saved state
                // is left at 1 in that case.
                if (!completed) MistSkillCommon.Evt(nview, 0, 129, center, 0f);
            }
        }

        /// <summary>
        /// Sends messages 7 and 8 four seconds apart, about 4 s and 8 s after the solo start, and
        /// stops early if the boss can no longer run skills.
        /// </summary>
        private static IEnumerator SoloIntro(ZNetView nview, Character boss, double stopAtHp, Vector3 center)
        {
            for (int id = 7; id <= 8; id++)
            {
                yield return new WaitForSeconds(SoloIntroGap);
                if (!MistSkillCommon.CanRun(boss, stopAtHp)) yield break;
                MistSkillCommon.Evt(nview, id, 95, center, 0f);
            }
        }

        /// <summary>
        /// Called every tick, so the guard stays refreshed and the boss keeps facing the layout yaw
        /// during every stage.
        /// </summary>
        private static void Hold(MistAscentState st, Character boss, Vector3 look)
        {
            st.Guard.Refresh(boss);
            Face(boss, look);
        }

        /// <summary>
        /// Sets both the transform rotation and the character's look direction, so the two agree.
        /// </summary>
        private static void Face(Character boss, Vector3 look)
        {
            if (boss == null) return;
            boss.transform.rotation = Quaternion.LookRotation(look, Vector3.up);
            boss.SetLookDir(look, 0f);
        }

        /// <summary>관전자는 투표권/자리에서 제외.</summary>
        internal static List<Player> Targets(Character boss, ArenaLifecycleComponent arena, float arenaCheckRadius)
        {
            List<Player> alive = MistSkillCommon.ArenaPlayers(boss, arena, arenaCheckRadius);
            alive.RemoveAll(delegate(Player pl) { return SpectateController.IsSpectator(pl); });
            return alive;
        }

        private static List<RoleProbe> Probes(List<Player> players)
        {
            List<RoleProbe> probes = new List<RoleProbe>(players.Count);
            foreach (Player pl in players) { Vector3 v = pl.transform.position; probes.Add(new RoleProbe(pl.GetPlayerID(), v.x, v.y, v.z)); }
            return probes;
        }

        /// <summary>
        /// Every non-null player in the world, not only those in the arena, is passed to restore.
        /// </summary>
        private static List<long> LiveIds()
        {
            List<long> ids = new List<long>();
            foreach (Player pl in Player.GetAllPlayers()) if (pl != null) ids.Add(pl.GetPlayerID());
            return ids;
        }

        /// <summary>
        /// Warns each overflowing player once. The event carries the negative role code of the slot
        /// they are standing in.
        /// </summary>
        private static void NotifyOverflow(ZNetView nview, List<RolePlayer> current, RoleSlot[] slots, RoleCfg cfg, HashSet<long> notified, Vector3 center)
        {
            List<long> overflow = MistRoleOccupancy.OverflowIds(current, slots, cfg);
            // Dropping IDs that no longer overflow means a later overflow by the same player is
            // announced again.
            notified.IntersectWith(overflow);                 // 재진입(나갔다 돌아옴)은 다시 알림
            foreach (RolePlayer rp in current)
            {
                if (!overflow.Contains(rp.Id) || !notified.Add(rp.Id)) continue;
                MistSkillCommon.Evt(nview, MistRoleLogic.PlayerHash(rp.Id), 103, center, -(float)slots[rp.Slot].Role);
            }
        }

        /// <summary>
        /// Sends each assigned role at its player's current position, or at the layout centre when
        /// that player is not found.
        /// </summary>
        private static void SendMarks(ZNetView nview, MistRoleState state, Vector3 center)
        {
            foreach (KeyValuePair<long, int> kv in state.Roles)
            {
                Vector3 pos = center;
                foreach (Player pl in Player.GetAllPlayers())
                    if (pl != null && pl.GetPlayerID() == kv.Key) { pos = pl.transform.position; break; }
                MistSkillCommon.Evt(nview, MistRoleLogic.PlayerHash(kv.Key), 103, pos, kv.Value);
            }
        }

        /// <summary>
        /// Rebuilds the shared role state from an assignment result and marks it complete (state 2)
        /// for this phase.
        /// </summary>
        private static void SetRoles(BossPhaseController owner, RoleAssignResult r, float yawDeg, long startMs)
        {
            MistRoleState st = owner.Roles;
            st.Clear();
            foreach (KeyValuePair<long, int> kv in r.Roles) st.Roles[kv.Key] = kv.Value;
            foreach (KeyValuePair<long, int> kv in r.Zones) st.Zones[kv.Key] = kv.Value;
            st.State = 2;
            st.Phase = PhaseNumber;
            st.StartMs = startMs;
            st.Yaw0 = yawDeg;
        }

        /// <summary>
        /// Copies a restored state field by field, keeping its saved state and phase values rather
        /// than forcing them.
        /// </summary>
        private static void RestoreRoles(BossPhaseController owner, MistRoleState restored)
        {
            MistRoleState st = owner.Roles;
            st.Clear();
            foreach (KeyValuePair<long, int> kv in restored.Roles) st.Roles[kv.Key] = kv.Value;
            foreach (KeyValuePair<long, int> kv in restored.Zones) st.Zones[kv.Key] = kv.Value;
            st.State = restored.State;
            st.Phase = restored.Phase;
            st.StartMs = restored.StartMs;
            st.Yaw0 = restored.Yaw0;
        }

        /// <summary>
        /// Only the ZDO owner writes; on other clients the call does nothing.
        /// </summary>
        internal static void SaveZdo(ZNetView nview, MistRoleState state)
        {
            ZDO z = nview != null && nview.IsValid() ? nview.GetZDO() : null;
            if (z == null || !nview.IsOwner()) return;
            z.Set(KeyRoles, state.Serialize());
        }

        /// <summary>
        /// Writes an empty value over the key, under the same owner-only rule as SaveZdo.
        /// </summary>
        internal static void ClearZdo(ZNetView nview)
        {
            ZDO z = nview != null && nview.IsValid() ? nview.GetZDO() : null;
            if (z == null || !nview.IsOwner()) return;
            z.Set(KeyRoles, "");
        }
    }

    internal static class MistRoleStartTable
    {
        /// <summary>
        /// Player counts below 1 are treated as 1. From 6 players upward seekers grow by one per
        /// player while the other two stay fixed; 7 players give 6 seekers, 3 gjalls and 2 brutes.
        /// </summary>
        internal static void Counts(int players, out int seekers, out int gjalls, out int brutes)
        {
            int p = Max(1, players);
            switch (p)
            {
                case 1: seekers = 1; gjalls = 1; brutes = 0; break;
                case 2: seekers = 1; gjalls = 1; brutes = 2; break;
                case 3: seekers = 2; gjalls = 2; brutes = 1; break;
                case 4: seekers = 3; gjalls = 2; brutes = 2; break;
                case 5: seekers = 4; gjalls = 3; brutes = 2; break;
                default: seekers = 5 + (p - 6); gjalls = 3; brutes = 2; break;
            }
        }

        /// <summary>
        /// Per-player count times players, with negatives clamped to 0 and players to at least 1.
        /// The total is capped only when max is positive: 4 players at 3 each with max 10 give 12,
        /// capped to 10.
        /// </summary>
        internal static int CycleEggCount(int players, int perPlayer, int max)
        {
            int n = Max(0, perPlayer) * Max(1, players);
            return max > 0 ? Min(n, max) : n;
        }
    }

    /// <summary>
    /// Fields read back from the saved role string: phase, state (2 means complete), start time and
    /// yaw, plus per-player entries.
    /// </summary>
    internal sealed class RoleParsed
    {
        internal int Phase;
        internal int State;
        internal long StartMs;
        internal float YawDeg;
        internal readonly List<RoleParsedEntry> Entries = new List<RoleParsedEntry>();
    }
}
