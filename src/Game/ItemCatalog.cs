/*
 * Supplies the bag and tooltip with each item's display name, icon, description, category and
 * value, drawing on a shop table read from `init\vshopitem.xlt` on first use and on the set-part,
 * option-part, crafting, licence and paint tables. Every lookup by unique id or item name goes
 * through `Load`, which fills two dictionaries once. `Bag` turns a player profile into a list of
 * entries, `Find` rebuilds one entry from a slot key, and `Sorted` orders a list using `Category`,
 * `Name` and `Value`. Text passes through `Text` and `Clean`, so table strings and GUI templates
 * come out plain.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using DriftCity.Core;
using UnityEngine;
using UnityEngine.UI;

namespace DriftCity.Game
{
    /// <summary>
    /// What the bag knows about an item: its name, icon, description, category and
    /// price, taken from `init/vshopitem.xlt` and the game's other tables.
    /// </summary>
    public static class ItemCatalog
    {
        /// <summary>
        /// Shop rows by `UniqueId`; if ids repeat, the first row in the table wins.
        /// </summary>
        static Dictionary<int, ShopItemRow> byId;
        /// <summary>
        /// Shop rows by trimmed `ItemName`, compared case-insensitively, so "ABC" and "abc" find
        /// the same row.
        /// </summary>
        static Dictionary<string, ShopItemRow> byName;

        static PlayerProfile P => PlayerProfile.Current;

        /// <summary>
        /// Lazy one-time load. Once `byId` is non-null it is never rebuilt, so an unreadable or
        /// missing file leaves both dictionaries empty for the rest of the session.
        /// </summary>
        static void Load()
        {
            if (byId != null) return;
            byId = new Dictionary<int, ShopItemRow>();
            byName = new Dictionary<string, ShopItemRow>(StringComparer.OrdinalIgnoreCase);
            byte[] raw = null;
            // A read that throws is treated like a missing file: the method returns with empty
            // dictionaries.
            try { raw = DriftCityData.Files.Read(@"init\vshopitem.xlt"); } catch (Exception) { }
            if (raw == null) return;
            var t = XltTable.Parse(raw, 2);
            foreach (var f in t.Rows)
            {
                // `MitoPrice` takes the larger of the two price columns, so a row priced in only
                // one of them still gets that price.
                var r = new ShopItemRow
                {
                    UniqueId = t.GetInt(f, "UniqueId"),
                    Item = (t.Get(f, "ItemName") ?? "").Trim(),
                    Name = (t.Get(f, "MarketName") ?? "").Trim(),
                    Desc = t.Get(f, "Desc (Tooltip)") ?? "",
                    Top = t.Get(f, "Top Category"),
                    Category = t.Get(f, "Category"),
                    Sub = t.Get(f, "Sub Catergory"),
                    MitoPrice = Mathf.Max(t.GetInt(f, "Mito Price"), t.GetInt(f, "Mito Price0D")),
                    SellMito = t.GetInt(f, "Sell Mito"),
                };
                // Rows with a zero or negative id, or with an empty item name, stay out of that
                // index.
                if (r.UniqueId > 0 && !byId.ContainsKey(r.UniqueId)) byId[r.UniqueId] = r;
                if (r.Item.Length > 0 && !byName.ContainsKey(r.Item)) byName[r.Item] = r;
            }
        }

        /// <summary>
        /// Returns null for an unknown id.
        /// </summary>
        public static ShopItemRow Shop(int uniqueId)
        {
            Load();
            return byId.TryGetValue(uniqueId, out var r) ? r : null;
        }

        public static ShopItemRow ShopByName(string item)
        {
            Load();
            // A null name returns null before the dictionary is searched.
            return item != null && byName.TryGetValue(item, out var r) ? r : null;
        }

        /// <summary>A GUI string by id, the way the game's own text file delivers it.</summary>
        internal static string Text(string key, string fallback, params object[] args)
        {
            // The text table can return an empty string or echo the key back; either one counts as
            // missing, and the fallback template is formatted instead.
            var t = GameTables.Text(key);
            if (string.IsNullOrEmpty(t) || t == key) t = fallback;
            return MissionText.Printf(t, args);
        }

        /// <summary>
        /// These four arrays are parallel and indexed by part type 0 to 3, matching the fallback
        /// order speed, acceleration, durability, booster.
        /// </summary>
        static readonly string[] PartNameKey = { "10352", "10356", "10354", "10358" };
        static readonly string[] PartStatKey = { "10353", "10357", "10355", "10359" };
        static readonly string[] PartNameFallback =
            { "%sSpeed Part", "%sAcceleration Part", "%sDurability Part", "%sBooster Part" };
        static readonly string[] PartStatFallback =
            { "Speed + %u", "Acceleration + %u", "Durability + %u", "Booster + %u" };

        /// <summary>
        /// Uses the part's own `Item` when set; otherwise builds a name from type and grade. For
        /// example, Type 1 with Grade 0 gives "i_a_000001", Grade 2 gives "i_a_000003", and Grade 3
        /// or more gives "i_a_000003_g".
        /// </summary>
        public static string PartIcon(PerfPart p)
        {
            return string.IsNullOrEmpty(p.Item)
                ? "i_" + "sacb"[Mathf.Clamp(p.Type, 0, 3)] + "_" + (p.Grade >= 3 ? "000003_g" : (p.Grade + 1).ToString("000000"))
                : p.Item;
        }

        /// <summary>
        /// A set part shows its set name. Any other part shows the grade label, then the type
        /// template with an empty `%s`, so Grade 1, Type 0, Enhance 2 reads as `Grades[1] + " Speed
        /// Part + 2"` when the fallback is used.
        /// </summary>
        public static string PartName(PerfPart p)
        {
            var g = SetParts.Of(p);
            if (g != null) return p.Enhance > 0 ? g.Name + " + " + p.Enhance : g.Name;
            var grade = PerfRules.Grades[Mathf.Clamp(p.Grade, 0, 3)];
            var t = Text(PartNameKey[Mathf.Clamp(p.Type, 0, 3)], PartNameFallback[Mathf.Clamp(p.Type, 0, 3)], "");
            return p.Enhance > 0 ? grade + " " + t + " + " + p.Enhance : grade + " " + t;
        }

        /// <summary>The stat line printed under a part's name.</summary>
        public static string PartStat(PerfPart p)
        {
            // The `%u` placeholder in the template is filled with the points `PerfRules.Points`
            // gives this part.
            return Text(PartStatKey[Mathf.Clamp(p.Type, 0, 3)], PartStatFallback[Mathf.Clamp(p.Type, 0, 3)], PerfRules.Points(p));
        }

        /// <summary>
        /// Returns "" for a null entry or for a part entry with no part.
        /// </summary>
        public static string Name(BagEntry e)
        {
            if (e == null) return "";
            switch (e.Kind)
            {
                case BagKind.Part: return e.Part == null ? "" : PartName(e.Part);
                case BagKind.Licence: return Licences.Get(e.LicenceId)?.Name ?? $"Licence #{e.LicenceId}";
                case BagKind.Shop:
                    // Paints are checked before the shop table, so a paint's own name takes
                    // priority over its shop row.
                    var px = ShopData.Paints.FirstOrDefault(x => x.UniqueId == e.ItemId);
                    if (px != null) return px.Name;
                    return Shop(e.ItemId)?.Name ?? $"Item #{e.ItemId}";
                default:
                    // For stacks the order is: set part, option part with a non-empty name,
                    // crafting name when it differs from the id, shop row name, and finally the
                    // raw id.
                    var s = SetParts.Get(e.Id);
                    if (s != null) return s.Name;
                    var opt = CarParts.Option(e.Id);
                    if (opt != null && opt.Name.Length > 0) return opt.Name;
                    var r = ShopByName(e.Id);
                    var m = Crafting.Name(e.Id);
                    if (m != e.Id) return m;
                    return r != null && r.Name.Length > 0 ? r.Name : e.Id;
            }
        }

        /// <summary>
        /// A shop entry's icon is the row's `ItemName`, and a stack's icon is its id itself; null
        /// is returned when nothing matches.
        /// </summary>
        public static string Icon(BagEntry e)
        {
            if (e == null) return null;
            if (e.Kind == BagKind.Part) return e.Part == null ? null : PartIcon(e.Part);
            if (e.Kind == BagKind.Licence) return Licences.Get(e.LicenceId)?.IdName;
            if (e.Kind == BagKind.Shop) return Shop(e.ItemId)?.Item;
            return e.Id;
        }

        /// <summary>A paint tin keeps the colour it will paint with.</summary>
        public static Color? Swatch(BagEntry e)
        {
            if (e == null || e.Kind != BagKind.Shop) return null;
            return ShopData.Paints.FirstOrDefault(x => x.UniqueId == e.ItemId)?.Color;
        }

        /// <summary>
        /// Follows the same fallback chain as `Name`. A stack that matches none of the sources ends
        /// with the fixed material line.
        /// </summary>
        public static string Desc(BagEntry e)
        {
            if (e == null) return "";
            if (e.Kind == BagKind.Part)
            {
                // Plain graded parts have no description; only set parts get one.
                var set = SetParts.Of(e.Part);
                return set == null ? "" : SetDesc(set);
            }
            if (e.Kind == BagKind.Licence)
                return Clean(Licences.Get(e.LicenceId)?.Info) + "\nDrag it onto the licence page to mount it.";
            if (e.Kind == BagKind.Shop) return Clean(Shop(e.ItemId)?.Desc);
            var set2 = SetParts.Get(e.Id);
            if (set2 != null) return SetDesc(set2);
            var opt = CarParts.Option(e.Id);
            if (opt != null) return OptionDesc(opt);
            var use = ItemUse.Describe(e.Id);
            if (use != null) return use;
            var r = ShopByName(e.Id);
            if (r != null && r.Desc.Length > 0) return Clean(r.Desc);
            var recipe = Crafting.Recipes.FirstOrDefault(x => x.Result == e.Id);
            if (recipe != null && !string.IsNullOrEmpty(recipe.Desc)) return Clean(recipe.Desc);
            return "Material for manufacturing.";
        }

        /// <summary>
        /// A Set Part's words: the set's name and its bonus, with a restoration hint
        /// once it has expired.
        /// </summary>
        public static string SetDesc(SetPartRow r)
        {
            string s = Text("11487", "[Set Parts]") + " " + r.SetName + "\n" + Clean(r.Bonus);
            if (r.Expired) s += "\n" + Text("10798", "Can be restored using Restoration Lube");
            return s;
        }

        /// <summary>An Option Part's kind, skill, where it fits and its required level.</summary>
        public static string OptionDesc(OptionPartRow r)
        {
            // A negative `Stat` means the part fits any slot; otherwise 0 to 3 picks the slot
            // name.
            string point = r.Stat < 0 ? "Equippable on all parts"
                : "Equippable on " + new[] { "Speed", "Acceleration", "Durability", "Booster" }[r.Stat] + " Parts";
            var assist = AssistTable.Get(r.Assist);
            // The option's own description wins, and the assist table's description is used only
            // when it is empty.
            string skill = r.Desc.Length > 0 ? r.Desc : assist?.Desc ?? "";
            return (r.Docking ? "Docking Part" : "Option Part") + "\n" + skill + "\n" + point
                 + "\n" + Text("10360", "Required Level: %d", r.Level);
        }

        /// <summary>Line breaks kept, the game's own markup tags stripped.</summary>
        public static string Clean(string s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            // `<BR>` is turned into a newline before the general tag strip runs; in the other
            // order the strip would delete it. For example, "A<BR><b>B</b>" becomes "A\nB".
            return Regex.Replace(Regex.Replace(s, "<BR>", "\n", RegexOptions.IgnoreCase), "<[^>]*>", "").Trim();
        }

        /// <summary>
        /// Everything in the locker, worn parts left out: a part that is on the car is a
        /// slot you change, not an item you hold.
        /// </summary>
        public static List<BagEntry> Bag(PlayerProfile p)
        {
            // Entries come out in a fixed order: loose parts, stacks, shop items, licences.
            // `Order` counts across all four, so sort 0 reproduces that sequence.
            var r = new List<BagEntry>();
            if (p == null) return r;
            // Worn uids are collected from every car's performance slots; negative slot values are
            // skipped.
            var worn = new HashSet<int>(p.Cars.Where(c => c.PerfSlots != null).SelectMany(c => c.PerfSlots).Where(u => u >= 0));
            worn.UnionWith(CarParts.SecondRowUids(p));
            int order = 0;
            foreach (var pp in p.PerfParts) if (!worn.Contains(pp.Uid)) r.Add(new BagEntry { Kind = BagKind.Part, Part = pp, Order = order++ });
            // Stacks and shop items with a zero count are left out.
            foreach (var it in p.Items) if (it.Count > 0) r.Add(new BagEntry { Kind = BagKind.Stack, Id = it.Id, Count = it.Count, Order = order++ });
            foreach (var iv in p.Inventory) if (iv.Count > 0) r.Add(new BagEntry { Kind = BagKind.Shop, ItemId = iv.ItemId, Count = iv.Count, Order = order++ });
            // The mounted licence is left out, and so is any id `Licences.Get` does not know.
            foreach (var l in p.Licences) if (l != p.MountedLicence && Licences.Get(l) != null)
                    r.Add(new BagEntry { Kind = BagKind.Licence, LicenceId = l, Order = order++ });
            return r;
        }

        /// <summary>The inverse of `BagEntry.SlotKey`, for drag and drop.</summary>
        public static BagEntry Find(PlayerProfile p, string key)
        {
            // The first character picks the kind and the id starts at index 2, so "p:42" finds
            // part uid 42; the second character is never read. Counts are re-read from the
            // profile, and `Order` is left at its default.
            if (p == null || string.IsNullOrEmpty(key) || key.Length < 3) return null;
            var id = key.Substring(2);
            switch (key[0])
            {
                case 's': { int n = p.Count(id); return n <= 0 ? null : new BagEntry { Kind = BagKind.Stack, Id = id, Count = n }; }
                case 'i': if (!int.TryParse(id, out var iid)) return null; int q = p.ItemCount(iid); return q <= 0 ? null : new BagEntry { Kind = BagKind.Shop, ItemId = iid, Count = q };
                case 'p': if (!int.TryParse(id, out var uid)) return null; var pp = p.PerfParts.Find(x => x.Uid == uid); return pp == null ? null : new BagEntry { Kind = BagKind.Part, Part = pp };
                case 'l': if (!int.TryParse(id, out var lid)) return null; return !p.Licences.Contains(lid) || p.MountedLicence == lid ? null : new BagEntry { Kind = BagKind.Licence, LicenceId = lid };
                default: return null;
            }
        }

        /// <summary>The bag's three sorts: by kind and name, by value, or as held.</summary>
        public static List<BagEntry> Sorted(List<BagEntry> bag, int sort)
        {
            // Sort 1 orders by kind enum value, then category, then name. Sort 2 orders by value
            // from high to low, with ties kept in bag order. Any other number keeps bag order.
            return sort switch
            {
                1 => bag.OrderBy(e => (int)e.Kind).ThenBy(e => Category(e)).ThenBy(e => e.Name).ToList(),
                2 => bag.OrderByDescending(e => Value(e)).ThenBy(e => e.Order).ToList(),
                _ => bag.OrderBy(e => e.Order).ToList(),
            };
        }

        /// <summary>
        /// A stack that is a set part reports "SETPARTS" like a worn-able set part. Any other stack
        /// takes its shop row's category; if that category is null, the stack counts as "USE" when
        /// `ItemUse` can describe it and "MATERIAL" otherwise.
        /// </summary>
        public static string Category(BagEntry e)
        {
            if (e.Kind == BagKind.Part) return SetParts.Of(e.Part) == null ? "PARTS" : "SETPARTS";
            if (e.Kind == BagKind.Licence) return "LICENCE";
            if (e.Kind == BagKind.Stack && SetParts.Is(e.Id)) return "SETPARTS";
            if (e.Kind == BagKind.Shop) return Shop(e.ItemId)?.Category ?? "";
            var r = ShopByName(e.Id);
            return r?.Category is string c ? c : ItemUse.Describe(e.Id) != null ? "USE" : "MATERIAL";
        }

        public static long Value(BagEntry e)
        {
            // A positive sell price always wins. Below it, a shop entry falls back to its paint
            // price, then to its shop `MitoPrice`, then to 0. Licences and parts without a sell
            // price count as 0.
            long s = ItemUse.SellPrice(e);
            if (s > 0) return s;
            if (e.Kind == BagKind.Shop) return ShopData.Paints.FirstOrDefault(x => x.UniqueId == e.ItemId)?.Price
                                               ?? Shop(e.ItemId)?.MitoPrice ?? 0;
            // A stack with no sell price counts at its shop price.
            return e.Kind == BagKind.Stack ? ShopByName(e.Id)?.MitoPrice ?? 0 : 0;
        }
    }
}
