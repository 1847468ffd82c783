/*
 * Postfixes on Projectile.Setup and Aoe.Setup hand each new projectile or area effect, its owner,
 * damage and hit settings to BossSpawnProbe.Probe, then call BossSpawnProbe.FixOwner with the
 * matching owner field.
 */
using HarmonyLib;

namespace Rift.Boss.Skills;

[HarmonyPatch(typeof(Projectile), nameof(Projectile.Setup))]
internal static class BossSpawnProbeProjectilePatch
{
    private static void Postfix(Projectile __instance, Character owner)
    {
        // Projectile has no trigger setting, so useTriggers is logged as "-" to keep the same
        // format as the Aoe line.
        BossSpawnProbe.Probe("Projectile", __instance, owner, __instance.m_damage, $"useTriggers=- radius={__instance.m_aoe:0.#} hitFriendly={__instance.m_hitFriendly} hitOwner={__instance.m_hitOwner}");
        BossSpawnProbe.FixOwner(__instance, owner, BossSpawnProbe.ProjectileOwnerField);
    }
}

[HarmonyPatch(typeof(Aoe), nameof(Aoe.Setup))]
internal static class BossSpawnProbeAoePatch
{
    private static void Postfix(Aoe __instance, Character owner)
    {
        BossSpawnProbe.Probe("Aoe", __instance, owner, __instance.m_damage, $"useTriggers={__instance.m_useTriggers} radius={__instance.m_radius:0.#} hitFriendly={__instance.m_hitFriendly} hitOwner={__instance.m_hitOwner}");
        BossSpawnProbe.FixOwner(__instance, owner, BossSpawnProbe.AoeOwnerField);
    }
}
