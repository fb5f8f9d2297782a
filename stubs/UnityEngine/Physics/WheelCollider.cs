// Stand-in for the Unity engine: the wheel collider. A plain ray-cast wheel: a downward ray from
// the wheel's position over radius + suspension travel finds the ground; the physics step turns
// the compression into a spring-damper force on the body and limits tire slip by the friction
// stiffness. There is no slip curve or wheel spin model.

using System;

namespace UnityEngine
{
    public class WheelCollider : Collider
    {
        private float m_Radius = 0.5f;
        private float m_SuspensionDistance = 0.3f;
        private float m_Mass = 20f;
        private JointSpring m_SuspensionSpring = new JointSpring { spring = 35000f, damper = 4500f, targetPosition = 0.5f };
        private WheelFrictionCurve m_ForwardFriction = Friction(1f);
        private WheelFrictionCurve m_SidewaysFriction = Friction(1f);
        private float m_MotorTorque;
        private float m_BrakeTorque;
        // The wheel's centre in the collider's local space; the game leaves it at the origin.
        internal Vector3 m_Center;
        internal float m_SteerAngle;

        private static WheelFrictionCurve Friction(float stiffness)
        {
            var curve = new WheelFrictionCurve();
            curve.stiffness = stiffness;
            return curve;
        }

        internal override bool IsWheel
        {
            get { return true; }
        }

        public float radius
        {
            get { return m_Radius; }
            set { m_Radius = Math.Max(0f, value); }
        }

        public float suspensionDistance
        {
            get { return m_SuspensionDistance; }
            set { m_SuspensionDistance = Math.Max(0f, value); }
        }

        public float mass
        {
            get { return m_Mass; }
            set { m_Mass = Math.Max(1e-4f, value); }
        }

        public JointSpring suspensionSpring
        {
            get { return m_SuspensionSpring; }
            set { m_SuspensionSpring = value; }
        }

        public WheelFrictionCurve forwardFriction
        {
            get { return m_ForwardFriction; }
            set { m_ForwardFriction = value; }
        }

        public WheelFrictionCurve sidewaysFriction
        {
            get { return m_SidewaysFriction; }
            set { m_SidewaysFriction = value; }
        }

        public float motorTorque
        {
            get { return m_MotorTorque; }
            set { m_MotorTorque = value; }
        }

        public float brakeTorque
        {
            get { return m_BrakeTorque; }
            set { m_BrakeTorque = Math.Max(0f, value); }
        }

        public bool isGrounded
        {
            get
            {
                RaycastHit hit;
                return Probe(out hit);
            }
        }

        public bool GetGroundHit(out WheelHit hit)
        {
            hit = default(WheelHit);
            RaycastHit ray;
            if (!Probe(out ray))
            {
                return false;
            }
            hit.m_Point = ray.point;
            hit.m_Normal = ray.normal;
            hit.m_Collider = ray.collider;
            return true;
        }

        /// <summary>The wheel's centre where the ground (or full suspension travel) puts it, and its
        /// rotation (the collider's, turned by the steer angle; the spin is not modelled).</summary>
        public void GetWorldPose(out Vector3 pos, out Quaternion quat)
        {
            Vector3 top = Top;
            Vector3 down = Down;
            RaycastHit hit;
            float travel = m_SuspensionDistance;
            if (Probe(out hit))
            {
                travel = Mathf.Clamp(hit.distance - m_Radius, 0f, m_SuspensionDistance);
            }
            pos = top + down * travel;
            quat = transform.rotation * Quaternion.Euler(0f, m_SteerAngle, 0f);
        }

        /// <summary>Where the suspension is mounted: the wheel's centre at full compression.</summary>
        internal Vector3 Top
        {
            get { return transform.TransformPoint(m_Center); }
        }

        internal Vector3 Down
        {
            get
            {
                Vector3 up = transform.rotation * Vector3.up;
                return -up;
            }
        }

        /// <summary>The ground under the wheel within radius + suspension travel, skipping triggers,
        /// wheels and the colliders of the wheel's own body.</summary>
        internal bool Probe(out RaycastHit hit)
        {
            hit = default(RaycastHit);
            if (this == null || gameObject == null || !enabled || !gameObject.activeInHierarchy)
            {
                return false;
            }
            Rigidbody own = attachedRigidbody;
            return PhysicsWorld.RaycastFirst(Top, Down, m_Radius + m_SuspensionDistance, -1, QueryTriggerInteraction.Ignore, own, out hit);
        }
    }
}
