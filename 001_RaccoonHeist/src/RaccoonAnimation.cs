/*
 * Drives a Unity Animator from a RaccoonMotor's state each frame, swapping between the starting
 * controller and an optional hybrid controller whenever the motor's hybrid flag changes. Update
 * takes one of two paths: grounded hybrid frames outside jump states go through
 * UpdateHybridLocomotion, which Plays Locomotion, Idle or Hybrid Pivot at phases read from the
 * motor, and every other frame goes through UpdateLocomotion, which damps Speed and StrideRate and
 * can begin a stop on RaccoonStopTransition. Update then writes the shared airborne, landing and
 * jump parameters, and UpdateIdleVariation may switch to a different idle. The moving flag and
 * hybridState persist between frames and are read and written by both paths.
 */
using UnityEngine;

namespace RaccoonHeist
{
    /// <summary>
    /// Order -50 runs this Update before scripts left at the default order of 0.
    /// </summary>
    [DefaultExecutionOrder(-50)]
    [DisallowMultipleComponent]
    public sealed class RaccoonAnimation : MonoBehaviour
    {
        [SerializeField] private RaccoonMotor motor;
        [SerializeField] private Animator animator;
        /// <summary>
        /// Optional; when null, disabled or airborne, the stride scale is treated as 1.
        /// </summary>
        [SerializeField] private RaccoonTraversal traversal;
        /// <summary>
        /// Optional; every use checks for null, and all but the pose blend when leaving a hybrid
        /// pivot also require it to be active and enabled.
        /// </summary>
        [SerializeField] private RaccoonStopTransition stopTransition;
        [Tooltip("Optional hybrid controller. Classic retains the original controller and playback path.")]
        [SerializeField] private RuntimeAnimatorController hybridController;
        /// <summary>
        /// Damp time for the Speed parameter; while speed is falling, 0.45 times this is used, so
        /// 0.085 becomes about 0.038 and slowing settles faster than speeding up.
        /// </summary>
        [SerializeField, Min(0.01f)] private float speedDamping = 0.085f;
        /// <summary>
        /// Seconds speed must stay below the moving threshold before moving clears in the classic
        /// path.
        /// </summary>
        [SerializeField, Min(0)] private float idleDelay = 0.12f;
        [Header("Airborne arc")]
        [Tooltip("Vertical speed at the full ascending or descending pose. Blends through a level pose at the apex.")]
        [SerializeField, Min(1)] private float airbornePoseSpeed = 5f;
        [SerializeField, Range(0.01f, 0.2f)] private float airbornePoseDamping = 0.06f;
        [Header("Idle variety")]
        [SerializeField] private bool idleVariations = true;
        [Tooltip("Seconds before changing a looping idle. The ear-scratch idle plays once, then changes immediately.")]
        [SerializeField] private Vector2 idleVariationDelay = new Vector2(4f, 8f);

