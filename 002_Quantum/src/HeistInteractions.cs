/*
 * Creates the world's loot as physics boxes at start-up. Each frame it picks one focus entity per
 * raccoon: the nearest hit along its aim if that hit is eligible, otherwise the loot or vehicle
 * lying most centrally inside a cone that widens along the aim. Interact uses that focus to pick
 * loot up, first moving the character onto nearby ground if the carry volume does not fit, or
 * drops what is already carried. The HeistLoot.Carrier and HeistRaccoon.CarriedItem fields point
 * at each other and are set together and cleared together. ConstrainMouthCarry is a
 * character-controller hook that shortens a move so a box carried in the mouth stops short of
 * obstacles.
 */
using Photon.Deterministic;
using Quantum.Physics3D;

namespace Quantum
{
    public class HeistInteractions : SystemMainThread
    {
        public override void OnInit(Frame frame)
        {
            // Each HeistWorld loot definition spawns one entity, and its array index becomes
            // HeistLoot.Index. Every later lookup of extents, range, weight or spawn pose reads
            // the same Loot array through that index.
            var world = frame.FindAsset<HeistWorld>(frame.RuntimeConfig.HeistWorld);
            for (var i = 0; i < world.Loot.Length; i++)
            {
                var definition = world.Loot[i];
                var item = frame.Create(world.LootPrototype);
                frame.Set(item, new HeistLoot { Index = i });
                frame.Set(item, new Transform3D { Position = definition.Position, Rotation = definition.Rotation });
                frame.Add(item, new View { Current = definition.View });
                frame.Add(item, PhysicsCollider3D.Create(frame, Shape3D.CreateBox(definition.Extents), layer: definition.Layer));
                // Mass is never below 0.05, however light the definition says the item is.
                var body = PhysicsBody3D.CreateDynamic(FPMath.Max(HeistMath.F(50), definition.Weight), HeistMath.F(80), HeistMath.F(350));
                // Loot starts kinematic, so it stays where it was placed until PutDown or a push
                // in HeistLooseItems makes it dynamic.
                body.IsKinematic = true;
                // Continuous collision starts off; HeistLooseItems switches it each frame for
                // loose items that move fast.
                body.UseContinuousCollisionDetection = false;
                frame.Add(item, body);
            }
        }

        public override unsafe void Update(Frame frame)
        {
            var raccoons = frame.Filter<HeistRaccoon, Transform3D>();
            while (raccoons.NextUnsafe(out var raccoon, out var state, out var pose))
            {
                // The focus is stored on the raccoon, so the next Select can favour it and
                // Interact can act on it.
                state->Focus = Select(frame, raccoon, *state, pose->Position, *frame.GetPlayerInput(state->Player));
            }

            // Vehicle interaction runs only after every raccoon's focus is up to date.
            HeistVehicles.InteractPlayers(frame);
        }

        public static EntityRef Select(Frame frame, EntityRef player, HeistRaccoon state, FPVector3 feet, Input input)
        {
            // No focus while in a vehicle, carrying, or caught, or when the squared aim length is
            // below HeistMath.F(900), so an unset or very short aim selects nothing.
            if (state.Vehicle.IsValid || state.CarriedItem.IsValid || state.Caught || input.AimDirection.SqrMagnitude < HeistMath.F(900)) return EntityRef.None;
            var aim = input.AimDirection.Normalized;
            // Starting the ray at SightOrigin skips anything on the aim line well before the point
            // nearest the character's chest.
            var source = SightOrigin(feet, input.AimOrigin, aim);
            // If the advanced origin is more than 30 units from the feet (squared distance above
            // 900), the aim passes far from the character and nothing is chosen.
            if ((source - feet).SqrMagnitude > 900) return EntityRef.None;
            // The ray is cast over 40 units against every layer and every kind of body; the loop
            // keeps the nearest hit that is not the player.
            var hits = frame.Physics3D.RaycastAll(source, aim, FP._40, -1, QueryOptions.HitStatics | QueryOptions.HitKinematics | QueryOptions.HitDynamics | QueryOptions.ComputeDetailedInfo);
            var directHit = EntityRef.None;
            var directDistance = FP.MaxValue;
            for (var i = 0; i < hits.Count; i++)
            {
                var hit = hits[i];
                if (hit.Entity == player || hit.CastDistanceNormalized >= directDistance) continue;
                directDistance = hit.CastDistanceNormalized;
                directHit = hit.Entity;
            }
            // The direct hit wins only if it is eligible. A wall, carried loot or out-of-range
            // target falls through to the cone search.
            if (Eligible(frame, player, directHit, feet, out _)) return directHit;

            var best = EntityRef.None;
            // The score starts at 1, the same bound at which Consider rejects a point, so any
            // point inside the cone can win.
            var score = FP._1;
            var loot = frame.Filter<HeistLoot, Transform3D>();
            while (loot.Next(out var entity, out _, out var pose)) Consider(frame, player, entity, state.Focus, feet, input.AimOrigin, aim, pose.Position, ref best, ref score);
            var vehicles = frame.Filter<HeistVehicle, Transform3D>();
            while (vehicles.Next(out var entity, out _, out _))
            {
                // Eligible supplies the vehicle's interaction point, and that point is scored
                // instead of the vehicle's transform.
                if (Eligible(frame, player, entity, feet, out var point)) Consider(frame, player, entity, state.Focus, feet, input.AimOrigin, aim, point, ref best, ref score);
            }
            return best;
        }

