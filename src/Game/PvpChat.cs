using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using DriftCity.Game;
using DriftCity.UI;

namespace DriftCity.Game
{
    /// <summary>
    /// Head-to-head chat. Kept minimal on purpose: one input and one log.
    ///
    /// Lives only while a PvP menu is open. While a box is up, the city's own
    /// chat is hidden; it comes back when the last box goes.
    /// </summary>
    public static class PvpChat
    {
        public const int MaxLength = 70;
        public const int Lines = 6;

        private sealed class Box
        {
            public NuiView View;
            public UnityEngine.UI.Text Log;
            public UnityEngine.UI.InputField Input;
            public readonly List<string> Lines = new List<string>();
        }

        private static readonly List<Box> boxes = new List<Box>();
        private static Runner runner;
        private static Behaviour chatBox;
        private static readonly List<GameObject> hiddenChat = new List<GameObject>();

        /// <summary>
        /// Attach to whichever screen is up, with its own log and input controls.
        /// A view attached again replaces its earlier box.
        /// </summary>
        public static void Attach(NuiView v, string logId, string inputId)
        {
            if (!v) return;
            // Drops boxes whose view has been destroyed, and any earlier box for this same view,
            // so attaching again replaces rather than doubles.
            foreach (var old in boxes)
                if (old.View == v && old.Log) UnityEngine.Object.Destroy(old.Log.gameObject);
            boxes.RemoveAll(b => !b.View || b.View == v);

            var box = new Box { View = v };

            var log = v.Control(logId);
            if (log)
            {
                log.gameObject.SetActive(true);
                // The fe_com_*_SR boxes are scrim textures, not text holders,
                // so the log gets its own Text placed where the box sits.
                var t = NuiView.NewRect("chat log", log.transform);
                var s = ((RectTransform)log.transform).sizeDelta;
                t.anchoredPosition = new Vector2(6, -4);
                // The log is inset from the scrim box: a 200 by 60 box gives a 188 by 52 log.
                t.sizeDelta = new Vector2(s.x - 12, s.y - 8);
                var txt = t.gameObject.AddComponent<UnityEngine.UI.Text>();
                int size; FontStyle style;
                txt.font = UiAssets.Font(log.Data.I("FN1") ?? "Calibri 12 700", out size, out style);
                txt.fontSize = size;
                txt.fontStyle = style;
                txt.alignment = TextAnchor.LowerLeft;
                txt.horizontalOverflow = HorizontalWrapMode.Wrap;
                txt.verticalOverflow = VerticalWrapMode.Truncate;
                txt.raycastTarget = false;
                // System lines are drawn in <color>, so the Text has to read
                // rich text or the tags print as they are.
                txt.supportRichText = true;
                txt.color = Color.white;
                // The box is a drawn scrim, so the text needs an edge of its
                // own or it disappears into the dark of a real track.
                var o = t.gameObject.AddComponent<UnityEngine.UI.Outline>();
                o.effectColor = new Color(0f, 0f, 0f, 0.8f);
                box.Log = txt;
            }

            var field = v.Control(inputId);
            if (field && field.Input)
            {
                field.gameObject.SetActive(true);
                box.Input = field.Input;
                box.Input.characterLimit = MaxLength;
                box.Input.lineType = UnityEngine.UI.InputField.LineType.SingleLine;
            }

            foreach (var c in v.GetComponentsInChildren<NuiControlView>(true))
            {
                var id = c.Data.IdName ?? "";
                // && binds tighter than ||, so every FIX_ control except FIX_NORMAL is hidden,
                // along with the dropdowns and the channel buttons.
                if (id.Contains("_DROPDOWN_") || id.Contains("FIX_") && !id.EndsWith("FIX_NORMAL")
                    || id.Contains("_CHAT_SYSTEM") || id.Contains("_CHAT_NORMAL")
                    || id.Contains("_CHAT_CHANNEL") || id.Contains("_CHAT_PARTY")
                    || id.Contains("_CHAT_TEAM") || id.Contains("_CHAT_PRIVATE"))
                    c.gameObject.SetActive(false);
                else if (id.EndsWith("FIX_NORMAL"))
                {
                    // The send arrow is Normal only, so the box reads as live
                    // without a channel button being faked.
                    c.gameObject.SetActive(true);
                    // Shown but not clickable, so it marks the Normal channel without acting as a
                    // button.
                    c.Interactable = false;
                }
            }

            boxes.Add(box);
            // One runner is shared by all boxes; Tick runs from its Update. Unity's destroyed
            // check means a destroyed runner is made again.
            if (!runner) runner = new GameObject("PvP Chat").AddComponent<Runner>();
            // Runs on every attach. Only things still visible are recorded, so a second call adds
            // nothing twice.
            SuppressCityChat(true);
            Redraw(box);
        }

