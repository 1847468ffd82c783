/*
 * Geometry helpers for a spiral stair of circular tiles around a center point. They count how many
 * steps fit between a ring height and a summit height, and turn a chord length into an angle on
 * the stair's band radius. They lay out tiles along that band, each one rise higher than the last,
 * and measure the edge-to-edge gaps from a tile to another circle, to the summit disc and to an
 * annular ring.
 */
using System;
using System.Collections.Generic;

namespace Rift.Boss.Skills
{
    internal static class AshSpireMath
    {
        internal static int StepCount(float ringTop, float summitTop, float rise)
        {
            // Example: ringTop 0, summitTop 10, rise 2 gives round(5) - 1 = 4, leaving the final
            // rise onto the summit open. Rise is floored at 0.1 and the result at 1.
            return Math.Max(1, (int)Math.Round((summitTop - ringTop) / Math.Max(0.1f, rise)) - 1);
        }

        internal static float StepAngle(float pitch, float band)
        {
            // Gives the central angle that spans a chord of length pitch on a circle of radius
            // band, 2·asin(pitch / 2band). The ratio is capped at 1, so a pitch of 2·band or more
            // yields π.
            return 2f * (float)Math.Asin(Math.Min(1f, pitch / (2f * Math.Max(0.01f, band))));
        }

        internal static List<AshSpireTile> Stair(float cx, float cz, float band, float theta, float dir, int count, float stepAngle, float ringTop, float rise)
        {
            var r = new List<AshSpireTile>(count);
            for (int i = 1; i <= count; i++)
            {
                // The first tile sits at theta itself, and the sign of dir sets the winding
                // direction. Tile i is i rises above ringTop, so even the first tile is one rise
                // up.
                float th = theta + (dir * stepAngle * (i - 1));
                r.Add(new AshSpireTile(cx + (band * (float)Math.Cos(th)), cz + (band * (float)Math.Sin(th)), ringTop + (i * rise)));
            }
            return r;
        }

        internal static float EdgeGap(float ax, float az, float ar, float bx, float bz, float br)
        {
            float dx = ax - bx, dz = az - bz;
            // A negative result means the two circles overlap.
            return (float)Math.Sqrt((dx * dx) + (dz * dz)) - ar - br;
        }

        internal static float GapToSummit(AshSpireTile t, float stepRadius, float cx, float cz, float summitR)
        {
            float dx = t.X - cx, dz = t.Z - cz;
            return (float)Math.Sqrt((dx * dx) + (dz * dz)) - stepRadius - summitR;
        }

        internal static float GapToRing(AshSpireTile t, float stepRadius, float cx, float cz, float ringInner, float ringOuter)
        {
            float dx = t.X - cx, dz = t.Z - cz;
            float d = (float)Math.Sqrt((dx * dx) + (dz * dz));
            // A tile centre inside [ringInner, ringOuter] counts as touching the ring. Outside,
            // the distance to the nearer edge is reduced by the tile radius and clamped at zero.
            float gap = d < ringInner ? ringInner - d : d > ringOuter ? d - ringOuter : 0f;
            return Math.Max(0f, gap - stepRadius);
        }
    }
}
