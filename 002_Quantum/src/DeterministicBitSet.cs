/*
 * Fixed-size bit sets of 128, 256 and 2048 bits, each stored inline as an array of 64-bit words at
 * offset 0. All three types use the same scheme: bit n lives in word n / 64 at position n % 64.
 * Set and Clear change a single word, while counting, the emptiness test and hashing scan the
 * words. The structs differ only in word count, in whether the scans are unrolled or looped, and
 * in the hash seed.
 */
namespace Quantum {
  using System;
  using System.Runtime.InteropServices;
  using Photon.Deterministic;

  [StructLayout(LayoutKind.Explicit)]
  public unsafe struct BitSet128 {
    /// <summary>
    /// SIZE is in bytes: 2 words of 8 bytes give 16, so BitsSize is 128 and Bits holds SIZE /
    /// sizeof(UInt64) = 2 words.
    /// </summary>
    public const int SIZE = 2 * sizeof(ulong);
    public const int ALIGNMENT = sizeof(ulong);
    public const int BitsSize = SIZE * 8;

    /// <summary>
    /// The array is the only field and starts at offset 0, so the struct's bytes are the SIZE bytes
    /// of bits.
    /// </summary>
    [FieldOffset(0)]
    public fixed UInt64 Bits[SIZE / sizeof(UInt64)];

