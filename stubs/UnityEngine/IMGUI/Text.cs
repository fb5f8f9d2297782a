// Stand-in for the Unity engine: fonts and text metrics (Font, FontStyle, TextAnchor, wrap modes,
// TextGenerator, TextGenerationSettings) and UIVertex. No glyphs are rasterized: TextGenerator
// measures text with an approximate per-character width derived from the font size (narrow
// Latin characters, full-width Hangul/CJK), which is enough to size balloons and tooltips.

using System.Collections.Generic;
using System.Text;

namespace UnityEngine
{
    public enum FontStyle
    {
        Normal = 0,
        Bold = 1,
        Italic = 2,
        BoldAndItalic = 3
    }

    public enum TextAnchor
    {
        UpperLeft = 0,
        UpperCenter = 1,
        UpperRight = 2,
        MiddleLeft = 3,
        MiddleCenter = 4,
        MiddleRight = 5,
        LowerLeft = 6,
        LowerCenter = 7,
        LowerRight = 8
    }

    public enum HorizontalWrapMode
    {
        Wrap = 0,
        Overflow = 1
    }

    public enum VerticalWrapMode
    {
        Truncate = 0,
        Overflow = 1
    }

    public sealed class Font : Object
    {
        /// <summary>
        /// This constructor is private here, so a font can come only from
        /// CreateDynamicFontFromOSFont, while Unity's Font has public constructors.
        /// </summary>
        Font()
        {
        }

        public string[] fontNames { get; set; } = new string[0];
        public int fontSize { get; private set; }
        /// <summary>
        /// This is fixed to true, while Unity gives false for fonts imported with a fixed character
        /// set.
        /// </summary>
        public bool dynamic => true;

        /// <summary>A dynamic font by OS font names; with no real fonts, the first name stands in.</summary>
        public static Font CreateDynamicFontFromOSFont(string[] fontnames, int size)
        {
            var names = fontnames ?? new string[0];
            return new Font
            {
                name = names.Length > 0 ? names[0] : "",
                fontNames = (string[])names.Clone(),
                fontSize = size
            };
        }
    }

    public struct TextGenerationSettings
    {
        public Font font;
        public Color color;
        public int fontSize;
        public float lineSpacing;
        public bool richText;
        public float scaleFactor;
        public FontStyle fontStyle;
        public TextAnchor textAnchor;
        public bool alignByGeometry;
        public bool resizeTextForBestFit;
        public int resizeTextMinSize;
        public int resizeTextMaxSize;
        public bool updateBounds;
        public VerticalWrapMode verticalOverflow;
        public HorizontalWrapMode horizontalOverflow;
        public Vector2 generationExtents;
        public Vector2 pivot;
        public bool generateOutOfBounds;
    }

    /// <summary>
    /// Only the preferred-size queries are offered here. Unity's Populate and the generated verts,
    /// lines and characters are absent.
    /// </summary>
    public sealed class TextGenerator
    {
        // Approximate glyph advance and line height as fractions of the font size.
        const float NarrowAdvance = 0.55f;
        const float WideAdvance = 1.0f;
        const float LineHeight = 1.15f;

        public TextGenerator()
        {
        }

        /// <summary>
        /// initialCapacity is ignored, since no vertices are generated for it to reserve room for.
        /// In Unity it presizes the buffers for that many characters.
        /// </summary>
        public TextGenerator(int initialCapacity)
        {
        }

        /// <summary>Width in pixels of the widest line when nothing wraps.</summary>
        public float GetPreferredWidth(string str, TextGenerationSettings settings)
        {
            float size = Size(settings);
            float widest = 0f;
            foreach (var line in Strip(str, settings.richText).Split('\n'))
                widest = Mathf.Max(widest, Measure(line, size));
            return widest;
        }

        /// <summary>Height in pixels of the text, wrapped at the extents' width when wrapping.</summary>
        public float GetPreferredHeight(string str, TextGenerationSettings settings)
        {
            float size = Size(settings);
            float spacing = settings.lineSpacing > 0f ? settings.lineSpacing : 1f;
            float scale = settings.scaleFactor > 0f ? settings.scaleFactor : 1f;
            float wrapAt = settings.horizontalOverflow == HorizontalWrapMode.Wrap ? settings.generationExtents.x * scale : 0f;
            int lines = 0;
            foreach (var line in Strip(str, settings.richText).Split('\n'))
                lines += wrapAt > 0f ? Wrap(line, size, wrapAt).Count : 1;
            return lines * size * LineHeight * spacing;
        }

