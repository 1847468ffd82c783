using HarmonyLib;

namespace Rift.Session;

// 부활 직후 무적 상태인 동안 받은 타격을 무시한다.
[HarmonyPatch(typeof(Character), "RPC_Damage")]
internal static class RespawnInvulnPatch
{
    /// <summary>
    /// Returning false skips the original method, so the hit is dropped entirely while Active is
    /// true.
    /// </summary>
    private static bool Prefix(Character __instance) => !ArenaRespawnInvulnerability.Active(__instance);
}

// 같은 조건으로 ApplyDamage 경로도 막는다.
[HarmonyPatch(typeof(Character), "ApplyDamage")]
internal static class RespawnInvulnDotPatch
{
    private static bool Prefix(Character __instance) => !ArenaRespawnInvulnerability.Active(__instance);
}
