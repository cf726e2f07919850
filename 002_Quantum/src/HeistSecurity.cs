/*
 * Runs security cameras each frame. Sweep drives each camera's yaw from the frame time, and every
 * raccoon is tested against the camera's view volume and line of sight at three body points.
 * Exposure accumulates per player while any point is seen and resets to zero otherwise. The
 * raccoon is marked caught once exposure reaches one.
 */
namespace Quantum
{
    using Photon.Deterministic;
    using Physics3D;
    using static HeistQueries;
    using static HeistMath;

    public unsafe class HeistSecurity : SystemMainThread
    {
        public override void Update(Frame frame)
        {
            var world = frame.FindAsset(frame.RuntimeConfig.HeistWorld);
            var cameras = frame.Filter<HeistCamera>();
            while (cameras.NextUnsafe(out _, out var camera))
            {
                var definition = world.Cameras[camera->Index];
                // Yaw depends only on the frame time, so every peer derives the same angle without
                // stored sweep state.
                camera->Yaw = Sweep(definition, frame.Number * frame.DeltaTime);
                var rotation = definition.Heading * FPQuaternion.Euler(0, definition.Aim + camera->Yaw, 0);
                var raccoons = frame.Filter<HeistRaccoon, Transform3D>();
                while (raccoons.NextUnsafe(out _, out var motor, out var transform))
                {
                    var player = (int)motor->Player;
                    var body = transform->Position + FPVector3.Up * (motor->Height / 2);
                    // Checks the body centre, a point higher up scaled by height, and a point
                    // ahead along the facing; one visible point is enough.
                    var visible = Visible(frame, definition, rotation, body) ||
                        Visible(frame, definition, rotation, body + FPVector3.Up * motor->Height * HeistMath.F(325)) ||
                        Visible(frame, definition, rotation, body + transform->Rotation * FPVector3.Forward * HeistMath.F(140));
                    // Exposure grows by delta time while seen and drops to zero on any unseen
                    // frame. At 60 frames per second, 60 consecutive visible frames reach 1.
                    camera->Exposure[player] = visible
                        ? FPMath.Min(FP._1, camera->Exposure[player] + frame.DeltaTime) : FP._0;
                    if (camera->Exposure[player] >= 1) motor->Caught = true;
                }
            }
        }

        /// <summary>
        /// Returns the yaw offset in a four-phase cycle: ease from Start to End, hold at End, ease
        /// back, hold at Start. Each travel leg lasts span times pi over twice Speed, which makes
        /// Speed the peak rate. With a span of 60 and Speed 30, a leg takes pi seconds.
        /// </summary>
        public static FP Sweep(HeistCameraDefinition camera, FP time)
        {
            var span = FPMath.Abs(camera.End - camera.Start);
            // A span under F(10) or a non-positive Speed freezes the camera, at Start with custom
            // limits or at zero otherwise.
            if (span < F(10) || camera.Speed <= 0) return camera.CustomLimits ? camera.Start : FP._0;

            var travel = span * FP.Pi / (2 * camera.Speed);
            var pause = FPMath.Max(FP._0, camera.Pause);
            var cycle = 2 * (travel + pause);
            // Without custom limits, the clock is advanced half a leg, so time zero starts
            // mid-sweep. Phase shifts the start by a share of the whole cycle.
            var value = (FPMath.Max(FP._0, time) + (camera.CustomLimits ? FP._0 : travel / 2) +
                camera.Phase * cycle) % cycle;
            if (value < travel) return FPMath.Lerp(camera.Start, camera.End,
                (FP._1 - FPMath.Cos(FP.Pi * value / travel)) / 2);
            value -= travel;
            if (value < pause) return camera.End;
            value -= pause;
            if (value < travel) return FPMath.Lerp(camera.End, camera.Start,
                (FP._1 - FPMath.Cos(FP.Pi * value / travel)) / 2);
            return camera.Start;
        }

        /// <summary>
        /// Point-in-view test in camera space. Points behind the camera, beyond Range or nearer
        /// than Near in the horizontal plane fail. Pan must fit half the horizontal FOV. The
        /// allowed elevation shrinks elliptically with pan: at pan 0 the limit is -Tilt plus half
        /// the vertical FOV, and at the pan edge it is just -Tilt.
        /// </summary>
        public static bool Contains(HeistCameraDefinition camera, FPQuaternion rotation, FPVector3 point)
        {
            var local = FPQuaternion.Inverse(rotation) * (point - camera.Origin);
            if (local.Z < 0 || local.SqrMagnitude > camera.Range * camera.Range) return false;
            var range = local.XZ.Magnitude;
            if (range < camera.Near) return false;
            var pan = range > F(1) ? FPMath.Atan2(local.X, local.Z) * FP.Rad2Deg : FP._0;
            if (FPMath.Abs(pan) > camera.HorizontalFov / 2) return false;
            var horizontal = pan / (camera.HorizontalFov / 2);
            var maximum = FPMath.Min(FP._90,
                -camera.Tilt + camera.VerticalFov / 2 * FPMath.Sqrt(FPMath.Max(FP._0, FP._1 - horizontal * horizontal)));
            return FPMath.Atan2(local.Y, range) * FP.Rad2Deg <= maximum;
        }

        /// <summary>
        /// A point within F(1) of the origin counts as seen. Otherwise any ray hit blocks the view
        /// unless it is a static collider listed in IgnoredColliders; dynamic hits are never
        /// ignored.
        /// </summary>
        static bool Visible(Frame frame, HeistCameraDefinition camera, FPQuaternion rotation, FPVector3 point)
        {
            if (!Contains(camera, rotation, point)) return false;
            var delta = point - camera.Origin;
            var distance = delta.Magnitude;
            if (distance <= F(1)) return true;
            var hits = frame.Physics3D.RaycastAll(camera.Origin, delta / distance,
                distance, camera.ObstructionMask, Solids);
            for (var hit = 0; hit < hits.Count; hit++)
            {
                var ignored = false;
                if (hits[hit].IsStatic)
                    foreach (var collider in camera.IgnoredColliders)
                        if (collider == hits[hit].StaticColliderIndex) { ignored = true; break; }
                if (!ignored) return false;
            }
            return true;
        }
    }
}