        /// <summary>
        /// State hashes are compared with shortNameHash, and the rest are parameter hashes for the
        /// Set calls.
        /// </summary>
        private static readonly int HybridPivot = Animator.StringToHash("Hybrid Pivot");
        private static readonly int TakeoffState = Animator.StringToHash("Takeoff");
        private static readonly int RiseState = Animator.StringToHash("Rise");
        private static readonly int FallState = Animator.StringToHash("Fall");
        private static readonly int LandState = Animator.StringToHash("Land");
        private static readonly int MotionVariant = Animator.StringToHash("MotionVariant");
        private static readonly int AirborneBlend = Animator.StringToHash("AirborneBlend");
        private static readonly int AirbornePoseTime = Animator.StringToHash("AirbornePoseTime");
        private static readonly int LocomotionState = Animator.StringToHash("Locomotion");
        private static readonly int IdleState = Animator.StringToHash("Idle");
        private static readonly int EarScratchState = Animator.StringToHash("Idle Variation 1");
        /// <summary>
        /// Same string as IdleState but compared with tagHash, so any state tagged Idle passes,
        /// including the variations.
        /// </summary>
        private static readonly int IdleTag = Animator.StringToHash("Idle");
        private static readonly int IdleVariation = Animator.StringToHash("IdleVariation");
        private static readonly int Speed = Animator.StringToHash("Speed");
        private static readonly int Turn = Animator.StringToHash("Turn");
        private static readonly int Moving = Animator.StringToHash("Moving");
        private static readonly int Turning = Animator.StringToHash("Turning");
        private static readonly int TurnPlayback = Animator.StringToHash("TurnPlayback");
        private static readonly int Grounded = Animator.StringToHash("Grounded");
        private static readonly int VerticalSpeed = Animator.StringToHash("VerticalSpeed");
        private static readonly int Jump = Animator.StringToHash("Jump");
        private static readonly int Landing = Animator.StringToHash("Landing");
        private static readonly int StrideRate = Animator.StringToHash("StrideRate");
        private static readonly int Preparing = Animator.StringToHash("Preparing");
        private static readonly int JumpPose = Animator.StringToHash("JumpPose");
        private static readonly int LandRate = Animator.StringToHash("LandRate");
        private static readonly int LandingApproach = Animator.StringToHash("LandingApproach");
        private static readonly int JumpTravel = Animator.StringToHash("JumpTravel");

        /// <summary>
        /// Captured in Awake so the original controller can be restored when hybrid mode turns off.
        /// </summary>
        private RuntimeAnimatorController classicController;
        private bool usingHybrid;
        /// <summary>
        /// Last state this component Played in hybrid mode: 0, Locomotion, Idle or Hybrid Pivot.
        /// Zero forces the next hybrid frame to Play its target.
        /// </summary>
        private int hybridState;
        private int previousMotion;
        /// <summary>
        /// Gait phase actually fed to the Locomotion clip, in 0 to 1; it equals the motor phase
        /// plus gaitOffset, wrapped.
        /// </summary>
        private float renderedGait;
        private float gaitOffset;
        private float previousGaitSample;
        /// <summary>
        /// Cleared after a controller swap and on every non-hybrid-managed frame so the next hybrid
        /// frame resynchronizes to the motor phase.
        /// </summary>
        private bool hasGaitSample;
        private bool moving;
        private float stoppedTime;
        private bool waitingForIdleVariation;
        private float idleVariationTimer;
        private float airbornePoseTime;

        private void Awake()
        {
            // Both references and a controller are required; without them the component disables
            // itself instead of failing each frame.
            if (motor == null || animator == null || animator.runtimeAnimatorController == null)
            {
                Debug.LogError("RaccoonAnimation requires the motor and locomotion Animator.", this);
                enabled = false;
                return;
            }

            // Pose-driven movement must never stack with authored root motion.
            animator.applyRootMotion = false;
            classicController = animator.runtimeAnimatorController;

            // Ground motion can stop between frames; culling would freeze shortNameHash,
            // graph-controlled velocity, and therefore position on a far camera pass.
            animator.cullingMode = AnimatorCullingMode.AlwaysAnimate;
        }

