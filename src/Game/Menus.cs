/*
 * Builds the remaining menus: a Shops list whose rows open each shop, a classic car dealer panel
 * with a live 3D preview, scratch cards, a paint shop, per-city and parking-lot maps with a moving
 * player marker and click-to-drive, and a travel list. The classic dealer keeps all its state in
 * static fields. ClassicCarShop sets these fields, builds an off-screen camera, render texture and
 * showroom, and binds the panel's buttons. Each button changes the index, paint, class or tab and
 * then calls RefreshDealer, which redraws plates, gauges, buttons and the preview car. Closing the
 * panel by any route ends in ReleaseDealerScene. Buy, sell and paint go through Progress calls
 * whose callbacks refresh the view only when the result is Ok.
 */
using System.Collections.Generic;
using System.Linq;
using DriftCity.Net;
using DriftCity.UI;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Graphic = UnityEngine.UI.Graphic;
using Image = UnityEngine.UI.Image;

namespace DriftCity.Game
{
    /// <summary>
    /// The remaining menus: garage, shop, paint, inventory, world map, travel, options.
    /// </summary>
    public static class Menus
    {
        /// <summary>
        /// Both properties are read on every access, so they always reach the profile and UI
        /// manager that are current at that moment rather than ones captured earlier.
        /// </summary>
        static PlayerProfile P => PlayerProfile.Current;
        static UiManager Ui => UiManager.Instance;

        /// <summary>
        /// Only the showroom and the preview car are moved onto this layer, and the dealer camera
        /// renders nothing else, so the rest of the scene never shows in the preview.
        /// </summary>
        const int PreviewLayer = 30;
        static readonly Vector3 DealerBase = new Vector3(0, -3000, 0);
        /// <summary>
        /// In buy mode dealerIndex points into dealerCars, the class-filtered catalogue; in sell
        /// mode it points into P.Cars instead. dealerClass 0 means all classes, and dealerPaint is
        /// the chosen colour slot, 0 to 3.
        /// </summary>
        static List<VehicleInfo> dealerCars;
        static int dealerIndex, dealerPaint, dealerClass;
        static bool dealerSell;
        static GameObject dealerPreview, dealerShowroom;
        static Camera dealerCam;
        static RenderTexture dealerRt;
        static RawImage dealerLayer;
        static NuiView dealerView;

        public static void Garage() { OriginalMenus.Garage(); }

        public static void Shop()
        {
            OriginalMenus.Close();
            var rows = new[] {
                new ListWindow.Row("Car dealer", "Buy new cars for your garage (all classes V1-V9)", "Open", () => CarShop(false)),
                new ListWindow.Row("Reseller", "Sell cars back to the dealer", "Open", () => CarShop(true)),
                new ListWindow.Row("Rental cars", "Rent a car for a few days", "Open", () => { ListWindow.CloseOpen(); Services.RentalCars.Open(); }),
                new ListWindow.Row("Name change kit", "Change your driver name (i_changenick)", "Buy", () => { ListWindow.CloseOpen(); Services.DriverRename.BuyKit(null); }),
                new ListWindow.Row("Scratch cards", "Instant scratch cards, three prizes each (use them from the inventory)", "Open", ScratchCards),
                new ListWindow.Row("Auction House", "Buy from other drivers; register items from the inventory's Auction page", "Open",
                    () => { ListWindow.CloseOpen(); AuctionHouse.Open(); }),
                new ListWindow.Row("Custom shop", "Aero kits, bumpers, hoods, wings, wheels, booster flames, neon", "Open", CustomShop),
                new ListWindow.Row("Tuning shop", "Upgrade your current car to its next grade", "Open", Tuning),
                new ListWindow.Row("Parts shop", "Performance parts: buy, enhance, grind, combine", "Open", WorkshopMenus.PartsShop),
                new ListWindow.Row("Manufacturing", "Skill books and crafting from materials, dust and kits", "Open", WorkshopMenus.Manufacturing),
                new ListWindow.Row("Licences", "Earn licences and mount one for its bonus", "Open", WorkshopMenus.Licences),
                new ListWindow.Row("Paint shop", "Repaint your current car (solid, two-tone and glossy)", "Open", PaintShop),
                new ListWindow.Row("Garage", "Switch between your cars", "Open", Garage),
            };
            // N0 prints the Mito with group separators and no decimals, e.g. 1234567 becomes
            // 1,234,567 in an English culture.
            ListWindow.Show("Shops", rows, $"Mito {P.Mito:N0}");
        }

        /// <summary>
        /// The view is tested with Unity's object truthiness, so a panel that has already been
        /// destroyed counts as closed.
        /// </summary>
        public static bool DealerOpen => dealerView || AdvancedDealer.IsOpen;

