using System;
using System.Collections.Generic;
using System.Text;
using DriftCity.Core;
using DriftCity.Core.Nif;
using UnityEngine;

namespace DriftCity.Game
{
    /// <summary>The prebaked huv00.xipath2 route polylines and the boss tuning from bosshuvinfo.xlt, plus
    /// helpers that plan chase routes over spawn points and the traffic lane graph.</summary>
    public static class HuvRoutes
    {
        /// <summary>
        /// Fields keep these defaults only where set nowhere else. ParseBossInfo overwrites all of
        /// them, and ConvertPercent falls back to 100 when column 22 is missing, zero or negative.
        /// </summary>
        public sealed class BossInfo
        {
            public int Id;
            public string Name;
            public int Durability;
            public int Exp;
            public float SpeedKmh = 150f, MaxKmh = 180f, HitBoost = 1f, HitBoostSeconds = 1f;
            public float TurboPercent;
            public int AvoidFrontPlayer, AvoidTraffic, AvoidRearPlayer;
            public float ConvertPercent = 100f;
        }

        /// <summary>Start point, 16 waypoints and goal of one chase.</summary>
        public sealed class ChasePlan
        {
            public ChaseSpawns.Point Start;
            public ChaseSpawns.Point[] Waypoints = new ChaseSpawns.Point[16];
            public ChaseSpawns.Point Goal;
        }

        /// <summary>
        /// City keys match regardless of case. A city whose file was missing or failed to parse is
        /// cached as an empty list, so it is never read again.
        /// </summary>
        static readonly Dictionary<string, List<List<Vector3>>> xiCache
            = new Dictionary<string, List<List<Vector3>>>(StringComparer.OrdinalIgnoreCase);

        /// <summary>huv00.xipath2 of a city: one polyline per route record, cached per city.
        /// Empty if the file did not load.</summary>
        public static List<List<Vector3>> XiPaths(string city)
        {
            // A null or empty city gets a fresh empty list that is not cached.
            if (string.IsNullOrEmpty(city))
                return new List<List<Vector3>>();
            if (xiCache.TryGetValue(city, out var cached))
                return cached;
            var list = new List<List<Vector3>>();
            try
            {
                var fs = DriftCityData.Files;
                string p = city + "\\huv00.xipath2";
                if (fs != null && fs.Exists(p))
                    list = ParseXiPath(fs.Read(p));
            }
            catch (Exception e) { Debug.LogWarning("Huv00.xipath2: " + e.Message); }
            // Callers share the cached list, so changing it changes what later calls return.
            xiCache[city] = list;
            return list;
        }

        /// <summary>Parse a .xipath2: find the wrapper chunk whose size field runs to the end of the file,
        /// then read every polyline chunk inside it.</summary>
        public static List<List<Vector3>> ParseXiPath(byte[] d)
        {
            var routes = new List<List<Vector3>>();
            if (d == null || d.Length < 24) return routes;

            // Wrapper chunk: a 5 followed by a size reaching to the end of the file, within the first 128 bytes.
            int payload = -1;
            // Scans only offsets 8 to 127, and i + 8 keeps both ints in range. The size counts the
            // 8-byte header: in a 1000-byte file a wrapper at 16 holds 984, and its payload starts
            // at 24.
            for (int i = 8; i + 8 <= d.Length && i < 128; i++)
                if (BitConverter.ToInt32(d, i) == 5 && BitConverter.ToInt32(d, i + 4) == d.Length - i)
                { payload = i + 8; break; }
            if (payload < 0) return routes;

            int o = payload;
            while (o + 8 <= d.Length)
            {
                uint id = BitConverter.ToUInt32(d, o);
                int size = BitConverter.ToInt32(d, o + 4);
                // A size below 8 would stop the loop from advancing (0 loops forever). A chunk
                // running past the end ends parsing, and the routes already read are kept.
                if (size < 8 || o + size > d.Length) break;
                // Layout is an 8-byte header, an int count, then 12 bytes per point.
                if (id == 0x00001100 && size >= 12)     // polyline: [count][x y z]…
                {
                    int count = BitConverter.ToInt32(d, o + 8);
                    var pts = new List<Vector3>();
                    // The count is capped by the chunk size: a 48-byte chunk yields at most (48 −
                    // 12) / 12 = 3 points. A count of zero or less still adds an empty route.
                    for (int i = 0; i < count && o + 12 + i * 12 + 12 <= o + size; i++)
                    {
                        int q = o + 12 + i * 12;
                        pts.Add(DriftCityData.ToUnity(new Vec3(
                            BitConverter.ToSingle(d, q), BitConverter.ToSingle(d, q + 4), BitConverter.ToSingle(d, q + 8))));
                    }
                    routes.Add(pts);
                }
                o += size;
            }
            return routes;
        }

