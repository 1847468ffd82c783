// Stand-in for the engine's Mesh and CombineInstance: vertex/index data held in memory, with real bounds, normals and combining.
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public sealed class Mesh : Object
    {
        Vector3[] m_vertices = new Vector3[0];
        Vector3[] m_normals = new Vector3[0];
        Vector2[] m_uv = new Vector2[0];
        Color[] m_colors = new Color[0];
        List<int[]> m_subMeshes = new List<int[]> { new int[0] };
        Bounds m_bounds;

        /// <summary>
        /// The format is only stored and nothing here checks vertex counts or index values against
        /// it. Unity's 16-bit format cannot address vertices beyond index 65535.
        /// </summary>
        public IndexFormat indexFormat { get; set; } = IndexFormat.UInt16;
        public bool isReadable { get; set; } = true;
        public int vertexCount => m_vertices.Length;
        public Bounds bounds { get => m_bounds; set => m_bounds = value; }

        public int subMeshCount
        {
            get => m_subMeshes.Count;
            set
            {
                while (m_subMeshes.Count < value) m_subMeshes.Add(new int[0]);
                while (m_subMeshes.Count > value && m_subMeshes.Count > 1) m_subMeshes.RemoveAt(m_subMeshes.Count - 1);
            }
        }

        public Vector3[] vertices { get => (Vector3[])m_vertices.Clone(); set => m_vertices = value != null ? (Vector3[])value.Clone() : new Vector3[0]; }
        public Vector3[] normals { get => (Vector3[])m_normals.Clone(); set => m_normals = value != null ? (Vector3[])value.Clone() : new Vector3[0]; }
        public Vector2[] uv { get => (Vector2[])m_uv.Clone(); set => m_uv = value != null ? (Vector2[])value.Clone() : new Vector2[0]; }
        public Color[] colors { get => (Color[])m_colors.Clone(); set => m_colors = value != null ? (Color[])value.Clone() : new Color[0]; }
        public Color32[] colors32
        {
            get { var r = new Color32[m_colors.Length]; for (int i = 0; i < r.Length; i++) r[i] = m_colors[i]; return r; }
            set { m_colors = new Color[value?.Length ?? 0]; for (int i = 0; i < m_colors.Length; i++) m_colors[i] = value[i]; }
        }
        public int[] triangles
        {
            get { var all = new List<int>(); foreach (var s in m_subMeshes) all.AddRange(s); return all.ToArray(); }
            set { m_subMeshes = new List<int[]> { value != null ? (int[])value.Clone() : new int[0] }; RecalculateBounds(); }
        }

        public void Clear()
        {
            m_vertices = new Vector3[0]; m_normals = new Vector3[0]; m_uv = new Vector2[0]; m_colors = new Color[0];
            m_subMeshes = new List<int[]> { new int[0] };
            m_bounds = new Bounds();
        }

        public void SetVertices(List<Vector3> inVertices) => m_vertices = inVertices.ToArray();
        public void SetVertices(Vector3[] inVertices) => m_vertices = (Vector3[])inVertices.Clone();
        public void SetNormals(List<Vector3> inNormals) => m_normals = inNormals.ToArray();
        public void SetNormals(Vector3[] inNormals) => m_normals = (Vector3[])inNormals.Clone();
        public void SetColors(List<Color> inColors) => m_colors = inColors.ToArray();
        public void SetColors(Color[] inColors) => m_colors = (Color[])inColors.Clone();
        public void SetColors(List<Color32> inColors) => colors32 = inColors.ToArray();
        public void SetColors(Color32[] inColors) => colors32 = inColors;
        /// <summary>
        /// Only channel 0 is kept, so UVs for any other channel are silently dropped, while Unity
        /// stores channels 0 to 7 separately.
        /// </summary>
        public void SetUVs(int channel, List<Vector2> uvs) { if (channel == 0) m_uv = uvs.ToArray(); }
        public void SetUVs(int channel, Vector2[] uvs) { if (channel == 0) m_uv = (Vector2[])uvs.Clone(); }

        void SetSub(int submesh, int[] indices)
        {
            // Setting triangles on a submesh index past the current count grows the list here.
            // Unity rejects that with an out-of-bounds error unless subMeshCount was raised first.
            if (submesh >= m_subMeshes.Count) subMeshCount = submesh + 1;
            m_subMeshes[submesh] = indices;
            RecalculateBounds();
        }
        public void SetTriangles(int[] triangles, int submesh) => SetSub(submesh, (int[])triangles.Clone());
        public void SetTriangles(List<int> triangles, int submesh) => SetSub(submesh, triangles.ToArray());
        public uint GetIndexCount(int submesh) => (uint)m_subMeshes[submesh].Length;

        public SubMeshDescriptor GetSubMesh(int index)
        {
            int[] idx = m_subMeshes[index];
            int start = 0;
            for (int i = 0; i < index; i++) start += m_subMeshes[i].Length;
            var d = new SubMeshDescriptor(start, idx.Length);
            if (idx.Length > 0)
            {
                Vector3 min = m_vertices[idx[0]], max = min;
                foreach (int i in idx) { min = Vector3.Min(min, m_vertices[i]); max = Vector3.Max(max, m_vertices[i]); }
                d.bounds = new Bounds((min + max) * 0.5f, max - min);
            }
            return d;
        }

        public void RecalculateBounds()
        {
            if (m_vertices.Length == 0) { m_bounds = new Bounds(); return; }
            Vector3 min = m_vertices[0], max = m_vertices[0];
            for (int i = 1; i < m_vertices.Length; i++) { min = Vector3.Min(min, m_vertices[i]); max = Vector3.Max(max, m_vertices[i]); }
            m_bounds = new Bounds((min + max) * 0.5f, max - min);
        }

        public void RecalculateNormals()
        {
            var n = new Vector3[m_vertices.Length];
            foreach (int[] t in m_subMeshes)
                for (int i = 0; i + 2 < t.Length; i += 3)
                {
                    Vector3 a = m_vertices[t[i]], b = m_vertices[t[i + 1]], c = m_vertices[t[i + 2]];
                    Vector3 fn = Vector3.Cross(b - a, c - a);
                    n[t[i]] += fn; n[t[i + 1]] += fn; n[t[i + 2]] += fn;
                }
            for (int i = 0; i < n.Length; i++) n[i] = n[i].normalized;
            m_normals = n;
        }

        public void MarkDynamic() { }

        public void CombineMeshes(CombineInstance[] combine, bool mergeSubMeshes, bool useMatrices)
        {
            var verts = new List<Vector3>(); var norms = new List<Vector3>(); var uvs = new List<Vector2>(); var cols = new List<Color>();
            bool anyNormals = false, anyUv = false, anyColors = false;
            foreach (var ci in combine) if (ci.mesh != null) { anyNormals |= ci.mesh.m_normals.Length > 0; anyUv |= ci.mesh.m_uv.Length > 0; anyColors |= ci.mesh.m_colors.Length > 0; }
            var subs = new List<int[]>();
            var merged = new List<int>();
            foreach (var ci in combine)
            {
                Mesh m = ci.mesh;
                if (m == null) continue;
                int baseV = verts.Count;
                Matrix4x4 mat = useMatrices ? ci.transform : Matrix4x4.identity;
                for (int i = 0; i < m.m_vertices.Length; i++)
                {
                    verts.Add(mat.MultiplyPoint3x4(m.m_vertices[i]));
                    if (anyNormals) norms.Add(i < m.m_normals.Length ? mat.MultiplyVector(m.m_normals[i]).normalized : Vector3.up);
                    if (anyUv) uvs.Add(i < m.m_uv.Length ? m.m_uv[i] : Vector2.zero);
                    if (anyColors) cols.Add(i < m.m_colors.Length ? m.m_colors[i] : Color.white);
                }
                int[] src = m.m_subMeshes[Mathf.Clamp(ci.subMeshIndex, 0, m.m_subMeshes.Count - 1)];
                var idx = new int[src.Length];
                for (int i = 0; i < src.Length; i++) idx[i] = src[i] + baseV;
                if (mergeSubMeshes) merged.AddRange(idx); else subs.Add(idx);
            }
            Clear();
            m_vertices = verts.ToArray(); m_normals = norms.ToArray(); m_uv = uvs.ToArray(); m_colors = cols.ToArray();
            if (mergeSubMeshes) subs.Add(merged.ToArray());
            m_subMeshes = subs.Count > 0 ? subs : new List<int[]> { new int[0] };
            RecalculateBounds();
        }
    }

    public struct CombineInstance
    {
        public Mesh mesh { get; set; }
        public int subMeshIndex { get; set; }
        public Matrix4x4 transform { get; set; }
    }
}
