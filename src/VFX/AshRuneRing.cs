using UnityEngine;

namespace Rift.VFX
{
    /// <summary>The two-stage rune ring: Rift_AshRuneRing is an outer spinning sigil ring plus an
    /// Inner transform holding a charge scar that the caller scales along Z to fill left→right.</summary>
    internal static class AshRuneRing
    {
        private static readonly int ColorId = Shader.PropertyToID("_Color");
        private static readonly int FillId = Shader.PropertyToID("_Fill");
        private static readonly MaterialPropertyBlock Block = new MaterialPropertyBlock();
        private const string PrefabName = "Rift_AshRuneRing";

        /// <summary>spawns the bundle ring (null if the prefab/bundle is missing — caller falls back)</summary>
        internal static GameObject Spawn(Transform parent, float radius, float localY, out Renderer[] tinted)
        {
            tinted = null;
            // The prefab is scaled uniformly by radius.
            var go = AshBundle.Spawn(PrefabName, Vector3.one * radius);
            if (go == null) return null;
            // worldPositionStays false keeps the radius scale relative to the parent.
            go.transform.SetParent(parent, false);
            go.transform.localPosition = new Vector3(0f, localY, 0f);

            // Outer ring only: the Inner charge sweep reaches the parry window through its own
            // shader fill, so the outer arc's uniform _Fill must not touch it.
            var inner = go.transform.Find("Inner");
            var list = new System.Collections.Generic.List<Renderer>();
            foreach (var r in go.GetComponentsInChildren<Renderer>(true))
                if (r != null && (inner == null || !r.transform.IsChildOf(inner))) list.Add(r);
            tinted = list.ToArray();
            return go;
        }

        internal static void Set(Renderer[] renderers, Color color, float fill)
        {
            if (renderers == null) return;
            foreach (var r in renderers)
            {
                if (r == null) continue;
                // Read before write so properties set elsewhere on the renderer survive.
                r.GetPropertyBlock(Block);
                Block.SetColor(ColorId, color);
                Block.SetFloat(FillId, fill);
                r.SetPropertyBlock(Block);
            }
        }
    }
}
