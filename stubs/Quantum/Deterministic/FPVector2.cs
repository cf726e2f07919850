// Stand-in for the simulation engine's FPVector2 (two FP components, 16 bytes).
using System;
using System.Runtime.InteropServices;

namespace Photon.Deterministic
{
    [Serializable]
    [StructLayout(LayoutKind.Explicit)]
    public struct FPVector2 : IEquatable<FPVector2>
    {
        [FieldOffset(0)]
        public FP X;
        [FieldOffset(8)]
        public FP Y;

        public FPVector2(FP x, FP y)
        {
            X = x;
            Y = y;
        }

        // Summed in 128 bits and shifted once, so small components keep their precision.
        public readonly FP SqrMagnitude => FP.FromRaw((long)(((Int128)X.RawValue * X.RawValue + (Int128)Y.RawValue * Y.RawValue) >> FP.FractionBits));
        public readonly FP Magnitude => FP.FromRaw((long)FPMath.ISqrt((UInt128)((Int128)X.RawValue * X.RawValue) + (UInt128)((Int128)Y.RawValue * Y.RawValue)));

        // Lifts a ground-plane vector back into 3D with zero height.
        public readonly FPVector3 XOY => new FPVector3(X, FP._0, Y);

        public static FPVector2 operator +(FPVector2 a, FPVector2 b) => new FPVector2(a.X + b.X, a.Y + b.Y);
        public static FPVector2 operator -(FPVector2 a, FPVector2 b) => new FPVector2(a.X - b.X, a.Y - b.Y);
        public static FPVector2 operator -(FPVector2 a) => new FPVector2(-a.X, -a.Y);
        public static FPVector2 operator *(FPVector2 a, FP b) => new FPVector2(a.X * b, a.Y * b);
        public static FPVector2 operator *(FP a, FPVector2 b) => new FPVector2(a * b.X, a * b.Y);
        public static FPVector2 operator /(FPVector2 a, FP b) => new FPVector2(a.X / b, a.Y / b);

        public static bool operator ==(FPVector2 a, FPVector2 b) => a.X == b.X && a.Y == b.Y;
        public static bool operator !=(FPVector2 a, FPVector2 b) => !(a == b);

        public readonly bool Equals(FPVector2 other) => this == other;
        public override readonly bool Equals(object obj) => obj is FPVector2 other && Equals(other);

        // Hand-rolled so hashes stay identical across processes, unlike System.HashCode.
        public override readonly int GetHashCode()
        {
            unchecked
            {
                return X.GetHashCode() * 31 + Y.GetHashCode();
            }
        }

        public override readonly string ToString() => $"({X}, {Y})";
    }
}
