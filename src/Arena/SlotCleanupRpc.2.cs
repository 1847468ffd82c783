/*
 * Sends a request to clear leftover arenas at a slot to the server. On the server the cleanup runs
 * directly. On a client the slot position goes over a routed RPC, and the server's handler passes
 * it to the same sweeper call. The RPC is registered after each ZNet Awake.
 */
using HarmonyLib;
using Rift.Util;
using UnityEngine;

namespace Rift.Arena;

/// <summary>
/// 슬롯에 남은 이전 아레나 정리를 서버에 위임하는 RPC.
/// </summary>
internal static class SlotCleanupRpc
{
    private const string RpcName = "Rift.ClearSlotRemnants";

    internal static void Register()
    {
        ZRoutedRpc.instance?.Register<Vector3>(RpcName, OnReceive);
    }

    internal static void Request(Vector3 slotPosition)
    {
        if (ZNet.instance == null) return;
        if (ZNet.instance.IsServer())
        {
            StaleArenaSweeper.ClearSlotRemnants(slotPosition);
        }
        else
        {
            ZRoutedRpc.instance?.InvokeRoutedRPC(ServerPeer.Id(), RpcName, slotPosition);
        }
    }

    private static void OnReceive(long sender, Vector3 slotPosition)
    {
        if (ZNet.instance == null || !ZNet.instance.IsServer()) return;
        StaleArenaSweeper.ClearSlotRemnants(slotPosition);
    }
}

[HarmonyPatch(typeof(ZNet), "Awake")]
internal static class ZNet_Awake_SlotCleanupRpcPatch
{
    [HarmonyPostfix]
    private static void Postfix() => SlotCleanupRpc.Register();
}
