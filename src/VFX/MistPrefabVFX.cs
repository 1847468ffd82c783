/*
 * Places mist prefabs from MistBundle at world positions and returns null when the bundle lacks
 * one. Spawn scales only X and Z, SpawnUniform also overwrites Y, and Wrapped keeps the position
 * on a parent and puts the scale on an inner Visual. Each requested radius is divided by that
 * prefab's base radius to get a scale, and Burst and BroodHatch results are destroyed after a
 * fixed time.
 */
using Rift.Config;
using UnityEngine;

namespace Rift.VFX
{
    // 안개 에셋 배치 — 실물은 MistBundle 의 프리팹. 번들에 없으면 null 을 돌려준다.
    internal static class MistPrefabVFX
    {
        // 프리팹 기본 반경 — radius 를 스케일로 환산할 때 나눈다.
        const float LightBase = 5f;
        /// <summary>
        /// Example: Cloud(pos, 6) scales the visual to 6 / 3 = 2 on X and Z.
        /// </summary>
        const float CloudBase = 3f;
        const float BurstBase = 3f;
        const float SkullBase = 1.2f;
        const float VeilBase = 8f;
        const float BroodRingBase = 1.5f;
        const float BroodHatchBase = 2f;

        // 불빛 — 랩 안에 둔다.
        internal static GameObject Light(Vector3 pos, float radius)
            => Wrapped("Rift_WispLight", pos, radius / LightBase);

        // 포자 구름 — 랩 안에 둔다.
        internal static GameObject Cloud(Vector3 pos, float radius)
            => Wrapped("Rift_SporeCloud", pos, radius / CloudBase);

        // 포자 파열 — 6초 뒤 정리.
        internal static GameObject Burst(Vector3 pos, float radius)
        {
            GameObject go = Spawn("Rift_SporeBurst", pos, radius / BurstBase);
            // Burst destroys its instance after 6 seconds whenever one spawned.
            if (go != null) Object.Destroy(go, 6f);
            return go;
        }

        /// <summary>
        /// Skull and Veil scale only X and Z, keeping the prefab's height.
        /// </summary>
        internal static GameObject Skull(Vector3 pos, float radius)
            => Spawn("Rift_MistSkull", pos, radius / SkullBase);

        internal static GameObject Veil(Vector3 pos, float radius)
            => Spawn("Rift_MistVeil", pos, radius / VeilBase);

        // 신기루 추적자 — 진짜는 원래 크기·흰 틴트, 가짜는 조금 작고 회색.
        internal static GameObject Mirage(Vector3 pos, bool real)
        {
            // Mirage scale does not depend on a radius: it is 1 for the real seeker and 0.85
            // otherwise.
            GameObject go = SpawnUniform("Rift_MirageSeeker", pos, real ? 1f : 0.85f);
            if (go == null) return null;
            var block = new MaterialPropertyBlock();
            // One block is applied to every child renderer, including inactive ones.
            block.SetColor("_Tint", real ? Color.white : new Color(0.55f, 0.55f, 0.55f, 1f));
            foreach (Renderer r in go.GetComponentsInChildren<Renderer>(true)) r.SetPropertyBlock(block);
            return go;
        }

        internal static GameObject BroodRing(Vector3 pos, float radius)
            => SpawnUniform("Rift_BroodRing", pos, radius / BroodRingBase);

        // 부화 — 5초 뒤 정리.
        internal static GameObject BroodHatch(Vector3 pos, float radius)
        {
            GameObject go = SpawnUniform("Rift_BroodHatch", pos, radius / BroodHatchBase);
            if (go != null) Object.Destroy(go, 5f);
            return go;
        }

        // XYZ 균일 스케일.
        static GameObject SpawnUniform(string prefabName, Vector3 pos, float scale)
        {
            GameObject go = Spawn(prefabName, pos, scale);
            // Spawn already set X and Z, so only Y changes here.
            if (go != null) go.transform.localScale = Vector3.one * scale;
            return go;
        }

        // XZ 만 스케일, Y 는 그대로.
        static GameObject Spawn(string prefabName, Vector3 pos, float xzScale)
        {
            GameObject prefab = MistBundle.Get(prefabName);
            if (prefab == null) return null;
            // The instance is not parented and uses identity rotation.
            GameObject go = Object.Instantiate(prefab, pos, Quaternion.identity);
            go.name = prefabName;
            go.transform.localScale = new Vector3(xzScale, 1f, xzScale);
            return go;
        }

        // 랩 오브젝트가 위치를, 안쪽 Visual 이 스케일을 맡는다.
        static GameObject Wrapped(string prefabName, Vector3 pos, float xzScale)
        {
            GameObject prefab = MistBundle.Get(prefabName);
            if (prefab == null) return null;
            // The caller gets the wrapper, so moving it moves the visual while the scale stays on
            // the child.
            var wrap = new GameObject(prefabName);
            wrap.transform.position = pos;
            GameObject inst = Object.Instantiate(prefab, wrap.transform);
            inst.name = "Visual";
            inst.transform.localPosition = Vector3.zero;
            inst.transform.localRotation = Quaternion.identity;
            inst.transform.localScale = new Vector3(xzScale, 1f, xzScale);
            return wrap;
        }
    }
}
