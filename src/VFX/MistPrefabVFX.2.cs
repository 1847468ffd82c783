/*
 * Spawns named forest prefabs from the mist asset bundle at a position, converting a requested
 * radius into a scale by dividing by each prefab's authored base size; a radius of 10 for the wisp
 * light gives scale 2. Every spawner returns null when the prefab is missing. Light and Cloud put
 * the prefab under a root at the position, while the others instantiate it directly. Spawn scales
 * only X and Z, SpawnUniform rescales all three axes, and Burst and BroodHatch destroy themselves
 * after a few seconds.
 */
using Jotunn.Managers;
using UnityEngine;

namespace Rift.VFX
{
    // forest: wisp light, spore cloud, burst, skull, veil, mirage
    internal static class MistPrefabVFX
    {
        /// <summary>
        /// Radius each prefab covers at scale 1.
        /// </summary>
        private const float LightBase = 5f, CloudBase = 3f, BurstBase = 3f, SkullBase = 1.2f, VeilBase = 8f;
        private const float BroodRingBase = 1.5f, BroodHatchBase = 2f;

        internal static GameObject Light(Vector3 pos, float radius) => Wrapped("Rift_WispLight", pos, radius / LightBase);
        internal static GameObject Cloud(Vector3 pos, float radius) => Wrapped("Rift_SporeCloud", pos, radius / CloudBase);

        internal static GameObject Burst(Vector3 pos, float radius)
        {
            var go = Spawn("Rift_SporeBurst", pos, radius / BurstBase);
            if (go != null) UnityEngine.Object.Destroy(go, 6f);
            return go;
        }

        internal static GameObject Skull(Vector3 pos, float radius) => Spawn("Rift_MistSkull", pos, radius / SkullBase);
        internal static GameObject Veil(Vector3 pos, float radius) => Spawn("Rift_MistVeil", pos, radius / VeilBase);

        internal static GameObject Mirage(Vector3 pos, bool real)
        {
            // Real copies show full size with a white tint; fake ones are 85 % size and grey.
            var go = SpawnUniform("Rift_MirageSeeker", pos, real ? 1f : 0.85f);
            if (go == null) return null;
            var block = new MaterialPropertyBlock();
            block.SetColor("_Tint", real ? Color.white : new Color(0.55f, 0.55f, 0.55f, 1f));
            foreach (var r in go.GetComponentsInChildren<Renderer>(true)) r.SetPropertyBlock(block);
            return go;
        }

        internal static GameObject BroodRing(Vector3 pos, float radius) => SpawnUniform("Rift_BroodRing", pos, radius / BroodRingBase);

        internal static GameObject BroodHatch(Vector3 pos, float radius)
        {
            var go = SpawnUniform("Rift_BroodHatch", pos, radius / BroodHatchBase);
            if (go != null) UnityEngine.Object.Destroy(go, 5f);
            return go;
        }

        private static GameObject SpawnUniform(string prefabName, Vector3 pos, float scale)
        {
            var go = Spawn(prefabName, pos, scale);
            if (go != null) go.transform.localScale = Vector3.one * scale; // egg is not X/Z-symmetric
            return go;
        }

        /// <summary>
        /// Height stays at 1, so only the footprint follows the radius.
        /// </summary>
        private static GameObject Spawn(string prefabName, Vector3 pos, float xzScale)
        {
            var prefab = MistBundle.Get(prefabName);
            if (prefab == null) return null;
            var go = UnityEngine.Object.Instantiate(prefab, pos, Quaternion.identity);
            go.name = prefabName;
            go.transform.localScale = new Vector3(xzScale, 1f, xzScale);
            return go;
        }

        // local-origin wrapper: the prefab sits as "Visual" under a root at pos
        private static GameObject Wrapped(string prefabName, Vector3 pos, float xzScale)
        {
            var prefab = MistBundle.Get(prefabName);
            if (prefab == null) return null;
            var root = new GameObject(prefabName);
            root.transform.position = pos;
            var visual = UnityEngine.Object.Instantiate(prefab, root.transform);
            visual.name = "Visual";
            visual.transform.localPosition = Vector3.zero;
            visual.transform.localRotation = Quaternion.identity;
            visual.transform.localScale = new Vector3(xzScale, 1f, xzScale);
            return root;
        }
    }
}
