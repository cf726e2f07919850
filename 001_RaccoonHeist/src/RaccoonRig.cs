/*
 * Layers procedural motion on top of a raccoon skeleton's animated pose and undoes it one frame
 * later. LateUpdate saves the current local rotations of every touched bone, then edits the visual
 * root, spine, paw chains, head and tail. The next Update writes those saved rotations back, so
 * the offsets never pile up from frame to frame. Body lean, pitch and drops come from the motor's
 * speed, turn rate and events, and the traversal component adds terrain input when it is active.
 * Each paw runs stance detection, ground raycasts, optional planting on a surface and a short
 * joint-limited solve toward a clamped target.
 */
using UnityEngine;

namespace RaccoonHeist {
    /// <summary>
    /// Non-simulated animator for the explicitly bound skeleton. It restores the authored/Animator pose each
    /// frame and then adds bounded procedural offsets on top of it. Distances are in Unity metres.
    /// Paws are fixed to their surface while planted; their correction cannot exceed maxPawCorrection.
    /// The rig requires exactly four leg chains.
    /// </summary>
    [DefaultExecutionOrder(100)]
    [DisallowMultipleComponent]
    public sealed class RaccoonRig : MonoBehaviour {
        /// <summary>
        /// Awake checks these bindings and disables the component if any is missing.
        /// </summary>
        [Header("Explicit skeleton bindings")]
        [SerializeField] private RaccoonMotor motor;
        [SerializeField] private RaccoonTraversal traversal;
        /// <summary>
        /// The visual root carries the whole-body tilt and height offsets. The forward axis of
        /// lookReference drives head yaw and pitch.
        /// </summary>
        [SerializeField] private Transform visual, head, lookReference;
        [SerializeField] private Transform[] spine, tail;
        [Tooltip("Front left, front right, rear left, rear right.")]
        [SerializeField] private Leg[] legs;
        [Header("Adaptive layers")]
        [Tooltip("Enables terrain/stride warping, paw planting, squeeze posture and procedural pivot steps. Off keeps only basic body, gaze and tail motion.")]
        [SerializeField] private bool adaptiveAnimation;
        [SerializeField] private bool terrainAdaptation = true;
        [SerializeField] private bool strideAdaptation = true;
        [SerializeField] private bool turnAnticipation = true;
        [SerializeField] private bool pivotSteps = true;
        [SerializeField, Range(0f, 1f)] private float pawIK = 0.9f;
        [Tooltip("Minimum paw joint clearance. Each leg's Sole Height takes precedence when larger.")]
        [SerializeField, Min(0f)] private float pawClearance = 0.022f;
        [Tooltip("Small clearance for skin blending around the measured sole support points.")]
        [SerializeField, Range(0f, 0.01f)] private float soleMargin = 0.002f;
        [SerializeField, Min(0.01f)] private float maxPawCorrection = 0.22f;
        [SerializeField, Range(0f, 50f)] private float slopeTilt = 42f;
        [SerializeField, Min(0.01f)] private float pawPlantDistance = 0.12f;
        [Header("Body and gaze")]
        [SerializeField, Range(0f, 15f)] private float turnLean = 8f;
        [SerializeField, Range(0f, 25f)] private float spineTurn = 12f;
        [SerializeField, Range(0f, 0.15f)] private float crouchDepth = .085f;
        [SerializeField, Range(0f, 1f)] private float gazeWeight = .55f;
        [SerializeField, Range(0f, 20f)] private float tailResponse = 9f;
        [Header("Grounding")][SerializeField] private RaccoonGroundGeometry groundGeometry;
        [SerializeField] private RaccoonPoseCadence poseCadence;
        /// <summary>
        /// Traversal input is used only when adaptive animation is on and the traversal component
        /// is active and enabled.
        /// </summary>
        private bool HasTraversal => adaptiveAnimation && traversal != null && traversal.isActiveAndEnabled;
        public RaccoonPoseCadence PoseCadence => poseCadence;
        /// <summary>
        /// The head, every leg bone, and any spine and tail bones not already listed, in that order
        /// and without duplicates. Their rotations are saved and restored as a group.
        /// </summary>
        private Transform[] modified;
        /// <summary>
        /// Shared buffer for ProbePaw's non-allocating raycasts. Any hits beyond 16 are dropped.
        /// </summary>
        private readonly RaycastHit[] hits = new RaycastHit[16];
        /// <summary>
        /// Paw world positions and root-local heights, both sampled before any procedural change
        /// this frame.
        /// </summary>
        private readonly Vector3[] pawPositions = new Vector3[4];
        private readonly float[] pawHeights = new float[4];
        /// <summary>
        /// Local rotations of the bones in modified, captured at the start of LateUpdate and
        /// written back by RestorePose.
        /// </summary>
        private Quaternion[] animatedRotations;
        private Vector3 restPosition, previousVelocity;
        private Vector3 lastPosition;
        private Quaternion restRotation, groundTilt = Quaternion.identity;
        /// <summary>
        /// True between a LateUpdate capture and the next RestorePose, so a restore without a
        /// capture does nothing.
        /// </summary>
        private bool hasPose;
        private float lean, pitch, landing, tailLag, gazeYaw, gazePitch;
        private float anticipation, pivotPhase, groundedWeight;

