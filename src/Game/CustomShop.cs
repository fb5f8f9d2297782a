using System;
using System.Collections.Generic;
using System.Linq;
using DriftCity.UI;
using UnityEngine;

namespace DriftCity.Game
{
    /// Body kits and styling: the tab bar, the category list, the page
    /// arrows and card strip, the car panel and camera dial. A part is worn
    /// by fitting it - slots that are empty simply leave the car stock - and
    /// a click on a part not owned puts it on the car without paying.
    public static class CustomShop
    {
        static PlayerProfile P => PlayerProfile.Current;
        static UiManager Ui => UiManager.Instance;
        static bool active;
        public static bool IsActive => active;
        static NuiView top, tabs, types, center, list, bottom, points;
        static int tab, type, variant, page;
        const int RowsPerPage = 7;

        // The top bar's tabs, and each one's category dialog.
        static readonly string[] TabIds = { "COLOR", "DECORATION", "TUNNING", "ETC" };
        static readonly int[] TypeDialogs = { 2380000, 2390000, 2410000, 2430000 };

        sealed class Category
        {
            public string Id;
            public PartSlot[] Slots;       // the slots one menu switches between
            public bool Paint;
            public Func<PartItem, bool> Filter;
            /// Glossy tires have no plain version - they sell, they don't
            /// restore stock.
            public bool NoStock;
        }
        /// <summary>
        /// Indexed by tab, in the same order as TabIds and TypeDialogs. The category order here is
        /// the order of the type index.
        /// </summary>
        static readonly Category[][] Categories = new[]
        {
            new[] { new Category { Id = "ID_VSHOP_TAB_COLOR_PAINT", Paint = true, Slots = new PartSlot[0] },
                C("ID_VSHOP_TAB_COLOR_UNDERNEON", PartSlot.Neon),
                C("ID_VSHOP_TAB_COLOR_WINDOWTINTING", PartSlot.Tint) },
            new[] { C("ID_VSHOP_TAB_DECORATION_NUMBERPLATE", PartSlot.Plate),
                C("ID_VSHOP_TAB_DECORATION_DECAL", PartSlot.Decal),
                C("ID_VSHOP_TAB_DECORATION_ROOF", PartSlot.Roof),
                C("ID_VSHOP_TAB_DECORATION_SOUND", PartSlot.Horn, PartSlot.Engine) },
            new[] { C("ID_VSHOP_TAB_TUNNING_AEROCOMBI", PartSlot.Aero, PartSlot.Hood),
                C("ID_VSHOP_TAB_TUNNING_BOOSTER", PartSlot.Booster),
                new Category { Id = "ID_VSHOP_TAB_TUNNING_TIRE", Slots = new[] { PartSlot.Wheels },
                    Filter = p => !p.Item.StartsWith("GTire", StringComparison.OrdinalIgnoreCase) },
                new Category { Id = "ID_VSHOP_TAB_TUNNING_GLOSSTIRE", Slots = new[] { PartSlot.Wheels },
                    Filter = p => p.Item.StartsWith("GTire", StringComparison.OrdinalIgnoreCase), NoStock = true },
                C("ID_VSHOP_TAB_TUNNING_SPOILER", PartSlot.Wing),
                C("ID_VSHOP_TAB_TUNNING_AIRINTAKE", PartSlot.Duct) },
            new Category[0] // ETC - nothing for sale
        };

        static Category C(string id, params PartSlot[] slots) =>
            new Category { Id = id, Slots = slots };

