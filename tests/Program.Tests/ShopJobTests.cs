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
            TestCar.Accel = TestCar.Speed = TestCar.Crash = TestCar.Boost = 10;
            UseCars(TestCar);
            // Item names are looked up among the manufacturing recipes too.
            Write("init\\alchemy_skillbook.xlt", TestFiles.Xlt("h"));
            GlobalText();
            PlayerProfile.Current = new PlayerProfile { Name = "Tester", Level = 30, Mito = 10000 };
            PlayerProfile.Current.Cars.Add(new OwnedCar { VehicleIndex = 1 });
        }

        public override void Dispose()
        {
            CustomShop.Abort();
            base.Dispose();
        }

        private const string Popup = "ID_POPUP_TEXT ID_POPUP_OK ID_POPUP_YES ID_POPUP_NO ID_POPUP_SELL ID_POPUP_DELETE ID_POPUP_CANCEL";

        private static NuiView Top() => UiManager.Instance.OpenViews.Last(v => v);

        private const string PartHeader = "UniqueId\tItemName\tMarketName\tCategory\tSupport\tMito Price\tPeriod 7D\tMito Price7D\tPeriod 30D\tMito Price30D";

        private const string WingRow = "500\tSpoiler_A\tSport Wing\tSPOILER\t1\t1000\t7\t300\t30\t900";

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
            Install();
            Write("init\\alchemy_skillbook.xlt", TestFiles.Xlt("h", string.Join("\t", row)));
            var p = PlayerProfile.Current;
            p.SkillBooks.Add("sb_1");
            p.Give("mitrondust_N", dust);
            p.Give("user_create_kit1", 1);
            return p;
        }

        /// <summary>Mounts this test's copy of the stand-in install and starts the UI.</summary>
        private void Install()
        {
            CopyStandInInstall();
            Mount();
            UiManager.Ensure();
        }

        [Fact]
        public void CustomShopRentsATriedPartForThePeriodPickedAtCheckout()
        {
            Write("init\\vshopitem.xlt", TestFiles.Xlt(PartHeader, WingRow));
            Layout(Dialog(2260000, "ID_VSHOP_QUIT"), Dialog(2340000, "ID_VSHOP_TOP_SMALL_TUNNING"), Dialog(2300000, "ID_VSHOP_CENTER_BUY"),
                Dialog(2470000, "ID_VSHOP_PRODUCTLIST_FOCUS_LIST1 ID_VSHOP_PRODUCTLIST_PRICE_LIST1"),
                Dialog(2460000, "ID_VSHOP_BOTTOM_MITO"), Dialog(2610000, "ID_VSHOP_CARPOINT_CAR_TOTAL"), Dialog(2410000, "ID_VSHOP_TAB_TUNNING_SPOILER"),
                Dialog(2620000, "ID_VSHOP_BUYWISHLIST_BTN_PERIOD1ST_1ST ID_VSHOP_BUYWISHLIST_BTN_PERIOD1ST_2ND "
                    + "ID_VSHOP_BUYWISHLIST_BUY ID_VSHOP_BUYWISHLIST_TOTAL_MITO"));
            // The shop opens in the city only.
            var flow = new GameObject("Game").AddComponent<GameFlow>();
            typeof(GameFlow).GetField("inCity", Any).SetValue(flow, true);
            var p = PlayerProfile.Current;

            CustomShop.Open();
            var list = UiManager.Instance.Find(2470000);
            // Row 0 is the bare wing slot; a click on the part tries it on.
            list.Click("ID_VSHOP_PRODUCTLIST_FOCUS_LIST1");
            Assert.Equal("Trying on", TextOf(list, "ID_VSHOP_PRODUCTLIST_PRICE_LIST1"));
            UiManager.Instance.Find(2300000).Click("ID_VSHOP_CENTER_BUY");
            var checkout = UiManager.Instance.Find(2620000);
            checkout.Click("ID_VSHOP_BUYWISHLIST_BTN_PERIOD1ST_2ND");
            Assert.Equal("900 Mito", TextOf(checkout, "ID_VSHOP_BUYWISHLIST_TOTAL_MITO"));
            checkout.Click("ID_VSHOP_BUYWISHLIST_BUY");

            Assert.Equal(10000 - 900, p.Mito);
            Assert.Equal((500, 30), (p.Car.Wing, ShopPeriods.DaysLeft(p.Car, 500, ItemUse.Now)));
            Assert.Equal("Sport Wing (30 D)", ShopLog.Current.Entries.Last().Item);
            Assert.Equal("Fitted (30 D)", TextOf(list, "ID_VSHOP_PRODUCTLIST_PRICE_LIST1"));
            Assert.True(flow.PlayerCar);
        }

        [Fact]
        public void FittedAeroKitOffersTheAeroSetWhichSpendsItsWholeBudget()
        {
            // vehiclelist.xlt has its header on the fourth line.
            Write("init\\vehiclelist.xlt", TestFiles.Xlt("", "Index\tAeroSet", "1\t1"));
            Layout(Dialog(900, Popup), Dialog(AeroSet.Dialog, "ID_AEROSET_OPTION1_UP ID_AEROSET_OPTION2_UP ID_AEROSET_FREE_POINT ID_AEROSET_OK"));
            var owned = PlayerProfile.Current.Car;
            owned.Aero = 7;

            AeroSet.Offer(owned);
            var view = AeroSet.View;
            for (int i = 0; i < 3; i++) { view.Click("ID_AEROSET_OPTION1_UP"); view.Click("ID_AEROSET_OPTION2_UP"); }
            Assert.Equal("0", TextOf(view, "ID_AEROSET_FREE_POINT"));
            view.Click("ID_AEROSET_OK");
            Top().Click("ID_POPUP_YES");

            Assert.Equal(new[] { 3, 3, 0, 0 }, owned.AeroPoints);
            Assert.Equal((3, 3, 0, 0), AeroSet.Bonus(owned));
            Assert.False(AeroSet.View);
        }

        [Fact]
        public void PartSoldFromTheInventoryBagPaysItsGradePrice()
        {
            Install();
            var p = PlayerProfile.Current;
            p.PerfParts.Add(new PerfPart { Uid = 1, Type = 0, Grade = 1, Item = "p_engine_b" });

            InventoryWindow.Open();
            var slot = InventoryWindow.Bag.Control("ID_MYINVEN_SLOT_1");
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
            var tick = (Canvas.WillRenderCanvases)Delegate.CreateDelegate(typeof(Canvas.WillRenderCanvases), typeof(QuickSlots).GetMethod("Tick", Any));
            Canvas.willRenderCanvases += tick;
            var p = PlayerProfile.Current;
            p.Items.Add(new StackItem { Id = "i_d_drk_01", Count = 2 });
            try
            {
                Assert.True(QuickSlots.Assign(0, ItemCatalog.Bag(p).Single()));
                Engine.Step(2);
                Assert.True(QuickSlots.Tiles);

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

            Assert.Equal((1, 0, 1), (p.Count("mitrondust_N"), p.Count("user_create_kit1"), p.Count("i_n_roof_jackbox")));
            Assert.Equal(40, p.CraftExp);
            Assert.True(UiManager.Instance.Find(4940000).Control("ID_MAKEDETAIL_CREATE_SUCCESS").gameObject.activeSelf);
        }

        [Fact]
        public void OfflineAuctionHouseSellsASimulatedListingToThePlayer()
        {
            Install();
            UnityEngine.Random.InitState(7);
            var p = PlayerProfile.Current;
            p.Mito = 5_000_000;

            AuctionHouse.Open();
            Assert.Equal(13, AuctionHouse.Shown.Count);
            var listing = AuctionHouse.Shown[0];
            Assert.True(EventSystem.StandInClick(GameObject.Find("row0")));
            AuctionHouse.View.Click("ID_AUCTION_BUTTON_BUY");
            Top().Click("ID_POPUP_YES");

            Assert.Equal(5_000_000 - listing.Price, p.Mito);
            Assert.DoesNotContain(AuctionHouse.Shown, l => l.Id == listing.Id);
            // With this seed the first listing is a stack of seed parts.
            Assert.Equal(listing.Goods.Count, p.Count(listing.Goods.Id));
            // The simulated sellers keep 36 listings on the market.
            Assert.Equal(36, AuctionMarket.Offline.Load().Listings.Count(l => l.Npc && l.Status == "open"));
        }

        [Fact]
        public void RentedPartRenewsFromItsDeadlineAndLeavesTheCarWhenItLapses()
        {
            Write("init\\vshopitem.xlt", TestFiles.Xlt(PartHeader, WingRow, "501\tSpoiler_B\tRace Wing\tSPOILER\t1\t1000\t7\t300\t30\t900"));
            Mount();
            var p = PlayerProfile.Current;
            var owned = p.Car;

            ShopPeriods.Buy(0, PartsCatalog.Get(500), 7, null);
            ShopPeriods.Buy(0, PartsCatalog.Get(500), 7, null);
            Assert.Equal(10000 - 600, p.Mito);
            Assert.Equal(14, ShopPeriods.DaysLeft(owned, 500, ItemUse.Now));

            // A second rental whose deadline has passed, fitted in the wing slot.
            ShopPeriods.Grant(owned, PartsCatalog.Get(501), 7, ItemUse.Now - 8 * Day);
            ShopPeriods.Check(true);

            Assert.Equal(new[] { 500 }, owned.Parts);
            Assert.Equal(new[] { 500 }, owned.TimedParts);
            Assert.Equal(-1, owned.Wing);
        }

        [Fact]
        public void OpeningTheInventorySweepsExpiredItemsAndFreesTheirCarSlots()
        {
            Install();
            var p = PlayerProfile.Current;
            long past = ItemUse.Now - 1000;
            p.PerfParts.Add(new PerfPart { Uid = 1, Type = 0, Grade = 0, Until = past });
            p.PerfParts.Add(new PerfPart { Uid = 2, Type = 1, Grade = 0 });
            p.Car.PerfSlots[0] = 1;
            p.Car.PerfSlots[1] = 2;
            p.Items.Add(new StackItem { Id = "i_d_drk_01", Count = 3, Until = past });
            p.Items.Add(new StackItem { Id = "i_d_drk_02", Count = 1 });

            InventoryWindow.Open();

            Assert.Equal(new[] { 2 }, p.PerfParts.Select(x => x.Uid));
            Assert.Equal(new[] { -1, 2, -1, -1 }, p.Car.PerfSlots);
            Assert.Equal(new[] { "i_d_drk_02" }, p.Items.Select(x => x.Id));
        }

        [Fact]
        public void FailedManufacturingUsesUpMaterialsAndKitForTheFailureExp()
        {
            var p = Workshop("0", 3);

            WorkshopMenus.Manufacturing();
            EventSystem.StandInClick(GameObject.Find("recipe 0 0"));
            var detail = UiManager.Instance.Find(4930000);
            detail.Click("ID_MAKEDETAIL_MAKE");
            // A second try, with nothing left to make it from, is refused.
            detail.Click("ID_MAKEDETAIL_MAKE");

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

            AuctionMarket.Register(stack, -1, 3, 1999, (ok, e) => error = e);
            Assert.Null(error);
            Assert.Equal((2, 10000 - 199), (p.Count("mitrondust_N"), p.Mito));
            AuctionListing mine = null;
            AuctionMarket.Mine(rows => mine = rows.Single());
            Assert.Equal(("open", 3), (mine.Status, mine.Count));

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
            p.Items.Add(new StackItem { Id = "i_d_drk_01", Count = 1, Until = ItemUse.Now + Day });
            p.Items.Add(new StackItem { Id = "mitrondust_N", Count = 3 });
            var bag = ItemCatalog.Bag(p);
            bool? dropped = null;

            ItemUse.Discard(bag[0], 1, ok => dropped = ok);
            Assert.False(dropped);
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

            Assert.False(QuickSlots.Assign(0, ItemCatalog.Find(p, "s:mitrondust_N")));
            Assert.False(QuickSlots.Assign(2, drink));
            p.Give(QuickSlots.ExtensionItem, 1);
            Assert.True(QuickSlots.Assign(2, drink));
            Assert.False(QuickSlots.Assign(3, drink));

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

            ItemUse.Use(drink, true, ok => drunk = ok);
            Assert.True(drunk);
            Assert.Equal((150, 1), (MitaDrink.Value, p.Count("i_n_buff")));

            // A third Mita bottle's 250 on top.
            var records = MissionRecords.Current;
            records.MitaValue = 250;
            ItemUse.Use(drink, true, ok => drunk = ok);

            Assert.False(drunk);
            Assert.Equal((250, 1), (MitaDrink.Value, p.Count("i_n_buff")));
        }
    }
}
