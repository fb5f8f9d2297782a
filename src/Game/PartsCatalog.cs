using System;
using System.Collections.Generic;
using System.Linq;
using DriftCity.Core;
using UnityEngine;

namespace DriftCity.Game
{
    /// <summary>
    /// The tuning parts - body kits, wheels, boosters, neon, plates, sounds and the rest - and
    /// which of them a car wears. Every part is a row of the shop table init\vshopitem.xlt, read by
    /// column name like the table's other readers (ShopData, ItemCatalog, ShopPeriods): UniqueId
    /// is the part id those readers and the profile use, ItemName its item (icon) name, MarketName
    /// and "Desc (Tooltip)" its name and text, the larger of "Mito Price" and "Mito Price0D" its
    /// price, Support "1" puts it on sale, and Category names the slot (the shop tabs' category
    /// names, <see cref="Categories"/>).
    ///
    /// No reader in src shows where a part keeps its model and its bonus, so the plainest form is
    /// taken: further columns of the same row, each optional - "Car" (the vehicle's Unique Id or
    /// model name it fits; blank fits every car), "Variant" (body variant of an aero kit, decal
    /// set, engine sound number), "Nif" (the part's model), "Mount" (the model node it goes on),
    /// "Sound" (a horn's sound), "Speed", "Accel", "Crash", "Boost" (its stat bonus) and "Stock"
    /// ("1": the part a car wears from the start). Neon and window tint colours come from the
    /// item name through VehicleColors, as paints' do.
    /// </summary>
    public static class PartsCatalog
    {
        /// <summary>Shop categories by slot. Matching ignores case.</summary>
        static readonly (string Category, PartSlot Slot)[] Categories =
        {
            ("AERO", PartSlot.Aero), ("HOOD", PartSlot.Hood), ("SPOILER", PartSlot.Wing),
            ("TIRE", PartSlot.Wheels), ("GLOSSTIRE", PartSlot.Wheels), ("BOOSTER", PartSlot.Booster),
            ("UNDERNEON", PartSlot.Neon), ("NUMBERPLATE", PartSlot.Plate), ("Air Duct", PartSlot.Duct),
            ("ROOF", PartSlot.Roof), ("WINDOWTINTING", PartSlot.Tint), ("DECAL", PartSlot.Decal),
            ("HORN", PartSlot.Horn), ("SOUND", PartSlot.Horn), ("ENGINE", PartSlot.Engine),
        };

        /// <summary>
        /// The part the custom shop has put on <see cref="PreviewCar"/> to try: while set, it is
        /// that car's effective part in <see cref="PreviewSlot"/>, for its model and its stats.
        /// </summary>
        public static OwnedCar PreviewCar;
        public static PartSlot PreviewSlot;
        public static int PreviewItem = -1;

        /// <summary>Every part by id, in file order; null until first use.</summary>
        static Dictionary<int, PartItem> byId;
        static List<PartItem> all;
        /// <summary>Parts on sale (Support "1"), stock ones included.</summary>
        static HashSet<int> sold;

        static void Load()
        {
            // Loaded once. Created before reading, so a missing or unreadable table leaves an
            // empty catalogue that is not read again, as the table's other readers do.
            if (byId != null) return;
            byId = new Dictionary<int, PartItem>();
            all = new List<PartItem>();
            sold = new HashSet<int>();
            var fs = DriftCityData.Files;
            try
            {
                if (fs == null || !fs.Exists(@"init\vshopitem.xlt")) return;
                var t = XltTable.Parse(fs.Read(@"init\vshopitem.xlt"), 2);
                foreach (var r in t.Rows)
                {
                    string cat = t.Get(r, "Category", "").Trim();
                    int category = Array.FindIndex(Categories, c => string.Equals(c.Category, cat, StringComparison.OrdinalIgnoreCase));
                    int id = t.GetInt(r, "UniqueId", -1);
                    // Rows of other categories are items, paints or cars; the first row of an id
                    // wins, as in ItemCatalog.
                    if (category < 0 || id < 0 || byId.ContainsKey(id)) continue;
                    string item = t.Get(r, "ItemName", "").Trim();
                    var p = new PartItem
                    {
                        Id = id, Item = item, Slot = Categories[category].Slot,
                        Name = t.Get(r, "MarketName", "").Trim(), Desc = t.Get(r, "Desc (Tooltip)", ""),
                        Price = Mathf.Max(t.GetInt(r, "Mito Price"), t.GetInt(r, "Mito Price0D")),
                        Speed = t.GetInt(r, "Speed"), Accel = t.GetInt(r, "Accel"),
                        Crash = t.GetInt(r, "Crash"), Boost = t.GetInt(r, "Boost"),
                        Car = Cell(t, r, "Car"), Variant = t.GetInt(r, "Variant"),
                        Mount = Cell(t, r, "Mount"), Sound = Cell(t, r, "Sound"), Nif = Cell(t, r, "Nif"),
                        Stock = t.Get(r, "Stock", "").Trim() == "1",
                    };
                    // A colour the item name names; any other part keeps white.
                    if (VehicleColors.ForItem(item, out var tint)) p.Tint = tint;
                    // A booster without a model of its own uses the flame named after its item,
                    // beside the default flame, when there is one.
                    if (p.Nif == null && p.Slot == PartSlot.Booster && item.Length > 0
                        && fs.Exists($@"vehicle\booster\{item}.nif"))
                        p.Nif = $@"vehicle\booster\{item}.nif";
                    byId[id] = p;
                    all.Add(p);
                    if (p.Stock || t.Get(r, "Support", "").Trim() == "1") sold.Add(id);
                }
            }
            catch (Exception e) { Debug.LogWarning("parts catalogue: " + e.Message); }
        }

