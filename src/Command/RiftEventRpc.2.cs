/*
 * Carries admin requests to open or close a tier event over routed RPCs. A client sends the tier
 * id to the server, and the server checks admin rights and the tier before answering with a
 * pipe-separated reply code. On open_ok, the requesting client spawns the event gateway at its
 * nearest matching altar. On close, the server removes the tier's gateways, broadcasts a force-end
 * to every peer and may announce the end. Register must run before any handler can fire, and
 * per-tier ended-notice timestamps are shared static state.
 */
using System.Collections.Generic;
using System.Text;
using HarmonyLib;
using Rift.Config;
using Rift.Gateway;
using UnityEngine;

namespace Rift.Command
{
    internal static class RiftEventRpc
    {
        private const string OpenRpc = "Rift.EventOpen";
        private const string CloseRpc = "Rift.EventClose";
        private const string ReplyRpc = "Rift.EventReply";
        private const string ForceEndRpc = "Rift.EventForceEnd";
        private const string EndedRpc = "Rift.EventEnded";
        /// <summary>
        /// Repeat ended notices for one tier that arrive within this many seconds of the last shown
        /// one are dropped by OnEnded.
        /// </summary>
        private const float EndedDedupSeconds = 20f;
        /// <summary>
        /// Caps how many iterative scan calls Scan makes, so the loop ends even if the scan never
        /// reports completion.
        /// </summary>
        internal const int ScanGuard = 100000;
        /// <summary>
        /// Starting best distance in FindNearestAltar, so bowls farther than this on the XZ plane
        /// are never chosen.
        /// </summary>
        private const float AltarReach = 20f;
        /// <summary>
        /// Maps tier id to the Time.time when its ended notice was last shown.
        /// </summary>
        private static readonly Dictionary<string, float> LastEndedShown = new Dictionary<string, float>();

        internal static void Register()
        {
            // If routing is not up yet, no handler is registered and every RPC below goes
            // unanswered.
            if (ZRoutedRpc.instance == null) return;
            ZRoutedRpc.instance.Register<string>(OpenRpc, OnOpenRequest);
            ZRoutedRpc.instance.Register<string>(CloseRpc, OnCloseRequest);
            ZRoutedRpc.instance.Register<string>(ReplyRpc, OnReply);
            ZRoutedRpc.instance.Register<string>(ForceEndRpc, OnForceEnd);
            ZRoutedRpc.instance.Register<string>(EndedRpc, OnEnded);
            RiftDelRpc.Register();
        }

        /// <summary>
        /// Always routed to the server peer; the flag picks the open or the close RPC.
        /// </summary>
        internal static void SendRequest(bool open, string tierId) { if (ZRoutedRpc.instance == null) return; ZRoutedRpc.instance.InvokeRoutedRPC(Rift.Util.ServerPeer.Id(), open ? OpenRpc : CloseRpc, tierId); }
        /// <summary>
        /// The server itself always counts as admin; any other sender needs a known peer whose host
        /// name ZNet lists as admin, and an unknown peer gives false.
        /// </summary>
        internal static bool IsAdminSender(long sender) { if (sender == Rift.Util.ServerPeer.Id()) return true; ZNetPeer peer = ZNet.instance.GetPeer(sender); return peer != null && ZNet.instance.IsAdmin(peer.m_rpc.GetSocket().GetHostName()); }
        /// <summary>
        /// Payload is code|tierId, plus |csv|hp when gimmickCsv is non-empty, plus |cfg when
        /// gimmickCfg is also non-empty, giving 2, 4 or 5 parts. For example,
        /// "open_ok|t1|a,b|10,20". A cfg with an empty csv is not sent.
        /// </summary>
        internal static void Reply(long target, string code, string tierId, string gimmickCsv = "", string gimmickHpCsv = "", string gimmickCfg = "") { ZRoutedRpc.instance.InvokeRoutedRPC(target, ReplyRpc, code + "|" + tierId + (gimmickCsv.Length > 0 ? "|" + gimmickCsv + "|" + gimmickHpCsv + (gimmickCfg.Length > 0 ? "|" + gimmickCfg : "") : "")); }

