/*
 * Smooths pose changes on an ordered list of bones by keeping the last displayed pose and its
 * velocities. When a stop, release or blend begins, it fades the difference to the new animated
 * pose with a cubic curve whose starting rate equals that recorded velocity. Update puts back the
 * raw animated pose that LateUpdate saved before adding corrections, so each frame's offsets are
 * added to fresh animation. During a stop, four paw chains are steered toward raycast ground
 * contacts, stored in the hit surface's local space, through angle-limited joint aims. History is
 * sampled at the end of LateUpdate, or on the pose cadence's PoseApplied event when hybrid
 * locomotion is on.
 */
using UnityEngine;

namespace RaccoonHeist
{
    [DisallowMultipleComponent]
    [DefaultExecutionOrder(200)]
    public sealed class RaccoonStopTransition : MonoBehaviour
    {
        [SerializeField] private RaccoonMotor motor;
        [SerializeField] private Animator animator;
        /// <summary>
        /// Every per-bone array below is indexed in parallel with this list, so the order must stay
        /// the same from frame to frame.
        /// </summary>
        [SerializeField] private Transform[] bones;
        [SerializeField] private Paw[] paws;
        [SerializeField] private RaccoonGroundGeometry groundGeometry;
        [Header("Stop response"), SerializeField, Range(.1f,.4f)] private float walkStopTime = .18f;
        [SerializeField, Range(.1f,.4f)] private float runStopTime = .26f;
        [SerializeField, Range(.02f,.2f)] private float releaseTime = .08f;
        [SerializeField, Range(.05f,.3f)] private float maximumPawReach = .18f;

        /// <summary>
        /// Shared buffer for Ground; if a cast fills all 16 slots, Ground reports no ground instead
        /// of choosing from a partial list.
        /// </summary>
        private readonly RaycastHit[] hits = new RaycastHit[16];
        /// <summary>
        /// Last displayed local pose per bone, written by CaptureHistory after corrections and paw
        /// aims have been applied.
        /// </summary>
        private Vector3[] previousPositions;
        private Vector3[] positionVelocity;
        /// <summary>
        /// Offsets and rates frozen when a blend starts, then faded by LateUpdate until elapsed
        /// reaches duration.
        /// </summary>
        private Vector3[] positionOffset;
        private Vector3[] offsetVelocity;
        /// <summary>
        /// Animator output saved before corrections, so RestorePose can undo the additive changes.
        /// </summary>
        private Vector3[] rawPositions;
        private Quaternion[] previousRotations;
        private Quaternion[] rawRotations;
        private Vector3[] angularVelocity;
        private Vector3[] rotationOffset;
        private Vector3[] rotationVelocity;
        private float elapsed;
        private float duration;
        private float contactWeight;
        private bool pending;
        private bool stopping;
        private bool hasRawPose;
        /// <summary>
        /// Capped at 2; the first sample has no earlier pose, so it records zero velocity.
        /// </summary>
        private int historyFrames;
        private Vector3 lastRootPosition;
        private RaccoonPoseCadence poseCadence;
        private float historyElapsed;
        private bool authoredStop;
        private Vector3 authoredStopDisplacement;
        private static readonly int IdleTag = Animator.StringToHash("Idle");

        [System.Serializable]
        public sealed class Paw
        {
            public Transform upper;
            public Transform middle;
            public Transform lower;
            public Transform tip;
            [Min(0)] public float soleHeight = .02f;
            /// <summary>
            /// Tip position from the last displayed pose, updated on every applied pose, and used
            /// as the swing start.
            /// </summary>
            [System.NonSerialized] public Vector3 previousWorld;
            /// <summary>
            /// Tip position at the last history sample, used only to derive previousVelocity.
            /// </summary>
            [System.NonSerialized] public Vector3 previousSampleWorld;
            [System.NonSerialized] public Vector3 previousVelocity;
            [System.NonSerialized] public Vector3 start;
            [System.NonSerialized] public Vector3 velocity;
            [System.NonSerialized] public Vector3 localTarget;
            [System.NonSerialized] public Transform surface;
            [System.NonSerialized] public bool planted;
            [System.NonSerialized] public bool active;
            [System.NonSerialized] public float lift;
        }

