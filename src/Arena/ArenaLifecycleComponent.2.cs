/*
 * Keeps a rift arena instance alive while its members remain inside. It tears the arena down once
 * the arena is cleared and emptied, left empty too long, entered by a non-member, or force-closed.
 * Awake sizes the boundary from the prefab diameter and registers the instance in Active. Start
 * reads the slot and event flag from the ZDO, adds the boundary and takeover components, and
 * schedules CheckOccupancy every 5 seconds plus the rejoin-grace and drop sweeps every half
 * second. CheckOccupancy classifies each non-spectator player, counting boundary violations,
 * starting rejoin grace or ejecting members, and runs an empty timer. Teardown goes through
 * ForceDestroy and DestroyArena, which clear monsters and drops, close the gateway and release the
 * slot after a short delay; OnDestroy handles instances removed any other way.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Jotunn.Managers;
using Rift.Gateway;
using Rift.Session;
using Rift.Util;
using Rift.Wave;
using UnityEngine;

namespace Rift.Arena;

internal class ArenaLifecycleComponent : MonoBehaviour
{
    /// <summary>
    /// Registry of live instances: Awake adds each instance and OnDestroy removes it, so the list
    /// still holds instances that DestroyArena has marked destroyed but whose objects are not yet
    /// gone.
    /// </summary>
    internal static readonly List<ArenaLifecycleComponent> Active = [];

    /// <summary>
    /// Seconds an arena with nobody counted inside is kept before CheckOccupancy destroys it; event
    /// and two-person arenas use the values computed in CheckOccupancy instead.
    /// </summary>
    private const float EmptyGracePeriodSeconds = 30f;
    private const float CheckIntervalSeconds = 5f;
    /// <summary>
    /// A member must be seen outside the boundary on this many consecutive CheckOccupancy passes, 5
    /// seconds apart, before rescue or rejoin grace is tried, so a single outlying sample is
    /// ignored.
    /// </summary>
    private const int BoundaryViolationStreakThreshold = 2;

    /// <summary>
    /// Defaults only: Awake replaces both from the prefab diameter, with Radius 10 units wider than
    /// FloorRadius. Radius is the spherical detection range, while boundary checks use FloorRadius
    /// plus the configured margin horizontally.
    /// </summary>
    internal float Radius = 40f;
    internal float FloorRadius = 30f;
    /// <summary>
    /// -1 means no slot is known yet. Start then reads it from the ZDO under SlotKey, and OnDestroy
    /// skips all slot cleanup while it stays negative.
    /// </summary>
    internal int SlotIndex = -1;
    internal const string SlotKey = "Rift_Slot";
    /// <summary>
    /// Player ids that IsMember accepts outright; DestroyArena also clears the death state of each
    /// of them.
    /// </summary>
    internal readonly HashSet<long> MemberIds = [];
    /// <summary>
    /// ZDO key holding member peer ids as comma-separated text; IsParty2 treats exactly two
    /// distinct nonzero ids as a two-person party.
    /// </summary>
    internal const string PeersKey = "Rift_Peers";
    internal const string ClearedKey = "Rift_Cleared";
    internal const string ClearReturnDelayKey = "Rift_ClearReturnDelay";
    internal const string SoloKey = "Rift_Solo";

    /// <summary>이벤트 균열은 비어 있어도 일반 아레나보다 오래 유지한다.</summary>
    private const float EventEmptyGracePeriodSeconds = 40f;
    /// <summary>강제 종료 시 아레나 파괴를 잠시 늦춰 종료 안내가 먼저 표시되게 한다.</summary>
    private const float ForcedEventEndDelaySeconds = 4f;
    /// <summary>
    /// Runtime peer ids: IsMember matches a player's owner against them, and IsParty2 falls back to
    /// them while the ZDO peer list is still empty.
    /// </summary>
    internal long OwnerPeerId;
    internal long PartnerPeerId;
    internal bool IsEventBuilt;
    private ZNetView _nview;
    /// <summary>
    /// Event flag captured once in Start, so SupportsContinuation and OnDestroy still treat the
    /// arena as an event when the ZDO can no longer be read.
    /// </summary>
    private bool _eventAtStart;
    /// <summary>
    /// Stored in Start so OnDestroy can look the ZDO up in ZDOMan even when the view can no longer
    /// provide it.
    /// </summary>
    private ZDOID _zdoId = ZDOID.None;
    /// <summary>
    /// Consecutive out-of-boundary counts per player id, reset whenever that player is seen inside,
    /// recently entered, or rescued.
    /// </summary>
    private readonly Dictionary<long, int> _boundaryViolationStreaks = [];
    /// <summary>
    /// Set by whichever teardown path runs first (DestroyArena or OnDestroy), so the other path and
    /// any repeated calls return early.
    /// </summary>
    private bool _destroyed;
    /// <summary>
    /// Time.time when the arena was first seen empty, or -1 while anyone counts as inside.
    /// </summary>
    private float _emptySince = -1f;
    private readonly List<GameObject> _auxObjects = [];
    /// <summary>
    /// Time.time when rejoin grace began, per player id. While an entry exists the player keeps the
    /// arena occupied and boundary checks for them are skipped.
    /// </summary>
    private readonly Dictionary<long, float> _graceStart = new();
    // 재입장 유예 계측: 타임아웃으로 분류하려면 실제로 귀환 위치에 도착한 시각이 필요하다.
    private readonly Dictionary<long, float> _graceArrivedAt = new();
    /// <summary>
    /// With a recorded arrival, grace expires 5 seconds after arrival; without one it expires 120
    /// seconds after it started. Arrival means within 15 units of the return position, and a portal
    /// rejoin is accepted only 1.5 seconds after arrival.
    /// </summary>
    private const float RejoinGraceSeconds = 5f;
    private const float RejoinGraceMaxSeconds = 120f;
    private const float RejoinArriveDistance = 15f;
    private const float RejoinMinSettle = 1.5f;
    /// <summary>
    /// Delay after which DestroyArena rescans the radius, destroys the auxiliary objects and the
    /// arena itself, and releases the slot.
    /// </summary>
    private const float FinalCleanupDelaySeconds = 0.4f;
    /// <summary>
    /// Guards BeginForcedEventEnd so repeated close requests schedule only one delayed destroy.
    /// </summary>
    private bool _forcedEventEnd;

    internal bool IsDestroyed => _destroyed;

    /// <summary>
    /// Uses a sphere of Radius around the centre and counts every player, spectators and the dead
    /// included.
    /// </summary>
    internal bool HasPlayerInside()
    {
        foreach (var p in Player.GetAllPlayers())
            if (p != null && Vector3.Distance(p.transform.position, transform.position) <= Radius)
                return true;
        return false;
    }

    /// <summary>
    /// Unlike HasPlayerInside, this skips the excluded player and spectators; dead players still
    /// count.
    /// </summary>
    internal bool HasOtherPlayerInside(Player except)
    {
        foreach (var p in Player.GetAllPlayers())
            if (p != null && p != except && !SpectateController.IsSpectator(p)
                         && Vector3.Distance(p.transform.position, transform.position) <= Radius)
                return true;
        return false;
    }

    /// <summary>
    /// Objects registered here are destroyed over the network by the delayed step of DestroyArena;
    /// null is ignored.
    /// </summary>
    internal void RegisterAuxObject(GameObject go)
    {
        if (go != null) _auxObjects.Add(go);
    }

    /// <summary>
    /// True when this instance built the event arena, or when the synced ZDO carries Rift_Event =
    /// 1, so remote instances see the flag as well.
    /// </summary>
    internal bool IsEvent()
    {
        if (IsEventBuilt) return true;
        var zdo = _nview != null ? _nview.GetZDO() : null;
        return zdo != null && zdo.GetInt("Rift_Event", 0) == 1;
    }

    /// <summary>이벤트 균열과 2인 파티 아레나는 인원이 줄어도 계속 진행되어야 한다.</summary>
    internal bool SupportsContinuation() => _eventAtStart || IsEvent() || IsParty2();

    /// <summary>이벤트 웨이브 등급 id. ZDO에 저장된 값이 우선.</summary>
    internal string EventTierId()
    {
        var zdo = _nview != null ? _nview.GetZDO() : null;
        var id = zdo != null ? zdo.GetString("Rift_TierId", "") : "";
        // Falls back to the local spawner's TierId when the ZDO value is empty, and to an empty
        // string when neither exists.
        return id.Length > 0 ? id : GetComponent<FloorWaveSpawner>()?.TierId ?? "";
    }

    /// <summary>
    /// Each property reads its key from the ZDO and yields an empty string when the view or ZDO is
    /// missing.
    /// </summary>
    internal string GimmickCsv => ReadZdoString(GimmickKey);
    internal string GimmickHpCsv => ReadZdoString(GimmickHpKey);
    internal string GimmickCfg => ReadZdoString(GimmickCfgKey);

    internal const string GimmickKey = "Rift_Gimmicks";
    internal const string GimmickHpKey = "Rift_GimmickHp";
    internal const string GimmickCfgKey = "Rift_GimmickCfg";

    private string ReadZdoString(string key)
    {
        var zdo = _nview != null ? _nview.GetZDO() : null;
        return zdo != null ? zdo.GetString(key, "") : "";
    }

    /// <summary>
    /// 퇴장자를 빼고도 아레나를 유지할지 판정한다. 로컬이 아레나를 볼 수 없으면 판단 근거가 없으므로
    /// 유지하고, 볼 수 있으면 다른 플레이어가 안에 남아 있을 때만 유지한다.
    /// </summary>
    internal bool KeepForOthers(Player leaver)
    {
        // Arenas that do not support continuation are never kept; the active and dead counts below
        // feed only the log line.
        if (!SupportsContinuation()) return false;
        var localSees = LocalSeesArena();
        var othersInside = HasOtherPlayerInside(leaver);
        int active = 0, dead = 0;
        foreach (var p in Player.GetAllPlayers())
        {
            if (p == null || (p == leaver) || SpectateController.IsSpectator(p)
                || Vector3.Distance(p.transform.position, transform.position) > Radius) continue;
            if (p.IsDead()) dead++; else active++;
        }
        Plugin.Log.LogInfo($"[Rift] 아레나 인원 변화: 사유=이벤트 퇴장 판정, 퇴장={leaver.GetPlayerName()}, 활성={active}, 탈락/사망={dead}, 로컬가시={localSees}, 빌더={GetComponent<FloorWaveSpawner>() != null}, 유지={!localSees || othersInside} slot={SlotIndex}");
        // Example: with the local player outside Radius, localSees is false and the arena is kept
        // whoever remains. With the local player inside and only the leaver besides, it is not
        // kept.
        return !localSees || othersInside;
    }

    private bool LocalSeesArena()
    {
        var local = Player.m_localPlayer;
        return local != null && Vector3.Distance(local.transform.position, transform.position) <= Radius;
    }

    private void Awake()
    {
        _nview = GetComponent<ZNetView>();
        // Example: a prefab diameter of 60 gives FloorRadius 30 and Radius 40.
        FloorRadius = RiftArenaPrefab.DiameterOf(gameObject.name) / 2f;
        Radius = FloorRadius + 10f;
        Active.Add(this);
    }

    private void OnDestroy()
    {
        // Removal from Active happens even after DestroyArena; everything below applies only when
        // this instance vanished without going through it.
        Active.Remove(this);
        if (_destroyed) return;
        _destroyed = true;
        if (SlotIndex < 0) return;
        // A ZDO still present in ZDOMan while this object is being destroyed points to a local
        // unload rather than a deletion of the arena.
        var zdoPresent = ZDOMan.instance != null && ZDOMan.instance.GetZDO(_zdoId) != null;
        Plugin.Log.LogWarning($"[Rift] 아레나 인원 변화: 사유=아레나 인스턴스 소멸(OnDestroy), 이벤트={_eventAtStart || IsEventBuilt}, 빌더={GetComponent<FloorWaveSpawner>() != null}, ZDO존재(로컬 로드해제 의심)={zdoPresent}, {ArenaDiagnostics.Describe(SlotIndex, transform.position)}");
        // During a member's respawn grace only the spawn coordinator slot is released, leaving the
        // gateway, monsters and slot manager state untouched.
        if (zdoPresent && !IsCleared() && ArenaDeathState.AnyInRespawnGraceForSlot(SlotIndex))
        {
            var zdo = ZDOMan.instance!.GetZDO(_zdoId);
            // 사망 유예 중인 멤버가 있으면 로컬 언로드로 보고 정리하지 않는다.
            Plugin.Log.LogWarning($"[Rift] 사망 유예 중 아레나 로컬 언로드 — 정리 생략 slot={SlotIndex} 빌더={GetComponent<FloorWaveSpawner>() != null} ZDO소유자나={zdo.IsOwner()} 영속={zdo.Persistent} 기준위치={(ZNet.instance != null ? ZNet.instance.GetReferencePosition() : Vector3.zero)}");
            ArenaSpawnCoordinator.ReleaseSlot(SlotIndex);
            return;
        }
        // The local player is captured before spectating ends, and its spawn point and death state
        // are restored only when it was bound to this slot.
        var localBeforeEnd = Player.m_localPlayer;
        SpectateController.EndForSlot(SlotIndex, "아레나 인스턴스 소멸");
        var restoredDeathState = false;
        if (localBeforeEnd != null && ArenaDeathState.TryGetSlotIndex(localBeforeEnd.GetPlayerID(), out var deathSlot) && deathSlot == SlotIndex)
        {
            // 이 아레나에 묶인 로컬 플레이어의 부활지점과 균열 상태를 되돌린다.
            ArenaDeathState.RestoreOriginalSpawnPoint(localBeforeEnd.GetPlayerID());
            ArenaDeathState.Clear(localBeforeEnd.GetPlayerID());
            restoredDeathState = true;
            Plugin.Log.LogInfo("[Rift] 아레나가 사라짐 — 원래 부활지점 복원 및 균열 상태 정리");
        }
        var local = Player.m_localPlayer;
        // A living local player still at rift altitude with a known return position is sent back,
        // with the spawn point restored here if the block above did not already do it.
        if (local != null && ZNetScene.instance != null && !local.IsDead()
            && RiftSessionPersistence.InRiftBand(local.transform.position)
            && ReturnPositionRegistry.TryGet(local.GetPlayerID(), out var localReturn))
        {
            if (!restoredDeathState)
            {
                ArenaDeathState.RestoreOriginalSpawnPoint(local.GetPlayerID());
                ArenaDeathState.Clear(local.GetPlayerID());
            }
            Plugin.Log.LogWarning($"[Rift] 아레나가 사라졌는데 로컬 플레이어가 균열 고도에 있음 — 귀환 위치로 안전 귀환: 위치={local.transform.position} 귀환={localReturn}");
            local.StartCoroutine(Player_OnSpawned_RiftReconnectPatch.Evict(local, localReturn));
        }
        var spawner = GetComponent<FloorWaveSpawner>();
        Plugin.Log.LogWarning($"[Rift] 아레나 파괴 사유: 원격 OnDestroy(DestroyArena 미경유) slot={SlotIndex} 웨이브스포너={(spawner != null ? $"{spawner.AliveCount}마리 추적" : "없음")}");
        // A continuation arena that is not cleared and likely still has other members only
        // releases the coordinator slot, so the remaining members keep their monsters and gateway.
        if (zdoPresent && SupportsContinuation() && !IsCleared() && SpawnerStateSync.OthersLikelyRemain(ZDOMan.instance!.GetZDO(_zdoId), SlotIndex))
        {
            // 다른 멤버가 남아 있으면 몬스터와 게이트웨이를 정리하지 않는다.
            Plugin.Log.LogWarning($"[Rift] 아레나 인스턴스 소멸이지만 다른 활성 멤버가 남아 있어 몬스터/게이트웨이 정리를 건너뜀 slot={SlotIndex}");
            ArenaSpawnCoordinator.ReleaseSlot(SlotIndex);
            return;
        }
        // Otherwise full cleanup runs: tracked monsters, the slot's gateway, and both slot
        // registries.
        spawner?.DestroyAllAlive();
        RiftGatewayRegistry.CloseForSlot(SlotIndex, "균열 종료(아레나가 원격에서 파괴됨)");
        ArenaSlotManager.ReleaseSlot(SlotIndex);
        ArenaSpawnCoordinator.ReleaseSlot(SlotIndex);
    }

    private void Start()
    {
        // A slot assigned before Start is kept; otherwise it comes from the ZDO and stays -1 when
        // the key is absent.
        if (SlotIndex < 0)
        {
            var zdo = _nview != null ? _nview.GetZDO() : null;
            if (zdo != null) SlotIndex = zdo.GetInt(SlotKey, -1);
        }
        var own = _nview != null ? _nview.GetZDO() : null;
        if (own != null) _zdoId = own.m_uid;

        _eventAtStart = IsEvent();

        // Components are added only when absent, so one that already exists on the object is never
        // doubled.
        if (GetComponent<ArenaBoundaryGuard>() == null) gameObject.AddComponent<ArenaBoundaryGuard>();
        if (GetComponent<BuilderTakeover>() == null) gameObject.AddComponent<BuilderTakeover>();
        // The first occupancy check runs 5 seconds after Start and then every 5 seconds; the grace
        // and drop sweeps start after half a second.
        InvokeRepeating(nameof(CheckOccupancy), CheckIntervalSeconds, CheckIntervalSeconds);
        InvokeRepeating(nameof(TickRejoinGrace), 0.5f, 0.5f);
        InvokeRepeating(nameof(SweepFloatingDrops), 0.5f, 0.5f);
    }

    /// <summary>아레나 범위에 떠 있는 드랍을 주기적으로 정리한다.</summary>
    private void SweepFloatingDrops() => ArenaFloor.SweepFloatingDrops(this);

    /// <summary>
    /// True from BeginRejoinGrace until the rejoin is consumed or the grace expires.
    /// </summary>
    internal bool HasPendingRejoin(long playerId) => _graceStart.ContainsKey(playerId);

    /// <summary>유예 시간 안에 포탈로 돌아오면 경계 판정을 다시 켠다.</summary>
    internal bool TryConsumeGraceRejoin(long playerId)
    {
        // Returns false without side effects until the player has arrived and waited
        // RejoinMinSettle. For example, arrival at t=10 makes a rejoin at t=11 fail and one at
        // t=11.5 succeed.
        if (!_graceStart.ContainsKey(playerId)) return false;
        if (!_graceArrivedAt.TryGetValue(playerId, out var arrived)
            || Time.time - arrived < RejoinMinSettle) return false;
        // Clears the grace and violation entries so boundary checks restart from zero for this
        // player.
        _graceStart.Remove(playerId);
        _graceArrivedAt.Remove(playerId);
        _boundaryViolationStreaks.Remove(playerId);
        Plugin.Log.LogInfo("[Rift] 유예 시간 안에 포탈로 재입장 — 균열 진행");
        return true;
    }

    private void BeginRejoinGrace(Player player)
    {
        var id = player.GetPlayerID();
        // Without a return position the player cannot be sent anywhere, so the exit is handled at
        // once instead of starting grace.
        if (!ReturnPositionRegistry.TryGet(id, out var ret))
        {
            HandleMemberExit(player, "Rift boundary exceeded — Rift cancelled.", "균열 경계 이탈");
            return;
        }
        // Restarting grace also drops any old arrival time and violation count, so timing begins
        // afresh.
        _graceStart[id] = Time.time;
        _graceArrivedAt.Remove(id); // 귀환 낙하 도착 전까지는 타임아웃 계측 보류
        _boundaryViolationStreaks.Remove(id);
        Plugin.Log.LogInfo($"[Rift] 파티원({player.GetPlayerName()})이 균열 경계를 이탈 — 지상으로 귀환시키고 재입장 유예 시작(도착 후 {RejoinGraceSeconds:0}초)");
        player.Message(MessageHud.MessageType.Center, RiftLocalization.Get("rift_rejoin_hint"));
        player.StartCoroutine(Player_OnSpawned_RiftReconnectPatch.Evict(player, ret));
    }

    private void TickRejoinGrace()
    {
        // Only the local player's grace is evaluated here, so each client times its own player.
        if (_graceStart.Count == 0) return;
        var local = Player.m_localPlayer;
        if (local == null) return;
        var id = local.GetPlayerID();
        if (!_graceStart.TryGetValue(id, out var start)) return;

        // Arrival is recorded once, on the first tick the player is within 15 units of the return
        // position.
        if (!_graceArrivedAt.ContainsKey(id)
            && ReturnPositionRegistry.TryGet(id, out var ret)
            && Vector3.Distance(local.transform.position, ret) <= RejoinArriveDistance)
            _graceArrivedAt[id] = Time.time;

        // Example: grace started at t=0 with arrival recorded at t=40 expires at t=45; if arrival
        // is never recorded, it expires at t=120.
        var expired = _graceArrivedAt.TryGetValue(id, out var arrived)
            ? Time.time - arrived >= RejoinGraceSeconds
            : Time.time - start >= RejoinGraceMaxSeconds;
        if (!expired) return;
        _graceStart.Remove(id);
        _graceArrivedAt.Remove(id);
        Plugin.Log.LogInfo("[Rift] 재입장 유예 만료 — 균열 취소");
        // Expiry is handled like any member exit, which keeps or destroys the arena through
        // KeepForOthers.
        HandleMemberExit(local, "Rift boundary exceeded — Rift cancelled.", "균열 경계 이탈(유예 만료)");
    }

    internal bool IsMember(Player player)
    {
        // Checks run in order: explicit ids, then any player within Radius for events, then the
        // owner and partner peer ids, then the ZDO peer list.
        if (MemberIds.Contains(player.GetPlayerID())) return true;
        // 이벤트 균열은 반경 안의 플레이어를 모두 멤버로 본다.
        if (IsEvent()) return Vector3.Distance(player.transform.position, transform.position) <= Radius;
        var playerOwner = player.GetOwner();
        if (playerOwner != 0 && (playerOwner == OwnerPeerId || playerOwner == PartnerPeerId)) return true;
        var zdo = _nview != null ? _nview.GetZDO() : null;
        if (zdo == null) return false;
        var peers = zdo.GetString(PeersKey, "");
        if (peers.Length == 0) return false;
        var owner = player.GetOwner();
        foreach (var s in peers.Split(','))
            if (long.TryParse(s, out var id) && id != 0 && id == owner) return true;
        return false;
    }

    private void CheckOccupancy()
    {
        var othersInside = false;
        // Once cleared, members only need to be inside the widened boundary to keep the arena; no
        // violation counting or ejection happens.
        var cleared = IsCleared();
        if (cleared) BeginClearReturnForPartner();
        foreach (var p in Player.GetAllPlayers())
        {
            if (SpectateController.IsSpectator(p)) continue;
            var pid = p.GetPlayerID();
            if (cleared && IsMember(p))
            {
                var cleanDelta = p.transform.position - transform.position;
                var cleanFlat = new Vector2(cleanDelta.x, cleanDelta.z).magnitude;
                var cleanVertical = Mathf.Abs(cleanDelta.y);
                var generousFloor = FloorRadius + Plugin.Global.Arena.BoundaryMargin;
                var output = Plugin.Global.Arena.BoundaryHeight;
                if (cleanFlat <= generousFloor && cleanVertical <= output)
                    othersInside = true;
                continue;
            }
            if (IsMember(p))
            {
                if (_graceStart.ContainsKey(pid))
                {
                    othersInside = true; // 유예 시간 동안은 아레나를 유지한다.
                    continue;
                }
                // Only the local client ejects its own player for the royalty buff, and the pass
                // stops because that exit may destroy the arena.
                if (p == Player.m_localPlayer && RoyaltyGuard.IsRoyal(p))
                {
                    HandleMemberExit(p, RiftLocalization.Get("rift_royalty_kicked"), "왕족 버프");
                    return;
                }
                // 입장 직후에는 텔레포트 잔여 위치 때문에 경계 밖으로 보일 수 있으므로 경계 판정을 건너뛴다.
                if (ArenaEntryProtection.IsRecentlyEntered(p))
                {
                    _boundaryViolationStreaks.Remove(pid);
                    othersInside = true;
                    continue;
                }
                var delta = p.transform.position - transform.position;
                var flat = new Vector2(delta.x, delta.z).magnitude;
                var vertical = Mathf.Abs(delta.y);
                var floor = FloorRadius + Plugin.Global.Arena.BoundaryMargin;
                var maxVertical = Plugin.Global.Arena.BoundaryHeight;
                // A member counts as outside when either the flat distance exceeds floor or the
                // height difference exceeds BoundaryHeight. With FloorRadius 30 and margin 5, a
                // member 36 units out horizontally counts as outside.
                if (flat > floor || vertical > maxVertical)
                {
                    // A local player no longer marked as in the arena is ignored: it neither keeps
                    // the arena occupied nor accumulates violations.
                    if (p == Player.m_localPlayer && !ArenaDeathState.IsInArena(pid))
                    {
                        _boundaryViolationStreaks.Remove(pid);
                        continue;
                    }
                    // 지상에서 귀환 대기 중인 플레이어는 경계 이탈로 보지 않는다.
                    if (p == Player.m_localPlayer && ArenaReturnRescue.IsWaitingOnGround(pid))
                    {
                        _boundaryViolationStreaks.Remove(pid);
                        othersInside = true;
                        continue;
                    }

                    _boundaryViolationStreaks.TryGetValue(pid, out var streak);
                    streak++;
                    Plugin.Log.LogWarning($"[Rift] 경계 이탈 감지: 플레이어={p.GetPlayerName()} 수평거리={flat:0.#}(허용 {floor:0.#}) 높이차={delta.y:0.#}(허용 ±{maxVertical:0.#}) 연속={streak}/{BoundaryViolationStreakThreshold}");
                    // Example with threshold 2: the first outside pass stores 1 and keeps the
                    // arena occupied, and the second reaches 2 and, for the local player, acts.
                    // Remote players only accumulate counts and never trigger action here.
                    if (streak >= BoundaryViolationStreakThreshold && p == Player.m_localPlayer)
                    {
                        // 먼저 아레나 안으로 구조를 시도하고, 실패하면 재입장 유예를 시작한다.
                        if (ArenaReturnRescue.TryRescueIntoArena(p, this, out var kick))
                        {
                            _boundaryViolationStreaks.Remove(pid);
                            othersInside = true;
                            continue;
                        }
                        BeginRejoinGrace(p);
                        // The hint shows only when the rescue asked for a kick and grace actually
                        // started. The pass stops while grace is pending or the arena was
                        // destroyed by the exit handling.
                        if (kick && HasPendingRejoin(pid))
                            ArenaReturnRescue.ShowReenterHint(p);
                        if (HasPendingRejoin(pid) || _destroyed)
                            return;
                        continue;
                    }
                    _boundaryViolationStreaks[pid] = streak;
                    othersInside = true;
                }
                else
                {
                    _boundaryViolationStreaks.Remove(pid);
                    othersInside = true;
                }
                continue;
            }
            // Non-members outside Radius are ignored; only those inside reach the builder check
            // below.
            if (Vector3.Distance(p.transform.position, transform.position) > Radius) continue;
            // 비멤버 감지 시 파괴는 빌더 인스턴스만 수행하고 원격 인스턴스는 무시한다.
            var isBuilder = GetComponent<FloorWaveSpawner>() != null;
            var zdo = _nview != null ? _nview.GetZDO() : null;
            Plugin.Log.LogInfo($"[Rift] 아레나에 파티원이 아닌 플레이어 감지({p.GetPlayerName()}, owner={p.GetOwner()}) 빌더={isBuilder} 멤버={(zdo != null ? zdo.GetString(PeersKey, "") : "?")} — {(isBuilder ? "즉시 파괴" : "원격 인스턴스라 무시")}");
            if (!isBuilder) continue;
            DestroyArena("비멤버 플레이어 감지(빌더)");
            return;
        }

        // 클리어되지 않은 이벤트 아레나는 로컬이 볼 수 없으면 비어 있다고 판단하지 않는다.
        if (othersInside || (IsEvent() && !cleared && !LocalSeesArena()))
        {
            // Anyone inside resets the empty timer, so emptiness must be continuous to count.
            _emptySince = -1f;
            return;
        }

        if (cleared)
        {
            // A cleared arena is destroyed only when the local player is within Radius to see it
            // empty; otherwise this pass does nothing, including the empty timer.
            if (!LocalSeesArena()) return;
            Plugin.Log.LogInfo("[Rift] 클리어된 아레나에 아무도 없음 — 정리");
            ForceDestroy("클리어된 아레나에 아무도 없음");
            return;
        }

        // The first empty pass only records the time, and destruction happens on a later pass, so
        // the effective delay rounds up to the 5-second check interval.
        if (_emptySince < 0f)
        {
            _emptySince = Time.time;
        }
        else
        {
            // Events use 40 seconds. Two-person parties use 30, or the configured respawn delay
            // plus 15 if that is larger, so a 20-second delay gives 35. Other arenas use 30.
            var grace = IsEvent() ? EventEmptyGracePeriodSeconds : IsParty2()
                ? Mathf.Max(EmptyGracePeriodSeconds, Plugin.Global.Lives.RespawnDelaySeconds + RejoinArriveDistance)
                : EmptyGracePeriodSeconds;
            if (Time.time - _emptySince >= grace)
            {
                Plugin.Log.LogWarning($"[Rift] 아레나 {grace:0}초간 비어있음 — 파괴(떨어진 아이템 포함)");
                ForceDestroy($"무인 방치 {grace:0}초");
            }
        }
    }

    private void BeginClearReturnForPartner()
    {
        // Runs only on non-builder instances without an existing RiftClearReturn and only for a
        // local member inside the boundary; a stored delay of 0 or less starts nothing.
        if (GetComponent<FloorWaveSpawner>() != null || GetComponent<RiftClearReturn>() != null) return;
        var local = Player.m_localPlayer;
        if (local == null || !IsMember(local) || !IsInsideBoundary(local)) return;
        var zdo = _nview != null ? _nview.GetZDO() : null;
        var delay = zdo != null ? zdo.GetInt(ClearReturnDelayKey, 0) : 0;
        if (delay > 0) gameObject.AddComponent<RiftClearReturn>().Begin(delay);
    }

    internal bool IsCleared()
    {
        var zdo = _nview != null ? _nview.GetZDO() : null;
        return zdo != null && zdo.GetInt(ClearedKey, 0) != 0;
    }

    internal bool IsParty2()
    {
        // Solo arenas are never two-person parties, whatever the peer list holds.
        if (IsSolo()) return false;
        var zdo = _nview != null ? _nview.GetZDO() : null;
        var peers = zdo != null ? zdo.GetString(PeersKey, "") : "";
        // 스폰 직후에는 ZDO 문자열이 아직 비어 있을 수 있으므로 런타임 필드로 대신한다.
        if (peers.Length == 0 && OwnerPeerId != 0 && PartnerPeerId != 0)
            peers = $"{OwnerPeerId},{PartnerPeerId}";
        var parts = peers.Split(',');
        // Needs exactly two entries that parse, are nonzero and differ, so "5,5", "5" and "5,6,7"
        // all give false.
        return parts.Length == 2 && long.TryParse(parts[0], out var a) && long.TryParse(parts[1], out var b)
               && a != 0 && b != 0 && a != b;
    }

    internal bool IsSolo()
    {
        var zdo = _nview != null ? _nview.GetZDO() : null;
        return zdo != null && zdo.GetInt(SoloKey, 0) != 0;
    }

    internal void MarkSolo()
    {
        // Ownership is taken before the Set; an invalid view or missing ZDO leaves the arena
        // unmarked.
        var zdo = _nview != null && _nview.IsValid() ? _nview.GetZDO() : null;
        if (zdo == null) return;
        if (!zdo.IsOwner()) zdo.SetOwner(ZDOMan.GetSessionID());
        zdo.Set(SoloKey, 1);
    }

    /// <summary>플레이어가 바닥 반경에 경계 여유를 더한 범위와 허용 높이 안에 있는지 검사한다.</summary>
    internal bool IsInsideBoundary(Player player)
    {
        var delta = player.transform.position - transform.position;
        var floor = FloorRadius + Plugin.Global.Arena.BoundaryMargin;
        return new Vector2(delta.x, delta.z).magnitude <= floor
               && Mathf.Abs(delta.y) <= Plugin.Global.Arena.BoundaryHeight;
    }

    /// <summary>
    /// Static: acts on the player's registry entries, not on an arena instance. The party flag is
    /// read before the state is cleared, and without a return position only the death state is
    /// cleared and the player stays put.
    /// </summary>
    internal static void FailLocalPlayer(Player player)
    {
        var id = player.GetPlayerID();
        var isParty = ArenaDeathState.IsParty2(id);
        if (!ReturnPositionRegistry.TryGet(id, out var ret))
        {
            ArenaDeathState.Clear(id);
            return;
        }
        ArenaDeathState.RestoreOriginalSpawnPoint(id);
        ReturnPositionRegistry.Clear(id);
        ArenaDeathState.Clear(id);
        Plugin.Log.LogInfo($"[Rift] {(isParty ? "2인 파티 " : "")}균열 실패 — 진입 전 위치로 귀환");
        player.Message(MessageHud.MessageType.Center, RiftLocalization.Get(isParty ? "rift_party_failed" : "rift_failed"));
        player.StartCoroutine(Player_OnSpawned_RiftReconnectPatch.Evict(player, ret));
    }

    /// <summary>
    /// Restores the spawn point only for a local member still marked as in the arena; DestroyArena
    /// clears the death state afterwards.
    /// </summary>
    private void RestoreLocalSpawnIfInArena()
    {
        var player = Player.m_localPlayer;
        if (player == null || !IsMember(player)) return;
        var id = player.GetPlayerID();
        if (!ArenaDeathState.IsInArena(id)) return;
        ArenaDeathState.RestoreOriginalSpawnPoint(id);
        Plugin.Log.LogInfo("[Rift] 아레나 파괴 — 원래 부활지점 복원");
    }

    private void DestroyArena(string reason)
    {
        // Unity's overloaded null check also stops calls on a destroyed component. Setting
        // _destroyed first makes the later OnDestroy skip its own cleanup.
        if (this == null || _destroyed) return;
        _destroyed = true;
        Plugin.Log.LogWarning($"[Rift] 아레나 파괴 사유: {reason} (slot={SlotIndex})");
        // 파괴 시작 즉시 감시를 중단해 파괴 대기 중 중복 처리를 막는다.
        CancelInvoke(nameof(CheckOccupancy));
        // 클리어되지 않은 파티/이벤트 아레나는 실패를 알린다.
        if (SlotIndex >= 0 && (IsParty2() || IsEvent()) && !IsCleared()) PartyFailureRpc.Broadcast(SlotIndex);
        if (IsEvent()) Command.RiftEventRpc.AnnounceEnded(EventTierId());
        var spawner = GetComponent<FloorWaveSpawner>();
        Plugin.Log.LogInfo($"[Rift] 아레나 파괴 시작: {gameObject.name} id={GetInstanceID()} slot={SlotIndex} 웨이브스포너={(spawner != null ? $"{spawner.AliveCount}마리 추적" : "없음")} 활성 아레나={Active.Count}개");
        // 스포너가 추적한 웨이브 몬스터를 먼저 정리한다.
        var aliveCleared = spawner != null ? spawner.DestroyAllAlive() : 0;
        if (GetComponent<FloorWaveSpawner>() == null) // 빌더가 아닌 인스턴스는 반경 스캔으로 직접 정리
            aliveCleared += DestroyMonstersInArena();
        // 아레나 반경 안에 남은 몬스터와 드랍을 정리한다.
        var arenaCenter = transform.position;
        var arenaRadius = Radius;
        ArenaCleanup.ClearAround(arenaCenter, arenaRadius, out var removedMonsters, out var removedDrops);
        aliveCleared += removedMonsters;
        Plugin.Log.LogInfo($"[Rift] 아레나 파괴 — 몬스터 {aliveCleared}마리 정리");
        if (removedDrops > 0) Plugin.Log.LogInfo($"[Rift] 아레나 파괴 — 드랍 아이템 {removedDrops}개 정리");
        // Only auxiliary objects still alive now are kept, and their views are destroyed in the
        // delayed step.
        var auxViews = new List<ZNetView>();
        foreach (var aux in _auxObjects)
        {
            if (aux == null) continue; // 이미 파괴된 오브젝트
            var view = aux.GetComponent<ZNetView>();
            if (view != null) auxViews.Add(view);
        }
        _auxObjects.Clear();
        RestoreLocalSpawnIfInArena();
        SpectateController.EndForSlot(SlotIndex, "아레나 파괴");
        // Death state is cleared for listed members and for the local player when it is a member,
        // which covers events where membership comes only from distance.
        foreach (var id in MemberIds) ArenaDeathState.Clear(id);
        var local = Player.m_localPlayer;
        if (local != null && IsMember(local)) ArenaDeathState.Clear(local.GetPlayerID());
        RiftGatewayRegistry.CloseForSlot(SlotIndex, "균열 종료(아레나 파괴)");
        // 잠시 뒤 재스캔하고, 보조 오브젝트와 아레나를 파괴한 다음 슬롯을 반납한다.
        var finalSlot = SlotIndex;
        var root = _nview;
        ArenaCleanup.RunAfterDelay(FinalCleanupDelaySeconds, () =>
        {
            // The finally block makes sure the auxiliary objects, slots and arena are removed even
            // if the rescan throws.
            try
            {
                ArenaCleanup.ClearAround(arenaCenter, arenaRadius, out var m, out var d);
                if (m > 0 || d > 0)
                    Plugin.Log.LogWarning($"[Rift] 아레나 파괴 재스캔에서 잔존물 발견 — 몬스터 {m}마리, 드랍 아이템 {d}개 추가 정리");
            }
            finally
            {
                foreach (var view in auxViews) DestroyNet(view);
                if (finalSlot >= 0)
                {
                    ArenaSlotManager.ReleaseSlot(finalSlot);
                    ArenaSpawnCoordinator.ReleaseSlot(finalSlot);
                }
                DestroyNet(root);
            }
        });
    }

    /// <summary>
    /// Takes ownership before destroying so the network removal runs as owner; a null view is
    /// ignored.
    /// </summary>
    internal static void DestroyNet(ZNetView view)
    {
        if (view == null) return;
        var zdo = view.IsValid() ? view.GetZDO() : null;
        if (zdo != null && !zdo.IsOwner()) zdo.SetOwner(ZDOMan.GetSessionID());
        view.Destroy();
    }

    /// <summary>
    /// Items are cleared only on this path; DestroyArena called directly, as on non-member
    /// detection, skips this pass but still runs ClearAround.
    /// </summary>
    internal void ForceDestroy(string reason = "미지정")
    {
        if (this == null || _destroyed) return;
        ClearItemsInArena();
        DestroyArena(reason);
    }

    internal void HandleMemberExit(Player player, string message, string reason)
    {
        // 빌더가 아닌 인스턴스에서는 막 입장한 플레이어의 이탈 처리와 아레나 파괴를 보류한다.
        if (GetComponent<FloorWaveSpawner>() == null && ArenaEntryProtection.IsRecentlyEntered(player))
        {
            Plugin.Log.LogInfo($"[Rift] {reason} 무시 — 후입장 직후라 아레나 파괴 보류({player.GetPlayerName()})");
            return;
        }
        var id = player.GetPlayerID();
        // Without a return position nothing changes: the player stays and the arena is untouched.
        if (!ReturnPositionRegistry.TryGet(id, out var ret))
        {
            Plugin.Log.LogWarning($"[Rift] {reason} 처리 실패 — 귀환 위치 없음({player.GetPlayerName()})");
            return;
        }
        ArenaDeathState.RestoreOriginalSpawnPoint(id);
        ReturnPositionRegistry.Clear(id);
        // 이탈자만 귀환시키고, 이어갈 인원이 남으면 아레나를 유지한다.
        var keep = KeepForOthers(player);
        Plugin.Log.LogInfo($"[Rift] 파티원({player.GetPlayerName()}) {reason} — 균열 취소, 진입 전 위치로 귀환");
        player.Message(MessageHud.MessageType.Center, message);
        player.TeleportTo(ret, player.transform.rotation, distantTeleport: true);
        if (keep) ArenaDeathState.Clear(id);
        else ForceDestroy($"멤버 이탈 처리({reason})");
    }

    /// <summary>운영자 강제 종료: 잠시 뒤 아레나를 파괴한다.</summary>
    internal void BeginForcedEventEnd()
    {
        // Returns early once destroyed or already scheduled; destruction follows 4 seconds later.
        if (this == null || _destroyed || _forcedEventEnd) return;
        _forcedEventEnd = true;
        Invoke(nameof(FinishForcedEventEnd), ForcedEventEndDelaySeconds);
    }

    private void FinishForcedEventEnd() => ForceDestroy("riftclose 강제 종료");

    /// <summary>강제 종료 때 로컬 플레이어를 귀환시킨다.</summary>
    internal static void EvictLocalForEventEnd(Player player)
    {
        // Static per-player cleanup: spectators only stop spectating, and dead players or those
        // without a return position lose their state without being moved.
        var id = player.GetPlayerID();
        // 관전 중이면 관전만 종료한다.
        if (SpectateController.IsSpectating)
        {
            SpectateController.EndSpectate("riftclose 강제 종료");
            return;
        }
        if (player.IsDead() || !ReturnPositionRegistry.TryGet(id, out var ret))
        {
            // 사망했거나 귀환 위치가 없으면 상태만 정리한다(사망자는 부활지점도 복원).
            if (player.IsDead()) ArenaDeathState.RestoreOriginalSpawnPoint(id);
            ReturnPositionRegistry.Clear(id);
            ArenaDeathState.Clear(id);
            return;
        }
        ArenaDeathState.RestoreOriginalSpawnPoint(id);
        ReturnPositionRegistry.Clear(id);
        ArenaDeathState.Clear(id);
        player.StartCoroutine(Player_OnSpawned_RiftReconnectPatch.Evict(player, ret));
    }

    /// <summary>반경 안의 테임되지 않은 비플레이어 캐릭터를 파괴한다. 순회 중 제거를 피해 복사본을 순회한다.</summary>
    private int DestroyMonstersInArena()
    {
        var destroyed = 0;
        foreach (var c in new List<Character>(Character.GetAllCharacters()))
        {
            // Players and tamed creatures are kept; the count covers every destroy request issued.
            if (c == null || c.IsPlayer() || c.IsTamed()) continue;
            if (Vector3.Distance(c.transform.position, transform.position) > Radius) continue;
            DestroyNet(c.GetComponent<ZNetView>());
            destroyed++;
        }
        return destroyed;
    }

    private void ClearItemsInArena()
    {
        var destroyed = 0;
        // Several colliders can belong to one item drop, so the set makes sure each drop is
        // destroyed and counted once.
        var seen = new HashSet<ItemDrop>();
        foreach (var hit in Physics.OverlapSphere(transform.position, Radius))
        {
            var drop = hit.GetComponentInParent<ItemDrop>();
            if (drop == null || !seen.Add(drop))
                continue;
            DestroyNet(drop.GetComponent<ZNetView>());
            destroyed++;
        }
        if (destroyed > 0)
            Plugin.Log.LogInfo($"[Rift] 아레나 아이템 {destroyed}개 삭제");
    }
}
