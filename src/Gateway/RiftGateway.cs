/*
 * Implements a walk-in rift gateway that decides whether a player may enter an arena slot and then
 * sends them there. All gateway state that is shared between clients lives in string-keyed values
 * on the network object's ZDO, such as owner, party peer, tier, player cap, event flag, slot index
 * and position, entered count and member list. Enter runs its checks in a fixed order, and each
 * check can deny the player with a logged reason and an on-screen message. A player who is not
 * denied either takes a rescue or reconnect path straight back into the arena, or gets a new or
 * adopted slot, has the arena built, has return and death state recorded, has a bed spawned, is
 * teleported and raises the entered count. RiftGatewayPrefab builds the gateway prefab by cloning
 * the vanilla wooden portal once vanilla prefabs exist, then replaces its teleport parts with this
 * component and a trigger.
 */
using System.Linq;
using System.Text;
using BepInEx.Bootstrap;
using Jotunn.Managers;
using Rift.Arena;
using Rift.Altar;
using Rift.Items;
using Rift.Session;
using Rift.Integration;
using Rift.Util;
using UnityEngine;


namespace Rift.Gateway
{
    internal class RiftGatewayComponent : MonoBehaviour, Hoverable
    {

        /// <summary>
        /// Network view whose ZDO holds the shared gateway state; every reader null-checks it and
        /// falls back to a default value.
        /// </summary>
        private ZNetView _nview;
        /// <summary>
        /// Set by Close; after that, a later Close or Enter returns at once.
        /// </summary>
        private bool _closed;

        /// <summary>
        /// Slot this client acquired or adopted in Enter, or -1 before that; SlotIndex then falls
        /// back to the ZDO value.
        /// </summary>
        private int _slotIndex = -1;
        /// <summary>
        /// 이 균열의 아레나 슬롯 인덱스 — 로컬에서 확보한 값이 없으면(-1) ZDO 의 공유 값을 읽는다.
        /// </summary>
        internal int SlotIndex => _slotIndex >= 0 ? _slotIndex : SharedSlotIndex();

        /// <summary>
        /// True once any entry is counted, locally or on the ZDO; GetHoverText uses it to pick the
        /// in-progress label.
        /// </summary>
        internal bool HasEntered => EnteredCount() > 0;

        /// <summary>
        /// Local copy of the entered count; it still records an entry when WriteShared cannot write
        /// because the ZDO is missing.
        /// </summary>
        private int _enteredCount;
        private int SharedSlotIndex()
        {
            var zdo = _nview != null ? _nview.GetZDO() : null;
            return zdo != null ? zdo.GetInt("Rift_SlotIndex", -1) : -1;
        }

        private int EnteredCount()
        {
            var zdo = _nview != null ? _nview.GetZDO() : null;
            // Takes the larger of the local and shared counts, so local 1 with ZDO 0 gives 1, and
            // local 0 with ZDO 2 gives 2.
            return Mathf.Max(_enteredCount, zdo != null ? zdo.GetInt("Rift_Entered", 0) : 0);
        }

        /// <summary>
        /// 공유 상태(슬롯/입장 수)를 ZDO 에 기록한다. 소유자가 아니면 먼저 소유권을 가져온다.
        /// </summary>
        private void WriteShared(System.Action<ZDO> write)
        {
            var zdo = _nview != null ? _nview.GetZDO() : null;
            if (zdo == null) return;
            // Claims ownership of the ZDO before writing, so the write is made as owner; with no
            // ZDO the method writes nothing.
            if (!zdo.IsOwner()) zdo.SetOwner(ZDOMan.GetSessionID());
            write(zdo);
        }

        /// <summary>소유자 플레이어 ID (ZDO 공유 상태).</summary>
        internal long OwnerId => ReadOwnerId();
        /// <summary>
        /// These properties read the ZDO on every access rather than caching, so they always show
        /// the latest shared value.
        /// </summary>
        internal string TierId => ReadTierId();
        internal bool IsEvent => ReadIsEvent();
        internal ZDOID ZdoId => _nview != null && _nview.GetZDO() != null ? _nview.GetZDO().m_uid : ZDOID.None;

