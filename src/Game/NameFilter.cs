using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using DriftCity.Core;
using DriftCity.Net;
using DriftCity.UI;
using UnityEngine;

namespace DriftCity.Game
{
    /// <summary>
    /// The name and chat filter, read from the client init files:
    ///   init\slang.xlt                 column 1: the slur list.
    ///   init\operatormisrepresent.xlt  column 1: words a name may not use.
    ///
    /// Only the first token of each row is used.  Matching is a
    /// case-insensitive substring test.
    /// </summary>
    public static class NameFilter
    {
        private const string Symbols = "!@#$%^&*";
        private static readonly System.Random rng = new System.Random();
        private static List<string> slang;
        private static List<string> operatorNames;

        /// <summary>Text keys for the refusal messages.</summary>
        public const string NameRefused = "10606";

        public const string CrewRefused = "10607";

        public const string RoomRefused = "10608";

        public static IReadOnlyList<string> Slang { get { Load(); return slang; } }
        public static IReadOnlyList<string> OperatorNames { get { Load(); return operatorNames; } }

        /// <summary>Clears the cached lists; they are read again on next use.</summary>
        public static void ResetCache() { slang = null; operatorNames = null; }

        private static void Load()
        {
            // slang marks the loaded state. Both lists are set together and cleared together by
            // ResetCache.
            if (slang != null) return;
            slang = Read("init\\slang.xlt");
            operatorNames = Read("init\\operatormisrepresent.xlt");
        }

        private static List<string> Read(string path)
        {
            List<string> outList = new List<string>();
            GameFileSystem fs = DriftCityData.Files;
            try
            {
                if (fs == null || !fs.Exists(path)) return outList;
                // Takes the second column of each row; rows with fewer columns are skipped.
                foreach (string[] row in XltTable.Parse(fs.Read(path), 2).Rows)
                {
                    if (row.Length < 2) continue;
                    string w = row[1].Trim().Split(new[] { ' ', '\t' },
                        StringSplitOptions.RemoveEmptyEntries).FirstOrDefault();
                    // Stored lowercase because the matching lowercases the text, not the words.
                    if (!string.IsNullOrEmpty(w)) outList.Add(w.ToLowerInvariant());
                }
            }
            catch (Exception e) { Debug.LogWarning(path + ": " + e.Message); }
            return outList;
        }

        private static bool Contains(IReadOnlyList<string> words, string text)
        {
            // With the filter disabled nothing matches, so every check passes.
            if (!Enabled || string.IsNullOrEmpty(text)) return false;
            string t = text.ToLowerInvariant();
            foreach (string w in words) if (t.Contains(w)) return true;
            return false;
        }

        public static bool HasSlang(string text) { return Contains(Slang, text); }
        public static bool HasOperatorName(string text) { return Contains(OperatorNames, text); }

        /// <summary>A slang or operator word refuses the name; null when it passes.</summary>
        public static string CheckDriverName(string name)
        {
            return (HasSlang(name) || HasOperatorName(name)) ? NameRefused : null;
        }

        public static string CheckCrewName(string name)
        {
            return (HasSlang(name) || HasOperatorName(name)) ? CrewRefused : null;
        }

        /// <summary>
        /// Room titles are checked for slang only, not operator words.
        /// </summary>
        public static string CheckRoomTitle(string title)
        {
            return HasSlang(title) ? RoomRefused : null;
        }

        /// <summary>The game text for a message key.</summary>
        public static string Text(string id) => GameTables.Text(id);

        /// <summary>Replaces every listed word with random symbols.</summary>
        public static string CensorSlang(string text) { return Censor(Slang, text); }
        public static string CensorOperatorNames(string text) { return Censor(OperatorNames, text); }

        /// <summary>Every chat string, room names included.</summary>
        public static string Chat(string text) => CensorSlang(text);

        private static string Censor(IReadOnlyList<string> words, string text)
        {
            if (!Enabled || string.IsNullOrEmpty(text)) return text;
            StringBuilder sb = new StringBuilder(text);
            // Matches are found in a lowercase copy and masked in the original text, keeping its
            // case elsewhere.
            string t = text.ToLowerInvariant();
            foreach (string w in words)
            {
                // An empty word would match at the same index forever.
                if (w.Length == 0) continue;
                int i = t.IndexOf(w, StringComparison.Ordinal);
                while (i >= 0)
                {
                    for (int j = 0; j < w.Length && i + j < sb.Length; j++)
                        sb[i + j] = Symbols[rng.Next(Symbols.Length)];
                    // Searching resumes after the match, so matches never overlap: "aa" in "aaa"
                    // masks only the first two characters.
                    i = t.IndexOf(w, i + w.Length, StringComparison.Ordinal);
                }
            }
            return sb.ToString();
        }

        public static bool Enabled = true;
    }
}
