/*
 * Keeps one on-demand chat window: `Ensure` builds the NUI dialog, the log text and the input
 * field, and hooks the online session's incoming chat to `Add`. `Add` formats each line with a
 * scope color and keeps up to 80 of them. `Redraw` shows only the newest lines whose tab is
 * checked. `Update` polls the keyboard each frame: Enter opens the input, and a second Enter sends
 * the typed text through `Submit`. `Submit` calls `Outgoing` to add the current mode's prefix,
 * filters the text, and lets the PvP and private-channel handlers take it before it reaches the
 * session. `mode`, `dropdown` and the whisper pre-fill are shared by the click handler, `ShowMode`
 * and the input path.
 */
using System;
using System.Collections.Generic;
using DriftCity.Game;
using DriftCity.UI;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using DialogDef = DriftCity.Core.NuiDialog;

namespace DriftCity.Net
{
    /// <summary>
    /// The chat log + input, parented to the Chat Window dialog (d260000) so it gets its NUI frame, mode
    /// buttons and the closed dropdown control. The log is a <see cref="Text"/> child of
    /// ID_CHAT_ADV_CHATLIST's panel; the inbox control shown closed is ID_CHAT_ADV_FIX_SELECT. Which channel
    /// the next line goes to is derived from what the player typed ('*' whisper, '&amp;' party, '@' team,
    /// else the selected mode). Enter types, Esc closes; shown in the city and the parking lot only.
    /// </summary>
    public sealed class ChatBox : MonoBehaviour
    {
        /// <summary>
        /// Upper bound on lines `Redraw` shows, counting only lines whose tab is checked; hidden
        /// lines stay in `lines` and reappear when their tab is checked again.
        /// </summary>
        const int MaxLines = 11;

        /// <summary>
        /// Set by `Ensure`; `OnDestroy` clears it only if it still points at this component.
        /// </summary>
        public static ChatBox Instance { get; private set; }

        /// <summary>True while the player is typing: gameplay keys and Esc (the mission quit path) stand down.</summary>
        public static bool Typing => (Instance && Instance.typing) || (Instance && Instance.closedFrame == Time.frameCount);
        /// <summary>
        /// `Typing` also reads true on the frame `CloseInput` ran (`closedFrame`), so code checking
        /// it later that frame still treats that Enter or Esc as used by chat.
        /// </summary>
        bool typing;
        public enum ChatMode { Normal = 0, Channel = 2, Party = 3, Team = 4, Whisper = 5, Private = 6 }
        /// <summary>
        /// `ShowMode` and `OnClick` build control ids from the inbox string, e.g. Party maps to
        /// ID_CHAT_ADV_FIX_PARTY and ID_CHAT_ADV_DROPDOWN_PARTY.
        /// </summary>
        static readonly (ChatMode mode, string inbox)[] Modes =
        {
            (ChatMode.Normal, "NORMAL"), (ChatMode.Channel, "CHANNEL"), (ChatMode.Party, "PARTY"),
            (ChatMode.Team, "TEAM"), (ChatMode.Whisper, "WHISPER"), (ChatMode.Private, "PRIVATE"),
        };
        /// <summary>Which inbox scopes each tab shows.</summary>
        static readonly (string button, string[] scopes)[] Tabs =
        {
            ("ID_CHAT_ADV_BUTTON_SYSTEM", new[] { "system", "notice" }),
            ("ID_CHAT_ADV_BUTTON_NORMAL", new[] { "normal", "chat", "" }),
            ("ID_CHAT_ADV_BUTTON_CHANNEL", new[] { "channel" }),
            ("ID_CHAT_ADV_BUTTON_PARTY", new[] { "party" }),
            ("ID_CHAT_ADV_BUTTON_TEAM", new[] { "team" }),
            ("ID_CHAT_ADV_BUTTON_PRIVATE", new[] { "whisper", "private" }),
        };

        DriftCity.UI.NuiView view;
        Text log;
        InputField input;
        /// <summary>
        /// The scope is kept beside each formatted line so `Redraw` can filter by tab without
        /// formatting the line again.
        /// </summary>
        readonly List<(string scope, string rich)> lines = new();
        ChatMode mode;
        /// <summary>
        /// Flipped by any FIX_ control click; cleared by `SetMode` or by Esc in `Update`.
        /// </summary>
        bool dropdown;

        /// <summary>Vertical lift of the window in pixels.</summary>
        public const float ChatLift = 190;

        /// <summary>The whisper prefix to pre-fill: the last person who whispered you or that you whispered.</summary>
        public string WhisperTarget { get; private set; } = "";