        static void SetLayer(GameObject go, int layer)
        {
            // Inactive children are included, so parts that are hidden now still land on the
            // preview layer if they are shown later.
            foreach (var t in go.GetComponentsInChildren<Transform>(true)) t.gameObject.layer = layer;
        }

        public static void CarShop(bool sell = false)
        {
            // Any nonzero CarShop value, including the default of 1 when the key is absent, routes
            // to the advanced dealer; only an explicit 0 keeps the classic panel.
            if (GlobalContent.Int("CarShop", 1) != 0) { ListWindow.CloseOpen(); CloseDealer(); AdvancedDealer.Open(sell); return; }
            ClassicCarShop(sell);
        }

        /// <summary>The classic dealer panel; buying still goes through the usual checks.</summary>
        public static void ClassicCarShop(bool sell = false)
        {
            ListWindow.CloseOpen();
            // Closing any earlier dealer first means a second open does not leave a previous
            // camera, texture or showroom behind.
            CloseDealer();
            dealerSell = sell;
            dealerClass = 0;
            // Because the class was just reset to 0, this filter yields the full catalogue in its
            // sorted order.
            FilterDealer();
            dealerIndex = 0;
            dealerPaint = 0;
            dealerView = Ui.Open(3260000);
            // The cleanup component ties the scene's lifetime to the panel, so the scene is
            // released even when something other than CloseDealer destroys the view.
            dealerView.gameObject.AddComponent<DealerCleanup>();
            dealerView.SetVisible("ID_AUTOSHOP_CARCOMPARE_BUTTON", false);
            dealerView.SetVisible("ID_AUTOSHOP_GROWTHGRAPH_BUTTON", false);
            dealerView.SetVisible("ID_AUTOSHOP_ASSIST", false);
            dealerView.SetVisible("ID_AUTOSHOP_NEEDCOUPON", false);
            dealerView.SetVisible("ID_AUTOSHOP_CARRIDESTATUS", false);
            // A showroom on a private layer far below the world gives us a camera
            // whose output we can paint onto the panel's preview picture.
            dealerRt = new RenderTexture(1024, 768, 24,
                SystemInfo.SupportsRenderTextureFormat(RenderTextureFormat.ARGBHalf)
                    ? RenderTextureFormat.ARGBHalf : RenderTextureFormat.ARGB32);
            dealerCam = new GameObject("Dealer Camera").AddComponent<Camera>();
            dealerCam.clearFlags = CameraClearFlags.SolidColor;
            dealerCam.backgroundColor = Color.black;
            dealerCam.targetTexture = dealerRt;
            dealerCam.gameObject.AddComponent<GarageLighting>();
            dealerCam.fieldOfView = 60;
            dealerCam.nearClipPlane = 0.4f;
            dealerCam.farClipPlane = 64f;
            // The camera sits 8 units behind and 2 above the base and looks at a point 1.1 to the
            // left and 1.2 up, where the preview car is built.
            dealerCam.transform.position = DealerBase + new Vector3(0, 2.0f, -8f);
            dealerCam.transform.LookAt(DealerBase + new Vector3(-1.1f, 1.2f, 0));
            // The showroom model is optional; without the file the car is drawn alone on the
            // camera's black background.
            if (DriftCityData.Files.Exists(@"autoshop\autoshop.nif"))
            {
                dealerShowroom = new NifSceneBuilder { LogErrors = false }.Load(@"autoshop\autoshop.nif");
                dealerShowroom.transform.position = DealerBase;
                SetLayer(dealerShowroom, PreviewLayer);
            }
            // With PreviewLayer at 30 the mask is 1 << 30, a single bit, so only objects on that
            // layer are rendered.
            dealerCam.cullingMask = 1 << PreviewLayer;
            // The preview layer takes the panel's place among the screen layers.
            dealerLayer = Ui.Layer("Dealer Preview", dealerView.transform.GetSiblingIndex());
            dealerLayer.texture = dealerRt;
            RefreshDealer();

            // Stepping back wraps around: with n = 5 and index 0, (0 + 5 - 1) % 5 gives 4.
            // DealerCount follows the active tab, and when n is 0 the index is left as it is.
            Ui.On("ID_AUTOSHOP_PREVCAR", _ => { int n = DealerCount; if (n > 0) dealerIndex = (dealerIndex + n - 1) % n; RefreshDealer(); });
            Ui.On("ID_AUTOSHOP_NEXTCAR", _ => { int n = DealerCount; if (n > 0) dealerIndex = (dealerIndex + 1) % n; RefreshDealer(); });
            for (int slot = 1; slot <= 4; slot++)
            {
                // The loop variable is copied per iteration so each handler keeps its own paint
                // slot: button 1 sets paint 0, and button 4 sets paint 3.
                int paint = slot - 1;
                Ui.On("ID_AUTOSHOP_CARCOLOR_" + slot, _ => { dealerPaint = paint; RefreshDealer(); });
            }
            Ui.On("ID_AUTOSHOP_BUY_BUTTON", _ => BuyDealerCar());
            Ui.On("ID_AUTOSHOP_SELL_BUTTON", _ => SellDealerCar());
            // Only the buy tab refilters the catalogue; the sell tab lists P.Cars, which needs no
            // filtering.
            Ui.On("ID_AUTOSHOP_TAB_BUY", _ => { dealerSell = false; dealerIndex = 0; FilterDealer(); RefreshDealer(); });
            Ui.On("ID_AUTOSHOP_TAB_SELL", _ => { dealerSell = true; dealerIndex = 0; RefreshDealer(); });
            Ui.On("ID_AUTOSHOP_GRADE_ALL", _ => { dealerClass = 0; dealerIndex = 0; FilterDealer(); RefreshDealer(); });
            for (int g = 1; g <= 9; g++)
            {
                // cls is copied for the same reason as paint above: each grade button must filter
                // by its own class, 1 to 9.
                int cls = g;
                Ui.On("ID_AUTOSHOP_GRADE_" + g, _ => { dealerClass = cls; dealerIndex = 0; FilterDealer(); RefreshDealer(); });
            }
            Ui.On("ID_AUTOSHOP_ESC", _ => CloseDealer());
        }

