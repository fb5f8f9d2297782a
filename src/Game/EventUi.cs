using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.UI;
using DriftCity.Core;
using DriftCity.UI;

namespace DriftCity.Game
{
    // Shared look for the event popups, laid out from the live control rects.
    internal static class EventUi
    {
        // Show a drawable item next to a label, or hide it when there isn't one.
        public static void Icon(NuiView v, string control, string item, bool show = true)
        {
            // A missing view or control is ignored, so callers can pass names that this menu
            // lacks.
            NuiControlView c = !v ? null : v.Control(control);
            if (!c) { return; }
            c.gameObject.SetActive(show);
            if (!show) { return; }
            RectTransform slot = c.transform.Find("event icon") as RectTransform;
            if (string.IsNullOrEmpty(item)) { if (slot) { slot.gameObject.SetActive(false); } return; }
            Texture2D t = OriginalMenus.ItemIcon(item, out Rect uv);
            // With no icon of its own, the item tries the common image set and then the
            // not-available picture. If all three miss, the slot is hidden further down.
            if (!t) { t = OriginalMenus.CmnImage(1870000, item, out uv); }
            if (!t) { t = OriginalMenus.NotAvailableIcon(out uv); }
            if (!slot)
            {
                // No icon slot on this control yet, so add one sized to the
                // control or to its first child with a real width.
                slot = NuiView.NewRect("event icon", c.transform);
                RectTransform clip = (RectTransform)c.transform;
                // Widths of 4 or less count as unsized, and a 64 by 64 box is used instead.
                Vector2 box = clip.sizeDelta.x > 4f ? clip.sizeDelta : new Vector2(64f, 64f);
                foreach (Transform ch in c.transform)
                {
                    if (ch is RectTransform child && child.sizeDelta.x > 4f) { box = child.sizeDelta; break; }
                }
                // The slot is capped at 64 and centred by half the spare room. A 100 by 80 box
                // gives a 64 by 64 slot at (18, -8), with y negated because rows run downward.
                slot.sizeDelta = new Vector2(Mathf.Min(64f, box.x), Mathf.Min(64f, box.y));
                slot.anchoredPosition = new Vector2((box.x - slot.sizeDelta.x) / 2f, -(box.y - slot.sizeDelta.y) / 2f);
                // The icon takes no clicks, so the control under it still gets them.
                slot.gameObject.AddComponent<RawImage>().raycastTarget = false;
            }
            slot.gameObject.SetActive(t);
            RawImage raw = slot.GetComponent<RawImage>();
            raw.texture = t;
            raw.uvRect = uv;
            raw.color = Color.white;
        }

        public static void Alpha(NuiView v, string control, float a)
        {
            NuiControlView c = !v ? null : v.Control(control);
            if (!c) { return; }
            // Inactive children are included, so parts shown later already carry the alpha.
            foreach (Graphic g in c.GetComponentsInChildren<Graphic>(true))
            {
                Color col = g.color; col.a = a; g.color = col;
            }
        }

        public static void Backdrop(NuiView v, Vector2 pos, Vector2 size)
        {
            if (!v) { return; }
            NuiControlView any = v.Controls.FirstOrDefault();
            // The backdrop sits beside the controls so it shares their coordinates. A view with no
            // controls takes it directly.
            Transform parent = any ? any.transform.parent : v.transform;
            RectTransform bg = NuiView.NewRect("event backdrop", parent);
            // The caller gives y as running downward, so it is negated here.
            bg.anchoredPosition = new Vector2(pos.x, -pos.y);
            bg.sizeDelta = size;
            // As first sibling it draws behind every control.
            bg.SetAsFirstSibling();
            Graphic img = bg.gameObject.AddComponent<Image>();
            img.color = new Color(0.08f, 0.1f, 0.14f, 0.94f);
            // It catches clicks so they don't fall through to whatever lies beneath the popup.
            img.raycastTarget = true;
        }

        // Hide every decoded control except the named ones, so a menu shows only
        // what this event uses.
        public static void HideAll(NuiView v, System.Func<string, bool> keep)
        {
            if (!v) { return; }
            foreach (NuiControlView c in v.Controls)
            {
                // Controls without an id name are never hidden.
                if (c && c.Data.IdName != null && !keep(c.Data.IdName)) { c.gameObject.SetActive(false); }
            }
        }

        // \n in the text tables is a literal escape, not a line break.
        public static string T(string key, string fallback, params object[] args) =>
            ItemCatalog.Text(key, fallback, args).Replace("\\n", "\n");

        // Mission text carries the original image markup; its tags are mapped
        // onto <pimg.
        public static string Ment(string key)
        {
            string s = GameTables.Text(key) ?? "";
            // The table hands back the key itself when it has no text, and that counts as no text.
            if (s == key) { return ""; }
            s = s.Replace("\\n", "\n");
            return Regex.Replace(s, @"<(daymissionimg|ghrestaurantimg|ghdistributionimg|eventimg|dormantimg|mita500img|bacchusimg) ", "<pimg ");
        }

        // Plays an event sound from the sfx folder.
        public static void Sfx(string name) => AudioLibrary.PlaySfx("sfx/" + name);
    }
}
