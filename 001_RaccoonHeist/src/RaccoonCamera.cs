/*
 * Drives one Unity camera through a CinemachineBrain in manual update, picking among a third
 * person orbit camera and two orthographic overhead cameras by priority. Update reads input to
 * cycle the view and to integrate yaw and pitch. LateUpdate reapplies settings when dirty, moves
 * the shared tracking pivot, eases field of view and arm length, calls brain.ManualUpdate, then
 * fixes the clip plane and layers any exit transition started by BlendFrom. Render pipeline
 * callbacks shift linear fog and URP shadow cascade splits only while an orthographic frame with a
 * negative near plane renders, then restore them. Raycast helpers test player probes against a
 * ground plane and feed a once-per-frame eased reveal value.
 */
using Unity.Cinemachine;
using Unity.Cinemachine.TargetTracking;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;

namespace RaccoonHeist
{
    /// <summary>
    /// Owns three permanent Cinemachine cameras on one rotation pivot: a dynamic third person view,
    /// a geometry-accurate orthographic overview, and a true isometric orthographic perspective.
    /// Views blend from the current camera pose when the setting changes during play.
    /// </summary>
    [ExecuteAlways]
    [DefaultExecutionOrder(-150)]
    [DisallowMultipleComponent]
    [RequireComponent(typeof(Camera), typeof(CinemachineBrain))]
    public sealed class RaccoonCamera : MonoBehaviour
    {
        public enum CameraView { ThirdPerson, TopDown, Isometric }

        [Header("References")]
        [SerializeField] private Transform target;
        [SerializeField] private RaccoonMotor motor;
        [SerializeField] private RaccoonInput input;
        /// <summary>
        /// Shared Follow target of all three virtual cameras; LateUpdate puts it at target plus
        /// pivotOffset, rotated to the current pitch and yaw.
        /// </summary>
        [SerializeField] private Transform trackingPivot;
        /// <summary>
        /// Configure switches it to manual update, so the output camera only moves when LateUpdate
        /// calls ManualUpdate.
        /// </summary>
        [SerializeField] private CinemachineBrain brain;
        [SerializeField] private CinemachineCamera thirdPersonCamera;
        [SerializeField] private CinemachineCamera topDownCamera;
        [SerializeField] private CinemachineCamera isometricCamera;

        [Header("View")]
        [Tooltip("Switch at edit time or during play. Only one view is active at a time.")]
        [SerializeField] private CameraView view = CameraView.ThirdPerson;
        /// <summary>
        /// Yaw in degrees of the top-down camera, also used by PlanarRight as the movement heading
        /// once that view has settled.
        /// </summary>
        [SerializeField] private float topDownHeading;
        /// <summary>
        /// Read only in Configure as the EaseInOut default blend, so a change applies on the next
        /// reconfiguration.
        /// </summary>
        [SerializeField, Min(0f)] private float blendTime = .45f;

        [Header("Third person")]
        [SerializeField] private Vector3 pivotOffset = new(0f, .58f, 0f);
        /// <summary>
        /// Base arm length; sprinting adds up to .18 and interior mode pulls it toward 1.4.
        /// </summary>
        [SerializeField, Min(.2f)] private float distance = 2.8f;
        [SerializeField] private float startingPitch = 16f;
        /// <summary>
        /// X is the lower and Y the upper pitch in degrees, clamped in Update only while in third
        /// person.
        /// </summary>
        [SerializeField] private Vector2 pitchLimits = new(-25f, 68f);
        /// <summary>
        /// Damping time for the third person arm (its vertical axis uses 1.5 times this) and for
        /// all three axes of the overhead follows.
        /// </summary>
        [SerializeField, Min(.01f)] private float followTime = .07f;
        [SerializeField, Range(30f, 100f)] private float fieldOfView = 58f;
        /// <summary>
        /// Extra degrees added at full sprint, scaled by the sprint blend computed in LateUpdate.
        /// </summary>
        [SerializeField, Range(0f, 15f)] private float sprintFov = 5f;

        [Tooltip("Player meshes protected from the dissolve and used to center its opening.")]
        [SerializeField] private SkinnedMeshRenderer[] visibilityRenderers;
        [Tooltip("Head and torso bones tested for camera obstruction. These trigger the circular reveal; they do not shape it.")]
        [SerializeField] private Transform[] visibilityProbes;

