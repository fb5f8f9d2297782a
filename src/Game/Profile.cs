/*
 * Keeps the player's saved state and changes it for rewards and shop actions. The serializable
 * classes OwnedCar, InventoryItem, StackItem, PerfPart and QuestProgress make up PlayerProfile,
 * which is written to and read from a JSON file per save slot through Unity's JsonUtility. Load,
 * and Peek for other slots, try the main file first and then its .bak copy, and pass every result
 * through Normalize. Save writes to a temporary file and swaps it in, so the previous save becomes
 * the backup. Progress works on PlayerProfile.Current: offline it applies a change locally and
 * saves, and online it sends a request and applies the driver the server returns.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace DriftCity.Game
{
    /// <summary>One car the player owns.</summary>
    [Serializable]
    public sealed class OwnedCar
    {
        /// <summary>
        /// Index of the vehicle type; BuyCar uses it to refuse a second car of the same type.
        /// </summary>
        public int VehicleIndex;
        public int Color;
        public int Grade;
        /// <summary>
        /// Running total of Mito paid into this car: BuyCar sets it to the price, and Upgrade and
        /// BuyPart add their costs to it.
        /// </summary>
        public long Spent;
        public int RentKind;
        public long RentUntil;
        public int RentItem;
        public string RentName;
        /// <summary>
        /// Field initializers here and below supply the values when a new car is made in code.
        /// </summary>
        public int BodyVariant = 1;
        /// <summary>
        /// Paint stores the painted item id here and also adds one of that item to the inventory.
        /// </summary>
        public int PaintItem = -1;             // paint item id, -1 = none
        /// <summary>
        /// Ids of the visual parts bought for this car; FitPart refuses any part id that is not in
        /// this list.
        /// </summary>
        public List<int> Parts = new List<int>();
        public List<int> GiftParts = new List<int>();
        public List<int> TimedParts = new List<int>();
        public List<long> TimedUntil = new List<long>();
        // Fitted game Part id per visual slot, -1 = stock.
        public int Aero = -1, Hood = -1, Wing = -1, Wheels = -1, Booster = -1, Neon = -1, Plate = -1, Duct = -1, Roof = -1, Tint = -1, Decal = -1, Horn = -1;
        public int[] AeroPoints = { 0, 0, 0, 0 };
        /// <summary>
        /// Each slot holds a PerfPart.Uid from PlayerProfile.PerfParts, or -1; Normalize resizes
        /// this array to four entries and clears any uid that no longer matches a part.
        /// </summary>
        public int[] PerfSlots = { -1, -1, -1, -1 };   // fitted PerfPart uid per slot, -1 = empty
        public int[] PerfSlots2 = { -1, -1, -1, -1 };
        public int Engine = -1;
        public string[] OptSlots = { "", "", "", "", "", "", "", "" };

        /// <summary>
        /// Reads the part id fitted in a visual slot; -1 means stock. Any slot without a case of
        /// its own reads Engine.
        /// </summary>
        public int Fitted(PartSlot slot)
        {
            // Layout is two cases per line, each returning the field with the same name as the
            // slot.
            switch (slot)
            {
                case PartSlot.Aero: return Aero;         case PartSlot.Hood: return Hood;
                case PartSlot.Wing: return Wing;         case PartSlot.Wheels: return Wheels;
                case PartSlot.Booster: return Booster;   case PartSlot.Neon: return Neon;
                case PartSlot.Plate: return Plate;                   case PartSlot.Duct: return Duct;
                case PartSlot.Roof: return Roof;                     case PartSlot.Tint: return Tint;
                case PartSlot.Decal: return Decal;                 case PartSlot.Horn: return Horn;
                // Catch-all: any other PartSlot value maps to Engine.
                default: return Engine;
            }
        }

        /// <summary>
        /// Counterpart of Fitted: it writes the same field that Fitted reads, and any slot without
        /// a case writes Engine. Pass -1 to go back to stock.
        /// </summary>
        public void Fit(PartSlot slot, int item)
        {
            switch (slot)
            {
                case PartSlot.Aero:     Aero = item;     break; case PartSlot.Hood: Hood = item; break;
                case PartSlot.Wing:     Wing = item;     break; case PartSlot.Wheels: Wheels = item; break;
                case PartSlot.Booster:  Booster = item;  break; case PartSlot.Neon: Neon = item; break;
                case PartSlot.Plate:    Plate = item;    break; case PartSlot.Duct: Duct = item; break;
                case PartSlot.Roof:     Roof = item;             break; case PartSlot.Tint: Tint = item; break;
                case PartSlot.Decal: Decal = item; break; case PartSlot.Horn: Horn = item; break;
                default: Engine = item; break;
            }
        }
    }

    [Serializable]
    public sealed class InventoryItem
    {
        /// <summary>
        /// Numeric item id; PlayerProfile.AddItem and ItemCount match entries on it.
        /// </summary>
        public int ItemId;
        public int Count;
    }

    [Serializable]
    public sealed class StackItem
    {
        /// <summary>
        /// String id; Give and Count match entries on it, and Normalize drops entries whose id is
        /// null or empty.
        /// </summary>
        public string Id;
        public int Count;
        public long Until;
    }

    [Serializable]
    public sealed class PerfPart
    {
        /// <summary>
        /// Identity the cars' PerfSlots use; new ids come from PlayerProfile.NextPartUid.
        /// </summary>
        public int Uid;
        public int Type;
        public int Grade;
        public int Enhance;
        public string Item;
        public long Until;
    }

    [Serializable]
    public sealed class QuestProgress
    {
        public int QuestId;
        public int Step;
        public int Counter;
    }

    /// <summary>Everything about the player the game remembers between sessions.</summary>
    [Serializable]
    public sealed class PlayerProfile
    {
        /// <summary>
        /// Left null by the field initializers, so it is only set where other code writes it.
        /// </summary>
        public string Created;

        public string Name = "Driver";
        public int Avatar = 1;
        public int Level = 1;
        public long Exp;
        /// <summary>
        /// Starting Mito for a new profile; Normalize raises any negative balance back to 0.
        /// </summary>
        public long Mito = 50000;

        public List<OwnedCar> Cars = new List<OwnedCar>();
        /// <summary>
        /// Index into Cars. The Car property clamps it on every read, and Normalize clamps the
        /// stored value when there is at least one car.
        /// </summary>
        public int CurrentCar;
        public string City = "cras";
        public int Faction;

        public List<int> CompletedQuests = new List<int>();
        public List<QuestProgress> ActiveQuests = new List<QuestProgress>();

        public List<int> StepQuestsDone = new List<int>();
        public QuestProgress StepQuest = new QuestProgress();
        public string StepQuestDay = "";
        /// <summary>
        /// The save format has the field initializers above as its defaults, so a field missing
        /// from an older file keeps the value it has here.
        /// </summary>
        public int StepQuestTries = 0;

        public List<InventoryItem> Inventory = new List<InventoryItem>();
        public List<int> Licences = new List<int>();
        /// <summary>
        /// -1 here means no licence is mounted.
        /// </summary>
        public int MountedLicence = -1;
        public bool Apprentice = false;
        public float ApprenticeBest;
        public int LadderPoints = 1000;

        public List<PerfPart> PerfParts = new List<PerfPart>();
        /// <summary>
        /// Next uid to hand out for a PerfPart. Normalize keeps it above every existing uid.
        /// </summary>
        public int NextPartUid = 1;

        public List<StackItem> Items = new List<StackItem>();
        public List<string> SkillBooks = new List<string>();
        public List<ItemBuff> Buffs = new List<ItemBuff>();
        public EventState Events = new EventState();
        public List<int> WishList = new List<int>();
        public List<int> WishCars = new List<int>();

        public string CustomMark = "";

        /// <summary>
        /// Returns 0 when the id is absent, so callers need no null check.
        /// </summary>
        public int Count(string id) => Items.Find(i => i.Id == id)?.Count ?? 0;
        /// <summary>
        /// Adds count to the stack for id, creating it if missing; a negative count takes items
        /// away. A stack at or below zero is removed, so Items never keeps an empty stack. Example:
        /// Give("x", -1) on a stack of 1 removes the entry.
        /// </summary>
        public void Give(string id, int count = 1)
        {
            var it = Items.Find(i => i.Id == id);
            // The assignment inside Add keeps the new entry in it, so the same object gets the
            // count below.
            if (it == null) Items.Add(it = new StackItem { Id = id });
            it.Count += count;
            if (it.Count <= 0) Items.Remove(it);
        }

        /// <summary>
        /// Same lookup as Count, but over the numeric Inventory list.
        /// </summary>
        public int ItemCount(int itemId) => Inventory.Find(i => i.ItemId == itemId)?.Count ?? 0;

        /// <summary>
        /// Same add-and-prune rule as Give, keyed by item id in Inventory.
        /// </summary>
        public void AddItem(int itemId, int count = 1)
        {
            var it = Inventory.Find(i => i.ItemId == itemId);
            if (it == null) Inventory.Add(it = new InventoryItem { ItemId = itemId });
            it.Count += count;
            if (it.Count <= 0) Inventory.Remove(it);
        }

        // ---------------- totals ----------------
        public int HuvCaught;
        public int BossesCaught;
        public int RacesWon;
        public int RacesEntered;
        public float BestLapSeconds;
        public float DistanceKm;
        public int RacePoints;
        public int RacesCras;
        public int RacesMoon;
        public int RacesKoi;
        public int RacesOros;
        public int MaxEnhance;
        public int PvpRaces;
        public int PvpWins;
        public int TourBest;
        public long CraftExp;
        public long Mileage;
        public long NameChangedAt;
        public bool RecommendDone;
        public int CustomMarkVer;

        /// <summary>
        /// Clamped lookup: with 3 cars and CurrentCar 7 this returns Cars[2]. It is null only when
        /// there are no cars.
        /// </summary>
        public OwnedCar Car => Cars.Count == 0 ? null : Cars[Mathf.Clamp(CurrentCar, 0, Cars.Count - 1)];

        // ===================================================== save file

        public const int Slots = 3;
        /// <summary>
        /// Selected save slot; SavePath, Load, Save and Delete all act on it.
        /// </summary>
        public static int Slot;

        public static PlayerProfile Current { get; set; }
        /// <summary>
        /// Set by Load when a save file existed but could not be read. It stays set even if the
        /// backup then loads, so the next Save still keeps timestamped copies of both files.
        /// </summary>
        public static bool LoadFailed { get; private set; }
        /// <summary>
        /// Not written to JSON, so a profile read from disk always starts with this false. When
        /// true, Save writes nothing.
        /// </summary>
        [NonSerialized]
        public bool OnlineDriver;
        // Tests redirect the save directory; null = the game's own location.
        public static string SaveDirOverride;
        public static string SavePath => SlotPath(Slot);

        /// <summary>
        /// Slot 0 or less maps to the unnumbered file name. Slot 1 maps to "_2" and slot 2 to "_3",
        /// so the file suffix is one higher than the slot number.
        /// </summary>
        public static string SlotPath(int slot) => Path.Combine(
            SaveDirOverride ?? Application.persistentDataPath,
            slot <= 0 ? "driftcity_offline_profile.json" : $"driftcity_offline_profile_{slot + 1}.json");

        /// <summary>
        /// Reads another slot without touching Current or LoadFailed. It tries the main file, then
        /// the .bak copy, and skips any copy that throws or has no car list.
        /// </summary>
        public static PlayerProfile Peek(int slot)
        {
            foreach (var p in new[] { SlotPath(slot), SlotPath(slot) + ".bak" })
                if (File.Exists(p)) try
                    {
                        var d = JsonUtility.FromJson<PlayerProfile>(File.ReadAllText(p));
                        if (d == null || d.Cars == null) continue;
                        d.Normalize();
                        return d;
                    }
                    catch (Exception) { continue; }
            // Null covers both a slot that has never been saved and one where every copy failed to
            // read.
            return null;      // empty — and also when every copy failed to read
        }

        /// <summary>
        /// Deletes both the main file and the backup of a slot. If it is the active slot, the
        /// in-memory profile is dropped too.
        /// </summary>
        public static void DeleteSlot(int slot)
        {
            foreach (var p in new[] { SlotPath(slot), SlotPath(slot) + ".bak" })
                if (File.Exists(p)) File.Delete(p);
            if (slot == Slot) Current = null;
        }

        private static string BackupPath => SavePath + ".bak";

        /// <summary>Null while no driver exists yet.</summary>
        public static PlayerProfile Load()
        {
            // Reset first so the flag only reflects this call.
            LoadFailed = false;
            // A save the game cannot read, and the copy behind it, are both still data
            // someone may want to look at — never overwrite them on Load, only on Save.
            foreach (var path in new[] { SavePath, BackupPath })
                if (File.Exists(path))
                    try
                    {
                        var loaded = JsonUtility.FromJson<PlayerProfile>(File.ReadAllText(path));
                        // A null result or a null car list counts as a failed read, so the loop
                        // falls through to the backup.
                        if (loaded == null || loaded.Cars == null) throw new Exception("empty save");
                        loaded.Normalize();
                        if (path == BackupPath)
                            Debug.LogWarning("profile: main save unreadable, restored from backup");
                        // Sets the shared Current as well as returning it.
                        return Current = loaded;
                    }
                    catch (Exception ex)
                    {
                        Debug.LogWarning($"profile load failed ({Path.GetFileName(path)}): {ex.Message}");
                        LoadFailed = true;
                    }
            // Reached when neither file exists, or when both exist and fail to read; LoadFailed
            // tells the two cases apart.
            return Current = null;
        }

        /// <summary>
        /// Fills in whatever older save files lack and drops entries that cannot be valid, for old
        /// and new saves alike, so nothing has to check for null again.
        /// </summary>
        public void Normalize()
        {
            if (Cars == null) Cars = new List<OwnedCar>();
            if (CompletedQuests == null) CompletedQuests = new List<int>();
            if (ActiveQuests == null) ActiveQuests = new List<QuestProgress>();
            // Null entries are removed here so that code going through the lists need not check
            // each element.
            ActiveQuests.RemoveAll(q => q == null);
            if (StepQuestsDone == null) StepQuestsDone = new List<int>();
            if (StepQuest == null) StepQuest = new QuestProgress();
            if (StepQuestDay == null) StepQuestDay = "";
            if (Inventory == null) Inventory = new List<InventoryItem>();
            if (Licences == null) Licences = new List<int>();
            if (PerfParts == null) PerfParts = new List<PerfPart>();
            // Null parts must go before the car loop below, which reads x.Uid for every part.
            PerfParts.RemoveAll(x => x == null);
            if (Items == null) Items = new List<StackItem>();
            // Same rule Give keeps: no null entries, no blank ids and no stacks at zero or below.
            Items.RemoveAll(x => x == null || string.IsNullOrEmpty(x.Id) || x.Count <= 0);
            if (SkillBooks == null) SkillBooks = new List<string>();
            if (Events == null) Events = new EventState();
            Events.Normalize();
            if (Buffs == null) Buffs = new List<ItemBuff>();
            if (WishList == null) WishList = new List<int>();
            if (WishCars == null) WishCars = new List<int>();
            if (Mileage < 0) Mileage = 0;
            // Removed before the loop, which reads each car's fields.
            Cars.RemoveAll(c => c == null);
            foreach (var c in Cars)
            {
                if (c.Parts == null) c.Parts = new List<int>();
                if (c.GiftParts == null) c.GiftParts = new List<int>();
                // Resizes any PerfSlots array to four entries and keeps the entries that fit.
                // Example: {5, 9} becomes {5, 9, -1, -1}, and a six-entry array keeps its first
                // four.
                if (c.PerfSlots == null || c.PerfSlots.Length != 4)
                {
                    var s = new int[] { -1, -1, -1, -1 };
                    if (c.PerfSlots != null)
                        for (int i = 0; i < Mathf.Min(4, c.PerfSlots.Length); i++) s[i] = c.PerfSlots[i];
                    c.PerfSlots = s;
                }
                // A uid that no longer exists would draw nothing and hold the slot.
                for (int i = 0; i < 4; i++)
                    if (c.PerfSlots[i] >= 0 && !PerfParts.Exists(x => x.Uid == c.PerfSlots[i])) c.PerfSlots[i] = -1;
            }
            if (Cars.Count > 0) CurrentCar = Mathf.Clamp(CurrentCar, 0, Cars.Count - 1);
            if (Mito < 0) Mito = 0;
            // Avatar must be in the range 1 to 8; anything outside resets to 1.
            if (Avatar < 1 || Avatar > 8) Avatar = 1;
            // Recomputes the counter when it is not positive or when some part already has that
            // uid or a higher one. Example: parts with uids 3 and 7 and NextPartUid 5 give 8; with
            // no parts it becomes 1.
            if (NextPartUid <= 0 || PerfParts.Exists(x => x.Uid >= NextPartUid))
                NextPartUid = PerfParts.Count == 0 ? 1 : System.Linq.Enumerable.Max(PerfParts, x => x.Uid) + 1;
        }

        /// <summary>
        /// While an online session is active, the server is told about the change instead and no
        /// file is written.
        /// </summary>
        public void Save()
        {
            if (Net.OnlineSession.Active) { Net.OnlineSession.Instance.PushProfileUpdate(); return; }
            if (OnlineDriver) return;
            // Creates the save folder on a first save.
            Directory.CreateDirectory(Path.GetDirectoryName(SavePath));
            // Before replacing anything, each existing file is copied to a name that ends in a
            // local timestamp, overwriting any copy with the same name.
            if (LoadFailed) // The running profile was built fresh over a file that did not load — keep the original.
                foreach (var original in new[] { SavePath, BackupPath })
                    if (File.Exists(original)) File.Copy(original, original + ".unreadable-" + DateTime.Now.ToString("yyyyMMdd-HHmmss"), true);
            LoadFailed = false;
            // Writing the whole file to a .tmp first means a failed write leaves the current save
            // as it was.
            var tmp = SavePath + ".tmp";
            File.WriteAllText(tmp, JsonUtility.ToJson(this, true));
            if (File.Exists(SavePath))
                // The good previous save becomes the backup Load falls back on.
                File.Replace(tmp, SavePath, BackupPath, true);
            else
                File.Move(tmp, SavePath);
        }

        /// <summary>
        /// Only the main file of the current slot is deleted; the .bak copy is left, unlike
        /// DeleteSlot.
        /// </summary>
        public static void Delete()
        {
            if (Exists) File.Delete(SavePath);
            Current = null;
        }

        // ---------------- progression ----------------

        public static bool Exists => File.Exists(SavePath);

        /// <summary>
        /// Exp needed to go from the current level to the next, 1000 times the level squared: level
        /// 3 needs 9000.
        /// </summary>
        public long ExpToNext => 1000L * Level * Level;

        /// <summary>
        /// Can add several levels in one call. Example: level 1 with 0 Exp gaining 6000 goes to
        /// level 2 with 5000, then to level 3 with 1000, and stops there because 1000 is below
        /// 9000. A negative amount never lowers the level.
        /// </summary>
        public void AddExp(long amount)
        {
            Exp += amount;
            while (Exp >= ExpToNext) { Exp -= ExpToNext; Level++; }
        }
    }

    /// basic reward flow: let the simulation award something or apply a race result, then save.
    public static class Progress
    {
        /// <summary>
        /// Every method here works on the shared Current profile, which must be loaded first.
        /// </summary>
        private static PlayerProfile P => PlayerProfile.Current;

        /// <summary>Race Points for a finishing position.</summary>
        public static int RacePoints(int place)
        {
            // Place 0, which is what Extras uses when no place is given, and any place past third
            // both give 20.
            switch (place)
            {
                case 1: return 100;
                case 2: return 60;
                case 3: return 40;
                default: return 20;
            }
        }

        /// <summary>Grants a reward. Offline the local result gets its bonuses and is saved; in online
        /// mode the award first goes to the server, then the answer feeds the very same
        /// chat/sound path; <paramref name="done"/> is the caller's continuation.</summary>
        public static void Reward(string kind, System.Collections.Generic.Dictionary<string, object> data,
                                  System.Func<Result> offline, System.Action<Result> done)
        {
            // Offline, bonuses go through Extras only after the base award succeeds, and the
            // profile is saved whether or not it did.
            if (!Net.OnlineSession.Active)
            {
                // The caller's delegate applies the base reward to the profile and reports it.
                var r = offline();
                if (r.Ok) r = Extras(kind, data, r);
                P.Save();
                GameFlow.Instance?.RefreshHud();
                LogReward(r);
                done?.Invoke(r);
                return;
            }
            // Online, no bonuses are worked out here. The reward kind and data go to the server,
            // and its reply replaces the local driver and fills the Result.
            Net.OnlineSession.Instance.Net.Request("reward",
                new System.Collections.Generic.Dictionary<string, object>
                { ["kind"] = kind, ["data"] = data ?? new System.Collections.Generic.Dictionary<string, object>() },
                m =>
                {
                    Net.OnlineSession.ApplyDriver(Net.MiniJson.O(m, "driver"));
                    var r = new Result
                    {
                        Ok = Net.MiniJson.B(m, "ok"),
                        Error = Net.MiniJson.S(m, "error"),
                        Exp = (long)Net.MiniJson.N(m, "exp"),
                        Mito = (long)Net.MiniJson.N(m, "mito"),
                        LevelUps = Net.MiniJson.I(m, "levelUps"),
                        Drop = Net.MiniJson.S(m, "drop"),
                    };
                    LogReward(r);
                    done?.Invoke(r);
                });
        }

        /// <summary>
        /// Writes messages only for a successful result: an Exp/Mito line when either is positive,
        /// a drop line with a sound, and a level-up line with an effect.
        /// </summary>
        private static void LogReward(Result r)
        {
            if (!r.Ok) return;
            if (r.Exp > 0 || r.Mito > 0) Net.ChatBox.System($"Exp. {r.Exp:N0}  Mito. {r.Mito:N0}");
            if (!string.IsNullOrEmpty(r.Drop)) { Net.ChatBox.System("Obtained " + Game.EventItems.Name(r.Drop) + "."); GameEffects.GetItem(); }
            if (r.LevelUps > 0) { Net.ChatBox.System("Congratulations! You have leveled up!"); GameEffects.LevelUp(); }
        }

        /// <summary>Per-kind exp/Mito bonuses (licences, items, season events, multipliers) and loot drops.</summary>
        private static Result Extras(string kind, System.Collections.Generic.Dictionary<string, object> data, Result r)
        {
            // Level before the bonus, so LevelUps below counts only the levels the bonus adds.
            int before = P.Level;
            // The exp and Mito bonus percents. Both accumulate across the checks below.
            int expPct = 0, mitoPct = 0;
            if (kind == "chase")
            {
                // Chase and quest set both percents to the same licence bonus. The other bonuses
                // are added on top later.
                expPct = mitoPct = Licences.Bonus(P, "ME_ChasingExpMito", "ME_AllExpMito");
            }
            if (kind == "quest")
            {
                expPct = mitoPct = Licences.Bonus(P, "ME_AllExpMito");
            }
            if (kind == "race")
            {
                // City and place are read from data when present. A missing place counts as 0 and
                // earns the default 20 race points.
                string city = data != null && data.TryGetValue("city", out var c) ? c as string : null;
                int place = data != null && data.TryGetValue("place", out var pl) ? System.Convert.ToInt32(pl) : 0;
                P.RacePoints += RacePoints(place);
                if (city == "cras") P.RacesCras++;
                else if (city == "moonpalace") P.RacesMoon++;
                else if (city == "koinonia") P.RacesKoi++;
                else if (city == "oros") P.RacesOros++;
                // For races the Exp bonus uses the licence effect for that track, while the Mito
                // bonus uses a separate battle effect.
                expPct = Licences.Bonus(P, Licences.TrackEffect(city), "ME_AllExpMito");
                mitoPct = Licences.Bonus(P, "ME_BattlePersonalMito", "ME_AllExpMito");
            }
            expPct += Game.ItemUse.ExpBonus(P, kind);
            mitoPct += Game.ItemUse.MitoBonus(P, kind);
            // The SeasonEvents bonus goes to both Exp and Mito, for chase and race only; the Lotto
            // bonus adds Exp for races only.
            if (kind == "chase" || kind == "race") { expPct += SeasonEvents.XmasBonusPct; mitoPct += SeasonEvents.XmasBonusPct; }
            if (kind == "race") expPct += Lotto.BattleExpBonusPct;
            var t = Multipliers.For(kind);
            expPct += t.Exp; mitoPct += t.Mito;
            // The bonus is a percentage of the base reward, and integer division drops the
            // remainder: 500 Exp at 30% gives 150, and 333 at 10% gives 33.
            long bonusExp = r.Exp * expPct / 100;
            long bonusMito = r.Mito * mitoPct / 100;
            // Bonus Exp goes through AddExp, so it can cause level-ups, and it is also added to
            // the reported Exp.
            if (bonusExp > 0) { P.AddExp(bonusExp); r.Exp += bonusExp; }
            if (bonusMito > 0) { P.Mito += bonusMito; r.Mito += bonusMito; }
            // Combo always gives a drop: 35% of the time the fixed id, otherwise a random entry
            // from ChaseDrops.
            if (kind == "combo")
            {
                r.Drop = UnityEngine.Random.value < 0.35f ? "i_n_00003" : Game.Crafting.ChaseDrops[UnityEngine.Random.Range(0, Game.Crafting.ChaseDrops.Length)];
                P.Give(r.Drop, 1);
            }
            // Chase gives a drop 60% of the time, picked the same way as for combo.
            if (kind == "chase" && UnityEngine.Random.value < 0.6f)
            {
                r.Drop = UnityEngine.Random.value < 0.35f
                    ? "i_n_00003"
                    : Game.Crafting.ChaseDrops[UnityEngine.Random.Range(0, Game.Crafting.ChaseDrops.Length)];
                P.Give(r.Drop, 1);
            }
            // A second copy goes into Items, but Drop still names the item only once.
            if (!string.IsNullOrEmpty(r.Drop) && Game.ItemUse.DoubleDrops(P)) P.Give(r.Drop, 1);
            // Adds to any level-ups the offline delegate already reported.
            r.LevelUps += P.Level - before;
            // Result is a struct, so this copy holds the changes and callers must use the returned
            // value.
            return r;
        }

        /// <summary>Shared shop operation: offline it runs locally and saves; online the server decides.</summary>
        public static void Op(string type, System.Collections.Generic.Dictionary<string, object> body,
                              System.Func<Result> offline, System.Action<Result> done)
        {
            // Offline the profile is saved only when the operation succeeds. The error popup shows
            // after done has run.
            if (!Net.OnlineSession.Active)
            {
                var r = offline();
                if (r.Ok) { P.Save(); GameFlow.Instance?.RefreshHud(); }
                done?.Invoke(r);
                if (!r.Ok && !string.IsNullOrEmpty(r.Error)) UI.UiPopup.Message(r.Error);
                return;
            }
            Net.OnlineSession.Instance.Net.Request(type, body, m =>
            {
                Net.OnlineSession.ApplyDriver(Net.MiniJson.O(m, "driver"));
                var r = new Result { Ok = Net.MiniJson.B(m, "ok"), Error = Net.MiniJson.S(m, "error"),
                                     Exp = (long)Net.MiniJson.N(m, "exp"), Mito = (long)Net.MiniJson.N(m, "mito"), Drop = Net.MiniJson.S(m, "drop") };
                // Online the popup is skipped when the reply sets "failed", and a generic message
                // is used when the server gives no error text.
                if (!r.Ok && !Net.MiniJson.B(m, "failed")) UI.UiPopup.Message(r.Error ?? "The server refused that.");
                done?.Invoke(r);
            });
        }
        /// <summary>
        /// Offline checks run in this order: enough Mito, vehicle not already owned, fewer than 40
        /// cars. The new car becomes the current one.
        /// </summary>
        public static void BuyCar(VehicleInfo car, int price, int color, System.Action<Result> done)
        {
            if (!Net.OnlineSession.Active)
            {
                if (P.Mito < price) { done(new Result { Error = "not enough Mito" }); return; }
                if (P.Cars.Exists(c => c.VehicleIndex == car.Index)) { done(new Result { Error = "already owned" }); return; }
                if (P.Cars.Count >= 40) { done(new Result { Error = "garage full" }); return; }
                P.Mito -= price;
                P.Cars.Add(new OwnedCar { VehicleIndex = car.Index, Color = color, Spent = price });
                P.CurrentCar = P.Cars.Count - 1;
                P.Save();
                done(new Result { Ok = true });
                return;
            }
            Server("shop.buyCar", new System.Collections.Generic.Dictionary<string, object> { ["vehicleIndex"] = car.Index, ["price"] = price, ["reqLevel"] = car.ReqLevel, ["color"] = color }, done);
        }
        /// <summary>
        /// Offline this charges cost and sets the grade given. Level requirements are sent only to
        /// the server.
        /// </summary>
        public static void Upgrade(int slot, int grade, int cost, int reqLevel, System.Action<Result> done)
        {
            if (!Net.OnlineSession.Active)
            {
                var c = P.Cars[slot];
                if (P.Mito < cost) { done(new Result { Error = "not enough Mito" }); return; }
                P.Mito -= cost; c.Grade = grade; c.Spent += cost; P.Save(); done(new Result { Ok = true });
                return;
            }
            Server("shop.upgrade", new System.Collections.Generic.Dictionary<string, object> { ["slot"] = slot, ["grade"] = grade, ["cost"] = cost, ["reqLevel"] = reqLevel }, done);
        }
        /// <summary>
        /// Offline this charges price, records the paint on the car and adds one of the item to the
        /// inventory.
        /// </summary>
        public static void Paint(int slot, int itemId, int price, System.Action<Result> done)
        {
            if (!Net.OnlineSession.Active)
            {
                if (P.Mito < price) { done(new Result { Error = "not enough Mito" }); return; }
                P.Mito -= price; P.Cars[slot].PaintItem = itemId; P.AddItem(itemId, 1); P.Save(); done(new Result { Ok = true });
                return;
            }
            Server("shop.paint", new System.Collections.Generic.Dictionary<string, object> { ["slot"] = slot, ["itemId"] = itemId, ["price"] = price }, done);
        }
        /// <summary>
        /// Offline a bought part is fitted to its slot right away, and buying the same id twice for
        /// one car is refused.
        /// </summary>
        public static void BuyPart(int slot, PartItem part, System.Action<Result> done)
        {
            if (!Net.OnlineSession.Active)
            {
                var c = P.Cars[slot];
                if (c.Parts.Contains(part.Id)) { done(new Result { Error = "already owned" }); return; }
                if (P.Mito < part.Price) { done(new Result { Error = "not enough Mito" }); return; }
                // The part's slot comes from PartItem.Slot, so Fit picks the matching field.
                P.Mito -= part.Price; c.Parts.Add(part.Id); c.Spent += part.Price; c.Fit(part.Slot, part.Id); P.Save();
                done(new Result { Ok = true });
                return;
            }
            // The slot name is sent in lower case, from the enum's ToString.
            Server("shop.buyPart", new System.Collections.Generic.Dictionary<string, object> { ["slot"] = slot, ["item"] = part.Id, ["part"] = part.Slot.ToString().ToLowerInvariant(), ["price"] = part.Price }, done);
        }
        /// <summary>
        /// An item below zero means going back to stock and needs no ownership check.
        /// </summary>
        public static void FitPart(int slot, PartSlot partSlot, int item, System.Action<Result> done)
        {
            if (!Net.OnlineSession.Active)
            {
                var c = P.Cars[slot];
                if (item >= 0 && !c.Parts.Contains(item)) { done(new Result { Error = "you don't own that part" }); return; }
                c.Fit(partSlot, item); P.Save(); done(new Result { Ok = true });
                return;
            }
            Server("shop.fitPart", new System.Collections.Generic.Dictionary<string, object> { ["slot"] = slot, ["part"] = partSlot.ToString().ToLowerInvariant(), ["item"] = item }, done);
        }
        /// <summary>
        /// Offline any slot outside the list, like selling the last car, returns the same last-car
        /// message.
        /// </summary>
        public static void SellCar(int slot, int price, System.Action<Result> done)
        {
            if (!Net.OnlineSession.Active)
            {
                if (P.Cars.Count <= 1 || slot < 0 || slot >= P.Cars.Count) { done(new Result { Error = "you can't sell your last car" }); return; }
                P.Cars.RemoveAt(slot);
                // Keeps CurrentCar on the same car. Example with four cars and current 2: selling
                // 1 moves current to 1, selling 2 resets it to 0, and selling 3 leaves it at 2.
                if (P.CurrentCar == slot) P.CurrentCar = 0; else if (P.CurrentCar > slot) P.CurrentCar--;
                P.Mito += price; P.Save();
                done(new Result { Ok = true, Mito = price });
                return;
            }
            Server("shop.sellCar", new System.Collections.Generic.Dictionary<string, object> { ["slot"] = slot, ["price"] = price }, done);
        }

        /// <summary>Server op: applies the returned driver and shows a popup on failure.</summary>
        private static void Server(string type, System.Collections.Generic.Dictionary<string, object> body, System.Action<Result> done)
        {
            Net.OnlineSession.Instance.Net.Request(type, body, m =>
            {
                Net.OnlineSession.ApplyDriver(Net.MiniJson.O(m, "driver"));
                var r = new Result { Ok = Net.MiniJson.B(m, "ok"), Error = Net.MiniJson.S(m, "error") };
                if (!r.Ok) UI.UiPopup.Message(r.Error ?? "The server refused that.");
                done?.Invoke(r);
            });
        }

        /// <summary>
        /// A value type, copied on every assignment and argument, which is why Reward reassigns r
        /// from Extras.
        /// </summary>
        public struct Result
        {
            /// <summary>
            /// Default false: a Result made only with an Error reads as a failure.
            /// </summary>
            public bool Ok;
            public string Error;
            public long Exp;
            public long Mito;
            /// <summary>
            /// Offline this is the delegate's count plus any levels added by bonus Exp.
            /// </summary>
            public int LevelUps;
            /// <summary>
            /// Id of an item from a drop; null or empty means no drop.
            /// </summary>
            public string Drop;
        }
    }
}