        [System.Serializable]
        public struct SoleSupport {
            public Transform bone;
            public Vector3[] localPoints;
        }
        [System.Serializable]
        public sealed class Leg {
            public Transform upper, middle, lower, paw;
            [Tooltip("Bone-local sole/toe support points measured from the foot mesh. Optional; otherwise Sole Height is used.")]
            public SoleSupport[] soleSupports = new SoleSupport[0];
            [Tooltip("World-space height of this paw joint above its sole. Rear paws have a higher joint than front paws."), Min(0f)]
            public float soleHeight;
            /// <summary>
            /// Runtime plant state: the surface transform, the plant point in that surface's local
            /// space, and the root yaw at the moment of planting.
            /// </summary>
            [System.NonSerialized] public bool planted;
            [System.NonSerialized] public Transform surface;
            [System.NonSerialized] public RaccoonSurfaceMotion surfaceMotion;
            [System.NonSerialized] public Vector3 localPlant, correction;
            [System.NonSerialized] public Vector3 restPaw;
            [System.NonSerialized] public float plantedYaw;
            /// <summary>
            /// In hybrid locomotion, blocks replanting after a forced release until stance drops
            /// below 0.6, which marks a swing.
            /// </summary>
            [System.NonSerialized] public bool releasedUntilSwing;
        }

        private void Awake() {
            if (motor == null || visual == null || head == null || legs == null || legs.Length != 4) {
                Debug.LogError("RaccoonRig needs a motor, visual root, head and four bound leg chains.", this);
                enabled = false;
                return;
            }
            // Head goes in first. Leg bones are added without a duplicate check because each chain
            // is required and distinct.
            var bones = new System.Collections.Generic.List<Transform> { head };
            foreach (var leg in legs) {
                if (leg == null || leg.upper == null || leg.middle == null || leg.lower == null || leg.paw == null) {
                    Debug.LogError("RaccoonRig has an incomplete paw chain.", this);
                    enabled = false;
                    return;
                }
                bones.Add(leg.upper); bones.Add(leg.middle); bones.Add(leg.lower); bones.Add(leg.paw);
                // Rest paw positions are measured once in root space. Stride scaling later
                // stretches steps around their z.
                leg.restPaw = transform.InverseTransformPoint(leg.paw.position);
            }
            if (spine != null) foreach (var bone in spine) if (bone != null && !bones.Contains(bone)) bones.Add(bone);
            if (tail != null) foreach (var bone in tail) if (bone != null && !bones.Contains(bone)) bones.Add(bone);
            modified = bones.ToArray();
            animatedRotations = new Quaternion[modified.Length];
            restPosition = visual.localPosition;
            restRotation = visual.localRotation;
            lastPosition = transform.position;
        }

        /// <summary>
        /// Writes the saved rotations back before this frame's animation runs, so last frame's
        /// procedural offsets never compound.
        /// </summary>
        private void Update() => RestorePose();

        private void RestorePose() {
            if (!hasPose) return;
            for (int i = 0; i < modified.Length; i++) if (modified[i] != null) modified[i].localRotation = animatedRotations[i];
            visual.localPosition = restPosition;
            visual.localRotation = restRotation;
            hasPose = false;
        }

