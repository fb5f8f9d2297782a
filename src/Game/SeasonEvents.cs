/*
 * Decides which limited-time seasons are active, as a flag set of EventSeason, and answers the Is
 * queries used by event code such as PropEvent. Active checks, in order, a forced Override, the
 * server's cached reply while online, a local setting, and finally the calendar. Tick polls the
 * server every 20 seconds through Refresh and drops the cache when offline. ReadConfig reads the
 * local setting, and Configured caches it for five seconds. The server reply is also exposed for
 * shared data and used for the Christmas city count and bonus.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using DriftCity.Net;
using UnityEngine;

namespace DriftCity.Game
{
    // Which limited-time events are on. Online, the client asks its server (event.state)
    // and caches the answer; otherwise a local setting or the date decides.
    //
    // Forcing it just for yourself: an `events=` line in events.cfg (next to the
    // executable or in the persistent data folder), the DC_EVENTS environment variable,
    // or `-events`. Values: season names, `all`, or a comma list; `date=` picks the
    // seasons of that date.
    public static class SeasonEvents
    {
        // Forces the active seasons when set.
        public static EventSeason? Override;

        /// <summary>
        /// Holds the whole last successful event.state reply. It is null until one arrives and
        /// again whenever Tick runs offline.
        /// </summary>
        public static Dictionary<string, object> ServerState { get; private set; }
        static EventSeason serverSeasons;
        static float nextPoll;

        public static EventSeason Active
        {
            get
            {
                // The first matching source wins, so an Override beats the server, and the server
                // beats local settings only while online.
                if (Override.HasValue) return Override.Value;
                if (OnlineSession.Active && ServerState != null) return serverSeasons;
                if (Configured() is EventSeason forced) return forced;
                return ForDate(DateTime.UtcNow);
            }
        }

        /// <summary>
        /// True when any bit of s is active. With a combined mask, one matching season is enough.
        /// </summary>
        public static bool Is(EventSeason s) => (Active & s) != 0;

        public static EventSeason ForDate(DateTime d)
        {
            var active = EventSeason.None;
            // Month and day fold into one number, e.g. 8 December gives 1208 and 6 January gives
            // 106, so plain comparisons cover the ranges. Christmas wraps the year, hence the or.
            // Ranges may overlap: 20 October (1020) sets both Harvest and Halloween. Indy4 is
            // never set here.
            int md = d.Month * 100 + d.Day;
            if (md >= 1201 || md <= 106) active |= EventSeason.Christmas;
            if (md >= 201 && md <= 430) active |= EventSeason.Valentine;
            if (md >= 701 && md <= 831) active |= EventSeason.Summer;
            if (md >= 915 && md <= 1115) active |= EventSeason.Harvest;
            if (md >= 1015 && md <= 1107) active |= EventSeason.Halloween;
            if (md >= 601 && md <= 614) active |= EventSeason.Anniversary;
            return active;
        }

        public static EventSeason Parse(string list)
        {
            var s = EventSeason.None;
            // Tokens may be separated by commas, spaces, semicolons or bars. Null or empty input
            // yields None.
            foreach (var raw in (list ?? "").Split(new[] { ',', ' ', ';', '|' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string t = raw.Trim().ToLowerInvariant();
                // The token all ends parsing at once and returns these seven seasons, dropping
                // anything parsed before it.
                if (t == "all") return EventSeason.Christmas | EventSeason.Valentine | EventSeason.Halloween
                    | EventSeason.Harvest | EventSeason.Summer | EventSeason.Anniversary
                    | EventSeason.Indy4;
                if (t == "easter") t = "valentine";
                if (t == "xmas") t = "christmas";
                if (t == "anni" || t == "3year") t = "anniversary";
                // Tokens match enum names ignoring case. An unknown token adds nothing rather than
                // failing.
                foreach (EventSeason one in Enum.GetValues(typeof(EventSeason)))
                    if (one != EventSeason.None && one.ToString().ToLowerInvariant() == t) s |= one;
            }
            return s;
        }

        static EventSeason? Configured()
        {
            // configRead starts at -100, so the first call always reads. After that the setting is
            // reread at most every five seconds of real time.
            if (Time.realtimeSinceStartup - configRead > 5f || configRead < 0f)
            {
                configCache = ReadConfig();
                configRead = Time.realtimeSinceStartup;
            }
            string raw = configCache;
            // Blank or auto means no local override, so Active falls through to the date.
            if (string.IsNullOrWhiteSpace(raw) || raw.Trim().Equals("auto", StringComparison.OrdinalIgnoreCase))
                return null;
            // `date=2026-12-08` — what the event clock would run on that date, for checking
            // the atmosphere without waiting for December (this client's setting only).
            if (raw.StartsWith("date=", StringComparison.OrdinalIgnoreCase)
                && DateTime.TryParse(raw.Substring(5), CultureInfo.InvariantCulture,
                    DateTimeStyles.None, out var d))
                return ForDate(d);
            // Anything else is read as a season list, e.g. "halloween,xmas" gives Halloween and
            // Christmas.
            return Parse(raw);
        }

        /// <summary>
        /// Looks up any key the way events is looked up. First comes the DC_ variable named by the
        /// upper-cased key, e.g. DC_EVENTS for events. Then comes the first key= line of events.cfg
        /// in the persistent data folder, then in the folder holding Application.dataPath. File
        /// errors are swallowed and the next folder is tried; the result is null when nothing
        /// matches.
        /// </summary>
        public static string ConfigValue(string key)
        {
            string env = Environment.GetEnvironmentVariable("DC_" + key.ToUpperInvariant());
            if (!string.IsNullOrWhiteSpace(env)) return env.Trim();
            foreach (var dir in new[] { Application.persistentDataPath, Path.GetDirectoryName(Application.dataPath) })
                try
                {
                    string p = Path.Combine(dir ?? "", "events.cfg");
                    if (!File.Exists(p)) continue;
                    foreach (var line in File.ReadAllLines(p))
                    {
                        var t = line.Trim();
                        if (t.StartsWith(key + "=", StringComparison.OrdinalIgnoreCase))
                            return t.Substring(key.Length + 1).Trim();
                    }
                }
                catch (Exception) { }
            return null;
        }

        static float configRead = -100f;
        static string configCache;

        /// <summary>
        /// Sources in priority order are a -events argument with the value after it, then
        /// DC_EVENTS, then events.cfg. An events= line returns only its value, while a date= line
        /// is returned whole so Configured can recognise it. The first such line wins.
        /// </summary>
        static string ReadConfig()
        {
            string[] args = Environment.GetCommandLineArgs();
            for (int i = 0; i + 1 < args.Length; i++)
                if (args[i] == "-events") return args[i + 1];
            string env = Environment.GetEnvironmentVariable("DC_EVENTS");
            if (!string.IsNullOrWhiteSpace(env)) return env;
            // A small config file next to the game: one `key=value` per line; here only
            // `events=` and `date=` count. Lines starting with `#` are comments.
            foreach (var dir in new[] { Application.persistentDataPath, Path.GetDirectoryName(Application.dataPath) })
                try
                {
                    string p = Path.Combine(dir ?? "", "events.cfg");
                    if (!File.Exists(p)) continue;
                    foreach (var line in File.ReadAllLines(p))
                    {
                        var t = line.Trim();
                        if (t.StartsWith("#") || t.Length == 0) continue;
                        if (t.StartsWith("events=", StringComparison.OrdinalIgnoreCase))
                            return t.Substring(7);
                        if (t.StartsWith("date=", StringComparison.OrdinalIgnoreCase))
                            return t;
                    }
                }
                catch (Exception) { }
            return null;
        }

        public static void Refresh(Action done = null)
        {
            // Offline, it only calls done and leaves the cache untouched.
            if (!OnlineSession.Active) { done?.Invoke(); return; }
            OnlineSession.Instance.Net.Request("event.state", new Dictionary<string, object>(),
                m =>
                {
                    // A failed reply keeps the previous state and seasons; done runs either way.
                    if (MiniJson.B(m, "ok"))
                    {
                        ServerState = m;
                        // The seasons array is joined with commas and fed through Parse, so the
                        // server can use the same names and aliases as the local setting.
                        serverSeasons = Parse(string.Join(",", (MiniJson.L(m, "seasons") ?? new List<object>()).Select(x => x?.ToString())));
                    }
                    done?.Invoke();
                });
        }

        public static void Tick()
        {
            // Clearing here makes Active stop using server seasons as soon as the session ends.
            if (!OnlineSession.Active) { ServerState = null; return; }
            if (Time.unscaledTime < nextPoll) return;
            // The next poll time is set before the request goes out, so calls during the next 20
            // seconds don't start another.
            nextPoll = Time.unscaledTime + 20f;
            Refresh();
        }

        public static Dictionary<string, object> Shared(string key)
        {
            var s = ServerState;
            // Returns the named sub-object of the server reply, or null while there is no reply.
            return s == null ? null : MiniJson.O(s, key);
        }

        // Christmas (usevent42): the number of city masks with all ten bits set.
        public static int XmasCitiesDone
        {
            get
            {
                if (!Is(EventSeason.Christmas)) return 0;
                // 1023 has the ten low bits set, so a city counts only when every one of those
                // bits is on in its mask.
                return XmasTree.Masks().Count(m => (m & 1023) == 1023);
            }
        }

        /// <summary>
        /// Zero cities give no bonus; otherwise it is 20 plus 10 per city, e.g. three cities give
        /// 50.
        /// </summary>
        public static int XmasBonusPct => XmasCitiesDone == 0 ? 0 : 20 + 10 * XmasCitiesDone;
    }
}
