using System.Collections.Generic;
using Rift.Config;
using Rift.Session;
using Rift.Wave;
using UnityEngine;

namespace Rift.Arena
{
    internal static class ArenaSlotManager
    {
        /// <summary>아레나 겹침 판정 여유(수평/수직, m).</summary>
        private const float OverlapMarginH = 20f;
        private const float OverlapMarginV = 150f;

        /// <summary>살아 있는 아레나와 겹칠 때 위로 올리는 간격(m)과 최대 횟수.</summary>
        private const float RaiseStep = 200f;
        private const int MaxRaises = 3;

        /// <summary>
        /// 게이트웨이 ZDOID로 슬롯 ID를 만든다. 항상 양수이며 0은 쓰지 않는다.
        /// </summary>
        internal static int MakeSlotId(ZDOID id)
        {
            // The sign bit is masked off so the result is never negative, and 0 is mapped to 1.
            // Different gateways can still produce the same slot ID.
            int slot = ((int)id.ID ^ id.UserID.GetHashCode()) & int.MaxValue;
            return slot == 0 ? 1 : slot;
        }

        internal static Vector3 GetSlotPosition(Vector3 gatewayPos) =>
            new Vector3(gatewayPos.x, gatewayPos.y + Plugin.Global.Arena.Altitude, gatewayPos.z);

