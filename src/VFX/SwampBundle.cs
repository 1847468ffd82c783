/*
 * SwampBundle exposes Preload and Get on a RiftVfxBundle built with the riftswamp name.
 * SwampMaterialTrack gathers renderer material copies and destroys them when its GameObject is
 * destroyed.
 */
using UnityEngine;

namespace Rift.VFX
{
    internal static class SwampBundle
    {
        private static readonly RiftVfxBundle Loader = new RiftVfxBundle("riftswamp", "늪", "절차적 VFX로 폴백");

        internal static void Preload() => Loader.Preload();
        internal static GameObject Get(string prefabName) => Loader.Get(prefabName);
    }

    internal class SwampMaterialTrack : MonoBehaviour
    {
        internal readonly System.Collections.Generic.List<Material> Materials = new System.Collections.Generic.List<Material>();

        private void OnDestroy()
        {
            foreach (Material mat in Materials) if (mat != null) Destroy(mat);
        }

        /// <summary>
        /// Reading renderer.material gives that renderer its own material copy. The copy is
        /// recorded on root's tracker, which is added if missing, and then returned.
        /// </summary>
        internal static Material Instance(GameObject root, Renderer renderer)
        {
            var tracker = root.GetComponent<SwampMaterialTrack>() ?? root.AddComponent<SwampMaterialTrack>();
            Material material = renderer.material; tracker.Materials.Add(material); return material;
        }
    }
}
