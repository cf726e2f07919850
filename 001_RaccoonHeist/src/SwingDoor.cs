using UnityEngine;

namespace RaccoonHeist
{
    /// <summary>
    /// A swing door that Raccoons push open by walking into it. The leaf is stopped by the walls it would
    /// otherwise pass through, and a closer swings it shut once nobody has held it for a while. When the door
    /// is simulated externally, its pose comes in through <see cref="ApplyExternalState"/>.
    /// </summary>
    [DisallowMultipleComponent]
    [RequireComponent(typeof(BoxCollider), typeof(Rigidbody))]
    public sealed class SwingDoor : MonoBehaviour
    {
        /// <summary>
        /// An angle under 0.3 degrees when the door initializes counts as latched, so a door placed
        /// at rest will not unlatch with a sound on its first small move.
        /// </summary>
        private const float ClosedLatchAngle = 0.3f;
        private const float OpenLatchAngle = 2f;
        /// <summary>
        /// Unlatch above 0.5 degrees and relatch below 0.15. The gap keeps an angle hovering near
        /// zero from firing latch and unlatch sounds over and over.
        /// </summary>
        private const float LeafReleaseAngle = 0.5f;
        private const float LeafLatchAngle = 0.15f;
        private const float PushSampleInterval = 0.06f;
        /// <summary>
        /// The sweep moves at most 1.5 degrees per test. For example, a 4 degree step is tested in
        /// ceil(4 / 1.5) = 3 stages.
        /// </summary>
        private const float CollisionStage = 1.5f;
        private const float DepthTolerance = 0.0005f;
        /// <summary>
        /// A pose only blocks if it pushes deeper than the previous pose by more than this margin,
        /// so tiny solver noise while sliding along a wall does not stop the leaf.
        /// </summary>
        private const float ResolutionTolerance = 5e-05f;

        public float Angle => angle;
        public bool IsLocked => locked;
        public bool IsBlocked { get; private set; }

        /// <summary>
        /// When set, the leaf does not advance itself or react to contact; its angle, lock and blocked state
        /// are supplied through <see cref="ApplyExternalState"/>.
        /// </summary>
        public bool ExternalSimulation { get; set; }

        [Header("Leaf references")]
        [SerializeField] private BoxCollider leafCollider;
        [SerializeField] private Rigidbody body;
        [SerializeField] private bool locked;

        [Header("Spatial sound")]
        [SerializeField] private AudioSource audioSource;
        [SerializeField] private AudioClip unlatchSound;
        [SerializeField] private AudioClip latchSound;

        /// <summary>
        /// Stationary jamb/header colliders belonging to this hinge assembly, never other doors or walls.
        /// Collisions with them are ignored on initialization, which lets the leaf close against its own
        /// frame while still never passing through a neighbouring door or a wall.
        /// </summary>
        [Tooltip("Stationary jamb/header colliders belonging to this hinge assembly, never other doors or walls.")]
        [SerializeField] private Collider[] hingeFrame = new Collider[0];
        [SerializeField] private Quaternion closedLocalRotation = Quaternion.identity;
        [SerializeField] private LayerMask obstacleLayers = ~0;

        [Header("Weight and closer")]
        [SerializeField, Range(30f, 120f)] private float openingAngle = 100f;
        [SerializeField, Min(1f)] private float openingSpeed = 125f;
        [SerializeField, Min(1f)] private float closingSpeed = 38f;
        [SerializeField, Min(0.05f)] private float responseTime = 0.2f;
        [SerializeField, Min(0f)] private float holdOpenTime = 1.2f;

        /// <summary>Extra reach beyond the solid leaf. Covers the motor's wall anticipation buffer.</summary>
        [Tooltip("Extra reach beyond the solid leaf. Covers the motor's wall anticipation buffer.")]
        [SerializeField, Range(0.05f, 0.5f)] private float pushReach = 0.24f;
        [SerializeField, Range(0f, 1f)] private float soundVolume = 0.55f;

        [Header("Optional hooks")]
        [SerializeField] private UnityEngine.Events.UnityEvent onOpened = new();
        [SerializeField] private UnityEngine.Events.UnityEvent onClosed = new();
        [SerializeField] private UnityEngine.Events.UnityEvent onObstructed = new();

