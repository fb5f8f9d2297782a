/*
 * Builds one UI control under a NuiView from a NuiControl's keyed info and redraws it as hover,
 * press, focus, check and enable state change. Build creates a child rect for each numbered entry,
 * holding a RawImage, a Text or both, then adds an InputField for edit boxes or an invisible hit
 * area for other non-static types. Build must run first, because Refresh and SetText read the
 * arrays it allocates. Pointer handlers set the hover and pressed flags and call Refresh, which
 * turns State into a slot number used to look up per-slot keys such as I1_2 or C2_1. Clicks are
 * passed to the owning view by control id.
 */
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using DriftCity.Core;

namespace DriftCity.UI
{
    public sealed class NuiControlView : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler, IPointerDownHandler, IPointerUpHandler, IPointerClickHandler
    {
        /// <summary>
        /// Type codes are compared with NuiControl.Type. Slot numbers are the suffix of per-state
        /// keys, so SlotPressed reads keys such as I1_3 and FC1_3.
        /// </summary>
        public const int Static = 1, Button = 2, Check = 3, Combo = 5, Slider = 6, Edit = 8, ListBox = 9, ScrollBar = 10, Tree = 11;
        public const int SlotNormal = 1, SlotOver = 2, SlotPressed = 3, SlotFocus = 4, SlotDisabled = 5, SlotHidden = 6;

        private NuiView owner;
        private bool selected, interactable = true;
        private UnityEngine.UI.RawImage[] images;
        private Text[] texts;
        /// <summary>
        /// Holds the nudge currently applied to a button's entries, so a change moves them by the
        /// difference instead of adding up.
        /// </summary>
        private Vector2 shift;
        private bool hover, pressed;
        public NuiControl Data { get; private set; }
        public InputField Input { get; private set; }
        public bool Checked { get; private set; }
        public bool Interactable { get { return interactable; } set { interactable = value; Refresh(); } }
        public bool Selected { get { return selected; } set { selected = value; Refresh(); } }

        public void Build(NuiView owner, NuiControl c)
        {
            this.owner = owner; Data = c;
            // The arrays hold one extra slot so index k matches the 1-based key suffix. Index 0 is
            // left for a label that SetText may add.
            int entries = Mathf.Max(1, NuiControl.Int(c.Info, "EC", 1));
            images = new RawImage[entries + 1]; texts = new Text[entries + 1];
            RectTransform full = (RectTransform)transform;
            NuiControl.TryVec2(c.I("SZ1"), out float w, out float h); full.sizeDelta = new Vector2(w, h);
            for (int k = 1; k <= entries; k++)
            {
                if (!NuiControl.TryVec2(c.I("SZ" + k), out float ww, out float hh)) { ww = w; hh = h; }
                NuiControl.TryVec2(c.I("POS" + k), out float x, out float y);
                string art = c.I("I" + k + "_1");
                string txt = c.I("T" + k);
                // An entry is an image when it names slot-1 art, or, for non-static types, when
                // any slot from 1 to 6 has art or a colour.
                bool isImage = art != null || (c.Type != Static && HasStateArt(c, k));
                // Entry 1 always gets a rect; later entries with nothing to show are skipped and
                // stay null in both arrays.
                if (!isImage && txt == null && k > 1 && c.I("C" + k + "_1") == null) continue;
                var r = NuiView.NewRect("e" + k, transform); r.anchoredPosition = new Vector2(x, -y); r.sizeDelta = new Vector2(ww, hh);
                if (isImage) { var ri = r.gameObject.AddComponent<RawImage>(); ri.raycastTarget = false; images[k] = ri; }
                if (txt != null || (c.Type == Edit && k == 1))
                {
                    RectTransform tr;
                    if (isImage) { tr = NuiView.NewRect("text", r); tr.sizeDelta = new Vector2(ww, hh); } else tr = r;
                    var t = tr.gameObject.AddComponent<Text>();
                    t.font = UiAssets.Font(c.I("FN" + k) ?? c.I("FN1"), out int fs, out var fst);
                    t.fontSize = fs; t.fontStyle = fst;
                    t.alignment = Align(NuiControl.Int(c.Info, "TA" + k, NuiControl.Int(c.Info, "TA1", 0)));
                    t.horizontalOverflow = HorizontalWrapMode.Wrap; t.verticalOverflow = VerticalWrapMode.Overflow; t.raycastTarget = false;
                    t.supportRichText = false;
                    t.color = ParseColor(c.I("FC" + k + "_1") ?? c.I("FC1_1"), Color.white);
                    // Text made only of the listed font names, such as "VerdanaTahoma", is shown
                    // as empty.
                    t.text = txt == null || Regex.IsMatch(txt, "^(Verdana|Calibri|Arial|Tahoma)+$") ? "" : txt;
                    texts[k] = t;
                }
            }
            if (c.Type == Edit)
            {
                var input = gameObject.AddComponent<InputField>();
                var text = texts[1];
                if (text == null)
                {
                    text = NuiView.NewRect("text", transform).gameObject.AddComponent<Text>();
                    text.font = UiAssets.Font(c.I("FN1"), out int fs, out _); text.fontSize = fs;
                    text.rectTransform.sizeDelta = new Vector2(w, h);
                }
                text.alignment = TextAnchor.MiddleLeft; text.color = ParseColor(c.I("FC1_1"), Color.black); text.supportRichText = false;
                input.textComponent = text; input.lineType = InputField.LineType.SingleLine;
                if ((c.IdName ?? "").Contains("PASS")) input.contentType = InputField.ContentType.Password;
                // A nearly invisible Image lets pointer raycasts hit the root, since every entry
                // graphic has raycastTarget off.
                gameObject.AddComponent<Image>().color = new Color(1, 1, 1, 0.001f);
                Input = input;
            }
            else if (c.Type != Static)
            {
                // Other non-static types get a nearly invisible hit area at POS1, placed first so
                // it sits behind the entries. Static controls get no pointer surface.
                var hit = NuiView.NewRect("hit", transform); hit.SetAsFirstSibling();
                NuiControl.TryVec2(c.I("POS1"), out float x, out float y);
                hit.anchoredPosition = new Vector2(x, -y); hit.sizeDelta = new Vector2(w, h);
                hit.gameObject.AddComponent<Image>().color = new Color(0, 0, 0, 0.001f);
            }
            Refresh();
        }

