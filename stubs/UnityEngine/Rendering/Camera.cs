// Stand-in for the Unity engine: Camera. Nothing is drawn; the camera keeps its settings and
// does the projection maths (world <-> screen) from its transform, field of view, aspect and
// clip planes, which the game uses to place name plates, balloons and markers on screen.

using System.Collections.Generic;

namespace UnityEngine
{
    public class Camera : Behaviour
    {
        float fov = 60f;
        float aspectOverride = -1f;

        public float fieldOfView
        {
            get => fov;
            set => fov = Mathf.Clamp(value, 1e-5f, 179f);
        }

        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        public float depth { get; set; }
        public bool orthographic { get; set; }
        public float orthographicSize { get; set; } = 5f;
        public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;
        public Color backgroundColor { get; set; } = new Color(0.19215687f, 0.3019608f, 0.4745098f, 0f);
        public int cullingMask { get; set; } = -1;
        public bool allowHDR { get; set; } = true;
        public bool allowMSAA { get; set; } = true;
        public bool useOcclusionCulling { get; set; } = true;
        public DepthTextureMode depthTextureMode { get; set; }
        public TransparencySortMode transparencySortMode { get; set; }
        public RenderTexture targetTexture { get; set; }

        /// <summary>Normalized viewport rectangle; the pixel size follows from it.</summary>
        public Rect rect { get; set; } = new Rect(0f, 0f, 1f, 1f);

        public int pixelWidth => targetTexture != null
            ? Mathf.Max(1, Mathf.RoundToInt(targetTexture.width * rect.width))
            : Mathf.Max(1, Mathf.RoundToInt(Screen.width * rect.width));

        public int pixelHeight => targetTexture != null
            ? Mathf.Max(1, Mathf.RoundToInt(targetTexture.height * rect.height))
            : Mathf.Max(1, Mathf.RoundToInt(Screen.height * rect.height));

        /// <summary>Width over height of the pixel rectangle unless a value was set.</summary>
        public float aspect
        {
            get => aspectOverride > 0f ? aspectOverride : (float)pixelWidth / pixelHeight;
            set => aspectOverride = value;
        }

        /// <summary>The first enabled camera tagged "MainCamera", as the engine documents it.</summary>
        public static Camera main
        {
            get
            {
                foreach (var c in Object.FindObjectsByType<Camera>(FindObjectsSortMode.None))
                {
                    if (c != null && c.isActiveAndEnabled && c.gameObject.tag == "MainCamera")
                        return c;
                }
                return null;
            }
        }

        /// <summary>Every enabled camera on an active object.</summary>
        public static Camera[] allCameras
        {
            get
            {
                var list = new List<Camera>();
                foreach (var c in Object.FindObjectsByType<Camera>(FindObjectsSortMode.None))
                {
                    if (c != null && c.isActiveAndEnabled)
                        list.Add(c);
                }
                return list.ToArray();
            }
        }

        /// <summary>Nothing is drawn in the stand-in.</summary>
        public void Render()
        {
        }

        // Camera space in the engine looks down -Z; these helpers work in a "view" space that
        // looks down +Z (x right, y up, z = depth along the camera's forward axis).
        Vector3 ToView(Vector3 world)
        {
            var t = transform;
            return Quaternion.Inverse(t.rotation) * (world - t.position);
        }

        Vector3 FromView(Vector3 view)
        {
            var t = transform;
            return t.position + t.rotation * view;
        }

        float HalfHeightAt(float depthAlong)
        {
            return orthographic ? orthographicSize : depthAlong * Mathf.Tan(fov * 0.5f * Mathf.Deg2Rad);
        }

        /// <summary>Viewport point (0..1 across the camera rect); z is the depth in world units.</summary>
        public Vector3 WorldToViewportPoint(Vector3 position)
        {
            var v = ToView(position);
            // A perspective point divides by its depth; exactly 0 gives infinities, as the
            // engine's projection does.
            float halfH = orthographic ? orthographicSize : v.z * Mathf.Tan(fov * 0.5f * Mathf.Deg2Rad);
            float halfW = halfH * aspect;
            return new Vector3(v.x / halfW * 0.5f + 0.5f, v.y / halfH * 0.5f + 0.5f, v.z);
        }

        /// <summary>Screen point in pixels (origin bottom-left); z is the depth in world units.</summary>
        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            var vp = WorldToViewportPoint(position);
            return ViewportToPixels(vp);
        }

        Vector3 ViewportToPixels(Vector3 vp)
        {
            float baseW = targetTexture != null ? targetTexture.width : Screen.width;
            float baseH = targetTexture != null ? targetTexture.height : Screen.height;
            var r = rect;
            return new Vector3(r.x * baseW + vp.x * pixelWidth, r.y * baseH + vp.y * pixelHeight, vp.z);
        }

        Vector3 PixelsToViewport(Vector3 sp)
        {
            float baseW = targetTexture != null ? targetTexture.width : Screen.width;
            float baseH = targetTexture != null ? targetTexture.height : Screen.height;
            var r = rect;
            return new Vector3((sp.x - r.x * baseW) / pixelWidth, (sp.y - r.y * baseH) / pixelHeight, sp.z);
        }

        /// <summary>The world point at viewport (x, y) and depth z in front of the camera.</summary>
        public Vector3 ViewportToWorldPoint(Vector3 position)
        {
            float halfH = HalfHeightAt(position.z);
            float halfW = halfH * aspect;
            var view = new Vector3((position.x - 0.5f) * 2f * halfW, (position.y - 0.5f) * 2f * halfH, position.z);
            return FromView(view);
        }

        public Vector3 ScreenToWorldPoint(Vector3 position)
        {
            return ViewportToWorldPoint(PixelsToViewport(position));
        }

        /// <summary>A ray from the near plane through the screen point.</summary>
        public Ray ScreenPointToRay(Vector3 pos)
        {
            var vp = PixelsToViewport(pos);
            var near = ViewportToWorldPoint(new Vector3(vp.x, vp.y, nearClipPlane));
            var far = ViewportToWorldPoint(new Vector3(vp.x, vp.y, nearClipPlane + 1f));
            return new Ray(near, (far - near).normalized);
        }

        /// <summary>World to camera space, in the engine's convention (camera looks down -Z).</summary>
        public Matrix4x4 worldToCameraMatrix
        {
            get
            {
                var t = transform;
                var m = Matrix4x4.TRS(t.position, t.rotation, Vector3.one).inverse;
                // Flip the third row so the camera looks down -Z.
                m.m20 = -m.m20;
                m.m21 = -m.m21;
                m.m22 = -m.m22;
                m.m23 = -m.m23;
                return m;
            }
        }

        /// <summary>The OpenGL-style projection matrix from the camera's settings.</summary>
        public Matrix4x4 projectionMatrix
        {
            get
            {
                var m = new Matrix4x4();
                float n = nearClipPlane, f = farClipPlane;
                if (orthographic)
                {
                    float h = orthographicSize, w = h * aspect;
                    m.m00 = 1f / w;
                    m.m11 = 1f / h;
                    m.m22 = -2f / (f - n);
                    m.m23 = -(f + n) / (f - n);
                    m.m33 = 1f;
                }
                else
                {
                    float cot = 1f / Mathf.Tan(fov * 0.5f * Mathf.Deg2Rad);
                    m.m00 = cot / aspect;
                    m.m11 = cot;
                    m.m22 = -(f + n) / (f - n);
                    m.m23 = -2f * f * n / (f - n);
                    m.m32 = -1f;
                }
                return m;
            }
        }
    }
}
