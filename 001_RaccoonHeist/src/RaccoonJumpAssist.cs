/*
 * Plans an assisted forward jump onto raised ground with physics queries shaped like the player's
 * CharacterController. TryPlan probes ahead and slightly to either side, and accepts a flat, fully
 * supported landing within the rise limits that the capsule can occupy. It then asks BuildArc for
 * a parabola whose sampled capsule sweeps touch only the player's own colliders, retrying from
 * short backsteps when that fails. A Plan keeps its landing in the surface's local space, and
 * RefreshPlan re-checks that landing and rebuilds the arc from a new start.
 */
using UnityEngine;

namespace RaccoonHeist {
  /// <summary>
  /// Ordinary Unity collision pre-pass for forward jumps onto raised terrain and props.
  /// </summary>
  [DisallowMultipleComponent]
  public sealed class RaccoonJumpAssist : MonoBehaviour {
    /// <summary>Contact and parabola selected from a single ordinary physics solve.</summary>
    public struct Plan {
      public Collider surface;
      public Vector3 start;
      public Vector3 initialLanding;
      /// <summary>
      /// The landing is stored in the surface's local space, so Landing follows the collider if it
      /// moves after planning.
      /// </summary>
      public Vector3 localLanding;
      public float liftSpeed;
      public float gravity;
      public float duration;

      /// <summary>
      /// When the surface is destroyed, disabled or inactive, Landing falls back to the world point
      /// stored at planning.
      /// </summary>
      public bool HasSurface =>
        surface != null && surface.enabled && surface.gameObject.activeInHierarchy;

      public Vector3 Landing => HasSurface
        ? surface.transform.TransformPoint(localLanding)
        : initialLanding;

      public Vector3 Direction =>
        Vector3.ProjectOnPlane(initialLanding - start, Vector3.up).normalized;

      public Vector3 Position(float time) {
        float t = Mathf.Clamp(time, 0f, duration);
        float progress = t / duration;
        // Smoothstep easing: progress 0.25 gives 0.15625 and 0.5 gives 0.5, so horizontal speed
        // peaks at 1.5 times its average at mid-flight.
        float blend = progress * progress * (3f - 2f * progress);
        Vector3 target = Landing;
        Vector3 point = Vector3.Lerp(start, target, blend);
        // Height is the ballistic curve from start plus the landing's vertical drift since
        // planning, scaled by the blend. BuildArc sizes the ballistic part to end exactly at
        // initialLanding.y, so at duration the point reaches the current Landing height.
        point.y = start.y + liftSpeed * t - 0.5f * gravity * t * t +
          (target.y - initialLanding.y) * blend;
        return point;
      }

      public float VerticalSpeed(float time) =>
        liftSpeed - gravity * Mathf.Clamp(time, 0f, duration);
    }

    [Header("Reach")]
    [SerializeField, Min(0.1f)] private float minimumRise = 0.25f;
    [SerializeField, Min(0.2f)] private float maximumRise = 1.4f;
    [SerializeField, Min(0.5f)] private float maximumDistance = 2.3f;
    /// <summary>
    /// Side probes are tried this many degrees to each side of the requested direction.
    /// </summary>
    [SerializeField, Range(0f, 25f)] private float aimAssistanceAngle = 10f;
    [Tooltip("Room to gather before jumping when pressed beneath an overhanging edge.")]
    [SerializeField, Range(0f, 0.4f)] private float maximumBackstep = 0.3f;

    [Header("Landing")]
    [SerializeField, Range(0f, 45f)] private float maximumLandingSlope = 38f;
    [SerializeField, Min(0f)] private float edgeMargin = 0.07f;
    [SerializeField, Min(0.01f)] private float landingClearance = 0.03f;

    [Header("Arc")]
    [SerializeField, Min(0.1f)] private float apexClearance = 0.3f;
    [SerializeField, Min(0.5f)] private float maximumLift = 1.9f;
    /// <summary>
    /// Compared against 1.5 times the average horizontal speed, which is the peak of the smoothstep
    /// easing.
    /// </summary>
    [SerializeField, Min(1f)] private float maximumHorizontalSpeed = 5.5f;

    [SerializeField] private CharacterController capsule;

    private readonly RaycastHit[] hits = new RaycastHit[32];
    private readonly Collider[] overlaps = new Collider[24];

    private void Awake() {
      if (capsule != null) return;
      Debug.LogError("RaccoonJumpAssist requires its player CharacterController.", this);
      enabled = false;
    }

