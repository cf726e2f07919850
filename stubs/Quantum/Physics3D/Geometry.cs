// Stand-in for the simulation engine's Physics3D module: the convex geometry behind its queries and body step.
namespace Quantum.Physics3D
{
    using Photon.Deterministic;

    /// <summary>
    /// One world-space convex piece: an oriented box, or a capsule (a sphere when A equals B, a
    /// point when Radius is also zero). Min and Max bound it.
    /// </summary>
    internal struct Prim
    {
        public bool IsBox;
        public FPVector3 Center, AxisX, AxisY, AxisZ, Extents;
        public FPVector3 A, B;
        public FP Radius;
        public FPVector3 Min, Max;
    }

    internal static class Geo
    {
        public static readonly FP Tolerance = Milli(1);

        public static FP Milli(int thousandths) => (FP)thousandths / 1000;

        /// <summary>Default (all zero) rotations, as in a component nobody set, count as identity.</summary>
        public static FPQuaternion Rot(FPQuaternion q) =>
            q.X == 0 && q.Y == 0 && q.Z == 0 && q.W == 0 ? FPQuaternion.Identity : q;

        public static FP Len(FPVector3 v) => v.Magnitude;

        public static FPVector3 Unit(FPVector3 v, FPVector3 fallback)
        {
            var length = Len(v);
            return length.RawValue == 0 ? fallback : v / length;
        }

        public static FPVector3 Min(FPVector3 a, FPVector3 b) => new FPVector3(FPMath.Min(a.X, b.X), FPMath.Min(a.Y, b.Y), FPMath.Min(a.Z, b.Z));
        public static FPVector3 Max(FPVector3 a, FPVector3 b) => new FPVector3(FPMath.Max(a.X, b.X), FPMath.Max(a.Y, b.Y), FPMath.Max(a.Z, b.Z));

        public static bool Touches(in Prim p, FPVector3 min, FPVector3 max) =>
            p.Min.X <= max.X && p.Max.X >= min.X && p.Min.Y <= max.Y && p.Max.Y >= min.Y && p.Min.Z <= max.Z && p.Max.Z >= min.Z;

        public static Prim Box(FPVector3 center, FPQuaternion rotation, FPVector3 extents)
        {
            rotation = Rot(rotation);
            var p = new Prim
            {
                IsBox = true, Center = center, Extents = extents,
                AxisX = rotation * FPVector3.Right, AxisY = rotation * FPVector3.Up, AxisZ = rotation * FPVector3.Forward,
            };
            var half = new FPVector3(
                FPMath.Abs(p.AxisX.X) * extents.X + FPMath.Abs(p.AxisY.X) * extents.Y + FPMath.Abs(p.AxisZ.X) * extents.Z,
                FPMath.Abs(p.AxisX.Y) * extents.X + FPMath.Abs(p.AxisY.Y) * extents.Y + FPMath.Abs(p.AxisZ.Y) * extents.Z,
                FPMath.Abs(p.AxisX.Z) * extents.X + FPMath.Abs(p.AxisY.Z) * extents.Y + FPMath.Abs(p.AxisZ.Z) * extents.Z);
            p.Min = center - half;
            p.Max = center + half;
            return p;
        }

        public static Prim Capsule(FPVector3 a, FPVector3 b, FP radius)
        {
            var r = new FPVector3(radius, radius, radius);
            return new Prim { A = a, B = b, Radius = radius, Min = Min(a, b) - r, Max = Max(a, b) + r };
        }

        /// <summary>The piece of a (non-compound) shape placed at a pose.</summary>
        public static Prim Place(in Shape3D shape, FPVector3 position, FPQuaternion rotation)
        {
            rotation = Rot(rotation);
            var center = position + rotation * shape.Center;
            var local = rotation * Rot(shape.Rotation);
            if (shape.Type == Shape3DType.Box) return Box(center, local, shape.Extents);
            var axis = shape.Type == Shape3DType.Capsule ? local * FPVector3.Up * shape.Extent : FPVector3.Zero;
            return Capsule(center - axis, center + axis, shape.Radius);
        }

