using System;
using System.Collections.Generic;
using System.Linq;
using DriftCity.Core;
using DriftCity.Net;
using UnityEngine;

namespace DriftCity.Game
{
    /// <summary>
    /// Rentable periods on timed shop items. vshopitem.xlt carries up to
    /// four periods and four prices per part (7 / 30 / 90 / 365 days). A row
    /// with a 0D period and a 0D price also sells a permanent version.
    ///
    /// Rentals are enforced: when the period runs out the part is removed from
    /// the car and the slot it was fitted in is emptied.
    /// </summary>
    public static class ShopPeriods
    {
        /// <summary>Price multiplier for the permanent version of a part that otherwise sells only in segments.</summary>
        public const int UnlimitedFactor = 3;
        /// <summary>
        /// Column suffixes read from vshopitem.xlt; their order is the order of the period buttons.
        /// </summary>
        static readonly string[] Blocks = { "7D", "30D", "90D", "365D" };
        static Dictionary<int, List<PeriodPrice>> table;
        /// <summary>
        /// Time.unscaledTime after which Check may run again, so pausing or slowing game time does
        /// not delay expiry.
        /// </summary>
        static float nextCheck;
        /// <summary>
        /// True while an expiry request is in flight, so per-frame checks never start a second one.
        /// </summary>
        static bool asking;

        static PlayerProfile P => PlayerProfile.Current;

        // --- the catalogue table ---
        public static List<PeriodPrice> TablePeriods(int uniqueId)
        {
            // Loaded on first use. A failed load leaves an empty table, so every part then looks
            // like it has no segments.
            if (table == null) Load();
            return table.TryGetValue(uniqueId, out var p) ? p : new List<PeriodPrice>();
        }

        static void Load()
        {
            // Assigned before reading, so a parse failure leaves an empty table and no reload is
            // tried.
            table = new Dictionary<int, List<PeriodPrice>>();
            try
            {
                var t = XltTable.Parse(DriftCityData.Files.Read(@"init\vshopitem.xlt"));
                foreach (var row in t.Rows)
                {
                    var id = t.GetInt(row, "UniqueId", -1);
                    // Rows with a missing or negative id are skipped, and the first row for an id
                    // wins over later duplicates.
                    if (id < 0 || table.ContainsKey(id)) continue;
                    var ps = new List<PeriodPrice>();
                    foreach (var b in Blocks)
                    {
                        var d = t.GetInt(row, "Period " + b);
                        var m = t.GetInt(row, "Mito Price" + b);
                        // Both the period and the price must be positive; a block missing either
                        // gets no button.
                        if (d > 0 && m > 0) ps.Add(new PeriodPrice { Days = d, Price = m });
                    }
                    // The permanent entry is kept with Days 0 and only when both its 0D columns
                    // are positive.
                    if (t.GetInt(row, "Period 0D") > 0 && t.GetInt(row, "Mito Price0D") > 0)
                        ps.Add(new PeriodPrice { Days = 0, Price = t.GetInt(row, "Mito Price0D") });
                    // Items with no usable column get no entry, and TablePeriods then returns an
                    // empty list.
                    if (ps.Count > 0) table[id] = ps;
                }
            }
            catch (Exception e) { Debug.LogWarning("shop periods: " + e.Message); }
        }
        // --- shop buttons ---
        /// <summary>
        /// Buttons for one item. Parts with segments get theirs plus the unlimited;
        /// parts without get a single permanent option.
        /// Paints have no period, so they sell once.
        /// </summary>
        public static List<PeriodPrice> For(ShopProduct product)
        {
            if (product == null) return new List<PeriodPrice>();
            if (product.Paint != null)
                return new List<PeriodPrice> { new PeriodPrice { Days = 0, Price = product.Paint.Price } };
            return ForPart(product.Part);
        }

        public static List<PeriodPrice> ForPart(PartItem part)
        {
            var list = new List<PeriodPrice>();
            if (part == null) return list;
            var own = TablePeriods(part.Id);
            list.AddRange(own.Where(x => !x.Unlimited));
            // With no such row the default carries Price 0, so the fallback below is used.
            var un0 = own.FirstOrDefault(x => x.Unlimited);
            // A part with no unlimited row in the table still gets a permanent version.
            long permanent = un0.Price > 0 ? un0.Price
                : list.Count > 0 ? part.Price * UnlimitedFactor : part.Price;
            // The permanent option is always added last. Examples: a part priced 1000 with
            // segments sells permanently for 3000, and without segments for 1000. Math.Max keeps
            // it at 1 or more even at price 0.
            list.Add(new PeriodPrice { Days = 0, Price = Math.Max(1, permanent) });
            return list;
        }

        /// <summary>The buy button that corresponds to a period, for lots and gifts.</summary>
        public static PeriodPrice Pick(ShopProduct product, int days)
        {
            var ps = For(product);
            // Empty only for a null product, because ForPart always adds the permanent option.
            if (ps.Count == 0) return default;
            foreach (var x in ps) if (x.Days == days) return x;
            // A period that is not on offer falls back to the first button instead of failing.
            return ps[0];
        }

