/*
 * Shared KCC collision queries: shape or ray casts that report the first qualifying hit and how
 * far along the cast it lies, a shrunken capsule overlap that tests whether a body height fits,
 * and a capsule sweep between two points. Each takes a pooled result object and hands it back in a
 * finally block, so it is returned even when a query throws.
 */
namespace Quantum
{
    using Photon.Deterministic;
    using Physics3D;
    using static QueryOptions;

    public static unsafe class HeistQueries
    {
        /// <summary>
        /// Detailed info is requested because callers read hit normals and points.
        /// </summary>
        public const QueryOptions Solids = HitStatics | HitKinematics | HitDynamics | ComputeDetailedInfo;

        /// <summary>
        /// Sphere cast when radius is positive, otherwise a ray. Hits at or below F(1) of
        /// normalized distance are skipped, dropping contacts already touching the start. The first
        /// remaining hit in ColliderHits order is returned. On a miss, travelled stays equal to
        /// distance.
        /// </summary>
        public static bool Cast(KCCContext context, FPVector3 start, FP radius,
            FPVector3 direction, FP distance, out Hit3D hit, out FP travelled)
        {
            hit = default;
            travelled = distance;
            var result = KCCShapeCastInfo.Get();
            try
            {
                if (radius > 0) context.KCC->SphereCast(context, result, start, radius, direction, distance, Solids);
                else context.KCC->RayCast(context, result, start, direction, distance, Solids);
                foreach (KCCShapeCastHit candidate in result.ColliderHits)
                {
                    if (candidate.PhysicsHit.CastDistanceNormalized <= HeistMath.F(1)) continue;
                    hit = candidate.PhysicsHit;
                    travelled = hit.CastDistanceNormalized * distance;
                    return true;
                }
                return false;
            }
            finally { KCCShapeCastInfo.Return(result); }
        }

        /// <summary>
        /// Reports whether a capsule fits at bottom with the given height. It is lifted F(15),
        /// F(30) thinner and F(20) shorter than the body, so touching neighbours do not count. It
        /// is true only when there are no overlaps.
        /// </summary>
        public static bool Occupy(KCCContext context, FPVector3 bottom, FP height)
        {
            var result = KCCOverlapInfo.Get();
            try
            {
                var radius = context.KCC->Data.Radius - HeistMath.F(30);
                context.KCC->CapsuleOverlap(context, result, bottom + FPVector3.Up * HeistMath.F(15),
                    radius, height - HeistMath.F(20), Solids);
                return result.ColliderHits.Count == 0;
            }
            finally { KCCOverlapInfo.Return(result); }
        }

        /// <summary>
        /// Sweeps a slightly inset capsule from one point to the other. Segments shorter than F(1)
        /// return true early, which also avoids dividing delta by a near-zero distance.
        /// </summary>
        public static bool ClearSegment(KCCContext context, FPVector3 from, FPVector3 to)
        {
            var delta = to - from;
            var distance = delta.Magnitude;
            if (distance < HeistMath.F(1)) return true;
            var result = KCCShapeCastInfo.Get();
            try
            {
                context.KCC->CapsuleCast(context, result, from + FPVector3.Up * HeistMath.F(25),
                    context.KCC->Data.Radius - HeistMath.F(25), context.KCC->Data.Height - HeistMath.F(30),
                    delta / distance, distance, Solids);
                return result.ColliderHits.Count == 0;
            }
            finally { KCCShapeCastInfo.Return(result); }
        }
    }
}
