/*
 * Keeps the player's friend and block lists and drives the friend-manager dialog that shows them
 * ten rows per page. Show registers the button handlers through Hook, opens the dialog if it is
 * not already open, and then calls Load. Load refills List and Blocked either from a "friend.list"
 * request when SocialNet.Online is set or from SocialStore.Current otherwise, and ends in Fill.
 * Fill redraws the rows, tabs and page buttons from the shared static page, Selected and DenyTab.
 * Add, Remove, Block and Unblock follow the same split: online they send a request and reload
 * after an ok reply; offline they edit the store, save it and reload. OnPush reacts to server
 * pushes and reloads only while the dialog is open.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DriftCity.Game;
using DriftCity.Net;
using DriftCity.UI;
using UnityEngine;
using UnityEngine.UI;

namespace DriftCity.Social
{
    /// <summary>
    /// ID_MyFriend: <c>ID_MYFRIEND_MANAGER_*</c>. Offline, row state edits go to
    /// <see cref="SocialStore"/> and save straight away.
    /// </summary>
    public static class Friends
    {
        /// <summary>
        /// Dialog id that Show passes to UiManager.Open.
        /// </summary>
        public const int Dialog = 4000000;
        /// <summary>
        /// Serves both as the number of rows per page and as the number of page buttons in one
        /// block.
        /// </summary>
        public const int Rows = 10;

        /// <summary>
        /// One shown row, built either by the offline branch of Load or by FromJson from a server
        /// reply; a field that is not set keeps the defaults below.
        /// </summary>
        public sealed class Entry
        {
            public string Name;
            public int Level;
            public string Status = "F";
            public bool Online;
            public string Location = "Offline";
            public string Crew = "";
            /// <summary>
            /// Passed to SocialUi.ShowMark by Fill, which passes 0 instead whenever Crew is empty.
            /// </summary>
            public int Mark;
        }

        /// <summary>
        /// The contents are cleared and rebuilt on every Load, while the list objects themselves
        /// stay the same.
        /// </summary>
        public static readonly List<Entry> List = new List<Entry>();
        public static readonly List<Entry> Blocked = new List<Entry>();
        /// <summary>
        /// Index into Shown, the list of the active tab, counted from the first row of page 0; -1
        /// means nothing is selected. Switching tabs resets it, and so do successful remove, block
        /// and unblock calls.
        /// </summary>
        public static int Selected { get; private set; } = -1;
        public static bool DenyTab { get; private set; }

        /// <summary>
        /// Zero-based page index. Page clamps it when it is set, and the tab handlers reset it to
        /// 0.
        /// </summary>
        private static int page;
        private static NuiView view;
        /// <summary>
        /// Records which UiManager already has the handlers, so repeated Show calls do not register
        /// them twice; a different manager instance gets a fresh set.
        /// </summary>
        private static UiManager hooked;

        public static NuiView View => view;

        private static List<Entry> Shown => DenyTab ? Blocked : List;

        /// <summary>Hooks have to wait until the manager exists.</summary>
        private static void Hook()
        {
            UiManager ui = UiManager.Instance;
            // Unity's bool conversion treats a destroyed manager as false, so nothing is hooked
            // until a live manager exists.
            if (!ui || ReferenceEquals(hooked, ui))
            {
                return;
            }
            hooked = ui;

            ui.On("ID_MYFRIEND_MANAGER_TABKEY_FRIENDLIST", _ =>
            {
                DenyTab = false;
                page = 0;
                Selected = -1;
                Fill();
            });
            ui.On("ID_MYFRIEND_MANAGER_TABKEY_DENYLIST", _ =>
            {
                DenyTab = true;
                page = 0;
                Selected = -1;
                Fill();
            });
            ui.On("ID_MYFRIEND_MANAGER_REFRESH", _ => Load());
            ui.On("ID_MYFRIEND_MANAGER_ADD_FRIEND", _ =>
                Prompt(SocialNet.T("10305", "Enter the character name you wish to add to your Friend List."), Add));
            ui.On("ID_MYFRIEND_MANAGER_REMOVE_FRIEND", _ => RemoveSelected());
            // The prompt is prefilled with the selected name only on the friend tab; on the block
            // tab it starts empty.
            ui.On("ID_MYFRIEND_MANAGER_DENY_FRIEND", _ =>
            {
                Entry e = SelectedEntry;
                Prompt(SocialNet.T("11179", "Enter the name of the character you want to block."), Block,
                    e != null && !DenyTab ? e.Name : "");
            });
            ui.On("ID_MYFRIEND_MANAGER_DENYCANCEL_FRIEND", _ =>
            {
                Entry e = SelectedEntry;
                if (e == null || !DenyTab)
                {
                    UiPopup.Message(SocialNet.T("10537", "No friend selected."));
                    return;
                }
                // e is captured when the button is pressed, so the name that gets unblocked is the
                // one shown in the question, even if a reload replaces the rows before Yes is
                // pressed.
                UiPopup.Show(SocialNet.T("11180", "Remove %s from the block list?", e.Name), id =>
                {
                    if (id == "ID_POPUP_YES")
                    {
                        Unblock(e.Name);
                    }
                });
            });
            ui.On("ID_MYFRIEND_MANAGER_WHISPER", _ =>
            {
                Entry e = SelectedEntry;
                if (e == null)
                {
                    UiPopup.Message(SocialNet.T("10467", "No friend selected."));
                    return;
                }
                SocialChat.Whisper(e.Name);
            });
            ui.On("ID_MYFRIEND_MANAGER_PARTY", _ =>
            {
                Entry e = SelectedEntry;
                if (e == null)
                {
                    UiPopup.Message(SocialNet.T("10467", "No friend selected."));
                    return;
                }
                PartyWindow.Invite(e.Name);
            });
            // With nothing selected, the note is composed with an empty recipient instead of
            // showing an error.
            ui.On("ID_MYFRIEND_MANAGER_SENDNOTE",
                _ => Mail.Compose(SelectedEntry?.Name ?? ""));
            // These buttons step by ten pages, and Page clamps the result: with 3 pages on page 1,
            // RIGHT asks for 11 and lands on page 2.
            ui.On("ID_MYFRIEND_MANAGER_LEFT", _ => Page(page - Rows));
            ui.On("ID_MYFRIEND_MANAGER_RIGHT", _ => Page(page + Rows));

            for (int i = 0; i < Rows; i++)
            {
                int slot = i;
                // page is a page index, so this picks a page in the current block of ten: page 13,
                // slot 3 gives page 13 / 10 * 10 + 3 = 13.
                ui.On($"ID_MYFRIEND_MANAGER_PAGE{slot:00}", _ => Page(page / Rows * Rows + slot));
                // Maps the row slot on the current page to an index into Shown; Select ignores
                // slots past the end of the list.
                ui.On($"ID_MYFRIEND_MANAGER_BTN{slot:00}", _ => Select(page * Rows + slot));
            }
        }

        /// <summary>
        /// Also yields null when a reload has shrunk the list below a Selected index that is still
        /// stored.
        /// </summary>
        private static Entry SelectedEntry =>
            Selected < 0 || Selected >= Shown.Count ? null : Shown[Selected];

        /// <summary>
        /// Hook runs before the dialog is opened so the handlers exist once it shows. Load runs on
        /// every call, so reopening the dialog or calling Show while it is open refreshes the data.
        /// </summary>
        public static void Show()
        {
            UiManager ui = UiManager.Instance;
            if (!ui)
            {
                return;
            }
            Hook();
            if (!view)
            {
                view = ui.Open(Dialog);
                SocialUi.HideStartHidden(view);
            }
            Load();
        }

        public static void Hide()
        {
            // The field is passed by ref so SocialUi.Close can change it.
            SocialUi.Close(ref view);
        }

        private static void Select(int index)
        {
            if (index < 0 || index >= Shown.Count)
            {
                return;
            }
            Selected = index;
            Fill();
        }

        private static void Page(int p)
        {
            // Ceiling division with a minimum of one page. For example, 23 entries give (23 + 9) /
            // 10 = 3 pages, so a request for page 5 becomes page 2. An empty list clamps every
            // request to page 0.
            int pages = Math.Max(1, (Shown.Count + Rows - 1) / Rows);
            page = Mathf.Clamp(p, 0, pages - 1);
            Fill();
        }

        /// <summary>
        /// On a failed online reply the lists are left as they were and are not redrawn, but done
        /// still fires. The offline branch runs synchronously, so there done fires before Load
        /// returns.
        /// </summary>
        public static void Load(Action done = null)
        {
            // Online the save is the account's - `done` fires once it is back.
            if (SocialNet.Online)
            {
                SocialNet.Request("friend.list", null, r =>
                {
                    if (!MiniJson.B(r, "ok"))
                    {
                        done?.Invoke();
                        return;
                    }
                    List.Clear();
                    Blocked.Clear();
                    // A missing array counts as empty, and any item that is not a JSON object is
                    // skipped by OfType.
                    foreach (Dictionary<string, object> o in (MiniJson.L(r, "friends") ?? new List<object>())
                                 .OfType<Dictionary<string, object>>())
                    {
                        List.Add(FromJson(o));
                    }
                    foreach (Dictionary<string, object> o in (MiniJson.L(r, "blocked") ?? new List<object>())
                                 .OfType<Dictionary<string, object>>())
                    {
                        Blocked.Add(FromJson(o));
                    }
                    Fill();
                    done?.Invoke();
                });
                return;
            }

            SocialStore store = SocialStore.Current;
            List.Clear();
            Blocked.Clear();
            // Store entries are listed by name in case-insensitive order. AiInfo supplies the
            // level, city and channel, and its other two values are discarded.
            foreach (SocialStore.Friend x in store.Friends.OrderBy(f => f.Name, StringComparer.OrdinalIgnoreCase))
            {
                (int level, string city, int channel, int _, int lot) = SocialStore.AiInfo(x.Name);
                // Only status "F" counts as online and gets a location such as "Channel  3 -
                // <city>", with the channel right-aligned to width 2. Every other status gets an
                // empty location, and "B" entries go to Blocked.
                var e = new Entry
                {
                    Name = x.Name,
                    Level = level,
                    Status = x.Status,
                    Online = x.Status == "F",
                    Location = x.Status == "F"
                        ? $"Channel {channel,2} - {SocialUi.CityName(city)}"
                        : ""
                };
                (x.Status == "B" ? Blocked : List).Add(e);
            }
            Fill();
            done?.Invoke();
        }

        /// <summary>
        /// A missing name becomes null, and a missing location object or text becomes "Offline".
        /// Mark is not read, so it stays 0.
        /// </summary>
        private static Entry FromJson(Dictionary<string, object> o)
        {
            Dictionary<string, object> loc = MiniJson.O(o, "location");
            return new Entry
            {
                Name = MiniJson.S(o, "name", null),
                Level = MiniJson.I(o, "level", 0),
                Status = MiniJson.S(o, "status", "F"),
                Crew = MiniJson.S(o, "crew", ""),
                Online = MiniJson.B(o, "online"),
                Location = loc != null ? MiniJson.S(loc, "text", "Offline") : "Offline"
            };
        }

        /// <summary>Visible row strings <c>[level, name, location]</c> for the smoke.</summary>
        public static IReadOnlyList<string[]> RowTexts
        {
            // Returns one array per row slot, even for slots with no entry, and an element is null
            // when its control or Text is missing. The result is an empty list while the dialog is
            // closed.
            get
            {
                if (!view)
                {
                    return new List<string[]>();
                }
                return Enumerable.Range(0, Rows).Select(i => new[]
                {
                    view.Control($"ID_MYFRIEND_MANAGER_CAR_LEVEL{i:00}")?.GetComponentInChildren<Text>(true)?.text,
                    view.Control($"ID_MYFRIEND_MANAGER_USER_NAME{i:00}")?.GetComponentInChildren<Text>(true)?.text,
                    view.Control($"ID_MYFRIEND_MANAGER_LOCATE{i:00}")?.GetComponentInChildren<Text>(true)?.text
                }).ToList();
            }
        }

        /// <summary>
        /// Returns at once while the dialog is closed, so Load can safely call it from network
        /// callbacks after the dialog has been hidden.
        /// </summary>
        private static void Fill()
        {
            if (!view)
            {
                return;
            }

            List<Entry> rows = Shown;
            view.Control("ID_MYFRIEND_MANAGER_TABKEY_FRIENDLIST").Selected = !DenyTab;
            view.Control("ID_MYFRIEND_MANAGER_TABKEY_DENYLIST").Selected = DenyTab;

            for (int i = 0; i < Rows; i++)
            {
                // Absolute index into rows; for example, page 2, row 4 gives 24.
                int index = page * Rows + i;
                bool has = index < rows.Count;
                Entry e = has ? rows[index] : null;
                string ch = i.ToString("00");

                // The four column controls of a row are shown or hidden together, depending on
                // whether the row has an entry.
                const string cols = "CAR_LEVEL;USER_NAME;TEAM_NAME;LOCATE";
                foreach (string col in cols.Split(';'))
                {
                    view.SetVisible("ID_MYFRIEND_MANAGER_" + col + ch, has);
                }
                NuiControlView btn = view.Control("ID_MYFRIEND_MANAGER_BTN" + ch);
                if (btn)
                {
                    // The highlight shows only when the selected index falls on this page, so
                    // selecting a row and paging away leaves no button lit.
                    btn.Selected = has && index == Selected;
                    btn.Interactable = has;
                    SocialUi.Highlight(btn, btn.Selected);
                }
                if (!has)
                {
                    // The crew mark control is separate from the four columns, so it is hidden
                    // here for empty rows.
                    view.SetVisible($"ID_MYFRIEND_MANAGER_POS_TMARK{ch}", false);
                    continue;
                }

                // A level of 0 or below, for example one AiInfo or the server did not supply, is
                // shown as "-".
                view.SetText($"ID_MYFRIEND_MANAGER_CAR_LEVEL{ch}", e.Level > 0 ? e.Level.ToString() : "-");
                view.SetText($"ID_MYFRIEND_MANAGER_USER_NAME{ch}", e.Name);
                view.SetText($"ID_MYFRIEND_MANAGER_TEAM_NAME{ch}", e.Crew ?? "");
                // Pending statuses "C" and "R" show a fixed text, blocked rows show nothing, and
                // any other status shows the location when online or a translated "Offline"
                // otherwise.
                view.SetText($"ID_MYFRIEND_MANAGER_LOCATE{ch}", e.Status switch
                {
                    "C" => SocialNet.T("10545", "<Friend not approved>"),
                    "R" => SocialNet.T("10546", "<Friend approval request>"),
                    "B" => "",
                    _ => e.Online ? e.Location : SocialNet.T("10504", "Offline")
                });
                SocialUi.ShowMark(view, $"ID_MYFRIEND_MANAGER_POS_TMARK{ch}",
                    string.IsNullOrEmpty(e.Crew) ? 0 : e.Mark);
            }

            // Page buttons cover the block of ten that holds the current page. For example, page
            // 13 gives first = 10, and with 12 pages only buttons for pages 10 and 11 stay active.
            // Labels are one-based and three digits wide, so page index 12 reads "013".
            int first = page / Rows * Rows;
            int pages = Math.Max(1, (rows.Count + Rows - 1) / Rows);
            for (int i = 0; i < Rows; i++)
            {
                NuiControlView c = view.Control($"ID_MYFRIEND_MANAGER_PAGE{i:00}");
                if (!c)
                {
                    continue;
                }
                bool on = first + i < pages;
                c.gameObject.SetActive(on);
                if (on)
                {
                    c.SetText((first + i + 1).ToString("000"));
                    c.Selected = first + i == page;
                }
            }
        }

        /// <summary>Type1 keyboard (ID_MsgBox1/ID_MsgBox11). Empty submit is ignored.</summary>
        public static void Prompt(string info, Action<string> ok, string prefill = "")
        {
            // Each call registers its OK and CANCEL handlers on the manager again.
            UiManager ui = UiManager.Instance;
            if (!ui)
            {
                return;
            }
            NuiView box = ui.Open(MsgBox.Dialog);
            if (!box)
            {
                return;
            }
            box.SetText("ID_MSGBOX_TYPE1_INFO", info);
            SocialUi.SetInput(box, "ID_MSGBOX_TYPE1_TEXT", prefill);
            // The keyboard box has extra buttons that this prompt hides so only OK and Cancel
            // remain.
            foreach (string extra in "ID_MSGBOX_TYPE1_DELETE;ID_MSGBOX_TYPE1_FRIEND_REMOVE;ID_MSGBOX_TYPE1_FRIEND_ADD".Split(';'))
            {
                box.SetVisible(extra, false);
            }
            ui.On("ID_MSGBOX_TYPE1_OK", v =>
            {
                // The box is closed before ok runs, so a callback that opens another popup is not
                // hidden behind it. The text is trimmed, so a name of only spaces counts as empty.
                string name = v.GetInput("ID_MSGBOX_TYPE1_TEXT").Trim();
                ui.Close(v);
                if (name.Length > 0)
                {
                    ok(name);
                }
            });
            ui.On("ID_MSGBOX_TYPE1_CANCEL", v => ui.Close(v));
            NuiControlView textField = box.Control("ID_MSGBOX_TYPE1_TEXT");
            if (textField && textField.Input)
            {
                textField.Input.Select();
                textField.Input.ActivateInputField();
            }
        }

        /// <summary>
        /// Online, the reply's "pending" flag chooses between the request-sent message and the
        /// added message. Offline, the name is first resolved through SocialStore.AiName, where
        /// null means no such character, and the friend is added at once with an acceptance
        /// message.
        /// </summary>
        public static void Add(string name)
        {
            if (string.IsNullOrWhiteSpace(name))
            {
                return;
            }
            if (SocialNet.Online)
            {
                SocialNet.Request("friend.add", new Dictionary<string, object> { ["name"] = name }, r =>
                {
                    if (!MiniJson.B(r, "ok"))
                    {
                        UiPopup.Message(SocialNet.Err(r));
                        return;
                    }
                    ChatBox.System(MiniJson.B(r, "pending")
                        ? "Friend request sent to " + name + "."
                        : name + " is now on your Friend List.");
                    Load();
                });
                return;
            }
            string who = SocialStore.AiName(name);
            SocialStore store = SocialStore.Current;
            if (who == null)
            {
                UiPopup.Message(name + " does not exist.");
                return;
            }
            // Matching uses the resolved name exactly. A stored entry with any status other than
            // "F", including "B", is switched to "F", which moves a blocked character onto the
            // friend list.
            SocialStore.Friend existing = store.Friends.FirstOrDefault(x => x.Name == who);
            if (existing != null && existing.Status == "F")
            {
                UiPopup.Message(who + " is already on your Friend List.");
                return;
            }
            if (existing == null)
            {
                store.Friends.Add(existing = new SocialStore.Friend { Name = who });
            }
            existing.Status = "F";
            store.Save();
            ChatBox.System(who + SocialNet.T("10810", " has accepted your friend request."));
            Load();
        }

        private static void RemoveSelected()
        {
            // Removal works only from the friend tab; on the block tab the same message is shown
            // as when nothing is selected.
            Entry e = SelectedEntry;
            if (e == null || DenyTab)
            {
                UiPopup.Message(SocialNet.T("10537", "No friend selected."));
                return;
            }
            UiPopup.Show(SocialNet.T("11192", "Delete %s from your Friend List?", e.Name), id =>
            {
                if (id == "ID_POPUP_YES")
                {
                    Remove(e.Name);
                }
            });
        }

        public static void Remove(string name)
        {
            if (SocialNet.Online)
            {
                SocialNet.Request("friend.remove", new Dictionary<string, object> { ["name"] = name }, r =>
                {
                    if (!MiniJson.B(r, "ok"))
                    {
                        UiPopup.Message(SocialNet.Err(r));
                        return;
                    }
                    ChatBox.System(SocialNet.T("10833", "%s has been deleted from your Friend List.", name));
                    Selected = -1;
                    Load();
                });
                return;
            }
            SocialStore store = SocialStore.Current;
            // Only entries that are not "B" are removed, so a block with the same name is left in
            // place.
            store.Friends.RemoveAll(x => x.Name == name && x.Status != "B");
            store.Save();
            ChatBox.System(SocialNet.T("10833", "%s has been deleted from your Friend List.", name));
            Selected = -1;
            Load();
        }

        /// <summary>
        /// The self check compares case-insensitively against the profile name. With no profile the
        /// comparison is against null and fails, because name is already known to be non-empty.
        /// </summary>
        public static void Block(string name)
        {
            if (string.IsNullOrWhiteSpace(name))
            {
                return;
            }
            if (string.Equals(name, PlayerProfile.Current?.Name, StringComparison.OrdinalIgnoreCase))
            {
                UiPopup.Message(SocialNet.T("11182", "You cannot block yourself."));
                return;
            }
            if (SocialNet.Online)
            {
                SocialNet.Request("friend.block", new Dictionary<string, object> { ["name"] = name }, r =>
                {
                    if (!MiniJson.B(r, "ok"))
                    {
                        UiPopup.Message(SocialNet.Err(r));
                        return;
                    }
                    ChatBox.System(SocialNet.T("11274", "%s has been blocked.", name));
                    Selected = -1;
                    Load();
                });
                return;
            }
            string who = SocialStore.AiName(name);
            if (who == null)
            {
                UiPopup.Message(name + " does not exist.");
                return;
            }
            SocialStore store = SocialStore.Current;
            // An existing friend with this name is changed to "B" rather than duplicated, so the
            // next Load moves it from List to Blocked.
            SocialStore.Friend existing = store.Friends.FirstOrDefault(x => x.Name == who);
            if (existing != null && existing.Status == "B")
            {
                UiPopup.Message(SocialNet.T("11183", "%s is already blocked.", who));
                return;
            }
            if (existing == null)
            {
                store.Friends.Add(existing = new SocialStore.Friend { Name = who });
            }
            // Unlike Add, the offline block posts no chat message.
            existing.Status = "B";
            store.Save();
            Selected = -1;
            Load();
        }

        /// <summary>
        /// Offline, the blocked entry is deleted from the store rather than changed back to a
        /// friend, and entries with any other status are left untouched. Online, Selected resets
        /// only after an ok reply.
        /// </summary>
        public static void Unblock(string name)
        {
            if (SocialNet.Online)
            {
                SocialNet.Request("friend.unblock", new Dictionary<string, object> { ["name"] = name }, r =>
                {
                    if (!MiniJson.B(r, "ok"))
                    {
                        UiPopup.Message(SocialNet.Err(r));
                        return;
                    }
                    ChatBox.System(SocialNet.T("11181", "%s has been removed from the block list.", name));
                    Selected = -1;
                    Load();
                });
                return;
            }
            SocialStore store = SocialStore.Current;
            store.Friends.RemoveAll(x => x.Name == name && x.Status == "B");
            store.Save();
            Selected = -1;
            Load();
        }

        /// <summary>Friend pushes from the server; the screen reloads when it is open.</summary>
        public static void OnPush(string t, Dictionary<string, object> m)
        {
            // Push types that are not listed here are ignored.
            switch (t)
            {
                case "friend.request":
                {
                    string from = MiniJson.S(m, "from", null);
                    // Yes sends accept = true, and any other button sends false. The dialog
                    // reloads from the reply callback only if it is still open at that time.
                    UiPopup.Show(from + SocialNet.T("10569", " has requested to add you as their friend. Add them to your Friend List?"),
                        id => SocialNet.Request("friend.answer",
                            new Dictionary<string, object> { ["name"] = from, ["accept"] = id == "ID_POPUP_YES" },
                            _ =>
                            {
                                if (view)
                                {
                                    Load();
                                }
                            }));
                    return;
                }
                case "friend.answer":
                    ChatBox.System(MiniJson.S(m, "from", null) +
                                   (MiniJson.B(m, "accept")
                                       ? SocialNet.T("10810", " has accepted your friend request.")
                                       : SocialNet.T("10811", " has declined your friend request.")));
                    if (view) Load();
                    return;
                case "friend.removed":
                    // The first placeholder is the sender and the second is this player's own
                    // name, or "you" when there is no profile.
                    ChatBox.System(SocialNet.T("10832", "%s has deleted %s from the Friend List.",
                        MiniJson.S(m, "from", null), PlayerProfile.Current?.Name ?? "you"));
                    if (view) Load();
                    return;
                case "friend.online":
                    // The logon notice appears only for an online change and only when the option
                    // is enabled, but the open dialog reloads for every status change.
                    if (MiniJson.B(m, "online") && GameOptions.FriendTeamNotify)
                    {
                        ChatBox.System(SocialNet.T("11412", "[Friend] %s has logged on.", MiniJson.S(m, "name", null)));
                    }
                    if (view) Load();
                    return;
                case "friend.changed":
                    if (view) Load();
                    return;
            }
        }
    }
}
