// Stand-in for the simulation engine's Physics3D module: ray, overlap and shape-cast queries over static boxes and entity colliders.
namespace Quantum.Physics3D
{
    using System.Collections.Generic;
    using Photon.Deterministic;

    public struct Hit3D
    {
        /// <summary>None for a static collider.</summary>
        public EntityRef Entity;
        public FPVector3 Point;
        /// <summary>Points from the hit collider toward the query.</summary>
        public FPVector3 Normal;
        /// <summary>Fraction of the cast distance (or translation) at the hit; 0 for overlaps and casts starting inside.</summary>
        public FP CastDistanceNormalized;
        public FP OverlapPenetration;
        public bool IsStatic;
        /// <summary>Index in Map.StaticColliders3D, or -1 for entity colliders.</summary>
        public int StaticColliderIndex;
    }

    /// <summary>Hits of one query; each query returns its own collection.</summary>
    public struct HitCollection3D
    {
        readonly Hit3D[] _hits;

        internal HitCollection3D(List<Hit3D> hits) => _hits = hits.ToArray();

        public int Count => _hits == null ? 0 : _hits.Length;

        public Hit3D this[int index] => _hits[index];
    }

    /// <summary>A collider piece found by a query: a static box, or one shape (or compound part) of an entity.</summary>
    internal struct Target
    {
        public Prim Shape;
        public EntityRef Entity;
        public int StaticIndex;
        public bool Dynamic;
    }

    /// <summary>
    /// Queries over the current frame. It keeps no state: everything is read from the map and the
    /// frame's components on each call.
    /// </summary>
    public unsafe struct PhysicsEngine3D
    {
        readonly Frame _frame;

        internal PhysicsEngine3D(Frame frame) => _frame = frame;

        public HitCollection3D RaycastAll(FPVector3 origin, FPVector3 direction, FP distance, int layerMask = -1, QueryOptions options = QueryOptions.HitAll)
        {
            var translation = direction * distance;
            var targets = Gather(_frame, layerMask, options, Geo.Min(origin, origin + translation), Geo.Max(origin, origin + translation));
            var hits = new List<Hit3D>();
            var ray = Geo.Capsule(origin, origin, 0);
            var blocked = false;
            foreach (var target in targets)
            {
                FP t;
                FPVector3 normal, point;
                if (target.Shape.IsBox)
                {
                    if (!Geo.RayBox(origin, translation, target.Shape, out t, out normal)) continue;
                    point = origin + translation * t;
                    // Settles fixed-point rounding onto the face that was hit.
                    if (t > 0) Geo.PointBox(target.Shape, point, out point, out _);
                    blocked |= target.StaticIndex >= 0 && Geo.PointBox(target.Shape, origin, out _, out _) < 0;
                }
                else if (!Geo.Sweep(ray, translation, target.Shape, out t, out normal, out point)) continue;
                hits.Add(Hit(target, point, normal, t, 0));
            }
            // A ray that starts inside a static box is stopped there: that box, at the origin, is all it finds.
            if (blocked) hits.RemoveAll(hit => hit.CastDistanceNormalized > 0);
            return new HitCollection3D(hits);
        }

        public HitCollection3D OverlapShape(FPVector3 position, FPQuaternion rotation, Shape3D shape, int layerMask = -1, QueryOptions options = QueryOptions.HitAll)
        {
            var hits = new List<Hit3D>();
            if (shape.Type == Shape3DType.None || shape.Type == Shape3DType.Compound) return new HitCollection3D(hits);
            var query = Geo.Place(shape, position, rotation);
            var detailed = (options & QueryOptions.ComputeDetailedInfo) != 0;
            foreach (var target in Gather(_frame, layerMask, options, query.Min, query.Max))
            {
                if (!Geo.Overlap(query, target.Shape, out var depth, out var normal, out var point)) continue;
                hits.Add(detailed ? Hit(target, point, normal, 0, depth) : Hit(target, default, default, 0, 0));
            }
            return new HitCollection3D(hits);
        }

