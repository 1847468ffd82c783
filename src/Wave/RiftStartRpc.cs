/*
 * Sends a start request to every peer as a routed RPC whose string is the slot index and a player
 * ID joined by "|", written in invariant culture. Each receiver drops payloads that do not parse
 * as those two numbers. It then calls TryStartByKey with the player ID on each spawner whose arena
 * lifecycle exists, is not destroyed and matches the slot. Register does nothing while
 * ZRoutedRpc.instance is null, so it must run after that exists.
 */
using System.Globalization;

namespace Rift.Wave
{
    internal static class RiftStartRpc
    {
        private const string RpcName = "Rift.StartRequest";

        internal static void Register()
        {
            ZRoutedRpc.instance?.Register<string>(RpcName, OnReceive);
        }

        internal static void Send(int slotIndex, long playerId)
        {
            if (ZRoutedRpc.instance == null) return;
            // Example: slot 3 and player 42 send "3|42".
            string payload = slotIndex.ToString(CultureInfo.InvariantCulture) + "|" + playerId.ToString(CultureInfo.InvariantCulture);
            ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody, RpcName, payload);
        }

        private static void OnReceive(long sender, string payload)
        {
            string[] parts = payload.Split('|');
            if (parts.Length != 2) return;
            if (!int.TryParse(parts[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out int slot)) return;
            if (!long.TryParse(parts[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out long playerId)) return;
            // Loops over an array copy, so changes to Instances during TryStartByKey do not
            // disturb the loop.
            foreach (FloorWaveSpawner spawner in FloorWaveSpawner.Instances.ToArray())
            {
                if (spawner == null) continue;
                Arena.ArenaLifecycleComponent lifecycle = spawner.GetComponent<Arena.ArenaLifecycleComponent>();
                if (lifecycle == null || lifecycle.IsDestroyed || lifecycle.SlotIndex != slot) continue;
                spawner.TryStartByKey(playerId);
            }
        }
    }
}
