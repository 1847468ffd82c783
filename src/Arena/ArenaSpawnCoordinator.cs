/*
 * Builds at most one arena per slot id and records it in BuiltSlots; later calls for the same slot
 * only add the member. A build picks a prefab from the tier's deco set and clears leftover arenas
 * at the spot. It then instantiates the arena, writes slot, peer, dungeon, event and gimmick data
 * to its ZDO, attaches the wave spawner and ring runner, and places the abandon stone. ReleaseSlot
 * and RegisterBuilt drop or claim a slot entry. TryGetLifecycle falls back to searching active
 * arenas by slot.
 */
using Rift.Dungeon;
using Rift.Wave;
using UnityEngine;

namespace Rift.Arena
{
    /// <summary>아레나 생성 조율 — 슬롯별 1회 생성, 자리에 남은 이전 아레나 정리.</summary>
    internal static class ArenaSpawnCoordinator
    {
        /// <summary>
        /// An entry stays until ReleaseSlot removes it. While it is present, EnsureArenaBuilt never
        /// instantiates a second arena for that slot.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<int, ArenaLifecycleComponent> BuiltSlots =
            new System.Collections.Generic.Dictionary<int, ArenaLifecycleComponent>();

        internal static void EnsureArenaBuilt(int slotIndex, Vector3 position, long memberId, string tierId,
            long ownerId, long partnerPeerId = 0, long ownerPeerId = 0, bool isEvent = false, string gimmickCsv = "",
            string gimmickHpCsv = "", string gimmickCfg = "", string eventReward = "", string gimmickHold = "",
            int dungeonSeed = 0)
        {
            if (!BuiltSlots.TryGetValue(slotIndex, out ArenaLifecycleComponent lifecycle))
            {
                // An unknown or missing deco set leaves prefab null, so the generic Rift_Arena
                // prefab is used.
                string decoSet = Plugin.Tiers?.Find(t => t.TierId == tierId)?.Arena?.DecoSet;
                GameObject prefab = null;
                if (decoSet == "blackforest") prefab = ZNetScene.instance.GetPrefab("Rift_ArenaStone");
                else if (decoSet == "swamp") prefab = ZNetScene.instance.GetPrefab("Rift_ArenaSwamp");
                else if (decoSet == "mountain") prefab = ZNetScene.instance.GetPrefab("Rift_ArenaMountain");
                else if (decoSet == "plains") prefab = ZNetScene.instance.GetPrefab("Rift_ArenaPlains");
                else if (decoSet == "mistlands") prefab = ZNetScene.instance.GetPrefab("Rift_ArenaMistlands");
                else if (decoSet == "ashlands") prefab = ZNetScene.instance.GetPrefab("Rift_ArenaAshlands");
                else if (decoSet == "deepnorth")
                    prefab = ZNetScene.instance.GetPrefab("Rift_ArenaDeepNorth");
                if (prefab == null) prefab = ZNetScene.instance.GetPrefab("Rift_Arena");
                if (prefab == null)
                {
                    Plugin.Log.LogError("[Rift] Rift_Arena 프리팹을 찾을 수 없음 — 등록 실패했을 가능성");
                    return;
                }

                Plugin.Log.LogInfo($"[Rift] 아레나 생성 시작: 플레이어={memberId} 소유자={ownerId} 슬롯={slotIndex} 위치={position} 로드된 아레나={ArenaLifecycleComponent.Active.Count}개");
                // Leftovers at the position are cleaned both by a network request and locally
                // before instantiating, so the new arena is not placed on top of an old one.
                SlotCleanupRpc.Request(position);
                DestroyLocalLeftovers(position);
                bool deepNorth = decoSet == "deepnorth";
                // The seed is set only around Instantiate, so it is in place while the dungeon
                // prefab is created and is not left behind for later builds.
                if (deepNorth) DungeonSeedHandoff.Set(dungeonSeed); // 파생 시드 전달
                GameObject arenaObj = Object.Instantiate(prefab, position, Quaternion.identity);
                if (deepNorth) DungeonSeedHandoff.Clear();
                lifecycle = arenaObj.GetComponent<ArenaLifecycleComponent>();
                StaleArenaSweeper.Stamp(arenaObj);
                lifecycle.SlotIndex = slotIndex;
                lifecycle.OwnerPeerId = ownerPeerId;
                lifecycle.PartnerPeerId = partnerPeerId;
                lifecycle.IsEventBuilt = isEvent;
                ZDO publishZdo = arenaObj.GetComponent<ZNetView>()?.GetZDO();
                if (publishZdo != null)
                {
                    ArenaDiagnostics.RememberZdo(slotIndex, publishZdo.m_uid);
                    publishZdo.Set("Rift_Slot", slotIndex);
                    // 클라이언트는 소유자/파티원 세션ID를 모르므로 네트워크로 공유해야 웨이브 거리 필터를 재현할 수 있음.
                    publishZdo.Set("Rift_Peers", $"{ownerPeerId},{partnerPeerId}");
                    // The GetInt check stops an existing seed and its version stamps from being
                    // overwritten, and a seed of 0 or less writes nothing. GenAttempt records -2
                    // when no DungeonBuilder is present.
                    if (deepNorth && dungeonSeed > 0 && publishZdo.GetInt("Rift_DungeonSeed", 0) == 0)
                    {
                        // 최초 생성 때만 박는다
                        publishZdo.Set("Rift_DungeonSeed", dungeonSeed);
                        publishZdo.Set("Rift_DungeonGenVer", Rift.Dungeon.Gen.DungeonGenerator.GenVersion);
                        publishZdo.Set("Rift_DungeonTplHash", DungeonGenResource.TplHashText);
                        publishZdo.Set("Rift_DungeonDoorVer", DungeonDoorPlan.DoorPlanVersion);
                        publishZdo.Set("Rift_DungeonTrapVer", DungeonTrapPlan.TrapPlanVersion);
                        publishZdo.Set("Rift_DungeonGenAttempt",
                            arenaObj.GetComponent<DungeonBuilder>()?.GenAttempt ?? -2);
                    }
                    if (isEvent) { publishZdo.Set("Rift_Event", 1); publishZdo.Set("Rift_TierId", tierId ?? ""); }
                    if (isEvent && !string.IsNullOrEmpty(eventReward)) publishZdo.Set("Rift_EventReward", eventReward);
                    // Non-event arenas replace the caller's gimmick strings with the tier's own
                    // selection, because out parameters are always assigned. Gimmicks are
                    // published only when both the list and its HP string are non-empty.
                    if (!isEvent) Config.RaidGimmickConfig.TrySelect(tierId, false, out gimmickCsv, out gimmickHpCsv);
                    if (!string.IsNullOrEmpty(gimmickCsv) && !string.IsNullOrEmpty(gimmickHpCsv))
                    {
                        publishZdo.Set("Rift_Gimmicks", gimmickCsv);
                        publishZdo.Set("Rift_GimmickHp", gimmickHpCsv);
                        if (!string.IsNullOrEmpty(gimmickCfg)) publishZdo.Set("Rift_GimmickCfg", gimmickCfg);
                        // HOLD 명단은 이벤트만
                        if (isEvent && !string.IsNullOrEmpty(gimmickHold)) publishZdo.Set("Rift_GimmickHold", gimmickHold);
                    }
                }
                else
                {
                    Plugin.Log.LogWarning($"[Rift] 아레나 ZDO를 얻지 못함 — 슬롯/파티원 정보를 네트워크로 공유할 수 없음(slot={slotIndex}, 소유자세션={ownerPeerId}, 파티원세션={partnerPeerId})");
                }
                BuiltSlots[slotIndex] = lifecycle;
                // The spawner gets the lifecycle's floor radius and shape, so waves follow the
                // same boundary the arena uses.
                FloorWaveSpawner spawner = arenaObj.AddComponent<FloorWaveSpawner>();
                spawner.ArenaRadius = lifecycle.FloorRadius;
                spawner.Shape = lifecycle.Shape;
                spawner.TierId = tierId;
                spawner.OwnerPlayerId = ownerId;
                spawner.PartnerPeerId = partnerPeerId;
                spawner.IsEvent = isEvent;
                arenaObj.AddComponent<FloorRingWaveRunner>();
                GameObject stone = SpawnAbandonStone(position, tierId);
                if (stone != null)
                {
                    lifecycle.RegisterAuxObject(stone);
                    // The stone is tied to the arena as an auxiliary object, and it is kept
                    // persistent only when the arena supports continuation.
                    if (lifecycle.SupportsContinuation()) RiftPersist.Keep(stone);
                }
            }

            // This runs whether the arena was just built or already registered, so later members
            // join an existing arena without a rebuild.
            if (lifecycle != null)
                lifecycle.MemberIds.Add(memberId);
            lifecycle?.PublishMember(memberId);
        }

