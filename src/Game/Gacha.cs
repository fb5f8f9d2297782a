using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using DriftCity.Core;
using DriftCity.Net;
using DriftCity.UI;

namespace DriftCity.Game
{
    /// <summary>
    /// The prize machine: up to four selectable machines (Car / Parts, Coin / Mito), cycled by
    /// the type arrows, each drawing from its own prize pool. Buying spends the currency and
    /// plays the capsule animation (`ID_GACHA_SHOP_ANISTART`) before the reward, which shows on
    /// its own dialog. The rewards are simulated locally when offline; the server grants them
    /// otherwise.
    /// </summary>
    public static class Gacha
    {
        public const int ShopDialog = 4560000;
        public const int PopupDialog = 4620000;
        public const int SlotDialog = 4100000;
        public const int ResultDialog = 4110000;

        // A Coin machine's price is its coin figure expressed in Mito.
        public const long MitoPerCoin = 1000;

        // The dialog has seven slots (ID_GACHA_SHOP_ITEM_IMAGE00..06), one page of seven.
        private const int PerPage = 7;

        private static PlayerProfile P => PlayerProfile.Current;

        /// <summary>Click -> capsule animation -> reward popup</summary>
        public static NuiView ShopView => shop;
        public static NuiView PopupView => popup;
        /// <summary>True while a spin is being played - buying is locked until it has finished.</summary>
        public static bool Busy => buying || aniStart >= 0f;
        /// <summary>The last spin's main prize.</summary>
        public static IReadOnlyList<RewardGrant> LastWon => won;
        /// <summary>The machine currently shown.</summary>
        public static int Mode => mode;

        /// <summary>The car series on a clock keyed to the UTC month, cycling the eleven cars
        /// in order, so every player sees the same series.</summary>
        public static int Season => ((DateTime.UtcNow.Year * 12 + DateTime.UtcNow.Month - 1) % 11) + 1;

        /// <summary>The prize pool behind each machine: the Car machines on the current
        /// series, the Parts ones on the fixed series 99; Coin machines use the cash pools,
        /// Mito ones the Mito pools. A missing pool falls back to the item pool.</summary>
        public static string PoolFor(int mode)
        {
            bool coins = mode == 0 || mode == 2;
            string currency = coins ? "cash" : "mito";
            // Season is zero-padded, so series 3 reads "rw_gacha_car_cash_03".
            string pool = mode < 2 ? $"rw_gacha_car_{currency}_{Season:00}" : "rw_gacha_parts_" + currency + "_99";
            if (!EventItems.Pools.Has(pool)) pool = "rw_gacha_item_" + currency + "_99";
            return pool;
        }

        /// <summary>The spin's price in Mito: a Mito machine charges its configured figure,
        /// a Coin machine its coin figure times <see cref="MitoPerCoin"/>.</summary>
        public static long Price(int mode)
        {
            bool coins = mode == 0 || mode == 2;
            int figure = Pvp.Config((mode < 2 ? "Gacha_Price_Car" : "Gacha_Price_Parts") + (coins ? "Cash" : "Mito"), coins ? 100 : 20000);
            if (!coins) return figure;
            // The int figure is widened by the long constant before it multiplies; the default 100
            // coins costs 100,000 Mito.
            return figure * MitoPerCoin;
        }

        /// <summary>How many machines are running: all four, or only the two Car machines
        /// while the Parts machines are closed (PartsGotchaClose).</summary>
        public static int Modes => Pvp.Config("PartsGotchaClose", 1) != 1 ? 4 : 2;

        /// <summary>Spins the machine offline: spends the price, rolls one prize from the
        /// machine's pool and adds the bonus chances.</summary>
        public static EventReply BuyOffline(PlayerProfile p, int mode, System.Random rng)
        {
            // Every refusal comes before the Mito is taken, so a failed spin costs nothing.
            if (mode < 0 || mode >= Modes) return EventReply.Fail("That capsule machine is closed.");
            long price = Price(mode);
            if (p.Mito < price) return EventReply.Fail(EventUi.T("10293", "You do not have enough Mito for this transaction."));
            string pool = PoolFor(mode);
            if (!EventItems.Pools.Has(pool)) return EventReply.Fail("The capsule machine is empty.");
            p.Mito -= price;
            var won = EventItems.Pools.Draw(pool, p.Level, rng).Take(1).ToList(); // the rolled prize
            won.AddRange(Bonus(rng));  // the series' parts and Key V get their own chances
            EventNet.Apply(p, won);
            return new EventReply { Ok = true, Grants = won };
        }