        public static void Open()
        {
            var flow = GameFlow.Instance;
            if (!flow || !flow.InCity || P?.Car == null) return;
            // No shopping while a race or mission is running.
            if (RaceMission.Active || OnlineRace.Active || ChaseMission.Active)
            { UiPopup.Message("Finish what you're doing before visiting the custom shop."); return; }

            top = OriginalMenus.OpenScreen(2260000, Back);
            // If the screen fails to open, nothing else is opened, hooked or marked active.
            if (!top) return;
            tabs = OriginalMenus.Open(2340000);
            center = OriginalMenus.Open(2300000);
            list = OriginalMenus.Open(2470000);
            bottom = OriginalMenus.Open(2460000);
            points = OriginalMenus.Open(2610000);
            types = null;
            LeftAlign(center); LeftAlign(bottom);
            // End is hooked to the screen's close, so closing by any route tears the shop down.
            OriginalMenus.OnClose(End);
            active = true;
            AuctionMarket.Hook();
            Park();

            Ui.On("ID_VSHOP_QUIT", _ => OriginalMenus.Close());
            // The home key goes to the tuning tab.
            Ui.On("ID_VSHOP_HOME", _ => ShowTab(2));
            // A fresh copy per pass, because the loop variable is shared. Without it every tab
            // button would capture the final value, 4.
            for (int i = 0; i < TabIds.Length; i++) { var t = i;
                Ui.On("ID_VSHOP_TOP_SMALL_" + TabIds[i], _ => ShowTab(t)); }
            // The tab key hints are hidden.
            foreach (var id in TabIds) tabs.SetVisible("ID_VSHOP_TOP_SMALL_TABKEY_" + id, false);

            // No car selection here; the camera buttons turn the showroom view.
            OriginalMenus.Hide(center, "ID_VSHOP_CENTER_CARSEL_LEFT",
                "ID_VSHOP_CENTER_CARSEL_RIGHT");
            Ui.On("ID_VSHOP_CENTER_BUY", _ => { var t = Tried(); if (t != null) Buy(t); });
            Ui.On("ID_VSHOP_CENTER_RESTORE", _ => { ClearPreview(); Refresh(); });
            Ui.On("ID_VSHOP_CENTER_CAM_L", _ => Turn(-0.35f, 0, 0));
            Ui.On("ID_VSHOP_CENTER_CAM_R", _ => Turn(0.35f, 0, 0));
            Ui.On("ID_VSHOP_CENTER_CAM_T", _ => Turn(0, -0.15f, 0));
            Ui.On("ID_VSHOP_CENTER_CAM_B", _ => Turn(0, 0.15f, 0));
            Ui.On("ID_VSHOP_CENTER_MAGNIFY_PLUS", _ => Turn(0, 0, -0.2f));
            Ui.On("ID_VSHOP_CENTER_MAGNIFY_MINUS", _ => Turn(0, 0, 0.2f));
            OriginalMenus.Hide(bottom, "ID_VSHOP_BOTTOM_HANCOIN", "ID_VSHOP_BOTTOM_CHRAGE_HANCOIN");
            // Purchase history, on its "Bought" tab.
            Ui.On("ID_VSHOP_BOTTOM_BUYLIST", _ => ShopHistory.Open(ShopHistory.Tab.Bought));

            // Each row's handlers need their own copy of the row index, for the same reason as the
            // tab loop.
            for (int row = 0; row < RowsPerPage; row++) { int r = row;
                OriginalMenus.Hide(list, $"ID_VSHOP_PRODUCTLIST_ICON_LIST{row}",
                    $"ID_VSHOP_PRODUCTLIST_EVENT1_{row + 1}",
                    $"ID_VSHOP_PRODUCTLIST_EVENT2_{row + 1}");
                // Present and mileage buttons act on the row's product.
                Ui.On($"ID_VSHOP_PRODUCTLIST_BTN_PRESENT_LIST{row}", _ =>
                { var pr = Product(EntryAt(r)); if (pr != null) Gifts.Show(pr); });
                Ui.On($"ID_VSHOP_PRODUCTLIST_BTN_MILEAGE_LIST{row}", _ =>
                { var pr = Product(EntryAt(r));
                  if (pr != null) Checkout.Show(new() { pr }, true, () => { Rebuild(); Refresh(); }); });
                // Wish - right-click the row
                var hit = list.Control($"ID_VSHOP_PRODUCTLIST_FOCUS_LIST{row}");
                // The row's product is read at the moment of the right-click, from the current
                // page.
                if (hit)
                    hit.gameObject.AddComponent<RowRightClick>().Action =
                        () => VShopWish.Toggle(Product(EntryAt(r)));
                // The rank badges (NEW / REBATE) are hidden.
                string ord = Ordinal(row + 1);
                OriginalMenus.Hide(list, $"ID_VSHOP_PRODUCTLIST_NEW1_{ord}", $"ID_VSHOP_PRODUCTLIST_NEW2_{ord}",
                    $"ID_VSHOP_PRODUCTLIST_REBATE1_{ord}", $"ID_VSHOP_PRODUCTLIST_REBATE2_{ord}");
                Ui.On($"ID_VSHOP_PRODUCTLIST_FOCUS_LIST{row}", _ => Pick(r, false));
                // The checkbox's own check label is hidden; the state overlay
                // marks the row instead.
                var ck = list.Control($"ID_VSHOP_PRODUCTLIST_CB_LIST{row}")?.transform.Find("e1");
                if (ck) ck.gameObject.SetActive(false);
                Ui.On($"ID_VSHOP_PRODUCTLIST_BTN_BUY_LIST{row}", _ => Pick(r, true));
            }
            // The variant arrows switch between the category's slots.
            Ui.On("ID_VSHOP_PRODUCTLIST_BTN_LEFT", _ => SwitchVariant(-1));
            Ui.On("ID_VSHOP_PRODUCTLIST_BTN_RIGHT", _ => SwitchVariant(1));
            // The page arrows step through that menu's parts.
            Ui.On("ID_VSHOP_PRODUCTLIST_BTN_PAGE_PREV", _ => { page--; Refresh(); });
            Ui.On("ID_VSHOP_PRODUCTLIST_BTN_PAGE_NEXT", _ => { page++; Refresh(); });
            Ui.On("ID_VSHOP_PRODUCTLIST_BTN_PAGE_FIRST", _ => { page = 0; Refresh(); });
            Ui.On("ID_VSHOP_PRODUCTLIST_BTN_PAGE_LAST",
                _ => { page = int.MaxValue; Refresh(); });   // clamped on refresh

            VShopWish.Open();
            // Unsubscribing first keeps a reopened shop from holding Refresh twice.
            VShopWish.Changed -= Refresh;
            VShopWish.Changed += Refresh;
            // Opens on the tuning tab if it has anything for this car, else
            // on colour.
            ShowTab(Categories[2].Any(Has) ? 2 : 0);
        }

