// Stand-in for RoR2's CharacterMotor and CharacterDirection (walking along the input, gravity flight, landing) — not the game's code.
using System;
using System.Collections.Generic;
using UnityEngine;
using KinematicCharacterController;

namespace RoR2
{
    public partial class CharacterMotor : UnityEngine.Networking.NetworkBehaviour
    {
        public partial struct HitGroundInfo
        {
            public Vector3 velocity;
            public Vector3 position;
            public bool isValidForEffect;
            public bool ownerFootstepEnabled;
            public override string ToString() => "HitGroundInfo(velocity=" + velocity + ", position=" + position + ")";
        }
        public delegate void HitGroundDelegate(ref HitGroundInfo hitGroundInfo);
        public event HitGroundDelegate onHitGroundServer;

        // How far a walking body steps up onto / down off ground before it falls instead.
        public const float stepUp = 0.6f, stepDown = 0.6f;
        public static int groundMask => LayerIndex.world.mask | LayerIndex.defaultLayer.mask;

        public Vector3 velocity;
        public Vector3 rootMotion;
        public Vector3 moveDirection;
        public float airControl = 0.25f;
        public bool disableAirControlUntilCollision;
        public bool useGravity = true;
        public bool isFlying;
        public int jumpCount;
        public float lastGroundedTime = float.NegativeInfinity;
        public KinematicCharacterMotor Motor { get; set; }
        public CharacterBody body { get; set; }
        public bool isGrounded { get; private set; }
        public float walkSpeed => body ? body.moveSpeed : 7f;
        public Vector3 estimatedGroundNormal { get; private set; } = Vector3.up;

        void Awake()
        {
            if (!body) body = GetComponent<CharacterBody>();
            if (!Motor) Motor = GetComponent<KinematicCharacterMotor>();
        }

        Vector3 FootOffset()
        {
            var b = body ? body : GetComponent<CharacterBody>();
            return b ? transform.position - b.footPosition : Vector3.zero;
        }

        // The nearest non-trigger collider below `from` within `distance` that is not part of this body.
        bool FindGround(Vector3 from, float distance, out RaycastHit ground)
        {
            ground = default;
            bool found = false;
            float best = float.MaxValue;
            foreach (var h in Physics.RaycastAll(from, Vector3.down, distance, groundMask, QueryTriggerInteraction.Ignore))
            {
                if (!h.collider || h.collider.transform.IsChildOf(transform)) continue;
                if (h.distance < best) { best = h.distance; ground = h; found = true; }
            }
            return found;
        }

        void Place(Vector3 position)
        {
            if (Motor) Motor.SetPosition(position, true);
            else transform.position = position;
        }

