// Stand-in for the engine's Renderer, MeshRenderer, SkinnedMeshRenderer and MeshFilter: materials, flags and meshes held in memory.
using UnityEngine.Rendering;

namespace UnityEngine
{
    public class Renderer : Component
    {
        Material[] m_materials = new Material[0];
        int m_instancedBy;          // instance id of the renderer that owns the copies in m_materials
        MaterialPropertyBlock m_block;

        public bool enabled { get; set; } = true;
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
        public ReflectionProbeUsage reflectionProbeUsage { get; set; } = ReflectionProbeUsage.BlendProbes;
        public int sortingOrder { get; set; }

        public Material sharedMaterial
        {
            get => m_materials.Length > 0 ? m_materials[0] : null;
            set { if (m_materials.Length == 0) m_materials = new Material[1]; m_materials[0] = value; m_instancedBy = 0; }
        }
        public Material[] sharedMaterials
        {
            get => (Material[])m_materials.Clone();
            set { m_materials = value != null ? (Material[])value.Clone() : new Material[0]; m_instancedBy = 0; }
        }
        public Material material
        {
            get { Instance(); return m_materials.Length > 0 ? m_materials[0] : null; }
            set { sharedMaterial = value; m_instancedBy = GetInstanceID(); }
        }
        public Material[] materials
        {
            get { Instance(); return (Material[])m_materials.Clone(); }
            set { sharedMaterials = value; m_instancedBy = GetInstanceID(); }
        }

        // The first read of material/materials gives this renderer its own copies, as the engine does.
        void Instance()
        {
            if (m_instancedBy == GetInstanceID()) return;
            var copy = new Material[m_materials.Length];
            for (int i = 0; i < copy.Length; i++)
                if (m_materials[i] != null) { copy[i] = new Material(m_materials[i]); copy[i].name = m_materials[i].name + " (Instance)"; }
            m_materials = copy;
            m_instancedBy = GetInstanceID();
        }

        // The block is copied in and out, so a clone sharing the reference never sees later edits.
        public void SetPropertyBlock(MaterialPropertyBlock properties)
        {
            if (properties == null) { m_block = null; return; }
            var b = new MaterialPropertyBlock();
            b.CopyFrom(properties);
            m_block = b;
        }
        public void GetPropertyBlock(MaterialPropertyBlock dest)
        {
            if (m_block == null) dest.Clear(); else dest.CopyFrom(m_block);
        }

        internal virtual Bounds LocalMeshBounds()
        {
            var mf = gameObject != null ? gameObject.GetComponent<MeshFilter>() : null;
            return mf != null && mf.sharedMesh != null ? mf.sharedMesh.bounds : new Bounds(Vector3.zero, Vector3.zero);
        }
        public virtual Bounds bounds
        {
            get
            {
                Bounds lb = LocalMeshBounds();
                Matrix4x4 m = transform.localToWorldMatrix;
                Vector3 c = lb.center, e = lb.extents;
                Bounds wb = new Bounds(m.MultiplyPoint3x4(c), Vector3.zero);
                for (int i = 0; i < 8; i++)
                    wb.Encapsulate(m.MultiplyPoint3x4(c + new Vector3((i & 1) == 0 ? -e.x : e.x, (i & 2) == 0 ? -e.y : e.y, (i & 4) == 0 ? -e.z : e.z)));
                return wb;
            }
        }
    }

    public class MeshRenderer : Renderer { }

    public class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh { get; set; }
        /// <summary>
        /// World bounds here come from sharedMesh's bounds, carried through this transform. Unity's
        /// SkinnedMeshRenderer takes its bounds from its own localBounds, relative to the root
        /// bone.
        /// </summary>
        internal override Bounds LocalMeshBounds() => sharedMesh != null ? sharedMesh.bounds : new Bounds(Vector3.zero, Vector3.zero);
    }

    public sealed class MeshFilter : Component
    {
        Mesh m_mesh;
        int m_instancedBy;

        public Mesh sharedMesh { get => m_mesh; set { m_mesh = value; m_instancedBy = 0; } }
        // The first read of mesh gives this filter its own copy, as the engine does.
        public Mesh mesh
        {
            get
            {
                if (m_mesh == null) m_mesh = new Mesh();
                else if (m_instancedBy != GetInstanceID()) { string n = m_mesh.name; m_mesh = Instantiate(m_mesh); m_mesh.name = n + " Instance"; }
                m_instancedBy = GetInstanceID();
                return m_mesh;
            }
            set { m_mesh = value; m_instancedBy = GetInstanceID(); }
        }
    }
}
