/*
 * Replaces the raccoon's normal four-legged pose with a procedural upright pose while it carries
 * loot in a box or overhead grip or sneaks, and opens the jaw to fit a mouth-carried item. Update
 * reads the carried loot from the predicted simulation frame, eases the carry and sneak weights,
 * drives the Animator layers and advances one gait phase that both hind feet share. LateUpdate
 * runs after animation: it saves the animated rotation of every bone it will write, then layers on
 * the spine springs, tail, planted hind feet with leg IK, a vertical body fit and paw grips on the
 * item. The next Update restores the saved rotations first, so the offsets never build up across
 * frames. While the upright weight is above zero, the ground and stop pose controllers are
 * switched off, and their earlier enabled states are handed back when it returns to zero or the
 * component is disabled.
 */
using Quantum;
using UnityEngine;

namespace RaccoonHeist
{
    /// <summary>
    /// A positive execution order makes this component's Update and LateUpdate run after scripts
    /// left at the default order of zero.
    /// </summary>
    [DefaultExecutionOrder(250)]
    public sealed class RaccoonCarryRig : MonoBehaviour
    {
        /// <summary>
        /// Supplies the motor, traversal state, predicted frame and entity reference that every
        /// step below reads.
        /// </summary>
        public QuantumRaccoonView View;
        public Animator Animator;
        /// <summary>
        /// Turned off while the upright pose has weight, then set back to the enabled state it had
        /// before.
        /// </summary>
        public RaccoonRig GroundRig;
        public RaccoonStopTransition StopRig;
        public Transform BodyRoot;
        /// <summary>
        /// One of these three sockets is chosen in TrySocket by carry mode; the mouth socket is
        /// also the reference point for jaw fitting.
        /// </summary>
        public Transform MouthSocket;
        public Transform CarrySocket;
        public Transform OverheadSocket;
        [Header("Upright deformation")]
        [Tooltip("The original skin is restored exactly outside carry/sneak. The upright mesh shares its topology and bind poses.")]
        public SkinnedMeshRenderer Skin;
        public Mesh UprightMesh;
        [Header("Mouth grip")]
        public Transform Jaw;
        [Header("Mouth grip")]
        public Transform LowerBitePoint;
        /// <summary>
        /// Local jaw rotation treated as closed; the opening angle is applied after it as a
        /// negative rotation about local X.
        /// </summary>
        public Quaternion ClosedJawRotation = Quaternion.identity;
        /// <summary>
        /// Upper bound of the bisection in OpeningForThickness, so no item can open the jaw wider
        /// than this.
        /// </summary>
        [Range(5f, 60f)] public float MaximumJawOpening = 45f;
        /// <summary>
        /// Must have exactly three transforms; only entries one and two are bent by Solve, while
        /// entry zero is only saved and restored.
        /// </summary>
        public Transform[] LeftArm;
        public Transform[] RightArm;
        public Transform LeftPaw;
        public Transform RightPaw;
        [Tooltip("Palm contact points in paw-bone local space, calibrated to the skinned mesh.")]
        public Vector3 LeftPalmContact;
        [Tooltip("Palm contact points in paw-bone local space, calibrated to the skinned mesh.")]
        public Vector3 RightPalmContact;
        /// <summary>
        /// Applied last in the paw's target rotation, after the socket rotation and any overhead
        /// roll.
        /// </summary>
        public Quaternion LeftGripOffset = Quaternion.identity;
        public Quaternion RightGripOffset = Quaternion.identity;
        [Header("Upright gait")]
        public RaccoonRig.Leg[] HindLegs;
        /// <summary>
        /// Composed into each foot's rest rotation and then removed again to find the axis that the
        /// roll turns about.
        /// </summary>
        public Quaternion LeftFootRotation = Quaternion.identity;
        public Quaternion RightFootRotation = Quaternion.identity;
        /// <summary>
        /// The full angle turns the resting paw outwards; half of it turns the heading used to bend
        /// the knee and ankle.
        /// </summary>
        [Range(0f, 45f)] public float FootTurnout = 14f;
        /// <summary>
        /// Awake requires this to be the same transform as UprightSpine[0].
        /// </summary>
        public Transform Chest;
        [Header("Upright spine wobble")]
        [Tooltip("Wobble strength for both sneaking and upright carrying. Zero disables the spine springs.")]
        [Range(0f, 1f)] public float CarryWobble = 1f;
        [Tooltip("Spring frequency in Hz. Lower values give a looser upper body.")]
        [Range(0.6f, 3f)] public float WobbleFrequency = 1.35f;
        [Tooltip("Below one allows a little overshoot before the upper body settles.")]
        [Range(0.15f, 1f)] public float WobbleDamping = 0.32f;
        [Tooltip("Maximum accumulated spine deviation from the authored pose, in degrees.")]
        [Range(0f, 24f)] public float WobbleLimit = 16f;
        [Tooltip("Lower, middle and upper spine. Each segment follows the preceding spring with a delay.")]
        public Transform[] UprightSpine;
        [Tooltip("Head bone. The head follows the upper spine with a soft counter-rotation.")]
        public Transform Head;
        [Header("Carry presentation")]
        public Transform[] Tail;
        /// <summary>
        /// Optional; when set, it can veto or adjust each ground hit before it is used.
        /// </summary>
        public RaccoonGroundGeometry GroundGeometry;
        /// <summary>
        /// Required; its PoseApplied event is what pushes the upright skin blend.
        /// </summary>
        public RaccoonPoseCadence PoseCadence;
        [Header("Carry step shape")]
        public AnimationCurve SwingTravel = AnimationCurve.EaseInOut(0f, 0f, 1f, 1f);
        public AnimationCurve SwingLift = new(new Keyframe(0f, 0f), new Keyframe(0.5f, 1f), new Keyframe(1f, 0f));
        /// <summary>
        /// The default curve is flat at zero, so outside sneaking the paw does not roll until this
        /// curve is authored.
        /// </summary>
        public AnimationCurve FootRoll = AnimationCurve.Linear(0f, 0f, 1f, 0f);
        [Header("Burglar sneak")]
        [Tooltip("Full stride is twice this distance in metres. Phase follows resolved movement, including turns.")]
        [Range(0.06f, 0.24f)] public float SneakHalfStride = 0.11f;
        [Range(0.03f, 0.2f)] public float SneakStepHeight = 0.16f;
        [Range(0f, 35f)] public float SneakToeAngle = 22f;
        [Range(0.15f, 0.5f)] public float SneakBlendTime = 0.32f;

        /// <summary>
        /// Fraction of each gait cycle a foot stays planted when not sneaking; the rest of the
        /// cycle is swing.
        /// </summary>
        private const float Stance = 0.6f;
        /// <summary>
        /// Rest paw distance along the body's local Z, so the paws rest 0.15 m behind the body
        /// root.
        /// </summary>
        private const float FootRestZ = -0.15f;
        private const float FootHalfWidth = 0.13f;
        /// <summary>
        /// The three weights add and then clamp, so crossing between modes never goes past full
        /// upright; for example a box weight of 0.5 with full sneak gives a sneak blend of 0.5 and
        /// a total of 1.
        /// </summary>
        private float UprightWeight => Mathf.Clamp01(boxWeight + overheadWeight + sneakBlend);
        public bool IsUpright => UprightWeight > 0.01f;
        /// <summary>
        /// Sneaking shortens stance from 0.6 to 0.4 of the cycle; a half sneak blend gives 0.5.
        /// </summary>
        private float StanceFraction => Mathf.Lerp(Stance, 0.4f, sneakBlend);
        private float StanceWidth => Mathf.Lerp(FootHalfWidth, 0.11f, sneakBlend);
        /// <summary>
        /// Stay at -1 until Awake finds the layers, so OnDisable can skip layers that were never
        /// resolved.
        /// </summary>
        private int boxLayer = -1;
        private int overheadLayer = -1;
        private int sneakLayer = -1;
        private static readonly int Speed = Animator.StringToHash("CarrySpeed");
        private static readonly int Phase = Animator.StringToHash("CarryPhase");
        private static readonly int SneakMotion = Animator.StringToHash("SneakMotion");
        /// <summary>
        /// One shared hit buffer for the clearance sphere cast and every ground raycast; only the
        /// first 12 hits are seen.
        /// </summary>
        private readonly RaycastHit[] groundHits = new RaycastHit[12];
        /// <summary>
        /// Index 0 matches HindLegs[0] and index 1 matches HindLegs[1].
        /// </summary>
        private readonly Foot[] feet = { new(), new() };
        /// <summary>
        /// Number of whole gait cycles since the normal pose was last suppressed; together with
        /// phase it gives each foot's cycle and each half-step index.
        /// </summary>
        private int cycles;
        private float boxWeight, overheadWeight, phase, gaitSpeed, turnLean;
        private float sneakWeight, sneakBlend, sneakMotion;
        /// <summary>
        /// suppressing records whether the normal pose controllers are currently off; the two bools
        /// hold their enabled states from before that.
        /// </summary>
        private bool suppressing, groundEnabled, stopEnabled;
        /// <summary>
        /// -1 means no half-step has been seen since the last wobble reset, so the first step adds
        /// no sneak kick.
        /// </summary>
        private int lastWobbleStep = -1;
        /// <summary>
        /// Spring state in degrees per Euler axis in body space: lower, middle and upper spine,
        /// followed by the head further down.
        /// </summary>
        private readonly Vector3[] spineAngles = new Vector3[3];
        private readonly Vector3[] spineVelocities = new Vector3[3];
        private Vector3 headAngles, headVelocity;
        private Vector3 previousCarryVelocity;
        private Vector3 previousCarryPosition;
        private Quaternion previousCarryRotation;
        private float previousCarryTurn;
        /// <summary>
        /// False until the first motion sample after a reset, so the first frame adds no velocity
        /// impulse to the springs.
        /// </summary>
        private bool hasCarryMotion;
        private RaccoonUprightSkin uprightSkin;
        private HeistLootDefinition definition;
        private QuantumLootView carriedView;
        /// <summary>
        /// Parallel arrays: every bone this rig rotates and the animated local rotation saved for
        /// it in LateUpdate.
        /// </summary>
        private Transform[] modified;
        private Quaternion[] animatedRotations;
        private float[] tailAngles, tailVelocities;
        /// <summary>
        /// Body position in the last LateUpdate, used to detect jumps large enough to re-plant both
        /// feet.
        /// </summary>
        private Vector3 previousPosition;
        /// <summary>
        /// Local pose of the Animator transform taken at Awake; FitBodyToSupport offsets it each
        /// frame, and it is reset to this before each new fit.
        /// </summary>
        private Vector3 visualRestPosition;
        private Quaternion visualRestRotation;
        /// <summary>
        /// Smoothed vertical body offset in metres, scaled by the upright weight when applied.
        /// </summary>
        private float bodyGroundOffset;
        /// <summary>
        /// Set whenever bones were written, so RestorePose only puts rotations back after a frame
        /// that changed them.
        /// </summary>
        private bool hasPose, hasJawPose;
        private float mouthWeight;
        /// <summary>
        /// Jaw opening in degrees for the current mouth item, found once each time the carried
        /// definition changes.
        /// </summary>
        private float mouthOpening;
        private Quaternion animatedJawRotation;

