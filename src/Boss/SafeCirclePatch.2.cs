using HarmonyLib;
using Rift.VFX;
using UnityEngine;

namespace Rift.Boss
{
    /// 갈림길 안전 구역(VFX.PlainsSafeCircleVFX)에 들어간 로컬 플레이어는 종류·속도와 무관하게
    /// 어떤 피해(거인 바위·폭발 장판·가시덤불·포자구 등)도 받지 않는다. 개별 보스마다 피해 판정을
    /// 따로 막지 않고 Character.RPC_Damage에서 한 번에 막는다.
    [HarmonyPatch(typeof(Character), "RPC_Damage")]
    internal static class SafeCirclePatch
    {
        private static bool Prefix(Character __instance)
        {
            // A cheap check comes first, so nothing else runs while no safe circle is active.
            if (!PlainsSafeCircleVFX.AnyActive) return true;
            if (__instance == null || __instance != Player.m_localPlayer) return true;
            // Returning false skips the original method, so the whole hit is dropped, not reduced.
            return !PlainsSafeCircleVFX.IsProtected(__instance.transform.position);
        }
    }

    /// RPC를 거치지 않고 ApplyDamage로 바로 들어오는 피해(장판 DoT 등)도 안전 구역 안에서는 막는다.
    [HarmonyPatch(typeof(Character), "ApplyDamage")]
    internal static class SafeCircleDotPatch
    {
        private static bool Prefix(Character __instance)
        {
            if (!PlainsSafeCircleVFX.AnyActive) return true;
            // Only the local player is protected; other creatures in the circle still take damage.
            if (__instance == null || __instance != Player.m_localPlayer) return true;
            return !PlainsSafeCircleVFX.IsProtected(__instance.transform.position);
        }
    }
}
