using System;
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
            Callbacks.Subscribe<CallbackPollInput>(this, poll => poll.SetInput(Input(poll.PlayerSlot, poll.Frame), DeterministicInputFlags.Repeatable));
            var config = new RuntimeConfig { HeistWorld = world, Map = map ?? new Map(), AnimationDrivenMovement = animationDriven };
            Session = new DeterministicSession(new DeterministicSessionArgs
            {
                Mode = DeterministicGameMode.Local,
                Game = Game,
                SessionConfig = new DeterministicSessionConfig(),
                RuntimeConfig = Game.AssetSerializer.ConfigToByteArray(config, true)
            });
            Session.Join("test");
        }

        public Frame Frame => Game.Frames.Verified;

        public void Tick(int count = 1)
        {
            for (var i = 0; i < count; i++) Session.Update(Session.DeltaTimeDouble);
        }

        public void Dispose() => Session.Destroy();
    }

    static class TestWorlds
    {
        public static FP Meters(double value) => FP.FromFloat_UNSAFE((float)value);

        /// <summary>Four spawns on a line and nothing else.</summary>
        public static HeistWorld Spawns(int count = 4) => new HeistWorld
        {
            Spawns = new[] { new FPVector3(0, 0, 0), new FPVector3(2, 0, 0), new FPVector3(4, 0, 0), new FPVector3(6, 0, 0) }[..count],
            SpawnYaw = 90,
            Controller = new KCCSettings()
        };
    }
}
