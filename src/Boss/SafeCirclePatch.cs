/*
 * Two Harmony prefixes, on Character.RPC_Damage and Character.ApplyDamage, skip the original for
 * the local player whenever an active Plains safe circle covers their position. Other characters
 * take damage normally. When no circle is active, both prefixes always let damage through.
 */
using HarmonyLib;
using UnityEngine;
using Rift.VFX;

namespace Rift.Boss
{
    /// <summary>안전원 안의 로컬 플레이어가 받는 피해를 막는다(활성 안전원이 있을 때만 동작).</summary>
    [HarmonyPatch(typeof(Character), "RPC_Damage")]
    internal static class SafeCirclePatch
    {
        private static bool Prefix(Character __instance)
        {
            // AnyActive is checked first, so the position test runs only while some circle exists.
            if (!PlainsSafeCircleVFX.AnyActive) return true;
            if (__instance == null || __instance != Player.m_localPlayer) return true;
            // Returning false skips the original damage method. Any position outside the
            // protection keeps normal damage.
            return !PlainsSafeCircleVFX.IsProtected(__instance.transform.position);
        }
    }

    /// <summary>ApplyDamage로 들어오는 피해도 막아야 안전원이 실제로 무적이다.</summary>
    [HarmonyPatch(typeof(Character), "ApplyDamage")]
    internal static class SafeCircleDotPatch
    {
        private static bool Prefix(Character __instance)
        {
            // This is the same rule as the RPC_Damage prefix, applied to damage that arrives
            // through ApplyDamage.
            if (!PlainsSafeCircleVFX.AnyActive) return true;
            if (__instance == null || __instance != Player.m_localPlayer) return true;
            return !PlainsSafeCircleVFX.IsProtected(__instance.transform.position);
        }
    }
}