        /// <summary>
        /// Two samples are required so the velocities seeded into a blend come from a real
        /// difference rather than the zero of the first sample.
        /// </summary>
        public bool HasHistory => historyFrames >= 2;
        public bool IsStopping => stopping;

        private void Awake()
        {
            if (motor == null || animator == null || bones == null || bones.Length == 0 ||
                paws == null || paws.Length != 4)
            {
                Debug.LogError("RaccoonStopTransition needs its motor, Animator, ordered bones and four paw chains.", this);
                // Disabling here means LateUpdate never touches unassigned references; no per-bone
                // arrays are allocated.
                enabled = false;
                return;
            }
            foreach (var bone in bones)
                if (bone == null) { Debug.LogError("RaccoonStopTransition has a missing bone.", this); enabled = false; return; }
            foreach (var paw in paws)
                if (paw == null || paw.upper == null || paw.middle == null || paw.lower == null || paw.tip == null)
                { Debug.LogError("RaccoonStopTransition has an incomplete paw chain.", this); enabled = false; return; }

            int count = bones.Length;
            previousPositions = new Vector3[count]; positionVelocity = new Vector3[count];
            positionOffset = new Vector3[count]; offsetVelocity = new Vector3[count];
            rawPositions = new Vector3[count];
            previousRotations = new Quaternion[count]; rawRotations = new Quaternion[count];
            angularVelocity = new Vector3[count];
            rotationOffset = new Vector3[count]; rotationVelocity = new Vector3[count];
            lastRootPosition = transform.position;
            poseCadence = GetComponent<RaccoonRig>()?.PoseCadence;
        }

        private void OnEnable()
        {
            if (poseCadence != null) poseCadence.PoseApplied += CaptureDisplayedPose;
        }

        public void BeginStop(float speed)
        {
            if (!HasHistory) return;
            authoredStop = false;
            // Duration scales with speed: at 2.8, InverseLerp gives .5, so duration = .18 + .5 ×
            // (.26 − .18) = .22 s; speeds at or below 1.4 use walkStopTime, and speeds at or above
            // 4.2 use runStopTime.
            duration = Mathf.Lerp(walkStopTime, runStopTime,
                Mathf.InverseLerp(1.4f, 4.2f, speed));
            elapsed = 0; pending = stopping = true; contactWeight = 1;
        }

        /// <summary>
        /// Begins the deceleration from final authored body-stop motion.
        /// Once gameplay velocity reaches zero, that clip remains the exact
        /// destination pose; the paw contacts provide all settling.
        /// </summary>
        public void BeginAuthoredStop(float seconds, float remainingTravel)
        {
            if (!HasHistory) return;
            authoredStop = true;
            // The contact projection lies along the current planar heading; a zero velocity
            // normalizes to zero, so the paws project to where they are now.
            authoredStopDisplacement = motor.PlanarVelocity.normalized *
                                       Mathf.Max(0, remainingTravel);
            duration = seconds;
            elapsed = 0;
            pending = stopping = true;
            contactWeight = 1;
        }

        public void Release()
        {
            if (!stopping) return;
            stopping = false;
            duration = releaseTime;
            elapsed = 0;
            // Offsets are only re-seeded when valid history exists; otherwise the new, shorter
            // duration has nothing fresh to fade.
            pending = HasHistory;
        }

        public void BlendPose(float seconds)
        {
            stopping = false;
            contactWeight = 0;
            duration = seconds;
            elapsed = 0;
            pending = HasHistory;
        }

        /// <summary>
        /// Because LateUpdate adds corrections with +=, a bone the animation does not rewrite would
        /// otherwise carry last frame's correction into the next raw capture.
        /// </summary>
        private void Update() => RestorePose();

        private void RestorePose()
        {
            if (!hasRawPose) return;
            for (int i = 0; i < bones.Length; i++)
            {
                bones[i].localPosition = rawPositions[i];
                bones[i].localRotation = rawRotations[i];
            }
            hasRawPose = false;
        }

