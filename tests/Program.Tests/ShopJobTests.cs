/*
 * Exercises the shop and item jobs end to end: custom shop checkout and wish list, aero kits,
 * dealer tabs, garage tuning and paint, inventory selling and expiry sweeps, quick slots,
 * manufacturing, the offline auction, rentals and Mittron fuel. The constructor sets up a car with
 * all four stats at 10, the global text and a current profile with 10000 Mito and one car. Tests
 * that call EnterCity or EnterLot replace that profile, and their asserts start from 50000 Mito
 * instead. Tests drive the UI with Commands scripts or clicks on views found by id, then read
 * results from the profile, the static services or the captured screen text. Dispose aborts the
 * custom shop and resets the fuel tank before the base cleanup, so that static state does not
 * carry into the next test.
 */
using System;
using System.Linq;
using DriftCity.Game;
using DriftCity.UI;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.StandIn;
using Xunit;
using static Program.Tests.TestFiles;

namespace Program.Tests
{
    /// <summary>Shop jobs: custom shop checkout, paint and aero, inventory, quick slots, licences and crafting, auction.</summary>
    public class ShopJobTests : GameTest
    {
        public ShopJobTests()
        {
            // A chained assignment, evaluated right to left, sets all four stats to 10 before
            // UseCars takes the car.
            TestCar.Accel = TestCar.Speed = TestCar.Crash = TestCar.Boost = 10;
            UseCars(TestCar);
            // Item names are looked up among the manufacturing recipes too.
            Write("init\\alchemy_skillbook.xlt", TestFiles.Xlt("h"));
            GlobalText();
            // Tests that only call Install keep this profile, so 10000 is their starting balance;
            // for example, a sale worth 32000 is checked as 42000.
            PlayerProfile.Current = new PlayerProfile { Name = "Tester", Level = 30, Mito = 10000 };
            PlayerProfile.Current.Cars.Add(new OwnedCar { VehicleIndex = 1 });
        }

        public override void Dispose()
        {
            CustomShop.Abort();
            MittronFuel.Reset();
            base.Dispose();
        }

        private const string Popup = "ID_POPUP_TEXT ID_POPUP_OK ID_POPUP_YES ID_POPUP_NO ID_POPUP_SELL ID_POPUP_DELETE ID_POPUP_CANCEL";

        /// <summary>
        /// The predicate uses UnityEngine.Object's bool conversion, so destroyed views are skipped
        /// and the last live one in OpenViews is returned.
        /// </summary>
        private static NuiView Top() => UiManager.Instance.OpenViews.Last(v => v);

        private const string PartHeader = "UniqueId\tItemName\tMarketName\tCategory\tSupport\tMito Price\tPeriod 7D\tMito Price7D\tPeriod 30D\tMito Price30D";

        /// <summary>
        /// Milliseconds in a day, 24 × 60 × 60 × 1000; ItemUse.Now is offset in the same unit, so
        /// Now - 8 * Day is eight days back.
        /// </summary>
        private const long Day = 86_400_000L;

        /// <summary>
        /// The stand-in install with one recipe of its own, for chances the install's recipes don't
        /// have, and a driver who has learned it (sb_1) and holds `dust` mitron dust and one kit:
        /// 3 dust and the kit make two i_n_00003 `chance` times in 100, for 40 exp, or 10 on a failure.
        /// </summary>
        private PlayerProfile Workshop(string chance, int dust)
        {
            // An alchemy_skillbook row read by position: id, level, group, name, one input pair,
            // the kit, the result and its count, then chance and the two exps.
            var row = Enumerable.Repeat("", 29).ToArray();
            (row[1], row[2], row[3], row[4], row[6], row[7], row[12], row[14], row[15]) =
                ("sb_1", "1", "low", "Enhancer book", "mitrondust_N", "3", "user_create_kit1", "i_n_00003", "2");
            (row[25], row[26], row[27]) = (chance, "40", "10");
            // Install runs first, so writing the row afterwards makes it the last write to
            // alchemy_skillbook.xlt, after CopyStandInInstall's copy.
            Install();
            Write("init\\alchemy_skillbook.xlt", TestFiles.Xlt("h", string.Join("\t", row)));
            var p = PlayerProfile.Current;
            // The profile learns sb_1, the row's id, and the dust count is the caller's;
            // Workshop("0", 3) gives exactly one try's input.
            p.SkillBooks.Add("sb_1");
            p.Give("mitrondust_N", dust);
            p.Give("user_create_kit1", 1);
            return p;
        }

        /// <summary>Mounts this test's copy of the stand-in install and starts the UI.</summary>
        private void Install()
        {
            // The copy comes before Mount, and Ensure comes after it, so the UI starts on this
            // test's mounted files.
            CopyStandInInstall();
            Mount();
            UiManager.Ensure();
        }

