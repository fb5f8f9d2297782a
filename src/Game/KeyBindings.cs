/*
 * Maps game actions to keyboard keys and gamepad buttons, stores those bindings through
 * GameOptions under "Keyboard" and "Controller", and answers per-frame held, pressed and
 * driving-axis queries. Bound keys are cached in a static array that EnsureKeys rebuilds lazily
 * whenever Reload has bumped a version counter, so stored keys changed outside SetKey are seen
 * only after Reload. Held and Pressed try the keyboard first and fall back to the gamepad only
 * while PadUse is on. ReadDriving sums keyboard and gamepad contributions and clamps them.
 * KeyPressedThisFrame and PadButtonPressedThisFrame report a fresh press, and Label and KeyName
 * turn bindings into menu text.
 */
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;

namespace DriftCity.Game
{
    /// <summary>
    /// Action-based input. Bound key names (Accel, Brake, Booster, Drift, Enter, ESC,
    /// Space, Tab, Item1, Item2) map to actions; a gamepad can use bindable buttons.
    /// </summary>
    public static class KeyBindings
    {
        /// <summary>
        /// Matches the twelve cases in PadButton and the thirteen entries of PadButtonNames, whose
        /// index 0 is an unused placeholder.
        /// </summary>
        public const int PadButtonCount = 12;

        // [Keyboard] KeyAccel/KeyBrake/KeyBooster/KeyDrift/KeyEnter/KeyESC/KeySpace/
        // KeyTab/KeyItem1/KeyItem2, in this order.
        public static readonly string[] IniNames =
            { "Accel", "Brake", "Booster", "Drift", "Enter", "ESC", "Space", "Tab", "Item1", "Item2" };

        // Default keys; each default also accepts the alternates listed for it.
        public static readonly Key[] DefaultKeys =
            { Key.UpArrow, Key.DownArrow, Key.LeftCtrl, Key.LeftShift, Key.Enter, Key.Escape, Key.Space, Key.Tab, Key.Digit1, Key.Digit2 };
        /// <summary>
        /// Indexed by action like DefaultKeys: Accel also takes W, Brake S, Booster RightCtrl,
        /// Drift RightShift or Space, and Enter NumpadEnter. Alternates count only while the
        /// action's bound key still equals its default, so rebinding an action drops them.
        /// </summary>
        private static readonly Key[][] DefaultAlternates = {
            new[] { Key.W }, new[] { Key.S }, new[] { Key.RightCtrl },
            new[] { Key.RightShift, Key.Space }, new[] { Key.NumpadEnter },
            new Key[0], new Key[0], new Key[0], new Key[0], new Key[0],
        };

        /// <summary>
        /// Null until the first EnsureKeys call, and rebuilt whenever loadedVersion falls behind
        /// version.
        /// </summary>
        private static Key[] keys;
        private static int version;
        /// <summary>
        /// Starts at -1 so it never equals version on the first check.
        /// </summary>
        private static int loadedVersion = -1;

        public static Key KeyFor(BindAction a)
        {
            EnsureKeys();
            // Indexing by (int)a assumes BindAction values run 0..9 in IniNames order.
            return keys[(int)a];
        }

        public static void SetKey(BindAction a, Key key)
        {
            EnsureKeys();
            keys[(int)a] = key;
            // Updates the cache and the stored option together, so no Reload is needed; the enum
            // name written here is what EnsureKeys parses back.
            GameOptions.Set("Keyboard", "Key" + IniNames[(int)a], key.ToString());
        }

        // Keys and the pad settings persist through GameOptions.
        private static void EnsureKeys()
        {
            if (keys != null && loadedVersion == version) return;
            // Marked current before the loop, so the rebuilt array counts as loaded for this
            // version.
            loadedVersion = version;
            keys = new Key[DefaultKeys.Length];
            for (int a = 0; a < keys.Length; a++)
            {
                string stored = GameOptions.Get("Keyboard", "Key" + IniNames[a], null);
                Key k;
                // Parsing ignores case, so "leftctrl" yields LeftCtrl; a missing value, an
                // unparseable name or "None" falls back to the action's default key.
                keys[a] = stored != null && System.Enum.TryParse(stored, true, out k) && k != Key.None ? k : DefaultKeys[a];
            }
        }

        public static void Reload()
        {
            // Only invalidates the cache; the next KeyFor, KeyHeld or KeyDown rereads every key
            // from GameOptions.
            version++;
        }

