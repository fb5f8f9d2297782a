/*
 * Loads a city's road graph from its .tcs file and turns it into numbered lane picks. For parses
 * the file once per city and caches the result, a null one included. Parse finds the top record,
 * lets Scan gather every tagged record into a tag-to-offsets table, and then reads roads, end
 * nodes, junction lane lists, lane endpoints and junctions in that order, since later steps look
 * up earlier results. TowerPicks walks a parsed map's junctions and gives one lane of each usable
 * road per slot, leaving out the roads Skipped lists for the city.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using DriftCity.Core;

namespace DriftCity.Game
{
    /// <summary>
    /// The road graph of a city's `.tcs` file: roads with their two lane sides,
    /// the nodes they end at, and the lane endpoints.
    ///
    /// Every payload is a sequence of `{ uint tag, int size }` records; a tag whose
    /// low 12 bits are zero is a container that is scanned for nested records.
    /// </summary>
    public static class UndercityRoads
    {
        /// <summary>
        /// StartNode and EndNode stay -1 when no usable node record reaches the road.
        /// </summary>
        public sealed class Road
        {
            public int Index;
            public int StartNode = -1;
            public int EndNode = -1;
            public int[] LanesA = Array.Empty<int>();
            public int[] LanesB = Array.Empty<int>();
        }

        /// <summary>Road indices that are never used for picks in the given city.</summary>
        public static int[] Skipped(int cityIndex)
        {
            return cityIndex switch
            {
                1 => new[] { 9, 90 },
                2 => new[] { 170, 171 },
                3 => new[] { 18, 52, 125 },
                4 => new[] { 85, 84, 21 },
                _ => Array.Empty<int>(),
            };
        }

        /// <summary>
        /// Roads holds Road.Index values, not list positions; a lane whose road is not found adds
        /// nothing, and the same road may appear more than once.
        /// </summary>
        public sealed class Junction
        {
            public int Index;
            public int Node;
            public readonly List<int> Roads = new List<int>();
        }

        public sealed class Map
        {
            public readonly List<Road> Roads = new List<Road>();
            public readonly List<Junction> Junctions = new List<Junction>();
        }

        static readonly Dictionary<string, Map> cache = new Dictionary<string, Map>();

        public static Map For(string city)
        {
            if (string.IsNullOrEmpty(city)) return null;
            // A cached null is returned too, so a missing or unreadable file is not read again.
            if (cache.TryGetValue(city, out var m)) return m;
            try
            {
                var files = DriftCityData.Files;
                var path = city + "\\" + city + ".tcs";
                m = files != null && files.Exists(path) ? Parse(files.Read(path)) : null;
            }
            catch (Exception e)
            {
                Debug.LogWarning("Undercity road map: " + e.Message);
                m = null;
            }
            cache[city] = m;
            return m;
        }

        /// <summary>
        /// Reads the k-th 32-bit int after offset at, so k = 5 reads the bytes at at + 20.
        /// </summary>
        static int I(byte[] d, int at, int k) => BitConverter.ToInt32(d, at + 4 * k);

        /// <summary>Collects every record, also those nested in containers up to
        /// three levels deep.</summary>
        static void Scan(int p, int end, int depth, ref Scanned a)
        {
            // A size under 8 or one running past the end stops this level and drops its remaining
            // siblings, while outer levels carry on after the container.
            while (p + 8 <= end)
            {
                uint tag = BitConverter.ToUInt32(a.d, p);
                int size = BitConverter.ToInt32(a.d, p + 4);
                if (size < 8 || p + size > end) return;
                // At depth 3 a container tag is stored as an ordinary record; stored offsets point
                // past the 8-byte header, so len is the payload size.
                if ((tag & 0xFFF) == 0 && depth < 3) Scan(p + 8, p + size, depth + 1, ref a);
                else
                {
                    if (!a.recs.TryGetValue(tag, out var list)) a.recs[tag] = list = new List<(int, int)>();
                    list.Add((p + 8, size - 8));
                }
                p += size;
            }
        }

        public struct Pick
        {
            public int Slot;
            public int LaneId;
            public int Road;
            public bool SideA;
        }

        /// <summary>Reads roads, their end nodes, lane endpoints and junctions. A road
        /// is assigned to a junction when it ends at the junction's node; where the
        /// junction lists lanes, the road whose lanes lie nearest is taken.</summary>
        public static Map Parse(byte[] d)
        {
            var m = new Map();
            var a = new Scanned { d = d };
            int from = -1;
            // Scanning starts after the first header between offsets 8 and 0x100 holding the int 5
            // and a size reaching exactly to the end of the data; without one the map is empty.
            for (int i = 8; i + 16 < a.d.Length && i < 0x100; i++)
                if (BitConverter.ToInt32(a.d, i) == 0x5 &&
                    BitConverter.ToInt32(a.d, i + 4) == a.d.Length - i) { from = i + 8; break; }
            if (from < 0) return m;
            a.recs = new Dictionary<uint, List<(int, int)>>();
            Scan(from, a.d.Length, 0, ref a);

            foreach (var (at, len) in R(RoadTag, ref a))
                if (len >= 20)
                {
                    var index = I(a.d, at, 1);
                    int n = I(a.d, at, 2), nA = I(a.d, at, 3), nB = I(a.d, at, 4);
                    // Payload words are 1 index, 2 lane count n, 3 and 4 the side counts, then n
                    // lane ids; n = 3 needs at least 20 + 12 = 32 bytes.
                    if (n < 0 || n > 64 || nA + nB != n || 20 + 4 * n > len) continue;
                    var r = new Road { Index = index, LanesA = new int[nA], LanesB = new int[nB] };
                    for (int k = 0; k < nA; k++) r.LanesA[k] = I(a.d, at, 5 + k);
                    for (int k = 0; k < nB; k++) r.LanesB[k] = I(a.d, at, 5 + nA + k);
                    m.Roads.Add(r);
                }

            // A road's own two end nodes, one record per road in road order.
            var nodeRecords = R(RoadNodesTag, ref a);
            // Surplus records or roads are ignored, and a record under 24 bytes leaves that road's
            // nodes at -1.
            for (int k = 0; k < nodeRecords.Count && k < m.Roads.Count; k++)
            {
                var (at, len) = nodeRecords[k];
                if (len < 24) continue;
                // A name reference shifts the node ids by one.
                bool name = I(a.d, at, 1) == 1;
                m.Roads[k].StartNode = I(a.d, at, (name ? 3 : 2) + 1);
                m.Roads[k].EndNode = I(a.d, at, (name ? 3 : 2) + 2);
            }

            var junctions = new Dictionary<int, int[]>();
            foreach (var (at, len) in R(CroadLanesTag, ref a))
                if (len >= 20)
                {
                    int nlanes = I(a.d, at, 2);
                    if (nlanes < 0 || nlanes > 64 || 20 + 4 * nlanes > len) continue;
                    var lanes = new int[nlanes];
                    for (int k = 0; k < nlanes; k++) lanes[k] = I(a.d, at, 5 + k);
                    // A later list with the same id replaces an earlier one.
                    junctions[I(a.d, at, 1)] = lanes;
                }

            var ends = new Dictionary<int, (Vector3 a, Vector3 b)>();
            foreach (var (at, len) in R(LaneTag, ref a))
                if (len >= 16)
                {
                    int n = I(a.d, at, 3);
                    if (n < 2 || n > 64 || 16 + 12 * n > len) continue;
                    var lane = I(a.d, at, 1);
                    // Only the first and last points are kept: 12-byte points start at payload
                    // offset 16, so point n - 1 is at 16 + 12(n - 1).
                    ends[lane] = (Vec(a.d, at, 0), Vec(a.d, at, n - 1));
                }

            foreach (var (at, len) in R(NodeTag, ref a))
                if (len >= 16)
                {
                    int n = I(a.d, at, 3);
                    if (n < 0 || n > 16 || 16 + 4 * n > len) continue;
                    // Payload words are 1 index, 2 node and 3 lane count (at most 16), then the
                    // lane ids.
                    var j = new Junction { Index = I(a.d, at, 1), Node = I(a.d, at, 2) };
                    for (int k = 0; k < n; k++)
                    {
                        int lane = I(a.d, at, 4 + k);
                        int road = RoadOf(m, j.Node, junctions.TryGetValue(lane, out var lanes) ? lanes : null, ends);
                        if (road >= 0) j.Roads.Add(road);
                    }
                    m.Junctions.Add(j);
                }
            return m;
        }

        static int RoadOf(Map map, int node, int[] croadLanes, Dictionary<int, (Vector3 a, Vector3 b)> ends)
        {
            // Only roads ending at the node qualify; with no lane list, the first of them in file
            // order wins.
            int best = -1; var bestD = float.MaxValue;
            foreach (var r in map.Roads)
            {
                if (r.StartNode != node && r.EndNode != node) continue;
                if (croadLanes == null || croadLanes.Length == 0) { if (best < 0) best = r.Index; continue; }
                // The distance between the junction's lanes and the road's lanes.
                float d = float.MaxValue;
                foreach (var lid in croadLanes)
                {
                    if (!ends.TryGetValue(lid, out var l)) continue;
                    foreach (var o in r.LanesA) if (ends.TryGetValue(o, out var t))
                        d = Mathf.Min(d, Mathf.Min(Vector3.Distance(l.a, t.b), Vector3.Distance(l.b, t.a)));
                    foreach (var o in r.LanesB) if (ends.TryGetValue(o, out var t))
                        d = Mathf.Min(d, Mathf.Min(Vector3.Distance(l.a, t.b), Vector3.Distance(l.b, t.a)));
                }
                // A road with no known lane ends keeps d at float.MaxValue and cannot win, so -1
                // comes back when no distance is known.
                if (d < bestD) { bestD = d; best = r.Index; }
            }
            return best;
        }

        const uint RoadTag = 0x20200, RoadNodesTag = 0x3100, CroadLanesTag = 0x50200;
        const uint LaneTag = 0x70300, NodeTag = 0x12200;

        struct Scanned { public byte[] d; public Dictionary<uint, List<(int at, int len)>> recs; }

        static List<(int at, int len)> R(uint tag, ref Scanned a) =>
            a.recs.TryGetValue(tag, out var l) ? l : new List<(int, int)>();

        static Vector3 Vec(byte[] d, int at, int k) => new Vector3(BitConverter.ToSingle(d, at + 16 + 12 * k),
                                          BitConverter.ToSingle(d, at + 16 + 12 * k + 4),
                                          BitConverter.ToSingle(d, at + 16 + 12 * k + 8));

        /// <summary>
        /// Walks every other junction, first side A from junction 1 and then side B
        /// from junction 0, and gives each usable road one lane per slot; skipped
        /// roads are left out. If slots remain, both walks are repeated once.
        /// </summary>
        public static List<Pick> TowerPicks(Map map, int cityIndex, int firstSlot = 10, int lastSlot = 99)
        {
            var picks = new List<Pick>();
            if (map == null) return picks;
            var skip = new HashSet<int>(Skipped(cityIndex));
            var roads = new Dictionary<int, Road>();
            // A duplicate index keeps the later road.
            foreach (var r in map.Roads) roads[r.Index] = r;
            int slot = firstSlot;
            void Walk(bool sideA, int start)
            {
                // Junctions are taken two apart; the loop condition and the inner break both stop
                // at lastSlot, so the default 10 to 99 range yields at most 90 picks.
                for (int i = start; i < map.Junctions.Count && slot <= lastSlot; i += 2)
                    foreach (var ri in map.Junctions[i].Roads)
                    {
                        if (!roads.TryGetValue(ri, out var road) || skip.Contains(road.Index)) continue;
                        var lanes = sideA ? road.LanesA : road.LanesB;
                        if (lanes.Length == 0) continue;
                        if (slot > lastSlot) break;
                        // The lane rotates with the slot: slot 10 on a side with 3 lanes takes
                        // lanes[10 % 3] = lanes[1], and slot 11 takes lanes[2].
                        picks.Add(new Pick { Slot = slot, LaneId = lanes[slot % lanes.Length], Road = road.Index, SideA = sideA });
                        slot++;
                    }
            }
            Walk(true, 1);
            Walk(false, 0);
            // The second round runs the walks in reverse order, giving the same roads later slots
            // and so other lanes.
            if (slot <= lastSlot)
            {
                Walk(false, 0);
                Walk(true, 1);
            }
            return picks;
        }
    }
}
