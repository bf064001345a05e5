// Stand-in for UnityEngine's Rigidbody (stored body state; Physics.Simulate flies it under gravity until it lands) — not the engine's code.
namespace UnityEngine
{
    [System.Flags]
    public enum RigidbodyConstraints
    {
        None = 0, FreezePositionX = 2, FreezePositionY = 4, FreezePositionZ = 8, FreezePosition = 14,
        FreezeRotationX = 16, FreezeRotationY = 32, FreezeRotationZ = 64, FreezeRotation = 112, FreezeAll = 126
    }

    public partial class Rigidbody : Component
    {
        Vector3 m_Velocity;
        bool m_Kinematic;
        // A body that landed rests (sleeps) until its velocity, position or forces change.
        internal bool m_Sleeping;
        internal Collider m_RestOn;

        public Rigidbody() { Physics.Register(this); }

        public Vector3 velocity { get => m_Velocity; set { m_Velocity = value; if (value.sqrMagnitude > 0f) WakeUp(); } }
        public Vector3 angularVelocity { get; set; }
        public bool isKinematic { get => m_Kinematic; set { m_Kinematic = value; WakeUp(); } }
        public bool useGravity { get; set; } = true;
        public bool detectCollisions { get; set; } = true;
        public float mass { get; set; } = 1f;
        public float drag { get; set; }
        public RigidbodyConstraints constraints { get; set; }

        public Vector3 position
        {
            get => transform.position;
            set { transform.position = value; WakeUp(); Physics.BodyMoved(this); }
        }

        public void WakeUp() { m_Sleeping = false; m_RestOn = null; }

        // Velocity as Physics.Simulate integrates it (no waking).
        internal Vector3 RawVelocity { get => m_Velocity; set => m_Velocity = value; }
    }
}
