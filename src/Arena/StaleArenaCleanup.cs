/*
 * Cleans up rift arenas on the server, together with their beds, stones, gateways, items and
 * monsters. A persistent object created after ZNet Awake runs a coroutine. Every 60 s it scans all
 * arena, bed, stone and gateway ZDOs across frames, caches them, groups arenas and beds into
 * sites, and then deletes unattended arenas older than two game days. Every 5 s it checks each
 * cached site and clears those left without a player nearby for long enough. Slot requests from
 * SlotCleanupRpc use the same instance to start a one-off coroutine that clears old arenas at one
 * slot.
 */
using System.Collections;
using System.Collections.Generic;
using HarmonyLib;
using Rift.Util;
using UnityEngine;

namespace Rift.Arena;

/// <summary>
/// 입장하지 않았거나 비어 있는 균열의 서버 측 정리.
///
/// 소유권 원칙: 서버만 일반 정리 스캔을 수행한다. RPC로 서버에 위임된
/// 슬롯 정리는 요청이 들어온 즉시 서버가 수행한다.
/// </summary>
internal class StaleArenaSweeper : MonoBehaviour
{
    /// <summary>
    /// 생성 시각(ms, 서버 시각)을 담는 공유 ZDO 키.
    /// </summary>
    internal const string CreatedKey = "Rift_CreatedMs";

    /// <summary>전체 스캔 주기 (초).</summary>
    private const float IntervalSeconds = 60f;

    /// <summary>
    /// 미입장 균열 보존 기간 (게임 시간 일).
    /// </summary>
    private const float DeleteDays = 2f;

    /// <summary>이 주기의 스캔 버퍼 — 재사용해 GC를 줄인다.</summary>
    private static readonly List<ZDO> Buffer = new List<ZDO>();

    /// <summary>섹터 검색용 버퍼와 마지막 스캔 결과 캐시.</summary>
    private static readonly List<ZDO> ItemBuffer = new List<ZDO>();
    /// <summary>
    /// These hold the results of the last full scan and are read until the next one, so some
    /// entries may already be destroyed.
    /// </summary>
    private static readonly List<ZDO> CachedArenas = new List<ZDO>();
    private static readonly List<ZDO> CachedBeds = new List<ZDO>();
    private static readonly List<ZDO> CachedStones = new List<ZDO>();
    private static readonly List<ZDO> CachedGateways = new List<ZDO>();

    /// <summary>
    /// 플레이어 안전 여유 — 정리 반경(50 m)에 더해 이 거리 안에 플레이어가 있으면
    /// 정리를 건너뛰고 다음 주기에 다시 본다.
    /// </summary>
    private const float PlayerMargin = 20f;

    /// <summary>사이트 평가 주기 (초). 전체 스캔은 IntervalSeconds마다 수행한다.</summary>
    private const float TickSeconds = 5f;

    /// <summary>같은 사이트로 묶는 구조물 사이의 최대 거리.</summary>
    private const float SiteMergeDistance = 3f;

    private sealed class Site
    {
        /// <summary>
        /// Position of the first arena or bed that formed the site. Later members join if they are
        /// within SiteMergeDistance of it, and it never moves.
        /// </summary>
        public Vector3 Pos;
        /// <summary>
        /// XOR of the uid hashes of the site's members, used to recognise the same site across
        /// scans.
        /// </summary>
        public int Signature;
        /// <summary>
        /// Becomes true once a player has been within range, which shortens the grace from 120 s to
        /// 30 s.
        /// </summary>
        public bool Seen;
        /// <summary>
        /// Server time in seconds when a player was last near, or when the site was first found.
        /// </summary>
        public double LastOccupied;
    }

    private static readonly List<Site> Sites = new List<Site>();
    private static StaleArenaSweeper _instance;

    /// <summary>
    /// 슬롯 정리 요청에서 보호하는 생성 직후 시간 (초). 강제 종료(forced)는 나이와 상관없이 정리한다.
    /// </summary>
    private const double FreshArenaSeconds = 30.0;

    /// <summary>
    /// 한 번도 플레이어가 들어오지 않은 사이트를 제거하기까지의 유예 (초).
    /// </summary>
    private const double NeverEnteredSeconds = 120.0;