        public ChatMode Mode => mode;
        public bool DropdownOpen => dropdown;
        /// <summary>
        /// Set when a whisper arrives or is sent, and cleared by `Submit` for any other sent
        /// message; `OpenInput` puts it in the field, and `Update` skips sending if the text is
        /// only this pre-fill.
        /// </summary>
        string replyPrefill = "";
        /// <summary>The pre-filled prefix for the current mode (a reply names its speaker), so deleting it shows what gets added.</summary>
        public string Prefill => replyPrefill;

        /// <summary>
        /// Returns null while no `UiManager` exists, so `System` drops its text until the UI is up.
        /// </summary>
        public static ChatBox Ensure()
        {
            if (Instance) return Instance;
            var ui = UiManager.Instance;
            if (!ui) return null;
            Instance = new GameObject("Chat").AddComponent<ChatBox>();
            Instance.Build(ui);
            // The lambda reads `Instance` when it runs, so after `OnDestroy` clears it the call
            // does nothing.
            Social.SocialChat.OpenChatInput = s => Instance?.OpenInputWith(s);
            return Instance;
        }

        public static void System(string text) => Ensure()?.Add("system", "", text);

        void Build(UiManager ui)
        {
            // If layout 260000 is missing, Build returns before hooking clicks or session chat;
            // view, log and input stay null, so `Redraw` and `OpenInput` return early.
            DialogDef chat = UiAssets.Layout.Get(260000);
            if (chat == null) return;
            view = NuiView.Create(chat, ui.Root);
            view.name = "Chat Window";
            view.transform.SetSiblingIndex(0); // drawn behind the other panels
            // The whole window is lifted off the bottom of the root canvas.
            var frame0 = (RectTransform)view.transform.GetChild(0);
            frame0.anchoredPosition += new Vector2(0, ChatLift);
            // The closed inbox dropdown button is hidden at boot.
            view.SetVisible("ID_CHAT_ADV_FIX_SELECT", false);
            ShowMode();
            foreach (var (button, _) in Tabs)
            {
                var control = view.Control(button);
                // Every tab starts checked, so every scope is shown.
                if (control) control.SetChecked(true);
            }

            var listPanel = view.Control("ID_CHAT_ADV_CHATLIST");
            if (listPanel)
            {
                var textRect = NuiView.NewRect("Log", listPanel.transform);
                var size = ((RectTransform)listPanel.transform).sizeDelta;
                textRect.anchoredPosition = new Vector2(4, -2);
                // Insets the log 4 px left and right and 2 px top and bottom: a 300×200 panel
                // gives a 292×196 text rect.
                textRect.sizeDelta = new Vector2(size.x - 8, size.y - 4);
                log = textRect.gameObject.AddComponent<Text>();
                log.font = UiAssets.Font("Verdana 12", out _, out _);
                log.fontSize = 12;
                // Lower-left alignment keeps the newest line at the bottom; with Truncate, wrapped
                // text taller than the panel is cut off.
                log.alignment = TextAnchor.LowerLeft;
                log.supportRichText = true;
                // The log takes no raycasts, so clicks reach the controls under it.
                log.raycastTarget = false;
                log.horizontalOverflow = HorizontalWrapMode.Wrap;
                log.verticalOverflow = VerticalWrapMode.Truncate;
                var shadow = textRect.gameObject.AddComponent<Shadow>();
                shadow.effectColor = Color.black;
                shadow.effectDistance = new Vector2(1, -1);
            }

            var inputPanel = view.Control("ID_CHAT_ADV_INPUT");
            input = inputPanel ? inputPanel.Input : null;
            if (input)
            {
                input.characterLimit = 160;
                input.textComponent.color = Color.white;
                input.interactable = false; // read-only until Enter
            }
            // `Clicked` is a static event raised for any NuiView, which is why `OnClick` first
            // checks the view.
            NuiView.Clicked += OnClick;
            var session = OnlineSession.Instance;
            if (session) session.ChatReceived += Add;
            Add("system", "", OnlineSession.Active
                ? "Press Enter to chat.  *name text  whisper   &text  party   @text  crew   /invite name   /trade name"
                : "Welcome to Drift City.");
        }

