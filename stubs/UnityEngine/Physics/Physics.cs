// Stand-in for the Unity engine: the Physics class, i.e. the scene queries (rays, box casts,
// overlaps), world settings and the fixed-step hook the frame loop calls.

using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public static class Physics
    {
        // Every layer but "Ignore Raycast" (2), the engine's default for ray and box casts.
        internal const int DefaultRaycastLayers = ~(1 << 2);
        internal const int AllLayers = ~0;

        public static Vector3 gravity
        {
            get { return PhysicsWorld.gravity; }
        }

        /// <summary>Called by the frame loop after FixedUpdate: one simulation step.</summary>
        internal static void InternalStep(float dt)
        {
            PhysicsWorld.Step(dt);
        }

        /// <summary>Brings colliders moved or created since the last step into the queries.</summary>
        public static void SyncTransforms()
        {
            PhysicsWorld.Sync();
        }

        public static void IgnoreCollision(Collider collider1, Collider collider2, bool ignore = true)
        {
            PhysicsWorld.IgnoreCollision(collider1, collider2, ignore);
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            RaycastHit hit;
            return PhysicsWorld.RaycastFirst(origin, direction, maxDistance, layerMask, queryTriggerInteraction, null, out hit);
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            return PhysicsWorld.RaycastFirst(origin, direction, maxDistance, layerMask, queryTriggerInteraction, null, out hitInfo);
        }

        /// <summary>One hit per collider along the ray, nearest first.</summary>
        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            var hits = new List<RaycastHit>();
            PhysicsWorld.RaycastCollect(origin, direction, maxDistance, layerMask, queryTriggerInteraction, hits);
            return hits.ToArray();
        }

        /// <summary>Like RaycastAll into a caller's buffer: the nearest hits that fit, nearest first.</summary>
        public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, RaycastHit[] results, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            var hits = new List<RaycastHit>();
            PhysicsWorld.RaycastCollect(origin, direction, maxDistance, layerMask, queryTriggerInteraction, hits);
            return Copy(hits, results);
        }

        /// <summary>Sweeps a box along the direction; colliders it overlaps at the start report
        /// distance 0. Results are nearest first.</summary>
        public static int BoxCastNonAlloc(Vector3 center, Vector3 halfExtents, Vector3 direction, RaycastHit[] results, Quaternion orientation,
            float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            var hits = new List<RaycastHit>();
            PhysicsWorld.BoxCast(center, halfExtents, direction, orientation, maxDistance, layerMask, queryTriggerInteraction, hits);
            return Copy(hits, results);
        }

        public static Collider[] OverlapBox(Vector3 center, Vector3 halfExtents, Quaternion orientation, int layerMask = AllLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            return PhysicsWorld.OverlapBox(center, halfExtents, orientation, layerMask, queryTriggerInteraction);
        }

        private static int Copy(List<RaycastHit> hits, RaycastHit[] results)
        {
            if (results == null)
            {
                throw new ArgumentNullException(nameof(results));
            }
            int n = Math.Min(hits.Count, results.Length);
            for (int i = 0; i < n; i++)
            {
                results[i] = hits[i];
            }
            return n;
        }
    }
}
