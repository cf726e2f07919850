/*
 * Runs the deterministic simulation of drivable vehicles: it spawns them from the world asset at
 * init, drives each one every tick with a raycast wheel, suspension and tire model, and moves
 * players into and out of the driver seat. InteractPlayers turns a player's button press into a
 * call to Interact, which either toggles a walkable vehicle's entrance or starts a transfer by
 * setting TransferPhase, TransferElapsed and TransferPoint on the vehicle. Drive then advances
 * that timer each tick and completes the hand-over, and the progress helpers turn the same timer
 * into animation curves. HeldDoorMask is shared state: on ordinary cars it marks doors held open
 * after an exit, and on walkable interiors it marks the entrance as open. NearestHit, ClearExit
 * and the sweep tests supply the physics and space checks behind these decisions.
 */
using Photon.Deterministic;
using Quantum.Physics3D;
using System.Runtime.CompilerServices;

namespace Quantum
{
    public partial class HeistVehicles : SystemMainThread
    {
        /// <summary>
        /// Values of HeistVehicle.TransferPhase; 0 means no transfer is running, which is the only
        /// phase in which a seated driver's input is read.
        /// </summary>
        public const int Entering = 1;
        public const int Exiting = 2;
        /// <summary>
        /// Ray and overlap queries hit static, kinematic and dynamic colliders and compute detailed
        /// hit info such as normals, which the ground checks below read.
        /// </summary>
        private const QueryOptions Solids = QueryOptions.HitStatics | QueryOptions.HitKinematics |
            QueryOptions.HitDynamics | QueryOptions.ComputeDetailedInfo;
        /// <summary>
        /// UserTag values put on the compound's entrance blocker and ramp shapes, so those two can
        /// be told apart from the other cabin boxes.
        /// </summary>
        private const ushort EntranceTag = 1;
        private const ushort RampTag = 2;
        public static FP TransferDuration => HeistMath.F(3600);
        public static FP TransferDurationFor(int side, int phase = Exiting)
        {
            // Side 1 uses the longer 4.8 duration and every other side uses
            // TransferDuration, so both callers and the progress curve must ask for the duration
            // with the same side value.
            var duration = side == 1 ? HeistMath.F(4800) : TransferDuration;
            // Entering scales the duration by 0.9 and adds one second, which is the
            // one second that TransferProgress spends in its slow segment.
            return phase == Entering ? duration * HeistMath.F(900) + 1 : duration;
        }

        /// <summary>
        /// Piecewise progress from 0 to 1 for a transfer; only Entering has the slow middle
        /// segment, and every other phase is a straight ratio of the plain side duration.
        /// </summary>
        public static FP TransferProgress(FP elapsed, int side, int phase)
        {
            var duration = TransferDurationFor(side);
            if (phase != Entering) return FPMath.Clamp01(elapsed / duration);
            // The hold point sits at 0.27 of the plain duration, and progress there equals 0.27.
            var hold = duration * HeistMath.F(270);
            // Up to the hold point, Entering follows the same straight ratio as the other phases.
            if (elapsed <= hold) return FPMath.Clamp01(elapsed / duration);
            // For one second after the hold point, progress rises at 0.1 per second, so it ends
            // at 0.27 + 0.1.
            if (elapsed <= hold + 1) return HeistMath.F(270) + (elapsed - hold) * HeistMath.F(100);
            // The one-second slow segment is removed from the clock and the 0.1
            // already gained is added back, so this segment joins the previous one without a jump.
            return FPMath.Clamp01((elapsed - (1 - duration * HeistMath.F(100))) / duration);
        }

        /// <summary>
        /// Step and walkable-interior configs get a straight ratio over the phase's own scaled
        /// duration; others divide elapsed by TransferTimeScale and use the curved version. With
        /// Entering and the stated 0.9 and 0.1 values, Drive stops at elapsed/scale = 0.9d + 1, and
        /// the last segment gives (0.9d + 1 - 1 + 0.1d) / d = 1, so the curve lands exactly on 1
        /// when the phase ends.
        /// </summary>
        public static FP TransferProgress(FP elapsed, int side, int phase, HeistVehicleConfig config) =>
            config.UsesSteps || config.WalkableInterior ? FPMath.Clamp01(elapsed / (TransferDurationFor(side, phase) * config.TransferTimeScale)) :
            TransferProgress(elapsed / config.TransferTimeScale, side, phase);

        /// <summary>
        /// Maps progress to distance travelled with eased ends. The first and last 0.15
        /// of progress accelerate and decelerate, and the middle moves at a constant rate. The
        /// result always starts at 0 and ends at 1.
        /// </summary>
        public static FP WalkTravel(FP progress)
        {
            progress = FPMath.Clamp01(progress);
            var ease = HeistMath.F(150);
            // Progress past 1 - ease is mirrored onto the start, so one easing formula serves both
            // ends, and the result is flipped back on return.
            var side = progress > 1 - ease;
            if (side) progress = 1 - progress;
            FP raw;
            if (progress < ease)
            {
                var t = progress / ease;
                // Ease-in term: at t = 1 it equals (ease / 2) / (1 - ease) with slope 1 / (1 -
                // ease), the same value and slope as the linear part, so the joint has no kink.
                raw = (ease * (t * t * t - (t * t * t * t) / 2)) / (1 - ease);
            }
            else
            {
                // Shifting by ease / 2 and dividing by 1 - ease maps the midpoint 0.5 to exactly
                // 0.5, so the mirrored half meets this one.
                raw = (progress - ease / 2) / (1 - ease);
            }
            return side ? 1 - raw : raw;
        }

