/*
 * Runs one sweeping security camera. In play mode each LateUpdate advances a sweep clock, poses
 * the head from the eased sweep angle, and then picks a target and builds up exposure while that
 * target stays visible. Visibility means the point is inside the coverage volume, measured around
 * Origin in the horizontal CoverageRotation frame, and raycasts from Origin reach it, skipping the
 * camera's own hierarchy and the target. After CatchSeconds of unbroken sight the target's Catch
 * is called. Under ExternalSimulation, ApplyExternalState supplies the angle, exposure and capture
 * state instead, and local detection stops.
 */
using System;
using UnityEngine;

namespace RaccoonHeist.Security
{
    /// <summary>
    /// One ceiling-mounted security camera: a sweeping head, a physical lens, and a coverage volume
    /// measured from a vertical column below the mount. Coverage, sight, and capture use one shared
    /// frame. The detector is a raycast against solid obstruction colliders.
    /// </summary>
    [ExecuteAlways, DisallowMultipleComponent, RequireComponent(typeof(SecurityVisionMesh))]
    public sealed class SecurityCameraSensor : MonoBehaviour
    {
        /// <summary>
        /// Seconds of unbroken sight before TickDetection calls Catch. Exposure is elapsed divided
        /// by this, so 0.5 s of sight reads as 0.5.
        /// </summary>
        public const float CatchSeconds = 1f;

        [SerializeField] private Transform head;
        [SerializeField] private Transform lens;
        /// <summary>
        /// ApplyCameraType activates only the root at CameraType and rebinds the head and lens
        /// fields to that entry's transforms.
        /// </summary>
        [SerializeField, HideInInspector] private CameraAppearance[] cameraTypes;
        [SerializeField, HideInInspector] private int cameraType;
        [Tooltip("Optional override. Otherwise observes the active registered raccoon, including additive scenes.")]
        [SerializeField] private SecurityCameraTarget target;
        [SerializeField, Range(-180f, 180f)] private float aimYaw;
        /// <summary>
        /// Used as the pitch in ViewRotation and subtracted in CoverageCeiling, so a larger value
        /// lowers the top of coverage.
        /// </summary>
        [SerializeField, Range(-80f, 89f)] private float downwardTilt = 30f;
        /// <summary>
        /// Total width, used only when custom limits are off: 80 gives SweepStart -40 and SweepEnd
        /// 40.
        /// </summary>
        [SerializeField, Range(0f, 300f)] private float sweep = 80f;
        [Tooltip("Off: sweep equally around Aim. On: patrol between independently authored angular offsets from Aim.")]
        [SerializeField] private bool useCustomSweepLimits;
        [Tooltip("Signed degrees relative to Aim. The camera follows the numeric interval from Start to End, then returns.")]
        [SerializeField, Range(-180f, 180f)] private float sweepStartAngle = -40f;
        [SerializeField, Range(-180f, 180f)] private float sweepEndAngle = 40f;
        [Tooltip("Peak sweep speed in degrees per second. Eases smoothly at either end.")]
        [SerializeField, Range(0f, 120f)] private float sweepSpeed = 25f;
        [Tooltip("Seconds held at each end before sweeping back. Zero removes the pause.")]
        [SerializeField, Range(0f, 10f)] private float sweepEndPause = 0.5f;
        /// <summary>
        /// Fraction of one full period added to the sweep clock, so cameras with the same settings
        /// can be out of step.
        /// </summary>
        [SerializeField, Range(0f, 1f)] private float sweepPhase;
        [SerializeField, Range(10f, 140f)] private float horizontalFov = 65f;
        [SerializeField, Range(10f, 120f)] private float verticalFov = 55f;
        [SerializeField, Min(0.5f)] private float range = 12f;
        [Tooltip("Horizontal distance from the camera before coverage begins. Zero includes the floor directly beneath it. Range controls the far limit.")]
        [SerializeField, Min(0f)] private float visionDistance;
        [Tooltip("Solid colliders on these layers block sight and receive the floor projection. Triggers are ignored.")]
        [SerializeField] private LayerMask obstructionLayers = ~(1 << 2);
        [SerializeField] private Color patrolColor = new Color(1f, 0.82f, 0.52f, 0.23f);
        [SerializeField] private Color alertColor = new Color(1f, 0.13f, 0.08f, 0.42f);
        [SerializeField] private Material visionMaterial;
        [SerializeField] private bool showVision = true;

