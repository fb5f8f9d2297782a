using DriftCity.Core;
using UnityEngine;

namespace DriftCity.Game
{
    /// <summary>
    /// Performance parts: a part has a type (speed, acceleration, durability, booster), a grade (N/S/H/U) and an enhance level; it gives 4/8/14/22 points plus 1/2/3/4 per level toward its type. Also enhance chances and fees, combine chances, dust and seed ids, and prices.
    /// </summary>
    public static class PerfRules
    {
        public const int MaxEnhance = 12;
        public const int MaxParts = 60;
        public static readonly string[] Types = { "Speed", "Acceleration", "Durability", "Booster" };
        public static readonly string[] Grades = { "N", "S", "H", "U" };
        public static readonly string[] GradeNames = { "Normal", "Super", "Hyper", "Ultra" };
        /// <summary>
        /// Both tables are indexed by Grade 0–3. An H part (2) at +5 gives 14 + 5 × 3 = 29; a U
        /// part at +12 gives 22 + 48 = 70.
        /// </summary>
        static readonly int[] BasePoints = { 4, 8, 14, 22 };
        static readonly int[] PointsPerLevel = { 1, 2, 3, 4 };
        public static readonly int[] ShopPrice = { 20000, 80000, 300000 };
        public static readonly int[] ReqLevel = { 1, 20, 45 };

        // Items and the price paid for each at the counter.
        public static readonly (string id, int price)[] Counter = {
            ("i_n_00003", 5000), ("i_n_Seed_N", 10000), ("i_n_Seed_S", 40000), ("i_n_Seed_H", 120000),
            ("user_create_kit1", 3000), ("user_create_kit2", 6000), ("user_create_kit3", 12000)
        };
        public static int Points(PerfPart p)
        {
            // Parts with an Item are scored by SetParts, not by the grade tables.
            if (!string.IsNullOrEmpty(p.Item))
                return SetParts.Points(p);
            return BasePoints[p.Grade] + p.Enhance * PointsPerLevel[p.Grade];
        }

        public static string Name(PerfPart p)
        {
            return (SetParts.PartName(p) ?? GradeNames[p.Grade] + " " + Types[p.Type] + " part") + (p.Enhance > 0 ? $" +{p.Enhance}" : "");
        }

        public static int EnhanceChance(int level, string enhancer)
        {
            // Level 0 is always 100. Above that it is 100 − 8 × level, kept within 10–100, plus
            // the enhancer bonus, capped at 95. Level 5 with DELUXE gives 60 + 20 = 80; level 1
            // with DELUXE gives 112, which becomes 95.
            int c = level == 0 ? 100 : Mathf.Clamp(100 - 8 * level, 10, 100);
            if (enhancer == "i_n_00003_plus") c += 10;
            if (enhancer == "i_n_00003_deluxe") c += 20;
            return Mathf.Min(level == 0 ? 100 : 95, c);
        }

        public static int EnhanceFee(PerfPart p, int discountPercent)
        {
            // 1000 × next level × 2^grade, less the discount, which is kept within 0–90. An S part
            // at +3 with 20% off costs 1000 × 4 × 2 × 80 / 100 = 6400. Multiplying before dividing
            // keeps integer rounding to the end.
            return 1000 * (p.Enhance + 1) * (1 << p.Grade) * (100 - Mathf.Clamp(discountPercent, 0, 90)) / 100;
        }

        public static int CombineChance(bool seedPlus) { return seedPlus ? 75 : 50; }
        public static string Dust(int grade) { return "mitrondust_" + Grades[grade]; }
        public static string Seed(int grade, bool plus) { return (plus ? "i_n_Seedplus_" : "i_n_Seed_") + Grades[grade]; }

        public static int SkillBookPrice(string group) { return group switch { "low" => 20000, "med" => 60000, "high" => 150000, _ => 400000 }; }

        /// <summary>Points per type from the fitted parts, set bonuses and car parts, summed per type.</summary>
        public static int[] Fitted(PlayerProfile p, OwnedCar car)
        {
            var sums = new int[4];
            // Null profile, car or slots give all zeros.
            if (p == null || car == null || car.PerfSlots == null)
                return sums;
            // Slot i only counts a part of type i. A part in another slot, or a uid not in the
            // profile, adds nothing.
            for (int i = 0; i < 4 && i < car.PerfSlots.Length; i++)
            {
                var pp = p.PerfParts.Find(x => x.Uid == car.PerfSlots[i]);
                if (pp != null && pp.Type == i)
                    sums[i] += Points(pp);
            }
            var bonus = SetParts.Bonus(p, car);
            for (int i = 0; i < 4; i++)
                sums[i] += bonus[i];
            var points = CarParts.Points(p, car);
            for (int i = 0; i < 4; i++)
                sums[i] += points[i];
            return sums;
        }
    }
}
