// Stand-in for the KCC add-on: the character controller component, its per-tick data, settings asset and its queries.
namespace Quantum
{
    using Photon.Deterministic;
    using Quantum.Physics3D;

    public class KCCSettings : AssetObject
    {
        public FP Radius = Geo.Milli(250);
        public FP Height = Geo.Milli(620);
        /// <summary>Steepest ground, in degrees, the capsule still stands on.</summary>
        public FP MaxGroundAngle = 60;
        public AssetRef<KCCProcessor>[] Processors = System.Array.Empty<AssetRef<KCCProcessor>>();
    }

    /// <summary>
    /// The capsule stands on BasePosition/TargetPosition (its bottom), Height tall, upright.
    /// Each tick KCCSystem sets BasePosition = TargetPosition = Transform3D.Position, runs
    /// BeforeMove, moves from BasePosition by (TargetPosition − BasePosition) + (kinematic +
    /// dynamic velocity)·dt, and after the steps sets BasePosition to the reached position before
    /// AfterMove.
    /// </summary>
    public struct KCCData
    {
        public FPVector3 BasePosition;
        public FPVector3 TargetPosition;
        public FPVector3 KinematicVelocity;
        public FPVector3 DynamicVelocity;
        /// <summary>Velocity actually achieved by the last move.</summary>
        public FPVector3 RealVelocity;
        public FP RealSpeed;
        /// <summary>Facing in degrees about +Y; TransformRotation and TransformDirection follow it.</summary>
        public FP LookYaw;
        public FPQuaternion TransformRotation;
        public FPVector3 TransformDirection;
        public FP Radius;
        public FP Height;
        public bool IsGrounded;
        /// <summary>IsGrounded before the current move step.</summary>
        public bool WasGrounded;
        public bool IsSnappingToGround;
        public FPVector3 GroundNormal;
        public FPVector3 GroundPosition;
        internal bool Initialized;
        internal bool Inactive;

        public override int GetHashCode()
        {
            unchecked
            {
                var hash = BasePosition.GetHashCode();
                hash = hash * 31 + TargetPosition.GetHashCode();
                hash = hash * 31 + KinematicVelocity.GetHashCode();
                hash = hash * 31 + DynamicVelocity.GetHashCode();
                hash = hash * 31 + RealVelocity.GetHashCode();
                hash = hash * 31 + LookYaw.GetHashCode();
                hash = hash * 31 + Radius.GetHashCode();
                hash = hash * 31 + Height.GetHashCode();
                hash = hash * 31 + GroundNormal.GetHashCode();
                hash = hash * 31 + GroundPosition.GetHashCode();
                return hash * 31 + (IsGrounded ? 1 : 0) + (WasGrounded ? 2 : 0) + (IsSnappingToGround ? 4 : 0) + (Initialized ? 8 : 0) + (Inactive ? 16 : 0);
            }
        }
    }

    public unsafe struct KCC : IComponent
    {
        public AssetRef<KCCSettings> Settings;
        public KCCData Data;

        public void SetActive(bool active) => Data.Inactive = !active;

        public void SetKinematicVelocity(FPVector3 velocity) => Data.KinematicVelocity = velocity;

        public void SetDynamicVelocity(FPVector3 velocity) => Data.DynamicVelocity = velocity;

        public void SetLookRotation(FPQuaternion rotation)
        {
            var forward = Geo.Rot(rotation) * FPVector3.Forward;
            Data.LookYaw = FPMath.Atan2(forward.X, forward.Z) * FP.Rad2Deg;
            KCCSystem.SyncRotation(ref Data);
        }

        /// <summary>Moves the capsule and its entity's Transform3D at once, with no sweep.</summary>
        public void Teleport(Frame frame, FPVector3 position)
        {
            Data.BasePosition = Data.TargetPosition = position;
            Data.RealVelocity = FPVector3.Zero;
            Data.RealSpeed = 0;
            // The component does not know its entity, so it is found by address.
            var self = (KCC*)System.Runtime.CompilerServices.Unsafe.AsPointer(ref this);
            var all = frame.Filter<KCC, Transform3D>();
            while (all.NextUnsafe(out _, out var kcc, out var transform))
                if (kcc == self) transform->Position = position;
        }

        public void SphereCast(KCCContext context, KCCShapeCastInfo result, FPVector3 origin, FP radius, FPVector3 direction, FP distance, QueryOptions options) =>
            result.Fill(context, context.Frame.Physics3D.ShapeCastAll(origin, FPQuaternion.Identity, Shape3D.CreateSphere(radius), direction * distance, -1, options));

        public void RayCast(KCCContext context, KCCShapeCastInfo result, FPVector3 origin, FPVector3 direction, FP distance, QueryOptions options) =>
            result.Fill(context, context.Frame.Physics3D.RaycastAll(origin, direction, distance, -1, options));

        /// <summary>`position` is the bottom of an upright capsule `height` tall.</summary>
        public void CapsuleCast(KCCContext context, KCCShapeCastInfo result, FPVector3 position, FP radius, FP height, FPVector3 direction, FP distance, QueryOptions options) =>
            result.Fill(context, context.Frame.Physics3D.ShapeCastAll(KCCSystem.CapsuleCenter(position, radius, height), FPQuaternion.Identity,
                KCCSystem.CapsuleShape(radius, height), direction * distance, -1, options));

        public void CapsuleOverlap(KCCContext context, KCCOverlapInfo result, FPVector3 position, FP radius, FP height, QueryOptions options) =>
            result.Fill(context, context.Frame.Physics3D.OverlapShape(KCCSystem.CapsuleCenter(position, radius, height), FPQuaternion.Identity,
                KCCSystem.CapsuleShape(radius, height), -1, options));

        public override int GetHashCode()
        {
            unchecked { return Settings.GetHashCode() * 31 + Data.GetHashCode(); }
        }
    }

    public enum EKCCCollisionSource : byte { None, Collider, Processor }

    /// <summary>A collision record as authored in prototypes.</summary>
    public struct KCCCollision
    {
        public EKCCCollisionSource Source;
        public EntityRef Reference;
        public AssetRef Processor;
    }
}
