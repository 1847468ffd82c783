/*
 * Keeps the list of fog clouds for one boss phase. Clouds may be flagged Dead while still in the
 * list, so Snapshot and BoundClouds skip them, while Remove deletes entries by Id.
 */
using Jotunn.Managers;
using UnityEngine;
using Rift.Config;
using System.Collections.Generic;
using Rift.Arena;

namespace Rift.Boss.Skills
{
    // Live fog clouds tracked for a boss phase.
    internal class MistCloudState
    {
        internal class Cloud
        {
            internal int Id;
            internal Vector3 Pos;
            internal float Radius;
            /// <summary>
            /// Bound clouds are listed by BoundClouds and are left out of GrowRandomUnbound.
            /// </summary>
            internal bool Bound;
            internal bool Dead;
        }

        private readonly List<Cloud> _clouds = new List<Cloud>();

        internal void Add(Cloud cloud) => _clouds.Add(cloud);

        internal void Remove(int id)
        {
            // Removes every entry with that Id, so a duplicate Id disappears along with the
            // original.
            _clouds.RemoveAll(c => c.Id == id);
        }

        internal void Clear() => _clouds.Clear();

        internal List<Cloud> BoundClouds()
        {
            var result = new List<Cloud>();
            foreach (var c in _clouds) if (c.Bound && !c.Dead) result.Add(c);
            return result;
        }

        internal List<Cloud> Snapshot()
        {
            // Returns a new list so callers can iterate while clouds are added or removed. The
            // Cloud objects inside are the same shared instances.
            var result = new List<Cloud>();
            foreach (var c in _clouds) if (!c.Dead) result.Add(c);
            return result;
        }

        // Grow a random live UNBOUND cloud by percent
        internal Cloud GrowRandomUnbound(float percent)
        {
            var candidates = new List<Cloud>();
            foreach (var c in _clouds) if (!c.Bound && !c.Dead) candidates.Add(c);
            if (candidates.Count == 0) return null;
            var picked = candidates[Random.Range(0, candidates.Count)];
            // A percent of 50 grows a 3 m radius to 4.5 m, and a negative percent shrinks it.
            picked.Radius *= (1f + percent / 100f);
            return picked;
        }
    }
}
