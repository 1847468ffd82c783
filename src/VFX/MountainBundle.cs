/*
 * Holds one shared RiftVfxBundle for riftmountain and passes through its Preload and prefab lookup
 * by name.
 */
using UnityEngine;

namespace Rift.VFX
{
    /// riftmountain 에셋 번들 로더.
    internal static class MountainBundle
    {
        private static readonly RiftVfxBundle Loader = new RiftVfxBundle("riftmountain", "설산", "절차적 VFX로 폴백");

        internal static void Preload() { Loader.Preload(); }
        internal static GameObject Get(string prefabName) { return Loader.Get(prefabName); }
    }
}
