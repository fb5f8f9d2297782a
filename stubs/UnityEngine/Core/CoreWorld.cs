// Stand-in for the Unity engine: the registry of live objects (in creation order, so that every
// search is deterministic) and the destruction of objects, deferred or immediate.
using System;
using System.Collections.Generic;

namespace UnityEngine.StandIn
{
    internal static class CoreWorld
    {
        internal static readonly List<GameObject> s_GameObjects = new List<GameObject>();
        internal static readonly List<Component> s_Components = new List<Component>();
        // Root transforms in their sibling order.
        internal static readonly List<Transform> s_Roots = new List<Transform>();
        // Scripts in update order: [DefaultExecutionOrder] first, then registration order.
        internal static readonly List<MonoBehaviour> s_Behaviours = new List<MonoBehaviour>();
        internal static readonly List<MonoBehaviour> s_PendingStart = new List<MonoBehaviour>();

        struct PendingDestroy
        {
            public Object Target;
            public double Due;
        }

        static readonly List<PendingDestroy> s_Destroys = new List<PendingDestroy>();
        static long s_Seq;
        static int s_Dead;

        // Per-type component lists for the Find* calls, rebuilt when components come or go.
        static int s_Version;
        static readonly Dictionary<Type, KeyValuePair<int, List<Component>>> s_ByType =
            new Dictionary<Type, KeyValuePair<int, List<Component>>>();

        internal static void RegisterGameObject(GameObject go)
        {
            s_GameObjects.Add(go);
            s_Roots.Add(go.m_Transform);
            RegisterComponent(go.m_Transform);
        }

        internal static void RegisterComponent(Component c)
        {
            s_Components.Add(c);
            s_Version++;
        }

        internal static void RegisterBehaviour(MonoBehaviour mb)
        {
            mb.m_Seq = ++s_Seq;
            int order = CoreMessages.For(mb.GetType()).Order;
            int i = s_Behaviours.Count;
            // Insert after every script of the same or an earlier order.
            while (i > 0 && CoreMessages.For(s_Behaviours[i - 1].GetType()).Order > order) i--;
            s_Behaviours.Insert(i, mb);
        }

        internal static GameObject[] GameObjectsSnapshot() => s_GameObjects.ToArray();

        static List<Component> ComponentsOf(Type t)
        {
            if (s_ByType.TryGetValue(t, out var entry) && entry.Key == s_Version) return entry.Value;
            var list = new List<Component>();
            foreach (var c in s_Components)
                if (!c.m_Destroyed && t.IsInstanceOfType(c)) list.Add(c);
            s_ByType[t] = new KeyValuePair<int, List<Component>>(s_Version, list);
            return list;
        }

        internal static List<T> FindAll<T>(bool includeInactive, bool firstOnly = false) where T : Object
        {
            var result = new List<T>();
            if (typeof(T).IsAssignableFrom(typeof(GameObject)))
            {
                foreach (var go in s_GameObjects)
                {
                    if (go.m_Destroyed || (!includeInactive && !go.activeInHierarchy)) continue;
                    result.Add((T)(Object)go);
                    if (firstOnly) return result;
                }
            }
            if (typeof(T) == typeof(GameObject)) return result;
            foreach (var c in ComponentsOf(typeof(T)))
            {
                if (c.m_Destroyed || (!includeInactive && !c.m_GameObject.activeInHierarchy)) continue;
                result.Add((T)(Object)c);
                if (firstOnly) return result;
            }
            return result;
        }

        // ---- destruction -------------------------------------------------------------------------

        internal static void QueueDestroy(Object obj, float delay)
        {
            s_Destroys.Add(new PendingDestroy { Target = obj, Due = Time.s_Time + Math.Max(0f, delay) });
        }

        /// <summary>End of frame: destroys everything that is due, including what OnDestroy queues.</summary>
        internal static void ProcessDestroys()
        {
            for (int pass = 0; pass < 100; pass++)
            {
                var due = new List<Object>();
                for (int i = 0; i < s_Destroys.Count; i++)
                {
                    if (s_Destroys[i].Due > Time.s_Time + 1e-9) continue;
                    due.Add(s_Destroys[i].Target);
                    s_Destroys.RemoveAt(i--);
                }
                if (due.Count == 0) break;
                foreach (var o in due) DestroyNow(o);
            }
            Compact();
        }

