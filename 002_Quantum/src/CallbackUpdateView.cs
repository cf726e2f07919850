/*
 * Callback with ID 5 and no data, signalling a view update.
 */
namespace Quantum
{
  using System;

  public sealed class CallbackUpdateView : QuantumGame.CallbackBase
  {
    public const Int32 ID = 5;

    internal CallbackUpdateView(QuantumGame game) : base(ID, game)
    {
    }
  }
}
