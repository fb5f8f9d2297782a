/*
 * Holds fixed map geometry for each city and for two parking levels, and turns Unity world
 * positions into map fractions, cropped-atlas UVs and per-zoom scales. CityIndex maps a city name
 * to a slot in the static Cities table. Parking levels are picked by a basement flag or by an
 * image name. Icon tables are read from UTF-16 .tdf files through TdfRows, turned into Icon
 * records, and cached per table name for the life of the process. Stations filters and orders
 * those cached icons.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using DriftCity.Core;
using UnityEngine;

namespace DriftCity.Game
{
    /// <summary>
    /// The city maps: per city (and per parking level) the world bounds, the
    /// overview atlas with its crop, the zoom levels, and the icon tables.
    ///
    ///   tex = (fracX*W, fracY*H) - crop0     where fracY = 1 - (z - YMin)/Height
    ///   uv  = tex / cropSize
    /// </summary>
    public sealed class CityMapInfo
    {
        /// <summary>
        /// Slots 1 to 5 hold the cities; both parking levels use 0.
        /// </summary>
        public readonly int Index;
        public readonly string Image;
        /// <summary>
        /// X bounds apply to Unity x, and Y bounds apply to Unity z, as Fraction shows.
        /// </summary>
        public readonly float XMin, YMin, XMax, YMax;
        /// <summary>
        /// TexW and TexH are the atlas size; X0, Y0, X1 and Y1 are the crop rectangle in texels.
        /// Taipei crops 410..768 by 368..827.
        /// </summary>
        public readonly int TexW, TexH, X0, Y0, X1, Y1;
        /// <summary>The zoom level the map opens at.</summary>
        public readonly int DefaultZoom;

        /// <summary>Zoom factors by level.</summary>
        public static readonly float[] Zoom = { 1f, 2f, 3f, 4f, 5.5f, 8f, 10f };
        /// <summary>
        /// UvRadius multiplies this by the zoom factor; PixelsPerFraction feeds PixelsPerUnit.
        /// </summary>
        public const float UvPerZoom = 0.0575f;
        public const float DiscRadius = 103.5f;
        public const int DiscVertices = 50;
        public const float MaskUvSpan = 0.9159664f;
        public const float IconRadius = 90f;
        public const float IconRimX = 95f;
        public const float IconRimY = 95f;
        public const float PixelsPerFraction = 1800f;

        /// <summary>
        /// Private, so instances come only from the static tables.
        /// </summary>
        CityMapInfo(int index, string image, float xmin, float ymin, float xmax, float ymax,
                    int tw, int th, int x0, int y0, int x1, int y1, int zoom)
        {
            Index = index; Image = image; XMin = xmin; YMin = ymin; XMax = xmax; YMax = ymax;
            TexW = tw; TexH = th; X0 = x0; Y0 = y0; X1 = x1; Y1 = y1; DefaultZoom = zoom;
        }

        // Indices: moonpalace=1 koinonia=2 cras=3 oros=4 taipei=5.
        public static int CityIndex(string city)
        {
            // The match ignores case; null is treated as empty and falls to -1.
            switch ((city ?? "").ToLowerInvariant())
            {
                case "moonpalace": return 1;
                case "koinonia": return 2;
                case "cras": return 3;
                case "oros": return 4;
                case "taipei": return 5;
                default: return -1;
            }
        }

        /// <summary>City geometry (moonpalace, koinonia, cras, oros, taipei).</summary>
        public static CityMapInfo ForCity(string city)
        {
            int index = CityIndex(city);
            // Both -1 and 0 give null, so slot 0 is never returned.
            return index <= 0 ? null : Cities[index];
        }

        public static CityMapInfo ForParking(bool basement) { return basement ? ParkingB1 : Parking1F; }

        public static CityMapInfo ForParkingImage(string mapImage)
        {
            // Any name containing "b1" in any case, such as "_parkingB1.dds", picks the basement.
            // Null picks 1F.
            return ForParking(mapImage != null && mapImage.ToLowerInvariant().Contains("b1"));
        }

        public float Width { get { return XMax - XMin; } }
        public float Height { get { return YMax - YMin; } }

        /// <summary>
        /// Unity world (x, 0, z) -> fractions of the map bounds, (0,0) top-left, (1,1) bottom-right.
        /// </summary>
        public Vector2 Fraction(Vector3 unityPos)
        {
            // For moonpalace, the point x=-8169, z=3980 maps to (0,0), the top-left corner.
            return new Vector2((unityPos.x - XMin) / Width,
                1f - (unityPos.z - YMin) / Height);
        }

        /// <summary>
        /// The UV of a world point inside the cropped atlas. Denominators are the crop.
        /// </summary>
        public Vector2 TexUv(Vector3 unityPos)
        {
            // For taipei (19900 by 15480), the point x=9950, z=7740 gives fx=fy=0.5 and
            // tex=(512,512). That yields u=(512-410)/358≈0.285 and v=(512-368)/459≈0.314.
            float fx = (unityPos.x - XMin) / Width, fy = 1f - (unityPos.z - YMin) / Height;
            return new Vector2((fx * TexW - X0) / (X1 - X0), (fy * TexH - Y0) / (Y1 - Y0));
        }

        /// <summary>UV mask radius at a zoom level.</summary>
        public float UvRadius(int zoom) { return Zoom[Mathf.Clamp(zoom, 0, Zoom.Length - 1)] * UvPerZoom; }

        /// <summary>v-over-u extent ratio.</summary>
        public float VRadiusScale { get { return Width / Height; } }

        /// <returns>Texels over unit, per axis.</returns>
        public Vector2 PixelsPerUnit(int zoom)
        {
            // The zoom is clamped to levels 0..6, and both axes divide by Width. For moonpalace at
            // level 1: 1800/2/16251 ≈ 0.0554.
            float span = PixelsPerFraction / Zoom[Mathf.Clamp(zoom, 0, Zoom.Length - 1)] / Width;
            // Each axis is scaled by atlas size over crop size, which is 1 when the crop is the
            // whole atlas.
            return new Vector2(span * TexW / (X1 - X0), span * TexH / (Y1 - Y0));
        }

        /// <summary>
        /// The name a city's icon_*_client.tdf is stored under.
        /// </summary>
        public static string IconTableName(string city)
        {
            // Follows CityIndex; index 3 yields "craspeda" rather than "cras".
            switch (CityIndex(city))
            {
                case 1: return "moonpalace";
                case 2: return "koinonia";
                case 3: return "craspeda";
                case 4: return "oros";
                case 5: return "taipei";
                default: return null;
            }
        }

        public sealed class Icon
        {
            /// <summary>
            /// Kind is Id without trailing digits or an underscore before them, so "shop_12" gives
            /// "shop".
            /// </summary>
            public string Id, Kind, Name;
            public Vector3 Position;          // engine (X, Y, Z) - Y is height
            public bool Shown;
            /// <summary>
            /// Taken from the fifth field; it is 0 when that field is absent or does not parse.
            /// </summary>
            public int Value;
            public bool IsStation { get { return StationNumber > 0; } }

            public int StationNumber
            {
                get
                {
                    // Only a single digit matches. "Station 12" is not a station, and "Station 0"
                    // gives 0, so it is not one either.
                    var m = Regex.Match(Name ?? "", @"^Station (\d)$");
                    return m.Success ? int.Parse(m.Groups[1].Value) : 0;
                }
            }

            public override string ToString()
            {
                return string.Format("{0} '{1}' {2}", Id, Name, Position);
            }
        }

        /// <summary>
        /// Keyed by table name and never cleared. An empty list is cached when nothing loads, and
        /// callers receive the cached list itself.
        /// </summary>
        static readonly Dictionary<string, List<Icon>> iconCache = new Dictionary<string, List<Icon>>();

        public static List<Icon> Icons(string city)
        {
            string table = IconTableName(city);
            if (table == null) return new List<Icon>();
            List<Icon> hit;
            if (iconCache.TryGetValue(table, out hit)) return hit;

            var icons = new List<Icon>();
            var files = DriftCityData.Files;
            // Tried in order; the first file that exists and parses without throwing wins.
            string[] candidates = {
                $"data\\world\\data\\icon_{table}_client.tdf",
                $"world\\data\\icon_{table}_client.tdf",
                $"data\\icon_{table}_client.tdf",
            };
            foreach (var rel in candidates)
            {
                // With no file system every candidate is skipped, and an empty list is cached.
                if (files == null || !files.Exists(rel)) continue;
                try
                {
                    var rows = TdfRows(files.Read(rel));
                    foreach (var f in rows)
                    {
                        // Rows need at least three fields and a non-empty id.
                        if (f.Length < 3 || string.IsNullOrEmpty(f[0])) continue;
                        // The first three numbers of the third field are used. The second becomes
                        // Z and the third becomes Y.
                        var nums = Regex.Matches(f[2], @"-?\d+(?:\.\d+)?");
                        float F(int i) { return float.Parse(nums[i].Value, CultureInfo.InvariantCulture); }
                        // F is only called after this check guarantees three numbers.
                        if (nums.Count < 3) continue;
                        // A failed parse leaves v at 0.
                        int.TryParse(f.Length > 4 ? f[4] : "0", out var v);
                        icons.Add(new CityMapInfo.Icon {
                            Id = f[0],
                            Kind = Regex.Replace(f[0], @"_?\d+$", ""),
                            Name = f[1],
                            Position = new Vector3(F(0), F(2), F(1)),
                            Shown = f.Length > 3 && f[3].Trim().Equals("true", StringComparison.OrdinalIgnoreCase),
                            Value = v,
                        });
                    }
                }
                catch (Exception e) { Debug.LogWarning($"icon table {rel}: {e.Message}"); icons.Clear(); continue; }
                // Reached only when a file parsed fully. After an exception the partial icons are
                // cleared and the next candidate is tried.
                break;
            }
            iconCache[table] = icons;
            return icons;
        }

        /// <summary>The tdf as string[] rows of UTF-16 fields.</summary>
        public static List<string[]> TdfRows(byte[] d)
        {
            var rows = new List<string[]>();
            // Inputs under 32 bytes give no rows.
            if (d == null || d.Length < 32) return rows;
            // A "BM" prefix moves the header to the offset stored at byte 2; otherwise the header
            // starts at 0.
            int head = (d[0] == 'B' && d[1] == 'M') ? BitConverter.ToInt32(d, 2) : 0;
            if (head < 0 || head + 24 > d.Length) return rows;
            // end closes the last cell, which has no following offset.
            int end = BitConverter.ToInt32(d, head + 12);
            int cols = BitConverter.ToInt32(d, head + 16);
            int count = BitConverter.ToInt32(d, head + 20);
            // Offsets are per cell, not per row.
            int Off(int i) { return i >= cols * count ? end : BitConverter.ToInt32(d, head + 24 + i * 4); }
            // The long arithmetic keeps cols*count*4 from overflowing before the length check.
            if (cols <= 0 || count < 0 || head + 24 + (long)cols * count * 4 > d.Length) return rows;

            for (int row = 0; row < count; row++)
            {
                var fields = new string[cols];
                for (int f = 0; f < cols; f++)
                {
                    // Offsets are relative to head, and cell i runs up to Off(i+1). With cols=5
                    // and count=2, row 1 field 4 is cell 9 and ends at Off(10), which is end.
                    int a = head + Off(row * cols + f), b = head + Off(row * cols + f + 1);
                    // An out-of-range or reversed span gives an empty field instead of throwing.
                    if (a < 0 || b > d.Length || b < a)
                        fields[f] = "";
                    else
                    {
                        // The length is rounded down to even, since Encoding.Unicode reads 2-byte
                        // units.
                        var s = Encoding.Unicode.GetString(d, a, (b - a) & ~1);
                        // Text stops at the first NUL.
                        int z = s.IndexOf('\0');
                        fields[f] = z >= 0 ? s.Substring(0, z) : s;
                    }
                }
                rows.Add(fields);
            }
            return rows;
        }

        /// <summary>
        /// The icons named "Station N", sorted by N.
        /// </summary>
        public static List<Icon> Stations(string city)
        {
            // FindAll builds a new list, so sorting it leaves the cache untouched.
            var s = Icons(city).FindAll(i => i.IsStation);
            // List.Sort is not stable, so icons with equal numbers have no set order.
            s.Sort((a, b) => a.StationNumber.CompareTo(b.StationNumber));
            return s;
        }

        // Indexed by CityIndex; slot 0 is unused.
        static readonly CityMapInfo[] Cities = {
            null,
            new CityMapInfo(1, "_moonpalace.dds", -8169, -5379, 8082, 3980, 1024, 512, 0, 0, 1024, 512, 1),
            new CityMapInfo(2, "_koinonia.dds",           0,      0, 10046, 14511, 1024, 1024, 0, 0, 1024, 1024, 1),
            new CityMapInfo(3, "_cras.dds",           0,      0, 10000,  8063, 1024, 1024, 0, 0, 1024, 1024, 1),
            new CityMapInfo(4, "_oros.dds",         644,    390, 12656, 14786, 1024, 1024, 0, 0, 1024, 1024, 1),
            new CityMapInfo(5, "_taipei.dds",      0,      0, 19900, 15480, 1024, 1024, 410, 368, 768, 827, 1),
        };
        /// <summary>
        /// Parking bounds are centred on the origin, and the map opens at zoom level 3.
        /// </summary>
        static readonly CityMapInfo Parking1F = new CityMapInfo(0, "_parking.dds", -461, -461, 461, 461, 1024, 1024, 0, 0, 1024, 1024, 3);
        static readonly CityMapInfo ParkingB1   = new CityMapInfo(0, "_parkingB1.dds",  -357, -380, 357, 380, 1024, 1024, 0, 0, 1024, 1024, 3);
    }
}
