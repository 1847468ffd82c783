using UnityEngine;

namespace Rift.VFX
{
    // 검은숲 에디터 프리팹 번들(riftforest) 공용 로딩 창구.
    // 묶음이 빠지거나 문제면 절차적 VFX로 폴백한다.
    internal static class ForestBundle
    {
        private static readonly RiftVfxBundle Loader = new RiftVfxBundle("riftforest", "검은숲", "절차적 VFX로 폴백");

        internal static void Preload() => Loader.Preload();

        /// <summary>
        /// Returns the prefab itself; callers instantiate their own copies.
        /// </summary>
        internal static GameObject Get(string prefabName) => Loader.Get(prefabName);
    }
}
