/*
 * Loads the road network's nodes and roads from a tagged chunk container and answers where a
 * position lies relative to them. Parse walks the chunks into Nodes and Roads and raises each
 * node's Radius to the setbacks of the roads meeting there. It then builds a grid of road segments
 * in 32 m cells. Query takes candidates from one grid cell, picks a segment, then refines
 * distance, side and junction flags on the nearby polyline. BuildGrid runs only after every road
 * is read, because grid entries encode road and point indices.
 */
using System;
using System.Collections.Generic;
using DriftCity.Core.Nif;

namespace DriftCity.Core
{
    /// <summary>
    /// A road of the city's logical road network: its end nodes, cross-section widths
    /// and centreline points. The container carries a 4096 group holding road nodes
    /// (tag 8448: <c>{nodeId, position, linkCount}</c>) and roads (tag 12544).
    /// </summary>
    public sealed class TcsRoad
    {
        public int StartNode, EndNode;
        public float SpeedLimit, LaneWidth, Margin, StartSetback, EndSetback;
        public float ShoulderL, SidewalkL, ShoulderR, SidewalkR;
        public int LanesA, LanesB;
        /// <summary>
        /// ReadRoad fills this from the two float values stored with each point.
        /// </summary>
        public float Median;            // widest value along the road's points
        public Vec3[] Points = new Vec3[0];

        /// Half the full cross-section width: median + margin + half of the lanes,
        /// shoulders and sidewalks.
        public float StripHalfWidth =>
            Median + Margin + (LanesA + LanesB) * LaneWidth * 0.5f +
            (ShoulderL + SidewalkL + ShoulderR + SidewalkR) * 0.5f;
        /// Distance from centreline to the outer edge of the driving lanes.
        public float CarriagewayHalf => Median + LaneWidth * ((LanesA + LanesB) / 2);
        /// <summary>
        /// Median plus half a lane width per lane, plus one more half lane. A 1 m median with 4
        /// lanes of 3.5 m gives 1 + 5 × 0.5 × 3.5 = 9.75.
        /// </summary>
        public float OffRoadDistance => Median + (LanesA + LanesB + 1) * 0.5f * LaneWidth;
    }

    public sealed class TcsNode
    {
        public int Id, Links;
        public Vec3 Pos;
        /// <summary>
        /// Parse raises this to the largest setback of the roads meeting here. Query treats a
        /// position within Radius + 1 of a node with more than 2 links as a junction.
        /// </summary>
        public float Radius = 1f;
    }

    public sealed class RoadNetwork
    {
        public List<TcsRoad> Roads = new List<TcsRoad>();
        public Dictionary<int, TcsNode> Nodes = new Dictionary<int, TcsNode>();

        public static RoadNetwork Parse(byte[] d)
        {
            var net = new RoadNetwork();
            int body = FindBody(d);
            if (body < 0) return net;

            // FindBody only accepts a size equal to the bytes left from its header, so this end
            // comes out as d.Length.
            int dataEnd = Math.Min(d.Length, body - 8 + BitConverter.ToInt32(d, body - 4));
            Walk(d, body, dataEnd, 0, 0, net);
            foreach (var r in net.Roads)
            {
                // Roads naming a node id that was never read are skipped here.
                if (net.Nodes.TryGetValue(r.StartNode, out var s)) s.Radius = Math.Max(s.Radius, r.StartSetback);
                if (net.Nodes.TryGetValue(r.EndNode, out var e)) e.Radius = Math.Max(e.Radius, r.EndSetback);
            }
            net.BuildGrid();
            return net;
        }

        private static int FindBody(byte[] d)
        {
            // Scans offsets 8 to 255 for the first int 5 followed by an int equal to the bytes
            // remaining from there. The body starts right after that pair; -1 means no match.
            for (int t = 8; t + 16 < d.Length && t < 256; t++)
            {
                int ct = BitConverter.ToInt32(d, t), ds = BitConverter.ToInt32(d, t + 4);
                if (ct == 5 && ds == d.Length - t) return t + 8;
            }
            return -1;
        }

        private static void Walk(byte[] d, int p, int end, uint parent, int depth, RoadNetwork net)
        {
            while (p + 8 <= end)
            {
                uint tag = BitConverter.ToUInt32(d, p);
                int sz = BitConverter.ToInt32(d, p + 4);
                if (sz < 8 || p + sz > end) return;
                int body = p + 8, len = sz - 8;

                // Nodes and roads are read only directly inside a 4096 group; the same tags
                // elsewhere are ignored. A later node with the same id replaces the earlier one.
                if (parent == 4096 && tag == 8448 && len >= 24)
                {
                    var n = new TcsNode { Id = BitConverter.ToInt32(d, body), Pos = V3(d, body + 4), Links = BitConverter.ToInt32(d, body + 20) };
                    net.Nodes[n.Id] = n;
                }
                else if (parent == 4096 && tag == 12544 && len >= 100)
                {
                    var r = ReadRoad(d, body, len);
                    if (r != null) net.Roads.Add(r);
                }
                else if (depth < 3 && len >= 8 && (tag & 0xfff) == 0)
                {
                    // The group's tag becomes the parent, so children of a 4096 group are
                    // recognised as nodes and roads.
                    Walk(d, body, body + len, tag, depth + 1, net);
                }
                p += sz;
            }
        }

