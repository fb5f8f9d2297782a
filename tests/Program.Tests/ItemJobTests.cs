/*
 * Drives the item screens of the game with no server: gacha machines and their inventory, lucky
 * bags, token and coupon books, scratch cards, slot tickets, custom marks, the mileage shop and
 * its log, driver rename and the fuel charger. Most tests call Install first, or enter the lot or
 * city with a fresh profile, then press named controls through Click or console Commands and
 * assert on texts, counts and currencies. Tests that depend on chance seed EventNet.Rng so the
 * prize drawn is fixed. Animated results are reached by stepping the engine in multiples of 60,
 * and Dispose puts back the shared generator and the mark and fuel caches.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using DriftCity.Game;
using DriftCity.Game.Services;
using DriftCity.UI;
using DriftCity.Core;
using UnityEngine.EventSystems;
using UnityEngine.StandIn;
using Xunit;
using static Program.Tests.TestFiles;

namespace Program.Tests
{
    /// <summary>Item jobs offline: gacha, coupon book, custom marks, mileage, driver rename and fuel.</summary>
    public class ItemJobTests : GameTest
    {
        /// <summary>
        /// Holds the shared generator from before any test swaps in a seeded one, so Dispose can
        /// restore it and later tests are not left on a fixed sequence.
        /// </summary>
        private readonly System.Random rng = EventNet.Rng;

        /// <summary>
        /// Every test starts with the test car loaded, the global texts in place and a level 10
        /// driver owning one car; tests needing another level or their own profile override it.
        /// </summary>
        public ItemJobTests()
        {
            UseCars(TestCar);
            GlobalText();
            // Level 10 is what the racer's lucky bag asks for, which is why the lucky bag test
            // lowers it to 9.
            PlayerProfile.Current = new PlayerProfile { Name = "Tester", Level = 10, Cars = { new OwnedCar { VehicleIndex = 1 } } };
        }

        /// <summary>
        /// Restores the generator first and clears the mark and fuel caches before the base
        /// teardown, so a picture or tank level from one test cannot show up in the next.
        /// </summary>
        public override void Dispose()
        {
            EventNet.Rng = rng;
            CustomMarks.ResetCache();
            MittronFuel.Reset();
            base.Dispose();
        }

        [Fact]
        public void GachaSpinChargesItsPriceAndShowsThePrizeWhenTheCapsuleHasPlayed()
        {
            Install();
            // Seed 1 fixes which prize the gacha draws, so LastWon holds one known item.
            EventNet.Rng = new System.Random(1);
            var p = PlayerProfile.Current;
            p.Mito = 50000;

            // Opening the gacha from the HUD bar lists the shop's first two items by their
            // two-digit indexed name controls.
            Click(Bar(), "ID_MAINBUTTON_ADV_GOTCHA");
            Assert.Equal(new[] { "Lucky Bag", "Gotcha Slot Ticket V1" }, new[] { 0, 1 }.Select(i => TextOf(Gacha.ShopView, $"ID_GACHA_SHOP_ITEM_NAME{i:00}")));
            Click(Gacha.ShopView, "ID_GACHA_SHOP_CARMITO");
            Click(Gacha.ShopView, "ID_GACHA_SHOP_CARMITO");

            // The second press falls while the capsule plays and buys nothing.
            Assert.Equal(30000, p.Mito);
            string prize = Gacha.LastWon.Single().ItemId;
            Assert.Equal(1, p.Count(prize));
            // Before the capsule animation ends no popup is shown; 60 * 4 steps lets it finish,
            // after which the machine is idle and the popup names the prize.
            Assert.False(Gacha.PopupView);
            Engine.Step(60 * 4);
            Assert.False(Gacha.Busy);
            Assert.Equal(EventItems.Name(prize), TextOf(Gacha.PopupView, "ID_GACHA_SHOP_POPUP_ITEMNAME"));
        }

        [Fact]
        public void CoinMachineRefusesADriverShortOfItsCoinsInMitoBeforeCharging()
        {
            Install();
            var p = PlayerProfile.Current;
            // One Mito short of the 100,000 that 100 coins cost, so the machine must refuse.
            p.Mito = 99999;
            Gacha.Open();

            // One press left of the first machine selects Car Coin, whose cost line is checked
            // before buying.
            Click(Gacha.ShopView, "ID_GACHA_SHOP_TYPESEL_LEFT");
            Assert.Equal("100 Coin = 100,000 Mito", TextOf(Gacha.ShopView, "ID_GACHA_SHOP_GACHA_COST"));
            Click(Gacha.ShopView, "ID_GACHA_SHOP_CARCOIN");

            // The refusal comes before any charge: the Mito, the empty item list and the idle
            // machine all show nothing was spent or drawn.
            Assert.Equal("You do not have enough Mito for this transaction.", TextOf(PopupDialog, "ID_POPUP_TEXT"));
            Assert.Equal(99999, p.Mito);
            Assert.Empty(p.Items);
            Assert.False(Gacha.Busy);
        }

        [Fact]
        public void GotchaInventoryRingsItsFourOpenPagesAndShelvesTheSeriesPrizesHeld()
        {
            Install();
            // Two of this tuning prize give the count and period later read on the tuning page.
            PlayerProfile.Current.Give("i_n_gtune_02", 2);
            Gacha.Open();
            Click(Gacha.ShopView, "ID_GACHA_SHOP_GACHAINVENNEW");
            Assert.Equal(0, GachaInven.Page);

            // With the parts machines open (globalcontent's PartsGotchaClose 0), left of MAIN is BADGE, right of it TUNNING.
            Click(GachaInven.BaseView, "ID_GACHAINVEN_BASE_LEFT");
            // Pages are numbered 0 to 3 and wrap, so left from page 0 lands on 3 and two rights
            // from 3 go 0 then 1.
            Assert.Equal(3, GachaInven.Page);
            Click(GachaInven.BaseView, "ID_GACHAINVEN_BASE_RIGHT");
            Click(GachaInven.BaseView, "ID_GACHAINVEN_BASE_RIGHT");

            Assert.Equal(1, GachaInven.Page);
            var page = GachaInven.PageView;
            // The first coin slot is empty, "0 D" and "0"; the second shows the two tune-ups held
            // with their 30-day period.
            Assert.Equal(("0 D", "0"), (TextOf(page, "ID_GACHAINVEN_TUNNING_ITEMPERIOD_COIN0"), TextOf(page, "ID_GACHAINVEN_TUNNING_ITEMCOUNT_COIN0")));
            Assert.Equal(("30 D", "2"), (TextOf(page, "ID_GACHAINVEN_TUNNING_ITEMPERIOD_COIN1"), TextOf(page, "ID_GACHAINVEN_TUNNING_ITEMCOUNT_COIN1")));
        }

        [Fact]
        public void PartsMachineSpinsASetPartOrABadgeThatTheGotchaInventoryShelvesAndBuysBack()
        {
            Install();
            // Seed 4 makes the parts machine draw the badge i_n_dcbadge_04.
            EventNet.Rng = new System.Random(4);
            var p = PlayerProfile.Current;
            p.Mito = 50000;
            Gacha.Open();

            // Left of Car Coin the type arrows ring round to the fourth machine, Parts Mito.
            Click(Gacha.ShopView, "ID_GACHA_SHOP_TYPESEL_LEFT");
            Click(Gacha.ShopView, "ID_GACHA_SHOP_TYPESEL_LEFT");
            // The type counter reads four of four, so the ring of machines has four entries and
            // two lefts from the first wrap to the last.
            Assert.Equal("(04 / 04)", TextOf(Gacha.ShopView, "ID_GACHA_SHOP_TYPECOUNT"));
            Assert.Equal(new[] { "Box Set Crash Part", "Box Set Boost Part", "Driver Badge: Chaser", "Driver Badge: Racer" },
                Enumerable.Range(0, 4).Select(i => TextOf(Gacha.ShopView, $"ID_GACHA_SHOP_ITEM_NAME{i:00}")));
            Click(Gacha.ShopView, "ID_GACHA_SHOP_PARTSMITO");
            // 50,000 less the 20,000 spin leaves 30,000, and the single prize is the badge.
            Assert.Equal((30000, "i_n_dcbadge_04"), (p.Mito, Gacha.LastWon.Single().ItemId));
            Engine.Step(60 * 4);

            Click(Gacha.ShopView, "ID_GACHA_SHOP_GACHAINVENNEW");
            // Two rights from page 0 reach the set parts page: its second Mito slot shows ability
            // 6 and none held, since the spin gave a badge and no part.
            Click(GachaInven.BaseView, "ID_GACHAINVEN_BASE_RIGHT");
            Click(GachaInven.BaseView, "ID_GACHAINVEN_BASE_RIGHT");
            Assert.Equal(("6", "0"), (TextOf(GachaInven.PageView, "ID_GACHAINVEN_SETPARTS_ITEMABILITY_MITO1"), TextOf(GachaInven.PageView, "ID_GACHAINVEN_SETPARTS_ITEMCOUNT_MITO1")));
            Click(GachaInven.BaseView, "ID_GACHAINVEN_BASE_RIGHT");
            var badges = GachaInven.PageView;
            // The badge page offers the won badge for 2,000; confirming the popup sells it, taking
            // Mito from 30,000 to 32,000 and the badge count to 0.
            Assert.Equal(("2,000", "1"), (TextOf(badges, "ID_GACHAINVEN_BADGE_ITEMSELL_MITO1"), TextOf(badges, "ID_GACHAINVEN_BADGE_ITEMSELL_COUNT1")));
            Click(badges, "ID_GACHAINVEN_BADGE_ITEMSELLBTN_MITO1");
            Click(UiManager.Instance.Find(PopupDialog), "ID_POPUP_YES");

            Assert.Equal((32000, 0), (p.Mito, p.Count("i_n_dcbadge_04")));
        }

        [Fact]
        public void LuckyBagGivesEveryPrizeOfItsPoolOnceTheDriverHasItsLevel()
        {
            Install();
            var p = PlayerProfile.Current;
            // One level below the racer's bag's requirement of 10, while the first bag has no such
            // bar.
            p.Level = 9;
            p.Give("i_n_luckybag_01");
            p.Give("i_n_luckybag_02");

            // The racer's bag wants level 10: refused, and kept.
            ItemUse.Use(new BagEntry { Kind = BagKind.Stack, Id = "i_n_luckybag_02" });
            Assert.Equal("Your current level is not high enough.", TextOf(PopupDialog, "ID_POPUP_TEXT"));
            Assert.False(LuckyBag.IsOpen);
            Assert.Equal(1, p.Count("i_n_luckybag_02"));

            long mito = p.Mito;
            // Mito is read first so the bag's 2,000 prize can be checked as a difference, whatever
            // the profile starts with.
            ItemUse.Use(new BagEntry { Kind = BagKind.Stack, Id = "i_n_luckybag_01" });
            Click(LuckyBag.View, "ID_LUCKYBAG_GETPRIZE");
            // Getting the prize uses up the bag at once and credits 3 tokens, 1 Natura card and
            // 2,000 Mito before any text is shown.
            Assert.Equal((0, 3, 1, mito + 2000), (p.Count("i_n_luckybag_01"), p.Count("i_n_00049"), p.Count("lotto_scratchies_Natura"), p.Mito));
            // One prize comes out a second.
            Engine.Step(60 * 5);
            // Five seconds show the four prize lines in order; the fifth line stays empty, so the
            // bag has no fifth prize.
            Assert.Equal(new[] { "Obtained 3 Mission Token", "Obtained 1 Natura Scratch Card", "2,000 Mito", "Obtained 1 Gotcha Tune-up: Speed", "" },
                Enumerable.Range(1, 5).Select(i => TextOf(LuckyBag.View, "ID_LUCKYBAG_ITEMTEXT_" + i)));
        }

        [Fact]
        public void TokenBookTradesTokensOnlyForTheExchangesTheyCover()
        {
            Install();
            var p = PlayerProfile.Current;
            // Three tokens is what the first exchange costs, so it can be afforded exactly once.
            p.Give(TokenBook.MissionToken, 3);

            // Using a token opens its book.
            ItemUse.Use(new BagEntry { Kind = BagKind.Stack, Id = TokenBook.MissionToken });
            var view = TokenBook.View;
            Assert.Equal(("3", "Dew Scratch Card 1"), (TextOf(view, "ID_TOKENBOOK_TOKENCOUNT"), TextOf(view, "ID_TOKENBOOK_ITEMNAME01")));
            // The exchange the tokens don't cover shows as disabled.
            Assert.Contains("ID_TOKENBOOK_BUTTON02  disabled", Play("screen"));
            Click(view, "ID_TOKENBOOK_BUTTON01");
            Click(UiManager.Instance.Find(PopupDialog), "ID_POPUP_YES");

            // The three tokens are spent for one Dew card; with none left the first button is off
            // and the offline exchange at index 0 also fails.
            Assert.Equal((0, 1), (p.Count(TokenBook.MissionToken), p.Count("lotto_scratchies_Dew")));
            Assert.False(view.Control("ID_TOKENBOOK_BUTTON01").Interactable);
            Assert.False(TokenBook.ExchangeOffline(p, 0).Ok);
        }

        [Fact]
        public void ScratchCardBoughtFromTheShopListRevealsThreePrizesAndCountsTowardTheDay()
        {
            Install();
            // Seed 4 fixes the three prizes the card reveals, whatever they are.
            EventNet.Rng = new System.Random(4);
            var p = PlayerProfile.Current;
            // 15,000 Mito is too little for the second card and leaves 5,000 after the first,
            // which costs 10,000.
            p.Mito = 15000;

            Menus.ScratchCards();
            // StandInClick returns true when a button was found and pressed; the shop list buttons
            // are found by their labels rather than by control ids.
            Assert.True(EventSystem.StandInClick(ConsoleDevice.FindTopmost("Button Buy#2", null)));
            Assert.Equal("You do not have enough Mito for this transaction.", TextOf(PopupDialog, "ID_POPUP_TEXT"));
            Assert.True(EventSystem.StandInClick(ConsoleDevice.FindTopmost("Button Buy#1", null)));
            Assert.Equal((5000, 1), (p.Mito, p.Count("lotto_scratchies_Natura")));

            ItemUse.Use(new BagEntry { Kind = BagKind.Stack, Id = "lotto_scratchies_Natura" });
            Click(Lotto.View, "ID_LOTTO_GETPRIZE");
            Assert.Equal(0, p.Count("lotto_scratchies_Natura"));
            // Getting the prize consumes the card, draws three prizes and adds one card to the
            // day's gauge straight away.
            Assert.Equal(3, Lotto.LastPrizes.Count);
            Assert.Equal(1, Lotto.Gauge().cards);
            // 60 * 6 + 1 steps carry the reveal past its end, after which each of the three prize
            // texts matches EventItems.Describe of the prize drawn.
            Engine.Step(60 * 6 + 1);
            Assert.True(Lotto.Done);
            Assert.Equal(Lotto.LastPrizes.Select(EventItems.Describe), Enumerable.Range(1, 3).Select(c => TextOf(Lotto.View, "ID_LOTTO_PRIZETEXT_" + c)));
        }

        [Fact]
        public void SlotTicketSpinsTheReelsAndPaysItsGradeInExp()
        {
            Install();
            // Seed 5 fixes the reel result read back from SlotWon.
            EventNet.Rng = new System.Random(5);
            var p = PlayerProfile.Current;
            p.Give("gacha_observe_v1");
            long exp = p.Exp;

            ItemUse.Use(new BagEntry { Kind = BagKind.Stack, Id = "gacha_observe_v1" });
            Assert.Equal("Rank 1", TextOf(Gacha.SlotView, "ID_GACHA_ITEMRANK01"));
            Click(Gacha.SlotView, "ID_GACHA_GIFTBUTTON");

            // The ticket is used and the 100 Exp paid as soon as the gift button is pressed; the
            // result view only appears once the reels stop after 60 * 8 steps.
            Assert.Equal(0, p.Count("gacha_observe_v1"));
            Assert.Equal(exp + 100, p.Exp);
            Assert.False(Gacha.ResultView);
            Engine.Step(60 * 8);
            Assert.False(Gacha.Spinning);
            // SlotWon may hold more than one grant, so the item grant is picked out for the result
            // name while the Exp label shows +100.
            var won = Gacha.SlotWon.First(g => g.Kind == GrantKind.Item);
            Assert.Equal((EventItems.Describe(won), "+100"), (TextOf(Gacha.ResultView, "ID_GACHARESULT_ITEMNAME"), TextOf(Gacha.SlotView, "ID_GACHA_EXP")));
        }

        [Fact]
        public void CouponEarnedByDrivingIsClaimedFromTheBookOnce()
        {
            Install();
            var p = PlayerProfile.Current;
            // A minute at the wheel, as the city counts it, brings the coupon notice.
            CouponBook.Count(CouponBook.Cat.DrivingTime, 60f);
            Assert.True(CouponBook.NotifyView);

            Click(Bar(), "ID_MAINBUTTON_ADV_COUPON");
            var view = CouponBook.View;
            // The second coupon needs 10 minutes, so with 1 driven its button stays off.
            Assert.Equal(("Roadster S", "10", "1 Minutes"), (TextOf(view, "ID_COUPONBOOK_V2_CARNAME02"), TextOf(view, "ID_COUPONBOOK_CONDITIONNUM02"), TextOf(view, "ID_COUPONBOOK_CURNUM02")));
            Assert.False(view.Control("ID_COUPONBOOK_V2_BTN02").Interactable);
            Click(view, "ID_COUPONBOOK_V2_BTN01");

            // Claiming the first coupon gives its item, stamps its cell and turns the button off.
            Assert.Equal(1, p.Count("coupon_hatch_gt"));
            Assert.True(view.Control("ID_COUPONBOOK_STAMP01").gameObject.activeSelf);
            Assert.False(view.Control("ID_COUPONBOOK_V2_BTN01").Interactable);
            bool? again = null;
            // Claim reports through its callback; a second claim answers false and gives nothing
            // more.
            CouponBook.Claim(CouponBook.Slot(0, 1), ok => again = ok);
            Assert.False(again);
            Assert.Equal(1, p.Count("coupon_hatch_gt"));
        }

        [Fact]
        public void CouponCodeIsRedeemedOnceWhateverItsCaseAndAnUnknownOneIsRefused()
        {
            Install();
            // Each line of events.cfg is code=CODE:item:count; here one code gives one lucky bag.
            File.WriteAllText(Path.Combine(UnityEngine.Application.persistentDataPath, "events.cfg"), "code=DRIFT2026:i_n_luckybag_01:1\n");
            var p = PlayerProfile.Current;
            var answers = new List<bool>();

            // The first code is not listed, the second is the listed one padded and in lower case,
            // and the third repeats it.
            foreach (var code in new[] { "DRIFT2025", " drift2026 ", "DRIFT2026" }) CouponBook.RedeemCode(code, answers.Add);

            // Callback answers come back in call order: refused, redeemed after trimming and
            // ignoring case, then refused as already used.
            Assert.Equal(new[] { false, true, false }, answers);
            Assert.Equal(1, p.Count("i_n_luckybag_01"));
            // The popup shows the last refusal's text.
            Assert.Equal("This coupon code does not exist or has already been used.", TextOf(PopupDialog, "ID_POPUP_TEXT"));
        }

        [Fact]
        public void StampAlbumPacksTheCouponCategoriesIntoBandsAndClaimsFromACell()
        {
            Install();
            var p = PlayerProfile.Current;
            // 90 seconds still shows as 1 minute, so the record truncates to whole minutes.
            CouponBook.Count(CouponBook.Cat.DrivingTime, 90f);

            CouponStamp.Open();
            var view = CouponStamp.View;
            // One category has coupons: the first band is it, the second is hidden.
            Assert.Equal(new[] { (int)CouponBook.Cat.DrivingTime }, CouponStamp.RowCategories);
            Assert.Equal(("Driving Time", "       1 Minutes"), (TextOf(view, "ID_COUPONSTAMP_TITLE_SLOT0"), TextOf(view, "ID_COUPONSTAMP_RECORD_SLOT0")));
            Assert.False(view.Control("ID_COUPONSTAMP_TITLE_SLOT1").gameObject.activeSelf);
            // Band 0's cells read 1 and 10, the minutes held and needed; only the first cell's
            // coupon shows, as the second is not reached.
            Assert.Equal(("1", "10"), (TextOf(view, "ID_COUPONSTAMP_SLOT0_TEXT0"), TextOf(view, "ID_COUPONSTAMP_SLOT0_TEXT1")));
            Assert.False(view.Control("ID_COUPONSTAMP_SLOT0_COUPON_POS1").gameObject.activeSelf);
            // Clicking the coupon in a cell claims it as the book's button does: item given, stamp
            // shown, coupon hidden.
            Click(view, "ID_COUPONSTAMP_SLOT0_COUPON_POS0");

            Assert.Equal(1, p.Count("coupon_hatch_gt"));
            Assert.True(view.Control("ID_COUPONSTAMP_SLOT0_STAMP0").gameObject.activeSelf);
            Assert.False(view.Control("ID_COUPONSTAMP_SLOT0_COUPON_POS0").gameObject.activeSelf);
        }

        [Fact]
        public void PictureChosenOnTheStickersPageBecomesTheDriversMarkAndCanBeRemoved()
        {
            EnterLot(new PlayerProfile { Name = "Tester", Cars = { new OwnedCar { VehicleIndex = 1 } } });
            // The picture is written into the marks folder before the inventory opens, so the
            // Stickers page lists it as file 0.
            File.WriteAllBytes(Path.Combine(CustomMarks.Folder, "mark.jpg"), Convert.FromBase64String(Jpeg16));
            var p = PlayerProfile.Current;

            // The inventory (I), its Stickers tab, the folder's one picture.
            Commands("key I", "click ID_NDLGINVEN_TAB_STICKERIMG", "click mark file 0");

            // Choosing the file stores the mark as base64 PNG within MaxPngBytes and raises the
            // version to 1.
            Assert.Equal(1, p.CustomMarkVer);
            Assert.InRange(Convert.FromBase64String(p.CustomMark).Length, 1, CustomMarks.MaxPngBytes);
            Assert.Equal("Your mark (on both doors)", Caption("mark head"));
            Assert.True(EventSystem.StandInClick(ConsoleDevice.FindTopmost("mark clear", null)));
            // Clearing empties the mark and raises the version again, to 2, so each change counts.
            Assert.Equal(("", 2), (p.CustomMark, p.CustomMarkVer));
            Assert.Equal("Custom mark: none", Caption("mark head"));
        }

        [Fact]
        public void WidePictureIsFittedIntoTheSquareMarkAndAnUnreadableOneIsRefused()
        {
            var wide = new UnityEngine.Texture2D(40, 20);
            // A solid opaque 40 x 20 picture, twice as wide as high.
            wide.SetPixels32(Enumerable.Repeat(new UnityEngine.Color32(255, 0, 0, 255), 40 * 20).ToArray());
            string b64 = CustomMarks.ConvertBytes(UnityEngine.ImageConversion.EncodeToPNG(wide), out string error);

            Assert.Null(error);
            var mark = new UnityEngine.Texture2D(2, 2);
            UnityEngine.ImageConversion.LoadImage(mark, Convert.FromBase64String(b64));
            // 40 x 20 fills the width of the 128 square and a 64-high band in its middle.
            Assert.Equal((128, 128), (mark.width, mark.height));
            // Rows 10 and 118 fall outside the band and row 64 inside, hence alpha 0, 1, 0.
            Assert.Equal((0f, 1f, 0f), (mark.GetPixel(64, 10).a, mark.GetPixel(64, 64).a, mark.GetPixel(64, 118).a));
            // Bytes that are no image give null with a read error, and a missing path gives null
            // with its own error, so callers check the string first.
            Assert.Null(CustomMarks.ConvertBytes(new byte[] { 1, 2, 3 }, out error));
            Assert.Equal("The image could not be read.", error);
            Assert.Null(CustomMarks.Convert(Path.Combine(CustomMarks.Folder, "none.png"), out error));
            Assert.Equal("That file does not exist.", error);
        }

        [Fact]
        public void MileageEarnedOnAMitoPurchaseBuysAPartAtTheMileageCheckoutAndTheShopLogKeepsBoth()
        {
            // The custom shop opens in the city only, from the shop list.
            EnterCity(new PlayerProfile { Name = "Tester", Mito = 50000, Cars = { new OwnedCar { VehicleIndex = 1 } } });
            var p = PlayerProfile.Current;

            // The aero tab comes first: the Box One's kit for 8,000 Mito earns 80 mileage.
            Commands("key P", "click Button Open#6");
            var list = UiManager.Instance.Find(2470000);
            Click(list, "ID_VSHOP_PRODUCTLIST_BTN_BUY_LIST1");
            Click(UiManager.Instance.Find(2620000), "ID_VSHOP_BUYWISHLIST_BUY");
            // 8,000 Mito spent leaves 42,000, and 80 mileage is one point per 100 Mito.
            Assert.Equal((42000L, 80L), (p.Mito, p.Mileage));
            // The Sport Wing's week, 300 Mito, costs 30 mileage.
            Click(UiManager.Instance.Find(2410000), "ID_VSHOP_TAB_TUNNING_SPOILER");
            // The mileage button on the spoiler tab opens the mileage checkout for the first item,
            // totalling 30 for its 300 Mito week.
            Click(list, "ID_VSHOP_PRODUCTLIST_BTN_MILEAGE_LIST1");
            var checkout = UiManager.Instance.Find(2630000);
            Assert.Equal("30", TextOf(checkout, "ID_VSHOP_BUYMILEAGE_TOTAL_HANCOIN"));
            Click(checkout, "ID_VSHOP_BUYMILEAGE_BUY");

            // Mito stays at 42,000 and mileage drops 80 to 50; the list then shows the wing fitted
            // for 7 days.
            Assert.Equal((42000L, 50L), (p.Mito, p.Mileage));
            Assert.Equal("Fitted (7 D)", TextOf(list, "ID_VSHOP_PRODUCTLIST_PRICE_LIST1"));
            // The log lists newest first, each with its price in its own currency.
            Assert.Equal(new[] { ("Sport Wing", 30L, "mileage"), ("Box One Aero Kit", 8000L, "mito") },
                ShopLog.Current.Entries.Select(e => (e.Item, e.Price, e.Currency)));
        }

        [Fact]
        public void MileageCheckoutRefusesAPeriodDearerThanTheMileageHeld()
        {
            Install();
            var p = PlayerProfile.Current;
            // 50 mileage is enough for the week but not the month.
            p.Mileage = 50;
            var wing = new ShopProduct { Part = PartsCatalog.Get(81001) };

            Checkout.Show(new List<ShopProduct> { wing }, true);
            var checkout = UiManager.Instance.Find(2630000);
            // A month costs 900 Mito, 90 mileage: 40 short.
            Click(checkout, "ID_VSHOP_BUYMILEAGE_BTN_PERIOD1ST_2ND");
            Assert.Equal(("90", "40"), (TextOf(checkout, "ID_VSHOP_BUYMILEAGE_MILEAGE_PAY"), TextOf(checkout, "ID_VSHOP_BUYMILEAGE_MILEAGE_MINUS")));
            Assert.False(checkout.Control("ID_VSHOP_BUYMILEAGE_BUY").Interactable);
            int? bought = null;
            // Buy is called past the disabled button and still refuses: its callback gets 0
            // bought, and mileage and fitted parts are unchanged.
            Checkout.Buy(n => bought = n);

            Assert.Equal(0, bought);
            Assert.Equal("You do not have enough mileage.", TextOf(PopupDialog, "ID_POPUP_TEXT"));
            Assert.Equal(50, p.Mileage);
            Assert.Empty(p.Car.Parts);
        }

        [Fact]
        public void ShopLogKeepsTheNewest200EntriesAndBelongsToItsDriver()
        {
            // 201 entries, priced by their index, to pass the 200 cap by one.
            for (int i = 0; i < 201; i++) ShopLog.Add("buy", "Part " + i, i);

            Assert.Equal(200, ShopLog.Current.Entries.Count);
            // Newest first, so "Part 200" leads and "Part 1" is last, with "Part 0" dropped.
            Assert.Equal(("Part 200", "Part 1"), (ShopLog.Current.Entries[0].Item, ShopLog.Current.Entries[199].Item));
            // Another driver in the same save slot starts an empty log.
            PlayerProfile.Current = new PlayerProfile { Name = "Other" };
            Assert.Empty(ShopLog.Current.Entries);
        }

        [Fact]
        public void ProgramsCouponCodesGiveTheDrinksTheRenameKitAndABoxSetBagWhosePartsTheCarWearsAsASet()
        {
            Install();
            // The example events.cfg is copied from beside the installed files, so these codes are
            // the ones it lists.
            var play = Path.Combine(StandInInstall, "..", "..", "examples", "Play", "events.cfg");
            File.Copy(play, Path.Combine(UnityEngine.Application.persistentDataPath, "events.cfg"));
            var p = PlayerProfile.Current;

            // Three codes give one item each; the box set code gives lucky bag 03, opened next.
            foreach (var code in new[] { "mitadrink", "buffdrink", "renamekit", "boxset" }) CouponBook.RedeemCode(code);
            Assert.Equal(new[] { 1, 1, 1 }, new[] { "i_n_halloween", "i_n_buff", DriverRename.Kit }.Select(p.Count));
            ItemUse.Use(new BagEntry { Kind = BagKind.Stack, Id = "i_n_luckybag_03" });
            Click(LuckyBag.View, "ID_LUCKYBAG_GETPRIZE");
            // Using each set part from the bag fits it to the current car.
            foreach (var id in new[] { "i_set_bx_s", "i_set_bx_a", "i_set_bx_c", "i_set_bx_b" })
                ItemUse.Use(new BagEntry { Kind = BagKind.Stack, Id = id });

            // Each part's 6 points, and the set's bonus (speed +5, boost +3) once all four are on.
            Assert.Equal(new[] { 11, 6, 6, 9 }, PerfRules.Fitted(p, p.Car));
        }

        [Fact]
        public void RenameKitFromTheBagRenamesTheDriverAfterTheNameCheck()
        {
            EnterLot(new PlayerProfile { Name = "Tester", Cars = { new OwnedCar { VehicleIndex = 1 } } });
            var p = PlayerProfile.Current;
            p.Give(DriverRename.Kit);
            // A log entry from before the rename is added, to check it later still belongs to the
            // renamed driver.
            ShopLog.Add("buy", "Sport Wing (30 D)", 900);

            ItemUse.Use(new BagEntry { Kind = BagKind.Stack, Id = DriverRename.Kit });
            var view = DriverRename.View;
            var edit = view.Control("ID_NICNAME_EDIT").Input;
            // Offline the driver's own name counts as taken.
            edit.StandInType("tester");
            Click(view, "ID_NICNAME_NEW_NAMECONFIRM");
            Assert.False(view.Control("ID_NICNAME_ACCEPT").Interactable);
            edit.StandInType("Drifter_2");
            Click(view, "ID_NICNAME_NEW_NAMECONFIRM");
            // A name passing the check enables Accept, which renames, uses up the kit, starts the
            // LockDays lock and closes the panel.
            Click(view, "ID_NICNAME_ACCEPT");

            Assert.Equal("Drifter_2", p.Name);
            Assert.Equal(0, p.Count(DriverRename.Kit));
            Assert.Equal(DriverRename.LockDays, DriverRename.LockedDays);
            Assert.False(DriverRename.IsOpen);
            // The plate over the car takes the new name, and the buying history stays the driver's.
            Assert.Contains("ID_NAME_NAME  \"Drifter_2\"", Commands("wait 1", "screen"));
            Assert.Equal("Sport Wing (30 D)", ShopLog.Current.Entries.Single().Item);
        }

        [Fact]
        public void StationChargerFillsTheTankForItsLitrePriceAndKeepsTheLevel()
        {
            EnterCity(new PlayerProfile { Name = "Tester", Cars = { new OwnedCar { VehicleIndex = 1 } } });
            var p = PlayerProfile.Current;
            // The tank starts at 37.6 of 100 litres.
            MittronFuel.Set(37.6f);

            // Moon Palace's station panel opens as the car stops by it; its charger fills the tank.
            Commands(ToStation);
            Commands("click ID_ENTRANCE_RQHOUSE_MITRON", "click ID_CHARGER_FULL");
            // The gauge shows whole litres: 37 held and 62 to add, from 100 - 37.6 = 62.4.
            Assert.Equal("37L (+62L) / 100L", TextOf(MittronCharger.View, "ID_CHARGER_GAUGETEXT"));
            Commands("click ID_CHARGER_CHRAGE");

            // 62 litres at 10 Mito each cost 620.
            Assert.Equal(50000 - 620, p.Mito);
            // The level is kept in the tank file beside the save; the drive there burnt a little.
            MittronFuel.Reset();
            // The drive to the station burnt a little of the 37.6 before the 62 litres went in, so
            // the tank reads just under 100.
            Assert.InRange(MittronFuel.Litres, 99.5f, 99.6f);
        }

        /// <summary>The message box of UiPopup in the stand-in layout.</summary>
        private const int PopupDialog = 20000;

        /// <summary>The stand-in install, mounted, with the UI up.</summary>
        private void Install()
        {
            // The files are copied before mounting and the UI is ensured last, so views open
            // against the mounted data.
            CopyStandInInstall();
            Mount();
            UiManager.Ensure();
        }

        /// <summary>The HUD's main bar, as the parking lot and the city show it.</summary>
        private static NuiView Bar()
        {
            // A new Hud object is made on each call, and Show must run before its main bar is
            // returned.
            var hud = new UnityEngine.GameObject("Hud").AddComponent<Hud>();
            hud.Show();
            return hud.MainBar;
        }

        /// <summary>The text of a caption the Stickers page draws into a cell.</summary>
        private static string Caption(string cell) =>
            ConsoleDevice.FindTopmost(cell, null).GetComponentInChildren<UnityEngine.UI.Text>(true).text;

        // A 16 x 16 baseline JPEG.
        private const string Jpeg16 =
            "/9j/4AAQSkZJRgABAQEAAQABAAD/2wBDAAMCAgICAgMCAgIDAwMDBAYEBAQEBAgGBgUGCQgKCgkICQkKDA8MCgsOCwkJDRENDg8QEBEQCgwSExIQEw8QEBD/2wBDAQMDAwQDBAgEBAgQCwkLEBAQEBAQEBAQEBAQEBAQEBAQEBAQEBAQEBAQEBAQEBAQEBAQEBAQEBAQEBAQEBAQEBD/wAARCAAQABADASIAAhEBAxEB/8QAFgABAQEAAAAAAAAAAAAAAAAABwQF/8QAJBAAAQQBBAICAwAAAAAAAAAAAQIDBAYFBwgSExEiABQJMTL/xAAVAQEBAAAAAAAAAAAAAAAAAAAABv/EACMRAAECBQMFAAAAAAAAAAAAAAECEQMEBQYhABIxFRZhgeH/2gAMAwEAAhEDEQA/ABSm0mobc8HmExLUlRzzEWPkJWW+ulrsaUVAseUgslSlH9LKuPryIKuWPZdskzXmm3fX5m2nF4GlVxx/HOpx4ks51+MiU/Iaad7UcUo4tILoS4kqcWkezS0hO/HvuRp0rO6hWnWO1UisZVuFi4GFeyEpmGepa5S5SWVPuciFKRFLgSrwetnyPIB+Vb4N9mKhQMzo5po9XLdDs9d6ZVix2VEhiL9kuNPxw2gEKcDQ/rs8AuA8VAe0vdl7VOYn+27flGAUgmITjbhSmCg3BYlyeWDkMolvw4KOp1KM6iCNvngZHwetf//Z";
    }
}
