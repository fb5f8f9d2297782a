using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;
using DriftCity.Net;
using DriftCity.UI;

namespace DriftCity.Game
{
    /// <summary>The car's fuel tank: one level per vehicle, kept in a JSON file
    /// beside the player's save, drained by the distance driven and filled at
    /// the petrol station's charger or with canisters.</summary>
    public static class MittronFuel
    {
        /// <summary>Tank size in litres and kilometres per litre before any
        /// tune-up bonus.</summary>
        public const float DefaultCapacity = 100f;
        public const float KmPerLitre = 5f;

        /// <summary>Top speed the player's car is capped to with an empty tank.</summary>
        public const float EmptyTopSpeedKmh = 150f;

        /// <summary>At or below this share of the tank the fuel counts as low.</summary>
        public const float LowFraction = .2f;

        /// <summary>What a litre costs at the station.</summary>
        public const int PricePerLitre = 10;

        /// <summary>Fuel canisters and the litres each one holds.</summary>
        public static readonly (string id, int litres)[] FuelItems =
        {
            ("i_n_00004", 2), ("i_n_00005", 10), ("i_n_00006", 300),
        };

        /// <summary>When false the tank is neither drained nor reported low.</summary>
        public static bool Enabled = true;

        /// <summary>
        /// Vehicle holds the car's VehicleIndex, with one entry per car.
        /// </summary>
        [Serializable] public sealed class Tank { public int Vehicle; public float Litres; }
        [Serializable] sealed class Store { public List<Tank> Tanks = new List<Tank>(); }

        static Store store;
        static string storePath;

        public static event Action Changed;

        static PlayerProfile P => PlayerProfile.Current;

        /// <summary>One file per online driver in the save directory; otherwise
        /// beside the local profile's save.</summary>
        static string PathFor(PlayerProfile p)
        {
            if (p != null && p.OnlineDriver)
            {
                // Anything but letters, digits, underscore and hyphen becomes an underscore. A
                // null name reads as "driver".
                string name = Regex.Replace(p.Name ?? "driver", "[^A-Za-z0-9_-]", "_");
                return Path.Combine(PlayerProfile.SaveDirOverride ?? Application.persistentDataPath,
                                     "online_" + name + ".fuel.json");
            }
            return PlayerProfile.SavePath + ".fuel.json";
        }

        static Store Current
        {
            get
            {
                string path = PathFor(P);
                // Reloads whenever the path changes, which happens when the current profile
                // becomes a different driver.
                if (store != null && storePath == path) return store;
                storePath = path;
                store = null;
                // A missing, unreadable or malformed file leaves an empty store, so every car
                // starts again with a full tank.
                try { if (File.Exists(path)) store = JsonUtility.FromJson<Store>(File.ReadAllText(path)); }
                catch (Exception e) { Debug.LogWarning("fuel: " + e.Message); }
                if (store == null) store = new Store();
                // Later code assumes the list is never null, even when the JSON lacks it.
                if (store.Tanks == null) store.Tanks = new List<Tank>();
                return store;
            }
        }

        /// <summary>Forget the loaded tank (a login as a different driver follows).</summary>
        public static void Reset() { store = null; storePath = null; }

        public static Tank TankOf(OwnedCar car)
        {
            if (car == null) return null;
            var s = Current;
            var t = s.Tanks.Find(x => x.Vehicle == car.VehicleIndex);
            // A car seen for the first time starts full. The new entry stays in memory only until
            // the next Save.
            if (t == null) s.Tanks.Add(t = new Tank { Vehicle = car.VehicleIndex, Litres = CapacityOf(car) });
            return t;
        }