        public static FP TransferTravel(FP progress)
        {
            // Motion only happens between progress 0.37 and 0.37 + 0.53. Outside that window t is
            // clamped, and smoothstep 3t^2 - 2t^3 eases the travel inside it.
            var t = FPMath.Clamp01((progress - HeistMath.F(370)) / HeistMath.F(530));
            // Smoothstep: t = 0.5 gives 0.25 * 2 = 0.5, with zero slope at both ends of the
            // window.
            return t * t * (3 - 2 * t);
        }

        public override void OnInit(Frame frame)
        {
            // Each vehicle gets its array index as SpawnIndex, and each station gets its own
            // entity holding only its index and runtime state such as the cooldown.
            var spawns = frame.FindAsset<HeistWorld>(frame.RuntimeConfig.HeistWorld).Vehicles;
            for (var i = 0; i < spawns.Length; i++) Spawn(frame, spawns[i], i);
            var stations = frame.FindAsset<HeistWorld>(frame.RuntimeConfig.HeistWorld).VehicleStations;
            for (var i = 0; i < stations.Length; i++)
                frame.Add(frame.Create(), new HeistVehicleStationState { Index = i });
        }

        /// <summary>
        /// Creates the vehicle from its prototype, then overwrites its pose and HeistVehicle data,
        /// builds the collider and adds a dynamic body. spawnIndex defaults to -1 for vehicles not
        /// taken from the world list.
        /// </summary>
        public static unsafe EntityRef Spawn(Frame frame, HeistVehicleDefinition spawn, int spawnIndex = -1)
        {
            var config = frame.FindAsset<HeistVehicleConfig>(spawn.Config);
            var vehicle = frame.Create(spawn.Prototype);
            frame.Set(vehicle, new Transform3D { Position = spawn.Position, Rotation = spawn.Rotation });
            frame.Set(vehicle, new HeistVehicle { Config = spawn.Config, SpawnIndex = spawnIndex });
            if (config.WalkableInterior)
            {
                // A walkable interior gets a compound of the cabin boxes plus the entrance
                // blocker, so players can stand inside while the ramp and entrance stay separately
                // tagged shapes.
                var compound = Shape3D.CreatePersistentCompound();
                for (var i = 0; i < config.CabinCollision.Length; i++)
                {
                    // The ramp slot starts from RampBox(0) instead of its configured box and is
                    // tagged RampTag.
                    var box = i == config.EntranceRampIndex ? config.RampBox(0) : config.CabinCollision[i];
                    var shape = Shape3D.CreateBox(
                        box.Extents, box.Center, FPQuaternion.Euler(box.Euler));
                    if (i == config.EntranceRampIndex) shape.UserTag = RampTag;
                    compound.Compound.AddShape(frame, ref shape);
                }
                // The entrance blocker is appended last, after all cabin boxes.
                var ramp = EntranceShape(config);
                compound.Compound.AddShape(frame, ref ramp);
                frame.Add(vehicle, PhysicsCollider3D.Create(frame, compound));
                // The persistent compound is released once the collider has been created from it.
                compound.Compound.FreePersistent(frame);
            }
            else frame.Add(vehicle, PhysicsCollider3D.Create(
                frame, Shape3D.CreateBox(config.BodyExtents, config.BodyCenter)));
            // The body is created with the config's mass and centre of mass; continuous collision
            // detection keeps a fast car from passing through thin colliders between ticks.
            var body = PhysicsBody3D.CreateDynamic(config.Mass, HeistMath.F(35), HeistMath.F(900),
                false, false, RotationFreezeFlags.None, config.CenterOfMass);
            body.UseContinuousCollisionDetection = true;
            frame.Add(vehicle, body);
            // Inertia is recomputed only when the config asks for a different centre of mass or
            // inertia scale; the body is added first because this step reads it back through the
            // entity.
            if (config.OverrideCenterOfMass || config.InertiaScale != 1)
            {
                var physics = frame.Unsafe.GetPointer<PhysicsBody3D>(vehicle);
                if (config.OverrideCenterOfMass) physics->CenterOfMass = config.CenterOfMass;
                physics->InertiaScale = config.InertiaScale;
                physics->ResetInertia(frame, vehicle);
            }
            return vehicle;
        }

        public override unsafe void Update(Frame frame)
        {
            // Every entity with a vehicle, transform and body is driven with its own config asset.
            var filter = frame.Filter<HeistVehicle, Transform3D, PhysicsBody3D>();
            while (filter.NextUnsafe(out var entity, out var car, out var transform, out var body))
                Drive(frame, entity, car, transform, body, frame.FindAsset<HeistVehicleConfig>(car->Config));
        }