        static int DealerCount => dealerSell ? P.Cars.Count : dealerCars.Count;
        /// <summary>
        /// Class 0 keeps every car. The rest are sorted by grade, then required level, then price,
        /// so two V3 cars that both need level 10 appear cheapest first.
        /// </summary>
        static void FilterDealer() =>
            dealerCars = GameTables.PlayerCars.Where(c => dealerClass == 0 || c.Grade == dealerClass)
                .OrderBy(c => c.Grade).ThenBy(c => c.ReqLevel).ThenBy(c => ShopData.CarPrice(c)).ToList();

        static void RefreshDealer()
        {
            // Controls for buy and sell are toggled first, then the sell tab hands off to
            // RefreshReseller, while the buy tab continues below.
            var v = dealerView;
            v.SetVisible("ID_AUTOSHOP_BUY_BUTTON", !dealerSell);
            v.SetVisible("ID_AUTOSHOP_BUYPRICEIMG", !dealerSell);
            v.SetVisible("ID_AUTOSHOP_BUYREQUIRELEV", !dealerSell);
            v.SetVisible("ID_AUTOSHOP_SELL_BUTTON", dealerSell);
            v.SetVisible("ID_AUTOSHOP_SELLPRICEIMG", dealerSell);
            for (int g = 1; g <= 4; g++)
            {
                v.SetVisible("ID_AUTOSHOP_CARCOLOR_" + g, !dealerSell);
                v.SetVisible("ID_AUTOSHOP_BUYCARCOLOR_" + g, !dealerSell);
            }
            v.SetVisible("ID_AUTOSHOP_GRADE_ALL", !dealerSell);
            for (int g = 1; g <= 9; g++) v.SetVisible("ID_AUTOSHOP_GRADE_" + g, !dealerSell);
            v.SetText("ID_AUTOSHOP_MYMITO", $"{P.Mito:N0}");
            if (dealerSell) { RefreshReseller(); return; }
            // An empty class has no car to index, so the page is blanked, gauges are zeroed, Buy
            // is disabled and any preview is removed before returning.
            if (dealerCars.Count == 0)
            {
                OriginalMenus.Plate(v, "ID_AUTOSHOP_CARNAMEPOS", "No cars in this class", null);
                foreach (var id in new[] { "PRICE", "BUYREQUIRELEV", "GRADE" }) v.SetText("ID_AUTOSHOP_" + id, "");
                foreach (var id in new[] { "CARGRADEPOS", "CARNAMEPOS_PREV", "CARNAMEPOS_NEXT", "CARGRADEPOS_PREV", "CARGRADEPOS_NEXT",
                    "CAREMBLEMPOS", "CARHAVESTATUS" })
                    v.SetVisible("ID_AUTOSHOP_" + id, false);
                ShowStats(v, (0, 0, 0, 0));
                v.SetEnabled("ID_AUTOSHOP_BUY_BUTTON", false);
                if (dealerPreview) Object.Destroy(dealerPreview);
                return;
            }
            // The clamp keeps the index valid after a class filter shrinks the list, e.g. index 7
            // in a list of 3 becomes 2.
            dealerIndex = Mathf.Clamp(dealerIndex, 0, dealerCars.Count - 1);
            var car = dealerCars[dealerIndex];
            int price = ShopData.CarPrice(car);
            // The neighbours wrap at both ends; with a single car, prev and next are that same
            // car.
            var prev = dealerCars[(dealerIndex + dealerCars.Count - 1) % dealerCars.Count];
            var next = dealerCars[(dealerIndex + 1) % dealerCars.Count];
            DealerPlates(v, car, ShopData.Grade(car, 0), prev, next);

            v.SetText("ID_AUTOSHOP_PRICE", $"{price:N0}");
            v.SetText("ID_AUTOSHOP_BUYREQUIRELEV", $"Lv {car.ReqLevel}");
            // Ownership is matched by vehicle index, so owning any copy of a model hides Buy and
            // shows the owned mark.
            bool own = P.Cars.Any(c => c.VehicleIndex == car.Index);
            v.SetText("ID_AUTOSHOP_CARHAVESTATUS", "");
            v.SetVisible("ID_AUTOSHOP_CARHAVESTATUS", own);
            v.SetText("ID_AUTOSHOP_GRADE", $"Class V{car.Grade}   {dealerIndex + 1}/{dealerCars.Count}");
            ShowStats(v, ShopData.Stats(car, null));
            for (int g = 1; g <= 4; g++)
            {
                var sw = v.Control("ID_AUTOSHOP_BUYCARCOLOR_" + g);
                // The swatches take the car's factory colours for slots 0 to 3. The selectors show
                // the chosen slot at full alpha and the others at 0.2.
                if (sw) foreach (var ri in sw.GetComponentsInChildren<RawImage>()) ri.color = CarFactory.FactoryColor(car, g - 1);
                var cs = v.Control("ID_AUTOSHOP_CARCOLOR_" + g);
                if (cs) foreach (var ri in cs.GetComponentsInChildren<RawImage>()) ri.color = new Color(1, 1, 1, g - 1 == dealerPaint ? 1f : 0.2f);
            }
            // This only greys the button; BuyDealerCar repeats these checks and adds the mission
            // and coupon checks.
            v.SetEnabled("ID_AUTOSHOP_BUY_BUTTON", !own && P.Level >= car.ReqLevel && P.Mito >= price);
            if (dealerPreview) Object.Destroy(dealerPreview);
            // The old preview is destroyed first so only one car sits at the base; the new one is
            // turned 210 degrees around Y.
            dealerPreview = CarFactory.BuildVisual(car, dealerPaint, DealerBase,
                Quaternion.Euler(0, 210, 0));
            SetLayer(dealerPreview, PreviewLayer);
        }

