using UnityEngine;
namespace Rift.Gateway {
  // 제단(= OfferingBowl) 위에 Rift Gateway를 소환하고 ZDO에 균열 정보를 기록한다.
  static class RiftGatewaySpawner {
    // ---- 게이트웨이 ZDO 키 ----
    internal const string OwnerIdKey   = "Rift_OwnerId";   // 균열 레코드 id
    internal const string MaxPlayersKey = "Rift_MaxPlayers"; // 1 = 개인, 2 = 파티
    internal const string PartyPeerKey = "Rift_PartyPeer";   // 지목된 파티원 peer id (0 = 개인)
    internal const string TierIdKey    = "Rift_TierId";    // 난이도 단계 = 제단 단계의 id (예: swamp)
    // 게이트웨이를 생성한 peer의 세션 id
    internal const string OwnerPeerKey = "Rift_OwnerPeer";
    internal const string SlotIndexKey = "Rift_SlotIndex";  // 슬롯 인덱스
    internal const string SlotPosKey   = "Rift_SlotPos";    // 슬롯 위치 문자열
    internal const string EnteredKey   = "Rift_Entered";    // 이 게이트웨이에서 런 입장이 1회라도 성공했는가
    internal const string EventKey     = "Rift_Event"; // 1 = 이벤트 균열

    // 제단 높이는 메시 바운드 윗면으로 재어 0 ~ MaxAltarHeight로 자르고, 메시가 없으면
    // FallbackAltarHeight를 쓴다. 게이트웨이는 그 높이에서 GatewayLowerOffset만큼 아래에 둔다.
    // 늪 단계는 제단 앞 지면에서 SwampRaiseHeight 위에 둔다.
    private const float MaxAltarHeight = 4f;
    private const float FallbackAltarHeight = 1.2f;
    private const float GatewayLowerOffset = 2f;
    private const float SwampFrontDistance = 0f;
    private const float SwampRaiseHeight = 3f;

    // 생성된 게이트웨이(GameObject)를 반환한다 (프리팹이 없으면 null). ownerId는 균열 레코드 id.
    internal static GameObject SpawnAbove(OfferingBowl altar, Vector3 facePosition, string tierId, long ownerId = 0L, long partyPeerId = 0L) {
      var prefab = ZNetScene.instance.GetPrefab("Rift_Gateway");
      if (prefab == null) {
        Plugin.Log.LogError("[Rift] Rift_Gateway 프리팹을 찾을 수 없음 — 등록 실패했을 가능성");
        return null;
      }
      // 같은 난이도의 이전 미사용 게이트웨이를 먼저 닫는다.
      int closed = RiftGatewayRegistry.CloseUnused(ownerId, tierId);
      if (closed > 0) Plugin.Log.LogInfo($"[Rift] 이전 미사용 게이트웨이 {closed}개를 새 게이트웨이로 교체");

      // 소환 기준 위치·회전: 늪은 제단 앞쪽, 나머지는 제단 머리 높이, 모두 시전자 방향을 본다.
      Vector3 anchor = tierId == "swamp" ? GetAltarFront(altar, facePosition) : GetAltarTop(altar);
      Vector3 toPlayer = facePosition - anchor; toPlayer.y = 0f;
      // A horizontal offset under 0.1 m (squared length 0.01) gives no usable facing, so the
      // altar's own rotation is kept instead of a LookRotation on a near-zero vector.
      Quaternion rot = toPlayer.sqrMagnitude > 0.01f ? Quaternion.LookRotation(toPlayer.normalized, Vector3.up) : altar.transform.rotation;
      var go = GameObject.Instantiate(prefab, anchor, rot);

      var znv = go.GetComponent<ZNetView>();
      var zdo = znv?.GetZDO();
      if (zdo != null) {
        zdo.Set(OwnerIdKey, ownerId);
        zdo.Set(MaxPlayersKey, partyPeerId != 0L ? 2 : 1);
        zdo.Set(PartyPeerKey, partyPeerId);
        zdo.Set(TierIdKey, tierId ?? "");
        zdo.Set(OwnerPeerKey, ZDOMan.GetSessionID());
      }

      Plugin.Log.LogInfo($"[Rift] {tierId} 균열 게이트웨이 생성: {anchor} 방향={rot.eulerAngles.y:F0}도 (partyPeer={partyPeerId}, owner={ownerId})");
      return go;
    }

