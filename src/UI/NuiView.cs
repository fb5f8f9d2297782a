using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using DriftCity.Core;
using UnityEngine;

namespace DriftCity.UI
{
    /// <summary>
    /// Builds one dialog from layout data and finds its widgets by idname.
    /// </summary>
    public sealed class NuiView : MonoBehaviour
    {
        public NuiDialog Dialog { get; private set; }
        public string Key => Dialog?.Key;

        private readonly Dictionary<string, NuiControlView> byId = new Dictionary<string, NuiControlView>();

        // Widgets the bundle ships hidden, held back until every widget in the dialog has been
        // built, so their hover hosts can be looked up by name.
        private readonly List<NuiControlView> startHidden = new List<NuiControlView>();
        private RectTransform origin;

        // Dialogs whose start-hidden widgets are always hidden, hover cue or not.
        public static readonly HashSet<int> HonorHidden = new HashSet<int>
        {
            4120000, 4130000, 4140000, 4150000, 1000000, 1020000, 1100000, 1380000,
        };

        // A widget named after another widget plus one of these suffixes is that widget's
        // hover overlay.
        private static readonly Regex HoverCue = new Regex(@"^(.*?)(_TOOLTIP|TOOLTIP|_TEXT|TEXT|_LIGHT|_ONMOUSE\d*)$");

        public static event Action<NuiView, string> Clicked;

        public IEnumerable<NuiControlView> Controls => byId.Values;

        public static NuiView Create(NuiDialog dialog, Transform canvas)
        {
            var go = new GameObject($"Dialog {dialog.Id} {dialog.Key}", typeof(RectTransform));
            var rt = (RectTransform)go.transform;
            rt.SetParent(canvas, false);
            Stretch(rt);

            var view = go.AddComponent<NuiView>();
            view.Build(dialog);
            return view;
        }

        private void Build(NuiDialog dialog)
        {
            Dialog = dialog;

            // The whole-dialog offset (attr G) shifts every child by the same amount.
            origin = NewRect("origin", transform);
            // No anchor means left | top.
            int dialogAnchor = dialog.Anchor == 0 ? 9 : dialog.Anchor;
            SetAnchor(origin, dialogAnchor);

            float ox = 0f, oy = 0f;
            // Attr G holds the whole-dialog offset.
            NuiControl.TryVec2(NuiControl.Str(dialog.Attr, "G"), out ox, out oy);
            origin.anchoredPosition = new Vector2(ox, -oy);

            foreach (var data in dialog.Controls)
            {
                // A widget carrying an F anchor is positioned against a window edge instead
                // of the dialog's origin.
                Transform parent = origin;
                RectTransform crt;
                // The F anchor parents the widget to the view itself, so the G offset does not
                // move it.
                int side = NuiControl.Int(data.Nation, "F", 0);
                if (side != 0)
                {
                    // A widget without a name is named by its numeric id.
                    crt = NewRect(data.Name ?? data.Id.ToString(), transform);
                    SetAnchor(crt, side);
                }
                else
                {
                    crt = NewRect(data.Name ?? data.Id.ToString(), parent);
                }

                float x = 0f, y = 0f;
                NuiControl.TryVec2(NuiControl.Str(data.Nation, "H"), out x, out y);

                // NUI's Y axis points down from the anchor corner.
                crt.anchoredPosition = new Vector2(x, -y);

                var cv = crt.gameObject.AddComponent<NuiControlView>();
                cv.Build(this, data);

                // Controls without an idname cannot be looked up.
                if (!string.IsNullOrEmpty(data.IdName))
                    byId[data.IdName] = cv;

                // K defaults to 1; only an explicit 0 marks a widget start-hidden.
                if (NuiControl.Int(data.Nation, "K", 1) == 0)
                    startHidden.Add(cv);
            }

            // A start-hidden widget stays hidden if its dialog honours that, or if it is a
            // hover overlay; an overlay is then shown only while its host is hovered.
            bool honorHidden = HonorHidden.Contains(dialog.Id);
            foreach (var cv in startHidden)
            {
                // The prefix is lazy, so "BTN_OK_TOOLTIP" names host "BTN_OK" and "BTN_ONMOUSE2"
                // names host "BTN".
                var m = string.IsNullOrEmpty(cv.Data.IdName) ? null : HoverCue.Match(cv.Data.IdName);
                var host = m != null && m.Success ? Control(m.Groups[1].Value) : null;
                // A host of Type 1 does not count, so without HonorHidden its would-be overlay
                // stays visible.
                if (host && host.Data.Type == 1)
                    host = null;

                // A start-hidden widget that is neither honoured nor an overlay is left visible.
                if (honorHidden || host)
                {
                    cv.gameObject.SetActive(false);
                    if (host)
                    {
                        var cue = cv;
                        host.Hovered += on =>
                        {
                            // The overlay may already be destroyed when its host reports hover.
                            if (cue) cue.gameObject.SetActive(on);
                        };
                    }
                }
            }

            startHidden.Clear();
        }

