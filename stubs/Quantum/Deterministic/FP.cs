// Stand-in for the simulation engine's fixed-point FP type (raw long, 16 fraction bits).
using System;
using System.Globalization;
using System.Runtime.InteropServices;

namespace Photon.Deterministic
{
    [Serializable]
    [StructLayout(LayoutKind.Explicit)]
    public struct FP : IEquatable<FP>
    {
        internal const int FractionBits = 16;
        internal const long OneRaw = 1L << FractionBits;

        [FieldOffset(0)]
        public long RawValue;

        public static FP _0 => default;
        public static FP _1 => FromRaw(OneRaw);
        public static FP _2 => FromRaw(2 * OneRaw);
        public static FP _3 => FromRaw(3 * OneRaw);
        public static FP _40 => FromRaw(40 * OneRaw);
        public static FP _90 => FromRaw(90 * OneRaw);
        // Raw values are round(x * 65536), fixed here so no float enters the simulation.
        public static FP Pi => FromRaw(205887);
        public static FP Rad2Deg => FromRaw(3754936);
        public static FP Deg2Rad => FromRaw(1144);
        public static FP MaxValue => FromRaw(long.MaxValue);

        public readonly float AsFloat => RawValue / (float)OneRaw;
        // Arithmetic shift, so negative values floor rather than truncate toward zero.
        public readonly int AsInt => (int)(RawValue >> FractionBits);

        public static FP FromRaw(long raw)
        {
            FP result;
            result.RawValue = raw;
            return result;
        }

        // Unsafe because float rounding is not deterministic across platforms; view code only.
        public static FP FromFloat_UNSAFE(float value) => FromRaw((long)Math.Round((double)value * OneRaw));

        public static implicit operator FP(int value) => FromRaw((long)value << FractionBits);

        public static FP operator +(FP a, FP b) => FromRaw(a.RawValue + b.RawValue);
        public static FP operator -(FP a, FP b) => FromRaw(a.RawValue - b.RawValue);
        public static FP operator -(FP a) => FromRaw(-a.RawValue);
        // 128-bit intermediates keep products and shifted dividends from overflowing.
        public static FP operator *(FP a, FP b) => FromRaw((long)(((Int128)a.RawValue * b.RawValue) >> FractionBits));
        public static FP operator /(FP a, FP b) => FromRaw((long)(((Int128)a.RawValue << FractionBits) / b.RawValue));
        public static FP operator %(FP a, FP b) => FromRaw(a.RawValue % b.RawValue);

        public static bool operator ==(FP a, FP b) => a.RawValue == b.RawValue;
        public static bool operator !=(FP a, FP b) => a.RawValue != b.RawValue;
        public static bool operator <(FP a, FP b) => a.RawValue < b.RawValue;
        public static bool operator >(FP a, FP b) => a.RawValue > b.RawValue;
        public static bool operator <=(FP a, FP b) => a.RawValue <= b.RawValue;
        public static bool operator >=(FP a, FP b) => a.RawValue >= b.RawValue;

        public readonly bool Equals(FP other) => RawValue == other.RawValue;
        public override readonly bool Equals(object obj) => obj is FP other && Equals(other);
        public override readonly int GetHashCode() => RawValue.GetHashCode();
        public override readonly string ToString() => (RawValue / (double)OneRaw).ToString("0.#####", CultureInfo.InvariantCulture);
    }
}