        /// true = bound controller buttons drive; false = fixed gamepad layout.
        public static bool PadUse
        {
            get { return GameOptions.GetBool("Controller", "Use", false); }
            set { GameOptions.Set("Controller", "Use", value); }
        }

        // 0 = D-pad steers, 1 = left stick steers, 2 = left stick steers and its
        // vertical axis adds throttle.
        public static int StickType
        {
            // Clamped on read and on write, so a stored 5 reads as 2 and a stored -1 as 0.
            get { return Mathf.Clamp(GameOptions.GetInt("Controller", "Type", 0), 0, 2); }
            set { GameOptions.Set("Controller", "Type", Mathf.Clamp(value, 0, 2)); }
        }

        /// Button 1..PadButtonCount, 1-based like [Controller] Button<a>.
        public static int ButtonFor(BindAction a)
        {
            // The default is the action index plus one, so Accel uses button 1 (A) and Item2
            // button 10. Max lifts 0 or negatives to 1, but there is no upper bound here, and a
            // stored 13 makes PadButton return null, so that action is never held on the pad.
            return Mathf.Max(1, GameOptions.GetInt("Controller", "Button" + IniNames[(int)a], (int)a + 1));
        }

        public static void SetButton(BindAction a, int button)
        {
            GameOptions.Set("Controller", "Button" + IniNames[(int)a], Mathf.Clamp(button, 1, PadButtonCount));
        }

        /// Button n, 1-based: A, B, X, Y, LB, RB, Back, Start, L stick, R stick,
        /// then the triggers.
        private static ButtonControl PadButton(Gamepad g, int n)
        {
            // Any n outside 1..12 returns null, and every caller checks for it.
            switch (n)
            {
                case 1: return g.buttonSouth; case 2: return g.buttonEast;
                case 3: return g.buttonWest; case 4: return g.buttonNorth;
                case 5: return g.leftShoulder; case 6: return g.rightShoulder;
                case 7: return g.selectButton; case 8: return g.startButton;
                case 9: return g.leftStickButton; case 10: return g.rightStickButton;
                case 11: return g.leftTrigger; case 12: return g.rightTrigger;
                default: return null;
            }
        }

        public static int PadButtonPressedThisFrame()
        {
            var g = Gamepad.current;
            if (g == null) return 0;
            // Scans in button order, so when several go down in one frame the lowest number wins;
            // 0 means no press or no gamepad.
            for (int i = 1; i <= PadButtonCount; i++)
            {
                var b = PadButton(g, i);
                if (b != null && b.wasPressedThisFrame) return i;
            }
            return 0;
        }

        public static Key KeyPressedThisFrame()
        {
            var kb = Keyboard.current;
            if (kb == null) return Key.None;
            // Returns the first fresh press in allKeys order; Key.None means nothing was pressed
            // or there is no keyboard.
            var all = kb.allKeys;
            for (int i = 0; i < all.Count; i++)
            {
                var k = all[i];
                if (k != null && k.wasPressedThisFrame && k.keyCode != Key.None) return k.keyCode;
            }
            return Key.None;
        }

        private static bool KeyHeld(Keyboard k, BindAction a)
        {
            var key = KeyFor(a);
            if (key != Key.None && k[key].isPressed) return true;
            // Alternates apply only to an unrebound action; for example, Drift still bound to
            // LeftShift also reacts to RightShift and Space.
            if (key == DefaultKeys[(int)a])
                foreach (var alt in DefaultAlternates[(int)a])
                    if (k[alt].isPressed) return true;
            return false;
        }

        private static bool KeyDown(Keyboard k, BindAction a)
        {
            var key = KeyFor(a);
            if (key != Key.None && k[key].wasPressedThisFrame) return true;
            if (key == DefaultKeys[(int)a])
                foreach (var alt in DefaultAlternates[(int)a])
                    if (k[alt].wasPressedThisFrame) return true;
            return false;
        }

        private static bool PadHeld(Gamepad g, BindAction a)
        {
            var b = PadButton(g, ButtonFor(a));
            return b != null && b.isPressed;
        }

        public static bool Held(BindAction a)
        {
            var kb = Keyboard.current;
            // A held key short-circuits, so the gamepad is read only when no key matches and
            // PadUse is set.
            if (kb != null && KeyHeld(kb, a)) return true;
            var g = Gamepad.current;
            return g != null && PadUse && PadHeld(g, a);
        }

