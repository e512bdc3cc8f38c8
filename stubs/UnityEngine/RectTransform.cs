// Plain stand-in for Unity's UnityEngine.RectTransform and RectTransformUtility: anchors, pivot,
// sizeDelta and anchoredPosition, with rect and local position worked out from the parent's rect.
// Only what the plugin and the other stand-ins call.
namespace UnityEngine
{
    /// <summary>
    /// Works out a UI rect in its parent's space. The size is the anchors' span of the parent's
    /// rect plus sizeDelta, and rect places the pivot at the origin. The local position is the
    /// anchor point, blended between the anchors by the pivot, plus anchoredPosition, so setting a
    /// position writes anchoredPosition back. With no RectTransform parent, the parent rect is
    /// empty and the size is just sizeDelta. The bounds helper maps all four corners of each active
    /// rect into root's space.
    /// </summary>
    public sealed class RectTransform : Transform
    {
        public enum Axis
        {
            Horizontal,
            Vertical
        }

        internal Vector2 m_anchorMin = new Vector2(0.5f, 0.5f);
        internal Vector2 m_anchorMax = new Vector2(0.5f, 0.5f);
        internal Vector2 m_pivot = new Vector2(0.5f, 0.5f);
        internal Vector2 m_anchoredPosition;
        internal Vector2 m_sizeDelta = new Vector2(100f, 100f);

        public Vector2 anchorMin
        {
            get => m_anchorMin;
            set => m_anchorMin = value;
        }

        public Vector2 anchorMax
        {
            get => m_anchorMax;
            set => m_anchorMax = value;
        }

        public Vector2 pivot
        {
            get => m_pivot;
            set => m_pivot = value;
        }

        public Vector2 anchoredPosition
        {
            get => m_anchoredPosition;
            set => m_anchoredPosition = value;
        }

        public Vector2 sizeDelta
        {
            get => m_sizeDelta;
            set => m_sizeDelta = value;
        }

        // In local space: the size is the anchors' share of the parent rect plus sizeDelta,
        // placed so that the pivot sits at the origin.
        public Rect rect
        {
            get
            {
                Vector2 size = Size;
                return new Rect(-m_pivot.x * size.x, -m_pivot.y * size.y, size.x, size.y);
            }
        }

        public void SetSizeWithCurrentAnchors(Axis axis, float size)
        {
            Vector2 parent = ParentRect.size;
            if (axis == Axis.Horizontal)
            {
                m_sizeDelta.x = size - (m_anchorMax.x - m_anchorMin.x) * parent.x;
            }
            else
            {
                m_sizeDelta.y = size - (m_anchorMax.y - m_anchorMin.y) * parent.y;
            }
        }

        private Rect ParentRect => m_parent is RectTransform p ? p.rect : default;

        private Vector2 Size => Vector2.Scale(m_anchorMax - m_anchorMin, ParentRect.size) + m_sizeDelta;

        // The point in the parent's rect that anchoredPosition is measured from.
        private Vector2 AnchorReference
        {
            get
            {
                Rect p = ParentRect;
                var low = new Vector2(p.xMin + m_anchorMin.x * p.width, p.yMin + m_anchorMin.y * p.height);
                var high = new Vector2(p.xMin + m_anchorMax.x * p.width, p.yMin + m_anchorMax.y * p.height);
                return low + Vector2.Scale(high - low, m_pivot);
            }
        }

        internal override Vector3 GetLocalPosition()
        {
            Vector2 at = AnchorReference + m_anchoredPosition;
            return new Vector3(at.x, at.y, m_localPosition.z);
        }

        internal override void SetLocalPosition(Vector3 value)
        {
            m_anchoredPosition = (Vector2)value - AnchorReference;
            m_localPosition.z = value.z;
        }
    }

    public static class RectTransformUtility
    {
        // Bounds, in root's local space, of the rects of child and its active descendants.
        public static Bounds CalculateRelativeRectTransformBounds(Transform root, Transform child)
        {
            RectTransform[] rects = child.gameObject.GetComponentsInChildren<RectTransform>(false);
            if (rects.Length == 0)
            {
                return default;
            }
            var min = new Vector3(float.MaxValue, float.MaxValue, float.MaxValue);
            var max = new Vector3(float.MinValue, float.MinValue, float.MinValue);
            foreach (RectTransform rt in rects)
            {
                Rect r = rt.rect;
                for (int corner = 0; corner < 4; corner++)
                {
                    var local = new Vector3(corner < 2 ? r.xMin : r.xMax, corner % 2 == 0 ? r.yMin : r.yMax, 0f);
                    Vector3 p = root.InverseTransformPoint(rt.TransformPoint(local));
                    min = new Vector3(Mathf.Min(min.x, p.x), Mathf.Min(min.y, p.y), Mathf.Min(min.z, p.z));
                    max = new Vector3(Mathf.Max(max.x, p.x), Mathf.Max(max.y, p.y), Mathf.Max(max.z, p.z));
                }
            }
            return Bounds.FromMinMax(min, max);
        }
    }
}
