/*
 * Harmony postfix that registers the respawn-push RPC handler every time ZNet.Awake runs.
 */
using HarmonyLib;

namespace Rift.Session
{
    [HarmonyPatch(typeof(ZNet), "Awake")]
    internal static class ZNet_Awake_RespawnPushRpcPatch
    {
        [HarmonyPostfix]
        private static void Postfix()
        {
            RespawnPushRpc.Register();
        }
    }
}
