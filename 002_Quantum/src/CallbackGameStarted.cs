/*
 * Callback payload with ID 2 for game start, with a flag telling whether the start follows a
 * resync.
 */
namespace Quantum
{
  using System;

  public sealed class CallbackGameStarted : QuantumGame.CallbackBase
  {
    public const Int32 ID = 2;
    public Boolean IsResync;

    internal CallbackGameStarted(QuantumGame game) : base(ID, game)
    {
    }
  }
}
