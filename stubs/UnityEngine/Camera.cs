// Stand-in for the engine's Camera: a view transform with field of view; projects points, renders nothing.
namespace UnityEngine
{
    public class Camera : Behaviour
    {
        public float fieldOfView { get; set; } = 60f;
        public float depth { get; set; }
        /// <summary>
        /// Fixed at 16:9 until set, unlike Unity, where aspect follows the screen or target
        /// texture's width over height by default.
        /// </summary>
        public float aspect { get; set; } = 16f / 9f;

        static Camera s_main;

        // The first enabled camera tagged "MainCamera" on an active object.
        public static Camera main
        {
            get
            {
                if (s_main != null && s_main.enabled && s_main.gameObject.activeInHierarchy && s_main.CompareTag("MainCamera")) return s_main;
                s_main = null;
                foreach (var go in EngineLoop.AllGameObjects())
                    if (go.CompareTag("MainCamera") && go.activeInHierarchy)
                    {
                        var c = go.GetComponent<Camera>();
                        if (c != null && c.enabled) return s_main = c;
                    }
                return null;
            }
        }

        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            var local = transform.InverseTransformDirection(position - transform.position);
            float h = Screen.height, w = Screen.width;
            if (Mathf.Abs(local.z) < 1e-6f) return new Vector3(w * 0.5f, h * 0.5f, local.z);
            float f = 0.5f * h / Mathf.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);
            return new Vector3(w * 0.5f + local.x / local.z * f, h * 0.5f + local.y / local.z * f, local.z);
        }
    }
}
