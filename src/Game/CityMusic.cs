using System;
using System.Collections.Generic;
using UnityEngine;

namespace DriftCity.Game
{
    /// <summary>
    /// Picks a random music track for a city by its chapter; a city that is
    /// not listed plays the first chapter's tracks.
    /// </summary>
    public static class CityMusic
    {
        public static string For(string city)
        {
            string chapter;
            if (!Chapter.TryGetValue(city ?? "", out chapter))
                chapter = "1st";
            // Track counts are 2 for 4th, 1 for 5th and 3 otherwise. Range excludes its top, so
            // "oros" gives track 01 or 02.
            int count = chapter == "4th" ? 2 : chapter == "5th" ? 1 : 3;
            return "bgm/DriftCity_" + chapter + "city_0" + UnityEngine.Random.Range(1, count + 1) + ".mp3";
        }

        private static readonly Dictionary<string, string> Chapter = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { "moonpalace", "1st" }, { "koinonia", "2nd" }, { "cras", "3rd" },
            { "oros", "4th" }, { "taipei", "5th" }
        };
    }
}
