using System;
using System.Collections.Generic;
using DriftCity.Core;
using DriftCity.Game;
using DriftCity.UI;
using UnityEngine;
using UnityEngine.UI;

namespace DriftCity.Net
{
    /// Server notices: the emergency notice dialog and the right-to-left scroll
    /// notice, driven by the server's notice messages. One instance, created with
    /// the first connection and kept across sessions.
    public sealed class ServerNotices : MonoBehaviour
    {
        /// The emergency notice dialog; the small and large variants are two
        /// separate controls switched with SetVisible.
        public const int EmergencyDialog = 2770000;
        /// The scroll notice dialog.
        public const int ScrollDialog = 2780000;
        /// Default time an emergency notice stays on screen.
        public const float NoticeSeconds = 12f;
        /// Speed of the scroll notice.
        public const float ScrollSpeed = 70f; // pixels per second
        /// Colour of the GM sender tag in chat.
        public const string GmColor = "#7cf2ff";

        public static ServerNotices Instance { get; private set; }

        static TimeSpan clockOffset;
        static bool kickPending;
        static float kickAt;

        NetClient hooked;
        DriftCity.UI.NuiView emergency;
        DriftCity.UI.NuiView scroll;
        float emergencyUntil;
        RectTransform scrollRect;
        float scrollBaseX;
        float scrollStartAt;
        bool scrolling;

        /// True once the server's clock has been read.
        public static bool ClockSynced { get; private set; }
        /// The client clock in the server's frame. Event calendars are schedules
        /// in one zone; reading the device instead shows every player a different
        /// schedule the moment they cross a timezone. Falls back to the device
        /// clock until the server's time has been received.
        public static DateTime UtcNow => DateTime.UtcNow + clockOffset;

        public static string LastEmergency { get; private set; }
        public static string LastScroll { get; private set; }
        public static string LastPopup { get; private set; }
        public static string LastKick { get; private set; }

        /// Gets the notice service and subscribes to a session. Called with each
        /// NetClient, so the service outlives it.
        public static ServerNotices Hook(NetClient net)
        {
            // The first call adds the component to the client's GameObject. Later calls reuse
            // Instance.
            var notices = Ensure(net ? net.gameObject : null);
            // Returning early for the same client keeps OnMessage from being subscribed twice.
            if (notices.hooked == net) return notices;
            // Detaching from the previous client stops an old session's messages from reaching
            // this instance.
            if (notices.hooked) notices.hooked.Message -= notices.OnMessage;
            notices.hooked = net;
            if (net) net.Message += notices.OnMessage;
            return notices;
        }

        public static ServerNotices Ensure(GameObject host = null)
        {
            if (Instance) return Instance;
            // Without a host, the service gets its own object that survives scene loads.
            if (!host) { host = new GameObject("Server Notices"); DontDestroyOnLoad(host); }
            Instance = host.AddComponent<ServerNotices>();
            return Instance;
        }

        void OnEnable()
        {
            var session = OnlineSession.Instance;
            if (session) session.ChatReceived += OnChat;
        }

        void OnDisable()
        {
            var session = OnlineSession.Instance;
            if (session) session.ChatReceived -= OnChat;
        }

        void OnDestroy()
        {
            if (hooked) hooked.Message -= OnMessage;
            if (emergency) Destroy(emergency.gameObject);
            if (scroll) Destroy(scroll.gameObject);
            // Only the registered instance clears the static, so destroying a stray copy leaves
            // Instance intact.
            if (Instance == this) Instance = null;
        }

        void OnMessage(string t, Dictionary<string, object> m)
        {
            if (t == "notice") { Handle(m); return; }
            if (t == "time")
            {
                SetClock(MiniJson.N(m, "now", 0));
            }
        }

        void OnChat(string scope, string from, string text)
        {
            // The chat line is already shown, so only the dialog is added here.
            if (scope == "notice" && !string.IsNullOrEmpty(text)) Emergency(text, NoticeSeconds, false, false);
        }

