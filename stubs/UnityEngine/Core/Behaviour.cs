// Stand-in for the Unity engine: Behaviour, a component that can be enabled and disabled.
// On a MonoBehaviour a change of `enabled` runs OnEnable/OnDisable through the frame loop.
using UnityEngine.StandIn;

namespace UnityEngine
{
    public class Behaviour : Component
    {
        internal bool m_Enabled = true;

        public bool enabled
        {
            get => m_Enabled;
            set
            {
                if (m_Enabled == value) return;
                m_Enabled = value;
                if (this is MonoBehaviour mb) CoreLoop.Sync(mb);
            }
        }

        public bool isActiveAndEnabled
        {
            get
            {
                if (m_Destroyed || ReferenceEquals(m_GameObject, null)) return false;
                // A script counts from its OnEnable on, as in the engine.
                if (this is MonoBehaviour mb) return mb.m_Live;
                return m_Enabled && m_GameObject.activeInHierarchy;
            }
        }
    }
}
