/*
 * Loads a binary road hit map and answers point queries against it. Parse reads a 32-byte header
 * holding the version and the vertex, triangle and node counts, then reads the three arrays in
 * that order. Query descends the node tree from node 0, trying children before a node's own
 * triangles, and returns one of the result constants together with the height of the triangle it
 * hit.
 */
using System;
using DriftCity.Core.Nif;

namespace DriftCity.Core
{
    /// <summary>
    /// <c>.rm</c> hit map: vertices, typed road triangles and a tree of bounded nodes
    /// that list triangle ids. Tells whether a position is on a road and whether the
    /// heading runs along or against it.
    /// </summary>
    public sealed class RoadMap
    {
        public uint Version;
        public Vec3[] Vertices = new Vec3[0];
        public Triangle[] Triangles = new Triangle[0];
        public Node[] Nodes = new Node[0];

        public struct Node
        {
            public float MinX, MinY, MaxX, MaxY;
            public int C0, C1, C2, C3;          // 0 = no child
            public int[] Tris;
        }

        public struct Triangle
        {
            public int Type;
            public int A, B, C;
            public float DirX, DirY;            // Along triangles only
        }

        public const int NoRoad = 0, Along = 1, Against = 2, OffRoad3 = 3, OffRoad4 = 4, Unknown = -1;

        public static RoadMap Parse(byte[] d)
        {
            var m = new RoadMap();
            // Short or null input yields an empty map, on which Query reports NoRoad.
            if (d == null || d.Length < 32) return m;
            m.Version = BitConverter.ToUInt32(d, 16);

            int vCount = BitConverter.ToInt32(d, 20);
            int tCount = BitConverter.ToInt32(d, 24);
            int nCount = BitConverter.ToInt32(d, 28);
            int p = 32;
            // Negative counts or a vertex array running past the data leave the map empty.
            // Triangles and nodes that run short are left at default values instead.
            if (vCount < 0 || tCount < 0 || nCount < 0 || p + (long)vCount * 12 > d.Length) return m;

            m.Vertices = new Vec3[vCount];
            for (int i = 0; i < vCount; i++) { m.Vertices[i] = new Vec3(BitConverter.ToSingle(d, p), BitConverter.ToSingle(d, p+4), BitConverter.ToSingle(d, p+8)); p += 12; }
            m.Triangles = new Triangle[tCount];
            for (int i = 0; i < tCount && p + 16 <= d.Length; i++)
            {
                var t = new Triangle { Type = BitConverter.ToInt32(d, p), A = BitConverter.ToInt32(d, p+4), B = BitConverter.ToInt32(d, p+8), C = BitConverter.ToInt32(d, p+12) };
                p += 16;
                // Only Along triangles carry the extra 8-byte direction, so triangle records are
                // either 16 or 24 bytes long.
                if (t.Type == Along && p + 8 <= d.Length) { t.DirX = BitConverter.ToSingle(d, p); t.DirY = BitConverter.ToSingle(d, p+4); p += 8; }
                // Out-of-range vertex indices are reset to vertex 0, so the vertex lookups in
                // QueryNode stay in bounds.
                if (t.A < 0 || t.A >= vCount || t.B < 0 || t.B >= vCount || t.C < 0 || t.C >= vCount) { t.A = t.B = t.C = 0; }
                m.Triangles[i] = t;
            }
            // Node layout: bounds at +0/+4 and +12/+16, child indices from +24,
            // triangle-id count at +40 and the ids after +44.
            m.Nodes = new Node[nCount];
            for (int i = 0; i < nCount && p + 44 <= d.Length; i++)
            {
                var k = new Node
                {
                    MinX = BitConverter.ToSingle(d, p), MinY = BitConverter.ToSingle(d, p + 4),
                    MaxX = BitConverter.ToSingle(d, p + 12), MaxY = BitConverter.ToSingle(d, p + 16),
                    C0 = BitConverter.ToInt32(d, p + 24), C1 = BitConverter.ToInt32(d, p + 28),
                    C2 = BitConverter.ToInt32(d, p + 32), C3 = BitConverter.ToInt32(d, p + 36),
                };
                int n = BitConverter.ToInt32(d, p + 40);
                p += 44;
                // The id count is clamped to the ints left in the data, and to zero if it is
                // negative.
                n = Math.Max(0, Math.Min(n, (d.Length - p) / 4));
                k.Tris = new int[n];
                for (int j = 0; j < n; j++) { k.Tris[j] = BitConverter.ToInt32(d, p); p += 4; }
                m.Nodes[i] = k;
            }
            return m;
        }

        public int Query(float x, float y, float z, float headingX, float headingY, out float height)
        {
            height = z;
            return Nodes.Length == 0 ? NoRoad : QueryNode(0, x, y, z, headingX, headingY, ref height, 0);
        }

        private int QueryNode(int index, float x, float y, float z, float hx, float hy, ref float height, int depth)
        {
            // The unsigned compare also rejects negative indices, and the depth cap of 64 stops
            // cyclic child links.
            if ((uint)index >= (uint)Nodes.Length || depth > 64) return NoRoad;
            ref Node n = ref Nodes[index];
            if (x < n.MinX || y < n.MinY || x > n.MaxX || y > n.MaxY) return NoRoad;

            int best = NoRoad;
            float bestH = height;
            // Only positive child indices are followed, so node 0 can only be the root.
            foreach (int c in new[] { n.C0, n.C1, n.C2, n.C3 })
                if (c > 0)
                {
                    float h = height;
                    int r = QueryNode(c, x, y, z, hx, hy, ref h, depth + 1);
                    // Children compete by result code, and the larger constant wins. If one child
                    // gives Along (1) and another Against (2), Against and that child's height are
                    // kept. Unknown (-1) from a child never beats the starting NoRoad.
                    if (best < r) { best = r; bestH = h; }
                }
            if (best != NoRoad) { height = bestH; return best; }

            // A node's own triangles are searched only when no child found a road. The first
            // triangle containing (x, y) whose height is at most 5 above z decides the result.
            float yMax = z + 5f;
            foreach (int ti in n.Tris)
            {
                if ((uint)ti >= (uint)Triangles.Length) continue;
                var t = Triangles[ti];
                var a = Vertices[t.A]; var b = Vertices[t.B]; var c = Vertices[t.C];
                if (!HitMesh.Barycentric(a, b, c, x, y, out float w, out float v)) continue;
                // The barycentric weights interpolate the height, with w for vertex b and v for
                // vertex c.
                float h = a.Z + (b.Z - a.Z) * w + (c.Z - a.Z) * v;
                if (h > yMax) continue;
                height = h;
                switch (t.Type)
                {
                    case 0:
                        return RoadMap.NoRoad;
                    case 1:
                        // A non-positive dot product between the heading and the triangle
                        // direction counts as Against: heading (1,0) on direction (-1,0) gives -1.
                        return (hx * t.DirX + t.DirY * hy) <= 0f ? RoadMap.Against : RoadMap.Along;
                    case 2:
                        return RoadMap.OffRoad3;
                    case 3:
                        return RoadMap.OffRoad4;
                    default:
                        return RoadMap.Unknown;
                }
            }
            return RoadMap.NoRoad;
        }
    }
}
