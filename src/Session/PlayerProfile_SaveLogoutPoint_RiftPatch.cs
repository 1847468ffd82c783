using HarmonyLib;
using UnityEngine;

namespace Rift.Session;

[HarmonyPatch(typeof(PlayerProfile), nameof(PlayerProfile.SaveLogoutPoint))]
internal static class PlayerProfile_SaveLogoutPoint_RiftPatch
{
    // 균열 안(고도 Y)에서 로그아웃하면 로그아웃 지점이 균열 높이로 저장된다. 재접속 시 스폰 위치가
    // 이 값을 쓰기 때문에 균열 깊이에 그대로 복귀한다.
    // 따라서 부활지점을 진입 전 것으로 되돌리고, 로그아웃 지점을 저장된 진입 전 위치(없으면 홈)로 보정한다.
    [HarmonyPostfix]
    private static void Postfix(PlayerProfile __instance)
    {
        var player = Player.m_localPlayer;
        // Only acts while the local player stands in the rift band. Anywhere else, the logout
        // point saved by the game is left as it is.
        if (player == null || !RiftSessionPersistence.InRiftBand(player.transform.position))
        {
            return;
        }

        // The spawn point is put back even on a plain logout. Otherwise a spawn set to the arena
        // bed would remain after reconnecting.
        RestoreSavedSpawn(__instance, player);

        Vector3 safe = RiftSessionPersistence.TryLoadReturn(player, out Vector3 before)
            ? before
            : __instance.GetHomePoint();

        __instance.SetLogoutPoint(safe);
        Plugin.Log.LogInfo($"[Rift] 균열 안에서 로그아웃 — 로그아웃 지점을 진입 전 위치로 보정: {safe}");
    }

    // 진입 전에 저장한 부활지점을 되돌린다. 그때 부활지점이 없었으면 지운다.
    internal static void RestoreSavedSpawn(PlayerProfile profile, Player player)
    {
        // A missing or unreadable record leaves the current spawn point untouched.
        if (!RiftSessionPersistence.TryLoadSpawn(player, out bool had, out Vector3 point))
        {
            return;
        }

        if (had)
        {
            profile.SetCustomSpawnPoint(point);
        }
        else
        {
            profile.ClearCustomSpawnPoint();
        }
    }
}
