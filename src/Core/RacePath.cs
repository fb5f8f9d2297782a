using System;
using System.Collections.Generic;
using System.Globalization;
using DriftCity.Core.Nif;

namespace DriftCity.Core
{
    /// <summary>
    /// A race track's AI line (aipath.nac), the control points in driving order. No reader in the
    /// code shows the layout, so it takes the plainest text form that fits RaceMission: one point
    /// a line, x y z in the data's axes (Z up, so DriftCityData.ToUnity applies), separated by
    /// spaces, tabs or commas, with "//" starting a note, like the other text files the game reads.
    /// </summary>
    public static class RacePath
    {
        private static readonly char[] Separators = { ' ', '\t', ',' };

        /// <summary>Lines without three numbers at their start (titles, counts, blank lines) are
        /// skipped; numbers after the third are ignored.</summary>
        public static List<Vec3> ParseNac(string text)
        {
            var points = new List<Vec3>();
            foreach (string raw in (text ?? "").Split('\n'))
            {
                int note = raw.IndexOf("//", StringComparison.Ordinal);
                string[] f = (note >= 0 ? raw.Substring(0, note) : raw).Trim().Split(Separators, StringSplitOptions.RemoveEmptyEntries);
                // Invariant culture, so "1.5" reads the same under every locale.
                if (f.Length >= 3
                    && float.TryParse(f[0], NumberStyles.Float, CultureInfo.InvariantCulture, out float x)
                    && float.TryParse(f[1], NumberStyles.Float, CultureInfo.InvariantCulture, out float y)
                    && float.TryParse(f[2], NumberStyles.Float, CultureInfo.InvariantCulture, out float z))
                    points.Add(new Vec3(x, y, z));
            }
            return points;
        }
    }
}
