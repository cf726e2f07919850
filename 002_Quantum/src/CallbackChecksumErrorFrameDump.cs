/*
 * Callback payload with ID 10 that carries a frame snapshot sent by another actor after a checksum
 * error, plus the bytes of its runtime config and of extra context. Its properties decode those
 * bytes lazily and cache each result in a (computed, value) pair, so a failed decode is cached as
 * null and not retried. When Init has lent a live frame, the Frame getter loads the received data
 * and configs into it and saves what it replaced. Clear puts that back and resets every cache so
 * the object can be filled again.
 */
namespace Quantum
{
  using System;
  using System.Text;
  using Photon.Deterministic;

  public sealed class CallbackChecksumErrorFrameDump : QuantumGame.CallbackBase
  {
    public const Int32 ID = 10;
    public Int32       ActorId;
    public Int32       FrameNumber;
    public Byte[]      FrameData;
    public Byte[]      RuntimeConfigBytes;
    public Byte[]      ExtraBytes;

    public DeterministicSessionConfig SessionConfig;
    public IAssetSerializer Serializer;
    /// <summary>
    /// This is the live frame lent by Init; the _overriden fields hold what it had before Frame
    /// changed it.
    /// </summary>
    private Frame                          _frameToOverride;
    private Byte[]                         _overridenFrameData;
    private SimulationConfig               _overridenSimulationConfig;
    private DeterministicSessionConfig     _overridenSessionConfig;
    private RuntimeConfig                  _overridenRuntimeConfig;

    /// <summary>
    /// In each pair, Item0 records that the getter already ran, so a null Item1 is a final answer.
    /// </summary>
    private Photon.Deterministic.QTuple<Boolean, String>                       _frameDump;
    private Photon.Deterministic.QTuple<Boolean, Frame>                        _frame;
    private Photon.Deterministic.QTuple<Boolean, RuntimeConfig>                _runtimeConfig;
    private Photon.Deterministic.QTuple<Boolean, ChecksumErrorFrameDumpContext> _context;

    internal CallbackChecksumErrorFrameDump(QuantumGame game) : base(ID, game)
    {
    }

    /// <summary>
    /// Restores the borrowed frame's configs and state, then drops all borrowed and cached data.
    /// </summary>
    internal void Clear() {
      // The restores run inside try so the finally below resets every field even if Deserialize
      // throws.
      try {
        if (_overridenRuntimeConfig is not null) {
          _frameToOverride.RuntimeConfig = _overridenRuntimeConfig;
        }
        if (_overridenSessionConfig is not null) {
          _frameToOverride.SessionConfig = _overridenSessionConfig;
        }
        if (_overridenSimulationConfig != null) {
          _frameToOverride.SimulationConfig = _overridenSimulationConfig;
        }
        if (_overridenFrameData is not null) {
          _frameToOverride.Deserialize(_overridenFrameData);
        }
      }
      finally {
        _frameToOverride            = null;
        _overridenFrameData         = null;
        _overridenSimulationConfig  = null;
        _overridenSessionConfig     = null;
        _overridenRuntimeConfig     = null;
        _runtimeConfig              = default;
        _context                    = default;
        _frame                      = default;
        _frameDump                  = default;
        // SessionConfig and Serializer are cleared too, so the caller must set them again before
        // RuntimeConfig or Frame is next read.
        SessionConfig               = null;
        Serializer                  = null;
      }
    }

    public Frame Frame {
      get {
        // The cache is marked first, so the result is null when Init lent no frame, and also when
        // loading fails.
        if (_frame.Item0 == false) {
          _frame = Photon.Deterministic.QTuple.Create(true, (Frame)null);
          if (_frameToOverride is not null) {
            // Saves the frame's current state in Blit mode so it can be restored later, or at once
            // if the received data fails to deserialize.
            Byte[] oldFrame = _frameToOverride.Serialize(DeterministicFrameSerializeMode.Blit);
            try {
              _frameToOverride.Deserialize(FrameData);
              _frame        = Photon.Deterministic.QTuple.Create(true, (Frame)_frameToOverride);
              // Set only on success; on failure the frame was already restored, so Clear has no
              // data to put back.
              _overridenFrameData = oldFrame;
            } catch (System.Exception) {
              // Invalid Frame, restoring to original
              _frameToOverride.Deserialize(oldFrame);
            }
            
            // The config swap runs even when deserializing failed. It points the frame at the
            // received session config and, where they decode, at the received runtime and
            // simulation configs.
            _overridenRuntimeConfig    = _frameToOverride.RuntimeConfig;
            _overridenSessionConfig    = _frameToOverride.SessionConfig;
            _overridenSimulationConfig = _frameToOverride.SimulationConfig;
            _frameToOverride.SessionConfig          = SessionConfig;
            // RuntimeConfig decodes RuntimeConfigBytes with Serializer, so Serializer must be set
            // before Frame is read.
            if (RuntimeConfig is not null)
              _frameToOverride.RuntimeConfig        = RuntimeConfig;
            if (SimulationConfig != null)
              _frameToOverride.SimulationConfig     = SimulationConfig;
          }  
        }
        return _frame.Item1;
      }
    }

