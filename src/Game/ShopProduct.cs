/*
 * Describes one shop item, either a paint or a part, and derives its name, icon, swatch, price and
 * request reference from whichever of the two is set.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace DriftCity.Game {
    /// <summary>
    /// A shop line: a car part or a paint, with the chosen period in days
    /// (-1 takes the first listed period).
    /// </summary>
    public sealed class ShopProduct {
        public PartItem Part;
        public PaintItem Paint;
        public int Days = -1;

        public string Name => Paint?.Name ?? Part?.Name ?? "";
        public string Icon => Part?.Item ?? Paint?.Item;
        /// <summary>
        /// Paints show their own color; only Neon and Tint parts show their tint, and other parts
        /// show none.
        /// </summary>
        public Color? Swatch => Paint != null ? Paint.Color
            : (Part != null && (Part.Slot == PartSlot.Neon || Part.Slot == PartSlot.Tint) ? Part.Tint : (Color?)null);

        public PeriodPrice Period {
            get {
                var all = ShopPeriods.For(this);
                // With Days below zero the first listed period is used, and an empty list gives
                // the default PeriodPrice.
                return Days >= 0 ? ShopPeriods.Pick(this, Days) : (all.Count > 0 ? all[0] : default);
            }
        }

        public long Price => Period.Price;
        public int Id => Paint?.UniqueId ?? Part?.Id ?? -1;
        /// <summary>Mileage cost of the item at its current period.</summary>
        public long MileagePrice => Mileage.Price(Price);

        public static ShopProduct ById(int id) {
            // Paints are searched first, so an id found among both paints and parts resolves to
            // the paint.
            var p = ShopData.Paints.FirstOrDefault(x => x.UniqueId == id);
            if (p != null) return new ShopProduct { Paint = p };
            var part = PartsCatalog.Get(id);
            return part != null ? new ShopProduct { Part = part } : null;
        }

        /// <summary>Item reference for the shop.mileage / gift.send requests.</summary>
        public Dictionary<string, object> Ref() {
            // A part reference carries the chosen days and every listed days/price pair.
            if (Paint == null) {
                return new Dictionary<string, object> {
                    ["kind"] = "vpart",
                    ["item"] = Part.Id,
                    ["price"] = Price,
                    ["name"] = Part.Name,
                    ["slot"] = Part.Slot.ToString().ToLowerInvariant(),
                    ["days"] = Period.Days,
                    ["periods"] = ShopPeriods.For(this).Select(x => (object)new List<object> { x.Days, x.Price }).ToList()
                };
            }
            // A paint reference takes its price from the paint itself rather than from Period.
            return new Dictionary<string, object> { ["kind"] = "shop", ["itemId"] = Paint.UniqueId, ["price"] = Paint.Price, ["name"] = Paint.Name };
        }
    }
}
