/*
 * Holds one tick's input at fixed byte offsets: eight Button fields, two FPVector2 axes and two
 * FPVector3 aim vectors, which together fill exactly SIZE bytes. Read and Write both go through
 * the same pointer-based Serialize, so the direction of transfer is set by the FrameSerializer
 * passed in. IsDown and WasPressed map an InputButtons value to the matching Button field.
 * GetHashCode folds every field into one order-dependent value.
 */
namespace Quantum {
  using Photon.Deterministic;
  using Quantum.Core;
  using Quantum.Physics2D;
  using Quantum.Physics3D;
  using System;
  using System.Runtime.CompilerServices;
  using System.Runtime.InteropServices;
  using Byte = System.Byte;
  using Int16 = System.Int16;
  using Int32 = System.Int32;
  using Int64 = System.Int64;
  using SByte = System.SByte;
  [StructLayout(LayoutKind.Explicit)]
  public unsafe partial struct Input {
    /// <summary>
    /// 176 is where the last field ends: AimOrigin starts at 152, and an FPVector3 spans 24 bytes
    /// (AimDirection runs from 128 to 152), so 152 + 24 = 176. _globals_ uses this same value as
    /// the stride of its input array.
    /// </summary>
    public const Int32 SIZE = 176;
    public const Int32 ALIGNMENT = 8;
    /// <summary>
    /// The buttons sit at offsets 0 through 95 in steps of 12, and the vectors follow from 96
    /// (Drive, Move, AimDirection, AimOrigin). Moving any offset means keeping the others and SIZE
    /// consistent, so no two fields overlap.
    /// </summary>
    [FieldOffset(112)]
    public FPVector2 Move;
    [FieldOffset(72)]
    public Button Sprint;
    [FieldOffset(60)]
    public Button Sneak;
    [FieldOffset(24)]
    public Button Jump;
    [FieldOffset(96)]
    public FPVector2 Drive;
    [FieldOffset(12)]
    public Button Interact;
    [FieldOffset(0)]
    public Button Handbrake;
    [FieldOffset(84)]
    public Button ToggleWindows;
    [FieldOffset(48)]
    public Button PreviousVehicle;
    [FieldOffset(36)]
    public Button NextVehicle;
    [FieldOffset(152)]
    public FPVector3 AimOrigin;
    [FieldOffset(128)]
    public FPVector3 AimDirection;
    private static void GetMaxCountCodeGen(ref int maxCount) {
      // Six matches the six-slot input array and the 1056-byte block (6 × 176) in _globals_.
      maxCount = 6;
    }
    public static unsafe Input Read(FrameSerializer serializer) {
      // Starts zeroed, so any field the serializer does not fill reads as its default.
      Input result = default;
      Serialize(&result, serializer);
      return result;
    }
    public static unsafe void Write(FrameSerializer serializer, Input i) {
      // i is a copy passed by value, so the pointer refers to this local and the caller's struct
      // is never changed.
      Serialize(&i, serializer);
    }
    public static unsafe void Serialize(void* input, FrameSerializer serializer) {
      SerializeCodeGen(input, serializer);
    }
    public static int MAX_COUNT => MaxCount;
    public static int MaxCount {
      get {
        int maxCount = default;
        GetMaxCountCodeGen(ref maxCount);
        return maxCount;
      }
    }
    public override int GetHashCode() {
      unchecked {
        // Fields are folded in a fixed order with multiply-by-31 inside unchecked, so overflow
        // wraps instead of throwing, and reordering these lines changes every resulting hash.
        int hash = 19249;
        hash = hash * 31 + Move.GetHashCode();
        hash = hash * 31 + Sprint.GetHashCode();
        hash = hash * 31 + Sneak.GetHashCode();
        hash = hash * 31 + Jump.GetHashCode();
        hash = hash * 31 + Drive.GetHashCode();
        hash = hash * 31 + Interact.GetHashCode();
        hash = hash * 31 + Handbrake.GetHashCode();
        hash = hash * 31 + ToggleWindows.GetHashCode();
        hash = hash * 31 + PreviousVehicle.GetHashCode();
        hash = hash * 31 + NextVehicle.GetHashCode();
        hash = hash * 31 + AimOrigin.GetHashCode();
        hash = hash * 31 + AimDirection.GetHashCode();
        return hash;
      }
    }
    public Boolean IsDown(InputButtons button) {
      switch(button){
        case InputButtons.Sprint: return Sprint.IsDown;
        case InputButtons.Sneak: return Sneak.IsDown;
        case InputButtons.Jump: return Jump.IsDown;
        case InputButtons.Interact: return Interact.IsDown;
        case InputButtons.Handbrake: return Handbrake.IsDown;
        case InputButtons.ToggleWindows: return ToggleWindows.IsDown;
        case InputButtons.PreviousVehicle: return PreviousVehicle.IsDown;
        case InputButtons.NextVehicle: return NextVehicle.IsDown;
        // Any InputButtons value without a case here, including ones added later, yields false.
        default: return default;
      }
    }
    public Boolean WasPressed(InputButtons button) {
      switch(button){
        case InputButtons.Sprint: return Sprint.WasPressed;
        case InputButtons.Sneak: return Sneak.WasPressed;
        case InputButtons.Jump: return Jump.WasPressed;
        case InputButtons.Interact: return Interact.WasPressed;
        case InputButtons.Handbrake: return Handbrake.WasPressed;
        case InputButtons.ToggleWindows: return ToggleWindows.WasPressed;
        case InputButtons.PreviousVehicle: return PreviousVehicle.WasPressed;
        case InputButtons.NextVehicle: return NextVehicle.WasPressed;
        default: return default;
      }
    }
  }
}
