/*
 * Checks the simulation's lifecycle. It covers the entities built from the world's definitions at
 * init, one raccoon per added player at that player's spawn, the refusal of worlds with fewer than
 * four spawns, and removing a raccoon along with its player. Each test builds a HeistTestSession
 * and reads components from the verified frame through All.
 */
using System;
using System.Collections.Generic;
using Photon.Deterministic;
using Quantum;
using Xunit;
using Assert = Xunit.Assert;

namespace RaccoonHeist.Tests
{
    public unsafe class LifecycleTests
    {
        /// <summary>
        /// Collects every entity holding T, in filter order, with a copy of its component; changing
        /// these copies does not change the frame.
        /// </summary>
        static List<(EntityRef Entity, T Component)> All<T>(Frame frame) where T : unmanaged, IComponent
        {
            var result = new List<(EntityRef, T)>();
            var filter = frame.Filter<T>();
            while (filter.Next(out var entity, out var component)) result.Add((entity, component));
            return result;
        }

        [Fact]
        public void OnInitBuildsOneEntityPerDefinition()
        {
            var world = TestWorlds.Spawns();
            world.Doors = new[] { new HeistDoorDefinition { Extents = new FPVector3(1, 1, 1), Locked = true }, new HeistDoorDefinition { Extents = new FPVector3(1, 1, 1) } };
            world.Cameras = new[] { new HeistCameraDefinition(), new HeistCameraDefinition(), new HeistCameraDefinition() };
            world.LootPrototype = new EntityPrototype { Components = new ComponentPrototype[] { new Transform3DPrototype() } };
            world.Loot = new[] { new HeistLootDefinition { Position = new FPVector3(1, 0, 1), Extents = new FPVector3(1, 1, 1), Weight = 1 } };
            var car = new HeistVehicleDefinition { Prototype = new EntityPrototype(), Config = new HeistVehicleConfig(), Position = new FPVector3(0, 0, 10), Rotation = FPQuaternion.Identity };
            world.Vehicles = new[] { car };
            world.VehicleStations = new[] { new HeistVehicleStationDefinition { Choices = new[] { new HeistVehicleChoice { Prototype = car.Prototype, Config = car.Config } } } };
            // No player is added and no tick runs, so every entity checked below must come from
            // initialisation alone.
            using var session = new HeistTestSession(world);

            var doors = All<HeistDoor>(session.Frame);
            // Indexes follow definition order: two doors give 0 and 1, and only the first keeps
            // Locked.
            Assert.Equal(new[] { 0, 1 }, doors.ConvertAll(d => d.Component.Index));
            Assert.True(doors[0].Component.Locked);
            Assert.False(doors[1].Component.Locked);
            Assert.All(doors, d => Assert.True(session.Frame.Has<PhysicsCollider3D>(d.Entity)));
            Assert.Equal(new[] { 0, 1, 2 }, All<HeistCamera>(session.Frame).ConvertAll(c => c.Component.Index));
            var loot = Assert.Single(All<HeistLoot>(session.Frame));
            Assert.Equal(new FPVector3(1, 0, 1), session.Frame.Get<Transform3D>(loot.Entity).Position);
            // The loot prototype holds only a Transform3D, so the test expects init to add the
            // kinematic PhysicsBody3D and to place the loot at its definition's position.
            Assert.True(session.Frame.Get<PhysicsBody3D>(loot.Entity).IsKinematic);
            Assert.Equal(0, Assert.Single(All<HeistVehicleStationState>(session.Frame)).Component.Index);
            var vehicle = Assert.Single(All<HeistVehicle>(session.Frame));
            // The single car is expected to get SpawnIndex 0 and to sit at its definition's
            // position.
            Assert.Equal(0, vehicle.Component.SpawnIndex);
            Assert.Equal(car.Position, session.Frame.Get<Transform3D>(vehicle.Entity).Position);
        }

        [Fact]
        public void EachPlayerGetsOneRaccoonAtItsSpawn()
        {
            var world = TestWorlds.Spawns();
            using var session = new HeistTestSession(world);
            session.Session.AddPlayer(0, new RuntimePlayer());
            session.Session.AddPlayer(1, new RuntimePlayer());
            // Raccoons do not exist until a tick has processed the added players.
            session.Tick();

            var raccoons = All<HeistRaccoon>(session.Frame);
            Assert.Equal(2, raccoons.Count);
            foreach (var (entity, raccoon) in raccoons)
            {
                var transform = session.Frame.Get<Transform3D>(entity);
                var seat = (int)raccoon.Player;
                // Only X and Z are compared; height is not checked.
                Assert.Equal(world.Spawns[seat].X, transform.Position.X);
                Assert.Equal(world.Spawns[seat].Z, transform.Position.Z);
                var facing = transform.Rotation * FPVector3.Forward;
                // Spawns sets SpawnYaw to 90, so forward (+Z) turned 90 degrees about Y points
                // along +X; facing.X must be within 0.01 of 1.
                Assert.True(FPMath.Abs(facing.X - 1) < FP._1 / 100, $"facing {facing}");
            }

            // A player that is added again, as on a reconnect, keeps the raccoon it has.
            session.Game.AddPlayer(session.Frame, 0);
            Assert.Equal(2, All<HeistRaccoon>(session.Frame).Count);
        }

        [Fact]
        public void AWorldWithoutFourSpawnsRefusesPlayers()
        {
            // Spawns(3) keeps three spawns. The error is expected from the tick that handles the
            // added player, not from AddPlayer itself.
            using var session = new HeistTestSession(TestWorlds.Spawns(3));
            session.Session.AddPlayer(0, new RuntimePlayer());
            var error = Assert.Throws<InvalidOperationException>(() => session.Tick());
            Assert.Contains("four valid spawn points", error.Message);
        }

        [Fact]
        public void RemovingAPlayerDestroysItsRaccoon()
        {
            using var session = new HeistTestSession(TestWorlds.Spawns());
            session.Session.AddPlayer(0, new RuntimePlayer());
            session.Session.AddPlayer(1, new RuntimePlayer());
            session.Tick();
            session.Session.RemovePlayer(0);
            // The removal only shows after a tick, after which the remaining raccoon must belong
            // to player 1.
            session.Tick();

            var raccoon = Assert.Single(All<HeistRaccoon>(session.Frame));
            Assert.Equal(1, (int)raccoon.Component.Player);
        }
    }
}
