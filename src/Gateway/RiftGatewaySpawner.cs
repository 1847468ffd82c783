/*
 * Places the Rift_Gateway prefab at an altar or in front of the player and writes its metadata
 * into the gateway's ZDO, so other clients see the same owner, tier and limits. SpawnAbove handles
 * normal gateways: it first closes the same owner's unused gateways of that tier, then sets a
 * player limit of 1, or 2 with a party peer. SpawnEvent and SpawnEventFree only work out a
 * position and a fallback rotation, then call SpawnEventAt, which writes the event tag and any
 * gimmick, reward and dungeon-seed values. Swamp gateways sit 3 m above the ground at the altar;
 * other tiers are placed relative to the altar's measured mesh top.
 */
using UnityEngine;

namespace Rift.Gateway;

/// <summary>
/// 소환의 제단 앞에 균열 게이트웨이를 불러낸다.
/// ZDO에 소유자 / 티어 등을 기록해서 다른 플레이어도 같은 입구를 본다.
/// </summary>
internal static class RiftGatewaySpawner
{
    /// <summary>
    /// These key names are read elsewhere: EnteredKey by RiftRunStartFlag, and the SlotIndexKey
    /// string matches the tag the registry filters on.
    /// </summary>
    internal const string OwnerIdKey = "Rift_OwnerId";
    internal const string MaxPlayersKey = "Rift_MaxPlayers";
    internal const string PartyPeerKey = "Rift_PartyPeer";
    internal const string TierIdKey = "Rift_TierId";
    internal const string OwnerPeerKey = "Rift_OwnerPeer";
    internal const string SlotIndexKey = "Rift_SlotIndex";
    internal const string SlotPosKey = "Rift_SlotPos";
    internal const string EnteredKey = "Rift_Entered";
    internal const string MembersKey = "Rift_GateMembers";
    internal const string EventKey = "Rift_Event";

    /// <summary>측정한 제단 높이의 상한.</summary>
    private const float MaxAltarHeight = 4f;
    /// <summary>
    /// Height used when the altar has no MeshRenderer to measure.
    /// </summary>
    private const float FallbackAltarHeight = 1.2f;

    /// <summary>게이트웨이를 제단 윗면보다 이만큼 낮춘다.</summary>
    private const float GatewayLowerOffset = 2f;

    /// <summary>자유 배치 — 플레이어 앞 거리와 지면 위 높이.</summary>
    private const float FreeFrontDistance = 4f;
    private const float FreeRaiseHeight = 1f;

    /// <summary>늪 전용: 제단 바로 위 지면에서 3m 높이에 둔다.</summary>
    private const float SwampFrontDistance = 0f;
    /// <summary>
    /// With a distance of 0, the swamp gateway sits straight over the altar's x and z, whatever
    /// side the player stands on.
    /// </summary>
    private const float SwampRaiseHeight = 3f;

    internal static GameObject SpawnAbove(OfferingBowl altar, Vector3 facePosition, string tierId,
        long ownerId = 0, long partyPeerId = 0)
    {
        var prefab = ZNetScene.instance.GetPrefab("Rift_Gateway");
        if (prefab == null)
        {
            Plugin.Log.LogError("[Rift] Rift_Gateway 프리팹을 찾을 수 없음 — 등록 실패했을 가능성");
            return null;
        }

        // 같은 소유자 / 같은 티어의 미사용 게이트웨이 정리.
        var closed = RiftGatewayRegistry.CloseUnused(ownerId, tierId);
        if (closed > 0)
            Plugin.Log.LogInfo($"[Rift] 이전 미사용 게이트웨이 {closed}개를 새 게이트웨이로 교체");

        // 늪은 제단 앞 지면 기준, 그 외는 제단 윗면 기준.
        var position = tierId == "swamp"
            ? GetAltarFront(altar, facePosition)
            : GetAltarTop(altar);

        var toFace = facePosition - position;
        toFace.y = 0f;

        // Turns the gateway to face the player on the horizontal plane; when the player is within
        // 0.1 m horizontally (squared 0.01), the altar's rotation is used instead.
        var rotation = toFace.sqrMagnitude > 0.01f
            ? Quaternion.LookRotation(toFace.normalized, Vector3.up)
            : altar.transform.rotation;

        var gateway = Object.Instantiate(prefab, position, rotation);

        var zdo = gateway.GetComponent<ZNetView>()?.GetZDO();
        // Without a ZDO the gateway is still returned, but it carries no owner, tier or limit
        // values.
        if (zdo != null)
        {
            zdo.Set(OwnerIdKey, ownerId);
            zdo.Set(MaxPlayersKey, partyPeerId != 0 ? 2 : 1);
            zdo.Set(PartyPeerKey, partyPeerId);
            zdo.Set(TierIdKey, tierId ?? "");
            // OwnerPeerKey stores the session ID of the client that created the gateway, which is
            // separate from ownerId.
            zdo.Set(OwnerPeerKey, ZDOMan.GetSessionID());
        }

        // 파티 게이트는 유지 대상으로 등록한다.
        if (partyPeerId != 0)
            Wave.RiftPersist.Keep(gateway);

        Plugin.Log.LogInfo(
            $"[Rift] {tierId} 균열 게이트웨이 생성: {position} 방향={rotation.eulerAngles.y:F0}도 (partyPeer={partyPeerId}, owner={ownerId})");
        return gateway;
    }

