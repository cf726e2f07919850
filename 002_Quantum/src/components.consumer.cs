/*
 * Defines fixed-size bit sets and component structs whose byte layout is set explicitly. Each
 * struct carries SIZE (its total byte length) and ALIGNMENT (8) constants, and places every field
 * at a fixed FieldOffset. Fixed-point FP values, entity and player references and QBoolean flags
 * are used throughout instead of floats, references or bools. Each type overrides GetHashCode to
 * fold its fields into one value: it starts from a per-type seed and repeats hash = hash * 31 +
 * field hash inside an unchecked block, so overflow wraps around instead of throwing. The bit sets
 * keep their flags in ulong words and reach them through pinned pointers.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Photon.Deterministic;
using Quantum.Inspector;
#pragma warning disable 0109

namespace Quantum {
  /// <summary>
  /// Packs 4096 flags into 64 ulong words. Flag n lives in word n / 64 at bit n % 64. Bits starts
  /// at offset 0, so the struct is exactly 512 bytes.
  /// </summary>
  [StructLayout(LayoutKind.Explicit)]
  public unsafe struct BitSet4096 {
    public const Int32 SIZE = 512;
    public const Int32 ALIGNMENT = 8;
    [FieldOffset(0)]
    public fixed UInt64 Bits[64];
    public const Int32 BitsSize = 4096;
    public readonly Int32 Length {
      get {
        return BitsSize;
      }
    }
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public void Set(Int32 bit) {
      // The range is checked before the pointer write, because an index of 4096 or more would
      // address memory past the 64-word buffer.
      Assert.Check((bit >= 0) && (bit < BitsSize), "bit >= 0 && bit < 4096");
      fixed (@UInt64* p = Bits) {
        // Worked example: bit 130 maps to word 130 / 64 = 2 and shift 130 % 64 = 2. So 1UL << 2 is
        // ORed into Bits[2], and the other bits in that word stay as they were.
        var ptr = p + (bit / 64);
        *ptr |= ((UInt64)1) << (bit % 64);
      }
    }
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public void Clear(Int32 bit) {
      Assert.Check((bit >= 0) && (bit < BitsSize), "bit >= 0 && bit < 4096");
      fixed (@UInt64* p = Bits) {
        // ANDs the word with an inverted mask so only the target bit becomes zero. Clearing a bit
        // that is already clear changes nothing.
        var ptr = p + (bit / 64);
        *ptr &= ~(((UInt64)1) << (bit % 64));
      }
    }
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public void ClearAll() {
      fixed (@UInt64* p = Bits) {
        // SIZE is the byte length of the buffer (64 words × 8 bytes = 512), so the whole buffer is
        // passed.
        Native.Utils.Clear(p, SIZE);
      }
    }
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public readonly bool IsSet(Int32 bit) {
      fixed (@UInt64* p = Bits) {
        // Unlike Set and Clear, this runs no range check, so callers must keep bit within 0..4095
        // themselves.
        return (p[bit / 64] & (((UInt64)1) << (bit % 64))) != 0;
      }
    }
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public readonly Int32 GetSetCount() {
      fixed (@UInt64* p = Bits) {
        var result = 0;
        for (var i = 0; i < 64; i++) {
          // Adds up the population count of each word. An empty set returns 0 and a full set
          // returns 4096.
          result += Maths.CountSetBits(p[i]);
        }
        return result;
      }
    }
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public readonly Boolean IsAnySet() {
      fixed (@UInt64* p = Bits) {
        // Returns at the first non-zero word, so the loop only runs all 64 words when the set is
        // empty.
        for (var i = 0; i < 64; i++) {
          if (p[i] != 0)
            return true;
        }
        return false;
      }
    }
    public override readonly Int32 GetHashCode() {
      unchecked { 
        // The seed is combined with a single hash of all 64 words. Changing any bit in any word
        // can change the result.
        var hash = 1433;
        fixed (@UInt64* p = Bits) {
          hash = hash * 31 + HashCodeUtils.GetArrayHashCode(p, 64);
        }
        return hash;
      }
    }
  }

  /// <summary>
  /// Uses the same word-and-shift scheme as the 4096 set, but with 8 ulong words (64 bytes) holding
  /// 512 flags.
  /// </summary>
  [StructLayout(LayoutKind.Explicit)]
  public unsafe struct BitSet512 {
    public const Int32 SIZE = 64;
    public const Int32 ALIGNMENT = 8;
    [FieldOffset(0)]
    public fixed UInt64 Bits[8];
    public const Int32 BitsSize = 512;
    public readonly Int32 Length {
      get {
        return BitsSize;
      }
    }
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public void Set(Int32 bit) {
      Assert.Check((bit >= 0) && (bit < BitsSize), "bit >= 0 && bit < 512");
      fixed (@UInt64* p = Bits) {
        // SIZE is 64 here, the same as the number of bits per ulong. For example, bit 300 maps to
        // word 300 / 64 = 4 and shift 300 % 64 = 44.
        var ptr = p + (bit / SIZE);
        *ptr |= ((UInt64)1) << (bit % SIZE);
      }
    }
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public void Clear(Int32 bit) {
      Assert.Check((bit >= 0) && (bit < BitsSize), "bit >= 0 && bit < 512");
      fixed (@UInt64* p = Bits) {
        var ptr = p + (bit / SIZE);
        *ptr &= ~(((UInt64)1) << (bit % SIZE));
      }
    }
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public void ClearAll() {
      fixed (@UInt64* p = Bits) {
        // SIZE (64) equals 8 words × 8 bytes, so the full buffer is passed.
        Native.Utils.Clear(p, SIZE);
      }
    }
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public readonly bool IsSet(Int32 bit) {
      fixed (@UInt64* p = Bits) {
        return (p[bit / SIZE] & (((UInt64)1) << (bit % SIZE))) != 0;
      }
    }
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public readonly Int32 GetSetCount() {
      fixed (@UInt64* p = Bits) {
        var result = 0;
        // Scans all 8 words. The result ranges from 0 to 512.
        for (var i = 0; i < 8; i++) {
          result += Maths.CountSetBits(p[i]);
        }
        return result;
      }
    }
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public readonly Boolean IsAnySet() {
      fixed (@UInt64* p = Bits) {
        for (var i = 0; i < 8; i++) {
          if (p[i] != 0)
            return true;
        }
        return false;
      }
    }
    public override readonly Int32 GetHashCode() {
      unchecked { 
        var hash = 17491;
        fixed (@UInt64* p = Bits) {
          hash = hash * 31 + HashCodeUtils.GetArrayHashCode(p, 8);
        }
        return hash;
      }
    }
  }

  /// <summary>
  /// Holds six flags in the low bits of one ulong. The struct is 8 bytes, while BitsSize is 6.
  /// </summary>
  [StructLayout(LayoutKind.Explicit)]
  public unsafe struct BitSet6 {
    public const Int32 SIZE = 8;
    public const Int32 ALIGNMENT = 8;
    [FieldOffset(0)]
    public fixed UInt64 Bits[1];
    public const Int32 BitsSize = 6;
    public readonly Int32 Length {
      get {
        return BitsSize;
      }
    }
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public void Set(Int32 bit) {
      Assert.Check((bit >= 0) && (bit < 6), "bit >= 0 && bit < 6");
      fixed (@UInt64* p = Bits) {
        // Because bit is below 6, bit / 64 is always 0 and the shift equals bit itself.
        var ptr = p + (bit / 64);
        *ptr |= ((UInt64)1) << (bit % 64);
      }
    }
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public void Clear(Int32 bit) {
      Assert.Check((bit >= 0) && (bit < 6), "bit >= 0 && bit < 6");
      fixed (@UInt64* p = Bits) {
        var ptr = p + (bit / 64);
        *ptr &= ~(((UInt64)1) << (bit % 64));
      }
    }
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public void ClearAll() {
      fixed (@UInt64* p = Bits) {
        // Passes 8, the byte length of the single word.
        Native.Utils.Clear(p, 8);
      }
    }
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public readonly bool IsSet(Int32 bit) {
      fixed (@UInt64* p = Bits) {
        return (p[bit / 64] & (((UInt64)1) << (bit % 64))) != 0;
      }
    }
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public readonly Int32 GetSetCount() {
      fixed (@UInt64* p = Bits) {
        var result = 0;
        // Masking with 63 keeps only bits 0..5. Worked example: a word holding 67 (binary 1000011)
        // masks to 3, so the count is 2.
        result += Maths.CountSetBits((*p) & 63);
        return result;
      }
    }
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public readonly Boolean IsAnySet() {
      fixed (@UInt64* p = Bits) {
        // Applies the same 63 mask, so only bits 0..5 decide the answer.
        if ((*p & 63) != 0)
          return true;
        return false;
      }
    }
    public override readonly Int32 GetHashCode() {
      unchecked { 
        var hash = 13669;
        fixed (@UInt64* p = Bits) {
          // Hashes the whole 64-bit word, not just the six masked bits.
          hash = hash * 31 + HashCodeUtils.GetArrayHashCode(p, 1);
        }
        return hash;
      }
    }
  }


  /// <summary>
  /// Lays out 48 bytes: Index at 0, bytes 4–7 unused, the Exposure buffer at 8–39 and Yaw at 40–47.
  /// </summary>
  [StructLayout(LayoutKind.Explicit)]
  public unsafe struct HeistCamera : Quantum.IComponent {
    /// <summary>
    /// SIZE must equal the end of the last field (40 + 8 = 48). Moving a field offset without
    /// updating it breaks that match.
    /// </summary>
    public const Int32 SIZE = 48;
    public const Int32 ALIGNMENT = 8;
    [FieldOffset(0)]
    public Int32 Index;
    /// <summary>
    /// Tells the frame printer to show the 32 raw bytes as four FP values.
    /// </summary>
    [FramePrinter.FixedArrayAttribute(typeof(FP), 4)]
    [FieldOffset(8)]
    private fixed Byte _Exposure_[32];
    [FieldOffset(40)]
    public FP Yaw;
    public readonly FixedArray<FP> Exposure {
      get {
        fixed (Byte* p = _Exposure_) {
          // Wraps the byte buffer as 4 elements with an 8-byte stride. 4 × 8 = 32 matches the
          // buffer length.
          return new FixedArray<FP>(p, 8, 4);
        }
      }
    }
    public override readonly Int32 GetHashCode() {
      unchecked { 
        var hash = 8219;
        hash = hash * 31 + Index.GetHashCode();
        hash = hash * 31 + Yaw.GetHashCode();
        var Exposure_ = Exposure;
        // The property value is first copied into a local, because GetArrayHashCode takes it by
        // ref and a property result cannot be passed that way.
        hash = hash * 31 + HashCodeUtils.GetArrayHashCode(ref Exposure_);
        return hash;
      }
    }
  }

  /// <summary>
  /// Places the Int32 at 0 and the FP at 8, leaving bytes 4–7 as padding to keep the FP 8-byte
  /// aligned, for 16 bytes total.
  /// </summary>
  [StructLayout(LayoutKind.Explicit)]
  public struct HeistContent : Quantum.IComponent {
    public const Int32 SIZE = 16;
    public const Int32 ALIGNMENT = 8;
    [FieldOffset(0)]
    public Int32 DefinitionId;
    [FieldOffset(8)]
    public FP Health;
    public override readonly Int32 GetHashCode() {
      unchecked { 
        var hash = 5303;
        hash = hash * 31 + DefinitionId.GetHashCode();
        hash = hash * 31 + Health.GetHashCode();
        return hash;
      }
    }
  }

  /// <summary>
  /// The offsets do not follow declaration order. Index is at 0, Blocked at 4, Locked at 8, and the
  /// four FP fields sit at 16, 24, 32 and 40, ending at SIZE 48.
  /// </summary>
  [StructLayout(LayoutKind.Explicit)]
  public struct HeistDoor : Quantum.IComponent {
    public const Int32 SIZE = 48;
    public const Int32 ALIGNMENT = 8;
    [FieldOffset(0)]
    public Int32 Index;
    [FieldOffset(16)]
    public FP Angle;
    [FieldOffset(40)]
    public FP Target;
    [FieldOffset(24)]
    public FP AngularVelocity;
    [FieldOffset(32)]
    public FP Hold;
    [FieldOffset(4)]
    public QBoolean Blocked;
    [FieldOffset(8)]
    public QBoolean Locked;
    public override readonly Int32 GetHashCode() {
      unchecked { 
        var hash = 3797;
        hash = hash * 31 + Index.GetHashCode();
        hash = hash * 31 + Angle.GetHashCode();
        hash = hash * 31 + Target.GetHashCode();
        hash = hash * 31 + AngularVelocity.GetHashCode();
        hash = hash * 31 + Hold.GetHashCode();
        // Locked is mixed in before Blocked, the reverse of their declaration order. Because each
        // step multiplies by 31, swapping these two lines changes the resulting hash.
        hash = hash * 31 + Locked.GetHashCode();
        hash = hash * 31 + Blocked.GetHashCode();
        return hash;
      }
    }
  }

  /// <summary>
  /// Places Index at 0 and the Carrier reference at 8, for 16 bytes.
  /// </summary>
  [StructLayout(LayoutKind.Explicit)]
  public struct HeistLoot : Quantum.IComponent {
    public const Int32 SIZE = 16;
    public const Int32 ALIGNMENT = 8;
    [FieldOffset(0)]
    public Int32 Index;
    [FieldOffset(8)]
    public EntityRef Carrier;
    public override readonly Int32 GetHashCode() {
      unchecked { 
        var hash = 11197;
        hash = hash * 31 + Index.GetHashCode();
        hash = hash * 31 + Carrier.GetHashCode();
        return hash;
      }
    }
  }

  /// <summary>
  /// Fields are grouped by width rather than by declaration order. The thirteen 4-byte ints and
  /// QBooleans fill 0–51 and bytes 52–55 are unused. Five EntityRefs fill 56–95, FP scalars fill
  /// 96–351, seven FPVector3 values take 24-byte slots from 352 to 519, and the quaternion takes
  /// 520–551, matching SIZE 552.
  /// </summary>
  [StructLayout(LayoutKind.Explicit)]
  public struct HeistRaccoon : Quantum.IComponent {
    public const Int32 SIZE = 552;
    public const Int32 ALIGNMENT = 8;
    [FieldOffset(20)]
    public PlayerRef Player;
    [FieldOffset(56)]
    public EntityRef CarriedItem;
    [FieldOffset(64)]
    public EntityRef Focus;
    [FieldOffset(80)]
    public EntityRef Vehicle;
    [FieldOffset(72)]
    public EntityRef SupportVehicle;
    [FieldOffset(448)]
    public FPVector3 SupportPosition;
    [FieldOffset(520)]
    public FPQuaternion SupportRotation;
    [FieldOffset(496)]
    public FPVector3 Velocity;
    [FieldOffset(400)]
    public FPVector3 Direction;
    [FieldOffset(472)]
    public FPVector3 SurfaceVelocity;
    [FieldOffset(336)]
    public FP VerticalSpeed;
    [FieldOffset(96)]
    public FP AngularVelocity;
    [FieldOffset(328)]
    public FP TurnRate;
    [FieldOffset(320)]
    public FP TurnIntent;
    [FieldOffset(144)]
    public FP Braking;
    [FieldOffset(12)]
    public Int32 Motion;
    [FieldOffset(16)]
    public Int32 MotionVariant;
    [FieldOffset(264)]
    public FP MotionTime;
    [FieldOffset(240)]
    public FP MotionDuration;
    [FieldOffset(248)]
    public FP MotionSpeed;
    [FieldOffset(272)]
    public FP MotionYaw;
    [FieldOffset(256)]
    public FP MotionStartYaw;
    [FieldOffset(160)]
    public FP GaitPhase;
    [FieldOffset(224)]
    public FP LastGrounded;
    [FieldOffset(192)]
    public FP JumpRequested;
    [FieldOffset(232)]
    public FP LastJump;
    [FieldOffset(288)]
    public FP Preparation;
    [FieldOffset(296)]
    public FP PreparationDuration;
    [FieldOffset(184)]
    public FP JumpHeight;
    [FieldOffset(176)]
    public FP JumpBoost;
    [FieldOffset(304)]
    public FP Recovery;
    [FieldOffset(88)]
    public FP AirSpeed;
    [FieldOffset(216)]
    public FP LandingSpeed;
    [FieldOffset(208)]
    public FP LandingApproach;
    [FieldOffset(200)]
    public FP JumpTravel;
    [FieldOffset(152)]
    public FP Crouch;
    [FieldOffset(280)]
    public FP Narrowness;
    [FieldOffset(344)]
    public FP WallBias;
    [FieldOffset(312)]
    public FP StepHeight;
    [FieldOffset(136)]
    public FP BodyOffset;
    [FieldOffset(424)]
    public FPVector3 SupportNormal;
    [FieldOffset(168)]
    public FP Height;
    [FieldOffset(48)]
    public QBoolean Sneaking;
    [FieldOffset(36)]
    public QBoolean Moving;
    [FieldOffset(40)]
    public QBoolean Pivoting;
    [FieldOffset(44)]
    public QBoolean Preparing;
    [FieldOffset(28)]
    public QBoolean Caught;
    [FieldOffset(4)]
    public Int32 JumpSequence;
    [FieldOffset(0)]
    public Int32 AnticipationSequence;
    [FieldOffset(8)]
    public Int32 LandingSequence;
    [FieldOffset(32)]
    public QBoolean HasPlan;
    [FieldOffset(24)]
    public QBoolean Assisting;
    [FieldOffset(376)]
    public FPVector3 AssistStart;
    [FieldOffset(352)]
    public FPVector3 AssistEnd;
    [FieldOffset(120)]
    public FP AssistLift;
    [FieldOffset(112)]
    public FP AssistDuration;
    [FieldOffset(128)]
    public FP AssistTime;
    [FieldOffset(104)]
    public FP AssistBlocked;
    /// <summary>
    /// Mixes each of the 58 fields in the order they are declared, not in offset order. Reordering
    /// these lines, or adding a field without a line here, changes the hash.
    /// </summary>
    public override readonly Int32 GetHashCode() {
      unchecked { 
        var hash = 16573;
        hash = hash * 31 + Player.GetHashCode();
        hash = hash * 31 + CarriedItem.GetHashCode();
        hash = hash * 31 + Focus.GetHashCode();
        hash = hash * 31 + Vehicle.GetHashCode();
        hash = hash * 31 + SupportVehicle.GetHashCode();
        hash = hash * 31 + SupportPosition.GetHashCode();
        hash = hash * 31 + SupportRotation.GetHashCode();
        hash = hash * 31 + Velocity.GetHashCode();
        hash = hash * 31 + Direction.GetHashCode();
        hash = hash * 31 + SurfaceVelocity.GetHashCode();
        hash = hash * 31 + VerticalSpeed.GetHashCode();
        hash = hash * 31 + AngularVelocity.GetHashCode();
        hash = hash * 31 + TurnRate.GetHashCode();
        hash = hash * 31 + TurnIntent.GetHashCode();
        hash = hash * 31 + Braking.GetHashCode();
        hash = hash * 31 + Motion.GetHashCode();
        hash = hash * 31 + MotionVariant.GetHashCode();
        hash = hash * 31 + MotionTime.GetHashCode();
        hash = hash * 31 + MotionDuration.GetHashCode();
        hash = hash * 31 + MotionSpeed.GetHashCode();
        hash = hash * 31 + MotionYaw.GetHashCode();
        hash = hash * 31 + MotionStartYaw.GetHashCode();
        hash = hash * 31 + GaitPhase.GetHashCode();
        hash = hash * 31 + LastGrounded.GetHashCode();
        hash = hash * 31 + JumpRequested.GetHashCode();
        hash = hash * 31 + LastJump.GetHashCode();
        hash = hash * 31 + Preparation.GetHashCode();
        hash = hash * 31 + PreparationDuration.GetHashCode();
        hash = hash * 31 + JumpHeight.GetHashCode();
        hash = hash * 31 + JumpBoost.GetHashCode();
        hash = hash * 31 + Recovery.GetHashCode();
        hash = hash * 31 + AirSpeed.GetHashCode();
        hash = hash * 31 + LandingSpeed.GetHashCode();
        hash = hash * 31 + LandingApproach.GetHashCode();
        hash = hash * 31 + JumpTravel.GetHashCode();
        hash = hash * 31 + Crouch.GetHashCode();
        hash = hash * 31 + Narrowness.GetHashCode();
        hash = hash * 31 + WallBias.GetHashCode();
        hash = hash * 31 + StepHeight.GetHashCode();
        hash = hash * 31 + BodyOffset.GetHashCode();
        hash = hash * 31 + SupportNormal.GetHashCode();
        hash = hash * 31 + Height.GetHashCode();
        hash = hash * 31 + Sneaking.GetHashCode();
        hash = hash * 31 + Moving.GetHashCode();
        hash = hash * 31 + Pivoting.GetHashCode();
        hash = hash * 31 + Preparing.GetHashCode();
        hash = hash * 31 + Caught.GetHashCode();
        hash = hash * 31 + JumpSequence.GetHashCode();
        hash = hash * 31 + AnticipationSequence.GetHashCode();
        hash = hash * 31 + LandingSequence.GetHashCode();
        hash = hash * 31 + HasPlan.GetHashCode();
        hash = hash * 31 + Assisting.GetHashCode();
        hash = hash * 31 + AssistStart.GetHashCode();
        hash = hash * 31 + AssistEnd.GetHashCode();
        hash = hash * 31 + AssistLift.GetHashCode();
        hash = hash * 31 + AssistDuration.GetHashCode();
        hash = hash * 31 + AssistTime.GetHashCode();
        hash = hash * 31 + AssistBlocked.GetHashCode();
        return hash;
      }
    }
  }

  /// <summary>
  /// Fills 272 bytes. Six ints occupy 0–23 and the two QBooleans 24–31. Config is at 32, Driver at
  /// 40, and FP scalars run from 48 to 95. Suspension spans 96–143, Throttle and TransferElapsed
  /// sit at 144 and 152, WheelRotation spans 160–207, WindowOpenAmount is at 208, TransferPoint
  /// spans 216–239 and TransferRotation spans 240–271.
  /// </summary>
  [StructLayout(LayoutKind.Explicit)]
  public unsafe struct HeistVehicle : Quantum.IComponent {
    public const Int32 SIZE = 272;
    public const Int32 ALIGNMENT = 8;
    /// <summary>
    /// Reserves 48 raw bytes that the frame printer shows as six FP values.
    /// </summary>
    [FramePrinter.FixedArrayAttribute(typeof(FP), 6)]
    [FieldOffset(160)]
    private fixed Byte _WheelRotation_[48];
    [FieldOffset(240)]
    public FPQuaternion TransferRotation;
    [FramePrinter.FixedArrayAttribute(typeof(FP), 6)]
    [FieldOffset(96)]
    private fixed Byte _Suspension_[48];
    [FieldOffset(32)]
    public AssetRef<Quantum.HeistVehicleConfig> Config;
    [FieldOffset(40)]
    public EntityRef Driver;
    [FieldOffset(24)]
    public QBoolean Handbraking;
    [FieldOffset(28)]
    public QBoolean WindowsOpen;
    [FieldOffset(12)]
    public Int32 SpawnIndex;
    [FieldOffset(16)]
    public Int32 TransferPhase;
    [FieldOffset(20)]
    public Int32 TransferSequence;
    [FieldOffset(0)]
    public Int32 DoorSide;
    [FieldOffset(4)]
    public Int32 GroundedWheels;
    [FieldOffset(8)]
    public Int32 HeldDoorMask;
    [FieldOffset(56)]
    public FP EntranceDoorAmount;
    [FieldOffset(64)]
    public FP EntranceRampAmount;
    [FieldOffset(88)]
    public FP Steering;
    [FieldOffset(144)]
    public FP Throttle;
    [FieldOffset(48)]
    public FP Brake;
    [FieldOffset(80)]
    public FP Speed;
    [FieldOffset(72)]
    public FP Slip;
    [FieldOffset(208)]
    public FP WindowOpenAmount;
    [FieldOffset(152)]
    public FP TransferElapsed;
    [FieldOffset(216)]
    public FPVector3 TransferPoint;
    /// <summary>
    /// Both array properties wrap their buffers as 6 elements with an 8-byte stride, and 6 × 8
    /// covers the full 48 bytes.
    /// </summary>
    public readonly FixedArray<FP> WheelRotation {
      get {
        fixed (Byte* p = _WheelRotation_) {
          return new FixedArray<FP>(p, 8, 6);
        }
      }
    }
    public readonly FixedArray<FP> Suspension {
      get {
        fixed (Byte* p = _Suspension_) {
          return new FixedArray<FP>(p, 8, 6);
        }
      }
    }
    public override readonly Int32 GetHashCode() {
      unchecked { 
        var hash = 1759;
        hash = hash * 31 + Config.GetHashCode();
        hash = hash * 31 + Driver.GetHashCode();
        hash = hash * 31 + SpawnIndex.GetHashCode();
        hash = hash * 31 + Steering.GetHashCode();
        hash = hash * 31 + Throttle.GetHashCode();
        hash = hash * 31 + Brake.GetHashCode();
        hash = hash * 31 + Speed.GetHashCode();
        hash = hash * 31 + Slip.GetHashCode();
        // The array views are copied into locals so they can be passed by ref. WheelRotation is
        // mixed between Slip and Handbraking, and Suspension last.
        var WheelRotation = this.WheelRotation;
        hash = hash * 31 + HashCodeUtils.GetArrayHashCode(ref WheelRotation);
        hash = hash * 31 + Handbraking.GetHashCode();
        hash = hash * 31 + WindowsOpen.GetHashCode();
        hash = hash * 31 + WindowOpenAmount.GetHashCode();
        hash = hash * 31 + TransferPhase.GetHashCode();
        hash = hash * 31 + TransferSequence.GetHashCode();
        hash = hash * 31 + TransferElapsed.GetHashCode();
        hash = hash * 31 + TransferPoint.GetHashCode();
        hash = hash * 31 + TransferRotation.GetHashCode();
        hash = hash * 31 + DoorSide.GetHashCode();
        hash = hash * 31 + HeldDoorMask.GetHashCode();
        hash = hash * 31 + EntranceDoorAmount.GetHashCode();
        hash = hash * 31 + EntranceRampAmount.GetHashCode();
        hash = hash * 31 + GroundedWheels.GetHashCode();
        var Suspension = this.Suspension;
        hash = hash * 31 + HashCodeUtils.GetArrayHashCode(ref Suspension);
        return hash;
      }
    }
  }

  /// <summary>
  /// Places Feedback at 0, Index at 4 and Selection at 8. Bytes 12–15 are padding, so the Spawned
  /// reference starts 8-aligned at 16, followed by the Cooldown FP at 24.
  /// </summary>
  [StructLayout(LayoutKind.Explicit)]
  public struct HeistVehicleStationState : Quantum.IComponent {
    public const Int32 SIZE = 32;
    public const Int32 ALIGNMENT = 8;
    [FieldOffset(0)]
    public Int32 Feedback;
    [FieldOffset(4)]
    public Int32 Index;
    [FieldOffset(8)]
    public Int32 Selection;
    [FieldOffset(16)]
    public EntityRef Spawned;
    [FieldOffset(24)]
    public FP Cooldown;
    /// <summary>
    /// Mixes Index, Selection and Spawned before Feedback, an order that differs from both
    /// declaration and offsets. Keep this order if the hash values must stay unchanged.
    /// </summary>
    public override readonly Int32 GetHashCode() {
      unchecked { 
        var hash = 21481;
        hash = hash * 31 + Index.GetHashCode();
        hash = hash * 31 + Selection.GetHashCode();
        hash = hash * 31 + Spawned.GetHashCode();
        hash = hash * 31 + Feedback.GetHashCode();
        hash = hash * 31 + Cooldown.GetHashCode();
        return hash;
      }
    }
  }

  /// <summary>
  /// Holds a single 8-byte asset reference at offset 0.
  /// </summary>
  [StructLayout(LayoutKind.Explicit)]
  public struct KCCProcessorLink : Quantum.IComponent {
    public const Int32 SIZE = 8;
    public const Int32 ALIGNMENT = 8;
    [FieldOffset(0)]
    public AssetRef<Quantum.KCCProcessor> Processor;
    public override readonly Int32 GetHashCode() {
      unchecked { 
        var hash = 13411;
        hash = hash * 31 + Processor.GetHashCode();
        return hash;
      }
    }
  }
}