        private void Update()
        {
            // Skips frames with no elapsed time, such as when time scale is zero, so no timer,
            // parameter or trigger is written.
            if (Time.deltaTime <= 0f)
            {
                return;
            }

            // Swapping controllers resets the layer, so hybridState and the gait sample are
            // cleared to make the next hybrid frame Play its target fresh.
            if (motor.HybridLocomotion != usingHybrid)
            {
                usingHybrid = motor.HybridLocomotion;
                if (usingHybrid && hybridController == null)
                {
                    Debug.LogError("Hybrid locomotion needs its baked animator controller.", this);
                    enabled = false;
                    return;
                }

                animator.runtimeAnimatorController = usingHybrid ? hybridController : classicController;
                hybridState = 0;
                hasGaitSample = false;
            }

            // In classic mode, turning in place means grounded, with input, below 0.3 speed and
            // turning faster than 15°/s. Hybrid mode replaces this with the pivot motion.
            bool turning = motor.IsGrounded && motor.HasMoveInput &&
                           motor.Speed < 0.3f && Mathf.Abs(motor.TurnRate) > 15f;
            // While any jump state is current or being entered, the hybrid path is held off even
            // on the ground, so Land can finish.
            bool jumpLocked = usingHybrid &&
                              (IsJumpState(animator.GetCurrentAnimatorStateInfo(0).shortNameHash) ||
                               (animator.IsInTransition(0) &&
                                IsJumpState(animator.GetNextAnimatorStateInfo(0).shortNameHash)));
            bool hybridManaged = usingHybrid && motor.IsGrounded &&
                                 !motor.PreparingJump && !motor.JumpAnticipatedThisFrame && !jumpLocked;
            if (hybridManaged)
            {
                turning = motor.Motion == RaccoonMotor.MotionMode.Pivot;
                UpdateHybridLocomotion();
            }
            else
            {
                // Since hybridState only holds 0, Locomotion, Idle or Hybrid Pivot, this fires
                // when leaving the hybrid path from a pivot; the pose is blended and the layer
                // restarted at the motor's gait phase.
                if (usingHybrid && hybridState != 0 && hybridState != LocomotionState && hybridState != IdleState)
                {
                    stopTransition?.BlendPose(0.065f);
                    animator.Play(motor.Speed > 0.1f ? LocomotionState : IdleState, 0, motor.GaitPhase);
                }

                hybridState = 0;
                hasGaitSample = false;
                UpdateLocomotion(Time.deltaTime, turning);
            }
            // Moving is forced false while turning so locomotion does not compete with the turn
            // states.
            animator.SetBool(Moving, moving && !turning);
            animator.SetBool(Turning, turning);
            // Turn gets only the direction, ±1, and keeps its last value whenever not turning.
            if (turning) animator.SetFloat(Turn, Mathf.Sign(motor.TurnRate));

            // The clip shares the turn architecture's measured 108°/s hip speed.
            animator.SetFloat(TurnPlayback, Mathf.Clamp(Mathf.Abs(motor.TurnRate) / 108f, 0.15f, 2.8f));
            animator.SetFloat(VerticalSpeed, motor.VerticalSpeed);
            // Resets on the ground and on the jump frame, then advances 2.4 per second; after 0.5
            // s airborne it is 1.2, which Repeat wraps to 0.2.
            if (motor.JumpedThisFrame || motor.IsGrounded)
                airbornePoseTime = 0f;
            else
                airbornePoseTime += Time.deltaTime * 2.4f;

            float arcBlend = motor.IsGrounded
                ? 0f
                : Mathf.Clamp(motor.VerticalSpeed / airbornePoseSpeed, -1f, 1f);
            // On the jump frame the blend is set without damping so the arc starts at the takeoff
            // value instead of easing up from 0.
            if (motor.JumpedThisFrame)
                animator.SetFloat(AirborneBlend, arcBlend);
            else
                animator.SetFloat(AirborneBlend, arcBlend, airbornePoseDamping, Time.deltaTime);
            animator.SetFloat(AirbornePoseTime, Mathf.Repeat(airbornePoseTime, 1f));
            animator.SetBool(Grounded, motor.IsGrounded);
            // Landing speed 4 gives 0.5; 8 or more gives 1.
            animator.SetFloat(Landing, Mathf.Clamp01(motor.LandingSpeed / 8f));
            animator.SetBool(Preparing, motor.PreparingJump);
            animator.SetFloat(JumpPose, motor.JumpPose);
            // LandRate is 2.4 at landing speeds up to 5 and 1.5 from 11 up; 8 gives 1.95.
            animator.SetFloat(LandRate, Mathf.Lerp(2.4f, 1.5f, Mathf.InverseLerp(5f, 11f, motor.LandingSpeed)));
            animator.SetFloat(LandingApproach, motor.LandingApproach, 0.06f, Time.deltaTime);
            animator.SetFloat(JumpTravel, motor.JumpTravel);

            // Runs after locomotion so it sees this frame's moving and turning.
            UpdateIdleVariation(Time.deltaTime, turning);
            if (motor.JumpAnticipatedThisFrame)
            {
                // The owning simulation frame can render twice. Restarting the
                // preparation segment overwrites its crouch rotations, while the
                // persistent composite weight already preserves all jump angles.
                animator.ResetTrigger(Jump);
                animator.SetTrigger(Jump);
            }
        }