        private void Awake()
        {
            // Any missing reference, wrong chain length or broken spine parent chain disables the
            // component before any pose is touched; GroundGeometry is the only optional reference.
            if (View == null || View.Motor == null || View.Traversal == null || Animator == null ||
                GroundRig == null || StopRig == null || BodyRoot == null || MouthSocket == null || Jaw == null ||
                LowerBitePoint == null || CarrySocket == null || OverheadSocket == null ||
                LeftArm == null || LeftArm.Length != 3 || RightArm == null || RightArm.Length != 3 ||
                LeftPaw == null || RightPaw == null || Chest == null || Head == null ||
                UprightSpine == null || UprightSpine.Length != 3 || UprightSpine[0] != Chest ||
                UprightSpine[1] == null || UprightSpine[2] == null || UprightSpine[1].parent != UprightSpine[0] ||
                UprightSpine[2].parent != UprightSpine[1] ||
                PoseCadence == null ||
                HindLegs == null || HindLegs.Length != 2 || Tail == null || Tail.Length < 3)
            {
                Debug.LogError("RaccoonCarryRig needs its animator, normal pose controllers, paw chains and carry sockets.", this);
                enabled = false;
                return;
            }
            // GetLayerIndex returns -1 for a missing layer name, which the next check turns into
            // disabling the component.
            boxLayer = Animator.GetLayerIndex("Box Carry");
            overheadLayer = Animator.GetLayerIndex("Overhead Carry");
            sneakLayer = Animator.GetLayerIndex("Burglar Sneak");
            if (boxLayer < 0 || overheadLayer < 0 || sneakLayer < 0)
            {
                Debug.LogError("RaccoonCarryRig needs the carry and Burglar Sneak animator layers.", this);
                enabled = false;
                return;
            }
            // Every bone this rig writes is restored to its animated rotation
            // before the next frame.
            var bones = new[] { Head, LeftPaw, RightPaw };
            var collected = new System.Collections.Generic.List<Transform>(bones);
            collected.AddRange(UprightSpine);
            collected.AddRange(LeftArm); collected.AddRange(RightArm); collected.AddRange(Tail);
            // Legs are checked while they are collected, so a broken chain disables the component
            // before the arrays are built.
            foreach (var leg in HindLegs)
            {
                if (leg == null || leg.upper == null || leg.middle == null || leg.lower == null || leg.paw == null)
                {
                    Debug.LogError("RaccoonCarryRig needs two complete hind-leg chains.", this);
                    enabled = false;
                    return;
                }
                collected.Add(leg.upper); collected.Add(leg.middle); collected.Add(leg.lower); collected.Add(leg.paw);
            }
            // Chest is saved through UprightSpine[0], so it is not listed twice.
            modified = collected.ToArray();
            animatedRotations = new Quaternion[modified.Length];
            tailAngles = new float[Tail.Length];
            tailVelocities = new float[Tail.Length];
            previousPosition = BodyRoot.position;
            visualRestPosition = Animator.transform.localPosition;
            visualRestRotation = Animator.transform.localRotation;
            // On a mesh mismatch the component is disabled but the arrays above stay built;
            // uprightSkin then stays null and every skin call is skipped.
            if (Skin == null || UprightMesh == null || Skin.sharedMesh == null ||
                Skin.sharedMesh.vertexCount != UprightMesh.vertexCount)
            {
                Debug.LogError("RaccoonCarryRig needs matching normal/upright skin meshes.", this);
                enabled = false;
            }
            else uprightSkin = new RaccoonUprightSkin(Skin, UprightMesh);
        }

        /// <summary>
        /// Awake has run by now, so PoseCadence has passed validation when the component stayed
        /// enabled.
        /// </summary>
        private void OnEnable()
        {
            if (PoseCadence != null)
                PoseCadence.PoseApplied += ApplySkin;
        }

        /// <summary>
        /// Only frames where the cadence actually sampled a pose push the current upright weight
        /// into the skin.
        /// </summary>
        private void ApplySkin()
        {
            if (PoseCadence.SampledThisFrame)
                uprightSkin?.SetBlend(UprightWeight);
        }

        /// <summary>
        /// Restoring first puts back last frame's procedural rotations before new weights and
        /// Animator values are set for this frame.
        /// </summary>
        private void Update()
        {
            RestorePose();
            var frame = View.PredictedFrame;
            var previousDefinition = definition;
            // Null when there is no predicted frame, when the entity has no HeistRaccoon, or when
            // nothing is carried.
            definition = frame != null && frame.TryGet(View.EntityRef, out HeistRaccoon raccoon)
                ? HeistInteractions.CarriedDefinition(frame, raccoon) : null;
            // The view lookup and jaw fit run only when the carried definition changes, not every
            // frame.
            if (definition != previousDefinition)
            {
                carriedView = definition != null ? frame.FindAsset<EntityView>(definition.View).Prefab
                    .GetComponent<QuantumLootView>() : null;
                if (definition?.CarryMode == HeistCarryMode.Mouth)
                    mouthOpening = OpeningForThickness(carriedView != null ? carriedView.MouthGripThickness : 0.035f);
            }
            // Each carry weight moves at 8 per second, so a full switch between modes takes 0.125
            // s.
            mouthWeight = Mathf.MoveTowards(mouthWeight, definition?.CarryMode == HeistCarryMode.Mouth ? 1f : 0f, Time.deltaTime * 8f);
            boxWeight = Mathf.MoveTowards(boxWeight, definition?.CarryMode == HeistCarryMode.Box ? 1f : 0f, Time.deltaTime * 8f);
            overheadWeight = Mathf.MoveTowards(overheadWeight, definition?.CarryMode == HeistCarryMode.Overhead ? 1f : 0f, Time.deltaTime * 8f);

            // Narrow crawling stays on the ordinary quadruped travel rig.
            // Box and overhead carries do not sneak.
            bool sneaking = View.Motor.IsSneaking && View.Motor.IsGrounded && !View.Motor.PreparingJump &&
                            (definition == null || definition.CarryMode == HeistCarryMode.Mouth) &&
                            View.Traversal.Crouch < 0.05f && HasUprightClearance();
            // Blends in over SneakBlendTime seconds and out over 0.2 s; with 0.32 the weight rises
            // about 0.052 per frame at 60 fps.
            sneakWeight = Mathf.MoveTowards(
                sneakWeight, sneaking ? 1f : 0f, Time.deltaTime / (sneaking ? SneakBlendTime : 0.2f));
            // Box and overhead weight push the sneak blend out; full sneak with a box weight of
            // 0.25 gives 0.75.
            sneakBlend = Mathf.SmoothStep(0f, 1f, sneakWeight) *
                         (1f - Mathf.Max(boxWeight, overheadWeight));
            // The body rig follows resolved existing-height movement and is
            // active for every upright carry, including the no-sneak box mode.
            SuppressNormalPose(UprightWeight > 0f);
            Animator.SetLayerWeight(sneakLayer, sneakBlend);
            Animator.SetLayerWeight(boxLayer, boxWeight);
            Animator.SetLayerWeight(overheadLayer, overheadWeight);

            // Turning in place becomes a small equivalent speed so the feet still step: 90 degrees
            // per second gives about 1.57 rad/s times 0.18, or 0.28.
            float horizontalTurn = Mathf.Abs(View.Motor.TurnRate) * Mathf.Deg2Rad * 0.18f;
            float targetSpeed = Mathf.Max(View.Motor.Speed, horizontalTurn);
            gaitSpeed = Mathf.MoveTowards(gaitSpeed, targetSpeed, Time.deltaTime * 8f);
            float halfStride = HalfStride();
            // While sneaking, a foot still in the air keeps the phase moving so the step can
            // finish even after the motor stops.
            bool settling = sneakBlend > 0.01f && (feet[0].swinging || feet[1].swinging);
            if (suppressing && (gaitSpeed > 0.025f || settling))
            {
                // Only resolved existing-height movement advances the locomotion
                // phase. The two feet share an offset cadence instead of using
                // separate time clocks.
                float cadence = gaitSpeed * StanceFraction / (halfStride * 2f);
                // A minimum rate of 0.65 per second at full sneak stops a near-still foot from
                // hanging mid-swing.
                if (settling && gaitSpeed < 0.04f) cadence = Mathf.Max(cadence, 0.65f * sneakBlend);
                float raw = phase + cadence * Time.deltaTime;
                // Each wrap of the phase past 1 adds to cycles, so later code can tell a real new
                // cycle from a reset.
                cycles += Mathf.FloorToInt(raw);
                phase = Mathf.Repeat(raw, 1f);
            }
            Animator.SetFloat(Speed, gaitSpeed);
            Animator.SetFloat(Phase, phase);
            // Drives the SneakMotion parameter toward full while a step is settling, otherwise
            // toward a smooth ramp that reaches full at 0.12 speed.
            sneakMotion = Mathf.MoveTowards(
                sneakMotion, settling ? 1f : Mathf.SmoothStep(0f, 1f, gaitSpeed / 0.12f),
                Time.deltaTime * 6f);
            Animator.SetFloat(SneakMotion, sneakMotion);
        }

