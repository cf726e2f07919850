/*
 * Exercises engine utilities through short solo runs of the Level() world and map: checksum files
 * are recorded, cloned and verified, a recorded input stream is replayed to the same checksum,
 * task runners run batches, and a SessionContainer is started, serviced and destroyed. Runs share
 * the scripted input from Run, so two runs with the same settings produce the same frames, which
 * the checksum and replay tests rely on.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Photon.Deterministic;
using Quantum;
using Xunit;
using Assert = Xunit.Assert;
using static RaccoonHeist.Tests.TestWorlds;

namespace RaccoonHeist.Tests
{
    public class EngineUtilityTests
    {
        /// <summary>
        /// The raccoon moves forward every frame, sprints from frame 21 and jumps on frames 30 to
        /// 33, so the run covers walking, sprinting and a jump.
        /// </summary>
        static Input Run(int frame) => new Input { Move = new FPVector2(0, 1), Sprint = frame > 20, Jump = frame >= 30 && frame < 34 };

        /// <summary>A solo run computing checksums every interval frames, set to record or verify them.</summary>
        static HeistTestSession CheckedRun(HeistWorld world, Map map, int interval, Action<QuantumGame> checksums)
        {
            var session = Solo(world, map);
            session.Session.SessionConfig.ChecksumInterval = interval;
            session.Input = (slot, frame) => Run(frame);
            // The callback runs after the interval is set and before any tick, so recording or
            // verifying covers the whole run.
            checksums(session.Game);
            return session;
        }

        [Fact]
        public void ChecksumFileRecordsClonesAndVerifies()
        {
            var (world, map, _) = Level();
            ChecksumFile recorded;
            using (var first = CheckedRun(world, map, 5, game => game.StartRecordingChecksums()))
            {
                first.Tick(30);
                // Cloned inside the using block so the checksums outlive the disposed session;
                // interval 5 over 30 ticks gives six entries, frames 5 to 30.
                recorded = first.Game.RecordedChecksums.Clone();
            }
            Assert.Equal(new[] { 5, 10, 15, 20, 25, 30 }, Array.ConvertAll(recorded.Checksums, c => c.Frame));

            // Same world, input and interval, so recording again while verifying against the first
            // run must give identical checksums.
            using (var second = CheckedRun(world, map, 5, game => { game.StartRecordingChecksums(); game.StartVerifyingChecksums(recorded); }))
            {
                second.Tick(30);
                Assert.Equal(recorded.Checksums, second.Game.RecordedChecksums.Clone().Checksums);
            }

            // Checksums every ten frames: frame 10 meets the entry recorded for frame 5.
            using (var shifted = CheckedRun(world, map, 10, game => game.StartVerifyingChecksums(recorded)))
            {
                var error = Assert.Throws<InvalidOperationException>(() => shifted.Tick(10));
                Assert.Contains("Unexpected checksum frame 5 instead of 10", error.Message);
            }

            // A run that differs from the recording at frame 15 fails there.
            var tampered = recorded.Clone();
            // Index 2 holds frame 15 (entries 5, 10, 15), so flipping its low bit leaves frames 5
            // and 10 matching.
            tampered.Checksums[2].ChecksumAsLong ^= 1;
            using (var diverged = CheckedRun(world, map, 5, game => game.StartVerifyingChecksums(tampered)))
            {
                diverged.Tick(10);
                var error = Assert.Throws<InvalidOperationException>(() => diverged.Tick(5));
                Assert.Contains("Checksum mismatch at frame 15", error.Message);
            }

            // A clone records on after the entries it copied.
            var extended = recorded.Clone();
            // Frame 35 is appended with checksum 7 and a null first argument; only the first seven
            // frame numbers are compared.
            extended.RecordChecksum(null, 35, 7);
            Assert.Equal(new[] { 5, 10, 15, 20, 25, 30, 35 }, Array.ConvertAll(extended.Checksums[..7], c => c.Frame));
        }

        [Fact]
        public void BitStreamReplayReachesTheRecordedChecksum()
        {
            const int frames = 60;
            var (world, map, _) = Level();
            var stream = new BitStream(64);
            ulong expected;
            FPVector3 start;
            using (var local = Solo(world, map))
            {
                local.Input = (slot, frame) => Run(frame);
                // Each polled input goes into an array of Input.MaxCount at the local player's
                // index and is serialized with the empty slots. It is appended as a length
                // followed by the bytes, one record per poll, for the replay provider to read
                // back.
                local.Callbacks.Subscribe<CallbackPollInput>(this, poll =>
                {
                    var inputs = new Input[Input.MaxCount];
                    inputs[(int)local.Session.LocalPlayers[poll.PlayerSlot]] = poll.Input;
                    var serializer = new FrameSerializer();
                    foreach (var input in inputs) Input.Write(serializer, input);
                    var data = serializer.ToArray();
                    stream.WriteInt(data.Length);
                    stream.WriteByteArray(data, data.Length);
                });
                // The first tick runs alone so the start position is taken after frame 1; the
                // other 59 frames follow.
                local.Tick(1);
                start = local.Position;
                local.Tick(frames - 1);
                // The recording must move more than one unit, so the final checksum depends on the
                // recorded input.
                Assert.True((local.Position - start).Magnitude > FP._1, "the recorded run moves");
                expected = local.Frame.CalculateChecksum();
            }

            var provider = new BitStreamReplayInputProvider(stream, frames);
            provider.Reset();
            var container = new SessionContainer(new DeterministicSessionConfig(),
                new RuntimeConfig { HeistWorld = world, Map = map });
            container.StartReplay(new QuantumGame.StartParameters { CallbackDispatcher = new CallbackDispatcher() }, provider, "replay", false);
            container.Session.AddPlayer(0, new RuntimePlayer());
            // There are seventy service calls for sixty recorded frames, yet the verified frame
            // must stop at 60, where the stream ends.
            for (var i = 0; i < frames + 10; i++) container.Service();
            Assert.Equal(frames, container.QuantumGame.Frames.Verified.Number);
            Assert.Equal(expected, container.QuantumGame.Frames.Verified.CalculateChecksum());
            container.Destroy();
        }

        [Fact]
        public void TaskRunnersCompleteTheirBatches()
        {
            var (world, map, _) = Level();
            var container = new SessionContainer(new DeterministicSessionConfig(), new RuntimeConfig { HeistWorld = world, Map = map });
            container.Start(new QuantumGame.StartParameters { CallbackDispatcher = new CallbackDispatcher() },
                new DeterministicSessionArgs { Mode = DeterministicGameMode.Local }, "test", false);
            // With no task runner passed, Start picks a DotNetTaskRunner; it is kept and used
            // after the container is destroyed.
            var runner = Assert.IsType<DotNetTaskRunner>(container.Session.PlatformInfo.TaskRunner);
            container.Destroy();

            var ran = new int[8];
            var batch = Array.ConvertAll(new int[ran.Length], _ => (Action)null);
            for (var i = 0; i < batch.Length; i++)
            {
                // A copy is made per iteration, so each action increments its own slot rather than
                // the one at the loop's final index.
                var index = i;
                batch[i] = () => { Thread.Sleep(5); Interlocked.Increment(ref ran[index]); };
            }
            runner.Schedule(batch);
            // Polling is the way to wait here, since WaitForComplete throws NotSupportedException
            // as asserted below; the deadline fails the test after ten seconds.
            var deadline = DateTime.UtcNow.AddSeconds(10);
            while (!runner.PollForComplete()) Assert.True(DateTime.UtcNow < deadline, "batch finished in time");
            // Each of the eight actions ran exactly once.
            Assert.All(ran, count => Assert.Equal(1, count));
            Assert.Throws<NotSupportedException>(runner.WaitForComplete);
            runner.Dispose();

            var inactive = new InactiveTaskRunner();
            container.Start(new QuantumGame.StartParameters { CallbackDispatcher = new CallbackDispatcher() },
                new DeterministicSessionArgs { Mode = DeterministicGameMode.Local }, "test", false, inactive);
            Assert.Same(inactive, container.Session.PlatformInfo.TaskRunner);
            var skipped = false;
            // The inactive runner never calls the action, yet WaitForComplete returns and
            // PollForComplete reports done.
            inactive.Schedule(new Action[] { () => skipped = true });
            inactive.WaitForComplete();
            Assert.True(inactive.PollForComplete());
            Assert.False(skipped);
            container.Destroy();
        }

        [Fact]
        public unsafe void SessionContainerStartsServicesAndDestroys()
        {
            var (world, map, _) = Level();
            var callbacks = new CallbackDispatcher();
            var destroyed = new List<QuantumGame>();
            callbacks.Subscribe<CallbackGameDestroyed>(this, destroy => destroyed.Add(destroy.Game));
            var container = new SessionContainer(new DeterministicSessionConfig(), new RuntimeConfig { HeistWorld = world, Map = map });
            var parameters = new QuantumGame.StartParameters { CallbackDispatcher = callbacks };
            container.Start(parameters, new DeterministicSessionArgs { Mode = DeterministicGameMode.Local }, "test", false);

            // The game reads the runtime config back from the bytes the asset serializer wrote.
            var game = container.QuantumGame;
            Assert.Equal(DeterministicGameMode.Local, container.Session.GameMode);
            Assert.NotSame(container.RuntimeConfig, game.Configurations.Runtime);
            Assert.Equal(container.RuntimeConfig.HeistWorld, game.Configurations.Runtime.HeistWorld);
            Assert.Equal(container.RuntimeConfig.Map, game.Configurations.Runtime.Map);
            Assert.False(container.HasGameStartTimedOut);

            container.Session.AddPlayer(0, new RuntimePlayer());
            // Each call passes one frame's delta time, and ten calls advance the verified frame to
            // 10.
            for (var i = 0; i < 10; i++) container.Service(container.Session.DeltaTimeDouble);
            Assert.Equal(10, game.Frames.Verified.Number);
            // Global is a pointer, hence the unsafe method; one player was added, so one is
            // counted as connected.
            Assert.Equal(1, game.Frames.Verified.Global->PlayerConnectedCount);

            container.Destroy();
            Assert.Null(container.Session);
            // Destroy clears Session and raises CallbackGameDestroyed exactly once, for this game.
            Assert.Equal(new[] { game }, destroyed);

            // An observer's session spectates the match.
            container.StartSpectator(parameters, null, logInitForConsole: false);
            Assert.Equal(DeterministicGameMode.Spectating, container.Session.GameMode);
            container.Destroy();
        }
    }
}
