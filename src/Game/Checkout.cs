using System;
using System.Collections.Generic;
using System.Linq;
using DriftCity.Net;
using DriftCity.UI;
using UnityEngine;
using Object = UnityEngine.Object;

namespace DriftCity.Game
{

    // VSHOP_BUYWISHLIST / VSHOP_BUYMILEAGE. The buy confirm over a basket: money or
    // mileage, one line at a time. A part is bought for the period picked on its line.
    public static class Checkout
    {
        static NuiView view;
        static bool mileage;
        public static bool IsOpen
        {
            // A UnityEngine.Object converts to false once destroyed, so this is false after the
            // view is closed or torn down, not only when the field is null.
            get { return view; }
        }
        public static NuiView View
        {
            get { return view; }
        }

        static List<ShopProduct> items = new List<ShopProduct>();
        static PlayerProfile P
        {
            get { return PlayerProfile.Current; }
        }
        // One page is two rows; the list above scrolls by one row at a time.
        static int scroll;
        static System.Action done;

        // The wish list for the current car: what fits it and is not already owned.
        public static void ShowWishList(System.Action after = null)
        {
            var car = P?.Car;
            if (car == null) return;
            var info = GameTables.Car(car.VehicleIndex);
            var parts = VShopWish.Products();
            // A paint is kept unless it is the car's current paint. A part is kept when it fits
            // the car and is either not owned or owned on a timed period.
            var list = parts.Where(p => p.Paint != null
                ? car.PaintItem != p.Paint.UniqueId
                : PartsCatalog.Fits(p.Part, info) && (!car.Parts.Contains(p.Part.Id) || ShopPeriods.IsTimed(car, p.Part.Id))).ToList();
            // On an empty list only the message shows; `after` is never called.
            if (list.Count == 0)
            {
                UiPopup.Message("Nothing on your wish list fits this car (or you own it all).", null);
                return;
            }
            Show(list, false, after);
        }

        // The screen serves both currencies: a money row's price names the part, a
        // mileage row's its number.
        static string Px
        {
            get { return mileage ? "ID_VSHOP_BUYMILEAGE_" : "ID_VSHOP_BUYWISHLIST_"; }
        }

        // Both forms: the wish list's ID_VSHOP_BUYWISHLIST_ and the mileage shop's
        // ID_VSHOP_BUYMILEAGE_.
        public static void Show(List<ShopProduct> products, bool withMileage, System.Action after = null)
        {
            var ui = UiManager.Instance;
            // Any open checkout is closed first, so only one exists. If the open below fails,
            // IsOpen stays false.
            Close();
            mileage = withMileage;
            view = ui.Open(withMileage ? 2630000 : 2620000);
            if (view == null) return;
            // This keeps the caller's list itself, not a copy. PickPeriod changes Days on the
            // caller's items.
            items = products;
            // Every line starts checked.
            unchecked_.Clear();
            scroll = 0;
            done = after;
            foreach (var n in N)
            {
                // Handlers add `scroll` when clicked, not when bound, so a button follows the item
                // shown in its row.
                int row = Array.IndexOf(N, n);
                for (int i = 0; i < Cols.Length; i++)
                {
                    // The column is copied so each handler keeps its own. A lambda capturing the
                    // for variable `i` would see its final value, 4.
                    int col = i;
                    view.SetVisible(Px + "BTN_PERIOD" + n + "_" + Cols[i], false);
                    view.SetVisible(Px + "TXT_PERIOD" + n + "_" + Cols[i], false);
                    ui.On(Px + "BTN_PERIOD" + n + "_" + Cols[i], _ => { PickPeriod(scroll + row, col); });
                }
                // A check per line: only the checked ones are bought.
                view.SetVisible(Px + "ICON_HANCOIN" + n, false);
                // Remove succeeds only for an unchecked line, which becomes checked; otherwise the
                // line is added as unchecked. Clicks on empty rows past the list do nothing.
                ui.On(Px + "CB" + n, _ => { int i = scroll + row; if (i < items.Count && !unchecked_.Remove(i)) unchecked_.Add(i); Refresh(); });
            }
            var off = new[] { "TOTAL_HANCOIN", "HANCOIN_PAY", "HANCOIN_OWN", "HANCOIN_MINUS", "HANCOIN_INFORM" };
            // Of these, only TOTAL_HANCOIN is ever shown, and only for mileage.
            foreach (var c in off) view.SetVisible(Px + c, mileage && c == "TOTAL_HANCOIN");
            var scrollbar = view.Control(Px + "SCROLL");
            if (scrollbar)
            {
                OriginalMenus.Clickable(OriginalMenus.Cell(scrollbar, "up", Vector2.zero, new Vector2(13f, 20f)),
                    () => { scroll = Mathf.Max(0, scroll - 1); Refresh(); });
                // Scrolling down stops when the last item fills the second row. With 5 items,
                // scroll tops out at 3 and shows items 3 and 4; with 2 or fewer it stays 0.
                OriginalMenus.Clickable(OriginalMenus.Cell(scrollbar, "down", new Vector2(0f, 131f), new Vector2(13f, 20f)),
                    () => { scroll = Mathf.Min(Mathf.Max(0, items.Count - N.Length), scroll + 1); Refresh(); });
            }
            // Buy gets no callback from here; only `done` runs when the purchases end.
            ui.On(Px + "BUY", _ => Buy(null));
            ui.On(Px + "CANCEL", _ => Close());
            Refresh();
        }

