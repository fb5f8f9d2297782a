using System;
using System.Collections.Generic;
using System.Linq;
using DriftCity.Net;
using DriftCity.Social;
using UnityEngine;

namespace DriftCity.Game
{
    // the Auction House.
    //
    // online the shard keeps everyone's listings and pays the sellers. offline
    // the same sales are played out on this machine: you list now, someone buys
    // at a random time between a few minutes and a few hours later, the game
    // keeps other sellers' goods on sale, and the money goes through your
    // notes, like a gift or a trade.
    public static class AuctionMarket
    {
        public struct Page { public List<AuctionListing> Rows; public int Index; public int Count; public int Total; }

        // what a page asks for: vehicles or not, a category, a level range, a
        // seller or item name, and how the rows come back out
        public struct Query { public bool Vehicles; public int Category; public int LevelFrom, LevelTo; public int Page; public string Seller; public string Sort; public bool Desc; }

        // local copies of the shard's rules
        public const int PageRows = 13;
        public const int MaxListings = 60;
        public const long MaxPrice = 2000000000L;
        public const int Days = 7;
        public const int MinLevel = 1;

        const long Hour = 3600000L, Day = 86400000L;

        static PlayerProfile P => PlayerProfile.Current;

        public static bool Online => OnlineSession.Active;

        public static long Now => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

        // the fee a listing costs, in percent: 10 %, less the seller's
        // ME_AuctionFeeDis and ME_FeeDis bonuses
        public static float FeePct => 10f - 10f * (P != null ? Licences.Bonus(P, new[] { "ME_AuctionFeeDis", "ME_FeeDis" }) : 0) / 100f;

        /// <summary>
        /// floored, so fractions go to the seller. Example: at 10 %, price 1,999 gives 199.9, which
        /// is a fee of 199.
        /// </summary>
        public static long Fee(long price) => (long)System.Math.Floor(price * FeePct / 100f);

        static void Reply(Dictionary<string, object> r, Action<bool, string> done)
        {
            // no reply at all counts as a failure with no error text.
            done?.Invoke(r != null && MiniJson.B(r, "ok"), r == null ? null : MiniJson.S(r, "error", null));
        }

        // ----- what arrives while online ---

        static NetClient hooked;

        static long offset; // shard time minus local time, this session

        public static void Hook()
        {
            var session = OnlineSession.Instance;
            // skipping the client that is already hooked, and unhooking the old one, keeps OnPush
            // attached once, so each push is said in chat once.
            if (!session || !session.Net || hooked == session.Net) return;
            if (hooked) hooked.Message -= OnPush;
            hooked = session.Net;
            hooked.Message += OnPush;
        }

        // the messages the shard pushes about auctions and gifts, said in chat
        static void OnPush(string t, Dictionary<string, object> m)
        {
            if (t == "auction.sold")
                ChatBox.System($"Your {MiniJson.S(m, "name", "item")} was sold to {MiniJson.S(m, "buyer", "")} for {(long)MiniJson.N(m, "price", 0):N0} Mito at the Auction House. The Mito is in your notes.");
            else if (t == "auction.outbid")
                ChatBox.System($"You were outbid on {MiniJson.S(m, "name", "an item")}: {(long)MiniJson.N(m, "refund", 0):N0} Mito came back by note.");
            else if (t == "gift.new")
                ChatBox.System(MiniJson.S(m, "from", "Someone") + " sent you a gift: " + MiniJson.S(m, "name", "") + ". Accept it from the custom shop's trade history (Received Gifts).");
        }

        // ========================================================== the page ===