    /// <summary>마지막 점유로부터 이 시간이 지나도록 안전 범위에 플레이어가 없는 사이트를 제거한다.</summary>
    private const double EmptySeconds = 30.0;

    /// <summary>
    /// Records the current server time in milliseconds, so 123.4 s is stored as 123400. Does
    /// nothing if the arena is null or has no valid network view.
    /// </summary>
    internal static void Stamp(GameObject arena)
    {
        var nview = arena != null ? arena.GetComponent<ZNetView>() : null;
        var zdo = (nview != null && nview.IsValid()) ? nview.GetZDO() : null;
        zdo?.Set(CreatedKey, (long)(ZNet.instance.GetTimeSeconds() * 1000.0));
    }

    private void Start()
    {
        _instance = this;
        StartCoroutine(SweepLoop());
    }

    private void OnDestroy()
    {
        if (_instance == this) _instance = null;
    }

    private IEnumerator SweepLoop()
    {
        var wait = new WaitForSeconds(TickSeconds);
        // Starting 5 s short of the interval makes the first tick, 5 s after Start, reach 60 and
        // scan at once. After that a scan runs every twelfth tick.
        float sinceScan = IntervalSeconds - TickSeconds;
        while (true)
        {
            yield return wait;
            sinceScan += TickSeconds;
            if (sinceScan >= IntervalSeconds)
            {
                sinceScan = 0f;
                yield return Sweep();
            }
            EvaluateSites();
        }
    }

    private IEnumerator Sweep()
    {
        if (ZNet.instance == null || !ZNet.instance.IsServer() || ZDOMan.instance == null || ZNetScene.instance == null) yield break;
        Buffer.Clear();
        string[] allNames = RiftArenaPrefab.AllPrefabNames;
        for (int i = 0; i < allNames.Length; i++)
        {
            yield return ScanSpread(allNames[i], Buffer);
        }

        var beds = new List<ZDO>();
        var stones = new List<ZDO>();
        var gateways = new List<ZDO>();
        yield return ScanSpread("Rift_Bed", beds);
        yield return ScanSpread("Rift_AbandonStone", stones);
        yield return ScanSpread("Rift_Gateway", gateways);
        // The scans span several frames, so the network singletons are checked again before their
        // results are used.
        if (ZDOMan.instance == null || ZNet.instance == null)
        {
            Buffer.Clear();
            yield break;
        }
        CachedArenas.Clear(); CachedArenas.AddRange(Buffer);
        CachedBeds.Clear(); CachedBeds.AddRange(beds);
        CachedStones.Clear(); CachedStones.AddRange(stones);
        CachedGateways.Clear(); CachedGateways.AddRange(gateways);
        RebuildSites();
        if (EnvMan.instance == null)
        {
            Buffer.Clear();
            yield break;
        }

        double now = ZNet.instance.GetTimeSeconds();
        // Two game days in seconds: with an 1800 s day the window is 3600 s.
        double windowSeconds = DeleteDays * EnvMan.instance.m_dayLengthSec;
        const float clearRange = 50f;
        int cleared = 0;
        int droppedItemsCleared = 0;
        foreach (var zdo in Buffer)
        {
            if (zdo == null || !zdo.IsValid()) continue;
            long created = zdo.GetLong(CreatedKey, 0);
            if (created == 0)
            {
                // 생성 시각이 없는 아레나는 지금 시각을 기록해 보존 기간을 새로 시작한다.
                zdo.SetOwner(ZDOMan.GetSessionID());
                zdo.Set(CreatedKey, (long)(now * 1000.0));
                continue;
            }
            if (now - created / 1000.0 < windowSeconds) continue;
            Vector3 pos = zdo.GetPosition();
            if (IsAnyPlayerNear(pos, clearRange + PlayerMargin))
            {
                // 근처에 플레이어가 있으면 건드리지 않고 다음 주기에 다시 본다.
                continue;
            }
            if (IsLocallyManaged(pos))
            {
                // 로컬에서 관리 중인 아레나는 그 경로가 정리한다.
                continue;
            }
            // With no site given, items within 50 m are removed even when they lie nearer another
            // site.
            droppedItemsCleared += DeleteItemsNear(pos, clearRange);
            // 아레나와 연결된 침대·보조물도 함께 정리해 쓰레기가 쌓이지 않게 한다.
            DeleteAuxFrom(beds, pos, clearRange);
            DeleteAuxFrom(stones, pos, clearRange);
            Destroy(zdo);
            cleared++;
        }
        Buffer.Clear();
        if (cleared > 0)
        {
            Plugin.Log.LogInfo($"[Rift] 2일 지난 빈 균열 {cleared}개 정리(아이템 {droppedItemsCleared}개 포함)");
        }
    }

