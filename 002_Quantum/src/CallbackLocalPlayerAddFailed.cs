/*
 * Callback payload with ID 17 reporting that adding a local player failed, with the slot and a
 * message.
 */
namespace Quantum
{
  using System;

  public sealed class CallbackLocalPlayerAddFailed : QuantumGame.CallbackBase
  {
    public const Int32  ID = 17;
    public Int32        PlayerSlot;
    public string       Message;

    internal CallbackLocalPlayerAddFailed(QuantumGame game) : base(ID, game)
    {
    }
  }
}