        public static bool Pressed(BindAction a)
        {
            var kb = Keyboard.current;
            if (kb != null && KeyDown(kb, a)) return true;
            var g = Gamepad.current;
            // Uses the same bound button as PadHeld but tests the press edge instead of the held
            // state.
            if (g == null || !PadUse) return false;
            var b = PadButton(g, ButtonFor(a));
            return b != null && b.wasPressedThisFrame;
        }

        /// <summary>Throttle [-1..1], steering [-1..1], drifting and boosting.</summary>
        public static void ReadDriving(out float throttle, out float steer, out bool drift, out bool boost)
        {
            // Keyboard and gamepad add together before the final clamp; Accel held (+1) plus a
            // right trigger at 0.5 sums to 1.5 and ends as 1. Keyboard steering is fixed to the
            // arrows and A/D, not taken from bindings.
            throttle = steer = 0f;
            drift = boost = false;
            var kb = Keyboard.current;
            if (kb != null)
            {
                if (KeyHeld(kb, BindAction.Accel)) throttle += 1f;
                if (KeyHeld(kb, BindAction.Brake)) throttle -= 1f;
                if (kb.rightArrowKey.isPressed || kb.dKey.isPressed) steer += 1f;
                if (kb.leftArrowKey.isPressed || kb.aKey.isPressed) steer -= 1f;
                drift = KeyHeld(kb, BindAction.Drift);
                boost = KeyHeld(kb, BindAction.Booster);
            }
            var g = Gamepad.current;
            if (g != null)
            {
                // The fixed layout ignores ButtonFor and StickType entirely.
                if (!PadUse)
                {
                    // Fixed layout: triggers for throttle, left stick steers.
                    throttle += g.rightTrigger.ReadValue() - g.leftTrigger.ReadValue();
                    steer += g.leftStick.x.ReadValue();
                    drift |= g.buttonSouth.isPressed;
                    boost |= g.rightShoulder.isPressed;
                }
                else
                {
                    if (PadHeld(g, BindAction.Accel)) throttle += 1f;
                    if (PadHeld(g, BindAction.Brake)) throttle -= 1f;
                    int type = StickType;
                    // Types 1 and 2 both steer with the left stick; only type 0 uses the D-pad.
                    steer += type == 0 ? g.dpad.x.ReadValue() : g.leftStick.x.ReadValue();
                    // Stick up adds throttle and stick down subtracts it, on top of any Accel or
                    // Brake button.
                    if (type == 2) throttle += g.leftStick.y.ReadValue();
                    drift |= PadHeld(g, BindAction.Drift);
                    boost |= PadHeld(g, BindAction.Booster);
                }
            }
            // Keeps both axes in [-1, 1] after the summed inputs.
            throttle = Mathf.Clamp(throttle, -1f, 1f);
            steer = Mathf.Clamp(steer, -1f, 1f);
        }

        /// Display name for a control-menu row.
        public static string Label(BindAction a, bool pad)
        {
            if (pad)
            {
                int b = ButtonFor(a);
                // Buttons 1..12 show a name, so 5 gives "5 (LB)"; a stored number beyond the name
                // table shows only its digits.
                return b < PadButtonNames.Length ? b + " (" + PadButtonNames[b] + ")" : b.ToString();
            }
            return KeyName(KeyFor(a));
        }

        /// Short display names for keys. Right variants keep their own names so a
        /// player can tell them apart.
        public static string KeyName(Key k)
        {
            switch (k)
            {
                case Key.UpArrow: return "Up";
                case Key.DownArrow: return "Down";
                case Key.LeftArrow: return "Left";
                case Key.RightArrow: return "Right";
                case Key.LeftCtrl: return "Ctrl";
                case Key.RightCtrl: return "R-Ctrl";
                case Key.LeftShift: return "Shift";
                case Key.RightShift: return "R-Shift";
                case Key.Escape: return "Esc";
                case Key.Digit1: return "1";
                case Key.Digit2: return "2";
                // Other keys use their enum name as is, such as "Tab" or "Space".
                default: return k.ToString();
            }
        }

        // Controller button names, 1-based, in PadButton order.
        public static readonly string[] PadButtonNames =
            { "", "A", "B", "X", "Y", "LB", "RB", "Back", "Start", "LS", "RS", "LT", "RT" };
    }
}