    /// <summary>Plans from this frame's pre-collision player position before ordinary capsule collision.</summary>
    public bool TryPlan(Vector3 start, Vector3 direction, float gravity, LayerMask layers,
        out Plan plan) {
      plan = default;
      // Gravity must be positive because BuildArc takes square roots of it and divides by it.
      if (!isActiveAndEnabled || capsule == null || gravity <= 0f) return false;

      direction = Vector3.ProjectOnPlane(direction, Vector3.up).normalized;
      if (direction.sqrMagnitude < 0.5f) return false;

      // Nearer distances are tried first, each straight ahead, then left, then right, and the
      // first success wins. With maximumDistance 2.3 the probes run from 0.45 to 2.21 m in twelve
      // steps.
      for (float advance = 0.45f; advance <= maximumDistance; advance += 0.16f)
      for (int turn = 0; turn < 3; turn++) {
        float angle = turn == 0 ? 0f : turn == 1 ? -aimAssistanceAngle : aimAssistanceAngle;
        Vector3 forward = Quaternion.AngleAxis(angle, Vector3.up) * direction;
        Vector3 probe = start + forward * advance + Vector3.up * (maximumRise + 0.3f);
        if (!Ground(probe, maximumRise + 0.5f, layers, out RaycastHit contact) ||
            Vector3.Angle(contact.normal, Vector3.up) > maximumLandingSlope) continue;

        float rise = contact.point.y - FootY(start);
        // This root position puts the feet landingClearance above the contact.
        Vector3 landing = contact.point + Vector3.up * (landingClearance - FootOffset);
        if (rise >= minimumRise && rise <= maximumRise
            && Supported(contact, forward, layers)
            && CanOccupy(landing, layers)) {
          if (BuildArc(start, landing, contact.collider, gravity, layers, out plan)) return true;

          // An overhanging edge can leave no vertical head clearance at the player's
          // current centre. Re-collide a few centimetres behind the ordinary jump root;
          // nothing is changed unless that revised root completes a clear parabola.
          for (float backstep = 0.1f; backstep <= maximumBackstep + 0.001f; backstep += 0.1f) {
            Vector3 launch = start - forward * backstep;
            // The backed-up ground must sit within 0.1 of the current foot height and be flat and
            // supported like a landing.
            if (!Ground(launch + Vector3.up * 0.25f, 0.45f, layers, out RaycastHit backed)
                || Mathf.Abs(backed.point.y - FootY(start)) > 0.1f
                || Vector3.Angle(backed.normal, Vector3.up) > maximumLandingSlope
                || !Supported(backed, forward, layers)) continue;

            launch.y = backed.point.y - FootOffset + 0.02f;
            if (CanOccupy(launch, layers)
                && BuildArc(launch, landing, contact.collider, gravity, layers, out plan))
              return true;
          }
        }
      }
      return false;
    }

    /// <summary>
    /// Revalidates committed landing geometry while preserving the original target. If the surface or
    /// probe moves, the caller should cancel rather than greedily redirect a live committed launch.
    /// </summary>
    public bool RefreshPlan(ref Plan plan, Vector3 start, LayerMask layers) {
      // Rejects a vanished surface or a landing that has drifted more than 0.5 m from where it was
      // planned.
      if (!plan.HasSurface || (plan.Landing - plan.initialLanding).sqrMagnitude > 0.25f) return false;
      Vector3 landing = plan.Landing;
      if (!CanOccupy(landing, layers)) return false;

      // The planned surface must still lie directly under the landing capsule.
      if (!Ground(landing + Vector3.up * 0.15f, 0.3f, layers, out RaycastHit contact)
          || contact.collider != plan.surface
          || !Supported(contact, plan.Direction, layers)) return false;
      // The rebuilt plan records the current landing as its initialLanding, so later drift is
      // measured from this refresh. On failure the caller's plan is reset to default, because it
      // is the out argument.
      return BuildArc(start, landing, plan.surface, plan.gravity, layers, out plan);
    }

    private bool BuildArc(Vector3 start, Vector3 end, Collider surface, float gravity,
        LayerMask layers, out Plan plan) {
      plan = default;
      float rise = end.y - start.y;
      // Rise is measured root to root here, so landingClearance is allowed on top of maximumRise.
      if (rise < 0f || rise > maximumRise + landingClearance ||
          Vector3.ProjectOnPlane(end - start, Vector3.up).magnitude > maximumDistance) return false;

      // Never shorten the first thrust; extra clearance stays inside the existing jump height.
      for (int step = 0; step < 4; step++) {
        float apex = rise + apexClearance + step * 0.18f;
        if (apex > maximumLift) break;
        float liftSpeed = Mathf.Sqrt(2f * gravity * apex);
        // Time up to the apex plus the fall from the apex to the landing height. Example with
        // gravity 20, rise 1.0, horizontal 2.0 and apexClearance 0.3: apex 1.3 gives duration
        // 0.534 and peak speed 5.62, over 5.5. The next step then tries apex 1.48, which gives
        // duration 0.604 and peak speed 4.97.
        float duration = liftSpeed / gravity + Mathf.Sqrt(2f * (apex - rise) / gravity);
        float horizontal = Vector3.ProjectOnPlane(end - start, Vector3.up).magnitude;
        if (1.5f * horizontal / duration > maximumHorizontalSpeed) continue;

        Plan candidate = new Plan {
          start = start,
          initialLanding = end,
          surface = surface,
          localLanding = surface.transform.InverseTransformPoint(end),
          gravity = gravity, liftSpeed = liftSpeed, duration = duration
        };
        if (!ClearArc(candidate, layers)) continue;
        plan = candidate;
        return true;
      }
      return false;
    }