        [Fact]
        public void CustomShopRentsATriedPartForThePeriodPickedAtCheckout()
        {
            // The profile sets no Mito, yet the checkout assert below starts from 50000.
            var flow = EnterCity(new PlayerProfile { Name = "Tester", Cars = { new OwnedCar { VehicleIndex = 1 } } });
            var p = PlayerProfile.Current;

            // The shop list's custom shop row, its spoilers; row 0 is the bare wing slot, a click on
            // the part tries it on.
            Commands("key P", "click Button Open#6", "click ID_VSHOP_TAB_TUNNING_SPOILER", "click ID_VSHOP_PRODUCTLIST_FOCUS_LIST1");
            var list = UiManager.Instance.Find(2470000);
            Assert.Equal("Trying on", TextOf(list, "ID_VSHOP_PRODUCTLIST_PRICE_LIST1"));
            // The period button sets the total shown as 900 Mito; after the buy the test expects
            // exactly that taken from 50000 and 30 days left on part 81001.
            Commands("click ID_VSHOP_CENTER_BUY", "click ID_VSHOP_BUYWISHLIST_BTN_PERIOD1ST_2ND");
            Assert.Equal("900 Mito", TextOf(2620000, "ID_VSHOP_BUYWISHLIST_TOTAL_MITO"));
            Commands("click ID_VSHOP_BUYWISHLIST_BUY");

            Assert.Equal(50000 - 900, p.Mito);
            Assert.Equal((81001, 30), (p.Car.Wing, ShopPeriods.DaysLeft(p.Car, 81001, ItemUse.Now)));
            Assert.Equal("Sport Wing (30 D)", ShopLog.Current.Entries.Last().Item);
            // The same list row turns from "Trying on" to "Fitted (30 D)"; the bool conversion
            // then checks the player's car object still exists.
            Assert.Equal("Fitted (30 D)", TextOf(list, "ID_VSHOP_PRODUCTLIST_PRICE_LIST1"));
            Assert.True(flow.PlayerCar);
        }

        [Fact]
        public void FittedAeroKitOffersTheAeroSetWhichSpendsItsWholeBudget()
        {
            // The Box One takes the set (vehiclelist.xlt's AeroSet); its aero kit is in the garage.
            EnterCity(new PlayerProfile { Name = "Tester", Cars = { new OwnedCar { VehicleIndex = 1, Parts = { 81003 } } } });
            var owned = PlayerProfile.Current.Car;

            // The custom shop opens on its aero kits: a click on the owned kit fits it.
            Commands("key P", "click Button Open#6", "click ID_VSHOP_PRODUCTLIST_FOCUS_LIST1");
            var view = AeroSet.View;
            // Three presses on each of two options spend six points, and FREE_POINT reading 0
            // shows that is the whole budget; AeroPoints then reads {3, 3, 0, 0}.
            for (int i = 0; i < 3; i++) { view.Click("ID_AEROSET_OPTION1_UP"); view.Click("ID_AEROSET_OPTION2_UP"); }
            Assert.Equal("0", TextOf(view, "ID_AEROSET_FREE_POINT"));
            view.Click("ID_AEROSET_OK");
            // The set is expected only after YES on the confirm popup; afterwards AeroSet.View
            // must convert to false, the view being gone.
            Top().Click("ID_POPUP_YES");

            Assert.Equal(81003, owned.Aero);
            Assert.Equal(new[] { 3, 3, 0, 0 }, owned.AeroPoints);
            Assert.Equal((3, 3, 0, 0), AeroSet.Bonus(owned));
            Assert.False(AeroSet.View);
            // The shop's car points take them into the player's column and the totals.
            Commands("click ID_VSHOP_TAB_TUNNING_SPOILER");
            // The speed row shows a total of 48, with 3 in the player's column, the same 3 that
            // heads AeroSet.Bonus.
            Assert.Equal(("48", "3"), (TextOf(2610000, "ID_VSHOP_CARPOINT_SPD_TOTAL"), TextOf(2610000, "ID_VSHOP_CARPOINT_SPD_USER")));
        }

