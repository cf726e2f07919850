// Stand-in for Cinemachine: virtual cameras keep their settings and follow their targets, and the brain blends the live one onto its Camera; nothing is drawn.
namespace Unity.Cinemachine.TargetTracking
{
    using UnityEngine;

    public enum BindingMode { LockToTargetOnAssign, LockToTargetWithWorldUp, LockToTargetNoRoll, LockToTarget, WorldSpace }

    public struct TrackerSettings
    {
        public BindingMode BindingMode;
        public Vector3 PositionDamping;
    }
}

namespace Unity.Cinemachine
{
    using System.Collections.Generic;
    using Unity.Cinemachine.TargetTracking;
    using UnityEngine;

    public struct LensSettings
    {
        public enum OverrideModes { None, Orthographic, Perspective }

        public float FieldOfView, OrthographicSize, NearClipPlane, FarClipPlane, Dutch;
        public OverrideModes ModeOverride;

        public static LensSettings Default => new LensSettings { FieldOfView = 60f, OrthographicSize = 5f, NearClipPlane = 0.1f, FarClipPlane = 1000f };

        internal static LensSettings Lerp(LensSettings a, LensSettings b, float t) => new LensSettings
        {
            FieldOfView = Mathf.Lerp(a.FieldOfView, b.FieldOfView, t),
            OrthographicSize = Mathf.Lerp(a.OrthographicSize, b.OrthographicSize, t),
            NearClipPlane = Mathf.Lerp(a.NearClipPlane, b.NearClipPlane, t),
            FarClipPlane = Mathf.Lerp(a.FarClipPlane, b.FarClipPlane, t),
            Dutch = Mathf.Lerp(a.Dutch, b.Dutch, t),
            ModeOverride = t < 0.5f ? a.ModeOverride : b.ModeOverride,
        };
    }

    public struct CinemachineBlendDefinition
    {
        public enum Styles { Cut, EaseInOut, EaseIn, EaseOut, HardIn, HardOut }

        public Styles Style;
        public float Time;

        public CinemachineBlendDefinition(Styles style, float time)
        {
            Style = style;
            Time = time;
        }

        /// <summary>Blend weight of the incoming camera at linear progress t.</summary>
        internal float Weight(float t)
        {
            t = Mathf.Clamp01(t);
            return Style switch
            {
                Styles.Cut => 1f,
                Styles.EaseInOut => t * t * (3f - 2f * t),
                Styles.EaseIn => Mathf.Lerp(t, t * t * (3f - 2f * t), 1f - t),
                Styles.EaseOut => Mathf.Lerp(t, t * t * (3f - 2f * t), t),
                Styles.HardIn => t * t,
                Styles.HardOut => 1f - (1f - t) * (1f - t),
                _ => t,
            };
        }
    }

    internal struct CameraState
    {
        public Vector3 Position;
        public Quaternion Rotation;
        public LensSettings Lens;

        public static CameraState Lerp(CameraState a, CameraState b, float t) => new CameraState
        {
            Position = Vector3.Lerp(a.Position, b.Position, t),
            Rotation = Quaternion.Slerp(a.Rotation, b.Rotation, t),
            Lens = LensSettings.Lerp(a.Lens, b.Lens, t),
        };
    }

    public abstract class CinemachineVirtualCameraBase : MonoBehaviour
    {
        public enum StandbyUpdateMode { Never, Always, RoundRobin }

        internal static readonly List<CinemachineVirtualCameraBase> Enabled = new List<CinemachineVirtualCameraBase>();

        public int Priority;
        public StandbyUpdateMode StandbyUpdate = StandbyUpdateMode.RoundRobin;
        public Transform Follow { get; set; }
        public Transform LookAt { get; set; }
        public bool PreviousStateIsValid { get; set; }

        internal CameraState State;

        /// <summary>Computes this camera's pose for the frame; a negative deltaTime (or an invalid previous state) snaps without damping.</summary>
        internal abstract void UpdateCameraState(float deltaTime);

        // Later-enabled cameras win priority ties, so the list keeps enable order.
        protected virtual void OnEnable()
        {
            Enabled.Remove(this);
            Enabled.Add(this);
        }

        protected virtual void OnDisable() => Enabled.Remove(this);

        /// <summary>Fraction of the remaining distance covered this frame: about 99% after dampTime seconds.</summary>
        internal static float Damp(float dampTime, float deltaTime) =>
            dampTime <= 0f || deltaTime < 0f ? 1f : 1f - Mathf.Exp(-4.6f * deltaTime / dampTime);

        internal static Vector3 Damp(Vector3 from, Vector3 to, Quaternion frame, Vector3 dampTimes, float deltaTime)
        {
            Vector3 delta = Quaternion.Inverse(frame) * (to - from);
            delta.x *= Damp(dampTimes.x, deltaTime);
            delta.y *= Damp(dampTimes.y, deltaTime);
            delta.z *= Damp(dampTimes.z, deltaTime);
            return from + frame * delta;
        }
    }

