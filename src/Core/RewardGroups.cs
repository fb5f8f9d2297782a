using System;
using System.Collections.Generic;
using System.Globalization;

namespace DriftCity.Core
{
    // A nested reward-draw table.
    // Row shape: GroupId, Reward_Type, ItemId, Reward_Period, Reward_Count, Etc_Value,
    // Etc_Str, Probability. A group's draw is a weighted pick over its rows, except
    // when every row is a 100% rung of a level band — then the rung at/above the
    // player's level decides. Reward_Type "RewardGroup" recurses into another group.

    /// <summary>One row of a nested reward-draw table.</summary>
    public sealed class RewardRow
    {
        /// <summary>Owning group id.</summary>
        public string Group;
        /// <summary>Reward_Type — RewardGroup / NormalItem / SkidItem / Exp / Mito
        /// (and the bust marker lotto_00001 as an item).</summary>
        public string Type;
        /// <summary>ItemId: a group id for RewardGroup rows, an item id otherwise.</summary>
        public string ItemId;
        /// <summary>Reward_Period days, 0 unlimited (NormalItem / SkidItem).</summary>
        public int Period;
        /// <summary>Reward_Count quantity (NormalItem / SkidItem).</summary>
        public int Count;
        /// <summary>Etc_Value.</summary>
        public int Etc;
        /// <summary>Etc_Str free text.</summary>
        public string EtcStr;
        /// <summary>Probability weight; 0 = "not a reward row" dividers/captions.</summary>
        public float Probability;
    }

    /// <summary>What a draw resolved to — kind-specific payload.</summary>
    public sealed class RewardGrant
    {
        public GrantKind Kind;
        /// <summary>Item id (Item / Bust).</summary>
        public string ItemId;
        /// <summary>Item quantity, or EXP/Mito amount.</summary>
        public int Count;
        /// <summary>Item duration in days, 0 unlimited (Item only).</summary>
        public int Days;
        /// <summary>Etc_Value of the source row (Item only).</summary>
        public int Etc;
        /// <summary>Skid-class item.</summary>
        public bool Skid;

        /// <summary>Human-readable one-liner.</summary>
        public override string ToString() =>
            Kind == GrantKind.Item ? $"{ItemId} x{Count}"
            : Kind == GrantKind.Bust ? "bust"
            : $"{Kind} {Count}";
    }

    /// <summary>
    /// The parsed reward-group table. <see cref="Draw"/> picks a row by weighted
    /// random, or rung-by-level when the group is a fully-probable level band.
    /// </summary>
    public sealed class RewardGroups
    {
        /// <summary>
        /// Ids match case-insensitively and are trimmed on lookup.
        /// </summary>
        readonly Dictionary<string, List<RewardRow>> groups =
            new Dictionary<string, List<RewardRow>>(StringComparer.OrdinalIgnoreCase);

        /// <summary>Number of groups.</summary>
        public int Count => groups.Count;

        /// <summary>True when a group with this id exists.</summary>
        public bool Has(string id) => id != null && groups.ContainsKey(id.Trim());

        /// <summary>Rows of a group (empty when unknown).</summary>
        public IReadOnlyList<RewardRow> Rows(string id) =>
            id != null && groups.TryGetValue(id.Trim(), out var r) ? r : Array.Empty<RewardRow>();

        /// <summary>All group ids.</summary>
        public IEnumerable<string> Ids => groups.Keys;

        public static RewardGroups Parse(byte[] data)
        {
            var g = new RewardGroups();
            if (data == null) return g;
            XltTable t = XltTable.Parse(data, 2);
            foreach (var r in t.Rows)
            {
                // A missing column reads as "". Numbers that fail to parse become 0.
                var row = new RewardRow
                {
                    Group = t.Get(r, "GroupId", "").Trim(),
                    Type = t.Get(r, "Reward_Type", "").Trim(),
                    ItemId = t.Get(r, "ItemId", "").Trim(),
                    Period = Int(t.Get(r, "Reward_Period", "")),
                    Count = Int(t.Get(r, "Reward_Count", "")),
                    Etc = Int(t.Get(r, "Etc_Value", "")),
                    EtcStr = t.Get(r, "Etc_Str", "").Trim(),
                    Probability = Float(t.Get(r, "Probability", ""))
                };
                // Rows with no GroupId are dropped.
                if (row.Group.Length != 0) g.Add(row);
            }
            return g;
        }

        /// <summary>Adds a row to its group (creating it).</summary>
        public void Add(RewardRow row)
        {
            // Row order is kept. The weighted roll walks rows in this order, and level bands need
            // ascending Etc in it.
            if (!groups.TryGetValue(row.Group, out var list))
                groups[row.Group] = list = new List<RewardRow>();
            list.Add(row);
        }

