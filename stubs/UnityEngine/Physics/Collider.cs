// Stand-in for the Unity engine: the collider components (box, capsule, mesh). Each one
// keeps a world-space shape that the physics world refreshes when its transform or settings
// change.

namespace UnityEngine
{
    public class Collider : Component
    {
        private bool m_Enabled = true;
        private bool m_IsTrigger;

        // Settings version: any setter bumps it so the world shape is rebuilt.
        internal int m_Version;
        // The cached world shape. The box type is one that Instantiate shares instead of copying,
        // and the shape knows the collider it was built for, so a copy builds its own.
        private System.Runtime.CompilerServices.StrongBox<Shape> m_ShapeBox;

        // Filled by the world when it takes a snapshot: the body this collider moves with.
        [System.NonSerialized] internal Rigidbody m_Body;
        // This collider's place among the body colliders of the snapshot, or -1.
        [System.NonSerialized] internal int m_BodyOrdinal = -1;
        // What the body lookup was made under: the parent and the world's body version.
        [System.NonSerialized] internal Transform m_BodyParent;
        [System.NonSerialized] internal int m_BodyVersion = -1;
        // This collider's place in the snapshot, which orders query results of equal distance.
        [System.NonSerialized] internal int m_SceneIndex;

        public Collider()
        {
            PhysicsWorld.Register(this);
        }

        public bool enabled
        {
            get { return m_Enabled; }
            set
            {
                if (m_Enabled != value)
                {
                    m_Enabled = value;
                    Changed();
                }
            }
        }

        public bool isTrigger
        {
            get { return m_IsTrigger; }
            set
            {
                if (m_IsTrigger != value)
                {
                    m_IsTrigger = value;
                    Changed();
                }
            }
        }

        /// <summary>The rigidbody on this object or the nearest parent that has one.</summary>
        public Rigidbody attachedRigidbody
        {
            get
            {
                if (this == null || gameObject == null)
                {
                    return null;
                }
                return GetComponentInParent<Rigidbody>();
            }
        }

        /// <summary>The point of the collider nearest to <paramref name="position"/>; a point
        /// inside the collider is returned as it is.</summary>
        public Vector3 ClosestPoint(Vector3 position)
        {
            if (this == null || gameObject == null)
            {
                return position;
            }
            return RefreshShape().ClosestPoint(position);
        }

        internal void Changed()
        {
            m_Version++;
            PhysicsWorld.MarkDirty();
        }

        internal virtual bool IsWheel
        {
            get { return false; }
        }

        /// <summary>Fills <paramref name="shape"/> from the settings under the world map <paramref name="frame"/>.</summary>
        internal virtual void BuildShape(Shape shape, Affine frame)
        {
            shape.SetBox(frame, Vector3.zero, Vector3.zero);
        }

        /// <summary>The world shape for the transform's current pose.</summary>
        internal Shape RefreshShape()
        {
            Affine frame = Affine.Of(transform);
            Shape shape = m_ShapeBox != null ? m_ShapeBox.Value : null;
            if (shape == null || !ReferenceEquals(shape.owner, this))
            {
                shape = new Shape();
                shape.owner = this;
                shape.version = -1;
                m_ShapeBox = new System.Runtime.CompilerServices.StrongBox<Shape>(shape);
            }
            if (shape.version != m_Version || !frame.Same(shape.source))
            {
                BuildShape(shape, frame);
                shape.stamp++;
                shape.source = frame;
                shape.version = m_Version;
            }
            return shape;
        }

        /// <summary>The shape as of the last refresh (the physics scene's view of this collider).</summary>
        internal Shape CurrentShape
        {
            get
            {
                Shape shape = m_ShapeBox != null ? m_ShapeBox.Value : null;
                return shape != null && ReferenceEquals(shape.owner, this) ? shape : RefreshShape();
            }
        }
    }

    public class BoxCollider : Collider
    {
        private Vector3 m_Center;
        private Vector3 m_Size = new Vector3(1f, 1f, 1f);

        public Vector3 center
        {
            get { return m_Center; }
            set { m_Center = value; Changed(); }
        }

        public Vector3 size
        {
            get { return m_Size; }
            set { m_Size = value; Changed(); }
        }

        internal override void BuildShape(Shape shape, Affine frame)
        {
            shape.SetBox(frame, m_Center, m_Size);
        }
    }

    public class CapsuleCollider : Collider
    {
        private Vector3 m_Center;
        private float m_Radius = 0.5f;
        private float m_Height = 2f;
        // The capsule's axis: 0 x, 1 y, 2 z. The game only uses the default upright one.
        internal int m_Direction = 1;

        public Vector3 center
        {
            get { return m_Center; }
            set { m_Center = value; Changed(); }
        }

        public float radius
        {
            get { return m_Radius; }
            set { m_Radius = value; Changed(); }
        }

        public float height
        {
            get { return m_Height; }
            set { m_Height = value; Changed(); }
        }

        internal override void BuildShape(Shape shape, Affine frame)
        {
            shape.SetCapsule(frame, m_Center, m_Radius, m_Height, m_Direction);
        }
    }

    public class MeshCollider : Collider
    {
        private Mesh m_SharedMesh;

        public Mesh sharedMesh
        {
            get { return m_SharedMesh; }
            set
            {
                m_SharedMesh = value;
                // Assigning (even the same mesh again) rebuilds its triangle tree, so a mesh
                // edited and then assigned is seen as it is now.
                PhysicsMesh.Forget(value);
                Changed();
            }
        }

        internal override void BuildShape(Shape shape, Affine frame)
        {
            shape.SetMesh(frame, PhysicsMesh.For(m_SharedMesh));
        }
    }
}