        public static void Handle(Dictionary<string, object> m)
        {
            if (m == null) return;
            var ensured = Ensure();
            var text = Text(m);
            switch (MiniJson.S(m, "kind", null))
            {
                case "emergency":
                    // Seconds default to NoticeSeconds and large defaults to false.
                    ensured.Emergency(text, (float)MiniJson.N(m, "seconds", NoticeSeconds), MiniJson.B(m, "large"));
                    break;
                case "scroll":
                    ensured.Scroll(text);
                    break;
                case "system":
                    Popup(text);
                    break;
                case "chat":
                    Chat("system", "", text);
                    break;
                case "gm":
                    Chat("notice", "GM", text);
                    break;
                case "level":
                    // Fill uses the English format when the table has no text for the key.
                    Chat("system", "", Fill("10054", "%s has reached level %d.", MiniJson.S(m, "name", null), MiniJson.I(m, "level", 0)));
                    break;
                case "event":
                    EventPopup.Show(MiniJson.S(m, "icon", null), MiniJson.S(m, "title", ""), text);
                    break;
                case "obtain":
                    AudioLibrary.PlaySfx("sfx/SID_ITEM_DROP_GET1", 1f);
                    Chat("system", "", Fill("10096", "Obtained %d %s", MiniJson.I(m, "count", 1), MiniJson.S(m, "name", null)));
                    break;
            }
        }

        /// Sets the clock offset from the server's time in Unix milliseconds.
        public static void SetClock(double serverUtcMs)
        {
            // Zero or negative values are ignored, including the 0 default for a missing "now", so
            // the previous offset stays in force.
            if (serverUtcMs <= 0) return;
            // The offset is server time minus device time. If the server is five minutes ahead,
            // the offset is +5 min and UtcNow adds it back. Fractional milliseconds are truncated
            // by the cast.
            clockOffset = DateTimeOffset.FromUnixTimeMilliseconds((long)serverUtcMs).UtcDateTime - DateTime.UtcNow;
            ClockSynced = true;
        }

        /// Returns to the device clock.
        public static void ResetClock()
        {
            clockOffset = TimeSpan.Zero;
            ClockSynced = false;
        }

        public static string Text(Dictionary<string, object> m)
        {
            var key = MiniJson.S(m, "key", null);
            var text = MiniJson.S(m, "text", "");
            // Without a key the raw text is used, which may be empty. Every display path ignores
            // empty text.
            if (string.IsNullOrEmpty(key)) return text;
            var args = new List<object>();
            foreach (var arg in MiniJson.L(m, "args") ?? new List<object>())
            {
                // Whole-number doubles become long so integer format specifiers get integers: 3.0
                // is passed as 3, while 2.5 stays a double.
                if (arg is double d && Math.Abs(d - Math.Round(d)) < 1e-9) args.Add((long)d);
                else args.Add(arg);
            }
            var translated = Lookup(key);
            if (translated != null) return MissionText.Printf(translated, args.ToArray());
            // With no translation, the server's text is preferred, then the bare key.
            return text.Length > 0 ? text : key;
        }

        static string Fill(string key, string fallback, params object[] args)
        {
            return MissionText.Printf(Lookup(key) ?? fallback, args);
        }

        static Dictionary<string, string> serverText;
        /// Looks up a text key, first in the game's text tables, then in
        /// globaltext_server.xlt (US text, Korean when the US text is empty).
        public static string Lookup(string key)
        {
            try
            {
                var shared = GameTables.Text(key);
                // A result equal to the key counts as not found. Exceptions from the game tables
                // fall through to the server table.
                if (!string.IsNullOrEmpty(shared) && shared != key) return shared;
            }
            catch (Exception) { }
            // The server table is loaded once. It is assigned before loading, so a failed or
            // missing file leaves it empty and is not retried.
            if (serverText == null)
            {
                serverText = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                try
                {
                    var blob = DriftCityData.Files?.Read(@"localize\globaltext_server.xlt");
                    if (blob != null)
                    {
                        var table = XltTable.Parse(blob, 2);
                        foreach (var row in table.Rows)
                        {
                            var k = table.Get(row, "Key", "");
                            var v = table.Get(row, "Value_US", "");
                            if (string.IsNullOrEmpty(v)) v = table.Get(row, "Value_KR", "");
                            // Rows with no key or no text are skipped. A repeated key keeps the
                            // last row's value.
                            if (!string.IsNullOrEmpty(k) && !string.IsNullOrEmpty(v)) serverText[k] = v;
                        }
                    }
                }
                catch (Exception e) { Debug.LogWarning("globaltext_server.xlt: " + e.Message); }
            }
            return serverText.TryGetValue(key, out var found) ? found : null;
        }

