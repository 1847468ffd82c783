/*
 * Adjusts damage arriving through Character.RPC_Damage with multipliers and timers stored on ZDOs.
 * The prefix logs the hit and zeroes self-inflicted hits on characters that have a
 * BossPhaseController. It then applies the attacker's attack multiplier, the target's taken and
 * guard multipliers, timed vulnerability, timed reduction, timed invulnerability and an HP floor.
 * The postfix, on the owner only, lifts health back to a guard floor fraction. End times are
 * server milliseconds compared with ZNet time.
 */
using HarmonyLib;
using Rift.Boss;
using Rift.Boss.Skills;
using Rift.Session;
using UnityEngine;

namespace Rift.Wave
{
    [HarmonyPatch(typeof(Character), "RPC_Damage")]
    internal static class RiftDamagePatch
    {
        internal const string AttackKey = "Rift_AtkMult";
        internal const string TakenKey = "Rift_TakenMult";
        internal const string InvulnUntilKey = "Rift_InvulnUntil";
        internal const string VulnUntilKey = "Rift_VulnUntil";
        internal const string VulnMultKey = "Rift_VulnMult";
        internal const string GuardMultKey = "Rift_GuardMult";
        internal const string GuardHpFloorKey = "Rift_GuardHpFloor";
        internal const string ReduceMultKey = "Rift_ReduceMult";
        internal const string ReduceUntilKey = "Rift_ReduceUntil";
        internal const string HpFloorKey = "Rift_HpFloor";

        /// <summary>
        /// Example: mult 0.6 for 5 seconds at server time 100 s stores 0.6 and 105000; nothing is
        /// written without a valid ZDO or a ZNet instance.
        /// </summary>
        internal static void SetReduce(ZNetView nview, float mult, float seconds)
        {
            ZDO zdo = nview != null && nview.IsValid() ? nview.GetZDO() : null;
            if (zdo == null || ZNet.instance == null) return;
            zdo.Set(ReduceMultKey, Mathf.Clamp01(mult));
            zdo.Set(ReduceUntilKey, (long)(ZNet.instance.GetTimeSeconds() * 1000d + seconds * 1000d));
        }

        /// <summary>
        /// Multiplier 1 and end time 0 make the prefix skip the reduction step.
        /// </summary>
        internal static void ClearReduce(ZNetView nview)
        {
            ZDO zdo = nview != null && nview.IsValid() ? nview.GetZDO() : null;
            if (zdo == null) return;
            zdo.Set(ReduceMultKey, 1f);
            zdo.Set(ReduceUntilKey, 0L);
        }

        [HarmonyPrefix]
        private static void Prefix(Character __instance, HitData hit)
        {
            if (hit == null) return;
            Boss.Skills.MistDamageLog.Record(__instance, hit); // §6 계약 교정: hit 확정 즉시 진단 기록
            if (!(__instance is Player) && __instance.GetComponent<BossPhaseController>() != null)
            {
                // Passes whether the attacker is the character itself and whether the hit type is
                // Self.
                if (AshP4Math.IsSelfInflicted((Object)hit.GetAttacker() == (Object)__instance,
                                              hit.m_hitType == HitData.HitType.Self))
                {
                    BossSelfHitGuard.ZeroAll(hit);
                    return;
                }
                if (BossSelfHitGuard.TryBlock("RPC_Damage", __instance, hit)) return;
            }
            // The attack multiplier comes from the attacker's ZDO and falls back to 1 when there
            // is no attacker or ZDO.
            float atk = Get(hit.GetAttacker(), AttackKey);
            if (atk != 1f) hit.ApplyModifier(atk);
            ZDO zdo = __instance.GetComponent<ZNetView>() != null ? __instance.GetComponent<ZNetView>().GetZDO() : null;
            if (zdo == null) return;
            float taken = zdo.GetFloat(TakenKey, 1f);
            // A negative taken multiplier is clamped to 0, and the guard multiplier is only used
            // below 1, so the guard step never raises damage.
            if (taken != 1f) BossSelfHitGuard.ScaleAll(hit, Mathf.Max(0f, taken));
            float guard = zdo.GetFloat(GuardMultKey, 1f);
            if (guard < 1f) BossSelfHitGuard.ScaleAll(hit, Mathf.Clamp01(guard));
            // Without ZNet, now is 0, so every timed effect with a positive end time counts as
            // active.
            double now = ZNet.instance != null ? ZNet.instance.GetTimeSeconds() * 1000d : 0;
            long vulnUntil = zdo.GetLong(VulnUntilKey, 0);
            if (vulnUntil > 0 && now < vulnUntil) BossSelfHitGuard.ScaleAll(hit, Mathf.Max(0f, zdo.GetFloat(VulnMultKey, 1f)));
            long reduceUntil = zdo.GetLong(ReduceUntilKey, 0);
            if (reduceUntil > 0 && now < reduceUntil) BossSelfHitGuard.ScaleAll(hit, Mathf.Clamp01(zdo.GetFloat(ReduceMultKey, 1f)));
            long invulnUntil = zdo.GetLong(InvulnUntilKey, 0);
            // Invulnerability comes after the multipliers and zeroes the hit whatever they did.
            if (invulnUntil > 0 && now < invulnUntil) BossSelfHitGuard.ZeroAll(hit);
            // 받는 피해를 hpFloor까지만 통과 — HP가 최대 HP × hpFloor 아래로 내려가지 않음
            float hpFloor = zdo.GetFloat(HpFloorKey, 0f);
            if (hpFloor > 0f && __instance.GetHealth() > 0f)
            {
                // Example: max 1000, health 400, floor 0.3 give headroom 100; a 250 hit is scaled
                // by 0.4 to 100, leaving 300. At or below the floor, headroom is 0 or negative and
                // Clamp01 zeroes the hit.
                float headroom = __instance.GetHealth() - __instance.GetMaxHealth() * hpFloor;
                float total = hit.GetTotalDamage();
                if (total > 0f && total > headroom)
                    BossSelfHitGuard.ScaleAll(hit, Mathf.Clamp01(headroom / total));
            }
        }

        [HarmonyPostfix]
        private static void Postfix(Character __instance)
        {
            ZNetView nview = __instance.GetComponent<ZNetView>();
            if (nview == null || !nview.IsValid() || !nview.IsOwner() || __instance.IsDead()) return;
            float floor = nview.GetZDO().GetFloat(GuardHpFloorKey, 0f);
            // Example: floor 0.25 with max 800 and health at 15% sets health to 200.
            if (floor > 0f && __instance.GetHealthPercentage() < floor) __instance.SetHealth(__instance.GetMaxHealth() * floor);
        }

        private static float Get(Character c, string key)
        {
            ZDO zdo = c != null && c.GetComponent<ZNetView>() != null ? c.GetComponent<ZNetView>().GetZDO() : null;
            return zdo != null ? zdo.GetFloat(key, 1f) : 1f;
        }
    }
}
