// Stand-in for the simulation engine's Physics3D module: the per-tick step of dynamic bodies.
namespace Quantum
{
    using System.Collections.Generic;
    using Photon.Deterministic;
    using Quantum.Physics3D;

    /// <summary>
    /// Integrates each awake dynamic body (gravity, forces, torques, damping) and pushes it out of
    /// static boxes and non-dynamic colliders with contact impulses. Kinematic bodies stay put.
    /// Dynamic bodies do not collide with each other.
    /// </summary>
    public unsafe class PhysicsSystem3D : SystemMainThread
    {
        struct Contact
        {
            public FPVector3 Point, Normal;
            public FP Depth;
            public FP Pushed, SlidA, SlidB;
        }

        static readonly FP Friction = Geo.Milli(500);
        static readonly FP SleepSpeed = Geo.Milli(40);
        const int SleepAfterTicks = 20;
        static readonly FP MaxSubStep = Geo.Milli(80);
        const int MaxSubSteps = 16;

        [System.ThreadStatic] static List<Contact> _contacts;

        public override void Update(Frame frame)
        {
            CompoundShape3D.CommitEdits(frame, true);
            frame.Global->PhysicsState3D.Steps++;
            var gravity = frame.Global->PhysicsSettings.Gravity;
            var dt = frame.DeltaTime;
            var bodies = frame.Filter<PhysicsBody3D, Transform3D>();
            while (bodies.NextUnsafe(out var entity, out var body, out var transform))
            {
                if (body->InverseInertia == FPVector3.Zero) body->ResetInertia(frame, entity);
                if (body->IsKinematic || body->Sleeping || dt <= 0)
                {
                    body->Force = body->Torque = FPVector3.Zero;
                    continue;
                }
                Step(frame, entity, body, transform, gravity, dt);
                body->Force = body->Torque = FPVector3.Zero;
            }
        }

        static void Step(Frame frame, EntityRef entity, PhysicsBody3D* body, Transform3D* transform, FPVector3 gravity, FP dt)
        {
            var rotation = Geo.Rot(transform->Rotation);
            if (!body->IgnoreGravity) body->Velocity += gravity * dt;
            body->Velocity += body->Force / body->Mass * dt;
            body->AngularVelocity += body->InverseInertiaTimesMass(rotation, body->Torque) / body->Mass * dt;
            body->Velocity *= FPMath.Clamp01(1 - body->Drag * dt);
            body->AngularVelocity *= FPMath.Clamp01(1 - body->AngularDrag * dt);
            if ((body->Freeze & RotationFreezeFlags.FreezeX) != 0) body->AngularVelocity.X = 0;
            if ((body->Freeze & RotationFreezeFlags.FreezeY) != 0) body->AngularVelocity.Y = 0;
            if ((body->Freeze & RotationFreezeFlags.FreezeZ) != 0) body->AngularVelocity.Z = 0;

            // Continuous collision splits the move so no point of the body (travel plus spin at its
            // farthest corner) goes more than a quarter of its thinnest half size, nor more than
            // MaxSubStep, in one sub-step: a corner then never gets halfway into a static wall 0.2 m
            // or thicker, so the push-out sends it back rather than out of the far side.
            var steps = 1;
            if (body->UseContinuousCollisionDetection && frame.TryGet<PhysicsCollider3D>(entity, out var collider))
            {
                var half = Geo.HalfSize(collider.Shape);
                var thinnest = FPMath.Max(Geo.Milli(10), FPMath.Min(half.X, FPMath.Min(half.Y, half.Z)));
                var reach = FPMath.Min(thinnest / 4, MaxSubStep);
                var travel = (Geo.Len(body->Velocity) + Geo.Len(body->AngularVelocity) * Geo.Len(half)) * dt;
                steps = System.Math.Clamp(FPMath.CeilToInt(travel / reach), 1, MaxSubSteps);
            }
            var h = dt / steps;
            for (var i = 0; i < steps; i++)
            {
                var center = body->WorldCenterOfMass(*transform) + body->Velocity * h;
                rotation = Integrate(rotation, body->AngularVelocity, h);
                transform->Rotation = rotation;
                transform->Position = center - rotation * body->CenterOfMass;
                Resolve(frame, entity, body, transform);
            }

            // A body that stays nearly still for a while sleeps until woken or pushed.
            if (Geo.Len(body->Velocity) < SleepSpeed && Geo.Len(body->AngularVelocity) < SleepSpeed * 2) body->StillTicks++;
            else body->StillTicks = 0;
            if (body->StillTicks >= SleepAfterTicks)
            {
                body->Sleeping = true;
                body->Velocity = body->AngularVelocity = FPVector3.Zero;
            }
        }

        /// <summary>q' = q + ½·(ω, 0)·q·dt, renormalised.</summary>
        static FPQuaternion Integrate(FPQuaternion q, FPVector3 omega, FP dt)
        {
            if (omega == FPVector3.Zero) return q;
            var half = dt / 2;
            var spin = new FPQuaternion { X = omega.X * half, Y = omega.Y * half, Z = omega.Z * half, W = 0 } * q;
            FP x = q.X + spin.X, y = q.Y + spin.Y, z = q.Z + spin.Z, w = q.W + spin.W;
            var length = FPMath.Sqrt(x * x + y * y + z * z + w * w);
            return length == 0 ? q : new FPQuaternion { X = x / length, Y = y / length, Z = z / length, W = w / length };
        }

