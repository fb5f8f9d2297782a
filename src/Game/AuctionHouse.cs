/*
 * Runs the auction house screen as static state. Open builds the view, ties every button to one
 * shared query, builds thirteen reusable list rows and starts the first search. Search sends the
 * query to AuctionMarket.List; its callback stores the page of listings, the page count and the
 * total, clamps the selection and calls Refresh, which repaints the rows, the selected price, the
 * Buy button and a ten-button page strip. AskBuy and BuySelected buy the selected listing and then
 * search the same page again, and the close callback clears the static lists. AuctionKeyInfo is a
 * separate hover window for car listings, opened by HoverRow and closed on pointer exit or when
 * the screen closes.
 */
using System;
using System.Collections.Generic;
using DriftCity.Net;
using DriftCity.UI;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace DriftCity.Game
{
    /// <summary>
    /// Auction house screen: browse, filter, sort and buy listed items and cars.
    /// </summary>
    public static class AuctionHouse
    {
        /// <summary>
        /// Reads PlayerProfile.Current on each access, so it gives the profile current at that
        /// moment rather than the one Open saw.
        /// </summary>
        private static PlayerProfile P => PlayerProfile.Current;
        private static UiManager Ui => UiManager.Instance;

        /// <summary>
        /// Built once per opening by BuildRows and reused for every page; row i always draws
        /// shown[i].
        /// </summary>
        private static readonly List<Row> rows = new List<Row>();
        private static NuiView view;
        /// <summary>
        /// The current page of listings from the last result, replaced whole on each search.
        /// </summary>
        private static List<AuctionListing> shown = new List<AuctionListing>();
        /// <summary>
        /// The one query all handlers share: Page, Sort, Desc, Category and Vehicles carry over
        /// between searches, while Search re-reads the level bounds and seller from the inputs
        /// every time.
        /// </summary>
        private static AuctionMarket.Query query;
        /// <summary>
        /// Index into shown, or -1 when nothing is selected.
        /// </summary>
        private static int selected = -1;
        /// <summary>
        /// Starts at 1 so that before any result, query.Page &lt; pages - 1 is false and next-page
        /// stays disabled.
        /// </summary>
        private static int pages = 1;
        private static int total;
        private static bool vehicles;
        /// <summary>
        /// Message keys for the item sections; their count is also the length of the item category
        /// cycle.
        /// </summary>
        private static readonly string[] ItemCategories =
        { "10493", "10494", "10495", "10496", "10497", "10498" };

        /// <summary>
        /// Uses Unity's object-to-bool conversion, so a destroyed view also reads as closed.
        /// </summary>
        public static bool IsOpen => view;

        public static void Open()
        {
            PlayerProfile player = P; if (player == null) return;
            // Below level 1 a message is shown and no screen is opened.
            if (player.Level < 1) { UiPopup.Message(MissionText.Get("11828", 1), null); return; }
            view = OriginalMenus.OpenScreen(1300000);
            if (!view) return;
            // Clears rows and listings and hides both hover windows on close, so Search callbacks
            // that arrive later find no view and stop.
            OriginalMenus.OnClose(() => { view = null; rows.Clear(); shown.Clear(); AuctionKeyInfo.Hide(); ItemTooltip.Hide(); });
            AudioLibrary.PlaySfx("sfx/SID_AUCTION_ENTRANCE", 1f);
            vehicles = false;
            // Each opening starts on page 0 with no sort key; SetVehicles at the end of Open
            // resets Category.
            query = new AuctionMarket.Query { Sort = "", Page = 0 };
            selected = -1;
            // Pick one of the three greeters per visit.
            int bartender = UnityEngine.Random.Range(0, 3);
            // The random index builds the keys, e.g. 2 gives "B2_IntroName" and "B2_IntroText".
            view.SetText("ID_AUCTION_CHARNAME",
                MissionText.Get("B" + bartender + "_IntroName"));
            view.SetText("ID_AUCTION_CHARTALK",
                MissionText.Get("B" + bartender + "_IntroText"));
            view.SetVisible("ID_AUCTION_CHARIMG", true);
            Ui.On("ID_AUCTION_BUTTON_EXIT", _ => OriginalMenus.Close());
            Ui.On("ID_AUCTION_BUTTON_REFRESH", _ =>
            {
                AudioLibrary.PlaySfx("sfx/SID_AUCTION_REFRESH", 1f);
                // Reloads the current page with the current filters.
                Search(query.Page);
            });
            Ui.On("ID_AUCTION_USER_SEARCHBUTTON", _ => Search(0));
            Ui.On("ID_AUCTION_BUTTON_PREVPAGE", _ => { if (query.Page > 0) Search(query.Page - 1); });
            Ui.On("ID_AUCTION_BUTTON_NEXTPAGE", _ => { if (query.Page < pages - 1) Search(query.Page + 1); });
            // The ten numbered buttons address the block of ten pages that holds the current page:
            // on page 23, PageBase is 20, so button 4 searches page 23.
            for (int p = 1; p <= 10; p++)
            {
                int page = p - 1;
                // page is declared inside the loop so each handler captures its own value.
                Ui.On("ID_AUCTION_BUTTON_PAGE" + p, _ => Search(PageBase() + page));
            }
            Ui.On("ID_AUCTION_BUTTON_BUY", _ => AskBuy());
            Ui.On("ID_AUCTION_CHK_ITEM", _ => SetVehicles(false));
            Ui.On("ID_AUCTION_CHK_VEHICLE", _ => SetVehicles(true));
            Ui.On("ID_AUCTION_USEABLEITEM", _ => Search(0));
            // The category button cycles through the item sections, or for
            // vehicles through All plus nine bands, the car grades V1 to V9.
            Ui.On("ID_AUCTION_CATEGORY", _ =>
            { query.Category = (query.Category + 1) % CategoryCount; ShowCategory(); Search(0); });
            // Every column header sorts by its key; a second click on the
            // same one flips asc/desc.
            foreach (var (control, key) in new[]
            { ("NO", "no"), ("GRADE", "level"), ("ITEMNAME", "name"),
              ("PRICE", "price"), ("ITEMCOUNT", "count"), ("USER", "user"),
              ("CREDIT", "credit") })
            {
                Ui.On("ID_AUCTION_SORT_" + control, _ =>
                { query.Desc = query.Sort == key && !query.Desc; query.Sort = key; Search(query.Page); });
            }
            // The number column header is hidden, though its sort handler is still registered.
            view.SetVisible("ID_AUCTION_SORT_NO", false);
            // Level bounds take numbers only, at most three digits.
            foreach (string levelField in new[] { "ID_AUCTION_INPUT_LEVELFROM", "ID_AUCTION_INPUT_LEVELTO" })
            {
                // A missing control yields null and that field is skipped.
                InputField levelInput = view.Control(levelField)?.Input;
                if (levelInput)
                {
                    levelInput.contentType = InputField.ContentType.IntegerNumber;
                    levelInput.characterLimit = 3;
                }
            }
            InputField sellerInput = view.Control("ID_AUCTION_USER_SEARCHTEXT")?.Input;
            if (sellerInput) sellerInput.characterLimit = 16;
            // BuildRows runs before SetVehicles because SetVehicles ends in Search, whose result
            // is drawn into these rows.
            BuildRows();
            SetVehicles(false);
        }

        /// <summary>
        /// Vehicles: All plus nine grades gives 10; items: one per entry in ItemCategories.
        /// </summary>
        private static int CategoryCount => vehicles ? 10 : ItemCategories.Length;

        /// <summary>
        /// Integer division drops to the start of the block, e.g. page 17 gives 10 and page 9 gives
        /// 0.
        /// </summary>
        private static int PageBase() { return query.Page / 10 * 10; }

        /// <summary>
        /// Sets both the local flag and the query flag, starts at category 0 and reloads from page
        /// 0.
        /// </summary>
        private static void SetVehicles(bool cars)
        {
            vehicles = cars;
            query.Vehicles = cars;
            query.Category = 0;
            Check("ID_AUCTION_CHK_ITEM", !cars);
            Check("ID_AUCTION_CHK_VEHICLE", cars);
            ShowCategory();
            Search(0);
        }

        private static void Check(string id, bool on)
        {
            // Returns quietly when the view is closed or the control is absent.
            NuiControlView c = view ? view.Control(id) : null;
            if (!c) return;
            c.SetChecked(on);
        }

        private static void ShowCategory()
        {
            NuiControlView button = view ? view.Control("ID_AUCTION_CATEGORY") : null;
            if (!button) return;
            // Vehicle category 0 reuses the first item key as its caption and others read "V" plus
            // the number, so category 3 shows "V3"; the item index is clamped so it cannot run
            // past the array.
            string caption = vehicles
                ? (query.Category == 0 ? MissionText.Get("10493")
                    : "V" + query.Category)
                : MissionText.Get(ItemCategories[Mathf.Clamp(query.Category, 0,
                    ItemCategories.Length - 1)]);
            OriginalMenus.Caption(button.transform, "caption", caption,
                "Calibri 13 700", Color.white, TextAnchor.MiddleLeft)
                .rectTransform.offsetMin = new Vector2(8f, 0f);
        }

        private static int Int(string id)
        {
            // An empty or non-numeric input, or a closed view, gives 0, and negatives are raised
            // to 0.
            return int.TryParse(view ? view.GetInput(id) : "", out int n)
                ? Mathf.Max(0, n) : 0;
        }

        public static void Search(int page)
        {
            if (!view) return;
            // A negative page request is clamped to 0.
            query.Page = Mathf.Max(0, page);
            query.LevelFrom = Int("ID_AUCTION_INPUT_LEVELFROM");
            query.LevelTo = Int("ID_AUCTION_INPUT_LEVELTO");
            // "Useable" caps the upper level at the player's own level.
            NuiControlView useable = view.Control("ID_AUCTION_USEABLEITEM");
            // With "Useable" ticked and player level 25, an empty (0) or 40 upper bound becomes
            // 25, while a bound of 10 stays 10.
            if (useable && useable.Checked && (query.LevelTo == 0 || query.LevelTo > P.Level))
                query.LevelTo = P.Level;
            query.Seller = view.GetInput("ID_AUCTION_USER_SEARCHTEXT");
            // The result arrives in a callback, by which time the screen may have closed.
            AuctionMarket.List(query, result =>
            {
                if (!view) return;
                shown = result.Rows; pages = result.Count; total = result.Total;
                // The page index in the result replaces the one requested, so the page strip
                // follows what was actually returned.
                query.Page = result.Index;
                // The selection keeps its index across pages but is clamped: 5 with three rows
                // gives 2, -1 with rows present gives 0, and an empty page gives -1.
                selected = shown.Count > 0
                    ? Mathf.Clamp(selected, 0, shown.Count - 1) : -1;
                Refresh();
            });
        }

        /// <summary>
        /// Builds 13 list rows inside the item list, with columns aligned to
        /// the sort headers.
        /// </summary>
        private static void BuildRows()
        {
            rows.Clear();
            // Rows are parented to the item list control; without it no rows exist and Refresh
            // draws nothing.
            NuiControlView template = view.Control("ID_AUCTION_ITEMLIST");
            if (!template) return;
            float originX = ((RectTransform)template.transform).anchoredPosition.x;
            // Gives a header's x offset from the list, or the fallback when the header is missing.
            float Col(string id, float fallback)
            {
                NuiControlView c = view.Control(id);
                return c ? ((RectTransform)c.transform).anchoredPosition.x - originX : fallback;
            }
            // Row-local columns: level, icon, name, price, count, seller and credit.
            float level = Col("ID_AUCTION_SORT_GRADE", 2f);
            float price = Col("ID_AUCTION_SORT_PRICE", 304f);
            float count = Col("ID_AUCTION_SORT_ITEMCOUNT", 378f);
            float user = Col("ID_AUCTION_SORT_USER", 473f);
            float credit = Col("ID_AUCTION_SORT_CREDIT", 558f);
            // Each row is 30 high on a 31 step, so row i sits at y = -(2 + 31 i) and row 12 at
            // -374.
            for (int i = 0; i < 13; i++)
            {
                RectTransform rt = NuiView.NewRect("row" + i, template.transform);
                rt.anchoredPosition = new Vector2(0f, -(2 + 31 * i));
                rt.sizeDelta = new Vector2(651f, 30f);
                Row row = new Row { Rt = rt, Back = rt.gameObject.AddComponent<Image>() };
                row.Back.color = new Color(0f, 0f, 0f, 0.001f); // still hit-testable
                // Creates a 30-high text cell at x with width w inside this row.
                Text Label(string name, float x, float w, TextAnchor a)
                {
                    RectTransform c = NuiView.NewRect(name, rt);
                    c.anchoredPosition = new Vector2(x, 0f);
                    c.sizeDelta = new Vector2(w, 30f);
                    Text t = OriginalMenus.Caption(c, "t", "", "Calibri 12 700",
                        TextColor, a);
                    // Row text has no drop shadow.
                    if (t.TryGetComponent(out Shadow sh)) sh.enabled = false;
                    return t;
                }
                row.Level = Label("level", level, 53f, TextAnchor.MiddleCenter);
                row.Icon = NuiView.NewRect("icon", rt);
                row.Icon.anchoredPosition = new Vector2(level + 58f, -2f);
                row.Icon.sizeDelta = new Vector2(26f, 26f);
                // The name fills from 88 past the level column to 4 short of price: with the
                // fallbacks, x = 90 and width 304 - 2 - 92 = 210, ending at 300.
                row.Name = Label("name", level + 88f, price - level - 92f, TextAnchor.MiddleLeft);
                // Price starts 4 left of its header with width count - price + 2, i.e. 76 with the
                // fallbacks, ending at 376 just before the count column.
                row.Price = Label("price", price - 4f, count - price + 2f, TextAnchor.MiddleRight);
                row.Count = Label("count", count, user - count, TextAnchor.MiddleCenter);
                row.User = Label("user", user, credit - user, TextAnchor.MiddleCenter);
                // Credit runs to the row's right edge at 651.
                row.Credit = Label("credit", credit, 651f - credit, TextAnchor.MiddleCenter);
                // Copied per iteration so the click and hover handlers capture this row's index.
                int index = i;
                OriginalMenus.Clickable(rt, () => ClickRow(index),
                    () => HoverRow(index, rt));
                // Leaving a row must close its hover card.
                EventTrigger exit = rt.gameObject.AddComponent<EventTrigger>();
                EventTrigger.Entry hide = new EventTrigger.Entry
                {
                    eventID = EventTriggerType.PointerExit
                };
                hide.callback.AddListener(_ =>
                { ItemTooltip.Hide(); AuctionKeyInfo.Hide(); });
                exit.triggers.Add(hide);
                rows.Add(row);
            }
        }

        // A double click on a row opens the purchase confirmation, like the
        // Buy button.
        private static int lastClicked = -1;
        /// <summary>
        /// Time of the last row click in unscaled seconds, so pausing or changing time scale does
        /// not alter double-click timing.
        /// </summary>
        private static float lastClick;
        public static void ClickRow(int i)
        {
            // Clicks on rows past the current listings are ignored.
            if (i < 0 || i >= shown.Count) return;
            // Clicks at 10.0 and 10.3 on the same row count as a double click; since lastClick
            // then becomes 10.3, a third click at 10.6 counts too.
            bool again = i == lastClicked && Time.unscaledTime - lastClick < 0.5f;
            lastClick = Time.unscaledTime; lastClicked = i;
            // Selecting and repainting first makes AskBuy act on the clicked row.
            selected = i; Refresh();
            if (again) AskBuy();
        }

        /// <summary>
        /// ParseColor takes a fallback; LevelHigh marks listings above the player's level.
        /// </summary>
        private static readonly Color LevelHigh = NuiControlView.ParseColor("FF8F0700", Color.red);
        private static readonly Color LevelOk = NuiControlView.ParseColor("FF301C08", Color.black);
        private static readonly Color TextColor = new Color(0.19f, 0.11f, 0.03f);
        private static readonly Color SelectedBack = NuiControlView.ParseColor("FFF5C725", Color.yellow);

        /// <summary>
        /// Over a car row the hover card is the key-info window; everything
        /// else gets the item tooltip.
        /// </summary>
        private static void HoverRow(int i, RectTransform near)
        {
            // Rows past the listings or listings without Goods show no hover card.
            if (i < 0 || i >= shown.Count) return;
            AuctionListing l = shown[i];
            if (l.Goods == null) return;
            if (l.Goods.IsCar) AuctionKeyInfo.Show(l, near);
            else ItemTooltip.Show(l.Goods.Entry(), near);
        }

        private static void Refresh()
        {
            if (!view) return;
            // Rows beyond the listing count are hidden, so short pages show only filled rows.
            for (int i = 0; i < rows.Count; i++)
            {
                Row r = rows[i];
                AuctionListing l = i < shown.Count ? shown[i] : null;
                r.Rt.gameObject.SetActive(l != null);
                if (l == null) continue;
                bool isSel = i == selected;
                // Unselected rows return to the near-transparent background, which keeps them
                // clickable.
                r.Back.color = isSel ? SelectedBack : new Color(0f, 0f, 0f, 0.001f);
                r.Level.text = l.Level.ToString();
                // The level is drawn in LevelHigh when the listing needs a higher level than the
                // player has.
                r.Level.color = P.Level < l.Level ? LevelHigh : LevelOk;
                // A car is named with its grade number.
                r.Name.text = l.Goods != null
                    ? l.Goods.IsCar
                        ? l.Goods.Name() + " V" + (l.Goods.Car.Grade + 1)
                        : l.Goods.Name()
                    : l.Name;
                // Without a fixed price, show the leading bid marked with *.
                r.Price.text = l.Price > 0
                    ? string.Format("{0:N0}", l.Price)
                    : string.Format("{0:N0}*", Math.Max(l.Bid, l.Start));
                r.Count.text = l.Count.ToString();
                r.User.text = l.Seller;
                r.Credit.text = l.Credit.ToString();
                // Re-applies the text colour to every cell but level, which is coloured above.
                foreach (Text t in new[] { r.Name, r.Price, r.Count, r.User, r.Credit })
                    t.color = TextColor;
                // Null when the listing has no Goods; ItemTile then gets no icon and no swatch.
                BagEntry e = l.Goods?.Entry();
                // Vehicle rows crop the showroom image. Commodity rows use
                // the same icon tile as the shop.
                if (l.Goods != null && l.Goods.IsCar)
                {
                    // Removes the child named "item" before adding a new picture on each repaint.
                    OriginalMenus.Remove(r.Icon, "item");
                    Texture2D tex = OriginalMenus.CarImage(OriginalMenus.CarKeys, l.Goods.CarInfo, out Rect uv);
                    RectTransform pic = NuiView.NewRect("item", r.Icon);
                    pic.sizeDelta = new Vector2(26f, 26f);
                    RawImage im = pic.gameObject.AddComponent<UnityEngine.UI.RawImage>();
                    im.texture = tex;
                    im.uvRect = uv;
                    im.raycastTarget = false;
                    // Hides the image when no texture was returned, using Unity's object-to-bool
                    // conversion.
                    im.enabled = tex;
                }
                else OriginalMenus.ItemTile(r.Icon, Vector2.zero, new Vector2(26f, 26f),
                    e?.Icon, "", e == null ? null : ItemCatalog.Swatch(e), 0, 1f)
                    .GetComponent<Graphic>().raycastTarget = false;
            }
            view.SetText("ID_AUCTION_MYMITO", string.Format("{0:N0}", P.Mito));
            AuctionListing sel = selected >= 0 && selected < shown.Count
                ? shown[selected] : null;
            // Bid-only listings show the larger of bid and start, as in the row: bid 0 and start
            // 500 gives 500.
            view.SetText("ID_AUCTION_ITEMMITO", sel != null
                ? string.Format("{0:N0}", sel.Price > 0 ? sel.Price : Math.Max(sel.Bid, sel.Start)) : "0");
            // Buy is enabled only for another seller's fixed-price listing.
            view.SetEnabled("ID_AUCTION_BUTTON_BUY",
                sel != null && !sel.Mine && sel.Price > 0);
            view.SetEnabled("ID_AUCTION_BUTTON_PREVPAGE", query.Page > 0);
            view.SetEnabled("ID_AUCTION_BUTTON_NEXTPAGE", query.Page < pages - 1);
            int baseP = PageBase();
            // On page index 21 of 23 pages, baseP is 20: buttons 1 to 3 read 21, 22 and 23,
            // buttons 4 to 10 are hidden, and button 2 is marked selected.
            for (int p = 1; p <= 10; p++)
            {
                int real = baseP + p - 1;
                view.SetVisible("ID_AUCTION_BUTTON_PAGE" + p, real < pages);
                view.SetText("ID_AUCTION_BUTTON_PAGE" + p, (real + 1).ToString());
                NuiControlView page = view.Control("ID_AUCTION_BUTTON_PAGE" + p);
                if (page) page.Selected = real == query.Page;
            }
        }

        private static void AskBuy()
        {
            // Checks run in order and the first to fail shows its message and stops: own listing,
            // bid-only, too little Mito, car level, 40 cars, 60 parts; the level check applies to
            // cars only.
            AuctionListing l = selected >= 0 && selected < shown.Count ? shown[selected] : null;
            if (l == null) return;
            if (l.Mine) { UiPopup.Message(MissionText.Get("10499"), null); return; }
            if (l.Price <= 0) { UiPopup.Message("This item can only be bid on.", null); return; }
            if (P.Mito < l.Price) { UiPopup.Message(MissionText.Get("10500"), null); return; }
            if (l.Goods != null && l.Goods.IsCar && P.Level < l.Level)
            { UiPopup.Message(MissionText.Get("10580", l.Category, l.Level), null); return; }
            if (l.Goods != null && l.Goods.IsCar && P.Cars.Count >= 40)
            { UiPopup.Message(MissionText.Get("10582"), null); return; }
            if (l.Goods != null && l.Goods.Kind == "part" && P.PerfParts.Count >= 60)
            { UiPopup.Message(MissionText.Get("10269"), null); return; }
            // The listing is held in l, so a later change of selection does not change what is
            // bought.
            UiPopup.Show(MissionText.Get(l.Goods != null && l.Goods.IsCar ? "10506" : "10505")
                + $"\n{l.Name}  {l.Price:N0} Mito", id =>
            {
                if (id != "ID_POPUP_YES") return;
                // A failure shows the server's text, or a default when it is empty, and reloads;
                // success plays a sound, writes to chat, refreshes inventory and HUD, and reloads.
                AuctionMarket.Buy(l, (ok, err) =>
                {
                    if (!ok) { UiPopup.Message(string.IsNullOrEmpty(err)
                        ? "The purchase failed." : err, null); Search(query.Page); return; }
                    AudioLibrary.PlaySfx("sfx/SID_ITEM_BUY", 1f);
                    ChatBox.System($"Bought {l.Name} for {l.Price:N0} Mito at the Auction House.");
                    if (l.Goods != null && l.Goods.IsCar)
                        ChatBox.System("The car is waiting in your garage.");
                    OriginalMenus.RefreshInventoryIfOpen(); GameFlow.Instance?.RefreshHud();
                    Search(query.Page);
                });
            }, "ID_POPUP_YES", "ID_POPUP_NO");
        }

        /// <summary>
        /// Read-only access to the current page of listings.
        /// </summary>
        public static System.Collections.Generic.IReadOnlyList<AuctionListing> Shown => shown;
        public static int Selected => selected;

        /// <summary>
        /// Buys with none of AskBuy's checks or confirmation; done fires after the reload search is
        /// started, not after its result.
        /// </summary>
        public static void BuySelected(Action<bool, string> done)
        {
            AuctionListing l = selected >= 0 && selected < shown.Count ? shown[selected] : null;
            if (l == null) { done?.Invoke(false, "nothing selected"); return; }
            AuctionMarket.Buy(l, (ok, err) => { Search(query.Page); done?.Invoke(ok, err); });
        }

        /// <summary>
        /// The index is not checked here; Refresh and both buy paths treat an out-of-range value as
        /// no selection.
        /// </summary>
        public static void Select(int i) { selected = i; Refresh(); }

        public static int Pages => pages;
        public static int Total => total;
        public static NuiView View => view;

        /// <summary>
        /// Holds the controls of one list row, created by BuildRows and filled by Refresh.
        /// </summary>
        private sealed class Row
        {
            public RectTransform Rt;
            public Image Back;
            public Text Level;
            public Text Name;
            public Text Price;
            public Text Count;
            public Text User;
            public Text Credit;
            public RectTransform Icon;
        }
    }

    /// <summary>
    /// The key-info hover window for a listed car: name, price, required
    /// level, stats, class, seller and body colour.
    /// </summary>
    public static class AuctionKeyInfo
    {
        /// <summary>
        /// The open key-info window; only one exists at a time.
        /// </summary>
        static NuiView view;

        public static void Show(AuctionListing l, RectTransform near)
        {
            // Closes any earlier window before opening another.
            Hide();
            UiManager ui = UiManager.Instance;
            if (!ui || l?.Goods?.Car == null) return;
            view = ui.Open(1350000);
            if (!view) return;
            OwnedCar c = l.Goods.Car; VehicleInfo m = l.Goods.CarInfo;
            CarGrade g = ShopData.Grade(m, c.Grade);
            // Grade is zero-based, so grade 0 is shown as V1.
            view.SetText("ID_AUCTIONKEYINFO_NAME", l.Goods.Name() + " V" + (c.Grade + 1));
            // Shows the fixed price, or the starting price for bid-only listings, not the current
            // bid as the row does.
            long price = l.Price > 0 ? l.Price : l.Start;
            view.SetText("ID_AUCTIONKEYINFO_RIDESTATE", string.Format("{0:N0} mito", price));
            view.SetText("ID_AUCTIONKEYINFO_REQLEVEL", MissionText.Get("10486", l.Level));
            view.SetText("ID_AUCTIONKEYINFO_ABLETOREGISTER", MissionText.Get("10585"));
            var (speed, accel, crash, boost) = ShopData.Stats(m, c);
            view.SetText("ID_AUCTIONKEYINFO_SPECINFO",
                MissionText.Get("10800") + $" {speed}  " + MissionText.Get("10802") + $" {accel}");
            view.SetText("ID_AUCTIONKEYINFO_SLOTINFO",
                MissionText.Get("10801") + $" {crash}  " + MissionText.Get("10803") + $" {boost}");
            // The TOTALKM control holds the class text and the PRICE control holds the seller.
            view.SetText("ID_AUCTIONKEYINFO_TOTALKM", g != null ? $"Class {g.GradeType}{g.GradeLvl}" : "");
            view.SetText("ID_AUCTIONKEYINFO_PRICE", l.Seller ?? "");
            // Tint the colour swatch with the car's body colour.
            NuiControlView swatch = view.Control("ID_AUCTIONKEYINFO_COLOR");
            // Tints every RawImage under the swatch control.
            if (swatch)
                foreach (RawImage ri in swatch.GetComponentsInChildren<RawImage>())
                    ri.color = CarFactory.FactoryColor(m, c.Color);
            // Put it just right of the hovered row, like the other tips.
            RectTransform origin = (RectTransform)view.transform.Find("origin");
            // GetWorldCorners puts the top-right corner at index 2, so the window's origin sits 8
            // units right of the row's top edge.
            if (origin && near)
            {
                Vector3[] wc = new Vector3[4];
                near.GetWorldCorners(wc);
                origin.position = wc[2] + new Vector3(8, 0, 0);
            }
        }

        public static void Hide()
        {
            // With no window open, this only clears the field.
            if (view) UiManager.Instance?.Close(view);
            view = null;
        }
    }
}