        /// <summary>
        /// Target seen on the previous tick. A different target resets elapsed.
        /// </summary>
        private SecurityCameraTarget observing;
        /// <summary>
        /// Seconds of unbroken sight on observing. Any tick without sight sets it back to zero.
        /// </summary>
        private float elapsed;
        /// <summary>
        /// Time passed to EvaluateSweepAngle in play mode. LateUpdate advances it and
        /// ApplyExternalState overwrites it.
        /// </summary>
        private float sweepClock;
        /// <summary>
        /// sensingOrigin is reused while the clock is before nextOriginCheck and the lens and mount
        /// positions match the cached ones. Setting nextOriginCheck to zero forces a fresh search.
        /// </summary>
        private Vector3 sensingOrigin;
        private Vector3 cachedLensPosition;
        private Vector3 cachedMountPosition;
        private double nextOriginCheck;
        private float externalSweepAngle;
        private float externalExposure;
        private bool externalCaught;
        /// <summary>
        /// Shared by Origin and Cast. A completely filled buffer may have dropped hits, so both
        /// then repeat the query with RaycastAll.
        /// </summary>
        private readonly RaycastHit[] hits = new RaycastHit[32];
        /// <summary>
        /// If this fills completely, IsLensBlocked reports the lens as blocked.
        /// </summary>
        private readonly Collider[] lensOverlaps = new Collider[16];
        /// <summary>
        /// -1 means no appearance has been applied, so the next ApplyCameraType rebinds head and
        /// lens.
        /// </summary>
        private int appliedCameraType = -1;

        /// <summary>Outside play mode, the sweep time to show; when negative the sweep shows its centre.</summary>
        [NonSerialized] public float EditorPreviewTime = -1f;

        /// <summary>Quantum owns exposure and sweep state; this Transform adapter must not also advance it.</summary>
        public bool ExternalSimulation { get; set; }

        /// <summary>0..1 progress toward a catch (CatchSeconds in sight), or the simulation's value under ExternalSimulation.</summary>
        public float Exposure => ExternalSimulation ? externalExposure : Mathf.Clamp01(elapsed / CatchSeconds);

        /// <summary>Whether the current target is unobstructed inside the sweeping solid cone.</summary>
        public bool HasLineOfSight { get; private set; }

        public Transform Head => head;
        /// <summary>
        /// Never below 1, so CameraType clamps to 0 when no appearances are authored.
        /// </summary>
        public int CameraTypeCount => cameraTypes != null && cameraTypes.Length > 0 ? cameraTypes.Length : 1;
        public int CameraType => Mathf.Clamp(cameraType, 0, CameraTypeCount - 1);
        public string CameraTypeName => cameraTypes != null && cameraTypes.Length > 0 ? cameraTypes[CameraType].name : "Wall arm";

        [Serializable]
        private sealed class CameraAppearance
        {
            public string name;
            public GameObject root;
            public Transform head;
            public Transform lens;
        }

        /// <summary>
        /// The lens may be authored behind surrounding geometry. Search for world cover between the
        /// lens and the mount column at lens height, and start coverage just outside the nearest hit.
        /// The result is cached briefly while the lens and mount stay put.
        /// </summary>
        public Vector3 Origin
        {
            get
            {
                // Without a lens, the component's own position stands in for it.
                Vector3 lensPosition = lens != null ? lens.position : transform.position;
                // The mount column at lens height; this is the origin when nothing lies in
                // between.
                Vector3 mount = new Vector3(transform.position.x, lensPosition.y, transform.position.z);
                double now = Time.realtimeSinceStartupAsDouble;
                // Cache hit: same positions and still inside the 0.2 s window.
                if (now < nextOriginCheck && lensPosition == cachedLensPosition && mount == cachedMountPosition)
                    return sensingOrigin;

                cachedLensPosition = lensPosition;
                cachedMountPosition = mount;
                // Recomputed at least every 0.2 s even when nothing moves, so colliders added or
                // moved later are picked up.
                nextOriginCheck = now + 0.2;
                sensingOrigin = mount;

                Vector3 delta = mount - lensPosition;
                float length = delta.magnitude;
                // The lens sits on the column, so there is nothing to search between them.
                if (length < 0.001f)
                    return sensingOrigin;

                int count = Physics.RaycastNonAlloc(
                    lensPosition, delta / length, hits, length, obstructionLayers,
                    QueryTriggerInteraction.Ignore);
                RaycastHit[] found = hits;
                // A full buffer may have cut off hits, so the query is repeated without a limit.
                if (count == hits.Length)
                {
                    found = Physics.RaycastAll(
                        lensPosition, delta / length, length, obstructionLayers, QueryTriggerInteraction.Ignore);
                    count = found.Length;
                }

                float nearest = float.PositiveInfinity;
                for (int index = 0; index < count; ++index)
                {
                    // Hits on the camera's own hierarchy or on any registered target are skipped.
                    // Of the rest, only the nearest one is kept.
                    if (Ignore(found[index].transform, null) || found[index].distance >= nearest) continue;
                    // Pushed 0.025 units off the surface along its normal, so later rays and the
                    // lens overlap test don't start inside that collider.
                    sensingOrigin = found[index].point + found[index].normal * 0.025f;
                    nearest = found[index].distance;
                }

                return sensingOrigin;
            }
        }