        /// <summary>
        /// Loaded once on first use. Rows added before an exception stay, and the file is not read
        /// again.
        /// </summary>
        static Dictionary<int, BossInfo> bossInfo;

        /// <summary>The init\bosshuvinfo.xlt row of a character number; null if there is none.</summary>
        public static BossInfo Boss(int id)
        {
            if (bossInfo == null)
            {
                bossInfo = new Dictionary<int, BossInfo>();
                try
                {
                    var fs = DriftCityData.Files;
                    if (fs != null && fs.Exists("init\\bosshuvinfo.xlt"))
                        foreach (var b in ParseBossInfo(fs.Read("init\\bosshuvinfo.xlt")))
                            bossInfo[b.Id] = b;
                }
                catch (Exception e) { Debug.LogWarning("bosshuvinfo.xlt: " + e.Message); }
            }
            return bossInfo.TryGetValue(id, out var info) ? info : null;
        }

        /// <summary>Tab-separated rows, UTF-16 LE with a byte order mark or else CP949. Rows with fewer than
        /// 17 columns or a character number below 10000 are skipped.</summary>
        public static List<BossInfo> ParseBossInfo(byte[] data)
        {
            var list = new List<BossInfo>();
            // An FF FE byte order mark means UTF-16 LE; those two bytes are skipped before
            // decoding.
            bool utf16 = data.Length >= 2 && data[0] == 0xFF && data[1] == 0xFE;
            string text = utf16 ? Encoding.Unicode.GetString(data, 2, data.Length - 2) : Cp949.Decode(data);
            foreach (var raw in text.Split('\n'))
            {
                var c = raw.TrimEnd('\r').Split('\t');
                // Unparsable cells read as 0. InvariantCulture keeps '.' as the decimal point
                // whatever the system locale.
                float F(int i) => float.TryParse(c[i].Trim(), System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out var v) ? v : 0f;
                // Header and comment rows fail the integer checks on columns 0 and 1. F is only
                // called after this check, so columns up to 16 always exist, and column 22 is
                // guarded separately. The int fields are truncated toward zero.
                if (c.Length < 17 || !int.TryParse(c[0].Trim(), out int rank) || !int.TryParse(c[1].Trim(), out int cn) || cn < 10000) continue;
                list.Add(new BossInfo
                {
                    Id = cn, Name = c[3].Trim(), Durability = (int)F(5), Exp = (int)F(6),
                    SpeedKmh = F(7), MaxKmh = F(8), HitBoost = F(9), HitBoostSeconds = F(10), TurboPercent = F(11),
                    AvoidFrontPlayer = (int)F(12), AvoidTraffic = (int)F(13), AvoidRearPlayer = (int)F(14),
                    ConvertPercent = c.Length > 22 && F(22) > 0f ? F(22) : 100f,
                });
            }
            return list;
        }

        /// <summary>Ranks the spawn points by distance from the player. The first one beyond `near` is the
        /// start; the goal and the waypoints are drawn at random from the points after it up to `far`, or up
        /// to `farther` when fewer than two lie in that band. Null when there are too few points.</summary>
        public static ChasePlan PlanChase(List<ChaseSpawns.Point> points, Vector3 player, System.Random rng,
            float near = 1000f, float far = 3000f, float farther = 5000f)
        {
            if (points == null || points.Count < 3) return null;
            rng = rng ?? new System.Random();
            var ranked = new List<(float d, ChaseSpawns.Point p)>();
            // Squared distances, in full 3D, so every bound below is compared squared.
            foreach (var p in points) ranked.Add(((p.Pivot - player).sqrMagnitude, p));
            ranked.Sort((a, b) => a.d.CompareTo(b.d));
            int first = ranked.FindIndex(x => x.d > near * near);
            if (first < 0) return null;                                 // nothing farther than near
            // The band starts after the start point, so the start can never be the goal or a
            // waypoint.
            int start = first + 1;
            int end = start;
            while (end < ranked.Count && ranked[end].d <= far * far) end++;
            if (end - start < 2)                                        // sparse area → looser band
            {
                end = start;
                while (end < ranked.Count && ranked[end].d <= farther * farther) end++;
            }
            // Two are needed so that one point is still left for the waypoints after the goal is
            // removed.
            if (end - start < 2) return null;
            var band = new List<ChaseSpawns.Point>();
            for (int i = start; i < end; i++) band.Add(ranked[i].p);
            var plan = new ChasePlan { Start = ranked[first].p };
            int gi = rng.Next(band.Count);
            plan.Goal = band[gi];
            band.RemoveAt(gi);
            // Drawn with repeats from what is left after the goal. With a band of 2, all 16
            // waypoints are the same point.
            for (int w = 0; w < plan.Waypoints.Length; w++)
                plan.Waypoints[w] = band[rng.Next(band.Count)];
            return plan;
        }