        /// <summary>The car plate, the golden second plate and the maker logo.</summary>
        static void DealerPlates(NuiView v, VehicleInfo car, CarGrade grade, VehicleInfo prev, VehicleInfo next)
        {
            v.SetVisible("ID_AUTOSHOP_CARGRADEPOS", true);
            v.SetVisible("ID_AUTOSHOP_CAREMBLEMPOS", true);
            // The grade's own UI name wins when there is one; otherwise the car's base name is
            // shown.
            OriginalMenus.Plate(v, "ID_AUTOSHOP_CARNAMEPOS", grade?.UiName ?? car.UiName, car);
            OriginalMenus.Emblem(v, "ID_AUTOSHOP_CARGRADEPOS", grade);
            OriginalMenus.MakerEmblem(v, "ID_AUTOSHOP_CAREMBLEMPOS", car.Maker);
            // A null neighbour hides its plate and emblem, which happens in sell mode when the
            // player owns a single car.
            foreach (var (pos, nb) in new[] { ("PREV", prev), ("NEXT", next) })
            {
                v.SetVisible("ID_AUTOSHOP_CARNAMEPOS_" + pos, nb != null);
                v.SetVisible("ID_AUTOSHOP_CARGRADEPOS_" + pos, nb != null);
                if (nb != null)
                {
                    OriginalMenus.Plate(v, "ID_AUTOSHOP_CARNAMEPOS_" + pos, nb.UiName, nb);
                    OriginalMenus.Emblem(v, "ID_AUTOSHOP_CARGRADEPOS_" + pos, ShopData.Grade(nb, 0));
                }
            }
        }

