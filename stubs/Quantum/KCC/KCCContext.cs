// Stand-in for the KCC add-on: the pooled move context and the pooled query results handed to processors.
namespace Quantum
{
    using System.Collections.Generic;
    using Photon.Deterministic;
    using Quantum.Physics3D;

    /// <summary>One KCC's view of the frame while it moves; pooled per thread.</summary>
    public sealed unsafe class KCCContext
    {
        public Frame Frame;
        public EntityRef Entity;
        public KCC* KCC;
        public KCCSettings Settings;
        /// <summary>Where the current move step started and where it was asked to go.</summary>
        internal FPVector3 StepStart, StepDesired;
        /// <summary>Where the ground state was last measured.</summary>
        internal FPVector3 ProbedAt;
        internal FP MinGroundNormalY;
        internal readonly List<KCCProcessor> Processors = new List<KCCProcessor>();
        internal readonly KCCProcessorInfo Info = new KCCProcessorInfo();
        static readonly KCCSettings Defaults = new KCCSettings();

        public static KCCContext Get(Frame frame, EntityRef entity)
        {
            var context = KCCThreadStaticCache.Get<KCCContext>();
            context.Frame = frame;
            context.Entity = entity;
            context.KCC = frame.Unsafe.GetPointer<KCC>(entity);
            // A KCC without a settings asset uses the defaults.
            context.Settings = (context.KCC->Settings.IsValid ? frame.FindAsset<KCCSettings>(context.KCC->Settings) : null) ?? Defaults;
            context.MinGroundNormalY = FPMath.Cos(context.Settings.MaxGroundAngle * FP.Deg2Rad);
            context.Processors.Clear();
            foreach (var processor in context.Settings.Processors ?? System.Array.Empty<AssetRef<KCCProcessor>>())
                if (processor.IsValid) context.Processors.Add(frame.FindAsset<KCCProcessor>(processor));
            // A processor linked on the entity runs after the settings' own.
            if (frame.TryGet<KCCProcessorLink>(entity, out var link) && link.Processor.IsValid)
                context.Processors.Add(frame.FindAsset<KCCProcessor>(link.Processor));
            KCCSystem.Prepare(context);
            return context;
        }

        public static void Return(KCCContext context)
        {
            context.Frame = null;
            context.KCC = null;
            context.Settings = null;
            context.Processors.Clear();
            KCCThreadStaticCache.Return(context);
        }
    }

    public struct KCCShapeCastHit
    {
        public Hit3D PhysicsHit;
    }

    public struct KCCOverlapHit
    {
        public Hit3D PhysicsHit;
    }

    /// <summary>Hits of a KCC cast, nearest first, without the KCC's own entity; pooled per thread.</summary>
    public sealed class KCCShapeCastInfo
    {
        public readonly List<KCCShapeCastHit> ColliderHits = new List<KCCShapeCastHit>();

        public static KCCShapeCastInfo Get()
        {
            var info = KCCThreadStaticCache.Get<KCCShapeCastInfo>();
            info.ColliderHits.Clear();
            return info;
        }

        public static void Return(KCCShapeCastInfo info) => KCCThreadStaticCache.Return(info);

        internal void Fill(KCCContext context, HitCollection3D hits)
        {
            ColliderHits.Clear();
            for (var i = 0; i < hits.Count; i++)
                if (hits[i].IsStatic || hits[i].Entity != context.Entity) ColliderHits.Add(new KCCShapeCastHit { PhysicsHit = hits[i] });
            ColliderHits.Sort(Nearest);
        }

        static int Nearest(KCCShapeCastHit a, KCCShapeCastHit b)
        {
            FP first = a.PhysicsHit.CastDistanceNormalized, second = b.PhysicsHit.CastDistanceNormalized;
            if (first != second) return first < second ? -1 : 1;
            var order = a.PhysicsHit.StaticColliderIndex.CompareTo(b.PhysicsHit.StaticColliderIndex);
            return order != 0 ? order : a.PhysicsHit.Entity.Index.CompareTo(b.PhysicsHit.Entity.Index);
        }
    }

    /// <summary>Colliders overlapping a KCC capsule, without the KCC's own entity; pooled per thread.</summary>
    public sealed class KCCOverlapInfo
    {
        public readonly List<KCCOverlapHit> ColliderHits = new List<KCCOverlapHit>();

        public static KCCOverlapInfo Get()
        {
            var info = KCCThreadStaticCache.Get<KCCOverlapInfo>();
            info.ColliderHits.Clear();
            return info;
        }

        public static void Return(KCCOverlapInfo info) => KCCThreadStaticCache.Return(info);

        internal void Fill(KCCContext context, HitCollection3D hits)
        {
            ColliderHits.Clear();
            for (var i = 0; i < hits.Count; i++)
                if (hits[i].IsStatic || hits[i].Entity != context.Entity) ColliderHits.Add(new KCCOverlapHit { PhysicsHit = hits[i] });
        }
    }
}
