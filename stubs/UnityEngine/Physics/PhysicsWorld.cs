// Stand-in for the Unity engine: the physics scene behind Physics. It keeps the colliders and
// bodies (registered when created, plus whatever Object.FindObjectsByType finds), answers queries
// against a snapshot of their world shapes, and runs the fixed step: kinematic moves, wheel
// suspension, gravity and forces, contacts (push-out and impulses), integration, triggers, and the
// OnCollision*/OnTrigger* messages. Plain and deterministic; nothing like PhysX in detail.

using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    /// <summary>A body's state within one step.</summary>
    internal sealed class BodyState
    {
        internal Rigidbody body;
        internal int index;
        internal bool dynamic;
        internal readonly List<Collider> colliders = new List<Collider>();
        internal readonly List<WheelCollider> wheels = new List<WheelCollider>();
        internal Vector3 position;
        internal Quaternion rotation;
        internal Vector3 comLocal;
        internal Vector3 com;
        internal Vector3 velocity;
        internal Vector3 angular;
        internal Vector3 kinematicVelocity;
        internal float inverseMass;
        internal Vector3 shift;

        internal Vector3 PointVelocity(Vector3 p)
        {
            if (!dynamic)
            {
                return kinematicVelocity;
            }
            return velocity + Vector3.Cross(angular, p - com);
        }

        internal Vector3 InverseInertia(Vector3 v)
        {
            return dynamic ? body.ApplyInverseInertia(rotation, v) : Vector3.zero;
        }
    }

    /// <summary>Two objects as an unordered pair.</summary>
    internal readonly struct PairKey : IEquatable<PairKey>
    {
        private readonly object a;
        private readonly object b;

        internal PairKey(object a, object b)
        {
            this.a = a;
            this.b = b;
        }

        internal object A { get { return a; } }
        internal object B { get { return b; } }

        public bool Equals(PairKey other)
        {
            return ReferenceEquals(a, other.a) && ReferenceEquals(b, other.b)
                || ReferenceEquals(a, other.b) && ReferenceEquals(b, other.a);
        }

        public override bool Equals(object obj)
        {
            return obj is PairKey other && Equals(other);
        }

        public override int GetHashCode()
        {
            return RuntimeHelpers.GetHashCode(a) ^ RuntimeHelpers.GetHashCode(b);
        }
    }

    /// <summary>The contacts between one collider of a moving body (a) and another collider (b).</summary>
    internal sealed class Manifold
    {
        internal Collider a;
        internal Collider b;
        internal BodyState bodyA;
        internal BodyState bodyB;
        internal readonly List<RawContact> contacts = new List<RawContact>();
        internal float[] normalImpulse;
        internal float[] tangentImpulse1;
        internal float[] tangentImpulse2;
        internal Vector3[] tangent1;
        internal Vector3[] tangent2;
        internal Vector3 relativeVelocity;
        internal Vector3 impulseOnA;
    }

    internal static class PhysicsWorld
    {
        internal static Vector3 gravity = new Vector3(0f, -9.81f, 0f);

        // Contacts start within this gap, so a resting body stays in touch from step to step.
        private const float ContactOffset = 0.01f;
        // Penetration left alone, so push-out doesn't jitter a resting body.
        private const float Slop = 0.005f;
        // Push-out per step is capped like the engine's maximum depenetration velocity (10 m/s).
        private const float MaxDepenetrationSpeed = 10f;
        /// <summary>
        /// Every contact uses this one coefficient for both static and sliding friction, while
        /// Unity combines the physic materials of the two colliders, each with its own static and
        /// dynamic friction.
        /// </summary>
        private const float Friction = 0.5f;
        /// <summary>
        /// The iteration count is fixed for every body here, while Unity takes it from each
        /// Rigidbody's solverIterations.
        /// </summary>
        private const int SolverIterations = 8;

        private static readonly List<Collider> colliders = new List<Collider>();
        private static readonly HashSet<object> colliderSet = new HashSet<object>(ReferenceEqualityComparer.Instance);
        private static readonly List<Rigidbody> bodies = new List<Rigidbody>();
        private static readonly HashSet<object> bodySet = new HashSet<object>(ReferenceEqualityComparer.Instance);
        private static readonly HashSet<PairKey> ignored = new HashSet<PairKey>();

        // The snapshot the queries run against.
        private static readonly List<Collider> scene = new List<Collider>();
        private static readonly List<Collider> bodyColliders = new List<Collider>();
        private static readonly List<WheelCollider> wheels = new List<WheelCollider>();
        private static readonly List<Collider> triggers = new List<Collider>();
        // Colliders without a body, in a tree that is rebuilt only when one of them changes.
        private static readonly ColliderTree tree = new ColliderTree();
        private static readonly List<Collider> statics = new List<Collider>();
        private static readonly List<Shape> staticShapes = new List<Shape>();
        private static int epoch = 1;
        private static int sceneEpoch;
        private static bool structureDirty = true;
        private static bool bodiesMoved;

        private static HashSet<PairKey> touching = new HashSet<PairKey>();
        private static HashSet<PairKey> triggering = new HashSet<PairKey>();

        // ---- Registry ----------------------------------------------------------------------

        internal static void Register(Collider c)
        {
            if (colliderSet.Add(c))
            {
                colliders.Add(c);
            }
            structureDirty = true;
        }

        internal static void Register(Rigidbody b)
        {
            if (bodySet.Add(b))
            {
                bodies.Add(b);
            }
            bodyVersion++;
            structureDirty = true;
        }

        // Bumped when a body comes or goes, so colliders look up their body again.
        private static int bodyVersion;

        /// <summary>A collider's settings changed (or a collider or body came or went).</summary>
        internal static void MarkDirty()
        {
            structureDirty = true;
        }

        /// <summary>A body was moved by its position or rotation setter.</summary>
        internal static void MarkMoved()
        {
            bodiesMoved = true;
        }

        internal static void Sync()
        {
            Discover();
            epoch++;
        }

        internal static void IgnoreCollision(Collider a, Collider b, bool ignore)
        {
            if (ReferenceEquals(a, null) || ReferenceEquals(b, null))
            {
                return;
            }
            if (ignore)
            {
                ignored.Add(new PairKey(a, b));
            }
            else
            {
                ignored.Remove(new PairKey(a, b));
            }
        }

        /// <summary>Adds colliders and bodies the constructors did not see (copies made without
        /// running them) and drops destroyed ones.</summary>
        private static void Discover()
        {
            foreach (Collider c in Object.FindObjectsByType<Collider>(FindObjectsSortMode.None))
            {
                if (colliderSet.Add(c))
                {
                    colliders.Add(c);
                    structureDirty = true;
                }
            }
            foreach (Rigidbody b in Object.FindObjectsByType<Rigidbody>(FindObjectsSortMode.None))
            {
                if (bodySet.Add(b))
                {
                    bodies.Add(b);
                    bodyVersion++;
                    structureDirty = true;
                }
            }
            if (colliders.RemoveAll(Gone) > 0)
            {
                colliderSet.RemoveWhere(o => Gone((Collider)o));
                ignored.RemoveWhere(k => Gone((Collider)k.A) || Gone((Collider)k.B));
                structureDirty = true;
            }
            if (bodies.RemoveAll(Gone) > 0)
            {
                bodySet.RemoveWhere(o => Gone((Rigidbody)o));
                bodyVersion++;
                structureDirty = true;
            }
        }

        private static bool Gone(Component c)
        {
            return c == null;
        }

        private static bool Active(Component c)
        {
            if (c == null)
            {
                return false;
            }
            GameObject go = c.gameObject;
            return go != null && go.activeInHierarchy;
        }

        /// <summary>Brings the snapshot up to date: a full rebuild after a sync, a step or a change
        /// of settings; only the moving bodies' colliders after a body was moved.</summary>
        private static void EnsureScene()
        {
            if (structureDirty || sceneEpoch != epoch)
            {
                structureDirty = false;
                bodiesMoved = false;
                sceneEpoch = epoch;
                scene.Clear();
                bodyColliders.Clear();
                wheels.Clear();
                triggers.Clear();
                statics.Clear();
                staticShapes.Clear();
                int kept = 0;
                for (int i = 0; i < colliders.Count; i++)
                {
                    Collider c = colliders[i];
                    if (c == null)
                    {
                        // Destroyed: dropped from the world.
                        colliderSet.Remove(c);
                        continue;
                    }
                    colliders[kept++] = c;
                    if (!c.enabled || !Active(c))
                    {
                        continue;
                    }
                    if (c.IsWheel)
                    {
                        wheels.Add((WheelCollider)c);
                        continue;
                    }
                    Shape shape = c.RefreshShape();
                    // The body is looked up again only when something it depends on changed.
                    Transform parent = c.transform.parent;
                    if (c.m_BodyVersion != bodyVersion || !ReferenceEquals(parent, c.m_BodyParent)
                        || !ReferenceEquals(c.m_Body, null) && c.m_Body == null)
                    {
                        c.m_Body = c.GetComponentInParent<Rigidbody>();
                        c.m_BodyParent = parent;
                        c.m_BodyVersion = bodyVersion;
                    }
                    Rigidbody body = c.m_Body;
                    c.m_BodyOrdinal = -1;
                    c.m_SceneIndex = scene.Count;
                    scene.Add(c);
                    if (body != null)
                    {
                        c.m_BodyOrdinal = bodyColliders.Count;
                        bodyColliders.Add(c);
                    }
                    else
                    {
                        statics.Add(c);
                        staticShapes.Add(shape);
                    }
                    if (c.isTrigger)
                    {
                        triggers.Add(c);
                    }
                }
                colliders.RemoveRange(kept, colliders.Count - kept);
                if (!tree.Matches(statics, staticShapes))
                {
                    tree.Build(statics, staticShapes);
                }
            }
            else if (bodiesMoved)
            {
                bodiesMoved = false;
                foreach (Collider c in bodyColliders)
                {
                    if (Active(c))
                    {
                        c.RefreshShape();
                    }
                }
            }
        }

        private static readonly List<int> treeHits = new List<int>();

        /// <summary>Colliders whose bounds a ray may reach (static ones from the tree, every body
        /// collider), in scene order.</summary>
        private static List<Collider> RayCandidates(Vector3 o, Vector3 d, float maxDistance)
        {
            var list = new List<Collider>();
            tree.Ray(o, d, maxDistance, treeHits);
            foreach (int i in treeHits)
            {
                list.Add(tree[i]);
            }
            list.AddRange(bodyColliders);
            list.Sort((x, y) => x.m_SceneIndex.CompareTo(y.m_SceneIndex));
            return list;
        }

        /// <summary>Colliders whose bounds meet a box, in scene order.</summary>
        private static List<Collider> BoxCandidates(Vector3 lo, Vector3 hi)
        {
            var list = new List<Collider>();
            tree.Overlap(lo, hi, treeHits);
            foreach (int i in treeHits)
            {
                list.Add(tree[i]);
            }
            foreach (Collider c in bodyColliders)
            {
                if (c.CurrentShape.BoundsOverlap(lo, hi, 0f))
                {
                    list.Add(c);
                }
            }
            list.Sort((x, y) => x.m_SceneIndex.CompareTo(y.m_SceneIndex));
            return list;
        }

        private static bool Passes(Collider c, int layerMask, QueryTriggerInteraction q)
        {
            if (c.isTrigger && q == QueryTriggerInteraction.Ignore)
            {
                return false;
            }
            // Disabled, deactivated or destroyed since the snapshot: gone from the queries at once.
            if (!c.enabled || !Active(c))
            {
                return false;
            }
            int layer = c.gameObject.layer;
            return (layerMask & (1 << (layer & 31))) != 0;
        }

        // ---- Rays ----------------------------------------------------------------------------

        private static bool RayBounds(Shape s, Vector3 o, Vector3 d, float maxDistance)
        {
            float t0 = 0f, t1 = maxDistance;
            for (int i = 0; i < 3; i++)
            {
                float oi = i == 0 ? o.x : i == 1 ? o.y : o.z;
                float di = i == 0 ? d.x : i == 1 ? d.y : d.z;
                float lo = i == 0 ? s.min.x : i == 1 ? s.min.y : s.min.z;
                float hi = i == 0 ? s.max.x : i == 1 ? s.max.y : s.max.z;
                if (Math.Abs(di) < 1e-12f)
                {
                    if (oi < lo || oi > hi) return false;
                    continue;
                }
                float a = (lo - oi) / di, b = (hi - oi) / di;
                if (a > b) { float x = a; a = b; b = x; }
                if (a > t0) t0 = a;
                if (b < t1) t1 = b;
                if (t0 > t1 + 1e-5f) return false;
            }
            return true;
        }

        /// <summary>Ray against one collider's shape: the nearest hit on it.</summary>
        private static bool RayShape(Collider c, Vector3 o, Vector3 d, float maxDistance, out RaycastHit hit)
        {
            hit = default(RaycastHit);
            Shape s = c.CurrentShape;
            if (!RayBounds(s, o, d, maxDistance))
            {
                return false;
            }
            float t;
            Vector3 n;
            if (s.kind == ShapeKind.Mesh)
            {
                if (s.mesh == null)
                {
                    return false;
                }
                Vector3 lo = s.inverse.Point(o), ld = s.inverse.Vector(d);
                int tri;
                if (!s.mesh.Raycast(lo, ld, maxDistance, out t, out tri))
                {
                    return false;
                }
                Vector3 a, b, k;
                s.mesh.Corners(tri, out a, out b, out k);
                n = s.inverse.Normal(Vector3.Cross(b - a, k - a)).normalized;
                if (Vector3.Dot(n, d) > 0f)
                {
                    n = -n;
                }
            }
            else if (!Geometry.RayConvex(s, o, d, maxDistance, out t, out n))
            {
                return false;
            }
            hit.m_Point = o + d * t;
            hit.m_Normal = n;
            hit.m_Distance = t;
            hit.m_Collider = c;
            return true;
        }

        /// <summary>The nearest hit, skipping colliders of <paramref name="exclude"/> (a wheel's own body).</summary>
        internal static bool RaycastFirst(Vector3 origin, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction q, Rigidbody exclude, out RaycastHit hit)
        {
            hit = default(RaycastHit);
            float len = direction.magnitude;
            if (len < 1e-12f || !(maxDistance > 0f))
            {
                return false;
            }
            Vector3 d = direction / len;
            EnsureScene();
            bool found = false;
            float best = maxDistance;
            List<Collider> candidates = RayCandidates(origin, d, maxDistance);
            for (int i = 0; i < candidates.Count; i++)
            {
                Collider c = candidates[i];
                if (!ReferenceEquals(exclude, null) && ReferenceEquals(c.m_Body, exclude))
                {
                    continue;
                }
                if (!Passes(c, layerMask, q))
                {
                    continue;
                }
                RaycastHit h;
                if (RayShape(c, origin, d, best, out h) && (!found || h.m_Distance < best))
                {
                    hit = h;
                    best = h.m_Distance;
                    found = true;
                }
            }
            return found;
        }

        internal static void RaycastCollect(Vector3 origin, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction q, List<RaycastHit> hits)
        {
            float len = direction.magnitude;
            if (len < 1e-12f || !(maxDistance > 0f))
            {
                return;
            }
            Vector3 d = direction / len;
            EnsureScene();
            List<Collider> candidates = RayCandidates(origin, d, maxDistance);
            for (int i = 0; i < candidates.Count; i++)
            {
                Collider c = candidates[i];
                if (!Passes(c, layerMask, q))
                {
                    continue;
                }
                RaycastHit h;
                if (RayShape(c, origin, d, maxDistance, out h))
                {
                    hits.Add(h);
                }
            }
            // Hits come back sorted by distance here, while Unity's RaycastAll returns them in no
            // defined order.
            SortByDistance(hits);
        }

        // A stable sort: equal distances keep the scene order, so results are repeatable.
        private static void SortByDistance(List<RaycastHit> hits)
        {
            var keyed = new List<KeyValuePair<int, RaycastHit>>(hits.Count);
            for (int i = 0; i < hits.Count; i++)
            {
                keyed.Add(new KeyValuePair<int, RaycastHit>(i, hits[i]));
            }
            keyed.Sort((x, y) =>
            {
                int c = x.Value.m_Distance.CompareTo(y.Value.m_Distance);
                return c != 0 ? c : x.Key.CompareTo(y.Key);
            });
            for (int i = 0; i < hits.Count; i++)
            {
                hits[i] = keyed[i].Value;
            }
        }

        // ---- Boxes ---------------------------------------------------------------------------

        private static Shape QueryBox(Vector3 center, Vector3 halfExtents, Quaternion orientation)
        {
            Affine f;
            f.o = center;
            f.x = orientation * new Vector3(1f, 0f, 0f);
            f.y = orientation * new Vector3(0f, 1f, 0f);
            f.z = orientation * new Vector3(0f, 0f, 1f);
            var box = new Shape();
            box.SetBox(f, Vector3.zero, halfExtents * 2f);
            return box;
        }

        /// <summary>A sphere or capsule as the box around it, for box casts.</summary>
        private static Shape BoxAround(Shape s)
        {
            if (s.kind == ShapeKind.Box)
            {
                return s;
            }
            Vector3 axis = s.p1 - s.p0;
            float len = axis.magnitude;
            Vector3 up = len > 1e-6f ? axis / len : new Vector3(0f, 1f, 0f);
            Quaternion rot = Quaternion.FromToRotation(new Vector3(0f, 1f, 0f), up);
            return QueryBox((s.p0 + s.p1) * 0.5f, new Vector3(s.r, s.r + len * 0.5f, s.r), rot);
        }

        internal static void BoxCast(Vector3 center, Vector3 halfExtents, Vector3 direction, Quaternion orientation, float maxDistance,
            int layerMask, QueryTriggerInteraction q, List<RaycastHit> hits)
        {
            float len = direction.magnitude;
            if (len < 1e-12f || maxDistance < 0f)
            {
                return;
            }
            Vector3 d = direction / len;
            float reach = float.IsInfinity(maxDistance) ? 1e6f : maxDistance;
            Shape box = QueryBox(center, halfExtents, orientation);
            Vector3 lo = Vector3.Min(box.min, box.min + d * reach), hi = Vector3.Max(box.max, box.max + d * reach);
            EnsureScene();
            var tris = new List<int>();
            List<Collider> candidates = BoxCandidates(lo, hi);
            for (int i = 0; i < candidates.Count; i++)
            {
                Collider c = candidates[i];
                if (!Passes(c, layerMask, q))
                {
                    continue;
                }
                // A sphere or capsule is swept as the box around it (BoxAround), so a box cast can
                // hit it earlier and report a box-face normal where Unity would sweep against the
                // exact rounded shape.
                Shape s = c.CurrentShape;
                if (!s.BoundsOverlap(lo, hi, 0f))
                {
                    continue;
                }
                bool found = false;
                float best = float.MaxValue;
                Vector3 bestNormal = Vector3.zero;
                float t;
                Vector3 n;
                if (s.kind == ShapeKind.Mesh)
                {
                    if (s.mesh == null)
                    {
                        continue;
                    }
                    tris.Clear();
                    Vector3 llo = new Vector3(float.MaxValue, float.MaxValue, float.MaxValue);
                    Vector3 lhi = new Vector3(float.MinValue, float.MinValue, float.MinValue);
                    for (int k = 0; k < 8; k++)
                    {
                        Vector3 p = s.inverse.Point(new Vector3((k & 1) == 0 ? lo.x : hi.x, (k & 2) == 0 ? lo.y : hi.y, (k & 4) == 0 ? lo.z : hi.z));
                        llo = Vector3.Min(llo, p);
                        lhi = Vector3.Max(lhi, p);
                    }
                    s.mesh.Overlap(llo, lhi, tris);
                    foreach (int tri in tris)
                    {
                        Vector3 a, b, k;
                        s.mesh.Corners(tri, out a, out b, out k);
                        if (Geometry.SweepBox(box, d, reach, null, s.frame.Point(a), s.frame.Point(b), s.frame.Point(k), true, out t, out n) && t < best)
                        {
                            best = t;
                            bestNormal = n;
                            found = true;
                        }
                    }
                }
                else if (Geometry.SweepBox(box, d, reach, BoxAround(s), Vector3.zero, Vector3.zero, Vector3.zero, false, out t, out n))
                {
                    best = t;
                    bestNormal = n;
                    found = true;
                }
                if (!found)
                {
                    continue;
                }
                var hit = new RaycastHit();
                hit.m_Collider = c;
                hit.m_Distance = best;
                // A box that starts in contact reports distance 0 and no point, as the engine does.
                hit.m_Normal = best > 0f ? bestNormal : -d;
                hit.m_Point = best > 0f ? center + d * best - bestNormal * box.BoxRadius(bestNormal) : Vector3.zero;
                hits.Add(hit);
            }
            SortByDistance(hits);
        }

        internal static Collider[] OverlapBox(Vector3 center, Vector3 halfExtents, Quaternion orientation, int layerMask, QueryTriggerInteraction q)
        {
            Shape box = QueryBox(center, halfExtents, orientation);
            EnsureScene();
            var result = new List<Collider>();
            var scratch = new List<RawContact>();
            List<Collider> candidates = BoxCandidates(box.min, box.max);
            for (int i = 0; i < candidates.Count; i++)
            {
                Collider c = candidates[i];
                if (!Passes(c, layerMask, q))
                {
                    continue;
                }
                Shape s = c.CurrentShape;
                if (!s.BoundsOverlap(box.min, box.max, 0f))
                {
                    continue;
                }
                scratch.Clear();
                if (Geometry.Collide(box, s, 0f, scratch))
                {
                    result.Add(c);
                }
            }
            return result.ToArray();
        }

        // ---- The step ------------------------------------------------------------------------

        private static readonly List<BodyState> states = new List<BodyState>();
        private static readonly List<Manifold> manifolds = new List<Manifold>();
        private static readonly List<RawContact> scratchContacts = new List<RawContact>();
        private static readonly List<(GameObject target, string message, object argument)> outbox = new List<(GameObject, string, object)>();

        internal static void Step(float dt)
        {
            if (!(dt > 0f))
            {
                return;
            }
            epoch++;
            EnsureScene();
            PrepareBodies(dt);
            ApplyWheels(dt);
            IntegrateVelocities(dt);
            FindContacts();
            PushOut(dt);
            SolveVelocities(dt);
            IntegratePoses(dt);
            FindTriggers();
            Report();
            foreach (BodyState s in states)
            {
                s.body.s_State = null;
            }
            states.Clear();
            manifolds.Clear();
            Deliver();
        }

        private static void PrepareBodies(float dt)
        {
            states.Clear();
            bool moved = false;
            if (bodies.RemoveAll(Gone) > 0)
            {
                bodySet.RemoveWhere(o => Gone((Rigidbody)o));
                bodyVersion++;
            }
            foreach (Rigidbody b in bodies)
            {
                if (!Active(b))
                {
                    b.s_State = null;
                    continue;
                }
                Transform t = b.transform;
                var s = new BodyState();
                s.body = b;
                s.index = states.Count;
                s.dynamic = !b.isKinematic;
                if (b.m_HasMovePosition || b.m_HasMoveRotation)
                {
                    Vector3 from = t.position;
                    Vector3 to = b.m_HasMovePosition ? b.m_MovePosition : from;
                    Quaternion rot = b.m_HasMoveRotation ? b.m_MoveRotation : t.rotation;
                    t.SetPositionAndRotation(to, rot);
                    b.m_KinematicVelocity = (to - from) / dt;
                    b.m_HasMovePosition = b.m_HasMoveRotation = false;
                    moved = true;
                }
                else
                {
                    b.m_KinematicVelocity = Vector3.zero;
                }
                b.s_State = s;
                states.Add(s);
            }
            if (moved)
            {
                bodiesMoved = true;
                EnsureScene();
            }
            foreach (Collider c in bodyColliders)
            {
                if (c.m_Body != null && c.m_Body.s_State != null)
                {
                    c.m_Body.s_State.colliders.Add(c);
                }
            }
            foreach (WheelCollider w in wheels)
            {
                Rigidbody b = w.GetComponentInParent<Rigidbody>();
                w.m_Body = b;
                if (b != null && b.s_State != null)
                {
                    b.s_State.wheels.Add(w);
                }
            }
            foreach (BodyState s in states)
            {
                Rigidbody b = s.body;
                s.position = b.transform.position;
                s.rotation = b.transform.rotation;
                MassProperties(s);
                s.comLocal = b.centerOfMass;
                s.com = s.position + s.rotation * s.comLocal;
                s.velocity = b.m_Velocity;
                s.angular = b.m_AngularVelocity;
                s.kinematicVelocity = s.dynamic ? b.m_Velocity : b.m_KinematicVelocity;
                s.inverseMass = b.InverseMass;
            }
        }

        /// <summary>Centre of mass and inertia of a solid box around the body's colliders, in the
        /// body's own frame.</summary>
        private static void MassProperties(BodyState s)
        {
            Quaternion inv = Quaternion.Inverse(s.rotation);
            Vector3 lo = new Vector3(float.MaxValue, float.MaxValue, float.MaxValue);
            Vector3 hi = new Vector3(float.MinValue, float.MinValue, float.MinValue);
            bool any = false;
            foreach (Collider c in s.colliders)
            {
                if (c.isTrigger)
                {
                    continue;
                }
                Shape shape = c.CurrentShape.AsConvex();
                if (shape.kind == ShapeKind.Box)
                {
                    for (int i = 0; i < 8; i++)
                    {
                        Vector3 p = inv * (shape.BoxCorner(i) - s.position);
                        lo = Vector3.Min(lo, p);
                        hi = Vector3.Max(hi, p);
                    }
                }
                else
                {
                    Vector3 r = new Vector3(shape.r, shape.r, shape.r);
                    Vector3 a = inv * (shape.p0 - s.position), b = inv * (shape.p1 - s.position);
                    lo = Vector3.Min(lo, Vector3.Min(a, b) - r);
                    hi = Vector3.Max(hi, Vector3.Max(a, b) + r);
                }
                any = true;
            }
            Vector3 size = any ? hi - lo : new Vector3(1f, 1f, 1f);
            size = Vector3.Max(size, new Vector3(0.05f, 0.05f, 0.05f));
            // When the centre of mass is left automatic, it is the middle of this box here, not
            // the centre Unity derives from the colliders' volumes.
            s.body.m_AutoCenterOfMass = any ? (lo + hi) * 0.5f : Vector3.zero;
            float m = s.body.mass;
            float x2 = size.x * size.x, y2 = size.y * size.y, z2 = size.z * size.z;
            // Unity computes the inertia tensor from the collider shapes and can rotate it
            // (inertiaTensorRotation). Here the three values come only from the solid box's sizes
            // along the body's own axes.
            s.body.m_InverseInertia = new Vector3(12f / (m * (y2 + z2)), 12f / (m * (x2 + z2)), 12f / (m * (x2 + y2)));
        }

        /// <summary>Ray-cast suspension: a spring-damper force that carries the sprung mass at the
        /// spring's target position, and tire forces limited by grip (normal force × stiffness).</summary>
        private static void ApplyWheels(float dt)
        {
            foreach (WheelCollider w in wheels)
            {
                Rigidbody b = w.m_Body;
                if (b == null || b.s_State == null || !b.s_State.dynamic)
                {
                    continue;
                }
                BodyState s = b.s_State;
                Vector3 top = w.Top;
                Vector3 down = w.Down;
                Vector3 up = -down;
                float reach = w.radius + w.suspensionDistance;
                RaycastHit hit;
                if (!RaycastFirst(top, down, reach, -1, QueryTriggerInteraction.Ignore, b, out hit))
                {
                    continue;
                }
                float compression = reach - hit.distance;
                // The body's mass is split evenly over its wheels here, while Unity's
                // WheelCollider derives each wheel's sprung mass from where the wheel sits
                // relative to the centre of mass.
                float sprung = b.mass / Math.Max(1, s.wheels.Count);
                float weight = sprung * Math.Max(0f, Vector3.Dot(-gravity, up));
                JointSpring spring = w.suspensionSpring;
                float rest = Mathf.Clamp01(spring.targetPosition) * w.suspensionDistance;
                Vector3 groundVelocity = hit.collider.m_Body != null && hit.collider.m_Body.s_State != null ? hit.collider.m_Body.s_State.PointVelocity(hit.point) : Vector3.zero;
                float closing = Vector3.Dot(s.PointVelocity(top) - groundVelocity, down);
                float load = weight + spring.spring * (Math.Min(compression, w.suspensionDistance) - rest) + spring.damper * closing;
                load = Math.Max(0f, load);
                Vector3 force = up * load;
                if (compression > w.suspensionDistance)
                {
                    // Past its travel the wheel sits on the bump stop. The stop takes this wheel's
                    // share of the closing speed and lifts the body by its share of the overshoot,
                    // without springing it back up.
                    if (closing > 0f)
                    {
                        Vector3 stop = up * (sprung * closing);
                        b.m_LinearImpulse += stop / b.mass;
                        b.m_AngularImpulse += Vector3.Cross(top - s.com, stop);
                    }
                    s.shift += up * ((compression - w.suspensionDistance) / Math.Max(1, s.wheels.Count));
                }

                Vector3 normal = hit.normal;
                Vector3 forward = Vector3.ProjectOnPlane(w.transform.rotation * Quaternion.Euler(0f, w.m_SteerAngle, 0f) * Vector3.forward, normal);
                if (forward.sqrMagnitude > 1e-8f)
                {
                    forward = forward.normalized;
                    Vector3 side = Vector3.Cross(normal, forward);
                    Vector3 slip = s.PointVelocity(hit.point) - groundVelocity;
                    float along = Vector3.Dot(slip, forward), across = Vector3.Dot(slip, side);
                    float r = Math.Max(0.01f, w.radius);
                    // The share of the body that this wheel stops in one step.
                    float stop = 0.8f * sprung / dt;
                    // Motor and brake torque act as a force at the contact straight away. This
                    // stub has no wheel spin, wheel mass or damping rate, which Unity's
                    // WheelCollider simulates.
                    float drive = w.motorTorque / r;
                    if (w.brakeTorque > 0f)
                    {
                        drive -= Math.Sign(along) * Math.Min(w.brakeTorque / r, Math.Abs(along) * stop);
                    }
                    // Only the stiffness of each WheelFrictionCurve is used, so grip here is load
                    // times stiffness with no slip curve. Unity shapes the force by the curve's
                    // extremum and asymptote points.
                    float gripLong = load * Math.Max(0f, w.forwardFriction.stiffness);
                    float gripSide = load * Math.Max(0f, w.sidewaysFriction.stiffness);
                    drive = Mathf.Clamp(drive, -gripLong, gripLong);
                    float lateral = Mathf.Clamp(-across * stop, -gripSide, gripSide);
                    force += forward * drive + side * lateral;
                }
                b.m_Force += force;
                b.m_Torque += Vector3.Cross(top - s.com, force);
            }
        }

        private static void IntegrateVelocities(float dt)
        {
            foreach (BodyState s in states)
            {
                Rigidbody b = s.body;
                if (!s.dynamic)
                {
                    continue;
                }
                Vector3 v = s.velocity + b.m_LinearImpulse;
                if (b.m_UseGravity)
                {
                    v += gravity * dt;
                }
                v += b.m_Force * (dt / b.mass);
                Vector3 w = s.angular + s.InverseInertia(b.m_Torque * dt + b.m_AngularImpulse);
                v *= 1f / (1f + b.m_Drag * dt);
                w *= 1f / (1f + b.m_AngularDrag * dt);
                float wm = w.magnitude;
                if (wm > b.maxAngularVelocity && wm > 0f)
                {
                    w *= b.maxAngularVelocity / wm;
                }
                s.velocity = v;
                s.angular = w;
            }
        }

        private static bool Ignored(Collider a, Collider b)
        {
            return ignored.Count > 0 && ignored.Contains(new PairKey(a, b));
        }

        private static BodyState StateOf(Collider c)
        {
            Rigidbody b = c.m_Body;
            return b != null ? b.s_State : null;
        }

        /// <summary>Every solid collider of a moving body against everything else nearby.</summary>
        private static void FindContacts()
        {
            manifolds.Clear();
            foreach (Collider ca in bodyColliders)
            {
                BodyState sa = StateOf(ca);
                if (sa == null || !sa.dynamic || ca.isTrigger)
                {
                    continue;
                }
                Shape shapeA = ca.CurrentShape.AsConvex();
                Vector3 margin = new Vector3(ContactOffset, ContactOffset, ContactOffset);
                foreach (Collider cb in BoxCandidates(shapeA.min - margin, shapeA.max + margin))
                {
                    if (ReferenceEquals(ca, cb) || cb.isTrigger)
                    {
                        continue;
                    }
                    BodyState sb = StateOf(cb);
                    if (sb == sa || sb != null && sb.dynamic && sb.index < sa.index)
                    {
                        // Same body, or a pair of moving bodies already taken from the other side.
                        continue;
                    }
                    Shape shapeB = cb.CurrentShape;
                    if (!shapeA.BoundsOverlap(shapeB.min, shapeB.max, ContactOffset) || Ignored(ca, cb))
                    {
                        continue;
                    }
                    if (sb != null && sb.dynamic)
                    {
                        shapeB = shapeB.AsConvex();
                    }
                    scratchContacts.Clear();
                    if (!Geometry.Collide(shapeA, shapeB, ContactOffset, scratchContacts))
                    {
                        continue;
                    }
                    var m = new Manifold { a = ca, b = cb, bodyA = sa, bodyB = sb };
                    foreach (RawContact c in scratchContacts)
                    {
                        bool dup = false;
                        foreach (RawContact k in m.contacts)
                        {
                            if ((k.point - c.point).sqrMagnitude < 1e-4f && Vector3.Dot(k.normal, c.normal) > 0.99f)
                            {
                                dup = true;
                                break;
                            }
                        }
                        if (!dup && m.contacts.Count < 16)
                        {
                            m.contacts.Add(c);
                        }
                    }
                    if (m.contacts.Count == 0)
                    {
                        continue;
                    }
                    int n = m.contacts.Count;
                    m.normalImpulse = new float[n];
                    m.tangentImpulse1 = new float[n];
                    m.tangentImpulse2 = new float[n];
                    m.tangent1 = new Vector3[n];
                    m.tangent2 = new Vector3[n];
                    for (int i = 0; i < n; i++)
                    {
                        Vector3 nn = m.contacts[i].normal;
                        Vector3 t1 = Math.Abs(nn.y) < 0.9f ? Vector3.Cross(nn, Vector3.up) : Vector3.Cross(nn, Vector3.right);
                        t1 = t1.normalized;
                        m.tangent1[i] = t1;
                        m.tangent2[i] = Vector3.Cross(nn, t1);
                    }
                    Vector3 vb = sb != null ? (sb.dynamic ? sb.velocity : sb.kinematicVelocity) : Vector3.zero;
                    m.relativeVelocity = sa.velocity - vb;
                    manifolds.Add(m);
                }
            }
        }

        /// <summary>Moves bodies out of what they sink into, deepest contacts first, so a body rests
        /// on the ground instead of falling through.</summary>
        private static void PushOut(float dt)
        {
            float cap = MaxDepenetrationSpeed * dt;
            foreach (Manifold m in manifolds)
            {
                float wa = m.bodyA.inverseMass;
                float wb = m.bodyB != null && m.bodyB.dynamic ? m.bodyB.inverseMass : 0f;
                if (wa + wb <= 0f)
                {
                    continue;
                }
                Vector3 already = m.bodyA.shift - (m.bodyB != null ? m.bodyB.shift : Vector3.zero);
                Vector3 push = Vector3.zero;
                var order = new List<RawContact>(m.contacts);
                order.Sort((x, y) => y.depth.CompareTo(x.depth));
                foreach (RawContact c in order)
                {
                    float left = c.depth - Vector3.Dot(already + push, c.normal);
                    if (left > Slop)
                    {
                        push += c.normal * (left - Slop);
                    }
                }
                float len = push.magnitude;
                if (len > cap)
                {
                    push *= cap / len;
                }
                m.bodyA.shift += push * (wa / (wa + wb));
                if (wb > 0f)
                {
                    m.bodyB.shift -= push * (wb / (wa + wb));
                }
            }
            foreach (BodyState s in states)
            {
                if (s.shift != Vector3.zero)
                {
                    s.position += s.shift;
                    s.com += s.shift;
                }
            }
        }

        /// <summary>Sequential impulses: no closing speed along each contact normal (a gap within
        /// the contact offset may close this step), and friction up to the normal impulse.</summary>
        private static void SolveVelocities(float dt)
        {
            for (int iteration = 0; iteration < SolverIterations; iteration++)
            {
                foreach (Manifold m in manifolds)
                {
                    BodyState a = m.bodyA, b = m.bodyB;
                    bool bDynamic = b != null && b.dynamic;
                    for (int i = 0; i < m.contacts.Count; i++)
                    {
                        RawContact c = m.contacts[i];
                        Vector3 n = c.normal;
                        Vector3 ra = c.point - a.com;
                        Vector3 rb = bDynamic ? c.point - b.com : Vector3.zero;
                        Vector3 vb = b != null ? b.PointVelocity(c.point) : Vector3.zero;
                        Vector3 rel = a.PointVelocity(c.point) - vb;
                        float vn = Vector3.Dot(rel, n);
                        // There is never any bounce: the target closing speed is zero, or the
                        // speed that just closes a gap. Unity would apply the bounciness of the
                        // colliders' physic materials here.
                        float target = c.depth < 0f ? c.depth / dt : 0f;
                        float k = Effective(a, b, bDynamic, ra, rb, n);
                        float lambda = (target - vn) / k;
                        float old = m.normalImpulse[i];
                        float sum = Math.Max(0f, old + lambda);
                        lambda = sum - old;
                        m.normalImpulse[i] = sum;
                        Apply(m, a, b, bDynamic, ra, rb, n * lambda);

                        float limit = Friction * sum;
                        for (int axis = 0; axis < 2; axis++)
                        {
                            Vector3 t = axis == 0 ? m.tangent1[i] : m.tangent2[i];
                            rel = a.PointVelocity(c.point) - (b != null ? b.PointVelocity(c.point) : Vector3.zero);
                            float vt = Vector3.Dot(rel, t);
                            float kt = Effective(a, b, bDynamic, ra, rb, t);
                            float lt = -vt / kt;
                            float oldT = axis == 0 ? m.tangentImpulse1[i] : m.tangentImpulse2[i];
                            float sumT = Mathf.Clamp(oldT + lt, -limit, limit);
                            lt = sumT - oldT;
                            if (axis == 0) m.tangentImpulse1[i] = sumT; else m.tangentImpulse2[i] = sumT;
                            Apply(m, a, b, bDynamic, ra, rb, t * lt);
                        }
                    }
                }
            }
        }

        private static float Effective(BodyState a, BodyState b, bool bDynamic, Vector3 ra, Vector3 rb, Vector3 n)
        {
            float k = a.inverseMass + Vector3.Dot(n, Vector3.Cross(a.InverseInertia(Vector3.Cross(ra, n)), ra));
            if (bDynamic)
            {
                k += b.inverseMass + Vector3.Dot(n, Vector3.Cross(b.InverseInertia(Vector3.Cross(rb, n)), rb));
            }
            return Math.Max(k, 1e-9f);
        }

        private static void Apply(Manifold m, BodyState a, BodyState b, bool bDynamic, Vector3 ra, Vector3 rb, Vector3 impulse)
        {
            a.velocity += impulse * a.inverseMass;
            a.angular += a.InverseInertia(Vector3.Cross(ra, impulse));
            if (bDynamic)
            {
                b.velocity -= impulse * b.inverseMass;
                b.angular -= b.InverseInertia(Vector3.Cross(rb, impulse));
            }
            m.impulseOnA += impulse;
        }

        private static void IntegratePoses(float dt)
        {
            foreach (BodyState s in states)
            {
                Rigidbody b = s.body;
                if (s.dynamic)
                {
                    Vector3 com = s.com + s.velocity * dt;
                    Quaternion rot = s.rotation;
                    float speed = s.angular.magnitude;
                    if (speed * dt > 1e-9f)
                    {
                        rot = (Quaternion.AngleAxis(speed * dt * Mathf.Rad2Deg, s.angular / speed) * rot).normalized;
                    }
                    Vector3 pos = com - rot * s.comLocal;
                    b.transform.SetPositionAndRotation(pos, rot);
                    b.m_Velocity = s.velocity;
                    b.m_AngularVelocity = s.angular;
                }
                else if (s.shift != Vector3.zero)
                {
                    b.transform.position = s.position;
                }
                b.m_Force = b.m_Torque = b.m_LinearImpulse = b.m_AngularImpulse = Vector3.zero;
            }
            bodiesMoved = true;
            EnsureScene();
        }

        private static List<(Collider x, Collider y)> triggerPairs = new List<(Collider, Collider)>();

        /// <summary>Triggers overlapping anything, where at least one side has a rigidbody.</summary>
        private static void FindTriggers()
        {
            triggerPairs.Clear();
            if (triggers.Count == 0)
            {
                return;
            }
            for (int i = 0; i < bodyColliders.Count; i++)
            {
                Collider x = bodyColliders[i];
                if (!Active(x) || !x.enabled)
                {
                    continue;
                }
                Shape sx = x.CurrentShape.AsConvex();
                // A solid collider only meets triggers; a trigger on a body meets everything.
                List<Collider> others = x.isTrigger ? BoxCandidates(sx.min, sx.max) : triggers;
                foreach (Collider y in others)
                {
                    if (ReferenceEquals(x, y) || ReferenceEquals(x.m_Body, y.m_Body))
                    {
                        continue;
                    }
                    // Pairs of two body colliders are met from both sides: two triggers count from
                    // the first of them, a trigger and a solid collider from the trigger.
                    if (y.m_BodyOrdinal >= 0 && y.isTrigger && (!x.isTrigger || y.m_BodyOrdinal < i))
                    {
                        continue;
                    }
                    Shape sy = y.CurrentShape;
                    if (!sx.BoundsOverlap(sy.min, sy.max, 0f) || Ignored(x, y))
                    {
                        continue;
                    }
                    if (y.m_Body != null)
                    {
                        sy = sy.AsConvex();
                    }
                    scratchContacts.Clear();
                    if (Geometry.Collide(sx, sy, 0f, scratchContacts))
                    {
                        triggerPairs.Add((x, y));
                    }
                }
            }
        }

        /// <summary>Queues the messages of this step: Enter for a pair new since the last step,
        /// Stay for one that was already touching.</summary>
        private static void Report()
        {
            outbox.Clear();
            var nowTouching = new HashSet<PairKey>();
            foreach (Manifold m in manifolds)
            {
                var key = new PairKey(m.a, m.b);
                if (!nowTouching.Add(key))
                {
                    continue;
                }
                string message = touching.Contains(key) ? "OnCollisionStay" : "OnCollisionEnter";
                Rigidbody bodyA = m.bodyA.body;
                Rigidbody bodyB = m.bodyB != null ? m.bodyB.body : null;

                var forA = new Collision();
                forA.m_Collider = m.b;
                forA.m_Rigidbody = bodyB;
                forA.m_RelativeVelocity = m.relativeVelocity;
                forA.m_Impulse = -m.impulseOnA;
                forA.m_Contacts = Points(m, false);

                var forB = new Collision();
                forB.m_Collider = m.a;
                forB.m_Rigidbody = bodyA;
                forB.m_RelativeVelocity = -m.relativeVelocity;
                forB.m_Impulse = m.impulseOnA;
                forB.m_Contacts = Points(m, true);

                Queue(m.a, bodyA, message, forA);
                Queue(m.b, bodyB, message, forB);
            }
            // A pair that stops touching just drops out of the set. This stub never queues
            // OnCollisionExit, which Unity sends.
            touching = nowTouching;

            var nowTriggering = new HashSet<PairKey>();
            foreach (var (x, y) in triggerPairs)
            {
                var key = new PairKey(x, y);
                if (!nowTriggering.Add(key))
                {
                    continue;
                }
                string message = triggering.Contains(key) ? "OnTriggerStay" : "OnTriggerEnter";
                Queue(x, x.m_Body, message, y);
                Queue(y, y.m_Body, message, x);
            }
            // In the same way, no OnTriggerExit is ever queued for a trigger pair that stops
            // overlapping, unlike Unity.
            triggering = nowTriggering;
        }

        private static ContactPoint[] Points(Manifold m, bool forB)
        {
            var points = new ContactPoint[m.contacts.Count];
            for (int i = 0; i < points.Length; i++)
            {
                RawContact c = m.contacts[i];
                points[i].m_Point = c.point;
                points[i].m_Normal = forB ? -c.normal : c.normal;
                points[i].m_Separation = -c.depth;
                points[i].m_ThisCollider = forB ? m.b : m.a;
                points[i].m_OtherCollider = forB ? m.a : m.b;
            }
            return points;
        }

        // The message goes to the collider's object and, when the body sits elsewhere (a parent),
        // to the body's object too.
        private static void Queue(Collider c, Rigidbody body, string message, object argument)
        {
            GameObject go = c.gameObject;
            outbox.Add((go, message, argument));
            if (body != null && body.gameObject != go)
            {
                outbox.Add((body.gameObject, message, argument));
            }
        }

        private static void Deliver()
        {
            var sending = new List<(GameObject target, string message, object argument)>(outbox);
            outbox.Clear();
            foreach (var (target, message, argument) in sending)
            {
                if (target != null)
                {
                    GameObject.SendMessageInternal(target, message, argument);
                }
            }
        }
    }
}
