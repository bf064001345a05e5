// Stand-in for UnityEngine's Collision and ContactPoint (what a landing body reports) — not the engine's code.
namespace UnityEngine
{
    public struct ContactPoint
    {
        public Vector3 point { get; internal set; }
        public Vector3 normal { get; internal set; }
        public Collider thisCollider { get; internal set; }
        public Collider otherCollider { get; internal set; }
    }

    public partial class Collision
    {
        internal ContactPoint[] m_Contacts = new ContactPoint[0];
        public Collider collider { get; internal set; }
        public Rigidbody rigidbody { get; internal set; }
        public Component body => (Component)rigidbody ?? collider;
        public GameObject gameObject => collider != null ? collider.gameObject : null;
        public Transform transform => rigidbody != null ? rigidbody.transform : collider != null ? collider.transform : null;
        public Vector3 relativeVelocity { get; internal set; }
        public Vector3 impulse { get; internal set; }
        public int contactCount => m_Contacts.Length;
        public ContactPoint GetContact(int index) => m_Contacts[index];
    }
}