        private static TcsRoad ReadRoad(byte[] d, int body, int len)
        {
            int v = BitConverter.ToInt32(d, body + 4);
            // A version value of 1 shifts every road field 4 bytes further.
            int q = body + (v == 1 ? 12 : 8);
            float F(int o) => BitConverter.ToSingle(d, q + o);
            int I(int o) => BitConverter.ToInt32(d, q + o);
            int end = body + len;
            if (q + 92 > end) return null;

            var r = new TcsRoad
            {
                StartNode = I(4), EndNode = I(8), SpeedLimit = F(28),
                Margin = F(32), ShoulderL = F(36), SidewalkL = F(40),
                ShoulderR = F(48), SidewalkR = F(52),
                LaneWidth = F(60), LanesA = I(68), LanesB = I(72),
                StartSetback = F(80), EndSetback = F(84),
            };
            int count = I(88);
            q += 92;
            // Roads with fewer than 2 points, or too few bytes for count × 20, are dropped. Each
            // point record is 20 bytes: the position, then two width values.
            if (count < 2 || q + (long)count * 20 > end) return null;
            r.Points = new Vec3[count];
            for (int i = 0; i < count; i++)
            {
                r.Points[i] = V3(d, q);
                r.Median = Math.Max(r.Median, Math.Max(BitConverter.ToSingle(d, q + 12), BitConverter.ToSingle(d, q + 16)));
                q += 20;
            }
            return r;
        }

        private static Vec3 V3(byte[] d, int o) => new Vec3(BitConverter.ToSingle(d, o), BitConverter.ToSingle(d, o + 4), BitConverter.ToSingle(d, o + 8));

        // ── spatial index over road segments (32 m cells) ───────────────────
        private const float Cell = 32f;
        private readonly Dictionary<long, List<int>> grid = new Dictionary<long, List<int>>();

        /// <summary>
        /// Cell x goes into the high 32 bits and y into the low 32. The uint cast keeps a negative
        /// y from sign-extending over x.
        /// </summary>
        private static long Key(int x, int y) => ((long)x << 32) ^ (uint)y;

        private void BuildGrid()
        {
            for (int ri = 0; ri < Roads.Count; ri++)
            {
                var r = Roads[ri];
                float hw = r.StripHalfWidth;
                // Each segment code is road index × 65536 plus segment index, so road 3, segment 5
                // becomes 196613. Segments from 0xffff on are not indexed, which keeps the index
                // within the low 16 bits.
                for (int i = 0; i + 1 < r.Points.Length && i < 0xffff; i++)
                {
                    var a = r.Points[i]; var b = r.Points[i + 1];
                    // Each segment goes into every cell its bounding box overlaps once widened by
                    // the strip half width, so Query only needs the cell holding the point.
                    int x0 = (int)Math.Floor((Math.Min(a.X, b.X) - hw) / Cell), x1 = (int)Math.Floor((Math.Max(a.X, b.X) + hw) / Cell);
                    int y0 = (int)Math.Floor((Math.Min(a.Y, b.Y) - hw) / Cell), y1 = (int)Math.Floor((Math.Max(a.Y, b.Y) + hw) / Cell);
                    for (int x = x0; x <= x1; x++)
                        for (int y = y0; y <= y1; y++)
                        {
                            var k = Key(x, y);
                            if (!grid.TryGetValue(k, out var l)) grid[k] = l = new List<int>();
                            l.Add(ri * 65536 + i);
                        }
                }
            }
        }

