/*
 * Runs the shop history browser, which has three tabs: purchases, gifts sent and gifts received.
 * Open builds the shell, wires its buttons and calls Load. Load fills the three row lists from the
 * server while an online session is active, and from the local shop log otherwise, then calls
 * Fill. Fill paints the current page of the chosen tab. The static view, recv, tab, page and list
 * fields are shared by every handler, and Fill reads them each time it runs. On the Received tab,
 * a pending gift's GET button opens ShowGift, whose accept button calls Accept; Accept asks the
 * server for the gift and then reloads the lists.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DriftCity.Core;
using DriftCity.Net;
using DriftCity.Social;
using DriftCity.UI;
using UnityEngine;
using UnityEngine.UI;

namespace DriftCity.Game
{
    /// <summary>Buying history + gift acceptance, from Vshop-interface-buyhistory-screen.xml,
    /// Vshop-interface-recvgift-screen.xml and cmdshop.fsd showBuyHistory.
    /// Purchases, gifts sent and gifts received come from the server while online and from
    /// the local shop log otherwise.</summary>
    public static class ShopHistory
    {
        static PlayerProfile P => PlayerProfile.Current;
        static NuiView view;
        static NuiView recv;
        /// <summary>
        /// Uses Unity's object-to-bool conversion, so this is false once the view has been
        /// destroyed as well as when it is null.
        /// </summary>
        public static bool IsOpen => view;
        /// <summary>The shell the browser is painted into.</summary>
        public static NuiView View => view;
        /// <summary>
        /// Load assigns new list objects rather than clearing the old ones, so a caller holding an
        /// earlier reference keeps the old contents.
        /// </summary>
        public static IReadOnlyList<Row> Received => received;
        public enum Tab { Bought, Sent, Received }

        /// <summary>
        /// At is in Unix milliseconds, as Fill and ShowGift read it. Sender, Content, NoteId and
        /// Pending are set only for gifts awaiting acceptance, and NoteId is the id that Accept
        /// sends to the server.
        /// </summary>
        public sealed class Row
        {
            public string Item, Other, Currency, Content, Sender;
            public long Price, At;
            public int NoteId;
            public bool Pending;
        }

        /// <summary>
        /// Rows per page, which is also the number of GET buttons, numbered 00 to 13.
        /// </summary>
        public const int Rows = 14;
        static Tab tab;
        static int page;
        static List<Row> bought = new List<Row>(), sent = new List<Row>(), received = new List<Row>();

        public static void Open(Tab start = Tab.Bought)
        {
            AuctionMarket.Hook();
            var ui = UiManager.Instance;
            // Closing first disposes any earlier browser and gift dialog, so reopening never
            // leaves two shells alive.
            Close();
            view = ui.Open(2290000);
            // If the shell fails to open, no handlers are wired and nothing is loaded.
            if (!view) return;
            ((RectTransform)view.transform.Find("origin")).anchoredPosition = new Vector2(-512, 0);
            // The shell's small RECT rows are painted as solid boxes in their C1_1 colour.
            foreach (var c in view.GetComponentsInChildren<NuiControlView>(true))
                if (c.Data.Type == 1 && c.Data.I("I1_1") == null && c.Data.I("C1_1") != null
                    && !c.GetComponent<Graphic>() && NuiControl.TryVec2(c.Data.I("SZ1"), out float w, out float h))
                {
                    var o = NuiView.NewRect("box", c.transform);
                    o.sizeDelta = new Vector2(w, h);
                    // Placed as first sibling so the box paints behind the control's own children;
                    // with raycasting off, clicks still reach the control.
                    o.SetAsFirstSibling();
                    Graphic g = o.gameObject.AddComponent<Image>();
                    g.color = NuiControlView.ParseColor(c.Data.I("C1_1"), Color.gray);
                    g.raycastTarget = false;
                }
            tab = start;
            page = 0;
            ui.On("ID_VSHOP_BUYHISTORY_TAB_BUYHISTORY", _ => ShowTab(Tab.Bought));
            ui.On("ID_VSHOP_BUYHISTORY_TAB_SENDGIFT", _ => ShowTab(Tab.Sent));
            ui.On("ID_VSHOP_BUYHISTORY_TAB_RECVGIFT", _ => ShowTab(Tab.Received));
            // PAGEPREV stops at 0, but PAGENEXT may overshoot; Fill clamps page back to the last
            // page.
            ui.On("ID_VSHOP_BUYHISTORY_PAGEPREV", _ => { page = Mathf.Max(0, page - 1); Fill(); });
            ui.On("ID_VSHOP_BUYHISTORY_PAGENEXT", _ => { page++; Fill(); });
            ui.On("ID_VSHOP_BUYHISTORY_QUIT", _ => Close());
            string[] ord = { "1ST", "2ND", "3RD", "4TH", "5TH", "6TH", "7TH", "8TH" };
            for (int i = 0; i < ord.Length; i++)
            {
                int k = i;
                // Page buttons come in groups of eight, and page / 8 * 8 is the first page of the
                // current group. For example, from page 10 the 3RD button gives 8 + 2 = 10, and
                // 1ST gives 8.
                ui.On("ID_VSHOP_BUYHISTORY_PAGE" + ord[i], _ => { page = page / 8 * 8 + k; Fill(); });
            }
            for (int row = 0; row < Rows; row++)
            {
                int slot = row;
                // The row number is zero-padded, giving GET00 to GET13; slot and k are copied per
                // iteration so each closure keeps its own value.
                ui.On($"ID_VSHOP_BUYHISTORY_TABRECVGIFT_GET{row:00}", _ =>
                {
                    // The row is resolved against the tab and page at click time, not at wiring
                    // time.
                    Row r = At(slot);
                    if (r != null && r.Pending)
                        ShowGift(r);
                });
            }
            // When online, the lists and the table arrive later, through the server callbacks.
            Load();
        }

        static List<Row> Current => tab == Tab.Bought ? bought
            : tab == Tab.Sent ? sent : received;
        static Row At(int row)
        {
            // Flattens page and row into a list index, for example page 2, row 3 gives 2 * 14 + 3
            // = 31; past the end it yields null.
            int i = page * Rows + row;
            return i < Current.Count ? Current[i] : null;
        }

        /// <summary>On a server the purchases, gifts sent and gifts awaiting acceptance all
        /// live there; the local log is only the fallback while offline.</summary>
        public static void Load(Action done = null)
        {
            // Online, two requests are chained: bought and sent are replaced when shop.history
            // answers, but Fill and done run only after gift.list answers too.
            if (OnlineSession.Active)
            {
                SocialNet.Request("shop.history", null, h =>
                {
                    // A missing list is treated as empty, and entries that are not JSON objects
                    // are dropped by OfType.
                    bought = (MiniJson.L(h, "bought") ?? new List<object>()).OfType<Dictionary<string, object>>().Select(RowFromJson).ToList();
                    sent = (MiniJson.L(h, "sent") ?? new List<object>()).OfType<Dictionary<string, object>>().Select(RowFromJson).ToList();
                    SocialNet.Request("gift.list", null, g =>
                    {
                        // Sender is copied into Other because the SENDER column prints Other.
                        // Pending rows carry no price.
                        Row PendingRow(Dictionary<string, object> o) => new Row
                        {
                            Item = MiniJson.S(o, "itemName"), Sender = MiniJson.S(o, "sender"),
                            Other = MiniJson.S(o, "sender"), At = (long)MiniJson.N(o, "sentAt"),
                            Content = MiniJson.S(o, "content"), NoteId = MiniJson.I(o, "id"), Pending = true
                        };
                        var waiting = (MiniJson.L(g, "pending") ?? new List<object>()).OfType<Dictionary<string, object>>().Select(PendingRow).ToList();
                        var got = (MiniJson.L(g, "received") ?? new List<object>()).OfType<Dictionary<string, object>>().Select(RowFromJson).ToList();
                        // Pending gifts come first, so they fill the earliest pages before gifts
                        // already accepted.
                        received = waiting.Concat(got).ToList();
                        Fill();
                        done?.Invoke();
                    });
                });
                // Returning here keeps the offline log from overwriting the server lists.
                return;
            }
            Row R(ShopLog.Entry e) => new Row
            {
                Item = e.Item, Price = e.Price, Currency = e.Currency, Other = e.Other, At = e.At
            };
            var log = ShopLog.Current;
            // Entries whose Kind is not buy, send or recv appear in no tab.
            bought = log.Entries.Where(e => e.Kind == "buy").Select(R).ToList();
            sent = log.Entries.Where(e => e.Kind == "send").Select(R).ToList();
            received = log.Entries.Where(e => e.Kind == "recv").Select(R).ToList();
            Fill();
            done?.Invoke();
        }

        internal static Row RowFromJson(Dictionary<string, object> o) => new Row
        {
            Item = MiniJson.S(o, "item"), Price = (long)MiniJson.N(o, "price"),
            Currency = MiniJson.S(o, "currency", "mito"), Other = MiniJson.S(o, "other"),
            At = (long)MiniJson.N(o, "at")
        };

        /// <summary>
        /// Switching tabs always starts again at the first page.
        /// </summary>
        public static void ShowTab(Tab t) { tab = t; page = 0; Fill(); }

        static void Fill()
        {
            // Load callbacks can arrive after Close, so Fill does nothing without a live view.
            if (!view) return;
            // A missing header control gives a default width of 100.
            float W(string id) => view.Control(id) ? ((RectTransform)view.Control(id).transform).sizeDelta.x : 100;
            // Ceiling division with a floor of one page: 0 rows give 1 page, and 29 rows give (29
            // + 13) / 14 = 3 pages.
            int pages = Mathf.Max(1, (Current.Count + Rows - 1) / Rows);
            page = Mathf.Clamp(page, 0, pages - 1);
            foreach (var (tag, which) in new[] { ("BUYHISTORY", Tab.Bought), ("SENDGIFT", Tab.Sent), ("RECVGIFT", Tab.Received) })
                OriginalMenus.Pressed(view.Control("ID_VSHOP_BUYHISTORY_TAB_" + tag), which == tab);
            foreach (string c in new[] { "DATE", "ITEM", "PRICE" })
                view.SetVisible("ID_VSHOP_BUYHISTORY_TABBUY_" + c, tab == Tab.Bought);
            foreach (string c in new[] { "DATE", "ITEM", "PRICE", "RECIEVER" })
                view.SetVisible("ID_VSHOP_BUYHISTORY_TABSENDGIFT_" + c, tab == Tab.Sent);
            foreach (string c in new[] { "DATE", "ITEM", "SENDER" })
                view.SetVisible("ID_VSHOP_BUYHISTORY_TABRECVGIFT_" + c, tab == Tab.Received);
            string[] ord = { "1ST", "2ND", "3RD", "4TH", "5TH", "6TH", "7TH", "8TH" };
            int first = page / 8 * 8;
            for (int i = 0; i < ord.Length; i++)
            {
                string id = "ID_VSHOP_BUYHISTORY_PAGE" + ord[i];
                // Only buttons for existing pages are shown, labelled from 1; with 3 pages, only
                // the first three buttons of group zero show.
                view.SetVisible(id, first + i < pages);
                view.SetText(id, (first + i + 1).ToString());
                NuiControlView b = view.Control(id);
                if (b) b.Selected = first + i == page;
            }
            var lb = view.Control("ID_VSHOP_BUYHISTORY_LB");
            if (!lb) return;
            // The rows container is discarded and rebuilt on every Fill, so cells from an earlier
            // page or tab never remain.
            OriginalMenus.Remove(lb.transform, "rows");
            RectTransform rows = NuiView.NewRect("rows", lb.transform);
            rows.sizeDelta = new Vector2(801, 457);
            // Table fields keep the x offsets of the header controls, measured from the list box.
            float x0 = ((RectTransform)lb.transform).anchoredPosition.x;
            // A missing header control puts its column at x 0.
            float X(string id) => view.Control(id) ? ((RectTransform)view.Control(id).transform).anchoredPosition.x - x0 : 0;
            string sprefix = tab == Tab.Bought ? "TABBUY" : tab == Tab.Sent ? "TABSENDGIFT" : "TABRECVGIFT";
            string[] cols = tab == Tab.Bought ? new[] { "DATE", "ITEM", "PRICE" }
                : tab == Tab.Sent ? new[] { "DATE", "ITEM", "PRICE", "RECIEVER" } : new[] { "DATE", "ITEM", "SENDER" };
            for (int row = 0; row < Rows; row++)
            {
                Row r = At(row);
                // Set before the null check, so GET buttons on empty rows are hidden as well.
                view.SetVisible($"ID_VSHOP_BUYHISTORY_TABRECVGIFT_GET{row:00}", tab == Tab.Received && r != null && r.Pending);
                if (r == null) continue;
                foreach (string c in cols)
                {
                    string src = "ID_VSHOP_BUYHISTORY_" + sprefix + "_" + c;
                    RectTransform cell = NuiView.NewRect(c + row, rows);
                    // Rows are 32 units apart, starting 5 down, with cells inset 6 units on each
                    // side. For example, row 2 sits at y = -(5 + 64) = -69.
                    cell.anchoredPosition = new Vector2(X(src) + 6, -(5 + 32 * row));
                    cell.sizeDelta = new Vector2(W(src) - 12, 30);
                    // Negative timestamps show as the Unix epoch. Only "mileage" is labelled
                    // mileage and every other currency shows as Mito; the RECIEVER and SENDER
                    // columns both print Other.
                    string text = c == "DATE" ? DateTimeOffset.FromUnixTimeMilliseconds(Math.Max(0, r.At)).ToLocalTime().ToString("yyyy-MM-dd HH:mm")
                        : c == "ITEM" ? r.Item
                        : c == "PRICE" ? (r.Currency == "mileage" ? $"{r.Price:N0} mileage" : $"{r.Price:N0} Mito")
                        : r.Other;
                    // The caption's shadow, if it has one, is turned off.
                    if (OriginalMenus.Caption(cell, "t", text, "Trebuchet MS 14 700", new Color(0.08f, 0.10f, 0.14f), c == "ITEM" ? TextAnchor.MiddleLeft : TextAnchor.MiddleCenter, false).TryGetComponent(out Shadow sh))
                        sh.enabled = false;
                }
            }
        }

        /// <summary>recvgift-screen: shows a pending gift with its sender, date, message and
        /// an item tile.</summary>
        public static void ShowGift(Row r)
        {
            UiManager ui = UiManager.Instance;
            // Only one gift dialog is kept: an earlier one is closed before the new one opens.
            if (recv) ui.Close(recv);
            recv = ui.Open(2850000);
            if (!recv) return;
            recv.SetText("ID_VSHOP_RECVGIFT_SAMPLE_NAME", r.Item);
            recv.SetText("ID_VSHOP_RECVGIFT_TXT_SENDER", r.Sender);
            recv.SetText("ID_VSHOP_RECVGIFT_TXT_SENDDATE", DateTimeOffset.FromUnixTimeMilliseconds(Math.Max(0, r.At)).ToLocalTime().ToString("yyyy-MM-dd"));
            recv.SetText("ID_VSHOP_RECVGIFT_TXT_COMMENT", r.Content);
            recv.SetText("ID_VSHOP_RECVGIFT_SAMPLE_DATE", "");
            recv.SetText("ID_VSHOP_RECVGIFT_SAMPLE_EXPIREDATE", MissionText.Get("10282"));
            NuiControlView tile = recv.Control("ID_VSHOP_RECVGIFT_SAMPLE_POS");
            if (tile)
            {
                tile.SetText("");
                OriginalMenus.ItemTile(tile.transform, Vector2.zero, new Vector2(64, 64), null, r.Item);
            }
            ui.On("ID_VSHOP_RECVGIFT_ACCEPT", _ => Accept(r, null));
            // Remind-later only closes the dialog; the gift stays pending on the server.
            ui.On("ID_VSHOP_RECVGIFT_REMINDLATER", _ => { if (recv) ui.Close(recv); recv = null; });
        }

        /// <summary>Asks the server to deliver the gift, then reloads the lists.</summary>
        public static void Accept(Row r, Action<bool> done)
        {
            // On failure the server's error is shown and the dialog stays open. On success a sound
            // plays, a chat line is posted, the car is refreshed and the dialog closes.
            SocialNet.Request("gift.accept", new Dictionary<string, object> { ["id"] = r.NoteId }, res =>
            {
                bool ok = MiniJson.B(res, "ok");
                if (!ok) UiPopup.Message(SocialNet.Err(res));
                else
                {
                    AudioLibrary.PlaySfx("sfx/SID_ITEM_DROP_GET1");
                    ChatBox.System($"You accepted {r.Item} from {r.Sender}.");
                    GameFlow g = GameFlow.Instance;
                    // The car is respawned, repainted and has its stats re-applied only when a
                    // GameFlow instance exists.
                    if (g) { g.RespawnCar(); g.RepaintCar(); g.ApplyCarStats(); }
                    if (recv) UiManager.Instance?.Close(recv);
                    recv = null;
                }
                // Reloads after success and failure alike, so the lists follow the server's state
                // either way; done gets the ok flag.
                Load();
                done?.Invoke(ok);
            });
        }

        public static void Close()
        {
            var ui = UiManager.Instance;
            // The UI manager is checked because it may already be gone; both fields are cleared
            // either way.
            if (recv && ui) ui.Close(recv);
            if (view && ui) ui.Close(view);
            recv = null;
            view = null;
        }
    }

    /// <summary>A retail duration and its price; a day count of zero or less is unlimited.</summary>
    public struct PeriodPrice
    {
        public int Days;
        public long Price;
        /// <summary>
        /// Zero or negative days count as unlimited.
        /// </summary>
        public bool Unlimited => Days <= 0;
        /// <summary>
        /// For example, Days 7 and Price 500 give "7D 500", and Days 0 gives "Unlimited 500".
        /// </summary>
        public override string ToString() => Unlimited ? $"Unlimited {Price}" : $"{Days}D {Price}";
    }
}
