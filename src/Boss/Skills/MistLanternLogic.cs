using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using Rift.Config;

namespace Rift.Boss.Skills;

/// <summary>
/// Mist lanterns, pure half. No Unity types in this file: positions are (x, z)
/// doubles and the caller supplies a per-client probe list.
/// </summary>
internal sealed class LanternCfg
{
    /// <summary>Vertical pickup window. Smaller than the aura window: a healer
    /// above or below the lantern cannot grab it.</summary>
    internal const double PickHeight = 2.0;

    /// <summary>Vertical window of the lantern's aura.</summary>
    internal const double AuraHeight = 3.0;

    internal readonly float PickRadius;
    internal readonly float AuraRadius;
    internal readonly float DropSeconds;
    internal readonly float CarrierSelfMult;
    internal readonly float SoloSelfMult;
    internal readonly bool PickOnlyHealer;

    internal LanternCfg() : this(null) { }
    internal LanternCfg(Dictionary<string, object> p)
    {
        PickRadius = (float)RiftJson.GetNum(p, "lanternPickRadius", 1.5);
        AuraRadius = (float)RiftJson.GetNum(p, "lanternAuraRadius", 4.0);
        DropSeconds = (float)RiftJson.GetNum(p, "lanternDropSeconds", 15.0);
        CarrierSelfMult = (float)RiftJson.GetNum(p, "carrierSelfHealMult", 0.5);
        SoloSelfMult = (float)RiftJson.GetNum(p, "soloSelfHealMult", 1.0);
        PickOnlyHealer = RiftJson.GetBool(p, "lanternPickOnlyHealer", true);
    }
}

/// <summary>One client's view of a player, handed to the logic by the host.</summary>
internal struct LanternProbe
{
    internal long Id;
    internal int Role;
    internal double X, Y, Z;

    internal LanternProbe(long id, int role, double x, double y, double z)
    {
        Id = id;
        Role = role;
        X = x;
        Y = y;
        Z = z;
    }
}

internal sealed class Lantern
{
    internal int Id;
    internal double X, Y, Z;

    /// <summary>0 = lying on the ground.</summary>
    internal long Holder;

    internal bool Dropped;

    /// <summary>When a dropped lantern wears out; -1 while it is carried.</summary>
    internal double DropUntil = -1;
}

internal sealed class MistLanternState
{
    internal readonly List<Lantern> All = new();
    internal readonly HashSet<long> FirstHealed = new();
    internal readonly Dictionary<long, float> LastHealFx = new();
    internal int NextId = 1;
    internal float AuraRadius = 4f;

    /// <summary>Spawn-generation stamp, bumped on every <see cref="Clear"/>.</summary>
    internal int Gen;

    internal bool Running;
    /// <summary>Mid-round respawn timer.</summary>
    internal float NextRespawn;

    internal void Clear()
    {
        All.Clear();
        FirstHealed.Clear();
        LastHealFx.Clear();
        Gen++;
        Running = false;
        NextId = 1;
        NextRespawn = 0;
    }

    internal Lantern Add(double x, double y, double z)
    {
        var l = new Lantern { Id = NextId++, X = x, Y = y, Z = z };
        All.Add(l);
        return l;
    }

    // ------------------------------------------------------------------
    // Pure decisions.
    // ------------------------------------------------------------------

    /// <summary>
    /// One lantern for a solo player. Without a healer, parties of three or more get
    /// <paramref name="noHealerLarge"/> (at least one), smaller parties one. Otherwise
    /// one lantern per healer, at most two.
    /// </summary>
    internal static int TargetCount(int playerCount, int healerCount, int noHealerLarge = 1)
    {
        // One lantern for a solo player. Examples: 4 players and no healer with noHealerLarge 0
        // gives 1, since Max lifts it to at least one; 3 healers give 2.
        if (playerCount <= 1) return 1;
        // Without a healer, a two-player party always gets one lantern, whatever noHealerLarge
        // says.
        if (healerCount <= 0) return playerCount >= 3 ? Math.Max(1, noHealerLarge) : 1;
        return Math.Min(healerCount, 2);
    }

    internal bool InAura(double x, double y, double z)
    {
        foreach (var l in All)
        {
            // Only a carried lantern has an aura. A lantern lying on the ground heals no one here.
            if (l.Holder == 0) continue;
            var dx = x - l.X;
            var dz = z - l.Z;
            // The horizontal edge and the vertical edge both count as inside.
            if (Math.Sqrt(dx * dx + dz * dz) <= AuraRadius && Math.Abs(y - l.Y) <= LanternCfg.AuraHeight) return true;
        }
        return false;
    }

    /// <summary>
    /// Healer is a bit flag (4), so a role combining several bits can still be a healer.
    /// </summary>
    internal static bool IsHealerRole(int role) => (role & 4) != 0;

