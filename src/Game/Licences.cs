/*
 * Builds the licence catalogue on the first read of All, keeping supported, visible rows. Up to
 * twelve Condition_n columns are turned into (stat key, required count) pairs through
 * MapCondition, and repeated keys are merged. Met compares those pairs with the profile through
 * Stat, requiring one pair or all of them depending on AnyOne. Bonus reads the mounted licence and
 * returns its effect value, clamped to 0–20, when its effect id is one of those asked for.
 * TrackEffect supplies the effect id for a city's track.
 */
using System.Collections.Generic;
using System.Linq;
using DriftCity.Core;
using UnityEngine;

namespace DriftCity.Game
{
    /// <summary>
    /// One licence from init/license.xlt: its texts, its mount effect and the conditions that earn it.
    /// </summary>
    public sealed class Licence
    {
        public int Id;
        public string IdName;
        public string Category;
        public string Name;
        public string Info;
        public string Gain;
        public string EffectText;
        public string Effect;     // mount effect id
        public int Value;
        /// <summary>
        /// True when the condition text or Postfix contains "any one"; Met then needs just one
        /// satisfied pair.
        /// </summary>
        public bool AnyOne;
        public List<(string key, int n)> Needs = new List<(string, int)>();
        /// <summary>
        /// When none of a licence's conditions map to a tracked stat, Needs is empty and Met
        /// returns false.
        /// </summary>
        public bool Obtainable => Needs.Count > 0;
    }

    /// <summary>
    /// Licence catalogue from init/license.xlt with its gain conditions resolved against the profile.
    /// </summary>
    public static class Licences
    {
        /// <summary>
        /// Null until All is first read; it is built once.
        /// </summary>
        static List<Licence> all;

        // the profile values a licence condition reads, including which licences you hold already
        public static int Stat(PlayerProfile p, string stat)
        {
            // "Licence_" is 8 characters long, and the rest is parsed as a licence id. A held
            // licence yields 1, so a need of 1 means holding it. A non-numeric suffix yields 0.
            if (stat.StartsWith("Licence_"))
                return int.TryParse(stat.Substring(8), out int li) && p.Licences.Contains(li) ? 1 : 0;
            switch (stat)
            {
                case "HuvCaught": return p.HuvCaught;
                case "RacesEntered": return p.RacesEntered;
                case "RacesWon": return p.RacesWon;
                case "Quests": return p.CompletedQuests.Count;
                case "RacePoints": return p.RacePoints;
                case "RacesCras": return p.RacesCras;
                case "RacesMoon": return p.RacesMoon;
                case "RacesKoi": return p.RacesKoi;
                case "RacesOros": return p.RacesOros;
                case "MaxEnhance": return p.MaxEnhance;
                // Unknown keys read as 0, which never meets a need of 1 or more.
                default: return 0;
            }
        }

        static string MapCondition(string gc, out int scale)
        {
            scale = 1;
            // "GC_LicenseGain_" is 15 characters long; the suffix becomes a Licence_ key that Stat
            // checks against the held licences.
            if (gc.StartsWith("GC_LicenseGain_")) return "Licence_" + gc.Substring(15);
            // Every ladder point condition maps to RacePoints, and its threshold comes from the
            // number after the colon.
            if (gc.StartsWith("GC_LadderPoint_")) return "RacePoints";
            switch (gc)
            {
                case "GC_ChasingClear": return "HuvCaught";
                case "GC_BattlePersonal": return "RacesEntered";
                case "GC_BattleTrackMoon": return "RacesMoon";
                case "GC_BattleTrackKoi": return "RacesKoi";
                case "GC_BattleTrackCras": return "RacesCras";
                case "GC_BattleTrackOros": return "RacesOros";
                case "GC_MQuestClear": return "Quests";
                // Both enhance codes map to MaxEnhance; All sets the required level to 10 or 12
                // and ignores any count.
                case "GC_PartsEnhanceX": return "MaxEnhance";
                case "GC_PartsEnhanceXII": return "MaxEnhance";
            }
            return null; // conditions without a tracked stat are skipped
        }

