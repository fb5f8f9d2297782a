/*
 * Loads the localization table once, on the first Get, into a case-insensitive map from key to
 * text, and answers every lookup from that map.
 */
using System;
using System.Collections.Generic;
using DriftCity.Core;
using UnityEngine;

namespace DriftCity.Game {
    /// <summary>
    /// localize\\globalcontent.xlt: every static client text (buttons, captions), keyed by
    /// the table's Key column. Missing keys return null and the caller keeps its own fallback.
    /// </summary>
    public static class GlobalContent {
        static Dictionary<string, string> values;

        public static string Get(string key) {
            if (values == null) {
                values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                try {
                    var t = XltTable.Parse(DriftCityData.Files.Read("localize\\globalcontent.xlt"), 2);
                    foreach (var r in t.Rows) {
                        var k = t.Get(r, "Key", "");
                        var v = t.Get(r, "Value_US", "");
                        // An empty US value falls back to the KR column; for a repeated key the
                        // later row wins.
                        if (string.IsNullOrEmpty(v)) v = t.Get(r, "Value_KR", "");
                        if (!string.IsNullOrEmpty(k)) values[k.Trim()] = (v ?? "").Trim();
                    }
                }
                catch (Exception e) {
                    Debug.LogWarning("globalcontent: " + e.Message);
                }
            }
            return values.TryGetValue(key, out var s) ? s : null;
        }

        public static int Int(string key, int fallback) {
            // "12" gives 12; a missing key or non-numeric text gives fallback.
            return int.TryParse(Get(key), out var v) ? v : fallback;
        }
    }
}
