/*
 * Turns the assist parts fitted to a car into one set of combined effect values. AssistTable reads
 * assist_client.tdf once into a case-insensitive table keyed by id, and gives each row a kind
 * number looked up from its key; Define can add or replace rows afterwards. CarAssists.For walks
 * the ids that CarParts.AssistIds returns for a car, fetches each row with AssistTable.Get and
 * passes it to Add. Add switches on the row's kind and sets flags, sums values or overwrites them.
 * Ids that resolve to no row are skipped.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DriftCity.UI;
using UnityEngine;

namespace DriftCity.Game
{
    /// <summary>assist_client.tdf의 부속물 한 행.</summary>
    public sealed class AssistRow
    {
        /// <summary>
        /// Load fills Id, Key, Name and Desc from columns 1 to 4, Value from column 5 and Unit from
        /// column 6.
        /// </summary>
        public string Id, Key, Name, Desc;
        public float Value;
        public string Unit;
        public int Kind;            // 이름뭉치(key)로 정한 분류
    }

    /// <summary>차에 장착된 부속물 효과를 합친 값.</summary>
    public sealed class CarAssists
    {
        /// <summary>
        /// These flags are set true by kinds 1, 2 or 80, 7 and 22; no later row clears them.
        /// </summary>
        public bool TurboStop, TurboStart, Untouchable, DriftBooster;
        /// <summary>
        /// Overwritten, not summed: with several kind 3 rows, the last one added wins.
        /// </summary>
        public float CriticalChance;
        public float MileagePercent, TankPercent;
        public int LowFuelAccel;
        public float BoostTimeAdd, ReverseAccel, HuvDamage, DropPercent, ExpPercent, MitoPercent;
        public float FieldCrashFull, FieldBoostRefill;
        public float BattleCrashBoost, BattleCrashFull, BattleCrashRepair;
        public float BattleSpeedKmh, BattleBoostKmh, BattleComboFill;
        public int HuvHitBoost;
        /// <summary>
        /// CrashLoss and the three Fill values start at 1 and act as multipliers that percentage
        /// rows shift by value/100; SpeedKmh sums plain values.
        /// </summary>
        public float CrashLoss = 1f, SpeedKmh, FieldFill = 1f, BattleFill = 1f, ChaseFill = 1f;
        /// <summary>
        /// Four counters summed from kinds 9, 10, 11 and 12 in that order, each value rounded to a
        /// whole number.
        /// </summary>
        public readonly int[] Points = new int[4];
        /// <summary>
        /// Holds every non-null row passed to Add, including rows whose kind matches no case.
        /// </summary>
        public readonly List<AssistRow> Rows = new List<AssistRow>();
        public bool Any { get { return Rows.Count > 0; } }

        public void Add(AssistRow r)
        {
            // A null row, which AssistTable.Get returns for a blank or unknown id, changes
            // nothing.
            if (r == null) return;
            Rows.Add(r);
            // v feeds plain sums and p feeds multipliers; a Value of 25 gives p = 0.25.
            float v = r.Value, p = r.Value / 100f;
            // Kinds missing from the switch, such as 0 for an unknown key, are recorded in Rows
            // but change no field. Cases 3, 23, 25, 26, 28 and 30 assign instead of adding, so the
            // row added last decides.
            switch (r.Kind)
            {
                case 1: TurboStop = true; break;
                case 2: case 80: TurboStart = true; break;
                case 3: CriticalChance = v; break;
                case 4: MileagePercent += v; break;
                case 5: TankPercent += v; break;
                case 6: LowFuelAccel += Mathf.RoundToInt(v); break;
                case 7: Untouchable = true; break;
                case 9: Points[0] += Mathf.RoundToInt(v); break;
                case 10: Points[1] += Mathf.RoundToInt(v); break;
                case 11: Points[2] += Mathf.RoundToInt(v); break;
                case 12: Points[3] += Mathf.RoundToInt(v); break;
                case 13: case 81: DropPercent += v; break;
                case 14: case 16: SpeedKmh += v; break;
                // Each of these rows lowers CrashLoss by its percentage: from 1, values 30 and 50
                // give 1 - 0.3 - 0.5 = 0.2.
                case 15: case 39: CrashLoss -= p; break;
                case 17: ExpPercent += v; break;
                case 18: case 40: BoostTimeAdd += v; break;
                case 19: ReverseAccel += p; break;
                case 20: case 47: HuvDamage += p; break;
                case 22: DriftBooster = true; break;
                case 23: BattleCrashBoost = v; break;
                case 24: case 34: BattleFill += p; break;
                case 25: BattleCrashFull = v; break;
                case 26: BattleCrashRepair = v; break;
                case 28: FieldCrashFull = v; break;
                case 29: FieldFill += p; break;
                case 30: FieldBoostRefill = v; break;
                case 33: BattleFill += p; FieldFill += p; break;
                case 41: BattleSpeedKmh += v; BattleBoostKmh += v; break;
                case 54: BattleComboFill += v; break;
                case 55: BattleBoostKmh += v; break;
                case 66: HuvHitBoost += Mathf.RoundToInt(v); break;
                case 72: ChaseFill += p; break;
                case 79: BattleSpeedKmh += v; break;
                case 82: MitoPercent += v; break;
                case 83: ExpPercent += v; MitoPercent += v; break;
            }
            // Clamped after every row so CrashLoss never goes below 0: 1 - 0.7 = 0.3, then 0.3 -
            // 0.5 would be -0.2 and becomes 0.
            CrashLoss = Mathf.Max(0f, CrashLoss);
        }

        /// <summary>차에 장착된 부속물 id로 효과를 모은다.</summary>
        public static CarAssists For(PlayerProfile p, OwnedCar car)
        {
            // A missing profile or car yields the default set, with Any false and multipliers at
            // 1.
            var r = new CarAssists();
            if (p == null || car == null) return r;
            foreach (string id in CarParts.AssistIds(p, car)) r.Add(AssistTable.Get(id));
            return r;
        }

        /// <summary>
        /// Recomputed on every read; with no current profile, pc?.Car is null and For returns the
        /// default set.
        /// </summary>
        public static CarAssists Current { get { var pc = PlayerProfile.Current; return For(pc, pc?.Car); } }
    }

    /// <summary>assist_client.tdf를 한 번만 읽는다. 분류는 표의 이름뭉치(key)로 정한다.</summary>
    public static class AssistTable
    {
        /// <summary>
        /// Null until the first Load; after that it stays non-null, even if reading the file
        /// failed.
        /// </summary>
        private static Dictionary<string, AssistRow> rows;

        /// <summary>
        /// Trims the key and matches it without regard to case, so " BA_CS " and "ba_cs" both give
        /// 39; null or unlisted keys give 0.
        /// </summary>
        public static int KindOf(string key)
        {
            return key != null && Kinds.TryGetValue(key.Trim(), out var kind) ? kind : 0;
        }
        // 이름뭉치(key) → 분류 번호. 없는 key는 0이다.
        private static readonly Dictionary<string, int> Kinds = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase)
        {
            ["stop"] = 1, ["qstart"] = 2, ["criticalcrash"] = 3, ["saving"] = 4, ["gage"] = 5,
            ["endurance"] = 6, ["untouchable"] = 7, ["partycrashup"] = 8, ["bonusspeed"] = 9,
            ["bonusaccel"] = 10, ["bonuscrash"] = 11, ["bonusboost"] = 12, ["chance"] = 13,
            ["speedup"] = 14, ["crashsaving"] = 15, ["partyspeedup"] = 16, ["exp"] = 17,
            ["overturbo"] = 18, ["bonusreal"] = 19, ["bonusdamage"] = 20, ["bonustime"] = 21,
            ["driftbooster"] = 22, ["battle_c_b"] = 23, ["battle_b_r"] = 24, ["battle_c_fb"] = 25,
            ["battle_c_fr"] = 26, ["field_h_d"] = 27, ["field_c_fb"] = 28, ["field_b_r"] = 29,
            ["field_b_fr"] = 30,
            ["docking_b"] = 31, ["docking_p"] = 32, ["booter_b_r"] = 33, ["bbattle_b_r"] = 34,
            ["BA_CS"] = 39, ["BA_BC"] = 40, ["BA_MS"] = 41, ["CH_DA"] = 47, ["BA_NS"] = 79,
            ["BA_CA"] = 53, ["BA_CB"] = 54, ["BA_BM"] = 55, ["CH_AD"] = 65, ["CH_AB"] = 66,
            ["CH_CC"] = 69, ["CH_BT"] = 72,
            ["CH_SD"] = 75, ["AL_QS"] = 80, ["pluschance"] = 81, ["mito"] = 82, ["expmito"] = 83,
        };

        /// <summary>
        /// Forces the load, so callers get the dictionary, which may be empty.
        /// </summary>
        public static IReadOnlyDictionary<string, AssistRow> All { get { Load(); return rows; } }

        public static AssistRow Get(string id)
        {
            // Blank, "n/a" and "0" mean no assist and return null without loading the table.
            if (string.IsNullOrEmpty(id) || id == "n/a" || id == "0") return null;
            Load();
            // The lookup trims the id and ignores case, the same way Load stored it.
            return rows.TryGetValue(id.Trim(), out var r) ? r : null;
        }

        /// <summary>표에 없는 id를 직접 등록한다.</summary>
        public static void Define(AssistRow r)
        {
            // Loading first puts the table rows in place, so a defined row with the same id
            // replaces the table row instead of being overwritten by a later load; it also creates
            // the dictionary before it is written to.
            Load();
            if (r == null || r.Id == null) return;
            // A row given without a kind gets one from its key, the same way loaded rows do.
            if (r.Kind == 0) r.Kind = KindOf(r.Key);
            rows[r.Id] = r;
        }

        private static void Load()
        {
            // The read runs only once; later calls return here.
            if (rows != null) return;
            // Created before the read so that a failed or empty read still leaves an empty table
            // and is not retried.
            rows = new Dictionary<string, AssistRow>(StringComparer.OrdinalIgnoreCase);
            List<string[]> all = null;
            try { all = MissionTables.Read("assist_client.tdf"); }
            catch (Exception e) { Debug.LogWarning("assist_client.tdf: " + e.Message); }
            // A read failure was logged as a warning above, and the table stays empty.
            if (all == null) return;
            foreach (string[] f in all)
            {
                // [0]회차 id key name desc value unit
                if (f.Length < 7) continue;
                string id = (f[1] ?? "").Trim();
                // Rows without an id are skipped, and for duplicate ids the first line in the file
                // wins.
                if (id.Length == 0 || rows.ContainsKey(id)) continue;
                var r = new AssistRow { Id = id, Key = (f[2] ?? "").Trim(), Name = (f[3] ?? "").Trim(), Desc = (f[4] ?? "").Trim(),
                    Value = MissionTables.Float(f, 5), Unit = (f[6] ?? "").Trim() };
                r.Kind = KindOf(r.Key);
                rows[id] = r;
            }
        }
    }
}