        // the listings on sale, filtered, sorted and cut to the page the
        // player is on
        public static void List(Query q, Action<Page> done)
        {
            if (Online)
            {
                 Hook();
                var o = new Dictionary<string, object> { ["vehicles"] = q.Vehicles, ["category"] = q.Category, ["levelFrom"] = q.LevelFrom, ["levelTo"] = q.LevelTo,
                    ["seller"] = q.Seller ?? "", ["page"] = q.Page, ["sort"] = q.Sort ?? "", ["desc"] = q.Desc };
                DriftCity.Social.SocialNet.Request("auction.list", o, r =>
                {
                    var rows = (MiniJson.L(r, "rows") ?? new()).OfType<Dictionary<string, object>>().Select(AuctionListing.FromJson).ToList();
                    // the offset is taken only from ok replies, because a failed one would read
                    // now as 0.
                    if (MiniJson.B(r, "ok")) offset = (long)MiniJson.N(r, "now", 0) - Now;
                    // Count is at least 1, so the pager always has a page to show.
                    done?.Invoke(new Page { Rows = rows, Index = MiniJson.I(r, "page", 0), Count = Math.Max(1, MiniJson.I(r, "pages", 1)), Total = MiniJson.I(r, "total", 0) });
                });
                return;
            }

            var store = Offline.Load();
            store.Simulate();
            var open = store.Listings.Where(l => l.Status == "open" && (l.Goods?.IsCar ?? false) == q.Vehicles);
            if (q.Category > 0) open = open.Where(l => l.Category == q.Category);
            if (q.LevelFrom > 0) open = open.Where(l => l.Level >= q.LevelFrom);
            if (q.LevelTo > 0) open = open.Where(l => l.Level <= q.LevelTo);
            // matches the seller or the item name, trimmed and ignoring case.
            if (!string.IsNullOrWhiteSpace(q.Seller))
                open = open.Where(l => l.Seller.IndexOf(q.Seller.Trim(), StringComparison.OrdinalIgnoreCase) >= 0 || l.Name.IndexOf(q.Seller.Trim(), StringComparison.OrdinalIgnoreCase) >= 0);
            var credits = store.Credits();
            // every row's Credit is filled here, so the credit sort has something to compare.
            foreach (var l in store.Listings) l.Credit = credits.TryGetValue(l.Seller, out int cr) ? cr : 0;
            // the default key is -Id, so it runs newest first ascending and oldest first with
            // Desc.
            var key = q.Sort switch { "no" => (Func<AuctionListing, IComparable>)(l => l.Id), "level" => l => l.Level, "name" => l => l.Name, "price" => l => l.Price, "count" => l => l.Count, "user" => l => l.Seller, "credit" => l => l.Credit, _ => l => (IComparable)(-l.Id) };
            // ties are always broken newest first, so the same query gives the same page order
            // every time.
            var sorted = (q.Desc ? open.OrderByDescending(key) : open.OrderBy(key)).ThenByDescending(l => l.Id).ToList();
            // rounds up, and there is always at least one page. Example: 27 rows give (27 + 12) /
            // 13 = 3 pages, and 0 rows give 1.
            int pages = Math.Max(1, (sorted.Count + PageRows - 1) / PageRows);
            // a page past the end shows the last one. Example: page 5 of 3 shows index 2.
            int index = Mathf.Clamp(q.Page, 0, pages - 1);
            done?.Invoke(new Page { Rows = sorted.Skip(index * PageRows).Take(PageRows).ToList(), Index = index, Count = pages, Total = sorted.Count });
        }

        // the shard's time, without waiting for a list to have said it
        public static long MarketNow => Now + (Online ? offset : 0);

        // ======================================================= selling ===

