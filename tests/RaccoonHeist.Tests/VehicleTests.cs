/*
 * Runs the heist simulation in headless TestWorlds sessions to check vehicle stations, boarding,
 * driving, leaving the seat, the van's walkable interior and a driver who drops out. Garage builds
 * every test's world on TestWorlds.Level: a car with the default config, a van with the Van
 * config, a station offering both, and four spawns, which tests move before starting a session.
 * Each test sets session.Input to a callback that reads locals the test changes between Tick
 * calls, so setting a flag, ticking once and clearing it makes a single press. Aim, Board and
 * Driving are shared steps that the tests chain together.
 */
using Photon.Deterministic;
using Quantum;
using Xunit;
using Assert = Xunit.Assert;
using static RaccoonHeist.Tests.TestWorlds;

namespace RaccoonHeist.Tests
{
    /// <summary>
    /// Stations, boarding, driving, exit, the walkable interior and leaving, each in a world with a
    /// car, a walkable-interior van and a station offering both.
    /// </summary>
    public unsafe class VehicleTests
    {
        /// <summary>
        /// Center is the box's middle and Extents are half sizes, and the box rolls only about Z.
        /// The Van floor shows this: Cabin(0, 0.5, 0, 1.2, 0.1, 3) spans 6 m in z and its top is at
        /// 0.5 + 0.1 = 0.6 m.
        /// </summary>
        static HeistVehicleConfig.CabinBox Cabin(double x, double y, double z, double ex, double ey, double ez, double roll = 0) =>
            new HeistVehicleConfig.CabinBox { Center = Vector(x, y, z), Extents = Vector(ex, ey, ez), Euler = Vector(0, 0, roll) };

        /// <summary>
        /// A 6 m van with its floor top 0.6 m up, a doorway on the right side at the rear, a ramp that
        /// deploys from under the floor edge down to the ground, and the driver's place at the front left.
        /// </summary>
        static HeistVehicleConfig Van() => new HeistVehicleConfig
        {
            WalkableInterior = true,
            HasWindows = false,
            BodyCenter = Vector(0, 1.45, 0),
            BodyExtents = Vector(1.2, 1.05, 3),
            CabinCollision = new[]
            {
                Cabin(0, 0.5, 0, 1.2, 0.1, 3),                 // floor
                Cabin(-1.15, 1.5, 0, 0.05, 0.9, 3),            // left wall
                Cabin(1.15, 1.5, 0.9, 0.05, 0.9, 2.1),         // right wall ahead of the doorway
                Cabin(1.15, 1.5, -2.7, 0.05, 0.9, 0.3),        // right wall behind it
                Cabin(0, 1.5, 2.95, 1.2, 0.9, 0.05),           // front
                Cabin(0, 1.5, -2.95, 1.2, 0.9, 0.05),          // back
                Cabin(0, 2.45, 0, 1.2, 0.05, 3),               // roof
                Cabin(2.0, 0.3, -1.8, 0.86, 0.03, 0.55, -20),  // ramp, deployed
            },
            EntranceRampIndex = 7,
            EntranceRampStowed = Cabin(1.0, 0.36, -1.8, 0.15, 0.03, 0.55),
            EntranceBlocker = Cabin(1.15, 1.5, -1.8, 0.05, 0.9, 0.6),
            Entrance = Vector(1.2, 0.6, -1.8),
            DriverAccessPoint = Vector(-0.3, 0.6, 2.0),
            Seat = Vector(-0.6, 0.9, 2.4),
        };

