/*
 * Runs an EXP boost that the player buys by driving into map markers. MitaDrink holds the rules
 * and the saved state, and MitaSpots places and polls the markers. The boost percent, its expiry
 * time and the count bought per UTC day live in MissionRecords.Current: Buy writes them, and
 * Value, BoughtToday and CheckExpiry read them back. Every 0.2 seconds MitaSpots.Update lets a
 * finished boost expire, drops markers that are old or no longer allowed, refills to five from the
 * city's qpos positions, and calls Buy when the car reaches one. A purchase deducts 500 Mito
 * through Progress.Reward, then records the bottle, starts the 30-minute timer and shows the
 * salesperson line.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using DriftCity.Core;
using DriftCity.Net;
using DriftCity.UI;
using UnityEngine;

namespace DriftCity.Game
{
    /// <summary>
    /// Mita 500: a drink bought at spots in the city that raises EXP for 30 minutes.
    ///
    /// Bottle of the day -> EXP percentage:
    ///   bottle 1 -> 150%, bottle 2 -> 200%, later bottles -> 250%,
    ///   above level 70 -> 100% (no boost).
    ///
    /// Spots: each city has mitaquest.qpos; five markers, each lives 300 s.
    /// </summary>
    public static class MitaDrink
    {
        public const int Price = 500;
        public const int PerDay = 3;
        public const int SpotCount = 5;
        public const float BuffSeconds = 1800f;      // 30 min
        public const float SpotSeconds = 300f;        // 5 min
        public const float Radius = 10f;

        /// <summary>150 / 200 / 250 for bottles 1..3; bottle 1 or lower gives 150,
        /// any later bottle 250.</summary>
        public static int ValueFor(int bottle)
        {
            // bottle is the 1-based count for today, so Buy passes bought + 1: with one bottle
            // already bought it asks for ValueFor(2) and gets 200.
            return bottle <= 1 ? 150 : bottle == 2 ? 200 : 250;
        }

        /// <summary>100 means off.</summary>
        public static int Value
        {
            get
            {
                MissionRecords mr = MissionRecords.Current;
                // MitaUntil is the round-trip "o" string written by Buy. A missing or unparseable
                // string, or a time already passed, reports 100 even though MitaValue may still
                // hold the old boost, which is what CheckExpiry looks for.
                if (mr.MitaValue > 100 && DateTime.TryParse(mr.MitaUntil, null, DateTimeStyles.RoundtripKind, out DateTime until)
                    && DateTime.UtcNow < until)
                    return mr.MitaValue;
                return 100;
            }
        }

        public static bool Active { get { return Value > 100; } }

        public static int BoughtToday
        {
            get
            {
                MissionRecords mr = MissionRecords.Current;
                // The day is the UTC date string, so the count starts over at UTC midnight; an
                // older MitaDay reads as zero bought without the record being changed.
                return mr.MitaDay == Today ? mr.MitaCount : 0;
            }
        }

        private static string Today { get { return DateTime.UtcNow.ToString("yyyy-MM-dd"); } }

        public static long Apply(long exp)
        {
            // Scales by percent in long arithmetic and truncates: 1001 EXP at 150 gives 150150 /
            // 100 = 1501.
            return Active ? exp * Value / 100 : exp;
        }

        /// <summary>Three cities have a level cap; every other city is allowed.</summary>
        public static bool CityAllowed(string city, int level)
        {
            switch (city)
            {
                // The caps exclude the named level: a level-21 driver gets no spots in moonpalace,
                // while level 20 does.
                case "moonpalace": return level < 21;
                case "koinonia": return level < 31;
                case "cras": return level < 46;
                default: return true;
            }
        }

        /// <summary>
        /// Buying stays open with no boost or with a 150% or 200% boost running, and closes at 250%
        /// or after three bottles today; while it is closed MitaSpots removes every marker.
        /// </summary>
        public static bool CanBuy { get { return BoughtToday < PerDay && Value < 201; } }

        /// <summary>Stand positions for the city, read once per city from its qpos file.</summary>
        public static List<Vector3> Spots(string city)
        {
            if (string.IsNullOrEmpty(city)) return new List<Vector3>();
            // Results are cached per city, including the empty list left by a missing file or a
            // read error, so a failure is logged once and the file is not read again.
            if (cache.TryGetValue(city, out List<Vector3> list)) return list;
            list = new List<Vector3>();
            try
            {
                GameFileSystem fs = DriftCityData.Files;
                string path = city + "\\mitaquest.qpos";
                if (fs != null && fs.Exists(path)) list = ParseQpos(fs.Read(path));
            }
            catch (Exception e)
            {
                Debug.LogWarning("mitaquest.qpos: " + e.Message);
            }
            cache[city] = list;
            return list;
        }

        /// <summary>QPOS: 17-byte header, int count, 12-byte vectors stored x, z, y.</summary>
        public static List<Vector3> ParseQpos(byte[] d)
        {
            var list = new List<Vector3>();
            if (d == null || d.Length < 21) return list;
            // The count sits right after the 17-byte header and points start at byte 21, twelve
            // bytes each, so three points need 21 + 36 = 57 bytes.
            int count = BitConverter.ToInt32(d, 17);
            // The loop stops at the count or at the last whole vector, so a truncated file yields
            // fewer points and a negative count yields none.
            for (int i = 0; i < count && 21 + i * 12 + 12 <= d.Length; i++)
            {
                int at = 21 + i * 12;
                // The file stores x, z, y, so reading offsets 0, 8 and 4 gives Unity's x, y, z
                // order.
                list.Add(new Vector3(BitConverter.ToSingle(d, at), BitConverter.ToSingle(d, at + 8),
                                     BitConverter.ToSingle(d, at + 4)));
            }
            return list;
        }

        /// <summary>Mita500_1 on the first bottle of the day, Mita500_4 above
        /// level 70, Mita500_2 after a 150% bottle, Mita500_3 otherwise.
        /// At Halloween the Mita500_Halloween_ keys are used instead.</summary>
        public static string LineKey(int level, int previousValue, bool firstToday)
        {
            // After the first bottle of the day, level above 70 picks Mita500_4; otherwise the
            // boost running before this buy decides: 150% gives Mita500_2, and 200% or no boost
            // gives Mita500_3.
            string key = firstToday ? "Mita500_1"
                : level > 70 ? "Mita500_4" : previousValue == 150 ? "Mita500_2" : "Mita500_3";
            if (level > 70 && !firstToday)
                key = "Mita500_4";
            // At Halloween only the prefix changes, so Mita500_2 becomes Mita500_Halloween_2.
            return SeasonEvents.Is(EventSeason.Halloween)
                ? key.Replace("Mita500_", "Mita500_Halloween_") : key;
        }

        /// <summary>Pays the price and starts the boost.</summary>
        public static void Buy(int index, Action<bool> done = null)
        {
            PlayerProfile p = PlayerProfile.Current;
            if (p == null || !CanBuy) { done?.Invoke(false); return; }

            // Count, prior boost and level are read before the purchase, so they describe the
            // state this bottle follows: with one bought and 150% running, value becomes 200 and
            // the line key is Mita500_2.
            int bought = BoughtToday, before = Value;
            int level = p.Level;
            // Above level 70 the bottle still costs Mito and counts toward the daily three, but it
            // starts no boost.
            int value = level > 70 ? 100 : ValueFor(bought + 1);

            Progress.Reward("mita", new Dictionary<string, object> { ["index"] = index },
                () =>
                {
                    // The price check and deduction run in the first delegate; the second delegate
                    // gets its result and leaves the records alone unless Ok is set.
                    if (p.Mito < Price) return new Progress.Result { Ok = false, Error = "not enough Mito" };
                    p.Mito -= Price;
                    return new Progress.Result { Ok = true, Mito = -Price };
                },
                r =>
                {
                    if (!r.Ok)
                    {
                        // A car that stays at the stand meets a new spot there on the next 0.2 s
                        // checks: one refusal on screen at a time, not one more for every check.
                        if (!UiPopup.IsOpen) UiPopup.Message(r.Error ?? "The salesman has nothing for you.", null);
                        done?.Invoke(false);
                        return;
                    }

                    MissionRecords mr = MissionRecords.Current;
                    // The first purchase on a new UTC day resets the counter before incrementing
                    // it.
                    if (mr.MitaDay != Today) { mr.MitaDay = Today; mr.MitaCount = 0; }
                    mr.MitaCount++;
                    if (value > 100)
                    {
                        mr.MitaValue = value;
                        // A new bottle replaces the running boost and restarts the full 30 minutes
                        // from now.
                        mr.MitaUntil = DateTime.UtcNow.AddSeconds(BuffSeconds).ToString("o");
                        // The chat text gets the extra percent, for example 50 for a 150% bottle.
                        ChatBox.System(MissionText.Get("11058", value - 100));
                    }
                    mr.Save();
                    string line = GameTables.Text(LineKey(level, before, bought == 0)) ?? "";
                    // Changes the image tag prefix in the line before it is shown as the
                    // salesperson's script.
                    MissionUi.Script(line.Replace("<mita500img", "<pimg"), "Mita 500 Salesperson");
                    AudioLibrary.PlaySfx("sfx/SID_ITEM_DROP_GET1", 1f);
                    // done runs only after the records are saved and the line is shown; MitaSpots
                    // uses it to clear its buying flag.
                    done?.Invoke(true);
                });
        }

        /// <summary>When the buff runs out, say so.</summary>
        public static void CheckExpiry()
        {
            MissionRecords mr = MissionRecords.Current;
            // A stored value above 100 while Value reads 100 means the time ran out. Resetting
            // MitaValue to 100 and saving makes the message appear only once.
            if (mr.MitaValue > 100 && Value == 100)
            {
                // The message gets the extra percent the boost had, for example 100 for 200%.
                ChatBox.System(MissionText.Get(SeasonEvents.Is(EventSeason.Halloween) ? "11701" : "10894", mr.MitaValue - 100));
                mr.MitaValue = 100;
                mr.Save();
            }
        }

        /// <summary>
        /// Per-city spot lists filled by Spots; entries are never removed.
        /// </summary>
        private static readonly Dictionary<string, List<Vector3>> cache = new Dictionary<string, List<Vector3>>();
    }

    /// <summary>
    /// The five bottle markers.  Each lives for 5 minutes; driving into one
    /// inside the city buys a bottle.
    /// </summary>
    public sealed class MitaSpots : MonoBehaviour
    {
        /// <summary>
        /// The last component attached; it is cleared only when that same component is destroyed.
        /// </summary>
        public static MitaSpots Instance { get; private set; }
        public string City;

        /// <summary>
        /// Markers currently on the map, refilled to SpotCount on each pass while markers are
        /// shown.
        /// </summary>
        public readonly List<Spot> Live = new List<Spot>();
        /// <summary>
        /// Seconds left until the next 0.2-second pass.
        /// </summary>
        private float check;
        /// <summary>
        /// True from the moment a spot is hit until Buy calls back, so no second purchase starts in
        /// between.
        /// </summary>
        private bool buying;

        public sealed class Spot
        {
            public int Index;
            public Vector3 Position;
            public float Left;
            public MissionBeacon Marker;
        }

        public static MitaSpots Attach(CitySession session, string city)
        {
            if (!session) return null;
            // Reuses a component already on the session, so attaching again only changes the city.
            if (!session.TryGetComponent(out MitaSpots mita)) mita = session.gameObject.AddComponent<MitaSpots>();
            mita.City = city;
            Instance = mita;
            return mita;
        }

        private void OnDestroy()
        {
            if (Instance == this) Instance = null;
            // Markers are separate objects, so they are destroyed here along with the spots.
            foreach (Spot s in Live) if (s.Marker) Destroy(s.Marker.gameObject);
            Live.Clear();
        }

        private bool Shown()
        {
            PlayerProfile p = PlayerProfile.Current;
            // Markers show only while a buy is possible, the level is allowed in this city and the
            // city has positions.
            return p != null && MitaDrink.CanBuy && MitaDrink.CityAllowed(City, p.Level) && MitaDrink.Spots(City).Count > 0;
        }

        private void Update()
        {
            check -= Time.deltaTime;
            // Work runs at most once per 0.2 seconds of frame time. Each pass takes 0.2 from every
            // spot's remaining life, so a 300-second spot lasts about 1500 passes.
            if (check > 0f) return;
            check = 0.2f;
            MitaDrink.CheckExpiry();

            bool shown = Shown();
            // Walking backwards lets Drop remove entries without skipping the next one; when
            // nothing may be shown, every marker is removed.
            for (int i = Live.Count - 1; i >= 0; i--)
            {
                Live[i].Left -= 0.2f;
                if (Live[i].Left <= 0f || !shown) Drop(i);
            }
            if (!shown) return;

            var all = MitaDrink.Spots(City);
            while (Live.Count < MitaDrink.SpotCount) Add(all);

            DriftCar car = GameFlow.Instance ? GameFlow.Instance.PlayerCar : null;
            if (!car || buying) return;
            for (int i = 0; i < Live.Count; i++)
            {
                // A hit needs the car within 10 horizontally and 7 vertically of the spot.
                if (MissionPosts.Flat(car.transform.position, Live[i].Position) < 10f &&
                    Mathf.Abs(car.transform.position.y - Live[i].Position.y) < 7f)
                {
                    Spot got = Live[i];
                    // The spot is removed before buying, whatever the outcome; the next pass adds
                    // a fresh one.
                    Drop(i);
                    buying = true;
                    MitaDrink.Buy(got.Index, _ => buying = false);
                    return;
                }
            }
        }

        private void Add(List<Vector3> all)
        {
            DriftCar car = GameFlow.Instance ? GameFlow.Instance.PlayerCar : null;
            // Falls back to a fully random position when there is no car, or when 40 random tries
            // find none 200 to 2000 away that is not already live.
            int pick = UnityEngine.Random.Range(0, all.Count);
            // Prefer one that is really a drive away: more than 200 m
            // but within 2 km.
            for (int attempt = 0; attempt < 40 && car; attempt++)
            {
                int i = UnityEngine.Random.Range(0, all.Count);
                float d = MissionPosts.Flat(all[i], car.transform.position);
                if (d > 200f && d < 2000f && !Live.Exists(s => s.Index == i)) { pick = i; break; }
            }

            Spot spot = new Spot { Index = pick, Position = all[pick], Left = MitaDrink.SpotSeconds };
            spot.Marker = MissionBeacon.Create("Mita 500 Spot", "game\\mita_icon.nif", new Color(0.3f, 1f, 0.4f, 0.15f));
            spot.Marker.MoveTo(spot.Position);
            Live.Add(spot);
        }

        private void Drop(int i)
        {
            if (Live[i].Marker) Destroy(Live[i].Marker.gameObject);
            Live.RemoveAt(i);
        }

        /// <summary>
        /// Yields one minimap marker per live spot, at the spot's position.
        /// </summary>
        public IEnumerable<MissionMarkers.Marker> Markers()
        {
            foreach (Spot s in Live)
                yield return new MissionMarkers.Marker
                {
                    Icon = "ID_MINIMAP_ICON_MITA",
                    Position = s.Position,
                    Label = "Mita 500"
                };
        }
    }
}