        /// <summary>Position of slot k (the pivot if there are no slots) and the flat direction from slot k
        /// toward slot k−1; slot 0 takes the direction of slot 1. Forward when it cannot be told.</summary>
        public static Vector3 SlotHeading(ChaseSpawns.Point p, int k, out Vector3 pos)
        {
            pos = p.Slots.Count > 0 ? p.Slots[Mathf.Clamp(k, 0, p.Slots.Count - 1)] : p.Pivot;
            if (p.Slots.Count < 2) return Vector3.forward;
            // i is at least 1, so slot 0 reuses the slot 1 → slot 0 direction.
            int i = Mathf.Clamp(k, 1, p.Slots.Count - 1);
            Vector3 h = p.Slots[i - 1] - p.Slots[i];
            h.y = 0f;
            return h.sqrMagnitude > 1e-4f ? h.normalized : Vector3.forward;
        }

        /// <summary>The lane whose vertex lies nearest a position within maxDistance, preferring one that runs
        /// along fwd; `along` is the distance along that lane. Lanes without exits and `except` are skipped.</summary>
        public static bool LaneAt(TrafficSystem traffic, Vector3 pos, Vector3 fwd, out int lane, out float along,
                                  float maxDistance = 150f, int except = -1)
        {
            lane = -1; along = 0f;
            if (!traffic || traffic.Network == null) return false;
            fwd.y = 0f;
            // A zero forward vector means no lane is preferred; only the absolute nearest vertex
            // counts.
            bool aimless = fwd.sqrMagnitude < 1e-4f;
            if (!aimless) fwd.Normalize();
            // Both bests start at maxDistance², so vertices farther away are never chosen.
            float best = maxDistance * maxDistance, bestAhead = best;
            int bestLane = -1; float bestAlong = 0f;
            var lanes = traffic.Network.Lanes;
            for (int li = 0; li < lanes.Count; li++)
            {
                // Lanes with no exits are skipped so that a chase can always move on from the
                // chosen lane.
                if (li == except || lanes[li].Next.Count == 0) continue;      // lanes without exits don't count
                var pts = lanes[li].Points;
                // s is the length along the polyline up to vertex i. `along` is measured at a
                // vertex and is not projected onto a segment.
                float s = 0f;
                var a = DriftCityData.ToUnity(pts[0]);
                for (int i = 0; i < pts.Length; i++)
                {
                    var b = i == 0 ? a : DriftCityData.ToUnity(pts[i]);
                    if (i > 0) s += Vector3.Distance(a, b);
                    float d = (b - pos).sqrMagnitude;
                    if (d < best) { best = d; bestLane = li; bestAlong = s; }            // fallback: absolute nearest
                    if (!aimless && d < bestAhead)                            // preferred: roughly the car's own way
                    {
                        // Uses the segment leaving the vertex, or the incoming one at the last
                        // vertex.
                        var seg = i + 1 < pts.Length ? DriftCityData.ToUnity(pts[i + 1]) - b : b - a;
                        seg.y = 0f;
                        // A dot product above 0.3 means within about 72.5° of fwd.
                        if (seg.sqrMagnitude > 1e-4f && Vector3.Dot(seg.normalized, fwd) > 0.3f)
                        { bestAhead = d; lane = li; along = s; }
                    }
                    a = b;
                }
            }
            if (lane < 0) { lane = bestLane; along = bestAlong; }
            return lane >= 0;
        }

        /// <summary>Shortest lane chain from `from` to `to` over the lanes' exit links (Dijkstra by lane
        /// length). Empty if unreachable.</summary>
        public static List<int> LanePath(TrafficNetwork net, int from, int to)
        {
            var path = new List<int>();
            if (net == null || from < 0 || to < 0 || from >= net.Lanes.Count || to >= net.Lanes.Count) return path;
            if (from == to) { path.Add(from); return path; }
            int n = net.Lanes.Count;
            var dist = new float[n]; var prev = new int[n];
            for (int i = 0; i < n; i++) { dist[i] = float.MaxValue; prev[i] = -1; }
            // Lane numbers are part of the tuple, so equal distances don't collapse into one
            // entry.
            var pq = new SortedSet<(float d, int lane)>();
            dist[from] = 0f;
            pq.Add((0f, from));
            while (pq.Count > 0)
            {
                var (d, lane) = pq.Min;
                pq.Remove(pq.Min);
                // Once the target is popped, its distance is final.
                if (lane == to) break;
                if (d > dist[lane]) continue;
                foreach (int nx in net.Lanes[lane].Next)
                {
                    // Cost is the length of the lane entered, so the length of `from` itself is
                    // never counted. A minimum of 1 keeps zero-length lanes from costing nothing.
                    float nd = d + Mathf.Max(1f, net.Lanes[nx].Length);     // every hop costs at least 1
                    if (nd < dist[nx])
                    {
                        // The old entry is removed by its exact stored distance before the lower
                        // one is added, so each lane has at most one queue entry.
                        if (dist[nx] < float.MaxValue) pq.Remove((dist[nx], nx));
                        dist[nx] = nd; prev[nx] = lane;
                        pq.Add((nd, nx));
                    }
                }
            }
            if (prev[to] < 0) return path;      // not reachable
            // Walks prev back and stops after adding `from`.
            for (int c = to; c >= 0; c = c == from ? -1 : prev[c])
                path.Add(c);
            path.Reverse();
            return path;
        }