        /// <summary>Fixed heading around Unity's vertical axis.</summary>
        public float AimYaw => aimYaw;

        /// <summary>Depression below the wall's outward heading. Zero aims perpendicular to the wall.</summary>
        public float Tilt => downwardTilt;

        public float Sweep => sweep;
        public bool UsesCustomSweepLimits => useCustomSweepLimits;
        /// <summary>
        /// With custom limits off these mirror each other: sweep 80 gives -40..40.
        /// </summary>
        public float SweepStart => useCustomSweepLimits ? sweepStartAngle : -sweep * 0.5f;
        public float SweepEnd => useCustomSweepLimits ? sweepEndAngle : sweep * 0.5f;
        public float SweepEndPause => sweepEndPause;
        public float Speed => sweepSpeed;
        public float HorizontalFov => horizontalFov;
        public float VerticalFov => verticalFov;
        public float Range => range;
        public float VisionDistance => visionDistance;
        public Material VisionMaterial => visionMaterial;
        public bool ShowVision => showVision && isActiveAndEnabled;

        /// <summary>
        /// Full alert colour once caught. Otherwise the colour blends by exposure, so exposure 0.5
        /// gives the halfway colour.
        /// </summary>
        public Color VisionColor => Color.Lerp(patrolColor, alertColor, ExternalSimulation
            ? (externalCaught ? 1f : Exposure) : ((observing != null && observing.IsCaught) ? 1f : Exposure));

        /// <summary>Fixed ceiling heading, projected horizontally. The physical lens may sit behind cover.</summary>
        public Quaternion Heading
        {
            get
            {
                // If forward is within about 5.7° of vertical (squared length under 0.01), the
                // transform's up is projected instead.
                Vector3 horizontal = Vector3.ProjectOnPlane(transform.forward, Vector3.up);
                if (horizontal.sqrMagnitude < 0.01f)
                    horizontal = Vector3.ProjectOnPlane(transform.up, Vector3.up);
                return Quaternion.LookRotation(horizontal.normalized, Vector3.up);
            }
        }

        /// <summary>
        /// Same as ViewRotation with a sweep angle of zero.
        /// </summary>
        public Quaternion RestRotation =>
            Heading * Quaternion.Euler(0f, aimYaw, 0f) * Quaternion.Euler(downwardTilt, 0f, 0f);

        /// <summary>
        /// The rendered head rotation, including the downward pitch. Coverage tests use
        /// CoverageRotation instead.
        /// </summary>
        public Quaternion ViewRotation =>
            Heading * Quaternion.Euler(0f, aimYaw + SweepAngle, 0f) * Quaternion.Euler(downwardTilt, 0f, 0f);

        /// <summary>
        /// Horizontal rotation only. This is the shared frame of reference for coverage and
        /// obstruction tests; it must not inherit the camera's downward pitch.
        /// </summary>
        public Quaternion CoverageRotation => Heading * Quaternion.Euler(0f, aimYaw + SweepAngle, 0f);

        public float SweepAngle
        {
            get
            {
                // Play mode reads either the external angle or the local clock. The editor shows
                // the preview time, or 0 (Aim itself) when no preview is set.
                if (Application.IsPlaying(gameObject))
                    return ExternalSimulation ? externalSweepAngle : EvaluateSweepAngle(sweepClock);
                return EditorPreviewTime >= 0f ? EvaluateSweepAngle(EditorPreviewTime) : 0f;
            }
        }

