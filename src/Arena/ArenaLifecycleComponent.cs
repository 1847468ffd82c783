/*
 * Manages one rift arena in the world. Awake sizes it from the prefab name and adds it to the
 * static Active list. Start reads its slot and ZDO id from the networked object and schedules
 * repeating checks for occupancy, rejoin grace and floating drops. CheckOccupancy works out who
 * belongs to the arena, moves local members who leave the boundary into a rescue or a timed rejoin
 * grace, and tears the arena down when the builder sees an intruder or the arena stays empty too
 * long. Shared state sits partly in fields and partly in ZDO keys that other clients read.
 * DestroyArena is the main teardown path; OnDestroy covers instances removed without going through
 * it.
 */
using System;
using System.Collections.Generic;
using Rift.Gateway;
using Rift.Session;
using Rift.Util;
using UnityEngine;

namespace Rift.Arena
{
    internal class ArenaLifecycleComponent : MonoBehaviour
    {
        /// <summary>
        /// Sphere radius used for proximity and intruder checks. Awake overwrites it with
        /// FloorRadius + 10, so a prefab diameter of 60 gives FloorRadius 30 and Radius 40.
        /// </summary>
        internal float Radius = 40f;

        /// <summary>
        /// Set in Awake to half the diameter looked up from the prefab name; used as the default
        /// circle for Shape.
        /// </summary>
        internal float FloorRadius = 30f;
        /// <summary>
        /// Vertical limit: a member whose height differs from the arena origin by more than this
        /// counts as outside, whatever the horizontal position.
        /// </summary>
        internal float BoundaryHeight = 15f;

        /// <summary>
        /// Falls back to a circle of FloorRadius when no shape has been assigned. Callers test
        /// Contains with the configured BoundaryMargin on the XZ offset from the arena origin.
        /// </summary>
        internal ArenaShape Shape { get => _shape ?? ArenaShape.Circle(FloorRadius); set => _shape = value; }
        private ArenaShape? _shape;

        /// <summary>
        /// Peer ids compared with player.GetOwner() in IsMember. IsParty2 also uses them as a
        /// fallback when the ZDO peer list is empty.
        /// </summary>
        internal long OwnerPeerId;
        internal long PartnerPeerId;
        /// <summary>
        /// When set, IsEvent returns true without reading the ZDO flag.
        /// </summary>
        internal bool IsEventBuilt;
        /// <summary>
        /// Ensures BeginForcedEventEnd schedules only one delayed ForceDestroy.
        /// </summary>
        private bool _forcedEventEnd;

        /// <summary>
        /// Keys for ZDO strings read through ReadZdoString; each property yields an empty string
        /// when the view or ZDO is missing.
        /// </summary>
        internal const string GimmickKey = "Rift_Gimmicks";
        internal const string GimmickHpKey = "Rift_GimmickHp";
        internal const string GimmickCfgKey = "Rift_GimmickCfg";
        internal const string EventRewardKey = "Rift_EventReward";
        internal const string EventClearPayloadKey = "Rift_EventClearPayload";
        internal const string GimmickHoldKey = "Rift_GimmickHold";

        private ZNetView _nview;
        /// <summary>
        /// Captured once in Start, so SupportsContinuation stays true for an arena that began as an
        /// event even if IsEvent later returns false.
        /// </summary>
        private bool _eventAtStart;
        /// <summary>
        /// Stored in Start so OnDestroy can ask ZDOMan whether the network object still exists
        /// after this instance is gone.
        /// </summary>
        private ZDOID _zdoId = ZDOID.None;
        /// <summary>
        /// Set by DestroyArena and by OnDestroy, so each teardown path runs at most once per
        /// instance.
        /// </summary>
        internal bool IsDestroyed => _destroyed; private bool _destroyed;
        /// <summary>
        /// A value of -1 means the empty timer is not running; CheckOccupancy stamps the time on
        /// the first empty tick.
        /// </summary>
        private float _emptySince = -1f;

        /* 경계 이탈자 유예 복귀: 균열 경계를 벗어난 로컬 멤버를 진입 전 위치로 돌려보내고,
           그 위치 근처(±15m)에 도착한 뒤 유예 시간 안에 재입장하면 아레나를 유지하며,
           돌아오지 않으면 균열을 취소한다. */
        private const float RejoinGraceSeconds = 5f;
        /// <summary>
        /// Safety cap counted from the start of grace, used only while the player has not yet
        /// arrived near the return position.
        /// </summary>
        private const float RejoinGraceMaxSeconds = 120f;
        /// <summary>
        /// A violation must be seen on two consecutive occupancy checks, which run 5 s apart,
        /// before the local member is rescued or sent into grace.
        /// </summary>
        private const int BoundaryViolationStreakThreshold = 2;
        /// <summary>
        /// Distance from the stored return position within which a graced player counts as arrived.
        /// CheckOccupancy also adds it to the respawn delay when it picks the empty grace.
        /// </summary>
        private const float RejoinArriveDistance = 15f;
        /// <summary>
        /// TryConsumeGraceRejoin refuses a re-entry made less than this long after arrival.
        /// </summary>
        private const float RejoinMinSettle = 1.5f;
        /// <summary>
        /// Keyed by player id. An entry here means a rejoin is pending (see HasPendingRejoin);
        /// _graceArrivedAt holds the time the player reached the return position.
        /// </summary>
        private readonly Dictionary<long, float> _graceStart = new Dictionary<long, float>();
        private readonly Dictionary<long, float> _graceArrivedAt = new Dictionary<long, float>();

        /// <summary>
        /// ZDO keys. Peers and MemberIds hold comma-separated decimal ids: peer ids and player ids
        /// respectively. LeftIds is appended by MarkMemberLeft, and Slot is read in Start when
        /// SlotIndex is still unset.
        /// </summary>
        internal const string SlotKey = "Rift_Slot";
        internal const string PeersKey = "Rift_Peers";
        internal const string MemberIdsKey = "Rift_MemberIds";
        internal const string ClearedKey = "Rift_Cleared";
        internal const string ClearReturnDelayKey = "Rift_ClearReturnDelay";
        internal const string SoloKey = "Rift_Solo";
        internal const string LeftIdsKey = "Rift_LeftIds";
        /// <summary>
        /// Entries are added in Awake and removed in OnDestroy; DestroyArena logs the count.
        /// </summary>
        internal static readonly List<ArenaLifecycleComponent> Active = new List<ArenaLifecycleComponent>();