        /// <summary>The chances that ride along with a spin: a part of the current season's
        /// car 1/8 of the time and its Key V 1/40 of the time.</summary>
        public static List<RewardGrant> Bonus(System.Random rng)
        {
            var won = new List<RewardGrant>();
            string car = GachaInven.CarFor(Season);
            if (rng.NextDouble() < 0.125) // a part of the series' car
                won.Add(new RewardGrant { Kind = GrantKind.Item, ItemId = GachaInven.PartsFor(car)[rng.Next(4)], Count = 1 });
            if (rng.NextDouble() < 0.025) // the car's Key V
            {
                // v is 1..4. The two chances roll independently, so one spin can bring both a part
                // and a Key (1 in 320).
                int v = 1 + rng.Next(4);
                string suffix = car == "shadow" ? "05" : car == "hunter" ? "06" : car == "fate" ? "07"
                    : car == "monza" ? "08" : car == "winner" ? "09" : "";
                string cardId = $"i_n_{car}_k_v{v}_{suffix}";
                // For "shadow" with v = 2 the id tried first is "i_n_shadow_k_v2_05"; when that
                // row does not exist, "i_n_shadow_k_v2" is used.
                won.Add(new RewardGrant { Kind = GrantKind.Item, ItemId = EventItems.Row(cardId) != null ? cardId : $"i_n_{car}_k_v{v}", Count = 1 });
            }
            return won;
        }

        // ---------- prize preview ---------------------------------------------

        /// <summary>The last spin's extra awards (part / Key), shown after the main prize.</summary>
        public static IReadOnlyList<RewardGrant> LastExtras => extras;

        /// <summary>Expands a prize pool the way the preview shows it: lottery groups become
        /// their items (one per distinct item), nested groups are followed. Rows without a
        /// chance or of another type are not items.</summary>
        public static List<RewardRow> PoolItems(string pool)
        {
            var items = new List<RewardRow>();
            void Walk(string id, int depth)
            {
                // The depth cap stops group chains that loop back on themselves.
                if (depth > 6) return;
                foreach (var r in EventItems.Pools.Rows(id))
                {
                    if (r.Type.Equals("RewardGroup", StringComparison.OrdinalIgnoreCase)) Walk(r.ItemId, depth + 1);
                    else if (r.Probability > 0 && (r.Type == "NormalItem" || r.Type == "SkidItem")
                             && !items.Exists(x => x.ItemId == r.ItemId))
                        items.Add(r);
                }
            }
            Walk(pool, 0);
            return items;
        }

        // ---------- shop -------

        private static NuiView shop, popup;
        private static int mode = 1;                 // the default machine: Car Mito
        private static int page;                    // which seven of the pool show
        private static List<RewardRow> shown = new List<RewardRow>();
        private static List<RewardGrant> won;
        private static List<RewardGrant> extras = new List<RewardGrant>();
        private static float aniStart = -1f;
        private static bool buying;

        /// <summary>Opens the prize machine.</summary>
        public static void Open()
        {
            var ui = UiManager.Instance;
            var p = PlayerProfile.Current;
            if (!ui || p == null) return;
            // Any shop, popup or inventory still open is closed first so only one set of views and
            // handlers is live.
            CloseShop();
            shop = ui.Open(ShopDialog);
            if (!shop) return;

            // The spin state is reset along with the view, so a new shop never starts busy.
            mode = 1; page = 0; aniStart = -1f; buying = false;
            shop.gameObject.AddComponent<EventAnim>().Tick = ShopTick;

            // The capsule frames and the controls flagged off for this nation are hidden.
            foreach (var v in shop.Controls)
                if ((v.Data.Name ?? "").StartsWith("gacha_0") || NuiControl.Int(v.Data.Nation, "K", 1) == 0)
                    v.gameObject.SetActive(false);
            foreach (var f in Frames()) f.gameObject.SetActive(false);
            foreach (var id in new[] { "ID_GACHA_SHOP_GACHA_BTN", "ID_GACHA_SHOP_GACHA_BTNMITO", "ID_GACHA_SHOP_COIN_BTN",
                         "ID_GACHA_SHOP_MITO_BTN", "ID_GACHA_SHOP_HANCOIN" }) shop.SetVisible(id, false);
            shop.SetVisible("ID_GACHA_SHOP_ANISTART", true);
            shop.SetVisible("ID_GACHA_SHOP_MITO", true);
            shop.SetVisible("ID_GACHA_SHOP_GACHA_COST", true);
            // The money readout and the spin price are moved to the dialog's top level.
            foreach (var id in new[] { "ID_GACHA_SHOP_GACHA_COST", "ID_GACHA_SHOP_MITO" })
            {
                var c = shop.Control(id);
                // The true flag keeps their screen position while they change parent.
                if (c) { c.transform.SetParent(shop.transform, true); c.transform.SetAsLastSibling(); } // above the selector column
            }
            shop.SetVisible("ID_GACHA_SHOP_SELTYPE", true);
            shop.SetVisible("ID_GACHA_SHOP_TYPECOUNT", true);
            shop.SetVisible("ID_GACHA_SHOP_CLOSEPATRS", false);
            shop.SetText("ID_GACHA_SHOP_SELTYPE", EventUi.T("11602", "Gotcha Select"));

            ui.On("ID_GACHA_SHOP_EXIT", _ => { EventUi.Sfx("SID_SYSWIN_DESTROY"); CloseShop(); });
            ui.On("ID_GACHA_SHOP_LEFT_BTN", _ => Page(-1));
            ui.On("ID_GACHA_SHOP_RIGHT_BTN", _ => Page(1));
            // Adding Modes - 1 instead of subtracting 1 keeps the index non-negative: from 0 with
            // four machines it goes to 3.
            ui.On("ID_GACHA_SHOP_TYPESEL_LEFT", _ => SetMode((mode + Modes - 1) % Modes));
            ui.On("ID_GACHA_SHOP_TYPESEL_RIGHT", _ => SetMode((mode + 1) % Modes));
            ui.On("ID_GACHA_SHOP_TAB", _ => SetMode((mode + 1) % Modes));
            foreach (var (buy, m) in new[] { ("ID_GACHA_SHOP_CARCOIN", 0), ("ID_GACHA_SHOP_CARMITO", 1),
                         ("ID_GACHA_SHOP_PARTSCOIN", 2), ("ID_GACHA_SHOP_PARTSMITO", 3) })
                ui.On(buy, _ => { SetMode(m); Buy(); });
            ui.On("ID_GACHA_SHOP_GACHAINVENNEW", _ => GachaInven.Toggle());

            SetMode(1);
            EventUi.Sfx("SID_SYSWIN_CREATE");
        }