        /// <summary>
        /// Stock rows yield no product, so gift, mileage and wish actions get null for them.
        /// </summary>
        static ShopProduct Product(Entry e) => e == null ? null
            : e.Paint != null ? new ShopProduct { Paint = e.Paint }
            : (e.Part != null && !e.Part.Stock ? new ShopProduct { Part = e.Part } : null);
        /// <summary>
        /// Entries are rebuilt at click time, so a button acts on whatever the row shows on the
        /// current page. A row past the end yields null.
        /// </summary>
        static Entry EntryAt(int row)
        {
            var entries = Entries();
            int at = page * RowsPerPage + row;
            return at < entries.Count ? entries[at] : null;
        }
        /// Moves a bottom-anchored dialog left, unless it carries the G
        /// attribute.
        static void LeftAlign(NuiView v)
        {
            if (!v || v.Dialog.Anchor != 10 || v.Dialog.Attr.ContainsKey("G")) return;
            ((RectTransform)v.transform).anchoredPosition = new Vector2(-512f, 0);
        }
        /// <summary>
        /// Rows are 1..7, so only 1ST, 2ND, 3RD and 4TH..7TH are ever built.
        /// </summary>
        static string Ordinal(int n) => n == 3 ? "3RD" : n == 2 ? "2ND" : n == 1 ? "1ST" : n + "TH";

        static VehicleInfo Car => GameTables.Car(P.Car.VehicleIndex);

        // ---- camera --------------------------------------------------------

        /// The showroom camera presets, read from init/vshop_camera.ini keyed
        /// by name. Loaded once, on first use.
        static Dictionary<string, Dictionary<string, string>> views;
        static void View(string preset)
        {
            if (views == null)
            {
                views = new Dictionary<string, Dictionary<string, string>>();
                foreach (var sec in OriginalLook.Ini("init\\vshop_camera.ini").Values)
                    if (sec.TryGetValue("name", out var n)) views[n] = sec;
            }
            // Falls back to the "default" preset. If neither exists, the camera keeps its current
            // view.
            if (!views.TryGetValue(preset, out var v) && !views.TryGetValue("default", out v)) return;
            // A key missing from the preset reads as 0.
            float F(string k) => v.TryGetValue(k, out var s) ? OriginalLook.Num(s) : 0;
            ChaseCamera.ShowroomView = (F("yaw"), F("pitch"), F("zoom"));
        }
        /// Each click turns the showroom camera; pitch and zoom are clamped.
        static void Turn(float yaw, float pitch, float zoom)
        {
            // Yaw is never clamped and keeps adding up. Pitch stays within -1.2..0.1 and zoom
            // within -1.6..0.4, so a CAM_B click at pitch 0 lands on 0.1, not 0.15.
            var (y, p, z) = ChaseCamera.ShowroomView;
            ChaseCamera.ShowroomView = (y + yaw,
                Mathf.Clamp(p + pitch, -1.2f, 0.1f),
                Mathf.Clamp(z + zoom, -1.6f, 0.4f));
        }
        /// The camera preset for a slot's menu.
        static string PresetFor(PartSlot slot) => slot switch
        {
            PartSlot.Wing => "rearwing",
            PartSlot.Wheels => "wheel",
            PartSlot.Plate => "numberplate",
            PartSlot.Duct => "intercooler",
            PartSlot.Tint => "windowtint",
            PartSlot.Roof => "roof",
            PartSlot.Aero or PartSlot.Hood => "bumper",
            PartSlot.Decal => "painting",
            _ => "default",
        };
        static string StockName(PartSlot slot) => slot switch
        {
            PartSlot.Wheels => "Stock wheels", PartSlot.Booster => "Standard flame",
            PartSlot.Neon => "No neon", PartSlot.Plate => "Standard plate",
            PartSlot.Duct => "No air duct", PartSlot.Roof => "No roof item",
            PartSlot.Tint => "Clear glass", PartSlot.Decal => "No decal",
            PartSlot.Horn => "Stock horn", PartSlot.Engine => "Stock engine",
            _ => "Stock",
        };

