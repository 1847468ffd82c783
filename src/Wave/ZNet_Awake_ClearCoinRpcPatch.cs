/*
 * Registers all of the mod's routed RPC handlers after ZNet's Awake runs, so they are in place on
 * every peer that starts networking.
 */
using HarmonyLib;

namespace Rift.Wave
{
    [HarmonyPatch(typeof(ZNet), "Awake")]
    internal static class ZNet_Awake_ClearCoinRpcPatch
    {
        [HarmonyPostfix]
        private static void Postfix()
        {
            ClearCoinRpc.Register();
            WaveClearHeal.Register();
            WaveCountdownRpc.Register();
            RiftStartRpc.Register();
            Rift.Altar.RecordStore.Register();
            Rift.Altar.BossKillStore.Register();
            Rift.Altar.ProgressStore.Register();
            Rift.Altar.AdminStatus.Register();
        }
    }
}