        // The capsule animation's frames: the shop's children named "gacha_0..." with a frame number.
        private static IEnumerable<Transform> Frames()
        {
            if (!shop) yield break;
            foreach (var t in shop.GetComponentsInChildren<Transform>(true))
                if (t.name.StartsWith("gacha_0") && t.name.Length >= 10) yield return t;
        }

        /// <summary>Shows machine `m` (0 Car Coin, 1 Car Mito, 2 Parts Coin, 3 Parts Mito).</summary>
        public static void SetMode(int m)
        {
            if (!shop || Busy) return;
            // The clamp covers a request past the machines that are open, such as 2 or 3 while
            // Parts is closed.
            mode = Mathf.Clamp(m, 0, Modes - 1);
            page = 0;
            var cars = new[] { "ID_GACHA_SHOP_CARCOIN", "ID_GACHA_SHOP_CARMITO", "ID_GACHA_SHOP_PARTSCOIN", "ID_GACHA_SHOP_PARTSMITO" };
            var titles = new[] { "ID_GACHA_SHOP_TITLE_CARCOIN", "ID_GACHA_SHOP_TITLE_CARMITO", "ID_GACHA_SHOP_TITLE_PARTSCOIN", "ID_GACHA_SHOP_TITLE_PARTSMITO" };
            for (int i = 0; i < 4; i++) { shop.SetVisible(cars[i], i == mode); shop.SetVisible(titles[i], i == mode); }
            shop.SetVisible("ID_GACHA_SHOP_TAB_COIN", mode == 0 || mode == 2);
            shop.SetVisible("ID_GACHA_SHOP_TAB_MITO", mode == 1 || mode == 3);
            shown = PoolItems(PoolFor(mode));
            shop.SetText("ID_GACHA_SHOP_TYPECOUNT", $"({mode + 1:00} / {Modes:00})");
            Refresh();
        }

        /// <summary>Paging with ID_GACHA_SHOP_LEFT_BTN / RIGHT_BTN, wrapping.</summary>
        private static void Page(int d)
        {
            if (!shop) return;
            // At least one page, so an empty pool still shows "01 / 01"; 15 items make 3 pages.
            int pages = Mathf.Max(1, (shown.Count + PerPage - 1) / PerPage);
            // The second modulo keeps a step left from page 0 in range: with 3 pages it lands on
            // 2.
            page = ((page + d) % pages + pages) % pages;
            EventUi.Sfx("SID_ITEM_CLICK");
            Refresh();
        }