        /// The part a slot is wearing - only if it's still in the garage and
        /// fits the car.
        static int FittedId(PartSlot slot)
        {
            int id = P.Car.Fitted(slot);
            // Reports -1, meaning stock, when the fitted part has left the garage or no longer
            // fits the car. Such a part is then shown as not fitted.
            return id >= 0 && P.Car.Parts.Contains(id)
                && PartsCatalog.Fits(PartsCatalog.Get(id), Car) ? id : -1;
        }
        /// <summary>
        /// A preview left over from another car never counts as a try-on here.
        /// </summary>
        static bool Trying(int id, PartSlot slot) =>
            PartsCatalog.PreviewCar == P.Car && PartsCatalog.PreviewSlot == slot
            && PartsCatalog.PreviewItem == id;
        static PartItem Tried() => PartsCatalog.PreviewCar == P.Car && PartsCatalog.PreviewItem >= 0
            ? PartsCatalog.Get(PartsCatalog.PreviewItem) : null;
        static IEnumerable<PartItem> PartsOf(Category c, PartSlot slot) =>
            PartsCatalog.For(Car, slot).Where(p => c.Filter == null || c.Filter(p));
        /// Tab 0 is always open; the others follow the server's category list
        /// when there is one.
        public static bool TopAllowed(int t) => t == 0
            || VShopCategories.All.Count == 0
            || (t < VShopCategories.ClassicTops.Length
                && VShopCategories.TopMenuEnabled(VShopCategories.ClassicTops[t]));
        static bool TabListed(string id) =>
            VShopCategories.All.Count == 0 || VShopCategories.HasTab(id);

        /// <summary>
        /// Paint always counts as having content. A parts category counts only if one of its slots
        /// sells, after the filter.
        /// </summary>
        static bool Has(Category c) => c.Paint
            || c.Slots.Any(s => PartsOf(c, s).Any());   // changeable = sells parts

        static void ShowTab(int t)
        {
            if (!top) return;
            // A tab with nothing to sell, or not allowed, doesn't open.
            int first = Array.FindIndex(Categories[t], Has);
            if (first < 0 || !TopAllowed(t)) return;
            tab = t;
            for (int i = 0; i < TabIds.Length; i++)
            {
                var id = TabIds[i];
                tabs.SetVisible($"ID_VSHOP_TOP_SMALL_{id}_TILE1ST", i == tab);
                tabs.SetVisible($"ID_VSHOP_TOP_SMALL_{id}_TILE2ND", i == tab);
                var pl = tabs.Control($"ID_VSHOP_TOP_SMALL_{id}");
                OriginalMenus.Pressed(pl, i == tab);
                OriginalMenus.Dim(pl, !Categories[i].Any(Has) || !TopAllowed(i), 0.45f);
            }
            // Only one category dialog is open at a time; the previous tab's is closed before the
            // new one opens.
            OriginalMenus.CloseView(types);
            types = OriginalMenus.Open(TypeDialogs[tab]);
            LeftAlign(types);
            if (types)
            {
                foreach (var pl in types.Controls.ToList())
                {
                    string name = pl.Data.IdName;
                    if (name.StartsWith("ID_VSHOP_TABKEY_")) pl.gameObject.SetActive(false);
                    else if (name.StartsWith("ID_VSHOP_TAB_"))
                    {
                        int at = Array.FindIndex(Categories[tab], x => x.Id == name);
                        // Empty or unlisted categories are greyed.
                        OriginalMenus.Dim(pl, at < 0 || !Has(Categories[tab][at]) || !TabListed(name), 0.45f);
                        if (at >= 0) Ui.On(name, _ => ShowType(at));
                    }
                }
            }
            ShowType(first);
        }
        static void ShowType(int k)
        {
            ClearPreview();
            type = k; variant = 0;
            var cat = Categories[tab][type];
            // First slot with anything in it, so the page opens on what's
            // actually for sale.
            while (variant < cat.Slots.Length - 1 && !PartsOf(cat, cat.Slots[variant]).Any()) variant++;
            page = 0;
            if (types) foreach (var c in Categories[tab])
                    OriginalMenus.Pressed(types.Control(c.Id), c == cat);
            View(cat.Paint ? "painting" : PresetFor(cat.Slots[variant]));
            Refresh();
        }
        static void SwitchVariant(int delta)
        {
            var cat = Categories[tab][type];
            if (cat.Slots.Length < 2) return;
            ClearPreview();
            // At most one full lap. If no slot has parts, the lap ends back on the starting slot.
            for (int i = 0; i < cat.Slots.Length; i++)
            {
                // Adding Slots.Length keeps the index from going negative on a left step. For
                // example, variant 0, delta -1, 2 slots gives (0 - 1 + 2) % 2 = 1.
                variant = (variant + delta + cat.Slots.Length) % cat.Slots.Length;
                if (PartsOf(cat, cat.Slots[variant]).Any()) break;
            }
            page = 0;
            View(PresetFor(cat.Slots[variant]));
            Refresh();
        }