        private void LateUpdate() {
            float dt = Time.deltaTime;
            if (dt <= 0f || modified == null) return;
            // A jump of more than 2 m in one frame (sqrMagnitude above 4) counts as a teleport.
            // Plants, velocity history and tilt are reset so paws are not dragged back to stale
            // points.
            if ((transform.position - lastPosition).sqrMagnitude > 4f) { ClearPlants(); previousVelocity = motor.PlanarVelocity; groundTilt = Quaternion.identity; }
            lastPosition = transform.position;
            // The save must happen before any edit below, because RestorePose replays exactly
            // these values.
            for (int i = 0; i < modified.Length; i++) animatedRotations[i] = modified[i].localRotation;
            for (int i = 0; i < legs.Length; i++) {
                pawPositions[i] = legs[i].paw.position; pawHeights[i] = transform.InverseTransformPoint(pawPositions[i]).y;
            }
            hasPose = true;
            // Smoothing factor that does not depend on frame rate. At 60 fps it is about 0.18 per
            // frame.
            float response = 1f - Mathf.Exp(-12f * dt);
            // Ramps between airborne and grounded over 0.1 s. This fades in lean, pitch, gaze and
            // IK.
            groundedWeight = Mathf.MoveTowards(groundedWeight, motor.IsGrounded ? 1f : 0f, dt * 10f);
            Vector3 acceleration = transform.InverseTransformDirection((motor.PlanarVelocity - previousVelocity) / dt);
            previousVelocity = motor.PlanarVelocity;
            // Lateral acceleration in m/s², from speed times turn rate in radians. At 2 m/s and
            // 90°/s it is about 3.14, giving 3.14/14 × 8 ≈ 1.8° of lean into the turn.
            float lateral = motor.Speed * motor.TurnRate * Mathf.Deg2Rad;
            lean = Mathf.Lerp(lean, -Mathf.Clamp(lateral / 14f, -1f, 1f) * turnLean, response);
            pitch = Mathf.Lerp(pitch, Mathf.Clamp(acceleration.z * .22f, -5f, 4f), response);
            anticipation = Mathf.Lerp(anticipation, adaptiveAnimation && turnAnticipation ? Mathf.Clamp(motor.TurnIntent / 90f, -1f, 1f) : 0f, response);
            // A landing sets a downward dip of 0.006 s per m/s of impact, capped at 6.5 cm, which
            // then eases back to zero.
            if (motor.LandedThisFrame) landing = Mathf.Clamp(motor.LandingSpeed * .006f, 0f, .065f);
            landing = Mathf.Lerp(landing, 0f, response);
            float crouch = HasTraversal ? traversal.Crouch : 0f;
            float squeeze = HasTraversal ? traversal.Narrowness : 0f;
            Vector3 support = terrainAdaptation && HasTraversal ? traversal.SupportNormal : motor.GroundNormal;
            Vector3 localSupport = transform.InverseTransformDirection(support);
            Quaternion targetTilt = motor.IsGrounded && adaptiveAnimation && terrainAdaptation ? Quaternion.FromToRotation(Vector3.up, localSupport) : Quaternion.identity;
            // Caps the slope tilt at slopeTilt degrees, whatever the ground angle.
            targetTilt = Quaternion.RotateTowards(Quaternion.identity, targetTilt, slopeTilt);
            groundTilt = Quaternion.Slerp(groundTilt, targetTilt, response);
            float traversalOffset = terrainAdaptation && HasTraversal ? traversal.BodyOffset : 0f;
            // The jump lift is a single sine arch over JumpPose from 0 to 0.32. It peaks at 2.5 cm
            // when JumpPose is 0.16 and is 0 at either end.
            float jumpLift = motor.PreparingJump ? Mathf.Sin(Mathf.Clamp01(motor.JumpPose / .32f) * Mathf.PI) * .025f : 0f;
            visual.localRotation = groundTilt * Quaternion.Euler(pitch * groundedWeight, 0f, lean * groundedWeight) * restRotation;
            visual.localPosition = restPosition + Vector3.up * (traversalOffset - landing - jumpLift - crouch * crouchDepth -
                squeeze * .025f - motor.BrakingAmount * .012f - (motor.IsSneaking ? .025f : 0f));
            if (spine != null) for (int i = 0; i < spine.Length; i++) {
                if (spine[i] == null) continue;
                // The turn and crouch bend are split evenly across the spine. With three bones,
                // full anticipation and spineTurn 12, each bone turns 4°.
                float t = 1f / Mathf.Max(1, spine.Length);
                spine[i].rotation = Quaternion.AngleAxis(anticipation * spineTurn * t * groundedWeight, transform.up) *
                    Quaternion.AngleAxis(crouch * 9f * t, transform.right) * spine[i].rotation;
            }
            // Pivot steps run only for a slow, sharp turn in place, and not when hybrid locomotion
            // is already in its own pivot mode.
            bool pivot = pivotSteps && motor.IsGrounded && motor.Speed < .5f && Mathf.Abs(motor.TurnRate) > 25f &&
                (!motor.HybridLocomotion || motor.Motion != RaccoonMotor.MotionMode.Pivot);
            // The step cycle advances by |turnRate|/110 per second. At 110°/s that is one full
            // step cycle per second.
            if (pivot) pivotPhase = Mathf.Repeat(pivotPhase + Mathf.Abs(motor.TurnRate) * dt / 110f, 1f);
            if (adaptiveAnimation) for (int i = 0; i < legs.Length; i++) AdaptPaw(legs[i], i, pivot, dt);
            else ClearPlants();
            ApplyGaze(dt, crouch);
            ApplyTail(dt, squeeze);
            if (motor.IsGrounded && terrainAdaptation) KeepTailAboveGround();
        }

