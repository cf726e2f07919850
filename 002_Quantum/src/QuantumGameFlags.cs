/*
 * Bit flags for a game's GameFlags. Several constants are marked obsolete, two of them share bit
 * 3, and custom flags start at bit 16 with CustomFlagsStart.
 */
namespace Quantum
{
  using System;

  public class QuantumGameFlags
  {
    public const Int32 Server = 1 << 0;

    public const Int32 DisableSharedChecksumSerializer = 1 << 1;
    public const Int32 DisableInterpolatableStates     = 1 << 2;
    [Obsolete("No longer used")]
    public const Int32 EnableTaskProfiler              = 1 << 3;
    [Obsolete("No longer used")]
    public const Int32 InitSystemsBeforeCallbackGameStarted = 1 << 3;
    public const Int32 DisableMemoryIntegrityCheck = 1 << 4;

    [Obsolete("No longer used")]
    public const Int32 UseLegacySystemStartEnabledMode = 1 << 5;

    public const Int32 CustomFlagsStart                = 1 << 16;
  }
}
