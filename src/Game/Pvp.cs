using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using DriftCity.Core;
using DriftCity.UI;
using UnityEngine;
using Random = UnityEngine.Random;

namespace DriftCity.Game {
// arena rules + the dialogs' shared controller helpers.
public static class Pvp {
    // room.xlt MapFlag — bits pick the track pool and the traffic density
    public const int MapRandom  = 0x01, MapReverse = 0x02;
    public const int TrafficIdle = 0x04, TrafficNormal = 0x08, TrafficJam = 0x10;
    public const int MapCityAll = 0x20, MapCity1 = 0x40, MapRecommend = 0x800;
    public const int TrafficRandom = 0;                                    // hm, 0 is no bit
    public const int ArenaFree = 5, ArenaRealMatch = 6;
    // per-tab exp multiplier, lobby tab ids and tab text keys (2X..8X, Free, Real Match)
    public static readonly int[] ArenaExp = { 2, 3, 4, 6, 8, 1, 1 };
    public static readonly string[] ArenaTabs = { "ID_PVP_RMLOBBY_CHN_EXP_2X", "ID_PVP_RMLOBBY_CHN_EXP_3X", "ID_PVP_RMLOBBY_CHN_EXP_4X",
        "ID_PVP_RMLOBBY_CHN_EXP_6X", "ID_PVP_RMLOBBY_CHN_EXP_8X", "ID_PVP_RMLOBBY_CHN_EXP_FREE", "ID_PVP_RMLOBBY_CHN_EXP_RM" };
    public static readonly string[] ArenaText = { "11090", "11091", "11092", "11093", "11094", "10307", "10823" };
    // gradewager.xlt: the lane where you stake mito for mito. Grades 1..5
    // (S..D) each have a fixed fee; entering needs ten times that fee.
    public const bool WagerEnabled = true;
    public const bool LapTimeBattle = true;
    /// <summary>
    /// Index 0 is a placeholder, so the grade indexes directly: grade 3 (B) costs 1000 and needs
    /// 10000.
    /// </summary>
    public static readonly int[] WagerFees = { 0, 10000, 5000, 1000, 500, 100 };
    public static readonly string[] WagerLetters = { "", "S", "A", "B", "C", "D" };
    public static int WagerFee(int grade) {
        // An out-of-range grade gives a fee and requirement of 0.
        if (grade < 1 || grade > 5) return 0;
        return WagerFees[grade];
    }
    public static int WagerNeed(int grade) => WagerFee(grade) * 10;