        private static void Refresh()
        {
            if (!shop) return;
            int pages = Mathf.Max(1, (shown.Count + PerPage - 1) / PerPage);
            for (int i = 0; i < PerPage; i++)
            {
                // Slots past the end of the pool are blanked.
                var r = page * PerPage + i < shown.Count ? shown[page * PerPage + i] : null;
                shop.SetText($"ID_GACHA_SHOP_ITEM_NAME{i:00}", r != null ? EventItems.Name(r.ItemId) : "");
                // How many of a regular item the player already holds.
                shop.SetText($"ID_GACHA_SHOP_TAB_OWNCOUNT{i}", r == null ? "" : r.Type == "NormalItem" ? $"( {PlayerProfile.Current.Count(r.ItemId)} )" : "( - )");
                EventUi.Icon(shop, $"ID_GACHA_SHOP_ITEM_IMAGE{i:00}", r != null ? r.ItemId : null, true);
            }
            shop.SetText("ID_GACHA_SHOP_THISPAGE", (page + 1).ToString("00"));
            shop.SetText("ID_GACHA_SHOP_TOTALPAGE", pages.ToString("00"));
            shop.SetText("ID_GACHA_SHOP_MITO", PlayerProfile.Current.Mito.ToString("N0"));
            // A Coin machine shows the coin price and its Mito figure.
            bool coins = mode == 0 || mode == 2;
            // With the default price this reads "100 Coin = 100,000 Mito".
            shop.SetText("ID_GACHA_SHOP_GACHA_COST", coins ? $"{Price(mode) / MitoPerCoin:N0} {EventUi.T("11702", "Coin")} = {Price(mode):N0} Mito" : $"{Price(mode):N0} {EventUi.T("10511", "Mito")}");
        }

        public static void Buy()
        {
            if (!shop || Busy) return;
            var p = PlayerProfile.Current;
            if (p == null) return;
            if (p.Mito < Price(mode)) { UiPopup.Message(EventUi.T("10293", "You do not have enough Mito for this transaction."), null); return; }
            // buying keeps Busy true until the reply; it is cleared on both success and failure.
            buying = true;
            ClosePopup();
            EventUi.Sfx("SID_ITEM_BUY");
            int m = mode;
            // The mode is copied before the request so the reply is tied to the machine that was
            // bought.
            EventNet.Request("gacha.buy", new Dictionary<string, object> { ["mode"] = m },
                () => BuyOffline(P, m, EventNet.Rng),
                r =>
                {
                    buying = false;
                    if (!r.Ok) { UiPopup.Message(r.Error ?? "That didn't work.", null); return; }
                    // The first grant is the rolled prize and the rest are the bonus part and Key,
                    // the same order BuyOffline builds them in.
                    won = r.Grants.Take(1).ToList(); // one rolled prize - the capsule animation
                    extras = r.Grants.Skip(1).ToList();
                    // From here Busy stays true until ShopTick has played the whole capsule
                    // animation.
                    aniStart = 0f;                   // the capsule animation plays from frame 0
                    if (shop) { shop.GetComponent<EventAnim>().Restart(); Refresh(); }
                });
        }

        private static void ShopTick(float t)
        {
            if (!shop) return;
            if (aniStart < 0f) return; // no spin to play
            int f = Mathf.FloorToInt(t * 30f);
            shop.SetVisible("ID_GACHA_SHOP_ANISTART", false);
            // The capsule frames appear one by one at 30 frames per second.
            foreach (var frame in Frames())
                if (int.TryParse(frame.name.Substring(6, 4), out int cf)) frame.gameObject.SetActive(cf <= f);
            // At 30 frames per second, 3.3 s is about frame 99; until then the reward stays
            // hidden.
            if (t < 3.3f) return;
            // Resetting here ends Busy, so the machine can be changed and bought from again.
            aniStart = -1f;
            foreach (var frame in Frames()) frame.gameObject.SetActive(false);
            shop.SetVisible("ID_GACHA_SHOP_ANISTART", true);
            // The slip shows only the main prize; the extras are logged and exposed through
            // LastExtras.
            ShowPopup(won);
            EventNet.Log(won);
            EventNet.Log(extras);
            Refresh();
        }

        // ---------- reward popup -----------

        /// <summary>The reward slip for the first of <paramref name="grants"/>.</summary>
        private static void ShowPopup(List<RewardGrant> grants)
        {
            var ui = UiManager.Instance;
            if (!ui || grants == null) return;
            ClosePopup();
            popup = ui.Open(PopupDialog);
            if (!popup) return;
            var g = grants.FirstOrDefault();
            foreach (var v in popup.Controls) v.gameObject.SetActive(true);
            popup.SetText("ID_GACHA_SHOP_POPUP_ITEMNAME", g != null ? EventItems.Describe(g) : "");
            EventUi.Icon(popup, "ID_GACHA_SHOP_POPUP_ITEMPOS", g != null ? EventItems.Icon(g) : null, true);
            ui.On("ID_GACHA_SHOP_POPUP_OK", _ => ClosePopup());
            ui.On("ID_GACHA_SHOP_POPUP_EXIT", _ => ClosePopup());
            EventUi.Sfx("SID_ITEM_DROP_GET2");
        }

        public static void ClosePopup()
        {
            if (popup && UiManager.Instance) UiManager.Instance.Close(popup);
            popup = null;
        }

