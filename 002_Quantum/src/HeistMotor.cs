/*
 * Drives a raccoon character on top of the KCC. Steer turns an input direction and target speed
 * into a facing yaw and a horizontal velocity on the HeistRaccoon component. AfterMoveStep runs
 * step-up and ground-snap processors after each KCC move step, then environment handling and
 * mouth-carry constraints. Pivot, braking, turn-rate and angular-velocity values live on the
 * component, so each frame's Steer builds on what the previous frame left there. The static
 * helpers reset assisted motion, test headroom for a jump, and derive the velocity of a supporting
 * vehicle or conveyor.
 */
namespace Quantum
{
    using Photon.Deterministic;
    using UnityEngine;

    public unsafe partial class HeistMotor : KCCProcessor, IBeforeMove, IAfterMoveStep, IAfterMove
    {
        [Header("Raccoon speed (metres / second)")]
        [Tooltip("Edit outside Play Mode, then use Bake Active Co-op Level. Applies to solo and online play.")]
        public FP WalkSpeed = HeistMath.F(1400);
        /// <summary>
        /// Steer blends between WalkSpeed and SprintSpeed to pick turn rates, smoothing and
        /// braking, so these two also act as the ends of that blend range.
        /// </summary>
        public FP SprintSpeed = HeistMath.F(4200);
        public FP SneakSpeed = HeistMath.F(450);

        [Header("Acceleration (metres / second squared)")]
        [Tooltip("Cruise acceleration. Authored animation transitions still shape starts and stops.")]
        public FP Acceleration = 16;
        public FP Braking = 22;
        public FP AirAcceleration = HeistMath.F(2500);

        [Header("Turning")]
        [Tooltip("Maximum running turn speed in degrees / second.")]
        public FP TurnSpeed = 300;
        [Tooltip("Maximum walking turn speed in degrees / second.")]
        public FP WalkTurnSpeed = 220;
        [Tooltip("Turn smoothing time in seconds.")]
        public FP TurnSmooth = HeistMath.F(180);
        [Tooltip("Turn smoothing time in seconds.")]
        public FP WalkTurnSmooth = HeistMath.F(240);
        public FP LateralAcceleration = 14;
        /// <summary>
        /// Compared in degrees against the gap between facing and input yaw; above it a grounded,
        /// moving raccoon enters a pivot and stops driving forward.
        /// </summary>
        public FP PivotAngle = 115;
        public FP PivotBraking = 28;
        public FP WalkCornerBraking = 4;

        [Header("Jump height (metres)")]
        [Tooltip("Target height with jump held at horizontal speeds up to 0.2 m/s. Keep heights nonnegative. Releasing jump early or hitting a ceiling shortens the jump.")]
        public FP StandingJumpHeight = HeistMath.F(900);
        [Tooltip("Unassisted jump height at horizontal speeds above 0.2 and up to 2.4 m/s.")]
        public FP WalkingJumpHeight = HeistMath.F(820);
        [Tooltip("Unassisted jump height above 2.4 m/s. Uses actual movement speed, including carry slowdowns.")]
        public FP SprintJumpHeight = HeistMath.F(650);

        [Header("Jump response")]
        [Tooltip("Positive downward acceleration in metres / second squared. Also affects assisted ledge jumps.")]
        public FP Gravity = 16;
        [Tooltip("Seconds after leaving a ledge during which a jump press is still accepted.")]
        public FP CoyoteTime = HeistMath.F(120);
        [Tooltip("Seconds a jump press is remembered before landing.")]
        public FP JumpBuffer = HeistMath.F(140);
        [Tooltip("Extra forward speed in m/s when an unassisted walking or sprinting jump launches.")]
        public FP WalkingJumpBoost = HeistMath.F(300);
        [Tooltip("Extra forward speed in m/s when an unassisted walking or sprinting jump launches.")]
        public FP SprintJumpBoost = HeistMath.F(200);

