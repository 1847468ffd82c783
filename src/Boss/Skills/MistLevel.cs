using Rift.Arena;
using UnityEngine;

namespace Rift.Boss.Skills;

/// <summary>
/// Where the mist level's battlefield surface is: the arena floor or the upper
/// deck of the ascent.
/// </summary>
internal static class MistLevel
{
    /// <summary>
    /// The surface (y) plane right now: the built upper deck once the ascent has
    /// finished, else the arena floor.
    /// </summary>
    internal static float BaseY(BossPhaseController owner, ArenaLifecycleComponent arena, Character boss)
    {
        var st = owner != null ? owner.Ascent : null;
        // Absolute height: the deck top is stored relative to Y0. Before the deck is built, state
        // 3 still uses the floor.
        if (st != null && st.State == MistAscentState.Deck && st.DeckBuilt) return st.Y0 + st.DeckTop;
        return PlainsSkillCommon.FloorY(arena, boss);
    }

    /// <summary>True while the ascent is in its climbing state; hands out its config.</summary>
    internal static bool TryUpper(Character boss, out MistAscentState st, out AscentCfg cfg)
    {
        var owner = boss != null ? boss.GetComponent<BossPhaseController>() : null;
        st = owner != null ? owner.Ascent : null;
        cfg = null;
        // Only state 2 counts as climbing. Any other state returns false with cfg null.
        if (st == null || st.State != MistAscentState.Upper) return false;
        cfg = new AscentCfg(owner.PhaseParams("mist_ascent"));
        return true;
    }

    /// <summary>
    /// Adjust a monster's surface and spawn point: once the ascent has finished, the
    /// deck top; while climbing, a point on the deck around the anchor (which also
    /// moves <paramref name="pos"/>); else <paramref name="floorY"/>.
    /// </summary>
    internal static float AdjustSpawn(Character boss, Vector3 anchorPos, ref Vector3 pos, float floorY,
        float min, float max)
    {
        var owner = boss != null ? boss.GetComponent<BossPhaseController>() : null;
        var st = owner != null ? owner.Ascent : null;
        // With no ascent state the plain floor is used and pos is left unchanged.
        if (st == null) return floorY;
        // once on the top the deck is the plane.
        if (st.State == MistAscentState.Deck && st.DeckBuilt) return st.Y0 + st.DeckTop;

        // ONLY on the upper deck: pick inside the deck radius. Otherwise ground.
        if (!TryUpper(boss, out _, out var cfg)) return floorY;

        // Up to 20 random points in the ring from min to max around the anchor.
        for (int t = 0; t < 20; t++)
        {
            var ang = Random.value * Mathf.PI * 2f;
            var tryPos = anchorPos + new Vector3(Mathf.Cos(ang), 0, Mathf.Sin(ang)) * Random.Range(min, max);
            var s = st.SurfaceWorldY(cfg, tryPos.x, tryPos.z);
            // Rejects NaN surfaces and points below the boss top, with a 0.01 tolerance for float
            // error.
            if (float.IsNaN(s) || s < st.Y0 + cfg.BossTop - 0.01f) continue;
            pos = tryPos;
            return s;
        }
        // If every try fails, the spawn moves to a random high point instead of falling back to
        // the floor.
        var p = st.RandomHighPoint(cfg, 3f);
        pos = p;
        return p.y;
    }
}