        [Header("Top down")]
        [SerializeField, Min(1f)] private float topDownHeight = 12f;
        [SerializeField, Min(1f)] private float topDownSize = 5.5f;

        [Header("Isometric")]
        [SerializeField, Min(1f)] private float isometricDistance = 14f;
        [SerializeField, Min(1f)] private float isometricSize = 4.5f;
        [SerializeField] private float isometricHeading = 45f;
        [SerializeField, Range(15f, 75f)] private float isometricPitch = 35.264f;

        [Header("Overhead visibility")]
        [Tooltip("Extends the orthographic view behind the camera so nearby roofs and walls are not sliced by its near plane.")]
        [SerializeField, Min(1f)] private float overheadClipClearance = 150f;

        [Header("Scenery reveal")]
        [Tooltip("Dissolve scenery around the player in every camera view, including third person.")]
        [SerializeField] private bool showOccludedPlayer = true;
        [Tooltip("Seconds for the circular opening to expand and fade obstructing scenery.")]
        [SerializeField, Min(0f)] private float revealInDuration = .30f;
        [Tooltip("Seconds for the opening to shrink and restore scenery when the view clears.")]
        [SerializeField, Min(0f)] private float revealOutDuration = .22f;

        [Header("Look")]
        [SerializeField, Min(0f)] private float mouseSensitivity = .12f;
        [SerializeField, Min(0f)] private float stickDegreesPerSecond = 155f;
        /// <summary>
        /// Seconds since the last look or recenter input before autoRecenter may turn the camera.
        /// </summary>
        [SerializeField, Min(0f)] private float recenterDelay = 1.6f;
        [SerializeField] private bool invertY;
        [Tooltip("Automatically turns the camera behind the animal while moving. Leave off for independent manual orbit.")]
        [SerializeField] private bool autoRecenter;

        private CinemachineThirdPersonFollow thirdPersonBody;
        /// <summary>
        /// Degrees; Update wraps yaw to 0 to 360 and clamps pitch. lastLook is the Time.time of the
        /// last manual look or recenter.
        /// </summary>
        private float yaw, pitch, lastLook;
        /// <summary>
        /// A jump above 5 units (square magnitude 25) between LateUpdates is treated as a teleport
        /// and snaps the rig.
        /// </summary>
        private Vector3 lastTargetPosition;
        /// <summary>
        /// settingsDirty starts true so the first LateUpdate with references runs Configure.
        /// </summary>
        private bool initialized, settingsDirty = true;
        private CameraView appliedView;
        /// <summary>
        /// Fog values saved in BeginCameraRendering and written back in EndCameraRendering;
        /// fogAdjusted guards the restore.
        /// </summary>
        private bool fogAdjusted;
        private float savedFogStart, savedFogEnd;
        /// <summary>
        /// Non-null while cascade splits are changed, and it also stops a second adjustment before
        /// the restore.
        /// </summary>
        private UniversalRenderPipelineAsset adjustedShadowPipeline;
        private float savedCascade2Split;
        private Vector2 savedCascade3Split;
        private Vector3 savedCascade4Split;
        /// <summary>
        /// Exit transition state written by BlendFrom; returnDuration above zero means a transition
        /// is running in LateUpdate.
        /// </summary>
        private float returnElapsed, returnDuration;
        private Vector3 returnPosition;
        private Quaternion returnRotation;
        private Matrix4x4 returnProjection;
        private bool interiorMode;
        /// <summary>
        /// interiorBlend runs 0 to 1; interiorHold is the seconds the interior look lingers after
        /// interior mode is turned off.
        /// </summary>
        private float interiorBlend, interiorHold;
        /// <summary>
        /// Hits beyond 32 per ray are not returned by RaycastNonAlloc and so are not examined.
        /// </summary>
        private readonly RaycastHit[] revealHits = new RaycastHit[32];
        /// <summary>
        /// Frame of the last reveal step; -1 lets the next call step at once.
        /// </summary>
        private int revealFrame = -1;
        private float revealProgress;
        /// <summary>
        /// Consulted after the physics hits in RevealProbeBlocked; null entries are skipped.
        /// </summary>
        internal System.Collections.Generic.IReadOnlyList<QuantumVehicleView> VehicleOccluders;

