// Stand-in for the Unity engine: GameObject, the holder of components. It owns the component
// list, activation (with OnEnable/OnDisable propagation down the hierarchy), AddComponent with
// [RequireComponent]/[DisallowMultipleComponent], the component lookups and GameObject.Find.
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine.StandIn;

namespace UnityEngine
{
    public sealed class GameObject : Object
    {
        internal readonly List<Component> m_Components = new List<Component>();
        internal Transform m_Transform;
        internal bool m_ActiveSelf = true;
        // Set while DestroyImmediate tears the object down, so that re-entrant calls are ignored.
        internal bool m_Destroying;
        string m_Tag = "Untagged";

        public GameObject() : this("New Game Object")
        {
        }

        public GameObject(string name) : this(name, null)
        {
        }

        public GameObject(string name, params Type[] components)
        {
            m_Name = name ?? string.Empty;
            m_Transform = new Transform();
            m_Transform.m_GameObject = this;
            m_Components.Add(m_Transform);
            CoreWorld.RegisterGameObject(this);
            if (components != null)
                foreach (var t in components)
                    if (t != null) AddComponent(t);
        }

        public Transform transform => m_Transform;

        /// <summary>
        /// Any integer is stored as the layer here, while Unity accepts only 0 to 31 and logs an
        /// error for other values.
        /// </summary>
        public int layer { get; set; }

        public string tag
        {
            get => m_Tag;
            // Any string is accepted as a tag here, and an empty one becomes Untagged, while Unity
            // throws for a tag that is not defined in the project.
            set => m_Tag = string.IsNullOrEmpty(value) ? "Untagged" : value;
        }

        public bool CompareTag(string tag) => m_Tag == tag;

        // ---- activation ----------------------------------------------------------------------

        public bool activeSelf => m_ActiveSelf;

        public bool activeInHierarchy
        {
            get
            {
                for (var t = m_Transform; !ReferenceEquals(t, null); t = t.m_Parent)
                {
                    var go = t.m_GameObject;
                    if (!go.m_ActiveSelf || go.m_Destroying) return false;
                }
                return true;
            }
        }

        public void SetActive(bool value)
        {
            if (m_Destroyed || m_ActiveSelf == value) return;
            bool was = activeInHierarchy;
            m_ActiveSelf = value;
            if (activeInHierarchy != was) CoreLoop.PropagateActivation(this);
        }

        // ---- components ----------------------------------------------------------------------

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type componentType)
        {
            if (m_Destroyed || componentType == null) return null;
            if (!typeof(Component).IsAssignableFrom(componentType) || componentType.IsAbstract)
            {
                Debug.LogError($"AddComponent: {componentType} is not a concrete component type.");
                return null;
            }
            if (componentType == typeof(Transform)) return m_Transform;
            if (componentType == typeof(RectTransform)) return EnsureRectTransform();

            foreach (RequireComponent req in componentType.GetCustomAttributes(typeof(RequireComponent), true))
            {
                var need = req.m_Type0;
                if (need == null) continue;
                if (need == typeof(RectTransform)) EnsureRectTransform();
                else if (need != typeof(Transform) && GetComponent(need) == null) AddComponent(need);
            }
            if (WantsRectTransform(componentType)) EnsureRectTransform();

            if (componentType.IsDefined(typeof(DisallowMultipleComponent), true) && GetComponent(componentType) != null)
            {
                Debug.LogWarning($"Can't add {componentType.Name} to {m_Name}: it allows only one per GameObject.");
                return null;
            }

            var c = (Component)Activator.CreateInstance(componentType, true);
            c.m_GameObject = this;
            m_Components.Add(c);
            CoreWorld.RegisterComponent(c);
            if (c is MonoBehaviour mb)
            {
                CoreWorld.RegisterBehaviour(mb);
                CoreLoop.Sync(mb);
            }
            return c;
        }

        // UI components live on RectTransforms; the engine swaps the Transform when one is added.
        static bool WantsRectTransform(Type t)
        {
            for (; t != null && t != typeof(Component); t = t.BaseType)
                if (t.Namespace == "UnityEngine.UI" || t.FullName == "UnityEngine.Canvas") return true;
            return false;
        }

