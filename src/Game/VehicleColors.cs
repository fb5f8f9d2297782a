using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using DriftCity.Core;
using UnityEngine;

namespace DriftCity.Game
{
    /// <summary>
    /// The client tables the paint / neon / window / booster / decal item picker
    /// draws its swatches from: "effects\\vehiclecolor.nxt",
    /// "effects\\vehicleneoncolor.nxt", "effects\\vehiclewindowcolor.nxt",
    /// "effects\\vehicleboostercolor.nxt" and "effects\\vehicledecalcolor.nxt".
    /// Each row is an id and up to four colon-separated components in 0..255
    /// (the fourth the alpha); a missing component reads as full.
    /// </summary>
    public static class VehicleColors
    {
        public enum Table { Paint, Neon, Window, Booster, Decal }

        static readonly Dictionary<Table, Dictionary<int, Color>> tables =
            new Dictionary<Table, Dictionary<int, Color>>();

        static Dictionary<int, Color> Get(Table table)
        {
            if (tables.TryGetValue(table, out var d)) return d;
            // The empty table is cached before the file is read, so with no data files or no such
            // file the table stays empty for the rest of the run and is never read again.
            tables[table] = d = new Dictionary<int, Color>();
            string file = (table == Table.Neon ? "vehicleneoncolor"
                        : table == Table.Window ? "vehiclewindowcolor"
                        : table == Table.Booster ? "vehicleboostercolor"
                        : table == Table.Decal ? "vehicledecalcolor" : "vehiclecolor") + ".nxt";
            var fs = DriftCityData.Files; string path = "effects\\" + file;
            if (fs == null || !fs.Exists(path)) return d;

            byte[] data = fs.Read(path);
            // A leading FF FE marks UTF-16 little-endian text, and those two bytes are skipped;
            // any other file is read as code page 949.
            string text = data.Length >= 2 && data[0] == 0xFF && data[1] == 0xFE
                ? Encoding.Unicode.GetString(data, 2, data.Length - 2)
                : Cp949.Decode(data);
            foreach (string raw in text.Split('\n'))
            {
                string[] f = raw.TrimEnd('\r').Split('\t');
                // The id is the first tab field and the colour the third; rows with fewer fields
                // or a non-numeric id, such as headers, are skipped.
                if (f.Length < 3 || !int.TryParse(f[0], out int id)) continue;
                string[] c = f[2].Split(':');
                float Part(int i, float fallback)
                {
                    // Components are scaled from 0..255, so "255:128:0" gives (1, 0.502, 0, 1); a
                    // missing or unparsable component reads as 1.
                    return i < c.Length && float.TryParse(c[i],
                        NumberStyles.Float | NumberStyles.AllowLeadingSign,
                        CultureInfo.InvariantCulture, out float v) ? v / 255f : fallback;
                }
                // A repeated id keeps its last row.
                d[id] = new Color(Part(0, 1), Part(1, 1), Part(2, 1), Part(3, 1));
            }
            return d;
        }

        /// <summary>The colour a row of the given table paints with, or false when
        /// the table has no such id.</summary>
        public static bool TryGet(Table table, int id, out Color color)
        {
            return Get(table).TryGetValue(id, out color);
        }

        /// <summary>The color a paint row paints with, white when the id isn't in
        /// the table.</summary>
        public static Color Paint(int id)
        {
            return TryGet(Table.Paint, id, out var c) ? c : Color.white;
        }

        /// <summary>The colour an item's own name points at: "i_d_" or "i_g_"
        /// followed by "c_" (paint), "n_" (neon) or "w_" (window) and the row id.
        /// False for a name of another shape or an id the table doesn't hold,
        /// where the caller's own tint stands.</summary>
        public static bool ForItem(string itemName, out Color color)
        {
            color = Color.white;
            // Leading zeros are dropped, so "i_d_c_007" looks up paint id 7.
            var m = Regex.Match(itemName ?? "", "^i_([dg])_([cnw])_0*(\\d+)$",
                RegexOptions.IgnoreCase);
            if (!m.Success) return false;
            var t = Table.Paint;
            switch (char.ToLowerInvariant(m.Groups[2].Value[0]))
            {
                case 'n': t = Table.Neon;   break;
                case 'w': t = Table.Window; break;
            }
            // On a miss, TryGetValue leaves the all-zero default colour rather than white.
            return Get(t).TryGetValue(int.Parse(m.Groups[3].Value), out color);
        }
    }
}
