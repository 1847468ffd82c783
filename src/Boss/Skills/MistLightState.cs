using System.Collections.Generic;
using UnityEngine;

namespace Rift.Boss.Skills;

/// <summary>
/// The mist level's lights: timed zones (horizontal radius + vertical range)
/// that a client can claim.
/// </summary>
internal class MistLightState
{
    // Vertical reach of a light's zone.
    private const float HeightRange = 3f;

    internal struct Light
    {
        internal int Id;
        internal Vector3 Pos;
        internal float Radius;
        internal float Until;
        internal bool Taken;
    }

    private readonly List<Light> _lights = new List<Light>();

    internal IReadOnlyList<Light> All => _lights;
    internal int Count => _lights.Count;

    internal void Add(int id, Vector3 pos, float radius, float until)
    {
        // Expired lights are pruned only here, when a new light is added. Until then they stay in
        // All and Count, and the queries below skip them.
        _lights.RemoveAll(l => l.Until <= Time.time);
        _lights.Add(new Light { Id = id, Pos = pos, Radius = radius, Until = until });
    }

    /// <summary>Moves the end time of the light with this id.</summary>
    internal void Extend(int id, float until)
    {
        // Updates every entry with this id. Light is a struct, so each one is copied, changed and
        // written back.
        for (int i = 0; i < _lights.Count; i++)
        {
            if (_lights[i].Id != id) continue;
            var l = _lights[i];
            l.Until = until;
            _lights[i] = l;
        }
    }

    internal void Remove(int id) => _lights.RemoveAll(l => l.Id == id);

    internal void Clear() => _lights.Clear();

    /// <summary>
    /// Claim the first untaken live light whose zone (horizontal radius + vertical
    /// range) holds this position; it is then marked as taken.
    /// </summary>
    internal bool TryClaim(Vector3 pos, float now, out int lightId)
    {
        lightId = 0;
        for (int i = 0; i < _lights.Count; i++)
        {
            var l = _lights[i];
            // A light expires once now reaches Until. A taken light cannot be claimed again.
            if (l.Taken || l.Until <= now) continue;
            if (Mathf.Abs(pos.y - l.Pos.y) > HeightRange) continue;
            if (SwampSkillCommon.Horizontal(pos, l.Pos) > l.Radius) continue;
            l.Taken = true;
            // Write the copy back, or the Taken flag would be lost.
            _lights[i] = l;
            lightId = l.Id;
            return true;
        }
        return false;
    }

    /// <summary>
    /// Whether the player is currently inside any live light's zone (horizontal radius +
    /// vertical range), WITHOUT claiming.
    /// </summary>
    internal bool IsInside(Vector3 pos, float now)
    {
        foreach (var l in _lights)
        {
            // Taken lights still count here; only expiry excludes them.
            if (l.Until <= now) continue;
            if (Mathf.Abs(pos.y - l.Pos.y) > HeightRange) continue;
            if (SwampSkillCommon.Horizontal(pos, l.Pos) <= l.Radius) return true;
        }
        return false;
    }
}
