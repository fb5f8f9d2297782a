// Stand-in for the game's lobby server: what changes a driver sheet by the install's own tables
// (the gifts and the buying history, another driver's goods, the valentine basket, the roof marks,
// the driving lesson's reward), each written from the client code that sends the message and the
// code that reads its reply or push (named on each group). Prices, parts and cars come from the
// tables of the install the stand-in is pointed at (GameRoot), read as the client reads them.
// Registered in Handlers.cs.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json.Nodes;

namespace LobbyServer
{
    public sealed partial class Lobby
    {
        // ---------------------------------------------------------------- the install's tables

        /// <summary>The game install whose Data folder holds the tables (Program: -gameRoot; the repository's stubs/GameData by default).</summary>
        public string GameRoot { get; set; } = DefaultGameRoot();

        static string DefaultGameRoot()
        {
            for (var dir = new DirectoryInfo(AppContext.BaseDirectory); dir != null; dir = dir.Parent)
                if (Directory.Exists(Path.Combine(dir.FullName, "stubs", "GameData"))) return Path.Combine(dir.FullName, "stubs", "GameData");
            return Path.Combine("stubs", "GameData");
        }

        /// <summary>A file of the install by the client's path ("init\\vshopitem.xlt"), or null.</summary>
        string InstallFile(string path)
        {
            string file = Path.Combine(GameRoot, "Data", path.Replace('\\', Path.DirectorySeparatorChar));
            return File.Exists(file) ? file : null;
        }

        static string Decoded(byte[] data) =>
            data.Length >= 2 && data[0] == 0xFF && data[1] == 0xFE ? Encoding.Unicode.GetString(data, 2, data.Length - 2) : Encoding.UTF8.GetString(data);

        /// <summary>An XLT table's rows by column name (tab-separated, its column names on line `header`, as XltTable.Parse reads it); empty when the install lacks it.</summary>
        List<Dictionary<string, string>> Table(string path, int header = 2)
        {
            var rows = new List<Dictionary<string, string>>();
            string file = InstallFile(path);
            if (file == null) return rows;
            var lines = Decoded(File.ReadAllBytes(file)).Split('\n').Select(l => l.TrimEnd('\r').Split('\t')).ToList();
            if (lines.Count <= header) return rows;
            var columns = lines[header];
            foreach (var cells in lines.Skip(header + 1).Where(c => c.Length > 1 || c[0].Length > 0))
            {
                var row = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                for (int i = 0; i < columns.Length && i < cells.Length; i++) row.TryAdd(columns[i].Trim(), cells[i].Trim());
                rows.Add(row);
            }
            return rows;
        }

        static string Cell(Dictionary<string, string> row, string column) => row != null && row.TryGetValue(column, out var v) ? v : "";

        static int CellInt(Dictionary<string, string> row, string column) => int.TryParse(Cell(row, column), out int n) ? n : 0;

        /// <summary>A text of localize\globaltext.xlt (Value_US, Value_KR when empty), as GameTables.Text reads it; the key itself when missing.</summary>
        string GameText(string key)
        {
            var row = Table(@"localize\globaltext.xlt").LastOrDefault(r => Cell(r, "Key") == key);
            string text = Cell(row, "Value_US");
            return text.Length > 0 ? text : Cell(row, "Value_KR") is { Length: > 0 } kr ? kr : key;
        }

        /// <summary>The shop's categories of the car's part slots, by the slot's field in the sheet (PartsCatalog.Categories).</summary>
        static readonly (string Category, string Slot)[] PartSlots =
        {
            ("AERO", "Aero"), ("HOOD", "Hood"), ("SPOILER", "Wing"), ("TIRE", "Wheels"), ("GLOSSTIRE", "Wheels"), ("BOOSTER", "Booster"),
            ("UNDERNEON", "Neon"), ("NUMBERPLATE", "Plate"), ("Air Duct", "Duct"), ("ROOF", "Roof"), ("WINDOWTINTING", "Tint"),
            ("DECAL", "Decal"), ("HORN", "Horn"), ("SOUND", "Horn"), ("ENGINE", "Engine"),
        };

        static string SlotOf(Dictionary<string, string> row) =>
            PartSlots.FirstOrDefault(p => string.Equals(p.Category, Cell(row, "Category"), StringComparison.OrdinalIgnoreCase)).Slot;

