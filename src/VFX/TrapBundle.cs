using UnityEngine;

namespace Rift.VFX
{
    // 미로 함정 프리팹 번들(rifttraps). 파일이나 프리팹이 없으면 null — 함정 뷰가 코드 윤곽으로 폴백한다.
    internal static class TrapBundle
    {
        private static readonly RiftVfxBundle Loader = new RiftVfxBundle("rifttraps", "미로 함정", "코드 윤곽으로 폴백");

        internal static void Preload() => Loader.Preload();

        /// <summary>
        /// A copy of the trap kind's prefab (AshMazeTrapViewMath.PrefabName), named after it and
        /// without colliders, or null when the kind or the prefab is unknown.
        /// </summary>
        internal static GameObject Spawn(char kind)
        {
            string name = AshMazeTrapViewMath.PrefabName(kind);
            GameObject prefab = name != null ? Loader.Get(name) : null;
            if (prefab == null) return null;
            GameObject go = Object.Instantiate(prefab);
            go.name = name;
            // Decoration only: the server judges the hits.
            foreach (Collider c in go.GetComponentsInChildren<Collider>(true)) Object.Destroy(c);
            return go;
        }
    }
}
