// Stand-in for the Unity engine: Canvas, CanvasGroup, CanvasRenderer, the canvas enums and
// RectTransformUtility. A root canvas in screen space has its RectTransform driven to cover
// the screen (world units are screen pixels, scaled by the CanvasScaler), so world corners of
// any UI rect are screen positions and pointer hit-testing can work on them.
using System;
using UnityEngine.UI;

namespace UnityEngine
{
    public enum RenderMode
    {
        ScreenSpaceOverlay = 0,
        ScreenSpaceCamera = 1,
        WorldSpace = 2
    }

    [Flags]
    public enum AdditionalCanvasShaderChannels
    {
        None = 0,
        TexCoord1 = 1,
        TexCoord2 = 2,
        TexCoord3 = 4,
        Normal = 8,
        Tangent = 16
    }

    [RequireComponent(typeof(RectTransform))]
    public sealed class Canvas : Behaviour
    {
        public delegate void WillRenderCanvases();

        /// <summary>Raised once per frame after LateUpdate, before the (absent) rendering.</summary>
        public static event WillRenderCanvases willRenderCanvases;

        private RenderMode m_RenderMode = RenderMode.ScreenSpaceOverlay;
        private float m_ScaleFactor = 1f;

        public RenderMode renderMode
        {
            get => m_RenderMode;
            set { m_RenderMode = value; StandInLayout(); }
        }

        public int sortingOrder { get; set; }

        public bool overrideSorting { get; set; }

        public bool pixelPerfect { get; set; }

        public AdditionalCanvasShaderChannels additionalShaderChannels { get; set; }

        public Camera worldCamera { get; set; }

        public float planeDistance { get; set; } = 100f;

        /// <summary>A nested canvas uses the scale of its root canvas.</summary>
        public float scaleFactor
        {
            get
            {
                var root = rootCanvas;
                return root == null || root == this ? m_ScaleFactor : root.scaleFactor;
            }
            set
            {
                m_ScaleFactor = Mathf.Max(0.0001f, value);
                StandInLayout();
            }
        }

        /// <summary>True when no parent carries a Canvas.</summary>
        public bool isRootCanvas
        {
            get
            {
                var t = transform;
                var p = t ? t.parent : null;
                return p == null || p.GetComponentInParent<Canvas>(true) == null;
            }
        }

        /// <summary>The topmost canvas above (or at) this one.</summary>
        public Canvas rootCanvas
        {
            get
            {
                Canvas root = this;
                for (var t = transform ? transform.parent : null; t != null; t = t.parent)
                {
                    var c = t.GetComponent<Canvas>();
                    if (c != null) root = c;
                }
                return root;
            }
        }

        public static void ForceUpdateCanvases()
        {
            InternalWillRender();
        }

        /// <summary>
        /// Called by the host once per frame after LateUpdate: sizes the screen-space canvases,
        /// rebuilds dirty graphics, then raises willRenderCanvases.
        /// </summary>
        internal static void InternalWillRender()
        {
            StandInLayoutAll();
            Graphic.StandInRebuildDirty();
            willRenderCanvases?.Invoke();
        }

        /// <summary>Sizes every enabled root canvas to the screen.</summary>
        internal static void StandInLayoutAll()
        {
            foreach (var c in Object.FindObjectsByType<Canvas>(FindObjectsSortMode.None))
                if (c && c.isActiveAndEnabled) c.StandInLayout();
        }

        // A root canvas in screen space covers the screen: size = screen / scale, centred on the
        // screen, one unit = scale pixels. World-space canvases are placed by the game.
        internal void StandInLayout()
        {
            if (!this || !(transform is RectTransform rt) || m_RenderMode == RenderMode.WorldSpace || !isRootCanvas) return;
            var scaler = GetComponent<CanvasScaler>();
            if (scaler != null && scaler.isActiveAndEnabled) m_ScaleFactor = scaler.StandInScale();
            float s = m_ScaleFactor;
            float w = Mathf.Max(1, Screen.width), h = Mathf.Max(1, Screen.height);
            Set(rt.anchorMin, Vector2.zero, v => rt.anchorMin = v);
            Set(rt.anchorMax, Vector2.zero, v => rt.anchorMax = v);
            Set(rt.pivot, new Vector2(0.5f, 0.5f), v => rt.pivot = v);
            Set(rt.sizeDelta, new Vector2(w / s, h / s), v => rt.sizeDelta = v);
            if (rt.rotation != Quaternion.identity) rt.rotation = Quaternion.identity;
            var parentScale = rt.parent != null ? rt.parent.lossyScale : Vector3.one;
            var local = new Vector3(s / NonZero(parentScale.x), s / NonZero(parentScale.y), s / NonZero(parentScale.z));
            if ((rt.localScale - local).sqrMagnitude > 1e-12f) rt.localScale = local;
            var centre = new Vector3(w * 0.5f, h * 0.5f, 0f);
            if ((rt.position - centre).sqrMagnitude > 1e-8f) rt.position = centre;
        }