    /// <summary>
    /// 제단에 이벤트 균열을 생성한다 — 위치는 SpawnAbove와 같고, ZDO에
    /// 이벤트 태그와 기믹 / 보상 / 던전 시드 메타데이터를 기록한다.
    /// </summary>
    internal static GameObject SpawnEvent(OfferingBowl altar, Vector3 facePosition, string tierId,
        long ownerId,
        string gimmickCsv = "", string gimmickHpCsv = "", string gimmickCfg = "",
        string eventReward = "", string gimmickHold = "", int dungeonSeed = 0)
    {
        // Uses the same placement rule as SpawnAbove, but closes no unused gateways and falls back
        // to the altar's rotation for facing.
        var position = tierId == "swamp"
            ? GetAltarFront(altar, facePosition)
            : GetAltarTop(altar);
        return SpawnEventAt(position, facePosition, altar.transform.rotation, tierId, ownerId,
            gimmickCsv, gimmickHpCsv, gimmickCfg, eventReward, gimmickHold, dungeonSeed);
    }

    /// <summary>
    /// 제단 없이 플레이어가 바라보는 방향 4m 앞의 지면(GetSolidHeight)에 이벤트 균열을 생성한다.
    /// 그 외는 SpawnEvent와 같다.
    /// </summary>
    internal static GameObject SpawnEventFree(
        Vector3 playerPosition, Vector3 playerForward, string tierId, long ownerId,
        string gimmickCsv = "", string gimmickHpCsv = "", string gimmickCfg = "",
        string eventReward = "", string gimmickHold = "", int dungeonSeed = 0)
    {
        var forward = playerForward;
        forward.y = 0f;
        // The vertical part is dropped; if the player looks straight up or down, world forward is
        // used so the gateway still lands 4 m out.
        forward = forward.sqrMagnitude < 0.01f ? Vector3.forward : forward.normalized;
        var position = playerPosition + forward * FreeFrontDistance;
        if (ZoneSystem.instance != null && ZoneSystem.instance.GetSolidHeight(position, out var height, 4))
            position.y = height + FreeRaiseHeight;
        else
            position.y = playerPosition.y + FreeRaiseHeight;
        Plugin.Log.LogInfo($"[Rift] {tierId} 이벤트 균열 자유 배치: {position} (플레이어 {playerPosition})");
        // Faces back toward the player; because the player is 4 m away horizontally,
        // SpawnEventAt's own facing calculation gives the same direction.
        var rotation = Quaternion.LookRotation(-forward, Vector3.up);
        return SpawnEventAt(position, playerPosition, rotation, tierId, ownerId,
            gimmickCsv, gimmickHpCsv, gimmickCfg, eventReward, gimmickHold, dungeonSeed);
    }