    /// <summary>프리팹별 ZDO를 여러 프레임에 나눠 수집한다.</summary>
    private static IEnumerator ScanSpread(string prefabName, List<ZDO> into)
    {
        // The iterative call advances sectorIndex and returns true once every sector has been
        // read. One frame is yielded between calls, and the loop stops early if ZDOMan is gone.
        // Results are appended to the list.
        int sectorIndex = 0;
        while (ZDOMan.instance != null && !ZDOMan.instance.GetAllZDOsWithPrefabIterative(prefabName, into, ref sectorIndex)) yield return null;
    }

    private static void RebuildSites()
    {
        double now = ZNet.instance.GetTimeSeconds();
        var rebuilt = new List<Site>();
        // Only arenas and beds form sites. Stones and gateways are removed with a site but never
        // start one.
        foreach (var list in new[] { CachedArenas, CachedBeds })
        {
            foreach (var zdo in list)
            {
                if (zdo == null || !zdo.IsValid()) continue;
                Vector3 pos = zdo.GetPosition();
                // The object joins the first site whose anchor is within 3 m. Otherwise it starts
                // a new site at its own position.
                Site site = rebuilt.Find(s => Vector3.Distance(s.Pos, pos) <= SiteMergeDistance);
                if (site == null)
                {
                    site = new Site { Pos = pos };
                    rebuilt.Add(site);
                }
                // XOR makes the signature independent of order, but any added or removed member
                // changes it, and the site then counts as new.
                site.Signature ^= zdo.m_uid.GetHashCode();
            }
        }
        foreach (var site in rebuilt)
        {
            // State carries over only for the same members near the old anchor. A new site starts
            // its timer now: found at 100 s and never entered, it can be cleared from 220 s on.
            Site previous = Sites.Find(s => s.Signature == site.Signature && Vector3.Distance(s.Pos, site.Pos) <= SiteMergeDistance);
            site.Seen = previous != null && previous.Seen;
            site.LastOccupied = previous != null ? previous.LastOccupied : now;
        }
        Sites.Clear();
        Sites.AddRange(rebuilt);
    }

    private static void EvaluateSites()
    {
        if (Sites.Count == 0 || ZNet.instance == null || !ZNet.instance.IsServer() || ZDOMan.instance == null || ZNetScene.instance == null) return;
        double now = ZNet.instance.GetTimeSeconds();
        const float clearRange = 50f;
        foreach (var site in new List<Site>(Sites))
        {
            if (IsAnyPlayerNear(site.Pos, clearRange + PlayerMargin))
            {
                site.Seen = true;
                site.LastOccupied = now;
                continue;
            }
            // A site near an actively managed arena is skipped and its timer is not refreshed.
            if (IsLocallyManaged(site.Pos)) continue;
            // A site last occupied at 500 s is cleared at the first tick from 530 s if it was
            // entered, or from 620 s if it was not.
            if (now - site.LastOccupied < (site.Seen ? EmptySeconds : NeverEnteredSeconds)) continue;
            ClearSite(site, clearRange);
            Sites.Remove(site);
        }
    }

