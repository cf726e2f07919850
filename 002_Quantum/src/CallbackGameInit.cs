/*
 * Callback payload with ID 1 for game init, flagging whether it follows a resync.
 */
namespace Quantum
{
  using System;

  public sealed class CallbackGameInit : QuantumGame.CallbackBase
  {
    public const Int32 ID = 1;
    public Boolean IsResync;

    internal CallbackGameInit(QuantumGame game) : base(ID, game)
    {
    }
  }
}
