using BepInEx;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using Rift;
using Rift.Util;

namespace Rift.Arena
{
    /// <summary>
    /// Rift 안 활동 제한: 차단 조건이면 로컬 플레이어의 건축 배치와 제작 버튼을 막는다.
    /// </summary>
    [HarmonyPatch]
    internal static class RiftRestrictionPatch
    {
        /// <summary>지금 로컬 플레이어의 활동을 막아야 하는지.</summary>
        private static bool Blocked() => RiftZone.BlockIfInRift();

        /// <summary>건축 배치 — 로컬 플레이어가 차단 중이면 실패로 돌려준다.</summary>
        [HarmonyPatch(typeof(Player), "TryPlacePiece")]
        [HarmonyPrefix]
        private static bool PlacePiecePrefix(Player __instance, ref bool __result)
        {
            // Other players' instances are never blocked here. The result is forced to false so
            // callers see a failed placement.
            if (__instance != Player.m_localPlayer || !Blocked()) return true;
            __result = false;
            return false;
        }

        /// <summary>제작 버튼 — 차단 중이면 실행하지 않는다.</summary>
        [HarmonyPatch(typeof(InventoryGui), "OnCraftPressed")]
        [HarmonyPrefix]
        private static bool CraftPrefix() => !Blocked();
    }
}
