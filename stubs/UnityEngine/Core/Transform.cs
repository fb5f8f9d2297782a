// Stand-in for the Unity engine: Transform, a node of the scene hierarchy with a local pose
// (position, rotation, non-uniform scale). World values are composed through the parent chain on
// every read, so there is no cache to go stale. Root transforms keep their order in a root list,
// so sibling calls work on them too.
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine.StandIn;

namespace UnityEngine
{
    public class Transform : Component, IEnumerable
    {
        internal Vector3 m_LocalPosition;
        internal Quaternion m_LocalRotation = Quaternion.identity;
        internal Vector3 m_LocalScale = Vector3.one;
        internal Transform m_Parent;
        internal readonly List<Transform> m_Children = new List<Transform>();

        internal Transform()
        {
        }

        // RectTransform derives its local position from its anchors, so it overrides these two.
        internal virtual Vector3 GetLocalPosition() => m_LocalPosition;

        internal virtual void SetLocalPosition(Vector3 value) => m_LocalPosition = value;

        // ---- local pose ------------------------------------------------------------------------

        public Vector3 localPosition
        {
            get => GetLocalPosition();
            set => SetLocalPosition(value);
        }

        public Quaternion localRotation
        {
            get => m_LocalRotation;
            set => m_LocalRotation = value;
        }

        public Vector3 localScale
        {
            get => m_LocalScale;
            set => m_LocalScale = value;
        }

        public Vector3 localEulerAngles
        {
            get => m_LocalRotation.eulerAngles;
            set => m_LocalRotation = Quaternion.Euler(value.x, value.y, value.z);
        }

        // ---- world pose ------------------------------------------------------------------------

        public Vector3 position
        {
            get => ReferenceEquals(m_Parent, null) ? GetLocalPosition() : m_Parent.TransformPoint(GetLocalPosition());
            set => SetLocalPosition(ReferenceEquals(m_Parent, null) ? value : m_Parent.InverseTransformPoint(value));
        }

        public Quaternion rotation
        {
            get => ReferenceEquals(m_Parent, null) ? m_LocalRotation : m_Parent.rotation * m_LocalRotation;
            set => m_LocalRotation = ReferenceEquals(m_Parent, null) ? value : Quaternion.Inverse(m_Parent.rotation) * value;
        }

        public Vector3 eulerAngles
        {
            get => rotation.eulerAngles;
            set => rotation = Quaternion.Euler(value.x, value.y, value.z);
        }

        public Vector3 forward
        {
            get => rotation * Vector3.forward;
            set => rotation = Quaternion.LookRotation(value, Vector3.up);
        }

        public Vector3 up => rotation * Vector3.up;

        public Vector3 right => rotation * Vector3.right;

        /// <summary>The world scale: exact without skew, the diagonal of the rotated-back matrix otherwise.</summary>
        public Vector3 lossyScale
        {
            get
            {
                var r = rotation;
                return new Vector3(
                    Vector3.Dot(r * Vector3.right, TransformVector(Vector3.right)),
                    Vector3.Dot(r * Vector3.up, TransformVector(Vector3.up)),
                    Vector3.Dot(r * Vector3.forward, TransformVector(Vector3.forward)));
            }
        }

        public void SetPositionAndRotation(Vector3 position, Quaternion rotation)
        {
            this.rotation = rotation;
            this.position = position;
        }

        public Matrix4x4 localToWorldMatrix
        {
            get
            {
                var m = Matrix4x4.TRS(GetLocalPosition(), m_LocalRotation, m_LocalScale);
                return ReferenceEquals(m_Parent, null) ? m : m_Parent.localToWorldMatrix * m;
            }
        }

        public Matrix4x4 worldToLocalMatrix => localToWorldMatrix.inverse;

        // ---- space conversion ---------------------------------------------------------------------

        public Vector3 TransformPoint(Vector3 position)
        {
            for (var t = this; !ReferenceEquals(t, null); t = t.m_Parent)
                position = t.m_LocalRotation * Vector3.Scale(t.m_LocalScale, position) + t.GetLocalPosition();
            return position;
        }

        public Vector3 TransformDirection(Vector3 direction) => rotation * direction;

        /// <summary>
        /// This is internal here, while Unity's TransformVector is public. It applies each level's
        /// rotation and scale but no position.
        /// </summary>
        internal Vector3 TransformVector(Vector3 vector)
        {
            for (var t = this; !ReferenceEquals(t, null); t = t.m_Parent)
                vector = t.m_LocalRotation * Vector3.Scale(t.m_LocalScale, vector);
            return vector;
        }

        public Vector3 InverseTransformPoint(Vector3 position)
        {
            // Undo each level from the root down to this transform.
            var chain = new List<Transform>();
            for (var t = this; !ReferenceEquals(t, null); t = t.m_Parent) chain.Add(t);
            for (int i = chain.Count - 1; i >= 0; i--)
            {
                var t = chain[i];
                position = Quaternion.Inverse(t.m_LocalRotation) * (position - t.GetLocalPosition());
                position = DivideScale(position, t.m_LocalScale);
            }
            return position;
        }

        public Vector3 InverseTransformDirection(Vector3 direction) => Quaternion.Inverse(rotation) * direction;

        static Vector3 DivideScale(Vector3 v, Vector3 s)
        {
            return new Vector3(
                Math.Abs(s.x) < 1e-12f ? 0f : v.x / s.x,
                Math.Abs(s.y) < 1e-12f ? 0f : v.y / s.y,
                Math.Abs(s.z) < 1e-12f ? 0f : v.z / s.z);
        }

