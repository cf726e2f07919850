/*
 * Moves a character through its CharacterController in one of two ways. Either Update runs the
 * local simulation in Tick, or ApplyExternalState copies a snapshot into the same public
 * properties and Tick stops running. A local tick carries the body along its platform and probes
 * the ground. It turns stick input into a camera-relative direction and lets traversal adjust the
 * direction and speed. It then steers with an inertial heading and starts buffered or coyote
 * jumps, which are either free or follow an assist plan. Last, it applies gravity, sweeps the move
 * and probes again to decide landing and snapping. Velocity is measured from the actual
 * displacement, not taken from the requested one.
 */
using UnityEngine;

namespace RaccoonHeist
{
    /// <summary>
    /// A negative execution order runs this Update before components at the default order, so they
    /// read this frame's motion values.
    /// </summary>
    [DefaultExecutionOrder(-100)]
    [DisallowMultipleComponent]
    [RequireComponent(typeof(CharacterController))]
    public sealed class RaccoonMotor : MonoBehaviour
    {
        /// <summary>
        /// One set of jump parameters, chosen at take-off by planar speed. The height becomes a
        /// launch speed through sqrt(2·g·h). The preparation is the crouch time before launch. The
        /// forward boost is added only when already moving. The landing recovery is the minimum
        /// slowdown time after touching down.
        /// </summary>
        [System.Serializable] public struct JumpProfile
        {
            [Min(0.1f)] public float height;
            [Range(0f, 0.2f)] public float preparation;
            [Min(0f)] public float forwardBoost;
            [Range(0.05f, 0.4f)] public float landingRecovery;
            public JumpProfile(float height, float preparation, float forwardBoost, float landingRecovery) { this.height = height; this.preparation = preparation; this.forwardBoost = forwardBoost; this.landingRecovery = landingRecovery; }
        }
        /// <summary>The simulation's motion ids (HeistLocomotion); the pivot's authored clip steps the paws.</summary>
        public static class MotionMode { public const int Cruise = Quantum.HeistLocomotion.Cruise, Start = Quantum.HeistLocomotion.Start, Stop = Quantum.HeistLocomotion.Stop, Pivot = Quantum.HeistLocomotion.Pivot; }

        [Header("Locomotion (metres per second)")]
        [SerializeField, Min(0.1f)] private float walkSpeed = 1.4f, sprintSpeed = 4.2f, sneakSpeed = 0.45f, acceleration = 16f, braking = 22f, airAcceleration = 2.5f;
        /// <summary>
        /// Heading rate cap in degrees per second at sprint gait. Steer blends it with
        /// walkTurnSpeed by gait.
        /// </summary>
        [SerializeField, Min(1f)] private float turnSpeed = 300f;
        [Header("Grounded turning")]
        [Tooltip("Time for the body to ease into and out of a change in heading."), SerializeField, Min(0.01f)] private float turnSmoothTime = 0.18f;
        /// <summary>
        /// lateralAcceleration limits the turn rate to a/v. At 4.2 m/s this gives 14/4.2 = 3.33
        /// rad/s, about 191°/s, which is below turnSpeed. At 1.4 m/s it gives about 573°/s, so
        /// walkTurnSpeed governs instead.
        /// </summary>
        [SerializeField, Min(1f)] private float lateralAcceleration = 14f, pivotBraking = 28f;
        /// <summary>
        /// A turn intent larger than this starts a pivot. A pivot then lasts until the intent falls
        /// to 25°, so the state doesn't flicker near the threshold.
        /// </summary>
        [SerializeField, Range(90f, 170f)] private float pivotAngle = 115f;
        [Header("Walking turns")]
        [SerializeField, Min(1f)] private float walkTurnSpeed = 220f;
        [SerializeField, Min(0.01f)] private float walkTurnSmoothTime = 0.24f;
        [Tooltip("Cornering deceleration while walking. Releasing movement still uses normal braking."), SerializeField, Min(0.1f)] private float walkTurnBraking = 4f;
        [Header("Jump profiles")]
        [SerializeField] private JumpProfile standingJump = new(0.9f, 0.12f, 0f, 0.16f);
        [SerializeField] private JumpProfile movingJump = new(0.82f, 0.09f, 0.3f, 0.12f);
        [SerializeField] private JumpProfile runningJump = new(0.65f, 0.065f, 0.2f, 0.1f);
        [Header("Air motion and ground adhesion")]
        [SerializeField, Min(0.1f)] private float gravity = 16f;
        /// <summary>
        /// Multipliers on gravity. One applies while descending, the other while rising once jump
        /// is released after minimumRiseTime.
        /// </summary>
        [SerializeField, Min(1f)] private float fallingGravity = 1.2f, releasedJumpGravity = 1.65f;
        /// <summary>
        /// coyoteTime allows a jump this long after leaving the ground. jumpBuffer keeps a press
        /// alive this long. groundSnap is the farthest the body is pulled down to stay grounded.
        /// </summary>
        [SerializeField, Min(0f)] private float minimumRiseTime = 0.08f, coyoteTime = 0.12f, jumpBuffer = 0.14f, groundSnap = 0.28f;
        [Header("References")]
        [SerializeField] private RaccoonInput input;
        [SerializeField] private RaccoonCamera followCamera;
        [SerializeField] private CharacterController capsule;
        [SerializeField] private RaccoonTraversal traversal;
        [SerializeField] private RaccoonJumpAssist jumpAssist;
        [SerializeField] private LayerMask groundLayers = ~0;