        public static void Detach(NuiView v)
        {
            boxes.RemoveAll(b => !b.View || b.View == v);
            // Only the last box leaving brings the city chat back.
            if (boxes.Count == 0) SuppressCityChat(false);
        }

        /// <summary>
        /// The last box whose view is active. Two can be loaded at once while
        /// one view closes under the one opening.
        /// </summary>
        private static Box Current =>
            boxes.LastOrDefault(b => b.View && b.View.isActiveAndEnabled);

        public static NuiView CurrentView => Current?.View;

        /// <summary>
        /// Hide the city's own chat while a box is up, and put it back when the
        /// last one goes.
        /// </summary>
        private static void SuppressCityChat(bool on)
        {
            if (on)
            {
                var c = Net.ChatBox.Instance;
                // Recorded only when this class turned it off, so a chat already disabled
                // elsewhere stays off on restore.
                if (c && c.enabled) { c.enabled = false; chatBox = c; }

                var ui = UiManager.Instance;
                if (ui)
                {
                    foreach (var id in new[] { 260000, 250000, 270000, 280000 })
                    {
                        var g = ui.Find(id);
                        // Only panels active now are hidden and listed, so restoring never shows
                        // one that was hidden before.
                        if (g && g.gameObject.activeSelf)
                        {
                            g.gameObject.SetActive(false);
                            hiddenChat.Add(g.gameObject);
                        }
                    }

                    var win = ui.Root.Find("Chat Window");
                    if (win && win.gameObject.activeSelf)
                    {
                        win.gameObject.SetActive(false);
                        hiddenChat.Add(win.gameObject);
                    }
                }
                return;
            }

            if (chatBox) chatBox.enabled = true;
            chatBox = null;
            foreach (var g in hiddenChat) if (g) g.SetActive(true);
            hiddenChat.Clear();
        }

        /// <summary>
        /// Enter opens the field; pressing Enter while it is focused or holds
        /// text sends the text and hands input back.
        /// </summary>
        private static void Tick()
        {
            // Boxes whose screen went away cannot be fed or drawn.
            boxes.RemoveAll(b => !b.View);
            // Also restores the city chat when every view was destroyed without Detach. While
            // empty this repeats each frame, with nothing left to change.
            if (boxes.Count == 0) { SuppressCityChat(false); return; }

            var kb = UnityEngine.InputSystem.Keyboard.current;
            if (kb == null || (!kb.enterKey.wasPressedThisFrame && !kb.numpadEnterKey.wasPressedThisFrame)) return;
            // Enter belongs to an open popup, not to the chat.
            if (UiPopup.IsOpen) return;

            var b = Current;
            if (b == null || !b.Input) return;
            // Text left in an unfocused field is still sent on Enter, rather than refocusing.
            if (b.Input.isFocused || b.Input.text.Length > 0)
            {
                var text = b.Input.text;
                // Cleared before sending, so a blank line is still wiped from the field.
                b.Input.text = "";
                if (!string.IsNullOrWhiteSpace(text)) Send(text);
                b.Input.DeactivateInputField();
                // Hand keyboard back so the car still answers to W/A/S/D.
                if (UnityEngine.EventSystems.EventSystem.current)
                    UnityEngine.EventSystems.EventSystem.current.SetSelectedGameObject(null);
            }
            else
            {
                // A NUI input only opens once it is selected; focusing alone
                // displays nothing and takes keystrokes with it.
                b.Input.Select();
                b.Input.ActivateInputField();
            }
        }

        /// <summary>
        /// Lines posted, ours and theirs, in order; the last 200 are kept.
        /// </summary>
        public static readonly List<string> History = new List<string>();