    private static void ClearSite(Site site, float radius)
    {
        Vector3 pos = site.Pos;
        // Items and monsters use the 50 m radius but skip anything nearer another site's anchor.
        // Gateways and arenas must lie within 3 m.
        int items = DeleteItemsNear(pos, radius, site);
        int monsters = DeleteMonstersNear(pos, radius, site);
        DeleteAuxFrom(CachedBeds, pos, radius, site);
        DeleteAuxFrom(CachedStones, pos, radius, site);
        int gateways = 0;
        foreach (var gateway in CachedGateways)
        {
            if (gateway == null || !gateway.IsValid()) continue;
            // Gateways are matched by their stored slot position, read as zero when absent, not by
            // where the gateway stands.
            if (Vector3.Distance(gateway.GetVec3("Rift_SlotPos", Vector3.zero), pos) > SiteMergeDistance) continue;
            Destroy(gateway);
            gateways++;
        }
        int arenas = 0;
        foreach (var arena in CachedArenas)
        {
            if (arena == null || !arena.IsValid() || Vector3.Distance(arena.GetPosition(), pos) > SiteMergeDistance) continue;
            Destroy(arena);
            arenas++;
        }
        double elapsed = site.Seen ? EmptySeconds : NeverEnteredSeconds;
        Plugin.Log.LogInfo($"[Rift] 비어 있는 균열 정리({elapsed:0}초 경과): pos={pos} 아레나={arenas} 게이트웨이={gateways} 몬스터={monsters} 아이템={items}");
    }

    private static int DeleteMonstersNear(Vector3 pos, float radius, Site self)
    {
        ItemBuffer.Clear();
        ZDOMan.instance.FindSectorObjects(ZoneSystem.GetZone(pos), new SimulationDistance(1, 0, false), ItemBuffer, null);
        int deleted = 0;
        foreach (var zdo in ItemBuffer)
        {
            if (Vector3.Distance(zdo.GetPosition(), pos) > radius || BelongsToOtherSite(zdo.GetPosition(), self)) continue;
            GameObject prefab = ZNetScene.instance.GetPrefab(zdo.GetPrefab());
            if (prefab == null || prefab.GetComponent<Character>() == null || prefab.GetComponent<Player>() != null) continue;
            if (zdo.GetBool(ZDOVars.s_tamed, false)) continue;
            Destroy(zdo);
            deleted++;
        }
        ItemBuffer.Clear();
        return deleted;
    }

    internal static void ClearSlotRemnants(Vector3 slotPosition, bool forced = false)
    {
        // Runs only on the server, and also needs a running sweeper instance; otherwise the
        // request is dropped.
        if (ZNet.instance == null || !ZNet.instance.IsServer() || ZDOMan.instance == null) return;
        if (_instance == null) return;
        _instance.StartCoroutine(ClearSlotRemnantsRoutine(slotPosition, forced));
    }

    private static IEnumerator ClearSlotRemnantsRoutine(Vector3 slotPosition, bool forced)
    {
        // An arena counts as in the slot only within 1 m of the slot position, while remnants are
        // cleared within 50 m.
        const float clearRange = 1f;
        int cleared = 0;
        double now = ZNet.instance.GetTimeSeconds();
        const float clearRadius = 50f;
        var arenas = new List<ZDO>();
        string[] allNames = RiftArenaPrefab.AllPrefabNames;
        for (int i = 0; i < allNames.Length; i++)
        {
            yield return ScanSpread(allNames[i], arenas);
        }
        bool found = false;
        foreach (var arena in arenas)
        {
            if (arena != null && arena.IsValid() && Vector3.Distance(arena.GetPosition(), slotPosition) <= clearRange)
            {
                found = true;
                break;
            }
        }
        var shellBeds = new List<ZDO>();
        var shellStones = new List<ZDO>();
        // Beds and stones are scanned only when an arena is in the slot, which avoids two full
        // scans for an empty slot.
        if (found)
        {
            yield return ScanSpread("Rift_Bed", shellBeds);
            yield return ScanSpread("Rift_AbandonStone", shellStones);
        }
        if (ZNet.instance == null || ZDOMan.instance == null) yield break;

        foreach (var arena in arenas)
        {
            if (arena == null || !arena.IsValid()) continue;
            if (Vector3.Distance(arena.GetPosition(), slotPosition) > clearRange) continue;
            long created = arena.GetLong(CreatedKey, 0);
            // Unless the cleanup is forced, arenas stamped under 30 s ago are kept; one stamped at
            // 100 s is still kept when checked at 120 s. Unstamped arenas are never protected.
            if (!forced && created != 0 && now - (created / 1000.0) < StaleArenaSweeper.FreshArenaSeconds) continue;
            if (IsAnyPlayerNear(arena.GetPosition(), clearRadius + PlayerMargin))
            {
                Plugin.Log.LogInfo($"[Rift] 슬롯 정리 요청 무시 — 아레나 근처에 플레이어가 있음: {slotPosition} (생성 후 {(created != 0 ? ((now - created / 1000.0)).ToString("F0") : "?")}초)");
                continue;
            }
            // Items, beds and stones around the slot are cleared without any site check.
            DeleteItemsNear(slotPosition, clearRadius);
            DeleteAuxFrom(shellBeds, slotPosition, clearRadius);
            DeleteAuxFrom(shellStones, slotPosition, clearRadius);
            Destroy(arena);
            cleared++;
        }
        if (cleared > 0) Plugin.Log.LogInfo($"[Rift] 슬롯에 남은 이전 아레나 {cleared}개 정리: {slotPosition}");
    }