    private static GameObject SpawnEventAt(
        Vector3 position, Vector3 facePosition, Quaternion fallbackRotation, string tierId,
        long ownerId,
        string gimmickCsv, string gimmickHpCsv, string gimmickCfg,
        string eventReward, string gimmickHold, int dungeonSeed)
    {
        var prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab("Rift_Gateway") : null;
        if (prefab == null)
        {
            Plugin.Log.LogError("[Rift] Rift_Gateway 프리팹을 찾을 수 없음 - 이벤트 균열 생성 실패");
            return null;
        }

        var toFace = facePosition - position;
        toFace.y = 0f;
        var rotation = toFace.sqrMagnitude > 0.01f
            ? Quaternion.LookRotation(toFace.normalized, Vector3.up)
            : fallbackRotation;

        var gateway = Object.Instantiate(prefab, position, rotation);
        var zdo = gateway.GetComponent<ZNetView>()?.GetZDO();
        if (zdo == null)
        {
            Plugin.Log.LogWarning("[Rift] 이벤트 게이트웨이 ZDO를 얻지 못함");
            return gateway;
        }

        zdo.Set(OwnerIdKey, ownerId);
        // Event gateways store a player limit of 0 and no party peer; 0L keeps the stored value a
        // long, the same type SpawnAbove writes.
        zdo.Set(MaxPlayersKey, 0);
        zdo.Set(PartyPeerKey, 0L);
        zdo.Set(TierIdKey, tierId ?? "");
        zdo.Set(OwnerPeerKey, ZDOMan.GetSessionID());
        zdo.Set(EventKey, 1);

        // 아레나 기믹 메타데이터는 프리팹 기본값이 아니라 ZDO에 실어 보낸다.
        if (!string.IsNullOrEmpty(gimmickCsv) && !string.IsNullOrEmpty(gimmickHpCsv))
        {
            zdo.Set("Rift_Gimmicks", gimmickCsv);
            zdo.Set("Rift_GimmickHp", gimmickHpCsv);
            if (!string.IsNullOrEmpty(gimmickCfg))
                zdo.Set("Rift_GimmickCfg", gimmickCfg);
            if (!string.IsNullOrEmpty(gimmickHold))
                zdo.Set("Rift_GimmickHold", gimmickHold);
        }
        if (!string.IsNullOrEmpty(eventReward))
            zdo.Set("Rift_EventReward", eventReward);

        // 한번 기록된 던전 시드는 덮어쓰지 않고 그대로 재사용한다.
        if (dungeonSeed > 0 && zdo.GetInt("Rift_DungeonSeed", 0) == 0)
        {
            // The generator version is stored next to the seed, and only when the seed is first
            // written.
            zdo.Set("Rift_DungeonSeed", dungeonSeed);
            zdo.Set("Rift_DungeonGenVer", Rift.Dungeon.Gen.DungeonGenerator.GenVersion);
        }

        // Every event gateway is kept through RiftPersist, while SpawnAbove keeps only party
        // gateways.
        Wave.RiftPersist.Keep(gateway);

        return gateway;
    }

    /// <summary>
    /// 늪 전용 — 제단에서 플레이어 쪽 방향으로 SwampFrontDistance만큼 떨어진 지점의
    /// 지면 높이에 SwampRaiseHeight를 더한 위치.
    /// </summary>
    private static Vector3 GetAltarFront(OfferingBowl altar, Vector3 facePosition)
    {
        var altarPosition = altar.transform.position;
        var toPlayer = facePosition - altarPosition;
        toPlayer.y = 0f;
        // Falls back to the altar's forward when the player stands on the altar; with
        // SwampFrontDistance at 0, the choice does not change the position.
        toPlayer = toPlayer.sqrMagnitude < 0.01f ? altar.transform.forward : toPlayer.normalized;

        var position = altarPosition + toPlayer * SwampFrontDistance;
        if (ZoneSystem.instance != null && ZoneSystem.instance.GetSolidHeight(position, out var height, 1000))
            position.y = height + SwampRaiseHeight;
        else
            position.y = altarPosition.y + SwampRaiseHeight;

        Plugin.Log.LogInfo(
            $"[Rift] 늪 제단 앞 게이트웨이 위치: {position} (제단 {altarPosition}, 거리 {SwampFrontDistance}m, 높이 +{SwampRaiseHeight}m)");
        return position;
    }

    private static Vector3 GetAltarTop(OfferingBowl altar)
    {
        var root = altar.transform.position;
        var highestY = 0f;
        var found = false;

        foreach (var renderer in altar.GetComponentsInChildren<MeshRenderer>())
        {
            var maxY = renderer.bounds.max.y;
            // Tracks the highest world-space top across all child meshes; the found flag starts
            // from the first mesh rather than from 0.
            highestY = found ? Mathf.Max(highestY, maxY) : maxY;
            found = true;
        }

        var measuredHeight = found ? highestY - root.y : FallbackAltarHeight;
        // Example: a mesh top 5.3 m above the origin clamps to 4, giving root.y + 2; no mesh gives
        // 1.2, so root.y − 0.8; a top below the origin clamps to 0, giving root.y − 2.
        var altarHeight = Mathf.Clamp(measuredHeight, 0f, MaxAltarHeight);

        Plugin.Log.LogInfo(
            $"[Rift] 제단 윗면: 원점 y={root.y:F2} 메시 윗면 높이={(found ? measuredHeight.ToString("F2") : "메시 없음")} -> 사용 높이={altarHeight:F2}");

        // 제단 윗면에서 GatewayLowerOffset만큼 낮춘 위치.
        return new Vector3(root.x, root.y + altarHeight - GatewayLowerOffset, root.z);
    }
}
