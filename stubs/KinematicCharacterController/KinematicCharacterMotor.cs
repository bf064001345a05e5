// Stand-in for KinematicCharacterController's KinematicCharacterMotor (position/rotation setters, base velocity, grounding) — not the library's code.
using UnityEngine;

namespace KinematicCharacterController
{
    public struct CharacterGroundingReport
    {
        public bool FoundAnyGround;
        public bool IsStableOnGround;
        public Vector3 GroundNormal;
        public Vector3 GroundPoint;
    }

    // Holds the body's capsule and moves its transform; RoR2's CharacterMotor does the stepping.
    public partial class KinematicCharacterMotor : MonoBehaviour
    {
        public CapsuleCollider Capsule;
        public Vector3 BaseVelocity;
        public CharacterGroundingReport GroundingStatus;
        public CharacterGroundingReport LastGroundingStatus;
        public Vector3 InitialSimulationPosition { get; private set; }
        public Quaternion InitialSimulationRotation { get; private set; } = Quaternion.identity;
        public float MustUnground { get; private set; }
        public bool MustUngroundOrNot => MustUnground > 0f;

        void Awake()
        {
            if (!Capsule) Capsule = GetComponent<CapsuleCollider>();
            InitialSimulationPosition = transform.position;
            InitialSimulationRotation = transform.rotation;
        }

        public void SetPosition(Vector3 position, bool bypassInterpolation = true)
        {
            transform.position = position;
            InitialSimulationPosition = position;
        }

        /// <summary>
        /// Here the longer timer is kept and grounding is cleared at once; the library's
        /// ForceUnground just sets its unground timer to time and leaves grounding to its next
        /// update.
        /// </summary>
        public void ForceUnground(float time = 0.1f)
        {
            MustUnground = Mathf.Max(MustUnground, time);
            LastGroundingStatus = GroundingStatus;
            GroundingStatus.FoundAnyGround = false;
            GroundingStatus.IsStableOnGround = false;
        }

        // Called by the character motor once per physics step.
        public void TickUnground(float dt) { if (MustUnground > 0f) MustUnground = Mathf.Max(0f, MustUnground - dt); }
    }
}
