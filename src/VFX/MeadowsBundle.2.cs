/*
 * Wraps a single RiftVfxBundle loader for the "riftmeadows" bundle and forwards Preload and
 * by-name prefab lookups to it.
 */
using UnityEngine;

namespace Rift.VFX
{
    internal static class MeadowsBundle
    {
        private static readonly RiftVfxBundle Loader =
            new RiftVfxBundle("riftmeadows", "목초지", "절차적 VFX로 폴백");

        internal static void Preload()
        {
            Loader.Preload();
        }

        internal static GameObject Get(string prefabName)
        {
            return Loader.Get(prefabName);
        }
    }
}