        /// <summary>
        /// Called once per tick from outside this system; it first ticks station cooldowns down,
        /// floored at 0, then handles each player's button presses.
        /// </summary>
        public static unsafe void InteractPlayers(Frame frame)
        {
            var stations = frame.Filter<HeistVehicleStationState>();
            while (stations.NextUnsafe(out _, out var state))
                state->Cooldown = FPMath.Max(0, state->Cooldown - frame.DeltaTime);
            // Players are handled in slot order 0 to 3, so they act in a fixed order each tick,
            // and an earlier slot's change, such as taking a driver seat, is already visible to
            // later slots.
            for (var slot = 0; slot < 4; slot++)
            {
                var raccoons = frame.Filter<HeistRaccoon, Transform3D>();
                while (raccoons.NextUnsafe(out var entity, out var raccoon, out var transform))
                {
                    if ((int)raccoon->Player != slot) continue;
                    var input = frame.GetPlayerInput(raccoon->Player);
                    // Only presses count, and the steps below form a priority chain: a general
                    // interaction first, then nothing while carrying an item, then stations when
                    // nothing is focused, and finally vehicles, which react only to Interact.
                    if (!input->Interact.WasPressed && !input->PreviousVehicle.WasPressed && !input->NextVehicle.WasPressed) continue;
                    if (input->Interact.WasPressed && HeistInteractions.Interact(frame, entity, raccoon, transform)) continue;
                    if (raccoon->CarriedItem.IsValid) continue;
                    if (!raccoon->Focus.IsValid && HeistVehicleStations.Interact(frame, raccoon, transform->Position, input)) continue;
                    if (input->Interact.WasPressed) Interact(frame, entity, raccoon, transform);
                }
            }
        }
        /// <summary>
        /// One physics tick for a vehicle: resolve any running seat transfer, read driver input,
        /// update doors and windows, apply suspension, tire, anti-roll, drag and downforce forces,
        /// and finally pin a resting car in place.
        /// </summary>
        private static unsafe void Drive(Frame frame, EntityRef entity, HeistVehicle* car, Transform3D* transform,
            PhysicsBody3D* body, HeistVehicleConfig c)
        {
            var dt = frame.DeltaTime;
            var up = transform->Rotation * FPVector3.Up;
            // Velocity in the car's own frame; its signed Z component is forward speed, used below
            // for braking, steering and wheel spin.
            var local = FPQuaternion.Inverse(transform->Rotation) * body->Velocity;
            car->Speed = local.Z;

            FP throttle = 0, steer = 0; var brake = false;
            // The driver counts as seated only while its entity still has a HeistRaccoon.
            var seated = car->Driver.IsValid && frame.Has<HeistRaccoon>(car->Driver);
            if (seated && car->TransferPhase != 0)
            {
                car->Throttle = 0;
                // The timer stops at the duration, and this end time matches the one the progress
                // curves are evaluated against.
                var duration = TransferDurationFor(car->DoorSide, car->TransferPhase) * c.TransferTimeScale;
                car->TransferElapsed = FPMath.Min(duration, car->TransferElapsed + dt);
                if (car->TransferElapsed >= duration)
                {
                    // Only an exit can be blocked; the exit point is checked again at the end
                    // because something may have moved into it during the transfer.
                    var blocked = car->TransferPhase == Exiting &&
                        !ClearExit(frame, entity, car->Driver, *transform, car->TransferPoint);
                    if (car->TransferPhase == Exiting && !blocked)
                    {
                        var driver = car->Driver;
                        var passenger = frame.Unsafe.GetPointer<HeistRaccoon>(driver);
                        passenger->Vehicle = EntityRef.None;
                        passenger->SupportVehicle = EntityRef.None;
                        passenger->SurfaceVelocity = FPVector3.Zero;
                        passenger->Velocity = FPVector3.Zero;
                        passenger->VerticalSpeed = passenger->TurnIntent = passenger->TurnRate = passenger->AngularVelocity = 0;
                        passenger->Pivoting = passenger->Moving = passenger->HasPlan = passenger->Assisting = passenger->Preparing = false;
                        // The released player is reset to a standing state, and its character
                        // controller is switched back on and teleported to the exit point facing
                        // TransferRotation, with all carried-over velocity removed.
                        passenger->Direction = car->TransferRotation * FPVector3.Forward;
                        var kcc = frame.Unsafe.GetPointer<KCC>(driver);
                        kcc->SetActive(true);
                        kcc->Teleport(frame, car->TransferPoint);
                        kcc->SetLookRotation(car->TransferRotation);
                        kcc->SetKinematicVelocity(FPVector3.Zero);
                        kcc->SetDynamicVelocity(FPVector3.Zero);
                        frame.Unsafe.GetPointer<Transform3D>(driver)->Rotation = car->TransferRotation;
                        // Ordinary cars hold the used door open: side 1 sets bit 2 and any other
                        // side sets bit 1, matching the side-to-bit order in UpdateHeldDoors.
                        if (!c.WalkableInterior) car->HeldDoorMask |= car->DoorSide == 1 ? 2 : 1;
                        car->Driver = EntityRef.None;
                        seated = false;
                    }
                    // A blocked exit turns into an entry from the start, so the driver climbs back
                    // in; a finished entry or exit returns to phase 0. TransferSequence changes
                    // whenever a new transfer starts.
                    car->TransferPhase = blocked ? Entering : 0;
                    if (blocked) { car->TransferElapsed = 0; car->TransferSequence++; }
                }
            }
            if (seated && car->TransferPhase == 0)
            {
                // Input is read only when the seated driver is not mid-transfer, and both axes are
                // clamped to -1..1.
                var input = frame.GetPlayerInput(frame.Get<HeistRaccoon>(car->Driver).Player);
                throttle = FPMath.Clamp(input->Drive.Y, -1, 1);
                steer = FPMath.Clamp(input->Drive.X, -1, 1);
                brake = input->Handbrake.IsDown;
                if (c.HasWindows && input->ToggleWindows.WasPressed) car->WindowsOpen = !car->WindowsOpen;
            }
            else if (!seated) { car->Driver = EntityRef.None; car->TransferPhase = 0; }
            UpdateHeldDoors(frame, car, *transform, c);

            // An entrance that is not fully shut on a walkable-interior car cuts throttle, so the
            // car cannot drive off with its ramp in the wrong state.
            var open = c.WalkableInterior && UpdateEntrance(frame, entity, car, *transform, c, throttle != 0);
            if (open) { throttle = 0; car->Throttle = 0; }

            // Windows move toward fully open or fully closed at a fixed rate per second through
            // HeistMath.Move.
            car->WindowOpenAmount = HeistMath.Move(car->WindowOpenAmount,
                car->WindowsOpen ? FP._1 : FP._0, dt * HeistMath.F(1250));
            // Input opposite to the current motion above 0.25 speed counts as braking,
            // not as driving the other way.
            var reverse = throttle * car->Speed < -HeistMath.F(250);
            // Brake is full whenever nobody drives, a transfer runs or the entrance is open. When
            // the stick opposes the motion, the brake equals the stick amount: throttle -0.6 while
            // rolling forward gives Brake 0.6 and a throttle target of 0.
            car->Brake = !seated || car->TransferPhase != 0 || open ? FP._1 : reverse ? FPMath.Abs(throttle) : FP._0;
            car->Handbraking = brake;
            car->Throttle = HeistMath.Move(car->Throttle,
                reverse ? FP._0 : throttle, dt * 4);
            // Steering angle blends from the low-speed limit to the high-speed limit over speeds 0
            // to 24: at speed 12 it is halfway, and at 24 or more it is HighSpeedSteer.
            var angle = FPMath.Lerp(c.LowSpeedSteer, c.HighSpeedSteer, FPMath.Clamp01(FPMath.Abs(car->Speed) / 24));
            car->Steering = HeistMath.Move(car->Steering, steer * angle, dt * c.SteerRate);

            car->GroundedWheels = 0;
            car->Slip = 0;
            var wheels = c.Wheels.Length;
            // Wheel order matters: indices 0 and 1 are the steered, undriven front pair, and the
            // anti-roll step pairs wheels left then right per axle.
            for (var i = 0; i < wheels; i++)
            {
                var point = transform->Position + transform->Rotation * c.Wheels[i];
                var radius = c.WheelRadius(i);
                // Wheel spin angle advances by distance over radius and wraps at 2π.
                car->WheelRotation[i] = (car->WheelRotation[i] + car->Speed * dt / radius) % (2 * FP.Pi);
                var maximum = c.SuspensionLength + radius;
                // A wheel without valid ground keeps full extension, which the anti-roll step
                // reads as not touching.
                car->Suspension[i] = c.SuspensionLength;
                // Hits on surfaces whose normal falls below the F(250) up-dot threshold don't
                // support the wheel.
                if (!NearestHit(frame, entity, point, -up, maximum, out var hit, EntityRef.None) ||
                    FPVector3.Dot(hit.Normal, up) < HeistMath.F(250)) continue;

                car->GroundedWheels++;
                // Suspension extension is the hit distance beyond the wheel radius, clamped to
                // 0..SuspensionLength.
                var distance = FPMath.Clamp((hit.Point - point).Magnitude - radius,
                    0, c.SuspensionLength);
                car->Suspension[i] = distance;
                var velocity = body->GetPointVelocity(hit.Point, transform);
                var compression = c.SuspensionLength - distance;
                // Spring force minus damping on the contact point's vertical velocity, clamped so
                // the ground only pushes and never pulls, and to at most 16 times the mass per
                // wheel.
                var normalForce = FPMath.Clamp(compression * c.Spring -
                    FPVector3.Dot(velocity, up) * c.Damper, 0, c.Mass * 16);
                body->AddForceAtPosition(up * normalForce, point, transform);

                var front = i < 2;
                var wheelRotation = front ? transform->Rotation * FPQuaternion.Euler(0, car->Steering, 0) : transform->Rotation;
                var forward = wheelRotation * FPVector3.Forward;
                // Forward is flattened onto the contact plane and side lies perpendicular to it in
                // that plane, so on slopes the tire forces stay along the surface.
                forward = (forward - hit.Normal * FPVector3.Dot(forward, hit.Normal)).Normalized;
                var side = FPVector3.Cross(hit.Normal, forward).Normalized;

                var sideSpeed = FPVector3.Dot(velocity, side);
                var forwardSpeed = FPVector3.Dot(velocity, forward);
                // Front tires use the base grip; rear tires use the handbrake grip while the
                // handbrake is held and the rear grip otherwise. available is this wheel's
                // friction limit.
                var grip = c.TireGrip * (front ? FP._1 : brake ? c.HandbrakeGrip : c.RearGrip);
                var available = normalForce * grip;
                // Lateral force opposes sideways sliding, is spread across the wheels and is
                // clamped to the friction limit.
                var slip = FPMath.Clamp(-sideSpeed * c.Mass * c.CornerStiffness / wheels, -available, available);
                var speedLimit = car->Throttle >= 0 ? c.TopSpeed : c.ReverseSpeed;
                // Engine force goes only to rear wheels and is split over wheels - 2, so a config
                // needs more than two wheels. It fades out over the last 7 units below the speed
                // limit: TopSpeed 30 at speed 26 gives 4/7 of the share.
                var drive = front ? FP._0 : car->Throttle * c.EngineForce / (wheels - 2) *
                    FPMath.Clamp01((speedLimit - FPMath.Abs(car->Speed)) / 7);
                // Brake force is shared by all wheels, with extra handbrake force on the rear
                // wheels; an idle stick also adds rolling drag proportional to mass.
                var brakeTorque = car->Brake * c.BrakeForce / wheels +
                    (!front && brake ? c.BrakeForce / (wheels - 2) : 0);
                var resistance = c.RollingResistance / wheels +
                    (FPMath.Abs(throttle) < HeistMath.F(50) ? c.Mass * HeistMath.F(400) / wheels : 0);
                // Capped at |v| * Mass / (wheels * dt), the force that would stop this wheel's
                // share of forward speed within one tick, so braking cannot push the car
                // backwards.
                var brakeForce = FPMath.Min(brakeTorque + resistance,
                    FPMath.Abs(forwardSpeed) * c.Mass / (wheels * dt));
                drive -= FPMath.Sign(forwardSpeed) * brakeForce;

                var force = side * slip + forward * drive;
                // Dividing by Mass before taking Magnitude keeps the squared components small in
                // fixed-point math. If the combined side and drive force exceeds the friction
                // limit, it is scaled down to it.
                var magnitude = (force / c.Mass).Magnitude * c.Mass;
                if (magnitude > available && magnitude > HeistMath.F(1)) force *= available / magnitude;
                // Tire forces act a little above the contact point instead of at it.
                var application = hit.Point + up * HeistMath.F(240);
                body->AddForceAtPosition(force, application, transform);
                // Slip reports the largest sideways speed of any grounded wheel this tick.
                car->Slip = FPMath.Max(car->Slip, FPMath.Abs(sideSpeed));
            }

            // Anti-roll per axle: the extension difference pushes the more extended side down and
            // the other side up. Left 0.3 and right 0.1 with AntiRoll k give 0.2k, applied down at
            // the left wheel and up at the right. A wheel at full extension gets no force.
            for (var axle = 0; axle < wheels / 2; axle++)
            {
                var left = axle * 2;
                var right = left + 1;
                var roll = (car->Suspension[left] - car->Suspension[right]) * c.AntiRoll;
                if (car->Suspension[left] < c.SuspensionLength)
                    body->AddForceAtPosition(-up * roll, transform->Position + transform->Rotation * c.Wheels[left], transform);
                if (car->Suspension[right] < c.SuspensionLength)
                    body->AddForceAtPosition(up * roll, transform->Position + transform->Rotation * c.Wheels[right], transform);
            }
            // Quadratic aerodynamic drag: the force is -v * |v| * AeroDrag.
            var drag = body->Velocity.Magnitude;
            body->AddForce(-body->Velocity * drag * c.AeroDrag);
            // Downforce grows with speed squared, applies only with at least two wheels grounded,
            // and is capped at 7000.
            if (car->GroundedWheels >= 2)
                body->AddForce(-up * FPMath.Min(7000, car->Speed * car->Speed * c.Downforce));

            // With no input, all wheels down, the car upright and nearly still, it is pinned:
            // horizontal velocity, yaw rate, and this tick's horizontal force and yaw torque are
            // cancelled so it does not creep.
            if (throttle == 0 && car->Throttle == 0 &&
                car->GroundedWheels == wheels && up.Y >= HeistMath.F(900) &&
                FPMath.Abs(body->Velocity.X) < HeistMath.F(20) &&
                FPMath.Abs(body->Velocity.Z) < HeistMath.F(20) &&
                FPMath.Abs(body->Velocity.Y) < HeistMath.F(150) &&
                body->AngularVelocity.Magnitude < HeistMath.F(20))
            {
                body->Velocity.X = body->Velocity.Z = 0;
                body->AngularVelocity.Y = 0;
                body->AddForce(-body->Force.XZ.XOY);
                body->AddTorque(-FPVector3.Up * body->Torque.Y);
                car->Speed = 0;
            }
        }

