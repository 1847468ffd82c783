/*
 * Chooses which entries to keep by nearness: one per player, with at least one kept.
 */
using System;
using System.Collections.Generic;
namespace Rift.Boss.Skills {
    internal static class MistBruteTrimMath {
        internal static int KeepCount(int players) {
            return Math.Max(1, players);
        }
        internal static List<int> PickNearest(IList<float> distances, int keep) {
            List<int> r = new List<int>();
            if (distances == null || keep <= 0) return r;
            List<int> idx = new List<int>(distances.Count);
            for (int i = 0; i < distances.Count; i++) idx.Add(i);
            // Equal distances fall back to the lower index, so results are repeatable. Example:
            // [5,2,5] with keep 2 gives [1,0].
            idx.Sort((a, b) => { int c = distances[a].CompareTo(distances[b]); return c != 0 ? c : a.CompareTo(b); });
            for (int i = 0; i < idx.Count && i < keep; i++) r.Add(idx[i]);
            return r;
        }
    }
}
