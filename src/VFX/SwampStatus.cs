using UnityEngine;
using Object = UnityEngine.Object;

namespace Rift.VFX
{
    /// <summary>Short local slow applied inside the mire radius.</summary>
    internal static class SwampStatus
    {
        private const float SlowRatio = -0.3f, SlowSeconds = 1f;
        private static SE_Stats _slow;
        /// <summary>Refresh the short local player slow if they are in the mire radius.</summary>
        internal static void SlowLocalPlayerIfInside(Vector3 center, float radius)
        {
            Player p = Player.m_localPlayer;
            if (p == null || p.IsDead()) return;
            Vector3 d = p.transform.position - center;
            // Uses horizontal distance only, so the mire area is a vertical cylinder capped by the
            // arena boundary height.
            if (new Vector2(d.x, d.z).magnitude > radius) return;
            if (Mathf.Abs(d.y) > Rift.Plugin.Global.Arena.BoundaryHeight) return;
            // One shared effect definition is created on first use and reused for every call.
            if (_slow == null)
            {
                _slow = ScriptableObject.CreateInstance<SE_Stats>();
                _slow.name = "Rift_MireSlow"; _slow.m_name = "Rift_MireSlow";
                _slow.m_speedModifier = SlowRatio; _slow.m_ttl = SlowSeconds;
            }
            // The second argument resets the effect, so each call restarts the 1 s, 30% slow while
            // the player stays inside.
            p.GetSEMan()?.AddStatusEffect(_slow, true);
        }
    }
}