        public static void CloseShop()
        {
            ClosePopup();
            GachaInven.Close();
            if (shop && UiManager.Instance) UiManager.Instance.Close(shop);
            // aniStart is reset so a spin cut off by closing the shop does not keep Busy true.
            shop = null; aniStart = -1f;
        }

        // ---------- gacha slot --------
        // The slot window (SlotDialog) and its result window (ResultDialog): a slot ticket
        // spins three reels with the "Play Slot" button; the ticket's grade lights its rank,
        // and the result window shows the won item.
        private static NuiView slot, result;
        private static readonly string[] SymbolNames = { "BOMB", "GOLD", "SILVER", "BRONZE" }; // reel symbols 0-3
        private static int[] symbols = new int[3];      // the spin's outcome (0 BOMB, 1 GOLD, 2 SILVER, 3 BRONZE)
        private static readonly RawImage[,] reelImg = new RawImage[3, 2]; // per reel, the two visible symbols
        private static readonly Vector2[] reelPos = new Vector2[3];       // each reel's still position
        private static string ticket;
        private static Action<bool> slotDone;
        private static int slotExp, slotMito;
        private static List<RewardGrant> slotWon;
        private static bool spinning, spinPending;
        private static float spinEnd;
        public static NuiView SlotView => slot;
        public static NuiView ResultView => result;
        public static bool Spinning => spinning || spinPending;
        public static IReadOnlyList<int> Symbols => symbols;
        /// <summary>The last spin's wins.</summary>
        public static IReadOnlyList<RewardGrant> SlotWon => slotWon;

        /// <summary>The grade of a `gacha_observe_v<grade>` ticket item (1..10; 0 for
        /// anything else).</summary>
        public static int TicketGrade(string item)
        {
            if (item == null || !item.StartsWith("gacha_observe_v", StringComparison.OrdinalIgnoreCase)) return 0;
            // The prefix is 15 characters, so "gacha_observe_v3" gives 3 and "gacha_observe_v11"
            // gives 0.
            return int.TryParse(item.Substring(15), out int g) && g >= 1 && g <= 10 ? g : 0;
        }

        /// <summary>Spins the slot offline with a ticket: the ticket is spent, the three reels
        /// are rolled, one prize is drawn from the grade's pool, the grade pays 100 EXP per
        /// grade, and three equal non-BOMB symbols pay Mito.</summary>
        public static EventReply SpinOffline(PlayerProfile p, string item, System.Random rng)
        {
            int grade = TicketGrade(item);
            if (grade == 0) return EventReply.Fail("That isn't a slot ticket.");
            // The grade is checked before the ticket is taken, so an item that is not a ticket is
            // never spent.
            if (!EventNet.Take(p, item, 1)) return EventReply.Fail("You don't have that ticket.");
            var sym = new[] { rng.Next(4), rng.Next(4), rng.Next(4) }; // 0 BOMB, 1 GOLD, 2 SILVER, 3 BRONZE
            var won = EventItems.Pools.Draw("rw_gacha_ob_v" + grade, p.Level, rng).Take(1).ToList();
            // A grade 3 ticket pays 300 EXP.
            int exp = 100 * grade, mito = SlotMito(sym, grade);
            won.Add(new RewardGrant { Kind = GrantKind.Exp, Count = exp });
            if (mito > 0) won.Add(new RewardGrant { Kind = GrantKind.Mito, Count = mito });
            EventNet.Apply(p, won);
            return new EventReply { Ok = true, Grants = won,
                Data = { ["symbols"] = sym.Select(x => (object)(double)x).ToList(), ["exp"] = (double)exp, ["mito"] = (double)mito } };
        }

        /// <summary>Mito paid by a line of three equal symbols, times the ticket's grade.</summary>
        public static int SlotMito(int[] sym, int grade)
        {
            if (sym[0] != sym[1] || sym[1] != sym[2] || sym[0] == 0) return 0; // BOMB rows give out no coins
            // Three SILVER on a grade 3 ticket pay 5,000 * 3 = 15,000 Mito.
            return new[] { 0, 10000, 5000, 2000 }[sym[0]] * grade; // GOLD 10,000, SILVER 5,000, BRONZE 2,000
        }

