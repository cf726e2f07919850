/*
 * Callback with ID 4 and no data, raised for a destroyed game.
 */
namespace Quantum
{
  using System;

  public sealed class CallbackGameDestroyed : QuantumGame.CallbackBase
  {
    public const Int32 ID = 4;

    internal CallbackGameDestroyed(QuantumGame game) : base(ID, game)
    {
    }
  }
}
