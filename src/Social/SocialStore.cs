/*
 * Holds one driver's friends, notes and crew in a JSON file next to the save, named by save slot.
 * Current caches the store and reloads it when the slot path or the driver name changes. Each new
 * store that belongs to a driver is seeded with a welcome note carrying 1000 Mito. Other changes
 * are written only when Save is called. AiName and AiInfo describe the offline roster from values
 * seeded by the name.
 */
using System;
using System.Collections.Generic;
using System.IO;
using DriftCity.Game;
using UnityEngine;

namespace DriftCity.Social
{
    /// Friends, notes and crew of the current driver, kept in social_{slot}.json beside the save.
    [Serializable]
    public sealed class SocialStore
    {
        /// <summary>
        /// Compared with the current driver's name, so a file that holds another driver is replaced
        /// by an empty store.
        /// </summary>
        public string Driver;
        public bool Welcomed;     // the welcome note has been given

        public int NextNote = 1;  // id of the next note

        public List<Note> Notes = new List<Note>();
        public List<Friend> Friends = new List<Friend>();
        public Crew MyCrew;

        [Serializable]
        public sealed class Note
        {
            public int Id;
            public string Sender;
            public int Type;
            public string Content;
            public long Mito;       // attached Mito
            public long SentAt;
            public long ReadAt;
            public string Status = "N";
        }

        [Serializable]
        public sealed class Friend
        {
            public string Name;
            public int Level;
            public string Status = "F";
        }

        [Serializable]
        public sealed class Crew
        {
            public string Name;
            public int Mark = 1;        // crew mark bitmap number
            public long Created;
            public long CloseAt;
            public int Points;
            public string State = "A";
            public bool Renamed;
        }

        // ---- persistence ----

        public static string PathFor(PlayerProfile p) =>
            Path.Combine(Path.GetDirectoryName(PlayerProfile.SavePath) ?? Application.persistentDataPath,
                $"social_{PlayerProfile.Slot}.json");

        static SocialStore current;
        static string currentPath;

        public static SocialStore Current
        {
            get
            {
                var p = PlayerProfile.Current;
                // With no driver, a bare in-memory store is returned without the welcome note, and
                // Save writes nothing while there is no driver.
                if (p == null) return current ?? (current = new SocialStore());
                var path = PathFor(p);
                // The cache is rebuilt when the slot's path or the driver name differs from what
                // was loaded.
                if (current == null || currentPath != path || current.Driver != p.Name)
                {
                    current = null;
                    try
                    {
                        if (File.Exists(path))
                            current = JsonUtility.FromJson<SocialStore>(File.ReadAllText(path));
                    }
                    catch (Exception e) { Debug.LogWarning("social store: " + e.Message); }
                    // A missing file, an unreadable file and a file for another driver all end in
                    // a fresh store for this driver.
                    if (current == null || current.Driver != p.Name)
                        current = new SocialStore { Driver = p.Name };
                    currentPath = path;
                }
                // a fresh store gets the welcome note once
                if (!current.Welcomed)
                {
                    // The flag is set before AddNote and Save, so the saved file records the note
                    // as given.
                    current.Welcomed = true;
                    current.AddNote("Drift City", 1,
                        "Welcome to Drift City, " + p.Name + "! Open this note and click the gift slot to take 1000 Mito. Notes from other drivers arrive here when you play online.",
                        mito: 1000);
                    current.Save();
                }
                return current;
            }
        }

        public void Save()
        {
            // Without a driver there is no file to write to.
            if (currentPath == null || PlayerProfile.Current == null) return;
            try { File.WriteAllText(currentPath, JsonUtility.ToJson(this, true)); }
            catch (Exception e) { Debug.LogWarning("social store save: " + e.Message); }
        }

        public static void Reset() { current = null; currentPath = null; }

        public Note AddNote(string sender, int type, string content, long mito)
        {
            // Ids come from NextNote, which is saved with the store, so they keep rising across
            // sessions; the note is not saved here.
            var n = new Note { Id = NextNote++, Sender = sender, Type = type, Content = content,
                Mito = mito, SentAt = SocialUi.NowMs };
            Notes.Add(n);
            return n;
        }

        /// AI drivers of the offline roster; their details are seeded from the name.
        public static readonly string[] AiDrivers =
        {
            "Rio", "Duke", "Mika", "Jin", "Sora", "Kai", "Nova", "Taro",
            "Yuna", "Leon", "Hana", "Max", "Zed", "Aki", "Rex", "Luna",
            "Ivan", "Mei", "Toby", "Ken"
        };

        /// <summary>
        /// Matches after trimming and ignoring case, and returns the roster's own spelling, so "
        /// rio " gives "Rio"; a name not on the roster gives null.
        /// </summary>
        public static string AiName(string name)
            => Array.Find(AiDrivers, n => string.Equals(n, (name ?? "").Trim(), StringComparison.OrdinalIgnoreCase));

        public static (int level, string city, int channel, int rank, int racing) AiInfo(string name)
        {
            int h = 23063;
            // A string hash that wraps on overflow, so the same name always gives the same seed;
            // the mask clears the sign bit because System.Random needs a non-negative seed.
            foreach (char c in name ?? "") h = unchecked(h * 31 + c);
            var r = new System.Random(h & 0x7fffffff);
            // Level is relative to the current driver: at level 10 an AI lands between 6 and 15,
            // since Next's upper bound is exclusive, and is clamped to 1..120. The order of calls
            // on r fixes every later value, so reordering them changes all AI details.
            int level = Mathf.Clamp((PlayerProfile.Current?.Level ?? 10) + r.Next(-4, 6), 1, 120);
            string city = SocialUi.Cities[r.Next(SocialUi.Cities.Length)];
            // Channel falls in 1..3, rank in 1..6 and racing in 1..8.
            return (level, city, 1 + r.Next(3), 1 + r.Next(6), 1 + r.Next(8));
        }
    }
}