        public static FPVector3 BoxPoint(in Prim b, FP x, FP y, FP z) => b.Center + b.AxisX * x + b.AxisY * y + b.AxisZ * z;

        /// <summary>
        /// Signed distance from a point to a box (negative inside), the nearest surface point and
        /// the outward normal there.
        /// </summary>
        public static FP PointBox(in Prim b, FPVector3 p, out FPVector3 closest, out FPVector3 normal)
        {
            var d = p - b.Center;
            FP lx = FPVector3.Dot(d, b.AxisX), ly = FPVector3.Dot(d, b.AxisY), lz = FPVector3.Dot(d, b.AxisZ);
            FP cx = FPMath.Clamp(lx, -b.Extents.X, b.Extents.X), cy = FPMath.Clamp(ly, -b.Extents.Y, b.Extents.Y), cz = FPMath.Clamp(lz, -b.Extents.Z, b.Extents.Z);
            if (cx != lx || cy != ly || cz != lz)
            {
                closest = BoxPoint(b, cx, cy, cz);
                var outside = p - closest;
                var distance = Len(outside);
                normal = distance.RawValue == 0 ? b.AxisY : outside / distance;
                return distance;
            }
            // Inside: the nearest face decides.
            FP px = b.Extents.X - FPMath.Abs(lx), py = b.Extents.Y - FPMath.Abs(ly), pz = b.Extents.Z - FPMath.Abs(lz);
            FP depth;
            if (py <= px && py <= pz) { depth = py; normal = ly >= 0 ? b.AxisY : -b.AxisY; }
            else if (px <= pz) { depth = px; normal = lx >= 0 ? b.AxisX : -b.AxisX; }
            else { depth = pz; normal = lz >= 0 ? b.AxisZ : -b.AxisZ; }
            closest = p + normal * depth;
            return -depth;
        }

        /// <summary>
        /// Signed distance from a segment to a box. The distance along the segment is convex, so a
        /// golden-section search finds its minimum.
        /// </summary>
        public static FP SegmentBox(FPVector3 a, FPVector3 b, in Prim box, out FPVector3 onSegment, out FPVector3 onBox, out FPVector3 normal)
        {
            onSegment = a;
            if (Len(b - a) < Tolerance) return PointBox(box, a, out onBox, out normal);
            FP low = 0, high = 1, golden = Milli(618);
            FP x1 = 1 - golden, x2 = golden;
            FP f1 = PointBox(box, FPVector3.Lerp(a, b, x1), out _, out _), f2 = PointBox(box, FPVector3.Lerp(a, b, x2), out _, out _);
            for (var i = 0; i < 16; i++)
            {
                if (f1 <= f2)
                {
                    high = x2; x2 = x1; f2 = f1;
                    x1 = high - (high - low) * golden;
                    f1 = PointBox(box, FPVector3.Lerp(a, b, x1), out _, out _);
                }
                else
                {
                    low = x1; x1 = x2; f1 = f2;
                    x2 = low + (high - low) * golden;
                    f2 = PointBox(box, FPVector3.Lerp(a, b, x2), out _, out _);
                }
            }
            onSegment = FPVector3.Lerp(a, b, (low + high) / 2);
            return PointBox(box, onSegment, out onBox, out normal);
        }

        /// <summary>Closest points between two segments (clamped parameters).</summary>
        public static void Segments(FPVector3 a1, FPVector3 b1, FPVector3 a2, FPVector3 b2, out FPVector3 c1, out FPVector3 c2)
        {
            var d1 = b1 - a1;
            var d2 = b2 - a2;
            var r = a1 - a2;
            FP aa = FPVector3.Dot(d1, d1), e = FPVector3.Dot(d2, d2), f = FPVector3.Dot(d2, r);
            var small = Milli(1) / 100;
            FP s, t;
            if (aa <= small && e <= small) { s = 0; t = 0; }
            else if (aa <= small) { s = 0; t = FPMath.Clamp01(f / e); }
            else
            {
                var c = FPVector3.Dot(d1, r);
                if (e <= small) { t = 0; s = FPMath.Clamp01(-c / aa); }
                else
                {
                    var bb = FPVector3.Dot(d1, d2);
                    var denominator = aa * e - bb * bb;
                    s = denominator > small ? FPMath.Clamp01((bb * f - c * e) / denominator) : FP._0;
                    t = (bb * s + f) / e;
                    if (t < 0) { t = 0; s = FPMath.Clamp01(-c / aa); }
                    else if (t > 1) { t = 1; s = FPMath.Clamp01((bb - c) / aa); }
                }
            }
            c1 = a1 + d1 * s;
            c2 = a2 + d2 * t;
        }

