using Photon.Deterministic;

namespace Quantum {
    /// <summary>One serialized locomotion clip.</summary>
    [System.Serializable] public sealed class HeistMotionClip {
        /// <summary>Planar travel samples spaced evenly over the clip's phase.</summary>
        public FP[] Travel = System.Array.Empty<FP>();
        public FP Duration;
        /// <summary>The speed the travel samples were authored at.</summary>
        public FP ReferenceSpeed;

        /// <summary>Piecewise-linear signed planar travel in that authored clip interval.</summary>
        public FP Sample(FP phase) {
            // Needs at least two samples; with fewer, the index arithmetic reads outside the
            // array.
            FP index = FPMath.Clamp01(phase) * (Travel.Length - 1);
            // Capping at Length - 2 keeps phase 1 on the last segment, giving a fraction of 1
            // there instead of reading past the end.
            int segment = System.Math.Min(index.AsInt, Travel.Length - 2);
            return FPMath.Lerp(Travel[segment], Travel[segment + 1], index - segment);
        }
    }

    /// <summary>Eight locomotion clips; `WalkStride` and `RunStride` are meters per full gait cycle.</summary>
    [System.Serializable] public sealed class HeistLocomotionData {
        public HeistMotionClip[] Clips = System.Array.Empty<HeistMotionClip>();
        /// <summary>Meters covered by one walk/run gait cycle.</summary>
        public FP WalkStride;
        public FP RunStride;
        /// <summary>Step height at which the stride is fully shortened.</summary>
        public FP MaximumStep;
        /// <summary>
        /// Steer indexes clips up to 7 directly, and AfterMove divides by the strides and the maximum
        /// step, so data must pass this check before use.
        /// </summary>
        public bool IsValid => Clips != null && Clips.Length == 8 && WalkStride > FP._0 && RunStride > FP._0 && MaximumStep > FP._0;
    }

    /// <summary>Start, stop, and pivot clips with braking for grounded raccoon motors.</summary>
    public static class HeistLocomotion {
        public const int Cruise = 0, Start = 1, Stop = 2, Pivot = 3;

