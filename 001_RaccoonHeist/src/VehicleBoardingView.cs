/*
 * Animates a raccoon driver getting into or out of a vehicle from the state of a deterministic
 * Quantum simulation. Present runs each frame: it eases a view-side progress toward the simulated
 * transfer fraction, swings the door panels, places the entrance ramp, and then chooses one of
 * three routes during a transfer. The routes are a walkable interior (PresentSeat), a stepped cab
 * (PresentSteps), or a side door (inline boarding, or PresentExit). Each route sets the root
 * through SetRoot/Map in an unmapped vehicle space, blends idle, seated and captured outside bone
 * poses, adds sway with AddLife and plants paws through Plant. Present does nothing until
 * Initialize has run, which RestoreDriver triggers.
 */
using Quantum;
using Photon.Deterministic;
using UnityEngine;

namespace RaccoonHeist
{
    // The native animation is sampled, not reparented. The spine, head and
    // tail oscillate slightly while IK plants every paw on the vehicle's
    // geometry.
    public sealed class VehicleBoardingView : MonoBehaviour
    {
        /// <summary>
        /// Moved in its parent's local space. The parent's frame serves as vehicle space for all
        /// the targets below.
        /// </summary>
        public Transform DriverRoot;
        /// <summary>
        /// The bones array of this mesh sets the bone order that every per-bone pose array follows.
        /// </summary>
        public SkinnedMeshRenderer DriverMesh;
        /// <summary>
        /// Each pivot turns about its local Y axis from the rotation it had at Initialize.
        /// </summary>
        public Transform[] DoorPivots;
        /// <summary>
        /// PanelSides is used only when its length equals DoorPivots' length. Otherwise pivot 0 is
        /// side -1 and every other pivot is side 1.
        /// </summary>
        [Tooltip("Optional per-panel entry side and opening angle. Bus entrance leaves share the right-side input.")]
        public int[] PanelSides = new int[0];
        /// <summary>
        /// Degrees at full opening. Used only when the length matches DoorPivots; otherwise 82 for
        /// pivot 0 and -82 for the rest.
        /// </summary>
        public float[] PanelAngles = new float[0];
        /// <summary>
        /// When null, Map and Unmap pass points through unchanged, TransferProgress takes its
        /// default overload and the side-door route runs.
        /// </summary>
        public HeistVehicleConfig Config;
        /// <summary>
        /// Both ramp objects are placed only for a walkable interior whose EntranceRampIndex is not
        /// negative.
        /// </summary>
        public Transform EntranceRamp;
        public BoxCollider EntranceRampSurface;
        /// <summary>
        /// IdleClip is sampled once at time 0 to record the idle pose. WalkClip is sampled at a
        /// time taken from the distance walked.
        /// </summary>
        public AnimationClip IdleClip, WalkClip;
        /// <summary>
        /// These three bones take additive rotation offsets after the pose blend.
        /// </summary>
        public Transform Spine, Head, Tail;
        /// <summary>
        /// Index order matters throughout: index below 2 means front and an even index means left.
        /// Initialize accepts exactly four limbs with three joints each.
        /// </summary>
        [Tooltip("Front left, front right, rear left, rear right. Three joints and the paw for each.")]
        public Limb[] Limbs;

        /// <summary>
        /// Cached once from DriverMesh.bones. The pose arrays below have the same length and order.
        /// </summary>
        Transform[] bones;
        /// <summary>
        /// Bones of the walking character's renderer. They are used as a pose source only where
        /// their count matches bones.
        /// </summary>
        Transform[] walkingBones;
        /// <summary>
        /// home is the authored pose at Initialize, idle is IdleClip at time 0, outside is captured
        /// when a transfer starts, and seated is read from the bones at the top of each Present.
        /// </summary>
        Quaternion[] homeRotations, seatedRotations, outsideRotations, idleRotations;
        Vector3[] homePositions, seatedPositions, outsidePositions, idlePositions;
        /// <summary>
        /// homePosition is stored unmapped, so the seat math shares a space with the unmapped
        /// targets.
        /// </summary>
        Vector3 homePosition, homeScale;
        Quaternion homeRotation;
        Quaternion[] doorHome;
        /// <summary>
        /// The character last passed to Present. walkingBones is refreshed only when this changes.
        /// </summary>
        QuantumRaccoonView walker;
        /// <summary>
        /// Eased copy of the transfer progress. Every threshold below treats it as a 0-to-1
        /// fraction.
        /// </summary>
        float progress;
        /// <summary>
        /// Frame time capped at 0.05 s. Only the IK smoothing in Plant uses it.
        /// </summary>
        float poseDeltaTime;
        bool initialized;

        /// <summary>
        /// Per-limb chain plus runtime IK state. The non-serialized fields are filled by Initialize
        /// and Plant.
        /// </summary>
        [System.Serializable]
        public sealed class Limb
        {
            public Transform[] Joints;
            public Transform Paw;
            /// <summary>
            /// Straight-line distance from joint 0 to joint 2 over the summed segment lengths,
            /// taken in the idle pose. For example, segments of 0.1 and 0.1 that are 0.15 apart
            /// give 0.75.
            /// </summary>
            [System.NonSerialized] public float FoldRatio;
            /// <summary>
            /// Bend directions in DriverRoot space. X is negative for left limbs. The wrist hint
            /// points to -Z for front limbs and +Z for rear limbs, and the elbow hint points the
            /// other way.
            /// </summary>
            [System.NonSerialized] public Vector3 WristHint, ElbowHint;
            /// <summary>
            /// Last smoothed local rotations of the four chain bones. HasPose stays false until the
            /// first Plant after a transfer starts, so that first solve is taken unsmoothed.
            /// </summary>
            [System.NonSerialized] public Quaternion[] SolvedRotations;
            [System.NonSerialized] public bool HasPose;
        }