        // A period button picks how long the line's item is bought for.
        public static void PickPeriod(int i, int col)
        {
            // Out-of-range lines or columns are ignored.
            if (i < 0 || i >= items.Count) return;
            var periods = ShopPeriods.For(items[i]);
            if (col < 0 || col >= periods.Count) return;
            items[i].Days = periods[col].Days;
            Refresh();
        }

        static List<ShopProduct> Chosen
        {
            // unchecked_ holds positions in `items`, so the list must not be reordered while the
            // view is open.
            get { return items.Where((p, i) => !unchecked_.Contains(i)).ToList(); }
        }
        static long Total
        {
            // Summed as long so a large basket cannot overflow an int total.
            get { return Chosen.Sum(p => mileage ? p.MileagePrice : p.Price); }
        }
        static long Held
        {
            get { return mileage ? P.Mileage : P.Mito; }
        }

        // Checked is bought; unchecked is wished for and stays. All of them checked
        // at the start.
        static HashSet<int> unchecked_ = new HashSet<int>();
        static readonly string[] N = { "1ST", "2ND" };
        static readonly string[] Cols = { "1ST", "2ND", "3RD", "4TH" };
        public static IReadOnlyList<ShopProduct> Items
        {
            get { return items; }
        }
        // The one page's two rows, or no row at all when there is not that many
        // things left to show. Each row shows the periods its item is offered for.
        static void Refresh()
        {
            if (!view) return;
            for (int r = 0; r < N.Length; r++)
            {
                int i = scroll + r;
                // Rows past the end of the list get null and are hidden.
                var p = i < items.Count ? items[i] : null;
                string s = N[r];
                foreach (var c in new[] { "PL_TILE", "CB", "POS_ITEM", "ITEMNAME", "TXT_EXPIREDATE" }) view.SetVisible(Px + c + s, p != null);
                view.SetVisible(mileage ? Px + "ICON_MILEAGE" + s : "ID_VSHOP_BUYWISHLIST_ICON_MITO" + s, p != null);
                view.SetVisible(mileage ? Px + "TXT_MILEAGE" + s : Px + "TXT_HANCOIN" + s, p != null);
                // The picture: the old one is cleared before the row is filled again.
                var tile = view.Control(Px + "POS_ITEM" + s);
                if (tile)
                {
                    // The tile is cleared for empty rows as well, so no picture from a
                    // scrolled-away item remains.
                    tile.SetText("");
                    OriginalMenus.Remove(tile.transform, "item");
                }
                if (p == null) continue;
                view.SetText(Px + "ITEMNAME" + s, p.Name);
                view.SetText(mileage ? Px + "TXT_MILEAGE" + s : Px + "TXT_HANCOIN" + s, String.Format("{0:N0}", mileage ? p.MileagePrice : p.Price));
                // The periods offered, and the one the line is to be bought for.
                var periods = ShopPeriods.For(p);
                var current = p.Period;
                for (int c = 0; c < Cols.Length; c++)
                {
                    // At most four periods are shown. Columns beyond the item's offered periods
                    // are hidden.
                    bool has = c < periods.Count;
                    view.SetVisible(Px + "BTN_PERIOD" + s + "_" + Cols[c], has);
                    view.SetVisible(Px + "TXT_PERIOD" + s + "_" + Cols[c], has);
                    if (has)
                    {
                        view.SetText(Px + "TXT_PERIOD" + s + "_" + Cols[c], ShopPeriods.Button(periods[c]));
                        var btn = view.Control(Px + "BTN_PERIOD" + s + "_" + Cols[c]);
                        // A button shows pressed when its period has the same Days as the line's
                        // period.
                        if (btn) OriginalMenus.Pressed(btn, periods[c].Days == current.Days);
                    }
                }
                view.SetText(Px + "TXT_EXPIREDATE" + s, ShopPeriods.Line(current));
                if (tile) OriginalMenus.ItemTile(tile.transform, Vector2.zero, new Vector2(64, 64), p.Icon, p.Name, p.Swatch, 0, 1f);
                var cb = view.Control(Px + "CB" + s);
                if (cb) cb.SetChecked(!unchecked_.Contains(i));
            }
            view.SetText(Px + "TOTAL_QUANTITY", Chosen.Count.ToString());
            if (!mileage) view.SetText(Px + "TOTAL_MITO", String.Format("{0:N0} Mito", Total));
            else view.SetText(Px + "TOTAL_HANCOIN", String.Format("{0:N0}", Total));
            string m = mileage ? "MILEAGE" : "MITO";
            view.SetText(Px + m + "_PAY", String.Format("{0:N0}", Total));
            view.SetText(Px + m + "_OWN", String.Format("{0:N0}", Held));
            // This is the shortfall. Total 1,200 with 1,000 held shows 200.
            view.SetText(Px + m + "_MINUS", Held >= Total ? "0" : String.Format("{0:N0}", Total - Held));
            // BUY is enabled only when something is checked and the balance covers the total.
            view.SetEnabled(Px + "BUY", Chosen.Count > 0 && Held >= Total);
        }