        /// <summary>
        /// Shared hit buffer for HasJumpClearance and ProbeGround. A cast reports at most 24 hits.
        /// </summary>
        private readonly RaycastHit[] groundHits = new RaycastHit[24];
        private Vector3 desiredVelocity;
        /// <summary>
        /// angularVelocity is the SmoothDampAngle state that Steer and AdvanceAssistedJump share,
        /// so heading damping carries across from one to the other.
        /// </summary>
        private float verticalVelocity, preparationElapsed, preparationDuration, airSpeedLimit, landingRecovery, angularVelocity = 0f;
        private float defaultStep = 0f;
        /// <summary>
        /// These start at negative infinity, so every "Time.time minus stamp within window" test
        /// fails until the event has happened.
        /// </summary>
        private float lastGrounded = float.NegativeInfinity, jumpRequested = float.NegativeInfinity, lastJump = float.NegativeInfinity;
        private JumpProfile activeJump;
        private Transform platform;
        private RaccoonSurfaceMotion surfaceMotion;
        /// <summary>
        /// The platform points record where the body sits in platform space, so FollowPlatform can
        /// move the body by the platform's motion since the last frame.
        /// </summary>
        private Vector3 platformLocalPoint, platformWorldPoint, platformVelocity, launchDirection;
        private RaccoonJumpAssist.Plan assistedPlan;
        /// <summary>
        /// hasPlannedJump is true while crouching toward an assist plan's start. assistingJump is
        /// true while the body follows the plan's trajectory.
        /// </summary>
        private bool hasPlannedJump, assistingJump;
        private float assistedTime, assistedBlockedTime;
        private RaccoonMotionState externalState;
        private bool hasExternalState;
        /// <summary>
        /// These hold the highest event sequence numbers seen in external snapshots. A one-frame
        /// flag fires only when the number rises above them.
        /// </summary>
        private int seenJump, seenAnticipation, seenLanding;
        public Vector3 Velocity { get; private set; }
        public Vector3 PlanarVelocity => Vector3.ProjectOnPlane(Velocity, Vector3.up);
        public float Speed => PlanarVelocity.magnitude;
        public float VerticalSpeed => verticalVelocity;
        public float TurnRate { get; private set; }
        public float TurnIntent { get; private set; }
        public bool IsPivoting { get; private set; }
        public bool HasMoveInput { get; private set; }
        public float BrakingAmount { get; private set; }
        public Vector3 MoveDirection { get; private set; }
        public bool IsGrounded { get; private set; }
        public bool IsSneaking { get; private set; }
        public bool JumpedThisFrame { get; private set; }
        public bool JumpAnticipatedThisFrame { get; private set; }
        public bool PreparingJump { get; private set; }
        public bool IsAssistedJump => ExternalSimulation ? externalState.assisted : hasPlannedJump || assistingJump;
        /// <summary>
        /// During preparation the value rises from 0 to 0.32 with progress, so 0.06 s of a 0.12 s
        /// crouch gives 0.16. After launch it climbs to 1 over 0.14 s. Before any jump, lastJump is
        /// negative infinity, so the value is 1.
        /// </summary>
        public float JumpPose => ExternalSimulation ? externalState.jumpPose : PreparingJump ? 0.32f * Mathf.Clamp01(preparationElapsed / Mathf.Max(0.001f, preparationDuration)) : Mathf.Lerp(0.32f, 1f, Mathf.Clamp01((Time.time - lastJump) / 0.14f));
        public float LandingApproach { get; private set; }
        public float JumpTravel { get; private set; }
        public bool LandedThisFrame { get; private set; }
        public float LandingSpeed { get; private set; }
        public Vector3 GroundNormal { get; private set; } = Vector3.up;
        public Vector3 SurfaceVelocity => platformVelocity;
        public bool ExternalSimulation { get; set; }
        public bool HybridLocomotion => ExternalSimulation && externalState.hybridLocomotion;
        public int Motion => externalState.motion;
        public int MotionVariant => externalState.motionVariant;
        public float MotionPhase => externalState.motionPhase;
        public float MotionDuration => externalState.motionDuration;
        public float MotionRemainingTravel => externalState.motionRemainingTravel;
        public float GaitPhase => externalState.gaitPhase;
        public float GaitRate => externalState.gaitRate;
        public LayerMask GroundLayers => groundLayers;
        public float SprintSpeed => sprintSpeed;
        /// <summary>
        /// This is the braking distance v²/(2·braking) along the current motion. At 4.2 m/s with
        /// braking 22 it is 17.64/44, about 0.4 m.
        /// </summary>
        public Vector3 StoppingDisplacement => PlanarVelocity * (Speed / (2f * braking));

