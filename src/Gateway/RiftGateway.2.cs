/*
 * Runs walk-in rift gateways, builds the gateway prefab, and keeps a registry of the gateways that
 * are loaded. RiftGatewayComponent keeps slot, slot position, entry count, owner, tier and event
 * flag on the gateway's networked ZDO. It reads them through small helpers and writes them only
 * after claiming ownership, and local fields cover the gap before writes replicate. Enter runs a
 * chain of checks, then either reuses the slot the first entrant shared or acquires one and builds
 * the arena, before recording return and death state and teleporting the player.
 * RiftGatewayRegistry gains components in Awake and loses them in OnDestroy, and looks them up by
 * slot, tier, ZDO id or owner.
 */
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;

namespace Rift.Gateway;

internal class RiftGatewayComponent : MonoBehaviour, Hoverable
{
    /// <summary>
    /// Set in Awake. Every ZDO read falls back to defaults when the view or its ZDO is missing:
    /// slot -1, count 0, owner 0, empty tier, not an event.
    /// </summary>
    private ZNetView _nview;

    // 슬롯 번호와 입장 수는 게이트웨이 ZDO로 공유한다.
    // 소유자가 쓰는 값은 로컬 캐시로 먼저 돌려 짧은 쓰기 지연에도 판정이 흔들리지 않게 한다.
    private bool _closed;                  // 중복 닫힘 방지
    /// <summary>
    /// Example: after this client's entry sets this to 1 while the ZDO still reads 0, EnteredCount
    /// already returns 1.
    /// </summary>
    private int _enteredCount;             // 로컬 즉시 갱신값 — ZDO 복제 전 짧은 간격 보정용

    // 상대가 확정한 슬롯 값 — 처음 들어온 사람의 정산이 기준이다.
    private int _slotIndex = -1;
    private Vector3 _slotPos;

    // 엘더 제단 옆 귀환 위치의 최소 거리와 제단 반경 바깥 여유.
    private const float AltarReturnMinDistance = 3.5f;
    private const float AltarReturnMargin = 2.0f;
    // 이미 누가 들어간 뒤의 입장자는 옆으로 비켜 귀환 위치가 겹치지 않게 한다.
    private const float AltarReturnPartnerSide = 1.5f;

    /// <summary>
    /// Returns -1 when neither the local nor the shared value is known. Registry lookups by slot go
    /// through this property, so a gateway nobody entered matches no slot.
    /// </summary>
    internal int SlotIndex => _slotIndex >= 0 ? _slotIndex : SharedSlotIndex();
    /// <summary>
    /// True once either the local or the replicated count is positive. Hover text and CloseUnused
    /// depend on it.
    /// </summary>
    internal bool HasEntered => EnteredCount() > 0;
    internal long OwnerId => ReadOwnerId();
    internal string TierId => ReadTierId();
    internal bool IsEvent => ReadIsEvent();

    /// <summary>게이트웨이 ZDO 식별자. 없으면 ZDOID.None.</summary>
    internal ZDOID ZdoId => _nview != null && _nview.GetZDO() != null ? _nview.GetZDO().m_uid : ZDOID.None;

    private void Awake()
    {
        _nview = GetComponent<ZNetView>();
        // Registering in Awake lets registry lookups find the gateway as soon as it exists, and
        // OnDestroy takes it out again.
        RiftGatewayRegistry.Add(this);
    }

    private void OnDestroy()
    {
        RiftGatewayRegistry.Remove(this);
    }

    private int SharedSlotIndex()
    {
        var zdo = _nview != null ? _nview.GetZDO() : null;
        return zdo != null ? zdo.GetInt("Rift_SlotIndex", -1) : -1;
    }

    private int EnteredCount()
    {
        var zdo = _nview != null ? _nview.GetZDO() : null;
        // Takes the larger value so neither source can lower the count. For example, local 1 and
        // shared 0 gives 1, and local 0 and shared 2 gives 2.
        return Mathf.Max(_enteredCount, zdo != null ? zdo.GetInt("Rift_Entered", 0) : 0);
    }

    private void WriteShared(System.Action<ZDO> write)
    {
        var zdo = _nview != null ? _nview.GetZDO() : null;
        if (zdo == null) return;
        // Claims the ZDO for this session before writing. With no ZDO the write is dropped and
        // only the local fields change.
        if (!zdo.IsOwner()) zdo.SetOwner(ZDOMan.GetSessionID());
        write(zdo);
    }

