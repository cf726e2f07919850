using UnityEngine;

namespace RaccoonHeist
{
    /// <summary>
    /// The engine-side twin of the simulation's HeistTraversal, with the same probes and thresholds
    /// in float and UnityEngine.Physics. On its own it senses walls, the ceiling, steps and slope
    /// for RaccoonMotor and shrinks the capsule under low ceilings. Under the simulation it keeps
    /// the posture QuantumRaccoonView pushes to it.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class RaccoonTraversal : MonoBehaviour
    {
        /// <summary>WallClearance when nothing ahead limits movement, as in the simulation.</summary>
        public const float NoLimit = 100f;
        // The simulation's capsule heights: standing, and fully crouched under a ceiling.
        private const float StandingHeight = 0.62f, CrouchedHeight = 0.485f;

        [SerializeField] private CharacterController capsule;
        [SerializeField] private LayerMask layers = ~0;
        [Tooltip("Step height at which the stride is fully shortened, like the locomotion data's MaximumStep."), SerializeField, Min(0.01f)] private float maximumStep = 0.19f;
        [Tooltip("Share of the speed kept at full narrowness. 1 matches the simulation, which does not slow a squeeze."), SerializeField, Range(0.3f, 1f)] private float squeezeSpeed = 1f;

        private readonly RaycastHit[] hits = new RaycastHit[16];
        private readonly Collider[] overlaps = new Collider[16];
        private Vector3 wallNormal;
        private float bendWeight;
        private bool external;

        public float SpeedMultiplier => Mathf.Lerp(1f, squeezeSpeed, Narrowness);
        /// <summary>0 standing, 1 at the fully crouched height.</summary>
        public float Crouch { get; private set; }
        /// <summary>Height of the step ahead, zero when there is none within step range.</summary>
        public float StepHeight { get; private set; }
        /// <summary>How far movement may continue along the resolved direction; NoLimit when free.</summary>
        public float WallClearance { get; private set; } = NoLimit;
        public float Narrowness { get; private set; }
        public Vector3 SupportNormal { get; private set; } = Vector3.up;
        public float BodyOffset { get; private set; }
        /// <summary>Positive when the nearer side wall is on the right, negative on the left.</summary>
        public float WallBias { get; private set; }
        public float Height { get; private set; } = StandingHeight;
        /// <summary>
        /// The stride shortening of the simulation's locomotion: narrow, crouched or stepping poses
        /// shorten it to 0.72.
        /// </summary>
        public float StrideScale => Mathf.Lerp(1f, 0.72f, Mathf.Clamp01(Mathf.Max(Mathf.Max(Narrowness, Crouch), StepHeight / maximumStep)));

        private void Awake()
        {
            if (capsule == null) capsule = GetComponent<CharacterController>();
            if (capsule != null) Height = capsule.height;
            Crouch = Mathf.InverseLerp(StandingHeight, CrouchedHeight, Height);
        }

        /// <summary>
        /// Senses this frame's surroundings for a move along the planar `direction` at `speed`.
        /// Under the simulation nothing is sensed and the pushed posture stays.
        /// </summary>
        public void Sample(Vector3 direction, float speed, bool grounded, float dt)
        {
            if (external || capsule == null || dt <= 0f) return;
            // Smoothing factor per step, so sensed values settle over roughly a twelfth of a
            // second.
            float blend = Mathf.Clamp01(12f * dt);
            Vector3 center = Bottom();
            Vector3 ahead = Vector3.ProjectOnPlane(capsule.transform.forward, Vector3.up).normalized;
            Vector3 right = Vector3.Cross(Vector3.up, ahead);
            float leftWall = 0.55f, rightWall = 0.55f, clearance = 0.82f;
            // Side walls and the ceiling are probed from one point ahead of the centre and one
            // behind, keeping the nearest result.
            for (int side = 0; side < 2; side++)
            {
                Vector3 origin = center + Vector3.up * 0.3f + ahead * (side == 0 ? 0.2f : -0.22f);
                if (Cast(origin, 0.055f, -right, 0.55f, out _, out float left)) leftWall = Mathf.Min(leftWall, left);
                if (Cast(origin, 0.055f, right, 0.55f, out _, out float rightSide)) rightWall = Mathf.Min(rightWall, rightSide);
                if (Cast(origin, 0.1f, Vector3.up, 0.62f, out RaycastHit ceiling, out _) && ceiling.normal.y < -0.3f)
                    clearance = Mathf.Min(clearance, ceiling.point.y - center.y - 0.035f);
            }
            Narrowness = Mathf.Lerp(Narrowness, 1f - Mathf.InverseLerp(0.58f, 0.9f, leftWall + rightWall), blend);
            WallBias = Mathf.Lerp(WallBias, Mathf.Clamp((leftWall - rightWall) / 0.55f, -1f, 1f), blend);
            // Height moves toward the clearance at a fixed rate. Shrinking is always allowed;
            // growing only if the taller capsule fits, so the raccoon stays crouched under a low
            // ceiling.
            float height = Mathf.MoveTowards(Height, Mathf.Clamp(clearance, CrouchedHeight, StandingHeight), dt * 0.9f);
            if (height <= Height || Occupy(center, height)) SetHeight(height);
            Crouch = Mathf.InverseLerp(StandingHeight, CrouchedHeight, Height);

            WallClearance = NoLimit;
            bendWeight = 0f;
            // Looks for a steep wall ahead that faces against the input. The probe reach grows
            // with speed.
            if (grounded && direction.sqrMagnitude > 0.1f &&
                Cast(center + Vector3.up * (Height / 2f + 0.08f), 0.07f, direction, 0.4f + speed * 0.22f, out RaycastHit contactHit, out float contact) &&
                Mathf.Abs(contactHit.normal.y) < 0.4f && Vector3.Dot(contactHit.normal, direction) < -0.15f)
            {
                Vector3 above = contactHit.point + direction * 0.08f;
                above.y = center.y + 0.24f;
                // A ledge the raccoon can stand on, just past the contact and no higher than a
                // step, does not limit movement.
                bool walkable = Cast(above, 0f, Vector3.down, 0.27f, out RaycastHit upperHit, out _) &&
                                upperHit.normal.y >= 0.669f && upperHit.point.y <= center.y + 0.19f;
                if (!walkable)
                {
                    float continuation = Mathf.Max(0f, contact - (capsule.radius - 0.07f) - 0.015f);
                    wallNormal = Vector3.ProjectOnPlane(contactHit.normal, Vector3.up).normalized;
                    Vector3 tangent = direction - wallNormal * Vector3.Dot(direction, wallNormal);
                    // Continue across a shallow corner only on a clear tangent.
                    if (continuation < 0.35f && tangent.sqrMagnitude >= 0.16f)
                    {
                        bendWeight = 1f - Mathf.InverseLerp(0.02f, 0.35f, continuation);
                        // Converts the free gap into distance along the bent direction by dividing
                        // by its approach toward the wall. The divisor is floored.
                        continuation /= Mathf.Max(0.02f, -Vector3.Dot(ResolveDirection(direction), wallNormal));
                        if (bendWeight >= 0.99f) continuation = NoLimit;
                    }
                    WallClearance = continuation;
                }
            }

            Vector3 travel = ResolveDirection(direction);
            float step = 0f, slope = 0f;
            Vector3 normal = Vector3.up;
            if (grounded)
            {
                if (Ground(center + ahead * 0.24f, out Vector3 aheadPoint) && Ground(center - ahead * 0.26f, out Vector3 behind) &&
                    Ground(center - right * 0.13f, out Vector3 leftPoint) && Ground(center + right * 0.13f, out Vector3 rightPoint) &&
                    Mathf.Abs(aheadPoint.y - behind.y) < 0.6f)
                {
                    // The cross product of the front-back and left-right spans gives the ground
                    // normal. Steep results fall back to up.
                    normal = Vector3.Cross(aheadPoint - behind, rightPoint - leftPoint).normalized;
                    if (normal.y < 0.4f) normal = Vector3.up;
                    slope = Mathf.Clamp((aheadPoint.y + behind.y + leftPoint.y + rightPoint.y) / 4f - center.y, -0.08f, 0.08f);
                }
                if (travel.sqrMagnitude > 0.1f && Ground(center + travel * Mathf.Clamp(0.22f + speed * 0.07f, 0.22f, 0.42f), out Vector3 forwardPoint))
                {
                    float difference = forwardPoint.y - center.y;
                    // Only rises within step range are reported. Drops and tall obstacles leave it
                    // at zero.
                    if (difference > 0.025f && difference <= 0.19f) step = difference;
                }
            }
            BodyOffset = Mathf.Lerp(BodyOffset, slope, blend);
            StepHeight = Mathf.Lerp(StepHeight, step, blend);
            SupportNormal = Vector3.Lerp(SupportNormal, normal, blend).normalized;
        }

        /// <summary>
        /// Bends `direction` along the wall found by the last Sample, more the closer the wall.
        /// Without such a wall it is returned unchanged.
        /// </summary>
        public Vector3 ResolveDirection(Vector3 direction)
        {
            if (bendWeight <= 0f || direction.sqrMagnitude <= 0.1f) return direction;
            Vector3 tangent = direction - wallNormal * Vector3.Dot(direction, wallNormal);
            return tangent.sqrMagnitude < 0.16f ? direction : Vector3.Lerp(direction, tangent.normalized, bendWeight).normalized;
        }

        /// <summary>
        /// Takes the posture the simulation sensed. From then on Sample senses nothing, so these
        /// values stay until the next push.
        /// </summary>
        public void ApplyExternalPosture(float crouch, float narrowness, float wallBias, float bodyOffset, float stepHeight, Vector3 supportNormal, float height)
        {
            external = true;
            Crouch = crouch; Narrowness = narrowness; WallBias = wallBias; BodyOffset = bodyOffset; StepHeight = stepHeight;
            // A zero normal (a component that was never sensed) reads as flat ground.
            SupportNormal = supportNormal.sqrMagnitude > 0.0001f ? supportNormal.normalized : Vector3.up;
            WallClearance = NoLimit; bendWeight = 0f;
            if (height > 0f) SetHeight(height);
        }

        private Vector3 Bottom() => capsule.transform.TransformPoint(capsule.center) - Vector3.up * (capsule.height * 0.5f);

        private void SetHeight(float height)
        {
            Height = height;
            if (capsule == null) return;
            // The capsule keeps its bottom in place, so the feet stay on the ground while it
            // shrinks or grows.
            Vector3 center = capsule.center;
            center.y += (height - capsule.height) * 0.5f;
            capsule.center = center;
            capsule.height = height;
        }

        /// <summary>
        /// The nearest hit that is neither the raccoon itself nor already overlapping the cast
        /// start. A zero radius casts a ray. On a miss, `travelled` is the full distance.
        /// </summary>
        private bool Cast(Vector3 start, float radius, Vector3 direction, float distance, out RaycastHit hit, out float travelled)
        {
            hit = default;
            travelled = distance;
            int count = radius > 0f
                ? Physics.SphereCastNonAlloc(start, radius, direction, hits, distance, layers, QueryTriggerInteraction.Ignore)
                : Physics.RaycastNonAlloc(start, direction, hits, distance, layers, QueryTriggerInteraction.Ignore);
            bool found = false;
            for (int i = 0; i < count; i++)
            {
                var candidate = hits[i];
                if (candidate.distance <= distance * 0.001f || IsSelf(candidate.collider) || found && candidate.distance >= travelled) continue;
                hit = candidate;
                travelled = candidate.distance;
                found = true;
            }
            return found;
        }

        /// <summary>
        /// Whether a capsule `height` tall fits on `bottom`. It is slightly narrower and shorter
        /// than the body, so walls and floors being touched do not count as occupied.
        /// </summary>
        private bool Occupy(Vector3 bottom, float height)
        {
            float radius = Mathf.Max(0.01f, capsule.radius - 0.03f);
            Vector3 lower = bottom + Vector3.up * (0.015f + radius);
            Vector3 upper = bottom + Vector3.up * Mathf.Max(0.015f + radius, height - 0.005f - radius);
            int count = Physics.OverlapCapsuleNonAlloc(lower, upper, radius, overlaps, layers, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < count; i++) if (!IsSelf(overlaps[i])) return false;
            return true;
        }

        /// <summary>A ray from above down to below `p`. It counts only fairly flat surfaces as ground.</summary>
        private bool Ground(Vector3 p, out Vector3 point)
        {
            bool found = Cast(p + Vector3.up * 0.4f, 0f, Vector3.down, 0.85f, out RaycastHit hit, out _) && hit.normal.y > 0.55f;
            point = hit.point;
            return found;
        }

        private bool IsSelf(Collider other) => other.transform.IsChildOf(capsule.transform);
    }
}
