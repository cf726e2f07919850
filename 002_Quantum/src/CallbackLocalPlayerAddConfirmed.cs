/*
 * Callback payload with ID 14 confirming that a local player was added, carrying the frame, the
 * slot and the player reference.
 */
namespace Quantum
{
  using System;

  public sealed class CallbackLocalPlayerAddConfirmed : QuantumGame.CallbackBase
  {
    public const Int32 ID = 14;
    public Frame       Frame;
    public Int32       PlayerSlot;
    public PlayerRef   Player;

    internal CallbackLocalPlayerAddConfirmed(QuantumGame game) : base(ID, game)
    {
    }
  }
}