        /// <summary>
        /// True for any of the four jump states named in the controller.
        /// </summary>
        private static bool IsJumpState(int state) =>
            state == TakeoffState || state == RiseState || state == FallState || state == LandState;

        /// <summary>
        /// Classic locomotion, also used by hybrid frames that are airborne, preparing a jump or in
        /// jump states. Sets moving with hysteresis and idleDelay, may start or release a stop,
        /// then writes damped Speed and StrideRate.
        /// </summary>
        private void UpdateLocomotion(float dt, bool turning)
        {
            AnimatorStateInfo state = animator.GetCurrentAnimatorStateInfo(0);
            // A transition into Locomotion counts, so a stop can begin while the run is still
            // blending in.
            bool locomotionState = state.shortNameHash == LocomotionState ||
                                   (animator.IsInTransition(0) &&
                                    animator.GetNextAnimatorStateInfo(0).shortNameHash == LocomotionState);
            bool wasMoving = moving;

            // The small hysteresis prevents slow movement from flashing between idle and locomotion pivots.
            if (motor.Speed > (moving ? 0.055f : 0.1f))
            {
                // Starting needs speed above 0.1 but staying needs only above 0.055; 0.08 keeps a
                // moving raccoon moving yet won't start a stopped one.
                moving = true;
                stoppedTime = 0f;
            }
            else
            {
                stoppedTime += dt;
                // With idleDelay 0.12, speed must stay low for 0.12 s of accumulated frames before
                // moving clears.
                if (stoppedTime >= idleDelay) moving = false;
            }

            bool grounded = motor.IsGrounded;
            bool launching = motor.PreparingJump || motor.JumpAnticipatedThisFrame;
            bool stableRun = locomotionState && grounded && !turning && !launching;
            bool releasingInput = !motor.HasMoveInput || motor.Speed < 0.055f;
            if (stopTransition != null && stopTransition.isActiveAndEnabled)
            {
                // A stop begins only on a clean run that is losing input, with stop history
                // recorded. The current damped Speed is handed over, Idle is restarted at 0, and
                // stoppedTime is set to idleDelay so moving stays false until speed exceeds 0.1
                // again.
                if (wasMoving && stableRun && releasingInput &&
                    !stopTransition.IsStopping && stopTransition.HasHistory)
                {
                    stopTransition.BeginStop(animator.GetFloat(Speed));
                    animator.Play(IdleState, 0, 0f);
                    moving = false;
                    stoppedTime = idleDelay;
                }
                else if (stopTransition.IsStopping)
                {
                    // Renewed input, a turn, leaving the ground or a jump cancels the stop;
                    // otherwise moving is held false.
                    if ((motor.HasMoveInput && motor.Speed > 0.1f) || turning ||
                        !motor.IsGrounded || motor.PreparingJump || motor.JumpAnticipatedThisFrame)
                        stopTransition.Release();
                    else
                        moving = false;
                }
            }

            float damping = motor.Speed < animator.GetFloat(Speed) ? speedDamping * 0.45f : speedDamping;
            // Traversal's stride scale applies only on the ground; it is floored at 0.5 below.
            float strideScale = traversal != null && traversal.isActiveAndEnabled && motor.IsGrounded
                ? traversal.StrideScale
                : 1f;
            animator.SetFloat(Speed, motor.Speed, damping, dt);
            // Speed 0.7 with scale 1 gives 0.5; a scale of 0.25 is floored to 0.5, giving 1. Speed
            // 0 still gives 0.04, and 2 or more clamps to 1.
            animator.SetFloat(StrideRate, Mathf.Clamp(motor.Speed / 1.4f, 0.04f, 1f) /
                                          Mathf.Max(0.5f, strideScale));
        }

