/*
 * Plain data for one pit's solid parts: an inner world rectangle, a depth, one ramp and a list of
 * walls.
 */
using System.Collections.Generic;

namespace Rift.Dungeon
{
    /// <summary>월드 직사각형.</summary>
    internal struct PitRect { internal float X0, Z0, X1, Z1; internal PitRect(float x0, float z0, float x1, float z1) { X0 = x0; Z0 = z0; X1 = x1; Z1 = z1; } }

    internal sealed class PitSolids
    {
        internal PitRect Inner;
        internal float Depth;
        internal PitRamp Ramp;
        internal readonly List<PitWall> Walls = new List<PitWall>();
    }
}