        private void LateUpdate()
        {
            float dt = Time.deltaTime;
            if (dt <= 0 || previousPositions == null) return;
            // A root jump of more than one unit in a single frame counts as a teleport. It cancels
            // the blend and contacts and clears history, so no offset spans the jump.
            if ((transform.position - lastRootPosition).sqrMagnitude > 1f)
            {
                pending = stopping = false;
                contactWeight = 0;
                elapsed = duration;
                historyFrames = 0;
            }
            lastRootPosition = transform.position;

            for (int i = 0; i < bones.Length; i++)
            {
                rawPositions[i] = bones[i].localPosition;
                rawRotations[i] = bones[i].localRotation;
            }
            hasRawPose = true;

            if (pending)
            {
                for (int i = 0; i < bones.Length; i++)
                {
                    // At blend = 1 the raw pose plus this offset equals the previously displayed
                    // pose, so the first corrected frame continues without a pop.
                    positionOffset[i] = previousPositions[i] - rawPositions[i];
                    offsetVelocity[i] = Vector3.ClampMagnitude(positionVelocity[i], 1.5f);
                    rotationOffset[i] = RotationVector(previousRotations[i] *
                                                       Quaternion.Inverse(rawRotations[i]));
                    rotationVelocity[i] = Vector3.ClampMagnitude(angularVelocity[i], 8);
                }
                // Contacts are only captured for a stop; Release and BlendPose keep the existing
                // targets.
                if (stopping) CaptureContacts();
                pending = false;
            }

            if (elapsed < duration)
            {
                float x = Mathf.Clamp01(elapsed / duration);
                // Falls smoothly from 1 at x = 0 to 0 at x = 1 with zero slope at both ends; at x
                // = .5 it is .5.
                float blend = ((2 * x - 3) * x * x) + 1;
                // x(1 − x)² × duration is zero at both ends and rises at exactly 1 per second at
                // the start, so the offset first moves at the recorded velocity. At x = .5 and
                // duration .22 it is .0275.
                float velocityInfluence = (((x - 2) * x) + 1) * x * duration;
                for (int i = 0; i < bones.Length; i++)
                {
                    bones[i].localPosition += positionOffset[i] * blend +
                                              offsetVelocity[i] * velocityInfluence;
                    Vector3 correction = rotationOffset[i] * blend +
                                         rotationVelocity[i] * velocityInfluence;
                    // The correction is premultiplied onto the animated local rotation, matching
                    // how rotationOffset was measured as previous × inverse(raw).
                    bones[i].localRotation = FromRotationVector(correction) *
                                             bones[i].localRotation;
                }
            }

            // Contacts stay at full weight only while stopping on still ground with no input (or
            // during an authored Stop), with no jump being prepared, and with the Idle-tagged
            // state playing.
            bool firmlyPlanted = stopping && motor.IsGrounded &&
                (!motor.HasMoveInput || (authoredStop && motor.Motion == RaccoonMotor.MotionMode.Stop)) &&
                !motor.PreparingJump &&
                motor.SurfaceVelocity.sqrMagnitude < .001f &&
                animator.GetCurrentAnimatorStateInfo(0).tagHash == IdleTag;
            // With releaseTime .08 and dt .016, the weight falls by .2 per frame, reaching zero in
            // five frames.
            if (!firmlyPlanted)
                contactWeight = Mathf.MoveTowards(contactWeight, 0,
                    dt / Mathf.Max(.01f, releaseTime));
            // progress reaches 1 when the blend ends, which is when the swing toward a projected
            // contact is complete. Release restarts the blend, not the swing: released paws hold
            // their targets while they fade.
            if (contactWeight > 0)
                ApplyContacts(stopping ? Mathf.Clamp01(elapsed / Mathf.Max(.01f, duration)) : 1);
            elapsed += dt;
            // In hybrid mode with an active cadence, history comes from CaptureDisplayedPose
            // instead, so the velocity divisor spans the real time between sampled poses.
            if (!motor.HybridLocomotion || poseCadence == null || !poseCadence.isActiveAndEnabled)
                CaptureHistory(dt);
        }