    /// <summary>
    /// Only within the reach, and only one lantern per player. With <see cref="LanternCfg.PickOnlyHealer"/>
    /// a fresh lantern goes to a healer, or to anyone when no healer is present; a dropped
    /// lantern may be taken by anyone so it is not wasted.
    /// </summary>
    internal static bool CanPick(int role, bool anyHealerPresent, bool lanternDropped,
        bool holdsAlready, double dxz, double dy, LanternCfg cfg)
    {
        // The reach and one-lantern-per-player checks come before any role rule, so the fallback
        // below can never give a second lantern or reach further.
        if (holdsAlready || dxz > cfg.PickRadius || Math.Abs(dy) > LanternCfg.PickHeight) return false;
        if (lanternDropped || !cfg.PickOnlyHealer) return true;        // the fairness fallback
        return IsHealerRole(role) || !anyHealerPresent;
    }

    /// <summary>A carrier helps others and a bit of themselves; a solo player gets the solo factor.</summary>
    internal static float SelfMult(int role, LanternCfg cfg) =>
        role == 7 ? cfg.SoloSelfMult : cfg.CarrierSelfMult;

    private bool Holds(long id)
    {
        foreach (var l in All) if (l.Holder == id) return true;
        return false;
    }

    /// <summary>
    /// One host step. Resolves wear/pickup/drop from the probes handed in and
    /// returns the transitions so the controller can announce and fire sounds —
    /// this method itself touches nothing.
    /// </summary>
    internal List<LanternEvent> Tick(double now, IList<LanternProbe> probes, LanternCfg cfg)
    {
        var events = new List<LanternEvent>();
        var healerPresent = false;
        // Computed once per tick from the probes, so a healer who is not probed this round does
        // not block non-healers.
        foreach (var p in probes) if (IsHealerRole(p.Role)) { healerPresent = true; break; }

        // Wear first.
        foreach (var l in All.ToArray())
        {
            if (l.Holder != 0)
            {
                int hi = IndexOf(probes, l.Holder);
                if (hi < 0)
                {
                    // A client not seen this round is treated as gone.
                    l.Holder = 0;
                    l.Dropped = true;
                    l.DropUntil = now + cfg.DropSeconds;
                    events.Add(new LanternEvent { Kind = LanternEventKind.Dropped, L = l });
                    continue;
                }
                // A carried lantern follows its holder's probe position every tick.
                l.X = probes[hi].X;
                l.Y = probes[hi].Y;
                l.Z = probes[hi].Z;
                continue;
            }
            // DropUntil -1 never expires. Lanterns restored from persistence lie on the ground
            // with -1 and stay until picked up.
            if (l.DropUntil >= 0 && now >= l.DropUntil)
            {
                All.Remove(l);
                events.Add(new LanternEvent { Kind = LanternEventKind.Expired, L = l });
            }
        }

        // Pickup: each free lantern goes to the closest eligible player.
        foreach (var l in All)
        {
            if (l.Holder != 0) continue;
            int best = -1;
            double bestD = double.MaxValue;
            for (int i = 0; i < probes.Count; i++)
            {
                var p = probes[i];
                var dx = p.X - l.X;
                var dz = p.Z - l.Z;
                var dxz = Math.Sqrt(dx * dx + dz * dz);
                // Holds is re-evaluated per lantern, so a player who wins one lantern earlier in
                // this loop cannot win another in the same tick.
                if (!CanPick(p.Role, healerPresent, l.Dropped, Holds(p.Id), dxz, p.Y - l.Y, cfg)) continue;
                // Ties on distance go to the lower id, which keeps the winner independent of probe
                // order.
                if (dxz < bestD || (dxz == bestD && p.Id < probes[best].Id))
                {
                    best = i;
                    bestD = dxz;
                }
            }
            if (best < 0) continue;

            var winner = probes[best];
            l.Holder = winner.Id;
            l.Dropped = false;
            l.DropUntil = -1;
            l.X = winner.X;
            l.Y = winner.Y;
            l.Z = winner.Z;
            events.Add(new LanternEvent { Kind = LanternEventKind.Picked, L = l });
        }
        return events;
    }

    private static int IndexOf(IList<LanternProbe> probes, long id)
    {
        for (int i = 0; i < probes.Count; i++) if (probes[i].Id == id) return i;
        return -1;
    }

