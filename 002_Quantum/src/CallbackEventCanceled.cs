/*
 * Callback payload with ID 7 that names a canceled event by its EventKey.
 */
namespace Quantum
{
  using System;

  public sealed class CallbackEventCanceled : QuantumGame.CallbackBase
  {
    public const Int32 ID = 7;
    public EventKey    EventKey;

    internal CallbackEventCanceled(QuantumGame game) : base(ID, game)
    {
    }
  }
}