    private long ReadOwnerId()
    {
        var zdo = _nview != null ? _nview.GetZDO() : null;
        return zdo != null ? zdo.GetLong("Rift_OwnerId", 0L) : 0L;
    }

    private bool ReadIsEvent()
    {
        var zdo = _nview != null ? _nview.GetZDO() : null;
        // Only the stored value 1 counts as an event, and any other value is treated as a normal
        // gateway.
        return zdo != null && zdo.GetInt("Rift_Event", 0) == 1;
    }

    private string ReadTierId()
    {
        var zdo = _nview != null ? _nview.GetZDO() : null;
        return zdo != null ? zdo.GetString("Rift_TierId", "") : "";
    }

    /// <summary>배치된 뒤 한 번 호출된다. 원본 VFX는 명시 코드로 활성화한다.</summary>
    private void Start()
    {
        // The search includes inactive children, and the colour cycle component is added only when
        // none is present yet.
        var fade = GetComponentInChildren<EffectFade>(true);
        if (fade != null)
        {
            fade.SetActive(true);
            Plugin.Log.LogInfo("[Rift] 게이트웨이 VFX(EffectFade) 활성화");
            // 색이 시간에 따라 바뀌도록 색 순환 컴포넌트를 붙인다
            if (GetComponent<RiftGatewayColorCycle>() == null) gameObject.AddComponent<RiftGatewayColorCycle>();
        }
        else
        {
            Plugin.Log.LogWarning("[Rift] 게이트웨이에서 EffectFade를 찾지 못함 — VFX 없음");
        }
    }

    /// <summary>
    /// 게이트웨이를 닫아 없앤다. 아레나는 건드리지 않는다.
    /// </summary>
    internal void Close(string reason)
    {
        // Unity's destroyed-object comparison makes calls on an already destroyed gateway do
        // nothing, just like a repeat call after closing.
        if (this == null || _closed) return;
        _closed = true;
        Plugin.Log.LogInfo($"[Rift] 게이트웨이 닫힘: {reason} (slot={_slotIndex}, tier={TierId}, owner={OwnerId})");
        // Networked gateways are removed through ArenaLifecycleComponent.DestroyNet, and without a
        // view only the local GameObject is destroyed.
        if (_nview != null) Rift.Arena.ArenaLifecycleComponent.DestroyNet(_nview);
        else Destroy(gameObject);
    }

    /// <summary>이 슬롯에서 죽은 플레이어의 재입장이 대기 중인지 확인한다.</summary>
    internal bool HasPendingRejoin(Player player)
    {
        // With no known slot this always returns false.
        int slot = SlotIndex;
        if (slot >= 0 && Rift.Arena.ArenaSpawnCoordinator.TryGetLifecycle(slot, out var life) && life != null
            && life.HasPendingRejoin(player.GetPlayerID())) return true;
        // The second case covers a player waiting on the ground whose death state points at this
        // same slot.
        return slot >= 0
            && Rift.Arena.ArenaReturnRescue.IsWaitingOnGround(player.GetPlayerID())
            && Rift.Session.ArenaDeathState.TryGetSlotIndex(player.GetPlayerID(), out var deadSlot)
            && deadSlot == slot;
    }

