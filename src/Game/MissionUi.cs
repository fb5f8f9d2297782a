/*
 * Shared helpers for the mission HUD. The four static fields hold the single open dialogue window,
 * its portrait, its parsed pages and the current page. Script opens the window and wires its
 * buttons to closures that read those fields, ScriptLines swaps new pages into the already open
 * window, and CloseScript clears them. The remaining methods stand alone: the call alert, Tab key
 * detection, seven-digit timer images, plain text labels, a one-time dialog offset and a yes/no
 * popup.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.InputSystem;
using DriftCity.Core;
using DriftCity.Net;
using DriftCity.UI;

namespace DriftCity.Game
{
    /// <summary>Common mission HUD: accepting guide pages, the call alert, and the tab panel.</summary>
    public static class MissionUi
    {
        /// <summary>
        /// These four fields are read by the button handlers that Script registers, so ScriptLines
        /// can change what Next and Prev page through.
        /// </summary>
        static NuiView script;
        static RawImage portrait;
        static List<ScriptPage> pages;
        static int page;

        /// <summary>
        /// True only while the window object exists and the UI manager still reports it open.
        /// </summary>
        public static bool ScriptOpen => script && UiManager.Instance && UiManager.Instance.IsOpen(script);

        /// <summary>
        /// This overload uses the standard accept button and no previous or next quest links.
        /// </summary>
        public static NuiView Script(string ment, string fallbackTitle, bool accept = false,
            Action onAccept = null, Action onClose = null) =>
            Script(ment, fallbackTitle, accept, onAccept, onClose,
                "ID_QUESTDIALOG_ACCEPT", null, null);

        public static NuiView Script(string ment, string fallbackTitle, bool accept,
            Action onAccept, Action onClose, string acceptButton,
            Action prevQuest = null, Action nextQuest = null)
        {
            // An explicit null also falls back to the standard accept id.
            acceptButton ??= "ID_QUESTDIALOG_ACCEPT";
            UiManager ui = UiManager.Instance;
            if (!ui) return null;
            // "<sub_text" tags are rewritten to "<text" before parsing, so the parser treats them
            // as text tags.
            pages = NpcScript.Parse((ment ?? "").Replace("<sub_text", "<text"));
            // An empty script still gets one page with the fallback speaker, so pages[page] stays
            // in range.
            if (pages.Count == 0) pages.Add(new ScriptPage { Speaker = fallbackTitle });
            // Any earlier window is closed first, which also clears the portrait so a new one is
            // built for this window.
            CloseScript();
            script = ui.Open(600000);
            if (!script) return null;
            page = 0;
            // These nine controls are hidden for every script; only the quest links are shown
            // again later, by render.
            foreach (string id in new[] { "ID_QUESTDIALOG_RECV", "ID_QUESTDIALOG_REWARD",
                "ID_QUESTDIALOG_PREVNEXT_PREV", "ID_QUESTDIALOG_PREVNEXT_NEXT",
                "ID_QUESTDIALOG_WHATISUC", "ID_QUESTDIALOG_UCACCEPT",
                "ID_QUESTDIALOG_VCDENY", "ID_QUESTDIALOG_VC44", "ID_QUESTDIALOG_VC88" })
                script.SetVisible(id, false);
            Action render = null;
            // The closure captures this call's arguments and redraws the current page; the Next
            // and Prev handlers call it again after moving the page.
            render = () =>
            {
                if (!script) return;
                var pg = pages[page];
                script.SetText("ID_QUESTDIALOG_NAME", pg.Speaker ?? fallbackTitle);
                script.SetText("ID_QUESTDIALOG_CONTENT_1ST",
                    string.Join("\n", pg.Lines.Select(l => l.Replace("$name", PlayerProfile.Current?.Name ?? "Driver"))));
                script.SetText("ID_QUESTDIALOG_CONTENT_2ND", "");
                script.SetText("ID_QUESTDIALOG_CONTENT_3RD", "");
                // The last page shows the accept button when accepting, or Done otherwise. Deny
                // shows on every page of an accept script.
                bool last = page == pages.Count - 1;
                script.SetVisible("ID_QUESTDIALOG_PREV", page > 0);
                script.SetVisible("ID_QUESTDIALOG_NEXT", !last);
                // The standard accept id is hidden first, so a custom acceptButton takes its place
                // rather than appearing next to it.
                script.SetVisible("ID_QUESTDIALOG_ACCEPT", false);
                script.SetVisible(acceptButton, last && accept);
                script.SetVisible("ID_QUESTDIALOG_DENY", accept);
                script.SetVisible("ID_QUESTDIALOG_DONE", last && !accept);
                script.SetVisible("ID_QUESTDIALOG_PREVNEXT_PREV", prevQuest != null);
                script.SetVisible("ID_QUESTDIALOG_PREVNEXT_NEXT", nextQuest != null);
                ShowPortrait(pg.Portrait);
            };
            render();
            // Clamping holds page in range. With three pages on page 2, Next keeps it at 2.
            ui.On("ID_QUESTDIALOG_NEXT", _ => { page = Mathf.Min(page + 1, pages.Count - 1); render(); });
            ui.On("ID_QUESTDIALOG_PREV", _ => { page = Mathf.Max(page - 1, 0); render(); });
            // Accepting does not close the window; onAccept decides what happens next.
            ui.On(acceptButton, _ => onAccept?.Invoke());
            if (prevQuest != null) ui.On("ID_QUESTDIALOG_PREVNEXT_PREV", _ => prevQuest());
            if (nextQuest != null) ui.On("ID_QUESTDIALOG_PREVNEXT_NEXT", _ => nextQuest());
            // Deny and Done both close the window before calling onClose.
            ui.On("ID_QUESTDIALOG_DENY", _ => { CloseScript(); onClose?.Invoke(); });
            ui.On("ID_QUESTDIALOG_DONE", _ => { CloseScript(); onClose?.Invoke(); });
            return script;
        }

        /// <summary>Show the last page of further dialogue in the open script window,
        /// with the accept button visible.</summary>
        public static void ScriptLines(string ment, string fallbackTitle)
        {
            if (!script) return;
            // The local list shadows the field. It is stored only when it is non-empty, so an
            // empty script leaves the window unchanged.
            var pages = NpcScript.Parse((ment ?? "").Replace("<sub_text", "<text"));
            if (pages.Count == 0) return;
            MissionUi.pages = pages;
            // The view jumps straight to the last page, and Prev and Next are hidden below.
            page = pages.Count - 1;
            ScriptPage pg = pages[page];
            script.SetText("ID_QUESTDIALOG_NAME", pg.Speaker ?? fallbackTitle);
            script.SetText("ID_QUESTDIALOG_CONTENT_1ST",
                string.Join("\n", pg.Lines.Select(l => l.Replace(
                    "$name", PlayerProfile.Current?.Name ?? "Driver"))));
            script.SetVisible("ID_QUESTDIALOG_PREV", false);
            script.SetVisible("ID_QUESTDIALOG_NEXT", false);
            // This shows the standard accept id, not any custom acceptButton that Script was
            // given.
            script.SetVisible("ID_QUESTDIALOG_ACCEPT", true);
            ShowPortrait(pg.Portrait);
        }

        static void ShowPortrait(string name)
        {
            if (!script) return;
            // The portrait is built once per window; CloseScript clears the reference so the next
            // window builds its own.
            if (!portrait)
            {
                RectTransform r = NuiView.NewRect("Portrait", script.transform);
                r.anchorMin = r.anchorMax = r.pivot = new Vector2(0f, 0f);
                r.anchoredPosition = new Vector2(10f, 10f);
                r.sizeDelta = new Vector2(300f, 420f);
                // As the first sibling it is drawn behind the dialog's other controls, anchored 10
                // units in from the bottom-left corner.
                r.SetAsFirstSibling();
                portrait = r.gameObject.AddComponent<RawImage>();
                portrait.raycastTarget = false;
            }
            Texture2D tex = string.IsNullOrEmpty(name) ? null : UiAssets.Texture(name + ".dds");
            portrait.texture = tex;
            portrait.enabled = tex != null;
            // A negative height in uvRect flips the texture vertically.
            portrait.uvRect = new Rect(0f, 1f, 1f, -1f);
            if (tex)
                portrait.rectTransform.sizeDelta = new Vector2(420f * tex.width / Mathf.Max(1, tex.height), 420f);
        }

        public static void CloseScript()
        {
            if (script && UiManager.Instance) UiManager.Instance.Close(script);
            script = null;
            portrait = null;
        }

        public static NuiView CallMission(Action accept, Action refuse)
        {
            UiManager ui = UiManager.Instance;
            if (!ui) return null;
            // Any alert that is already showing is closed first, so only one is ever open.
            NuiView old = ui.Find(InstantMissions.CallId);
            if (old) ui.Close(old);
            NuiView view = ui.Open(InstantMissions.CallId);
            if (!view) return null;
            // The integer Range excludes its upper bound, so mine is 1 to 4 and exactly one notify
            // variant is visible.
            int mine = UnityEngine.Random.Range(1, 5);
            for (int i = 1; i <= 4; i++) view.SetVisible("ID_INSTANTMISSION_NOTIFY" + i, i == mine);
            AudioLibrary.PlaySfx("sfx/SID_SYSWIN_CREATE", 1f);
            // The tab button accepts: it closes the alert, plays a sound, then calls accept.
            ui.On("ID_INSTANTMISSION_TABBUTTON", v =>
            {
                ui.Close(v);
                AudioLibrary.PlaySfx("sfx/SID_ARBEIT_ACCEPT", 1f);
                accept?.Invoke();
            });
            ui.On("ID_INSTANTMISSION_CANCEL", v => { ui.Close(v); refuse?.Invoke(); });
            return view;
        }

        public static bool TabPressed()
        {
            Keyboard k = Keyboard.current;
            // With no keyboard, or while chat is being typed, Tab never counts as pressed.
            return k != null && !ChatBox.Typing && k.tabKey.wasPressedThisFrame;
        }

        public static RawImage Image(NuiView v, string id)
        {
            NuiControlView c = v ? v.Control(id) : null;
            // The search includes inactive children, so digit templates that are hidden still
            // provide their textures.
            return c ? c.GetComponentInChildren<RawImage>(true) : null;
        }

        /// <summary>The seven HUD digits, mm:ss:mmm.</summary>
        public static void TimeDigits(NuiView v, float seconds)
        {
            if (!v) return;
            // The time is clamped to 0 through 5999999 ms, which is 99:59.999; negative times show
            // as zero.
            int totalMs = Mathf.Clamp(Mathf.FloorToInt(seconds * 1000f), 0, 5999999);
            int min = totalMs / 60000, sec = totalMs / 1000 % 60, ms = totalMs % 1000;
            // Digits run from least to most significant. 83.456 s gives 83456 ms, then min 1, sec
            // 23, ms 456, then digits 6,5,4,3,2,1,0.
            int[] digits = { ms % 10, ms / 10 % 10, ms / 100, sec % 10, sec / 10, min % 10, min / 10 };
            for (int i = 0; i < 7; i++)
            {
                RawImage dst = Image(v, "ID_ARBEITPLAYINFO_TIME_" + i);
                RawImage src = Image(v, "ID_ARBEITPLAYINFO_TIME_NUM_" + digits[i]);
                // Each slot copies its texture and uvRect from the matching digit template and is
                // shown only when that template has a texture.
                if (dst && src) { dst.texture = src.texture; dst.uvRect = src.uvRect; dst.enabled = src.texture; }
            }
        }

        public static Text Label(Transform parent, Vector2 pos, Vector2 size,
            int fontSize, Color color, TextAnchor align = TextAnchor.UpperLeft)
        {
            RectTransform r = NuiView.NewRect("label", parent);
            r.anchoredPosition = pos; r.sizeDelta = size;
            Text t = r.gameObject.AddComponent<Text>();
            // The font is looked up by a name that includes the size; the two out values are
            // discarded.
            t.font = UiAssets.Font($"Calibri {fontSize}", out _, out _);
            t.fontSize = fontSize; t.color = color; t.alignment = align;
            t.raycastTarget = false;
            t.horizontalOverflow = HorizontalWrapMode.Wrap;
            // Text wraps across the width, and lines past the height are cut off.
            t.verticalOverflow = VerticalWrapMode.Truncate;
            return t;
        }

        /// <summary>
        /// This marker component makes ApplyDialogOffset act at most once per view.
        /// </summary>
        sealed class DialogOffsetApplied : MonoBehaviour { }

        /// <summary>Dialog images that declare an offset pull their sibling groups along,
        /// as the original panels position their caption and button rows.</summary>
        public static void ApplyDialogOffset(NuiView v)
        {
            if (!v || v.GetComponent<DialogOffsetApplied>()) return;
            v.gameObject.AddComponent<DialogOffsetApplied>();
            // The view is marked before this check, so a view without a usable non-zero "G" offset
            // is skipped for good.
            if (!NuiControl.TryVec2(NuiControl.Str(v.Dialog.Attr, "G"), out float gx, out float gy)
                || (gx == 0 && gy == 0)) return;
            foreach (NuiControlView c in v.GetComponentsInChildren<NuiControlView>(true))
            {
                // Only direct children are moved, and only those whose "F" value equals the
                // dialog's non-zero anchor.
                if (c.transform.parent == v.transform
                    && NuiControl.Int(c.Data.Nation, "F", 0) == v.Dialog.Anchor && v.Dialog.Anchor != 0)
                {
                    // Gui offsets rise upwards, the engine adds them and Unity measures the other way
                    ((RectTransform)c.transform).anchoredPosition += new Vector2(gx, -gy);
                }
            }
        }

        public static void Confirm(string text, Action yes, Action no = null)
        {
            // Any result other than the yes button, including No, calls no.
            UiPopup.Show(text, b => { if (b == "ID_POPUP_YES") yes?.Invoke(); else no?.Invoke(); },
                "ID_POPUP_YES", "ID_POPUP_NO");
        }
    }
}