        /// <summary>
        /// Turning the mode on also arms a .25 second hold, which LateUpdate only counts down while
        /// the mode is off, so the interior look outlasts a brief off switch.
        /// </summary>
        public void SetInteriorMode(bool value)
        {
            interiorMode = value;
            if (value) interiorHold = .25f;
        }

        /// <summary>
        /// Snaps this camera to the source pose and projection now; LateUpdate then blends from
        /// that captured state toward Cinemachine's output over the given seconds. With seconds at
        /// or below zero no transition runs and the next LateUpdate overwrites the snap.
        /// </summary>
        public void BlendFrom(Camera source, float seconds)
        {
            returnPosition = source.transform.position;
            returnRotation = source.transform.rotation;
            returnProjection = source.projectionMatrix;
            returnElapsed = 0f;
            returnDuration = seconds;
            transform.SetPositionAndRotation(returnPosition, returnRotation);
            // A projection set this way stays until ResetProjectionMatrix, which LateUpdate calls
            // every frame before it reapplies the blended matrix.
            GetComponent<Camera>().projectionMatrix = returnProjection;
        }

        public CameraView View
        {
            get => view;
            // Marking dirty makes LateUpdate rerun Configure, which moves the priorities so the
            // brain blends to the new view.
            set { view = value; settingsDirty = true; }
        }

        public bool ShowOccludedPlayer => showOccludedPlayer;
        public SkinnedMeshRenderer[] VisibilityRenderers => visibilityRenderers;

        /// <summary>
        /// Steps the shared reveal once per frame no matter how many callers ask, so the first
        /// call's flag decides that frame's direction. Each step is the unscaled delta capped at
        /// .05, divided by the duration: at 60 fps with .30 s that is about .056, roughly 18 frames
        /// to fully open. Unscaled time keeps it moving at any time scale; the result is eased with
        /// SmoothStep.
        /// </summary>
        internal float UpdateSceneryReveal(bool obstructed)
        {
            if (revealFrame != Time.frameCount)
            {
                revealFrame = Time.frameCount;
                float duration = obstructed ? revealInDuration : revealOutDuration;
                revealProgress = Mathf.MoveTowards(revealProgress, obstructed ? 1f : 0f,
                    duration > 0f ? Mathf.Min(Time.unscaledDeltaTime, 0.05f) / duration : 1f);
            }
            return Mathf.SmoothStep(0f, 1f, revealProgress);
        }

        /// <summary>
        /// Closes the opening at once and lets the next call step immediately.
        /// </summary>
        private void ResetSceneryReveal()
        {
            revealProgress = 0f;
            revealFrame = -1;
        }

        /// <summary>
        /// With no probes the fallback point is tested; otherwise the first four non-null probes
        /// are, returning true at the first blocked one. If all of them are null the result is
        /// false without using the fallback.
        /// </summary>
        public bool IsViewObstructed(Camera camera, Vector3 fallbackPoint)
        {
            if (visibilityProbes == null || visibilityProbes.Length == 0)
                return RevealProbeBlocked(camera, fallbackPoint);
            for (int i = 0; i < Mathf.Min(visibilityProbes.Length, 4); i++)
                if (visibilityProbes[i] != null && RevealProbeBlocked(camera, visibilityProbes[i].position))
                    return true;
            return false;
        }

