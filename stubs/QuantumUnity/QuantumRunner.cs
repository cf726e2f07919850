// Stand-in for the presentation SDK's session runner: starts a game session from its arguments and services it.
namespace Quantum
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading;
    using System.Threading.Tasks;
    using Photon.Deterministic;
    using Photon.Realtime;
    using UnityEngine;

    /// <summary>
    /// Owns one QuantumGame and its DeterministicSession. Unless IsSessionUpdateDisabled is set,
    /// the session is serviced once per engine frame by a hidden behaviour.
    /// </summary>
    public sealed unsafe class QuantumRunner
    {
        /// <summary>What a session is started from.</summary>
        public class Arguments
        {
            public RuntimeConfig RuntimeConfig;
            public DeterministicSessionConfig SessionConfig;
            public DeterministicGameMode GameMode = DeterministicGameMode.Local;
            /// <summary>The network client for an online game; it must already be in a room.</summary>
            public RealtimeClient Client;
            /// <summary>Seats in the game; 0 keeps SessionConfig.PlayerCount.</summary>
            public int PlayerCount;
            /// <summary>Must be unique among running runners; null gives a fresh one.</summary>
            public string RunnerId;
        }

        private static readonly List<QuantumRunner> active = new List<QuantumRunner>();
        private static int lastRunner;
        private readonly DeterministicSession session;
        private QuantumRunnerBehaviour behaviour;
        // Online only: the client and room whose members' games share their players with this one.
        private RealtimeClient client;
        private Room room;
        private PlayerRef? sharedPlayer;

        private QuantumRunner(string id, QuantumGame game, DeterministicSession session)
        {
            Id = id;
            Game = game;
            this.session = session;
        }

        /// <summary>The first runner still running, or null.</summary>
        public static QuantumRunner Default => active.Count > 0 ? active[0] : null;

        public string Id { get; }
        /// <summary>The game; add the local player with Game.Session.AddPlayer(slot, runtimePlayer).</summary>
        public QuantumGame Game { get; }
        public bool IsRunning => !session.IsDestroyed;

        /// <summary>When true the owner calls Service itself; the runner stops servicing per frame.</summary>
        public bool IsSessionUpdateDisabled { get; set; }

        public static QuantumRunner FindRunner(string id) => active.FirstOrDefault(r => r.Id == id);

        /// <summary>
        /// Creates the game and its session and joins it. An online game takes the room's configs
        /// when the room already has a running game, so every member plays with the creator's.
        /// </summary>
        public static Task<QuantumRunner> StartGameAsync(Arguments arguments, CancellationToken cancellation = default)
        {
            if (arguments == null) throw new ArgumentNullException(nameof(arguments));
            cancellation.ThrowIfCancellationRequested();
            // Without an id each runner gets its own, so several sessions can run in one process.
            var id = string.IsNullOrEmpty(arguments.RunnerId) ? "Runner" + Interlocked.Increment(ref lastRunner) : arguments.RunnerId;
            if (FindRunner(id) != null) throw new InvalidOperationException($"A runner with id {id} is already running.");
            var online = arguments.GameMode == DeterministicGameMode.Multiplayer;
            if (online && arguments.Client?.CurrentRoom == null)
                throw new InvalidOperationException("An online game needs a network client that is in a room.");

            var parameters = new QuantumGame.StartParameters();
            var game = new QuantumGame(parameters);
            var serializer = parameters.AssetSerializer;

            // The session config is copied through the serializer so the caller's asset is left as it was.
            var sessionConfig = arguments.SessionConfig == null ? new DeterministicSessionConfig()
                : serializer.ConfigFromByteArray<DeterministicSessionConfig>(serializer.ConfigToByteArray(arguments.SessionConfig, false), false);
            if (arguments.PlayerCount > 0) sessionConfig.PlayerCount = arguments.PlayerCount;
            var runtimeConfig = serializer.ConfigToByteArray(arguments.RuntimeConfig ?? new RuntimeConfig(), true);

            if (online)
            {
                // The room plays as the "server": the first game started in it fixes the configs.
                var room = arguments.Client.CurrentRoom;
                room.RuntimeConfig ??= runtimeConfig;
                room.SessionConfig ??= sessionConfig;
                runtimeConfig = room.RuntimeConfig;
                sessionConfig = room.SessionConfig;
            }

            var session = new DeterministicSession(new DeterministicSessionArgs
            {
                Mode = arguments.GameMode,
                Game = game,
                SessionConfig = sessionConfig,
                RuntimeConfig = runtimeConfig,
                Communicator = online ? arguments.Client : null,
                PlatformInfo = CreatePlatformInfo(),
                DisableInterpolatableStates = false
            });
            var runner = new QuantumRunner(id, game, session);
            active.Add(runner);
            try
            {
                session.Join(arguments.Client?.UserId ?? id);
            }
            catch
            {
                active.Remove(runner);
                session.Destroy();
                throw;
            }

            var host = new GameObject("QuantumRunner " + id);
            UnityEngine.Object.DontDestroyOnLoad(host);
            runner.behaviour = host.AddComponent<QuantumRunnerBehaviour>();
            runner.behaviour.Runner = runner;
            if (online)
            {
                runner.client = arguments.Client;
                runner.room = arguments.Client.CurrentRoom;
                runner.room.Attach(runner.client, session);
            }
            return Task.FromResult(runner);
        }

        private static DeterministicPlatformInfo CreatePlatformInfo()
        {
            var unix = Environment.OSVersion.Platform == PlatformID.Unix || Environment.OSVersion.Platform == PlatformID.MacOSX;
            return new DeterministicPlatformInfo
            {
                Allocator = unix ? new Native.LIBCAllocator() : new Native.MSVCRTAllocator(),
                Architecture = DeterministicPlatformInfo.Architectures.Bit64,
                RuntimeHost = DeterministicPlatformInfo.RuntimeHosts.Bit64,
                Runtime = DeterministicPlatformInfo.Runtimes.DotNet,
                Platform = OperatingSystem.IsWindows() ? DeterministicPlatformInfo.Platforms.Windows
                    : OperatingSystem.IsMacOS() ? DeterministicPlatformInfo.Platforms.OSX : DeterministicPlatformInfo.Platforms.Linux,
                TaskRunner = new DotNetTaskRunner()
            };
        }

        /// <summary>
        /// Advances the session by dt seconds of real time (one tick when null). Online, the room
        /// then hears of the local player (added or gone) and gets its input of the latest tick.
        /// </summary>
        public void Service(double? dt = null)
        {
            if (!IsRunning) return;
            session.Update(dt);
            if (room == null || client.CurrentRoom != room) return;
            var local = session.LocalPlayers.TryGetValue(0, out var player) ? player : (PlayerRef?)null;
            if (sharedPlayer.HasValue && sharedPlayer != local) room.Unshare(client, false);
            if (local.HasValue && sharedPlayer != local) room.Share(client, player, Game.Frames.Verified.GetPlayerData(player));
            sharedPlayer = local;
            if (local.HasValue) room.Relay(client, *Game.Frames.Verified.GetPlayerInput(player));
        }

        /// <summary>Destroys the session (raising GameDestroyed) and stops servicing it.</summary>
        public Task ShutdownAsync()
        {
            active.Remove(this);
            room?.Unshare(client, true);
            room = null;
            if (behaviour != null)
            {
                behaviour.Runner = null;
                UnityEngine.Object.Destroy(behaviour.gameObject);
                behaviour = null;
            }
            if (!session.IsDestroyed)
            {
                session.Destroy();
                session.PlatformInfo.TaskRunner.Dispose();
            }
            return Task.CompletedTask;
        }
    }

    /// <summary>Services its runner each engine frame while session updates are enabled.</summary>
    internal sealed class QuantumRunnerBehaviour : MonoBehaviour
    {
        internal QuantumRunner Runner;

        private void Update()
        {
            if (Runner != null && !Runner.IsSessionUpdateDisabled) Runner.Service(Time.unscaledDeltaTime);
        }
    }
}
