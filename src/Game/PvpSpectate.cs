/*
 * Runs the spectator side of a PvP room. Observers enter a room (online by a server request,
 * offline by changing the room object directly), move between a seat and the observer list in the
 * waiting room, and watch the race in progress. BeginViewing opens the viewer dialog, hides some
 * HUD dialogs and creates a Viewer component. Each frame that component re-reads the runners
 * through a caller-supplied callback, keeps the camera rig on the watched runner by name, handles
 * keys and redraws the runner list. The static fields viewing, popup and viewer hold this shared
 * state; EndViewing clears the first and last, and ClosePopup clears popup.
 */
using System;
using System.Collections.Generic;
using DriftCity.Net;
using DriftCity.UI;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace DriftCity.Game
{
    // The in-race viewer: a spectator just watches the race. It reuses the race's own cars
    // and chase camera (PvpCameraRig) and adds the viewer dialog around it: place order,
    // 1-6 / arrow / tab to change the view, up / down (or clicking a runner) to watch
    // someone else.
    public static class PvpSpectate
    {
        public const int ViewDialog = 1960000;      // the watched race
        public const int ObserverDialog = 1990000;  // "Joining the battle"
        /// <summary>
        /// BeginViewing sets this to the open viewer dialog and EndViewing clears it; Viewer only
        /// draws while it is set.
        /// </summary>
        static NuiView viewing;
        static NuiView popup;
        /// <summary>
        /// Created only after the viewer dialog has opened, so a live viewer always started with a
        /// dialog.
        /// </summary>
        static Viewer viewer;

        public static NuiView ViewingView { get { return viewing; } }
        public static NuiView PopupView { get { return popup; } }

        /// <summary>
        /// This uses Unity's object-to-bool conversion, so a destroyed Viewer already reads false
        /// before the field is set to null.
        /// </summary>
        public static bool Watching { get { return viewer; } }

        // The drivers still on track, in current place order, and who we are watching.
        public static List<Driver> Order { get { return viewer ? viewer.Order : new List<Driver>(); } }
        /// <summary>
        /// This is -1 when nobody is being watched, and otherwise a position in Order with 0 as the
        /// leader.
        /// </summary>
        public static int Selected { get { return viewer ? viewer.Index : -1; } }
        // Who is watched, for the scene to steer the race off from.
        public static string WatchedName { get { return viewer ? viewer.WatchedName : null; } }
        public static RaceTrack WatchedTrack { get { return viewer ? viewer.Track : null; } }

        // Put the watch camera back on the watched driver.
        public static void ResumeWatching()
        {
            if (!viewer) return;
            var rig = PvpCameraRig.Ensure();
            var order = viewer.Order;
            // If Index has run past the current list, the rig is started with a null target rather
            // than throwing.
            rig.BeginWatch(order.Count > viewer.Index ? order[viewer.Index].Car : null, viewer.Track);
            // Resuming always goes back to the first view button, the normal view.
            viewer.SetView(0);
        }

        public static void Observe(PvpRoom room)
        {
            if (room == null) return;
            // A room with no players has nobody to watch, so the request is dropped without any
            // message.
            if (room.Players == 0) return;   // nobody to watch
            // A password room that does not allow open spectating goes to the password prompt,
            // which is passed true, instead of observing straight away.
            if (room.HasPassword && !room.Spectate) { PvpLobby.AskPassword(room, true); return; }
            DoObserve(room, "");
        }

        internal static void DoObserve(PvpRoom room, string password)
        {
            if (room.Online)
            {
                // The listener and the expected room are set up before the request goes out; only
                // a failure is handled in the callback, which undoes ExpectRoom.
                OnlineRace.Listen();
                PvpWaitRoom.ExpectRoom();
                OnlineSession.Instance.Net.Request("race.observe", new Dictionary<string, object>
                {
                    ["id"] = room.Id,
                    ["password"] = password,
                }, delegate(Dictionary<string, object> r)
                {
                    if (!MiniJson.B(r, "ok"))
                    {
                        PvpWaitRoom.CancelExpect();
                        UiPopup.Message(PvpLobby.ServerError(MiniJson.S(r, "error")), null);
                    }
                });
                return;
            }

            // Offline: a password room is only entered with its password.
            if (!room.Online && room.HasPassword && !room.Spectate && password != room.Password)
            {
                // The offline password is compared with room.Password exactly, so an empty entry
                // only passes when the stored password is also empty.
                UiPopup.Message(Pvp.Text("10503"), null);
                return;
            }

            // This is local bookkeeping only. JoinGame undoes it with the same name, including the
            // "Driver" fallback, so the add and the remove stay paired.
            room.Spectating = true;
            room.Observers++;
            room.ObserverNames.Add(PlayerProfile.Current?.Name ?? "Driver");
            if (GameEffects.Sounds) AudioLibrary.PlaySfx("sfx/SID_PVP_ROOMENTER");
            PvpLobby.OpenWaitRoom(room);
            // A battle already underway: sit watching it rather than the waiting room.
            if (!room.Waiting)
                PvpWaitRoom.WatchRunningOffline(room);
        }

        public static void DrawWaitRoom(NuiView view, PvpRoom room)
        {
            // How many are watching now.
            view.SetVisible("ID_PVP_WAIT16_OBSERVE_CNT", true);
            view.SetText("ID_PVP_WAIT16_OBSERVE_CNT", Pvp.Text("10244", room.Observers));
            var me = room.Me;
            // "Observe now": a player (not the host) who is not ready yet may switch to watching.
            bool asPlayer = me != null && !room.IAmHost;
            // "Observe now" requires all of the following: not already spectating, seated but not
            // the host, not ready, the room allows spectators, and the battle has not started.
            view.SetVisible("ID_PVP_WAIT16_OBSERVE", !room.Spectating && asPlayer && !me.Ready && room.Spectate && room.Waiting);

            // No free seat: there is nothing to join.
            bool full = room.Players >= room.Max || room.OpenSlot(-1) < 0;
            // Join is shown whenever a seat is free, but the next line enables it only while the
            // room is waiting. A spectator of a running battle therefore sees it greyed out.
            view.SetVisible("ID_PVP_WAIT16_JOINGAME", room.Spectating && !full && !room.Practice);
            view.SetEnabled("ID_PVP_WAIT16_JOINGAME", room.Spectating && room.Waiting && !room.Practice);
            view.SetEnabled("ID_PVP_WAIT16_INVITE", !room.Spectating && !room.Practice && PvpSocial.InviteReady);
            if (room.Spectating)
            {
                // A spectator has no seat, so start and ready are hidden, and quit stays usable as
                // the way out.
                view.SetVisible("ID_PVP_WAIT16_START", false);
                view.SetVisible("ID_PVP_WAIT16_READY", false);
                view.SetEnabled("ID_PVP_WAIT16_QUIT", true);
            }

            // A spectator gets the observer popup over the waiting room.
            var ui = UiManager.Instance;
            if (room.Spectating && ui)
            {
                // The popup is opened once and then reused, so later redraws only update its text.
                if (!popup)
                    popup = ui.Open(PvpSpectate.ObserverDialog);
                if (popup)
                {
                    // Practice takes priority over full, and full takes priority over the default
                    // message.
                    string line = room.Practice ? Pvp.Text("10858")
                        : full ? Pvp.Text("10870") : Pvp.Text("10235");
                    // A blank lookup, or one that comes back as the bare id, falls back to the
                    // built-in English line.
                    if (string.IsNullOrWhiteSpace(line) || line == "10235")
                        line = "Waiting to spectate the battle.";
                    popup.SetText("ID_PVP_WAIT_OBSERVE_POPUP_MSG", line);
                    popup.SetVisible("ID_PVP_WAIT_OBSERVE_BASE", false);
                }
            }
            else
                ClosePopup();
        }

        public static void ClosePopup()
        {
            var ui = UiManager.Instance;
            // The manager closes the popup when it exists; otherwise the object is destroyed
            // directly. In both cases the field is cleared afterwards.
            if (popup) { if (ui) ui.Close(popup); else UnityEngine.Object.Destroy(popup.gameObject); }
            popup = null;
        }

        // Take a free seat in the room we came to watch.
        public static void JoinGame()
        {
            var room = PvpWaitRoom.Room;
            // Only a spectator of a room that has not started can take a seat.
            if (room == null || !room.Spectating || !room.Waiting) return;

            var me = PlayerProfile.Current;
            // The wager check is skipped when there is no current profile.
            if (room.Wager > 0 && me != null && me.Mito < Pvp.WagerNeed(room.Wager))
            {
                UiPopup.Message(Pvp.Text("11067", Pvp.WagerNeed(room.Wager)), null);
                return;
            }

            if (room.Online)
            {
                // Online, the seat change is left to the server, and nothing local is changed
                // here.
                Request("race.join", new Dictionary<string, object> { ["id"] = room.Id });
                return;
            }

            // The seat is re-checked here because another player may have taken the last one since
            // the button was drawn.
            int seat = room.OpenSlot(-1);
            if (seat < 0)
            {
                UiPopup.Message(Pvp.Text("10030"), null);
                return;
            }
            room.Spectating = false;
            // The observer count is clamped at 0, so it cannot go negative if the count was
            // already 0.
            room.Observers = Mathf.Max(0, room.Observers - 1);
            room.ObserverNames.Remove(me?.Name ?? "Driver");
            // The new member is added with Id 1 and flagged Me, which is how room.Me finds this
            // player again.
            room.Add(new PvpMember { Id = 1, Name = me?.Name ?? "Driver", Level = me != null ? me.Level : 1, Me = true }, -1);
            ClosePopup();
            PvpWaitRoom.Refresh();
        }

        // A player (not the host) changing their mind before the start.
        public static void BecomeSpectator()
        {
            var room = PvpWaitRoom.Room;
            var me = room?.Me;
            // Only a seated non-host who is not ready may switch, and only before the start.
            if (room == null || me == null || room.IAmHost || me.Ready || !room.Waiting) return;
            // Online, the request carries no room id; the server is left to work out the room from
            // the session.
            if (room.Online)
            {
                // Same seat, now watching: the server moves us to its observer list.
                Request("race.observe", new Dictionary<string, object>());
                return;
            }
            // This is the mirror of JoinGame's offline path: the member is removed and the
            // observer bookkeeping is added back.
            room.Remove(me);
            room.Spectating = true;
            room.Observers++;
            room.ObserverNames.Add(me.Name);
            PvpWaitRoom.Refresh();
        }

        // One place for these two wishes so the server gets them the same way from both.
        static void Request(string type, Dictionary<string, object> body)
        {
            // Only failures get a reply here; success is left to whatever the server sends
            // afterwards.
            OnlineSession.Instance.Net.Request(type, body, delegate(Dictionary<string, object> r)
            {
                if (!MiniJson.B(r, "ok")) UiPopup.Message(PvpLobby.ServerError(MiniJson.S(r, "error")), null);
            });
        }

        // The dialog's view buttons, in the camera rig's view order.
        static readonly string[] ViewButtons =
        {
            "ID_PVP_VIEWING_NORMALVIEW", "ID_PVP_VIEWING_TPVIEW", "ID_PVP_VIEWING_TOPVIEW",
            "ID_PVP_VIEWING_QUARTERVIEW", "ID_PVP_VIEWING_SIDEVIEW", "ID_PVP_VIEWING_FPVIEW",
        };

        /// <summary>
        /// A snapshot of one runner, rebuilt by the caller each time the drivers callback runs. The
        /// viewer uses Name as the runner's identity, and in team rooms Team 0 is drawn blue and
        /// any other team red.
        /// </summary>
        public struct Driver
        {
            public string Name;
            public Transform Car;
            public float Progress;
            public int Team;
            public bool Done;
            public int Place;
            public float Fraction;
        }

        /// <summary>
        /// Created by BeginViewing on its own GameObject and destroyed by EndViewing. Update does
        /// all of the per-frame work.
        /// </summary>
        sealed class Viewer : MonoBehaviour
        {
            PvpRoom room;
            RaceTrack track;
            /// <summary>
            /// Callbacks handed in by BeginViewing. The drivers callback should return the runners
            /// in place order, because the list position is the rank that gets shown.
            /// </summary>
            Func<List<Driver>> drivers;
            Func<(int red, int blue)> points;
            Action leave;
            List<Driver> order = new List<Driver>();
            /// <summary>
            /// Index is a position in order, and WatchedName is the identity that Update uses to
            /// find that runner again after the order changes.
            /// </summary>
            public int Index;
            public string WatchedName;
            public Func<bool> Running;
            /// <summary>
            /// An index into ViewButtons, which runs 0 to 5.
            /// </summary>
            int view;

            public List<Driver> Order { get { return order; } }
            public RaceTrack Track { get { return track; } }

            public void Init(PvpRoom r, RaceTrack t, Func<List<Driver>> d, Func<(int, int)> p, Action l)
            {
                room = r; track = t; drivers = d; points = p; leave = l;
                var rig = PvpCameraRig.Ensure();
                // With no callback or no runners, the list is empty, WatchedName is null and the
                // rig gets a null target.
                order = drivers?.Invoke() ?? new List<Driver>();
                Index = 0;
                WatchedName = order.Count > 0 ? order[0].Name : null;
                rig.BeginWatch(order.Count > 0 ? order[0].Car : null, track);
                SetView(0);
            }

            public void SetView(int v)
            {
                // Out-of-range picks are clamped rather than ignored, so for example SetView(9)
                // shows view 5.
                view = Mathf.Clamp(v, 0, ViewButtons.Length - 1);
                var rig = PvpCameraRig.Instance;
                if (rig) rig.SetView(view);
                // The camera view changes even if the dialog has already gone; only the button
                // highlight needs it.
                if (!viewing) return;
                for (int i = 0; i < ViewButtons.Length; i++)
                {
                    var b = viewing.Control(ViewButtons[i]);
                    // This marks exactly one button as selected, the one for the current view.
                    if (b) b.Selected = i == view;
                }
            }

            // Who to watch, by place (up / down and clicking a runner row).
            public void Watch(int i)
            {
                if (order.Count == 0) return;
                // Clamping keeps the ends in place, so with four runners Watch(-1) stays on 0 and
                // Watch(4) stays on 3.
                Index = Mathf.Clamp(i, 0, order.Count - 1);
                WatchedName = order[Index].Name;
                var rig = PvpCameraRig.Instance;
                if (rig)
                {
                    // Watch mode is restarted only if the rig has left both Watch and GoalIn, so a
                    // runner's goal-in shot is not cut off.
                    if (rig.Current != PvpCameraRig.Mode.Watch && rig.Current != PvpCameraRig.Mode.GoalIn)
                        rig.BeginWatch(order[Index].Car, track);
                    rig.WatchTarget = order[Index].Car;
                }
            }

            public void Leave()
            {
                // The callback is copied to a local first because EndViewing destroys this
                // component and clears the static reference.
                var done = leave;
                EndViewing();
                done?.Invoke();   // back to where the watching started
            }

            void Update()
            {
                // If there is no callback, the previous list is kept.
                order = drivers?.Invoke() ?? order;
                // Keep whoever we are watching (by name, so a re-shuffle of who is
                // ahead never jumps the camera onto a different car). If they are
                // gone, fall back to the leader.
                int w = order.FindIndex(d => d.Name == WatchedName);
                // The runner is missing, so the camera falls back to the leader. WatchedName is
                // left unchanged, so if that runner comes back the camera returns to them.
                if (w < 0 && order.Count > 0) w = 0;
                // An empty list gives w = -1, and Max turns that into Index 0.
                Index = Mathf.Max(0, w);
                var rig = PvpCameraRig.Instance;
                // The target is written only when it differs, so each frame does not reassign the
                // same car.
                if (rig && order.Count > Index && rig.WatchTarget != order[Index].Car)
                    rig.WatchTarget = order[Index].Car;
                Keys();
                Draw();
                // The row name has two digits, so Index 2 gives ID_PVP_VIEWING_PLAYER_LISTBASE03.
                var highlight = viewing ? viewing.Control($"ID_PVP_VIEWING_PLAYER_LISTBASE{Index + 1:00}") : null;
                // A null Driver is passed when Index is past the list. With no Running callback
                // the race counts as running.
                PvpGhost.Draw(viewing, Index < order.Count ? order[Index] : (Driver?)null, Running == null || Running(), highlight ? (RectTransform)highlight.transform : null);
            }

            void Keys()
            {
                // Keys are ignored while a popup or the ghost view is up, or while an input field
                // such as the chat has focus.
                if (UiPopup.IsOpen || PvpGhost.Active) return;
                var kb = UnityEngine.InputSystem.Keyboard.current;
                if (kb == null) return;
                var typing = EventSystem.current ? EventSystem.current.currentSelectedGameObject : null;
                if (typing && typing.GetComponent<InputField>()) return;
                if (kb.upArrowKey.wasPressedThisFrame) Watch(Index - 1);
                if (kb.downArrowKey.wasPressedThisFrame) Watch(Index + 1);
                // Left wraps backwards: from view 0 it goes to (0 + 6 - 1) % 6 = 5.
                if (kb.leftArrowKey.wasPressedThisFrame) SetView((view + ViewButtons.Length - 1) % ViewButtons.Length);
                // Right and Tab wrap forwards: from view 5 it goes to 0.
                if (kb.rightArrowKey.wasPressedThisFrame || kb.tabKey.wasPressedThisFrame) SetView((view + 1) % ViewButtons.Length);
                // The keys 1 to 6 select views 0 to 5 directly.
                var digits = new[] { kb.digit1Key, kb.digit2Key, kb.digit3Key, kb.digit4Key, kb.digit5Key, kb.digit6Key };
                for (int d = 0; d < digits.Length; d++)
                    if (digits[d].wasPressedThisFrame) SetView(d);
            }

            void Draw()
            {
                if (!viewing) return;
                // The dialog has 16 rows. Rows past the runner count are hidden, and runners past
                // 16 are not listed.
                for (int i = 0; i < 16; i++)
                {
                    bool shown = i < order.Count;
                    string n = (i + 1).ToString();
                    var row = viewing.Control("ID_PVP_VIEWING_PLAYER_RANK" + n);
                    var rank = viewing.Control("ID_PVP_VIEWING_PLAYER_RANKNUM" + n);
                    viewing.SetVisible($"ID_PVP_VIEWING_PLAYER_LISTBASE{i + 1:00}", shown);
                    Pvp.Show(row, shown);
                    Pvp.Show(rank, shown);
                    if (!shown) continue;
                    var d = order[i];
                    row.SetText(d.Name);
                    // The rank shown comes from the position in the list, not from Driver.Place.
                    rank.SetText(Pvp.Ordinal(i + 1));
                    var text = row.GetComponentInChildren<Text>(true);
                    // Name colours are only used in team rooms: blue for team 0 and red otherwise.
                    // In other rooms the text is white.
                    if (text) text.color = room != null && room.Team
                        ? (Color)(d.Team == 0 ? new Color32(51, 153, 255, 255) : new Color32(255, 51, 0, 255))
                        : Color.white;
                }
                // The selection brush sits over the watched runner and is off when
                // there is nobody to watch.
                var selected = viewing.Control("ID_PVP_VIEWING_PLAYER_SEL");
                if (selected)
                {
                    // The selection brush is hidden when there are no runners, but it is still
                    // moved to row 1 below.
                    selected.gameObject.SetActive(order.Count > 0);
                    var runner = viewing.Control($"ID_PVP_VIEWING_PLAYER_LISTBASE{Index + 1:00}");
                    if (runner)
                    {
                        var sel = (RectTransform)selected.transform;
                        // The brush keeps its own x position and takes the row's y position plus
                        // 5.
                        sel.anchoredPosition = new Vector2(sel.anchoredPosition.x,
                            ((RectTransform)runner.transform).anchoredPosition.y + 5f);
                    }
                }
                // The team score, while a team battle is on.
                if (room != null && room.Team && points != null)
                {
                    // In a team room the score is re-read from the callback every frame.
                    var (red, blue) = points();
                    viewing.SetText("ID_PVP_VIEWING_TP_ATEAMPOINT", red.ToString());
                    viewing.SetText("ID_PVP_VIEWING_TP_BTEAMPOINT", blue.ToString());
                }
                // The current viewer count.
                if (room != null) viewing.SetText("ID_PVP_VIEWING_VIEWERCOUNT", room.Observers.ToString());
            }
        }

        static readonly List<GameObject> hiddenHud = new List<GameObject>();

        // The viewer card over the live race.
        public static void BeginViewing(PvpRoom room, RaceTrack track, Func<List<Driver>> drivers, Func<(int red, int blue)> teamPoints, Action leave, Func<bool> running = null)
        {
            var ui = UiManager.Instance;
            if (!ui) return;
            // An earlier viewer is torn down first, so calling this again replaces it rather than
            // stacking two.
            EndViewing();
            Hook(ui);
            viewing = ui.Open(ViewDialog);
            if (!viewing) return;
            // The player rows, tab keys and the chase title start hidden.
            foreach (var r in viewing.GetComponentsInChildren<NuiControlView>(true))
            {
                // A control with no IdName is treated as an empty id, so it is never hidden here.
                string id = r.Data.IdName ?? "";
                // Runner rows start hidden and Draw shows only as many as there are runners. Tab
                // keys and the chase title stay hidden as far as this code goes.
                if (id.StartsWith("ID_PVP_VIEWING_PLAYER_", StringComparison.Ordinal)
                    || id.StartsWith("ID_PVP_VIEWING_TABKEY_", StringComparison.Ordinal)
                    || id == "ID_PVP_OB_GT")
                    r.gameObject.SetActive(false);
            }
            viewing.SetVisible("ID_PVP_OB_BATTLE", true);
            viewing.SetText("ID_PVP_VIEWING_ROOMNAME", room?.Title ?? "");
            // Shown as players over capacity, for example 3/8.
            viewing.SetText("ID_PVP_VIEWING_ROOMMEMBER", room != null ? $"{room.Players}/{room.Max}" : "");
            viewing.SetVisible("ID_PVP_VIEWING_ROOMTYPE_SINGLE", room == null || !room.Team);
            viewing.SetVisible("ID_PVP_VIEWING_ROOMTYPE_TEAM", room != null && room.Team);
            viewing.SetText("ID_PVP_VIEWING_VIEWERCOUNT", room != null ? room.Observers.ToString() : "");
            // The team scoreboard: only for a team battle.
            foreach (string id in new[] { "ID_PVP_VIEWING_TP_BG", "ID_PVP_VIEWING_TP_ATEAMPOINT", "ID_PVP_VIEWING_TP_BTEAMPOINT", "ID_PVP_VIEWING_TP_AMARK", "ID_PVP_VIEWING_TP_BMARK" })
                viewing.SetVisible(id, room != null && room.Team);
            viewing.SetVisible("ID_PVP_VIEWING_COVER", false);

            // The game's own HUD dialogs are switched off for the viewer and put back
            // when the viewing ends.
            foreach (int dialog in new[] { 320000, 3010000 })
            {
                var d = ui.Find(dialog);
                // Only dialogs that are active right now are recorded, so EndViewing will not
                // switch on one that was already off.
                if (d && d.gameObject.activeSelf) { d.gameObject.SetActive(false); hiddenHud.Add(d.gameObject); }
            }

            PvpChat.Attach(viewing, "ID_PVP_VIEWING_CHAT_LIST", "ID_PVP_VIEWING_CHAT_INPUT");
            viewer = new GameObject("PvP Viewer").AddComponent<Viewer>();
            viewer.Init(room, track, drivers, teamPoints, leave);
            // Running is set after Init but before this component's first Update, so Update always
            // sees it.
            viewer.Running = running;
        }

        static UiManager hooked;

        /// <summary>
        /// Handlers are registered once per UiManager instance, because on a repeat call hooked
        /// already matches. Each closure checks the static viewer when it fires, so it acts on
        /// whichever viewer is current.
        /// </summary>
        static void Hook(UiManager ui)
        {
            if (hooked == ui) return;
            hooked = ui;
            for (int i = 0; i < ViewButtons.Length; i++)
            {
                // The copy gives each closure its own view number; without it, every button would
                // use the loop variable's last value.
                int v = i;
                ui.On(ViewButtons[i], _ => { if (viewer) viewer.SetView(v); });
            }
            ui.On("ID_PVP_VIEWING_ESC", _ => { if (viewer) viewer.Leave(); });
            for (int i = 0; i < 16; i++)
            {
                int row = i;
                // Clicking row n watches place n, counting from 1, which is position n - 1 in the
                // list.
                ui.On("ID_PVP_VIEWING_PLAYER_RANK" + (i + 1), _ => { if (viewer) viewer.Watch(row); });
            }
        }

        // Up/down watches whoever is one place ahead/behind the one being watched.
        public static void Cycle(int dir) { if (viewer) viewer.Watch(viewer.Index + dir); }

        // Closes the viewer and puts the HUD and the camera back.
        public static void EndViewing()
        {
            // Each step checks its own object, so this can run when nothing is open, as
            // BeginViewing's first call relies on. The waiting-room popup is not touched here.
            PvpGhost.Exit(null, true);
            foreach (var go in hiddenHud) if (go) go.SetActive(true);
            hiddenHud.Clear();
            if (viewer) UnityEngine.Object.Destroy(viewer.gameObject);
            viewer = null;
            var ui = UiManager.Instance;
            if (viewing) { PvpChat.Detach(viewing); if (ui) ui.Close(viewing); else UnityEngine.Object.Destroy(viewing.gameObject); }
            viewing = null;
            var rig = PvpCameraRig.Instance;
            // The rig is released only from Watch mode; any other mode, GoalIn included, is left
            // as it is.
            if (rig && rig.Current == PvpCameraRig.Mode.Watch) rig.Release();
        }
    }
}