        /// <summary>
        /// Traverses the numeric angular interval directly from Start to End and back, regardless of
        /// whether Start is numerically greater than End, holding at each end for the pause.
        /// </summary>
        public float EvaluateSweepAngle(float time)
        {
            float start = SweepStart;
            float end = SweepEnd;
            float width = Mathf.Abs(end - start);
            // A sweep that is too narrow or too slow stands still: at Start with custom limits, at
            // Aim otherwise.
            if (width < 0.01f || sweepSpeed <= 0f) return useCustomSweepLimits ? start : 0f;

            // Duration of one leg. A cosine ease has peak speed width·π/(2·half), so solving for
            // half makes the peak equal sweepSpeed. For example, 80° at 25°/s gives half ≈ 5.03 s.
            float half = width * Mathf.PI / (2f * sweepSpeed);
            float pause = Mathf.Max(0f, sweepEndPause);
            // Two legs plus two pauses: with the values above and a 0.5 s pause, the period is
            // about 11.05 s.
            float period = (half + pause) * 2f;
            // In symmetric mode, starting a quarter of a leg in makes the cosine factor 0.5 at
            // time zero. The sweep therefore begins at the centre, moving toward End.
            float offset = useCustomSweepLimits ? 0f : half * 0.5f;
            // Negative time counts as zero. The phase shifts by a fraction of the period, and
            // Repeat wraps the result into [0, period).
            float clock = Mathf.Repeat(Mathf.Max(0f, time) + offset + sweepPhase * period, period);
            if (clock < half)
                return Mathf.Lerp(start, end, 0.5f - 0.5f * Mathf.Cos(Mathf.PI * clock / half));
            clock -= half;
            // Hold at End.
            if (clock < pause) return end;
            clock -= pause;
            if (clock < half)
                return Mathf.Lerp(end, start, 0.5f - 0.5f * Mathf.Cos(Mathf.PI * clock / half));
            // Remaining pause, held at Start.
            return start;
        }

        private void OnEnable()
        {
            // Each enable starts over: no exposure, the sweep at time zero, and the origin and
            // appearance recomputed.
            elapsed = 0f;
            sweepClock = 0f;
            nextOriginCheck = 0d;
            appliedCameraType = -1;
        }

        private void OnDisable()
        {
            elapsed = 0f;
            // While disabled there is no sight or preview. The head is posed once more so it stops
            // drawing a stale preview angle.
            HasLineOfSight = false;
            EditorPreviewTime = -1f;
            ApplyPose();
        }

        private void OnValidate()
        {
            // Inspector edits invalidate the cached origin and appearance, so they take effect on
            // the next pose.
            nextOriginCheck = 0d;
            appliedCameraType = -1;
            cameraType = CameraType;
            range = Mathf.Max(0.5f, range);
            // Clamped after range so the near limit can never pass the far limit.
            visionDistance = Mathf.Clamp(visionDistance, 0f, range);
            sweep = Mathf.Clamp(sweep, 0f, 300f);
            sweepSpeed = Mathf.Clamp(sweepSpeed, 0f, 120f);
            sweepStartAngle = Mathf.Clamp(sweepStartAngle, -180f, 180f);
            sweepEndAngle = Mathf.Clamp(sweepEndAngle, -180f, 180f);
            sweepEndPause = Mathf.Clamp(sweepEndPause, 0f, 10f);
            horizontalFov = Mathf.Clamp(horizontalFov, 10f, 140f);
            verticalFov = Mathf.Clamp(verticalFov, 10f, 120f);
            downwardTilt = Mathf.Clamp(downwardTilt, -80f, 89f);
        }

        private void LateUpdate()
        {
            // In external mode only the pose is refreshed; the clock and detection are left to the
            // simulation.
            if (Application.IsPlaying(gameObject) && ExternalSimulation)
            {
                ApplyPose();
                return;
            }
            // The clock advances first, so detection below tests the same angle the head was just
            // posed at.
            if (Application.IsPlaying(gameObject)) sweepClock += Time.deltaTime;
            ApplyPose();
            if (Application.IsPlaying(gameObject)) TickDetection(Time.deltaTime);
        }

