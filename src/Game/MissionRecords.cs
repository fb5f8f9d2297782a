/*
 * Stores per-profile mission statistics as JSON next to the player's save. Current loads the file
 * lazily and caches it in two statics keyed by the file path. For and AddTime update the in-memory
 * copy, and Save writes it back to the path that Current last resolved. Current must therefore be
 * read before Save can write. Reset drops the cache so the next read comes from disk.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace DriftCity.Game
{
    /// <summary>Per-destination course records: best times and earned medals.</summary>
    [Serializable]
    public sealed class MissionRecords
    {
        [Serializable]
        public sealed class Job
        {
            public string Id;
            public int Medal;       // 0 none, 1 gold, 2 silver, 3 bronze
            public int Runs;
            public int Completed;
            public List<float> Best = new List<float>();   // ascending, seconds
        }

        public List<Job> Jobs = new List<Job>();
        public int DeliveriesCompleted;
        public int Golds;
        public int InstantsCompleted;
        public int PatrolsCompleted;
        public int PatrolPosts;
        public string MitaDay = "";
        public string MitaUntil = "";
        public int MitaValue = 100;
        public int MitaCount;
        public int RushesJoined;
        public int RushFinalBlows;
        public int VirtualWins;
        public int VirtualPlayed;

        /// <summary>
        /// The cached records, valid only while the path still matches currentPath.
        /// </summary>
        static MissionRecords current;
        /// <summary>
        /// The file Current last resolved. It is null before the first read, after Reset, or after
        /// a failed read.
        /// </summary>
        static string currentPath;

        public static string PathFor(PlayerProfile p)
        {
            if (p != null && p.OnlineDriver)
            {
                // Each character outside letters, digits, underscore and hyphen becomes an
                // underscore, so "Ace Rider!" gives "online_Ace_Rider_.missions.json". A null name
                // falls back to "driver".
                string safe = System.Text.RegularExpressions.Regex.Replace(p.Name ?? "driver",
                    "[^A-Za-z0-9_-]", "_");
                return Path.Combine(PlayerProfile.SaveDirOverride ?? Application.persistentDataPath,
                    "online_" + safe + ".missions.json");
            }
            // Any other profile, including a null one, keeps its records beside its main save with
            // a suffix added.
            return PlayerProfile.SavePath + ".missions.json";
        }

        public static MissionRecords Current
        {
            get
            {
                string path = PathFor(PlayerProfile.Current);
                // The cache is reused only for the same path, so switching profiles forces a
                // reload.
                if (current != null && currentPath == path) return current;
                currentPath = path; current = null;
                try
                {
                    // A missing or unreadable file gives empty records. After a read error the
                    // path stays unresolved, so Save leaves the file alone and the next read retries.
                    if (File.Exists(path)) current = JsonUtility.FromJson<MissionRecords>(File.ReadAllText(path));
                }
                catch (Exception e) { Debug.LogWarning("mission records: " + e.Message); currentPath = null; }
                if (current == null) current = new MissionRecords();
                // Loaded data is normalised: a missing list becomes empty, and jobs without an id
                // are dropped.
                if (current.Jobs == null) current.Jobs = new List<Job>();
                current.Jobs.RemoveAll(j => j == null || string.IsNullOrEmpty(j.Id));
                // A missing Best list is replaced, so AddTime can read Best[0] and sort without a
                // null check.
                foreach (var j in current.Jobs) if (j.Best == null) j.Best = new List<float>();
                return current;
            }
        }

        public Job For(string id)
        {
            // A linear search returns the first job with a matching id; an unknown id adds a new
            // job that stays in Jobs.
            Job j = Jobs.Find(x => x.Id == id);
            if (j == null) Jobs.Add(j = new Job { Id = id });
            return j;
        }

        /// <summary>Record a finished run. Returns true when it is a new personal best.</summary>
        public bool AddTime(string id, float seconds, int medal)
        {
            Job j = For(id);
            j.Completed++;
            // The check runs before the insert. The first run always counts as a best, and a time
            // equal to the current best does not.
            bool best = j.Best.Count == 0 || seconds < j.Best[0];
            j.Best.Add(seconds); j.Best.Sort();
            // Only the three fastest times are kept. [40, 45, 50] plus 42 sorts to [40, 42, 45,
            // 50] and trims to [40, 42, 45], and the call returns false.
            if (j.Best.Count > 3) j.Best.RemoveRange(3, j.Best.Count - 3);
            // A lower non-zero medal is better. Bronze 3 followed by gold 1 becomes 1, gold
            // followed by silver stays 1, and a medal of 0 never changes the stored one.
            if (medal > 0 && (j.Medal == 0 || medal < j.Medal)) j.Medal = medal;
            // This counter rises on every recorded run, whatever the medal.
            DeliveriesCompleted++;
            if (medal == 1) Golds++;
            return best;
        }

        public void Save()
        {
            // With no resolved path (no read yet, a failed read, or after Reset) nothing is
            // written, so an unreadable file isn't overwritten.
            if (string.IsNullOrEmpty(currentPath)) return;
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(currentPath));
                // The text goes to a temporary file first, so a failed write leaves the old
                // records intact.
                string tmp = currentPath + ".tmp";
                File.WriteAllText(tmp, JsonUtility.ToJson(this, true));
                // File.Move won't replace an existing file, so the old one is deleted just before
                // the move.
                if (File.Exists(currentPath)) File.Delete(currentPath);
                File.Move(tmp, currentPath);
            }
            catch (Exception e) { Debug.LogWarning("mission records save: " + e.Message); }
        }

        /// <summary>
        /// Unsaved changes in the cached object are lost; the next Current read reloads from disk.
        /// </summary>
        public static void Reset() { current = null; currentPath = null; }
    }
}
