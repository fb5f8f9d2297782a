/*
 * Supplies the apprentice tutorial's data and rules. Script lines come from a mission table.
 * Lap-grade limits have defaults that the localized global content table can override. Reward cars
 * are drawn from the vehicle list. A lap time maps to a grade from 0 to 3, and the grade picks a
 * reaction script row and decides which price bands of reward car stay locked. Claim sends the
 * reward request through Progress.Reward with ClaimOffline as the local fallback, which checks the
 * same rules before adding the car and clearing the apprentice flag. The three static caches are
 * built on first access and rebuilt only after ResetCache.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DriftCity.Core;
using DriftCity.Net;
using UnityEngine;

namespace DriftCity.Game
{
    /// <summary>
    /// The apprentice's mission and its reward: the script rows from apprentice_client.tdf, the lap
    /// grades and the reward cars.
    /// </summary>
    public static class Apprentice
    {
        /// <summary>
        /// Row indices into the apprentice script table as read by Script; GradeScript chooses
        /// among rows 9, 10 and 11.
        /// </summary>
        public const int Intro = 0;
        public const int Jason = 1;
        public const int Lesson = 2;
        public const int DriftFailed = 3;
        public const int DriftPassed = 4;
        public const int BoosterLesson = 5;
        public const int BoosterPassed = 6;
        public const int BoosterFailed = 7;
        public const int Retry = 8;
        public const int Excellent = 9;
        public const int Impressive = 10;
        public const int Training = 11;
        public const int Erina = 12;

        public const int FullCourse = 8;
        /// <summary>
        /// 1000 is above the 999 cutoff used by Record and ClaimOffline, so a skipped lap shows no
        /// record, takes grade 3 and never sets ApprenticeBest.
        /// </summary>
        public const float SkippedSeconds = 1000f;

        public const float DriftSeconds = 0.5001f;
        public const float BoosterGauge = 0.97f;
        public const float Gate1Limit = 12f;
        public const float Gate2Limit = 22f;
        public const float Gate1Restart = 14f;
        public const float Gate2Restart = 24f;

        /// <summary>
        /// A beat after a reaction, before the call.
        /// </summary>
        public const float AfterDialog = 0.6f;

        public const string City = "moonpalace";

        public static string Script(int row)
        {
            // Column 0 of each table line becomes one script row in file order, and the list is
            // cached after the first call.
            if (scripts == null)
            {
                scripts = new List<string>();
                foreach (var line in MissionTables.Read("apprentice_client.tdf"))
                    scripts.Add(MissionTables.Str(line, 0));
            }
            // Any row outside the loaded range, including every row when the table is empty,
            // yields an empty string.
            return row >= 0 && row < scripts.Count ? scripts[row] : "";
        }
        /// <summary>
        /// Script(0) is called only to force the lazy load before the count is read.
        /// </summary>
        public static int ScriptCount { get { Script(0); return scripts.Count; } }
        static List<string> scripts;

        /// <summary>Lap-time limits for the first three grades.</summary>
        public static float[] GradeSeconds
        {
            get
            {
                if (grades != null) return grades;
                // Defaults are filled in first, so a missing key or a value that is unparsable or
                // not positive keeps that slot's default. The array is cached even after an
                // exception, so loading is not retried until ResetCache.
                grades = new[] { 130f, 135f, 140f };
                try
                {
                    var files = DriftCityData.Files;
                    if (files != null && files.Exists(@"localize\globalcontent.xlt"))
                    {
                        var t = XltTable.Parse(files.Read(@"localize\globalcontent.xlt"), 2);
                        string[] keys = { "ApprenticeLapResultGood", "ApprenticeLapResultNormal", "ApprenticeLapResultNotBad" };
                        foreach (var row in t.Rows)
                        {
                            // A key's position in keys is its grade slot, so
                            // ApprenticeLapResultNormal overrides grades[1].
                            int g = Array.IndexOf(keys, t.Get(row, "Key", ""));
                            if (g >= 0 && float.TryParse(t.Get(row, "Value_US", ""), out float v) && v > 0f) grades[g] = v;
                        }
                    }
                }
                catch (Exception e) { Debug.LogWarning("apprentice grades: " + e.Message); }
                return grades;
            }
        }
        static float[] grades;

        /// <summary>0, best first.</summary>
        public static int Grade(float seconds)
        {
            // Limits are exclusive and assumed ascending. With the defaults, 134.9 seconds gives
            // grade 1, 135 gives 2 and 140 gives 3.
            float[] g = GradeSeconds;
            if (seconds < g[0]) return 0;     // A+
            if (seconds < g[1]) return 1;     // A
            if (seconds < g[2]) return 2;     // C-
            return 3;                         // C--
        }

        /// <summary>
        /// Grade 0 maps to Excellent, grades 1 and 2 to Impressive, and 3 or above to Training.
        /// </summary>
        public static int GradeScript(int grade) =>
            grade <= 0 ? Excellent : grade < 3 ? Impressive : Training;

        /// <summary>The car is a choice between these, not the lot's random draw.</summary>
        public static List<(VehicleInfo Car, int Sellable)> RewardCars
        {
            get
            {
                // A list left partial by an exception is cached as it stands.
                if (rewardCars != null) return rewardCars;
                rewardCars = new List<(VehicleInfo, int)>();
                try
                {
                    // Loading the game tables first ensures PlayerCars is filled before rows are
                    // matched against it.
                    GameTables.Load();
                    var vl = XltTable.Parse(DriftCityData.Files.Read(@"init\vehiclelist.xlt"), 3);
                    foreach (var row in vl.Rows)
                    {
                        // Only supported PlayerCar rows priced at 10000 or more qualify. Each is
                        // matched to a loaded player car by Index, and duplicate indices are
                        // dropped.
                        if (vl.Get(row, "Desc") != "PlayerCar" || vl.Get(row, "Support") != "1") continue;
                        int sellable = vl.GetInt(row, "Sellable");
                        if (sellable < 10000) continue;
                        var car = GameTables.PlayerCars.FirstOrDefault(v => v.Index == vl.GetInt(row, "Index"));
                        if (car != null && rewardCars.All(x => x.Car.Index != car.Index)) rewardCars.Add((car, sellable));
                    }
                    // Cheapest first, so the cars most often locked by LockText come first.
                    rewardCars.Sort((a, b) => a.Sellable.CompareTo(b.Sellable));
                }
                catch (Exception e) { Debug.LogWarning("apprentice reward cars: " + e.Message); }
                return rewardCars;
            }
        }
        static List<(VehicleInfo Car, int Sellable)> rewardCars;

        /// <summary>Null when the grade allows the car.</summary>
        public static string LockText(int grade, int sellable)
        {
            // Each worse grade locks one more price band: grade 1 locks cars under 20000, grade 2
            // under 30000 and grade 3 under 40000. For example, grade 2 with a price of 25000
            // fails the first test and matches the second, giving key 11300.
            string key = grade >= 1 && sellable < 20000 ? "11299"
                : grade >= 2 && sellable < 30000 ? "11300"
                : grade >= 3 && sellable < 40000 ? "11301" : null;
            if (key == null) return null;
            string baseText = GameTables.Text("11298");          // "This vehicle can be registered at %s"
            string level = GameTables.Text(key);
            // When the base text has no %s placeholder, the level text is placed on its own line
            // above it.
            return baseText.Contains("%s") ? baseText.Replace("%s", level) : level + "\n" + baseText;
        }

        /// <summary>
        /// The 10000 floor matches RewardCars, so a car outside that list is refused even at grade
        /// 0.
        /// </summary>
        public static bool Allowed(int grade, int sellable) => sellable >= 10000 && LockText(grade, sellable) == null;

        /// <summary>The first track of type 3 in the lesson's city.</summary>
        public static RaceTrack Track =>
            RaceMission.TracksFor(City).FirstOrDefault(t => t.CityType == 3);

        /// <summary>
        /// True until the tutorial reward is claimed.
        /// </summary>
        public static bool IsApprentice(PlayerProfile p) => p != null && p.Apprentice;

        /// <summary>
        /// The apprentice is still driving his first car.
        /// </summary>
        public static bool OnTutorialCar(PlayerProfile p) =>
            IsApprentice(p) && p.Cars != null && p.Cars.Count > 0 && p.CurrentCar == 0;

        /// <summary>
        /// Whether a lot area turns this car away. Battle stays open.
        /// </summary>
        public static bool Refuses(PlayerProfile p, ParkingLotStage.Area area)
        {
            // None and Battle never refuse; every other area refuses while the driver is on the
            // tutorial car.
            switch (area)
            {
                case ParkingLotStage.Area.None: case ParkingLotStage.Area.Battle:
                    return false;
                default:
                    return OnTutorialCar(p);
            }
        }

        /// <summary>The refusal line (11285).</summary>
        public static string RefusalText => GameTables.Text("11285");

        /// <summary>
        /// Where the tutorial car is placed for a step. Null when he isn't on the tutorial car at all.
        /// </summary>
        public static (Vector2 pos, float y, float angle)? ArrivalSpot(PlayerProfile p, int step)
        {
            if (!OnTutorialCar(p)) return null;
            // Steps 3 and 7 put the car at (75, 45) facing Atan2(12, 27), about 0.418 radians;
            // every other step uses the start spot.
            if (step == 3 || step == 7)
                return (new Vector2(75f, 45f), 0f, Mathf.Atan2(Gate1Limit, 27f));
            return (new Vector2(0.5f, -0.8f), 2.5f, 0.5183628f);
        }

        /// <summary>The grade's time, or the skipped one's marker, for the Personality sheet.</summary>
        public static string Record(float seconds) =>
            seconds > 999f ? "" : GameTables.Text("11321") + " " + $"{Mathf.FloorToInt(seconds) / 60}:{Mathf.FloorToInt(seconds) % 60:00}";

        /// <summary>Claims the reward car, falling back to ClaimOffline.</summary>
        public static void Claim(float seconds, VehicleInfo car, int sellable, int color, Action<Progress.Result> done)
        {
            // Seconds is sent as a double alongside the car's index and the chosen color.
            var p = new Dictionary<string, object> { ["seconds"] = (double)seconds, ["vehicleIndex"] = car.Index, ["color"] = color };
            // The fallback reads PlayerProfile.Current only when it actually runs.
            Progress.Reward("apprentice", p, () => ClaimOffline(PlayerProfile.Current, seconds, car.Index, sellable, color), done);
        }

        public static Progress.Result ClaimOffline(PlayerProfile p, float seconds, int vehicleIndex, int sellable, int color)
        {
            if (p == null) return new Progress.Result { Error = "no driver" };
            if (!p.Apprentice) return new Progress.Result { Error = "You have already received the tutorial reward." };
            // A skipped time of 999 seconds or more takes the worst grade, so only cars priced at
            // 40000 or more pass.
            int grade = seconds >= 999f ? 3 : Grade(seconds);
            if (!Allowed(grade, sellable))
                return new Progress.Result { Error = LockText(grade, sellable) ?? "That car is not a tutorial reward." };
            // Forty cars is the garage limit checked here.
            if (p.Cars.Count >= 40) return new Progress.Result { Error = "garage full" };
            // Color is clamped to the range 0 to 3, and the new car becomes the current one.
            p.Cars.Add(new OwnedCar { VehicleIndex = vehicleIndex, Color = Mathf.Clamp(color, 0, 3) });
            p.CurrentCar = p.Cars.Count - 1;
            // Clearing the flag ends IsApprentice, so a second claim fails and lot areas stop
            // refusing.
            p.Apprentice = false;
            // The best time is recorded only for a real lap, and only when none is set or the new
            // time is faster.
            if (seconds < 999f && (p.ApprenticeBest <= 0f || seconds < p.ApprenticeBest)) p.ApprenticeBest = seconds;
            return new Progress.Result { Ok = true };
        }

        public static void ReportStart()
        {
            // The start is reported only during an online session, with no callback.
            if (!OnlineSession.Active) return;
            OnlineSession.Instance.Net.Request("reward", new Dictionary<string, object> { ["kind"] = "apprentice", ["data"] = new Dictionary<string, object> { ["start"] = true } }, null);
        }

        /// <summary>Drops the cached tables.</summary>
        public static void ResetCache() { scripts = null; grades = null; rewardCars = null; }
    }
}