        /// <summary>
        /// Vehicle use for one player: from inside, it tries to start an exit; from outside, it
        /// picks the focused vehicle's entrance or driver door and either toggles the entrance or
        /// starts an entry.
        /// </summary>
        private static unsafe void Interact(Frame frame, EntityRef player, HeistRaccoon* raccoon, Transform3D* transform)
        {
            if (raccoon->Vehicle.IsValid)
            {
                // If the vehicle entity no longer has a HeistVehicle, the player is simply
                // released in place.
                if (!frame.Unsafe.TryGetPointer<HeistVehicle>(raccoon->Vehicle, out var car))
                {
                    raccoon->Vehicle = EntityRef.None;
                    frame.Unsafe.GetPointer<KCC>(player)->SetActive(true);
                    return;
                }
                var config = frame.FindAsset<HeistVehicleConfig>(car->Config);
                if (car->TransferPhase != 0) return;
                var body = frame.Get<PhysicsBody3D>(raccoon->Vehicle);
                if (body.Velocity.Magnitude > config.ExitMaxSpeed) return;
                var pose = frame.Get<Transform3D>(raccoon->Vehicle);
                // Two tries: first the side the driver entered by, then the opposite side,
                // skipping sides with no door. DoorSide 1 maps to side 1 and anything else to -1.
                for (var offset = 0; offset < 2; offset++)
                {
                    var side = offset == 0 ?
                        (car->DoorSide == 1 ? 1 : -1) :
                        (car->DoorSide == 1 ? -1 : 1);
                    if (!config.CanEnter(side)) continue;
                    var local = config.ExitPoint(side);
                    var world = pose.Position + pose.Rotation * local;
                    FPVector3 point;
                    if (config.WalkableInterior)
                    {
                        // Walkable interiors exit onto a point inside the car, lifted along the
                        // car's up axis.
                        point = world + pose.Rotation * FPVector3.Up * HeistMath.F(25);
                    }
                    else
                    {
                        // Other cars cast a 3-unit ray down from one unit above the exit point and
                        // need fairly flat ground; the exit point then sits just above the hit.
                        if (!NearestHit(frame, raccoon->Vehicle, world + FPVector3.Up, FPVector3.Down,
                            3, out var hit, EntityRef.None) || hit.Normal.Y < HeistMath.F(700)) continue;
                        point = hit.Point + FPVector3.Up * HeistMath.F(50);
                    }
                    if (!ClearExit(frame, raccoon->Vehicle, player, pose, point)) continue;
                    // The exit only starts here; Drive finishes it once the timer runs out and
                    // re-checks the spot at that time.
                    car->TransferPhase = Exiting;
                    car->TransferElapsed = 0;
                    car->TransferSequence++;
                    car->TransferPoint = point;
                    // The player faces backwards for walkable interiors and otherwise outward from
                    // the door side, for example -90 degrees about up for side -1.
                    car->TransferRotation = pose.Rotation * FPQuaternion.Euler(0,
                        config.WalkableInterior ? 180 : side * 90, 0);
                    car->DoorSide = side;
                    return;
                }
                return;
            }
            // Only the vehicle the player has in focus is considered, and only when it is nearly
            // still.
            var filter = frame.Filter<HeistVehicle, Transform3D, PhysicsBody3D>();
            var best = EntityRef.None;
            FP bestDistance = FP.MaxValue;
            var bestSide = -1;
            var bestEntrance = false;
            while (filter.NextUnsafe(out var entity, out var car, out var pose, out var body))
            {
                if (entity != raccoon->Focus) continue;
                if (body->Velocity.Magnitude > 2) continue;
                var config = frame.FindAsset<HeistVehicleConfig>(car->Config);
                var local = FPQuaternion.Inverse(pose->Rotation) * (transform->Position - pose->Position);
                if (config.WalkableInterior)
                {
                    if (body->Velocity.Magnitude > HeistMath.F(200)) continue;
                    // Entrance distance is squared and measured in car-local space, so it compares
                    // directly with the squared seat distance below.
                    var distance = (local - config.Entrance).SqrMagnitude;
                    if (distance < HeistMath.F(1450) * HeistMath.F(1450) && distance < bestDistance)
                    { best = entity; bestDistance = distance; bestEntrance = true; }
                }
                // A vehicle without a driver may also offer its door, and the door replaces the
                // entrance only when its seat is nearer.
                if (car->Driver.IsValid) continue;
                // Ordinary cars use the door on the side where the player stands: negative local X
                // is side -1.
                var side = config.WalkableInterior ? 1 : local.X < 0 ? -1 : 1;
                if (!config.CanEnter(side)) continue;
                if (config.WalkableInterior &&
                    FPMath.Abs(local.Y - config.DriverAccessPoint.Y) > HeistMath.F(220)) continue;
                var seat = pose->Position + pose->Rotation * config.EntryPoint(side);
                var seatDistance = (seat - transform->Position).SqrMagnitude;
                if (seatDistance > config.EntryRange * config.EntryRange || seatDistance >= bestDistance) continue;
                // Line of sight runs from eye height to the seat, and any hit other than this
                // vehicle blocks entry; very short rays are not cast.
                var eye = transform->Position + FPVector3.Up * HeistMath.F(350);
                var toSeat = seat - eye;
                if (toSeat.Magnitude > HeistMath.F(10) &&
                    NearestHit(frame, player, eye, toSeat.Normalized, toSeat.Magnitude, out var blocker,
                        EntityRef.None) && blocker.Entity != entity) continue;
                best = entity; bestDistance = seatDistance; bestSide = side; bestEntrance = false;
            }
            if (!best.IsValid) return;
            var target = frame.Unsafe.GetPointer<HeistVehicle>(best);
            if (bestEntrance) { ToggleEntrance(frame, best, target); return; }
            target->Driver = player;
            target->TransferPhase = Entering;
            target->TransferElapsed = 0;
            target->TransferSequence++;
            // TransferPoint and TransferRotation hold the player's starting pose for the entry,
            // and the character controller stays off while the vehicle carries the player.
            target->TransferPoint = transform->Position;
            target->TransferRotation = transform->Rotation;
            target->DoorSide = bestSide;
            raccoon->Vehicle = best;
            raccoon->SupportVehicle = EntityRef.None;
            raccoon->SurfaceVelocity = FPVector3.Zero;
            raccoon->Moving = raccoon->HasPlan = raccoon->Assisting = raccoon->Preparing = false;
            frame.Unsafe.GetPointer<KCC>(player)->SetActive(false);
        }

