namespace Rift.Boss.Skills;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// The fixed pieces around the fan maze: the perimeter deck, the maze wall, the hall floor and the lift.
/// </summary>
internal static class AshFanPieces
{
    internal const int KindDeck = 10;   // perimeter deck
    internal const int KindLift = 11;   // raised lift

    /// <summary>The floor opening starts this far outside the lift's radius.</summary>
    internal const float FloorInnerGap = 0.05f;
    internal const float JumpLimit = 7.6f;
    internal const float JumpMargin = 1f;

    /// <summary>Inner radius of the walkable floor: just outside the lift.</summary>
    internal static float FloorInner(AshFanMaze.Layout fan) => fan.LiftRadius + FloorInnerGap;

    /// <summary>
    /// The margin widens only the outer edge; the inner edge is exact. With inner 2, outer 5 and
    /// margin 1, a distance of 5.8 passes and 1.9 fails.
    /// </summary>
    internal static bool InAnnulus(float dx, float dz, float inner, float outer, float margin)
    {
        float d = Mathf.Sqrt(dx * dx + dz * dz);
        return d >= inner && d <= outer + margin;
    }

    /// <summary>Height between the maze ceiling and the deck's top.</summary>
    internal static float DeckThickness(AscentCfg c, AshFanMaze.Layout fan)
        => c.LedgeTop - fan.CeilingTop;

    /// <summary>The deck, wall, hall floor and lift pieces; <paramref name="violations"/> counts
    /// the geometry checks that failed.</summary>
    internal static List<AscentPiece> GenerateFanMaze(AscentCfg c, AshFanMaze.Layout fan, Vector3 center, float floorR,
                                                      long nowMs, out int violations)
    {
        violations = 0;
        // The 0.011 slack allows for about a centimetre of rounding in lengths stored as whole
        // centimetres.
        if (Mathf.Abs(fan.LiftRadius - c.BossR) > 0.011f) violations++;
        // Failed checks are only counted; the pieces are still built and returned to the caller.
        if (fan.MazeOuter > floorR + 0.011f) violations++;
        if (fan.ClearHeight <= 3f) violations++;
        if (c.LedgeTop - fan.FloorTop <= 8.6f) violations++;
        if (DeckThickness(c, fan) <= 0f) violations++;
        if (FloorInner(fan) >= fan.Inner) violations++;
        var res = new List<AscentPiece>
        {
            new AscentPiece { Kind = KindDeck, X = center.x, Z = center.z, Radius = fan.MazeOuter, Top = c.LedgeTop, SpawnMs = nowMs },
            new AscentPiece { Kind = 7, X = center.x, Z = center.z, Radius = fan.MazeOuter, Top = fan.WallTop, SpawnMs = nowMs },
            new AscentPiece { Kind = 9, X = center.x, Z = center.z, Radius = fan.MazeOuter, Top = fan.FloorTop, SpawnMs = nowMs },
            new AscentPiece { Kind = KindLift, X = center.x, Z = center.z, Radius = c.BossR, Top = fan.FloorTop, SpawnMs = nowMs },
        };
        // This check only adds to the count, so its place after building the list does not change
        // the pieces.
        if (Mathf.Abs(c.BossTop - c.LedgeTop) > 0.011f) violations++;
        return res;
    }

    internal static List<AscentPiece> SolidifyPieces(AscentCfg c, Vector3 center, float floorR, long nowMs, out int violations)
        => AshAscentLayout.Generate(c, center, floorR, 1, null, nowMs, out violations);
}
