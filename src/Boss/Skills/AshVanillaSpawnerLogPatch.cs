/*
 * After SpawnAbility.Setup, passes the ability and its owner to AshVanillaHazard.LogSpawner, and
 * reports any exception through AshVanillaHazard.Warn so it does not escape the patched Setup.
 */
using System;
using HarmonyLib;

namespace Rift.Boss.Skills;

// SpawnAbility 초기화(Setup) 로그.
[HarmonyPatch(typeof(SpawnAbility), nameof(SpawnAbility.Setup))]
internal static class AshVanillaSpawnerLogPatch
{
    private static void Postfix(SpawnAbility __instance, Character owner)
    {
        try
        {
            AshVanillaHazard.LogSpawner(__instance, owner);
        }
        catch (Exception e)
        {
            AshVanillaHazard.Warn("SpawnAbility.Setup", e);
        }
    }
}
