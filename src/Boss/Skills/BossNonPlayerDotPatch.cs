/*
 * Before Character.ApplyDamage runs on a non-player, reads the float stored under "Rift_InvFloor"
 * on its ZDO and, when it is positive, asks InvulnBonusMath.ClipScale for a factor from current
 * health, max health, that value and the hit total. The total is first scaled by the enemy
 * difficulty damage scale and Game.m_playerDamageRate. A factor below 1 is applied to the whole
 * hit.
 */
using HarmonyLib;
using UnityEngine;

namespace Rift.Boss.Skills
{
    [HarmonyPatch(typeof(Character), "ApplyDamage")]
    internal static class BossNonPlayerDotPatch
    {
        private static void Prefix(Character __instance, HitData hit)
        {
            // BossSelfHitGuard runs before the player and null checks, so it sees every hit, and a
            // true result ends the prefix.
            if (BossSelfHitGuard.TryBlock("ApplyDamage", __instance, hit)) return;
            if (hit == null || __instance == null || __instance.IsPlayer()) return;
            if (__instance.GetHealth() <= 0f) return; // 이미 사망 확정/사망 흐름에서는 clip을 유입하지 않음

            ZNetView nview = __instance.GetComponent<ZNetView>();
            ZDO zdo = nview != null && nview.IsValid() ? nview.GetZDO() : null;
            float mult = zdo != null ? zdo.GetFloat("Rift_InvFloor", 0f) : 0f;
            if (mult <= 0f) return; // mult<=0 · 미설치=기본 동작

            // Without a Game instance the scale stays 1, so the raw hit total is passed on.
            float scale = Game.instance != null ? Game.instance.GetDifficultyDamageScaleEnemy(__instance.transform.position) * Game.m_playerDamageRate : 1f;
            double want = InvulnBonusMath.ClipScale(__instance.GetHealth(), __instance.GetMaxHealth(), mult, hit.GetTotalDamage() * scale);
            // A factor of 1 or more leaves the hit as it is.
            if (want < 1.0) BossSelfHitGuard.ScaleAll(hit, (float)want);
        }
    }
}
