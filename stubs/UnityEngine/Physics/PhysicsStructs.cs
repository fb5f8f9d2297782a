// Stand-in for the Unity engine: the small physics value types (ray hits, contact points, wheel
// hits, the wheel's spring and friction settings).

namespace UnityEngine
{
    public struct RaycastHit
    {
        internal Vector3 m_Point;
        internal Vector3 m_Normal;
        internal float m_Distance;
        internal Collider m_Collider;

        public Vector3 point { get { return m_Point; } }
        public Vector3 normal { get { return m_Normal; } }
        public float distance { get { return m_Distance; } }
        public Collider collider { get { return m_Collider; } }

        // Looked up from the collider, so a body added after the query is still seen.
        public Rigidbody rigidbody { get { return m_Collider != null ? m_Collider.attachedRigidbody : null; } }
    }

    public struct ContactPoint
    {
        internal Vector3 m_Point;
        internal Vector3 m_Normal;
        internal float m_Separation;
        internal Collider m_ThisCollider;
        internal Collider m_OtherCollider;

        public Vector3 point { get { return m_Point; } }

        // Points away from the other collider, towards the body the message is delivered to.
        public Vector3 normal { get { return m_Normal; } }
    }

    public struct WheelHit
    {
        internal Vector3 m_Point;
        internal Vector3 m_Normal;
        internal Collider m_Collider;

        public Vector3 normal { get { return m_Normal; } }
    }

    public struct JointSpring
    {
        public float spring;
        public float damper;
        public float targetPosition;
    }

    // Only the stiffness scales the stand-in's tire grip; the slip curve itself is not modelled.
    public struct WheelFrictionCurve
    {
        private float m_Stiffness;

        public float stiffness { get { return m_Stiffness; } set { m_Stiffness = value; } }
    }
}
