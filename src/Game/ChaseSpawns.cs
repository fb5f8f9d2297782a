/*
 * Loads each city's chase spawn points from its chasespawnlist.text into Point records holding a
 * pivot and slot positions, and caches the list per city name. For then names the points from
 * init\chasespawn.xlt, whose rows are keyed by the city's index from CityIndex and the point id;
 * that table is read once and shared by every city. Pick draws a random point at a chosen flat
 * distance from a position.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using DriftCity.Core;
using UnityEngine;


namespace DriftCity.Game
{
    // =====================================================================
    //  Each city ships "<city>/chasespawnlist.text": fixed spawn POINTS
    //  dotted around the map.  Each point carries a pivot position and a
    //  cluster of slots.
    //  File layout:
    //    count, then per point:  [id] / pivot x y z / [name] / count / slots...
    // =====================================================================
    public static class ChaseSpawns
    {
        /// <summary>
        /// Filled once by Names; it is null only until the first lookup, and after that even a
        /// failed read leaves it empty and cached.
        /// </summary>
        private static System.Collections.Generic.Dictionary<System.ValueTuple<int, int>, string> names;

        /// <summary>
        /// Maps a city name to the index used in the name table; any other name gives -1, which
        /// matches only rows that carry -1.
        /// </summary>
        private static int CityIndex(string city)
        {
            switch (city)
            {
                case "moonpalace":
                    return 0;
                case "koinonia":
                    return 1;
                case "cras":
                    return 2;
                case "oros":
                    return 3;
                default:
                    return -1;
            }
        }

        public sealed class Point
        {
            public int Id;
            public Vector3 Pivot;
            public readonly List<Vector3> Slots = new List<Vector3>();
            public string Name;
        }

        private static readonly Dictionary<string, List<Point>> cache = new Dictionary<string, List<Point>>();

        /// <summary>
        /// A null or empty city yields a fresh empty list that is not cached; otherwise later calls
        /// return the same list instance, so callers that change it change the cache.
        /// </summary>
        public static List<Point> For(string city)
        {
            if (string.IsNullOrEmpty(city))
            {
                return new List<Point>();
            }
            List<Point> hit;
            if (cache.TryGetValue(city, out hit))
            {
                return hit;
            }
            List<Point> list = new List<Point>();
            try
            {
                GameFileSystem files = DriftCityData.Files;
                string path = city + "\\chasespawnlist.text";
                if (files != null && files.Exists(path))
                {
                    list = Parse(files.Read(path));
                }
                // init/chasespawn.xlt names the points; match by city index and point id
                int ci = CityIndex(city);
                foreach (Point p in list)
                {
                    string n;
                    if (Names().TryGetValue(new System.ValueTuple<int, int>(ci, p.Id), out n))
                    {
                        p.Name = n;
                    }
                }
            }
            catch (System.Exception e)
            {
                UnityEngine.Debug.LogWarning("chasespawnlist: " + e.Message);
            }
            // Cached even when the file is missing or parsing threw, so a bad city is not retried
            // and stays empty.
            cache[city] = list;
            return list;
        }

        private static System.Collections.Generic.Dictionary<System.ValueTuple<int, int>, string> Names()
        {
            if (names != null)
            {
                return names;
            }
            names = new System.Collections.Generic.Dictionary<System.ValueTuple<int, int>, string>();
            try
            {
                GameFileSystem files = DriftCityData.Files;
                if (files == null || !files.Exists("init\\chasespawn.xlt"))
                {
                    return names;
                }
                foreach (string[] r in XltTable.Parse(files.Read("init\\chasespawn.xlt"), 4).Rows)
                {
                    int ci, pi;
                    // Rows need at least four columns, with integer city and point ids in columns
                    // 1 and 2; a later row with the same pair replaces the earlier name.
                    if (r.Length > 3 && int.TryParse(r[1].Trim(), out ci) && int.TryParse(r[2].Trim(), out pi))
                    {
                        names[new System.ValueTuple<int, int>(ci, pi)] = r[3].Trim();
                    }
                }
            }
            catch (System.Exception e)
            {
                UnityEngine.Debug.LogWarning("chasespawn.xlt: " + e.Message);
            }
            return names;
        }

        /// <summary>
        /// Reads the first three whitespace-separated numbers before any // comment in invariant
        /// culture, so decimal points parse the same in every locale; extra numbers are ignored.
        /// </summary>
        private static bool Vec(string line, out Vector3 v)
        {
            v = Vector3.zero;
            string[] p = line.Split(new string[] { "//" }, StringSplitOptions.None)[0]
                .Split(new char[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
            if (p.Length < 3)
            {
                return false;
            }
            float x, y, z;
            if (!float.TryParse(p[0], NumberStyles.Float, CultureInfo.InvariantCulture, out x)
                || !float.TryParse(p[1], NumberStyles.Float, CultureInfo.InvariantCulture, out y)
                || !float.TryParse(p[2], NumberStyles.Float, CultureInfo.InvariantCulture, out z))
            {
                return false;
            }
            v = new Vector3(x, z, y);   // file order x y z -> Unity x y z with y/z swapped
            return true;
        }

        /// <summary>
        /// Returns -1 for anything that is not a single integer before a // comment, and callers
        /// treat -1 as absent.
        /// </summary>
        private static int Num(string line)
        {
            int n;
            return int.TryParse(line.Split(new string[] { "//" }, StringSplitOptions.None)[0].Trim(), out n) ? n : -1;
        }

        public static List<Point> Parse(byte[] data)
        {
            List<Point> pts = new List<Point>();
            string[] raw = Encoding.ASCII.GetString(data).Split('\n');
            List<string> lines = new List<string>();
            foreach (string l in raw)
            {
                lines.Add(l.Trim('\r', ' '));
            }
            // find the first point: an id line followed by its pivot line
            int i = 0;
            // Skips header lines until a line holding an integer is followed by a line holding a
            // vector; for example, with lines "3", "12", "10 20 5" the loop stops at "12", and the
            // "3" before it becomes the point count.
            while (i + 1 < lines.Count && (Num(lines[i]) < 0 || Vec(lines[i], out _) || !Vec(lines[i + 1], out _)))
            {
                i++;
            }
            int count = i > 0 ? Num(lines[i - 1]) : -1;
            if (count < 0)
            {
                // With no count line before the first point, parsing runs until the lines run out.
                count = 1000;
            }
            // Each point needs four lines: its id, its pivot, a name line that is skipped here,
            // and its slot count.
            for (int p = 0; p < count && i + 3 < lines.Count; p++)
            {
                Point pt = new Point();
                pt.Id = Num(lines[i]);
                // A pivot that does not parse ends the whole parse, keeping only the points
                // already read.
                if (!Vec(lines[i + 1], out pt.Pivot))
                {
                    break;
                }
                pt.Name = "Point " + pt.Id;
                int slots = Num(lines[i + 3]);
                i += 4;
                for (int s = 0; s < slots && i + 1 < lines.Count; s++, i += 2)
                {
                    Vector3 v;
                    if (Vec(lines[i], out v))
                    {
                        pt.Slots.Add(v);
                    }
                }
                pts.Add(pt);
            }
            return pts;
        }

        /// <summary>Pick a spawn point some distance from the player so the chase builds.</summary>
        public static Point Pick(string city, Vector3 from, float min = 250f, float max = 1200f)
        {
            List<Point> all = For(city);
            if (all.Count == 0)
            {
                return null;
            }
            // Distance comes from MissionPosts.Flat and both bounds are inclusive; when no point
            // lies in range, every point is a candidate.
            List<Point> near = all.FindAll(delegate(Point p)
            {
                float d = MissionPosts.Flat(p.Pivot, from);
                return d >= min && d <= max;
            });
            List<Point> pool = near.Count > 0 ? near : all;
            return pool[UnityEngine.Random.Range(0, pool.Count)];
        }
    }
}
