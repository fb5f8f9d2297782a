using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace DriftCity.UI
{
    /// <summary>
    /// The game's modal message box: a text and the buttons a caller names, answered by a click or
    /// by Enter/Backspace, which UiManager turns into clicks through the layout's hotkeys.
    /// </summary>
    /// <remarks>
    /// No reader in src shows the popup's layout, so this class defines its plainest form: one
    /// dialog (any id; it is found by its text control) holding the text ID_POPUP_TEXT and the
    /// buttons ID_POPUP_OK, ID_POPUP_CLOSE, ID_POPUP_YES, ID_POPUP_NO, ID_POPUP_ACCEPT,
    /// ID_POPUP_DENY, ID_POPUP_SELL, ID_POPUP_DELETE and ID_POPUP_CANCEL. Enter (J=13) sits on OK,
    /// YES and ACCEPT; Backspace (J=8) on CLOSE, NO, DENY and CANCEL.
    /// </remarks>
    public static class UiPopup
    {
        private const string TextId = "ID_POPUP_TEXT";
        private const string OkId = "ID_POPUP_OK";
        private const string CloseId = "ID_POPUP_CLOSE";

        // Every button the dialog holds; Show hides the ones its caller did not ask for.
        private static readonly string[] AllButtons =
        {
            OkId, CloseId, "ID_POPUP_YES", "ID_POPUP_NO", "ID_POPUP_ACCEPT", "ID_POPUP_DENY",
            "ID_POPUP_SELL", "ID_POPUP_DELETE", "ID_POPUP_CANCEL",
        };

        // A Show without buttons is a question: its callers test the answer for ID_POPUP_YES.
        private static readonly string[] YesNo = { "ID_POPUP_YES", "ID_POPUP_NO" };

        // Popups stack instead of replacing one another, so a message arriving while another is up
        // is not lost. Oldest first: the last entry is the one on top.
        private static readonly List<(NuiView view, Action<string> onButton)> open =
            new List<(NuiView view, Action<string> onButton)>();

        public static bool IsOpen
        {
            get
            {
                Prune();
                return open.Count > 0;
            }
        }

        public static void Message(string text, Action onClose = null)
        {
            // OK and the close button both only dismiss it, so Enter and Backspace both do too.
            Show(text, _ => onClose?.Invoke(), OkId, CloseId);
        }

        public static NuiView Show(string text, Action<string> onButton, params string[] buttonIds)
        {
            if (buttonIds == null || buttonIds.Length == 0)
                buttonIds = YesNo;

            var ui = UiManager.Instance;
            var view = ui ? ui.Open(TextId) : null;
            if (!view)
            {
                // Without a UI or the dialog the text still reaches the log instead of vanishing.
                Debug.LogWarning("popup not shown: " + text);
                return null;
            }

            view.SetText(TextId, text ?? "");
            foreach (var id in AllButtons)
                view.SetVisible(id, Array.IndexOf(buttonIds, id) >= 0);
            // One handler per id serves every open popup: it finds its popup by the clicked view.
            foreach (var id in buttonIds)
                ui.On(id, v => Answer(v, id));

            // Modal: a dim layer swallows clicks behind the popup. The view already spans the whole
            // canvas, so a stretched first child covers the screen beneath the popup's controls.
            var blocker = NuiView.NewRect("Modal Blocker", view.transform);
            NuiView.Stretch(blocker);
            blocker.SetAsFirstSibling();
            blocker.gameObject.AddComponent<Image>().color = new Color(0, 0, 0, 0.25f);

            open.Add((view, onButton));
            BringToFront();
            return view;
        }

        /// <summary>
        /// Raises the open popups above whatever window was just built, keeping their own order.
        /// </summary>
        public static void BringToFront()
        {
            Prune();
            foreach (var p in open)
                p.view.transform.SetAsLastSibling();
        }

        private static void Answer(NuiView view, string id)
        {
            // A click from a popup already answered, or closed by other means, does nothing.
            int i = open.FindIndex(p => ReferenceEquals(p.view, view));
            if (i < 0)
                return;

            var onButton = open[i].onButton;
            open.RemoveAt(i);
            UiManager.Instance?.Close(view);
            // The popup is gone before the callback runs, so the callback may open the next one.
            onButton?.Invoke(id);
        }

        // Views closed behind our back (UiManager.CloseAll on a screen change) drop out without
        // their callbacks running.
        private static void Prune() => open.RemoveAll(p => !p.view);
    }
}