        // your own listings --- every one, live or settled, and the ones you
        // bought that are waiting for you, newest first
        public static void Mine(Action<List<AuctionListing>> done)
        {
            if (Online)
            {
                Hook();
                DriftCity.Social.SocialNet.Request("auction.mine", null, r =>
                {
                    if (MiniJson.B(r, "ok")) offset = (long)MiniJson.N(r, "now", 0) - Now;
                    done?.Invoke((MiniJson.L(r, "rows") ?? new()).OfType<Dictionary<string, object>>().Select(AuctionListing.FromJson).ToList());
                });
                return;
            }
            var store = Offline.Load();
            store.Simulate();
            // your listings other than ones already taken, plus rows you bought that are still
            // waiting.
            done?.Invoke(store.Listings.Where(l => (l.Mine && l.Status != "taken") || (l.Waiting && l.Buyer == P?.Name))
                .OrderByDescending(l => l.Id).ToList());
        }
        // count is how many to list; a car always counts one. carSlot is the
        // car itself when no bag entry is given.
        public static void Register(BagEntry e, int carSlot, int count, long price, Action<bool, string> done)
        {
            string label = e?.Name; // the bag entry is gone before the reply comes back
            if (Online)
            {
                var o = e != null ? e.Ref(count) : new Dictionary<string, object> { ["kind"] = "car", ["slot"] = carSlot };
                DriftCity.Social.SocialNet.Request("auction.register",
                    new Dictionary<string, object> { ["item"] = o, ["count"] = count, ["price"] = price, ["hours"] = 168, ["name"] = label ?? "" },
                    r => { if (MiniJson.B(r, "ok")) { AudioLibrary.PlaySfx("sfx/SID_AUCTION_APPLY"); ChatBox.System(MissionText.Get("10117", MiniJson.S(r, "name", label ?? ""))); } Reply(r, done); });
                return;
            }
            // everything is checked before anything is taken, so a refusal leaves the profile as
            // it was.
            if (CheckRegister(e, carSlot, count, price, out var goods) is string bad) { done?.Invoke(false, bad); return; }
            // the fee is paid up front; cancelling never returns it.
            long fee = Fee(price);
            if (goods.IsCar)
            {
                // later cars move down one slot, so the current index follows its car. Example:
                // current 3 and selling slot 1 makes current 2. CheckRegister refuses the current
                // car itself.
                P.Cars.RemoveAt(carSlot);
                if (P.CurrentCar == carSlot) P.CurrentCar = 0;
                else if (P.CurrentCar > carSlot) P.CurrentCar--;
            }
            else if (e.Kind == BagKind.Stack) P.Give(e.Id, -count);
            else if (e.Kind == BagKind.Shop)
            {
                var it = P.Inventory.Find(i => i.ItemId == e.ItemId);
                it.Count -= count;
                // the shop entry leaves the inventory once its count reaches zero.
                if (it.Count <= 0) P.Inventory.Remove(it);
            }
            else P.PerfParts.Remove(e.Part);
            P.Mito -= fee;
            P.Save();

            var store = Offline.Load();
            // lives Days days: 7 × 86,400,000 = 604,800,000 ms.
            var item = store.Add(P.Name, false, goods, price, fee, Day * Days);
            // may be 0, which means no buyer; the listing then just expires.
            item.SellAt = store.BuyerTime(item);
            store.Save();

            AudioLibrary.PlaySfx("sfx/SID_AUCTION_APPLY");
            ChatBox.System(MissionText.Get("10117", item.Name));
            GameFlow.Instance?.RefreshHud();
            done?.Invoke(true, null);
        }

        // whether a listing would be taken, before it is
        public static string CheckRegister(BagEntry e, int carSlot, int count, long price, out AuctionGoods goods)
        {
            goods = null;
            // any non-null result refuses the listing, and Register hands it to done as is.
            if (P == null) return "";
            if (P.Level < MinLevel) return MissionText.Get("11828", MinLevel);
            // the listing limit is counted only offline; online it is the shard's to enforce.
            int mine = Online ? 0 : Offline.Load().Listings.Count(l => l.Mine && l.Status == "open");
            if (mine >= MaxListings) return MissionText.Get("10440");

            if (e == null)
            {
                if (carSlot < 0 || carSlot >= P.Cars.Count) return MissionText.Get("10445"); // can't be sold
                var car = P.Cars[carSlot];
                if (P.Cars.Count <= 1) return "You can't sell your last car.";
                if (carSlot == P.CurrentCar) return MissionText.Get("10577");
                // a slot value of 0 or more means something is fitted. Any fitted part or perf
                // part keeps the car off the market.
                if (System.Enum.GetValues(typeof(PartSlot)).Cast<PartSlot>().Any(s => car.Fitted(s) >= 0) || car.PerfSlots != null && car.PerfSlots.Any(u => u >= 0)) return MissionText.Get("10578");
                if (Offline.Load().FromAuction.Contains(CarKey(car))) return MissionText.Get("10586");   // bought at the auction: can't be sold on
                goods = new AuctionGoods { Kind = "car", Car = car, Count = 1 };
                // this sets only the local copy; car goods already carry Count 1.
                count = 1;
            }
            else
            {
                if (!ItemUse.Tradeable(e)) return MissionText.Get("10445");
                // a part fitted to any car, matched by its Uid, can't be listed.
                if (e.Kind == BagKind.Part && P.Cars.Any(c => c.PerfSlots != null && c.PerfSlots.Contains(e.Part.Uid))) return MissionText.Get("10445"); // it's on a car
                if (count <= 0) return MissionText.Get("10441");
                if (count > e.Count) return MissionText.Get("10443");
                goods = e.Kind == BagKind.Part
                    ? new AuctionGoods { Kind = "part", Type = e.Part.Type, Grade = e.Part.Grade, Enhance = e.Part.Enhance }
                    : e.Kind == BagKind.Shop ? new AuctionGoods { Kind = "shop", ItemId = e.ItemId, Count = count }
                    : new AuctionGoods { Kind = "stack", Id = e.Id, Count = count };
            }

            if (price <= 0) return MissionText.Get("10442");
            if (price > MaxPrice) return MissionText.Get("10447");
            // the fee must be affordable at listing time. Cars and items get different messages.
            if (P.Mito < Fee(price)) return e != null ? MissionText.Get("10500") : MissionText.Get("10599");
            return null;
        }

