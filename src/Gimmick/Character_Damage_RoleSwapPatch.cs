using HarmonyLib;
using Rift.Config;
using Rift.Util;
using UnityEngine;

namespace Rift.Gimmick
{
    // 명중 감지 — 로컬 플레이어가 플레이어가 아닌 대상에게 피해를 준 명중이면 역할 전환 호스트에 알린다.
    // 지속 피해·환경 피해·자해는 명중으로 세지 않는다.
    [HarmonyPatch(typeof(Character), nameof(Character.Damage))]
    internal static class Character_Damage_RoleSwapPatch
    {
        [HarmonyPostfix]
        private static void Postfix(Character __instance, HitData hit)
        {
            var host = RoleSwapHost.Instance;
            // Every Character.Damage postfix runs this, so it exits early when no host instance
            // exists.
            if (host == null || hit == null) return;

            Player local = Player.m_localPlayer;
            if (local == null || __instance == null || __instance is Player) return;   // 플레이어가 아닌 대상에 대한 명중만
            // Zero or negative total damage is not a hit, even when the local player is the
            // attacker.
            if (hit.GetAttacker() != local || hit.GetTotalDamage() <= 0f) return;   // 로컬 플레이어가 낸 명중만
            if (IsDamageOverTime(hit.m_hitType)) return;    // 지속 피해(화상·독·냉기·연기)와 자해는 명중 아님 -> 제외

            host.OnHitLanded();
        }

        // 직접 공격이 아닌 피해 유형 — 일정 간격으로 반복해 들어오므로 명중 횟수에 넣지 않는다.
        private static bool IsDamageOverTime(HitData.HitType type)
        {
            // Self is grouped here so self-damage is also excluded from the hit count.
            return type == HitData.HitType.Burning || type == HitData.HitType.Poisoned
                || type == HitData.HitType.Freezing || type == HitData.HitType.Smoke
                || type == HitData.HitType.Self;
        }
    }
}