        public static List<Licence> All
        {
            get
            {
                if (all != null)
                    return all;
                all = new List<Licence>();
                var t = XltTable.Parse(DriftCityData.Files.Read("init\\license.xlt"), 2);
                foreach (var row in t.Rows)
                {
                    // Support must be exactly "1". Visible excludes the row only when it is "0",
                    // so a missing Visible keeps the row.
                    if (t.Get(row, "Support", "") != "1" || t.Get(row, "Visible", "") == "0")
                        continue;
                    var l = new Licence
                    {
                        Id = t.GetInt(row, "LicenseID", 0), IdName = t.Get(row, "LicenseIDName", "")?.Trim(),
                        Category = t.Get(row, "CategoryID", ""),
                        Name = t.Get(row, "LicenseName", ""), Info = t.Get(row, "LicenseInfo", ""),
                        Gain = t.Get(row, "Postfix", ""), EffectText = t.Get(row, "MountEffectText", ""),
                        Effect = t.Get(row, "MountEffectID", ""), Value = t.GetInt(row, "MountEffectValue", 0)
                    };
                    l.AnyOne = (t.Get(row, "GainConditionText", "") + l.Gain).Contains("any one");
                    for (int n = 1; n <= 12; n++)
                    {
                        string c = t.Get(row, "Condition_" + n, "");
                        if (string.IsNullOrEmpty(c) || c == "n/a")
                            continue;
                        // Conditions are written as "code:count"; for example, "GC_ChasingClear:5"
                        // becomes ("HuvCaught", 5).
                        var bits = c.Split(':');
                        string key = MapCondition(bits[0], out int scale);
                        if (key == null)
                            continue;
                        // A missing or unparsable count becomes 1, and the Max below keeps every
                        // need at 1 or more.
                        int need = bits.Length > 1 ? int.TryParse(bits[1], out int q) ? q : 1 : 1;
                        if (bits[0] == "GC_PartsEnhanceX") need = 10;
                        if (bits[0] == "GC_PartsEnhanceXII") need = 12;
                        l.Needs.Add((key, Mathf.Max(1, need)));
                    }
                    // repeated keys merge: the lowest need when any one suffices, else the highest
                    l.Needs = l.Needs.GroupBy(n => n.key)
                        .Select(g => (g.Key, l.AnyOne ? g.Min(n => n.n) : g.Max(n => n.n))).ToList();
                    all.Add(l);
                }
                return all;
            }
        }

        /// <summary>
        /// Returns the first licence with this Id, or null when there is none.
        /// </summary>
        public static Licence Get(int id) { return All.FirstOrDefault(l => l.Id == id); }

        public static bool Met(PlayerProfile p, Licence l)
        {
            if (!l.Obtainable) return false;
            // Needs {(RacesWon? no, HuvCaught, 5), (Quests, 3)} with 6 catches and 1 quest meet an
            // any-one licence but fail an all-of licence.
            return l.AnyOne ? l.Needs.Any(n => Stat(p, n.key) >= n.n) : l.Needs.All(n => Stat(p, n.key) >= n.n);
        }

        /// <summary>Mounted licence bonus for one exp type on your side.</summary>
        public static int Bonus(PlayerProfile p, params string[] effects)
        {
            // No bonus unless a licence id of 0 or more is mounted and that licence is also held.
            var l = p != null && p.MountedLicence >= 0 && p.Licences.Contains(p.MountedLicence)
                ? Get(p.MountedLicence) : null;
            // A mounted licence with Value 35 and a matching effect gives 20; a negative value
            // gives 0.
            return l != null && effects.Contains(l.Effect) ? UnityEngine.Mathf.Clamp(l.Value, 0, 20) : 0;
        }

        public static string TrackEffect(string city)
        {
            switch (city)
            {
                case "moonpalace": return "ME_MoonTrackExp";
                case "koinonia": return "ME_KoiTrackExp";
                case "cras": return "ME_CrasTrackExp";
                case "oros": return "ME_OrosTrackExp";
                // An unknown city yields an empty string.
                default: return "";
            }
        }
    }
}
