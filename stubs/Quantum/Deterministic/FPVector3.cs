// Stand-in for the simulation engine's FPVector3 (three FP components, 24 bytes; Y up, +Z forward).
using System;
using System.Runtime.InteropServices;

namespace Photon.Deterministic
{
    [Serializable]
    [StructLayout(LayoutKind.Explicit)]
    public struct FPVector3 : IEquatable<FPVector3>
    {
        [FieldOffset(0)]
        public FP X;
        [FieldOffset(8)]
        public FP Y;
        [FieldOffset(16)]
        public FP Z;

        public FPVector3(FP x, FP y, FP z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        public static FPVector3 Zero => default;
        public static FPVector3 One => new FPVector3(FP._1, FP._1, FP._1);
        public static FPVector3 Up => new FPVector3(FP._0, FP._1, FP._0);
        public static FPVector3 Down => new FPVector3(FP._0, -FP._1, FP._0);
        public static FPVector3 Forward => new FPVector3(FP._0, FP._0, FP._1);
        public static FPVector3 Back => new FPVector3(FP._0, FP._0, -FP._1);
        public static FPVector3 Right => new FPVector3(FP._1, FP._0, FP._0);
        public static FPVector3 Left => new FPVector3(-FP._1, FP._0, FP._0);

        public readonly FP SqrMagnitude => Dot(this, this);
        // Root of the raw 128-bit sum, so the result needs no shift and loses no low bits.
        public readonly FP Magnitude => FP.FromRaw((long)FPMath.ISqrt((UInt128)((Int128)X.RawValue * X.RawValue) +
            (UInt128)((Int128)Y.RawValue * Y.RawValue) + (UInt128)((Int128)Z.RawValue * Z.RawValue)));

        // A zero vector stays zero rather than dividing by zero.
        public readonly FPVector3 Normalized
        {
            get
            {
                FP magnitude = Magnitude;
                return magnitude.RawValue == 0 ? Zero : new FPVector3(X / magnitude, Y / magnitude, Z / magnitude);
            }
        }

        // Ground-plane projection: X stays X, Z becomes the 2D Y.
        public readonly FPVector2 XZ => new FPVector2(X, Z);

        public static FP Dot(FPVector3 a, FPVector3 b)
        {
            Int128 sum = (Int128)a.X.RawValue * b.X.RawValue + (Int128)a.Y.RawValue * b.Y.RawValue + (Int128)a.Z.RawValue * b.Z.RawValue;
            return FP.FromRaw((long)(sum >> FP.FractionBits));
        }

        // Plain component formula; Cross(Up, Forward) is Right in this left-handed frame.
        public static FPVector3 Cross(FPVector3 a, FPVector3 b) => new FPVector3(
            a.Y * b.Z - a.Z * b.Y,
            a.Z * b.X - a.X * b.Z,
            a.X * b.Y - a.Y * b.X);

        // Clamped like Unity's Vector3.Lerp.
        public static FPVector3 Lerp(FPVector3 from, FPVector3 to, FP t) => from + (to - from) * FPMath.Clamp01(t);

        public static FPVector3 operator +(FPVector3 a, FPVector3 b) => new FPVector3(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
        public static FPVector3 operator -(FPVector3 a, FPVector3 b) => new FPVector3(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        public static FPVector3 operator -(FPVector3 a) => new FPVector3(-a.X, -a.Y, -a.Z);
        public static FPVector3 operator *(FPVector3 a, FP b) => new FPVector3(a.X * b, a.Y * b, a.Z * b);
        public static FPVector3 operator *(FP a, FPVector3 b) => new FPVector3(a * b.X, a * b.Y, a * b.Z);
        public static FPVector3 operator /(FPVector3 a, FP b) => new FPVector3(a.X / b, a.Y / b, a.Z / b);

        public static bool operator ==(FPVector3 a, FPVector3 b) => a.X == b.X && a.Y == b.Y && a.Z == b.Z;
        public static bool operator !=(FPVector3 a, FPVector3 b) => !(a == b);

        public readonly bool Equals(FPVector3 other) => this == other;
        public override readonly bool Equals(object obj) => obj is FPVector3 other && Equals(other);

        // Hand-rolled so hashes stay identical across processes, unlike System.HashCode.
        public override readonly int GetHashCode()
        {
            unchecked
            {
                int hash = X.GetHashCode();
                hash = hash * 31 + Y.GetHashCode();
                return hash * 31 + Z.GetHashCode();
            }
        }

        public override readonly string ToString() => $"({X}, {Y}, {Z})";
    }
}
