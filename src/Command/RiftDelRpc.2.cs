/*
 * Server-side wipe built on three routed RPCs. A client sends the request to the server peer, and
 * the server runs a coroutine that fills one deduplicating Targets set. The server then broadcasts
 * the exec RPC to every peer, destroys the targets, and replies to the requester alone. The static
 * _running flag is shared by all requests, so a request that arrives while a wipe is in progress
 * is dropped, not queued. Register must run on each peer before that peer can handle any of these
 * RPCs.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using BepInEx.Configuration;
using Jotunn.Managers;
using Rift.Arena;
using Rift.Gateway;
using Rift.Session;
using Rift.Util;
using UnityEngine;

namespace Rift.Command
{
    // rift del: removes every Rift arena and Rift object in the world. The server scans the world
    // ZDOs over several frames for gateways, arenas, beds, abandon stones and bosses. It also picks
    // up marked or stray monsters and items around the arena sites. It then tells every client to
    // evict its local player from any Rift, waits, and destroys what it collected. Finally it
    // announces the end of every affected tier and reports the counts to the requester.
    // Admin-only: requests from non-admin senders are refused.
    internal static class RiftDelRpc
    {
        /// <summary>
        /// The request goes from client to server, exec goes from the server to every peer, and the
        /// reply goes from the server back to the requester only.
        /// </summary>
        private const string DelRpc = "Rift.DelAll";
        private const string ExecRpc = "Rift.DelAllExec";
        private const string ReplyRpc = "Rift.DelAllReply";

        // Gives clients time to handle the exec RPC before the objects are destroyed.
        private const float ReturnDelaySeconds = 4f;
        /// <summary>
        /// After every 50th destroy attempt the coroutine waits one frame; with 120 targets it
        /// yields after the 50th and the 100th.
        /// </summary>
        private const int DestroyPerFrame = 50;

        private const float SiteExtraRadius = 10f;
        /// <summary>
        /// Lower edge of the arena band: the configured arena altitude minus 50, so an altitude of
        /// 5000 gives 4950. Unmarked objects below it are left alone.
        /// </summary>
        private const float AltitudeMargin = 50f;
        /// <summary>
        /// The altar prefab is always skipped by the site sweep, even inside the radius.
        /// </summary>
        private const string AltarPrefabName = "Rift_AltarMistlands";

        // Arena prefab name -> tier id.
        private static readonly Dictionary<string, string> ArenaTier = new Dictionary<string, string>
        {
            ["Rift_Arena"] = "meadows",
            ["Rift_ArenaStone"] = "blackforest",
            ["Rift_ArenaSwamp"] = "swamp",
            ["Rift_ArenaMountain"] = "mountain",
            ["Rift_ArenaPlains"] = "plains",
            ["Rift_ArenaMistlands"] = "mistlands",
        };

        /// <summary>
        /// Bosses are collected by prefab name anywhere in the world, not only near arena sites.
        /// </summary>
        private static readonly string[] BossPrefabs =
        {
            "Rift_Eikthyr", "Rift_GDKing", "Rift_Bonemass", "Rift_Dragon", "Rift_GoblinKing", "Rift_SeekerQueen",
        };

        /// <summary>
        /// Work list for one wipe. Seen holds the id of every ZDO already placed in any list, so a
        /// ZDO that several scans find is counted and destroyed only once.
        /// </summary>
        private sealed class Targets
        {
            internal readonly List<ZDO> Gateways = new List<ZDO>();
            internal readonly List<ZDO> Arenas = new List<ZDO>();
            internal readonly List<ZDO> Monsters = new List<ZDO>();
            internal readonly List<ZDO> Others = new List<ZDO>();
            internal readonly HashSet<ZDOID> Seen = new HashSet<ZDOID>();
            /// <summary>
            /// Tier ids whose end is announced after destruction. Gateways add them from their
            /// stored tier string, and arenas add them from their prefab name.
            /// </summary>
            internal readonly HashSet<string> Tiers = new HashSet<string>();
            /// <summary>
            /// Used both to detect an empty wipe and as the first count in the reply.
            /// </summary>
            internal int Total => Gateways.Count + Arenas.Count + Monsters.Count + Others.Count;

            internal bool Add(List<ZDO> list, ZDO zdo)
            {
                // Null, invalid or already-seen ZDOs are rejected. Seen.Add is reached only for
                // valid ones, so true means the ZDO was newly added.
                if (zdo == null || !zdo.IsValid() || !Seen.Add(zdo.m_uid)) return false;
                list.Add(zdo);
                return true;
            }
        }

        /// <summary>
        /// True while a wipe coroutine runs on the server; being static, it guards against every
        /// requester at once.
        /// </summary>
        private static bool _running;

        internal static void Register()
        {
            // With no routed RPC instance this returns without registering, and none of the three
            // RPCs is handled on this peer.
            if (ZRoutedRpc.instance == null) return;
            ZRoutedRpc.instance.Register<string>(DelRpc, OnRequest);
            ZRoutedRpc.instance.Register<string>(ExecRpc, OnExec);
            ZRoutedRpc.instance.Register<string>(ReplyRpc, OnReply);
        }

        internal static void SendRequest()
        {
            if (ZRoutedRpc.instance == null) return;
            // The payload is empty; the server uses only the sender id, which becomes the
            // requester for the reply.
            ZRoutedRpc.instance.InvokeRoutedRPC(ServerPeer.Id(), DelRpc, "");
        }

        private static void OnRequest(long sender, string payload)
        {
            // Only the server acts on a request; clients ignore it without logging.
            if (ZNet.instance == null || !ZNet.instance.IsServer() || ZRoutedRpc.instance == null) return;
            if (!RiftEventRpc.IsAdminSender(sender))
            {
                Plugin.Log.LogWarning($"[Rift] 관리자가 아닌 rift del 요청 거부: sender={sender}");
                // A denial goes out through the event reply path, not through ReplyRpc.
                RiftEventRpc.Reply(sender, "denied", "", "", "", "");
                return;
            }
            if (_running)
            {
                Plugin.Log.LogWarning("[Rift] rift del 이 이미 진행 중이라 요청을 무시함");
                return;
            }
            // The coroutine is hosted on ZNet's MonoBehaviour.
            ZNet.instance.StartCoroutine(Run(sender));
        }

        // Collects the targets over several frames, evicts players, then destroys the targets a
        // batch per frame and replies with the counts.
        private static IEnumerator Run(long requester)
        {
            // The flag is set before the first yield, so a second request in the same frame
            // already sees it.
            _running = true;
            try
            {
                Targets t = new Targets();
                // Yielding a nested IEnumerator makes Unity finish Collect before this coroutine
                // continues.
                yield return Collect(t);

                if (t.Total == 0)
                {
                    // The payload "none" makes OnReply show the nothing-to-delete text.
                    ZRoutedRpc.instance?.InvokeRoutedRPC(requester, ReplyRpc, "none");
                    yield break;
                }

                // Tell every client to evict its local player from any Rift.
                ZRoutedRpc.instance?.InvokeRoutedRPC(0L, ExecRpc, "");

                // The exec broadcast above is sent before this wait, so clients can evict their
                // players before anything is destroyed.
                yield return new WaitForSeconds(ReturnDelaySeconds);

                int destroyed = 0;
                // Groups are destroyed in this order: monsters, then other objects, then arenas,
                // and gateways last.
                foreach (List<ZDO> group in new[] { t.Monsters, t.Others, t.Arenas, t.Gateways })
                {
                    foreach (ZDO zdo in group)
                    {
                        // Targets were collected frames earlier and may already be gone, so
                        // validity is checked again.
                        if (zdo == null || !zdo.IsValid() || ZDOMan.instance == null) continue;

                        // A ZDO the gateway registry closes itself is not destroyed here.
                        if (!RiftGatewayRegistry.CloseByZdo(zdo.m_uid, "rift del"))
                        {
                            // The ZDO is claimed for this session before DestroyZDO, so the local
                            // session owns it when it is destroyed.
                            zdo.SetOwner(ZDOMan.GetSessionID());
                            ZDOMan.instance.DestroyZDO(zdo);
                        }
                        // The counter counts only ZDOs that passed the validity check, whether the
                        // registry closed them or they were destroyed here.
                        if (++destroyed % DestroyPerFrame == 0) yield return null;
                    }
                }

                // Tiers is a set, so each affected tier is announced once.
                foreach (string tierId in t.Tiers)
                    RiftEventRpc.AnnounceEnded(tierId);

                int monsters = t.Monsters.Count;
                // Payload format is ok|total|gateways|arenas|monsters|others; 3 gateways, 2
                // arenas, 10 monsters and 1 other give ok|16|3|2|10|1.
                ZRoutedRpc.instance?.InvokeRoutedRPC(requester, ReplyRpc,
                    $"ok|{t.Total}|{t.Gateways.Count}|{t.Arenas.Count}|{monsters}|{t.Others.Count}");
            }
            finally
            {
                // Clears the flag both after the "none" early exit and after a full run.
                _running = false;
            }
        }

        /// <summary>
        /// Each iterative call appends a slice of matches and advances index. The call returns true
        /// when the scan is complete, which ends the coroutine; otherwise one frame passes. The
        /// guard caps the scan at 100000 frames, and a missing ZDOMan also ends it with into only
        /// partly filled.
        /// </summary>
        private static IEnumerator ScanSpread(string prefabName, List<ZDO> into)
        {
            int index = 0;
            for (int guard = 0; guard < 100000 && ZDOMan.instance != null; guard++)
            {
                if (ZDOMan.instance.GetAllZDOsWithPrefabIterative(prefabName, into, ref index)) yield break;
                yield return null;
            }
        }

        private static IEnumerator Collect(Targets t)
        {
            // One buffer is reused for every scan and cleared before each one.
            List<ZDO> found = new List<ZDO>();

            found.Clear();
            yield return ScanSpread("Rift_Gateway", found);
            foreach (ZDO zdo in found)
                if (t.Add(t.Gateways, zdo))
                {
                    // An empty tier string adds no tier.
                    string tier = zdo.GetString("Rift_TierId");
                    if (tier.Length > 0) t.Tiers.Add(tier);
                }

            // Sites come from arenas, beds and abandon stones only; gateways and bosses add no
            // site.
            List<Vector3> sites = new List<Vector3>();
            foreach (KeyValuePair<string, string> arena in ArenaTier)
            {
                found.Clear();
                yield return ScanSpread(arena.Key, found);
                foreach (ZDO zdo in found)
                    if (t.Add(t.Arenas, zdo))
                    {
                        // The tier comes from the arena's prefab name through ArenaTier.
                        t.Tiers.Add(arena.Value);
                        sites.Add(zdo.GetPosition());
                    }
            }

            foreach (string prefab in new[] { "Rift_Bed", "Rift_AbandonStone" })
            {
                found.Clear();
                yield return ScanSpread(prefab, found);
                foreach (ZDO zdo in found)
                    if (t.Add(t.Others, zdo)) sites.Add(zdo.GetPosition());
            }

            foreach (string prefab in BossPrefabs)
            {
                found.Clear();
                yield return ScanSpread(prefab, found);
                foreach (ZDO zdo in found)
                    t.Add(t.Monsters, zdo);
            }

            // The sweep runs after every named scan, so Seen already holds those ids and the sweep
            // skips them.
            yield return CollectNearSites(t, sites);
            // Runs last and without yielding, which catches loaded marked monsters far from any
            // site.
            CollectLoadedMarkedMonsters(t);
        }

        /// <summary>
        /// A ZDO counts as marked if either flag is 1.
        /// </summary>
        private static bool IsMarked(ZDO zdo) =>
            zdo.GetInt("Rift_WaveMob", 0) == 1 || zdo.GetInt("Rift_Ally", 0) == 1;

        // Sweeps the sector around each collected site, one zone per frame. Within the radius,
        // marked monsters are always taken; other monsters, item drops and destructibles only when
        // they sit at or above the arena altitude band. Players, tamed creatures and the altar stay.
        private static IEnumerator CollectNearSites(Targets t, List<Vector3> sites)
        {
            if (sites.Count == 0 || ZDOMan.instance == null || ZNetScene.instance == null)
                yield break;

            // The radius is measured horizontally on x and z only; height plays no part.
            float radius = 60f;
            float minAltitude = Plugin.Global.Arena.Altitude - AltitudeMargin;

            HashSet<int> zones = new HashSet<int>();
            List<ZDO> buffer = new List<ZDO>();
            foreach (Vector3 site in sites)
            {
                Vector2s zone = ZoneSystem.GetZone(site);
                // x*65536+y packs a zone into one int, so zone (2,3) becomes 131075 and several
                // sites in one zone trigger a single sweep.
                if (!zones.Add(zone.x * 65536 + zone.y)) continue;

                buffer.Clear();
                ZDOMan.instance.FindSectorObjects(zone, new SimulationDistance(1, 0, false), buffer, null);
                foreach (ZDO zdo in buffer)
                {
                    // ZDOs already collected by any earlier scan are skipped.
                    if (zdo == null || !zdo.IsValid() || t.Seen.Contains(zdo.m_uid)) continue;

                    Vector3 pos = zdo.GetPosition();
                    if (!NearAnySite(sites, pos, radius)) continue;

                    GameObject prefab = ZNetScene.instance.GetPrefab(zdo.GetPrefab());
                    // ZDOs whose prefab is unknown to ZNetScene are skipped.
                    if (prefab == null || prefab.name == AltarPrefabName) continue;

                    Character character = prefab.GetComponent<Character>();
                    // Players and tamed creatures are skipped even when they carry a mark.
                    if (character != null && (prefab.GetComponent<Player>() != null ||
                        zdo.GetBool(ZDOVars.s_tamed, false)))
                    {
                        continue;
                    }

                    if (character != null && IsMarked(zdo))
                    {
                        t.Add(t.Monsters, zdo);
                        continue;
                    }

                    // Unmarked objects below the arena altitude band belong to the ordinary world.
                    if (pos.y < minAltitude) continue;

                    // Above the band, every untamed character is taken. Non-characters are taken
                    // only if they have ItemDrop or Destructible; other objects stay.
                    if (character != null)
                        t.Add(t.Monsters, zdo);
                    else if (prefab.GetComponent<ItemDrop>() != null ||
                        prefab.GetComponent<Destructible>() != null)
                    {
                        t.Add(t.Others, zdo);
                    }
                }
                // One frame passes per distinct zone swept.
                yield return null;
            }
        }

        private static bool NearAnySite(List<Vector3> sites, Vector3 pos, float radius)
        {
            foreach (Vector3 site in sites)
            {
                float dx = pos.x - site.x;
                float dz = pos.z - site.z;
                // Squared distances are compared to avoid a square root: dx 30 and dz 50 give
                // 3400, which is within 3600, so the object is near.
                if (dx * dx + dz * dz <= radius * radius) return true;
            }
            return false;
        }

        // Marked, untamed monsters that are currently loaded anywhere in the world.
        private static void CollectLoadedMarkedMonsters(Targets t)
        {
            // Only characters currently loaded on this peer are seen; unloaded marked monsters are
            // reached only through the site sweep.
            foreach (Character resident in new List<Character>(Character.GetAllCharacters()))
            {
                if (resident == null || resident.IsPlayer() || resident.IsTamed()) continue;
                ZNetView view = resident.GetComponent<ZNetView>();
                ZDO zdo = view != null ? view.GetZDO() : null;
                if (zdo != null && IsMarked(zdo)) t.Add(t.Monsters, zdo);
            }
        }

        private static void OnExec(long sender, string payload)
        {
            // Exec is accepted only from the server peer.
            if (ZRoutedRpc.instance == null || sender != ServerPeer.Id()) return;

            // The local player is evicted if it is in an arena run or inside the Rift band.
            Player local = Player.m_localPlayer;
            if (local == null) return;
            // Either condition is enough: an active arena run for this player id, or a position
            // inside the Rift band.
            if (ArenaDeathState.IsInArena(local.GetPlayerID()) || RiftSessionPersistence.InRiftBand(local.transform.position))
                ArenaLifecycleComponent.EvictLocalForEventEnd(local);
        }

        private static void OnReply(long sender, string payload)
        {
            if (ZRoutedRpc.instance == null || sender != ServerPeer.Id()) return;
            // Split always returns at least one element, so parts[0] exists even for an empty
            // payload.
            string[] parts = payload.Split('|');

            if (parts[0] == "none")
            {
                RiftEventRpc.Show(RiftEventTexts.Get("rift_del_none"));
                return;
            }
            // Unknown heads and "ok" payloads without exactly six fields are ignored without a
            // message.
            if (parts[0] != "ok" || parts.Length != 6) return;

            // The fields are passed in order: total, gateways, arenas, monsters, others.
            RiftEventRpc.Show(
                RiftEventTexts.Get("rift_del_done", parts[1], parts[2], parts[3], parts[4], parts[5]));
        }
    }
}
