// Stand-in for the simulation engine's local session, game object, systems, signals and callbacks.
namespace Photon.Deterministic
{
    using System;
    using System.Collections.Generic;
    using Quantum;

    public enum DeterministicGameMode
    {
        Local,
        Multiplayer,
        Replay,
        Spectating
    }

    [Serializable]
    public class DeterministicSessionConfig
    {
        public int PlayerCount = 4;
        public int UpdateFPS = 60;
        public int ChecksumInterval = 60;
    }

    public interface IDeterministicGame
    {
        void OnGameStart(DeterministicSession session);
        void OnSimulate(DeterministicSession session);
        void OnUpdateDone(DeterministicSession session, float interpolation);
        void OnGameDestroyed(DeterministicSession session);
    }

    public class DeterministicSessionArgs
    {
        public DeterministicGameMode Mode;
        public IDeterministicGame Game;
        public IDeterministicReplayProvider Replay;
        public ICommunicator Communicator;
        public DeterministicPlatformInfo PlatformInfo;
        public int InitialTick;
        public byte[] FrameData;
        public DeterministicSessionConfig SessionConfig;
        public byte[] RuntimeConfig;
        public bool DisableInterpolatableStates;
        public object SnapshotProvider;
    }

    /// <summary>
    /// Runs the game in fixed ticks on this machine: Update(dt) adds real time and simulates one
    /// tick per 1 / UpdateFPS seconds.
    /// </summary>
    public class DeterministicSession
    {
        private readonly IDeterministicGame game;
        private double accumulated;
        private readonly List<(int Slot, RuntimePlayer Data, PlayerRef? Player)> pendingAdds = new List<(int, RuntimePlayer, PlayerRef?)>();
        private readonly List<int> pendingRemoves = new List<int>();
        private readonly List<(PlayerRef Player, RuntimePlayer Data)> pendingRemoteAdds = new List<(PlayerRef, RuntimePlayer)>();
        private readonly List<PlayerRef> pendingRemoteRemoves = new List<PlayerRef>();
        private readonly Dictionary<PlayerRef, Input> pendingRemoteInputs = new Dictionary<PlayerRef, Input>();
        private readonly IDeterministicStreamReplayInputProvider replay;
        private readonly ICommunicator communicator;
        private int ticks;

        public DeterministicSession(DeterministicSessionArgs args)
        {
            game = args.Game;
            GameMode = args.Mode;
            SessionConfig = args.SessionConfig ?? new DeterministicSessionConfig();
            RuntimeConfig = args.RuntimeConfig;
            PlatformInfo = args.PlatformInfo;
            communicator = args.Communicator;
            if (GameMode == DeterministicGameMode.Replay)
                replay = args.Replay as IDeterministicStreamReplayInputProvider
                    ?? throw new NotSupportedException("A replay session needs an IDeterministicStreamReplayInputProvider");
        }

        public DeterministicGameMode GameMode { get; }
        public DeterministicSessionConfig SessionConfig { get; }
        public byte[] RuntimeConfig { get; }
        public DeterministicPlatformInfo PlatformInfo { get; }
        public string ClientId { get; private set; }
        public bool IsPaused => ClientId == null;
        public bool IsDestroyed { get; private set; }
        public double DeltaTimeDouble => 1.0 / SessionConfig.UpdateFPS;

        /// <summary>PlayerRef of each local player slot, once its add was confirmed.</summary>
        public Dictionary<int, PlayerRef> LocalPlayers { get; } = new Dictionary<int, PlayerRef>();

        /// <summary>Each remote player (one another machine plays) and the latest input relayed for it.</summary>
        public Dictionary<PlayerRef, Input> RemotePlayers { get; } = new Dictionary<PlayerRef, Input>();

        /// <summary>In a replay, each player's input for the tick being simulated; null otherwise.</summary>
        internal Input[] ReplayInputs { get; private set; }

        public void Join(string clientId)
        {
            ClientId = clientId;
            game.OnGameStart(this);
        }

