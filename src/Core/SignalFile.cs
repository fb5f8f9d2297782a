using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace DriftCity.Core
{
    /// <summary>
    /// Text file of traffic-signal lists. <c>//</c> comments are stripped; an optional
    /// <c>trafficSignal</c> header line and a version line are followed by a list count
    /// N, then N lists, each a count M followed by M lines of
    /// <c>type path time</c>.
    /// </summary>
    public static class SignalFile
    {
        public static List<List<PathSignal>> Parse(byte[] d)
        {
            var lists = new List<List<PathSignal>>();

            var tokens = new List<string[]>();
            // Lines split on '\n' only. A trailing '\r' is removed later as a token separator.
            foreach (var line in Latin1.Decode(d, 0, d.Length).Split('\n'))
            {
                var s = line;
                int slash = s.IndexOf("//", StringComparison.Ordinal);
                if (slash >= 0) s = s.Substring(0, slash);
                var t = s.Split(new[] { ' ', '\t', '\r' }, StringSplitOptions.RemoveEmptyEntries);
                if (t.Length > 0) tokens.Add(t);
            }

            int i = 0;
            // The header is optional. The next non-empty line is always consumed as the version,
            // whatever it holds.
            if (i < tokens.Count && tokens[i][0] == "trafficSignal") i++;
            if (i < tokens.Count) i++;          // version
            // A missing or non-numeric list count gives an empty result.
            if (i >= tokens.Count || !int.TryParse(tokens[i][0], out int n)) return lists;
            i++;
            for (int L = 0; L < n && i < tokens.Count; L++)
            {
                var list = new List<PathSignal>();
                int m;
                // A non-numeric list size stops parsing, and the lists read so far are returned.
                if (!int.TryParse(tokens[i][0], out m)) break;
                i++;
                // A line with fewer than 3 tokens still uses up one of the M entries.
                for (int k = 0; k < m && i < tokens.Count; k++, i++)
                {
                    var t = tokens[i];
                    if (t.Length < 3) continue;
                    int.TryParse(t[0], out int type);
                    int.TryParse(t[1], out int pathIndex);
                    float.TryParse(t[2], NumberStyles.Float, CultureInfo.InvariantCulture, out float time);
                    // Columns go in order to Type, Path and Time. Any that fail to parse become 0.
                    list.Add(new PathSignal { Type = type, Path = pathIndex, Time = time });
                }
                lists.Add(list);
            }
            return lists;
        }
    }
}
