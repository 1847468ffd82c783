// Stand-in for the engine's Physics: ray and overlap queries and trigger messages answered from colliders' world AABBs.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public static class Physics
    {
        static readonly List<Collider> s_colliders = new List<Collider>();
        static readonly List<Rigidbody> s_bodies = new List<Rigidbody>();
        static Dictionary<(Collider, Collider), bool> s_touching = new Dictionary<(Collider, Collider), bool>();
        public const int DefaultRaycastLayers = -5;
        public const int AllLayers = -1;

        public static Vector3 gravity { get; set; } = new Vector3(0f, -9.81f, 0f);
        public static bool queriesHitTriggers { get; set; } = true;
        /// <summary>
        /// Empty in this stub, because every query reads each collider's bounds at the moment of
        /// the call. Unity pushes pending transform changes to the physics scene here.
        /// </summary>
        public static void SyncTransforms() { }

        // Colliders that are enabled on active objects, rebuilt only after a hierarchy or collider change.
        static readonly List<Collider> s_live = new List<Collider>();
        static readonly List<Collider> s_liveTriggers = new List<Collider>();
        static int s_colliderVersion, s_liveColliderVersion = -1, s_liveHierarchyVersion = -1;
        internal static void CollidersChanged() => s_colliderVersion++;

        static List<Collider> LiveColliders()
        {
            if (s_liveColliderVersion != s_colliderVersion || s_liveHierarchyVersion != GameObject.HierarchyVersion)
            {
                s_live.Clear();
                s_liveTriggers.Clear();
                foreach (var c in s_colliders)
                    if (c.Live) { s_live.Add(c); if (c.m_isTrigger) s_liveTriggers.Add(c); }
                s_liveColliderVersion = s_colliderVersion;
                s_liveHierarchyVersion = GameObject.HierarchyVersion;
            }
            return s_live;
        }

        internal static void Register(Component c)
        {
            s_colliderVersion++;
            if (c is Collider col) s_colliders.Add(col);
            else if (c is Rigidbody rb) s_bodies.Add(rb);
        }
        internal static void Unregister(Component c)
        {
            s_colliderVersion++;
            if (c is Collider col) EngineLoop.RemoveRef(s_colliders, col);
            else if (c is Rigidbody rb) EngineLoop.RemoveRef(s_bodies, rb);
        }

        static IEnumerable<Collider> Live(int layerMask, QueryTriggerInteraction q)
        {
            bool triggers = q == QueryTriggerInteraction.Collide || (q == QueryTriggerInteraction.UseGlobal && queriesHitTriggers);
            var all = LiveColliders();
            for (int i = 0; i < all.Count; i++)
            {
                var c = all[i];
                if (c.Live && (layerMask & (1 << c.m_go.layer)) != 0 && (triggers || !c.m_isTrigger)) yield return c;
            }
        }

        // ---- rays ----
        internal static bool RayBox(Vector3 o, Vector3 d, Bounds b, out float dist, out Vector3 normal)
        {
            float tmin = 0f, tmax = float.MaxValue;
            normal = Vector3.zero;
            Vector3 mn = b.min, mx = b.max, n = Vector3.zero;
            for (int i = 0; i < 3; i++)
            {
                if (Math.Abs(d[i]) < 1e-9f)
                {
                    if (o[i] < mn[i] || o[i] > mx[i]) { dist = 0f; return false; }
                    continue;
                }
                float inv = 1f / d[i];
                float t1 = (mn[i] - o[i]) * inv, t2 = (mx[i] - o[i]) * inv;
                float sign = -1f;
                if (t1 > t2) { var tmp = t1; t1 = t2; t2 = tmp; sign = 1f; }
                if (t1 > tmin) { tmin = t1; n = Vector3.zero; n[i] = sign; }
                if (t2 < tmax) tmax = t2;
                if (tmin > tmax) { dist = 0f; return false; }
            }
            // A ray that starts inside a collider does not hit it (as in the engine).
            dist = tmin;
            normal = n;
            return n != Vector3.zero;
        }

        /// <summary>
        /// Each collider is tested as its axis-aligned world bounds, so spheres, capsules, rotated
        /// boxes and meshes are hit on their bounding box. The normal is always a box axis. Unity
        /// tests the actual shape.
        /// </summary>
        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            var r = new List<RaycastHit>();
            var dir = direction.normalized;
            foreach (var c in Live(layerMask, queryTriggerInteraction))
                if (RayBox(origin, dir, c.bounds, out float d, out var n) && d <= maxDistance)
                    r.Add(new RaycastHit { m_Point = origin + dir * d, m_Normal = n, m_Distance = d, m_Collider = c });
            return r.ToArray();
        }
        public static RaycastHit[] RaycastAll(Ray ray, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => RaycastAll(ray.origin, ray.direction, maxDistance, layerMask, queryTriggerInteraction);

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            hitInfo = default;
            bool any = false;
            foreach (var h in RaycastAll(origin, direction, maxDistance, layerMask, queryTriggerInteraction))
                if (!any || h.m_Distance < hitInfo.m_Distance) { hitInfo = h; any = true; }
            return any;
        }
        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Raycast(origin, direction, out _, maxDistance, layerMask, queryTriggerInteraction);
        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Raycast(ray.origin, ray.direction, out hitInfo, maxDistance, layerMask, queryTriggerInteraction);
        public static bool Raycast(Ray ray, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Raycast(ray.origin, ray.direction, out _, maxDistance, layerMask, queryTriggerInteraction);

        // ---- overlaps ----
        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            var r = new List<Collider>();
            foreach (var c in Live(layerMask, queryTriggerInteraction))
                if (c.bounds.SqrDistance(position) <= radius * radius) r.Add(c);
            return r.ToArray();
        }
        public static int OverlapSphereNonAlloc(Vector3 position, float radius, Collider[] results, int layerMask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Fill(OverlapSphere(position, radius, layerMask, queryTriggerInteraction), results);
        public static bool CheckSphere(Vector3 position, float radius, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => OverlapSphere(position, radius, layerMask, queryTriggerInteraction).Length > 0;

        /// <summary>
        /// The capsule is approximated by spheres at n+1 evenly spaced points along the segment,
        /// each tested against the collider's bounds. The spacing is at most half the radius, with
        /// a floor of 0.05. For example, length 4 and radius 1 gives n = 8, which is 9 points 0.5
        /// apart. Unity tests the exact capsule.
        /// </summary>
        public static Collider[] OverlapCapsule(Vector3 point0, Vector3 point1, float radius, int layerMask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            var r = new List<Collider>();
            float len = (point1 - point0).magnitude;
            int n = Math.Max(1, (int)Math.Ceiling(len / Math.Max(radius * 0.5f, 0.05f)));
            foreach (var c in Live(layerMask, queryTriggerInteraction))
            {
                var b = c.bounds;
                for (int i = 0; i <= n; i++)
                    if (b.SqrDistance(Vector3.Lerp(point0, point1, i / (float)n)) <= radius * radius) { r.Add(c); break; }
            }
            return r.ToArray();
        }
        public static bool CheckCapsule(Vector3 start, Vector3 end, float radius, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => OverlapCapsule(start, end, radius, layerMask, queryTriggerInteraction).Length > 0;

        /// <summary>
        /// A rotated box is widened to the axis-aligned box that encloses its eight corners, so it
        /// can report colliders outside the oriented box. Unity tests the oriented box itself.
        /// </summary>
        public static Collider[] OverlapBox(Vector3 center, Vector3 halfExtents, Quaternion orientation, int layerMask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            var box = new Bounds(center, Vector3.zero);
            for (int i = 0; i < 8; i++)
                box.Encapsulate(center + orientation * new Vector3((i & 1) == 0 ? -halfExtents.x : halfExtents.x, (i & 2) == 0 ? -halfExtents.y : halfExtents.y, (i & 4) == 0 ? -halfExtents.z : halfExtents.z));
            var r = new List<Collider>();
            foreach (var c in Live(layerMask, queryTriggerInteraction))
                if (c.bounds.Intersects(box)) r.Add(c);
            return r.ToArray();
        }
        public static Collider[] OverlapBox(Vector3 center, Vector3 halfExtents) => OverlapBox(center, halfExtents, Quaternion.identity);

        static int Fill(Collider[] found, Collider[] results)
        {
            int n = Math.Min(found.Length, results.Length);
            Array.Copy(found, results, n);
            return n;
        }

        // ---- per fixed step: bodies and trigger messages ----
        internal static void Simulate(float dt)
        {
            // A step here only produces OnTriggerEnter, Stay and Exit. OnCollision messages are
            // never sent, unlike Unity.
            foreach (var rb in s_bodies.ToArray())
                if (!rb.m_destroyed) rb.Simulate(dt);

            // Trigger pairs need a Rigidbody on the other collider (a body moving into the trigger);
            // static colliders never report, even against a trigger that has a body of its own.
            var now = new Dictionary<(Collider, Collider), bool>();
            LiveColliders();
            var triggers = new List<Collider>(s_liveTriggers);
            if (triggers.Count > 0)
            {
                var moving = new List<(Collider col, Rigidbody rb, Bounds box)>();
                foreach (var rb in s_bodies)
                    if (!rb.m_destroyed && rb.m_go.activeInHierarchy)
                        foreach (var c in rb.m_go.GetComponentsInChildren<Collider>())
                            if (c.Live && ReferenceEquals(c.attachedRigidbody, rb)) moving.Add((c, rb, c.bounds));
                foreach (var trig in triggers)
                {
                    if (!trig.Live) continue;
                    var trb = trig.attachedRigidbody;
                    var tb = trig.bounds;
                    foreach (var o in moving)
                    {
                        if (ReferenceEquals(o.col, trig) || ReferenceEquals(o.col.m_go, trig.m_go) || ReferenceEquals(o.rb, trb)) continue;
                        if (o.col.m_isTrigger && trb != null && o.col.m_id < trig.m_id) continue;
                        if (!tb.Intersects(o.box)) continue;
                        now[(trig, o.col)] = true;
                    }
                }
            }
            foreach (var pair in now.Keys)
            {
                string msg = s_touching.ContainsKey(pair) ? "OnTriggerStay" : "OnTriggerEnter";
                Send(pair.Item1, pair.Item2, msg);
            }
            foreach (var pair in s_touching.Keys)
                if (!now.ContainsKey(pair) && Object.IsAlive(pair.Item1) && Object.IsAlive(pair.Item2) && pair.Item1.Live && pair.Item2.Live)
                    Send(pair.Item1, pair.Item2, "OnTriggerExit");
            s_touching = now;
        }

        static void Send(Collider a, Collider b, string msg)
        {
            if (EngineLoop.TriggerScope == null) { Deliver(a, b, msg); Deliver(b, a, msg); return; }
            EngineLoop.TriggerScope(a, b, () => { Deliver(a, b, msg); Deliver(b, a, msg); });
        }

        static void Deliver(Collider self, Collider other, string msg)
        {
            if (!Object.IsAlive(self) || !Object.IsAlive(other)) return;
            EngineLoop.SendToBehaviours(self.m_go, msg, other);
            var rb = self.attachedRigidbody;
            if (rb != null && rb.m_go != self.m_go) EngineLoop.SendToBehaviours(rb.m_go, msg, other);
        }
    }

    public struct LayerMask
    {
        static readonly string[] s_names = new string[32];
        int m_Mask;

        /// <summary>
        /// Layer names come from this fixed table, unlike Unity, which reads them from the
        /// project's settings.
        /// </summary>
        static LayerMask()
        {
            string[] defaults =
            {
                "Default", "TransparentFX", "Ignore Raycast", null, "Water", "UI", null, null,
                "effect", "character", "piece", "terrain", "item", "ghost", "character_trigger", "static_solid",
                "piece_nonsolid", "character_ghost", "hitbox", "skybox", "Default_small", "WaterVolume", "weapon", "blocker",
                "pathblocker", "viewblock", "character_net", "character_noenv", "vehicle", "vegetation", "smoke", null
            };
            Array.Copy(defaults, s_names, 32);
        }

        public int value { get => m_Mask; set => m_Mask = value; }
        public static implicit operator int(LayerMask mask) => mask.m_Mask;
        public static implicit operator LayerMask(int intVal) => new LayerMask { m_Mask = intVal };

        public static string LayerToName(int layer) => layer >= 0 && layer < 32 ? s_names[layer] ?? "" : "";
        public static int NameToLayer(string layerName)
        {
            for (int i = 0; i < 32; i++) if (s_names[i] == layerName) return i;
            return -1;
        }
        public static int GetMask(params string[] layerNames)
        {
            int m = 0;
            foreach (var n in layerNames)
            {
                int l = NameToLayer(n);
                if (l >= 0) m |= 1 << l;
            }
            return m;
        }
    }
}