    private bool Supported(RaycastHit centre, Vector3 forward, LayerMask layers) {
      Vector3 side = Vector3.Cross(Vector3.up, forward);
      float offset = capsule.radius + edgeMargin;
      for (int index = 0; index < 4; index++) {
        // Indices 0 to 3 sample ahead, behind, right and left of the centre, at the capsule radius
        // plus edgeMargin.
        Vector3 sample = (index < 2 ? forward : side) * (index % 2 == 0 ? offset : -offset);
        // A missing, foreign, stepped or steep sample rejects the landing.
        if (!Ground(centre.point + sample + Vector3.up * 0.2f, 0.4f, layers, out RaycastHit hit)
            || hit.collider != centre.collider
            || Mathf.Abs(hit.point.y - centre.point.y) > 0.16f
            || Vector3.Angle(hit.normal, Vector3.up) > maximumLandingSlope) return false;
      }
      return true;
    }

    private bool ClearArc(Plan plan, LayerMask layers) {
      Vector3 previous = plan.start;
      // The arc is checked in twenty segments: each is capsule-cast from the previous sample, then
      // the new sample is overlap-checked.
      for (int sample = 1; sample <= 20; sample++) {
        Vector3 point = plan.Position(plan.duration * sample / 20f);
        Vector3 move = point - previous;
        CapsuleAt(previous, out Vector3 lower, out Vector3 upper, out float radius);
        int count = Physics.CapsuleCastNonAlloc(lower, upper, radius, move.normalized, hits,
          move.magnitude, layers, QueryTriggerInteraction.Ignore);
        // A full buffer may hide further hits, so it counts as blocked.
        if (count == hits.Length) return false;
        for (int index = 0; index < count; index++)
          if (!IsSelf(hits[index].collider)) return false;

        if (!CanOccupy(point, layers)) return false;
        previous = point;
      }
      return true;
    }

    private bool CanOccupy(Vector3 position, LayerMask layers) {
      CapsuleAt(position, out Vector3 lower, out Vector3 upper, out float radius);
      int count = Physics.OverlapCapsuleNonAlloc(lower, upper, radius, overlaps, layers,
        QueryTriggerInteraction.Ignore);
      if (count == overlaps.Length) return false;
      for (int index = 0; index < count; index++)
        if (!IsSelf(overlaps[index])) return false;
      return true;
    }

    private void CapsuleAt(Vector3 position, out Vector3 lower, out Vector3 upper, out float radius) {
      Vector3 centre = position + transform.TransformVector(capsule.center);
      float half = Mathf.Max(0f, capsule.height * 0.5f - capsule.radius);
      lower = centre - Vector3.up * half;
      upper = centre + Vector3.up * half;
      radius = Mathf.Max(0.05f, capsule.radius - capsule.skinWidth * 0.5f);
    }

    // Closest-hit resolution selects the supporting surface; a full buffer is rejected rather than trusted.
    private bool Ground(Vector3 origin, float distance, LayerMask layers, out RaycastHit nearest) {
      nearest = default;
      int count = Physics.RaycastNonAlloc(origin, Vector3.down, hits, distance, layers,
        QueryTriggerInteraction.Ignore);
      if (count == hits.Length) return false;
      float minimum = float.PositiveInfinity;
      for (int index = 0; index < count; index++) {
        // RaycastNonAlloc returns hits unordered, so the nearest hit that is not the player's own
        // is searched for.
        if (IsSelf(hits[index].collider) || hits[index].distance >= minimum) continue;
        nearest = hits[index]; minimum = nearest.distance;
      }
      return minimum < float.PositiveInfinity;
    }

    /// <summary>
    /// This is the vertical offset from the root to the feet, taken from the controller's center
    /// and height without transform scale.
    /// </summary>
    private float FootOffset => capsule.center.y - capsule.height * 0.5f;
    private float FootY(Vector3 root) => root.y + FootOffset;
    private bool IsSelf(Collider other) => other.transform.IsChildOf(transform);
  }
}
