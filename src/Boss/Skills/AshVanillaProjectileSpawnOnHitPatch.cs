/*
 * Records the name of each projectile just before Projectile.SpawnOnHit runs into
 * AshVanillaProjectile.LastSpawnOnHit; Prepare skips patching when that method cannot be found.
 */
using System.Reflection;
using HarmonyLib;

namespace Rift.Boss.Skills;

// Projectile.SpawnOnHit 직전 투사체 이름을 기록 — 메서드가 없으면 패치하지 않는다.
[HarmonyPatch]
internal static class AshVanillaProjectileSpawnOnHitPatch
{
    private static bool Prepare()
    {
        return AccessTools.Method(typeof(Projectile), "SpawnOnHit") != null;
    }

    private static MethodBase TargetMethod()
    {
        return AccessTools.Method(typeof(Projectile), "SpawnOnHit");
    }

    private static void Prefix(Projectile __instance)
    {
        // Drops the "(Clone)" suffix Unity adds to instantiated objects.
        try { AshVanillaProjectile.LastSpawnOnHit = __instance.gameObject.name.Replace("(Clone)", "").Trim(); }
        catch { /* 진단 전용 */ }
    }
}