        private long ReadOwnerId()
        {
            var zdo = _nview != null ? _nview.GetZDO() : null;
            return zdo != null ? zdo.GetLong("Rift_OwnerId", 0L) : 0L;
        }
        private bool ReadIsEvent()
        {
            var zdo = _nview != null ? _nview.GetZDO() : null;
            // A gate counts as an event only when the stored flag is exactly 1; a missing ZDO or
            // key reads as not an event.
            return zdo != null && zdo.GetInt("Rift_Event", 0) == 1;
        }
        private string ReadTierId()
        {
            var zdo = _nview != null ? _nview.GetZDO() : null;
            return zdo != null ? zdo.GetString("Rift_TierId", "") : "";
        }

        /// <summary>
        /// True when the slot's live arena lifecycle holds a pending rejoin for this player, or
        /// when the player waits on the ground with death state pointing at this same slot.
        /// </summary>
        internal bool HasPendingRejoin(Player player)
        {
            int slot = SlotIndex;
            ArenaLifecycleComponent lifecycle;
            if (slot >= 0 && ArenaSpawnCoordinator.TryGetLifecycle(slot, out lifecycle) &&
                lifecycle != null && lifecycle.HasPendingRejoin(player.GetPlayerID()))
                return true;
            int pendingSlot;
            // Needs all three to agree: a valid slot, the player waiting on the ground, and death
            // state naming this slot.
            return slot >= 0 && ArenaReturnRescue.IsWaitingOnGround(player.GetPlayerID()) &&
                   ArenaDeathState.TryGetSlotIndex(player.GetPlayerID(), out pendingSlot) && pendingSlot == slot;
        }

        /// <summary>입장을 거부할 때 원인을 로그로 남긴다(진단용).</summary>
        private void LogDeny(Player player, string reason)
        {
            var zdo = _nview != null ? _nview.GetZDO() : null;
            // Uses -1 for entered and max when there is no ZDO, so the log can tell a missing ZDO
            // from a real zero.
            int entered = zdo != null ? zdo.GetInt("Rift_Entered", 0) : -1;
            int max = zdo != null ? zdo.GetInt("Rift_MaxPlayers", 1) : -1;
            Plugin.Log.LogInfo(
                $"[Rift][입장거부] 사유={reason} 플레이어={player.GetPlayerID()} " +
                $"파티원수={SkillTreeBridge.GetOtherPartyPeerIds().Count} EnteredKey={entered} " +
                $"최대인원={max} slot={_slotIndex}");
        }


        /// <summary>
        /// Adds every gateway to the registry on creation, and OnDestroy removes it, so the
        /// registry holds only live gateways.
        /// </summary>
        private void Awake()
        {
            _nview = GetComponent<ZNetView>();
            RiftGatewayRegistry.Add(this);
        }

        private void OnDestroy()
        {
            RiftGatewayRegistry.Remove(this);
        }

        /// <summary>
        /// Used by ReturnSpot: minimum distance from the altar, gap beyond the altar's radius, and
        /// sideways shift for a later entrant.
        /// </summary>
        private const float AltarReturnMinDistance = 3.5f;
        private const float AltarReturnMargin = 2f;
        private const float AltarReturnPartnerSide = 1.5f;
        private Vector3 _slotPos;

        /// <summary>
        /// Turns on the cloned portal's fade effect; the colour cycle is added only when that
        /// effect exists, and only once per object.
        /// </summary>
        private void Start()
        {
            var effect = GetComponentInChildren<EffectFade>(true);
            if (effect != null)
            {
                effect.SetActive(true);
                Plugin.Log.LogInfo("[Rift] 게이트웨이 VFX(EffectFade) 활성화");
                if (GetComponent<RiftGatewayColorCycle>() == null)
                    gameObject.AddComponent<RiftGatewayColorCycle>();
            }
            else
            {
                Plugin.Log.LogWarning("[Rift] 게이트웨이에서 EffectFade를 찾지 못함 — VFX 없음");
            }
        }