        public HitCollection3D ShapeCastAll(FPVector3 position, FPQuaternion rotation, Shape3D shape, FPVector3 translation, int layerMask = -1, QueryOptions options = QueryOptions.HitAll)
        {
            var hits = new List<Hit3D>();
            if (shape.Type == Shape3DType.None || shape.Type == Shape3DType.Compound) return new HitCollection3D(hits);
            var query = Geo.Place(shape, position, rotation);
            var moved = query;
            moved.Min += translation;
            moved.Max += translation;
            foreach (var target in Gather(_frame, layerMask, options, Geo.Min(query.Min, moved.Min), Geo.Max(query.Max, moved.Max)))
            {
                FP t;
                FPVector3 normal, point;
                if (query.IsBox && target.Shape.IsBox)
                {
                    if (!Geo.SweepBoxes(query, translation, target.Shape, out t, out normal, out _)) continue;
                    Geo.PointBox(target.Shape, query.Center + translation * t, out point, out _);
                }
                else if (query.IsBox)
                {
                    // A box against a round target: the target sweeps the other way instead.
                    if (!Geo.Sweep(target.Shape, -translation, query, out t, out var outward, out point)) continue;
                    normal = -outward;
                    point += translation * t;
                }
                else if (!Geo.Sweep(query, translation, target.Shape, out t, out normal, out point)) continue;
                hits.Add(Hit(target, point, normal, t, 0));
            }
            return new HitCollection3D(hits);
        }

        static Hit3D Hit(in Target target, FPVector3 point, FPVector3 normal, FP t, FP depth) => new Hit3D
        {
            Entity = target.Entity, Point = point, Normal = normal, CastDistanceNormalized = t, OverlapPenetration = depth,
            IsStatic = target.StaticIndex >= 0, StaticColliderIndex = target.StaticIndex,
        };

        [System.ThreadStatic] static List<Target> _targets;

        /// <summary>
        /// Collider pieces whose bounds meet [min, max], statics first (in map order) then entities
        /// (in filter order), filtered by layer mask and options.
        /// </summary>
        internal static List<Target> Gather(Frame frame, int layerMask, QueryOptions options, FPVector3 min, FPVector3 max)
        {
            CompoundShape3D.CommitEdits(frame, false);
            var targets = _targets ??= new List<Target>();
            targets.Clear();
            var statics = frame.Map?.StaticColliders3D;
            if ((options & QueryOptions.HitStatics) != 0 && statics != null)
                for (var i = 0; i < statics.Length; i++)
                {
                    var box = statics[i];
                    if (box == null || (layerMask & (1 << box.Layer)) == 0) continue;
                    ref readonly var prim = ref box.Placed();
                    if (Geo.Touches(prim, min, max)) targets.Add(new Target { Shape = prim, Entity = EntityRef.None, StaticIndex = i });
                }
            if ((options & (QueryOptions.HitKinematics | QueryOptions.HitDynamics)) == 0) return targets;
            var colliders = frame.Filter<PhysicsCollider3D, Transform3D>();
            while (colliders.NextUnsafe(out var entity, out var collider, out var transform))
            {
                if (!collider->Enabled || (layerMask & (1 << collider->Layer)) == 0) continue;
                // A collider without a body, or with a kinematic one, counts as kinematic.
                var dynamic = frame.Unsafe.TryGetPointer<PhysicsBody3D>(entity, out var body) && !body->IsKinematic;
                if ((options & (dynamic ? QueryOptions.HitDynamics : QueryOptions.HitKinematics)) == 0) continue;
                var shape = collider->Shape;
                var parts = shape.Type == Shape3DType.Compound ? shape.Compound.Shapes : new[] { shape };
                foreach (var part in parts)
                {
                    if (part.Type == Shape3DType.None || part.Type == Shape3DType.Compound) continue;
                    var prim = Geo.Place(part, transform->Position, transform->Rotation);
                    if (Geo.Touches(prim, min, max)) targets.Add(new Target { Shape = prim, Entity = entity, StaticIndex = -1, Dynamic = dynamic });
                }
            }
            return targets;
        }
    }
}
