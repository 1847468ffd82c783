/*
 * Connects a gateway's trigger volume to the gateway and keeps run-start and clear flags on the
 * gateway's ZDO. The trigger component forwards only the local player to the RiftGatewayComponent
 * found on a parent. It calls Enter on entry and, while a rejoin is pending, retries from
 * OnTriggerStay at most once per second. RiftRunStartFlag writes integer 1 under its two keys
 * after taking ZDO ownership, and skips event arenas and negative slots.
 */
using Rift.Arena;
using UnityEngine;

namespace Rift.Gateway;

internal class RiftGatewayTriggerComponent : MonoBehaviour
{
    private RiftGatewayComponent _gateway;

    private float _nextStayRetry;

    private void Awake()
    {
        // Looked up in the parents; when none is found, both trigger handlers return without
        // acting.
        _gateway = GetComponentInParent<RiftGatewayComponent>();
    }

    private void OnTriggerStay(Collider colliderIn)
    {
        if (_gateway == null
            || Time.time < _nextStayRetry)
            return;
        var player = colliderIn.GetComponent<Player>();
        if (player == null || Player.m_localPlayer != player || !_gateway.HasPendingRejoin(player))
            return;
        // The next retry time is set before Enter, so a player standing in the trigger causes at
        // most one call per second.
        _nextStayRetry = Time.time + 1f;
        _gateway.Enter(player);
    }

    private void OnTriggerEnter(Collider colliderIn)
    {
        if (_gateway == null)
            return;

        var player = colliderIn.GetComponent<Player>();
        if (player == null || Player.m_localPlayer != player)
            return;

        _gateway.Enter(player);
    }
}

/// <summary>
/// 아레나 슬롯의 게이트웨이 ZDO에 런 시작 / 클리어 표시를 기록한다.
/// </summary>
internal static class RiftRunStartFlag
{
    internal const string Key = "Rift_RunStarted";
    internal const string ClearedKey = "Rift_GateCleared";

    internal static bool IsStarted(ZDO zdo)
        => zdo != null && zdo.GetInt(Key, 0) == 1;

    internal static bool IsCleared(ZDO zdo)
        => zdo != null && zdo.GetInt(ClearedKey, 0) == 1;

    internal static void MarkCleared(ArenaLifecycleComponent arena)
    {
        if (arena == null || arena.SlotIndex < 0 || arena.IsEvent()) return;
        // Unlike Mark, this also searches the arena's sector for the ZDO, so it can succeed when
        // the gateway is not loaded on this client.
        if (!RiftGatewayRegistry.TryFindGatewayZdo(arena.SlotIndex, arena.transform.position, out var zdo))
        {
            Plugin.Log.LogWarning($"[Rift] 클리어 표시 기록 실패 — 슬롯의 게이트웨이 ZDO를 찾지 못함 slot={arena.SlotIndex}");
            return;
        }
        // If the flag is already set, ownership is left alone and nothing is written.
        if (IsCleared(zdo)) return;
        if (!zdo.IsOwner()) zdo.SetOwner(ZDOMan.GetSessionID());
        zdo.Set(ClearedKey, 1);
    }

    /// <summary>로컬에 로드된 슬롯의 게이트웨이 ZDO에 기록된 입장 수.</summary>
    internal static bool TryGetEnteredCount(int slotIndex, out int entered)
    {
        entered = 0;
        if (!RiftGatewayRegistry.TryGetZdoForSlot(slotIndex, out var zdo) || zdo == null)
            return false;
        entered = zdo.GetInt(RiftGatewaySpawner.EnteredKey, 0);
        return true;
    }

    internal static void Mark(ArenaLifecycleComponent arena)
    {
        if (arena == null || arena.SlotIndex < 0 || arena.IsEvent()) return;
        if (!RiftGatewayRegistry.TryGetZdoForSlot(arena.SlotIndex, out var zdo))
        {
            Plugin.Log.LogWarning($"[Rift] 시작 표시 기록 실패 — 이 클라이언트에 슬롯의 게이트웨이가 로드돼 있지 않음 slot={arena.SlotIndex}");
            return;
        }
        if (IsStarted(zdo)) return;
        if (!zdo.IsOwner()) zdo.SetOwner(ZDOMan.GetSessionID());
        zdo.Set(Key, 1);
    }
}