        // a car's key for the sells-on check above: vehicle, grade, colour and
        // what was spent on it
        static string CarKey(OwnedCar c) => $"{c.VehicleIndex}:{c.Grade}:{c.Color}:{c.Spent}";

        // =========================================================== buying ===

        public static void Buy(AuctionListing l, Action<bool, string> done)
        {
            if (Online)
            {
                DriftCity.Social.SocialNet.Request("auction.buy", new Dictionary<string, object> { ["id"] = l.Id }, r => Reply(r, done));
                return;
            }
            var store = Offline.Load();
            // only rows still open can be bought, so a row from an older page fails here.
            var row = store.Listings.FirstOrDefault(x => x.Id == l.Id && x.Status == "open");
            // your own listing can't be bought. Otherwise the goods must fit, as in Take.
            string err = row == null ? "This item has already been sold." : row.Mine ? MissionText.Get("10499") : CanTake(row.Goods, true, row);
            if (err == null && P.Mito < row.Price) err = MissionText.Get("10500");
            if (err != null) { done?.Invoke(false, err); return; }

            P.Mito -= row.Price;
            Give(row.Goods);
            row.Status = "sold";
            row.Buyer = P.Name;
            row.SoldPrice = row.Price;
            row.ClosedAt = Now;
            // the car Give just added is the last one. Its key is recorded with Spent 0, as Give
            // sets it, so the same car can't be listed again.
            if (row.Goods.IsCar) store.FromAuction.Add(CarKey(P.Cars[P.Cars.Count - 1]));
            P.Save();
            store.Save();
            GameFlow.Instance?.RefreshHud();
            done?.Invoke(true, null);
        }

        // ====================================================== cancel / take ==

        // pull a listing off, no fee back; the goods go back into the bag
        public static void Cancel(AuctionListing l, Action<bool, string> done)
        {
            if (Online)
            {
                DriftCity.Social.SocialNet.Request("auction.cancel", new Dictionary<string, object> { ["id"] = l.Id },
                    r => { if (MiniJson.B(r, "ok")) { AudioLibrary.PlaySfx("sfx/SID_AUCTION_CANCEL"); ChatBox.System(MissionText.Get("10118")); } Reply(r, done); });
                return;
            }
            var store = Offline.Load();
            var row = store.Listings.FirstOrDefault(x => x.Id == l.Id);
            if (row == null || !row.Mine || row.Status != "open")
            { done?.Invoke(false, "This item has already been sold."); return; }
            // the row is closed and saved before Take runs, so it is off the market whatever Take
            // answers.
            row.Status = "cancelled";
            row.ClosedAt = Now;
            store.Save();
            AudioLibrary.PlaySfx("sfx/SID_AUCTION_CANCEL");
            ChatBox.System(MissionText.Get("10118"));
            Take(row, (ok, e) => done?.Invoke(true, null));
        }