        /// <summary>
        /// A car at (-5, 0, 0) and a van at (5, 0, 0), both facing +Z, and a station at (0, 0, -10)
        /// offering the car then the van on a pad at (0, 0, -18) facing +X.
        /// </summary>
        static (HeistWorld World, Map Map, HeistVehicleDefinition Car, HeistVehicleDefinition Van) Garage()
        {
            var (world, map, _) = Level();
            // The car keeps a default config; the boarding and driving tests compare against new
            // HeistVehicleConfig() for its seat and suspension length.
            var car = new HeistVehicleDefinition { Prototype = new EntityPrototype(), Config = new HeistVehicleConfig(), Position = Vector(-5, 0, 0), Rotation = FPQuaternion.Identity };
            var van = new HeistVehicleDefinition { Prototype = new EntityPrototype(), Config = Van(), Position = Vector(5, 0, 0), Rotation = FPQuaternion.Identity };
            // The order sets each vehicle's spawn index as the tests read it: VehicleAt(…, 0) is
            // the car and VehicleAt(…, 1) the van.
            world.Vehicles = new[] { car, van };
            world.VehicleStations = new[]
            {
                new HeistVehicleStationDefinition
                {
                    // With a 1.5 m range, the first spawn, placed on the station, can use it. The
                    // pad's yaw of 90 degrees turns forward to +X.
                    Position = Vector(0, 0, -10), Range = Meters(1.5), SpawnPosition = Vector(0, 0, -18), SpawnRotation = FPQuaternion.Euler(0, 90, 0),
                    Choices = new[] { new HeistVehicleChoice { Name = "Car", Prototype = car.Prototype, Config = car.Config }, new HeistVehicleChoice { Name = "Van", Prototype = van.Prototype, Config = van.Config } }
                }
            };
            // Slot 0 starts on the station and slot 1 starts 4 m behind it at z -14; tests
            // overwrite entries before starting the session.
            world.Spawns = new[] { Vector(0, 0, -10), Vector(0, 0, -14), Vector(-2, 0, -10), Vector(2, 0, -10) };
            return (world, map, car, van);
        }

        static EntityRef VehicleAt(Frame frame, int spawnIndex)
        {
            var filter = frame.Filter<HeistVehicle>();
            while (filter.Next(out var entity, out var vehicle)) if (vehicle.SpawnIndex == spawnIndex) return entity;
            return EntityRef.None;
        }

        static HeistVehicleStationState Station(Frame frame)
        {
            var filter = frame.Filter<HeistVehicleStationState>();
            filter.Next(out _, out var state);
            return state;
        }

        /// <summary>Input aiming from above the raccoon's head at a point, as the camera does.</summary>
        static Input Aim(HeistTestSession session, FPVector3 target, Input input = default)
        {
            // The origin sits one unit above session.Position, as the camera aims, and the
            // direction is the unit vector from it to the target.
            input.AimOrigin = session.Position + FPVector3.Up;
            input.AimDirection = (target - input.AimOrigin).Normalized;
            return input;
        }

        /// <summary>Player 0, standing left of the car, aims at it and presses Interact once.</summary>
        static EntityRef Board(HeistTestSession session)
        {
            var interact = true;
            // The callback reads interact on every call, so clearing it after one tick makes this
            // a single press, aimed at (-5, 0.8, 0) on the car.
            session.Input = (slot, frame) => Aim(session, Vector(-5, 0.8, 0), new Input { Interact = interact });
            session.Tick();
            interact = false;
            return VehicleAt(session.Frame, 0);
        }

        /// <summary>A solo session whose raccoon has boarded the car and sits in it.</summary>
        static HeistTestSession Driving(out EntityRef car)
        {
            // Moving spawn 0 to (-7, 0, 0) puts the raccoon 2 m left of the car at x -5, the side
            // Board presses from.
            var (world, map, _, _) = Garage();
            world.Spawns[0] = Vector(-7, 0, 0);
            var session = Solo(world, map);
            session.Tick(30);
            car = Board(session);
            // 260 ticks let the boarding transfer finish; a TransferPhase of 0 is taken as seated.
            session.Tick(260);
            Assert.Equal(0, session.Frame.Get<HeistVehicle>(car).TransferPhase);
            return session;
        }