        /// <summary>
        /// Hybrid grounded path: keeps a continuous rendered gait, may start an authored stop,
        /// picks a target state and Plays it at a phase from the motor.
        /// </summary>
        private void UpdateHybridLocomotion()
        {
            int motion = motor.Motion;
            float gait = motor.GaitPhase;
            if (!hasGaitSample)
            {
                // Never blend from a stale state. Start the clip at the simulated foot phase.
                renderedGait = gait;
                gaitOffset = 0f;
                hasGaitSample = true;
            }
            else
            {
                // Shortest signed phase step wrapped into -0.5 to 0.5; previous 0.95 to 0.05 gives
                // +0.1.
                float forwardSample =
                    Mathf.DeltaAngle(previousGaitSample * 360f, gait * 360f) / 360f;
                bool startedWalking = motion == RaccoonMotor.MotionMode.Start && previousMotion != motion;
                // On a new start clip, a backward step, or a jump larger than 0.2 or twice the
                // expected step, the offset is rebased so the rendered phase holds: rendered 0.4
                // and motor 0.9 give offset 0.5, and rendered stays 0.4.
                if (startedWalking || forwardSample < -0.01f ||
                    forwardSample > Mathf.Max(0.2f, motor.GaitRate * Time.deltaTime * 2f))
                    gaitOffset = Mathf.Repeat(renderedGait - gait, 1f);

                renderedGait = Mathf.Repeat(gait + gaitOffset, 1f);
            }

            previousGaitSample = gait;
            previousMotion = motion;
            bool turning = motion == RaccoonMotor.MotionMode.Pivot;
            bool stopClip = motion == RaccoonMotor.MotionMode.Stop;
            bool activeStop =
                stopTransition != null && stopTransition.isActiveAndEnabled && stopTransition.IsStopping;
            // A new pivot or movement input always wins over timing for an older stop pose.
            if (activeStop && (turning || (!stopClip && motor.HasMoveInput && motor.Speed > 0.055f)))
            {
                stopTransition.Release();
                activeStop = false;
            }

            bool motionFinished = stopClip && motor.MotionPhase >= 0.5f &&
                                  motor.MotionRemainingTravel <= 0.1f;
            // Nearly stopped outside a start clip; this alone sends the target to Idle even when
            // no stop transition exists.
            bool decelerating = motor.Speed < 0.025f && motion != RaccoonMotor.MotionMode.Start;
            // An authored stop starts only from Locomotion, and only once a stop clip has passed
            // half its motion with at most 0.1 travel left, or speed has fallen below 0.025
            // outside a start clip.
            if (!activeStop && !turning && (motionFinished || decelerating) && hybridState == LocomotionState)
            {
                // Without a usable stop transition activeStop stays false, so a finished stop clip
                // that is not yet decelerating keeps Locomotion.
                if (stopTransition != null &&
                    stopTransition.isActiveAndEnabled && stopTransition.HasHistory)
                {
                    // A stop clip finishes over its remaining motion time; for example, a duration of
                    // 0.4 at phase 0.6 gives 0.16. Other cases use 0.14. The result is always
                    // clamped to 0.1–0.22 seconds.
                    float finishTime = stopClip ? motor.MotionDuration * (1f - motor.MotionPhase) : 0.14f;
                    stopTransition.BeginAuthoredStop(Mathf.Clamp(finishTime, 0.1f, 0.22f), motor.MotionRemainingTravel);
                    activeStop = true;
                }
            }

            // Pivot takes priority, then an active stop or deceleration selects Idle; otherwise
            // Locomotion.
            int target = turning ? HybridPivot :
                activeStop || decelerating ? IdleState : LocomotionState;
            moving = target != IdleState && target != HybridPivot;

            // Let settle begin from the directed motion's current body velocity.
            float damping = motor.Speed < animator.GetFloat(Speed) ? speedDamping * 0.45f : speedDamping;
            animator.SetFloat(Speed, motor.Speed, damping, Time.deltaTime);
            // Hybrid playback time comes from the Play calls below, so StrideRate is zeroed.
            animator.SetFloat(StrideRate, 0f);
            animator.SetFloat(MotionVariant, motor.MotionVariant);
            // On a state change the pose is blended, unless an authored stop is already doing
            // that, and the new state starts at its phase.
            if (target != hybridState)
            {
                if (stopTransition != null && stopTransition.isActiveAndEnabled && !activeStop)
                    stopTransition.BlendPose(target == LocomotionState ? 0.12f : 0.14f);

                animator.Play(target, 0, target == LocomotionState ? renderedGait :
                    target == HybridPivot ? motor.MotionPhase : 0f);
                hybridState = target;
            }

            // Locomotion and Pivot are re-Played every frame so their normalized time follows the
            // motor exactly; Idle runs on its own.
            if (target != IdleState)
                animator.Play(target, 0, target == LocomotionState ? renderedGait :
                    Mathf.Clamp01(motor.MotionPhase));
        }

