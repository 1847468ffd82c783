/*
 * Wraps one shared RiftVfxBundle for the "riftmeadows" asset bundle, forwarding preloading and
 * prefab lookups to that loader.
 */
using UnityEngine;

namespace Rift.VFX
{
    /// <summary>목초지 에셋번들 로딩/클론.</summary>
    internal static class MeadowsBundle
    {
        private static readonly RiftVfxBundle Loader = new RiftVfxBundle("riftmeadows", "목초지", "절차적 VFX로 폴백");

        internal static void Preload() => Loader.Preload();

        internal static GameObject Get(string prefabName) => Loader.Get(prefabName);
    }
}
