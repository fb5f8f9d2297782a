/*
 * Drives three PvP social popups: an invite list for the current waiting room, a find-person
 * dialog with a Friends/Racing Team dropdown, and a pilot card that can follow a pilot into their
 * room. All state is static and shared between them: the open views, their list boxes, the invite
 * candidates and find rows, the picked invite index and the card's data dictionary. Most flows
 * branch on OnlineSession.Active: online they send race.* requests and act on the reply, otherwise
 * they build results from Friends, Teams, SocialStore and the lobby's local rooms. Data arrives in
 * callbacks, which check that the view still exists before filling it.
 */
using System.Collections.Generic;
using System.Linq;
using DriftCity.Net;
using DriftCity.Social;
using DriftCity.UI;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace DriftCity.Game
{
    /// <summary>
    /// Invite-people popup (1840000) plus the find-person pair: 1080000 is the
    /// FindView player list and 1090000 ("Pilot Data") its card. Offline: pick an online
    /// friend and Invite drops that person into the waiting room.
    /// </summary>
    public static class PvpSocial
    {
        public const int InviteDialog = 1840000;
        public const int FindDialog = 1080000;
        public const int InfoDialog = 1090000;
        /// <summary>
        /// Seconds after a sent invite during which OpenInvite refuses to open; measured through
        /// InviteReady against Time.time.
        /// </summary>
        public const float InviteCooldown = 5f;

        static NuiView invite;
        static NuiView find;
        static NuiView info;
        static NuiListBox inviteList;
        static NuiListBox findList;
        /// <summary>
        /// Rows of the invite list in display order; inviteSel indexes into it, so it is cleared
        /// and refilled whenever its source reloads.
        /// </summary>
        static readonly List<(string name, int level, int grade)> candidates = new List<(string, int, int)>();
        /// <summary>
        /// Find rows as (name, location text); Find also reads the location text to decide whether
        /// a name may be shown offline.
        /// </summary>
        static readonly List<(string, string)> findRows = new List<(string, string)>();
        /// <summary>
        /// -1 means nothing picked, which InviteSelected rejects.
        /// </summary>
        static int inviteSel = -1;
        static bool crewTab;
        /// <summary>
        /// Dictionary last shown on the Pilot Data card; the add-friend button and JoinShown read
        /// its name and room.
        /// </summary>
        static Dictionary<string, object> shownInfo;
        /// <summary>
        /// The UiManager whose button handlers are registered, compared in Hook so each instance
        /// gets the handlers only once.
        /// </summary>
        static UiManager hooked;
        /// <summary>
        /// Starting at -99 makes InviteReady true from the start: at Time.time 0, 0 - (-99) = 99
        /// &gt;= 5.
        /// </summary>
        static float lastInvite = -99f;
        /// <summary>
        /// Dropdown state that ToggleFindList flips on every call.
        /// </summary>
        static bool listOpen;

        public static NuiView InviteView => invite;
        public static NuiView FindView => find;
        public static NuiView InfoView => info;
        public static IReadOnlyList<(string name, int level, int grade)> Candidates => candidates;
        /// <summary>
        /// Example: an invite sent at 10.0 gives false at 14.9 (4.9 &lt; 5) and true from 15.0 on.
        /// </summary>
        public static bool InviteReady => Time.time - lastInvite >= InviteCooldown;

        /// <summary>
        /// Registers every button handler of the three dialogs on the given UiManager; OpenInvite,
        /// OpenFind and ShowInfo each call it before opening a view, and a different UiManager
        /// instance gets its own set.
        /// </summary>
        static void Hook(UiManager ui)
        {
            if (hooked == ui)
                return;
            hooked = ui;
            ui.On("ID_FRIENDINVITE_CLOSE", _ => SocialUi.Close(ref invite));
            ui.On("ID_FRIENDINVITE_INVITE", _ => InviteSelected());
            ui.On("ID_PVP_FINDFRIEND_CLOSE", _ => SocialUi.Close(ref find));
            ui.On("ID_PVP_FINDFRIEND_CANCEL", _ => SocialUi.Close(ref find));
            ui.On("ID_PVP_FINDFRIEND_TAB_FRIEND", _ => FindTab(false));
            ui.On("ID_PVP_FINDFRIEND_TAB_RACINGTEAM", _ => FindTab(true));
            ui.On("ID_PVP_FINDFRIEND_COMBOBOX", _ => { if (findList != null) ToggleFindList(); });
            // With the find view gone this passes an empty string, which Find ignores.
            ui.On("ID_PVP_FINDFRIEND_FIND", _ => Find(find ? find.GetInput("ID_PVP_FINDFRIEND_EDITBOX").Trim() : ""));
            ui.On("ID_PVP_USERINFO_CLOSE", _ => SocialUi.Close(ref info));
            ui.On("ID_PVP_USERINFO_ADDFRIEND", _ =>
            {
                // Nothing happens when no card has been shown or its name is empty.
                var name = shownInfo == null ? null : MiniJson.S(shownInfo, "name", null);
                if (string.IsNullOrEmpty(name))
                    return;
                MissionUi.Confirm(Pvp.Text("10203"), () => Friends.Add(name));
            });
        }

        /// <summary>
        /// Gives up without a room or UI, while spectating or in practice, or inside the invite
        /// cooldown; otherwise reopens the popup, shows an empty list at once and replaces the rows
        /// when the candidates arrive.
        /// </summary>
        public static void OpenInvite()
        {
            var room = PvpWaitRoom.Room;
            var ui = UiManager.Instance;
            if (room == null || !ui)
                return;
            if (room.Spectating || room.Practice)
                return;
            if (!InviteReady)
                return;
            Hook(ui);
            SocialUi.Close(ref invite);
            invite = ui.Open(InviteDialog);
            if (!invite)
                return;
            SocialUi.CenterOnScreen(invite);
            inviteList = new NuiListBox(invite.Control("ID_FRIENDINVITE_LISTBOX"), 10, 27f);
            // A picked row only records its index; inviting waits for the Invite button.
            inviteList.Selected += i => inviteSel = i;
            // Reset before the first Fill so rows and selection from the last opening never show.
            inviteSel = -1;
            candidates.Clear();
            Fill();
            if (OnlineSession.Active)
            {
                OnlineSession.Instance.Net.Request("race.invitees", null, r =>
                {
                    // A reply that arrives after the popup closed leaves candidates untouched.
                    if (!invite)
                        return;
                    candidates.Clear();
                    foreach (var p in (MiniJson.L(r, "players") ?? new List<object>()).OfType<Dictionary<string, object>>())
                        candidates.Add((MiniJson.S(p, "name"), Mathf.Max(1, MiniJson.I(p, "level")), Mathf.Max(1, MiniJson.I(p, "grade"))));
                    Fill();
                });
                return;
            }
            Friends.Load(() =>
            {
                if (!invite)
                    return;
                candidates.Clear();
                // Only online friends whose name matches no room member exactly; the grade column
                // comes from SocialStore.AiInfo rank.
                foreach (var f in Friends.List.Where(f => f.Online
                    && room.Members.All(m => m.Name != f.Name)))
                    candidates.Add((f.Name, Mathf.Max(1, f.Level), SocialStore.AiInfo(f.Name).rank));
                Fill();
            });
        }

        static void Fill()
        {
            if (!invite || inviteList == null)
                return;
            // Example: a candidate at level 5 with grade 3 reads as "name  (Lv 5)" with "3" in the
            // second column.
            inviteList.SetRows(candidates.Select(c => ($"{c.name}  (Lv {c.level})", c.grade.ToString())).ToList(), inviteSel);
            // SetRows highlights the first row when nothing is picked, and a click on the row already
            // highlighted raises no Selected: the first friend could not be invited. Nothing picked
            // shows no highlight.
            if (inviteSel < 0)
                inviteList.Select(-1, notify: false);
        }

        /// <summary>Invite the picked candidate (confirm popup first).</summary>
        public static void InviteSelected()
        {
            // The upper bound also rejects an index left over from a list that reloaded shorter.
            if (inviteSel < 0 || inviteSel >= candidates.Count)
            {
                UiPopup.Message(Pvp.Text("10467"));
                return;
            }
            // The name is captured now, so the confirm callback invites this person even if the
            // list changes meanwhile.
            var (name, _, _) = candidates[inviteSel];
            MissionUi.Confirm(Pvp.Text("10468"), () => Invite(name));
        }

        /// <summary>
        /// Send an invitation; in an offline lobby the invitee joins the room after a short delay.
        /// </summary>
        public static void Invite(string name)
        {
            var room = PvpWaitRoom.Room;
            if (room == null)
                return;
            // The cooldown starts when the invite is sent, before any reply, so a failed request
            // still blocks reopening for five seconds.
            lastInvite = Time.time;
            SocialUi.Close(ref invite);
            if (OnlineSession.Active)
            {
                OnlineSession.Instance.Net.Request("race.invite", new Dictionary<string, object> { ["name"] = name }, r =>
                {
                    // Code 10467 shows the matching text; any other failure shows the server's
                    // error string.
                    if (!MiniJson.B(r, "ok"))
                        UiPopup.Message(MiniJson.I(r, "code") == 10467
                            ? Pvp.Text("10467") : MiniJson.S(r, "error"));
                });
                return;
            }
            var session = PvpLobby.Session != null ? PvpLobby.Session : null;
            // Without a lobby session no coroutine starts and nobody joins.
            if (session)
                session.StartCoroutine(OfflineJoin(room, name));
        }

        /// <summary>
        /// After two seconds adds the named driver only if the same room is still the waiting room,
        /// is still waiting, holds nobody of that name and has a free slot (OpenSlot not negative);
        /// then posts a chat line and refreshes the room view.
        /// </summary>
        static System.Collections.IEnumerator OfflineJoin(PvpRoom room, string name)
        {
            yield return new WaitForSeconds(2f);
            if (PvpWaitRoom.Room != room || !room.Waiting || room.Members.Any(m => m.Name == name) || room.OpenSlot() < 0)
                yield break;
            // The new member takes its level from SocialStore.AiInfo for this name.
            var m = Pvp.NewAi(room, SocialStore.AiInfo(name).level);
            m.Name = name;
            m.Level = SocialStore.AiInfo(name).level;
            room.Add(m);
            PvpChat.System($"{name} joined the room.");
            PvpWaitRoom.Refresh();
        }

        /// <summary>Somebody invited me: confirm.</summary>
        internal static void OnInvited(Dictionary<string, object> m)
        {
            // Invitations are ignored while in a waiting room, an online race or a race mission.
            if (PvpWaitRoom.Room != null || OnlineRace.Active || RaceMission.Active)
                return;
            var from = MiniJson.S(m, "from");
            var id = MiniJson.I(m, "id");
            var wager = MiniJson.I(m, "wager");
            MissionUi.Confirm(Pvp.Text("10026", from), () =>
            {
                var me = PlayerProfile.Current;
                // The wager check runs only for a positive wager and a known profile: Mito must
                // reach Pvp.WagerNeed(wager).
                if (wager > 0 && me != null && me.Mito < Pvp.WagerNeed(wager))
                {
                    UiPopup.Message(Pvp.Text("11067", Pvp.WagerNeed(wager)));
                    return;
                }
                var s = PvpLobby.Session;
                // The lobby is opened under the session only when neither it nor the waiting room
                // is open.
                if (s && !PvpLobby.IsOpen && !PvpWaitRoom.IsOpen)
                    PvpLobby.Open(s);
                // Listening and ExpectRoom are set before the join request; a failed reply undoes
                // the expectation with CancelExpect.
                OnlineRace.Listen();
                PvpWaitRoom.ExpectRoom();
                OnlineSession.Instance.Net.Request("race.join", new Dictionary<string, object> { ["id"] = id }, r =>
                {
                    if (!MiniJson.B(r, "ok"))
                    {
                        PvpWaitRoom.CancelExpect();
                        UiPopup.Message(PvpLobby.ServerError(MiniJson.S(r, "error")));
                    }
                });
            });
        }

        /// <summary>
        /// Reopens the find dialog, wires the optional name dropdown, limits typed names to 16
        /// characters and starts on the Friends tab.
        /// </summary>
        public static void OpenFind()
        {
            var ui = UiManager.Instance;
            if (!ui)
                return;
            Hook(ui);
            SocialUi.Close(ref find);
            find = ui.Open(FindDialog);
            if (!find)
                return;
            SocialUi.HideStartHidden(find);
            var cb = find.Control("ID_PVP_FINDFRIEND_COMBOBOX");
            // Without the combobox control findList stays null and the combobox button handler
            // does nothing.
            findList = cb ? new NuiListBox(cb, 6, 22f) : null;
            if (findList != null)
            {
                // Picking a row only copies its name into the edit box; searching waits for the
                // Find button.
                findList.Selected += i =>
                {
                    if (i < 0 || i >= findRows.Count || !find)
                        return;
                    var edit = find.Control("ID_PVP_FINDFRIEND_EDITBOX");
                    if (edit && edit.Input)
                        edit.Input.text = findRows[i].Item1;
                };
                // Activating a row flips the dropdown, closing it after a pick.
                findList.Activated += _ => ToggleFindList();
            }
            var editBox = find.Control("ID_PVP_FINDFRIEND_EDITBOX");
            if (editBox && editBox.Input)
                editBox.Input.characterLimit = 16;
            FindTab(false);
        }

        /// <summary>Drop the combobox rows open/shut.</summary>
        static void ToggleFindList()
        {
            // Child objects named "row..." are shown only while open and only when their sibling
            // index is below the row count plus 8; with 2 rows, children at sibling index 0 to 9
            // show.
            listOpen = !listOpen;
            var cb = find ? find.Control("ID_PVP_FINDFRIEND_COMBOBOX") : null;
            if (!cb)
                return;
            foreach (Transform t in cb.transform)
                if (t.name.StartsWith("row"))
                    t.gameObject.SetActive(listOpen && t.GetSiblingIndex() < findRows.Count + 8);
            if (listOpen)
            {
                // Rows are bound only on opening, so the list reflects findRows as they stand at
                // that moment.
                findList.SetRows(findRows.Select(r => (r.Item1, r.Item2)).ToList(), -1);
                // As in the invite list: with no row highlighted the first name can be picked.
                findList.Select(-1, notify: false);
            }
        }

        /// <summary>1st = Friends, 2nd = Racing Team.</summary>
        static void FindTab(bool crew)
        {
            // Marks the chosen tab, swaps the tab key graphics, then clears the rows and refills
            // them when the Teams or Friends data has loaded.
            if (!find)
                return;
            crewTab = crew;
            var t1 = find.Control("ID_PVP_FINDFRIEND_TAB_FRIEND");
            if (t1)
                t1.Selected = !crew;
            var t2 = find.Control("ID_PVP_FINDFRIEND_TAB_RACINGTEAM");
            if (t2)
                t2.Selected = crew;
            find.SetVisible("ID_PVP_FINDFRIEND_TABKEY_1ST", !crew);
            find.SetVisible("ID_PVP_FINDFRIEND_TABKEY_2ND", crew);
            findRows.Clear();
            if (crew)
            {
                Teams.Load(() =>
                {
                    if (Teams.Mine != null)
                        foreach (var m in Teams.Mine.Members.Where(x => x.Name != PlayerProfile.Current?.Name))
                            findRows.Add((m.Name, m.Online ? m.Location : Pvp.Text("10504")));
                    Rebind();
                });
                return;
            }
            Friends.Load(() =>
            {
                foreach (var f in Friends.List)
                    findRows.Add((f.Name, f.Online ? f.Location : Pvp.Text("10504")));
                Rebind();
            });
        }

        /// <summary>Refresh the open list.</summary>
        internal static void Rebind()
        {
            // Setting listOpen true before toggling leaves the dropdown shut with its rows hidden;
            // fresh findRows reach the list box the next time it opens.
            if (!find)
                return;
            listOpen = true;
            ToggleFindList();
        }

        /// <summary>Type/pick a name; unknown or offline names error out.</summary>
        public static void Find(string name)
        {
            // Empty names are ignored; the name is matched against findRows without regard to
            // case.
            if (string.IsNullOrEmpty(name))
                return;
            // No match yields a default tuple whose Item1 is null, which the offline branch tests.
            var row = findRows.FirstOrDefault(r => string.Equals(r.Item1, name, System.StringComparison.OrdinalIgnoreCase));
            if (OnlineSession.Active)
            {
                // Online, the server does the lookup; code 10219 shows the matching text and any
                // other failure the server's error.
                OnlineSession.Instance.Net.Request("race.find", new Dictionary<string, object> { ["name"] = name }, r =>
                {
                    if (!MiniJson.B(r, "ok"))
                    {
                        UiPopup.Message(MiniJson.I(r, "code") == 10219
                            ? Pvp.Text("10219") : MiniJson.S(r, "error"));
                        return;
                    }
                    ShowInfo(r);
                });
                return;
            }
            // Offline, an unknown name or a row carrying text 10504 as its location shows message
            // 10219 instead of a card.
            if (row.Item1 == null || row.Item2 == Pvp.Text("10504"))
            {
                UiPopup.Message(Pvp.Text("10219"));
                return;
            }
            var a = SocialStore.AiInfo(name);
            // The list's spelling: a name typed in another case finds the same room.
            var room = PvpLobby.Rooms.FirstOrDefault(x => x.Members.Any(m => m.Name == row.Item1));
            ShowInfo(new Dictionary<string, object>
            {
                // A driver seated in a listed room shows the level the room's seat shows.
                ["name"] = row.Item1, ["level"] = (double)(room?.Members.First(m => m.Name == row.Item1).Level ?? a.level), ["exp"] = 0d,
                ["races"] = (double)(a.level * 7 % 90 + 10), ["wins"] = (double)(a.level * 3 % 30),
                ["location"] = row.Item2,
                ["room"] = room == null ? null : new Dictionary<string, object> { ["id"] = (double)room.Id, ["title"] = room.Title },
            });
        }

        /// <summary>Fill and show the Pilot Data card.</summary>
        public static void ShowInfo(Dictionary<string, object> r)
        {
            // Stores r as shownInfo before opening, so the card's buttons act on exactly the data
            // shown.
            var ui = UiManager.Instance;
            if (!ui)
                return;
            Hook(ui);
            shownInfo = r;
            SocialUi.Close(ref info);
            info = ui.Open(InfoDialog);
            if (!info)
                return;
            SocialUi.CenterOnScreen(info);
            SocialUi.HideStartHidden(info);
            Row(r);
            // Accepting routes the pilot into the room they are in.
            var acc = Pvp.ById(info, 1090025);
            if (acc)
            {
                acc.gameObject.SetActive(true);
                // An existing EventTrigger is reused, otherwise one is added; a click plays the
                // click sound and then runs JoinShown.
                var trig = acc.gameObject.GetComponent<EventTrigger>() ?? acc.gameObject.AddComponent<EventTrigger>();
                var ev = new EventTrigger.Entry { eventID = EventTriggerType.PointerClick };
                ev.callback.AddListener(_ => { UiSounds.Click(); JoinShown(); });
                trig.triggers.Add(ev);
            }
            return;

            // Reads the static info view; absent crew, mito, ladder and a non-positive best lap
            // show "-", and a present room extends the location, e.g. "Garage" with room title
            // "Night Run" gives "Garage: Night Run".
            static void Row(Dictionary<string, object> d)
            {
                info.SetText("ID_PVP_USERINFO_NAME", MiniJson.S(d, "name"));
                info.SetText("ID_PVP_USERINFO_RACINGTEAM", MiniJson.S(d, "crew", "-"));
                info.SetText("ID_PVP_USERINFO_LEVEL", $"Lv {MiniJson.I(d, "level")}");
                info.SetText("ID_PVP_USERINFO_EXP", MiniJson.N(d, "exp").ToString("N0"));
                info.SetText("ID_PVP_USERINFO_MITO", d.ContainsKey("mito") ? MiniJson.N(d, "mito").ToString("N0") : "-");
                info.SetText("ID_PVP_USERINFO_BATTLERECORD_1ST", $"{MiniJson.I(d, "races")} Races");
                info.SetText("ID_PVP_USERINFO_BATTLERECORD_2ND", $"{MiniJson.I(d, "wins")} Wins");
                info.SetText("ID_PVP_USERINFO_QUICKSERVICE_REC", MiniJson.N(d, "bestLap") > 0 ? Pvp.Time((float)MiniJson.N(d, "bestLap")).Trim() : "-");
                info.SetText("ID_PVP_USERINFO_TOTALKM", "-");
                info.SetText("ID_PVP_USERINFO_LADDERRECORD", d.ContainsKey("ladder") && d["ladder"] != null ? MiniJson.I(d, "ladder").ToString() : "-");
                var room = MiniJson.O(d, "room");
                info.SetText("ID_PVP_USERINFO_LOCATION", room != null
                    ? MiniJson.S(d, "location") + ": " + MiniJson.S(room, "title") : MiniJson.S(d, "location"));
            }
        }

        /// <summary>"Accepting" on the Pilot Data card: follow the pilot into their room.</summary>
        public static void JoinShown()
        {
            // Needs a room entry on the card; it prefers a local lobby room with the same id,
            // falls back to an online join request, and otherwise shows message 10202.
            var room = shownInfo == null ? null : MiniJson.O(shownInfo, "room");
            if (room == null)
            {
                UiPopup.Message(Pvp.Text("10202"));
                return;
            }
            var id = MiniJson.I(room, "id");
            var local = PvpLobby.Rooms.FirstOrDefault(x => x.Id == id);
            // Both the card and the find dialog close before joining, but only once a room entry
            // was found.
            SocialUi.Close(ref info);
            SocialUi.Close(ref find);
            if (local != null)
                PvpLobby.Join(local);
            else if (OnlineSession.Active)
            {
                OnlineRace.Listen();
                PvpWaitRoom.ExpectRoom();
                OnlineSession.Instance.Net.Request("race.join", new Dictionary<string, object> { ["id"] = id }, r =>
                {
                    if (!MiniJson.B(r, "ok"))
                    {
                        PvpWaitRoom.CancelExpect();
                        UiPopup.Message(PvpLobby.ServerError(MiniJson.S(r, "error")));
                    }
                });
            }
            else
                UiPopup.Message(Pvp.Text("10202"));
        }
        
        /// <summary>
        /// Closes all three popups, each passed by ref as at every other close.
        /// </summary>
        public static void CloseAll()
        {
            SocialUi.Close(ref invite);
            SocialUi.Close(ref find);
            SocialUi.Close(ref info);
        }
    }
}
