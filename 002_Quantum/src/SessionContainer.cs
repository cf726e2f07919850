/*
 * Creates and drives a deterministic session for a game on desktop .NET. A constructor stores the
 * session and runtime configs. Start, alone or through StartReplay and StartSpectator, sets up
 * process-wide logging and native helpers once. It then creates the game, builds platform info for
 * the current OS, hands the serialized runtime config to a new session and joins it. After Start,
 * Service advances the session and Destroy tears it down.
 */
namespace Quantum
{
  using System;
  using Photon.Deterministic;
  using static Photon.Deterministic.Native;

  [Obsolete("Has been replaced by SessionRunner class.")]
  public class SessionContainer
  {
    /// <summary>
    /// This flag is shared by all instances; together with _lock it makes the static setup in Start
    /// run at most once per process.
    /// </summary>
    public  static  bool             _loadedAllStatics = false;
    public  static  readonly object _lock = new object();

    private DeterministicSessionConfig _sessionConfig;
    private RuntimeConfig           _runtimeConfig;
    private QuantumGame             _game;
    private DeterministicSession     _session;
    private DateTime                _startGameTimestamp;
    /// <summary>
    /// The default of -1, or any value of zero or less, turns the start timeout off.
    /// </summary>
    private long                    _startGameTimeoutInMiliseconds = -1;

    public QuantumGame QuantumGame => _game;
    public IDeterministicGame  Game => _game;
    public DeterministicSession Session => _session;
    public RuntimeConfig RuntimeConfig => _runtimeConfig;
    public DeterministicSessionConfig DeterministicConfig => _sessionConfig;

    public bool HasGameStartTimedOut 
    {
      // True only when a timeout is set, a session exists and is still paused, and the current
      // time is past the Start time plus the timeout. For example, with 5000 ms, a session still
      // paused 6 seconds after Start reports true.
      get => _startGameTimeoutInMiliseconds > 0 && Session != null && Session.IsPaused && DateTime.Now > _startGameTimestamp + TimeSpan.FromMilliseconds(_startGameTimeoutInMiliseconds);
    }

    public long GameStartTimeoutInMiliseconds
    {
      get
      {
        return _startGameTimeoutInMiliseconds;
      }
      set
      {
        _startGameTimeoutInMiliseconds = value;
      }
    }

    public SessionContainer()
    {
      // An instance built this way starts with null session and runtime configs, and Start passes
      // them on as they are.
      _sessionConfig = null;
      _runtimeConfig = null;
    }

    /// <summary>
    /// Takes both configs from the replay file.
    /// </summary>
    public SessionContainer(ReplayFile replayFile)
    {
      _sessionConfig = replayFile.DeterministicConfig;
      _runtimeConfig = replayFile.RuntimeConfig;
    }

    public SessionContainer(DeterministicSessionConfig sessionConfig, RuntimeConfig runtimeConfig)
    {
      _sessionConfig = sessionConfig;
      _runtimeConfig = runtimeConfig;
    }

    /// <summary>
    /// MacOSX and Unix get the libc allocator; every other platform ID falls back to the MSVCRT
    /// allocator.
    /// </summary>
    public static Allocator CreateNativeAllocator()
    {
      switch (System.Environment.OSVersion.Platform)
      {
        case System.PlatformID.MacOSX:
        case System.PlatformID.Unix:
          return new LIBCAllocator();
      }

      return new MSVCRTAllocator();
    }

    /// <summary>
    /// Chooses the native utilities by the same platform rule as CreateNativeAllocator.
    /// </summary>
    public static Utility CreateNativeUtils()
    {
      switch (System.Environment.OSVersion.Platform)
      {
        case System.PlatformID.MacOSX:
        case System.PlatformID.Unix:
          return new LIBCUtility();
      }

      return new MSVCRTUtility();
    }

    /// <param name="provider">If not null redirect the received input to this class. Must be already initialized with proper game info.</param>
    [Obsolete("Use SessionRunner class")] 
    public void StartReplay(QuantumGame.StartParameters startParams,
                            IDeterministicReplayProvider provider,
                            string                       clientId          = "server",
                            bool                         logInitForConsole = true,
                            IDeterministicPlatformTaskRunner taskRunner    = null)
    {
      // Replay mode takes input from the provider and uses no communicator. Game, PlatformInfo,
      // SessionConfig and RuntimeConfig are left null here because Start fills them. The
      // interpolatable-states switch is read by masking that single bit of the game flags.
      Start(startParams, new DeterministicSessionArgs {
        Mode            = DeterministicGameMode.Replay,
        Game            = null,
        Replay          = provider,
        Communicator    = null,
        PlatformInfo    = null,
        InitialTick     = 0,
        FrameData       = null,
        SessionConfig   = null,
        RuntimeConfig   = null,
        DisableInterpolatableStates = (startParams.GameFlags & QuantumGameFlags.DisableInterpolatableStates) == QuantumGameFlags.DisableInterpolatableStates,
        SnapshotProvider = null
      }, clientId, logInitForConsole, taskRunner);
    }

