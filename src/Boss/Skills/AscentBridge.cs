/*
 * Geometry for rectangular AscentPiece bridge pieces. Each piece is centred at (X, Z) and turned
 * by Yaw degrees, with half-length Radius along its axis and a shared width across it. Local
 * converts world x, z into piece-local along and across coordinates. Covers, GapToCircle and
 * Sample work in that frame.
 */
using UnityEngine;
using Jotunn.Managers;
using Rift.Arena;
using Rift.Config;
using Rift.Util;
using Rift.VFX;

namespace Rift.Boss.Skills
{
    internal static class AscentBridge
    {
        /// <summary>제거되지 않은 조각이 (x, z)를 margin 여유까지 덮는지 본다.</summary>
        internal static bool Covers(AscentPiece p, float width, float x, float z, float margin)
        {
            // Removed pieces cover nothing, whatever the margin.
            if (p.Removed) return false;
            Local(p, x, z, out var a, out var b);
            return Mathf.Abs(a) <= p.Radius + margin && Mathf.Abs(b) <= width * 0.5f + margin;
        }

        /// <summary>조각 기준 로컬 (along, across) 좌표. along은 축 방향, across는 폭 방향.</summary>
        internal static void Local(AscentPiece p, float x, float z, out float along, out float across)
        {
            float r = p.Yaw * Mathf.Deg2Rad;
            float cos = Mathf.Cos(r);
            float sin = Mathf.Sin(r);
            float dx = x - p.X;
            float dz = z - p.Z;
            // Example: with Yaw 90, cos is 0 and sin is 1, so along equals dz and across equals
            // -dx.
            along = dx * cos + dz * sin;
            across = -dx * sin + dz * cos;
        }

        /// <summary>조각 사각형에서 원까지의 거리. 원이 조각에 닿거나 겹치면 0 이하.</summary>
        internal static float GapToCircle(AscentPiece p, float width, float cx, float cz, float r)
        {
            Local(p, cx, cz, out var along, out var across);
            // ex and ey are how far the point lies beyond the rectangle on each axis, and both are
            // 0 inside it. For example, with Radius 2, width 2, centre along 5 and across 0, ex is
            // 3, ey is 0, and r 1 gives a gap of 2.
            float ex = Mathf.Max(0f, Mathf.Abs(along) - p.Radius);
            float ey = Mathf.Max(0f, Mathf.Abs(across) - width * 0.5f);
            return Mathf.Sqrt(ex * ex + ey * ey) - r;
        }

        internal static void Sample(AscentPiece p, float width, out float x, out float z)
        {
            // The point is uniform over the full rectangle. Removed is not checked here.
            float along = Random.Range(-p.Radius, p.Radius);
            float across = Random.Range(-width * 0.5f, width * 0.5f);
            float r = p.Yaw * Mathf.Deg2Rad;
            float cos = Mathf.Cos(r);
            float sin = Mathf.Sin(r);
            // This inverts Local's rotation, so Local on the result returns the sampled along and
            // across.
            x = p.X + along * cos - across * sin;
            z = p.Z + along * sin + across * cos;
        }
    }
}
