/*
 * Opens the shared text-entry dialog, wires its confirm and cancel controls to Answer, and routes
 * the trimmed input to the caller. All state lives in static fields, so only one prompt exists at
 * a time: Prompt closes any earlier one first, and Answer clears the state through Close before
 * running a callback. The Confirm value selects which of the four confirm buttons is visible; all
 * four answer yes.
 */
using System;
using DriftCity.Net;
using UnityEngine;
using UnityEngine.UI;

namespace DriftCity.UI
{
    // Text prompts ride the shared MessageBox dialog; one confirm button is shown per prompt.
    public static class MsgBox
    {
        public const int Dialog = 3230000;

        /// <summary>
        /// The order matches the Confirm values, which are used as indexes into this array below.
        /// </summary>
        private static readonly string[] ConfirmIds =
        {
            "ID_MSGBOX_TYPE1_OK",
            "ID_MSGBOX_TYPE1_DELETE",
            "ID_MSGBOX_TYPE1_FRIEND_ADD",
            "ID_MSGBOX_TYPE1_FRIEND_REMOVE",
        };

        public enum Confirm
        {
            Ok = 0,
            Delete = 1,
            FriendAdd = 2,
            FriendRemove = 3,
        }

        private static NuiView view;
        private static Action<string> onOk;
        private static Action onCancel;

        public static bool IsOpen => view;

        public static NuiView View => view;

        public static NuiView Prompt(string info, Action<string> ok, string prefill = "",
            Confirm confirm = Confirm.Ok, int maxLength = 16, Action cancel = null)
        {
            var ui = UiManager.Instance;
            if (!ui)
                return null;

            // Closing first drops the earlier prompt's view and callbacks before new ones are
            // stored.
            Close();

            view = ui.Open(Dialog);
            if (!view)
                return null;

            onOk = ok;
            onCancel = cancel;

            // Every confirm button answers yes; cancel answers no.
            foreach (var id in ConfirmIds)
                ui.On(id, v => Answer(v, true));
            ui.On("ID_MSGBOX_TYPE1_CANCEL", v => Answer(v, false));

            view.SetText("ID_MSGBOX_TYPE1_INFO", info ?? "");

            for (int i = 0; i < ConfirmIds.Length; i++)
                view.SetVisible(ConfirmIds[i], i == (int)confirm);

            var input = view.Control("ID_MSGBOX_TYPE1_TEXT");
            if (input && input.Input)
            {
                input.Input.characterLimit = maxLength;
                input.Input.text = prefill ?? "";

                // Enter in the text field answers the prompt like the confirm button.
                input.Input.onSubmit.RemoveAllListeners();
                input.Input.onSubmit.AddListener(_ =>
                {
                    if (view) Answer(view, true);
                });

                input.Input.Select();
                input.Input.ActivateInputField();
            }

            UiPopup.BringToFront();

            return view;
        }

        public static string Text => view ? view.GetInput("ID_MSGBOX_TYPE1_TEXT") : "";

        private static void Answer(NuiView v, bool ok)
        {
            // Answers coming from a view that is no longer the current prompt are ignored.
            if (!v || v != view)
                return;

            string text = v.GetInput("ID_MSGBOX_TYPE1_TEXT").Trim();
            // The callbacks are copied before Close clears the fields, so a callback may open a
            // new prompt.
            var submit = onOk;
            var quit = onCancel;

            Close();

            if (!ok)
            {
                quit?.Invoke();
                return;
            }

            // Blank or whitespace-only input closes the dialog without calling either callback.
            if (text.Length > 0)
                submit?.Invoke(text);
        }

        public static void Close()
        {
            if (view)
                UiManager.Instance?.Close(view);

            view = null;
            onOk = null;
            onCancel = null;
        }
    }
}
