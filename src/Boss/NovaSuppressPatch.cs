/*
 * A Harmony prefix on Humanoid.StartAttack that cancels any attack made with a weapon whose drop
 * prefab name contains GoblinKing_Nova, but only while the attacker's BossPhaseController reports
 * NovaSuppressed.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace Rift.Boss
{
    /// 보스 위험 상태가 노바를 막고 있을 때 GoblinKing_Nova 공격 시작을 취소한다.
    [HarmonyPatch(typeof(Humanoid), "StartAttack")]
    internal static class NovaSuppressPatch
    {
        private const string NovaItem = "GoblinKing_Nova";

        private static bool Prefix(Humanoid __instance, ref bool __result)
        {
            if (__instance == null) return true;
            var weaponPrefab = __instance.GetCurrentWeapon()?.m_dropPrefab;
            if (weaponPrefab == null || weaponPrefab.name.IndexOf(NovaItem, StringComparison.Ordinal) < 0) return true;
            var controller = __instance.GetComponent<BossPhaseController>();
            if (controller == null || !controller.Hazards.NovaSuppressed) return true;
            // Returning false skips the original StartAttack, and setting __result to false tells
            // the caller that no attack started.
            __result = false;
            return false;
        }
    }
}