        /// <summary>
        /// Scores a point as its squared distance from the aim line divided by the squared cone
        /// radius, F(160) + min(along, 4) * F(140), so the cone stops widening 4 units along the
        /// ray. A point on the line scores 0, and one on the cone edge scores 1 and is rejected.
        /// The lowest score that also passes Eligible and Visible replaces best.
        /// </summary>
        private static void Consider(Frame frame, EntityRef player, EntityRef entity, EntityRef previous, FPVector3 feet, FPVector3 origin, FPVector3 direction, FPVector3 point, ref EntityRef best, ref FP score)
        {
            var offset = point - origin;
            var along = FPVector3.Dot(offset, direction);
            // Points level with the origin or behind it are never chosen.
            if (along <= 0) return;
            var radius = HeistMath.F(160) + FPMath.Min(along, 4) * HeistMath.F(140);
            var value = (offset - direction * along).SqrMagnitude / (radius * radius);
            if (value >= 1) return;
            if (entity == previous) value *= HeistMath.F(800);   // deliberate retention over jitter
            // Visibility is tested from an origin advanced toward this candidate, not along the
            // aim.
            var sightSource = SightOrigin(feet, origin, offset.Normalized);
            // The cheap score comparison comes first, so the eligibility test and raycasts run
            // only for possible winners.
            if (value < score && Eligible(frame, player, entity, feet, out _) && Visible(frame, player, entity, sightSource, point)) { best = entity; score = value; }
        }

        /// <summary>
        /// Moves the aim origin forward along the aim ray to a little short of
        /// the point nearest to chest height above the feet.
        /// </summary>
        private static FPVector3 SightOrigin(FPVector3 feet, FPVector3 origin, FPVector3 direction)
            => origin + direction * FPMath.Max(FP._0, FPVector3.Dot(feet + FPVector3.Up * HeistMath.F(400) - origin, direction) - HeistMath.F(250));

