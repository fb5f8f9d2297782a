// Stand-in for the Unity engine: Input System devices (Keyboard, Mouse/Pointer, Gamepad).
// Their state is set through InputSystem's stand-in API and applied once per frame.
using System.Collections.Generic;
using UnityEngine.InputSystem.Controls;
using UnityEngine.InputSystem.Utilities;

namespace UnityEngine.InputSystem
{
    /// <summary>
    /// Keyboard, mouse and gamepad devices whose controls are plain objects that InputSystem sets
    /// and reads back, with no hardware state behind them; Keyboard builds one control per distinct
    /// Key value and looks keys up by position.
    /// </summary>
    public abstract class InputDevice : InputControl
    {
    }

    public class Keyboard : InputDevice
    {
        private readonly KeyControl[] keys;

        public static Keyboard current => InputSystem.keyboard;

        /// <summary>
        /// Unlike Unity, where anyKey is an AnyKeyControl, this is a plain ButtonControl whose
        /// value changes only when UpdateAnyKey runs.
        /// </summary>
        public ButtonControl anyKey { get; } = new ButtonControl { controlName = "anyKey", controlDisplayName = "Any Key" };

        /// <summary>Every key control, in Key enum order.</summary>
        public ReadOnlyArray<KeyControl> allKeys => new ReadOnlyArray<KeyControl>(keys);

        internal Keyboard()
        {
            controlName = "Keyboard";
            controlDisplayName = "Keyboard";
            var list = new List<KeyControl>();
            foreach (Key k in System.Enum.GetValues(typeof(Key)))
            {
                // Aliases (AltGr, LeftWindows...) share a value with their key and add no control.
                if (k == Key.None || list.Exists(c => c.keyCode == k)) continue;
                list.Add(new KeyControl(k));
            }
            list.Sort((a, b) => ((int)a.keyCode).CompareTo((int)b.keyCode));
            keys = list.ToArray();
        }

        public KeyControl this[Key key]
        {
            get
            {
                int i = (int)key - 1;
                if (i < 0 || i >= keys.Length) throw new System.ArgumentOutOfRangeException(nameof(key));
                return keys[i];
            }
        }

        // anyKey follows the keys after each frame's input is applied.
        internal void UpdateAnyKey()
        {
            bool any = false;
            foreach (var k in keys) if (k.isPressed) { any = true; break; }
            anyKey.Apply(any ? 1f : 0f);
        }

        public KeyControl aKey => this[Key.A];
        public KeyControl bKey => this[Key.B];
        public KeyControl backspaceKey => this[Key.Backspace];
        public KeyControl cKey => this[Key.C];
        public KeyControl dKey => this[Key.D];
        public KeyControl digit1Key => this[Key.Digit1];
        public KeyControl digit2Key => this[Key.Digit2];
        public KeyControl digit3Key => this[Key.Digit3];
        public KeyControl digit4Key => this[Key.Digit4];
        public KeyControl digit5Key => this[Key.Digit5];
        public KeyControl digit6Key => this[Key.Digit6];
        public KeyControl downArrowKey => this[Key.DownArrow];
        public KeyControl enterKey => this[Key.Enter];
        public KeyControl escapeKey => this[Key.Escape];
        public KeyControl f10Key => this[Key.F10];
        public KeyControl f11Key => this[Key.F11];
        public KeyControl f12Key => this[Key.F12];
        public KeyControl f1Key => this[Key.F1];
        public KeyControl f2Key => this[Key.F2];
        public KeyControl f3Key => this[Key.F3];
        public KeyControl f4Key => this[Key.F4];
        public KeyControl f5Key => this[Key.F5];
        public KeyControl f6Key => this[Key.F6];
        public KeyControl f7Key => this[Key.F7];
        public KeyControl f8Key => this[Key.F8];
        public KeyControl f9Key => this[Key.F9];
        public KeyControl gKey => this[Key.G];
        public KeyControl hKey => this[Key.H];
        public KeyControl iKey => this[Key.I];
        public KeyControl lKey => this[Key.L];
        public KeyControl leftArrowKey => this[Key.LeftArrow];
        public KeyControl leftShiftKey => this[Key.LeftShift];
        public KeyControl mKey => this[Key.M];
        public KeyControl nKey => this[Key.N];
        public KeyControl numpadEnterKey => this[Key.NumpadEnter];
        public KeyControl numpadMinusKey => this[Key.NumpadMinus];
        public KeyControl numpadPlusKey => this[Key.NumpadPlus];
        public KeyControl pKey => this[Key.P];
        public KeyControl qKey => this[Key.Q];
        public KeyControl rKey => this[Key.R];
        public KeyControl rightArrowKey => this[Key.RightArrow];
        public KeyControl rightShiftKey => this[Key.RightShift];
        public KeyControl spaceKey => this[Key.Space];
        public KeyControl tKey => this[Key.T];
        public KeyControl tabKey => this[Key.Tab];
        public KeyControl uKey => this[Key.U];
        public KeyControl upArrowKey => this[Key.UpArrow];
    }

    public class Pointer : InputDevice
    {
        public Vector2Control position { get; } = new Vector2Control();

        public Vector2Control delta { get; } = new Vector2Control();
    }

    public class Mouse : Pointer
    {
        public static Mouse current => InputSystem.mouse;

        public ButtonControl leftButton { get; } = new ButtonControl { controlName = "leftButton", controlDisplayName = "Left Button" };

        public ButtonControl rightButton { get; } = new ButtonControl { controlName = "rightButton", controlDisplayName = "Right Button" };

        public Vector2Control scroll { get; } = new Vector2Control();

        internal Mouse()
        {
            controlName = "Mouse";
            controlDisplayName = "Mouse";
        }
    }

    public class Gamepad : InputDevice
    {
        /// <summary>The gamepad added last, or null when none is connected.</summary>
        public static Gamepad current => InputSystem.gamepads.Count > 0 ? InputSystem.gamepads[InputSystem.gamepads.Count - 1] : null;

        public static ReadOnlyArray<Gamepad> all => new ReadOnlyArray<Gamepad>(InputSystem.gamepads.ToArray());

        public ButtonControl buttonSouth { get; } = Button("buttonSouth", "A");
        public ButtonControl buttonEast { get; } = Button("buttonEast", "B");
        public ButtonControl buttonWest { get; } = Button("buttonWest", "X");
        public ButtonControl buttonNorth { get; } = Button("buttonNorth", "Y");
        public ButtonControl leftShoulder { get; } = Button("leftShoulder", "Left Shoulder");
        public ButtonControl rightShoulder { get; } = Button("rightShoulder", "Right Shoulder");
        public ButtonControl selectButton { get; } = Button("select", "Select");
        public ButtonControl startButton { get; } = Button("start", "Start");
        public ButtonControl leftStickButton { get; } = Button("leftStickPress", "Left Stick Press");
        public ButtonControl rightStickButton { get; } = Button("rightStickPress", "Right Stick Press");
        public ButtonControl leftTrigger { get; } = Button("leftTrigger", "Left Trigger");
        public ButtonControl rightTrigger { get; } = Button("rightTrigger", "Right Trigger");

        public Vector2Control leftStick { get; } = new Vector2Control();
        public Vector2Control dpad { get; } = new Vector2Control();

        internal Gamepad()
        {
            controlName = "Gamepad";
            controlDisplayName = "Gamepad";
        }

        private static ButtonControl Button(string name, string display)
        {
            return new ButtonControl { controlName = name, controlDisplayName = display };
        }
    }
}
