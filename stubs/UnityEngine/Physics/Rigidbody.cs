// Stand-in for the Unity engine: the rigidbody component. It holds the body's velocities, mass and
// the forces gathered since the last fixed step; Physics.InternalStep integrates them. The pose is
// the transform's own (no separate interpolated pose).

using System;

namespace UnityEngine
{
    public class Rigidbody : Component
    {
        internal Vector3 m_Velocity;
        internal Vector3 m_AngularVelocity;
        private float m_Mass = 1f;
        private bool m_IsKinematic;
        internal bool m_UseGravity = true;
        // Linear and angular damping per second, at the engine's defaults.
        internal float m_Drag = 0f;
        internal float m_AngularDrag = 0.05f;
        private float m_MaxAngularVelocity = 7f;
        private RigidbodyInterpolation m_Interpolation;
        private CollisionDetectionMode m_CollisionDetectionMode;
        private Vector3 m_CenterOfMass;
        private bool m_CenterOfMassSet;

        // Forces (N) and torques (N·m) for the next step; linear impulses as a velocity change,
        // angular ones as N·m·s.
        internal Vector3 m_Force;
        internal Vector3 m_Torque;
        internal Vector3 m_LinearImpulse;
        internal Vector3 m_AngularImpulse;

        internal bool m_HasMovePosition;
        internal bool m_HasMoveRotation;
        internal Vector3 m_MovePosition;
        internal Quaternion m_MoveRotation = Quaternion.identity;
        // The velocity implied by the last MovePosition of a kinematic body, for contacts.
        internal Vector3 m_KinematicVelocity;

        // Mass properties worked out from the colliders at each step.
        internal Vector3 m_AutoCenterOfMass;
        internal Vector3 m_InverseInertia = new Vector3(1f, 1f, 1f);

        // The step in progress's view of this body; set afresh at the start of every step.
        [NonSerialized] internal BodyState s_State;

        public Rigidbody()
        {
            PhysicsWorld.Register(this);
        }

        public Vector3 linearVelocity
        {
            get { return m_Velocity; }
            set { m_Velocity = value; }
        }

        public Vector3 angularVelocity
        {
            get { return m_AngularVelocity; }
            set { m_AngularVelocity = value; }
        }

        public float mass
        {
            get { return m_Mass; }
            set { m_Mass = Math.Max(1e-7f, value); }
        }

        public bool isKinematic
        {
            get { return m_IsKinematic; }
            set
            {
                if (m_IsKinematic != value)
                {
                    m_IsKinematic = value;
                    m_KinematicVelocity = Vector3.zero;
                    m_HasMovePosition = m_HasMoveRotation = false;
                }
            }
        }

        public RigidbodyInterpolation interpolation
        {
            get { return m_Interpolation; }
            set { m_Interpolation = value; }
        }

        public CollisionDetectionMode collisionDetectionMode
        {
            get { return m_CollisionDetectionMode; }
            set { m_CollisionDetectionMode = value; }
        }

        /// <summary>In the body's local space. Until set, it follows the colliders' middle.</summary>
        public Vector3 centerOfMass
        {
            get { return m_CenterOfMassSet ? m_CenterOfMass : m_AutoCenterOfMass; }
            set { m_CenterOfMass = value; m_CenterOfMassSet = true; }
        }

        public Vector3 worldCenterOfMass
        {
            get { return position + rotation * centerOfMass; }
        }

        public float maxAngularVelocity
        {
            get { return m_MaxAngularVelocity; }
            set { m_MaxAngularVelocity = Math.Max(0f, value); }
        }

        // Setting the pose moves the transform at once (a teleport).
        public Vector3 position
        {
            get { return transform.position; }
            set { transform.position = value; PhysicsWorld.MarkMoved(); }
        }

        public Quaternion rotation
        {
            get { return transform.rotation; }
            set { transform.rotation = value; PhysicsWorld.MarkMoved(); }
        }

        /// <summary>Moves the body to <paramref name="position"/> during the next physics step; a
        /// kinematic body gets the matching velocity for the contacts of that step.</summary>
        public void MovePosition(Vector3 position)
        {
            m_MovePosition = position;
            m_HasMovePosition = true;
        }

        public void MoveRotation(Quaternion rot)
        {
            m_MoveRotation = rot;
            m_HasMoveRotation = true;
        }

        public void AddForce(Vector3 force, ForceMode mode)
        {
            if (m_IsKinematic)
            {
                return;
            }
            if (mode == ForceMode.Impulse)
            {
                m_LinearImpulse += force / m_Mass;
            }
            else
            {
                m_Force += force;
            }
        }

        public void AddForceAtPosition(Vector3 force, Vector3 position, ForceMode mode)
        {
            if (m_IsKinematic)
            {
                return;
            }
            AddForce(force, mode);
            Vector3 torque = Vector3.Cross(position - worldCenterOfMass, force);
            if (mode == ForceMode.Impulse)
            {
                m_AngularImpulse += torque;
            }
            else
            {
                m_Torque += torque;
            }
        }

        internal bool IsDynamic
        {
            get { return !m_IsKinematic; }
        }

        internal float InverseMass
        {
            get { return m_IsKinematic ? 0f : 1f / m_Mass; }
        }

        /// <summary>World inverse inertia applied to a vector (zero for a kinematic body).</summary>
        internal Vector3 ApplyInverseInertia(Quaternion rot, Vector3 v)
        {
            if (m_IsKinematic)
            {
                return Vector3.zero;
            }
            Vector3 local = Quaternion.Inverse(rot) * v;
            local = new Vector3(local.x * m_InverseInertia.x, local.y * m_InverseInertia.y, local.z * m_InverseInertia.z);
            return rot * local;
        }
    }
}