    /// <summary>
    /// The players around a carrier: the carrier's own id at the carrier's factor
    /// (<see cref="SelfMult"/>), everyone else within <see cref="LanternCfg.AuraRadius"/>
    /// and the aura's vertical window at 1.
    /// </summary>
    internal static List<LanternAuraTarget> AuraTargets(Lantern l, IList<LanternProbe> probes, LanternCfg cfg)
    {
        var result = new List<LanternAuraTarget>();
        if (l == null || l.Holder == 0) return result;
        foreach (var p in probes)
        {
            // The holder is always included at the self factor, with no distance check, since the
            // lantern sits on them.
            if (p.Id == l.Holder)
            {
                result.Add(new LanternAuraTarget { Id = p.Id, Factor = SelfMult(p.Role, cfg), IsHolder = true });
                continue;
            }
            var dx = p.X - l.X;
            var dz = p.Z - l.Z;
            if (Math.Sqrt(dx * dx + dz * dz) <= cfg.AuraRadius && Math.Abs(p.Y - l.Y) <= LanternCfg.AuraHeight)
                result.Add(new LanternAuraTarget { Id = p.Id, Factor = 1f, IsHolder = false });
        }
        return result;
    }

    /// <summary>
    /// A point behind the given yaw, fanned out by index among <paramref name="count"/>
    /// stands (0.6 rad apart); the offset from the centre is clamped to
    /// <paramref name="limit"/> (at least 1).
    /// </summary>
    internal static void BehindPoint(double cx, double cz, double yawRad, double distance,
        double limit, int index, int count, out double x, out double z)
    {
        // Fans the stands around the point directly behind the yaw. Example: with count 3, half is
        // 1 and the offsets are -0.6, 0 and +0.6 rad.
        var half = (count - 1) / 2.0;
        var a = yawRad + Math.PI + (index - half) * 0.6;
        var dx = Math.Cos(a) * distance;
        var dz = Math.Sin(a) * distance;
        var len = Math.Sqrt(dx * dx + dz * dz);
        // Example: distance 5 with limit 3 scales the offset to length 3. A limit of 0 still
        // allows length 1.
        var max = Math.Max(1.0, limit);
        if (len > max)
        {
            dx *= max / len;
            dz *= max / len;
        }
        x = cx + dx;
        z = cz + dz;
    }

    // ------------------------------------------------------------------
    // Persistence.
    // ------------------------------------------------------------------

    internal string Serialize()
    {
        var sb = new StringBuilder();
        // Invariant culture with the "R" format, so TryParse reads the same doubles back on any
        // locale. Y, Dropped and DropUntil are not written.
        var inv = CultureInfo.InvariantCulture;
        for (int i = 0; i < All.Count; i++)
        {
            if (i > 0) sb.Append(';');
            var l = All[i];
            sb.Append(l.Id.ToString(inv)).Append(':')
              .Append(l.X.ToString("R", inv)).Append(':')
              .Append(l.Z.ToString("R", inv)).Append(':')
              .Append(l.Holder.ToString(inv));
        }
        // An empty lantern list gives an empty string, which TryParse rejects.
        return sb.ToString();
    }

    internal static bool TryParse(string s, out List<Lantern> list)
    {
        list = null;
        // Any malformed part fails the whole parse and leaves list null; nothing is partially
        // restored.
        if (string.IsNullOrEmpty(s)) return false;
        var result = new List<Lantern>();
        var seen = new HashSet<int>();
        var inv = CultureInfo.InvariantCulture;
        foreach (var part in s.Split(';'))
        {
            var f = part.Split(':');
            if (f.Length != 4) return false;
            var l = new Lantern();
            // Ids must be positive and unique, or the parse fails.
            if (!int.TryParse(f[0], NumberStyles.Integer, inv, out l.Id) || l.Id <= 0 || !seen.Add(l.Id)) return false;
            // "NaN" and infinities parse with NumberStyles.Float, so they are rejected explicitly.
            if (!double.TryParse(f[1], NumberStyles.Float, inv, out l.X) || double.IsNaN(l.X) || double.IsInfinity(l.X)) return false;
            if (!double.TryParse(f[2], NumberStyles.Float, inv, out l.Z) || double.IsNaN(l.Z) || double.IsInfinity(l.Z)) return false;
            // Holder 0 means on the ground. Negative holders are rejected.
            if (!long.TryParse(f[3], NumberStyles.Integer, inv, out l.Holder) || l.Holder < 0) return false;
            result.Add(l);
        }
        list = result;
        return true;
    }

    /// <summary>Rehydrate on owner change: every lantern gets the given height and no
    /// wear timer, and new ids continue after the highest one.</summary>
    internal void Restore(List<Lantern> parsed, double y)
    {
        All.Clear();
        int maxId = 0;
        foreach (var l in parsed)
        {
            l.Y = y;
            l.DropUntil = -1;
            All.Add(l);
            if (l.Id > maxId) maxId = l.Id;
        }
        // Example: restored ids 2 and 5 give NextId 6, so new lanterns never reuse a restored id.
        NextId = maxId + 1;
    }
}