        private void Awake()
        {
            if (capsule == null) capsule = GetComponent<CharacterController>();
            // Without these references the component disables itself, so Update and Tick never
            // run.
            if (input == null || followCamera == null) { Debug.LogError("RaccoonMotor requires its input and follow camera references.", this); enabled = false; return; }
            // The authored step offset is saved here, because Tick sets it to zero while airborne
            // or crouched and restores it afterwards.
            defaultStep = capsule.stepOffset;
        }
        private void Update() { if (!ExternalSimulation) Tick(Time.deltaTime); }

        /// <summary>
        /// The first snapshot only records the sequence counters and raises no one-frame flags, so
        /// events older than the hand-over aren't replayed. Because of Mathf.Max, a sequence that
        /// goes back down raises nothing until it passes the old peak.
        /// </summary>
        public void ApplyExternalState(in RaccoonMotionState state)
        {
            ExternalSimulation = true;
            JumpedThisFrame = hasExternalState && state.jumpSequence > seenJump;
            JumpAnticipatedThisFrame = hasExternalState && state.anticipationSequence > seenAnticipation;
            LandedThisFrame = hasExternalState && state.landingSequence > seenLanding;
            seenJump = Mathf.Max(seenJump, state.jumpSequence);
            seenAnticipation = Mathf.Max(seenAnticipation, state.anticipationSequence);
            seenLanding = Mathf.Max(seenLanding, state.landingSequence);
            Velocity = state.velocity;
            verticalVelocity = state.verticalSpeed;
            MoveDirection = state.direction;
            GroundNormal = state.groundNormal;
            platformVelocity = state.surfaceVelocity;
            TurnRate = state.turnRate; TurnIntent = state.turnIntent; BrakingAmount = state.braking; LandingSpeed = state.landingSpeed; LandingApproach = state.landingApproach; JumpTravel = state.jumpTravel;
            IsGrounded = state.grounded; IsSneaking = state.sneaking; HasMoveInput = state.moving; PreparingJump = state.preparing; IsPivoting = state.pivoting;
            externalState = state;
            hasExternalState = true;
        }

