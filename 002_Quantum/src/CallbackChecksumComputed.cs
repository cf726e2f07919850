/*
 * Callback payload with ID 12 that carries a frame number and the checksum computed for it.
 */
namespace Quantum
{
  using System;

  public sealed class CallbackChecksumComputed : QuantumGame.CallbackBase
  {
    public const Int32 ID = 12;
    public Int32       Frame;
    public UInt64      Checksum;

    internal CallbackChecksumComputed(QuantumGame game) : base(ID, game)
    {
    }
  }
}
