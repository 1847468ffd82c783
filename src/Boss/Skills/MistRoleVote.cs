using System;
using System.Collections.Generic;
using UnityEngine;
using Rift.VFX;

namespace Rift.Boss.Skills
{
    // The role-select table — candidate roles, tie-break + random fallback, the all-ready rule —
    // and the role mechanics' numbers. Randomness only comes through an injected `rng`.
    internal static class MistRoleVote
    {
        // Role codes as the battle and the coach name them.
        internal const int Tank = MistRoleLogic.Tank, Dealer = MistRoleLogic.Dps, Healer = MistRoleLogic.Healer;

        internal static List<int> Candidates(RoleSlot[] slots)
        {
            List<int> list = new List<int>();
            if (slots != null)
                foreach (RoleSlot s in slots) if (MistRoleLogic.IsMarkRole(s.Role) && !list.Contains(s.Role)) list.Add(s.Role);
            // When no slot offers a mark role, the fallback candidates are 1, 2 and 4.
            if (list.Count == 0) { list.Add(1); list.Add(2); list.Add(4); }
            // Sorting keeps the order stable, so a given rng index always maps to the same role
            // for the same slots.
            list.Sort();
            return list;
        }

        // A player not standing on a slot votes for nobody.
        internal static Dictionary<int, int> Tally(IList<RolePlayer> players, RoleSlot[] slots)
        {
            Dictionary<int, int> tally = new Dictionary<int, int>();
            if (players == null || slots == null) return tally;
            foreach (RolePlayer p in players)
            {
                // Votes can also count roles outside the candidate set. Pick only reads the
                // candidates.
                if (p.Slot < 0 || p.Slot >= slots.Length) continue;
                int role = slots[p.Slot].Role;
                int c;
                tally.TryGetValue(role, out c);
                tally[role] = c + 1;
            }
            return tally;
        }

        // Strict count winner over the candidate set; a tie OR nobody voting draws at random —
        // the same path, with `rng` handed the number of tied roles.
        internal static int Pick(IList<RolePlayer> players, RoleSlot[] slots, Func<int, int> rng)
        {
            Dictionary<int, int> tally = Tally(players, slots);
            List<int> cands = Candidates(slots);
            // best starts at 0, so with no votes every candidate ties at 0 and goes to the draw.
            int best = 0;
            foreach (int c in cands) { int v; tally.TryGetValue(c, out v); if (v > best) best = v; }
            List<int> tied = new List<int>();
            foreach (int c in cands) { int v; tally.TryGetValue(c, out v); if (v == best) tied.Add(c); }
            if (tied.Count == 1) return tied[0];
            // Without an rng the lowest tied role wins. Out-of-range rng results are clamped into
            // the tied list.
            int i = rng != null ? rng(tied.Count) : 0;
            return tied[Math.Max(0, Math.Min(tied.Count - 1, i))];
        }

        internal static bool AllReady(IList<RolePlayer> players, float holdSeconds)
        {
            if (players == null || players.Count == 0) return false;
            // Every player must stand on a slot and have held it at least holdSeconds.
            foreach (RolePlayer p in players) if (p.Slot < 0 || p.HoldSeconds < holdSeconds) return false;
            return true;
        }

        // Every participant gets the same role and no zone, returned as plain data.
        internal static RoleAssignResult AssignAll(IList<RolePlayer> players, int role)
        {
            RoleAssignResult r = new RoleAssignResult();
            if (players == null) return r;
            foreach (RolePlayer p in players) { r.Roles[p.Id] = role; r.Zones[p.Id] = -1; }
            return r;
        }

        // baseCount + perPlayer * players, or soloCount for a single player; minimum one.
        internal static int ShieldLightCount(int players, int soloCount, int baseCount, int perPlayer) =>
            players <= 1 ? Math.Max(1, soloCount) : Math.Max(1, baseCount + perPlayer * players);

        // Evenly spaced waves across the judging window, e.g. extra=1 lands at the middle.
        internal static double[] ExtraWaveTimes(double judgeStart, double limit, int extra)
        {
            int n = Math.Max(0, extra);
            double[] t = new double[n];
            // E.g. judgeStart 10, limit 30, extra 2 gives waves at 20 and 30. A negative extra
            // gives no waves.
            for (int i = 0; i < n; i++) t[i] = judgeStart + limit * (i + 1) / (n + 1);
            return t;
        }

        // health ratio minus the target ratio, floored at 0.
        internal static float HealerStartHitPercent(double healthRatio, double targetRatio) =>
            (float)Math.Max(0.0, healthRatio - Math.Max(0.0, targetRatio));

        internal static float HealerWaveHitPercent(bool startWave, double healthRatio, double targetRatio,
                                                   double pulsePercent) =>
            startWave ? HealerStartHitPercent(healthRatio, targetRatio) : (float)Math.Max(0.0, pulsePercent);

        // The first assigned role, or 0 when no role is assigned.
        internal static int Chosen(MistRoleState state)
        {
            if (state == null) return 0;
            // "First" means first in Dictionary enumeration order.
            foreach (int r in state.Roles.Values) return r;
            return 0;
        }
    }
}