        public void Update(double? dt = null)
        {
            if (IsPaused || IsDestroyed) return;
            // With no dt, this stub advances exactly one tick's worth of time per call. Quantum's
            // session measures the elapsed real time itself instead.
            accumulated += dt ?? DeltaTimeDouble;
            while (accumulated >= DeltaTimeDouble)
            {
                if (replay != null && !ReadReplayFrame(ticks + 1))
                {
                    accumulated = 0;
                    break;
                }
                accumulated -= DeltaTimeDouble;
                ticks++;
                game.OnSimulate(this);
            }
            game.OnUpdateDone(this, (float)(accumulated / DeltaTimeDouble));
        }

        // Replay frame format of this stand-in: the block BeginReadFrame/CompleteReadFrame give for
        // a frame holds Input.MaxCount inputs in PlayerRef order, each written by Input.Write to
        // one FrameSerializer. Players still join through AddPlayer, as in a local session.
        private bool ReadReplayFrame(int frame)
        {
            if (!replay.CanSimulate(frame)) return false;
            var length = replay.BeginReadFrame(frame);
            var data = new byte[length];
            replay.CompleteReadFrame(frame, length, ref data);
            var serializer = new FrameSerializer(data);
            ReplayInputs = new Input[Input.MaxCount];
            for (var player = 0; player < ReplayInputs.Length; player++) ReplayInputs[player] = Input.Read(serializer);
            return true;
        }

        /// <summary>Adds a local player: online, slot 0 takes the seat the room gave this machine; otherwise the first free seat.</summary>
        public void AddPlayer(int slot, RuntimePlayer data) => pendingAdds.Add((slot, data, slot == 0 ? communicator?.LocalPlayer : null));

        public void RemovePlayer(int slot) => pendingRemoves.Add(slot);

        /// <summary>Adds a player that another machine plays; its input comes from SetRemoteInput.</summary>
        public void AddRemotePlayer(PlayerRef player, RuntimePlayer data) => pendingRemoteAdds.Add((player, data));

        /// <summary>Removes a remote player with the disconnected signal.</summary>
        public void RemoveRemotePlayer(PlayerRef player) => pendingRemoteRemoves.Add(player);

        /// <summary>The remote player's input from the next tick on, until another one is set.</summary>
        public void SetRemoteInput(PlayerRef player, Input input) => pendingRemoteInputs[player] = input;

        /// <summary>The adds and removes asked for since the last tick, taken once.</summary>
        internal (List<(int Slot, RuntimePlayer Data, PlayerRef? Player)> Adds, List<int> Removes) TakePlayerRequests()
        {
            var result = (new List<(int, RuntimePlayer, PlayerRef?)>(pendingAdds), new List<int>(pendingRemoves));
            pendingAdds.Clear();
            pendingRemoves.Clear();
            return result;
        }

        /// <summary>The remote adds, removes and inputs asked for since the last tick, taken once.</summary>
        internal (List<(PlayerRef Player, RuntimePlayer Data)> Adds, List<PlayerRef> Removes, Dictionary<PlayerRef, Input> Inputs) TakeRemoteRequests()
        {
            var result = (new List<(PlayerRef, RuntimePlayer)>(pendingRemoteAdds), new List<PlayerRef>(pendingRemoteRemoves),
                new Dictionary<PlayerRef, Input>(pendingRemoteInputs));
            pendingRemoteAdds.Clear();
            pendingRemoteRemoves.Clear();
            pendingRemoteInputs.Clear();
            return result;
        }

        public void Destroy()
        {
            if (IsDestroyed) return;
            IsDestroyed = true;
            game.OnGameDestroyed(this);
        }
    }
}

