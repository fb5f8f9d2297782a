/*
 * Shows one hover window at a time for a bag entry, a visual-shop part or a licence. Each `Show`
 * method builds a list of (control id, text) pairs and hands it to `Open`, which stacks the lines,
 * hides the dialog's unused controls, sizes the background and calls `Place` to set it beside the
 * anchor rectangle. `view`, `anchor` and `anchored` are shared with `Hide` and the `Follower`
 * component, which closes the window in `LateUpdate` once its anchor is destroyed or deactivated.
 */
using System;
using System.Collections.Generic;
using DriftCity.Core;
using DriftCity.UI;
using UnityEngine;
using UnityEngine.UI;

namespace DriftCity.Game
{
    /// <summary>
    /// The hover window: a name, the time it has left, what it does and what it costs.
    /// Drawn above everything, placed beside the slot it describes and closed when that
    /// slot goes away; it never takes a click.
    /// </summary>
    public static class ItemTooltip
    {
        /// <summary>
        /// The single open window; `Open` reuses it when the dialog id matches.
        /// </summary>
        static NuiView view;
        static RectTransform anchor;
        /// <summary>
        /// Tracks whether an anchor was given, so that a destroyed anchor can be told apart from a
        /// window opened with none.
        /// </summary>
        static bool anchored;

        /// <summary>
        /// Uses Unity's object truth test, so a destroyed view also reads as closed.
        /// </summary>
        public static bool IsOpen => view;
        public static NuiView View => view;

        public static void Show(BagEntry e, RectTransform near)
        {
            if (e == null) { Hide(); return; }
            if (e.Kind == BagKind.Licence)
            {
                ShowLicence(Licences.Get(e.LicenceId), near);
                return;
            }
            var lines = new List<(string Id, string Text)>();
            // A count is appended only when it is above 1, for example "Nitro (3)".
            string name = e.Name + (e.Count > 1 ? $" ({e.Count})" : "");
            lines.Add(("ID_ITEMINFO_NAME", name));
            // Loose parts look up their set through the part itself, stacks through their id;
            // other kinds never count as set parts.
            var set = e.Kind == BagKind.Part ? SetParts.Of(e.Part)
                : e.Kind == BagKind.Stack ? SetParts.Get(e.Id) : null;
            if (e.Kind == BagKind.Part && e.Part != null)
            {
                // Without a set, the required level comes from the part's grade clamped to 0 to 2,
                // so grade 3 uses the grade 2 level.
                int level = set?.Level ?? PerfRules.ReqLevel[Mathf.Clamp(e.Part.Grade, 0, 2)];
                lines.Add(("ID_ITEMINFO_REQLEVEL", ItemCatalog.Text("10360", "Required Level: %d", level)));
                lines.Add(("ID_ITEMINFO_DESC_ADV1", ItemCatalog.PartStat(e.Part)));
            }
            else if (set != null)
            {
                lines.Add(("ID_ITEMINFO_REQLEVEL", ItemCatalog.Text("10360", "Required Level: %d", set.Level)));
                // A set part held as a stack has no `PerfPart`, so a temporary one is built from
                // the set's type, grade and id to reuse the part stat line.
                lines.Add(("ID_ITEMINFO_DESC_ADV1", ItemCatalog.PartStat(new PerfPart
                    { Type = set.Type, Grade = set.Grade, Item = set.Id })));
            }
            // The period line is always added, even for entries whose text is empty.
            lines.Add(("ID_ITEMINFO_EXPIRE", ItemPeriods.Line(e)));
            string desc = ItemCatalog.Desc(e);
            if (!string.IsNullOrEmpty(desc)) lines.Add(("ID_ITEMINFO_DESC", desc));
            long sell = ItemUse.SellPrice(e);
            if (sell > 0) lines.Add(("ID_ITEMINFO_MITO", ItemCatalog.Text("11327", "%d Mito", sell)));
            if (!ItemUse.Tradeable(e)) lines.Add(("ID_ITEMINFO_BIND", ItemCatalog.Text("10738", "Non-tradeable")));
            if (e.Kind == BagKind.Stack)
            {
                string fx = ItemUse.BuffLine(e.Id);
                if (fx != null) lines.Add(("ID_ITEMINFO_DESC_ADV2", fx));
            }
            Open(1320000, "ID_ITEMINFO_BG", lines, near);
        }