        // ---- orientation helpers ---------------------------------------------------------------

        public void LookAt(Transform target) => LookAt(target.position, Vector3.up);

        public void LookAt(Vector3 worldPosition) => LookAt(worldPosition, Vector3.up);

        public void LookAt(Vector3 worldPosition, Vector3 worldUp)
        {
            var dir = worldPosition - position;
            // Looking at one's own position leaves the rotation as it was.
            if (dir.sqrMagnitude < 1e-10f) return;
            rotation = Quaternion.LookRotation(dir, worldUp);
        }

        public void Rotate(float xAngle, float yAngle, float zAngle, Space relativeTo)
        {
            var q = Quaternion.Euler(xAngle, yAngle, zAngle);
            if (relativeTo == Space.Self) m_LocalRotation = m_LocalRotation * q;
            else rotation = q * rotation;
        }

        // ---- hierarchy -------------------------------------------------------------------------

        public Transform parent
        {
            get => m_Parent;
            set => SetParent(value, true);
        }

        public Transform root
        {
            get
            {
                var t = this;
                while (!ReferenceEquals(t.m_Parent, null)) t = t.m_Parent;
                return t;
            }
        }

        public int childCount => m_Children.Count;

        public Transform GetChild(int index)
        {
            // Unity raises a UnityException with this message, but here it is an
            // ArgumentOutOfRangeException, so a catch for UnityException won't see it.
            if (index < 0 || index >= m_Children.Count)
                throw new ArgumentOutOfRangeException(nameof(index), "Transform child out of bounds");
            return m_Children[index];
        }

        public void SetParent(Transform parent) => SetParent(parent, true);

        public void SetParent(Transform parent, bool worldPositionStays)
        {
            if (parent == null) parent = null;      // a destroyed parent counts as none
            if (ReferenceEquals(parent, m_Parent)) return;
            if (!ReferenceEquals(parent, null) && parent.IsChildOf(this))
            {
                Debug.LogError($"SetParent: {name} can't become a child of its own descendant {parent.name}.");
                return;
            }
            var go = m_GameObject;
            bool wasActive = go.activeInHierarchy;
            Vector3 wp = default, ws = default;
            Quaternion wr = default;
            if (worldPositionStays)
            {
                wp = position;
                wr = rotation;
                ws = lossyScale;
            }

            Siblings().Remove(this);
            m_Parent = parent;
            Siblings().Add(this);

            if (worldPositionStays)
            {
                if (ReferenceEquals(parent, null))
                {
                    m_LocalRotation = wr;
                    m_LocalScale = ws;
                }
                else
                {
                    m_LocalRotation = Quaternion.Inverse(parent.rotation) * wr;
                    m_LocalScale = DivideScale(ws, parent.lossyScale);
                }
                position = wp;
            }
            if (go.activeInHierarchy != wasActive) CoreLoop.PropagateActivation(go);
        }

        public bool IsChildOf(Transform parent)
        {
            if (ReferenceEquals(parent, null)) return false;
            for (var t = this; !ReferenceEquals(t, null); t = t.m_Parent)
                if (ReferenceEquals(t, parent)) return true;
            return false;
        }

        /// <summary>A direct child by name, or a descendant by a "a/b/c" path; inactive ones included.</summary>
        public Transform Find(string n)
        {
            if (n == null) return null;
            var t = this;
            foreach (var part in n.Split('/'))
            {
                if (part.Length == 0) continue;
                Transform next = null;
                foreach (var c in t.m_Children)
                    if (!c.m_Destroyed && c.m_GameObject.m_Name == part) { next = c; break; }
                if (next == null) return null;
                t = next;
            }
            return t;
        }

        internal List<Transform> Siblings() => ReferenceEquals(m_Parent, null) ? CoreWorld.s_Roots : m_Parent.m_Children;

        public int GetSiblingIndex() => Siblings().IndexOf(this);

        public void SetSiblingIndex(int index)
        {
            var list = Siblings();
            list.Remove(this);
            if (index < 0) index = 0;
            if (index > list.Count) index = list.Count;
            list.Insert(index, this);
        }

        public void SetAsFirstSibling() => SetSiblingIndex(0);

        public void SetAsLastSibling() => SetSiblingIndex(int.MaxValue);

        // Puts this transform where old was (used when a RectTransform replaces a Transform).
        internal void TakeOver(Transform old)
        {
            var pos = old.GetLocalPosition();
            m_LocalRotation = old.m_LocalRotation;
            m_LocalScale = old.m_LocalScale;
            m_Parent = old.m_Parent;
            var list = old.Siblings();
            int i = list.IndexOf(old);
            if (i >= 0) list[i] = this; else list.Add(this);
            foreach (var c in old.m_Children)
            {
                c.m_Parent = this;
                m_Children.Add(c);
            }
            old.m_Children.Clear();
            old.m_Parent = null;
            SetLocalPosition(pos);
        }

        // The engine walks children by index, so changes during a foreach show up as they would there.
        public IEnumerator GetEnumerator() => new ChildEnumerator(this);

        sealed class ChildEnumerator : IEnumerator
        {
            readonly Transform m_Outer;
            int m_Index = -1;

            public ChildEnumerator(Transform outer)
            {
                m_Outer = outer;
            }

            public object Current => m_Outer.GetChild(m_Index);

            public bool MoveNext() => ++m_Index < m_Outer.childCount;

            public void Reset() => m_Index = -1;
        }
    }
}
