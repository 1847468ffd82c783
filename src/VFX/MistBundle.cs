/*
 * Wraps one RiftVfxBundle loader for the riftmist bundle, giving callers preload and lookup by
 * prefab name; the three constants are prefab names meant for Get.
 */
using UnityEngine;

namespace Rift.VFX
{
    /// <summary>Prefabs of the mist effect bundle; procedural effects are the fallback.</summary>
    internal static class MistBundle
    {
        internal const string DiscFloor = "Mist_DiscFloor";
        internal const string RingWaveDown = "Mist_RingWaveDown";
        internal const string RingWaveUp = "Mist_RingWaveUp";

        internal static void Preload() => Loader.Preload();

        internal static GameObject Get(string prefabName) => Loader.Get(prefabName);

        private static readonly RiftVfxBundle Loader = new RiftVfxBundle("riftmist", "안개", "절차적 VFX로 폴백");
    }
}