        // ---- list rows -----------------------------------------------------

        sealed class Entry { public PartItem Part; public PaintItem Paint; public PartSlot Slot; }

        static List<Entry> Entries()
        {
            var cat = Categories[tab][type];
            var list = new List<Entry>();
            if (cat.Paint)
            {
                // Capped at 80 paints, which is 12 pages.
                foreach (var p in ShopData.Paints.Take(80)) list.Add(new Entry { Paint = p });
                return list;
            }
            var slot = cat.Slots[variant];
            // Stock parts first, then those in the garage, then by price, capped at 120 rows,
            // which is 18 pages of 7.
            var parts = PartsOf(cat, slot).OrderByDescending(p => p.Stock)
                .ThenByDescending(p => P.Car.Parts.Contains(p.Id)).ThenBy(p => p.Price).Take(120).ToList();
            // A synthetic stock row with no Part is added only when the slot's whole catalog,
            // unfiltered, has no stock part. Owns and Fitted treat that row as owned, and as
            // fitted whenever the slot is empty.
            if (!cat.NoStock && !PartsCatalog.For(Car, slot).Any(p => p.Stock))
                list.Add(new Entry { Slot = slot });
            foreach (var p in parts) list.Add(new Entry { Part = p, Slot = slot });
            return list;
        }
        /// Owned: stock, in the garage, or the paint already on the car.
        static bool Owns(Entry e)
        {
            if (e.Paint != null) return P.Car.PaintItem == e.Paint.UniqueId;
            return e.Part == null || e.Part.Stock || P.Car.Parts.Contains(e.Part.Id);
        }
        /// On the car right now; the stock entry counts when the slot is empty.
        static bool Fitted(Entry e) => e.Paint != null ? P.Car.PaintItem == e.Paint.UniqueId
            : FittedId(e.Slot) == (e.Part != null && !e.Part.Stock ? e.Part.Id : -1);

        static void Refresh()
        {
            if (!list || P?.Car == null) return;
            var car = Car;
            var cat = Categories[tab][type];
            var entries = Entries();
            int pages = Mathf.Max(1, (entries.Count + RowsPerPage - 1) / RowsPerPage);
            // Keeps page in 0..pages-1, which is what lets the arrows step blindly and PAGE_LAST
            // pass int.MaxValue. With 15 entries, (15 + 6) / 7 = 3 pages; with none, there is
            // still one empty page.
            page = Mathf.Clamp(page, 0, pages - 1);
            // Prefers the server's name for the non-stock parts listed, then falls back to the
            // slot's own name.
            list.SetText("ID_VSHOP_PRODUCTLIST_CATEGORY", cat.Paint ? "Paint" :
                VShopCategories.ListName(entries.Where(e => e.Part != null && !e.Part.Stock)
                    .Select(e => e.Part.Id)) ?? PartsCatalog.SlotName(cat.Slots[variant], car));
            // The variant arrows are enabled only when more than one slot of the category has
            // parts.
            bool multi = cat.Slots.Count(sl => PartsOf(cat, sl).Any()) > 1;
            list.SetEnabled("ID_VSHOP_PRODUCTLIST_BTN_LEFT", multi);
            list.SetEnabled("ID_VSHOP_PRODUCTLIST_BTN_RIGHT", multi);
            list.SetText("ID_VSHOP_PRODUCTLIST_PAGE_NUM1ST", (page + 1).ToString());
            list.SetText("ID_VSHOP_PRODUCTLIST_PAGE_NUM2ND", pages.ToString());
            list.SetEnabled("ID_VSHOP_PRODUCTLIST_BTN_PAGE_PREV", page > 0);
            list.SetEnabled("ID_VSHOP_PRODUCTLIST_BTN_PAGE_FIRST", page > 0);
            list.SetEnabled("ID_VSHOP_PRODUCTLIST_BTN_PAGE_NEXT", page < pages - 1);
            list.SetEnabled("ID_VSHOP_PRODUCTLIST_BTN_PAGE_LAST", page < pages - 1);

            var tried = Tried();
            for (int row = 0; row < RowsPerPage; row++)
            {
                int i = page * RowsPerPage + row;
                var e = i < entries.Count ? entries[i] : null;
                ShowRow(row, e, tried);
            }
            OriginalMenus.Plate(center, "ID_VSHOP_CENTER_CARNAME_XL", OriginalMenus.CarName(P.Car), GameTables.Car(P.Car.VehicleIndex));
            OriginalMenus.Emblem(center, "ID_VSHOP_CENTER_CARGRADE_L", ShopData.Grade(car, P.Car.Grade));
            // A tried part can be bought if it is not in the garage, or if it is there on a dated
            // period.
            center.SetEnabled("ID_VSHOP_CENTER_BUY", tried != null
                && (!P.Car.Parts.Contains(tried.Id) || ShopPeriods.IsTimed(P.Car, tried.Id)));  // a dated part is renewable
            center.SetEnabled("ID_VSHOP_CENTER_RESTORE", tried != null);
            bottom.SetText("ID_VSHOP_BOTTOM_MITO", $"{P.Mito:N0}");

            // Car Point panel, with the car, parts and user totals.
            var totals = OriginalMenus.FillStats(points, "ID_VSHOP_CARPOINT_", P.Car, "PARTS");
            points.SetText("ID_VSHOP_CARPOINT_CAR_TOTAL", totals.Item2.ToString());
            points.SetText("ID_VSHOP_CARPOINT_PARTS_TOTAL", totals.Item3.ToString());
            points.SetText("ID_VSHOP_CARPOINT_USER_TOTAL", totals.Item4.ToString());
        }

