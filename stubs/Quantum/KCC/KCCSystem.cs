// Stand-in for the KCC add-on: the system that moves each active KCC capsule with its processors, sliding collision and ground detection.
namespace Quantum
{
    using Photon.Deterministic;
    using Quantum.Physics3D;

    public unsafe class KCCSystem : SystemMainThread
    {
        const QueryOptions Solids = QueryOptions.HitAll | QueryOptions.ComputeDetailedInfo;
        /// <summary>Gap kept between the capsule and what it touches.</summary>
        static readonly FP Skin = Geo.Milli(2);
        /// <summary>How far below the capsule ground still counts.</summary>
        static readonly FP GroundReach = Geo.Milli(40);

        public override void Update(Frame frame)
        {
            var all = frame.Filter<KCC, Transform3D>();
            while (all.NextUnsafe(out var entity, out var kcc, out var transform))
            {
                if (kcc->Data.Inactive && kcc->Data.Initialized) continue;
                var context = KCCContext.Get(frame, entity);
                try
                {
                    if (!kcc->Data.Inactive) Move(context, transform);
                }
                finally { KCCContext.Return(context); }
            }
        }

        /// <summary>A KCC seen for the first time starts from its Transform3D and settings.</summary>
        internal static void Prepare(KCCContext context)
        {
            ref var data = ref context.KCC->Data;
            if (data.Initialized) return;
            data.Initialized = true;
            data.Radius = context.Settings.Radius;
            data.Height = context.Settings.Height;
            data.GroundNormal = FPVector3.Up;
            if (context.Frame.TryGet<Transform3D>(context.Entity, out var transform))
            {
                data.BasePosition = data.TargetPosition = data.GroundPosition = transform.Position;
                var forward = Geo.Rot(transform.Rotation) * FPVector3.Forward;
                data.LookYaw = FPMath.Atan2(forward.X, forward.Z) * FP.Rad2Deg;
            }
            SyncRotation(ref data);
        }

        internal static void SyncRotation(ref KCCData data)
        {
            data.TransformRotation = FPQuaternion.Euler(FP._0, data.LookYaw, FP._0);
            data.TransformDirection = data.TransformRotation * FPVector3.Forward;
        }

        static void Move(KCCContext context, Transform3D* transform)
        {
            ref var data = ref context.KCC->Data;
            var dt = context.Frame.DeltaTime;
            data.BasePosition = data.TargetPosition = transform->Position;
            data.IsSnappingToGround = false;
            SyncRotation(ref data);
            foreach (var processor in context.Processors)
                if (processor is IBeforeMove before) { context.Info.Processor = processor; before.BeforeMove(context, context.Info); }
            SyncRotation(ref data);

            // Processors may move TargetPosition directly or set velocities; both are swept.
            var move = data.TargetPosition - data.BasePosition + (data.KinematicVelocity + data.DynamicVelocity) * dt;
            data.TargetPosition = data.BasePosition;
            var steps = System.Math.Clamp(FPMath.CeilToInt(Geo.Len(move) / FPMath.Max(data.Radius / 2, Geo.Milli(50))), 1, 8);
            for (var step = 0; step < steps; step++)
            {
                data.WasGrounded = data.IsGrounded;
                context.StepStart = data.TargetPosition;
                context.StepDesired = context.StepStart + move / steps;
                data.TargetPosition = Depenetrate(context, Slide(context, context.StepStart, move / steps));
                Probe(context);
                var overlap = KCCOverlapInfo.Get();
                try
                {
                    context.KCC->CapsuleOverlap(context, overlap, data.TargetPosition, data.Radius + Skin * 5, data.Height, Solids);
                    foreach (var processor in context.Processors)
                        if (processor is IAfterMoveStep after) { context.Info.Processor = processor; after.AfterMoveStep(context, context.Info, overlap); }
                }
                finally { KCCOverlapInfo.Return(overlap); }
                SyncRotation(ref data);
            }

            data.RealVelocity = dt > 0 ? (data.TargetPosition - data.BasePosition) / dt : FPVector3.Zero;
            data.RealSpeed = Geo.Len(data.RealVelocity);
            data.BasePosition = data.TargetPosition;
            foreach (var processor in context.Processors)
                if (processor is IAfterMove after) { context.Info.Processor = processor; after.AfterMove(context, context.Info); }
            SyncRotation(ref data);
            transform->Position = data.TargetPosition;
            transform->Rotation = data.TransformRotation;
        }

        internal static FPVector3 CapsuleCenter(FPVector3 bottom, FP radius, FP height) => bottom + FPVector3.Up * FPMath.Max(height / 2, radius);

        internal static Shape3D CapsuleShape(FP radius, FP height) => Shape3D.CreateCapsule(radius, FPMath.Max(FP._0, height / 2 - radius));

        /// <summary>
        /// Sweeps this KCC's capsule from `from`; `travel` is how far it gets, stopping a skin short
        /// of the first collider it moves into. Colliders it is leaving or sliding along are ignored.
        /// </summary>
        internal static bool Sweep(KCCContext context, FPVector3 from, FPVector3 direction, FP distance, out FP travel, out Hit3D hit)
        {
            ref var data = ref context.KCC->Data;
            var reach = distance + Skin;
            var hits = context.Frame.Physics3D.ShapeCastAll(CapsuleCenter(from, data.Radius, data.Height), FPQuaternion.Identity,
                CapsuleShape(data.Radius, data.Height), direction * reach, -1, Solids);
            var nearest = FP.MaxValue;
            hit = default;
            for (var i = 0; i < hits.Count; i++)
            {
                var candidate = hits[i];
                if (!candidate.IsStatic && candidate.Entity == context.Entity) continue;
                if (FPVector3.Dot(candidate.Normal, direction) >= 0 || candidate.CastDistanceNormalized >= nearest) continue;
                nearest = candidate.CastDistanceNormalized;
                hit = candidate;
            }
            if (nearest == FP.MaxValue)
            {
                travel = distance;
                return false;
            }
            travel = FPMath.Clamp(nearest * reach - Skin, FP._0, distance);
            return true;
        }

