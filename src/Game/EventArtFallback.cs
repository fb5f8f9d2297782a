using System.Collections.Generic;
using System.Globalization;
using UnityEngine;
using UnityEngine.UI;
using DriftCity.Core;
using DriftCity.Net;
using DriftCity.UI;

namespace DriftCity.Game
{
    /// <summary>Stand-ins for event windows whose art never ships. A control whose sheet is
    /// missing is moved onto a sibling sheet that exists, or else gets a tinted plane of its own
    /// size so the window keeps its size, position and hit zones; a control whose art is present
    /// is left exactly as it is.</summary>
    public static class EventArtFallback
    {
        /// <summary>Below this a control is a small badge or a thin strip, not a panel.</summary>
        public const float PanelMinWidth = 160f, PanelMinHeight = 90f;

        /// <summary>
        /// Kept per dialog id for the life of the process. Every Apply appends to it, across views
        /// of the same dialog.
        /// </summary>
        private static readonly Dictionary<int, List<string>> replaced = new Dictionary<int, List<string>>();

        /// <summary>Which controls of a dialog got a stand-in.</summary>
        public static IReadOnlyList<string> Replaced(int dialog)
            => replaced.TryGetValue(dialog, out var r) ? r : new List<string>();

        /// <summary>The stand-in colour for a dialog.</summary>
        public static Color Tint(int dialog)
        {
            // Dialogs not listed here get the neutral default. Every tint has alpha 0.94.
            switch (dialog)
            {
                case HarvestScreens.AutumnDialog: case HarvestScreens.ThanksDialog: return new Color(0.16f, 0.12f, 0.07f, 0.94f);
                case HarvestScreens.ValenDialog: case HarvestScreens.ExpDialog: case HarvestScreens.GiftDialog: return new Color(0.22f, 0.10f, 0.16f, 0.94f);
                case XmasTree.Dialog: return new Color(0.06f, 0.16f, 0.10f, 0.94f);
                default: return new Color(0.10f, 0.11f, 0.14f, 0.94f);
            }
        }

        /// <summary>True for a control with art, but whose art no sheet in the archive carries.</summary>
        public static bool Missing(NuiControl c)
        {
            string file = c?.I("I1_1");
            if (string.IsNullOrEmpty(file)) return false; // nothing to have, nothing to mind
            try { return UiAssets.Texture(file) == null; }
            catch { return true; } // a malformed sheet name is as gone as a missing one
        }

        /// <summary>Gives each control of the view whose art is missing an alternate sheet or a
        /// stand-in. Returns how many controls got one.</summary>
        public static int Apply(NuiView v)
        {
            // A null view, or one without dialog data, gets nothing and leaves no record.
            if (!v || v.Dialog == null) return 0;
            int dlg = v.Dialog.Id;
            if (!replaced.TryGetValue(dlg, out var done)) replaced[dlg] = done = new List<string>();
            {
                int count = 0;
                foreach (var view in v.GetComponentsInChildren<NuiControlView>(true))
                {
                    // A stand-in already in place is checked by name.
                    if (view.transform.Find("art stand-in")) continue;
                    // Controls with their art present, or with no art name at all, are left
                    // untouched.
                    if (!Missing(view.Data)) continue;
                    // An alternate sheet wins over a tinted plane and is recorded with a suffix.
                    // Without an IdName, the numeric Id is recorded.
                    if (UseAlternate(view)) { done.Add((view.Data.IdName ?? view.Data.Id.ToString()) + " (alternate sheet)"); count++; continue; }
                    float w0 = ((RectTransform)view.transform).sizeDelta.x, h0 = ((RectTransform)view.transform).sizeDelta.y;
                    bool band = view.Data.Type == (int)NuiControl.Kind.Static || view.Data.Type == (int)NuiControl.Kind.Text;
                    // a thin divider or scrollbar track is the window's art, not a panel to cover
                    if (!band && (w0 < PanelMinWidth || h0 < PanelMinHeight)) continue;
                    var rt = NuiView.NewRect("art stand-in", view.transform);
                    // First sibling so it draws behind the control's own children, since Unity UI
                    // draws in hierarchy order.
                    rt.SetAsFirstSibling();
                    NuiControl.TryVec2(view.Data.I("POS1"), out float px, out float py);
                    // POS1's y grows downward, while anchoredPosition's y grows upward.
                    rt.anchoredPosition = new Vector2(px, -py);
                    var size = ((RectTransform)view.transform).sizeDelta;
                    rt.sizeDelta = size;
                    var img = rt.gameObject.AddComponent<Image>();
                    // Off, so the plane never takes clicks from the control's own hit zones.
                    img.raycastTarget = false;
                    var c = Tint(dlg);
                    // a static control missing its art is a block of the event's colour, not a panel
                    // to tint darker: keep the hue, bring up the value
                    img.color = band ? new Color(c.r * 1.8f, c.g * 1.8f, c.b * 1.8f, .95f) : c;
                    // Blocks smaller than 30×14 get no label.
                    if (band && size.x >= 30 && size.y >= 14 && !HasText(view))
                        // a static block with no text of its own still has to say what it is,
                        // so the slot goes by its IdName
                        {
                            var lt = NuiView.NewRect("label", rt);
                            lt.anchorMin = Vector2.zero; lt.anchorMax = Vector2.one;
                            lt.offsetMin = lt.offsetMax = Vector2.zero;
                            var tx = lt.gameObject.AddComponent<Text>();
                            tx.font = UiAssets.Font("Verdana 12", out _, out _);
                            // 45% of the height, clamped to 9-14: a height of 24 gives 11, and a
                            // height of 40 gives 14.
                            tx.fontSize = Mathf.Clamp(Mathf.RoundToInt(size.y * .45f), 9, 14);
                            tx.alignment = TextAnchor.MiddleCenter;
                            tx.color = new Color(1, .92f, .75f);
                            tx.raycastTarget = false;
                            tx.text = Label(view.Data.IdName);
                        }
                    done.Add(view.Data.IdName ?? view.Data.Id.ToString());
                    count++;
                }
                // Counts this call only; the per-dialog list spans all calls.
                return count;
            }
        }