        internal void Close(string reason)
        {
            // Unity's overloaded equality treats a destroyed component as null, so a call on a
            // destroyed gateway returns here.
            if (this == null || _closed) return;
            _closed = true;
            Plugin.Log.LogInfo($"[Rift] 게이트웨이 닫힘: {reason} (slot={_slotIndex}, tier={TierId}, owner={OwnerId})");
            // Uses the lifecycle's networked destroy when a net view exists, and a plain local
            // Destroy otherwise.
            if (_nview != null) ArenaLifecycleComponent.DestroyNet(_nview);
            else Destroy(gameObject);
        }


        internal void Enter(Player player)
        {
            // Checks run in order: royalty, cleared, solo key with party, rescue rejoin, reconnect
            // rejoin, started, ownership, partner count, capacity, daily limit, then slot
            // handling.
            if (_closed) return;

            if (RoyaltyGuard.IsRoyal(player))
            {
                LogDeny(player, "왕족 버프");
                player.Message(MessageHud.MessageType.Center, RiftLocalization.Get("rift_royalty_blocked"), 0, null);
                return;
            }
            var sharedZdo = _nview != null ? _nview.GetZDO() : null;
            // A cleared gate refuses everyone except on event gates.
            if (RiftRunStartFlag.IsCleared(sharedZdo) && !ReadIsEvent())
            {
                LogDeny(player, "이미 클리어된 균열");
                player.Message(MessageHud.MessageType.Center, RiftReturnTexts.Get("rift_return_cleared_denied"), 0, null);
                return;
            }

            bool isEventGate = sharedZdo != null && sharedZdo.GetInt("Rift_Event", 0) == 1;
            int declaredMax = sharedZdo != null ? Mathf.Max(1, sharedZdo.GetInt("Rift_MaxPlayers", 1)) : 1;
            // A solo non-event gate refuses a player who has any party member. Example: cap 1 with
            // one other party peer is denied.
            if (!isEventGate && declaredMax == 1 && SkillTreeBridge.GetOtherPartyPeerIds().Count >= 1)
            {
                LogDeny(player, "1인 열쇠 균열에 파티 상태로 입장");
                player.Message(MessageHud.MessageType.Center,
                    RiftReturnTexts.Get("rift_return_solo_key_party"), 0, null);
                return;
            }

            var zdo = _nview != null ? _nview.GetZDO() : null;
            int slot = SlotIndex;

            // Rescue path for a player whose death state already points at this slot; it skips
            // every later ownership and limit check.
            if (slot >= 0 && ArenaDeathState.TryGetSlotIndex(player.GetPlayerID(), out int pendingRescueSlot) &&
                pendingRescueSlot == slot)
            {
                ArenaLifecycleComponent lifecycle;
                bool hasLifecycle = ArenaSpawnCoordinator.TryGetLifecycle(slot, out lifecycle) && lifecycle != null;
                // Prefers the live arena's position and falls back to the slot position stored on
                // the ZDO; zero there means no known position.
                Vector3 live = hasLifecycle ? lifecycle.transform.position
                    : zdo != null ? zdo.GetVec3("Rift_SlotPos", Vector3.zero) : Vector3.zero;
                if (hasLifecycle || live != Vector3.zero)
                {
                    // With a pending rejoin, the grace rejoin must be consumed or entry ends
                    // silently with no message.
                    if (hasLifecycle && lifecycle.HasPendingRejoin(player.GetPlayerID()) &&
                        !lifecycle.TryConsumeGraceRejoin(player.GetPlayerID()))
                        return;
                    if (!ArenaReturnRescue.CanRejoinFromGround(player))
                        return;
                    ArenaReturnRescue.ForgetGround(player.GetPlayerID());
                    Plugin.Log.LogInfo(
                        $"[Rift] 균열 재입장: slot={slot} pos={live} 아레나인스턴스={(hasLifecycle ? "있음" : "없음(게이트웨이 좌표)")}");

                    // Protection starts before the teleport so the player is covered when landing
                    // at the arena entry point.
                    ArenaEntryProtection.Begin(player, live, 0f);
                    Dungeon.DungeonSeedRegistry.Remember(zdo, live);
                    player.TeleportTo(ArenaEntryHeight.EntryPoint(live,
                        zdo != null ? zdo.GetString("Rift_TierId", "") : ""), player.transform.rotation, true);
                    return;
                }
            }
            // Reconnect rejoin applies only to players not already in an arena per death state;
            // when it returns false, normal entry continues.
            if (slot >= 0 && !ArenaDeathState.IsInArena(player.GetPlayerID()) &&
                TryReconnectRejoin(player, zdo, slot))
                return;

            long ownerId = zdo != null ? zdo.GetLong("Rift_OwnerId", 0L) : 0L;
            long partyPeer = zdo != null ? zdo.GetLong("Rift_PartyPeer", 0L) : 0L;
            int maxPlayers = zdo != null ? Mathf.Max(1, zdo.GetInt("Rift_MaxPlayers", 1)) : 1;
            bool isEvent = zdo != null && zdo.GetInt("Rift_Event", 0) == 1;

            // Once a run has started, new entrants are refused unless the gate is an event.
            if (!isEvent && RiftRunStartFlag.IsStarted(zdo))
            {
                LogDeny(player, "이미 시작된 균열(신규 입장 차단)");
                player.Message(MessageHud.MessageType.Center, RiftReturnTexts.Get("rift_return_run_started"), 0, null);
                return;
            }

            bool isOwner = player.GetPlayerID() == ownerId;
            // Owner is matched by player ID, but partner is matched by the local session ID
            // against the stored party peer.
            bool isPartner = partyPeer != 0 && ZDOMan.GetSessionID() == partyPeer;

            if (!isEvent && !isOwner && !isPartner)
            {
                LogDeny(player, $"소유자/파티원 아님(ownerId={ownerId} partyPeer={partyPeer} 내세션={ZDOMan.GetSessionID()})");
                player.Message(MessageHud.MessageType.Center, RiftLocalization.Get("rift_gate_denied"), 0, null);
                return;
            }

            // Non-event gates for two or more players need exactly one other party member.
            // Example: cap 2 with zero or two peers is denied.
            if (!isEvent && maxPlayers >= 2 && SkillTreeBridge.GetOtherPartyPeerIds().Count != 1)
            {
                LogDeny(player, "2인 균열인데 파티원이 정확히 1명이 아님(KeyNeedPartner)");
                player.Message(MessageHud.MessageType.Center, RiftLocalization.Get("rift_key_need_partner"), 0, null);
                return;
            }

            // Capacity uses the combined entered count, so a count written by another client also
            // fills the gate.
            if (!isEvent && EnteredCount() >= maxPlayers)
            {
                LogDeny(player, $"정원 초과(로컬 EnteredCount={EnteredCount()})");
                player.Message(MessageHud.MessageType.Center, RiftLocalization.Get("rift_gate_full"), 0, null);
                return;
            }

            // The daily limit is skipped for event gates, for the owner, and when admin bypass is
            // on for a local admin.
            bool testBypass = Plugin.Global.Admin.BypassEnabled && AdminStatus.IsLocalAdmin;
            if (!isEvent && !isOwner && !testBypass
                && !RiftDailyLimit.CanUseToday(player, TierId, maxPlayers >= 2))
            {
                LogDeny(player, "일일 제한");
                player.Message(MessageHud.MessageType.Center, RiftLocalization.Get(maxPlayers >= 2 ? "rift_gate_limit_duo" : "rift_gate_limit"), 0, null);
                return;
            }

            bool joiningExisting = false;
            // A slot already written to the ZDO by another client is adopted, and this client will
            // not build the arena again.
            if (_slotIndex < 0 && zdo != null && zdo.GetInt("Rift_SlotIndex", -1) >= 0)
            {

                _slotIndex = zdo.GetInt("Rift_SlotIndex", -1);
                _slotPos = zdo.GetVec3("Rift_SlotPos", Vector3.zero);
                joiningExisting = true;
                Plugin.Log.LogInfo($"[Rift] 파티원 합류 — 상대가 확정한 슬롯 사용: slot={_slotIndex} pos={_slotPos}");
            }
            else if (_slotIndex < 0)
            {

                float clearanceRadius = (float)Plugin.Global.Arena.ClearanceCheckRadius;
                ZDOID creatorId = zdo != null ? zdo.m_uid : ZDOID.None;
                // A new slot is acquired near the gateway, clear of obstacles within the
                // configured radius; nudgedBy reports any shift made to avoid overlap.
                if (!ArenaSlotManager.TryAcquireSlot(
                        creatorId, transform.position, clearanceRadius, out _slotIndex, out _slotPos, out float nudgedBy, ArenaReach.ReachRadiusForTier(TierId)))
                {

                    // Resets to -1 so the next walk-in tries again to acquire a slot.
                    _slotIndex = -1;
                    Plugin.Log.LogInfo("[Rift] 균열 진입 실패 — 아레나 자리에 장애물이 있음");
                    LogDeny(player, "아레나 자리 확보 실패(장애물)");
                    player.Message(MessageHud.MessageType.Center, RiftLocalization.Get("rift_gate_wait"), 0, null);
                    return;
                }
                Plugin.Log.LogInfo($"[Rift] 아레나 자리 확정: slot={_slotIndex} pos={_slotPos}{(nudgedBy > 0f ? $" (겹침 회피로 +{nudgedBy}m)" : "")}");

                {
                    int slotToShare = _slotIndex;
                    Vector3 posToShare = _slotPos;
                    // Publishes the acquired slot and position so a partner entering later adopts
                    // them through the branch above.
                    WriteShared(z => { z.Set("Rift_SlotIndex", slotToShare); z.Set("Rift_SlotPos", posToShare); });
                }
            }
            Plugin.Log.LogInfo(
                $"[Rift] 입장 판정: 플레이어={player.GetPlayerID()} isOwner={isOwner} isPartner={isPartner} " +
                $"joiningExisting={joiningExisting} 슬롯={_slotIndex} 입장수={EnteredCount()}/{maxPlayers} " +
                $"로드된 아레나={ArenaLifecycleComponent.Active.Count}개");

            // Only the client that acquired the slot builds the arena, passing every gimmick and
            // reward setting read from the ZDO.
            if (!joiningExisting)
            {
                long ownerPeer = zdo != null ? zdo.GetLong("Rift_OwnerPeer", 0L) : 0L;
                string tierId = zdo != null ? zdo.GetString("Rift_TierId", "") : "";
                string gimmicks = zdo != null ? zdo.GetString("Rift_Gimmicks", "") : "";
                string gimmickHp = zdo != null ? zdo.GetString("Rift_GimmickHp", "") : "";
                string gimmickCfg = zdo != null ? zdo.GetString("Rift_GimmickCfg", "") : "";
                string eventReward = zdo != null ? zdo.GetString("Rift_EventReward", "") : "";
                string gimmickHold = zdo != null ? zdo.GetString("Rift_GimmickHold", "") : "";
                int dungeonSeed = zdo != null ? zdo.GetInt("Rift_DungeonSeed", 0) : 0;
                ArenaSpawnCoordinator.EnsureArenaBuilt(
                    _slotIndex, _slotPos, player.GetPlayerID(), tierId, ownerId, partyPeer, ownerPeer, isEvent,
                    gimmicks, gimmickHp, gimmickCfg, eventReward, gimmickHold, dungeonSeed);
            }
            // The return spot is stored before the teleport because ReturnSpot falls back to the
            // player's current position.
            ReturnPositionRegistry.Set(player.GetPlayerID(), ReturnSpot(player, zdo != null ? zdo.GetString("Rift_TierId", "") : ""));

            var profile = Game.instance.GetPlayerProfile();
            var hadSpawn = profile.HaveCustomSpawnPoint();
            // The existing custom spawn point is saved into death state, or zero when there is
            // none.
            var originalSpawn = hadSpawn ? profile.GetCustomSpawnPoint() : Vector3.zero;
            ArenaReturnRescue.ForgetGround(player.GetPlayerID());
            ArenaDeathState.Register(player.GetPlayerID(), _slotPos, _slotIndex, hadSpawn, originalSpawn,
                maxPlayers >= 2 && !isEvent, zdo != null ? zdo.GetString("Rift_TierId", "") : "", isEvent);
            if (zdo != null) ArenaDeathState.BindRift(player.GetPlayerID(), zdo.m_uid.ToString(), false);
            if (isEvent)
                ProgressStore.ReportEventJoin(
                    zdo != null ? zdo.GetString("Rift_TierId", "") : "");

            {
                // The bed is spawned at the slot and, when the lifecycle exists, handed to it as
                // an auxiliary object.
                var bedObj = RiftBedPrefab.SpawnFor(player, _slotPos);
                if (bedObj != null &&
                    ArenaSpawnCoordinator.TryGetLifecycle(_slotIndex, out var bedLifecycle))
                {
                    bedLifecycle.RegisterAuxObject(bedObj);
                }
            }

            ArenaEntryProtection.Begin(player, _slotPos, 0f);
            Dungeon.DungeonSeedRegistry.Remember(zdo, _slotPos);
            // Same protect, remember and teleport order as the rejoin paths, aimed at the tier's
            // entry height.
            player.TeleportTo(ArenaEntryHeight.EntryPoint(_slotPos,
                zdo != null ? zdo.GetString("Rift_TierId", "") : ""), player.transform.rotation, true);

            // The count is raised only after a successful teleport; the local copy keeps it even
            // if the shared write is skipped.
            int enteredToShare = EnteredCount() + 1;
            _enteredCount = enteredToShare;
            WriteShared(z => z.Set("Rift_Entered", enteredToShare));

            // The member list lets TryReconnectRejoin send this player back after a reconnect.
            RecordMember(player.GetPlayerID());
            // Daily use is marked for the owner too; only event gates and admin bypass skip the
            // marking.
            if (!testBypass && !isEvent)
                RiftDailyLimit.MarkUsedToday(player, zdo != null ? zdo.GetString("Rift_TierId", "") : "", maxPlayers >= 2);
        }

