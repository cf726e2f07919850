/*
 * Callback payload with ID 13 carrying the reason text for a plugin disconnect.
 */
namespace Quantum
{
  using System;

  public sealed class CallbackPluginDisconnect : QuantumGame.CallbackBase
  {
    public const Int32 ID = 13;
    public String   Reason;

    internal CallbackPluginDisconnect(QuantumGame game) : base(ID, game)
    {
    }
  }
}