        private readonly Collider[] neighbours = new Collider[48];
        private readonly Collider[] pushers = new Collider[24];
        private float pushStrength = 1f;
        private float volumeMultiplier = 1f;
        private bool latched = true;

        private float angle;
        private float targetAngle;
        private float angularVelocity;
        private float holdRemaining;
        private float scanRemaining;
        private bool initialized;
        private bool reportedOpen;
        private Vector3 scale;
        private bool[] previousFrameIgnores;

        private void Awake() => Initialize();

        private bool Initialize()
        {
            if (initialized)
            {
                return true;
            }
            if (leafCollider == null) leafCollider = GetComponent<BoxCollider>();
            if (body == null) body = GetComponent<Rigidbody>();
            // WorldRotation drives this transform, and the leaf geometry is measured from
            // body.position, so both components must sit on the hinge object itself.
            if (leafCollider == null || body == null || leafCollider.isTrigger || leafCollider.transform != transform || body.transform != transform)
            {
                Debug.LogError("SwingDoor needs a solid BoxCollider and Rigidbody on its hinge object.", this);
                enabled = false;
                return false;
            }

            // The leaf moves only through MoveRotation or direct rotation. Contacts never push it
            // physically; walls are handled by the WouldBlock sweep.
            body.isKinematic = true;
            body.useGravity = false;
            body.interpolation = RigidbodyInterpolation.Interpolate;
            body.collisionDetectionMode = CollisionDetectionMode.ContinuousDynamic;

            // Remember the jamb's original collision setting; removing the frame from one door's solver must not
            // permanently change any shared stationary frame later used by another door.
            previousFrameIgnores = new bool[hingeFrame.Length];
            for (int index = 0; index < hingeFrame.Length; index++)
            {
                if (hingeFrame[index] == null)
                {
                    continue;
                }
                // Record the existing setting before overriding it, so OnDestroy can put it back.
                previousFrameIgnores[index] = Physics.GetIgnoreCollision(leafCollider, hingeFrame[index]);
                Physics.IgnoreCollision(leafCollider, hingeFrame[index], true);
            }

            scale = transform.lossyScale;
            // Extents must be positive for the overlap queries, so a mirrored (negative) scale is
            // folded to its magnitude; the leaf centre keeps the sign, as the collider does.
            scale = new Vector3(Mathf.Abs(scale.x), Mathf.Abs(scale.y), Mathf.Abs(scale.z));
            // The angle is measured from the closed pose and wrapped to -180..180. For example, a
            // relative euler y of 350 becomes -10.
            angle = Mathf.DeltaAngle(0f, (Quaternion.Inverse(closedLocalRotation) * transform.localRotation).eulerAngles.y);
            targetAngle = angle;
            // The hold starts full, so a door authored open stays open for holdOpenTime before the
            // closer takes over.
            holdRemaining = holdOpenTime;
            latched = Mathf.Abs(angle) < ClosedLatchAngle;
            initialized = true;
            return true;
        }

        private void FixedUpdate()
        {
            if (!ExternalSimulation)
            {
                Tick(Time.fixedDeltaTime);
            }
        }

        /// <summary>
        /// Ignored unless ExternalSimulation is set. The yaw is in degrees from the closed pose and
        /// is applied directly, with no wall sweep.
        /// </summary>
        public void ApplyExternalState(float yaw, bool isLocked, bool isBlocked, bool playAudio = true)
        {
            if (!ExternalSimulation)
            {
                return;
            }
            if (!Initialize())
            {
                return;
            }
            locked = isLocked;
            IsBlocked = isBlocked;
            angle = yaw;
            transform.rotation = WorldRotation(yaw);
            body.rotation = transform.rotation;

            // Latch sounds follow the supplied angle on each client.
            if (latched && Mathf.Abs(angle) > LeafReleaseAngle)
            {
                latched = false;
                if (playAudio)
                {
                    PlaySound(unlatchSound);
                }
            }
            else if (!latched && Mathf.Abs(angle) < LeafLatchAngle)
            {
                latched = true;
                if (playAudio)
                {
                    PlaySound(latchSound);
                }
            }
        }