        private static bool ZdoHasMember(ZDO zdo, long playerId)
        {
            if (zdo == null) return false;
            // Parses the comma-separated member list; an empty list or a non-numeric entry never
            // matches.
            foreach (string m in zdo.GetString("Rift_GateMembers", "").Split(','))
                if (long.TryParse(m, out long id) && id == playerId) return true;
            return false;
        }

        /// <summary>게이트가 기록한 입장자를 ZDO 에 남긴다 — 접속이 끊긴 동안에도 보존된다.</summary>
        private void RecordMember(long playerId)
        {
            var zdo = _nview != null ? _nview.GetZDO() : null;
            // Returns early for a player already listed, so each ID appears once.
            if (zdo == null || ZdoHasMember(zdo, playerId)) return;
            WriteShared(z => {
                string existing = z.GetString("Rift_GateMembers", "");
                // Appends with a comma. Example: an empty list becomes "123", then "123,456" after
                // a second entrant.
                z.Set("Rift_GateMembers", existing.Length == 0 ? playerId.ToString() : existing + "," + playerId);
            });
        }

        /// <summary>
        /// 재접속 멤버 복귀: 이 게이트에 기록된 입장자이고 슬롯 좌표가 남아 있으면 아레나로 다시 보낸다.
        /// 그 밖에는 일반 입장 검사로 넘긴다.
        /// </summary>
        private bool TryReconnectRejoin(Player player, ZDO zdo, int slot)
        {
            long id = player.GetPlayerID();
            // Only players on this gate's member list and with a stored slot position take this
            // path.
            if (zdo == null || !ZdoHasMember(zdo, id)) return false;
            var pos = zdo.GetVec3("Rift_SlotPos", Vector3.zero);
            if (pos == Vector3.zero) return false;

            bool isEvent = zdo.GetInt("Rift_Event", 0) == 1;
            int maxPlayers = Mathf.Max(1, zdo.GetInt("Rift_MaxPlayers", 1));
            string tierId = zdo.GetString("Rift_TierId", "");
            // Rebuilds return, spawn and death state as Enter does, but skips every entry check
            // and does not raise the entered count.
            ArenaReturnRescue.ForgetGround(id);
            ReturnPositionRegistry.Set(id, ReturnSpot(player, tierId));
            var profile = Game.instance.GetPlayerProfile();
            bool hadSpawn = profile.HaveCustomSpawnPoint();
            var originalSpawn = hadSpawn ? profile.GetCustomSpawnPoint() : Vector3.zero;
            ArenaDeathState.Register(id, pos, slot, hadSpawn, originalSpawn, maxPlayers >= 2 && !isEvent, tierId, isEvent);
            // Passes true here, where Enter passes false for a first entry.
            ArenaDeathState.BindRift(id, zdo.m_uid.ToString(), true);

            // Spawns the player's bed again at the stored slot and attaches it to the lifecycle
            // when one is loaded.
            var bedObj = RiftBedPrefab.SpawnFor(player, pos);
            if (bedObj != null && ArenaSpawnCoordinator.TryGetLifecycle(slot, out var bedLifecycle) && bedLifecycle != null)
                bedLifecycle.RegisterAuxObject(bedObj);

            Plugin.Log.LogInfo($"[Rift] 재접속 멤버 포탈 복귀: 플레이어={id} slot={slot} pos={pos} 티어={tierId}");
            ArenaEntryProtection.Begin(player, pos, 0f);
            Dungeon.DungeonSeedRegistry.Remember(zdo, pos);
            player.TeleportTo(ArenaEntryHeight.EntryPoint(pos, tierId), player.transform.rotation, true);
            return true;
        }