        /// <summary>
        /// The same window for a visual-shop part: its name, an unlimited period, its
        /// description, its bonus and the slot it goes in.
        /// </summary>
        public static void ShowVisual(PartItem part, RectTransform near)
        {
            if (part == null) { Hide(); return; }
            var lines = new List<(string Id, string Text)>
            {
                ("ID_ITEMINFO_NAME", part.Name),
                ("ID_ITEMINFO_EXPIRE", Text("10282", "Usage Period: Unlimited")),
            };
            string desc = ItemCatalog.Clean(part.Desc);
            if (desc.Length > 0) lines.Add(("ID_ITEMINFO_DESC", desc));
            if (part.BonusText.Length > 0) lines.Add(("ID_ITEMINFO_DESC_ADV1", part.BonusText));
            lines.Add(("ID_ITEMINFO_BIND", PartsCatalog.SlotName(part.Slot)));
            Open(1320000, "ID_ITEMINFO_BG", lines, near);
        }

        /// <summary>A GUI string by id: the game's own text file wins, the original reads as fallback.</summary>
        private static string Text(string key, string fallback, params object[] args) => ItemCatalog.Text(key, fallback, args);

        /// <summary>
        /// The licence's window: the GREY one for a licence she does not hold, the NORMAL
        /// one for one she has, with its conditions and its bonus effect.
        /// </summary>
        public static void ShowLicence(Licence l, RectTransform near)
        {
            if (l == null) { Hide(); return; }
            var p = PlayerProfile.Current;
            // Held or not decides both the control-id prefix and the dialog opened, so the two
            // states use different layouts.
            bool held = p != null && p.Licences.Contains(l.Id);
            string pre = held ? "ID_LISENCEINFO_NORMAL_" : "ID_LISENCEINFO_GREY_";
            var lines = new List<(string, string)> { (pre + "TITLE", l.Name) };
            lines.Add((pre + "CONDITIONTITLE", ItemCatalog.Text("11263", "[Requirement]")));
            var conds = LicenceInfo.ConditionLines(l, p);
            string[] ord = { "1ST", "2ND", "3RD" };
            // At most 15 conditions are shown, with suffixes 1ST, 2ND, 3RD, then 4TH up to 15TH.
            for (int i = 0; i < conds.Count && i < 15; i++)
                lines.Add((pre + "CONDITION" + (i < 3 ? ord[i] : (i + 1) + "TH"), conds[i]));
            lines.Add((pre + "EFFECTTITLE", ItemCatalog.Text("11264", "[Bonus Effect]")));
            lines.Add((pre + "EFFECT", ItemCatalog.Clean(l.EffectText)));
            Open(held ? 1360000 : 1370000, pre + "BASE", lines, near);
        }

        public static void Hide()
        {
            // Closes through the manager only when both exist; the shared state is cleared either
            // way.
            if (view && UiManager.Instance) UiManager.Instance.Close(view);
            view = null;
            anchor = null;
            anchored = false;
        }

