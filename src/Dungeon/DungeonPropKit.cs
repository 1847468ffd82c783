/*
 * Builds prop geometry from Unity primitive shapes without adding colliders. Part creates an
 * object with only a MeshFilter and a MeshRenderer and gets the primitive mesh from a per-type
 * cache. SetMaterial repaints a whole built hierarchy.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace Rift.Dungeon
{
    /// <summary>
    /// 던전 소품 건축가 — 프리미티브를 쌓아 소품을 만든다. 번들 의존 없음.
    ///
    /// 프리미티브 메시는 부품 전체가 공유(메모리 절약), Collider는 부품에 붙이지 않는다.
    /// </summary>
    internal static class DungeonPropKit
    {
        private static readonly Dictionary<PrimitiveType, Mesh> Meshes = new Dictionary<PrimitiveType, Mesh>();

        private static Mesh MeshOf(PrimitiveType type)
        {
            // The != null check uses Unity's null test, so a cached mesh that has been destroyed
            // is built again.
            if (Meshes.TryGetValue(type, out var m) && m != null) return m;
            // A temporary primitive is created only to borrow its shared mesh. The object, with
            // its collider, is then destroyed, and the mesh is kept in the cache.
            var go = GameObject.CreatePrimitive(type);
            var mesh = go.GetComponent<MeshFilter>().sharedMesh;
            Object.Destroy(go);
            Meshes[type] = mesh;
            return mesh;
        }

        /// <summary>원시 부품 하나. layer는 호출부가 정한다, 그림자는 끈다.</summary>
        internal static Transform Part(Transform parent, string name, PrimitiveType type,
            Vector3 localPos, Vector3 scale, Quaternion localRot, Material material, int layer)
        {
            var go = new GameObject(name) { layer = layer };
            // Passing false for worldPositionStays makes the position, rotation and scale set next
            // relative to the parent.
            go.transform.SetParent(parent, false);
            go.transform.localPosition = localPos;
            go.transform.localRotation = localRot;
            go.transform.localScale = scale;
            go.AddComponent<MeshFilter>().sharedMesh = MeshOf(type);
            var mr = go.AddComponent<MeshRenderer>();
            mr.sharedMaterial = material;
            mr.shadowCastingMode = ShadowCastingMode.Off;
            return go.transform;
        }

        internal static void SetMaterial(Transform root, Material material)
        {
            // Includes inactive children, and every MeshRenderer gets the same shared material.
            foreach (var r in root.GetComponentsInChildren<MeshRenderer>(true)) r.sharedMaterial = material;
        }
    }
}