        /// <summary>
        /// Whether a player standing at `feet` can use the vehicle's entrance or one of its doors;
        /// `point` is the entrance or the door's entry point.
        /// </summary>
        public static bool TryInteraction(Frame frame, EntityRef player, EntityRef entity, FPVector3 feet,
            out FPVector3 point, out int side, out bool entrance)
        {
            // Uses the same tests as Interact's entry search, except that the entrance wins
            // outright whenever it is in range, without a distance comparison and without needing
            // a free driver seat.
            point = default; side = 0; entrance = false;
            if (!frame.TryGet<HeistVehicle>(entity, out var car) ||
                !frame.TryGet<Transform3D>(entity, out var pose) ||
                !frame.TryGet<PhysicsBody3D>(entity, out var body) ||
                body.Velocity.Magnitude > 2) return false;
            var config = frame.FindAsset<HeistVehicleConfig>(car.Config);
            var local = FPQuaternion.Inverse(pose.Rotation) * (feet - pose.Position);
            if (config.WalkableInterior && body.Velocity.Magnitude <= HeistMath.F(200) &&
                (local - config.Entrance).SqrMagnitude < HeistMath.F(1450) * HeistMath.F(1450))
            { point = pose.Position + pose.Rotation * config.Entrance; entrance = true; }
            else
            {
                if (car.Driver.IsValid) return false;
                side = config.WalkableInterior ? 1 : local.X < 0 ? -1 : 1;
                if (!config.CanEnter(side) ||
                    config.WalkableInterior && FPMath.Abs(local.Y - config.DriverAccessPoint.Y) > HeistMath.F(220)) return false;
                point = pose.Position + pose.Rotation * config.EntryPoint(side);
                if ((point - feet).SqrMagnitude > config.EntryRange * config.EntryRange) return false;
            }
            // The final check is made from eye height above the feet, matching the height Interact
            // uses.
            return HeistInteractions.Visible(frame, player, entity,
                feet + FPVector3.Up * HeistMath.F(350), point);
        }