        /// <summary>The tank's size for the car being driven, grown by its
        /// tune-up's tank percentage.</summary>
        public static float Capacity => CapacityOf(P?.Car);
        /// <summary>Km per litre for the car being driven, grown by its
        /// tune-up's mileage percentage.</summary>
        public static float Mileage => MileageOf(P?.Car);
        /// <summary>
        /// The percentage is applied to the default. Tank +20 gives 100 * 120 / 100 = 120 L, and
        /// the -90 floor keeps at least 10 L.
        /// </summary>
        public static float CapacityOf(OwnedCar car) =>
            DefaultCapacity * (DefaultCapacity + Bonus(car).tank) / DefaultCapacity;
        /// <summary>
        /// Mileage +50 gives 5 * 150 / 100 = 7.5 km/L. The floor keeps at least 0.5, so Consume
        /// never divides by zero.
        /// </summary>
        public static float MileageOf(OwnedCar car) =>
            KmPerLitre * (DefaultCapacity + Bonus(car).mileage) / DefaultCapacity;
        // The tune-up's tank and mileage percentages, floored at -90; none if
        // they can't be read.
        static (float tank, float mileage) Bonus(OwnedCar car)
        {
            if (car == null) return (0f, 0f);
            try
            {
                var a = CarAssists.For(P, car);
                return (Mathf.Max(-90f, a.TankPercent), Mathf.Max(-90f, a.MileagePercent));
            }
            catch (Exception) { return (0f, 0f); }
        }
        /// <summary>
        /// With no car there is no tank, so it reads as full and Room is 0.
        /// </summary>
        public static float Litres => TankOf(P?.Car)?.Litres ?? Capacity;
        /// <summary>
        /// A zero capacity counts as full instead of dividing by zero.
        /// </summary>
        public static float Fraction => Capacity > 0 ? Mathf.Clamp01(Litres / Capacity) : 1f;
        public static bool Empty => Enabled && P?.Car != null && Litres <= 0f;
        /// <summary>
        /// Low means 20% or less, e.g. 20 L of a 100 L tank.
        /// </summary>
        public static bool Low => Enabled && Fraction <= LowFraction;

        /// <summary>What is left until the tank is full, in litres (never minus).</summary>
        public static float Room => Mathf.Max(0f, Capacity - Litres);

        public static void Set(float litres, bool save = true)
        {
            var t = TankOf(P?.Car);
            if (t == null) return;
            // Clamped to 0..Capacity. It saves unless told not to, and raises Changed either way.
            t.Litres = Mathf.Clamp(litres, 0f, Capacity);
            if (save) Save();
            Changed?.Invoke();
        }

        /// <summary>Put litres in, up to the tank's size; returns what fitted.</summary>
        public static float Add(float litres)
        {
            // A negative amount adds nothing. With 90 L in a 100 L tank, Add(30) returns 10.
            float before = Litres;
            Set(before + Mathf.Max(0f, litres));
            return Litres - before;
        }

        /// <summary>Drain the tank by the metres driven.</summary>
        public static void Consume(float metres)
        {
            if (!Enabled || metres <= 0) return;
            var t = TankOf(P?.Car);
            if (t == null || t.Litres <= 0f) return;
            // 1000 m at 5 km/L drains 0.2 L. Neither saves nor raises Changed; the meter saves on
            // its own schedule.
            t.Litres = Mathf.Max(0f, t.Litres - metres / (Mileage * 1000f));
        }

        /// <summary>Where a car's top speed should be capped this frame: only
        /// the player's car with an empty tank is capped.</summary>
        public static float TopSpeedCapKmh(DriftCar car)
        {
            var g = GameFlow.Instance;
            // float.MaxValue means no cap.
            if (!Empty || !car || !g || g.PlayerCar != car) return float.MaxValue;
            return EmptyTopSpeedKmh;
        }

        /// <summary>What a canister adds to the gauge.</summary>
        public static int ItemLitres(string id)
        {
            // Returns 0 for anything that isn't a canister.
            foreach (var (itemId, litres) in FuelItems) if (itemId == id) return litres;
            return 0;
        }