    internal void Enter(Player player)
    {
        if (_closed) return;
        // 입장 전에 걸러 둔다 — 보호막을 씌우고서 되돌리거나, 귀환 기록까지 쓰고서 제자리에 보내는 것보다 백번 낫다
        if (Rift.Session.RoyaltyGuard.IsRoyal(player))
        {
            player.Message(MessageHud.MessageType.Center, Rift.Util.RiftLocalization.Get("rift_royalty_blocked"));
            return;
        }
        var zdo = _nview != null ? _nview.GetZDO() : null;
        int slot = SlotIndex;
        // A player whose recorded death slot equals this gateway's slot takes the rejoin path,
        // which skips the owner, capacity and daily checks.
        if (slot >= 0 && Rift.Session.ArenaDeathState.TryGetSlotIndex(player.GetPlayerID(), out int deadSlot) && deadSlot == slot)
        {
            // 재입장은 Arena의 동시 입장 보호층을 통해 대기/거부를 결정한다.
            var hasActiveArena = Rift.Arena.ArenaSpawnCoordinator.TryGetLifecycle(slot, out var prevLife) && prevLife != null;
            // Prefers the live arena's position. Otherwise it uses the shared slot position, and a
            // zero vector there counts as unknown, so the code falls through to normal entry.
            Vector3 reEntry = hasActiveArena ? prevLife.transform.position : zdo != null ? zdo.GetVec3("Rift_SlotPos", Vector3.zero) : Vector3.zero;
            if (hasActiveArena || reEntry != Vector3.zero)
            {
                // A pending rejoin blocks entry unless a grace rejoin can be consumed for this
                // player.
                if (hasActiveArena && prevLife.HasPendingRejoin(player.GetPlayerID()) && !prevLife.TryConsumeGraceRejoin(player.GetPlayerID())) return;

                if (!Rift.Arena.ArenaReturnRescue.CanRejoinFromGround(player)) return;

                Rift.Arena.ArenaReturnRescue.ForgetGround(player.GetPlayerID());
                Plugin.Log.LogInfo($"[Rift] 균열 재입장: slot={slot} pos={reEntry} 아레나인스턴스={(hasActiveArena ? "있음" : "없음(게이트웨이 좌표)")}");
                Rift.Session.ArenaEntryProtection.Begin(player, reEntry, 0f);
                // Like a normal entry, entry protection starts first and the player lands 10 m
                // above the point. A rejoin neither raises the entered count nor marks daily use.
                player.TeleportTo(reEntry + Vector3.up * 10f, player.transform.rotation, true);
                return;
            }
        }

        long ownerId = zdo != null ? zdo.GetLong("Rift_OwnerId", 0L) : 0L;
        long partnerSessionId = zdo != null ? zdo.GetLong("Rift_PartyPeer", 0L) : 0L;
        // Clamped to at least 1, so a missing or zero value means a solo gateway.
        int maxPlayers = zdo != null ? Mathf.Max(1, zdo.GetInt("Rift_MaxPlayers", 1)) : 1;
        bool isEvent = zdo != null && zdo.GetInt("Rift_Event", 0) == 1;
        if (!isEvent && RiftRunStartFlag.IsStarted(zdo))
        {
            player.Message(MessageHud.MessageType.Center, Rift.Util.RiftReturnTexts.Get("rift_return_run_started"));
            return;
        }
        bool isOwner = player.GetPlayerID() == ownerId;
        // The owner is matched by player id, while the partner is matched by this client's session
        // id against the stored party peer.
        bool isPartner = partnerSessionId != 0 && ZDOMan.GetSessionID() == partnerSessionId;
        if (!isEvent && !isOwner && !isPartner)
        {
            string strs = Rift.Util.RiftLocalization.Get("rift_gate_denied");
            player.Message(MessageHud.MessageType.Center, strs);
            return;
        }

        // Non-event gateways for two or more players require exactly one other party member.
        if (!isEvent && maxPlayers >= 2 && Rift.Integration.SkillTreeBridge.GetOtherPartyPeerIds().Count != 1)
        {
            player.Message(MessageHud.MessageType.Center, Rift.Util.RiftLocalization.Get("rift_key_need_partner"));
            return;
        }

        // Example: with maxPlayers 2 and a count of 2, a third player is refused. Event gateways
        // have no cap.
        if (!isEvent && EnteredCount() >= maxPlayers)
        {
            string strs2 = Rift.Util.RiftLocalization.Get("rift_gate_full");
            player.Message(MessageHud.MessageType.Center, strs2);
            return;
        }

        bool daily = Plugin.Global.Admin.BypassEnabled && Rift.Altar.AdminStatus.IsLocalAdmin;
        string recordTier = zdo != null ? zdo.GetString("Rift_TierId", "") : "";
        // The owner is never checked against the daily limit, and neither are events or an admin
        // with the bypass enabled.
        if (!isEvent && !isOwner && !daily && !Rift.Session.RiftDailyLimit.CanUseToday(player, recordTier))
        {
            string strs3 = Rift.Util.RiftLocalization.Get("rift_gate_limit");
            player.Message(MessageHud.MessageType.Center, strs3);
            return;
        }

        bool joiningExisting = false;
        // A shared slot exists but this client has none, so this is the second entrant. The slot
        // is adopted and the arena is not built again.
        if (_slotIndex < 0 && zdo != null && zdo.GetInt("Rift_SlotIndex", -1) >= 0)
        {
            _slotIndex = zdo.GetInt("Rift_SlotIndex", -1);
            _slotPos = zdo.GetVec3("Rift_SlotPos", Vector3.zero);
            joiningExisting = true;
            Plugin.Log.LogInfo($"[Rift] 파티원 합류 — 상대가 확정한 슬롯 사용: slot={_slotIndex} pos={_slotPos}");
        }
        else if (_slotIndex < 0)
        {
            // 이 시점은 처음 들어온 사람(진입한 사람 정산)이다 — 다른 아레나와 장애물 겹침 검사로
            // "이 아레나의 슬롯· 좌표"를 확정한다. 파티라면 상대도 이 값을 그대로 쓴다.
            float clearanceRadius = (float)Plugin.Global.Arena.ClearanceCheckRadius;
            ZDOID selfId = zdo != null ? zdo.m_uid : ZDOID.None;
            // On failure the out parameter may already hold a value, so the slot is reset to -1 to
            // keep "unset" meaning unset.
            if (!Rift.Arena.ArenaSlotManager.TryAcquireSlot(selfId, base.transform.position, clearanceRadius,
                    out _slotIndex, out _slotPos, out float bump))
            {
                _slotIndex = -1;
                Plugin.Log.LogInfo("[Rift] 균열 진입 실패 — 아레나 자리에 장애물이 있음");
                string strs4 = Rift.Util.RiftLocalization.Get("rift_gate_wait");
                player.Message(MessageHud.MessageType.Center, strs4);
                return;
            }

            Plugin.Log.LogInfo($"[Rift] 아레나 자리 확정: slot={_slotIndex} pos={_slotPos}{(bump > 0f ? $" (겹침 회피로 +{bump}m)" : "")}");
            // Copies taken here are what the write lambda captures.
            int slotToShare = _slotIndex;
            Vector3 posToShare = _slotPos;
            WriteShared(z => { z.Set("Rift_SlotIndex", slotToShare); z.Set("Rift_SlotPos", posToShare); });
        }

        Plugin.Log.LogInfo($"[Rift] 입장 판정: 플레이어={player.GetPlayerID()} isOwner={isOwner} isPartner={isPartner} joiningExisting={joiningExisting} 슬롯={_slotIndex} 입장수={EnteredCount()}/{maxPlayers} 로드된 아레나={Rift.Arena.ArenaLifecycleComponent.Active.Count}개");
        string tierId = zdo != null ? zdo.GetString("Rift_TierId", "") : "";
        // When this client had already fixed a slot earlier, neither branch above ran,
        // joiningExisting is false and the build call is made again.
        if (!joiningExisting)
        {
            long ownerPeerId = zdo != null ? zdo.GetLong("Rift_OwnerPeer", 0L) : 0L;
            string gimmicks = zdo != null ? zdo.GetString("Rift_Gimmicks", "") : "";
            string gimmickHp = zdo != null ? zdo.GetString("Rift_GimmickHp", "") : "";
            string gimmickCfg = zdo != null ? zdo.GetString("Rift_GimmickCfg", "") : "";
            Rift.Arena.ArenaSpawnCoordinator.EnsureArenaBuilt(_slotIndex, _slotPos, player.GetPlayerID(), tierId, ownerId, partnerSessionId, ownerPeerId, isEvent, gimmicks, gimmickHp, gimmickCfg);
        }

        // Must run before the teleport, because ReturnSpot uses the player's current position.
        Rift.Session.ReturnPositionRegistry.Set(player.GetPlayerID(), ReturnSpot(player, tierId));

        // 플레이어의 원래 스폰 지점
        var profile = Game.instance.GetPlayerProfile();
        // The custom spawn point is kept in death state, and zero is stored when there is none.
        bool bedBound = profile.HaveCustomSpawnPoint();
        Vector3 originalBed = bedBound ? profile.GetCustomSpawnPoint() : Vector3.zero;

        Rift.Arena.ArenaReturnRescue.ForgetGround(player.GetPlayerID());
        // The party flag is set only for non-event gateways with two or more places.
        Rift.Session.ArenaDeathState.Register(player.GetPlayerID(), _slotPos, _slotIndex, bedBound, originalBed,
            maxPlayers >= 2 && !isEvent, tierId, isEvent);

        if (isEvent) Rift.Altar.ProgressStore.ReportEventJoin(tierId);

        // 침대 대용 — 입장하는 사람에게만
        var bed = Rift.Session.RiftBedPrefab.SpawnFor(player, _slotPos);
        // The bed is tied to the arena lifecycle only when one exists for the slot.
        if (bed != null && Rift.Arena.ArenaSpawnCoordinator.TryGetLifecycle(_slotIndex, out var bedLife))
        {
            bedLife.RegisterAuxObject(bed);
        }

        Rift.Session.ArenaEntryProtection.Begin(player, _slotPos, 0f);
        player.TeleportTo(_slotPos + Vector3.up * 10f, player.transform.rotation, true);
        // Counts from the larger of the local and shared values. For example, local 0 and shared 1
        // writes 2.
        int entered = EnteredCount() + 1;
        _enteredCount = entered;
        WriteShared(z => z.Set("Rift_Entered", entered));
        // 날짜 표식은 실제 입장 후에만 남긴다 — 이벤트와 관리자 우회는 남기지 않는다.
        if (!daily && !isEvent) Rift.Session.RiftDailyLimit.MarkUsedToday(player, tierId);
    }