        /// <summary>
        /// 아레나 복귀 위치 계산: blackforest 티어에서 근처에 제단(OfferingBowl)이 있으면 제단 옆 바닥을 지정하고,
        /// 그 밖에는 진입자 현재 위치로 되돌린다.
        /// </summary>
        private Vector3 ReturnSpot(Player player, string tierId)
        {
            // Only the blackforest tier looks for an altar; every other tier returns the player's
            // current position.
            if (tierId != "blackforest") return player.transform.position;

            OfferingBowl altar = null;
            float bestSqr = float.MaxValue;
            // Picks the nearest offering bowl whose colliders fall within 6 m of the gateway,
            // comparing squared distances.
            foreach (var col in Physics.OverlapSphere(transform.position, 6f))
            {
                var bowl = col.GetComponentInParent<OfferingBowl>();
                if (bowl == null) continue;
                float d = (bowl.transform.position - transform.position).sqrMagnitude;
                if (d >= bestSqr) continue;
                bestSqr = d;
                altar = bowl;
            }
            if (altar == null) return player.transform.position;

            // Grows zero-size bounds around all of the altar's child colliders; the radius is the
            // larger horizontal extent.
            var bounds = new Bounds(altar.transform.position, Vector3.zero);
            foreach (var col in altar.GetComponentsInChildren<Collider>())
                bounds.Encapsulate(col.bounds);
            float radius = Mathf.Max(bounds.extents.x, bounds.extents.z);

            Vector3 dir = transform.forward;
            dir.y = 0f;
            // Flattens the gateway's forward direction, and falls back to world forward when it is
            // close to vertical.
            dir = dir.sqrMagnitude < 0.01f ? Vector3.forward : dir.normalized;
            Vector3 side = Vector3.Cross(Vector3.up, dir);

            // Example: radius 1 gives max(3.5, 3) = 3.5 m ahead; radius 2 gives 4 m. A player
            // entering after someone else is shifted 1.5 m sideways.
            Vector3 p = altar.transform.position + dir * Mathf.Max(AltarReturnMinDistance, radius + AltarReturnMargin)
                + side * (EnteredCount() > 0 ? AltarReturnPartnerSide : 0f);
            // Snaps to solid ground plus 0.1 m, or keeps the player's own height when no ground is
            // found.
            if (ZoneSystem.instance != null && ZoneSystem.instance.GetSolidHeight(p, out var ground, 1000))
                p.y = ground + 0.1f;
            else
                p.y = player.transform.position.y;

            Plugin.Log.LogInfo($"[Rift] 엘더 제단 귀환 위치를 제단 옆으로 지정: {p} (제단 반경={radius:F1}m)");
            return p;
        }