        static float Size(TextGenerationSettings s)
        {
            float scale = s.scaleFactor > 0f ? s.scaleFactor : 1f;
            int size = s.fontSize > 0 ? s.fontSize : s.font != null && s.font.fontSize > 0 ? s.font.fontSize : 14;
            return size * scale;
        }

        static float Advance(char c, float size)
        {
            // Hangul, CJK and full-width forms take a full em; everything else about half.
            bool wide = c >= 0x1100 && (c <= 0x11FF || (c >= 0x2E80 && c <= 0xA4CF) || (c >= 0xAC00 && c <= 0xD7A3)
                                        || (c >= 0xF900 && c <= 0xFAFF) || (c >= 0xFF00 && c <= 0xFF60));
            return size * (wide ? WideAdvance : NarrowAdvance);
        }

        static float Measure(string s, float size)
        {
            float w = 0f;
            foreach (char c in s)
                w += Advance(c, size);
            return w;
        }

        /// <summary>Greedy word wrap; a word longer than the width is broken by characters.</summary>
        static List<string> Wrap(string line, float size, float width)
        {
            var result = new List<string>();
            var cur = new StringBuilder();
            float curW = 0f;
            foreach (var word in SplitKeepingSpaces(line))
            {
                float ww = Measure(word, size);
                if (curW + ww <= width || cur.Length == 0 && ww <= width)
                {
                    cur.Append(word);
                    curW += ww;
                    continue;
                }
                if (word.Trim().Length == 0)
                {
                    // A space at a break is dropped.
                    result.Add(cur.ToString());
                    cur.Clear();
                    curW = 0f;
                    continue;
                }
                if (cur.Length > 0)
                {
                    result.Add(cur.ToString());
                    cur.Clear();
                    curW = 0f;
                }
                foreach (char c in word)
                {
                    float cw = Advance(c, size);
                    if (curW + cw > width && cur.Length > 0)
                    {
                        result.Add(cur.ToString());
                        cur.Clear();
                        curW = 0f;
                    }
                    cur.Append(c);
                    curW += cw;
                }
            }
            if (cur.Length > 0 || result.Count == 0)
                result.Add(cur.ToString());
            return result;
        }

        static IEnumerable<string> SplitKeepingSpaces(string s)
        {
            int start = 0;
            for (int i = 0; i < s.Length; i++)
            {
                if (s[i] == ' ')
                {
                    if (i > start)
                        yield return s.Substring(start, i - start);
                    yield return " ";
                    start = i + 1;
                }
            }
            if (start < s.Length)
                yield return s.Substring(start);
        }

        /// <summary>Rich-text tags take no space.</summary>
        static string Strip(string s, bool richText)
        {
            s ??= "";
            if (!richText || s.IndexOf('<') < 0)
                return s;
            return System.Text.RegularExpressions.Regex.Replace(s,
                "</?(b|i|size(=[^>]*)?|color(=[^>]*)?|material(=[^>]*)?|quad[^>]*)>", "");
        }
    }

    public struct UIVertex
    {
        public Vector3 position;
        public Vector3 normal;
        public Vector4 tangent;
        public Color32 color;
        public Vector4 uv0;
        public Vector4 uv1;
        public Vector4 uv2;
        public Vector4 uv3;

        /// <summary>A white vertex at the origin facing the viewer.</summary>
        public static UIVertex simpleVert = new UIVertex
        {
            position = new Vector3(0f, 0f, 0f),
            normal = new Vector3(0f, 0f, -1f),
            tangent = new Vector4(1f, 0f, 0f, -1f),
            color = new Color32(255, 255, 255, 255),
            uv0 = new Vector4(0f, 0f, 0f, 0f),
            uv1 = new Vector4(0f, 0f, 0f, 0f),
            uv2 = new Vector4(0f, 0f, 0f, 0f),
            uv3 = new Vector4(0f, 0f, 0f, 0f)
        };
    }
}
