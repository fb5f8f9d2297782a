using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace DriftCity.Game
{
    /// <summary>
    /// Set parts read from itemclient.tdf. Covers row lookups, whether a car carries a complete
    /// live set, and the parsed set bonus. Also covers restoring expired parts with a lube and
    /// the local fit, restore and lube-purchase operations.
    /// </summary>
    public static class SetParts
    {
        static Dictionary<string, SetPartRow> rows;

        /// <summary>Every set part row, keyed by item id.</summary>
        public static IReadOnlyDictionary<string, SetPartRow> All
        {
            get { Load(); return rows; }
        }

        public const string AlphaLube = "i_d_set_ch01";
        public const string BetaLube = "i_d_set_ch02";

        /// <summary>Reads the set part rows from itemclient.tdf once.</summary>
        static void Load()
        {
            // The table is read once. If the read fails, rows stays an empty dictionary and is
            // never retried.
            if (rows != null) return;
            rows = new Dictionary<string, SetPartRow>(StringComparer.OrdinalIgnoreCase);
            List<string[]> table = null;
            try { table = MissionTables.Read("itemclient.tdf"); } catch (Exception e) { UnityEngine.Debug.LogWarning("itemclient.tdf: " + e.Message); }
            if (table != null) foreach (string[] c in table)
            {
                // 0 Type  1 SetID  2 ID  4 Name  5 SetName  6 Grade  7 Level  9 Point  11 Enhance_Point
                // 12 Price  13 ItemMoney  14 Parts_ID  19 Bonus  20 Assist  21 Hour  22 Lube
                if (c.Length < 23) continue;
                string set = Cell(c[1]);
                if (set.Length == 0) continue;
                var r = new SetPartRow
                {
                    Type = TypeOf(c[0]), Set = set, Id = Cell(c[2]), Name = Cell(c[4]), SetName = Cell(c[5]),
                    GradeLetter = Cell(c[6]), Level = MissionTables.Int(c, 7, 0), Points = MissionTables.Int(c, 9, 0),
                    MaxEnhance = MissionTables.Int(c, 11, 0), Price = MissionTables.Int(c, 12, 0),
                    Sell = MissionTables.Int(c, 13, 0), Counterpart = Cell(c[14]), Bonus = Cell(c[19]), Assist = Cell(c[20]),
                    PeriodHours = MissionTables.Int(c, 21, 0), Lube = Cell(c[22]),
                };
                r.Grade = Array.IndexOf(PerfRules.Grades, r.GradeLetter);
                // A grade letter missing from PerfRules.Grades falls back to grade index 2.
                if (r.Grade < 0) r.Grade = 2;
                // If an id appears twice, the first row wins. Rows whose type is not one of the
                // four known words are dropped.
                if (r.Id.Length == 0 || r.Type < 0 || rows.ContainsKey(r.Id)) continue;
                // A counterpart of "0" means there is none, so such a part can never be restored.
                if (r.Counterpart == "0") r.Counterpart = "";
                rows[r.Id] = r;
            }
        }
        /// <summary>
        /// A null cell and the literal "n/a" both read as empty.
        /// </summary>
        static string Cell(string s) { s = (s ?? "").Trim(); return s == "n/a" ? "" : s; }
        static int TypeOf(string s)
        {
            switch ((s ?? "").Trim().ToLowerInvariant())
            {
                case "speed": return 0; case "accel": return 1; case "crash": return 2; case "boost": return 3; default: return -1;
            }
        }

        /// <summary>
        /// Ids are trimmed and matched without regard to case.
        /// </summary>
        public static SetPartRow Get(string id) { Load(); return !string.IsNullOrEmpty(id) && rows.TryGetValue(id.Trim(), out var r) ? r : null; }
        public static bool Is(string id) { return Get(id) != null; }

        public static SetPartRow Of(PerfPart p) { return p == null ? null : Get(p.Item); }

        /// <returns>The live members of a set, one row per part type, ordered by type.</returns>
        public static List<SetPartRow> Members(string set)
        {
            Load();
            return rows.Values.Where(r => r.Set == set && !r.Expired).GroupBy(r => r.Type).Select(g => g.First()).OrderBy(r => r.Type).ToList();
        }

        /// <summary>itemclient.tdf 'Lube': "Jew_A" Alpha / "Jew_B" Beta.</summary>
        public static string LubeItem(SetPartRow r)
        {
            // Any other Lube value yields null, and such parts never show as restorable.
            return r == null ? null : r.Lube == "Jew_A" ? AlphaLube : r.Lube == "Jew_B" ? BetaLube : null;
        }

        public static int Points(PerfPart p)
        {
            var r = Of(p);
            // Each enhance level adds grade + 1 points, with grade clamped to 0..3. For example,
            // 10 base points, Enhance 3 and Grade 5 give 10 + 3 × 4 = 22.
            return r == null ? 0 : r.Points + p.Enhance * (UnityEngine.Mathf.Clamp(p.Grade, 0, 3) + 1);
        }

        public static string PartName(PerfPart p)
        {
            var r = Of(p);
            return r == null ? null : r.Name;
        }

        /// <summary>The bonus terms parsed out of itemclient.tdf 'Bonus'.
        /// 0 Speed, 1 Acceleration, 2 Durability/Crash, 3 Booster/Boost.</summary>
        static readonly Regex BonusTerm = new Regex(@"(Speed|Acceleration|Accel\.?|Durability|Crash|Booster|Boost)\s*\+\s*(\d+)\s*[pP]\b", RegexOptions.IgnoreCase);
        public static int[] ParseBonus(string text)
        {
            var v = new int[4];
            if (string.IsNullOrEmpty(text)) return v;
            foreach (Match m in BonusTerm.Matches(text))
            {
                var n = m.Groups[1].Value.ToLowerInvariant();
                // The regex only admits the four stat words, so anything that is not speed, accel
                // or durability/crash is boost. Repeated terms add up: "Speed +5p Boost +3p Boost
                // +1p" gives [5,0,0,4].
                int i = n.StartsWith("speed") ? 0 : n.StartsWith("acc") ? 1 : n.StartsWith("dura") || n.StartsWith("crash") ? 2 : 3;
                v[i] += int.Parse(m.Groups[2].Value);
            }
            return v;
        }

        /// <summary>The set bonus of the first member, granted only while the set is complete and live.</summary>
        public static int[] Bonus(PlayerProfile p, OwnedCar car)
        {
            var (set, full, owned) = CarSet(p, car);
            if (!full || owned.Count == 0) return new int[4];
            // The bonus always comes from the slot 0 member's row. Other members' Bonus text is
            // ignored.
            return ParseBonus(Of(owned[0]).Bonus);
        }

        /// <summary>(set id, complete, members): every slot must hold a set part of its own type
        /// from the same set, and the set is complete only while no member has expired.</summary>
        public static (string set, bool full, List<PerfPart> owned) CarSet(PlayerProfile p, OwnedCar car)
        {
            var owned = new List<PerfPart>();
            if (p == null || car?.PerfSlots == null) return (null, false, owned);
            string set = null;
            // The slot index is the part type, so slot 0 must hold the speed part, slot 1 the
            // accel part, and so on. Only the first four slots are checked.
            for (int t = 0; t < 4 && t < car.PerfSlots.Length; t++)
            {
                var part = p.PerfParts.Find(x => x.Uid == car.PerfSlots[t]);
                var r = Of(part);
                // An empty slot matches no part, and Of(null) is null, so any empty slot means the
                // car carries no set.
                if (r == null || part.Type != t) return (null, false, owned);
                if (set == null) set = r.Set;
                else if (set != r.Set) return (null, false, owned);
                owned.Add(part);
            }
            long now = ItemUse.Now;
            // A member counts as expired if its row is flagged Expired or its own Until time has
            // passed. Either one breaks the set.
            bool full = set != null && owned.All(x => !Of(x).Expired && !ItemPeriods.Expired(x.Until, now));
            return (set, full, owned);
        }

        /// <summary>Expired parts on this car that take the given lube and still have a
        /// counterpart to be restored to.</summary>
        public static List<PerfPart> Restorable(PlayerProfile p, OwnedCar car, string lube)
        {
            var r = new List<PerfPart>();
            if (p == null || car?.PerfSlots == null) return r;
            foreach (var uid in car.PerfSlots)
            {
                var part = p.PerfParts.Find(x => x.Uid == uid);
                var row = Of(part);
                // Only parts whose row is flagged Expired qualify; a part that has merely run past
                // its Until time on a live row is not listed here.
                if (row == null || LubeItem(row) != lube || !row.Expired) continue;
                if (Get(row.Counterpart) != null) r.Add(part);
            }
            return r;
        }

        /// <summary>Equip one part from the inventory into its slot on a car.</summary>
        public static Progress.Result FitOffline(PlayerProfile p, int slot, string id)
        {
            var r = Get(id);
            if (r == null || p.Count(id) <= 0) return new Progress.Result { Error = "You don't have that." };
            if (slot < 0 || slot >= p.Cars.Count) return new Progress.Result { Error = "No such car." };
            if (r.Level > p.Level) return new Progress.Result { Error = ItemCatalog.Text("10451", "Your level is not high enough to equip this item.", new object[0]) };
            // Parts are capped at 60, counting both fitted and unfitted parts.
            if (p.PerfParts.Count >= 60) return new Progress.Result { Error = ItemCatalog.Text("10269", "Inventory is full.", new object[0]) };
            p.Give(id, -1);
            // An Until of 0 means the part never expires. The long literal keeps the hours-to-ms
            // product from overflowing int: 24 h is 86,400,000 ms.
            var fresh = new PerfPart { Uid = p.NextPartUid++, Type = r.Type, Grade = r.Grade, Item = r.Id, Until = r.PeriodHours > 0 ? ItemUse.Now + r.PeriodHours * 3600000L : 0 };
            p.PerfParts.Add(fresh);
            foreach (var c in p.Cars) for (int t = 0; t < c.PerfSlots.Length; t++) if (c.PerfSlots[t] == fresh.Uid) c.PerfSlots[t] = -1;
            // The part that held this slot before stays in PerfParts and is only unslotted.
            p.Cars[slot].PerfSlots[r.Type] = fresh.Uid;
            return new Progress.Result { Ok = true };
        }

        /// <summary>Restore every expired part on this car that takes the lube into its counterpart.</summary>
        public static Progress.Result RestoreOffline(PlayerProfile p, int slot, string lube)
        {
            if (slot < 0 || slot >= p.Cars.Count) return new Progress.Result { Error = "No such car." };
            if (p.Count(lube) <= 0) return new Progress.Result { Error = "You need a Restoration Lube." };
            var parts = Restorable(p, p.Cars[slot], lube);
            if (parts.Count == 0) return new Progress.Result { Error = "Nothing on this car needs that lube." };
            // One lube restores every qualifying part on the car at once.
            p.Give(lube, -1);
            long days = 30;
            foreach (var part in parts)
            {
                var to = Get(Of(part).Counterpart);
                part.Item = to.Id;
                // The new period starts from now, not from the old Until. A counterpart with no
                // period gets 30 days, which is 720 h or 2,592,000,000 ms.
                part.Until = ItemUse.Now + (to.PeriodHours > 0 ? to.PeriodHours : days * 24) * 3600000L;
            }
            return new Progress.Result { Ok = true };
        }

        static Dictionary<string, object> D(params (string, object)[] kv)
        {
            return kv.ToDictionary(x => x.Item1, x => x.Item2);
        }

        public static void Fit(int slot, string id, Action<bool> done = null)
        {
            var p = PlayerProfile.Current;
            if (p == null) { done?.Invoke(false); return; }
            // The car currently driven cannot be changed while a mission blocks it.
            if (slot == p.CurrentCar && GameFlow.BlockedByMission()) { done?.Invoke(false); return; }
            Progress.Op("set.fit", D(("slot", slot), ("id", id)),
                () => FitOffline(p, slot, id),
                r =>
                {
                    if (r.Ok) { AudioLibrary.PlaySfx("sfx/SID_ITEM_INSTALL", 1f); GameFlow.Instance?.ApplyCarStats(); }
                    InventoryWindow.RefreshIfOpen(); done?.Invoke(r.Ok);
                });
        }

        /// <summary>Restore every expired part on this car against one lube.</summary>
        public static void Restore(int slot, string lube, Action<bool> done = null)
        {
            var p = PlayerProfile.Current;
            if (p == null) { done?.Invoke(false); return; }
            // The names are taken before the restore runs, because RestoreOffline swaps each
            // part's Item to its counterpart and the list would then be empty.
            var names = Restorable(p, p.Cars[UnityEngine.Mathf.Clamp(slot, 0, p.Cars.Count - 1)], lube).Select(x => Of(x).Name).ToList();
            Progress.Op("set.restore", D(("slot", slot), ("lube", lube)),
                () => RestoreOffline(p, slot, lube),
                r =>
                {
                    if (r.Ok) { GameEffects.Upgrade(0); foreach (var n in names) DriftCity.Net.ChatBox.System(ItemCatalog.Text("10882", "%s has been restored.", n)); DriftCity.UI.UiPopup.Message(ItemCatalog.Text("10883", "Restoration Successful", new object[0]), null); GameFlow.Instance?.ApplyCarStats(); }
                    InventoryWindow.RefreshIfOpen(); done?.Invoke(r.Ok);
                });
        }

        public static void BuyLube(string lube, Action<bool> done = null)
        {
            var p = PlayerProfile.Current;
            if (p == null) { done?.Invoke(false); return; }
            Progress.Op("set.buyLube", D(("lube", lube)),
                () => BuyLubeOffline(p, lube),
                r => { if (r.Ok) { AudioLibrary.PlaySfx("sfx/SID_ITEM_BUY", 1f); } InventoryWindow.RefreshIfOpen(); done?.Invoke(r.Ok); });
        }

        public static readonly Dictionary<string, int> LubePrice = new Dictionary<string, int> { { AlphaLube, 25000 }, { BetaLube, 35000 } };

        public static Progress.Result BuyLubeOffline(PlayerProfile p, string lube)
        {
            if (!LubePrice.TryGetValue(lube ?? "", out int cost)) return new Progress.Result { Error = "Not sold here." };
            if (p.Mito < cost) return new Progress.Result { Error = "Not enough Mito." };
            p.Mito -= cost; p.Give(lube, 1);
            // Mito carries the change as a negative amount spent.
            return new Progress.Result { Ok = true, Mito = -cost };
        }
    }
}