    public readonly Int32 Length => BitsSize;

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
    public void Set(Int32 bit) {
      // Assert.Check guards the range 0..BitsSize-1 before indexing, because a fixed buffer is not
      // bounds-checked.
      Assert.Check(bit >= 0 && bit < BitsSize, "bit >= 0 && bit < " + BitsSize);
      // % binds tighter than <<, so this is 1UL << (bit % 64); for bit 70 it ORs 1 << 6 into
      // Bits[1].
      Bits[bit / 64] |= (1UL << bit % 64);
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
    public void Clear(Int32 bit) {
      Assert.Check(bit >= 0 && bit < BitsSize, "bit >= 0 && bit < " + BitsSize);
      // ANDing with the inverted mask leaves the other 63 bits of the word unchanged.
      Bits[bit / 64] &= ~(1UL << bit % 64);
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
    public void ClearAll() {
      fixed (UInt64* p = Bits) {
        // SIZE is passed here as a byte count, 16, not as the number of words.
        Native.Utils.Clear(p, SIZE);
      }
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
    public readonly Boolean IsSet(Int32 bit) {
      // There is no Assert.Check here, so the caller must keep bit within 0..BitsSize-1; the
      // result is true when the masked word is non-zero.
      return (Bits[bit / 64] & (1UL << bit % 64)) != 0UL;
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
    public readonly Int32 GetSetCount() {
      int count = 0;
      // Sums the popcount of each word, so an empty set gives 0 and a full one gives 128.
      count += Maths.CountSetBits(Bits[0]);
      count += Maths.CountSetBits(Bits[1]);
      return count;
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
    public readonly Boolean IsAnySet() {
      // Returns at the first non-zero word; only an all-zero set reaches false.
      if (Bits[0] != 0UL)
        return true;
      if (Bits[1] != 0UL)
        return true;


      return false;
    }

    public override readonly int GetHashCode() {
      // unchecked lets the multiply-and-add wrap on overflow instead of throwing in a checked
      // context.
      unchecked {
        var hashCode = 4463;

        fixed (UInt64* b = Bits) {
          // The seed 4463 is multiplied by 31 and added to a hash over both words, so two sets
          // with equal bits get equal hashes.
          hashCode = (hashCode * 31) + HashCodeUtils.GetArrayHashCode(b, SIZE / sizeof(UInt64));
        }

        return hashCode;
      }
    }
  }

  [StructLayout(LayoutKind.Explicit)]
  public unsafe struct BitSet256 {
    /// <summary>
    /// With 4 words the set has 32 bytes and 256 bits; bit 200 goes to Bits[3] at position 8.
    /// </summary>
    public const int SIZE = 4 * sizeof(ulong);
    public const int ALIGNMENT = sizeof(ulong);
    public const int BitsSize = SIZE * 8;

    [FieldOffset(0)]
    public fixed UInt64 Bits[SIZE / sizeof(UInt64)];

    public readonly Int32 Length => BitsSize;

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
    public void Set(Int32 bit) {
      Assert.Check(bit >= 0 && bit < BitsSize, "bit >= 0 && bit < " + BitsSize);
      Bits[bit / 64] |= (1UL << bit % 64);
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
    public void Clear(Int32 bit) {
      Assert.Check(bit >= 0 && bit < BitsSize, "bit >= 0 && bit < " + BitsSize);
      Bits[bit / 64] &= ~(1UL << bit % 64);
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
    public void ClearAll() {
      fixed (UInt64* p = Bits) {
        Native.Utils.Clear(p, SIZE);
      }
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
    public readonly Boolean IsSet(Int32 bit) {
      return (Bits[bit / 64] & (1UL << bit % 64)) != 0UL;
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
    public readonly Int32 GetSetCount() {
      int count = 0;
      // Unrolled over the four words, in the same way as the two-word version.
      count += Maths.CountSetBits(Bits[0]);
      count += Maths.CountSetBits(Bits[1]);
      count += Maths.CountSetBits(Bits[2]);
      count += Maths.CountSetBits(Bits[3]);

      return count;
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
    public readonly Boolean IsAnySet() {
      if (Bits[0] != 0UL)
        return true;
      if (Bits[1] != 0UL)
        return true;
      if (Bits[2] != 0UL)
        return true;
      if (Bits[3] != 0UL)
        return true;

      return false;
    }

    public override readonly int GetHashCode() {
      unchecked {
        // This type has its own seed, 14057, but combines it the same way as BitSet128.
        var hashCode = 14057;

        fixed (UInt64* b = Bits) {
          hashCode = (hashCode * 31) + HashCodeUtils.GetArrayHashCode(b, SIZE / sizeof(UInt64));
        }

        return hashCode;
      }
    }
  }

  [StructLayout(LayoutKind.Explicit)]
  public unsafe struct BitSet2048 {
    /// <summary>
    /// With 32 words the set has 256 bytes and 2048 bits; bit 1000 lands in Bits[15] at position
    /// 40.
    /// </summary>
    public const int SIZE = 32 * sizeof(ulong);
    public const int ALIGNMENT = sizeof(ulong);
    public const int BitsSize = SIZE * 8;

    [FieldOffset(0)]
    public fixed UInt64 Bits[SIZE / sizeof(UInt64)];

    public readonly Int32 Length => BitsSize;

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
    public void Set(Int32 bit) {
      Assert.Check(bit >= 0 && bit < BitsSize, "bit >= 0 && bit < " + BitsSize);
      Bits[bit / 64] |= (1UL << bit % 64);
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
    public void Clear(Int32 bit) {
      Assert.Check(bit >= 0 && bit < BitsSize, "bit >= 0 && bit < " + BitsSize);
      Bits[bit / 64] &= ~(1UL << bit % 64);
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
    public void ClearAll() {
      fixed (UInt64* p = Bits) {
        // Passes 256, the byte count, not the 32 words.
        Native.Utils.Clear(p, SIZE);
      }
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
    public readonly Boolean IsSet(Int32 bit) {
      return (Bits[bit / 64] & (1UL << bit % 64)) != 0UL;
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
    public readonly Int32 GetSetCount() {
      int count = 0;
      // Loops over the 32 words instead of unrolling; the bound SIZE / sizeof(UInt64) is a
      // constant.
      for (int i = 0; i < SIZE / sizeof(UInt64); i++) {
        count += Maths.CountSetBits(Bits[i]);
      }

      return count;
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
    public readonly Boolean IsAnySet() {
      // An empty set is the worst case: all 32 words are read before false is returned.
      for (int i = 0; i < SIZE / sizeof(UInt64); i++) {
        if (Bits[i] != 0UL)
          return true;
      }

      return false;
    }

    public override readonly int GetHashCode() {
      unchecked {
        var hashCode = 3319;

        fixed (UInt64* b = Bits) {
          hashCode = (hashCode * 31) + HashCodeUtils.GetArrayHashCode(b, SIZE / sizeof(UInt64));
        }

        return hashCode;
      }
    }
  }
}
