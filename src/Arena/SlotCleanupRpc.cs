/*
 * Routes a request to clear leftovers at an arena slot position to the server, which runs
 * StaleArenaSweeper.ClearSlotRemnants. A ZNet.Awake postfix registers the handler.
 */
using Rift.Arena;
using Rift.Gimmick;
using Rift.Util;
using UnityEngine;

namespace Rift.Arena
{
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
        // A host clears directly. Clients send to the server peer, and the handler does nothing on
        // a non-server.
        if (ZNet.instance.IsServer()) { StaleArenaSweeper.ClearSlotRemnants(slotPosition); return; }
        ZRoutedRpc.instance?.InvokeRoutedRPC(ServerPeer.Id(), RpcName, slotPosition);
    }

    private static void OnReceive(long sender, Vector3 slotPosition)
    {
        if (ZNet.instance == null || !ZNet.instance.IsServer()) return;
        StaleArenaSweeper.ClearSlotRemnants(slotPosition);
    }
}

[HarmonyLib.HarmonyPatch(typeof(ZNet), "Awake")]
internal static class ZNet_Awake_SlotCleanupRpcPatch
{
    [HarmonyLib.HarmonyPostfix]
    private static void Postfix() => SlotCleanupRpc.Register();
}
}