    /// <summary>귀환 위치를 정한다. 블랙포레스트 튜토리얼은 제단 옆, 나머지는 현재 위치다.</summary>
    private Vector3 ReturnSpot(Player player, string tierId)
    {
        // 블랙포레스트 튜토리얼은 엘더 제단에서 시작하므로 돌아갈 곳도 그 옆이다.
        // 게이트웨이 앞으로 돌려보내면 튜토리얼을 끝낸 사람이 다시 포탈을 밟아 도로 들어간다.
        if (tierId != "blackforest") return player.transform.position;

        // Picks the OfferingBowl nearest the gateway, using squared distance, among colliders
        // within 6 m.
        OfferingBowl altar = null;
        float best = float.MaxValue;
        foreach (var c in Physics.OverlapSphere(transform.position, 6f))
        {
            var bowl = c.GetComponentInParent<OfferingBowl>();
            if (bowl == null) continue;
            float d = (bowl.transform.position - transform.position).sqrMagnitude;
            if (d >= best) continue;
            best = d; altar = bowl;
        }
        if (altar == null) return player.transform.position;

        // The bounds start as a point at the altar and grow over every child collider, and r is
        // the larger horizontal half-extent.
        var b = new Bounds(altar.transform.position, Vector3.zero);
        foreach (var c in altar.GetComponentsInChildren<Collider>()) b.Encapsulate(c.bounds);
        float r = Mathf.Max(b.extents.x, b.extents.z);

        // Uses the gateway's flattened forward direction as outward. If that direction is nearly
        // vertical, it falls back to world forward.
        var out_ = transform.forward; out_.y = 0f;
        out_ = out_.sqrMagnitude < 0.01f ? Vector3.forward : out_.normalized;
        // 이미 누가 들어갔으면 바깥 방향의 옆으로 비킨다.
        var side = Vector3.Cross(Vector3.up, out_);
        // Example: with r = 2 the distance is max(3.5, 4.0) = 4 m out. A later entrant is also
        // shifted 1.5 m along the horizontal perpendicular.
        var spot = altar.transform.position + out_ * Mathf.Max(AltarReturnMinDistance, r + AltarReturnMargin)
                 + side * (EnteredCount() > 0 ? AltarReturnPartnerSide : 0f);
        // 지면 높이를 찾아 그 위에 둔다. 못 찾으면 플레이어 높이를 쓴다.
        if (ZoneSystem.instance != null && ZoneSystem.instance.GetSolidHeight(spot, out float groundY, 1000))
            spot.y = groundY + 0.1f;
        else spot.y = player.transform.position.y;
        Plugin.Log.LogInfo($"[Rift] 엘더 제단 귀환 위치를 제단 옆으로 지정: {spot} (제단 반경={r:F1}m)");
        return spot;
    }

