/*
 * Holds the local transforms under one or more child visual roots on a lower-frequency pose while
 * movement and cameras keep updating every frame. Awake gathers the bones once, and each
 * LateUpdate either samples the freshly animated pose or writes the last sample back over it. When
 * restoreEvaluatedPose is set, the full-rate pose is captured before it is overwritten and put
 * back at end of frame, in the next Update, or on disable. PoseApplied fires after every
 * LateUpdate, and SampledThisFrame tells listeners whether the bones now show a fresh sample.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace RaccoonHeist
{
    // Keeps the visual hierarchy on a held lower-frequency pose while leaving
    // every movement and rendering system on its normal clock.
    [DefaultExecutionOrder(300)]
    [DisallowMultipleComponent]
    public sealed class RaccoonPoseCadence : MonoBehaviour
    {
        [SerializeField] private Transform visualRoot = default;

        [Tooltip("Other visual hierarchies sharing this pose clock, such as a vehicle's separate wheels.")]
        [SerializeField] private Transform[] additionalVisualRoots = Array.Empty<Transform>();

        [Tooltip("12 gives an animation-on-twos cadence. Zero keeps full-rate animation. Movement and cameras are unaffected."), Range(0, 30)]
        [SerializeField] private int posesPerSecond = 12;

        [Tooltip("Restore the full-rate source pose before producers update. Use for suspension and door easing that read their previous transforms.")]
        [SerializeField] private bool restoreEvaluatedPose;

        // Only local bone transforms are held. Blend shapes, materials and other
        // renderer state remain full rate; roots, cameras and movement are untouched.
        private Transform[] bones;
        /// <summary>
        /// Parallel arrays indexed like bones: the first three hold the displayed sample, the
        /// evaluated ones hold this frame's full-rate pose for restoring.
        /// </summary>
        private Vector3[] positions, scales, evaluatedPositions, evaluatedScales;
        private Quaternion[] rotations, evaluatedRotations;
        /// <summary>
        /// Each bone's activeSelf from the previous LateUpdate.
        /// </summary>
        private bool[] activeStates;
        /// <summary>
        /// Seconds since the last sample, keeping the remainder across samples.
        /// </summary>
        private float elapsed;
        private bool hasPose;

        /// <summary>
        /// Raised every LateUpdate, whether the pose was sampled, held or bypassed.
        /// </summary>
        public event Action PoseApplied;

        /// <summary>
        /// False only on frames where the held pose was written over the animated one.
        /// </summary>
        public bool SampledThisFrame { get; private set; }

        private void Awake()
        {
            List<Transform> bindings = new List<Transform>();
            // Overlapping roots, such as an extra root nested inside visualRoot, contribute each
            // bone once, in first-seen order.
            HashSet<Transform> included = new HashSet<Transform>();
            // An invalid root leaves bones null, which makes ApplyCadence fall through to
            // full-rate animation.
            if (!AddVisualRoot(visualRoot, bindings, included)) return;
            foreach (Transform root in additionalVisualRoots)
                if (!AddVisualRoot(root, bindings, included)) return;

            bones = bindings.ToArray();
            positions = new Vector3[bones.Length];
            rotations = new Quaternion[bones.Length];
            scales = new Vector3[bones.Length];
            evaluatedPositions = new Vector3[bones.Length];
            evaluatedRotations = new Quaternion[bones.Length];
            evaluatedScales = new Vector3[bones.Length];
            activeStates = new bool[bones.Length];
        }

        private bool AddVisualRoot(Transform root, List<Transform> bindings, HashSet<Transform> included)
        {
            // Only strict descendants qualify, so the component's own transform is never held.
            if (root == null || root == transform || !root.IsChildOf(transform))
            {
                Debug.LogError("RaccoonPoseCadence needs child visual roots, separate from movement and cameras.", this);
                enabled = false;
                return false;
            }
            // Passing true also gathers inactive children, so bones switched on later are already
            // tracked.
            foreach (Transform bone in root.GetComponentsInChildren<Transform>(true))
                if (included.Add(bone)) bindings.Add(bone);
            return true;
        }

        private void OnEnable()
        {
            hasPose = false;
            elapsed = 0f;
            restoring = StartCoroutine(RestoreAfterRendering());
        }

        private void Update()
        {
            // Only a frame whose end-of-frame restore did not run still has a pose to restore
            // here; the flag makes this a one-shot per LateUpdate.
            RestoreEvaluatedPose();
        }

        // Update runs at this component's late order, after the producers, so the full-rate pose
        // goes back once the held one is rendered and producers read it in their next Update.
        private System.Collections.IEnumerator RestoreAfterRendering()
        {
            var endOfFrame = new WaitForEndOfFrame();
            while (true)
            {
                yield return endOfFrame;
                RestoreEvaluatedPose();
            }
        }

        private void RestoreEvaluatedPose()
        {
            // Only set when restoreEvaluatedPose captured a pose, so this is a no-op otherwise and
            // never touches a null bones array.
            if (!hasEvaluatedPose) return;
            for (int b = 0; b < bones.Length; b++)
            {
                bones[b].SetLocalPositionAndRotation(evaluatedPositions[b], evaluatedRotations[b]);
                bones[b].localScale = evaluatedScales[b];
            }
            hasEvaluatedPose = false;
        }

        private void OnDisable()
        {
            // Leaves the bones on their full-rate pose instead of a stale held one.
            RestoreEvaluatedPose();
            if (restoring != null) StopCoroutine(restoring);
        }

        private bool hasEvaluatedPose;
        private Coroutine restoring;

        private void LateUpdate()
        {
            // Cleared first; every branch in ApplyCadence that does not hold the pose sets it back
            // to true.
            SampledThisFrame = false;
            ApplyCadence();
            PoseApplied?.Invoke();
        }

        private void ApplyCadence()
        {
            // Only visualRoot's active state is checked here, not the additional roots.
            if (bones == null || posesPerSecond <= 0 || !visualRoot.gameObject.activeInHierarchy)
            {
                SampledThisFrame = true;
                hasPose = false;
                elapsed = 0;
                return;
            }

            for (int b = 0; b < bones.Length; b++)
            {
                bool active = bones[b].gameObject.activeSelf;
                // A bone toggling on or off forces a fresh sample instead of holding a pose from
                // before the change.
                if (activeStates[b] != active) hasPose = false;
                activeStates[b] = active;
            }

            // Captured before the held pose overwrites the bones, so the restore brings back this
            // frame's animation.
            if (restoreEvaluatedPose)
            {
                for (int r = 0; r < bones.Length; r++)
                {
                    Transform bone = bones[r];
                    evaluatedPositions[r] = bone.localPosition;
                    evaluatedRotations[r] = bone.localRotation;
                    evaluatedScales[r] = bone.localScale;
                }
                hasEvaluatedPose = true;
            }

            elapsed += Time.deltaTime;
            float interval = 1f / posesPerSecond;
            bool refresh = !hasPose || elapsed >= interval;
            if (refresh)
            {
                SampledThisFrame = true;
                // The remainder is carried rather than zeroed so the average rate stays near
                // posesPerSecond: at 12 per second and 40 fps, the fourth frame reaches 0.1 s and
                // keeps about 0.0167 s.
                elapsed %= interval;
                for (int s = 0; s < bones.Length; s++)
                {
                    positions[s] = bones[s].localPosition;
                    rotations[s] = bones[s].localRotation;
                    scales[s] = bones[s].localScale;
                }
                hasPose = true;
            }
            else
            {
                // Writes the held sample over whatever the producers set this frame.
                for (int a = 0; a < bones.Length; a++)
                {
                    bones[a].SetLocalPositionAndRotation(positions[a], rotations[a]);
                    bones[a].localScale = scales[a];
                }
            }
        }
    }
}