        /// <summary>
        /// Loot is eligible when it is not carried, the distance from chest height
        /// to its box is within its range and it is visible; other targets are
        /// checked as vehicles.
        /// </summary>
        public static bool Eligible(Frame frame, EntityRef player, EntityRef target, FPVector3 feet, out FPVector3 point)
        {
            point = default;
            // An invalid target, or one without a transform, is never eligible.
            if (!target.IsValid || !frame.TryGet<Transform3D>(target, out var pose)) return false;
            if (frame.TryGet<HeistLoot>(target, out var loot))
            {
                // Loot that someone is already carrying cannot be targeted.
                if (loot.Carrier.IsValid) return false;
                var definition = frame.FindAsset<HeistWorld>(frame.RuntimeConfig.HeistWorld).Loot[loot.Index];
                var source = feet + FPVector3.Up * HeistMath.F(400);
                // Clamping the chest point, expressed in the item's local frame, to the box
                // extents gives the nearest box point. For example, with extents (1,1,1) and a
                // local chest point of (3,0,0), the nearest point is (1,0,0), so the item is in
                // reach when Range is at least 2.
                var localOrigin = FPQuaternion.Inverse(pose.Rotation) * (source - pose.Position);
                var localPoint = new FPVector3(FPMath.Clamp(localOrigin.X, -definition.Extents.X, definition.Extents.X), FPMath.Clamp(localOrigin.Y, -definition.Extents.Y, definition.Extents.Y), FPMath.Clamp(localOrigin.Z, -definition.Extents.Z, definition.Extents.Z));
                // The point returned is the item's centre, not the nearest box point, and the
                // visibility check aims at that centre.
                point = pose.Position;
                return (localOrigin - localPoint).SqrMagnitude <= definition.Range * definition.Range && Visible(frame, player, target, source, point);
            }
            // Any target without HeistLoot is handed to HeistVehicles, which also sets point.
            return HeistVehicles.TryInteraction(frame, player, target, feet, out point, out _, out _);
        }

        /// <summary>True when the segment is free or its nearest hit is the target.</summary>
        public static bool Visible(Frame frame, EntityRef player, EntityRef target, FPVector3 from, FPVector3 to)
        {
            var direction = to - from;
            var length = direction.Magnitude;
            // Segments shorter than 0.01 count as visible without a raycast, which also
            // keeps the division by length below safe.
            if (length < HeistMath.F(10)) return true;
            // The direction is normalized so that length is the cast distance in units.
            var hits = frame.Physics3D.RaycastAll(from, direction / length, length, -1, QueryOptions.HitStatics | QueryOptions.HitKinematics | QueryOptions.HitDynamics | QueryOptions.ComputeDetailedInfo);
            var nearest = FP.MaxValue;
            var nearestEntity = EntityRef.None;
            for (var i = 0; i < hits.Count; i++)
            {
                var hit = hits[i];
                if (hit.Entity == player || hit.CastDistanceNormalized >= nearest) continue;
                nearest = hit.CastDistanceNormalized;
                nearestEntity = hit.Entity;
            }
            // No hit at all, or a nearest non-player hit on the target itself, means visible; any
            // other hit in between hides the target.
            return nearest == FP.MaxValue || nearestEntity == target;
        }

        /// <summary>
        /// Returns false when nothing applies: the raccoon is in a vehicle, or it carries nothing
        /// and its focus is not loot. Otherwise it returns true, even when the pickup is refused.
        /// </summary>
        public static unsafe bool Interact(Frame frame, EntityRef player, HeistRaccoon* state, Transform3D* pose)
        {
            if (state->Vehicle.IsValid) return false;
            if (state->CarriedItem.IsValid)
            {
                // The drop is attempted, and true is returned whether or not PutDown found a spot.
                PutDown(frame, player, state, *pose, false);
                return true;
            }
            var item = state->Focus;
            if (!frame.Unsafe.TryGetPointer<HeistLoot>(item, out var loot)) return false;
            // When the raccoon is caught or the item is no longer eligible, the press is used up
            // without a pickup.
            if (state->Caught || !Eligible(frame, player, item, pose->Position, out _)) return true;
            var definition = frame.FindAsset<HeistWorld>(frame.RuntimeConfig.HeistWorld).Loot[loot->Index];
            if (!TryCarryPosition(frame, player, item, pose->Position, definition, out var carried)) return true;
            // When TryCarryPosition chose another spot, the controller is teleported there and the
            // velocity is cleared.
            if (carried != pose->Position) { frame.Unsafe.GetPointer<KCC>(player)->Teleport(frame, carried); state->Velocity = FPVector3.Zero; }
            // The two links are set together; from now on HeistCarriedItems moves the item with
            // its carrier each frame.
            loot->Carrier = player;
            state->CarriedItem = item;
            state->Focus = EntityRef.None;
            state->Assisting = state->HasPlan = state->Preparing = false;
            state->JumpRequested = -1000;
            // With its collider disabled and its body kinematic and still, the carried item is
            // moved only by HeistCarriedItems.
            frame.Unsafe.GetPointer<PhysicsCollider3D>(item)->Enabled = false;
            var body = frame.Unsafe.GetPointer<PhysicsBody3D>(item);
            body->IsKinematic = true;
            body->Velocity = body->AngularVelocity = FPVector3.Zero;
            return true;
        }