        /// <summary>
        /// Local membership set, checked first by IsMember. DestroyArena clears death state for
        /// every id in it.
        /// </summary>
        internal readonly HashSet<long> MemberIds = new HashSet<long>();
        /// <summary>
        /// -1 means no slot. OnDestroy then skips all cleanup, and DestroyArena skips the failure
        /// broadcast and slot release.
        /// </summary>
        internal int SlotIndex = -1;

        /// <summary>
        /// Consecutive out-of-bounds ticks per player. The count is dropped whenever the player is
        /// back inside, has just entered, or has been handed to rescue or grace.
        /// </summary>
        private readonly Dictionary<long, int> _boundaryViolationStreaks = new Dictionary<long, int>();
        /// <summary>
        /// Objects whose ZNetViews DestroyArena removes in its delayed cleanup, together with the
        /// arena itself.
        /// </summary>
        private readonly List<GameObject> _auxObjects = new List<GameObject>();
        /// <summary>
        /// Empty time allowed for a normal arena before it is destroyed; party and respawn cases
        /// may stretch it (see CheckOccupancy).
        /// </summary>
        private const float EmptyGracePeriodSeconds = 30f;
        /// <summary>
        /// First occupancy check runs 5 s after Start, then one every 5 s.
        /// </summary>
        private const float CheckIntervalSeconds = 5f;
        /// <summary>
        /// Empty time allowed for event arenas.
        /// </summary>
        private const float EventEmptyGracePeriodSeconds = 40f;
        /// <summary>
        /// Delay between BeginForcedEventEnd and the actual ForceDestroy.
        /// </summary>
        private const float ForcedEventEndDelaySeconds = 4f;
        /// <summary>
        /// Delay before the second cleanup sweep and the network destruction in DestroyArena.
        /// </summary>
        private const float FinalCleanupDelaySeconds = 0.4f;