        // Buys the wishes one by one, in the shop's currency, for the current car.
        public static void Buy(System.Action<int> finished)
        {
            // The chosen lines are taken before Close; the run works on this snapshot.
            var list = Chosen;
            // The message shows only on a shortfall. An empty basket just reports 0.
            if (list.Count == 0 || Held < Total)
            {
                if (Held < Total) UiPopup.Message(mileage ? "You do not have enough mileage." : MissionText.Get("10500"), null);
                finished?.Invoke(0);
                return;
            }
            // mileage is static and reset by Show, so the currency is fixed for the whole run
            // here.
            var byMileage = mileage;
            Close();
            // Every item goes to the car that was current at the click.
            int slot = P.CurrentCar;
            int bought = 0;
            // Items are bought strictly one after another: the next starts only from the previous
            // one's callback. A failure skips that item and the run continues.
            void next(int i)
            {
                if (i >= list.Count)
                {
                    // The car is respawned, repainted and given its new stats.
                    var gf = GameFlow.Instance;
                    // The car is refreshed even when nothing was bought.
                    if (gf)
                    {
                        gf.RespawnCar();
                        gf.RepaintCar();
                        gf.ApplyCarStats();
                    }
                    if (bought > 0)
                    {
                        AudioLibrary.PlaySfx("sfx/SID_ITEM_BUY");
                        ChatBox.System(string.Format("Bought {0} item(s).", bought));
                    }
                    done?.Invoke();
                    finished?.Invoke(bought);
                    return;
                }
                var p = list[i];
                if (byMileage)
                {
                    // With mileage, only successful purchases are counted.
                    Mileage.Buy(p, slot, ok => { if (ok) bought++; next(i + 1); });
                    return;
                }
                // A paint is bought as a paint; a part for its period.
                if (p.Paint != null) Progress.Paint(slot, p.Paint.UniqueId, p.Paint.Price, r =>
                {
                    // A paint bought with money passes its price to Mileage.Earn and is logged.
                    if (r.Ok) { bought++; Mileage.Earn(p.Price); ShopLog.Add("buy", p.Name, p.Price, "mito"); }
                    next(i + 1);
                });
                else ShopPeriods.Buy(slot, p.Part, p.Period.Days, r =>
                {
                    // Only a successful part purchase notifies the quest tracker.
                    if (r.Ok) { bought++; QuestTracker.Notify(QuestEvent.CarUpgraded); }
                    next(i + 1);
                });
            }
            next(0);
        }

        public static void Close()
        {
            // Closing twice is harmless; the field is always null afterwards.
            if (view) UiManager.Instance?.Close(view);
            view = null;
        }
    }
}
