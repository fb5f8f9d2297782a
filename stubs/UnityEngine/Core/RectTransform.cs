// Stand-in for the Unity engine: RectTransform, the UI layout transform. Its state is the anchor
// box (anchorMin/anchorMax in the parent's rect), the pivot, sizeDelta and anchoredPosition; its
// rect and its local position are derived from them and from the parent's rect on every read,
// the way the engine's layout defines them.
using UnityEngine.StandIn;

namespace UnityEngine
{
    public sealed class RectTransform : Transform
    {
        Vector2 m_AnchorMin = new Vector2(0.5f, 0.5f);
        Vector2 m_AnchorMax = new Vector2(0.5f, 0.5f);
        Vector2 m_Pivot = new Vector2(0.5f, 0.5f);
        Vector2 m_SizeDelta = new Vector2(100f, 100f);
        Vector2 m_AnchoredPosition;
        float m_LocalZ;

        internal RectTransform()
        {
        }

        public Vector2 anchorMin
        {
            get => m_AnchorMin;
            set => m_AnchorMin = value;
        }

        public Vector2 anchorMax
        {
            get => m_AnchorMax;
            set => m_AnchorMax = value;
        }

        public Vector2 pivot
        {
            get => m_Pivot;
            set => m_Pivot = value;
        }

        public Vector2 sizeDelta
        {
            get => m_SizeDelta;
            set => m_SizeDelta = value;
        }

        public Vector2 anchoredPosition
        {
            get => m_AnchoredPosition;
            set => m_AnchoredPosition = value;
        }

        /// <summary>The lower-left corner relative to the anchors.</summary>
        public Vector2 offsetMin
        {
            get => new Vector2(m_AnchoredPosition.x - m_SizeDelta.x * m_Pivot.x,
                m_AnchoredPosition.y - m_SizeDelta.y * m_Pivot.y);
            set
            {
                var cur = offsetMin;
                float dx = value.x - cur.x, dy = value.y - cur.y;
                m_SizeDelta = new Vector2(m_SizeDelta.x - dx, m_SizeDelta.y - dy);
                m_AnchoredPosition = new Vector2(m_AnchoredPosition.x + dx * (1f - m_Pivot.x),
                    m_AnchoredPosition.y + dy * (1f - m_Pivot.y));
            }
        }

        /// <summary>The upper-right corner relative to the anchors.</summary>
        public Vector2 offsetMax
        {
            get => new Vector2(m_AnchoredPosition.x + m_SizeDelta.x * (1f - m_Pivot.x),
                m_AnchoredPosition.y + m_SizeDelta.y * (1f - m_Pivot.y));
            set
            {
                var cur = offsetMax;
                float dx = value.x - cur.x, dy = value.y - cur.y;
                m_SizeDelta = new Vector2(m_SizeDelta.x + dx, m_SizeDelta.y + dy);
                m_AnchoredPosition = new Vector2(m_AnchoredPosition.x + dx * m_Pivot.x,
                    m_AnchoredPosition.y + dy * m_Pivot.y);
            }
        }

        /// <summary>The rectangle in local space: the pivot sits at the origin.</summary>
        public Rect rect
        {
            get
            {
                var ps = ParentSize();
                float w = (m_AnchorMax.x - m_AnchorMin.x) * ps.x + m_SizeDelta.x;
                float h = (m_AnchorMax.y - m_AnchorMin.y) * ps.y + m_SizeDelta.y;
                return new Rect(-m_Pivot.x * w, -m_Pivot.y * h, w, h);
            }
        }

        /// <summary>Corners in local space: bottom-left, top-left, top-right, bottom-right.</summary>
        internal void GetLocalCorners(Vector3[] fourCornersArray)
        {
            if (fourCornersArray == null || fourCornersArray.Length < 4)
            {
                Debug.LogError("GetLocalCorners needs an array of at least 4 elements.");
                return;
            }
            var r = rect;
            fourCornersArray[0] = new Vector3(r.xMin, r.yMin, 0f);
            fourCornersArray[1] = new Vector3(r.xMin, r.yMax, 0f);
            fourCornersArray[2] = new Vector3(r.xMax, r.yMax, 0f);
            fourCornersArray[3] = new Vector3(r.xMax, r.yMin, 0f);
        }

        /// <summary>Corners in world space, in the order of GetLocalCorners.</summary>
        public void GetWorldCorners(Vector3[] fourCornersArray)
        {
            GetLocalCorners(fourCornersArray);
            if (fourCornersArray == null || fourCornersArray.Length < 4) return;
            for (int i = 0; i < 4; i++) fourCornersArray[i] = TransformPoint(fourCornersArray[i]);
        }

        // ---- layout ------------------------------------------------------------------------------

        Vector2 ParentSize()
        {
            if (m_Parent is RectTransform p)
            {
                var r = p.rect;
                return new Vector2(r.width, r.height);
            }
            return new Vector2(0f, 0f);
        }

        // The point of the parent's rect that anchoredPosition is measured from: the anchor box
        // interpolated by the pivot.
        Vector2 ReferencePoint()
        {
            float px = 0f, py = 0f, pw = 0f, ph = 0f;
            if (m_Parent is RectTransform p)
            {
                var r = p.rect;
                px = r.x;
                py = r.y;
                pw = r.width;
                ph = r.height;
            }
            float minX = px + m_AnchorMin.x * pw, maxX = px + m_AnchorMax.x * pw;
            float minY = py + m_AnchorMin.y * ph, maxY = py + m_AnchorMax.y * ph;
            return new Vector2(minX + (maxX - minX) * m_Pivot.x, minY + (maxY - minY) * m_Pivot.y);
        }

        // Instantiate copies the layout state as it is, before the clone has a parent.
        internal void CopyLayoutFrom(RectTransform src)
        {
            m_AnchorMin = src.m_AnchorMin;
            m_AnchorMax = src.m_AnchorMax;
            m_Pivot = src.m_Pivot;
            m_SizeDelta = src.m_SizeDelta;
            m_AnchoredPosition = src.m_AnchoredPosition;
            m_LocalZ = src.m_LocalZ;
        }

        internal override Vector3 GetLocalPosition()
        {
            var r = ReferencePoint();
            return new Vector3(r.x + m_AnchoredPosition.x, r.y + m_AnchoredPosition.y, m_LocalZ);
        }

        internal override void SetLocalPosition(Vector3 value)
        {
            var r = ReferencePoint();
            m_AnchoredPosition = new Vector2(value.x - r.x, value.y - r.y);
            m_LocalZ = value.z;
        }
    }
}
