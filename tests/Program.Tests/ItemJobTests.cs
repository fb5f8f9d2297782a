using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using DriftCity.Game;
using DriftCity.Game.Services;
using DriftCity.UI;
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
            // No pool for this month's car series, so the Car Mito machine draws from the item pool.
            Write("init\\rewardgroup.xlt", TestFiles.Xlt("GroupId\tReward_Type\tItemId\tReward_Period\tReward_Count\tEtc_Value\tEtc_Str\tProbability",
                "rw_gacha_item_mito_99\tNormalItem\ti_n_00060\t0\t2\t0\t\t100"));
            Layout(Dialog(Gacha.ShopDialog, "ID_GACHA_SHOP_CARMITO ID_GACHA_SHOP_MITO"), Dialog(Gacha.PopupDialog, "ID_GACHA_SHOP_POPUP_ITEMNAME"));
            EventNet.Rng = new System.Random(1);
            var p = PlayerProfile.Current;
            p.Mito = 50000;

            Gacha.Open();
            Click(Gacha.ShopView, "ID_GACHA_SHOP_CARMITO");
            Click(Gacha.ShopView, "ID_GACHA_SHOP_CARMITO");

            // The second press falls while the capsule plays and buys nothing.
            Assert.Equal(30000, p.Mito);
            Assert.Equal(2, p.Count("i_n_00060"));
            Assert.False(Gacha.PopupView);
            Engine.Step(60 * 4);
            Assert.False(Gacha.Busy);
            Assert.Equal("i_n_00060 x2", TextOf(Gacha.PopupView, "ID_GACHA_SHOP_POPUP_ITEMNAME"));
        }

        [Fact]
        public void CouponEarnedByDeliveriesIsClaimedFromTheBookOnce()
        {
            // Row: index 1, shown, 3 deliveries (category 1), Test GT's coupon, on the grade 2 page.
            Write("init\\coupon.xlt", TestFiles.Xlt("Name\tIndex\tDisplay\tCount\tMinutes\tCarName\tCarId\tCoupon\tGrade\tCategory\tEtc",
                "gt\t1\t1\t3\t\tTest GT\t101\ti_coupon_gt\t2\t1\t0"));
            Layout(Dialog(CouponBook.Dialog, "ID_COUPONBOOK_V2_BTN01 ID_COUPONBOOK_CLOSE"));
            var p = PlayerProfile.Current;
            for (int i = 0; i < 3; i++) CouponBook.Count(CouponBook.Cat.Delivery);
            Assert.False(CouponBook.CanBuy(p, TestCar));

            CouponBook.Open();
            Click(CouponBook.View, "ID_COUPONBOOK_V2_BTN01");

            Assert.Equal(1, p.Count("i_coupon_gt"));
            Assert.True(CouponBook.CanBuy(p, TestCar));
            Assert.False(CouponBook.View.Control("ID_COUPONBOOK_V2_BTN01").Interactable);
            bool? again = null;
            CouponBook.Claim(CouponBook.Slot(0, 1), ok => again = ok);
            Assert.False(again);
            Assert.Equal(1, p.Count("i_coupon_gt"));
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
            CopyStandInInstall();
            Mount();
            UiManager.Ensure();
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
            EnterCity(new PlayerProfile { Name = "Tester", Cars = { new OwnedCar { VehicleIndex = 1 } } });
            var p = PlayerProfile.Current;
            MittronFuel.Set(37.6f);

            // Moon Palace's station panel opens as the car stops by it; its charger fills the tank.
            Commands(ToStation);
            Commands("click ID_ENTRANCE_RQHOUSE_MITRON", "click ID_CHARGER_FULL");
            Assert.Equal("37L (+62L) / 100L", TextOf(MittronCharger.View, "ID_CHARGER_GAUGETEXT"));
            Commands("click ID_CHARGER_CHRAGE");

            Assert.Equal(50000 - 620, p.Mito);
            // The level is kept in the tank file beside the save; the drive there burnt a little.
            MittronFuel.Reset();
            Assert.InRange(MittronFuel.Litres, 99.5f, 99.6f);
        }

        // A 16 x 16 baseline JPEG.
        private const string Jpeg16 =
            "/9j/4AAQSkZJRgABAQEAAQABAAD/2wBDAAMCAgICAgMCAgIDAwMDBAYEBAQEBAgGBgUGCQgKCgkICQkKDA8MCgsOCwkJDRENDg8QEBEQCgwSExIQEw8QEBD/2wBDAQMDAwQDBAgEBAgQCwkLEBAQEBAQEBAQEBAQEBAQEBAQEBAQEBAQEBAQEBAQEBAQEBAQEBAQEBAQEBAQEBAQEBD/wAARCAAQABADASIAAhEBAxEB/8QAFgABAQEAAAAAAAAAAAAAAAAABwQF/8QAJBAAAQQBBAICAwAAAAAAAAAAAQIDBAYFBwgSExEiABQJMTL/xAAVAQEBAAAAAAAAAAAAAAAAAAAABv/EACMRAAECBQMFAAAAAAAAAAAAAAECEQMEBQYhABIxFRZhgeH/2gAMAwEAAhEDEQA/ABSm0mobc8HmExLUlRzzEWPkJWW+ulrsaUVAseUgslSlH9LKuPryIKuWPZdskzXmm3fX5m2nF4GlVxx/HOpx4ks51+MiU/Iaad7UcUo4tILoS4kqcWkezS0hO/HvuRp0rO6hWnWO1UisZVuFi4GFeyEpmGepa5S5SWVPuciFKRFLgSrwetnyPIB+Vb4N9mKhQMzo5po9XLdDs9d6ZVix2VEhiL9kuNPxw2gEKcDQ/rs8AuA8VAe0vdl7VOYn+27flGAUgmITjbhSmCg3BYlyeWDkMolvw4KOp1KM6iCNvngZHwetf//Z";
    }
}
