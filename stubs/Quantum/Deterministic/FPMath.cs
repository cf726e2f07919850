// Stand-in for the simulation engine's FPMath helpers (scalar math on FP).
using System;

namespace Photon.Deterministic
{
    public static class FPMath
    {
        public static FP Abs(FP value) => value.RawValue < 0 ? -value : value;
        public static FP Min(FP a, FP b) => a < b ? a : b;
        public static FP Max(FP a, FP b) => a > b ? a : b;
        public static FP Clamp(FP value, FP min, FP max) => value < min ? min : value > max ? max : value;
        public static FP Clamp01(FP value) => Clamp(value, FP._0, FP._1);

        // Clamped like Unity's Mathf.Lerp, so t outside [0, 1] never extrapolates.
        public static FP Lerp(FP from, FP to, FP t) => from + (to - from) * Clamp01(t);

        // Zero is its own sign so a zero speed produces no friction force.
        public static FP Sign(FP value) => value.RawValue > 0 ? FP._1 : value.RawValue < 0 ? -FP._1 : FP._0;

        public static int CeilToInt(FP value) => (int)((value.RawValue + FP.OneRaw - 1) >> FP.FractionBits);

        // Negative input returns zero instead of throwing inside the simulation.
        public static FP Sqrt(FP value)
        {
            if (value.RawValue <= 0)
            {
                return FP._0;
            }
            return FP.FromRaw((long)ISqrt((UInt128)value.RawValue << FP.FractionBits));
        }

        // Trig goes through double and rounds back to raw; deterministic on a single machine.
        public static FP Sin(FP radians) => FromDouble(Math.Sin(ToDouble(radians)));
        public static FP Cos(FP radians) => FromDouble(Math.Cos(ToDouble(radians)));
        public static FP Acos(FP value) => FromDouble(Math.Acos(Math.Clamp(ToDouble(value), -1.0, 1.0)));
        public static FP Atan2(FP y, FP x) => FromDouble(Math.Atan2(ToDouble(y), ToDouble(x)));

        internal static double ToDouble(FP value) => value.RawValue / (double)FP.OneRaw;
        internal static FP FromDouble(double value) => FP.FromRaw((long)Math.Round(value * FP.OneRaw));

        // Floor square root of a 128-bit integer; the double seed is refined by integer Newton steps.
        internal static ulong ISqrt(UInt128 n)
        {
            if (n == 0)
            {
                return 0;
            }
            UInt128 x = (UInt128)Math.Sqrt((double)n);
            if (x == 0)
            {
                x = 1;
            }
            // One step from any positive seed lands at or above the root; then it only descends.
            x = (x + n / x) >> 1;
            UInt128 y = (x + n / x) >> 1;
            while (y < x)
            {
                x = y;
                y = (x + n / x) >> 1;
            }
            return (ulong)x;
        }
    }
}
