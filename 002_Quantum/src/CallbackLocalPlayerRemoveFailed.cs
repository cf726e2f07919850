/*
 * Callback payload with ID 15 reporting that removing a local player failed, with the slot and a
 * message.
 */
namespace Quantum
{
  using System;

  public sealed class CallbackLocalPlayerRemoveFailed : QuantumGame.CallbackBase
  {
    public const Int32  ID = 15;
    public Int32        PlayerSlot;
    public string       Message;

    internal CallbackLocalPlayerRemoveFailed(QuantumGame game) : base(ID, game)
    {
    }
  }
}