        // claim the goods of a listing that is waiting to be taken into the
        // bag; there must be something to give, and a car must fit in the garage
        public static void Take(AuctionListing l, Action<bool, string> done)
        {
            if (Online)
            {
                DriftCity.Social.SocialNet.Request("auction.take", new Dictionary<string, object> { ["id"] = l.Id }, r => Reply(r, done));
                return;
            }
            var store = Offline.Load();
            // only rows waiting to be claimed can be taken.
            var row = store.Listings.FirstOrDefault(x => x.Id == l.Id && x.Waiting);
            string err = row == null ? "Nothing to take." : CanTake(row.Goods, false, row);
            if (err != null) { done?.Invoke(false, err); return; }
            Give(row.Goods);
            row.Status = "taken";
            row.ClosedAt = Now;
            P.Save();
            store.Save();
            done?.Invoke(true, null);
        }

        // whether it can be handed over: a car needs a garage place and, when
        // bought, the level it asks for; a part needs room among the parts
        static string CanTake(AuctionGoods g, bool buying, AuctionListing row)
        {
            if (g == null) return MissionText.Get("10445");
            if (g.IsCar)
            {
                // the garage holds at most 40 cars.
                if (P.Cars.Count >= 40) return MissionText.Get("10582");
                // the level check applies only when buying; taking your own car back skips it.
                if (buying && P.Level < row.Level) return MissionText.Get("10580", row.Category, row.Level);
            }
            // parts are capped at 60, the same number as MaxListings.
            if (g.Kind == "part" && P.PerfParts.Count >= MaxListings) return MissionText.Get("10269");
            return null;
        }

        static void Give(AuctionGoods g)
        {
            switch (g.Kind)
            {
                case "stack":
                    P.Give(g.Id, g.Count);
                    break;
                case "shop":
                    P.AddItem(g.ItemId, g.Count);
                    break;
                case "part":
                    // a fresh Uid from the profile's counter, so it never matches a part already
                    // owned.
                    P.PerfParts.Add(new PerfPart { Uid = P.NextPartUid++, Type = g.Type, Grade = g.Grade, Enhance = g.Enhance });
                    break;
                case "car":
                    var c = g.Car;
                    // the profile gets its own copy of the car and its part lists, never the
                    // listing's object. Spent starts at 0, which is what its key is checked with.
                    P.Cars.Add(new OwnedCar
                    {
                        VehicleIndex = c.VehicleIndex, Grade = c.Grade, Color = c.Color, PaintItem = c.PaintItem, BodyVariant = c.BodyVariant,
                        Parts = new List<int>(c.Parts ?? new()), GiftParts = new List<int>(c.GiftParts ?? new()), Spent = 0,
                    });
                    break;
            }
        }

        // ===================================================== offline market ===

        public static void Tick()
        {
            // offline only; online the shard runs the market.
            if (Online || P == null) return;
            Offline.Load().Simulate();
        }

        [Serializable]
        public sealed class Offline
        {
            public string Driver;
            public List<AuctionListing> Listings = new List<AuctionListing>();
            // cars that came out of the auction, by vehicle, grade, colour and
            // what was spent --- not by a name the player can change
            public List<string> FromAuction = new List<string>();
            public int NextId = 1;

            const int AiListings = 36; // always a few pages of other people's goods

            static Offline current;
            static string currentPath;

            public static string PathFor() => System.IO.Path.Combine(
                System.IO.Path.GetDirectoryName(PlayerProfile.SavePath) ?? Application.persistentDataPath,
                $"auction_{PlayerProfile.Slot}.json");

            public static Offline Load()
            {
                var p = PlayerProfile.Current;
                string path = PathFor();
                // the cached store is reused only for the same file and the same driver.
                if (current != null && currentPath == path && p != null && current.Driver == p.Name) return current;
                current = null;
                try
                {
                    if (System.IO.File.Exists(path)) current = JsonUtility.FromJson<Offline>(System.IO.File.ReadAllText(path));
                }
                catch (Exception e) { Debug.LogWarning("auction store: " + e.Message); }
                // a missing, unreadable or other driver's file gives an empty store. The file
                // isn't touched until Save.
                if (current == null || p == null || current.Driver != p?.Name) current = new Offline { Driver = p?.Name };
                currentPath = path;
                return current;
            }

            public static void Reset()
            {
                current = null;
                currentPath = null;
            }

            public void Save()
            {
                // it writes to the path of the last Load; with no profile it writes nothing.
                if (currentPath == null || PlayerProfile.Current == null) return;
                try { System.IO.File.WriteAllText(currentPath, JsonUtility.ToJson(this)); }
                catch (Exception e) { Debug.LogWarning("auction store save: " + e.Message); }
            }