namespace Quantum
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Linq;
    using Photon.Deterministic;
    using Quantum.Core;

    public abstract class SystemBase
    {
        public virtual void OnInit(Frame f)
        {
        }
    }

    public abstract class SystemMainThread : SystemBase
    {
        public abstract void Update(Frame f);
    }

    public abstract class SystemSignalsOnly : SystemBase
    {
    }

    public interface ISignalOnPlayerAdded
    {
        void OnPlayerAdded(Frame f, PlayerRef player, bool firstTime);
    }

    public interface ISignalOnPlayerRemoved
    {
        void OnPlayerRemoved(Frame f, PlayerRef player);
    }

    public interface ISignalOnPlayerDisconnected
    {
        void OnPlayerDisconnected(Frame f, PlayerRef player);
    }

    [Serializable]
    public partial class RuntimeConfig
    {
        public AssetRef<Map> Map;
        public AssetRef<SimulationConfig> SimulationConfig;
    }

    [Serializable]
    public partial class RuntimePlayer
    {
        public string PlayerNickname;
    }

    public unsafe partial class Frame : FrameBase
    {
        private RuntimePlayer[] playerData = new RuntimePlayer[Input.MaxCount];

        public RuntimeConfig RuntimeConfig { get; set; }
        public SimulationConfig SimulationConfig { get; set; }
        public DeterministicSessionConfig SessionConfig { get; set; }
        public Map Map => FindAsset(RuntimeConfig.Map);

        public RuntimePlayer GetPlayerData(PlayerRef player) =>
            (int)player >= 0 && (int)player < playerData.Length ? playerData[(int)player] : null;

        internal void SetPlayerData(PlayerRef player, RuntimePlayer data) => playerData[(int)player] = data;

        public override void CopyFrom(FrameBase source)
        {
            base.CopyFrom(source);
            var frame = (Frame)source;
            RuntimeConfig = frame.RuntimeConfig;
            SimulationConfig = frame.SimulationConfig;
            SessionConfig = frame.SessionConfig;
            playerData = (RuntimePlayer[])frame.playerData.Clone();
        }
    }

    /// <summary>Routes each callback to the handlers subscribed to its type.</summary>
    public class CallbackDispatcher
    {
        public static readonly CallbackDispatcher Global = new CallbackDispatcher();
        private readonly List<(Type Type, object Listener, Delegate Handler)> handlers = new List<(Type, object, Delegate)>();

        public void Subscribe<T>(object listener, Action<T> handler) where T : QuantumGame.CallbackBase =>
            handlers.Add((typeof(T), listener, handler));

        public void UnsubscribeListener(object listener) => handlers.RemoveAll(h => ReferenceEquals(h.Listener, listener));

        public void Publish(QuantumGame.CallbackBase callback)
        {
            foreach (var handler in handlers.Where(h => h.Type == callback.GetType()).ToArray())
                ((Delegate)handler.Handler).DynamicInvoke(callback);
        }
    }

    public unsafe partial class QuantumGame : IDeterministicGame
    {
        public class StartParameters
        {
            public IAssetSerializer AssetSerializer = new QuantumJsonSerializer();
            public int GameFlags;
            public CallbackDispatcher CallbackDispatcher = CallbackDispatcher.Global;
        }

        public abstract class CallbackBase
        {
            public readonly int ID;

            protected CallbackBase(int id, QuantumGame game)
            {
                ID = id;
                Game = game;
            }

            public QuantumGame Game { get; set; }
        }

        public class FramesContainer
        {
            public Frame Verified { get; internal set; }
            public Frame Predicted { get; internal set; }
            public Frame PredictedPrevious { get; internal set; }
        }

        public class ConfigurationsContainer
        {
            public RuntimeConfig Runtime;
            public SimulationConfig Simulation;
        }

        private readonly StartParameters parameters;
        private SystemBase[] systems = Array.Empty<SystemBase>();
        private ChecksumFile checksumsToVerify;

        public QuantumGame(StartParameters startParameters)
        {
            parameters = startParameters;
        }

        public DeterministicSession Session { get; private set; }
        public FramesContainer Frames { get; } = new FramesContainer();
        public ConfigurationsContainer Configurations { get; } = new ConfigurationsContainer();
        public CallbackDispatcher CallbackDispatcher => parameters.CallbackDispatcher;
        public IAssetSerializer AssetSerializer => parameters.AssetSerializer;
        public IReadOnlyList<SystemBase> Systems => systems;
        public float InterpolationFactor { get; private set; }
        public ChecksumFile RecordedChecksums { get; private set; }

        public bool PlayerIsLocal(PlayerRef player) => Session != null && Session.LocalPlayers.ContainsValue(player);

        public void StartRecordingChecksums() => RecordedChecksums = new ChecksumFile();

        public void StartVerifyingChecksums(ChecksumFile checksums) => checksumsToVerify = checksums;

        public void OnGameStart(DeterministicSession session)
        {
            Session = session;
            var runtimeConfig = session.RuntimeConfig == null ? new RuntimeConfig()
                : parameters.AssetSerializer.ConfigFromByteArray<RuntimeConfig>(session.RuntimeConfig, true);
            var frame = new Frame
            {
                RuntimeConfig = runtimeConfig,
                SessionConfig = session.SessionConfig,
                SimulationConfig = AssetDB.Find(runtimeConfig.SimulationConfig.Id) as SimulationConfig ?? new SimulationConfig()
            };
            Configurations.Runtime = runtimeConfig;
            Configurations.Simulation = frame.SimulationConfig;
            frame.Global->DeltaTime = FP._1 / session.SessionConfig.UpdateFPS;
            frame.Global->Map = runtimeConfig.Map;
            frame.Global->PhysicsSettings.Gravity = frame.SimulationConfig.Gravity;
            // In this stub the verified and predicted frames are one object, every mode simulates
            // each tick here, and no tick is ever rolled back. Quantum instead predicts ahead of
            // the verified frame and resimulates when the confirmed input differs.
            Frames.Verified = Frames.Predicted = frame;
            Publish(new CallbackGameInit(this));
            systems = SystemSetup.CreateSystems(runtimeConfig, frame.SimulationConfig);
            foreach (var system in systems) system.OnInit(frame);
            Frames.PredictedPrevious = new Frame();
            Frames.PredictedPrevious.CopyFrom(frame);
            Publish(new CallbackGameStarted(this));
        }

        /// <summary>
        /// One tick: players join or leave, each local player's input is polled (a remote player
        /// takes its latest relayed input), then every main thread system updates in list order.
        /// </summary>
        public void OnSimulate(DeterministicSession session)
        {
            var frame = Frames.Verified;
            Frames.PredictedPrevious.CopyFrom(frame);
            frame.Number++;
            var (adds, removes) = session.TakePlayerRequests();
            var (remoteAdds, remoteRemoves, remoteInputs) = session.TakeRemoteRequests();
            foreach (var slot in removes) RemoveLocalPlayer(frame, slot);
            foreach (var player in remoteRemoves) RemoveRemotePlayer(frame, player);
            foreach (var (player, data) in remoteAdds) AddRemotePlayer(frame, player, data);
            foreach (var (slot, data, player) in adds) AddLocalPlayer(frame, slot, data, player);
            foreach (var (player, input) in remoteInputs)
                if (session.RemotePlayers.ContainsKey(player)) session.RemotePlayers[player] = input;
            var first = true;
            if (session.ReplayInputs != null)
                for (var player = 0; player < session.ReplayInputs.Length; player++) frame.SetPlayerInput(player, session.ReplayInputs[player]);
            else foreach (var local in session.LocalPlayers.OrderBy(p => p.Key))
            {
                var poll = new CallbackPollInput(this) { Frame = frame.Number, PlayerSlot = local.Key, IsFirstInThisUpdate = first };
                first = false;
                Publish(poll);
                frame.SetPlayerInput(local.Value, poll.IsInputSet ? poll.Input : default);
            }
            if (session.ReplayInputs == null)
                foreach (var remote in session.RemotePlayers) frame.SetPlayerInput(remote.Key, remote.Value);
            // Each system's update is timed for the task profiler's report of this tick.
            var samples = new List<Profiling.ProfilerSample>();
            foreach (var system in systems)
                if (system is SystemMainThread main)
                {
                    var start = Stopwatch.GetTimestamp();
                    main.Update(frame);
                    samples.Add(new Profiling.ProfilerSample { Name = system.GetType().Name, Milliseconds = Stopwatch.GetElapsedTime(start).TotalMilliseconds });
                }
            Publish(new CallbackSimulateFinished(this) { Frame = frame });
            Publish(new CallbackTaskProfilerReportGenerated(this) { Report = new Profiling.ProfilerContextData { Frame = frame.Number, IsVerified = true, Systems = samples.ToArray() } });
            var interval = session.SessionConfig.ChecksumInterval;
            if (interval > 0 && frame.Number % interval == 0)
            {
                var checksum = frame.CalculateChecksum();
                RecordedChecksums?.RecordChecksum(this, frame.Number, checksum);
                checksumsToVerify?.VerifyChecksum(this, frame.Number, checksum);
                Publish(new CallbackChecksumComputed(this) { Frame = frame.Number, Checksum = checksum });
            }
        }

        private void AddLocalPlayer(Frame frame, int slot, RuntimePlayer data, PlayerRef? seat)
        {
            var player = seat.HasValue ? (int)seat.Value : Enumerable.Range(0, Session.SessionConfig.PlayerCount)
                .Where(p => !frame.Global->PlayerLastConnectionState.IsSet(p)).DefaultIfEmpty(-1).First();
            var taken = seat.HasValue && (player < 0 || player >= Session.SessionConfig.PlayerCount || frame.Global->PlayerLastConnectionState.IsSet(player));
            if (Session.LocalPlayers.ContainsKey(slot) || player < 0 || taken)
            {
                Publish(new CallbackLocalPlayerAddFailed(this) { PlayerSlot = slot,
                    Message = taken ? $"Player {player} is not free" : player < 0 ? "Room is full" : $"Slot {slot} already added" });
                return;
            }
            frame.Global->PlayerLastConnectionState.Set(player);
            frame.Global->PlayerConnectedCount++;
            frame.SetPlayerData(player, data);
            Session.LocalPlayers[slot] = player;
            AddPlayer(frame, player);
            Publish(new CallbackLocalPlayerAddConfirmed(this) { Frame = frame, PlayerSlot = slot, Player = player });
        }

        /// <summary>Fills a free seat with a remote player; a taken or unknown seat is left as it is.</summary>
        private void AddRemotePlayer(Frame frame, PlayerRef player, RuntimePlayer data)
        {
            var seat = (int)player;
            if (seat < 0 || seat >= Session.SessionConfig.PlayerCount || frame.Global->PlayerLastConnectionState.IsSet(seat)) return;
            frame.Global->PlayerLastConnectionState.Set(seat);
            frame.Global->PlayerConnectedCount++;
            frame.SetPlayerData(player, data);
            Session.RemotePlayers[player] = default;
            AddPlayer(frame, player);
        }

        private void RemoveRemotePlayer(Frame frame, PlayerRef player)
        {
            if (!Session.RemotePlayers.Remove(player)) return;
            RemovePlayer(frame, player, true);
        }

        /// <summary>Raises the added signal for a player whose seat this frame has just filled.</summary>
        internal void AddPlayer(Frame frame, PlayerRef player)
        {
            foreach (var system in systems)
                if (system is ISignalOnPlayerAdded added) added.OnPlayerAdded(frame, player, true);
        }

        private void RemoveLocalPlayer(Frame frame, int slot)
        {
            if (!Session.LocalPlayers.TryGetValue(slot, out var player))
            {
                Publish(new CallbackLocalPlayerRemoveFailed(this) { PlayerSlot = slot, Message = $"Slot {slot} has no player" });
                return;
            }
            Session.LocalPlayers.Remove(slot);
            RemovePlayer(frame, player, false);
            Publish(new CallbackLocalPlayerRemoveConfirmed(this) { Frame = frame, PlayerSlot = slot, Player = player });
        }

        /// <summary>Frees the player's seat and raises the removed or disconnected signal.</summary>
        internal void RemovePlayer(Frame frame, PlayerRef player, bool disconnected)
        {
            frame.Global->PlayerLastConnectionState.Clear((int)player);
            frame.Global->PlayerConnectedCount--;
            foreach (var system in systems)
            {
                if (disconnected && system is ISignalOnPlayerDisconnected lost) lost.OnPlayerDisconnected(frame, player);
                if (!disconnected && system is ISignalOnPlayerRemoved removed) removed.OnPlayerRemoved(frame, player);
            }
            frame.SetPlayerData(player, null);
        }

        public void OnUpdateDone(DeterministicSession session, float interpolation)
        {
            InterpolationFactor = interpolation;
            Publish(new CallbackUpdateView(this));
        }

        public void OnGameDestroyed(DeterministicSession session)
        {
            Publish(new CallbackGameDestroyed(this));
            Frames.Verified?.Dispose();
            Frames.PredictedPrevious?.Dispose();
        }

        private void Publish(CallbackBase callback) => parameters.CallbackDispatcher.Publish(callback);
    }
}