        /// <summary>
        /// Casts a 0.18 m sphere up from 0.48 m above the body root over 0.42 m, about 1.08 m of
        /// headroom; a hit on anything outside the raccoon's own hierarchy fails the test.
        /// </summary>
        private bool HasUprightClearance()
        {
            int count = Physics.SphereCastNonAlloc(BodyRoot.position + Vector3.up * 0.48f, 0.18f,
                Vector3.up, groundHits, 0.42f, View.Motor.GroundLayers, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < count; i++)
                if (!groundHits[i].collider.transform.IsChildOf(BodyRoot)) return false;
            return true;
        }

        /// <summary>
        /// The jaw is restored separately because mouth carry can write it while the rest of the
        /// upright pose is off.
        /// </summary>
        private void RestorePose()
        {
            if (hasJawPose)
            {
                Jaw.localRotation = animatedJawRotation;
                hasJawPose = false;
            }
            if (!hasPose) return;
            for (int i = 0; i < modified.Length; i++) modified[i].localRotation = animatedRotations[i];
            // Also undoes the vertical body offset that FitBodyToSupport added to the Animator
            // transform.
            Animator.transform.SetLocalPositionAndRotation(visualRestPosition, visualRestRotation);
            hasPose = false;
        }

        /// <summary>
        /// Only a change of state acts, so the saved enabled states are taken once at the start of
        /// suppression and are not overwritten while it lasts.
        /// </summary>
        private void SuppressNormalPose(bool suppress)
        {
            if (suppress == suppressing) return;
            suppressing = suppress;
            if (suppress)
            {
                // Remember which normal pose controllers were active so every
                // carry mode can hand them back unchanged afterwards.
                groundEnabled = GroundRig.enabled;
                stopEnabled = StopRig.enabled;
                GroundRig.enabled = false;
                StopRig.enabled = false;
                // Restarting the gait and clearing the feet makes the first upright frame plant
                // both feet where the paws currently are.
                phase = 0f; gaitSpeed = 0f; cycles = 0;
                foreach (var foot in feet) foot.initialized = false;
                ResetCarryWobble();
            }
            else
            {
                GroundRig.enabled = groundEnabled;
                StopRig.enabled = stopEnabled;
            }
        }

        /// <summary>
        /// Unsubscribes, restores bones and controllers, zeroes the layers and flattens the skin,
        /// so the raccoon returns to its normal pose.
        /// </summary>
        private void OnDisable()
        {
            if (PoseCadence != null)
                PoseCadence.PoseApplied -= ApplySkin;
            RestorePose();
            if (suppressing) SuppressNormalPose(false);
            // Layer weights are only set on an initialized Animator.
            if (Animator != null && Animator.isInitialized)
            {
                if (boxLayer >= 0) Animator.SetLayerWeight(boxLayer, 0f);
                if (overheadLayer >= 0) Animator.SetLayerWeight(overheadLayer, 0f);
                if (sneakLayer >= 0) Animator.SetLayerWeight(sneakLayer, 0f);
            }
            mouthWeight = boxWeight = overheadWeight = 0f; definition = null;
            sneakMotion = sneakBlend = sneakWeight = 0f;
            ResetCarryWobble();
            uprightSkin?.SetBlend(0f);
        }

        private void OnDestroy()
        {
            uprightSkin?.Dispose();
        }

        /// <summary>
        /// Runs after animation has written this frame's pose, so the values saved here are the
        /// animated ones that RestorePose later puts back.
        /// </summary>
        private void LateUpdate()
        {
            if (mouthWeight > 0f && Jaw != null)
            {
                // The animated jaw rotation is saved every frame before the mouth rotation
                // replaces it.
                animatedJawRotation = Jaw.localRotation;
                hasJawPose = true;
                var openJaw = Quaternion.Euler(-mouthOpening, 0f, 0f);
                Jaw.localRotation = Quaternion.Slerp(
                    animatedJawRotation, ClosedJawRotation * openJaw, Mathf.SmoothStep(0f, 1f, mouthWeight));
            }
            // Outside upright poses only the jaw is touched, and the spring state is cleared so
            // the next upright pose starts at rest.
            if (!suppressing || modified == null)
            {
                ResetCarryWobble();
                return;
            }
            // Reset before sampling so the body offset added in the previous LateUpdate does not
            // stack on the new one.
            Animator.transform.SetLocalPositionAndRotation(visualRestPosition, visualRestRotation);
            for (int i = 0; i < modified.Length; i++) animatedRotations[i] = modified[i].localRotation;
            hasPose = true;
            float blend = UprightWeight;
            // 0.0625 is 0.25 m squared: a body jump larger than 0.25 m in one frame drops both
            // plants so they restart at the paws.
            if ((BodyRoot.position - previousPosition).sqrMagnitude > 0.0625f)
                foreach (var foot in feet) foot.initialized = false;
            previousPosition = BodyRoot.position;
            // Lean the chest into the current turn, smoothed over time.
            turnLean = Mathf.Lerp(turnLean,
                Mathf.Clamp(-View.Motor.TurnRate * 0.018f, -4f, 4f),
                1f - Mathf.Exp(-7f * Time.deltaTime));
            Chest.rotation = Quaternion.AngleAxis(turnLean * blend * (1f - CarryWobble), BodyRoot.forward) * Chest.rotation;
            AnimateCarryWobble(Time.deltaTime);
            // Sneaking adds a slow chest sway and a head that glances around.
            if (sneakBlend > 0f)
            {
                float sway = Mathf.Sin(Time.time * 2.1f);
                ApplyBodyRotation(Chest, new Vector3(sway * 0.65f, 0f, 0f) * sneakBlend);
                ApplyBodyRotation(Head, new Vector3(-sway * 0.45f, Mathf.Sin(Time.time * 0.8f) * 2f +
                    Mathf.Clamp(View.Motor.TurnIntent * 0.08f, -12f, 12f), 0f) * sneakBlend);
            }
            // Tail and feet come before the arm fit, so the arm IK sees the body after its
            // vertical offset.
            AnimateTail(blend);
            ApplyFootContacts();
            // Arms are only fitted when something is carried and its socket exists.
            if (definition == null || !TrySocket(out Vector3 socketPosition, out Quaternion socketRotation)) return;
            bool overhead = definition.CarryMode == HeistCarryMode.Overhead;
            // Extents are used as half extents: BoxExit and TrySocket measure from the item centre
            // to its faces with them.
            Vector3 halfExtents = definition.Extents.ToUnityVector3();
            Quaternion itemRotation = socketRotation *
                Quaternion.Euler(carriedView != null ? carriedView.CarryEuler : Vector3.zero);
            socketPosition += socketRotation *
                (carriedView != null ? carriedView.CarryOffset : Vector3.zero);
            // Carry becomes fully upright with the rest of the raccoon so
            // neither body nor paws detach from the kinematic motor.
            float gripWeight = overhead ? overheadWeight : boxWeight;
            FitPaw(LeftArm, LeftPaw, LeftPalmContact, LeftGripOffset, -1f, socketPosition, socketRotation, itemRotation,
                halfExtents, overhead, gripWeight);
            FitPaw(RightArm, RightPaw, RightPalmContact, RightGripOffset, 1f, socketPosition, socketRotation, itemRotation,
                halfExtents, overhead, gripWeight);
        }