        /// <summary>Lane chain through a list of waypoints: each waypoint is matched to a lane (heading from
        /// the previous waypoint) and routed to from the current lane. `targets` receives each waypoint's
        /// lane, or −1 when it could not be reached.</summary>
        public static List<int> RouteVia(TrafficSystem traffic, int fromLane, IList<Vector3> via,
                                         List<int> targets = null)
        {
            var path = new List<int>();
            targets?.Clear();
            if (!traffic || traffic.Network == null || fromLane < 0 || via == null) return path;
            int cur = fromLane;
            var lanes = traffic.Network.Lanes;
            // The first waypoint's heading is measured from the end of fromLane.
            var curPos = DriftCityData.ToUnity(lanes[cur].Points[lanes[cur].Points.Length - 1]);
            foreach (var wp in via)
            {
                // An unmatched waypoint gets −1 and leaves the current lane and position
                // unchanged.
                if (!LaneAt(traffic, wp, wp - curPos, out int to, out _, 250f)) { targets?.Add(-1); continue; }
                var leg = LanePath(traffic.Network, cur, to);
                // One element means the waypoint is on the current lane, which counts as reached.
                // Zero means unreachable: −1 is recorded and the route continues from the old
                // lane.
                if (leg.Count < 2) { targets?.Add(to == cur ? cur : -1); if (to == cur) curPos = wp; continue; }
                // leg[0] is already the current lane, so it is skipped. fromLane itself never
                // appears in the path.
                for (int i = 1; i < leg.Count; i++) path.Add(leg[i]);
                targets?.Add(to); cur = to; curPos = wp;
            }
            return path;
        }

        /// <summary>Pick a huv00 route and a start point on it: a random point whose flat distance from the
        /// player lies between min and max, else the point whose distance is closest to the middle of that
        /// range. Returns the route index and writes the start point; −1/0 when there are no routes.</summary>
        public static int PickXiRoute(string city, Vector3 player, float min, float max,
                                      out int startPoint, System.Random rng = null)
        {
            startPoint = 0;
            var xi = XiPaths(city);
            if (xi.Count == 0) return -1;
            rng = rng ?? new System.Random();
            // Every in-range point has an equal chance, so routes with more points are picked more
            // often.
            var ok = new List<(int, int)>();
            for (int r = 0; r < xi.Count; r++)
                for (int p = 0; p < xi[r].Count; p++)
                {
                    float d = MissionPosts.Flat(xi[r][p], player);
                    if (d >= min && d <= max) ok.Add((r, p));
                }
            // The fallback is deterministic, and the first point wins ties. For min 500 and max
            // 1500 it aims at 1000. If every route is empty, it returns route 0 and point 0.
            if (ok.Count == 0)
            {
                float best = float.MaxValue;
                int bi = 0, bp = 0;
                for (int r = 0; r < xi.Count; r++)
                    for (int p = 0; p < xi[r].Count; p++)
                    {
                        float diff = Mathf.Abs(MissionPosts.Flat(xi[r][p], player) - (min + max) * 0.5f);
                        if (diff < best) { best = diff; bi = r; bp = p; }
                    }
                startPoint = bp;
                return bi;
            }
            var pick = ok[rng.Next(ok.Count)];
            startPoint = pick.Item2;
            return pick.Item1;
        }

        /// <summary>The points after the start point to the end of the route, then wrapped around from 0
        /// through the start point.</summary>
        public static List<Vector3> XiLoop(List<Vector3> route, int start)
        {
            var loop = new List<Vector3>();
            if (route == null || route.Count == 0) return loop;
            // For 5 points and start 2 the result is 3, 4, 0, 1, 2, so the loop ends on the start
            // point. A start past the end gives the whole route in order.
            for (int i = start + 1; i < route.Count; i++) loop.Add(route[i]);
            for (int i = 0; i <= start && i < route.Count; i++) loop.Add(route[i]);
            return loop;
        }

    }
}