        /// <summary>Opens the gacha slot with a ticket: you play it by pressing "Play Slot";
        /// the result window appears when the reels have stopped.</summary>
        public static void OpenSlot(string item, Action<bool> done)
        {
            var ui = UiManager.Instance; var p = PlayerProfile.Current;
            if (!ui || p == null || TicketGrade(item) == 0) { done?.Invoke(false); return; }
            // CloseSlot runs before slotDone is replaced, so a caller still waiting on an earlier
            // slot gets false, never the new caller.
            CloseSlot();
            slot = ui.Open(SlotDialog);
            if (!slot) { done?.Invoke(false); return; }
            ticket = item; slotDone = done; slotWon = null; spinning = spinPending = false;
            FixBackground();
            BuildReels();
            slot.gameObject.AddComponent<EventAnim>().Tick = SlotTick;
            // Only the ticket's own grade is lit.
            for (int g = 1; g <= 10; g++) slot.SetVisible($"ID_GACHA_ITEMRANK{g:00}", g == TicketGrade(item));
            foreach (var c in SymbolNames) for (int f = 1; f <= 5; f++) slot.SetVisible($"ID_GACHA_{c}_FRAME{f}", false);
            for (int f = 1; f <= 4; f++) slot.SetVisible("ID_GACHA_STICK_FRAME" + f, f == 1); // the lever, idle
            for (int l = 1; l <= 5; l++) slot.SetVisible("ID_GACHA_LIGHT" + l, false);
            symbols = new[] { 0, 0, 0 }; slotExp = slotMito = 0;
            // The still start gives every reel a one-entry strip and sets spinEnd to 0 before the
            // first tick.
            StartReels(true);
            ShowAmounts();
            slot.SetVisible("ID_GACHA_GIFTBUTTON", true);
            ui.On("ID_GACHA_GIFTBUTTON", _ => Spin());
            ui.On("ID_GACHA_CLOSE", _ => CloseSlot());
            ui.On("ID_GACHARESULT_CLOSE", _ => CloseSlot());
            EventUi.Sfx("SID_SYSWIN_CREATE");
        }

        // The slot's backdrop is re-pinned behind the window's lights.
        private static void FixBackground()
        {
            Reanchor(slot, "ID_GACHA_BG", "ID_GACHA_LIGHT1", new Vector2(275, 47));
        }
        private static void Reanchor(NuiView v, string id, string sibling, Vector2 h)
        {
            var bg = v ? v.Control(id) : null;
            var before = v ? v.Control(sibling) : null;
            if (!bg || !before) return;
            // false keeps the local layout values, which are set right after.
            var rt = (RectTransform)bg.transform; rt.SetParent(before.transform.parent, false);
            var up = new Vector2(0, 1); rt.anchorMax = up; rt.anchorMin = up;
            // The sheet measures y downward from the top, hence the negated y: (275, 47) becomes
            // (275, -47).
            rt.anchoredPosition = new Vector2(h.x, -h.y); // the sheet's top-left pivot
            rt.SetAsFirstSibling(); // drawn behind its siblings
        }

        // ---- the symbol reels ----------------------------------------------
        // Each reel is a clipped lane at its panel's position (ID_GACHA_<COLOR>_FRAME1),
        // holding the two symbols that show in it.
        private static void BuildReels()
        {
            var names = new[] { "ID_GACHA_GOLD_FRAME1", "ID_GACHA_SILVER_FRAME1", "ID_GACHA_BRONZE_FRAME1" };
            for (int r = 0; r < 3; r++)
            {
                var host = slot.Control(names[r]);
                if (!host) continue;
                var rt = (RectTransform)host.transform;
                reelPos[r] = new Vector2(rt.anchoredPosition.x, rt.anchoredPosition.y);
                // the lane's box: a clipped window over the symbols, slightly shorter than a stamp
                var port = NuiView.NewRect("reel " + r, rt.parent);
                // The lane sits 5 units lower than the panel; SetSymbol adds those 5 back, so an
                // unscrolled symbol lines up with the panel.
                port.anchoredPosition = reelPos[r] + new Vector2(0, -5);
                // The lane is 157 tall against a 167 stamp, and the mask clips what scrolls past
                // its edges.
                port.sizeDelta = new Vector2(STAMP_W, 157f);
                port.gameObject.AddComponent<RectMask2D>();
                for (int i = 0; i < 2; i++)
                {
                    var box = NuiView.NewRect("symbol " + i, port);
                    box.sizeDelta = new Vector2(STAMP_W, STAMP_H);
                    var img = box.gameObject.AddComponent<RawImage>();
                    // The symbols do not take clicks, so the controls under them still get them.
                    img.raycastTarget = false;
                    reelImg[r, i] = img;
                }
            }
        }

        // A symbol stamp's size; its five frames are the ID_GACHA_<SYMBOL>_FRAME1..5 images.
        private const float STAMP_W = 120f, STAMP_H = 167f;

        private static void SetSymbol(RawImage ri, int sym, int frame, float yOffset)
        {
            if (!ri) return;
            // sym & 3 and the clamp keep the control id within the four symbols and frames 1..5.
            var src = MissionUi.Image(slot, $"ID_GACHA_{SymbolNames[sym & 3]}_FRAME{Mathf.Clamp(frame, 1, 5)}");
            // A missing source image hides the stamp instead of showing a stale texture.
            ri.enabled = src && src.texture;
            if (!ri.enabled) return;
            ri.texture = src.texture;
            ri.uvRect = src.uvRect;
            ((RectTransform)ri.transform).anchoredPosition = new Vector2(0, 5 - yOffset);
        }

