/*
 * Turns typed chat lines into session messages or social actions, and runs a persistent host that
 * keeps social state matched to the current driver. TryHandle runs on submitted chat text and
 * returns false for anything it does not recognise. Whisper prefills a '*name ' line that
 * TryHandle later parses. SocialHost hooks the network every frame and resets and reloads mail,
 * friends, crews and party whenever the driver or online mode changes. It also fades the
 * unread-note notice on the top bar.
 */
using System;
using System.Collections.Generic;
using DriftCity.Game;
using DriftCity.Net;
using DriftCity.UI;
using UnityEngine;

namespace DriftCity.Social
{
    /// Chat commands that travel over the session: '*name text' whispers, '&' and '/party'
    /// party speech, '@' and '/crew' crew speech, and the friend, invite and note commands.
    public static class SocialChat
    {
        /// Set by the chat input so a whisper can open it prefilled.
        public static Action<string> OpenChatInput;

        /// Returns true when the text was a command and has been handled.
        public static bool TryHandle(string text)
        {
            // Without an active session nothing counts as a command, so every line returns false
            // and is left to the caller.
            if (string.IsNullOrWhiteSpace(text) || !OnlineSession.Active) return false;
            text = text.Trim();
            var net = OnlineSession.Instance.Net;
            if (text.Length > 1 && text[0] == '*')
            {
                // For "*Rio hi there" the first space is at 4, giving recipient "Rio" and text "hi
                // there"; "*Rio" has no space and returns false.
                int s = text.IndexOf(' ');
                // s > 1 stops a space right after the star, as in "* hi", from giving an empty
                // recipient.
                if (s > 1 && s < text.Length - 1)
                {
                    net.Send("chat", new Dictionary<string, object>
                    { ["scope"] = "whisper", ["to"] = text.Substring(1, s - 1), ["text"] = text.Substring(s + 1) });
                    return true;
                }
                return false;
            }
            if (text.Length > 1 && text[0] == '&')
            {
                net.Send("chat", new Dictionary<string, object>
                { ["scope"] = "party", ["text"] = text.Substring(1).Trim() });
                return true;
            }
            if (text.Length > 1 && text[0] == '@')
            {
                net.Send("chat", new Dictionary<string, object>
                { ["scope"] = "team", ["text"] = text.Substring(1).Trim() });
                return true;
            }
            if (text.StartsWith("/party "))
            {
                net.Send("chat", new Dictionary<string, object>
                { ["scope"] = "party", ["text"] = text.Substring(7) });
                return true;
            }
            // This test must come before the "/crew " test, which would otherwise send "join Name"
            // as crew chat; 11 is the length of "/crew join ".
            if (text.StartsWith("/crew join "))
            {
                Teams.RequestJoin(text.Substring(11).Trim());
                return true;
            }
            if (text.StartsWith("/crew "))
            {
                net.Send("chat", new Dictionary<string, object>
                { ["scope"] = "team", ["text"] = text.Substring(6) });
                return true;
            }
            if (text.StartsWith("/invite "))
            {
                PartyWindow.Invite(text.Substring(8).Trim());
                return true;
            }
            if (text.StartsWith("/friend "))
            {
                Friends.Add(text.Substring(8).Trim());
                return true;
            }
            if (text.StartsWith("/block "))
            {
                Friends.Block(text.Substring(7).Trim());
                return true;
            }
            if (text.StartsWith("/unblock "))
            {
                Friends.Unblock(text.Substring(9).Trim());
                return true;
            }
            if (text.StartsWith("/note "))
            {
                // Splitting into at most three parts keeps the message whole: "/note Rio see you"
                // gives ["/note", "Rio", "see you"], while "/note Rio" gives two parts and falls
                // through to return false.
                var parts = text.Split(new[] { ' ' }, 3);
                if (parts.Length == 3)
                {
                    Mail.Send(parts[1], parts[2], _ => { });
                    return true;
                }
            }
            return false;
        }

        public static void Whisper(string name)
        {
            if (string.IsNullOrEmpty(name)) return;
            if (OpenChatInput != null)
            {
                // The trailing space lets the player type only the message, and TryHandle splits
                // on that space.
                OpenChatInput("*" + name + " ");
                return;
            }
            ChatBox.System("Whisper to " + name + ": press Enter and type  *" + name + " message");
        }
    }

