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
        private readonly System.Random rng = EventNet.Rng;

        public ItemJobTests()
        {
            UseCars(TestCar);
            GlobalText();
            PlayerProfile.Current = new PlayerProfile { Name = "Tester", Level = 10, Cars = { new OwnedCar { VehicleIndex = 1 } } };
        }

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
            EventNet.Rng = new System.Random(1);
            var p = PlayerProfile.Current;
            p.Mito = 50000;

            Gacha.Open(); // BAR
            Assert.Equal(new[] { "Lucky Bag", "Gotcha Slot Ticket V1" }, new[] { 0, 1 }.Select(i => TextOf(Gacha.ShopView, $"ID_GACHA_SHOP_ITEM_NAME{i:00}")));
            Click(Gacha.ShopView, "ID_GACHA_SHOP_CARMITO");
            Click(Gacha.ShopView, "ID_GACHA_SHOP_CARMITO");

            // The second press falls while the capsule plays and buys nothing.
            Assert.Equal(30000, p.Mito);
            string prize = Gacha.LastWon.Single().ItemId;
            Assert.Equal(1, p.Count(prize));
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
            p.Mito = 99999;
            Gacha.Open();

            Click(Gacha.ShopView, "ID_GACHA_SHOP_TYPESEL_LEFT");
            Assert.Equal("100 Coin = 100,000 Mito", TextOf(Gacha.ShopView, "ID_GACHA_SHOP_GACHA_COST"));
            Click(Gacha.ShopView, "ID_GACHA_SHOP_CARCOIN");

            Assert.Equal("You do not have enough Mito for this transaction.", TextOf(PopupDialog, "ID_POPUP_TEXT"));
            Assert.Equal(99999, p.Mito);
            Assert.Empty(p.Items);
            Assert.False(Gacha.Busy);
        }

        [Fact]
        public void LuckyBagGivesEveryPrizeOfItsPoolOnceTheDriverHasItsLevel()
        {
            Install();
            var p = PlayerProfile.Current;
            p.Level = 9;
            p.Give("i_n_luckybag_01");
            p.Give("i_n_luckybag_02");

            // The racer's bag wants level 10: refused, and kept.
            ItemUse.Use(new BagEntry { Kind = BagKind.Stack, Id = "i_n_luckybag_02" });
            Assert.Equal("Your current level is not high enough.", TextOf(PopupDialog, "ID_POPUP_TEXT"));
            Assert.False(LuckyBag.IsOpen);
            Assert.Equal(1, p.Count("i_n_luckybag_02"));

            long mito = p.Mito;
            ItemUse.Use(new BagEntry { Kind = BagKind.Stack, Id = "i_n_luckybag_01" });
            Click(LuckyBag.View, "ID_LUCKYBAG_GETPRIZE");
            Assert.Equal((0, 3, 1, mito + 2000), (p.Count("i_n_luckybag_01"), p.Count("i_n_00049"), p.Count("lotto_scratchies_Natura"), p.Mito));
            // One prize comes out a second.
            Engine.Step(60 * 4);
            Assert.Equal(new[] { "Obtained 3 Mission Token", "Obtained 1 Natura Scratch Card", "2,000 Mito", "" },
                Enumerable.Range(1, 4).Select(i => TextOf(LuckyBag.View, "ID_LUCKYBAG_ITEMTEXT_" + i)));
        }

        [Fact]
        public void TokenBookTradesTokensOnlyForTheExchangesTheyCover()
        {
            Install();
            var p = PlayerProfile.Current;
            p.Give(TokenBook.MissionToken, 3);

            // Using a token opens its book.
            ItemUse.Use(new BagEntry { Kind = BagKind.Stack, Id = TokenBook.MissionToken });
            var view = TokenBook.View;
            Assert.Equal(("3", "Dew Scratch Card 1"), (TextOf(view, "ID_TOKENBOOK_TOKENCOUNT"), TextOf(view, "ID_TOKENBOOK_ITEMNAME01")));
            Assert.False(view.Control("ID_TOKENBOOK_BUTTON02").Interactable);
            Click(view, "ID_TOKENBOOK_BUTTON01");
            Click(UiManager.Instance.Find(PopupDialog), "ID_POPUP_YES");

            Assert.Equal((0, 1), (p.Count(TokenBook.MissionToken), p.Count("lotto_scratchies_Dew")));
            Assert.False(view.Control("ID_TOKENBOOK_BUTTON01").Interactable);
            Assert.False(TokenBook.ExchangeOffline(p, 0).Ok);
        }

        [Fact]
        public void ScratchCardBoughtFromTheShopListRevealsThreePrizesAndCountsTowardTheDay()
        {
            Install();
            EventNet.Rng = new System.Random(3);
            var p = PlayerProfile.Current;
            p.Mito = 15000;

            Menus.ScratchCards();
            Assert.True(EventSystem.StandInClick(ConsoleDevice.FindTopmost("Button Buy#2", null)));
            Assert.Equal("You do not have enough Mito for this transaction.", TextOf(PopupDialog, "ID_POPUP_TEXT"));
            Assert.True(EventSystem.StandInClick(ConsoleDevice.FindTopmost("Button Buy#1", null)));
            Assert.Equal((5000, 1), (p.Mito, p.Count("lotto_scratchies_Natura")));

            ItemUse.Use(new BagEntry { Kind = BagKind.Stack, Id = "lotto_scratchies_Natura" });
            Click(Lotto.View, "ID_LOTTO_GETPRIZE");
            Assert.Equal(0, p.Count("lotto_scratchies_Natura"));
            Assert.Equal(3, Lotto.LastPrizes.Count);
            Assert.Equal(1, Lotto.Gauge().cards);
            Engine.Step(60 * 6 + 1);
            Assert.True(Lotto.Done);
            Assert.Equal(Lotto.LastPrizes.Select(EventItems.Describe), Enumerable.Range(1, 3).Select(c => TextOf(Lotto.View, "ID_LOTTO_PRIZETEXT_" + c)));
        }

        [Fact]
        public void SlotTicketSpinsTheReelsAndPaysItsGradeInExp()
        {
            Install();
            EventNet.Rng = new System.Random(5);
            var p = PlayerProfile.Current;
            p.Give("gacha_observe_v1");
            long exp = p.Exp;

            ItemUse.Use(new BagEntry { Kind = BagKind.Stack, Id = "gacha_observe_v1" });
            Assert.Equal("Rank 1", TextOf(Gacha.SlotView, "ID_GACHA_ITEMRANK01"));
            Click(Gacha.SlotView, "ID_GACHA_GIFTBUTTON");

            Assert.Equal(0, p.Count("gacha_observe_v1"));
            Assert.Equal(exp + 100, p.Exp);
            Assert.False(Gacha.ResultView);
            Engine.Step(60 * 8);
            Assert.False(Gacha.Spinning);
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

            CouponBook.Open(); // BAR
            var view = CouponBook.View;
            Assert.Equal(("Roadster S", "10", "1 Minutes"), (TextOf(view, "ID_COUPONBOOK_V2_CARNAME02"), TextOf(view, "ID_COUPONBOOK_CONDITIONNUM02"), TextOf(view, "ID_COUPONBOOK_CURNUM02")));
            Assert.False(view.Control("ID_COUPONBOOK_V2_BTN02").Interactable);
            Click(view, "ID_COUPONBOOK_V2_BTN01");

            Assert.Equal(1, p.Count("coupon_hatch_gt"));
            Assert.True(view.Control("ID_COUPONBOOK_STAMP01").gameObject.activeSelf);
            Assert.False(view.Control("ID_COUPONBOOK_V2_BTN01").Interactable);
            bool? again = null;
            CouponBook.Claim(CouponBook.Slot(0, 1), ok => again = ok);
            Assert.False(again);
            Assert.Equal(1, p.Count("coupon_hatch_gt"));
        }

        [Fact]
        public void CouponCodeIsRedeemedOnceWhateverItsCaseAndAnUnknownOneIsRefused()
        {
            Install();
            File.WriteAllText(Path.Combine(UnityEngine.Application.persistentDataPath, "events.cfg"), "code=DRIFT2026:i_n_luckybag_01:1\n");
            var p = PlayerProfile.Current;
            var answers = new List<bool>();

            foreach (var code in new[] { "DRIFT2025", " drift2026 ", "DRIFT2026" }) CouponBook.RedeemCode(code, answers.Add);

            Assert.Equal(new[] { false, true, false }, answers);
            Assert.Equal(1, p.Count("i_n_luckybag_01"));
            Assert.Equal("This coupon code does not exist or has already been used.", TextOf(PopupDialog, "ID_POPUP_TEXT"));
        }

        [Fact]
        public void StampAlbumPacksTheCouponCategoriesIntoBandsAndClaimsFromACell()
        {
            Install();
            var p = PlayerProfile.Current;
            CouponBook.Count(CouponBook.Cat.DrivingTime, 90f);

            CouponStamp.Open();
            var view = CouponStamp.View;
            // One category has coupons: the first band is it, the second is hidden.
            Assert.Equal(new[] { (int)CouponBook.Cat.DrivingTime }, CouponStamp.RowCategories);
            Assert.Equal(("Driving Time", "       1 Minutes"), (TextOf(view, "ID_COUPONSTAMP_TITLE_SLOT0"), TextOf(view, "ID_COUPONSTAMP_RECORD_SLOT0")));
            Assert.False(view.Control("ID_COUPONSTAMP_TITLE_SLOT1").gameObject.activeSelf);
            Assert.Equal(("1", "10"), (TextOf(view, "ID_COUPONSTAMP_SLOT0_TEXT0"), TextOf(view, "ID_COUPONSTAMP_SLOT0_TEXT1")));
            Assert.False(view.Control("ID_COUPONSTAMP_SLOT0_COUPON_POS1").gameObject.activeSelf);
            Click(view, "ID_COUPONSTAMP_SLOT0_COUPON_POS0");

            Assert.Equal(1, p.Count("coupon_hatch_gt"));
            Assert.True(view.Control("ID_COUPONSTAMP_SLOT0_STAMP0").gameObject.activeSelf);
            Assert.False(view.Control("ID_COUPONSTAMP_SLOT0_COUPON_POS0").gameObject.activeSelf);
        }

        [Fact]
        public void JpegInTheStickersFolderBecomesTheDriversRoofMark()
        {
            File.WriteAllBytes(Path.Combine(CustomMarks.Folder, "mark.jpg"), Convert.FromBase64String(Jpeg16));
            var p = PlayerProfile.Current;
            (bool ok, string error) result = default;

            CustomMarks.Import(CustomMarks.FolderImages().Single(), (ok, error) => result = (ok, error));

            Assert.Equal((true, (string)null), result);
            Assert.Equal(1, p.CustomMarkVer);
            Assert.InRange(Convert.FromBase64String(p.CustomMark).Length, 1, CustomMarks.MaxPngBytes);
            // The square picture fills the whole square mark, with no transparent border.
            var mark = CustomMarks.Own();
            Assert.Equal(mark.width, mark.height);
            Assert.Equal(1f, mark.GetPixel(0, 0).a);
        }

        [Fact]
        public void MileageCheckoutBuysThePaintForPointsAndLogsIt()
        {
            Layout(Dialog(2630000, "ID_VSHOP_BUYMILEAGE_BUY ID_VSHOP_BUYMILEAGE_TOTAL_HANCOIN"));
            var p = PlayerProfile.Current;
            p.Mileage = 500;
            var paint = new PaintItem { UniqueId = 7001, Item = "i_paint_red", Name = "Red", Price = 3000 };

            Checkout.Show(new List<ShopProduct> { new ShopProduct { Paint = paint } }, true);
            var view = UiManager.Instance.Find(2630000);
            Assert.Equal("300", TextOf(view, "ID_VSHOP_BUYMILEAGE_TOTAL_HANCOIN"));
            Click(view, "ID_VSHOP_BUYMILEAGE_BUY");

            Assert.Equal(200, p.Mileage);
            Assert.Equal((1, 7001), (p.ItemCount(7001), p.Cars[0].PaintItem));
            var entry = ShopLog.Current.Entries.Single();
            Assert.Equal(("buy", "Red", 300L, "mileage"), (entry.Kind, entry.Item, entry.Price, entry.Currency));
        }

        [Fact]
        public void RenameKitFromTheBagRenamesTheDriverAfterTheNameCheck()
        {
            Layout(Dialog(DriverRename.Dialog, "ID_NICNAME_NEW_NAMECONFIRM ID_NICNAME_ACCEPT", edits: "ID_NICNAME_EDIT"));
            var p = PlayerProfile.Current;
            p.Give(DriverRename.Kit);

            ItemUse.Use(new BagEntry { Kind = BagKind.Stack, Id = DriverRename.Kit });
            var view = DriverRename.View;
            var edit = view.Control("ID_NICNAME_EDIT").Input;
            // Offline the driver's own name counts as taken.
            edit.StandInType("tester");
            Click(view, "ID_NICNAME_NEW_NAMECONFIRM");
            Assert.False(view.Control("ID_NICNAME_ACCEPT").Interactable);
            edit.StandInType("Drifter_2");
            Click(view, "ID_NICNAME_NEW_NAMECONFIRM");
            Click(view, "ID_NICNAME_ACCEPT");

            Assert.Equal("Drifter_2", p.Name);
            Assert.Equal(0, p.Count(DriverRename.Kit));
            Assert.Equal(DriverRename.LockDays, DriverRename.LockedDays);
            Assert.False(DriverRename.IsOpen);
        }

        [Fact]
        public void StationChargerFillsTheTankForItsLitrePriceAndKeepsTheLevel()
        {
            Layout(Dialog(MittronCharger.Dialog, "ID_CHARGER_FULL ID_CHARGER_CHRAGE ID_CHARGER_GAUGETEXT"));
            var p = PlayerProfile.Current;
            p.Mito = 10000;
            MittronFuel.Set(37.6f);

            var view = MittronCharger.Open();
            Click(view, "ID_CHARGER_FULL");
            Assert.Equal("37L (+62L) / 100L", TextOf(view, "ID_CHARGER_GAUGETEXT"));
            Click(view, "ID_CHARGER_CHRAGE");

            Assert.Equal(10000 - 620, p.Mito);
            // The level is kept in the tank file beside the save.
            MittronFuel.Reset();
            Assert.Equal(99.6f, MittronFuel.Litres, 3);
        }

        /// <summary>The message box of UiPopup in the stand-in layout.</summary>
        private const int PopupDialog = 20000;

        /// <summary>The stand-in install, mounted, with the UI up.</summary>
        private void Install()
        {
            CopyStandInInstall();
            Mount();
            UiManager.Ensure();
        }

        /// <summary>The HUD's main bar, as the parking lot and the city show it.</summary>
        private static NuiView Bar()
        {
            var hud = new UnityEngine.GameObject("Hud").AddComponent<Hud>();
            hud.Show();
            return hud.MainBar;
        }

        // A 16 x 16 baseline JPEG.
        private const string Jpeg16 =
            "/9j/4AAQSkZJRgABAQEAAQABAAD/2wBDAAMCAgICAgMCAgIDAwMDBAYEBAQEBAgGBgUGCQgKCgkICQkKDA8MCgsOCwkJDRENDg8QEBEQCgwSExIQEw8QEBD/2wBDAQMDAwQDBAgEBAgQCwkLEBAQEBAQEBAQEBAQEBAQEBAQEBAQEBAQEBAQEBAQEBAQEBAQEBAQEBAQEBAQEBAQEBD/wAARCAAQABADASIAAhEBAxEB/8QAFgABAQEAAAAAAAAAAAAAAAAABwQF/8QAJBAAAQQBBAICAwAAAAAAAAAAAQIDBAYFBwgSExEiABQJMTL/xAAVAQEBAAAAAAAAAAAAAAAAAAAABv/EACMRAAECBQMFAAAAAAAAAAAAAAECEQMEBQYhABIxFRZhgeH/2gAMAwEAAhEDEQA/ABSm0mobc8HmExLUlRzzEWPkJWW+ulrsaUVAseUgslSlH9LKuPryIKuWPZdskzXmm3fX5m2nF4GlVxx/HOpx4ks51+MiU/Iaad7UcUo4tILoS4kqcWkezS0hO/HvuRp0rO6hWnWO1UisZVuFi4GFeyEpmGepa5S5SWVPuciFKRFLgSrwetnyPIB+Vb4N9mKhQMzo5po9XLdDs9d6ZVix2VEhiL9kuNPxw2gEKcDQ/rs8AuA8VAe0vdl7VOYn+27flGAUgmITjbhSmCg3BYlyeWDkMolvw4KOp1KM6iCNvngZHwetf//Z";
    }
}
