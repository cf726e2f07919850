/*
 * Callback payload with ID 0 that asks for the input of one local player slot at a given frame. A
 * handler answers through SetInput, which stores the input and its flags and sets IsInputSet. The
 * caller can then tell whether any input was given.
 */
namespace Quantum
{
  using System;
  using Photon.Deterministic;

  public sealed class CallbackPollInput : QuantumGame.CallbackBase
  {
    public const Int32 ID = 0;
    public Int32      Frame;
    public Int32      PlayerSlot;

    internal CallbackPollInput(QuantumGame game) : base(ID, game)
    {
    }

    [System.Obsolete("Renamed to PlayerSlot because it's the local player slot instead of a global player.")]
    public int Player { get => PlayerSlot; set => PlayerSlot = value; }


    public void SetInput(Input input, DeterministicInputFlags flags) {
      IsInputSet = true;
      Input      = input;
      Flags      = flags;
    }

    /// <summary>
    /// Unpacks the pair and forwards it, so both overloads set the same state.
    /// </summary>
    public void SetInput(Photon.Deterministic.QTuple<Input, DeterministicInputFlags> input) {
      SetInput(input.Item0, input.Item1);
    }

    public Boolean IsFirstInThisUpdate { get; internal set; }
    public Boolean IsInputSet          { get; internal set; }
    public Input   Input               { get; private set; }
    public DeterministicInputFlags Flags { get; private set; }
  }
}