        /// Icon tile, name, price and button.
        static void ShowRow(int row, Entry e, PartItem tried)
        {
            var cell = "ID_VSHOP_PRODUCTLIST_";
            // The row's controls show only when the row has an entry.
            foreach (var control in new[] { "CB_LIST", "FOCUS_LIST", "SAMPLE_LIST", "NAME_LIST",
                "ICONMITO_LIST", "PRICE_LIST", "BTN_BUY_LIST", "ICONMILEAGE_LIST",
                "MILEAGEPRICE_LIST", "BTN_PRESENT_LIST", "BTN_MILEAGE_LIST" })
                list.SetVisible(cell + control + row, e != null);
            // Clear the icon tile: otherwise it still shows the previous
            // part's art.
            var icon = list.Control(cell + "SAMPLE_LIST" + row);
            if (icon) OriginalMenus.Remove(icon.transform, "item");
            if (e == null) return;
            bool owns = Owns(e);
            bool fitted = Fitted(e);
            bool trying = e.Part != null && Trying(e.Part.Id, e.Slot);
            var name = e.Paint?.Name ?? e.Part?.Name ?? StockName(e.Slot);
            // Price is 0 for rows without a product, which hides the Mito icon and the mileage and
            // present buttons.
            long price = (Product(e)?.Period ?? default(PeriodPrice)).Price;
            bool timed = e.Part != null && ShopPeriods.IsTimed(P.Car, e.Part.Id);
            int daysLeft = timed ? ShopPeriods.DaysLeft(P.Car, e.Part.Id, ItemUse.Now) : 0;

            // The sample tile shows the item's icon; paint, neon and tint
            // keep their colour over it.
            if (icon)
            {
                icon.SetText("");
                OriginalMenus.Clickable(OriginalMenus.ItemTile(icon.transform, Vector2.zero, new Vector2(64, 64),
                    e.Part?.Item, e.Paint == null && e.Part == null ? "Stock" : name,
                    e.Paint?.Color ?? (e.Part != null && (e.Slot == PartSlot.Neon || e.Slot == PartSlot.Tint)
                        ? e.Part.Tint : default(Color?)),
                    0, 1f), () => { Pick(row, false); }, null);
            }

            // The name, with what the part does to the car under it.
            string bonus = e.Part?.BonusText;
            list.SetText($"ID_VSHOP_PRODUCTLIST_NAME_LIST{row}", string.IsNullOrEmpty(bonus) ? name : $"{name}\n{bonus}");
            list.SetVisible($"ID_VSHOP_PRODUCTLIST_ICONMITO_LIST{row}", !owns && price > 0);
            string timedHint = timed ? " (" + ShopPeriods.Button(new PeriodPrice { Days = daysLeft }) + ")" : "";
            // Trying on outranks Fitted. An owned row reads Stock for a stock part, Free for the
            // synthetic row, otherwise Owned, with the days left when dated.
            list.SetText($"ID_VSHOP_PRODUCTLIST_PRICE_LIST{row}",
                fitted && !trying ? "Fitted" + timedHint : trying ? "Trying on" : owns ? (e.Part is { Stock: true }
                    ? "Stock" : e.Paint == null && e.Part == null ? "Free" : "Owned" + timedHint) : $"{price:N0}");
            // Owned items show Buy only when timed, to renew
            list.SetVisible($"ID_VSHOP_PRODUCTLIST_BTN_BUY_LIST{row}", !owns || timed);
            // Compared against the listed price. Buy itself checks again against the cheapest
            // period.
            list.SetEnabled($"ID_VSHOP_PRODUCTLIST_BTN_BUY_LIST{row}", P.Mito >= price);

            // Exchange mileage for the item.
            var pr = Product(e);
            bool mileageable = pr != null && (!owns || timed) && price > 0;
            list.SetVisible($"ID_VSHOP_PRODUCTLIST_ICONMILEAGE_LIST{row}", mileageable);
            list.SetVisible($"ID_VSHOP_PRODUCTLIST_MILEAGEPRICE_LIST{row}", mileageable);
            if (mileageable)
                list.SetText($"ID_VSHOP_PRODUCTLIST_MILEAGEPRICE_LIST{row}", $"{pr.MileagePrice:N0}");
            list.SetVisible($"ID_VSHOP_PRODUCTLIST_BTN_MILEAGE_LIST{row}", mileageable);
            list.SetEnabled($"ID_VSHOP_PRODUCTLIST_BTN_MILEAGE_LIST{row}",
                mileageable && P.Mileage >= pr.MileagePrice);

            // Present - only while online.
            list.SetVisible($"ID_VSHOP_PRODUCTLIST_BTN_PRESENT_LIST{row}", pr != null && price > 0);
            list.SetEnabled($"ID_VSHOP_PRODUCTLIST_BTN_PRESENT_LIST{row}",
                DriftCity.Net.OnlineSession.Active);
            // Overwrites the name text set above, adding the wish tag.
            if (pr != null && VShopWish.Contains(pr))
                list.SetText($"ID_VSHOP_PRODUCTLIST_NAME_LIST{row}",
                    (string.IsNullOrEmpty(bonus) ? name : $"{name}\n{bonus}") + "  [Wish]");

            // Check mark - on the part being tried, or on the fitted part
            // while nothing else in its slot is being tried.
            bool triedHere = tried != null && tried.Slot == e.Slot;
            OriginalMenus.StateOverlay(list.Control($"ID_VSHOP_PRODUCTLIST_CB_LIST{row}"),
                2, 6, trying || (fitted && !triedHere));
        }