    public string GetHoverText()
    {
        var zdo = _nview != null ? _nview.GetZDO() : null;
        int maxPlayers = zdo != null ? Mathf.Max(1, zdo.GetInt("Rift_MaxPlayers", 1)) : 1;
        // Event gateways show only the count, and others show count/max, for example 1/2.
        string counter = ReadIsEvent() ? $"{EnteredCount()}" : $"{EnteredCount()}/{maxPlayers}";
        return HasEntered
            ? "Rift Gateway (" + counter + ")\nRift in progress"
            : "Rift Gateway (" + counter + ")\n[Walk in] Enter";
    }

    public string GetHoverName() => "Rift Gateway";

    public float GetHoverOffset() => 0f;
}

internal static class RiftGatewayPrefab
{
    internal const string PrefabName = "Rift_Gateway";
    private const string BasePrefabName = "portal_wood";

    internal static void Register()
    {
        // Prefab creation waits until the base prefabs exist.
        PrefabManager.OnVanillaPrefabsAvailable += CreateAndRegister;
        Items.RiftKeyItems.Register();
    }

    private static void CreateAndRegister()
    {
        // Unsubscribing first makes the clone happen only once, even if the event fires again.
        PrefabManager.OnVanillaPrefabsAvailable -= CreateAndRegister;

        var prefab = PrefabManager.Instance.CreateClonedPrefab(PrefabName, BasePrefabName);
        if (prefab == null)
        {
            Plugin.Log.LogError("[Rift] portal_wood 클론 실패 — Rift_Gateway 등록 중단");
            return;
        }

        // 디스트럭터블/위어앤테어 제거 — 파괴·파손되는 구조물이 되지 않도록
        foreach (var d in prefab.GetComponentsInChildren<DropOnDestroyed>(true)) UnityEngine.Object.Destroy(d);
        foreach (var w in prefab.GetComponentsInChildren<WearNTear>(true)) UnityEngine.Object.Destroy(w);

        var tw = prefab.GetComponent<TeleportWorld>();
        var trigger = prefab.GetComponentInChildren<TeleportWorldTrigger>();
        // The trigger's GameObject is captured before its component is destroyed, so the
        // replacement trigger can go on the same object.
        var triggerGo = trigger != null ? trigger.gameObject : null;

        // 게이트 모델(원본 포탈 메시) 숨김 — 평소엔 비어 있는 공간으로 보인다
        if (tw != null)
        {
            // The model renderer is disabled before TeleportWorld is removed, because the
            // reference to it comes from that component.
            if (tw.m_model != null) tw.m_model.enabled = false;
            UnityEngine.Object.Destroy(tw);
        }

        // 텔레포트 트리거는 제거하고 진입은 별도 트리거 컴포넌트로 처리한다
        if (trigger != null) UnityEngine.Object.Destroy(trigger);

        // 트리거 오브젝트가 남아 있으면 그쪽에, 없으면 프리팹에 붙인다.
        (triggerGo != null ? triggerGo : prefab).AddComponent<RiftGatewayTriggerComponent>();

        prefab.AddComponent<RiftGatewayComponent>();

        // 게이트웨이는 월드에 저장되지 않는다.
        var nview = prefab.GetComponent<ZNetView>();
        // Not persistent, so gateways are not saved in the world.
        if (nview != null) nview.m_persistent = false;

        // 트리거가 아닌 콜라이더는 꺼서 통과할 수 있게 한다.
        foreach (var c in prefab.GetComponentsInChildren<Collider>(true))
        {
            // Only trigger colliders stay enabled, which lets players walk through while entry is
            // still detected.
            if (!c.isTrigger) c.enabled = false;
        }

        // Writes the prefab tree to the debug log, with each child indented two spaces per depth
        // level.
        LogHierarchy(prefab.transform, 0);

        PrefabManager.Instance.AddPrefab(prefab);
    }