        [Fact]
        public void StationCyclesSpawnsReplacesAndReportsFeedback()
        {
            var (world, map, car, van) = Garage();
            world.Spawns[1] = Vector(0, 0, -18);   // the second raccoon starts on the pad
            using var session = Solo(world, map);
            session.Session.AddPlayer(1, new RuntimePlayer());
            Input input = default;
            var walk = default(FPVector2);
            // Slot 0 gets the press under test and any other slot gets the walk vector, so the
            // second raccoon can be moved off the pad and back.
            session.Input = (slot, frame) => slot == 0 ? input : new Input { Move = walk };
            HeistVehicleStationState Press(Input pressed)
            {
                // The state is read on the tick right after the one-tick press, before the 30
                // ticks of rest. That rest also makes the next call a fresh press.
                input = pressed;
                session.Tick();
                input = default;
                var state = Station(session.Frame);
                session.Tick(30);
                return state;
            }
            session.Tick(30);

            // Selection wraps over the two choices: Next from 0 gives 1, Previous gives 0,
            // Previous from 0 wraps to 1, and Next from 1 wraps to 0.
            Assert.Equal(1, Press(new Input { NextVehicle = true }).Selection);
            Assert.Equal(0, Press(new Input { PreviousVehicle = true }).Selection);
            Assert.Equal(1, Press(new Input { PreviousVehicle = true }).Selection);
            Assert.Equal(0, Press(new Input { NextVehicle = true }).Selection);

            // Slot 1 stands on the pad at (0, 0, -18), so the spawn is refused with PadBlocked, a
            // cooldown, and nothing spawned.
            var blocked = Press(new Input { Interact = true });
            Assert.Equal(HeistVehicleStations.PadBlocked, blocked.Feedback);
            Assert.Equal(HeistMath.F(350), blocked.Cooldown);
            Assert.False(blocked.Spawned.IsValid);

            // 120 ticks of walking along +Z take slot 1 off the pad before the next press.
            walk = new FPVector2(0, 1);            // off the pad
            session.Tick(120);
            walk = default;
            var first = Press(new Input { Interact = true });
            Assert.Equal(HeistVehicleStations.Spawned, first.Feedback);
            Assert.Equal(HeistMath.F(350), first.Cooldown);
            Assert.Equal(car.Config, session.Frame.Get<HeistVehicle>(first.Spawned).Config);
            var pose = session.Frame.Get<Transform3D>(first.Spawned);
            // The spawned car must sit within 1 cm of the pad on XZ and face +X, with its forward
            // X above 0.99.
            Assert.True((pose.Position - Vector(0, 0, -18)).XZ.Magnitude < Meters(0.01), $"spawned at {pose.Position}");
            Assert.True((pose.Rotation * FPVector3.Forward).X > Meters(0.99));

            Press(new Input { NextVehicle = true });
            // A second spawn, now the van since the selection is 1, replaces the first: the car's
            // entity no longer exists.
            var second = Press(new Input { Interact = true });
            Assert.Equal(HeistVehicleStations.Spawned, second.Feedback);
            Assert.False(session.Frame.Exists(first.Spawned));
            Assert.Equal(van.Config, session.Frame.Get<HeistVehicle>(second.Spawned).Config);

            walk = new FPVector2(0, -1);           // back beside the van
            session.Tick(120);
            // With the van on the pad, Interact reports Occupied and keeps the same spawned
            // entity.
            var occupied = Press(new Input { Interact = true });
            Assert.Equal(HeistVehicleStations.Occupied, occupied.Feedback);
            Assert.Equal(second.Spawned, occupied.Spawned);
        }

