// Stand-in for the engine's physics: colliders, queries (rays, casts, overlaps, penetration) and CharacterController.Move.
namespace UnityEngine
{
    using System;
    using System.Collections.Generic;

    public enum QueryTriggerInteraction
    {
        UseGlobal,
        Ignore,
        Collide,
    }

    [Flags]
    public enum CollisionFlags
    {
        None = 0,
        Sides = 1,
        Above = 2,
        Below = 4,
    }

    public enum RigidbodyInterpolation
    {
        None,
        Interpolate,
    }

    public enum CollisionDetectionMode
    {
        Discrete,
        Continuous,
        ContinuousDynamic,
    }

    public struct RaycastHit
    {
        internal Collider m_Collider;

        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }

        public Collider collider => m_Collider;
        public Transform transform => m_Collider != null ? (m_Collider.attachedRigidbody != null ? m_Collider.attachedRigidbody.transform : m_Collider.transform) : null;
    }

    public class Collider : Component
    {
        internal static readonly List<Collider> all = new();

        public Collider() => all.Add(this);

        // PhysicsShape.Cached's copy of the placed shape; never cloned.
        [NonSerialized] internal PhysicsShape shape;
        [NonSerialized] internal int shapeChanges = -1;
        [NonSerialized] internal (Vector3, Vector3, int) shapeSize;

        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }

        public Rigidbody attachedRigidbody => gameObject.GetComponentInParent<Rigidbody>(true);

        public Bounds bounds => PhysicsShape.Of(this, null, null).bounds;

        internal override void OnDestroyedInternal() => all.Remove(this);
    }

    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
    }

    public class SphereCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
    }

    public class CapsuleCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;

        // 0 = X, 1 = Y, 2 = Z.
        public int direction { get; set; } = 1;
    }

    public class Rigidbody : Component
    {
        internal static readonly List<Rigidbody> all = new();
        Vector3? pendingPosition;
        Quaternion? pendingRotation;

        public Rigidbody() => all.Add(this);

        public bool isKinematic { get; set; }
        public bool useGravity { get; set; } = true;
        public Vector3 linearVelocity { get; set; }
        public RigidbodyInterpolation interpolation { get; set; }
        public CollisionDetectionMode collisionDetectionMode { get; set; }

        /// <summary>
        /// Both position and rotation read and write the transform directly, so a new value shows
        /// at once. In Unity, setting them moves the body, and the transform follows only after the
        /// next physics step.
        /// </summary>
        public Vector3 position
        {
            get => transform.position;
            set => transform.position = value;
        }

        public Quaternion rotation
        {
            get => transform.rotation;
            set => transform.rotation = value;
        }

        public void MoveRotation(Quaternion q) => pendingRotation = q;

        internal override void OnDestroyedInternal() => all.Remove(this);

        internal void Step()
        {
            if (pendingPosition.HasValue)
            {
                transform.position = pendingPosition.Value;
                pendingPosition = null;
            }

            if (pendingRotation.HasValue)
            {
                transform.rotation = pendingRotation.Value;
                pendingRotation = null;
            }
        }
    }

    public class CharacterController : Collider
    {
        public float height { get; set; } = 2f;
        public float radius { get; set; } = 0.5f;
        public Vector3 center { get; set; }
        public float slopeLimit { get; set; } = 45f;
        public float stepOffset { get; set; } = 0.3f;
        public float skinWidth { get; set; } = 0.08f;
        public float minMoveDistance { get; set; } = 0.001f;
        public bool enableOverlapRecovery { get; set; } = true;
        public bool isGrounded { get; private set; }
        public CollisionFlags collisionFlags { get; private set; }
        public Vector3 velocity { get; private set; }

        // Sweeps the upright capsule, slides along what it hits and climbs steps up to stepOffset.
        public CollisionFlags Move(Vector3 motion)
        {
            var start = transform.position;
            var flags = CollisionFlags.None;
            if (!enabled || !gameObject.activeInHierarchy)
            {
                return flags;
            }

            if (enableOverlapRecovery)
            {
                Recover();
            }

            if (motion.magnitude >= minMoveDistance)
            {
                var remaining = motion;
                var grounded = isGrounded;
                for (var iteration = 0; iteration < 6 && remaining.sqrMagnitude > 1e-10f; iteration++)
                {
                    if (!Sweep(remaining, out var hit, out var travel))
                    {
                        transform.position += remaining;
                        break;
                    }

                    var dir = remaining.normalized;
                    transform.position += dir * travel;
                    var flag = Classify(hit.point);
                    var leftover = remaining - dir * travel;
                    var steep = Vector3.Angle(Vector3.up, hit.normal) > slopeLimit;
                    var rise = hit.point.y - Feet();
                    // The rounded contact at a low edge can look walkable; the face met going forward tells a step from a slope.
                    var across = new Vector3(leftover.x, 0f, leftover.z);
                    steep |= flag == CollisionFlags.Below && rise > 1e-3f && across.sqrMagnitude > 1e-10f
                        && Vector3.Angle(Vector3.up, PhysicsShape.Of(hit.collider, null, null).FaceNormal(hit.point, across)) > slopeLimit;
                    if ((flag == CollisionFlags.Sides || (flag == CollisionFlags.Below && steep)) && rise > 1e-3f && rise <= stepOffset + 1e-3f
                        && (grounded || (flags & CollisionFlags.Below) != 0) && TryStep(leftover))
                    {
                        flags |= CollisionFlags.Below;
                        break;
                    }

                    flags |= flag;
                    var n = hit.normal;
                    if (flag != CollisionFlags.Above && Vector3.Angle(Vector3.up, n) > slopeLimit && n.y > -0.01f)
                    {
                        // Too steep to walk: it blocks like a wall.
                        var flat = new Vector3(n.x, 0f, n.z);
                        n = flat.sqrMagnitude > 1e-8f ? flat.normalized : n;
                    }
                    else if (flag == CollisionFlags.Below && leftover.y < 0f)
                    {
                        // Walkable ground holds the body: pressing down on it does not slide it along.
                        leftover.y = 0f;
                    }

                    var into = Vector3.Dot(leftover, n);
                    remaining = into < 0f ? leftover - n * into : leftover;
                }
            }

            // A move too short to sweep touches nothing new: the contacts of the last move stand.
            if (motion.magnitude >= minMoveDistance && motion.sqrMagnitude > 1e-10f)
            {
                collisionFlags = flags;
                isGrounded = (flags & CollisionFlags.Below) != 0;
            }

            velocity = Time.deltaTime > 0f ? (transform.position - start) / Time.deltaTime : Vector3.zero;
            return flags;
        }

        internal void Segment(Vector3 at, out Vector3 bottom, out Vector3 top, out float r)
        {
            var s = transform.lossyScale;
            r = radius * MathF.Max(MathF.Abs(s.x), MathF.Abs(s.z));
            var h = MathF.Max(height * MathF.Abs(s.y), 2f * r);
            var c = at + transform.rotation * Vector3.Scale(center, s);
            bottom = c - Vector3.up * (h * 0.5f - r);
            top = c + Vector3.up * (h * 0.5f - r);
        }

        float Feet()
        {
            Segment(transform.position, out var bottom, out _, out var r);
            return bottom.y - r;
        }

        CollisionFlags Classify(Vector3 point)
        {
            Segment(transform.position, out var bottom, out var top, out _);
            if (point.y <= bottom.y + 1e-3f)
            {
                return CollisionFlags.Below;
            }

            return point.y >= top.y - 1e-3f ? CollisionFlags.Above : CollisionFlags.Sides;
        }

        bool Blocks(Collider other) =>
            other != this && !other.isTrigger && !Physics.GetIgnoreLayerCollision(gameObject.layer, other.gameObject.layer) && !Physics.GetIgnoreCollision(this, other);

        // Nearest blocking hit of the skin-inflated capsule; travel stops just short of it.
        bool Sweep(Vector3 motion, out RaycastHit nearest, out float travel)
        {
            Segment(transform.position, out var a, out var b, out var r);
            var dir = motion.normalized;
            var dist = motion.magnitude;
            var inflated = r + skinWidth;
            nearest = default;
            travel = dist;
            var found = false;
            foreach (var shape in PhysicsShape.Candidates(a, b, inflated, dir, dist, Blocks))
            {
                if (!PhysicsShape.Cast(shape, a, b, inflated, dir, dist, true, out var hit))
                {
                    continue;
                }

                if (hit.distance <= 0f)
                {
                    // Already touching: only blocks motion into it.
                    var n = PhysicsShape.OverlapNormal(shape, a, b);
                    if (Vector3.Dot(n, dir) >= -1e-4f)
                    {
                        continue;
                    }

                    hit.normal = n;
                    hit.point = shape.Closest(PhysicsShape.NearestOnSegment(shape, a, b));
                }

                if (!found || hit.distance < nearest.distance)
                {
                    nearest = hit;
                    found = true;
                }
            }

            if (found)
            {
                travel = MathF.Max(0f, nearest.distance - 1e-3f);
            }

            return found;
        }

        bool TryStep(Vector3 leftover)
        {
            var horizontal = new Vector3(leftover.x, 0f, leftover.z);
            if (stepOffset <= 0f || horizontal.sqrMagnitude < 1e-8f)
            {
                return false;
            }

            var saved = transform.position;
            var up = Sweep(Vector3.up * stepOffset, out _, out var rise) ? rise : stepOffset;
            transform.position += Vector3.up * up;
            var blocked = Sweep(horizontal, out _, out var ahead);
            transform.position += horizontal.normalized * ahead;
            if (ahead < 1e-3f || (blocked && ahead < horizontal.magnitude * 0.1f))
            {
                transform.position = saved;
                return false;
            }

            // Like the engine's controller, which sees a box as its faces, the landing is judged by the face it rests on, not the rounded contact at an edge.
            if (!Sweep(Vector3.down * (up + skinWidth + 0.02f), out var ground, out var fall)
                || Vector3.Angle(Vector3.up, PhysicsShape.Of(ground.collider, null, null).FaceNormal(ground.point, Vector3.down)) > slopeLimit)
            {
                transform.position = saved;
                return false;
            }

            transform.position += Vector3.down * fall;
            return true;
        }

        void Recover()
        {
            for (var pass = 0; pass < 4; pass++)
            {
                Segment(transform.position, out var a, out var b, out var r);
                var pushed = false;
                foreach (var shape in PhysicsShape.Candidates(a, b, r, Vector3.up, 0f, Blocks))
                {
                    var d = PhysicsShape.SegmentDistance(shape, a, b, out var u) - r;
                    if (d < -1e-4f)
                    {
                        var n = shape.Normal(Vector3.LerpUnclamped(a, b, u));
                        transform.position += n * (-d + 1e-3f);
                        pushed = true;
                        Segment(transform.position, out a, out b, out r);
                    }
                }

                if (!pushed)
                {
                    return;
                }
            }
        }
    }

    internal enum ShapeKind
    {
        None,
        Box,
        Sphere,
        Capsule,
    }

    // One collider in world space: an oriented box, a sphere, or a capsule (segment a-b plus radius).
    internal struct PhysicsShape
    {
        public ShapeKind kind;
        public Collider collider;
        public Vector3 center;
        public Quaternion rotation;
        public Quaternion inverse;
        public Vector3 half;
        public Vector3 a;
        public Vector3 b;
        public float radius;
        public Bounds bounds;

        internal static PhysicsShape Of(Collider c, Vector3? position, Quaternion? rotation)
        {
            var t = c.transform;
            var pos = position ?? t.position;
            var rot = rotation ?? t.rotation;
            var s = t.lossyScale;
            var abs = new Vector3(MathF.Abs(s.x), MathF.Abs(s.y), MathF.Abs(s.z));
            var shape = new PhysicsShape { collider = c, rotation = rot, inverse = Quaternion.Inverse(rot) };
            switch (c)
            {
                case BoxCollider box:
                    shape.kind = ShapeKind.Box;
                    shape.center = pos + rot * Vector3.Scale(box.center, s);
                    shape.half = Vector3.Scale(box.size, abs) * 0.5f;
                    shape.half = new Vector3(MathF.Abs(shape.half.x), MathF.Abs(shape.half.y), MathF.Abs(shape.half.z));
                    var e = new Vector3(
                        MathF.Abs((rot * Vector3.right).x) * shape.half.x + MathF.Abs((rot * Vector3.up).x) * shape.half.y + MathF.Abs((rot * Vector3.forward).x) * shape.half.z,
                        MathF.Abs((rot * Vector3.right).y) * shape.half.x + MathF.Abs((rot * Vector3.up).y) * shape.half.y + MathF.Abs((rot * Vector3.forward).y) * shape.half.z,
                        MathF.Abs((rot * Vector3.right).z) * shape.half.x + MathF.Abs((rot * Vector3.up).z) * shape.half.y + MathF.Abs((rot * Vector3.forward).z) * shape.half.z);
                    shape.bounds = new Bounds(shape.center, e * 2f);
                    break;
                case SphereCollider sphere:
                    shape.kind = ShapeKind.Sphere;
                    shape.center = pos + rot * Vector3.Scale(sphere.center, s);
                    shape.radius = sphere.radius * MathF.Max(abs.x, MathF.Max(abs.y, abs.z));
                    shape.a = shape.b = shape.center;
                    shape.bounds = new Bounds(shape.center, Vector3.one * (shape.radius * 2f));
                    break;
                case CapsuleCollider capsule:
                {
                    shape.kind = ShapeKind.Capsule;
                    shape.center = pos + rot * Vector3.Scale(capsule.center, s);
                    var axis = capsule.direction == 0 ? Vector3.right : capsule.direction == 2 ? Vector3.forward : Vector3.up;
                    var along = capsule.direction == 0 ? abs.x : capsule.direction == 2 ? abs.z : abs.y;
                    var across = capsule.direction == 0 ? MathF.Max(abs.y, abs.z) : capsule.direction == 2 ? MathF.Max(abs.x, abs.y) : MathF.Max(abs.x, abs.z);
                    shape.radius = capsule.radius * across;
                    var halfLine = MathF.Max(0f, capsule.height * along * 0.5f - shape.radius);
                    var worldAxis = rot * axis;
                    shape.a = shape.center - worldAxis * halfLine;
                    shape.b = shape.center + worldAxis * halfLine;
                    shape.bounds = SegmentBounds(shape.a, shape.b, shape.radius);
                    break;
                }

                case CharacterController cc:
                    shape.kind = ShapeKind.Capsule;
                    cc.Segment(pos, out shape.a, out shape.b, out shape.radius);
                    shape.center = (shape.a + shape.b) * 0.5f;
                    shape.bounds = SegmentBounds(shape.a, shape.b, shape.radius);
                    break;
                default:
                    shape.kind = ShapeKind.None;
                    shape.bounds = new Bounds(pos, Vector3.zero);
                    break;
            }

            return shape;
        }

        internal static Bounds SegmentBounds(Vector3 a, Vector3 b, float r)
        {
            var bounds = new Bounds(a, Vector3.zero);
            bounds.Encapsulate(b);
            bounds.Expand(r * 2f);
            return bounds;
        }

        static Vector3 OnSegment(Vector3 a, Vector3 b, Vector3 p)
        {
            var ab = b - a;
            var len = ab.sqrMagnitude;
            return len < 1e-12f ? a : a + ab * Mathf.Clamp01(Vector3.Dot(p - a, ab) / len);
        }

        // Signed distance from p to the surface (negative inside).
        internal float Sdf(Vector3 p)
        {
            switch (kind)
            {
                case ShapeKind.Box:
                {
                    var l = inverse * (p - center);
                    var q = new Vector3(MathF.Abs(l.x) - half.x, MathF.Abs(l.y) - half.y, MathF.Abs(l.z) - half.z);
                    var outside = Vector3.Max(q, Vector3.zero).magnitude;
                    return outside + MathF.Min(MathF.Max(q.x, MathF.Max(q.y, q.z)), 0f);
                }

                case ShapeKind.Sphere:
                case ShapeKind.Capsule:
                    return (p - OnSegment(a, b, p)).magnitude - radius;
                default:
                    return float.PositiveInfinity;
            }
        }

        // The nearest point of the surface (for points inside, on the nearest face).
        internal Vector3 Closest(Vector3 p)
        {
            switch (kind)
            {
                case ShapeKind.Box:
                {
                    var l = inverse * (p - center);
                    var c = new Vector3(Mathf.Clamp(l.x, -half.x, half.x), Mathf.Clamp(l.y, -half.y, half.y), Mathf.Clamp(l.z, -half.z, half.z));
                    if (c == l)
                    {
                        var axis = InnerAxis(l);
                        c[axis] = l[axis] >= 0f ? half[axis] : -half[axis];
                    }

                    return center + rotation * c;
                }

                default:
                {
                    var s = OnSegment(a, b, p);
                    var d = p - s;
                    return s + (d.sqrMagnitude > 1e-12f ? d.normalized : Vector3.up) * radius;
                }
            }
        }

        int InnerAxis(Vector3 l)
        {
            var dx = half.x - MathF.Abs(l.x);
            var dy = half.y - MathF.Abs(l.y);
            var dz = half.z - MathF.Abs(l.z);
            return dx <= dy && dx <= dz ? 0 : dy <= dz ? 1 : 2;
        }

        // Outward surface normal nearest to p.
        internal Vector3 Normal(Vector3 p)
        {
            switch (kind)
            {
                case ShapeKind.Box:
                {
                    var l = inverse * (p - center);
                    var q = new Vector3(MathF.Abs(l.x) - half.x, MathF.Abs(l.y) - half.y, MathF.Abs(l.z) - half.z);
                    Vector3 n;
                    if (q.x > 0f || q.y > 0f || q.z > 0f)
                    {
                        var c = new Vector3(Mathf.Clamp(l.x, -half.x, half.x), Mathf.Clamp(l.y, -half.y, half.y), Mathf.Clamp(l.z, -half.z, half.z));
                        n = (l - c).normalized;
                    }
                    else
                    {
                        var axis = InnerAxis(l);
                        n = Vector3.zero;
                        n[axis] = l[axis] >= 0f ? 1f : -1f;
                    }

                    return rotation * n;
                }

                default:
                {
                    var d = p - OnSegment(a, b, p);
                    return d.sqrMagnitude > 1e-12f ? d.normalized : Vector3.up;
                }
            }
        }

        // For a point on a box's surface, the normal of the face there that most opposes dir (the top face at an edge met from above); elsewhere Normal.
        internal Vector3 FaceNormal(Vector3 p, Vector3 dir)
        {
            if (kind != ShapeKind.Box)
            {
                return Normal(p);
            }

            var l = inverse * (p - center);
            var local = inverse * dir;
            var best = Vector3.zero;
            for (var axis = 0; axis < 3; axis++)
            {
                if (MathF.Abs(l[axis]) < half[axis] - 1e-3f)
                {
                    continue;
                }

                var n = Vector3.zero;
                n[axis] = l[axis] >= 0f ? 1f : -1f;
                if (best == Vector3.zero || Vector3.Dot(n, local) < Vector3.Dot(best, local))
                {
                    best = n;
                }
            }

            return best == Vector3.zero ? Normal(p) : rotation * best;
        }

        // Minimum of the signed distance over the segment p0-p1 (convex, so a golden-section search finds it).
        internal static float SegmentDistance(in PhysicsShape s, Vector3 p0, Vector3 p1, out float u)
        {
            if ((p1 - p0).sqrMagnitude < 1e-12f)
            {
                u = 0f;
                return s.Sdf(p0);
            }

            const float g = 0.618034f;
            float lo = 0f, hi = 1f;
            var x1 = hi - g * (hi - lo);
            var x2 = lo + g * (hi - lo);
            var f1 = s.Sdf(Vector3.LerpUnclamped(p0, p1, x1));
            var f2 = s.Sdf(Vector3.LerpUnclamped(p0, p1, x2));
            for (var i = 0; i < 40 && hi - lo > 1e-4f; i++)
            {
                if (f1 <= f2)
                {
                    hi = x2;
                    x2 = x1;
                    f2 = f1;
                    x1 = hi - g * (hi - lo);
                    f1 = s.Sdf(Vector3.LerpUnclamped(p0, p1, x1));
                }
                else
                {
                    lo = x1;
                    x1 = x2;
                    f1 = f2;
                    x2 = lo + g * (hi - lo);
                    f2 = s.Sdf(Vector3.LerpUnclamped(p0, p1, x2));
                }
            }

            u = (lo + hi) * 0.5f;
            var best = s.Sdf(Vector3.LerpUnclamped(p0, p1, u));
            var e0 = s.Sdf(p0);
            var e1 = s.Sdf(p1);
            if (e0 < best)
            {
                best = e0;
                u = 0f;
            }

            if (e1 < best)
            {
                best = e1;
                u = 1f;
            }

            return best;
        }

        internal static Vector3 NearestOnSegment(in PhysicsShape s, Vector3 p0, Vector3 p1)
        {
            SegmentDistance(s, p0, p1, out var u);
            return Vector3.LerpUnclamped(p0, p1, u);
        }

        internal static Vector3 OverlapNormal(in PhysicsShape s, Vector3 p0, Vector3 p1) => s.Normal(NearestOnSegment(s, p0, p1));

        // Sweeps the capsule p0-p1 of radius r along dir; distance 0 means it starts overlapping.
        internal static bool Cast(in PhysicsShape s, Vector3 p0, Vector3 p1, float r, Vector3 dir, float maxDistance, bool reportInitial, out RaycastHit hit)
        {
            hit = default;
            if (s.kind == ShapeKind.None)
            {
                return false;
            }

            dir = dir.normalized;
            if (s.kind == ShapeKind.Box && r <= 0f && (p1 - p0).sqrMagnitude < 1e-12f)
            {
                return RayBox(s, p0, dir, maxDistance, reportInitial, out hit);
            }

            var f = SegmentDistance(s, p0, p1, out var u) - r;
            if (f <= 0f)
            {
                if (!reportInitial)
                {
                    return false;
                }

                hit.m_Collider = s.collider;
                hit.distance = 0f;
                hit.point = Vector3.zero;
                hit.normal = -dir;
                return true;
            }

            var t = 0f;
            for (var i = 0; i < 200; i++)
            {
                if (f < 1e-4f)
                {
                    var q = Vector3.LerpUnclamped(p0, p1, u) + dir * t;
                    hit.m_Collider = s.collider;
                    hit.distance = t;
                    hit.point = s.Closest(q);
                    hit.normal = s.Normal(q);
                    return true;
                }

                t += f;
                if (t > maxDistance)
                {
                    return false;
                }

                var next = SegmentDistance(s, p0 + dir * t, p1 + dir * t, out u) - r;

                // The distance is convex along the sweep: once it stops falling it never reaches zero.
                if (next >= f - 1e-7f && next > 1e-4f)
                {
                    return false;
                }

                f = next;
            }

            return false;
        }

        static bool RayBox(in PhysicsShape s, Vector3 origin, Vector3 dir, float maxDistance, bool reportInitial, out RaycastHit hit)
        {
            hit = default;
            var o = s.inverse * (origin - s.center);
            var d = s.inverse * dir;
            float tmin = float.NegativeInfinity, tmax = float.PositiveInfinity;
            var axis = -1;
            var sign = 0f;
            for (var i = 0; i < 3; i++)
            {
                if (MathF.Abs(d[i]) < 1e-9f)
                {
                    if (o[i] < -s.half[i] || o[i] > s.half[i])
                    {
                        return false;
                    }

                    continue;
                }

                var t1 = (-s.half[i] - o[i]) / d[i];
                var t2 = (s.half[i] - o[i]) / d[i];
                var near = MathF.Min(t1, t2);
                if (near > tmin)
                {
                    tmin = near;
                    axis = i;
                    sign = d[i] > 0f ? -1f : 1f;
                }

                tmax = MathF.Min(tmax, MathF.Max(t1, t2));
            }

            if (tmax < tmin || tmax < 0f || axis < 0)
            {
                return false;
            }

            if (tmin < 0f)
            {
                // Rays that start inside a collider do not hit it; casts report it at distance 0.
                if (!reportInitial)
                {
                    return false;
                }

                hit.m_Collider = s.collider;
                hit.normal = -dir;
                return true;
            }

            if (tmin > maxDistance)
            {
                return false;
            }

            var n = Vector3.zero;
            n[axis] = sign;
            hit.m_Collider = s.collider;
            hit.distance = tmin;
            hit.point = origin + dir * tmin;
            hit.normal = s.rotation * n;
            return true;
        }

        // Colliders whose bounds the swept capsule's bounds touch.
        internal static List<PhysicsShape> Candidates(Vector3 p0, Vector3 p1, float r, Vector3 dir, float distance, Func<Collider, bool> accept)
        {
            var sweep = SegmentBounds(p0, p1, r);
            if (distance > 0f && !float.IsInfinity(distance))
            {
                sweep.Encapsulate(SegmentBounds(p0 + dir.normalized * distance, p1 + dir.normalized * distance, r));
            }

            var infinite = float.IsInfinity(distance);
            var reach = ExpandBy(sweep, 1e-3f);
            var list = new List<PhysicsShape>();
            foreach (var c in Collider.all.ToArray())
            {
                if (c.m_Destroyed || !c.enabled || c.gameObject.m_IsAsset || !c.gameObject.activeInHierarchy || !accept(c))
                {
                    continue;
                }

                var shape = Cached(c);
                if (shape.kind == ShapeKind.None)
                {
                    continue;
                }

                if (!infinite && !shape.bounds.Intersects(reach))
                {
                    continue;
                }

                list.Add(shape);
            }

            return list;
        }

        // The collider's placed shape, rebuilt once any transform or the collider's own size has changed.
        static PhysicsShape Cached(Collider c)
        {
            var size = c switch
            {
                BoxCollider b => (b.center, b.size, 0),
                SphereCollider s => (s.center, new Vector3(s.radius, 0f, 0f), 1),
                CapsuleCollider k => (k.center, new Vector3(k.radius, k.height, 0f), 2 + k.direction),
                CharacterController cc => (cc.center, new Vector3(cc.radius, cc.height, 0f), 5),
                _ => default,
            };
            if (c.shapeChanges != Transform.Changes || c.shapeSize != size)
            {
                c.shape = Of(c, null, null);
                c.shapeChanges = Transform.Changes;
                c.shapeSize = size;
            }

            return c.shape;
        }

        static Bounds ExpandBy(Bounds b, float amount)
        {
            b.Expand(amount * 2f);
            return b;
        }
    }

    public static class Physics
    {
        public const int DefaultRaycastLayers = -5;
        public const int AllLayers = -1;

        static readonly HashSet<(int, int)> ignoredPairs = new();
        /// <summary>
        /// No method in this class writes ignoredLayers, so GetIgnoreLayerCollision gives false for
        /// every pair of layers. Unity answers from the project's layer collision matrix, which
        /// IgnoreLayerCollision can change at runtime.
        /// </summary>
        static readonly bool[,] ignoredLayers = new bool[32, 32];

        public static bool queriesHitTriggers { get; set; } = true;

        // Transforms are read live by every query, so there is nothing to push.
        public static void SyncTransforms()
        {
        }

        /// <summary>
        /// Each step only applies the rotation queued by MoveRotation; nothing here sets
        /// pendingPosition. Unlike Unity, it never integrates linearVelocity or gravity and
        /// resolves no contacts, so bodies that are not kinematic are never moved by the
        /// simulation.
        /// </summary>
        internal static void Simulate(float step)
        {
            foreach (var body in Rigidbody.all.ToArray())
            {
                if (!body.m_Destroyed && !body.gameObject.m_IsAsset)
                {
                    body.Step();
                }
            }
        }

        static (int, int) Pair(Collider a, Collider b)
        {
            int x = a.GetInstanceID(), y = b.GetInstanceID();
            return x < y ? (x, y) : (y, x);
        }

        public static void IgnoreCollision(Collider a, Collider b, bool ignore = true)
        {
            if (ignore)
            {
                ignoredPairs.Add(Pair(a, b));
            }
            else
            {
                ignoredPairs.Remove(Pair(a, b));
            }
        }

        public static bool GetIgnoreCollision(Collider a, Collider b) => a != null && b != null && ignoredPairs.Contains(Pair(a, b));

        public static bool GetIgnoreLayerCollision(int layer1, int layer2) => ignoredLayers[layer1 & 31, layer2 & 31];

        static Func<Collider, bool> Filter(int mask, QueryTriggerInteraction q)
        {
            var triggers = q == QueryTriggerInteraction.Collide || (q == QueryTriggerInteraction.UseGlobal && queriesHitTriggers);
            return c => (mask & (1 << c.gameObject.layer)) != 0 && (triggers || !c.isTrigger);
        }

        static List<RaycastHit> CastAll(Vector3 p0, Vector3 p1, float r, Vector3 dir, float maxDistance, int mask, QueryTriggerInteraction q, bool reportInitial)
        {
            var hits = new List<RaycastHit>();
            if (dir.sqrMagnitude < 1e-12f)
            {
                return hits;
            }

            dir = dir.normalized;
            foreach (var s in PhysicsShape.Candidates(p0, p1, r, dir, maxDistance, Filter(mask, q)))
            {
                if (PhysicsShape.Cast(s, p0, p1, r, dir, maxDistance, reportInitial, out var hit))
                {
                    hits.Add(hit);
                }
            }

            // Hits come back sorted nearest first, so the NonAlloc forms keep the nearest ones
            // when the results array is too short. Unity promises no order for its multi-hit
            // queries, so it may keep different hits.
            hits.Sort((x, y) => x.distance.CompareTo(y.distance));
            return hits;
        }

        static bool First(List<RaycastHit> hits, out RaycastHit hit)
        {
            hit = hits.Count > 0 ? hits[0] : default;
            return hits.Count > 0;
        }

        static int Fill(List<RaycastHit> hits, RaycastHit[] results)
        {
            var n = Math.Min(hits.Count, results.Length);
            for (var i = 0; i < n; i++)
            {
                results[i] = hits[i];
            }

            return n;
        }

        // Rays.
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) =>
            First(CastAll(origin, origin, 0f, direction, maxDistance, layerMask, q, false), out hitInfo);

        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) =>
            CastAll(origin, origin, 0f, direction, maxDistance, layerMask, q, false).ToArray();

        public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, RaycastHit[] results, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) =>
            Fill(CastAll(origin, origin, 0f, direction, maxDistance, layerMask, q, false), results);

        public static int RaycastNonAlloc(Ray ray, RaycastHit[] results, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) =>
            RaycastNonAlloc(ray.origin, ray.direction, results, maxDistance, layerMask, q);

        // Sphere casts: the multi-hit forms report colliders the sphere starts in at distance 0.
        public static int SphereCastNonAlloc(Vector3 origin, float radius, Vector3 direction, RaycastHit[] results, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) =>
            Fill(CastAll(origin, origin, radius, direction, maxDistance, layerMask, q, true), results);

        public static int CapsuleCastNonAlloc(Vector3 point1, Vector3 point2, float radius, Vector3 direction, RaycastHit[] results, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) =>
            Fill(CastAll(point1, point2, radius, direction, maxDistance, layerMask, q, true), results);

        // Overlaps.
        static List<Collider> OverlapSegment(Vector3 p0, Vector3 p1, float radius, int mask, QueryTriggerInteraction q)
        {
            var list = new List<Collider>();
            foreach (var s in PhysicsShape.Candidates(p0, p1, radius, Vector3.up, 0f, Filter(mask, q)))
            {
                if (PhysicsShape.SegmentDistance(s, p0, p1, out _) <= radius)
                {
                    list.Add(s.collider);
                }
            }

            return list;
        }

        static List<Collider> OverlapBoxList(Vector3 center, Vector3 halfExtents, Quaternion orientation, int mask, QueryTriggerInteraction q)
        {
            var query = new PhysicsShape { kind = ShapeKind.Box, center = center, half = Abs(halfExtents), rotation = orientation, inverse = Quaternion.Inverse(orientation) };
            var reach = query.half.magnitude;
            var list = new List<Collider>();
            foreach (var s in PhysicsShape.Candidates(center, center, reach, Vector3.up, 0f, Filter(mask, q)))
            {
                var overlap = s.kind == ShapeKind.Box
                    ? BoxPenetration(query, s, out _, out _)
                    : PhysicsShape.SegmentDistance(query, s.a, s.b, out _) <= s.radius;
                if (overlap)
                {
                    list.Add(s.collider);
                }
            }

            return list;
        }

        static Vector3 Abs(Vector3 v) => new(MathF.Abs(v.x), MathF.Abs(v.y), MathF.Abs(v.z));

        static int Fill(List<Collider> found, Collider[] results)
        {
            var n = Math.Min(found.Count, results.Length);
            for (var i = 0; i < n; i++)
            {
                results[i] = found[i];
            }

            return n;
        }

        public static int OverlapSphereNonAlloc(Vector3 position, float radius, Collider[] results, int layerMask = AllLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) =>
            Fill(OverlapSegment(position, position, radius, layerMask, q), results);

        public static int OverlapCapsuleNonAlloc(Vector3 point0, Vector3 point1, float radius, Collider[] results, int layerMask = AllLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) =>
            Fill(OverlapSegment(point0, point1, radius, layerMask, q), results);

        public static int OverlapBoxNonAlloc(Vector3 center, Vector3 halfExtents, Collider[] results, Quaternion orientation = default, int mask = AllLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) =>
            Fill(OverlapBoxList(center, halfExtents, Norm(orientation), mask, q), results);

        static Quaternion Norm(Quaternion q) => q.x == 0f && q.y == 0f && q.z == 0f && q.w == 0f ? Quaternion.identity : q;

        /// <summary>Direction and distance that move colliderA (at its given pose) out of colliderB.</summary>
        public static bool ComputePenetration(Collider colliderA, Vector3 positionA, Quaternion rotationA, Collider colliderB, Vector3 positionB, Quaternion rotationB, out Vector3 direction, out float distance)
        {
            direction = Vector3.zero;
            distance = 0f;
            var a = PhysicsShape.Of(colliderA, positionA, rotationA);
            var b = PhysicsShape.Of(colliderB, positionB, rotationB);
            if (a.kind == ShapeKind.None || b.kind == ShapeKind.None)
            {
                return false;
            }

            if (a.kind == ShapeKind.Box && b.kind == ShapeKind.Box)
            {
                if (!BoxPenetration(a, b, out var axis, out var depth) || depth <= 0f)
                {
                    return false;
                }

                direction = axis;
                distance = depth;
                return true;
            }

            if (b.kind != ShapeKind.Box)
            {
                // B is a rounded segment: measure A's distance to B's core.
                var d = PhysicsShape.SegmentDistance(a, b.a, b.b, out var u) - b.radius;
                if (d >= 0f)
                {
                    return false;
                }

                direction = -a.Normal(Vector3.LerpUnclamped(b.a, b.b, u));
                distance = -d;
                return true;
            }

            var e = PhysicsShape.SegmentDistance(b, a.a, a.b, out var v) - a.radius;
            if (e >= 0f)
            {
                return false;
            }

            direction = b.Normal(Vector3.LerpUnclamped(a.a, a.b, v));
            distance = -e;
            return true;
        }

        // Separating-axis test of two oriented boxes; axis points from b to a.
        static bool BoxPenetration(in PhysicsShape a, in PhysicsShape b, out Vector3 axis, out float depth)
        {
            axis = Vector3.zero;
            depth = float.PositiveInfinity;
            var aa = new[] { a.rotation * Vector3.right, a.rotation * Vector3.up, a.rotation * Vector3.forward };
            var ba = new[] { b.rotation * Vector3.right, b.rotation * Vector3.up, b.rotation * Vector3.forward };
            var axes = new List<Vector3>(15);
            axes.AddRange(aa);
            axes.AddRange(ba);
            foreach (var x in aa)
            {
                foreach (var y in ba)
                {
                    var c = Vector3.Cross(x, y);
                    if (c.sqrMagnitude > 1e-8f)
                    {
                        axes.Add(c.normalized);
                    }
                }
            }

            var delta = a.center - b.center;
            foreach (var n in axes)
            {
                var ra = MathF.Abs(Vector3.Dot(aa[0], n)) * a.half.x + MathF.Abs(Vector3.Dot(aa[1], n)) * a.half.y + MathF.Abs(Vector3.Dot(aa[2], n)) * a.half.z;
                var rb = MathF.Abs(Vector3.Dot(ba[0], n)) * b.half.x + MathF.Abs(Vector3.Dot(ba[1], n)) * b.half.y + MathF.Abs(Vector3.Dot(ba[2], n)) * b.half.z;
                var d = Vector3.Dot(delta, n);
                var overlap = ra + rb - MathF.Abs(d);
                if (overlap < 0f)
                {
                    return false;
                }

                if (overlap < depth)
                {
                    depth = overlap;
                    axis = d >= 0f ? n : -n;
                }
            }

            return true;
        }
    }
}
