// Stand-in for the Unity engine: Component, the base of everything attached to a GameObject.
// The lookups forward to the GameObject, which holds the component list.

namespace UnityEngine
{
    public class Component : Object
    {
        // Set by GameObject right after construction (the engine never lets scripts construct
        // components themselves).
        internal GameObject m_GameObject;

        public GameObject gameObject => m_GameObject;

        public Transform transform => ReferenceEquals(m_GameObject, null) ? null : m_GameObject.transform;

        public T GetComponent<T>() => m_GameObject.GetComponent<T>();

        public bool TryGetComponent<T>(out T component) => m_GameObject.TryGetComponent(out component);

        public T GetComponentInChildren<T>(bool includeInactive = false) =>
            m_GameObject.GetComponentInChildren<T>(includeInactive);

        public T[] GetComponentsInChildren<T>(bool includeInactive = false) =>
            m_GameObject.GetComponentsInChildren<T>(includeInactive);

        public T GetComponentInParent<T>(bool includeInactive = false) =>
            m_GameObject.GetComponentInParent<T>(includeInactive);
    }
}
