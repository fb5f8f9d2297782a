/*
 * Holds auction listings and the goods inside them, built from the server's JSON dictionaries
 * through MiniJson. AuctionListing.FromJson reads each listing field with defaults and passes the
 * nested "goods" object to AuctionGoods.FromJson. AuctionGoods switches on its Kind string to
 * produce a bag entry, display name, category, required level and estimated value from the game
 * tables. ToJson writes kind and count plus the fields of stack, shop or part goods.
 */
using System.Collections.Generic;

namespace DriftCity.Game
{
    /// <summary>옥션 목록 항목 하나. 서버 수급에서 온다.</summary>
    [System.Serializable]
    public sealed class AuctionListing
    {
        public int Id;
        public string Seller = "";    // 닉. NPC면 "" 가 아니라 npc=true
        public bool Npc;
        public int Category;          // 차는 차량등급(1..9)
        public string Name = "";
        public int Level = 1;
        public int Count = 1;
        public long Price;            // 즉시 구매가
        public long Start;            // 시작가
        public long Bid;              // 현재 최고 입찰가. 0이면 입찰 없음
        public string Bidder = "";    // 최고 입찰자 닉. "" 면 없음
        public long Fee;              // 등록할 때 낸 수수료
        public long CreatedAt;
        public long EndsAt;
        public string Status = "open";   // open | won | sold | expired | cancelled
        public string Buyer = "";        // 낙찰/구매자 닉
        public long SoldPrice;
        public long ClosedAt;
        public int Credit;
        /// <summary>
        /// False for NPC listings and when no profile is loaded; otherwise an exact string match of
        /// the seller nick against the current profile name.
        /// </summary>
        public bool Mine => !Npc && PlayerProfile.Current != null
                                 && Seller == PlayerProfile.Current.Name;
        /// <summary>
        /// True only for expired, cancelled and won; open and sold listings are not waiting.
        /// </summary>
        public bool Waiting => Status == "expired" || Status == "cancelled" || Status == "won";
        public AuctionGoods Goods;
        public long SellAt;
        /// <summary>
        /// Missing keys fall back to level 1, count 1, status "open" and "" for the string fields.
        /// Prices and times are read as numbers and cast to long, which drops any fraction.
        /// </summary>
        public static AuctionListing FromJson(Dictionary<string, object> o) => new AuctionListing
        {
            Id = Net.MiniJson.I(o, "id"), Seller = Net.MiniJson.S(o, "seller", ""),
            Npc = Net.MiniJson.B(o, "npc"), Name = Net.MiniJson.S(o, "name", ""),
            Category = Net.MiniJson.I(o, "category"), Level = Net.MiniJson.I(o, "level", 1),
            Count = Net.MiniJson.I(o, "count", 1), Price = (long)Net.MiniJson.N(o, "price"),
            Start = (long)Net.MiniJson.N(o, "start"), Bid = (long)Net.MiniJson.N(o, "bid"),
            Bidder = Net.MiniJson.S(o, "bidder", ""), Fee = (long)Net.MiniJson.N(o, "fee"),
            CreatedAt = (long)Net.MiniJson.N(o, "createdAt"),
            EndsAt = (long)Net.MiniJson.N(o, "endsAt"),
            Status = Net.MiniJson.S(o, "status", "open"),
            Buyer = Net.MiniJson.S(o, "buyer", ""),
            SoldPrice = (long)Net.MiniJson.N(o, "soldPrice"),
            ClosedAt = (long)Net.MiniJson.N(o, "closedAt"),
            Credit = Net.MiniJson.I(o, "credit"),
            Goods = AuctionGoods.FromJson(Net.MiniJson.O(o, "goods")),
        };
    }

    /// <summary>실보관 굿즈 하나 — 등록해도 여기라서 등록 취소·회수가 된다.
    ///  kind=stack(id) | shop(itemId) | part(type/grade/enhance) | car(car).</summary>
    [System.Serializable]
    public sealed class AuctionGoods
    {
        public string Kind = "stack";
        public string Id;              // 스택 키
        public int ItemId;             // 상점 굿즈
        public int Type, Grade, Enhance; // 파츠
        public int Count = 1;
        public OwnedCar Car;           // 차
        public bool IsCar => Kind == "car";

