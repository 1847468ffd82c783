using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Managers;
using Rift.Config;
using Rift.Util;
using Rift.VFX;
using UnityEngine;

namespace Rift.Gimmick
{
    // 보호막 튕김 감지 — 로컬 플레이어가 봉인 보호막(Rift_SealShield 만료 시각이 아직 지나지 않음)이
    // 걸린 대상을 치면 안내 메시지와 명중 지점의 튕김 이펙트를 보여 준다(2초 간격).
    [HarmonyPatch(typeof(Character), nameof(Character.Damage))]
    internal static class Character_Damage_TwinSealsPatch
    {
        private static float _nextNotice;

        [HarmonyPostfix]
        private static void Postfix(Character __instance, HitData hit)
        {
            if (hit == null || __instance == null || __instance is Player) return;
            ZNetView view = __instance.GetComponent<ZNetView>();
            if (view == null) return;

            Player local = Player.m_localPlayer;
            if (local == null || hit.GetAttacker() != local) return;   // 로컬 플레이어가 낸 명중만
            // The cooldown is checked before the ZDO read, so hits within 2 s of a notice skip all
            // further work.
            if (Time.time < _nextNotice) return;

            ZDO zdo = view.GetZDO();
            if (zdo == null || ZNet.instance == null) return;

            long shieldUntil = zdo.GetLong("Rift_SealShield", 0L);   // 보호막 만료 시각(ms)
            // The expiry is in milliseconds while network time is in seconds, so time is
            // multiplied by 1000; zero or less means no shield was set.
            if (shieldUntil <= 0L || ZNet.instance.GetTimeSeconds() * 1000d >= shieldUntil) return;

            // The cooldown only starts when a shielded hit is actually shown, so unshielded hits
            // never delay the next notice.
            _nextNotice = Time.time + 2f;
            local.Message(MessageHud.MessageType.Center, RiftSealTexts.Get("rift_seal_shield_hit"), 0, null, false);

            Vector3 point = hit.m_point != Vector3.zero ? hit.m_point : __instance.transform.position;
            SealVFX.ShieldBounce(local, point);
        }
    }
}