        /// <summary>
        /// Deterministic Quantum displays retain Transform assets and GameObject roots, while the
        /// simulation supplies sweep time, exposure, capture state, and sweep angle. The adapter reads
        /// no SecurityCameraTarget for exposure.
        /// </summary>
        public void ApplyExternalState(float time, float exposure, bool caught, float angle)
        {
            // Switches to external mode. Nothing in this class switches back unless
            // ExternalSimulation is cleared.
            ExternalSimulation = true;
            sweepClock = time;
            // Exposure is clamped to 0..1 before it feeds Exposure and VisionColor.
            externalExposure = Mathf.Clamp01(exposure);
            externalCaught = caught;
            externalSweepAngle = angle;
            ApplyPose();
        }

        public void ApplyPose()
        {
            ApplyCameraType();
            if (head != null) head.rotation = ViewRotation;
        }

        private void ApplyCameraType()
        {
            // Does nothing without appearances or when the selected one is already applied.
            if (cameraTypes == null || cameraTypes.Length == 0 || appliedCameraType == CameraType) return;
            appliedCameraType = CameraType;
            for (int index = 0; index < cameraTypes.Length; ++index)
            {
                // Only roots whose active state differs are toggled.
                if (cameraTypes[index].root != null && cameraTypes[index].root.activeSelf != (index == appliedCameraType))
                    cameraTypes[index].root.SetActive(index == appliedCameraType);
            }
            head = cameraTypes[appliedCameraType].head;
            lens = cameraTypes[appliedCameraType].lens;
            // A new lens moves Origin, so the cache is dropped.
            nextOriginCheck = 0d;
        }

        private void TickDetection(float deltaTime)
        {
            SecurityCameraTarget current = target;
            // A missing override falls back to the first live registered target.
            if (current == null)
            {
                for (int index = 0; index < SecurityCameraTarget.Active.Count; ++index)
                    if (SecurityCameraTarget.Active[index] != null && SecurityCameraTarget.Active[index].isActiveAndEnabled)
                    { current = SecurityCameraTarget.Active[index]; break; }
            }

            // Switching targets restarts the exposure count.
            if (current != observing) { observing = current; elapsed = 0f; }
            HasLineOfSight = current != null && current.isActiveAndEnabled && CanSee(current);
            // deltaTime is floored at zero. Any tick without sight resets elapsed, so sight must
            // be continuous. At 60 fps that is about 60 visible frames.
            elapsed = HasLineOfSight ? elapsed + Mathf.Max(0f, deltaTime) : 0f;
            // This fires on every tick past the threshold. Catch returns at once when the target
            // is already caught.
            if (HasLineOfSight && elapsed >= CatchSeconds) current.Catch(this);
        }

        /// <summary>
        /// A point is covered only in front of the camera, between the vision distance and the range,
        /// within the horizontal field of view, and below the elliptical ceiling for its direction.
        /// </summary>
        public bool ContainsPoint(Vector3 point)
        {
            // Local frame: z points along the swept heading with no pitch, and y is world up.
            Vector3 local = Quaternion.Inverse(CoverageRotation) * (point - Origin);
            if (local.z < 0f) return false;
            // The near limit uses the horizontal distance, while the far limit uses full 3D
            // distance.
            float horizontalDistance = new Vector2(local.x, local.z).magnitude;
            if (horizontalDistance < visionDistance || local.sqrMagnitude > range * range) return false;
            // A point straight above or below Origin has no defined direction, so it is treated as
            // dead ahead.
            float yaw = horizontalDistance > 0.0001f ? Mathf.Atan2(local.x, local.z) * Mathf.Rad2Deg : 0f;
            // horizontalFov 65 accepts yaw within ±32.5°.
            if (Mathf.Abs(yaw) > horizontalFov * 0.5f) return false;
            // Elevation in degrees above the horizontal plane through Origin. Only the upper bound
            // is tested against it.
            float vertical = Mathf.Atan2(local.y, horizontalDistance) * Mathf.Rad2Deg;
            return vertical <= CoverageCeiling(yaw);
        }

        public float CoverageCeiling(float yaw)
        {
            // 0 on the centre line and ±1 at the horizontal edges of the field of view.
            float rimOffset = yaw / (horizontalFov * 0.5f);
            // An elliptical top edge. With tilt 30 and verticalFov 55, the ceiling is -30 + 27.5 =
            // -2.5° at yaw 0 and falls to -30° at the edges. It is capped at 90°.
            return Mathf.Min(90f, -downwardTilt + verticalFov * 0.5f * Mathf.Sqrt(Mathf.Max(0f, 1f - rimOffset * rimOffset)));
        }