        private void Tick(float dt)
        {
            if (!Initialize())
            {
                return;
            }
            if (dt <= 0f)
            {
                return;
            }
            // The hold runs down every tick; nearby bodies reset it in SamplePushers.
            holdRemaining = Mathf.Max(0f, holdRemaining - dt);

            scanRemaining -= dt;
            // Pushers are sampled every 0.06 s rather than on every fixed step.
            if (scanRemaining <= 0f)
            {
                SamplePushers();
                scanRemaining = PushSampleInterval;
            }
            if (holdRemaining <= 0f)
            {
                targetAngle = 0f;
            }

            // A door at rest skips the sweep and all event checks.
            if (Mathf.Abs(angle - targetAngle) < 0.001f && Mathf.Abs(angularVelocity) < 0.01f)
            {
                return;
            }

            bool closing = Mathf.Abs(targetAngle) < 0.01f;
            // The closing speed ramps from 14 deg/s at the latch up to closingSpeed at 18 degrees
            // out. For example, at 9 degrees with closingSpeed 38, the speed is 26 deg/s.
            float speed = closing
                ? Mathf.Lerp(14f, closingSpeed, Mathf.InverseLerp(0f, 18f, Mathf.Abs(angle)))
                : openingSpeed * pushStrength;
            float next = Mathf.SmoothDamp(
                angle, targetAngle, ref angularVelocity, closing ? responseTime * 1.6f : responseTime, speed, dt);
            // This snaps to exactly zero so the angle == 0 latch check below can fire; SmoothDamp
            // alone only approaches zero.
            if (closing && Mathf.Abs(next) < LeafLatchAngle)
            {
                next = 0f;
            }

            // The leaf is a kinematic body: it does not know walls exist, so the leaf is walked toward the
            // target and every intermediate pose is tested. A blocked sweep holds the leaf where it hit.
            int stages = Mathf.Max(1, Mathf.CeilToInt(Mathf.Abs(next - angle) / CollisionStage));
            float walked = angle;
            bool blocked = false;
            for (int stage = 1; stage <= stages; stage++)
            {
                // Each candidate is interpolated from the starting angle. Walked keeps the last
                // pose that passed the test.
                float candidate = Mathf.Lerp(angle, next, stage / (float)stages);
                if (WouldBlock(walked, candidate))
                {
                    blocked = true;
                    break;
                }
                walked = candidate;
            }

            if (blocked)
            {
                // Velocity is cleared so SmoothDamp does not build up speed against the obstacle.
                angularVelocity = 0f;
                // onObstructed fires only on the transition into the blocked state, not every tick
                // while blocked.
                if (!IsBlocked)
                {
                    onObstructed.Invoke();
                }
            }
            IsBlocked = blocked;
            if (Mathf.Abs(walked - angle) < 0.0001f)
            {
                return;
            }

            angle = walked;
            body.MoveRotation(WorldRotation(angle));

            // This uses the same release threshold as the external path.
            if (latched && Mathf.Abs(angle) > LeafReleaseAngle)
            {
                latched = false;
                PlaySound(unlatchSound);
            }
            // Opened is reported within 2 degrees of the full opening angle. It resets only once
            // the door latches closed again.
            if (!reportedOpen && Mathf.Abs(angle) >= openingAngle - 2f)
            {
                reportedOpen = true;
                onOpened.Invoke();
            }
            if (angle == 0f && !latched)
            {
                angularVelocity = 0f;
                latched = true;
                reportedOpen = false;
                PlaySound(latchSound);
                onClosed.Invoke();
            }
        }

