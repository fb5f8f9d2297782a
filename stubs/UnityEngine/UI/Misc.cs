// Stand-in for the Unity engine: uGUI components that only hold settings in a headless run
// (ScrollRect, CanvasScaler, GraphicRaycaster, RectMask2D, Shadow, Outline). CanvasScaler's
// scale is applied by Canvas; RectMask2D clips pointer hit-testing; GraphicRaycaster makes its
// canvas hittable.
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    public class ScrollRect : UIBehaviour
    {
        public enum MovementType
        {
            Unrestricted = 0,
            Elastic = 1,
            Clamped = 2
        }

        public RectTransform content { get; set; }

        public RectTransform viewport { get; set; }

        public bool horizontal { get; set; } = true;

        public bool vertical { get; set; } = true;

        public MovementType movementType { get; set; } = MovementType.Elastic;

        public float scrollSensitivity { get; set; } = 1f;

        /// <summary>
        /// 0 shows the bottom of the content, 1 the top; 1 when the content fits the view.
        /// Setting it moves the content.
        /// </summary>
        public float verticalNormalizedPosition
        {
            get
            {
                if (!Measure(out float viewMin, out float viewH, out float contentMin, out float contentH)) return 1f;
                if (contentH <= viewH) return viewMin > contentMin ? 1f : 0f;
                return (viewMin - contentMin) / (contentH - viewH);
            }
            set
            {
                if (!Measure(out float viewMin, out float viewH, out float contentMin, out float contentH)) return;
                float wanted = viewMin - value * (contentH - viewH);
                float delta = wanted - contentMin;
                if (Mathf.Abs(delta) < 1e-4f) return;
                var p = content.anchoredPosition;
                content.anchoredPosition = new Vector2(p.x, p.y + delta);
            }
        }

        // Bottom and height of the view and the content in the content's parent space.
        private bool Measure(out float viewMin, out float viewH, out float contentMin, out float contentH)
        {
            viewMin = viewH = contentMin = contentH = 0f;
            var view = viewport ? viewport : transform as RectTransform;
            if (!content || !view) return false;
            var space = content.parent;
            var corners = new Vector3[4];
            view.GetWorldCorners(corners);
            float v0 = Local(space, corners[0]), v1 = Local(space, corners[1]);
            content.GetWorldCorners(corners);
            float c0 = Local(space, corners[0]), c1 = Local(space, corners[1]);
            viewMin = Mathf.Min(v0, v1);
            viewH = Mathf.Abs(v1 - v0);
            contentMin = Mathf.Min(c0, c1);
            contentH = Mathf.Abs(c1 - c0);
            return true;
        }

        private static float Local(Transform space, Vector3 world) => space ? space.InverseTransformPoint(world).y : world.y;
    }

    public class CanvasScaler : UIBehaviour
    {
        public enum ScaleMode
        {
            ConstantPixelSize = 0,
            ScaleWithScreenSize = 1,
            ConstantPhysicalSize = 2
        }

        private ScaleMode m_Mode = ScaleMode.ConstantPixelSize;
        private Vector2 m_Reference = new Vector2(800f, 600f);
        private float m_Match;

        public ScaleMode uiScaleMode
        {
            get => m_Mode;
            set { m_Mode = value; Apply(); }
        }

        public Vector2 referenceResolution
        {
            get => m_Reference;
            set { m_Reference = value; Apply(); }
        }

        public float matchWidthOrHeight
        {
            get => m_Match;
            set { m_Match = value; Apply(); }
        }

        protected override void OnEnable()
        {
            base.OnEnable();
            Apply();
        }

        protected override void OnDisable()
        {
            base.OnDisable();
            var c = GetComponent<Canvas>();
            if (c) c.scaleFactor = 1f;
        }

        private void Apply()
        {
            var c = GetComponent<Canvas>();
            if (c && isActiveAndEnabled) c.StandInLayout();
        }

        /// <summary>
        /// The canvas scale: with ScaleWithScreenSize the width and height ratios to the reference
        /// are blended in log space by matchWidthOrHeight (0 = width, 1 = height).
        /// </summary>
        internal float StandInScale()
        {
            // ConstantPhysicalSize gives 1 in this stub, unlike Unity, which scales by the
            // screen's DPI against a physical unit; ConstantPixelSize also gives 1 here, where
            // Unity uses the scaler's own scale factor setting.
            if (m_Mode != ScaleMode.ScaleWithScreenSize) return 1f;
            float w = Mathf.Max(1, Screen.width), h = Mathf.Max(1, Screen.height);
            float rw = Mathf.Max(1e-3f, m_Reference.x), rh = Mathf.Max(1e-3f, m_Reference.y);
            float logW = Mathf.Log(w / rw, 2f), logH = Mathf.Log(h / rh, 2f);
            return Mathf.Pow(2f, Mathf.Lerp(logW, logH, m_Match));
        }
    }

    public class GraphicRaycaster : UIBehaviour
    {
    }

    public class RectMask2D : UIBehaviour
    {
    }

    /// <summary>
    /// In this stub Shadow and Outline only hold their settings; unlike Unity, where they modify
    /// the graphic's mesh to draw offset copies of it, nothing is drawn.
    /// </summary>
    public class Shadow : UIBehaviour
    {
        public Color effectColor { get; set; } = new Color(0f, 0f, 0f, 0.5f);

        public Vector2 effectDistance { get; set; } = new Vector2(1f, -1f);

        public bool useGraphicAlpha { get; set; } = true;
    }

    public class Outline : Shadow
    {
    }
}