        private static void Scan(string prefab, string tierId, List<ZDO> result) {
            if (ZDOMan.instance == null) return; List<ZDO> temp = new List<ZDO>(); int cursor = 0;
            // Each call appends into temp and returns true once the prefab is fully scanned.
            for (int guard = 0; guard < ScanGuard; guard++) if (ZDOMan.instance.GetAllZDOsWithPrefabIterative(prefab, temp, ref cursor)) break;
            // Keeps only ZDOs flagged Rift_Event == 1; a null tierId matches every tier.
            foreach (ZDO zdo in temp) if (zdo != null && zdo.GetInt("Rift_Event", 0) == 1 && (tierId == null || zdo.GetString("Rift_TierId", "") == tierId)) result.Add(zdo);
        }
        private static OfferingBowl FindNearestAltar(string tierId, Vector3 from) {
            // Only bowls whose boss prefab name equals the tier's altar BossPrefab qualify; an
            // unknown tier or a tier without an altar gives null.
            TierConfig tier = Plugin.Tiers?.Find(t => t.TierId == tierId); if (tier == null || tier.Altar == null) return null; OfferingBowl nearest = null; float best = AltarReach;
            // Best shrinks with each hit, so the closest bowl within reach wins, and on equal
            // distance the later bowl replaces the earlier.
            foreach (OfferingBowl bowl in Object.FindObjectsOfType<OfferingBowl>()) { if (bowl == null || bowl.m_bossPrefab == null || bowl.m_bossPrefab.name != tier.Altar.BossPrefab) continue; Vector3 p = bowl.transform.position; float dist = new Vector2(p.x - from.x, p.z - from.z).magnitude; if (dist > best) continue; best = dist; nearest = bowl; }
            return nearest;
        }
        private static void FindEvent(string tierId, List<ZDO> gateways, List<ZDO> arenas) {
            Scan("Rift_Gateway", tierId, gateways);
            foreach (string prefab in Rift.Arena.RiftArenaPrefab.AllPrefabNames) Scan(prefab, tierId, arenas);
        }

