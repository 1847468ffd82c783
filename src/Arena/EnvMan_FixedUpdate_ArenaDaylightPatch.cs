using HarmonyLib;
using Rift.Util;

namespace Rift.Arena
{
    /// <summary>
    /// 아레나 안에서만 낮을 고정한다 — EnvMan.FixedUpdate 접두사에서 m_debugTimeOfDay/m_debugTime 을 설정한다.
    /// 아레나 밖으로 나가면 우리가 건 고정만 해제한다.
    /// </summary>
    [HarmonyPatch(typeof(EnvMan), "FixedUpdate")]
    internal static class EnvMan_FixedUpdate_ArenaDaylightPatch
    {
        private const float NoonFraction = 0.5f;   // 정오 고정
        private static bool _forcedByRift;         // 아레나 낮고정 소유 플래그 — 다른 쪽이 건 시간 고정은 건드리지 않는다

        [HarmonyPrefix]
        private static void Prefix(EnvMan __instance)
        {
            Player player = Player.m_localPlayer;
            // With no local player this counts as outside, so a fix we set is released.
            bool inRiftArena = player != null && RiftZone.IsInsideActiveArena(player.transform.position);

            if (inRiftArena)
            {
                // 다른 쪽이 이미 시간을 고정해 둔 경우에는 손대지 않는다.
                if (_forcedByRift || !__instance.m_debugTimeOfDay)
                {
                    __instance.m_debugTimeOfDay = true;
                    __instance.m_debugTime = NoonFraction;
                    _forcedByRift = true;
                }
            }
            else if (_forcedByRift)
            {
                // Only clears the fix this patch set. m_debugTime is left at noon.
                __instance.m_debugTimeOfDay = false;
                _forcedByRift = false;
            }
        }
    }
}
