/*
 * Lets an admin client ask the server for the running rift events and receive them as one text
 * line. Register installs both handlers on every peer. SendRequest routes an empty request to the
 * server. OnRequest acts only on the server and only for an admin sender, building the list and
 * routing it back. OnReply accepts the answer only from the server and passes it to Received
 * subscribers.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using Rift.Command;
using Rift.Config;
using Rift.Util;
using UnityEngine;

namespace Rift.Event
{
    // 開催中イベント一覧の読み取り RPC。管理者からの要求にだけサーバーが応答する。
    internal static class RiftEventListRpc
    {
        private const string RequestRpc = "Rift.EventListRequest";
        private const string ReplyRpc = "Rift.EventListReply";
        /// <summary>
        /// Horizontal radius around an arena within which a player position counts as a
        /// participant.
        /// </summary>
        private const float ParticipantRange = 80f;

        // サーバー応答の一覧テキスト。
        internal static event Action<string> Received;

        internal static void Register()
        {
            if (ZRoutedRpc.instance == null) return;
            ZRoutedRpc.instance.Register<string>(RequestRpc, OnRequest);
            ZRoutedRpc.instance.Register<string>(ReplyRpc, OnReply);
        }

        internal static void SendRequest()
        {
            if (ZRoutedRpc.instance == null) return;
            // The payload is ignored, but a string must be sent because both RPCs are registered
            // with a string argument.
            ZRoutedRpc.instance.InvokeRoutedRPC(ServerPeer.Id(), RequestRpc, new object[] { "" });
        }

        private static void OnRequest(long sender, string _)
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer() || ZRoutedRpc.instance == null) return;
            if (!RiftEventRpc.IsAdminSender(sender)) return;
            ZRoutedRpc.instance.InvokeRoutedRPC(sender, ReplyRpc, new object[] { Build() });
        }

        // "<tierId>,<state>,<elapsedSec|-1>,<participants>" を ';' 区切りで並べる。
        private static string Build()
        {
            // An example reply is "t1,a,65,2;t2,g,-1,0". State a comes from an arena and carries
            // elapsed seconds. State g is a gateway with no arena.
            List<ZDO> gateways = new List<ZDO>();
            List<ZDO> arenas = new List<ZDO>();
            RiftEventRpc.FindEvent(null, gateways, arenas);
            List<Vector3> others = new List<Vector3>();
            // Positions come from each peer's reference position. When this server is not
            // dedicated, the local player's position is added as well.
            foreach (ZNetPeer peer in ZNet.instance.GetPeers()) { if (peer != null) others.Add(peer.m_refPos); }
            if (!ZNet.instance.IsDedicated() && Player.m_localPlayer != null) others.Add(Player.m_localPlayer.transform.position);
            double nowSec = ZNet.instance.GetTimeSeconds();
            Dictionary<string, string> entries = new Dictionary<string, string>();
            // CreatedMs から経過秒を出し、範囲内のプレイヤー数を数える。
            foreach (ZDO arena in arenas)
            {
                string tierId = arena.GetString("Rift_TierId", "");
                if (tierId.Length == 0) continue;
                long createdMs = arena.GetLong("Rift_CreatedMs", 0L);
                // CreatedMs is in milliseconds and is compared with server time in seconds:
                // created at 100000 ms with the clock at 165 s gives 65. A missing value gives -1,
                // and a creation time ahead of the clock gives 0.
                long elapsed = createdMs > 0L ? (long)Math.Max(0d, nowSec - createdMs / 1000.0) : -1L;
                Vector3 pos = arena.GetPosition();
                int nearby = 0;
                // Height is ignored; distance is measured on the x/z plane only.
                foreach (Vector3 op in others) { if (new Vector2(op.x - pos.x, op.z - pos.z).magnitude <= ParticipantRange) nearby++; }
                // When several arenas share a tier, only the last one is kept.
                entries[tierId] = "a," + elapsed.ToString(CultureInfo.InvariantCulture) + "," + nearby.ToString(CultureInfo.InvariantCulture);
            }
            // まだ挙がっていない開催も概観だけ挙げる。
            foreach (ZDO gateway in gateways)
            {
                string tierId = gateway.GetString("Rift_TierId", "");
                if (tierId.Length > 0 && !entries.ContainsKey(tierId)) entries[tierId] = "g,-1,0";
            }
            // ティアの設定順で並べる。
            StringBuilder sb = new StringBuilder();
            // A tier absent from the config is left out even if an event exists for it, and an
            // empty string is returned when nothing matches.
            foreach (TierConfig tier in Plugin.Tiers ?? new List<TierConfig>())
            {
                string entry;
                if (!entries.TryGetValue(tier.TierId, out entry)) continue;
                if (sb.Length > 0) sb.Append(';');
                sb.Append(tier.TierId).Append(',').Append(entry);
            }
            return sb.ToString();
        }

        private static void OnReply(long sender, string payload)
        {
            if (ZRoutedRpc.instance == null || sender != ServerPeer.Id() || payload == null) return;
            Received?.Invoke(payload);
        }
    }
}