        /// <summary>
        /// Returns null when nothing is carried or the carried entity lacks HeistLoot;
        /// ConstrainMouthCarry depends on that null.
        /// </summary>
        public static HeistLootDefinition CarriedDefinition(Frame frame, HeistRaccoon state)
            => state.CarriedItem.IsValid && frame.TryGet<HeistLoot>(state.CarriedItem, out var loot)
                ? frame.FindAsset<HeistWorld>(frame.RuntimeConfig.HeistWorld).Loot[loot.Index] : null;

        /// <summary>
        /// Mouth carry uses a fixed radius. The other modes take the largest of a minimum and the X
        /// and Z extents plus their margins.
        /// </summary>
        public static FP CarryRadius(HeistLootDefinition d)
            => d.CarryMode == HeistCarryMode.Mouth ? HeistMath.F(230) : FPMath.Max(HeistMath.F(320), FPMath.Max(d.Extents.X + HeistMath.F(70), d.Extents.Z + HeistMath.F(260)));

        /// <summary>
        /// Except for mouth carry, the height is at least twice the radius, so the capsule core in
        /// CarryClear is never clamped below zero. Each mode adds its own base plus part of the Y
        /// extent.
        /// </summary>
        public static FP CarryHeight(HeistLootDefinition d)
            => d.CarryMode == HeistCarryMode.Mouth ? HeistMath.F(620) : FPMath.Max(CarryRadius(d) * 2, d.CarryMode == HeistCarryMode.Overhead ? HeistMath.F(1100) + d.Extents.Y * 2 : d.CarryMode == HeistCarryMode.TwoPaws ? FPMath.Max(HeistMath.F(1000), HeistMath.F(600) + d.Extents.Y) : FPMath.Max(HeistMath.F(620), HeistMath.F(420) + d.Extents.Y));

        /// <summary>
        /// Fails on any overlap other than the player and the item, using an upright capsule built
        /// from CarryRadius and CarryHeight. In mouth mode it also tests the item's box at its
        /// mouth pose for the player's current rotation.
        /// </summary>
        private static bool CarryClear(Frame frame, EntityRef player, EntityRef item, FPVector3 feet, HeistLootDefinition d)
        {
            var radius = CarryRadius(d);
            var height = CarryHeight(d);
            var hits = frame.Physics3D.OverlapShape(feet + FPVector3.Up * (height / 2 + HeistMath.F(20)), FPQuaternion.Identity, Shape3D.CreateCapsule(radius, FPMath.Max(0, height / 2 - radius)));
            for (var i = 0; i < hits.Count; i++) if (hits[i].Entity != player && hits[i].Entity != item) return false;
            if (d.CarryMode == HeistCarryMode.Mouth)
            {
                var rotation = frame.Get<Transform3D>(player).Rotation;
                var boxes = frame.Physics3D.OverlapShape(feet + rotation * d.MouthCarryCenter, rotation * d.MouthCarryRotation, Shape3D.CreateBox(d.Extents));
                for (var i = 0; i < boxes.Count; i++) if (boxes[i].Entity != player && boxes[i].Entity != item) return false;
            }
            return true;
        }

