/*
 * Loads a city's ambient sound rows from init\env.xlt and plays them around the listener. EnvTable
 * parses and caches the rows once. It then splits one city's rows into Type 1 point sounds and
 * Type 2, 3 and 4 area groups made of polygon clusters. CityAmbience is a persistent singleton:
 * when the wanted city or the in-city state changes, Update rebuilds the AudioSources through
 * SetCity, then calls Tick each frame with the listener position and off-road state. Tick starts,
 * fades and stops each voice and toggles a shared rain loop, with all volumes following the global
 * SFX volume.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using DriftCity.Core;
using DriftCity.Game;
using UnityEngine;

namespace DriftCity
{
    // Per-city ambience: looped point sources and area sounds from init/env.xlt.
    public sealed class EnvSound
    {
        public int Row, Group, City, Type, Misc, Interval;
        public string Sid, File;
        public Vector3 Point;
        public float RadMin, RadMax;
        /// <summary>
        /// Derived from Group only, so every row of a group shares it: Group 5 gives 40006.
        /// </summary>
        public int SoundId { get { return 40001 + Group; } }
    }

    /// <summary>
    /// A polygon in the XZ plane with its vertices in table order; rows sharing Group and Misc form
    /// one cluster.
    /// </summary>
    public sealed class EnvCluster
    {
        public readonly List<Vector2> Points = new List<Vector2>();
        public int Misc;
        /// <summary>
        /// Splits the polygon into a fan of triangles (0, i-1, i) from Points[0] and tests each
        /// one. This covers convex polygons and any polygon whose every vertex is visible from
        /// Points[0]. For the square (0,0),(1,0),(1,1),(0,1) it tests (0,0),(1,0),(1,1) and then
        /// (0,0),(1,1),(0,1). A cluster with fewer than three points contains nothing.
        /// </summary>
        public bool Contains(Vector2 p)
        {
            if (Points.Count < 3) return false;
            for (var i = 2; i < Points.Count; i++)
                if (InTriangle(p, Points[0], Points[i - 1], Points[i])) return true;
            return false;
        }
        /// <summary>
        /// p is inside when the three edge cross products never have opposite signs, so either
        /// winding works, and a point on an edge or vertex (a zero product) counts as inside.
        /// </summary>
        private static bool InTriangle(Vector2 p, Vector2 a, Vector2 b, Vector2 c)
        {
            float c1 = Cross(p, a, b), c2 = Cross(p, b, c), c3 = Cross(p, c, a);
            bool hasNeg = c1 < 0 || c2 < 0 || c3 < 0, hasPos = c1 > 0 || c2 > 0 || c3 > 0;
            return !(hasNeg && hasPos);
        }
        /// <summary>
        /// Twice the signed area of triangle a, b, p: positive when p lies left of the line a→b.
        /// </summary>
        private static float Cross(Vector2 p, Vector2 a, Vector2 b)
        {
            return (b.x - a.x) * (p.y - a.y) - (b.y - a.y) * (p.x - a.x);
        }
    }

    /// <summary>
    /// One area sound whose type, interval and clip come from the first row seen for its group; it
    /// contains a point if any of its clusters does.
    /// </summary>
    public sealed class EnvGroup
    {
        public readonly List<EnvCluster> Clusters = new List<EnvCluster>();
        public int Group, Type, Interval;
        public string File;
        public bool Contains(Vector2 p)
        {
            return Clusters.Any(c => c.Contains(p));
        }
    }

    public static class EnvTable
    {
        private static List<EnvSound> rows;
        /// <summary>
        /// Parses the table on first use and caches the result, even an empty one. A missing file,
        /// no file system or a parse error (logged as a warning) leave an empty list, and
        /// ResetCache forces a reload on the next read.
        /// </summary>
        public static IReadOnlyList<EnvSound> All
        {
            get
            {
                if (rows != null) return rows;
                rows = new List<EnvSound>();
                var files = DriftCityData.Files;
                try
                {
                    if (files != null && files.Exists("init\\env.xlt"))
                        rows = Parse(XltTable.Parse(files.Read("init\\env.xlt"), 2));
                }
                catch (Exception e) { Debug.LogWarning("env.xlt: " + e.Message); }
                return rows;
            }
        }
        public static void ResetCache() { rows = null; }

        // The columns follow SID; the table's z, not y, is height.
        public static List<EnvSound> Parse(XltTable t)
        {
            // Missing or unparseable cells read as 0; floats use the invariant culture, so a dot
            // is always the decimal separator.
            Func<string[], int, float> f = (r, i) => i < r.Length &&
                float.TryParse(r[i].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : 0f;
            Func<string[], int, int> n = (r, i) => i < r.Length && int.TryParse(r[i].Trim(), out var v) ? v : 0;
            var list = new List<EnvSound>();
            var c = t.Col("SID");
            // Group is read from the column just before SID, so an SID index below 1 yields no
            // rows.
            if (c < 1) return list;
            for (var i = 0; i < t.Rows.Count; i++)
            {
                var row = t.Rows[i];
                // A row needs at least c+13 cells to be kept. Row stores its index among all table
                // rows, counting skipped ones.
                if (row.Length <= c + 12) continue;
                // Columns are read at fixed offsets from SID: cells c+4, c+5 and c+6 holding 10,
                // 20 and 3 give Point (10, 3, 20).
                list.Add(new EnvSound
                {
                    Row = i, Group = n(row, c - 1),
                    Sid = row[c].Trim(), File = row[c + 2].Trim(),
                    City = n(row, c + 3), Point = new Vector3(f(row, c + 4), f(row, c + 6), f(row, c + 5)),
                    RadMin = f(row, c + 7), RadMax = f(row, c + 8),
                    Type = n(row, c + 9), Misc = n(row, c + 10), Interval = n(row, c + 11)
                });
            }
            return list;
        }

        /// <summary>
        /// The returned number is matched against each row's City column.
        /// </summary>
        public static int CityNumber(string city)
        {
            return CityMapInfo.CityIndex(city);
        }
        /// <summary>
        /// Type 1 rows are fixed 3D emitters; the list is rebuilt from the cache on each call.
        /// </summary>
        public static List<EnvSound> Points(int city)
        {
            return All.Where(s => s.City == city && s.Type == 1).ToList();
        }
        /// <summary>
        /// Rows are merged by Group, and within a group by Misc, into clusters. Each row adds its
        /// XZ position as the next polygon vertex, so table order defines the polygon's shape. A
        /// group's Type, Interval and File come from its first row only.
        /// </summary>
        public static List<EnvGroup> Groups(int city)
        {
            var list = new List<EnvGroup>();
            foreach (var s in All.Where(s => s.City == city && (s.Type == 2 || s.Type == 3 || s.Type == 4)))
            {
                var g = list.FirstOrDefault(x => x.Group == s.Group);
                if (g == null) { g = new EnvGroup { Group = s.Group, Type = s.Type, Interval = s.Interval, File = s.File }; list.Add(g); }
                var cluster = g.Clusters.FirstOrDefault(x => x.Misc == s.Misc);
                if (cluster == null) { cluster = new EnvCluster { Misc = s.Misc }; g.Clusters.Add(cluster); }
                cluster.Points.Add(new Vector2(s.Point.x, s.Point.z));
            }
            return list;
        }
    }

    /// <summary>
    /// Owns every ambience AudioSource for the current city: point sources sit on child objects,
    /// while group and rain sources are components on its own object.
    /// </summary>
    public sealed class CityAmbience : MonoBehaviour
    {
        public const float PointFadeOut = 1f;
        public const float AreaFadeIn = 1.5f;
        public const float AreaFadeOut = 3f;
        /// <summary>
        /// A fading voice stops once its volume drops under this fraction of the current SFX
        /// volume.
        /// </summary>
        public const float StopBelow = 0.05f;

        private readonly List<PointVoice> points = new List<PointVoice>();
        private readonly List<GroupVoice> groups = new List<GroupVoice>();
        private static CityAmbience instance;
        private AudioSource rain;
        private string city;

        // Pin the listener, road state and city from outside.
        public static Vector3? ListenerOverride;
        public static bool? OffRoadOverride;
        public static string CityOverride;

        /// <summary>
        /// Null when there is no instance or no active city.
        /// </summary>
        public static string City { get { return instance ? instance.city : null; } }
        public static CityAmbience Instance { get { return instance; } }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void Boot() { Ensure(); }

        /// <summary>
        /// Creates a new object kept across scene loads when no live instance exists; Boot calls it
        /// once after the first scene loads.
        /// </summary>
        public static CityAmbience Ensure()
        {
            if (instance) return instance;
            var go = new GameObject("City Ambience");
            UnityEngine.Object.DontDestroyOnLoad(go);
            instance = go.AddComponent<CityAmbience>();
            return instance;
        }

        public int PlayingPoints { get { return points.Count(p => p.Playing); } }
        public int PlayingGroups { get { return groups.Count(g => g.Playing); } }
        public bool RainPlaying { get; private set; }
        /// <summary>
        /// Points are listed before groups, and a file appears once per playing voice.
        /// </summary>
        public IEnumerable<string> PlayingFiles
        {
            get
            {
                foreach (var p in points) if (p.Playing) yield return p.Row.File;
                foreach (var g in groups) if (g.Playing) yield return g.Group.File;
            }
        }
        public int PointCount { get { return points.Count; } }
        public int GroupCount { get { return groups.Count; } }

        /// <summary>
        /// With sound off, every fading voice is stopped at once, because the stop test also fires
        /// when the volume is zero.
        /// </summary>
        private static float Volume { get { return AudioLibrary.SoundOn ? AudioLibrary.SfxVolume : 0f; } }

        private void Update()
        {
            var flow = GameFlow.Instance;
            var inCity = flow && flow.InCity && !flow.InParkingLot;
            var want = CityOverride ?? (inCity ? flow.City : null);
            // A rebuild happens when the wanted city changes, or on entering or leaving the city
            // when no override is set, so returning from the parking lot to the same city rebuilds
            // the sources.
            if (want != city || (CityOverride == null && inCity != wasInCity))
            {
                wasInCity = inCity;
                SetCity(want);
            }
            if (city == null) return;
            var listener = ListenerPoint(flow);
            Tick(listener, OffRoad(flow), Time.deltaTime);
        }
        private float nextFind;
        private AudioListener listenerCache;
        private WeatherClock clockCache;
        private bool wasInCity;

        private void FindScene()
        {
            // Scene searches run at most once per unscaled second while a cached listener is
            // alive. Once it is destroyed, they run every frame until one is found.
            if (Time.unscaledTime < nextFind && listenerCache) return;
            nextFind = Time.unscaledTime + 1f;
            listenerCache = FindFirstObjectByType<AudioListener>();
            clockCache = FindFirstObjectByType<WeatherClock>();
        }
        /// <summary>
        /// Falls back from the override to the scene's AudioListener, then the player car, the main
        /// camera and finally the origin.
        /// </summary>
        private Vector3 ListenerPoint(GameFlow flow)
        {
            if (ListenerOverride != null) return ListenerOverride.Value;
            FindScene();
            var l = listenerCache; if (l) return l.transform.position;
            if (flow && flow.PlayerCar) return flow.PlayerCar.transform.position;
            return Camera.main ? Camera.main.transform.position : Vector3.zero;
        }
        /// <summary>
        /// Used only for Type 4 groups; sand and water surfaces do not count as off-road.
        /// </summary>
        private static bool OffRoad(GameFlow flow)
        {
            if (OffRoadOverride != null) return OffRoadOverride.Value;
            var car = flow ? flow.PlayerCar : null;
            var roads = car ? car.GetComponent<CarRoadState>() : null;
            return roads && roads.HasRoads && roads.OffRoad && !roads.Sand && !roads.Water;
        }

        /// <summary>
        /// Clear runs first, so the old city's sources go even when the new city is null or empty
        /// or data is unavailable, leaving ambience silent. Rows whose clip fails to load are
        /// skipped.
        /// </summary>
        public void SetCity(string newCity)
        {
            Clear();
            city = newCity;
            if (string.IsNullOrEmpty(newCity) || DriftCityData.Files == null) { city = null; return; }
            var c = EnvTable.CityNumber(newCity);
            foreach (var s in EnvTable.Points(c))
            {
                var clip = AudioLibrary.Wav("env/" + s.File);
                if (!clip) continue;
                var go = new GameObject("env " + s.Sid);
                go.transform.SetParent(transform, false);
                go.transform.position = s.Point;
                var src = go.AddComponent<AudioSource>();
                src.clip = clip;
                src.loop = true;
                src.playOnAwake = false;
                src.spatialBlend = 1f;
                src.rolloffMode = AudioRolloffMode.Linear;
                // minDistance is at least 1 and maxDistance at least one beyond it: RadMin 0 and
                // RadMax 0 give 1 and 2. Whether the sound plays at all is decided in Tick by
                // RadMax.
                src.minDistance = Mathf.Max(1f, s.RadMin);
                src.maxDistance = Mathf.Max(src.minDistance + 1f, s.RadMax);
                src.dopplerLevel = 0f;
                points.Add(new PointVoice { Row = s, Source = src });
            }
            foreach (var g in EnvTable.Groups(c))
            {
                var clip = AudioLibrary.Wav("env/" + g.File);
                if (!clip) continue;
                var src = gameObject.AddComponent<AudioSource>();
                src.clip = clip;
                // Only Type 3 loops; Types 2 and 4 are one-shots that Tick retriggers.
                src.loop = g.Type == 3;
                src.playOnAwake = false;
                src.spatialBlend = 0f;
                groups.Add(new GroupVoice { Group = g, Source = src });
            }
            rain = gameObject.AddComponent<AudioSource>();
            // The clip may fail to load; Tick checks it before playing.
            rain.clip = AudioLibrary.Wav("sfx/SID_RAIN");
            rain.loop = true;
            rain.playOnAwake = false;
            rain.spatialBlend = 0f;
        }

        /// <summary>
        /// Point sources are destroyed with their child object. Group and rain sources are only
        /// components on this object, which must survive.
        /// </summary>
        private void Clear()
        {
            foreach (var p in points) if (p.Source) Destroy(p.Source.gameObject);
            foreach (var g in groups) if (g.Source) Destroy(g.Source);
            if (rain) Destroy(rain);
            points.Clear();
            groups.Clear();
            rain = null;
            RainPlaying = false;
        }

        // Points fade out over 1s; areas fade in over 1.5s and out over 3s.
        public void Tick(Vector3 listener, bool offRoad, float dt)
        {
            // Read once per tick, so a change in SFX volume snaps every inside point to the new
            // level.
            var vol = Volume;
            foreach (var p in points)
            {
                var r = p.Row.RadMax;
                // Points test a 3D sphere of radius RadMax, while groups test XZ only.
                var inside = (p.Row.Point - listener).sqrMagnitude <= r * r;
                if (p.Playing)
                {
                    // Inside, a point jumps straight to full volume with no fade-in.
                    if (inside) { p.Fading = false; p.Volume = vol; }
                    else
                    {
                        p.Fading = true;
                        // Fades linearly from full to zero over PointFadeOut and stops under 5%:
                        // from full volume that takes about 0.95 s.
                        p.Volume = Mathf.MoveTowards(p.Volume, 0f, vol / PointFadeOut * dt);
                        if (p.Volume < vol * StopBelow || vol <= 0f)
                        { p.Playing = false; if (p.Source) p.Source.Stop(); }
                    }
                }
                else if (inside)
                {
                    p.Volume = vol;
                    p.Playing = true;
                    p.Fading = false;
                    if (p.Source) p.Source.Play();
                }
                if (p.Source) p.Source.volume = p.Volume;
            }
            var xz = new Vector2(listener.x, listener.z);
            var now = Time.unscaledTime;
            foreach (var g in groups)
            {
                // Type 4 ignores its polygons and fires while the car is off-road.
                var inside = g.Group.Type == 4 ? offRoad : g.Group.Contains(xz);
                g.Inside = inside;
                switch (g.Group.Type)
                {
                    case 2:
                    case 4:
                        // Playing clears by unscaled time once the clip length has passed,
                        // whatever the AudioSource reports.
                        if (g.Playing && now >= g.Ends) g.Playing = false;
                        // Leaving resets the timer to zero, so the first tick back inside fires at
                        // once.
                        if (!inside) { g.Timer = 0f; break; }
                        g.Timer -= dt;
                        // A retrigger needs both the interval elapsed and the previous clip ended:
                        // with Interval 10 and a 12 s clip, it replays at 12 s, not 10. Volume is
                        // set only at trigger time.
                        if (g.Timer < 0f && !g.Playing)
                        {
                            g.Timer = g.Group.Interval;
                            g.Volume = vol;
                            g.Playing = true;
                            g.Ends = now + (g.Source && g.Source.clip ? g.Source.clip.length : 0f);
                            if (g.Source) { g.Source.time = 0f; g.Source.volume = vol; g.Source.Play(); }
                        }
                        break;
                    case 3:
                        if (g.Playing)
                        {
                            // Type 3 enters at zero volume and rises by vol/1.5 per second,
                            // reaching full after 1.5 s.
                            if (inside) { g.FadingOut = false; g.Volume = Mathf.MoveTowards(g.Volume, vol, vol / AreaFadeIn * dt); }
                            else
                            {
                                g.FadingOut = true;
                                // From full volume, the fade-out reaches the 5% stop after about
                                // 2.85 s. Re-entering before then fades back in without restarting
                                // the clip.
                                g.Volume = Mathf.MoveTowards(g.Volume, 0f, vol / AreaFadeOut * dt);
                                if (g.Volume < vol * StopBelow || vol <= 0f)
                                { g.Playing = false; if (g.Source) g.Source.Stop(); }
                            }
                        }
                        else if (inside)
                        {
                            g.Volume = 0f;
                            g.Playing = true;
                            g.FadingOut = false;
                            if (g.Source) g.Source.Play();
                        }
                        if (g.Source) g.Source.volume = g.Volume;
                        break;
                }
            }
            // Rain needs the current look's rain flag, a WeatherClock that is not indoors (or none
            // found), and nonzero volume. clockCache is refreshed only through FindScene, which
            // ListenerOverride bypasses.
            var clock = clockCache; var want = OriginalLook.Current.Rain && !(clock && clock.Indoors) && vol > 0f;
            // Play and Stop are called only when the wanted state changes; RainPlaying follows
            // that state even without a clip.
            if (want != RainPlaying)
            {
                RainPlaying = want;
                if (rain && rain.clip) { if (want) rain.Play(); else rain.Stop(); }
            }
            if (rain) rain.volume = vol;
        }

        /// <summary>
        /// Clears the static reference so Ensure can create a replacement.
        /// </summary>
        private void OnDestroy() { if (instance == this) instance = null; }

        private sealed class PointVoice
        {
            public EnvSound Row;
            public AudioSource Source;
            public bool Fading;
            public bool Playing;
            public float Volume;
        }

        private sealed class GroupVoice
        {
            public EnvGroup Group;
            public AudioSource Source;
            /// <summary>
            /// Seconds until the next one-shot may fire; reset to Interval on each trigger.
            /// </summary>
            public float Timer;
            public float Volume;
            /// <summary>
            /// Unscaled time at which the current one-shot counts as finished.
            /// </summary>
            public float Ends;
            public bool Inside;
            public bool FadingOut;
            public bool Playing;
        }
    }
}