    private static void LogHierarchy(Transform t, int depth)
    {
        var sb = new System.Text.StringBuilder();
        sb.Append("[RiftGatewayHierarchy] ").Append(' ', depth * 2).Append(t.name);
        sb.Append(" active=").Append(t.gameObject.activeSelf);
        var col = t.GetComponent<Collider>();
        if (col != null) sb.Append($" Collider(trigger={col.isTrigger},enabled={col.enabled},type={col.GetType().Name})");
        var comps = System.Linq.Enumerable.Where(System.Linq.Enumerable.Select(t.GetComponents<Component>(), c => c.GetType().Name),
            n => n != "Transform" && n != "Collider");
        sb.Append(" [").Append(string.Join(",", comps)).Append(']');
        Plugin.Log.LogDebug(sb.ToString());

        for (int i = 0; i < t.childCount; i++) LogHierarchy(t.GetChild(i), depth + 1);
    }
}

/// <summary>로드된 게이트웨이 목록. 생성 시 등록, 파괴 시 해제된다.</summary>
internal static class RiftGatewayRegistry
{
    /// <summary>
    /// A static list shared by every gateway on this client. It holds only loaded gateways, not
    /// every gateway in the world.
    /// </summary>
    private static readonly System.Collections.Generic.List<RiftGatewayComponent> Gateways = new();

