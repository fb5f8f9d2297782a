// Stand-in for the Unity engine: UnityEngine.Events (UnityAction delegates and the
// UnityEvent listener lists that buttons, input fields and event triggers raise).
using System.Collections.Generic;

namespace UnityEngine.Events
{
    public delegate void UnityAction();

    public delegate void UnityAction<T0>(T0 arg0);

    /// <summary>Listener bookkeeping shared by every UnityEvent arity.</summary>
    public abstract class UnityEventBase
    {
        // Kept as plain delegates so one list serves every arity.
        internal readonly List<System.Delegate> listeners = new List<System.Delegate>();

        public void RemoveAllListeners()
        {
            listeners.Clear();
        }

        internal void Add(System.Delegate d)
        {
            if (d != null) listeners.Add(d);
        }

        internal void Remove(System.Delegate d)
        {
            // Removes one matching registration, the most recent one, like delegate removal.
            for (int i = listeners.Count - 1; i >= 0; i--)
            {
                if (Equals(listeners[i], d))
                {
                    listeners.RemoveAt(i);
                    return;
                }
            }
        }

        // A snapshot, so a listener that adds or removes listeners does not disturb this call.
        internal System.Delegate[] Snapshot()
        {
            return listeners.ToArray();
        }
    }

    public class UnityEvent : UnityEventBase
    {
        public void AddListener(UnityAction call) => Add(call);

        public void RemoveListener(UnityAction call) => Remove(call);

        public void Invoke()
        {
            foreach (var d in Snapshot()) ((UnityAction)d)();
        }
    }

    public class UnityEvent<T0> : UnityEventBase
    {
        public void AddListener(UnityAction<T0> call) => Add(call);

        public void RemoveListener(UnityAction<T0> call) => Remove(call);

        public void Invoke(T0 arg0)
        {
            foreach (var d in Snapshot()) ((UnityAction<T0>)d)(arg0);
        }
    }
}
