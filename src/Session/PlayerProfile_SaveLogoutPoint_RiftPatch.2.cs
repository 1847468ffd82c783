/*
 * Postfix on PlayerProfile.SaveLogoutPoint that acts only when the local player logs out inside
 * the rift altitude band. It first puts back the spawn point recorded before entry. It then
 * overwrites the logout point with the stored pre-entry position, or with the profile's home point
 * when no such position loads.
 */
using HarmonyLib;
using UnityEngine;

namespace Rift.Session
{
    /// <summary>
    /// 아레나(고공)에서 로그아웃해도 진입 전 위치로 복귀하고,
    /// 아레나 안에서 만든 임시 부활지점을 남기지 않는다.
    /// </summary>
    [HarmonyPatch(typeof(PlayerProfile), "SaveLogoutPoint")]
    internal static class PlayerProfile_SaveLogoutPoint_RiftPatch
    {
        [HarmonyPostfix]
        private static void Postfix(PlayerProfile __instance)
        {
            Player player = Player.m_localPlayer;
            if (player == null || !RiftSessionPersistence.InRiftBand(player.transform.position))
            {
                return;
            }

            // This runs before the logout point is set, so the temporary arena bed spawn is not
            // the one left in the saved profile.
            RestoreSavedSpawn(__instance, player);

            Vector3 logout;
            logout = RiftSessionPersistence.TryLoadReturn(player, out Vector3 saved)
                ? saved
                : __instance.GetHomePoint();
            __instance.SetLogoutPoint(logout);
            Plugin.Log.LogInfo($"[Rift] 균열 안에서 로그아웃 — 로그아웃 지점을 진입 전 위치로 보정: {logout}");
        }

        /// <summary>
        /// The reconnect patch also calls this. When no spawn record loads, it returns without
        /// touching the profile, so the current custom spawn stays as it is.
        /// </summary>
        internal static void RestoreSavedSpawn(PlayerProfile profile, Player player)
        {
            if (!RiftSessionPersistence.TryLoadSpawn(
                    player,
                    out bool hadCustomSpawn,
                    out Vector3 spawnPoint))
            {
                return;
            }
            // A stored "no custom spawn" record clears the profile's spawn rather than leaving the
            // arena one in place.
            if (hadCustomSpawn)
            {
                profile.SetCustomSpawnPoint(spawnPoint);
            }
            else
            {
                profile.ClearCustomSpawnPoint();
            }
        }
    }
}
