/*
 * Runs the PvP waiting room as one static controller: it turns server room messages into a
 * PvpRoom, opens and redraws the room, map, emoticon and real-match dialogs from that room, and
 * turns button clicks into either server requests or direct edits of an offline room. Online, the
 * server owns the room state, so clicks only send requests and the next server room message
 * redraws the screen through OnServerRoom and Refresh. Offline, the same handlers change the room
 * in place and call Refresh themselves. A Runner object created by Show calls Tick every frame to
 * expire emoticons, post host warnings and auto-start offline races. Show must run before any
 * click handler does anything, because it sets room, registers the handlers and opens the views.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DriftCity.Net;
using DriftCity.Social;
using DriftCity.UI;
using UnityEngine;

namespace DriftCity.Game
{
    /// <summary>The team battle waiting room. Teams A=0 / B=1.
    /// The race starts only when the host asks and every filled non host slot is ready.
    /// </summary>
    public static class PvpWaitRoom
    {
        /// <summary>
        /// Dialog ids handed to UiManager.Open; each opened view is kept in its own static field so
        /// that CloseViews can close it.
        /// </summary>
        const int Dialog = 1100000;
        const int MapDialog = 1160000;
        const int EmoticonDialog = 1130000;
        const int RmCarDialog = 1140000;
        const int RmInfoDialog = 1150000;
        /// <summary>
        /// How long a shown emoticon stays up; ShowEmoticon stores Time.time plus this as the
        /// expiry, and Tick removes it after that time.
        /// </summary>
        public const float EmoticonSeconds = 5f;
        static NuiView emoticons;
        static NuiView rmCar;
        static NuiView rmInfo;
        /// <summary>
        /// The last elapsed second for which HostKickWarning posted a chat warning, so that each
        /// second warns at most once.
        /// </summary>
        static int kickWarned;
        /// <summary>
        /// True while the main room dialog exists; a destroyed Unity view converts to false.
        /// </summary>
        public static bool IsOpen { get { return (bool)view; } }
        public static PvpRoom Room { get { return room; } }
        public static NuiView View { get { return view; } }
        public static NuiView MapView { get { return selmap; } }
        public static bool Racing { get { return racing; } }
        /// <summary>
        /// Common prefix of the room dialog's control ids. Hook, Check, Tab and the city tabs build
        /// full ids by appending to it.
        /// </summary>
        const string P = "ID_PVP_WAIT16_";
        static NuiView view;
        static NuiView selmap;
        static PvpRoom room;
        static Runner runner;
        /// <summary>
        /// The UiManager whose handlers are already registered. Hook compares against it so that
        /// reopening the room does not register the same handlers twice.
        /// </summary>
        static UiManager hooked;
        /// <summary>
        /// expect marks that the player asked to create or join a room, so the next lobby-state
        /// room message should open this screen. racing is true while a race runs, and room
        /// messages are then held back instead of redrawn.
        /// </summary>
        static bool expect, racing;
        /// <summary>
        /// The latest server room message received while racing. OnRaceOver applies it once the
        /// race ends.
        /// </summary>
        static Dictionary<string, object> pendingServerRoom;
        /// <summary>
        /// Time before which Ready and Start ignore clicks. Both buttons share it, so a click on
        /// either blocks both for one second.
        /// </summary>
        static float readyDebounce;
        static readonly List<(GameObject, float)> shownEmoticons = new List<(GameObject, float)>();
        /// <summary>
        /// Time at which the host first met the auto-kick warning conditions, or -1 while the
        /// conditions do not hold.
        /// </summary>
        static float kickSince = -1f;
        /// <summary>
        /// CityTabs and Cities are parallel arrays: tab i selects city i, and DrawMap highlights
        /// the tab at the index of the current city in Cities.
        /// </summary>
        static readonly string[] CityTabs = { "CITY_1ST", "CITY_2ND", "CITY_3RD", "CITY_4TH", "CITY_5TH" };
        static readonly string[] Cities = { "moonpalace", "koinonia", "cras", "oros", "taipei" };
        /// <summary>
        /// Time at which an offline room with an AI host starts the race by itself, or -1 when no
        /// start is scheduled. Ready and Tick set it, and Show clears it.
        /// </summary>
        static float aiStartAt = -1f;

        /// <summary>
        /// Builds a fresh online PvpRoom from one server room dictionary. Keys that are missing
        /// fall back to defaults, so a partial message still gives a usable room.
        /// </summary>
        public static PvpRoom FromServer(Dictionary<string, object> m)
        {
            PvpRoom r = new PvpRoom { Online = true };
            r.Id = MiniJson.I(m, "id");
            r.HostId = MiniJson.I(m, "host");
            r.State = MiniJson.S(m, "state", "lobby");
            r.Title = MiniJson.S(m, "title", "");
            r.Team = MiniJson.B(m, "team");
            // A missing or non-positive max becomes 8, and the result is clamped to 1..16 to match
            // the 16 slot controls. For example, max 20 gives 16 and max 0 gives 8.
            r.Max = Mathf.Clamp(MiniJson.I(m, "max", 0) > 0 ? MiniJson.I(m, "max", 0) : 8, 1, 16);
            r.Locked = MiniJson.B(m, "locked");
            r.Spectate = MiniJson.B(m, "spectate");
            r.NoGate = MiniJson.B(m, "noGate");
            Dictionary<string, object> cw = MiniJson.O(m, "crew");
            // The presence of a crew object is what marks a crew room. Its two names default to
            // empty.
            if (cw != null) { r.Crew = true; r.CrewA = MiniJson.S(cw, "a", ""); r.CrewB = MiniJson.S(cw, "b", ""); }
            r.Wager = MiniJson.I(m, "wager");
            r.Mission = MiniJson.I(m, "mission");
            r.Observers = MiniJson.I(m, "observers");
            r.ObserverNames = (MiniJson.L(m, "observerNames") ?? new List<object>()).OfType<string>().ToList();
            // The local player counts as spectating when their profile name appears in the
            // observer name list.
            r.Spectating = r.ObserverNames.Contains(PlayerProfile.Current?.Name ?? "\x01");
            r.Arena = m.ContainsKey("arena") ? MiniJson.I(m, "arena", 0) : 5;
            // With no mapFlags key the flags default to 0x20, the bit that DrawMap and City treat
            // as "all cities".
            r.MapFlags = m.ContainsKey("mapFlags") ? MiniJson.I(m, "mapFlags", 0) : 0x20;
            Dictionary<string, object> tr = MiniJson.O(m, "track");
            if (tr != null)
            {
                r.TrackKey = MiniJson.S(tr, "key");
                r.TrackName = MiniJson.S(tr, "name");
                r.Laps = MiniJson.I(tr, "laps");
                // The text before the first '/' of the track key is passed to FindTrack together
                // with the full key.
                string key0 = (r.TrackKey ?? "").Split('/')[0];
                r.Track = Pvp.FindTrack(key0, r.TrackKey);
            }
            var slots = MiniJson.L(m, "slots");
            // Slots are reset before filling, so a slot the message does not mention stays at the
            // reset value.
            r.ResetSlots();
            // An explicit slots array wins. Entries past 16 are ignored, and each entry is
            // converted to an int because JSON numbers may arrive as other numeric types.
            if (slots != null) for (int s = 0; s < 16 && s < slots.Count; s++) r.Slots[s] = Convert.ToInt32(slots[s]);
            string me = PlayerProfile.Current?.Name;
            int slot = 0;
            // The slot counter goes up only for racer entries that are dictionaries, so an entry
            // with no slot key takes its position among the valid entries.
            foreach (object o in MiniJson.L(m, "racers") ?? new List<object>())
            {
                Dictionary<string, object> d = o as Dictionary<string, object>;
                if (d == null) { continue; }
                bool ai = MiniJson.B(d, "ai");
                PvpMember x = new PvpMember
                {
                    Id = MiniJson.I(d, "id"), Name = MiniJson.S(d, "name"),
                    Level = Mathf.Max(1, MiniJson.I(d, "level", 1)),
                    Ready = MiniJson.B(d, "ready") || ai, Slot = d.ContainsKey("slot") ? MiniJson.I(d, "slot") : slot,
                    Me = !ai && MiniJson.S(d, "name") == me,
                    Ai = ai, Car = ai ? GameTables.Car(MiniJson.I(d, "car")) : null,
                    Skill = ai ? (float)MiniJson.N(d, "skill", 0.9) : 0.9f
                }; slot++;
                r.Members.Add(x);
                // Without a slots array, the slot table is rebuilt from the racers' own slot
                // numbers, skipping any at 16 or above.
                if (slots == null && x.Slot < 16) r.Slots[x.Slot] = x.Id;
            }
            return r;
        }

        internal static void ExpectRoom() { expect = true; }
        internal static void CancelExpect() { expect = false; }

        /// <summary>
        /// Handles every room update pushed by the server. A null message means this player is no
        /// longer in a room. Updates during a race are held back. Otherwise the open room is
        /// redrawn, or the room is opened if one was requested.
        /// </summary>
        internal static void OnServerRoom(Dictionary<string, object> info)
        {
            if (info == null)
            {
                expect = false;
                pendingServerRoom = null;
                // Only an online room is torn down here; an offline room does not depend on server
                // messages.
                if (room != null && room.Online)
                {
                    room = null;
                    CloseViews();
                    // During a race the lobby is not reopened here. OnRaceOver brings the player
                    // back instead.
                    if (!racing) PvpLobby.Reopen();
                }
                return;
            }
            // Only the newest message is kept; earlier ones received in the same race are
            // overwritten.
            if (racing) { pendingServerRoom = info; return; }
            PvpRoom r = FromServer(info);
            // Crew rooms are ignored while the channel battle lobby view is showing.
            if (ChannelBattle.LobbyView && r.Crew) return;
            if (r.State != "lobby") { return; }
            // When the room is already open, the new state replaces it wholesale and the screen is
            // redrawn; nothing from the old PvpRoom object is carried over.
            if (view && room != null && room.Online) { room = r; Refresh(); return; }
            // Without a pending request, a lobby room message for a closed room is ignored, so the
            // screen never pops up unasked.
            if (expect)
            {
                expect = false;
                PvpLobby.OpenWaitRoom(r);
            }
        }

        /// <summary>
        /// Maps the server's two known kick reasons to readable messages. Any other reason is shown
        /// as sent, and a null reason is shown as empty text.
        /// </summary>
        internal static void OnKicked(string reason)
        {
            string text;
            switch (reason)
            {
                case "host did not start":
                    text = "You were removed from the room: the race was not started in time."; break;
                case "kicked by the host":
                    text = "The host removed you from the room."; break;
                default:
                    text = reason ?? ""; break;
            }
            UiPopup.Message(text);
        }

        /// <summary>
        /// Sets racing before closing the views, so that server room messages arriving during the
        /// race are held in pendingServerRoom.
        /// </summary>
        internal static void OnRaceStarting() { racing = true; CloseViews(); }

        /// <summary>
        /// Called when a race ends. If a room message arrived during the race and the player is
        /// still a racer or spectator in it, the room is shown again; otherwise any online room is
        /// dropped and the lobby is unfrozen.
        /// </summary>
        internal static void OnRaceOver()
        {
            racing = false;
            Dictionary<string, object> m = pendingServerRoom;
            pendingServerRoom = null;
            // The held-back message is used only while the online session is still active;
            // otherwise it is discarded.
            if (m != null && OnlineSession.Active)
            {
                PvpRoom r = FromServer(m);
                if (ChannelBattle.LobbyView && r.Crew) { racing = false; return; }
                bool mine = r.Members.Any(x => x.Me) || r.Spectating;
                if (mine) { Show(r); return; }
            }
            if (room != null && room.Online) { room = null; }
            PvpLobby.Freeze(false);
        }

        /// <summary>
        /// Opens or refreshes the room screen for r. Views, handlers and the Runner are created
        /// only when missing, so calling Show again on an open room just reapplies the fixed layout
        /// and redraws.
        /// </summary>
        public static void Show(PvpRoom r)
        {
            UiManager ui = UiManager.Instance;
            if (!ui || r == null) { return; }
            room = r;
            Hook(ui);
            // Each view is opened only when the field is empty or holds a destroyed view, so
            // repeated calls reuse the existing dialogs.
            if (!view) { view = ui.Open(Dialog); }
            if (!selmap) { selmap = ui.Open(MapDialog); }
            if (!runner) { runner = new GameObject("PvP Wait Room").AddComponent<Runner>(); }
            // Freezes the lobby behind the room. CloseViews does not undo this; the paths that
            // leave the room reopen or unfreeze the lobby themselves.
            PvpLobby.Freeze(true);
            PvpCharger.OfferIfLow();

            // Controls whose id contains MISSION, TABKEY or CARROTATE are switched off here,
            // including inactive ones. The mission text pair is then turned back on by the
            // visibility calls that follow.
            foreach (var ctl in view.GetComponentsInChildren<NuiControlView>(true))
            {
                string n = ctl.Data.IdName ?? "";
                if (n.Contains("MISSION") || n.Contains("TABKEY") || n.Contains("CARROTATE")) ctl.gameObject.SetActive(false);
            }
            view.SetVisible("ID_PVP_WAIT16_MISSIONBATTLE_TEXTBG", r.Mission > 0);
            view.SetVisible("ID_PVP_WAIT16_MISSIONBATTLE_TEXT", r.Mission > 0);
            if (r.Mission > 0)
                view.SetText("ID_PVP_WAIT16_MISSIONBATTLE_TEXT", Pvp.Text("11479"));

            foreach (string id in new[] { "OBSERVE", "JOINGAME", "MAP_SLIDER", "MAP_BONUS100", "MAP_BONUS200" })
                view.SetVisible(P + id, false);

            PvpChat.Attach(view, "ID_PVP_WAIT16_CHATBOX", "ID_PVP_WAIT16_CHAT");

            if (!emoticons) emoticons = ui.Open(EmoticonDialog);
            // Every emoticon control starts hidden. ShowEmoticon shows only clones of them, so the
            // prototypes stay invisible.
            if (emoticons) foreach (var ic in emoticons.GetComponentsInChildren<NuiControlView>(true)) ic.gameObject.SetActive(false);

            view.SetVisible("ID_PVP_WAIT16_BATTINGTEXT", r.Wager > 0);
            // The wager text is filled only for a positive wager, which is also used as an index
            // into WagerLetters.
            if (r.Wager > 0) view.SetText("ID_PVP_WAIT16_BATTINGTEXT",
                Pvp.Text("11077", Pvp.WagerLetters[r.Wager], Pvp.WagerFee(r.Wager)));

            view.SetVisible("ID_PVP_WAIT16_DETAILVIEW", !r.RealMatch);
            // The real-match car panel exists only for real-match rooms. It is opened when needed
            // and closed otherwise, so the panel never outlives a switch to a normal room.
            if (r.RealMatch && !rmCar) { rmCar = ui.Open(RmCarDialog); }
            if (!r.RealMatch) { CloseView(ref rmCar); }
            if (rmCar)
            {   
                rmCar.SetVisible("ID_PVP_WAIT16_RMCAR_DUEL", true);
                rmCar.SetVisible("ID_PVP_WAIT16_RMCAR_F1", false);
            }

            // Clears any offline auto-start left from a previous showing. Ready or Tick schedules
            // a new one.
            aiStartAt = -1;
            Refresh();
        }

        /// <summary>
        /// Closes a view through the UiManager when there is one, or destroys its object directly
        /// otherwise. It then clears the caller's field by reference, so later truthiness checks
        /// see it as gone.
        /// </summary>
        static void CloseView(ref NuiView v)
        {
            UiManager ui = UiManager.Instance;
            if (v)
            {
                if (ui) { ui.Close(v); } else { UnityEngine.Object.Destroy(v.gameObject); }
            }
            v = null;
        }

        /// <summary>
        /// Tears down every dialog this class owns, plus chat, the spectate popup and the social
        /// windows, and destroys the Runner so that Tick stops. The room field itself is left
        /// alone; callers decide whether to keep it.
        /// </summary>
        static void CloseViews()
        {
            if (view) { PvpChat.Detach(view); }
            PvpSpectate.ClosePopup();
            PvpSocial.CloseAll();
            CloseView(ref view);
            CloseView(ref selmap);
            CloseView(ref emoticons);
            CloseView(ref rmCar);
            CloseView(ref rmInfo);
            // Clearing the list is enough for the clones, because they are children of the
            // emoticon view that was just closed.
            shownEmoticons.Clear();
            if (runner) { UnityEngine.Object.Destroy(runner.gameObject); }
            runner = null;
        }

        /// <summary>Leaves the room (works in offline mode too).
        /// A ready player who is not the host cannot leave.</summary>
        public static void Quit()
        {
            if (room == null) { return; }
            PvpMember me = room.Me;
            // A ready player who is not the host cannot leave, matching the Quit button that
            // Refresh disables. During a race the check is skipped, so the player can always leave
            // then.
            if (me != null && me.Ready && !room.IAmHost && !racing) { return; }
            racing = false;
            if (room.Online)
            {
                var net = OnlineSession.Instance ? OnlineSession.Instance.Net : null;
                // The leave request is fire-and-forget: the room is closed locally right away,
                // whatever the server replies.
                if (net) { net.Request("race.leave", null, _ => { }); }
                room = null;
                CloseViews();
                PvpLobby.Reopen();
                return;
            }
            // An offline spectator also gives back their observer count, which never drops below
            // zero, and their name in the observer list.
            if (room.Spectating)
            {
                room.Spectating = false;
                room.Observers = Mathf.Max(0, room.Observers - 1);
                room.ObserverNames.Remove(PlayerProfile.Current?.Name ?? "Driver");
            }
            room.Remove(me);
            // The offline room is handed back to the lobby after the local player is removed, so
            // the lobby keeps it with its remaining members.
            PvpLobby.ReturnOfflineRoom(room);
            room = null;
            CloseViews();
            PvpLobby.Reopen();
        }

        /// <summary>
        /// Forgets the room and all pending flags and closes every view, without reopening or
        /// unfreezing the lobby.
        /// </summary>
        public static void Reset() { room = null; expect = false; racing = false; pendingServerRoom = null; CloseViews(); }

        /// <summary>
        /// Registers every room button handler on the given UiManager once. Slot controls use two
        /// numbering schemes: BASE, CLOSED and SLOT ids use the slot number, while LOCK_BTN, AI_BTN
        /// and AI_CLOSED ids use Btn(slot).
        /// </summary>
        static void Hook(UiManager ui)
        {
            if (ReferenceEquals(hooked, ui)) { return; }
            hooked = ui;
            ui.On("ID_PVP_WAIT16_QUIT", v => Quit());
            ui.On("ID_PVP_WAIT16_READY", v => Ready());
            ui.On("ID_PVP_WAIT16_START", v => Start());
            ui.On("ID_PVP_WAIT16_SELECT_A", v => TeamSelect(0));
            ui.On("ID_PVP_WAIT16_SELECT_B", v => TeamSelect(1));
            ui.On("ID_PVP_WAIT16_MAP_LEFT", v => Browse(-1));
            ui.On("ID_PVP_WAIT16_MAP_RIGHT", v => Browse(1));
            ui.On("ID_PVP_WAIT16_MAP_RANDOM", v => ToggleMap(1));
            ui.On("ID_PVP_WAIT16_MAP_REVERSE", v => ToggleMap(2));
            ui.On("ID_PVP_WAIT16_MAP_RECOMMEND", v => ToggleMap(2048));
            ui.On("ID_PVP_WAIT16_TRAFFIC_IDLE", v => Traffic(4));
            ui.On("ID_PVP_WAIT16_TRAFFIC_NORMAL", v => Traffic(8));
            ui.On("ID_PVP_WAIT16_TRAFFIC_JAM", v => Traffic(16));
            ui.On("ID_PVP_WAIT16_TRAFFIC_RANDOM", v => Traffic(0));
            ui.On("ID_PVP_WAIT16_CITY_ALL", v => City(-1));
            // The copy into i gives each lambda its own city index. Without it, every tab would
            // use the loop variable's final value.
            for (int c = 0; c < CityTabs.Length; c++) { int i = c; ui.On(P + CityTabs[c], v => City(i)); }
            ui.On("ID_PVP_WAIT16_INVITE", v => PvpSocial.OpenInvite());
            ui.On("ID_PVP_WAIT16_OBSERVE", v => PvpSpectate.BecomeSpectator());
            ui.On("ID_PVP_WAIT16_JOINGAME", v => PvpSpectate.JoinGame());
            ui.On("ID_PVP_WAIT16_DETAILVIEW", v => PvpLobby.Unavailable());  
            ui.On("ID_PVP_WAIT16_RMCAR_SHOWINFO", v => ToggleRmInfo());
            ui.On("ID_PVP_RMCARINFO_CLOSE", v => CloseView(ref rmInfo));
            for (int s = 0; s < 16; s++)
            {
                // Same capture copy as for the city tabs, so each slot's handlers act on their own
                // slot.
                int slot = s;
                ui.On($"{P}BASE{s:00}", v => OpenSlotClick(slot));
                ui.On($"{P}LOCK_BTN{Btn(s):00}", v => SlotOp(slot, "close"));
                ui.On($"{P}AI_BTN{Btn(s):00}", v => AddAi(slot));
                ui.On($"{P}AI_CLOSED{Btn(s):00}", v => RemoveAi(slot));
                ui.On($"{P}CLOSED{s:00}", v => SlotOp(slot, "open"));
                ui.On($"{P}SLOT{s:00}_CLOSE", v => Kick(slot));
                ui.On($"{P}SLOTSINGLE{s:00}", v => Info(slot));
                ui.On($"{P}SLOTTEAM{s:00}", v => Info(slot));
            }
        }

        /// <summary>
        /// Redraws the whole room screen from the room state: the header, the host-only Start or
        /// the Ready button, team buttons, all 16 slots, the map panel and the spectate controls.
        /// It does nothing when the view or room is missing, so handlers can call it freely after
        /// changing state.
        /// </summary>
        public static void Refresh()
        {
            if (!view || room == null) { return; }
            PvpMember me = room.Me;
            bool host = room.IAmHost;
            view.SetText("ID_PVP_WAIT16_TITLE", room.Title);
            view.SetText("ID_PVP_WAIT16_NUMOFPERSON", $"({room.Players}/{room.Max})");   
            view.SetVisible("ID_PVP_WAIT16_SINGLE", !room.Team);
            view.SetVisible("ID_PVP_WAIT16_TEAM", room.Team);
            view.SetVisible("ID_PVP_WAIT16_SECRET", room.HasPassword);
            view.SetVisible("ID_PVP_WAIT16_NOGATE", room.NoGate);
            view.SetVisible("ID_PVP_WAIT16_BEGINNERCOVER", room.Arena == 0 && room.Max <= 8);
            PlayerProfile pp = PlayerProfile.Current;
            // Profile values take priority over the member record, and the level falls back to 1
            // when neither has one.
            view.SetText("ID_PVP_WAIT16_USERINFO_ID", $"{pp?.Name ?? me?.Name} (Lv {pp?.Level ?? me?.Level ?? 1})");   

            view.SetVisible("ID_PVP_WAIT16_START", host);
            view.SetVisible("ID_PVP_WAIT16_READY", !host);
            view.SetEnabled("ID_PVP_WAIT16_START", host && room.CanStart);
            var ready = view.Control("ID_PVP_WAIT16_READY");
            if (ready) { ready.Selected = me != null && me.Ready; }
            // Mirrors the guard in Quit: the button is disabled exactly when Quit would refuse,
            // that is, for a ready player who is not the host.
            view.SetEnabled("ID_PVP_WAIT16_QUIT", host || me == null || !me.Ready);
            view.SetVisible("ID_PVP_WAIT16_SELECT_A", room.Team);
            view.SetVisible("ID_PVP_WAIT16_SELECT_B", room.Team);
            if (room.Team && me != null)
            {
                view.Control("ID_PVP_WAIT16_SELECT_A").Selected = me.Team == 0;
                view.Control("ID_PVP_WAIT16_SELECT_B").Selected = me.Team == 1;
                // A ready player who is not the host cannot switch teams, the same rule TeamSelect
                // enforces.
                view.SetEnabled("ID_PVP_WAIT16_SELECT_A", host || !me.Ready);
                view.SetEnabled("ID_PVP_WAIT16_SELECT_B", host || !me.Ready);
            }
            // The AI add buttons need both the room-level rule and the current track to allow AI.
            bool aiAllowed = Pvp.AiAllowed(room) && Pvp.TrackAllowsAi(room.Track);
            for (int s = 0; s < 16; s++) { DrawSlot(s, host, aiAllowed); }
            DrawMap(host);
            PvpSpectate.DrawWaitRoom(view, room);
        }

        /// <summary>
        /// Shows an emoticon over the sender's slot for EmoticonSeconds. It returns false when the
        /// room, emoticon view, sender, slot anchor or named emoticon cannot be found.
        /// </summary>
        public static bool ShowEmoticon(string from, string icon)
        {
            if (!view || room == null || !emoticons) { return false; }
            PvpMember m = room.Members.FirstOrDefault(x => x.Name == from);
            if (m == null || m.Slot < 0 || m.Slot >= 16) { return false; }
            // The anchor id uses the sender's slot number, padded to two digits.
            NuiControlView anchor = emoticons.Control($"ID_PVP_WAIT16_EMOTICON_{m.Slot:00}");
            // The prototype is matched by the control's Name, not its IdName, ignoring case.
            NuiControlView proto = emoticons.GetComponentsInChildren<NuiControlView>(true)
                .FirstOrDefault(c => string.Equals(c.Data.Name, icon, StringComparison.OrdinalIgnoreCase));
            if (!anchor || !proto) { return false; }
            GameObject copy = UnityEngine.Object.Instantiate(proto.gameObject, proto.transform.parent);
            // Each clone is named after its sender. The name is how a newer emoticon from the same
            // sender finds and replaces the one still showing.
            copy.name = "emoticon " + from;
            ((RectTransform)copy.transform).anchoredPosition = ((RectTransform)anchor.transform).anchoredPosition;
            copy.SetActive(true);
            foreach (var t in copy.GetComponentsInChildren<Transform>(true)) { t.gameObject.SetActive(true); }
            // Earlier clones from the same sender are destroyed before the new one is recorded, so
            // each sender shows at most one emoticon.
            foreach ((GameObject shown, float _) in shownEmoticons.Where(e => e.Item1 && e.Item1.name == copy.name).ToList())
            {
                UnityEngine.Object.Destroy(shown);
            }
            // Also drops entries whose objects are already destroyed. The name test is false for
            // the new clone, which has not been added yet.
            shownEmoticons.RemoveAll(e => !e.Item1 || e.Item1.name == copy.name);
            shownEmoticons.Add((copy, Time.time + EmoticonSeconds));
            return true;
        }

        /// <summary>
        /// Counts only entries whose objects still exist, so clones destroyed elsewhere are not
        /// counted.
        /// </summary>
        public static int EmoticonsShown { get { return shownEmoticons.Count(e => e.Item1); } }

        /// <summary>
        /// Opens the real-match car info popup, or closes it if it is already open. Every name and
        /// option label is blanked first, and then only the four stat lines are filled.
        /// </summary>
        static void ToggleRmInfo()
        {
            if (rmInfo) { CloseView(ref rmInfo); return; }
            UiManager ui = UiManager.Instance;
            if (!ui) { return; }
            rmInfo = ui.Open(RmInfoDialog);
            if (!rmInfo) { return; }

            foreach (NuiControlView n in rmInfo.GetComponentsInChildren<NuiControlView>(true))
            {
                string id = n.Data.IdName ?? "";
                if (id.Contains("SETPARTS_NAME") || id.Contains("_OPTION_"))
                    n.SetText("");       
            }
            (int acc, int spd, int dur, int bst) = Pvp.RealMatchStats();
            rmInfo.SetText("ID_PVP_RMCARINFO_OPTION_SPD1ST", $"Speed {spd}");
            rmInfo.SetText("ID_PVP_RMCARINFO_OPTION_ACC1ST", $"Acceleration {acc}");
            rmInfo.SetText("ID_PVP_RMCARINFO_OPTION_COL1ST", $"Durability {dur}");
            rmInfo.SetText("ID_PVP_RMCARINFO_OPTION_BST1ST", $"Booster {bst}");
        }

        /// <summary>
        /// Maps a slot number to the numbering used by LOCK_BTN, AI_BTN and AI_CLOSED controls. For
        /// example, slot 5 gives 8 + 5/2 = 10.
        /// </summary>
        public static int Btn(int slot)
        {
            // Even slots use buttons 0-7, odd slots buttons 8-15: 0=0, 2=1, 4=2, 1=8, 3=9...
            return slot % 2 == 0 ? slot / 2 : 8 + slot / 2;
        }

        /// <summary>
        /// Sets every control of one slot from its value and member. Slots at or beyond room.Max
        /// are drawn as blocked whatever their stored value, so shrinking Max hides them without
        /// changing Slots.
        /// </summary>
        static void DrawSlot(int s, bool host, bool aiAllowed)
        {
            string name = s.ToString("00");
            string btn = Btn(s).ToString("00");
            PvpMember m = room.At(s);
            int value = room.Slots[s];                      // 0 empty, >0 identity, <0 blocked
            // A slot is empty only inside Max; outside Max it counts as blocked even when its
            // stored value is 0.
            bool empty = value == 0 && s < room.Max;
            bool blocked = value < 0 || !(s < room.Max);
            bool human = m != null && !m.Ai;
            bool ai = m != null && m.Ai;
            view.SetVisible($"ID_PVP_WAIT16_SLOTSINGLE{name}", human && !room.Team);
            view.SetVisible($"ID_PVP_WAIT16_SLOTTEAM{name}", human && room.Team);
            view.SetVisible($"ID_PVP_WAIT16_BASE{name}", empty);
            view.SetVisible($"ID_PVP_WAIT16_LOCK_BTN{btn}", empty && host);
            view.SetVisible($"ID_PVP_WAIT16_AI_BTN{btn}", empty && host && aiAllowed);
            view.SetVisible($"ID_PVP_WAIT16_AI_CLOSED{btn}", ai);
            view.SetEnabled($"ID_PVP_WAIT16_AI_CLOSED{btn}", host);
            view.SetVisible($"ID_PVP_WAIT16_CLOSED{name}", blocked);
            // Only the host can reopen a closed slot, and only when the slot is inside Max and the
            // room is not a practice room.
            view.SetEnabled($"ID_PVP_WAIT16_CLOSED{name}", host && s < room.Max && !room.Practice);
            Label($"ID_PVP_WAIT16_SLOT{name}_ID", m != null, m != null
                ? $" Lv.{m.Level:00} {m.Name}" : "");
            Label($"ID_PVP_WAIT16_SLOT{name}_PT", false, "");     // no points here      
            view.SetVisible($"ID_PVP_WAIT16_SLOT{name}_SINGLE_ID", false);
            view.SetVisible($"ID_PVP_WAIT16_SLOT{name}_SINGLE_PT", false);
            view.SetVisible($"ID_PVP_WAIT16_SLOT{name}_HOST", m != null && m.Id == room.HostId);
            view.SetVisible($"ID_PVP_WAIT16_SLOT{name}_START", m != null && m.Id == room.HostId);
            view.SetVisible($"ID_PVP_WAIT16_SLOT{name}_READY", m != null && m.Id != room.HostId && m.Ready);
            view.SetVisible($"ID_PVP_WAIT16_SLOT{name}_ME", m != null && m.Me);
            // The kick button shows only to the host, only on human players, and never on the
            // host's own slot.
            view.SetVisible($"ID_PVP_WAIT16_SLOT{name}_CLOSE", human && host && !m.Me);
            view.SetVisible($"ID_PVP_WAIT16_SLOT{name}_INPRATICE", false);
            view.SetVisible($"ID_PVP_WAIT16_SLOT{name}_LICENSEPOS", false);
            view.SetVisible($"ID_PVP_WAIT16_SLOT{name}_TEAMMARKPOS", false);
            // For AI members the labels are moved to the end of their parent's child list, so they
            // draw over the AI slot graphics.
            if (ai)
            {
                // bring the labels to the front
                foreach (string id in new[] { $"ID_PVP_WAIT16_SLOT{name}_ID", $"ID_PVP_WAIT16_SLOT{name}_READY", $"ID_PVP_WAIT16_SLOT{name}_HOST", $"ID_PVP_WAIT16_SLOT{name}_START" })
                {
                    NuiControlView lbl = view.Control(id);
                    if (lbl) { lbl.transform.SetAsLastSibling(); }
                }
            }
        }

        /// <summary>
        /// Shows or hides a label, and writes text into it only when it is shown.
        /// </summary>
        static void Label(string id, bool on, string text)
        {
            view.SetVisible(id, on);
            if (on) { view.SetText(id, text); }
        }

        /// <summary>
        /// The city of the selected track, else the lobby session's city, else the fallback "cras".
        /// </summary>
        static string CurrentCity
        {
            get
            {
                string key = room?.Track?.City;
                if (key == null)
                {
                    key = PvpLobby.Session ? PvpLobby.Session.City : "cras";
                }
                return key;
            }
        }

        /// <summary>
        /// Draws the map selection panel from room.MapFlags. Bit 1 is random track, bit 2 reverse,
        /// bits 4, 8 and 16 the traffic level, bit 32 all cities and bit 2048 recommended tracks.
        /// Browsing is disabled while random is on.
        /// </summary>
        static void DrawMap(bool host)
        {
            int flags = room.MapFlags;
            string here = CurrentCity;
            int index = Array.IndexOf(Cities, here);
            var all = view.Control("ID_PVP_WAIT16_CITY_ALL");
            if (all) { all.Selected = (flags & 32) != 0; }
            for (int i = 0; i < CityTabs.Length; i++)
            {
                var tab = view.Control(P + CityTabs[i]);
                // The single-city tab is highlighted only while the all-cities bit is clear.
                if (tab) { tab.Selected = (flags & 32) == 0 && i == index; }
            }
            Check("MAP_RANDOM", (flags & 1) != 0, host && !room.Practice);
            Check("MAP_REVERSE", (flags & 2) != 0, host);
            Check("MAP_RECOMMEND", (flags & 2048) != 0, host && !room.Practice);
            Tab("TRAFFIC_IDLE", (flags & 4) != 0, host);
            Tab("TRAFFIC_NORMAL", (flags & 8) != 0, host);
            Tab("TRAFFIC_JAM", (flags & 16) != 0, host);
            // Random traffic is shown when none of the traffic bits 4, 8 or 16 (mask 28) is set.
            Tab("TRAFFIC_RANDOM", (flags & 28) == 0, host);
            view.SetEnabled("ID_PVP_WAIT16_MAP_LEFT", host && (flags & 1) == 0);
            view.SetEnabled("ID_PVP_WAIT16_MAP_RIGHT", host && (flags & 1) == 0);
            bool random = (flags & 1) != 0;
            var track = room.Track;
            string text = random ? Pvp.Text("10237") : room.MapName;
            // Lap count and length are appended only for a known, non-random track. The length is
            // stored in metres and shown in km; for example, 4500 shows as 4.5 km.
            view.SetText("ID_PVP_WAIT16_MAP_NAME", track != null && !random ? $"{text}   {track.Laps} lap(s), {track.Length / 1000f:F1} km" : text);

            if (!selmap) { return; }
            // With random on, the preview is the random picture of the current city, in its
            // reverse variant when bit 2 is set. Otherwise no id is wanted, and the preview is
            // matched by track name.
            string wanted = random
                ? (flags & 2) != 0 ? $"ID_PVP_SELMAP_RANDOM_REVERSE_CITY{index + 1}" : $"ID_PVP_SELMAP_RANDOM_CITY{index + 1}"
                : null;
            foreach (var t in selmap.GetComponentsInChildren<NuiControlView>(true))
            {
                string id = t.Data.IdName ?? "", nm = t.Data.Name ?? "";
                // Track and AI-mark controls keep their state here; they are set explicitly after
                // the loop.
                if (id.StartsWith("ID_PVP_SELMAP_TRACK_") || id.StartsWith("ID_PVP_SELMAP_AIMARK")) { continue; }
                if (id.Length == 0 || id.StartsWith("ID_PVP_SELMAP_RANDOM") || id.StartsWith("ID_PVP_SELMAP_RECOMMEND") || id.StartsWith("ID_PVP_SELMAP_1ST_TRACK"))
                {
                    // Each preview control is shown only if it is the wanted random id or its Name
                    // matches the track's name, ignoring case, so at most the matching previews
                    // stay on.
                    bool on = wanted != null ? id == wanted : track != null && string.Equals(nm, track.Name, StringComparison.OrdinalIgnoreCase);
                    t.gameObject.SetActive(on);
                }
            }
            selmap.SetVisible("ID_PVP_SELMAP_TRACK_COVER", true);
            selmap.SetText("ID_PVP_SELMAP_TRACK_NAME", text);
            bool aiOk = track != null && Pvp.TrackAllowsAi(track);
            selmap.SetVisible("ID_PVP_SELMAP_AIMARK", aiOk && !random);
            selmap.SetVisible("ID_PVP_SELMAP_AIMARK_NO", !aiOk && !random);
            selmap.SetVisible("ID_PVP_SELMAP_AIMARK_NO_TEXT", !aiOk && !random);
            selmap.SetVisible("ID_PVP_WAIT16_MAP_NEWMARK", track != null && track.New && !random);
            selmap.SetVisible("ID_PVP_WAIT16_MAP_BONUS100", false);
            selmap.SetVisible("ID_PVP_WAIT16_MAP_BONUS200", false);
        }

        /// <summary>
        /// Sets a checkbox's checked state and whether it can be clicked. Missing controls are
        /// skipped.
        /// </summary>
        static void Check(string id, bool on, bool enabled)
        {
            var c = view.Control(P + id);
            if (!c) { return; }
            c.SetChecked(on);
            c.Interactable = enabled;
        }

        /// <summary>
        /// Selects or deselects a tab. Missing controls are skipped.
        /// </summary>
        static void Tab(string id, bool on, bool enabled)
        {
            var c = view.Control(P + id);
            if (!c) { return; }
            c.Selected = on;
        }

        /// <summary>
        /// The tracks the host can pick from, given the current city, map flags and arena.
        /// </summary>
        static List<RaceTrack> Maps()
        {
            return Pvp.MapList(CurrentCity, room.MapFlags, room.Arena);
        }

        /// <summary>
        /// Steps through the map list and wraps at both ends. A track not in the list restarts at
        /// index 0. For example, with 4 maps at index 0, dir -1 gives -1 % 4 = -1, and (-1 + 4) % 4
        /// = 3.
        /// </summary>
        static void Browse(int dir)
        {
            if (room == null || !room.IAmHost) { return; }
            List<RaceTrack> maps = Maps();
            if (maps.Count == 0) { UiPopup.Message(Pvp.Text("10204")); return; }
            int current = room.Track != null ? maps.IndexOf(room.Track) : -1;
            current = current < 0 ? 0 : (current + dir) % maps.Count;
            current = (current + maps.Count) % maps.Count;
            SetTrack(maps[current]);
        }

        /// <summary>
        /// Flips one map flag and picks a track that still fits. Turning on recommended (2048)
        /// clears random and reverse and selects all cities; turning on any other bit clears
        /// recommended. Reverse swaps to the track's "_r" counterpart.
        /// </summary>
        static void ToggleMap(int bit)
        {
            if (room == null || !room.IAmHost) { return; }
            int flags = room.MapFlags ^ bit;
            if (bit == 2048 && (flags & 2048) != 0) { flags = (flags & ~3) | 32; }
            if (bit != 2048 && (flags & bit) != 0) { flags &= ~2048; }
            room.MapFlags = flags;
            List<RaceTrack> maps = Maps();
            RaceTrack current = room.Track;
            if (bit == 2 && room.Track != null)
            {
                // Reverse tracks carry an "_r" suffix. For example, "x" becomes "x_r", and "x_r"
                // goes back to "x".
                string want = room.Track.Reverse ? room.Track.Name.Replace("_r", "") : room.Track.Name + "_r";
                current = maps.FirstOrDefault(x => string.Equals(x.Name, want, StringComparison.OrdinalIgnoreCase));
            }
            // If the wanted track is not in the new list, the first listed track is used. When the
            // list is empty, the old track is kept.
            if (current == null || !maps.Contains(current)) { current = maps.FirstOrDefault() ?? room.Track; }
            if (GameEffects.Sounds) AudioLibrary.PlaySfx("sfx/SID_PVP_ROBBY_MAP");
            SetTrack(current);
        }

        /// <summary>
        /// Sets the traffic level.
        /// </summary>
        static void Traffic(int bit)
        {
            if (room == null || !room.IAmHost) { return; }
            // Clears all three traffic bits (mask 28) before setting the new one, so at most one
            // level is set; bit 0 means random traffic.
            room.MapFlags = (room.MapFlags & ~28) | bit;
            SendSettings(false);
            Refresh();
        }

        /// <summary>
        /// Switches between all cities (index -1) and the current city only. Choosing any other
        /// city shows a message and changes nothing, so the city itself never changes here.
        /// </summary>
        static void City(int index)
        {
            if (room == null || !room.IAmHost) { return; }
            int was = Array.IndexOf(Cities, CurrentCity);
            if (index >= 0 && index != was) { UiPopup.Message(Pvp.Text("10204")); return; }
            int f = room.MapFlags & ~2016;
            // Mask 2016 clears bit 32 and the city bits 64..1024. City i sets bit 64 << i; for
            // example, index 2 sets 256.
            room.MapFlags = index < 0 ? f | 32 : f | (64 << index);
            SendSettings(false);
            Refresh();
        }

        /// <summary>
        /// Sets the room's track, plus the online key, name and laps. It removes every AI racer
        /// when the track forbids AI, then sends all map settings including the track and redraws.
        /// </summary>
        static void SetTrack(RaceTrack t)
        {
            if (t == null) { return; }
            room.Track = t;
            if (room.Online) { room.TrackKey = Pvp.TrackKey(t); room.TrackName = t.Name; room.Laps = t.Laps; }
            if (!Pvp.TrackAllowsAi(t))
            {
                if (room.Members.Any(m => m.Ai))
                {
                    foreach (PvpMember m in room.Members.Where(x => x.Ai).ToList()) { room.Remove(m); }
                    UiPopup.Message(Pvp.Text("11344"));
                }
            }
            SendSettings(true);
            Refresh();
        }

        /// <summary>Sends the room's map settings to the server.</summary>
        static void SendSettings(bool track)
        {
            // Offline rooms keep their settings locally, so nothing is sent.
            if (room == null || !room.Online) { return; }
            var body = new Dictionary<string, object> { ["mapFlags"] = room.MapFlags };
            RaceTrack t = room.Track;
            // The track block is sent only when the track changed; flag-only changes send just
            // mapFlags.
            if (track && t != null)
                body["track"] = new Dictionary<string, object> { ["key"] = Pvp.TrackKey(t), ["name"] = t.Name, ["laps"] = t.Laps, ["length"] = (double)t.Length };
            OnlineSession.Instance.Net.Request("race.settings", body, r =>
            {
                if (!MiniJson.B(r, "ok")) { UiPopup.Message(MiniJson.S(r, "error")); }
            });
        }

        /// <summary>
        /// What a click on an empty slot does depends on the player: the host closes the slot, an
        /// online guest asks the server to move there, and an offline guest moves there directly
        /// unless already ready.
        /// </summary>
        static void OpenSlotClick(int slot)
        {
            if (room == null) { return; }
            if (room.IAmHost) { SlotOp(slot, "close"); return; }
            if (room.Online)
            {
                Request("race.slot", new Dictionary<string, object> { ["slot"] = slot, ["op"] = "move" });
                return;
            }
            PvpMember me = room.Me;
            if (me != null && !me.Ready) { room.Move(me, slot); Refresh(); }
        }

        /// <summary>
        /// Opens or closes a slot, host only. Offline, "close" applies only to an empty slot (0
        /// becomes -1), and "open" only to a closed slot inside Max (-1 becomes 0); slots held by
        /// players are never changed.
        /// </summary>
        static void SlotOp(int slot, string op)
        {
            if (room == null || !room.IAmHost) { return; }
            if (room.Online) { Request("race.slot", new Dictionary<string, object> { ["slot"] = slot, ["op"] = op }); return; }
            if (op == "close" && room.Slots[slot] == 0) { room.Slots[slot] = -1; }
            else if (op == "open" && room.Slots[slot] == -1 && slot < room.Max) { room.Slots[slot] = 0; }
            Refresh();
        }

        /// <summary>
        /// Adds an AI racer to an empty slot when AI is allowed. An offline AI is created with the
        /// local player's level, or level 1 without a profile.
        /// </summary>
        static void AddAi(int slot)
        {
            if (room == null || !room.IAmHost || !Pvp.AiAllowed(room) || room.Slots[slot] != 0) { return; }
            if (room.Online)
            {
                Request("race.slot", new Dictionary<string, object> { ["slot"] = slot, ["op"] = "ai" });
                return;
            }
            room.Add(Pvp.NewAi(room, PlayerProfile.Current?.Level ?? 1), slot);
            Refresh();
        }

        /// <summary>
        /// Removes the AI racer in a slot, host only. A human in the slot is never touched.
        /// </summary>
        static void RemoveAi(int slot)
        {
            if (room == null || !room.IAmHost) { return; }
            PvpMember m = room.At(slot);
            if (m == null || !m.Ai) { return; }
            if (room.Online) { Request("race.slot", new Dictionary<string, object> { ["slot"] = slot, ["op"] = "noai" }); return; }
            room.Remove(m);
            Refresh();
        }

        /// <summary>
        /// Asks the host to confirm before removing another player. The member is captured when the
        /// confirm opens, and online the kick is sent by member id.
        /// </summary>
        static void Kick(int slot)
        {
            if (room == null || !room.IAmHost) { return; }
            PvpMember m = room.At(slot);
            if (m == null || m.Me) { return; }
            MissionUi.Confirm(Pvp.Text("10240", m.Name), () =>
            {
                if (room.Online)
                {
                    Request("race.kick", new Dictionary<string, object> { ["id"] = m.Id });
                    return;
                }
                room.Remove(m);
                Refresh();
            });
        }

        /// <summary>
        /// Shows the name and level of another player's slot when clicked; the player's own slot
        /// shows nothing.
        /// </summary>
        static void Info(int slot)
        {
            PvpMember m = room?.At(slot);
            if (m != null && !m.Me) { UiPopup.Message($"{m.Name} (Lv {m.Level})"); }
        }

        /// <summary>
        /// Moves the local player to the other team. A ready player who is not the host cannot
        /// switch. Offline, nothing happens when the target team has no open slot (OpenSlot returns
        /// a negative value).
        /// </summary>
        static void TeamSelect(int team)
        {
            if (room == null || !room.Team) { return; }
            PvpMember me = room.Me;
            if (me == null || me.Team == team) { return; }
            if (me.Ready && !room.IAmHost) { return; }
            if (GameEffects.Sounds) AudioLibrary.PlaySfx("sfx/SID_PVP_ROBBY_TEAM");
            if (room.Online)
            {
                Request("race.team", new Dictionary<string, object> { ["team"] = team });
                return;
            }
            int target = room.OpenSlot(team);
            if (target < 0) { return; }
            room.Move(me, target);
            Refresh();
        }

        /// <summary>
        /// Sends a request whose only handling is to show the server's error text when the reply
        /// lacks ok.
        /// </summary>
        static void Request(string type, Dictionary<string, object> body)
        {
            OnlineSession.Instance.Net.Request(type, body, r =>
            {
                if (!MiniJson.B(r, "ok")) { UiPopup.Message(MiniJson.S(r, "error")); }
            });
        }

        /// <summary>Returns the reason a start/ready is not possible yet, or null.</summary>
        static string StartBlock(bool start)
        {
            PlayerProfile p = PlayerProfile.Current;
            if (room.Wager > 0 && start)
            {
                // In an offline room every member counts here, AI racers included; online, only
                // humans count.
                int humans = room.Members.Count(m => !m.Ai || !room.Online);
                if (humans < 2) { return Pvp.Text("11107"); }
            }
            // The funds check applies to both Ready and Start, while the two-player check applies
            // only to Start.
            if (room.Wager > 0 && p != null && p.Mito < Pvp.WagerNeed(room.Wager))
                return Pvp.Text("11067", Pvp.WagerNeed(room.Wager));
            if (room.RealMatch && !Pvp.RealMatchOpen) { return Pvp.Text("10850"); }
            return null;
        }

        /// <summary>
        /// Toggles the local player's ready state; the host never uses it. The start checks run
        /// only when becoming ready, so a player can always unready.
        /// </summary>
        public static void Ready()
        {
            if (room == null || room.IAmHost || Time.time < readyDebounce) { return; }
            // Shares the one-second click lock with Start.
            readyDebounce = Time.time + 1f;
            PvpMember me = room.Me;
            if (me == null) { return; }
            if (!me.Ready)
            {
                string blocked = StartBlock(false);
                if (blocked != null) { UiPopup.Message(blocked); return; }
            }
            if (room.Online)
            {
                // The server decides; never toggle this player's Ready state locally.
                Request("race.ready", new Dictionary<string, object> { ["ready"] = !me.Ready });
                return;
            }
            me.Ready = !me.Ready;
            // In an offline room with an AI host, the last guest to get ready schedules the race
            // to start 3 seconds later. Unreadying sets the value back to -1.
            aiStartAt = room.CanStart && room.Host != null && room.Host.Ai ? Time.time + 3 : -1;
            Refresh();
        }

        /// <summary>
        /// Starts the race, host only. Online, the server checks again and answers with a code,
        /// which is mapped to the same messages StartBlock shows locally; an unknown code shows the
        /// server's error text.
        /// </summary>
        public static void Start()
        {
            if (room == null || !room.IAmHost || Time.time < readyDebounce) { return; }
            readyDebounce = Time.time + 1f;
            string blocked = StartBlock(true);
            if (blocked != null) { UiPopup.Message(blocked); return; }
            if (room.Online)
            {
                OnlineSession.Instance.Net.Request("race.startRace", null, r =>
                {
                    if (MiniJson.B(r, "ok")) { return; }
                    int code = MiniJson.I(r, "code");
                    string text;
                    if (code == 11067) { text = Pvp.Text("11067", MiniJson.I(r, "need")); }
                    else if (code == 11107) { text = Pvp.Text("11107"); }
                    else if (code == 10850) { text = Pvp.Text("10850"); }
                    else { text = MiniJson.S(r, "error"); }
                    UiPopup.Message(text);
                });
                return;
            }
            // Offline, the room's own readiness check must also pass before the race begins.
            if (!room.CanStart) { return; }
            BeginOffline();
        }

        /// <summary>
        /// Called every frame by Runner. It expires emoticons, then, while a room is open and not
        /// racing, handles the host kick warning and the offline AI-host start.
        /// </summary>
        static void Tick()
        {
            // Walks the list backwards so that RemoveAt never shifts an entry that has not been
            // checked yet.
            for (int i = shownEmoticons.Count - 1; i >= 0; i--)
            {
                if (!shownEmoticons[i].Item1 || Time.time >= shownEmoticons[i].Item2)
                {
                    if (shownEmoticons[i].Item1) UnityEngine.Object.Destroy(shownEmoticons[i].Item1);
                    shownEmoticons.RemoveAt(i);
                }
            }
            if (room == null || racing) { return; }
            HostKickWarning();
            if (room.Online) { return; }   // the server owns the countdown
            // An offline spectator with an AI host gets an automatic start 6 seconds after
            // everyone is ready.
            if (aiStartAt < 0 && room.Spectating && room.Host != null && room.Host.Ai && room.CanStart)
            {
                aiStartAt = Time.time + 6;
            }
            if (aiStartAt > 0 && Time.time >= aiStartAt)
            {
                aiStartAt = -1;
                // The conditions are checked again when the timer fires, so a room that stopped
                // being ready in the meantime does not start.
                if (room.CanStart && room.Host != null && room.Host.Ai) { BeginOffline(); }
            }
        }

        /// <summary>
        /// Posts a countdown to the online host who can start but is still waiting. Counting starts
        /// when the conditions first hold, and any break resets it. For example, at elapsed second
        /// 13 the text gets 16 - 13 = 3, and each of seconds 11 to 15 is posted once.
        /// </summary>
        static void HostKickWarning()
        {
            if (!room.Online || !room.IAmHost || !room.CanStart || !room.Waiting)
            {
                kickSince = -1f; kickWarned = 0; return;
            }
            if (kickSince < 0) { kickSince = Time.time; kickWarned = 10; }
            int elapsed = Mathf.FloorToInt(Time.time - kickSince);
            if (elapsed > kickWarned && elapsed >= 11 && elapsed <= 15)
            {
                kickWarned = elapsed;
                PvpChat.System(Pvp.Text("10241", 16 - elapsed));
            }
        }

        /// <summary>
        /// Starts an offline race for the room that is open right now, after putting its state back
        /// to lobby. Other rooms and online rooms are ignored.
        /// </summary>
        internal static void WatchRunningOffline(PvpRoom r)
        {
            if (!ReferenceEquals(room, r) || r.Online) { return; }
            r.State = "lobby";
            BeginOffline();
        }

        /// <summary>
        /// Starts an offline race for the open room. It needs a lobby session with a car and a
        /// track; with the random bit set, a track is first picked from the map list. If StartRoom
        /// refuses, the room is shown again.
        /// </summary>
        static void BeginOffline()
        {
            CitySession session = PvpLobby.Session;
            if (!session || !session.Car) { return; }
            if ((room.MapFlags & 1) != 0)       // random track
            {
                List<RaceTrack> maps = Maps();
                if (maps.Count > 0) { room.Track = maps[UnityEngine.Random.Range(0, maps.Count)]; }
            }
            if (room.Track == null) { UiPopup.Message(Pvp.Text("10204")); return; }
            PvpRoom r = room;
            // racing is set before CloseViews, so that Tick and room messages treat the room as
            // racing from this point on.
            racing = true;
            CloseViews();
            PvpLobby.Freeze(false);
            if (!RaceMission.StartRoom(r, session, result =>
            {
                racing = false;
                // After the race, guests go back to not ready, while AI racers and the host keep
                // their state, so everyone must ready up again for the next race.
                foreach (PvpMember m in r.Members)
                {
                    if (!m.Ai && m.Id != r.HostId) { m.Ready = false; }
                }
                // The room is reopened only if it is still the open room; after Quit or Reset it
                // stays closed.
                if (ReferenceEquals(room, r)) { Show(r); }
            }))
            {
                racing = false;
                Show(r);
            }
        }

        /// <summary>
        /// Carries the per-frame Update to Tick. Show creates it and CloseViews destroys it.
        /// </summary>
        sealed class Runner : MonoBehaviour { void Update() { Tick(); } }
    }
}