        /// <summary>
        /// Points outside the viewport, or behind a perspective camera, count as not blocked.
        /// Orthographic cameras skip the depth check because their negative near plane still draws
        /// points behind the camera position.
        /// </summary>
        private bool RevealProbeBlocked(Camera camera, Vector3 point)
        {
            Vector3 viewport = camera.WorldToViewportPoint(point);
            if ((!camera.orthographic && viewport.z <= 0f) || viewport.x < 0f || viewport.x > 1f ||
                viewport.y < 0f || viewport.y > 1f)
                return false;

            Ray ray = camera.ViewportPointToRay(viewport);
            // Length along the ray up to the probe's depth, stopping .06 short so a surface at the
            // probe itself is not reached; at or before the origin nothing can block.
            float distance = Vector3.Dot(point - ray.origin, ray.direction) - .06f;
            if (distance <= 0f) return false;

            // Uses the camera's culling mask so only layers it draws can block, and ignores
            // triggers.
            int count = Physics.RaycastNonAlloc(ray, revealHits, distance, camera.cullingMask,
                QueryTriggerInteraction.Ignore);
            Vector4 groundPlane = RevealGroundPlane;
            for (int h = 0; h < count; h++)
            {
                RaycastHit hit = revealHits[h];
                // Colliders under the motor belong to the player and never block it.
                if (hit.collider == null || (motor != null && hit.collider.transform.IsChildOf(motor.transform)))
                    continue;
                // Small objects are sorted like avatars, but they are not cutaway scenery.
                if (hit.collider.GetComponentInParent<QuantumVehicleView>() != null) continue;
                Vector4 point4 = new(hit.point.x, hit.point.y, hit.point.z, 1f);
                // The plane's normal has unit length, so the dot is the signed height above the
                // ground; only hits more than .10 above it count, which keeps the floor the player
                // stands on from opening the reveal.
                if (Vector4.Dot(groundPlane, point4) > .10f)
                    return true;
            }
            // Vehicles are skipped above and tested here with their own check against the same
            // ray, length and plane.
            if (VehicleOccluders != null)
                for (int i = 0; i < VehicleOccluders.Count; i++)
                    if (VehicleOccluders[i] != null &&
                        VehicleOccluders[i].BlocksSceneryReveal(ray, distance, camera.cullingMask, groundPlane))
                        return true;
            return false;
        }

        /// <summary>
        /// Plane packed as normal and -normal·point, so its dot with (x, y, z, 1) gives signed
        /// height. The ground normal is used only when grounded with normal.y above .5, else world
        /// up. Example: flat ground with the motor at y 2 gives (0, 1, 0, -2); a hit at 2.05 scores
        /// .05, one at 2.5 scores .5.
        /// </summary>
        public Vector4 RevealGroundPlane
        {
            get
            {
                Vector3 point = motor != null ? motor.transform.position :
                                target != null ? target.position : transform.position;
                Vector3 normal = motor != null && motor.IsGrounded && motor.GroundNormal.y > .5f
                    ? motor.GroundNormal.normalized : Vector3.up;
                return new Vector4(normal.x, normal.y, normal.z, -Vector3.Dot(normal, point));
            }
        }

        /// <summary>
        /// Right axis for movement input. Once settled it comes from the configured heading, so
        /// damping does not wobble it; yaw 90 gives (0, 0, -1).
        /// </summary>
        public Vector3 PlanarRight
        {
            get
            {
                // During a transition, movement follows the camera's actual blended orientation;
                // the configured heading applies only once the view has settled.
                if (initialized && appliedView == view && brain != null && !brain.IsBlending && returnDuration <= 0f)
                {
                    float heading = view == CameraView.ThirdPerson ? yaw :
                                    view == CameraView.TopDown ? topDownHeading : isometricHeading;
                    return Quaternion.Euler(0f, heading, 0f) * Vector3.right;
                }

                // Otherwise the live camera right is flattened, and yaw is used only when that
                // flattened vector is near zero.
                Vector3 flat = Vector3.ProjectOnPlane(transform.right, Vector3.up);
                return flat.sqrMagnitude > .001f ? flat.normalized : Quaternion.Euler(0f, yaw, 0f) * Vector3.right;
            }
        }

        /// <summary>
        /// In Unity's left-handed axes right crossed with up points forward: yaw 0 gives (1, 0, 0)
        /// × up = (0, 0, 1).
        /// </summary>
        public Vector3 PlanarForward => Vector3.Cross(PlanarRight, Vector3.up);
        /// <summary>
        /// All eight references must be set; otherwise OnEnable stops after subscribing, and
        /// SnapToTarget and LateUpdate do nothing.
        /// </summary>
        private bool HasReferences => target != null && motor != null && input != null &&
            trackingPivot != null && brain != null && thirdPersonCamera != null && topDownCamera != null && isometricCamera != null;

