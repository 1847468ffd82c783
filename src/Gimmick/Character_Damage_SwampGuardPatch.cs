using HarmonyLib;
using Jotunn.Managers;
using Rift.Config;
using Rift.Util;
using Rift.VFX;
using UnityEngine;

namespace Rift.Gimmick
{
    // 명중 감지 — 로컬 플레이어가 보호막(Rift_GuardMult<1)이 걸린 대상을 치면
    // 명중 지점에 파문 이펙트(0.15초 간격)를 띄우고 안내 메시지(8초 간격)를 보여 준다.
    // 애쉬랜드 보호막(Rift_AshShieldKind 가 적힌 대상)의 명중은 AshVFX.ShieldHit 가 맡는다.
    [HarmonyPatch(typeof(Character), nameof(Character.Damage))]
    internal static class Character_Damage_SwampGuardPatch
    {
        /// <summary>
        /// Static cooldowns are shared across all targets, not kept per target.
        /// </summary>
        private static float _nextNotice;
        private static float _nextRipple;

        [HarmonyPostfix]
        private static void Postfix(Character __instance, HitData hit)
        {
            if (hit == null || __instance == null || __instance is Player) return;
            ZNetView view = __instance.GetComponent<ZNetView>();
            if (view == null) return;

            Player local = Player.m_localPlayer;
            if (local == null || hit.GetAttacker() != local) return;   // 로컬 플레이어가 낸 명중만

            ZDO zdo = view.GetZDO();
            // A missing Rift_GuardMult reads as 1, meaning no shield; only values below 1 count.
            if (zdo == null || zdo.GetFloat("Rift_GuardMult", 1f) >= 1f) return;   // 보호막이 없는 대상은 무시

            // A zero hit point is treated as unset, so the target's position is used instead.
            Vector3 point = hit.m_point != Vector3.zero ? hit.m_point : __instance.transform.position;

            // 애쉬랜드 보호막(종류가 적힌 대상)은 그쪽 명중 표시로 넘기고, 늪 안내는 나머지에만 띄운다.
            int ashKind = zdo.GetInt(Rift.Boss.Skills.AshSkillCommon.ShieldKindKey, 0);
            if (ashKind != 0)
            {
                AshVFX.ShieldHit(__instance, __instance, point, ashKind, zdo.GetFloat("Rift_GuardMult", 1f));
                return;
            }

            if (Time.time >= _nextRipple)
            {
                _nextRipple = Time.time + 0.15f;
                SwampShieldView.HitRipple(local, point, __instance.GetCenterPoint());
            }

            // The ripple runs first, so ripples keep their 0.15 s cadence while the notice waits
            // out its 8 s cooldown.
            if (Time.time < _nextNotice) return;
            _nextNotice = Time.time + 8f;
            local.Message(MessageHud.MessageType.Center, RiftSwampTexts.Get("rift_jar_shield_hit_notice"), 0, null, false);
        }
    }
}
