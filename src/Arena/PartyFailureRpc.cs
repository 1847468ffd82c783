using HarmonyLib;
using Rift.Session;
using UnityEngine;

namespace Rift.Arena
{
    /// <summary>
    /// Party-wide failure notice. One routed message carries the run's slot. A receiver whose
    /// persisted run matches that slot runs the same local failure pipeline as
    /// <see cref="ArenaLifecycleComponent.FailLocalPlayer"/>. A receiver with no arena state
    /// is still failed when it holds a leftover return position. A spectator ends its
    /// spectate for that slot instead.
    /// </summary>
    [HarmonyPatch(typeof(ZNet), "Awake")]
    internal static class ZNet_Awake_PartyFailureRpcPatch
    {
        [HarmonyPostfix]
        private static void Postfix()
        {
            // This runs on every ZNet Awake, so the handler is registered again for each new ZNet.
            PartyFailureRpc.Register();
        }
    }

    internal static class PartyFailureRpc
    {
        private const string RpcName = "Rift.PartyFailed";

        internal static void Register()
        {
            ZRoutedRpc.instance?.Register<int>(RpcName, OnReceive);
        }

        internal static void Broadcast(int slotIndex)
        {
            if (ZRoutedRpc.instance == null || slotIndex < 0) return;
            // Target 0 addresses every peer. Negative slot indices are never sent.
            ZRoutedRpc.instance.InvokeRoutedRPC(0L, RpcName, slotIndex);
        }

        private static void OnReceive(long sender, int slotIndex)
        {
            // The sender's own copy of the broadcast is ignored.
            if (sender == ZDOMan.GetSessionID()) return;

            var localPlayer = Player.m_localPlayer;
            if (localPlayer == null) return;

            // A spectator ends its spectate of the failed run instead of being failed itself.
            if (SpectateController.IsSpectating)
            {
                SpectateController.EndForSlot(slotIndex, "균열 종료 수신");
                return;
            }

            var playerId = localPlayer.GetPlayerID();
            if (ArenaDeathState.TryGetSlotIndex(playerId, out var ownSlot))
            {
                // Members of a different run ignore the notice.
                if (ownSlot != slotIndex) return;
            }
            else
            {
                // No arena state: fail the player only if a leftover return position remains.
                if (ReturnPositionRegistry.TryGet(playerId, out var stuckPos))
                {
                    Plugin.Log.LogWarning($"[Rift] 파티 실패 수신 — 균열 상태는 없지만 귀환 위치가 남아 있어 구제(slot={slotIndex}, 위치={localPlayer.transform.position})");
                }
                else return;
            }

            // Reached only for a matching slot, or for a player with no slot but a leftover return
            // position.
            ArenaLifecycleComponent.FailLocalPlayer(localPlayer);
        }
    }
}
