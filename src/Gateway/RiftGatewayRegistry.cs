/*
 * Keeps the gateway components registered on this client in one static list and answers slot,
 * owner, tier and distance queries over it. The closing methods walk a copy of the list, so
 * enumeration stays valid if the list changes while Close runs. To find a slot's ZDO,
 * TryGetZdoForSlot looks only at registered gateways. FindGatewayZdos instead scans world ZDOs
 * near an arena position for gateway prefabs with the slot tag. TryFindGatewayZdo tries the first
 * and then the second, and CloseUnloadedForSlot destroys whatever the scan finds.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Rift.Gateway;

/// <summary>
/// 이 클라이언트의 균열 게이트웨이 목록 — 기존 게이트웨이를
/// 치울 때(전부 / 슬롯별 / 소유자별) 이 목록으로 닫는다.
/// </summary>
internal static class RiftGatewayRegistry
{
    private static readonly List<RiftGatewayComponent> Gateways = new();

    internal static void Add(RiftGatewayComponent gateway)
    {
        // Null and already-listed gateways are ignored, so each component appears at most once.
        if (gateway != null && !Gateways.Contains(gateway))
            Gateways.Add(gateway);
    }

    internal static void Remove(RiftGatewayComponent gateway) => Gateways.Remove(gateway);

    /// <summary>아레나 슬롯의 게이트웨이 닫기 (보스 클리어 — 보이는 입구 제거).</summary>
    internal static int CloseForSlot(int slotIndex, string reason)
    {
        // Negative slots never match; the ZDO lookups use the same guard.
        if (slotIndex < 0)
            return 0;
        var closed = 0;
        foreach (var gateway in new List<RiftGatewayComponent>(Gateways))
        {
            if (gateway == null || gateway.SlotIndex != slotIndex)
                continue;
            gateway.Close(reason);
            closed++;
        }
        return closed;
    }

    /// <summary>슬롯의 게이트웨이가 이 클라이언트에 로드돼 있으면 그 ZDO, 없으면 Rift_SlotIndex
    /// 로 월드에서 찾아 돌려준다.</summary>
    internal static bool TryFindGatewayZdo(int slotIndex, Vector3 arenaPos, out ZDO zdo)
    {
        if (TryGetZdoForSlot(slotIndex, out zdo))
            return true;
        foreach (var found in FindGatewayZdos(slotIndex, arenaPos))
        {
            zdo = found;
            return true;
        }
        zdo = null;
        return false;
    }

    /// <summary>아레나 위치 섹터에서 Rift_Gateway ZDO를 모두 찾는다(Rift_SlotIndex 태그로 거름) —
    /// 이 클라이언트에 로드돼 있지 않은 게이트웨이도 찾기 위한 것.</summary>
    private static List<ZDO> FindGatewayZdos(int slotIndex, Vector3 arenaPos)
    {
        var found = new List<ZDO>();
        if (slotIndex < 0 || ZDOMan.instance == null || ZNetScene.instance == null)
            return found;
        var sectorObjects = new List<ZDO>();
        // Gathers the ZDOs the manager holds for the zone containing arenaPos, whether or not
        // their objects are instantiated on this client.
        ZDOMan.instance.FindSectorObjects(ZoneSystem.GetZone(arenaPos), new SimulationDistance(1, 0, false),
            sectorObjects, null);
        foreach (var zdo in sectorObjects)
        {
            // The -1 default means a ZDO without the slot tag never matches, because slotIndex is
            // at least 0 here.
            if (zdo == null || !zdo.IsValid() || zdo.GetInt("Rift_SlotIndex", -1) != slotIndex)
                continue;
            var prefab = ZNetScene.instance.GetPrefab(zdo.GetPrefab());
            // The prefab name check keeps other objects that carry a Rift_SlotIndex value out of
            // the result.
            if (prefab != null && prefab.name == "Rift_Gateway")
                found.Add(zdo);
        }
        return found;
    }

    internal static bool TryGetZdoForSlot(int slotIndex, out ZDO zdo)
    {
        zdo = null;
        if (slotIndex < 0 || ZDOMan.instance == null)
            return false;
        foreach (var gateway in Gateways)
        {
            if (gateway == null || gateway.SlotIndex != slotIndex)
                continue;
            // The first registered gateway of the slot whose ZDO the manager still returns wins;
            // gateways whose lookup gives null are skipped.
            zdo = ZDOMan.instance.GetZDO(gateway.ZdoId);
            if (zdo != null)
                return true;
        }
        return false;
    }

    /// <summary>주어진 티어의 이벤트 균열만 닫는다.</summary>
    internal static int CloseEvent(string tierId, string reason)
    {
        var closed = 0;
        foreach (var gateway in new List<RiftGatewayComponent>(Gateways))
        {
            // Only event gateways whose TierId equals the given tier are closed; regular gateways
            // of that tier stay open.
            if (gateway == null || !gateway.IsEvent || gateway.TierId != tierId) continue;
            gateway.Close(reason);
            closed++;
        }
        return closed;
    }

    internal static bool CloseByZdo(ZDOID id, string reason)
    {
        foreach (var gateway in new List<RiftGatewayComponent>(Gateways))
        {
            if (gateway == null || gateway.ZdoId != id) continue;
            gateway.Close(reason);
            return true;
        }
        return false;
    }

    internal static bool HasGatewayNear(Vector3 altarPos, float radius)
    {
        foreach (var gateway in Gateways)
        {
            if (gateway == null) continue;
            var d = gateway.transform.position - altarPos;
            // Height is ignored and squared horizontal distance is compared, so a radius of 5
            // accepts a squared distance of up to 25.
            d.y = 0f;
            if (d.sqrMagnitude <= radius * radius)
                return true;
        }
        return false;
    }

    internal static int CloseUnused(long ownerId, string tierId)
    {
        // An ownerId of 0 means no owner was given, so nothing is replaced.
        if (ownerId == 0)
            return 0;

        var closed = 0;
        foreach (var gateway in new List<RiftGatewayComponent>(Gateways))
        {
            // Gateways that someone has entered are kept even when owner and tier match.
            if (gateway == null || gateway.HasEntered)
                continue;
            if (gateway.OwnerId != ownerId || gateway.TierId != tierId)
                continue;

            gateway.Close("같은 소유자의 새 게이트웨이로 교체");
            closed++;
        }

        return closed;
    }

    /// <summary>
    /// 이 클라이언트에 등록되지 않은 슬롯의 게이트웨이도 ZDO로 찾아 닫는다.
    /// </summary>
    internal static int CloseUnloadedForSlot(int slotIndex, Vector3 arenaPos)
    {
        var closed = 0;
        foreach (var zdo in FindGatewayZdos(slotIndex, arenaPos))
        {
            // 소유자가 아니면 소유권을 넘겨받고 삭제.
            if (!zdo.IsOwner())
                zdo.SetOwner(ZDOMan.GetSessionID());
            // These ZDOs are destroyed directly, and the registered list is not changed.
            ZDOMan.instance.DestroyZDO(zdo);
            closed++;
        }
        if (closed > 0)
            Plugin.Log.LogInfo($"[Rift] 로드되지 않은 게이트웨이 {closed}개를 ZDO로 닫음 (slot={slotIndex})");
        return closed;
    }
}