        private void CaptureDisplayedPose()
        {
            if (!motor.HybridLocomotion || previousPositions == null || Time.deltaTime <= 0)
                return;
            // Time builds up over frames with no sample, so each velocity is divided by the whole
            // gap between poses, with a floor of .001 s.
            historyElapsed += Time.deltaTime;
            if (poseCadence.SampledThisFrame)
            {
                CaptureHistory(Mathf.Max(.001f, historyElapsed));
                historyElapsed = 0;
            }
            foreach (var paw in paws) paw.previousWorld = paw.tip.position;
        }

        private void CaptureHistory(float dt)
        {
            for (int i = 0; i < bones.Length; i++)
            {
                Transform bone = bones[i];
                Vector3 position = bone.localPosition;
                Quaternion rotation = bone.localRotation;
                // Velocities are taken over dt in the bone's local space and are zero until a
                // previous sample exists.
                positionVelocity[i] = historyFrames > 0
                    ? (position - previousPositions[i]) / dt : Vector3.zero;
                angularVelocity[i] = historyFrames > 0
                    ? RotationVector(rotation * Quaternion.Inverse(previousRotations[i])) / dt
                    : Vector3.zero;
                previousPositions[i] = position;
                previousRotations[i] = rotation;
            }
            foreach (var paw in paws)
            {
                paw.previousVelocity = historyFrames > 0
                    ? (paw.tip.position - paw.previousSampleWorld) / dt : Vector3.zero;
                paw.previousWorld = paw.previousSampleWorld = paw.tip.position;
            }
            // previousSampleWorld advances only here, so paw velocity uses the same sample spacing
            // as the bones.
            historyFrames = Mathf.Min(2, historyFrames + 1);
        }

        private void CaptureContacts()
        {
            foreach (var paw in paws)
            {
                // Surface-repeat animation supplies the paw velocity itself;
                // root travel must not add a second velocity to the mesh layer.
                if (motor.SurfaceVelocity.sqrMagnitude > .001f)
                {
                    paw.active = false;
                    continue;
                }
                // The swing starts from where the tip was last displayed and carries its sampled
                // velocity, capped at 3.
                paw.start = paw.previousWorld;
                paw.velocity = Vector3.ClampMagnitude(paw.previousVelocity, 3);
                Vector3 projected = paw.tip.position +
                                    (authoredStop ? authoredStopDisplacement : motor.StoppingDisplacement);
                // A paw stays where it is when ground is found under it, its sole is within .035
                // of that ground, and the projected stop point lies horizontally within
                // maximumPawReach.
                bool alreadyPlanted = Ground(paw.start, out var currentGround) &&
                                      paw.start.y - currentGround.point.y - paw.soleHeight < .035f &&
                                      Vector3.ProjectOnPlane(projected - paw.start, Vector3.up).magnitude <
                                      maximumPawReach;
                Vector3 contact = alreadyPlanted ? paw.start : projected;
                paw.active = Ground(contact, out var hit);
                if (!paw.active) continue;

                // The sole height lifts the target above the hit. Storing the target in the
                // collider's local space makes it follow a support that moves or turns.
                contact.y = hit.point.y + paw.soleHeight;
                paw.surface = hit.collider.transform;
                paw.localTarget = paw.surface.InverseTransformPoint(contact);
                paw.planted = alreadyPlanted;
                // A .025 arc is only added to a swinging paw that starts within .035 of its target
                // height; higher paws already clear the ground.
                paw.lift = !alreadyPlanted && paw.start.y - contact.y < .035f ? .025f : 0;
            }
        }

