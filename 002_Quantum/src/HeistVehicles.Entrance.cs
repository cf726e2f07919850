using Photon.Deterministic;
using Quantum.Physics3D;

namespace Quantum
{
    public partial class HeistVehicles
    {
        // Seconds for the entrance door to swing fully open and for the ramp to deploy fully. The
        // config has no entrance timing fields, so every walkable interior shares these.
        private static FP EntranceDoorDuration => HeistMath.F(800);
        private static FP EntranceRampDuration => HeistMath.F(1200);

        /// <summary>
        /// Moves a walkable interior's entrance door and ramp toward the state held in bit 2 of
        /// HeldDoorMask (set means open) and reshapes the tagged ramp and entrance blocker of its
        /// compound collider to match. Returns true until the entrance is fully shut, so the
        /// caller holds the car.
        /// </summary>
        private static unsafe bool UpdateEntrance(Frame frame, EntityRef entity, HeistVehicle* car, Transform3D pose,
            HeistVehicleConfig c, bool drive)
        {
            var open = (car->HeldDoorMask & 2) != 0;
            // A seated driver cannot reach the entrance toggle, so asking to drive closes it,
            // under the same clear-ramp rule as ToggleEntrance.
            if (open && drive && EntranceClear(frame, pose, c))
            {
                car->HeldDoorMask &= ~2;
                open = false;
            }
            var dt = frame.DeltaTime;
            // The ramp only deploys through a fully open door, and the door only shuts once the
            // ramp is stowed. A vehicle without a ramp keeps the ramp amount at 0.
            car->EntranceRampAmount = HeistMath.Move(car->EntranceRampAmount,
                open && c.EntranceRampIndex >= 0 && car->EntranceDoorAmount >= 1 ? FP._1 : FP._0,
                dt / EntranceRampDuration);
            car->EntranceDoorAmount = HeistMath.Move(car->EntranceDoorAmount,
                open || car->EntranceRampAmount > 0 ? FP._1 : FP._0, dt / EntranceDoorDuration);

            if (frame.Unsafe.TryGetPointer<PhysicsCollider3D>(entity, out var collider))
            {
                // The blocker stands until the door is fully open, and comes back as soon as
                // closing starts; ToggleEntrance and the close above made sure nobody is in the way.
                var blocked = !open || car->EntranceDoorAmount < 1;
                collider->Shape.Compound.GetShapes(frame, out var shapes, out var count);
                for (var i = 0; i < count; i++)
                {
                    if (shapes[i].UserTag == RampTag)
                    {
                        var box = c.RampBox(car->EntranceRampAmount);
                        shapes[i] = Shape3D.CreateBox(box.Extents, box.Center, FPQuaternion.Euler(box.Euler));
                        shapes[i].UserTag = RampTag;
                    }
                    // A stood-down blocker becomes an empty shape that keeps its tag, so it can be
                    // found and restored later.
                    else if (shapes[i].UserTag == EntranceTag)
                        shapes[i] = blocked ? EntranceShape(c) : new Shape3D { UserTag = EntranceTag };
                }
            }
            return open || car->EntranceDoorAmount > 0 || car->EntranceRampAmount > 0;
        }
    }
}
