/*
 * Loads crafting recipes from the alchemy skillbook table on the first read of Recipes. It keeps
 * only rows that use a user_create_kit and name a result. While parsing, it adds display names
 * from the description text for results and materials that the built-in name table lacks. Name
 * forces that load first, so those learned names are available to it. Level and LevelSpan share
 * one cached array of experience thresholds, read once from the level table. UseText is a fixed
 * lookup of effect lines.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using DriftCity.Core;
using UnityEngine;

namespace DriftCity.Game
{
    public sealed class Recipe
    {
        public string Id;
        public string Name;
        public string Group;
        public string Result;
        public string Desc;
        public int ReqLevel;
        public int ResultCount;
        public int Chance;
        public int SuccessExp;
        public int FailExp;
        public string Kit;
        /// <summary>
        /// Up to three (id, count) pairs read from column pairs 6/7, 8/9 and 10/11; each count is
        /// at least 1.
        /// </summary>
        public List<(string id, int count)> Inputs = new List<(string, int)>();
    }

    /// <summary>
    /// Manufacturing recipes from init/alchemy_skillbook.xlt, display names for crafting items, the crafting level curve from init/alchemy_levelmodify.xlt, and effect lines for a few consumables.
    /// </summary>
    public static class Crafting
    {
        /// <summary>
        /// Null until Recipes is first read; it is then built once and never reloaded.
        /// </summary>
        static List<Recipe> recipes;
        /// <summary>
        /// Positive EXP_MAX values in table row order; null until LoadLevels runs.
        /// </summary>
        static long[] levelExp;
        /// <summary>
        /// Mutable: Recipes adds names parsed from descriptions, but it never overwrites an entry
        /// that already exists.
        /// </summary>
        static readonly Dictionary<string, string> names = new Dictionary<string, string>
        {
            ["i_n_00003"] = "Mittron Enhancer", ["i_n_00003_plus"] = "Mittron Enhancer PLUS", ["i_n_00003_deluxe"] = "Mittron Enhancer DELUXE", ["mitron_cristal"] = "Mittron Crystal",
            ["user_create_kit1"] = "Normal Manufacturing Kit", ["user_create_kit2"] = "Advanced Manufacturing Kit", ["user_create_kit3"] = "Special Manufacturing Kit",
            ["mitrondust_N"] = "Parts Dust N", ["mitrondust_S"] = "Parts Dust S", ["mitrondust_H"] = "Parts Dust H", ["mitrondust_U"] = "Parts Dust U",
            ["i_n_Seed_N"] = "Seed Parts N", ["i_n_Seed_S"] = "Seed Parts S", ["i_n_Seed_H"] = "Seed Parts H", ["i_n_Seed_U"] = "Ultra Seed Parts",
        };

        /// <summary>
        /// Reading Recipes first makes sure description-derived names are present. A null id is
        /// looked up as an empty string, and an unknown id is returned unchanged.
        /// </summary>
        public static string Name(string id) { _ = Recipes; return names.TryGetValue(id ?? "", out var n) ? n : id; }
        /// <summary>Items a chase can drop.</summary>
        public static readonly string[] ChaseDrops =
        {
            "modipart_piece", "i_n_00015", "i_n_00016", "i_n_00019", "i_n_00020", "i_n_00021",
            "i_n_00031", "i_n_00032", "i_n_00033", "i_n_00040", "i_n_00041", "i_n_00042", "i_n_00096",
            "i_n_warpengine", "i_n_gacha_A", "i_n_gacha_D", "i_n_00025",
            "pvp_roof_box_1", "pvp_roof_box_2", "pvp_roof_box_3"
        };

        public static List<Recipe> Recipes
        {
            get
            {
                if (recipes != null)
                    return recipes;
                recipes = new List<Recipe>();
                var t = XltTable.Parse(DriftCityData.Files.Read("init\\alchemy_skillbook.xlt"), 2);
                foreach (var row in t.Rows)
                {
                    // Fields up to index 27 are read without checks below, so shorter rows are
                    // skipped.
                    if (row.Length < 28)
                        continue;
                    // A zero or unparsable result count becomes 1; Desc is read only when column
                    // 28 exists.
                    var r = new Recipe
                    {
                        Id = row[1].Trim(), ReqLevel = Int(row[2]), Group = row[3].Trim(), Name = row[4].Trim(),
                        Kit = row[12].Trim(), Result = row[14].Trim(), ResultCount = Mathf.Max(1, Int(row[15])),
                        Chance = Int(row[25]), SuccessExp = Int(row[26]), FailExp = Int(row[27]), Desc = row.Length > 28 ? row[28].Trim() : ""
                    };
                    // Only kit-based recipes with a non-empty result are kept, so other rows never
                    // reach the name parsing below.
                    if (!r.Kit.StartsWith("user_create_kit") || r.Result.Length == 0)
                        continue;
                    // c takes the values 6, 8 and 10 (the item id columns), with each count in the
                    // next column. Blank ids are skipped.
                    for (int c = 6; c <= 10; c += 2)
                        if (row[c].Trim().Length > 0)
                            r.Inputs.Add((row[c].Trim(), Mathf.Max(1, Int(row[c + 1]))));
                    // items without a name yet take one from the description's Item Name and how-to lines ("x : material")
                    var tail = string.Join("\n", row.Skip(28));
                    // For example, "Item Name : </COLOR> Mittron Crystal<BR>" captures "Mittron
                    // Crystal": the match stops at the next '<', newline or '|'.
                    var nm = Regex.Match(tail, @"Item Name\s*:\s*(?:</COLOR>)?\s*([^<\n|]+)");
                    // The first recipe to name a result wins, and built-in names are kept.
                    if (nm.Success && !names.ContainsKey(r.Result))
                        names[r.Result] = nm.Groups[1].Value.Trim();
                    // Only lines from the first "<How" onward are matched, in order, against this
                    // recipe's materials.
                    int hk = tail.IndexOf("<How", System.StringComparison.Ordinal);
                    if (hk >= 0)
                    {
                        // Order matters: the n-th "label : value" line names the n-th input, and
                        // the kit comes last.
                        var mats = r.Inputs.Select(x => x.id).Append(r.Kit).ToList();
                        int mi = 0;
                        foreach (var ln in tail.Substring(hk).Split('\n'))
                        {
                            // A line that begins with '<', such as the one holding "<How", cannot
                            // match, because the label excludes '<'.
                            var hm = Regex.Match(ln, @"^\s*([^:<>|]+?)\s*:\s*\S");
                            if (hm.Success && mi < mats.Count)
                            {
                                if (!names.ContainsKey(mats[mi]))
                                    names[mats[mi]] = hm.Groups[1].Value.Trim();
                                // mi advances even when the material already has a name, so later
                                // lines stay aligned with their materials. Lines beyond the last
                                // material are ignored.
                                mi++;
                            }
                        }
                    }
                    recipes.Add(r);
                }
                return recipes;
            }
        }

        /// <summary>
        /// Null or unparsable text gives 0.
        /// </summary>
        static int Int(string s) { return int.TryParse(s?.Trim(), out var v) ? v : 0; }

        public static int Level(long exp)
        {
            LoadLevels();
            // With thresholds {100, 300, 600}, exp 350 passes two thresholds and gives 3. Exp 700
            // gives 4, which is capped to 3, the array length. An empty array gives 0.
            int lv = 1;
            foreach (long e in levelExp)
                if (exp >= e)
                    lv++;
            return Mathf.Min(lv, levelExp.Length);
        }

        static void LoadLevels()
        {
            if (levelExp != null)
                return;
            var t = XltTable.Parse(DriftCityData.Files.Read("init\\alchemy_levelmodify.xlt"), 2);
            // Rows with a zero or missing EXP_MAX are dropped, so levels count only positive
            // thresholds.
            levelExp = t.Rows.Select(r => (long)t.GetInt(r, "EXP_MAX", 0)).Where(x => x > 0).ToArray();
        }

        /// <summary>Exp at which the current level starts, and exp at which it ends.</summary>
        public static (long floor, long ceiling) LevelSpan(long exp)
        {
            LoadLevels();
            // With thresholds {100, 300, 600}, exp 350 returns (300, 600). Past the last
            // threshold, exp 700 returns (600, 600). An empty array returns (0, 0).
            long lo = 0;
            foreach (long e in levelExp)
            {
                if (exp < e)
                    return (lo, e);
                lo = e;
            }
            return (lo, lo);
        }

        /// <summary>Effect line for a few consumables; null for the rest.</summary>
        public static string UseText(string id)
        {
            // Exact match on the id; a null id falls through to null.
            switch (id)
            {
                case "i_n_upgrade": return "Raises your current car one grade for free";
                case "i_n_roof_jackbox": return "Gives your current car the Jack O' Lantern roof item";
                case "i_n_roof_xcatbox": return "Gives your current car the X-Cat roof item";
                case "i_bacchus_f": return "Drink: +2,000 EXP";
                case "i_bacchus_d": return "Drink: +6,000 EXP";
            }
            return null;
        }
    }
}