        /// <summary>
        /// Runs in edit mode too. Player renderers get _OcclusionProtected set to 1 through a
        /// read-modify-write of their property block, keeping their other per-renderer values, and
        /// Clear stops one renderer's block leaking into the next. The render callbacks subscribed
        /// here are removed in OnDisable.
        /// </summary>
        private void OnEnable()
        {
            ResetSceneryReveal();
            if (visibilityRenderers != null)
            {
                var properties = new MaterialPropertyBlock();
                foreach (SkinnedMeshRenderer renderer in visibilityRenderers)
                {
                    if (renderer == null) continue;
                    renderer.GetPropertyBlock(properties);
                    properties.SetFloat("_OcclusionProtected", 1f);
                    renderer.SetPropertyBlock(properties);
                    properties.Clear();
                }
            }
            RenderPipelineManager.beginCameraRendering += BeginCameraRendering;
            RenderPipelineManager.endCameraRendering += EndCameraRendering;
            settingsDirty = true;
            if (!HasReferences) return;
            Configure();
            SnapToTarget();
        }

        /// <summary>
        /// Inspector edits are picked up by the next LateUpdate, in edit mode as well.
        /// </summary>
        private void OnValidate() => settingsDirty = true;

        // Cinemachine has already constructed the shared camera's projection matrix when
        // its brain finishes manual update. Apply orthographic depth overrides before
        // beginCameraRendering, which is when SRP consumes that camera data.
        private void BeginCameraRendering(ScriptableRenderContext context, Camera camera)
        {
            // Acts only for the brain's output camera when it is orthographic with a negative near
            // plane, the overhead case.
            if (brain == null || camera != brain.OutputCamera || !camera.orthographic || camera.nearClipPlane >= 0f)
                return;

            // Cascades are adjusted before the fog check, so shadows change even without linear
            // fog.
            AdjustShadowCascades(camera);

            if (!RenderSettings.fog || RenderSettings.fogMode != FogMode.Linear)
                return;

            savedFogStart = RenderSettings.fogStartDistance;
            savedFogEnd = RenderSettings.fogEndDistance;
            // Both fog distances shift by the gap between the .06 near plane and the negative one:
            // with near -150 the gap is 150.06, so a fog start of 10 becomes 160.06.
            float delta = .06f - camera.nearClipPlane;
            RenderSettings.fogStartDistance = savedFogStart + delta;
            RenderSettings.fogEndDistance = savedFogEnd + delta;
            fogAdjusted = true;
        }

        private void EndCameraRendering(ScriptableRenderContext context, Camera camera)
        {
            // Both restores do nothing when no adjustment was made.
            if (brain == null || camera != brain.OutputCamera) return;
            RestoreFog();
            RestoreShadowCascades();
        }

        /// <summary>
        /// Changes the shared URP asset in place and needs two or more cascades; the old splits are
        /// kept for RestoreShadowCascades.
        /// </summary>
        private void AdjustShadowCascades(Camera camera)
        {
            var pipeline = GraphicsSettings.currentRenderPipeline as UniversalRenderPipelineAsset;
            if (pipeline == null || pipeline.shadowCascadeCount < 2 || adjustedShadowPipeline != null) return;

            // Cascades never extend past the far clip plane.
            float maximumDistance = Mathf.Min(pipeline.shadowDistance, camera.farClipPlane);
            if (maximumDistance <= 0f) return;

            adjustedShadowPipeline = pipeline;
            savedCascade2Split = pipeline.cascade2Split;
            savedCascade3Split = pipeline.cascade3Split;
            savedCascade4Split = pipeline.cascade4Split;

            // Overdraw ortho's near plane for rendering, but keep the cascade slice starting at
            // the player's original depth. Restore the original splits after the shared camera.
            float range = maximumDistance - camera.nearClipPlane;
            // Remaps split fractions from 0 to the maximum onto near plane to the maximum.
            // Example: near -150, maximum 50 gives range 200, start .75, scale .25; a split of .25
            // becomes .8125, which is -150 + .8125 × 200 = 12.5, the same depth as .25 × 50.
            float start = -camera.nearClipPlane / range;
            float scale = maximumDistance / range;
            // Only the split field matching the cascade count is changed.
            switch (pipeline.shadowCascadeCount)
            {
                case 2:
                    pipeline.cascade2Split = start + savedCascade2Split * scale;
                    break;
                case 3:
                    pipeline.cascade3Split = Vector2.one * start + savedCascade3Split * scale;
                    break;
                case 4:
                    pipeline.cascade4Split = Vector3.one * start + savedCascade4Split * scale;
                    break;
            }
        }