        [Fact]
        public void PartSoldFromTheInventoryBagPaysItsGradePrice()
        {
            Install();
            var p = PlayerProfile.Current;
            // A grade-1 engine part; selling it is expected to add 32000 to the 10000 start, shown
            // in the bag as "42,000".
            p.PerfParts.Add(new PerfPart { Uid = 1, Type = 0, Grade = 1, Item = "p_engine_b" });

            InventoryWindow.Open();
            var slot = InventoryWindow.Bag.Control("ID_MYINVEN_SLOT_1");
            // A right click on the bag slot starts the sale; Sell and then Yes are clicked on the
            // newest live view each time.
            Assert.True(EventSystem.StandInClick(slot.gameObject, PointerEventData.InputButton.Right));
            Top().Click("ID_POPUP_SELL");
            Top().Click("ID_POPUP_YES");

            Assert.Empty(p.PerfParts);
            Assert.Equal(10000 + 32000, p.Mito);
            Assert.Equal("42,000", TextOf(InventoryWindow.Bag, "ID_MYINVEN_MITO"));
        }

        [Fact]
        public void DigitKeyFiresTheDrinkOnItsQuickSlotOncePerCooldown()
        {
            Install();
            UiManager.Instance.Open(320000);
            // The city session that is up while driving, and the quick slot service the engine starts.
            typeof(CitySession).GetProperty("Current").SetValue(null, new GameObject("City").AddComponent<CitySession>());
            // Tick is found with the Any binding flags and hooked onto the static
            // Canvas.willRenderCanvases event, so it runs whenever canvases render during
            // Engine.Step; the finally block unhooks it.
            var tick = (Canvas.WillRenderCanvases)Delegate.CreateDelegate(typeof(Canvas.WillRenderCanvases), typeof(QuickSlots).GetMethod("Tick", Any));
            Canvas.willRenderCanvases += tick;
            var p = PlayerProfile.Current;
            p.Items.Add(new StackItem { Id = "i_d_drk_01", Count = 2 });
            try
            {
                Assert.True(QuickSlots.Assign(0, ItemCatalog.Bag(p).Single()));
                Engine.Step(2);
                Assert.True(QuickSlots.Tiles);

                // Two taps three steps apart leave the stack of 2 at 1, so the second tap falls
                // inside the cooldown, while the first still grants the exp buff.
                InputSystem.StandInTap(Key.Digit1);
                Engine.Step(3);
                InputSystem.StandInTap(Key.Digit1);
                Engine.Step(3);

                Assert.Equal(1, p.Count("i_d_drk_01"));
                Assert.True(ItemUse.HasBuff(p, "exp"));
            }
            finally
            {
                Canvas.willRenderCanvases -= tick;
            }
        }

        [Fact]
        public void ManufacturingALearnedRecipeTurnsMaterialsAndKitIntoItsResult()
        {
            Install();
            var p = PlayerProfile.Current;
            p.SkillBooks.Add("sb_roof");
            p.Give("mitrondust_N", 2);
            p.Give("user_create_kit1", 1);

            WorkshopMenus.Manufacturing();
            // Level 1's row, by name: Auto Quick, Battle booster, Drink brewing, Option part, Roof box.
            Assert.True(EventSystem.StandInClick(GameObject.Find("recipe 0 4")));
            UiManager.Instance.Find(4930000).Click("ID_MAKEDETAIL_MAKE");

            // From 2 dust and 1 kit the make leaves (1, 0, 1): one dust and the kit spent, one
            // roof box made, and 40 craft exp.
            Assert.Equal((1, 0, 1), (p.Count("mitrondust_N"), p.Count("user_create_kit1"), p.Count("i_n_roof_jackbox")));
            Assert.Equal(40, p.CraftExp);
            Assert.True(UiManager.Instance.Find(4940000).Control("ID_MAKEDETAIL_CREATE_SUCCESS").gameObject.activeSelf);
        }

        [Fact]
        public void OfflineAuctionHouseSellsASimulatedListingToThePlayer()
        {
            EnterLot(new PlayerProfile { Name = "Tester", Mito = 5_000_000, Cars = { new OwnedCar { VehicleIndex = 1 } } });
            // Seeding Unity's random makes the simulated listings the same on every run, which the
            // count of 13 and the first listing's goods rely on.
            UnityEngine.Random.InitState(7);
            var p = PlayerProfile.Current;

            // The shop list's Auction House row.
            Commands("key P", "click Button Open#5");
            Assert.Equal(13, AuctionHouse.Shown.Count);
            var listing = AuctionHouse.Shown[0];
            Assert.True(EventSystem.StandInClick(GameObject.Find("row0")));
            AuctionHouse.View.Click("ID_AUCTION_BUTTON_BUY");
            Top().Click("ID_POPUP_YES");

            Assert.Equal(5_000_000 - listing.Price, p.Mito);
            // The bought listing leaves the shown list, and its whole stack lands in the bag; the
            // simulated sellers still hold 36 open listings afterwards.
            Assert.DoesNotContain(AuctionHouse.Shown, l => l.Id == listing.Id);
            // With this seed the first listing is a stack of seed parts.
            Assert.Equal(listing.Goods.Count, p.Count(listing.Goods.Id));
            // The simulated sellers keep 36 listings on the market.
            Assert.Equal(36, AuctionMarket.Offline.Load().Listings.Count(l => l.Npc && l.Status == "open"));
        }

