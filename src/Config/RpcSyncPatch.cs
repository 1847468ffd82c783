/*
 * Starts config syncing through Harmony postfixes on two ZNet methods. After ZNet.Awake, the
 * server/client mode is detected and the RPCs are registered. After the server handles a peer's
 * info, it waits 2 s, then sends that peer the current config and calls RiftUnlockSync.Send. The
 * send is skipped if the peer is gone by then.
 */
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using Rift.Altar;
using Rift.Config;

namespace Rift.Config
{
    [HarmonyPatch(typeof(ZNet), "Awake")]
    internal static class ZNet_Awake_RiftConfigSyncPatch
    {
        [HarmonyPostfix]
        static void Postfix()
        {
            RiftConfigSync.DetectServerClientMode();
            RiftConfigSync.RegisterRpc();
            RiftUnlockSync.Register();
        }
    }

    /// <summary>
    /// 서버가 RPC_PeerInfo 처리 직후 2초 지연을 주고
    /// 신규 접속자에게 현재 설정·잠금해제 상태를 단방향 전송한다.
    /// </summary>
    [HarmonyPatch(typeof(ZNet), "RPC_PeerInfo")]
    internal static class ZNet_RPCPeerInfo_RiftConfigSyncPatch
    {
        [HarmonyPostfix]
        static void Postfix(ZNet __instance, ZRpc rpc)
        {
            if (!__instance.IsServer()) return;
            // The joining peer is found by matching its ZRpc. If none matches, no delayed send is
            // scheduled.
            var peer = __instance.GetPeers().FirstOrDefault(p => p.m_rpc == rpc);
            if (peer == null) return;
            __instance.StartCoroutine(DelayedSync(peer.m_uid));
        }

        static System.Collections.IEnumerator DelayedSync(long peerId)
        {
            yield return new WaitForSeconds(2f);
            if (ZNet.instance == null || ZNet.instance.GetPeer(peerId) == null) yield break;
            RiftConfigSync.Broadcast(peerId);
            RiftUnlockSync.Send(peerId);
            Plugin.Log.LogInfo("[Rift] 신규 접속자 Config 동기화: peerId=" + peerId);
        }
    }
}