        /// <summary>
        /// Runs once only. It validates references, caches the home pose, samples the idle pose and
        /// paw placement, then restores the home pose. The home pose must be read before IdleClip
        /// is sampled, because sampling overwrites the bones.
        /// </summary>
        void Initialize()
        {
            if (initialized) return;
            if (DriverRoot == null || DriverMesh == null || IdleClip == null || WalkClip == null || Spine == null ||
                Head == null || Tail == null || DoorPivots == null || Limbs == null || Limbs.Length != 4)
                MissingReferences();
            else
            {
                // A single bad limb stops setup before initialized is set, so Present stays inert.
                foreach (var limb in Limbs) if (limb == null || limb.Paw == null || limb.Joints == null || limb.Joints.Length != 3 ||
                    limb.Joints[0] == null || limb.Joints[1] == null || limb.Joints[2] == null) { MissingReferences(); return; }

                var animator = DriverRoot.GetComponent<Animator>();
                // The Animator is disabled and root motion turned off, so bones and root stay
                // where this script writes them.
                if (animator == null) animator = DriverRoot.gameObject.AddComponent<Animator>();
                animator.enabled = false;
                animator.applyRootMotion = false;

                bones = DriverMesh.bones;
                homeRotations = new Quaternion[bones.Length];
                seatedRotations = new Quaternion[bones.Length];
                outsideRotations = new Quaternion[bones.Length];
                idleRotations = new Quaternion[bones.Length];
                homePositions = new Vector3[bones.Length];
                seatedPositions = new Vector3[bones.Length];
                outsidePositions = new Vector3[bones.Length];
                idlePositions = new Vector3[bones.Length];
                for (int i = 0; i < bones.Length; i++)
                {
                    homeRotations[i] = bones[i].localRotation;
                    homePositions[i] = bones[i].localPosition;
                }
                // Unmapped so that Map in SetRoot reproduces the same local position.
                homePosition = Unmap(DriverRoot.localPosition);
                homeRotation = DriverRoot.localRotation;
                homeScale = DriverRoot.localScale;
                doorHome = new Quaternion[DoorPivots.Length];
                for (int i = 0; i < DoorPivots.Length; i++) doorHome[i] = DoorPivots[i].localRotation;

                // Sampling writes the idle frame straight onto the bones. RestoreDriver at the end
                // undoes this.
                IdleClip.SampleAnimation(DriverRoot.gameObject, 0f);
                for (int i = 0; i < bones.Length; i++) { idleRotations[i] = bones[i].localRotation; idlePositions[i] = bones[i].localPosition; }
                for (int i = 0; i < 4; i++)
                {
                    // Paw positions in DriverRoot's own space, which includes its scale.
                    // Multiplying by 2 or homeScale.x later rebuilds them at the outside scale or
                    // the seated scale.
                    idleFeet[i] = DriverRoot.InverseTransformPoint(Limbs[i].Paw.position);
                    // Paw rotation relative to the root, reapplied later on top of turned,
                    // approach or homeRotation.
                    idleFootRotations[i] = Quaternion.Inverse(DriverRoot.rotation) * Limbs[i].Paw.rotation;
                    var j = Limbs[i].Joints;
                    Limbs[i].SolvedRotations = new Quaternion[4];
                    Limbs[i].FoldRatio = Vector3.Distance(j[0].position, j[2].position) / (Vector3.Distance(j[0].position, j[1].position) + Vector3.Distance(j[1].position, j[2].position));
                    // Hints depend on side and end only, so mirrored limbs bend in mirrored
                    // directions.
                    Limbs[i].WristHint = new Vector3(i % 2 == 0 ? -0.4f : 0.4f, 0f, i < 2 ? -1f : 1f);
                    Limbs[i].ElbowHint = new Vector3(i % 2 == 0 ? -0.2f : 0.2f, 0f, i < 2 ? 1f : -1f);
                }
                // Set before RestoreDriver, which returns early unless initialized is true.
                initialized = true;
                RestoreDriver();
            }
        }

        /// <summary>
        /// Disables the component, so RestoreDriver and Present then return at once.
        /// </summary>
        void MissingReferences()
        {
            Debug.LogError("VehicleBoardingView requires panel bindings, idle/walk clips, spine/head/tail and all four paw chains.", this);
            enabled = false;
        }

        /// <summary>
        /// The first call also performs setup. Afterward it puts the root, scale and every bone
        /// back to the home pose.
        /// </summary>
        public void RestoreDriver()
        {
            if (!enabled) return;
            Initialize();
            if (!initialized) return;
            SetRoot(homePosition, homeRotation);
            DriverRoot.localScale = homeScale;
            for (int i = 0; i < bones.Length; i++) bones[i].SetLocalPositionAndRotation(homePositions[i], homeRotations[i]);
        }

