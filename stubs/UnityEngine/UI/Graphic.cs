// Stand-in for the Unity engine: uGUI graphics (Graphic, MaskableGraphic, Image, RawImage) and
// VertexHelper. Graphics keep their state; a graphic marked dirty has its mesh rebuilt through
// OnPopulateMesh once per frame (at Canvas.willRenderCanvases time), and the resulting
// geometry is kept but never drawn.
using System.Collections.Generic;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    [RequireComponent(typeof(RectTransform))]
    [RequireComponent(typeof(CanvasRenderer))]
    public abstract class Graphic : UIBehaviour
    {
        protected static Texture2D s_WhiteTexture;

        private static Material s_DefaultUI;
        private static bool s_DefaultUIMade;

        // Graphics waiting for a mesh or material rebuild, in the order they were marked.
        private static readonly List<Graphic> s_Dirty = new List<Graphic>();

        static Graphic()
        {
            try { s_WhiteTexture = Texture2D.whiteTexture; }
            catch (System.Exception e) { Debug.LogException(e); }
        }

        private Color m_Color = Color.white;
        private Material m_Material;
        private bool m_VertsDirty;
        private bool m_MaterialDirty;
        private bool m_Queued;

        /// <summary>The vertex and index counts of the last rebuilt mesh.</summary>
        internal int standInVertexCount;
        internal int standInIndexCount;

        public static Material defaultGraphicMaterial
        {
            get
            {
                if (!s_DefaultUIMade)
                {
                    s_DefaultUIMade = true;
                    // There are no shaders in the stand-in; the material stands for "UI/Default".
                    s_DefaultUI = new Material(Shader.Find("UI/Default")) { name = "Default UI Material" };
                }
                return s_DefaultUI;
            }
        }

        public virtual Color color
        {
            get => m_Color;
            set
            {
                if (m_Color == value) return;
                m_Color = value;
                SetVerticesDirty();
            }
        }

        public virtual bool raycastTarget { get; set; } = true;

        public RectTransform rectTransform => transform as RectTransform;

        /// <summary>The nearest Canvas above this graphic, or null.</summary>
        public Canvas canvas => GetComponentInParent<Canvas>(true);

        public virtual Material defaultMaterial => defaultGraphicMaterial;

        public virtual Material material
        {
            get => m_Material != null ? m_Material : defaultMaterial;
            set
            {
                if (m_Material == value) return;
                m_Material = value;
                SetMaterialDirty();
            }
        }

        public virtual Texture mainTexture => s_WhiteTexture;

        public virtual void SetVerticesDirty()
        {
            if (!IsActive()) return;
            m_VertsDirty = true;
            Queue();
        }

        public virtual void SetMaterialDirty()
        {
            if (!IsActive()) return;
            m_MaterialDirty = true;
            Queue();
        }

        private void Queue()
        {
            if (m_Queued) return;
            m_Queued = true;
            s_Dirty.Add(this);
        }

        protected override void OnEnable()
        {
            base.OnEnable();
            SetMaterialDirty();
            SetVerticesDirty();
        }

        /// <summary>The default mesh: one quad over the rect in the graphic's colour.</summary>
        protected virtual void OnPopulateMesh(VertexHelper vh)
        {
            var r = rectTransform != null ? rectTransform.rect : new Rect(0, 0, 0, 0);
            Color32 c = color;
            vh.Clear();
            vh.AddVert(new Vector3(r.xMin, r.yMin), c, new Vector2(0f, 0f));
            vh.AddVert(new Vector3(r.xMin, r.yMax), c, new Vector2(0f, 1f));
            vh.AddVert(new Vector3(r.xMax, r.yMax), c, new Vector2(1f, 1f));
            vh.AddVert(new Vector3(r.xMax, r.yMin), c, new Vector2(1f, 0f));
            vh.AddTriangle(0, 1, 2);
            vh.AddTriangle(2, 3, 0);
        }

        /// <summary>Rebuilds the meshes of the graphics marked dirty since the last frame.</summary>
        internal static void StandInRebuildDirty()
        {
            if (s_Dirty.Count == 0) return;
            var batch = s_Dirty.ToArray();
            s_Dirty.Clear();
            var vh = new VertexHelper();
            foreach (var g in batch)
            {
                g.m_Queued = false;
                if (!g || !g.IsActive()) continue;
                g.m_MaterialDirty = false;
                if (!g.m_VertsDirty) continue;
                g.m_VertsDirty = false;
                vh.Clear();
                try
                {
                    g.OnPopulateMesh(vh);
                }
                catch (System.Exception e)
                {
                    Debug.LogException(e);
                }
                g.standInVertexCount = vh.currentVertCount;
                g.standInIndexCount = vh.currentIndexCount;
            }
        }
    }

    /// <summary>
    /// No masking or culling: Unity's maskable flag, stencil material and clipping are absent, so a
    /// mask never hides these graphics here.
    /// </summary>
    public abstract class MaskableGraphic : Graphic
    {
    }

    /// <summary>
    /// Image has none of Unity's sprite, type or fill members here; it rebuilds as Graphic's
    /// default quad and reports the white texture.
    /// </summary>
    public class Image : MaskableGraphic
    {
    }

    public class RawImage : MaskableGraphic
    {
        private Texture m_Texture;
        private Rect m_UVRect = new Rect(0f, 0f, 1f, 1f);

        public Texture texture
        {
            get => m_Texture;
            set
            {
                if (m_Texture == value) return;
                m_Texture = value;
                SetVerticesDirty();
                SetMaterialDirty();
            }
        }

        /// <summary>
        /// Setting uvRect only marks the vertices dirty: OnPopulateMesh is not overridden, so the
        /// rebuilt quad keeps UVs 0 to 1, unlike Unity's RawImage, which maps the quad's corners to
        /// this rect.
        /// </summary>
        public Rect uvRect
        {
            get => m_UVRect;
            set
            {
                if (m_UVRect == value) return;
                m_UVRect = value;
                SetVerticesDirty();
            }
        }

        public override Texture mainTexture => m_Texture != null ? m_Texture : s_WhiteTexture;
    }

    /// <summary>Collects the vertices and triangles a graphic produces in OnPopulateMesh.</summary>
    public class VertexHelper
    {
        private readonly List<UIVertex> m_Verts = new List<UIVertex>();
        private readonly List<int> m_Indices = new List<int>();

        public int currentVertCount => m_Verts.Count;

        public int currentIndexCount => m_Indices.Count;

        public void Clear()
        {
            m_Verts.Clear();
            m_Indices.Clear();
        }

        public void AddVert(Vector3 position, Color32 color, Vector4 uv0, Vector4 uv1, Vector3 normal, Vector4 tangent)
        {
            m_Verts.Add(new UIVertex
            {
                position = position, color = color, uv0 = uv0, uv1 = uv1, normal = normal, tangent = tangent
            });
        }

        public void AddVert(Vector3 position, Color32 color, Vector4 uv0)
        {
            AddVert(position, color, uv0, Vector4.zero, new Vector3(0f, 0f, -1f), new Vector4(1f, 0f, 0f, -1f));
        }

        public void AddVert(UIVertex v)
        {
            m_Verts.Add(v);
        }

        public void AddTriangle(int idx0, int idx1, int idx2)
        {
            m_Indices.Add(idx0);
            m_Indices.Add(idx1);
            m_Indices.Add(idx2);
        }
    }
}