        private static float NonZero(float v) => Mathf.Abs(v) < 1e-6f ? 1f : v;

        // Writes only on change, so an idle layout does not touch the transforms.
        private static void Set(Vector2 current, Vector2 wanted, Action<Vector2> write)
        {
            if ((current - wanted).sqrMagnitude > 1e-10f) write(wanted);
        }
    }

    /// <summary>Alpha, interactability and raycast blocking for a UI subtree.</summary>
    public sealed class CanvasGroup : Behaviour
    {
        public float alpha { get; set; } = 1f;

        public bool interactable { get; set; } = true;

        public bool blocksRaycasts { get; set; } = true;

        public bool ignoreParentGroups { get; set; }
    }

    /// <summary>Holds a UI graphic's geometry for drawing; nothing is drawn in the stand-in.</summary>
    public sealed class CanvasRenderer : Component
    {
    }

    public static class RectTransformUtility
    {
        /// <summary>
        /// Converts a screen point (pixels, origin bottom-left) into the rect's local space.
        /// Screen-space canvases need no camera; world-space ones are projected with cam (or
        /// the canvas camera, or the main camera).
        /// </summary>
        public static bool ScreenPointToLocalPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam,
            out Vector2 localPoint)
        {
            localPoint = Vector2.zero;
            if (!StandInToRect(rect, screenPoint, cam, out float a, out float b)) return false;
            var r = rect.rect;
            localPoint = new Vector2(r.xMin + a * r.width, r.yMin + b * r.height);
            return true;
        }

        public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint, Camera cam)
        {
            return StandInToRect(rect, screenPoint, cam, out float a, out float b)
                   && a >= 0f && a <= 1f && b >= 0f && b <= 1f;
        }

        /// <summary>The rect's four corners in screen pixels (bottom-left, top-left, top-right, bottom-right).</summary>
        internal static void StandInScreenCorners(RectTransform rect, Camera cam, Vector3[] corners)
        {
            rect.GetWorldCorners(corners);
            var canvas = rect.GetComponentInParent<Canvas>(true);
            var root = canvas ? canvas.rootCanvas : null;
            if (root == null || root.renderMode != RenderMode.WorldSpace) return;
            var c = cam ? cam : root.worldCamera ? root.worldCamera : Camera.main;
            if (!c) return;
            for (int i = 0; i < 4; i++) corners[i] = c.WorldToScreenPoint(corners[i]);
        }

        // Solves screenPoint = c0 + a * (c3 - c0) + b * (c1 - c0) over the rect's projected
        // corners, so (a, b) are the fractions across its width and height.
        internal static bool StandInToRect(RectTransform rect, Vector2 screenPoint, Camera cam, out float a, out float b)
        {
            Canvas.StandInLayoutAll();
            return StandInToRectNoLayout(rect, screenPoint, cam, out a, out b);
        }

        // As StandInToRect, for callers that have already laid out the canvases.
        internal static bool StandInToRectNoLayout(RectTransform rect, Vector2 screenPoint, Camera cam, out float a, out float b)
        {
            a = b = 0f;
            if (rect == null) return false;
            var corners = new Vector3[4];
            StandInScreenCorners(rect, cam, corners);
            float ux = corners[3].x - corners[0].x, uy = corners[3].y - corners[0].y;
            float vx = corners[1].x - corners[0].x, vy = corners[1].y - corners[0].y;
            float det = ux * vy - uy * vx;
            if (Mathf.Abs(det) < 1e-12f) return false;
            float px = screenPoint.x - corners[0].x, py = screenPoint.y - corners[0].y;
            a = (px * vy - py * vx) / det;
            b = (ux * py - uy * px) / det;
            return true;
        }
    }
}