        /// <summary>A trimmed cell, null when blank, so callers can test a part's model or mount with ??.</summary>
        static string Cell(XltTable t, string[] r, string column)
        {
            string s = t.Get(r, column, "").Trim();
            return s.Length > 0 ? s : null;
        }

        /// <summary>The part with that id, on sale or not (a car may still hold a part the shop dropped); null if unknown.</summary>
        public static PartItem Get(int id)
        {
            Load();
            return byId.TryGetValue(id, out var p) ? p : null;
        }

        /// <summary>What the shop offers the car for a slot, stock parts included, in file order.</summary>
        public static IEnumerable<PartItem> For(VehicleInfo car, PartSlot slot)
        {
            Load();
            return all.Where(p => p.Slot == slot && sold.Contains(p.Id) && Fits(p, car)).ToList();
        }

        /// <summary>
        /// Whether the part can go on the car: it names no car or names this one, and an aero kit
        /// or decal set exists for the car in its variant.
        /// </summary>
        public static bool Fits(PartItem part, VehicleInfo car)
        {
            if (part == null || car == null) return false;
            if (part.Car != null && part.Car != car.UniqueId.ToString()
                && !string.Equals(part.Car, car.ModelBase, StringComparison.OrdinalIgnoreCase)) return false;
            // A kit is a body file of its own; without one the car would show its stock body.
            if (part.Slot == PartSlot.Aero && !part.Stock)
            {
                var fs = DriftCityData.Files;
                return fs != null && fs.Exists(car.BodyNif(part.Variant));
            }
            if (part.Slot == PartSlot.Decal && !part.Stock) return CarPaint.HasDecal(car, part.Variant);
            return true;
        }

        /// <summary>
        /// The part a car wears in a slot: the part being tried on it, else the fitted part while
        /// the car still has it and it fits, else the car's stock part; null when the slot has
        /// none. A null car wears stock everywhere. A car seen from outside (a remote player's)
        /// has no Parts list and only its slots, which are then taken as they are.
        /// </summary>
        public static PartItem Effective(VehicleInfo car, OwnedCar owned, PartSlot slot)
        {
            Load();
            if (owned != null && PreviewCar == owned && PreviewSlot == slot && PreviewItem >= 0)
            {
                var tried = Get(PreviewItem);
                if (tried != null && tried.Slot == slot && Fits(tried, car)) return tried;
            }
            int id = owned != null ? owned.Fitted(slot) : -1;
            if (id >= 0 && (owned.Parts == null || owned.Parts.Contains(id)))
            {
                var p = Get(id);
                if (p != null && p.Slot == slot && Fits(p, car)) return p;
            }
            return all.FirstOrDefault(p => p.Slot == slot && p.Stock && Fits(p, car));
        }

        /// <summary>
        /// The stat bonus of everything the car wears (a tried-on part included), as speed,
        /// accel, crash, boost.
        /// </summary>
        public static (int s, int a, int c, int b) Bonus(VehicleInfo car, OwnedCar owned)
        {
            int s = 0, a = 0, c = 0, b = 0;
            if (car == null) return (s, a, c, b);
            foreach (PartSlot slot in Enum.GetValues(typeof(PartSlot)))
            {
                var p = Effective(car, owned, slot);
                if (p == null) continue;
                s += p.Speed; a += p.Accel; c += p.Crash; b += p.Boost;
            }
            return (s, a, c, b);
        }

        /// <summary>
        /// The slot's name for lists and tooltips. A combo-body car's aero kits are whole bodies,
        /// so that slot reads differently for it.
        /// </summary>
        public static string SlotName(PartSlot slot, VehicleInfo car = null)
        {
            switch (slot)
            {
                case PartSlot.Aero: return car != null && car.ComboBody ? "Aero Combi" : "Aero Kit";
                case PartSlot.Hood: return "Hood";
                case PartSlot.Wing: return "Spoiler";
                case PartSlot.Wheels: return "Wheels";
                case PartSlot.Booster: return "Booster";
                case PartSlot.Neon: return "Under Neon";
                case PartSlot.Plate: return "Number Plate";
                case PartSlot.Duct: return "Air Intake";
                case PartSlot.Roof: return "Roof";
                case PartSlot.Tint: return "Window Tinting";
                case PartSlot.Decal: return "Decal";
                case PartSlot.Horn: return "Horn";
                default: return "Engine Sound";
            }
        }
    }
}
