using System;
using System.Collections.Generic;
using System.Globalization;

namespace DriftCity.Core
{
    /// <summary>
    /// One &lt;CONTROL&gt; of a .nui layout as NuiDocument.Parse builds it: the tag gives the id
    /// (B), group (D) and idname (E); &lt;INFO&gt; the per-entry keys (SZ1, POS1, T1, I1_1, ...);
    /// &lt;NATION&gt; the placement keys (F anchor, H position, J hotkey, K shown), and here also
    /// the control's type (A, one of the NuiControlView constants) and resource name (C).
    /// </summary>
    public sealed class NuiControl
    {
        public enum Kind { Static = 1, Button = 2, Check = 3, Text = 4, Combo = 5, Slider = 6, Edit = 8, ListBox = 9, ScrollBar = 10, Tree = 11 }

        public int Id;
        public string IdName;
        public string Group;
        public Dictionary<string, string> Info = new Dictionary<string, string>();
        public Dictionary<string, string> Nation = new Dictionary<string, string>();

        public int Type => Int(Nation, "A", 0);
        public string Name => Str(Nation, "C");

        /// <summary>An INFO value, or null when the key is absent.</summary>
        public string I(string key) => Str(Info, key);

        public static string Str(Dictionary<string, string> attrs, string key)
        {
            string v;
            return attrs != null && attrs.TryGetValue(key, out v) ? v : null;
        }

        public static int Int(Dictionary<string, string> attrs, string key, int fallback)
        {
            int v;
            return int.TryParse(Str(attrs, key), NumberStyles.Integer, CultureInfo.InvariantCulture, out v) ? v : fallback;
        }

        /// <summary>Every number in a comma or space separated list; empty for null.</summary>
        public static float[] Floats(string s)
        {
            if (string.IsNullOrEmpty(s)) return new float[0];
            var parts = s.Split(new[] { ',', ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
            var list = new List<float>(parts.Length);
            foreach (var p in parts)
            {
                float f;
                if (float.TryParse(p, NumberStyles.Float, CultureInfo.InvariantCulture, out f)) list.Add(f);
            }
            return list.ToArray();
        }

        /// <summary>"x,y": false (and zeros) unless both numbers are there.</summary>
        public static bool TryVec2(string s, out float x, out float y)
        {
            var f = Floats(s);
            x = f.Length >= 2 ? f[0] : 0f;
            y = f.Length >= 2 ? f[1] : 0f;
            return f.Length >= 2;
        }

        /// <summary>Hex AARRGGBB, as the C keys are written; six digits are opaque RRGGBB.</summary>
        public static bool TryColor(string hex, out byte r, out byte g, out byte b, out byte a)
        {
            r = g = b = a = 0;
            uint argb;
            if (string.IsNullOrEmpty(hex)) return false;
            hex = hex.Trim().TrimStart('#');
            if ((hex.Length != 6 && hex.Length != 8) || !uint.TryParse(hex, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out argb)) return false;
            if (hex.Length == 6) argb |= 0xFF000000u;
            a = (byte)(argb >> 24); r = (byte)(argb >> 16); g = (byte)(argb >> 8); b = (byte)argb;
            return true;
        }
    }
}