            // how many sales each seller has made, AI or player alike
            public Dictionary<string, int> Credits()
            {
                var c = new Dictionary<string, int>();
                // only real sales count. Rows taken back after expiry or cancelling have SoldPrice
                // 0 and are skipped.
                foreach (var x in Listings) if (x.Status is "sold" or "taken") if (x.SoldPrice > 0) c[x.Seller] = (c.TryGetValue(x.Seller, out int n) ? n : 0) + 1;
                return c;
            }

            public AuctionListing Add(string seller, bool npc, AuctionGoods g, long price, long fee, long life)
            {
                // ids only ever grow and are never reused. Stacks of more than one get " xN" on
                // their name.
                var l = new AuctionListing
                {
                    Id = NextId++, Seller = seller, Npc = npc, Goods = g,
                    Name = g.Name() + (g.Count > 1 && !g.IsCar ? $" x{g.Count}" : ""),
                    Category = g.Category, Level = g.Level, Count = g.Count,
                    Price = price, Fee = fee,
                    CreatedAt = Now, EndsAt = Now + life,
                };
                Listings.Add(l);
                return l;
            }

            // when a buyer comes along for a listing, from how its price
            // compares with the goods' worth; 0 if nobody will
            public long BuyerTime(AuctionListing l)
            {
                // price against worth, with worth at least 1 so a goods value of 0 can't divide by
                // zero. Example: worth 10,000 and price 12,000 give rel 1.2, so a buyer comes 72
                // to 720 minutes later; at price 6,000 (rel 0.6) it's 1 to 5 minutes; above 14,000
                // nobody comes.
                double rel = l.Price / Math.Max(1, (double)l.Goods.Value());
                if (rel > 1.4) return 0; // nobody is buying that
                double min = rel <= 0.7 ? UnityEngine.Random.Range(1f, 5f)   // a steal
                           : rel <= 1.0 ? UnityEngine.Random.Range(5f, 45f)
                           :              UnityEngine.Random.Range(60f, 600f) * (float)rel;
                // minutes to ms.
                return Now + (long)(min * 60000);
            }

            // run the clock: complete the sales that were due, close the
            // listings that expired, and keep other sellers' goods on sale so
            // there is a market to shop in
            public void Simulate()
            {
                var p = PlayerProfile.Current;
                if (p == null) return;
                long now = Now;
                bool changed = false;

                foreach (var l in Listings)
                {
                    if (l.Status != "open") continue;
                    // a player listing sells only if its buyer time is set and falls before it
                    // ends. SellAt 0 means it never sells and expires instead. AI rows never sell
                    // here.
                    if (!l.Npc && l.SellAt > 0 && l.SellAt <= now && l.SellAt <= l.EndsAt)
                    {
                        l.Status = "sold";
                        l.Buyer = DriftCity.Social.SocialStore.AiDrivers[UnityEngine.Random.Range(0, DriftCity.Social.SocialStore.AiDrivers.Length)];
                        l.SoldPrice = l.Price;
                        // closed at the buyer time, not now, so a sale that fell due while the
                        // game was shut keeps its real place in the newest-first order.
                        l.ClosedAt = l.SellAt;
                        var st = SocialStore.Current;
                        st.AddNote("Auction House", 1, $"Your {l.Name} was sold to {l.Buyer} for {l.Price:N0} Mito at the Auction House. Click the gift slot to take the Mito.", l.Price);
                        st.Save();
                        ChatBox.System($"Your {l.Name} was sold at the Auction House for {l.Price:N0} Mito. The Mito is in your notes.");
                        changed = true;
                    }
                    else if (l.EndsAt <= now)
                    {
                        // expired AI rows become taken so the trim below drops them. A player's
                        // row becomes expired and its goods wait to be taken back.
                        l.Status = l.Npc ? "taken" : "expired";
                        l.ClosedAt = l.EndsAt;
                        if (!l.Npc)
                        {
                            var st = SocialStore.Current;
                            st.AddNote("Auction House", 1, $"Your auction of {l.Name} expired unsold. Take it back from the Auction page of your inventory.", 0);
                            st.Save();
                        }
                        changed = true;
                    }
                }

                // keep the book short: AI rows are only the open ones, and
                // only the newest settled player rows are kept
                int before = Listings.Count;
                // only sold or taken player rows beyond the newest MaxListings are dropped. Open,
                // expired and cancelled rows always stay, so nothing still owed is lost.
                Listings.RemoveAll(l => l.Npc && l.Status != "open");
                foreach (var l in Listings.Where(l => !l.Npc && l.Status is "sold" or "taken")
                                          .OrderByDescending(l => l.ClosedAt).Skip(MaxListings).ToList())
                    Listings.Remove(l);
                if (Listings.Count != before) changed = true;

                // keep AiListings goods from other sellers on the market,
                // priced around their real worth
                for (int n = Listings.Count(l => l.Npc && l.Status == "open"); n < AiListings; n++)
                {
                    AiListing(p);
                    changed = true;
                }

                if (changed) Save();
            }

