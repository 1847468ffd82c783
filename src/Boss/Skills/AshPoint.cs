using System;

namespace Rift.Boss.Skills
{
    // A point on the arena floor (x, z) for the ashlands pure math; height is left to the caller.
    internal struct AshPoint
    {
        internal float X;
        internal float Z;

        internal AshPoint(float x, float z)
        {
            X = x;
            Z = z;
        }

        // Distance on the floor plane.
        internal static float Dist(AshPoint a, AshPoint b)
        {
            float dx = a.X - b.X, dz = a.Z - b.Z;
            return (float)Math.Sqrt(dx * dx + dz * dz);
        }
    }
}
