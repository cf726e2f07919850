/*
 * Fixed-point helpers shared by the heist code: integer thousandths to FP, clamped approaches,
 * smoothstep, angle wrapping, yaw from vectors and a damped follow. All of them use FP so that
 * every peer computes the same result.
 */
using Photon.Deterministic;

namespace Quantum {
    public static class HeistMath {
        /// <summary>
        /// For example, F(1500) is 1.5 and F(-30) is −0.03.
        /// </summary>
        public static FP F(int thousandths) => thousandths / (FP)1000;

        /// <summary>Deterministic straight-line approach toward `target`; never overshoots.</summary>
        public static FP Move(FP value, FP target, FP step) => value + FPMath.Clamp(target - value, -step, step);

        public static FPVector3 Move(FPVector3 value, FPVector3 target, FP step) {
            FPVector3 delta = target - value;
            FP magnitude = delta.Magnitude;
            // Within one step the exact target is returned, and the zero check keeps step /
            // magnitude from dividing by zero.
            return magnitude <= step || magnitude == FP._0 ? target : value + delta * (step / magnitude);
        }

        /// <summary>
        /// Equal bounds return 0 instead of dividing by zero.
        /// </summary>
        public static FP Inverse(FP a, FP b, FP v) => a == b ? FP._0 : FPMath.Clamp01((v - a) / (b - a));

        public static FP Smooth(FP v) {
            v = FPMath.Clamp01(v);
            // This is 3v² − 2v³, flat at 0 and 1 and steepest at 0.5, where its slope is 1.5.
            return v * v * (3 - 2 * v);
        }

        public static FP DeltaAngle(FP a, FP b) {
            // Wraps the difference into [−180, 180]; for a = 10 and b = 350 it gives 340, then
            // −20.
            FP angle = (b - a) % 360;
            if (angle > 180) angle -= 360;
            if (angle < -180) angle += 360;
            return angle;
        }

        /// <summary>
        /// Measures the angle from +Z toward +X, so +Z is 0 and +X is 90.
        /// </summary>
        public static FP Yaw(FPVector3 v) => FPMath.Atan2(v.X, v.Z) * FP.Rad2Deg;

        /// <summary>Forward direction for a yaw in degrees.</summary>
        public static FPVector3 Forward(FP yaw) => FPQuaternion.Euler(FP._0, yaw, FP._0) * FPVector3.Forward;

        /// <summary>Critically damped smoothing toward a target with a maximum speed clamp and an overshoot guard.</summary>
        public static FP Damp(FP current, FP target, ref FP velocity, FP smooth, FP speed, FP dt) {
            smooth = FPMath.Max(F(1), smooth);
            FP omega = 2 / smooth;
            FP x = omega * dt;
            // A polynomial approximation of e^−x.
            FP factor = 1 / (1 + x + F(480) * x * x + F(235) * x * x * x);
            // The remaining distance is clamped to speed·smooth, which limits how far the target
            // can pull in one call.
            FP change = FPMath.Clamp(current - target, -speed * smooth, speed * smooth);
            FP desired = target;
            target = current - change;
            FP temporary = (velocity + omega * change) * dt;
            velocity = (velocity - omega * temporary) * factor;
            FP result = target + (change + temporary) * factor;
            if (desired - current > FP._0 == result > desired) {
                // Never overshoot the target.
                result = desired; velocity = FP._0;
            }
            return result;
        }
    }
}
