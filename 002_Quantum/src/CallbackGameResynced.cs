/*
 * Callback with ID 3 and no data, raised after a game resync.
 */
namespace Quantum
{
  using System;

  public sealed class CallbackGameResynced : QuantumGame.CallbackBase
  {
    public const Int32 ID = 3;

    internal CallbackGameResynced(QuantumGame game) : base(ID, game)
    {
    }
  }
}
