// Stand-in for the Unity engine: Object.Instantiate. A GameObject (or a component's GameObject)
// is cloned with its whole hierarchy and every component. Engine components copy all their
// state; the game's scripts copy the fields the engine serializes (public or [SerializeField],
// not readonly, not [NonSerialized], of a serializable type). References to objects inside the
// cloned hierarchy are pointed at their clones; the rest stay as they are. Plain engine objects
// (meshes, materials) are copied field by field, with their arrays copied too.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;

// The engine's serializer follows [Serializable] and [NonSerialized], flags that .NET marks
// obsolete only for its own binary formatter.
#pragma warning disable SYSLIB0050

namespace UnityEngine.StandIn
{
    internal static class CoreCloner
    {
        const BindingFlags Declared =
            BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

        // Returned by CloneValue when the clone should keep what its constructor put there.
        static readonly object Keep = new object();

        internal static Object Clone(Object original, Transform parent, bool worldSpace, bool hasPose,
            Vector3 position, Quaternion rotation)
        {
            if (original == null) throw new ArgumentException("The Object you want to instantiate is null.");
            if (original is GameObject go)
                return CloneHierarchy(go, parent, worldSpace, hasPose, position, rotation, out _);
            if (original is Component c)
            {
                CloneHierarchy(c.m_GameObject, parent, worldSpace, hasPose, position, rotation, out var map);
                return (Object)map[c];
            }
            return ClonePlain(original);
        }

        static Object ClonePlain(Object original)
        {
            // Unity makes a plain object's copy from its serialized data. This stub instead keeps
            // every field of the original, serialized or not, and gives only arrays and generic
            // lists new containers, so their elements and every other reference stay shared with
            // the original.
            var copy = original.ShallowCopy();
            for (var t = copy.GetType(); t != null && t != typeof(Object); t = t.BaseType)
                foreach (var f in t.GetFields(Declared))
                {
                    var v = f.GetValue(copy);
                    if (v is Array a) f.SetValue(copy, a.Clone());
                    else if (v is IList list && v.GetType().IsGenericType && !(v is Array))
                    {
                        var nl = (IList)Activator.CreateInstance(v.GetType());
                        foreach (var e in list) nl.Add(e);
                        f.SetValue(copy, nl);
                    }
                }
            copy.name = original.name + "(Clone)";
            return copy;
        }

        static GameObject CloneHierarchy(GameObject original, Transform parent, bool worldSpace, bool hasPose,
            Vector3 position, Quaternion rotation, out Dictionary<object, object> map)
        {
            if (parent == null) parent = null;
            map = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
            var pairs = new List<KeyValuePair<Component, Component>>();
            var root = CloneNode(original, parent, map, pairs);
            root.m_Name = original.m_Name + "(Clone)";

            var rt = root.m_Transform;
            if (hasPose)
            {
                rt.rotation = rotation;
                rt.position = position;
            }
            else if (worldSpace)
            {
                rt.rotation = original.m_Transform.rotation;
                rt.position = original.m_Transform.position;
            }

            var visited = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
            foreach (var p in pairs) CopyFields(p.Key, p.Value, map, visited);

            // The clone comes to life once it is complete: Awake and OnEnable where it is active.
            foreach (var p in pairs)
                if (p.Value is MonoBehaviour mb) CoreWorld.RegisterBehaviour(mb);
            CoreLoop.PropagateActivation(root);
            return root;
        }

        static GameObject CloneNode(GameObject src, Transform parent, Dictionary<object, object> map,
            List<KeyValuePair<Component, Component>> pairs)
        {
            // Taken first: the clone may be going under its own original.
            var kids = src.m_Transform.m_Children.ToArray();
            var dst = new GameObject(src.m_Name);
            dst.m_ActiveSelf = src.m_ActiveSelf;
            dst.layer = src.layer;
            dst.tag = src.tag;
            dst.hideFlags = src.hideFlags;
            map[src] = dst;

            var st = src.m_Transform;
            Transform dt;
            if (st is RectTransform srt)
            {
                var drt = dst.EnsureRectTransform();
                drt.CopyLayoutFrom(srt);
                dt = drt;
            }
            else
            {
                dt = dst.m_Transform;
                dt.m_LocalPosition = st.m_LocalPosition;
            }
            dt.m_LocalRotation = st.m_LocalRotation;
            dt.m_LocalScale = st.m_LocalScale;
            map[st] = dt;
            if (!ReferenceEquals(parent, null))
            {
                CoreWorld.s_Roots.Remove(dt);
                dt.m_Parent = parent;
                parent.m_Children.Add(dt);
            }

            foreach (var c in src.m_Components)
            {
                if (c.m_Destroyed || c is Transform) continue;
                var nc = (Component)Activator.CreateInstance(c.GetType(), true);
                nc.m_GameObject = dst;
                dst.m_Components.Add(nc);
                CoreWorld.RegisterComponent(nc);
                if (c is Behaviour b) ((Behaviour)nc).m_Enabled = b.m_Enabled;
                map[c] = nc;
                pairs.Add(new KeyValuePair<Component, Component>(c, nc));
            }

            foreach (var child in kids)
                if (!child.m_Destroyed && !child.m_GameObject.m_Destroyed)
                    CloneNode(child.m_GameObject, dt, map, pairs);
            return dst;
        }

