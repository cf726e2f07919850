// Stand-in for the presentation SDK's conversions between fixed-point simulation values and engine values.
namespace Quantum
{
    using Photon.Deterministic;
    using UnityEngine;

    /// <summary>
    /// Both sides share axes (Y up, +Z forward) and quaternion layout, so conversion is per
    /// component; to fixed point rounds to the nearest 1/65536.
    /// </summary>
    public static class QuantumUnityConversions
    {
        public static Vector3 ToUnityVector3(this FPVector3 value) =>
            new Vector3(value.X.AsFloat, value.Y.AsFloat, value.Z.AsFloat);

        public static FPVector3 ToFPVector3(this Vector3 value) =>
            new FPVector3(FP.FromFloat_UNSAFE(value.x), FP.FromFloat_UNSAFE(value.y), FP.FromFloat_UNSAFE(value.z));

        public static Quaternion ToUnityQuaternion(this FPQuaternion value) =>
            new Quaternion(value.X.AsFloat, value.Y.AsFloat, value.Z.AsFloat, value.W.AsFloat);
    }
}
