/*
 * Runs the inventory screen entirely from static state: Open builds the frame and the bag, binds
 * the tab, sort and bag-slot handlers, then calls ShowPage. ShowPage closes the previous page
 * views, opens the views for the chosen page and calls its Setup method, then Refresh redraws that
 * page and the bag. Every page view goes through OpenSet, which opens either the classic dialog or
 * its ndlg counterpart with control ids renamed, so the same id strings work in both layouts.
 * Fields such as carSlot, bagPage, sort, selected and the modify picks are shared by all handlers
 * and kept between calls, and Cleanup drops the view references when the screen closes. Slot
 * behaviour is wired as ItemSlot callbacks whose actions end in RefreshIfOpen or Refresh.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DriftCity.Core;
using DriftCity.UI;
using UnityEngine;
using UnityEngine.UI;

namespace DriftCity.Game
{
    /// <summary>
    /// Inventory window: the bag, fitted parts, drift items, licences, stickers, auction and part
    /// upgrades, in either the classic layout or the four-frame ndlg layout.
    /// </summary>
    public static class InventoryWindow
    {
        /// <summary>
        /// Listed in the same order as TabCycle and TabIds, which pair each tab id with its page by
        /// index.
        /// </summary>
        public enum Page { Parts, DriftItem, Licence, Sticker, Auction, Modify }

        /// <summary>
        /// Bag slots shown per page. EntryAt maps slot i on bag page p to entries[p * 20 + i], so
        /// page 2, slot 3 reads entries[43].
        /// </summary>
        public const int PerPage = 20;
        /// <summary>
        /// The bag kind of consumables: drinks and other used-up items are stack items, kept by
        /// their string id, which is what ItemUse.Drinks is keyed by.
        /// </summary>
        public const BagKind Consumption = BagKind.Stack;

        /// <summary>
        /// View references that are tested with Unity's implicit bool. frame and bag live for the
        /// whole window, pageA, pageB and pageC are replaced on every ShowPage, and setBox,
        /// restoreBox and tipBox are popups opened on demand.
        /// </summary>
        static NuiView frame, bag, pageA, pageB, pageC, setBox, restoreBox;
        /// <summary>
        /// The page currently shown. Refresh, RefreshModify, SwitchPoints, AfterMark and the Tab
        /// key handler all branch on it.
        /// </summary>
        static Page page = Page.Parts;
        /// <summary>
        /// Decided once per Open: true when the four-frame ndlg layout is used. OpenSet,
        /// ShiftForNdlg, SetupParts and RefreshParts all branch on it.
        /// </summary>
        static bool ndlg;
        /// <summary>
        /// The item id the restore popup is about. The USE and BUY handlers read this field at
        /// click time, so a later ShowRestore with another lube changes what the existing buttons
        /// act on without binding them again.
        /// </summary>
        static string restoreLube;
        /// <summary>
        /// Key of the bag entry last clicked. RefreshBag compares each slot's entry key with it to
        /// draw the selection highlight.
        /// </summary>
        static string selected;
        /// <summary>
        /// sort is 0 for date, 1 for type and 2 for Mito, matching the sort buttons. carSlot
        /// indexes P.Cars and is clamped again by Refresh. driftScroll is the first drift part row
        /// shown.
        /// </summary>
        static int bagPage, sort, carSlot, driftScroll;
        /// <summary>
        /// Chooses the simple or the detailed point view on the classic parts page. Neither Open
        /// nor Cleanup resets it, so the choice carries over to the next time the window opens.
        /// </summary>
        static bool simplePoints;
        /// <summary>
        /// Bag entry keys picked for the upgrade page. RefreshModify looks them up again on each
        /// redraw and clears any key whose item is gone.
        /// </summary>
        static string modifyPart, modifyEnhancer;
        /// <summary>
        /// The sorted bag as of the last RefreshBag. EntryAt and every slot callback read this
        /// snapshot, so a slot reflects the bag as of the last refresh and not the live profile.
        /// </summary>
        static List<BagEntry> entries = new List<BagEntry>();
        /// <summary>
        /// The 3D car view used by the drift item and sticker pages. It is released whenever the
        /// page changes or the window closes.
        /// </summary>
        static CarPreview preview;

        /// <summary>
        /// A null entry means that page has no tab button. Open binds no click for it and ShowPage
        /// sets no pressed state for it, but the Tab key still reaches it through TabCycle.
        /// </summary>
        static readonly string[] TabIds = { "PARTSIMG", "VISUALITEMIMG", null, "STICKERIMG", "EXCHANGEIMG", "COUPON" };
        /// <summary>
        /// The order the Tab key walks through, and the page behind each TabIds entry at the same
        /// index.
        /// </summary>
        static readonly Page[] TabCycle = { Page.Parts, Page.DriftItem, Page.Licence, Page.Sticker, Page.Auction, Page.Modify };
        /// <summary>
        /// Stat id parts used for the simple point view's total labels, indexed by stat 0 to 3.
        /// </summary>
        static readonly string[] StatKeys = { "SPD", "ACC", "COL", "BST" };
        /// <summary>
        /// Letters for the ndlg grade-line prefix. For example, type 1 in row 0 builds
        /// "ID_NDLGINVEN_A1_".
        /// </summary>
        static readonly string[] StatLetter = { "S", "A", "D", "B" };
        /// <summary>
        /// Line colour per part grade. RefreshPartsNdlg clamps the grade to 0..3, so a grade of 5
        /// shows VIOLET and a negative grade shows WHITE.
        /// </summary>
        static readonly string[] GradeColour = { "WHITE", "GREEN", "ORANGE", "VIOLET" };
        /// <summary>
        /// Every colour variant that exists on the ndlg grade lines, including BLUE for set parts.
        /// RefreshPartsNdlg walks this list to hide all variants but one.
        /// </summary>
        static readonly string[] AllColours = { "WHITE", "GREEN", "ORANGE", "VIOLET", "BLUE" };
        /// <summary>
        /// Number of drift part rows visible at once. Scrolling moves driftScroll through the car's
        /// drift part list this many rows at a time.
        /// </summary>
        const int DriftRows = 5, StickerRows = 5;

        /// <summary>
        /// Wires the eight ndlg part slots, their option slots and the attribute tooltips. Slot
        /// numbers 1..8 map to a stat type and a row. Setup runs once for each page open;
        /// RefreshPartsNdlg then draws the contents.
        /// </summary>
        static void SetupPartsNdlg()
        {
            // Returns without doing anything when the parts dialog did not open.
            if (!pageA) return;
            for (int slot = 1; slot <= 8; slot++)
            {
                // Clears the selection and option highlights. OptionSlot's Hover turns OPSEL back
                // on only while the pointer is over that option slot.
                pageA.SetVisible($"ID_NDLGINVEN_SEL{slot}", false);
                pageA.SetVisible($"ID_NDLGINVEN_OPSEL{slot}", false);
                pageA.SetVisible($"ID_NDLGINVEN_OPTSLOT_{slot:00}", false);
                // Two slots per stat type. For example, slot 5 gives type 2, row 0, and slot 6
                // gives type 2, row 1.
                int type = (slot - 1) / 2, row = (slot - 1) % 2;
                pageA.SetText($"ID_NDLGINVEN_SLOTX_{slot:00}", StatName(type));
                var main = pageA.Control($"ID_NDLGINVEN_SLOTN_{slot:00}");
                if (main)
                {
                    // Row 0 holds the part fitted in the car's perf slot and behaves as in the
                    // classic page; row 1 is the second-row part, fitted and removed through
                    // CarParts.
                    if (row == 0) PartSlot(main.transform as RectTransform, type);
                    else SecondRowSlot(main.transform as RectTransform, type);
                }
                var option = pageA.Control($"ID_NDLGINVEN_OPTSLOTN_{slot:00}");
                // The option slot gets the car-wide option index for this type and row, plus the
                // slot number used for its highlight id.
                if (option) OptionSlot(option.transform as RectTransform,
                    CarParts.Index(type, row), slot);
            }
            // Only outline 1 is used; RefreshPartsNdlg shows it when the car has a set.
            pageA.SetVisible("ID_NDLGINVEN_SET_PARTS_OUTLINE2", false);
            if (pageC)
            {
                // Stat words in the attribute button ids, in stat order 0..3, which is the order
                // ShowTip expects.
                string[] stats = { "SPEED", "ACCEL", "DAMAGE", "BOOST" };
                for (int stat = 0; stat < 4; stat++)

                {
                    // A for-loop variable is shared by every iteration, so the hover lambda
                    // captures this copy. Capturing stat directly would make every button show the
                    // tip for stat 4, which ShowTip would clamp to 3.
                    int shown = stat;
                    var tip = pageC.Control($"ID_NDLGINVEN_ATTR_BTN_{stats[stat]}");
                    // The tip opens under the hovered button and closes when the pointer leaves
                    // it.
                    if (tip) ItemSlot.On(tip.transform as RectTransform).Hover = on =>
                    {
                        if (on) ShowTip(shown, tip.transform as RectTransform); else HideTip();
                    };
                }
                // These text controls are hidden on every open; no other code here shows them
                // again.
                foreach (var blocking in new[] { "ID_NDLGINVEN_ATTR_TXT_BLOCKING_1",
                    "ID_NDLGINVEN_ATTR_TXT_BLOCKING_2", "ID_NDLGINVEN_ATTR_TXT_BLOCKING_3",
                    "ID_NDLGINVEN_ATTR_TXT_BLOCKING_4", "ID_NDLGINVEN_ATTR_TXT_BLOCKING_TXT" })
                    pageC.SetVisible(blocking, false);
                // Converted archives keep the labels unfilled - use the game's own strings.
                foreach (var (id, key, text) in new (string, string, string)[]
                {
                    ("TOP_INFO", "11756", "Vehicle Performance Information"), ("TOP_POINT", "11757", "Point Type"),
                    ("TOP_SUM", "11758", "Total"), ("TOP_CAR", "11759", "Vehicle"),
                    ("TOP_PARTS", "11760", "Parts"), ("TOP_LEVEL", "11761", "Level"),
                    ("TOP_ASSIST", "11762", "Assist Option"), ("SPD", "11764", "Max Speed"),
                    ("ACC", "11765", "Accel Time"), ("DMG", "11766", "Chase Damage"),
                    ("BST", "11767", "Boost Time"), ("POINT_SPD", "11751", "Speed"),
                    ("POINT_ACC", "11752", "Accel"), ("POINT_DMG", "11753", "Durability"),
                    ("POINT_BST", "11754", "Boost"), ("ASSISTDMG", "11768", "Damage Bonus"),
                    ("ASSISTBST", "11769", "sec Boost Time")
                })
                    pageC.SetText($"ID_NDLGINVEN_ATTR_TXT_{id}", ItemCatalog.Text(key, text));
            }
        }

        /// <summary>
        /// Stat label for a type from 0 to 3, read from the text table with an English fallback.
        /// For example, type 2 reads key "11753" and falls back to "Durability". Any other type is
        /// outside the fallback array and throws.
        /// </summary>
        static string StatName(int type) =>
            ItemCatalog.Text((11751 + type).ToString(), new[] { "Speed", "Accel", "Durability", "Boost" }[type]);

        /// <summary>Fills the ndlg parts page: the eight part slots, their option slots, grade lines
        /// and the attribute panel.</summary>
        static void RefreshPartsNdlg()
        {
            // The attribute panel, pageC, is filled by FillAttr at the end.
            if (!pageA) return;
            // Expects carSlot to be in range already; Refresh clamps it before this page redraws.
            var car = P.Cars[carSlot];
            var info = GameTables.Car(car.VehicleIndex);
            if (pageB)
            {
                // Car name plate and grade emblem, the same as the classic car info in
                // RefreshParts.
                OriginalMenus.Plate(pageB, "ID_INVEN_CARINFO_CARNAME_POS", OriginalMenus.CarName(car), info);
                OriginalMenus.Emblem(pageB, "ID_INVEN_CARINFO_CARGRADE_POS",
                    ShopData.Grade(info, car.Grade));
                pageB.SetVisible("ID_INVEN_CARINFO_CURCAR", carSlot == P.CurrentCar);
                ShowRent(pageB, car);
                // Both car arrows are disabled when there is only one car.
                pageB.SetEnabled("ID_INVEN_CARINFO_PREVCAR", P.Cars.Count > 1);
                pageB.SetEnabled("ID_INVEN_CARINFO_NEXTCAR", P.Cars.Count > 1);
            }
            for (int slot = 1; slot <= 8; slot++)
            {
                int type = (slot - 1) / 2, row = (slot - 1) % 2;
                // Row 0 shows the part in the car's perf slot; row 1 shows the second-row part for
                // the same type.
                var entry = row == 0 ? FittedEntry(type) : SecondRowEntry(type);
                var option = pageA.Control($"ID_NDLGINVEN_OPTSLOTN_{slot:00}");
                if (option)
                {
                    // Removes the tile drawn last time before drawing a new one, so repeated
                    // refreshes do not stack tiles. Every drawn Graphic has raycastTarget turned
                    // off so the pointer reaches the slot's own handlers.
                    OriginalMenus.Remove(option.transform, "item");
                    var custom = OptionEntry(CarParts.Index(type, row));
                    // The option icon is drawn at 0.4 alpha when the part slot in the same
                    // position is empty, and at full alpha otherwise.
                    if (custom != null)
                        foreach (var g in OriginalMenus.ItemTile(option.transform,
                            new Vector2(1.5f, 1.5f), new Vector2(32f, 32f),
                            custom.Icon, custom.Name, null, 0, entry != null ? 1f : 0.4f)
                                .GetComponentsInChildren<Graphic>(true)) g.raycastTarget = false;
                }
                var control = pageA.Control($"ID_NDLGINVEN_SLOTN_{slot:00}");
                if (control)
                {
                    OriginalMenus.Remove(control.transform, "item");
                    // Expired parts are drawn at half alpha.
                    if (entry != null)
                        foreach (var g in OriginalMenus.ItemTile(control.transform,
                            new Vector2(7f, 7f), new Vector2(49f, 49f),
                            entry.Icon, entry.Name, null, 0, ItemPeriods.IsExpired(entry) ? 0.5f : 1f)
                                .GetComponentsInChildren<Graphic>(true)) g.raycastTarget = false;
                }
                // The +n badge appears only for parts enhanced above 0.
                bool enhanced = entry != null && entry.Part.Enhance > 0;
                pageA.SetVisible($"ID_NDLGINVEN_UPGRADE{slot}", enhanced);
                if (enhanced)
                {
                    pageA.SetText($"ID_NDLGINVEN_UPGRADE{slot}", $"+{entry.Part.Enhance}");
                    // Moved to the end of its siblings so the badge draws above the tile added
                    // just before it.
                    pageA.Control($"ID_NDLGINVEN_UPGRADE{slot}")?.transform.SetAsLastSibling();
                }
                // The rental marker shows for a part with an Until value above 0, or for a member
                // of a rental set.
                pageA.SetVisible($"ID_NDLGINVEN_RENT{slot}",
                    entry != null && (entry.Part.Until > 0 || SetParts.Of(entry.Part) is { } s && s.Rental));

                // Prefix of this slot's grade controls. For example, slot 3 (type 1, row 0) gives
                // "ID_NDLGINVEN_A1_".
                string pre = $"ID_NDLGINVEN_{StatLetter[type]}{row + 1}_";
                // No colour for an empty slot, BLUE for any set part, and otherwise the grade
                // colour.
                string colour = entry == null ? null
                    : SetParts.Of(entry.Part) != null ? "BLUE" : GradeColour[Mathf.Clamp(entry.Part.Grade, 0, 3)];
                // Exactly one colour variant of each of the three line kinds is left visible. For
                // example, a grade 2 part shows only the ORANGE GLINE, GSLOT and GOPSLOT.
                foreach (var c in AllColours)
                    foreach (var part in new[] { "GLINE_", "GSLOT_", "GOPSLOT_" })
                        pageA.SetVisible(pre + part + c, c == colour);
                // An empty slot has no colour, so every coloured line is hidden and the black one
                // is shown instead.
                pageA.SetVisible(pre + "GLINE_BLACK", colour == null);
            }
            // The set outline is shown whenever the car has any set name, whether or not the set
            // is complete.
            pageA.SetVisible("ID_NDLGINVEN_SET_PARTS_OUTLINE1", SetParts.CarSet(P, car).Item1 != null);
            FillAttr(car);
        }

        /// <summary>Shows the time left on a rental car, or clears it.</summary>
        internal static void ShowRent(NuiView v, OwnedCar owned)
        {
            // Accepts a missing view so callers do not need to check pageB first.
            if (!v) return;
            // The caption is added or removed by the name "rent left", so calling this again
            // replaces it instead of adding a second one.
            bool rental = Services.RentalCars.IsRental(owned);
            v.SetVisible("ID_INVEN_CARINFO_RENT", rental);
            var area = v.Control("ID_INVEN_CARINFO_RENT");
            if (!area) return;
            if (rental)
                OriginalMenus.Caption(area.transform, "rent left", Services.RentalCars.TimeLeft(owned),
                    "Calibri 11 700", new Color(1f, 0.85f, 0.4f), TextAnchor.LowerCenter);
            else
                OriginalMenus.Remove(area.transform, "rent left");
        }

        /// <summary>
        /// Cached handle to a static Get method on a nested LevelTable type of DriftCar, found by
        /// reflection. If the lookup fails, the field stays null and the lookup is tried again on
        /// the next call.
        /// </summary>
        static System.Reflection.MethodInfo levelTable;

        /// <summary>
        /// Looks up a table value by table id and level. Returns 0 when the method was not found or
        /// when the call or the cast to float throws, and FillAttr shows "-" for 0.
        /// </summary>
        static float Level(int id, int level)
        {
            if (levelTable == null)
                levelTable = typeof(DriftCar).GetNestedType("LevelTable", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public)
                    ?.GetMethod("Get", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static);
            try { return levelTable != null ? (float)levelTable.Invoke(null, new object[] { id, level }) : 0f; }
            catch { return 0f; }
        }

        /// <summary>Each bar gets its own parts benefit and car level.</summary>
        static void FillAttr(OwnedCar owned)
        {
            // Fills the ndlg attribute panel: point totals per stat, derived figures from the
            // level tables, and assist bonuses. The derived figures are written twice, first as
            // base values and then with the bonuses added.
            if (!pageC) return;
            // Three per-stat arrays indexed 0..3: speed, accel, damage and boost.
            var (carV, partsV, userV) = OriginalMenus.Breakdown(owned);
            string[] stat = { "SPEED", "ACCEL", "DAMAGE", "BOOST" };
            var total = new int[4];
            for (int i = 0; i < 4; i++)
            {
                // For example, car 10, parts 5 and user 3 show POINT 18, POINT_CAR 15 and
                // POINT_PARTS 3, because the CAR label carries car plus parts and the PARTS label
                // carries the user value.
                total[i] = carV[i] + partsV[i] + userV[i];
                pageC.SetText("ID_NDLGINVEN_ATTR_" + stat[i] + "_POINT", total[i].ToString());
                pageC.SetText("ID_NDLGINVEN_ATTR_" + stat[i] + "_POINT_CAR", (carV[i] + partsV[i]).ToString());
                pageC.SetText("ID_NDLGINVEN_ATTR_" + stat[i] + "_POINT_PARTS", userV[i].ToString());
                // A car does not have an in-game level until XP exists.
                pageC.SetText("ID_NDLGINVEN_ATTR_" + stat[i] + "_POINT_LEVEL", "0");
            }
            // Base max speed from the level table for the speed total. It is rewritten below with
            // the assist bonus added when it is above 0.
            float maxSpeed = Level(2000, total[0]);
            pageC.SetText("ID_NDLGINVEN_ATTR_MAXSPEED", maxSpeed > 0 ? Mathf.RoundToInt(maxSpeed).ToString() : "-");
            float accel = Level(3000, total[1]);
            // Time in seconds derived from the table value. For example, a value of 120 gives 27.8
            // / 2 = 13.90, and the result is clamped to 2..30 seconds.
            pageC.SetText("ID_NDLGINVEN_ATTR_ACCELTIME", accel > 0
                ? Mathf.Clamp(27.8f / (accel / 60f), 2f, 30f).ToString("00.00") : "-");
            // The damage line is fixed text and does not depend on the car.
            pageC.SetText("ID_NDLGINVEN_ATTR_DAMAGE", "6 - 45");
            float boost = Level(5000, total[3]);
            pageC.SetText("ID_NDLGINVEN_ATTR_BOOSTTIME", boost > 0 ? boost.ToString("00.00") : "-");

            // Whether the car wears a complete set, and the parts that belong to it.
            var (_, complete, parts) = SetParts.CarSet(P, owned);
            var assist = CarAssists.For(P, owned);
            // Starts from the assist's km/h times DriftCar's service speed factor.
            float speedBonus = assist.SpeedKmh * DriftCar.ServiceSpeedFactor;
            // With a complete set and no assist speed, the bonus comes from the set's Bonus text
            // instead. For example, "+5 km/h" or "+ 2.5 kmh" give 5 or 2.5; the number is parsed
            // with the invariant culture so a comma locale does not change it.
            if (complete && parts.Count > 0)
            {
                var speed = System.Text.RegularExpressions.Regex.Match(SetParts.Of(parts[0]).Bonus ?? "",
                    @"\+\s*(\d+(\.\d+)?)\s*km/?h", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                if (speed.Success && float.TryParse(speed.Groups[1].Value,
                    System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture,
                    out float rowSpeed) && assist.SpeedKmh <= 0) speedBonus = rowSpeed;
            }
            pageC.SetText("ID_NDLGINVEN_ATTR_ASSIST_SPEED",
                $"+ {speedBonus.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture)}");
            // A complete set shows its set name here; otherwise the first assist row's name is
            // shown, or "None" when there are no rows.
            string assistAccel = complete ? SetParts.Of(parts[0]).SetName
                : assist.Rows.Count > 0 ? assist.Rows[0].Name : "None";
            pageC.SetText("ID_NDLGINVEN_ATTR_ASSIST_ACCEL", assistAccel);
            // HuvDamage is a fraction shown as a whole number. For example, 0.15 is shown as "+
            // 15".
            pageC.SetText("ID_NDLGINVEN_ATTR_ASSIST_DAMAGE", "+ " + Mathf.RoundToInt(assist.HuvDamage * 100));
            pageC.SetText("ID_NDLGINVEN_ATTR_ASSIST_BOOST",
                "+ " + assist.BoostTimeAdd.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture));
            // Overwrites the base values written above. For example, a max speed of 180.4 with a
            // 5.0 bonus shows 185, and a boost of 3.20 with 0.50 added shows 03.70.
            if (maxSpeed > 0) pageC.SetText("ID_NDLGINVEN_ATTR_MAXSPEED",
                Mathf.RoundToInt(maxSpeed + speedBonus).ToString());
            if (boost > 0) pageC.SetText("ID_NDLGINVEN_ATTR_BOOSTTIME",
                (boost + assist.BoostTimeAdd).ToString("00.00"));
        }

        /// <summary>The part in the second row of a stock column.</summary>
        static BagEntry SecondRowEntry(int type)
        {
            // Clamps carSlot itself because hover and drop callbacks can run outside Refresh. If P
            // is null, the whole chain yields null.
            var owned = P?.Cars[Mathf.Clamp(carSlot, 0, P.Cars.Count - 1)];
            // Row index 1 is the second row of the stat type.
            var part = CarParts.Part(P, owned, type, 1);
            // A new BagEntry is built on each call, so it is never the same object as an entry in
            // the bag list.
            return part == null ? null : new BagEntry { Kind = BagKind.Part, Part = part };
        }

        /// <summary>The custom option fitted in an option slot.</summary>
        static BagEntry OptionEntry(int index)
        {
            // Same clamping as SecondRowEntry, for an option index instead of a row.
            var owned = P?.Cars[Mathf.Clamp(carSlot, 0, P.Cars.Count - 1)];
            var id = CarParts.OptionIn(owned, index);
            // A null or empty id means the option slot is empty. A fitted option is returned as a
            // stack entry carrying its id.
            return string.IsNullOrEmpty(id) ? null : new BagEntry { Kind = BagKind.Stack, Id = id };
        }

        /// <summary>
        /// Right-click and double-click both unfit a filled second-row slot; drops accept parts
        /// only and must match the column's stat type. Every CarParts call redraws through
        /// RefreshIfOpen.
        /// </summary>
        static void SecondRowSlot(RectTransform rt, int type)
        {
            var s = ItemSlot.On(rt);
            s.Entry = () => SecondRowEntry(type);
            s.RightClick = e => { if (e != null) CarParts.UnfitRow2(carSlot, type, _ => RefreshIfOpen()); };
            s.DoubleClick = e => { if (e != null) CarParts.UnfitRow2(carSlot, type, _ => RefreshIfOpen()); };
            s.Accept = e => e.Kind == BagKind.Part;
            s.Dropped = e =>
            {
                // A part of another stat type is refused with a message, and nothing is fitted.
                if (e.Part.Type != type)
                {
                    UiPopup.Message(ItemCatalog.Text("10933", "You cannot equip this part."));
                    return;
                }
                CarParts.FitRow2(carSlot, e.Part.Uid, _ => RefreshIfOpen());
            };
        }

        /// <summary>
        /// Works like SecondRowSlot, for a car option index; n is the 1..8 slot number used only
        /// for the hover highlight id.
        /// </summary>
        static void OptionSlot(RectTransform rt, int index, int n)
        {
            var s = ItemSlot.On(rt);
            s.Entry = () => OptionEntry(index);
            s.RightClick = e => { if (e != null) CarParts.RemoveOption(carSlot, index, _ => RefreshIfOpen()); };
            s.DoubleClick = e => { if (e != null) CarParts.RemoveOption(carSlot, index, _ => RefreshIfOpen()); };
            // Accepts nothing but custom option items.
            s.Accept = e => e.Kind == BagKind.Stack && CarParts.IsOption(e.Id);
            s.Dropped = e => CarParts.FitOption(carSlot, index, e.Id, _ => RefreshIfOpen());
            // Shows the OPSEL highlight that SetupPartsNdlg hid, only while the pointer is over
            // the slot.
            s.Hover = on => pageA?.SetVisible($"ID_NDLGINVEN_OPSEL{n}", on);
        }

        // The floating description box for a stat.
        public static NuiView TipBox => tipBox;
        /// <summary>
        /// Opened on the first ShowTip and reused until HideTip closes it.
        /// </summary>
        static NuiView tipBox;
        /// <summary>
        /// English fallbacks for the title and text, indexed by stat 0..3, used when the text table
        /// has no entry.
        /// </summary>
        static readonly string[] TipTitle = { "■ Max Speed", "■ Time to reach", "■ Crash Damage", "■ Boost Time" };
        static readonly string[] TipText =
        {
            "Your vehicle's max speed on a flat road.",
            "Time to reach vehicle's max speed.",
            "Damage range you deal to a HUV.",
            "Time length of your boost."
        };

        /// <summary>
        /// Fills and places the stat description box under the given control. stat is clamped, so
        /// any value below 0 shows Max Speed and any above 3 shows Boost Time.
        /// </summary>
        public static void ShowTip(int stat, RectTransform near)
        {
            stat = Mathf.Clamp(stat, 0, 3);
            if (!tipBox) tipBox = UiManager.Instance
                ? UiManager.Instance.Open(4790000) : null;
            if (!tipBox) return;
            // tip.nui is a STRING TABLE - its labels ARE the game's own descriptions.
            tipBox.SetText("ID_NDLGINVEN_TIP_TITLE", ItemCatalog.Text((11730 + stat).ToString(), TipTitle[stat]));
            tipBox.SetText("ID_NDLGINVEN_TIP_TEXT", ItemCatalog.Text((11734 + stat).ToString(), TipText[stat]));
            // The detail has no fallback. It is cleaned, then surrounding double quotes are
            // trimmed.
            tipBox.SetText("ID_NDLGINVEN_TIP_DETAIL",
                ItemCatalog.Clean(ItemCatalog.Text((11738 + stat).ToString(), ""))
                    .Trim('"'));
            // No part of the box takes pointer input, so it cannot take hover away from the button
            // it sits under.
            foreach (var g in tipBox.GetComponentsInChildren<Graphic>(true)) g.raycastTarget = false;
            if (UiManager.Instance.Root is RectTransform canvas && near)
            {
                // GetWorldCorners fills bottom-left, top-left, top-right, bottom-right. Index 0
                // puts the box's top-left 4 canvas units below the control's bottom-left corner.
                var corners = new Vector3[4];
                near.GetWorldCorners(corners);
                var bottomLeft = canvas.InverseTransformPoint(corners[0]);
                PlaceAt(tipBox, new Vector2(bottomLeft.x, bottomLeft.y - 4));
            }
            // Draws the box above the other dialogs.
            tipBox.transform.SetAsLastSibling();
        }

        public static void HideTip()
        {
            // The field is cleared even when there is no UiManager, so the next ShowTip opens a
            // fresh box.
            if (tipBox && UiManager.Instance) UiManager.Instance.Close(tipBox);
            tipBox = null;
        }

        /// <summary>
        /// Shows the set popup for a hovered part slot. Its title and bonus come from the part's
        /// set row, its status line from the car's current set, and it has up to four member tiles
        /// lit for the members fitted on this car.
        /// </summary>
        static void SetBoxShow(PerfPart part, RectTransform near)
        {
            var row = SetParts.Of(part);
            // Any part outside a set, or an empty slot, hides the popup instead.
            if (row == null || !frame) { SetBoxHide(); return; }
            // Opened through OpenSet so that, in ndlg, the set dialog's ids are renamed to the
            // ID_INVEN_SETPARTS_ names used below.
            if (!setBox) setBox = OpenSet(3180000,
                id => UiManager.Instance.Open(id));
            if (!setBox) return;

            // The set the car wears and whether all of its parts are in place.
            var (name, complete, _) = SetParts.CarSet(P, P.Cars[carSlot]);
            setBox.SetText("ID_INVEN_SETPARTS_TITLE", row.SetName);
            setBox.SetText("ID_INVEN_SETPARTS_DESC1ST", ItemCatalog.Clean(row.Bonus));
            // When the car wears this set, the line says the bonus is active if complete, or
            // points at Restoration Lube if not. For any other set it asks for all four parts.
            setBox.SetText("ID_INVEN_SETPARTS_IFYOUGET1ST",
                name == row.Set
                    ? (complete ? "Set bonus active." : ItemCatalog.Text("10798", "Can be restored using Restoration Lube"))
                    : "Fit all four parts of the set to get its bonus.");

            // At most four member positions are drawn; members past the fourth are not shown, and
            // empty positions are cleared.
            var members = SetParts.Members(row.Set);
            string[] pos = { "1ST", "2ND", "3RD", "4TH" };
            for (int i = 0; i < 4; i++)
            {
                var member = i < members.Count ? members[i] : null;
                var area = setBox.Control("ID_INVEN_SETPARTS_PARTSPOS" + pos[i]);
                // A member is lit when the car's perf slot for its type holds a part uid (0 or
                // more) whose set is this set. A slot holding -1, or a part from another set,
                // leaves it dimmed.
                bool on = member != null && P.Cars[carSlot].PerfSlots[member.Type] is int fitted && fitted >= 0
                    && SetParts.Of(P.PerfParts.Find(x => x.Uid == fitted))?.Set == row.Set;
                setBox.SetText("ID_INVEN_SETPARTS_PARTSTEXT" + pos[i], member?.Name ?? "");
                if (area)
                {
                    OriginalMenus.Remove(area.transform, "item");
                    // Dimmed members are drawn at 0.35 alpha.
                    if (member != null) OriginalMenus.ItemTile(area.transform, Vector2.zero,
                        new Vector2(24f, 24f), member.Id, member.Name, null, 0, on ? 1f : 0.35f);
                }
            }
            // Pointer input passes through so hovering stays on the part slot.
            foreach (var g in setBox.GetComponentsInChildren<Graphic>(true)) g.raycastTarget = false;

            if (UiManager.Instance.Root is RectTransform canvas && near)
            {
                // Just below the slot.
                var corners = new Vector3[4];
                near.GetWorldCorners(corners);
                var bottomLeft = canvas.InverseTransformPoint(corners[0]);
                // Same placement as ShowTip, 6 units below the slot instead of 4.
                PlaceAt(setBox, new Vector2(bottomLeft.x, bottomLeft.y - 6));
            }
            setBox.transform.SetAsLastSibling();
        }

        /// <summary>Pins the popup's top-left corner at a point in canvas space.</summary>
        static void PlaceAt(NuiView v, Vector2 topLeft)
        {
            // Moves a popup's "origin" child so the visible box's top-left lands on the point,
            // kept inside the canvas. Does nothing without that child or a canvas root.
            var root = v ? v.transform.Find("origin") as RectTransform : null;
            var canvas = UiManager.Instance ? UiManager.Instance.Root as RectTransform : null;
            if (!root || !canvas) return;
            // The box is the union of the active children's rectangles, each taken to span right
            // by its width and down by its height from its anchored position.
            float minX = float.MaxValue, maxY = float.MinValue, maxX = float.MinValue, minY = float.MaxValue;
            foreach (RectTransform child in root)
            {
                if (!child.gameObject.activeSelf) continue;
                var p = child.anchoredPosition;
                minX = Mathf.Min(minX, p.x); maxY = Mathf.Max(maxY, p.y);
                maxX = Mathf.Max(maxX, p.x + child.sizeDelta.x); minY = Mathf.Min(minY, p.y - child.sizeDelta.y);
            }
            // With no active child the bounds were never set, so the popup is left where it is.
            if (minX == float.MaxValue) return;
            // For example, children spanning x 0..200 and y -150..0 give a size of 200 by 150.
            var size = new Vector2(maxX - minX, maxY - minY);
            // Keeps the right edge inside. For example, with xMax 512 and a width of 200, a
            // requested x of 400 becomes 312.
            topLeft.x = Mathf.Clamp(topLeft.x, canvas.rect.xMin, canvas.rect.xMax - size.x);
            // Keeps the top inside the canvas and the bottom at least the box height above yMin.
            topLeft.y = Mathf.Clamp(topLeft.y, canvas.rect.yMin + size.y, canvas.rect.yMax);
            var local = canvas.InverseTransformPoint(root.position);
            // Offset from the box's current top-left, the origin plus minX and maxY in canvas
            // space, to the target point.
            var adjust = topLeft - new Vector2(local.x + minX, local.y + maxY);
            root.position = canvas.TransformPoint(new Vector3(local.x + adjust.x, local.y + adjust.y, 0));
        }

        /// <summary>Moves a classic page into place inside the ndlg frame.</summary>
        static void ShiftForNdlg(NuiView v)
        {
            // Only pages opened without OpenSet need this, such as the licence page. They are
            // moved by (-40, 62) to sit inside the ndlg frame; the classic layout is left alone.
            if (!ndlg || !v) return;
            var root = v.transform.Find("origin") as RectTransform;
            if (root) root.anchoredPosition += new Vector2(-40, 62);
        }

        static void SetBoxHide()
        {
            // Cleared even when nothing could be closed, so SetBoxShow opens a new popup next
            // time.
            if (setBox && UiManager.Instance) UiManager.Instance.Close(setBox);
            setBox = null;
        }

        public static NuiView SetBox => setBox;

        /// <summary>The Set Parts Activation popup: which item restores this car's
        /// worn pieces, names them and has Use / Buy.</summary>
        public static void ShowRestore(string lube)
        {
            // Opens the window on the parts page first when it is closed, and gives up if that
            // fails.
            if (!frame) { Open(Page.Parts); if (!frame) return; }
            // Set before the buttons exist, because their handlers read this field when clicked.
            restoreLube = lube;
            // The buttons are bound only when the popup is created. A later call just changes
            // restoreLube and redraws.
            if (!restoreBox)
            {
                restoreBox = OriginalMenus.Open(3610000);
                if (!restoreBox) return;
                Ui.On("ID_INVEN_SETACTIVATE_USE", _ =>
                {
                    // Needs at least one lube owned, and at least one worn part on the current car
                    // that this lube restores. Either failure ends with a message.
                    if (P.Count(restoreLube) <= 0)
                    {
                        UiPopup.Message("You need a Restoration Lube. BUY gets one.");
                        return;
                    }
                    if (SetParts.Restorable(P, P.Cars[carSlot], restoreLube).Count == 0)
                    {
                        UiPopup.Message("Nothing on this car needs this lube.");
                        return;
                    }
                    // Restores only after confirmation, and closes the popup only when the restore
                    // reports success.
                    UiPopup.Show(ItemCatalog.Text("10884", "Part will be restored."), b =>
                    {
                        if (b == "ID_POPUP_YES")
                            SetParts.Restore(carSlot, restoreLube, ok => { if (ok) CloseRestore(); });
                    }, "ID_POPUP_YES", "ID_POPUP_NO");
                });
                Ui.On("ID_INVEN_SETACTIVATE_BUY", _ =>
                {
                    // Buys one lube pack.
                    int price = SetParts.LubePrice.TryGetValue(restoreLube, out var p) ? p : 0;
                    string bodyText = $"{ItemCatalog.Name(new BagEntry { Kind = BagKind.Stack, Id = restoreLube })}\nBuy one for {price:N0} Mito?";
                    UiPopup.Show(bodyText, b =>
                    {
                        if (b != "ID_POPUP_YES") return;
                        // After a purchase the popup redraws so the owned count and the USE button
                        // update.
                        SetParts.BuyLube(restoreLube, _ => RefreshRestore());
                    }, "ID_POPUP_YES", "ID_POPUP_NO");
                });
            }
            // Drawn before placement, so PlaceAt measures the controls that are actually visible.
            RefreshRestore();
            // Left of the bag's first slot.
            var slot = bag ? bag.Control("ID_MYINVEN_SLOT_1") : null;
            if (UiManager.Instance.Root is RectTransform canvas && slot)
            {
                var corners = new Vector3[4];
                ((RectTransform)slot.transform).GetWorldCorners(corners);
                var topLeft = canvas.InverseTransformPoint(corners[1]);
                PlaceAt(restoreBox, new Vector2(topLeft.x - 160, topLeft.y));
            }
            restoreBox.transform.SetAsLastSibling();
            // Keeps open message popups drawn above the restore box.
            UiPopup.BringToFront();
        }

        /// <summary>
        /// Redraws the restore popup: name, owned count, description with price, and the USE button
        /// enabled only while at least one lube is owned.
        /// </summary>
        static void RefreshRestore()
        {
            if (!restoreBox) return;
            // The literal id picks which item position control is shown: POSITEM3RD for that id,
            // POSITEM4TH for any other. Positions 1 and 2 are always hidden.
            bool alphaLube = restoreLube == "i_d_set_ch01";
            string itemName = ItemCatalog.Name(new BagEntry { Kind = BagKind.Stack, Id = restoreLube });
            restoreBox.SetText("ID_INVEN_SETACTIVATE_NAME", itemName);
            restoreBox.SetText("ID_INVEN_SETACTIVATE_COUNT", $"Owned: {P.Count(restoreLube)}");
            int price = SetParts.LubePrice.TryGetValue(restoreLube, out var p) ? p : 0;
            restoreBox.SetText("ID_INVEN_SETACTIVATE_DESC",
                $"{ItemCatalog.Clean(ItemCatalog.ShopByName(restoreLube)?.Desc)}\n{price:N0} Mito");
            restoreBox.SetVisible("ID_INVEN_SETACTIVATE_POSITEM1ST", false);
            restoreBox.SetVisible("ID_INVEN_SETACTIVATE_POSITEM2ND", false);
            restoreBox.SetVisible("ID_INVEN_SETACTIVATE_POSITEM3RD", alphaLube);
            restoreBox.SetVisible("ID_INVEN_SETACTIVATE_POSITEM4TH", !alphaLube);
            restoreBox.SetEnabled("ID_INVEN_SETACTIVATE_USE", P.Count(restoreLube) > 0);
        }

        static void CloseRestore()
        {
            // The field is cleared after closing, so later checks on restoreBox see it as closed.
            OriginalMenus.CloseView(restoreBox);
            restoreBox = null;
        }

        public static NuiView RestoreBox => restoreBox;

        /// <summary>Marks timed and expired items in the bag slots.</summary>
        static void MarkPeriods()
        {
            // Draws period marks per bag slot: a rent marker for timed items, and a cover image
            // for expired ones.
            if (!bag) return;
            // Collects the controls whose I1_1 value contains that fragment and sorts them by data
            // id, so images[i] lines up with bag slot i.
            var images = bag.GetComponentsInChildren<NuiControlView>(true)
                .Where(c => (c.Data.I("I1_1") ?? "").Contains("864,772~910,818"))
                .OrderBy(c => c.Data.Id).ToList();
            for (int i = 0; i < PerPage; i++)
            {
                var entry = EntryAt(i);
                bool expired = entry != null && ItemPeriods.IsExpired(entry);
                // A timed item that has expired counts only as expired, never as timed.
                bool marked = entry != null && ItemPeriods.IsTimed(entry) && !expired;
                // Expired items use the rent marker only when no cover images were found. RENT ids
                // are numbered from 00, unlike the slot ids, which start at 1.
                bag.SetVisible($"ID_MYINVEN_SLOT_RENT{i:00}", marked || expired && images.Count == 0);
                var rent = bag.Control($"ID_MYINVEN_SLOT_RENT{i:00}");
                if (rent && rent.gameObject.activeSelf) rent.transform.SetAsLastSibling();
                // Stacked above the item's own cover image so the period wins.
                if (i < images.Count)
                {
                    // The cover image is active only for an expired item, and is moved last so it
                    // draws over the tile.
                    images[i].gameObject.SetActive(expired);
                    if (expired) images[i].transform.SetAsLastSibling();
                    foreach (var g in images[i].GetComponentsInChildren<Graphic>(true))
                        g.raycastTarget = false;
                }
            }
        }

        /// <summary>Number of slots currently drawing the expired mark.</summary>
        public static int ExpiredMarks =>
            bag == null ? 0 : bag.GetComponentsInChildren<NuiControlView>()
                .Count(c => (c.Data.I("I1_1") ?? "").Contains("864,772~910,818"));

        /// <summary>
        /// Shorthand for the current profile; many methods here return early when it is null.
        /// </summary>
        static PlayerProfile P => PlayerProfile.Current;
        static UiManager Ui => UiManager.Instance;

        /// <summary>True when the native single-frame Inventory (inventory.nui) is in use.</summary>
        public static bool Classic
        {
            get {
                // Any exception while reading the preference counts as ndlg, not classic.
                try { return UnityEngine.PlayerPrefs.GetInt("DriftCity.Inventory.Classic", 0) == 1; }
                catch { return false; }
            }
            // Written and saved at once, but only read in Open, so a change takes effect the next
            // time the window opens.
            set { UnityEngine.PlayerPrefs.SetInt("DriftCity.Inventory.Classic", value ? 1 : 0); UnityEngine.PlayerPrefs.Save(); }
        }

        /// <summary>True while the native four-frame MyInventory (ndlginventory_*) is showing.</summary>
        public static bool IsNdlg => frame && ndlg;

        // Classic dialog -> its ndlg replacement: (ndlg dialog id, the ndlg id prefix to rename away,
        // the classic prefix to rename it to).
        static readonly Dictionary<int, (int box, string drop, string set)> NdlgOf = new Dictionary<int, (int, string, string)>
        {
            // 3130000, 3160000 and 3170000 have no rename, so their ndlg dialogs keep
            // ID_NDLGINVEN_ ids. 3160000 and 3170000 map to the same dialog, so the simple and
            // detailed point views look the same in ndlg.
            [3060000] = (4730000, "ID_NDLGINVEN_", "ID_INVENBASE_"),
            [3190000] = (4800000, "ID_NDLGINVEN_MYINVEN_", "ID_MYINVEN_"),
            [3150000] = (4860000, "ID_NDLGINVEN_CARINFO_", "ID_INVEN_CARINFO_"),
            [3140000] = (4820000, "ID_NDLGINVEN_VISUALITEM_", "ID_INVEN_VISUALITEM_"),
            [3100000] = (4830000, "ID_NDLGINVEN_STICKER_", "ID_INVEN_STICKER_"),
            [3090000] = (4840000, "ID_NDLGINVEN_EXCHANGE_", "ID_INVEN_EXCHANGE_"),
            [3210000] = (4850000, "ID_NDLGINVEN_UPGRADE_", "ID_INVEN_UPGRADE_"),
            [3180000] = (4870000, "ID_NDLGINVEN_SETPARTS_", "ID_INVEN_SETPARTS_"),
            [3130000] = (4810000, null, null),
            [3160000] = (4780000, null, null),
            [3170000] = (4780000, null, null)
        };

        // Renamed control lists per ndlg dialog, built once.
        static readonly Dictionary<int, List<NuiControl>> renamed = new Dictionary<int, List<NuiControl>>();

        /// <summary>Opens the ndlg counterpart of a classic dialog when there is one, with its control
        /// ids renamed to the classic ones; the classic dialog otherwise.</summary>
        static NuiView OpenSet(int classicId, Func<int, NuiView> open)
        {
            // Classic mode, or a dialog with no ndlg mapping, opens the classic id unchanged.
            if (!ndlg || !NdlgOf.TryGetValue(classicId, out var n)) return open(classicId);
            // No prefix to rename: the ndlg dialog opens with its own ids.
            if (n.drop == null) return open(n.box);
            var dlg = UiAssets.Layout?.Get(n.box);
            // Falls back to the classic dialog when the ndlg layout is not loaded.
            if (dlg == null) return open(classicId);
            // Swap in the renamed controls while opening, then restore the originals.
            if (!renamed.TryGetValue(n.box, out var mine))
            {
                // Copies each control, replacing the ndlg prefix with the classic one. For
                // 3190000, "ID_NDLGINVEN_MYINVEN_SLOT_1" becomes "ID_MYINVEN_SLOT_1"; for the
                // frame, whose drop prefix is "ID_NDLGINVEN_", every such id becomes
                // ID_INVENBASE_.
                mine = dlg.Controls.Select(c => new NuiControl
                {
                    Id = c.Id, Group = c.Group, Info = c.Info, Nation = c.Nation,
                    IdName = c.IdName != null && c.IdName.StartsWith(n.drop) ? n.set + c.IdName.Substring(n.drop.Length) : c.IdName
                }).ToList();
                // Built once for each ndlg dialog and reused on every later open.
                renamed[n.box] = mine;
            }
            // The renamed list is in place only while open runs, and finally puts the saved list
            // back even if open throws. open must therefore read the controls before it returns.
            var saved = dlg.Controls;
            try { dlg.Controls = mine; return open(n.box); }
            finally { dlg.Controls = saved; }
        }

        /// <summary>
        /// Page dialogs open as plain views, unlike the frame, which opens as a screen.
        /// </summary>
        static NuiView OpenPage(int classicId) => OpenSet(classicId, OriginalMenus.Open);

        /// <summary>The ndlg dialog id actually shown for a classic dialog id.</summary>
        public static int DialogFor(int classicId) =>
            ndlg && NdlgOf.TryGetValue(classicId, out var n) ? n.box : classicId;

        public static bool IsOpen => frame;
        public static Page Current => page;
        public static NuiView Frame => frame;
        public static NuiView Bag => bag;
        public static NuiView PageView => pageA;
        public static string Selected => selected;
        public static int CarSlot => carSlot;

        /// <summary>
        /// Opening without a page argument starts on the parts page.
        /// </summary>
        public static void Open() => Open(Page.Parts);

        public static void Open(Page start)
        {
            // Does nothing without a profile or with no cars, since every page indexes P.Cars.
            if (P == null || P.Cars.Count == 0) return;
            // Starts on the car currently in use, clamped in case CurrentCar is out of range.
            carSlot = Mathf.Clamp(P.CurrentCar, 0, P.Cars.Count - 1);
            bagPage = 0;
            selected = null;
            // Swept before the window is built: the sweep's refresh would reach pages not open yet.
            ItemPeriods.Check(true);
            // Come back on the four-frame MyInventory when the assets are in, the classic one not.
            ndlg = !Classic && UiAssets.Layout?.Get(4730000) != null;
            // The frame's back handler closes the count popup first, then the restore popup,
            // returning true after closing one of them, or false when neither is open.
            frame = OpenSet(3060000, id => OriginalMenus.OpenScreen(id, () =>
            {
                if (CountPopup.IsOpen) { CountPopup.Close(); return true; }
                if (restoreBox) { CloseRestore(); return true; }
                return false;
            }));
            if (!frame) return;
            // Cleanup runs when the screen closes and drops every view reference held here.
            OriginalMenus.OnClose(Cleanup);
            // Opened through OpenSet so the ndlg bag answers to the ID_MYINVEN_ ids used below.
            bag = OpenPage(3190000);
            // The key handler lives on the frame object, so it exists only while the frame does.
            frame.gameObject.AddComponent<Keys>();

            // Close the whole frame, not the page.
            Ui.On("ID_INVENBASE_CLOSE", _ => OriginalMenus.Close());
            // The coupon code box sits in the frame, beside the pages.
            CouponBook.BindCodeEntry(frame);
            // All tab key hints are hidden, including the licence one, which has no tab button.
            foreach (var k in new[] { "PARTSIMG", "VISUALITEMIMG", "LISENCEIMG", "STICKERIMG", "EXCHANGEIMG", "COUPON" })
                frame.SetVisible("ID_INVENBASE_TABKEY_" + k, false);
            for (int i = 0; i < TabIds.Length; i++)
                if (TabIds[i] != null)
                {
                    // This local hides the static page field inside the block. Each lambda
                    // captures its own copy, so every tab opens its own page.
                    var page = TabCycle[i];
                    Ui.On("ID_INVENBASE_TAB_" + TabIds[i], _ => ShowPage(page));
                }

            // Paging only changes bagPage; RefreshBag clamps it. NEXT may go past the end and then
            // snaps back to the last page.
            Ui.On("ID_MYINVEN_PREV", _ => { bagPage = Mathf.Max(0, bagPage - 1); RefreshBag(); });
            Ui.On("ID_MYINVEN_NEXT", _ => { bagPage += 1; RefreshBag(); });
            // Sort codes: 0 for date, 1 for type, 2 for Mito. The F keys in Keys use the same
            // codes.
            Ui.On("ID_MYINVEN_SORT_DATE", _ => SetSort(0));
            Ui.On("ID_MYINVEN_SORT_TYPE", _ => SetSort(1));
            Ui.On("ID_MYINVEN_SORT_MITO", _ => SetSort(2));
            OriginalMenus.Hide(bag, new[] { "ID_MYINVEN_SORT_COMBOBOX", "ID_MYINVEN_SLOT_COVER",
                "ID_MYINVEN_PAGE_MITOCOVER", "ID_MYINVEN_PAGE_CURR_RED", "ID_MYINVEN_PAGE_MAX_RED", "ID_MYINVEN_EXPIRE_1" });
            // Highlight ids are numbered 01..20 and rent ids 00..19, matching slot i and the
            // RENT{i:00} used by MarkPeriods.
            for (int i = 1; i <= PerPage; i++)
                OriginalMenus.Hide(bag, new[] { $"ID_MYINVEN_SLOT_HIGHGLOSS{i:00}", $"ID_MYINVEN_SLOT_RENT{i - 1:00}" });

            for (int i = 0; i < PerPage; i++)
            {
                // Copied for the lambdas, for the same reason as in SetupPartsNdlg.
                int index = i;
                var slot = bag.Control($"ID_MYINVEN_SLOT_{i + 1}");
                if (!slot) continue;
                var s = ItemSlot.On(slot.transform as RectTransform);
                // The slot asks EntryAt every time, so after a page change or re-sort the same
                // slot shows whatever item now sits at its index.
                s.Entry = () => EntryAt(index);
                s.LeftClick = e => Select(e);
                s.RightClick = e => Actions(e);
                s.DoubleClick = e => ItemUse.Use(e, false, carSlot: carSlot);
                s.DroppedOutside = e => AskDiscard(e);   // drag an item off the bag = discard it
                // The window's origin is what the slot's speech bubble is placed beside.
                s.Window = frame.transform.Find("origin") as RectTransform;   // speech bubble opens beside the window
            }
            // Last, because ShowPage redraws through Refresh and expects every binding above to
            // exist.
            ShowPage(start);
        }

        public static void RefreshIfOpen()
        {
            // Safe to call from callbacks that finish after the window closed; it does nothing
            // then.
            if (frame) Refresh();
        }

        public static void Close()
        {
            if (frame) OriginalMenus.Close();
        }

        /// <summary>
        /// Only view and selection state is reset here. carSlot and bagPage are set again by Open,
        /// while sort and simplePoints stay as they are.
        /// </summary>
        static void Cleanup()
        {
            preview?.Release();
            preview = null;
            ItemTooltip.Hide();
            SetBoxHide();
            restoreBox = null;
            pageC = pageB = pageA = bag = frame = null;
            modifyEnhancer = modifyPart = selected = null;
        }

        /// <summary>
        /// A new sort always starts from the first bag page.
        /// </summary>
        static void SetSort(int s) { sort = s; bagPage = 0; AudioLibrary.PlaySfx("sfx/SID_ITEM_ARRAY"); RefreshBag(); }

        static BagEntry EntryAt(int slotIndex)
        {
            // For example, bagPage 1 and slot 0 read entries[20]. Indexes past the end of the list
            // return null, which slots draw as empty.
            int i = bagPage * PerPage + slotIndex;
            return i < 0 || i >= entries.Count ? null : entries[i];
        }

        /// <summary>
        /// Tears down the current page's popups, preview and views, opens the views for p, runs its
        /// Setup and then redraws.
        /// </summary>
        public static void ShowPage(Page p)
        {
            if (!frame) return;
            ItemTooltip.Hide();
            SetBoxHide();
            // The restore popup belongs to the parts page, so it closes on every page change.
            CloseRestore();
            preview?.Release();
            preview = null;
            // All three page views are closed even when the new page reuses the same dialogs, so
            // each Setup binds its handlers afresh.
            foreach (var v in new[] { pageA, pageB, pageC }) OriginalMenus.CloseView(v);
            pageA = pageB = pageC = null;
            page = p;
            switch (p)
            {
                case Page.Parts:
                    pageA = OpenPage(3130000);
                    pageB = OpenPage(3150000);
                    // The parts point panel follows simplePoints; in ndlg both ids map to the same
                    // dialog.
                    pageC = OpenPage(simplePoints ? 3170000 : 3160000);
                    SetupParts();
                    break;
                case Page.DriftItem:
                    pageA = OpenPage(3140000);
                    pageB = OpenPage(3150000);
                    SetupDriftItems();
                    break;
                case Page.Licence:
                    // The licence page skips OpenSet, so ShiftForNdlg moves it instead.
                    pageA = OriginalMenus.Open(LicencePages.LicencePage);
                    ShiftForNdlg(pageA);
                    LicenceInfo.SetupPage(pageA);
                    break;
                case Page.Sticker:
                    pageA = OpenPage(3100000);
                    OriginalMenus.Hide(pageA, new[] { "ID_INVEN_STICKER_ICANSTICKER", "ID_INVEN_STICKER_ICANSTICKER_MITO", "ID_INVEN_STICKER_ICANSTICKEREXPIRE" });
                    // The sticker car view is built inside the sticker background at 350 by 411.
                    preview = CarPreview.Create(pageA.Control("ID_INVEN_STICKER_BACKGROUND"), new Vector2(350, 411),
                        "ID_INVEN_STICKER_CARVIEW_");
                    SetupStickers();
                    break;
                case Page.Auction:
                    pageA = OpenPage(3090000);
                    SetupAuction();
                    break;
                case Page.Modify:
                    pageA = OpenPage(3210000);
                    SetupModify();
                    break;
            }
            // Keeps the bag above the page views just opened.
            if (bag) bag.transform.SetAsLastSibling();

            // Only pages with a tab button get a pressed state.
            for (int i = 0; i < TabIds.Length; i++)
                if (TabIds[i] != null)
                    OriginalMenus.Pressed(frame.Control("ID_INVENBASE_TAB_" + TabIds[i]), TabCycle[i] == p);
            UiPopup.BringToFront();
            Refresh();
        }

        /// <summary>
        /// Puts a wrapped text note in a cell named "note" under the anchor. RefreshDriftItems
        /// removes that cell by the same name.
        /// </summary>
        static void Note(NuiView v, string anchorId, string text)
        {
            var anchor = v ? v.Control(anchorId) : null;
            if (!anchor) return;
            var area = OriginalMenus.Cell(anchor, "note", new Vector2(10, 340), new Vector2(330, 60));
            OriginalMenus.Caption(area, "text", text, "Calibri 13 700", new Color(1f, 0.85f, 0.4f),
                TextAnchor.MiddleCenter, wrap: true);
        }

        /// <summary>
        /// Redraws the current page, then the bag. carSlot is clamped first, in case cars were
        /// removed. Sticker and Auction pages have no refresh here, so only the bag redraws for
        /// them.
        /// </summary>
        static void Refresh()
        {
            if (!frame || P == null) return;
            carSlot = Mathf.Clamp(carSlot, 0, P.Cars.Count - 1);
            switch (page)
            {
                case Page.Parts: RefreshParts(); break;
                case Page.DriftItem: RefreshDriftItems(); break;
                case Page.Licence: LicenceInfo.RefreshPage(pageA); break;
                case Page.Modify: RefreshModify(); break;
            }
            RefreshBag();
        }

        static void RefreshBag()
        {
            if (!bag || P == null) return;
            entries = ItemCatalog.Sorted(ItemCatalog.Bag(P), sort);
            // Pages are rounded up, with a minimum of one. For example, 41 entries give 3 pages
            // and 0 entries give 1.
            int pages = Mathf.Max(1, (entries.Count + PerPage - 1) / PerPage);
            // Clamping here pulls bagPage back after a NEXT past the end or after the bag shrinks.
            bagPage = Mathf.Clamp(bagPage, 0, pages - 1);
            bag.SetText("ID_MYINVEN_PAGE_CURR", (bagPage + 1).ToString());
            bag.SetText("ID_MYINVEN_PAGE_MAX", pages.ToString());
            bag.SetEnabled("ID_MYINVEN_PREV", bagPage > 0);
            bag.SetEnabled("ID_MYINVEN_NEXT", bagPage < pages - 1);
            bag.SetText("ID_MYINVEN_MITO", string.Format("{0:N0}", P.Mito));
            foreach (var (id, n) in new[] { ("ID_MYINVEN_SORT_DATE", 0),
                    ("ID_MYINVEN_SORT_TYPE", 1), ("ID_MYINVEN_SORT_MITO", 2) })
                OriginalMenus.Pressed(bag.Control(id), sort == n);

            // The car whose paint gets the "using" caption.
            var owned = P.Cars[carSlot];
            NuiControlView spray = null;
            for (int i = 0; i < PerPage; i++)
            {
                var slot = bag.Control($"ID_MYINVEN_SLOT_{i + 1}");
                if (!slot) continue;
                var entry = EntryAt(i);
                // Selection is matched by key, so it survives re-sorting as long as the key is
                // unchanged.
                ShowEntry(slot, entry, entry != null && entry.Key == selected);

                // The upgrade badge rides above the icon.
                bool enhanced = entry != null && entry.Kind == BagKind.Part && entry.Part.Enhance > 0;
                bag.SetVisible($"ID_MYINVEN_UPGRADE{i + 1:00}", enhanced);
                if (enhanced)
                {
                    bag.SetText($"ID_MYINVEN_UPGRADE{i + 1:00}", $"+{entry.Part.Enhance}");
                    bag.Control($"ID_MYINVEN_UPGRADE{i + 1:00}")?.transform.SetAsLastSibling();
                }

                // When several visible shop entries match the car's paint, the last one wins.
                if (entry != null && entry.Kind == BagKind.Shop && entry.ItemId == owned.PaintItem)
                    spray = slot;
            }

            // Runs after the tiles are drawn, so the period marks draw over them.
            MarkPeriods();

            // The caption under the paint the car is wearing.
            var using_ = bag.Control("ID_MYINVEN_SLOT_USING");
            if (using_)
            {
                // Hidden whenever the worn paint is not on the current bag page.
                using_.gameObject.SetActive(spray);
                // Placed 2 units right of and 50 units below the paint slot's position.
                if (spray) ((RectTransform)using_.transform).anchoredPosition =
                    ((RectTransform)spray.transform).anchoredPosition + new Vector2(2, -50);
                using_.transform.SetAsLastSibling();
            }
        }

        /// <summary>
        /// Shared slot renderer: redraws one bag slot's tile and its selection images.
        /// </summary>
        internal static void ShowEntry(NuiControlView slot, BagEntry e, bool isSelected)
        {
            // Only the slot's direct RawImage children follow the selection; nested images are
            // left alone.
            OriginalMenus.Remove(slot.transform, "item");
            // The client draws these per slot only when selected.
            foreach (var g in slot.GetComponentsInChildren<UnityEngine.UI.RawImage>(true))
                if (g.transform.parent == slot.transform) g.enabled = isSelected;
            // An empty slot keeps only the cleared tile and the hidden selection images.
            if (e == null) return;
            // The verified item frame is 46x46 at 13,11.
            foreach (var g in OriginalMenus.ItemTile(slot.transform, new Vector2(13, 11), new Vector2(46, 46),
                e.Icon, e.Name, ItemCatalog.Swatch(e), e.Count,
                ItemPeriods.IsExpired(e) ? 0.5f : 1f).GetComponentsInChildren<Graphic>(true))
                g.raycastTarget = false;
        }

        /// <summary>
        /// Clicking selects the item, feeds the upgrade page's picks when it is shown, and offers
        /// the item to an open trade window when it can be traded.
        /// </summary>
        static void Select(BagEntry e)
        {
            if (e == null) return;
            AudioLibrary.PlaySfx("sfx/SID_ITEM_CLICK");
            selected = e.Key;
            if (page == Page.Modify)
            {
                // A part fills the part pick; an enhancer fills the enhancer pick. Other items
                // only become the selection.
                if (e.Kind == BagKind.Part) modifyPart = e.Key;
                else if (e.Kind == BagKind.Stack && IsEnhancer(e.Id)) modifyEnhancer = e.Key;
                RefreshModify();
            }
            if (TradeWindow.IsOpen && ItemUse.Tradeable(e)) TradeWindow.Offer(e);
            RefreshBag();
        }

        // "What do you want to do with this" in one box: use / sell / discard.
        public static void Actions(BagEntry e)
        {
            // Selects the item, then offers use, sell, delete and cancel in one popup. Use is
            // offered only for usable items, and sell only when the price is above 0.
            if (e == null) return;
            selected = e.Key;
            RefreshBag();
            var buttons = new List<string>();
            bool useIt = ItemUse.Usable(e);
            if (useIt) buttons.Add("ID_POPUP_YES");
            if (ItemUse.SellPrice(e) > 0) buttons.Add("ID_POPUP_SELL");
            buttons.Add("ID_POPUP_DELETE");
            buttons.Add("ID_POPUP_CANCEL");
            // Parts ask about equipping on the car shown; other usable items ask "Use it?";
            // anything else gets no question.
            string verb = e.Kind == BagKind.Part ? $"Equip it on your {OriginalMenus.CarName(P.Cars[carSlot])}?"
                : useIt ? "Use it?" : "";
            string sell = ItemUse.SellPrice(e) > 0 ? $"\nSells for {ItemUse.SellPrice(e):N0} Mito." : "";
            // For example, three drinks give "Name  x3", the description, the sell line and "Use
            // it?". Trim removes the blank line when the verb is empty.
            UiPopup.Show((e.Name + (e.Count > 1 ? $"  x{e.Count}" : "") + "\n" + ItemCatalog.Desc(e) + sell
                + "\n" + verb).Trim(),
                b =>
                {
                    // The second argument is true for every kind except stack items.
                    if (b == "ID_POPUP_YES") ItemUse.Use(e, e.Kind != BagKind.Stack, carSlot: carSlot);
                    else if (b == "ID_POPUP_SELL") AskSell(e);
                    else if (b == "ID_POPUP_DELETE") AskDiscard(e);
                }, buttons.ToArray());
        }

        /// <summary>
        /// A single item or any part gets a delete confirmation that discards one. A stack of more
        /// than one asks for a quantity first.
        /// </summary>
        public static void AskDiscard(BagEntry e)
        {
            if (e == null) return;
            if (e.Count <= 1 || e.Kind == BagKind.Part)
            {
                UiPopup.Show(e.Name + "\n" + ItemCatalog.Text("10509", "Currently selected item will be deleted."),
                    b => { if (b == "ID_POPUP_DELETE") ItemUse.Discard(e, 1); },
                    "ID_POPUP_DELETE", "ID_POPUP_CANCEL");
                return;
            }
            // The prompt gets the owned count for its %d; the popup is given the count and 1, and
            // the chosen quantity is discarded.
            CountPopup.Show(ItemCatalog.Text("11126",
                "Enter the quantity of item to discard.\nPossession Amount %d", e.Count), e.Count, 1,
                n => ItemUse.Discard(e, n));
        }

        /// <summary>
        /// Stacks of more than one ask how many to sell; anything else is a yes or no for one. The
        /// price shown is per unit.
        /// </summary>
        static void AskSell(BagEntry e)
        {
            long price = ItemUse.UnitSellPrice(e);
            if (e.Count > 1 && e.Kind == BagKind.Stack)
                CountPopup.Show($"{e.Name}: {price:N0} Mito each. How many do you sell?", e.Count, e.Count,
                    n => ItemUse.Sell(e, n));
            else
                UiPopup.Show($"Sell {e.Name} for {price:N0} Mito?", b => { if (b == "ID_POPUP_YES") ItemUse.Sell(e, 1); },
                    "ID_POPUP_YES", "ID_POPUP_NO");
        }

        // ---------- Parts ----------
        static void SetupParts()
        {
            // Wraps around in both directions. For example, with 3 cars, PREV from slot 0 gives (0
            // + 2) % 3 = 2.
            Ui.On("ID_INVEN_CARINFO_PREVCAR", _ => { carSlot = (carSlot + P.Cars.Count - 1) % P.Cars.Count; Refresh(); });
            Ui.On("ID_INVEN_CARINFO_NEXTCAR", _ => { carSlot = (carSlot + 1) % P.Cars.Count; Refresh(); });
            // The ndlg layout has its own slot wiring and skips the classic setup below.
            if (ndlg)
            {
                SetupPartsNdlg();
                return;
            }
            // These buttons switch between the two classic point views; each one reopens pageC.
            Ui.On("ID_INVEN_POINTDETAIL_SIMPLEVIEW", _ => SwitchPoints(true));
            Ui.On("ID_INVEN_POINTSIMPLE_DETAILVIEW", _ => SwitchPoints(false));
            OriginalMenus.Hide(pageB, new[] { "ID_INVEN_CARINFO_RENT" });
            // The classic pages' own slot art is hidden; tiles are drawn into the SLOTN controls
            // instead.
            for (int s = 1; s <= 8; s++)
                OriginalMenus.Hide(pageA, new[] { $"ID_INVEN_PARTSNEW_SLOT_{s:00}", $"ID_INVEN_PARTSNEW_OPTSLOT_{s:00}" });
            OriginalMenus.Hide(pageA, new[] { "ID_INVEN_PARTSNEW_SETROW_1ST", "ID_INVEN_PARTSNEW_SETROW_2ND" });
            // The classic page uses only the odd slots, 01, 03, 05 and 07, one per stat type.
            for (int type = 0; type < 4; type++)
            {
                var main = pageA.Control($"ID_INVEN_PARTSNEW_SLOTN_{2 * type + 1:00}");
                if (main) PartSlot(main.transform as RectTransform, type);
            }
        }

        /// <summary>
        /// Binds a main part slot: right-click unequips or, for a worn set part, opens the restore
        /// popup; drops equip a part or fit a set item of the same stat type; hovering shows the
        /// set popup.
        /// </summary>
        static void PartSlot(RectTransform rt, int type)
        {
            var s = ItemSlot.On(rt);
            s.Entry = () => FittedEntry(type);
            // A worn set part offers its restoration lube; anything else is un-equipped.
            s.RightClick = e =>
            {
                if (e == null) return;
                var row = SetParts.Of(e.Part);
                // Only an expired set part whose set names a lube opens the restore popup; every
                // other part is unequipped.
                if (row != null && row.Expired && SetParts.LubeItem(row) != null)
                {
                    ShowRestore(SetParts.LubeItem(row));
                    return;
                }
                ItemUse.Unequip(carSlot, type);
            };
            s.DoubleClick = e => { if (e != null) ItemUse.Unequip(carSlot, type); };
            // Set activation items can drop into their own matching bar.
            s.Accept = e => e.Kind == BagKind.Part || (e.Kind == BagKind.Stack && SetParts.Is(e.Id));
            s.Dropped = e =>
            {
                // A part carries its own type; a set item takes its type from its set data.
                int dropType = e.Kind == BagKind.Part ? e.Part.Type : SetParts.Get(e.Id).Type;
                if (dropType != type)
                {
                    // Office: msg_invalid_part (10933).
                    UiPopup.Message(ItemCatalog.Text("10933", "You cannot equip this part."));
                    return;
                }
                // Parts are equipped from the bag; set items are fitted by id.
                if (e.Kind == BagKind.Part) ItemUse.Equip(e.Part, carSlot);
                else SetParts.Fit(carSlot, e.Id);
            };
            s.Hover = on =>
            {
                if (on) SetBoxShow(FittedEntry(type)?.Part, rt); else SetBoxHide();
            };
        }

        /// <summary>
        /// The part in the car's perf slot for a stat type, or null. A missing slot array, a type
        /// past its length, or a uid below 0 all count as empty.
        /// </summary>
        static BagEntry FittedEntry(int type)
        {
            var owned = P?.Cars[Mathf.Clamp(carSlot, 0, P.Cars.Count - 1)];
            int uid = owned is { PerfSlots: { } ps } && type < ps.Length ? ps[type] : -1;
            // The uid is looked up in the profile's part list, and a uid with no matching part
            // also counts as empty.
            var part = uid < 0 ? null : P.PerfParts.Find(x => x.Uid == uid);
            return part == null ? null : new BagEntry { Kind = BagKind.Part, Part = part };
        }

        /// <summary>
        /// Ignored outside the parts page and when the view already matches. The new panel opens
        /// directly, without OpenSet renaming.
        /// </summary>
        static void SwitchPoints(bool simple)
        {
            if (!frame || page != Page.Parts || simplePoints == simple) return;
            simplePoints = simple;
            OriginalMenus.CloseView(pageC);
            pageC = OriginalMenus.Open(simple ? 3170000
                : 3160000);
            // The new panel would otherwise draw over the bag.
            if (bag) bag.transform.SetAsLastSibling();
            Refresh();
        }

        static void RefreshParts()
        {
            if (ndlg)
            {
                RefreshPartsNdlg();
                return;
            }
            // Draws the classic parts page: car info, the four fitted part tiles with badges, the
            // set row, and either the simple or the detailed point panel.
            var car = P.Cars[carSlot];
            var info = GameTables.Car(car.VehicleIndex);
            OriginalMenus.Plate(pageB, "ID_INVEN_CARINFO_CARNAME_POS",
                OriginalMenus.CarName(car), info);
            OriginalMenus.Emblem(pageB, "ID_INVEN_CARINFO_CARGRADE_POS", ShopData.Grade(info, car.Grade));
            ShowRent(pageB, car);
            pageB.SetVisible("ID_INVEN_CARINFO_CURCAR", carSlot == P.CurrentCar);
            pageB.SetEnabled("ID_INVEN_CARINFO_PREVCAR", P.Cars.Count > 1);
            pageB.SetEnabled("ID_INVEN_CARINFO_NEXTCAR", P.Cars.Count > 1);

            for (int type = 0; type < 4; type++)
            {
                // Column ids for a type. For example, type 1 gives "03" for its tile slot and "04"
                // for its second position.
                string a = $"{2 * type + 1:00}", b = $"{2 * type + 2:00}";
                var e = FittedEntry(type);
                // In each column the first label is hidden, the second label is shown, and the
                // second tile slot is hidden.
                pageA.SetVisible("ID_INVEN_PARTSNEW_SLOTX_" + a, false);
                pageA.SetVisible("ID_INVEN_PARTSNEW_SLOTX_" + b, true);
                pageA.SetVisible("ID_INVEN_PARTSNEW_SLOTN_" + b, false);
                var slot = pageA.Control("ID_INVEN_PARTSNEW_SLOTN_" + a);
                if (slot)
                {
                    OriginalMenus.Remove(slot.transform, "item");
                    // Both the tile and any caption left under the slot are removed before
                    // drawing.
                    OriginalMenus.Remove(slot.transform, "caption");
                    if (e != null)
                        foreach (var g in OriginalMenus.ItemTile(slot.transform, new Vector2(3, 3),
                            new Vector2(48, 48), e.Icon, e.Name).GetComponentsInChildren<Graphic>(true))
                            g.raycastTarget = false;
                }
                // The first slot of each column carries the +n badge.
                pageA.SetVisible("ID_INVEN_PARTSNEW_UPGRADE" + a, e != null && e.Part.Enhance > 0);
                // The second position never shows a badge on the classic page.
                pageA.SetVisible("ID_INVEN_PARTSNEW_UPGRADE" + b, false);
                if (e != null)
                {
                    pageA.SetText("ID_INVEN_PARTSNEW_UPGRADE" + a, $"+{e.Part.Enhance}");
                    pageA.Control("ID_INVEN_PARTSNEW_UPGRADE" + a)?.transform.SetAsLastSibling();
                }
            }

            // The set parts row.
            var cset = SetParts.CarSet(P, car);
            // Only the first set row is shown, and only when the car has a set name; the second
            // stays hidden from setup.
            pageA.SetVisible("ID_INVEN_PARTSNEW_SETROW_1ST", cset.Item1 != null);

            // Simple view = four totals plus their sum; the detail view is the full stat grid.
            if (simplePoints)
            {
                // The simple view sums all three sources per stat and then across the four stats.
                // For example, per-stat totals of 10, 12, 8 and 5 give an ALL total of 35.
                var (carV, partsV, userV) = OriginalMenus.Breakdown(car);
                int all = 0;
                for (int c = 0; c < 4; c++)
                {
                    int sum = carV[c] + partsV[c] + userV[c];
                    pageC.SetText("ID_INVEN_POINTSIMPLE_" + StatKeys[c] + "_TOTAL", sum.ToString());
                    all += sum;
                }
                pageC.SetText("ID_INVEN_POINTSIMPLE_ALL_TOTAL", all.ToString());
                OriginalMenus.Hide(pageC, new[] { "ID_INVEN_POINTSIMPLE_UPGRADE_TXT",
                    "ID_INVEN_POINTSIMPLE_SPECIAL1_NUM", "ID_INVEN_POINTSIMPLE_SPECIAL2_NUM",
                    "ID_INVEN_POINTSIMPLE_UPGRADE_TOTAL","ID_INVEN_POINTSIMPLE_CAR_LEVEL",
                    "ID_INVEN_POINTSIMPLE_UPGRADE_NUM"});
            }
            else
            {
                // FillStats writes the per-stat grid and returns the four totals shown below.
                var (all, c, pp, u) = OriginalMenus.FillStats(pageC, "ID_INVEN_POINTDETAIL_", car, "PART");
                pageC.SetText("ID_INVEN_POINTDETAIL_ALL_TOTAL", all.ToString());
                pageC.SetText("ID_INVEN_POINTDETAIL_CAR_TOTAL", c.ToString());
                pageC.SetText("ID_INVEN_POINTDETAIL_PART_TOTAL", pp.ToString());
                pageC.SetText("ID_INVEN_POINTDETAIL_USER_TOTAL", u.ToString());
            }
        }

        // ---------- Drift items ----------
        static void SetupDriftItems()
        {
            // Changing car here also resets the drift scroll and reshows the preview.
            Ui.On("ID_INVEN_CARINFO_PREVCAR", _ => { carSlot = (carSlot + P.Cars.Count - 1) % P.Cars.Count; driftScroll = 0; preview?.Show(P.Cars[carSlot]); Refresh(); });
            Ui.On("ID_INVEN_CARINFO_NEXTCAR", _ => { carSlot = (carSlot + 1) % P.Cars.Count; driftScroll = 0; preview?.Show(P.Cars[carSlot]); Refresh(); });
            // Only driftScroll changes here; RefreshDriftItems clamps it and sets both arrows.
            Ui.On("ID_INVEN_VISUALITEM_SLOTUP", _ => { driftScroll = Mathf.Max(0, driftScroll - 1); RefreshDriftItems(); });
            Ui.On("ID_INVEN_VISUALITEM_SLOTDOWN", _ => { driftScroll += 1; RefreshDriftItems(); });

            OriginalMenus.Hide(pageB, new[] { "ID_INVEN_CARINFO_RENT" });
            // The drift item car view is built inside the page background at 300 by 411.
            preview = CarPreview.Create(pageA.Control("ID_INVEN_VISUALITEM_BACKGROUND"), new Vector2(300, 411),
                "ID_INVEN_VISUALITEM_CARVIEW_");
            preview?.Show(P.Cars[carSlot]);

            // Five 42x42 slots stacked below slot1, each with its own clicks.
            var slot1 = pageA.Control("ID_INVEN_VISUALITEM_SLOT1");
            if (!slot1) return;
            // Row 0 is slot1 itself; rows 1..4 are new 42 by 42 cells named "drift1".."drift4",
            // placed 42 units apart.
            for (int i = 0; i < DriftRows; i++)
            {
                var rt = i == 0 ? slot1.transform as RectTransform
                    : OriginalMenus.Cell(slot1, "drift" + i, new Vector2(0, 42 * i), new Vector2(42, 42));
                int row = i;
                var s = ItemSlot.On(rt);
                // The slot shows the part at driftScroll plus its row, so scrolling changes what
                // every row holds.
                s.Visual = () => DriftPart(row);
                s.LeftClick = _ => ToggleDriftPart(row);
                // Right-click does the same as left-click: toggle the part.
                s.RightClick = s.LeftClick;
            }
        }

        /// <summary>The car's drift and stock tuning parts, in the data's section order.</summary>
        static List<PartItem> DriftParts() => P.Cars[carSlot].Parts.Distinct()
            .Select(PartsCatalog.Get).Where(x => x != null).OrderBy(x => x.Slot).ThenBy(x => x.Name).ToList();

        /// <summary>
        /// Rebuilds the list on every call, so it always matches the car's current parts.
        /// </summary>
        static PartItem DriftPart(int row)
        {
            var all = DriftParts();
            int i = driftScroll + row;
            return i < 0 || i >= all.Count ? null : all[i];
        }

        static void RefreshDriftItems()
        {
            // Redraws car info and the five drift rows, and adds or removes the empty-list note.
            var car = P.Cars[carSlot];
            var info = GameTables.Car(car.VehicleIndex);
            OriginalMenus.Plate(pageB, "ID_INVEN_CARINFO_CARNAME_POS", OriginalMenus.CarName(car), info);
            OriginalMenus.Emblem(pageB, "ID_INVEN_CARINFO_CARGRADE_POS", ShopData.Grade(info, car.Grade));
            pageB.SetVisible("ID_INVEN_CARINFO_CURCAR", carSlot == P.CurrentCar);

            var all = DriftParts();
            // Keeps the last page full. For example, 8 parts allow a scroll of 0 to 3; 5 or fewer
            // allow only 0.
            driftScroll = Mathf.Clamp(driftScroll, 0, Mathf.Max(0, all.Count - DriftRows));
            pageA.SetEnabled("ID_INVEN_VISUALITEM_SLOTUP", driftScroll > 0);
            pageA.SetEnabled("ID_INVEN_VISUALITEM_SLOTDOWN", driftScroll + DriftRows < all.Count);

            var slot1 = pageA.Control("ID_INVEN_VISUALITEM_SLOT1");
            if (!slot1) return;
            for (int i = 0; i < DriftRows; i++)
            {
                // Rows after the first are found by name under slot1's parent, where
                // SetupDriftItems created them; a missing row is skipped.
                var rt = i == 0 ? slot1.transform : slot1.transform.parent.Find("drift" + i);
                if (!rt) continue;
                OriginalMenus.Remove(rt, "item");
                var p = DriftPart(i);
                if (p == null) continue;
                // Fitted parts are drawn at full alpha with a green ON mark; unfitted ones at 0.55
                // alpha.
                bool on = car.Fitted(p.Slot) == p.Id;
                var tile = OriginalMenus.ItemTile(rt, new Vector2(2, 2), new Vector2(38, 38), p.Item, p.Name, null, 0, on ? 1f : 0.55f);
                if (on) OriginalMenus.Caption(tile, "on", "ON", "Calibri 10 700", new Color(0.5f, 1f, 0.5f), TextAnchor.LowerRight);
                foreach (var g in tile.GetComponentsInChildren<Graphic>(true)) g.raycastTarget = false;
            }

            // With no drift parts a note is shown; otherwise any earlier note is removed.
            if (all.Count == 0)
                Note(pageA, "ID_INVEN_VISUALITEM_BACKGROUND",
                    "No drift items on this car yet. The custom shop (P) sells aero kits, wheels, wings, neon and more.");
            else if (pageA.Control("ID_INVEN_VISUALITEM_BACKGROUND"))
                OriginalMenus.Remove(pageA.Control("ID_INVEN_VISUALITEM_BACKGROUND").transform.parent, "note");
        }

        /// <summary>
        /// Fits the part in its slot when it is off, or clears the slot with -1 when it is on. A
        /// successful change is applied at once to the car being driven.
        /// </summary>
        static void ToggleDriftPart(int row)
        {
            var part = DriftPart(row);
            if (part == null) return;
            var owned = P.Cars[carSlot];
            bool on = owned.Fitted(part.Slot) == part.Id;
            // On the car in use, nothing happens while GameFlow reports a mission block.
            if (carSlot == P.CurrentCar && GameFlow.BlockedByMission()) return;   // original: fit is closed
            Progress.FitPart(carSlot, part.Slot, on ? -1 : part.Id, r =>
            {
                if (!r.Ok) return;
                AudioLibrary.PlaySfx("sfx/SID_ITEM_INSTALL");
                if (carSlot == P.CurrentCar)
                {
                    var game = GameFlow.Instance;
                    // The car is respawned and its stats applied again, so the change shows on the
                    // driven car.
                    if (game) { game.RespawnCar(); game.ApplyCarStats(); }
                }
                preview?.Show(P.Cars[carSlot]);
                Refresh();
                // Fitting a slot 0 part asks AeroSet about the car; removing one does not.
                if (!on && part.Slot == 0) AeroSet.Offer(P.Cars[carSlot]);
            });
        }

        static void SetupAuction() => AuctionPage.Setup(pageA);

        // ---------- Upgrade (accept area item + enhancer row, "Upgrade to Next Level !") ----------
        static bool IsEnhancer(string id) =>
            id == "i_n_00003" || id == "i_n_00003_plus" || id == "i_n_00003_deluxe";

        /// <summary>
        /// Binds the upgrade button, fills the captions and turns the two drop areas into pick
        /// slots. If the player owns an enhancer, one is preselected.
        /// </summary>
        static void SetupModify()
        {
            Ui.On("ID_INVEN_UPGRADE_BUTTON", _ => DoModify());
            // Converted archives keep these captions unfilled - use the game's own strings.
            pageA.SetText("ID_INVEN_UPGRADE_TXT_BEFORE", ItemCatalog.Text("11743", "[Default Part Specs]"));
            pageA.SetText("ID_INVEN_UPGRADE_TXT_AFTER", ItemCatalog.Text("11742", "[Part Specs after Modification]"));
            pageA.SetText("ID_INVEN_UPGRADE_TXT_PARTS", ItemCatalog.Text("11745", "Parts"));
            pageA.SetText("ID_INVEN_UPGRADE_TXT_OP", ItemCatalog.Text("11744", "Enhancer"));
            pageA.SetText("ID_INVEN_UPGRADE_TXT_MITO", ItemCatalog.Text("11747", "Modification Cost"));
            // The two native ACCEPT_AREAs - drop targets, not slots of their own.
            foreach (var (id, part) in new[] { ("ID_INVEN_UPGRADE_SLOT1", true), ("ID_INVEN_UPGRADE_SLOT2", false) })
            {
                var rt = pageA.Control(id);
                if (!rt) continue;
                // Entry reads the current pick by key each time, so the slot follows the picks
                // that RefreshModify keeps current.
                ItemSlot.On(rt.transform as RectTransform).Entry = () => ItemCatalog.Find(P, part ? modifyPart : modifyEnhancer);
                ItemSlot.On(rt.transform as RectTransform).Accept = e => part ? e.Kind == BagKind.Part : (e.Kind == BagKind.Stack && IsEnhancer(e.Id));
                ItemSlot.On(rt.transform as RectTransform).Dropped = e =>
                {
                    if (part) modifyPart = e.Key; else modifyEnhancer = e.Key;
                    RefreshModify();
                };
                // Right-click clears that area's pick.
                ItemSlot.On(rt.transform as RectTransform).RightClick = _ => { if (part) modifyPart = null; else modifyEnhancer = null; RefreshModify(); };
            }
            // Nothing put out yet? Show the best enhancer the player owns instead of an empty plate.
            if (modifyEnhancer == null)
            {
                // Takes the first one owned in this order; the key is built with the "s:" prefix
                // for ItemCatalog.Find.
                string best = new[] { "i_n_00003", "i_n_00003_plus", "i_n_00003_deluxe" }.FirstOrDefault(x => P.Count(x) > 0);
                if (best != null) modifyEnhancer = "s:" + best;
            }
        }

        static void RefreshModify()
        {
            // Does nothing unless the upgrade page is open.
            if (!pageA || page != Page.Modify) return;
            var part = ItemCatalog.Find(P, modifyPart);
            var enhancer = ItemCatalog.Find(P, modifyEnhancer);
            // Picks whose items are gone, for example a part sold since it was picked, are
            // cleared.
            if (part == null) modifyPart = null;
            if (enhancer == null) modifyEnhancer = null;
            foreach (var (accept, entry, lvl) in new[]
                { ("ID_INVEN_UPGRADE_SLOT1", part, "ID_INVEN_UPGRADE_UPGRADE1"),
                  ("ID_INVEN_UPGRADE_SLOT2", enhancer, "ID_INVEN_UPGRADE_UPGRADE2") })
            {
                var area = pageA.Control(accept);
                if (!area) continue;
                OriginalMenus.Remove(area.transform, "item");
                if (entry != null)
                    foreach (var g in OriginalMenus.ItemTile(area.transform, new Vector2(10, 10), new Vector2(64, 64),
                        entry.Icon, entry.Name, null, entry.Kind == BagKind.Stack ? entry.Count : 0).GetComponentsInChildren<Graphic>(true))
                        g.raycastTarget = false;
                // Only part picks show the +n level; enhancer tiles show their count instead.
                bool enhanced = entry != null && entry.Kind == BagKind.Part && entry.Part.Enhance > 0;
                pageA.SetVisible(lvl, enhanced);
                if (enhanced)
                {
                    pageA.SetText(lvl, $"+{entry.Part.Enhance}");
                    pageA.Control(lvl)?.transform.SetAsLastSibling();
                }
            }
            // The fee is 0 until a part is picked, and is reduced by either licence discount the
            // player holds.
            int fee = part != null ? PerfRules.EnhanceFee(part.Part, Licences.Bonus(P, "ME_EnhanceFeeDis", "ME_FeeDis")) : 0;
            pageA.SetText("ID_INVEN_UPGRADE_MITO", string.Format("{0:N0}", fee));
            if (part != null)
            {
                // The part one level up, capped at 12, used only to render the after-upgrade
                // stats. For example, a +4 part previews as +5.
                var next = new PerfPart { Uid = part.Part.Uid, Type = part.Part.Type, Grade = part.Part.Grade,
                    Enhance = Mathf.Min(12, part.Part.Enhance + 1) };
                pageA.SetText("ID_INVEN_UPGRADE_ORIGINAL", ItemCatalog.PartName(part.Part) + "\n" +
                    ItemCatalog.PartStat(part.Part));
                // The success chance appears only when an enhancer is picked.
                string op = enhancer != null ? $"\n{PerfRules.EnhanceChance(part.Part.Enhance, enhancer.Id)}% chance" : "";
                pageA.SetText("ID_INVEN_UPGRADE_UPGRADE", part.Part.Enhance >= 12 ? "Already at the top level."
                    : ItemCatalog.PartName(next) + "\n" + ItemCatalog.PartStat(next) + op);
            }
            else
            {
                pageA.SetText("ID_INVEN_UPGRADE_ORIGINAL", "Click a part in your inventory.");
                pageA.SetText("ID_INVEN_UPGRADE_UPGRADE", enhancer == null ? "You need a Mittron Enhancer." : "");
            }
            // The button needs both picks, a part below +12, and enough Mito for the fee.
            pageA.SetEnabled("ID_INVEN_UPGRADE_BUTTON", part != null && enhancer != null
                && part.Part.Enhance < 12 && P.Mito >= fee);
        }

        /// <summary>
        /// Runs one upgrade attempt on the picked part. At +5 or more, a confirmation comes first
        /// because a failed roll lowers the part.
        /// </summary>
        static void DoModify()
        {
            var part = ItemCatalog.Find(P, modifyPart);
            var enhancer = ItemCatalog.Find(P, modifyEnhancer);
            if (part == null || enhancer == null) return;
            int fee = PerfRules.EnhanceFee(part.Part, Licences.Bonus(P, "ME_EnhanceFeeDis", "ME_FeeDis"));
            if (P.Mito < fee)
            {
                UiPopup.Message(ItemCatalog.Text("10743", "Not enough Mito for modification."));
                return;
            }
            // The uid and the enhancer id are captured so the command finds the part again when it
            // runs, instead of keeping the entries picked here.
            int uid = part.Part.Uid;
            string enh = enhancer.Id, before = ItemCatalog.PartName(part.Part);
            // The command itself checks, pays and rolls; the second callback shows the outcome and
            // redraws.
            void go() => Progress.Op("perf.enhance", new Dictionary<string, object> { ["uid"] = uid, ["enhancer"] = enh },
                () =>
                {
                    var pp = P.PerfParts.Find(x => x.Uid == uid);
                    if (pp == null) return new Progress.Result { Error = "That part is gone." };
                    // The part and the enhancer are checked again because the confirmation could
                    // leave time for either to disappear.
                    if (P.Count(enh) <= 0) return new Progress.Result { Error = "No enhancer." };
                    // Check inside the command: mito can change while the confirm box is open.
                    if (P.Mito < fee) return new Progress.Result { Error = ItemCatalog.Text("10743", "Not enough Mito for modification.") };
                    // The enhancer and the fee are both spent before the roll, whether it succeeds
                    // or not.
                    P.Give(enh, -1);
                    P.Mito -= fee;
                    // Range(0, 100) returns an integer from 0 to 99, so a 70 percent chance
                    // succeeds on 70 of the 100 values.
                    bool ok = UnityEngine.Random.Range(0, 100) < PerfRules.EnhanceChance(pp.Enhance, enh);
                    // On success the level rises and the profile's best level is updated. On
                    // failure a part at +5 or more drops one level, while a lower part is
                    // unchanged. For example, +6 becomes +5 and +3 stays +3.
                    if (ok) { pp.Enhance++; P.MaxEnhance = Mathf.Max(P.MaxEnhance, pp.Enhance); }
                    // Native sPartsEnhance_Down is 5.
                    else if (pp.Enhance >= 5) pp.Enhance--;
                    // A failed roll is still Ok, with Error "failed", so the callback can tell it
                    // apart from a rejected command.
                    return new Progress.Result { Ok = true, Error = ok ? null : "failed" };
                }, r => {
                    // The effect and the message are shown only for a command that ran; a rejected
                    // one just reapplies stats and redraws.
                    bool success = r.Ok && r.Error == null;
                    if (r.Ok) GameEffects.Upgrade(success ? 0 : 1);
                    if (r.Ok) UiPopup.Message(success
                        ? ItemCatalog.Text("10765", "Succeed to upgrade %s", before)
                        : ItemCatalog.Text("10766", "Failed to upgrade %s.", before));
                    GameFlow.Instance?.ApplyCarStats();
                    Refresh();
                });
            // Native: at +5 (sPartsEnhance_Down) a failed roll also degrades the part.
            if (part.Part.Enhance >= 5)
            {
                // Only YES runs the attempt; any other button leaves the part untouched.
                UiPopup.Show(ItemCatalog.Text("10888", "Modifying may be unsuccessful or result in breaking the part."),
                    b => { if (b == "ID_POPUP_YES") go(); }, "ID_POPUP_YES", "ID_POPUP_NO");
                return;
            }
            go();
        }

        // ---------- Stickers ----------
        /// <summary>Shows the car preview and the custom mark strip.</summary>
        static void SetupStickers()
        {
            // Needs the sticker background as the anchor for the preview and the mark strip.
            if (!pageA) return;
            if (!pageA.Control("ID_INVEN_STICKER_BACKGROUND")) return;
            preview?.Show(P.Cars[Mathf.Clamp(carSlot, 0, P.Cars.Count - 1)]);
            DrawStickers();
        }

        /// <summary>The mark strip: the owned mark, then image files from the Stickers folder as
        /// clickable rows, plus a file-path box for anything kept elsewhere.</summary>
        static void DrawStickers()
        {
            // Draws the mark header, up to five image file rows, an import prompt and a remove
            // button into cells under the sticker background.
            var anchor = pageA ? pageA.Control("ID_INVEN_STICKER_BACKGROUND") : null;
            if (!anchor) return;

            var head = OriginalMenus.Cell(anchor, "mark head", new Vector2(10, 300), new Vector2(330, 18));
            bool owned = CustomMarks.Own();
            OriginalMenus.Caption(head, "text",
                owned ? "Your mark (on both doors)" : "Custom mark: none", "Calibri 12 700",
                new Color(1f, 0.85f, 0.4f), TextAnchor.MiddleLeft);

            var files = CustomMarks.FolderImages();
            // Only the first five files are listed. When the list is empty, the first row shows a
            // hint and the others are blank.
            for (int i = 0; i < 5; i++)
            {
                var row = OriginalMenus.Cell(anchor, "mark file " + i, new Vector2(10, 320 + i * 15),
                    new Vector2(330, 15));
                if (i >= files.Count)
                {
                    OriginalMenus.Caption(row, "text", i == 0 ? "(put PNG / JPG images in the Stickers folder)" : "",
                        "Calibri 11 400", new Color(0.7f, 0.7f, 0.7f), TextAnchor.MiddleLeft);
                    continue;
                }
                // Each listed file imports on click; only its file name is shown.
                var path = files[i];
                OriginalMenus.Caption(row, "text", "> " + System.IO.Path.GetFileName(path), "Calibri 11 400",
                    Color.white, TextAnchor.MiddleLeft);
                OriginalMenus.Clickable(row, () => ImportMark(path));
            }

            // The prompt is prefilled with mark.png in the marks folder and given a width of 260.
            var import = OriginalMenus.Cell(anchor, "mark import", new Vector2(10, 398), new Vector2(160, 16));
            OriginalMenus.Caption(import, "text", "[ Import image file... ]", "Calibri 12 700",
                new Color(0.55f, 0.85f, 1f), TextAnchor.MiddleLeft);
            // A path is longer than the prompt's default 16 characters (meant for names).
            OriginalMenus.Clickable(import, () => MsgBox.Prompt("Image file (PNG / JPG, up to 4 MB):",
                ImportMark, System.IO.Path.Combine(CustomMarks.Folder, "mark.png"), MsgBox.Confirm.Ok, 260));

            var clear = OriginalMenus.Cell(anchor, "mark clear", new Vector2(190, 398), new Vector2(150, 16));
            OriginalMenus.Caption(clear, "text", owned ? "[ Remove mark ]" : "", "Calibri 12 700",
                new Color(1f, 0.6f, 0.5f), TextAnchor.MiddleRight);
            // Ownership is checked again at click time; the label is blank without a mark, but the
            // click area stays.
            OriginalMenus.Clickable(clear, () => { if (CustomMarks.Own()) CustomMarks.Clear(_ => AfterMark()); });
        }

        /// <summary>
        /// Imports an image as the mark; a failure shows the given error or a default text, and a
        /// success plays a sound and redraws.
        /// </summary>
        static void ImportMark(string path)
        {
            CustomMarks.Import(path, (ok, error) =>
            {
                if (!ok) { UiPopup.Message(error ?? "The image could not be used."); return; }
                AudioLibrary.PlaySfx("sfx/SID_ITEM_INSTALL");
                AfterMark();
            });
        }

        static void AfterMark()
        {
            // Redraws only if the window is still on the sticker page when the import or removal
            // finishes.
            if (!frame || page != Page.Sticker) return;
            preview?.Show(P.Cars[Mathf.Clamp(carSlot, 0, P.Cars.Count - 1)]);
            DrawStickers();
        }

        // Tab / Shift+Tab cycle the pages; F10, F11 and F12 sort the bag.
        sealed class Keys : MonoBehaviour
        {
            /// <summary>
            /// Reads the keyboard each frame while the window is up, and does nothing while a
            /// popup, chat typing or the count popup has the keys.
            /// </summary>
            void Update()
            {
                if (UiPopup.IsOpen || DriftCity.Net.ChatBox.Typing || CountPopup.IsOpen) return;
                var kb = UnityEngine.InputSystem.Keyboard.current;
                // No keyboard device means no input to read.
                if (kb is null) return;
                bool tab = kb.tabKey.wasPressedThisFrame;
                bool f10 = kb.f10Key.wasPressedThisFrame;
                bool f11 = kb.f11Key.wasPressedThisFrame;
                bool f12 = kb.f12Key.wasPressedThisFrame;
                bool shift = kb.leftShiftKey.isPressed || kb.rightShiftKey.isPressed;
                if (tab)
                {
                    int at = Array.IndexOf(TabCycle, page);
                    // Shift steps back by adding Length - 1. For example, Shift+Tab from Parts (0)
                    // goes to (0 + 5) % 6 = 5, the upgrade page.
                    ShowPage(TabCycle[(at + (shift ? TabCycle.Length - 1 : 1)) % TabCycle.Length]);
                }
                // F10 sorts by type, F11 by date and F12 by Mito, the same codes as the sort
                // buttons.
                if (f10) SetSort(1);
                if (f11) SetSort(0);
                if (f12) SetSort(2);
            }
        }
    }
}
