using System;
using System.Collections.Generic;
using System.Linq;
using DriftCity.Core;
using UnityEngine;

namespace DriftCity.Game
{
    /// <summary>
    /// The shop's own menu, from vshopcategory.xlt: the top tabs, their
    /// categories and sub-categories with their flags, and the sub-category
    /// each vshopitem.xlt item is filed under.
    /// </summary>
    public static class VShopCategories
    {
        /// <summary>The top values the classic shop serves.</summary>
        public static readonly int[] ClassicTops = { 0, 1, 2, 3 };
        /// <summary>
        /// Numeric columns that are missing read as -1, and flags are true for any nonzero value.
        /// </summary>
        public sealed class Row { public int Top, Main, Sub; public string TopName, MainName, SubName, Name;
            public bool TopMenuEnable, Enable, Multiple, Stackable, CoinGift, MitoGift; }
        /// <summary>
        /// Null means not loaded; ResetCache sets it back.
        /// </summary>
        static List<Row> rows;
        static Dictionary<int, int> subOfItem;

        public static IReadOnlyList<Row> All { get { Load(); return rows; } }

        /// <summary>Drops what was loaded, so the next use reads the game files again.</summary>
        public static void ResetCache() { rows = null; subOfItem = null; }

        static void Load()
        {
            // Loaded once. Later file changes need ResetCache.
            if (rows != null) return;
            // Both collections are created before reading, so a missing file or parse failure
            // leaves them empty and no reload is tried.
            rows = new List<Row>();
            subOfItem = new Dictionary<int, int>();
            var gfs = DriftCityData.Files;
            try
            {
                if (gfs != null && gfs.Exists(@"init\vshopcategory.xlt"))
                {
                    var t = XltTable.Parse(gfs.Read(@"init\vshopcategory.xlt"));
                    foreach (var r in t.Rows)
                        rows.Add(new Row
                        {
                            Top = t.GetInt(r, "Top", -1), TopName = t.Get(r, "Top Category").Trim(),
                            Main = t.GetInt(r, "Main", -1), MainName = t.Get(r, "Category").Trim(),
                            Sub = t.GetInt(r, "Sub", -1), SubName = t.Get(r, "Sub Catergory").Trim(),
                            TopMenuEnable = t.GetInt(r, "Top Menu Enable") != 0,
                            Enable = t.GetInt(r, "Enable") != 0,
                            Multiple = t.GetInt(r, "Multiple Selection") != 0,
                            Stackable = t.GetInt(r, "Stackable") != 0,
                            CoinGift = t.GetInt(r, "Allow Coin Gift") != 0,
                            MitoGift = t.GetInt(r, "Allow Mito Gift") != 0,
                            Name = t.Get(r, "Name").Trim()
                        });
                }
                if (gfs != null && gfs.Exists(@"init\vshopitem.xlt"))
                {
                    var t = XltTable.Parse(gfs.Read(@"init\vshopitem.xlt"));
                    foreach (var r in t.Rows)
                    {
                        int id = t.GetInt(r, "UniqueId", -1), sub = t.GetInt(r, "Sub", -1);
                        // Rows without an id or sub are skipped; the first row for an id wins.
                        if (id >= 0 && sub >= 0 && !subOfItem.ContainsKey(id)) subOfItem[id] = sub;
                    }
                }
            }
            catch (Exception e) { Debug.LogWarning("vshopcategory: " + e.Message); }
        }

        /// <summary>
        /// The first row carrying that Top decides; an unknown top is disabled.
        /// </summary>
        public static bool TopMenuEnabled(int top) =>
            All.FirstOrDefault(r => r.Top == top)?.TopMenuEnable ?? false;

        /// <summary>
        /// The first row with this sub is used.
        /// </summary>
        static Row BySub(int sub) => All.FirstOrDefault(r => r.Sub == sub);

        /// <summary>Whether the sub-category allows multiple selection.</summary>
        public static bool Multiple(int sub) => BySub(sub)?.Multiple ?? false;

        public static bool Stackable(int sub) => BySub(sub)?.Stackable ?? false;
        /// <summary>The row's own name, null if the sub-category is unknown.</summary>
        public static string Name(int sub) => BySub(sub)?.Name;

        /// <summary>The sub-category a catalogue item is filed under (vshopitem.xlt), -1 if unknown.</summary>
        public static int SubOf(int uniqueId)
        {
            Load();
            return subOfItem.TryGetValue(uniqueId, out var s) ? s : -1;
        }
        /// <summary>
        /// The xlt Category a shop tab opens. Tab controls are named
        /// ID_VSHOP_TAB_&lt;t&gt;_[ADV_]&lt;NAME&gt;.
        /// </summary>
        public static string MainOfTab(string controlId)
        {
            if (string.IsNullOrEmpty(controlId)) return null;
            // "ID_VSHOP_TAB_3_ADV_AERO" becomes "3_AERO", then "AERO" below.
            string n = controlId
                .Replace("ID_VSHOP_TAB_", "").Replace("_ADV_", "_");
            int underscore = n.IndexOf('_');
            // Everything after the first underscore is kept, so group names may contain
            // underscores.
            string g = underscore < 0 ? n : n.Substring(underscore + 1);
            switch (g)
            {
                // A tab whose label differs from its content group.
                case "HIGHGLOSS": return "PAINTHIGHGLOSS";
                case "AEROCOMBI": return "AERO";
                case "AIRINTAKE": return "Air Duct";
                case "OMDPARTSBOX": return "PARTSBOX";
                case "LOTTOSLOT": return "LOTTO";
                case "TIRE": return "TIRE";
                default: return g;
            }
        }

        /// <summary>Tabs that open a category of their own.</summary>
        public static bool HasTab(string controlId)
        {
            string main = MainOfTab(controlId);
            // The category name is matched case-insensitively.
            return main != null && All.Any(r => string.Equals(r.MainName, main, StringComparison.OrdinalIgnoreCase));
        }
        /// <summary>
        /// The category table's own name for a listing's items, for when the
        /// listing's label is generic.
        /// </summary>
        public static string ListName(IEnumerable<int> productIds)
        {
            foreach (var id in productIds)
            {
                var n = Name(SubOf(id));
                // "None" is skipped; the first product with a real name decides.
                if (!string.IsNullOrEmpty(n) && n != "None") return n;
            }
            return null;
        }
    }
}