        /// <summary>
        /// Finds bodies reaching the leaf, keeps an open door held while they are near, and swings it away
        /// from those moving into it.
        /// </summary>
        private void SamplePushers()
        {
            Quaternion leafRotation = WorldRotation(angle);
            Vector3 leafCenter = body.position + leafRotation * Vector3.Scale(leafCollider.center, transform.lossyScale);
            // The query box is padded slightly in width and height, and by pushReach along the
            // leaf normal, so bodies just short of the leaf still register.
            Vector3 halfExtents = Vector3.Scale(leafCollider.size, scale) * 0.5f + new Vector3(0.035f, 0.025f, pushReach);
            int found = Physics.OverlapBoxNonAlloc(
                leafCenter, halfExtents, pushers, leafRotation, obstacleLayers, QueryTriggerInteraction.Ignore);
            // A full buffer may be hiding a crowd at the threshold: keep the door available instead of
            // closing it on a Raccoon because of which neighbours happened to be enumerated first.
            if (found == pushers.Length)
            {
                holdRemaining = holdOpenTime;
            }

            for (int index = 0; index < found; index++)
            {
                Collider candidate = pushers[index];
                // The leaf's own collider is skipped.
                if (candidate.attachedRigidbody == body)
                {
                    continue;
                }
                // Only moving bodies count: Raccoon motors, character controllers and non-kinematic rigidbodies.
                RaccoonMotor motor = candidate.GetComponentInParent<RaccoonMotor>();
                CharacterController controller = candidate as CharacterController;
                Rigidbody other = candidate.attachedRigidbody;
                if (motor == null && controller == null && (other == null || other.isKinematic))
                {
                    continue;
                }
                // The hold is refreshed only once the door is open past 2 degrees.
                if (Mathf.Abs(angle) > OpenLatchAngle)
                {
                    holdRemaining = holdOpenTime;
                }
                // A locked door can still be held open by nearby bodies, but it takes no new push.
                if (locked)
                {
                    continue;
                }

                Vector3 motion;
                float strength = 1f;
                bool sneaking = false;
                if (motor != null)
                {
                    if (!motor.isActiveAndEnabled || !motor.HasMoveInput)
                    {
                        continue;
                    }
                    motion = motor.MoveDirection;
                    sneaking = motor.IsSneaking;
                    // Sneaking pushes at 0.6. Otherwise the push scales from 1 to 1.55 with the
                    // speed-to-sprint ratio; for example, half sprint speed gives 1.275.
                    strength = sneaking ? 0.6f : Mathf.Lerp(1f, 1.55f, motor.Speed / motor.SprintSpeed);
                }
                else
                {
                    motion = controller != null ? controller.velocity : other.linearVelocity;
                    // Bodies slower than 0.2 m/s (squared 0.04) are ignored.
                    if (motion.sqrMagnitude < 0.04f)
                    {
                        continue;
                    }
                    motion.Normalize();
                }

                // Only motion toward the leaf, from whichever side the body stands on, counts as a push.
                Vector3 normal = leafRotation * Vector3.forward;
                float side = Mathf.Sign(Vector3.Dot(candidate.bounds.center - leafCenter, normal));
                // Motion must point into the leaf from the body's side, with a cosine beyond 0.2.
                // Sideways or retreating motion does not push.
                if (Vector3.Dot(motion, normal) * side > -0.2f)
                {
                    continue;
                }

                // The sign of the torque about the leaf's up axis, from the hinge-to-centre arm
                // crossed with the motion, picks the swing direction. Near-zero torque is too
                // tangential to swing the door.
                float swing = Vector3.Dot(
                    Vector3.Cross(leafCenter - body.position, motion), leafRotation * Vector3.up);
                if (Mathf.Abs(swing) < 0.05f)
                {
                    continue;
                }
                RequestSwing(Mathf.Sign(swing), strength, sneaking);
            }
        }

        /// <summary>Opens away from a known contact point; used when a body hits the leaf's swung volume directly.</summary>
        public void OpenAwayFrom(Vector3 worldPosition, float strength = 1f)
        {
            if (ExternalSimulation || !isActiveAndEnabled || !Initialize() || locked)
            {
                return;
            }
            Quaternion leafRotation = WorldRotation(angle);
            Vector3 leafCenter = body.position + leafRotation * Vector3.Scale(leafCollider.center, transform.lossyScale);
            float side = Mathf.Sign(Vector3.Dot(worldPosition - leafCenter, leafRotation * Vector3.forward));
            // The sign of the scaled center.x tells which side of the hinge the leaf extends to, and
            // so which swing direction moves it away from the point.
            float direction = Mathf.Sign(leafCollider.center.x * transform.lossyScale.x) * side;
            RequestSwing(direction, strength, false);
        }

        private void RequestSwing(float direction, float strength, bool quiet)
        {
            targetAngle = direction * openingAngle;
            // The strength is clamped to 0.4..1.7. The volume stays at 0.75 up to strength 1, then
            // rises; for example, strength 1.5 gives 0.875.
            pushStrength = Mathf.Clamp(strength, 0.4f, 1.7f);
            volumeMultiplier = quiet ? 0.3f : Mathf.Lerp(0.75f, 1f, pushStrength - 1f);
            holdRemaining = holdOpenTime;
        }

