// Stand-in for the Unity engine: internal world-space shapes for the colliders and the plain
// geometry the queries and contacts are built on (ray tests, closest points, separating axes).

using System;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>A transform's local-to-world map as origin plus three scaled axes.</summary>
    internal struct Affine
    {
        internal Vector3 o, x, y, z;

        internal static Affine Of(Transform t)
        {
            Matrix4x4 m = t.localToWorldMatrix;
            Affine a;
            a.o = m.MultiplyPoint3x4(Vector3.zero);
            a.x = m.MultiplyVector(new Vector3(1f, 0f, 0f));
            a.y = m.MultiplyVector(new Vector3(0f, 1f, 0f));
            a.z = m.MultiplyVector(new Vector3(0f, 0f, 1f));
            return a;
        }

        internal Vector3 Point(Vector3 p)
        {
            return new Vector3(
                o.x + x.x * p.x + y.x * p.y + z.x * p.z,
                o.y + x.y * p.x + y.y * p.y + z.y * p.z,
                o.z + x.z * p.x + y.z * p.y + z.z * p.z);
        }

        internal Vector3 Vector(Vector3 v)
        {
            return new Vector3(
                x.x * v.x + y.x * v.y + z.x * v.z,
                x.y * v.x + y.y * v.y + z.y * v.z,
                x.z * v.x + y.z * v.y + z.z * v.z);
        }

        internal bool Same(Affine b)
        {
            return o == b.o && x == b.x && y == b.y && z == b.z;
        }
    }

    /// <summary>The inverse of an <see cref="Affine"/>, as rows.</summary>
    internal struct InverseAffine
    {
        internal Vector3 o, r0, r1, r2;
        internal float det;

        internal static InverseAffine Of(Affine a)
        {
            InverseAffine i;
            Vector3 yz = Vector3.Cross(a.y, a.z), zx = Vector3.Cross(a.z, a.x), xy = Vector3.Cross(a.x, a.y);
            float det = Vector3.Dot(a.x, yz);
            i.det = det;
            i.o = a.o;
            float inv = Math.Abs(det) > 1e-20f ? 1f / det : 0f;
            i.r0 = yz * inv;
            i.r1 = zx * inv;
            i.r2 = xy * inv;
            return i;
        }

        internal Vector3 Point(Vector3 p)
        {
            Vector3 d = p - o;
            return new Vector3(Vector3.Dot(r0, d), Vector3.Dot(r1, d), Vector3.Dot(r2, d));
        }

        internal Vector3 Vector(Vector3 v)
        {
            return new Vector3(Vector3.Dot(r0, v), Vector3.Dot(r1, v), Vector3.Dot(r2, v));
        }

        /// <summary>Maps a mesh-space face normal to world space (inverse transpose).</summary>
        internal Vector3 Normal(Vector3 n)
        {
            return r0 * n.x + r1 * n.y + r2 * n.z;
        }
    }

    internal enum ShapeKind
    {
        Box,
        Sphere,
        Capsule,
        Mesh
    }

    /// <summary>A collider in world space, refreshed when its transform or settings change.</summary>
    internal sealed class Shape
    {
        // The collider it belongs to, the transform map and settings version it was built from.
        internal object owner;
        internal Affine source;
        internal int version;
        // Bumped on every rebuild, so the collider tree can tell a moved shape.
        internal int stamp;
        internal ShapeKind kind;
        // Box: centre, unit axes, half extents.
        internal Vector3 c, u0, u1, u2, e;
        // Sphere: c and r. Capsule: segment p0-p1 and r.
        internal Vector3 p0, p1;
        internal float r;
        // Mesh: the map from mesh space and back, and the triangles.
        internal Affine frame;
        internal InverseAffine inverse;
        internal PhysicsMesh mesh;
        // World bounds.
        internal Vector3 min, max;

        internal void SetBox(Affine f, Vector3 center, Vector3 size)
        {
            kind = ShapeKind.Box;
            c = f.Point(center);
            float lx = f.x.magnitude, ly = f.y.magnitude, lz = f.z.magnitude;
            u0 = lx > 1e-12f ? f.x / lx : new Vector3(1f, 0f, 0f);
            u1 = ly > 1e-12f ? f.y / ly : new Vector3(0f, 1f, 0f);
            u2 = lz > 1e-12f ? f.z / lz : new Vector3(0f, 0f, 1f);
            e = new Vector3(Math.Abs(size.x) * 0.5f * lx, Math.Abs(size.y) * 0.5f * ly, Math.Abs(size.z) * 0.5f * lz);
            Vector3 h = new Vector3(
                Math.Abs(u0.x) * e.x + Math.Abs(u1.x) * e.y + Math.Abs(u2.x) * e.z,
                Math.Abs(u0.y) * e.x + Math.Abs(u1.y) * e.y + Math.Abs(u2.y) * e.z,
                Math.Abs(u0.z) * e.x + Math.Abs(u1.z) * e.y + Math.Abs(u2.z) * e.z);
            min = c - h;
            max = c + h;
        }

        internal void SetCapsule(Affine f, Vector3 center, float radius, float height, int direction)
        {
            kind = ShapeKind.Capsule;
            c = f.Point(center);
            Vector3 axis = direction == 0 ? f.x : direction == 2 ? f.z : f.y;
            Vector3 side1 = direction == 0 ? f.y : f.x;
            Vector3 side2 = direction == 2 ? f.y : f.z;
            float along = axis.magnitude;
            r = Math.Abs(radius) * Math.Max(side1.magnitude, side2.magnitude);
            float halfSegment = Math.Max(0f, Math.Abs(height) * 0.5f * along - r);
            Vector3 unit = along > 1e-12f ? axis / along : new Vector3(0f, 1f, 0f);
            p0 = c - unit * halfSegment;
            p1 = c + unit * halfSegment;
            Vector3 h = new Vector3(r, r, r);
            min = Vector3.Min(p0, p1) - h;
            max = Vector3.Max(p0, p1) + h;
        }

        internal void SetMesh(Affine f, PhysicsMesh m)
        {
            kind = ShapeKind.Mesh;
            frame = f;
            inverse = InverseAffine.Of(f);
            mesh = m;
            if (m == null || m.triCount == 0)
            {
                min = max = f.o;
                return;
            }
            // The world box of the mesh's bounds, taken over its eight corners.
            Vector3 lo = new Vector3(float.MaxValue, float.MaxValue, float.MaxValue);
            Vector3 hi = new Vector3(float.MinValue, float.MinValue, float.MinValue);
            for (int i = 0; i < 8; i++)
            {
                Vector3 p = f.Point(new Vector3((i & 1) == 0 ? m.min.x : m.max.x, (i & 2) == 0 ? m.min.y : m.max.y, (i & 4) == 0 ? m.min.z : m.max.z));
                lo = Vector3.Min(lo, p);
                hi = Vector3.Max(hi, p);
            }
            min = lo;
            max = hi;
            c = (lo + hi) * 0.5f;
        }

        /// <summary>A mesh on a moving body is treated as the box of its bounds, the plainest
        /// convex stand-in for it.</summary>
        internal Shape AsConvex()
        {
            // Unity instead needs a mesh on a moving body to be marked convex, and then collides
            // it as the convex hull of its vertices. Here any mesh that is not itself a box
            // collides by the whole box of its bounds, so the corners of that box can touch things
            // that the real hull would miss.
            if (kind != ShapeKind.Mesh)
            {
                return this;
            }
            var box = new Shape();
            if (mesh == null)
            {
                box.SetBox(frame, Vector3.zero, Vector3.zero);
            }
            else
            {
                box.SetBox(frame, (mesh.min + mesh.max) * 0.5f, mesh.max - mesh.min);
            }
            return box;
        }

        internal bool BoundsOverlap(Vector3 lo, Vector3 hi, float margin)
        {
            return min.x <= hi.x + margin && max.x >= lo.x - margin
                && min.y <= hi.y + margin && max.y >= lo.y - margin
                && min.z <= hi.z + margin && max.z >= lo.z - margin;
        }

        internal Vector3 Axis(int i)
        {
            return i == 0 ? u0 : i == 1 ? u1 : u2;
        }

        internal float Extent(int i)
        {
            return i == 0 ? e.x : i == 1 ? e.y : e.z;
        }

        internal float BoxRadius(Vector3 axis)
        {
            return Math.Abs(Vector3.Dot(u0, axis)) * e.x + Math.Abs(Vector3.Dot(u1, axis)) * e.y + Math.Abs(Vector3.Dot(u2, axis)) * e.z;
        }

        internal Vector3 BoxCorner(int i)
        {
            return c + u0 * ((i & 1) == 0 ? -e.x : e.x) + u1 * ((i & 2) == 0 ? -e.y : e.y) + u2 * ((i & 4) == 0 ? -e.z : e.z);
        }

        internal bool BoxContains(Vector3 p, float tolerance)
        {
            Vector3 d = p - c;
            return Math.Abs(Vector3.Dot(d, u0)) <= e.x + tolerance
                && Math.Abs(Vector3.Dot(d, u1)) <= e.y + tolerance
                && Math.Abs(Vector3.Dot(d, u2)) <= e.z + tolerance;
        }

        internal Vector3 ClosestOnBox(Vector3 p)
        {
            Vector3 d = p - c;
            float a = Mathf.Clamp(Vector3.Dot(d, u0), -e.x, e.x);
            float b = Mathf.Clamp(Vector3.Dot(d, u1), -e.y, e.y);
            float k = Mathf.Clamp(Vector3.Dot(d, u2), -e.z, e.z);
            return c + u0 * a + u1 * b + u2 * k;
        }

        /// <summary>The closest point of the whole (solid) shape to p; a mesh answers with its
        /// nearest triangle.</summary>
        internal Vector3 ClosestPoint(Vector3 p)
        {
            switch (kind)
            {
                case ShapeKind.Box:
                    return ClosestOnBox(p);
                case ShapeKind.Sphere:
                {
                    Vector3 d = p - c;
                    float m = d.magnitude;
                    return m <= r ? p : c + d * (r / m);
                }
                case ShapeKind.Capsule:
                {
                    Vector3 s = Geometry.ClosestOnSegment(p0, p1, p);
                    Vector3 d = p - s;
                    float m = d.magnitude;
                    return m <= r ? p : s + d * (r / m);
                }
                default:
                {
                    if (mesh == null || mesh.triCount == 0)
                    {
                        return frame.o;
                    }
                    // Widening boxes until one holds a triangle keeps the search local.
                    var found = new List<int>();
                    Vector3 local = inverse.Point(p);
                    float reach = 0.5f;
                    Vector3 size = mesh.max - mesh.min;
                    float whole = Math.Max(size.magnitude, 1f) + (local - (mesh.min + mesh.max) * 0.5f).magnitude;
                    while (found.Count == 0 && reach < whole * 2f)
                    {
                        mesh.Overlap(local - new Vector3(reach, reach, reach), local + new Vector3(reach, reach, reach), found);
                        reach *= 4f;
                    }
                    Vector3 best = frame.o;
                    float bestSq = float.MaxValue;
                    foreach (int t in found)
                    {
                        Vector3 a, b, k;
                        mesh.Corners(t, out a, out b, out k);
                        Vector3 q = Geometry.ClosestOnTriangle(frame.Point(a), frame.Point(b), frame.Point(k), p);
                        float sq = (q - p).sqrMagnitude;
                        if (sq < bestSq)
                        {
                            bestSq = sq;
                            best = q;
                        }
                    }
                    return best;
                }
            }
        }
    }

    /// <summary>One contact found between two shapes; the normal points towards the first one.</summary>
    internal struct RawContact
    {
        internal Vector3 point;
        internal Vector3 normal;
        internal float depth;
    }

    internal static class Geometry
    {
        internal static Vector3 ClosestOnSegment(Vector3 a, Vector3 b, Vector3 p)
        {
            Vector3 ab = b - a;
            float len = Vector3.Dot(ab, ab);
            if (len < 1e-12f)
            {
                return a;
            }
            float t = Mathf.Clamp01(Vector3.Dot(p - a, ab) / len);
            return a + ab * t;
        }

        /// <summary>Closest point on a solid triangle, by the Voronoi regions of its corners and edges.</summary>
        internal static Vector3 ClosestOnTriangle(Vector3 a, Vector3 b, Vector3 c, Vector3 p)
        {
            Vector3 ab = b - a, ac = c - a, ap = p - a;
            float d1 = Vector3.Dot(ab, ap), d2 = Vector3.Dot(ac, ap);
            if (d1 <= 0f && d2 <= 0f) return a;
            Vector3 bp = p - b;
            float d3 = Vector3.Dot(ab, bp), d4 = Vector3.Dot(ac, bp);
            if (d3 >= 0f && d4 <= d3) return b;
            float vc = d1 * d4 - d3 * d2;
            if (vc <= 0f && d1 >= 0f && d3 <= 0f)
            {
                float v = d1 / (d1 - d3);
                return a + ab * v;
            }
            Vector3 cp = p - c;
            float d5 = Vector3.Dot(ab, cp), d6 = Vector3.Dot(ac, cp);
            if (d6 >= 0f && d5 <= d6) return c;
            float vb = d5 * d2 - d1 * d6;
            if (vb <= 0f && d2 >= 0f && d6 <= 0f)
            {
                float w = d2 / (d2 - d6);
                return a + ac * w;
            }
            float va = d3 * d6 - d5 * d4;
            if (va <= 0f && d4 - d3 >= 0f && d5 - d6 >= 0f)
            {
                float w = (d4 - d3) / ((d4 - d3) + (d5 - d6));
                return b + (c - b) * w;
            }
            float denom = 1f / (va + vb + vc);
            return a + ab * (vb * denom) + ac * (vc * denom);
        }

        // ---- Rays -------------------------------------------------------------------------

        /// <summary>Ray against a convex shape. Like the engine, a ray starting inside the shape
        /// does not hit it.</summary>
        internal static bool RayConvex(Shape s, Vector3 o, Vector3 d, float maxDistance, out float t, out Vector3 normal)
        {
            switch (s.kind)
            {
                case ShapeKind.Box:
                    return RayBox(s, o, d, maxDistance, out t, out normal);
                case ShapeKind.Sphere:
                    return RaySphere(s.c, s.r, o, d, maxDistance, out t, out normal);
                case ShapeKind.Capsule:
                    return RayCapsule(s, o, d, maxDistance, out t, out normal);
            }
            t = 0f;
            normal = Vector3.zero;
            return false;
        }

        private static bool RayBox(Shape s, Vector3 o, Vector3 d, float maxDistance, out float t, out Vector3 normal)
        {
            t = 0f;
            normal = Vector3.zero;
            float t0 = float.MinValue, t1 = float.MaxValue;
            int enterAxis = -1;
            float enterSign = 0f;
            Vector3 rel = o - s.c;
            for (int i = 0; i < 3; i++)
            {
                Vector3 u = s.Axis(i);
                float e = s.Extent(i);
                float po = Vector3.Dot(rel, u), pd = Vector3.Dot(d, u);
                if (Math.Abs(pd) < 1e-12f)
                {
                    if (po < -e || po > e) return false;
                    continue;
                }
                float a = (-e - po) / pd, b = (e - po) / pd;
                float sign = -1f;
                if (a > b) { float x = a; a = b; b = x; sign = 1f; }
                if (a > t0) { t0 = a; enterAxis = i; enterSign = sign; }
                if (b < t1) t1 = b;
                if (t0 > t1) return false;
            }
            // Inside at the start, behind the origin, or beyond the reach: no hit.
            if (enterAxis < 0 || t0 < 0f || t0 > maxDistance) return false;
            t = t0;
            normal = s.Axis(enterAxis) * enterSign;
            return true;
        }

        private static bool RaySphere(Vector3 c, float r, Vector3 o, Vector3 d, float maxDistance, out float t, out Vector3 normal)
        {
            t = 0f;
            normal = Vector3.zero;
            Vector3 m = o - c;
            float cc = Vector3.Dot(m, m) - r * r;
            if (cc <= 0f) return false;
            float b = Vector3.Dot(m, d);
            if (b > 0f) return false;
            float disc = b * b - cc;
            if (disc < 0f) return false;
            t = -b - (float)Math.Sqrt(disc);
            if (t < 0f || t > maxDistance) return false;
            normal = (o + d * t - c).normalized;
            return true;
        }

        private static bool RayCapsule(Shape s, Vector3 o, Vector3 d, float maxDistance, out float t, out Vector3 normal)
        {
            t = 0f;
            normal = Vector3.zero;
            Vector3 core = ClosestOnSegment(s.p0, s.p1, o);
            if ((o - core).sqrMagnitude <= s.r * s.r) return false;
            float best = float.MaxValue;
            Vector3 bestNormal = Vector3.zero;
            float tt;
            Vector3 nn;
            if (RaySphere(s.p0, s.r, o, d, maxDistance, out tt, out nn) && tt < best) { best = tt; bestNormal = nn; }
            if (RaySphere(s.p1, s.r, o, d, maxDistance, out tt, out nn) && tt < best) { best = tt; bestNormal = nn; }
            Vector3 axis = s.p1 - s.p0;
            float len = axis.magnitude;
            if (len > 1e-9f)
            {
                Vector3 u = axis / len;
                Vector3 m = o - s.p0;
                Vector3 dp = d - u * Vector3.Dot(d, u);
                Vector3 mp = m - u * Vector3.Dot(m, u);
                float a = Vector3.Dot(dp, dp);
                if (a > 1e-12f)
                {
                    float b = Vector3.Dot(mp, dp);
                    float cc = Vector3.Dot(mp, mp) - s.r * s.r;
                    float disc = b * b - a * cc;
                    if (disc >= 0f)
                    {
                        float hit = (-b - (float)Math.Sqrt(disc)) / a;
                        float along = Vector3.Dot(m + d * hit, u);
                        if (hit >= 0f && hit <= maxDistance && along >= 0f && along <= len && hit < best)
                        {
                            best = hit;
                            Vector3 p = o + d * hit;
                            bestNormal = (p - (s.p0 + u * along)).normalized;
                        }
                    }
                }
            }
            if (best == float.MaxValue) return false;
            t = best;
            normal = bestNormal;
            return true;
        }

        // ---- Separating axes (boxes and triangles) ----------------------------------------

        private static void ProjectTriangle(Vector3 a, Vector3 b, Vector3 c, Vector3 axis, out float lo, out float hi)
        {
            float pa = Vector3.Dot(a, axis), pb = Vector3.Dot(b, axis), pc = Vector3.Dot(c, axis);
            lo = Math.Min(pa, Math.Min(pb, pc));
            hi = Math.Max(pa, Math.Max(pb, pc));
        }

        private static void ProjectBox(Shape box, Vector3 axis, out float lo, out float hi)
        {
            float mid = Vector3.Dot(box.c, axis), rad = box.BoxRadius(axis);
            lo = mid - rad;
            hi = mid + rad;
        }

        /// <summary>Fills the candidate axes of box against box (15) or box against triangle (13).
        /// The first entries are face axes.</summary>
        private static int Axes(Shape a, Shape b, Vector3 ta, Vector3 tb, Vector3 tc, bool triangle, Vector3[] axes, out int faceAxes)
        {
            int n = 0;
            if (triangle)
            {
                Vector3 face = Vector3.Cross(tb - ta, tc - ta);
                if (face.sqrMagnitude > 1e-20f) axes[n++] = face.normalized;
            }
            bool hasFace = n == 1;
            for (int i = 0; i < 3; i++) axes[n++] = a.Axis(i);
            if (!triangle)
            {
                for (int i = 0; i < 3; i++) axes[n++] = b.Axis(i);
            }
            for (int i = 0; i < 3; i++)
            {
                for (int j = 0; j < 3; j++)
                {
                    Vector3 edge = triangle ? (j == 0 ? tb - ta : j == 1 ? tc - tb : ta - tc) : b.Axis(j);
                    Vector3 cross = Vector3.Cross(a.Axis(i), edge);
                    float m = cross.magnitude;
                    if (m > 1e-6f * Math.Max(1f, edge.magnitude)) axes[n++] = cross / m;
                }
            }
            faceAxes = triangle ? (hasFace ? 4 : 3) : 6;
            return n;
        }

        [ThreadStatic] private static Vector3[] axisScratch;

        /// <summary>Box a against box b or triangle (ta, tb, tc). Returns false when they are apart
        /// by more than <paramref name="margin"/>; otherwise the push-out normal (towards a) and depth.</summary>
        private static bool Sat(Shape a, Shape b, Vector3 ta, Vector3 tb, Vector3 tc, bool triangle, float margin, out Vector3 normal, out float depth)
        {
            var axes = axisScratch ?? (axisScratch = new Vector3[16]);
            int faceAxes;
            int n = Axes(a, b, ta, tb, tc, triangle, axes, out faceAxes);
            bool hasFace = triangle && faceAxes == 4;
            normal = Vector3.zero;
            depth = float.MaxValue;
            Vector3 faceNormal = Vector3.zero;
            float faceDepth = float.MaxValue;
            Vector3 centreB = triangle ? (ta + tb + tc) / 3f : b.c;
            for (int k = 0; k < n; k++)
            {
                Vector3 axis = axes[k];
                float aLo, aHi, bLo, bHi;
                ProjectBox(a, axis, out aLo, out aHi);
                if (triangle) ProjectTriangle(ta, tb, tc, axis, out bLo, out bHi);
                else ProjectBox(b, axis, out bLo, out bHi);
                if (aLo > bHi + margin || bLo > aHi + margin) return false;
                // Push a out on the side its centre is on.
                bool up = Vector3.Dot(a.c - centreB, axis) >= 0f;
                float d = up ? bHi - aLo : aHi - bLo;
                Vector3 dir = up ? axis : -axis;
                if (hasFace && k == 0)
                {
                    faceNormal = dir;
                    faceDepth = d;
                    continue;
                }
                // Face axes win ties against edge crossings, which avoids sideways pushes from
                // the inner edges of flat ground.
                float bias = k < faceAxes ? 0f : 1e-3f;
                if (d + bias < depth)
                {
                    depth = d + bias;
                    normal = dir;
                }
            }
            // A triangle's own face is preferred unless another axis is clearly shallower, which
            // keeps a box on a tiled floor from catching on the seams.
            if (hasFace && faceDepth <= depth + 0.05f)
            {
                normal = faceNormal;
                depth = faceDepth;
            }
            return normal != Vector3.zero;
        }

        /// <summary>Box against box: contact points are corners of one inside the other.</summary>
        internal static bool BoxBox(Shape a, Shape b, float margin, List<RawContact> outList)
        {
            Vector3 n;
            float depth;
            if (!Sat(a, b, Vector3.zero, Vector3.zero, Vector3.zero, false, margin, out n, out depth)) return false;
            int before = outList.Count;
            for (int i = 0; i < 8; i++)
            {
                Vector3 p = a.BoxCorner(i);
                if (b.BoxContains(p, margin)) Add(outList, before, p, n, depth);
            }
            for (int i = 0; i < 8; i++)
            {
                Vector3 p = b.BoxCorner(i);
                if (a.BoxContains(p, margin)) Add(outList, before, p, n, depth);
            }
            if (outList.Count == before)
            {
                Add(outList, before, Support(a, -n) + n * (depth * 0.5f), n, depth);
            }
            return true;
        }

        /// <summary>Box against one triangle: corners of the box under the face, or corners of the
        /// triangle inside the box.</summary>
        internal static bool BoxTriangle(Shape a, Vector3 ta, Vector3 tb, Vector3 tc, float margin, List<RawContact> outList)
        {
            Vector3 n;
            float depth;
            if (!Sat(a, null, ta, tb, tc, true, margin, out n, out depth)) return false;
            int before = outList.Count;
            Vector3 face = Vector3.Cross(tb - ta, tc - ta);
            bool faceAxis = Math.Abs(Vector3.Dot(face.normalized, n)) > 0.999f;
            if (faceAxis)
            {
                for (int i = 0; i < 8; i++)
                {
                    Vector3 p = a.BoxCorner(i);
                    if (Vector3.Dot(p - ta, n) <= margin && InsidePrism(ta, tb, tc, face, p)) Add(outList, before, p, n, depth);
                }
            }
            if (a.BoxContains(ta, margin)) Add(outList, before, ta, n, depth);
            if (a.BoxContains(tb, margin)) Add(outList, before, tb, n, depth);
            if (a.BoxContains(tc, margin)) Add(outList, before, tc, n, depth);
            if (outList.Count == before)
            {
                Add(outList, before, Support(a, -n) + n * (depth * 0.5f), n, depth);
            }
            return true;
        }

        private static bool InsidePrism(Vector3 a, Vector3 b, Vector3 c, Vector3 face, Vector3 p)
        {
            return Vector3.Dot(Vector3.Cross(b - a, p - a), face) >= 0f
                && Vector3.Dot(Vector3.Cross(c - b, p - b), face) >= 0f
                && Vector3.Dot(Vector3.Cross(a - c, p - c), face) >= 0f;
        }

        private static Vector3 Support(Shape box, Vector3 dir)
        {
            return box.c
                + box.u0 * (Vector3.Dot(box.u0, dir) >= 0f ? box.e.x : -box.e.x)
                + box.u1 * (Vector3.Dot(box.u1, dir) >= 0f ? box.e.y : -box.e.y)
                + box.u2 * (Vector3.Dot(box.u2, dir) >= 0f ? box.e.z : -box.e.z);
        }

        // Contacts closer than a centimetre to one already found merge into it.
        private static void Add(List<RawContact> list, int from, Vector3 p, Vector3 n, float depth)
        {
            for (int i = from; i < list.Count; i++)
            {
                if ((list[i].point - p).sqrMagnitude < 1e-4f) return;
            }
            list.Add(new RawContact { point = p, normal = n, depth = depth });
        }

        // ---- Rounded shapes (spheres and capsules) ----------------------------------------

        /// <summary>The closest point of a shape's core (the box or triangle itself, a sphere's centre,
        /// a capsule's segment) to p. kind 4 stands for a triangle.</summary>
        private static Vector3 CoreClosest(Shape s, bool isTriangle, Vector3 ta, Vector3 tb, Vector3 tc, Vector3 p)
        {
            if (isTriangle) return ClosestOnTriangle(ta, tb, tc, p);
            switch (s.kind)
            {
                case ShapeKind.Box: return s.ClosestOnBox(p);
                case ShapeKind.Sphere: return s.c;
                default: return ClosestOnSegment(s.p0, s.p1, p);
            }
        }

        /// <summary>A sphere or capsule (a) against any convex shape or triangle (b): the closest
        /// points of their cores, found by projecting back and forth, then the radii.</summary>
        internal static bool Rounded(Shape a, Shape b, bool bTriangle, Vector3 ta, Vector3 tb, Vector3 tc, float margin, List<RawContact> outList)
        {
            Vector3 towards = bTriangle ? (ta + tb + tc) / 3f : b.c;
            Vector3 pa = a.kind == ShapeKind.Sphere ? a.c : ClosestOnSegment(a.p0, a.p1, towards);
            Vector3 pb = pa;
            for (int i = 0; i < 6; i++)
            {
                pb = CoreClosest(b, bTriangle, ta, tb, tc, pa);
                Vector3 next = a.kind == ShapeKind.Sphere ? a.c : ClosestOnSegment(a.p0, a.p1, pb);
                if ((next - pa).sqrMagnitude < 1e-12f) { pa = next; break; }
                pa = next;
            }
            float rb = bTriangle || b.kind == ShapeKind.Box ? 0f : b.r;
            Vector3 d = pa - pb;
            float dist = d.magnitude;
            float reach = a.r + rb;
            if (dist > reach + margin) return false;
            Vector3 n;
            float depth;
            if (dist > 1e-6f)
            {
                n = d / dist;
                depth = reach - dist;
            }
            else if (bTriangle)
            {
                n = Vector3.Cross(tb - ta, tc - ta).normalized;
                if (Vector3.Dot(a.c - ta, n) < 0f) n = -n;
                depth = reach;
            }
            else if (b.kind == ShapeKind.Box)
            {
                // The core is inside the box: out through the nearest face.
                Vector3 rel = pa - b.c;
                depth = float.MaxValue;
                n = Vector3.up;
                for (int i = 0; i < 3; i++)
                {
                    float along = Vector3.Dot(rel, b.Axis(i));
                    float gap = b.Extent(i) - Math.Abs(along);
                    if (gap < depth)
                    {
                        depth = gap;
                        n = b.Axis(i) * (along >= 0f ? 1f : -1f);
                    }
                }
                depth += a.r;
            }
            else
            {
                n = Vector3.up;
                depth = reach;
            }
            outList.Add(new RawContact { point = pb + n * rb, normal = n, depth = depth });
            return true;
        }

        /// <summary>Convex shape a against convex shape b; contacts point towards a.</summary>
        internal static bool Convex(Shape a, Shape b, float margin, List<RawContact> outList)
        {
            if (a.kind == ShapeKind.Box && b.kind == ShapeKind.Box) return BoxBox(a, b, margin, outList);
            if (a.kind != ShapeKind.Box) return Rounded(a, b, false, Vector3.zero, Vector3.zero, Vector3.zero, margin, outList);
            int before = outList.Count;
            if (!Rounded(b, a, false, Vector3.zero, Vector3.zero, Vector3.zero, margin, outList)) return false;
            Flip(outList, before);
            return true;
        }

        internal static bool ConvexTriangle(Shape a, Vector3 ta, Vector3 tb, Vector3 tc, float margin, List<RawContact> outList)
        {
            if (a.kind == ShapeKind.Box) return BoxTriangle(a, ta, tb, tc, margin, outList);
            return Rounded(a, null, true, ta, tb, tc, margin, outList);
        }

        internal static void Flip(List<RawContact> list, int from)
        {
            for (int i = from; i < list.Count; i++)
            {
                RawContact c = list[i];
                c.normal = -c.normal;
                list[i] = c;
            }
        }

        [ThreadStatic] private static List<int> triScratch;

        /// <summary>Convex shape a against a mesh: every nearby triangle adds its contacts.</summary>
        internal static bool ConvexMesh(Shape a, Shape m, float margin, List<RawContact> outList)
        {
            if (m.mesh == null || m.mesh.triCount == 0) return false;
            var tris = triScratch ?? (triScratch = new List<int>());
            tris.Clear();
            // The convex shape's world box, taken into mesh space.
            Vector3 lo = new Vector3(float.MaxValue, float.MaxValue, float.MaxValue);
            Vector3 hi = new Vector3(float.MinValue, float.MinValue, float.MinValue);
            for (int i = 0; i < 8; i++)
            {
                Vector3 p = new Vector3((i & 1) == 0 ? a.min.x - margin : a.max.x + margin,
                    (i & 2) == 0 ? a.min.y - margin : a.max.y + margin,
                    (i & 4) == 0 ? a.min.z - margin : a.max.z + margin);
                Vector3 l = m.inverse.Point(p);
                lo = Vector3.Min(lo, l);
                hi = Vector3.Max(hi, l);
            }
            m.mesh.Overlap(lo, hi, tris);
            bool any = false;
            foreach (int t in tris)
            {
                Vector3 ta, tb, tc;
                m.mesh.Corners(t, out ta, out tb, out tc);
                ta = m.frame.Point(ta);
                tb = m.frame.Point(tb);
                tc = m.frame.Point(tc);
                if (ConvexTriangle(a, ta, tb, tc, margin, outList)) any = true;
            }
            return any;
        }

        /// <summary>Any shape against any shape, for queries and triggers; a mesh against a mesh is
        /// never tested.</summary>
        internal static bool Collide(Shape a, Shape b, float margin, List<RawContact> outList)
        {
            if (a.kind == ShapeKind.Mesh && b.kind == ShapeKind.Mesh) return false;
            if (b.kind == ShapeKind.Mesh) return ConvexMesh(a, b, margin, outList);
            if (a.kind == ShapeKind.Mesh)
            {
                int before = outList.Count;
                if (!ConvexMesh(b, a, margin, outList)) return false;
                Flip(outList, before);
                return true;
            }
            return Convex(a, b, margin, outList);
        }

        // ---- Swept box ---------------------------------------------------------------------

        /// <summary>The first distance along d at which box a touches box b or a triangle, by
        /// separating axes with motion. Overlap at the start reports 0.</summary>
        internal static bool SweepBox(Shape a, Vector3 d, float maxDistance, Shape b, Vector3 ta, Vector3 tb, Vector3 tc, bool triangle, out float t, out Vector3 normal)
        {
            var axes = axisScratch ?? (axisScratch = new Vector3[16]);
            int faceAxes;
            int n = Axes(a, b, ta, tb, tc, triangle, axes, out faceAxes);
            float enter = float.MinValue, exit = float.MaxValue;
            normal = Vector3.zero;
            t = 0f;
            for (int k = 0; k < n; k++)
            {
                Vector3 axis = axes[k];
                float aLo, aHi, bLo, bHi;
                ProjectBox(a, axis, out aLo, out aHi);
                if (triangle) ProjectTriangle(ta, tb, tc, axis, out bLo, out bHi);
                else ProjectBox(b, axis, out bLo, out bHi);
                float v = Vector3.Dot(d, axis);
                if (Math.Abs(v) < 1e-9f)
                {
                    if (aLo > bHi || bLo > aHi) return false;
                    continue;
                }
                // a's interval moves by v per unit distance; they overlap while both gaps are closed.
                float t0 = (bLo - aHi) / v, t1 = (bHi - aLo) / v;
                if (t0 > t1) { float s = t0; t0 = t1; t1 = s; }
                if (t0 > enter)
                {
                    enter = t0;
                    normal = v > 0f ? -axis : axis;
                }
                if (t1 < exit) exit = t1;
                if (enter > exit) return false;
            }
            if (exit < 0f || enter > maxDistance) return false;
            t = Math.Max(0f, enter);
            return true;
        }
    }
}