        [Header("Traversal")]
        [Tooltip("Automatically plan jumps onto supported ledges using their own obstacle-clearing arc. Disable to use the jump heights above for every jump.")]
        public bool EnableJumpAssist = true;
        /// <summary>
        /// Invoked from AfterMoveStep only off vehicles, when barely crouched and when the KCC was
        /// grounded last step.
        /// </summary>
        public AssetRef<StepUpProcessor> Steps;
        public AssetRef<GroundSnapProcessor> Snap;

        /// <summary>
        /// Turns the facing toward the input yaw and sets the horizontal velocity along the new
        /// facing when grounded, or steers the existing velocity when airborne. TurnIntent,
        /// Pivoting, Braking, AngularVelocity and TurnRate on the motor are outputs for later
        /// frames and other readers.
        /// </summary>
        void Steer(HeistRaccoon* motor, ref KCCData data, FPVector3 direction, FP magnitude, FP targetSpeed, FP dt)
        {
            var yaw = data.LookYaw;
            // Below the F(50) input magnitude the current yaw is kept, so tiny stick noise does
            // not rotate the body.
            var desired = magnitude > HeistMath.F(50)
                ? HeistMath.Yaw(direction)
                : yaw;
            var turn = HeistMath.DeltaAngle(yaw, desired);
            motor->TurnIntent = turn;
            var mismatch = FPMath.Abs(turn);
            var speed = motor->Velocity.XZ.Magnitude;
            // Hysteresis: once pivoting, the pivot continues while the mismatch stays above 25
            // degrees; on a support vehicle the entry threshold drops to 50 instead of PivotAngle.
            motor->Pivoting = data.IsGrounded && motor->Moving &&
                              mismatch > (motor->Pivoting ? 25 : motor->SupportVehicle.IsValid ? 50 : PivotAngle);

            if (data.IsGrounded)
            {
                // fraction is HeistMath.Inverse over WalkSpeed to SprintSpeed of the larger of
                // current and target speed, and serves as the blend weight for every walk/run Lerp
                // below.
                var fraction = HeistMath.Inverse(WalkSpeed, SprintSpeed, FPMath.Max(speed, targetSpeed));
                // The second term caps yaw rate by lateral acceleration: omega = a / v in radians
                // per second. With LateralAcceleration 14 and speed 4, that is 3.5 rad/s, about
                // 200 degrees per second. The F(250) floor keeps the divisor above zero at rest.
                var maxTurn = FPMath.Min(
                    FPMath.Lerp(WalkTurnSpeed, TurnSpeed, fraction),
                    LateralAcceleration / FPMath.Max(speed, HeistMath.F(250)) * FP.Rad2Deg);
                if (motor->Pivoting && speed > HeistMath.F(350)) maxTurn = FPMath.Min(maxTurn, FP._90);
                data.LookYaw = HeistMath.Damp(yaw, yaw + turn,
                    ref motor->AngularVelocity, FPMath.Lerp(WalkTurnSmooth, TurnSmooth, fraction),
                    maxTurn, dt);
                // alignment is the cosine of the angle still left to turn, clamped to 0..1. At 60
                // degrees it is 0.5. Walking keeps half the target speed, and a full sprint
                // squares it to a quarter.
                var alignment = FPMath.Clamp01(FPMath.Cos(HeistMath.DeltaAngle(data.LookYaw, desired) * FP.Deg2Rad));
                targetSpeed *= FPMath.Lerp(alignment, alignment * alignment, fraction);
                if (motor->Pivoting) targetSpeed = 0;

                // Pivots brake hardest. Moving with more than 35 degrees of mismatch uses a softer
                // cornering brake at walk speed, and anything else uses plain Braking.
                var deceleration = motor->Pivoting
                    ? FPMath.Lerp(WalkCornerBraking * 2, PivotBraking, fraction)
                    : motor->Moving && mismatch > 35
                        ? FPMath.Lerp(WalkCornerBraking, Braking, fraction)
                        : Braking;
                // Speeding up uses Acceleration scaled from F(400) at zero target toward the full
                // value at SprintSpeed, so slow targets ramp in more gently.
                var acceleration = targetSpeed < speed
                    ? deceleration
                    : Acceleration * FPMath.Lerp(HeistMath.F(400), FP._1, FPMath.Clamp01(targetSpeed / SprintSpeed));
                var newSpeed = HeistMath.Move(speed, targetSpeed, acceleration * dt);
                // Braking reports the speed lost this step as a share of what full Braking would
                // remove in dt, with F(10) as the denominator floor.
                motor->Braking = FPMath.Clamp01((speed - newSpeed) / FPMath.Max(HeistMath.F(10), dt * Braking));
                motor->Velocity = HeistMath.Forward(data.LookYaw) * newSpeed;
            }
            else
            {
                // In the air, input pulls horizontal velocity toward the input direction at the
                // larger of WalkSpeed and AirSpeed, limited by AirAcceleration per step. Without
                // input, velocity is left as is.
                if (magnitude > HeistMath.F(50))
                    motor->Velocity = HeistMath.Move(motor->Velocity.XZ.XOY, direction *
                        FPMath.Max(WalkSpeed, motor->AirSpeed) * magnitude, AirAcceleration * dt);
                // Above the F(40) squared-speed threshold the body faces its travel direction
                // rather than the input.
                if (motor->Velocity.SqrMagnitude > HeistMath.F(40))
                    desired = HeistMath.Yaw(motor->Velocity);
                data.LookYaw = HeistMath.Damp(yaw, yaw + HeistMath.DeltaAngle(yaw, desired),
                    ref motor->AngularVelocity, TurnSmooth, TurnSpeed, dt);
                motor->Braking = 0;
            }

            // Degrees actually turned this call divided by dt.
            motor->TurnRate = HeistMath.DeltaAngle(yaw, data.LookYaw) / dt;
        }
        /// <summary>
        /// Runs after each KCC move step. Step-up and ground snap are skipped during an assisted
        /// jump and for F(160) seconds after LastJump, so they cannot pull a fresh jump back down.
        /// Environment and mouth-carry processing always run.
        /// </summary>
        public void AfterMoveStep(KCCContext context, KCCProcessorInfo info, KCCOverlapInfo overlap)
        {
            var motor = context.Frame.Unsafe.GetPointer<HeistRaccoon>(context.Entity);
            // Elapsed time is reconstructed as frame number times delta time, the same clock
            // LastJump is compared against.
            if (!motor->Assisting && context.Frame.Number * context.Frame.DeltaTime - motor->LastJump > HeistMath.F(160))
            {
                if (!motor->SupportVehicle.IsValid && motor->Crouch < HeistMath.F(50) && context.KCC->Data.WasGrounded)
                    context.Frame.FindAsset(Steps).AfterMoveStep(context, info, overlap);
                var before = context.KCC->Data.TargetPosition;
                context.Frame.FindAsset(Snap).AfterMoveStep(context, info, overlap);
                ref var data = ref context.KCC->Data;
                // Removes the horizontal part of the snap's displacement and keeps the point on
                // the ground plane. With normal n and horizontal push d, leveled = -d + (n·d /
                // n.y) up, which satisfies n·leveled = 0. The F(100) bound on n.y keeps the
                // divisor away from zero.
                if (data.IsSnappingToGround && data.GroundNormal.Y > HeistMath.F(100))
                {
                    var delta = (data.TargetPosition - before).XZ.XOY;
                    var leveled = -delta;
                    leveled.Y = FPVector3.Dot(delta, data.GroundNormal) / data.GroundNormal.Y;
                    data.TargetPosition += leveled;
                    data.GroundPosition += leveled;
                }
            }
            EnvironmentProcessor.ProcessAfterMoveStep(context, info, overlap);
            HeistInteractions.ConstrainMouthCarry(context, motor);
        }
        /// <summary>
        /// Ends an assisted move by adopting the KCC's real velocity, split into horizontal and
        /// vertical parts. AirSpeed is floored at F(1400) so air steering in Steer keeps at least
        /// that cap.
        /// </summary>
        static void CancelAssist(HeistRaccoon* motor, ref KCCData data)
        {
            motor->Assisting = false;
            motor->Velocity = data.RealVelocity.XZ.XOY;
            motor->VerticalSpeed = data.RealVelocity.Y;
            motor->AirSpeed = FPMath.Max(HeistMath.F(1400), motor->Velocity.Magnitude);
        }
        /// <summary>
        /// A jump is allowed only with crouch at or below F(150) and nothing within F(150) above
        /// the top sphere. The probe sphere is slightly thinner than the capsule radius.
        /// </summary>
        static bool JumpClear(KCCContext context, HeistRaccoon* motor)
        {
            var topCenter = context.KCC->Data.Height - context.KCC->Data.Radius;
            var origin = context.KCC->Data.BasePosition + FPVector3.Up * topCenter;
            return motor->Crouch <= HeistMath.F(150) &&
                   !HeistQueries.Cast(context, origin, context.KCC->Data.Radius * HeistMath.F(900), FPVector3.Up, HeistMath.F(150), out _, out _);
        }
        /// <summary>
        /// Clears the support state each call and rebuilds it from a downward ray, from F(200)
        /// above the feet down F(500). Being airborne or getting no hit leaves zero surface
        /// velocity and no support vehicle.
        /// </summary>
        static void UpdateSurface(KCCContext context, HeistRaccoon* motor)
        {
            var previous = motor->SupportVehicle;
            motor->SurfaceVelocity = FPVector3.Zero;
            motor->SupportVehicle = EntityRef.None;
            if (!context.KCC->Data.IsGrounded ||
                !HeistQueries.Cast(context, context.KCC->Data.BasePosition + FPVector3.Up * HeistMath.F(200),
                    0, FPVector3.Down, HeistMath.F(500), out var hit, out _)) return;
            if (!hit.IsStatic)
            {
                // A dynamic hit counts as support only when it has a HeistVehicle whose config
                // allows walking inside, plus a Transform3D.
                if (context.Frame.Unsafe.TryGetPointer<HeistVehicle>(hit.Entity, out var support) &&
                    context.Frame.FindAsset(support->Config).WalkableInterior &&
                    context.Frame.Unsafe.TryGetPointer<Transform3D>(hit.Entity, out var supportTransform))
                {
                    motor->SupportVehicle = hit.Entity;
                    // Surface velocity needs the vehicle pose from the previous call, so the first
                    // frame on a new vehicle yields zero. The feet are expressed in the old
                    // vehicle frame, and next is new-pose point minus old-pose point, divided by
                    // dt.
                    if (previous == hit.Entity)
                    {
                        var feet = context.KCC->Data.BasePosition;
                        var local = FPQuaternion.Inverse(motor->SupportRotation) * (feet - motor->SupportPosition);
                        var next = supportTransform->Position - motor->SupportPosition +
                                   supportTransform->Rotation * local - motor->SupportRotation * local;
                        motor->SurfaceVelocity = next / context.Frame.DeltaTime;
                    }
                    // The pose is stored after use so the next call can difference against it.
                    motor->SupportPosition = supportTransform->Position;
                    motor->SupportRotation = supportTransform->Rotation;
                }
            }
            else
            {
                foreach (var conveyor in context.Frame.FindAsset(context.Frame.RuntimeConfig.HeistWorld).Conveyors)
                    if (conveyor.StaticCollider == hit.StaticColliderIndex)
                    {
                        // A conveyor's horizontal velocity gets a Y component that keeps motion
                        // tangent to the hit surface. The F(100) floor on normal.Y bounds the
                        // division on steep hits.
                        var move = conveyor.Velocity.XZ.XOY;
                        move.Y = -FPVector3.Dot(move, hit.Normal) / FPMath.Max(HeistMath.F(100), hit.Normal.Y);
                        motor->SurfaceVelocity = move;
                        break;
                    }
            }
        }
    }
}