        /// <summary>
        /// Resolves a group to its flat grant list. One weighted draw per call (nested
        /// RewardGroup rows recurse into a fresh draw); pass a seeded
        /// <paramref name="rng"/> for deterministic results. Recursion is depth-capped
        /// so a malformed group cycle can't hang.
        /// </summary>
        public List<RewardGrant> Draw(string id, int level, Random rng)
        {
            var grants = new List<RewardGrant>();
            // Without an rng, each call draws from a new unseeded Random.
            Draw(id, level, rng ?? new Random(), grants, 0);
            return grants;
        }

        void Draw(string id, int level, Random rng, List<RewardGrant> into, int depth)
        {
            // The top call is depth 0, so at most 9 nested levels. Deeper or unknown groups add
            // nothing.
            if (depth > 8 || !groups.TryGetValue((id ?? "").Trim(), out var rows)) return;
            // Zero or negative weights are never drawn.
            var drawable = rows.FindAll(r => r.Probability > 0f);
            if (drawable.Count == 0) return;

            // When every row is 100 or more there is no roll. A level band picks one rung;
            // anything else grants every row.
            if (drawable.TrueForAll(r => r.Probability >= 100f))
            {
                if (IsLevelBand(drawable))
                {
                    // the first rung with Etc_Value >= level
                    RewardRow pick = drawable.Find(r => r.Etc >= level) ?? drawable[drawable.Count - 1];
                    Resolve(pick, level, rng, into, depth);
                }
                else
                    foreach (var r in drawable) Resolve(r, level, rng, into, depth);
                return;
            }

            double total = 0;
            foreach (var r in drawable) total += r.Probability;
            // Example: weights 70, 30 and roll 80 → 80−70 = 10, then 10−30 < 0, so the second row
            // wins.
            double roll = rng.NextDouble() * total;
            foreach (var r in drawable)
            {
                roll -= r.Probability;
                if (roll < 0) { Resolve(r, level, rng, into, depth); return; }
            }
            // Reached only if float rounding leaves roll non-negative after every row.
            Resolve(drawable[drawable.Count - 1], level, rng, into, depth);
        }

        /// <summary>
        /// Needs two or more RewardGroup rows with positive, strictly increasing Etc. Draw's Find
        /// relies on that order.
        /// </summary>
        static bool IsLevelBand(List<RewardRow> rows)
        {
            if (rows.Count < 2) return false;
            for (int i = 0; i < rows.Count; i++)
            {
                if (!rows[i].Type.Equals("RewardGroup", StringComparison.OrdinalIgnoreCase)) return false;
                if (rows[i].Etc <= 0) return false;
                if (i > 0 && rows[i].Etc <= rows[i - 1].Etc) return false;
            }
            return true;
        }

        void Resolve(RewardRow r, int level, Random rng, List<RewardGrant> into, int depth)
        {
            // Type matches case-insensitively.
            switch (r.Type.ToLowerInvariant())
            {
                case "rewardgroup":
                    Draw(r.ItemId, level, rng, into, depth + 1);
                    break;
                case "normalitem":
                case "skiditem":
                    // An empty or "0" item still uses up the draw but grants nothing.
                    if (r.ItemId.Length == 0 || r.ItemId == "0") break;
                    if (r.ItemId.Equals("lotto_00001", StringComparison.OrdinalIgnoreCase))
                        into.Add(new RewardGrant { Kind = GrantKind.Bust, ItemId = r.ItemId });
                    else
                        into.Add(new RewardGrant
                        {
                            Kind = GrantKind.Item, ItemId = r.ItemId,
                            Count = Math.Max(1, r.Count), Days = r.Period, Etc = r.Etc,
                            Skid = r.Type.Equals("SkidItem", StringComparison.OrdinalIgnoreCase)
                        });
                    break;
                case "exp":
                    // Zero or negative amounts grant nothing.
                    if (r.Count > 0) into.Add(new RewardGrant { Kind = GrantKind.Exp, Count = r.Count });
                    break;
                case "mito":
                    if (r.Count > 0) into.Add(new RewardGrant { Kind = GrantKind.Mito, Count = r.Count });
                    break;
                default:
                    // a caption/divider row that is still a real draw target
                    if (r.ItemId.Equals("lotto_00001", StringComparison.OrdinalIgnoreCase))
                        into.Add(new RewardGrant { Kind = GrantKind.Bust, ItemId = r.ItemId });
                    break;
            }
        }

        /// <summary>
        /// A blank or unparsable value is 0.
        /// </summary>
        static int Int(string s) => int.TryParse((s ?? "").Trim(), out int v) ? v : 0;

        /// <summary>
        /// Invariant culture, so "0.5" parses the same on any locale. A failed parse gives weight
        /// 0, which makes the row undrawable.
        /// </summary>
        static float Float(string s) =>
            float.TryParse((s ?? "").Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out float v) ? v : 0f;
    }
}
