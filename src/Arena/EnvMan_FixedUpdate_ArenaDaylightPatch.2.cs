using HarmonyLib;
using Rift.Util;
using UnityEngine;

namespace Rift.Arena
{
    // 아레나 안에 있는 동안 시간을 정오(0.5)로 고정한다.
    // 아레나 밖으로 나가면 우리가 켠 고정만 풀어 원래 시간 진행으로 돌려준다.
    // 사용자가 직접 켠 디버그 시간 고정은 건드리지 않는다.
    [HarmonyPatch(typeof(EnvMan), "FixedUpdate")]
    internal static class EnvMan_FixedUpdate_ArenaDaylightPatch
    {
        /// <summary>
        /// Day fraction where 0 and 1 are midnight, so 0.5 is noon.
        /// </summary>
        private const float NoonFraction = 0.5f;
        private static bool _forcedByRift; // 우리가 m_debugTime 을 강제 중인지 — 아레나 밖에서 시간 복구용

        [HarmonyPrefix]
        private static void Prefix(EnvMan __instance)
        {
            Player player = Player.m_localPlayer;
            bool inside = player != null && RiftZone.IsInsideActiveArena(player.transform.position);
            if (inside)
            {
                // Take over only when the game has no debug time of its own, or when we already
                // hold it; a user's debug clock is never overwritten.
                if (_forcedByRift || !__instance.m_debugTimeOfDay)
                {
                    __instance.m_debugTimeOfDay = true;
                    __instance.m_debugTime = NoonFraction;
                    _forcedByRift = true;
                }
            }
            else if (_forcedByRift)
            {
                // Release only the freeze this patch set, so leaving the arena never clears a
                // user's debug time.
                __instance.m_debugTimeOfDay = false;
                _forcedByRift = false;
            }
        }
    }
}
