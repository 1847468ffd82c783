/*
 * Adjusts incoming damage in Character.RPC_Damage using per-character values stored in ZDOs. The
 * prefix multiplies the hit by the attacker's attack factor and by the target's taken, guard,
 * vulnerability, timed reduction and invulnerability factors. The postfix runs on the owning
 * client only and raises health back to a guard floor. Timed effects store an expiry in network
 * time milliseconds; SetReduce and ClearReduce write the reduction pair.
 */
using HarmonyLib;
using UnityEngine;

namespace Rift.Wave
{
    /// <summary>웨이브 몹 피해 보정 + 피해 잠금(무적/증가/감소) — HitData 적용.</summary>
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

        /// <summary>피해 감소 — 특정 기간에만 적용되는 받은 피해 배율. ZDO로 동기화.</summary>
        internal static void SetReduce(ZNetView nview, float mult, float seconds)
        {
            ZDO zdo = nview != null && nview.IsValid() ? nview.GetZDO() : null;
            if (zdo == null || ZNet.instance == null)
            {
                return;
            }
            zdo.Set(ReduceMultKey, Mathf.Clamp01(mult));
            // Expiry is in network time milliseconds: called at 100 seconds with seconds set to 5,
            // it stores 105000.
            zdo.Set(ReduceUntilKey, (long)(ZNet.instance.GetTimeSeconds() * 1000d + seconds * 1000d));
        }

        internal static void ClearReduce(ZNetView nview)
        {
            ZDO zdo = nview != null && nview.IsValid() ? nview.GetZDO() : null;
            if (zdo == null)
            {
                return;
            }
            zdo.Set(ReduceMultKey, 1f);
            // An expiry of 0 disables the effect, since the prefix only applies positive expiries.
            zdo.Set(ReduceUntilKey, 0L);
        }

        [HarmonyPrefix]
        private static void Prefix(Character __instance, HitData hit)
        {
            if (hit == null)
            {
                return;
            }

            // 공격력 — 공격자가 입히는 피해 배율. 기본 1 스킵
            float atk = Get(hit.GetAttacker(), AttackKey);
            if (atk != 1f)
            {
                // The factors below multiply together: attack 1.5, taken 2 and guard 0.5 give 1.5
                // times the original damage.
                hit.ApplyModifier(atk);
            }

            // 내구도 — 이 캐릭터가 받는 피해 배율.
            ZDO zdo = __instance.GetComponent<ZNetView>() != null ? __instance.GetComponent<ZNetView>().GetZDO() : null;
            if (zdo == null)
            {
                return;
            }

            float taken = zdo.GetFloat(TakenKey, 1f);
            if (taken != 1f)
            {
                hit.ApplyModifier(Mathf.Max(0f, taken));
            }

            // 방어 태세 — 받는 피해 감소
            float guard = zdo.GetFloat(GuardMultKey, 1f);
            // Guard only reduces damage; values of 1 or more are ignored.
            if (guard < 1f)
            {
                hit.ApplyModifier(Mathf.Clamp01(guard));
            }

            // 취약 — 기간 동안 받는 피해 증가.
            double nowVuln = ZNet.instance != null ? ZNet.instance.GetTimeSeconds() * 1000d : 0d;
            long vulnUntil = zdo.GetLong(VulnUntilKey, 0L);
            if (vulnUntil > 0L && nowVuln < vulnUntil)
            {
                hit.ApplyModifier(Mathf.Max(0f, zdo.GetFloat(VulnMultKey, 1f)));
            }

            // 피해 감소 — 특정 기간에만 적용되는 받은 피해 배율.
            long reduceUntil = zdo.GetLong(ReduceUntilKey, 0L);
            if (reduceUntil > 0L && nowVuln < reduceUntil)
            {
                hit.ApplyModifier(Mathf.Clamp01(zdo.GetFloat(ReduceMultKey, 1f)));
            }

            // 무적 — 기간 동안 들어오는 피해 0.
            long invUntil = zdo.GetLong(InvulnUntilKey, 0L);
            if (invUntil > 0L && nowVuln < invUntil)
            {
                // Applied last, so a zero modifier zeroes the hit whatever the earlier factors
                // were.
                hit.ApplyModifier(0f);
            }
        }

        // 방어 태세 하한 — 피해 적용 직후, 오너 클라이언트가 체력을 하한 아래로 못 내리게 복원.
        [HarmonyPostfix]
        private static void Postfix(Character __instance)
        {
            ZNetView nview = __instance.GetComponent<ZNetView>();
            if (nview == null || !nview.IsValid() || !nview.IsOwner() || __instance.IsDead())
            {
                return;
            }
            float floor = nview.GetZDO().GetFloat(GuardHpFloorKey, 0f);
            // The floor is a fraction of max health: with a floor of 0.25 and max health 400,
            // health below 100 is set back to 100.
            if (floor > 0f && __instance.GetHealthPercentage() < floor)
            {
                __instance.SetHealth(__instance.GetMaxHealth() * floor);
            }
        }

        private static float Get(Character c, string key)
        {
            ZDO zdo = c != null && c.GetComponent<ZNetView>() != null ? c.GetComponent<ZNetView>().GetZDO() : null;
            // A missing character, view or ZDO yields 1, a neutral multiplier.
            return zdo != null ? zdo.GetFloat(key, 1f) : 1f;
        }
    }
}