        /// <summary>
        /// Chooses among three idles: the plain idle, the ear scratch and a third Idle-tagged
        /// state. Looping idles change after a random delay, the scratch as soon as it ends.
        /// </summary>
        private void UpdateIdleVariation(float dt, bool turning)
        {
            // A one-shot Int parameter is safe here: writing it every frame
            // would immediately force back into whichever idle is active.
            animator.SetInteger(IdleVariation, -1);

            AnimatorStateInfo state = animator.GetCurrentAnimatorStateInfo(0);
            bool variationPlaying = state.shortNameHash == EarScratchState;
            // A playing scratch stays eligible with input or with variations off, so it can finish
            // before returning to another idle.
            bool eligible = (idleVariations || variationPlaying) && motor.IsGrounded &&
                            (!motor.HasMoveInput || variationPlaying);
            eligible &= !moving && !turning && !motor.PreparingJump && !motor.JumpAnticipatedThisFrame &&
                        !animator.IsInTransition(0) && state.tagHash == IdleTag;
            if (!eligible)
            {
                waitingForIdleVariation = false;
                return;
            }

            // Once the scratch reaches normalized time 1, control falls through to pick the next
            // idle.
            if (variationPlaying)
            {
                waitingForIdleVariation = false;
                // Return directly to looping idle when the scratch has finished.
                if (state.normalizedTime < 1f) return;
            }
            else
            {
                if (!waitingForIdleVariation)
                {
                    // With the default (4, 8) the wait is 4 to 8 s; (0.5, 0.2) becomes exactly 1
                    // s.
                    float shortest = Mathf.Max(1f, idleVariationDelay.x);
                    idleVariationTimer = Random.Range(shortest, Mathf.Max(shortest, idleVariationDelay.y));
                    waitingForIdleVariation = true;
                }

                idleVariationTimer -= dt;
                if (idleVariationTimer > 0f) return;
            }

            // Index 0 is Idle, 1 the scratch, 2 any other Idle-tagged state; adding 1 or 2 modulo
            // 3 always picks a different one, so 1 plus 2 gives 0.
            int currentVariation = state.shortNameHash == IdleState ? 0 : variationPlaying ? 1 : 2;
            int variation = (currentVariation + Random.Range(1, 3)) % 3;
            // Written for this frame only; the next call resets it to -1 at the top.
            animator.SetInteger(IdleVariation, variation);
            waitingForIdleVariation = false;
        }
    }
}
