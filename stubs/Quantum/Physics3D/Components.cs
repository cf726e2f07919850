// Stand-in for the simulation engine's Physics3D module: transform, collider and body components, map static boxes, physics globals.
namespace Quantum
{
    using System.Runtime.InteropServices;
    using Photon.Deterministic;
    using Quantum.Physics3D;

    public struct Transform3D : IComponent
    {
        public FPVector3 Position;
        public FPQuaternion Rotation;

        public override int GetHashCode()
        {
            unchecked { return (17 * 31 + Position.GetHashCode()) * 31 + Rotation.GetHashCode(); }
        }
    }

    /// <summary>A collider placed at its entity's Transform3D. Disabled colliders are invisible to physics.</summary>
    public struct PhysicsCollider3D : IComponent
    {
        public Shape3D Shape;
        public int Layer;
        public bool Enabled;

        public static PhysicsCollider3D Create(Frame frame, Shape3D shape, int layer = 0)
        {
            // A compound's sub-shapes are immutable and shared by key, so freeing the builder
            // afterwards leaves the collider's intact.
            return new PhysicsCollider3D { Shape = shape, Layer = layer, Enabled = true };
        }

        public override int GetHashCode()
        {
            unchecked { return ((Shape.GetHashCode() * 31 + Layer) * 31) + (Enabled ? 1 : 0); }
        }
    }

    [System.Flags]
    public enum RotationFreezeFlags : byte { None = 0, FreezeX = 1, FreezeY = 2, FreezeZ = 4 }

    /// <summary>
    /// Rigid body moved by PhysicsSystem3D. Forces and torques gather until the next step; the
    /// inertia is kept per unit mass (inverse, in body space) so light bodies keep precision.
    /// </summary>
    public unsafe struct PhysicsBody3D : IComponent
    {
        public FPVector3 Velocity;
        public FPVector3 AngularVelocity;
        public FPVector3 Force;
        public FPVector3 Torque;
        /// <summary>Body-space offset of the centre of mass from the transform position.</summary>
        public FPVector3 CenterOfMass;
        public FP InertiaScale;
        public bool IsKinematic;
        public bool UseContinuousCollisionDetection;
        internal FP Mass;
        internal FP Drag;
        internal FP AngularDrag;
        internal FPVector3 InverseInertia;
        internal bool IgnoreGravity;
        internal bool Sleeping;
        internal int StillTicks;
        internal RotationFreezeFlags Freeze;

        public static PhysicsBody3D CreateDynamic(FP mass, FP drag, FP angularDrag, bool isKinematic = false,
            bool ignoreGravity = false, RotationFreezeFlags freeze = RotationFreezeFlags.None, FPVector3 centerOfMass = default) =>
            new PhysicsBody3D
            {
                Mass = mass > 0 ? mass : FP._1, Drag = drag, AngularDrag = angularDrag, IsKinematic = isKinematic,
                IgnoreGravity = ignoreGravity, Freeze = freeze, CenterOfMass = centerOfMass, InertiaScale = FP._1,
            };

        public void WakeUp()
        {
            Sleeping = false;
            StillTicks = 0;
        }

        public void AddForce(FPVector3 force)
        {
            Force += force;
            if (force != FPVector3.Zero) WakeUp();
        }

        public void AddTorque(FPVector3 torque)
        {
            Torque += torque;
            if (torque != FPVector3.Zero) WakeUp();
        }

        public void AddForceAtPosition(FPVector3 force, FPVector3 position, Transform3D* transform)
        {
            AddForce(force);
            AddTorque(FPVector3.Cross(position - WorldCenterOfMass(*transform), force));
        }

        public void AddLinearImpulseAtPosition(FPVector3 impulse, FPVector3 position, Transform3D transform)
        {
            var change = impulse / Mass;
            Velocity += change;
            AngularVelocity += InverseInertiaTimesMass(transform.Rotation, FPVector3.Cross(position - WorldCenterOfMass(transform), change));
            WakeUp();
        }

        public FPVector3 GetPointVelocity(FPVector3 point, Transform3D* transform) =>
            Velocity + FPVector3.Cross(AngularVelocity, point - WorldCenterOfMass(*transform));