        static void ShowStats(NuiView v, (int, int, int, int) st)
        {
            // Each value is drawn as a fraction of 300, so 150 fills half the bar, and anything
            // above 300 is clamped to full inside SetBar. The text always shows the raw number.
            foreach (var (name, val) in new[] { ("SPEED", st.Item1), ("ACCEL", st.Item2), ("CRASH", st.Item3), ("BOOST", st.Item4) })
            {
                SetBar(v.Control("ID_AUTOSHOP_GAUGE_" + name), val / 300f);
                v.SetText("ID_AUTOSHOP_GAUGE_" + name + "TEXT", $"({val})");
            }
        }

        static void RefreshReseller()
        {
            var v = dealerView;
            // In sell mode the index runs over the player's own cars, and the grade and price come
            // from the owned entry rather than the catalogue.
            dealerIndex = Mathf.Clamp(dealerIndex, 0, P.Cars.Count - 1);
            var owned = P.Cars[dealerIndex];
            var car = GameTables.Car(owned.VehicleIndex);
            var grade = ShopData.Grade(car, owned.Grade);
            int price = ShopData.SellPrice(car, owned);
            int n = P.Cars.Count;
            // Neighbours exist only when there are at least two cars; with one car both plates are
            // hidden.
            DealerPlates(v, car,
                grade,
                n > 1 ? GameTables.Car(P.Cars[(dealerIndex + n - 1) % n].VehicleIndex) : null,
                n > 1 ? GameTables.Car(P.Cars[(dealerIndex + 1) % n].VehicleIndex) : null);
            v.SetText("ID_AUTOSHOP_PRICE", $"{price:N0}");

            v.SetText("ID_AUTOSHOP_CARHAVESTATUS", "");
            v.SetVisible("ID_AUTOSHOP_CARHAVESTATUS", true);
            v.SetText("ID_AUTOSHOP_GRADE", $"Your car {dealerIndex + 1}/{n}   {owned.Parts.Count} part(s)");
            ShowStats(v, ShopData.Stats(car, owned));
            // Sell is disabled with a single car, matching the last-car refusal in SellDealerCar.
            v.SetEnabled("ID_AUTOSHOP_SELL_BUTTON", n > 1);
            if (dealerPreview) Object.Destroy(dealerPreview);
            // The preview is built from the owned car, including its parts, and is then tinted
            // with its paint through PaintVisual.
            dealerPreview = CarFactory.BuildVisual(car, owned, DealerBase, Quaternion.Euler(0, 210, 0), out _, out _);
            SetLayer(dealerPreview, PreviewLayer);
            PaintVisual(dealerPreview, owned);
        }

        static void SellDealerCar()
        {
            if (P.Cars.Count <= 1) { UiPopup.Message("You can't sell your last car."); return; }
            // Selling the car being driven stops here when a mission blocks it; BlockedByMission
            // is expected to tell the player why.
            if (dealerIndex == P.CurrentCar && GameFlow.BlockedByMission()) return;
            // The slot is captured before the popup, so moving through the list while it is open
            // does not change which car is sold.
            int slot = dealerIndex;
            var owned = P.Cars[slot];
            var car = GameTables.Car(owned.VehicleIndex);
            int price = ShopData.SellPrice(car, owned);
            UiPopup.Show(string.Format("Sell the {0} for {1:N0} Mito?\nIts parts go with it.", car.UiName, price), id =>
            {
                if (id != "ID_POPUP_YES") return;
                bool wasDriving = slot == P.CurrentCar;
                Progress.SellCar(slot, price, r =>
                {
                    if (!r.Ok) return;
                    // The list has just lost an entry, so the old index may now point past the end
                    // or at a different car; index 0 is always valid.
                    dealerIndex = 0;
                    RefreshDealer();
                    // The car that was being driven no longer exists, so a replacement is spawned.
                    if (wasDriving) GameFlow.Instance?.RespawnCar();
                    UiPopup.Message(string.Format("Sold for {0:N0} Mito.", price));
                });
            }, "ID_POPUP_YES", "ID_POPUP_NO");
        }

        /// <summary>The preview takes the paint through the same tinter the garage cars use.</summary>
        static void PaintVisual(GameObject go, OwnedCar owned)
        {
            CarPaint.Apply(go, GameTables.Car(owned.VehicleIndex), owned);
        }