        void OnClick(NuiView v, string id)
        {
            if (view != v) return;
            if (id == "ID_CHAT_ADV_INPUTOPEN") OpenInput();
            else if (id.StartsWith("ID_CHAT_ADV_FIX_")) { dropdown = !dropdown; ShowMode(); }
            else if (id.StartsWith("ID_CHAT_ADV_DROPDOWN_"))
            {
                // The id suffix is matched against the `Modes` inbox names; an unknown suffix
                // changes nothing.
                var name = id.Substring("ID_CHAT_ADV_DROPDOWN_".Length);
                foreach (var (m, inbox) in Modes) if (inbox == name) SetMode(m);
            }
            // Redraws after every click on this view, because a tab toggle changes which scopes
            // are shown.
            Redraw();
        }

        void OnDestroy()
        {
            NuiView.Clicked -= OnClick;
            if (OnlineSession.Instance != null) OnlineSession.Instance.ChatReceived -= Add;
            if (view) Destroy(view.gameObject);
            if (Instance == this) Instance = null;
        }

        public void Add(string scope, string from, string text)
        {
            // A whisper matching "(to name) text" is the echo of one you sent; any other whisper
            // is incoming and makes its sender the reply target, e.g. from "Ace" sets
            // `WhisperTarget` to "Ace" and the pre-fill to "*Ace ".
            if (scope == "whisper" && !string.IsNullOrEmpty(from))
            {
                var m = global::System.Text.RegularExpressions.Regex.Match(text ?? "", @"^\(to ([^)]+)\) (.*)$", global::System.Text.RegularExpressions.RegexOptions.Singleline);
                if (m.Success) text = MissionText.Get("10474", m.Groups[1].Value, m.Groups[2].Value);
                else { text = MissionText.Get("10475", from, text); WhisperTarget = from; replyPrefill = "*" + from + " "; }
                // The sender is now inside the MissionText line, so it is cleared to stop a second
                // bold name prefix.
                from = "";
            }
            string color = scope switch
            {
                "party" => "#7fd8ff",
                "whisper" => "#ff9de6",
                "system" => "#f0d27a",
                "notice" => "#ffd34d",
                "team" => "#9dff9d",
                "private" => "#aaaaff",
                _ => "#ffffff",
            };
            // Name and text are escaped so typed angle brackets cannot open rich-text tags. Only
            // the color and bold wrappers added here are real tags; a notice's sender (the GM)
            // takes ServerNotices.GmColor.
            string name = string.IsNullOrEmpty(from) ? "" : scope == "notice" ? $"<b><color={ServerNotices.GmColor}>{Escape(from)}</color></b>: " : $"<b>{Escape(from)}</b>: ";
            // A null scope is stored as "", which falls under the NORMAL tab's scope list.
            lines.Add((scope ?? "", $"<color={color}>{name}{Escape(text)}</color>"));
            // Keeps at most 80 lines and drops the oldest first.
            if (lines.Count > 80) lines.RemoveAt(0);
            Redraw();
        }

        public void SetMode(ChatMode m)
        {
            // Choosing a mode closes the dropdown.
            dropdown = false;
            // When the private channel is unusable, the mode stays as it was and a system line
            // explains why.
            if (m == ChatMode.Private && !Game.Services.PrivateChannel.CanUse)
                Add("system", "", MissionText.Get("10745"));
            else mode = m;
            ShowMode();
        }

        void ShowMode()
        {
            if (!view) return;
            var fixPrefix = "ID_CHAT_ADV_FIX_";
            foreach (var (m, inbox) in Modes)
            {
                // Only the current mode's FIX_ control is visible; the dropdown entries are shown
                // or hidden together.
                view.SetVisible(fixPrefix + inbox, m == mode);
                view.SetVisible("ID_CHAT_ADV_DROPDOWN_" + inbox, dropdown);
            }
        }

        /// <summary>Applies the outgoing prefix the current mode (and a received-whisper pre-fill) adds to plain chat.</summary>
        public string Outgoing(string text)
        {
            // Examples: in Party mode "hi" becomes "&hi", and "! hi" becomes "hi". In Whisper mode
            // with no target yet, text goes out unprefixed.
            text = (text ?? "").Trim();
            if (text.Length == 0) return text;
            char first = text[0];
            if (first == '!') return text.Substring(1).TrimStart(); // explicit escape: strip the marker and send as plain city chat
            // Text that already starts with a prefix or command character is sent as typed, so it
            // overrides the selected mode.
            if (first is '*' or '&' or '@' or '-' or '/') return text;
            return mode switch { ChatMode.Party => "&" + text, ChatMode.Team => "@" + text,
                ChatMode.Whisper => WhisperTarget.Length > 0 ? "*" + WhisperTarget + " " + text : text, _ => text };
        }

