/*
 * Plans an assisted jump and replays it deterministically. TryPlan probes ahead for a walkable
 * static landing with room and level support, then hands start and end points to BuildArc.
 * BuildArc tries apex heights until a sampled arc is clear, and writes only a passing arc into
 * AssistStart, AssistEnd, AssistLift and AssistDuration. Position evaluates that stored arc at a
 * given time. BuildArc sweeps with the same function, so the checked path and the flown path
 * match.
 */
using Photon.Deterministic;

namespace Quantum {
    /// <summary>Plans assisted jump arcs onto nearby static platforms and evaluates positions along them.</summary>
    public static class HeistJumpAssist {
        /// <summary>
        /// Horizontal position eases from start to end with smoothstep, while height follows its
        /// own ballistic curve, Y = start.Y + lift·t − gravity·t²/2, which overwrites the lerp's Y.
        /// AssistDuration is a divisor here, so the motor must already hold a planned arc.
        /// </summary>
        public static FPVector3 Position(in HeistRaccoon motor, FP time, FP gravity) {
            time = FPMath.Clamp(time, FP._0, motor.AssistDuration);
            FPVector3 position = FPVector3.Lerp(motor.AssistStart, motor.AssistEnd, HeistMath.Smooth(time / motor.AssistDuration));
            position.Y = motor.AssistStart.Y + motor.AssistLift * time - gravity * time * time / FP._2;
            return position;
        }

