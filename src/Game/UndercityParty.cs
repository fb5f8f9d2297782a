/*
 * Runs the client side of forming a party for the Undercity rescue mission. A requester asks the
 * server for a room, members are invited and answer, and server pushes drive the waiting and
 * invite windows until the mission starts or is canceled. Request and the push handlers set the
 * shared static Room, Answer needs it, and the cancel push, Ended, ResetAll and a failed Start
 * clear it. One lazily created UndercityHud shows the windows and is destroyed when the flow ends
 * or the mission begins. Pushes not handled here go to the running online stage of the same room.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using DriftCity.Core;
using DriftCity.Net;
using DriftCity.Social;

namespace DriftCity.Game
{
    /// <summary>
    /// The party invite chain for the Undercity mission.
    ///
    /// A server room survives the object reset into a map, which is why this is static.
    /// </summary>
    public static class UndercityParty
    {
        /// <summary>A player-made room that the server has not joined to a game yet.</summary>
        public static int Room { get; private set; }

        /// <summary>
        /// Unity's bool check treats a destroyed stage as absent, so a held room with no live
        /// online stage counts as pending.
        /// </summary>
        public static bool Pending => Room != 0 && (!UndercityStage.Active || !UndercityStage.Active.Online);

        public static string LastCancel { get; private set; }
        public static string LastInviteFrom { get; private set; }
        public static string LastAutoRefused { get; private set; }

        static UndercityHud host;
        public static UndercityHud Host => host;

        static UndercityHud EnsureHost()
        {
            // A destroyed HUD also fails this check and is replaced by a new one.
            if (host) return host;
            host = new GameObject("Undercity Party").AddComponent<UndercityHud>();
            return host;
        }

        static void CloseHost()
        {
            if (!host) return;
            // The windows are closed before the object is destroyed, and the field is cleared so
            // the next EnsureHost builds a fresh HUD.
            host.CloseAll();
            UnityEngine.Object.Destroy(host.gameObject);
            host = null;
        }

        /// <summary>The client check before `uc.request`; returns the text key of the
        /// first condition that fails, or null.</summary>
        public static string CheckParty(string city)
        {
            // Checks run in this order, so only the first failing key is reported; a party of up
            // to four members passes the size check.
            if (!PartyWindow.InParty) return "UC_Err_PlayTogether";
            if (PartyWindow.Members.Count > 4) return "UC_Err_MaxPlayerCnt";
            if (PartyWindow.Members.Any(m => !m.Me && !string.Equals(m.City, city, StringComparison.OrdinalIgnoreCase)))
                return "UC_Err_SameCity";
            return null;
        }

        public static void Request(string city, Action<string, string> done)
        {
            // Offline, the callback gets "offline" as both the text key and the error text, and no
            // request is sent.
            if (!SocialNet.Online) { done?.Invoke("offline", "offline"); return; }
            SocialNet.Request("uc.request", new Dictionary<string, object> { ["city"] = city }, r =>
            {
                if (r != null && MiniJson.B(r, "ok"))
                {
                    // A reply without a room stores 0, which leaves Pending false and makes Answer
                    // do nothing.
                    Room = MiniJson.I(r, "room", 0);
                    done?.Invoke(null, null);
                    return;
                }
                var code = (r != null ? MiniJson.S(r, "code", null) : null) ?? "";
                // Known server codes map to text keys; any other code, or no reply, reports
                // "error" along with the server's error text.
                var key = code switch
                {
                    "PlayTogether" => "UC_Err_PlayTogether",
                    "SameCity"     => "UC_Err_SameCity",
                    "MaxPlayerCnt" => "UC_Err_MaxPlayerCnt",
                    "NeedMito"     => "UC_Err_NeedMito",
                    _              => null,
                };
                done?.Invoke(key ?? "error", SocialNet.Err(r));
            });
        }

        public static void Answer(bool accept)
        {
            if (!SocialNet.Online || Room == 0) return;
            SocialNet.Request("uc.answer", new Dictionary<string, object> { ["accept"] = accept }, r =>
            {
                if (r != null && !MiniJson.B(r, "ok") && MiniJson.S(r, "code", "") == "NeedMito")
                    ChatBox.System("[Undercity] " + UndercityData.Text("UC_Err_NeedMito").AllText.Replace("\n", " "));
            });
            // The waiting window opens at once on accept, before the server replies; of the
            // possible failures only NeedMito is reported, in chat.
            if (accept) EnsureHost().ShowWaiting(true);
        }

        /// <summary>Server pushed into this client over the live game socket.</summary>
        public static void OnPush(string t, Dictionary<string, object> m)
        {
            switch (t)
            {
            case "party.uc.wait":
                // The requester sent it and waits for the party to answer.
                Room = MiniJson.I(m, "room", 0);
                var waitHost = EnsureHost();
                waitHost.ShowWaiting(true);
                waitHost.Alert(UndercityData.Text("UC_Emer_WaitParty"), MiniJson.I(m, "seconds", 15));
                ChatBox.System("[Undercity] " + UndercityData.Text("UC_Emer_WaitParty").AllText.Replace("\n", " "));
                return;

            case "party.uc.invite":
                // A player taking part in Rush Time refuses the invitation at once.
                Room = MiniJson.I(m, "room", 0);
                LastInviteFrom = MiniJson.S(m, "from", null);
                if (RushTime.Participating)
                {
                    ChatBox.System(MissionText.Get("11146", LastInviteFrom));
                    LastAutoRefused = LastInviteFrom;
                    Answer(false);
                    return;
                }
                // The fee falls back to the local city's fee when the push has none, and Answer is
                // the callback the window calls with the player's choice.
                EnsureHost().ShowRequestInvite(
                    LastInviteFrom,
                    MiniJson.I(m, "fee", UndercityData.FeeFor(GameFlow.Instance ? GameFlow.Instance.City : null)),
                    MiniJson.I(m, "seconds", 15), Answer);
                return;

            case "party.uc.autorefuse":
                // Another party member refused because they are in Rush Time.
                LastAutoRefused = MiniJson.S(m, "from", null);
                ChatBox.System(MissionText.Get("11146", LastAutoRefused));
                return;

            case "party.uc.answer":
                var who = MiniJson.S(m, "name", null);
                if (who != PlayerProfile.Current?.Name)
                    ChatBox.System("[Undercity] " + MiniJson.S(m, "name", null) + " " + (MiniJson.B(m, "accept") ? "accepted" : "refused") + " the Rescue Mission.");
                return;

            case "party.uc.cancel":
                LastCancel = MiniJson.S(m, "text", "Registration canceled due to party being unable to accept or rejecting the invitation.");
                Room = 0;
                CloseHost();
                ChatBox.System("[Undercity] " + LastCancel);
                UI.UiPopup.Message(LastCancel, null);
                return;

            case "party.uc.start":
                Start(m);
                return;
            }

            // Only the active online stage whose room equals the push's room gets the push, so
            // pushes for another room are dropped.
            var stage = UndercityStage.Active;
            if (stage != null && stage.Online && stage.Room == MiniJson.I(m, "room", 0))
                stage.OnServer(t, m);
        }

        static void Start(Dictionary<string, object> m)
        {
            CloseHost();
            Room = MiniJson.I(m, "room", 0);
            // If a stage is already running, the HUD is still closed and Room updated, but nothing
            // new starts.
            if (UndercityStage.Active) return;

            // While driving to Undercity, no other missions may be running.
            if (ChaseMission.Active)  UnityEngine.Object.Destroy(ChaseMission.Active.gameObject);
            if (PatrolMission.Active) PatrolMission.Active.GiveUp();

            var session = CitySession.Current;
            // With no city session, or when BeginOnline returns null, the client tells the server
            // it leaves and forgets the room.
            if (session ? UndercityStage.BeginOnline(session, m) == null : true)
            {
                SocialNet.Request("uc.leave", null, _ => { });
                Room = 0;
            }
        }

        public static void Ended(UndercityStage stage)
        {
            // Only a stage of the current room clears it, so an older stage ending does not drop a
            // newer room.
            if (stage && stage.Room == Room) Room = 0;
        }

        public static void ResetAll()
        {
            Room = 0;
            LastCancel = null;
            LastInviteFrom = null;
            CloseHost();
        }
    }
}
