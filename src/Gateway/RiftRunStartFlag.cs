/*
 * Records a run start by setting Rift_RunStarted to 1 on the gateway ZDO of the arena's slot.
 * Event arenas, negative slots and gateways not loaded locally are skipped.
 */
using UnityEngine;
namespace Rift.Gateway {
  // 런 시작 표시를 슬롯의 게이트웨이 ZDO에 기록한다.
  internal static class RiftRunStartFlag {
    internal const string Key = "Rift_RunStarted";
    internal static bool IsStarted(ZDO zdo) => zdo != null && zdo.GetInt(Key, 0) == 1;

    internal static void Mark(Rift.Arena.ArenaLifecycleComponent arena) {
      if (arena == null || arena.SlotIndex < 0 || arena.IsEvent()) return;
      if (!RiftGatewayRegistry.TryGetZdoForSlot(arena.SlotIndex, out var zdo)) {
        Plugin.Log.LogWarning($"[Rift] 시작 표시 기록 실패 — 이 클라이언트에 슬롯의 게이트웨이가 로드돼 있지 않음 slot={arena.SlotIndex}");
        return;
      }
      // Returning early on an already marked ZDO means repeated calls do not take ownership again.
      if (IsStarted(zdo)) return;
      if (!zdo.IsOwner()) zdo.SetOwner(ZDOMan.GetSessionID());
      zdo.Set(Key, 1);
    }
  }
}