        private void RestoreShadowCascades()
        {
            if (adjustedShadowPipeline == null) return;
            adjustedShadowPipeline.cascade2Split = savedCascade2Split;
            adjustedShadowPipeline.cascade3Split = savedCascade3Split;
            adjustedShadowPipeline.cascade4Split = savedCascade4Split;
            adjustedShadowPipeline = null;
        }

        private void RestoreFog()
        {
            if (!fogAdjusted) return;
            RenderSettings.fogStartDistance = savedFogStart;
            RenderSettings.fogEndDistance = savedFogEnd;
            fogAdjusted = false;
        }

        /// <summary>
        /// Removes the callbacks, puts back any fog and cascades still changed, cancels transition
        /// and interior state, and drops any custom projection left by BlendFrom or a transition.
        /// </summary>
        private void OnDisable()
        {
            ResetSceneryReveal();
            RenderPipelineManager.beginCameraRendering -= BeginCameraRendering;
            RenderPipelineManager.endCameraRendering -= EndCameraRendering;
            RestoreFog();
            RestoreShadowCascades();
            returnDuration = 0f;
            interiorMode = false;
            interiorBlend = interiorHold = 0f;
            GetComponent<Camera>().ResetProjectionMatrix();
        }

        /// <summary>
        /// Rebuilds the rig from the target's current pose. Invalidating each camera's previous
        /// state skips damping, and ResetState drops any running blend, so the view cuts instead of
        /// sweeping; used on enable, at the first LateUpdate and on teleports.
        /// </summary>
        public void SnapToTarget()
        {
            if (!HasReferences) return;
            ResetSceneryReveal();
            yaw = target.eulerAngles.y;
            pitch = startingPitch;
            lastTargetPosition = target.position;
            trackingPivot.SetPositionAndRotation(target.position + pivotOffset, Quaternion.Euler(pitch, yaw, 0f));
            thirdPersonCamera.PreviousStateIsValid = false;
            topDownCamera.PreviousStateIsValid = false;
            isometricCamera.PreviousStateIsValid = false;
            brain.ResetState();
            initialized = true;
        }

        private void Configure()
        {
            // Manual update leaves LateUpdate to decide when the brain runs, after the pivot and
            // lens have been written.
            brain.UpdateMethod = CinemachineBrain.UpdateMethods.ManualUpdate;
            brain.BlendUpdateMethod = CinemachineBrain.BrainUpdateMethods.LateUpdate;
            // The override lets each virtual camera switch the one output camera between
            // perspective and orthographic.
            brain.LensModeOverride = new CinemachineBrain.LensModeOverrideSettings
            {
                Enabled = true,
                DefaultMode = LensSettings.OverrideModes.Perspective
            };
            brain.DefaultBlend = new CinemachineBlendDefinition(
                CinemachineBlendDefinition.Styles.EaseInOut, blendTime);

            // Perspective lens, so the size argument has no effect here.
            ConfigureLens(thirdPersonCamera, false, 5f);
            thirdPersonBody = thirdPersonCamera.GetComponent<CinemachineThirdPersonFollow>();
            if (thirdPersonBody != null)
            {
                // Centered arm with no shoulder or vertical offset, and obstacle avoidance off, so
                // the camera stays at the set distance behind the pivot.
                thirdPersonBody.ShoulderOffset = Vector3.zero;
                thirdPersonBody.VerticalArmLength = 0f;
                thirdPersonBody.CameraSide = .5f;
                thirdPersonBody.CameraDistance = distance;
                thirdPersonBody.Damping = new Vector3(followTime, followTime * 1.5f, followTime);
                thirdPersonBody.AvoidObstacles.Enabled = false;
            }
#pragma warning disable CS0618 // Cinemachine 3 keeps these utility extensions but marks the types obsolete.
            CinemachineDeoccluder deoccluder = thirdPersonCamera.GetComponent<CinemachineDeoccluder>();
            if (deoccluder != null) deoccluder.enabled = false; // Never move the real camera for cosmetic reveal.
            CinemachineDecollider decollider = thirdPersonCamera.GetComponent<CinemachineDecollider>();
            if (decollider != null) decollider.enabled = false; // Scene fades use the reveal probe instead.
#pragma warning restore CS0618

            ConfigureOverhead(topDownCamera, Quaternion.Euler(90f, topDownHeading, 0f), topDownHeight, topDownSize);
            ConfigureOverhead(isometricCamera, Quaternion.Euler(isometricPitch, isometricHeading, 0f),
                isometricDistance, isometricSize);

            // The brain picks the highest priority, so the chosen view gets 100 and the others 0,
            // and it blends between them with the default blend.
            thirdPersonCamera.Priority = view == CameraView.ThirdPerson ? 100 : 0;
            topDownCamera.Priority = view == CameraView.TopDown ? 100 : 0;
            isometricCamera.Priority = view == CameraView.Isometric ? 100 : 0;
            appliedView = view;
            settingsDirty = false;
        }

