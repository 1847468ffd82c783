/*
 * Applies a short movement slow to the local player while they stand inside a circular area of
 * limited height. One status-effect instance is cached and rebuilt only when the requested slow
 * amount changes.
 */
using UnityEngine;

namespace Rift.VFX
{
    internal static class MistStatus
    {
        private const float SlowSeconds = 1f;
        private static SE_Stats _slow;
        private static float _ratio;

        internal static void SlowLocalPlayerIfInside(Vector3 center, float radius, float slowPercent, float contactHeight)
        {
            var p = Player.m_localPlayer;
            if (p == null || p.IsDead()) return;
            var d = p.transform.position - center;
            // Horizontal distance only; height is checked separately against contactHeight.
            if (new Vector2(d.x, d.z).magnitude > radius) return;
            if (Mathf.Abs(d.y) > contactHeight) return; // another floor doesn't count
            // The percentage is clamped to 0..90 and negated into a speed modifier, e.g. 40 →
            // -0.4.
            float r = -Mathf.Clamp(slowPercent, 0f, 90f) / 100f;
            if (_slow == null || !Mathf.Approximately(_ratio, r))
            {
                if (_slow != null) UnityEngine.Object.Destroy(_slow);
                _slow = ScriptableObject.CreateInstance<SE_Stats>();
                _slow.name = "Rift_SporeSlow";
                _slow.m_name = "Rift_SporeSlow";
                _slow.m_speedModifier = r;
                _slow.m_ttl = SlowSeconds;
                _ratio = r;
            }
            p.GetSEMan()?.AddStatusEffect(_slow, true);
        }
    }
}