    /// Keeps the social systems hooked to the session and driver, and shows the
    /// new-note notice on the top bar.
    public sealed class SocialHost : MonoBehaviour
    {
        static SocialHost instance;

        /// <summary>
        /// Runs once after the first scene loads, so the host exists without being placed in any
        /// scene; Ensure also lets callers create it earlier.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Boot() => Ensure();

        public static void Ensure()
        {
            if (instance) return;
            var go = new GameObject("Social");
            DontDestroyOnLoad(go);
            instance = go.AddComponent<SocialHost>();
        }

        int lastUnread;

        void Update()
        {
            SocialNet.Hook();
            var p = PlayerProfile.Current;
            // The key changes on a driver switch or a move between online and offline, so each
            // mode starts from freshly loaded state; with no driver the key is null.
            string key = p == null ? null : (SocialNet.Online ? "on|" : "off|") + p.Name;
            if (key != driverKey)
            {
                driverKey = key;
                Mail.ResetAll();
                Friends.List.Clear();
                Teams.ResetAll();
                PartyWindow.ResetAll();
                // SocialStore.Reset drops the cached store, so the next read of
                // SocialStore.Current loads the file for the new driver.
                if (p != null) { SocialStore.Reset(); Mail.Load(); Teams.Load(); }
            }
            PartyWindow.Tick();
            if (F12()) PartyWindow.ToggleList();
            NoteNotice();
        }

        string driverKey;

        // F12 toggles the party list.
        static bool F12()
        {
            if (ChatBox.Typing) return false;    // typing in chat is not a key press
            var k = UnityEngine.InputSystem.Keyboard.current;
            return k != null && k.f12Key.wasPressedThisFrame;
        }

        float noticeT = -1f;   // -1 idle, else seconds into the fade-in-hold-fade cycle

        // The top bar may open after this host; its notice buttons are wired each time it does.
        NuiView hookedBar;

        void NoteNotice()
        {
            var ui = UiManager.Instance;
            var bar = ui ? ui.Find(Hud.AdvBar) : null;
            // Clearing hookedBar while the bar is closed makes its next opening rewire the buttons
            // and restart the notice.
            if (!bar) { hookedBar = null; return; }
            if (hookedBar != bar)
            {
                hookedBar = bar;
                ui.On("ID_MAINBUTTON_ADV_NOTE_NOTICE1", _ => Community.Open(Community.Tab.Note));
                ui.On("ID_MAINBUTTON_ADV_NOTE_NOTICE2", _ => Community.Open(Community.Tab.Note));
                noticeT = Mail.Unread > 0 ? 0f : -1f;   // notes already waiting get a look when the bar opens
            }
            int unread = Mail.Unread;
            // A rise in the unread count, such as a pushed note, restarts the four-second cycle; a
            // fall does not.
            if (unread > lastUnread) noticeT = 0f;
            lastUnread = unread;
            var notice = bar.Control("ID_MAINBUTTON_ADV_NOTE_NOTICE1");
            if (!notice) return;
            // Once noticeT reaches 4 the notice stays hidden until more notes arrive or the bar
            // reopens.
            bool show = unread > 0 && noticeT >= 0f && noticeT < 4f;
            if (notice.gameObject.activeSelf != show) notice.gameObject.SetActive(show);
            if (show)
            {
                // Unscaled time keeps the fade running while the time scale is slowed or zero.
                // Time advances before alpha is computed: at 0.5 s alpha is 0.5, from 1 to 3 s it
                // is 1, and at 3.5 s it is 0.5.
                noticeT += Time.unscaledDeltaTime;
                // fade in, hold, fade out over four seconds
                float a = noticeT < 1f ? noticeT : noticeT < 3f ? 1f : Mathf.Clamp01(4f - noticeT);
                foreach (var g in notice.GetComponentsInChildren<UnityEngine.UI.Graphic>())
                    { var col = g.color; col.a = a; g.color = col; }
            }
        }
    }
}
