/*
 * Runs the channel battle views that follow entry: the two-sided battle lobby, the defending
 * crew's track setup, the published-map notice, part win and loss popups, spectating with cheers,
 * saved replays and the crew ladder. Each view is held in a static NuiView field and redrawn from
 * server replies, pushes and the race room. Once Enter has set lobbyChannel and lobbyState,
 * OpenLobby attaches a Ticker that calls LobbyTick every 0.25 s, and FillLobby redraws whenever
 * OnPush or OnNet bring new state. Hook(ui) is called before any dialog opens so that the dialog's
 * buttons already have handlers. CloseLobby sets lobbyChannel back to -1, which turns Ready,
 * RefreshLobby and later lobby pushes into no-ops.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DriftCity.Game;
using DriftCity.Net;
using DriftCity.UI;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace DriftCity.Social
{
    public static partial class ChannelBattle
    {
        // ================= battle lobby =================

        private static NuiView lobby, atkCover;
        /// <summary>
        /// Set only when LobbyTick hides the shared wait-room view, so CloseLobby reactivates that
        /// view only if this code was the one that hid it.
        /// </summary>
        private static bool hiddenWait;
        /// <summary>
        /// Unscaled time of the last race.startRace request. AutoStart waits at least 3 seconds
        /// after it before asking again, so the 0.25 s lobby tick does not flood the server.
        /// </summary>
        private static float startAsked;
        /// <summary>
        /// The last crew room pushed in a race.room message, or null. When it is set, Room prefers
        /// it over the wait room's own copy.
        /// </summary>
        private static PvpRoom battleRoom;

        public static NuiView LobbyView => lobby;
        public static NuiView CoverView => atkCover;
        public static PvpRoom BattleRoom => battleRoom;

        /// <summary>
        /// The NetClient that OnNet is currently subscribed to. It is kept so the handler is
        /// attached once per client and can be removed when the session switches clients.
        /// </summary>
        private static DriftCity.Net.NetClient hookedNet;

        /// <summary>
        /// Attaches OnNet to the current session's client. It does nothing when there is no session
        /// or client, or when that client is already hooked. It detaches from an older client
        /// first, so messages are never handled twice.
        /// </summary>
        private static void HookNet()
        {
            var net = OnlineSession.Instance ? OnlineSession.Instance.Net : null;
            if (!net || hookedNet == net) return;
            if (hookedNet) hookedNet.Message -= OnNet;
            hookedNet = net;
            net.Message += OnNet;
        }

        /// <summary>
        /// Reacts only to race.room messages. It rebuilds battleRoom from the "room" object, drops
        /// rooms that are not crew rooms, and redraws the lobby when it is open. A malformed
        /// payload is logged rather than thrown back into the client's Message event.
        /// </summary>
        private static void OnNet(string t, Dictionary<string, object> m)
        {
            if (t != "race.room") return;
            try
            {
                var o = MiniJson.O(m, "room");
                battleRoom = o == null ? null : PvpWaitRoom.FromServer(o);
                // An ordinary race room must never drive the battle lobby, so only rooms flagged
                // Crew are kept.
                if (battleRoom != null && !battleRoom.Crew) battleRoom = null;
                if ((bool)lobby) FillLobby();
            }
            catch (Exception e) { Debug.LogException(e); }
        }

        /// <summary>
        /// Prefers the pushed battle room. Otherwise it uses PvpWaitRoom.Room, but only when that
        /// room is both online and a crew room; in every other case it is null.
        /// </summary>
        private static PvpRoom Room => battleRoom ?? (PvpWaitRoom.Room is { Online: true, Crew: true } r ? r : null);
        /// <summary>
        /// Being in the room means the member list contains an entry flagged Me. A room the client
        /// merely knows about does not count.
        /// </summary>
        private static bool InRoom => Room != null && Room.Members.Any(m => m.Me);

        /// <summary>Which side this crew is on: slot parity, same as the race server (defender side 0).</summary>
        private static bool Defending => InRoom ? (Room.Me.Slot & 1) == 0 : lobbyDefending;

        /// <summary>
        /// Opens the dialog for this crew's side, or reuses the open one. It returns at once when
        /// there is no UiManager or no lobby channel (lobbyChannel below 0).
        /// </summary>
        private static void OpenLobby()
        {
            var ui = UiManager.Instance; if (!ui || lobbyChannel < 0) return;
            Hook(ui);
            bool defending = Defending;
            // The defender and attacker dialogs are separate dialogs. If the side has changed
            // since the dialog opened, it is closed here so that the correct one opens below.
            if ((bool)lobby) { if (lobby.Dialog.Id != (defending ? DefDlg : AtkDlg)) SocialUi.Close(ref lobby); }
            if (!lobby)
            {
                lobby = ui.Open(defending ? DefDlg : AtkDlg);
                if (!lobby) return;
                // The ticker lives on the lobby dialog's own GameObject, so it runs only while
                // that object is active. It refreshes the countdown, auto-start and blink four
                // times a second.
                var ticker = lobby.gameObject.AddComponent<Ticker>();
                ticker.Every = .25f;
                ticker.Run = LobbyTick;
                // the chat, fixed-select and dropdown controls are hidden
                foreach (var c in lobby.Controls)
                    if (c.Data.IdName != null && (c.Data.IdName.Contains("CHAT_") || c.Data.IdName.EndsWith("FIX_SELECT")
                        || c.Data.IdName.Contains("DROPDOWN"))) c.gameObject.SetActive(false);
            }
            FillLobby();
        }

        /// <summary>
        /// The control-id prefix for the side's dialog. Both dialogs use the same suffixes, so
        /// every SetText and SetVisible below works on either one.
        /// </summary>
        private static string L => Defending ? "ID_TC_CHANNELOBBY_DEF_" : "ID_TC_CHANNELOBBY_ATK_";

        /// <summary>
        /// Redraws the whole lobby from lobbyState (an empty dictionary if none has arrived yet),
        /// the channel table entry and the race room. The queue shows up to 10 rows for defenders
        /// and 11 for attackers, and each roster shows up to 8 members. The history shows the last
        /// six events, and the attacker cover is opened or closed to match.
        /// </summary>
        private static void FillLobby()
        {
            if (!lobby) return;
            var d = lobbyState ?? new Dictionary<string, object>();
            var ch = Get(lobbyChannel);
            string p = L;
            // When the channel is missing from the table, the number falls back to lobbyChannel +
            // 1; for example, index 4 shows as "Channel 5". Semi channels get a " (Semi)" suffix.
            lobby.SetText(p + "CHANNELNAME", SocialNet.T("10347", "Channel %d", ch != null ? ch.Number : lobbyChannel + 1) + (ch != null && ch.Semi ? " (Semi)" : ""));
            lobby.SetText(p + "DEFTEAMNAME", MiniJson.O(d, "def") is { } def ? MiniJson.S(def, "name") ?? "" : "");
            lobby.SetText(p + "ATKTEAMNAME", MiniJson.O(d, "atk") is { } atk ? MiniJson.S(atk, "name") ?? "" : "");
            lobby.SetText(p + "STATIC_STATUS", SocialNet.T("10318", "Leads the match "));
            int roundNo = MiniJson.I(d, "round");
            // A round of 1 shows Round 1 and 2 shows Round 2. Any higher number shows Final Round,
            // and 0 or a missing field shows the waiting text.
            lobby.SetText(p + "STATUSTEXT", roundNo > 0 ? (roundNo == 1 ? SocialNet.T("10344", "Round 1") : roundNo == 2 ? SocialNet.T("10345", "Round 2") : SocialNet.T("10346", "Final Round")) : SocialNet.T("10343", "Waiting…"));
            // Both status values are written as a fixed 50, whatever lobbyState holds.
            lobby.SetText(p + "STATUSDEF", "50");
            lobby.SetText(p + "STATUSATK", "50");
            var q = (MiniJson.L(d, "queue") ?? new List<object>()).OfType<Dictionary<string, object>>().ToList();
            // The defender dialog has ten queue rows and the attacker dialog has eleven. Rows past
            // the queue length are hidden in the loop below.
            int max = Defending ? 10 : 11;
            for (int i = 1; i <= max; i++)
            {
                bool on = i <= q.Count;
                lobby.SetVisible($"{p}READY{i}_1", on);
                lobby.SetVisible($"{p}READY{i}_2", on);
                // Each visible row shows its 1-based position and the queued crew's name.
                if (on) { lobby.SetText($"{p}READY{i}_1", i.ToString()); lobby.SetText($"{p}READY{i}_2", MiniJson.S(q[i - 1], "crew")); }
                // Rows past the end of the queue pass mark 0 to ShowMark.
                SocialUi.ShowMark(lobby, $"{p}MARK{i:00}", on ? MiniJson.I(q[i - 1], "mark") : 0);
            }
            if (Defending) lobby.SetText(p + "RESERVETEAMCOUNT", SocialNet.T("10321", "(%uCrew)", q.Count));
            else
            {
                // Finds this crew's place in the queue by crew name. The result overwrites queued,
                // so the server's list always wins over the value Ready stored.
                int my = q.FindIndex(x => MiniJson.S(x, "crew") == Teams.CrewName);
                queued = my >= 0;
                for (int i = 1; i <= 4; i++) lobby.SetVisible($"{p}MYTEAMOUTLINE" + i, false);
                lobby.SetVisible($"{p}MYTEAMORDERLINE", my >= 0);
                // Cancelling a queue entry is offered only when the crew is queued and the
                // player's rank in it is below 3.
                lobby.SetVisible($"{p}CANCEL", queued && Teams.Mine != null && Teams.Mine.MyRank < 3);
            }
            // the two rosters: the race room's members split by side (side 0 = defender)
            var roster = InRoom ? Room.Members.Where(m => (m.Slot & 1) == (Defending ? 0 : 1)).OrderBy(m => m.Slot).ToList() : new List<PvpMember>();
            // Fills up to eight roster rows in slot order. The kick button on a row follows the
            // same rank-below-3 rule as cancel, and Kick uses the same ordering so a row maps to
            // the member shown there.
            for (int i = 1; i <= 8; i++)
            {
                bool on = i <= roster.Count;
                lobby.SetVisible($"{p}MEMBER{i}", on); lobby.SetVisible($"{p}MEMBER{i}LV", on);
                lobby.SetVisible($"{p}MEMBERCLOSE_{i}", on && Teams.Mine != null && Teams.Mine.MyRank < 3);
                if (on) { lobby.SetText($"{p}MEMBER{i}", roster[i - 1].Name); lobby.SetText($"{p}MEMBER{i}LV", $"Level {roster[i - 1].Level}"); }
            }
            var hist = (MiniJson.L(d, "history") ?? new List<object>()).OfType<Dictionary<string, object>>().ToList();
            var lines = new List<string>();
            // Takes only the last six history entries; for example, with 9 entries the first 3 are
            // skipped.
            foreach (var h in hist.Skip(Math.Max(0, hist.Count - 6)))
            {
                // "at" is a Unix time in milliseconds, converted to local time and shown as HH:mm.
                var at = DateTimeOffset.FromUnixTimeMilliseconds((long)MiniJson.N(h, "at")).ToLocalTime();
                // A type 1 event names the round winner: winnerSide 1 picks the attacker and
                // anything else the defender. Type 2 reports the defender leaving, and every other
                // type is shown as a matchup line. The channel number falls back to 0 here.
                lines.Add($"({at:HH}:{at:mm}) " + (MiniJson.I(h, "type") == 1
                    ? SocialNet.T("10351", "Crew %s wins Round %d of the Tournament %d in Channel %d.", MiniJson.I(h, "winnerSide") == 1 ? MiniJson.S(h, "atk") : MiniJson.S(h, "def"), MiniJson.I(h, "round"), MiniJson.I(h, "match"), ch != null ? ch.Number : 0)
                    : MiniJson.I(h, "type") == 2 ? MiniJson.S(h, "def") + " Crew left the channel."
                    : SocialNet.T("10349", "Defending Crew %s vs Challenger Crew %s", MiniJson.S(h, "def"), MiniJson.S(h, "atk"))));
            }
            lobby.SetText(p + "HISTORY", string.Join("\n", lines));
            var ui = UiManager.Instance;
            // The cover dialog is for an attacking crew that is neither queued nor in the room. It
            // is opened once and closed as soon as any of those conditions stops holding.
            bool cover = !Defending && !queued && !InRoom;
            if (cover && !atkCover && ui) atkCover = ui.Open(AtkCoverDlg);
            if (!cover) SocialUi.Close(ref atkCover);
            // The viewing cover stays up until the player is in a room whose state has moved past
            // "lobby".
            lobby.SetVisible(p + "VIEWINGCOVER", !InRoom || Room.State == "lobby");
        }

        /// <summary>
        /// Runs every 0.25 s while the lobby is open. Before prepEnd it counts down the preparation
        /// time; after that it counts down to roundEnd, never going below zero.
        /// </summary>
        private static void LobbyTick()
        {
            if (!lobby) return;
            var d = lobbyState ?? new Dictionary<string, object>();
            long now = NowMs;
            long prepEnd = (long)MiniJson.N(d, "prepEnd"), roundEnd = (long)MiniJson.N(d, "roundEnd");
            string p = L;
            bool prep = now < prepEnd;
            long left = prep ? prepEnd - now : Math.Max(0, roundEnd - now);
            lobby.SetText(p + "TIMETITLE", prep ? SocialNet.T("10072", "Preparation:") : SocialNet.T("10074", "Remaining time:"));
            // Minutes and seconds come from the remaining milliseconds. For example, 125000 ms
            // gives 2 minutes and 125 % 60 = 5 seconds, shown as "02 : 05".
            lobby.SetText(p + "REMAINTIME", SocialNet.T("10073", "%02u : %02u", (int)(left / 60000), (int)(left / 1000 % 60)));
            // the shared queue lobby stays hidden behind ours, then is restored when the lobby closes
            var wait = PvpWaitRoom.View;
            // While the player is in the battle room, the shared queue view is hidden and
            // hiddenWait records that, so CloseLobby can bring the view back.
            if ((bool)wait && InRoom && wait.gameObject.activeSelf) { wait.gameObject.SetActive(false); hiddenWait = true; }
            // If the player's side no longer matches the open dialog, the lobby is reopened. The
            // tick then stops early, and the rest runs on the next tick against the new dialog.
            if (InRoom && Defending != (lobby.Dialog.Id == DefDlg)) { OpenLobby(); return; }
            AutoStart(prepEnd);
            // The cover's ready button is enabled only for players of rank below 3, and only while
            // not yet in a room.
            if ((bool)atkCover && !InRoom) atkCover.SetEnabled("ID_TC_CHANNELOBBY_ATKCOVER_READY", Teams.Mine != null && Teams.Mine.MyRank < 3);
            if ((bool)atkCover) EventBlink(atkCover, "ID_TC_CHANNELOBBY_ATKCOVER_READY");
        }

        /// <summary>Blink: 0.8s period toggling the control's Selected state.</summary>
        private static void EventBlink(NuiView v, string id)
        {
            // Selected is true for the first 0.4 s of each 0.8 s cycle of unscaled time, so the
            // control keeps blinking even while the game is paused.
            var c = v.Control(id);
            if ((bool)c) c.Selected = Time.unscaledTime % .8f < .4f;
        }

        /// <summary>The room host starts the round once both sides are even and ready.</summary>
        private static void AutoStart(long prepEnd)
        {
            // Only the room's host asks to start. This happens while the room is still in "lobby",
            // after preparation has ended, and at least 3 s after the previous ask.
            var room = Room;
            if (!InRoom || room.State != "lobby" || !room.IAmHost || NowMs < prepEnd || Time.unscaledTime - startAsked < 3) return;
            // Sides come from slot parity: even slots are defenders and odd slots attackers. For
            // example, slots 0,1,2,3 give two a side.
            int def = room.Members.Count(m => (m.Slot & 1) == 0), atk = room.Members.Count(m => (m.Slot & 1) == 1);
            // Both sides must be non-empty and equal in size, and every other member must be
            // ready; the host's own ready flag is not checked. Two defenders against one attacker,
            // or any unready member, stops the start.
            if (def == 0 || def != atk || room.Members.Any(m => !m.Ready && !m.Me)) return;
            // The time is stamped before the request goes out, so later ticks wait 3 s even if the
            // reply is slow or fails.
            startAsked = Time.unscaledTime;
            SocialNet.Request("race.startRace", null, r =>
            {
                // "not everyone is ready" is an expected reply while players are still settling,
                // so it is not shown. Every other failure goes to the team chat.
                if (!MiniJson.B(r, "ok") && MiniJson.S(r, "error") != "not everyone is ready")
                    DriftCity.Net.ChatBox.Ensure()?.Add("team", "", SocialNet.Err(r));
            });
        }

        /// <summary>
        /// Queues this crew in the lobby's channel (on true) or withdraws it (on false). With no
        /// lobby channel it reports false at once. On success it stores the server's queued flag
        /// and asks for a fresh lobby state.
        /// </summary>
        public static void Ready(bool on, Action<bool> done = null)
        {
            if (lobbyChannel < 0) { done?.Invoke(false); return; }
            SocialNet.Request("crew.ready", new Dictionary<string, object> { ["channel"] = lobbyChannel, ["on"] = on }, r =>
            {
                if (!MiniJson.B(r, "ok")) { UiPopup.Message(SocialNet.Err(r)); done?.Invoke(false); return; }
                queued = MiniJson.B(r, "queued");
                RefreshLobby();
                done?.Invoke(true);
            });
        }

        /// <summary>
        /// Fetches crew.lobby for the current channel and redraws. A failed reply is ignored, so
        /// the old state stays on screen.
        /// </summary>
        public static void RefreshLobby()
        {
            if (lobbyChannel < 0) return;
            SocialNet.Request("crew.lobby", new Dictionary<string, object> { ["channel"] = lobbyChannel }, r =>
            {
                if (!MiniJson.B(r, "ok")) return;
                lobbyState = r;
                FillLobby();
            });
        }

        /// <summary>
        /// row is the 1-based MEMBERCLOSE button number. The roster is rebuilt exactly as FillLobby
        /// orders it, so the row matches the name shown there.
        /// </summary>
        private static void Kick(int row)
        {
            var room = Room;
            if (!InRoom) return;
            // the roster as shown, sorted by slot
            var roster = room.Members.Where(m => (m.Slot & 1) == (Defending ? 0 : 1)).OrderBy(m => m.Slot).ToList();
            // Rows past the roster's end do nothing; a button can outlive a member who has already
            // left.
            if (row > roster.Count) return;
            var target = roster[row - 1];
            if (target.Me) { UiPopup.Message(SocialNet.T("10571", "You cannot kick yourself.")); return; }
            // Translated strings may hold a literal backslash-n sequence, which is turned into a
            // real newline here. The kick request itself does not wait for a reply.
            UiPopup.Show(SocialNet.T("10240", "Do you want to kick\n%s?", target.Name).Replace("\\n", "\n"),
                id => { if (id == "ID_POPUP_YES") SocialNet.Request("race.kick", new Dictionary<string, object> { ["id"] = target.Id }, null); },
                "ID_POPUP_YES", "ID_POPUP_NO");
        }

        /// <summary>
        /// The warning depends on the side: a defender is told about losing the channel, and an
        /// attacker about dropping off the wait list. Only YES goes on to LeaveLobby.
        /// </summary>
        private static void AskLeaveLobby()
        {
            UiPopup.Show((Defending
                ? SocialNet.T("10327", "If there are no waiting members, you will lose Channel ownership.\nAre you sure you want to leave?")
                : SocialNet.T("10326", "If the number of waiting Crew members is under 3, the Crew will be dropped from the wait list.\nAre you sure you want to leave?")).Replace("\\n", "\n"),
                id => { if (id == "ID_POPUP_YES") LeaveLobby(); }, "ID_POPUP_YES", "ID_POPUP_NO");
        }

        /// <summary>
        /// Leaves the race room, if in one, before leaving the channel lobby. The requests are not
        /// awaited; the local views close and the channel list reopens at once.
        /// </summary>
        public static void LeaveLobby()
        {
            if (InRoom) SocialNet.Request("race.leave", null, null);
            SocialNet.Request("crew.leaveLobby", null, null);
            CloseLobby();
            OpenChannels();
        }

        /// <summary>
        /// Clears all lobby state. Because lobbyChannel becomes -1, later crew.lobby pushes no
        /// longer match, and Ready and RefreshLobby return early.
        /// </summary>
        public static void CloseLobby()
        {
            SocialUi.Close(ref lobby);
            SocialUi.Close(ref atkCover);
            if (hiddenWait && PvpWaitRoom.View) PvpWaitRoom.View.gameObject.SetActive(true);
            hiddenWait = false;
            lobbyChannel = -1; lobbyState = null; battleRoom = null;
        }

        /// <summary>Watch the channel's current round as a spectator.</summary>
        private static void WatchRound()
        {
            // A channel whose Room is 0 or less has no round to watch, so the player gets the
            // no-battle message instead of a request.
            var ch = Get(lobbyChannel);
            if (ch == null || ch.Room <= 0) { UiPopup.Message(SocialNet.T("10200", "No Channel Battles in progress at this time.")); return; }
            SocialNet.Request("race.observe", new Dictionary<string, object> { ["id"] = ch.Room }, r =>
            { if (!MiniJson.B(r, "ok")) UiPopup.Message(SocialNet.Err(r)); });
        }
        // ================= push handling =================

        /// <summary>Server pushes for channel state.</summary>
        public static void OnPush(string t, Dictionary<string, object> m)
        {
            // Dispatches crew pushes by type; any type not listed is ignored.
            switch (t)
            {
                case "crew.lobby":
                    // Lobby updates for other channels are dropped, so only the lobby the player
                    // is in is redrawn.
                    if (MiniJson.I(m, "channel") == lobbyChannel) { lobbyState = m; FillLobby(); }
                    break;
                case "crew.turn":
                    DriftCity.Net.ChatBox.Ensure()?.Add("team", "", MiniJson.S(m, "crew") + " Crew: your turn to attack " + (Get(MiniJson.I(m, "channel"))?.Label ?? "the channel") + ".");
                    // When it is this crew's turn in the channel whose lobby is open, and the
                    // player is not yet in a room, it re-enters the channel to pick up the round.
                    if (MiniJson.I(m, "channel") == lobbyChannel && !InRoom) Enter(lobbyChannel);
                    break;
                case "crew.items":
                    ShowItems(MiniJson.S(m, "kind") == "get", (MiniJson.L(m, "parts") ?? new List<object>()).OfType<Dictionary<string, object>>().ToList());
                    break;
                case "crew.cheer":
                    OnCheer(MiniJson.S(m, "from"), MiniJson.S(m, "target"));
                    break;
            }
        }

        // ================= the Crew's setup and the channel notices =================

        private static NuiView setup, notify;
        /// <summary>
        /// The channel being set up, as the table index passed to OpenSetup. -1 until a setup
        /// dialog opens.
        /// </summary>
        private static int setupChannel = -1;
        /// <summary>
        /// The chosen track for each of the two maps, as an index into setupTracks.
        /// </summary>
        private static readonly int[] setupTrack = { 0, 1 };
        /// <summary>
        /// Traffic choice for each map: 0 IDLE, 1 NORMAL, 2 JAM, 3 RANDOM. Both start at NORMAL.
        /// </summary>
        private static readonly int[] setupTraffic = { 1, 1 };
        /// <summary>
        /// Per map: when set, a track is drawn at random on send instead of using setupTrack.
        /// </summary>
        private static readonly bool[] setupRandom = new bool[2];
        private static List<RaceTrack> setupTracks = new List<RaceTrack>();

        public static NuiView SetupView => setup;
        public static NuiView NotifyView => notify;

        /// <summary>
        /// Opens the track setup for channel i. The candidate tracks are the channel city's tracks
        /// with at least two line points and CityType 1. The two map choices are reset, and only
        /// the city button matching the channel's city is enabled.
        /// </summary>
        public static void OpenSetup(int i)
        {
            var ch = Get(i); var ui = UiManager.Instance;
            if (ch == null || !ui) return;
            Hook(ui);
            SocialUi.Close(ref setup);
            setup = ui.Open(SetupDlg);
            if (!setup) return;
            setupChannel = i;
            setupTracks = RaceMission.TracksFor(ch.City).Where(t => t.Line.Count >= 2 && t.CityType == 1).ToList();
            // The second map starts on the second track if there is one. With a single track,
            // Math.Min(1, Math.Max(0, 0)) gives 0, so both maps point at it.
            setupTrack[0] = 0; setupTrack[1] = Math.Min(1, Math.Max(0, setupTracks.Count - 1));
            setup.SetText("ID_TC_CHANNELSETUP_TEAMNAME", SocialNet.T("10342", "%s Crew is defending Channel %d.", Teams.CrewName, ch.Number));
            setup.SetText("ID_TC_CHANNELSETUP_DESC", SocialNet.T("11387", "If you don't select a channel battle track within 24 hours after took ownership of a channel, a random track will be selected."));
            foreach (var m in new[] { 1, 2 })
                foreach (var city in new[] { "MOONPALACE", "KOINONIA", "CRAS", "OROS", "TAI", "ALL" })
                    setup.SetEnabled($"ID_TC_CHANNELSETUP_{m}_CITY_{city}", city == ch.City.ToUpperInvariant());
            FillSetup();
        }

        /// <summary>
        /// Steps map m (1 or 2) one track forward or back, wrapping around. With 5 tracks at index
        /// 0 and dir -1, ((-1 % 5) + 5) % 5 gives 4, the last track.
        /// </summary>
        private static void StepMap(int m, int dir)
        {
            if (setupTracks.Count == 0) return;
            setupTrack[m - 1] = ((setupTrack[m - 1] + dir) % setupTracks.Count + setupTracks.Count) % setupTracks.Count;
            FillSetup();
        }

        /// <summary>
        /// Shows each map's track name ("Random" when its random flag is set, "-" with no tracks)
        /// and checks the traffic box matching setupTraffic.
        /// </summary>
        private static void FillSetup()
        {
            if (!setup) return;
            string[] types = { "IDLE", "NORMAL", "JAM", "RANDOM" };
            foreach (var m in new[] { 1, 2 })
            {
                var tr = setupTracks.Count > 0 ? setupTracks[setupTrack[m - 1] % setupTracks.Count] : null;
                setup.SetText($"ID_TC_CHANNELSETUP_{m}_MAPNAME", setupRandom[m - 1] ? "Random" : (tr != null ? Pvp.TrackName(tr) : "-"));
                for (int t = 0; t < 4; t++)
                    setup.Control($"ID_TC_CHANNELSETUP_{m}_TRAFFIC_{types[t]}")?.SetChecked(setupTraffic[m - 1] == t);
                setup.Control($"ID_TC_CHANNELSETUP_{m}_RANDOM")?.SetChecked(setupRandom[m - 1]);
            }
        }

        /// <summary>
        /// Sends both map choices for setupChannel. It fails at once when the dialog is closed or
        /// there are no tracks.
        /// </summary>
        public static void SendSetup(Action<bool> done = null)
        {
            if (!setup || setupTracks.Count == 0) { done?.Invoke(false); return; }
            var maps = new List<object>();
            for (int m = 0; m < 2; m++)
            {
                // Random choices are settled here on the client, so the server receives a concrete
                // track for both maps.
                var tr = setupRandom[m] ? setupTracks[UnityEngine.Random.Range(0, setupTracks.Count)] : setupTracks[setupTrack[m] % setupTracks.Count];
                // RANDOM traffic (3) becomes 0, 1 or 2, because Random.Range with int bounds
                // leaves out the upper bound.
                int traffic = setupTraffic[m] == 3 ? UnityEngine.Random.Range(0, 3) : setupTraffic[m];
                maps.Add(new Dictionary<string, object> { ["track"] = new Dictionary<string, object> { ["key"] = Game.Pvp.TrackKey(tr), ["name"] = tr.Name, ["laps"] = tr.Laps, ["length"] = (double)tr.Length }, ["traffic"] = traffic });
            }
            // On success the dialog closes, the channel table reloads, and the selected channel is
            // redrawn if the info pane is still open. On failure the dialog stays open and the
            // error is shown.
            SocialNet.Request("crew.setup", new Dictionary<string, object> { ["channel"] = setupChannel, ["maps"] = maps }, r =>
            {
                if (!MiniJson.B(r, "ok")) { UiPopup.Message(SocialNet.Err(r)); done?.Invoke(false); return; }
                SocialUi.Close(ref setup);
                Load(() => { if ((bool)pane) Select(selected); });
                done?.Invoke(true);
            });
        }

        /// <summary>
        /// Shows channel i's published maps and traffic. Offline it reads the cached table; online
        /// it asks crew.maps first. Both paths feed the local Show function.
        /// </summary>
        public static void OpenMapNotify(int i)
        {
            var ui = UiManager.Instance; if (!ui) return;
            Hook(ui);

            void Show(string owner, List<Map> maps)
            {
                SocialUi.Close(ref notify);
                notify = ui.Open(MapNotifyDlg);
                if (!notify) return;
                var ch = Get(i);
                notify.SetText("ID_TC_CH_MAPNOTIFY_TEAMNAME", SocialNet.T("10342", "%s Crew is defending Channel %d.", owner, ch != null ? ch.Number : i + 1));
                string[] types = { "IDLE", "NORMAL", "JAM", "RANDOM" };
                for (int m = 1; m <= 2; m++)
                {
                    // A missing map is shown as "Random", with the RANDOM traffic box checked in
                    // its place.
                    var map = m <= maps.Count ? maps[m - 1] : null;
                    notify.SetText($"ID_TC_CH_MAPNOTIFY_{m}_MAPNAME", map != null ? map.Name : "Random");
                    for (int t = 0; t < 4; t++)
                        notify.Control($"ID_TC_CH_MAPNOTIFY_{m}_TRAFFIC_{types[t]}")?.SetChecked(map != null ? map.Traffic == t : t == 3);
                }
            }

            if (!SocialNet.Online)
            {
                var ch = Get(i);
                Show(ch?.Owner?.Name ?? "", ch?.Maps ?? new List<Map>());
                return;
            }
            SocialNet.Request("crew.maps", new Dictionary<string, object> { ["channel"] = i }, r =>
            {
                if (!MiniJson.B(r, "ok")) { UiPopup.Message(SocialNet.Err(r)); return; }
                var maps = (MiniJson.L(r, "maps") ?? new List<object>()).OfType<Dictionary<string, object>>().Select(m =>
                {
                    var t = MiniJson.O(m, "track");
                    return new Map { Key = (t != null ? MiniJson.S(t, "key") : null) ?? "", Name = (t != null ? MiniJson.S(t, "name") : null) ?? "", Traffic = MiniJson.I(m, "traffic") };
                }).ToList();
                Show(MiniJson.S(r, "owner"), maps);
            });
        }

        // ================= item acquisition =================

        private static NuiView itemGet, itemMiss;

        public static NuiView ItemGetView => itemGet;
        public static NuiView ItemMissView => itemMiss;

        private static readonly string[] PartTypes = { "Speed", "Accel", "Durability", "Boost" };
        private static readonly string[] Grades = { "N", "S", "H", "U" };

        private static string PartName(Dictionary<string, object> p)
        {
            // Grade and type are clamped to 0..3 before indexing. For example, grade 1, type 2 and
            // enhance 3 gives "S Durability Part + 3".
            string n = Grades[Mathf.Clamp(MiniJson.I(p, "grade"), 0, 3)] + " " + PartTypes[Mathf.Clamp(MiniJson.I(p, "type"), 0, 3)] + " Part";
            return MiniJson.I(p, "enhance") > 0 ? n + " + " + MiniJson.I(p, "enhance") : n;
        }

        /// <summary>
        /// get true shows the won parts (up to 12 slots); false shows the part that was lost, using
        /// only the first entry. An empty list shows nothing.
        /// </summary>
        public static void ShowItems(bool get, List<Dictionary<string, object>> parts)
        {
            var ui = UiManager.Instance; if (!ui || parts.Count == 0) return;
            Hook(ui);
            if (get)
            {
                SocialUi.Close(ref itemGet);
                itemGet = ui.Open(ItemGetDlg);
                if (!itemGet) return;
                for (int i = 1; i <= 12; i++)
                {
                    bool on = i <= parts.Count;
                    itemGet.SetVisible("ID_TC_BATTLEITEMGET_SLOT_" + i, on);
                    if (on) itemGet.SetText("ID_TC_BATTLEITEMGET_SLOT_" + i, PartName(parts[i - 1]));
                }
            }
            else
            {
                SocialUi.Close(ref itemMiss);
                itemMiss = ui.Open(ItemMissDlg);
                if (!itemMiss) return;
                var p = parts[0];
                int t = Mathf.Clamp(MiniJson.I(p, "type"), 0, 3);
                string[] desc1Keys = { "10352", "10356", "10354", "10358" }, desc2Keys = { "10353", "10357", "10355", "10359" };
                string[] stat = { "%sSpeed Part", "%sAcceleration Part", "%sDurability Part", "%sBooster Part" };
                string[] upt = { "Speed + %u", "Acceleration + %u", "Durability + %u", "Booster + %u" };
                itemMiss.SetText("ID_TC_BATTLEITEMMISS_NAME", PartName(p));
                itemMiss.SetText("ID_TC_BATTLEITEMMISS_DESC1", SocialNet.T(desc1Keys[t], stat[t], Grades[Mathf.Clamp(MiniJson.I(p, "grade"), 0, 3)] + " "));
                // The bonus line is (grade + 1) * 5 + enhance; for example, grade 2 with enhance 1
                // gives 16. Grade is not clamped in this sum.
                itemMiss.SetText("ID_TC_BATTLEITEMMISS_DESC2", SocialNet.T(desc2Keys[t], upt[t], (MiniJson.I(p, "grade") + 1) * 5 + MiniJson.I(p, "enhance")));
                itemMiss.SetText("ID_TC_BATTLEITEMMISS_DESC3", "");
                itemMiss.SetText("ID_TC_BATTLEITEMMISS_DESC4", "");
            }
            if (GameEffects.Sounds) AudioLibrary.PlaySfx(get ? "sfx/SID_ITEM_DROP_GET1" : "sfx/SID_PVP_LOSE", 1f);
        }

        // ================= spectating =================

        private static NuiView selView, cheer, replay;
        /// <summary>
        /// Whether the cheer panel is expanded; POP and PUSH toggle it.
        /// </summary>
        private static bool cheerOpen;
        /// <summary>
        /// Starts 10 s in the past, so the 5 s cheer cooldown is already over at launch.
        /// </summary>
        private static float cheerAt = -10f;
        private const float CheerInterval = 5f;
        /// <summary>
        /// Zero-based page of saved replays. Offline it picks eight local records per page; online
        /// it is sent as the page number.
        /// </summary>
        private static int replayPage;
        /// <summary>
        /// Rows from the last crew.spectate reply. Spectate looks up the clicked channel here, so
        /// it depends on OpenSpectate having filled the list first.
        /// </summary>
        private static readonly List<Dictionary<string, object>> liveRows = new List<Dictionary<string, object>>();
        private static readonly List<Dictionary<string, object>> replayRows = new List<Dictionary<string, object>>();

        public static NuiView SpectateView => selView;
        public static NuiView CheerView => cheer;
        public static NuiView ReplayView => replay;

        /// <summary>The ten live channels and where each is watched; without any, the saved replays.</summary>
        public static void OpenSpectate()
        {
            // Offline, or when no channel is live, the saved replays open instead. Otherwise there
            // are ten rows, one per major channel index 0..9, showing wait or play state,
            // spectator count, owner and attacker.
            var ui = UiManager.Instance; if (!ui) return;
            Hook(ui);
            if (!SocialNet.Online) { OpenReplays(); return; }
            SocialNet.Request("crew.spectate", null, r =>
            {
                liveRows.Clear();
                liveRows.AddRange((MiniJson.L(r, "rows") ?? new List<object>()).OfType<Dictionary<string, object>>());
                if (liveRows.Count == 0) { OpenReplays(); return; }
                SocialUi.Close(ref selView);
                selView = ui.Open(SelViewDlg);
                if (!selView) return;
                for (int i = 1; i <= 10; i++)
                {
                    var row = liveRows.FirstOrDefault(x => MiniJson.I(x, "channel") == i - 1);
                    string key = i.ToString("00");
                    selView.SetVisible("ID_SELCH_VIEWING_STATUS_WAIT_" + i, row != null && MiniJson.S(row, "state") == "wait");
                    selView.SetVisible("ID_SELCH_VIEWING_STATUS_PLAY_" + i, row != null && MiniJson.S(row, "state") == "play");
                    selView.SetVisible("ID_SELCH_VIEWING_OBSERVE" + key, row != null);
                    selView.SetVisible("ID_SELCH_VIEWING_OWNERNAME_" + i, row != null);
                    selView.SetVisible("ID_SELCH_VIEWING_ATKNAME_" + i, row != null);
                    if (row != null)
                    {
                        // Rows whose "spectate" flag is false show "Not permitted" in place of the
                        // viewer count.
                        selView.SetText("ID_SELCH_VIEWING_OBSERVE" + key, MiniJson.B(row, "spectate") ? SocialNet.T("10201", "%d Spectator(s)", MiniJson.I(row, "viewers")) : SocialNet.T("10199", "Not permitted"));
                        selView.SetText("ID_SELCH_VIEWING_OWNERNAME_" + i, MiniJson.S(row, "owner"));
                        selView.SetText("ID_SELCH_VIEWING_ATKNAME_" + i, MiniJson.S(row, "attacker"));
                    }
                }
            });
        }

        /// <summary>
        /// k is a channel index from the viewing dialog. Watching needs the channel's server: it
        /// works at once when already on it, moves there when in the same city, and otherwise tells
        /// the player which city to travel to.
        /// </summary>
        public static void Spectate(int k)
        {
            var row = liveRows.FirstOrDefault(x => MiniJson.I(x, "channel") == k);
            if (row == null) { UiPopup.Message(SocialNet.T("10200", "No Channel Battles in progress at this time.")); return; }
            var session = CitySession.Current;
            var city = MiniJson.S(row, "city");
            var key = MiniJson.S(row, "key");
            Action watch = () =>
            {
                // The race listener and the room expectation are set before observing, so the room
                // that arrives is taken as the watched one. A refusal cancels the expectation.
                OnlineRace.Listen();
                PvpWaitRoom.ExpectRoom();
                SocialNet.Request("race.observe", new Dictionary<string, object> { ["id"] = MiniJson.I(row, "room") }, r =>
                {
                    if (!MiniJson.B(r, "ok")) { PvpWaitRoom.CancelExpect(); UiPopup.Message(SocialNet.Err(r)); return; }
                    SocialUi.Close(ref selView);
                });
            };
            // already on the channel's server
            if (OnlineSession.Instance && OnlineSession.Instance.Channel == key) watch();
            else if (!session || session.City != city)
                UiPopup.Message(MiniJson.S(row, "label") + " is raced in " + CityLabel(city) + ". Travel there to watch it.");
            else OnlineSession.Instance.Net.Request("enter", new Dictionary<string, object> { ["city"] = city, ["channel"] = key }, j =>
            { if (MiniJson.B(j, "ok")) watch(); else UiPopup.Message(SocialNet.Err(j)); });
        }

        /// <summary>
        /// Called by CheerRunner four times a second. The cheer panel exists only while watching a
        /// crew room and is closed in every other case.
        /// </summary>
        public static void UpdateCheer()
        {
            var ui = UiManager.Instance;
            if (!ui || !PvpSpectate.Watching || PvpWaitRoom.Room is not { Crew: true })
            { SocialUi.Close(ref cheer); return; }
            if (!cheer) { Hook(ui); cheer = ui.Open(CheerDlg); }
            FillCheer();
        }

        private static void FillCheer()
        {
            if (!cheer) return;
            cheer.SetVisible("ID_TC_VIEWING_CHEERING_POP", !cheerOpen);
            cheer.SetVisible("ID_TC_VIEWING_CHEERING_PUSH", cheerOpen);
            foreach (var c in new[] { "COVER", "COUNT", "USE" }) cheer.SetVisible("ID_TC_VIEWING_CHEERING_" + c, cheerOpen);
            // Cheers are paid with Fireworks items; the count shows 0 when there is no profile.
            int count = P?.Count(Fireworks) ?? 0;
            cheer.SetText("ID_TC_VIEWING_CHEERING_COUNT", count.ToString());
            // Use is enabled only after the 5 s cooldown has passed and at least one Fireworks
            // item is held.
            cheer.SetEnabled("ID_TC_VIEWING_CHEERING_USE",
                Time.unscaledTime - cheerAt >= CheerInterval && count > 0);
        }

        /// <summary>Cheer the driver being watched.</summary>
        public static void Cheer(Action<bool> done = null)
        {
            // Needs a watched driver and an expired cooldown. The cooldown starts before the
            // request, so a failed cheer still has to wait 5 s before the next one.
            string target = PvpSpectate.WatchedName;
            if (string.IsNullOrEmpty(target) || Time.unscaledTime - cheerAt < CheerInterval) { done?.Invoke(false); return; }
            cheerAt = Time.unscaledTime;
            SocialNet.Request("crew.cheer", new Dictionary<string, object> { ["target"] = target }, r =>
            {
                if (!MiniJson.B(r, "ok")) { ChatBox.System(SocialNet.Err(r)); done?.Invoke(false); return; }
                FillCheer();
                done?.Invoke(true);
            });
        }

        /// <summary>The last cheer heard, as "from -> target".</summary>
        public static string LastCheer { get; private set; }

        /// <summary>
        /// After the first scene loads, it creates one persistent CheerRunner unless one already
        /// exists. That runner keeps UpdateCheer polling across scene changes.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        public static void EnsureRunner()
        {
            if (UnityEngine.Object.FindAnyObjectByType<CheerRunner>()) return;
            var o = new GameObject("Channel Battle");
            o.AddComponent<CheerRunner>();
            UnityEngine.Object.DontDestroyOnLoad(o);
        }

        /// <summary>Someone cheered: the line goes to both chats and the target sees fireworks.</summary>
        private static void OnCheer(string from, string target)
        {
            // The same announcement goes to team chat and to the race chat.
            LastCheer = from + " -> " + target;
            ChatBox.Ensure()?.Add("team", "", from + " cheers " + target + " with Mittron Fireworks!");
            PvpChat.System(from + " cheers " + target + " with Mittron Fireworks!");
            if (GameEffects.Sounds) AudioLibrary.PlaySfx("sfx/SID_FIRECRACKER", 1f);
            // Only the driver whose name matches the cheered target sees the fireworks effect.
            if (target == P?.Name) GameEffects.MittronFirework(null);
        }

        // ================= saved replays =================

        public static void OpenReplays()
        {
            // Always starts from page 0 and opens a fresh replay dialog.
            var ui = UiManager.Instance; if (!ui) return;
            Hook(ui);
            SocialUi.Close(ref replay);
            replay = ui.Open(ReplayDlg);
            replayPage = 0;
            LoadReplays();
        }

        /// <summary>
        /// Offline, it builds the page from this machine's replay gallery. Each row gets a negative
        /// id, -1 - i, so index 0 becomes -1 and index 5 becomes -6. Online, the page comes from
        /// crew.replays, which also returns the total.
        /// </summary>
        private static void LoadReplays()
        {
            if (!replay) return;
            if (!SocialNet.Online)
            {
                replayRows.Clear();
                // a page of eight battles recorded on this machine
                // with no crew round of this session, the last race recorded
                var local = PvpReplay.Gallery;
                // Page p covers gallery entries 8p to 8p + 7; for example, page 1 covers 8..15.
                for (int i = replayPage * 8; i < local.Count && i < replayPage * 8 + 8; i++)
                {
                    var rec = local[i];
                    // Local rows carry no views or price. The round is at least 1, and empty side
                    // names default to Blue and Red.
                    replayRows.Add(new Dictionary<string, object> { ["id"] = (double)(-1 - i), ["label"] = (rec.Title ?? "").Replace(" Channel Battle", ""), ["match"] = 1d,
                        ["round"] = (double)Math.Max(1, rec.Round), ["views"] = 0d, ["price"] = 0d,
                        ["owner"] = string.IsNullOrEmpty(rec.Owner) ? "Blue" : rec.Owner, ["challenger"] = string.IsNullOrEmpty(rec.Challenger) ? "Red" : rec.Challenger });
                }
                FillReplays(local.Count);
                return;
            }
            SocialNet.Request("crew.replays", new Dictionary<string, object> { ["page"] = replayPage }, r =>
            {
                replayRows.Clear();
                replayRows.AddRange((MiniJson.L(r, "rows") ?? new List<object>()).OfType<Dictionary<string, object>>());
                FillReplays(MiniJson.I(r, "total"));
            });
        }

        /// <summary>
        /// Fills eight rows. When the page is empty, the title shows the no-battle message.
        /// </summary>
        private static void FillReplays(int total)
        {
            if (!replay) return;
            replay.SetText("ID_TC_REPLAY_TITLE", replayRows.Count == 0 ? SocialNet.T("10200", "No Channel Battles in progress at this time.") : SocialNet.T("11261", "Replay"));
            for (int i = 1; i <= 8; i++)
            {
                var row = i <= replayRows.Count ? replayRows[i - 1] : null;
                string k = i.ToString("00");
                foreach (var c in new[] { "SEL", "MATCHNAME", "PLAYCOUNT", "MITO", "OWNTEAMNAME", "CHALLENGETEAMNAME", "VS" })
                    replay.SetVisible("ID_TC_REPLAY_" + c + k, row != null);
                SocialUi.ShowMark(replay, "ID_TC_REPLAY_OWNTEAMMARK" + k, row != null ? MiniJson.I(row, "ownerMark") : 0);
                SocialUi.ShowMark(replay, "ID_TC_REPLAY_CHALLENGETEAMMARK" + k, row != null ? MiniJson.I(row, "challengerMark") : 0);
                if (row != null)
                {
                    replay.SetText("ID_TC_REPLAY_MATCHNAME" + k, MiniJson.S(row, "label") + " " + SocialNet.T("11259", "Match %d", MiniJson.I(row, "match")) + $" R{MiniJson.I(row, "round")}");
                    replay.SetText("ID_TC_REPLAY_PLAYCOUNT" + k, SocialNet.T("11258", "%d Views", MiniJson.I(row, "views")));
                    replay.SetText("ID_TC_REPLAY_MITO" + k, $"{MiniJson.I(row, "price")} Mito");
                    replay.SetText("ID_TC_REPLAY_OWNTEAMNAME" + k, MiniJson.S(row, "owner"));
                    replay.SetText("ID_TC_REPLAY_CHALLENGETEAMNAME" + k, MiniJson.S(row, "challenger"));
                }
            }
        }

        /// <summary>
        /// k is the 0-based row number. Paid replays name their Mito price in the prompt, and YES
        /// passes the row's id to WatchReplay.
        /// </summary>
        private static void AskReplay(int k)
        {
            if (k >= replayRows.Count) return;
            var row = replayRows[k];
            int price = MiniJson.I(row, "price");
            UiPopup.Show(price > 0 ? SocialNet.T("11256", "You need %d Mito to see the selected replay. Do you want to proceed?", price)
                : SocialNet.T("11260", "Do you want to watch the selected replay?"),
                id => { if (id == "ID_POPUP_YES") WatchReplay(MiniJson.I(row, "id")); }, "ID_POPUP_YES", "ID_POPUP_NO");
        }

        /// <summary>The replay last loaded, for the Replay Listener controls to drive.</summary>
        public static Dictionary<string, object> LastReplay { get; private set; }
        /// <summary>
        /// The player of the replay that started most recently, for the Replay Listener controls.
        /// </summary>
        public static ReplayPlayer LastPlayer { get; private set; }

        /// <summary>Load a saved replay and play it. Local ids (negative) come from this machine's records.</summary>
        public static void WatchReplay(int id, Action<bool> done = null)
        {
            // Negative ids are local: -1 - id turns them back into a gallery index, so -6 gives 5.
            // An index outside the gallery reports false.
            if (id < 0)
            {
                int ix = -1 - id;
                var local = PvpReplay.Gallery;
                if (ix >= local.Count) { done?.Invoke(false); return; }
                SocialUi.Close(ref replay);
                if (!PvpReplay.Play(local[ix], () => { }, out string err))
                { UiPopup.Message(err); done?.Invoke(false); return; }
                LastPlayer = PvpReplay.Current;
                done?.Invoke(true);
                return;
            }
            // For server replays, a recording is played when one is present, with the server's
            // side names, the larger of the two round numbers and, when missing, a title built
            // from the label. If there is no recording or playback fails, a text result board is
            // shown instead.
            SocialNet.Request("crew.replay", new Dictionary<string, object> { ["id"] = id }, r =>
            {
                if (!MiniJson.B(r, "ok")) { UiPopup.Message(SocialNet.Err(r)); done?.Invoke(false); return; }
                var rep = MiniJson.O(r, "replay");
                LastReplay = rep;
                var recJson = MiniJson.O(rep, "rec");
                if (recJson != null)
                {
                    var rec = ReplayRecording.FromJson(recJson);
                    // the server's side names replace the recording's
                    rec.Owner = MiniJson.S(rep, "owner", "");
                    rec.Challenger = MiniJson.S(rep, "challenger", "");
                    rec.Round = Math.Max(rec.Round, MiniJson.I(rep, "round"));
                    if (string.IsNullOrEmpty(rec.Title)) rec.Title = MiniJson.S(rep, "label") + " " + SocialNet.T("11259", "Match %d", MiniJson.I(rep, "match")) + $" R{MiniJson.I(rep, "round")}";
                    SocialUi.Close(ref replay);
                    // When the reply carries a driver object and names a ticket, one of that item
                    // is given to the profile.
                    if (r.ContainsKey("driver") && MiniJson.O(r, "driver") != null)
                    {
                        string used = MiniJson.S(r, "ticket");
                        if (!string.IsNullOrEmpty(used)) PlayerProfile.Current?.Give(used, 1);
                    }
                    // A successful start ties the ghost to the replay's channel and records the
                    // player. A failed start reports the error to system chat and falls through to
                    // the result board.
                    if (PvpReplay.Play(rec, () => { }, out string err))
                    {
                        PvpGhost.SetChannelTicket(MiniJson.I(rep, "channel"));
                        LastPlayer = PvpReplay.Current;
                        done?.Invoke(true);
                        return;
                    }
                    else DriftCity.Net.ChatBox.System(err);
                }
                // without a playable recording, show the result board
                var results = (MiniJson.L(rep, "results") ?? new List<object>()).OfType<Dictionary<string, object>>()
                    .OrderBy(x => MiniJson.I(x, "place") == 0 ? 99 : MiniJson.I(x, "place"))
                    .Select(x => $"{(MiniJson.I(x, "place") > 0 ? Pvp.Ordinal(MiniJson.I(x, "place")) : "DNF"),-5} {MiniJson.S(x, "name"),-14} {(MiniJson.I(x, "team") == 0 ? MiniJson.S(rep, "owner") : MiniJson.S(rep, "challenger"))}  {TimeSpan.FromSeconds(MiniJson.N(x, "time")):mm\\:ss\\.ff}");
                // Results are sorted by place, with place 0 (DNF) moved last as 99. Each line
                // shows the padded place or DNF, the name, the side's crew name (team 0 is the
                // owner) and the time as mm:ss.ff.
                UiPopup.Message(MiniJson.S(rep, "label") + " - " + SocialNet.T("11259", "Match %d", MiniJson.I(rep, "match")) + $", Round {MiniJson.I(rep, "round")}\n{MiniJson.S(rep, "owner")} vs {MiniJson.S(rep, "challenger")}: {(string.IsNullOrEmpty(MiniJson.S(rep, "winner")) ? "draw" : MiniJson.S(rep, "winner") + " won")}\n\n" + string.Join("\n", results), null);
                // LoadReplays returns at once when the replay dialog has been closed, which
                // happened above whenever a recording existed.
                LoadReplays();
                done?.Invoke(true);
            });
        }

        // ================= ranking =================

        private static NuiView ladderFrame, ladder;
        /// <summary>
        /// The list box on the crew ladder tab; it is recreated each time the tab opens.
        /// </summary>
        private static Game.NuiListBox ladderList;
        /// <summary>
        /// Zero-based ladder page, sent with crew.ranking and shown on the page buttons in groups
        /// of ten.
        /// </summary>
        private static int ladderPage;
        /// <summary>
        /// The rows currently shown, after the name filter; LadderDetail reads the first one.
        /// </summary>
        private static readonly List<Dictionary<string, object>> ladderRows = new List<Dictionary<string, object>>();

        public static NuiView LadderView => ladder;
        public static IReadOnlyList<Dictionary<string, object>> LadderRows => ladderRows;

        /// <summary>ID_LADDER_TABTEAM: Crew ladder rank, class and battle stats.</summary>
        public static void OpenCrewLadder()
        {
            var ui = UiManager.Instance; if (!ui) return;
            Hook(ui);
            // The ladder frame is looked up first and opened only if missing, so repeat visits
            // reuse it.
            if (!ladderFrame) ladderFrame = ui.Find(LadderFrame) ?? ui.Open(LadderFrame);
            SocialUi.Close(ref ladder);
            ladder = ui.Open(LadderTeamDlg);
            if (!ladder) return;
            // ten rows, twenty-four pixels tall
            ladderList = new Game.NuiListBox(ladder.Control("ID_LADDER_TABTEAM_LB"), 10, 24);
            ladderPage = 0;
            LoadLadder();
        }

        public static void CloseLadder()
        {
            SocialUi.Close(ref ladder);
            SocialUi.Close(ref ladderFrame);
        }

        /// <summary>
        /// Loads one ladder page and filters it by the search box. The filter is a case-insensitive
        /// substring match on the crew name, applied only to the rows of the fetched page.
        /// </summary>
        private static void LoadLadder()
        {
            if (!ladder) return;
            string filter = ladder.GetInput("ID_LADDER_TABTEAM_EB").Trim();
            void Fill(List<Dictionary<string, object>> rows)
            {
                ladderRows.Clear();
                ladderRows.AddRange(rows.Where(x => filter.Length == 0 || MiniJson.S(x, "name").IndexOf(filter, StringComparison.OrdinalIgnoreCase) >= 0));
                ladderList?.SetRows(ladderRows.Select(x => ($"{MiniJson.I(x, "rank"),3}. {MiniJson.S(x, "ladderClass")}  {MiniJson.S(x, "name")}",
                    $"{MiniJson.I(x, "points"):N0} pts  {MiniJson.I(x, "captures")} ch")).ToList(), 0);
                for (int i = 0; i < 10; i++)
                {
                    var b = ladder.Control("ID_LADDER_TABTEAM_PAGE" + i);
                    // Page buttons show the 1-based numbers of the current group of ten and
                    // highlight the current page. For example, ladderPage 23 labels the buttons
                    // 21..30 and highlights the fourth, labelled 24.
                    if ((bool)b) { b.SetText((ladderPage / 10 * 10 + i + 1).ToString()); b.Selected = ladderPage % 10 == i; }
                }
            }
            if (!SocialNet.Online)
            {
                // offline, only the player's own crew is listed
                var mine = Teams.Mine;
                var rows = new List<Dictionary<string, object>>();
                // The offline row is rank 1, class S, built from the player's crew data.
                if (mine != null) rows.Add(new Dictionary<string, object> { ["rank"] = 1.0, ["ladderClass"] = "S", ["name"] = mine.Name, ["points"] = (double)mine.Points, ["captures"] = (double)mine.Captures,
                    ["grade"] = mine.Grade, ["members"] = (double)mine.Members.Count });
                Fill(rows);
                return;
            }
            SocialNet.Request("crew.ranking", new Dictionary<string, object> { ["page"] = ladderPage }, r =>
                Fill((MiniJson.L(r, "rows") ?? new List<object>()).OfType<Dictionary<string, object>>().ToList()));
        }

        /// <summary>
        /// Shows details for the first listed row only, which after a search is the best match on
        /// the page.
        /// </summary>
        private static void LadderDetail()
        {
            var d = ladderRows.FirstOrDefault(); if (d == null) return;
            UiPopup.Message($"{MiniJson.S(d, "name")} Crew\n{SocialNet.T("11332", "Crew Ladder")}: {MiniJson.S(d, "ladderClass")}   {SocialNet.T("11333", "Crew Ladder Rank")}: {MiniJson.I(d, "rank")}" +
                $"\n{SocialNet.T("10563", "Crew Rank")}: {MiniJson.S(d, "grade")}   {MiniJson.I(d, "members")} members\n" +
                $"{MiniJson.I(d, "points"):N0} points, {MiniJson.I(d, "wins")} wins / {MiniJson.I(d, "losses")} losses, {MiniJson.I(d, "captures")} captures");
        }
    }
}