        static void Chat(string scope, string from, string text)
        {
            if (string.IsNullOrEmpty(text)) return;
            var box = ChatBox.Ensure();
            if (box) box.Add(scope, from, text);
        }

        /// <summary>
        /// A server popup: shown in chat as a system line and as a message box.
        /// </summary>
        public static void Popup(string text)
        {
            if (string.IsNullOrEmpty(text)) return;
            LastPopup = text;
            Chat("system", "", text);
            UiPopup.Message(text);
        }

        /// <summary>
        /// The reasons the server sends with a disconnect, translated to the
        /// client's own kick text. A server sending free text still gets exactly
        /// what it said.
        /// </summary>
        public static string KickText(string reason)
        {
            var key = (reason ?? "").Trim();
            string id;
            // Matching ignores case and surrounding whitespace. A null or blank reason maps to the
            // generic server-exit text.
            switch (key.ToLowerInvariant())
            {
                case "": id = "10989"; break;
                case "logged in from another place": id = "20209"; break;
                case "timed out": id = "20335"; break;
                case "login timed out": id = "20335"; break;
                case "kicked by admin": id = "20308"; break;
                case "banned": id = "11417"; break;
                case "maintenance": id = "10983"; break;
                case "too many failed logins": id = "10050"; break;
                default: id = null; break;
            }
            string fallback;
            switch (id)
            {
                case "10989": fallback = "Exit by server."; break;
                case "20209": fallback = "Someone from a different location is trying to log-in to your account."; break;
                case "20335": fallback = "Exit due to timeout. Please restart your game."; break;
                case "20308": fallback = "You've been kicked."; break;
                case "11417": fallback = "This account is blocked. Please contact the support."; break;
                case "10983": fallback = "Server is currently undergoing maintenance."; break;
                case "10050": fallback = "Failed to authenticate account."; break;
                default: fallback = key; break;
            }
            // Unrecognised reasons are returned as the server sent them, trimmed.
            if (id == null) return key;
            // If no table has the id, the built-in English text is used.
            return Lookup(id) ?? fallback;
        }

        /// <summary>
        /// The session left because the server removed this connection. Shows
        /// the kick text and marks the kick as pending for ConsumeKick.
        /// </summary>
        public static void Kicked(string reason)
        {
            var text = KickText(reason);
            LastKick = text;
            kickPending = true;
            kickAt = Time.realtimeSinceStartup;
            Chat("system", "", text);
            UiPopup.Message(text);
        }

        /// Take the pending kick, if it is still fresh. A kick notice reaching
        /// a later screen must not be relayed to an unrelated connection.
        public static bool ConsumeKick()
        {
            // Fresh means within 10 seconds of real time since Kicked. The pending flag is cleared
            // whether or not the kick was fresh, so a kick is reported at most once.
            var fresh = kickPending && (Time.realtimeSinceStartup - kickAt) < 10f;
            kickPending = false;
            return fresh;
        }

        public void Emergency(string text, float seconds = NoticeSeconds, bool large = false, bool chat = true)
        {
            if (string.IsNullOrEmpty(text)) return;
            LastEmergency = text;
            if (chat) Chat("notice", "", text);

            var view = View(ref emergency, EmergencyDialog);
            if (!view) return;
            view.SetText("ID_EMERGENCY_NOTICE_TEXT", text);
            view.SetText("ID_EMERGENCY_NOTICE_LARGE_TEXT", text);
            // The two variants are controls on one dialog; only one is visible.
            view.SetVisible("ID_EMERGENCY_NOTICE_TEXT", !large);
            view.SetVisible("ID_EMERGENCY_NOTICE_LARGE_TEXT", large);
            // Drawn above the other dialogs under the same root.
            view.transform.SetAsLastSibling();
            view.gameObject.SetActive(true);
            // Unscaled time keeps the notice timing out while the game is paused. Durations are
            // raised to at least half a second.
            emergencyUntil = Time.unscaledTime + Mathf.Max(0.5f, seconds);
        }

        public bool EmergencyShown => emergency && emergency.gameObject.activeSelf;

        readonly Queue<string> scrollQueue = new Queue<string>();