        /// <summary>
        /// Releases the held doors of ordinary cars: a bit stays set only while that door is being
        /// entered or a player outside any vehicle still stands in its swing. Bits are never set
        /// here, so a mask of 3 with nobody near and no entry becomes 0.
        /// </summary>
        private static unsafe void UpdateHeldDoors(Frame frame, HeistVehicle* car, Transform3D pose,
            HeistVehicleConfig c)
        {
            if (c.WalkableInterior) return;
            if (car->HeldDoorMask == 0) return;
            // During an entry, the door being entered stays held until progress reaches 0.93.
            var retain = car->TransferPhase == Entering &&
                TransferProgress(car->TransferElapsed, car->DoorSide, Entering, c) < HeistMath.F(930)
                ? car->HeldDoorMask & (car->DoorSide == 1 ? 2 : 1) : 0;
            var rotation = FPQuaternion.Inverse(pose.Rotation);
            var passengers = frame.Filter<HeistRaccoon, Transform3D>();
            while (passengers.NextUnsafe(out _, out var raccoon, out var transform))
            {
                if (raccoon->Vehicle.IsValid) continue;
                var local = rotation * (transform->Position - pose.Position);
                // Bit 0 is side -1 and bit 1 is side 1.
                for (var side = 0; side < 2; side++)
                    if ((car->HeldDoorMask & (1 << side)) != 0 &&
                        InDoorSweep(local, side == 0 ? -1 : 1, c)) retain |= 1 << side;
            }
            car->HeldDoorMask &= retain;
        }