        [Fact]
        public void RentedPartRenewsFromItsDeadlineAndLeavesTheCarWhenItLapses()
        {
            CopyStandInInstall();
            Mount();
            var p = PlayerProfile.Current;
            var owned = p.Car;

            // Two 7-day rentals of 81001 at 300 Mito each: 10000 − 600 and 14 days left, so the
            // second adds its 7 days to the first deadline.
            ShopPeriods.Buy(0, PartsCatalog.Get(81001), 7, null);
            ShopPeriods.Buy(0, PartsCatalog.Get(81001), 7, null);
            Assert.Equal(10000 - 600, p.Mito);
            Assert.Equal(14, ShopPeriods.DaysLeft(owned, 81001, ItemUse.Now));

            // A second rental whose deadline has passed, fitted in the wing slot.
            ShopPeriods.Grant(owned, PartsCatalog.Get(81002), 7, ItemUse.Now - 8 * Day);
            ShopPeriods.Check(true);

            Assert.Equal(new[] { 81001 }, owned.Parts);
            Assert.Equal(new[] { 81001 }, owned.TimedParts);
            Assert.Equal(-1, owned.Wing);
        }

        [Fact]
        public void OpeningTheInventorySweepsExpiredItemsAndFreesTheirCarSlots()
        {
            Install();
            var p = PlayerProfile.Current;
            // One second in the past, so both Until values below have already lapsed when the
            // window opens.
            long past = ItemUse.Now - 1000;
            p.PerfParts.Add(new PerfPart { Uid = 1, Type = 0, Grade = 0, Until = past });
            p.PerfParts.Add(new PerfPart { Uid = 2, Type = 1, Grade = 0 });
            p.Car.PerfSlots[0] = 1;
            p.Car.PerfSlots[1] = 2;
            p.Items.Add(new StackItem { Id = "i_d_drk_01", Count = 3, Until = past });
            p.Items.Add(new StackItem { Id = "i_d_drk_02", Count = 1 });

            InventoryWindow.Open();

            Assert.Equal(new[] { 2 }, p.PerfParts.Select(x => x.Uid));
            // Only slot 0 held the expired part (uid 1), so it becomes -1; slot 1 keeps uid 2, and
            // the last two stay -1.
            Assert.Equal(new[] { -1, 2, -1, -1 }, p.Car.PerfSlots);
            Assert.Equal(new[] { "i_d_drk_02" }, p.Items.Select(x => x.Id));
        }

        [Fact]
        public void FailedManufacturingUsesUpMaterialsAndKitForTheFailureExp()
        {
            // Chance "0" means the make succeeds 0 times in 100, and 3 dust is exactly one try's
            // input.
            var p = Workshop("0", 3);

            WorkshopMenus.Manufacturing();
            EventSystem.StandInClick(GameObject.Find("recipe 0 0"));
            var detail = UiManager.Instance.Find(4930000);
            detail.Click("ID_MAKEDETAIL_MAKE");
            // A second try, with nothing left to make it from, is refused.
            detail.Click("ID_MAKEDETAIL_MAKE");

            // The failed make still uses all three dust and the kit, makes nothing and credits the
            // 10 failure exp; the make button then stays disabled.
            Assert.Equal((0, 0, 0), (p.Count("mitrondust_N"), p.Count("user_create_kit1"), p.Count("i_n_00003")));
            Assert.Equal(10, p.CraftExp);
            Assert.True(UiManager.Instance.Find(4940000).Control("ID_MAKEDETAIL_CREATE_FAIL").gameObject.activeSelf);
            Assert.False(detail.Control("ID_MAKEDETAIL_MAKE").Interactable);
        }

        [Fact]
        public void OfflineListingPaysItsFeeAndCancellingGivesBackOnlyTheGoods()
        {
            Install();
            var p = PlayerProfile.Current;
            p.Give("mitrondust_N", 5);
            string error = "";
            var stack = ItemCatalog.Bag(p).Single();

            // Listing 3 of the 5 dust at 1999 takes the 3 at once and charges 199 Mito, leaving
            // (2, 9801); on success the callback sets error to null.
            AuctionMarket.Register(stack, -1, 3, 1999, (ok, e) => error = e);
            Assert.Null(error);
            Assert.Equal((2, 10000 - 199), (p.Count("mitrondust_N"), p.Mito));
            AuctionListing mine = null;
            AuctionMarket.Mine(rows => mine = rows.Single());
            Assert.Equal(("open", 3), (mine.Status, mine.Count));

            // Cancelling brings the dust back to 5, but Mito stays at 9801, so the fee is kept; a
            // later Buy on the cancelled listing is answered with the sold message.
            AuctionMarket.Cancel(mine, (ok, e) => error = e);

            Assert.Equal((5, 10000 - 199), (p.Count("mitrondust_N"), p.Mito));
            AuctionMarket.Buy(mine, (ok, e) => error = e);
            Assert.Equal("This item has already been sold.", error);
        }
    