        public void Close()
        {
            if (ExternalSimulation)
            {
                return;
            }
            targetAngle = 0f;
            holdRemaining = 0f;
        }

        public void SetLocked(bool value)
        {
            if (ExternalSimulation)
            {
                return;
            }
            locked = value;
            if (value)
            {
                // Locking also swings the door shut.
                Close();
            }
        }

        /// <summary>
        /// Built from the parent rotation rather than localRotation, so the result matches what the
        /// body rotation should be in world space.
        /// </summary>
        private Quaternion WorldRotation(float yaw) =>
            (transform.parent != null ? transform.parent.rotation : Quaternion.identity)
            * closedLocalRotation * Quaternion.AngleAxis(yaw, Vector3.up);

        /// <summary>
        /// True when leaving `from` for `to` would move any segment of the leaf deeper into a non-trigger
        /// collider than it already was. Depth-aware, so a leaf that already overlaps a body can still move
        /// away from it, while one swinging further into an obstacle stops.
        /// </summary>
        private bool WouldBlock(float from, float to)
        {
            Quaternion leafRotation = WorldRotation(to);
            Vector3 leafCenter = body.position + leafRotation * Vector3.Scale(leafCollider.center, transform.lossyScale);
            // A 1 cm pad catches contacts the exact box would just miss.
            Vector3 halfExtents = Vector3.Scale(leafCollider.size, scale) * 0.5f + Vector3.one * 0.01f;
            int found = Physics.OverlapBoxNonAlloc(
                leafCenter, halfExtents, neighbours, leafRotation, obstacleLayers, QueryTriggerInteraction.Ignore);
            // A full buffer means neighbours were cut off; reporting a block is the safe side.
            if (found == neighbours.Length)
            {
                return true;
            }
            for (int index = 0; index < found; index++)
            {
                Collider neighbour = neighbours[index];
                // The door's own parts, its hinge frame and pairs that cannot collide never block.
                if (neighbour == leafCollider || neighbour.attachedRigidbody == body
                    || System.Array.IndexOf(hingeFrame, neighbour) >= 0
                    || Physics.GetIgnoreLayerCollision(gameObject.layer, neighbour.gameObject.layer)
                    || Physics.GetIgnoreCollision(leafCollider, neighbour))
                {
                    continue;
                }
                if (!Physics.ComputePenetration(
                        leafCollider, body.position, leafRotation, neighbour,
                        neighbour.transform.position, neighbour.transform.rotation,
                        out Vector3 direction, out float newDepth)
                    || newDepth <= DepthTolerance)
                {
                    continue;
                }

                // Depth at the previous pose. No overlap there counts as zero, so any new
                // penetration past the tolerance blocks.
                if (!Physics.ComputePenetration(
                        leafCollider, body.position, WorldRotation(from), neighbour,
                        neighbour.transform.position, neighbour.transform.rotation,
                        out direction, out float previousDepth))
                {
                    previousDepth = 0f;
                }
                if (newDepth > DepthTolerance && newDepth > previousDepth + ResolutionTolerance)
                {
                    return true;
                }
            }
            return false;
        }

        private void PlaySound(AudioClip clip)
        {
            if (audioSource == null || clip == null)
            {
                return;
            }
            // A small pitch variation keeps repeated latches from sounding identical.
            audioSource.pitch = UnityEngine.Random.Range(0.96f, 1.04f);
            audioSource.PlayOneShot(clip, soundVolume * volumeMultiplier);
        }

        private void OnDestroy()
        {
            // The pair ignores were set between the leaf and the shared jamb colliders. Restoring them keeps
            // those colliders' original collision settings once the door is gone.
            if (!initialized || leafCollider == null || previousFrameIgnores == null
                || !leafCollider.gameObject.scene.IsValid())
            {
                return;
            }
            // Min keeps the loop within both arrays if hingeFrame changed length after
            // initialization.
            for (int index = 0; index < Mathf.Min(hingeFrame.Length, previousFrameIgnores.Length); index++)
            {
                if (hingeFrame[index] != null && hingeFrame[index].gameObject.scene.IsValid())
                {
                    Physics.IgnoreCollision(leafCollider, hingeFrame[index], previousFrameIgnores[index]);
                }
            }
        }
    }
}
