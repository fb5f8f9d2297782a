/*
 * Loads city lanes and nodes from a tagged chunk container and links the lanes into a graph. Parse
 * finds the body, and Walk collects nodes, lanes and dense point lists. Dense lists then replace
 * the points of matching lanes and their lengths are recomputed. Finally Link fills each lane's
 * Next with lanes that start near its end and face a compatible way. Link reads each lane's first
 * two and last two points, so it relies on every lane keeping at least 2 points, which both point
 * sources require.
 */
using System;
using System.Collections.Generic;
using DriftCity.Core.Nif;

namespace DriftCity.Core
{
    public sealed class TrafficLane
    {
        public int Id;
        public Vec3[] Points;
        public float Length;
        /// <summary>
        /// Holds indices into TrafficNetwork.Lanes, not lane ids.
        /// </summary>
        public List<int> Next = new List<int>();
    }

    /// <summary>
    /// Authored city lanes. The container holds a 4096 group of nodes (tag 8448),
    /// a 458752 group of lanes (tag 459520: id, point count, points) and a 589824
    /// group of dense point lists (tag 589856) that replace a lane's points when
    /// keyed by its index or id. Lanes are then linked end-to-start.
    /// </summary>
    public sealed class TrafficNetwork
    {
        public List<TrafficLane> Lanes = new List<TrafficLane>();
        public List<Vec3> Nodes = new List<Vec3>();

        /// <summary>
        /// Keyed by the first int of each dense chunk; a later chunk with the same key replaces the
        /// earlier one.
        /// </summary>
        private readonly Dictionary<int, Vec3[]> dense = new Dictionary<int, Vec3[]>();

        public static TrafficNetwork Parse(byte[] d)
        {
            var net = new TrafficNetwork();
            int body = FindBody(d);
            if (body < 0) return net;
            // FindBody only accepts a size equal to the bytes left, so end equals d.Length.
            int end = Math.Min(d.Length, body - 8 + BitConverter.ToInt32(d, body - 4));
            Walk(d, body, end, 0, 0, net);

            for (int i = 0; i < net.Lanes.Count; i++)
            {
                // Each lane takes the dense list keyed by its index, or else the one keyed by its
                // id, so one list can serve more than one lane.
                if (!net.dense.TryGetValue(i, out var arr) &&
                    !net.dense.TryGetValue(net.Lanes[i].Id, out arr)) continue;
                var lane = net.Lanes[i]; lane.Points = arr; lane.Length = 0f;
                for (int k = 1; k < arr.Length; k++) lane.Length += Dist(arr[k - 1], arr[k]);
            }
            net.Link(45f);
            return net;
        }

        private static int FindBody(byte[] d)
        {
            for (int t = 8; t + 16 < d.Length && t < 256; t++)
            {
                int ct = BitConverter.ToInt32(d, t), ds = BitConverter.ToInt32(d, t + 4);
                if (ct == 5 && ds == d.Length - t) return t + 8;
            }
            return -1;
        }

        private static void Walk(byte[] d, int p, int end, uint parent, int depth, TrafficNetwork net)
        {
            while (p + 8 <= end)
            {
                uint tag = BitConverter.ToUInt32(d, p);
                int sz = BitConverter.ToInt32(d, p + 4);
                if (sz < 8 || p + sz > end) return;
                int body = p + 8, len = sz - 8;

                if (parent == 0x1000 && tag == 0x2100 && len >= 16)
                {
                    var r = new NifReader(d) { Pos = body + 4 };
                    net.Nodes.Add(r.V3());
                }
                else if (parent == 0x70000 && tag == 0x70300 && len >= 16)
                {
                    int id = BitConverter.ToInt32(d, body + 4);
                    int n = BitConverter.ToInt32(d, body + 12);
                    // Only lanes with 2 to 64 points and room for 12 bytes per point after the
                    // 16-byte header are kept.
                    if (n >= 2 && n <= 64 && 16 + n * 12 <= len)
                    {
                        var r = new NifReader(d) { Pos = body + 16 };
                        var lane = new TrafficLane { Id = id, Points = r.V3s(n) };
                        for (int k = 1; k < n; k++) lane.Length += Dist(lane.Points[k - 1], lane.Points[k]);
                        net.Lanes.Add(lane);
                    }
                }
                else if (parent == 0x90000 && tag == 0x90020 && len >= 8)
                {
                    // Dense lane: key, count, then 68-byte entries with the position at +4.
                    int key = BitConverter.ToInt32(d, body);
                    int n = BitConverter.ToInt32(d, body + 4);
                    // Only 2 to 512 entries are accepted, and all must fit in the chunk.
                    if (n >= 2 && n <= 512 && 8 + n * 68 <= len)
                    {
                        var pts = new Vec3[n];
                        for (int i = 0; i < n; i++)
                        {
                            var r = new NifReader(d) { Pos = body + 8 + i * 68 + 4 };
                            pts[i] = r.V3();
                        }
                        net.dense[key] = pts;
                    }
                }
                else if (depth < 3 && len >= 8 && (tag & 0xfff) == 0 &&
                         tag != 0x2100 && tag != 0x70300)
                {
                    // The group's tag becomes the parent, so node, lane and dense chunks are
                    // recognised only directly inside their own group.
                    Walk(d, body, body + len, tag, depth + 1, net);
                }
                p += sz;
            }
        }