        private void Tick(float dt)
        {
            // A zero dt returns early. Later steps divide by dt to turn displacements into
            // velocities.
            if (dt <= 0f || !capsule.enabled) return;
            JumpAnticipatedThisFrame = LandedThisFrame = JumpedThisFrame = false;
            landingRecovery = Mathf.Max(0f, landingRecovery - dt);
            bool groundedBefore = IsGrounded;
            var verticalVelocityBefore = verticalVelocity;
            // Platform motion is applied before probing, using last frame's grounded state, so the
            // probe sees the carried position.
            FollowPlatform(dt);
            var position = capsule.transform.position;
            var hadSupport = ProbeGround(groundSnap, out var support);
            // A body counts as grounded only when every condition holds. It is not following an
            // assist plan, and at least 0.16 s have passed since launch, so the take-off surface
            // can't re-ground it. It isn't rising, and there is walkable support. That support
            // must be either reported by the controller, within snap range of a body that was
            // already grounded, or within 0.09.
            IsGrounded = !assistingJump && Time.time - lastJump > 0.16f && verticalVelocity <= 0f && hadSupport &&
                         IsWalkable(support.normal) && (capsule.isGrounded || groundedBefore && support.distance <= groundSnap + 0.08f || support.distance <= 0.09f);
            GroundNormal = hadSupport ? support.normal : Vector3.up;
            if (IsGrounded) lastGrounded = Time.time;
            if (input.JumpPressed) jumpRequested = Time.time;
            var stick = input.Move;
            var magnitude = stick.magnitude;
            HasMoveInput = magnitude > 0.05f;
            // Camera stick forward/right lifted onto the ground plane, so the raccoon
            // heads where the joystick points whatever the camera is doing.
            var inputDirection = followCamera.PlanarForward * stick.y + followCamera.PlanarRight * stick.x;
            // A zero direction stays zero rather than being normalized, which leaves MoveDirection
            // empty when there is no input.
            if (inputDirection.sqrMagnitude > 0.0001f) inputDirection.Normalize();
            if (traversal != null && traversal.isActiveAndEnabled)
            {
                traversal.Sample(inputDirection, Speed, IsGrounded, dt);
                inputDirection = traversal.ResolveDirection(inputDirection);
            }
            MoveDirection = inputDirection;
            IsSneaking = input.SneakHeld && IsGrounded;
            // Sneak takes priority over sprint, and it counts only on the ground.
            var peak = IsSneaking ? sneakSpeed : input.SprintHeld ? sprintSpeed : walkSpeed;
            var targetSpeed = peak * magnitude;
            if (traversal != null && traversal.isActiveAndEnabled)
            {
                // Traversal scales the speed; crouching, steps and wall clearance cap it.
                targetSpeed *= traversal.SpeedMultiplier;
                // The crouch cap eases from sprint speed toward 0.65 m/s, so a crouch of 0.5 caps
                // the speed at about 2.4 m/s.
                if (traversal.Crouch > 0.05f) targetSpeed = Mathf.Min(targetSpeed, Mathf.Lerp(sprintSpeed, 0.65f, traversal.Crouch));
                if (traversal.StepHeight > 0.025f) targetSpeed = Mathf.Min(targetSpeed, 1.6f);
                // This is the speed from which braking stops within the clearance. A clearance of
                // 0.5 m with braking 22 allows sqrt(22), about 4.7 m/s.
                if (IsGrounded) targetSpeed = Mathf.Min(targetSpeed, Mathf.Sqrt(2f * braking * traversal.WallClearance));
            }
            // For the first 0.2 s of recovery the speed factor slides from 0.65 toward 1, so 0.1 s
            // left gives 0.825.
            if (landingRecovery > 0f) targetSpeed *= Mathf.Lerp(1f, .65f, Mathf.Clamp01(landingRecovery / 0.2f));
            if (PreparingJump && hasPlannedJump) targetSpeed = 0f;
            if (!assistingJump) Steer(inputDirection, magnitude, targetSpeed, dt);
            // The jump starts only when a press within the buffer meets ground within the coyote
            // window, and no jump is already preparing or following a plan.
            if (!PreparingJump && !assistingJump && Time.time - jumpRequested <= jumpBuffer && Time.time - lastGrounded <= coyoteTime)
            {
                // A plan is tried only from the ground. It aims along the stick, or along the
                // facing direction when there is no input.
                hasPlannedJump = IsGrounded && jumpAssist != null && jumpAssist.isActiveAndEnabled &&
                                 jumpAssist.TryPlan(transform.position, HasMoveInput ? inputDirection : transform.forward, gravity, groundLayers, out assistedPlan);
                if (hasPlannedJump || HasJumpClearance())
                {
                    // Above 2.4 m/s the running profile is used, above 0.2 m/s the moving profile,
                    // and otherwise the standing one.
                    activeJump = Speed > 2.4f ? runningJump : Speed > 0.2f ? movingJump : standingJump;
                    JumpTravel = hasPlannedJump ? Mathf.InverseLerp(0.2f, 1.8f, Vector3.Distance(assistedPlan.start, assistedPlan.initialLanding)) : Mathf.InverseLerp(0.3f, 3.2f, Speed);
                    // A coyote jump from the air gets zero preparation, so it launches this same
                    // tick. A planned jump allows 0.12 s plus walking time at 2 m/s, so a start
                    // 0.4 m away gives 0.32 s.
                    preparationDuration = !IsGrounded ? 0f : !hasPlannedJump ? activeJump.preparation : 0.12f + Vector3.ProjectOnPlane(assistedPlan.start - transform.position, Vector3.up).magnitude / 2f;
                    preparationElapsed = 0f; PreparingJump = true; JumpAnticipatedThisFrame = true;
                    launchDirection = hasPlannedJump ? assistedPlan.Direction : transform.forward;
                    // Clearing the stamp consumes the press, so a single press can't start two
                    // jumps.
                    jumpRequested = float.NegativeInfinity;
                }
            }
            if (PreparingJump)
            {
                // A planned jump walks the body onto its take-off point before launching.
                if (hasPlannedJump) desiredVelocity = Vector3.ClampMagnitude(Vector3.ProjectOnPlane(assistedPlan.start - transform.position, Vector3.up) / dt, 2f);
                preparationElapsed += dt;
                // A free jump that loses headroom is dropped. Leaving the ground mid-crouch
                // launches at once.
                if (!hasPlannedJump && !HasJumpClearance()) PreparingJump = false;
                else if (preparationElapsed >= preparationDuration || !IsGrounded) LaunchJump();
            }
            // While a plan is followed, AdvanceAssistedJump does all the movement. A false return
            // means it cancelled, and the normal physics below takes over.
            if (assistingJump && AdvanceAssistedJump(dt, position, inputDirection, magnitude)) return;
            var verticalMove = verticalVelocity;
            // Grounded bodies get a steady -2 m/s, which keeps the controller pressed onto the
            // surface.
            if (!JumpedThisFrame && IsGrounded) verticalVelocity = -2f; else if (!JumpedThisFrame)
            {
                float scale = verticalVelocity < 0f ? fallingGravity : input.JumpHeld || Time.time - lastJump <= minimumRiseTime ? 1f : releasedJumpGravity;
                // Near the apex the multiplier blends back to 1, fully by |v| = 2. At v = -1 the
                // smoothstep is 0.5, so a falling scale of 1.2 becomes 1.1.
                scale = Mathf.Lerp(1f, scale, Mathf.SmoothStep(0f, 1f, Mathf.Abs(verticalVelocity) / 2f));
                verticalVelocity = Mathf.Max(verticalVelocity - gravity * scale * dt, -35f);
            }
            // In the air the average of the old and new speeds is used. A change from 5 to 4.7
            // moves at 4.85 m/s.
            verticalMove = JumpedThisFrame || IsGrounded ? verticalVelocity : (verticalMove + verticalVelocity) * 0.5f;
            capsule.stepOffset = IsGrounded && (traversal == null || traversal.Crouch < 0.05f) ? defaultStep : 0f;
            var move = desiredVelocity;
            // This solves dot(move, n) = 0 for y, so a flat velocity runs along the slope instead
            // of into it or off it. The 0.1 floor bounds y on near-vertical normals.
            if (IsGrounded) move.y = -Vector3.Dot(move, GroundNormal) / Mathf.Max(0.1f, GroundNormal.y);
            // On support too steep to walk, the part of the move that pushes into the slope is
            // removed. Moving away from it is left alone.
            if (hadSupport && !IsWalkable(support.normal)) { var intoSlope = Vector3.ProjectOnPlane(support.normal, Vector3.up).normalized * -1f; move -= intoSlope * Mathf.Max(0f, Vector3.Dot(move, intoSlope)); }
            move += Vector3.up * verticalMove;
            // Any gap over 0.08 is closed this frame, capped at groundSnap.
            if (IsGrounded && hadSupport && support.distance > 0.08f) move.y -= Mathf.Min(groundSnap, support.distance - 0.08f) / dt;
            var flags = MoveSwept(move * dt);
            // A head hit ends the rise at once.
            if ((flags & CollisionFlags.Above) != 0 && verticalVelocity > 0f) verticalVelocity = 0f;
            var probeDistance = groundedBefore && !JumpedThisFrame ? groundSnap : 0.08f;
            var foundGround = ProbeGround(probeDistance, out var landing);
            // While walking over a small drop, a grounded body is pulled down onto the new surface
            // instead of turning airborne.
            bool retained = groundedBefore && !JumpedThisFrame && verticalVelocity <= 0f && foundGround && IsWalkable(landing.normal) && landing.distance > 0.09f;
            if (retained) { flags |= MoveSwept(Vector3.down * Mathf.Min(groundSnap, landing.distance - 0.08f)); foundGround = ProbeGround(0.08f, out landing); }
            bool landed = !JumpedThisFrame && verticalVelocity <= 0f && foundGround && IsWalkable(landing.normal) && ((flags & CollisionFlags.Below) != 0 || landing.distance <= 0.09f);
            // Recovery is the larger of the profile's value and 0.1 to 0.25 s, scaled by landing
            // speed between 5 and 11 m/s. A landing at 8 m/s gives 0.175 s. The platform is
            // re-anchored on every grounded tick.
            if (landed) { IsGrounded = true; GroundNormal = landing.normal; lastGrounded = Time.time; verticalVelocity = -2f; if (!groundedBefore) { LandedThisFrame = true; LandingSpeed = Mathf.Max(0f, -verticalVelocityBefore); landingRecovery = Mathf.Max(activeJump.landingRecovery, Mathf.Lerp(.1f, .25f, Mathf.InverseLerp(5f, 11f, LandingSpeed))); } SetPlatform(landing.collider); }
            else { IsGrounded = false; platform = null; surfaceMotion = null; if (groundedBefore && !JumpedThisFrame) { airSpeedLimit = Mathf.Max(walkSpeed, desiredVelocity.magnitude); JumpTravel = Mathf.InverseLerp(0.3f, 3.2f, desiredVelocity.magnitude); } }
            LandingApproach = 0f;
            // The probe reaches up to 1.5 m below, shifted ahead along the motion by at most 0.3
            // m. A gap from 0.04 to 0.5 maps to an approach value from 1 to 0. A distance of 0.35
            // gives a gap of 0.27 and a value of 0.5.
            if (!IsGrounded && verticalVelocity < 0f && ProbeGround(1.5f, out var approach, Vector3.ClampMagnitude(desiredVelocity * 0.08f, 0.3f)) && IsWalkable(approach.normal)) LandingApproach = 1f - Mathf.InverseLerp(.04f, .5f, Mathf.Max(0f, approach.distance - .08f));
            // The position was taken after the platform carry, so Velocity leaves out the
            // platform's motion.
            Velocity = (transform.position - position) / dt;
            // Re-syncing to the real motion means walls and blocked steps lower the speed carried
            // into the next tick.
            if (IsGrounded) desiredVelocity = Vector3.ProjectOnPlane(Velocity, Vector3.up);
        }

