// Stand-in for the engine's Camera: a view transform with field of view; projects points, renders nothing.
namespace UnityEngine
{
    public class Camera : Behaviour
    {
        public float fieldOfView { get; set; } = 60f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        public bool orthographic { get; set; }
        public float orthographicSize { get; set; } = 5f;
        public float depth { get; set; }
        public int cullingMask { get; set; } = -1;
        public int pixelWidth => Screen.width;
        public int pixelHeight => Screen.height;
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
        public Vector3 WorldToViewportPoint(Vector3 position)
        {
            var s = WorldToScreenPoint(position);
            return new Vector3(s.x / Screen.width, s.y / Screen.height, s.z);
        }
        public Ray ScreenPointToRay(Vector3 pos)
        {
            float h = Screen.height, w = Screen.width;
            float f = 0.5f * h / Mathf.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);
            var dir = new Vector3(pos.x - w * 0.5f, pos.y - h * 0.5f, f);
            return new Ray(transform.position, transform.TransformDirection(dir));
        }
    }
}
