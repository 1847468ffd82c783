/*
 * Lets the server decide whether a client is admin and sends the answer back. The local player's
 * spawn postfix calls Request. The server's OnRequest judges the sender and replies with the sync
 * RPC. OnSync stores the result in a static flag that IsLocalAdmin reads. Register must have run
 * on both sides for the exchange to work.
 */
using HarmonyLib;
using Rift.Util;
using UnityEngine;

namespace Rift.Altar;

/// <summary>
/// 서버 권위의 관리자 판정. 클라이언트는 스폰 후 서버에 요청하고
/// 서버가 판정한 결과를 받아 둔다.
/// </summary>
internal static class AdminStatus
{
    private const string RequestRpc = "Rift.AdminRequest";
    private const string SyncRpc = "Rift.AdminSync";
    private static bool _serverSaysAdmin;

    internal static bool IsLocalAdmin
    {
        // Either source is enough: the server's answer, or ZNet's own admin-or-host check for the
        // local player.
        get => _serverSaysAdmin || (ZNet.instance != null && ZNet.instance.LocalPlayerIsAdminOrHost());
    }

    internal static void Register()
    {
        if (ZRoutedRpc.instance == null) return;
        ZRoutedRpc.instance.Register<string>(RequestRpc, OnRequest);
        ZRoutedRpc.instance.Register<bool>(SyncRpc, OnSync);
    }

    internal static void Request()
    {
        if (ZRoutedRpc.instance == null) return;
        ZRoutedRpc.instance.InvokeRoutedRPC(ServerPeer.Id(), RequestRpc, "");
    }

    private static void OnRequest(long sender, string _)
    {
        if (ZNet.instance == null || !ZNet.instance.IsServer()) return;
        try
        {
            // 서버 자신의 요청(리슨/솔로 호스트)은 판정 없이 관리자로 본다.
            long hostId = ServerPeer.Id();
            bool isAdmin = sender == hostId;

            string name = null;
            if (!isAdmin)
            {
                var peer = ZNet.instance.GetPeer(sender);
                name = peer != null ? peer.m_socket.GetHostName() : null;
                // A peer that cannot be found, or that has no host name, is judged not admin.
                isAdmin = name != null && ZNet.instance.IsAdmin(name);
            }
            Plugin.Log.LogInfo($"[Rift] 관리자 판정(서버): sender={sender} host={name ?? "(서버)"} → {isAdmin}");

            ZRoutedRpc.instance.InvokeRoutedRPC(sender, SyncRpc, isAdmin);
        }
        catch (System.Exception e)
        {
            Plugin.Log.LogWarning($"[Rift] 관리자 판정 처리 실패(무시): {e.Message}");
        }
    }

    private static void OnSync(long sender, bool isAdmin)
    {
        // Each reply overwrites the flag, so a later false clears an earlier true.
        _serverSaysAdmin = isAdmin;
    }
}

[HarmonyPatch(typeof(Player), nameof(Player.OnSpawned))]
internal static class Player_OnSpawned_AdminStatusPatch
{
    [HarmonyPostfix]
    private static void Postfix(Player __instance)
    {
        if (__instance == Player.m_localPlayer) AdminStatus.Request();
    }
}
