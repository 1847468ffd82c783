using System.Collections.Generic;
using UnityEngine;

namespace Rift.Boss.Skills
{
    /// <summary>
    /// Shared list of spore clouds. Entries marked Dead stay in the list until Remove or Clear
    /// runs, so every reader below filters them out.
    /// </summary>
    internal class MistCloudState
    {
        internal class Cloud
        {
            internal int Id;
            internal Vector3 Pos;
            internal float Radius;
            internal bool Bound;
            internal bool Dead;
            internal bool Fast;
        }

        private readonly List<Cloud> _clouds = new List<Cloud>();

        internal void Add(Cloud cloud) => _clouds.Add(cloud);

        internal void Remove(int id)
        {
            _clouds.RemoveAll(c => c.Id == id);
        }

        internal void Clear() => _clouds.Clear();

        internal List<Cloud> BoundClouds()
        {
            var result = new List<Cloud>();
            foreach (var c in _clouds)
                if (c.Bound && !c.Dead) result.Add(c);
            return result;
        }

        /// <summary>
        /// Returns a new list of the live clouds, but the entries are the same Cloud objects, so
        /// changing one changes the shared state.
        /// </summary>
        internal List<Cloud> Snapshot()
        {
            var result = new List<Cloud>();
            foreach (var c in _clouds)
                if (!c.Dead) result.Add(c);
            return result;
        }

        // 묶이지 않은(느린) 구름 하나를 골라 반경을 percent% 키운다
        internal Cloud GrowRandomUnbound(float percent)
        {
            var candidates = new List<Cloud>();
            foreach (var c in _clouds)
                if (!c.Bound && !c.Dead && !c.Fast) candidates.Add(c);
            // Returns null when there is no live, unbound, non-fast cloud to grow.
            if (candidates.Count == 0) return null;
            var picked = candidates[Random.Range(0, candidates.Count)];
            // For example, percent 25 gives a radius of 4 × 1.25 = 5. A negative percent shrinks
            // the cloud.
            picked.Radius *= 1f + percent / 100f;
            return picked;
        }
    }
}