        /// <summary>
        /// Returns an active, interactable widget whose J value equals the key, skipping Type 1;
        /// when several match, enumeration order decides.
        /// </summary>
        public NuiControlView Hotkey(int virtualKey)
        {
            foreach (var cv in byId.Values)
            {
                if (cv && cv.isActiveAndEnabled && cv.Interactable && cv.Data.Type != 1
                    && NuiControl.Int(cv.Data.Nation, "J", 0) == virtualKey)
                    return cv;
            }

            return null;
        }

        public NuiControlView Control(string idName)
        {
            if (idName == null || !byId.TryGetValue(idName, out var cv))
                return null;

            return cv;
        }

        public void SetText(string idName, string text)
        {
            var cv = Control(idName);
            if (cv)
                cv.SetText(text);
        }

        public string GetInput(string idName)
        {
            // A missing widget or one without an input field gives an empty string.
            return Control(idName)?.Input?.text ?? "";
        }

        public void SetVisible(string idName, bool visible)
        {
            var cv = Control(idName);
            if (cv)
                cv.gameObject.SetActive(visible);
        }

        public void SetEnabled(string idName, bool enabled)
        {
            var cv = Control(idName);
            if (cv)
                cv.Interactable = enabled;
        }

        internal void RaiseClick(string idName)
        {
            Clicked?.Invoke(this, idName);
        }

        public void Click(string idName)
        {
            var cv = Control(idName);
            // A Type 3 widget flips its check before the event, so handlers see the new state; the
            // event is raised even if no widget has that idname.
            if (cv && cv.Data.Type == 3)
                cv.SetChecked(!cv.Checked);

            RaiseClick(idName);
        }

        public void Close()
        {
            Destroy(gameObject);
        }

        /// <summary>
        /// The rect starts at zero size, anchored and pivoted top-left; callers set its size and
        /// position.
        /// </summary>
        internal static RectTransform NewRect(string name, Transform parent)
        {
            var go = new GameObject(name, typeof(RectTransform));
            var rt = (RectTransform)go.transform;
            rt.SetParent(parent, false);
            rt.anchorMin = rt.anchorMax = new Vector2(0f, 1f);
            rt.pivot = new Vector2(0f, 1f);
            rt.sizeDelta = Vector2.zero;
            return rt;
        }

        internal static void Stretch(RectTransform rt)
        {
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            rt.offsetMin = rt.offsetMax = Vector2.zero;
            rt.pivot = new Vector2(0f, 1f);
        }

        // Bits 2 and 4 centre or right-align horizontally, 16 and 32 centre or bottom-align
        // vertically; otherwise the anchor is the top-left corner.
        private static void SetAnchor(RectTransform rt, int flags)
        {
            // When both bits of an axis are set, centring wins: 2 beats 4 and 16 beats 32.
            float ax = (flags & 2) != 0 ? 0.5f : (flags & 4) != 0 ? 1f : 0f;
            float ay = (flags & 16) != 0 ? 0.5f : (flags & 32) != 0 ? 0f : 1f;
            rt.anchorMin = rt.anchorMax = new Vector2(ax, ay);
            rt.pivot = new Vector2(0f, 1f);
        }
    }
}