    /// <param name="networkCommunicator">If not null redirect the output to this class. Must be already initialized with proper game info.</param>
    [Obsolete("Use SessionRunner class")] 
    public void StartSpectator(QuantumGame.StartParameters  startParams,
                               ICommunicator                networkCommunicator,
                               byte[]                       frameData = null,
                               Int32                        initialTick = 0,
                               string                       clientId          = "observer",
                               bool                         logInitForConsole = true,
                               IDeterministicPlatformTaskRunner taskRunner    = null)
    {
      // Spectating mode uses the given communicator and may start from frameData at initialTick;
      // Start fills the remaining null fields.
      Start(startParams, new DeterministicSessionArgs {
        Mode            = DeterministicGameMode.Spectating,
        Game            = null,
        Replay          = null,
        Communicator    = networkCommunicator,
        PlatformInfo    = null,
        InitialTick     = initialTick,
        FrameData       = frameData,
        SessionConfig   = null,
        RuntimeConfig   = null,
        DisableInterpolatableStates = (startParams.GameFlags & QuantumGameFlags.DisableInterpolatableStates) == QuantumGameFlags.DisableInterpolatableStates,
        SnapshotProvider = null
      }, clientId, logInitForConsole, taskRunner);
    }

    [Obsolete("Use Start signature without playerSlots arguments")]
    public void Start(QuantumGame.StartParameters  startParams,
                      DeterministicSessionArgs     sessionArgs,
                      int                          playerSlots,
                      string                       clientId          = "server",
                      bool                         logInitForConsole = true,
                      IDeterministicPlatformTaskRunner taskRunner    = null) {
      // The playerSlots argument is ignored.
      Start(startParams, sessionArgs, clientId, logInitForConsole, taskRunner);
    }

    [Obsolete("Use SessionRunner class")] 
    public void Start(QuantumGame.StartParameters startParams,
                      DeterministicSessionArgs sessionArgs,
                      string                       clientId          = "server",
                      bool                         logInitForConsole = true,
                      IDeterministicPlatformTaskRunner taskRunner    = null)
    {
      // Double-checked locking: the outer test skips the lock once setup is done, and the inner
      // test stops a thread that waited on the lock from running setup again.
      if (_loadedAllStatics == false)
      {
        lock (_lock)
        {
          if (_loadedAllStatics == false)
          {
            if (logInitForConsole)
            {
              Log.InitializeForConsole(new LogSettings(LogLevel.Debug));
            }

            // Native utilities and a layout verifier platform that already exist are kept; only
            // missing ones are created.
            if (Utils == null)
            {
              Utils = CreateNativeUtils();
            }

            if (Quantum.MemoryLayoutVerifier.Platform == null)
            {
              Quantum.MemoryLayoutVerifier.Platform = new Quantum.MemoryLayoutVerifier.DefaultPlatform();
            }
          }

          // Set after setup, so later calls skip the whole block.
          _loadedAllStatics = true;
        }
      }

      // Each Start creates a fresh game from startParams and replaces both _game and _session.
      _game = new QuantumGame(startParams);

      // The platform info always declares a 64-bit architecture and host and the .NET runtime; a
      // null taskRunner gets the thread-pool DotNetTaskRunner.
      var platformInfo = new DeterministicPlatformInfo
      {
        Allocator            = CreateNativeAllocator(),
        Architecture         = DeterministicPlatformInfo.Architectures.Bit64,
        RuntimeHost          = DeterministicPlatformInfo.RuntimeHosts.Bit64,
        Runtime              = DeterministicPlatformInfo.Runtimes.DotNet,
        TaskRunner           = taskRunner ?? new DotNetTaskRunner()
      };

      // OS mapping: MacOSX becomes OSX, Unix becomes Linux, and every other ID becomes Windows.
      switch (System.Environment.OSVersion.Platform)
      {
        case System.PlatformID.MacOSX:
          platformInfo.Platform = DeterministicPlatformInfo.Platforms.OSX;
          break;
        case System.PlatformID.Unix:
          platformInfo.Platform = DeterministicPlatformInfo.Platforms.Linux;
          break;
        default:
          platformInfo.Platform = DeterministicPlatformInfo.Platforms.Windows;
          break;
      }

      sessionArgs.Game = _game;
      sessionArgs.PlatformInfo = platformInfo;
      sessionArgs.SessionConfig = _sessionConfig;
      // The runtime config reaches the session as bytes produced by the start parameters' asset
      // serializer.
      sessionArgs.RuntimeConfig = startParams.AssetSerializer.ConfigToByteArray(_runtimeConfig, true);

      _session = new DeterministicSession(sessionArgs);

      // The start timestamp used by the timeout check is taken after joining.
      _session.Join(clientId);

      _startGameTimestamp = DateTime.Now;
    }

    public void Service(double? dt = null)
    {
      // Start must run first, because _session is used without a null check; a null dt is passed
      // to Update unchanged.
      _session.Update(dt);
    }

    public void Destroy()
    {
      // The null-conditional call lets Destroy run before Start or more than once; the session
      // reference is then dropped.
      _session?.Destroy();
      _session = null;
    }
  }
}