        // Replaces the plain Transform by a RectTransform that takes over its place in the hierarchy.
        internal RectTransform EnsureRectTransform()
        {
            if (m_Transform is RectTransform existing) return existing;
            var old = m_Transform;
            var rt = new RectTransform();
            rt.m_GameObject = this;
            rt.TakeOver(old);
            m_Transform = rt;
            m_Components[0] = rt;
            old.m_Destroyed = true;
            CoreWorld.RegisterComponent(rt);
            return rt;
        }

        public Component GetComponent(Type type)
        {
            foreach (var c in m_Components)
                if (!c.m_Destroyed && type.IsInstanceOfType(c)) return c;
            return null;
        }

        public T GetComponent<T>()
        {
            foreach (var c in m_Components)
                if (!c.m_Destroyed && c is T t) return t;
            return default;
        }

        public bool TryGetComponent<T>(out T component)
        {
            component = GetComponent<T>();
            return component != null;
        }

        public T GetComponentInChildren<T>(bool includeInactive = false)
        {
            T found = default;
            bool done = false;
            Walk(this, includeInactive, go =>
            {
                if (done) return;
                var c = go.GetComponent<T>();
                if (c != null) { found = c; done = true; }
            });
            return found;
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var list = new List<T>();
            Walk(this, includeInactive, go =>
            {
                foreach (var c in go.m_Components)
                    if (!c.m_Destroyed && c is T t) list.Add(t);
            });
            return list.ToArray();
        }

        public T GetComponentInParent<T>(bool includeInactive = false)
        {
            for (var tr = m_Transform; !ReferenceEquals(tr, null); tr = tr.m_Parent)
            {
                var go = tr.m_GameObject;
                if (!includeInactive && !go.activeInHierarchy) continue;
                var c = go.GetComponent<T>();
                if (c != null) return c;
            }
            return default;
        }

        // Depth-first, parent before children, in sibling order (the engine's order).
        static void Walk(GameObject go, bool includeInactive, Action<GameObject> visit)
        {
            if (go.m_Destroyed) return;
            if (!includeInactive && !go.activeInHierarchy) return;
            visit(go);
            var kids = go.m_Transform.m_Children;
            for (int i = 0; i < kids.Count; i++) Walk(kids[i].m_GameObject, includeInactive, visit);
        }

        // ---- search and factories --------------------------------------------------------------

        /// <summary>The first active GameObject with this name (or a "root/child" path).</summary>
        public static GameObject Find(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            int slash = name.IndexOf('/');
            string first = slash < 0 ? name : name.Substring(0, slash);
            foreach (var go in CoreWorld.GameObjectsSnapshot())
            {
                if (go.m_Destroyed || !go.activeInHierarchy || go.m_Name != first) continue;
                if (slash < 0) return go;
                if (!ReferenceEquals(go.m_Transform.m_Parent, null)) continue;
                var t = go.m_Transform.Find(name.Substring(slash + 1));
                if (t != null && t.m_GameObject.activeInHierarchy) return t.m_GameObject;
            }
            return null;
        }

        public static GameObject CreatePrimitive(PrimitiveType type) => CorePrimitives.Create(type);

        // ---- contract with the physics part ------------------------------------------------------

        /// <summary>
        /// Calls the named message (any access level, no parameter or one that takes arg) on every
        /// enabled MonoBehaviour of the GameObject: OnCollisionEnter/Stay, OnTriggerEnter/Stay.
        /// </summary>
        internal static void SendMessageInternal(GameObject go, string method, object arg)
        {
            if (ReferenceEquals(go, null) || go.m_Destroyed) return;
            foreach (var c in go.m_Components.ToArray())
            {
                if (!(c is MonoBehaviour mb) || mb.m_Destroyed || !mb.isActiveAndEnabled) continue;
                var m = CoreMessages.FindWithArg(mb.GetType(), method, arg);
                if (m == null) continue;
                CoreLoop.Call(mb, m, m.GetParameters().Length == 0 ? null : new[] { arg });
            }
        }
    }
}