        /// <summary>
        /// Call once per frame with the simulated vehicle and the rider's normal view. Doors and
        /// ramp update even when no transfer is running.
        /// </summary>
        public void Present(HeistVehicle state, QuantumRaccoonView character, float dt)
        {
            if (!enabled || !initialized) return;
            // Capped so that a long frame cannot make the paw smoothing jump. The easing for
            // progress and doors uses the raw dt.
            poseDeltaTime = Mathf.Min(dt, 0.05f);
            float t = (Config != null
                ? HeistVehicles.TransferProgress(state.TransferElapsed, state.DoorSide, state.TransferPhase, Config)
                : HeistVehicles.TransferProgress(state.TransferElapsed, state.DoorSide, state.TransferPhase)).AsFloat;
            // A new rider swaps the bone source. The capture below compares bone counts before
            // using that source.
            if (walker != character) { walker = character;
                walkingBones = walker != null && walker.VisualRenderer != null ? walker.VisualRenderer.bones : null; }
            // A new transfer sequence snaps progress without easing, clears limb smoothing and
            // records the outside pose. That pose comes from the walking character when the bone
            // counts match, from the current bones otherwise, and from the idle pose when an
            // upright cargo carrier is boarding.
            if (sequence != state.TransferSequence)
            {
                sequence = state.TransferSequence;
                progress = t;
                foreach (var limb in Limbs) limb.HasPose = false;
                var walkerRig = walker != null ? walker.GetComponent<RaccoonCarryRig>() : null;
                bool uprightFromCargo = state.TransferPhase == HeistVehicles.Entering && walkerRig != null && walkerRig.IsUpright;
                for (int i = 0; i < bones.Length; i++)
                {
                    var source = walkingBones != null && walkingBones.Length == bones.Length ? walkingBones[i] : bones[i];
                    outsideRotations[i] = uprightFromCargo ? idleRotations[i] : source.localRotation;
                    outsidePositions[i] = uprightFromCargo ? idlePositions[i] : source.localPosition;
                }
            }
            // The quantum clock is immediate; the view eases toward it without
            // exceeding the simulated travel fraction.
            progress = Mathf.Lerp(progress, t, 1f - Mathf.Exp(-35f * dt));
            bool boarding = state.TransferPhase == HeistVehicles.Entering;

            bool steps = Config != null && Config.UsesSteps;
            // Side-door timing. When boarding, the door opens over 0.14–0.27 and closes over
            // 0.93–1. When exiting, it opens over 0.02–0.18 and stays open. Phase 0 keeps it shut.
            float doorOpen = state.TransferPhase == 0 ? 0f
                : boarding ? Smooth(0.14f, 0.27f, progress) * (1f - Smooth(0.93f, 1f, progress))
                : Smooth(0.02f, 0.18f, progress);
            // Stepped cabs open earlier and close over 0.94–1 when boarding.
            if (steps && state.TransferPhase != 0) doorOpen = Smooth(0.02f, 0.18f, progress) * (boarding ? 1f - Smooth(0.94f, 1f, progress) : 1f);
            if (Config != null && Config.WalkableInterior) doorOpen = 0f;
            for (int i = 0; i < DoorPivots.Length; i++)
            {
                // Side is -1 or 1 here. It picks the HeldDoorMask bit and whether DoorSide names
                // this panel.
                int side = PanelSides.Length == DoorPivots.Length ? PanelSides[i] : i == 0 ? -1 : 1;
                // Bit 1 holds the side -1 panel open and bit 2 the side 1 panel. A held panel is
                // fully open; any other panel opens only if it is the transfer side.
                float panelOpen = (state.HeldDoorMask & (side < 0 ? 1 : 2)) != 0 ? 1f : state.DoorSide == side ? doorOpen : 0f;
                if (Config != null && Config.WalkableInterior) panelOpen = state.EntranceDoorAmount.AsFloat;
                float angle = (PanelAngles.Length == DoorPivots.Length ? PanelAngles[i] : i == 0 ? 82f : -82f) * panelOpen;
                // Panels close slowly and open fast. At dt = 1/60, closing covers about 8% of the
                // remaining angle per frame.
                float speed = panelOpen == 0f ? 5f : 35f;
                var doorTarget = doorHome[i] * Quaternion.Euler(0f, angle, 0f);
                // Walkable interiors take the simulated amount directly and skip easing.
                DoorPivots[i].localRotation = Config != null && Config.WalkableInterior ? doorTarget
                    : Quaternion.Slerp(DoorPivots[i].localRotation, doorTarget, 1f - Mathf.Exp(-speed * dt));
            }
            if (Config != null && Config.WalkableInterior && Config.EntranceRampIndex >= 0)
            {
                // The simulated ramp amount sets the box. Its extents are half sizes, so both the
                // visual scale and the collider size use twice the extents.
                var box = Config.RampBox(state.EntranceRampAmount);
                var rotation = Quaternion.Euler(box.Euler.ToUnityVector3());
                if (EntranceRamp != null) { EntranceRamp.SetLocalPositionAndRotation(box.Center.ToUnityVector3(), rotation); EntranceRamp.localScale = box.Extents.ToUnityVector3() * 2f; }
                if (EntranceRampSurface != null) { EntranceRampSurface.transform.SetLocalPositionAndRotation(box.Center.ToUnityVector3(), rotation); EntranceRampSurface.size = box.Extents.ToUnityVector3() * 2f; }
            }

            // No driver or no transfer means nothing is posed, and whatever pose the bones have is
            // left alone.
            if (!state.Driver.IsValid || state.TransferPhase == 0) return;

            var parent = DriverRoot.parent;
            // Reads the bones as they stand before this frame writes them. The routes below use
            // this as the seated pose and footholds.
            for (int i = 0; i < bones.Length; i++) { seatedRotations[i] = bones[i].localRotation; seatedPositions[i] = bones[i].localPosition; }
            for (int i = 0; i < 4; i++)
            {
                // Paw positions and rotations in the parent's unmapped space, matching the targets
                // built below.
                seatedFeet[i] = Unmap(parent.InverseTransformPoint(Limbs[i].Paw.position));
                seatedFootRotations[i] = Quaternion.Inverse(parent.rotation) * Limbs[i].Paw.rotation;
            }
            // The world transfer point brought into the parent's unmapped space and dropped 0.015.
            var outside = Unmap(parent.InverseTransformPoint(state.TransferPoint.ToUnityVector3() + Vector3.down * 0.015f));
            if (Config != null && Config.WalkableInterior) PresentSeat(state, outside, progress);
            else if (Config != null && Config.UsesSteps) PresentSteps(state, outside, progress);
            else
            {
                int side = state.DoorSide;
                if (!boarding) { PresentExit(state, outside, side, progress); return; }
                // Boarding path in unmapped vehicle space: the raccoon settles beside the door at
                // outside to waitPoint (0 to 0.14), waits while the door opens (0.14 to 0.27), then
                // walks to entered (0.27 to 0.37) and climbs in along bodyPath.
                var waitPoint = new Vector3(side * 1.95f, outside.y, -0.65f);
                var entered = new Vector3(side * 1.4f, outside.y, 0.02f);
                // Faces inward along X. For side 1, a yaw of -90 turns forward to -X.
                var turned = Quaternion.Euler(0f, -side * 90f, 0f);
                // Side 1 climbs to the mirrored seat and then hops across over progress 0.7–0.9.
                bool rearSeat = side == 1;
                const float climbStart = 0.37f;
                // Climb spans 0.37 to 0.7 for the rear seat and 0.37 to 0.9 otherwise. For the
                // rear seat, progress 0.535 gives climb 0.5.
                float climb = Mathf.InverseLerp(climbStart, rearSeat ? 0.7f : 0.9f, progress);
                float seatRecovery = rearSeat ? Smooth(0.84f, 1f, progress) : Smooth(0.64f, 1f, climb);
                // Base pose each frame. The steps below layer on top of it, so no changes pile up
                // from frame to frame.
                for (int i = 0; i < bones.Length; i++)
                {
                    bones[i].localRotation = Quaternion.Slerp(idleRotations[i], seatedRotations[i], seatRecovery);
                    bones[i].localPosition = Vector3.Lerp(idlePositions[i], seatedPositions[i], seatRecovery);
                }
                Vector3 position;
                Quaternion rotation;
                if (progress < climbStart)
                {
                    bool settling = progress < 0.14f;
                    // Two legs before the climb: outside to waitPoint while settling, then
                    // waitPoint to entered.
                    Vector3 walkStart = settling ? outside : waitPoint, walkEnd = settling ? waitPoint : entered;
                    float walk = settling ? Smooth(0f, 0.14f, progress) : WalkingProgress(0.27f, climbStart, progress);
                    position = Vector3.Lerp(walkStart, walkEnd, walk);
                    var forward = Vector3.ProjectOnPlane(walkEnd - walkStart, Vector3.up);
                    var walkStop = forward.sqrMagnitude > 0.0001f ? Quaternion.LookRotation(forward) : turned;
                    // The rider's simulated facing in parent-local space.
                    var approach = Quaternion.Inverse(parent.rotation) * state.TransferRotation.ToUnityQuaternion();
                    // While settling, the facing turns from approach to the walk direction by
                    // 0.05, then to turned over 0.09–0.14. After the wait it turns toward the walk
                    // direction over 0.27–0.30 and back to turned over 0.31–0.37.
                    rotation = settling
                        ? Quaternion.Slerp(Quaternion.Slerp(approach, walkStop, Smooth(0f, 0.05f, progress)), turned, Smooth(0.09f, 0.14f, progress))
                        : Quaternion.Slerp(Quaternion.Slerp(turned, walkStop, Smooth(0.27f, 0.30f, progress)), turned, Smooth(0.31f, 0.37f, progress));
                    if (progress >= 0.14f && progress <= 0.27f) rotation = turned;
                    // The walk clip plays only on a moving leg, never during the door wait.
                    if ((settling || progress > 0.27f) && forward.sqrMagnitude > 0.001f)
                    {
                        // Clip time is distance over 1.4, wrapped by the clip length. For example,
                        // 1.4 units walked reads the clip at 1 s.
                        WalkClip.SampleAnimation(DriverRoot.gameObject, Mathf.Repeat(forward.magnitude * walk / 1.4f, WalkClip.length));
                        // The pose fades back to idle over the end of each leg.
                        float blend = settling ? Smooth(0.1f, 0.14f, progress) : Smooth(0.33f, 0.37f, progress);
                        for (int i = 0; i < bones.Length; i++)
                        {
                            bones[i].localRotation = Quaternion.Slerp(bones[i].localRotation, idleRotations[i], blend);
                            bones[i].localPosition = Vector3.Lerp(bones[i].localPosition, idlePositions[i], blend);
                        }
                    }
                    // At progress 0 the pose equals the captured outside pose, and the weight
                    // fades to nothing by 0.055. This keeps the handoff from the walking character
                    // from popping.
                    float restore = 1f - Smooth(0f, 0.055f, progress);
                    for (int i = 0; i < bones.Length; i++)
                    {
                        var source = !boarding && walkingBones != null ? walkingBones[i].localRotation : outsideRotations[i];
                        var sourcePosition = !boarding && walkingBones != null ? walkingBones[i].localPosition : outsidePositions[i];
                        bones[i].localRotation = Quaternion.Slerp(bones[i].localRotation, source, restore);
                        bones[i].localPosition = Vector3.Lerp(bones[i].localPosition, sourcePosition, restore);
                    }
                }
                else
                {
                    // Six keys matched to BodyTimes, rising from the door to the seat. The
                    // rear-seat target mirrors home X.
                    bodyPath[0] = entered;
                    bodyPath[1] = new Vector3(side * 1.2f, outside.y + 0.08f, 0.02f);
                    bodyPath[2] = new Vector3(side * 1.02f, 0.18f, 0.02f);
                    bodyPath[3] = new Vector3(side * 0.77f, 0.36f, 0.02f);
                    bodyPath[4] = new Vector3(side * 0.54f, 0.46f, 0.17f);
                    bodyPath[5] = rearSeat ? new Vector3(-homePosition.x, homePosition.y, homePosition.z) : homePosition;
                    // Spline through bodyPath, evaluated at climb.
                    position = BodyPosition(climb);
                    // The body turns to the seat over climb 0.62–0.94. A -18° pitch builds over
                    // 0–0.22 and fades over 0.45–0.73.
                    rotation = Quaternion.Slerp(turned, homeRotation, Smooth(0.62f, 0.94f, climb))
                        * Quaternion.Euler(-18f * Smooth(0f, 0.22f, climb) * (1f - Smooth(0.45f, 0.73f, climb)), 0f, 0f);
                }
                // The rear-seat hop overrides the spline. It goes from mirrored X through 0.08 to
                // home X and dips 0.1 at hop 0.5.
                if (rearSeat && progress >= 0.7f)
                {
                    float hop = Mathf.InverseLerp(0.7f, 0.9f, progress);
                    float bodyX = hop < 0.5f
                        ? Mathf.Lerp(-homePosition.x, 0.08f, Smooth(0f, 0.5f, hop))
                        : Mathf.Lerp(0.08f, homePosition.x, Smooth(0.5f, 1f, hop));
                    position = new Vector3(bodyX, homePosition.y - Mathf.Sin(hop * Mathf.PI) * 0.1f, homePosition.z);
                    rotation = homeRotation;
                }
                SetRoot(position, rotation);
                // Scale shrinks from the outside scale of 2 to the seated scale over climb
                // 0.22–0.88.
                DriverRoot.localScale = Vector3.Lerp(Vector3.one * 2f, homeScale, Smooth(0.22f, 0.88f, climb));
                // Paw IK and sway run only during the climb. Before it, the walk and idle pose
                // stands alone.
                if (progress < climbStart) return;
                AddLife(climb, Smooth(0f, 0.12f, climb) * (1f - seatRecovery), side, false);

                for (int i = 0; i < 4; i++)
                {
                    bool front = i < 2, left = i % 2 == 0;
                    // The idle stance at outside scale, turned inward, around the entered point.
                    var preAnchor = entered + turned * (idleFeet[i] * 2f);
                    // Sill footholds. Front and rear paws differ slightly, and each paw is pushed
                    // 0.1 or 0.11 along Z depending on which side of the body it is on.
                    var midAnchor = new Vector3(side * (front ? 0.87f : 0.93f), front ? 0.365f : 0.38f, 0.04f + (left ? -side : side) * 0.1f);
                    var nativeAnchor = new Vector3(side * 0.7f, 0.57f, 0.05f + (left ? -side : side) * 0.11f);
                    // The rear seat uses fixed passenger-seat spots until the hop carries the paws
                    // across.
                    var settled = rearSeat ? PassengerPaw(i) : seatedFeet[i];
                    var settledRotation = rearSeat ? homeRotation * idleFootRotations[i] : seatedFootRotations[i];
                    var solveRotation = turned * idleFootRotations[i];
                    Vector3 target;
                    // Front paws go pre to mid, mid to native, then native to settled, each later
                    // move starting after the earlier one.
                    if (front)
                    {
                        // Left paws lead and right paws lag by about 0.1, so the paws step one
                        // after another instead of together.
                        float preStart = left ? 0f : 0.09f;
                        float preEnd = left ? 0.17f : 0.25f;
                        target = Step(preAnchor, midAnchor, preStart, preEnd, climb, 0.06f);
                        if (climb >= preEnd) target = Step(midAnchor, nativeAnchor, left ? 0.18f : 0.28f, left ? 0.36f : 0.46f, climb, 0.055f);
                        float settleStart = left ? 0.6f : 0.67f;
                        if (climb >= settleStart)
                        {
                            target = Step(nativeAnchor, settled, settleStart, left ? 0.94f : 1f, climb, 0.04f);
                            solveRotation = Quaternion.Slerp(solveRotation, settledRotation, Smooth(settleStart, left ? 0.94f : 1f, climb));
                        }
                    }
                    else
                    {
                        // Rear paws rise to the sill and then plant. Between descentStart and
                        // plantStart, Step holds them at midAnchor.
                        float riseStart = left ? 0.26f : 0.36f;
                        float descentStart = left ? 0.51f : 0.59f;
                        target = Step(preAnchor, midAnchor, riseStart, descentStart, climb, 0.09f);
                        float plantStart = left ? 0.55f : 0.64f;
                        float plantEnd = left ? 0.79f : 0.88f;
                        if (climb >= descentStart) target = Step(midAnchor, settled, plantStart, plantEnd, climb, 0.07f);
                        solveRotation = Quaternion.Slerp(solveRotation, settledRotation, Smooth(plantStart, plantEnd, climb));
                    }
                    if (rearSeat && progress >= 0.7f)
                    {
                        float hop = Mathf.InverseLerp(0.7f, 0.9f, progress);
                        // Paw order for the rear-seat hop is front left, rear left, front right,
                        // rear right, with each lift staggered by 0.1.
                        float start = i == 0 ? 0f : i == 2 ? 0.1f : i == 1 ? 0.2f : 0.3f;
                        float peak = i == 0 ? 0.45f : i == 2 ? 0.52f : i == 1 ? 0.65f : 0.75f;
                        // Pass-through point between the two seats. Front paws then stop at port
                        // before the final seat.
                        var jump = new Vector3(left ? 0f : 0.18f, front ? 0.6f : 0.565f, front ? 0.27f : 0.04f);
                        var port = front ? new Vector3(left ? -0.54f : -0.386f, 0.57f, 0.27f) : seatedFeet[i];
                        target = Step(PassengerPaw(i), jump, start, start + 0.25f, hop, 0.065f);
                        if (hop >= start + 0.25f) target = Step(jump, port, peak, peak + 0.25f, hop, 0.065f);
                        solveRotation = homeRotation * idleFootRotations[i];
                        if (front && progress >= (left ? 0.85f : 0.88f))
                        {
                            float seatStart = left ? 0.85f : 0.88f;
                            float seatEnd = left ? 0.98f : 1f;
                            target = Step(port, seatedFeet[i], seatStart, seatEnd, progress, 0.035f);
                            solveRotation = Quaternion.Slerp(solveRotation, seatedFootRotations[i], Smooth(seatStart, seatEnd, progress));
                        }
                        else if (!front) solveRotation = Quaternion.Slerp(solveRotation, seatedFootRotations[i], Smooth(0.9f, 0.99f, progress));
                    }
                    // IK fades in over the first 0.08 of climb and out near the end, leaving the
                    // seated pose alone once the rider is seated.
                    float weight = rearSeat ? Smooth(0.97f, 1f, progress) : Smooth(0.91f, 1f, climb);
                    Plant(Limbs[i], parent.TransformPoint(Map(target)), parent.rotation * solveRotation,
                        Smooth(0f, 0.08f, climb) * (1f - weight));
                }
            }
        }