        /// <summary>이 위치 가까이에 플레이어가 들어가 있는 다른 아레나가 있는지.</summary>
        private static bool OverlapsLiveArena(Vector3 pos)
        {
            foreach (var arena in ArenaLifecycleComponent.Active)
            {
                if (arena == null || arena.IsDestroyed) continue;
                // Only arenas with a player inside count as overlapping, so empty leftovers do not
                // push new slots upward.
                if (!arena.HasPlayerInside()) continue; // 비어 있는 아레나는 슬롯을 막지 않는다

                Vector3 d = arena.transform.position - pos;
                float dy = Mathf.Abs(d.y);
                d.y = 0f;
                // The horizontal test uses a fixed 120 m, not OverlapMarginH. Vertically, arenas
                // closer than 150 m overlap, so each 200 m raise clears one arena stacked directly
                // above.
                if (d.magnitude < 120f && dy < OverlapMarginV)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// 게이트웨이에 대한 슬롯 ID와 위치를 정한다. 살아 있는 아레나와 겹치면 위로 올리고,
        /// 그 위치가 기존 세계와 겹치지 않으면 true.
        /// </summary>
        /// <param name="raised">겹침을 피하려고 위로 올린 높이(m), 올리지 않았으면 0.</param>
        internal static bool TryAcquireSlot(
            ZDOID gatewayId, Vector3 gatewayPos, float clearanceRadius,
            out int slotIndex, out Vector3 slotPos, out float raised)
        {
            slotIndex = MakeSlotId(gatewayId);
            slotPos = GetSlotPosition(gatewayPos);
            raised = 0f;

            // At most 3 raises, or 600 m. If the spot is still blocked after that, it is logged
            // but still used.
            for (int i = 0; i < MaxRaises && OverlapsLiveArena(slotPos); i++)
            {
                slotPos.y += RaiseStep;
                raised += RaiseStep;
            }
            if (raised > 0f && OverlapsLiveArena(slotPos))
                Plugin.Log.LogWarning($"[Rift] 아레나 위치가 다른 균열과 겹침(높이 {raised}m 올려도 해소 안 됨): {slotPos}");
            // Only the world clearance decides the return value; a leftover arena overlap does not
            // make this false.
            return ArenaClearance.IsClearOfWorld(slotPos, clearanceRadius);
        }

        /// <summary>
        /// This does nothing. Slot bookkeeping is removed in ArenaSpawnCoordinator.ReleaseSlot.
        /// </summary>
        internal static void ReleaseSlot(int slotIndex) { }
    }

    /// <summary>
    /// 파티원별로 아레나 구축을 처리한다. 이미 지어진 슬롯이면 새로 짓지 않고 멤버만 등록한다.
    /// </summary>
    internal static class ArenaSpawnCoordinator
    {
        private static readonly Dictionary<int, ArenaLifecycleComponent> BuiltSlots = new Dictionary<int, ArenaLifecycleComponent>();

        internal static void EnsureArenaBuilt(
            int slotIndex, Vector3 position, long memberId, string tierId, long ownerId,
            long partnerPeerId = 0, long ownerPeerId = 0, bool isEvent = false,
            string gimmickCsv = "", string gimmickHpCsv = "", string gimmickCfg = "")
        {
            // Only the first member to reach a slot builds it. Later members, and members arriving
            // after the prefab lookup failed, are just added to the member list.
            if (!BuiltSlots.TryGetValue(slotIndex, out var lifecycle))
            {
                string deco = Plugin.Tiers?.Find(t => t.TierId == tierId)?.Arena?.DecoSet;
                GameObject prefab = null;
                if (deco == "blackforest") prefab = ZNetScene.instance.GetPrefab("Rift_ArenaStone");
                else if (deco == "swamp") prefab = ZNetScene.instance.GetPrefab("Rift_ArenaSwamp");
                else if (deco == "mountain") prefab = ZNetScene.instance.GetPrefab("Rift_ArenaMountain");
                else if (deco == "plains") prefab = ZNetScene.instance.GetPrefab("Rift_ArenaPlains");
                else if (deco == "mistlands") prefab = ZNetScene.instance.GetPrefab("Rift_ArenaMistlands");

                // An unknown or missing deco set, or a themed prefab that is not registered, falls
                // back to the default arena.
                if (prefab == null) prefab = ZNetScene.instance.GetPrefab("Rift_Arena");
                if (prefab == null)
                {
                    Plugin.Log.LogError("[Rift] Rift_Arena 프리팹을 찾을 수 없음 — 등록 실패했을 가능성");
                    return;
                }

                Plugin.Log.LogInfo($"[Rift] 아레나 생성 시작: 플레이어={memberId} 소유자={ownerId} 슬롯={slotIndex} 위치={position} 로드된 아레나={ArenaLifecycleComponent.Active.Count}개");
                // 슬롯 자리 정리를 요청하고, 로컬에 남은 이전 아레나도 치운다.
                SlotCleanupRpc.Request(position);
                DestroyLocalLeftovers(position);
                var newArena = Object.Instantiate(prefab, position, Quaternion.identity);
                lifecycle = newArena.GetComponent<ArenaLifecycleComponent>();
                // 잔재 판정용 표식을 찍는다.
                StaleArenaSweeper.Stamp(newArena);

                lifecycle.SlotIndex = slotIndex;
                lifecycle.OwnerPeerId = ownerPeerId;
                lifecycle.PartnerPeerId = partnerPeerId;
                lifecycle.IsEventBuilt = isEvent;

                // 아레나 ZDO에 슬롯·피어 정보를 기록한다. 다른 클라이언트는 이 정보로
                // 로컬 lifecycle을 슬롯에 연결하고 소유자를 판단한다.
                ZDO zdo = newArena.GetComponent<ZNetView>()?.GetZDO();
                if (zdo != null)
                {
                    ArenaDiagnostics.RememberZdo(slotIndex, zdo.m_uid);
                    zdo.Set("Rift_Slot", slotIndex);
                    // Stored as "owner,partner"; a partner of 0 means no partner was given.
                    zdo.Set("Rift_Peers", string.Format("{0},{1}", ownerPeerId, partnerPeerId));
                    if (isEvent) // 이벤트 아레나 표시
                    {
                        zdo.Set("Rift_Event", 1);
                        zdo.Set("Rift_TierId", tierId ?? "");
                    }
                    // 특수 기믹: 일반 균열은 여기서 고르고, 이벤트는 넘겨받은 값을 그대로 쓴다.
                    if (!isEvent)
                        RaidGimmickConfig.TrySelect(tierId, false, out gimmickCsv, out gimmickHpCsv);
                    // Gimmicks are written only when both lists are non-empty. The config string
                    // is optional on top of them.
                    if (!string.IsNullOrEmpty(gimmickCsv) && !string.IsNullOrEmpty(gimmickHpCsv))
                    {
                        zdo.Set("Rift_Gimmicks", gimmickCsv);
                        zdo.Set("Rift_GimmickHp", gimmickHpCsv);
                        if (!string.IsNullOrEmpty(gimmickCfg))
                            zdo.Set("Rift_GimmickCfg", gimmickCfg);
                    }
                }
                else
                {
                    Plugin.Log.LogWarning($"[Rift] 아레나 ZDO를 얻지 못함 — 슬롯/파티원 정보를 네트워크로 공유할 수 없음(slot={slotIndex}, 소유자세션={ownerPeerId}, 파티원세션={partnerPeerId})");
                }
                // Registered even without a ZDO, so this client does not build the slot twice.
                BuiltSlots[slotIndex] = lifecycle;

                var spawner = newArena.AddComponent<Wave.FloorWaveSpawner>();
                spawner.ArenaRadius = lifecycle.FloorRadius;
                spawner.TierId = tierId;
                spawner.OwnerPlayerId = ownerId;
                spawner.PartnerPeerId = partnerPeerId;
                spawner.IsEvent = isEvent;

                // 아레나 옆에 포기 석상을 세운다.
                GameObject abandonStone = SpawnAbandonStone(position, tierId);
                if (abandonStone != null) lifecycle.RegisterAuxObject(abandonStone);
            }

            if (lifecycle == null) return;
            // MemberIds is added to on every call, including repeat calls for the same member.
            lifecycle.MemberIds.Add(memberId);
        }

        /// <summary>새 아레나가 들어설 자리(3m 안)에 이전 아레나가 남아 있으면 치운다.
        /// 플레이어가 아직 들어가 있는 아레나는 건드리지 않는다.</summary>
        private static void DestroyLocalLeftovers(Vector3 position)
        {
            // Iterates over a copy, because ForceDestroy may change the Active list during the
            // loop.
            foreach (var lifecycle in new List<ArenaLifecycleComponent>(ArenaLifecycleComponent.Active))
            {
                if (lifecycle == null || lifecycle.IsDestroyed) continue;
                if (Vector3.Distance(lifecycle.transform.position, position) >= 3f) continue;
                if (lifecycle.HasPlayerInside()) continue;
                Plugin.Log.LogWarning($"[Rift] 새 아레나 자리에 이전 아레나가 남아 있음({lifecycle.name}, slot={lifecycle.SlotIndex}) — 몬스터/웨이브째 정리");
                lifecycle.ForceDestroy("슬롯 재사용 전 기존 아레나 정리(ArenaSpawnCoordinator)");
            }
        }

        internal static void ReleaseSlot(int slotIndex)
        {
            BuiltSlots.Remove(slotIndex);
        }

        /// <summary>참여자 측에서 아레나를 감지했을 때 슬롯 매핑에 등록한다.</summary>
        internal static void RegisterBuilt(int slotIndex, ArenaLifecycleComponent lifecycle)
        {
            BuiltSlots[slotIndex] = lifecycle;
        }

        /// <summary>슬롯의 아레나 lifecycle을 찾는다. 먼저 BuiltSlots, 없으면 로드된 아레나 목록에서 찾는다.</summary>
        internal static bool TryGetLifecycle(int slotIndex, out ArenaLifecycleComponent lifecycle)
        {
            // The cached mapping wins over a scan. An arena found by scanning is not added to
            // BuiltSlots, and the scan does not skip destroyed arenas.
            if (BuiltSlots.TryGetValue(slotIndex, out lifecycle)) return true;
            foreach (var arena in ArenaLifecycleComponent.Active)
            {
                if (arena != null && arena.SlotIndex == slotIndex)
                {
                    lifecycle = arena;
                    return true;
                }
            }
            lifecycle = null;
            return false;
        }

        /// <summary>
        /// 아레나 인접 위치에 포기 석상을 생성하고 티어 ID를 ZDO에 기록한다.
        /// </summary>
        private static GameObject SpawnAbandonStone(Vector3 arenaCenter, string tierId)
        {
            GameObject prefab = ZNetScene.instance.GetPrefab(RiftAbandonStonePrefab.PrefabName);
            if (prefab == null)
            {
                Plugin.Log.LogError($"[Rift] {RiftAbandonStonePrefab.PrefabName} 프리팹을 찾을 수 없음 — 등록 실패했을 가능성");
                return null;
            }

            // 아레나 중심에서 (3, 0, 3) 떨어진 자리에 세운다.
            Vector3 pos = arenaCenter + new Vector3(3f, 0f, 3f);
            var stone = Object.Instantiate(prefab, pos, Quaternion.identity);

            ZNetView stoneNview = stone.GetComponent<ZNetView>();
            // A missing or invalid network view means the tier ID is not written, but the stone is
            // still returned and registered with the arena.
            if (stoneNview != null && stoneNview.IsValid())
                stoneNview.GetZDO().Set("Rift_TierId", tierId ?? "");

            return stone;
        }
    }

    /// <summary>
    /// 웨이브 스포너 없이 남은 아레나를, 그 안에 들어와 있는 멤버가 넘겨받아 스포너를 붙인다.
    /// </summary>
    internal class BuilderTakeover : MonoBehaviour
    {
        private const float CheckIntervalSeconds = 2f;

        private ArenaLifecycleComponent _arena;
        private ZNetView _nview;

        private void Start()
        {
            _arena = GetComponent<ArenaLifecycleComponent>();
            _nview = GetComponent<ZNetView>();
            // The first check runs 2 s after Start and then every 2 s, until a takeover cancels
            // it.
            InvokeRepeating(nameof(Check), CheckIntervalSeconds, CheckIntervalSeconds);
        }

        /// <summary>
        /// 2초 간격 점검. 계속전을 지원하는 아레나에 스포너가 없고 아직 클리어되지 않았으며,
        /// 로컬 플레이어가 멤버로서 경계 안에 있고 ZDO에 남은 스포너 상태가 있으면
        /// ZDO 소유권을 가져와 스포너를 붙인다.
        /// </summary>
        private void Check()
        {
            if (_arena == null || _arena.IsDestroyed || !_arena.SupportsContinuation()) return;

            var spawner = GetComponent<Wave.FloorWaveSpawner>();
            if (spawner != null || _arena.IsCleared()) return; // 이미 스포너가 있거나 클리어된 아레나

            Player player = Player.m_localPlayer;
            if (player == null || player.IsDead()) return;
            if (!_arena.IsMember(player) || !_arena.IsInsideBoundary(player)) return;
            if (!ArenaDeathState.IsInArena(player.GetPlayerID())) return;

            var zdo = (_nview != null && _nview.IsValid()) ? _nview.GetZDO() : null;
            if (zdo == null || !SpawnerStateSync.HasStaleState(zdo)) return;
            // Ownership is claimed only when the ZDO has no owner, so only one participant
            // attaches a spawner.
            if (!zdo.IsOwner())
            {
                if (zdo.HasOwner()) return; // 다른 참여자가 이미 맡고 있음
                zdo.SetOwner(ZDOMan.GetSessionID());
            }

            var added = gameObject.AddComponent<Wave.FloorWaveSpawner>();
            added.ArenaRadius = _arena.FloorRadius;
            added.TierId = _arena.EventTierId();
            added.IsEvent = _arena.IsEvent();
            // Ownership and the stale-state check come before this, so only the owning client runs
            // the flagged spawner.
            added.TakeoverPending = true;
            ArenaSpawnCoordinator.RegisterBuilt(_arena.SlotIndex, _arena);
            Plugin.Log.LogWarning($"[Rift] 빌더 인수 시작: slot={_arena.SlotIndex} 이벤트={added.IsEvent} 인수자={player.GetPlayerName()}");
            CancelInvoke(nameof(Check));
        }
    }

    /// <summary>
    /// 낙하 이탈 감지기. 아레나 높이보다 20m 아래로 떨어지면, 아레나가 있고 목숨이 남았으면 목숨 소모 없이
    /// 아레나 안으로 되돌리고, 아레나가 없으면 지상 귀환시키며, 목숨이 없으면 실패 처리한다.
    /// </summary>
    internal class FallRescueWatcher : MonoBehaviour
    {
        /// <summary>아레나 높이보다 이만큼(m) 아래로 떨어지면 낙하로 본다.</summary>
        internal const float FallDepth = 20f;
        private const float CheckIntervalSeconds = 0.3f;
        /// <summary>한 번 처리한 뒤 다시 판정하기까지의 대기 시간(초).</summary>
        private const float CooldownSeconds = 2f;
        // 아레나 반경 안쪽으로 들이는 거리(m).
        private const float ReturnInset = 3f;
        private const float RescueInvulnSeconds = 15f;

        private static FallRescueWatcher _instance;
        private float _nextCheck;
        // 초기값을 -1000으로 두어 시작 직후 첫 낙하 판정이 쿨다운에 걸리지 않게 한다.
        private float _lastFix = -1000f;

        /// <summary>감시자 오브젝트를 한 번만 만든다.</summary>
        internal static void EnsureExists()
        {
            if (_instance != null) return;
            var go = new GameObject("Rift_FallRescueWatcher");
            // Survives scene loads, and EnsureExists keeps it to a single instance.
            UnityEngine.Object.DontDestroyOnLoad(go);
            _instance = go.AddComponent<FallRescueWatcher>();
        }

        private void Update()
        {
            if (Time.time < _nextCheck) return;
            _nextCheck = Time.time + CheckIntervalSeconds;

            Player player = Player.m_localPlayer;
            if (player == null || player.IsDead() || player.IsTeleporting()) return;

            long id = player.GetPlayerID();
            if (!ArenaDeathState.IsInArena(id) || !ArenaDeathState.TryGetArenaPosition(id, out Vector3 arenaPos))
                return; // 아레나에 속하지 않으면 대상 아님

            // 지상 귀환 대기 만료 검사.
            if (ArenaReturnRescue.ExpireGroundWait(player)) return;

            if (Time.time - _lastFix < CooldownSeconds) return;

            Vector3 pos = player.transform.position;
            if (pos.y >= arenaPos.y - FallDepth) return; // 아직 낙하 중이 아님

            // A fall only counts inside the rift altitude band. A player already evicted to the
            // ground is below the arena but outside the band.
            if (!RiftSessionPersistence.InRiftBand(pos)) return;

            ArenaLifecycleComponent arena = null;
            bool hasArena = ArenaDeathState.TryGetSlotIndex(id, out int slot)
                && ArenaSpawnCoordinator.TryGetLifecycle(slot, out arena)
                && arena != null && !arena.IsDestroyed;
            // This returns before _lastFix is set, so the check runs again on the next 0.3 s tick.
            if (hasArena && (arena.IsCleared() || arena.HasPendingRejoin(id)))
                return; // 정리 중이거나 재접속 대기 중인 아레나
            int deaths, maxDeaths;
            ArenaDeathState.TryGetDeathCount(id, out deaths);
            maxDeaths = ArenaDeathState.MaxDeathsFor(id);
            bool livesLeft = deaths < maxDeaths;
            // The cooldown starts before any branch runs, so one fall gets one response every 2 s.
            _lastFix = Time.time;

            // In the respawn grace period, a missing arena is treated as still loading rather than
            // as gone.
            if (!hasArena && livesLeft && ArenaDeathState.InRespawnGrace(id))
            {
                // 부활 직후 아레나가 아직 로드되지 않았다 — 실패 처리 없이 아레나 위에 고정한다.
                Plugin.Log.LogWarning($"[Rift] 부활 직후 아레나 로딩 대기 — 실패 처리 보류, 아레나 위에 고정: " +
                                      $"플레이어={pos} {ArenaDiagnostics.Describe(slot, arenaPos)}");
                ArenaRespawnInvulnerability.PlaceAt(player, ArenaRespawnInvulnerability.SafePosition(arenaPos));
                if (player.GetComponent<ArenaEntryProtection>() == null)
                    ArenaEntryProtection.Begin(player, arenaPos, RescueInvulnSeconds);
            }
            else if (!hasArena && livesLeft)
            {
                ArenaReturnRescue.ReturnToGround(player, arenaPos, deaths, maxDeaths);
            }
            else if (hasArena && livesLeft)
            {
                // 목숨 소모 없이 반경 안쪽으로 되돌린다.
                Vector3 center = arena.transform.position;
                var dir = new Vector2(pos.x - center.x, pos.z - center.z);
                float maxRadius = arena.FloorRadius - ReturnInset;
                // This repeats the clamp in TryRescueIntoArena, but without its attempt cap, so
                // falls handled here are not limited to two.
                if (dir.magnitude > maxRadius) dir = dir.normalized * maxRadius;
                Vector3 dest = ArenaRespawnInvulnerability.SafePosition(
                    new Vector3(center.x + dir.x, center.y, center.z + dir.y));
                Plugin.Log.LogWarning($"[Rift] 낙하 구제(목숨 소모 없음): 플레이어={pos} 아레나={center} 목숨 {deaths}/{maxDeaths}");
                ArenaRespawnInvulnerability.PlaceAt(player, dest);
                ArenaEntryProtection.Begin(player, center, RescueInvulnSeconds);
            }
            else
            {
                bool hasHome = ReturnPositionRegistry.TryGet(id, out Vector3 savedHome);
                Plugin.Log.LogWarning($"[Rift] 낙하 감지 — 진입 전 위치로 귀환: 플레이어={pos} 아레나={arenaPos} " +
                                      $"목숨 {deaths}/{maxDeaths} 아레나인스턴스={(hasArena ? "있음" : "없음")} " +
                                      $"귀환위치={(hasHome ? savedHome.ToString() : "없음")} {ArenaDiagnostics.Describe(slot, arenaPos)}");
                // With no lives left, the exit path depends on what exists: the arena handles the
                // exit, the saved home is used without an arena, and with neither the player is
                // cleared and sent to the profile home.
                if (hasArena && hasHome)
                {
                    arena.HandleMemberExit(player, "Rift failed — fell out of the arena.", "낙하 이탈");
                }
                else if (hasHome)
                {
                    ArenaLifecycleComponent.FailLocalPlayer(player);
                }
                else
                {
                    ArenaDeathState.RestoreOriginalSpawnPoint(id);
                    ArenaDeathState.Clear(id);
                    player.StartCoroutine(Player_OnSpawned_RiftReconnectPatch.Evict(player, Game.instance.GetPlayerProfile().GetHomePoint()));
                }
            }
        }
    }
}
