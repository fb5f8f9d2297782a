/*
 * Reads the car upgrade table and the paint shop table on first use and caches both, then derives
 * car stats, showroom price, sell value and paint colours from them. Grade rows are grouped by car
 * ID in file order, so a row's position in a list is its grade index, and Grade, CarPrice, Stats
 * and SellPrice all read rows through Grades. Stats adds part, fitted performance and aero bonuses
 * on top of the grade or car base values.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using DriftCity.Core;

namespace DriftCity.Game
{
    /// <summary>
    /// One row of the upgrade table as filled by LoadGrades; rows with the same ID form one car's
    /// grade ladder.
    /// </summary>
    public sealed class CarGrade
    {
        public string CarName, UiName, GradeType;
        public int Accel, Speed, Crash, Boost, Price, Sell, UpgradeMito, ReqLevel, GradeLvl;
    }

    /// <summary>
    /// One sellable paint built by the Paints getter, with its default price and resolved colour
    /// already applied.
    /// </summary>
    public sealed class PaintItem
    {
        public int UniqueId;
        public string Item, Name;
        public int Price;
        public Color Color;
    }

    /// <summary>Car grades and paint choices.</summary>
    public static class ShopData
    {
        /// <summary>
        /// Null until the first Grades call; it is then filled once and kept for the rest of the
        /// run.
        /// </summary>
        static Dictionary<int, List<CarGrade>> grades;
        public static List<CarGrade> Grades(VehicleInfo car)
        {
            if (grades == null)
                LoadGrades();
            // A null car looks up -1, which LoadGrades never stores because it skips negative IDs,
            // so the caller gets a new empty list that is not cached.
            return grades.TryGetValue(car != null ? car.UniqueId : -1, out List<CarGrade> g) ? g : new List<CarGrade>();
        }

        /// <summary>Total car stats for the garage and shop display. Cars keep their own
        /// stats even without an upgrade table; equipped parts add to them.</summary>
        public static (int speed, int accel, int crash, int boost) Stats(VehicleInfo car, OwnedCar owned)
        {
            // Without an owned car the base grade 0 row is used.
            CarGrade g = owned != null ? Grade(car, owned.Grade) : Grade(car, 0);
            (int s, int a, int c, int b) = PartsCatalog.Bonus(car, owned);
            PlayerProfile player = PlayerProfile.Current;
            // Fitted performance counts only for a car held by the current profile; otherwise four
            // zeros in speed, accel, crash, boost order.
            int[] perf = player != null && owned != null && player.Cars.Contains(owned)
                ? PerfRules.Fitted(player, owned) : new int[4];
            (int s, int a, int c, int b) aero = AeroSet.Bonus(owned);
            // A grade row replaces the car's own stat rather than adding to it; the car's value is
            // used only when the car has no rows.
            return ((g != null ? g.Speed : car.Speed) + s + perf[0] + aero.s,
                    (g != null ? g.Accel : car.Accel) + a + perf[1] + aero.a,
                    (g != null ? g.Crash : car.Crash) + c + perf[2] + aero.c,
                    (g != null ? g.Boost : car.Boost) + b + perf[3] + aero.b);
        }

        //Sell value = the current grade's Sell (or a twentieth of the car price) plus
        //3/10 of the price of every fitted part that was not a gift.
        public static int SellPrice(VehicleInfo car, OwnedCar owned)
        {
            CarGrade g = Grade(car, owned.Grade);
            // With no positive Sell, a car priced 40000 gives a hull value of 2000.
            int hull = g != null && g.Sell > 0 ? g.Sell : CarPrice(car) / 20;
            long parts = 0;
            // Each entry in Parts is counted, so a repeated part ID adds its price again; unknown
            // IDs add nothing.
            foreach (int item in owned.Parts)
                if (owned.GiftParts == null || !owned.GiftParts.Contains(item))
                {
                    PartItem part = PartsCatalog.Get(item);
                    if (part != null) parts += part.Price;
                }
            // Parts worth 1000 and 2500 give 3500 * 3 / 10 = 1050 after integer division; the long
            // sum is capped at int.MaxValue.
            return (int)Math.Min(int.MaxValue, hull + parts * 3 / 10);
        }

        /// <summary>The car's grade row; the index is clamped to the table
        /// (grade 0 is the first row, the last row is top grade).</summary>
        public static CarGrade Grade(VehicleInfo car, int index)
        {
            List<CarGrade> list = Grades(car);
            // With three rows, index 5 gives row 2 and index -1 gives row 0.
            return list.Count == 0 ? null : list[Mathf.Clamp(index, 0, list.Count - 1)];
        }

        /// <summary>Showroom price: the table's base grade price, or a
        /// stat-derived figure for hulls without a priced grade row.</summary>
        public static int CarPrice(VehicleInfo car)
        {
            CarGrade g = Grade(car, 0);
            // With no priced row, stats of 3, 4, 2 and 1 give 1000 + 10 * 250 = 3500.
            return g != null && g.Price > 0 ? g.Price
                : 1000 + (car.Accel + car.Speed + car.Crash + car.Boost) * 250;
        }

        static void LoadGrades()
        {
            grades = new Dictionary<int, List<CarGrade>>();
            XltTable t = XltTable.Parse(DriftCityData.Files.Read("init\\vehicleupgrade.xlt"), 2);
            // Held across rows so that a row with a blank Car Name takes the last name given above
            // it.
            string car = null;
            foreach (string[] r in t.Rows)
            {
                int id = t.GetInt(r, "ID", -1);
                if (id < 0) continue;
                if (!String.IsNullOrEmpty(t.Get(r, "Car Name", ""))) car = t.Get(r, "Car Name", "");
                CarGrade g = new CarGrade
                {
                    CarName = car, UiName = t.Get(r, "Game UI name", ""),
                    Accel = t.GetInt(r, "Accel", 0), Speed = t.GetInt(r, "Speed", 0),
                    Crash = t.GetInt(r, "Crash", 0), Boost = t.GetInt(r, "Boost", 0),
                    Price = t.GetInt(r, "Price", 0), Sell = t.GetInt(r, "Sell", 0),
                    UpgradeMito = t.GetInt(r, "UpgradeMito", 0),
                    ReqLevel = t.GetInt(r, "Req Level", 0),
                    GradeType = t.Get(r, "GradeType", ""), GradeLvl = t.GetInt(r, "GradeLvl", 0)
                };
                // Rows sharing an ID are appended in file order, which sets their grade index.
                if (!grades.TryGetValue(id, out List<CarGrade> list)) grades[id] = list = new List<CarGrade>();
                list.Add(g);
            }
        }

        /// <summary>
        /// Filled by the first read of Paints and never rebuilt afterwards.
        /// </summary>
        static List<PaintItem> paints;
        public static List<PaintItem> Paints
        {
            get
            {
                if (paints != null) return paints;
                paints = new List<PaintItem>();
                XltTable t = XltTable.Parse(DriftCityData.Files.Read("init\\vshopitem.xlt"), 2);
                // the shop sells the plain and high-gloss paints.
                foreach (string[] r in t.Rows)
                {
                    string cat = t.Get(r, "Category", "");
                    if (cat != "PAINT" && cat != "PAINTHIGHGLOSS") continue;
                    // Only rows whose Support is exactly "1" are offered.
                    if (t.Get(r, "Support", "") != "1") continue;
                    string market = t.Get(r, "MarketName", "");
                    // Paints without a price in the table get a default by category.
                    int price = t.GetInt(r, "Mito Price", 0);
                    // A missing or non-positive price becomes 8000 for high-gloss and 3000 for
                    // plain paint.
                    if (price <= 0) price = cat == "PAINTHIGHGLOSS" ? 8000 : 3000;
                    // Prefer the item's known colour; fall back to the name guess.
                    string item = t.Get(r, "ItemName", "").Trim();
                    Color colour = VehicleColors.ForItem(item, out Color measured)
                        ? measured : ColorFromName(market);
                    paints.Add(new PaintItem { UniqueId = t.GetInt(r, "UniqueId", 0),
                        Item = item, Name = market, Price = price, Color = colour });
                }
                return paints;
            }
        }

        /// <summary>Rough colour from the paint's market name.</summary>
        public static Color ColorFromName(string name)
        {
            // A null name is treated as empty, matches no word and ends in the hashed hue.
            string n = (name ?? "").ToLowerInvariant();
            (string word, Color rgb)[] table =
            {
                ("white", new Color(0.95f, 0.95f, 0.95f)), ("pearl", new Color(0.93f, 0.92f, 0.88f)),
                ("silver", new Color(0.75f, 0.76f, 0.78f)), ("gray", new Color(0.45f, 0.46f, 0.48f)),
                ("grey", new Color(0.45f, 0.46f, 0.48f)), ("black", new Color(0.08f, 0.08f, 0.09f)),
                ("red", new Color(0.8f, 0.08f, 0.08f)), ("wine", new Color(0.45f, 0.05f, 0.12f)),
                ("pink", new Color(0.95f, 0.45f, 0.65f)), ("orange", new Color(0.95f, 0.45f, 0.08f)),
                ("yellow", new Color(0.95f, 0.82f, 0.1f)), ("gold", new Color(0.83f, 0.66f, 0.22f)),
                ("green", new Color(0.12f, 0.6f, 0.2f)), ("lime", new Color(0.55f, 0.9f, 0.15f)),
                ("mint", new Color(0.55f, 0.9f, 0.75f)), ("sky", new Color(0.45f, 0.72f, 0.95f)),
                ("blue", new Color(0.12f, 0.3f, 0.85f)), ("navy", new Color(0.06f, 0.1f, 0.35f)),
                ("purple", new Color(0.45f, 0.15f, 0.65f)), ("violet", new Color(0.55f, 0.25f, 0.8f)),
                ("brown", new Color(0.4f, 0.25f, 0.12f)), ("beige", new Color(0.85f, 0.78f, 0.62f)),
                ("cyan", new Color(0.1f, 0.8f, 0.85f)),
            };
            Color c = Color.white;
            bool hit = false;
            foreach ((string word, Color rgb) in table)
                if (n.Contains(word))
                {
                    // Each further match is averaged with the running colour, so matches later in
                    // the table weigh more; "sky blue" gives the midpoint of sky and blue.
                    c = hit ? Color.Lerp(c, rgb, 0.5f) : rgb;
                    hit = true;
                }
            // Multiplying the whole colour also scales alpha, which is reset to 1 at the end.
            if (n.Contains("dark")) c *= 0.55f;
            if (n.Contains("light")) c = Color.Lerp(c, Color.white, 0.4f);
            // Without any colour word, the hue comes from the name's hash; the remainder lies in
            // -359..359, so its absolute value gives a hue from 0 up to just under 1. Any dark or
            // light change made above is replaced here.
            if (!hit) c = Color.HSVToRGB(Mathf.Abs(n.GetHashCode() % 360) / 360f, 0.7f, 0.85f);
            c.a = 1f;
            return c;
        }
    }
}
