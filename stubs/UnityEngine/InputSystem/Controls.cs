// Stand-in for the Unity engine: Input System controls (InputControl, axes, buttons, keys and
// 2D vectors). Values change only when InputSystem applies queued device input at the start
// of a frame, so a press is seen by every script in that frame.
using System.Text;

namespace UnityEngine.InputSystem
{
    public abstract class InputControl
    {
        internal string controlName;
        internal string controlDisplayName;

        public string name => controlName;

        public string displayName => controlDisplayName;

        public override string ToString() => controlName;
    }

    public abstract class InputControl<TValue> : InputControl
    {
        public abstract TValue ReadValue();
    }
}

namespace UnityEngine.InputSystem.Controls
{
    public class AxisControl : InputControl<float>
    {
        internal float value;

        public override float ReadValue() => value;

        // Applied by InputSystem when it processes queued input for a frame.
        internal virtual void Apply(float v)
        {
            value = v;
        }
    }

    public class ButtonControl : AxisControl
    {
        // The engine's default press point: analog buttons (triggers) count as pressed from here.
        internal const float PressPoint = 0.5f;

        internal int pressedFrame = -1;
        internal int releasedFrame = -1;

        public bool isPressed => value >= PressPoint;

        public bool wasPressedThisFrame => pressedFrame == InputSystem.frame;

        public bool wasReleasedThisFrame => releasedFrame == InputSystem.frame;

        internal override void Apply(float v)
        {
            bool was = isPressed;
            value = v;
            if (!was && isPressed) pressedFrame = InputSystem.frame;
            if (was && !isPressed) releasedFrame = InputSystem.frame;
        }
    }

    public class KeyControl : ButtonControl
    {
        internal Key key;

        public Key keyCode => key;

        internal KeyControl(Key key)
        {
            this.key = key;
            string n = key.ToString();
            controlName = char.ToLowerInvariant(n[0]) + n.Substring(1);
            controlDisplayName = DisplayNameOf(key);
        }

        // Letters and digits show as the character; other keys as their words ("Left Arrow").
        private static string DisplayNameOf(Key key)
        {
            string n = key.ToString();
            if (n.Length == 1) return n;
            if (n.StartsWith("Digit")) return n.Substring(5);
            var sb = new StringBuilder();
            for (int i = 0; i < n.Length; i++)
            {
                if (i > 0 && char.IsUpper(n[i]) && !char.IsUpper(n[i - 1])) sb.Append(' ');
                sb.Append(n[i]);
            }
            return sb.ToString();
        }
    }

    public class Vector2Control : InputControl<Vector2>
    {
        public AxisControl x { get; } = new AxisControl();

        public AxisControl y { get; } = new AxisControl();

        public override Vector2 ReadValue() => new Vector2(x.value, y.value);
    }
}
