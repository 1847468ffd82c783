// Stand-in for the engine's RectTransform and RectTransformUtility: anchors, pivot and size kept with the engine's rect maths.
namespace UnityEngine
{
    public sealed class RectTransform : Transform
    {
        Vector2 m_anchorMin = new Vector2(0.5f, 0.5f), m_anchorMax = new Vector2(0.5f, 0.5f);
        Vector2 m_sizeDelta = new Vector2(100f, 100f), m_pivot = new Vector2(0.5f, 0.5f);

        RectTransform() { }

        Vector2 ParentSize => m_parent is RectTransform p ? p.rect.size : Vector2.zero;

        // The point in the parent's space that anchoredPosition is measured from.
        Vector2 AnchorRef
        {
            get
            {
                if (!(m_parent is RectTransform p)) return Vector2.zero;
                Rect pr = p.rect;
                return pr.min + new Vector2(
                    pr.width * Mathf.LerpUnclamped(m_anchorMin.x, m_anchorMax.x, m_pivot.x),
                    pr.height * Mathf.LerpUnclamped(m_anchorMin.y, m_anchorMax.y, m_pivot.y));
            }
        }

        // anchoredPosition is kept through localPosition, as the engine does; changing anchors or pivot keeps it.
        public Vector2 anchoredPosition
        {
            get { Vector2 r = AnchorRef; return new Vector2(m_localPosition.x - r.x, m_localPosition.y - r.y); }
            set { Vector2 r = AnchorRef; m_localPosition = new Vector3(r.x + value.x, r.y + value.y, m_localPosition.z); }
        }
        public Vector2 anchorMin { get => m_anchorMin; set { Vector2 a = anchoredPosition; m_anchorMin = value; anchoredPosition = a; } }
        public Vector2 anchorMax { get => m_anchorMax; set { Vector2 a = anchoredPosition; m_anchorMax = value; anchoredPosition = a; } }
        public Vector2 pivot { get => m_pivot; set { Vector2 a = anchoredPosition; m_pivot = value; anchoredPosition = a; } }
        public Vector2 sizeDelta { get => m_sizeDelta; set => m_sizeDelta = value; }

        public Rect rect
        {
            get
            {
                Vector2 ps = ParentSize;
                Vector2 size = new Vector2(ps.x * (m_anchorMax.x - m_anchorMin.x) + m_sizeDelta.x, ps.y * (m_anchorMax.y - m_anchorMin.y) + m_sizeDelta.y);
                return new Rect(-m_pivot.x * size.x, -m_pivot.y * size.y, size.x, size.y);
            }
        }

        public Vector2 offsetMin
        {
            get => anchoredPosition - Vector2.Scale(m_sizeDelta, m_pivot);
            set
            {
                Vector2 offset = value - (anchoredPosition - Vector2.Scale(m_sizeDelta, m_pivot));
                m_sizeDelta -= offset;
                anchoredPosition += Vector2.Scale(offset, Vector2.one - m_pivot);
            }
        }
        public Vector2 offsetMax
        {
            get => anchoredPosition + Vector2.Scale(m_sizeDelta, Vector2.one - m_pivot);
            set
            {
                Vector2 offset = value - (anchoredPosition + Vector2.Scale(m_sizeDelta, Vector2.one - m_pivot));
                m_sizeDelta += offset;
                anchoredPosition += Vector2.Scale(offset, m_pivot);
            }
        }

        void GetLocalCorners(Vector3[] fourCornersArray)
        {
            Rect r = rect;
            fourCornersArray[0] = new Vector3(r.xMin, r.yMin, 0f);
            fourCornersArray[1] = new Vector3(r.xMin, r.yMax, 0f);
            fourCornersArray[2] = new Vector3(r.xMax, r.yMax, 0f);
            fourCornersArray[3] = new Vector3(r.xMax, r.yMin, 0f);
        }
        /// <summary>
        /// An array that is null or shorter than four throws here. Unity instead logs an error and
        /// returns without filling it.
        /// </summary>
        public void GetWorldCorners(Vector3[] fourCornersArray)
        {
            GetLocalCorners(fourCornersArray);
            Matrix4x4 m = localToWorldMatrix;
            for (int i = 0; i < 4; i++) fourCornersArray[i] = m.MultiplyPoint3x4(fourCornersArray[i]);
        }
    }

    public static class RectTransformUtility
    {
        /// <summary>
        /// The cam argument is ignored: the screen point is always treated as a world position in
        /// the rect's z plane, and the method always returns true. Unity projects through the given
        /// camera and returns false when the ray misses the rect's plane.
        /// </summary>
        public static bool ScreenPointToLocalPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector2 localPoint)
        {
            // Overlay canvases: screen space is world space in the rect's plane.
            Vector3 lp = rect.InverseTransformPoint(new Vector3(screenPoint.x, screenPoint.y, rect.position.z));
            localPoint = new Vector2(lp.x, lp.y);
            return true;
        }
    }
}
