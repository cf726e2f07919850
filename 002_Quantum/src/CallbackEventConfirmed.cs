/*
 * Callback payload with ID 8 that names a confirmed event by its EventKey.
 */
namespace Quantum
{
  using System;

  public sealed class CallbackEventConfirmed : QuantumGame.CallbackBase
  {
    public const Int32 ID = 8;
    public EventKey    EventKey;

    internal CallbackEventConfirmed(QuantumGame game) : base(ID, game)
    {
    }
  }
}