        public static unsafe bool TryPlan(KCCContext context, HeistRaccoon* motor, FPVector3 direction, FP gravity) {
            FPVector3 origin = context.KCC->Data.BasePosition;
            // Stick input whose squared length is under 0.5 plans nothing.
            if (direction.SqrMagnitude < HeistMath.F(500)) return false;
            // Probe distances and support offsets are in metres along the direction, whatever the stick's length.
            direction = direction.Normalized;
            // Counts arc sweeps across every candidate and take-off point in this call; when it
            // reaches zero the whole search stops with false.
            int arcBudget = 8;

            // Search nearer distances first, and straight ahead before the two side angles.
            for (int distanceInMm = 450; distanceInMm <= 2300; distanceInMm += 160) {
                for (int angleIndex = 0; angleIndex < 3; angleIndex++) {
                    FP yaw = angleIndex == 0 ? 0 : angleIndex == 1 ? -10 : 10;
                    FPVector3 candidate = FPQuaternion.Euler(FP._0, yaw, FP._0) * direction;
                    FPVector3 projected = origin + candidate * HeistMath.F(distanceInMm) + FPVector3.Up * HeistMath.F(1700);
                    // The ray starts 1.7 m above the probe point and reaches 1.9 m down, so it
                    // finds surfaces from 1.7 m above to 0.2 m below the origin's height. Hits
                    // with normal Y below 0.788, and hits that are not static, are skipped.
                    if (!HeistQueries.Cast(context, projected, FP._0, FPVector3.Down, HeistMath.F(1900), out var hit, out _) || hit.Normal.Y < HeistMath.F(788) || !hit.IsStatic) continue;

                    FP rise = hit.Point.Y - origin.Y;
                    // Only ledges 0.25–1.4 m above the origin with support all around count, which
                    // is tighter than BuildArc's own 1.43 m rise limit.
                    if (rise < HeistMath.F(250) || rise > HeistMath.F(1400) ||
                        !Supported(context, hit, candidate)) continue;

                    // The landing sits 0.03 m above the surface and must fit a body of the
                    // controller's height.
                    FPVector3 directEnd = hit.Point + FPVector3.Up * HeistMath.F(30);
                    if (!HeistQueries.Occupy(context, directEnd, context.KCC->Data.Height)) continue;
                    if (BuildArc(context, motor, origin, directEnd, gravity, ref arcBudget)) return true;
                    // If the direct arc used up the last of the budget, the search ends before any
                    // take-off retry.
                    if (arcBudget == 0) return false;

                    // When the direct arc fails, take-off points are retried at fixed offsets behind the origin.
                    for (int offsetMm = 100; offsetMm <= 300; offsetMm += 100) {
                        FPVector3 takeOff = origin - candidate * HeistMath.F(offsetMm);
                        // A take-off needs walkable, supported ground within 0.1 m of the origin's
                        // height; the ray spans 0.25 m above to 0.2 m below the shifted point.
                        if (!HeistQueries.Cast(context, takeOff + FPVector3.Up * HeistMath.F(250), FP._0, FPVector3.Down,
                            HeistMath.F(450), out var takeOffHit, out _) || FPMath.Abs(takeOffHit.Point.Y - origin.Y) > HeistMath.F(100) ||
                            takeOffHit.Normal.Y < HeistMath.F(788) || !Supported(context, takeOffHit, candidate)) continue;
                        takeOff.Y = takeOffHit.Point.Y + HeistMath.F(20);
                        // The body must fit at the raised take-off and reach it along a clear
                        // segment from the origin before an arc to the same landing is tried.
                        if (HeistQueries.Occupy(context, takeOff, context.KCC->Data.Height) &&
                            HeistQueries.ClearSegment(context, origin, takeOff) &&
                            BuildArc(context, motor, takeOff, directEnd, gravity, ref arcBudget)) return true;
                        if (arcBudget == 0) return false;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Runs without a shared budget: four sweeps match the four apex heights, so none is cut
        /// off.
        /// </summary>
        public static unsafe bool BuildArc(KCCContext context, HeistRaccoon* motor, FPVector3 start, FPVector3 end, FP gravity) {
            int budget = 4;
            return BuildArc(context, motor, start, end, gravity, ref budget);
        }

        // Tries up to four apex heights above the rise; an arc must stay within the horizontal drift limit
        // and pass the swept path check.
        private static unsafe bool BuildArc(KCCContext context, HeistRaccoon* motor, FPVector3 start, FPVector3 end, FP gravity, ref int arcBudget) {
            FP rise = end.Y - start.Y;
            // Landings below the start, more than 1.43 m above it, or over 2.3 m away horizontally
            // are refused.
            if (rise < 0 || rise > HeistMath.F(1430) ||
                (end - start).XZ.Magnitude > HeistMath.F(2300)) return false;

            for (int hop = 0; hop < 4; hop++) {
                // The apex heights are rise + 0.3, 0.48, 0.66 and 0.84 m, stopping past 1.9 m. For
                // example, with gravity 10 and rise 1, an apex of 1.3 gives lift √26 ≈ 5.10 and
                // duration 0.51 + √0.06 ≈ 0.755 s.
                FP apex = rise + HeistMath.F(300 + hop * 180);
                if (apex > HeistMath.F(1900)) break;

                FP lift = FPMath.Sqrt(2 * gravity * apex);
                // Lift reaches the apex at time lift/gravity, and the second term is the fall from
                // the apex down to the landing height, so Position ends at end.Y.
                FP duration = lift / gravity + FPMath.Sqrt(2 * (apex - rise) / gravity);
                // Smoothstep's peak slope is 1.5, so this tests the peak horizontal speed. An arc
                // over 5.5 moves on to a higher, slower apex without spending budget.
                if (HeistMath.F(1500) * (end - start).XZ.Magnitude / duration > HeistMath.F(5500)) continue;
                if (arcBudget == 0) return false;
                arcBudget -= 1;

                // Sweeping a copy leaves the motor untouched when every apex fails.
                HeistRaccoon candidate = *motor;
                candidate.AssistStart = start;
                candidate.AssistEnd = end;
                candidate.AssistLift = lift;
                candidate.AssistDuration = duration;

                // The swept check samples the same trajectory that Position produces.
                FPVector3 previous = start;
                bool connected = true;
                // Twenty chords sample t = T/20 through T, and the last sample lands on end.
                for (int step = 1; step <= 20; step++) {
                    FPVector3 next = Position(in candidate, duration * step / 20, gravity);
                    if (!HeistQueries.ClearSegment(context, previous, next)) { connected = false; break; }
                    previous = next;
                }
                if (!connected) continue;
                motor->AssistStart = start;
                motor->AssistEnd = end;
                motor->AssistLift = lift;
                motor->AssistDuration = duration;
                return true;
            }
            return false;
        }

        private static unsafe bool Supported(KCCContext context, Physics3D.Hit3D center, FPVector3 forward) {
            // Four probes around the hit, one KCC radius plus a margin away, must find walkable ground at a similar height.
            FPVector3 right = FPVector3.Cross(FPVector3.Up, forward);
            FP inset = context.KCC->Data.Radius + HeistMath.F(70);
            for (int probe = 0; probe < 4; probe++) {
                // Probes 0 and 1 go forward and back, and probes 2 and 3 go right and left; each
                // ray spans 0.15 m above to 0.15 m below the hit.
                FPVector3 offset = (probe < 2 ? forward : right) * inset * (probe % 2 == 0 ? FP._1 : -FP._1);
                if (!HeistQueries.Cast(context, center.Point + offset + FPVector3.Up * HeistMath.F(150), FP._0, FPVector3.Down, HeistMath.F(300), out var hit, out _) ||
                    hit.Normal.Y < HeistMath.F(788) ||
                    FPMath.Abs(hit.Point.Y - center.Point.Y) > HeistMath.F(120)) return false;
            }
            return true;
        }
    }
}