        [Fact]
        public void InteractAtACarDoorBoardsTheDriver()
        {
            var (world, map, _, _) = Garage();
            world.Spawns[0] = Vector(-7, 0, 0);
            using var session = Solo(world, map);
            session.Tick(30);
            var car = Board(session);
            var raccoon = session.Raccoon;
            var state = session.Frame.Get<HeistVehicle>(car);
            // This is read right after the press. The transfer is Entering and is the first in the
            // sequence. The door side is -1 because the raccoon stands on the -X side of a car
            // facing +Z. The car names the raccoon as driver, and the motor names the car.
            Assert.Equal(HeistVehicles.Entering, state.TransferPhase);
            Assert.Equal(1, state.TransferSequence);
            Assert.Equal(-1, state.DoorSide);
            Assert.Equal(raccoon, state.Driver);
            Assert.Equal(car, session.Motor.Vehicle);

            // The KCC data from before seating is kept to show below that seating switches it
            // inactive and leaves its BasePosition untouched.
            var kcc = session.Frame.Get<KCC>(raccoon).Data;
            session.Tick(260);
            state = session.Frame.Get<HeistVehicle>(car);
            Assert.Equal(0, state.TransferPhase);
            var pose = session.Frame.Get<Transform3D>(car);
            var seat = pose.Position + pose.Rotation * new HeistVehicleConfig().Seat;
            // The default config's Seat, turned and moved by the car's pose, gives the world seat;
            // the raccoon must end within 2 cm of it.
            Assert.True((session.Position - seat).Magnitude < Meters(0.02), $"driver at {session.Position}, seat {seat}");
            var seated = session.Frame.Get<KCC>(raccoon).Data;
            Assert.True(seated.Inactive);
            Assert.Equal(kcc.BasePosition, seated.BasePosition);

            // A cab with six boarding steps up its left side and a left path of three points: the
            // driver boarding from the left climbs the six steps.
            var (cabWorld, cabMap, cabCar, _) = Garage();
            var steps = new HeistVehicleConfig
            {
                BoardingSteps = new[] { Vector(-1.3, 0, 0.3), Vector(-1.2, 0.3, 0.3), Vector(-1.1, 0.5, 0.2), Vector(-0.9, 0.7, 0.2), Vector(-0.8, 0.8, 0.1), Vector(-0.6, 0.8, 0.1) },
                LeftBoardingSteps = new[] { Vector(-1.3, 0, 0.3), Vector(-1.0, 0.5, 0.2), Vector(-0.6, 0.8, 0.1) },
            };
            cabCar.Config = steps;
            cabWorld.Spawns[0] = Vector(-7, 0, 0);
            using var cab = Solo(cabWorld, cabMap);
            cab.Tick(30);
            var climbed = Board(cab);
            // Boarding from x -7 again uses the left door, DoorSide -1.
            Assert.Equal(-1, cab.Frame.Get<HeistVehicle>(climbed).DoorSide);
            cab.Tick(260);
            Assert.Equal(0, cab.Frame.Get<HeistVehicle>(climbed).TransferPhase);
            pose = cab.Frame.Get<Transform3D>(climbed);
            seat = pose.Position + pose.Rotation * steps.Seat;
            Assert.True((cab.Position - seat).Magnitude < Meters(0.02), $"driver at {cab.Position}, seat {seat}");
        }

        [Fact]
        public void DrivingThrottlesSteersBrakesAndTogglesTheWindows()
        {
            using var session = Driving(out var entity);
            var drive = default(FPVector2);
            bool handbrake = false, windows = false;
            // Every slot gets the same input, built from the three locals, which the test changes
            // between ticks.
            session.Input = (slot, frame) => new Input { Drive = drive, Handbrake = handbrake, ToggleWindows = windows };
            HeistVehicle Car() => session.Frame.Get<HeistVehicle>(entity);
            Transform3D Pose() => session.Frame.Get<Transform3D>(entity);

            drive = new FPVector2(0, 1);
            session.Tick(60);
            var car = Car();
            var config = new HeistVehicleConfig();
            // After 60 ticks of full throttle from z 0, the car must be past z 2, faster than 5,
            // and on all four wheels.
            Assert.True(Pose().Position.Z > 2, $"car at {Pose().Position}");
            Assert.True(car.Speed > 5, $"speed {car.Speed}");
            Assert.Equal(4, car.GroundedWheels);
            for (var i = 0; i < 4; i++)
            {
                // Each wheel's suspension value stays within its range, from 0.05 up to
                // SuspensionLength less 0.01, and each wheel has turned.
                Assert.InRange(car.Suspension[i].AsFloat, 0.05f, config.SuspensionLength.AsFloat - 0.01f);
                Assert.NotEqual(FP._0, car.WheelRotation[i]);
            }

            // Full left with throttle for 45 ticks must drive both the steering and the yaw from
            // HeistMath.Yaw below -10, so a left turn reads as negative.
            drive = new FPVector2(-1, 1);
            session.Tick(45);
            Assert.True(Car().Steering < -10, $"steering {Car().Steering}");
            var yaw = HeistMath.Yaw(Pose().Rotation * FPVector3.Forward);
            Assert.True(yaw < -10, $"yaw {yaw}");

            drive = default;
            handbrake = true;
            // Speed is sampled when the handbrake goes on; 60 ticks later it must be more than 2
            // lower.
            var speed = Car().Speed;
            session.Tick(60);
            Assert.True(Car().Handbraking);
            Assert.True(Car().Speed < speed - 2, $"speed {speed} -> {Car().Speed}");

            handbrake = false;
            // Each window toggle is a one-tick press followed by 60 ticks. That is long enough for
            // the open amount to settle at 1, and after the second press back at 0.
            windows = true;
            session.Tick();
            windows = false;
            session.Tick(60);
            Assert.True(Car().WindowsOpen);
            Assert.Equal(FP._1, Car().WindowOpenAmount);
            windows = true;
            session.Tick();
            windows = false;
            session.Tick(60);
            Assert.False(Car().WindowsOpen);
            Assert.Equal(FP._0, Car().WindowOpenAmount);
        }

