/*
 * Turns a named network prefab into a cached, inactive template for dungeon tiles. The instance is
 * parented under a hidden persistent holder. Its colliders are removed after their layer is
 * recorded, then building systems are stripped, materials tinted and snow parts deleted. Measure
 * records each mesh part with its matrix relative to the template root and computes combined
 * bounds, so copies can reuse the parts and size without rescanning meshes.
 */
using System.Collections.Generic;
using Rift.Arena;
using UnityEngine;

namespace Rift.Dungeon;

internal sealed class TilePart {
    internal Mesh Mesh;
    /// <summary>
    /// Pose of the part relative to the template root, not to its own parent.
    /// </summary>
    internal Matrix4x4 Local;
    internal Material[] Materials;
    internal string Name;
}

// 한 번 측정. 매 복제마다 메시를 스캔하지 않는다.
internal sealed class DungeonTileTemplate {
    internal const float FallbackSize = 2f;

    internal GameObject Go;
    internal string PieceName;
    internal Vector3 Size;            // 메시 바운드 기준
    internal float MinY, MaxY;
    internal int ColliderLayer;
    /// <summary>
    /// False if any part's mesh is not CPU-readable, or if the template has no parts.
    /// </summary>
    internal bool AllReadable;
    internal readonly List<TilePart> Parts = new List<TilePart>();

    /// <summary>
    /// An axis thinner than 1 unit falls back to 2, so flat or empty bounds still give a usable
    /// tile step.
    /// </summary>
    internal float SizeX => Size.x >= 1f ? Size.x : FallbackSize;
    internal float SizeY => Size.y >= 1f ? Size.y : FallbackSize;
    internal float SizeZ => Size.z >= 1f ? Size.z : FallbackSize;

    private static GameObject _holder;
    private static readonly Dictionary<string, DungeonTileTemplate> Cache =
        new Dictionary<string, DungeonTileTemplate>();

    internal static DungeonTileTemplate Prepare(string pieceName, Color tint) {
        // A cached template whose object was destroyed is rebuilt. The cache is keyed by name
        // only, so a later call with another tint returns the first tint.
        if (Cache.TryGetValue(pieceName, out var cached) && cached.Go != null) return cached;

        var prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(pieceName) : null;
        // Returns null when there is no scene or no prefab of that name. Nothing is cached in that
        // case.
        if (prefab == null) return null;

        if (_holder == null) {
            _holder = new GameObject("RiftDungeonTemplates");
            // The holder is inactive, so every template under it is inactive in the hierarchy.
            _holder.SetActive(false);
            Object.DontDestroyOnLoad(_holder);
        }

        var go = Object.Instantiate(prefab, _holder.transform);
        go.name = pieceName + "_DungeonTemplate";

        int layer = -1;
        foreach (var col in go.GetComponentsInChildren<Collider>(true)) {
            // The first collider found decides the layer. Without one, the "piece" layer by name
            // is used, and failing that, 0.
            if (layer < 0) layer = col.gameObject.layer;
            Object.DestroyImmediate(col);
        }
        if (layer < 0) layer = LayerMask.NameToLayer("piece");
        if (layer < 0) layer = 0;

        RiftArenaPrefab.StripBuildingSystems(go);
        RiftArenaPrefab.TintMaterials(go, tint);
        RemoveSnowParts(go);

        var tpl = new DungeonTileTemplate { Go = go, PieceName = pieceName, ColliderLayer = layer, AllReadable = true };
        tpl.Measure();

        Cache[pieceName] = tpl;
        DungeonProbe.LogTemplate(tpl);
        return tpl;
    }

    private static void RemoveSnowParts(GameObject root) {
        foreach (var r in root.GetComponentsInChildren<MeshRenderer>(true)) {
            // The root's own renderer is never removed, even if its material is snow.
            if (r == null || r.gameObject == root) continue;
            bool snow = false;
            foreach (var m in r.sharedMaterials)
                if (m != null && DungeonMaterialRule.IsSnow(m.shader != null ? m.shader.name : null, m.name)) { snow = true; break; }
            if (snow) Object.DestroyImmediate(r.gameObject);
        }
    }

    private void Measure() {
        var mn = new Vector3(float.MaxValue, float.MaxValue, float.MaxValue);
        var mx = new Vector3(float.MinValue, float.MinValue, float.MinValue);
        var w2l = Go.transform.worldToLocalMatrix;

        foreach (var mf in Go.GetComponentsInChildren<MeshFilter>(true)) {
            var mesh = mf.sharedMesh;
            var mr = mf.GetComponent<MeshRenderer>();
            if (mesh == null || mr == null) continue;
            // Root world-to-local times the part's local-to-world gives its pose in template
            // space.
            var local = w2l * mf.transform.localToWorldMatrix;
            Parts.Add(new TilePart { Mesh = mesh, Local = local, Materials = mr.sharedMaterials, Name = mf.name });
            if (!mesh.isReadable) AllReadable = false;

            var b = mesh.bounds;
            for (int i = 0; i < 8; i++) {
                // The three low bits of i pick the sign on each axis, covering all 8 corners of
                // the mesh bounds. Transforming every corner keeps the box correct under rotation.
                Vector3 c = b.center + Vector3.Scale(b.extents, new Vector3(
                    ((i & 1) == 0 ? -1f : 1f), ((i & 2) == 0 ? -1f : 1f), ((i & 4) == 0 ? -1f : 1f)));
                Vector3 p = local.MultiplyPoint3x4(c);
                mn = Vector3.Min(mn, p);
                mx = Vector3.Max(mx, p);
            }
        }

        // With no parts, Size stays zero, so SizeX, SizeY and SizeZ report the fallback.
        if (Parts.Count == 0) { AllReadable = false; }
        else { Size = mx - mn; MinY = mn.y; MaxY = mx.y; }
    }
}