        /// <summary>Plays start, stop, and pivot clips on the ground; returns false when ordinary steering should run instead.</summary>
        public static unsafe bool Steer(HeistLocomotionData clips, HeistMotor tuning, HeistRaccoon* state, ref KCCData data,
            FPVector3 direction, FP targetSpeed, FP clearance, FP dt) {
            // Airborne, preparing or assisting motors drop any clip and fall back to ordinary
            // steering.
            if (!data.IsGrounded || state->Preparing || state->Assisting) { state->Motion = Cruise; return false; }

            FP speed = state->Velocity.XZ.Magnitude;
            FP desiredYaw = state->Moving ? HeistMath.Yaw(direction) : data.LookYaw;
            FP turnIntent = HeistMath.DeltaAngle(data.LookYaw, desiredYaw);
            FP remainingTurn = FPMath.Abs(turnIntent);
            bool wantsTurn = state->Moving && remainingTurn > tuning.PivotAngle;
            state->TurnIntent = turnIntent;

            // Cancel an active clip when the player's intent no longer matches it.
            if (state->Motion == Start && (!state->Moving || wantsTurn || targetSpeed < HeistMath.F(50)) || state->Motion == Stop && state->Moving && !wantsTurn ||
                state->Motion == Pivot && (!state->Moving || FPMath.Abs(HeistMath.DeltaAngle(state->MotionStartYaw + state->MotionYaw, desiredYaw)) > 25))
                state->Motion = Cruise;

            if (state->Motion == Cruise) {
                // Pivots start only below 0.15 speed; faster turning requests play a stop clip
                // first.
                if (wantsTurn && speed < HeistMath.F(150)) {
                    // Clip variants follow the serialized array: 4-7 are 90/180 degrees left/right.
                    int variant = 4 + (turnIntent > 0 ? 1 : 0) + (remainingTurn > 130 ? 2 : 0);
                    Begin(state, Pivot, variant, clips.Clips[variant].Duration);
                    state->MotionYaw = turnIntent;
                    state->MotionStartYaw = data.LookYaw;
                    state->AngularVelocity = FP._0;
                }
                else if ((!state->Moving || wantsTurn) && speed > HeistMath.F(50)) {
                    // Variant 2 or 3; above 2.4 speed the second stop clip is used. Start uses 0
                    // or 1 by target speed.
                    int variant = speed > HeistMath.F(2400) ? Stop + 1 : Stop;
                    Begin(state, Stop, variant, clips.Clips[variant].Duration);
                    state->MotionSpeed = speed;
                }
                else if (state->Moving && speed < HeistMath.F(50) && targetSpeed > HeistMath.F(100) && remainingTurn < 65) {
                    int variant = targetSpeed > HeistMath.F(2400) ? 1 : 0;
                    Begin(state, Start, variant, clips.Clips[variant].Duration);
                    state->MotionSpeed = targetSpeed;
                    state->GaitPhase = FP._0;
                }
                else return false;
            }

            HeistMotionClip clip = clips.Clips[state->MotionVariant];
            // MotionDuration must be nonzero; a clip with zero Duration divides by zero here.
            FP previousPhase = state->MotionTime / state->MotionDuration;
            state->MotionTime = FPMath.Min(state->MotionTime + dt, state->MotionDuration);
            FP phase = state->MotionTime / state->MotionDuration;
            FP previousYaw = data.LookYaw;

            if (state->Motion == Pivot) {
                // Normalizing by the final sample makes the pivot land exactly on MotionYaw
                // whatever travel the clip authored; that sample must be nonzero.
                FP progress = clip.Sample(phase) / clip.Sample(FP._1);
                data.LookYaw = state->MotionStartYaw + state->MotionYaw * progress;
                state->Velocity = FPVector3.Zero;
                state->Pivoting = true;
                state->Braking = FP._0;
            } else {
                if (state->Motion == Start) {
                    state->MotionSpeed = targetSpeed;
                    // Turn toward the input direction while the start clip plays.
                    data.LookYaw = HeistMath.Damp(previousYaw, previousYaw + turnIntent, ref state->AngularVelocity,
                        tuning.WalkTurnSmooth, tuning.TurnSpeed, dt);
                }

                // Clip travel is scaled from its reference speed to the motion speed.
                FP travel = (clip.Sample(phase) - clip.Sample(previousPhase)) / dt * state->MotionSpeed / clip.ReferenceSpeed;
                // Limit the speed to what can still brake to a stop within the clearance.
                travel = FPMath.Min(travel, FPMath.Sqrt(2 * tuning.Braking * clearance));
                if (state->Motion == Start) travel = FPMath.Min(travel, targetSpeed);
                state->Velocity = HeistMath.Forward(data.LookYaw) * FPMath.Max(FP._0, travel);
                // Braking is the fraction of speed shed this step, with the divisor floored at
                // 0.01 to avoid zero.
                state->Braking = FPMath.Clamp01((speed - travel) / FPMath.Max(HeistMath.F(10), dt * tuning.Braking));
                state->Pivoting = wantsTurn;
            }

            state->TurnRate = HeistMath.DeltaAngle(previousYaw, data.LookYaw) / dt;
            if (state->MotionTime >= state->MotionDuration) {
                // Stop and pivot end dead still; a finished start keeps its velocity into cruise.
                if (state->Motion == Stop || state->Motion == Pivot) state->Velocity = FPVector3.Zero;
                state->Motion = Cruise;
            }
            return true;
        }

        private static unsafe void Begin(HeistRaccoon* state, int motion, int variant, FP duration) {
            state->Motion = motion;
            state->MotionVariant = variant;
            state->MotionTime = FP._0;
            state->MotionDuration = duration;
        }

        /// <summary>Advances the stride phase from the current planar speed.</summary>
        public static unsafe void AfterMove(HeistLocomotionData clips, HeistRaccoon* state, in KCCData data, FP dt) {
            if (!data.IsGrounded || state->Assisting || state->Preparing) { state->Motion = Cruise; return; }

            FP speed = state->Velocity.XZ.Magnitude;
            // Stride blends from walk at speed 1.4 to run at 3.6, clamped outside that range.
            FP stride = FPMath.Lerp(clips.WalkStride, clips.RunStride, HeistMath.Inverse(HeistMath.F(1400), HeistMath.F(3600), speed));
            // Narrow, crouched, or stepping poses shorten the stride.
            stride *= FPMath.Lerp(FP._1, HeistMath.F(720), FPMath.Clamp01(FPMath.Max(FPMath.Max(state->Narrowness, state->Crouch), state->StepHeight / clips.MaximumStep)));
            // Phase wraps into [0, 1); stride is always positive for valid data.
            state->GaitPhase = (state->GaitPhase + speed * dt / stride) % FP._1;

            // A start or stop clip that has stalled returns to cruise.
            if ((state->Motion == Start || state->Motion == Stop) && state->MotionTime > HeistMath.F(80) && speed < HeistMath.F(15))
                state->Motion = Cruise;
        }
    }
}