        /// <summary>A covered target still requires one unobstructed body/head/backpack sample.</summary>
        public bool CanSee(SecurityCameraTarget subject)
        {
            // A blocked lens fails every sample before any ray is cast.
            if (subject == null || !subject.isActiveAndEnabled || IsLensBlocked()) return false;
            Bounds bounds = subject.BodyBounds;
            // Samples, in order: the bounds centre, 65% of the way up the extents, and 60% of the
            // depth extent along the subject's forward. The first visible one ends the check.
            return VisibleSample(bounds.center, subject)
                || VisibleSample(bounds.center + Vector3.up * bounds.extents.y * 0.65f, subject)
                || VisibleSample(bounds.center + subject.transform.forward * bounds.extents.z * 0.6f, subject);
        }

        private bool VisibleSample(Vector3 point, SecurityCameraTarget subject)
        {
            // Coverage is tested first, and the obstruction ray runs only for covered points. The
            // ray ignores the subject's own colliders.
            if (!ContainsPoint(point)) return false;
            Vector3 delta = point - Origin;
            return !Cast(delta.normalized, delta.magnitude, out _, subject);
        }

        /// <summary>Nearest authored obstruction, excluding sensor-self and triggers.</summary>
        public bool Cast(Vector3 direction, float distance, out RaycastHit nearest,
                         SecurityCameraTarget ignoredTarget = null)
        {
            // Fast path: nothing is hit, or the first hit isn't ignored, so the answer follows
            // directly.
            if (!Physics.Raycast(Origin, direction, out nearest, distance, obstructionLayers,
                                 QueryTriggerInteraction.Ignore))
                return false;
            // The first hit was ignorable, so every hit is gathered and the nearest one not
            // ignored is chosen.
            if (!Ignore(nearest.transform, ignoredTarget)) return true;
            int count = Physics.RaycastNonAlloc(Origin, direction, hits, distance, obstructionLayers,
                                                QueryTriggerInteraction.Ignore);
            RaycastHit[] found = hits;
            if (count == hits.Length)
            {
                found = Physics.RaycastAll(Origin, direction, distance, obstructionLayers,
                                           QueryTriggerInteraction.Ignore);
                count = found.Length;
            }
            // Stays default when every hit is ignored, and the method then returns false.
            nearest = default;
            float best = float.PositiveInfinity;
            for (int index = 0; index < count; ++index)
            {
                Transform candidate = found[index].transform;
                if (Ignore(candidate, ignoredTarget)) continue;
                if (found[index].distance >= best) continue;
                nearest = found[index]; best = found[index].distance;
            }
            return best < float.PositiveInfinity;
        }

        /// <summary>
        /// The camera's own hierarchy is always skipped. With a target given, only that target's
        /// hierarchy is skipped; otherwise any registered target is.
        /// </summary>
        private bool Ignore(Transform candidate, SecurityCameraTarget ignoredTarget) =>
            candidate.IsChildOf(transform)
            || (ignoredTarget != null ? candidate.IsChildOf(ignoredTarget.transform) : IsPlayer(candidate));

        /// <summary>Overlap of solid cover with the sensing origin blocks the camera's sight.</summary>
        public bool IsLensBlocked()
        {
            // A 0.015-unit sphere at Origin; any solid cover touching it counts as blocking.
            int count = Physics.OverlapSphereNonAlloc(Origin, 0.015f, lensOverlaps, obstructionLayers,
                                                      QueryTriggerInteraction.Ignore);
            if (count == lensOverlaps.Length) return true; // fail closed rather than report a deceptive clear lens
            // Overlaps with the camera itself or any registered target don't block.
            for (int index = 0; index < count; ++index)
                if (!lensOverlaps[index].transform.IsChildOf(transform) && !IsPlayer(lensOverlaps[index].transform))
                    return true;
            return false;
        }

        private static bool IsPlayer(Transform candidate)
        {
            // True when the transform is inside any non-null registered target's hierarchy.
            for (int index = 0; index < SecurityCameraTarget.Active.Count; ++index)
                if (SecurityCameraTarget.Active[index] != null && candidate.IsChildOf(SecurityCameraTarget.Active[index].transform))
                    return true;
            return false;
        }
    }
}