    public String FrameDump {
      get {
        if (_frameDump.Item0 == false) {
          if (Frame is not null) {
            // Starts from a fixed base value and adds one bit for each missing config and for each
            // dump option enabled in the game's simulation config. For example, with no runtime
            // config and no options set, this gives 2049 | 8 = 2057.
            Int32 flags = 2049;
            if (RuntimeConfig == null)
              flags |= 8;
            if (SimulationConfig == null)
              flags |= 2;
            var options = Game.Configurations.Simulation.ChecksumErrorDumpOptions;
            if (options.HasFlag(SimulationConfigChecksumErrorDumpOptions.ReadableDynamicDB))
              flags |= 128;
            if (options.HasFlag(SimulationConfigChecksumErrorDumpOptions.RawFPValues))
              flags |= 256;
            if (options.HasFlag(SimulationConfigChecksumErrorDumpOptions.ComponentChecksums))
              flags |= 512;
            if (options.HasFlag(SimulationConfigChecksumErrorDumpOptions.SceneMesh3D))
              flags |= 4096;
            _frameDump = Photon.Deterministic.QTuple.Create(true, Frame.DumpFrame(flags));
            // When the context holds asset database checksums, each one is appended after the dump
            // as an "Item0: Item1" line under a header.
            if (Context?.AssetDBChecksums is { } assetChecksums) {
              var stringBuilder = new StringBuilder();
              stringBuilder.Append(_frameDump.Item1);
              stringBuilder.AppendLine();
              stringBuilder.AppendLine("# RECEIVED ASSETDB CHECKSUMS");
              foreach (var asset in assetChecksums) {
                var data = asset;
                stringBuilder.Append(data.Item0).Append(": ").Append(data.Item1.ToString()).AppendLine();
              }
              _frameDump = Photon.Deterministic.QTuple.Create(true, stringBuilder.ToString());
            }
          } else {
            // Without a usable frame, the raw bytes are printed instead: decompressed when that
            // succeeds, otherwise as received. The header records which case applied.
            Byte[] tempData = FrameData;
            Boolean uncompressed = false;
            try {
              tempData     = Compression.DecompressBytes(FrameData);
              uncompressed = true;
            }
            catch {
              /* ignored */
            }

            unsafe {
              // Pins the array so the unmanaged hex printer can read it through a pointer.
              fixed (Byte* ptr = tempData) {
                var printer = new FramePrinter();
                printer.AddLine($"#### RAW FRAME DUMP (was compressed: {uncompressed}) ####");
                printer.ScopeBegin();
                UnmanagedUtils.PrintBytesHex(ptr, tempData.Length, 32, printer);
                printer.ScopeEnd();
                _frameDump = Photon.Deterministic.QTuple.Create(true, printer.ToString());
              }
            }
          }
        } return _frameDump.Item1;
      }
    }

    public RuntimeConfig RuntimeConfig {
      get {
        // Decodes RuntimeConfigBytes once; any exception caches null, and Frame then keeps the
        // frame's own runtime config.
        if (_runtimeConfig.Item0 == false) {
          try {
            _runtimeConfig = Photon.Deterministic.QTuple.Create(true, Serializer.ConfigFromByteArray<RuntimeConfig>(RuntimeConfigBytes, true));
          } catch (System.Exception) {
            _runtimeConfig = Photon.Deterministic.QTuple.Create(true, (RuntimeConfig)null);
          }
        } return _runtimeConfig.Item1;
      }
    }

    /// <summary>
    /// Taken from the decoded context, so it is null whenever ExtraBytes fail to decode.
    /// </summary>
    public SimulationConfig SimulationConfig => Context?.SimulationConfig;

    /// <summary>
    /// Must be called before Frame is first read; otherwise Frame caches null.
    /// </summary>
    internal void Init(Frame frame) {
      _frameToOverride = frame;
    }

    public ChecksumErrorFrameDumpContext Context {
      get {
        if (_context.Item0 == false) {
          try {
            // A null or malformed ExtraBytes makes the reader or Deserialize throw, and the catch
            // caches null.
            using var reader  = new System.IO.BinaryReader(new System.IO.MemoryStream(ExtraBytes));
            _context          = Photon.Deterministic.QTuple.Create(true, ChecksumErrorFrameDumpContext.Deserialize(Game, reader));
          }
          catch (System.Exception) {
            _context          = Photon.Deterministic.QTuple.Create(true, (ChecksumErrorFrameDumpContext)null);
          }
        } return _context.Item1;
      }
    }
  }
}