        [Fact]
        public void DiscardKeepsPaidTimedItemsAndDropsOnlyTheCountAsked()
        {
            Install();
            var p = PlayerProfile.Current;
            // A timed drink with a day still left; Discard refuses it and reports false through
            // the callback.
            p.Items.Add(new StackItem { Id = "i_d_drk_01", Count = 1, Until = ItemUse.Now + Day });
            p.Items.Add(new StackItem { Id = "mitrondust_N", Count = 3 });
            var bag = ItemCatalog.Bag(p);
            bool? dropped = null;

            ItemUse.Discard(bag[0], 1, ok => dropped = ok);
            Assert.False(dropped);
            // Dropping 2 of the 3 dust leaves 1, so only the count asked for is removed.
            ItemUse.Discard(bag[1], 2, ok => dropped = ok);

            Assert.True(dropped);
            Assert.Equal((1, 1), (p.Count("i_d_drk_01"), p.Count("mitrondust_N")));
        }

        [Fact]
        public void QuickSlotsTakeOnlyQuickItemsAndOnlyTheSlotsUnlocked()
        {
            Install();
            var p = PlayerProfile.Current;
            p.Give("i_d_drk_01", 1);
            p.Give("mitrondust_N", 1);
            var drink = ItemCatalog.Find(p, "s:i_d_drk_01");

            // Dust is refused even in slot 0. The drink is refused in slot 2 until ExtensionItem
            // is held, and slot 3 stays refused after that.
            Assert.False(QuickSlots.Assign(0, ItemCatalog.Find(p, "s:mitrondust_N")));
            Assert.False(QuickSlots.Assign(2, drink));
            p.Give(QuickSlots.ExtensionItem, 1);
            Assert.True(QuickSlots.Assign(2, drink));
            Assert.False(QuickSlots.Assign(3, drink));

            // Get returns each slot's bag key, "s:" plus the item id, or null for an empty slot.
            Assert.Equal(new[] { null, null, "s:i_d_drk_01", null }, Enumerable.Range(0, 4).Select(QuickSlots.Get));
        }
    
        [Fact]
        public void SpecialDrinkSetsTheMitaEffectAndIsRefusedWhileTheEffectIsTooStrong()
        {
            Mount();
            var p = PlayerProfile.Current;
            p.Give("i_n_buff", 2);
            var drink = ItemCatalog.Find(p, "s:i_n_buff");
            bool? drunk = null;

            // The first bottle is accepted, sets MitaDrink.Value to 150 and leaves 1 of the 2.
            ItemUse.Use(drink, true, ok => drunk = ok);
            Assert.True(drunk);
            Assert.Equal((150, 1), (MitaDrink.Value, p.Count("i_n_buff")));

            // A third Mita bottle's 250 on top.
            var records = MissionRecords.Current;
            // With MitaValue at 250 the second use is refused: the value stays 250 and the bottle
            // count stays 1.
            records.MitaValue = 250;
            ItemUse.Use(drink, true, ok => drunk = ok);

            Assert.False(drunk);
            Assert.Equal((250, 1), (MitaDrink.Value, p.Count("i_n_buff")));
        }
        /// <summary>
        /// One car per vehicle index given; no Mito or level is set, so the asserts rely on the
        /// entered profile's balance of 50000.
        /// </summary>
        private static PlayerProfile Driver(params int[] cars) =>
            new PlayerProfile { Name = "Tester", Cars = cars.Select(c => new OwnedCar { VehicleIndex = c }).ToList() };

        /// <summary>
        /// The UiName of each car the dealer lists, in order, so tab filters can be compared as
        /// arrays.
        /// </summary>
        private static string[] Strip() => AdvancedDealer.Entries.Select(e => e.Info.UiName).ToArray();