        /// <summary>The custom part of that id in init\vshopitem.xlt (the first part row of an id, as PartsCatalog keeps it), or null.</summary>
        Dictionary<string, string> Part(int id) =>
            Table(@"init\vshopitem.xlt").FirstOrDefault(r => SlotOf(r) != null && CellInt(r, "UniqueId") == id);

        /// <summary>ShopPeriods.UnlimitedFactor: the permanent price of a part otherwise sold in segments, times its price.</summary>
        const int UnlimitedFactor = 3;

        /// <summary>A part's buttons as ShopPeriods.ForPart makes them: its segments, then the permanent one (0 days).</summary>
        static List<(int Days, long Price)> Periods(Dictionary<string, string> part)
        {
            var list = new List<(int Days, long Price)>();
            foreach (var b in new[] { "7D", "30D", "90D", "365D" })
                if (CellInt(part, "Period " + b) > 0 && CellInt(part, "Mito Price" + b) > 0) list.Add((CellInt(part, "Period " + b), CellInt(part, "Mito Price" + b)));
            long price = Math.Max(CellInt(part, "Mito Price"), CellInt(part, "Mito Price0D"));
            long permanent = CellInt(part, "Period 0D") > 0 && CellInt(part, "Mito Price0D") > 0 ? CellInt(part, "Mito Price0D")
                : list.Count > 0 ? price * UnlimitedFactor : price;
            list.Add((0, Math.Max(1, permanent)));
            return list;
        }

        /// <summary>The player car of that index in init\vehiclelist.xlt, or null.</summary>
        Dictionary<string, string> Vehicle(int index) =>
            Table(@"init\vehiclelist.xlt", 3).FirstOrDefault(r => Cell(r, "Desc") == "PlayerCar" && CellInt(r, "Index") == index);

        /// <summary>
        /// PartsCatalog.Fits: the part names no car or this one (its Unique Id or model), and an aero
        /// kit or decal set exists for the car in the part's variant.
        /// </summary>
        bool Fits(Dictionary<string, string> part, JsonObject car)
        {
            var v = Vehicle(Int(car, "VehicleIndex"));
            if (part == null || v == null) return false;
            string named = Cell(part, "Car"), model = Path.GetFileNameWithoutExtension(Cell(v, "File Name")).ToLowerInvariant();
            if (named.Length > 0 && named != Cell(v, "Unique Id") && !string.Equals(named, model, StringComparison.OrdinalIgnoreCase)) return false;
            int variant = CellInt(part, "Variant");
            if (Cell(part, "Stock") == "1") return true;
            if (SlotOf(part) == "Aero")
                return InstallFile(model.EndsWith("c") ? $@"vehicle\player\{model}_b{variant:00}.nif" : $@"vehicle\player\{model}_{variant:00}.nif") != null;
            if (SlotOf(part) == "Decal")
                return InstallFile(@"decal\decal.nxt") is string decals && File.ReadAllLines(decals).Select(l => l.Split('\t'))
                    .Any(c => c.Length >= 12 && c[0] == Cell(v, "Unique Id") && c[1] == variant.ToString());
            return true;
        }

        // ---------------------------------------------------------------- the driver sheet

        /// <summary>The car the driver drives (CurrentCar within the garage), or null.</summary>
        static JsonObject CurrentCar(JsonObject d) =>
            d["Cars"] is JsonArray cars && cars.Count > 0 ? cars[Math.Clamp(Int(d, "CurrentCar"), 0, cars.Count - 1)] as JsonObject : null;

        /// <summary>A list of the sheet, made when it has none yet.</summary>
        static JsonArray ListOf(JsonObject o, string key) => o[key] as JsonArray ?? (JsonArray)(o[key] = new JsonArray());

        /// <summary>Where a number stands in a list of the sheet, or -1 (compared as JSON, whether the number came from a client or this server).</summary>
        static int IndexOf(JsonArray list, long value) => list.Select(n => n?.ToJsonString()).ToList().IndexOf(value.ToString());

        /// <summary>Whether the car has the part for good: in Parts and not a rental (ShopPeriods.Buy's "already owned").</summary>
        static bool OwnsOutright(JsonObject car, int id) =>
            car?["Parts"] is JsonArray parts && IndexOf(parts, id) >= 0 && !(car["TimedParts"] is JsonArray timed && IndexOf(timed, id) >= 0);