    internal static void Add(RiftGatewayComponent gateway)
    {
        // Ignores null and duplicates, so a repeated Awake cannot list a gateway twice.
        if (gateway != null && !Gateways.Contains(gateway)) Gateways.Add(gateway);
    }

    internal static void Remove(RiftGatewayComponent gateway) => Gateways.Remove(gateway);

    internal static int CloseForSlot(int slotIndex, string reason)
    {
        if (slotIndex < 0) return 0;
        int closed = 0;
        // Iterates over a copy so that removals from Gateways while closing cannot disturb the
        // loop.
        foreach (var gateway in new System.Collections.Generic.List<RiftGatewayComponent>(Gateways))
        {
            // The null test also skips destroyed Unity objects still left in the list.
            if (gateway == null || gateway.SlotIndex != slotIndex) continue;
            gateway.Close(reason);
            closed++;
        }
        return closed;
    }

    internal static bool TryGetZdoForSlot(int slotIndex, out ZDO zdo)
    {
        zdo = null;
        if (slotIndex < 0 || ZDOMan.instance == null) return false;
        foreach (var gateway in Gateways)
        {
            if (gateway == null || gateway.SlotIndex != slotIndex) continue;
            // Resolves the ZDO through ZDOMan by id. If it doesn't resolve, the search continues
            // with the next gateway on the same slot.
            zdo = ZDOMan.instance.GetZDO(gateway.ZdoId);
            if (zdo != null) return true;
        }
        return false;
    }

    /// <summary>주어진 티어의 이벤트 게이트웨이를 모두 닫는다.</summary>
    internal static int CloseEvent(string tierId, string reason)
    {
        int closed = 0;
        foreach (var g in new System.Collections.Generic.List<RiftGatewayComponent>(Gateways))
        {
            // Only event gateways of exactly this tier are closed.
            if (g == null || !g.IsEvent || g.TierId != tierId) continue;
            g.Close(reason);
            closed++;
        }
        return closed;
    }

    /// <summary>ZDO 식별자로 게이트웨이 하나를 닫는다.</summary>
    internal static bool CloseByZdo(ZDOID id, string reason)
    {
        foreach (var g in new System.Collections.Generic.List<RiftGatewayComponent>(Gateways))
        {
            // Closes at most one gateway, the first whose id matches.
            if (g == null || g.ZdoId != id) continue;
            g.Close(reason);
            return true;
        }
        return false;
    }

    internal static bool HasGatewayNear(Vector3 altarPos, float radius)
    {
        foreach (var gw in Gateways)
        {
            if (gw == null) continue;
            var d = gw.transform.position - altarPos;
            d.y = 0f;
            // Distance is horizontal only, with height ignored, and squared lengths are compared.
            // For example, radius 5 matches within 25.
            if (d.sqrMagnitude <= radius * radius) return true;
        }
        return false;
    }

    /// <summary>아직 아무도 들어가지 않은, 같은 소유자·티어의 게이트웨이를 닫는다.</summary>
    internal static int CloseUnused(long ownerId, string tierId)
    {
        // Owner id 0 means no owner, so nothing is closed.
        if (ownerId == 0L) return 0;
        int closed = 0;
        foreach (var g in new System.Collections.Generic.List<RiftGatewayComponent>(RiftGatewayRegistry.Gateways))
        {
            // Gateways that anyone has entered are always kept, so an arena in progress keeps its
            // gateway.
            if (g == null || g.HasEntered) continue;
            if (g.OwnerId != ownerId || g.TierId != tierId) continue;
            g.Close("같은 소유자의 새 게이트웨이로 교체");
            closed++;
        }
        return closed;
    }
}
