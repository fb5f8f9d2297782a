/*
 * Connects the social features to the online session's network client. Incoming pushes are routed
 * by type prefix to the party, friend, note and crew handlers. Outgoing requests get a reply in
 * the same form even when offline.
 */
using System;
using System.Collections.Generic;
using DriftCity.Game;
using DriftCity.Net;
using UnityEngine;

namespace DriftCity.Social
{
    /// Talks to the host's social service over the online session.
    public static class SocialNet
    {
        public static bool Online => OnlineSession.Active;

        static NetClient hooked;

        /// <summary>
        /// True only while the hooked client is still the current session's client, so a replaced
        /// session reads as inactive until Hook runs again.
        /// </summary>
        public static bool Active => (bool)hooked && OnlineSession.Instance && OnlineSession.Instance.Net == hooked;

        public static void Hook()
        {
            SocialHost.Ensure();
            var s = OnlineSession.Instance;
            if (!s || !s.Net || hooked == s.Net) return;
            // Unsubscribing from the old client before subscribing to the new one keeps each push
            // from being handled twice.
            if (hooked) hooked.Message -= OnMessage;
            hooked = s.Net;
            hooked.Message += OnMessage;
        }

        static void OnMessage(string t, Dictionary<string, object> m)
        {
            if (t == null) return;
            // A failing handler is logged rather than thrown back into the client's message
            // dispatch.
            try
            {
                if (t.StartsWith("party.")) PartyWindow.OnPush(t, m);
                else if (t.StartsWith("friend.")) Friends.OnPush(t, m);
                else if (t.StartsWith("note.")) Mail.OnPush(t, m);
                else if (t.StartsWith("crew.")) Teams.OnPush(t, m);
                else if (t == "race.results") TeamBattle.OnResults(m);
            }
            catch (Exception e) { Debug.LogException(e); }
        }
        public static void Request(string type, Dictionary<string, object> body,
            Action<Dictionary<string, object>> reply)
        {
            // Offline callers still get a reply, {ok=false, error="offline"}, so they take the
            // same failure path, and Err then returns "offline".
            if (!Online) { reply?.Invoke(new Dictionary<string, object> { ["ok"] = false, ["error"] = "offline" }); return; }
            Hook();
            OnlineSession.Instance.Net.Request(type, body ?? new Dictionary<string, object>(), r =>
            {
                // A driver object in any reply is applied before the caller's callback runs.
                if (r != null && MiniJson.O(r, "driver") != null)
                    OnlineSession.ApplyDriver(MiniJson.O(r, "driver"));
                reply?.Invoke(r);
            });
        }
        public static string T(string key, string fallback, params object[] args)
        {
            string s = GameTables.Text(key);
            if (string.IsNullOrEmpty(s) || s == key) s = fallback;
            return MissionText.Printf(s, args);
        }
        public static string Err(Dictionary<string, object> r)
            => r != null ? MiniJson.S(r, "error", "The server refused that.") : "No answer from the server.";
    }
}