        /// <summary>A sheet name '{prefix}_{name}{plane}{serial}.dds' (two-digit plane, serial
        /// after it) falls back to the nearest lower serial of the same plane that exists, serial 1
        /// being written without a number. Null when there is none.</summary>
        public static string Alternate(string reference)
        {
            if (string.IsNullOrEmpty(reference)) return null;
            // The prefix runs to the first underscore; stem keeps that underscore.
            int under = reference.IndexOf('_');
            if (under < 0 || !reference.EndsWith(".dds")) return null;
            string stem = reference.Substring(0, under + 1);
            // Drops the prefix and the four characters of ".dds".
            string name = reference.Substring(under + 1, reference.Length - under - 5);
            int digits = 0; while (digits < name.Length && char.IsDigit(name[name.Length - 1 - digits])) { digits++; }
            // A name whose digits are the plane alone has no serial below 1 to fall back to.
            if (digits < 3) return null; // no two-digit plane in it
            // Example: 'ui_coupon013.dds' gives sheet 'coupon', plane '01' and serial 3, and tries
            // 'ui_coupon012.dds' and then 'ui_coupon01.dds'.
            string sheet = name.Substring(0, name.Length - digits), number = name.Substring(name.Length - digits);
            string plane = number.Substring(0, 2);
            int last = int.Parse(number.Substring(2));
            // A serial of 0 or 1 never enters the loop.
            for (int n = last - 1; n >= 1; n--)
            {
                string candidate = stem + sheet + plane + (n == 1 ? "" : n.ToString()) + ".dds";
                // A candidate that throws counts as absent, and the search goes on to the next
                // lower serial.
                try { if (UiAssets.Texture(candidate)) return candidate; } catch { }
            }
            return null;
        }

        /// <summary>Putting a control onto the alternate sheet when there is one - RawImage.texture
        /// replaced in place.</summary>
        private static bool UseAlternate(NuiControlView view)
        {
            string tile = Alternate(view.Data.I("I1_1"));
            if (tile == null) return false;
            // Needs a child "e1" carrying a RawImage; without one the control falls back to a
            // tinted plane.
            var e1 = view.transform.Find("e1");
            var raw = e1 ? e1.GetComponent<RawImage>() : null;
            if (!raw) return false;
            raw.texture = UiAssets.Texture(tile);
            // White, so the sheet shows with no tint over it.
            raw.color = Color.white;
            raw.enabled = true;
            return true;
        }

        /// <summary>True when the control already shows a text of its own.</summary>
        private static bool HasText(NuiControlView view)
        {
            foreach (var t in view.GetComponentsInChildren<Text>(true))
                if (t.transform.parent && t.transform.parent.name != "label" && !string.IsNullOrEmpty(t.text)) return true;
            return false;
        }

        /// <summary>'quickward_list_winner' to 'Winner', 'coupon_tip_01' to 'Tip 01'.</summary>
        public static string Label(string idName)
        {
            if (string.IsNullOrEmpty(idName)) return "";
            // names ending '..._01' or '..._1': the number never says what the
            // control is, so the part before it does
            string[] parts = idName.Split('_');
            // Only the last underscore part is kept, unless it has two characters or fewer; then
            // the part before it leads. 'tip_01' has only two parts and gives '01'.
            string head = parts[parts.Length - 1];
            if (head.Length <= 2 && parts.Length > 2) head = parts[parts.Length - 2] + " " + head;
            // Invariant culture keeps the casing the same on every machine locale.
            return CultureInfo.InvariantCulture.TextInfo.ToTitleCase(head.ToLowerInvariant());
        }
    }
}
