using UnityEngine;
using Rift.Boss.Skills;

namespace Rift.VFX
{
    /// <summary>
    /// Pure-math seam for the "Grasp of the Forsaken" exit-portal POSITION.
    ///
    /// The portal materialises just past the maze ring at one chosen door,
    /// facing back inward (+Z of the spawned prefab points into the arena, so at
    /// yaw &#952; the pad's normal is (sin&#952;, 0, cos&#952;)).
    /// </summary>
    internal static class AshMazeExitMath
    {
        // Radial distance added beyond the ring's inner radius.
        internal const float RadiusPastInner = 0.9f;

        // Doorway centre for the exit: outward of the ring by RadiusPastInner,
        // at the centre of the chosen door's sector, and the facing yaw
        // (pointing back IN).
        internal static void Pose(AshMazeLayout.Layout l, int door,
            out float x, out float z, out float yawDeg)
        {
            // The +0.5 centres the portal in the door's sector; e.g. BaseYaw 0, SectorDeg 45, door
            // 2 gives 112.5°.
            float a = (l.BaseYaw + (door + 0.5f) * l.SectorDeg) * Mathf.Deg2Rad;
            float b = l.RowInner(1) + RadiusPastInner;
            x = b * Mathf.Cos(a);
            z = b * Mathf.Sin(a);
            // Swapped, negated arguments make (sin yaw, cos yaw) equal -(x, z)/b, the unit vector
            // toward the arena centre.
            yawDeg = Mathf.Atan2(-Mathf.Cos(a), -Mathf.Sin(a)) * Mathf.Rad2Deg;
        }
    }
}