        public void Scroll(string text)
        {
            if (string.IsNullOrEmpty(text)) return;
            LastScroll = text;
            Chat("notice", "", text);
            scrollQueue.Enqueue(text);
            // While a notice is scrolling, new text only waits in the queue. Update starts it once
            // the current one leaves.
            if (!scrolling) NextScroll();
        }

        public bool ScrollShown => scroll && scroll.gameObject.activeSelf;
        public int ScrollQueued => scrollQueue.Count;

        void NextScroll()
        {
            // Cleared first, so every early return below leaves the scroller idle.
            scrolling = false;
            if (scrollQueue.Count == 0)
            {
                // No fade here: this strip starts at the canvas edge, so any
                // in/out animation shows as it sliding across the row.
                if (scroll) scroll.gameObject.SetActive(false);
                return;
            }
            var text = scrollQueue.Dequeue();
            var view = View(ref scroll, ScrollDialog);
            // Without a dialog the queue is dropped rather than retried every frame. A later
            // Scroll tries to create the dialog again.
            if (!view) { scrollQueue.Clear(); return; }
            var control = view.Control("ID_SCROLL_NOTICE");
            if (!control) { scrollQueue.Clear(); return; }
            // The resting position is read once, before the strip first moves.
            if (!scrollRect)
            {
                scrollRect = control.transform as RectTransform;
                scrollBaseX = scrollRect.anchoredPosition.x;
            }
            control.SetText(text);
            foreach (var label in control.GetComponentsInChildren<Text>(true))
            {
                // Left edge, overflowing: a centred label grows both ways from its
                // pivot, which would start the text from the centre.
                label.alignment = TextAnchor.MiddleLeft;
                label.horizontalOverflow = HorizontalWrapMode.Overflow;
            }

            view.gameObject.SetActive(true);
            scrollStartAt = Time.unscaledTime;
            scrolling = true;
            PlaceScroll();
        }

        /// <summary>
        /// The width the notice travels. The dialog's own size does not match the
        /// display, so the canvas is measured instead.
        /// </summary>
        float CanvasWidth()
        {
            var ui = UiManager.Instance;
            var rt = ui ? ui.Root as RectTransform : null;
            // The root has zero width before its first layout, so 1024 is used then or when there
            // is no UI root.
            return rt && rt.rect.width > 0f ? rt.rect.width : 1024f;
        }

        bool PlaceScroll()
        {
            if (!scrollRect) return false;
            float width = CanvasWidth();
            // The strip starts one canvas width right of its resting x and moves left at
            // ScrollSpeed. With a width of 1024 it starts at base + 1024 and reaches base − 1024
            // after 2048 / 70 ≈ 29 seconds.
            float x = scrollBaseX + width - (Time.unscaledTime - scrollStartAt) * ScrollSpeed;
            var p = scrollRect.anchoredPosition;
            scrollRect.anchoredPosition = new Vector2(x, p.y);
            // False once the strip has travelled two canvas widths, which ends this notice and
            // starts the next queued one.
            return x >= scrollBaseX - width;
        }

        DriftCity.UI.NuiView View(ref DriftCity.UI.NuiView v, int dialogId)
        {
            if (v) return v;
            var ui = UiManager.Instance;
            if (!ui) return null;
            NuiDialog dialog = null;
            try { dialog = UiAssets.Layout?.Get(dialogId); }
            catch (Exception e) { Debug.LogWarning($"dialog {dialogId}: {e.Message}"); }
            if (dialog == null) return null;
            v = DriftCity.UI.NuiView.Create(dialog, ui.Root);
            v.name = dialogId == EmergencyDialog ? "Emergency Notice" : "Scroll Notice";
            // A notice is a transient overlay; it must never swallow input to the
            // UI beneath it.
            foreach (var g in v.GetComponentsInChildren<Graphic>(true)) g.raycastTarget = false;
            v.gameObject.SetActive(false);
            return v;
        }

        void Update()
        {
            // Hiding happens here rather than by a timer, so a new Emergency call simply extends
            // emergencyUntil.
            if (emergency && emergency.gameObject.activeSelf && Time.unscaledTime >= emergencyUntil)
                emergency.gameObject.SetActive(false);
            if (!scrolling) return;
            // PlaceScroll moves the strip each frame and reports when it has gone past the far
            // edge.
            if (!PlaceScroll()) NextScroll();
        }
    }
}
