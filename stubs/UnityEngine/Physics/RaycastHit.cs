// Stand-in for UnityEngine's RaycastHit and QueryTriggerInteraction (query results) — not the engine's code.
namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal = 0, Ignore = 1, Collide = 2 }

    public struct RaycastHit
    {
        internal Collider m_Collider;
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public Vector3 barycentricCoordinate { get; set; }
        public float distance { get; set; }
        public int triangleIndex { get; internal set; }
        public Collider collider => m_Collider;
        /// <summary>
        /// Always gives the collider's transform, unlike Unity, which gives an attached Rigidbody's
        /// transform first.
        /// </summary>
        public Transform transform => m_Collider != null ? m_Collider.transform : null;
    }
}
