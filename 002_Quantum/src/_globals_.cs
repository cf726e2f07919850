/*
 * Holds frame-wide state: the map reference, timestep, navmesh regions, physics and RNG state, the
 * set of systems, connection tracking, and six Input records stored as raw bytes at fixed offsets.
 * The input property exposes that byte block as a FixedArray<Input>. GetHashCode folds every field
 * into one value, including each input slot. Serialization and pointer clearing or allocation are
 * forwarded to the CodeGen partial methods.
 */
namespace Quantum {
  using Photon.Deterministic;
  using Quantum.Core;
  using Quantum.Physics2D;
  using Quantum.Physics3D;
  using System;
  using System.Runtime.CompilerServices;
  using System.Runtime.InteropServices;
  using UnityEngine;
  using Byte = System.Byte;
  using Int16 = System.Int16;
  using Int32 = System.Int32;
  using Int64 = System.Int64;
  using SByte = System.SByte;
  [StructLayout(LayoutKind.Explicit)]
  public unsafe partial struct _globals_ {
    /// <summary>
    /// PlayerLastConnectionState, the last field, begins at 1664 and ends at 1672.
    /// </summary>
    public const Int32 SIZE = 1672;
    public const Int32 ALIGNMENT = 8;
    [FieldOffset(0)]
    public AssetRef<Map> Map;
    [FieldOffset(8)]
    public FP DeltaTime;
    [FieldOffset(16)]
    public NavMeshRegionMask NavMeshRegions;
    [FieldOffset(80)]
    public PhysicsEngineState PhysicsState2D;
    [FieldOffset(96)]
    public PhysicsEngineState PhysicsState3D;
    [FieldOffset(112)]
    public RNGSession RngSession;
    [FieldOffset(128)]
    public FrameMetaData FrameMetaData;
    [FieldOffset(176)]
    public BitSet1024 Systems;
    [FieldOffset(304)]
    public PhysicsSceneSettings PhysicsSettings;
    [FieldOffset(600)]
    public Int32 PlayerConnectedCount;
    [FramePrinter.FixedArray(typeof(Input), 6)]
    [FieldOffset(608)]
    private fixed Byte _input_[1056];
    public FixedArray<Input> input {
      get {
        // The stride 176 and count 6 must match Input.SIZE and the byte block above. Slot k starts
        // k × 176 bytes into _input_, so slot 2 starts at byte 352.
        fixed (byte* p = _input_) { return new FixedArray<Input>(p, 176, 6); }
      }
    }
    [FieldOffset(1664)]
    public BitSet6 PlayerLastConnectionState;
    public static unsafe void Serialize(void* ptr, FrameSerializer serializer) {
      SerializeCodeGen(ptr,serializer);
    }
    partial void ClearPointersCodeGen(FrameBase f, EntityRef entity);
    public void ClearPointers(FrameBase f, EntityRef entity) {
      ClearPointersCodeGen(f, entity);
    }
    partial void AllocatePointersCodeGen(FrameBase f, EntityRef entity);
    public void AllocatePointers(FrameBase f, EntityRef entity) {
      AllocatePointersCodeGen(f, entity);
    }
    public override int GetHashCode() {
      unchecked {
        int hash = 12473;
        hash = hash * 31 + Map.GetHashCode();
        hash = hash * 31 + DeltaTime.GetHashCode();
        hash = hash * 31 + NavMeshRegions.GetHashCode();
        hash = hash * 31 + PhysicsState2D.GetHashCode();
        hash = hash * 31 + PhysicsState3D.GetHashCode();
        hash = hash * 31 + RngSession.GetHashCode();
        hash = hash * 31 + FrameMetaData.GetHashCode();
        hash = hash * 31 + Systems.GetHashCode();
        hash = hash * 31 + PhysicsSettings.GetHashCode();
        hash = hash * 31 + PlayerConnectedCount.GetHashCode();
        // The inputs are hashed as an array through HashCodeUtils.GetArrayHashCode rather than as
        // a raw byte field, so each slot adds to the frame hash.
        hash = hash * 31 + HashCodeUtils.GetArrayHashCode(input);
        hash = hash * 31 + PlayerLastConnectionState.GetHashCode();
        return hash;
      }
    }
  }
}
