/*
 * Builds an undirected room adjacency from a layout's rooms and corridors, with rooms indexed by
 * their position in layout.Rooms, and answers reachability and hop-distance queries over it.
 * DungeonSeedHandoff holds one seed and an active flag in static state. DungeonSeedRegistry keeps
 * static seeds keyed by approximate root positions, and rebuilds a floor-0 layout from a stored
 * seed when seeded selection is on.
 */
using System.Collections.Generic;

namespace Rift.Dungeon;

internal sealed class DungeonRoomGraph {
    /// <summary>
    /// One list per room index. Each corridor is stored in both directions, with no duplicate edges
    /// and no self-loops.
    /// </summary>
    private readonly List<int>[] _adj;
    internal int Count => _adj.Length;

    internal DungeonRoomGraph(DungeonLayout layout) {
        var index = new Dictionary<string, int>();
        // A repeated room Id maps to its last index, so corridors that name it attach only to that
        // room.
        for (int i = 0; i < layout.Rooms.Count; i++) index[layout.Rooms[i].Id] = i;

        _adj = new List<int>[layout.Rooms.Count];
        for (int i = 0; i < _adj.Length; i++) _adj[i] = new List<int>(3);

        foreach (var c in layout.Corridors) {
            // A corridor whose end names an unknown room is skipped, not treated as an error.
            if (!index.TryGetValue(c.From, out int a) || !index.TryGetValue(c.To, out int b)) continue;
            if (a == b) continue;
            if (!_adj[a].Contains(b)) _adj[a].Add(b);
            if (!_adj[b].Contains(a)) _adj[b].Add(a);
        }
    }

    internal List<int> Neighbors(int room) =>
        room >= 0 && room < _adj.Length ? _adj[room] : new List<int>();

    /// <summary>
    /// Depth-first flood fill that marks every room reachable from `from` without stepping onto
    /// `blocked`. In a chain 0-1-2 with 1 blocked, only index 0 is true.
    /// </summary>
    internal bool[] ReachableAvoiding(int from, int blocked) {
        var vis = new bool[_adj.Length];
        // Gives all-false when the start is invalid or is itself the blocked room. The blocked
        // room is never marked.
        if (from < 0 || from >= _adj.Length || from == blocked) return vis;
        var stack = new Stack<int>();
        vis[from] = true;
        stack.Push(from);
        while (stack.Count > 0) {
            int n = stack.Pop();
            foreach (int m in _adj[n]) {
                if (m == blocked || vis[m]) continue;
                vis[m] = true;
                stack.Push(m);
            }
        }
        return vis;
    }

    // a에서 b까지 maxHops 이내인가.
    internal bool Near(int a, int b, int maxHops) {
        // Breadth-first search by hop rings: b is found at depth d when it appears among the
        // neighbors of ring d-1. In a chain 0-1-2-3 with maxHops 2, Near(0,2) is true and
        // Near(0,3) is false. A maxHops of 0 or less is false unless a equals b.
        if (a < 0 || b < 0 || a >= _adj.Length || b >= _adj.Length) return false;
        if (a == b) return true;
        var frontier = new List<int> { a };
        var seen = new HashSet<int> { a };
        for (int d = 1; d <= maxHops; d++) {
            var next = new List<int>();
            foreach (int n in frontier)
                foreach (int m in _adj[n]) {
                    if (m == b) return true;
                    if (seen.Add(m)) next.Add(m);
                }
            frontier = next;
        }
        return false;
    }
}


internal static class DungeonSeedHandoff {
    internal static bool Active { get; private set; }
    internal static int Seed { get; private set; }

    /// <summary>
    /// Set and Clear overwrite the same single shared slot. Clear also zeroes Seed.
    /// </summary>
    internal static void Set(int seed) { Active = true; Seed = seed; }
    internal static void Clear() { Active = false; Seed = 0; }
}

internal static class DungeonSeedRegistry {
    /// <summary>
    /// Roots closer than 3 units (squared distance under 9) count as the same place.
    /// </summary>
    private const float SamePosSqr = 3f * 3f;
    private static readonly System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<UnityEngine.Vector3, int>> Entries =
        new System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<UnityEngine.Vector3, int>>();

    internal static void Remember(UnityEngine.Vector3 root, int seed) {
        for (int i = 0; i < Entries.Count; i++) {
            if ((Entries[i].Key - root).sqrMagnitude >= SamePosSqr) continue;
            // Only the first entry in range is touched. A seed of 0 or below removes that entry
            // instead of storing it.
            if (seed > 0) Entries[i] = new System.Collections.Generic.KeyValuePair<UnityEngine.Vector3, int>(root, seed);
            else Entries.RemoveAt(i);
            return;
        }
        if (seed > 0) Entries.Add(new System.Collections.Generic.KeyValuePair<UnityEngine.Vector3, int>(root, seed));
    }

    internal static void Remember(ZDO gateway, UnityEngine.Vector3 root) {
        if (gateway == null) return;
        // A gateway without the seed key yields 0, which forgets any seed stored for this root.
        Remember(root, gateway.GetInt("Rift_DungeonSeed", 0));
    }

    internal static bool TryGetSeed(UnityEngine.Vector3 root, out int seed) {
        // The first entry within range wins. Updates replace entries in place, so overlapping
        // roots resolve by insertion order.
        foreach (var kv in Entries) {
            if ((kv.Key - root).sqrMagnitude >= SamePosSqr) continue;
            seed = kv.Value;
            return true;
        }
        seed = 0;
        return false;
    }

    internal static DungeonLayout TryLayoutAt(UnityEngine.Vector3 root, int floor) {
        // Only floor 0 is rebuilt from a remembered seed. A generator result marked Fallback is
        // treated as no layout.
        if (floor != 0 || !DungeonSelection.UseSeeded || !TryGetSeed(root, out int seed))
            return null;
        var r = DungeonGenResource.Generate(seed, 0);
        return r != null && !r.Fallback ? r.Layout : null;
    }
}