        public RoadHit Query(float x, float y, float z, float hx, float hy)
        {
            if (!grid.TryGetValue(Key((int)Math.Floor(x / Cell), (int)Math.Floor(y / Cell)), out var cand))
                return new RoadHit { Road = -1, Segment = -1 };

            // The highest segment within the strip width that is not far above the car wins.
            float zMax = z + 7f;
            float best = float.MinValue;
            int rs = -1, sg = -1;
            foreach (int code in cand)
            {
                // Unpacks the code written by BuildGrid back into road and segment indices.
                int rr = code >> 16, s = code & 0xffff;
                var r = Roads[rr];
                var pa = r.Points[s]; var pb = r.Points[s + 1];
                float dx = pb.X - pa.X, dy = pb.Y - pa.Y, len2 = dx * dx + dy * dy;
                if (len2 < 1e-8f) continue;
                // u is the point's projection onto the segment as a fraction of its length: 0 at
                // pa, 1 at pb.
                float u = ((x - pa.X) * dx + (y - pa.Y) * dy) / len2;
                // Past an end of the segment: clamp onto that vertex only where the
                // road continues with a neighbouring segment.
                if (u < 0f || u > 1f)
                {
                    bool hasNeighbour = u > 1f ? s + 2 < r.Points.Length : s > 0;
                    if (!hasNeighbour) continue;
                    // A projection past an open end of the road drops the candidate; past an inner
                    // end it is clamped onto the shared vertex.
                    u = u > 1f ? 1f : 0f;
                }
                float px = pa.X + dx * u, py = pa.Y + dy * u;
                float ex = px - x, ey = py - y;
                float hw = r.StripHalfWidth;
                if (ex * ex + ey * ey > hw * hw) continue;
                float h = pa.Z + (pb.Z - pa.Z) * u;
                // Among segments within the strip, the highest interpolated height not above z + 7
                // wins. With equal heights, the first one found is kept.
                if (h > zMax || h <= best) continue;
                best = h; rs = rr; sg = s;
            }
            if (rs < 0) return new RoadHit { Road = -1, Segment = -1 };

            var hit = new RoadHit { Found = true, Road = rs, Segment = sg };
            var road = Roads[rs];
            var pts = road.Points;
            var a0 = pts[sg]; var b0 = pts[sg + 1];
            // side is +1 when the heading runs in point order and -1 otherwise. It orients the
            // tangent used for RightSide below.
            float side = ((b0.X - a0.X) * hx + (b0.Y - a0.Y) * hy) <= 0f ? -1f : 1f;

            // Nearest point on the polyline around the hit: step back up to 4 segments
            // (while within 10 m) and up to 2 ahead.
            int first = sg;
            float back = 0f;
            // With 6 m segments, k=0 adds 6 and k=1 brings the total to 12, which fails the check,
            // so the scan starts 2 segments back. The check runs before adding, so the total can
            // pass 10.
            for (int k = 0; first > 0 && k < 4 && back <= 10f; first--, k++)
                back += Dist(pts[first - 1], pts[first]);
            int last = Math.Min(pts.Length - 2, sg + 2);
            float arcBest = float.MaxValue;
            int sm = -1;
            for (int i = first; i <= last; i++)
            {
                var a = pts[i]; var b = pts[i + 1];
                float dx = b.X - a.X, dy = b.Y - a.Y, dz = b.Z - a.Z;
                float len = (float)Math.Sqrt(dx * dx + dy * dy + dz * dz);
                if (len < 1e-5f) continue;
                dx /= len; dy /= len; dz /= len;
                // t is the 3D distance along the unit segment. Points that fall outside a
                // segment's span skip that segment rather than being clamped.
                float t = (x - a.X) * dx + (y - a.Y) * dy + (z - a.Z) * dz;
                if (t < 0f || t > len) continue;
                float ex = x - (a.X + dx * t), ey = y - (a.Y + dy * t), ez = z - (a.Z + dz * t);
                float e2 = ex * ex + ey * ey + ez * ez;
                // The negated compare also skips a NaN distance.
                if (!(e2 < arcBest)) continue;
                arcBest = e2;
                sm = i;
                float tx = dx * side, ty = dy * side;
                // The sign of the cross product between the offset and the travel-direction
                // tangent decides RightSide.
                hit.RightSide = ex * ty - ey * tx > 0f;
            }
            if (sm < 0)
            {
                hit.Outside = true;
            }
            else
            {
                hit.Distance = (float)Math.Sqrt(arcBest);
                // Full authored cross-section: twice the median plus all lanes, shoulders and sidewalks.
                float width = 2f * road.Median + (road.LanesA + road.LanesB) * road.LaneWidth
                            + road.ShoulderL + road.SidewalkL + road.ShoulderR + road.SidewalkR;
                // Outside is also set when no scanned segment contains the projection. Otherwise
                // it is set when the distance exceeds this full-width sum.
                if (width < hit.Distance) hit.Outside = true;
            }

            // Segments in the first half of the points test the start node and the rest test the
            // end node. With 10 points, segment 4 gives 8 < 10 and picks the start; segment 5
            // gives 10 and picks the end.
            int end = 2 * sg < pts.Length ? road.StartNode : road.EndNode;
            if (Nodes.TryGetValue(end, out var nd) && nd.Links > 2)
            {
                float dx = x - nd.Pos.X, dy = y - nd.Pos.Y, dz = z - nd.Pos.Z;
                float rad = nd.Radius + 1f;
                // This is a 3D distance test: a node with radius 4 flags positions within 5 m.
                hit.Junction = dx * dx + dy * dy + dz * dz < rad * rad;
            }
            return hit;
        }

        private static float Dist(Vec3 a, Vec3 b)
        {
            float dx = a.X - b.X, dy = a.Y - b.Y, dz = a.Z - b.Z;
            return (float)Math.Sqrt(dx * dx + dy * dy + dz * dz);
        }
    }
}
