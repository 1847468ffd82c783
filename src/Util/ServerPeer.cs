using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace Rift.Util
{
    /// <summary>ZRoutedRpc.GetServerPeerID 를 리플렉션으로 호출해 서버 피어 id 를 얻는다. 인스턴스나 메서드가 없으면 0.</summary>
    internal static class ServerPeer
    {
        /// <summary>
        /// Resolved once by name through reflection; if the method is absent this stays null and Id
        /// returns 0.
        /// </summary>
        private static readonly MethodInfo GetId = AccessTools.Method(typeof(ZRoutedRpc), "GetServerPeerID");

        internal static long Id()
        {
            ZRoutedRpc rpc = ZRoutedRpc.instance;
            if (rpc == null || GetId == null) return 0L;
            // A return of 0 means no server peer id could be obtained, so callers should treat 0
            // as unknown.
            return (long)GetId.Invoke(rpc, null);
        }
    }
}
