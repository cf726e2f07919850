/*
 * Builds a local deterministic session around a world and map that the test supplies, and exposes
 * the verified frame plus shortcuts to player 0's raccoon. Each slot's input comes from the
 * replaceable Input delegate through the poll-input callback. TestWorlds builds the worlds: Spawns
 * gives spawn lists, Level adds a floor, extra boxes and a HeistMotor controller, and Solo starts
 * a session with player 0 added. Tests create a session, assign Input, then call Tick, which
 * advances by the session's own delta time.
 */
using System;
using System.Linq;
using Photon.Deterministic;
using Quantum;

namespace RaccoonHeist.Tests
{
    /// <summary>A local session running a world the test builds, started as the game's runner starts one.</summary>
    sealed class HeistTestSession : IDisposable
    {
        public readonly QuantumGame Game;
        public readonly DeterministicSession Session;
        public readonly CallbackDispatcher Callbacks = new CallbackDispatcher();
        /// <summary>Each local player slot's input for a frame number.</summary>
        public Func<int, int, Input> Input = (slot, frame) => default;

        public HeistTestSession(HeistWorld world, Map map = null, bool animationDriven = false)
        {
            Game = new QuantumGame(new QuantumGame.StartParameters { CallbackDispatcher = Callbacks });
            // The Input field is read each time a poll happens, so a delegate assigned after
            // construction applies to the next polled frame.
            Callbacks.Subscribe<CallbackPollInput>(this, poll => poll.SetInput(Input(poll.PlayerSlot, poll.Frame), DeterministicInputFlags.Repeatable));
            // A null map becomes an empty Map, so worlds with no colliders still start.
            var config = new RuntimeConfig { HeistWorld = world, Map = map ?? new Map(), AnimationDrivenMovement = animationDriven };
            Session = new DeterministicSession(new DeterministicSessionArgs
            {
                Mode = DeterministicGameMode.Local,
                Game = Game,
                SessionConfig = new DeterministicSessionConfig(),
                RuntimeConfig = Game.AssetSerializer.ConfigToByteArray(config, true)
            });
            // Joining adds no player; callers add slots themselves, as Solo does for slot 0.
            Session.Join("test");
        }

        public Frame Frame => Game.Frames.Verified;

        public void Tick(int count = 1)
        {
            for (var i = 0; i < count; i++) Session.Update(Session.DeltaTimeDouble);
        }

        /// <summary>The local raccoon of player 0.</summary>
        public unsafe EntityRef Raccoon
        {
            get
            {
                // Returns the first raccoon whose Player is 0, or EntityRef.None if none exists
                // yet, such as before the first tick after AddPlayer. Motor and Position look it
                // up again on every call, so they read the latest frame.
                var filter = Frame.Filter<HeistRaccoon>();
                while (filter.NextUnsafe(out var entity, out var raccoon)) if ((int)raccoon->Player == 0) return entity;
                return EntityRef.None;
            }
        }

        public HeistRaccoon Motor => Frame.Get<HeistRaccoon>(Raccoon);
        public FPVector3 Position => Frame.Get<Transform3D>(Raccoon).Position;

        public void Dispose() => Session.Destroy();
    }

    static class TestWorlds
    {
        /// <summary>
        /// The conversion goes through float, so a value like 0.1 becomes the fixed-point number
        /// nearest that float; tests compare against ranges for this reason.
        /// </summary>
        public static FP Meters(double value) => FP.FromFloat_UNSAFE((float)value);

        public static FPVector3 Vector(double x, double y, double z) => new FPVector3(Meters(x), Meters(y), Meters(z));

        /// <summary>A static box of the given centre and half size.</summary>
        public static MapStaticCollider3D Box(double x, double y, double z, double ex, double ey, double ez) =>
            new MapStaticCollider3D { Position = Vector(x, y, z), Extents = Vector(ex, ey, ez) };

        /// <summary>
        /// A 60 m floor (static collider 0, top at y = 0) plus the given boxes, with four spawns
        /// facing +Z and the raccoon's controller running HeistMotor.
        /// </summary>
        public static (HeistWorld World, Map Map, HeistMotor Motor) Level(params MapStaticCollider3D[] boxes)
        {
            var motor = new HeistMotor { Steps = new StepUpProcessor(), Snap = new GroundSnapProcessor(), EnableJumpAssist = false };
            var world = Spawns();
            // This controller replaces the one from Spawns and turns jump assist off. The returned
            // motor is the same instance this controller holds, so tests can change it before
            // calling Solo.
            world.Controller = new KCCSettings { Processors = new AssetRef<KCCProcessor>[] { motor } };
            // Overrides the 90 set by Spawns, so raccoons face +Z.
            world.SpawnYaw = 0;
            // The floor is centred at y = -0.5 with half height 0.5, so its top is at y = 0, and
            // it spans -30 to 30 in x and z. Because it comes first, the extra boxes follow it in
            // the order given.
            var map = new Map { StaticColliders3D = new[] { Box(0, -0.5, 0, 30, 0.5, 30) }.Concat(boxes).ToArray() };
            return (world, map, motor);
        }

        public static HeistTestSession Solo(HeistWorld world, Map map, bool animationDriven = false)
        {
            var session = new HeistTestSession(world, map, animationDriven);
            session.Session.AddPlayer(0, new RuntimePlayer());
            return session;
        }

        /// <summary>Four spawns on a line and nothing else.</summary>
        public static HeistWorld Spawns(int count = 4) => new HeistWorld
        {
            Spawns = new[] { new FPVector3(0, 0, 0), new FPVector3(2, 0, 0), new FPVector3(4, 0, 0), new FPVector3(6, 0, 0) }[..count],
            SpawnYaw = 90,
            Controller = new KCCSettings { Processors = new AssetRef<KCCProcessor>[] { new HeistMotor { Steps = new StepUpProcessor(), Snap = new GroundSnapProcessor() } } }
        };
    }
}
