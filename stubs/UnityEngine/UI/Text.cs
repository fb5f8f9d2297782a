// Stand-in for the Unity engine: the uGUI Text graphic. It keeps the text and its formatting;
// preferred sizes come from the approximate TextGenerator metrics (no glyphs are rendered).
namespace UnityEngine.UI
{
    /// <summary>
    /// OnPopulateMesh and mainTexture are not overridden, so a rebuild makes Graphic's single quad
    /// instead of Unity's glyph quads, and the texture stays white instead of the font's.
    /// </summary>
    public class Text : MaskableGraphic
    {
        private string m_Text = "";
        private Font m_Font;
        private int m_FontSize = 14;
        private FontStyle m_FontStyle = FontStyle.Normal;
        private TextAnchor m_Alignment = TextAnchor.UpperLeft;
        private HorizontalWrapMode m_HorizontalOverflow = HorizontalWrapMode.Wrap;
        private VerticalWrapMode m_VerticalOverflow = VerticalWrapMode.Truncate;
        private float m_LineSpacing = 1f;
        private bool m_RichText = true;
        private bool m_BestFit;
        private TextGenerator m_Generator;
        private TextGenerator m_LayoutGenerator;

        public virtual string text
        {
            get => m_Text;
            set
            {
                // A null text reads back as empty, as in the engine.
                value ??= "";
                if (m_Text == value) return;
                m_Text = value;
                SetVerticesDirty();
            }
        }

        public Font font
        {
            get => m_Font;
            set { if (m_Font == value) return; m_Font = value; SetVerticesDirty(); SetMaterialDirty(); }
        }

        public int fontSize
        {
            get => m_FontSize;
            set { if (m_FontSize == value) return; m_FontSize = value; SetVerticesDirty(); }
        }

        public FontStyle fontStyle
        {
            get => m_FontStyle;
            set { if (m_FontStyle == value) return; m_FontStyle = value; SetVerticesDirty(); }
        }

        public TextAnchor alignment
        {
            get => m_Alignment;
            set { if (m_Alignment == value) return; m_Alignment = value; SetVerticesDirty(); }
        }

        public HorizontalWrapMode horizontalOverflow
        {
            get => m_HorizontalOverflow;
            set { if (m_HorizontalOverflow == value) return; m_HorizontalOverflow = value; SetVerticesDirty(); }
        }

        public VerticalWrapMode verticalOverflow
        {
            get => m_VerticalOverflow;
            set { if (m_VerticalOverflow == value) return; m_VerticalOverflow = value; SetVerticesDirty(); }
        }

        public float lineSpacing
        {
            get => m_LineSpacing;
            set { if (m_LineSpacing == value) return; m_LineSpacing = value; SetVerticesDirty(); }
        }

        public bool supportRichText
        {
            get => m_RichText;
            set { if (m_RichText == value) return; m_RichText = value; SetVerticesDirty(); }
        }

        public bool resizeTextForBestFit
        {
            get => m_BestFit;
            set { if (m_BestFit == value) return; m_BestFit = value; SetVerticesDirty(); }
        }

        /// <summary>Generator pixels per layout unit: the canvas scale for dynamic fonts.</summary>
        public float pixelsPerUnit
        {
            get
            {
                // Unlike Unity, the font is not checked: a non-dynamic font also gets the canvas
                // scale here, where Unity returns the font's size divided by fontSize.
                var c = canvas;
                return c ? c.scaleFactor : 1f;
            }
        }

        public TextGenerator cachedTextGenerator => m_Generator ??= new TextGenerator();

        public TextGenerator cachedTextGeneratorForLayout => m_LayoutGenerator ??= new TextGenerator();

        /// <summary>Width of the text on one line per paragraph, in layout units.</summary>
        public virtual float preferredWidth =>
            cachedTextGeneratorForLayout.GetPreferredWidth(m_Text, GetGenerationSettings(Vector2.zero)) / pixelsPerUnit;

        /// <summary>Height of the text wrapped at the rect's width, in layout units.</summary>
        public virtual float preferredHeight
        {
            get
            {
                float w = rectTransform != null ? rectTransform.rect.width : 0f;
                return cachedTextGeneratorForLayout.GetPreferredHeight(m_Text, GetGenerationSettings(new Vector2(w, 0f)))
                       / pixelsPerUnit;
            }
        }

        public TextGenerationSettings GetGenerationSettings(Vector2 extents)
        {
            return new TextGenerationSettings
            {
                generationExtents = extents,
                font = m_Font,
                fontSize = m_FontSize,
                fontStyle = m_FontStyle,
                lineSpacing = m_LineSpacing,
                richText = m_RichText,
                scaleFactor = pixelsPerUnit,
                textAnchor = m_Alignment,
                color = color,
                resizeTextForBestFit = m_BestFit,
                horizontalOverflow = m_HorizontalOverflow,
                verticalOverflow = m_VerticalOverflow,
                pivot = rectTransform != null ? rectTransform.pivot : new Vector2(0.5f, 0.5f),
                updateBounds = false,
                generateOutOfBounds = true,
            };
        }
    }
}