        /// <summary>
        /// Signed surface distance between capsule `a` (shifted by `offset`) and box or capsule
        /// `b`, with the normal from b toward a and the nearest point on b.
        /// </summary>
        public static FP Distance(in Prim a, FPVector3 offset, in Prim b, out FPVector3 normal, out FPVector3 point)
        {
            if (b.IsBox) return SegmentBox(a.A + offset, a.B + offset, b, out _, out point, out normal) - a.Radius;
            Segments(a.A + offset, a.B + offset, b.A, b.B, out var onA, out var onB);
            var gap = onA - onB;
            var length = Len(gap);
            normal = length.RawValue == 0 ? FPVector3.Up : gap / length;
            point = onB + normal * b.Radius;
            return length - a.Radius - b.Radius;
        }

        /// <summary>
        /// Conservative advancement of capsule `a` along `translation` toward `b`. The distance
        /// between convex shapes is convex in t, so both the plain step (distance over length) and
        /// the secant step from the last two samples never pass the first touch, and a distance
        /// that stops shrinking means they never touch.
        /// </summary>
        public static bool Sweep(in Prim a, FPVector3 translation, in Prim b, out FP t, out FPVector3 normal, out FPVector3 point)
        {
            var length = Len(translation);
            t = 0;
            FP previous = 0, previousT = 0;
            for (var i = 0; i < 32; i++)
            {
                var distance = Distance(a, translation * t, b, out normal, out point);
                if (distance <= Tolerance) return true;
                if (length.RawValue == 0) return false;
                var step = distance / length;
                if (i > 0)
                {
                    var closing = (previous - distance) / (t - previousT);
                    if (closing <= 0) return false;
                    step = FPMath.Max(step, (distance - Tolerance) / closing);
                }
                previous = distance;
                previousT = t;
                // At least one raw unit, so a long cast still advances.
                t += FPMath.Max(step, FP.FromRaw(1));
                if (t > 1) return false;
            }
            normal = point = default;
            return false;
        }

        public static bool RayBox(FPVector3 origin, FPVector3 translation, in Prim b, out FP t, out FPVector3 normal)
        {
            FP enter = -1000, exit = 1000;
            t = 0;
            normal = FPVector3.Up;
            var relative = origin - b.Center;
            for (var i = 0; i < 3; i++)
            {
                var axis = i == 0 ? b.AxisX : i == 1 ? b.AxisY : b.AxisZ;
                var extent = i == 0 ? b.Extents.X : i == 1 ? b.Extents.Y : b.Extents.Z;
                FP start = FPVector3.Dot(relative, axis), speed = FPVector3.Dot(translation, axis);
                if (System.Math.Abs(speed.RawValue) < 2)
                {
                    if (FPMath.Abs(start) > extent) return false;
                    continue;
                }
                FP near = (-extent - start) / speed, far = (extent - start) / speed;
                if (near > far) { var swap = near; near = far; far = swap; }
                if (near > enter) { enter = near; normal = speed > 0 ? -axis : axis; }
                if (far < exit) exit = far;
                if (enter > exit) return false;
            }
            if (exit < 0 || enter > 1) return false;
            // A ray starting inside reports a hit at its origin.
            if (enter < 0) normal = -Unit(translation, FPVector3.Up);
            t = FPMath.Max(FP._0, enter);
            return true;
        }

        static int Axes(in Prim a, in Prim b, FPVector3[] axes)
        {
            axes[0] = a.AxisX; axes[1] = a.AxisY; axes[2] = a.AxisZ;
            axes[3] = b.AxisX; axes[4] = b.AxisY; axes[5] = b.AxisZ;
            var count = 6;
            for (var i = 0; i < 3; i++)
                for (var j = 3; j < 6; j++)
                {
                    var cross = FPVector3.Cross(axes[i], axes[j]);
                    // Near-parallel edges give no separating axis of their own.
                    if (Len(cross) > Milli(10)) axes[count++] = Unit(cross, FPVector3.Up);
                }
            return count;
        }