        /// <summary>Count more of a stack in Items (by Id) or Inventory (by ItemId); a stack at zero leaves (PlayerProfile.Give, AddItem).</summary>
        static void Give(JsonObject d, string list, string key, JsonNode id, int count)
        {
            var stacks = ListOf(d, list);
            var have = stacks.OfType<JsonObject>().FirstOrDefault(e => e[key]?.ToJsonString() == id.ToJsonString());
            if (have == null) stacks.Add(have = new JsonObject { [key] = id.DeepClone(), ["Count"] = 0 });
            have["Count"] = Int(have, "Count") + count;
            if (Int(have, "Count") <= 0) stacks.Remove(have);
        }

        const long DayMs = 86_400_000L;

        /// <summary>
        /// ShopPeriods.Grant: a part onto the car, fitted in its slot; days add to a rental (from its
        /// deadline while it runs), 0 days make it the car's for good.
        /// </summary>
        static void Grant(JsonObject car, int id, string slot, int days)
        {
            JsonArray parts = ListOf(car, "Parts"), timed = ListOf(car, "TimedParts"), until = ListOf(car, "TimedUntil"), giftParts = ListOf(car, "GiftParts");
            int i = IndexOf(timed, id);
            if (days <= 0)
            {
                if (i >= 0) { timed.RemoveAt(i); until.RemoveAt(i); }
                if (IndexOf(giftParts, id) is int g && g >= 0) giftParts.RemoveAt(g);
            }
            else if (i >= 0) until[i] = Math.Max((long)double.Parse(until[i].ToJsonString(), CultureInfo.InvariantCulture), NowMs) + days * DayMs;
            else
            {
                timed.Add(id);
                until.Add(NowMs + days * DayMs);
                if (IndexOf(giftParts, id) < 0) giftParts.Add(id);
            }
            if (IndexOf(parts, id) < 0) parts.Add(id);
            car[slot] = id;
        }

        /// <summary>The driver's changed car shown to the channel (player.look: the others build it again).</summary>
        void ShowLook(Session s)
        {
            if (s.Channel != null) Push(Others(s), new JsonObject { ["t"] = "player.look", ["player"] = Info(s) });
        }

        /// <summary>A note to a driver telling what came to them (Mail's note.new), with what the given note carries.</summary>
        int Tell(Account to, string from, string content, Note note = null)
        {
            note ??= new Note();
            (note.Id, note.Sender, note.Content, note.SentAt) = (nextNote++, from, content, NowMs);
            to.Notes.Add(note);
            if (to.Session != null) Push(to.Session, new JsonObject { ["t"] = "note.new", ["note"] = note.Json() });
            return note.Id;
        }

        // ---------------------------------------------------------------- gifts and the buying history

        // Gifts.Send, ShopHistory.Load / Accept: a shop item bought for another driver, who gets a
        // note and accepts it from the buying history's Gifts received tab (gift.list's pending rows,
        // by the note's id).
        sealed class Gift
        {
            public int Id, ItemId, Days;
            public bool Paint, Accepted;
            public Account From, To;
            public string Name, Content;
            public long Price, SentAt, AcceptedAt;
        }

        readonly List<Gift> gifts = new List<Gift>();

        /// <summary>Gifts.Send's item (ShopProduct.Ref): a part ("vpart", item and days) or a paint ("shop", itemId) of the shop table, at the table's price.</summary>
        JsonObject SendGift(Session s, JsonObject m)
        {
            var d = MyDriver(s);
            string name = Str(m, "to")?.Trim() ?? "";
            var to = KnownDriver(name);
            if (to == s.Account) throw new Refused("You cannot send a gift to yourself.");
            var item = m["item"] as JsonObject;
            var gift = new Gift { From = s.Account, To = to, Content = Str(m, "comment")?.Trim() ?? "", SentAt = NowMs, Paint = Str(item, "kind") == "shop" };
            if (gift.Paint)
            {
                var paint = Table(@"init\vshopitem.xlt").FirstOrDefault(r => Cell(r, "Category") is "PAINT" or "PAINTHIGHGLOSS" && Cell(r, "Support") == "1"
                    && CellInt(r, "UniqueId") == Int(item, "itemId") && CellInt(r, "Mito Price") > 0) ?? throw new Refused("That paint is not on sale.");
                (gift.ItemId, gift.Name, gift.Price) = (CellInt(paint, "UniqueId"), Cell(paint, "MarketName"), CellInt(paint, "Mito Price"));
            }
            else
            {
                var part = Part(Int(item, "item")) ?? throw new Refused("That part is not on sale.");
                var pick = PickPeriod(part, Int(item, "days"));
                (gift.ItemId, gift.Days, gift.Price) = (CellInt(part, "UniqueId"), pick.Days, pick.Price);
                gift.Name = Cell(part, "MarketName") + (pick.Days > 0 ? $" ({pick.Days} D)" : "");
            }
            if (Mito(d) < gift.Price) throw new Refused(GameText("10500"));
            d["Mito"] = Mito(d) - gift.Price;
            gift.Id = Tell(to, DriverName(s), $"A gift for you: {gift.Name}. Accept it from the buying history's Gifts received tab."
                + (gift.Content.Length > 0 ? " " + gift.Content : ""));
            gifts.Add(gift);
            return new JsonObject { ["to"] = Str(to.Driver, "Name"), ["price"] = gift.Price, ["driver"] = d.DeepClone() };
        }