    internal static GameObject SpawnEvent(OfferingBowl altar, Vector3 facePosition, string tierId, long ownerId, string gimmickCsv = "", string gimmickHpCsv = "", string gimmickCfg = "") {
      var prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab("Rift_Gateway") : null;
      if (prefab == null) {
        Plugin.Log.LogError("[Rift] Rift_Gateway 프리팹을 찾을 수 없음 - 이벤트 균열 생성 실패");
        return null;
      }
      Vector3 anchor = tierId == "swamp" ? GetAltarFront(altar, facePosition) : GetAltarTop(altar);
      Vector3 toPlayer = facePosition - anchor; toPlayer.y = 0f;
      Quaternion rot = toPlayer.sqrMagnitude > 0.01f ? Quaternion.LookRotation(toPlayer.normalized, Vector3.up) : altar.transform.rotation;
      var go = GameObject.Instantiate(prefab, anchor, rot);
      var znv = go.GetComponent<ZNetView>();
      var zdo = znv?.GetZDO();
      // A gateway without a ZDO is still returned, just without owner, tier or event data.
      if (zdo == null) { Plugin.Log.LogWarning("[Rift] 이벤트 게이트웨이 ZDO를 얻지 못함"); return go; }
      zdo.Set(OwnerIdKey, ownerId);
      // Event gateways store 0 here, unlike 1 or 2 for solo and party, and are told apart by
      // EventKey.
      zdo.Set(MaxPlayersKey, 0);
      zdo.Set(PartyPeerKey, 0L);
      zdo.Set(TierIdKey, tierId ?? "");
      zdo.Set(OwnerPeerKey, ZDOMan.GetSessionID());
      zdo.Set(EventKey, 1);
      // The gimmick list and its HP list are written only as a pair; the config string is added
      // only when both are present.
      if (!string.IsNullOrEmpty(gimmickCsv) && !string.IsNullOrEmpty(gimmickHpCsv)) {
        zdo.Set("Rift_Gimmicks", gimmickCsv);
        zdo.Set("Rift_GimmickHp", gimmickHpCsv);
        if (!string.IsNullOrEmpty(gimmickCfg)) zdo.Set("Rift_GimmickCfg", gimmickCfg);
      }
      return go;
    }

    static Vector3 GetAltarFront(OfferingBowl altar, Vector3 facePosition) {
      Vector3 o = altar.transform.position;
      Vector3 away = facePosition - o; away.y = 0f;
      // A face position directly above the altar has no horizontal direction, so the altar's
      // forward vector is used.
      away = away.sqrMagnitude < 0.01f ? altar.transform.forward : away.normalized;
      // Because SwampFrontDistance is 0, this point stays at the altar's horizontal position and
      // only the height changes.
      Vector3 p = o + away * SwampFrontDistance;
      // Ground height is taken at the chosen point; without a zone system or a solid hit, the
      // altar's own height is the base for the 3 m raise.
      if (ZoneSystem.instance != null && ZoneSystem.instance.GetSolidHeight(p, out float ground, 1000))
        p.y = ground + SwampRaiseHeight;
      else
        p.y = o.y + SwampRaiseHeight;
      Plugin.Log.LogInfo($"[Rift] 늪 제단 앞 게이트웨이 위치: {p} (제단 {o}, 거리 {SwampFrontDistance}m, 높이 +{SwampRaiseHeight}m)");
      return p;
    }

    // 제단 윗면 기준 위치. 제단 원점부터 메시 윗면까지의 높이를 재서 상한으로 자른 뒤
    // (메시를 못 찾으면 폴백값 사용) GatewayLowerOffset만큼 아래에 소환한다.
    static Vector3 GetAltarTop(OfferingBowl altar) {
      Vector3 origin = altar.transform.position;
      float wood = 0f;
      bool found = false;

      // 제단 메시들 중 가장 높은 윗면을 찾는다
      var renderers = altar.GetComponentsInChildren<MeshRenderer>(false);
      foreach (var renderer in renderers) {
        float meshTop = renderer.bounds.max.y;
        // The first renderer seeds the maximum, so the result never depends on the starting value
        // of 0.
        wood = found ? Mathf.Max(wood, meshTop) : meshTop;
        found = true;
      }

      // With no active MeshRenderer the fallback of 1.2 puts the gateway at origin.y − 0.8, since
      // the offset of 2 is larger than the fallback.
      float measuredHeight = found ? wood - origin.y : FallbackAltarHeight;
      float clampedHeight = Mathf.Clamp(measuredHeight, 0f, MaxAltarHeight);

      Plugin.Log.LogInfo($"[Rift] 제단 윗면: 원점 y={origin.y:F2} 메시 윗면 높이={(found ? measuredHeight.ToString("F2") : "메시 없음")} -> 사용 높이={clampedHeight:F2}");

      // Example: an origin at y=10 with a mesh top at 13.5 measures 3.5, so the gateway sits at 10
      // + 3.5 − 2 = 11.5; a mesh top at 16 is clamped to 4, giving 12.
      return new Vector3(origin.x, origin.y + clampedHeight - GatewayLowerOffset, origin.z);
    }
  }

  // 게이트웨이 트리거: 로컬 플레이어가 들어오면 게이트웨이에 입장시킨다.
  internal class RiftGatewayTriggerComponent : MonoBehaviour {
    RiftGatewayComponent _gateway;
    float _nextStayRetry;

    void Awake() {
      _gateway = GetComponentInParent<RiftGatewayComponent>();
    }

    void OnTriggerStay(Collider colliderIn) {
      if (_gateway == null || Time.time < _nextStayRetry) return;
      var player = colliderIn.GetComponent<Player>();
      // Only the local player is entered, so each client handles its own player.
      if (player == null || Player.m_localPlayer != player) return;
      if (!_gateway.HasPendingRejoin(player)) return;
      // Retries while standing in the trigger are limited to one per second and only while a
      // rejoin is pending.
      _nextStayRetry = Time.time + 1f;
      _gateway.Enter(player);
    }

    void OnTriggerEnter(Collider colliderIn) {
      if (_gateway == null) return;
      var player = colliderIn.GetComponent<Player>();
      if (player == null || Player.m_localPlayer != player) return;
      _gateway.Enter(player);
    }
  }
}
