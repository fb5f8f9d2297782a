/*
 * Runs one shared, modal prompt for picking a count from 1 to a maximum. Show closes any open
 * prompt, opens the window, clamps the range, wires the edit box and the buttons, and puts a
 * dimming blocker behind the window. All state is static, so only one prompt exists at a time, and
 * Close clears it. OK passes the chosen count to the callback only after the window has closed.
 */
using System;
using DriftCity.UI;
using UnityEngine;
using UnityEngine.UI;

namespace DriftCity.Game
{
    /// <summary>
    /// Amount-selection prompt (window 3240000): how many to sell or retrieve
    /// out of a stack.
    /// </summary>
    public static class CountPopup
    {
        private static NuiView view;
        private static Action<int> onOk;
        private static int max, value;

        public static bool IsOpen => view;
        public static NuiView View => view;

        public static void Show(string text, int maximum, int initial, Action<int> ok)
        {
            var ui = UiManager.Instance;
            if (!ui) return;
            Close();
            view = ui.Open(3240000);
            if (!view) return;
            onOk = ok;
            // The maximum is raised to at least 1, so the range 1 to max is never empty; for
            // example, a maximum of 0 still allows 1.
            max = Mathf.Max(1, maximum);
            value = Mathf.Clamp(initial, 1, max);

            view.SetText("ID_TRADE_COUNT_TEXT", text);
            view.SetVisible("ID_TRADE_COUNT_COUNT", false); // replaced by the box
            var box = view.Control("ID_TRADE_COUNT_EDITBOX")?.Input;
            if (box)
            {
                box.contentType = InputField.ContentType.IntegerNumber;
                box.characterLimit = 10;
                // Typed text that parses is clamped into range but is not written back into the
                // box; text that does not parse leaves the last value as it was.
                box.onValueChanged.AddListener(s => { if (int.TryParse(s, out var n)) value = Mathf.Clamp(n, 1, max); });
            }
            Set(value);

            ui.On("ID_TRADE_COUNT_SUBTRACT", _ => Set(value - 1));
            ui.On("ID_TRADE_COUNT_ADD", _ => Set(value + 1));
            ui.On("ID_TRADE_COUNT_MAX", _ => Set(max));
            // The callback and value are copied first because Close clears onOk; running the
            // callback after Close also lets it open a new prompt.
            ui.On("ID_TRADE_COUNT_OK", _ => { var cb = onOk; int n = value; Close(); cb?.Invoke(n); });
            ui.On("ID_TRADE_COUNT_CANCEL", _ => Close());

            // Modal: swallow clicks behind the prompt.
            var blocker = NuiView.NewRect("Modal Blocker", view.transform);
            blocker.anchorMin = Vector2.zero; blocker.anchorMax = Vector2.one;
            // The offsets push the dimming rectangle 4000 units past the window on every side, so
            // it covers and catches clicks on everything behind.
            blocker.offsetMin = new Vector2(-4000, -4000); blocker.offsetMax = new Vector2(4000, 4000);
            blocker.SetAsFirstSibling();
            blocker.gameObject.AddComponent<Image>().color = new Color(0, 0, 0, 0.25f);
            // The blocker is the window's first child, so it draws under the prompt's controls,
            // and the window is moved above its siblings.
            view.transform.SetAsLastSibling();
        }

        public static int Value => value;

        public static void Set(int n)
        {
            // With max 5, Set(7) gives 5 and Set(0) gives 1, so the minus, plus and max buttons
            // can never leave the range.
            value = Mathf.Clamp(n, 1, max);
            var input = view ? view.Control("ID_TRADE_COUNT_EDITBOX")?.Input : null;
            if (input)
                input.SetTextWithoutNotify(value.ToString());
            else if (view) view.SetText("ID_TRADE_COUNT_COUNT", value.ToString());
        }

        public static void Close()
        {
            if (view && UiManager.Instance) UiManager.Instance.Close(view);
            // Clearing the fields makes IsOpen false and drops the callback even if the UI manager
            // is already gone.
            view = null;
            onOk = null;
        }
    }
}