        public static void Send(string text)
        {
            // The log joins lines with "\n", so a newline inside one line would take a row of its
            // own.
            text = (text ?? "").Replace("\n", " ").Trim();
            if (text.Length == 0) return;
            // Send is public, so the input field's limit alone does not bound it: 75 characters
            // come out as 70.
            if (text.Length > MaxLength) text = text.Substring(0, MaxLength);
            // The race's chat commands are taken here as the city chat takes them; offline this is
            // the only chat that can be typed.
            if (PvpMissionBattle.ChatCommand(text)) return;

            var me = PlayerProfile.Current?.Name ?? "Driver";

            // Online, the line goes to the server; a refusal is shown as a
            // system line. Offline it is shown here and a bot may answer.
            if (Net.OnlineSession.Active)
            {
                var args = new Dictionary<string, object> { ["text"] = text };
                // The arena goes with the line only from the lobby, not from the wait room.
                if (PvpLobby.IsOpen && !PvpWaitRoom.IsOpen) args["arena"] = PvpLobby.Arena;
                Net.OnlineSession.Instance.Net.Request("race.chat", args, r =>
                {
                    // Code 10891 has its own text; any other refusal shows the server's error.
                    // Escape turns a missing error into an empty line.
                    if (!Net.MiniJson.B(r, "ok"))
                        System(Net.MiniJson.I(r, "code", 0) == 10891
                            ? Pvp.Text("10891") : Net.MiniJson.S(r, "error", null));
                });
                // Online, nothing is added to the log here.
                return;
            }

            Receive(me, text);
            OfflineAnswer(text);
        }

        /// <summary>
        /// A line from either side goes down with its name. A pure emoticon is
        /// shown on the wait room instead, when it takes it; anything else
        /// stays a line.
        /// </summary>
        public static void Receive(string from, string text)
        {
            var boast = Pvp.Emoticon(text);
            // A shown emoticon goes to History only, not into the boxes.
            if (boast != null && PvpWaitRoom.IsOpen && PvpWaitRoom.ShowEmoticon(from, boast))
            {
                History.Add("[" + from + "]: " + text);
                return;
            }
            // The box gets the escaped form; History keeps the text as written.
            Add("[" + Escape(from) + "]: " + Escape(text), "[" + from + "]: " + text);
        }

        /// <summary>A system line, drawn in yellow.</summary>
        public static void System(string text)
        {
            // Escaped so the text cannot close or open a tag of its own inside the colour.
            Add("<color=#ffd52e>" + Escape(text) + "</color>", text);
        }

        /// <summary>Text has to be escaped once here and never again at the
        /// draw, or anything written in a tag would eat the whole line.</summary>
        private static string Escape(string s) => (s ?? "").Replace("<", "‹").Replace(">", "›");

        private static void Add(string rich, string plain)
        {
            History.Add(plain);
            // Keeps the newest 200.
            if (History.Count > 200) History.RemoveAt(0);
            foreach (var b in boxes)
            {
                // Every live box gets the line, active or not, so a view shown again has the same
                // log.
                if (!b.View) continue;
                b.Lines.Add(rich);
                while (b.Lines.Count > Lines) b.Lines.RemoveAt(0);
                Redraw(b);
            }
        }

        private static void Redraw(Box b)
        {
            if (b.Log) b.Log.text = string.Join("\n", b.Lines);
        }

        /// <summary>
        /// Offline there is no one to talk back, so a bot in the room answers
        /// a greeting after a moment. In an online room it stays quiet.
        /// </summary>
        private static void OfflineAnswer(string text)
        {
            var room = PvpWaitRoom.Room;
            // Without a runner there is nothing to run the delayed answer on.
            if (room == null || room.Online || !(bool)runner) return;

            // "/Hi" and "hi" read the same. Matching is by prefix, so "hey there" counts, and so
            // does "yoga".
            var low = text.Trim().TrimStart('/').ToLowerInvariant();
            if (!Greetings.Any(g => low.StartsWith(g))) return;

            var others = room.Members.Where(m => m.Ai).ToList();
            if (others.Count == 0) return;
            // Random.Range with ints excludes the top value, so every index stays in range.
            var who = others[Random.Range(0, others.Count)];
            var say = Answers[Random.Range(0, Answers.Length)];
            runner.StartCoroutine(Later(1.2f, () =>
            {
                // If the room changed during the delay, the answer is dropped.
                if (PvpWaitRoom.Room == room) Receive(who.Name, say);
            }));
        }

        private static readonly string[] Greetings = { "hi", "hello", "hey", "yo", "gl", "gg" };
        private static readonly string[] Answers = { "/Hi", "/GG", "/Thanks", "gl hf", "/ready", "Let's go!" };

        private static global::System.Collections.IEnumerator Later(float s, global::System.Action a)
        {
            yield return new WaitForSeconds(s);
            a();
        }

        public static void Reset()
        {
            // The runner is kept; with no boxes its Tick does nothing.
            boxes.Clear();
            SuppressCityChat(false);
            History.Clear();
        }

        private sealed class Runner : MonoBehaviour
        {
            private void Update() => Tick();
        }
    }
}