        /// <summary>
        /// Finds where the mouth box is now and where it would be at the KCC target. It sweeps the
        /// box along that move and scales both the position step and the yaw change by the fraction
        /// that is free.
        /// </summary>
        public static unsafe void ConstrainMouthCarry(KCCContext context, HeistRaccoon* state)
        {
            var d = CarriedDefinition(context.Frame, *state);
            if (d == null || d.CarryMode != HeistCarryMode.Mouth) return;
            ref var data = ref context.KCC->Data;
            var pose = context.Frame.Get<Transform3D>(context.Entity);
            var currentBox = pose.Position + pose.Rotation * d.MouthCarryCenter;
            var boxRotation = data.TransformRotation * d.MouthCarryRotation;
            var targetBox = data.TargetPosition + data.TransformRotation * d.MouthCarryCenter;
            var requested = targetBox - currentBox;
            if (requested == FPVector3.Zero) return;
            var distance = (requested * 100).Magnitude / 100;
            if (distance <= 0) return;
            // Even tiny moves are swept at least F(25). The cast also starts a skin's length
            // behind the box, so contacts already touching it are found.
            var sweep = FPMath.Max(distance, HeistMath.F(25));
            var direction = requested / distance;
            var skin = HeistMath.F(25);
            var hits = context.Frame.Physics3D.ShapeCastAll(currentBox - direction * skin, boxRotation, Shape3D.CreateBox(d.Extents), direction * (sweep + skin));
            var free = FP._1;
            for (var i = 0; i < hits.Count; i++)
            {
                var hit = hits[i];
                // Ignores the raccoon, the carried item and any surface whose normal does not face
                // against the move.
                if (hit.Entity == context.Entity || hit.Entity == state->CarriedItem || FPVector3.Dot(requested, hit.Normal) >= 0) continue;
                // Turns the hit fraction back into distance, removes the skin and a small margin,
                // and divides by the requested distance, with a floor of 0. For example, with
                // distance 1, sweep 1 and a hit halfway along, this is (0.5(1+skin) - skin -
                // margin) / 1.
                free = FPMath.Min(free, FPMath.Max(FP._0, (hit.CastDistanceNormalized * (sweep + skin) - skin - HeistMath.F(3)) / distance));
            }
            if (free >= FP._1) return;
            // The lerp runs from the current position, so a free fraction of 0 means no movement
            // at all.
            data.TargetPosition = FPVector3.Lerp(pose.Position, data.TargetPosition, free);
            var yaw = HeistMath.Yaw(pose.Rotation * FPVector3.Forward);
            data.LookYaw = yaw + HeistMath.DeltaAngle(yaw, data.LookYaw) * free;
        }

        /// <summary>
        /// If the carry volume already fits, the result is the feet. Otherwise, and only while
        /// grounded, it steps outward in XZ away from the loot, looking for level static ground
        /// where the volume fits and the controller path from the feet is clear.
        /// </summary>
        private static bool TryCarryPosition(Frame frame, EntityRef player, EntityRef item, FPVector3 feet, HeistLootDefinition definition, out FPVector3 position)
        {
            position = feet;
            if (CarryClear(frame, player, item, feet, definition)) return true;
            if (!frame.TryGet<KCC>(player, out var kcc) || !kcc.Data.IsGrounded) return false;
            var awayFromLoot = (feet - frame.Get<Transform3D>(item).Position).XZ.XOY;
            // When the feet are almost directly above or below the loot, there is no direction to
            // search in.
            if (awayFromLoot.SqrMagnitude < HeistMath.F(1)) return false;
            awayFromLoot = awayFromLoot.Normalized;
            // The context is borrowed; finally returns it on every exit, including early returns.
            var context = KCCContext.Get(frame, player);
            try
            {
                // Up to five spots 0.1 m apart are tried; the search stops at the first step
                // with no static ground or too high a step.
                for (var ring = 1; ring <= 5; ring++)
                {
                    var candidate = feet + awayFromLoot * (ring * HeistMath.F(100));
                    var hits = frame.Physics3D.RaycastAll(candidate + FPVector3.Up * HeistMath.F(160), FPVector3.Down, HeistMath.F(320));
                    var ground = FP.MaxValue;
                    var groundY = feet.Y;
                    for (var i = 0; i < hits.Count; i++)
                    {
                        var hit = hits[i];
                        // Only static hits (no entity) with a normal Y of at least F(669) count as
                        // ground, and the nearest of them wins.
                        if (!hit.Entity.IsValid && hit.Normal.Y >= HeistMath.F(669) && hit.CastDistanceNormalized < ground) { ground = hit.CastDistanceNormalized; groundY = hit.Point.Y; }
                    }
                    if (ground == FP.MaxValue || FPMath.Abs(groundY - feet.Y) > HeistMath.F(120)) break;
                    candidate.Y = groundY + HeistMath.F(2);
                    // A blocked spot moves on to the next step instead of ending the search.
                    if (!CarryClear(frame, player, item, candidate, definition) || !HeistQueries.ClearSegment(context, feet, candidate)) continue;
                    position = candidate;
                    return true;
                }
            }
            finally { KCCContext.Return(context); }
            return false;
        }