    private static bool IsAnyPlayerNear(Vector3 pos, float range)
    {
        foreach (var peer in ZNet.instance.GetPeers())
        {
            // Each peer's reference position counts as a player. The local player is checked as
            // well, which covers a host that plays itself.
            if (Vector3.Distance(peer.m_refPos, pos) <= range) return true;
        }
        Player local = Player.m_localPlayer;
        return local != null && Vector3.Distance(local.transform.position, pos) <= range;
    }

    private static bool IsLocallyManaged(Vector3 pos)
    {
        foreach (var lifecycle in ArenaLifecycleComponent.Active)
        {
            if (lifecycle != null && Vector3.Distance(lifecycle.transform.position, pos) < 1f) return true;
        }
        return false;
    }

    private static int DeleteItemsNear(Vector3 pos, float radius, Site self = null)
    {
        ItemBuffer.Clear();
        ZDOMan.instance.FindSectorObjects(ZoneSystem.GetZone(pos), new SimulationDistance(1, 0, false), ItemBuffer, null);
        int deleted = 0;
        foreach (var zdo in ItemBuffer)
        {
            if (Vector3.Distance(zdo.GetPosition(), pos) > radius || BelongsToOtherSite(zdo.GetPosition(), self)) continue;
            GameObject prefab = ZNetScene.instance.GetPrefab(zdo.GetPrefab());
            // Only ZDOs whose prefab has an ItemDrop count as items.
            if (prefab == null || prefab.GetComponent<ItemDrop>() == null) continue;
            Destroy(zdo);
            deleted++;
        }
        ItemBuffer.Clear();
        return deleted;
    }

    private static void DeleteAuxFrom(List<ZDO> list, Vector3 pos, float radius, Site self = null)
    {
        foreach (var zdo in list)
        {
            if (zdo.IsValid() && Vector3.Distance(zdo.GetPosition(), pos) <= radius && !BelongsToOtherSite(zdo.GetPosition(), self)) Destroy(zdo);
        }
    }

    private static bool BelongsToOtherSite(Vector3 position, Site self)
    {
        if (self == null) return false;
        float ownDistance = Vector3.Distance(position, self.Pos);
        foreach (var site in Sites)
        {
            // A strictly closer other site wins. An item 10 m from this site and 4 m from another
            // is left for that other site.
            if (site != self && Vector3.Distance(position, site.Pos) < ownDistance) return true;
        }
        return false;
    }

    private static void Destroy(ZDO zdo)
    {
        zdo.SetOwner(ZDOMan.GetSessionID());
        ZDOMan.instance.DestroyZDO(zdo);
    }
}

[HarmonyPatch(typeof(ZNet), "Awake")]
internal static class ZNet_Awake_StaleArenaSweeperPatch
{
    [HarmonyPostfix]
    private static void Postfix()
    {
        // A new persistent sweeper object is added after each ZNet Awake. The latest one to start
        // becomes the instance that slot requests use.
        var go = new GameObject("Rift_StaleArenaSweeper");
        Object.DontDestroyOnLoad(go);
        go.AddComponent<StaleArenaSweeper>();
    }
}
