// Stand-in for the engine's LineRenderer and TrailRenderer: points, widths and colours held in memory.
using System;

namespace UnityEngine
{
    public enum LineAlignment { View, TransformZ }

    public class LineRenderer : Renderer
    {
        Vector3[] m_positions = new Vector3[2];

        public int positionCount
        {
            get => m_positions.Length;
            set { var n = new Vector3[Math.Max(0, value)]; Array.Copy(m_positions, n, Math.Min(n.Length, m_positions.Length)); m_positions = n; }
        }
        public void SetPosition(int index, Vector3 position) => m_positions[index] = position;
        public Vector3 GetPosition(int index) => m_positions[index];

        // A line's bounds cover its points: as they are in world space, else through its transform.
        public override Bounds bounds
        {
            get
            {
                if (m_positions.Length == 0) return base.bounds;
                Matrix4x4 m = transform.localToWorldMatrix;
                Bounds b = new Bounds(useWorldSpace ? m_positions[0] : m.MultiplyPoint3x4(m_positions[0]), Vector3.zero);
                foreach (Vector3 p in m_positions) b.Encapsulate(useWorldSpace ? p : m.MultiplyPoint3x4(p));
                return b;
            }
        }

        public float startWidth { get; set; } = 1f;
        public float endWidth { get; set; } = 1f;
        public float widthMultiplier { get; set; } = 1f;
        public AnimationCurve widthCurve { get; set; } = new AnimationCurve(new Keyframe(0f, 1f));
        public Color startColor { get; set; } = Color.white;
        public Color endColor { get; set; } = Color.white;
        public bool useWorldSpace { get; set; } = true;
        public bool loop { get; set; }
        public LineAlignment alignment { get; set; }
        public Vector2 textureScale { get; set; } = Vector2.one;
    }

    public class TrailRenderer : Renderer
    {
        public float time { get; set; } = 5f;
        public float startWidth { get; set; } = 1f;
        public float endWidth { get; set; } = 1f;
        public float widthMultiplier { get; set; } = 1f;
        public Color startColor { get; set; } = Color.white;
        public Color endColor { get; set; } = Color.white;
        public bool emitting { get; set; } = true;
        /// <summary>
        /// Clear does nothing in this stub, while Unity's TrailRenderer.Clear removes every point
        /// the trail has built up so far.
        /// </summary>
        public void Clear() { }
    }
}
