using HarmonyLib;
using Rift.Session;
using UnityEngine;

namespace Rift.Arena
{
    /// <summary>
    /// 파티 전체가 목숨을 다하면 아레나가 파괴된다. 이를 슬롯을 공유하는 다른 파티원에게 전파한다.
    /// 슬롯 번호로 ZRoutedRpc.InvokeRoutedRPC(0, "Rift.PartyFailed", slot)을 모든 세션에 보내고,
    /// 수신 측은 슬롯이 일치하는 경우에만 복귀 처리한다.
    /// </summary>
    internal static class PartyFailureRpc
    {
        private const string RpcName = "Rift.PartyFailed";

        /// <summary>ZRoutedRpc에 수신 처리기를 등록한다. ZNet.Awake에서 호출한다.</summary>
        internal static void Register()
        {
            // instance is null until ZNet creates it; the Awake postfix calls this after that.
            ZRoutedRpc.instance?.Register<int>(RpcName, OnReceive);
        }

        /// <summary>
        /// 슬롯 파티 실패를 모든 세션에 알린다. 음수 슬롯은 보내지 않는다.
        /// </summary>
        internal static void Broadcast(int slotIndex)
        {
            if (ZRoutedRpc.instance == null || slotIndex < 0) return;
            // Target 0 sends it to every peer. Receivers filter by slot ID.
            ZRoutedRpc.instance.InvokeRoutedRPC(0, RpcName, slotIndex);
        }

        private static void OnReceive(long sender, int slotIndex)
        {
            // 자신이 보낸 Broadcast는 처리하지 않는다.
            if (sender == ZDOMan.GetSessionID()) return;

            Player player = Player.m_localPlayer;
            if (player == null) return;

            // Spectators only leave spectating for that slot and are never sent through the fail
            // path.
            if (Rift.Session.SpectateController.IsSpectating)
            {
                Rift.Session.SpectateController.EndForSlot(slotIndex, "균열 종료 수신");
                return;
            }

            long id = player.GetPlayerID();
            if (ArenaDeathState.TryGetSlotIndex(id, out int mySlot))
            {
                // Members of another slot ignore the message. Slot IDs come from a hash, so two
                // rifts sharing an ID would both act on it.
                if (mySlot != slotIndex) return;
            }
            else
            {
                // 균열 상태는 없지만 귀환 위치가 남아 있으면 귀환시킨다.
                if (!ReturnPositionRegistry.TryGet(id, out _)) return;
                Plugin.Log.LogWarning($"[Rift] 파티 실패 수신 — 균열 상태는 없지만 귀환 위치가 남아 있어 구제(slot={slotIndex}, 위치={player.transform.position})");
            }

            ArenaLifecycleComponent.FailLocalPlayer(player);
        }
    }

    [HarmonyPatch(typeof(ZNet), "Awake")]
    internal static class ZNet_Awake_PartyFailureRpcPatch
    {
        [HarmonyPostfix]
        private static void Postfix()
        {
            PartyFailureRpc.Register();
        }
    }
}