        private static float Dist(Vec3 a, Vec3 b)
        {
            float dx = a.X - b.X, dy = a.Y - b.Y, dz = a.Z - b.Z;
            return (float)Math.Sqrt(dx * dx + dy * dy + dz * dz);
        }

        private void Link(float tolerance)
        {
            // buckets per 50 m cell over lane FIRST points
            long Key(Vec3 q) => ((long)Math.Floor(q.X / 50f) << 32) ^ (long)(Math.Floor(q.Y / 50f) + 1e6);
            // The y cell index is offset by 1e6, so for y cells above -1e6 it stays non-negative
            // in the XOR with the shifted x cell.
            var grid = new Dictionary<long, List<int>>();
            for (int i = 0; i < Lanes.Count; i++)
            {
                long k = Key(Lanes[i].Points[0]);
                if (!grid.TryGetValue(k, out var l)) grid[k] = l = new List<int>();
                l.Add(i);
            }
            for (int a = 0; a < Lanes.Count; a++)
            {
                var pa = Lanes[a].Points;
                var end = pa[pa.Length - 1];
                var prev = pa[pa.Length - 2];
                // heading of the lane's last segment — a lane may only feed a lane
                // whose FIRST segment points the same way (no 180° "continuation")
                float dnx = end.X - prev.X, dny = end.Y - prev.Y;
                // The 1e-5 avoids dividing by zero. A zero-length last segment then gives a zero
                // heading, and both direction checks below pass.
                float dn = (float)Math.Sqrt(dnx * dnx + dny * dny) + 1e-5f;
                dnx /= dn; dny /= dn;
                // The 45 m tolerance is below the 50 m cell size, so any start within tolerance
                // lies in the end's cell or one of its 8 neighbours. Probing at ±50 m reaches
                // exactly those cells.
                for (int ox = -1; ox <= 1; ox++)
                    for (int oy = -1; oy <= 1; oy++)
                    {
                        var probe = new Vec3(end.X + ox * 50f, end.Y + oy * 50f, end.Z);
                        if (!grid.TryGetValue(Key(probe), out var bucket)) continue;
                        foreach (int b2 in bucket)
                        {
                            // Self-links and lanes already in Next are skipped.
                            if (b2 == a || Lanes[a].Next.Contains(b2)) continue;
                            var q = Lanes[b2].Points[0];
                            float dx = q.X - end.X, dy = q.Y - end.Y;
                            float h = (float)Math.Sqrt(dx * dx + dy * dy);
                            if (h > tolerance) continue;
                            // The horizontal gap must be within tolerance and the height gap
                            // within 6 m.
                            if (Math.Abs(q.Z - end.Z) > 6f) continue;
                            // Beyond 2 m, the gap direction must not oppose the end heading below
                            // cosine -0.2. Heading east, a start 10 m due west gives -1 and is
                            // rejected, while one 1.5 m west is not tested.
                            if (h > 2f && (dx * dnx + dy * dny) / h < -0.2f) continue;
                            var sb = Lanes[b2].Points[1];      // candidate's own heading
                            float cx = sb.X - q.X, cy = sb.Y - q.Y;
                            float cn = (float)Math.Sqrt(cx * cx + cy * cy) + 1e-5f;
                            // The candidate's first segment must not oppose the end heading below
                            // cosine -0.3. A west-bound start after an east-bound end gives -1 and
                            // is rejected.
                            if ((cx * dnx + cy * dny) / cn < -0.3f) continue;   // U-turn
                            Lanes[a].Next.Add(b2);
                        }
                    }
            }
        }
    }
}