        private void ApplyContacts(float progress)
        {
            foreach (var paw in paws)
            {
                if (!paw.active || paw.surface == null) continue;
                Vector3 target = paw.surface.TransformPoint(paw.localTarget);
                // Once the swing is over, a tip more than .065 above its target has been lifted by
                // the animation, so the contact is dropped rather than pulled down.
                if (progress >= 1 && paw.tip.position.y - target.y > .065f)
                {
                    paw.active = false;
                    continue;
                }
                if (!paw.planted && progress < 1)
                {
                    float x = progress;
                    float blend = ((2 * x - 3) * x * x) + 1;
                    // The same cubic as the bone blend moves the target from start to contact
                    // while matching the paw's initial velocity, then the sine adds lift that
                    // peaks at x = .5.
                    target = paw.start * blend + target * (1 - blend) +
                             paw.velocity * ((((x - 2) * x) + 1) * x * duration);
                    target.y = Mathf.Max(target.y,
                        paw.surface.TransformPoint(paw.localTarget).y) +
                               Mathf.Sin(x * Mathf.PI) * paw.lift;
                }
                // Each frame the tip moves at most maximumPawReach, scaled by contactWeight, so a
                // fading contact returns toward the animated tip.
                target = paw.tip.position +
                         Vector3.ClampMagnitude(target - paw.tip.position, maximumPawReach) * contactWeight;
                // Animated rotations are captured before the passes, so each joint's limit is
                // measured from the animation and not from earlier passes.
                Quaternion u = paw.upper.localRotation, m = paw.middle.localRotation;
                Quaternion l = paw.lower.localRotation, f = paw.tip.rotation;
                // Six passes from the lower joint up to the upper one let the joints share the
                // reach, with the tightest limit at the upper joint.
                for (int pass = 0; pass < 6; pass++)
                {
                    Aim(paw.lower, paw.tip, target, l, 50f);
                    Aim(paw.middle, paw.tip, target, m, 40f);
                    Aim(paw.upper, paw.tip, target, u, 25f);
                }
                // Restores the tip's animated world rotation so the foot keeps its orientation
                // after its parents turn.
                paw.tip.rotation = f;
            }
        }

        private bool Ground(Vector3 position, out RaycastHit result)
        {
            // Casts from .2 above the point down 1 unit, so ground up to .8 below the point is
            // found.
            int count = Physics.RaycastNonAlloc(position + Vector3.up * .2f, Vector3.down,
                hits, 1, motor.GroundLayers, QueryTriggerInteraction.Ignore);
            result = default;
            float closest = float.PositiveInfinity;
            if (count == hits.Length) return false;
            for (int i = 0; i < count; i++)
            {
                var hit = hits[i];
                if (hit.collider.transform.IsChildOf(transform)) continue;
                if (groundGeometry != null && !groundGeometry.TryResolveContact(ref hit)) continue;
                // Surfaces whose normal y is below .7 are skipped as too steep, and of the
                // remaining hits the closest one is chosen.
                if (hit.normal.y < .7f || hit.distance >= closest) continue;
                result = hit; closest = hit.distance;
            }
            return closest < float.PositiveInfinity;
        }

        private static void Aim(Transform joint, Transform tip, Vector3 target,
                                Quaternion authored, float limit)
        {
            Vector3 current = tip.position - joint.position;
            Vector3 wanted = target - joint.position;
            if (current.sqrMagnitude < 1e-6f || wanted.sqrMagnitude < 1e-6f) return;
            // Turns the joint so the tip points at the target, then pulls the local rotation back
            // to within limit degrees of the animated rotation.
            joint.rotation = Quaternion.FromToRotation(current, wanted) * joint.rotation;
            joint.localRotation = Quaternion.RotateTowards(authored, joint.localRotation, limit);
        }

        private static Vector3 RotationVector(Quaternion q)
        {
            // Flipping to w ≥ 0 picks the shorter arc, so the vector's length is at most π.
            if (q.w < 0) q = new Quaternion(-q.x, -q.y, -q.z, -q.w);
            q.ToAngleAxis(out float angle, out Vector3 axis);
            // Tiny angles or a non-finite axis give zero, keeping NaN out of the offsets.
            return angle < .001f || !float.IsFinite(axis.x) ? Vector3.zero : axis * (angle * Mathf.Deg2Rad);
        }

        private static Quaternion FromRotationVector(Vector3 v)
        {
            // Inverse of RotationVector; near-zero vectors become identity rather than normalizing
            // a zero length.
            return v.sqrMagnitude < 1e-6f ? Quaternion.identity :
                Quaternion.AngleAxis(v.magnitude * Mathf.Rad2Deg, v.normalized);
        }

        private void OnDisable()
        {
            if (poseCadence != null) poseCadence.PoseApplied -= CaptureDisplayedPose;
            RestorePose();
            pending = stopping = false;
            contactWeight = 0;
            historyFrames = 0;
            historyElapsed = 0;
            // Setting elapsed to duration stops any running blend, so re-enabling starts from the
            // plain animation.
            elapsed = duration;
        }
    }
}