        public static void Save()
        {
            // Nothing is written until a store has been loaded for some path.
            if (store == null || string.IsNullOrEmpty(storePath)) return;
            try { Directory.CreateDirectory(Path.GetDirectoryName(storePath)); File.WriteAllText(storePath, JsonUtility.ToJson(store, true)); }
            catch (Exception e) { Debug.LogWarning("fuel save: " + e.Message); }
        }
    }

    /// <summary>Runs the fuel gauge: drains it with how far the player's car
    /// goes and flashes a warning as it gets low or runs out, saving now and
    /// then so a crash doesn't cost the level.</summary>
    public sealed class MittronFuelMeter : MonoBehaviour
    {
        static MittronFuelMeter instance;
        float saveIn = 15f, lastFraction = -1f;
        DriftCar last;
        Vector3 lastPos;

        /// <summary>
        /// Starts the meter after the first scene loads, and it survives later scene changes.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Boot() => Ensure();

        public static void Ensure()
        {
            if (instance) return;
            var go = new GameObject("Mittron Fuel");
            DontDestroyOnLoad(go);
            instance = go.AddComponent<MittronFuelMeter>();
        }

        void Update()
        {
            var g = GameFlow.Instance;
            var car = g ? g.PlayerCar : null;
            // Outside the city, in a parking lot or without a car, the baseline is dropped. The
            // next frame on the road starts afresh instead of counting the gap.
            if (!car || !g.InCity || g.InParkingLot || !MittronFuel.Enabled ||
                PlayerProfile.Current?.Car == null)
            { last = null; return; }
            var pos = car.transform.position;
            // A new car only records its position and level. Its first move is counted from the
            // next frame.
            if (car != last) { last = car; lastPos = pos; lastFraction = MittronFuel.Fraction; return; }
            // Distances only count when they are plausibly driving: a teleport
            // must not drain the tank at once.
            float d = new Vector2(pos.x - lastPos.x, pos.z - lastPos.z).magnitude;
            lastPos = pos;
            // The position is updated even for a skipped jump, so the next frame measures from the
            // new place. Only x and z count, so climbing and falling burn nothing.
            if (d > 60f) return;
            MittronFuel.Consume(d);
            float f = MittronFuel.Fraction;
            bool dirty = false;
            // Warnings fire only when the level crosses a threshold, not on every frame it stays
            // below.
            if (lastFraction > MittronFuel.LowFraction && f <= MittronFuel.LowFraction)
            { GuideText.Flash(GuideKind.FuelWarning, 3f); dirty = true; }
            if (lastFraction > 0f && f <= 0f)
            { GuideText.Flash(GuideKind.FuelEmpty, 3f); dirty = true; }
            lastFraction = f;
            saveIn -= Time.unscaledDeltaTime;
            // Crossing a threshold saves at once; otherwise the meter saves every 15 s of unscaled
            // time.
            if (dirty || saveIn <= 0f) { saveIn = 15f; MittronFuel.Save(); }
        }

        /// <summary>
        /// Saves on shutdown too.
        /// </summary>
        void OnDestroy() { MittronFuel.Save(); if (instance == this) instance = null; }
    }

    /// <summary>The window that lets the driver fill the tank with canisters
    /// from their own stock.</summary>
    public static class PvpCharger
    {
        public const int Dialog = 960000;

        public static NuiView View { get; private set; }
        public static bool IsOpen => View;
        public static bool Declined;   // closed with "No", so the world stops asking this visit

        static PlayerProfile P => PlayerProfile.Current;

        /// <summary>Offer the window when the tank is low, unless it was
        /// declined this visit.</summary>
        public static bool OfferIfLow()
        {
            if (!MittronFuel.Enabled || Declined || !MittronFuel.Low) return false;
            return Open();
        }

        public static int[] Counts()
        {
            var c = new int[MittronFuel.FuelItems.Length];
            for (int i = 0; i < c.Length; i++) c[i] = P?.Count(MittronFuel.FuelItems[i].id) ?? 0;
            return c;
        }