        /// <summary>
        /// Moves by `delta`, sliding along what it hits, and along the crease where a second surface
        /// would push it back into the first. Steep surfaces add no rise to the capsule, so it cannot
        /// climb them, but it keeps the rise it had and still slides down them.
        /// </summary>
        static FPVector3 Slide(KCCContext context, FPVector3 position, FPVector3 delta)
        {
            var previous = FPVector3.Zero;
            for (var i = 0; i < 4; i++)
            {
                var length = Geo.Len(delta);
                if (length < Geo.Milli(1) / 10) break;
                var direction = delta / length;
                if (!Sweep(context, position, direction, length, out var travel, out var hit))
                {
                    position += delta;
                    break;
                }
                position += direction * travel;
                var rest = direction * (length - travel);
                delta = rest - hit.Normal * FPVector3.Dot(rest, hit.Normal);
                if (hit.Normal.Y > 0 && hit.Normal.Y < context.MinGroundNormalY && delta.Y > 0)
                {
                    // Slid along as a wall, level, so it keeps the move's own rise and gains none.
                    var flat = Geo.Unit(hit.Normal.XZ.XOY, FPVector3.Zero);
                    delta = rest - flat * FPVector3.Dot(rest, flat);
                    delta.Y = FPMath.Max(FP._0, rest.Y);
                }
                var crease = Geo.Unit(FPVector3.Cross(previous, hit.Normal), FPVector3.Zero);
                if (FPVector3.Dot(delta, previous) < 0 && crease != FPVector3.Zero) delta = crease * FPVector3.Dot(rest, crease);
                previous = hit.Normal;
            }
            return position;
        }

        /// <summary>Pushes the capsule out of anything it ended up inside.</summary>
        static FPVector3 Depenetrate(KCCContext context, FPVector3 position)
        {
            ref var data = ref context.KCC->Data;
            for (var pass = 0; pass < 3; pass++)
            {
                var hits = context.Frame.Physics3D.OverlapShape(CapsuleCenter(position, data.Radius, data.Height), FPQuaternion.Identity,
                    CapsuleShape(data.Radius, data.Height), -1, Solids);
                var correction = FPVector3.Zero;
                for (var i = 0; i < hits.Count; i++)
                {
                    if (!hits[i].IsStatic && hits[i].Entity == context.Entity) continue;
                    var remaining = hits[i].OverlapPenetration + Skin - FPVector3.Dot(correction, hits[i].Normal);
                    if (remaining > 0) correction += hits[i].Normal * remaining;
                }
                if (correction == FPVector3.Zero) break;
                position += correction;
            }
            return position;
        }

        /// <summary>
        /// Ground is the first surface a slightly thinner sphere, dropped from just above the
        /// capsule's bottom, meets within GroundReach below it. A steep contact still counts when it
        /// is the edge of walkable ground (a ledge or step corner the capsule stands on).
        /// </summary>
        internal static void Probe(KCCContext context)
        {
            ref var data = ref context.KCC->Data;
            var position = data.TargetPosition;
            context.ProbedAt = position;
            var lift = Geo.Milli(20);
            var thinner = Geo.Milli(10);
            var center = position + FPVector3.Up * (data.Radius + lift);
            var reach = lift + thinner + GroundReach;
            var hits = context.Frame.Physics3D.ShapeCastAll(center, FPQuaternion.Identity, Shape3D.CreateSphere(data.Radius - thinner),
                FPVector3.Down * reach, -1, Solids);
            var nearest = FP.MaxValue;
            var ground = default(Hit3D);
            for (var i = 0; i < hits.Count; i++)
            {
                var hit = hits[i];
                if (!hit.IsStatic && hit.Entity == context.Entity) continue;
                if (hit.CastDistanceNormalized <= 0 || hit.Normal.Y <= 0 || hit.CastDistanceNormalized >= nearest) continue;
                nearest = hit.CastDistanceNormalized;
                ground = hit;
            }
            var grounded = nearest != FP.MaxValue;
            var normal = ground.Normal;
            if (grounded && normal.Y < context.MinGroundNormalY)
            {
                var inward = Geo.Unit((center - ground.Point).XZ.XOY, FPVector3.Zero);
                var below = context.Frame.Physics3D.RaycastAll(ground.Point + inward * Geo.Milli(10) + FPVector3.Up * Geo.Milli(50),
                    FPVector3.Down, Geo.Milli(100), -1, Solids);
                grounded = false;
                var first = FP.MaxValue;
                for (var i = 0; i < below.Count; i++)
                    if (below[i].CastDistanceNormalized > 0 && below[i].CastDistanceNormalized < first &&
                        (below[i].IsStatic || below[i].Entity != context.Entity))
                    {
                        first = below[i].CastDistanceNormalized;
                        grounded = below[i].Normal.Y >= context.MinGroundNormalY;
                        normal = below[i].Normal;
                    }
            }
            data.IsGrounded = grounded;
            data.GroundNormal = grounded ? normal : FPVector3.Up;
            data.GroundPosition = grounded ? ground.Point : position;
        }
    }
}
