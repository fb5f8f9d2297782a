// Stand-in for the Unity engine: the immediate-mode GUI (GUI, GUIStyle, GUIStyleState, GUISkin,
// ScaleMode). Nothing is drawn: the frame loop calls OnGUI once a frame (the repaint), labels and
// buttons are kept with their place on screen for the console device, and a Button returns true
// when the mouse's left button, pressed over it, is let go over it. Colour, matrix and styles are
// kept as state.
using System.Collections.Generic;
using UnityEngine.InputSystem;

namespace UnityEngine
{
    public enum ScaleMode
    {
        StretchToFill = 0,
        ScaleAndCrop = 1,
        ScaleToFit = 2
    }

    public class GUIStyleState
    {
        public Color textColor { get; set; } = Color.black;
        public Texture2D background { get; set; }
    }

    public class GUIStyle
    {
        public GUIStyle()
        {
        }

        /// <summary>A copy of another style.</summary>
        public GUIStyle(GUIStyle other)
        {
            if (other == null)
                return;
            normal = new GUIStyleState { textColor = other.normal.textColor, background = other.normal.background };
            font = other.font;
            fontSize = other.fontSize;
            fontStyle = other.fontStyle;
            alignment = other.alignment;
            wordWrap = other.wordWrap;
            richText = other.richText;
        }

        public GUIStyleState normal { get; set; } = new GUIStyleState();
        public Font font { get; set; }
        public int fontSize { get; set; }
        public FontStyle fontStyle { get; set; }
        public TextAnchor alignment { get; set; } = TextAnchor.UpperLeft;
        public bool wordWrap { get; set; }
        public bool richText { get; set; } = true;
    }

    public sealed class GUISkin : Object
    {
        public GUIStyle label { get; set; } = new GUIStyle { normal = new GUIStyleState { textColor = new Color(0.9f, 0.9f, 0.9f, 1f) }, wordWrap = true };
    }

    public class GUI
    {
        static GUISkin defaultSkin;

        public static Color color { get; set; } = Color.white;
        public static Matrix4x4 matrix { get; set; } = Matrix4x4.identity;

        public static GUISkin skin
        {
            get => defaultSkin != null ? defaultSkin : defaultSkin = new GUISkin { name = "GameSkin" };
            set => defaultSkin = value;
        }

        public static void DrawTexture(Rect position, Texture image)
        {
        }

        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode)
        {
        }

        public static void Label(Rect position, string text, GUIStyle style)
        {
            // The text shows in the style's colour tinted by GUI.color.
            Record(position, text, false, color.a * (style != null ? style.normal.textColor.a : 1f));
        }

        public static bool Button(Rect position, string text)
        {
            var at = Record(position, text, true, color.a);
            if (!s_Released || !at.Contains(s_PressedAt) || !at.Contains(s_Pointer)) return false;
            // The click is used by this button and reaches no other.
            s_Released = false;
            return true;
        }

        // ---- stand-in state (not part of the engine's interface) --------------------------------

        /// <summary>A label or button drawn in the last GUI pass, by the object whose script drew it.</summary>
        internal sealed class StandInDrawn
        {
            public GameObject Owner;
            public string Text;
            public bool Button;
            public Rect Screen;          // pixels, origin top-left, as GUI measures
        }

        internal static readonly List<StandInDrawn> s_Drawn = new List<StandInDrawn>();
        internal static GameObject s_Owner;
        static Vector2 s_Pointer, s_PressedAt;
        static bool s_Released;

        /// <summary>Starts a frame's GUI pass: forgets what was drawn and reads the mouse.</summary>
        internal static void StandInBeginPass()
        {
            s_Drawn.Clear();
            var mouse = Mouse.current;
            s_Released = false;
            if (mouse == null) return;
            var p = mouse.position.ReadValue();
            s_Pointer = new Vector2(p.x, Screen.height - p.y);
            if (mouse.leftButton.wasPressedThisFrame) s_PressedAt = s_Pointer;
            s_Released = mouse.leftButton.wasReleasedThisFrame;
        }

        // Keeps what is drawn where the screen shows it (through GUI.matrix); unseen text is not kept.
        static Rect Record(Rect position, string text, bool button, float alpha)
        {
            var a = matrix.MultiplyPoint3x4(new Vector3(position.xMin, position.yMin, 0f));
            var b = matrix.MultiplyPoint3x4(new Vector3(position.xMax, position.yMax, 0f));
            var at = Rect.MinMaxRect(Mathf.Min(a.x, b.x), Mathf.Min(a.y, b.y), Mathf.Max(a.x, b.x), Mathf.Max(a.y, b.y));
            if (s_Owner && alpha > 0f && !string.IsNullOrWhiteSpace(text))
                s_Drawn.Add(new StandInDrawn { Owner = s_Owner, Text = text, Button = button, Screen = at });
            return at;
        }
    }
}