        /// <summary>
        /// Drives a chain of damped springs from body acceleration, turning and gait, then applies
        /// them as extra rotations on top of the animated spine and head.
        /// </summary>
        private void AnimateCarryWobble(float dt)
        {
            if (UprightWeight <= 0f || CarryWobble <= 0f)
            {
                ResetCarryWobble();
                return;
            }
            // A zero or negative frame time keeps the spring state unchanged.
            if (dt <= 0f) return;
            var velocity = View.Motor.PlanarVelocity;
            float turnRate = View.Motor.TurnRate;
            // Hitches over 0.1 s, jumps over 1 m or turns over 75 degrees restart from rest with
            // the current motion as baseline, so no large impulse follows a teleport.
            if (!hasCarryMotion || dt > 0.1f || (BodyRoot.position - previousCarryPosition).sqrMagnitude > 1f ||
                Quaternion.Angle(previousCarryRotation, BodyRoot.rotation) > 75f)
            {
                ResetCarryWobble();
                hasCarryMotion = true;
                previousCarryVelocity = velocity;
                previousCarryTurn = turnRate;
            }
            // The frame's velocity change, capped at 2 m/s, is expressed in body space so that
            // forward and sideways give pitch and roll.
            var localDelta = BodyRoot.InverseTransformDirection(Vector3.ClampMagnitude(velocity - previousCarryVelocity, 2f));
            float turnDelta = Mathf.Clamp(turnRate - previousCarryTurn, -180f, 180f);
            previousCarryVelocity = velocity;
            previousCarryTurn = turnRate;
            previousCarryPosition = BodyRoot.position;
            previousCarryRotation = BodyRoot.rotation;
            // Speeding up by 0.5 m/s forward in one frame adds -22 degrees per second of pitch
            // velocity to the lower spine.
            spineVelocities[0] += new Vector3(-localDelta.z * 44f, -turnDelta * 0.11f, localDelta.x * 38f);
            // Counts half cycles: cycles 3 with phase 0.6 gives step 7.
            int step = cycles * 2 + (phase >= 0.5f ? 1 : 0);
            // Each new half-step while sneaking kicks the spine forward and rolls it to alternate
            // sides on even and odd steps.
            if (sneakBlend > 0f && gaitSpeed > 0.04f && lastWobbleStep >= 0 && step == lastWobbleStep + 1)
                spineVelocities[0] += new Vector3(12f, 0f, step % 2 == 0 ? -8f : 8f) * sneakBlend;
            lastWobbleStep = step;
            spineVelocities[0] = Vector3.ClampMagnitude(spineVelocities[0], 180f);
            // Gait motion reaches full strength at 0.35 speed; 0.175 gives half, and it is zero
            // while airborne.
            float stride = View.Motor.IsGrounded ? Mathf.Clamp01(gaitSpeed / 0.35f) : 0f;
            float locomotion = phase * Mathf.PI * 2f;
            // Pitch bobs at twice the gait frequency plus a slow idle sway, while yaw and roll
            // follow the gait and lean against the turn.
            var target = new Vector3(
                Mathf.Sin(locomotion * 2f) * 2.4f * stride + Mathf.Sin(Time.time * 1.7f) * 0.7f,
                Mathf.Sin(locomotion) * 1.2f * stride + Mathf.Clamp(-turnRate * 0.02f, -4f, 4f),
                Mathf.Sin(locomotion) * 5f * stride + Mathf.Clamp(-turnRate * 0.025f, -5f, 5f));
            // The target stays inside 70% of the limit, so a limit of 16 caps it at 11.2 degrees.
            float limit = Mathf.Clamp(WobbleLimit, 0f, 24f); target = Vector3.ClampMagnitude(target, limit * 0.7f);
            // Frequency is in Hz and becomes rad/s.
            float frequency = Mathf.Clamp(WobbleFrequency, 0.6f, 3f) * Mathf.PI * 2f;
            float damping = Mathf.Clamp(WobbleDamping, 0.15f, 1f);
            // Steps of about 1/120 s over at most 0.1 s: a 1/60 s frame runs two substeps of 1/120
            // s.
            float remaining = Mathf.Min(dt, 0.1f);
            int substepCount = Mathf.CeilToInt(remaining * 120f);
            float substepDt = remaining / substepCount;
            for (int substep = 0; substep < substepCount; substep++)
            {
                // The lower spine springs toward the target; each upper segment chases 1.12 times
                // the one below with a slower, more damped spring, and the head chases 0.65 times
                // the upper spine.
                StepWobble(ref spineAngles[0], ref spineVelocities[0], target, frequency, damping, limit, substepDt);
                for (int i = 1; i < spineAngles.Length; i++)
                    StepWobble(ref spineAngles[i], ref spineVelocities[i], spineAngles[i - 1] * 1.12f,
                        frequency * 0.8f, Mathf.Min(1f, damping + 0.04f), limit, substepDt);
                StepWobble(ref headAngles, ref headVelocity, spineAngles[2] * 0.65f,
                    frequency * 0.78f, 0.58f, limit * 0.65f, substepDt);
            }
            // Strength fades in smoothly with the upright weight and is scaled by CarryWobble.
            float shape = Mathf.SmoothStep(0f, 1f, UprightWeight) * CarryWobble;
            // Apply as residual poses so the Animator can keep owning gait,
            // then add the authored lower-to-upper spring-follow rotations.
            for (int i = 0; i < UprightSpine.Length; i++)
                ApplyBodyRotation(UprightSpine[i], (spineAngles[i] - (i == 0 ? Vector3.zero : spineAngles[i - 1])) * shape);
            ApplyBodyRotation(Head, Vector3.ClampMagnitude(headAngles - spineAngles[2], limit * 0.55f) * shape);
        }

        /// <summary>
        /// Semi-implicit Euler on a damped spring: velocity is updated first from stiffness
        /// frequency² and damping 2·ζ·frequency, then position from the new velocity; damping below
        /// 1 overshoots.
        /// </summary>
        private static void StepWobble(
            ref Vector3 angles, ref Vector3 velocity, Vector3 target,
            float frequency, float damping, float limit, float dt)
        {
            velocity += ((target - angles) * (frequency * frequency) - velocity * (2f * damping * frequency)) * dt;
            angles += velocity * dt;
            // At the limit the angle is clamped to the sphere and only the outward part of the
            // velocity is removed, so the spring can still slide along the edge or fall back.
            if (angles.sqrMagnitude <= limit * limit) return;
            angles = Vector3.ClampMagnitude(angles, limit);
            Vector3 direction = angles.normalized;
            velocity -= direction * Mathf.Max(0f, Vector3.Dot(velocity, direction));
        }

        /// <summary>
        /// Euler angles are read in the body root's axes: the delta is moved into world space by
        /// conjugation and applied before the bone's own world rotation.
        /// </summary>
        private void ApplyBodyRotation(Transform bone, Vector3 angles)
        {
            var delta = Quaternion.Euler(angles);
            bone.rotation = BodyRoot.rotation * delta * Quaternion.Inverse(BodyRoot.rotation) * bone.rotation;
        }

        private void ResetCarryWobble()
        {
            for (int i = 0; i < spineAngles.Length; i++)
                spineAngles[i] = spineVelocities[i] = Vector3.zero;
            headAngles = headVelocity = Vector3.zero;
            hasCarryMotion = false;
            lastWobbleStep = -1;
        }

        /// <summary>
        /// Puts one paw on a face of the item's box: the side face for a box carry or the underside
        /// for an overhead carry, then solves the arm and turns the paw to match.
        /// </summary>
        private void FitPaw(Transform[] arm, Transform paw, Vector3 palmContact, Quaternion grip, float side, Vector3 center, Quaternion socketRotation, Quaternion itemRotation, Vector3 extents, bool overhead, float blend)
        {
            // side is -1 for the left arm and +1 for the right, so each paw pushes on its own side
            // face, or both push up from below in overhead mode.
            Vector3 socketSide = socketRotation * (overhead ? Vector3.down : Vector3.right * side);
            Vector3 localSide = Quaternion.Inverse(itemRotation) * socketSide;
            // Overhead targets are inset towards the middle of the underside
            // rather than hugging the corners.
            Vector3 ribOffset = Vector3.zero;
            if (overhead)
            {
                Vector3 localLateral = Quaternion.Inverse(itemRotation) * (socketRotation * Vector3.right);
                // Overhead paws move 55% of the way from the centre toward the lateral face, on
                // their own side.
                ribOffset = localLateral * BoxExit(Vector3.zero, localLateral, extents) * side * 0.55f;
            }
            // BoxExit gives the distance from the inset point to the box face along the push
            // direction, so the target lies on the surface.
            Vector3 target = center + itemRotation * (ribOffset + localSide * BoxExit(ribOffset, localSide, extents));
            // Orient the palm to the visible box face. This is intentionally
            // visual-only.
            Quaternion targetRotation = socketRotation *
                (overhead ? Quaternion.Euler(0f, 0f, -side * 90f) : Quaternion.identity) * grip;
            // The paw is held 1 cm outside the face, and the rotated palm offset is removed so the
            // palm, not the paw origin, meets the target.
            Vector3 handTarget = target + socketSide * 0.01f -
                targetRotation * Vector3.Scale(palmContact, paw.lossyScale);
            // The elbow hint points down, slightly back and out to the arm's own side in body
            // space.
            Solve(arm, paw, handTarget, BodyRoot.TransformDirection(new Vector3(side * 0.18f, -1f, -0.1f)), blend);
            paw.rotation = Quaternion.Slerp(paw.rotation, targetRotation, blend);
        }