        public static string Button(PeriodPrice x) =>
            x.Unlimited ? ItemCatalog.Text("10288", "Unlimited")
                        : ItemCatalog.Text("10280", "%d D", x.Days);
        public static string Line(PeriodPrice x) =>
            x.Unlimited ? ItemCatalog.Text("10282", "Usage Period: Unlimited")
                        : ItemCatalog.Text("10281", "Usable for %d days", x.Days);

        // --- the rental itself ---
        /// <summary>Unix-ms deadlines, parallel to TimedParts. Lists missing from old saves are created.</summary>
        static void Ensure(OwnedCar car)
        {
            // Old saves can lack these lists. TimedUntil is padded with 0, meaning no deadline, or
            // trimmed, so index i matches in both lists.
            if (car.TimedParts == null) car.TimedParts = new List<int>();
            if (car.TimedUntil == null) car.TimedUntil = new List<long>();
            while (car.TimedUntil.Count < car.TimedParts.Count) car.TimedUntil.Add(0);
            if (car.TimedUntil.Count > car.TimedParts.Count)
                car.TimedUntil.RemoveRange(car.TimedParts.Count,
                    car.TimedUntil.Count - car.TimedParts.Count);
            if (car.GiftParts == null) car.GiftParts = new List<int>();
        }

        /// <summary>When it lapses, in ms; 0 is unlimited or none.</summary>
        public static long Until(OwnedCar car, int partId)
        {
            if (car == null) return 0;
            Ensure(car);
            var i = car.TimedParts.IndexOf(partId);
            return i < 0 ? 0 : car.TimedUntil[i];
        }

        public static bool IsTimed(OwnedCar car, int partId) => Until(car, partId) > 0;

        public static int DaysLeft(OwnedCar car, int partId, long now)
        {
            var u = Until(car, partId);
            // Rounds up: 1 ms left shows 1 day and 25 h left shows 2. A passed deadline shows 0.
            return u <= 0 ? 0 : Mathf.Max(0, Mathf.CeilToInt((u - now) / 86_400_000f));
        }

        /// <summary>Grant days: a new rental runs from now, and an unexpired one takes more on the end.</summary>
        public static bool Grant(OwnedCar car, PartItem part, int days, long now)
        {
            if (car == null || part == null) return false;
            Ensure(car);
            var i = car.TimedParts.IndexOf(part.Id);
            var owned = car.Parts.Contains(part.Id);
            // A part already owned outright is not granted again.
            if (owned && i < 0) return false;
            // Zero or fewer days turns a rental into a permanent part by dropping its deadline and
            // gift mark.
            if (days <= 0)
            {
                if (i >= 0) { car.TimedParts.RemoveAt(i); car.TimedUntil.RemoveAt(i); }
                car.GiftParts.Remove(part.Id);
            }
            else if (i >= 0) car.TimedUntil[i] = Math.Max(car.TimedUntil[i], now) + days * 86_400_000L;
            else
            {
                car.TimedParts.Add(part.Id);
                car.TimedUntil.Add(now + days * 86_400_000L);
                if (!car.GiftParts.Contains(part.Id)) car.GiftParts.Add(part.Id);
            }
            // Keeps Parts free of duplicates when a rental is extended.
            if (!owned) car.Parts.Add(part.Id);
            // The part is fitted at once into its own slot.
            car.Fit(part.Slot, part.Id);
            return true;
        }

        /// <summary>
        /// Remove rentals that have run out and empty the slots they were fitted in.
        /// Returns the names of what lapsed.
        /// </summary>
        public static List<string> Sweep(PlayerProfile p, long now)
        {
            var gone = new List<string>();
            if (p == null) return gone;
            foreach (var c in p.Cars)
            {
                Ensure(c);
                // Walks backwards so RemoveAt does not skip the next entry.
                for (int i = c.TimedParts.Count - 1; i >= 0; i--)
                {
                    // 0 marks a part with no deadline, and a future deadline is still running.
                    if (c.TimedUntil[i] <= 0 || c.TimedUntil[i] > now) continue;
                    int id = c.TimedParts[i];
                    c.TimedParts.RemoveAt(i);
                    c.TimedUntil.RemoveAt(i);
                    c.Parts.Remove(id);
                    c.GiftParts.Remove(id);
                    var part = PartsCatalog.Get(id);
                    // Reset the part's own slot, or else any slot it is fitted in.
                    if (part != null && c.Fitted(part.Slot) == id) c.Fit(part.Slot, -1);
                    else
                        foreach (PartSlot s in Enum.GetValues(typeof(PartSlot)))
                            if (c.Fitted(s) == id) c.Fit(s, -1);
                    // A part missing from the catalogue is still reported, by its id.
                    gone.Add(part?.Name ?? $"custom part {id}");
                }
            }
            return gone;
        }