        /// <summary>
        /// Lays the lines out from the top, each the height of its own text, switches
        /// off the window's other controls and sizes the background to fit.
        /// </summary>
        static void Open(int dialog, string bgId, List<(string Id, string Text)> lines, RectTransform near)
        {
            var m = UiManager.Instance;
            if (!m) return;
            // A different dialog id replaces the open window, while the same id reuses it in
            // place.
            if (view && view.Dialog.Id != dialog) Hide();
            if (!view) view = m.Open(dialog);
            if (!view) return;
            anchor = near;
            anchored = near != null;
            // Adds the `Follower` only once per view object.
            if (!view.TryGetComponent<Follower>(out _)) view.gameObject.AddComponent<Follower>();
            var used = new HashSet<string>();
            // Lines stack from `y` = 8 with 2 between them. For example, heights 16 and 30 leave
            // `y` at 58, so the background becomes 174 by 64.
            const float pad = 8f, width = 174f;
            float y = pad;
            foreach (var line in lines)
            {
                var host = view.Control(line.Id);
                // A line whose control the dialog lacks is skipped and not marked used, so that
                // control is hidden below.
                if (!host) continue;
                used.Add(line.Id);
                host.gameObject.SetActive(true);
                host.SetText(line.Text);
                var rt = (RectTransform)host.transform;
                var t = host.GetComponentInChildren<Text>(true);
                float h = 16;
                if (t)
                {
                    t.horizontalOverflow = HorizontalWrapMode.Wrap;
                    var tr = t.rectTransform;
                    // Wraps at no less than 80 wide; the preferred height is divided by
                    // `pixelsPerUnit` to get layout units and kept at 14 or more.
                    float w = Mathf.Max(80, tr.sizeDelta.x);
                    h = Mathf.Max(14, t.cachedTextGenerator.GetPreferredHeight(line.Text ?? "",
                            t.GetGenerationSettings(new Vector2(w, 0))) / Mathf.Max(0.01f, t.pixelsPerUnit));
                    tr.sizeDelta = new Vector2(w, h);
                    if (tr != rt) tr.anchoredPosition = Vector2.zero;
                    var sh = host.transform.Find("e1") as RectTransform;
                        if (sh && sh != tr) sh.sizeDelta = new Vector2(w, h);
                }
                // Negative y places each line downward from the top of the window.
                rt.anchoredPosition = new Vector2(rt.anchoredPosition.x, -y);
                rt.sizeDelta = new Vector2(rt.sizeDelta.x, h);
                y += h + 2f;
            }
            // Every control that is neither the background nor a filled line is switched off, so
            // leftovers from an earlier show on the same dialog disappear.
            foreach (var c in view.Controls)
                if (c.Data.IdName != bgId && !used.Contains(c.Data.IdName))
                    c.gameObject.SetActive(false);
            var bg = view.Control(bgId);
            if (bg)
            {
                bg.gameObject.SetActive(true);
                var brt = (RectTransform)bg.transform;
                brt.anchoredPosition = Vector2.zero;
                brt.sizeDelta = new Vector2(width, y + 6);
                if (!bg.TryGetComponent<Image>(out var img)) img = bg.gameObject.AddComponent<Image>();
                // The colour comes from the control's `C1_1` data, with translucent black as the
                // default.
                img.color = NuiControlView.ParseColor(bg.Data.I("C1_1"), new Color(0, 0, 0, 0.7f));
                img.raycastTarget = false;
                // Moved first among its siblings so it draws behind the lines.
                bg.transform.SetAsFirstSibling();
            }
            // Every graphic, inactive ones included, stops catching raycasts, so the window never
            // takes a click from the slots under it.
            foreach (var g in view.GetComponentsInChildren<Graphic>(true)) g.raycastTarget = false;
            Place(view, near, new Vector2(width, y + 6));
            // Last sibling draws above the other open windows.
            view.transform.SetAsLastSibling();
        }

        /// <summary>Beside the slot, dragged back on screen rather than off it.</summary>
        static void Place(NuiView v, RectTransform near, Vector2 size)
        {
            // Moves the view's `origin` child rather than the view, and does nothing when that
            // child or the canvas root is missing.
            var origin = v.transform.Find("origin") as RectTransform;
            var canvas = UiManager.Instance.Root as RectTransform;
            if (!origin || !canvas) return;
            Vector2 p;
            if (near)
            {
                var b = new Vector3[4];
                near.GetWorldCorners(b);
                // World corners come bottom-left, top-left, top-right, bottom-right, so `r` is the
                // slot's top-right and `l` its top-left, both in canvas space.
                var r = canvas.InverseTransformPoint(b[2]);
                var l = canvas.InverseTransformPoint(b[1]);
                p = new Vector2(r.x + 6, r.y);
                // If the window would pass the right edge, it flips to the slot's left side, 6
                // units away.
                if (p.x + size.x > canvas.rect.xMax) p.x = l.x - 6 - size.x;
            }
            else
                p = new Vector2(canvas.rect.xMin + 20, canvas.rect.yMax - 20);
            // `p` is the window's top-left, so y is clamped to at least `yMin + size.y` to keep
            // its bottom on screen.
            p.y = Mathf.Clamp(p.y, canvas.rect.yMin + size.y, canvas.rect.yMax);
            p.x = Mathf.Clamp(p.x, canvas.rect.xMin, canvas.rect.xMax - size.x);
            origin.position = canvas.TransformPoint(new Vector3(p.x, p.y, 0));
        }

        /// <summary>
        /// Closes the tooltip once its anchor is destroyed or inactive; views without an anchor
        /// stay open until `Hide`.
        /// </summary>
        class Follower : MonoBehaviour
        {
            void LateUpdate()
            {
                // Acts only for the current view, so a stale component on a replaced view does
                // nothing.
                if (view != GetComponent<NuiView>()) return;
                if (anchored && (!anchor || !anchor.gameObject.activeInHierarchy)) Hide();
            }
        }
    }
}
