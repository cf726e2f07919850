// Stand-in for the simulation engine's Physics3D module: collider and query shapes (box, sphere, capsule, compound of shapes).
namespace Quantum
{
    using System.Collections.Generic;
    using System.Runtime.CompilerServices;
    using System.Runtime.InteropServices;
    using Photon.Deterministic;

    internal enum Shape3DType : byte { None, Box, Sphere, Capsule, Compound }

    [System.Flags]
    public enum QueryOptions
    {
        HitStatics = 1,
        HitKinematics = 2,
        HitDynamics = 4,
        HitAll = HitStatics | HitKinematics | HitDynamics,
        ComputeDetailedInfo = 8,
    }

    /// <summary>
    /// Plain shape value. Center and Rotation place it in the space of whatever holds it (entity,
    /// query pose or compound); a capsule lies along local Y with Extent from its centre to each
    /// cap centre.
    /// </summary>
    public struct Shape3D
    {
        internal Shape3DType Type;
        internal FPVector3 Center;
        internal FPQuaternion Rotation;
        internal FPVector3 Extents;
        internal FP Radius;
        internal FP Extent;
        public int UserTag;
        public CompoundShape3D Compound;

        public static Shape3D CreateBox(FPVector3 extents, FPVector3 center = default, FPQuaternion rotation = default) =>
            new Shape3D { Type = Shape3DType.Box, Extents = extents, Center = center, Rotation = rotation };

        public static Shape3D CreateSphere(FP radius, FPVector3 center = default) =>
            new Shape3D { Type = Shape3DType.Sphere, Radius = radius, Center = center };

        public static Shape3D CreateCapsule(FP radius, FP extent, FPVector3 center = default, FPQuaternion rotation = default) =>
            new Shape3D { Type = Shape3DType.Capsule, Radius = radius, Extent = extent, Center = center, Rotation = rotation };

        /// <summary>An empty compound to add sub-shapes to; a collider created from it keeps them.</summary>
        public static Shape3D CreatePersistentCompound() => new Shape3D { Type = Shape3DType.Compound };

        public override int GetHashCode()
        {
            unchecked
            {
                var hash = (int)Type;
                hash = hash * 31 + Center.GetHashCode();
                hash = hash * 31 + Rotation.GetHashCode();
                hash = hash * 31 + Extents.GetHashCode();
                hash = hash * 31 + Radius.GetHashCode();
                hash = hash * 31 + Extent.GetHashCode();
                hash = hash * 31 + UserTag;
                return (hash * 31 + Compound.Key.GetHashCode()) * 31 + Compound.Count;
            }
        }
    }

    /// <summary>
    /// Sub-shapes of a compound. They sit in a process-wide table of immutable arrays keyed by a
    /// hash of their content, so the component holds only that key: frames stay plain copyable
    /// bytes and hash the same in every process. Edits are stored under a new key.
    /// </summary>
    public unsafe struct CompoundShape3D
    {
        internal long Key;
        internal int Count;

        static readonly Dictionary<long, Shape3D[]> Table = new Dictionary<long, Shape3D[]>();

        /// <summary>Sub-shapes handed out by GetShapes, written back by CommitEdits.</summary>
        struct Edit
        {
            public Frame Frame;
            public EntityRef Entity;
            public Shape3D* Shapes;
            public int Count;
        }

        [System.ThreadStatic] static List<Edit> _edits;

        internal Shape3D[] Shapes
        {
            get
            {
                if (Count == 0) return System.Array.Empty<Shape3D>();
                lock (Table) return Table[Key];
            }
        }

        public void AddShape(Frame frame, ref Shape3D shape)
        {
            var parts = new Shape3D[Count + 1];
            Shapes.CopyTo(parts, 0);
            parts[Count] = shape;
            Store(parts);
        }

        /// <summary>Drops the builder's reference; colliders made from it keep theirs.</summary>
        public void FreePersistent(Frame frame)
        {
            Key = 0;
            Count = 0;
        }

        /// <summary>
        /// Writable sub-shapes of a collider's compound (reach it through the component pointer).
        /// Edits are stored back into the collider when physics next reads the frame, and the
        /// memory stays valid until the next physics step.
        /// </summary>
        public void GetShapes(Frame frame, out Shape3D* shapes, out int count)
        {
            count = Count;
            var edits = _edits ??= new List<Edit>();
            var self = Unsafe.AsPointer(ref this);
            var owner = EntityRef.None;
            var colliders = frame.Filter<PhysicsCollider3D>();
            while (colliders.NextUnsafe(out var entity, out var collider))
                if (&collider->Shape.Compound == self) owner = entity;
            foreach (var edit in edits)
                if (edit.Frame == frame && owner.IsValid && edit.Entity == owner) { shapes = edit.Shapes; return; }
            // A copy that is not in a component gets a buffer too, but nothing is stored back.
            shapes = (Shape3D*)NativeMemory.Alloc((nuint)(System.Math.Max(1, count) * sizeof(Shape3D)));
            var parts = Shapes;
            for (var i = 0; i < count; i++) shapes[i] = parts[i];
            edits.Add(new Edit { Frame = frame, Entity = owner, Shapes = shapes, Count = count });
        }

        internal static void CommitEdits(Frame frame, bool release)
        {
            var edits = _edits;
            if (edits == null) return;
            for (var i = edits.Count - 1; i >= 0; i--)
            {
                var edit = edits[i];
                if (edit.Frame != frame) continue;
                if (edit.Entity.IsValid && frame.Unsafe.TryGetPointer<PhysicsCollider3D>(edit.Entity, out var collider) &&
                    collider->Shape.Compound.Count == edit.Count)
                    collider->Shape.Compound.Store(new System.Span<Shape3D>(edit.Shapes, edit.Count).ToArray());
                if (!release) continue;
                NativeMemory.Free(edit.Shapes);
                edits.RemoveAt(i);
            }
        }

        void Store(Shape3D[] parts)
        {
            ulong hash = 14695981039346656037UL;
            foreach (var part in parts) hash = (hash ^ (uint)part.GetHashCode()) * 1099511628211UL;
            var key = (long)hash;
            lock (Table)
            {
                // Equal content shares a key; a different array with the same hash moves on.
                while (Table.TryGetValue(key, out var existing) && !Same(existing, parts)) key++;
                Table[key] = parts;
            }
            Key = key;
            Count = parts.Length;
        }

        static bool Same(Shape3D[] a, Shape3D[] b)
        {
            if (a.Length != b.Length) return false;
            for (var i = 0; i < a.Length; i++)
                if (a[i].Type != b[i].Type || a[i].Center != b[i].Center || a[i].Rotation != b[i].Rotation || a[i].Extents != b[i].Extents ||
                    a[i].Radius != b[i].Radius || a[i].Extent != b[i].Extent || a[i].UserTag != b[i].UserTag) return false;
            return true;
        }
    }
}