        /// <summary>새 자리 근처에 남은 아레나 중 내부에 플레이어가 없는 것을 정리.</summary>
        private static void DestroyLocalLeftovers(Vector3 position)
        {
            // Iterating a copy of Active means destroying arenas inside the loop does not
            // enumerate the live collection.
            foreach (ArenaLifecycleComponent other in
                     new System.Collections.Generic.List<ArenaLifecycleComponent>(ArenaLifecycleComponent.Active))
            {
                if (other == null || other.IsDestroyed) continue;
                if (Vector3.Distance(other.transform.position, position) >= 3f) continue; // 새 자리 근처만
                if (other.HasPlayerInside()) continue; // 다른 파티아레나 보호
                Plugin.Log.LogWarning(
                    $"[Rift] 새 아레나 자리에 이전 아레나가 남아 있음({other.name}, slot={other.SlotIndex}) — 몬스터/웨이브째 정리");
                other.ForceDestroy("슬롯 재사용 전 기존 아레나 정리(ArenaSpawnCoordinator)");
            }
        }

        internal static void ReleaseSlot(int slotIndex) => BuiltSlots.Remove(slotIndex);

        // 다른 경로로 살아난 아레나를 등록해 슬롯 재생성을 막음
        internal static void RegisterBuilt(int slotIndex, ArenaLifecycleComponent lifecycle) =>
            BuiltSlots[slotIndex] = lifecycle;

