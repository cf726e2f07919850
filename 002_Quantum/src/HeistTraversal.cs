/*
 * Senses the space around a raccoon before it moves. Sample sets the collider radius and height
 * from carried loot or from ceiling clearance, and records smoothed narrowness, wall bias, body
 * offset, step height and support normal on the motor. It may bend the input direction along a
 * wall it is about to hit. It returns how far the raccoon can continue along that direction before
 * contact, or 100 when no limit was found.
 */
namespace Quantum
{
    using Photon.Deterministic;
    using static HeistQueries;
    using static HeistMath;

    public static unsafe class HeistTraversal
    {
        public static FP Sample(KCCContext context, HeistRaccoon* motor, ref FPVector3 direction)
        {
            ref var data = ref context.KCC->Data;
            var delta = context.Frame.DeltaTime;
            // Per-frame smoothing weight for every Lerp below: about 0.2 at 60 frames per second.
            var blend = FPMath.Clamp01(12 * delta);
            var loot = HeistInteractions.CarriedDefinition(context.Frame, *motor);
            data.Radius = loot != null ? HeistInteractions.CarryRadius(loot) : context.Settings.Radius;
            var center = data.BasePosition;
            var right = FPVector3.Cross(FPVector3.Up, data.TransformDirection);
            var ahead = data.TransformDirection;
            var leftWall = F(550);
            var rightWall = F(550);
            var clearance = F(820);
            // Two probe origins, one ahead and one behind, each cast left, right and up. The
            // smallest distance of each kind is kept.
            for (var side = 0; side < 2; side++)
            {
                var origin = center + FPVector3.Up * F(300) + ahead * (side == 0 ? F(200) : -F(220));
                if (Cast(context, origin, F(55), -right, F(550), out _, out var left)) leftWall = FPMath.Min(leftWall, left);
                if (Cast(context, origin, F(55), right, F(550), out _, out var rightSide)) rightWall = FPMath.Min(rightWall, rightSide);
                // Only downward-facing hits, with normal.Y below -F(300), count as ceiling.
                if (Cast(context, origin, F(100), FPVector3.Up, F(620), out var ceiling, out _) &&
                    ceiling.Normal.Y < -F(300)) clearance = FPMath.Min(clearance, ceiling.Point.Y - center.Y - F(35));
            }
            motor->Narrowness = FPMath.Lerp(motor->Narrowness,
                1 - Inverse(F(580), F(900), leftWall + rightWall), blend);
            // Positive when the left wall is farther than the right, scaled by the F(550) probe
            // length.
            motor->WallBias = FPMath.Lerp(motor->WallBias,
                FPMath.Clamp((leftWall - rightWall) / F(550), -FP._1, FP._1), blend);
            var target = FPMath.Clamp(clearance, F(485), F(620));
            if (loot != null) target = HeistInteractions.CarryHeight(loot);
            // Height moves toward the target at F(900) per second, but carrying loot snaps it
            // straight to the carry height. Growth is applied only if Occupy finds room, while
            // shrinking is always applied.
            var height = Move(data.Height, target, delta * F(900));
            if (loot != null) height = target;
            if (height <= data.Height || Occupy(context, center, height)) data.Height = height;
            motor->Height = data.Height;
            motor->Crouch = loot != null ? 0 : Inverse(F(620), F(485), data.Height);

            FP continuation = 100;
            // A wall counts only when grounded with input, the hit is near vertical and faces
            // against the input direction. The probe length grows with real speed.
            if (data.IsGrounded && direction.SqrMagnitude > F(100) && Cast(context,
                    center + FPVector3.Up * (data.Height / 2 + F(80)), F(70), direction,
                    F(400) + data.RealSpeed * F(220), out var contactHit, out var contact) &&
                FPMath.Abs(contactHit.Normal.Y) < F(400) &&
                FPVector3.Dot(contactHit.Normal, direction) < -F(150))
            {
                var above = contactHit.Point + direction * F(80);
                above.Y = center.Y + F(240);
                // A short downward ray just past the wall checks for a walkable top no higher than
                // F(190) above the feet. If found, it is a step and no limit is applied.
                var walkable = Cast(context, above, 0, FPVector3.Down, F(270), out var upperHit, out _) &&
                    upperHit.Normal.Y >= F(669) && upperHit.Point.Y <= center.Y + F(190);
                if (!walkable)
                {
                    // Continue across a shallow corner only on a clear tangent.
                    continuation = FPMath.Max(FP._0, contact - (data.Radius - F(70)) - F(15));
                    var wallNormal = contactHit.Normal.XZ.XOY.Normalized;
                    var tangent = direction - wallNormal * FPVector3.Dot(direction, wallNormal);
                    if (continuation < F(350) && tangent.SqrMagnitude >= F(160))
                    {
                        // The weight grows as the gap closes from F(350) to F(20), bending the
                        // input toward the tangent. Dividing by the remaining head-on component
                        // turns the perpendicular gap into distance along the new direction: a
                        // component of 0.5 doubles it. A near-full bend is treated as unlimited.
                        var weight = FP._1 - Inverse(F(20), F(350), continuation);
                        direction = FPVector3.Lerp(direction, tangent.Normalized, weight).Normalized;
                        continuation /= FPMath.Max(F(20), -FPVector3.Dot(direction, wallNormal));
                        if (weight >= F(990)) continuation = 100;
                    }
                }
            }

            var step = FP._0;
            var slope = FP._0;
            var normal = FPVector3.Up;
            if (data.IsGrounded)
            {
                if (Ground(context, center + ahead * F(240), out var aheadPoint) &&
                    Ground(context, center - ahead * F(260), out var behind) &&
                    Ground(context, center - right * F(130), out var leftPoint) &&
                    Ground(context, center + right * F(130), out var rightPoint) &&
                    FPMath.Abs(aheadPoint.Y - behind.Y) < F(600))
                {
                    // Forward cross right gives an upward normal. Tilts with normal.Y below F(400)
                    // fall back to straight up, and the average ground height relative to the feet
                    // is clamped to ±F(80).
                    normal = FPVector3.Cross(aheadPoint - behind, rightPoint - leftPoint).Normalized;
                    if (normal.Y < F(400)) normal = FPVector3.Up;
                    slope = FPMath.Clamp((aheadPoint.Y + behind.Y + leftPoint.Y + rightPoint.Y) / 4 - center.Y,
                        -F(80), F(80));
                }

                // The step probe reaches farther with speed, between F(220) and F(420). Rises
                // above F(25) up to F(190) count as a step.
                if (direction.SqrMagnitude > F(100) && Ground(context, center + direction *
                        FPMath.Clamp(F(220) + data.RealSpeed * F(70), F(220), F(420)), out var forwardPoint))
                {
                    var difference = forwardPoint.Y - center.Y;
                    if (difference > F(25) && difference <= F(190)) step = difference;
                }
            }

            motor->BodyOffset = FPMath.Lerp(motor->BodyOffset, slope, blend);
            motor->StepHeight = FPMath.Lerp(motor->StepHeight, step, blend);
            motor->SupportNormal = FPVector3.Lerp(motor->SupportNormal, normal, blend).Normalized;
            return continuation;
        }

        /// <summary>
        /// Casts a ray from F(400) above the point down F(850) and accepts only surfaces with
        /// normal.Y above F(550). The point is written even on failure, so callers read it only
        /// when true.
        /// </summary>
        static bool Ground(KCCContext context, FPVector3 p, out FPVector3 point)
        {
            var found = Cast(context, p + FPVector3.Up * F(400), 0, FPVector3.Down, F(850), out var hit, out _) &&
                hit.Normal.Y > F(550);
            point = hit.Point;
            return found;
        }
    }
}
