// Stand-in for the engine's colliders: local shapes whose world axis-aligned bounds answer physics queries.
namespace UnityEngine
{
    public class Collider : Component
    {
        internal bool m_enabled = true;
        internal bool m_isTrigger;

        public bool enabled { get => m_enabled; set { if (m_enabled != value) { m_enabled = value; Physics.CollidersChanged(); } } }
        public bool isTrigger { get => m_isTrigger; set { if (m_isTrigger != value) { m_isTrigger = value; Physics.CollidersChanged(); } } }
        public PhysicMaterial sharedMaterial { get; set; }
        public PhysicMaterial material { get => sharedMaterial; set => sharedMaterial = value; }
        long m_cacheRbKey = -1;
        Rigidbody m_cacheRb;
        public Rigidbody attachedRigidbody
        {
            get
            {
                if (m_go == null) return null;
                long key = ((long)GameObject.HierarchyVersion << 32) | (uint)GameObject.ComponentVersion;
                if (key != m_cacheRbKey) { m_cacheRb = m_go.GetComponentInParent<Rigidbody>(true); m_cacheRbKey = key; }
                return m_cacheRb;
            }
        }

        // Shape in local space: center and full size of a box.
        internal virtual void LocalBox(out Vector3 center, out Vector3 size) { center = Vector3.zero; size = Vector3.one; }

        long m_cacheStamp = -1;
        Vector3 m_cacheC, m_cacheS;
        Bounds m_cacheBounds;
        /// <summary>
        /// Every collider type gets the axis-aligned box around its rotated, scaled local box.
        /// Unity's bounds follow the real shape, so a rotated sphere or capsule gets a larger box
        /// here than in Unity.
        /// </summary>
        public Bounds bounds
        {
            get
            {
                if (m_go == null) return new Bounds();
                LocalBox(out var c, out var s);
                var t = transform;
                long stamp = t.ChainStamp();
                if (stamp == m_cacheStamp && c.Equals(m_cacheC) && s.Equals(m_cacheS)) return m_cacheBounds;
                m_cacheStamp = stamp; m_cacheC = c; m_cacheS = s;
                m_cacheBounds = WorldBox(t, c, s);
                return m_cacheBounds;
            }
        }

        static Bounds WorldBox(Transform t, Vector3 c, Vector3 s)
        {
            var rot = t.rotation;
            var h = Vector3.Scale(s * 0.5f, t.lossyScale);
            var ax = rot * new Vector3(h.x, 0f, 0f);
            var ay = rot * new Vector3(0f, h.y, 0f);
            var az = rot * new Vector3(0f, 0f, h.z);
            var ext = new Vector3(Mathf.Abs(ax.x) + Mathf.Abs(ay.x) + Mathf.Abs(az.x),
                                  Mathf.Abs(ax.y) + Mathf.Abs(ay.y) + Mathf.Abs(az.y),
                                  Mathf.Abs(ax.z) + Mathf.Abs(ay.z) + Mathf.Abs(az.z));
            return new Bounds(t.TransformPoint(c), ext * 2f);
        }

        internal bool Live => !m_destroyed && m_enabled && m_go != null && m_go.activeInHierarchy;

        /// <summary>
        /// Closest points and raycast hits here use the world bounding box, not the collider's real
        /// shape as in Unity, so they agree with Unity only for an unrotated box collider.
        /// </summary>
        public Vector3 ClosestPoint(Vector3 position) => bounds.ClosestPoint(position);

        public bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance)
        {
            hitInfo = default;
            if (!Physics.RayBox(ray.origin, ray.direction, bounds, out float d, out var n) || d > maxDistance) return false;
            hitInfo = new RaycastHit { m_Point = ray.origin + ray.direction * d, m_Normal = n, m_Distance = d, m_Collider = this };
            return true;
        }
    }

    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; } = Vector3.zero;
        public Vector3 size { get; set; } = Vector3.one;
        internal override void LocalBox(out Vector3 c, out Vector3 s) { c = center; s = size; }
    }

    public class SphereCollider : Collider
    {
        public Vector3 center { get; set; } = Vector3.zero;
        public float radius { get; set; } = 0.5f;
        internal override void LocalBox(out Vector3 c, out Vector3 s) { c = center; s = Vector3.one * (2f * radius); }
    }

    public class CapsuleCollider : Collider
    {
        public Vector3 center { get; set; } = Vector3.zero;
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        public int direction { get; set; } = 1;
        internal override void LocalBox(out Vector3 c, out Vector3 s)
        {
            c = center;
            float d = 2f * radius, h = Mathf.Max(height, d);
            s = direction == 0 ? new Vector3(h, d, d) : direction == 2 ? new Vector3(d, d, h) : new Vector3(d, h, d);
        }
    }

    public class MeshCollider : Collider
    {
        public Mesh sharedMesh { get; set; }
        public bool convex { get; set; }
        internal override void LocalBox(out Vector3 c, out Vector3 s)
        {
            // A mesh collider without a mesh gets a flat 1 by 1 box here, while in Unity it has no
            // shape at all.
            if (sharedMesh != null) { var b = sharedMesh.bounds; c = b.center; s = b.size; }
            else { c = Vector3.zero; s = new Vector3(1f, 0f, 1f); }
        }
    }

    [System.Flags]
    public enum MeshColliderCookingOptions { None = 0, CookForFasterSimulation = 2, EnableMeshCleaning = 4, WeldColocatedVertices = 8, UseFastMidphase = 16 }

    public class PhysicMaterial : Object
    {
        public PhysicMaterial() { }
        public PhysicMaterial(string name) { this.name = name; }
    }

    public struct RaycastHit
    {
        internal Vector3 m_Point, m_Normal;
        internal float m_Distance;
        internal Collider m_Collider;

        public Vector3 point { get => m_Point; set => m_Point = value; }
        public Vector3 normal { get => m_Normal; set => m_Normal = value; }
        public float distance { get => m_Distance; set => m_Distance = value; }
        public Collider collider => m_Collider;
        public Transform transform => m_Collider != null ? m_Collider.transform : null;
        public Rigidbody rigidbody => m_Collider != null ? m_Collider.attachedRigidbody : null;
    }

    public struct ContactPoint
    {
        public Vector3 point { get; internal set; }
        public Vector3 normal { get; internal set; }
        public float separation { get; internal set; }
    }

    public class Collision
    {
        public Collider collider { get; internal set; }
        public Transform transform => collider != null ? collider.transform : null;
        public GameObject gameObject => collider != null ? collider.gameObject : null;
        public Rigidbody rigidbody => collider != null ? collider.attachedRigidbody : null;
        public ContactPoint[] contacts { get; internal set; } = new ContactPoint[0];
    }
}