        /// <summary>
        /// Ray-to-box distance: for each axis with a nonzero direction, the distance to the face on
        /// that side; the smallest wins. From the centre of half extents (0.2, 0.1, 0.15),
        /// direction (0.6, 0.8, 0) gives min(0.333, 0.125) = 0.125.
        /// </summary>
        private static float BoxExit(Vector3 start, Vector3 direction, Vector3 extents)
        {
            float distance = float.PositiveInfinity;
            for (int axis = 0; axis < 3; axis++)
            {
                if (Mathf.Abs(direction[axis]) <= 0.0001f) continue;
                distance = Mathf.Min(distance, (Mathf.Sign(direction[axis]) * extents[axis] - start[axis]) / direction[axis]);
            }
            return distance;
        }

        /// <summary>
        /// Works out one vertical shift of the visual body so both hind feet can reach their
        /// targets, and applies it to the Animator transform.
        /// </summary>
        private void FitBodyToSupport()
        {
            // One visual-only translation keeps a body pose true for both grounded
            // feet.
            float target = 0f, minimumBodyY = float.NegativeInfinity, maximumBodyY = float.PositiveInfinity; float support = 0f;
            if (View.Motor.IsGrounded)
            {
                // Only on a slope or a moving surface does the body follow the feet; on still
                // level ground the wanted offset stays zero.
                bool tilted = View.Motor.GroundNormal.y < 0.97f || View.Motor.SurfaceVelocity.sqrMagnitude > 0.001f;
                for (int i = 0; i < 2; i++)
                {
                    var leg = HindLegs[i]; var foot = feet[i];
                    // A swinging foot counts for 0.2 and a planted one for 1, so the planted foot
                    // sets most of the height.
                    float weight = foot.swinging ? 0.2f : 1f;
                    Vector3 footPoint = GroundPoint(foot.lastTarget, leg, Quaternion.identity, out _, out _, false, false);
                    if (tilted) target += (footPoint.y - BodyRoot.position.y) * weight;
                    support += weight;
                    // The body offset must also leave both feet inside their
                    // leg reach.
                    BodyReach(leg, foot.lastTarget, out float low, out float high);
                    minimumBodyY = Mathf.Max(minimumBodyY, low);
                    maximumBodyY = Mathf.Min(maximumBodyY, high);
                }
                // support is at least 0.4 whenever grounded, so this division never divides by
                // zero.
                target /= support;
            }
            // The wanted offset stays between 0.12 m down and 0.42 m up, then is smoothed at rate
            // 12 per second.
            target = Mathf.Clamp(target, -0.12f, 0.42f);
            bodyGroundOffset = Mathf.Lerp(bodyGroundOffset, target, 1f - Mathf.Exp(-12f * Time.deltaTime));
            // While airborne the band stays from minus to plus infinity, so this clamp leaves the
            // smoothed value unchanged.
            if (minimumBodyY <= maximumBodyY)
            {
                // Both-foot-reachable is the primary invariant.
                bodyGroundOffset = Mathf.Clamp(bodyGroundOffset, minimumBodyY, maximumBodyY);
            }
            else
            {
                // Physical convexity can make no rigid offset satisfy both feet.
                // Settle towards the middle of the two reach bands instead.
                bodyGroundOffset = Mathf.Lerp(bodyGroundOffset, (minimumBodyY + maximumBodyY) * 0.5f,
                    1f - Mathf.Exp(-20f * Time.deltaTime));
            }
            // Scaled by the upright weight, so the offset fades in and out with the pose.
            Animator.transform.position += Vector3.up * (bodyGroundOffset * UprightWeight);
        }

        /// <summary>
        /// Order matters: rest pose, plants, slope span fit, body offset and only then the leg IK,
        /// which uses the raised hips.
        /// </summary>
        private void ApplyFootContacts()
        {
            if (!suppressing || modified == null) return;
            float blend = UprightWeight;
            Animator.transform.SetLocalPositionAndRotation(visualRestPosition, visualRestRotation);
            for (int foot = 0; foot < 2; foot++) PlantFoot(foot, blend);
            FitTreadSpan();
            FitBodyToSupport();
            // In the air, plants and body offset are updated but the legs keep their animated
            // pose.
            if (!View.Motor.IsGrounded) return;
            for (int i = 0; i < 2; i++)
            {
                var heading = BodyRoot.rotation * Quaternion.Euler(0f, (i == 0 ? -1f : 1f) * FootTurnout * 0.5f, 0f) * Vector3.forward;
                FitLeg(HindLegs[i], feet[i].lastTarget, heading, blend, sneakBlend);
                HindLegs[i].paw.rotation = Quaternion.Slerp(HindLegs[i].paw.rotation, feet[i].targetRotation, blend);
            }
        }

        /// <summary>
        /// Gives the range of vertical body offsets for which the hip lies no closer than the
        /// minimum reach and no farther than 98.5% of full reach. With hip height 0.5, target at 0,
        /// thigh 0.3, shin 0.2 and the target straight below, the maximum is -0.0075, so the body
        /// must drop 7.5 mm.
        /// </summary>
        private void BodyReach(RaccoonRig.Leg leg, Vector3 target, out float minimum, out float maximum)
        {
            // Range of body heights from which this hip can still reach the
            // target.
            Vector3 hip = leg.upper.position;
            // thigh here spans both upper segments and shin is the paw segment, matching the total
            // leg length used in FitLeg.
            float thigh = Vector3.Distance(hip, leg.middle.position) + Vector3.Distance(leg.middle.position, leg.lower.position);
            float shin = Vector3.Distance(leg.lower.position, leg.paw.position);
            float radial = Vector3.ProjectOnPlane(target - hip, Vector3.up).sqrMagnitude;
            float inner = MinimumLegReach(thigh, shin, sneakBlend);
            float outer = (thigh + shin) * 0.985f;
            // Keep a deliberate margin below the hip; sneaking allows a
            // tighter tuck.
            float margin = Mathf.Lerp(0.12f, 0.045f, sneakBlend);
            minimum = target.y - hip.y + Mathf.Sqrt(Mathf.Max(margin * margin, inner * inner - radial));
            maximum = target.y - hip.y + Mathf.Sqrt(Mathf.Max(0f, outer * outer - radial));
        }

        /// <summary>
        /// On slopes steeper than normal.y 0.9 with at least one foot on a moving surface, checks
        /// whether one body offset can reach both feet and, if not, moves the higher foot.
        /// </summary>
        private void FitTreadSpan()
        {
            if (!View.Motor.IsGrounded || View.Motor.GroundNormal.y >= 0.9f
                || (feet[0].surfaceMotion == null && feet[1].surfaceMotion == null)) return;
            BodyReach(HindLegs[0], feet[0].lastTarget, out float leftLow, out float leftHigh);
            BodyReach(HindLegs[1], feet[1].lastTarget, out float rightLow, out float rightHigh);
            // Reach bands that already overlap need no change.
            if (Mathf.Max(leftLow, rightLow) <= Mathf.Min(leftHigh, rightHigh)) return;

            // Slide the higher paw along the slope towards the other one until
            // a single body offset reaches both.
            int high = feet[0].lastTarget.y > feet[1].lastTarget.y ? 0 : 1;
            var sliding = feet[high]; var supporting = feet[1 - high];
            var highSide = Vector3.ProjectOnPlane(View.Motor.GroundNormal, Vector3.up).normalized;
            // The separation along the slope's horizontal direction is clamped to ±0.25 m and
            // tried in quarters: 25%, 50%, 75% and 100% of it.
            float relativeHeight = Mathf.Clamp(Vector3.Dot(
                supporting.lastTarget - sliding.lastTarget, highSide), -0.25f, 0.25f);
            BodyReach(HindLegs[1 - high], supporting.lastTarget, out float supportLow, out float supportHigh);
            for (int attempt = 1; attempt <= 4; attempt++)
            {
                var candidate = GroundPoint(sliding.lastTarget + highSide * (relativeHeight * attempt / 4f),
                    HindLegs[high], sliding.targetRotation, out Transform surface, out _, false, true);
                BodyReach(HindLegs[high], candidate, out float candidateLow, out float candidateHigh);
                // The first candidate whose band overlaps the supporting foot's band is kept; if
                // none does, both feet stay as they were.
                if (Mathf.Max(candidateLow, supportLow) > Mathf.Min(candidateHigh, supportHigh)) continue;
                sliding.lastTarget = candidate;
                // A planted foot is re-pinned at the new point; a swinging foot only gets its
                // target moved.
                if (!sliding.swinging) SetPlant(sliding, surface, candidate);
                return;
            }
        }