    public sealed class CinemachineCamera : CinemachineVirtualCameraBase
    {
        public LensSettings Lens = LensSettings.Default;

        internal override void UpdateCameraState(float deltaTime)
        {
            if (!PreviousStateIsValid) deltaTime = -1f;
            Vector3 position = transform.position;
            Quaternion rotation = transform.rotation;
            var thirdPerson = GetComponent<CinemachineThirdPersonFollow>();
            var follow = GetComponent<CinemachineFollow>();
            if (Follow != null && thirdPerson != null && thirdPerson.enabled) thirdPerson.Track(Follow, deltaTime, ref position, ref rotation);
            else if (Follow != null && follow != null && follow.enabled) follow.Track(Follow, deltaTime, ref position);
            // The virtual camera's own transform carries its computed pose, as in Cinemachine.
            transform.SetPositionAndRotation(position, rotation);
            State = new CameraState { Position = position, Rotation = rotation, Lens = Lens };
            PreviousStateIsValid = true;
        }
    }

    /// <summary>Places the camera at an offset from the target in a frame chosen by the binding mode.</summary>
    public sealed class CinemachineFollow : MonoBehaviour
    {
        public TrackerSettings TrackerSettings = new TrackerSettings { BindingMode = BindingMode.WorldSpace, PositionDamping = Vector3.one };
        public Vector3 FollowOffset = new Vector3(0f, 0f, -10f);
        Vector3 tracked;
        Quaternion assigned = Quaternion.identity;
        Transform assignedTarget;

        Quaternion Frame(Transform target)
        {
            Vector3 euler = target.rotation.eulerAngles;
            if (assignedTarget != target)
            {
                assignedTarget = target;
                assigned = target.rotation;
            }
            return TrackerSettings.BindingMode switch
            {
                BindingMode.LockToTargetOnAssign => assigned,
                BindingMode.LockToTargetWithWorldUp => Quaternion.Euler(0f, euler.y, 0f),
                BindingMode.LockToTargetNoRoll => Quaternion.Euler(euler.x, euler.y, 0f),
                BindingMode.LockToTarget => target.rotation,
                _ => Quaternion.identity,
            };
        }

        internal void Track(Transform target, float deltaTime, ref Vector3 position)
        {
            Quaternion frame = Frame(target);
            tracked = deltaTime < 0f ? target.position
                : CinemachineVirtualCameraBase.Damp(tracked, target.position, frame, TrackerSettings.PositionDamping, deltaTime);
            position = tracked + frame * FollowOffset;
        }
    }

    /// <summary>Shoulder rig behind the target: shoulder offset (mirrored by CameraSide), vertical arm, then CameraDistance back along the target's forward.</summary>
    public sealed class CinemachineThirdPersonFollow : MonoBehaviour
    {
        public struct ObstacleSettings
        {
            public bool Enabled;
        }

        public Vector3 Damping = new Vector3(0.1f, 0.5f, 0.3f);
        public Vector3 ShoulderOffset = new Vector3(0.5f, -0.4f, 0f);
        public float VerticalArmLength = 0.4f;
        public float CameraSide = 1f;
        public float CameraDistance = 2f;
        /// <summary>
        /// AvoidObstacles is kept but never read, so the camera is never pulled in when something
        /// blocks it. Cinemachine's ThirdPersonFollow moves the camera toward the target when
        /// obstacle avoidance is enabled and geometry is in the way.
        /// </summary>
        public ObstacleSettings AvoidObstacles;
        Vector3 tracked;

        internal void Track(Transform target, float deltaTime, ref Vector3 position, ref Quaternion rotation)
        {
            rotation = target.rotation;
            tracked = deltaTime < 0f ? target.position
                : CinemachineVirtualCameraBase.Damp(tracked, target.position, rotation, Damping, deltaTime);
            Vector3 shoulder = new Vector3(ShoulderOffset.x * Mathf.Lerp(-1f, 1f, CameraSide), ShoulderOffset.y, ShoulderOffset.z);
            Vector3 hand = tracked + rotation * shoulder + rotation * Vector3.up * VerticalArmLength;
            position = hand - rotation * Vector3.forward * CameraDistance;
        }
    }

    /// <summary>Obstacle handling extensions; their settings are kept, and nothing is pushed.</summary>
    public sealed class CinemachineDeoccluder : MonoBehaviour
    {
    }

    public sealed class CinemachineDecollider : MonoBehaviour
    {
    }

    [RequireComponent(typeof(Camera))]
    public sealed class CinemachineBrain : MonoBehaviour
    {
        public enum UpdateMethods { FixedUpdate, LateUpdate, SmartUpdate, ManualUpdate }
        public enum BrainUpdateMethods { FixedUpdate, LateUpdate }