        [Fact]
        public void DealerTagsAndRewardTabFollowTheVehicleListUnderItsHeaderRow()
        {
            EnterLot(Driver(1));

            // vehicledisplay.xlt marks the Box Three new; vehiclelist.xlt makes the Box Four a reward car,
            // and coupon.xlt the Hatch GT and the Roadster S coupon cars.
            Commands("key P", "click Button Open#1");
            // The buy tab lists the three non-reward cars; NEW and REWARD then narrow the list as
            // the files named above set it.
            Assert.Equal(new[] { "Box One", "Box Two", "Box Three" }, Strip());
            Commands("click ID_AUTOSHOPADVMENU_NEW");
            Assert.Equal(new[] { "Box Three" }, Strip());
            Commands("click ID_AUTOSHOPADVMENU_REWARD");
            Assert.Equal(new[] { "Hatch GT", "Roadster S", "Box Four" }, Strip());
        }

        [Fact]
        public void RewardCarWishedOnItsTabIsFoundFromTheWishListButItsLevelRefusesTheSale()
        {
            EnterLot(Driver(1));
            var p = PlayerProfile.Current;

            // A right click on a car wish-lists it; the list's entry brings it back from another tab.
            Commands("key P", "click Button Open#1", "click ID_AUTOSHOPADVMENU_REWARD", "rclick ID_AUTOSHOPADVMENU_BTN02",
                "click ID_AUTOSHOPADVMENU_BUY", "click ID_AUTOSHOPADV_WISHLIST_LIST0");
            // A right click on BTN02 on the reward tab wish-lists vehicle 4; WISHLIST_LIST0 then
            // brings the reward tab back from the buy tab with the Box Four selected.
            Assert.Equal(new[] { 4 }, p.WishCars);
            Assert.Equal((AdvancedDealer.Tab.Reward, "Box Four"), (AdvancedDealer.CurrentTab, AdvancedDealer.Selection.Info.UiName));
            // Commands returns the text captured by "screen", which is searched for the popup
            // message.
            string refused = Commands("click ID_AUTOSHOPADVMITO_BUY_BTN", "screen");

            Assert.Contains("ID_POPUP_TEXT  \"Your level is too low for this car.\"", refused);
            Assert.Single(p.Cars);
            // The refusal changes nothing: still one car and 50000 Mito.
            Assert.Equal(50000, p.Mito);

            // The other way round: from the reward tab, a wished buy-tab car is found on the buy tab.
            Commands("key Enter", "click ID_AUTOSHOPADVMENU_BUY", "rclick ID_AUTOSHOPADVMENU_BTN01", "click ID_AUTOSHOPADVMENU_REWARD",
                "click ID_AUTOSHOPADV_WISHLIST_LIST1");
            // Selection?. keeps a null selection from throwing, so a missed lookup fails the
            // assert instead.
            Assert.Equal((AdvancedDealer.Tab.Buy, "Box Two"), (AdvancedDealer.CurrentTab, AdvancedDealer.Selection?.Info.UiName));
        }

        [Fact]
        public void BuyingHistoryListsTheDealerPurchaseAndNoGiftsOffline()
        {
            EnterLot(Driver(1));

            // Buys the Box Two through BTN01, confirms, closes the popup with Enter and opens the
            // buying history.
            Commands("key P", "click Button Open#1", "click ID_AUTOSHOPADVMENU_BTN01", "click ID_AUTOSHOPADVMITO_BUY_BTN", "click ID_POPUP_YES",
                "key Enter", "click ID_AUTOSHOPADVMITO_HISTORY_BTN");
            string bought = Commands("screen"), sent = Commands("click ID_VSHOP_BUYHISTORY_TAB_SENDGIFT", "screen"),
                received = Commands("click ID_VSHOP_BUYHISTORY_TAB_RECVGIFT", "screen");

            // The pattern accepts any date and time made of digits, dashes, spaces and colons
            // before the car name and the 10,000 Mito price.
            Assert.Matches("ID_VSHOP_BUYHISTORY_LB  \"[-0-9 :]+\"  \"Box Two\"  \"10,000 Mito\"", bought);
            // Offline the shop log holds purchases only: no gift rows and no gift to accept.
            Assert.DoesNotContain("ID_VSHOP_BUYHISTORY_LB  \"", sent);
            Assert.DoesNotContain("ID_VSHOP_BUYHISTORY_LB  \"", received);
            Assert.DoesNotContain("TABRECVGIFT_GET", received);
        }

        [Fact]
        public void PartDearerThanTheMitoHeldIsTriedOnButNotCheckedOut()
        {
            EnterCity(Driver(1));

            string refused = Commands("key P", "click Button Open#6", "click ID_VSHOP_TAB_TUNNING_BOOSTER", "click ID_VSHOP_PRODUCTLIST_FOCUS_LIST1",
                "click ID_VSHOP_CENTER_BUY", "screen");

            // The booster is still tried on; the popup names the shortfall, checkout never opens
            // and the booster slot stays -1.
            Assert.Contains("ID_VSHOP_PRODUCTLIST_PRICE_LIST1  \"Trying on\"", refused);
            Assert.Contains("ID_POPUP_TEXT  \"You need 70,000 more Mito.\"", refused);
            Assert.False(Checkout.IsOpen);
            Assert.Equal(-1, PlayerProfile.Current.Car.Booster);
        }

