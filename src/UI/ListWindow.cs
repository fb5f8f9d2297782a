/*
 * Builds a centred modal panel with a title, an optional close button, a masked scrolling list of
 * rows and a footer line, all as generated UI objects under the HUD root. A static field tracks
 * the single open window: Show closes the previous one before building, and Close clears the
 * field, records the frame and runs the caller's callback. Each row may carry a colour swatch, a
 * detail line and an action button whose click plays a sound before invoking the row's callback.
 */
using System;
using System.Collections.Generic;
using DriftCity.Net;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace DriftCity.UI
{
    // A titled, scrollable rundown of things you may act on. Only one is open at a time.
    public sealed class ListWindow : MonoBehaviour
    {
        /// <summary>
        /// One line of the list. Label is required; every other field is optional and only adds a
        /// widget when it is set.
        /// </summary>
        public struct Row
        {
            public string Label;
            public string Detail;
            public string Action;
            public Action OnAction;
            /// <summary>
            /// A disabled row greys its label and shows its button in grey and non-interactable.
            /// </summary>
            public bool Enabled;
            /// <summary>
            /// When set, a 28 px square of this colour is drawn at the left and the text is shifted
            /// right to make room.
            /// </summary>
            public Color? Swatch;

            public Row(string label, string detail = null, string action = null,
                Action onAction = null, bool enabled = true, Color? swatch = null)
            {
                Label = label;
                Detail = detail;
                Action = action;
                OnAction = onAction;
                Enabled = enabled;
                Swatch = swatch;
            }
        }

        private static readonly Color Panel = new Color(0.05f, 0.07f, 0.10f, 0.92f);
        private static readonly Color RowA = new Color(1f, 1f, 1f, 0.06f);
        private static readonly Color RowB = new Color(1f, 1f, 1f, 0.02f);
        private static readonly Color Accent = new Color(1f, 0.72f, 0.12f);
        private static readonly Color ButtonCol = new Color(0.95f, 0.62f, 0.08f);
        private static readonly Color Disabled = new Color(0.35f, 0.35f, 0.35f);

        /// <summary>
        /// The window Show last built; Unity's null check makes it read as null once that object is
        /// destroyed.
        /// </summary>
        private static ListWindow open;
        private UnityEngine.UI.Text footer;
        private Action onClose;
        private bool closable = true;

        // The frame the last window closed in, so other Escape handlers can tell the key
        // was already used.
        public static int ClosedFrame = -1;

        public static bool IsOpen => open;

        // `closable` decides whether this window owns a close button and answers Escape.
        public static ListWindow Show(string title, IList<Row> rows, string footerText = null,
            Action closed = null, float width = 620f, float height = 520f, bool closable = true)
        {
            // Runs before the UiManager check, so any previous window is closed even when no new
            // one can be built.
            CloseOpen();

            var ui = UiManager.Instance;
            if (!ui)
                return null;

            var rt = NuiView.NewRect("List: " + title, ui.Root);
            rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0.5f);
            rt.pivot = new Vector2(0.5f, 0.5f);
            rt.sizeDelta = new Vector2(width, height);
            rt.anchoredPosition = Vector2.zero;

            var window = rt.gameObject.AddComponent<ListWindow>();
            window.onClose = closed;
            window.closable = closable;

            var bg = rt.gameObject.AddComponent<Image>();
            bg.color = Panel;
            var frame = rt.gameObject.AddComponent<Outline>();
            frame.effectColor = new Color(Accent.r, Accent.g, Accent.b, 0.6f);
            frame.effectDistance = new Vector2(2, -2);

            // The title is 80 px narrower than the window, ending 62 px short of the right edge, to
            // leave room for the close button at width - 50.
            Place(MakeText(rt, title, 22, FontStyle.Bold, Accent, TextAnchor.MiddleLeft).rectTransform,
                18, 10, width - 80, 34);

            if (closable)
                Place(MakeButton(rt, "X", () => window.Close(), new Color(0.6f, 0.15f, 0.12f)),
                    width - 50, 10, 34, 30);

            // The rows scroll inside their own viewport so a long list can never push the
            // footer off the window.
            var viewport = NuiView.NewRect("Viewport", rt);
            // The viewport starts 52 px down and is 100 px shorter than the window, which leaves
            // the bottom strip for the footer placed at height - 42.
            Place(viewport, 12, 52, width - 24, height - 100);
            viewport.gameObject.AddComponent<Image>().color = new Color(0f, 0f, 0f, 0.25f);
            viewport.gameObject.AddComponent<RectMask2D>();

            var content = NuiView.NewRect("Content", viewport);
            // Content is pinned to the viewport top and stretched across its width, so only its
            // height has to be set.
            content.anchorMin = new Vector2(0, 1);
            content.anchorMax = new Vector2(1, 1);
            content.pivot = new Vector2(0.5f, 1);

            var scroll = viewport.gameObject.AddComponent<ScrollRect>();
            scroll.content = content;
            scroll.horizontal = false;
            scroll.viewport = viewport;
            scroll.scrollSensitivity = 30;
            // Clamped scrolling stops the list at its ends instead of letting it overshoot and
            // bounce back.
            scroll.movementType = ScrollRect.MovementType.Clamped;

            for (int i = 0; i < rows.Count; i++)
            {
                var row = rows[i];
                var rr = NuiView.NewRect("Row " + i, content);
                rr.anchorMin = new Vector2(0, 1);
                rr.anchorMax = new Vector2(1, 1);
                rr.pivot = new Vector2(0.5f, 1);
                rr.offsetMin = new Vector2(0, 0);
                rr.offsetMax = new Vector2(0, 0);
                // Rows are stacked 46 px apart from the top. For example, row 3 sits at y = -138.
                rr.anchoredPosition = new Vector2(0, -i * 46f);
                // A width delta of 0 against stretched anchors makes the row exactly as wide as
                // the content.
                rr.sizeDelta = new Vector2(0, 46);

                rr.gameObject.AddComponent<Image>().color = i % 2 == 0 ? RowA : RowB;

                float inset = 10f;
                if (row.Swatch != null)
                {
                    var sw = NuiView.NewRect("Swatch", rr);
                    Place(sw, 8, 9, 28, 28);
                    sw.gameObject.AddComponent<Image>().color = row.Swatch.Value;
                    inset = 44f;
                }

                var label = MakeText(rr, row.Label, 16, FontStyle.Bold,
                    row.Enabled ? Color.white : new Color(0.6f, 0.6f, 0.6f), TextAnchor.UpperLeft);
                // The label leaves 210 px at the right for the button. With width 620 and a swatch
                // inset of 44, the label is 366 px wide and ends at 410, before the button at 450.
                Place(label.rectTransform, inset, 4, width - 210 - inset, 22);

                if (!string.IsNullOrEmpty(row.Detail))
                {
                    var detail = MakeText(rr, row.Detail, 12, FontStyle.Normal,
                        new Color(0.75f, 0.8f, 0.85f), TextAnchor.UpperLeft);
                    Place(detail.rectTransform, inset, 24, width - 210 - inset, 20);
                }

                if (!string.IsNullOrEmpty(row.Action))
                {
                    // Copied into a local so the click handler keeps this row's callback.
                    var onAction = row.OnAction;
                    var btn = MakeButton(rr, row.Action, () =>
                    {
                        UiSounds.Click();
                        onAction?.Invoke();
                    }, row.Enabled ? ButtonCol : Disabled);
                    Place(btn, width - 170, 8, 130, 30);
                    btn.GetComponent<Button>().interactable = row.Enabled;
                }
            }

            // The content height equals the total row height, which sets the scroll range. With
            // zero rows it is 0 and nothing scrolls.
            content.sizeDelta = new Vector2(0, rows.Count * 46f);

            // The placeholder hangs below the zero-height content's top edge, still inside the
            // masked viewport.
            if (rows.Count == 0)
                MakeText(content, "Nothing here yet.", 16, FontStyle.Italic,
                    new Color(0.7f, 0.7f, 0.7f), TextAnchor.MiddleCenter)
                    .rectTransform.sizeDelta = new Vector2(width - 24, 60);

            // The footer is always created, even without text, so SetFooter can fill it in later.
            window.footer = MakeText(rt, footerText ?? "", 14, FontStyle.Normal,
                new Color(0.85f, 0.88f, 0.9f), TextAnchor.MiddleLeft);
            Place(window.footer.rectTransform, 18, height - 42, width - 36, 30);

            // The window is registered only after it is fully built. Any early return above leaves
            // open cleared by CloseOpen.
            open = window;

            // Any popup already open stays on top of the new window.
            UiPopup.BringToFront();

            return window;
        }

        public void SetFooter(string text)
        {
            if (footer)
                footer.text = text;
        }

        public static void CloseOpen()
        {
            if (open)
                open.Close();
        }

        public void Close()
        {
            // The field is cleared only when this window is the tracked one, so closing an older
            // window cannot untrack a newer one.
            if (open == this)
                open = null;

            ClosedFrame = Time.frameCount;
            // Destroy takes effect at the end of the frame, and open is already cleared here, so
            // onClose may safely call Show again.
            Destroy(gameObject);
            onClose?.Invoke();
        }

        private void Update()
        {
            // Escape belongs to a popup or to chat typing while either is active, so the window
            // ignores it then.
            if (!closable || UiPopup.IsOpen || ChatBox.Typing)
                return;

            // Keyboard.current is null when no keyboard is present.
            if (Keyboard.current != null && Keyboard.current.escapeKey.wasPressedThisFrame)
                Close();
        }

        private static void Place(RectTransform rt, float x, float y, float w, float h)
        {
            // Coordinates are taken from the parent's top-left corner with y growing downward,
            // which matches the positions used throughout Show.
            rt.anchorMin = rt.anchorMax = new Vector2(0, 1);
            rt.pivot = new Vector2(0, 1);
            rt.anchoredPosition = new Vector2(x, -y);
            rt.sizeDelta = new Vector2(w, h);
        }

        private static UnityEngine.UI.Text MakeText(Transform parent, string s, int size,
            FontStyle style, Color color, TextAnchor anchor)
        {
            var t = NuiView.NewRect("Text", parent).gameObject.AddComponent<UnityEngine.UI.Text>();
            t.font = UiAssets.Font("Verdana " + size, out _, out _);
            t.fontSize = size;
            t.fontStyle = style;
            t.color = color;
            t.alignment = anchor;
            // Long text wraps across the width and may run past the bottom rather than being cut
            // off.
            t.horizontalOverflow = HorizontalWrapMode.Wrap;
            t.verticalOverflow = VerticalWrapMode.Overflow;
            t.raycastTarget = false;
            // Rich-text tags in titles, rows and footers are rendered rather than shown.
            t.supportRichText = true;
            t.text = s ?? "";
            return t;
        }

        private static RectTransform MakeButton(Transform parent, string label, Action onClick, Color color)
        {
            var rt = NuiView.NewRect("Button " + label, parent);
            rt.gameObject.AddComponent<Image>().color = color;
            rt.gameObject.AddComponent<Button>().onClick.AddListener(() => onClick?.Invoke());

            var txt = MakeText(rt, label, 14, FontStyle.Bold, Color.black, TextAnchor.MiddleCenter);
            txt.rectTransform.anchorMin = Vector2.zero;
            txt.rectTransform.anchorMax = Vector2.one;
            // Zero offsets against full anchors make the caption fill the whole button.
            txt.rectTransform.offsetMin = txt.rectTransform.offsetMax = Vector2.zero;

            return rt;
        }
    }
}
