// Stand-in for the KCC add-on: processor assets, their callback interfaces, and the step-up, ground-snap and environment processors.
namespace Quantum
{
    using Photon.Deterministic;
    using Quantum.Physics3D;

    /// <summary>An asset whose callbacks (IBeforeMove, IAfterMoveStep, IAfterMove) run during a KCC move.</summary>
    public abstract class KCCProcessor : AssetObject { }

    public interface IBeforeMove
    {
        void BeforeMove(KCCContext context, KCCProcessorInfo info);
    }

    public interface IAfterMoveStep
    {
        void AfterMoveStep(KCCContext context, KCCProcessorInfo info, KCCOverlapInfo overlapInfo);
    }

    public interface IAfterMove
    {
        void AfterMove(KCCContext context, KCCProcessorInfo info);
    }

    /// <summary>Which processor a callback is running for.</summary>
    public sealed class KCCProcessorInfo
    {
        public KCCProcessor Processor;
    }

    /// <summary>
    /// When a grounded step was blocked sideways, tries the same move raised by up to StepHeight:
    /// up, across, then down onto what is there. Kept only if it ends higher and on ground.
    /// </summary>
    public class StepUpProcessor : KCCProcessor, IAfterMoveStep
    {
        public FP StepHeight = Geo.Milli(200);

        public unsafe void AfterMoveStep(KCCContext context, KCCProcessorInfo info, KCCOverlapInfo overlapInfo)
        {
            ref var data = ref context.KCC->Data;
            if (!data.WasGrounded) return;
            var blocked = context.StepDesired - data.TargetPosition;
            blocked.Y = 0;
            var distance = Geo.Len(blocked);
            if (distance < Geo.Milli(1)) return;
            var direction = blocked / distance;
            var start = data.TargetPosition;
            KCCSystem.Sweep(context, start, FPVector3.Up, StepHeight, out var lift, out _);
            if (lift < Geo.Milli(10)) return;
            var raised = start + FPVector3.Up * lift;
            KCCSystem.Sweep(context, raised, direction, distance, out var across, out _);
            if (across < Geo.Milli(2)) return;
            var moved = raised + direction * across;
            if (!KCCSystem.Sweep(context, moved, FPVector3.Down, lift + Geo.Milli(40), out var fall, out _)) return;
            var landing = moved + FPVector3.Down * fall;
            if (landing.Y - start.Y < Geo.Milli(5)) return;
            data.TargetPosition = landing;
            KCCSystem.Probe(context);
            if (data.IsGrounded) return;
            data.TargetPosition = start;
            KCCSystem.Probe(context);
        }
    }

    /// <summary>
    /// When a step leaves the ground it stood on without moving up, pulls the capsule down onto
    /// ground within SnapDistance.
    /// </summary>
    public class GroundSnapProcessor : KCCProcessor, IAfterMoveStep
    {
        public FP SnapDistance = Geo.Milli(250);

        public unsafe void AfterMoveStep(KCCContext context, KCCProcessorInfo info, KCCOverlapInfo overlapInfo)
        {
            ref var data = ref context.KCC->Data;
            if (!data.WasGrounded || data.IsGrounded || context.StepDesired.Y > context.StepStart.Y) return;
            var start = data.TargetPosition;
            if (!KCCSystem.Sweep(context, start, FPVector3.Down, SnapDistance, out var fall, out _)) return;
            data.TargetPosition = start + FPVector3.Down * fall;
            KCCSystem.Probe(context);
            if (data.IsGrounded)
            {
                data.IsSnappingToGround = true;
                return;
            }
            data.TargetPosition = start;
            KCCSystem.Probe(context);
        }
    }

    /// <summary>
    /// The stand-in has no environment forces (gravity is up to the character's own processor);
    /// after a step it only keeps the ground state in line with where processors left the capsule.
    /// </summary>
    public class EnvironmentProcessor : KCCProcessor
    {
        public static unsafe void ProcessAfterMoveStep(KCCContext context, KCCProcessorInfo info, KCCOverlapInfo overlapInfo)
        {
            if (context.KCC->Data.TargetPosition != context.ProbedAt) KCCSystem.Probe(context);
        }
    }
}