        [Fact]
        public void InteractWhileSeatedExitsBesideTheCar()
        {
            using var session = Driving(out var car);
            var raccoon = session.Raccoon;
            var interact = true;
            session.Input = (slot, frame) => new Input { Interact = interact };
            session.Tick();
            interact = false;
            var state = session.Frame.Get<HeistVehicle>(car);
            // TransferSequence counts transfers on this car: 1 for boarding, 2 for this exit.
            Assert.Equal(HeistVehicles.Exiting, state.TransferPhase);
            Assert.Equal(2, state.TransferSequence);

            session.Tick(250);
            Assert.False(session.Frame.Get<HeistVehicle>(car).Driver.IsValid);
            Assert.False(session.Motor.Vehicle.IsValid);
            var kcc = session.Frame.Get<KCC>(raccoon).Data;
            Assert.False(kcc.Inactive);
            Assert.True(kcc.IsGrounded);
            // state was read on the exit's first tick. Its TransferPoint is where the raccoon must
            // end up, within 1 cm on XZ and at ground height.
            Assert.True((session.Position - state.TransferPoint).XZ.Magnitude < Meters(0.01), $"at {session.Position}, exit {state.TransferPoint}");
            Assert.InRange(session.Position.Y.AsFloat, -0.01f, 0.02f);
            var pose = session.Frame.Get<Transform3D>(car);
            // In the car's own frame, the raccoon ends more than 1.3 m to its left, on the -X
            // side.
            Assert.True((FPQuaternion.Inverse(pose.Rotation) * (session.Position - pose.Position)).X < -Meters(1.3));
        }

