/*
 * Answers arena questions for the local player: whether a point or the player lies inside an
 * active arena, and which arena the player belongs to. It also works out where a position must be
 * pulled back to stay inside that arena. Every test treats an arena as an upright cylinder around
 * its transform. The horizontal radius and vertical limits come from the arena's floor radius and
 * the global arena settings.
 */
using Rift.Arena;
using UnityEngine;

namespace Rift.Util
{
    public static class RiftZone
    {
        public static bool BlockIfInRift()
        {
            // Returns false without a message when the player is outside. Otherwise it shows the
            // restriction notice and returns true, so the caller can cancel its action.
            if (!IsLocalPlayerInRift())
            {
                return false;
            }
            Player.m_localPlayer.Message(MessageHud.MessageType.Center, RiftLocalization.Get("rift_restricted"));
            return true;
        }

        internal static bool IsInsideActiveArena(Vector3 position)
        {
            // Membership and IsDestroyed are not checked here, unlike the player tests, so any
            // non-null arena in the list counts. With a floor radius of 20 and a margin of 5, a
            // point up to 25 units away horizontally and within BoundaryHeight above or below the
            // arena origin is inside.
            foreach (ArenaLifecycleComponent arena in ArenaLifecycleComponent.Active)
            {
                if (arena == null) continue;
                Vector3 local = position - arena.transform.position;
                Vector2 horizontal = new Vector2(local.x, local.z);
                if (horizontal.magnitude <= arena.FloorRadius + Plugin.Global.Arena.BoundaryMargin
                    && Mathf.Abs(local.y) <= Plugin.Global.Arena.BoundaryHeight)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// 로컬 플레이어가 참여 중인 아레나 안으로 위치를 되돌린다.
        /// - 수평: 바닥 반경 - 1.5 안으로 제한한다.
        /// - 수직: 바닥 높이와 (바닥 + BoundaryHeight - 3) 사이로 제한한다.
        /// </summary>
        public static Vector3 ClampToArena(Vector3 position)
        {
            Player local = Player.m_localPlayer;
            if (local == null) return position;
            ArenaLifecycleComponent arena = FindCurrentArena(local);
            if (arena == null) return position;
            Vector3 local3 = position - arena.transform.position;
            Vector2 horizontal = new Vector2(local3.x, local3.z);
            float maxRadius = arena.FloorRadius - 1.5f;
            // Moves the point toward the centre along its own direction, ending 1.5 units inside
            // the floor edge; points already within that radius keep their horizontal offset.
            if (horizontal.magnitude > maxRadius) horizontal = horizontal.normalized * maxRadius;
            float floorY = arena.transform.position.y;
            float ceiling = floorY + (float)Plugin.Global.Arena.BoundaryHeight - 3f;
            // Max stops the upper limit from dropping below the floor when BoundaryHeight is under
            // 3. For example, a floor at y 100 with height 10 clamps y to the range 100 to 107.
            float clampedY = Mathf.Clamp(position.y, floorY, Mathf.Max(floorY, ceiling));
            return new Vector3(arena.transform.position.x + horizontal.x, clampedY, arena.transform.position.z + horizontal.y);
        }

        /// <summary>플레이어가 참여 중이고 경계(BoundaryMargin) 안에 있는 가장 가까운 아레나.</summary>
        private static ArenaLifecycleComponent FindCurrentArena(Player local)
        {
            ArenaLifecycleComponent best = null;
            float bestDist = float.MaxValue;
            foreach (ArenaLifecycleComponent arena in ArenaLifecycleComponent.Active)
            {
                if (arena == null || arena.IsDestroyed || !arena.IsMember(local)) continue;
                Vector3 local3 = local.transform.position - arena.transform.position;
                float horizontal = new Vector2(local3.x, local3.z).magnitude;
                if (horizontal > arena.FloorRadius + Plugin.Global.Arena.BoundaryMargin) continue;
                // The vertical allowance here is twice BoundaryHeight, looser than in
                // IsLocalPlayerInRift, so the player can be found further above or below.
                if (Mathf.Abs(local3.y) > Plugin.Global.Arena.BoundaryHeight * 2f) continue;
                // Keeps the horizontally nearest arena. On equal distance, the one earlier in
                // Active stays.
                if (horizontal >= bestDist) continue;
                bestDist = horizontal;
                best = arena;
            }
            return best;
        }

        public static bool IsLocalPlayerInRift()
        {
            Player local = Player.m_localPlayer;
            if (local == null)
            {
                return false;
            }
            foreach (ArenaLifecycleComponent arena in ArenaLifecycleComponent.Active)
            {
                if (arena == null || arena.IsDestroyed || !arena.IsMember(local)) continue;
                Vector3 local3 = local.transform.position - arena.transform.position;
                Vector2 horizontal = new Vector2(local3.x, local3.z);
                if (horizontal.magnitude <= arena.FloorRadius + Plugin.Global.Arena.BoundaryMargin
                    && Mathf.Abs(local3.y) <= Plugin.Global.Arena.BoundaryHeight)
                {
                    return true;
                }
            }
            return false;
        }
    }
}
