/*
 * Runs an admin-only command that deletes every rift structure in the world, spread over many
 * frames. A client calls SendRequest. The server's OnRequest checks admin rights and the
 * single-run flag, then starts Run. Run collects targets by prefab and by scanning zones around
 * arena sites, and broadcasts a return order that OnExec handles on each peer. It then waits,
 * destroys the collected ZDOs in batches, announces ended tiers and sends a summary string that
 * OnReply shows. Register must have run before any of these RPCs arrive, and one Targets instance
 * carries all state between the collection steps.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Rift.Arena;
using Rift.Gateway;
using Rift.Session;
using Rift.Util;
using UnityEngine;

namespace Rift.Command
{
    // rift del: 전 월드 리프트 일괄 삭제.
    internal static class RiftDelRpc
    {
        /// <summary>
        /// These three names form one round trip: a request to the server, a broadcast return
        /// order, and a reply to the requester.
        /// </summary>
        private const string DelRpc = "Rift.DelAll";
        private const string ExecRpc = "Rift.DelAllExec";
        private const string ReplyRpc = "Rift.DelAllReply";
        // 참가자 귀환 명령을 보낸 뒤 파괴를 시작하기까지 기다리는 시간
        private const float ReturnDelaySeconds = 4f;
        /// <summary>
        /// Run yields one frame after every 50 processed objects, so 120 targets are spread over
        /// three frames: 50, 50, then 20.
        /// </summary>
        private const int DestroyPerFrame = 50;
        /// <summary>
        /// Added to each site's reach both when choosing how many zone rings to scan and in the
        /// distance test in NearAnySite.
        /// </summary>
        private const float SiteExtraRadius = 10f;
        /// <summary>
        /// Used twice: as the fixed reach of bed and abandon-stone sites, and as the distance below
        /// the configured arena altitude under which unmarked objects are skipped.
        /// </summary>
        private const float AltitudeMargin = 50f;
        // 이 프리팹은 정리 대상에서 뺀다.
        private const string AltarPrefabName = "Rift_AltarMistlands";
        /// <summary>
        /// Set for the whole run of Run and cleared in its finally block; a request that arrives
        /// while it is true is dropped with no reply to the requester.
        /// </summary>
        private static bool _running;

        /// <summary>
        /// Registers nothing if routed RPCs do not exist yet, so it has to be called again once
        /// ZRoutedRpc.instance is available.
        /// </summary>
        internal static void Register()
        {
            if (ZRoutedRpc.instance == null) return;
            ZRoutedRpc.instance.Register<string>(DelRpc, OnRequest);
            ZRoutedRpc.instance.Register<string>(ExecRpc, OnExec);
            ZRoutedRpc.instance.Register<string>(ReplyRpc, OnReply);
        }

        // 클라이언트가 명령을 받아 서버에 요청한다.
        internal static void SendRequest()
        {
            if (ZRoutedRpc.instance == null) return;
            // The payload is empty; the server acts only on the sender id.
            ZRoutedRpc.instance.InvokeRoutedRPC(ServerPeer.Id(), DelRpc, "");
        }

        private static void OnRequest(long sender, string payload)
        {
            // Only a running server handles the request; on any other peer the handler returns at
            // once.
            if (ZNet.instance == null || !ZNet.instance.IsServer() || ZRoutedRpc.instance == null) return;
            if (!RiftEventRpc.IsAdminSender(sender))
            {
                Plugin.Log.LogWarning(string.Format("[Rift] 관리자가 아닌 rift del 요청 거부: sender={0}", sender));
                // A denial goes back through the general event reply, not through ReplyRpc.
                RiftEventRpc.Reply(sender, "denied", "", "", "", "", "", "", 0);
                return;
            }
            // 전 월드 정리라 동시 실행은 막는다.
            if (_running)
            {
                Plugin.Log.LogWarning("[Rift] rift del 이 이미 진행 중이라 요청을 무시함");
                return;
            }
            // StartCoroutine runs Run synchronously up to its first yield, so _running is already
            // true before this handler returns.
            ZNet.instance.StartCoroutine(Run(sender));
        }

        private static IEnumerator Run(long requester)
        {
            // Because this flag is set here rather than in OnRequest, it is covered by the finally
            // block below.
            _running = true;
            try
            {
                Targets t = new Targets();

                // Yielding a nested enumerator makes Unity run all of Collect before the next line
                // runs.
                yield return Collect(t);

                // When nothing is found, the requester gets "none" and no return order is
                // broadcast.
                if (t.Total == 0)
                {
                    if (ZRoutedRpc.instance != null)
                        ZRoutedRpc.instance.InvokeRoutedRPC(requester, ReplyRpc, "none");
                    yield break;
                }

                // 리프트 안의 참가자를 먼저 귀환시키고, 잠시 기다린 뒤 파괴한다.
                if (ZRoutedRpc.instance != null)
                    ZRoutedRpc.instance.InvokeRoutedRPC(0L, ExecRpc, "");
                // The ExecRpc above targets 0, which broadcasts to every peer. This wait gives
                // those peers time to move players out before their arenas are destroyed.
                yield return new WaitForSeconds(ReturnDelaySeconds);

                // 몬스터 -> 기타 설치물 -> 대결장 -> 입구 순서로 지우고, 일정 개수마다 프레임을 양보한다.
                int destroyed = 0;
                // Deletion order is monsters, other objects, arenas, then gateways.
                List<ZDO>[] order = { t.Monsters, t.Others, t.Arenas, t.Gateways };
                foreach (List<ZDO> list in order)
                {
                    foreach (ZDO zdo in list)
                    {
                        // Invalid entries are skipped without counting, so they never trigger a
                        // frame yield.
                        if (zdo == null || !zdo.IsValid() || ZDOMan.instance == null) continue;
                        // A gateway the registry closes is left to it; any ZDO it does not close
                        // is given this session as owner and then destroyed directly.
                        if (!RiftGatewayRegistry.CloseByZdo(zdo.m_uid, "rift del"))
                        {
                            zdo.SetOwner(ZDOMan.GetSessionID());
                            ZDOMan.instance.DestroyZDO(zdo);
                        }
                        destroyed++;
                        // Closed gateways count toward the batch too, so every 50 handled entries
                        // cost one frame.
                        if (destroyed % DestroyPerFrame == 0) yield return null;
                    }
                }

                // Each distinct tier id gathered from gateways and arenas gets exactly one end
                // announcement.
                foreach (string tierId in t.Tiers) RiftEventRpc.AnnounceEnded(tierId);

                // The reply has the form ok|total|gateways|arenas|monsters|others, for example
                // ok|12|2|2|7|1, where 2+2+7+1 = 12.
                if (ZRoutedRpc.instance != null)
                    ZRoutedRpc.instance.InvokeRoutedRPC(requester, ReplyRpc,
                        string.Format("ok|{0}|{1}|{2}|{3}|{4}", t.Total, t.Gateways.Count, t.Arenas.Count, t.Monsters.Count, t.Others.Count));
            }
            finally
            {
                // Runs on normal completion, on the early "none" exit, and when an exception
                // escapes.
                _running = false;
            }
        }

        // 프리팹별 ZDO 수집을 여러 프레임에 나누어 실행한다.
        private static IEnumerator ScanSpread(string prefabName, List<ZDO> into)
        {
            // The index survives across calls, so each GetAllZDOsWithPrefabIterative call resumes
            // the scan; a true result ends the scan.
            int index = 0;
            // ScanGuard caps the number of frames; if it is reached, the list keeps whatever was
            // found so far.
            for (int guard = 0; guard < RiftEventRpc.ScanGuard && ZDOMan.instance != null; guard++)
            {
                if (ZDOMan.instance.GetAllZDOsWithPrefabIterative(prefabName, into, ref index)) yield break;
                yield return null;
            }
        }

        // 입구, 대결장, 입구 부속물, 보스를 프리팹으로 모은 뒤 대결장/부속물 주변을 훑는다.
        private static IEnumerator Collect(Targets t)
        {
            // One list is reused for every prefab; it is cleared before each scan because
            // ScanSpread only appends.
            List<ZDO> found = new List<ZDO>();

            found.Clear();
            yield return ScanSpread("Rift_Gateway", found);
            foreach (ZDO zdo in found)
            {
                // Add returns false for duplicates or invalid ZDOs, so their tier is not read
                // again.
                if (!t.Add(t.Gateways, zdo)) continue;
                // A gateway adds a tier only when its Rift_TierId string is non-empty.
                string tier = zdo.GetString("Rift_TierId", "");
                if (tier.Length > 0) t.Tiers.Add(tier);
            }

            // The two lists run in parallel: index i in each describes the same site.
            List<Vector3> sites = new List<Vector3>();
            List<float> siteReach = new List<float>();
            foreach (KeyValuePair<string, string> arena in ArenaTier)
            {
                found.Clear();
                yield return ScanSpread(arena.Key, found);
                foreach (ZDO zdo in found)
                {
                    if (!t.Add(t.Arenas, zdo)) continue;
                    // The tier id comes from the ArenaTier table entry for the scanned prefab.
                    t.Tiers.Add(arena.Value);
                    sites.Add(zdo.GetPosition());
                    siteReach.Add(ArenaReach.ReachRadiusOf(zdo));
                }
            }

            found.Clear();
            // The Deep North arena becomes a site like the other arenas but adds no tier id.
            yield return ScanSpread("Rift_ArenaDeepNorth", found);
            foreach (ZDO zdo in found)
            {
                if (!t.Add(t.Arenas, zdo)) continue;
                sites.Add(zdo.GetPosition());
                siteReach.Add(ArenaReach.ReachRadiusOf(zdo));
            }

            // Beds and abandon stones go into Others and also become sites with a fixed reach of
            // AltitudeMargin.
            foreach (string prefab in new[] { "Rift_Bed", "Rift_AbandonStone" })
            {
                found.Clear();
                yield return ScanSpread(prefab, found);
                foreach (ZDO zdo in found)
                {
                    if (!t.Add(t.Others, zdo)) continue;
                    sites.Add(zdo.GetPosition());
                    siteReach.Add(AltitudeMargin);
                }
            }

            // Bosses are collected wherever they are and do not become sites.
            foreach (string prefab in BossPrefabs)
            {
                found.Clear();
                yield return ScanSpread(prefab, found);
                foreach (ZDO zdo in found) t.Add(t.Monsters, zdo);
            }

            // The zone scan needs the complete site list, so it runs after every prefab scan.
            yield return CollectNearSites(t, sites, siteReach);
            CollectLoadedMarkedMonsters(t);
        }

        private static bool IsMarked(ZDO zdo)
        {
            // A ZDO counts as marked when either its Rift_WaveMob or its Rift_Ally int equals 1.
            return zdo.GetInt("Rift_WaveMob", 0) == 1 || zdo.GetInt("Rift_Ally", 0) == 1;
        }

        // 각 발판 주변 구역을 한 번씩 훑어 몬스터와 기타 설치물을 모은다. 발판 하나마다 프레임을 양보한다.
        private static IEnumerator CollectNearSites(Targets t, List<Vector3> sites, List<float> siteReach)
        {
            // With no sites, nothing is gathered here; Collect still gathers loaded marked
            // monsters afterwards.
            if (sites.Count == 0 || ZDOMan.instance == null || ZNetScene.instance == null) yield break;

            // With an arena altitude of 3000, for example, unmarked objects below 2950 are
            // ignored.
            float minHeight = (float)Plugin.Global.Arena.Altitude - AltitudeMargin;
            HashSet<int> visited = new HashSet<int>();
            List<ZDO> scanOut = new List<ZDO>();
            for (int i = 0; i < sites.Count; i++)
            {
                Vector3 site = sites[i];
                float reach = siteReach[i] + SiteExtraRadius;
                int rings = ArenaReach.RingsFor(reach);
                Vector2s reg = ZoneSystem.GetZone(site);
                // The key combines zone coordinates and ring count, so each zone is scanned only
                // once per ring count. For zone (3,-2) with 2 rings: (3*65536-2)*8+2 = 1572850. A
                // repeated key skips the scan and the frame yield.
                if (!visited.Add((reg.x * 65536 + reg.y) * 8 + rings)) continue;
                scanOut.Clear();
                // Fills scanOut with the objects of this zone and its surrounding rings; scanOut
                // is cleared just above.
                ZDOMan.instance.FindSectorObjects(reg, new SimulationDistance(rings, 0, false), scanOut, null);
                foreach (ZDO zdo in scanOut)
                {
                    // ZDOs already placed in any category are not reconsidered.
                    if (zdo == null || !zdo.IsValid() || t.Seen.Contains(zdo.m_uid)) continue;
                    Vector3 pos = zdo.GetPosition();
                    // The zone scan covers whole zones, so each object is also checked against the
                    // horizontal radius of every site.
                    if (!NearAnySite(sites, siteReach, pos)) continue;
                    GameObject prefab = ZNetScene.instance.GetPrefab(zdo.GetPrefab());
                    // Objects with an unknown prefab and the excluded altar are left in place.
                    if (prefab == null || prefab.name == AltarPrefabName) continue;
                    Character ch = prefab.GetComponent<Character>();
                    // Player characters and tamed creatures are never collected.
                    if (ch != null && (prefab.GetComponent<Player>() != null || zdo.GetBool(ZDOVars.s_tamed, false))) continue;
                    // 표식 있는 몬스터는 높이와 무관하게 잡는다.
                    if (ch != null && IsMarked(zdo)) { t.Add(t.Monsters, zdo); continue; }
                    // Unmarked objects below the altitude floor are skipped.
                    if (pos.y < minHeight) continue;
                    // Any other character becomes a monster. A non-character is collected only if
                    // it has an ItemDrop or Destructible component; everything else stays.
                    if (ch != null) t.Add(t.Monsters, zdo);
                    else if (prefab.GetComponent<ItemDrop>() != null || prefab.GetComponent<Destructible>() != null)
                        t.Add(t.Others, zdo);
                }
                // One frame per scanned site.
                yield return null;
            }
        }

        /// <summary>
        /// Tests horizontal distance only; y is ignored. With reach 30 plus 10 = 40, a point at dx
        /// 30, dz 30 gives 1800 &gt; 1600, so it is outside.
        /// </summary>
        private static bool NearAnySite(List<Vector3> sites, List<float> siteReach, Vector3 pos)
        {
            for (int i = 0; i < sites.Count; i++)
            {
                float reach = siteReach[i] + SiteExtraRadius;
                float dx = pos.x - sites[i].x;
                float dz = pos.z - sites[i].z;
                if (dx * dx + dz * dz <= reach * reach) return true;
            }
            return false;
        }

        // 현재 로드된 캐릭터 중 표식이 있는 몬스터를 모은다.
        private static void CollectLoadedMarkedMonsters(Targets t)
        {
            // Iterates over a copy of the character list rather than the live collection.
            foreach (Character c in new List<Character>(Character.GetAllCharacters()))
            {
                // Players and tamed characters are skipped, matching the zone scan.
                if (c == null || c.IsPlayer() || c.IsTamed()) continue;
                ZNetView nview = c.GetComponent<ZNetView>();
                ZDO zdo = nview != null ? nview.GetZDO() : null;
                if (zdo != null && IsMarked(zdo)) t.Add(t.Monsters, zdo);
            }
        }

        // 서버가 보낸 귀환 명령: 리프트 안에 있는 로컬 플레이어를 내보낸다.
        private static void OnExec(long sender, string payload)
        {
            if (ZRoutedRpc.instance == null) return;
            // Only a return order from the server peer is obeyed.
            if (sender != ServerPeer.Id()) return;
            Player player = Player.m_localPlayer;
            if (player == null) return;
            // The player is evicted if the death state says they are in an arena or their position
            // lies in the rift band.
            if (ArenaDeathState.IsInArena(player.GetPlayerID()) || RiftSessionPersistence.InRiftBand(player.transform.position))
                ArenaLifecycleComponent.EvictLocalForEventEnd(player);
        }

        private static void OnReply(long sender, string payload)
        {
            if (ZRoutedRpc.instance == null) return;
            // Replies from any peer other than the server are ignored.
            if (sender != ServerPeer.Id()) return;
            string[] parts = payload.Split('|');
            if (parts[0] == "none")
            {
                RiftEventRpc.Show(RiftEventTexts.Get("rift_del_none"));
                return;
            }
            // Anything other than "none" or an "ok" reply with exactly six fields is dropped
            // silently.
            if (parts[0] != "ok" || parts.Length != 6) return;
            RiftEventRpc.Show(RiftEventTexts.Get("rift_del_done",
                parts[1], parts[2], parts[3], parts[4], parts[5]));
        }

        // 대결장 프리팹과 그 티어 id
        private static readonly Dictionary<string, string> ArenaTier = new Dictionary<string, string>
        {
            { "Rift_Arena", "meadows" },
            { "Rift_ArenaStone", "blackforest" },
            { "Rift_ArenaSwamp", "swamp" },
            { "Rift_ArenaMountain", "mountain" },
            { "Rift_ArenaPlains", "plains" },
            { "Rift_ArenaMistlands", "mistlands" },
            { "Rift_ArenaAshlands", "ashlands" }
        };

        /// <summary>
        /// These prefabs are collected anywhere in the world, whatever their position or marks.
        /// </summary>
        private static readonly string[] BossPrefabs =
        {
            "Rift_Eikthyr", "Rift_GDKing", "Rift_Bonemass",
            "Rift_Dragon", "Rift_GoblinKing", "Rift_SeekerQueen", "Rift_Fader"
        };

        /// <summary>
        /// Gathers the four target categories with one shared Seen set, so each ZDO lands in only
        /// the first category that accepts it.
        /// </summary>
        private sealed class Targets
        {
            /// <summary>
            /// All entries are distinct, because Add rejects any id already seen.
            /// </summary>
            internal int Total { get { return Gateways.Count + Arenas.Count + Monsters.Count + Others.Count; } }

            // ZDO 고유 ID로 중복을 없앤다.
            internal bool Add(List<ZDO> list, ZDO zdo)
            {
                // Rejects null, invalid or already-seen ZDOs; only a newly seen id is appended.
                if (zdo == null || !zdo.IsValid() || !Seen.Add(zdo.m_uid)) return false;
                list.Add(zdo);
                return true;
            }

            internal readonly List<ZDO> Gateways = new List<ZDO>();
            internal readonly List<ZDO> Arenas = new List<ZDO>();
            internal readonly List<ZDO> Monsters = new List<ZDO>();
            internal readonly List<ZDO> Others = new List<ZDO>();
            internal readonly HashSet<ZDOID> Seen = new HashSet<ZDOID>();
            // 종료를 알릴 티어 id
            internal readonly HashSet<string> Tiers = new HashSet<string>();
        }
    }
}