        /// <summary>
        /// Exit from a side door: rise from the seat, cross between seats for the rear seat only,
        /// descend along bodyPath, then walk to the transfer point.
        /// </summary>
        void PresentExit(HeistVehicle state, Vector3 outside, int side, float t)
        {
            var parent = DriverRoot.parent;
            bool rear = side == 1;
            float riseEnd = rear ? 0.27f : 0.38f;
            // The rear seat crosses over before the descent; the front seat
            // has no crossing.
            float crossEnd = rear ? 0.5f : 0.38f;
            float descentEnd = rear ? 0.82f : 0.78f;
            var turned = Quaternion.Euler(0f, side * 90f, 0f);
            var rise = new Vector3(rear ? homePosition.x : -0.54f, homePosition.y, 0.04f);
            var cross = new Vector3(side * 0.54f, homePosition.y, 0.04f);
            var threshold = new Vector3(side * 1.58f, outside.y, 0.04f);
            // Rescales t so that either rise ends at moveT 0.38. For the rear seat, t = 0.27 gives
            // moveT = 0.27 × 0.38 / 0.27 = 0.38.
            float moveT = t * 0.38f / riseEnd;
            // The seated pose gives way to idle early in the exit.
            float settle = Smooth(0.0f, 0.22f, moveT);
            for (int i = 0; i < bones.Length; i++)
            {
                bones[i].localRotation = Quaternion.Slerp(seatedRotations[i], idleRotations[i], settle);
                bones[i].localPosition = Vector3.Lerp(seatedPositions[i], idlePositions[i], settle);
            }
            float rise01 = Smooth(0.08f, 0.35f, moveT);
            var position = Vector3.Lerp(homePosition, rise, rise01);
            var rotation = Quaternion.Slerp(homeRotation, turned, rise01);
            float cross01 = Mathf.InverseLerp(riseEnd, crossEnd, t);
            if (rear && t >= riseEnd)
            {
                position = Vector3.Lerp(rise, cross, Smooth(0f, 1f, cross01));
                // The body sinks up to 0.075 midway through the crossing.
                position.y -= Mathf.Sin(cross01 * Mathf.PI) * 0.075f;
            }
            float descent01 = Mathf.InverseLerp(crossEnd, descentEnd, t);
            // Descent keys run from the crossing point out to the threshold at ground height.
            if (t >= crossEnd)
            {
                bodyPath[0] = cross;
                bodyPath[1] = new Vector3(side * 0.73f, 0.4f, 0.04f);
                bodyPath[2] = new Vector3(side * 1.04f, 0.25f, 0.04f);
                bodyPath[3] = new Vector3(side * 1.31f, 0.11f, 0.04f);
                bodyPath[4] = new Vector3(side * 1.48f, outside.y + 0.025f, 0.04f);
                bodyPath[5] = threshold;
                position = BodyPosition(descent01);
                rotation = turned * Quaternion.Euler(14f * Mathf.Sin(descent01 * Mathf.PI), 0f, 0f);
            }
            SetRoot(position, rotation);
            // Scale grows from the seat scale to the outside scale of 2 during the descent.
            DriverRoot.localScale = Vector3.Lerp(homeScale, Vector3.one * 2f, Smooth(0.12f, 0.85f, descent01));
            // Final walk. The root goes from threshold to outside and turns to the simulated
            // facing. Paw IK is skipped by returning early.
            if (t >= descentEnd)
            {
                float walk = WalkingProgress(descentEnd, 1f, t);
                var forward = Vector3.ProjectOnPlane(outside - threshold, Vector3.up);
                rotation = Quaternion.Slerp(turned, Quaternion.Inverse(parent.rotation) * state.TransferRotation.ToUnityQuaternion(), Smooth(0f, 1f, walk));
                SetRoot(Vector3.Lerp(threshold, outside, walk), rotation);
                WalkClip.SampleAnimation(DriverRoot.gameObject, Mathf.Repeat(forward.magnitude * walk / 1.4f, WalkClip.length));
                // Restore is 0 at both ends of the walk, so the bones match the walking character
                // there (or idle without matching bones). The sampled walk clip shows only in the
                // middle.
                float restore = Smooth(0f, 0.2f, walk) * (1f - Smooth(0.8f, 1f, walk));
                for (int i = 0; i < bones.Length; i++)
                {
                    var source = walkingBones != null && walkingBones.Length == bones.Length ? walkingBones[i].localRotation : idleRotations[i];
                    var sourcePosition = walkingBones != null && walkingBones.Length == bones.Length ? walkingBones[i].localPosition : idlePositions[i];
                    bones[i].localRotation = Quaternion.Slerp(source, bones[i].localRotation, restore);
                    bones[i].localPosition = Vector3.Lerp(sourcePosition, bones[i].localPosition, restore);
                }
                return;
            }

            // Sway fades out over the 0.1 before descentEnd.
            AddLife(t, Smooth(0, 0.12f, t) * (1 - Smooth(descentEnd - 0.1f, descentEnd, t)), side, true);
            // The head turns up to 24° toward the door side early on and returns as the rise
            // completes.
            Offset(Head, new Vector3(0, side * 24f * Smooth(0, 0.08f, moveT) * (1f - rise01), 0));
            for (int i = 0; i < 4; i++)
            {
                bool front = i < 2, left = i % 2 == 0;
                // Idle paw at seat scale around the home root, with heights pinned to the seat
                // surface.
                var home = homePosition + homeRotation * (idleFeet[i] * homeScale.x);
                home.y = front ? 0.57f : 0.55f;
                var rearSeat = ExitSeatPaw(i, rise, turned);
                var passengerSeat = ExitSeatPaw(i, cross, turned);
                float seatingStart = left ? 0f : 0.035f;
                float seatingEnd = left ? 0.16f : 0.2f;
                float leavingStart = front ? left ? 0.16f : 0.2f : left ? 0.08f : 0.15f;
                float leavingEnd = front ? left ? 0.33f : 0.38f : left ? 0.29f : 0.35f;
                // Front paws first step from the seat to the home stance. Rear paws stay put until
                // leavingStart.
                var target = front
                    ? Step(seatedFeet[i], home, seatingStart, seatingEnd, moveT, 0.035f)
                    : seatedFeet[i];
                var solveRotation = front
                    ? Quaternion.Slerp(seatedFootRotations[i], homeRotation * idleFootRotations[i], Smooth(seatingStart, seatingEnd, moveT))
                    : seatedFootRotations[i];
                if (moveT >= leavingStart)
                {
                    target = Step(front ? home : seatedFeet[i], rearSeat, leavingStart, leavingEnd, moveT, 0.055f);
                    solveRotation = Quaternion.Slerp(front ? homeRotation * idleFootRotations[i] : seatedFootRotations[i],
                        turned * idleFootRotations[i], Smooth(leavingStart, leavingEnd, moveT));
                }
                // When crossing, each paw passes over the collar point, staggered by paw.
                if (rear && t >= riseEnd)
                {
                    var collar = new Vector3(front ? 0.18f : 0f, front ? 0.6f : 0.565f, rearSeat.z);
                    float bridgeStart = front ? left ? 0f : 0.12f : left ? 0.2f : 0.3f;
                    float bridgeEnd = front ? left ? 0.42f : 0.54f : left ? 0.61f : 0.7f;
                    target = Step(rearSeat, collar, bridgeStart, bridgeStart + 0.3f, cross01, 0.055f);
                    if (cross01 >= bridgeStart + 0.3f) target = Step(collar, passengerSeat, bridgeEnd, bridgeEnd + 0.3f, cross01, 0.055f);
                    solveRotation = turned * idleFootRotations[i];
                }
                // Descent: each paw steps to a halfway ledge, then to the idle stance at the
                // threshold at outside scale.
                if (t >= crossEnd)
                {
                    var half = new Vector3(side * 0.94f, 0.37f, 0.04f + (left ? side : -side) * 0.085f);
                    var thresholdStep = threshold + turned * (idleFeet[i] * 2f);
                    float halfStart = front ? left ? 0f : 0.12f : left ? 0.23f : 0.34f;
                    float halfPeak = front ? left ? 0.24f : 0.36f : left ? 0.52f : 0.63f;
                    float stepStart = front ? left ? 0.31f : 0.43f : left ? 0.57f : 0.67f;
                    float stepEnd = front ? left ? 0.67f : 0.79f : left ? 0.9f : 1f;
                    target = Step(passengerSeat, half, halfStart, halfPeak, descent01, 0.055f);
                    if (descent01 >= halfPeak) target = Step(half, thresholdStep, stepStart, stepEnd, descent01, 0.055f);
                    solveRotation = turned * idleFootRotations[i];
                }
                // IK fades in over moveT 0–0.08 and out over the last tenth of the descent.
                Plant(Limbs[i], parent.TransformPoint(Map(target)), parent.rotation * solveRotation,
                    Smooth(0, 0.08f, moveT) * (1 - Smooth(0.9f, 1, descent01)));
            }
        }
        /// <summary>
        /// The idle stance at seat scale, facing outward around root, with height pinned to 0.57
        /// for front paws or 0.55 for rear.
        /// </summary>
        Vector3 ExitSeatPaw(int i, Vector3 root, Quaternion outward)
        {
            var target = root + outward * (idleFeet[i] * homeScale.x);
            target.y = i < 2 ? 0.57f : 0.55f;
            return target;
        }

