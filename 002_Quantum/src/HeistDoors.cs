/*
 * Runs the hinged doors each frame. Any raccoon close enough to a door and walking into it sets an
 * opening target whose sign comes from the swing direction, and a hold timer keeps the door open
 * while raccoons stay near. The door angle is then damped toward its target in sub-steps. Blocked
 * checks each sub-step against physics overlaps and raccoon capsules, and the door stops at the
 * last free angle. The final angle is written back to the door's transform rotation.
 */
using System;
using Photon.Deterministic;

namespace Quantum
{
    public class HeistDoors : SystemMainThread
    {
        public override unsafe void Update(Frame frame)
        {
            var world = frame.FindAsset<HeistWorld>(frame.RuntimeConfig.HeistWorld);
            var doors = frame.Filter<HeistDoor, Transform3D>();
            while (doors.NextUnsafe(out var entity, out var door, out var doorTransform))
            {
                // door->Index must be a valid index into world.Doors.
                var definition = world.Doors[door->Index];
                var rotation = definition.Rotation * FPQuaternion.Euler(0, door->Angle, 0);
                var center = definition.Position + rotation * definition.Center; var forward = rotation * FPVector3.Forward;
                FP speedScale = 1;
                // Hold counts down by frame time and is clamped at zero. When it reaches zero the
                // door closes.
                door->Hold = FPMath.Max(FP._0, door->Hold - frame.DeltaTime);
                var pushers = frame.Filter<HeistRaccoon, Transform3D>();
                while (pushers.NextUnsafe(out _, out var pusher, out var pusherTransform))
                {
                    // The pusher's mid-height point is expressed in the door's local frame. This
                    // lets the reach test be a simple per-axis box check.
                    var localPush = FPQuaternion.Inverse(rotation) * (pusherTransform->Position + FPVector3.Up * (pusher->Height / 2) - center);
                    var reach = definition.Extents + new FPVector3(HeistMath.F(265), pusher->Height / 2, definition.PushReach + HeistMath.F(230));
                    if (FPMath.Abs(localPush.X) > reach.X || FPMath.Abs(localPush.Y) > reach.Y || FPMath.Abs(localPush.Z) > reach.Z) continue;
                    // Any raccoon in reach refreshes Hold once the door is open past 2 degrees,
                    // even when the door is locked or the raccoon is standing still. This stops
                    // the door closing on someone in the doorway.
                    if (FPMath.Abs(door->Angle) > 2) door->Hold = definition.HoldTime;
                    if (door->Locked || !pusher->Moving) continue;
                    // side tells which face the pusher is on. The next test only accepts movement
                    // against that side, meaning into the door.
                    var side = FPVector3.Dot(pusherTransform->Position - center, forward) >= 0 ? FP._1 : -FP._1;
                    if (FPVector3.Dot(pusher->Direction, forward) * side > -HeistMath.F(200)) continue;
                    // The sign of the lever from the hinge to the panel center, crossed with the
                    // push direction, picks which way the door opens. Pushes nearly in line with
                    // the hinge are ignored.
                    var swing = FPVector3.Dot(FPVector3.Cross(center - definition.Position, pusher->Direction), rotation * FPVector3.Up);
                    if (FPMath.Abs(swing) < HeistMath.F(50)) continue;
                    door->Target = (swing >= 0 ? 1 : -1) * definition.OpeningAngle;
                    door->Hold = definition.HoldTime;
                    // When several raccoons push, the last qualifying one sets the speed scale.
                    speedScale = pusher->Sneaking ? HeistMath.F(600) : FPMath.Lerp(1, HeistMath.F(1550), FPMath.Clamp01(pusher->Velocity.Magnitude / HeistMath.F(4200)));
                }
                if (door->Hold <= 0 || door->Locked) door->Target = 0;
                // A settled door skips damping and the transform write for this frame.
                if (FPMath.Abs(door->Angle - door->Target) < HeistMath.F(1) && FPMath.Abs(door->AngularVelocity) < HeistMath.F(10))
                {
                    door->Blocked = false;
                    continue;
                }
                // The closing speed starts at 14 near zero angle and blends toward ClosingSpeed as
                // the angle grows toward 18 degrees.
                var speed = door->Target == 0
                    ? FPMath.Lerp(14, definition.ClosingSpeed, HeistMath.Inverse(0, 18, FPMath.Abs(door->Angle)))
                    : definition.OpeningSpeed * speedScale;
                var nextAngle = HeistMath.Damp(door->Angle, door->Target, ref door->AngularVelocity, definition.Response, speed, frame.DeltaTime);
                door->Blocked = false;
                // The step count is the angle change divided by HeistMath.F(1500), rounded up,
                // with a minimum of one. For example, a change 2.5 times that size is checked in 3
                // steps, so a fast swing cannot skip past an obstacle.
                var steps = Math.Max(1, FPMath.CeilToInt(FPMath.Abs(nextAngle - door->Angle) / HeistMath.F(1500)));
                var startAngle = door->Angle;
                for (var step = 1; step <= steps; step++)
                {
                    var angle = FPMath.Lerp(startAngle, nextAngle, (FP)step / steps);
                    // Each sub-step is tested from the last accepted angle. On the first blocked
                    // step the door keeps its previous angle and loses its angular velocity.
                    if (Blocked(frame, entity, definition, door->Angle, angle))
                    {
                        door->Blocked = true;
                        door->AngularVelocity = 0;
                        break;
                    }
                    door->Angle = angle;
                }
                // A nearly shut, closing, unblocked door snaps to exactly 0.
                if (FPMath.Abs(door->Angle) < HeistMath.F(100) && door->Target == 0 && !door->Blocked) door->Angle = 0;
                doorTransform->Rotation = definition.Rotation * FPQuaternion.Euler(0, door->Angle, 0);
            }
        }