        private static bool InDoorSweep(FPVector3 local, int side, HeistVehicleConfig c)
        {
            // Step configs only test a radius around the first step on that side.
            if (c.UsesSteps) return (local - c.Steps(side)[0]).SqrMagnitude < HeistMath.F(2250);
            local = new FPVector3(
                (local.X - c.BoardingOffset.X) / c.BoardingScale.X,
                (local.Y - c.BoardingOffset.Y) / c.BoardingScale.Y,
                (local.Z - c.BoardingOffset.Z) / c.BoardingScale.Z);
            // Points outside this height band in boarding space never count.
            if (local.Y < -1 || local.Y > HeistMath.F(1600)) return false;
            // The door sweep is tested in normalized boarding space: distance from a quarter-arc
            // band of radius up to 1.4 around the hinge, thickened by 0.65.
            var offset = new FPVector2(side * local.X - HeistMath.F(960), HeistMath.F(800) - local.Z);
            // Clamping to the positive quadrant and then to the radius gives a point of the
            // quarter disc near the test point, and the test point counts when it lies within the
            // band thickness of that point.
            var clamped = new FPVector2(FPMath.Max(0, offset.X), FPMath.Max(0, offset.Y));
            var magnitude = clamped.Magnitude;
            if (magnitude > HeistMath.F(1400)) clamped *= HeistMath.F(1400) / magnitude;
            return (offset - clamped).SqrMagnitude < HeistMath.F(650) * HeistMath.F(650);
        }

        /// <summary>
        /// Builds the entrance blocker box with EntranceTag so its shape can be recognized inside
        /// the compound.
        /// </summary>
        private static Shape3D EntranceShape(HeistVehicleConfig c)
        {
            var box = c.EntranceBlocker;
            var shape = Shape3D.CreateBox(box.Extents, box.Center, FPQuaternion.Euler(box.Euler));
            shape.UserTag = EntranceTag;
            return shape;
        }

