// Stand-in for the Unity engine: GameObject.CreatePrimitive. Builds the engine's unit shapes
// (cube 1 m, sphere 1 m across, cylinder and capsule 2 m tall and 1 m across, plane 10 m,
// quad 1 m) as meshes with a MeshFilter, a MeshRenderer and the matching collider, so that
// bounds and ground probes see the sizes the engine would give.
using System;
using System.Collections.Generic;

namespace UnityEngine.StandIn
{
    internal static class CorePrimitives
    {
        internal static GameObject Create(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            var mesh = BuildMesh(type);
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            go.AddComponent<MeshRenderer>();
            switch (type)
            {
                case PrimitiveType.Cube:
                    go.AddComponent<BoxCollider>();
                    break;
                case PrimitiveType.Sphere:
                {
                    // No sphere collider in the stand-in: a capsule as tall as it is wide is a sphere.
                    var c = go.AddComponent<CapsuleCollider>();
                    c.radius = 0.5f;
                    c.height = 1f;
                    break;
                }
                case PrimitiveType.Capsule:
                case PrimitiveType.Cylinder:
                {
                    var c = go.AddComponent<CapsuleCollider>();
                    c.radius = 0.5f;
                    c.height = 2f;
                    break;
                }
                default:
                    go.AddComponent<MeshCollider>().sharedMesh = mesh;
                    break;
            }
            return go;
        }

        /// <summary>
        /// No UVs are set and faces share vertices: the cube has 8 corners. Unity's primitives
        /// carry UVs and give each cube face its own four vertices, 24 in all.
        /// </summary>
        static Mesh BuildMesh(PrimitiveType type)
        {
            var v = new List<Vector3>();
            var tri = new List<int>();
            switch (type)
            {
                case PrimitiveType.Cube:
                    Box(v, tri);
                    break;
                case PrimitiveType.Sphere:
                    Lathe(v, tri, 12, 16, a => new Vector2(0.5f * (float)Math.Sin(a * Math.PI), -0.5f * (float)Math.Cos(a * Math.PI)));
                    break;
                case PrimitiveType.Capsule:
                    Lathe(v, tri, 12, 16, a =>
                    {
                        // Two half spheres of radius 0.5 joined by a 1 m tube.
                        double ang = a * Math.PI;
                        float r = 0.5f * (float)Math.Sin(ang);
                        float y = -0.5f * (float)Math.Cos(ang);
                        return new Vector2(r, y + (a < 0.5f ? -0.5f : 0.5f));
                    });
                    break;
                case PrimitiveType.Cylinder:
                    Cylinder(v, tri, 20);
                    break;
                case PrimitiveType.Plane:
                    // A single quad of four vertices here; Unity's plane has the same 10 m size
                    // but is split into a 10 × 10 grid of cells.
                    Quad(v, tri, 10f, true);
                    break;
                default:
                    Quad(v, tri, 1f, false);
                    break;
            }
            var mesh = new Mesh();
            mesh.name = type.ToString();
            mesh.vertices = v.ToArray();
            mesh.triangles = tri.ToArray();
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            return mesh;
        }

        static void Box(List<Vector3> v, List<int> tri)
        {
            for (int i = 0; i < 8; i++)
                v.Add(new Vector3((i & 1) == 0 ? -0.5f : 0.5f, (i & 2) == 0 ? -0.5f : 0.5f, (i & 4) == 0 ? -0.5f : 0.5f));
            int[] faces =
            {
                0, 2, 3, 0, 3, 1,   // -z
                4, 5, 7, 4, 7, 6,   // +z
                0, 4, 6, 0, 6, 2,   // -x
                1, 3, 7, 1, 7, 5,   // +x
                0, 1, 5, 0, 5, 4,   // -y
                2, 6, 7, 2, 7, 3,   // +y
            };
            tri.AddRange(faces);
        }

        // A surface of revolution around y; profile(a) gives (radius, y) for a in [0, 1] bottom to top.
        static void Lathe(List<Vector3> v, List<int> tri, int rings, int segments, Func<float, Vector2> profile)
        {
            for (int r = 0; r <= rings; r++)
            {
                var p = profile((float)r / rings);
                for (int s = 0; s < segments; s++)
                {
                    double ang = 2 * Math.PI * s / segments;
                    v.Add(new Vector3(p.x * (float)Math.Cos(ang), p.y, p.x * (float)Math.Sin(ang)));
                }
            }
            for (int r = 0; r < rings; r++)
                for (int s = 0; s < segments; s++)
                {
                    int a = r * segments + s, b = r * segments + (s + 1) % segments;
                    int c = a + segments, d = b + segments;
                    tri.AddRange(new[] { a, c, d, a, d, b });
                }
        }

        static void Cylinder(List<Vector3> v, List<int> tri, int segments)
        {
            for (int s = 0; s < segments; s++)
            {
                double ang = 2 * Math.PI * s / segments;
                float x = 0.5f * (float)Math.Cos(ang), z = 0.5f * (float)Math.Sin(ang);
                v.Add(new Vector3(x, -1f, z));
                v.Add(new Vector3(x, 1f, z));
            }
            int bottom = v.Count;
            v.Add(new Vector3(0f, -1f, 0f));
            v.Add(new Vector3(0f, 1f, 0f));
            for (int s = 0; s < segments; s++)
            {
                int a = 2 * s, b = 2 * ((s + 1) % segments);
                tri.AddRange(new[] { a, a + 1, b + 1, a, b + 1, b });
                tri.AddRange(new[] { bottom, a, b });
                tri.AddRange(new[] { bottom + 1, b + 1, a + 1 });
            }
        }

        static void Quad(List<Vector3> v, List<int> tri, float size, bool horizontal)
        {
            float h = size * 0.5f;
            if (horizontal)
            {
                v.Add(new Vector3(-h, 0f, -h));
                v.Add(new Vector3(h, 0f, -h));
                v.Add(new Vector3(-h, 0f, h));
                v.Add(new Vector3(h, 0f, h));
            }
            else
            {
                v.Add(new Vector3(-h, -h, 0f));
                v.Add(new Vector3(h, -h, 0f));
                v.Add(new Vector3(-h, h, 0f));
                v.Add(new Vector3(h, h, 0f));
            }
            tri.AddRange(new[] { 0, 2, 3, 0, 3, 1 });
        }
    }
}
