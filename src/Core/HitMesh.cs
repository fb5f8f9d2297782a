using System.Collections.Generic;
using DriftCity.Core.Nif;

namespace DriftCity.Core
{
    /// <summary>
    /// A .hit triangle soup (floors, walls and the exclude, sand and water zones). The files share
    /// the layout RoadMap.Parse reads for total.hit (vertices, typed triangles, node tree), so the
    /// mesh is read through it; a triangle's stored type is its surface. Game axes: X and Y are
    /// the ground plane, Z is up.
    /// </summary>
    public sealed class HitMesh
    {
        public Vec3[] Vertices = new Vec3[0];
        public int[] Indices = new int[0];
        private int[] surfaces = new int[0];
        // Zones are outlines tested in plan by Contains; they are no ground to stand on.
        private bool zone;

        public int TriangleCount => Indices.Length / 3;

        public static HitMesh Parse(byte[] data, bool zone = false)
        {
            var map = RoadMap.Parse(data);
            var mesh = new HitMesh { Vertices = map.Vertices, zone = zone };
            var idx = new List<int>(map.Triangles.Length * 3);
            var kinds = new List<int>(map.Triangles.Length);
            foreach (var t in map.Triangles)
            {
                idx.Add(t.A); idx.Add(t.B); idx.Add(t.C);
                kinds.Add(t.Type);
            }
            mesh.Indices = idx.ToArray();
            mesh.surfaces = kinds.ToArray();
            return mesh;
        }

        /// <summary>
        /// Weights of (x, y) in the plan view of triangle abc: the point is a + w(b - a) + v(c - a).
        /// False when the point is outside or the triangle has no area in plan.
        /// </summary>
        public static bool Barycentric(Vec3 a, Vec3 b, Vec3 c, float x, float y, out float w, out float v)
        {
            float e1x = b.X - a.X, e1y = b.Y - a.Y, e2x = c.X - a.X, e2y = c.Y - a.Y;
            float det = e1x * e2y - e2x * e1y;
            w = v = 0f;
            if (det > -1e-12f && det < 1e-12f) return false;
            float px = x - a.X, py = y - a.Y;
            w = (px * e2y - e2x * py) / det;
            v = (e1x * py - px * e1y) / det;
            const float eps = -1e-5f;
            return w >= eps && v >= eps && w + v <= 1f - eps;
        }

        /// <summary>
        /// A ray down from height top at (x, y): the highest triangle at or below top gives the
        /// height and its surface type.
        /// </summary>
        public bool RayDown(float x, float y, float top, out float height, out int surface)
        {
            height = top; surface = 0;
            if (zone) return false;
            bool found = false;
            for (int t = 0; t < TriangleCount; t++)
            {
                var a = Vertices[Indices[t * 3]]; var b = Vertices[Indices[t * 3 + 1]]; var c = Vertices[Indices[t * 3 + 2]];
                if (!Barycentric(a, b, c, x, y, out float w, out float v)) continue;
                float h = a.Z + (b.Z - a.Z) * w + (c.Z - a.Z) * v;
                if (h > top || (found && h <= height)) continue;
                height = h; surface = surfaces[t]; found = true;
            }
            return found;
        }

        /// <summary>True when (x, y) lies inside any triangle seen from above.</summary>
        public bool Contains(float x, float y)
        {
            for (int t = 0; t < TriangleCount; t++)
                if (Barycentric(Vertices[Indices[t * 3]], Vertices[Indices[t * 3 + 1]], Vertices[Indices[t * 3 + 2]], x, y, out _, out _))
                    return true;
            return false;
        }
    }
}