        /// <summary>
        /// A registered slot comes first. Otherwise the first active arena with the same SlotIndex
        /// is returned, without adding it to BuiltSlots.
        /// </summary>
        internal static bool TryGetLifecycle(int slotIndex, out ArenaLifecycleComponent lifecycle)
        {
            if (BuiltSlots.TryGetValue(slotIndex, out lifecycle)) return true;
            // 등록되지 않은 인스턴스는 슬롯으로 찾아 붙인다
            foreach (ArenaLifecycleComponent a in ArenaLifecycleComponent.Active)
            {
                if (a == null || a.SlotIndex != slotIndex) continue;
                lifecycle = a;
                return true;
            }
            lifecycle = null;
            return false;
        }

        internal static GameObject SpawnAbandonStone(Vector3 arenaCenter, string tierId)
        {
            GameObject prefab = ZNetScene.instance.GetPrefab("Rift_AbandonStone");
            if (prefab == null)
            {
                Plugin.Log.LogError("[Rift] Rift_AbandonStone 프리팹을 찾을 수 없음 — 등록 실패했을 가능성");
                return null;
            }
            // The stone sits 3 units off the center on both x and z at the center's height. Its
            // ZDO carries the tier id, or an empty string when the tier id is null.
            Vector3 stonePos = arenaCenter + new Vector3(3f, 0f, 3f);
            GameObject stone = Object.Instantiate(prefab, stonePos, Quaternion.identity);
            ZNetView v = stone.GetComponent<ZNetView>();
            if (v != null && v.IsValid())
                v.GetZDO().Set("Rift_TierId", tierId ?? "");
            return stone;
        }
    }
}