    // ---- Real Match: arena 6, open for the first RealMatchMinutes minutes of
    // every UTC hour divisible by RealMatchEveryHours, unless the server has
    // pushed its own state during the current online session.
    public const int RealMatchMinutes  = 50;
    public const int RealMatchEveryHours = 3;
    // ---- server-pushed Real Match state ----
    static bool serverRmOpen; static double serverRmLeft;   // seconds remaining at the last push
    static float serverRmAt = -1f;                          // when the last push arrived
    // lets Real Match count as open regardless of the clock
    public static bool ForceRealMatch;
    public static bool RealMatchOpen => ForceRealMatch || RealMatchState().open;
    // server state: ms until it closes while open, else ms until it opens.
    internal static void SetRealMatch(bool open, double endsInMs, double startsInMs) {
        // realtimeSinceStartup ignores timeScale, so the countdown keeps real time.
        serverRmAt = UnityEngine.Time.realtimeSinceStartup;
        serverRmOpen = open;
        serverRmLeft = (open ? endsInMs : startsInMs) / 1000.0;
    }
    // the pushed state counted down while the session is up; otherwise the
    // local clock: the lane is up the first 50 minutes of every UTC hour
    // divisible by 3. Returns open and the seconds until it changes.
    public static (bool open, double seconds) RealMatchState() {
        // serverRmAt stays -1 until the first push, so with no push, or with no active online
        // session, the UTC clock decides.
        if (serverRmAt >= 0f && Net.OnlineSession.Active) {
            // Time since the last push is taken off the pushed remainder, floored at zero. A
            // pushed closed state counts down to zero and then still reports closed until the next
            // push.
            double left = Math.Max(0.0, serverRmLeft - (UnityEngine.Time.realtimeSinceStartup - serverRmAt));
            return (serverRmOpen && left > 0.0, left);
        }
        var now = DateTime.UtcNow;
        double sec = now.Minute * 60 + now.Second;
        if (now.Hour % RealMatchEveryHours == 0 && sec < RealMatchMinutes * 60.0)
            return (true, RealMatchMinutes * 60.0 - sec);
        // Closed branch counts to the next hour divisible by three, less the seconds already past
        // this hour: at 04:10 UTC it gives (3 - 1) * 3600 - 600 = 6600 s. At 00:55 it gives 3 *
        // 3600 - 3300 = 7500 s, which runs until 03:00.
        return (false, ((RealMatchEveryHours - now.Hour % RealMatchEveryHours) * 3600.0) - sec);
    }
    // the Real Match car's stats, or a default line when there is no such car
    public static (int accel, int speed, int crash, int boost) RealMatchStats() {
        var mc = RealMatchCar();
        return mc == null ? (149, 155, 84, 149) : (mc.Accel, mc.Speed, mc.Crash, mc.Boost);
    }
    // effects/realmatch/visual.xlt rows: color, decal, decal color, neon
    public struct RealMatchLook { public int Color, Decal, DecalColor, Neon; }
    static List<RealMatchLook> rmLooks;
    public static RealMatchLook RealMatchLookFor(int slot) {
        // The cache is built once. A missing file or a read error leaves it empty, and it is never
        // re-read.
        if (rmLooks == null) {
            rmLooks = new List<RealMatchLook>();
            try {
                var fs = DriftCityData.Files; string f = fs != null && fs.Exists(@"effects\realmatch\visual.xlt") ? @"effects\realmatch\visual.xlt" : null;
                if (f != null)
                    foreach (var line in Cp949.Decode(fs.Read(f)).Split('\n').Skip(1)) {
                        var v = line.Trim().Split('\t');
                        if (v.Length >= 4 && int.TryParse(v[0], out int color))
                            rmLooks.Add(new RealMatchLook {
                                Color = color,
                                Decal = int.TryParse(v[1], out int d) ? d : 0,
                                DecalColor = int.TryParse(v[2], out int dl) ? dl : 0,
                                Neon = int.TryParse(v[3], out int n) ? n : 0 });
                    }
            } catch { }
        }
        // The double modulo maps negative slots into range: with 3 looks, slot -1 picks index 2.
        // An empty table returns default, with every field zero.
        return rmLooks.Count > 0 ? rmLooks[((slot % rmLooks.Count) + rmLooks.Count) % rmLooks.Count]
            : default;
    }
    // the slot's paint from the look table, else one of the factory paints
    public static Color RealMatchPaint(int slot) {
        if (!VehicleColors.TryGet(VehicleColors.Table.Paint, RealMatchLookFor(slot).Color, out Color c))
            c = CarFactory.Paints[Mathf.Abs(slot) % CarFactory.Paints.Length];
        return c;
    }
    public static VehicleInfo RealMatchCar() {
        bool Duel(VehicleInfo c) => (c.CarName ?? "").IndexOf("Duel", StringComparison.OrdinalIgnoreCase) >= 0
                                    || (c.UiName ?? "").IndexOf("Duel", StringComparison.OrdinalIgnoreCase) >= 0;
        // Null names count as empty. The car at index 62 is the fallback, and the result is null
        // when nothing matches.
        return GameTables.PlayerCars?.FirstOrDefault(Duel) ?? GameTables.PlayerCars?.FirstOrDefault(c => c.Index == 62);
    }
    // ---- texty + XLT content shared by the chat menus
    // Chat shortcut set: init/emoticon.xlt shortcut (column 1) -> texture
    // (column 4), keeping only the ch_e_ textures.
    static Dictionary<string, string> emoticons;
    public static string Emoticon(string text) {
        // Only text starting with '/' is looked up, using the trimmed rest as the key.
        if (string.IsNullOrEmpty(text) || text[0] != '/') return null;
        if (emoticons == null) {
            emoticons = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            try {
                foreach (var r in XltTable.Parse(DriftCityData.Files.Read(@"init\emoticon.xlt"), 2).Rows) {
                    if (r.Length < 5) continue;
                    string key = (r[1] ?? "").Trim(), tex = (r[4] ?? "").Trim();
                    // The first row for a shortcut wins. Lookup ignores case.
                    if (key.Length > 0 && tex.StartsWith("ch_e_") && !emoticons.ContainsKey(key))
                        emoticons[key] = tex;
                }
            } catch (Exception ex) { Debug.LogWarning("Drift City: emoticon.xlt: " + ex.Message); }
        }
        return emoticons.TryGetValue(text.Substring(1).Trim(), out string t) ? t : null;
    }
    // init/rewardgroup.xlt rows by GroupId
    public sealed class RewardRow {
        public string Type, Desc, Item;
        public int Count, Period;
        public float Prob;
    }
    static Dictionary<string, List<RewardRow>> rewardGroups;
    public static List<RewardRow> RewardGroup(string id) {
        if (rewardGroups == null) {
            rewardGroups = new Dictionary<string, List<RewardRow>>(StringComparer.OrdinalIgnoreCase);
            try {
                var t = XltTable.Parse(DriftCityData.Files.Read(@"init\rewardgroup.xlt"), 2);
                foreach (var r in t.Rows) {
                    string gid = t.Get(r, "GroupId", "").Trim();
                    if (gid.Length == 0) continue;
                    if (!rewardGroups.TryGetValue(gid, out var rows)) rewardGroups[gid] = rows = new List<RewardRow>();
                    // A probability that fails to parse becomes 0. The invariant culture reads
                    // "0.5" the same in every locale.
                    float.TryParse(t.Get(r, "Probability", ""), NumberStyles.Float, CultureInfo.InvariantCulture, out float prob);
                    rows.Add(new RewardRow {
                        Type = t.Get(r, "Reward_Type", "").Trim(),
                        Desc = t.Get(r, "Reward_Description", "").Trim(),
                        Item = t.Get(r, "ItemId", "").Trim(),
                        Count = t.GetInt(r, "Reward_Count", 1),
                        Period = t.GetInt(r, "Reward_Period", 0),
                        Prob = prob
                    });
                }
            } catch (Exception ex) { Debug.LogWarning("Drift City: rewardgroup.xlt: " + ex.Message); }
        }
        // A known id returns the cached list itself, so changes to it persist. An unknown or null
        // id gets a new empty list each call.
        return rewardGroups.TryGetValue(id ?? "", out var list) ? list : new List<RewardRow>();
    }
    // localize/globalcontent.xlt Key -> Value_US, read lazily; Config reads
    // integer values from it.
    static Dictionary<string, string> content;
    /// <summary>
    /// Integer Random.Range excludes 10, so keys run 10223..10232.
    /// </summary>
    public static string RandomTitle() { return Text("" + (10223 + Random.Range(0, 10))); }
    // localized strings by key
    public static string Text(string key, params object[] args) => MissionText.Get(key, args);
    public static int Config(string key, int fallback) {
        if (content == null) {
            content = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            try {
                var t = XltTable.Parse(DriftCityData.Files.Read(@"localize\globalcontent.xlt"), 2);
                foreach (var r in t.Rows) {
                    string k = t.Get(r, "Key", "");
                    // A later row with the same key overwrites an earlier one. Emoticons instead
                    // keep the first.
                    if (!string.IsNullOrEmpty(k)) content[k] = t.Get(r, "Value_US", "");
                }
            } catch (Exception ex) { Debug.LogWarning("Drift City: globalcontent.xlt: " + ex.Message); }
        }
        // Missing or non-integer values return fallback.
        return content.TryGetValue(key, out string v) && int.TryParse(v, out int n) ? n : fallback;
    }
    // The running build's grade (cars.xlt Grade) — arena eligibility uses it.
    public static int CarGrade() {
        var p = PlayerProfile.Current;
        // A missing car or grade counts as grade 1, and grades below 1 are raised to 1.
        return p?.Car == null ? 1 : Mathf.Max(1, GameTables.Car(p.Car.VehicleIndex)?.Grade ?? 1);
    }
    // grade and racer level bounds per arena from globalcontent.xlt; Real
    // Match additionally needs its window open.
    public static bool ArenaOpen(int arena, int grade, int level) {
        // A closed window rules Real Match out before any bounds are read.
        if (arena == ArenaRealMatch && !RealMatchOpen) return false;
        // Tabs 0..4 build their key from the multiplier, so arena 3 reads "MinBattle6XGrade". The
        // arena must be 0..6, or ArenaExp is indexed out of range.
        string n = arena == ArenaRealMatch ? "RealMatch" : arena == ArenaFree ? "Free" : ArenaExp[arena] + "X";
        // Missing or non-integer config values fall back to grade 1..10 and level 0..1000.
        int gMin = Config("MinBattle" + n + "Grade", 1), gMax = Config("MaxBattle" + n + "Grade", 10);
        int lMin = Config("MinBattle" + n + "Level", 0), lMax = Config("MaxBattle" + n + "Level", 1000);
        return grade >= gMin && grade <= gMax && level >= lMin && level <= lMax;
    }
    // the first arena tab open to the current car grade and racer level,
    // else the free arena.
    public static int FirstOpenArena() {
        int grade = CarGrade(), level = PlayerProfile.Current?.Level ?? 1;
        // Tabs are tried in index order, so the lowest open exp tab wins and Real Match comes
        // last.
        for (int a = 0; a < ArenaTabs.Length; a++) if (ArenaOpen(a, grade, level)) return a;
        return ArenaFree;
    }
    // computer opponents: enabled by config, only in the exp arenas or in
    // practice, and never in wager or crew rooms.
    public static bool AiAllowed(PvpRoom room) =>
        room != null && Config("BattleRoomAI", 1) != 0
        && (room.Arena <= 4 || room.Practice) && room.Wager == 0 && !room.Crew;
    // only tracks whose racing line has more than 20 points take computer joins
    public static bool TrackAllowsAi(RaceTrack t) => t != null && t.Line.Count > 20;
    // the localized track name, else the prettified raw name
    public static string TrackName(RaceTrack t) {
        if (t == null) return "";
        // A lookup that is empty or returns the raw name itself falls back to the prettified name.
        var named = GameTables.Text(t.Name); return !string.IsNullOrEmpty(named) && named != t.Name ? named : RaceMission.Pretty(t.Name);
    }
    /// <summary>
    /// FindTrack compares keys exactly, so the track part must be given lowercased.
    /// </summary>
    public static string TrackKey(RaceTrack t) => t.City + "/" + t.Track.ToLowerInvariant();
    public static RaceTrack FindTrack(string city, string key) =>
        RaceMission.TracksFor(city).FirstOrDefault(t => TrackKey(t) == key);
    // the map pool is the city's CityType 1 tracks, narrowed to the
    // recommended ones when the recommend bit is set, else to those matching
    // the reverse bit; the whole pool when nothing matches
    public static List<RaceTrack> MapList(string city, int mapFlags, int arena) {
        // 0x0800 equals MapRecommend. The recommend bit overrides the reverse bit.
        bool reverse = (mapFlags & MapReverse) != 0, recommend = (mapFlags & 0x0800) != 0;
        var all = RaceMission.TracksFor(city).Where(t => t.CityType == 1).ToList();
        var picked = all.Where(t => recommend ? t.Recommended(arena) : t.Reverse == reverse).ToList();
        // If the city has no CityType 1 tracks, the result is empty.
        return picked.Count > 0 ? picked : all;
    }
    // room.xlt Traffic line
    public static int TrafficCars(int mapFlags) {
        // When several traffic bits are set, Idle wins over Normal and Normal over Jam. With none
        // set (TrafficRandom), one density is drawn at random.
        if ((mapFlags & TrafficIdle) != 0)   return 0;
        if ((mapFlags & TrafficNormal) != 0) return 8;
        if ((mapFlags & TrafficJam) != 0)    return 20;
        return new[] { 0, 8, 20 }[Random.Range(0, 3)];
    }
    // ladder points: +10 for first down to -10 for last, spread linearly over
    // the field; a room of fewer than two racers scores nothing.
    public static int LadderDelta(int place, int field) {
        if (field < 2) return 0;
        if (place <= 0 || place > field) place = field;
        // With field 4, places 1..4 give 10, 3, -3 and -10: 10 * (5 - 2 * place) / 3 is rounded. A
        // place outside 1..field scores as last.
        return Mathf.RoundToInt(10 * (field + 1 - 2 * place) / (float)(field - 1));
    }
    public static bool LadderCounts(PvpRoom room, int field) => room != null && !room.Practice &&
        room.Arena >= 0 && room.Arena <= 4 && field >= 2 && (room.Arena != 4 || field >= Config("LadderCalcNumX8", 12));
    // (exp, mito) rewards by place and level; mito scales with the arena's
    // exp multiplier over two
    public static (long exp, long mito) Reward(int level, int place, int arena) {
        // Level 10 in first place on arena 1 (3X) gives mito 900, scaled to 1350, and exp 6000.
        // Exp is never scaled. The free arena's multiplier of 1 halves mito. Places other than 1
        // and 2, including 0, get the base 60/300.
        var r = (mito: place == 1 ? 400L + 50L * level : place == 2 ? 200L + 25L * level : 60L,
                 exp: place == 1 ? 3000L + 300L * level : place == 2 ? 1200L : 300L);
        return (r.exp, arena >= 0 && arena < ArenaExp.Length ? (long)Math.Round(r.mito * ArenaExp[arena] / 2.0) : r.mito);
    }
    // race result bonus flags: race-bound exp/mito boosters, the golden card
    // exp bonus and the multiplier items' own result flags.
    public const int BonusPcMito = 0x01, BonusPcExp = 0x02,
        BonusGolden = 0x08, BonusExpItem = 0x10, BonusMitoItem = 0x20,
        BonusSanta25 = 0x200, BonusSanta50 = 0x400, BonusAnniversary = 0x800;
    public static int BonusFlags(PlayerProfile p) {
        if (p == null) return 0;
        int flags = 0;
        try {
            // An exception in any lookup keeps the flags already gathered.
            if (ItemUse.ExpBonus(p, "race") > 0) flags |= BonusExpItem;
            if (ItemUse.MitoBonus(p, "race") > 0) flags |= BonusMitoItem;
            if (Lotto.BattleExpBonusPct > 0) flags |= BonusGolden;
            flags |= Multipliers.ResultFlags();
        } catch { }
        return flags;
    }
    // the city-wide tree stage: 0 sapling 1 tree 2 decorated 3 star 4 lit
    public static int TreeStage() {
        try { return Mathf.Clamp(SeasonEvents.XmasCitiesDone, 0, 4); }
        catch { return 0; }
    }
    // ---- opponent construction ----
    static readonly string[] AiNames = { "Rio", "Duke", "Mika", "Jin", "Sora", "Kai", "Nova", "Taro", "Yuna", "Leon",
        "Hana", "Max", "Zed", "Aki", "Rex", "Luna", "Ivan", "Mei", "Toby", "Ken", "Sasha", "Bo", "Remi", "Gus" };
    /// <summary>
    /// Static, so computer ids keep rising across rooms for the whole run.
    /// </summary>
    static int nextAiId = 0x10000;
    // the racers of cars/ai.xlt, with their carset and level — AI
    // matchmaking draws from this roster before any other source
    public static PvpMember NewAi(PvpRoom room, int level) {
        // Name matching is case-sensitive. room must not be null.
        var taken = new HashSet<string>(room.Members.Select(m => m.Name));
        var ais = GameTables.AiDrivers.Where(a => !taken.Contains(a.Name) && GameTables.AiCars(a).Count > 0).ToList();
        if (ais.Count > 0) {
            // matchmade opponents land near the player's own racer level
            int best = ais.Min(a => Mathf.Abs(a.Level - level));
            // The window is max(3, closest gap) levels: a player at level 20 whose nearest driver
            // is level 27 draws from drivers within 7 levels. That driver always qualifies, so
            // near is never empty.
            var near = ais.Where(a => Mathf.Abs(a.Level - level) <= Mathf.Max(3, best)).ToList();
            var a = near[Random.Range(0, near.Count)];
            var set = GameTables.AiCars(a);
            return new PvpMember { Id = nextAiId++, Name = a.Name, Ai = true, Ready = true,
                Car = set[Random.Range(0, set.Count)], Level = Mathf.Clamp(a.Level, 1, 99), Skill = Random.Range(0.82f, 0.97f) };
        }
        var free = AiNames.Where(n => !taken.Contains(n)).ToList();
        string name = free.Count > 0 ? free[Random.Range(0, free.Count)] : $"AI {room.Members.Count + 1}";
        // Cars may be up to 8 levels above the player. With none matching, the first player car is
        // used, or null if there are none.
        var cars = GameTables.PlayerCars.Where(c => c.ReqLevel <= level + 8).ToList();
        var pick = cars.Count > 0 ? cars[Random.Range(0, cars.Count)] : GameTables.PlayerCars.FirstOrDefault();
        return new PvpMember { Id = nextAiId++, Name = name, Ai = true, Ready = true,
            Car = pick, Level = Mathf.Clamp(level + Random.Range(-3, 4), 1, 99), Skill = Random.Range(0.82f, 0.97f) };
    }
    // the helpers shared by the lounge controllers: ordinals, m:ss.mmm times and
    // the node lookups each Nui scene repeats.
    public static string Ordinal(int n) =>
        n == 1 ? "1st" : n == 2 ? "2nd" : n == 3 ? "3rd" : n + "th";
    public static string Time(float seconds) {
        int ms = Mathf.Max(0, Mathf.RoundToInt(seconds * 1000f));
        // 83.4567 s becomes 83457 ms and prints as " 1:23.457". Minutes are space-padded to width
        // 2, and negative times print as zero.
        return $"{ms / 60000,2}:{ms / 1000 % 60:00}.{ms % 1000:000}";
    }
    public static NuiControlView ById(NuiView v, int id) {
        if (!v) return null;
        // Inactive children are searched too, and the first match wins.
        foreach (var node in v.GetComponentsInChildren<NuiControlView>(true)) if (node.Data.Id == id) return node;
        return null;
    }
    public static void Show(NuiControlView c, bool on) { if (c) c.gameObject.SetActive(on); }
    public static void Label(NuiControlView c, string text) {
        if (!c) return;
        // The control is activated before its text is set.
        c.gameObject.SetActive(true);
        c.SetText(text);
    }
    // hides every control that has no IdName but carries a T1 text
    public static void HideUnnamedTexts(NuiView v) {
        if (!v) return;
        foreach (var node in v.GetComponentsInChildren<NuiControlView>(true))
            if (string.IsNullOrEmpty(node.Data.IdName) && node.Data.I("T1") != null)
                node.gameObject.SetActive(false);
    }
}
}
