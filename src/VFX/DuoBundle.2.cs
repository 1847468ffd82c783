using UnityEngine;

namespace Rift.VFX
{
    /// <summary>
    /// 역할(직업) 엠블럼 프리팹이 담긴 Unity AssetBundle(riftduo) 로드.
    /// </summary>
    internal static class DuoBundle
    {
        internal static void Preload() => Loader.Preload();
        internal static GameObject Get(string prefabName) => Loader.Get(prefabName);
        /// <summary>
        /// The Korean strings are messages passed to the loader. Static initialization runs before
        /// first use.
        /// </summary>
        private static readonly RiftVfxBundle Loader = new RiftVfxBundle("riftduo", "역할 전환", "연출 없이 진행");
    }
}
