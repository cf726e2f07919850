/*
 * Callback payload with ID 16 confirming that a local player was removed, carrying the frame, the
 * slot and the player reference.
 */
namespace Quantum
{
  using System;

  public sealed class CallbackLocalPlayerRemoveConfirmed : QuantumGame.CallbackBase
  {
    public const Int32 ID = 16;
    public Frame       Frame;
    public Int32       PlayerSlot;
    public PlayerRef   Player;

    internal CallbackLocalPlayerRemoveConfirmed(QuantumGame game) : base(ID, game)
    {
    }
  }
}