        /// <summary>
        /// Scale, then offset. Unmap undoes both. With scale (2,1,1) and offset (0,0.5,0), the
        /// point (1,0,0) maps to (2,0.5,0) and unmaps back. Unmap divides per component, so every
        /// BoardingScale component must be nonzero.
        /// </summary>
        Vector3 Map(Vector3 p) => Config == null ? p : Vector3.Scale(p, Config.BoardingScale.ToUnityVector3()) + Config.BoardingOffset.ToUnityVector3();
        Vector3 Unmap(Vector3 p)
        {
            if (Config == null) return p;
            p -= Config.BoardingOffset.ToUnityVector3();
            var s = Config.BoardingScale.ToUnityVector3();
            return new Vector3(p.x / s.x, p.y / s.y, p.z / s.z);
        }
        /// <summary>
        /// Only the position is mapped; the rotation goes through as given.
        /// </summary>
        void SetRoot(Vector3 p, Quaternion r) => DriverRoot.SetLocalPositionAndRotation(Map(p), r);

        /// <summary>
        /// Exiting plays the entry timeline backward through p = 1 - progress. All paws are planted
        /// at full weight.
        /// </summary>
        void PresentSeat(HeistVehicle state, Vector3 outside, float progress)
        {
            // A walkable-interior vehicle has no threshold or waypoint: the
            // rider travels directly from the transfer point into its seat.
            var parent = DriverRoot.parent;
            float p = state.TransferPhase == HeistVehicles.Entering ? progress : 1f - progress;
            float travel = Smooth(0f, 1f, p);
            float snap = Smooth(0.48f, 0.96f, p);
            var approach = Quaternion.Inverse(parent.rotation) * state.TransferRotation.ToUnityQuaternion();
            // The root arcs 4·p·(1−p)·0.14 above the straight line, peaking at 0.14 when p = 0.5.
            SetRoot(Vector3.Lerp(outside, homePosition, travel) + Vector3.up * (4f * p * (1f - p) * 0.14f),
                Quaternion.Slerp(approach, homeRotation, travel));
            DriverRoot.localScale = Vector3.Lerp(Vector3.one * 2f, homeScale, travel);
            for (int i = 0; i < bones.Length; i++)
            {
                bones[i].localRotation = Quaternion.Slerp(idleRotations[i], seatedRotations[i], snap);
                bones[i].localPosition = Vector3.Lerp(idlePositions[i], seatedPositions[i], snap);
            }
            for (int i = 0; i < 4; i++)
            {
                bool front = i < 2;
                var start = outside + approach * (idleFeet[i] * 2f);
                // Intermediate front-paw spot just before the seat.
                var preSeat = homePosition + new Vector3(i % 2 == 0 ? -0.13f : 0.13f, 0.08f, -0.1f);
                var target = front ? Step(start, preSeat, 0.08f, 0.35f, p, 0.08f)
                    : Step(start, seatedFeet[i], 0.36f, 0.82f, p, 0.13f);
                // Front paws take two steps: first to preSeat, then to the seat from p 0.44 on.
                if (front && p > 0.44f) target = Step(preSeat, seatedFeet[i], 0.44f, 0.93f, p, 0.08f);
                var rotation = Quaternion.Slerp(approach * idleFootRotations[i], seatedFootRotations[i], snap);
                Plant(Limbs[i], parent.TransformPoint(Map(target)), parent.rotation * rotation, 1f);
            }
            AddLife(p, 1f - snap, 1, state.TransferPhase == HeistVehicles.Exiting);
        }