        private void ConfigureLens(CinemachineCamera camera, bool orthographic, float size)
        {
            camera.Follow = trackingPivot;
            camera.LookAt = null;
            // Always keeps idle cameras tracking, so a blend starts from a current pose.
            camera.StandbyUpdate = CinemachineVirtualCameraBase.StandbyUpdateMode.Always;
            camera.Lens.ModeOverride = orthographic ? LensSettings.OverrideModes.Orthographic : LensSettings.OverrideModes.Perspective;
            camera.Lens.FieldOfView = fieldOfView;
            camera.Lens.OrthographicSize = size;
            // Negative near plane for orthographic lenses lets geometry behind the camera position
            // draw.
            camera.Lens.NearClipPlane = orthographic ? -overheadClipClearance : .06f;
            camera.Lens.FarClipPlane = 1000f;
        }

        /// <summary>
        /// Fixes the camera's rotation and sets a world-space offset along its back axis. For
        /// top-down, Euler(90, h, 0) maps back to straight up, so a height of 12 puts the camera at
        /// pivot + (0, 12, 0).
        /// </summary>
        private void ConfigureOverhead(CinemachineCamera camera, Quaternion rotation, float offset, float size)
        {
            ConfigureLens(camera, true, size);
            camera.transform.rotation = rotation;
            var follow = camera.GetComponent<CinemachineFollow>();
            if (follow == null) return;
            follow.TrackerSettings.BindingMode = BindingMode.WorldSpace;
            follow.TrackerSettings.PositionDamping = new Vector3(followTime, followTime, followTime);
            follow.FollowOffset = rotation * Vector3.back * offset;
        }

        private void Update()
        {
            // Play mode only, and skipped while time is stopped or gameplay input is off; cycling
            // works in every view, but look input only in third person.
            if (!Application.isPlaying || !initialized || Time.deltaTime <= 0f || !input.GameplayActive) return;
            if (input.CycleCameraPressed)
                View = view == CameraView.ThirdPerson ? CameraView.TopDown :
                       view == CameraView.TopDown ? CameraView.Isometric : CameraView.ThirdPerson;
            if (view != CameraView.ThirdPerson) return;

            Vector2 look = input.Look;
            if (look.sqrMagnitude > .001f)
            {
                // The Input System reports the mouse as a pointer, so its delta is already a frame distance.
                // Ordinary right-stick input is an angular rate and must be integrated over time.
                float lookScale = input.LookIsPointer ? mouseSensitivity :
                                  stickDegreesPerSecond * Time.deltaTime;
                yaw += look.x * lookScale;
                // Positive pitch tilts the pivot downward, so by default upward input lowers pitch
                // and raises the view.
                pitch += look.y * lookScale * (invertY ? 1f : -1f);
                lastLook = Time.time;
            }
            if (input.RecenterPressed)
            {
                yaw = target.eulerAngles.y;
                pitch = startingPitch;
                lastLook = Time.time;
            }
            else if (autoRecenter && Time.time - lastLook > recenterDelay &&
                input.Move.y > .7f && Mathf.Abs(input.Move.x) < .2f && motor.Speed > 1.5f)
                yaw = Mathf.LerpAngle(yaw, target.eulerAngles.y, 1f - Mathf.Exp(-1.2f * Time.deltaTime));
            // Wrapping keeps yaw in 0 to 360 for the heading in PlanarRight.
            yaw = Mathf.Repeat(yaw, 360f);
            pitch = Mathf.Clamp(pitch, pitchLimits.x, pitchLimits.y);
        }