        /// <summary>ShopPeriods.Pick: the button of that period, or the first one when the period isn't sold.</summary>
        static (int Days, long Price) PickPeriod(Dictionary<string, string> part, int days)
        {
            var periods = Periods(part);
            return periods.Any(p => p.Days == days) ? periods.First(p => p.Days == days) : periods[0];
        }

        /// <summary>What each account bought through shop.buyPeriod, for its buying history.</summary>
        readonly List<(Account By, string Item, long Price, long At)> bought = new List<(Account, string, long, long)>();

        // ShopPeriods.Buy (Progress.Op, as from another driver's personal shop): the part at the
        // table's price for the period, onto the garage's car of that slot, by ShopPeriods.Buy's
        // offline rules (only a part owned for good refuses; a rental is extended).
        JsonObject BuyPeriod(Session s, JsonObject m)
        {
            var d = MyDriver(s);
            int slot = Int(m, "slot", -1);
            var car = d["Cars"] is JsonArray cars && slot >= 0 && slot < cars.Count ? cars[slot] as JsonObject : null;
            if (car == null) throw new Refused("no such car");
            var part = Part(Int(m, "item")) ?? throw new Refused("That part is not on sale.");
            var pick = PickPeriod(part, Int(m, "days"));
            int id = CellInt(part, "UniqueId");
            if (OwnsOutright(car, id)) throw new Refused("already owned");
            if (Mito(d) < pick.Price) throw new Refused("not enough Mito");
            d["Mito"] = Mito(d) - pick.Price;
            if (pick.Days == 0) car["Spent"] = (long)Num(car, "Spent") + pick.Price;
            Grant(car, id, SlotOf(part), pick.Days);
            bought.Add((s.Account, Cell(part, "MarketName") + (pick.Days > 0 ? $" ({pick.Days} D)" : ""), pick.Price, NowMs));
            ShowLook(s);
            return new JsonObject { ["mito"] = pick.Price, ["driver"] = d.DeepClone() };
        }

        // The parts bought through shop.buyPeriod and the gifts sent are the rows here (the other
        // shops' purchases run on the client).
        JsonObject ShopHistory(Session s, JsonObject m)
        {
            MyDriver(s);
            return new JsonObject
            {
                ["bought"] = new JsonArray(bought.Where(b => b.By == s.Account).Select(b => (JsonNode)new JsonObject
                    { ["item"] = b.Item, ["price"] = b.Price, ["currency"] = "mito", ["at"] = b.At }).ToArray()),
                ["sent"] = new JsonArray(gifts.Where(g => g.From == s.Account).Select(g => (JsonNode)new JsonObject
                    { ["item"] = g.Name, ["price"] = g.Price, ["currency"] = "mito", ["other"] = Str(g.To.Driver, "Name"), ["at"] = g.SentAt }).ToArray()),
            };
        }

        JsonObject GiftList(Session s, JsonObject m)
        {
            MyDriver(s);
            var mine = gifts.Where(g => g.To == s.Account).ToList();
            return new JsonObject
            {
                ["pending"] = new JsonArray(mine.Where(g => !g.Accepted).Select(g => (JsonNode)new JsonObject
                    { ["id"] = g.Id, ["itemName"] = g.Name, ["sender"] = Str(g.From.Driver, "Name"), ["sentAt"] = g.SentAt, ["content"] = g.Content }).ToArray()),
                ["received"] = new JsonArray(mine.Where(g => g.Accepted).Select(g => (JsonNode)new JsonObject
                    { ["item"] = g.Name, ["other"] = Str(g.From.Driver, "Name"), ["at"] = g.AcceptedAt }).ToArray()),
            };
        }

