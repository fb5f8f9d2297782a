/*
 * Drives the Crew screens: it loads the player's Crew into the static Mine, draws the member page,
 * and registers the button handlers for founding, marking, ranking, kicking, leaving and deleting.
 * When SocialNet.Online is true, each action sends a "crew.*" request and rebuilds Mine from the
 * crew object in the reply. When it is false, the Crew is kept in SocialStore.Current.MyCrew and
 * turned into a one-member Crew by Offline(). The dialogs are held in static fields, and Hook must
 * run against the current UiManager before they are opened so that their buttons respond. Pushed
 * "crew.*" messages come in through OnPush, which writes chat lines and reloads the Crew.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DriftCity.Core;
using DriftCity.Game;
using DriftCity.Net;
using DriftCity.UI;
using UnityEngine;
using UnityEngine.UI;
using UnityNuiView = DriftCity.UI.NuiView;

namespace DriftCity.Social
{
    /// <summary>
    /// The Crew screens: the My Crew page (3980000), the Crew Space (590000), founding a Crew
    /// (2020000), its finish page, and deleting a Crew or cancelling that request.
    /// Crew = team, Crew Master = its leader, Crew Rank = its classes, Mito = the game's coin.
    /// </summary>
    public static class Teams
    {
        /// <summary>
        /// Indexed by rank number, where 1 is the master and 3 is the lowest class. Index 0 is
        /// blank, so the display code clamps ranks to 1..3 before looking them up.
        /// </summary>
        public static readonly string[] RankNames = { "", "Crew Master", "1st Class", "2nd Class" };

        /// <summary>
        /// Dialog ids that are passed to UiManager.Open. PendingDlg replaces DestroyDlg once a
        /// deletion has been requested.
        /// </summary>
        public const int PageDlg = 3980000, CenterDlg = 590000, MakeDlg = 2020000,
            MadeDlg = 2030000, DestroyDlg = 2040000, PendingDlg = 2050000, RankDlg =
            2790000, MarkDlg = 3990000;
        /// <summary>The Crew Master's level to found one, and the fee in Mito (teammake's own text).</summary>
        public const int CreateLevel = 20, CreateFee = 2500, MasterLevel = 20;
        /// <summary>Crew Marks to pick from, and the member cards per page.</summary>
        public const int Marks = 10, Cards = 6;

        /// <summary>My Crew, or null.</summary>
        public static Crew Mine { get; private set; }
        /// <summary>
        /// Every rule that says Crew Master only goes through IAmMaster, which also needs Mine to
        /// be non-null.
        /// </summary>
        public static bool HasCrew => Mine != null;

        /// <summary>
        /// The member-name filter. When it is empty, Filtered keeps every member. Otherwise it
        /// keeps names that contain the text, ignoring case.
        /// </summary>
        private static string search = "";

        /// <summary>
        /// Reports whether the Crew Space dialog is open, using the UnityNuiView's implicit bool
        /// test.
        /// </summary>
        public static bool CenterOpen => center;
        /// <summary>
        /// The founding dialog is opened from the Crew Space, so it is closed first if both are
        /// open. The Crew Space closes only when the founding dialog is not open.
        /// </summary>
        public static void CloseTop()
        {
            if (make) SocialUi.Close(ref make);
            else SocialUi.Close(ref center);
        }

        /// <summary>
        /// One roster entry. Rank defaults to 3, the lowest class, when the server leaves it out.
        /// </summary>
        public sealed class Member
        {
            public string Name = "";
            public int Level;
            public int Rank = 3;
            public string RankName = "";
            public long Joined;
            public bool Online;
            public string Location = "";
            /// <summary>
            /// Marks the founding leader. FillPage hides the rank and kick buttons for this member.
            /// </summary>
            public bool Master;
        }

        /// <summary>
        /// The Crew as the UI sees it, filled either by FromJson or by Offline.
        /// </summary>
        public sealed class Crew
        {
            public string Name = "";
            public int Mark = 1;
            /// <summary>
            /// Unix times in milliseconds. CloseAt is meaningful only while State is "C", the
            /// pending-deletion state.
            /// </summary>
            public long Created, CloseAt;
            /// <summary>
            /// "A" is the normal state and "C" means a deletion has been requested. OpenDestroy and
            /// Offline branch on "C".
            /// </summary>
            public string State = "A";
            public string Master = "";
            public int Points, Wins, Losses, Captures;
            public string Grade = "C";
            public bool Renamed;
            /// <summary>
            /// The viewing player's own rank in this Crew. A value of 1 makes IAmMaster true.
            /// </summary>
            public int MyRank;
            public int LadderRank;
            public string LadderClass = "-";
            /// <summary>
            /// These lists are readonly references, so FromJson fills them in place and never
            /// replaces them.
            /// </summary>
            public readonly List<Member> Members = new List<Member>();
            /// <summary>
            /// ChannelCell parses entries of this form, a city name and a channel number.
            /// </summary>
            public readonly List<string> Channels = new List<string>();   // "Ikebukuro-03"
            public readonly List<string> Requests = new List<string>();   // pending names
        }

        // ---- dialogs ------------------------------------------------------
        private static UnityNuiView page, center, make, made, destroy, rank, markDlg;
        /// <summary>
        /// The UiManager whose buttons Hook has already registered. A new UiManager instance
        /// triggers a fresh registration.
        /// </summary>
        private static UiManager hooked;
        /// <summary>
        /// A zero-based page of Cards (6) member cards. FillPage clamps it to the pages that exist.
        /// </summary>
        private static int cardPage;
        /// <summary>The Mark picked in the open mark dialog.</summary>
        private static int newMark;
        /// <summary>
        /// Set by OpenRank to the name of the member whose card was clicked, and read when the rank
        /// dialog's OK is pressed.
        /// </summary>
        private static string rankTarget;
        /// <summary>
        /// True while the management tab is shown. It swaps the detail button on each card for the
        /// rank and kick buttons.
        /// </summary>
        private static bool manage;
        /// <summary>
        /// Chooses between sorting by name and sorting by rank. The rank sort breaks ties by name.
        /// </summary>
        private static bool sortByName;
        /// <summary>
        /// Reverses whichever sort is active. The sort handlers reset it to ascending whenever the
        /// sort key changes.
        /// </summary>
        private static bool sortDesc;

        /// <summary>
        /// Opens the My Crew page, or reuses it if it is already open. Each call returns to the
        /// member tab and the first card page before it loads the Crew.
        /// </summary>
        public static void ShowPage()
        {
            // Nothing happens when no UiManager exists.
            var m = UiManager.Instance; if (!m) return;
            Hook();
            // The dialog is created only once. Later calls redraw the same view.
            if (!page) { page = m.Open(PageDlg); SocialUi.HideStartHidden(page); }
            manage = false; cardPage = 0;
            Load();
        }
        public static void HidePage() => SocialUi.Close(ref page);

        /// <summary>
        /// Shorthand for the current player profile. It can be null, so the code reads it through
        /// ?. and ??.
        /// </summary>
        private static PlayerProfile P => PlayerProfile.Current;

        // ---- My Crew (teammyteam) -----------------------------------------
        /// <summary>Registers every button of the Crew dialogs, once per UiManager.</summary>
        private static void Hook()
        {
            // Handlers are attached to a UiManager instance. Comparing against hooked keeps them
            // from being added twice, and a replaced manager gets its own set.
            var m = UiManager.Instance;
            if (!m || hooked == m) return;
            hooked = m;
            // Every handler reads the static fields at the moment of the click, so the same
            // closures serve each reopening of the dialogs.
            m.On("ID_MY_TEAM_TAB_MEMBER", v => { manage = false; FillPage(); });
            m.On("ID_MY_TEAM_TAB_MEMBERMANAGE", v =>
            {
                // Members who are not the master get the message and stay on the member tab.
                if (!IAmMaster) { UiPopup.Message(SocialNet.T("10383", "Crew Master only.")); return; }
                manage = true; FillPage();
            });
            m.On("ID_MY_TEAM_TAB_WITHDRAW", v => AskLeave());
            m.On("ID_MY_TEAM_TAB_BOARD", v => UiPopup.Message("The crew bulletin board was a web page of the original service; it isn't part of Drift City Offline."));
            m.On("ID_MY_TEAM_TAB_SENDNOTE", v =>
            {
                // The note is addressed to every other member, by name, joined with ", ".
                // Take(Marks) caps the list at ten recipients.
                if (Mine != null) Mail.Compose(string.Join(", ",
                    Mine.Members.Where(x => x.Name != P?.Name).Take(Marks).Select(x => x.Name)));
            });
            m.On("ID_MY_TEAM_TAB_TEAMMARK", v => OpenMark());
            // A new search always starts from the first card page.
            m.On("ID_MY_TEAM_MEMBER_SEARCH", v => { search = v.GetInput("ID_MY_TEAM_MEMBER_SEARCHTEXT").Trim(); cardPage = 0; FillPage(); });
            foreach (var sort in new[] { "ID_MY_TEAM_MEMBER_FILTER_TEAMPOS", "ID_MY_TEAM_MEMBER_FILTER_TEAMPOS2" })
                m.On(sort, v => { sortDesc = sortByName ? false : !sortDesc; sortByName = false; FillPage(); });
            foreach (var sort in new[] { "ID_MY_TEAM_MEMBER_FILTER_NAME", "ID_MY_TEAM_MEMBER_FILTER_NAME2" })
                m.On(sort, v => { sortDesc = sortByName ? !sortDesc : false; sortByName = true; FillPage(); });
            // The page tabs come in groups of Marks (10). Left moves back ten pages and stops at
            // 0. Right moves forward ten, and FillPage then clamps the page to the last one that
            // exists.
            m.On("ID_MY_TEAM_LEFT", v => { cardPage = Math.Max(0, cardPage - Marks); FillPage(); });
            m.On("ID_MY_TEAM_RIGHT", v => { cardPage += Marks; FillPage(); });
            // Tab k selects page k of the current group of ten. Example: with cardPage 13 and k =
            // 5, 13 / 10 * 10 + 5 = 15. FillPage clamps the result if fewer pages exist.
            for (int i = 0; i < Marks; i++) { int k = i; m.On($"ID_MY_TEAM_PAGE{k:00}", v => { cardPage = cardPage / Marks * Marks + k; FillPage(); }); }
            // The copy into slot gives each lambda its own index. Capturing the loop variable
            // directly would leave every button with the final value.
            for (int k = 0; k < Cards; k++) { int slot = k;
                m.On($"ID_MY_TEAM_MEMBER_SLOT{slot}_DETAILVIEW", v => Detail(slot));
                m.On($"ID_MY_TEAM_MEMBER_SLOT{slot}_UPDATE", v => OpenRank(slot));
                m.On($"ID_MY_TEAM_MEMBER_SLOT{slot}_BAN", v => AskKick(slot));
            }
            // ---- Crew Space ------------------------------------------
            m.On("ID_TC_MAIN_ESC", v => SocialUi.Close(ref center));
            // This button founds a Crew when there is none and deletes the Crew when there is one.
            // MakeOrDestroy decides which.
            m.On("ID_TC_MAIN_TEAMMAKEDESTROY", v => MakeOrDestroy());
            m.On("ID_TC_MAIN_NOTICECHALLENGE", v => { SocialUi.Close(ref center); ChannelBattle.OpenChannels(); });
            m.On("ID_TC_MAIN_VIEWING", v => { SocialUi.Close(ref center); ChannelBattle.OpenSpectate(); });
            // ---- make -------------------------------------------------
            m.On("ID_TC_TEAMMAKE_ESC", v => SocialUi.Close(ref make));
            m.On("ID_TC_TEAMMAKE_CANCEL", v => SocialUi.Close(ref make));
            m.On("ID_TC_TEAMMAKE_NAMECHECK", v => CheckName());
            m.On("ID_TC_TEAMMAKE_MAKE", v => Make());
            // The founding marks are numbered 1..Marks. A click stores the choice and redraws, so
            // the radio buttons show only that mark as checked.
            for (int i = 1; i <= Marks; i++) { int k = i;
                m.On($"ID_TC_TEAMMAKE_MARK{k}", v => { makeMark = k; FillMake(); }); }
            // ---- made / cancel / rank / mark ---------------------------
            m.On("ID_TC_TEAMOK_OK", v => { SocialUi.Close(ref made); Community.Open(Community.Tab.MyTeam); });
            m.On("ID_TC_TEAMDESTROY_ESC", v => SocialUi.Close(ref destroy));
            m.On("ID_TC_TEAMDESTROY_CANCEL", v => SocialUi.Close(ref destroy));
            m.On("ID_TC_TEAMDESTROY_OK", v =>
            {
                // The agreement box must be ticked, and then a Yes/No popup asks for confirmation.
                // Only the Yes button leads to Disband(false), which starts the delayed deletion.
                if (!v.Control("ID_TC_TEAMDESTROY_AGREEMENTCHECK").Checked) { UiPopup.Message(SocialNet.T("10330", "Please agree to the terms.")); return; }
                UiPopup.Show(SocialNet.T("10336", "Do you really want to delete your Crew?"), b => { if (b == "ID_POPUP_YES") Disband(false); }, "ID_POPUP_YES", "ID_POPUP_NO");
            });
            m.On("ID_TC_TEAMDESTROYCANCEL_ESC", v => SocialUi.Close(ref destroy));
            m.On("ID_TC_TEAMDESTROYCANCEL_CANCEL", v => SocialUi.Close(ref destroy));
            // Cancelling a pending deletion needs only the Yes/No confirmation. There is no
            // agreement box.
            m.On("ID_TC_TEAMDESTROYCANCEL_OK", v =>
                UiPopup.Show(SocialNet.T("10337", "Cancel the request to delete your Crew?"), b => { if (b == "ID_POPUP_YES") Disband(true); }, "ID_POPUP_YES", "ID_POPUP_NO"));
            m.On("ID_MYTEAM_MEMBERPOPUP_ESC", v => SocialUi.Close(ref rank));
            // The three rank boxes behave as radio buttons: checking one clears the other two.
            for (int i = 1; i <= 3; i++) { int k = i; m.On($"ID_MYTEAM_MEMBERPOPUP_TEAMPOS{k}", v =>
            {
                for (int j = 1; j <= 3; j++)
                    v.Control($"ID_MYTEAM_MEMBERPOPUP_TEAMPOS{j}")?.SetChecked(j == k);
            }); }
            m.On("ID_MYTEAM_MEMBERPOPUP_OK", v =>
            {
                // FirstOrDefault over 1..3 gives the first checked box, or 0 when none is checked.
                int pick = Enumerable.Range(1, 3).FirstOrDefault(i => v.Control($"ID_MYTEAM_MEMBERPOPUP_TEAMPOS{i}")?.Checked ?? false);
                // rankTarget is copied before the dialog is closed, and the server call uses that
                // copy.
                string name = rankTarget; SocialUi.Close(ref rank);
                // Box 1 sends rank 2, box 2 sends rank 3 and box 3 sends rank 1. When no box is
                // checked, pick is 0 and no request is sent.
                if (pick > 0) SetRank(name, pick == 2 ? 3 : pick == 1 ? 2 : 1);
            });
            // ---- Crew Mark dialog ----------------------------------------
            m.On("ID_MYTEAM_MARK_LOADFILE", v =>
            {
                // If an image upload path is available, the upload replaces the cycling and both
                // views are redrawn when it finishes.
                if (CrewMarkUpload.ImportHook != null || CrewMarkUpload.Pick() != null)
                {
                    CrewMarkUpload.Upload(ok => { FillMark(); FillPage(); });
                    return;
                }
                // Without an upload, the button steps through the built-in marks and wraps around:
                // 3 becomes 4, and 10 becomes 10 % 10 + 1 = 1.
                newMark = newMark % Marks + 1;
                FillMark();
            });
            m.On("ID_MYTEAM_MARK_ESC", v => SocialUi.Close(ref markDlg));
            // The picked mark is read into s before the dialog closes, and then it is saved.
            m.On("ID_MYTEAM_MARK_OK", v => { int s = newMark; SocialUi.Close(ref markDlg); SetMark(s); });
        }

        /// <summary>Fetch the Crew and draw the page.</summary>
        public static void Load(Action done = null)
        {
            // Online, Mine changes only when the reply has ok. A failed reply still redraws the
            // page and calls done, using the previous Mine.
            if (SocialNet.Online)
            {
                SocialNet.Request("crew.info", null, r =>
                {
                    // With an ok reply but no crew object, FromJson returns null and Mine becomes
                    // null, which means the player has no Crew.
                    if (MiniJson.B(r, "ok")) Mine = FromJson(MiniJson.O(r, "crew"));
                    FillPage(); done?.Invoke();
                });
            }
            else { Mine = Offline(); FillPage(); done?.Invoke(); }
        }

        /// <summary>
        /// Builds a Crew from a reply object, using the defaults for missing keys. It returns null
        /// for a null object, and the callers read that as no Crew.
        /// </summary>
        private static Crew FromJson(Dictionary<string, object> o)
        {
            if (o == null) return null;
            var c = new Crew
            {
                Name = MiniJson.S(o, "name", ""), Mark = MiniJson.I(o, "mark", 1),
                Created = (long)MiniJson.N(o, "created"), State = MiniJson.S(o, "state", "A"),
                CloseAt = (long)MiniJson.N(o, "closeAt"), Master = MiniJson.S(o, "master", ""),
                Points = MiniJson.I(o, "points"), Wins = MiniJson.I(o, "wins"), Losses = MiniJson.I(o, "losses"),
                Captures = MiniJson.I(o, "captures"), Grade = MiniJson.S(o, "grade", "C"),
                Renamed = MiniJson.B(o, "renamed"), MyRank = MiniJson.I(o, "myRank"),
                LadderRank = MiniJson.I(o, "ladderRank"), LadderClass = MiniJson.S(o, "ladderClass", "-"),
            };
            // Entries in members that are not objects are skipped by OfType. A missing list gives
            // an empty roster.
            foreach (var x in MiniJson.L(o, "members")?.OfType<Dictionary<string, object>>() ?? new List<object>().OfType<Dictionary<string, object>>())
                c.Members.Add(new Member
                {
                    Name = MiniJson.S(x, "name"), Level = MiniJson.I(x, "level"),
                    Rank = MiniJson.I(x, "rank", 3), RankName = MiniJson.S(x, "rankName", ""),
                    Joined = (long)MiniJson.N(x, "joined"), Online = MiniJson.B(x, "online"),
                    Location = (MiniJson.O(x, "location") is Dictionary<string, object> loc ? MiniJson.S(loc, "text") : null) ?? "",
                    Master = MiniJson.B(x, "master"),
                });
            // Entries are added with as string, so an entry that is not a string goes in as null.
            // ChannelCell turns a null into -1.
            foreach (var ch in MiniJson.L(o, "channels") ?? new List<object>()) c.Channels.Add(ch as string);
            foreach (var req in MiniJson.L(o, "requests") ?? new List<object>()) c.Requests.Add(req as string);
            return c;
        }

        /// <summary>The offline Crew, for the single-player install. One member (the driver).</summary>
        private static Crew Offline()
        {
            // With no saved Crew, or a saved Crew without a name, this returns null and Mine is
            // null while offline.
            var store = SocialStore.Current; var mine = store.MyCrew;
            if (mine == null || string.IsNullOrEmpty(mine.Name)) return null;
            // Closed after 7 days, unless cancelled in the meantime.
            if (mine.State == "C" && SocialUi.NowMs >= mine.CloseAt)
            {
                // The saved Crew is dropped and saved before the chat line is written, so the
                // deletion takes effect on this load.
                store.MyCrew = null; store.Save();
                ChatBox.System(SocialNet.T("10816", "%s Crew has been deleted.", mine.Name));
                return null;
            }
            var c = new Crew
            {
                Name = mine.Name, Mark = mine.Mark, Created = mine.Created, State = mine.State,
                CloseAt = mine.CloseAt, Points = mine.Points, Renamed = mine.Renamed, MyRank = 1,
                Master = P?.Name ?? "", Grade = Grade(mine.Points, 0),
            };
            // The only member is the player, listed as master with the Crew's creation time as the
            // join time.
            c.Members.Add(new Member
            {
                Name = P?.Name ?? "", Level = P?.Level ?? 1, Rank = 1, RankName = RankNames[1],
                Joined = mine.Created, Online = true, Master = true,
            });
            return c;
        }

        /// <summary>The grade a score earns.</summary>
        public static string Grade(int points, int captures)
        {
            // Any capture earns S no matter the points. Otherwise the points decide: under 20000
            // is C, under 100000 is B, under 500000 is A, and 500000 or more is S. Example: 150000
            // points with no captures gives A.
            if (captures > 0 || points >= 500000) return "S";
            return points < 20000 ? "C" : points < 100000 ? "B" : "A";
        }

        /// <summary>My Crew's name.</summary>
        public static string CrewName => Mine?.Name ?? "";

        /// <summary>
        /// Builds the list that every card lookup uses: the name filter first, then the active
        /// sort. It returns an empty list when there is no Crew.
        /// </summary>
        private static List<Member> Filtered()
        {
            if (Mine == null) return new List<Member>();
            var list = Mine.Members.Where(m => search.Length == 0 || m.Name.IndexOf(search, StringComparison.OrdinalIgnoreCase) >= 0);
            list = sortByName
                ? (sortDesc ? list.OrderByDescending(m => m.Name, StringComparer.OrdinalIgnoreCase) : list.OrderBy(m => m.Name, StringComparer.OrdinalIgnoreCase))
                : (sortDesc ? list.OrderByDescending(m => m.Rank).ThenBy(m => m.Name) : list.OrderBy(m => m.Rank).ThenBy(m => m.Name));
            return list.ToList();
        }

        /// <summary>
        /// Maps card slot k on the current page to a member. Example: on cardPage 2, slot 3 is
        /// index 2 * 6 + 3 = 15. It returns null past the end, which hides that card.
        /// </summary>
        private static Member CardMember(int k)
        {
            // Filtered is recomputed on each call, so the card matches the current search and sort
            // at the moment of the click.
            var all = Filtered();
            int i = cardPage * Cards + k;
            return i < all.Count ? all[i] : null;
        }

        /// <summary>
        /// Redraws every part of the My Crew page from Mine. It does nothing when the page is
        /// closed, and with no Crew it shows zeros and dashes.
        /// </summary>
        public static void FillPage()
        {
            if (!page) return;
            var c = Mine;
            page.SetText("ID_MY_TEAM_TEAMNAME", c?.Name ?? "");
            SocialUi.ShowMark(page, "ID_MY_TEAM_MARK_POS", c?.Mark ?? 0);
            // Runs after ShowMark, so an uploaded mark for this Crew name can be drawn in the same
            // spot.
            if (c != null) CrewMarkUpload.Show(page, "ID_MY_TEAM_MARK_POS", c.Name);
            page.SetText("ID_MY_TEAM_MEMBERCOUNT", c == null ? "0" : c.Members.Count.ToString());
            page.SetText("ID_MY_TEAM_TEAMPOINT", c?.Points.ToString("N0") ?? "0");
            page.SetText("ID_MY_TEAM_TEAMRECORD", c?.Grade ?? "-");
            page.SetVisible("ID_MY_TEAM_TEAMURL", false);
            page.SetText("ID_MY_TEAM_TEAM_LEATHER_CLASS", c?.LadderClass ?? "-");
            // A ladder rank of 0 or less shows as "--".
            page.SetText("ID_MY_TEAM_LEATHER_RANK", c != null && c.LadderRank > 0 ? c.LadderRank.ToString() : "--");
            // There are 24 ownership cells, six per city, so only channels whose ChannelCell falls
            // in 0..23 light up.
            for (int cell = 0; cell < 24; cell++)
                page.SetVisible($"ID_MY_TEAM_OWNCHANNEL{cell:00}", c != null && c.Channels.Any(ch => ChannelCell(ch) == cell));
            page.SetEnabled("ID_MY_TEAM_TAB_MEMBERMANAGE", IAmMaster);
            page.Control("ID_MY_TEAM_TAB_MEMBER").Selected = !manage;
            page.Control("ID_MY_TEAM_TAB_MEMBERMANAGE").Selected = manage;
            // Only one button of each sort pair is visible at a time, and it shows the current
            // direction. The plain rank button shows for ascending rank order and during a name
            // sort, and TEAMPOS2 shows only for descending rank order. The name pair works the
            // same way.
            page.SetVisible("ID_MY_TEAM_MEMBER_FILTER_TEAMPOS", !sortByName && !sortDesc || sortByName);
            page.SetVisible("ID_MY_TEAM_MEMBER_FILTER_TEAMPOS2", !sortByName && sortDesc);
            page.SetVisible("ID_MY_TEAM_MEMBER_FILTER_NAME", !sortByName || !sortDesc);
            page.SetVisible("ID_MY_TEAM_MEMBER_FILTER_NAME2", sortByName && sortDesc);
            var all = Filtered();
            // The page count is the number of members divided by 6, rounded up, with a minimum of
            // one. Example: 13 members give (13 + 5) / 6 = 3 pages, numbered 0..2.
            int pages = Math.Max(1, (all.Count + Cards - 1) / Cards);
            // Clamping here, before any CardMember call, undoes page moves that ran past the end
            // and cases where a search shrank the list.
            cardPage = Mathf.Clamp(cardPage, 0, pages - 1);
            for (int k = 0; k < Cards; k++)
            {
                var m = CardMember(k); bool on = m != null;
                string pre = $"ID_MY_TEAM_MEMBER_SLOT{k}_";
                foreach (var l in new[] { "LEVEL", "NAME", "TEAMPOS", "DATE", "BG" })
                    page.SetVisible(pre + l, on);
                // Only filled cards get the offline marker. on is tested first, so m is never
                // dereferenced when it is null.
                page.SetVisible(pre + "OFFLINE", on && !m.Online);
                page.SetVisible(pre + "DETAILVIEW", on && !manage);
                // Rank and kick controls appear only on the management tab, and never on the
                // master's card.
                page.SetVisible(pre + "UPDATE", on && manage && !m.Master);
                page.SetVisible(pre + "BAN", on && manage && !m.Master);
                if (!on) continue;
                page.SetText(pre + "LEVEL", m.Level.ToString());
                page.SetText(pre + "NAME", m.Name);
                // A rank name from the server takes priority. Otherwise the name comes from
                // RankNames, with the rank clamped to 1..3.
                page.SetText(pre + "TEAMPOS", string.IsNullOrEmpty(m.RankName) ? RankNames[Mathf.Clamp(m.Rank, 1, 3)] : m.RankName);
                // Join dates are Unix milliseconds shown in local time as yy.MM.dd. A zero date
                // shows blank.
                page.SetText(pre + "DATE", m.Joined > 0 ? DateTimeOffset.FromUnixTimeMilliseconds(m.Joined).ToLocalTime().ToString("yy.MM.dd") : "");
            }
            // The ten page tabs show the group that contains cardPage. Example: cardPage 13 with
            // 15 pages gives groupStart 10, tabs labelled 011 to 015, and the fourth tab selected.
            // Tabs past the last page are deactivated.
            int groupStart = cardPage / Marks * Marks;
            for (int i = 0; i < Marks; i++)
            {
                var tab = page.Control($"ID_MY_TEAM_PAGE{i:00}");
                if (!tab) continue;
                bool on = groupStart + i < pages; tab.gameObject.SetActive(on);
                if (on) { tab.SetText((groupStart + i + 1).ToString("000")); tab.Selected = groupStart + i == cardPage; }
            }
        }

        /// <summary>A channel's cell: the city's index × 6 + its channel number − 1, or -1 if it isn't one.</summary>
        public static int ChannelCell(string channel)
        {
            // The part before the first '-' is looked up in SocialUi.Cities. A missing or
            // unparsable number counts as channel 1.
            if (string.IsNullOrEmpty(channel)) return -1;
            var p = channel.Split('-'); int city = Array.IndexOf(SocialUi.Cities, p[0]);
            int ch = p.Length > 1 && int.TryParse(p[1], out var n) ? n : 1;
            // Channel numbers outside 1..6 and unknown cities return -1. Example: city index 2
            // with channel 3 gives 2 * 6 + 3 - 1 = 14.
            return city >= 0 && ch >= 1 && ch <= 6 ? city * 6 + ch - 1 : -1;
        }

        /// <summary>
        /// For an offline member it shows only a notice. For an online member it shows name, level,
        /// rank and location in one popup.
        /// </summary>
        private static void Detail(int k)
        {
            var m = CardMember(k); if (m == null) return;
            if (!m.Online) { UiPopup.Message(SocialNet.T("10725", "%s is offline.", m.Name)); return; }
            UiPopup.Message($"{m.Name}  Lv {m.Level}\n{(string.IsNullOrEmpty(m.RankName) ? RankNames[Mathf.Clamp(m.Rank, 1, 3)] : m.RankName)}\n{m.Location}");
        }

        /// <summary>
        /// The master is refused before any prompt. Others must confirm with Yes, and the server
        /// must reply ok before Mine is cleared.
        /// </summary>
        private static void AskLeave()
        {
            if (Mine == null) return;
            if (IAmMaster) { UiPopup.Message(SocialNet.T("10378", "The Crew Master cannot leave the Crew.")); return; }
            UiPopup.Show(SocialNet.T("10379", "Do you want to leave the Crew?"), id =>
            {
                if (id != "ID_POPUP_YES") return;
                SocialNet.Request("crew.leave", null, r =>
                {
                    if (!MiniJson.B(r, "ok")) { UiPopup.Message(SocialNet.Err(r)); return; }
                    // The chat line is written before Mine is cleared, so it can still use the
                    // Crew's name.
                    ChatBox.System(SocialNet.T("10018", "You have left %s's crew.", Mine?.Name ?? ""));
                    Mine = null; Community.Open(Community.Tab.MyFriend);
                });
            }, "ID_POPUP_YES", "ID_POPUP_NO");
        }

        /// <summary>
        /// Does nothing unless the viewer is master. It refuses to kick the viewer's own card and
        /// asks for confirmation before sending the request.
        /// </summary>
        private static void AskKick(int k)
        {
            var m = CardMember(k); if (m == null || !IAmMaster) return;
            if (m.Name == P?.Name) { UiPopup.Message(SocialNet.T("10388", "You cannot kick yourself.")); return; }
            // The localized text has " / " in the middle, which is collapsed to a single space for
            // this one-line popup.
            UiPopup.Show(SocialNet.T("10389", "Are you sure you want to kick %s / from the Crew?", m.Name).Replace(" / ", " "), id =>
            {
                if (id != "ID_POPUP_YES") return;
                SocialNet.Request("crew.kick", new Dictionary<string, object> { ["name"] = m.Name }, r =>
                {
                    if (!MiniJson.B(r, "ok")) { UiPopup.Message(SocialNet.Err(r)); return; }
                    // On success it calls Load to refetch, instead of taking the roster from the
                    // reply.
                    Load();
                });
            }, "ID_POPUP_YES", "ID_POPUP_NO");
        }

        /// <summary>
        /// Reopens the rank dialog for the member on slot k. All three boxes start unchecked, so OK
        /// with no new choice sends nothing.
        /// </summary>
        private static void OpenRank(int k)
        {
            var m = CardMember(k); UiManager ui = UiManager.Instance;
            if (m == null || !ui || !IAmMaster) return;
            SocialUi.Close(ref rank); rank = ui.Open(RankDlg); if (!rank) return;
            rankTarget = m.Name;
            rank.SetText("ID_MYTEAM_MEMBERPOPUP_DESC1", m.Name + "'s current Rank");
            rank.SetText("ID_MYTEAM_MEMBERPOPUP_DESC2", RankNames[Mathf.Clamp(m.Rank, 1, 3)]);
            for (int i = 1; i <= 3; i++)
            {
                var b = rank.Control($"ID_MYTEAM_MEMBERPOPUP_TEAMPOS{i}");
                if (b) { b.SetChecked(false); SocialUi.FixCheck(b); }
            }
        }

        /// <summary>
        /// Sends the new rank. A reply without a crew object keeps the old Mine and only redraws
        /// the page.
        /// </summary>
        public static void SetRank(string name, int r)
        {
            SocialNet.Request("crew.rank", new Dictionary<string, object> { ["name"] = name, ["rank"] = r }, res =>
            {
                if (!MiniJson.B(res, "ok")) { UiPopup.Message(SocialNet.Err(res)); return; }
                Mine = FromJson(MiniJson.O(res, "crew")) ?? Mine; FillPage();
            });
        }

        /// <summary>The Crew Mark dialog, for the Crew Master only.</summary>
        private static void OpenMark()
        {
            // No Crew or no UiManager means nothing opens. Non-masters get a message instead of
            // the dialog.
            var ui = UiManager.Instance; if (Mine == null || !ui) return;
            if (!IAmMaster) { UiPopup.Message(SocialNet.T("10383", "Crew Master only.")); return; }
            SocialUi.Close(ref markDlg);
            markDlg = ui.Open(MarkDlg);
            // The picker starts from the current mark, so pressing OK without changes saves the
            // same value.
            newMark = Mine.Mark;
            FillMark();
        }

        /// <summary>
        /// Shows the current mark and the candidate side by side. The current side may be overlaid
        /// with an uploaded image for this Crew name.
        /// </summary>
        private static void FillMark()
        {
            if (!markDlg || Mine == null) return;
            markDlg.SetText("ID_MYTEAM_MARK_FILENAME", $"Crew mark {newMark} of {Marks}");
            SocialUi.ShowMark(markDlg, "ID_MYTEAM_MARK_BEFORE", Mine.Mark);
            CrewMarkUpload.Show(markDlg, "ID_MYTEAM_MARK_BEFORE", Mine.Name);
            SocialUi.ShowMark(markDlg, "ID_MYTEAM_MARK_AFTER", newMark);
        }

        /// <summary>
        /// Offline, the mark is clamped to 1..Marks, saved, and then the page is reloaded from the
        /// store. Online, the server's reply decides the value.
        /// </summary>
        public static void SetMark(int mark)
        {
            if (!SocialNet.Online)
            {
                var store = SocialStore.Current;
                // If there is no saved Crew, nothing is stored, but Load still runs and redraws.
                if (store.MyCrew != null) { store.MyCrew.Mark = Mathf.Clamp(mark, 1, Marks); store.Save(); }
                Load();
                return;
            }
            SocialNet.Request("crew.mark", new Dictionary<string, object> { ["mark"] = mark }, r =>
            {
                if (!MiniJson.B(r, "ok")) { UiPopup.Message(SocialNet.Err(r)); return; }
                Mine = FromJson(MiniJson.O(r, "crew")) ?? Mine; FillPage();
            });
        }

        /// <summary>Checks the desired Crew name.</summary>
        public static void CheckName()
        {
            // Only a name that passes ValidName is checked. Offline, any valid name counts as
            // available.
            if (!make) return;
            string name = make.GetInput("ID_TC_TEAMMAKE_NAME").Trim();
            if (!ValidName(name, out string err)) { UiPopup.Message(err); return; }
            if (!SocialNet.Online)
            {
                // checkedName holds the exact trimmed text that passed. Make compares against it,
                // so editing the name afterwards requires another check.
                checkedName = name; UiPopup.Message(SocialNet.T("10328", "Available Crew name.")); return;
            }
            SocialNet.Request("crew.check", new Dictionary<string, object> { ["name"] = name }, r =>
            {
                // A refused reply clears checkedName, so an earlier success cannot carry over to a
                // name that later failed.
                if (MiniJson.B(r, "ok")) { checkedName = name; UiPopup.Message(SocialNet.T("10328", "Available Crew name.")); }
                else { checkedName = null; UiPopup.Message(SocialNet.T("10329", "Unavailable Crew name.")); }
            });
        }

        /// <summary>
        /// The checks run in order: agreement box, name checked and still unchanged, mark picked.
        /// The first failure shows its message and stops.
        /// </summary>
        private static void Make()
        {
            if (!make) return;
            string name = make.GetInput("ID_TC_TEAMMAKE_NAME").Trim();
            if (!make.Control("ID_TC_TEAMMAKE_AGREEMENTCHECK").Checked)
            { UiPopup.Message(SocialNet.T("10330", "Please agree to the Crew Terms of Use.")); return; }
            if (checkedName == null || checkedName != name) { UiPopup.Message(SocialNet.T("10331", "Please check the availability of your desired Crew name.")); return; }
            // makeMark is 0 until a mark button is clicked, because OpenMake resets it.
            if (makeMark < 1) { UiPopup.Message(SocialNet.T("10332", "Select a Crew Mark.")); return; }
            // The founding dialog closes and the finish page opens only when Create reports
            // success.
            Create(name, makeMark, ok => { if (ok) { SocialUi.Close(ref make); OpenMade(); } });
        }

        /// <summary>Founding the Crew. Offline it charges the fee and allows one crew.</summary>
        public static void Create(string name, int mark, Action<bool> done)
        {
            // Online, the server enforces the rules, and a refusal shows its error and reports
            // false to done.
            if (SocialNet.Online)
            {
                SocialNet.Request("crew.create", new Dictionary<string, object> { ["name"] = name, ["mark"] = mark }, r =>
                {
                    if (!MiniJson.B(r, "ok")) { UiPopup.Message(SocialNet.Err(r)); done?.Invoke(false); return; }
                    Mine = FromJson(MiniJson.O(r, "crew"));
                    ChatBox.System(SocialNet.T("10813", "You've created %s Crew.", name));
                    done?.Invoke(true);
                });
                return;
            }
            var p = P; string why = null;
            // The offline checks run in order: already in a Crew, no profile or level too low, too
            // little Mito, invalid name. The first one that fails sets why and stops the founding.
            if (Mine != null) why = "You are already in a Crew.";
            else if (p == null || p.Level < CreateLevel) why = SocialNet.T("10314", "To start a new Crew, the Crew Master's level should be level %u or higher.", CreateLevel);
            else if (p.Mito < CreateFee) why = SocialNet.T("10313", "To start a new Crew, a fee of %d Mito is required.", CreateFee);
            else if (!ValidName(name, out var bad)) why = bad;
            if (why != null) { UiPopup.Message(why); done?.Invoke(false); return; }
            // The fee is charged and the profile saved before the Crew is written. The HUD refresh
            // shows the new Mito.
            p.Mito -= CreateFee; p.Save(); GameFlow.Instance?.RefreshHud();
            var store = SocialStore.Current;
            store.MyCrew = new SocialStore.Crew { Name = name, Mark = mark, Created = SocialUi.NowMs };
            // Mine is rebuilt from the saved record through Offline, so it matches what later
            // loads will produce.
            store.Save(); Mine = Offline();
            ChatBox.System(SocialNet.T("10813", "You've created %s Crew.", name));
            done?.Invoke(true);
        }

        // ---- teammakefinish ----------------------------------------------
        private static void OpenMade()
        {
            // Needs a Crew, so it runs after Create has set Mine. The finish page uses the current
            // local date as the founding date.
            var ui = UiManager.Instance; if (!ui || Mine == null) return;
            SocialUi.Close(ref made); made = ui.Open(MadeDlg); if (!made) return;
            made.SetText("ID_TC_TEAMOK_NOTICE1", SocialNet.T("10333", "%s's %s Crew has been", P?.Name ?? "", Mine.Name));
            made.SetText("ID_TC_TEAMOK_NOTICE2", SocialNet.T("10334", "successfully registered"));
            made.SetText("ID_TC_TEAMOK_NOTICE3", SocialNet.T("10335", "with the OMD government."));
            made.SetText("ID_TC_TEAMOK_TEAMMASTER", "Crew Master : " + P?.Name);
            made.SetText("ID_TC_TEAMOK_TEAMNAME", "Crew Name : " + Mine.Name);
            made.SetText("ID_TC_TEAMOK_TEAMLEVEL", "Crew Rank : " + Mine.Grade);
            made.SetText("ID_TC_TEAMOK_TEAMDATE", DateTime.Now.ToString("yyyy.MM.dd"));
        }

        /// <summary>An agreement file into a nui agreement box.</summary>
        private static void AgreementText(UnityNuiView v, string id, string file)
        {
            // Without the box control, nothing is drawn.
            var box = v.Control(id); if (!box) return;
            string text = "";
            // The text is read only through GameFileSystem and decoded as UTF-8. A failed or
            // missing read leaves an empty label, and an exception is logged, not thrown.
            try { if (DriftCityData.Files is GameFileSystem f && f.TryRead(file, out var raw)) text = System.Text.Encoding.UTF8.GetString(raw); }
            catch (Exception e) { Debug.LogWarning("crew terms: " + e.Message); }
            var size = ((RectTransform)box.transform).sizeDelta;
            // The label sits 8 px in from the sides and 6 px from the top, and is shrunk by twice
            // each margin so it fits inside the box.
            var t = MissionUi.Label(box.transform, new Vector2(8f, -6f), new Vector2(size.x - 16f, size.y - 12f),
                12, new Color(0.15f, 0.12f, 0.08f));
            // Text longer than the box is cut off. Carriage returns are removed so CRLF files do
            // not show stray breaks.
            t.verticalOverflow = VerticalWrapMode.Truncate;
            t.text = text.Replace("\r", "");
        }

        // ---- teammakecancel ----------------------------------------------
        private static void OpenDestroy()
        {
            // Opens the delete dialog, or the cancel-deletion dialog if the Crew's State is "C".
            var ui = UiManager.Instance; if (!ui || Mine == null) return;
            SocialUi.Close(ref destroy);
            // In pending deletion the cancel dialog is used, and its controls are addressed with
            // the CANCEL prefix.
            bool pend = Mine.State == "C";
            destroy = ui.Open(pend ? PendingDlg : DestroyDlg); if (!destroy) return;
            // Both variants keep their strings under a different prefix.
            string p = pend ? "ID_TC_TEAMDESTROYCANCEL_" : "ID_TC_TEAMDESTROY_";
            destroy.SetText(p + "TITLE_TEAMNAME", SocialNet.T("10559", "Crew Name"));
            destroy.SetText(p + "TITLE_MEMBERCOUNT", SocialNet.T("10560", "Number of Crew Members"));
            destroy.SetText(p + "TITLE_OWNCHANNEL", SocialNet.T("10561", "Crew Ownership"));
            destroy.SetText(p + "TITLE_TEAMPOINT", SocialNet.T("10562", "Crew Points"));
            destroy.SetText(p + "TITLE_TEAMLEVEL", SocialNet.T("10563", "Crew Rank"));
            destroy.SetText(p + "TITLE_TEAMRECORD", SocialNet.T("10564", "Crew Winning Ratio"));
            destroy.SetText(p + "TEAMNAME", Mine.Name);
            destroy.SetText(p + "MEMBERCOUNT", Mine.Members.Count.ToString());
            destroy.SetText(p + "OWNCHANNEL", Mine.Channels.Count == 0 ? "-" : string.Join(", ", Mine.Channels));
            destroy.SetText(p + "TEAMPOINT", Mine.Points.ToString("N0"));
            destroy.SetText(p + "TEAMLEVEL", Mine.Grade);
            destroy.SetText(p + "TEAMRECORD", SocialNet.T("10340", "%d total channel captures", Mine.Captures));
            // The ladder rows are hidden in both variants.
            foreach (var l in new[] { "TEAMLADDERGRADE", "TEAMLADDERRANK", "TEAMLADDERGRADE_BASE", "TEAMLADDERRANK_BASE", "TEAMLADDERGRADE_POINT", "TEAMLADDERRANK_POINT", "TEAMLADDERGRADE_TITLE", "TEAMLADDERRANK_TITLE" })
                destroy.SetVisible(p + l, false);
            if (pend)
            {
                // The time left is measured from now to CloseAt, and both numbers are floored at
                // zero. Example: 2 days 5 hours before CloseAt shows 2 and 5. Past CloseAt shows 0
                // and 0.
                var close = DateTimeOffset.FromUnixTimeMilliseconds(Mine.CloseAt).ToLocalTime();
                var left = close - DateTimeOffset.Now;
                destroy.SetText("ID_TC_TEAMDESTROYCANCEL_WARNING", SocialNet.T("10317", "You can cancel the Crew delete request within 7 days of deletion."));
                destroy.SetText("ID_TC_TEAMDESTROYCANCEL_TEXT1", SocialNet.T("10341", "%s Crew is applying for deletion", Mine.Name));
                destroy.SetText("ID_TC_TEAMDESTROYCANCEL_TEXT2", SocialNet.T("10740", "Crew Closing Time is %04d/%02d/%02d %02d o'clock,",
                    close.Year, close.Month, close.Day, close.Hour));
                destroy.SetText("ID_TC_TEAMDESTROYCANCEL_TEXT3", SocialNet.T("10821", "%s Crew is being deleted. The Crew will be deleted after %d day(s) and %d hour(s). ", Mine.Name, Math.Max(0, left.Days), Math.Max(0, left.Hours)));
                destroy.SetText("ID_TC_TEAMDESTROYCANCEL_TEXT4", SocialNet.T("10742", "During the Crew Closing Time, you can cancel the request."));
            }
            else
            {
                destroy.SetText("ID_TC_TEAMDESTROY_STATIC_WARNING", SocialNet.T("10316", "Before deleting your Crew, please take some time to reconsider."));
                destroy.SetText("ID_TC_TEAMDESTROY_STATIC_AGREE", "I agree to the terms.");
                AgreementText(destroy, "ID_TC_TEAMDESTROY_AGREEMENT", "aggrement_teamdestroy.txt");
                // The agreement box starts unchecked each time, so the OK handler always needs a
                // fresh tick.
                destroy.Control("ID_TC_TEAMDESTROY_AGREEMENTCHECK")?.SetChecked(false);
                var check = destroy.Control("ID_TC_TEAMDESTROY_AGREEMENTCHECK");
                if (check) SocialUi.FixCheck(check);
            }
        }

        /// <summary>
        /// With cancel false it starts a deletion, and with cancel true it withdraws one. Offline
        /// it changes the saved Crew, and Offline() removes the Crew once CloseAt has passed.
        /// </summary>
        public static void Disband(bool cancel)
        {
            if (!SocialNet.Online)
            {
                var s = SocialStore.Current; if (s.MyCrew == null) return;
                s.MyCrew.State = cancel ? "A" : "C";
                // The deadline is seven days ahead: 7 * 24 * 3600 * 1000 = 604800000 ms.
                // Cancelling resets it to 0.
                s.MyCrew.CloseAt = cancel ? 0 : SocialUi.NowMs + 7L * 24 * 3600 * 1000;
                // Announce saves nothing. It closes the dialog and reloads, so the page shows the
                // new state.
                s.Save(); Announce(cancel ? SocialNet.T("10815", "%s Crew's Crew Leader has canceled the request to delete the Crew.", s.MyCrew.Name)
                    : SocialNet.T("10814", "%s Crew's Crew Leader has requested to delete the Crew.", s.MyCrew.Name));
                return;
            }
            SocialNet.Request(cancel ? "crew.cancelDisband" : "crew.disband", null, r =>
            {
                if (!MiniJson.B(r, "ok")) { UiPopup.Message(SocialNet.Err(r)); return; }
                // If the reply has no crew object, the old Mine is kept until the reload that
                // Announce starts.
                Mine = FromJson(MiniJson.O(r, "crew")) ?? Mine;
                Announce(cancel ? "The request to delete the Crew was cancelled." : "Your Crew will be deleted in 7 days unless you cancel.");
            });
        }

        /// <summary>
        /// Closes whichever delete dialog is open, posts the chat line, and refetches the Crew.
        /// </summary>
        internal static void Announce(string chat)
        {
            SocialUi.Close(ref destroy);
            ChatBox.System(chat); Load();
        }

        /// <summary>Joining another driver's Crew needs the server: there is no other Crew's roster on a
        /// single-player machine. A refusal says so.</summary>
        public static void RequestJoin(string name)
        {
            // Blank names are ignored without a message.
            if (string.IsNullOrWhiteSpace(name)) return;
            if (!SocialNet.Online)
            { UiPopup.Message("Joining another driver's crew needs the online server."); return; }
            SocialNet.Request("crew.request", new Dictionary<string, object> { ["name"] = name }, r =>
            {
                // The chat line uses the crew name from the reply, and falls back to the name that
                // was asked for.
                if (MiniJson.B(r, "ok")) ChatBox.System(SocialNet.T("10163", "You have requested to join %s Crew.", MiniJson.S(r, "crew", name)));
                else UiPopup.Message(SocialNet.Err(r));
            });
        }

        /// <summary>Push traffic Teams owns.</summary>
        public static void OnPush(string t, Dictionary<string, object> m)
        {
            // Lobby, turn, item and cheer traffic belongs to channel battles and is passed on
            // unchanged.
            if (t == "crew.lobby" || t == "crew.turn" || t == "crew.items" || t == "crew.cheer") { ChannelBattle.OnPush(t, m); return; }
            if (t == "crew.request")
            {
                var from = MiniJson.S(m, "from");
                // The master is asked about each join request. Any button other than Yes sends
                // accept false. A reload follows only a successful answer.
                UiPopup.Show(SocialNet.T("10020", "Do you approve %s to join your crew?", from), b =>
                    SocialNet.Request("crew.answer", new Dictionary<string, object> { ["name"] = from, ["accept"] = b == "ID_POPUP_YES" }, r =>
                    {
                        if (!MiniJson.B(r, "ok")) { UiPopup.Message(SocialNet.Err(r)); return; }
                        Load();
                    }), "ID_POPUP_YES", "ID_POPUP_NO");
                return;
            }
            // All other push types apart from crew.notice are ignored.
            if (t != "crew.notice") return;
            var crewName = MiniJson.S(m, "crew"); var who = MiniJson.S(m, "name");
            // me chooses between the second-person and third-person wording for joined, left and
            // kicked.
            bool me = who == P?.Name;
            // Types not listed give null, so no chat line is written for them.
            string chat = MiniJson.S(m, "type") switch
            {
                "joined" => me ? SocialNet.T("10016", "You have joined %s's crew.", crewName) : SocialNet.T("10817", "%s has joined the %s Crew.", who, crewName),
                "denied" => SocialNet.T("10017", "Your request to join %s's crew has been denied.", crewName),
                "left" => me ? SocialNet.T("10018", "You have left %s's crew.", crewName) : SocialNet.T("10818", "%s has left the %s Crew.", who, crewName),
                "kicked" => me ? SocialNet.T("10023", "You have been kicked from %s's crew. ", crewName) : SocialNet.T("10819", "%s has been kicked from the %s Crew.", who, crewName),
                "leader" => SocialNet.T("10820", "%s has been chosen as the new Crew Leader of the %s Crew.", who, crewName),
                "promoted" => MiniJson.I(m, "rank") == 2
                    ? SocialNet.T("10838", "%s has been promoted to First Class.", who)
                    : MiniJson.I(m, "rank") == 3
                        ? SocialNet.T("10839", "%s has been promoted to Second Class.", who)
                        : who + " is now " + MiniJson.S(m, "rankName") + " of the " + crewName + " Crew.",
                "renamed" => SocialNet.T("11305", "%s has changed the team name to %s.", who, crewName),
                "deleteRequested" => SocialNet.T("10814", "%s Crew's Crew Leader has requested to delete the Crew.", crewName),
                "deleteCancelled" => SocialNet.T("10815", "%s Crew's Crew Leader has canceled the request to delete the Crew.", crewName),
                "deleted" => SocialNet.T("10816", "%s Crew has been deleted.", crewName),
                "login" => SocialNet.T("11413", "[Team] %s has logged on.", who),
                "battle" => MiniJson.B(m, "forfeit")
                    ? MiniJson.S(m, "defender") + " Crew left " + MiniJson.S(m, "label") + " empty and lost its ownership."
                    : TeamBattle.NoticeLine(m),
                "captured" => SocialNet.T("10376", "Obtained Channel %d Ownership!",
                    ChannelBattle.Channels.FirstOrDefault(x => x.Key == MiniJson.S(m, "channel"))?.Number ?? 0)
                    + " (" + crewName + ", " + MiniJson.S(m, "label") + ")",
                _ => null,
            };
            // Crew notices go to the "team" chat tab.
            if (!string.IsNullOrEmpty(chat)) ChatBox.Ensure()?.Add("team", "", chat);
            // Login and battle notices do not change the roster, so only the other types trigger a
            // reload.
            if (MiniJson.S(m, "type") != "login" && MiniJson.S(m, "type") != "battle") Load();
            // Battle results and captures change channel ownership, so the channel data is
            // reloaded too.
            if (MiniJson.S(m, "type") == "battle" || MiniJson.S(m, "type") == "captured") ChannelBattle.Load();
        }

        // ---- establish / create -------------------------------------------
        public static void OpenCenter()
        {
            // Opens the Crew Space fresh and fills its channel part first. The Crew is loaded
            // afterwards.
            var ui = UiManager.Instance; if (!ui) return;
            Hook();
            SocialUi.Close(ref center);
            center = ui.Open(CenterDlg);
            if (!center) return;
            ChannelBattle.FillCenter(center);
            // The make/destroy button depends on the Crew, so it is settled after the load.
            Load(() => { if (center) center.SetEnabled("ID_TC_MAIN_TEAMMAKEDESTROY", Mine == null || IAmMaster); });
        }

        /// <summary>
        /// With no Crew it opens founding. The master gets the delete dialog, and other members get
        /// a refusal while the Crew Space stays open.
        /// </summary>
        private static void MakeOrDestroy()
        {
            if (Mine == null) { SocialUi.Close(ref center); OpenMake(); }
            else if (!IAmMaster) UiPopup.Message(SocialNet.T("10383", "Crew Master only."));
            else { SocialUi.Close(ref center); OpenDestroy(); }
        }

        /// <summary>
        /// The mark picked in the founding dialog. 0 means none is picked yet, and Make refuses
        /// until this changes.
        /// </summary>
        private static int makeMark = 0;
        /// <summary>
        /// The last name that passed CheckName, or null. Make requires it to equal the current
        /// input.
        /// </summary>
        private static string checkedName;

        public static UnityNuiView PageView => page;
        public static UnityNuiView CenterView => center;
        public static UnityNuiView MakeView => make;
        public static UnityNuiView MadeView => made;
        public static UnityNuiView DestroyView => destroy;
        /// <summary>
        /// A Crew rank of 1 marks the master.
        /// </summary>
        public static bool IAmMaster => Mine != null && Mine.MyRank == 1;

        /// <summary>
        /// Each opening resets the picked mark and the checked name, so both must be done again in
        /// every founding session.
        /// </summary>
        public static void OpenMake()
        {
            var ui = UiManager.Instance; if (!ui) return;
            Hook();
            SocialUi.Close(ref make);
            make = ui.Open(MakeDlg); if (!make) return;
            makeMark = 0; checkedName = null;
            // The web-address fields of the founding dialog are hidden, as is the cover panel.
            foreach (var l in new[] { "ID_TC_TEAMMAKE_STATIC_TEAMURL", "ID_TC_TEAMMAKE_URL", "ID_TC_TEAMMAKE_URLCHECK", "ID_TC_TEAMMAKE_URL_PREFIX" })
                make.SetVisible(l, false);
            make.SetVisible("ID_TC_TEAMMAKE_COVER", false);
            AgreementText(make, "ID_TC_TEAMMAKE_AGREEMENT", "aggrement_teammake.txt");
            make.SetText("ID_TC_TEAMMAKE_STATIC_AGREE", "I agree to the terms.");
            make.SetText("ID_TC_TEAMMAKE_LIMIT_MITO", SocialNet.T("10313", "To start a new Crew, a fee of %d Mito is required.", CreateFee));
            make.SetText("ID_TC_TEAMMAKE_LIMIT_LEVEL", SocialNet.T("10314", "To start a new Crew, the Crew Master's level should be level %u or higher.", CreateLevel));
            make.SetText("ID_TC_TEAMMAKE_STATIC_TEAMMAKE", SocialNet.T("10311", "Enter the desired Crew name, then click the \"Check Availability\" button."));
            make.SetText("ID_TC_TEAMMAKE_STATIC_TEAMMARK", SocialNet.T("10312", "Select a Crew Mark.  You can change your Crew Mark by clicking on the \"My Crew\" button."));
            make.Control("ID_TC_TEAMMAKE_AGREEMENTCHECK")?.SetChecked(false);
            // Every control whose Data.Type is 3 goes through SocialUi.FixCheck, the same call
            // used on the agreement and rank check boxes.
            foreach (var ck in make.Controls) if (ck.Data.Type == 3) SocialUi.FixCheck(ck);
            FillMake();
        }

        /// <summary>
        /// Shows the player's Mito and level against CreateFee and CreateLevel. A missing profile
        /// counts as 0 Mito and level 1, so both show as impossible.
        /// </summary>
        private static void FillMake()
        {
            if (!make) return;
            var p = P; long mito = p?.Mito ?? 0; int lv = p?.Level ?? 1;
            make.SetText("ID_TC_TEAMMAKE_MYMITO", $"My Mito : {mito:N0}  Mito");
            make.SetText("ID_TC_TEAMMAKE_MYLEVEL", $"My level : {lv}");
            make.SetText("ID_TC_TEAMMAKE_MITOCOND", mito >= CreateFee ? SocialNet.T("10624", "(OK)") : SocialNet.T("10625", "(Impossible)"));
            make.SetText("ID_TC_TEAMMAKE_LEVELCOND", lv >= CreateLevel ? SocialNet.T("10624", "(OK)") : SocialNet.T("10625", "(Impossible)"));
            // Only the picked mark is checked. With makeMark 0, all ten are cleared.
            for (int i = 1; i <= Marks; i++)
                make.Control($"ID_TC_TEAMMAKE_MARK{i}")?.SetChecked(i == makeMark);
        }

        /// <summary>
        /// The checks run in order: empty name, length outside 4..12, any character other than an
        /// ASCII letter, digit, '-' or '_', and finally NameFilter. Example: "ab" fails on length,
        /// and "Drift Kings" fails on the space.
        /// </summary>
        private static bool ValidName(string name, out string error)
        {
            error = null;
            if (string.IsNullOrEmpty(name)) error = SocialNet.T("10601", "Enter the desired Crew name.");
            else if (name.Length < 4 || name.Length > 12) error = SocialNet.T("10602", "Use 4 to 12 characters.");
            else if (!name.All(ch => ch < 128 && (char.IsLetterOrDigit(ch) || ch == '-' || ch == '_'))) error = SocialNet.T("10603", "Use letters, digits, - or _ only.");
            else { var violation = NameFilter.CheckCrewName(name); if (violation != null) error = NameFilter.Text(violation); }
            return error == null;
        }

        /// <summary>
        /// Clears the Crew, search, sort and page state, and closes every Crew dialog. hooked is
        /// left alone, so the handlers stay registered on the same UiManager.
        /// </summary>
        public static void ResetAll()
        {
            Mine = null; search = "";
            manage = sortDesc = sortByName = false;
            cardPage = 0;
            SocialUi.Close(ref page);
            SocialUi.Close(ref center);
            SocialUi.Close(ref make);
            SocialUi.Close(ref made);
            SocialUi.Close(ref destroy);
            SocialUi.Close(ref rank);
            SocialUi.Close(ref markDlg);
        }
    }
}
