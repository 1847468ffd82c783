using UnityEngine;

namespace Rift.VFX
{
    /// <summary>
    /// 검은숲 프리팹이 담긴 Unity AssetBundle(riftforest) 로드.
    /// </summary>
    internal static class ForestBundle
    {
        internal static void Preload() => Loader.Preload();
        internal static GameObject Get(string prefabName) => Loader.Get(prefabName);
        /// <summary>
        /// Uses the same loader as DuoBundle, with a procedural VFX fallback message.
        /// </summary>
        private static readonly RiftVfxBundle Loader = new RiftVfxBundle("riftforest", "검은숲", "절차적 VFX로 폴백");
    }
}