        public struct LensModeOverrideSettings
        {
            public bool Enabled;
            public LensSettings.OverrideModes DefaultMode;
        }

        public UpdateMethods UpdateMethod = UpdateMethods.SmartUpdate;
        /// <summary>
        /// BlendUpdateMethod is stored but never read, so blends advance in whichever update runs
        /// ManualUpdate. In Cinemachine this setting chooses whether blends advance in FixedUpdate
        /// or LateUpdate.
        /// </summary>
        public BrainUpdateMethods BlendUpdateMethod = BrainUpdateMethods.LateUpdate;
        public LensModeOverrideSettings LensModeOverride;
        public CinemachineBlendDefinition DefaultBlend = new CinemachineBlendDefinition(CinemachineBlendDefinition.Styles.EaseInOut, 2f);
        public bool IgnoreTimeScale;

        CinemachineVirtualCameraBase active, blendFrom;
        CameraState fromState;
        float blendElapsed, blendDuration;
        bool blending;

        public Camera OutputCamera => GetComponent<Camera>();
        public bool IsBlending => blending;

        /// <summary>Forgets the live camera and any blend, so the next update cuts.</summary>
        public void ResetState()
        {
            active = blendFrom = null;
            blending = false;
        }

        void LateUpdate()
        {
            // SmartUpdate is treated here exactly like LateUpdate. Cinemachine's SmartUpdate
            // instead updates each camera in FixedUpdate or LateUpdate, matching how its target
            // moves.
            if (UpdateMethod == UpdateMethods.LateUpdate || UpdateMethod == UpdateMethods.SmartUpdate) ManualUpdate();
        }

        void FixedUpdate()
        {
            if (UpdateMethod == UpdateMethods.FixedUpdate) ManualUpdate();
        }

        public void ManualUpdate()
        {
            float deltaTime = IgnoreTimeScale ? Time.unscaledDeltaTime : Time.deltaTime;
            CinemachineVirtualCameraBase live = null;
            foreach (var camera in CinemachineVirtualCameraBase.Enabled)
                if (camera != null && camera.isActiveAndEnabled && (live == null || camera.Priority >= live.Priority)) live = camera;
            if (live == null) return;

            // Every standby camera whose mode is not Never is updated on each call, so RoundRobin
            // acts like Always here. Cinemachine's RoundRobin updates standby cameras one at a
            // time, taking turns across frames.
            foreach (var camera in CinemachineVirtualCameraBase.Enabled.ToArray())
                if (camera != null && camera.isActiveAndEnabled && (camera == live || camera == blendFrom || camera.StandbyUpdate != CinemachineVirtualCameraBase.StandbyUpdateMode.Never))
                    camera.UpdateCameraState(deltaTime);

            if (live != active)
            {
                // A change of live camera blends from what the output showed, unless there was none or the blend is a cut.
                if (active != null && DefaultBlend.Style != CinemachineBlendDefinition.Styles.Cut && DefaultBlend.Time > 0f)
                {
                    fromState = blending ? Output() : active.State;
                    blendFrom = blending ? null : active;
                    blendElapsed = 0f;
                    blendDuration = DefaultBlend.Time;
                    blending = true;
                }
                else
                {
                    blending = false;
                    blendFrom = null;
                }
                active = live;
            }
            else if (blending)
            {
                blendElapsed += Mathf.Max(0f, deltaTime);
            }

            CameraState state = Output();
            if (blending && blendElapsed >= blendDuration)
            {
                blending = false;
                blendFrom = null;
            }
            Apply(state);
        }

        CameraState Output()
        {
            if (!blending) return active.State;
            CameraState from = blendFrom != null && blendFrom.isActiveAndEnabled ? blendFrom.State : fromState;
            if (blendFrom != null) fromState = from;
            return CameraState.Lerp(from, active.State, DefaultBlend.Weight(blendElapsed / blendDuration));
        }

        void Apply(CameraState state)
        {
            Camera camera = OutputCamera;
            if (camera == null) return;
            // The lens Dutch value is blended but never applied, so the output camera gets no roll
            // from it. Cinemachine rolls the final orientation by the Dutch angle around the
            // camera's forward axis.
            camera.transform.SetPositionAndRotation(state.Position, state.Rotation);
            LensSettings.OverrideModes mode = state.Lens.ModeOverride;
            if (LensModeOverride.Enabled && mode == LensSettings.OverrideModes.None) mode = LensModeOverride.DefaultMode;
            if (LensModeOverride.Enabled && mode != LensSettings.OverrideModes.None) camera.orthographic = mode == LensSettings.OverrideModes.Orthographic;
            camera.fieldOfView = state.Lens.FieldOfView;
            camera.orthographicSize = state.Lens.OrthographicSize;
            camera.nearClipPlane = state.Lens.NearClipPlane;
            camera.farClipPlane = state.Lens.FarClipPlane;
        }
    }
}
