/*
 * Carries event settings between admin clients and the server over three routed RPCs. Clients ask
 * for or submit settings, the server checks that the sender is an admin, validates and stores
 * submissions through RiftEventSettingsStore, and answers with a code|payload string. Accepted
 * changes go back to the sender and out to other connected admins, while clients cache the last
 * parsed settings and raise Received for each accepted reply. Register must run after ZRoutedRpc
 * exists, or no handler is bound.
 */
using System;
using UnityEngine;
using Rift.Command;
using Rift.Util;

namespace Rift.Event
{
    /// RPC: request current settings / set new ones. Server-authoritative;
    /// both requests require an authorized admin.
    internal static class RiftEventSettingsRpc
    {
        private const string RequestRpc = "Rift.EventSettingsRequest";
        private const string SetRpc = "Rift.EventSettingsSet";
        private const string ReplyRpc = "Rift.EventSettingsReply";

        internal static string LastJson { get; private set; }
        internal static RiftEventSettings LastSettings { get; private set; }
        internal static event Action<string, string> Received; // code, payload

        internal static void Register()
        {
            if (ZRoutedRpc.instance == null) return;
            ZRoutedRpc.instance.Register<string>(RequestRpc, OnRequest);
            ZRoutedRpc.instance.Register<string>(SetRpc, OnSet);
            ZRoutedRpc.instance.Register<string>(ReplyRpc, OnReply);
        }

        internal static void SendRequest()
        {
            if (ZRoutedRpc.instance == null) return;
            ZRoutedRpc.instance.InvokeRoutedRPC(ServerPeer.Id(), RequestRpc, "");
        }

        /// <summary>Returns false when the payload is missing or over the size cap.</summary>
        internal static bool SendSet(string json)
        {
            if (ZRoutedRpc.instance == null || json == null) return false;
            // The same 32768-byte UTF-8 cap the server enforces, checked here so an oversized
            // payload is refused locally and never sent.
            if (System.Text.Encoding.UTF8.GetByteCount(json) > 32768) return false;
            ZRoutedRpc.instance.InvokeRoutedRPC(ServerPeer.Id(), SetRpc, json);
            return true;
        }

        private static bool ServerAdminGuard(long sender)
        {
            // On a non-server instance the request is dropped without any reply; only a rejected
            // non-admin sender gets a denied reply.
            if (ZNet.instance == null || !ZNet.instance.IsServer() || ZRoutedRpc.instance == null) return false; // server instance only
            if (RiftEventRpc.IsAdminSender(sender)) return true;
            Plugin.Log.LogWarning($"[Rift] 관리자가 아닌 이벤트 설정 요청 거부: sender={sender}");
            Reply(sender, "denied", "");
            return false;
        }

        private static void Reply(long target, string code, string payload)
            => ZRoutedRpc.instance.InvokeRoutedRPC(target, ReplyRpc, code + "|" + payload);

        private static void OnRequest(long sender, string _)
        {
            if (!ServerAdminGuard(sender)) return;
            Reply(sender, "data", RiftEventSettingsStore.Current.ToJson());
        }

        private static void OnSet(long sender, string json)
        {
            if (!ServerAdminGuard(sender)) return;
            // Checks run as size, parse, sanitize with prefab lookup, then save; the first failure
            // replies with its own code and stops, so nothing is saved unless every step passes.
            if (json == null || System.Text.Encoding.UTF8.GetByteCount(json) > 32768)
            { Reply(sender, "toolarge", ""); return; }
            if (!RiftEventSettings.TryParse(json, out RiftEventSettings s))
            { Reply(sender, "invalid", "parse_error"); return; }
            if (!RiftEventSettingsStore.Sanitize(s, checkPrefabs: true, out string why))
            { Reply(sender, "invalid", why); return; }
            if (!RiftEventSettingsStore.Save(s))
            { Reply(sender, "savefail", ""); return; }
            Plugin.Log.LogInfo($"[Rift] 이벤트 설정 변경: {SenderName(sender)} tiers={s.Tiers.Count} presets={s.Presets.Count}");
            // The reply carries the sanitized, re-serialized settings rather than the submitted
            // text, so clients see clamped values and dropped entries.
            string saved = s.ToJson();
            Reply(sender, "ok", saved);
            SyncToAdmins(sender, saved);
        }

        private static string SenderName(long sender)
        {
            var p = ZNet.instance.GetPeer(sender);
            return p != null ? p.m_playerName + "(" + sender + ")" : "server(" + sender + ")";
        }

        private static void SyncToAdmins(long except, string json)
        {
            foreach (var p in ZNet.instance.GetPeers())
            {
                if (p == null || p.m_uid == except || p.m_rpc == null) continue;
                // Admin status is looked up by the peer socket's host name; the sender was skipped
                // above because it already received the ok reply.
                bool admin = ZNet.instance.IsAdmin(p.m_rpc.GetSocket().GetHostName());
                if (admin) Reply(p.m_uid, "sync", json);
            }
            long own = ServerPeer.Id();
            // On a non-dedicated host the host's own player also receives the sync, unless it was
            // the sender.
            if (!ZNet.instance.IsDedicated() && own != except) Reply(own, "sync", json);
        }

        private static void OnReply(long sender, string payload)
        {
            if (ZRoutedRpc.instance == null || sender != ServerPeer.Id() || payload == null) return;
            int split = payload.IndexOf('|');
            // Splits on the first bar only, so the body may itself contain bars; a missing
            // separator or an empty code drops the reply.
            if (split <= 0) return;
            string code = payload.Substring(0, split);
            string body = payload.Substring(split + 1);
            if (code == "data" || code == "ok" || code == "sync")
            {
                // A data, ok or sync body that fails to parse discards the whole reply, so neither
                // the cache nor Received listeners see it; other codes pass their body through
                // unparsed.
                if (!RiftEventSettings.TryParse(body, out RiftEventSettings parsed)) return;
                LastJson = body;
                LastSettings = parsed;
            }
            Received?.Invoke(code, body);
        }
    }
}
