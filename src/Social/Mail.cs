/*
 * Runs the in-game note box: it keeps the inbox and saved lists in memory, fills the list, read
 * and send dialogs from them, and turns dialog events into read, take, delete, save and send
 * actions. Show, Open and Compose call Hook first, so the event handlers are registered for the
 * current UiManager before any dialog opens. When online, data comes from SocialNet requests; when
 * offline, it comes from SocialStore. Delete and save both reload the lists through Load, which
 * then calls Fill. The current tab, page, checked ids, the note being read and the server clock
 * offset are shared static state, so each change to them is followed by Fill or FillRead to bring
 * the dialogs up to date.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DriftCity.Game;
using DriftCity.Net;
using DriftCity.UI;
using UnityEngine;
using UnityEngine.UI;
using Text = UnityEngine.UI.Text;

namespace DriftCity.Social
{
    /// <summary>
    /// Note box: the list window (received and saved tabs, ten rows per page), the read
    /// window and the send window. A note with an attachment asks for confirmation before
    /// it is deleted.
    /// </summary>
    public static class Mail
    {
        /// <summary>
        /// Dialog ids passed to UiManager.Open for the list, read and send windows.
        /// </summary>
        public const int ListDlg = 4010000, ReadDlg = 4020000, SendDlg = 2940000;
        public const int Rows = 10;
        public const int MaxContent = 80;
        public const int MaxReceivers = 10;
        public const int CostPerReceiver = 50;
        public const int SavedMax = 10;

        /// <summary>
        /// Milliseconds in one day; every timestamp here is in milliseconds.
        /// </summary>
        private const long Day = 86400000L;
        /// <summary>
        /// Offline, an unread note without Mito is removed once this much time has passed since
        /// SentAt, and Period counts unread notes down from the same limit.
        /// </summary>
        private const long UnreadTtl = 30 * Day;
        private const long ReadTtl = Day;

        /// <summary>
        /// One row of the box as shown in the dialogs. Offline loading never sets ItemName or
        /// HasItem, so item attachments appear only for server data.
        /// </summary>
        public sealed class Note
        {
            public int Id;
            public int Type;
            public string Sender = "";
            public string Status = "N";      // N unread, R read, K saved
            public string Content = "";
            public long Mito;                // attachment, 0 when there is none
            public bool HasItem;
            public long SentAt, ReadAt;
            public string ItemName = "";
        }

        /// <summary>
        /// True while the saved tab is selected; it picks the list that Shown returns.
        /// </summary>
        public static bool SavedTab { get; private set; }
        /// <summary>
        /// The note open in the read window, or null. The attachment slot click and the reply and
        /// delete buttons act on this value at the time of the click.
        /// </summary>
        public static Note Reading { get; private set; }
        public static readonly List<Note> Inbox = new List<Note>();
        public static readonly List<Note> Saved = new List<Note>();

        /// <summary>
        /// Ids ticked in the list. Ids from another tab can remain here, so DeleteChecked and
        /// SaveChecked filter them against the current list.
        /// </summary>
        private static readonly HashSet<int> checkedIds = new HashSet<int>();
        /// <summary>
        /// Server time minus local time, set on each online load and reset to zero offline. Period
        /// and Open add it to local time to agree with server timestamps.
        /// </summary>
        private static long serverOffset;
        /// <summary>
        /// Page buttons come in blocks of Rows, so the left and right buttons move page by a whole
        /// block.
        /// </summary>
        private static int page;               // index of the current page
        private static NuiView list, read, send;
        /// <summary>
        /// The UiManager whose events are already registered; a new instance gets its handlers
        /// registered again.
        /// </summary>
        private static UiManager hooked;

        public static int Unread => Inbox.Count(n => n.Status == "N");
        public static NuiView ListView => list;
        public static NuiView ReadView => read;
        public static NuiView SendView => send;

        /// <summary>
        /// The list behind the current tab; row indexes, checks and opening all go through it.
        /// </summary>
        private static List<Note> Shown => SavedTab ? Saved : Inbox;

        /// <summary>
        /// Registers every dialog event handler once per UiManager instance. Switching tabs resets
        /// the page and the checks and closes the read window before refilling.
        /// </summary>
        private static void Hook()
        {
            UiManager ui = UiManager.Instance;
            if (!ui || hooked == ui) return;
            hooked = ui;

            ui.On("ID_NOTE_MSGBOX", _ => { SavedTab = false; page = 0; checkedIds.Clear(); CloseRead(); Fill(); });
            ui.On("ID_NOTE_SAVE_MSGBOX", _ => { SavedTab = true; page = 0; checkedIds.Clear(); CloseRead(); Fill(); });
            ui.On("ID_NOTE_DELETE", _ => DeleteChecked());
            ui.On("ID_NOTE_SAVE", _ => SaveChecked());
            ui.On("ID_NOTE_SEND", _ => Compose(""));
            // Moves one block of ten page buttons, e.g. from page 3 to 13; Page clamps the result
            // to the last existing page.
            ui.On("ID_NOTE_LEFT", _ => Page(page - Rows));
            ui.On("ID_NOTE_RIGHT", _ => Page(page + Rows));
            // Ticks or clears only the rows on the current page, following the state of the all
            // checkbox.
            ui.On("ID_NOTE_CB_ALL", v =>
            {
                bool all = v.Control("ID_NOTE_CB_ALL").Checked;
                foreach (Note n in Shown.Skip(page * Rows).Take(Rows))
                    if (all) checkedIds.Add(n.Id); else checkedIds.Remove(n.Id);
                Fill();
            });

            for (int i = 0; i < Rows; i++)
            {
                int row = i;
                // Page button i in the current block, e.g. with page 12 the block starts at 10, so
                // button 3 goes to page 13.
                ui.On($"ID_NOTE_PAGE{i:00}", _ => Page(page / Rows * Rows + row));
                ui.On($"ID_NOTE_BTN{i:00}", _ => Open(page * Rows + row));
                // Updates checkedIds only, without a refill. Clicks on empty rows past the end of
                // the list are ignored.
                ui.On($"ID_NOTE_CB{i:00}ST", v =>
                {
                    int idx = page * Rows + row;
                    if (idx >= Shown.Count) return;
                    if (v.Control($"ID_NOTE_CB{row:00}ST").Checked) checkedIds.Add(Shown[idx].Id); else checkedIds.Remove(Shown[idx].Id);
                });
            }

            // Only type 0 notes can be replied to; Compose fills in their sender as the receiver.
            ui.On("ID_NOTE_MSGREAD_REPLY", _ =>
            {
                if (Reading != null && Reading.Type == 0) Compose(Reading.Sender);
                else if (Reading != null) UiPopup.Message("You cannot reply to a system note.", null);
            });
            ui.On("ID_NOTE_MSGREAD_DELETE", _ =>
            {
                Note n = Reading;
                if (n == null) return;
                // Attachments count as Mito above zero or an item, and either one triggers the
                // yes/no confirmation before deleting.
                if (n.Mito > 0 || n.HasItem)
                    UiPopup.Show(SocialNet.T("11185", "This note has an attachment. Delete it anyway?"),
                        id => { if (id == "ID_POPUP_YES") Delete(new[] { n.Id }); }, new[] { "ID_POPUP_YES", "ID_POPUP_NO" });
                else Delete(new[] { n.Id });
            });

            ui.On("ID_MYFRIEND_MSGSEND_BTN_SEND", _ => SendFromDialog());
            ui.On("ID_MYFRIEND_MSGSEND_BTN_CLOSE", _ => SocialUi.Close(ref send));
        }

        /// <summary>
        /// Opens the list dialog on first use, fixing its type 3 controls through
        /// SocialUi.FixCheck, then loads the notes, which fills the rows.
        /// </summary>
        public static void Show()
        {
            UiManager ui = UiManager.Instance;
            if (!ui) return;
            Hook();
            if (!list)
            {
                list = ui.Open(ListDlg);
                SocialUi.HideStartHidden(list);
                foreach (NuiControlView c in list.Controls)
                    if (c.Data.Type == 3) SocialUi.FixCheck(c);
            }
            Load();
        }

        public static void Hide()
        {
            CloseRead();
            SocialUi.Close(ref list);
        }
        private static void CloseRead() { SocialUi.Close(ref read); Reading = null; }

        /// <summary>
        /// Clamps to 0..pages-1, where pages is the ceiling of count over Rows with at least one;
        /// e.g. 23 notes give 3 pages.
        /// </summary>
        private static void Page(int p)
        {
            int pages = Math.Max(1, (Shown.Count + Rows - 1) / Rows);
            page = Mathf.Clamp(p, 0, pages - 1);
            Fill();
        }

        /// <summary>
        /// Online, the request callback replaces both lists and calls done. A reply without ok
        /// leaves the lists as they were but still calls done. Offline, this runs synchronously
        /// from the store.
        /// </summary>
        public static void Load(Action done = null)
        {
            if (SocialNet.Online)
            {
                SocialNet.Request("note.list", null, r =>
                {
                    if (!MiniJson.B(r, "ok")) { done?.Invoke(); return; }
                    // Stores the gap between the server clock and the local clock for later time
                    // calculations.
                    serverOffset = (long)MiniJson.N(r, "now") - SocialUi.NowMs;
                    Inbox.Clear(); Saved.Clear();
                    foreach (Dictionary<string, object> o in (MiniJson.L(r, "inbox") ?? new List<object>()).OfType<Dictionary<string, object>>()) Inbox.Add(FromJson(o));
                    foreach (Dictionary<string, object> o in (MiniJson.L(r, "saved") ?? new List<object>()).OfType<Dictionary<string, object>>()) Saved.Add(FromJson(o));
                    Fill();
                    done?.Invoke();
                });
                return;
            }
            LoadOffline();
            Fill();
            done?.Invoke();
        }

        /// <summary>
        /// Removes expired notes from the store, then copies the rest into the view lists.
        /// </summary>
        private static void LoadOffline()
        {
            SocialStore s = SocialStore.Current;
            long now = SocialUi.NowMs;
            // Notes that carry Mito never expire. Unread ones go after 30 days from SentAt and
            // read ones after one day from ReadAt, and the store is saved only if something was
            // removed.
            if (s.Notes.RemoveAll(n => n.Mito == 0 && n.Status == "N" && now - n.SentAt > UnreadTtl
                                    || n.Mito == 0 && n.Status == "R" && now - n.ReadAt > ReadTtl) > 0)
                s.Save();
            serverOffset = 0;
            Inbox.Clear(); Saved.Clear();
            // Status K puts a note in Saved; every other status puts it in Inbox.
            foreach (SocialStore.Note n in s.Notes)
                (n.Status == "K" ? Saved : Inbox).Add(new Note
                {
                    Id = n.Id, Type = n.Type, Sender = n.Sender, Status = n.Status, Content = n.Content,
                    Mito = n.Mito, SentAt = n.SentAt, ReadAt = n.ReadAt,
                });
        }

        /// <summary>
        /// The status defaults to N when it is absent, and HasItem is true whenever an item object
        /// is present.
        /// </summary>
        private static Note FromJson(Dictionary<string, object> o) => new Note
        {
            Id = MiniJson.I(o, "id"), Type = MiniJson.I(o, "type"), Sender = MiniJson.S(o, "sender"),
            Status = MiniJson.S(o, "status", "N"), Content = MiniJson.S(o, "content"),
            Mito = (long)MiniJson.N(o, "mito"), SentAt = (long)MiniJson.N(o, "sentAt"), ReadAt = (long)MiniJson.N(o, "readAt"),
            ItemName = MiniJson.S(o, "itemName"), HasItem = MiniJson.O(o, "item") != null,
        };

        /// <summary>
        /// Time left before a note is removed: days for unread notes, hours or minutes
        /// for read ones, unlimited for saved notes.
        /// </summary>
        public static string Period(Note n)
        {
            if (n.Status == "K") return SocialNet.T("11082", "Unlimited");
            // Uses local time shifted to server time, since the timestamps may come from the
            // server.
            long now = SocialUi.NowMs + serverOffset;
            // Counts whole days left, plus one, e.g. 0.5 days left shows 1 Day(s). Integer
            // division truncates, so 1.5 days overdue gives -1 + 1 = 0, and the Max keeps the
            // result from going negative.
            if (n.Status == "N") return string.Format("{0} Day(s)", Math.Max(0, (n.SentAt + UnreadTtl - now) / Day + 1));
            long left = n.ReadAt + ReadTtl - now;
            // Under an hour shows minutes with a minimum of 1; otherwise whole hours truncated,
            // e.g. 90 minutes left shows 1 Hour(s).
            if (left < 60L * 60 * 1000) return string.Format("{0} Minute(s)", Math.Max(1, left / 60000));
            return string.Format("{0} Hour(s)", left / (60L * 60 * 1000));
        }

        /// <summary>
        /// Redraws the list dialog from the current tab, page, checks and Reading. Before drawing,
        /// page is clamped again in case the list shrank, e.g. after a delete.
        /// </summary>
        private static void Fill()
        {
            if (!list) return;
            List<Note> shown = Shown;
            int pages = Math.Max(1, (shown.Count + Rows - 1) / Rows);
            page = Mathf.Clamp(page, 0, pages - 1);
            // Tab captions use three digits: unread/total for the inbox and count/SavedMax for
            // saved.
            list.SetText("ID_NOTE_MSGBOX", $"({Inbox.Count(n => n.Status == "N"):000}/{Inbox.Count:000})");
            list.SetText("ID_NOTE_SAVE_MSGBOX", $"({Saved.Count:000}/{SavedMax:000})");
            list.Control("ID_NOTE_MSGBOX").Selected = !SavedTab;
            list.Control("ID_NOTE_SAVE_MSGBOX").Selected = SavedTab;
            list.SetEnabled("ID_NOTE_SAVE", !SavedTab);

            // Hides every control whose id name contains EVENT. The loop runs over a copy of the
            // control list.
            foreach (NuiControlView c in list.Controls.ToList())
                if (c.Data.IdName.Contains("EVENT")) c.gameObject.SetActive(false);

            for (int i = 0; i < Rows; i++)
            {
                int idx = page * Rows + i;
                bool any = idx < shown.Count;
                Note n = any ? shown[idx] : null;
                string r = i.ToString("00");

                list.SetVisible("ID_NOTE_SENDER" + r, any);
                list.SetVisible("ID_NOTE_SEND_DATE" + r, any);
                list.SetVisible("ID_NOTE_FREE_TIME" + r, any);
                list.SetVisible("ID_NOTE_CB" + r + "ST", any);
                list.SetVisible("ID_NOTE_NEW_" + r, any && n.Status == "N");
                NuiControlView btn = list.Control("ID_NOTE_BTN" + r);
                if (btn)
                {
                    btn.Interactable = any;          // empty rows cannot be opened
                    // The row of the note in the read window stays highlighted.
                    btn.Selected = any && Reading != null && Reading.Id == n.Id;
                    SocialUi.Highlight(btn, btn.Selected);
                }
                if (any)
                {
                    list.SetText("ID_NOTE_SENDER" + r, n.Sender);
                    list.SetText("ID_NOTE_SEND_DATE" + r, SocialUi.Date(n.SentAt));
                    list.SetText("ID_NOTE_FREE_TIME" + r, (n.Status == "N" ? "           " : "") + Period(n));
                    NuiControlView cb = list.Control("ID_NOTE_CB" + r + "ST");
                    if (cb) cb.SetChecked(checkedIds.Contains(n.Id));
                }
            }

            // First page index of the block that holds the current page; page buttons show that
            // block's numbers, counted from one.
            int firstPage = page / Rows * Rows;
            for (int i = 0; i < Rows; i++)
            {
                NuiControlView p = list.Control($"ID_NOTE_PAGE{i:00}");
                if (!p) continue;
                bool atPage = firstPage + i < pages;
                p.gameObject.SetActive(atPage);
                if (atPage)
                {
                    p.SetText((firstPage + i + 1).ToString("000"));
                    p.Selected = firstPage + i == page;
                }
            }
        }

        /// <summary>
        /// The sender texts of the rows visible on the current page, in row order.
        /// </summary>
        public static IReadOnlyList<string> SendersShown
        {
            // Reads the visible sender controls directly, so the result follows the last Fill. An
            // entry is null when a control has no Text component.
            get
            {
                if (!list) return new List<string>();
                return Enumerable.Range(0, Rows)
                    .Select(i => list.Control($"ID_NOTE_SENDER{i:00}"))
                    .Where(c => c && c.gameObject.activeSelf)
                    .Select(c => c.GetComponentInChildren<Text>(true)?.text)
                    .ToList();
            }
        }

        /// <summary>
        /// Ignores out-of-range indexes. Reading is set before the UiManager check, and an unread
        /// note is only marked read after the window fills.
        /// </summary>
        public static void Open(int index)
        {
            if (index < 0 || index >= Shown.Count) return;
            Note n = Shown[index];
            Reading = n;

            UiManager ui = UiManager.Instance;
            if (!ui) return;
            Hook();
            if (!read)
            {
                read = ui.Open(ReadDlg);
                SocialUi.HideStartHidden(read);
                // The attachment slot takes from whichever note is in Reading when it is clicked,
                // not from the note opened here.
                SocialUi.Clickable(read, "ID_NOTE_MSGREAD_MY_SLOT01", () => Take(Reading));
            }
            FillRead();

            // The first open turns N into R and stamps ReadAt in server time. Online, the server
            // is told with no callback; offline, the stored record is updated and saved. The read
            // time starts the one-day countdown.
            if (n.Status == "N") { n.Status = "R"; n.ReadAt = SocialUi.NowMs + serverOffset; if (SocialNet.Online) SocialNet.Request("note.read", new Dictionary<string, object> { ["id"] = n.Id }, null); else { SocialStore.Note s = SocialStore.Current.Notes.FirstOrDefault(x => x.Id == n.Id); if (s != null) { s.Status = "R"; s.ReadAt = n.ReadAt; SocialStore.Current.Save(); } } }
            Fill();
        }

        /// <summary>
        /// Fills the read window from Reading: the body prefixed with the sender in brackets, and
        /// slot one showing the attachment while slots two and three stay empty.
        /// </summary>
        private static void FillRead()
        {
            if (!read || Reading == null) return;
            Note n = Reading;

            read.SetText("ID_NOTE_MSGREAD_CONTENT", $"[{n.Sender}]  {n.Content}");
            bool gift = n.Mito > 0 || n.HasItem;
            read.SetVisible("ID_NOTE_MSGREAD_MY_SLOTX01", !gift);
            read.SetVisible("ID_NOTE_MSGREAD_SLOT_UPGRADE01", gift);
            // An item shows its name; Mito of 10000 or more shows whole thousands with K, e.g.
            // 25000 becomes 25K and 12345 becomes 12K.
            if (gift) read.SetText("ID_NOTE_MSGREAD_SLOT_UPGRADE01",
                n.HasItem ? n.ItemName : n.Mito >= 10000 ? $"{n.Mito / 1000}K" : n.Mito.ToString());
            for (int i = 2; i <= 3; i++)
            {
                read.SetVisible($"ID_NOTE_MSGREAD_MY_SLOTX0{i}", true);
                read.SetVisible($"ID_NOTE_MSGREAD_SLOT_UPGRADE0{i}", false);
            }
            read.SetEnabled("ID_NOTE_MSGREAD_REPLY", n.Type == 0);
        }

        /// <summary>
        /// Claims a note's attachment. It does nothing when there is none, and online it clears the
        /// local attachment fields only after the server confirms.
        /// </summary>
        public static void Take(Note n)
        {
            if (n == null || n.Mito <= 0 && !n.HasItem) return;
            if (SocialNet.Online)
            {
                SocialNet.Request("note.take", new Dictionary<string, object> { ["id"] = n.Id }, r =>
                {
                    // The Mito announced is the amount in the reply, not the value cached on the
                    // note.
                    if (!MiniJson.B(r, "ok")) { UiPopup.Message(SocialNet.Err(r)); return; }
                    if (MiniJson.N(r, "mito") > 0) ChatBox.System($"You received {(long)MiniJson.N(r, "mito"):N0} Mito.");
                    if (n.HasItem)
                    {
                        ChatBox.System($"You received {MiniJson.S(r, "itemName", n.ItemName)}.");
                        OriginalMenus.RefreshInventoryIfOpen();
                        GameFlow.Instance?.RespawnCar();       // privilege motors change the car
                    }
                    n.Mito = 0; n.HasItem = false; FillRead(); Fill();
                });
                return;
            }
            // Offline, only Mito can be taken, and the amount comes from the stored record. The
            // profile is credited and saved before the store is saved.
            SocialStore s = SocialStore.Current;
            SocialStore.Note rec = s.Notes.FirstOrDefault(x => x.Id == n.Id);
            long mito = rec?.Mito ?? 0;
            if (mito <= 0) return;
            PlayerProfile p = PlayerProfile.Current;
            if (p != null) { p.Mito += mito; p.Save(); GameFlow.Instance?.RefreshHud(); }
            rec.Mito = 0; n.Mito = 0;
            s.Save();
            ChatBox.System($"You received {mito:N0} Mito.");
            FillRead(); Fill();
        }

        /// <summary>
        /// Keeps only the checked ids that belong to the current tab, and asks for confirmation if
        /// any of those notes carries an attachment.
        /// </summary>
        private static void DeleteChecked()
        {
            List<int> ids = checkedIds.Where(id => Shown.Any(n => n.Id == id)).ToList();
            if (ids.Count == 0) return;
            if (Shown.Any(n => ids.Contains(n.Id) && (n.Mito > 0 || n.HasItem)))
                UiPopup.Show(SocialNet.T("11190", "Some of the selected notes have attachments. Delete them anyway?"),
                    id => { if (id == "ID_POPUP_YES") Delete(ids); }, new[] { "ID_POPUP_YES", "ID_POPUP_NO" });
            else
                Delete(ids);
        }

        /// <summary>
        /// Deletes the given ids and then reloads. Online, the cleanup runs only after the server
        /// confirms; otherwise an error popup is shown and nothing changes locally.
        /// </summary>
        public static void Delete(IEnumerable<int> idList)
        {
            List<int> ids = idList.ToList();
            // Shared completion step: clears the deleted ids from the checks, closes the read
            // window if its note was deleted, announces the deletion and reloads.
            void done()
            {
                foreach (int id in ids) checkedIds.Remove(id);
                if (Reading != null && ids.Contains(Reading.Id)) CloseRead();
                ChatBox.System(SocialNet.T("11031", "The note has been deleted."));
                Load();
            }
            if (SocialNet.Online)
            {
                SocialNet.Request("note.delete", new Dictionary<string, object> { ["ids"] = ids.Cast<object>().ToList() }, r => { if (MiniJson.B(r, "ok")) done(); else UiPopup.Message(SocialNet.Err(r)); });
                return;
            }
            SocialStore.Current.Notes.RemoveAll(n => ids.Contains(n.Id)); SocialStore.Current.Save(); done();
        }

        /// <summary>
        /// Moves checked inbox notes to the saved box; on the saved tab it does nothing.
        /// </summary>
        private static void SaveChecked()
        {
            if (SavedTab) return;
            List<int> ids = checkedIds.Where(id => Inbox.Any(n => n.Id == id)).ToList();
            if (ids.Count == 0) return;
            // Refuses the whole batch if it would go over SavedMax, e.g. 8 saved plus 3 checked
            // makes 11 and is refused.
            if (Saved.Count + ids.Count > SavedMax) { UiPopup.Message(SocialNet.T("11023", "The saved note box is full.")); return; }
            if (SocialNet.Online)
            {
                SocialNet.Request("note.save", new Dictionary<string, object> { ["ids"] = ids.Cast<object>().ToList() }, r =>
                {
                    if (MiniJson.B(r, "ok")) SaveDone(); else UiPopup.Message(SocialNet.Err(r));
                });
                return;
            }
            // Offline, saving sets status K, which moves the note to Saved on the next load and
            // takes it out of expiry, and stamps ReadAt with local time.
            foreach (SocialStore.Note n in SocialStore.Current.Notes.Where(n => ids.Contains(n.Id))) { n.Status = "K"; n.ReadAt = SocialUi.NowMs; }
            SocialStore.Current.Save();
            SaveDone();
        }

        /// <summary>
        /// Clears every checked id, not only the saved ones, and reloads both lists.
        /// </summary>
        internal static void SaveDone()
        {
            checkedIds.Clear();
            ChatBox.System(SocialNet.T("11032", "The note has been saved."));
            Load();
        }

        // ------------------------------------------------------------ compose

        public static void Compose(string to)
        {
            // Creates the send dialog once, adding the length limit and the listeners that keep
            // the counters up to date; each call then resets the receiver to the given text and
            // clears the body.
            UiManager ui = UiManager.Instance;
            if (!ui) return;
            Hook();
            if (!send)
            {
                send = ui.Open(SendDlg);
                SocialUi.HideStartHidden(send);
                NuiControlView body = send.Control("ID_MYFRIEND_MSGSEND_EDIT_CONTENT");
                if (body && body.Input)
                {
                    body.Input.characterLimit = MaxContent;
                    body.Input.onValueChanged.AddListener(_ => FillSend());
                }
                NuiControlView rcv = send.Control("ID_MYFRIEND_MSGSEND_EDIT_RECIEVER");
                if (rcv && rcv.Input) rcv.Input.onValueChanged.AddListener(_ => FillSend());
            }
            SocialUi.SetInput(send, "ID_MYFRIEND_MSGSEND_EDIT_RECIEVER", to);
            SocialUi.SetInput(send, "ID_MYFRIEND_MSGSEND_EDIT_CONTENT", "");
            send.SetText("ID_MYFRIEND_MSGSEND_TXT_INFO", $"Up to {MaxReceivers} people, separated by ','.");
            send.SetText("ID_MYFRIEND_MSGSEND_TXT_CNT", $"/{MaxContent}");
            for (int i = 1; i <= 3; i++)
            {
                send.SetVisible("ID_MSG_SEND_MY_SLOTX0" + i, true);
                send.SetVisible("ID_MSG_SEND_MY_SLOT0" + i, false);
                send.SetVisible("ID_MSG_SEND_SLOT_UPGRADE0" + i, false);
            }
            FillSend();
        }

        /// <summary>
        /// Splits on commas and semicolons, trims, and drops empty entries; e.g. "a, b;;c " gives
        /// a, b and c. Duplicates are kept so Send can report them.
        /// </summary>
        private static List<string> Receivers(string text) => (text ?? "").Split(new[] { ',', ';' })
            .Select(x => x.Trim()).Where(x => x.Length > 0).ToList();

        /// <summary>
        /// Text length ID_MYFRIEND_MSGSEND_TEXTLEN and the postage
        /// ID_MYFRIEND_MSGSEND_MITO (50 per receiver, at least one).
        /// </summary>
        private static void FillSend()
        {
            if (!send) return;
            // Shows the body's current length and the postage, which is CostPerReceiver times the
            // receiver count with a minimum of one; e.g. three receivers cost 150 and none costs
            // 50.
            send.SetText("ID_MYFRIEND_MSGSEND_TEXTLEN", send.GetInput("ID_MYFRIEND_MSGSEND_EDIT_CONTENT").Length.ToString());
            send.SetText("ID_MYFRIEND_MSGSEND_MITO", (CostPerReceiver * Math.Max(1, Receivers(send.GetInput("ID_MYFRIEND_MSGSEND_EDIT_RECIEVER")).Count)).ToString());
        }

        /// <summary>
        /// The send dialog closes only when Send reports success, so the entered text survives a
        /// failed attempt.
        /// </summary>
        private static void SendFromDialog()
        {
            if (!send) return;
            string to = send.GetInput("ID_MYFRIEND_MSGSEND_EDIT_RECIEVER");
            string text = send.GetInput("ID_MYFRIEND_MSGSEND_EDIT_CONTENT");
            Send(to, text, ok => { if (ok) SocialUi.Close(ref send); });
        }

        /// <summary>
        /// Checks in order: empty content, empty receiver, content length, the Mito
        /// needed for postage, a name twice, the sender among the receivers, more than
        /// 10 people. Sending itself needs the online server.
        /// </summary>
        public static void Send(string to, string content, Action<bool> done)
        {
            // Only the first failing check sets the error. Since the Mito check comes before the
            // receiver limit, eleven receivers are refused for lacking 550 Mito before the limit
            // is ever checked.
            content = (content ?? "").Trim();
            List<string> receivers = Receivers(to);
            string error = null;
            if (content.Length == 0)
                error = SocialNet.T("11010", "Please enter the content of the note.");
            else if (receivers.Count == 0)
                error = SocialNet.T("11009", "Please enter the receiver.");
            else if (content.Length > MaxContent)
                error = $"A note can have up to {MaxContent} characters.";
            else if ((PlayerProfile.Current?.Mito ?? 0) < CostPerReceiver * receivers.Count)
                error = SocialNet.T("11013", "You do not have enough Mito.");
            else if (receivers.GroupBy(x => x.ToLowerInvariant()).Any(g => g.Count() > 1))
                error = SocialNet.T("11037", "%s is entered twice.", receivers.GroupBy(x => x.ToLowerInvariant()).First(g => g.Count() > 1).Key);
            else if (receivers.Any(x => string.Equals(x, PlayerProfile.Current?.Name, StringComparison.OrdinalIgnoreCase)))
                error = SocialNet.T("11021", "You cannot send a note to yourself.");
            else if (receivers.Count > MaxReceivers)
                error = SocialNet.T("11022", "You can send a note to up to %d people at once.", MaxReceivers);
            // Every failure shows a popup and reports false to the callback.
            if (error != null) { UiPopup.Message(error); done?.Invoke(false); return; }

            if (!SocialNet.Online)
            {
                UiPopup.Message("Notes reach other drivers only on the online server.");
                done?.Invoke(false);
                return;
            }

            // Online only; the popup reports the cost from the server's reply, and no Mito is
            // taken from the local profile here.
            SocialNet.Request("note.send", new Dictionary<string, object>
            {
                ["to"] = receivers.Cast<object>().ToList(), ["content"] = content,
            }, r =>
            {
                if (!MiniJson.B(r, "ok")) { UiPopup.Message(SocialNet.Err(r)); done?.Invoke(false); return; }
                ChatBox.System(SocialNet.T("11033", "The note has been sent.") + string.Format(" (-{0:N0} Mito)", (long)MiniJson.N(r, "cost")));
                done?.Invoke(true);
            });
        }

        /// <summary>
        /// Handles server pushes of type note.new only, adding the note unless its id is already in
        /// the inbox and refilling the list if it is open.
        /// </summary>
        public static void OnPush(string t, Dictionary<string, object> m)
        {
            if (t != "note.new") return;
            Note n = FromJson(MiniJson.O(m, "note"));
            if (Inbox.All(x => x.Id != n.Id)) Inbox.Add(n);
            if (list) Fill();
        }

        /// <summary>Loads the note lists ahead of opening the box.</summary>
        public static void Prefetch() => Load();

        /// <summary>Forget the cached lists at logout.</summary>
        public static void ResetAll()
        {
            // Clears the cached lists and selection and closes all three dialogs. The server
            // offset and the hooked UiManager keep their values.
            Inbox.Clear(); Saved.Clear(); checkedIds.Clear();
            SavedTab = false; page = 0;
            Hide();
            SocialUi.Close(ref send);
        }
    }
}