        /// <summary>
        /// Also runs in edit mode. Configure and the snap go first, then pivot, lens and distance
        /// are written before the brain updates, and the exit blend is applied last on top of the
        /// brain's result.
        /// </summary>
        private void LateUpdate()
        {
            if (!HasReferences) return;

            if (settingsDirty || appliedView != view) Configure();
            if (!initialized || (target.position - lastTargetPosition).sqrMagnitude > 25f) SnapToTarget();
            lastTargetPosition = target.position;

            trackingPivot.SetPositionAndRotation(target.position + pivotOffset, Quaternion.Euler(pitch, yaw, 0f));
            // Reapplied every frame so heading and pitch edits show without Configure.
            topDownCamera.transform.rotation = Quaternion.Euler(90f, topDownHeading, 0f);
            isometricCamera.transform.rotation = Quaternion.Euler(isometricPitch, isometricHeading, 0f);
            if (Application.isPlaying)
            {
                // Moving at 4 per second, a full interior change takes a quarter second.
                if (!interiorMode) interiorHold = Mathf.Max(0f, interiorHold - Time.deltaTime);
                interiorBlend = Mathf.MoveTowards(interiorBlend,
                    interiorMode || interiorHold > 0f ? 1f : 0f, Time.deltaTime * 4f);
                // InverseLerp clamps, so this is 0 at 1.8 or below and 1 at SprintSpeed or above.
                float sprintBlend = Mathf.InverseLerp(1.8f, motor.SprintSpeed, motor.Speed);
                // Target is the base field of view plus the sprint extra plus 6 degrees in
                // interiors, eased by 1 - exp(-4 dt).
                thirdPersonCamera.Lens.FieldOfView = Mathf.Lerp(thirdPersonCamera.Lens.FieldOfView,
                    fieldOfView + sprintFov * sprintBlend + interiorBlend * 6f,
                    1f - Mathf.Exp(-4f * Time.deltaTime));
                if (thirdPersonBody != null)
                    thirdPersonBody.CameraDistance = Mathf.Lerp(distance + sprintBlend * .18f, 1.4f, interiorBlend);
            }

            // Cinemachine decides the actual orientation and (for top-down) orthographic size.
            // The relevant virtual camera owns the actual Unity camera until it finishes blending;
            // avoid overwriting its position and orientation with the sum of all weighted blend terms.
            brain.ManualUpdate();

            Camera outputCamera = brain.OutputCamera;
            if (outputCamera != null)
            {
                // Set after the brain writes the lens, then the projection is reset so it is
                // rebuilt from the current lens rather than last frame's blended matrix.
                outputCamera.nearClipPlane = outputCamera.orthographic ? -overheadClipClearance : .06f;
                outputCamera.ResetProjectionMatrix();
            }

            // Apply the exit transition after the destination virtual camera has finished
            // writing this frame. Blending in the transposer's late-update hook is too early
            // for top-down and isometric, and would fight their orthographic size.
            if (outputCamera != null && returnDuration > 0f)
            {
                // The .05 cap stops one slow frame from skipping most of the transition.
                returnElapsed += Mathf.Min(Time.deltaTime, .05f);
                float t = Mathf.Clamp01(returnElapsed / returnDuration);
                // Smootherstep 6t⁵ - 15t⁴ + 10t³: t .25 gives about .104, t .5 gives .5.
                t = t * t * t * (t * (t * 6f - 15f) + 10f);
                // Moves from the captured pose toward the pose Cinemachine wrote this frame.
                transform.SetPositionAndRotation(Vector3.Lerp(returnPosition, transform.position, t),
                    Quaternion.Slerp(returnRotation, transform.rotation, t));

                Matrix4x4 projection = outputCamera.projectionMatrix;
                // Element-wise blending lets a perspective source ease into an orthographic
                // destination.
                for (int index = 0; index < 16; index++)
                    projection[index] = Mathf.Lerp(returnProjection[index], projection[index], t);
                outputCamera.projectionMatrix = projection;

                // Once finished, the transition stops and the camera goes back to its lens-built
                // projection.
                if (returnElapsed >= returnDuration)
                {
                    returnDuration = 0f;
                    outputCamera.ResetProjectionMatrix();
                }
            }
        }
    }
}