        [Fact]
        public void WishListCheckoutBuysOnlyTheLinesLeftChecked()
        {
            EnterCity(Driver(1));
            var p = PlayerProfile.Current;

            // Both wings go on the wish list by a right click; its entry opens the checkout of both.
            Commands("key P", "click Button Open#6", "click ID_VSHOP_TAB_TUNNING_SPOILER", "rclick ID_VSHOP_PRODUCTLIST_FOCUS_LIST1",
                "rclick ID_VSHOP_PRODUCTLIST_FOCUS_LIST2", "click ID_VSHOP_WISHLIST_LIST0");
            // Both wings total 1,000 Mito; unchecking the second line drops it to 300, the price
            // of 81001 alone.
            Assert.Equal("1,000 Mito", TextOf(2620000, "ID_VSHOP_BUYWISHLIST_TOTAL_MITO"));
            Commands("click ID_VSHOP_BUYWISHLIST_CB2ND");
            Assert.Equal("300 Mito", TextOf(2620000, "ID_VSHOP_BUYWISHLIST_TOTAL_MITO"));
            Commands("click ID_VSHOP_BUYWISHLIST_BUY");

            Assert.Equal(new[] { 81001 }, p.Car.Parts);
            Assert.Equal(50000 - 300, p.Mito);
            // The wish list still holds both ids after the buy, so checking out does not remove
            // its lines.
            Assert.Equal(new[] { 81001, 81002 }, p.WishList);
        }

        [Fact]
        public void MileageCheckoutShowsItsOwnPriceAndNoCashIcon()
        {
            var driver = Driver(1);
            // The driver holds 100 mileage; the mileage checkout is expected to show a price of
            // 30, with both cash icons hidden.
            driver.Mileage = 100;
            EnterCity(driver);

            Commands("key P", "click Button Open#6", "click ID_VSHOP_TAB_TUNNING_SPOILER", "click ID_VSHOP_PRODUCTLIST_BTN_MILEAGE_LIST1");
            var view = UiManager.Instance.Find(2630000);

            Assert.Equal("30", TextOf(view, "ID_VSHOP_BUYMILEAGE_TXT_MILEAGE1ST"));
            Assert.False(view.Control("ID_VSHOP_BUYMILEAGE_ICON_HANCOIN1ST").gameObject.activeSelf);
            Assert.False(view.Control("ID_VSHOP_BUYMILEAGE_ICON_HANCOIN2ND").gameObject.activeSelf);
        }

        [Fact]
        public void SetPartsUsedFromTheBagGiveTheSetBonusUntilAMemberRunsOut()
        {
            CopyStandInInstall();
            Mount();
            var p = PlayerProfile.Current;
            foreach (var id in new[] { "i_set_bx_s", "i_set_bx_a", "i_set_bx_c" })
            {
                p.Give(id, 1);
                ItemUse.Use(new BagEntry { Kind = BagKind.Stack, Id = id });
            }
            // Three of four: each part's points, no set bonus.
            Assert.Equal(new[] { 6, 6, 6, 0 }, PerfRules.Fitted(p, p.Car));
            // The fourth member completes the set: speed becomes 6 + 5 = 11, and the last column
            // gets the new part's 6 plus 3, which is 9.
            p.Give("i_set_bx_b", 1);
            ItemUse.Use(new BagEntry { Kind = BagKind.Stack, Id = "i_set_bx_b" });

            // The speed part's row carries the bonus: speed +5, boost +3.
            Assert.Equal(new[] { 11, 6, 6, 9 }, PerfRules.Fitted(p, p.Car));
            // Once the first bag part's deadline has passed, the bonus goes and every column reads
            // 6.
            p.PerfParts[0].Until = ItemUse.Now - 1;
            Assert.Equal(new[] { 6, 6, 6, 6 }, PerfRules.Fitted(p, p.Car));
        }

        [Fact]
        public void GarageSwitchesTheDrivenCarToTheOtherOneOnTheTurntable()
        {
            EnterLot(Driver(1, 2));
            var p = PlayerProfile.Current;

            // G opens the garage on the car driven; the next car gets on, then the whole floor turns.
            string garage = Commands("key G", "click ID_GARAGE_CARLIST_NEXT", "click ID_GARAGE_CARLIST_GETON", "screen",
                "click ID_GARAGE_CARLIST_VIEWENTIRE");

            // CurrentCar counts from zero, so 1 is the second car, the Box Two named on the get-on
            // panel; the turntable then holds both cars.
            Assert.Equal(1, p.CurrentCar);
            Assert.Contains("ID_GARAGE_GETON_PANEL_IMG  \"Box Two\"", garage);
            Assert.Equal(2, GameObject.Find("Garage Turntable").transform.childCount);
        }