        static void BuyDealerCar()
        {
            // The checks run in a fixed order: ownership, mission block, level, then Mito. For
            // example, a price of 50,000 with 32,000 Mito shows "You need 18,000 more Mito."
            if (dealerCars.Count == 0) return;
            var car = dealerCars[dealerIndex];
            int price = ShopData.CarPrice(car);
            if (P.Cars.Any(c => c.VehicleIndex == car.Index)) { UiPopup.Message("You already own the " + car.UiName + "."); return; }
            if (GameFlow.BlockedByMission()) return;
            if (P.Level < car.ReqLevel) { UiPopup.Message(string.Format("You need level {0} to buy the {1}.", car.ReqLevel, car.UiName)); return; }
            if (P.Mito < price) { UiPopup.Message(string.Format("You need {0:N0} more Mito.", price - P.Mito)); return; }
            // Coupon limits are checked last, before the confirmation is shown.
            if (!CouponBook.CanBuy(P, car)) { UiPopup.Message(MissionText.Get("10489")); return; }
            UiPopup.Show(string.Format("Buy the {0} for {1:N0} Mito?", car.UiName, price), id =>
            {
                if (id != "ID_POPUP_YES") return;
                // The paint slot is read when the player confirms, so a swatch picked while the
                // popup is open still applies.
                Progress.BuyCar(car, price, dealerPaint, r =>
                {
                    if (!r.Ok) return;
                    // Coupons are spent locally only outside an online session.
                    if (!OnlineSession.Active) CouponBook.SpendCoupon(P, car);
                    QuestTracker.Notify(QuestEvent.CarBought, 1);
                    RefreshDealer();
                    // The dealer closes only after the player dismisses the message, and the new
                    // car is then spawned outside.
                    UiPopup.Message("The " + car.UiName + " is yours. It's waiting outside.",
                        () => { CloseDealer(); GameFlow.Instance?.RespawnCar(); });
                });
            }, "ID_POPUP_YES", "ID_POPUP_NO");
        }

        static void CloseDealer()
        {
            // Setting the view to null before the release makes DealerOpen false immediately. When
            // DealerCleanup's OnDestroy then calls ReleaseDealerScene again, every field is
            // already null and nothing happens.
            if (dealerView) Ui.Close(dealerView);
            dealerView = null;
            ReleaseDealerScene();
        }

        // Runs when the panel is destroyed.
        sealed class DealerCleanup : MonoBehaviour
        {
            void OnDestroy() => ReleaseDealerScene();
        }

        static void ReleaseDealerScene()
        {
            if (dealerPreview) Object.Destroy(dealerPreview);
            if (dealerShowroom) Object.Destroy(dealerShowroom);
            if (dealerCam) Object.Destroy(dealerCam.gameObject);
            if (dealerLayer) Object.Destroy(dealerLayer.gameObject);
            // Release frees the texture's GPU memory before the asset itself is destroyed.
            if (dealerRt) { dealerRt.Release(); Object.Destroy(dealerRt); }
            dealerPreview = null; dealerShowroom = null; dealerCam = null; dealerLayer = null; dealerRt = null;
        }

        // A gauge bar keeps its left end fixed while the fill shrinks to the right.
        sealed class BarState : MonoBehaviour { public float Width; public Rect Uv; }

        /// <summary>
        /// The first time SetBar sees an image, it stores that image's full width and UV rect in a
        /// BarState. Every later call scales from those originals, not from the last shrunk size,
        /// so fills can grow back as well as shrink.
        /// </summary>
        static void SetBar(NuiControlView gauge, float fill)
        {
            if (!gauge) return;
            fill = Mathf.Clamp01(fill);
            foreach (Transform child in gauge.transform)
            {
                if (!child.TryGetComponent(out RawImage img)) continue;
                var t = (RectTransform)child;
                if (!child.TryGetComponent(out BarState st))
                {
                    st = child.gameObject.AddComponent<BarState>();
                    st.Width = t.sizeDelta.x;
                    st.Uv = img.uvRect;
                }
                // With a stored width of 200 and a fill of 0.5, the bar becomes 100 wide and its
                // UV width is halved, so the texture is cropped rather than squashed.
                t.sizeDelta = new Vector2(st.Width * fill, t.sizeDelta.y);
                var uv = st.Uv;
                uv.width *= fill;
                img.uvRect = uv;
            }
        }

        /// <summary>The scratch cards on sale (Lotto.Cards), each bought for its price; the list comes back with the Mito left.</summary>
        public static void ScratchCards() => ListWindow.Show("Scratch cards", Lotto.Cards.Select(c => new ListWindow.Row(EventItems.Name(c),
            $"{Lotto.CardPrice(c):N0} Mito", "Buy", () => Lotto.BuyCard(c, ok => { if (ok) ScratchCards(); }))).ToList(), $"Mito {P.Mito:N0}");

        public static void CustomShop() => DriftCity.Game.CustomShop.Open();

        public static void Tuning() { OriginalMenus.Tuning(); }

