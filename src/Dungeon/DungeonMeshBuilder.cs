/*
 * Turns a DungeonLayout into Unity scene objects under a container. It first picks and tints three
 * materials from the wall template's piece materials. It then gets per-room faces and collider
 * boxes from DungeonGeometry and DungeonMeshPlan. Each room becomes a GameObject with one
 * three-submesh Mesh, a MeshRenderer, BoxColliders and child ramp objects. Created meshes and
 * non-null materials are appended to the caller's lists, and a one-line summary of material
 * sources and settings is returned through info.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Rift.Dungeon
{
    /// <summary>
    /// 로드된 돌 조각에서 던전 메시를 만든다: 재질 뽑기(Custom/Piece 선호, 스노우 배제)+틴트,
    /// 방마다 GameObject(MeshFilter+MeshRenderer+BoxCollider), 경사로는 자식 PitRamp.
    /// 레이어는 "piece".
    /// </summary>
    internal static class DungeonMeshBuilder
    {
        /// <summary>
        /// World metres covered by one texture repeat. DungeonMeshPlan divides world coordinates by
        /// it to get UVs, so with 2 a 4 m wall spans two repeats.
        /// </summary>
        internal const float TexMeters = 2f;

        internal static void Build(
            DungeonLayout layout, Transform container,
            DungeonTileTemplate floorT, DungeonTileTemplate wallT,
            List<Mesh> meshes, List<Material> materials,
            out string info)
        {
            // LayerMask.NameToLayer returns -1 when no layer has that name. The next line then
            // falls back to layer 0, so no object below gets a negative layer.
            int layer = floorT != null ? floorT.ColliderLayer : LayerMask.NameToLayer("piece");
            if (layer < 0) layer = 0;
            // Each call returns a separate tinted copy. A null return (no piece material and no
            // fallback shader) stays out of the materials list, but it still fills its slot in
            // each renderer's array below.
            Material floorMat = MakeMaterial(wallT, DungeonBuilder.FloorTint, "Rift_DN_Floor", DungeonMaterialRule.WallPreferred, out string floorSrc);
            Material wallMat = MakeMaterial(wallT, DungeonBuilder.WallTint, "Rift_DN_Wall", DungeonMaterialRule.WallPreferred, out string wallSrc);
            Material ceilMat = MakeMaterial(wallT, DungeonBuilder.CeilingTint, "Rift_DN_Ceiling", DungeonMaterialRule.WallPreferred, out string ceilSrc);
            if (floorMat != null) materials.Add(floorMat);
            if (wallMat != null) materials.Add(wallMat);
            if (ceilMat != null) materials.Add(ceilMat);
            info = $"mesh floorMat={floorSrc} wallMat={wallSrc} tint=floor{DungeonBuilder.FloorBrightness:0.##}/wall{DungeonBuilder.WallBrightness:0.##} texMeters={TexMeters:0.#} layer={layer}";

            // Plan rooms come back in geometry box order with walls already attached to their
            // room. The layout's floor cuts and trap tuning pass through so that pit rooms get cut
            // floors.
            DungeonGeometry geo = DungeonGeometry.Build(layout);
            var rooms = DungeonMeshPlan.Build(geo, TexMeters, layout.FloorCuts, layout.TrapTuning);
            for (int i = 0; i < rooms.Count; i++)
            {
                MeshRoomData room = rooms[i];
                var go = new GameObject("Room_" + room.Id) { layer = layer };
                go.transform.SetParent(container, false);
                // Plan data is local to the room center, so the object sits at the room center
                // shifted by the layout origin, in container space. Example: center (30,12) with
                // origin (20,10) gives local (10,0,2).
                go.transform.localPosition = new Vector3(room.CenterX - layout.OriginX, 0f, room.CenterZ - layout.OriginZ);
                Mesh mesh = ToMesh(room);
                meshes.Add(mesh);
                go.AddComponent<MeshFilter>().sharedMesh = mesh;
                // Array order must match the MeshBuffers submesh indices: 0 floor, 1 wall, 2
                // ceiling.
                go.AddComponent<MeshRenderer>().sharedMaterials = new[] { floorMat, wallMat, ceilMat };
                for (int c = 0; c < room.Colliders.Count; c++)
                {
                    BoxSpec b = room.Colliders[c];
                    // Adds one BoxCollider per BoxSpec on the room object itself, so the BoxSpec
                    // centers are read in room-local space.
                    var col = go.AddComponent<BoxCollider>();
                    col.center = new Vector3(b.Cx, b.Cy, b.Cz);
                    col.size = new Vector3(b.Sx, b.Sy, b.Sz);
                }
                for (int r = 0; r < room.Ramps.Count; r++)
                {
                    RampSpec rs = room.Ramps[r];
                    // Each ramp is a child object so that its box can be rotated. LookRotation
                    // turns the child's local Z axis toward (Fx,Fy,Fz), and Sx/Sy/Sz are measured
                    // in that rotated frame.
                    var ramp = new GameObject("PitRamp") { layer = layer };
                    ramp.transform.SetParent(go.transform, false);
                    ramp.transform.localPosition = new Vector3(rs.Cx, rs.Cy, rs.Cz);
                    ramp.transform.localRotation = Quaternion.LookRotation(new Vector3(rs.Fx, rs.Fy, rs.Fz));
                    ramp.AddComponent<BoxCollider>().size = new Vector3(rs.Sx, rs.Sy, rs.Sz);
                }
            }
        }

        /// <summary>
        /// Unpacks the plan's flat float lists into Unity vectors. Vertex i reads Pos and Nrm at
        /// i*3..i*3+2 and Uv at i*2..i*2+1.
        /// </summary>
        private static Mesh ToMesh(MeshRoomData room)
        {
            MeshBuffers buf = room.Buf;
            int v = buf.VertexCount;
            var pos = new List<Vector3>(v);
            var nrm = new List<Vector3>(v);
            var uv = new List<Vector2>(v);
            for (int i = 0; i < v; i++)
            {
                pos.Add(new Vector3(buf.Pos[i * 3], buf.Pos[i * 3 + 1], buf.Pos[i * 3 + 2]));
                nrm.Add(new Vector3(buf.Nrm[i * 3], buf.Nrm[i * 3 + 1], buf.Nrm[i * 3 + 2]));
                uv.Add(new Vector2(buf.Uv[i * 2], buf.Uv[i * 2 + 1]));
            }
            var mesh = new Mesh { name = "Room_" + room.Id };
            // 16-bit indices cannot address more than 65535 vertices. Above 65000 the mesh
            // switches to 32-bit indices, before any triangles are set.
            if (v > 65000) mesh.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
            mesh.SetVertices(pos);
            mesh.SetNormals(nrm);
            mesh.SetUVs(0, uv);
            // subMeshCount must be set before SetTriangles is called with a submesh index.
            mesh.subMeshCount = MeshBuffers.SubCount;
            for (int s = 0; s < MeshBuffers.SubCount; s++)
                mesh.SetTriangles(buf.Tris[s], s);
            // Normals come from the plan and are not recomputed; only the bounds are.
            mesh.RecalculateBounds();
            return mesh;
        }

        /// <summary>
        /// 피스 재질 → 틴트를 입힌 사본(소스는 손대지 않음). 반광·오버레이 속성은 끄고,
        /// _Color가 있으면 틴트를 넣는다. 피스 재질이 없으면 단색 폴백 재질.
        /// </summary>
        private static Material MakeMaterial(DungeonTileTemplate t, Color tint, string name, string preferred, out string source)
        {
            // Scores start at 0 and only a strictly higher score replaces best. Snow materials
            // (rank 0) are therefore never picked, and the first material to reach the top rank
            // wins ties.
            Material best = null;
            int bestScore = 0;
            if (t != null)
                for (int p = 0; p < t.Parts.Count; p++)
                {
                    Material[] mats = t.Parts[p].Materials;
                    if (mats == null) continue;
                    for (int i = 0; i < mats.Length; i++)
                    {
                        Material m = mats[i];
                        if (m == null) continue;
                        int score = DungeonMaterialRule.Rank(m.shader != null ? m.shader.name : null, m.name, preferred);
                        if (score > bestScore) { bestScore = score; best = m; }
                    }
                }
            if (best != null)
            {
                // new Material(best) makes a copy, so the reset and tint below leave the shared
                // piece material unchanged.
                var copy = new Material(best) { name = name };
                NeutralizeOverlays(copy);
                if (copy.HasProperty("_MainTex"))
                {
                    copy.mainTextureScale = Vector2.one;   // 원본 스케일로 돌 무늬 뭉개지는 것 방지
                    copy.mainTextureOffset = Vector2.zero;
                }
                bool hasColor = copy.HasProperty("_Color");
                if (hasColor) copy.SetColor("_Color", tint);
                else Plugin.Log.LogWarning($"[Rift][DungeonProbe] 셰이더 {copy.shader.name}에 _Color 속성이 없어 틴트가 적용되지 않음({name}) - 속성 목록 로그 참고");
                // Builds a string of the form piece:<material>|<shader>|_Color or |no_Color, which
                // Build puts in its info line.
                source = "piece:" + best.name + "|" + (best.shader != null ? best.shader.name : "?") + (hasColor ? "|_Color" : "|no_Color");
                return copy;
            }
            // Runs only when no piece material scored above 0. It builds a plain colored material
            // tinted directly through color.
            Shader shader = Shader.Find("Sprites/Default");
            if (shader == null)
            {
                Plugin.Log.LogError("[Rift][Dungeon] 재질 사본도 폴백 셰이더(Sprites/Default)도 없어 던전 메시 재질을 만들지 못함");
                source = "none";
                return null;
            }
            Plugin.Log.LogWarning($"[Rift][Dungeon] 돌 피스 재질을 얻지 못해 단색 폴백 재질 사용({name})");
            source = "flat-fallback";
            return new Material(shader) { name = name, color = tint };
        }

        /// <summary>
        /// 사본 재질에서 반광 색 속성은 검정으로, 반광·오버레이 실수 속성은 0으로 끈다. 목록 밖 속성은 건드리지 않는다.
        /// </summary>
        private static void NeutralizeOverlays(Material m)
        {
            // Walks every property the shader declares and matches names exactly against the lists
            // below. Only Color, Float and Range properties can change; vectors and textures are
            // left as they are.
            Shader shader = m.shader;
            if (shader == null) return;
            int count = shader.GetPropertyCount();
            for (int i = 0; i < count; i++)
            {
                UnityEngine.Rendering.ShaderPropertyType ptype = shader.GetPropertyType(i);
                string pname = shader.GetPropertyName(i);
                if (ptype == UnityEngine.Rendering.ShaderPropertyType.Color)
                {
                    if (System.Array.IndexOf(ShineColorProps, pname) >= 0)
                        m.SetColor(pname, Color.black);
                }
                else if (ptype == UnityEngine.Rendering.ShaderPropertyType.Float ||
                         ptype == UnityEngine.Rendering.ShaderPropertyType.Range)
                {
                    bool heightProp = System.Array.IndexOf(OverlayProps, pname) >= 0;
                    bool isShine = System.Array.IndexOf(ShineFloatProps, pname) >= 0;
                    if (heightProp || isShine)
                        m.SetFloat(pname, 0f);
                }
            }
        }

        /// <summary>
        /// _Emission is in both this list and the color list. The property's declared type decides
        /// which branch resets it.
        /// </summary>
        private static readonly string[] ShineFloatProps = { "_Glossiness", "_Metallic", "_Smoothness", "_Emission", "_Shininess", "_SpecularHighlights", "_GlossyReflections" };
        private static readonly string[] ShineColorProps = { "_EmissionColor", "_SpecColor", "_Emission" };
        private static readonly string[] OverlayProps =
        {
            "_Displacement", "_DisplacementStrength", "_Height", "_HeightScale", "_Parallax",
            "_SnowAmount", "_Snow", "_MossAmount", "_Cover", "_TerrainBlend",
        };
    }
}
