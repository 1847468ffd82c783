/*
 * Loads the boss stun head prefab on demand through a RiftVfxBundle loader and returns it by its
 * fixed prefab name.
 */
using UnityEngine;

namespace Rift.VFX
{
    internal static class BossStunHeadBundle
    {
        internal const string PrefabName = "Rift_BossStunHead";

        private static readonly RiftVfxBundle Loader = new RiftVfxBundle(
            "riftstunhead",
            "보스 스턴 표시",
            "표시 없이 기존 동작 유지");

        internal static GameObject GetPrefab() => Loader.Get(PrefabName);
    }
}
