/*
 * Holds role-select progress (phase, state, start time, a reference yaw) and each player's role
 * and zone, and turns it into and back from a pipe-separated text. Serialize writes entries by
 * player hash. TryParse checks that text strictly and yields a RoleParsed. Restore then matches
 * each parsed hash to a player currently present to rebuild the state, so the round trip is
 * Serialize, then TryParse, then Restore against live ids.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using Rift.VFX;

namespace Rift.Boss.Skills
{
    // Role-select progress plus each player's role and zone. Keyed by player id in memory and
    // stored by player hash in a versioned string.
    internal sealed class MistRoleState
    {
        /// <summary>
        /// First field of the text; TryParse rejects any other value, so changing it makes strings
        /// written earlier unreadable.
        /// </summary>
        internal const string Version = "v1";
        internal readonly Dictionary<long, int> Roles = new Dictionary<long, int>();
        /// <summary>
        /// A player in Roles may have no entry here; Serialize then writes no zone part for that
        /// player, and it also skips negative zones.
        /// </summary>
        internal readonly Dictionary<long, int> Zones = new Dictionary<long, int>();
        internal int State;
        internal long StartMs;
        internal float Yaw0;
        internal int Phase;

        /// <summary>
        /// Yaw0 holds degrees, e.g. 90 gives about 1.5708 radians.
        /// </summary>
        internal double Yaw0Rad { get { return Yaw0 * Math.PI / 180.0; } }

        internal void Clear() { Roles.Clear(); Zones.Clear(); State = 0; StartMs = 0L; Yaw0 = 0f; Phase = 0; }

        internal string Serialize()
        {
            // Only players with a role are written, so a zone stored without a role is dropped.
            List<long> ids = new List<long>(Roles.Keys);
            // Sorting by hash, then by id, gives the same text whatever the dictionary order; the
            // id breaks ties between players whose hashes collide.
            ids.Sort((x, y) => { int h = MistRoleLogic.PlayerHash(x).CompareTo(MistRoleLogic.PlayerHash(y)); return h != 0 ? h : x.CompareTo(y); });
            StringBuilder b = new StringBuilder();
            // Layout is version|phase|state|startMs|yaw|entries, six fields as TryParse requires;
            // "R" lets the yaw parse back to the same float. E.g. phase 1, state 2, start 5000,
            // yaw 90, one player hash 123 role 1 zone 3 gives "v1|1|2|5000|90|123:1:3".
            b.Append(Version).Append('|').Append(Phase.ToString(CultureInfo.InvariantCulture))
             .Append('|').Append(State.ToString(CultureInfo.InvariantCulture))
             .Append('|').Append(StartMs.ToString(CultureInfo.InvariantCulture))
             .Append('|').Append(Yaw0.ToString("R", CultureInfo.InvariantCulture)).Append('|');
            for (int i = 0; i < ids.Count; i++)
            {
                // With no roles the last field stays empty, which TryParse reads as no entries.
                if (i > 0) b.Append(';');
                int zone;
                b.Append(MistRoleLogic.PlayerHash(ids[i]).ToString(CultureInfo.InvariantCulture)).Append(':')
                    .Append(Roles[ids[i]].ToString(CultureInfo.InvariantCulture));
                // A missing or negative zone leaves a two-part "hash:role" entry.
                if (Zones.TryGetValue(ids[i], out zone) && zone >= 0) b.Append(':').Append(zone.ToString(CultureInfo.InvariantCulture));
            }
            return b.ToString();
        }

        // Total parse: anything that is not exactly the v1 envelope is nothing.
        internal static bool TryParse(string s, out RoleParsed parsed)
        {
            parsed = null;
            if (string.IsNullOrEmpty(s)) return false;
            string[] f = s.Split('|');
            if (f.Length != 6 || f[0] != Version) return false;
            RoleParsed p = new RoleParsed();
            CultureInfo inv = CultureInfo.InvariantCulture;
            if (!int.TryParse(f[1], NumberStyles.Integer, inv, out p.Phase)) return false;
            // State must be 0 to 2; phase and start time get no range check.
            if (!int.TryParse(f[2], NumberStyles.Integer, inv, out p.State) || p.State < 0 || p.State > 2) return false;
            if (!long.TryParse(f[3], NumberStyles.Integer, inv, out p.StartMs)) return false;
            float yaw;
            // A NaN or infinite yaw fails the parse, so the yaw is always finite.
            if (!float.TryParse(f[4], NumberStyles.Float, inv, out yaw) || float.IsNaN(yaw) || float.IsInfinity(yaw)) return false;
            p.YawDeg = yaw;
            if (f[5].Length > 0)
            {
                string[] pairs = f[5].Split(';');
                for (int i = 0; i < pairs.Length; i++)
                {
                    string[] kv = pairs[i].Split(':');
                    if (kv.Length < 2 || kv.Length > 3) return false;
                    // Zone starts at -1, so a two-part entry means no zone.
                    RoleParsedEntry e = new RoleParsedEntry { Zone = -1 };
                    if (!int.TryParse(kv[0], NumberStyles.Integer, inv, out e.Hash) || e.Hash < 0) return false;
                    if (!int.TryParse(kv[1], NumberStyles.Integer, inv, out e.Role)) return false;
                    // Only role codes 1, 2, 4 and 7 pass; any other makes the whole parse fail.
                    if (e.Role != 1 && e.Role != 2 && e.Role != 4 && e.Role != 7) return false;
                    // Zone must be -1 to 5; an explicit -1 is accepted and later treated as no
                    // zone.
                    if (kv.Length == 3 && (!int.TryParse(kv[2], NumberStyles.Integer, inv, out e.Zone) || e.Zone < -1 || e.Zone >= 6)) return false;
                    p.Entries.Add(e);
                }
            }
            // parsed is set only here, so a failure returns false with null and never a partial
            // result.
            parsed = p;
            return true;
        }

        // Maps each stored hash back to a currently present player id. A hash with no present
        // player gets no role or zone.
        internal static MistRoleState Restore(RoleParsed parsed, IEnumerable<long> livePlayerIds)
        {
            MistRoleState s = new MistRoleState
            {
                Phase = parsed.Phase, State = parsed.State, StartMs = parsed.StartMs, Yaw0 = parsed.YawDeg
            };
            // A null list counts as empty: phase, state, time and yaw come back, but no player
            // gets a role.
            List<long> live = new List<long>(livePlayerIds ?? new long[0]);
            // Marks live players already matched, so two entries with the same hash go to two
            // different players in entry order instead of overwriting one.
            bool[] used = new bool[live.Count];
            foreach (RoleParsedEntry e in parsed.Entries)
            {
                for (int i = 0; i < live.Count; i++)
                {
                    if (used[i] || MistRoleLogic.PlayerHash(live[i]) != e.Hash) continue;
                    used[i] = true;
                    s.Roles[live[i]] = e.Role;
                    // An entry with zone -1 leaves that player with a role but no Zones entry.
                    if (e.Zone >= 0) s.Zones[live[i]] = e.Zone;
                    break;
                }
            }
            return s;
        }
    }
}