        /// <summary>
        /// Order matters: prefix first, then the name filter, then the PvP and private-channel
        /// handlers. A handler that takes the message stops it reaching the session and leaves
        /// `replyPrefill` as it was.
        /// </summary>
        public void Submit(string text)
        {
            string msg = Outgoing(text);
            if (string.IsNullOrWhiteSpace(msg)) return;
            msg = NameFilter.Chat(msg);
            if (PvpMissionBattle.ChatCommand(msg)) return;
            if (Game.Services.PrivateChannel.TryHandle(msg, mode == ChatMode.Private)) return;
            replyPrefill = "";
            if (msg.Length > 1 && msg[0] == '*')
            {
                int cut = msg.IndexOf(' ');
                // E.g. "*Ace hello": the space is at 4, so the name is "Ace". `cut > 1` needs a
                // non-empty name, and names longer than 15 characters are cut to 15.
                if (cut > 1) { var who = msg.Substring(1, cut - 1); if (who.Length > 15) who = who.Substring(0, 15); WhisperTarget = who; replyPrefill = "*" + who + " "; }
            }
            OnlineSession.Instance?.SubmitChat(msg);
        }

        /// <summary>
        /// Swaps angle brackets for single guillemets so user text cannot form rich-text tags.
        /// </summary>
        static string Escape(string s) => (s ?? "").Replace("<", "‹").Replace(">", "›");

        bool Shown(string scope)
        {
            // The first tab whose scopes include this scope decides. A missing control counts as
            // checked, and a scope in no tab is always shown.
            foreach (var (button, scopes) in Tabs)
            {
                if (global::System.Array.IndexOf(scopes, scope) < 0) continue;
                var control = view ? view.Control(button) : null;
                return !control || control.Checked;
            }
            return true;
        }

        void Redraw()
        {
            if (!log) return;
            var shown = new List<string>();
            // Walks back from the newest line, collecting up to `MaxLines` visible ones, then
            // reverses them so the oldest is on top.
            for (int i = lines.Count - 1; i >= 0 && shown.Count < MaxLines; i--)
                if (Shown(lines[i].scope)) shown.Add(lines[i].rich);
            shown.Reverse();
            log.text = string.Join("\n", shown);
        }

        public void OpenInputWith(string s)
        {
            OpenInput();
            // The text is set only if `typing` is true after `OpenInput`, which refuses while
            // offline or while a ListWindow is open.
            if (input && typing) { input.text = s; input.caretPosition = s.Length; }
        }

        void OpenInput()
        {
            // The input opens only when the field exists, the session is active and no ListWindow
            // is open.
            if (!input || !OnlineSession.Active || ListWindow.IsOpen) return;
            typing = true;
            input.interactable = true;
            string prefill = replyPrefill;
            input.text = prefill;
            input.Select();
            input.ActivateInputField();
            // Puts the caret after the pre-fill so typing continues the whisper.
            if (prefill.Length > 0) input.caretPosition = prefill.Length;
        }

        void CloseInput()
        {
            typing = false;
            // Records the frame for `Typing`.
            closedFrame = Time.frameCount;
            if (input)
            {
                input.DeactivateInputField();
                input.interactable = false;
            }
            // Clears UI selection so the field no longer holds focus.
            if (EventSystem.current) EventSystem.current.SetSelectedGameObject(null);
        }

        int closedFrame = -1;

        void Update()
        {
            bool enter = false, escape = false;
            var keyboard = Keyboard.current;
            if (keyboard != null)
            {
                enter = keyboard.enterKey.wasPressedThisFrame || keyboard.numpadEnterKey.wasPressedThisFrame;
                escape = keyboard.escapeKey.wasPressedThisFrame;
            }
            if (enter)
            {
                if (!typing) OpenInput();
                else
                {
                    // The text is read before `CloseInput` deactivates the field.
                    string typed = input ? input.text : "";
                    CloseInput();
                    // Pressing Enter on an untouched pre-fill such as "*Ace " closes the input
                    // without sending.
                    if (!string.IsNullOrWhiteSpace(typed) && typed.Trim() != replyPrefill.Trim()) Submit(typed);
                }
            }
            else if (escape && typing) CloseInput();
            else if (escape && dropdown) { dropdown = false; ShowMode(); }
            // The view is a separate GameObject, so hiding it outside the city and the parking lot
            // does not stop this `Update` from polling keys.
            if (view) view.gameObject.SetActive(!GameFlow.Instance || GameFlow.Instance.InCity || GameFlow.Instance.InParkingLot);
        }
    }
}