        [Fact]
        public void WalkableInteriorOpensHoldsAndCarriesARaccoonInside()
        {
            var (world, map, _, _) = Garage();
            // The van sits at x 5 and its entrance is at local x 1.2, so the doorway is at x 6.2
            // and this spawn is 1 m outside it.
            world.Spawns[0] = Vector(7.2, 0, -1.8);    // beside the van's doorway
            // Slot 1 starts at the van's driver access point, local (-0.3, 0.6, 2.0), raised 6 cm.
            world.Spawns[1] = Vector(4.7, 0.66, 2);    // on its floor at the driver's place
            using var session = Solo(world, map);
            session.Session.AddPlayer(1, new RuntimePlayer());
            var entity = VehicleAt(session.Frame, 1);
            Input walker = default, driver = default;
            session.Input = (slot, frame) => slot == 0 ? walker : driver;
            HeistVehicle Van() => session.Frame.Get<HeistVehicle>(entity);
            Transform3D Pose() => session.Frame.Get<Transform3D>(entity);
            FPVector3 Inside() => FPQuaternion.Inverse(Pose().Rotation) * (session.Position - Pose().Position);
            session.Tick(30);

            walker = Aim(session, Vector(6.2, 1.2, -1.8), new Input { Interact = true });
            session.Tick();
            walker = default;
            session.Tick(90);
            // After 90 ticks the door is fully open and the ramp only part way out. 60 more ticks
            // finish the ramp, with the van's brake full on.
            Assert.Equal(FP._1, Van().EntranceDoorAmount);
            Assert.InRange(Van().EntranceRampAmount.AsFloat, 0.1f, 0.9f);
            session.Tick(60);
            Assert.Equal(FP._1, Van().EntranceRampAmount);
            Assert.Equal(FP._1, Van().Brake);

            walker = new Input { Move = new FPVector2(-1, 0) };   // up the ramp and in
            session.Tick(180);
            walker = default;
            session.Tick(10);
            // After walking along -X for 180 ticks, the raccoon is carried by the van, standing on
            // its floor (top at local y 0.6) between the walls.
            Assert.Equal(entity, session.Motor.SupportVehicle);
            Assert.InRange(Inside().Y.AsFloat, 0.55f, 0.65f);
            Assert.InRange(Inside().X.AsFloat, -1.1f, 0.5f);

            // Aim takes its origin from session.Position, so for slot 1 the origin is replaced by
            // a point 1 m above its spawn.
            driver = Aim(session, Vector(4.7, 0.65, 2.6), new Input { Interact = true });
            driver.AimOrigin = Vector(4.7, 1.66, 2);
            session.Tick();
            driver = default;
            Assert.Equal(HeistVehicles.Entering, Van().TransferPhase);
            session.Tick(330);
            Assert.Equal(0, Van().TransferPhase);

            // Asking to drive shuts the entrance first; the van is held until it is shut.
            driver = new Input { Drive = new FPVector2(0, 1) };
            var start = Pose().Position;
            var inside = Inside();
            // 30 ticks into the drive request, no door is held, the ramp is partly stowed and the
            // door is still fully open, so the ramp moves first.
            session.Tick(30);
            Assert.Equal(0, Van().HeldDoorMask);
            Assert.InRange(Van().EntranceRampAmount.AsFloat, 0.1f, 0.9f);
            Assert.Equal(FP._1, Van().EntranceDoorAmount);
            // After 90 more ticks the ramp is stowed and the door shut, and the van has moved less
            // than 5 cm from where the request began.
            session.Tick(90);
            Assert.Equal(FP._0, Van().EntranceRampAmount);
            Assert.InRange(Van().EntranceDoorAmount.AsFloat, 0f, 0.01f);
            Assert.True((Pose().Position - start).Magnitude < Meters(0.05), $"van at {Pose().Position} while shutting");
            // Only then does the van drive, more than 3 m along z in 90 ticks. The rider stays
            // supported by it and within 30 cm of its local spot.
            session.Tick(90);
            Assert.True(Pose().Position.Z - start.Z > 3, $"van at {Pose().Position}");
            Assert.Equal(entity, session.Motor.SupportVehicle);
            Assert.True((Inside() - inside).Magnitude < Meters(0.3), $"rider moved from {inside} to {Inside()} inside");
        }

        [Fact]
        public void LeavingWhileDrivingReleasesTheCar()
        {
            using var session = Driving(out var car);
            session.Input = (slot, frame) => new Input { Drive = new FPVector2(0, 1) };
            session.Tick(45);
            Assert.True(session.Frame.Get<HeistVehicle>(car).Speed > 3);

            // Removing slot 0 removes its raccoon on the next tick. The car is left with no
            // driver, no transfer under way, and the brake full on.
            session.Session.RemovePlayer(0);
            session.Tick();
            Assert.False(session.Raccoon.IsValid);
            var state = session.Frame.Get<HeistVehicle>(car);
            Assert.False(state.Driver.IsValid);
            Assert.Equal(0, state.TransferPhase);
            Assert.Equal(FP._1, state.Brake);
            session.Tick(120);
            Assert.True(FPMath.Abs(session.Frame.Get<HeistVehicle>(car).Speed) < Meters(0.1));
        }
    }
}