        private void AdaptPaw(Leg leg, int index, bool pivot, float dt) {
            // Airborne paws, or IK weight zero, drop all plant state at once, so no stale
            // correction is left on landing.
            if (!motor.IsGrounded || pawIK <= 0f) { leg.planted = false; leg.releasedUntilSwing = false; leg.correction = Vector3.zero; return; }
            Vector3 source = pawPositions[index];
            Vector3 target = source;
            float desiredHeight = Mathf.Max(pawClearance, leg.soleHeight);
            // Stance is 1 at 4.5 cm or less above the required clearance and 0 at 14 cm or more.
            // With clearance 0.022, soleHeight 0.03 and paw height 0.08, the value is 0.072, so
            // stance is about 0.72.
            float stance = 1f - Mathf.InverseLerp(.045f, .14f, pawHeights[index] - desiredHeight + pawClearance);
            float swingLift = 0f;
            if (pivot) {
                // Diagonal pairs step in turn. Each paw holds stance for the first 60% of its
                // phase, then lifts in an arch that peaks at 4.5 cm at phase 0.8.
                float phase = pivotPhase + ((index == 0 || index == 3) ? 0f : .5f);
                phase = Mathf.Repeat(phase, 1f);
                float lift = Mathf.Clamp01((phase - .6f) / .4f);
                swingLift = Mathf.Sin(lift * Mathf.PI) * .045f;
                stance = phase < .6f ? 1f : 0f;
            }
            if (strideAdaptation && HasTraversal && motor.Speed > .05f) {
                Vector3 local = transform.InverseTransformPoint(source);
                // Step length is scaled around the rest paw's forward position. Narrow passages
                // pull paws inward, to as little as 78% of their width.
                local.z = leg.restPaw.z + (local.z - leg.restPaw.z) * traversal.StrideScale;
                local.x *= Mathf.Lerp(1f, .78f, traversal.Narrowness);
                target = transform.TransformPoint(local);
            }
            RaycastHit hit;
            if (!ProbePaw(target, out hit)) {
                leg.planted = false;
                // With no ground under the paw, the correction eases out at rate 20 instead of
                // snapping, and the paw stays unplanted.
                leg.correction = Vector3.Lerp(leg.correction, Vector3.zero, 1f - Mathf.Exp(-20f * dt)); return;
            }
            var motion = hit.collider.GetComponentInParent<RaccoonSurfaceMotion>();
            // Tread contacts replace the hit point and treat the surface as flat.
            if (motion != null && motion.TryGetTreadContact(hit.point, out var treadPoint)) { hit.point = treadPoint; hit.normal = Vector3.up; }
            Quaternion pawRotation = leg.paw.rotation;
            if (terrainAdaptation) {
                Quaternion orientation = Quaternion.FromToRotation(Vector3.up, hit.normal);
                // The paw tilts toward the surface normal by at most 30°, weighted by stance, IK
                // weight and grounding.
                orientation = Quaternion.RotateTowards(Quaternion.identity, orientation, 30f);
                pawRotation = Quaternion.Slerp(pawRotation, orientation * pawRotation, stance * pawIK * groundedWeight);
                leg.paw.rotation = pawRotation;
            }
            // Normals steeper than y = 0.55 are already rejected by ProbePaw. The floor guards the
            // divisions below.
            float normalY = Mathf.Max(.55f, hit.normal.y);
            float soleSupport = SoleSupportHeight(leg, hit.normal, desiredHeight);
            if (terrainAdaptation) {
            float surfacePawHeight = hit.point.y + soleSupport;
            target.y = Mathf.Lerp(target.y, surfacePawHeight, stance);
            if (stance < .8f) {
                Vector3 forward = motor.MoveDirection * Mathf.Clamp(motor.Speed * .1f, .04f, .18f);
                RaycastHit ahead;
                float aheadHeight = surfacePawHeight;
                // A paw in swing checks the ground 4–18 cm ahead, scaled by speed, and clears any
                // step up. Ahead points 23 cm or more above the root are ignored, so walls do not
                // drag the paw upward.
                if (ProbePaw(target + forward, out ahead) && ahead.point.y - transform.position.y < .23f) aheadHeight = Mathf.Max(aheadHeight, ahead.point.y + soleSupport);
                target.y = Mathf.Max(target.y, aheadHeight + (1f - stance) * .025f);
            }
            }
            target.y += swingLift;
            // A fast turn shrinks the plant tolerance, down to 65% at 300°/s or more.
            float plantDistance = pawPlantDistance * Mathf.Lerp(1f, .65f, Mathf.Clamp01(Mathf.Abs(motor.TurnRate) / 300f));
            if (stance < .6f) leg.releasedUntilSwing = false;
            if (stance < .6f || leg.surface == null || motor.JumpedThisFrame) leg.planted = false;
            if (leg.planted) {
                if (leg.surfaceMotion != null) leg.localPlant += leg.surface.InverseTransformVector(leg.surfaceMotion.GetVelocity(motor.GroundNormal) * dt);
                var plantPoint = leg.surface.TransformPoint(leg.localPlant);
                float flatDrift = Vector3.ProjectOnPlane(plantPoint - target, Vector3.up).magnitude;
                float releaseDistance = motor.HybridLocomotion ? plantDistance * 1.3f : plantDistance;
                // A plant breaks on horizontal drift past the release distance, more than 32° of
                // body yaw since planting, a change of surface, or more than 8 cm of vertical
                // mismatch. In hybrid mode a break also blocks replanting until the paw swings.
                if (flatDrift > releaseDistance || Mathf.Abs(Mathf.DeltaAngle(leg.plantedYaw, transform.eulerAngles.y)) > 32f || leg.surface != hit.collider.transform || Mathf.Abs(plantPoint.y - hit.point.y - soleSupport) > .08f) {
                    leg.planted = false;
                    leg.releasedUntilSwing = motor.HybridLocomotion;
                } else if (motor.HybridLocomotion) {
                    // Hybrid mode pins the paw softly. The pull toward the plant point fades from
                    // full at 65% of plantDistance to none at the release distance, and needs
                    // stance of at least 0.6.
                    float allow = 1f - Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(plantDistance * .65f, releaseDistance, flatDrift));
                    float stanceWeight = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(.6f, .9f, stance));
                    target = Vector3.Lerp(target, plantPoint, allow * stanceWeight);
                } else target = plantPoint;
            }
            // A new plant needs a firm stance above 0.8. It is stored in the surface's local
            // space, so moving surfaces carry the paw along.
            if (!leg.planted && stance > .8f && (!motor.HybridLocomotion || !leg.releasedUntilSwing)) {
                leg.surface = hit.collider.transform; leg.surfaceMotion = motion;
                leg.localPlant = leg.surface.InverseTransformPoint(target);
                leg.plantedYaw = transform.eulerAngles.y; leg.planted = true;
            }
            Vector3 origin = leg.paw.position;
            // The paw can be moved at most maxPawCorrection from where animation put it. The
            // offset is smoothed at rate 30.
            Vector3 offset = Vector3.ClampMagnitude(target - origin, maxPawCorrection);
            leg.correction = Vector3.Lerp(leg.correction, offset, 1f - Mathf.Exp(-30f * dt));
            Vector3 desired = origin + leg.correction * pawIK * groundedWeight;
            if (terrainAdaptation) {
                // Height of the sloped surface plane, through the hit point, at the desired x and
                // z, plus sole support. Swinging paws are only kept above it, while planted paws
                // are snapped onto it.
                float plantedHeight = hit.point.y + soleSupport - (hit.normal.x * (desired.x - hit.point.x) +
                    hit.normal.z * (desired.z - hit.point.z)) / normalY;
                desired.y = Mathf.Lerp(Mathf.Max(desired.y, plantedHeight), plantedHeight, stance);
            }
            Quaternion upperStart = leg.upper.localRotation, midStart = leg.middle.localRotation, lowerStart = leg.lower.localRotation;
            // Cyclic joint solve from the lowest joint upward, at most 16 passes. It stops once
            // the paw is within 0.5 mm of the target.
            for (int iteration = 0; iteration < 16 && (leg.paw.position - desired).sqrMagnitude > 2.5e-7f; iteration++) {
                AimJoint(leg.lower, leg.paw, desired, lowerStart, 48f);
                AimJoint(leg.middle, leg.paw, desired, midStart, 38f);
                AimJoint(leg.upper, leg.paw, desired, upperStart, 22f);
            }
            // Turning the parent joints also turned the paw, so its chosen world rotation is
            // applied again.
            leg.paw.rotation = pawRotation;
        }

        /// <summary>
        /// Returns the height along the vertical at which the paw joint keeps every sole point
        /// soleMargin above the surface. Each point's signed distance along the normal is measured
        /// from the paw joint. A lowest point 3 cm below the joint, with margin 0.002 on flat
        /// ground, gives 0.032. Dividing by the normal's y turns that into a vertical height on
        /// slopes.
        /// </summary>
        private float SoleSupportHeight(Leg leg, Vector3 normal, float fallback) {
            if (leg.soleSupports == null || leg.soleSupports.Length == 0) return fallback;
            float lowest = float.PositiveInfinity;
            foreach (var support in leg.soleSupports) {
                if (support.bone == null || support.localPoints == null) continue;
                Matrix4x4 bone = support.bone.localToWorldMatrix;
                foreach (var local in support.localPoints) lowest = Mathf.Min(lowest, Vector3.Dot(normal, bone.MultiplyPoint3x4(local) - leg.paw.position));
            }
            // If no usable points were found, the caller's fallback height is returned.
            return float.IsPositiveInfinity(lowest) ? fallback : Mathf.Max(0f, soleMargin - lowest) / Mathf.Max(.55f, normal.y);
        }

        private bool ProbePaw(Vector3 position, out RaycastHit nearest) {
            // The ray starts 32 cm above the point and reaches 38 cm below it. The rig's own
            // colliders and triggers are skipped.
            int count = Physics.RaycastNonAlloc(position + Vector3.up * .32f, Vector3.down, hits, .7f,
                motor.GroundLayers, QueryTriggerInteraction.Ignore);
            nearest = default;
            float best = float.MaxValue;
            for (int i = 0; i < count; i++) {
                var hit = hits[i];
                if (hit.collider.transform.IsChildOf(transform)) continue;
                // The ground geometry component may adjust a hit or reject it.
                if (groundGeometry != null && !groundGeometry.TryResolveContact(ref hit)) continue;
                if (hit.normal.y < .55f || hit.distance >= best) continue;
                nearest = hit; best = nearest.distance;
            }
            return best < float.MaxValue;
        }

        /// <summary>
        /// One step of the cyclic solve: rotates the joint so the tip points at the target. The
        /// result is then held within limit degrees of the joint's pre-solve local rotation.
        /// </summary>
        private static void AimJoint(Transform joint, Transform tip, Vector3 target, Quaternion authored, float limit) {
            Vector3 from = tip.position - joint.position, to = target - joint.position;
            if (from.sqrMagnitude < 1e-6f || to.sqrMagnitude < 1e-6f) return;
            joint.rotation = Quaternion.FromToRotation(from, to) * joint.rotation;
            joint.localRotation = Quaternion.RotateTowards(authored, joint.localRotation, limit);
        }

        private void ApplyGaze(float dt, float crouch) {
            if (lookReference == null) return;
            Vector3 local = transform.InverseTransformDirection(lookReference.forward);
            // Yaw is skipped when the look direction is almost vertical and capped at ±32°. Pitch
            // is capped at ±14° and skipped when |y| is 0.85 or more.
            float yaw = local.x * local.x + local.z * local.z < .05f ? 0f : Mathf.Clamp(Mathf.Atan2(local.x, local.z) * Mathf.Rad2Deg, -32f, 32f);
            float gazePitchTarget = Mathf.Abs(local.y) < .85f ? Mathf.Clamp(-Mathf.Asin(local.y) * Mathf.Rad2Deg, -14f, 14f) : 0f;
            // While moving or anticipating a turn, the head looks toward the turn, 28° at full
            // anticipation, and stops following the look reference.
            yaw = Mathf.Lerp(yaw, anticipation * 28f, Mathf.Clamp01(motor.Speed + Mathf.Abs(anticipation)));
            // Airborne, gaze has 30% of its grounded weight. Crouching adds up to 8° of downward
            // pitch.
            float weight = gazeWeight * (motor.IsGrounded ? 1f : .3f);
            gazeYaw = Mathf.Lerp(gazeYaw, yaw * weight, 1f - Mathf.Exp(-9f * dt));
            gazePitch = Mathf.Lerp(gazePitch, gazePitchTarget * weight + crouch * 8f, 1f - Mathf.Exp(-7f * dt));
            head.rotation = Quaternion.AngleAxis(gazeYaw, transform.up) * Quaternion.AngleAxis(gazePitch, transform.right) * head.rotation;
        }

        private void ApplyTail(float dt, float squeeze) {
            if (tail == null) return;
            float wallBias = HasTraversal ? traversal.WallBias : 0f;
            // The tail swings away from the turn. At a turn rate of 100°/s and tailResponse 9 the
            // target is −4.5, plus 10 times the wall bias.
            tailLag = Mathf.Lerp(tailLag, Mathf.Clamp(-motor.TurnRate / 200f, -1f, 1f) * tailResponse + wallBias * 10f, 1f - Mathf.Exp(-5f * dt));
            for (int i = 0; i < tail.Length; i++) {
                if (tail[i] == null) continue;
                // A travelling wave along the tail, 0.65 rad out of phase per segment, flattened
                // fully at full squeeze. Later segments get a larger share, 0.3 + 0.12 × index.
                float wave = Mathf.Sin(Time.time * 2.1f - i * .65f) * 1.2f * (1f - squeeze);
                tail[i].rotation = Quaternion.AngleAxis((tailLag + wave) * (.3f + i * .12f), transform.up) * tail[i].rotation;
            }
        }

        private void KeepTailAboveGround() {
            if (tail == null) return;
            for (int i = 0; i + 1 < tail.Length; i++) {
                // Each segment's parent is lifted so the next segment sits at least 9 cm above
                // ground. The lift is capped at 35° per segment.
                if (tail[i] == null || tail[i + 1] == null || !ProbePaw(tail[i + 1].position, out var hit)) continue;
                Vector3 point = hit.point;
                var motion = hit.collider.GetComponentInParent<RaccoonSurfaceMotion>();
                if (motion != null && motion.TryGetTreadContact(point, out var treadPoint)) point = treadPoint;
                float rise = point.y + .09f - tail[i + 1].position.y;
                if (rise <= 0f) continue;
                Vector3 segment = tail[i + 1].position - tail[i].position;
                Quaternion lift = Quaternion.FromToRotation(segment, segment + Vector3.up * rise);
                tail[i].rotation = Quaternion.RotateTowards(Quaternion.identity, lift, 35f) * tail[i].rotation;
            }
        }

        private void ClearPlants() {
            if (legs == null) return;
            foreach (var leg in legs) if (leg != null) { leg.planted = false; leg.releasedUntilSwing = false; leg.surface = null; leg.surfaceMotion = null; leg.correction = Vector3.zero; }
        }

        /// <summary>
        /// Disabling the component restores the saved pose, so no procedural offset is left on the
        /// bones.
        /// </summary>
        private void OnDisable() { RestorePose(); ClearPlants(); }
    }
}
