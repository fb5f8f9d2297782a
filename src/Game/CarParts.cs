/*
 * Keeps the accessory-option table and works out the parts and options fitted to a car. Each car
 * has two part rows and eight option slots, and flat slot index i maps to stat i / 2 and row i %
 * 2. The option table is read once from itemclient.tdf, and Define can add rows to it later.
 * Points and AssistIds read a car's fitted parts and options and only count an option whose host
 * part is still fitted. Each change goes through a wrapper that hands a pure *Rule method to
 * Progress.Op, then calls Changed so car stats and open screens refresh.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace DriftCity.Game
{
    // The per-row parts everyone else calls.
    //
    // Row 1 lives on OwnedCar.PerfSlots. Row 2 is a second part per stat and lives on
    // OwnedCar.PerfSlots2. Every part calculation must include both rows -- that is why
    // this one class owns them.
    //
    // The 8 accessory slots (OwnedCar.OptSlots) hold option ids, two per stat: one on
    // the row-1 part and one on the row-2 part.
    public static class CarParts
    {
        public const int Slots = 8;

        /// <summary>
        /// The profile the Progress wrappers act on; the *Rule methods take a profile argument
        /// instead, so they can run on any profile.
        /// </summary>
        static PlayerProfile P => PlayerProfile.Current;

        // ----- the static table ----------------------------------------------------
        static Dictionary<string, OptionPartRow> rows;
        /// <summary>
        /// Reading All triggers the lazy load, so callers never see a null table.
        /// </summary>
        public static IReadOnlyDictionary<string, OptionPartRow> All { get { Load(); return rows; } }

        public static OptionPartRow Option(string id)
        {
            // A null or empty id means an empty slot, so it resolves to no row without loading the
            // table.
            if (string.IsNullOrEmpty(id)) return null;
            Load();
            return rows.TryGetValue(id, out var r) ? r : null;
        }

        public static bool IsOption(string id) => Option(id) != null;

        static void Load()
        {
            // Runs once only: the dictionary is created before the read, so a failed or empty read
            // leaves an empty table that is never read again.
            if (rows != null) return;
            // Ids are matched case-insensitively, so "OP1" and "op1" are the same option.
            rows = new Dictionary<string, OptionPartRow>(StringComparer.OrdinalIgnoreCase);
            List<string[]> table = null;
            try { table = MissionTables.Read("itemclient.tdf"); }
            catch (Exception e) { Debug.LogWarning("itemclient.tdf: " + e.Message); }
            // If the read threw, the warning above is logged and the table stays empty.
            if (table == null) return;
            foreach (string[] f in table)
            {
                // Rows shorter than 21 columns are skipped because column 20 (Assist) is read
                // below.
                if (f.Length < 21) continue;
                string kind = (f[0] ?? "").Trim();
                // Only kinds that start with op_ or dock_ become options; the file's other rows
                // are ignored.
                if (!kind.StartsWith("op_") && !kind.StartsWith("dock_")) continue;
                var r = new OptionPartRow
                {
                    Kind = kind,
                    Id = (f[2] ?? "").Trim(),
                    Name = Cell(f[4]),
                    GradeLetter = Cell(f[6]),
                    Level = MissionTables.Int(f, 7, 0),
                    Points = MissionTables.Int(f, 9, 0),
                    Price = MissionTables.Int(f, 12, 0),
                    Sell = (int)MissionTables.Float(f, 13, 0f),
                    Desc = ItemCatalog.Clean(Cell(f[19])),
                    Assist = Cell(f[20]),
                };
                // Stat is worked out from the kind's last letter, not from a column.
                r.Stat = StatOf(kind);
                // Rows with an empty id are dropped, and for a duplicate id the first row read
                // wins.
                if (r.Id.Length > 0 && !rows.ContainsKey(r.Id)) rows[r.Id] = r;
            }
        }

        /// <summary>A row loaded from elsewhere becomes fittable exactly like the ones
        /// the client ships with.</summary>
        public static void Define(OptionPartRow r)
        {
            // Loads first so that a later Load cannot replace this row with a fresh table.
            Load();
            if (r == null || r.Id == null) return;
            // Unlike Load, this overwrites an existing id. A row with a null Kind keeps whatever
            // Stat it already had.
            if (r.Kind != null) r.Stat = StatOf(r.Kind);
            rows[r.Id] = r;
        }

        static string Cell(string s)
        {
            s = (s ?? "").Trim();
            // "n/a" and "0" in a text column both count as blank, so, for example, an Assist of
            // "0" means no assist.
            return s == "n/a" || s == "0" ? "" : s;
        }

        static int StatOf(string kind)
        {
            // An empty kind falls back to 'F', which matches no case and gives -1.
            char letter = kind.Length > 0 ? char.ToUpperInvariant(kind[kind.Length - 1]) : 'F';
            switch (letter)
            {
                case 'S': return 0;
                case 'A': return 1;
                case 'C': return 2;
                case 'B': return 3;
                // -1 means the option is not tied to a stat; FitOptionRule then accepts it on any
                // slot.
                default: return -1;
            }
        }

        // ----- the row <-> index mapping -------------------------------------------
        //
        // Flat index throughout: stat * 2 + row.

        public static int Index(int stat, int row) => stat * 2 + row;

        /// <summary>
        /// Repairs a car's slot arrays in place before they are indexed. A PerfSlots2 or OptSlots
        /// of the wrong length is replaced outright, so any values it held are lost. PerfSlots
        /// itself is left untouched.
        /// </summary>
        static void Normalize(OwnedCar car)
        {
            if (car == null) return;
            if (car.PerfSlots2 == null || car.PerfSlots2.Length != 4)
                car.PerfSlots2 = new[] { -1, -1, -1, -1 };
            if (car.OptSlots == null || car.OptSlots.Length != Slots)
                car.OptSlots = System.Linq.Enumerable.ToArray(
                    System.Linq.Enumerable.Repeat("", Slots));
            // Null entries become "" so that later string checks and Option lookups see an empty
            // slot.
            for (int i = 0; i < Slots; i++) if (car.OptSlots[i] == null) car.OptSlots[i] = "";
        }

        /// <summary>The part fitted on row 0 (car.PerfSlots) or row 1 (car.PerfSlots2).</summary>
        public static int PartUid(OwnedCar car, int stat, int row)
        {
            // Stats outside 0..3 give -1, the same value as an empty slot.
            if (car == null || stat < 0 || stat > 3) return -1;
            Normalize(car);
            // Any row other than 0 reads the second row.
            var arr = row == 0 ? car.PerfSlots : car.PerfSlots2;
            // A missing or too-short PerfSlots reads as empty instead of throwing.
            return arr == null || stat >= arr.Length ? -1 : arr[stat];
        }

        public static PerfPart Part(PlayerProfile p, OwnedCar car, int stat, int row)
        {
            int uid = PartUid(car, stat, row);
            // Looks up the uid by a linear search of the owner's parts; a uid not found there
            // gives null, just like an empty slot.
            return uid < 0 || p == null ? null : p.PerfParts.Find(x => x.Uid == uid);
        }

        /// <summary>The fitted option's id at one of the 8 accessory slots.</summary>
        public static string OptionIn(OwnedCar car, int index)
        {
            // An out-of-range index reads as an empty slot ("") instead of throwing.
            if (car == null || index < 0 || index >= Slots) return "";
            Normalize(car);
            return car.OptSlots[index] ?? "";
        }

        /// <summary>Every uid fitted on row 1 across the garage.</summary>
        public static IEnumerable<int> SecondRowUids(PlayerProfile p)
        {
            // Reads PerfSlots2 as stored, without Normalize, and leaves out empty (-1) slots.
            if (p == null) yield break;
            foreach (var c in p.Cars)
                if (c.PerfSlots2 != null)
                    foreach (int u in c.PerfSlots2)
                        if (u >= 0) yield return u;
        }

        // ----- every calculation must include both rows ----------------------------

        /// <summary>A car's tuning points per stat: the second-row parts plus the fitted
        /// options and their assists.</summary>
        public static int[] Points(PlayerProfile p, OwnedCar car)
        {
            // One total per stat, indexed 0..3 like StatOf.
            var sum = new int[4];
            if (p == null || car == null) return sum;
            Normalize(car);

            for (int s = 0; s < 4; s++)
            {
                var part = Part(p, car, s, 1);
                // A second-row part counts only if its Type matches the slot's stat.
                if (part != null && part.Type == s) sum[s] += PerfRules.Points(part);
            }
            for (int i = 0; i < Slots; i++)
            {
                // Slot i sits on the part at stat i / 2, row i % 2; for example, slot 5 is stat 2,
                // row 1.
                var opt = Option(car.OptSlots[i]);
                if (opt == null) continue;
                int stat = i / 2, row = i % 2;
                var host = Part(p, car, stat, row);
                // An option whose host part is gone gives no points, even though its id stays in
                // the slot.
                if (host == null) continue;

                sum[stat] += opt.Points;
                var a = AssistTable.Get(opt.Assist);
                if (a == null) continue;
                // StatFlat adds its value to the slot's own stat. StatPercent adds a share of the
                // host part's points: 10% of a 47-point host gives 4.7, which rounds to 5.
                if (a.Kind == AssistKind.StatFlat) sum[stat] += Mathf.RoundToInt(a.Value);
                else if (a.Kind == AssistKind.StatPercent)
                    sum[stat] += Mathf.RoundToInt(PerfRules.Points(host) * a.Value / 100f);
                else if (a.Kind >= AssistKind.Boost && a.Kind <= AssistKind.Speed)
                    sum[a.Kind - AssistKind.Boost] += Mathf.RoundToInt(a.Value);
            }
            // With a null profile or car, all four totals are 0.
            return sum;
        }

        /// <summary>AssistTable ids a car's installed options and fitted sets grant.</summary>
        public static IEnumerable<string> AssistIds(PlayerProfile p, OwnedCar car)
        {
            if (p == null || car == null) yield break;
            // Same host rule as Points: an option whose host part is gone grants nothing.
            Normalize(car);
            for (int i = 0; i < Slots; i++)
            {
                var opt = Option(car.OptSlots[i]);
                if (opt == null || string.IsNullOrEmpty(opt.Assist)) continue;
                if (Part(p, car, i / 2, i % 2) == null) continue;   // host part removed
                var a = AssistTable.Get(opt.Assist);
                if (a == null) continue;
                // Stat points are already counted by Points().
                if (a.Kind == AssistKind.StatFlat || a.Kind == AssistKind.StatPercent) continue;
                // The Boost..Speed kinds are points too and are already added by Points, so they
                // are not returned again.
                if (a.Kind >= AssistKind.Boost && a.Kind <= AssistKind.Speed) continue;

                yield return opt.Assist;
            }
            // A set's assists apply only when the car carries a complete set.
            var (setId, complete, parts) = SetParts.CarSet(p, car);
            if (setId == null) yield break;
            if (!complete) yield break;
            foreach (var part in parts)
            {
                var sp = SetParts.Of(part);
                var a = sp == null ? null : AssistTable.Get(sp.Assist);
                // For set parts, only the Boost..Speed kinds are filtered out here; every other
                // kind found in AssistTable is returned. A set part with no entry is skipped.
                if (a != null && (a.Kind < AssistKind.Boost || a.Kind > AssistKind.Speed)) yield return sp.Assist;
            }
        }

        // ----- changes --------------------------------------------------------------
        //
        // Command::Equip/UnEquip on the option slots, Command::EquipSecondPerf/
        // UnEquipSecondPerf on the second part row.
        static Progress.Result Fail(string e) => new Progress.Result { Error = e };

        // The 2nd row is a second perf PART, not an option.
        public static void FitRow2(int carSlot, int uid, System.Action<Progress.Result> done = null) =>
            Progress.Op("parts.fit2",
                new System.Collections.Generic.Dictionary<string, object> { ["slot"] = carSlot, ["uid"] = uid },
                () => FitRow2Rule(P, carSlot, uid),
                (r) => { Changed(); done?.Invoke(r); });

        /// <summary>The rule Command::EquipSecondPerf applies, testable without a server.</summary>
        public static Progress.Result FitRow2Rule(PlayerProfile p, int carSlot, int uid)
        {
            // Validates and changes only the given profile, so it can run without the Progress
            // wrapper.
            if (p == null || carSlot < 0 || carSlot >= p.Cars.Count) return Fail("No such car.");
            var car = p.Cars[carSlot];
            // Checked BEFORE anything local changes.
            string refused = Services.RentalCars.UpgradeRefusal(car);
            if (refused != null) return Fail(refused);
            Normalize(car);
            // Ownership is checked through the profile's part list; a uid the player does not own
            // is refused.
            var part = p.PerfParts.Find(x => x.Uid == uid);
            if (part == null) return Fail(ItemCatalog.Text("10933", "You cannot equip this part."));   // not yours
            if (ItemPeriods.IsExpired(new BagEntry { Kind = BagKind.Part, Part = part }))
                return Fail(ItemCatalog.Text("10454", "This item has already expired."));
            // A part sits in at most one slot at a time.
            if (p.Cars.Any(c => c.PerfSlots != null && c.PerfSlots.Contains(uid)
                             || c.PerfSlots2 != null && c.PerfSlots2.Contains(uid)))
                return Fail("That part is already fitted.");

            // The slot comes from the part's own Type, so the caller cannot pick a row-2 slot for
            // it.
            int old = car.PerfSlots2[part.Type];
            car.PerfSlots2[part.Type] = uid;
            // Replacing a part sends the option fitted on it back to the inventory; the old uid
            // just leaves the slot.
            if (old >= 0) ReturnOption(p, car, Index(part.Type, 1));
            return new Progress.Result { Ok = true };
        }

        public static void UnfitRow2(int carSlot, int stat, System.Action<Progress.Result> done = null) =>
            Progress.Op("parts.unfit2",
                new System.Collections.Generic.Dictionary<string, object> { ["slot"] = carSlot, ["type"] = stat },
                () => UnfitRow2Rule(P, carSlot, stat),
                (r) => { Changed(); done?.Invoke(r); });

        /// <summary>Command::UnEquipSecondPerf: clears only the second row; row-1 remains.</summary>
        public static Progress.Result UnfitRow2Rule(PlayerProfile p, int carSlot, int stat)
        {
            // Unlike fitting, this skips the rental refusal, so a part can still be taken off a
            // car that refuses upgrades.
            if (p == null || carSlot < 0 || carSlot >= p.Cars.Count || stat < 0 || stat > 3)
                return Fail("No such slot.");
            var car = p.Cars[carSlot];
            Normalize(car);
            if (car.PerfSlots2[stat] < 0) return Fail("That slot is empty.");
            car.PerfSlots2[stat] = -1;
            // Taking off the host part also returns the option fitted on it.
            ReturnOption(p, car, Index(stat, 1));
            return new Progress.Result { Ok = true };
        }

        // ----- the 8 accessory slots -------------------------------------------------
        public static void FitOption(int carSlot, int index, string id, System.Action<Progress.Result> done = null) =>
            Progress.Op("opt.fit",
                new System.Collections.Generic.Dictionary<string, object>
                    { ["slot"] = carSlot, ["index"] = index, ["id"] = id },
                () => FitOptionRule(P, carSlot, index, id),
                (r) => { Changed(); done?.Invoke(r); });

        /// <summary>What Command::Equip decides, testable without a server: these are
        /// this client's refusals.</summary>
        public static Progress.Result FitOptionRule(PlayerProfile p, int carSlot, int index, string id)
        {
            // Checks run in a fixed order and the first failure is returned: slot range, rental
            // refusal, known option, owned count, level, stat, host part.
            if (p == null || carSlot < 0 || carSlot >= p.Cars.Count || index < 0 || index >= Slots)
                return Fail("No such slot.");
            var car = p.Cars[carSlot];
            string refused = Services.RentalCars.UpgradeRefusal(car);
            if (refused != null) return Fail(refused);
            Normalize(car);
            var opt = Option(id);
            if (opt == null) return Fail(ItemCatalog.Text("10449", "This item is not equippable."));    // 10449
            if (p.Count(id) <= 0) return Fail("You don't have that.");
            if (opt.Level > p.Level) return Fail(ItemCatalog.Text("10451", "Your level is too low to use this item."));   // 10451
            int stat = index / 2;
            // An option tied to a stat fits only the two slots of that stat; for example, stat 1
            // means slots 2 and 3.
            if (opt.Stat >= 0 && opt.Stat != stat) return Fail(ItemCatalog.Text("10933", "You cannot equip this part."));  // 10933
            if (Part(p, car, stat, index % 2) == null)
                return Fail("Fit a performance part in this slot first.");

            // Any option already in the slot goes back to the inventory before the new one is
            // taken, so the owned count stays balanced.
            ReturnOption(p, car, index);
            // Takes one copy from the inventory; the Count check above made sure there was at
            // least one.
            p.Give(id, -1);
            car.OptSlots[index] = id;
            return new Progress.Result { Ok = true };
        }

        public static void RemoveOption(int carSlot, int index, System.Action<Progress.Result> done = null) =>
            Progress.Op("opt.remove",
                new System.Collections.Generic.Dictionary<string, object> { ["slot"] = carSlot, ["index"] = index },
                () => RemoveOptionRule(P, carSlot, index),
                (r) => { Changed(); done?.Invoke(r); });

        /// <summary>Command::UnEquip for an accessory slot.</summary>
        public static Progress.Result RemoveOptionRule(PlayerProfile p, int carSlot, int index)
        {
            if (p == null || carSlot < 0 || carSlot >= p.Cars.Count || index < 0 || index >= Slots)
                return Fail("No such slot.");
            var car = p.Cars[carSlot];
            Normalize(car);
            // An empty slot is refused, so a Progress result never reports a remove that did
            // nothing.
            if (string.IsNullOrEmpty(car.OptSlots[index])) return Fail("That slot is empty.");
            ReturnOption(p, car, index);
            return new Progress.Result { Ok = true };
        }

        /// <summary>
        /// Puts the slot's option back in the inventory and clears the slot. Does nothing if the
        /// slot is already empty, so callers can use it without checking.
        /// </summary>
        static void ReturnOption(PlayerProfile p, OwnedCar car, int index)
        {
            string id = car.OptSlots[index];
            if (string.IsNullOrEmpty(id)) return;
            p.Give(id, 1);
            car.OptSlots[index] = "";
        }

        /// <summary>Called after a row-1 part changed.</summary>
        public static void Row1Changed(PlayerProfile p, OwnedCar car, int stat)
        {
            // Expects PerfSlots to be set up; Normalize here only repairs the second row and the
            // option slots.
            if (p == null || car == null || stat < 0 || stat > 3) return;
            Normalize(car);
            // Removing a row-0 part clears the option fitted on it too.
            if (car.PerfSlots[stat] < 0) ReturnOption(p, car, Index(stat, 0));
        }

        /// <summary>Fired after any part changes, so open screens can rebuild.</summary>
        public static event Action Changed_;

        /// <summary>
        /// Runs after every wrapped change, whether it succeeded or failed, and before the caller's
        /// done callback.
        /// </summary>
        static void Changed()
        {
            // Reapplies car stats first, so handlers of the event below read updated values.
            GameFlow.Instance?.ApplyCarStats();
            // A handler that throws is logged, so the caller's done callback still runs.
            try { Changed_?.Invoke(); }
            catch (Exception e) { Debug.LogException(e); }
        }
    }
}