        static FP Reach(in Prim p, FPVector3 axis) =>
            p.Extents.X * FPMath.Abs(FPVector3.Dot(axis, p.AxisX)) + p.Extents.Y * FPMath.Abs(FPVector3.Dot(axis, p.AxisY)) + p.Extents.Z * FPMath.Abs(FPVector3.Dot(axis, p.AxisZ));

        [System.ThreadStatic] static FPVector3[] _axes;

        /// <summary>
        /// Separating-axis box sweep: each axis gives the time interval where the projections
        /// overlap; the latest entry is the contact. A zero translation is a plain overlap test.
        /// </summary>
        public static bool SweepBoxes(in Prim a, FPVector3 translation, in Prim b, out FP t, out FPVector3 normal, out FP depth)
        {
            var axes = _axes ??= new FPVector3[15];
            var count = Axes(a, b, axes);
            FP enter = -1000, exit = 1000;
            depth = FP.MaxValue;
            normal = FPVector3.Up;
            t = 0;
            var entryNormal = FPVector3.Up;
            var offset = a.Center - b.Center;
            for (var i = 0; i < count; i++)
            {
                var axis = axes[i];
                FP reach = Reach(a, axis) + Reach(b, axis), start = FPVector3.Dot(offset, axis), speed = FPVector3.Dot(translation, axis);
                var overlap = reach - FPMath.Abs(start);
                if (overlap < depth) { depth = overlap; normal = start >= 0 ? axis : -axis; }
                if (System.Math.Abs(speed.RawValue) < 2)
                {
                    if (overlap <= 0) return false;
                    continue;
                }
                FP near = (-reach - start) / speed, far = (reach - start) / speed;
                if (near > far) { var swap = near; near = far; far = swap; }
                if (near > enter) { enter = near; entryNormal = speed > 0 ? -axis : axis; }
                if (far < exit) exit = far;
                if (enter >= exit) return false;
            }
            if (exit <= 0 || enter > 1) return false;
            if (enter > 0) { t = enter; normal = entryNormal; depth = 0; }
            return true;
        }

        /// <summary>
        /// Overlap of a query piece with a target piece: penetration depth, normal from the target
        /// toward the query, and a point on the target.
        /// </summary>
        public static bool Overlap(in Prim query, in Prim target, out FP depth, out FPVector3 normal, out FPVector3 point)
        {
            if (query.IsBox && target.IsBox)
            {
                var hit = SweepBoxes(query, FPVector3.Zero, target, out _, out normal, out depth);
                PointBox(target, query.Center, out point, out _);
                return hit;
            }
            FP distance;
            if (query.IsBox)
            {
                distance = Distance(target, FPVector3.Zero, query, out var outward, out point);
                normal = -outward;
            }
            else distance = Distance(query, FPVector3.Zero, target, out normal, out point);
            depth = -distance;
            return distance < 0;
        }

        /// <summary>Half size of a shape in its own space, used for bounds and inertia.</summary>
        public static FPVector3 HalfSize(in Shape3D shape)
        {
            switch (shape.Type)
            {
                case Shape3DType.Box: return shape.Extents;
                case Shape3DType.Sphere: return new FPVector3(shape.Radius, shape.Radius, shape.Radius);
                case Shape3DType.Capsule: return new FPVector3(shape.Radius, shape.Radius + shape.Extent, shape.Radius);
                case Shape3DType.Compound:
                    FPVector3 min = default, max = default;
                    var parts = shape.Compound.Shapes;
                    for (var i = 0; i < parts.Length; i++)
                    {
                        var part = Place(parts[i], FPVector3.Zero, FPQuaternion.Identity);
                        min = i == 0 ? part.Min : Min(min, part.Min);
                        max = i == 0 ? part.Max : Max(max, part.Max);
                    }
                    return (max - min) / 2;
            }
            return FPVector3.Zero;
        }
    }
}