        /// <summary>
        /// Each tail segment is a spring at stiffness 95 and damping 13, about 9.7 rad/s and a
        /// damping ratio near 0.67, chasing a turn counter-swing, a gait wave and an idle sway.
        /// </summary>
        private void AnimateTail(float blend)
        {
            // The step is capped at 0.05 s so a long frame cannot make the tail springs blow up.
            float dt = Mathf.Min(Time.deltaTime, 0.05f);
            for (int i = 0; i < Tail.Length; i++)
            {
                // Each segment lags the one before it by 0.65 rad, so the wave travels down the
                // tail.
                float wave = Mathf.Sin(phase * Mathf.PI * 2f - i * 0.65f) * Mathf.Clamp01(gaitSpeed * 2f) * 7f;
                float idle = Mathf.Sin(Time.time * 2.3f - i * 0.6f) * 2f;
                float target = Mathf.Clamp(-View.Motor.TurnRate * 0.055f, -14f, 14f) + wave + idle;
                tailVelocities[i] += ((target - tailAngles[i]) * 95f - tailVelocities[i] * 13f) * dt;
                tailAngles[i] += tailVelocities[i] * dt;
                // Yaw about the body's up axis from the spring, plus a small pitch bob at twice
                // the gait frequency, both scaled by the upright weight.
                Tail[i].rotation = Quaternion.AngleAxis(tailAngles[i] * blend * 0.55f, BodyRoot.up) *
                    Quaternion.AngleAxis(Mathf.Sin(phase * Mathf.PI * 4f - i * 0.6f) * Mathf.Clamp01(gaitSpeed) * 2f * blend, BodyRoot.right) * Tail[i].rotation;
            }
        }

        /// <summary>
        /// Chooses where one hind paw goes this frame: pinned to the ground during stance, rolled
        /// about the ankle, or moving along an arc from lift-off to a touchdown point ahead during
        /// swing.
        /// </summary>
        private void PlantFoot(int index, float blend)
        {
            var leg = HindLegs[index];
            var foot = feet[index];
            // Airborne feet drop their plant and keep their last target, to restart from the paw
            // on landing.
            if (!View.Motor.IsGrounded) { foot.initialized = false; return; }
            // Ground plants ramp in while the Animator clip cross-fades out.
            // Restart only on a real cadence break, never on ordinary ramping;
            // while the upright pose has no weight the plant follows the paw.
            if (blend <= 0f) foot.initialized = false;
            // The right foot runs half a cycle behind: at phase 0.7 the left foot is at 0.7 and
            // the right at 0.2.
            float local = Mathf.Repeat(phase + index * 0.5f, 1f);
            // The right foot's cycle counts up when phase passes 0.5: cycles 3 with phase 0.7
            // gives 4.
            int currentCycle = cycles + (phase + index * 0.5f >= 1f ? 1 : 0);
            // The only accepted cycle change is the normal end of a swing, one cycle on; any other
            // change, such as the reset to zero when suppression begins, re-plants the foot.
            if (currentCycle != foot.cycle && !(foot.swinging && currentCycle == foot.cycle + 1))
                foot.initialized = false;
            foot.cycle = currentCycle;
            float stanceFraction = StanceFraction;
            float width = StanceWidth;
            // Swing needs the second part of the cycle plus either real motion or, while sneaking,
            // a swing already under way that must finish.
            bool swinging = (gaitSpeed > 0.04f || (sneakBlend > 0.01f && foot.swinging)) && local >= stanceFraction;

            // Use normal squash as an envelope: firm on level ground, softer as
            // the slope steepens, never a hard step above the lock angle.
            float sole = Mathf.InverseLerp(0.75f, 0.98f, View.Motor.GroundNormal.y);
            float roll = FootRoll.Evaluate(local) * Mathf.Clamp01(gaitSpeed / 0.2f) * Mathf.Lerp(0.3f, 1f, sole);
            float swingProgress = Mathf.Clamp01((local - stanceFraction) / (1f - stanceFraction));
            // Sneak toe angle: mid-swing gets the base angle plus a 10-degree tail-off and a 24 ×
            // sin² peak, so 22 becomes 22 + 5 + 24 = 51 at half swing; stance rises from the base
            // toward +10 between local 0.35 and lift-off.
            float toe = swinging
                ? SneakToeAngle + 10f * (1f - SmootherStep(swingProgress)) +
                  24f * Mathf.Pow(Mathf.Sin(swingProgress * Mathf.PI), 2f)
                : SneakToeAngle + 10f * Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.35f, stanceFraction, local));
            roll = Mathf.Lerp(roll, toe * Mathf.Lerp(0.6f, 1f, sole), sneakBlend);
            var footRest = BodyRoot.rotation * Quaternion.Euler(0f, (index == 0 ? -1f : 1f) * FootTurnout, 0f) *
                (index == 0 ? LeftFootRotation : RightFootRotation);