        private void Steer(Vector3 direction, float magnitude, float speed, float dt)
        {
            // The body carries a damped, inertial heading. WASD merely sets intent,
            // so a quick reversal produces a readable spin rather than an instant snap.
            var currentHeading = transform.eulerAngles.y;
            // A direction of (1,0,0) gives 90°. With no input the current heading is kept, so the
            // intent is zero.
            var intentionHeading = magnitude > 0.05f ? Mathf.Atan2(direction.x, direction.z) * Mathf.Rad2Deg : currentHeading;
            TurnIntent = Mathf.DeltaAngle(currentHeading, intentionHeading);
            var angle = Mathf.Abs(TurnIntent); var planarSpeed = desiredVelocity.magnitude;
            IsPivoting = IsGrounded && HasMoveInput && angle > (IsPivoting ? 25f : pivotAngle);
            if (IsGrounded)
            {
                // The gait value is 0 at walk speed and 1 at sprint speed. It blends every turning
                // constant below.
                var gait = Mathf.InverseLerp(walkSpeed, sprintSpeed, Mathf.Max(planarSpeed, speed));
                var gaitTurnSpeed = Mathf.Lerp(walkTurnSpeed, turnSpeed, gait);
                var gaitTurnSmoothTime = Mathf.Lerp(walkTurnSmoothTime, turnSmoothTime, gait);
                // At 1 m/s, 14 m/s² allows about 802°/s, so the gait turn speed is the limit. The
                // cap only bites at higher speeds.
                var rate = Mathf.Min(gaitTurnSpeed, lateralAcceleration / Mathf.Max(planarSpeed, .25f) * Mathf.Rad2Deg);
                if (IsPivoting && planarSpeed > .35f) rate = Mathf.Min(rate, 90f);
                var heading = Mathf.SmoothDampAngle(currentHeading, intentionHeading, ref angularVelocity, gaitTurnSmoothTime, rate, dt);
                transform.rotation = Quaternion.Euler(0, heading, 0);
                var unresolvedTurn = Mathf.Abs(Mathf.DeltaAngle(heading, intentionHeading));
                var cosine = Mathf.Clamp01(Mathf.Cos(unresolvedTurn * Mathf.Deg2Rad));
                // Speed falls with the turn still left to make: 60° remaining keeps 0.5 at walk
                // and 0.25 at sprint. Anything past 90° clamps to zero.
                speed *= Mathf.Lerp(cosine, cosine * cosine, gait);
                if (IsPivoting) speed = 0f;
                // Pivots brake hardest. A turn over 35° with input brakes more gently at walk
                // gait. Everything else uses normal braking.
                var turningBraking = IsPivoting ? Mathf.Lerp(walkTurnBraking * 2f, pivotBraking, gait) : HasMoveInput && angle > 35f ? Mathf.Lerp(walkTurnBraking, braking, gait) : braking;
                // Acceleration ramps from 40% at low targets to full at sprint speed.
                var speedChangeRate = speed < planarSpeed ? turningBraking : acceleration * Mathf.Lerp(.4f, 1f, Mathf.Clamp01(speed / sprintSpeed));
                // BrakingAmount is this frame's speed loss as a fraction of full braking, clamped
                // to 0 through 1.
                var next = Mathf.MoveTowards(planarSpeed, speed, speedChangeRate * dt); BrakingAmount = Mathf.Clamp01((planarSpeed - next) / Mathf.Max(.01f, dt * braking));
                desiredVelocity = transform.forward * next;
            }
            else
            {
                // With no stick input the air velocity is kept as it is.
                if (magnitude > 0.05f)
                {
                    // The air-control target combines input direction and magnitude with a speed
                    // limit of at least walk speed.
                    var limit = Mathf.Max(walkSpeed, airSpeedLimit) * magnitude;
                    desiredVelocity = Vector3.MoveTowards(desiredVelocity, direction * limit, airAcceleration * dt);
                }
                // Above 0.2 m/s the body turns to face its drift in the air rather than the stick.
                if (desiredVelocity.sqrMagnitude > .04f) intentionHeading = Mathf.Atan2(desiredVelocity.x, desiredVelocity.z) * Mathf.Rad2Deg;
                var airborneHeading = Mathf.SmoothDampAngle(currentHeading, intentionHeading, ref angularVelocity, turnSmoothTime, turnSpeed, dt);
                transform.rotation = Quaternion.Euler(0, airborneHeading, 0); BrakingAmount = 0f;
            }
            // TurnRate is in degrees per second, measured from the heading actually applied.
            TurnRate = Mathf.DeltaAngle(currentHeading, transform.eulerAngles.y) / dt;
        }
        private void LaunchJump()
        {
            PreparingJump = false;
            // A plan is followed only when the body stands within 0.08 m of its start and the plan
            // still refreshes. Otherwise the jump falls back to a free jump.
            assistingJump = hasPlannedJump && jumpAssist != null && jumpAssist.isActiveAndEnabled && Vector3.ProjectOnPlane(assistedPlan.start - transform.position, Vector3.up).sqrMagnitude < .0064f && jumpAssist.RefreshPlan(ref assistedPlan, transform.position, groundLayers);
            hasPlannedJump = false; assistedTime = assistedBlockedTime = 0f;
            if (assistingJump)
            {
                verticalVelocity = assistedPlan.liftSpeed;
                desiredVelocity = Vector3.zero;
            }
            else
            {
                // The standing profile gives sqrt(2·16·0.9), about 5.37 m/s, plus the upward speed
                // of the platform up to 3 m/s.
                verticalVelocity = Mathf.Sqrt(2f * gravity * activeJump.height) + Mathf.Clamp(platformVelocity.y, 0f, 3f);
                if (desiredVelocity.sqrMagnitude > .04f) desiredVelocity += launchDirection * activeJump.forwardBoost;
                // The platform's planar velocity is inherited, capped at 5 m/s, so the body
                // doesn't snap back when leaving a moving surface.
                desiredVelocity += Vector3.ClampMagnitude(Vector3.ProjectOnPlane(platformVelocity, Vector3.up), 5f);
            }
            airSpeedLimit = Mathf.Max(walkSpeed, desiredVelocity.magnitude);
            // Clearing lastGrounded shuts the coyote window, so a second press can't jump again in
            // mid-air.
            IsGrounded = false; JumpedThisFrame = true; lastJump = Time.time; lastGrounded = float.NegativeInfinity; platform = null;
        }
        private bool AdvanceAssistedJump(float dt, Vector3 before, Vector3 inputDirection, float inputMagnitude)
        {
            // The plan is cancelled when it loses its surface or its landing drifts more than 0.5
            // m. It is also cancelled after 0.12 s if a firm stick push points against the jump
            // direction.
            if (!assistedPlan.HasSurface || (assistedPlan.Landing - assistedPlan.initialLanding).sqrMagnitude > .25f || assistedTime > .12f && inputMagnitude > .2f && Vector3.Dot(inputDirection, assistedPlan.Direction) < -.4f)
            { CancelAssistedJump(); return false; }
            var targetTime = Mathf.Min(assistedTime + dt, assistedPlan.duration);
            var planned = assistedPlan.Position(targetTime);
            var currentHeading = transform.eulerAngles.y;
            var launchHeading = Mathf.Atan2(assistedPlan.Direction.x, assistedPlan.Direction.z) * Mathf.Rad2Deg;
            TurnIntent = Mathf.DeltaAngle(currentHeading, launchHeading);
            var heading = Mathf.SmoothDampAngle(currentHeading, launchHeading, ref angularVelocity, turnSmoothTime, turnSpeed, dt);
            transform.rotation = Quaternion.Euler(0, heading, 0);
            TurnRate = Mathf.DeltaAngle(currentHeading, transform.eulerAngles.y) / dt; IsPivoting = false; BrakingAmount = 0f;
            capsule.stepOffset = 0f;
            // Substeps are at most 0.02 s of plan time, so a 0.05 s frame takes three moves.
            var samples = Mathf.Max(1, Mathf.CeilToInt((targetTime - assistedTime) / 0.02f));
            var flags = CollisionFlags.None;
            for (int sample = 1; sample <= samples; sample++)
            {
                var time = Mathf.Lerp(assistedTime, targetTime, sample / (float)samples);
                // Each substep moves toward the plan's absolute position, so collision offsets
                // don't build up along the arc.
                flags |= capsule.Move(assistedPlan.Position(time) - transform.position);
                if ((flags & CollisionFlags.Above) != 0) break;
            }
            Velocity = (transform.position - before) / dt; desiredVelocity = PlanarVelocity; verticalVelocity = assistedPlan.VerticalSpeed(targetTime);
            assistedTime = targetTime;
            // LandingApproach ramps to 1 over the last 0.22 s of the planned descent.
            IsGrounded = false; LandingApproach = verticalVelocity < 0f ? 1f - Mathf.Clamp01((assistedPlan.duration-assistedTime)/.22f) : 0f;
            // The landing counts only on the planned surface's collider. Other colliders touched
            // on the way don't end the plan.
            if (verticalVelocity <= 0f && ProbeGround(0.1f, out var landing, Vector3.zero) && landing.collider == assistedPlan.surface && IsWalkable(landing.normal) && landing.distance <= .11f)
            {
                assistingJump = false; IsGrounded = LandedThisFrame = true; GroundNormal = landing.normal; LandingSpeed = -verticalVelocity; verticalVelocity = -2f;
                desiredVelocity = Vector3.zero; lastGrounded = Time.time; landingRecovery = Mathf.Max(.1f, activeJump.landingRecovery); SetPlatform(landing.collider);
                return true;
            }
            var deviation = transform.position - planned;
            // A gap of more than 0.025 m from the planned point counts as blocked. Blocking for
            // over 0.06 s ends the plan.
            var blocked = deviation.sqrMagnitude > .000625f;
            assistedBlockedTime = blocked ? assistedBlockedTime + dt : 0f;
            if ((flags & CollisionFlags.Above) != 0 || assistedBlockedTime > .06f || assistedTime >= assistedPlan.duration)
            {
                CancelAssistedJump();
                if ((flags & CollisionFlags.Above) != 0) verticalVelocity = Mathf.Min(0f, verticalVelocity);
            }
            // The return is still true after a cancel, so this tick skips normal movement, and the
            // next tick falls under gravity.
            return true;
        }
        private void CancelAssistedJump()
        {
            // The actual motion is handed to free flight, so the cancel keeps momentum instead of
            // stopping.
            assistingJump = hasPlannedJump = false; desiredVelocity = PlanarVelocity; verticalVelocity = Velocity.y;
            airSpeedLimit = Mathf.Max(walkSpeed, Speed);
        }
        private bool HasJumpClearance()
        {
            if (traversal != null && traversal.isActiveAndEnabled && traversal.Crouch > 0.15f) return false;
            var bottom = transform.TransformPoint(capsule.center) + Vector3.up * (capsule.height * .5f - capsule.radius);
            // A sphere sweeps 0.15 m upward from the top of the capsule. Any hit on a collider
            // outside this body blocks the jump.
            int count = Physics.SphereCastNonAlloc(bottom, capsule.radius * .9f, Vector3.up, groundHits, 0.15f, groundLayers, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < count; i++) if (!groundHits[i].collider.transform.IsChildOf(transform)) return false;
            return true;
        }
        private bool ProbeGround(float distance, out RaycastHit nearest, Vector3 offset = default)
        {
            var bottom = transform.TransformPoint(capsule.center) - Vector3.up * (capsule.height * .5f);
            var radius = capsule.radius * .9f;
            var allowance = Mathf.Max(defaultStep, .12f) + .08f;
            // The probe starts above the capsule's bottom by the radius plus a step allowance, so
            // ground just under or inside the feet is still found. With a step of 0.3 the
            // allowance is 0.38.
            var start = bottom + offset + Vector3.up * (radius + allowance);
            int count = Physics.SphereCastNonAlloc(start, radius, Vector3.down, groundHits, distance + allowance, groundLayers, QueryTriggerInteraction.Ignore);
            nearest = default; float best = float.MaxValue; bool bestWalkable = false;
            for (int i = 0; i < count; i++)
            {
                var hit = groundHits[i];
                // Hits on this body's own children, and overlaps at the start of the cast with
                // zero distance, are skipped.
                if (hit.collider.transform.IsChildOf(transform) || hit.distance <= 0f) continue;
                bool walkable = IsWalkable(hit.normal);
                // Walkable hits always beat unwalkable ones. Among hits of the same kind, the
                // nearest wins.
                if (bestWalkable && !walkable || walkable == bestWalkable && hit.distance >= best) continue;
                best = hit.distance;
                bestWalkable = walkable;
                // Restore the distance to the capsule's true bottom so callers keep
                // probing from the capsule's actual surface rather than the offset one.
                hit.distance = Mathf.Max(0f, hit.distance - allowance + .08f);
                nearest = hit;
            }
            // It returns false when no hit qualifies, and then nearest is left default.
            return best < float.MaxValue;
        }
        private CollisionFlags MoveSwept(Vector3 displacement)
        {
            // Each step is at most half the radius, and never less than 0.05, with 1 to 32 steps.
            // A radius of 0.2 splits a 0.35 m move into 4 steps.
            int steps = Mathf.Clamp(Mathf.CeilToInt(displacement.magnitude / Mathf.Max(.05f, capsule.radius * .5f)), 1, 32);
            CollisionFlags flags = CollisionFlags.None;
            for (int i = 0; i < steps; i++) flags |= capsule.Move(displacement / steps);
            return flags;
        }
        private bool IsWalkable(Vector3 normal) => Vector3.Angle(Vector3.up, normal) <= capsule.slopeLimit;
        private void FollowPlatform(float dt)
        {
            platformVelocity = Vector3.zero;
            // The carry applies only while grounded on an active platform that was recorded last
            // tick.
            if (platform == null || !platform.gameObject.activeInHierarchy || !IsGrounded) return;
            var nextPoint = platform.TransformPoint(platformLocalPoint);
            var delta = nextPoint - platformWorldPoint;
            // A platform point that jumps 3 m or more in one frame isn't followed.
            if (delta.sqrMagnitude < 9f)
            {
                // The surface component's velocity is added on top of the platform's own
                // displacement.
                var intrinsic = surfaceMotion != null && surfaceMotion.isActiveAndEnabled ? surfaceMotion.GetVelocity(GroundNormal) * dt : Vector3.zero;
                var start = transform.position;
                MoveSwept(delta + intrinsic);
                delta = transform.position - start;
                // platformVelocity is measured after the sweep, so collisions that stop the carry
                // also lower the inherited speed.
                platformVelocity = delta / dt;
            }
        }
        private void SetPlatform(Collider support)
        {
            var nextPlatform = support.transform;
            // The surface component is looked up only when the supporting transform changes.
            if (platform != nextPlatform) surfaceMotion = support.GetComponent<RaccoonSurfaceMotion>();
            platform = nextPlatform;
            platformLocalPoint = nextPlatform.InverseTransformPoint(transform.position);
            platformWorldPoint = nextPlatform.TransformPoint(platformLocalPoint);
        }
        public void Teleport(Vector3 position, Quaternion rotation)
        {
            // The controller is disabled while the transform is set, and then enabled again.
            capsule.enabled = false; transform.SetPositionAndRotation(position, rotation); capsule.enabled = true;
            desiredVelocity = Velocity = Vector3.zero; verticalVelocity = 0f; IsGrounded = false; platform = null; surfaceMotion = null; platformVelocity = Vector3.zero; BrakingAmount = TurnIntent = TurnRate = angularVelocity = 0f; IsPivoting = HasMoveInput = PreparingJump = assistingJump = hasPlannedJump = false; assistedPlan = default; assistedBlockedTime = assistedTime = 0f; JumpedThisFrame = LandedThisFrame = JumpAnticipatedThisFrame = false; preparationElapsed = landingRecovery = JumpTravel = LandingApproach = 0f; airSpeedLimit = walkSpeed;
            // Clearing the timestamps drops any buffered jump and coyote time from before the
            // teleport. The camera is snapped so it doesn't sweep across the jump.
            lastJump = jumpRequested = lastGrounded = float.NegativeInfinity; followCamera.SnapToTarget();
        }
    }
}