        // The reels' scroll strips: each entry is a symbol with its start time and duration;
        // durations are shorter in the middle of the strip and longer at its ends, the decided
        // symbol comes last, and each reel runs one symbol longer than the one before it.
        private static readonly List<(float t0, float dur, int sym)>[] strips = { new(), new(), new() };

        private static void StartReels(bool still)
        {
            var rng = new System.Random();
            for (int r = 0; r < 3; r++)
            {
                var strip = strips[r]; strip.Clear();
                // Reels get 20, 21 and 22 entries, so they stop left to right and strips[2] always
                // ends last.
                int n = 20 + r; // the decided symbol comes last
                float t0 = 1.1f; // the reels start after the lever has been pulled
                for (int i = 0; i < n; i++)
                {
                    // Only the last entry is the decided symbol; the local Random just fills the
                    // spin with show symbols.
                    int s = i == n - 1 ? symbols[r] : rng.Next(4);
                    // For n = 20, i = 1 gives 0.3 * (1 - sin(pi/20)) ~ 0.25 s; near i = 10 the
                    // sine is close to 1 and the 0.1 s floor applies.
                    float dur = i == 0 ? 0.1f : Mathf.Max(0.1f, 0.3f * (1f - Mathf.Sin(i * Mathf.PI / n))); // 0.1..0.3
                    strip.Add((t0, dur, s)); t0 += dur;
                }
                // A still start keeps one entry per reel, so strips[r][^1] always exists in
                // SlotTick.
                if (still) { strip.Clear(); strip.Add((0, 0, symbols[r])); }
            }
            // The 0.12 * 2 = 0.24 s is the four 0.06 s stop frames in SlotTick, after the same 0.2
            // s pause, so spinEnd falls just after frame 5. A still start ends at 0.
            spinEnd = still ? 0f : strips[2][^1].t0 + strips[2][^1].dur + 0.2f + 0.12f * 2; // the stop frames play, then the spin ends
        }

        /// <summary>Pulls the lever: spends the ticket and lets the reels turn.</summary>
        public static void Spin()
        {
            if (!slot || Spinning) return;
            // spinPending makes Spinning true while the request is out, so repeated lever presses
            // are ignored.
            spinPending = true;
            slot.SetVisible("ID_GACHA_GIFTBUTTON", false);
            CloseResult();
            string item = ticket;
            EventNet.Request("gacha.slot", new Dictionary<string, object> { ["item"] = item },
                () => SpinOffline(P, item, EventNet.Rng),
                r =>
                {
                    spinPending = false;
                    // After a failed spin the button comes back only while the ticket is still
                    // held.
                    if (!r.Ok) { UiPopup.Message(r.Error ?? "That didn't work.", null); if (slot) slot.SetVisible("ID_GACHA_GIFTBUTTON", PlayerProfile.Current.Count(ticket) > 0); return; }
                    var sym = MiniJson.L(r.Data, "symbols");
                    // The & 3 keeps each symbol a valid reel index; a missing or short list leaves
                    // the reel on BOMB (0).
                    for (int i = 0; i < 3; i++) symbols[i] = sym != null && i < sym.Count ? Convert.ToInt32(sym[i]) & 3 : 0;
                    slotExp = MiniJson.I(r.Data, "exp", 0); slotMito = MiniJson.I(r.Data, "mito", 0);
                    slotWon = r.Grants;
                    spinning = true;
                    StartReels(still: false);
                    if (slot) slot.GetComponent<EventAnim>().Restart();
                    // Once a spin is accepted the caller hears true and slotDone is cleared, so
                    // closing afterwards does not also report false.
                    slotDone?.Invoke(true); slotDone = null;
                });
        }

        private static void ShowAmounts()
        {
            if (!slot) return;
            slot.SetText("ID_GACHA_EXP", "+" + slotExp.ToString("000"));
            slot.SetText("ID_GACHA_MITO", slotMito.ToString("N0"));
        }