            // Attached moving platforms are tangential. Move the pinned plant in
            // surface-local space so both feet plus the body pivot remain rigid.
            if (foot.initialized && foot.surface != null && foot.surfaceMotion != null)
                foot.plant += foot.surface.InverseTransformVector(
                    foot.surfaceMotion.GetVelocity(View.Motor.GroundNormal) * Time.deltaTime);
            // A fresh plant starts at the current animated paw, dropped onto the ground.
            if (!foot.initialized)
            {
                Vector3 currentPaw = GroundPoint(leg.paw.position, leg, footRest, out Transform surface, out Quaternion currentRotation);
                SetPlant(foot, surface, currentPaw);
                foot.rotation = currentRotation;
                foot.lastTarget = currentPaw; foot.initialized = true; foot.swinging = false;
            }
            Vector3 plantPosition = foot.surface != null ? foot.surface.TransformPoint(foot.plant) : foot.plant;
            // Re-plant when the pinned foot drifts too far from its rest
            // position or from the body's travel plane.
            Vector3 restTarget = BodyRoot.TransformPoint(new Vector3(index == 0 ? -width : width, 0f, FootRestZ));
            // Height of the body's tilted travel plane under the plant; on level ground this is
            // just the body root's height.
            float restHeight = BodyRoot.position.y - Vector3.Dot(View.Motor.GroundNormal,
                new Vector3(plantPosition.x - BodyRoot.position.x, 0f, plantPosition.z - BodyRoot.position.z)) /
                Mathf.Max(0.6f, View.Motor.GroundNormal.y);
            // 0.13 is about 0.36 m of horizontal drift; that or more than 0.5 m of height error
            // pins the foot again at the paw.
            if (Vector3.ProjectOnPlane(plantPosition - restTarget, Vector3.up).sqrMagnitude > 0.13f ||
                Mathf.Abs(plantPosition.y - restHeight) > 0.5f)
            {
                plantPosition = GroundPoint(leg.paw.position, leg, footRest, out Transform surface, out Quaternion currentRotation);
                SetPlant(foot, surface, plantPosition);
                foot.rotation = currentRotation;
                foot.lastTarget = plantPosition; foot.swinging = false;
            }
            // The first swing frame stores where and how the foot left the ground, and the arc is
            // built from there.
            if (swinging && !foot.swinging) { foot.liftOff = foot.lastTarget; foot.liftRotation = foot.rotation; }
            Vector3 target;
            Quaternion rotation;
            if (swinging)
            {
                float arc = (local - stanceFraction) / (1f - stanceFraction);
                float distance = HalfStride();
                var restHip = new Vector3(index == 0 ? -width : width, 0f, FootRestZ);
                // Turn the rest position with the current turn rate, capped.
                restHip = Quaternion.Euler(0f, Mathf.Clamp(View.Motor.TurnRate * 0.12f, -24f, 24f), 0f) * restHip;
                // With no planar velocity the normalized vector is zero, so the foot lands back at
                // its rest spot.
                Vector3 ahead = View.Motor.PlanarVelocity.normalized * distance;
                Vector3 touchdownHip = BodyRoot.InverseTransformPoint(BodyRoot.TransformPoint(restHip) + ahead);
                // A touchdown never crosses to the other side of the body, so
                // the stance width is kept.
                touchdownHip.x = index == 0
                    ? Mathf.Min(touchdownHip.x, -width) : Mathf.Max(touchdownHip.x, width);
                // The foot is reaimed at the touchdown spot every frame of the swing, so it keeps
                // up with the body's changing course.
                Vector3 touchdown = GroundPoint(BodyRoot.TransformPoint(touchdownHip), leg, footRest, out Transform touchdownSurface, out Quaternion touchdownRotation);
                // Lift grows from 4 cm to 7.5 cm as gait speed goes from 0.65 to 3, and is lower
                // on steep ground.
                float arcHeight = Mathf.Lerp(0.04f, 0.075f, Mathf.InverseLerp(0.65f, 3f, gaitSpeed)) *
                                  Mathf.Lerp(0.65f, 1f, sole);
                // Sneaking lifts the paw higher and follows a smoother arc
                // that returns to the rest paw height before touchdown.
                arcHeight = Mathf.Lerp(arcHeight, SneakStepHeight * Mathf.Lerp(0.65f, 1f, sole), sneakBlend);
                float sneakArc = Mathf.Lerp(SwingTravel.Evaluate(arc), SmootherStep(arc), sneakBlend);
                target = Vector3.Lerp(foot.liftOff, touchdown, sneakArc);
                rotation = Quaternion.Slerp(foot.liftRotation, touchdownRotation, sneakArc);
                var rollAxis = rotation * Quaternion.Inverse(index == 0 ? LeftFootRotation : RightFootRotation);
                rotation = Quaternion.AngleAxis(roll, rollAxis * Vector3.right) * rotation;
                // Rises over the first 35% of the swing, holds until the midpoint, then falls to
                // zero by touchdown.
                float smoothLift = SmootherStep(Mathf.Clamp01(arc / 0.35f)) *
                                   (1f - SmootherStep(Mathf.Clamp01((arc - 0.5f) / 0.5f)));
                // A small extra lift late in each half cycle while sneaking.
                float presentation = 0.035f * Mathf.Sin(Mathf.PI *
                    Mathf.InverseLerp(0.8f, 1f, Mathf.Repeat(phase * 2f, 1f))) * sneakBlend;
                target.y += Mathf.Lerp(SwingLift.Evaluate(arc), smoothLift, sneakBlend) * arcHeight + presentation;
                // Sole clearance is checked against the ground under the swinging paw, without
                // tilting the foot to the surface.
                var groundBelow = GroundPoint(target, leg, rotation, out _, out _, alignRotation: false);
                // Keep the swing arc above the ground beneath it.
                target.y = Mathf.Max(target.y, groundBelow.y + smoothLift * arcHeight * sneakBlend + presentation);
            }
            else
            {
                // The first stance frame after a swing pins the foot where the swing ended.
                if (foot.swinging)
                {
                    Vector3 touchdown = GroundPoint(foot.lastTarget, leg, footRest, out Transform touchdownSurface, out Quaternion touchdownRotation);
                    SetPlant(foot, touchdownSurface, touchdown); plantPosition = touchdown;
                    foot.rotation = touchdownRotation;
                }
                // Removes the authored foot rotation to get a frame whose right axis is the roll
                // axis and whose forward axis reaches the ankle pivot.
                var current = foot.rotation * Quaternion.Inverse(index == 0 ? LeftFootRotation : RightFootRotation);
                var rollRotation = Quaternion.AngleAxis(roll, current * Vector3.right);
                // roll occurring about the ankle so the sole swings through
                // the walking cycle.
                var ankle = plantPosition + current * new Vector3(0f, 0f, 0.19f);
                // Turning the pin about a point 0.19 m along the foot's forward axis moves the paw
                // as the sole rolls; the result is then put back onto the ground.
                target = ankle + rollRotation * (plantPosition - ankle);
                rotation = rollRotation * foot.rotation;
                target = GroundPoint(target, leg, rotation, out _, out _, alignRotation: false);
            }
            foot.swinging = swinging; foot.lastTarget = target; foot.targetRotation = rotation;
        }

        /// <summary>
        /// Pins are kept in the surface's local space when there is a surface, so they move with
        /// it, and in world space otherwise.
        /// </summary>
        private static void SetPlant(Foot foot, Transform surface, Vector3 point)
        {
            foot.surface = surface;
            foot.surfaceMotion = surface != null ? surface.GetComponentInParent<RaccoonSurfaceMotion>() : null;
            foot.plant = surface != null ? surface.InverseTransformPoint(point) : point;
        }

        /// <summary>
        /// Finds the ground height at a horizontal spot by raycasting down from 0.28 m above the
        /// body's travel plane for 0.65 m, and can also lift the paw so its sole points clear that
        /// ground.
        /// </summary>
        private Vector3 GroundPoint(Vector3 target, RaccoonRig.Leg leg, Quaternion rotation, out Transform surface, out Quaternion groundedRotation, bool alignRotation = true, bool includeSole = true)
        {
            surface = null;
            float distance = float.MaxValue;
            Vector3 normal = View.Motor.GroundNormal;
            // The body pivots around its own height, so sample its tilted travel
            // plane. Never use raw world Y as the slope/platform reference.
            float restHeight = BodyRoot.position.y - Vector3.Dot(normal,
                new Vector3(target.x - BodyRoot.position.x, 0f, target.z - BodyRoot.position.z))
                / Mathf.Max(0.6f, normal.y);
            float surfaceHeight = restHeight;
            Vector3 surfaceNormal = Vector3.up;
            // Start above the travel plane so gentle upward steps are followed,
            // then cast downward to the actual collider.
            var sample = new Vector3(target.x, restHeight + 0.28f, target.z);
            int count = Physics.RaycastNonAlloc(sample, Vector3.down, groundHits, 0.65f,
                View.Motor.GroundLayers, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < count; i++)
            {
                var hit = groundHits[i];
                // Ignores the raccoon's own colliders and surfaces steeper than normal.y 0.6,
                // about 53 degrees.
                if (hit.collider.transform.IsChildOf(BodyRoot) || hit.normal.y < 0.6f) continue;
                if (GroundGeometry != null && !GroundGeometry.TryResolveContact(ref hit)) continue;
                var motion = hit.collider.GetComponentInParent<RaccoonSurfaceMotion>();
                // A tread surface can swap the hit for its own contact point and treat it as flat.
                if (motion != null && motion.TryGetTreadContact(hit.point, out Vector3 footArea))
                {
                    hit.point = footArea; hit.normal = Vector3.up;
                }
                // Hits more than 0.24 m from the travel plane, or 0.36 m on moving surfaces, are
                // ignored; of the rest the nearest along the ray, and so the highest, wins.
                if (Mathf.Abs(hit.point.y - restHeight) > (motion != null ? 0.36f : 0.24f) || hit.distance >= distance) continue;
                distance = hit.distance;
                surface = hit.collider.transform;
                surfaceHeight = hit.point.y;
                surfaceNormal = hit.normal;
            }
            // The foot tilts toward the surface normal by at most 30 degrees.
            var surfaceAlignment = Quaternion.RotateTowards(Quaternion.identity, Quaternion.FromToRotation(Vector3.up, surfaceNormal), 30f);
            groundedRotation = alignRotation ? surfaceAlignment * rotation : rotation;
            // Without the sole, the raw surface height is returned; with no valid hit it is the
            // travel plane height.
            if (!includeSole) { target.y = surfaceHeight; return target; }
            // Project the sole support points. The target height is set by the
            // lowest signed clearance over those points.
            float worstContact = float.MaxValue;
            // Sole points are measured as if the paw already had the grounded rotation.
            var rotationDelta = groundedRotation * Quaternion.Inverse(leg.paw.rotation);
            if (leg.soleSupports != null)
            {
                foreach (var support in leg.soleSupports)
                {
                    if (support.bone == null || support.localPoints == null) continue;
                    foreach (var point in support.localPoints)
                    {
                        Vector3 worldPoint = support.bone.TransformPoint(point);
                        Vector3 fromPaw = worldPoint - leg.paw.position;
                        worstContact = Mathf.Min(worstContact, Vector3.Dot(surfaceNormal, rotationDelta * fromPaw));
                    }
                }
            }
            // The lowest sole point ends up 2 mm above the surface: a worst contact of -0.03 needs
            // 0.032 of lift. With no sole points, the leg's soleHeight is used instead.
            float requiredLift = worstContact < float.MaxValue ? Mathf.Max(0f, 0.002f - worstContact) : leg.soleHeight;
            // Turns clearance along the normal into vertical height: 0.032 on a normal with y 0.8
            // becomes 0.04.
            target.y = surfaceHeight + requiredLift / Mathf.Max(0.6f, surfaceNormal.y);
            return target;
        }

        /// <summary>
        /// 6t⁵ − 15t⁴ + 10t³: goes 0 to 1 with zero slope and curvature at both ends, and is 0.5 at
        /// t = 0.5.
        /// </summary>
        private static float SmootherStep(float t) => t * t * t * (t * (t * 6f - 15f) + 10f);
        /// <summary>
        /// Normal half stride rises from 0.12 to 0.21 m as gait speed goes from 0.65 to 3, is
        /// blended toward SneakHalfStride, then shrinks to 60% on steep ground; a speed of 1.825 on
        /// level ground without sneaking gives 0.165.
        /// </summary>
        private float HalfStride() => Mathf.Lerp(
            Mathf.Lerp(0.12f, 0.21f, Mathf.InverseLerp(0.65f, 3f, gaitSpeed)),
            SneakHalfStride, sneakBlend) *
            Mathf.Lerp(0.6f, 1f, Mathf.InverseLerp(0.75f, 0.98f, View.Motor.GroundNormal.y));

        /// <summary>
        /// Solves a three-segment hind leg: the hip-to-paw distance is clamped, the ankle is placed
        /// first, then the knee, and each bone is turned so its child lands on the solved point.
        /// </summary>
        private static void FitLeg(RaccoonRig.Leg leg, Vector3 target, Vector3 forward, float blend, float tuck = 0f)
        {
            // blend 0 keeps the paw where the Animator put it.
            target = Vector3.Lerp(leg.paw.position, target, blend);
            Vector3 hip = leg.upper.position;
            float thigh = Vector3.Distance(hip, leg.middle.position);
            float shin = Vector3.Distance(leg.middle.position, leg.lower.position);
            float legLength = thigh + shin;
            float footLength = Vector3.Distance(leg.lower.position, leg.paw.position);
            // Keep the paw target a little below the hip.
            target.y = Mathf.Min(target.y, hip.y - Mathf.Lerp(0.12f, 0.045f, tuck));
            Vector3 reachDirection = (target - hip).normalized;
            // Clamp with a small anatomical margin so the leg is never fed a
            // fully straight or fully folded pose.
            float minimumReach = MinimumLegReach(legLength, footLength, tuck);
            // Between the minimum reach and 98.5% of full length, so the leg is never fully
            // straight and never folded tighter than MinimumLegReach allows.
            float reach = Mathf.Clamp(Vector3.Distance(hip, target), minimumReach, (legLength + footLength) * 0.985f);
            target = hip + reachDirection * reach;

            // Place the ankle first, then the knee between hip and ankle.
            float hipToAnkle = Mathf.Clamp(Mathf.Max(
                legLength * 0.76f, reach - footLength + 0.012f),
                Mathf.Max(Mathf.Abs(thigh - shin) + 0.001f, Mathf.Abs(reach - footLength) + 0.001f),
                Mathf.Min(legLength - 0.001f, reach + footLength - 0.001f));
            // The ankle bends toward the heading and the knee toward the rear, or downward when
            // tucked, so the joints bend in opposite directions.
            Vector3 ankle = BendPoint(hip, target, hipToAnkle, footLength, forward);
            Vector3 knee = BendPoint(hip, ankle, thigh, shin,
                Vector3.Lerp(-forward, Vector3.down, tuck));
            // Top-down order matters: each rotation moves the children, so the next bone is
            // measured from where its parent left it.
            leg.upper.rotation = Quaternion.FromToRotation(leg.middle.position - hip, knee - hip) * leg.upper.rotation;
            leg.middle.rotation = Quaternion.FromToRotation(leg.lower.position - leg.middle.position, ankle - leg.middle.position) * leg.middle.rotation;
            leg.lower.rotation = Quaternion.FromToRotation(leg.paw.position - leg.lower.position, target - leg.lower.position) * leg.lower.rotation;
        }

        /// <summary>
        /// Law of cosines with a plus sign on the cosine term. With thigh 0.3 and shin 0.2
        /// untucked: √(0.09 + 0.04 − 0.06) ≈ 0.265; fully tucked, with the thigh cut to 0.228 and
        /// the angle at 155 degrees, about 0.097.
        /// </summary>
        private static float MinimumLegReach(float thigh, float shin, float tuck)
        {
            // Maintain a realizable non-straight joint angle.
            const float minimumKneeAngle = 120f;
            const float maximumKneeAngle = 155f;
            float squashedThigh = thigh * Mathf.Lerp(1f, 0.76f, tuck);
            float kneeAngle = Mathf.Lerp(minimumKneeAngle, maximumKneeAngle, tuck) * Mathf.Deg2Rad;
            return Mathf.Sqrt(
                squashedThigh * squashedThigh + shin * shin +
                2f * squashedThigh * shin * Mathf.Cos(kneeAngle));
        }

        /// <summary>
        /// Finds the middle joint of a two-segment triangle: along is the distance from start along
        /// the axis, height is the distance out toward the hint. First 0.3, second 0.2 and distance
        /// 0.4 give along 0.2625 and height about 0.145.
        /// </summary>
        private static Vector3 BendPoint(Vector3 start, Vector3 end, float first, float second, Vector3 hint)
        {
            var axis = (end - start).normalized;
            float distance = Vector3.Distance(start, end);
            // A hint parallel to the axis normalizes to zero, leaving the joint on the straight
            // line.
            var tangent = Vector3.ProjectOnPlane(hint, axis).normalized;
            float along = (first * first - second * second + distance * distance) / (2f * distance);
            float height = Mathf.Sqrt(Mathf.Max(0f, first * first - along * along));
            return start + axis * along + tangent * height;
        }

        /// <summary>
        /// Two-bone arm IK on chain entries one and two; entry zero is not rotated.
        /// </summary>
        private static void Solve(Transform[] chain, Transform tip, Vector3 target, Vector3 elbowHint, float amount)
        {
            target = Vector3.Lerp(tip.position, target, amount);
            Transform upper = chain[1];
            Transform lower = chain[2];
            float upperLength = Vector3.Distance(upper.position, lower.position);
            float lowerLength = Vector3.Distance(lower.position, tip.position);
            var toTarget = target - upper.position;
            // A target almost on the shoulder has no direction to solve toward, so the arm is left
            // as animated.
            if (toTarget.sqrMagnitude < 0.000001f) return;
            // The reach is kept inside the triangle's valid range with small margins, so BendPoint
            // always has a real solution.
            float reach = Mathf.Clamp(toTarget.magnitude, Mathf.Abs(upperLength - lowerLength) + 0.005f, (upperLength + lowerLength) * 0.985f);
            target = upper.position + toTarget.normalized * reach;
            var elbow = BendPoint(upper.position, target, upperLength, lowerLength, elbowHint);
            upper.rotation = Quaternion.FromToRotation(lower.position - upper.position, elbow - upper.position) * upper.rotation;
            lower.rotation = Quaternion.FromToRotation(tip.position - lower.position, target - lower.position) * lower.rotation;
        }

        /// <summary>
        /// Bisects the jaw angle in [0, MaximumJawOpening] until the gap between the lower bite
        /// point and the mouth socket, measured along the socket's up axis, matches the item
        /// thickness.
        /// </summary>
        private float OpeningForThickness(float thickness)
        {
            // The socket and thickness are expressed in the jaw parent, so
            // ordinary uniform scale cannot rotate either axis out of contact.
            var jawParent = Jaw.parent;
            Vector3 socket = jawParent.InverseTransformPoint(MouthSocket.position);
            Vector3 opening = jawParent.InverseTransformDirection(MouthSocket.up).normalized;
            // The bite point's position is scaled by the jaw's local scale because it is rotated
            // in the jaw's parent space below.
            Vector3 anchor = Vector3.Scale(LowerBitePoint.localPosition, Jaw.localScale);
            // Keep anchor scale in the perpendicular distance calculation. A
            // uniform jaw scale changes both socket arm and anchor size.
            float perpendicularMetres = jawParent.TransformVector(opening).magnitude;
            float lower = 0f, upper = MaximumJawOpening;
            // Ten halvings narrow the angle to the maximum divided by 1024, about 0.044 degrees at
            // 45.
            for (int i = 0; i < 10; i++)
            {
                float candidate = (lower + upper) * 0.5f;
                Vector3 bitePoint = Jaw.localPosition +
                    ClosedJawRotation * Quaternion.Euler(-candidate, 0f, 0f) * anchor;
                float currentThickness = Vector3.Dot(socket - bitePoint, opening) * perpendicularMetres;
                // Too thin a gap opens further; otherwise it closes. A thickness beyond reach
                // returns close to the maximum, and one already exceeded when closed returns close
                // to zero.
                if (currentThickness < thickness) lower = candidate; else upper = candidate;
            }
            return (lower + upper) * 0.5f;
        }

        /// <summary>
        /// The carry rig under a carrier's view, or null when the view is missing or destroyed
        /// (a destroyed view compares equal to null).
        /// </summary>
        public static RaccoonCarryRig Find(QuantumEntityView view) => view != null ? view.GetComponentInChildren<RaccoonCarryRig>() : null;

        /// <summary>
        /// Gives where a carried item is held and returns true only when something is carried and
        /// its socket exists; otherwise the pose falls back to this transform's pose.
        /// </summary>
        public bool TrySocket(out Vector3 position, out Quaternion rotation)
        {
            // With nothing carried, or in box mode, the box socket is chosen.
            var socket = definition?.CarryMode == HeistCarryMode.Mouth ? MouthSocket
                : definition?.CarryMode == HeistCarryMode.Overhead ? OverheadSocket : CarrySocket;
            position = socket != null ? socket.position : transform.position;
            rotation = socket != null ? socket.rotation : transform.rotation;
            // A mouth item is centred between the upper socket and the lower bite point.
            if (definition?.CarryMode == HeistCarryMode.Mouth && LowerBitePoint != null)
                position = (MouthSocket.position + LowerBitePoint.position) * 0.5f;
            // An overhead item is raised along the socket's up axis by its half height, so its
            // underside rests on the socket.
            if (definition?.CarryMode == HeistCarryMode.Overhead)
                position += rotation * Vector3.up * definition.Extents.Y.AsFloat;
            return definition != null && socket != null;
        }

        /// <summary>
        /// Per-foot gait state: plant holds the pin in surface-local space when surface is set and
        /// in world space otherwise; liftOff and liftRotation hold the swing start, and lastTarget
        /// and targetRotation hold the pose the leg IK reads.
        /// </summary>
        private sealed class Foot
        {
            public bool initialized, swinging;
            public int cycle;
            public Vector3 plant, liftOff, lastTarget;
            public Quaternion rotation, liftRotation, targetRotation;
            public Transform surface;
            public RaccoonSurfaceMotion surfaceMotion;
        }
    }
}
