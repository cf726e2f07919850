/*
 * Builds small test worlds through the TestWorlds helpers and runs the simulation without a scene
 * to check the raccoon against the floor, pushable loot, security cameras and swinging doors. Each
 * test edits the world definition (loot, cameras, doors or spawn) before creating a session from
 * it, then ticks a set number of frames and reads components from the session's frame. Swing
 * drives a door through component pointers instead of raccoon input.
 */
using System;
using Photon.Deterministic;
using Quantum;
using Xunit;
using Assert = Xunit.Assert;
using static RaccoonHeist.Tests.TestWorlds;

namespace RaccoonHeist.Tests
{
    /// <summary>The raccoon against the world: floor, loose loot, security cameras and doors.</summary>
    public unsafe class WorldTests
    {
        [Fact]
        public void RaccoonStaysGroundedOnTheFloor()
        {
            var (world, map, _) = Level();
            using var session = Solo(world, map);
            session.Tick(300);
            // After 300 ticks the raccoon's feet rest at floor height, allowing 5 mm below and 1
            // cm above.
            Assert.InRange(session.Position.Y.AsFloat, -0.005f, 0.01f);
            Assert.True(session.Frame.Get<KCC>(session.Raccoon).Data.IsGrounded);
        }

        [Fact]
        public void WalkingIntoLooseLootPushesItAlongTheFloor()
        {
            var (world, map, _) = Level();
            world.LootPrototype = new EntityPrototype();
            // A 30 cm cube centred 0.15 m up, so its base sits on the floor, placed 1.2 m along
            // +Z.
            world.Loot = new[] { new HeistLootDefinition { Position = Vector(0, 0.15, 1.2), Rotation = FPQuaternion.Identity, Extents = Vector(0.15, 0.15, 0.15), Weight = 1, WalkMultiplier = 1, SprintMultiplier = 1 } };
            using var session = Solo(world, map);
            // Holding the stick forward walks the raccoon along +Z into the cube.
            session.Input = (slot, frame) => new Input { Move = new FPVector2(0, 1) };
            session.Tick(150);

            var filter = session.Frame.Filter<HeistLoot, Transform3D>();
            Assert.True(filter.Next(out var item, out _, out var pose));
            // The loot must be a dynamic body for the push to move it.
            Assert.False(session.Frame.Get<PhysicsBody3D>(item).IsKinematic);
            // Past 1.6 m means the cube moved at least 0.4 m, while its height near 0.15 shows it
            // slid along the floor.
            Assert.True(pose.Position.Z > Meters(1.6), $"loot at {pose.Position}");
            Assert.InRange(pose.Position.Y.AsFloat, 0.1f, 0.2f);
        }

        /// <summary>
        /// Placed 3 m up and 6 m back along -Z, facing +Z with a 90° by 60° field of view and a 20
        /// m range; an obstruction mask of -1 selects every layer.
        /// </summary>
        static HeistCameraDefinition Camera() => new HeistCameraDefinition
        {
            Origin = Vector(0, 3, -6), Heading = FPQuaternion.Identity, HorizontalFov = 90, VerticalFov = 60, Range = 20, ObstructionMask = -1
        };

        [Fact]
        public void SecurityCameraExposureRisesInTheOpenOnly()
        {
            var (world, map, _) = Level();
            world.Cameras = new[] { Camera() };
            using (var session = Solo(world, map))
            {
                session.Tick(30);
                var filter = session.Frame.Filter<HeistCamera>();
                Assert.True(filter.Next(out _, out var camera));
                // Exposure[0] is the first raccoon's exposure; within 30 ticks it climbs above
                // 0.4, and by 70 ticks in total the motor reports the raccoon caught.
                Assert.True(camera.Exposure[0] > Meters(0.4));
                session.Tick(40);
                Assert.True(session.Motor.Caught);
            }

            // The same camera with a wall between it and the raccoon.
            var (walled, wallMap, _) = Level(Box(0, 1.5, -3, 4, 1.5, 0.2));
            walled.Cameras = new[] { Camera() };
            using (var session = Solo(walled, wallMap))
            {
                session.Tick(70);
                var filter = session.Frame.Filter<HeistCamera>();
                Assert.True(filter.Next(out _, out var camera));
                Assert.Equal(FP._0, camera.Exposure[0]);
                Assert.False(session.Motor.Caught);
            }
        }

        /// <summary>
        /// A 1 m wide, 2 m tall door panel at z = 5, offset +X from its position by its centre,
        /// that opens to 90° at 180° per second.
        /// </summary>
        static HeistDoorDefinition Door() => new HeistDoorDefinition
        {
            Position = Vector(0, 0, 5), Rotation = FPQuaternion.Identity, Center = Vector(0.5, 1, 0), Extents = Vector(0.5, 1, 0.05),
            OpeningAngle = 90, OpeningSpeed = 180, ClosingSpeed = 180, Response = Meters(0.1), HoldTime = 2, PushReach = Meters(0.3)
        };

        /// <summary>
        /// Sets the door's target and hold directly, runs 60 ticks and returns the final angle;
        /// Blocked is ORed over every tick so a brief block is still reported.
        /// </summary>
        static FP Swing(bool obstacle, out bool blocked)
        {
            // The optional box stands at x 0.5, z 4.5, in the arc the panel sweeps as it opens.
            var (world, map, _) = obstacle ? Level(Box(0.5, 1, 4.5, 0.1, 1, 0.1)) : Level();
            world.Doors = new[] { Door() };
            using var session = new HeistTestSession(world, map);
            var doors = session.Frame.Filter<HeistDoor>();
            Assert.True(doors.NextUnsafe(out _, out var door));
            door->Target = 90;
            door->Hold = 2;
            blocked = false;
            for (var tick = 0; tick < 60; tick++)
            {
                session.Tick();
                // The filter and pointer are fetched again after each tick so they refer to the
                // current frame's door component.
                doors = session.Frame.Filter<HeistDoor>();
                doors.NextUnsafe(out _, out door);
                blocked |= door->Blocked;
            }
            return door->Angle;
        }

        [Fact]
        public void ADoorSwingStopsAtAStaticBoxInItsPath()
        {
            // Unobstructed, the door ends near its 90° opening angle and never reports Blocked;
            // with the box it stops between 10° and 60° and does.
            Assert.InRange(Swing(false, out var free).AsFloat, 85f, 91f);
            Assert.False(free);
            Assert.InRange(Swing(true, out var blocked).AsFloat, 10f, 60f);
            Assert.True(blocked);
        }

        [Fact]
        public void WalkingIntoADoorOpensIt()
        {
            var (world, map, _) = Level();
            world.Doors = new[] { Door() };
            // Spawning 1.5 m before the door on its centre line x = 0.5 lets the forward walk
            // reach the panel.
            world.Spawns[0] = Vector(0.5, 0, 3.5);
            using var session = Solo(world, map);
            session.Input = (slot, frame) => new Input { Move = new FPVector2(0, 1) };
            session.Tick(120);
            var doors = session.Frame.Filter<HeistDoor>();
            Assert.True(doors.Next(out _, out var door));
            // Either swing direction counts, so the absolute angle is tested; the raccoon must
            // also have passed the door's plane at z = 5.
            Assert.True(FPMath.Abs(door.Angle) > 30, $"door angle {door.Angle}");
            Assert.True(session.Position.Z > 5, $"raccoon at {session.Position}");
        }
    }
}