        public void SetText(string text)
        {
            // The index-0 label is checked first, so repeated calls reuse it. A centered label is
            // created only when the control has no text at all.
            foreach (var t in texts) if (t) { t.text = text; return; }
            var rt = NuiView.NewRect("text", transform); rt.sizeDelta = ((RectTransform)transform).sizeDelta;
            var label = rt.gameObject.AddComponent<Text>(); label.font = UiAssets.Font(Data.I("FN1"), out int fs, out _); label.fontSize = fs;
            label.alignment = TextAnchor.MiddleCenter; label.raycastTarget = false; label.text = text; texts[0] = label;
        }

        public void SetChecked(bool value) { Checked = value; Refresh(); }

        /// <summary>
        /// Disabled beats pressed, pressed beats focus (Selected), and focus beats hover. For
        /// example, a selected, hovered button yields SlotFocus.
        /// </summary>
        public int State { get { return Data.Type == Static ? SlotNormal : !interactable ? SlotDisabled : pressed ? SlotPressed : selected ? SlotFocus : hover ? SlotOver : SlotNormal; } }

        private void Refresh()
        {
            int state = State;
            for (int k = 1; k < images.Length; k++)
            {
                var ri = images[k]; if (ri == null) continue;
                if (Data.Type != Button && Data.Type != Check)
                {
                    DrawOther(ri, k, k == 1 ? state : SlotNormal);
                    continue;
                }
                // A check box drives entry 1 from the state and shows entry 2, the tick, at the
                // normal slot when checked and the hidden slot otherwise. Buttons drive every
                // entry from the state.
                int s = Data.Type == Button || k == 1 ? state : k == 2 ? (Checked ? SlotNormal : SlotHidden) : SlotNormal;
                string art = Data.I("I" + k + "_" + s);
                var color = StateColor(Data, k, s);
                if (Data.Type == Check && k == 2 && Checked && !interactable) color.a = 112;
                var tex = art != null ? UiAssets.Texture(art) : null;
                // The image is shown only if its alpha is non-zero and either no art is named,
                // giving a plain colour, or the texture loaded. The hidden slot's default alpha of
                // 0 therefore hides the tick.
                ri.texture = tex; ri.enabled = color.a != 0 && (art == null || tex != null);
                ri.uvRect = art != null ? UvRect(Data.I("UV" + k + "_" + s) ?? Data.I("UV" + k + "_1")) : new Rect(0, 0, 1, 1);
                ri.color = color;
            }
            if (Data.Type != Button && Data.Type != Check) return;
            var label = texts[1];
            // Non-normal states use FC1_{state} with a white fallback, so hovering with only FC1_1
            // set turns the label white.
            if (label && (Data.I("FC1_1") != null || Data.I("FC1_" + state) != null)) label.color = state == SlotNormal ? ParseColor(Data.I("FC1_1"), Color.white) : ParseColor(Data.I("FC1_" + state), Color.white);
            if (Data.Type == Button)
            {
                Vector2 want = pressed && interactable ? new Vector2(1, -1) : hover && interactable && !selected ? new Vector2(-1, 1) : Vector2.zero;
                if (want != shift)
                {
                    for (int k = 1; k < images.Length; k++)
                    {
                        // Text children of images move with their image, so only texts sitting
                        // directly on the root are moved here. Example: going from hover to
                        // pressed moves by (1,-1)-(-1,1) = (2,-2).
                        RectTransform rt = images[k] ? (RectTransform)images[k].transform : texts[k] && texts[k].transform.parent == transform ? (RectTransform)texts[k].transform : null;
                        if (rt) rt.anchoredPosition += want - shift;
                    }
                    shift = want;
                }
            }
        }

