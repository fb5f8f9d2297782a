/*
 * Drives three social windows: the friend list, a note box that shows either the inbox or the
 * saved box, and the note read window. Each public opener calls Hook before opening its dialog,
 * and Hook registers every button handler once per UiManager. The class keeps static state for
 * each window: tab, rows and selected for the list; savedBox, page and ticked for the box; reading
 * for the read window. Data comes from Friends, Teams, Mail, an online request or SocialStore.
 * Loads that finish later call back into Fill or FillBox, and those callbacks first check that the
 * window is still open and on the same tab. After a change is sent, Later waits 0.3 s before the
 * view refreshes.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using DriftCity.Game;
using DriftCity.UI;
using UnityEngine;
using UnityEngine.UI;

namespace DriftCity.Social
{
    /// <summary>
    /// The messenger. One instance drives the friend list window, the note boxes
    /// (inbox and saved box) and the note read window.
    /// </summary>
    public static class BasicBarSocial
    {
        /// <summary>
        /// Dialog ids passed to UiManager.Open, one for each window.
        /// </summary>
        public const int ListDlg = 2930000;
        public const int ReadDlg = 2950000;
        public const int InboxDlg = 2960000;
        public const int SavedDlg = 2970000;
        /// <summary>
        /// FillBox and the checkbox handlers index Nth with 0..Rows-1, so Rows must not exceed the
        /// ten entries of Nth.
        /// </summary>
        public const int Rows = 10;                  // rows per note box page

        /// <summary>
        /// Each view is tested with !, so a window that is closed or was never opened counts as
        /// absent, and every handler that uses one returns early.
        /// </summary>
        static NuiView list, box, read;
        static NuiListBox lb;
        /// <summary>
        /// The UiManager whose handlers are already registered; Hook compares against it to avoid
        /// registering twice.
        /// </summary>
        static UiManager hooked;
        /// <summary>
        /// Index i matches tab number i (0 friends, 1 crew, 2 online, 3 block list), and the
        /// entries are spliced into control names.
        /// </summary>
        static readonly string[] Tabs = { "FRIENDLIST", "RACINGTEAMLIST", "USERLIST", "BLACKLIST" };
        /// <summary>
        /// Name suffixes of the ten row checkboxes, as in ID_MYFRIEND_MSGBOX_CB3RD.
        /// </summary>
        static readonly string[] Nth = { "1ST", "2ND", "3RD", "4TH", "5TH", "6TH", "7TH", "8TH", "9TH", "10TH" };

        public static NuiView ListView => list;
        public static NuiView BoxView => box;
        public static NuiView ReadView => read;

        // ---------------- the list ----------------

        static int tab;
        /// <summary>
        /// Index into rows, or -1 when nothing is selected.
        /// </summary>
        static int selected = -1;

        const string L = "ID_MYFRIEND_LIST_";        // the friend list
        const string B = "ID_MYFRIEND_MSGBOX_";      // the inbox
        const string S = "ID_MYFRIEND_SAVE_MSGBOX_"; // the saved box

        public static int Tab => tab;

        /// <summary>
        /// One line of the friend list, whichever tab filled it.
        /// </summary>
        public sealed class Row
        {
            public string Name = "", Crew = "", Location = "";
            public int Grade;            // V-grade
            public bool Online;
        }
        static readonly List<Row> rows = new List<Row>();
        public static IReadOnlyList<Row> Rows_ => rows;

        /// <summary>
        /// The list dialog is opened only if it is not already open. A fresh list box wrapper is
        /// built on every call and then filled by ShowTab.
        /// </summary>
        public static void OpenFriends(int startTab = 0)
        {
            var ui = UiManager.Instance;
            if (!ui) return;
            Hook(ui);
            if (!list) list = ui.Open(ListDlg);
            if (!list) return;
            // The tab key buttons are hidden, and only the TAB_BTN controls switch tabs.
            foreach (var n in Tabs) list.SetVisible(L + "TABKEY_BTN_" + n, false);
            lb = new NuiListBox(list.Control("ID_MYFRIEND_LIST_LB"), 12, 20f);
            lb.Selected += i => selected = i;
            // Activating a row selects it and opens a whisper to that name.
            lb.Activated += i => { selected = i; Whisper(); };
            ShowTab(startTab);
        }

        /// <summary>Inbox or saved box.</summary>
        public static void OpenInbox(bool saved = false)
        {
            var ui = UiManager.Instance;
            if (!ui) return;
            Hook(ui);
            // Any open box is closed first, so box holds at most one note box, inbox or saved.
            SocialUi.Close(ref box);
            savedBox = saved;
            box = ui.Open(saved ? SavedDlg : InboxDlg);
            if (!box) return;
            // Page and ticks are reset because the ticked note ids belong to the box that was open
            // before.
            page = 0;
            ticked.Clear();
            // FillBox runs at once with whatever Mail already holds, and again as the Load
            // callback once fresh notes arrive.
            Mail.Load(FillBox);
            FillBox();
        }

        /// <summary>
        /// Close all social windows.
        /// </summary>
        public static void CloseAll()
        {
            // Clearing reading makes the REPLY and DELETE handlers do nothing until another note
            // is opened.
            SocialUi.Close(ref read);
            SocialUi.Close(ref box);
            SocialUi.Close(ref list);
            reading = null;
        }

        static void Hook(UiManager ui)
        {
            // Every opener calls Hook, and this guard keeps the handlers from being registered
            // again for the same UiManager.
            if (hooked == ui) return;
            hooked = ui;

            // ------- the list -------
            ui.On(L + "CLOSE", _ => SocialUi.Close(ref list));
            for (int i = 0; i < Tabs.Length; i++)
            {
                // A per-iteration copy, so each tab button's lambda keeps its own index instead of
                // the shared loop variable.
                int k = i;
                ui.On(L + "TAB_BTN_" + Tabs[i], _ => ShowTab(k));
            }
            ui.On(L + "REFRESH", _ => ShowTab(tab));
            ui.On(L + "WHISPER", _ => Whisper());
            ui.On(L + "PARTY", _ =>
            {
                var r = SelectedRow;
                if (r == null) { UiPopup.Message(SocialNet.T("10467", "No friend selected."), null); return; }
                PartyWindow.Invite(r.Name);
            });
            // On the block tab this prompts for a name to block. On the crew or online tab with a
            // row selected, it adds that row's name as a friend. Otherwise it prompts for a
            // friend's name. For example, tab 2 with a selected row calls Friends.Add(r.Name) with
            // no prompt.
            ui.On(L + "FRIEND_ADD", _ =>
            {
                var r = SelectedRow;
                if (tab == 3) Friends.Prompt(SocialNet.T("11179", "Block"), n =>
                {
                    // The name is trimmed, and blank input is ignored; the tab reloads after the
                    // Later delay.
                    if (!string.IsNullOrWhiteSpace(n)) { Friends.Block(n.Trim()); Later(() => ShowTab(tab)); }
                }, "");
                else if (r != null && tab != 0) { Friends.Add(r.Name); Later(() => ShowTab(tab)); }
                else Friends.Prompt(SocialNet.T("10203", "Add Friend"), n =>
                {
                    if (!string.IsNullOrWhiteSpace(n)) { Friends.Add(n.Trim()); Later(() => ShowTab(tab)); }
                }, "");
            });
            // Removal acts only on tab 3 (unblock) and tab 0 (unfriend), after a YES answer. On
            // tabs 1 and 2 a selected row leads to nothing.
            ui.On(L + "FRIEND_REMOVE", _ =>
            {
                var r = SelectedRow;
                if (r == null) { UiPopup.Message(SocialNet.T("10537", "No friend selected."), null); return; }
                if (tab == 3) UiPopup.Show(SocialNet.T("11180", "Remove %s from the block list?", r.Name),
                    id => { if (id == "ID_POPUP_YES") { Friends.Unblock(r.Name); Later(() => ShowTab(tab)); } },
                    "ID_POPUP_YES", "ID_POPUP_NO");
                else if (tab == 0) UiPopup.Show(SocialNet.T("11192", "Remove %s from the friend list?", r.Name),
                    id => { if (id == "ID_POPUP_YES") { Friends.Remove(r.Name); Later(() => ShowTab(tab)); } },
                    "ID_POPUP_YES", "ID_POPUP_NO");
            });

            // ------- the inbox and the saved box -------
            foreach (var pre in new[] { B, S })
            {
                // The same handlers are bound under both the inbox and the saved-box prefix, and
                // closing the box also closes the read window.
                ui.On(pre + "CLOSE", _ => { SocialUi.Close(ref read); SocialUi.Close(ref box); });
                ui.On(pre + "BTN_SEND", _ => Mail.Compose(""));
                ui.On(pre + "PAGE_LEFT", _ => { page = Mathf.Max(0, page - 1); FillBox(); });
                // With 23 notes Pages is 3, so page stops at 2.
                ui.On(pre + "PAGE_RIGHT", _ => { page = Mathf.Min(Pages - 1, page + 1); FillBox(); });
                ui.On(pre + "DELETE", _ => DeleteTicked());
                ui.On(pre + "CB_ALL", v =>
                {
                    // The checkbox state is read from the view that raised the event. Ticking it
                    // marks every note on the current page only, while unticking it clears the
                    // ticks on all pages.
                    bool on = v.Control(pre + "CB_ALL")?.Checked ?? false;
                    ticked.Clear();
                    if (on) foreach (var n in PageNotes) ticked.Add(n.Id);
                    FillBox();
                });
                for (int i = 0; i < Rows; i++)
                {
                    int k = i;
                    ui.On(pre + "CB" + Nth[i], v =>
                    {
                        var n = NoteAt(k);
                        if (n == null) return;
                        // Remove returns false when the id was not ticked, so one click toggles
                        // the note.
                        if (!ticked.Remove(n.Id)) ticked.Add(n.Id);
                        FillBox();
                    });
                }
            }
            ui.On(B + "SAVE", _ => SaveTicked());
            ui.On(S + "BTN", _ => OpenInbox(true));
            ui.On(B + "BTN", _ => OpenInbox(false));
            // These events use the box prefix without its trailing underscore and open a note
            // rather than acting on the rows.
            ui.On(B.TrimEnd('_'), _ => OpenTicked());
            ui.On(S.TrimEnd('_'), _ => OpenTicked());

            ui.On("ID_MYFRIEND_MSGREAD_REPLY", _ =>
            {
                // Only notes of Type 0 can be answered, and OpenNote also disables the button for
                // other types.
                if (reading != null && reading.Type == 0) Mail.Compose(reading.Sender);
            });
            ui.On("ID_MYFRIEND_MSGREAD_DELETE", _ =>
            {
                if (reading != null)
                {
                    // The id is kept before reading is cleared, so the delete still knows which
                    // note to remove.
                    int id = reading.Id;
                    SocialUi.Close(ref read); reading = null;
                    Mail.Delete(new[] { id });
                    Later(FillBox);
                }
            });
        }

        /// <summary>
        /// Run action after a real-time delay. Falls back to immediate execution
        /// when GameFlow is not available.
        /// </summary>
        static void Later(Action a)
        {
            // Without GameFlow there is no coroutine host, so the action runs immediately with no
            // delay.
            if (GameFlow.Instance) GameFlow.Instance.StartCoroutine(After(a));
            else a();
        }
        static IEnumerator After(Action a)
        {
            // Real time is used, so the delay still passes when Time.timeScale is zero.
            yield return new WaitForSecondsRealtime(0.3f);
            a();
        }

        /// <summary>
        /// Returns null whenever the index is out of range, for example after a refill leaves fewer
        /// rows.
        /// </summary>
        static Row SelectedRow => selected >= 0 && selected < rows.Count ? rows[selected] : null;

        public static void ShowTab(int t)
        {
            if (!list) return;
            // Out-of-range tabs are clamped, so ShowTab(7) shows the block list.
            tab = Mathf.Clamp(t, 0, 3);
            selected = -1;          // rows are about to change; the old index would point at nothing
            for (int i = 0; i < Tabs.Length; i++)
            {
                var btn = list.Control(L + "TAB_BTN_" + Tabs[i]);
                if (btn) btn.Selected = i == tab;
                // Each tab's column headers are visible only on that tab.
                foreach (var c in new[] { "BASE1ST", "BASE2ND", "BASE3RD", "CARGRADE", "NAME", "RACINGTEAMNAME", "LOCATION" })
                    list.SetVisible(L + Tabs[i] + "_" + c, i == tab);
            }
            list.SetText(L + "FRIEND_INFOTEXT",
                tab == 3 ? SocialNet.T("11179", "Block list") : tab == 2 ? "Drivers online" : tab == 1 ? "Crew members" : "Friends");
            switch (tab)
            {
                // The cached list is shown now and replaced when Load finishes, as long as the
                // list is still open on the same tab.
                case 0: Friends.Load(() => { if (list && tab == 0) Fill(Friends.List.Select(FromFriend)); }); Fill(Friends.List.Select(FromFriend)); break;
                case 3: Friends.Load(() => { if (list && tab == 3) Fill(Friends.Blocked.Select(FromFriend)); }); Fill(Friends.Blocked.Select(FromFriend)); break;
                case 1:
                {
                    var c = Teams.Mine;
                    // The grade is level / 10 with a minimum of 1, so level 35 gives V3 and level
                    // 5 gives V1.
                    Fill(c == null ? Enumerable.Empty<Row>() : c.Members.Select(m => new Row
                    {
                        Name = m.Name, Crew = c.Name, Grade = Mathf.Max(1, m.Level / 10),
                        Location = m.Online ? (string.IsNullOrEmpty(m.Location) ? "Online" : m.Location)
                                            : SocialNet.T("10504", "Offline"), Online = m.Online
                    }));
                    break;
                }
                default:
                    // The online tab asks the session for its player list. A reply that arrives
                    // after the tab changed or the window closed is dropped.
                    if (Net.OnlineSession.Active)
                        Net.OnlineSession.Instance.Net.Request("online", null, r =>
                        {
                            if (!list || tab != 2) return;
                            // A missing players array gives an empty list, and the player's own
                            // name is left out; channel falls back to "-".
                            Fill((Net.MiniJson.L(r, "players") ?? new List<object>()).OfType<Dictionary<string, object>>()
                                .Where(o => Net.MiniJson.S(o, "name") != PlayerProfile.Current?.Name)
                                .Select(o => new Row
                                {
                                    Name = Net.MiniJson.S(o, "name"), Grade = Mathf.Max(1, Net.MiniJson.I(o, "level") / 10),
                                    Location = Net.MiniJson.S(o, "channel", "-"), Online = true
                                }));
                        });
                    else
                        // single player: fold the AI drivers into the online tab
                        Fill(SocialStore.AiDrivers.Select(n =>
                        {
                            // Only city, channel and rank are used from the AI info tuple.
                            var (_, city, channel, rank, _) = SocialStore.AiInfo(n);
                            return new Row { Name = n, Grade = rank, Location = string.Format("{0} {1}", SocialUi.CityName(city), channel), Online = true };
                        }));
                    break;
            }
        }

        static Row FromFriend(Friends.Entry e) => new Row
        {
            Name = e.Name, Crew = e.Crew, Grade = Mathf.Max(1, e.Level / 10),
            Location = e.Online ? e.Location : SocialNet.T("10504", "Offline"), Online = e.Online
        };

        static void Whisper()
        {
            var r = SelectedRow;
            if (r == null) { UiPopup.Message(SocialNet.T("10467", "No friend selected."), null); return; }
            SocialChat.Whisper(r.Name);
        }

        /// <summary>
        /// Sets the index directly and moves the list box highlight to match.
        /// </summary>
        public static void Select(int i) { selected = i; lb?.Select(i, false); }

        internal static void Fill(IEnumerable<Row> rs)
        {
            rows.Clear();
            rows.AddRange(rs);
            // The first column is the grade, left-aligned in three characters ("V3  name"). The
            // second is the crew, or "-" when there is none, followed by the location.
            lb?.SetRows(rows.Select(r => ($"V{Mathf.Max(1, r.Grade),-3} {r.Name}", (string.IsNullOrEmpty(r.Crew) ? "-" : r.Crew) + "   " + r.Location)).ToList(),
                        -1);
            // The list box highlights its first row after a fill; that row is the one selected.
            selected = rows.Count > 0 ? 0 : -1;
        }

        static List<Mail.Note> Notes => savedBox ? Mail.Saved : Mail.Inbox;
        /// <summary>
        /// Rounds up and never returns less than one: 0 or 10 notes give 1 page, and 11 give 2.
        /// </summary>
        static int Pages => Math.Max(1, (Notes.Count + Rows - 1) / Rows);
        static IEnumerable<Mail.Note> PageNotes => Notes.Skip(page * Rows).Take(Rows);
        /// <summary>
        /// Returns null beyond the end of the list; with 14 notes, page 1 row 5 is index 15 and
        /// gives null.
        /// </summary>
        static Mail.Note NoteAt(int row) { int i = page * Rows + row; return i < Notes.Count && i >= 0 ? Notes[i] : null; }

        public static IReadOnlyCollection<int> Ticked => ticked;
        public static bool SavedBox => savedBox;
        public static Mail.Note Reading => reading;

        /// <summary>Fill the note box rows: the sender, the date, and the start of the body.</summary>
        static void FillBox()
        {
            if (!box) return;
            string pre = savedBox ? S : B;    // the saved box reuses the inbox layout under its own names
            // The page is re-clamped because deleting or saving can shrink the list under the
            // current page.
            page = Mathf.Clamp(page, 0, Pages - 1);
            box.SetText(pre + "PAGE_TEXT", $"{page + 1} / {Pages}");
            for (int i = 0; i < Rows; i++)
            {
                var n = NoteAt(i);
                var cb = box.Control(pre + "CB" + Nth[i]);
                if (cb)
                {
                    // Rows with no note are hidden rather than left blank.
                    cb.gameObject.SetActive(n != null);
                    cb.SetChecked(n != null && ticked.Contains(n.Id));
                    RowText(cb, n);
                }
                // a note not yet read marks its row with the unread / attachment banner
                box.SetVisible($"ID_MYFRIEND_MSGBOX_NEW_{i + 1:00}", !savedBox && n != null && n.Status == "N");
                box.SetVisible($"ID_MYFRIEND_MSGBOX_NEW2_{i + 1:00}", !savedBox && n != null && n.Status == "N" && n.HasItem);
            }
        }

        /// <summary>Sender, date, and a bit of the body, in black.</summary>
        static void RowText(NuiControlView cb, Mail.Note n)
        {
            // The label is created once under each checkbox and reused on every later fill.
            var t = cb.transform.Find("row text");
            Text tx;
            if (!t)
            {
                var r = NuiView.NewRect("row text", cb.transform);
                r.anchoredPosition = new Vector2(26, 0);
                r.sizeDelta = new Vector2(330, ((RectTransform)cb.transform).sizeDelta.y);
                tx = r.gameObject.AddComponent<Text>();
                tx.font = UiAssets.Font("Trebuchet MS 12", out _, out _);
                tx.fontSize = 12;
                tx.alignment = TextAnchor.MiddleLeft;
                tx.color = Color.black;
                tx.raycastTarget = false;
                tx.horizontalOverflow = HorizontalWrapMode.Overflow;
            }
            else tx = t.GetComponent<Text>();
            if (!tx) return;
            if (n == null) { tx.text = ""; return; }
            string body = (n.Content ?? "").Replace("\n", " ");
            // Newlines become spaces, and more than 24 characters are cut to 24 followed by "...".
            if (body.Length > 24) body = body.Substring(0, 24) + "...";
            tx.text = $"{n.Sender,-14} {SocialUi.Date(n.SentAt)}  {body}";
        }

        /// <summary>Open the ticked note, or the first one on the page.</summary>
        static void OpenTicked()
        {
            // Looks for the first ticked note in list order on any page. If none is ticked, it
            // opens the first note on the current page.
            var n = Notes.FirstOrDefault(x => ticked.Contains(x.Id)) ?? PageNotes.FirstOrDefault();
            if (n != null) OpenNote(n);
        }

        /// <summary>Show a note on the read window, and mark it read (status N -> R, read_at set).</summary>
        public static void OpenNote(Mail.Note n)
        {
            var ui = UiManager.Instance;
            if (!ui || n == null) return;
            Hook(ui);
            // An open read window is replaced rather than a second one being stacked.
            SocialUi.Close(ref read);
            read = ui.Open(ReadDlg);
            if (!read) return;
            reading = n;
            string head = $"{n.Sender}  {SocialUi.Date(n.SentAt)}\n";
            // A Mito line is added only when the amount is positive, formatted with group
            // separators.
            read.SetText("ID_MYFRIEND_MSGREAD_CONTENT", head + n.Content + (n.Mito > 0 ? $"\n+{n.Mito:N0} Mito" : ""));
            read.SetEnabled("ID_MYFRIEND_MSGREAD_REPLY", n.Type == 0);
            // Only an unread note is changed. Online, the server is told with no reply handler;
            // offline, the matching SocialStore note is updated and saved. FillBox then clears the
            // row's banner.
            if (n.Status == "N")
            {
                n.Status = "R"; n.ReadAt = SocialUi.NowMs;
                if (SocialNet.Online) SocialNet.Request("note.read", new Dictionary<string, object> { ["id"] = n.Id }, null);
                else { var local = SocialStore.Current.Notes.FirstOrDefault(x => x.Id == n.Id); if (local != null) { local.Status = "R"; local.ReadAt = n.ReadAt; SocialStore.Current.Save(); } }
                FillBox();
            }
        }

        /// <summary>Delete the ticked notes and remove their rows.</summary>
        static void DeleteTicked()
        {
            // The ticks are copied before clearing, so the delete gets the ids while the box
            // starts fresh.
            var ids = ticked.ToList();
            if (ids.Count == 0) { UiPopup.Message(SocialNet.T("10537", "No note selected."), null); return; }
            ticked.Clear();
            Mail.Delete(ids);
            Later(FillBox);
        }

        /// <summary>Copy the ticked inbox notes into the saved box.</summary>
        static void SaveTicked()
        {
            if (savedBox) return;   // the saved box keeps what it has
            // Only ids still in the inbox are sent, and if none remain nothing happens.
            var ids = ticked.Where(id => Mail.Inbox.Any(n => n.Id == id)).ToList();
            if (ids.Count == 0) return;
            if (SocialNet.Online)
                SocialNet.Request("note.save", new Dictionary<string, object> { ["ids"] = ids.Cast<object>().ToList() },
                    r => { if (Net.MiniJson.B(r, "ok")) NoteSaved(); else UiPopup.Message(SocialNet.Err(r), null); });
            else
            {
                // Offline, saving marks each note status K and stamps ReadAt.
                foreach (var n in SocialStore.Current.Notes.Where(n => ids.Contains(n.Id))) { n.Status = "K"; n.ReadAt = SocialUi.NowMs; }
                SocialStore.Current.Save();
                NoteSaved();
            }
        }
        /// <summary>
        /// Clears the ticks, reports the save in chat and reloads the mail, which refreshes the
        /// box.
        /// </summary>
        internal static void NoteSaved()
        {
            ticked.Clear();
            Net.ChatBox.System(SocialNet.T("11032", "The note has been saved."));
            Mail.Load(FillBox);
        }

        static bool savedBox;                 // the saved box instead of the inbox
        static int page;
        /// <summary>
        /// Ids of ticked notes, kept across page changes; opening a box, deleting and saving clear
        /// them.
        /// </summary>
        static readonly HashSet<int> ticked = new HashSet<int>();
        static Mail.Note reading;             // the note open on the read window
    }
}