        /// <summary>
        /// Stepped cab route, reached only when Config is non-null. The root path comes from
        /// Config.CabClimbPoint. Paws move from the ground stance to the step positions and then to
        /// the seat.
        /// </summary>
        void PresentSteps(HeistVehicle state, Vector3 outside, float progress)
        {
            var parent = DriverRoot.parent;
            float p = state.TransferPhase == HeistVehicles.Entering ? progress : 1f - progress;
            int side = state.DoorSide;
            var steps = Config.Steps(side);
            // Entries 0, 1 and 4 of the side's step list are the ground point and the two
            // footholds.
            var beforeStep = steps[0].ToUnityVector3();
            var front = steps[1].ToUnityVector3();
            var back = steps[4].ToUnityVector3();
            var turned = Quaternion.Euler(0f, -side * 90f, 0f);
            var approach = Quaternion.Inverse(parent.rotation) * state.TransferRotation.ToUnityQuaternion();
            float hopEnd = Config.CabHopEnd(side).AsFloat;
            float body = Smooth(0.72f, 1f, p);
            // The simulation's cab path, sampled at the view's progress. It is converted to fixed
            // point, so the view follows the same curve.
            Vector3 position = Config.CabClimbPoint(FP.FromFloat_UNSAFE(p), side, outside.ToFPVector3(), homePosition.ToFPVector3()).ToUnityVector3();
            var rotation = Quaternion.Slerp(approach, turned, Smooth(0, 0.16f, p));
            rotation = Quaternion.Slerp(rotation, homeRotation, body);
            SetRoot(position, rotation);
            DriverRoot.localScale = Vector3.Lerp(Vector3.one * 2f, homeScale, body);

            // Two bumps: one at the door (rising 0.16–0.245, falling 0.25–0.275) and one for the
            // hop (rising 0.27–hopEnd, falling 0.57–0.7).
            float doorHesitation = Smooth(0.16f, 0.245f, p) * (1f - Smooth(0.25f, 0.275f, p));
            float hopHesitation = Smooth(0.27f, hopEnd, p) * (1f - Smooth(0.57f, 0.7f, p));
            for (int i = 0; i < bones.Length; i++)
            {
                bones[i].localRotation = Quaternion.Slerp(idleRotations[i], seatedRotations[i], body);
                bones[i].localPosition = Vector3.Lerp(idlePositions[i], seatedPositions[i], body);
            }
            // Walk clip time follows the distance from outside to the ground point.
            if (p < 0.16f)
            {
                float walk = WalkingProgress(0f, 0.16f, p);
                WalkClip.SampleAnimation(DriverRoot.gameObject, Mathf.Repeat(Vector3.Distance(outside, beforeStep) * walk / 1.4f, WalkClip.length));
            }
            // Pitch spine, head and tail while hesitating at the door and
            // hopping into the cab; the body dips slightly at the door.
            Offset(Spine, new Vector3(-12f * doorHesitation - 16f * hopHesitation, 0f, 0f));
            Offset(Head, new Vector3(8f * doorHesitation + 12f * hopHesitation, 0f, 0f));
            Offset(Tail, new Vector3(-18f * hopHesitation, 0f, 0f));
            DriverRoot.localPosition += Vector3.down * (doorHesitation * 0.075f);

            for (int i = 0; i < 4; i++)
            {
                // Limbs 0 and 1 take this branch and go to the back foothold. The other two go to
                // the front foothold and then the handhold.
                bool rear = i < 2;
                // Idle stance at outside scale around the ground point. It moves with the root
                // during the walk-up before 0.16.
                var source = beforeStep + turned * (idleFeet[i] * 2f);
                if (p < 0.16f) source += position - beforeStep;
                var standing = (rear ? back : front) + new Vector3(side * 0.035f, rear ? 0.035f : 0.02f, (i % 2 == 0 ? -side : side) * 0.13f);
                Vector3 target = source;
                Quaternion solveRotation;
                if (rear)
                {
                    float hopStart = 0.25f;
                    target = Step(source, standing, hopStart, hopEnd - 0.01f, p, 0.1f);
                    if (p >= 0.72f) target = Step(standing, seatedFeet[i], 0.72f, 0.97f, p, 0.06f);
                }
                else
                {
                    float descentStart = i % 2 == 0 ? hopEnd + 0.09f : hopEnd + 0.15f;
                    var cabSource = source + position - beforeStep;
                    // Rises on a sine bump of up to 0.1 between 0.26 and hopEnd.
                    var ascentRest = cabSource + Vector3.up * (Mathf.Sin(Mathf.InverseLerp(0.26f, hopEnd, p) * Mathf.PI) * 0.1f);
                    target = p < 0.26f ? source : Vector3.Lerp(ascentRest, standing, Smooth(hopEnd - 0.025f, hopEnd + 0.05f, p));
                    // Handhold beside the back foothold. These paws stay there from descentStart
                    // until the seat blend at 0.72.
                    var cabHandhold = back + new Vector3(side * 0.06f, 0.02f, (i % 2 == 0 ? -side : side) * 0.12f);
                    if (p >= descentStart) target = Step(standing, cabHandhold, descentStart, 0.7f, p, 0.08f);
                    if (p >= 0.72f) target = Step(cabHandhold, seatedFeet[i], 0.72f, 0.96f, p, 0.07f);
                }
                solveRotation = Quaternion.Slerp(turned * idleFootRotations[i], seatedFootRotations[i], body);
                Plant(Limbs[i], parent.TransformPoint(Map(target)), parent.rotation * solveRotation, 1f);
            }
        }