        /// <summary>
        /// Moves the body itself each physics step by raycasting for ground below the feet and then
        /// placing it, with isGrounded kept by this class alone, unlike the game, where
        /// CharacterMotor serves as the KinematicCharacterMotor's controller and the motor's own
        /// sweeps and grounding status decide movement and landing.
        /// </summary>
        void FixedUpdate()
        {
            if (!body) body = GetComponent<CharacterBody>();
            float dt = Time.fixedDeltaTime;
            if (dt <= 0f) return;
            var ib = body ? body.inputBank : GetComponent<InputBank>();
            Vector3 move = ib ? ib.moveVector : Vector3.zero;
            move.y = 0f;
            if (move.sqrMagnitude > 1f) move.Normalize();
            moveDirection = move;

            Vector3 pos = transform.position + rootMotion;
            rootMotion = Vector3.zero;
            Vector3 footOffset = FootOffset();
            bool forcedAir = Motor && Motor.MustUngroundOrNot;
            if (Motor) Motor.TickUnground(dt);
            if (isGrounded && (velocity.y > 0f || forcedAir || isFlying)) isGrounded = false;

            if (isGrounded)
            {
                float speed = walkSpeed;
                velocity = new Vector3(move.x * speed, 0f, move.z * speed);
                pos += velocity * dt;
                Vector3 foot = pos - footOffset;
                if (FindGround(foot + Vector3.up * stepUp, stepUp + stepDown, out var g))
                {
                    pos.y += g.point.y - foot.y;
                    estimatedGroundNormal = g.normal;
                    lastGroundedTime = Time.fixedTime;
                }
                else isGrounded = false;
                Place(pos);
            }
            else
            {
                if (useGravity && !isFlying) velocity += Physics.gravity * dt;
                if (!disableAirControlUntilCollision && move.sqrMagnitude > 0f)
                {
                    // Air control pulls the horizontal velocity toward the input at a fraction of the acceleration.
                    Vector3 h = new Vector3(velocity.x, 0f, velocity.z), target = move * walkSpeed;
                    float rate = airControl * (body ? body.acceleration : 80f) * dt;
                    h = Vector3.MoveTowards(h, target, rate);
                    velocity = new Vector3(h.x, velocity.y, h.z);
                }
                Vector3 step = velocity * dt;
                Vector3 next = pos + step;
                if (!isFlying && velocity.y <= 0f && !forcedAir)
                {
                    Vector3 foot = next - footOffset;
                    float drop = -step.y;
                    if (FindGround(foot + Vector3.up * (drop + 0.1f), drop + 0.2f, out var g))
                    {
                        next.y += g.point.y - foot.y;
                        Place(next);
                        Land(g);
                        return;
                    }
                }
                Place(next);
            }
            if (Motor) Motor.BaseVelocity = velocity;
        }

        void Land(RaycastHit g)
        {
            var info = new HitGroundInfo
            {
                velocity = velocity,
                position = g.point,
                isValidForEffect = velocity.y < -1f,
                ownerFootstepEnabled = false,
            };
            isGrounded = true;
            jumpCount = 0;
            disableAirControlUntilCollision = false;
            estimatedGroundNormal = g.normal;
            lastGroundedTime = Time.fixedTime;
            velocity = new Vector3(0f, 0f, 0f);
            if (Motor) { Motor.BaseVelocity = velocity; Motor.GroundingStatus.FoundAnyGround = Motor.GroundingStatus.IsStableOnGround = true; Motor.GroundingStatus.GroundPoint = g.point; Motor.GroundingStatus.GroundNormal = g.normal; }
            onHitGroundServer?.Invoke(ref info);
            if (body && GlobalEventManager.instance) GlobalEventManager.instance.OnCharacterHitGroundServer(body, info);
        }
    }

    public partial class CharacterDirection : MonoBehaviour
    {
        public Vector3 moveVector;
        public Transform targetTransform;
        public float turnSpeed = 720f;
        public float yaw;

        // Flat facing; setting it turns the model base (targetTransform) at once.
        public Vector3 forward
        {
            get => Quaternion.Euler(0f, yaw, 0f) * Vector3.forward;
            set
            {
                value.y = 0f;
                if (value.sqrMagnitude < 1e-8f) return;
                yaw = Mathf.Atan2(value.x, value.z) * Mathf.Rad2Deg;
                Apply();
            }
        }

        void Apply() { if (targetTransform) targetTransform.rotation = Quaternion.Euler(0f, yaw, 0f); }

        void Start()
        {
            if (targetTransform) { Vector3 f = targetTransform.forward; f.y = 0f; if (f.sqrMagnitude > 1e-8f) yaw = Mathf.Atan2(f.x, f.z) * Mathf.Rad2Deg; }
            Apply();
        }

        void Update()
        {
            Vector3 m = moveVector; m.y = 0f;
            if (m.sqrMagnitude < 1e-6f) return;
            float want = Mathf.Atan2(m.x, m.z) * Mathf.Rad2Deg;
            yaw = Mathf.MoveTowardsAngle(yaw, want, turnSpeed * Time.deltaTime);
            Apply();
        }
    }
}