        /// <summary>
        /// Uses the Radius sphere rather than Shape, and counts spectators and dead players alike.
        /// </summary>
        internal bool HasPlayerInside()
        {
            foreach (var p in Player.GetAllPlayers())
            {
                if (p != null && Vector3.Distance(p.transform.position, transform.position) <= Radius)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Skips the given player and spectators, but dead players still count. KeepForOthers
        /// relies on this.
        /// </summary>
        internal bool HasOtherPlayerInside(Player except)
        {
            foreach (var p in Player.GetAllPlayers())
            {
                if (p != null && p != except && !Session.SpectateController.IsSpectator(p)
                    && Vector3.Distance(p.transform.position, transform.position) <= Radius)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Null objects are ignored; the rest are destroyed over the network by DestroyArena.
        /// </summary>
        internal void RegisterAuxObject(GameObject go)
        {
            if (go != null) _auxObjects.Add(go);
        }

        /// <summary>
        /// The local flag wins. Otherwise the result is true only when the ZDO int Rift_Event
        /// equals 1, and false when no ZDO is available.
        /// </summary>
        internal bool IsEvent()
        {
            if (IsEventBuilt) return true;

            var zdo = _nview != null ? _nview.GetZDO() : null;
            return zdo != null && zdo.GetInt("Rift_Event", 0) == 1;
        }

        /// <summary>
        /// True when the arena may outlive a member's departure: it began as an event, is an event
        /// now, or is a two-player party.
        /// </summary>
        internal bool SupportsContinuation() => _eventAtStart || IsEvent() || IsParty2();
        internal string GimmickCsv => ReadZdoString(GimmickKey);
        internal string GimmickHpCsv => ReadZdoString(GimmickHpKey);
        internal string GimmickCfg => ReadZdoString(GimmickCfgKey);
        internal string EventReward => ReadZdoString(EventRewardKey);
        internal string EventClearPayload => ReadZdoString(EventClearPayloadKey);
        internal string GimmickHoldCsv => ReadZdoString(GimmickHoldKey);
        /// <summary>
        /// Returns an empty string both when the key is absent and when there is no view or ZDO.
        /// </summary>
        private string ReadZdoString(string key)
        {
            var zdo = _nview != null ? _nview.GetZDO() : null;
            return zdo != null ? zdo.GetString(key, "") : "";
        }

        /// <summary>
        /// Prefers the ZDO tier id and falls back to the FloorWaveSpawner's TierId, else an empty
        /// string.
        /// </summary>
        internal string EventTierId()
        {
            var zdo = _nview != null ? _nview.GetZDO() : null;
            string id = zdo != null ? zdo.GetString("Rift_TierId", "") : "";
            return id.Length > 0 ? id : (GetComponent<Rift.Wave.FloorWaveSpawner>()?.TierId ?? "");
        }

        /// <summary>
        /// Returns false outright when continuation is unsupported. Otherwise the arena is kept if
        /// the local client cannot see it or any other non-spectator stays within Radius. The
        /// active and dead counts only feed the log, so a dead partner inside still keeps the
        /// arena.
        /// </summary>
        internal bool KeepForOthers(Player leaver)
        {
            if (!SupportsContinuation()) return false;
            bool localSeesArena = LocalSeesArena();
            bool somebodyStaysInside = HasOtherPlayerInside(leaver);
            int active = 0, dead = 0;
            foreach (var p in Player.GetAllPlayers())
            {
                if (p == null || p == leaver || Session.SpectateController.IsSpectator(p)) continue;
                if (Vector3.Distance(p.transform.position, transform.position) <= Radius)
                {
                    if (p.IsDead()) dead++;
                    else active++;
                }
            }
            Plugin.Log.LogWarning(string.Format(
                "[Rift] 아레나 인원 변화: 사유=이벤트 퇴장 판정, 퇴장={0}, 활성={1}, 탈락/사망={2}, 로컬가시={3}, 빌더={4}, 유지={5} slot={6}",
                leaver.GetPlayerName(), active, dead, localSeesArena,
                GetComponent<Rift.Wave.FloorWaveSpawner>() != null,
                (!localSeesArena) || somebodyStaysInside, SlotIndex));
            return (!localSeesArena) || somebodyStaysInside;
        }

        /// <summary>
        /// False when there is no local player; uses the Radius sphere.
        /// </summary>
        private bool LocalSeesArena()
        {
            var me = Player.m_localPlayer;
            return me != null && Vector3.Distance(me.transform.position, transform.position) <= Radius;
        }

        /// <summary>
        /// Sizes from the prefab name, then adds a 10 m band beyond the floor for proximity checks.
        /// </summary>
        private void Awake()
        {
            _nview = GetComponent<ZNetView>();
            FloorRadius = RiftArenaPrefab.DiameterOf(gameObject.name) / 2f;
            BoundaryHeight = RiftArenaPrefab.BoundaryHeightOf(gameObject.name);
            Radius = FloorRadius + 10f;
            Active.Add(this);
        }

        /// <summary>
        /// Removes the instance from Active before the guard, so the list is trimmed even after
        /// DestroyArena has already run and set _destroyed.
        /// </summary>
        private void OnDestroy()
        {
            Active.Remove(this);
            if (_destroyed) return;
            _destroyed = true;
            if (SlotIndex < 0) return;

            // True when only this local GameObject went away while the network object still
            // exists.
            bool zdoAlive = ZDOMan.instance != null
                            && ZDOMan.instance.GetZDO(_zdoId) != null;
            var spawnerHere = GetComponent<Rift.Wave.FloorWaveSpawner>();
            Plugin.Log.LogWarning(string.Format(
                "[Rift] 아레나 인원 변화: 사유=아레나 인스턴스 소멸(OnDestroy), 이벤트={0}, 빌더={1}, ZDO존재(로컬 로드해제 의심)={2}, {3}",
                _eventAtStart || IsEventBuilt, spawnerHere != null, zdoAlive,
                ArenaDiagnostics.Describe(SlotIndex, transform.position)));

            /* 사망 유예 중 아레나가 로컬에서만 언로드된 경우에는 정리를 생략하고 슬롯 예약만 해제한다. */
            if (zdoAlive && !IsCleared() && ArenaDeathState.AnyInRespawnGraceForSlot(SlotIndex))
            {
                var zLive = ZDOMan.instance.GetZDO(_zdoId);
                Plugin.Log.LogWarning(string.Format(
                    "[Rift] 사망 유예 중 아레나 로컬 언로드 — 정리 생략 slot={0} 빌더={1} ZDO소유자나={2} 영속={3} 기준위치={4}",
                    SlotIndex, spawnerHere != null, zLive.IsOwner(), zLive.Persistent,
                    ZNet.instance != null ? ZNet.instance.GetReferencePosition() : Vector3.zero));
                // Only the spawn coordinator reservation is released here; ArenaSlotManager keeps
                // the slot.
                ArenaSpawnCoordinator.ReleaseSlot(SlotIndex);
                return;
            }

            // Local player captured before spectating for the slot is ended.
            Player localPlayer = Player.m_localPlayer;
            SpectateController.EndForSlot(SlotIndex, "아레나 인스턴스 소멸");
            {
                bool restoredSpawn = false;
                // Spawn and death state are restored only when the local player's death state
                // points at this slot.
                if (localPlayer != null && ArenaDeathState.TryGetSlotIndex(localPlayer.GetPlayerID(), out var localSlot) && localSlot == SlotIndex)
                {
                    long lid = localPlayer.GetPlayerID();
                    ArenaDeathState.RestoreOriginalSpawnPoint(lid);
                    ArenaDeathState.Clear(lid);
                    restoredSpawn = true;
                    Plugin.Log.LogInfo("[Rift] 아레나가 사라짐 — 원래 부활지점 복원 및 균열 상태 정리");
                }

                /* 아레나가 로컬에서 사라졌는데 살아 있는 로컬 플레이어가 균열 고도에 남아 있으면
                   귀환 위치로 돌려보낸다. */
                if (localPlayer != null && ZNetScene.instance != null && !localPlayer.IsDead()
                    && RiftSessionPersistence.InRiftBand(localPlayer.transform.position)
                    && ReturnPositionRegistry.TryGet(localPlayer.GetPlayerID(), out var rescuePos))
                {
                    // Avoids restoring and clearing a second time when the block above already did
                    // it.
                    if (!restoredSpawn)
                    {
                        ArenaDeathState.RestoreOriginalSpawnPoint(localPlayer.GetPlayerID());
                        ArenaDeathState.Clear(localPlayer.GetPlayerID());
                    }
                    Plugin.Log.LogWarning(string.Format(
                        "[Rift] 아레나가 사라졌는데 로컬 플레이어가 균열 고도에 있음 — 귀환 위치로 안전 귀환: 위치={0} 귀환={1}",
                        localPlayer.transform.position, rescuePos));
                    // The coroutine is started on the player because this component is being
                    // destroyed and its coroutines would stop.
                    localPlayer.StartCoroutine(Player_OnSpawned_RiftReconnectPatch.Evict(localPlayer, rescuePos));
                }

                var spawner = GetComponent<Rift.Wave.FloorWaveSpawner>();
                Plugin.Log.LogWarning(string.Format(
                    "[Rift] 아레나 파괴 사유: 원격 OnDestroy(DestroyArena 미경유) slot={0} 웨이브스포너={1}",
                    SlotIndex, spawner != null ? spawner.AliveCount + "마리 추적" : "없음"));

                /* 접속 해제/종료 중이거나 다른 활성 멤버가 남아 있으면 몬스터·게이트웨이 정리를 건너뛴다. */
                bool shutting = Game.instance == null || Game.instance.IsShuttingDown()
                    || ZNet.instance == null || ZNetScene.instance == null
                    || ZNet.GetConnectionStatus() != ZNet.ConnectionStatus.Connected;
                bool supportsContinuation = SupportsContinuation();
                // Cleanup is skipped only for an uncleared arena that supports continuation, and
                // only when this client is shutting down or the live ZDO suggests other members
                // remain.
                if (supportsContinuation && !IsCleared()
                    && (shutting || (zdoAlive
                        && Rift.Wave.SpawnerStateSync.OthersLikelyRemain(ZDOMan.instance.GetZDO(_zdoId), SlotIndex))))
                {
                    Plugin.Log.LogWarning(string.Format(
                        "[Rift] 아레나 인스턴스 소멸이지만 {0} 몬스터/게이트웨이 정리를 건너뜀 slot={1}",
                        shutting ? "이 클라이언트가 접속 해제/종료 중이라" : "다른 활성 멤버가 남아 있어", SlotIndex));
                    ArenaSpawnCoordinator.ReleaseSlot(SlotIndex);
                    return;
                }

                // Full cleanup: despawn tracked monsters, close the slot's gateways and release
                // the slot in both registries.
                spawner?.DestroyAllAlive();
                RiftGatewayRegistry.CloseForSlot(SlotIndex, "균열 종료(아레나가 원격에서 파괴됨)");
                ArenaSlotManager.ReleaseSlot(SlotIndex);
                ArenaSpawnCoordinator.ReleaseSlot(SlotIndex);
            }
        }

        private void Start()
        {
            // SlotIndex may already have been set before Start; otherwise it comes from the ZDO
            // and stays -1 when absent.
            if (SlotIndex < 0)
            {
                var zdoStart = _nview != null ? _nview.GetZDO() : null;
                if (zdoStart != null) SlotIndex = zdoStart.GetInt(SlotKey, -1);
            }
            var zdo = _nview != null ? _nview.GetZDO() : null;
            if (zdo != null) _zdoId = zdo.m_uid;
            // Captured once here; see _eventAtStart.
            _eventAtStart = IsEvent();

            // Helper components are added only when the object does not already carry them.
            if (GetComponent<ArenaBoundaryGuard>() == null)
                gameObject.AddComponent<ArenaBoundaryGuard>();

            if (GetComponent<BuilderTakeover>() == null)
                gameObject.AddComponent<BuilderTakeover>();

            InvokeRepeating(nameof(CheckOccupancy), CheckIntervalSeconds, CheckIntervalSeconds);
            // 복귀 유예 판정은 짧은 주기로 검사한다 (도착 5초를 정확히 재기 위해 CheckOccupancy 간격보다 세밀하게).
            InvokeRepeating(nameof(TickRejoinGrace), 0.5f, 0.5f);

            // Floating drops are swept on the same 0.5 s cadence as the grace tick.
            InvokeRepeating(nameof(SweepFloatingDrops), 0.5f, 0.5f);
        }

        private void SweepFloatingDrops() => ArenaFloor.SweepFloatingDrops(this);

        internal bool HasPendingRejoin(long playerId) => _graceStart.ContainsKey(playerId);

        /// <summary>로컬 플레이어의 유예 중 재입장을 소비한다.</summary>
        internal bool TryConsumeGraceRejoin(long playerId)
        {
            // Example: arrival at t=10, re-entry at t=11 returns false and grace continues; at
            // t=11.6 it succeeds and clears the grace, arrival and streak entries.
            if (!_graceStart.ContainsKey(playerId)) return false;
            if (!_graceArrivedAt.TryGetValue(playerId, out float arrivedAt)
                || Time.time - arrivedAt < RejoinMinSettle) return false;
            _graceStart.Remove(playerId);
            _graceArrivedAt.Remove(playerId);
            _boundaryViolationStreaks.Remove(playerId);
            Plugin.Log.LogInfo("[Rift] 유예 시간 안에 포탈로 재입장 — 균열 진행");
            return true;
        }

        /// <summary>
        /// 로컬 멤버가 균열 경계(고도 포함)를 넘어갔을 때, 파괴(banish) 대신 유예 복귀 상태로 전환한다.
        /// 진입 전 위치가 없으면(복원 불가) 즉시 정리로 떨어진다.
        /// </summary>
        private void BeginRejoinGrace(Player player)
        {
            long playerId = player.GetPlayerID();
            if (!ReturnPositionRegistry.TryGet(playerId, out var pos))
            {
                // 복원할 위치가 없으면 유예 대기까지 버틸 이유가 없다 — 설명과 함께 즉시 정리.
                HandleMemberExit(player, "Rift boundary exceeded — Rift cancelled.", "균열 경계 이탈");
                return;
            }

            // Grace start is stamped now, but the 5 s window is measured from arrival, not from
            // this moment.
            _graceStart[playerId] = Time.time;
            _graceArrivedAt.Remove(playerId); // 새 유예 주기 시작 — 도착 기준은 다시 잰다
            _boundaryViolationStreaks.Remove(playerId);
            Plugin.Log.LogInfo("[Rift] 파티원(" + player.GetPlayerName() + ")이 균열 경계를 이탈 — 지상으로 귀환시키고 재입장 유예 시작(도착 후 " + RejoinGraceSeconds + "초)");

            // Hint shown first, then the player is evicted to the stored return position.
            player.Message(MessageHud.MessageType.Center, RiftLocalization.Get("rift_rejoin_hint"));
            player.StartCoroutine(Player_OnSpawned_RiftReconnectPatch.Evict(player, pos));
        }

        /// <summary>유예 상태인 로컬 멤버의 복귀/만료를 판정한다 (빌더가 아니어도 실행).</summary>
        private void TickRejoinGrace()
        {
            if (_graceStart.Count == 0) return;

            Player me = Player.m_localPlayer;
            if (me == null) return;
            long localId = me.GetPlayerID();
            // Only the local player's entry is evaluated on this client.
            if (!_graceStart.TryGetValue(localId, out float graceStart)) return;

            // 진입 전 위치 근처에 도착한 시각 기록 — 여기서부터 유예 시간이 흐른다.
            if (!_graceArrivedAt.ContainsKey(localId)
                && ReturnPositionRegistry.TryGet(localId, out var backPos)
                && Vector3.Distance(me.transform.position, backPos) <= RejoinArriveDistance)
            {
                _graceArrivedAt[localId] = Time.time;
            }

            // Example: grace begins at t=0 and the player arrives at t=8, so it expires at t=13. A
            // player who never arrives expires at t=120.
            bool expired = _graceArrivedAt.TryGetValue(localId, out float arrived)
                ? Time.time - arrived >= RejoinGraceSeconds
                : Time.time - graceStart >= RejoinGraceMaxSeconds; // 끝내 복귀하지 않으면 안전망으로 파기

            if (!expired) return;

            _graceStart.Remove(localId);
            _graceArrivedAt.Remove(localId);
            Plugin.Log.LogInfo("[Rift] 재입장 유예 만료 — 균열 취소");
            // HandleMemberExit may keep the arena for others or force its destruction.
            HandleMemberExit(me, "Rift boundary exceeded — Rift cancelled.", "균열 경계 이탈(유예 만료)");
        }

        /// <summary>
        /// Checks, in order: the local set, ZDO member ids, proximity for event arenas, owner peer
        /// ids, then the ZDO peer list. For events the distance test decides, so later peer checks
        /// are never reached.
        /// </summary>
        internal bool IsMember(Player player)
        {
            if (MemberIds.Contains(player.GetPlayerID()))
                return true;
            if (ZdoHasMemberId(player.GetPlayerID()))
                return true;

            if (IsEvent())
                return Vector3.Distance(player.transform.position, transform.position) <= Radius;

            // A zero owner is treated as no owner and never matches.
            long ownerId = player.GetOwner();
            if (ownerId != 0 && (ownerId == OwnerPeerId || ownerId == PartnerPeerId))
                return true;

            var zdo = _nview != null ? _nview.GetZDO() : null;
            if (zdo == null)
                return false;

            string peers = zdo.GetString(PeersKey, "");
            if (peers.Length == 0)
                return false;

            long id = player.GetOwner();
            // Tokens that do not parse, or that parse to zero, are skipped.
            foreach (string part in peers.Split(','))
            {
                if (long.TryParse(part, out long peerId) && peerId != 0 && peerId == id)
                    return true;
            }

            return false;
        }

        private void CheckOccupancy()
        {
            bool memberInside = false;
            // On a cleared arena, members are only counted as inside, with no boundary
            // enforcement, and the partner return may begin.
            bool cleared = IsCleared();
            if (cleared) BeginClearReturnForPartner();

            foreach (var player in Player.GetAllPlayers())
            {
                // Spectators are ignored entirely, neither as members nor as intruders.
                if (Session.SpectateController.IsSpectator(player)) continue;
                long playerId = player.GetPlayerID();

                if (cleared && IsMember(player))
                {
                    var offset = player.transform.position - transform.position;
                    if (Shape.Contains(new Vector2(offset.x, offset.z), (float)Plugin.Global.Arena.BoundaryMargin) && Mathf.Abs(offset.y) <= BoundaryHeight)
                        memberInside = true;
                    continue;
                }

                if (IsMember(player))
                {
                    // A member in rejoin grace counts as inside, so the arena is not treated as
                    // empty while they return.
                    if (_graceStart.ContainsKey(playerId)) { memberInside = true; continue; }
                    /* 왕족 버프가 켜진 채 아레나에 있는 로컬 멤버는 내보낸다. */
                    if (player == Player.m_localPlayer && RoyaltyGuard.IsRoyal(player))
                    {
                        HandleMemberExit(player, RiftLocalization.Get("rift_royalty_kicked"), "왕족 버프");
                        // Ends this tick because the exit may already have destroyed the arena.
                        return;
                    }
                    // A just-entered member resets their streak and counts as inside.
                    if (ArenaEntryProtection.IsRecentlyEntered(player)) { _boundaryViolationStreaks.Remove(playerId); memberInside = true; continue; }
                    var offset = player.transform.position - transform.position;
                    float horizontalDistance = new Vector2(offset.x, offset.z).magnitude;
                    float verticalDistance = Mathf.Abs(offset.y);
                    float horizontalLimit = FloorRadius + (float)Plugin.Global.Arena.BoundaryMargin;
                    float verticalLimit = BoundaryHeight;

                    // Outside means beyond the shape plus margin horizontally, or more than
                    // BoundaryHeight vertically.
                    if (!Shape.Contains(new Vector2(offset.x, offset.z), (float)Plugin.Global.Arena.BoundaryMargin) || verticalDistance > verticalLimit)
                    {
                        // A local member without arena death state is skipped without being
                        // counted inside.
                        if (player == Player.m_localPlayer && !ArenaDeathState.IsInArena(playerId)) { _boundaryViolationStreaks.Remove(playerId); continue; }

                        if (player == Player.m_localPlayer && ArenaReturnRescue.IsWaitingOnGround(playerId))
                        {
                            _boundaryViolationStreaks.Remove(playerId);
                            memberInside = true; // 지상 대기/구제 시도 중의 잠깐의 오판정
                            continue;
                        }

                        // Example: first violation stores streak 1 and still counts as inside. The
                        // next consecutive violation reaches 2, which triggers rescue or grace for
                        // the local player. A remote player's streak keeps growing and they keep
                        // counting as inside, since only the local client acts on its own player.
                        int streak = _boundaryViolationStreaks.TryGetValue(playerId, out var previous) ? previous + 1 : 1;
                        Plugin.Log.LogWarning(
                            $"[Rift] 경계 이탈 감지: 플레이어={player.GetPlayerName()} 수평거리={horizontalDistance:0.#}(허용 {horizontalLimit:0.#}) 높이차={offset.y:0.#}(허용 ±{verticalLimit:0.#}) 연속={streak}/{BoundaryViolationStreakThreshold}");

                        if (streak >= BoundaryViolationStreakThreshold && player == Player.m_localPlayer)
                        {
                            // Rescue is tried first; ruleBlocked reports whether rules prevented
                            // it, which decides whether the re-enter hint is shown.
                            if (ArenaReturnRescue.TryRescueIntoArena(player, this, out bool ruleBlocked))
                            {
                                _boundaryViolationStreaks.Remove(playerId);
                                memberInside = true;
                                continue;
                            }
                            // May end in HandleMemberExit instead when no return position is
                            // stored.
                            BeginRejoinGrace(player);
                            if (ruleBlocked && HasPendingRejoin(playerId))
                                ArenaReturnRescue.ShowReenterHint(player);
                            // When grace started, it takes over from here. The arena is neither
                            // destroyed nor cleaned up on this path.
                            if (HasPendingRejoin(playerId) || _destroyed)
                                return; // 유예 대기로 전환 — 파기/로컬 정리 안 함
                            continue;
                        }

                        _boundaryViolationStreaks[playerId] = streak;
                        memberInside = true; // 가짜 이탈 대비: 1회 감지는 파괴하지 않는다
                        continue;
                    }

                    _boundaryViolationStreaks.Remove(playerId);
                    memberInside = true;
                    continue;
                }

                // Non-members beyond Radius are ignored.
                if (Vector3.Distance(player.transform.position, transform.position) > Radius)
                    continue;

                var spawnerHere = GetComponent<Rift.Wave.FloorWaveSpawner>();
                // Builder means this client holds the FloorWaveSpawner with no takeover pending.
                // Only the builder destroys the arena for an intruder; other clients just log.
                bool builder = spawnerHere != null && !spawnerHere.TakeoverPending;

                string diag;
                string diagIds;
                {
                    var z = _nview != null ? _nview.GetZDO() : null;
                    diag = z != null ? z.GetString(PeersKey, "") : "?";
                    diagIds = z != null ? z.GetString(MemberIdsKey, "") : "?";
                }
                string notice =
                    $"[Rift] 아레나에 파티원이 아닌 플레이어 감지({player.GetPlayerName()}, owner={player.GetOwner()}, playerId={player.GetPlayerID()}) 빌더={builder} " +
                    $"멤버세션={diag} 멤버ID={diagIds} — {(builder ? "즉시 파괴" : "무시")}";
                if (builder) Plugin.Log.LogWarning(notice);
                else Plugin.Log.LogInfo(notice);
                if (!builder) continue;

                DestroyArena("비멤버 플레이어 감지(빌더)");
                return;
            }

            // Also kept alive for an uncleared event the local client cannot see, leaving that
            // decision to clients nearby. The empty timer resets.
            if (memberInside || (IsEvent() && !cleared && !LocalSeesArena()))
            {
                _emptySince = -1f;
                return;
            }

            if (cleared)
            {
                // A cleared empty arena is destroyed only by a client that can see it.
                if (!LocalSeesArena()) return;
                Plugin.Log.LogInfo("[Rift] 클리어된 아레나에 아무도 없음 — 정리");
                ForceDestroy("클리어된 아레나에 아무도 없음");
                return;
            }

            // The first empty tick only starts the timer; destruction happens on a later tick.
            if (_emptySince < 0f)
            {
                _emptySince = Time.time;
                return;
            }

            // Example: an event waits 40 s. A party or respawn-grace arena with
            // RespawnDelaySeconds 20 waits max(30, 20+15) = 35 s. Otherwise it waits 30 s. Because
            // checks run every 5 s, destruction lands on the first tick at or past that time.
            float grace = IsEvent()
                ? EventEmptyGracePeriodSeconds
                : (IsParty2() || ArenaDeathState.AnyInRespawnGraceForSlot(SlotIndex))
                    ? Mathf.Max(EmptyGracePeriodSeconds, (float)Plugin.Global.Lives.RespawnDelaySeconds + RejoinArriveDistance)
                    : EmptyGracePeriodSeconds;
            if (Time.time - _emptySince >= grace)
            {
                Plugin.Log.LogWarning($"[Rift] 아레나 {grace:0}초간 비어있음 — 파괴(떨어진 아이템 포함)");
                ForceDestroy($"무인 방치 {grace:0}초");
            }
        }

        private void BeginClearReturnForPartner()
        {
            // Runs only on a client without the spawner, and only until a RiftClearReturn
            // component exists, so the return starts once.
            if (GetComponent<Rift.Wave.FloorWaveSpawner>() != null
                || GetComponent<Session.RiftClearReturn>() != null) return;
            var me = Player.m_localPlayer;
            if (me == null || !IsMember(me) || !IsInsideBoundary(me)) return;
            var zdo = _nview != null ? _nview.GetZDO() : null;
            // A delay of zero or less, or a missing ZDO, starts no return.
            int delay = zdo != null ? zdo.GetInt(ClearReturnDelayKey, 0) : 0;
            if (delay > 0) gameObject.AddComponent<Session.RiftClearReturn>().Begin(delay);
        }

        internal bool IsCleared()
        {
            var zdo = _nview != null ? _nview.GetZDO() : null;
            return zdo != null && zdo.GetInt(ClearedKey, 0) != 0;
        }

        /// <summary>2인 파티 판정: Rift_Peers의 두 값이 모두 유효하고 서로 다를 때만 성립.</summary>
        internal bool IsParty2()
        {
            // The solo flag overrides any peer data.
            if (IsSolo()) return false;
            var zdo = _nview != null ? _nview.GetZDO() : null;
            string peers = zdo != null ? zdo.GetString(PeersKey, "") : "";
            // When the ZDO list is empty, the fields are used instead. Example: "5,7" gives true,
            // "5,5" or "5" gives false.
            if (peers.Length == 0 && OwnerPeerId != 0 && PartnerPeerId != 0)
                peers = OwnerPeerId + "," + PartnerPeerId;

            string[] parts = peers.Split(',');
            return parts.Length == 2
                   && long.TryParse(parts[0], out long a) && long.TryParse(parts[1], out long b)
                   && a != 0 && b != 0 && a != b;
        }

        /// <summary>ZDO에 단독 진입 표시가 있는지 확인한다.</summary>
        internal bool IsSolo()
        {
            var zdo = _nview != null ? _nview.GetZDO() : null;
            return zdo != null && zdo.GetInt(SoloKey, 0) != 0;
        }

        private bool ZdoHasMemberId(long playerId)
        {
            var zdo = _nview != null ? _nview.GetZDO() : null;
            string ids = zdo != null ? zdo.GetString(MemberIdsKey, "") : "";
            if (ids.Length == 0) return false;
            // Whole-token comparison, so id 12 does not match 123.
            string needle = playerId.ToString();
            foreach (string part in ids.Split(','))
                if (part == needle) return true;
            return false;
        }

        /// <summary>
        /// playerId를 ZDO의 멤버 ID 쉼표 목록에 추가한다(이미 있으면 무시).
        /// </summary>
        internal void PublishMember(long playerId)
        {
            // Skips duplicates, takes ZDO ownership if needed, then appends to the existing list.
            ZDO zdo = _nview != null && _nview.IsValid() ? _nview.GetZDO() : null;
            if (zdo == null || ZdoHasMemberId(playerId)) return;
            if (!zdo.IsOwner()) zdo.SetOwner(ZDOMan.GetSessionID());
            string ids = zdo.GetString(MemberIdsKey, "");
            zdo.Set(MemberIdsKey, ids.Length == 0 ? playerId.ToString() : ids + "," + playerId.ToString());
        }

        internal string MemberIdsCsv => ReadZdoString(MemberIdsKey);
        internal string LeftIdsCsv => ReadZdoString(LeftIdsKey);

        /// <summary>Records the player id once in the left-ids list.</summary>
        internal void MarkMemberLeft(long playerId)
        {
            // The duplicate check comes before any ownership change, so repeated calls write
            // nothing.
            ZDO zdo = _nview != null && _nview.IsValid() ? _nview.GetZDO() : null;
            if (zdo == null) return;
            string needle = playerId.ToString();
            string ids = zdo.GetString(LeftIdsKey, "");
            foreach (string part in ids.Split(','))
                if (part == needle) return;
            if (!zdo.IsOwner()) zdo.SetOwner(ZDOMan.GetSessionID());
            zdo.Set(LeftIdsKey, ids.Length == 0 ? needle : ids + "," + needle);
        }

        internal void MarkSolo()
        {
            // Sets the flag that makes IsParty2 return false.
            ZDO zdo = _nview != null && _nview.IsValid() ? _nview.GetZDO() : null;
            if (zdo == null) return;
            if (!zdo.IsOwner()) zdo.SetOwner(ZDOMan.GetSessionID());
            zdo.Set(SoloKey, 1);
        }

        /// <summary>
        /// Same shape-and-height test that CheckOccupancy applies to members.
        /// </summary>
        internal bool IsInsideBoundary(Player player)
        {
            var offset = player.transform.position - transform.position;
            return Shape.Contains(new Vector2(offset.x, offset.z), (float)Plugin.Global.Arena.BoundaryMargin)
                   && Mathf.Abs(offset.y) <= BoundaryHeight;
        }

        internal static void FailLocalPlayer(Player player)
        {
            long playerId = player.GetPlayerID();
            // Party status is read before the player's death state is cleared and only picks the
            // message. Without a return position only the death state is cleared, with no teleport
            // or message.
            bool party2 = ArenaDeathState.IsParty2(playerId);
            if (!ReturnPositionRegistry.TryGet(playerId, out var returnPosition))
            {
                ArenaDeathState.Clear(playerId);
                return;
            }

            ArenaDeathState.RestoreOriginalSpawnPoint(playerId);
            ReturnPositionRegistry.Clear(playerId);
            ArenaDeathState.Clear(playerId);
            Plugin.Log.LogInfo("[Rift] " + (party2 ? "2인 파티 " : "") + "균열 실패 — 진입 전 위치로 귀환");
            player.Message(MessageHud.MessageType.Center, RiftLocalization.Get(party2 ? "rift_party_failed" : "rift_failed"));
            player.StartCoroutine(Player_OnSpawned_RiftReconnectPatch.Evict(player, returnPosition));
        }

        /// <summary>
        /// Acts only for a local member who still has arena death state.
        /// </summary>
        private void RestoreLocalSpawnIfInArena()
        {
            var local = Player.m_localPlayer;
            if (local == null || !IsMember(local)) return;
            long playerId = local.GetPlayerID();
            if (!ArenaDeathState.IsInArena(playerId)) return;
            ArenaDeathState.RestoreOriginalSpawnPoint(playerId);
            Plugin.Log.LogInfo("[Rift] 아레나 파괴 — 원래 부활지점 복원");
        }

        /// <summary>
        /// Order matters: mark destroyed and stop occupancy checks, broadcast failure for an
        /// unfinished party or event, clean monsters and items, collect aux views before clearing
        /// the list, restore spawn and death state, close gateways, then run a delayed second
        /// sweep.
        /// </summary>
        private void DestroyArena(string reason)
        {
            if (this == null || _destroyed) return;

            _destroyed = true;
            Plugin.Log.LogWarning($"[Rift] 아레나 파괴 사유: {reason} (slot={SlotIndex})");
            CancelInvoke(nameof(CheckOccupancy));

            if (SlotIndex >= 0 && (IsParty2() || IsEvent()) && !IsCleared())
                PartyFailureRpc.Broadcast(SlotIndex);

            if (IsEvent()) Rift.Command.RiftEventRpc.AnnounceEnded(EventTierId());
            var spawner = GetComponent<Rift.Wave.FloorWaveSpawner>();
            Plugin.Log.LogInfo(
                $"[Rift] 아레나 파괴 시작: {gameObject.name} id={GetInstanceID()} slot={SlotIndex} " +
                $"웨이브스포너={(spawner != null ? spawner.AliveCount + "마리 추적" : "없음")} 활성 아레나={Active.Count}개");

            // Tracked monsters come from the spawner. With no spawner, every non-player, untamed
            // character within Radius is removed instead.
            int destroyedMonsters = spawner != null
                ? spawner.DestroyAllAlive()
                : 0;
            if (GetComponent<Rift.Wave.FloorWaveSpawner>() == null)
                destroyedMonsters += DestroyMonstersInArena();
            // Centre and radius are copied into locals because the delayed callback runs after
            // this component may be gone.
            Vector3 arenaCenter = transform.position;
            float arenaRadius = Radius;
            ArenaCleanup.ClearAround(arenaCenter, arenaRadius, out int leftovers, out int fallenItems);
            destroyedMonsters += leftovers;
            Plugin.Log.LogInfo($"[Rift] 아레나 파괴 — 몬스터 {destroyedMonsters}마리 정리");
            if (fallenItems > 0) Plugin.Log.LogInfo($"[Rift] 아레나 파괴 — 드랍 아이템 {fallenItems}개 정리");
            var auxViews = new List<ZNetView>();
            foreach (var aux in _auxObjects)
            {
                if (aux == null) continue;
                var auxView = aux.GetComponent<ZNetView>();
                if (auxView != null) auxViews.Add(auxView);
            }
            _auxObjects.Clear();

            RestoreLocalSpawnIfInArena();
            Session.SpectateController.EndForSlot(SlotIndex, "아레나 파괴");
            foreach (long playerId in MemberIds) ArenaDeathState.Clear(playerId);
            if (Player.m_localPlayer != null && IsMember(Player.m_localPlayer))
                ArenaDeathState.Clear(Player.m_localPlayer.GetPlayerID());
            RiftGatewayRegistry.CloseForSlot(SlotIndex, "균열 종료(아레나 파괴)");
            RiftGatewayRegistry.CloseUnloadedForSlot(SlotIndex, transform.position);
            // Slot and root view are copied for the same reason.
            int slotIndex = SlotIndex;
            var rootView = _nview;
            ArenaCleanup.RunAfterDelay(FinalCleanupDelaySeconds, () =>
            {
                try
                {
                    ArenaCleanup.ClearAround(arenaCenter, arenaRadius, out int lateMonsters, out int lateItems);
                    if (lateMonsters > 0 || lateItems > 0)
                        Plugin.Log.LogWarning($"[Rift] 아레나 파괴 재스캔에서 잔존물 발견 — 몬스터 {lateMonsters}마리, 드랍 아이템 {lateItems}개 추가 정리");
                }
                finally
                {
                    // In finally, so aux views, both slot registries and the root object are
                    // released even if the late sweep throws.
                    foreach (var auxView in auxViews) DestroyNet(auxView);
                    if (slotIndex >= 0)
                    {
                        ArenaSlotManager.ReleaseSlot(slotIndex);
                        ArenaSpawnCoordinator.ReleaseSlot(slotIndex);
                    }
                    DestroyNet(rootView);
                }
            });
        }

        /// <summary>
        /// 소유권을 확보한 뒤 네트워크 오브젝트를 파괴한다.
        /// </summary>
        internal static void DestroyNet(ZNetView view)
        {
            // Null views are ignored. Ownership is taken first when this client does not own the
            // ZDO.
            if (view == null) return;
            ZDO zdo = view.IsValid() ? view.GetZDO() : null;
            if (zdo != null && !zdo.IsOwner())
                zdo.SetOwner(ZDOMan.GetSessionID());
            view.Destroy();
        }

        /// <summary>
        /// Clears items inside Radius first, then runs DestroyArena; repeat calls after destruction
        /// do nothing.
        /// </summary>
        internal void ForceDestroy(string reason = "미지정")
        {
            if (this == null || _destroyed) return;
            ClearItemsInArena();
            DestroyArena(reason);
        }

        internal void HandleMemberExit(Player player, string message, string reason)
        {
            // A just-entered player is ignored only when this client is not the builder.
            if (GetComponent<Rift.Wave.FloorWaveSpawner>() == null
                && ArenaEntryProtection.IsRecentlyEntered(player))
            {
                Plugin.Log.LogInfo("[Rift] " + reason + " 무시 — 후입장 직후라 아레나 파괴 보류(" + player.GetPlayerName() + ")");
                return;
            }

            long pid = player.GetPlayerID();
            // Without a return position nothing changes: no ZDO mark, no teleport, no destroy.
            if (!ReturnPositionRegistry.TryGet(pid, out var pos))
            {
                Plugin.Log.LogWarning("[Rift] " + reason + " 처리 실패 — 귀환 위치 없음(" + player.GetPlayerName() + ")");
                return;
            }

            MarkMemberLeft(pid);
            ArenaDeathState.RestoreOriginalSpawnPoint(pid);
            ReturnPositionRegistry.Clear(pid);
            // Evaluated before the teleport, while the leaver is still at the arena position.
            bool keep = KeepForOthers(player);

            Plugin.Log.LogInfo("[Rift] 파티원(" + player.GetPlayerName() + ") " + reason + " — 균열 취소, 진입 전 위치로 귀환");
            player.Message(MessageHud.MessageType.Center, message);
            player.TeleportTo(pos, player.transform.rotation, true);

            // When kept, only this player's death state is cleared; otherwise the whole arena is
            // destroyed.
            if (keep) ArenaDeathState.Clear(pid);
            else ForceDestroy("멤버 이탈 처리(" + reason + ")");
        }

        /// <summary>
        /// riftclose 강제 종료: 잠시 둔 뒤 아레나를 파괴한다.
        /// </summary>
        internal void BeginForcedEventEnd()
        {
            if (this == null || _destroyed || _forcedEventEnd) return;
            _forcedEventEnd = true;
            // Scheduled with Invoke, so the delay runs on this component.
            Invoke(nameof(FinishForcedEventEnd), ForcedEventEndDelaySeconds);
        }

        private void FinishForcedEventEnd() => ForceDestroy("riftclose 강제 종료");

        internal static void EvictLocalForEventEnd(Player player)
        {
            long pid = player.GetPlayerID();
            // A spectator only ends spectating; no state is cleared here.
            if (SpectateController.IsSpectating)
            {
                SpectateController.EndSpectate("riftclose 강제 종료");
                return;
            }
            // Dead players, or players with no return position, get their state cleared without a
            // teleport. The spawn point is restored only for the dead.
            if (player.IsDead() || !ReturnPositionRegistry.TryGet(pid, out var pos))
            {
                if (player.IsDead()) ArenaDeathState.RestoreOriginalSpawnPoint(pid);
                ReturnPositionRegistry.Clear(pid);
                ArenaDeathState.Clear(pid);
                return;
            }
            ArenaDeathState.RestoreOriginalSpawnPoint(pid);
            ReturnPositionRegistry.Clear(pid);
            ArenaDeathState.Clear(pid);
            player.StartCoroutine(Player_OnSpawned_RiftReconnectPatch.Evict(player, pos));
        }

        private int DestroyMonstersInArena()
        {
            int destroyed = 0;
            // Iterates a copy of the character list and skips players and tamed creatures.
            foreach (var character in new List<Character>(Character.GetAllCharacters()))
            {
                if (character == null || character.IsPlayer() || character.IsTamed())
                    continue;

                if (Vector3.Distance(character.transform.position, transform.position) > Radius)
                    continue;

                DestroyNet(character.GetComponent<ZNetView>());
                destroyed++;
            }

            return destroyed;
        }

        /// <summary>Whether any item drop lies within the arena radius.</summary>
        internal bool HasItemsOnFloor()
        {
            // OverlapSphere returns colliders, so the drop is looked up on the parent chain.
            foreach (var hit in Physics.OverlapSphere(transform.position, Radius))
                if (hit.GetComponentInParent<ItemDrop>() != null) return true;
            return false;
        }

        private void ClearItemsInArena()
        {
            int destroyed = 0;
            var seen = new HashSet<ItemDrop>();
            foreach (var hit in Physics.OverlapSphere(transform.position, Radius))
            {
                var item = hit.GetComponentInParent<ItemDrop>();
                // The seen set stops one drop with several colliders from being destroyed or
                // counted twice.
                if (item == null || !seen.Add(item)) continue;

                DestroyNet(item.GetComponent<ZNetView>());
                destroyed++;
            }

            if (destroyed > 0)
                Plugin.Log.LogInfo($"[Rift] 아레나 아이템 {destroyed}개 삭제");
        }
    }
}