        /// <summary>
        /// Sine offsets in degrees, scaled by weight, so 0 leaves the pose as is. The head also
        /// yaws a fixed 4° whose sign depends on side and direction.
        /// </summary>
        void AddLife(float phase, float weight, int side, bool exiting)
        {
            float tail = Mathf.Sin(phase * Mathf.PI * 4f - 0.4f);
            Offset(Spine, new Vector3(Mathf.Sin(phase * Mathf.PI * 3f) * 1.8f, tail * 1.5f, tail * 2.5f) * weight);
            Offset(Head, new Vector3(Mathf.Sin(phase * Mathf.PI * 3f + 0.5f) * 2.5f,
                side * (exiting ? 4f : -4f), -tail * 2f) * weight);
            Offset(Tail, new Vector3(2f * Mathf.Sin(phase * Mathf.PI * 3f),
                5f * Mathf.Sin(phase * Mathf.PI * 4f - 1f), 0f) * weight);
        }

        /// <summary>
        /// Turns angles, given about DriverRoot's axes, into world space and applies them before
        /// the bone's current world rotation. It builds on this frame's pose rather than setting
        /// one outright.
        /// </summary>
        void Offset(Transform bone, Vector3 angles)
        {
            bone.rotation = DriverRoot.rotation * Quaternion.Euler(angles) * Quaternion.Inverse(DriverRoot.rotation) * bone.rotation;
        }

        /// <summary>
        /// Cubic Hermite through bodyPath at BodyTimes, with zero end tangents so the body eases at
        /// both ends. For t = 0.5 the segment is 2 (0.45–0.64) and local ≈ 0.263. Tangents are
        /// scaled by duration because local runs from 0 to 1.
        /// </summary>
        Vector3 BodyPosition(float t)
        {
            int segment = 0;
            while (segment < 4 && t > BodyTimes[segment + 1]) segment++;
            float duration = BodyTimes[segment + 1] - BodyTimes[segment];
            float local = Mathf.InverseLerp(BodyTimes[segment], BodyTimes[segment + 1], t);
            var inTangent = segment == 0 ? Vector3.zero : (bodyPath[segment + 1] - bodyPath[segment - 1]) / (BodyTimes[segment + 1] - BodyTimes[segment - 1]);
            var outTangent = segment == 4 ? Vector3.zero : (bodyPath[segment + 2] - bodyPath[segment]) / (BodyTimes[segment + 2] - BodyTimes[segment]);
            return (2f * local * local * local - 3f * local * local + 1f) * bodyPath[segment]
                + (local * local * local - 2f * local * local + local) * duration * inTangent
                + (-2f * local * local * local + 3f * local * local) * bodyPath[segment + 1]
                + (local * local * local - local * local) * duration * outTangent;
        }

        /// <summary>
        /// Fixed paw spots on the passenger side of the seat. Parity sets X, and front or rear sets
        /// height and Z.
        /// </summary>
        static Vector3 PassengerPaw(int i) => new Vector3(i % 2 == 0 ? 0.386f : 0.538f, i < 2 ? 0.57f : 0.55f, i < 2 ? 0.27f : 0.04f);

