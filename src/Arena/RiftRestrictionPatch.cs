/*
 * Harmony prefixes stop the local player from placing pieces or crafting while
 * RiftZone.BlockIfInRift returns true; other players' placement calls run unchanged.
 */
using HarmonyLib;
using Rift.Arena;
using Rift.Util;

namespace Rift.Arena
{

[HarmonyPatch]
internal static class RiftRestrictionPatch
{
    private static bool Blocked() => RiftZone.BlockIfInRift();
    [HarmonyPatch(typeof(Player), nameof(Player.TryPlacePiece))]
    [HarmonyPrefix]
    private static bool PlacePiecePrefix(Player __instance, ref bool __result)
    {
        // Skipping the original makes TryPlacePiece report false.
        if (__instance != Player.m_localPlayer || !Blocked()) return true;
        __result = false;
        return false;
    }

    [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.OnCraftPressed))]
    [HarmonyPrefix]
    private static bool CraftPrefix() => !Blocked();
}
}