        public static void PaintShop()
        {
            var rows = new List<ListWindow.Row>();
            var owned = P.Car;
            // Only the first 80 paints are listed. The current paint gets no button, and the
            // others get a Buy button that is enabled only while the player can afford it.
            foreach (var p in ShopData.Paints.Take(80))
            {
                bool current = owned.PaintItem == p.UniqueId;
                rows.Add(new ListWindow.Row(p.Name + (current ? "   (current)" : ""), $"{p.Price:N0} Mito",
                    current ? null : "Buy", () =>
                    {
                        // Mito is checked again on click because the row was built earlier and may
                        // no longer match the player's balance.
                        if (P.Mito < p.Price) { UiPopup.Message(string.Format("You need {0:N0} more Mito.", p.Price - P.Mito)); return; }
                        Progress.Paint(P.CurrentCar, p.UniqueId, p.Price, r =>
                        {
                            if (!r.Ok) return;
                            GameFlow.Instance?.RepaintCar();
                            PaintShop();   // refresh the (current) marker
                        });
                    }, P.Mito >= p.Price, p.Color));
            }
            ListWindow.Show("Paint shop", rows, $"Mito {P.Mito:N0}");
        }

        public static void Inventory() { InventoryWindow.Open(); }

        public static void MyInfo() { OriginalMenus.DriverInfo(); }

        public static void Quests() => QuestTracker.ShowBoard();

        public static void WorldMap() { WorldMapPage(null); }

        // Per-city map dialog and the stem of its control ids.
        static readonly Dictionary<string, (int dialog, string stem)> MapDialogs = new()
        {
            ["moonpalace"] = (480000, "MP"), ["koinonia"] = (490000, "KO"),
            ["cras"] = (500000, "CR"), ["oros"] = (510000, "OR"), ["taipei"] = (530000, "TP"),
        };

        /// <summary>Clicking the map offers to auto-drive to that spot.</summary>
        sealed class MapPick : MonoBehaviour, IPointerClickHandler
        {
            public CityMapInfo Map;
            public void OnPointerClick(PointerEventData e)
            {
                var rt = (RectTransform)transform;
                // Clicks that miss the rectangle, or that come while no map is set, do nothing.
                if (Map == null || !RectTransformUtility.ScreenPointToLocalPointInRectangle(rt, e.position, e.pressEventCamera, out var p)) return;
                var r = rt.rect;
                // u runs 0 to 1 from the left edge and v runs 0 to 1 from the top. A click at the
                // top-left gives u = 0, v = 0, which maps to world x = XMin and z = YMin + Height.
                // The image's top edge is therefore the map's largest Y.
                float u = (p.x - r.xMin) / r.width, v = 1f - (p.y - r.yMin) / r.height;
                var point = new Vector3(Map.XMin + u * Map.Width, 0, Map.YMin + (1 - v) * Map.Height);
                // The map view holding this component is closed before auto-drive starts, so the
                // map does not stay over the road.
                MissionUi.Confirm("Auto-Drive to this place?", () => { Ui.Close(GetComponentInParent<NuiView>()); AutoDrive.Start(point); });
            }
        }

        /// <summary>The player's marker on a map image while it's open.</summary>
        sealed class MapMarker : MonoBehaviour
        {
            public RectTransform Region;
            public CityMapInfo Map;
            void Update()
            {
                var gf = GameFlow.Instance;
                var car = gf ? gf.PlayerCar : null;
                if (!car || !Region || Map == null) return;
                // This runs every frame, so the marker follows the car while the map is open.
                Vector2 f = Map.Fraction(car.transform.position);
                Vector2 size = Region.sizeDelta;
                ((RectTransform)transform).anchoredPosition = new Vector2(f.x * size.x - 6, -f.y * size.y + 6);
            }
        }

        /// <summary>The player marker on the parking lot's minimap.</summary>
        static void ParkingLotMap(ParkingLotStage lot)
        {
            int id = lot.MapDialog;
            var existing = Ui.Find(id);
            // Opening a lot map that is already open closes it instead, so the same action toggles
            // the map.
            if (existing) { Ui.Close(existing); return; }
            var v = Ui.Open(id);
            if (!v) return;
            // Dialog 580000 uses the B1 control prefix; every other lot dialog uses the level-1
            // prefix.
            string prefix = id == 580000 ? "ID_VIEWMAP_P_B1" : "ID_VIEWMAP_P_1";
            Ui.On(prefix + "_CLOSE", view => Ui.Close(view));
            // The marker goes on the DUMMY control when the dialog has one, and falls back to
            // BASE; with neither, the map opens without a marker.
            var dummy = (v.Control(prefix + "_DUMMY") ?? v.Control(prefix + "_BASE"));
            if (!dummy) return;
            var marker = NuiView.NewRect("Player", dummy.transform);
            marker.sizeDelta = new Vector2(12, 12);
            marker.gameObject.AddComponent<Image>().color = new Color(1, 0.2f, 0.1f);
            var m = marker.gameObject.AddComponent<MapMarker>();
            m.Region = (RectTransform)dummy.transform;
            m.Map = CityMapInfo.ForParkingImage(lot.MapImage);
        }