            void AiListing(PlayerProfile p)
            {
                // what the market sells --- mostly parts and materials, with a few cars
                float r = UnityEngine.Random.value;
                AuctionGoods g;
                if (r < 0.40f)
                {
                    // better grades turn up only from level 20, and grade 2 only from level 45.
                    int grade = p.Level >= 45 && UnityEngine.Random.value < 0.35f ? 2 : p.Level >= 20 && UnityEngine.Random.value < 0.5f ? 1 : 0;
                    // Range on ints excludes the top, so the type is 0 to 3 and the enhance 0 to
                    // 6.
                    g = new AuctionGoods { Kind = "part", Type = UnityEngine.Random.Range(0, 4), Grade = grade, Enhance = UnityEngine.Random.Range(0, 7) };
                }
                else if (r < 0.62f)
                {
                    string id = PerfRules.Counter[UnityEngine.Random.Range(0, PerfRules.Counter.Length)].Item1;
                    g = new AuctionGoods { Kind = "stack", Id = id, Count = UnityEngine.Random.Range(1, 11) };
                }
                else if (r < 0.80f)
                {
                    string id = Crafting.ChaseDrops[UnityEngine.Random.Range(0, Crafting.ChaseDrops.Length)];
                    g = new AuctionGoods { Kind = "stack", Id = id, Count = UnityEngine.Random.Range(1, 6) };
                }
                else if (r < 0.90f && ShopData.Paints.Count > 0)
                {
                    // only the first 80 paints are ever listed.
                    var it = ShopData.Paints[UnityEngine.Random.Range(0, Mathf.Min(80, ShopData.Paints.Count))];
                    g = new AuctionGoods { Kind = "shop", ItemId = it.UniqueId, Count = 1 };
                }
                else
                {
                    // a car near the player's own level, in no livery at all
                    var pool = GameTables.PlayerCars.Where(c => c.ReqLevel <= p.Level + 15 && c.ReqLevel >= p.Level - 30).ToList();
                    // with no car near the level, any player car will do.
                    if (pool.Count == 0) pool = GameTables.PlayerCars;
                    var v = pool[UnityEngine.Random.Range(0, pool.Count)];
                    g = new AuctionGoods { Kind = "car", Car = new OwnedCar { VehicleIndex = v.Index, Color = UnityEngine.Random.Range(0, 4) }, Count = 1 };
                }

                long worth = Math.Max(500, g.Value());
                // worth at least 500, times 0.7 to 1.3, rounded to the nearest 100, and never
                // under 100. Example: worth 2,340 × 1.1 = 2,574 gives a price of 2,600.
                long price = Math.Max(100, (long)Math.Round(worth * UnityEngine.Random.Range(0.7f, 1.3f) / 100.0) * 100);
                long life = (long)(UnityEngine.Random.Range(6f, 72f) * Hour);
                var l = Add(DriftCity.Social.SocialStore.AiDrivers[UnityEngine.Random.Range(0, DriftCity.Social.SocialStore.AiDrivers.Length)], true, g, price, 0, life);
                // only CreatedAt is moved back; EndsAt stays 6 to 72 hours from now.
                l.CreatedAt -= (long)(UnityEngine.Random.Range(0f, 48f) * Hour); // already some of its time on it
            }
        }
    }
}
