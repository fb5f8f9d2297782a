// Stand-in for the Unity engine: finds a script's messages (Awake, Update, OnDestroy...) by name,
// at any access level, the most derived declaration first, and caches them per type.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine.StandIn
{
    internal sealed class CoreMessages
    {
        const BindingFlags Declared =
            BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

        /// <summary>
        /// Only these ten messages are resolved by For; Unity also sends others, such as OnValidate
        /// or the collision and trigger callbacks, which this lookup never finds.
        /// </summary>
        public MethodInfo Awake, OnEnable, Start, FixedUpdate, Update, LateUpdate, OnDisable, OnDestroy,
            OnApplicationQuit, OnGUI;

        public int Order;

        static readonly Dictionary<Type, CoreMessages> s_Cache = new Dictionary<Type, CoreMessages>();
        static readonly Dictionary<string, MethodInfo> s_WithArg = new Dictionary<string, MethodInfo>();

        public static CoreMessages For(Type t)
        {
            if (s_Cache.TryGetValue(t, out var m)) return m;
            m = new CoreMessages
            {
                Awake = Find(t, "Awake"),
                OnEnable = Find(t, "OnEnable"),
                Start = Find(t, "Start"),
                FixedUpdate = Find(t, "FixedUpdate"),
                Update = Find(t, "Update"),
                LateUpdate = Find(t, "LateUpdate"),
                OnDisable = Find(t, "OnDisable"),
                OnDestroy = Find(t, "OnDestroy"),
                OnApplicationQuit = Find(t, "OnApplicationQuit"),
                OnGUI = Find(t, "OnGUI"),
            };
            var order = (DefaultExecutionOrder)Attribute.GetCustomAttribute(t, typeof(DefaultExecutionOrder), true);
            m.Order = order?.order ?? 0;
            s_Cache[t] = m;
            return m;
        }

        /// <summary>A parameterless instance method by name, searched from the most derived type up.</summary>
        internal static MethodInfo Find(Type t, string name)
        {
            for (var k = t; k != null && k != typeof(MonoBehaviour) && k != typeof(object); k = k.BaseType)
            {
                var m = k.GetMethod(name, Declared, null, Type.EmptyTypes, null);
                if (m != null && !m.IsGenericMethodDefinition) return m;
            }
            return null;
        }

        /// <summary>A method by name taking arg (or nothing), as SendMessage resolves it.</summary>
        internal static MethodInfo FindWithArg(Type t, string name, object arg)
        {
            string key = t.AssemblyQualifiedName + "|" + name + "|" + (arg?.GetType().FullName ?? "null");
            if (s_WithArg.TryGetValue(key, out var cached)) return cached;
            MethodInfo found = null;
            for (var k = t; found == null && k != null && k != typeof(MonoBehaviour) && k != typeof(object); k = k.BaseType)
            {
                foreach (var m in k.GetMethods(Declared))
                {
                    if (m.Name != name || m.IsGenericMethodDefinition) continue;
                    var ps = m.GetParameters();
                    if (ps.Length == 0 ||
                        (ps.Length == 1 && (arg == null ? !ps[0].ParameterType.IsValueType : ps[0].ParameterType.IsInstanceOfType(arg))))
                    {
                        found = m;
                        break;
                    }
                }
            }
            s_WithArg[key] = found;
            return found;
        }
    }
}
