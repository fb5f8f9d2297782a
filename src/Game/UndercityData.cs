/*
 * Holds static data and rules for the Undercity mode. For builds and caches a Layout per city by
 * looking up map icons whose ids combine a city prefix with fixed per-city id offsets. HuvRows
 * lazily loads spawn rows from an xlt table, Wave filters those rows by city and stage, and Huv
 * resolves an id to a vehicle. Parse turns tag markup into paged Message objects. The remaining
 * members are constants and pure formulas for fees, the wave time cut, rewards and the clear
 * class.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;
using DriftCity.Core;

namespace DriftCity.Game
{
    public static class UndercityData
    {
        public const int BossStage = 5;
        public const int TowerSlots = 100;
        public const int RedHubCount = 10;
        public const int EntryFee = 2000;

        /// <summary>
        /// These tables are indexed by city index; slot 0 is never read because For only builds
        /// layouts for indexes 1..4.
        /// </summary>
        static readonly string[] Prefix = { null, "post_1st_", "post_2nd_", "post_3rd_", "post_4rd_" };
        static readonly int[] EntranceId = { 0, 784, 789, 791, 626 };
        static readonly int[] StartId = { 0, 785, 793, 792, 627 };
        static readonly int[] RedHubId = { 0, 810, 818, 817, 652 };
        static readonly int[] JumpId = { 0, 820, 828, 827, 662 };
        static readonly int[] BarrierId = { 0, 795, 803, 802, 637 };
        static readonly int[] MccId = { 0, 793, 801, 800, 635 };
        /// <summary>
        /// Lookups ignore case, and null results are cached too, so a city without a complete
        /// layout is not rebuilt on every call.
        /// </summary>
        static readonly Dictionary<string, Layout> layouts =
            new Dictionary<string, Layout>(StringComparer.OrdinalIgnoreCase);

        // null when the loaded archives have no drive-through hall here yet.
        public static Layout For(string city)
        {
            if (string.IsNullOrEmpty(city)) return null;
            Layout cached;
            if (layouts.TryGetValue(city, out cached)) return cached;
            int ci = CityMapInfo.CityIndex(city);
            Layout layout = null;
            if (ci >= 1 && ci <= 4)
            {
                var byId = new Dictionary<string, CityMapInfo.Icon>(StringComparer.OrdinalIgnoreCase);
                CityMapInfo.Icon Post(int n)
                {
                    CityMapInfo.Icon v;
                    // The id is the prefix plus a five-digit, zero-padded number, so n = 12 gives
                    // "00012"; a missing icon yields null.
                    return byId.TryGetValue(Prefix[ci] + n.ToString("00000"), out v) ? v : null;
                }
                foreach (CityMapInfo.Icon i in CityMapInfo.Icons(city))
                    if (!byId.ContainsKey(i.Id)) byId[i.Id] = i;
                layout = new Layout
                {
                    City = city, CityIndex = ci,
                    Entrance = Post(EntranceId[ci]),
                    Mcc = Post(MccId[ci]),
                    MccDirection = Post(MccId[ci] + 1)
                };
                for (int d = 0; d < 4; d++)
                {
                    layout.Starts[d] = Post(StartId[ci] + d);
                    // The four starts use consecutive ids, and their four direction markers use
                    // the next four ids.
                    layout.Directions[d] = Post(StartId[ci] + 4 + d);
                }
                for (int b = 0; b < 15; b++) layout.Barriers[b] = Post(BarrierId[ci] + b);
                for (int h = 0; h < RedHubCount; h++)
                {
                    layout.RedHubs[h] = Post(RedHubId[ci] + h);
                    layout.Jumps[h] = Post(JumpId[ci] + h);
                }
                // An incomplete layout becomes null, and that null is still cached below.
                if (!layout.Complete) layout = null;
            }
            layouts[city] = layout;
            return layout;
        }

        public sealed class Layout
        {
            public string City;
            public int CityIndex;
            public CityMapInfo.Icon Entrance, Mcc, MccDirection;
            public CityMapInfo.Icon[] Starts = new CityMapInfo.Icon[4];
            public CityMapInfo.Icon[] Directions = new CityMapInfo.Icon[4];
            public CityMapInfo.Icon[] Barriers = new CityMapInfo.Icon[15];
            public CityMapInfo.Icon[] RedHubs = new CityMapInfo.Icon[RedHubCount];
            public CityMapInfo.Icon[] Jumps = new CityMapInfo.Icon[RedHubCount];

            public bool Complete
            {
                get
                {
                    // Requires the entrance, all four starts, Mcc, at least 5 barriers and at
                    // least one red hub; directions and jumps may be missing.
                    return Entrance != null
                        && Starts.All(s => s != null)
                        && Mcc != null
                        && Barriers.Count(b => b != null) >= 5
                        && RedHubs.Count(r => r != null) > 0;
                }
            }

            // More players bring more barriers.
            public List<CityMapInfo.Icon> BarriersFor(int players)
            {
                // One or two players get 5 barriers, three get 10 and four or more get 15. Nulls
                // are removed after Take, so fewer may be returned.
                int total = Mathf.Clamp(players - 1, 1, 3) * 5;
                return Barriers.Take(total).Where(b => b != null).ToList();
            }

            // Yaw from one icon toward the next.
            public static Quaternion Facing(CityMapInfo.Icon from, CityMapInfo.Icon to)
            {
                if (from == null || to == null) return Quaternion.identity;
                // Height is ignored so the rotation is a pure yaw; points almost on top of each
                // other give the identity rotation.
                Vector3 d = to.Position - from.Position; d.y = 0f;
                return d.sqrMagnitude > 1e-4f ? Quaternion.LookRotation(d.normalized, Vector3.up) : Quaternion.identity;
            }
        }

        static List<HuvRow> huvRows;

        public static List<HuvRow> HuvRows
        {
            get
            {
                // Even an empty result is cached, so a missing or unreadable table is never
                // retried.
                if (huvRows != null) return huvRows;
                huvRows = new List<HuvRow>();
                GameFileSystem fs = DriftCityData.Files;
                // Tries both paths in order and stops at the first one that yields any rows.
                foreach (string path in new[] { "init\\uchuvparam.xlt", "data\\init\\uchuvparam.xlt" })
                {
                    if (fs == null || !fs.Exists(path)) continue;
                    try
                    {
                        XltTable t = XltTable.Parse(fs.Read(path), 2);
                        foreach (string[] f in t.Rows)
                        {
                            var row = new HuvRow
                            {
                                CityId = t.GetInt(f, "CityID", 0),
                                Stage = t.GetInt(f, "Stage", 0),
                                HuvId = t.GetInt(f, "HuvID", 0),
                                Level = t.GetInt(f, "Level", 0),
                                Num = t.GetInt(f, "Num", 0)
                            };
                            // Rows missing a city, stage, id or count are dropped; a Level of 0 is
                            // kept.
                            if (row.CityId > 0 && row.Stage > 0 && row.HuvId > 0 && row.Num > 0) huvRows.Add(row);
                        }
                    }
                    catch (Exception e) { Debug.LogWarning(path + ": " + e.Message); continue; }
                    if (huvRows.Count > 0) break;
                }
                return huvRows;
            }
        }

        public static List<HuvRow> Wave(int cityId, int stage)
        {
            return HuvRows.Where(r => r.CityId == cityId && r.Stage == stage).ToList();
        }

        // The racer a row spawns - the normal pool first, then the boss catalogue.
        public static VehicleInfo Huv(int uniqueId)
        {
            // Searches the normal pool first, so an id found in both pools resolves to the normal
            // entry.
            return GameTables.Huvs.FirstOrDefault(h => h.UniqueId == uniqueId)
                ?? GameTables.BossHuvs.FirstOrDefault(h => h.UniqueId == uniqueId);
        }

        // Unpaged markup is a single page; $name is replaced by the driver.
        public static Message Parse(string key, string markup, string driver = null)
        {
            var message = new Message { Key = key };
            List<string> page = new List<string>();
            // Text outside tags is ignored, and a null markup string gives an empty message.
            foreach (Match m in Tag.Matches(markup ?? ""))
            {
                // Tag names are matched case-insensitively; unknown tags are skipped.
                string tag = m.Groups[1].Value.ToLowerInvariant();
                string value = m.Groups[2].Value.Trim();
                switch (tag)
                {
                    case "ucimg": message.Image = value; break;
                    case "ucenter_img": message.Image = value; message.EntranceStyle = true; break;
                    case "ucname": case "name": message.Name = value; break;
                    case "ucmsg": case "text":
                        // The name comes from the driver argument, then the current profile's
                        // name, then "Driver".
                        page.Add(value.Replace("$name", driver ?? PlayerProfile.Current?.Name ?? "Driver"));
                        break;
                    case "next":
                        // Closes the current page; empty pages, such as from two "next" tags in a
                        // row, are not added.
                        if (page.Count > 0) message.Pages.Add(page);
                        page = new List<string>();
                        break;
                    case "ucsec":
                        // A value that fails to parse leaves Seconds at 0.
                        float.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out message.Seconds);
                        break;
                    case "btnaccept": message.Accept = true; break;
                }
            }
            if (page.Count > 0) message.Pages.Add(page);
            return message;
        }

        public static Message Text(string key) { return Parse(key, GameTables.Text(key)); }

        public sealed class HuvRow
        {
            public int CityId, Stage, HuvId, Level, Num;
            public override string ToString() { return "city " + CityId + " stage " + Stage + ": " + Num + " x " + HuvId + " lv " + Level; }
        }

        public sealed class Message
        {
            public string Key, Image, Name;
            public List<List<string>> Pages = new List<List<string>>();
            public float Seconds;
            public bool Accept, EntranceStyle;
            /// <summary>
            /// Flattens every page's lines into one newline-joined string.
            /// </summary>
            public string AllText { get { return string.Join("\n", Pages.SelectMany(p => p)); } }
        }

        [Serializable]
        public struct Score
        {
            public int Hubs, Jumps, Barriers, MainHub, Huvs, Boss, Hits;
            /// <summary>
            /// Sums the hub, jump, barrier, main hub and hit counts; Huvs and Boss are not
            /// included.
            /// </summary>
            public int PartyUc { get { return Hubs + Jumps + Barriers + MainHub + Hits; } }
        }

        public static int FeeFor(string city)
        {
            int ci = CityMapInfo.CityIndex(city);
            // Cities 1..4 map to 600, 1200, 2100 and 4200 (city 3 pays 2100); any other city pays
            // EntryFee.
            return ci >= 1 && ci <= 4 ? new[] { 600, 1200, 2100, 4200 }[ci - 1] : EntryFee;
        }

        public const float BossSeconds = 120f, BossSecondsPerJump = 6f;
        public const float HubPhaseSeconds = 300f, MainHubSeconds = 180f, HuvWaveSeconds = 240f;
        public const int MainHubAttempts = 3;
        public const float UfoBonusSeconds = 10f;

        public const float WavePar = 60f;
        public const float WaveCutMax = 20f;
        public static float WaveTimeCut(float waveSeconds)
        {
            // Every 2 seconds over par cuts one second, capped at 20: 90 s gives 15, 120 s gives
            // 20, and anything up to 60 s gives 0.
            return Mathf.Min(WaveCutMax, Mathf.Max(0f,
                Mathf.Floor((waveSeconds - WavePar) / 2f)));
        }

        public static (bool, bool) Badges(PlayerProfile p)
        {
            if (p == null) return (false, false);
            bool exp = ItemUse.HasBuff(p, "exp");
            string set = SetParts.CarSet(p, p.Car).Item1;
            // The second flag is true when CarSet names a set for the profile's current car.
            return (exp, set != null);
        }

        public static (long, long) Reward(int level, Score s, bool cleared, int fee = 2000)
        {
            // Example: 10 hubs, cleared at level 5, default fee. Exp is 150 + 1000 + 500 = 1650,
            // and money is 400 + 5000 + 1500 − 2000 = 4900.
            long exp = 15L * s.Hubs + 50L * s.Jumps + 40L * s.Barriers + 400L * s.MainHub + 120L * s.Huvs + 1500L * s.Boss
                + (cleared ? 1000L + 100L * level : 0L);
            // The fee is subtracted from the total, so a run with a low score can return negative
            // money.
            long money = 40L * s.Hubs + 150L * s.Jumps + 100L * s.Barriers + 1500L * s.MainHub + 400L * s.Huvs + 8000L * s.Boss
                + (cleared ? 5000L + 300L * level : 0L) - fee;
            return (exp, money);
        }

        public static int Class(bool cleared, int attempts, float seconds, bool mainHubDown)
        {
            // An uncleared run scores 1 if the main hub fell, else 0. A cleared run scores 4 for
            // one attempt within 720 s, 3 for two attempts within 960 s, and 2 otherwise.
            if (!cleared) return mainHubDown ? 1 : 0;
            if (attempts <= 1 && seconds <= 720f) return 4;
            if (attempts <= 2 && seconds <= 960f) return 3;
            return 2;
        }

        /// <summary>
        /// Group 1 is the tag name and group 2 is everything after it up to '&gt;', which Parse
        /// trims into the value.
        /// </summary>
        static readonly Regex Tag = new Regex(@"<(\w+)\s*([^>]*)>", RegexOptions.Compiled);
    }
}
