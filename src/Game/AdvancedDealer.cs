/*
 * Runs the car shop screen: it reads two shop tables once into per-car rows, builds a list of
 * entries for the current tab and filter, and draws the selected entry into a menu strip, a detail
 * board, a price panel, a wish list, an optional parts list and a 3D showroom behind the art. Open
 * creates the views, wires their buttons to static handlers and calls ShowTab. Tab, filter and
 * selection changes go through Rebuild or Refresh, which redraw the panels from the shared static
 * fields. Buying and selling run a Check method, a confirmation popup, then a Progress call whose
 * reply rebuilds the list. Closing runs Cleanup through the close callback, which releases the
 * showroom and nulls the views so Refresh does nothing until the next Open.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using DriftCity.UI;
using DriftCity.Core;
using DriftCity.Net;
using DriftCityData = DriftCity.DriftCityData;

// The advanced car dealer the shop opens into: the front page, the showroom behind it and
// the cluster of windows hanging off the buttons.
namespace DriftCity.Game
{
    /// <summary>The car shop: menu + detail + Mito + wish list over a real showroom.</summary>
    public static class AdvancedDealer
    {
        /// <summary>
        /// Buy and Reward split the dealer's cars between them by coupon and MakeType; Sell lists
        /// the player's own garage instead.
        /// </summary>
        public enum Tab { Buy, Sell, Reward }

        // 0:new 1:popular 2:duffy 3:all, 4..12: the nine grades.
        public const int FilterNew = 0, FilterPopular = 1, FilterDuffy = 2, FilterAll = 3;

        /// <summary>True while the dealer screen is open.</summary>
        public static bool IsOpen => bg;

        public static Tab CurrentTab => tab;
        /// <summary>
        /// Values 0 to 3 are the three tag filters and All; 4 to 12 are grades 1 to 9, so grade =
        /// Filter - FilterAll (filter 6 means grade 3).
        /// </summary>
        public static int Filter => filter;

        /// <summary>What the strip is filtered to, in strip order.</summary>
        public static IReadOnlyList<Entry> Entries => entries;

        /// <summary>
        /// Null when the list is empty, since Rebuild then sets selected to -1, and for any index
        /// outside the list; the panels test for null before reading it.
        /// </summary>
        public static Entry Selection => selected < 0 || selected >= entries.Count ? null : entries[selected];
        /// <summary>
        /// These views are null while the shop is closed, because Cleanup clears them; Related is
        /// also null whenever the parts list is not up.
        /// </summary>
        public static NuiView Menu => menu;
        public static NuiView Detail => detail;
        public static NuiView MitoPanel => mito;
        public static NuiView Related => related;
        public static NuiView WishView => wish;

        // --- tables: vehiclelist carries the shop columns, vehicledisplay the dealer's tags -----
        sealed class CarRow
        {
            public int Display;      // 0 hides the car, 999 sorts it last
            public int MakeType;     // 0 the buy tab, 1 and up the reward tab
            /// <summary>
            /// Zero draws the NOTSELL tag and lock on a sell-tab strip cell; the fallback row uses
            /// 1.
            /// </summary>
            public int Sellable;
            /// <summary>
            /// Read with the invariant culture so a comma locale cannot misread the decimal point;
            /// 0 when the column is missing or unparsable, which RefreshDetail treats as unknown.
            /// </summary>
            public float Length;
            /// <summary>
            /// Tags come from vehicledisplay, which is keyed by UniqueId; every car sharing that id
            /// receives the same three flags.
            /// </summary>
            public bool New, Popular, Duffy;
        }

        /// <summary>
        /// Keyed by VehicleInfo.Index; filled on the first Row call and kept after the shop closes,
        /// so the tables are read once per run.
        /// </summary>
        static Dictionary<int, CarRow> rows;

        /// <summary>
        /// On the first call loads vehiclelist for the shop columns, then vehicledisplay for the
        /// tags; later calls only look up. A car with no row, or a null car, gets a fresh default
        /// row (shown, sellable, MakeType 0, no tags) that is not cached, so each such call
        /// allocates a new one.
        /// </summary>
        static CarRow Row(VehicleInfo v)
        {
            if (rows == null)
            {
                rows = new Dictionary<int, CarRow>();
                // A read or parse failure is logged, and whatever rows were added before it stay
                // in the cache; the table is not retried on later calls because rows is already
                // non-null.
                try
                {
                    XltTable info = XltTable.Parse(DriftCityData.Files.Read(@"init\vehiclelist.xlt"), 3);
                    foreach (var r in info.Rows)
                    {
                        // Rows without a numeric Index are skipped; with duplicate indices the
                        // first row wins.
                        if (!int.TryParse(info.Get(r, "Index"), out int unique)) continue;
                        if (rows.ContainsKey(unique)) continue;
                        // A column that fails to parse leaves its field at 0, the out parameter's
                        // default.
                        int.TryParse(info.Get(r, "Display"), out int d);
                        int.TryParse(info.Get(r, "MakeType"), out int m);
                        int.TryParse(info.Get(r, "Sellable"), out int s);
                        float.TryParse(info.Get(r, "length"),
                            System.Globalization.NumberStyles.Float,
                            System.Globalization.CultureInfo.InvariantCulture, out float len);
                        rows[unique] = new CarRow { Display = d, MakeType = m, Sellable = s, Length = len };
                    }

                    // The second argument differs from vehiclelist's 3; it is passed straight to
                    // XltTable.Parse.
                    XltTable disp = XltTable.Parse(DriftCityData.Files.Read(@"init\vehicledisplay.xlt"), 2);
                    // Groups the player-car table by UniqueId so one display row can reach all
                    // cars sharing it, e.g. three trims with one UniqueId all get the same New
                    // flag.
                    var byDisplay = GameTables.PlayerCars.GroupBy(c => c.UniqueId)
                        .ToDictionary(g => g.Key, g => g.ToList());
                    foreach (var r in disp.Rows)
                    {
                        if (!int.TryParse(disp.Get(r, "Unique Id"), out int unique)) continue;
                        // A display row naming no known car is ignored.
                        if (!byDisplay.TryGetValue(unique, out var cars)) continue;
                        int.TryParse(disp.Get(r, "New"), out int a);
                        int.TryParse(disp.Get(r, "Popular"), out int b);
                        int.TryParse(disp.Get(r, "Duffy's"), out int c);
                        // Only cars that already have a vehiclelist row receive the tags; cars
                        // with the fallback row never carry any.
                        foreach (var car in cars)
                            if (rows.TryGetValue(car.Index, out var row))
                            { row.New = a > 0; row.Popular = b > 0; row.Duffy = c > 0; }
                    }
                }
                catch (Exception e) { Debug.LogWarning("dealer tables: " + e.Message); }
            }
            // The fallback length is the car's own LengthMm, or 4300 with no car, which falls in
            // the middle size class.
            return v != null && rows.TryGetValue(v.Index, out CarRow found) ? found
                : new CarRow { Display = 1, Sellable = 1, Length = v != null ? v.LengthMm : 4300f };
        }

        /// <summary>
        /// A coupon for the car overrides the table. Otherwise MakeType 2 and 1 each pick their own
        /// text, 0 or below (type &lt; 3 after those cases) a third, and 3 or more, say 5, a
        /// fourth.
        /// </summary>
        static string TypeText(VehicleInfo v)
        {
            if (CouponBook.CouponFor(v) != null) return MissionText.Get("11804");
            int type = Row(v).MakeType;
            switch (type)
            {
                case 2: return MissionText.Get("11805");
                case 1: return MissionText.Get("11804");
                default: return MissionText.Get(type < 3 ? "11803" : "11927");
            }
        }

        // --- controllers ----------------------------------------------------------------------------
        static NuiView bg, menu, detail, mito, wish, related;
        /// <summary>
        /// Shared by every panel; changed by ShowTab, and by PickWish when it leaves the sell tab
        /// or switches sale tabs.
        /// </summary>
        static Tab tab;
        /// <summary>
        /// selected indexes entries (-1 when empty); paint is the factory paint 0 to 3 picked on
        /// the detail board; wishScroll is the first wish row shown; relatedPage is the parts-list
        /// page.
        /// </summary>
        static int filter = FilterAll, selected, paint, wishScroll, relatedPage;
        /// <summary>
        /// Owns the render camera and car model; null while the shop is closed.
        /// </summary>
        static Showroom scene;
        /// <summary>
        /// One list reused for every rebuild and exposed as Entries, so outside readers see it
        /// change in place.
        /// </summary>
        static readonly List<Entry> entries = new List<Entry>();
        /// <summary>
        /// Order matches the tuple order returned by ShopData.Stats, and the names build the detail
        /// control ids.
        /// </summary>
        static readonly string[] StatIds = { "SPEED", "ACCEL", "CRASH", "BOOST" };

        /// <summary>
        /// Re-read on each use, so the shop follows a profile switch without caching it.
        /// </summary>
        static PlayerProfile P => PlayerProfile.Current;
        static UiManager Ui => UiManager.Instance;

        /// <summary>
        /// Opening with sell true starts on the garage list; otherwise on the buy tab.
        /// </summary>
        public static void Open(bool sell = false)
        {
            // The shop needs a profile with at least one car; without one the call does nothing.
            if (P == null || P.Cars.Count == 0) return;
            ListWindow.CloseOpen();
            // Back becomes the screen's Esc handler. If the screen fails to open, nothing below
            // runs and the fields keep their previous values.
            bg = OriginalMenus.OpenScreen(2640000, Back);
            if (!bg) return;
            // OriginalMenus calls Cleanup when this screen closes, which is how Close ends up
            // releasing the showroom and views.
            OriginalMenus.OnClose(Cleanup);

            // The four side views must exist before the Wire calls, which set their text and
            // visibility immediately.
            menu = OriginalMenus.Open(2660000);
            detail = OriginalMenus.Open(2650000);
            mito = OriginalMenus.Open(2670000);
            wish = OriginalMenus.Open(2550000);
            related = null;
            // Built after bg because the showroom inserts its render layer directly above bg in
            // sibling order.
            scene = new Showroom(bg);

            WireMenu();
            WireDetail();
            WireMito();
            WireWish();

            // ShowTab repeats the filter and selection reset before rebuilding; paint and
            // wishScroll are reset only here.
            filter = FilterAll;
            selected = 0;
            paint = 0;
            wishScroll = 0;
            ShowTab(sell ? Tab.Sell : Tab.Buy);
        }

        /// <summary>Esc closes the related-parts list first, then the shop.</summary>
        static bool Back()
        {
            // Returning true reports the key as used so the screen stays open; false lets the
            // screen handle it and close the shop.
            if (related)
            {
                CloseRelated();
                return true;
            }
            return false;
        }

        public static void Close()
        {
            // Does nothing when the shop is not open; otherwise closing the screen fires the
            // Cleanup registered in Open.
            if (!bg) return;
            OriginalMenus.Close();
        }

        static void Cleanup()
        {
            // The showroom holds a camera, render texture and scene objects, so it is released
            // before the reference is dropped.
            scene?.Release();
            scene = null;
            // Nulling bg makes IsOpen false and turns Refresh into a no-op for network replies
            // that arrive after the shop closes.
            related = wish = mito = detail = menu = bg = null;
            entries.Clear();
        }

        // --- wiring ---------------------------------------------------------------------------------
        static void WireMenu()
        {
            // The tab rings keep no caption.
            foreach (string tabKey in new[] { "BUY", "SELL", "REWARD" })
                menu.SetVisible("ID_AUTOSHOPADVMENU_TABKEY_" + tabKey, false);
            // Each tab button goes through ShowTab, so a switch also clears the filter and closes
            // the parts list.
            Ui.On("ID_AUTOSHOPADVMENU_BUY", v => ShowTab(Tab.Buy));
            Ui.On("ID_AUTOSHOPADVMENU_SELL", v => ShowTab(Tab.Sell));
            Ui.On("ID_AUTOSHOPADVMENU_REWARD", v => ShowTab(Tab.Reward));
            Ui.On("ID_AUTOSHOPADVMENU_CLOSE", v => Close());
            Ui.On("ID_AUTOSHOPADVMENU_NEW", v => SetFilter(FilterNew));
            Ui.On("ID_AUTOSHOPADVMENU_STAR", v => SetFilter(FilterPopular));
            Ui.On("ID_AUTOSHOPADVMENU_GM", v => SetFilter(FilterDuffy));
            Ui.On("ID_AUTOSHOPADVMENU_ALL", v => SetFilter(FilterAll));
            // Buttons V1 to V9 map to filters 4 to 12. grade is copied per pass because a for loop
            // shares one g across all lambdas, which would otherwise all read 10.
            for (int g = 1; g <= 9; g++)
            {
                int grade = 3 + g;
                Ui.On("ID_AUTOSHOPADVMENU_V" + g, v => SetFilter(grade));
            }
            Ui.On("ID_AUTOSHOPADVMENU_LEFTBTN", v => Step(-1));
            Ui.On("ID_AUTOSHOPADVMENU_RIGHTBTN", v => Step(1));
            for (int i = 0; i < 9; i++)
            {
                // Copied for the same reason as grade; the cell is a strip position, turned into a
                // list index through StripStart when clicked.
                int cell = i;
                Ui.On($"ID_AUTOSHOPADVMENU_BTN{i:00}", v => SelectCell(cell));
                // Right click wish-lists a car.
                var btn = menu.Control($"ID_AUTOSHOPADVMENU_BTN{i:00}");
                // A cell with no control gets no right-click handler, while its left-click handler
                // is still registered by id.
                if (btn) btn.gameObject.AddComponent<RightClick>().Action =
                    () => ToggleWish(cell);
            }
        }

        static void WireDetail()
        {
            // One paint tick per button.
            for (int i = 1; i <= 4; i++)
            {
                // Buttons are numbered 1 to 4 and paint indices 0 to 3. A paint click redraws only
                // the detail board and the 3D car; the strip and selection stay as they are.
                int which = i - 1;
                Ui.On($"ID_AUTOSHOPADVDETAIL_CHKCOLOR_{i}", v =>
                {
                    paint = which;
                    RefreshDetail();
                    scene?.Show(Selection, paint);
                });
            }
            // Compare needs a driven car, Modify an owned one, and the product button toggles the
            // parts list.
            Ui.On("ID_AUTOSHOPADVDETAIL_COMPARE_BTN", v => Compare());
            Ui.On("ID_AUTOSHOPADVDETAIL_REMODEL_BTN", v => Modify());
            Ui.On("ID_AUTOSHOPADVDETAIL_PRODUCT_BTN", v => OpenRelated());

            // The FUNC texts stay hidden.
            foreach (string id in new[] { "FUNC1_TITLE", "FUNC1_TXT", "FUNC2_TITLE", "FUNC2_TXT" })
                detail.SetVisible("ID_AUTOSHOPADVDETAIL_" + id, false);
        }

        static void WireMito()
        {
            // The cash rows stay hidden.
            foreach (string id in new[] { "CASH_TITLE", "MYCASH_TITLE", "CASH_NUM", "MYCASH_NUM", "CASH_RECHARGE" })
                mito.SetVisible("ID_AUTOSHOPADVMITO_" + id, false);

            // Controls 2670003..2670005 stay hidden.
            foreach (var c in mito.Controls)
                if (c.Data.Id >= 2670003 && c.Data.Id <= 2670005) c.gameObject.SetActive(false);
            // Titles are filled once at wiring time; RefreshMito only changes numbers and buttons.
            mito.SetText("ID_AUTOSHOPADVMITO_MITO_TITLE", MissionText.Get("11821"));
            mito.SetText("ID_AUTOSHOPADVMITO_MYMITO_TITLE", MissionText.Get("11822"));
            mito.SetText("ID_AUTOSHOPADVMITO_TOTAL_TITLE", MissionText.Get("11820"));
            mito.SetText("ID_AUTOSHOPADVMITO_MILLAGE_TITLE", MissionText.Get("11824"));
            // Both handlers are wired, and RefreshMito shows just the one matching the tab.
            Ui.On("ID_AUTOSHOPADVMITO_BUY_BTN", v => AskBuy());
            Ui.On("ID_AUTOSHOPADVMITO_SELL_BTN", v => AskSell());
            // History opens on its Bought tab whichever shop tab is showing.
            Ui.On("ID_AUTOSHOPADVMITO_HISTORY_BTN", v => ShopHistory.Open(ShopHistory.Tab.Bought));
        }

        static void WireWish()
        {
            // Up stops at 0; Down counts up without a limit here, and RefreshWish clamps it back
            // to the last full page before drawing.
            Ui.On("ID_AUTOSHOPADV_WISHLIST_BTN_UP", v => { wishScroll = Mathf.Max(0, wishScroll - 1); RefreshWish(); });
            Ui.On("ID_AUTOSHOPADV_WISHLIST_BTN_DOWN", v => { wishScroll++; RefreshWish(); });
            for (int i = 0; i < 9; i++)
            {
                int j = i;
                // An empty slot picks nothing; PickWish checks the range.
                Ui.On("ID_AUTOSHOPADV_WISHLIST_LIST" + i, v => PickWish(j));
                // The close crosses use OriginalMenus.Clickable rather than Ui.On; j is the
                // visible row, which RemoveWish offsets by wishScroll.
                var x = wish.Control($"ID_AUTOSHOPADV_WISHLIST_CLOSE{i:00}");
                if (x) OriginalMenus.Clickable((RectTransform)x.transform, () => RemoveWish(j), null);
            }
        }

        // --- filter + browse ------------------------------------------------------------------------
        /// <summary>A tab switch starts on the first entry with no filter.</summary>
        public static void ShowTab(Tab t)
        {
            // Called from Open as well as the tab buttons, so it is the single place where a tab's
            // browsing state is reset.
            tab = t;
            selected = 0;
            filter = FilterAll;
            // A parts list built for the previous tab's car would no longer match, so it closes
            // before the rebuild.
            CloseRelated();
            Rebuild();
        }

        /// <summary>
        /// The tab is kept but the new list starts on its first entry; Rebuild then resets the
        /// paint.
        /// </summary>
        public static void SetFilter(int f)
        {
            filter = f;
            selected = 0;
            Rebuild();
        }

        /// <summary>Cars on show, in display order.</summary>
        static IEnumerable<VehicleInfo> DealerCars() =>
            GameTables.PlayerCars.Where(c => Row(c).Display > 0)
                .OrderBy(c => Row(c).Display == 999 ? 1 : 0)
                .ThenBy(c => c.Grade).ThenBy(c => Row(c).Display).ThenBy(c => c.ReqLevel);

        /// <summary>
        /// Fills entries from the tab and filter, clamps the selection into range and redraws
        /// everything. Buy and Sell replies also call it without resetting selected, so the clamp
        /// keeps the cursor near its old place.
        /// </summary>
        static void Rebuild()
        {
            entries.Clear();
            if (tab == Tab.Sell)
            {
                // Slot records the garage index so a sale can remove exactly this car, even when
                // two owned cars share a model.
                for (int i = 0; i < P.Cars.Count; i++)
                {
                    VehicleInfo v = GameTables.Car(P.Cars[i].VehicleIndex);
                    // On the sell tab the three tag filters behave like All, since filter <= 3
                    // passes every car; a grade filter keeps cars whose Grade equals filter - 3.
                    if (filter <= FilterAll || v.Grade == filter - FilterAll)
                        entries.Add(new Entry { Info = v, Owned = P.Cars[i], Slot = i });
                }
            }
            else
            {
                // DealerCars already drops Display 0 and applies the shop order, which the filters
                // below keep.
                IEnumerable<VehicleInfo> cars = DealerCars();
                // A coupon or MakeType 1 or more puts a car on Reward; no coupon and MakeType 0
                // puts it on Buy, so a car appears on one of the two tabs at most.
                cars = tab == Tab.Reward
                    ? cars.Where(c => CouponBook.CouponFor(c) != null || Row(c).MakeType >= 1)
                    : cars.Where(c => CouponBook.CouponFor(c) == null && Row(c).MakeType == 0);
                // Tag filters read the cached row flags; a filter above 3 is a grade, e.g. 5 keeps
                // grade 2.
                if (filter == FilterNew) cars = cars.Where(c => Row(c).New);
                else if (filter == FilterPopular) cars = cars.Where(c => Row(c).Popular);
                else if (filter == FilterDuffy) cars = cars.Where(c => Row(c).Duffy);
                else if (filter > FilterAll) cars = cars.Where(c => c.Grade == filter - FilterAll);

                foreach (VehicleInfo v in cars)
                    entries.Add(new Entry { Info = v });
            }
            // With 10 entries and selected 12 after a sale, the clamp gives 9; an empty list gives
            // -1, which Selection turns into null.
            selected = entries.Count == 0 ? -1 : Mathf.Clamp(selected, 0, entries.Count - 1);
            paint = 0;   // a fresh car opens on the factory paint
            Refresh();
        }

        /// <summary>
        /// Moves the selection by d and wraps around both ends; the click sound plays on every
        /// step.
        /// </summary>
        public static void Step(int d)
        {
            // The empty check also keeps the modulo below from dividing by zero.
            if (entries.Count == 0) return;
            // Adding the count keeps the left operand non-negative: with 5 entries, selected 0 and
            // d -1, (0 - 1 + 5) % 5 = 4, the last car.
            selected = (selected + d + entries.Count) % entries.Count;
            AudioLibrary.PlaySfx("sfx/SID_CLICK_YES");
            paint = 0;
            Refresh();
        }

        /// <summary>
        /// Number of visible cells; menu ids BTN00 to BTN08 and LOGO1 to LOGO9 match it.
        /// </summary>
        const int Strip = 9;

        /// <summary>Nine slots centred on the selection where the list allows.</summary>
        static int StripStart => entries.Count <= Strip ? 0 : Mathf.Clamp(selected - Strip / 2, 0, entries.Count - Strip);

        /// <summary>
        /// The cell is a strip position; StripStart turns it into a list index, so with start 6,
        /// cell 2 selects entry 8. Clicks on empty cells past the list end are ignored.
        /// </summary>
        public static void SelectCell(int cell)
        {
            int i = StripStart + cell;
            if (i < 0 || i >= entries.Count) return;
            selected = i;
            paint = 0;
            Refresh();
        }

        // --- refresh --------------------------------------------------------------------------------
        public static void Refresh()
        {
            // Replies from Progress and SocialNet can land after closing; without bg there are no
            // views to draw into.
            if (!bg) return;
            RefreshMenu();
            RefreshDetail();
            RefreshMito();
            RefreshWish();
            // The parts list is redrawn only while it is open.
            if (related) RefreshRelated();
            // Show skips the rebuild when the entry and paint are unchanged, so calling it on
            // every refresh costs little.
            scene?.Show(Selection, paint);
        }

        static void RefreshMenu()
        {
            // Marks the active tab button pressed and the others released.
            foreach (var (id, t) in new[] { ("BUY", Tab.Buy), ("SELL", Tab.Sell), ("REWARD", Tab.Reward) })
                OriginalMenus.Pressed(menu.Control("ID_AUTOSHOPADVMENU_" + id), t == tab);

            // The tag filters only show on the sale tabs, and only when some car carries the tag.
            bool onSale = tab != Tab.Sell;
            // The pool is every dealer car regardless of the Buy or Reward split, so a tag button
            // can appear on a tab where no car carries it.
            var pool = onSale ? DealerCars().ToList() : new List<VehicleInfo>();
            // A tag button is hidden on the sell tab and when no dealer car has the tag.
            menu.SetVisible("ID_AUTOSHOPADVMENU_NEW", onSale && pool.Any(c => Row(c).New));
            menu.SetVisible("ID_AUTOSHOPADVMENU_STAR", onSale && pool.Any(c => Row(c).Popular));
            menu.SetVisible("ID_AUTOSHOPADVMENU_GM", onSale && pool.Any(c => Row(c).Duffy));
            OriginalMenus.Pressed(menu.Control("ID_AUTOSHOPADVMENU_NEW"), filter == FilterNew);
            OriginalMenus.Pressed(menu.Control("ID_AUTOSHOPADVMENU_STAR"), filter == FilterPopular);
            OriginalMenus.Pressed(menu.Control("ID_AUTOSHOPADVMENU_GM"), filter == FilterDuffy);
            OriginalMenus.Pressed(menu.Control("ID_AUTOSHOPADVMENU_ALL"), filter == FilterAll);
            for (int g = 1; g <= 9; g++)
            {
                var b = menu.Control($"ID_AUTOSHOPADVMENU_V{g}");
                OriginalMenus.Pressed(b, filter == FilterAll + g);
                // A grade button is dimmed to 0.45 when no car of that grade exists in the pool
                // (sale tabs) or in the garage (sell tab); Dim is passed the grade's state.
                bool any = onSale ? pool.Any(v => v.Grade == g) : P.Cars.Any(o => GameTables.Car(o.VehicleIndex).Grade == g);
                OriginalMenus.Dim(b, !any, 0.45f);
            }

            // The nine-car strip slides across the list.
            int start = StripStart;
            // Not used below; the code reads e2 for the selection further down.
            Entry current = Selection;
            for (int c = 0; c < Strip; c++)
            {
                // n runs from StripStart for nine cells; cells past the list end show nothing.
                int n = start + c;
                Entry e = n < entries.Count ? entries[n] : null;
                string id = (c + 1).ToString();
                // Every marker is hidden first so a cell reused for a different car does not keep
                // the old car's tag.
                foreach (string fx in new[] { "LOGO", "BOARD", "HOLD", "NOTSELL" })
                    menu.SetVisible("ID_AUTOSHOPADVMENU_" + fx + id, false);
                menu.SetVisible($"ID_AUTOSHOPADVMENU_LOCK{c:00}", false);
                // Empty cells are hidden, and StripCell still prepares the control so the ring is
                // switched off.
                menu.SetVisible($"ID_AUTOSHOPADVMENU_BTN{c:00}", e != null);
                StripCell(menu.Control($"ID_AUTOSHOPADVMENU_BTN{c:00}"), n == selected);
                if (e == null) continue;
                menu.SetVisible("ID_AUTOSHOPADVMENU_LOGO" + id, true);
                // Plate draws the model name on the cell's logo control.
                OriginalMenus.Plate(menu, "ID_AUTOSHOPADVMENU_LOGO" + id, e.Info.UiName, e.Info);
                // BOARD over the current car, HOLD when owned, NOTSELL and the lock when out of reach.
                bool isCurrent = tab == Tab.Sell
                    ? e.Slot == P.CurrentCar
                    : P.Car != null && P.Car.VehicleIndex == e.Info.Index;
                // On sale tabs a car is owned if any garage car shares its Index; the sell tab
                // skips this since every entry is owned.
                bool owned = tab != Tab.Sell && P.Cars.Any(o => o.VehicleIndex == e.Info.Index);
                // A sale car is locked below its required level; a garage car is locked when its
                // row has Sellable 0.
                bool locked = tab != Tab.Sell ? P.Level < e.Info.ReqLevel : Row(e.Info).Sellable == 0;
                // One marker per cell in this priority: BOARD for the driven car, then HOLD for
                // owned, then NOTSELL plus the lock.
                if (isCurrent) menu.SetVisible("ID_AUTOSHOPADVMENU_BOARD" + id, true);
                else if (owned) menu.SetVisible("ID_AUTOSHOPADVMENU_HOLD" + id, true);
                else if (locked)
                {
                    menu.SetVisible("ID_AUTOSHOPADVMENU_NOTSELL" + id, true);
                    menu.SetVisible($"ID_AUTOSHOPADVMENU_LOCK{c:00}", true);
                }
            }
            // Paging needs more than one car.
            menu.SetEnabled("ID_AUTOSHOPADVMENU_LEFTBTN", entries.Count > 1);
            menu.SetEnabled("ID_AUTOSHOPADVMENU_RIGHTBTN", entries.Count > 1);

            // The message board shows when the selected car can't be bought yet.
            Entry e2 = Selection;
            // The board is never shown on the sell tab; elsewhere it follows CouponBook.CanBuy for
            // the selected car.
            bool lockedNow = tab != Tab.Sell && e2 != null && !CouponBook.CanBuy(P, e2.Info);
            foreach (string id in new[] { "MSGBG1", "MSGBG1_2", "MSGBG2", "MSGBG3", "MSG_TXT1", "MSG_TXT2" })
                menu.SetVisible("ID_AUTOSHOPADVMENU_" + id, lockedNow);
            if (lockedNow)
            {
                menu.SetText("ID_AUTOSHOPADVMENU_MSG_TXT1", MissionText.Get("11808"));
                menu.SetText("ID_AUTOSHOPADVMENU_MSG_TXT2", MissionText.Get("11809"));
            }

            // The brand crest and grade emblem over the showroom floor, on top of the art.
            if (e2 != null)
            {
                // Crest, maker name and emblem are filled only with a selection; the SetVisible
                // calls below hide them otherwise.
                OriginalMenus.MakerEmblem(bg, "ID_AUTOSHOPADVBG_MARK", e2.Info.Maker);
                bg.SetText("ID_AUTOSHOPADVBG_MARKNAME", e2.Info.Maker ?? "");
                // Sale entries have no Owned, so the grade passed is 0.
                OriginalMenus.Emblem(bg, "ID_AUTOSHOPADVBG_LEVEL", ShopData.Grade(e2.Info, e2.Owned?.Grade ?? 0));
            }
            bg.SetVisible("ID_AUTOSHOPADVBG_MARK", e2 != null);
            bg.SetVisible("ID_AUTOSHOPADVBG_MARKNAME", e2 != null);
            bg.SetVisible("ID_AUTOSHOPADVBG_LEVEL", e2 != null);
            bg.SetVisible("ID_AUTOSHOPADVBG_VBTN", e2 != null);
            // This control is hidden on every refresh.
            bg.SetVisible("ID_AUTOSHOPADVBG_RBTN", false);
        }

        /// <summary>
        /// The cell's "e" images go, a near-clear fill becomes the click target the raycast
        /// needs, and a gold ring drawn behind it tags the selected cell.
        /// </summary>
        static void StripCell(NuiControlView btn, bool on)
        {
            // A missing control is skipped; the strip still draws the other cells.
            if (!btn) return;
            foreach (Transform ch in btn.transform)
            {
                if (ch.name.StartsWith("e"))
                    if (ch.TryGetComponent<RawImage>(out var raw)) raw.enabled = false;
            }
            // A button lacking a graphic gets an almost clear Image, alpha 0.001, so it still
            // receives raycasts for clicks without visibly covering the art.
            if (!btn.TryGetComponent<Image>(out var img))
            {
                img = btn.gameObject.AddComponent<Image>();
                // Kept above zero alpha so the fill is not treated as fully clear.
                img.color = new Color(0, 0, 0, 0.001f);
            }
            // The ring is found by its name "sel" on later refreshes, so it is created once per
            // button and only switched afterwards.
            Transform sel = btn.transform.Find("sel");
            if (!sel)
            {
                RectTransform r = NuiView.NewRect("sel", btn.transform);
                NuiView.Stretch(r);
                // Offsets of 3 on each side make the ring 3 units larger than the cell all round.
                r.offsetMin = new Vector2(-3, -3);
                r.offsetMax = new Vector2(3, 3);
                Graphic g = r.gameObject.AddComponent<Image>();
                g.color = new Color(1f, 0.82f, 0.1f, 0.45f);
                // The ring must not take clicks away from the button's own hit area.
                g.raycastTarget = false;
                // First sibling draws it behind the cell's other children.
                r.SetAsFirstSibling();
                sel = r;
            }
            // Only the cell holding the selected index shows its ring.
            sel.gameObject.SetActive(on);
        }

        static void RefreshDetail()
        {
            Entry e = Selection;
            // The detail board steps aside while the related list is up.
            detail.gameObject.SetActive(!related);
            // With nothing selected only the name line changes; stats and other fields keep what
            // they last showed.
            if (e == null)
            {
                // The English texts here are fixed strings, not MissionText ids.
                detail.SetText("ID_AUTOSHOPADVDETAIL_CARNAME", tab == Tab.Sell ? "YOU DON'T HAVE A CAR TO SELL" : "No cars here");
                return;
            }
            // The grade's name, else the model's.
            string carName = ShopData.Grade(e.Info, e.Owned?.Grade ?? 0)?.UiName;
            // A grade name that is null, empty or "0" falls back to the model's UI name.
            if (string.IsNullOrEmpty(carName) || carName == "0") carName = e.Info.UiName;
            detail.SetText("ID_AUTOSHOPADVDETAIL_CARNAME", carName);

            // Stats for the entry, with Owned null for sale cars.
            var (es, ea, ec, eb) = ShopData.Stats(e.Info, e.Owned);
            // Empty stats fall back to the table's own.
            if (es + ea + ec + eb == 0) { es = e.Info.Speed; ea = e.Info.Accel; ec = e.Info.Crash; eb = e.Info.Boost; }
            // The driven car's stats are the baseline; with no driven car all four are 0, so every
            // non-zero stat shows a plus.
            var (cs, ca, cc, cb) = P.Car != null ? ShopData.Stats(GameTables.Car(P.Car.VehicleIndex), P.Car) : (0, 0, 0, 0);

            // Both arrays follow StatIds order, so index i is the same stat in each.
            int[] ev = { es, ea, ec, eb }, cur = { cs, ca, cc, cb };
            for (int i = 0; i < 4; i++)
            {
                string st = StatIds[i];
                // Format "000" pads to three digits, e.g. 75 shows as "075".
                detail.SetText($"ID_AUTOSHOPADVDETAIL_{st}_NUM", ev[i].ToString("000"));
                // Gauges fill against 300.
                OriginalMenus.Gauge(detail.Control($"ID_AUTOSHOPADVDETAIL_{st}_GR"), ev[i] / 300f);
                // The better stat gets the plus; the worse gets the minus.
                int d = ev[i] - cur[i];
                // The crash row names its plus and minus controls NUM1 and NUM2, the other rows
                // TXT1 and TXT2.
                string up = st == "CRASH" ? "NUM1" : "TXT1", dn = st == "CRASH" ? "NUM2" : "TXT2";
                // With entry 180 and current 200, d is -20: the plus hides and the minus shows
                // "-20"; equal stats show neither.
                detail.SetVisible("ID_AUTOSHOPADVDETAIL_" + st + "_" + up, d > 0);
                detail.SetVisible("ID_AUTOSHOPADVDETAIL_" + st + "_" + dn, d < 0);
                if (d > 0) detail.SetText("ID_AUTOSHOPADVDETAIL_" + st + "_" + up, "+" + d);
                if (d < 0) detail.SetText("ID_AUTOSHOPADVDETAIL_" + st + "_" + dn, d.ToString());
            }
            // Stat titles are reset on every refresh rather than once at wiring.
            detail.SetText("ID_AUTOSHOPADVDETAIL_SPEED_TITLE", MissionText.Get("10800"));
            detail.SetText("ID_AUTOSHOPADVDETAIL_ACCEL_TITLE", MissionText.Get("10802"));
            detail.SetText("ID_AUTOSHOPADVDETAIL_CRASH_TITLE", MissionText.Get("10801"));
            detail.SetText("ID_AUTOSHOPADVDETAIL_BOOST_TITLE", MissionText.Get("10803"));
            // Maps each label control to its text id; COLOR_TITLE takes the default branch.
            foreach (string c in new[] { "LEVEL_TITLE", "TYPE_TITLE", "SIZE", "COLOR_TITLE" })
                detail.SetText("ID_AUTOSHOPADVDETAIL_" + c, MissionText.Get(c switch
                {
                    "LEVEL_TITLE" => "11814", "TYPE_TITLE" => "11815", "SIZE" => "11816", _ => "11819"
                }));
            // The required level is passed as an argument to the text template.
            detail.SetText("ID_AUTOSHOPADVDETAIL_LEVEL_TXT", MissionText.Get("10484", e.Info.ReqLevel));
            detail.SetText("ID_AUTOSHOPADVDETAIL_TYPE_TXT", TypeText(e.Info));
            // Size class from the table length, else the car's own.
            float len = Row(e.Info).Length > 0 ? Row(e.Info).Length : e.Info.LengthMm;
            // Length under 4100 is small, under 4600 mid, otherwise large; the 4300 fallback from
            // Row is mid.
            int sz = len < 4100 ? 0 : len < 4600 ? 1 : 2;
            foreach (var (fx, i) in new[] { ("SMALL", 0), ("MID", 1), ("LARGE", 2) })
                detail.SetVisible("ID_AUTOSHOPADVDETAIL_SIZE_" + fx, i == sz);

            // The paint row is for cars on sale.
            bool showRow = tab != Tab.Sell;
            for (int i = 1; i <= 4; i++)
            {
                // Swatches and checks are hidden on the sell tab, where an owned car keeps its own
                // paint.
                detail.SetVisible("ID_AUTOSHOPADVDETAIL_COLOR_" + i, showRow);
                detail.SetVisible("ID_AUTOSHOPADVDETAIL_CHKCOLOR_" + i, showRow);
                var swatch = detail.Control("ID_AUTOSHOPADVDETAIL_COLOR_" + i);
                // Every RawImage under the swatch takes the car's factory colour for that index, 0
                // to 3.
                if (swatch) foreach (RawImage r in swatch.GetComponentsInChildren<RawImage>())
                    r.color = CarFactory.FactoryColor(e.Info, i - 1);
                var chk = detail.Control("ID_AUTOSHOPADVDETAIL_CHKCOLOR_" + i);
                // Exactly one check matches the current paint, which Rebuild, Step and SelectCell
                // reset to 0.
                if (chk) chk.SetChecked(i - 1 == paint);
            }
            // Compare only has a pair to weigh once one is driven.
            detail.SetEnabled("ID_AUTOSHOPADVDETAIL_COMPARE_BTN", P.Car != null);
        }

        // --- purchase -------------------------------------------------------------------------------
        public static long Price(Entry e) => e == null ? 0 : e.Owned != null ? ShopData.SellPrice(e.Info, e.Owned) : ShopData.CarPrice(e.Info);

        /// <summary>
        /// Draws the price, the player's Mito and mileage, and which trade button is usable.
        /// </summary>
        static void RefreshMito()
        {
            Entry sel = Selection;
            // On the sell tab Price gives the resale value, since those entries carry Owned; with
            // no selection it shows 0.
            mito.SetText("ID_AUTOSHOPADVMITO_MITO_NUM", $"{Price(sel):N0}");
            mito.SetText("ID_AUTOSHOPADVMITO_MYMITO_NUM", $"{P.Mito:N0}");
            mito.SetText("ID_AUTOSHOPADVMITO_MILLAGE_NUM", $"{P.Mileage:N0}");
            mito.SetVisible("ID_AUTOSHOPADVMITO_BUY_BTN", tab != Tab.Sell);
            mito.SetVisible("ID_AUTOSHOPADVMITO_SELL_BTN", tab == Tab.Sell);
            // a car already owned can't be bought again
            bool dupe = sel != null && tab != Tab.Sell && P.Cars.Any(c => c.VehicleIndex == sel.Info.Index);
            // The buy button is off for a model already in the garage, matching the first CheckBuy
            // test.
            mito.SetEnabled("ID_AUTOSHOPADVMITO_BUY_BTN", sel != null && !dupe);
            // The last car can't be sold.
            mito.SetEnabled("ID_AUTOSHOPADVMITO_SELL_BTN", sel != null && P.Cars.Count > 1);
        }

        /// <summary>
        /// Returns null when the purchase may go ahead, "" when nothing is selected (no message),
        /// and otherwise the first failing reason in this order: already owned, level, Mito,
        /// coupon, garage full at 40 cars.
        /// </summary>
        public static string CheckBuy(Entry e)
        {
            // The empty string tells AskBuy to stop without a popup.
            if (e == null) return "";
            if (P.Cars.Any(c => c.VehicleIndex == e.Info.Index))
                return "You already own the " + e.Info.UiName + ".";
            // Level is checked before Mito, so a low-level player sees the level message even when
            // also short of Mito.
            if (P.Level < e.Info.ReqLevel) return MissionText.Get("11807");
            if (P.Mito < Price(e)) return MissionText.Get("11806");
            if (!CouponBook.CanBuy(P, e.Info)) return MissionText.Get("11808") + "\n" + MissionText.Get("11809");
            // The garage holds 40 cars.
            if (P.Cars.Count >= 40) return MissionText.Get("11825");
            // The null result is the go-ahead signal that Buy also relies on.
            return null;
        }

        /// <summary>
        /// Checks, asks the mission flow, then asks the player; only a YES runs Buy.
        /// </summary>
        static void AskBuy()
        {
            Entry e = Selection;
            string why = CheckBuy(e);
            // A non-empty reason is shown; either way nothing is bought.
            if (why != null) { if (why.Length > 0) UiPopup.Message(why); return; }
            // A running mission can block the purchase before the confirmation appears.
            if (GameFlow.BlockedByMission()) return;
            long price = Price(e);
            // The popup shows the price from this moment; Buy recomputes it when the answer comes.
            UiPopup.Show(MissionText.Get("10506") + $"\n{e.Info.UiName}  {price:N0} Mito", id =>
            { if (id == "ID_POPUP_YES") Buy(null); }, new[] { "ID_POPUP_YES", "ID_POPUP_NO" });
        }

        /// <summary>Pays and moves the car over.</summary>
        public static void Buy(Action<bool> done)
        {
            // Reads the selection at confirmation time, so it buys whatever is selected when YES
            // is pressed.
            Entry e = Selection;
            // Checks again because Mito, level or the garage may have changed while the popup was
            // open; done gets false without a request.
            if (CheckBuy(e) != null) { done?.Invoke(false); return; }
            VehicleInfo car = e.Info;
            // The long price is narrowed to int for Progress.BuyCar.
            int price = (int)Price(e);
            // The chosen factory paint travels with the purchase.
            Progress.BuyCar(car, price, paint, r =>
            {
                if (r.Ok)
                {
                    // Offline the coupon is spent and the mileage meter settled here.
                    if (!OnlineSession.Active) { CouponBook.SpendCoupon(P, car); Mileage.Earn(price); }
                    ShopLog.Add("buy", car.UiName, price, "mito");
                    QuestTracker.Notify(QuestEvent.CarBought);
                    AudioLibrary.PlaySfx("sfx/SID_ITEM_BUY");
                    GameFlow.Instance?.RespawnCar();
                    UiPopup.Message("The " + car.UiName + " is yours. It's waiting outside.");
                }
                // Rebuilds whether or not the purchase worked, so the strip, markers and prices
                // follow the profile; done receives the result afterwards.
                Rebuild();
                done?.Invoke(r.Ok);
            });
        }

        /// <summary>
        /// Same contract as CheckBuy: null to go ahead, "" when there is no owned car selected,
        /// otherwise a reason.
        /// </summary>
        public static string CheckSell(Entry e)
        {
            // Sale entries have no Owned, so this also stops selling from the buy tab.
            if (e == null || e.Owned == null) return "";
            if (P.Cars.Count <= 1) return "You can't sell your last car.";
            // The car being driven cannot be sold.
            if (e.Slot == P.CurrentCar) return MissionText.Get("10491");
            // A car with fitted performance slots can't be sold.
            if (e.Owned.PerfSlots != null && e.Owned.PerfSlots.Any(u => u >= 0)) return MissionText.Get("10492");
            return null;
        }

        /// <summary>
        /// Builds the confirmation from the resale price and, when the car carries parts, an extra
        /// line about them.
        /// </summary>
        static void AskSell()
        {
            Entry e = Selection;
            string why = CheckSell(e);
            if (why != null) { if (why.Length > 0) UiPopup.Message(why); return; }
            long price = Price(e);
            // Only the count is checked; the parts themselves are not listed.
            string parts = e.Owned.Parts.Count > 0 ? "\n" + MissionText.Get("11813") : "";
            // The popup uses OriginalMenus.CarName for the owned car rather than the model name.
            UiPopup.Show(MissionText.Get("10508") + $"\n{OriginalMenus.CarName(e.Owned)}  {price:N0} Mito{parts}", id =>
            { if (id == "ID_POPUP_YES") Sell(null); }, new[] { "ID_POPUP_YES", "ID_POPUP_NO" });
        }

        /// <summary>
        /// Rechecks at confirmation time like Buy, and sells the garage slot stored on the entry.
        /// </summary>
        public static void Sell(Action<bool> done)
        {
            Entry e = Selection;
            if (CheckSell(e) != null) { done?.Invoke(false); return; }
            int price = (int)Price(e);
            // Slot indexes P.Cars at the time Rebuild last ran, which is why the list is rebuilt
            // after every sale.
            Progress.SellCar(e.Slot, price, r =>
            {
                if (r.Ok)
                {
                    AudioLibrary.PlaySfx("sfx/SID_ITEM_SELL");
                    Net.ChatBox.System($"Sold for {price:N0} Mito.");
                }
                // After a sale the list shrinks and Rebuild clamps selected to the new last entry
                // if it was past the end.
                Rebuild();
                done?.Invoke(r.Ok);
            });
        }

        /// <summary>
        /// Opens a separate window with the driven car on the left and the selection on the right;
        /// nothing happens without both.
        /// </summary>
        static void Compare()
        {
            Entry e = Selection;
            if (e == null || P.Car == null) return;
            // If the window fails to open the compare is dropped.
            var view = Ui.Open(3280000);
            if (!view) return;
            var now = P.Car;
            VehicleInfo cur = GameTables.Car(now.VehicleIndex);
            var (cs, ca, cc, cb) = ShopData.Stats(cur, now);
            var (vs, va, vc, vb) = ShopData.Stats(e.Info, e.Owned);
            // The driven car's own grade chooses its emblem; a sale car has no grade, so 0.
            Side("L", cur, (cs, ca, cc, cb), ShopData.Grade(cur, now.Grade));
            Side("R", e.Info, (vs, va, vc, vb), ShopData.Grade(e.Info, e.Owned?.Grade ?? 0));
            // The escape handler closes the compare window itself, leaving the shop open.
            Ui.On("ID_AUTOSHOP_CARCOMPARE_ESC", v => Ui.Close(v));

            // Local function capturing view; s is "L" or "R" and builds each control id.
            void Side(string s, VehicleInfo info, (int, int, int, int) st, CarGrade g)
            {
                foreach (var (fx, val) in new[] { ("SPEED", st.Item1), ("ACCEL", st.Item2), ("CRASH", st.Item3), ("BOOST", st.Item4) })
                    view.SetText($"ID_AUTOSHOP_CARCOMPARE_{s}_{fx}", val.ToString());
                // Total is the plain sum, e.g. 120 + 90 + 80 + 60 = 350.
                view.SetText($"ID_AUTOSHOP_CARCOMPARE_{s}_TOTAL", (st.Item1 + st.Item2 + st.Item3 + st.Item4).ToString());
                view.SetText($"ID_AUTOSHOP_CARCOMPARE_{s}_COMBO", "");
                // The grade's name, else the model's, with the grade emblem beside it.
                OriginalMenus.Plate(view, $"ID_AUTOSHOP_CARCOMPARE_{s}_CARNAMEPOS", g?.UiName ?? info.UiName, info);
                OriginalMenus.Emblem(view, $"ID_AUTOSHOP_CARCOMPARE_{s}_CARGRADEPOS", g);
            }
        }

        /// <summary>
        /// Tuning works only on the driven car, so the selection must be owned and currently
        /// driven.
        /// </summary>
        static void Modify()
        {
            Entry e = Selection;
            // A sell entry gives its slot directly; a sale car is matched to the first garage car
            // of the same model, or -1.
            int slot = e?.Owned != null ? e.Slot : e != null ? P.Cars.FindIndex(c => c.VehicleIndex == e.Info.Index) : -1;
            if (slot < 0) { UiPopup.Message("Buy this car first, then modify it."); return; }
            if (slot != P.CurrentCar) { UiPopup.Message("Get on this car in the garage to modify it."); return; }
            // The shop closes before tuning opens, so Cleanup has run by the time the tuning
            // screen appears.
            Close();
            Menus.Tuning();
        }

        // --- related parts list ---------------------------------------------------------------------
        /// <summary>Buy tab: the parts on sale for the car; sell tab: what's on the selected car.</summary>
        static List<ShopProduct> RelatedItems()
        {
            // Built again on every call, so it follows the profile after each purchase.
            Entry e = Selection;
            if (e == null) return new List<ShopProduct>();
            // Part ids the catalogue does not know are dropped.
            if (tab == Tab.Sell && e.Owned != null)
                return e.Owned.Parts.Select(PartsCatalog.Get).Where(p => p != null)
                    .Select(p => new ShopProduct { Part = p }).ToList();
            // Walks every PartSlot value and keeps parts that are not stock, cost more than 0 and
            // name a car, ordered by slot then price.
            return Enum.GetValues(typeof(PartSlot)).Cast<PartSlot>()
                .SelectMany(s => PartsCatalog.For(e.Info, s)).Where(p => !p.Stock && p.Price > 0 && p.Car != null)
                .OrderBy(p => p.Slot).ThenBy(p => p.Price).Select(p => new ShopProduct { Part = p }).ToList();
        }

        /// <summary>
        /// Acts as a toggle: a second press closes the list.
        /// </summary>
        public static void OpenRelated()
        {
            // Returning here means the product button closes an open list instead of stacking a
            // second one.
            if (related) { CloseRelated(); return; }
            related = OriginalMenus.Open(2680000);
            if (!related) return;
            relatedPage = 0;
            // Left stops at page 0; Right counts up freely and RefreshRelated clamps it to the
            // last page.
            Ui.On("ID_AUTOSHOPADVLIST_LEFT", v => { relatedPage = Mathf.Max(0, relatedPage - 1); RefreshRelated(); });
            Ui.On("ID_AUTOSHOPADVLIST_RIGHT", v => { relatedPage++; RefreshRelated(); });
            Ui.On("ID_AUTOSHOPADVLIST_CLOSE", v => CloseRelated());
            // Six rows per page; row is copied per pass so each row's lambdas keep their own
            // index.
            for (int i = 1; i <= 6; i++)
            {
                int row = i - 1;
                // No check boxes or cash prices in this list.
                related.SetVisible("ID_AUTOSHOPADVLIST_CHK" + i, false);
                related.SetVisible("ID_AUTOSHOPADVLIST_CASHICON" + i, false);
                related.SetVisible("ID_AUTOSHOPADVLIST_CASHNUM" + i, false);
                Ui.On("ID_AUTOSHOPADVLIST_BUY" + i, v => RelatedBuy(row, false));
                Ui.On("ID_AUTOSHOPADVLIST_MILEAGE" + i, v => RelatedBuy(row, true));
                Ui.On("ID_AUTOSHOPADVLIST_GIFT" + i, v => { if (RelatedAt(row) is ShopProduct p) Gifts.Show(p); });
            }
            // The detail board hides under the list.
            detail.gameObject.SetActive(false);
            // Draws the first page immediately.
            RefreshRelated();
        }

        /// <summary>
        /// Works with no list open: related just stays null and the detail board is shown again.
        /// </summary>
        public static void CloseRelated()
        {
            // CloseView is asked to close the view before the reference is dropped.
            if (related) OriginalMenus.CloseView(related);
            related = null;
            // detail may already be null after Cleanup, hence the check.
            if (detail) detail.gameObject.SetActive(true);
        }

        /// <summary>
        /// Returns the product on the current page's row, or null past the end.
        /// </summary>
        static ShopProduct RelatedAt(int row)
        {
            var items = RelatedItems();
            // Page 2, row 3 gives index 15, the sixteenth product.
            int i = relatedPage * 6 + row;
            return i < items.Count ? items[i] : null;
        }

        /// <summary>
        /// Redraws the current page of parts and the buttons that act on them.
        /// </summary>
        static void RefreshRelated()
        {
            if (!related) return;
            var items = RelatedItems();
            // Rounds up to whole pages of six, with at least one: 13 items give (13 + 5) / 6 = 3
            // pages, none gives 1.
            int pages = Mathf.Max(1, (items.Count + 5) / 6);
            // Pulls back a page pushed past the end by Right or by a shrinking list.
            relatedPage = Mathf.Clamp(relatedPage, 0, pages - 1);
            // The title text depends on whether parts for sale or fitted parts are listed.
            related.SetText("ID_AUTOSHOPADVLIST_TITLE", MissionText.Get(tab == Tab.Sell ? "11811" : "11810"));
            related.SetEnabled("ID_AUTOSHOPADVLIST_LEFT", relatedPage > 0);
            related.SetEnabled("ID_AUTOSHOPADVLIST_RIGHT", relatedPage < pages - 1);
            Entry sel = Selection;
            // Parts go on an owned car: a sell entry's slot, else the first garage car of the same
            // model, else -1.
            int car = sel == null ? -1 : sel.Owned != null ? sel.Slot : P.Cars.FindIndex(c => c.VehicleIndex == sel.Info.Index);
            for (int i = 1; i <= 6; i++)
            {
                var p = RelatedAt(i - 1);
                foreach (var id in new[] { "IMAGE_" + i, "NAME" + i, "MITOICON" + i, "MITO_NUM" + i,
                    "MILEAGEICON" + i, "MILEAGE_NUM" + i, "BUY" + i, "GIFT" + i, "MILEAGE" + i })
                    related.SetVisible("ID_AUTOSHOPADVLIST_" + id, p != null);
                if (p == null) continue;
                // A part already fitted on that car cannot be bought again.
                bool have = car >= 0 && P.Cars[car].Parts.Contains(p.Id);
                related.SetText("ID_AUTOSHOPADVLIST_NAME" + i, p.Name);
                related.SetText("ID_AUTOSHOPADVLIST_MITO_NUM" + i, $"{p.Price:N0}");
                related.SetText("ID_AUTOSHOPADVLIST_MILEAGE_NUM" + i, $"{p.MileagePrice:N0}");
                var image = related.Control("ID_AUTOSHOPADVLIST_IMAGE_" + i);
                if (image) OriginalMenus.ItemTile(image.transform, Vector2.zero,
                    new Vector2(55, 55), p.Icon, p.Name, p.Swatch).GetComponent<Graphic>().raycastTarget = false;
                // The sell view only lists the parts.
                bool sell = tab == Tab.Sell;
                related.SetVisible("ID_AUTOSHOPADVLIST_BUY" + i, !sell);
                related.SetVisible("ID_AUTOSHOPADVLIST_MILEAGE" + i, !sell);
                related.SetVisible("ID_AUTOSHOPADVLIST_GIFT" + i, !sell);
                // Buying with Mito needs an owned car, the part not fitted, and enough Mito.
                related.SetEnabled("ID_AUTOSHOPADVLIST_BUY" + i, car >= 0 && !have && P.Mito >= p.Price);
                related.SetEnabled("ID_AUTOSHOPADVLIST_MILEAGE" + i, car >= 0 && !have && P.Mileage >= p.MileagePrice);
                // Gifting is enabled only while an online session is active.
                related.SetEnabled("ID_AUTOSHOPADVLIST_GIFT" + i, OnlineSession.Active);
            }
        }

        /// <summary>
        /// Confirms and buys one part for the selected model's owned car, with either mileage or
        /// Mito.
        /// </summary>
        static void RelatedBuy(int row, bool mileage)
        {
            ShopProduct p = RelatedAt(row);
            Entry sel = Selection;
            if (p == null || sel == null) return;
            // A part goes on an owned car.
            int slot = sel.Owned != null ? sel.Slot : P.Cars.FindIndex(c => c.VehicleIndex == sel.Info.Index);
            if (slot < 0) { UiPopup.Message("Buy this car first: its parts go on it."); return; }
            if (mileage)
            {
                UiPopup.Show($"Buy {p.Name} for {p.MileagePrice:N0} mileage?", id =>
                {
                    if (id != "ID_POPUP_YES") return;
                    // Mileage purchases go through Mileage.Buy rather than Progress; the callback
                    // reports success only.
                    Mileage.Buy(p, slot, ok =>
                    {
                        // If the part went on the driven car, it is respawned and its stats
                        // reapplied so the change shows at once.
                        if (ok && slot == P.CurrentCar) { var f = GameFlow.Instance; if (f) { f.RespawnCar(); f.ApplyCarStats(); } }
                        Refresh();
                    });
                }, new[] { "ID_POPUP_YES", "ID_POPUP_NO" });
                return;
            }
            UiPopup.Show($"Buy {p.Name} for {p.Price:N0} Mito?", id =>
            {
                if (id != "ID_POPUP_YES") return;
                // Mito purchases go through Progress, whose reply carries the result and an error
                // text.
                Progress.BuyPart(slot, p.Part, r =>
                {
                    if (r.Ok)
                    {
                        // A successful Mito purchase also earns mileage equal to the price and is
                        // logged as a Mito purchase.
                        Mileage.Earn(p.Price);
                        ShopLog.Add("buy", p.Name, p.Price, "mito");
                        if (slot == P.CurrentCar) { var f = GameFlow.Instance; if (f) { f.RespawnCar(); f.ApplyCarStats(); } }
                    }
                    else if (!OnlineSession.Active) UiPopup.Message(r.Error);
                    Refresh();
                });
            }, new[] { "ID_POPUP_YES", "ID_POPUP_NO" });
        }

        // --- wish list ------------------------------------------------------------------------------
        public static void ToggleWish(int cell)
        {
            // Maps the strip cell to a list index the same way SelectCell does; an empty cell does
            // nothing.
            int i = StripStart + cell;
            if (i < 0 || i >= entries.Count) return;
            int unique = entries[i].Info.Index;
            // Works on a copy so P.WishCars is replaced as a whole in SaveWish rather than edited
            // in place.
            List<int> list = new List<int>(P.WishCars);
            if (list.Contains(unique)) list.Remove(unique);
            else
            {
                // The list holds at most 50 cars; a full list shows a message and keeps its
                // contents.
                if (list.Count >= 50)
                { UiPopup.Message("The wish list is full."); return; }
                list.Add(unique);
                Net.ChatBox.System(entries[i].Info.UiName + " added to your wish list.");
            }
            SaveWish(list);
        }

        /// <summary>
        /// Stores the new list and redraws the wish panel.
        /// </summary>
        static void SaveWish(List<int> list)
        {
            if (OnlineSession.Active)
            {
                // Online the list is sent to the server and the panel redraws when the reply
                // arrives.
                DriftCity.Social.SocialNet.Request("wish.set",
                    new System.Collections.Generic.Dictionary<string, object> { ["cars"] = list.Cast<object>().ToList() },
                    r => RefreshWish());
                // The local copy is updated straight away, without waiting for the reply.
                P.WishCars = list;
            }
            else { P.WishCars = list; P.Save(); }
            // Redraws at once in both cases, so an online change shows before the server answers.
            RefreshWish();
        }

        /// <summary>
        /// Draws nine wish rows from wishScroll, each as a car picture with a close cross.
        /// </summary>
        static void RefreshWish()
        {
            if (!wish) return;
            // Ids with no known car are dropped before paging.
            var cars = P.WishCars.Select(GameTables.Car).Where(c => c != null).ToList();
            // The scroll is kept within full pages: 12 cars allow a scroll of 0 to 3; 9 or fewer
            // force 0.
            wishScroll = Mathf.Clamp(wishScroll, 0, Mathf.Max(0, cars.Count - 9));
            // The header stays blank.
            wish.SetText("ID_AUTOSHOPADV_WISHLIST_UPPERTITLE", "");
            for (int i = 0; i < 9; i++)
            {
                // Rows past the list end are empty, which hides their close cross.
                var c = wishScroll + i < cars.Count ? cars[wishScroll + i] : null;
                var slot = wish.Control($"ID_AUTOSHOPADV_WISHLIST_LIST{i}");
                wish.SetVisible($"ID_AUTOSHOPADV_WISHLIST_CLOSE{i:00}", c != null);
                if (!slot) continue;
                // The car's picture, its name only where there is none.
                OriginalMenus.Remove(slot.transform, "car");
                if (c != null)
                {
                    // The old picture was removed above, so each refresh builds a new "car" child
                    // on a filled row.
                    var pic = NuiView.NewRect("car", slot.transform);
                    pic.sizeDelta = new Vector2(42, 42);
                    RawImage raw = pic.gameObject.AddComponent<RawImage>();
                    raw.texture = OriginalMenus.CarImage(OriginalMenus.CarKeys, c, out Rect uv);
                    raw.uvRect = uv;
                    raw.raycastTarget = false;
                    // The image is disabled when no picture was found, and the name caption is
                    // drawn instead.
                    raw.enabled = raw.texture;
                    if (!raw.texture) OriginalMenus.Caption(pic, "name", c.UiName, "Calibri 9 700", Color.white, TextAnchor.MiddleCenter);
                }
            }
            wish.SetEnabled("ID_AUTOSHOPADV_WISHLIST_BTN_UP", wishScroll > 0);
            // Down stays enabled while more cars sit below the last visible row.
            wish.SetEnabled("ID_AUTOSHOPADV_WISHLIST_BTN_DOWN", wishScroll < cars.Count - 9);
        }

        /// <summary>Jump the strip to the chosen car: leave the sell tab, clear the filter.</summary>
        static void PickWish(int i)
        {
            // Filters the stored ids the same way RefreshWish does, so row i matches the car drawn
            // in that row.
            var list = P.WishCars.Select(GameTables.Car).Where(c => c != null).ToList();
            int at = wishScroll + i;
            if (at >= list.Count) return;
            // Wish cars are shop cars, so the sell tab is left for the buy tab.
            if (tab == Tab.Sell) tab = Tab.Buy;
            filter = FilterAll;
            Rebuild();
            // Not on this tab: look in the other sale tab.
            int j = entries.FindIndex(e => e.Info.Index == list[at].Index);
            // A car missing from one sale tab is looked for on the other, since the two tabs
            // split the shop cars between them.
            if (j < 0) { tab = tab == Tab.Reward ? Tab.Buy : Tab.Reward; Rebuild(); j = entries.FindIndex(e => e.Info.Index == list[at].Index); }
            // If the car is on neither sale tab, the list rebuilt last stays showing and the
            // selection is whatever Rebuild clamped it to.
            if (j >= 0) { selected = j; Refresh(); }
        }

        /// <summary>
        /// Removes the entry at scroll plus row from the stored ids and saves the shortened list.
        /// </summary>
        static void RemoveWish(int i)
        {
            // A copy, so SaveWish replaces the profile's list as a whole.
            List<int> list = new List<int>(P.WishCars);
            int at = wishScroll + i;
            if (at < list.Count) { list.RemoveAt(at); SaveWish(list); }
        }

        public sealed class Entry
        {
            /// <summary>
            /// The model row shown for this entry.
            /// </summary>
            public VehicleInfo Info;
            /// <summary>
            /// Set on sell entries; null for sale cars, which Price, CheckSell and Showroom test.
            /// </summary>
            public OwnedCar Owned;
            public int Slot = -1;   // the Cars index a sold car would be removed from
        }
        /// <summary>Fires its action on a right click.</summary>
        sealed class RightClick : MonoBehaviour, UnityEngine.EventSystems.IPointerClickHandler
        {
            /// <summary>
            /// Assigned once after AddComponent in WireMenu.
            /// </summary>
            public Action Action;
            public void OnPointerClick(UnityEngine.EventSystems.PointerEventData e)
            {
                // Other mouse buttons are ignored, leaving left clicks to the button's own
                // handler.
                if (e.button == UnityEngine.EventSystems.PointerEventData.InputButton.Right) Action?.Invoke();
            }
        }

        /// <summary>The showroom 3D frame, behind the dealer art.</summary>
        sealed class Showroom
        {
            /// <summary>
            /// Renders the 3D car into rt, which the RawImage layer shows behind the dealer art.
            /// </summary>
            readonly Camera cam;
            readonly RenderTexture rt;
            readonly RawImage layer;
            readonly GameObject room;
            GameObject car;
            Entry shown;
            int shownPaint = -1;

            /// <summary>
            /// Far below the world so the showroom objects are out of the way of the normal scene.
            /// </summary>
            static readonly Vector3 Base = new Vector3(0f, -3000f, 0f);
            /// <summary>
            /// The camera draws only this layer, and every showroom object is moved onto it.
            /// </summary>
            const int Layer = 30;

            public Showroom(NuiView behind)
            {
                // A 1024 by 768 target with a 24-bit depth buffer; it falls back to RGB565 when
                // the float format is unsupported.
                rt = new RenderTexture(1024, 768, 24, SystemInfo.SupportsRenderTextureFormat(RenderTextureFormat.RGB111110Float)
                    ? RenderTextureFormat.RGB111110Float : RenderTextureFormat.RGB565);
                cam = new GameObject("Dealer Camera").AddComponent<Camera>();
                cam.clearFlags = CameraClearFlags.SolidColor;
                cam.backgroundColor = new Color(0.35f, 0.37f, 0.4f);
                cam.targetTexture = rt;
                cam.gameObject.AddComponent<GarageLighting>();
                cam.fieldOfView = 60f;
                cam.nearClipPlane = 0.4f;
                cam.farClipPlane = 64f;
                // Camera sits above, right of and behind Base, looking slightly right of and above
                // its centre.
                cam.transform.position = Base + new Vector3(1.2f, 2f, -8f);
                cam.transform.LookAt(Base + new Vector3(0.6f, 1f, 0f));
                // The mask limits the camera to layer 30, so world objects near Base are not
                // drawn.
                cam.cullingMask = 1 << Layer;

                // The showroom room, where the data has it.
                if (DriftCityData.Files.Exists(@"autoshop\autoshop.nif"))
                {
                    // The room is loaded only when the data contains it; otherwise the car stands
                    // on the plain background.
                    room = new NifSceneBuilder { LogErrors = false }.Load(@"autoshop\autoshop.nif");
                    room.transform.position = Base;
                    SetLayer(room);
                }

                // The layer is placed one sibling above the background screen.
                layer = UiManager.Instance.Layer("Dealer Showroom", behind.transform.GetSiblingIndex() + 1);
                layer.texture = rt;
                // The render layer must not catch clicks meant for the art above it.
                layer.raycastTarget = false;
            }

            /// <summary>
            /// Includes inactive children, so parts switched on later also render on this layer.
            /// </summary>
            static void SetLayer(GameObject go)
            {
                foreach (var t in go.GetComponentsInChildren<Transform>(true)) t.gameObject.layer = Layer;
            }

            /// <summary>
            /// Replaces the displayed car when the entry or paint changes; a null entry clears it.
            /// </summary>
            public void Show(Entry e, int paint)
            {
                // Entries are compared by reference; Rebuild makes new Entry objects, so a rebuild
                // always builds the car again.
                if (e == shown && paint == shownPaint && car) return;
                shown = e;
                shownPaint = paint;
                // The old model is destroyed before the new one is built.
                if (car) UnityEngine.Object.Destroy(car);
                car = null;
                if (e == null) return;
                // Owned cars are built with their own setup; sale cars use the chosen factory
                // paint. Both face 210 degrees around the vertical axis.
                car = e.Owned != null
                    ? CarFactory.BuildVisual(e.Info, e.Owned, Base, Quaternion.Euler(0f, 210f, 0f), out _, out _)
                    : CarFactory.BuildVisual(e.Info, paint, Base, Quaternion.Euler(0f, 210f, 0f));
                if (!car) return;
                SetLayer(car);
                // Owned cars then get their saved paint applied.
                if (e.Owned != null) CarPaint.Apply(car, e.Info, e.Owned);
            }

            /// <summary>
            /// Frees every object the constructor or Show made; each step checks that its object
            /// still exists.
            /// </summary>
            public void Release()
            {
                if (car) UnityEngine.Object.Destroy(car);
                if (room) UnityEngine.Object.Destroy(room);
                if (cam) UnityEngine.Object.Destroy(cam.gameObject);
                if (layer) UnityEngine.Object.Destroy(layer.gameObject);
                // Release frees the texture's GPU memory before Destroy removes the object.
                if (rt) { rt.Release(); UnityEngine.Object.Destroy(rt); }
            }
        }
    }
}