        static void Pick(int row, bool buy)
        {
            var entries = Entries();
            int i = page * RowsPerPage + row;
            if (i >= entries.Count) return;
            var e = entries[i];
            // Paint rows buy on any click, but only when that paint is not already on the car. An
            // owned paint row does nothing.
            if (e.Paint != null) { if (!Owns(e)) BuyPaint(e.Paint); return; }
            // Renewing a dated part buys it again.
            var item = e.Part;
            // Checked before ownership, so an owned part on a dated period can still be bought
            // again to renew it.
            if (buy && item != null && ShopPeriods.IsTimed(P.Car, item.Id)) { Buy(item); return; }
            if (item == null || item.Stock || P.Car.Parts.Contains(item.Id))
            {
                // Fitting a stock part, or the synthetic stock row, sends -1 and empties the slot.
                // Clicking a row that is already fitted does nothing.
                if (!buy && !Fitted(e)) Fit(e.Slot, item == null || item.Stock ? -1 : item.Id);
                return;
            }
            if (buy) { Buy(item); return; }
            // A second click takes the tried part off again.
            if (Trying(item.Id, e.Slot)) { ClearPreview(); Refresh(); return; }
            // There is a single preview, so trying a part replaces whatever was tried before, in
            // any slot.
            TryOn(item);
        }
        /// Previews the part on the car without buying it.
        static void TryOn(PartItem p)
        {
            PartsCatalog.PreviewCar = P.Car;
            PartsCatalog.PreviewSlot = p.Slot;
            PartsCatalog.PreviewItem = p.Id;
            Rebuild();
            // A horn auditions when tried on.
            if (p.Slot == PartSlot.Horn) GameFlow.Instance?.Horn();
            Refresh();
        }
        /// Opens the shared purchase screen - its own pay, quantity and
        /// period controls - when the Mito covers the cheapest period.
        static void Buy(PartItem p)
        {
            var product = new ShopProduct { Part = p };
            // The cheapest period decides whether the checkout opens at all; the period itself is
            // chosen there.
            long from = ShopPeriods.For(product).Min(x => x.Price);
            if (P.Mito < from)
            { UiPopup.Message($"You need {from - P.Mito:N0} more Mito."); return; }
            // The preview comes off before checkout, so the car shows its real parts. The checkout
            // callback rebuilds after the purchase.
            ClearPreview();
            Checkout.Show(new() { product }, false, () => { Rebuild(); Refresh(); });
        }
        /// Paint is bought after a confirmation, and earns mileage.
        static void BuyPaint(PaintItem paint)
        {
            if (P.Mito < paint.Price)
            { UiPopup.Message($"You need {paint.Price - P.Mito:N0} more Mito."); return; }
            UiPopup.Show($"Paint your car {paint.Name} for {paint.Price:N0} Mito?",
                id => { if (id != "ID_POPUP_YES") return;
                        // Mileage, the purchase log and the repaint happen only once the server
                        // reports success. The mileage earned equals the Mito price.
                        Progress.Paint(P.CurrentCar, paint.UniqueId, paint.Price, r =>
                        { if (!r.Ok) return;
                          Mileage.Earn(paint.Price);
                          ShopLog.Add("buy", paint.Name, paint.Price, "mito");
                          GameFlow.Instance?.RepaintCar(); Refresh(); }); },
                "ID_POPUP_YES", "ID_POPUP_NO");
        }
        /// One slot, one part (or stock, -1).
        static void Fit(PartSlot slot, int item)
        {
            ClearPreview();
            // The callback rebuilds whatever the result. Only a real aero part, not stock, offers
            // the matching set.
            Progress.FitPart(P.CurrentCar, slot, item, r =>
            {
                Rebuild(); Refresh();
                if (slot == PartSlot.Aero && item >= 0) AeroSet.Offer(P.Car);
            });
        }
        static void ClearPreview()
        {
            // Rebuild respawns the car, so it only runs when a preview existed. Tab and category
            // switches with nothing tried on then cost nothing.
            bool had = PartsCatalog.PreviewCar != null;
            PartsCatalog.PreviewCar = null; PartsCatalog.PreviewItem = -1;
            if (had) Rebuild();
        }
        static void Rebuild()
        {
            var flow = GameFlow.Instance;
            if (!flow) return;
            flow.RespawnCar(); flow.RepaintCar(); flow.ApplyCarStats();
            // RespawnCar replaces the car, so it has to be parked again while the shop is open.
            // End clears active before its own ClearPreview, so the respawn at close leaves the
            // car free to drive.
            if (active) Park();
        }
        static void Park()
        {
            var car = GameFlow.Instance ? GameFlow.Instance.PlayerCar : null;
            if (car)
            {
                car.ExternalControl = true;
                var rb = car.GetComponent<Rigidbody>();
                // Stops any motion, so the respawned car sits still in the showroom.
                if (rb) { rb.linearVelocity = Vector3.zero; rb.angularVelocity = Vector3.zero; }
            }
            var cam = Camera.main ? Camera.main.GetComponent<ChaseCamera>() : null;
            if (cam) cam.Showroom = true;
        }
        // ---- teardown ------------------------------------------------------