        private void DrawOther(RawImage ri, int k, int s)
        {
            // Missing state keys fall back to slot 1, and the colour then falls back to white. If
            // no texture loads, the image is hidden.
            var tex = UiAssets.Texture(Data.I("I" + k + "_" + s) ?? Data.I("I" + k + "_1")); ri.texture = tex; ri.enabled = tex != null;
            ri.uvRect = UvRect(Data.I("UV" + k + "_" + s) ?? Data.I("UV" + k + "_1"));
            ri.color = ParseColor(Data.I("C" + k + "_" + s) ?? Data.I("C" + k + "_1"), Color.white);
        }

        private static bool HasStateArt(NuiControl c, int k)
        {
            for (int s = 1; s <= 6; s++) if (c.I("I" + k + "_" + s) != null || c.I("C" + k + "_" + s) != null) return true;
            return false;
        }
        public static Color32 StateColor(NuiControl c, int k, int s)
        {
            string raw = c.I("C" + k + "_" + s);
            // Colours are hex ARGB with alpha in the top byte. Without a valid key, hidden is
            // transparent white and pressed is white with alpha 0xC8. Example: "FF804020" gives r
            // 0x80, g 0x40, b 0x20, a 0xFF.
            uint argb = s == SlotHidden ? 0xFFFFFFu : s == SlotPressed ? 0xC8FFFFFFu : 0xFFFFFFFFu;
            if (raw != null && uint.TryParse(raw, System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture, out uint parsed)) argb = parsed;
            return new Color32((byte)(argb >> 16), (byte)(argb >> 8), (byte)argb, (byte)(argb >> 24));
        }

        private static Rect UvRect(string uv)
        {
            // Values 0 and 2 give the x extent and values 1 and 5 the y extent. The height comes
            // out negative, which flips the image vertically. Example: 0,0,1,0,1,1,0,1 gives
            // Rect(0, 1, 1, -1), the same rect returned for fewer than eight values.
            var f = NuiControl.Floats(uv); if (f.Length < 8) return new Rect(0, 1, 1, -1);
            float x = Mathf.Min(f[0], f[2]), right = Mathf.Max(f[0], f[2]);
            float top = Mathf.Min(f[1], f[5]), bottom = Mathf.Max(f[1], f[5]);
            return new Rect(x, bottom, right - x, top - bottom);
        }

        private static TextAnchor Align(int ta)
        {
            // Bits 0-1 pick the horizontal position (1 center, 2 right, otherwise left) and bits
            // 2-3 the vertical one (1 middle, 2 lower, otherwise upper). For example, 5 gives
            // MiddleCenter.
            int h = ta & 3, v = (ta >> 2) & 3;
            return v == 1 ? (h == 2 ? TextAnchor.MiddleRight : h == 1 ? TextAnchor.MiddleCenter : TextAnchor.MiddleLeft)
                 : v == 2 ? (h == 2 ? TextAnchor.LowerRight : h == 1 ? TextAnchor.LowerCenter : TextAnchor.LowerLeft)
                 : (h == 2 ? TextAnchor.UpperRight : h == 1 ? TextAnchor.UpperCenter : TextAnchor.UpperLeft);
        }

        public static Color ParseColor(string hex, Color fallback) => NuiControl.TryColor(hex, out byte r, out byte g, out byte b, out byte a) ? new Color32(r, g, b, a) : fallback;

        public event System.Action<bool> Hovered;
        public void OnPointerEnter(PointerEventData e) { hover = true; Refresh(); Hovered?.Invoke(true); }
        /// <summary>
        /// Exit also clears pressed, so dragging off a held control drops its pressed look.
        /// </summary>
        public void OnPointerExit(PointerEventData e) { hover = false; pressed = false; Refresh(); Hovered?.Invoke(false); }
        public void OnPointerDown(PointerEventData e) { if (!interactable) return; pressed = true; Refresh(); }
        public void OnPointerUp(PointerEventData e) { pressed = false; Refresh(); }
        public void OnPointerClick(PointerEventData e)
        {
            // A check box toggles before the sound and the click event. A control with an empty id
            // plays the sound but raises no event.
            if (!interactable || Data.Type == Static) return;
            if (Data.Type == Check) { Checked = !Checked; Refresh(); }
            UiSounds.Click();
            if (!string.IsNullOrEmpty(Data.IdName)) owner.RaiseClick(Data.IdName);
        }
    }
}