        [Fact]
        public void TuningStopsAtAGradeAboveTheDriversLevel()
        {
            EnterLot(Driver(1));
            var car = PlayerProfile.Current.Car;

            // The first press turns to the tuning page, the second asks to tune.
            Commands("key G", "click ID_GARAGE_CARLIST_TUNNING", "click ID_GARAGE_CARLIST_TUNNING", "click ID_POPUP_YES");
            // The first tune costs 2000 and reaches grade 1; the next press is refused with the
            // level-4 message, and the grade stays 1.
            Assert.Equal((1, 50000 - 2000), (car.Grade, PlayerProfile.Current.Mito));
            string refused = Commands("click ID_GARAGE_CARLIST_TUNNING", "screen");

            Assert.Contains("ID_POPUP_TEXT  \"You need level 4.\"", refused);
            Assert.Equal(1, car.Grade);
        }

        [Fact]
        public void PaintShopRepaintsTheCarForThePaintsPrice()
        {
            EnterLot(Driver(1));

            string list = Commands("key P", "click Button Open#11", "click Button Buy#2", "screen");

            // Buy#2 applies paint 81102 for 4000 Mito, and the list marks that paint as current.
            Assert.Equal((81102, 50000 - 4000), (PlayerProfile.Current.Car.PaintItem, PlayerProfile.Current.Mito));
            Assert.Contains("\"Wine Red   (current)\"", list);
        }

        [Fact]
        public void NameChangeKitFromTheShopListIsRefusedBelowItsPrice()
        {
            EnterLot(Driver(1));

            string refused = Commands("key P", "click Button Buy", "screen");

            Assert.Contains("ID_POPUP_TEXT  \"not enough Mito\"", refused);
            // The kit count stays 0 and Mito stays 50000; it is written as a long so the tuple
            // types match for Assert.Equal.
            Assert.Equal((0, 50000L), (PlayerProfile.Current.Count(DriftCity.Game.Services.DriverRename.Kit), PlayerProfile.Current.Mito));
        }

        [Fact]
        public void MileageRentalIsRefusedAtTheStationCharger()
        {
            EnterLot(Driver(1));
            // The accel type rentals: the Box Four until its Mittron runs out.
            Commands("key P", "click Button Open#3", "click Button Open#2", "click Button Rent#1", "click ID_POPUP_YES", "key Enter",
                "key C", "click Button Travel#1", "wait 60");
            Commands(ToStation);

            string refused = Commands("click ID_ENTRANCE_RQHOUSE_MITRON", "screen");

            // The rented car has RentKind 2; the charger button answers with the mileage message
            // and the charger never opens.
            Assert.Equal(2, PlayerProfile.Current.Car.RentKind);
            Assert.Contains("ID_POPUP_TEXT  \"A mileage rental can't be refuelled.\"", refused);
            Assert.False(MittronCharger.IsOpen);
        }

        [Fact]
        public void DrivingInTheCityDrainsTheTankByTheDistance()
        {
            var flow = EnterCity(Driver(1));
            Vector3 from = flow.PlayerCar.transform.position;

            Commands("hold UpArrow", "wait 120", "release UpArrow", "wait 30");

            Vector3 to = flow.PlayerCar.transform.position;
            // Distance is measured in the x–z plane, ignoring height, and over 10 m proves the car
            // moved; 500 m, for example, would leave 100 − 0.1 = 99.9 L.
            float metres = new Vector2(to.x - from.x, to.z - from.z).magnitude;
            Assert.True(metres > 10f);
            // 5 km to the litre.
            Assert.Equal(100f - metres / 5000f, MittronFuel.Litres, 3);
        }

        [Fact]
        public void CanisterFillAtAnExactMultipleTakesNoSpareCanister()
        {
            var p = PlayerProfile.Current;
            MittronFuel.Set(80f);
            p.Give("i_n_00004", 5);
            p.Give("i_n_00005", 5);
            bool? filled = null;

            // 20 L missing: five 2 L canisters, then one 10 L one.
            PvpCharger.Use(ok => filled = ok);

            // Exactly 20 L goes in: all five i_n_00004 and one of the five i_n_00005, so the
            // counts read 0 and 4 and the tank reads 100.
            Assert.True(filled);
            Assert.Equal((0, 4), (p.Count("i_n_00004"), p.Count("i_n_00005")));
            Assert.Equal(100f, MittronFuel.Litres);
        }
    }
}
