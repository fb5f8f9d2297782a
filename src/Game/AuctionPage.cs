/*
 * Shows the player's auction listings on one page with three tab filters, a five-row scrolling
 * window, per-row action buttons, and a registration dialog for new auctions. Setup wires the
 * handlers and calls Load, which fetches listings asynchronously and then calls Fill to redraw tab
 * counts, tab highlights and rows. Tabs, scroll arrows, row buttons and the row wells all reach a
 * listing through At, which indexes the current tab's filtered list offset by the shared scroll
 * field. AuctionRegister keeps its dialog state in static fields between Show and Submit. Each
 * finished cancel, take or registration ends in Load, which redraws the page.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using DriftCity.Net;
using DriftCity.UI;

namespace DriftCity.Game {
    /// <summary>
    /// The Auction House page: three tabs (everything in progress, your listings, sold
    /// listings), five rows showing item, price and date with the row's cancel, receive
    /// and status buttons, the item's tooltip on hover, and drop wells for registering
    /// new auctions. A click on a finished row tells what happened.
    /// </summary>
    public static class AuctionPage {
        /// <summary>
        /// Visible row count; Fill also uses it to cap how far the list can scroll.
        /// </summary>
        public const int Rows = 5;

        public enum Tab { All, Selling, Sold }

        static NuiView page;
        static Tab tab;
        static int scroll;
        /// <summary>
        /// Replaced as a whole by each Load response; every tab filter and count reads it.
        /// </summary>
        static List<AuctionListing> mine = new List<AuctionListing>();

        static PlayerProfile P => PlayerProfile.Current;
        static UiManager Ui => UiManager.Instance;

        public static NuiView View => page;
        public static IReadOnlyList<AuctionListing> Mine => mine;
        public static Tab Current => tab;

        public static void Setup(NuiView v) {
            page = v;
            // With no page view, no handlers are wired and Load is never called.
            if (!page) return;
            tab = Tab.All;
            scroll = 0;
            Ui.On("ID_INVEN_EXCHANGE_TAB_ALL", _ => ShowTab(Tab.All));
            Ui.On("ID_INVEN_EXCHANGE_TAB_SELL", _ => ShowTab(Tab.Selling));
            Ui.On("ID_INVEN_EXCHANGE_TAB_SOLD", _ => ShowTab(Tab.Sold));

            // Each row's buttons act on that row's listing; the row's well shows the
            // listed item and takes items dropped on it for registration.
            for (int row = 1; row <= Rows; row++) {
                // Per-iteration copy, so each lambda keeps its own row instead of sharing the loop
                // variable's final value.
                int index = row - 1;
                foreach (string part in new[] { "D", "C", "E" })
                    Ui.On("ID_INVEN_EXCHANGE_SLOT_" + row + "_" + part, _ => RowButton(index));
                var well = page.Control("ID_INVEN_EXCHANGE_SLOT_" + row);
                if (!well) continue;
                var slot = ItemSlot.On((RectTransform)well.transform);
                // Read lazily, so the well follows the current tab and scroll rather than the
                // listing present at setup.
                slot.Entry = () => At(index)?.Goods?.Entry();   // same icon/count/tooltip as other slots
                slot.Accept = e => e != null && ItemUse.Tradeable(e);
                // Passing -1 as the car slot marks a bag item rather than a garage car.
                slot.Dropped = e => AuctionRegister.Show(e, -1);
            }

            // The register drop well (3090001): dragging an item in registers it.
            var register = page.Controls.FirstOrDefault(c => c.Data.Id == 3090001);
            // Gets the same accept and drop rules as the row wells, but shows no listing of its
            // own.
            if (register) {
                var slot = ItemSlot.On((RectTransform)register.transform);
                slot.Accept = e => e != null && ItemUse.Tradeable(e);
                slot.Dropped = e => AuctionRegister.Show(e, -1);
            }
            // Register a car: a plain line under the list opens the garage picker.
            var all = page.Control("ID_INVEN_EXCHANGE_TAB_ALL");
            if (all) {
                var link = OriginalMenus.Cell(all, "car link", new Vector2(4f, 392f), new Vector2(300f, 18f));
                OriginalMenus.Caption(link, "text", "Register a car...  (drop items here to register them)",
                    "Calibri 12 700", new Color(1f, 0.85f, 0.4f), TextAnchor.MiddleLeft).raycastTarget = true;
                OriginalMenus.Clickable(link, PickCar);
            }
            // The scrollbar's arrows step the list one row at a time.
            var bar = page.Control("ID_INVEN_EXCHANGE_SCROLLBAR");
            if (bar) {
                OriginalMenus.Clickable(OriginalMenus.Cell(bar, "up", new Vector2(0f, 0f), new Vector2(22f, 24f)),
                    () => { scroll = Mathf.Max(0, scroll - 1); Fill(); });
                OriginalMenus.Clickable(OriginalMenus.Cell(bar, "down", new Vector2(0f, 310f), new Vector2(22f, 24f)),
                    () => { scroll++; Fill(); });              // clamped when filling
            }
            Load();
        }

        /// <summary>
        /// Selling and Sold keep only the player's own listings, while All keeps every listing
        /// whose status is not "taken", including ones where Mine is false.
        /// </summary>
        static IEnumerable<AuctionListing> Filter(Tab t) => t switch {
            Tab.Selling => mine.Where(l => l.Status == "open" && l.Mine),
            Tab.Sold => mine.Where(l => l.Status == "sold" && l.Mine),
            _ => mine.Where(l => l.Status != "taken"),      // "all in progress": open, awaiting receipt…
        };

        /// <summary>
        /// Rebuilt on every access, so each At call filters mine again.
        /// </summary>
        static List<AuctionListing> Shown => Filter(tab).ToList();

        static AuctionListing At(int row) {
            var list = Shown;
            // Example: with scroll 3, row 2 reads list index 5; an index past the end gives null
            // and leaves the row empty.
            int i = scroll + row;
            return i >= 0 && i < list.Count ? list[i] : null;
        }

        /// <summary>
        /// Fetches the player's own listings and fills the page with them.
        /// </summary>
        public static void Load() {
            // The reply can arrive after the page is gone, so the callback checks page before
            // storing or drawing.
            AuctionMarket.Mine(list => {
                if (!page) return;
                mine = list;
                Fill();
            });
        }

        /// <summary>
        /// Switching tabs always starts the new list at its top.
        /// </summary>
        public static void ShowTab(Tab t) { tab = t; scroll = 0; Fill(); }

        static void Fill() {
            if (!page) return;
            // All three counts are refreshed regardless of which tab is selected.
            page.SetText("ID_INVEN_EXCHANGE_ALL_COUNT", Filter(Tab.All).Count().ToString());
            page.SetText("ID_INVEN_EXCHANGE_SELL_COUNT", Filter(Tab.Selling).Count().ToString());
            page.SetText("ID_INVEN_EXCHANGE_SOLD_COUNT", Filter(Tab.Sold).Count().ToString());
            foreach (var (name, t) in new[] { ("ALL", Tab.All), ("SELL", Tab.Selling), ("SOLD", Tab.Sold) }) {
                page.SetVisible("ID_INVEN_EXCHANGE_TAB_" + name + "IMG", t == tab);
                page.SetVisible("ID_INVEN_EXCHANGE_" + name + "_COUNT", true);
            }
            var shown = Shown;
            // Example: with 7 listings the scroll is capped at 7 - 5 = 2, so a scroll of 9 becomes
            // 2; with 3 listings it is capped at 0. This clamp also bounds the down arrow, which
            // increments without limit.
            scroll = Mathf.Clamp(scroll, 0, Mathf.Max(0, shown.Count - Rows));
            for (int row = 1; row <= Rows; row++) {
                var l = At(row - 1);
                string s = "ID_INVEN_EXCHANGE_SLOT_" + row;
                foreach (var part in new[] { "_NAME", "_MITO", "_DATE" })
                    page.SetVisible(s + part, l != null);
                var well = page.Control(s);
                // Drops the previous row's tile first so redraws do not stack tiles in the well.
                if (well) OriginalMenus.Remove(well.transform, "item");
                // The upgrade badge is visible only for parts with Enhance above zero, though its
                // text is set for any part.
                bool rare = l?.Goods != null && l.Goods.Kind == "part" && l.Goods.Enhance > 0;
                page.SetVisible("ID_INVEN_EXCHANGE_UPGRADE" + row.ToString("00"), rare);
                page.SetVisible(s + "_C", l != null && l.Status == "open" && l.Mine);   // [cancel register]
                page.SetVisible(s + "_E", l != null && l.Waiting);                      // [receive the item]
                page.SetVisible(s + "_D", l != null && l.Status == "sold");             // [payment status]
                if (l == null) continue;
                if (l.Goods != null && l.Goods.Kind == "part")
                    page.SetText("ID_INVEN_EXCHANGE_UPGRADE" + row.ToString("00"), "+" + l.Goods.Enhance);
                string status = l.Status switch {
                    "open" => "Selling",
                    "sold" => "Sold to " + l.Buyer,
                    "expired" => "Expired",
                    "won" => "Won",
                    "cancelled" => "Cancelled",
                    _ => l.Status,
                };
                page.SetText(s + "_NAME", l.Name);
                page.SetText(s + "_MITO", l.Status == "sold" ? l.SoldPrice.ToString("N0") + " mito"
                                                             : l.Price.ToString("N0") + " mito");
                // Open listings show their end time and all others their close time; Math.Max
                // keeps a negative stamp at the Unix epoch.
                long stamp = l.Status == "open" ? l.EndsAt : l.ClosedAt;
                var when = DateTimeOffset.FromUnixTimeMilliseconds(Math.Max(0, stamp)).ToLocalTime();
                // Example: an open listing reads "Selling - until 2024-05-01 18:30", a sold one
                // "Sold to X 2024-05-01".
                page.SetText(s + "_DATE", l.Status == "open"
                    ? status + " - until " + when.ToString("yyyy-MM-dd HH:mm")
                    : status + " " + when.ToString("yyyy-MM-dd"));
                if (well && l.Goods != null) {
                    RectTransform tile;
                    if (l.Goods.IsCar) {
                        tile = NuiView.NewRect("item", well.transform);
                        tile.anchoredPosition = new Vector2(8, -4);
                        tile.sizeDelta = new Vector2(64, 64);
                        var img = tile.gameObject.AddComponent<RawImage>();
                        img.texture = OriginalMenus.CarImage(OriginalMenus.CarKeys, l.Goods.CarInfo, out var uv);
                        img.uvRect = uv;
                        // The image is hidden when CarImage returns no texture.
                        img.enabled = img.texture;
                    } else {
                        var e = l.Goods.Entry();
                        tile = OriginalMenus.ItemTile(well.transform, new Vector2(8, 4), new Vector2(64, 64),
                            e.Icon, e.Name, ItemCatalog.Swatch(e), e.Count, 1f);
                    }
                    // the slot owns the drag and the hover (a child image's graphic would
                    // swallow the slot's events)
                    tile.GetComponent<Graphic>().raycastTarget = false;
                }
            }
        }

        /// <summary>A row button: cancels an open registration of your own, receives a
        /// waiting result, and tells the outcome of a sold one.</summary>
        static void RowButton(int row) {
            // The row is zero-based and goes through At, so it acts on whatever listing is drawn
            // there now.
            var l = At(row);
            if (l == null) return;
            // Checks run in order: own open listing, then a waiting result, then a sold one; a
            // listing that matches several goes to the first match.
            if (l.Status == "open" && l.Mine) {
                UiPopup.Show($"Cancel the auction of {l.Name}?\nThe registration tax ({l.Fee:N0} Mito) is not returned.", id => {
                    if (id != "ID_POPUP_YES") return;
                    AuctionMarket.Cancel(l, (ok, err) => {
                        if (!ok) UiPopup.Message(err ?? "The server refused that.");
                        // Runs on success and failure alike, so the page reloads to whatever the
                        // server now holds.
                        Done();
                    });
                }, new[] { "ID_POPUP_YES", "ID_POPUP_NO" });
                return;
            }
            if (l.Waiting) {
                AuctionMarket.Take(l, (ok, err) => {
                    if (ok) {
                        AudioLibrary.PlaySfx("sfx/SID_ITEM_DROP_GET1");
                        ChatBox.System(l.Name + " is back in your " + (l.Goods != null && l.Goods.IsCar ? "garage" : "inventory") + ".");
                    } else UiPopup.Message(err ?? "The server refused that.");
                    Done();
                });
                return;
            }
            if (l.Status == "sold")
                UiPopup.Message($"{l.Name} was sold to {l.Buyer} for {l.SoldPrice:N0} Mito.\nThe Mito was sent to your notes (Community window, F1).");
        }

        /// <summary>
        /// Shared follow-up for cancel and take: refreshes the open inventory and the HUD, then
        /// refetches the listings.
        /// </summary>
        static void Done() {
            InventoryWindow.RefreshIfOpen();
            GameFlow.Instance?.RefreshHud();
            Load();
        }

        /// <summary>Picks a garage car to register.</summary>
        static void PickCar() {
            if (P == null) return;
            var rows = new List<ListWindow.Row>();
            for (int i = 0; i < P.Cars.Count; i++) {
                // Per-iteration copy for the row's click lambda.
                int slot = i;
                var car = P.Cars[i];
                // Checked with count 1 and price 1 only to get an eligibility reason; a car with a
                // reason gets no button label and a disabled row.
                string reason = AuctionMarket.CheckRegister(null, slot, 1, 1, out _);
                rows.Add(new ListWindow.Row(OriginalMenus.CarName(car), reason ?? "Can be registered",
                    reason == null ? "Register" : null,
                    () => { ListWindow.CloseOpen(); AuctionRegister.Show(null, slot); }, reason == null));
            }
            ListWindow.Show("Register a car for auction", rows,
                $"Registration tax {AuctionMarket.FeePct:0.##}% of the price; unsold cars come back after {7} days.",
                width: 620, height: 520);
        }
    }

    /// <summary>
    /// The registration window for an item dropped on a well or a garage car: price and
    /// count fields with ± buttons and the notices. For a bag item the count is at most
    /// its stack; a garage car has no count.
    /// </summary>
    public static class AuctionRegister {
        /// <summary>
        /// The one registration window that is open; Close clears it.
        /// </summary>
        static NuiView view;
        static BagEntry entry;
        /// <summary>
        /// Garage slot of the car being registered, or -1 for a bag item.
        /// </summary>
        static int carSlot;
        static int count;
        /// <summary>
        /// Upper limit for count: the bag stack size, or 1 for a car.
        /// </summary>
        static int max;

        static PlayerProfile P => PlayerProfile.Current;

        public static bool IsOpen => view;
        public static NuiView View => view;

        /// <summary>entry for a bag item, or car for a garage car (slot index).</summary>
        public static void Show(BagEntry e, int car) {
            var ui = UiManager.Instance;
            if (!ui || P == null) return;
            // Players below level 1 get a message and no window.
            if (P.Level < 1) { UiPopup.Message(MissionText.Get("11828", 1)); return; }
            if (e != null && !ItemUse.Tradeable(e)) { UiPopup.Message(MissionText.Get("10445")); return; }
            // Any earlier window is closed first, so the static fields describe only this
            // registration.
            Close();
            view = ui.Open(1760000);
            if (!view) return;
            entry = e;
            carSlot = car;
            // Example: a stack of 12 gives max 12 and starts count at 12; a car, or an entry with
            // count 0, gives 1.
            max = e != null ? Mathf.Max(1, e.Count) : 1;
            count = max;
            view.SetText("ID_AUCTIONITEM_TEXT1", MissionText.Get("10446"));
            view.SetText("ID_AUCTIONITEM_TEXT2", MissionText.Get("10447"));
            view.SetVisible("ID_AUCTIONITEM_TEXT1", true);
            view.SetVisible("ID_AUCTIONITEM_TEXT2", true);
            var price = view.Control("ID_AUCTIONITEM_PRICE")?.Input;
            if (price) {
                price.contentType = InputField.ContentType.IntegerNumber;
                price.characterLimit = 10;
                price.text = Suggest().ToString();
            }
            var c = view.Control("ID_AUCTIONITEM_COUNT")?.Input;
            if (c) {
                c.contentType = InputField.ContentType.IntegerNumber;
                c.characterLimit = 4;
                // Typed text is clamped to 0..max without rewriting the field, and text that does
                // not parse leaves count unchanged.
                c.onValueChanged.AddListener(s => { if (int.TryParse(s, out var n)) count = Mathf.Clamp(n, 0, max); });
            }
            SetCount(count);
            view.SetEnabled("ID_AUCTIONITEM_COUNT_PLUS", max > 1);
            view.SetEnabled("ID_AUCTIONITEM_COUNT_MINUS", max > 1);
            // The ± buttons go through SetCount, which clamps to 1..max.
            ui.On("ID_AUCTIONITEM_COUNT_PLUS", _ => SetCount(count + 1));
            ui.On("ID_AUCTIONITEM_COUNT_MINUS", _ => SetCount(count - 1));
            ui.On("ID_AUCTIONITEM_OK", _ => Ok());
            ui.On("ID_AUCTIONITEM_CANCEL", _ => Close());
        }

        /// <summary>A starting point until they type one: the goods' value; items are
        /// never suggested below 100.</summary>
        static long Suggest() {
            // A car in a valid slot is priced from its value; an out-of-range slot falls back to
            // 100000.
            if (entry == null)
                return carSlot >= 0 && carSlot < P.Cars.Count
                    ? new AuctionGoods { Kind = "car", Car = P.Cars[carSlot] }.Value() : 100000;
            // Maps the bag kind to auction goods: parts carry type, grade and enhance level, shop
            // items their item id and count, everything else its id and count.
            var g = entry.Kind == BagKind.Part ? new AuctionGoods { Kind = "part", Type = entry.Part.Type, Grade = entry.Part.Grade, Enhance = entry.Part.Enhance }
                : entry.Kind == BagKind.Shop   ? new AuctionGoods { Kind = "shop", ItemId = entry.ItemId, Count = entry.Count }
                :                                new AuctionGoods { Kind = "stack", Id = entry.Id, Count = entry.Count };
            // The floor of 100 applies only to bag items, not to cars.
            return Math.Max(100, g.Value());
        }

        static void SetCount(int n) {
            count = Mathf.Clamp(n, 1, max);
            var c = view ? view.Control("ID_AUCTIONITEM_COUNT")?.Input : null;
            // Writing without notify keeps the onValueChanged listener from clamping count a
            // second time.
            if (c) c.SetTextWithoutNotify(count.ToString());
        }

        /// <summary>
        /// An empty or non-numeric price, or no open view, gives 0, which is passed on to
        /// CheckRegister.
        /// </summary>
        static long Price() => long.TryParse(view ? view.GetInput("ID_AUCTIONITEM_PRICE") : "", out var p) ? p : 0;

        /// <summary>The window's OK: start a registration, first asking about the tax.</summary>
        public static void Ok() => Submit(count, Price(), ask: true);

        /// <summary>
        /// The validated submit. Checks the gates, optionally asks about the tax once,
        /// then hands to the server. A rejection comes back and is shown.
        /// </summary>
        public static void Submit(int n, long price, bool ask) {
            // The goods built by the check supply the name for the confirmation text.
            string why = AuctionMarket.CheckRegister(entry, carSlot, n, price, out var goods);
            if (why != null) { UiPopup.Message(why); return; }
            long fee = AuctionMarket.Fee(price);
            // Copied into locals because the server callback runs later, when a new Show may
            // already have replaced the static fields.
            var e = entry;
            int car = carSlot;
            void go() {
                Close();
                AuctionMarket.Register(e, car, n, price, (ok, error) => {
                    if (!ok) UiPopup.Message(string.IsNullOrEmpty(error) ? "The registration failed." : error);
                    InventoryWindow.RefreshIfOpen();
                    // The car is respawned only for a successful car registration whose slot is at
                    // or below the current car index; with no profile the index is taken as 0.
                    if (car >= 0 && ok && car <= (P?.CurrentCar ?? 0)) GameFlow.Instance?.RespawnCar();   // it left the lot
                    AuctionPage.Load();
                });
            }
            if (!ask) { go(); return; }
            // Puts FeePct, formatted with two decimals (5 becomes "5.00"), in place of the "%2.2f"
            // placeholder in the text.
            string tax = MissionText.Get("10444", fee).Replace("%2.2f", AuctionMarket.FeePct.ToString("0.00"));
            // The " xN" suffix appears only when more than one unit is being registered.
            UiPopup.Show($"{goods.Name()}{(n > 1 ? $" x{n}" : "")}  {price:N0} Mito\n{tax}",
                id => { if (id == "ID_POPUP_YES") go(); }, new[] { "ID_POPUP_YES", "ID_POPUP_NO" });
        }

        public static void Close() {
            // The field is cleared even when the view is already gone, so IsOpen reads false
            // afterwards.
            if (view) UiManager.Instance?.Close(view);
            view = null;
        }
    }
}
