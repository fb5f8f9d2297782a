using System.Collections.Generic;
using DriftCity.Net;
using DriftCity.UI;

namespace DriftCity.Game.Services
{
    /// <summary>
    /// Referral prompt. On the first city entry of a session the server is asked via `recommend.state`; when it asks for it,
    /// the player is prompted for a referrer name which is sent with `recommend.send`, and asked again after a failure.
    /// </summary>
    public static class Recommend
    {
        static bool askedThisSession, pending;
        static float pendingSince;
        static NetClient sessionNet;

        /// <summary>Whether the referral prompt is being shown.</summary>
        public static bool Prompting { get; private set; }

        /// <summary>City entered: asks the server once per session whether to prompt.</summary>
        public static void OnCityEntered()
        {
            if (!ServicesNet.Online) return;
            var net = OnlineSession.Instance ? OnlineSession.Instance.Net : null;
            // A session is identified by its NetClient instance; a new instance allows one more
            // prompt.
            if (net != sessionNet) { sessionNet = net; askedThisSession = false; }   // new session, ask again
            if (askedThisSession || PlayerProfile.Current == null || PlayerProfile.Current.RecommendDone) return;
            // Set before the request, so entering the city again while waiting does not ask twice,
            // and a "no" is not retried this session.
            askedThisSession = true;
            ServicesNet.Request("recommend.state", null, r =>
            {
                if (r != null && MiniJson.B(r, "ask")) { pending = true; pendingSince = UnityEngine.Time.unscaledTime; }
            });
        }

        /// <summary>
        /// Called every frame: shows a pending prompt once no dialog or menu is open and the player is in the city.
        /// A pending prompt is dropped after 60 seconds or when going offline.
        /// </summary>
        public static void Tick()
        {
            if (!pending) return;
            // Uses unscaled time so a changed time scale does not stretch the 60-second window.
            if (!ServicesNet.Online || UnityEngine.Time.unscaledTime - pendingSince > 60f) { pending = false; return; }
            // The prompt waits for the server's feature switches; a server not running the referral drops it.
            if (!ServerSwitches.Recommend) { if (ServerSwitches.Known) pending = false; return; }
            var gf = GameFlow.Instance;
            // The prompt stays pending while anything else is open or the player is outside the
            // city.
            if (MsgBox.IsOpen || UiPopup.IsOpen || ListWindow.IsOpen || (gf && (gf.MenuOpen || !gf.InCity))) return;
            pending = false;
            Ask();
        }

        public static void Ask()
        {
            Prompting = true;
            // The close callback clears Prompting when the prompt is dismissed.
            MsgBox.Prompt(MissionText.Get("10181"), Send, "", MsgBox.Confirm.Ok, 16, () => Prompting = false);
        }

        public static void Send(string name)
        {
            ServicesNet.Request("recommend.send", new Dictionary<string, object> { ["name"] = name }, r =>
            {
                if (r != null && MiniJson.B(r, "ok")) { Prompting = false; UiPopup.Message(MissionText.Get("10042")); return; }
                // After a failure, the prompt opens again once the message has been shown.
                UiPopup.Message(ServicesNet.Text(r, "The server refused that."), Ask);
            });
        }

        public static void Reset()
        {
            askedThisSession = false;
            pending = false;
            Prompting = false;
        }
    }
}
