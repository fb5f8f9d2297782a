using System.Collections.Generic;
using DriftCity.Core;
using UnityEngine;

namespace DriftCity.Game
{
    /// <summary>One part the workshop sells.</summary>
    public sealed class PartItem
    {
        public int Id;
        public string Item;
        public string Name, Desc;
        public PartSlot Slot;
        public int Price;
        // Bonus deltas
        public int Speed, Accel, Boost, Crash;
        public Color Tint = Color.white;
        // Which car it fits
        public string Car;
        public int Variant;
        public string Mount;       // model node to drop the part's model onto
        public string Sound;       // the part's own sound
        public string Nif;         // part model
        public bool Stock;         // owned from the start

        // "SPD +6  ACC -2"
        public string BonusText
        {
            get
            {
                var parts = new List<string>();
                // The +#;-#;0 format writes a sign on non-zero values. Zero stats are left out, so
                // a part with no bonus gives an empty string.
                if (Speed != 0) parts.Add($"SPD {Speed:+#;-#;0}");
                if (Accel != 0) parts.Add($"ACC {Accel:+#;-#;0}");
                // Crash is shown as DUR and is listed before Boost.
                if (Crash != 0) parts.Add($"DUR {Crash:+#;-#;0}");
                if (Boost != 0) parts.Add($"BST {Boost:+#;-#;0}");
                return string.Join("  ", parts);
            }
        }
    }

}
