// Stand-in for the Unity engine: the InputSystem front, with the per-frame update the host
// calls and the stand-in API that the console device and tests use to press keys, move the
// mouse and plug in devices.
using System;
using System.Collections.Generic;
using UnityEngine.InputSystem.Controls;

namespace UnityEngine.InputSystem
{
    public static class InputSystem
    {
        // The number of input updates so far. A control changed during update N reports
        // wasPressedThisFrame/wasReleasedThisFrame only while frame == N.
        internal static int frame;

        internal static Keyboard keyboard = new Keyboard();
        internal static Mouse mouse = new Mouse();
        internal static readonly List<Gamepad> gamepads = new List<Gamepad>();

        // Input given between frames waits here and is applied at the start of the frame it is
        // due in, so that every script of that frame sees the same state.
        private struct Pending
        {
            public int Due;
            public Action Apply;
        }

        private static readonly List<Pending> pending = new List<Pending>();

        /// <summary>
        /// Called by the host at the start of every frame, before any script runs: advances the
        /// update count (which ends last frame's pressed/released edges) and applies due input.
        /// </summary>
        internal static void InternalBeginFrame()
        {
            frame++;
            if (mouse != null)
            {
                // Mouse delta covers the motion of one frame only.
                mouse.delta.x.Apply(0f);
                mouse.delta.y.Apply(0f);
                mouse.scroll.x.Apply(0f);
                mouse.scroll.y.Apply(0f);
            }
            var due = new List<Pending>();
            for (int i = 0; i < pending.Count; i++)
            {
                if (pending[i].Due <= frame)
                {
                    due.Add(pending[i]);
                    pending.RemoveAt(i);
                    i--;
                }
            }
            foreach (var p in due) p.Apply();
            keyboard?.UpdateAnyKey();
        }

        private static void Queue(int framesAhead, Action apply)
        {
            pending.Add(new Pending { Due = frame + framesAhead, Apply = apply });
        }

        // ---- stand-in API (not part of the engine's interface) ---------------------------------

        /// <summary>Holds a key down from the next frame on.</summary>
        public static void StandInPress(Key key) => StandInPress(KeyOf(key));

        /// <summary>Lets a key go in the next frame.</summary>
        public static void StandInRelease(Key key) => StandInRelease(KeyOf(key));

        /// <summary>Presses a key in the next frame and releases it in the frame after.</summary>
        public static void StandInTap(Key key) => StandInTap(KeyOf(key));

        public static void StandInPress(ButtonControl button) => StandInSetValue(button, 1f);

        public static void StandInRelease(ButtonControl button) => StandInSetValue(button, 0f);

        public static void StandInTap(ButtonControl button)
        {
            if (button == null) return;
            Queue(1, () => button.Apply(1f));
            Queue(2, () => button.Apply(0f));
        }

        /// <summary>Sets an analog value (trigger, stick axis) from the next frame on.</summary>
        public static void StandInSetValue(AxisControl control, float value)
        {
            if (control == null) return;
            Queue(1, () => control.Apply(value));
        }

        public static void StandInSetValue(Vector2Control control, Vector2 value)
        {
            if (control == null) return;
            Queue(1, () => { control.x.Apply(value.x); control.y.Apply(value.y); });
        }

        /// <summary>Moves the mouse to a screen position (pixels, origin bottom-left) next frame.</summary>
        public static void StandInMouseMove(Vector2 screenPosition)
        {
            Queue(1, () =>
            {
                if (mouse == null) return;
                var old = mouse.position.ReadValue();
                mouse.position.x.Apply(screenPosition.x);
                mouse.position.y.Apply(screenPosition.y);
                mouse.delta.x.Apply(mouse.delta.x.value + screenPosition.x - old.x);
                mouse.delta.y.Apply(mouse.delta.y.value + screenPosition.y - old.y);
            });
        }

        /// <summary>Scrolls the mouse wheel by the given amount in the next frame.</summary>
        public static void StandInMouseScroll(Vector2 amount)
        {
            Queue(1, () =>
            {
                if (mouse == null) return;
                mouse.scroll.x.Apply(amount.x);
                mouse.scroll.y.Apply(amount.y);
            });
        }

        /// <summary>Connects a new gamepad, which becomes Gamepad.current.</summary>
        public static Gamepad StandInAddGamepad()
        {
            var pad = new Gamepad();
            gamepads.Add(pad);
            return pad;
        }

        /// <summary>Connects or disconnects the keyboard (Keyboard.current is null without one).</summary>
        public static void StandInSetKeyboard(bool connected)
        {
            if (connected && keyboard == null) keyboard = new Keyboard();
            if (!connected) keyboard = null;
        }

        /// <summary>Connects or disconnects the mouse (Mouse.current is null without one).</summary>
        public static void StandInSetMouse(bool connected)
        {
            if (connected && mouse == null) mouse = new Mouse();
            if (!connected) mouse = null;
        }

        /// <summary>Disconnects a gamepad.</summary>
        public static void StandInRemoveGamepad(Gamepad pad)
        {
            gamepads.Remove(pad);
        }

        /// <summary>Back to a fresh keyboard and mouse, no gamepad and no queued input.</summary>
        public static void StandInReset()
        {
            pending.Clear();
            gamepads.Clear();
            keyboard = new Keyboard();
            mouse = new Mouse();
        }

        private static KeyControl KeyOf(Key key)
        {
            // With the keyboard unplugged, key presses go nowhere, as on a real machine.
            if (keyboard == null || key == Key.None) return null;
            return keyboard[key];
        }
    }
}