        /// <summary>
        /// Read-only, so it tolerates lists Ensure has not filled in yet.
        /// </summary>
        public static bool AnyDue(PlayerProfile p, long now) =>
            p != null && p.Cars.Any(c => c.TimedUntil != null && c.TimedUntil.Any(u => u > 0 && u <= now));

        // --- buying ---
        /// <summary>Check out one item at the chosen period.</summary>
        public static void Buy(int carSlot, PartItem part, int days,
                               Action<Progress.Result> done)
        {
            var p = P;
            if (p == null || part == null) { done?.Invoke(new Progress.Result { Error = "no driver" }); return; }
            // Pick may substitute another period, so pick.Days and pick.Price are what is sent and
            // charged.
            var pick = Pick(new ShopProduct { Part = part }, days);
            var args = new Dictionary<string, object>
            {
                ["slot"] = carSlot, ["item"] = part.Id, ["days"] = pick.Days,
                ["price"] = pick.Price, ["part"] = part.Slot.ToString().ToLowerInvariant(),
                ["periods"] = ForPart(part).Select(x => (object)new List<object> { x.Days, x.Price }).ToList()
            };
            Progress.Op("shop.buyPeriod", args, () =>
            {
                // The car is looked up when the operation runs; an index out of range gives an
                // error.
                var car = carSlot >= 0 && carSlot < p.Cars.Count ? p.Cars[carSlot] : null;
                if (car == null) return new Progress.Result { Error = "no such car" };
                // Only a permanent copy blocks the purchase; a timed one is extended by Grant.
                if (car.Parts.Contains(part.Id) && !IsTimed(car, part.Id))
                    return new Progress.Result { Error = "already owned" };
                // Checked before deducting, so Mito never goes below zero.
                if (p.Mito < pick.Price) return new Progress.Result { Error = "not enough Mito" };
                p.Mito -= pick.Price;
                // Spent grows only on permanent purchases.
                if (pick.Unlimited) car.Spent += pick.Price;
                Grant(car, part, pick.Days, ItemUse.Now);
                return new Progress.Result { Ok = true, Mito = pick.Price };
            }, r =>
            {
                if (r.Ok)
                {
                    // Mileage and the shop log are written only on success.
                    Mileage.Earn(pick.Price);
                    ShopLog.Add("buy", part.Name + (pick.Unlimited ? "" : $" ({pick.Days} D)"),
                        pick.Price);
                }
                done?.Invoke(r);
            });
        }
        // --- catching a lapse ---
        /// <summary>
        /// Cheap local test first: an epoch-ms compare over a handful of cars.
        /// The request only happens when something's due.
        /// </summary>
        public static void Check(bool force = false)
        {
            var p = P;
            if (p == null || asking) return;
            if (!force && Time.unscaledTime < nextCheck) return;
            // Set before the due test, so an idle check runs at most every 10 s instead of every
            // frame.
            nextCheck = Time.unscaledTime + 10f;
            var now = ItemUse.Now;
            if (!AnyDue(p, now)) return;
            // What has lapsed, named for the chat line; measured before the sweep
            // removes it.
            var names = new List<string>();
            // Guards null and short lists because Ensure has not run on these cars yet.
            foreach (var c in p.Cars)
                for (int i = 0; c.TimedParts != null && i < c.TimedParts.Count && i < c.TimedUntil.Count; i++)
                    if (c.TimedUntil[i] > 0 && c.TimedUntil[i] <= now)
                        names.Add(PartsCatalog.Get(c.TimedParts[i])?.Name ?? "");
            // Cleared only in the completion callback.
            asking = true;
            Progress.Op("shop.partsExpire", new Dictionary<string, object>(), () =>
            {
                // Uses the same now as the names above, so the parts announced match the parts
                // removed.
                Sweep(p, now);
                return new Progress.Result { Ok = true };
            }, r =>
            {
                asking = false;
                if (!r.Ok) return;
                foreach (var n in names)
                {
                    // A part with no catalogue name gets the bare message.
                    DriftCity.Net.ChatBox.System((n.Length > 0 ? n + ": " : "") +
                        ItemCatalog.Text("10454", "This item has already expired."));
                }
                // Out in the city and not in a race or chase: rebuild the car now.
                var f = GameFlow.Instance;
                // In a race, mission or chase the car is left as it is.
                if (f && f.InCity && !RaceMission.Active && !OnlineRace.Active && !ChaseMission.Active)
                {
                    f.RespawnCar();
                    f.RepaintCar();
                    f.ApplyCarStats();
                }
            });
        }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Boot() => Ensure();

        public static void Ensure()
        {
            // Only one Ticker may exist; DontDestroyOnLoad keeps it across scene changes.
            if (UnityEngine.Object.FindAnyObjectByType<Ticker>()) return;
            var go = new GameObject("Shop Periods");
            UnityEngine.Object.DontDestroyOnLoad(go);
            go.AddComponent<Ticker>();
        }

        /// <summary>
        /// Runs every frame; the 10 s throttle in Check keeps it cheap.
        /// </summary>
        sealed class Ticker : MonoBehaviour { void Update() => ShopPeriods.Check(); }
    }
}