        private static void SlotTick(float t)
        {
            if (!slot) return;
            if (!spinning) // outcome shown still
            {
                // Between spins each reel shows its outcome on frame 1 with the second image
                // hidden.
                for (int r = 0; r < 3; r++) { SetSymbol(reelImg[r, 0], symbols[r], 1, 0); if (reelImg[r, 1]) reelImg[r, 1].enabled = false; }
                return;
            }
            // the lever's frames while it is pulled
            int frame = t < 0.5f ? 1 : t < 0.55f ? 2 : t < 0.65f ? 3 : t < 0.95f ? 4 : t < 1.05f ? 3 : t < 1.1f ? 2 : 1;
            for (int f = 1; f <= 4; f++) slot.SetVisible("ID_GACHA_STICK_FRAME" + f, f == frame);
            // the lamps blink while the reels turn
            bool blink = t % 1f < 0.5f && Mathf.FloorToInt(t * 10f) % 2 == 0;
            for (int l = 1; l <= 5; l++) slot.SetVisible("ID_GACHA_LIGHT" + l, blink);

            // Each reel scrolls its own strip. When the strip ends, the reel holds its last
            // symbol; once the last reel has stopped, the stop frames 2..5 play in turn.
            float end = strips[2][^1].t0 + strips[2][^1].dur;
            for (int r = 0; r < 3; r++)
            {
                var strip = strips[r]; var last = strips[r][^1];
                float finish = last.t0 + last.dur;
                if (t >= finish)
                {
                    // Stop frames run only after the last reel ends plus 0.2 s, at 0.06 s each: st
                    // 0.00 gives frame 2, st 0.13 frame 4, and from st 0.24 the reel is back on
                    // frame 1. Earlier reels hold frame 1 while they wait.
                    int stop = t - (end + 0.2f) is var st && st >= 0 && st < 0.24f ? 2 + Mathf.FloorToInt(st / 0.06f) : 1;
                    SetSymbol(reelImg[r, 0], last.sym, stop, 0);
                    if (reelImg[r, 1]) reelImg[r, 1].enabled = false;
                }
                else if (t < strip[0].t0)
                {
                    SetSymbol(reelImg[r, 0], strip[0].sym, 1, 0);
                    if (reelImg[r, 1]) reelImg[r, 1].enabled = false;
                }
                else
                {
                    int i = strip.FindLastIndex(e => e.t0 <= t);
                    var (it0, idur, sym) = strip[i];
                    // The symbol enters at -120 when its entry starts, sits at 0 when its own
                    // duration is up and keeps sliding to +120 over a second duration. With dur
                    // 0.2, at it0 + 0.1 pos is -60.
                    float pos = -120f + 240f * (t - it0) / (2 * idur);
                    SetSymbol(reelImg[r, 0], sym, 1, pos);
                    if (i > 0)
                    {
                        var (pt0, pdur, psym) = strip[i - 1];
                        float ppos = -120f + 240f * (t - pt0) / (2 * pdur);
                        // The previous symbol keeps sliding out until it passes the stamp height;
                        // only then is the second image hidden.
                        if (ppos < STAMP_H) SetSymbol(reelImg[r, 1], psym, 1, ppos);
                        else if (reelImg[r, 1]) reelImg[r, 1].enabled = false;
                    }
                }
            }

            // The spin ends, the amounts are shown, the result window opens.
            if (t >= spinEnd)
            {
                spinning = false;
                for (int l = 1; l <= 5; l++) slot.SetVisible("ID_GACHA_LIGHT" + l, false);
                ShowAmounts();
                // Only the first Item grant goes on the result window; with none, the bust text
                // and the placeholder stamp show.
                ShowResult(slotWon?.FirstOrDefault(x => x.Kind == GrantKind.Item));
                EventNet.Log(slotWon ?? new List<RewardGrant>());
                if (slot) slot.SetVisible("ID_GACHA_GIFTBUTTON", PlayerProfile.Current.Count(ticket) > 0); // another spin if tickets remain
            }
        }
        
        private static void ShowResult(RewardGrant g)
        {
            var ui = UiManager.Instance;
            if (!ui) return;
            CloseResult();
            result = ui.Open(ResultDialog);
            if (!result) return;
            // The result's backdrop is re-pinned behind the item position.
            Reanchor(result, "ID_GACHARESULT_BG", "ID_GACHARESULT_ITEMPOS", new Vector2(305, 523));
            result.SetText("ID_GACHARESULT_ITEMNAME", g != null ? EventItems.Describe(g) : EventItems.Describe(new RewardGrant { Kind = GrantKind.Bust }));
            EventUi.Icon(result, "ID_GACHARESULT_ITEMPOS", g != null ? EventItems.Icon(g) : "lotto_00001", true); // the lottery placeholder stamp if no item was won
            EventUi.Sfx("SID_ITEM_DROP_GET2");
        }
        private static void CloseResult()
        {
            if (result && UiManager.Instance) UiManager.Instance.Close(result);
            result = null;
        }
        
        public static void CloseSlot()
        {
            CloseResult();
            if (slot && UiManager.Instance) UiManager.Instance.Close(slot);
            slot = null; spinning = spinPending = false;
            // The callback is cleared before it is called, so a CloseSlot reached from inside it
            // cannot call it twice.
            if (slotDone != null) { var d = slotDone; slotDone = null; d(false); }
        }
    }
}
