using UnityEngine;

namespace Rift.VFX
{
    /// riftmistzone 에셋 번들 로더.
    internal static class MistZoneBundle
    {
        /// <summary>
        /// Spawn treats a null from Get as a missing prefab and falls back.
        /// </summary>
        private static readonly RiftVfxBundle Loader = new RiftVfxBundle("riftmistzone", "안개 존", "절차적 VFX로 폴백");

        internal static void Preload() { Loader.Preload(); }
        internal static GameObject Get(string prefabName) { return Loader.Get(prefabName); }
    }

    /// 안개 존 프리팹 VFX — 번들에 프리팹이 있으면 꽂고, 없으면 null(호출부가 절차적 VFX로 폴백).
    internal static class MistZonePrefabVFX
    {
        private const string Stair = "Rift_AscentStair";
        private const string Platform = "Rift_BossPlatform";
        private const string ChunkHolder = "Rift_UpperFloorChunk";

        private static Material _chunkMat;
        private static bool _chunkTried;

        /// 승천 조각 종류별 비주얼 프리팹. 해당 프리팹이 없으면 null.
        internal static GameObject PieceVisual(int kind, int variant, float radius, float top)
        {
            // Kinds 1 and below map to the stair, 2 to a rock with variant clamped to 0 to 2, 3 to
            // the platform, 4 and above to no visual. Scale is (radius, top, radius).
            string pf;
            switch (kind)
            {
                case 2: pf = "Rift_AscentRock" + Mathf.Clamp(variant, 0, 2); break;
                case 3: pf = Platform; break;
                default: pf = kind <= 1 ? Stair : null; break;
            }
            return pf == null ? null : Spawn(pf, Vector3.zero, new Vector3(radius, top, radius), Quaternion.identity);
        }

        /// 상층 바닥 조각 프리팹의 Slab 재질을 한 번만 찾아 캐시한다.
        internal static Material ChunkMaterial()
        {
            // The lookup runs once, and a null result is cached too, so a missing holder is never
            // retried.
            if (_chunkTried) return _chunkMat;
            _chunkTried = true;
            GameObject holder = MistZoneBundle.Get(ChunkHolder);
            Transform slab = holder != null ? holder.transform.Find("Slab") : null;
            Renderer r = slab != null ? slab.GetComponent<Renderer>() : null;
            // This is the prefab's own shared material, not an instance copy.
            _chunkMat = r != null ? r.sharedMaterial : null;
            return _chunkMat;
        }
        /// 독 늪 표면과 그 위의 안개.
        internal static GameObject PoisonSurface(Vector3 pos, float radius) { return Spawn("Rift_PoisonSurface", pos, new Vector3(radius, 1f, radius), Quaternion.identity); }
        internal static GameObject PoisonFog(Vector3 pos, float radius) { return Spawn("Rift_PoisonFog", pos, new Vector3(radius, 1f, radius), Quaternion.identity); }
        /// 갑판 파편(6초)과 먼지(8초) — 시간이 지나면 스스로 지워진다.
        internal static GameObject Debris(Vector3 pos)
        {
            GameObject g = Spawn("Rift_DeckDebris", pos, Vector3.one, Quaternion.identity);
            // Debris removes itself after 6 s.
            if (g != null) Object.Destroy(g, 6f);
            return g;
        }
        internal static GameObject Dust(Vector3 pos, float radius)
        {
            // Scale is radius / 10, so a 20 m radius gives scale 2. Dust removes itself after 8 s.
            GameObject g = Spawn("Rift_DeckDust", pos, Vector3.one * (radius / 10f), Quaternion.identity);
            if (g != null) Object.Destroy(g, 8f);
            return g;
        }

        /// 번들의 프리팹을 복제 스폰한다. 프리팹이 없으면 null.
        internal static GameObject Spawn(string prefabName, Vector3 pos, Vector3 scale, Quaternion rot)
        {
            GameObject src = MistZoneBundle.Get(prefabName);
            if (src == null) return null;
            GameObject go = Object.Instantiate(src, pos, rot);
            // Keeps the prefab name instead of Unity's "(Clone)" suffix.
            go.name = prefabName;
            // Replaces the prefab root's own scale rather than multiplying it.
            go.transform.localScale = scale;
            // 프리팹의 물리(colliders)는 떼어낸다 — 전부 연출용이다.
            foreach (Collider c in go.GetComponentsInChildren<Collider>(true)) Object.Destroy(c);
            return go;
        }
    }
}
