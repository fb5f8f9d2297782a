/*
 * Runs the PvP room lobby as static state. Open shows the lobby dialog, freezes the player's car,
 * picks an open arena and loads its rooms, either from the server through "race.list" or from a
 * per-city, per-arena cache of generated offline rooms filled with AI members. Refresh paints ten
 * rows from the rooms list at the current page. Row buttons, quick join and the create dialog all
 * lead to DoJoin or Create. Online, those reserve the wait room with PvpWaitRoom.ExpectRoom and
 * send a request; offline, they add the local member and call OpenWaitRoom. Close and CloseAll
 * release the views and unfreeze the car unless the wait room is still open.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using DriftCity.Net;
using DriftCity.UI;

namespace DriftCity.Game
{
    // 모드 로비. 방 그리드(방제·맵·인원·잠금·골드 등급) · 아레나 탭
    // · 만들기·우선참가 그리고 비밀번호·방만들기 대화상자.
    public static class PvpLobby
    {
        /// <summary>
        /// Dialog ids passed to UiManager.Open for the lobby, the create-room dialog and the
        /// password dialog.
        /// </summary>
        const int Dialog = 1000000;            // ID_PVP_RMLOBBY_NETROOMLOBBY_D
        const int CreateDialog = 1020000;      // …RMLOBBY_CREATEROOM_D
        const int PasswordDialog = 1650000;    // nfsc_RMLOBBY_CONFIRMENTERPASSWORD_D

        /// <summary>
        /// Suffixes for the ten visible room rows. The page size of 10 used in Refresh, JoinRow,
        /// ObserveRow and the paging buttons matches this array's length.
        /// </summary>
        static readonly string[] RowKeys = { "A", "B", "C", "D", "E", "F", "G", "H", "I", "J" };

        /// <summary>
        /// The three views, each null or destroyed when not shown; Unity's bool conversion tests
        /// both cases at once.
        /// </summary>
        static NuiView lobby, create, password;
        static CitySession session;
        /// <summary>
        /// An arena of -1 means no tab has been chosen yet, so Open picks the first open arena. The
        /// page is zero-based and holds ten rows.
        /// </summary>
        static int arena = -1, page;
        /// <summary>
        /// Replaced rather than edited on each load, so it only holds what the last online reply or
        /// offline fetch produced for the current arena.
        /// </summary>
        static List<PvpRoom> rooms = new List<PvpRoom>();
        /// <summary>
        /// Generated offline rooms keyed by arena tab, kept across lobby opens. OfflineRooms clears
        /// the cache when the session city changes.
        /// </summary>
        static readonly Dictionary<int, List<PvpRoom>> offlineRooms = new Dictionary<int, List<PvpRoom>>();
        /// <summary>
        /// One counter serves both generated and player-created offline rooms, so their ids don't
        /// collide within a run.
        /// </summary>
        static int nextOfflineId = 1;
        static string offlineCity;
        /// <summary>
        /// The UiManager that already holds the lobby handlers. Hook compares against it so
        /// handlers are registered once per manager instance.
        /// </summary>
        static UiManager hooked;

        /// <summary>
        /// Choices in the create dialog, reset by OpenCreate, shown by RefreshCreate and read by
        /// CreateSettings and CreateOk.
        /// </summary>
        static bool crTeam, crObserve = true, crPractice, crNoGate;
        static int crMax = 16, crWager;

        /// <summary>
        /// True while any of the lobby, create or password views exists.
        /// </summary>
        public static bool IsOpen => lobby || create || password;
        // 로비·대기실만이 아니라 세션의 모든 화면(시상·상대 보기·초대·결과)을 포함
        public static bool AnyOpen => IsOpen || PvpWaitRoom.IsOpen || Tournament.IsOpen || Ladder.IsOpen || PvpSocial.FindView || PvpSocial.InfoView || PvpRewardPick.IsOpen;

        public static NuiView View => lobby;
        public static NuiView CreateView => create;
        public static int Arena => arena;
        public static IReadOnlyList<PvpRoom> Rooms => rooms;

        public static CitySession Session
        {
            get
            {
                // Falls back to CitySession.Current when Open has not stored a session or the
                // stored one has been destroyed.
                if (!session)
                {
                    return CitySession.Current;
                }
                return session;
            }
        }

        public static void Open(CitySession s)
        {
            // Nothing opens without a car, or while a race mission, online race or chase runs, or
            // while results are on screen.
            if (s == null || !s.Car)
            {
                return;
            }
            if (RaceMission.Active || OnlineRace.Active || ChaseMission.Active || PvpResults.IsOpen)
            {
                return;
            }
            // Stored before the wait-room check, so Freeze and Reopen can use this session even
            // when the lobby itself does not open.
            session = s;
            if (PvpWaitRoom.IsOpen)
            {
                return;
            }
            var ui = UiManager.Instance;
            if (!ui)
            {
                return;
            }
            // An already open lobby is only repainted.
            if (lobby)
            {
                Refresh();
                return;
            }

            // Handlers are registered on the UiManager rather than on the view, so Hook only does
            // work the first time for a given manager.
            Hook();
            lobby = ui.Open(Dialog);
            if (!lobby)
            {
                return;
            }
            Freeze(true);

            // A remembered arena is kept only while it is still open for the car grade and player
            // level; with no profile the level counts as 1.
            if (arena < 0 || !Pvp.ArenaOpen(arena, Pvp.CarGrade(), PlayerProfile.Current?.Level ?? 1))
            {
                arena = Pvp.FirstOpenArena();
            }
            page = 0;
            // These mission, event and tournament elements are hidden on every open.
            foreach (var hide in new[] { "ID_PVP_RMLOBBY_MISSION_BACK", "ID_PVP_RMLOBBY_MISSION_BTN", "ID_PVP_RMLOBBY_MISSION_TXT", "ID_PVP_RMLOBBY_F1_EVENT", "ID_PVP_RMLOBBY_TOUR_BG" })
            {
                lobby.SetVisible(hide, false);
            }
            // 착한랩타임은 실제로 달릴 구간이 있는 도시에서만 선다.
            lobby.SetEnabled("ID_PVP_RMLOBBY_LAPTIMEBATTLE", LapTimeBattle.TrackFor(s.City) != null);
            lobby.SetVisible("ID_PVP_RMLOBBY_OBSERVE_TOOLTIP", false);
            PvpChat.Attach(lobby, "ID_PVP_RMLOBBY_CHAT_LIST", "ID_PVP_RMLOBBY_CHAT_INPUT");
            if (GameEffects.Sounds)
            {
                AudioLibrary.PlaySfx("sfx/SID_PVP_ROBBY_IN");
            }
            // Load runs after the view is set up, because Refresh paints nothing while the lobby
            // field is null.
            Load();
            ApprenticeCourse.BattleZone(false);
        }

        public static void Close()
        {
            var ui = UiManager.Instance;
            if (lobby)
            {
                PvpChat.Detach(lobby);
            }
            // When online and leaving to somewhere other than the wait room, the server gets
            // "race.lobby" with arena -1. The reply is ignored.
            if (lobby && OnlineSession.Active && !PvpWaitRoom.IsOpen)
            {
                OnlineSession.Instance.Net.Request("race.lobby", new Dictionary<string, object> { ["arena"] = -1 }, _ => { });
            }
            PvpSocial.CloseAll();
            // Each existing view is closed through the UiManager when there is one; otherwise its
            // GameObject is destroyed directly.
            foreach (var v in new[] { lobby, create, password })
            {
                if (!v)
                {
                    continue;
                }
                if (ui)
                {
                    ui.Close(v);
                }
                else
                {
                    UnityEngine.Object.Destroy(v.gameObject);
                }
            }
            // Captured before the fields are cleared, so the exit sound plays only when a lobby
            // was actually showing.
            bool was = lobby;
            password = null;
            create = null;
            lobby = null;
            if (was && GameEffects.Sounds)
            {
                AudioLibrary.PlaySfx("sfx/SID_PVP_ROBBY_OUT");
            }
            // The car stays frozen while the wait room is open.
            if (!PvpWaitRoom.IsOpen)
            {
                Freeze(false);
            }
        }

        public static void CloseAll()
        {
            // Tears down every PvP screen in turn: results, reward pick, spectating, lap-time
            // battle, wait room, chat, tournament and ladder. The lobby is closed last.
            PvpResults.Close();
            PvpRewardPick.Close(false);
            PvpSpectate.EndViewing();
            if (LapTimeBattle.Active)
            {
                LapTimeBattle.Reset();
            }
            PvpWaitRoom.Reset();
            PvpChat.Reset();
            if (Tournament.IsOpen)
            {
                Tournament.Close(false);
            }
            if (Ladder.IsOpen)
            {
                Ladder.Close();
            }
            Close();
        }

        internal static void Freeze(bool on)
        {
            // Sets ExternalControl on the session car and zeroes its velocity when freezing. It
            // does nothing during a race mission or an online race, so those keep the car's
            // control. Unfreezing does not restore any velocity.
            var car = Session ? Session.Car : null;
            if (!car || RaceMission.Active || OnlineRace.Active)
            {
                return;
            }
            car.ExternalControl = on;
            if (on)
            {
                var rb = car.GetComponent<Rigidbody>();
                if (rb)
                {
                    rb.linearVelocity = Vector3.zero;
                }
            }
        }

        static void Hook()
        {
            var ui = UiManager.Instance;
            // Returns when this manager already has the handlers, so repeated opens don't stack
            // duplicate callbacks.
            if (!ui || hooked == ui)
            {
                return;
            }
            ui.On("ID_PVP_RMLOBBY_TUTORIAL", _ => ApprenticeCourse.TutorialButton());
            hooked = ui;
            ui.On("ID_PVP_RMLOBBY_CLOSE", _ => Close());
            for (int i = 0; i < Pvp.ArenaTabs.Length; i++)
            {
                // The loop variable is copied so each lambda captures its own tab index. The same
                // is done below for row and grade.
                int tab = i;
                ui.On(Pvp.ArenaTabs[i], _ => SelectArena(tab));
            }
            // Prev stops at page 0. Next only moves while the next page has a room. With 23 rooms,
            // page 1 may advance because 2*10 = 20 < 23, but page 2 may not because 30 is not
            // below 23.
            ui.On("ID_PVP_RMLOBBY_PREV", _ => { if (page > 0) { page--; Refresh(); } });
            ui.On("ID_PVP_RMLOBBY_NEXT", _ => { if ((page + 1) * 10 < rooms.Count) { page = (page + 1) % 200; Refresh(); } });
            ui.On("ID_PVP_RMLOBBY_CREATEROOM", _ => OpenCreate(false));
            ui.On("ID_PVP_RMLOBBY_FILTER_SINGLE_CHK", _ => QuickJoin(false));
            ui.On("ID_PVP_RMLOBBY_FILTER_TEAM_CHK", _ => QuickJoin(true));
            ui.On("ID_PVP_RMLOBBY_CS_ENTER", _ => Tournament.Open(Session));
            ui.On("ID_PVP_RMLOBBY_CS_INFO", _ => UiPopup.Message(Pvp.Text("Championship_infotext2") + "\n" + Pvp.Text("Championship_infotext3")));
            ui.On("ID_PVP_RMLOBBY_LAPTIMEBATTLE", _ => { var s = Session; if (s) { LapTimeBattle.Enter(s); } });
            ui.On("ID_PVP_RMLOBBY_FINDFRIENDS", _ => PvpSocial.OpenFind());
            foreach (var btn in new[] { "ID_PVP_RMLOBBY_CHARGE" })
            {
                ui.On(btn, _ => Unavailable());
            }
            // Title and mode buttons in a row join that room, and both observe buttons observe it.
            // Group ids use the zero-based row as two digits, so row 3 gives "GROUP03".
            for (int r = 0; r < RowKeys.Length; r++)
            {
                int row = r;
                foreach (var pre in new[] { "ID_PVP_RMLOBBY_TITLE_", "ID_PVP_RMLOBBY_SINGLEMODE_", "ID_PVP_RMLOBBY_TEAMMODE_" })
                {
                    ui.On(pre + RowKeys[r], _ => JoinRow(row));
                }
                ui.On("ID_PVP_RMLOBBY_OBSERVE_" + RowKeys[r], _ => ObserveRow(row));
                ui.On($"ID_PVP_RMLOBBY_OBSERVE_GROUP{r:00}", _ => ObserveRow(row));
            }

            // Single, team and practice are exclusive. Choosing practice also clears no-gate.
            ui.On("ID_PVP_CREATEROOM_SELECTSINGLE", _ => { crTeam = false; crPractice = false; RefreshCreate(); });
            ui.On("ID_PVP_CREATEROOM_SELECTTEAM", _ => { crTeam = true; crPractice = false; RefreshCreate(); });
            ui.On("ID_PVP_CREATEROOM_SELECTPRACTICE", _ => { crTeam = false; crPractice = true; crNoGate = false; RefreshCreate(); });
            ui.On("ID_PVP_CREATEROOM_CHK8", _ => { crMax = 8; RefreshCreate(); });
            // Arena 0 rooms are capped at 8, so the 16 choice is ignored there. This matches the
            // default set in OpenCreate and the generated rooms.
            ui.On("ID_PVP_CREATEROOM_CHK16", _ => { if (arena != 0) { crMax = 16; } RefreshCreate(); });
            ui.On("ID_PVP_CREATEROOM_ALLOWOBSERVE", _ => { crObserve = !crObserve; RefreshCreate(); });
            // No-gate can't be toggled while practice is chosen.
            ui.On("ID_PVP_CREATEROOM_NOGATE", _ => { if (!crPractice) { crNoGate = !crNoGate; } RefreshCreate(); });
            // Only wager grades 2 to 5 can be chosen here; the room list shows badges for grades 1
            // to 5. Letters come from Pvp.WagerLetters indexed by grade.
            for (int g = 2; g <= 5; g++)
            {
                int grade = g;
                ui.On("ID_PVP_CREATEROOM_GRADE_" + Pvp.WagerLetters[g], _ => ToggleWager(grade));
            }
            ui.On("ID_PVP_CREATEROOM_OK", _ => CreateOk());
            ui.On("ID_PVP_CREATEROOM_CANCEL", _ => CloseView(ref create));

            // The password OK handler is registered in AskPassword instead, because it needs the
            // room being entered.
            ui.On("ID_PVP_PASSWORD_CANCEL", _ => CloseView(ref password));
        }

        internal static void Unavailable()
        {
            UiPopup.Message(Pvp.Text("10745"));
        }

        /// <summary>
        /// Takes the field by ref so the caller's field is set to null even when the view is
        /// already gone.
        /// </summary>
        static void CloseView(ref NuiView v)
        {
            if (v)
            {
                var ui = UiManager.Instance;
                if (ui)
                {
                    ui.Close(v);
                }
                else
                {
                    UnityEngine.Object.Destroy(v.gameObject);
                }
            }
            v = null;
        }

        // ------------------------------------------------------------ 방 목록

        public static void SelectArena(int tab)
        {
            // 막힌 아레나 탭을 누르면 아무 일도 없어야 한다.
            if (tab < 0 || tab >= Pvp.ArenaTabs.Length)
            {
                return;
            }
            if (!Pvp.ArenaOpen(tab, Pvp.CarGrade(), PlayerProfile.Current?.Level ?? 1))
            {
                return;
            }
            // Switching tabs goes back to the first page and reloads the list.
            arena = tab;
            page = 0;
            Load();
        }

        static void Load()
        {
            if (OnlineSession.Active)
            {
                OnlineRace.Listen();
                OnlineSession.Instance.Net.Request("race.list", new Dictionary<string, object> { ["arena"] = arena },
                    r =>
                    {
                        // A reply arriving after the lobby has closed is dropped.
                        if (!lobby)
                        {
                            return;
                        }
                        if (!MiniJson.B(r, "ok"))
                        {
                            // The server's error text is shown, with a fixed fallback when it
                            // sends none.
                            UiPopup.Message(MiniJson.S(r, "error", "Could not get the race list."));
                            return;
                        }
                        SetServerRooms(MiniJson.L(r, "rooms"));
                    });
                // 받아 오는 동안엔 비워 둔다 — 옛 목록의 방이 눌리면 이미 없는 방에 들어가게 된다.
                rooms = new List<PvpRoom>();
                Refresh();
                return;
            }
            // Offline lists come from the cache and are shown at once.
            rooms = OfflineRooms(arena);
            Refresh();
        }

        internal static void SetServerRooms(List<object> list)
        {
            // 현재 아레나의 방만 골라 보인다.
            rooms = (list ?? new List<object>()).OfType<Dictionary<string, object>>().Select(PvpWaitRoom.FromServer).Where(r => r.Arena == arena).ToList();
            // Pulls the page back when the new list is shorter. Page 2 with 15 rooms gives 20 >=
            // 15, so page becomes 14 / 10 = 1. An empty list gives (-1) / 10 = 0 with integer
            // division, then Max keeps it at 0.
            if (page * 10 >= rooms.Count)
            {
                page = Mathf.Max(0, (rooms.Count - 1) / 10);
            }
            Refresh();
        }

        static List<PvpRoom> OfflineRooms(int tab)
        {
            // With no session, the city key falls back to "cras".
            string city = Session ? Session.City : "cras";
            if (offlineCity != city)
            {
                offlineRooms.Clear();
                offlineCity = city;
            }
            if (!offlineRooms.TryGetValue(tab, out var list))
            {
                list = new List<PvpRoom>();
                var maps = Pvp.MapList(city, 0, tab);
                int level = PlayerProfile.Current?.Level ?? 1;
                // A city and arena with no maps gets no rooms. Otherwise Random.Range with an
                // exclusive upper bound gives 4 to 7 rooms.
                int count = maps.Count == 0 ? 0 : UnityEngine.Random.Range(4, 8);
                for (int i = 0; i < count; i++)
                {
                    // Arena 0 rooms hold 8; elsewhere 8 or 16 with equal odds. Arena 6 never gets
                    // a wager; elsewhere 20% of rooms get a grade from 2 to 5. About 30% are team
                    // rooms and 20% are no-gate.
                    var room = new PvpRoom
                    {
                        Id = nextOfflineId++,
                        Title = Pvp.RandomTitle(),
                        Team = UnityEngine.Random.value < 0.3f,
                        Arena = tab,
                        Max = tab == 0 || UnityEngine.Random.value < 0.5f ? 8 : 16,
                        NoGate = UnityEngine.Random.value < 0.2f,
                        Track = maps[UnityEngine.Random.Range(0, maps.Count)],
                        Wager = tab != 6 && UnityEngine.Random.value < 0.2f ? UnityEngine.Random.Range(2, 6) : 0
                    };
                    room.ResetSlots();
                    // The first AI added becomes the host.
                    var host = room.Add(Pvp.NewAi(room, level));
                    room.HostId = host.Id;
                    // The bound Min(6, Max - 1) is 6 for both 8 and 16 rooms, so the exclusive
                    // range gives 1 to 5 extra AI, or 2 to 6 members with the host.
                    for (int m = UnityEngine.Random.Range(1, Mathf.Min(6, room.Max - 1)); m > 0; m--)
                    {
                        room.Add(Pvp.NewAi(room, level));
                    }
                    // With more than four rooms, the last one is marked as racing, so the list
                    // shows a room that can't be joined.
                    if (i == count - 1 && count > 4)
                    {
                        room.State = "racing";
                    }
                    list.Add(room);
                }
                offlineRooms[tab] = list;
            }
            // 빈 방과 내가 들어가 있는 방은 목록에서 빠진다(오프라인 전용).
            return list.Where(r => r.Members.Count > 0 && !r.Members.Any(m => m.Me)).ToList();
        }

        // 오프라인에서 빠져나간 방은 비었으면 지우고, 누군가 남았으면 목록에 다시 내놓는다.
        internal static void ReturnOfflineRoom(PvpRoom room)
        {
            // Online and practice rooms are never cached, and nothing is done for an arena whose
            // list hasn't been generated yet.
            if (room == null || room.Online || room.Practice)
            {
                return;
            }
            if (!offlineRooms.TryGetValue(room.Arena, out var list))
            {
                return;
            }
            // The cached list is the same object OfflineRooms reads, so the change shows on the
            // next load.
            if (room.Members.Count == 0)
            {
                list.Remove(room);
            }
            else if (!list.Contains(room))
            {
                list.Add(room);
            }
        }

        public static void Refresh()
        {
            if (!lobby)
            {
                return;
            }
            int grade = Pvp.CarGrade();
            int level = PlayerProfile.Current?.Level ?? 1;
            // Tabs the player can't enter stay visible but are not clickable, and the current
            // arena's tab is marked selected.
            for (int i = 0; i < Pvp.ArenaTabs.Length; i++)
            {
                var tab = lobby.Control(Pvp.ArenaTabs[i]);
                if (tab)
                {
                    tab.Interactable = Pvp.ArenaOpen(i, grade, level);
                    tab.Selected = i == arena;
                }
            }

            for (int r = 0; r < RowKeys.Length; r++)
            {
                // Row r shows rooms[page*10 + r]; page 1 row 3 is index 13. Rows past the end of
                // the list hide all their controls.
                int idx = page * 10 + r;
                var room = idx < rooms.Count ? rooms[idx] : null;
                string key = RowKeys[r];
                bool has = room != null;
                bool waiting = has && room.Waiting;
                lobby.SetVisible("ID_PVP_RMLOBBY_SINGLEMODE_" + key, has && !room.Team);
                lobby.SetVisible("ID_PVP_RMLOBBY_TEAMMODE_" + key, has && room.Team);
                // 시작했거나 가득 찬 방엔 눌러도 들어갈 수 없다 — 그때만 흐리게 한다.
                lobby.SetEnabled("ID_PVP_RMLOBBY_SINGLEMODE_" + key, waiting);
                lobby.SetEnabled("ID_PVP_RMLOBBY_TEAMMODE_" + key, waiting);
                Label("ID_PVP_RMLOBBY_TITLE_" + key, has, has ? Pvp.Text("10242", room.Title) : "");
                Label("ID_PVP_RMLOBBY_MAP_" + key, has, has ? Pvp.Text("10243", room.MapName) : "");
                // Counts are padded to two characters, so 3 of 8 reads "( 3/ 8)".
                Label("ID_PVP_RMLOBBY_PLAYERCNT_" + key, has, has ? $"({room.Players,2}/{room.Max,2})" : "");
                // A waiting locked room shows the open lock, using the single-row id or the team
                // group id. A locked room that has started or is full shows the disabled lock.
                lobby.SetVisible("ID_PVP_RMLOBBY_SECRETENABLE_" + key, has && room.HasPassword && waiting && !room.Team);
                lobby.SetVisible($"ID_PVP_RMLOBBY_SECRETENABLE_GROUP{r:00}", has && room.HasPassword && waiting && room.Team);
                lobby.SetVisible("ID_PVP_RMLOBBY_SECRETDISABLE_" + key, has && room.HasPassword && !waiting);
                lobby.SetVisible("ID_PVP_RMLOBBY_NOGATE_" + key, has && room.NoGate);
                lobby.SetVisible("ID_PVP_RMLOBBY_OBSERVE_" + key, has && room.Players > 0 && room.Spectate);   // 안에 사람이 있을 때만
                lobby.SetVisible($"ID_PVP_RMLOBBY_OBSERVE_GROUP{r:00}", has && room.Players > 0 && room.Spectate && room.Team);
                for (int g = 1; g <= 5; g++)
                {
                    // Grade badge ids use a one-based two-digit row, so row 0 is "01", while the
                    // group ids above use the zero-based "00".
                    lobby.SetVisible($"ID_PVP_RMLOBBY_GRADE_{Pvp.WagerLetters[g]}{r + 1:00}", has && room.Wager == g);
                }
            }

            lobby.SetEnabled("ID_PVP_RMLOBBY_PREV", page > 0);
            lobby.SetEnabled("ID_PVP_RMLOBBY_NEXT", (page + 1) * 10 < rooms.Count);
        }

        static void Label(string id, bool on, string text)
        {
            // Text is written only when the label is shown; a hidden label keeps its old text.
            lobby.SetVisible(id, on);
            if (on)
            {
                lobby.SetText(id, text);
            }
        }

        static void JoinRow(int row)
        {
            // Clicks on empty rows are ignored. Rooms with a mission are turned away here with the
            // same message used for rooms that can't be entered.
            int idx = page * 10 + row;
            if (idx >= rooms.Count)
            {
                return;
            }
            if (rooms[idx].Mission > 0)
            {
                UiPopup.Message(Pvp.Text("10030"));
                return;
            }
            Join(rooms[idx]);
        }

        // 비밀번호 → 대기실. 오프라인에선 즉시 들어간다.
        public static void Join(PvpRoom room)
        {
            if (room == null)
            {
                return;
            }
            // Checks run in order: still waiting, a free slot, enough Mito for the wager (no
            // profile counts as 0), the mission refusal, then the password. The first failure
            // shows its message and stops.
            if (!room.Waiting)
            {
                UiPopup.Message(Pvp.Text("10030"));
                return;
            }
            if (room.Players >= room.Max || room.OpenSlot() < 0)
            {
                UiPopup.Message(Pvp.Text("10030"));
                return;
            }
            if (room.Wager > 0 && (PlayerProfile.Current?.Mito ?? 0) < Pvp.WagerNeed(room.Wager))
            {
                UiPopup.Message(Pvp.Text("11067", Pvp.WagerNeed(room.Wager)));
                return;
            }
            // 막힌 방엔 입구에서 돌려보낸다.
            string closed = PvpMissionBattle.Refusal(room);
            if (closed != null)
            {
                UiPopup.Message(closed);
                return;
            }
            if (room.HasPassword)
            {
                AskPassword(room);
                return;
            }
            DoJoin(room, "");
        }

        static void ObserveRow(int row)
        {
            // Clicks on empty rows are ignored.
            int idx = page * 10 + row;
            if (idx < rooms.Count)
            {
                PvpSpectate.Observe(rooms[idx]);
            }
        }

        internal static void AskPassword(PvpRoom room, bool observe = false)
        {
            var ui = UiManager.Instance;
            // Any previous password dialog is closed first, so only one exists at a time.
            CloseView(ref password);
            password = ui.Open(PasswordDialog);
            if (!password)
            {
                return;
            }
            password.SetVisible("ID_PVP_PASSWORD_INVALID", false);
            var input = password.Control("ID_PVP_PASSWORD_EDIT");
            if (input && input.Input)
            {
                // The 8-character limit matches the length check in the OK handler.
                input.Input.characterLimit = 8;
                input.Input.ActivateInputField();
            }
            // Registered again on each call, so the latest room and observe flag are the ones
            // used.
            ui.On("ID_PVP_PASSWORD_OK", _ =>
            {
                if (!password)
                {
                    return;
                }
                string typed = password.GetInput("ID_PVP_PASSWORD_EDIT");
                // The length must be 1 to 8. Offline, the text must match the room's password;
                // online, the server checks it.
                if (typed.Length < 1 || typed.Length > 8 ||
                    (!room.Online && typed != room.Password))
                {
                    // The dialog stays open and shows the invalid message in place of the input.
                    password.SetVisible("ID_PVP_PASSWORD_INPUT", false);
                    password.SetVisible("ID_PVP_PASSWORD_INVALID", true);
                    password.SetText("ID_PVP_PASSWORD_INVALID", Pvp.Text("10503"));
                    return;
                }
                CloseView(ref password);
                if (observe)
                {
                    PvpSpectate.DoObserve(room, typed);
                }
                else
                {
                    DoJoin(room, typed);
                }
            });
        }

        static void DoJoin(PvpRoom room, string pw)
        {
            // Online, the wait room is reserved before the request goes out, and the reservation
            // is dropped on refusal. A successful reply does nothing more in this callback.
            if (room.Online)
            {
                OnlineRace.Listen();
                PvpWaitRoom.ExpectRoom();
                OnlineSession.Instance.Net.Request("race.join",
                    new Dictionary<string, object> { ["id"] = room.Id, ["password"] = pw },
                    r =>
                    {
                        if (!MiniJson.B(r, "ok"))
                        {
                            PvpWaitRoom.CancelExpect();   // 거절을 들으면 예약해 둔 대기실을 비운다
                            UiPopup.Message(ServerError(MiniJson.S(r, "error")));
                        }
                    });
                return;
            }
            var profile = PlayerProfile.Current;
            // The local player is member id 1, named "Driver" and level 1 when there is no
            // profile.
            var me = new PvpMember
            {
                Id = 1,
                Name = profile?.Name ?? "Driver",
                Level = profile?.Level ?? 1,
                Me = true
            };
            // Add returns null when no slot is left, which gives the "can't enter" message.
            if (room.Add(me) == null)
            {
                UiPopup.Message(Pvp.Text("10030"));
                return;
            }
            if (GameEffects.Sounds)
            {
                AudioLibrary.PlaySfx("sfx/SID_PVP_ROOMENTER");
            }
            OpenWaitRoom(room);
        }

        internal static string ServerError(string e)
        {
            // Known server error strings become localized text. Any other value, including null,
            // is returned unchanged.
            return e switch
            {
                "race already started" or "race is full" => Pvp.Text("10030"),
                "race not found" => Pvp.Text("10031"),
                "wrong password" => Pvp.Text("10503"),
                _ => e
            };
        }

        internal static void OpenWaitRoom(PvpRoom room)
        {
            var ui = UiManager.Instance;
            CloseView(ref create);
            CloseView(ref password);
            // The lobby view is closed directly rather than through Close, so no "race.lobby"
            // leave request is sent and the car stays frozen for the wait room.
            if (lobby)
            {
                ui.Close(lobby);
                lobby = null;
            }
            PvpWaitRoom.Show(room);
        }

        static void QuickJoin(bool team)
        {
            // Online, the server chooses the room. If it refuses, the create dialog opens in the
            // same mode instead.
            if (OnlineSession.Active)
            {
                OnlineRace.Listen();
                PvpWaitRoom.ExpectRoom();
                OnlineSession.Instance.Net.Request("race.quick",
                    new Dictionary<string, object> { ["team"] = team, ["arena"] = arena },
                    r =>
                    {
                        if (!MiniJson.B(r, "ok"))
                        {
                            PvpWaitRoom.CancelExpect();   // 받는 방이 없다 — 대기실을 예약해 두지 않는다
                            OpenCreate(team);
                        }
                    });
                return;
            }
            // Offline, the first room in current list order that matches the mode, is waiting, has
            // no password and has a free slot is joined.
            var target = rooms.FirstOrDefault(x => x.Team == team && x.Waiting && !x.HasPassword && x.OpenSlot() >= 0);
            if (target != null)
            {
                DoJoin(target, "");
            }
            else
            {
                OpenCreate(team);
            }
        }

        // ------------------------------------------------------------ 방 만들기
        //
        // 방 이름·최대 인원·비밀번호·구경 허용·게이트·연습·베팅 — 전부 화면의 단추로 바뀐다.

        public static void OpenCreate(bool team)
        {
            var ui = UiManager.Instance;
            if (!ui)
            {
                return;
            }
            // Hook is called here too, because the create dialog can open through quick join's
            // server callback.
            Hook();
            CloseView(ref create);
            create = ui.Open(CreateDialog);
            if (!create)
            {
                return;
            }
            // Every open starts from defaults; arena 0 defaults to 8 players to match its cap.
            crTeam = team;
            crPractice = false;
            crObserve = true;
            crNoGate = false;
            crMax = arena == 0 ? 8 : 16;
            crWager = 0;
            var title = create.Control("ID_PVP_CREATEROOM_TITLE");
            if (title && title.Input)
            {
                title.Input.characterLimit = 24;
                title.Input.text = Pvp.RandomTitle();
            }
            var pw = create.Control("ID_PVP_CREATEROOM_PASSWORD");
            if (pw && pw.Input)
            {
                pw.Input.characterLimit = 8;
                // Typing a password repaints the dialog, because the allow-observe checkbox
                // depends on whether one is set.
                pw.Input.onValueChanged.AddListener(_ => RefreshCreate());
            }
            RefreshCreate();
        }

        static void ToggleWager(int grade)
        {
            // Wagers can't be changed in practice mode.
            if (crPractice)
            {
                return;
            }
            crWager = crWager == grade ? 0 : grade;   // 같은 등급을 다시 누르면 지운다
            RefreshCreate();
        }

        static void RefreshCreate()
        {
            if (!create)
            {
                return;
            }
            // Practice shows 8 players checked and disables both size choices. The 16 choice is
            // also disabled in arena 0.
            create.Control("ID_PVP_CREATEROOM_SELECTSINGLE").Selected = !crTeam && !crPractice;
            create.Control("ID_PVP_CREATEROOM_SELECTTEAM").Selected = crTeam;
            create.Control("ID_PVP_CREATEROOM_SELECTPRACTICE").Selected = crPractice;
            create.Control("ID_PVP_CREATEROOM_CHK8").SetChecked(crPractice || crMax == 8);
            create.Control("ID_PVP_CREATEROOM_CHK16").SetChecked(!crPractice && crMax == 16);
            create.SetEnabled("ID_PVP_CREATEROOM_CHK16", !crPractice && arena != 0);
            create.SetEnabled("ID_PVP_CREATEROOM_CHK8", !crPractice);
            create.SetVisible("ID_PVP_CREATEROOM_TEXT8", true);
            create.SetVisible("ID_PVP_CREATEROOM_TEXT16", true);
            create.SetText("ID_PVP_CREATEROOM_TEXT8", Pvp.Text("10233"));
            create.SetText("ID_PVP_CREATEROOM_TEXT16", Pvp.Text("10234"));
            // Without a password the observe box is shown checked and disabled. Typing a password
            // enables it and shows the stored choice.
            bool locked = create.GetInput("ID_PVP_CREATEROOM_PASSWORD").Length > 0;
            create.Control("ID_PVP_CREATEROOM_ALLOWOBSERVE").SetChecked(!locked || crObserve);
            create.SetEnabled("ID_PVP_CREATEROOM_ALLOWOBSERVE", locked);
            create.Control("ID_PVP_CREATEROOM_NOGATE").SetChecked(crNoGate);
            create.SetEnabled("ID_PVP_CREATEROOM_NOGATE", !crPractice);

            for (int g = 2; g <= 5; g++)
            {
                string letter = Pvp.WagerLetters[g];
                create.SetVisible("ID_PVP_CREATEROOM_GRADEARROW_" + letter, crWager == g);
                create.SetVisible("ID_PVP_CREATEROOM_GRADETEXT_" + letter, crWager == g);
                var b = create.Control("ID_PVP_CREATEROOM_GRADE_" + letter);
                if (b)
                {
                    b.Interactable = !crPractice;
                }
            }
            // 베팅을 지우는 ‘없음’ 글자칸은 숨긴다 — 등급을 다시 눌러 지운다.
            create.SetVisible("ID_PVP_CREATEROOM_GRADETEXT_NONE", false);
        }

        static PvpRoom CreateSettings()
        {
            // The title is trimmed, replaced with a random one when empty and cut to 24 characters
            // before the name filter runs.
            string title = create.GetInput("ID_PVP_CREATEROOM_TITLE").Trim();
            if (title.Length == 0)
            {
                title = Pvp.RandomTitle();
            }
            if (title.Length > 24)
            {
                title = title.Substring(0, 24);
            }
            string gate = NameFilter.CheckRoomTitle(title);
            if (gate != null)
            {
                UiPopup.Message(NameFilter.Text(gate));   // 방제도 막말을 거르고 다시 짓게 한다
                // Returns null when the filter rejects the title, so CreateOk creates nothing.
                return null;
            }
            string password = create.GetInput("ID_PVP_CREATEROOM_PASSWORD");
            // Practice forces a single-mode 8-player room with no gate option and no wager. A
            // mission is attached only when the room is neither practice nor wagered.
            return new PvpRoom
            {
                Title = title,
                Team = crTeam && !crPractice,
                Practice = crPractice,
                Max = crPractice ? 8 : crMax,
                Password = password,
                // 비밀번호가 없으면 구경은 늘 허용된다
                Spectate = password.Length == 0 || crObserve,
                NoGate = crNoGate && !crPractice,
                Arena = arena,
                Wager = crPractice ? 0 : crWager,
                Mission = crPractice || crWager > 0 ? 0 : PvpMissionBattle.Mode
            };
        }

        static void CreateOk()
        {
            if (!create)
            {
                return;
            }
            // Passwords longer than 8 characters are refused before any settings are built.
            if (create.GetInput("ID_PVP_CREATEROOM_PASSWORD").Length > 8)
            {
                UiPopup.Message(Pvp.Text("10503"));
                return;
            }
            // Wagered, non-practice rooms need enough Mito, or no profile counts as 0.
            if (crWager > 0 && !crPractice && (PlayerProfile.Current?.Mito ?? 0) < Pvp.WagerNeed(crWager))
            {
                UiPopup.Message(Pvp.Text("11066", Pvp.WagerNeed(crWager)));
                return;
            }
            var settings = CreateSettings();
            if (settings != null)
            {
                Create(settings);
            }
        }

        public static void Create(PvpRoom room)
        {
            var session = Session;
            // Track choice honors the room's map flags, and the first match is used.
            var tracks = Pvp.MapList(session ? session.City : "cras", room.MapFlags, room.Arena);
            // With no track for the city, map flags and arena, the room is not created.
            if (tracks.Count == 0)
            {
                UiPopup.Message(Pvp.Text("10204"));
                return;
            }
            // 이 방에서 달리게 될 레이스가 막혀 있으면 방을 만들지 않는다.
            string closed = PvpMissionBattle.Refusal(room);
            if (closed != null)
            {
                UiPopup.Message(closed);
                return;
            }
            room.Track = tracks[0];
            if (GameEffects.Sounds)
            {
                AudioLibrary.PlaySfx("sfx/SID_PVP_ROOMCREATE");
            }
            // Online, non-practice rooms go to the server as "race.host", with the wait room
            // reserved first. Practice rooms stay local even when online.
            if (OnlineSession.Active && !room.Practice)
            {
                OnlineRace.Listen();
                PvpWaitRoom.ExpectRoom();
                var t = room.Track;
                var body = new Dictionary<string, object>
                {
                    ["track"] = new Dictionary<string, object>
                    {
                        ["key"] = Pvp.TrackKey(t),
                        ["name"] = t.Name,
                        ["laps"] = t.Laps,
                        ["length"] = (double)t.Length
                    },
                    ["room"] = new Dictionary<string, object>
                    {
                        ["title"] = room.Title,
                        ["team"] = room.Team,
                        ["max"] = room.Max,
                        ["password"] = room.Password,
                        ["spectate"] = room.Spectate,
                        ["noGate"] = room.NoGate,
                        ["arena"] = room.Arena,
                        ["mapFlags"] = room.MapFlags,
                        ["crew"] = room.Crew,
                        ["wager"] = room.Wager,
                        ["mission"] = room.Mission
                    }
                };
                OnlineSession.Instance.Net.Request("race.host", body,
                    r =>
                    {
                        if (!MiniJson.B(r, "ok"))
                        {
                            PvpWaitRoom.CancelExpect();   // 받는 방이 없다 — 예약해 둔 대기실을 비운다
                            UiPopup.Message(ServerError(MiniJson.S(r, "error")));
                        }
                    });
                return;
            }
            // Offline, the local player joins as ready host, and later members fill the remaining
            // slots.
            room.Id = nextOfflineId++;
            room.ResetSlots();
            var profile = PlayerProfile.Current;
            var me = new PvpMember
            {
                Id = 1,
                Name = profile?.Name ?? "Driver",
                Level = profile?.Level ?? 1,
                Me = true,
                Ready = true
            };
            room.HostId = room.Add(me).Id;
            // Three AI members are added when AI is allowed, when the room has a wager, or when
            // the room is a real match.
            if (Pvp.AiAllowed(room) || room.Wager > 0 || room.RealMatch)
            {
                for (int i = 0; i < 3; i++)
                {
                    room.Add(Pvp.NewAi(room, profile?.Level ?? 1));
                }
            }
            // Non-practice offline rooms join the arena's cache, so they can show in the list
            // after the player leaves them.
            if (!room.Practice)
            {
                if (!offlineRooms.TryGetValue(room.Arena, out var list))
                {
                    offlineRooms[room.Arena] = list = new List<PvpRoom>();
                }
                list.Add(room);
            }
            OpenWaitRoom(room);
        }

        // 대기실에서 나가면 돌아오는 자리.
        internal static void Reopen()
        {
            // Reopens the lobby for the current session; with no session it only releases the car.
            var s = Session;
            if (s)
            {
                Open(s);
            }
            else
            {
                Freeze(false);
            }
        }
    }
}