        /// <summary>Derives the inertia from the entity's collider as a solid box of its size.</summary>
        public void ResetInertia(Frame frame, EntityRef entity)
        {
            var half = frame.TryGet<PhysicsCollider3D>(entity, out var collider) ? Geo.HalfSize(collider.Shape) : FPVector3.One / 2;
            var scale = InertiaScale > 0 ? InertiaScale : FP._1;
            var floor = Geo.Milli(1);
            FP xx = half.X * half.X, yy = half.Y * half.Y, zz = half.Z * half.Z;
            InverseInertia = new FPVector3(3 / (FPMath.Max(floor, yy + zz) * scale), 3 / (FPMath.Max(floor, xx + zz) * scale), 3 / (FPMath.Max(floor, xx + yy) * scale));
        }

        internal FPVector3 WorldCenterOfMass(in Transform3D transform) => transform.Position + Geo.Rot(transform.Rotation) * CenterOfMass;

        /// <summary>The inverse world inertia applied to `w`, times the mass (so per unit of velocity change).</summary>
        internal FPVector3 InverseInertiaTimesMass(FPQuaternion rotation, FPVector3 w)
        {
            rotation = Geo.Rot(rotation);
            // A body stepped before its inertia was derived behaves like a 1 m box.
            var inverse = InverseInertia == FPVector3.Zero ? new FPVector3(6, 6, 6) : InverseInertia;
            var local = FPQuaternion.Inverse(rotation) * w;
            return rotation * new FPVector3(local.X * inverse.X, local.Y * inverse.Y, local.Z * inverse.Z);
        }

        public override int GetHashCode()
        {
            unchecked
            {
                var hash = Velocity.GetHashCode();
                hash = hash * 31 + AngularVelocity.GetHashCode();
                hash = hash * 31 + Force.GetHashCode();
                hash = hash * 31 + Torque.GetHashCode();
                hash = hash * 31 + CenterOfMass.GetHashCode();
                hash = hash * 31 + InertiaScale.GetHashCode();
                hash = hash * 31 + Mass.GetHashCode();
                hash = hash * 31 + InverseInertia.GetHashCode();
                hash = hash * 31 + (IsKinematic ? 1 : 0) + (UseContinuousCollisionDetection ? 2 : 0) + (Sleeping ? 4 : 0);
                return hash * 31 + StillTicks;
            }
        }
    }

    /// <summary>A static box of the map; its index in Map.StaticColliders3D is its StaticColliderIndex.</summary>
    [System.Serializable]
    public class MapStaticCollider3D
    {
        public FPVector3 Position;
        public FPQuaternion Rotation = FPQuaternion.Identity;
        /// <summary>Half size.</summary>
        public FPVector3 Extents;
        public int Layer;

        // The placed box is cached and rebuilt only when the pose or size changes.
        [System.NonSerialized] Prim _placed;
        [System.NonSerialized] FPVector3 _placedPosition, _placedExtents;
        [System.NonSerialized] FPQuaternion _placedRotation;
        [System.NonSerialized] bool _isPlaced;

        internal ref readonly Prim Placed()
        {
            {
                if (!_isPlaced || _placedPosition != Position || _placedRotation != Rotation || _placedExtents != Extents)
                {
                    _placed = Geo.Box(Position, Rotation, Extents);
                    _placedPosition = Position;
                    _placedRotation = Rotation;
                    _placedExtents = Extents;
                    _isPlaced = true;
                }
            }
            return ref _placed;
        }
    }

    public partial class Map
    {
        public MapStaticCollider3D[] StaticColliders3D = System.Array.Empty<MapStaticCollider3D>();
    }

    /// <summary>Per-frame physics engine state kept in the globals: the number of steps taken.</summary>
    [StructLayout(LayoutKind.Explicit, Size = 16)]
    public struct PhysicsEngineState
    {
        [FieldOffset(0)] public long Steps;

        public override int GetHashCode() => Steps.GetHashCode();
    }

    [StructLayout(LayoutKind.Explicit, Size = 296)]
    public struct PhysicsSceneSettings
    {
        [FieldOffset(0)] public FPVector3 Gravity;

        public override int GetHashCode() => Gravity.GetHashCode();
    }

    public unsafe partial class Frame
    {
        public global::Quantum.Physics3D.PhysicsEngine3D Physics3D => new global::Quantum.Physics3D.PhysicsEngine3D(this);
    }
}