        // A paint goes to the bag; a part onto the car the receiver drives, which it must fit.
        JsonObject AcceptGift(Session s, JsonObject m)
        {
            var d = MyDriver(s);
            var gift = gifts.FirstOrDefault(g => g.To == s.Account && !g.Accepted && g.Id == Int(m, "id")) ?? throw new Refused("The gift is gone.");
            if (gift.Paint) Give(d, "Inventory", "ItemId", gift.ItemId, 1);
            else
            {
                var car = CurrentCar(d);
                var part = Part(gift.ItemId);
                if (car == null || !Fits(part, car)) throw new Refused($"{gift.Name} doesn't fit the car you drive.");
                if (OwnsOutright(car, gift.ItemId))
                    throw new Refused($"Your car already has {Cell(part, "MarketName")}.");
                Grant(car, gift.ItemId, SlotOf(part), gift.Days);
            }
            gift.Accepted = true;
            gift.AcceptedAt = NowMs;
            ShowLook(s);
            return new JsonObject { ["driver"] = d.DeepClone() };
        }

        // ---------------------------------------------------------------- another driver's goods

        // PersonalShop.Load: the custom parts the named driver's current car wears, each with whether
        // it fits the asker's current car, whether that car has it already (a rental can still be
        // extended, as ShopPeriods.Buy allows) and the custom shop's periods and prices.
        JsonObject PersonalShop(Session s, JsonObject m)
        {
            var mine = CurrentCar(MyDriver(s));
            string name = Str(m, "name")?.Trim() ?? "";
            var other = KnownDriver(name);
            var worn = CurrentCar(other.Driver);
            var goods = new JsonArray();
            foreach (var slot in PartSlots.Select(p => p.Slot).Distinct())
            {
                var part = Part(Int(worn, slot, -1));
                if (part == null || SlotOf(part) != slot) continue;
                int id = CellInt(part, "UniqueId");
                goods.Add(new JsonObject
                {
                    ["item"] = id, ["slot"] = slot.ToLowerInvariant(), ["fits"] = mine != null && Fits(part, mine),
                    ["owned"] = OwnsOutright(mine, id),
                    ["periods"] = new JsonArray(Periods(part).Select(p => (JsonNode)new JsonObject { ["days"] = p.Days, ["price"] = p.Price }).ToArray()),
                });
            }
            return new JsonObject { ["name"] = Str(other.Driver, "Name"), ["goods"] = goods };
        }

        // ---------------------------------------------------------------- the valentine basket

        // HarvestScreens.Search / SendGift: the name is checked first (the reply keeps the stored
        // spelling); the basket then leaves the sender's bag for the receiver's, with the message as
        // a note.
        JsonObject CheckValenName(Session s, JsonObject m)
        {
            MyDriver(s);
            var to = KnownDriver(Str(m, "name"));
            return new JsonObject { ["name"] = Str(to.Driver, "Name") };
        }

        JsonObject SendValenGift(Session s, JsonObject m)
        {
            var d = MyDriver(s);
            string item = Str(m, "item") ?? "";
            var to = KnownDriver(Str(m, "to"));
            if (to == s.Account) throw new Refused("You cannot send a gift to yourself.");
            if (!((d["Items"] as JsonArray)?.OfType<JsonObject>().FirstOrDefault(e => Str(e, "Id") == item) is JsonObject held) || Int(held, "Count") <= 0)
                throw new Refused("You no longer have that basket.");
            Give(d, "Items", "Id", item, -1);
            Give(to.Driver, "Items", "Id", item, 1);
            string basket = Cell(Table(@"init\vshopitem.xlt").FirstOrDefault(r => Cell(r, "ItemName") == item), "MarketName");
            Tell(to, DriverName(s), $"{Str(m, "message")?.Trim()} (a gift: {(basket.Length > 0 ? basket : item)})");
            PushDriver(to);
            return new JsonObject { ["to"] = Str(to.Driver, "Name"), ["driver"] = d.DeepClone() };
        }

        // ---------------------------------------------------------------- the roof marks

        /// <summary>CustomMarks.Set's limit: a PNG of MaxPngBytes in base64.</summary>
        const int MarkChars = 43696;