        private static unsafe bool Blocked(Frame frame, EntityRef entity, HeistDoorDefinition definition, FP from, FP to)
        {
            var next = definition.Rotation * FPQuaternion.Euler(0, to, 0);
            var current = definition.Rotation * FPQuaternion.Euler(0, from, 0);
            var shape = Shape3D.CreateBox(definition.Extents, definition.Center);
            var options = QueryOptions.HitStatics | QueryOptions.HitDynamics | QueryOptions.HitKinematics | QueryOptions.ComputeDetailedInfo;
            // Overlaps are taken at both the current pose and the candidate pose. This lets the
            // method compare penetration depth before and after the move.
            var nextHits = frame.Physics3D.OverlapShape(definition.Position, next, shape, -1, options);
            var currentHits = frame.Physics3D.OverlapShape(definition.Position, current, shape, -1, options);
            for (var i = 0; i < nextHits.Count; i++)
            {
                var hit = nextHits[i];
                // The method skips the door itself, shallow contacts and the static colliders
                // listed as the door's frame.
                if (hit.Entity == entity || hit.OverlapPenetration < HeistMath.F(5)) continue;
                var frameHit = false;
                if (hit.IsStatic)
                    foreach (var index in definition.FrameColliders)
                        if (index == hit.StaticColliderIndex) { frameHit = true; break; }
                if (frameHit) continue;
                var previous = FP._0;
                for (var j = 0; j < currentHits.Count; j++) if (currentHits[j].Entity == hit.Entity && currentHits[j].StaticColliderIndex == hit.StaticColliderIndex)
                    previous = FPMath.Max(previous, currentHits[j].OverlapPenetration);
                // A collider blocks the move only if its penetration grows by more than
                // HeistMath.F(2). A door already overlapping something can therefore still move
                // away from it.
                if (hit.OverlapPenetration > previous + HeistMath.F(2)) return true;
            }
            var raccoons = frame.Filter<HeistRaccoon, Transform3D>();
            while (raccoons.NextUnsafe(out _, out var raccoon, out var raccoonTransform))
            {
                var distance = CapsuleBoxDistance(definition, next, raccoonTransform->Position, raccoon->Height);
                // A raccoon blocks the move only if it is within HeistMath.F(230) of the panel and
                // the move brings the panel closer to it. Moving away from a raccoon is allowed.
                if (distance < HeistMath.F(230) && distance < CapsuleBoxDistance(definition, current, raccoonTransform->Position, raccoon->Height) - HeistMath.F(1))
                    return true;
            }
            return false;
        }

        private static FP CapsuleBoxDistance(HeistDoorDefinition definition, FPQuaternion rotation, FPVector3 bottom, FP height)
        {
            // The capsule's mid-height point is moved into the panel's local box space at the
            // given rotation.
            var localOrigin = FPQuaternion.Inverse(rotation) * (bottom + FPVector3.Up * (height / 2) - (definition.Position + rotation * definition.Center));
            // This is the per-axis distance outside the box extents, which is zero inside. On Y
            // the extent is widened by the part of the half-height above HeistMath.F(230), so a
            // tall capsule is measured from its vertical span and not from one point.
            var p = new FPVector3(FPMath.Max(FP._0, FPMath.Abs(localOrigin.X) - definition.Extents.X),
                FPMath.Max(FP._0, FPMath.Abs(localOrigin.Y) - definition.Extents.Y - FPMath.Max(FP._0, height / 2 - HeistMath.F(230))),
                FPMath.Max(FP._0, FPMath.Abs(localOrigin.Z) - definition.Extents.Z));
            return p.Magnitude;
        }
    }
}