        /// <summary>
        /// Car kind and any unrecognised kind give null. A part entry carries Uid -1 and no count.
        /// </summary>
        public BagEntry Entry()
        {
            switch (Kind)
            {
                case "stack": return new BagEntry { Kind = BagKind.Stack, Id = Id, Count = Count };
                case "shop": return new BagEntry { Kind = BagKind.Shop, ItemId = ItemId, Count = Count };
                case "part": return new BagEntry
                {
                    Kind = BagKind.Part,
                    Part = new PerfPart { Uid = -1, Type = Type, Grade = Grade, Enhance = Enhance },
                };
                default: return null;
            }
        }
        /// <summary>
        /// Null when no car is attached; otherwise the table row for the car's VehicleIndex.
        /// </summary>
        public VehicleInfo CarInfo => Car == null ? null : GameTables.Car(Car.VehicleIndex);
        public string Name()
        {
            // Prefers the grade-specific UI name, then the vehicle's own UI name, and uses "Car"
            // only when the vehicle is not in the table.
            if (IsCar)
            {
                var ci = CarInfo;
                var cg = ci == null ? null : ShopData.Grade(ci, Car.Grade);
                return cg?.UiName ?? (ci == null ? "Car" : ci.UiName);
            }
            // Non-car goods take the bag entry's name, or "" when Entry gives null.
            var e = Entry();
            return e == null ? "" : e.Name;
        }
        public int Category
        {
            get
            {
                // Cars use the vehicle grade clamped to 1..9, or 1 with no table row. Parts map
                // Type through the table after clamping to 0..3, so Type 1 gives 3 and Type 7
                // clamps to 3 and gives 4. Every other kind is 5.
                if (IsCar) return UnityEngine.Mathf.Clamp(CarInfo?.Grade ?? 1, 1, 9);
                if (Kind == "part") return new[] { 1, 3, 2, 4 }
                    [UnityEngine.Mathf.Clamp(Type, 0, 3)];
                return 5;
            }
        }
        public int Level
        {
            get
            {
                if (IsCar) return CarInfo?.ReqLevel ?? 1;
                // Grade indexes PerfRules.ReqLevel, and any grade past the end of that table gives
                // 60.
                if (Kind == "part")
                    return Grade >= PerfRules.ReqLevel.Length ? 60 : PerfRules.ReqLevel[Grade];
                return 1;
            }
        }
        public long Value()
        {
            switch (Kind)
            {
                case "car":
                {
                    var ci = CarInfo;
                    var cg = ci == null ? null : ShopData.Grade(ci, Car.Grade);
                    // 100000 when the vehicle is unknown; otherwise the shop car price plus the
                    // grade's Sell amount.
                    return ci == null ? 100000 : ShopData.CarPrice(ci) + (cg == null ? 0 : cg.Sell);
                }
                // Base price from ShopPrice at Grade clamped to 0..2, tripled from grade 3 up and
                // raised 15% per enhance step. For example, Grade 4 with Enhance 2 gives
                // ShopPrice[2] * 3 * 1.3, truncated to long.
                case "part":
                    return (long)(PerfRules.ShopPrice[UnityEngine.Mathf.Clamp(Grade, 0, 2)]
                        * (Grade < 3 ? 1f : 3f) * (1f + 0.15f * Enhance));
                case "shop":
                    // Catalog value with a floor of 1000, multiplied by Count with a floor of 1.
                    return System.Math.Max(1000L, ItemCatalog.Value(Entry())) * System.Math.Max(1, Count);
                default:
                    // Stack and unknown kinds use the first Counter pair whose key equals Id.
                    // Failing that, the catalog MitoPrice is used, and if that is missing or not
                    // positive, twice the unit sell price with a floor of 1500. The result is
                    // multiplied by Count with a floor of 1.
                    foreach (var c in PerfRules.Counter)
                        if (c.Item1 == Id) return (long)c.Item2 * System.Math.Max(1, Count);
                    var sk = ItemCatalog.ShopByName(Id);
                    long v = sk == null ? 0 : sk.MitoPrice;
                    if (v <= 0) v = System.Math.Max(1500L,
                        ItemUse.UnitSellPrice(new BagEntry
                        { Kind = BagKind.Stack, Id = Id, Count = 1 }) * 2L);
                    return v * System.Math.Max(1, Count);
            }
        }

        public Dictionary<string, object> ToJson()
        {
            // Kind and count are always written. Car goods get nothing beyond these two keys.
            var d = new Dictionary<string, object> { ["kind"] = Kind, ["count"] = Count };
            if (Kind == "stack") d["id"] = Id;
            else if (Kind == "shop") d["itemId"] = ItemId;
            else if (Kind == "part") { d["type"] = Type; d["grade"] = Grade; d["enhance"] = Enhance; }
            return d;
        }
        public static AuctionGoods FromJson(Dictionary<string, object> o)
        {
            if (o == null) return null;
            var g = new AuctionGoods
            {
                Kind = Net.MiniJson.S(o, "kind", "stack"),
                Id = Net.MiniJson.S(o, "id", null), ItemId = Net.MiniJson.I(o, "itemId"),
                Count = System.Math.Max(1, Net.MiniJson.I(o, "count", 1)),
                Type = Net.MiniJson.I(o, "type"), Grade = Net.MiniJson.I(o, "grade"),
                Enhance = Net.MiniJson.I(o, "enhance"),
            };
            if (g.IsCar)
            {
                // The car object is read only for kind "car". PaintItem defaults to -1 and
                // BodyVariant to 1.
                var c = Net.MiniJson.O(o, "car");
                g.Car = new OwnedCar
                {
                    VehicleIndex = Net.MiniJson.I(c, "VehicleIndex"), Grade = Net.MiniJson.I(c, "Grade"),
                    Color = Net.MiniJson.I(c, "Color"), PaintItem = Net.MiniJson.I(c, "PaintItem", -1),
                    BodyVariant = Net.MiniJson.I(c, "BodyVariant", 1),
                };
            }
            return g;
        }
    }
}