        public static void WorldMapPage(string page)
        {
            var gf = GameFlow.Instance;
            // A request with no page made while the player is in the parking lot shows the lot's
            // own minimap instead of a city map.
            if (page == null && gf && gf.InParkingLot && ParkingLotStage.Current)
            {
                ParkingLotMap(ParkingLotStage.Current);
                return;
            }
            // The page name, or the current city when there is none, must be a key of MapDialogs;
            // anything else opens nothing.
            if (!gf || !MapDialogs.TryGetValue(page ?? gf.City, out var dlg)) return;

            // Close any open map dialog first; asking once more closes this one.
            bool wasOpen = false;
            foreach (var md in MapDialogs.Values)
            {
                var other = Ui.Find(md.dialog);
                if (other) { Ui.Close(other); wasOpen = true; }
            }
            // Only a request with no page acts as a toggle. A named page, as passed back through
            // the WorldMapPages hook, reopens the requested map after closing the others.
            if (wasOpen && page == null) return;

            var v = Ui.Open(dlg.dialog);
            if (!v) return;
            Ui.On("ID_VIEWMAP_" + dlg.stem + "_CLOSE", view => Ui.Close(view));
            string target = page ?? gf.City;
            // WorldMapPage is handed to the hook as a callback, so page switches inside the map
            // come back through this same method with a page name.
            Services.WorldMapPages.Hook(v, dlg.stem, target, WorldMapPage);
            // A map for another city gets no player marker.
            if (target != gf.City) return;
            // The marker region is the first control found among DUMMY, MAPREGION and BASE.
            var region = v.Control("ID_VIEWMAP_" + dlg.stem + "_DUMMY")
                         ?? v.Control("ID_VIEWMAP_" + dlg.stem + "_MAPREGION")
                         ?? v.Control("ID_VIEWMAP_" + dlg.stem + "_BASE");
            var mapInfo = CityMapInfo.ForCity(gf.City);
            if (region && mapInfo != null)
            {
                region.gameObject.SetActive(true);
                // A DUMMY region's own raw images are disabled, while the region is kept for its
                // rectangle.
                if (region.Data.IdName.EndsWith("_DUMMY"))
                    foreach (var ri in region.GetComponentsInChildren<RawImage>(true)) ri.enabled = false;
                var marker = NuiView.NewRect("Player", region.transform);
                marker.sizeDelta = new Vector2(12, 12);
                marker.gameObject.AddComponent<Image>().color = new Color(1, 0.2f, 0.1f);
                var m = marker.gameObject.AddComponent<MapMarker>();
                m.Region = (RectTransform)region.transform;
                m.Map = mapInfo;
                var pick = region.gameObject.AddComponent<MapPick>();
                // A fully transparent Image is added when the region has no Graphic, giving
                // MapPick a raycast target so clicks reach it.
                if (!region.GetComponent<Graphic>())
                    region.gameObject.AddComponent<Image>().color = new Color(0, 0, 0, 0);
                pick.Map = mapInfo;
            }
        }

        /// <summary>Travel to a city or back to the parking lot.</summary>
        public static void CityTravel()
        {
            var gf = GameFlow.Instance;
            var rows = new List<ListWindow.Row>
            {
                new ListWindow.Row("Driver Dome", "Back to the parking lot: garage, dealer, parts shop and the city gates",
                    gf && gf.InParkingLot ? null : "Go",
                    () => { ListWindow.CloseOpen(); GameFlow.Instance?.ReturnToParkingLot(); })
            };
            foreach (var g in ParkingLotStage.Gates)
            {
                string city = g.city;
                bool here = gf && gf.InCity && gf.City == city;
                rows.Add(new ListWindow.Row(
                    $"Gate {rows.Count} - {g.name}" + (here ? "   (you are here)" : ""),
                    null, here ? null : "Travel", () =>
                    {
                        // A non-null refusal text means the quest unlocks still bar that city; it
                        // is shown and the list stays open.
                        string why = QuestUnlocks.CityRefusal(city);
                        if (why != null) { UiPopup.Message(why); return; }
                        ListWindow.CloseOpen();
                        GameFlow.Instance?.TravelTo(city);
                    }));
            }
            ListWindow.Show("Travel", rows, "Loading a city takes a few seconds.");
        }

        public static void Options() { OriginalMenus.Options(); }
    }
}
