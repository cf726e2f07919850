/*
 * Callback payload with ID 11 that carries one confirmed input as a temporary deterministic frame
 * input.
 */
namespace Quantum
{
  using System;

  public sealed class CallbackInputConfirmed : QuantumGame.CallbackBase
  {
    public const Int32            ID = 11;
    public Photon.Deterministic.DeterministicFrameInputTemp Input;

    internal CallbackInputConfirmed(QuantumGame game) : base(ID, game)
    {
    }
  }
}
