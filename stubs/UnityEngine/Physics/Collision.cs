// Stand-in for the Unity engine: the collision report handed to OnCollisionEnter/Stay.

using System;

namespace UnityEngine
{
    public class Collision
    {
        internal Collider m_Collider;
        internal Rigidbody m_Rigidbody;
        internal Vector3 m_RelativeVelocity;
        internal Vector3 m_Impulse;
        internal ContactPoint[] m_Contacts = new ContactPoint[0];

        /// <summary>The other collider.</summary>
        public Collider collider
        {
            get { return m_Collider; }
        }

        /// <summary>The other collider's rigidbody, or null for a static collider.</summary>
        public Rigidbody rigidbody
        {
            get { return m_Rigidbody; }
        }

        /// <summary>Velocity of this body relative to the other one, before the contact was resolved.</summary>
        public Vector3 relativeVelocity
        {
            get { return m_RelativeVelocity; }
        }

        /// <summary>
        /// The impulse the contact applied to the other body, so that -impulse is what this body
        /// received: callers push a body with -impulse to send it away from what it hit.
        /// </summary>
        public Vector3 impulse
        {
            get { return m_Impulse; }
        }

        public int contactCount
        {
            get { return m_Contacts.Length; }
        }

        public ContactPoint GetContact(int index)
        {
            if (index < 0 || index >= m_Contacts.Length)
            {
                throw new ArgumentOutOfRangeException(nameof(index));
            }
            return m_Contacts[index];
        }

        public int GetContacts(ContactPoint[] contacts)
        {
            if (contacts == null)
            {
                throw new ArgumentNullException(nameof(contacts));
            }
            int n = Math.Min(contacts.Length, m_Contacts.Length);
            Array.Copy(m_Contacts, contacts, n);
            return n;
        }
    }
}
