/*
 * Writes each driven vehicle's driver Transform3D every frame, either holding the driver on the
 * seat or moving them along a transfer path between the door and the seat. For each HeistVehicle,
 * it resolves the HeistVehicleConfig asset, turns the config's seat offset into a world point, and
 * gets the transfer progress from HeistVehicles. The config and the transfer phase then pick one
 * of four paths: a walkable-interior hop, a step climb supplied by the config, a two-stage exit,
 * or a three-stage entry that also covers a seated driver.
 */
using Photon.Deterministic;

namespace Quantum;

public unsafe class HeistVehicleSeats : SystemMainThread
{
    public override void Update(Frame f)
    {
        var filter = f.Filter<HeistVehicle, Transform3D>();
        while(filter.NextUnsafe(out _, out var vehicle, out var transform))
        {
            // Vehicles with no valid driver, or whose driver has no Transform3D, are skipped
            // before the config lookup.
            if(!vehicle->Driver.IsValid || !f.Unsafe.TryGetPointer<Transform3D>(vehicle->Driver, out var driver))
                continue;
            var config = f.FindAsset<HeistVehicleConfig>(vehicle->Config);
            FPVector3 seat = transform->Position + transform->Rotation * config.Seat;
            FP progress = HeistVehicles.TransferProgress(vehicle->TransferElapsed, vehicle->DoorSide, vehicle->TransferPhase, config);
            // Only Entering uses the real transfer progress for the timed path below; in any other
            // phase that path is pinned at its end value of one, so a seated driver stays on the
            // seat.
            FP boarding = vehicle->TransferPhase == HeistVehicles.Entering ? progress : FP._1;
            // Transfer point in the vehicle's own frame; the exit and entry paths below use only
            // its Y, so their door points sit at the height where the transfer began.
            FPVector3 localPoint = FPQuaternion.Inverse(transform->Rotation) * (vehicle->TransferPoint - transform->Position);
            // Walkable is checked first, so a config that also sets UsesSteps takes this path;
            // with TransferPhase zero, neither of the first two branches runs.
            if(config.WalkableInterior && vehicle->TransferPhase != 0)
            {
                FP inward = vehicle->TransferPhase == HeistVehicles.Entering ? progress : FP._1 - progress;
                // Smoothstep 3u² − 2u³ gives 0 at u = 0, 0.5 at u = 0.5 and 1 at u = 1, with zero
                // slope at both ends. Feeding 1 − progress while exiting plays the same path
                // backwards.
                FP smooth = inward * inward * (3 - 2 * inward);
                // Adds a hop along the vehicle's up axis, 4u(1 − u) times 0.14. It is
                // zero at both ends and largest at u = 0.5.
                driver->Position = FPVector3.Lerp(vehicle->TransferPoint, seat, smooth) + transform->Rotation * FPVector3.Up * (4 * inward * (FP._1 - inward) * HeistMath.F(140));
                driver->Rotation = FPQuaternion.Slerp(vehicle->TransferRotation, transform->Rotation, smooth);
            }
            else if(config.UsesSteps && vehicle->TransferPhase != 0)
            {
                FP inward = vehicle->TransferPhase == HeistVehicles.Entering ? progress : FP._1 - progress;
                // CabClimbPoint returns a point in vehicle space, which the next line carries into
                // world space.
                FPVector3 local = config.CabClimbPoint(inward, vehicle->DoorSide, localPoint, config.Seat);
                driver->Position = transform->Position + transform->Rotation * local;
                driver->Rotation = transform->Rotation;
            }
            else if(vehicle->TransferPhase == HeistVehicles.Exiting)
            {
                FP openShare = vehicle->DoorSide == 1 ? HeistMath.F(820) : HeistMath.F(780);
                FPVector3 interior = config.BoardingPoint(new FPVector3(vehicle->DoorSide * HeistMath.F(1580), 0, HeistMath.F(40)));
                interior.Y = localPoint.Y;
                FPVector3 seated = transform->Position + transform->Rotation * interior;
                // Progress below openShare moves the driver from the seat to the interior point.
                // The rest moves them out to TransferPoint, with the remaining progress rescaled
                // to 0..1 by dividing by 1 − openShare.
                driver->Position = progress < openShare ? FPVector3.Lerp(seat, seated, FPMath.Clamp01(progress / openShare)) : FPVector3.Lerp(seated, vehicle->TransferPoint, HeistVehicles.WalkTravel((progress - openShare) / (FP._1 - openShare)));
                // The driver turns toward the exit rotation within the first 0.38 of
                // progress and then holds it.
                driver->Rotation = FPQuaternion.Slerp(transform->Rotation, vehicle->TransferRotation, FPMath.Clamp01(progress / HeistMath.F(380)));
            }
            else
            {
                FPVector3 outside = config.BoardingPoint(new FPVector3(vehicle->DoorSide * HeistMath.F(1950), 0, -HeistMath.F(650)));
                FPVector3 inside = config.BoardingPoint(new FPVector3(vehicle->DoorSide * HeistMath.F(1400), 0, HeistMath.F(20)));
                outside.Y = inside.Y = localPoint.Y;
                FPVector3 standing = transform->Position + transform->Rotation * outside;
                FPVector3 seated = transform->Position + transform->Rotation * inside;
                // Phase zero also lands here with boarding pinned at one, so it runs the last
                // stage. Entry first goes from TransferPoint to the standing point up to F(140).
                // It then walks to the inside point, with an argument that is zero at F(270) and
                // one at F(370), and finally moves to the seat.
                if(boarding < HeistMath.F(140))
                    driver->Position = FPVector3.Lerp(vehicle->TransferPoint, standing, FPMath.Clamp01(boarding / HeistMath.F(140)));
                else if(boarding < HeistMath.F(370))
                    driver->Position = FPVector3.Lerp(standing, seated, HeistVehicles.WalkTravel((boarding - HeistMath.F(270)) / HeistMath.F(100)));
                else
                    driver->Position = FPVector3.Lerp(seated, seat, HeistVehicles.TransferTravel(boarding));
                driver->Rotation = FPQuaternion.Slerp(vehicle->TransferRotation, transform->Rotation, HeistVehicles.TransferTravel(boarding));
            }
        }
    }
}