        /// <summary>
        /// Tries up to three spots straight ahead along the player's yaw, each F(180) farther than
        /// the last. A spot needs a clear line from the chest to a point above it, flat static
        /// ground below and room for the box. If no spot works, it refuses unless disconnect is
        /// set; then the item returns to its spawn pose.
        /// </summary>
        public static unsafe bool PutDown(Frame frame, EntityRef player, HeistRaccoon* state, Transform3D pose, bool disconnect)
        {
            // A carried reference without HeistLoot is simply cleared and counted as a success.
            if (!frame.Unsafe.TryGetPointer<HeistLoot>(state->CarriedItem, out var loot)) { state->CarriedItem = EntityRef.None; return true; }
            var item = state->CarriedItem;
            var definition = frame.FindAsset<HeistWorld>(frame.RuntimeConfig.HeistWorld).Loot[loot->Index];
            // Only the player's yaw is kept, so the item is always placed upright.
            var rotation = FPQuaternion.Euler(0, HeistMath.Yaw(pose.Rotation * FPVector3.Forward), 0);
            var position = FPVector3.Zero;
            var success = false;
            for (var ring = 0; ring < 3 && !success; ring++)
            {
                var forward = rotation * FPVector3.Forward;
                var target = pose.Position + forward * (HeistMath.F(400) + definition.Extents.Z + ring * HeistMath.F(180)) + FPVector3.Up * HeistMath.F(800);
                if (!Visible(frame, player, item, pose.Position + FPVector3.Up * HeistMath.F(400), target)) continue;
                var hits = frame.Physics3D.RaycastAll(target, FPVector3.Down, HeistMath.F(1800));
                var ground = FP.MaxValue;
                EntityRef groundEntity = EntityRef.None;
                for (var hi = 0; hi < hits.Count; hi++)
                {
                    var hit = hits[hi];
                    // Hits on the player, on the item and on surfaces steeper than a normal Y of
                    // F(800) are skipped, and so are hits farther than the current ground.
                    if ((hit.Entity == player || hit.Entity == item || hit.Normal.Y < HeistMath.F(800)) || hit.CastDistanceNormalized >= ground) continue;
                    groundEntity = hit.Entity;
                    // Hits on entities never become ground; only static geometry sets the
                    // position.
                    if (groundEntity.IsValid) continue;
                    ground = hit.CastDistanceNormalized;
                    // The box centre is placed so that its bottom sits just above the hit point.
                    position = hit.Point + FPVector3.Up * (definition.Extents.Y + HeistMath.F(15));
                }
                if (ground == FP.MaxValue) continue;
                // Shrinking the box slightly keeps its contact with the ground below from counting
                // as blocked.
                var blocked = frame.Physics3D.OverlapShape(position, rotation, Shape3D.CreateBox(definition.Extents - FPVector3.One * HeistMath.F(3)));
                success = true;
                for (var bi = 0; bi < blocked.Count; bi++) if (blocked[bi].Entity != item && blocked[bi].Entity != player) { success = false; break; }
            }
            if (!success && !disconnect) return false;
            var itemPose = frame.Unsafe.GetPointer<Transform3D>(item);
            itemPose->Position = success ? position : definition.Position;
            itemPose->Rotation = success ? rotation : definition.Rotation;
            frame.Unsafe.GetPointer<PhysicsCollider3D>(item)->Enabled = true;
            var body = frame.Unsafe.GetPointer<PhysicsBody3D>(item);
            // Turning the item dynamic again lets physics move it. It leaves with a scaled share
            // of the carrier's velocity.
            body->IsKinematic = false;
            body->WakeUp();
            body->Velocity = state->Velocity * HeistMath.F(250);
            body->AngularVelocity = FPVector3.Zero;
            loot->Carrier = EntityRef.None;
            // Both links and the focus are cleared, matching what Interact set.
            state->Focus = state->CarriedItem = EntityRef.None;
            return true;
        }
    }
}