        public string GetHoverText()
        {
            var zdo = _nview != null ? _nview.GetZDO() : null;
            int max = zdo != null ? Mathf.Max(1, zdo.GetInt("Rift_MaxPlayers", 1)) : 1;
            // Event gates show only the count, and other gates show count over cap, such as "1/2".
            string ratio = ReadIsEvent() ? $"{EnteredCount()}"
                                         : $"{EnteredCount()}/{max}";
            return HasEntered
                ? $"Rift Gateway ({ratio})\nRift in progress"
                : $"Rift Gateway ({ratio})\n[Walk in] Enter";
        }

        public string GetHoverName() => "Rift Gateway";
        public float GetHoverOffset() => 0f;
    }


    internal static class RiftGatewayPrefab
    {

        internal const string PrefabName = "Rift_Gateway";
        private const string BasePrefabName = "portal_wood";

        /// <summary>
        /// Defers prefab creation until vanilla prefabs are available, and registers the key items
        /// straight away.
        /// </summary>
        internal static void Register()
        {
            PrefabManager.OnVanillaPrefabsAvailable += CreateAndRegister;
            RiftKeyItems.Register();
        }

        private static void CreateAndRegister()
        {
            // Unsubscribes first so the clone is created only once, even if the event fires again.
            PrefabManager.OnVanillaPrefabsAvailable -= CreateAndRegister;

            var portal = PrefabManager.Instance.CreateClonedPrefab(PrefabName, BasePrefabName);
            if (portal == null)
            {
                Plugin.Log.LogError($"[Rift] {BasePrefabName} 클론 실패 — {PrefabName} 등록 중단");
                return;
            }

            // Strips the inherited drop-on-destroy and wear components from the cloned portal.
            foreach (var drop in portal.GetComponentsInChildren<DropOnDestroyed>(true))
                Object.Destroy(drop);
            foreach (var wear in portal.GetComponentsInChildren<WearNTear>(true))
                Object.Destroy(wear);

            var oldTp = portal.GetComponent<TeleportWorld>();
            var oldTrigger = portal.GetComponentInChildren<TeleportWorldTrigger>(true);
            var triggerGo = oldTrigger != null ? oldTrigger.gameObject : null;

            if (oldTp != null)
            {
                // Disables the portal's model before removing the teleport component.
                if (oldTp.m_model != null) oldTp.m_model.enabled = false;
                Object.Destroy(oldTp);
            }
            if (oldTrigger != null) Object.Destroy(oldTrigger);

            (triggerGo != null ? triggerGo : portal).AddComponent<RiftGatewayTriggerComponent>();
            portal.AddComponent<RiftGatewayComponent>();


            var rootNview = portal.GetComponent<ZNetView>();
            // A non-persistent net view keeps gateways from being saved with the world.
            if (rootNview != null) rootNview.m_persistent = false;

            foreach (var col in portal.GetComponentsInChildren<Collider>(true))
            {
                // Disables only non-trigger colliders, so players can walk in while trigger
                // colliders still fire.
                if (!col.isTrigger) col.enabled = false;
            }

            LogHierarchy(portal.transform, 0);

            PrefabManager.Instance.AddPrefab(portal);
        }

        /// <summary>
        /// Writes one debug line per transform, indented two spaces per depth, then recurses into
        /// every child.
        /// </summary>
        private static void LogHierarchy(Transform t, int depth)
        {
            var sb = new StringBuilder();
            sb.Append("[RiftGatewayHierarchy] ")
              .Append(' ', depth * 2)
              .Append(t.name);
            sb.Append(" active=").Append(t.gameObject.activeSelf);

            var col = t.GetComponent<Collider>();
            if (col != null)
                sb.Append($" Collider(trigger={col.isTrigger},enabled={col.enabled},type={col.GetType().Name})");

            // Lists the component types on each node, leaving out Transform and the exact type
            // name Collider.
            var other = t.GetComponents<Component>()
                         .Select(c => c.GetType().Name)
                         .Where(n => n != "Transform" && n != "Collider");
            sb.Append(" [").Append(string.Join(",", other)).Append(']');

            Plugin.Log.LogDebug(sb.ToString());
            for (int i = 0; i < t.childCount; i++)
                LogHierarchy(t.GetChild(i), depth + 1);
        }
    }
}