        internal static void DestroyNow(Object obj)
        {
            if (ReferenceEquals(obj, null) || obj.m_Destroyed) return;
            switch (obj)
            {
                case GameObject go:
                    DestroyGameObject(go);
                    break;
                case Transform t:
                    Debug.LogError($"Destroying the Transform of {t.name} is not allowed; destroy its GameObject instead.");
                    break;
                case Component c:
                    DestroyComponent(c);
                    break;
                default:
                    obj.m_Destroyed = true;
                    break;
            }
        }

        static void DestroyGameObject(GameObject go)
        {
            if (go.m_Destroying) return;
            var nodes = new List<GameObject>();
            Collect(go, nodes);
            // From here on the whole subtree counts as inactive.
            foreach (var n in nodes) n.m_Destroying = true;

            foreach (var n in nodes)
                foreach (var c in n.m_Components.ToArray())
                    if (c is MonoBehaviour mb && mb.m_Live)
                    {
                        mb.m_Live = false;
                        var m = CoreMessages.For(mb.GetType()).OnDisable;
                        if (m != null) CoreLoop.Call(mb, m);
                    }
            foreach (var n in nodes)
                foreach (var c in n.m_Components.ToArray())
                    if (c is MonoBehaviour mb)
                    {
                        CoreScheduler.StopAll(mb);
                        CoreScheduler.CancelInvoke(mb, null);
                    }
            foreach (var n in nodes)
                foreach (var c in n.m_Components.ToArray())
                    if (c is MonoBehaviour mb && mb.m_Awoken && !mb.m_Destroyed)
                    {
                        var m = CoreMessages.For(mb.GetType()).OnDestroy;
                        if (m != null) CoreLoop.Call(mb, m);
                    }
            foreach (var n in nodes)
            {
                foreach (var c in n.m_Components) c.m_Destroyed = true;
                n.m_Destroyed = true;
                s_Dead++;
            }
            // Detach the dead subtree, so that its former parent no longer lists it.
            var t = go.m_Transform;
            t.Siblings().Remove(t);
            s_Version++;
        }

        static void Collect(GameObject go, List<GameObject> into)
        {
            if (go.m_Destroyed || go.m_Destroying) return;
            into.Add(go);
            foreach (var child in go.m_Transform.m_Children.ToArray()) Collect(child.m_GameObject, into);
        }

        /// <summary>
        /// No RequireComponent check is made, so a component that another one on its GameObject
        /// requires is destroyed anyway, where Unity refuses with an error naming the dependent
        /// component.
        /// </summary>
        static void DestroyComponent(Component c)
        {
            if (c is MonoBehaviour mb)
            {
                var msgs = CoreMessages.For(mb.GetType());
                if (mb.m_Live)
                {
                    mb.m_Live = false;
                    if (msgs.OnDisable != null) CoreLoop.Call(mb, msgs.OnDisable);
                }
                CoreScheduler.StopAll(mb);
                CoreScheduler.CancelInvoke(mb, null);
                if (mb.m_Awoken && !mb.m_Destroyed && msgs.OnDestroy != null) CoreLoop.Call(mb, msgs.OnDestroy);
            }
            if (c.m_Destroyed) return;
            c.m_Destroyed = true;
            s_Dead++;
            if (!ReferenceEquals(c.m_GameObject, null)) c.m_GameObject.m_Components.Remove(c);
            s_Version++;
        }

        // Drops dead entries from the registries once a frame rather than on every destroy.
        static void Compact()
        {
            if (s_Dead == 0) return;
            s_Dead = 0;
            s_GameObjects.RemoveAll(g => g.m_Destroyed);
            s_Components.RemoveAll(c => c.m_Destroyed);
            s_Behaviours.RemoveAll(b => b.m_Destroyed);
            s_PendingStart.RemoveAll(b => b.m_Destroyed);
        }

        /// <summary>Destroys every object at once (Engine.Reset).</summary>
        internal static void Clear()
        {
            foreach (var t in s_Roots.ToArray())
                if (!t.m_Destroyed && !t.m_GameObject.m_Destroyed) DestroyGameObject(t.m_GameObject);
            s_Destroys.Clear();
            s_GameObjects.Clear();
            s_Components.Clear();
            s_Roots.Clear();
            s_Behaviours.Clear();
            s_PendingStart.Clear();
            s_ByType.Clear();
            s_Dead = 0;
            s_Version++;
        }
    }
}
