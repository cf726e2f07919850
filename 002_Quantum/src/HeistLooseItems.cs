/*
 * HeistLooseItems switches continuous collision on for loose loot moving fast, and lets each
 * moving raccoon push up to eight loose items ahead of it with impulses. HeistCarriedItems pins
 * each carried item above its carrier every frame, copying the carrier's rotation.
 */
using Photon.Deterministic;

namespace Quantum
{
    public class HeistLooseItems : SystemMainThread
    {
        public override unsafe void Update(Frame frame)
        {
            var world = frame.FindAsset<HeistWorld>(frame.RuntimeConfig.HeistWorld);
            var item = frame.Filter<HeistLoot, PhysicsBody3D>();
            while (item.NextUnsafe(out _, out var loot, out var body))
            {
                // Carried items and untouched kinematic items keep their current
                // continuous-collision setting.
                if (loot->Carrier.IsValid || body->IsKinematic) continue;
                var extents = world.Loot[loot->Index].Extents;
                // Continuous collision only when the body moves farther than
                // most of its thinnest extent in a single tick.
                var threshold = FPMath.Min(extents.X, FPMath.Min(extents.Y, extents.Z)) * HeistMath.F(750) / frame.DeltaTime;
                // Comparing squared speeds avoids a square root. A thinner box reaches the
                // threshold at a lower speed.
                body->UseContinuousCollisionDetection = body->Velocity.SqrMagnitude > threshold * threshold;
            }

            var filter = frame.Filter<HeistRaccoon, Transform3D, KCC>();
            while (filter.NextUnsafe(out _, out var player, out var pose, out var kcc))
            {
                if (player->Vehicle.IsValid || player->Caught) continue;
                var input = frame.GetPlayerInput(player->Player);
                // A very small move input pushes nothing.
                if (input->Move.SqrMagnitude < HeistMath.F(100)) continue;
                var movement = input->Move.XOY.Normalized;
                // Push up to eight loose items touched by a slightly widened
                // capsule around the character.
                var height = kcc->Data.Height; var radius = kcc->Data.Radius;
                var volume = frame.Physics3D.OverlapShape(pose->Position + FPVector3.Up * (height / 2), FPQuaternion.Identity, Shape3D.CreateCapsule(radius + HeistMath.F(10), FPMath.Max(0, height / 2 - radius)), -1, QueryOptions.HitStatics | QueryOptions.HitKinematics | QueryOptions.HitDynamics | QueryOptions.ComputeDetailedInfo);
                var pushes = 0;
                for (var contact = 0; contact < volume.Count && pushes < 8; contact++)
                {
                    var entity = volume[contact].Entity;
                    if (!frame.TryGet<HeistLoot>(entity, out var loot) || loot.Carrier.IsValid || !frame.Unsafe.TryGetPointer<PhysicsBody3D>(entity, out var body)) continue;
                    var itemPose = frame.Get<Transform3D>(entity);
                    // Only items ahead of the movement direction are pushed.
                    if (FPVector3.Dot(itemPose.Position - pose->Position, movement) < 0) continue;
                    var speed = input->Sprint.IsDown ? FP._3 : HeistMath.F(1300);
                    // Only the shortfall of the item's speed along the movement below the target
                    // speed is made up, clamped to [0, 2]. An item already moving fast enough gets
                    // no push.
                    var target = FPMath.Clamp(speed - FPVector3.Dot(body->Velocity, movement), 0, 2);
                    var definition = frame.FindAsset<HeistWorld>(frame.RuntimeConfig.HeistWorld).Loot[loot.Index];
                    var mass = definition.Weight;
                    var point = volume[contact].Point;
                    // The contact point itself must also lie ahead of the character.
                    if (FPVector3.Dot(point - pose->Position, movement) <= 0) continue;
                    var local = FPQuaternion.Inverse(itemPose.Rotation) * (point - itemPose.Position);
                    var extents = definition.Extents;
                    // Clamping the contact onto the item's box applies the impulse on its surface.
                    point = itemPose.Position + itemPose.Rotation * new FPVector3(FPMath.Clamp(local.X, -extents.X, extents.X), FPMath.Clamp(local.Y, -extents.Y, extents.Y), FPMath.Clamp(local.Z, -extents.Z, extents.Z));
                    // A kinematic item becomes dynamic on its first push.
                    body->IsKinematic = false;
                    body->WakeUp();
                    // The impulse grows with the clamped mass, so weight only changes the result
                    // below F(50) and above 2.
                    body->AddLinearImpulseAtPosition(movement * target * FPMath.Clamp(mass, HeistMath.F(50), 2) * frame.DeltaTime * 24, point, itemPose);
                    pushes++;
                }
            }
        }
    }

    public class HeistCarriedItems : SystemMainThread
    {
        public override unsafe void Update(Frame frame)
        {
            var items = frame.Filter<HeistLoot, Transform3D>();
            while (items.NextUnsafe(out _, out var loot, out var pose))
            {
                if (loot->Carrier.IsValid && frame.TryGet<Transform3D>(loot->Carrier, out var carrierPose))
                {
                    // The position is overwritten each frame with no physics step, which works
                    // because the collider is disabled during carry.
                    pose->Position = carrierPose.Position + FPVector3.Up * HeistMath.F(550);
                    pose->Rotation = carrierPose.Rotation;
                }
            }
        }
    }
}