        private static unsafe void ToggleEntrance(Frame frame, EntityRef entity, HeistVehicle* car)
        {
            var c = frame.FindAsset<HeistVehicleConfig>(car->Config);
            // Bit 2 set means the entrance is open. Opening is always allowed, but closing waits
            // until nobody stands in the ramp area.
            var open = (car->HeldDoorMask & 2) != 0;
            if (open && !EntranceClear(frame, frame.Get<Transform3D>(entity), c)) return;
            // Assigning the mask outright leaves only 0 or 2 and clears any other bit.
            car->HeldDoorMask = open ? 0 : 2;
        }

        /// <summary>
        /// Checks a car-local box around the entrance and ramp for players who are outside every
        /// vehicle; only HeistRaccoon entities count, not other objects.
        /// </summary>
        private static unsafe bool EntranceClear(Frame frame, Transform3D pose, HeistVehicleConfig c)
        {
            var rotation = FPQuaternion.Inverse(pose.Rotation);
            // The inner X bound is the stowed ramp's near edge when the car has a ramp, and
            // otherwise a fixed distance from the entrance.
            var across = c.EntranceRampIndex >= 0 ?
                c.EntranceRampStowed.Center.X - c.EntranceRampStowed.Extents.X :
                c.Entrance.X - HeistMath.F(900);
            var passengers = frame.Filter<HeistRaccoon, Transform3D>();
            while (passengers.NextUnsafe(out _, out var raccoon, out var transform))
            {
                if (raccoon->Vehicle.IsValid) continue;
                var local = rotation * (transform->Position - pose.Position);
                if (local.X > across - HeistMath.F(280) && local.X < c.Entrance.X + HeistMath.F(500) &&
                    FPMath.Abs(local.Z - c.Entrance.Z) < c.EntranceBlocker.Extents.Z + HeistMath.F(300) &&
                    local.Y > -HeistMath.F(400) && local.Y < c.DriverAccessPoint.Y + HeistMath.F(600)) return false;
            }
            return true;
        }

        /// <summary>
        /// Whether a player can be placed at position: it needs ground or an upright car, clear
        /// sight from the seat, a free capsule and no other player too close. Interact calls it
        /// when an exit starts and Drive calls it again when the exit ends.
        /// </summary>
        private static unsafe bool ClearExit(Frame frame, EntityRef vehicle, EntityRef player, Transform3D pose, FPVector3 position)
        {
            var config = frame.FindAsset<HeistVehicleConfig>(frame.Get<HeistVehicle>(vehicle).Config);
            if (config.WalkableInterior)
            {
                // Walkable interiors cannot be exited while the car is tilted past the 0.7 up
                // threshold.
                if ((pose.Rotation * FPVector3.Up).Y < HeistMath.F(700)) return false;
            }
            else if (!NearestHit(frame, vehicle, position + FPVector3.Up * HeistMath.F(350),
                FPVector3.Down, HeistMath.F(500), out var ground, EntityRef.None) || ground.Normal.Y < HeistMath.F(700)) return false;
            // Sight line from the seat to head height at the exit point, ignoring the vehicle and
            // the exiting player.
            var from = pose.Position + pose.Rotation * config.Seat;
            var to = position + FPVector3.Up * HeistMath.F(320);
            var direction = to - from;
            if (NearestHit(frame, vehicle, from, direction.Normalized, direction.Magnitude, out _, player)) return false;
            // A capsule above the exit point must overlap nothing but the player, plus, for
            // walkable interiors, the car itself, whose compound surrounds an inside exit point.
            var overlaps = frame.Physics3D.OverlapShape(position + FPVector3.Up * HeistMath.F(360),
                FPQuaternion.Identity, Shape3D.CreateCapsule(HeistMath.F(260), HeistMath.F(110)), -1, Solids);
            for (var i = 0; i < overlaps.Count; i++)
                if (overlaps[i].Entity != player && !(config.WalkableInterior && overlaps[i].Entity == vehicle))
                    return false;
            // Other players within the F(490) squared-distance threshold also block the exit.
            var passengers = frame.Filter<HeistRaccoon, Transform3D>();
            while (passengers.NextUnsafe(out var entity, out _, out var transform))
                if (entity != player && (transform->Position - position).SqrMagnitude < HeistMath.F(490)) return false;
            return true;
        }

        /// <summary>
        /// Casts through every collider and keeps the nearest hit by squared distance that belongs
        /// to neither ignored entity, returning false when none remains; ignoreAlso is used only
        /// when it is valid.
        /// </summary>
        private static bool NearestHit(Frame frame, EntityRef ignore, FPVector3 origin, FPVector3 direction,
            FP distance, out Hit3D closest, EntityRef ignoreAlso = default)
        {
            var hits = frame.Physics3D.RaycastAll(origin, direction, distance, -1, Solids);
            FP bestDistance = FP.MaxValue;
            closest = default;
            var found = false;
            for (var i = 0; i < hits.Count; i++)
            {
                var hit = hits[i];
                if (hit.Entity == ignore || (ignoreAlso.IsValid && hit.Entity == ignoreAlso)) continue;
                var value = (hit.Point - origin).SqrMagnitude;
                if (value < bestDistance) { closest = hit; bestDistance = value; found = true; }
            }
            return found;
        }
    }
}
