// Stand-in for UnityEngine's Rigidbody (stored body state; Physics.Simulate flies it under gravity until it lands) — not the engine's code.
namespace UnityEngine
{
    public enum ForceMode { Force = 0, Impulse = 1, VelocityChange = 2, Acceleration = 5 }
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
        public float sleepThreshold { get; set; } = 0.005f;
        public RigidbodyConstraints constraints { get; set; }
        public Vector3 centerOfMass { get; set; }
        public Vector3 worldCenterOfMass => transform.TransformPoint(centerOfMass);
        public bool freezeRotation
        {
            get => (constraints & RigidbodyConstraints.FreezeRotation) == RigidbodyConstraints.FreezeRotation;
            set => constraints = value ? constraints | RigidbodyConstraints.FreezeRotation : constraints & ~RigidbodyConstraints.FreezeRotation;
        }

        public Vector3 position
        {
            get => transform.position;
            set { transform.position = value; WakeUp(); Physics.BodyMoved(this); }
        }
        public Quaternion rotation
        {
            get => transform.rotation;
            set { transform.rotation = value; Physics.BodyMoved(this); }
        }

        public void AddForce(Vector3 force) => AddForce(force, ForceMode.Force);
        public void AddForce(Vector3 force, ForceMode mode)
        {
            if (m_Kinematic) return;
            float dt = Time.fixedDeltaTime, m = mass > 0f ? mass : 1f;
            switch (mode)
            {
                case ForceMode.Force: velocity = m_Velocity + force * (dt / m); break;
                case ForceMode.Acceleration: velocity = m_Velocity + force * dt; break;
                case ForceMode.Impulse: velocity = m_Velocity + force / m; break;
                default: velocity = m_Velocity + force; break;
            }
            WakeUp();
        }
        public void AddForce(float x, float y, float z) => AddForce(new Vector3(x, y, z), ForceMode.Force);
        public void AddForce(float x, float y, float z, ForceMode mode) => AddForce(new Vector3(x, y, z), mode);
        public void AddExplosionForce(float explosionForce, Vector3 explosionPosition, float explosionRadius, float upwardsModifier = 0f, ForceMode mode = ForceMode.Force)
        {
            Vector3 d = worldCenterOfMass - explosionPosition;
            float dist = d.magnitude;
            if (explosionRadius > 0f && dist > explosionRadius) return;
            float k = explosionRadius > 0f ? 1f - dist / explosionRadius : 1f;
            Vector3 dir = (dist > 1e-6f ? d / dist : Vector3.up) + Vector3.up * upwardsModifier;
            AddForce(dir.normalized * explosionForce * k, mode);
        }
        public void AddTorque(Vector3 torque, ForceMode mode = ForceMode.Force)
        {
            if (m_Kinematic) return;
            float dt = Time.fixedDeltaTime, m = mass > 0f ? mass : 1f;
            angularVelocity += mode == ForceMode.Force ? torque * (dt / m) : mode == ForceMode.Acceleration ? torque * dt
                : mode == ForceMode.Impulse ? torque / m : torque;
        }

        public void WakeUp() { m_Sleeping = false; m_RestOn = null; }
        public Vector3 ClosestPointOnBounds(Vector3 position)
        {
            foreach (var c in GetComponentsInChildren<Collider>())
                if (c.enabled && c.attachedRigidbody == this) return c.ClosestPointOnBounds(position);
            return this.position;
        }
        public bool SweepTest(Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Physics.BodySweep(this, direction, maxDistance, Physics.AllLayers, queryTriggerInteraction, false, out hitInfo);

        // Velocity as Physics.Simulate integrates it (no waking).
        internal Vector3 RawVelocity { get => m_Velocity; set => m_Velocity = value; }
    }
}