        // CustomMarks.Set (Progress.Op): the mark goes into the sheet; the channel is shown the new
        // look, so the other clients build the car again and fetch the mark (CustomMarks.Attach).
        JsonObject SetMark(Session s, JsonObject m)
        {
            var d = MyDriver(s);
            string png = Str(m, "png") ?? "";
            if (png.Length == 0 || png.Length > MarkChars) throw new Refused("The image is too large (at most 32 KB).");
            d["CustomMark"] = png;
            d["CustomMarkVer"] = Int(d, "CustomMarkVer") + 1;
            ShowLook(s);
            return new JsonObject { ["driver"] = d.DeepClone() };
        }

        // CustomMarks.Clear: the sheet's mark goes, and the channel is shown the plain roof.
        JsonObject ClearMark(Session s, JsonObject m)
        {
            var d = MyDriver(s);
            d["CustomMark"] = "";
            d["CustomMarkVer"] = Int(d, "CustomMarkVer") + 1;
            ShowLook(s);
            return new JsonObject { ["driver"] = d.DeepClone() };
        }

        // CustomMarks.Get: the named driver's mark; a driver without one is an error (no mark shown).
        JsonObject GetMark(Session s, JsonObject m)
        {
            Me(s);
            string name = Str(m, "name")?.Trim() ?? "";
            var a = KnownDriver(name);
            string png = Str(a.Driver, "CustomMark") ?? "";
            if (png.Length == 0) throw new Refused($"{name} has no mark.");
            return new JsonObject { ["png"] = png };
        }

        // ---------------------------------------------------------------- the driving lesson's reward

        // Progress.Reward "apprentice" (Apprentice.ReportStart, Apprentice.Claim): the start is only
        // heard; the claim takes the chosen car by Apprentice.ClaimOffline's rules, the lap's grade by
        // globalcontent.xlt's limits and the car's price by vehiclelist.xlt. The other rewards run
        // on the client.
        JsonObject Reward(Session s, JsonObject m)
        {
            var d = MyDriver(s);
            if (Str(m, "kind") != "apprentice") throw new Refused($"The lobby stand-in does not serve '{Str(m, "kind")}' rewards.");
            var data = m["data"] as JsonObject;
            if (Bool(data, "start")) return null;
            if (!Bool(d, "Apprentice")) throw new Refused("You have already received the tutorial reward.");
            double seconds = Num(data, "seconds", 1000);
            var content = Table(@"localize\globalcontent.xlt");
            var limits = new[] { "ApprenticeLapResultGood", "ApprenticeLapResultNormal", "ApprenticeLapResultNotBad" }
                .Select(k => double.TryParse(Cell(content.FirstOrDefault(r => Cell(r, "Key") == k), "Value_US"), NumberStyles.Float, CultureInfo.InvariantCulture, out double v) ? v : 0).ToList();
            // A time of 999 s or more (a skipped lesson) grades worst, as does one past every limit.
            int grade = seconds >= 999 ? 3 : limits.FindIndex(l => seconds < l) is int g && g >= 0 ? g : 3;
            var car = Vehicle(Int(data, "vehicleIndex"));
            int sellable = Cell(car, "Support") == "1" ? CellInt(car, "Sellable") : 0;
            if (sellable < 10000) throw new Refused("That car is not a tutorial reward.");
            string locked = grade >= 1 && sellable < 20000 ? "11299" : grade >= 2 && sellable < 30000 ? "11300" : grade >= 3 && sellable < 40000 ? "11301" : null;
            if (locked != null)
            {
                string line = GameText("11298"), level = GameText(locked);
                throw new Refused(line.Contains("%s") ? line.Replace("%s", level) : level + "\n" + line);
            }
            var cars = ListOf(d, "Cars");
            if (cars.Count >= 40) throw new Refused("garage full");
            cars.Add(new JsonObject { ["VehicleIndex"] = CellInt(car, "Index"), ["Color"] = Math.Clamp(Int(data, "color"), 0, 3) });
            d["CurrentCar"] = cars.Count - 1;
            d["Apprentice"] = false;
            if (seconds < 999 && (Num(d, "ApprenticeBest") <= 0 || seconds < Num(d, "ApprenticeBest"))) d["ApprenticeBest"] = seconds;
            return new JsonObject { ["driver"] = d.DeepClone() };
        }
    }
}