        static bool IsCoreBase(Type t) =>
            t == typeof(MonoBehaviour) || t == typeof(Behaviour) || t == typeof(Component) || t == typeof(Object) ||
            t == typeof(object);

        static bool IsEngineType(Type t) => t.Assembly == typeof(Object).Assembly;

        static void CopyFields(Component src, Component dst, Dictionary<object, object> map,
            Dictionary<object, object> visited)
        {
            for (var t = src.GetType(); t != null && !IsCoreBase(t); t = t.BaseType)
            {
                bool engine = IsEngineType(t);
                foreach (var f in t.GetFields(Declared))
                {
                    if (f.IsLiteral) continue;
                    if (!engine && !Serialized(f)) continue;
                    var v = CloneValue(f.GetValue(src), map, visited, engine, 0);
                    if (!ReferenceEquals(v, Keep)) f.SetValue(dst, v);
                }
            }
        }

        // The engine's serializer rules for a script field.
        static bool Serialized(FieldInfo f)
        {
            if (f.IsInitOnly || (f.Attributes & FieldAttributes.NotSerialized) != 0) return false;
            if (!f.IsPublic && !f.IsDefined(typeof(SerializeField), true)) return false;
            return SerializableType(f.FieldType, 0);
        }

        static bool SerializableType(Type t, int depth)
        {
            if (t.IsPrimitive || t.IsEnum || t == typeof(string)) return true;
            if (typeof(Object).IsAssignableFrom(t)) return true;
            // Abstract and interface field types are never copied for a script, while Unity also
            // serializes such fields when they carry SerializeReference.
            if (typeof(Delegate).IsAssignableFrom(t) || t.IsPointer || t.IsAbstract || t.IsInterface) return false;
            if (t.IsArray)
                return depth == 0 && t.GetArrayRank() == 1 && SerializableType(t.GetElementType(), depth + 1);
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>))
                return depth == 0 && SerializableType(t.GetGenericArguments()[0], depth + 1);
            if (IsEngineType(t)) return t.IsValueType || IsSerializableType(t);
            if (t.Namespace != null && t.Namespace.StartsWith("System")) return false;
            return IsSerializableType(t) && !t.IsGenericTypeDefinition;
        }

        // [Serializable] is kept in the type's metadata flags.
        static bool IsSerializableType(Type t) => (t.Attributes & TypeAttributes.Serializable) != 0;

        static object CloneValue(object v, Dictionary<object, object> map, Dictionary<object, object> visited,
            bool engine, int depth)
        {
            if (v == null) return null;
            if (v is Object o) return map.TryGetValue(o, out var mapped) ? mapped : o;
            var t = v.GetType();
            if (t.IsValueType || v is string) return v;
            // Runtime listeners and callbacks are not part of a copy.
            if (v is Delegate || IsUnityEvent(t)) return Keep;
            if (depth > 10) return Keep;
            // visited spans every component of the hierarchy. So an object that two fields share
            // in the original stays one shared object in the clone, whereas Unity's serializer
            // gives each field of a plain serializable class its own copy.
            if (visited.TryGetValue(v, out var done)) return done;

            if (v is Array a)
            {
                var na = Array.CreateInstance(t.GetElementType(), a.Length);
                visited[v] = na;
                for (int i = 0; i < a.Length; i++)
                {
                    var e = CloneValue(a.GetValue(i), map, visited, engine, depth + 1);
                    if (!ReferenceEquals(e, Keep)) na.SetValue(e, i);
                }
                return na;
            }
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>))
            {
                var nl = (IList)Activator.CreateInstance(t);
                visited[v] = nl;
                foreach (var item in (IList)v)
                {
                    var e = CloneValue(item, map, visited, engine, depth + 1);
                    nl.Add(ReferenceEquals(e, Keep) ? null : e);
                }
                return nl;
            }
            if (v is IDictionary dict && t.GetConstructor(Type.EmptyTypes) != null)
            {
                var nd = (IDictionary)Activator.CreateInstance(t);
                visited[v] = nd;
                foreach (DictionaryEntry e in dict)
                {
                    var val = CloneValue(e.Value, map, visited, engine, depth + 1);
                    nd[e.Key] = ReferenceEquals(val, Keep) ? null : val;
                }
                return nd;
            }
            // Other library objects (caches, builders) are shared rather than taken apart.
            if (t.Namespace != null && t.Namespace.StartsWith("System")) return engine ? v : Keep;

            object copy = t.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic,
                null, Type.EmptyTypes, null) != null
                ? Activator.CreateInstance(t, true)
                : RuntimeHelpers.GetUninitializedObject(t);
            visited[v] = copy;
            for (var k = t; k != null && k != typeof(object); k = k.BaseType)
            {
                bool eng = engine || IsEngineType(k);
                foreach (var f in k.GetFields(Declared))
                {
                    if (f.IsLiteral) continue;
                    if (!eng && !Serialized(f)) continue;
                    var fv = CloneValue(f.GetValue(v), map, visited, eng, depth + 1);
                    if (!ReferenceEquals(fv, Keep)) f.SetValue(copy, fv);
                }
            }
            return copy;
        }

        static bool IsUnityEvent(Type t)
        {
            for (; t != null; t = t.BaseType)
                if (t.Namespace == "UnityEngine.Events") return true;
            return false;
        }
    }
}
