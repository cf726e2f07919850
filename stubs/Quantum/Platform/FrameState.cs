// Stand-in for the simulation engine's fixed-size frame state structs stored in the generated globals.
namespace Quantum
{
    using System;
    using System.Runtime.InteropServices;
    using Photon.Deterministic;

    /// <summary>
    /// One bit per navmesh region, 512 regions in 64 bytes.
    /// </summary>
    [StructLayout(LayoutKind.Explicit, Size = SIZE)]
    public unsafe struct NavMeshRegionMask
    {
        public const int SIZE = 8 * sizeof(ulong);

        [FieldOffset(0)]
        public fixed ulong Bits[SIZE / sizeof(ulong)];

        public override readonly int GetHashCode()
        {
            unchecked
            {
                fixed (ulong* b = Bits)
                {
                    return 7919 * 31 + HashCodeUtils.GetArrayHashCode(b, SIZE / sizeof(ulong));
                }
            }
        }
    }

    /// <summary>
    /// Bookkeeping the frame keeps about itself, 48 bytes of words.
    /// </summary>
    [StructLayout(LayoutKind.Explicit, Size = SIZE)]
    public unsafe struct FrameMetaData
    {
        public const int SIZE = 6 * sizeof(ulong);

        [FieldOffset(0)]
        public fixed ulong Words[SIZE / sizeof(ulong)];

        public override readonly int GetHashCode()
        {
            unchecked
            {
                fixed (ulong* w = Words)
                {
                    return 2153 * 31 + HashCodeUtils.GetArrayHashCode(w, SIZE / sizeof(ulong));
                }
            }
        }
    }

    [StructLayout(LayoutKind.Explicit)]
    public unsafe struct BitSet1024
    {
        /// <summary>
        /// 16 * 8 = 128 bytes gives 1024 bits in 16 words.
        /// </summary>
        public const int SIZE = 16 * sizeof(ulong);
        public const int ALIGNMENT = sizeof(ulong);
        public const int BitsSize = SIZE * 8;

        [FieldOffset(0)]
        public fixed UInt64 Bits[SIZE / sizeof(UInt64)];

        public readonly Int32 Length => BitsSize;

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        public void Set(Int32 bit)
        {
            Assert.Check(bit >= 0 && bit < BitsSize, "bit >= 0 && bit < " + BitsSize);
            Bits[bit / 64] |= (1UL << bit % 64);
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        public void Clear(Int32 bit)
        {
            Assert.Check(bit >= 0 && bit < BitsSize, "bit >= 0 && bit < " + BitsSize);
            Bits[bit / 64] &= ~(1UL << bit % 64);
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        public void ClearAll()
        {
            fixed (UInt64* p = Bits)
            {
                Native.Utils.Clear(p, SIZE);
            }
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        public readonly Boolean IsSet(Int32 bit)
        {
            return (Bits[bit / 64] & (1UL << bit % 64)) != 0UL;
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        public readonly Int32 GetSetCount()
        {
            int count = 0;
            for (int i = 0; i < SIZE / sizeof(UInt64); i++)
            {
                count += Maths.CountSetBits(Bits[i]);
            }
            return count;
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        public readonly Boolean IsAnySet()
        {
            for (int i = 0; i < SIZE / sizeof(UInt64); i++)
            {
                if (Bits[i] != 0UL)
                    return true;
            }
            return false;
        }

        public override readonly int GetHashCode()
        {
            unchecked
            {
                var hashCode = 6151;

                fixed (UInt64* b = Bits)
                {
                    hashCode = (hashCode * 31) + HashCodeUtils.GetArrayHashCode(b, SIZE / sizeof(UInt64));
                }

                return hashCode;
            }
        }
    }
}

namespace Photon.Deterministic
{
    using System.Runtime.InteropServices;

    /// <summary>
    /// The random number state of a session: two 64-bit words of xorshift128+ state.
    /// </summary>
    [StructLayout(LayoutKind.Explicit, Size = 16)]
    public struct RNGSession
    {
        [FieldOffset(0)]
        public ulong State0;
        [FieldOffset(8)]
        public ulong State1;

        public override readonly int GetHashCode()
        {
            unchecked
            {
                return (State0.GetHashCode() * 31) + State1.GetHashCode();
            }
        }
    }
}
