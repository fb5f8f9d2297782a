/*
 * Drives item features end to end through the UI. Hotkeys, clicks and drags open windows and move
 * items, popups are answered by their exact text, and afterwards the profile in p is checked for
 * counts, Mito, slots and listings. The constructor mounts the installed files, loads the tables,
 * ensures the UI manager and makes p current before any test runs. The quick and battle slot
 * services tick only inside WithSlotServices, so only there do engine steps advance their timers
 * and automatic use.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DriftCity.Core;
using DriftCity.Game;
using DriftCity.Social;
using DriftCity.UI;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.StandIn;
using Xunit;

namespace Program.Tests
{
    /// <summary>
    /// Item jobs on the stand-in install: the inventory, quick and battle slots, licences, the parts
    /// shop, manufacturing and assists, and the auction page.
    /// </summary>
    public class InventoryJobTests : GameTest
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so every test starts from this profile:
        /// 50,000 Mito and one car of vehicle index 1.
        /// </summary>
        private readonly PlayerProfile p = new PlayerProfile { Name = "Tester", Mito = 50000, Cars = { new OwnedCar { VehicleIndex = 1 } } };

        public InventoryJobTests()
        {
            CopyStandInInstall();
            Mount();
            GameTables.Load();
            UiManager.Ensure();
            PlayerProfile.Current = p;
        }

        /// <summary>A key of the city's hotkeys, pressed while driving.</summary>
        private static void Press(Key key)
        {
            InputSystem.StandInTap(key);
            // Two engine steps give the game time to act on the tap before the test goes on.
            Engine.Step(2);
        }

        /// <summary>The popup on top, its text checked, then one of its buttons.</summary>
        private static void Answer(string text, string button)
        {
            // Last picks the most recently opened view that has a popup text control, and Unity's
            // truth test on v skips views that are already destroyed.
            var popup = UiManager.Instance.OpenViews.Last(v => v && v.Control("ID_POPUP_TEXT"));
            Assert.Equal(text, TextOf(popup, "ID_POPUP_TEXT"));
            popup.Click(button);
        }

        private static void Drag(NuiView from, string control, NuiView to, string target) =>
            EventSystem.StandInDrag(from.Control(control).gameObject, to.Control(target).gameObject);

        /// <summary>Clicks the item tile a shop drew into one of its slots.</summary>
        private static void ClickTile(NuiView view, string slot) =>
            Assert.True(EventSystem.StandInClick(view.Control(slot).transform.Find("item").gameObject), slot);

        private static void DoubleClick(NuiView view, string control)
        {
            Click(view, control);
            Click(view, control);
        }

        /// <summary>The quick slot and battle slot services the engine starts at load, run for one test.</summary>
        private static void WithSlotServices(Action body)
        {
            // Each service's static Tick is found by reflection using the base class's Any binding
            // flags. It is bound with no target, so Tick must be static and take no parameters.
            var ticks = new[] { typeof(QuickSlots), typeof(BattleQuickSlots) }.Select(t => (Canvas.WillRenderCanvases)
                Delegate.CreateDelegate(typeof(Canvas.WillRenderCanvases), t.GetMethod("Tick", Any))).ToList();
            // Hooked to willRenderCanvases, each Tick runs once per rendered frame while body
            // runs.
            ticks.ForEach(t => Canvas.willRenderCanvases += t);
            // The finally block unhooks even when an assertion throws, so these ticks never carry
            // into another test.
            try { body(); }
            finally { ticks.ForEach(t => Canvas.willRenderCanvases -= t); }
        }

        // ---- job 14: the inventory ----------------------------------------------------------------

        [Fact]
        public void KeyIOpensTheBagWhereADoubleClickFitsAPartToItsStat()
        {
            // A type 1 part of grade 0 starts in the bag. After the double click it sits at index
            // 1 of the car's four performance slots, and the bag is empty.
            p.PerfParts.Add(new PerfPart { Uid = 1, Type = 1, Grade = 0 });
            Session();

            Press(Key.I);
            DoubleClick(InventoryWindow.Bag, "ID_MYINVEN_SLOT_1");

            Assert.Equal(new[] { -1, 1, -1, -1 }, p.Car.PerfSlots);
            Assert.Empty(ItemCatalog.Bag(p));
            Assert.Equal("4", TextOf(4780000, "ID_NDLGINVEN_ATTR_ACCEL_POINT_PARTS"));
        }

        [Fact]
        public void StackSoldThroughTheCountPromptPaysForTheCountChosen()
        {
            p.Give("i_n_00003", 3);
            InventoryWindow.Open();

            // A sell price of 7,500 for three means 2,500 each.
            Assert.True(EventSystem.StandInClick(InventoryWindow.Bag.Control("ID_MYINVEN_SLOT_1").gameObject, PointerEventData.InputButton.Right));
            Answer("Mittron Enhancer  x3\nMaterial for manufacturing.\nSells for 7,500 Mito.", "ID_POPUP_SELL");
            var count = CountPopup.View;
            // The count prompt starts at the full stack of 3 and one subtract makes it 2. The sale
            // pays 2 × 2,500 = 5,000 Mito and leaves 1 enhancer.
            Assert.Equal("3", count.GetInput("ID_TRADE_COUNT_EDITBOX"));
            count.Click("ID_TRADE_COUNT_SUBTRACT");
            count.Click("ID_TRADE_COUNT_OK");

            Assert.Equal((1, 50000 + 2 * 2500), (p.Count("i_n_00003"), p.Mito));
        }

        [Fact]
        public void RewardGrantCarriesItsDaysOntoTheItemAndMoreDaysAddToThoseLeft()
        {
            // Each grant gives 2 items for 1 day. Applied twice, that makes a count of 4 and a
            // period of 2 days, 172,800,000 ms from before, with up to a minute allowed for
            // elapsed time; it reads as 48 hours.
            var grant = new RewardGrant { Kind = GrantKind.Item, ItemId = "i_d_drk_01", Count = 2, Days = 1 };
            long before = ItemUse.Now;

            EventNet.Apply(p, new List<RewardGrant> { grant });
            EventNet.Apply(p, new List<RewardGrant> { grant });
            var drink = ItemCatalog.Find(p, "s:i_d_drk_01");

            Assert.Equal(4, p.Count("i_d_drk_01"));
            Assert.InRange(ItemPeriods.Until(drink) - before, 2 * 86_400_000L, 2 * 86_400_000L + 60_000L);
            Assert.Equal("Usage period: 48 hours", ItemPeriods.Line(drink));
        }

        // ---- job 15: quick slots and battle slots --------------------------------------------------

        [Fact]
        public void AutoQuickNeedsItsItemAndDrinksAgainOnceTheBuffHasWornOff()
        {
            typeof(CitySession).GetProperty("Current").SetValue(null, Session());
            UiManager.Instance.Open(320000);
            p.Give("i_d_drk_01", 3);
            Assert.True(QuickSlots.Assign(0, ItemCatalog.Find(p, "s:i_d_drk_01")));
            // Auto mode is refused with a popup while the profile lacks QuickSlots.AutoItem.
            // Giving one of that item lets the later toggle work.
            Assert.False(QuickSlots.SetAuto(0, true));
            Answer("In order to enable the Auto Quick Slot option, please purchase the item in the Drift Shop.", "ID_POPUP_OK");
            p.Give(QuickSlots.AutoItem, 1);
            WithSlotServices(() =>
            {
                Engine.Step(2);
                // Ticking the first check box turns auto on and drinks one at once, taking the
                // count from 3 to 2.
                Click(QuickSlots.Covers, "ID_ITEMQUICKSLOT_CHK_NUM1");
                Assert.Equal(2, p.Count("i_d_drk_01"));
                // Past the cooldown, the buff still runs: no second drink.
                Engine.Step(60 * 4);
                Assert.Equal(2, p.Count("i_d_drk_01"));
                // Moving every buff's end to just before now ends the buffs, so within two steps
                // auto use drinks again: 2 to 1, and an exp buff is active.
                p.Buffs.ForEach(b => b.Until = ItemUse.Now - 1);
                Engine.Step(2);
                Assert.Equal(1, p.Count("i_d_drk_01"));
                Assert.True(ItemUse.HasBuff(p, "exp"));
            });
        }

        /// <summary>
        /// Bag slot 1 holds the battle item and slot 2 the drink. The drink is refused for the
        /// battle slot, and the battle item is stored by its stack key. In the race HUD, two
        /// presses of key 1 fire only once, 2 to 1, because the first use starts a cooldown.
        /// </summary>
        [Fact]
        public void BattleSlotTakesOnlyBattleItemsAndFiresOnItsKeyInARace()
        {
            p.Give("i_n_00060", 2);
            p.Give("i_d_drk_01", 1);
            WithSlotServices(() =>
            {
                InventoryWindow.Open();
                Engine.Step(2);
                var bag = InventoryWindow.Bag;
                var setup = UiManager.Instance.Find(4750000);
                Drag(bag, "ID_MYINVEN_SLOT_2", setup, "ID_NDLGINVEN_BATTLE_QSLOT1");
                Answer("You cannot equip this part.", "ID_POPUP_OK");
                Drag(bag, "ID_MYINVEN_SLOT_1", setup, "ID_NDLGINVEN_BATTLE_QSLOT1");
                Assert.Equal("s:i_n_00060", BattleQuickSlots.Get(0));
                InventoryWindow.Close();

                // The race HUD (the install's dialog) that a race opens.
                UiManager.Instance.Open(1380000);
                Engine.Step(2);
                Press(Key.Digit1);
                Press(Key.Digit1);
            });

            Assert.Equal(1, p.Count("i_n_00060"));
            Assert.True(BattleQuickSlots.CooldownLeft(0) > 0f);
        }

        // ---- job 16: licences, the parts shop, manufacturing, assists -------------------------------

        [Fact]
        public void KeyLOpensTheHallWhereAMetLicenceIsClaimedThenMountedForItsDiscount()
        {
            Session();
            p.RacesEntered = 1;

            // One race entered meets the first licence's condition, so its detail reads ready. The
            // first equip click claims the licence and the second mounts it.
            Press(Key.L);
            Click(UiManager.Instance.Find(4710000), "ID_DIALOG_NLICENSE_ITEMIMAGE_BACK1_01");
            var detail = UiManager.Instance.Find(4720000);
            Assert.Equal("Ready to claim", TextOf(detail, "ID_DIALOG_NLICENSE_POPUP_REWARDTIME"));
            detail.Click("ID_DIALOG_NLICENSE_POPUP_EQUIP_BTN");
            Answer("Licence earned: Road Licence\nParts enhance fee -10%", "ID_POPUP_OK");
            detail.Click("ID_DIALOG_NLICENSE_POPUP_EQUIP_BTN");

            Assert.Equal(new[] { 1 }, p.Licences);
            Assert.Equal(1, p.MountedLicence);
            Assert.Equal("Mounted", TextOf(detail, "ID_DIALOG_NLICENSE_POPUP_REWARDTIME"));
            // 1,000 x level 3 x grade N, less the licence's 10 %.
            Assert.Equal(2700, PerfRules.EnhanceFee(new PerfPart { Enhance = 2 }, Licences.Bonus(p, "ME_EnhanceFeeDis", "ME_FeeDis")));
        }

        [Fact]
        public void PartsShopRefusesAPartAboveTheLevelAndABoxThatIsFull()
        {
            // Slot 5 holds a Super part needing level 20, which the profile lacks. Sixty parts
            // then fill the box, so the Normal part is refused after Yes, and neither the part
            // count nor Mito changes.
            Session();
            Press(Key.U);
            // Buy tab: Normal parts in slots 1-4, Super parts 5-8.
            var buy = UiManager.Instance.Find(1250000);
            ClickTile(buy, "ID_PARTSSHOP_BUY_SLOT5");
            Answer("Needs level 20.", "ID_POPUP_OK");
            for (int i = 0; i < 60; i++) p.PerfParts.Add(new PerfPart { Uid = 100 + i });
            ClickTile(buy, "ID_PARTSSHOP_BUY_SLOT1");
            Answer("Buy a Normal Speed part for 20,000 Mito?", "ID_POPUP_YES");
            Answer("Your parts box is full.", "ID_POPUP_OK");

            Assert.Equal((60, 50000), (p.PerfParts.Count, p.Mito));
        }

        [Fact]
        public void EnhanceFailingAtPlusFiveDropsALevelAndGrindingPaysDustForEachLevel()
        {
            p.PerfParts.Add(new PerfPart { Uid = 1, Type = 0, Grade = 0, Enhance = 9 });
            p.Give("i_n_00003", 1);
            // Seeding Unity's random generator with 2 makes the enhancement roll repeat, so this
            // attempt fails.
            UnityEngine.Random.InitState(2);
            WorkshopMenus.PartsShop();
            var shop = UiManager.Instance.Find(1200000);
            shop.Click("ID_PARTSSHOP_TAB_UPGRADEIMG");
            ClickTile(UiManager.Instance.Find(1280000), "ID_PARTSSHOP_INVEN_SLOT1");
            UiManager.Instance.Find(1240000).Click("ID_PARTSSHOP_UPGRADE_BUTTON");
            Answer("Enhancement failed. Normal Speed part +8", "ID_POPUP_OK");

            // The failed attempt still uses up the one enhancer and 10,000 Mito, and Enhance falls
            // from 9 to 8.
            Assert.Equal((8, 0, 50000 - 10000), (p.PerfParts[0].Enhance, p.Count("i_n_00003"), p.Mito));
            shop.Click("ID_PARTSSHOP_TAB_MODIFYIMG");
            UiManager.Instance.Find(1270000).Click("ID_PARTSSHOP_MODIFY_MODIFY");
            Answer("Grind Normal Speed part +8 into 9x Parts Dust N?", "ID_POPUP_YES");
            Assert.Equal((0, 9), (p.PerfParts.Count, p.Count("mitrondust_N")));
        }

        [Fact]
        public void OptionPartNeedsAPartUnderItThenAddsItsPointsAndItsAssist()
        {
            p.Give("op_turbo_s", 1);
            p.PerfParts.Add(new PerfPart { Uid = 1, Type = 0, Grade = 0 });
            InventoryWindow.Open();
            var bag = InventoryWindow.Bag;
            var parts = UiManager.Instance.Find(4810000);

            Drag(bag, "ID_MYINVEN_SLOT_2", parts, "ID_NDLGINVEN_OPTSLOTN_01");
            Answer("Fit a performance part in this slot first.", "ID_POPUP_OK");
            // Once the performance part leaves the bag, the option moves up into bag slot 1, so
            // the next drag uses slot 1 again.
            Drag(bag, "ID_MYINVEN_SLOT_1", parts, "ID_NDLGINVEN_SLOTN_01");
            Drag(bag, "ID_MYINVEN_SLOT_1", parts, "ID_NDLGINVEN_OPTSLOTN_01");

            Assert.Equal("op_turbo_s", CarParts.OptionIn(p.Car, 0));
            Assert.Equal(0, p.Count("op_turbo_s"));
            Assert.Equal(3, CarParts.Points(p, p.Car)[0]);
            Assert.Equal(3f, CarAssists.For(p, p.Car).SpeedKmh);
            Assert.Equal("Speed Up", TextOf(4780000, "ID_NDLGINVEN_ATTR_ASSIST_ACCEL"));
        }

        // ---- job 17: the auction page ------------------------------------------------------------

        [Fact]
        public void ItemDroppedOnTheAuctionWellIsListedForItsTaxOnceItHasAPrice()
        {
            p.Give("i_n_00003", 4);
            InventoryWindow.Open();
            InventoryWindow.Frame.Click("ID_INVENBASE_TAB_EXCHANGEIMG");
            var well = InventoryWindow.PageView.Controls.First(c => c.Data.Id == 3090001);

            EventSystem.StandInDrag(InventoryWindow.Bag.Control("ID_MYINVEN_SLOT_1").gameObject, well.gameObject);
            var register = AuctionRegister.View;
            // The register view starts at the whole stack of 4 and a price of 0 is refused. With
            // 12,000 and one minus, 3 are listed for a tax of 1,200 (10 % of the price), leaving 1
            // enhancer and 48,800 Mito.
            Assert.Equal("4", register.GetInput("ID_AUCTIONITEM_COUNT"));
            register.Control("ID_AUCTIONITEM_PRICE").Input.StandInType("0");
            register.Click("ID_AUCTIONITEM_OK");
            Answer("Enter a price.", "ID_POPUP_OK");
            register.Control("ID_AUCTIONITEM_PRICE").Input.StandInType("12000");
            register.Click("ID_AUCTIONITEM_COUNT_MINUS");
            register.Click("ID_AUCTIONITEM_OK");
            Answer("Mittron Enhancer x3  12,000 Mito\nRegistering costs a tax of 1200 Mito (10.00%), which is not returned. Register it?", "ID_POPUP_YES");

            Assert.Equal((1, 50000 - 1200), (p.Count("i_n_00003"), p.Mito));
            Assert.Equal("1", TextOf(InventoryWindow.PageView, "ID_INVEN_EXCHANGE_SELL_COUNT"));
            Assert.Equal("Mittron Enhancer x3", TextOf(InventoryWindow.PageView, "ID_INVEN_EXCHANGE_SLOT_1_NAME"));
        }

        [Fact]
        public void ListingWhoseBuyerHasComeIsSoldAndPaidByNote()
        {
            p.Give("i_n_00003", 1);
            // One enhancer is listed at 6,000, and the callback asserts success. The offline store
            // then holds the listing marked Mine.
            AuctionMarket.Register(ItemCatalog.Bag(p).Single(), -1, 1, 6000, (ok, e) => Assert.True(ok, e));
            var store = AuctionMarket.Offline.Load();
            var mine = store.Listings.Single(l => l.Mine);
            // Moving SellAt to just before now makes the next Tick treat the sale as due.
            mine.SellAt = AuctionMarket.Now - 1;

            AuctionMarket.Tick();

            Assert.Equal("sold", mine.Status);
            // Payment comes as a 6,000 Mito note from the Auction House, not straight into the
            // profile. Mito shows only the 600 tax, 10 % of 6,000, taken at registration.
            Assert.Contains(SocialStore.Current.Notes, n => n.Sender == "Auction House" && n.Mito == 6000);
            Assert.Equal(50000 - 600, p.Mito);
        }
    }
}
