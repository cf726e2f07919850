namespace Quantum
{
    using Photon.Deterministic;

    public unsafe partial class HeistMotor
    {
        /// <summary>
        /// Reads the player's input, steers, runs the jump (buffer, coyote time, preparation,
        /// launch, assisted arc) and hands the KCC this tick's velocity and LookYaw.
        /// </summary>
        public void BeforeMove(KCCContext context, KCCProcessorInfo info)
        {
            var frame = context.Frame;
            var motor = frame.Unsafe.GetPointer<HeistRaccoon>(context.Entity);
            ref var data = ref context.KCC->Data;
            var dt = frame.DeltaTime;
            var now = frame.Number * dt;
            // A seated raccoon goes where its vehicle takes it; its own input moves nothing.
            if (motor->Vehicle.IsValid)
            {
                context.KCC->SetKinematicVelocity(FPVector3.Zero);
                return;
            }

            var input = *frame.GetPlayerInput(motor->Player);
            if (motor->Caught)
            {
                // A caught raccoon ignores its input and stops where it is; it can still fall.
                input = default;
                if (motor->Assisting) CancelAssist(motor, ref data);
                motor->Velocity = FPVector3.Zero;
                motor->Preparing = motor->HasPlan = false;
                motor->JumpRequested = -1000;
            }

            motor->Recovery = FPMath.Max(FP._0, motor->Recovery - dt);
            UpdateSurface(context, motor);
            var grounded = data.IsGrounded;
            if (grounded) motor->LastGrounded = now;
            if (input.Jump.WasPressed) motor->JumpRequested = now;

            var magnitude = FPMath.Clamp01(input.Move.Magnitude);
            motor->Moving = magnitude > HeistMath.F(50);
            var direction = magnitude > HeistMath.F(10) ? input.Move.XOY.Normalized : FPVector3.Zero;
            var clearance = HeistTraversal.Sample(context, motor, ref direction);
            motor->Direction = direction;
            motor->Sneaking = input.Sneak.IsDown && grounded;

            var loot = HeistInteractions.CarriedDefinition(frame, *motor);
            var targetSpeed = magnitude * (motor->Sneaking ? SneakSpeed
                : input.Sprint.IsDown ? SprintSpeed * (loot != null ? loot.SprintMultiplier : FP._1)
                : WalkSpeed * (loot != null ? loot.WalkMultiplier : FP._1));
            // Crouching eases the cap from sprint speed down to 0.65 m/s, and steps cap it at
            // 1.6 m/s.
            if (motor->Crouch > HeistMath.F(50)) targetSpeed = FPMath.Min(targetSpeed, FPMath.Lerp(SprintSpeed, HeistMath.F(650), motor->Crouch));
            if (motor->StepHeight > HeistMath.F(25)) targetSpeed = FPMath.Min(targetSpeed, HeistMath.F(1600));
            // Braking must still stop the body within the clearance ahead: v = sqrt(2 a d).
            if (grounded) targetSpeed = FPMath.Min(targetSpeed, FPMath.Sqrt(2 * Braking * clearance));
            // Landing recovery holds the target at 65% from 0.2 s remaining, easing back to full.
            if (motor->Recovery > 0) targetSpeed *= FPMath.Lerp(FP._1, HeistMath.F(650), FPMath.Clamp01(motor->Recovery / HeistMath.F(200)));
            if (motor->Preparing && motor->HasPlan) targetSpeed = 0;

            var clips = Clips(frame);
            if (!motor->Assisting &&
                (clips == null || !HeistLocomotion.Steer(clips, this, motor, ref data, direction, targetSpeed, clearance, dt)))
                Steer(motor, ref data, direction, magnitude, targetSpeed, dt);

            if (!motor->Preparing && !motor->Assisting &&
                now - motor->JumpRequested <= JumpBuffer && now - motor->LastGrounded <= CoyoteTime)
            {
                // Only a grounded jump plans an assist; without input it looks straight ahead.
                motor->HasPlan = grounded && EnableJumpAssist && HeistJumpAssist.TryPlan(context, motor,
                    motor->Moving ? direction : HeistMath.Forward(data.LookYaw), Gravity);
                if (motor->HasPlan || JumpClear(context, motor))
                {
                    var speed = motor->Velocity.XZ.Magnitude;
                    var sprinting = speed > HeistMath.F(2400);
                    var walking = !sprinting && speed > HeistMath.F(200);
                    motor->JumpHeight = sprinting ? SprintJumpHeight : walking ? WalkingJumpHeight : StandingJumpHeight;
                    motor->JumpBoost = sprinting ? SprintJumpBoost : walking ? WalkingJumpBoost : 0;
                    // 0..1: an assisted span of 0.2-1.8 m, or a plain jump at 0.3-3.2 m/s.
                    motor->JumpTravel = motor->HasPlan
                        ? HeistMath.Inverse(HeistMath.F(200), HeistMath.F(1800), (motor->AssistEnd - motor->AssistStart).Magnitude)
                        : HeistMath.Inverse(HeistMath.F(300), HeistMath.F(3200), speed);
                    // A coyote jump launches at once. A planned one first walks to its take-off
                    // point at up to 2 m/s, so it gets 0.12 s plus distance / 2.
                    motor->PreparationDuration = !grounded ? 0
                        : motor->HasPlan ? HeistMath.F(120) + (motor->AssistStart - data.BasePosition).XZ.Magnitude / 2
                        : sprinting ? HeistMath.F(65) : walking ? HeistMath.F(90) : HeistMath.F(120);
                    motor->Preparation = 0;
                    motor->Preparing = true;
                    motor->AnticipationSequence++;
                    motor->JumpRequested = -1000;
                }
            }

            var jumped = false;
            if (motor->Preparing)
            {
                if (motor->HasPlan) motor->Velocity = Limit((motor->AssistStart - data.BasePosition).XZ.XOY / dt, 2);
                motor->Preparation += dt;
                // Losing headroom while crouching into the jump drops it.
                if (!motor->HasPlan && !JumpClear(context, motor)) motor->Preparing = false;
                else if (motor->Preparation >= motor->PreparationDuration || !grounded)
                {
                    Launch(context, motor, ref data, now);
                    jumped = true;
                }
            }

            if (motor->Assisting)
            {
                var launch = (motor->AssistEnd - motor->AssistStart).XZ.XOY.Normalized;
                // After 0.12 s, steering clearly back against the jump hands control back.
                if (motor->AssistTime > HeistMath.F(120) && magnitude > HeistMath.F(200) &&
                    FPVector3.Dot(direction, launch) < -HeistMath.F(400))
                    CancelAssist(motor, ref data);
                else
                {
                    Assist(context, motor, ref data, launch, dt);
                    return;
                }
            }

            var vertical = motor->VerticalSpeed;
            if (grounded && !jumped) motor->VerticalSpeed = vertical = 0;
            else
            {
                // Falling pulls 1.2x, and a rise with jump released after 0.08 s pulls 1.65x, so
                // a tap jumps lower. Near the apex the extra fades back to 1x.
                var scale = motor->VerticalSpeed < 0 ? HeistMath.F(1200)
                    : input.Jump.IsDown || now - motor->LastJump <= HeistMath.F(80) ? FP._1 : HeistMath.F(1650);
                scale = FPMath.Lerp(FP._1, scale, HeistMath.Smooth(FPMath.Abs(motor->VerticalSpeed) / 2));
                motor->VerticalSpeed = FPMath.Max(motor->VerticalSpeed - Gravity * scale * dt, -35);
                // Moving by the average of the old and new speeds, from the launch tick on, puts
                // the apex exactly at v² / 2g.
                vertical = (vertical + motor->VerticalSpeed) / 2;
            }

            var velocity = motor->Velocity + motor->SurfaceVelocity;
            if (grounded && !jumped)
            {
                // On the ground the walk is lifted onto the ground plane (move · n = 0). A gap
                // over 1 cm that the ground probe still counts as standing is closed, so the
                // feet rest on the ground instead of hovering; smaller gaps are left alone, or
                // pressing into a slope would creep down it. The normal's Y is floored so a
                // steep normal cannot blow either up.
                var normalY = FPMath.Max(HeistMath.F(100), data.GroundNormal.Y);
                velocity.Y -= FPVector3.Dot(motor->Velocity, data.GroundNormal) / normalY;
                var gap = FPVector3.Dot(data.BasePosition + FPVector3.Up * data.Radius - data.GroundPosition, data.GroundNormal) - data.Radius;
                if (gap > HeistMath.F(10)) velocity.Y -= gap / normalY / dt;
            }
            velocity.Y += vertical;
            context.KCC->SetKinematicVelocity(velocity);
        }

        /// <summary>
        /// Reads the outcome of the move: ends or hands back an assisted jump, stops a rise at a
        /// ceiling, records landings and ledges walked off, and advances the gait.
        /// </summary>
        public void AfterMove(KCCContext context, KCCProcessorInfo info)
        {
            var frame = context.Frame;
            var motor = frame.Unsafe.GetPointer<HeistRaccoon>(context.Entity);
            if (motor->Vehicle.IsValid) return;
            ref var data = ref context.KCC->Data;
            var dt = frame.DeltaTime;
            var now = frame.Number * dt;
            // BeforeMove stamps LastGrounded when the tick starts on the ground, and a launch
            // clears it.
            var wasGrounded = motor->LastGrounded == now;
            // Free flight always rises at least as fast as VerticalSpeed, so rising at under half
            // of it means the head hit something.
            var ceiling = motor->VerticalSpeed > 0 && data.RealVelocity.Y < motor->VerticalSpeed / 2;

            if (motor->Assisting)
            {
                if (motor->VerticalSpeed <= 0 && data.IsGrounded)
                {
                    // Touching down ends the assist; the landing is recorded below.
                    motor->Assisting = false;
                    motor->Velocity = FPVector3.Zero;
                }
                else
                {
                    // Missing the planned point by over 2.5 cm for more than 60 ms, a ceiling, or
                    // the end of the arc hands control back with the momentum actually reached.
                    var planned = HeistJumpAssist.Position(*motor, motor->AssistTime, Gravity);
                    var blocked = (data.TargetPosition - planned).SqrMagnitude > HeistMath.F(25) * HeistMath.F(25);
                    motor->AssistBlocked = blocked ? motor->AssistBlocked + dt : 0;
                    if (ceiling || motor->AssistBlocked > HeistMath.F(60) || motor->AssistTime >= motor->AssistDuration)
                    {
                        CancelAssist(motor, ref data);
                        if (ceiling) motor->VerticalSpeed = FPMath.Min(FP._0, motor->VerticalSpeed);
                    }
                }
            }
            else if (ceiling) motor->VerticalSpeed = 0;

            // Grounding is refused during an assist, while rising and for 0.16 s after a launch,
            // so a fresh jump is not caught by the floor it left.
            if (motor->Assisting || motor->VerticalSpeed > 0 || now - motor->LastJump <= HeistMath.F(160))
                data.IsGrounded = false;

            if (data.IsGrounded)
            {
                if (!wasGrounded)
                {
                    motor->LandingSequence++;
                    motor->LandingSpeed = FPMath.Max(FP._0, -motor->VerticalSpeed);
                    // Recovery grows with impact, 0.1 s at 5 m/s to 0.25 s at 11 m/s, and is
                    // never shorter than the jump's own: 0.16 s standing, 0.12 walking, 0.1
                    // sprinting.
                    var own = motor->JumpHeight == SprintJumpHeight ? HeistMath.F(100)
                        : motor->JumpHeight == WalkingJumpHeight ? HeistMath.F(120) : HeistMath.F(160);
                    motor->Recovery = FPMath.Max(own, FPMath.Lerp(HeistMath.F(100), HeistMath.F(250),
                        HeistMath.Inverse(5, 11, motor->LandingSpeed)));
                }
                motor->LastGrounded = now;
                motor->VerticalSpeed = 0;
                motor->LandingApproach = 0;
            }
            else
            {
                if (wasGrounded)
                {
                    // Walked off an edge: the air speed limit and travel come from the speed it
                    // left at.
                    var speed = motor->Velocity.Magnitude;
                    motor->AirSpeed = FPMath.Max(WalkSpeed, speed);
                    motor->JumpTravel = HeistMath.Inverse(HeistMath.F(300), HeistMath.F(3200), speed);
                }
                // An assisted arc sets its own approach. Otherwise it ramps to 1 as walkable
                // ground below, probed a little ahead, comes within 0.04 m while falling.
                if (!motor->Assisting)
                {
                    motor->LandingApproach = 0;
                    var ahead = data.TargetPosition + Limit(motor->Velocity * HeistMath.F(80), HeistMath.F(300));
                    if (motor->VerticalSpeed < 0 &&
                        HeistQueries.Cast(context, ahead + FPVector3.Up * HeistMath.F(100), 0, FPVector3.Down, HeistMath.F(1600), out var hit, out var travelled) &&
                        hit.Normal.Y >= HeistMath.F(669))
                        motor->LandingApproach = 1 - HeistMath.Inverse(HeistMath.F(40), HeistMath.F(500), travelled - HeistMath.F(100));
                }
            }

            var clips = Clips(frame);
            if (clips != null) HeistLocomotion.AfterMove(clips, motor, data, dt);
        }

        void Launch(KCCContext context, HeistRaccoon* motor, ref KCCData data, FP now)
        {
            motor->Preparing = false;
            // The assist engages only if the body reached within 8 cm of the take-off point and
            // the arc still builds from where it stands; otherwise this is a plain jump.
            motor->Assisting = motor->HasPlan && EnableJumpAssist &&
                (motor->AssistStart - data.BasePosition).XZ.SqrMagnitude < HeistMath.F(80) * HeistMath.F(80) &&
                HeistJumpAssist.BuildArc(context, motor, data.BasePosition, motor->AssistEnd, Gravity);
            motor->HasPlan = false;
            motor->AssistTime = motor->AssistBlocked = 0;
            if (motor->Assisting)
            {
                motor->VerticalSpeed = motor->AssistLift;
                motor->Velocity = FPVector3.Zero;
            }
            else
            {
                // v² = 2gh puts the apex at the jump height. Only upward support motion adds to
                // it, up to 3 m/s.
                motor->VerticalSpeed = FPMath.Sqrt(2 * Gravity * motor->JumpHeight) +
                                       FPMath.Clamp(motor->SurfaceVelocity.Y, 0, FP._3);
                if (motor->Velocity.SqrMagnitude > HeistMath.F(40))
                    motor->Velocity += HeistMath.Forward(data.LookYaw) * motor->JumpBoost;
                // The support's own motion, up to 5 m/s, is carried into the air as the raccoon's,
                // so it is not also handed over as surface velocity.
                motor->Velocity += Limit(motor->SurfaceVelocity.XZ.XOY, 5);
                motor->SurfaceVelocity = FPVector3.Zero;
            }
            motor->AirSpeed = FPMath.Max(WalkSpeed, motor->Velocity.Magnitude);
            motor->LastJump = now;
            motor->LastGrounded = -1000;
            motor->JumpSequence++;
        }

        /// <summary>
        /// One step along the planned arc: the KCC is handed the velocity that reaches the arc's
        /// next point, so collisions still apply, and AfterMove checks how far it got.
        /// </summary>
        void Assist(KCCContext context, HeistRaccoon* motor, ref KCCData data, FPVector3 launch, FP dt)
        {
            var time = FPMath.Min(motor->AssistTime + dt, motor->AssistDuration);
            var point = HeistJumpAssist.Position(*motor, time, Gravity);
            var yaw = data.LookYaw;
            motor->TurnIntent = HeistMath.DeltaAngle(yaw, HeistMath.Yaw(launch));
            data.LookYaw = HeistMath.Damp(yaw, yaw + motor->TurnIntent, ref motor->AngularVelocity, TurnSmooth, TurnSpeed, dt);
            motor->TurnRate = HeistMath.DeltaAngle(yaw, data.LookYaw) / dt;
            motor->Pivoting = false;
            motor->Braking = 0;
            motor->VerticalSpeed = motor->AssistLift - Gravity * time;
            motor->AssistTime = time;
            // Ramps from 0 to 1 over the last 0.22 s of the descent.
            motor->LandingApproach = motor->VerticalSpeed < 0
                ? 1 - FPMath.Clamp01((motor->AssistDuration - time) / HeistMath.F(220))
                : 0;
            context.KCC->SetKinematicVelocity((point - data.BasePosition) / dt);
        }

        /// <summary>The world's locomotion clips when animation-driven movement can use them, else null.</summary>
        static HeistLocomotionData Clips(Frame frame)
        {
            if (!frame.RuntimeConfig.AnimationDrivenMovement) return null;
            var clips = frame.FindAsset(frame.RuntimeConfig.HeistWorld).Locomotion;
            return clips != null && clips.IsValid ? clips : null;
        }

        static FPVector3 Limit(FPVector3 value, FP length)
            => value.SqrMagnitude > length * length ? value.Normalized * length : value;
    }
}