        private static bool ServerGuard(long sender, string tierId) {
            if (ZNet.instance == null || !ZNet.instance.IsServer() || ZRoutedRpc.instance == null) return false;
            if (!IsAdminSender(sender)) { Plugin.Log.LogWarning(string.Format("[Rift] 관리자가 아닌 이벤트 균열 요청 거부: sender={0}", sender)); Reply(sender, "denied", tierId); return false; }
            // The id must resolve to exactly itself and be enabled, so an id that resolves to a
            // different one is answered "invalid".
            if (!RiftEventTiers.TryResolve(tierId, out string id) || id != tierId || !RiftEventTiers.IsEnabled(tierId)) { Reply(sender, "invalid", tierId); return false; }
            return true;
        }
        private static void OnOpenRequest(long sender, string tierId) {
            if (!ServerGuard(sender, tierId)) return;
            // The reply is sent whatever TrySelect returns, carrying its out strings as they are.
            Rift.Config.RaidGimmickConfig.TrySelect(tierId, true, out string csv, out string hp, out string cfg); Reply(sender, "open_ok", tierId, csv, hp, cfg);
        }
        private static void OnCloseRequest(long sender, string tierId) {
            if (!ServerGuard(sender, tierId)) return; List<ZDO> gateways = new List<ZDO>(), arenas = new List<ZDO>(); FindEvent(tierId, gateways, arenas);
            if (gateways.Count == 0 && arenas.Count == 0) { Reply(sender, "none", tierId); return; }
            // Gateways the registry can close are closed there; the rest are taken over by this
            // session and their ZDOs destroyed.
            foreach (ZDO gateway in gateways) { if (Rift.Gateway.RiftGatewayRegistry.CloseByZdo(gateway.m_uid, "riftclose")) continue; gateway.SetOwner(ZDOMan.GetSessionID()); ZDOMan.instance.DestroyZDO(gateway); }
            // 0L sends the force-end to all peers. The ended notice is announced from here only
            // when no arena ZDO was found.
            ZRoutedRpc.instance.InvokeRoutedRPC(0L, ForceEndRpc, tierId); if (arenas.Count == 0) AnnounceEnded(tierId); Reply(sender, "closed", tierId);
        }
        internal static void Show(string text) { Console.instance?.Print(text); Player.m_localPlayer?.Message(MessageHud.MessageType.Center, text); }
        private static void OnReply(long sender, string payload) {
            // Only replies from the server are accepted, and the part counts match what Reply can
            // build.
            if (ZRoutedRpc.instance == null || sender != Rift.Util.ServerPeer.Id()) return; string[] parts = payload.Split('|'); if (parts.Length != 2 && parts.Length != 4 && parts.Length != 5) return; string code = parts[0], tierId = parts[1], name = Rift.Util.RiftEventTexts.TierName(tierId);
            // The opened message is shown only when the local spawn succeeds.
            switch (code) { case "open_ok": if (SpawnAtLocalPlayer(tierId, parts.Length >= 4 ? parts[2] : "", parts.Length >= 4 ? parts[3] : "", parts.Length == 5 ? parts[4] : "")) Show(Rift.Util.RiftEventTexts.Get("rift_event_opened", name)); break; case "closed": Show(Rift.Util.RiftEventTexts.Get("rift_event_closed", name)); break; case "none": Show(Rift.Util.RiftEventTexts.Get("rift_event_none", name)); break; case "denied": Show(Rift.Util.RiftEventTexts.Get("rift_event_denied")); break; case "invalid": Show(Rift.Util.RiftEventTexts.Get("rift_event_invalid", tierId)); break; }
        }
        private static bool SpawnAtLocalPlayer(string tierId, string gimmickCsv, string gimmickHpCsv, string gimmickCfg) {
            Player player = Player.m_localPlayer; if (player == null) { Show(Rift.Util.RiftEventTexts.Get("rift_event_notready")); return false; }
            OfferingBowl altar = FindNearestAltar(tierId, player.transform.position); if (altar == null) { Show(Rift.Util.RiftEventTexts.Get("rift_event_altar_far", Rift.Util.RiftEventTexts.TierName(tierId))); return false; }
            // Refuses when any gateway is already within 5 units of the chosen altar.
            if (Rift.Gateway.RiftGatewayRegistry.HasGatewayNear(altar.transform.position, 5f)) { Show(Rift.Util.RiftEventTexts.Get("rift_event_altar_busy")); return false; }
            // Success means the spawner returned a non-null gateway.
            return Rift.Gateway.RiftGatewaySpawner.SpawnEvent(altar, player.transform.position, tierId, player.GetPlayerID(), gimmickCsv, gimmickHpCsv, gimmickCfg) != null;
        }
        private static void OnForceEnd(long sender, string tierId) {
            if (ZRoutedRpc.instance == null || sender != Rift.Util.ServerPeer.Id()) return;
            Rift.Gateway.RiftGatewayRegistry.CloseEvent(tierId, "riftclose 강제 종료"); Player local = Player.m_localPlayer;
            // The local player is evicted only when bound as an event player to this same tier.
            if (local != null) { long pid = local.GetPlayerID(); if (Rift.Session.ArenaDeathState.IsEvent(pid) && Rift.Session.ArenaDeathState.TryGetTierId(pid, out string bindTier) && bindTier == tierId) Rift.Arena.ArenaLifecycleComponent.EvictLocalForEventEnd(local); }
            // Iterates a copy so that changes to Active during the loop do not break enumeration.
            foreach (Rift.Arena.ArenaLifecycleComponent instance in new List<Rift.Arena.ArenaLifecycleComponent>(Rift.Arena.ArenaLifecycleComponent.Active)) { if (instance != null && !instance.IsDestroyed && instance.IsEvent() && instance.EventTierId() == tierId) instance.BeginForcedEventEnd(); }
        }

        internal static void AnnounceEnded(string tierId) {
            // An empty tier id is never broadcast.
            if (ZRoutedRpc.instance == null || string.IsNullOrEmpty(tierId)) return;
            ZRoutedRpc.instance.InvokeRoutedRPC(0L, EndedRpc, tierId);
        }
        private static void OnEnded(long sender, string tierId) {
            // The timestamp is stored before the player check. For example, shown at 100s, a
            // notice at 115s is dropped and one at 121s is shown.
            float now = Time.time; if (LastEndedShown.TryGetValue(tierId, out float last) && now - last < EndedDedupSeconds) return; LastEndedShown[tierId] = now;
            Player local = Player.m_localPlayer; if (local == null) return; string text = Rift.Util.RiftEventTexts.Get("rift_event_vanish", Rift.Util.RiftEventTexts.TierName(tierId));
            local.Message(MessageHud.MessageType.Center, text); local.Message(MessageHud.MessageType.TopLeft, text);
        }
    }
    /// <summary>
    /// Registers the handlers each time ZNet.Awake runs, once routing exists.
    /// </summary>
    [HarmonyPatch(typeof(ZNet), "Awake")]
    internal static class ZNet_Awake_RiftEventRpcPatch { [HarmonyPostfix] private static void Postfix() => RiftEventRpc.Register(); }
}