        /// <summary>
        /// Contacts are the body's box corners (or capsule cap centres with their radius) inside an
        /// obstacle. Position is pushed out once, then passes of normal and friction impulses stop
        /// the motion into the obstacles.
        /// </summary>
        static void Resolve(Frame frame, EntityRef entity, PhysicsBody3D* body, Transform3D* transform)
        {
            if (!frame.TryGet<PhysicsCollider3D>(entity, out var collider) || !collider.Enabled) return;
            var contacts = _contacts ??= new List<Contact>();
            contacts.Clear();
            var shape = collider.Shape;
            var parts = shape.Type == Shape3DType.Compound ? shape.Compound.Shapes : new[] { shape };
            foreach (var part in parts)
            {
                if (part.Type == Shape3DType.None || part.Type == Shape3DType.Compound) continue;
                var piece = Geo.Place(part, transform->Position, transform->Rotation);
                var margin = new FPVector3(Geo.Milli(10), Geo.Milli(10), Geo.Milli(10));
                // Statics and non-dynamic colliders only; the thread-static target list is
                // copied because Gather reuses it.
                var obstacles = PhysicsEngine3D.Gather(frame, -1, QueryOptions.HitAll, piece.Min - margin, piece.Max + margin).ToArray();
                if (piece.IsBox)
                {
                    for (var corner = 0; corner < 8; corner++)
                    {
                        var point = Geo.BoxPoint(piece, (corner & 1) == 0 ? -piece.Extents.X : piece.Extents.X,
                            (corner & 2) == 0 ? -piece.Extents.Y : piece.Extents.Y, (corner & 4) == 0 ? -piece.Extents.Z : piece.Extents.Z);
                        Touch(obstacles, entity, Geo.Capsule(point, point, 0), contacts);
                    }
                }
                else
                {
                    Touch(obstacles, entity, Geo.Capsule(piece.A, piece.A, piece.Radius), contacts);
                    if (piece.B != piece.A) Touch(obstacles, entity, Geo.Capsule(piece.B, piece.B, piece.Radius), contacts);
                }
            }
            if (contacts.Count == 0) return;

            var correction = FPVector3.Zero;
            foreach (var contact in contacts)
            {
                var remaining = contact.Depth - FPVector3.Dot(correction, contact.Normal);
                if (remaining > 0) correction += contact.Normal * remaining;
            }
            transform->Position += correction;

            var rotation = Geo.Rot(transform->Rotation);
            var center = body->WorldCenterOfMass(*transform);
            for (var pass = 0; pass < 8; pass++)
                for (var i = 0; i < contacts.Count; i++)
                {
                    var contact = contacts[i];
                    var arm = contact.Point - center;
                    // Impulses are accumulated per contact and clamped (push only; friction within
                    // its cone), so later passes can take back what earlier ones overdid.
                    var push = Impulse(body, rotation, arm, contact.Normal);
                    var pushed = FPMath.Max(FP._0, contact.Pushed + push);
                    Apply(body, rotation, arm, contact.Normal, pushed - contact.Pushed);
                    contact.Pushed = pushed;
                    var tangent = Geo.Unit(FPVector3.Cross(contact.Normal, FPMath.Abs(contact.Normal.Y) < Geo.Milli(900) ? FPVector3.Up : FPVector3.Right), FPVector3.Forward);
                    var limit = Friction * contact.Pushed;
                    var slid = FPMath.Clamp(contact.SlidA + Impulse(body, rotation, arm, tangent), -limit, limit);
                    Apply(body, rotation, arm, tangent, slid - contact.SlidA);
                    contact.SlidA = slid;
                    var bitangent = FPVector3.Cross(contact.Normal, tangent);
                    slid = FPMath.Clamp(contact.SlidB + Impulse(body, rotation, arm, bitangent), -limit, limit);
                    Apply(body, rotation, arm, bitangent, slid - contact.SlidB);
                    contact.SlidB = slid;
                    contacts[i] = contact;
                }
        }

        /// <summary>
        /// Velocity change along `direction` that stops the point at `arm`, counting the turning
        /// it causes: −v·d / (1 + d·((I⁻¹m (r×d)) × r)).
        /// </summary>
        static FP Impulse(PhysicsBody3D* body, FPQuaternion rotation, FPVector3 arm, FPVector3 direction)
        {
            var speed = FPVector3.Dot(body->Velocity + FPVector3.Cross(body->AngularVelocity, arm), direction);
            var turn = body->InverseInertiaTimesMass(rotation, FPVector3.Cross(arm, direction));
            return -speed / (1 + FPVector3.Dot(direction, FPVector3.Cross(turn, arm)));
        }

        static void Apply(PhysicsBody3D* body, FPQuaternion rotation, FPVector3 arm, FPVector3 direction, FP change)
        {
            body->Velocity += direction * change;
            body->AngularVelocity += body->InverseInertiaTimesMass(rotation, FPVector3.Cross(arm, direction)) * change;
        }

        static void Touch(Target[] obstacles, EntityRef self, Prim point, List<Contact> contacts)
        {
            foreach (var obstacle in obstacles)
            {
                if (obstacle.Dynamic || obstacle.Entity == self) continue;
                var distance = Geo.Distance(point, FPVector3.Zero, obstacle.Shape, out var normal, out var onObstacle);
                if (distance < 0) contacts.Add(new Contact { Point = onObstacle, Normal = normal, Depth = -distance });
            }
        }
    }
}
