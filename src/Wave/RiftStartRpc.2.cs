/*
 * Broadcasts a start request for an arena slot to every peer as a routed RPC carrying the slot
 * index and player id. Each receiver asks every live spawner in that slot to start for that
 * player. Requests are handled only on peers that have called Register.
 */
using System;
using System.Globalization;

namespace Rift.Wave
{
    /// <summary>시작 요청 명시적 전파 — 시작 요청이 전 클라이언트까지 확실히 도달하도록 라우팅 RPC로 보강.</summary>
    internal static class RiftStartRpc
    {
        private const string RpcName = "Rift.StartRequest";

        internal static void Register()
        {
            ZRoutedRpc.instance?.Register<string>(RpcName, OnReceive);
        }

        internal static void Send(int slotIndex, long playerId)
        {
            if (ZRoutedRpc.instance == null)
            {
                return;
            }
            // The payload is slot|playerId in invariant digits, for example 3|12345. Malformed
            // payloads are dropped on receipt.
            string payload = slotIndex.ToString(CultureInfo.InvariantCulture) + "|" + playerId.ToString(CultureInfo.InvariantCulture);
            ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody, RpcName, payload);
        }

        private static void OnReceive(long sender, string payload)
        {
            string[] parts = payload.Split('|');
            if (parts.Length != 2 || !int.TryParse(parts[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out int slotIndex)
                || !long.TryParse(parts[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out long playerId))
            {
                return;
            }
            // Iterates over a copy of Instances, so changes to the list during TryStartByKey do
            // not disturb the loop. Destroyed arenas and other slots are skipped.
            foreach (FloorWaveSpawner spawner in FloorWaveSpawner.Instances.ToArray())
            {
                if (spawner == null)
                {
                    continue;
                }
                Rift.Arena.ArenaLifecycleComponent lifecycle = spawner.GetComponent<Rift.Arena.ArenaLifecycleComponent>();
                if (lifecycle != null && !lifecycle.IsDestroyed && lifecycle.SlotIndex == slotIndex)
                {
                    spawner.TryStartByKey(playerId);
                }
            }
        }
    }
}