        /// A try-on comes off with the back key, like every other step.
        static bool Back()
        {
            // Returning false when nothing is tried on lets the back key close the shop. True
            // consumes the key.
            if (Tried() == null) return false;
            ClearPreview(); Refresh();
            return true;
        }
        /// Programmatic close - e.g. a mission starting.
        public static void Abort()
        {
            if (!active) return;
            // Closing the screen can also run End through OnClose. The active check in End makes
            // the second call harmless.
            if (top) OriginalMenus.Close();
            End();
        }
        static void End()
        {
            if (!active) return;
            // Cleared first so a second call, from OnClose after Abort or the reverse, returns at
            // once and teardown runs only once.
            active = false;
            VShopWish.Changed -= Refresh;
            Gifts.Close(); Checkout.Close(); ShopHistory.Close();
            // With the views nulled, any Refresh still arriving from a pending server callback or
            // wish-list change returns at its !list check.
            points = null; bottom = null; list = null; center = null; types = null; tabs = null; top = null;
            ClearPreview();
            var car = GameFlow.Instance ? GameFlow.Instance.PlayerCar : null;
            if (car) car.ExternalControl = false;
            var cam = Camera.main ? Camera.main.GetComponent<ChaseCamera>() : null;
            if (cam) cam.Showroom = false;
            // Runs after ClearPreview so the car's stats are those of its real parts, not a
            // previewed one.
            GameFlow.Instance?.ApplyCarStats();
        }

        /// Right-clicking a shop row toggles the part on the wish list.
        sealed class RowRightClick : UnityEngine.MonoBehaviour, UnityEngine.EventSystems.IPointerClickHandler
        {
            public System.Action Action;
            public void OnPointerClick(UnityEngine.EventSystems.PointerEventData e)
            {
                if (e.button == UnityEngine.EventSystems.PointerEventData.InputButton.Right) Action?.Invoke();
            }
        }
    }
}