        static UiManager hooked;

        public static bool Open()
        {
            var ui = UiManager.Instance;
            if (!ui || P == null) return false;
            // With no canister in stock only the warning flashes.
            var have = Counts();
            if (have[0] + have[1] + have[2] < 1) { GuideText.Flash(GuideKind.FuelWarning, 4f); return false; }
            Close();
            View = ui.Open(Dialog);
            if (!View) return false;
            // Handlers are registered once per UiManager.
            if (hooked != ui)
            {
                hooked = ui;
                ui.On("ID_CHARGERPVP_USE", _ => Use());
                ui.On("ID_CHARGERPVP_ESC", _ => { Declined = true; Close(); });
            }
            // The XXL row always reads 0.
            View.SetText("ID_CHARGERPVP_COUNT_S", MissionText.Get("10463", have[0]));
            View.SetText("ID_CHARGERPVP_COUNT_L", MissionText.Get("10464", have[1]));
            View.SetText("ID_CHARGERPVP_COUNT_XL", MissionText.Get("10465", have[2]));
            View.SetText("ID_CHARGERPVP_COUNT_XXL", MissionText.Get("10466", 0));
            return true;
        }

        public static void Close()
        {
            if (View) UiManager.Instance?.Close(View);
            View = null;
        }

        /// <summary>How many of each canister a fill uses, smallest first;
        /// once some are taken, sizes bigger than what is still missing are
        /// skipped.</summary>
        public static int[] Plan(int need, int[] counts)
        {
            var used = new int[counts.Length];
            int rest = need;
            for (int i = 0; i < counts.Length; i++)
            {
                if (counts[i] == 0) continue;
                int v = MittronFuel.FuelItems[i].litres;
                // After the first size has been used, any canister bigger than what is still
                // missing is skipped.
                if (rest != need && v > rest) continue;
                // Enough to cover what is missing, so the fill can go past the need. With need 25
                // and five of each, it uses five 2 L (15 left) and then two 10 L, 30 L in all. Add
                // keeps only what fits.
                int extra = (rest + v - 1) / v;
                if (extra <= counts[i]) { used[i] = extra; break; }
                used[i] = counts[i];
                rest -= v * counts[i];
            }
            return used;
        }

        /// <summary>Spend canisters to fill the tank.</summary>
        public static void Use(Action<bool> done = null)
        {
            if (P == null) { done?.Invoke(false); return; }
            // Room is truncated to whole litres.
            int room = (int)MittronFuel.Room;
            int[] used = Plan(room, Counts());
            var items = new Dictionary<string, object>();
            float litres = 0f;
            for (int i = 0; i < used.Length; i++) if (used[i] > 0)
                { items[MittronFuel.FuelItems[i].id] = used[i]; litres += used[i] * MittronFuel.FuelItems[i].litres; }
            Close();
            // A full tank spends nothing. The window is already closed either way.
            if (items.Count == 0 || room <= 0) { done?.Invoke(false); return; }
            Progress.Op("fuel.use", new Dictionary<string, object> { ["items"] = items }, () =>
            {
                // Every count is checked before any is taken, so a shortfall takes nothing.
                foreach (var kv in items) if (P.Count(kv.Key) < (int)kv.Value)
                        return new Progress.Result { Error = "You don't have that." };
                foreach (var kv in items) P.Give(kv.Key, -(int)kv.Value);
                return new Progress.Result { Ok = true };
            }, r =>
            {
                if (r.Ok)
                {
                    MittronFuel.Add(litres);
                    AudioLibrary.PlaySfx("sfx/SID_CHARGINGSTATION_FINISH", AudioLibrary.UiVolume);
                    OriginalMenus.RefreshInventoryIfOpen();
                }
                done?.Invoke(r.Ok);
            });
        }
    }
}
