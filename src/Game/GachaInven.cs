/*
 * Runs the Gotcha! inventory window through static shared state. Open builds the base dialog and
 * hooks its buttons once per UI manager. ShowPage then swaps one content dialog in beneath it,
 * chosen by pageIndex, and fills it for the current Gacha season. Each page builds its shelves
 * from reward pools filtered by Rows, together with the player's held counts, and hovering a cell
 * writes that item into the page's description panel. Badge selling and key-part compounding both
 * go through EventNet.Request, each with an offline function that edits the PlayerProfile
 * directly. baseView, page, pageIndex and the badges table persist between calls, so the last page
 * survives a close and reopen.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using DriftCity.Core;
using DriftCity.Net;
using DriftCity.UI;

namespace DriftCity.Game
{
    /// <summary>Gotcha! inventory / 가챠인벤토리 — the dialogs 4570000-4610000:
    /// BASE with page arrows, then MAIN / TUNNING / SETPARTS / BADGE pages for the
    /// current season, the badge shelf with sell, and the key parts compound.</summary>
    public static class GachaInven
    {
        public const int BaseDialog = 4570000;
        public const int MainDialog = 4580000;
        public const int TuneDialog = 4590000;
        public const int SetDialog = 4600000;
        public const int BadgeDialog = 4610000;

        /// <summary>
        /// Indexed by pageIndex: 0 main, 1 tuning, 2 set parts, 3 badge. ShowPage's switch assumes
        /// this same order.
        /// </summary>
        static readonly int[] Dialogs = { MainDialog, TuneDialog, SetDialog, BadgeDialog };

        // Season index → its car; later seasons cycle through 1-9.
        public static readonly string[] Cars =
            { "shadow", "shadow", "hunter", "fate", "fate", "shadow", "hunter", "fate", "monza", "winner" };

        // The vehicle whose stats the main page shows as V9.
        public const int CarStatUnique = 140;

        /// <summary>
        /// baseView is the frame with the arrows and exit button; page is the one content dialog
        /// currently shown inside it. Both are null whenever the window is closed.
        /// </summary>
        static NuiView baseView, page;
        /// <summary>
        /// Static, so it is kept across Close; Open only resets it when it no longer fits the
        /// current page count.
        /// </summary>
        static int pageIndex;

        // Pool rows that can actually drop an item.
        static List<RewardRow> Rows(string pool) {
            // Skips rows with zero or negative probability, a null or empty item id, or the id
            // "0", so shelf cells are only filled with items that can be drawn.
            return EventItems.Pools.Rows(pool)
                .Where(r => r.Probability > 0 && !string.IsNullOrEmpty(r.ItemId)
                         && r.ItemId != "0").ToList();
        }

        public static string CarFor(int season) {
            // Seasons 1 to 9 index Cars directly, and 0 or below fall to 1. Later seasons wrap:
            // season 10 gives (9 % 9) + 1 = 1, "shadow"; season 18 gives (17 % 9) + 1 = 9,
            // "winner"; season 19 wraps back to 1.
            return Cars[season <= 9 ? Mathf.Max(1, season) : (season - 1) % 9 + 1];
        }

        // The item parts the selected car resolves to, in the shelf's order.
        public static string[] PartsFor(string car) {
            // The shadow car has its own parts i_n_shadow_A to D. Every other car resolves to the
            // shared i_n_comp_A to D, so those cars show the same four part counts.
            return new[] { "A", "B", "C", "D" }.Select(x => (car == "shadow" ? "i_n_shadow_" : "i_n_comp_") + x).ToArray();
        }

        public static bool IsKey(string id, string car) {
            // The match is a case-insensitive prefix, so every level of the car's key (v1, v2, and
            // so on) counts as a key.
            return id != null && id.StartsWith("i_n_" + car + "_k_v", StringComparison.OrdinalIgnoreCase);
        }

        public static int KeyCount(string car) {
            // Sums the counts of all of the car's key levels; with no current profile the result
            // is 0.
            return P == null ? 0 : P.Items.Where(i => IsKey(i.Id, car)).Sum(i => i.Count);
        }

        /// <summary>
        /// Picks which of the nine per-car name and image controls to show. Seasons up to 8 use the
        /// season number itself. Later seasons use the first index in Cars holding the same car, so
        /// season 10 ("shadow") gives 0 and season 11 ("hunter") gives 2. Any season whose car is
        /// "winner", such as 9 or 18, gives -1, which matches no control, so all of them are
        /// hidden.
        /// </summary>
        public static int CarLabel(int season) {
            if (season <= 8) return season;
            return CarFor(season) == "winner" ? -1 : Array.IndexOf(Cars, CarFor(season));
        }

        /// <summary>
        /// Two-digit season suffix: season 3 gives "rw_gacha_car_cash_03", season 12 gives
        /// "..._12".
        /// </summary>
        static string CashPool(int s) { return "rw_gacha_car_cash_" + s.ToString("00"); }
        static string MitoPool(int s) { return "rw_gacha_car_mito_" + s.ToString("00"); }

        public static NuiView BaseView { get { return baseView; } }
        public static NuiView PageView { get { return page; } }
        public static int Page { get { return pageIndex; } }
        /// <summary>
        /// True while the base dialog object tests true, so a view destroyed elsewhere also reads
        /// as closed.
        /// </summary>
        public static bool IsOpen { get { return baseView; } }
        static PlayerProfile P { get { return PlayerProfile.Current; } }

        /// <summary>
        /// With the config value left at its default of 1, only the main and tuning pages can be
        /// reached. A value of 0 opens all four.
        /// </summary>
        public static int Pages { get { return Pvp.Config("PartsGotchaClose", 1) == 0 ? 4 : 2; } }

        public static void Toggle() {
            if (IsOpen) Close();
            else Open();
        }

        /// <summary>
        /// startPage -1 reopens on the last page viewed; any other value is clamped to 0 to 3.
        /// </summary>
        public static void Open(int startPage = -1) {
            var ui = UiManager.Instance;
            if (!ui || P == null) return;
            // Closing first means a second Open rebuilds both dialogs rather than stacking another
            // copy.
            Close();
            // Hook runs before the base dialog opens, so the exit, arrow and sell handlers are
            // registered by the time its buttons can be pressed.
            Hook(ui);
            baseView = ui.Open(BaseDialog);
            if (!baseView) return;
            if (startPage >= 0) pageIndex = Mathf.Clamp(startPage, 0, 3);
            // Only a remembered index is checked against Pages. For example, a stored 3 becomes 0
            // when Pages is 2. An explicit startPage keeps its clamped value.
            if (pageIndex >= Pages && startPage < 0) pageIndex = 0;
            ShowPage();
            EventUi.Sfx("SID_SYSWIN_CREATE");
        }

        public static void Close() {
            var ui = UiManager.Instance;
            // The content page is closed before its frame; both fields are cleared afterwards even
            // when no UI manager exists.
            if (page && ui) ui.Close(page);
            if (baseView && ui) ui.Close(baseView);
            page = null;
            baseView = null;
        }

        static UiManager hooked;
        /// <summary>
        /// Registers handlers only once per UiManager instance. A different manager (for example
        /// after a reload) gets them again, while repeat Opens with the same manager add no
        /// duplicates.
        /// </summary>
        static void Hook(UiManager ui) {
            if (hooked == ui) return;
            hooked = ui;
            ui.On("ID_GACHAINVEN_BASE_EXIT", _ => { EventUi.Sfx("SID_SYSWIN_DESTROY"); Close(); });
            ui.On("ID_GACHAINVEN_BASE_LEFT", _ => Turn(-1));
            ui.On("ID_GACHAINVEN_BASE_RIGHT", _ => Turn(1));
            // Six sell buttons per side, matching the six shelf cells that FillBadge fills.
            for (int i = 0; i < 6; i++) {
                // j is a per-iteration copy, so each lambda keeps its own cell index rather than
                // the loop's final value.
                int j = i;
                // BadgeItem is read when the button is clicked, not when it is hooked, so the
                // click always sees the table from the latest FillBadge.
                ui.On("ID_GACHAINVEN_BADGE_ITEMSELLBTN_COIN" + j, _ => AskSell(BadgeItem(false, j)));
                ui.On("ID_GACHAINVEN_BADGE_ITEMSELLBTN_MITO" + j, _ => AskSell(BadgeItem(true, j)));
            }
        }

        // Side arrows ring the pages round.
        public static void Turn(int dir) {
            EventUi.Sfx("SID_BUTTON_CLICK");
            // Double modulo keeps the result non-negative. With 4 pages, going left from 0 gives
            // (-1 % 4 + 4) % 4 = 3; with 2 pages, going right from 1 gives 0.
            pageIndex = ((pageIndex + dir) % Pages + Pages) % Pages;
            ShowPage();
        }

        static void ShowPage() {
            var ui = UiManager.Instance;
            // Does nothing unless the base dialog is open, so pages never appear without their
            // frame.
            if (!ui || !baseView) return;
            // The old content dialog is closed before the new one opens, so only one page is ever
            // shown at a time.
            if (page) ui.Close(page);
            page = ui.Open(Dialogs[pageIndex]);
            if (!page) return;
            // The season is read at each page change, not cached, so turning pages picks up a
            // season change.
            int s = Gacha.Season;
            switch (pageIndex) {
            case 0: FillMain(s); break;
            case 1: FillTune(s); break;
            case 2: FillSet(); break;
            // Index 3, the badge page, is the only value left for the default case.
            default: FillBadge(); break;
            }
        }

        #region MAIN
        static void FillMain(int s) {
            string car = CarFor(s);
            string[] parts = PartsFor(car);
            // Seasons 5 and later use the single-row SEASON5TH layout; earlier seasons use the
            // coin, mito and key-parts rows.
            bool twowheel = s >= 5;
            EventUi.HideAll(page, _ => false);
            int label = CarLabel(s);
            // The per-car name control (base: empty = car 1's, then NN) and its photo,
            // only the season's car shown.
            for (int c = 0; c <= 8; c++) {
                // Control suffixes run "" for index 0, then "01" to "08". A label of -1 matches
                // none, which hides every name and photo.
                string n = c == 0 ? "" : c.ToString("00");
                page.SetVisible("ID_GACHAINVEN_BASE_CARNAME" + n, c == label);
                page.SetVisible("ID_GACHAINVEN_MAIN_CARIMAGE" + n, c == label);
            }
            string[] always = { "ABILITY_GRADETITLE", "ABILITY_SPDTITLE", "ABILITY_ACCTITLE",
                                "ABILITY_COLTITLE", "ABILITY_BSTTITLE", "ABILITY_GRADE",
                                "ABILITY_SPD", "ABILITY_ACC", "ABILITY_COL", "ABILITY_BST",
                                "ABILITY_HOWTOUSE", "DESC" };
            // These ability and description controls are shown on every season, in both layouts.
            foreach (string c in always) page.SetVisible("ID_GACHAINVEN_MAIN_" + c, true);
            page.SetText("ID_GACHAINVEN_MAIN_DESC", EventUi.T("gacha_inform_car_01",
                "The 'Gotcha!' can only be used to obtain items before a new 'Gotcha!' is " +
                "added."));
            page.SetText("ID_GACHAINVEN_MAIN_ABILITY_HOWTOUSE", EventUi.T("gacha_inform_car_02",
                "Combine a Reward Vehicle Gift Box at a desired level, and then use it to " +
                "receive a Normal, BT, or ST vehicle at random."));
            // Labels + the special vehicle's ability, one id per control.
            page.SetText("ID_GACHAINVEN_MAIN_ABILITY_GRADETITLE", EventUi.T("11484", "Rank"));
            page.SetText("ID_GACHAINVEN_MAIN_ABILITY_SPDTITLE", EventUi.T("10800", "Speed"));
            page.SetText("ID_GACHAINVEN_MAIN_ABILITY_ACCTITLE", EventUi.T("10802", "Accel"));
            page.SetText("ID_GACHAINVEN_MAIN_ABILITY_COLTITLE", EventUi.T("10801", "Durability"));
            page.SetText("ID_GACHAINVEN_MAIN_ABILITY_BSTTITLE", EventUi.T("10803", "Boost"));
            page.SetText("ID_GACHAINVEN_MAIN_ABILITY_GRADE", EventUi.T("gacha_inform_cargrade", "V1 ~ V8"));
            // If no car row has unique id 140, the four stat cells show "-".
            var st = GameTables.PlayerCars.FirstOrDefault(v => v.UniqueId == CarStatUnique);
            page.SetText("ID_GACHAINVEN_MAIN_ABILITY_SPD", st != null ? st.Speed + " (V9)" : "-");
            page.SetText("ID_GACHAINVEN_MAIN_ABILITY_ACC", st != null ? st.Accel + " (V9)" : "-");
            page.SetText("ID_GACHAINVEN_MAIN_ABILITY_COL", st != null ? st.Crash + " (V9)" : "-");
            page.SetText("ID_GACHAINVEN_MAIN_ABILITY_BST", st != null ? st.Boost + " (V9)" : "-");

            // Season key parts — the key shown is whichever of the car's keys the player
            // holds, else V1.
            int keys = KeyCount(car);
            // Takes the first key entry with a positive count in inventory order; if none is held,
            // it falls back to the v1 icon id built from the car name.
            string heldKey = P.Items.FirstOrDefault(i => IsKey(i.Id, car) && i.Count > 0)?.Id
                             ?? "i_n_" + car + "_k_v1";
            if (!twowheel) {
                string[] show = { "SEASON_KEYPARTSIMAGE", "SEASON_KEYIMAGE", "SEASON_COINGACHA_TITLE",
                                  "SEASON_MITOGACHA_TITLE", "SEASON_KEYPARTSGACHA_TITLE", "SEASON_EQUAL" };
                foreach (string c in show) page.SetVisible("ID_GACHAINVEN_MAIN_" + c, true);
                for (int i = 1; i <= 10; i++)
                    page.SetVisible("ID_GACHAINVEN_MAIN_" + "SEASON_ITEMBACK" + i.ToString("00"), true);
                for (int i = 1; i <= 4; i++)
                    page.SetVisible("ID_GACHAINVEN_MAIN_" + "SEASON_PLUS" + i, true);
                page.SetText("ID_GACHAINVEN_MAIN_SEASON_COINGACHA_TITLE", EventUi.T("11482", "Coin 'Gotcha!'"));
                page.SetText("ID_GACHAINVEN_MAIN_SEASON_MITOGACHA_TITLE", EventUi.T("11483", "Mito 'Gotcha!'"));
                page.SetText("ID_GACHAINVEN_MAIN_SEASON_KEYPARTSGACHA_TITLE", EventUi.T("11609", "Key Parts"));
                // In this layout the coin row shows parts A and B, and the mito row shows parts C
                // and D.
                for (int i = 0; i < 2; i++) {
                    PartCell("ID_GACHAINVEN_MAIN_SEASON_ITEMIMAGE_COIN" + i, "ID_GACHAINVEN_MAIN_SEASON_ITEMTEXT_COIN" + i, parts[i]);
                    PartCell("ID_GACHAINVEN_MAIN_SEASON_ITEMIMAGE_MITO" + i, "ID_GACHAINVEN_MAIN_SEASON_ITEMTEXT_MITO" + i, parts[2 + i]);
                }
                EventUi.Icon(page, "ID_GACHAINVEN_MAIN_SEASON_ITEMIMAGE_KEYPARTS0", heldKey, true);
                page.SetVisible("ID_GACHAINVEN_MAIN_SEASON_ITEMTEXT_KEYPARTS0", true);
                // The key cell shows the total over all key levels (KeyCount), not just the count
                // of the key whose icon is shown.
                page.SetText("ID_GACHAINVEN_MAIN_SEASON_ITEMTEXT_KEYPARTS0", EventUi.T("11330", "%d", keys));
            } else {
                // From season 5 on: the four parts and one key in a single set row.
                string[] show = { "SEASON5TH_CARPARTSSET_TITLE", "SEASON5TH_KEYPARTSIMAGE",
                                  "SEASON5TH_KEYIMAGE_BG", "SEASON5TH_KEYIMAGE" };
                foreach (string c in show) page.SetVisible("ID_GACHAINVEN_MAIN_" + c, true);
                for (int i = 1; i <= 3; i++)
                    page.SetVisible("ID_GACHAINVEN_MAIN_" + "SEASON5TH_ITEMBACK" + i.ToString("00"), true);
                for (int i = 1; i <= 5; i++)
                    page.SetVisible("ID_GACHAINVEN_MAIN_" + "SEASON5TH_PLUS" + i, true);
                page.SetText("ID_GACHAINVEN_MAIN_SEASON5TH_CARPARTSSET_TITLE", EventUi.T("11801", "New Vehicle Parts Set"));
                // All four parts fill cells 0 to 3 in PartsFor order; cell 4 holds the key.
                for (int i = 0; i < 4; i++)
                    PartCell("ID_GACHAINVEN_MAIN_SEASON5TH_ITEMIMAGE" + i, "ID_GACHAINVEN_MAIN_SEASON5TH_ITEMCNT" + i, parts[i]);
                EventUi.Icon(page, "ID_GACHAINVEN_MAIN_SEASON5TH_ITEMIMAGE4", heldKey, true);
                page.SetVisible("ID_GACHAINVEN_MAIN_SEASON5TH_ITEMCNT4", true);
                page.SetText("ID_GACHAINVEN_MAIN_SEASON5TH_ITEMCNT4", EventUi.T("11330", "%d", keys));
            }
        }

        // A parts cell: icon with hover description, the owned count below.
        static void PartCell(string image, string text, string item) {
            // Uses the shared page field, so it must only be called while a content page is open.
            EventUi.Icon(page, image, item, true);
            HoverName(image, item);
            page.SetVisible(text, true);
            page.SetText(text, EventUi.T("11330", "%d", P.Count(item)));
        }
        // Hovering a shelf cell fills the page's item description panel: name, the
        // cleaned use text and the item icon.
        static void HoverName(string control, string item) {
            // Returns quietly when the page or control is missing, and then attaches no handler.
            var v = page ? page.Control(control) : null;
            if (!v) return;
            // The handler checks page again when fired, because a hover can arrive after the page
            // has been closed or swapped.
            v.Hovered += on => {
                if (on && page) ShowTip(item);
            };
        }
        static void ShowTip(string item) {
            if (!page) return;
            // There is no case for page 0, so hovering a main-page cell changes nothing.
            switch (pageIndex) {
            case 1:     // TUNNING
                page.SetText("ID_GACHAINVEN_TUNNING_ITEMDESC_TITLE", EventItems.Name(item));
                page.SetText("ID_GACHAINVEN_TUNNING_ITEMDESC_SPD", EventUi.T("11481",
                    "Performance Points: ") + "\n" + ItemCatalog.Clean(EventItems.Desc(item)));
                EventUi.Icon(page, "ID_GACHAINVEN_TUNNING_ITEMDESC_ITEMPOS", item, true);
                break;
            case 2:     // SETPARTS
                page.SetText("ID_GACHAINVEN_SETPARTS_ITEMDESC_TITLE", EventItems.Name(item));
                page.SetText("ID_GACHAINVEN_SETPARTS_ITEMDESC_SPD", EventUi.T("11481",
                    "Performance Points: ") + "\n" + ItemCatalog.Clean(EventItems.Desc(item)));
                EventUi.Icon(page, "ID_GACHAINVEN_SETPARTS_ITEMDESC_ITEMPOS", item, true);
                break;
            case 3:     // BADGE
                page.SetText("ID_GACHAINVEN_BADGE_ITEMTITLE", EventItems.Name(item));
                page.SetText("ID_GACHAINVEN_BADGE_ITEMDESC", ItemCatalog.Clean(EventItems.Desc(item)));
                EventUi.Icon(page, "ID_GACHAINVEN_BADGE_ITEMPOS", item, true);
                break;
            }
        }
        #endregion

        #region TUNNING
        static void FillTune(int s) {
            page.SetText("ID_GACHAINVEN_TUNNING_DESC", EventUi.T("gacha_inform_tune",
                "This item enhances the overall performance of 'Gotcha!' vehicles when used."));
            // Per-car name controls, one of the nine; none for the winners' car.
            int label = CarLabel(s);
            // Unlike the main page, the tuning suffix carries an underscore: "" for index 0, then
            // "_01" to "_08".
            for (int c = 0; c <= 8; c++)
                page.SetVisible("ID_GACHAINVEN_TUNNING_CARNAME" + (c == 0 ? "" : "_" + c.ToString("00")), c == label);
            bool twowheel = s >= 5;
            // From season 5 the two columns are titled as Drift Shop cash and mito items instead
            // of Coin and Mito Gotcha!.
            page.SetText("ID_GACHAINVEN_TUNNING_COINGACHA_TITLE", twowheel ? EventUi.T("11718", "Drift Shop\nCash Item") : EventUi.T("11482", "Coin 'Gotcha!'"));
            page.SetText("ID_GACHAINVEN_TUNNING_MITOGACHA_TITLE", twowheel ? EventUi.T("11720", "Drift Shop\nMito Item") : EventUi.T("11483", "Mito 'Gotcha!'"));
            page.SetText("ID_GACHAINVEN_TUNNING_COINGACHA_PERIOD", EventUi.T("11490", "Remaining Period"));
            page.SetText("ID_GACHAINVEN_TUNNING_MITOGACHA_PERIOD", EventUi.T("11490", "Remaining Period"));
            // The description panel shows only its caption until a shelf cell is hovered.
            page.SetText("ID_GACHAINVEN_TUNNING_ITEMDESC_TITLE1", EventUi.T("11485", "[Item]"));
            // The title and text are emptied on every fill, so a previous hover's item is not left
            // in the panel.
            page.SetText("ID_GACHAINVEN_TUNNING_ITEMDESC_TITLE", "");
            page.SetText("ID_GACHAINVEN_TUNNING_ITEMDESC_SPD", "");

            var cash = Rows(CashPool(s));
            var mito = Rows(MitoPool(s));
            // Six cells per side, but only the first two rows of each season pool are shown; cells
            // 2 to 5 always get null and are hidden.
            for (int i = 0; i < 6; i++) {
                TuneCell("COIN", i, i < 2 && i < cash.Count ? cash[i] : null);
                TuneCell("MITO", i, i < 2 && i < mito.Count ? mito[i] : null);
            }
        }

        static void TuneCell(string side, int i, RewardRow row) {
            bool on = row != null;
            page.SetVisible("ID_GACHAINVEN_TUNNING_" + "ITEMBTN_" + side + i, on);
            page.SetVisible("ID_GACHAINVEN_TUNNING_" + "ITEMPERIOD_" + side + i, on);
            page.SetVisible("ID_GACHAINVEN_TUNNING_" + "ITEMCOUNT_" + side + i, on);
            // An empty cell hides its image as well; the early return skips icon, text and hover
            // setup.
            if (!on) { page.SetVisible("ID_GACHAINVEN_TUNNING_" + "ITEMIMAGE_" + side + i, false); return; }
            EventUi.Icon(page, "ID_GACHAINVEN_TUNNING_" + "ITEMIMAGE_" + side + i, row.ItemId, true);
            // The period only while held, then the owned count.
            int held = OwnedCount(row.ItemId);
            // An item not held shows 0 days. For example, a row with Period 7 shows 7 D only while
            // the player owns at least one.
            page.SetText("ID_GACHAINVEN_TUNNING_" + "ITEMPERIOD_" + side + i, EventUi.T("10280", "%d D", held > 0 ? row.Period : 0));
            page.SetText("ID_GACHAINVEN_TUNNING_" + "ITEMCOUNT_" + side + i, EventUi.T("11330", "%d", held));
            HoverName("ID_GACHAINVEN_TUNNING_" + "ITEMBTN_" + side + i, row.ItemId);
        }

        static int OwnedCount(string id) {
            return P.Count(id);
        }
        #endregion

        #region SETPARTS
        static void FillSet() {
            page.SetText("ID_GACHAINVEN_SETPARTS_DESC", EventUi.T("gacha_inform_parts",
                "Gotcha! set parts guarantee superb performance compared to conventional set parts."));
            page.SetText("ID_GACHAINVEN_SETPARTS_COINGACHA_TITLE", EventUi.T("11482", "Coin 'Gotcha!'"));
            page.SetText("ID_GACHAINVEN_SETPARTS_MITOGACHA_TITLE", EventUi.T("11483", "Mito 'Gotcha!'"));
            page.SetText("ID_GACHAINVEN_SETPARTS_COINGACHA_PERIOD", EventUi.T("11481", "Performance Points: "));
            page.SetText("ID_GACHAINVEN_SETPARTS_MITOGACHA_PERIOD", EventUi.T("11481", "Performance Points: "));
            page.SetText("ID_GACHAINVEN_SETPARTS_COINGACHA_COUNT", EventUi.T("11486", "Available Amount"));
            page.SetText("ID_GACHAINVEN_SETPARTS_MITOGACHA_COUNT", EventUi.T("11486", "Available Amount"));
            page.SetText("ID_GACHAINVEN_SETPARTS_ITEMDESC_TITLE1", EventUi.T("11487", "[Set Parts]"));
            page.SetText("ID_GACHAINVEN_SETPARTS_ITEMDESC_TITLE", "");
            page.SetText("ID_GACHAINVEN_SETPARTS_ITEMDESC_SPD", "");

            // Set parts come from fixed "_99" pools rather than season pools, so this page looks
            // the same every season.
            var cash = Rows("rw_gacha_parts_cash_set_99");
            var mito = Rows("rw_gacha_parts_mito_set_99");
            for (int i = 0; i < 6; i++) {
                SetCell("COIN", i, i < cash.Count ? cash[i] : null);
                SetCell("MITO", i, i < mito.Count ? mito[i] : null);
            }
        }

        static void SetCell(string side, int i, RewardRow row) {
            bool on = row != null;
            foreach (string c in new[] { "ITEMBTN_", "ITEMABILITY_", "ITEMCOUNT_" })
                page.SetVisible("ID_GACHAINVEN_SETPARTS_" + c + side + i, on);
            if (!on) { page.SetVisible("ID_GACHAINVEN_SETPARTS_ITEMIMAGE_" + side + i, false); return; }
            EventUi.Icon(page, "ID_GACHAINVEN_SETPARTS_ITEMIMAGE_" + side + i, row.ItemId, true);
            var er = EventItems.Row(row.ItemId);
            // Shows the item row's Value as the performance figure, or 0 when the item has no row.
            page.SetText("ID_GACHAINVEN_SETPARTS_ITEMABILITY_" + side + i, "" + (er != null ? er.Value : 0));
            page.SetText("ID_GACHAINVEN_SETPARTS_ITEMCOUNT_" + side + i, EventUi.T("11330", "%d", OwnedCount(row.ItemId)));
            HoverName("ID_GACHAINVEN_SETPARTS_ITEMBTN_" + side + i, row.ItemId);
        }
        #endregion

        #region BADGE
        /// <summary>
        /// Remembers which item sits in each badge cell, so the sell buttons hooked in Hook can
        /// find it. Row 0 is coin and row 1 is mito; null marks an empty cell.
        /// </summary>
        static readonly string[,] badges = new string[2, 6];   // [coin/mito, shelf cell]

        static string BadgeItem(bool mito, int i) {
            return badges[mito ? 1 : 0, i];
        }

        static void FillBadge() {
            page.SetText("ID_GACHAINVEN_BADGE_DESC", EventUi.T("gacha_inform_badge",
                "DriftCity Character Badge Set: Obtain all of these badges to receive a License reward."));
            page.SetText("ID_GACHAINVEN_BADGE_COINGACHA_TITLE", EventUi.T("11482", "Coin 'Gotcha!'"));
            page.SetText("ID_GACHAINVEN_BADGE_MITOGACHA_TITLE", EventUi.T("11483", "Mito 'Gotcha!'"));
            page.SetText("ID_GACHAINVEN_BADGE_COINGACHA_PERIOD", EventUi.T("11488", "Resale Price"));
            page.SetText("ID_GACHAINVEN_BADGE_MITOGACHA_PERIOD", EventUi.T("11488", "Resale Price"));
            page.SetText("ID_GACHAINVEN_BADGE_COINGACHA_COUNT", EventUi.T("11486", "Available Amount"));
            page.SetText("ID_GACHAINVEN_BADGE_MITOGACHA_COUNT", EventUi.T("11486", "Available Amount"));
            page.SetText("ID_GACHAINVEN_BADGE_ITEMTITLE1", EventUi.T("11489", "[Lisence]"));
            page.SetText("ID_GACHAINVEN_BADGE_ITEMTITLE", "");
            page.SetText("ID_GACHAINVEN_BADGE_ITEMDESC", "");

            var cash = Rows("rw_gacha_dcbadge_cash_99");
            var mito = Rows("rw_gacha_dcbadge_mito_99");
            // The table is written before each cell is drawn, because BadgeCell and the sell
            // handlers read from it.
            for (int i = 0; i < 6; i++) {
                badges[0, i] = i < cash.Count ? cash[i].ItemId : null;
                badges[1, i] = i < mito.Count ? mito[i].ItemId : null;
                BadgeCell(false, i);
                BadgeCell(true, i);
            }
        }

        static void BadgeCell(bool mito, int i) {
            string a = mito ? "MITO" : "COIN";
            string item = BadgeItem(mito, i);
            bool on = item != null;
            // Coin and mito cells name their count control differently; the same id is used both
            // for visibility and for the count text.
            string count = mito ? "ID_GACHAINVEN_BADGE_ITEMSELL_COUNT" + i
                                : "ID_GACHAINVEN_BADGE_ITEMCOUNT_COIN" + i;
            string[] ids = { "ID_GACHAINVEN_BADGE_ITEMBTN_" + a + i, "ID_GACHAINVEN_BADGE_ITEMSELL_" + a + i,
                             count, "ID_GACHAINVEN_BADGE_ITEMSELLBTN_" + a + i };
            foreach (string c in ids) page.SetVisible(c, on);
            if (!on) { page.SetVisible("ID_GACHAINVEN_BADGE_ITEMIMAGE_" + a + i, false); return; }
            EventUi.Icon(page, "ID_GACHAINVEN_BADGE_ITEMIMAGE_" + a + i, item, true);
            int n = P.Count(item);
            page.SetText(count, EventUi.T("11330", "%d", n));
            // Sell price per badge, with thousands separators; an item with no row shows 0.
            page.SetText("ID_GACHAINVEN_BADGE_ITEMSELL_" + a + i, (EventItems.Row(item)?.Sell ?? 0).ToString("N0"));
            // The sell button stays visible but is disabled when none are held.
            page.SetEnabled("ID_GACHAINVEN_BADGE_ITEMSELLBTN_" + a + i, n > 0);
            HoverName("ID_GACHAINVEN_BADGE_ITEMBTN_" + a + i, item);
        }

        // Asks to sell every held badge of this kind: item name, count and total price.
        static void AskSell(string item) {
            // Ignores empty cells and badges not held, so no popup appears for them.
            if (item == null || P == null || P.Count(item) <= 0) return;
            int n = P.Count(item);
            // Multiplies as long so a large price times a large count cannot overflow int. For
            // example, 1,500,000 × 2,000 = 3,000,000,000.
            long total = (long)(EventItems.Row(item)?.Sell ?? 0) * n;
            UiPopup.Show(EventUi.T("10420", "Enter the quantity you want to sell.") + "\n" +
                         EventItems.Name(item) + " x" + n + "\n" +
                         EventUi.T("10510", "Do you want to sell this item?\nPrice: ") +
                         total.ToString("N0") + " " + EventUi.T("10511", "Mito"),
                b => { if (b == "ID_POPUP_YES") Sell(item, n); },
                "ID_POPUP_YES", "ID_POPUP_NO");
        }

        /// <summary>
        /// Sends the sale to the server. The second delegate runs SellOffline against the current
        /// profile, and the reply callback handles both outcomes.
        /// </summary>
        public static void Sell(string item, int n, Action<bool> done = null) {
            EventNet.Request("gacha.sell", new Dictionary<string, object> { ["item"] = item, ["count"] = n },
                () => SellOffline(P, item, n),
                r => {
                    // On failure the error is shown and done receives false; the badge page is not
                    // refreshed.
                    if (!r.Ok) { UiPopup.Message(r.Error); if (done != null) done(false); return; }
                    EventUi.Sfx("SID_ITEM_SELL");
                    // Refills the badge shelf only if the badge page is still the one showing, so
                    // counts and sell buttons match the new inventory.
                    if (page && pageIndex == 3) FillBadge();
                    if (done != null) done(true);
                });
        }

        // Debits the badges, then credits their total sell price in Mito.
        public static EventReply SellOffline(PlayerProfile p, string item, int n) {
            // Only ids containing "dcbadge" are accepted.
            if (item == null || !item.Contains("dcbadge")) return EventReply.Fail("This item cannot be sold here.");
            // n must be between 1 and the held count; selling 3 with only 2 held fails and changes
            // nothing.
            if (p.Count(item) < n || n <= 0) return EventReply.Fail(EventUi.T("10419", "Registration information is not consistent with item information."));
            long total = (long)(EventItems.Row(item)?.Sell ?? 0) * n;
            // For example, Sell 500 and n 3: three badges are removed, Mito rises by 1,500, and
            // Data["price"] is 1500.
            p.Give(item, -n);
            p.Mito += total;
            return new EventReply { Ok = true, Data = { ["price"] = (double)total } };
        }
        #endregion

        #region Key Parts compound (gacha.compound)
        public static bool IsKeyItem(string id) { return EventItems.Type(id) == "gacha_key"; }

        /// <summary>
        /// Sends the key to the server with CompoundOffline as the offline path; on success it
        /// plays a sound, logs the grants and shows the first granted item.
        /// </summary>
        public static void Compound(string key, Action<bool> done) {
            EventNet.Request("gacha.compound", new Dictionary<string, object> { ["item"] = key },
                () => CompoundOffline(P, key),
                r => {
                    if (!r.Ok) { ChatBox.System(EventUi.T("gacha_compound_failure",
                        "You have failed to combine a Gotcha vehicle due to insufficient parts."));
                        if (done != null) done(false); return; }
                    EventUi.Sfx("SID_ITEM_DROP_GET1");
                    EventNet.Log(r.Grants);
                    // Only the first grant is shown in the popup; a reply with no grants shows a
                    // null item id.
                    var g = r.Grants.FirstOrDefault();
                    EventPopup.Show(g != null ? g.ItemId : null, EventUi.T("11482", "Coin 'Gotcha!'"),
                        EventUi.T("10096", "Obtained %d %s", 1, EventItems.Name(g != null ? g.ItemId : null)));
                    if (done != null) done(true);
                });
        }

        // Consumes the key and one of each of its car's four parts, and grants the key's
        // box (its pool, else the car's box of the key's level).
        public static EventReply CompoundOffline(PlayerProfile p, string key) {
            const string fail = "That isn't a Key Parts item.";
            var kr = EventItems.Row(key);
            // Captures the car name and the single digit after "_k_v". For example,
            // "i_n_hunter_k_v3" gives car "hunter" and level "3".
            var m = Regex.Match(key ?? "", @"^i_n_([a-z]+)_k_v(\d)", RegexOptions.IgnoreCase);
            // The key must have an item row of type gacha_key and also match the id pattern;
            // otherwise nothing is consumed.
            if (kr == null || kr.Type != "gacha_key" || !m.Success) return EventReply.Fail(fail);
            string car = m.Groups[1].Value.ToLowerInvariant();
            // For a non-shadow key such as hunter, these are the shared i_n_comp_A to D parts.
            string[] parts = PartsFor(car);
            // Every requirement is checked before anything is debited, so a missing part leaves
            // the key and all parts untouched.
            if (p.Count(key) <= 0 || parts.Any(x => p.Count(x) <= 0))
                return EventReply.Fail("insufficient parts");
            p.Give(key, -1);
            // Exactly one key and one of each of the four parts are consumed per compound.
            foreach (string x in parts) p.Give(x, -1);
            // The key's own Pool wins when set. Otherwise the box id is built from the match, so
            // "i_n_hunter_k_v3" yields "i_n_hunter_box_v3".
            string pool = !string.IsNullOrEmpty(kr.Pool) ? kr.Pool
                : "i_n_" + m.Groups[1].Value.ToLowerInvariant() + "_box_v" + m.Groups[2].Value;
            var grants = new List<RewardGrant> {
                new RewardGrant { Kind = GrantKind.Item, ItemId = pool, Count = 1 }
            };
            // The same grant list is applied to the profile and returned in the reply, so the
            // success handler shows what was actually given.
            EventNet.Apply(p, grants);
            return new EventReply { Ok = true, Grants = grants };
        }
        #endregion
    }
}
