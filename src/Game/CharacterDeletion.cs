/*
 * Schedules, checks, cancels and carries out the deletion of character slots. A slot is marked by
 * writing its due time, in Unix seconds, to a file next to the slot's save; every query re-reads
 * that file, so nothing else holds state. File errors in reading and cancelling are swallowed, and
 * those in marking are logged.
 */
using System;
using System.IO;
using UnityEngine;

namespace DriftCity.Game
{
    // Marks a character slot for deletion after a delay; the mark file beside the slot holds
    // the Unix time at which the deletion falls due.
    public static class CharacterDeletion
    {
        public static TimeSpan Delay = TimeSpan.FromHours(24);
        /// <summary>
        /// Every time calculation reads this clock, so replacing it moves all due times and
        /// remaining times.
        /// </summary>
        public static Func<DateTime> Now = () => DateTime.UtcNow;
        static string MarkPath(int slot) => PlayerProfile.SlotPath(slot) + ".delete";
        static long UnixNow => new DateTimeOffset(Now()).ToUnixTimeSeconds();

        public static long? When(int slot)
        {
            try
            {
                string p = MarkPath(slot);
                // A missing, unreadable or non-numeric mark file counts as not marked.
                if (File.Exists(p) && long.TryParse(File.ReadAllText(p).Trim(), out long t)) return t;
            }
            catch (Exception) { }
            return null;
        }
        public static bool Marked(int slot) => When(slot) != null;
        /// <summary>
        /// Clamped to 0 once due; -1 means no mark at all.
        /// </summary>
        public static long Remaining(int slot) => When(slot) is long t ? Math.Max(0, t - UnixNow) : -1;
        /// <summary>
        /// Due only once the due second has strictly passed.
        /// </summary>
        public static bool Due(int slot) => When(slot) is long t && t - UnixNow < 0;

        // Failures are logged; the mark file itself is the only state.
        public static void Mark(int slot)
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(MarkPath(slot)));
                // Overwrites any existing mark, so marking again restarts the delay: now 1000 with
                // the 24-hour delay stores 87400.
                File.WriteAllText(MarkPath(slot), (UnixNow + (long)Delay.TotalSeconds).ToString());
            }
            catch (Exception e) { Debug.LogWarning("deletion mark: " + e.Message); }
        }
        public static void Cancel(int slot)
        {
            try { if (File.Exists(MarkPath(slot))) File.Delete(MarkPath(slot)); } catch (Exception) { }
        }
        /// <summary>
        /// The mark is removed before the slot itself.
        /// </summary>
        public static void Delete(int slot) { Cancel(slot); PlayerProfile.DeleteSlot(slot); }

        public static string TimeText(long seconds)
        {
            if (seconds < 0) return "";
            // Shows only the largest whole unit, truncated: 90000 seconds is 25 hours, which shows
            // as 1 day.
            long mins = seconds / 60, hours = mins / 60, days = hours / 24;
            if (days > 0) return Format("11087", days, "{0} Day(s)");
            if (hours > 0) return Format("11088", hours, "{0} Hour(s)");
            if (mins > 0) return Format("11089", mins, "{0} Minute(s)");
            return Format("11097", seconds, "{0} Second(s)");
        }
        static string Format(string id, long n, string fallback)
        {
            string s = GameTables.Text(id);
            // The game text is used only when it exists, differs from its id and contains a "%d"
            // placeholder; otherwise the English fallback is formatted.
            return string.IsNullOrEmpty(s) || s == id || !s.Contains("%d") ? string.Format(fallback, n) : s.Replace("%d", n.ToString());
        }

        public static string FinalQuestion(string name)
        {
            string s = GameTables.Text("11099");
            // Same fallback rule for the confirmation text; a null name is inserted as empty.
            if (string.IsNullOrEmpty(s) || s == "11099") s = "Are you sure you want to delete this ID : %s ?";
            return s.Replace("%s", name ?? "");
        }
    }
}
