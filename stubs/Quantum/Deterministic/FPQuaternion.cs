// Stand-in for the simulation engine's FPQuaternion (X, Y, Z, W as FP, 32 bytes; Unity rotation conventions).
using System;
using System.Runtime.InteropServices;

namespace Photon.Deterministic
{
    [Serializable]
    [StructLayout(LayoutKind.Explicit)]
    public struct FPQuaternion : IEquatable<FPQuaternion>
    {
        [FieldOffset(0)]
        public FP X;
        [FieldOffset(8)]
        public FP Y;
        [FieldOffset(16)]
        public FP Z;
        [FieldOffset(24)]
        public FP W;

        public FPQuaternion(FP x, FP y, FP z, FP w)
        {
            X = x;
            Y = y;
            Z = z;
            W = w;
        }

        public static FPQuaternion Identity => new FPQuaternion(FP._0, FP._0, FP._0, FP._1);

        // Divides the conjugate by the squared norm; a zero quaternion stays zero.
        public static FPQuaternion Inverse(FPQuaternion q)
        {
            FP norm = Dot(q, q);
            if (norm.RawValue == 0)
            {
                return q;
            }
            return new FPQuaternion(-q.X / norm, -q.Y / norm, -q.Z / norm, q.W / norm);
        }

        // Degrees; composed like Unity: Z first, then X, then Y (q = qY * qX * qZ).
        public static FPQuaternion Euler(FP x, FP y, FP z) => Axis(FPVector3.Up, y) * Axis(FPVector3.Right, x) * Axis(FPVector3.Forward, z);

        public static FPQuaternion Euler(FPVector3 eulerAngles) => Euler(eulerAngles.X, eulerAngles.Y, eulerAngles.Z);

        // Clamped t and shortest path, like Unity's Quaternion.Slerp.
        public static FPQuaternion Slerp(FPQuaternion from, FPQuaternion to, FP t)
        {
            t = FPMath.Clamp01(t);
            FP cos = Dot(from, to);
            if (cos.RawValue < 0)
            {
                to = new FPQuaternion(-to.X, -to.Y, -to.Z, -to.W);
                cos = -cos;
            }
            FP fromWeight = FP._1 - t;
            FP toWeight = t;
            // Near-parallel inputs fall back to a normalised lerp, where acos loses all precision.
            if (cos < FP.FromRaw(FP.OneRaw - 32))
            {
                FP angle = FPMath.Acos(cos);
                FP sin = FPMath.Sin(angle);
                fromWeight = FPMath.Sin(fromWeight * angle) / sin;
                toWeight = FPMath.Sin(toWeight * angle) / sin;
            }
            return Normalize(new FPQuaternion(
                from.X * fromWeight + to.X * toWeight,
                from.Y * fromWeight + to.Y * toWeight,
                from.Z * fromWeight + to.Z * toWeight,
                from.W * fromWeight + to.W * toWeight));
        }

        // Hamilton product: applying the result rotates by b first, then by a.
        public static FPQuaternion operator *(FPQuaternion a, FPQuaternion b) => new FPQuaternion(
            Sum(a.W, b.X, a.X, b.W, a.Y, b.Z, -a.Z, b.Y),
            Sum(a.W, b.Y, -a.X, b.Z, a.Y, b.W, a.Z, b.X),
            Sum(a.W, b.Z, a.X, b.Y, -a.Y, b.X, a.Z, b.W),
            Sum(a.W, b.W, -a.X, b.X, -a.Y, b.Y, -a.Z, b.Z));

        // v' = v + w * t + q x t with t = 2 (q x v); a zero quaternion leaves v unchanged.
        public static FPVector3 operator *(FPQuaternion q, FPVector3 v)
        {
            FPVector3 axis = new FPVector3(q.X, q.Y, q.Z);
            FPVector3 t = FPVector3.Cross(axis, v) * FP._2;
            return v + t * q.W + FPVector3.Cross(axis, t);
        }

        public static bool operator ==(FPQuaternion a, FPQuaternion b) => a.X == b.X && a.Y == b.Y && a.Z == b.Z && a.W == b.W;
        public static bool operator !=(FPQuaternion a, FPQuaternion b) => !(a == b);

        public readonly bool Equals(FPQuaternion other) => this == other;
        public override readonly bool Equals(object obj) => obj is FPQuaternion other && Equals(other);

        // Hand-rolled so hashes stay identical across processes, unlike System.HashCode.
        public override readonly int GetHashCode()
        {
            unchecked
            {
                int hash = X.GetHashCode();
                hash = hash * 31 + Y.GetHashCode();
                hash = hash * 31 + Z.GetHashCode();
                return hash * 31 + W.GetHashCode();
            }
        }

        public override readonly string ToString() => $"({X}, {Y}, {Z}, {W})";

        static FPQuaternion Axis(FPVector3 axis, FP degrees)
        {
            // Half angle taken in double: the rounded FP.Deg2Rad is only good to about 1e-4.
            double half = FPMath.ToDouble(degrees) * (Math.PI / 360.0);
            FP sin = FPMath.FromDouble(Math.Sin(half));
            return new FPQuaternion(axis.X * sin, axis.Y * sin, axis.Z * sin, FPMath.FromDouble(Math.Cos(half)));
        }

        static FP Dot(FPQuaternion a, FPQuaternion b) => Sum(a.X, b.X, a.Y, b.Y, a.Z, b.Z, a.W, b.W);

        // Four products summed at full width and shifted once, to keep rounding to a single step.
        static FP Sum(FP a0, FP b0, FP a1, FP b1, FP a2, FP b2, FP a3, FP b3)
        {
            Int128 sum = (Int128)a0.RawValue * b0.RawValue + (Int128)a1.RawValue * b1.RawValue +
                (Int128)a2.RawValue * b2.RawValue + (Int128)a3.RawValue * b3.RawValue;
            return FP.FromRaw((long)(sum >> FP.FractionBits));
        }

        static FPQuaternion Normalize(FPQuaternion q)
        {
            FP length = FP.FromRaw((long)FPMath.ISqrt((UInt128)((Int128)q.X.RawValue * q.X.RawValue) + (UInt128)((Int128)q.Y.RawValue * q.Y.RawValue) +
                (UInt128)((Int128)q.Z.RawValue * q.Z.RawValue) + (UInt128)((Int128)q.W.RawValue * q.W.RawValue)));
            return length.RawValue == 0 ? Identity : new FPQuaternion(q.X / length, q.Y / length, q.Z / length, q.W / length);
        }
    }
}