        /// <summary>
        /// Smooth move with a sine lift that peaks at halfway. Before start it returns from, and
        /// after end it returns to.
        /// </summary>
        static Vector3 Step(Vector3 from, Vector3 to, float start, float end, float t, float lift)
        {
            float k = Smooth(start, end, t);
            return Vector3.Lerp(from, to, k) + Vector3.up * (Mathf.Sin(k * Mathf.PI) * lift);
        }

        /// <summary>
        /// Three-joint and paw IK. Wrist is the paw target pulled within reach, elbow is where
        /// joint 2 should be and knee where joint 1 should be. Each joint is then turned so its
        /// child lands on its point, and the result is smoothed and blended by weight.
        /// </summary>
        void Plant(Limb limb, Vector3 target, Quaternion rotation, float weight)
        {
            var chain = new[] { limb.Joints[0], limb.Joints[1], limb.Joints[2], limb.Paw };
            var start = new[] { chain[0].localRotation, chain[1].localRotation, chain[2].localRotation, limb.Paw.localRotation };
            // Lengths are measured from the current pose on every call.
            float upper = Vector3.Distance(chain[0].position, chain[1].position), lower = Vector3.Distance(chain[1].position, chain[2].position), tarsus = Vector3.Distance(chain[2].position, limb.Paw.position);
            var toTarget = target - chain[0].position;
            float distance = Mathf.Clamp(toTarget.magnitude, 0.005f, upper + lower + tarsus - 0.001f);
            var axis = toTarget.normalized;
            var wrist = chain[0].position + axis * distance;

            // Preferred joint-0-to-joint-2 span is the larger of the idle fold and the distance
            // minus tarsus. It is clamped so both triangles can be solved. With segments 0.1, 0.1,
            // tarsus 0.05, fold 0.75 and distance 0.18, bend = max(0.15, 0.142) = 0.15.
            float bend = Mathf.Clamp(Mathf.Max((upper + lower) * limb.FoldRatio, distance - tarsus + 0.012f), Mathf.Abs(upper - lower) + 0.001f, upper + lower - 0.001f);
            bend = Mathf.Clamp(bend, Mathf.Max(Mathf.Abs(upper - lower) + 0.001f, Mathf.Abs(distance - tarsus) + 0.001f), Mathf.Min(upper + lower - 0.001f, distance + tarsus - 0.001f));
            var elbow = BendPoint(chain[0].position, wrist, bend, tarsus, DriverRoot.rotation * limb.WristHint);
            var knee = BendPoint(chain[0].position, elbow, upper, lower, DriverRoot.rotation * limb.ElbowHint);
            // Each joint rotates only as far as needed to aim its child segment. Going root to tip
            // keeps the later child positions current.
            chain[0].rotation = Quaternion.FromToRotation(chain[1].position - chain[0].position, knee - chain[0].position) * chain[0].rotation;
            chain[1].rotation = Quaternion.FromToRotation(chain[2].position - chain[1].position, elbow - chain[1].position) * chain[1].rotation;
            chain[2].rotation = Quaternion.FromToRotation(limb.Paw.position - chain[2].position, wrist - chain[2].position) * chain[2].rotation;
            limb.Paw.rotation = rotation;

            for (int i = 0; i < chain.Length; i++)
            {
                var bone = chain[i];
                var solved = bone.localRotation;
                // After the first solve, each bone eases toward the new rotation by 1 − e^(−28·dt)
                // but turns at most 540°/s. At the 0.05 s cap that is 27° per frame.
                if (limb.HasPose) solved = Quaternion.RotateTowards(limb.SolvedRotations[i], Quaternion.Slerp(limb.SolvedRotations[i], solved, 1f - Mathf.Exp(-28f * poseDeltaTime)), 540f * poseDeltaTime);
                limb.SolvedRotations[i] = solved;
                bone.localRotation = solved;
            }
            limb.HasPose = true;
            // Blending from the rotations held before the solve, so weight 0 leaves the limb as
            // posed. The smoothing state above is stored before this blend.
            chain[0].localRotation = Quaternion.Slerp(start[0], chain[0].localRotation, weight);
            chain[1].localRotation = Quaternion.Slerp(start[1], chain[1].localRotation, weight);
            chain[2].localRotation = Quaternion.Slerp(start[2], chain[2].localRotation, weight);
            limb.Paw.localRotation = Quaternion.Slerp(start[3], limb.Paw.localRotation, weight);
        }

        /// <summary>
        /// Law of cosines: the returned point lies first from root and second from end, bent toward
        /// hint. With d = 0.15 and both lengths 0.1, offset = 0.075 and radius ≈ 0.066.
        /// </summary>
        static Vector3 BendPoint(Vector3 root, Vector3 end, float first, float second, Vector3 hint)
        {
            var delta = end - root;
            float distance = Mathf.Max(0.0001f, delta.magnitude);
            var axis = delta / distance;
            float offsetFromRoot = Mathf.Clamp((distance * distance + first * first - second * second) / (2f * distance), -first, first);
            var bendAxis = Vector3.ProjectOnPlane(hint, axis);
            // Fall back to world up when the hint is parallel to the axis.
            if (bendAxis.sqrMagnitude < 0.00001f) bendAxis = Vector3.ProjectOnPlane(Vector3.up, axis);
            float bendRadius = Mathf.Sqrt(Mathf.Max(0f, first * first - offsetFromRoot * offsetFromRoot));
            return root + axis * offsetFromRoot + bendAxis.normalized * bendRadius;
        }

        /// <summary>
        /// idleFeet are in DriverRoot space from Initialize. seatedFeet are refreshed in the
        /// parent's unmapped space on every Present during a transfer.
        /// </summary>
        readonly Vector3[] idleFeet = new Vector3[4], seatedFeet = new Vector3[4];
        readonly Quaternion[] idleFootRotations = new Quaternion[4], seatedFootRotations = new Quaternion[4];
        /// <summary>
        /// Key times for the six bodyPath points. BodyPosition reaches index segment + 2, which is
        /// why its search stops at segment 4.
        /// </summary>
        static readonly float[] BodyTimes = new[] { 0f, 0.22f, 0.45f, 0.64f, 0.82f, 1f };
        readonly Vector3[] bodyPath = new Vector3[6];
        /// <summary>
        /// Starts at -1, so the first transfer seen with any other sequence runs the outside-pose
        /// capture.
        /// </summary>
        int sequence = -1;

        /// <summary>
        /// Remaps t to 0–1 across the span and shapes it with the simulation's
        /// HeistVehicles.WalkTravel curve.
        /// </summary>
        static float WalkingProgress(float start, float end, float t)
        {
            return HeistVehicles.WalkTravel(FP.FromFloat_UNSAFE(Mathf.InverseLerp(start, end, t))).AsFloat;
        }

        /// <summary>
        /// Smootherstep on the clamped fraction, flat in slope and curvature at both ends.
        /// Smooth(0.14, 0.27, 0.205) gives 0.5.
        /// </summary>
        static float Smooth(float start, float end, float t)
        {
            float x = Mathf.InverseLerp(start, end, t);
            return x * x * x * (x * (x * 6f - 15f) + 10f);
        }
    }
}
