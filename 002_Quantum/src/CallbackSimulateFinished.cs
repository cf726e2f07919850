/*
 * Callback payload with ID 6 carrying the frame whose simulation just finished.
 */
namespace Quantum
{
  using System;

  public sealed class CallbackSimulateFinished : QuantumGame.CallbackBase
  {
    public const Int32 ID = 6;
    public Frame       Frame;

    internal CallbackSimulateFinished(QuantumGame game) : base(ID, game)
    {
    }
  }
}
