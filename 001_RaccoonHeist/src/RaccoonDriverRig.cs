/*
 * Poses a raccoon skeleton each time Present is called. Every bone is first reset to the local
 * rotation captured at the first successful initialization. Procedural offsets are then layered
 * on, driven by an 18-second gesture cycle and by speed, steering and acceleration. Last, each
 * three-joint arm is bent so its paw reaches a wheel grip. Initialize runs lazily from Awake or
 * Present and settles into either success or a permanent invalid state, so missing bindings are
 * logged only once. OnDisable writes the rest rotations back, leaving the skeleton unposed.
 */
using UnityEngine;

namespace RaccoonHeist
{
    /// <summary>Cinematic driver, tail, ear and arm poses for the original raccoon skeleton.</summary>
    [DisallowMultipleComponent]
    public sealed class RaccoonDriverRig : MonoBehaviour
    {
        [SerializeField] Transform spine;
        [SerializeField] Transform head;
        [SerializeField] Transform jaw;
        [SerializeField] Transform leftEar;
        [SerializeField] Transform rightEar;
        [SerializeField] Transform tail;
        [SerializeField] Transform[] leftArm;
        [SerializeField] Transform[] rightArm;
        [SerializeField] Transform leftPaw;
        [SerializeField] Transform rightPaw;
        [SerializeField] Transform leftGrip;
        [SerializeField] Transform rightGrip;
        Transform[] posedBones;
        Quaternion[] restRotations;
        Quaternion leftPawOffset;
        Quaternion rightPawOffset;
        bool initialized;
        bool invalid;

        /// <summary>
        /// Returns true only after bindings are validated and rest data captured; after a failure
        /// it keeps returning false without rechecking the fields.
        /// </summary>
        bool Initialize()
        {
            if (initialized || invalid) return initialized;
            if (spine == null || head == null || jaw == null || leftEar == null || rightEar == null || tail == null
                || leftPaw == null || rightPaw == null || leftGrip == null || rightGrip == null
                || leftArm == null || rightArm == null || leftArm.Length != 3 || rightArm.Length != 3)
            {
                return MissingBindings();
            }

            for (var i = 0; i < 3; i++)
            {
                if (leftArm[i] == null || rightArm[i] == null) return MissingBindings();
            }

            // restRotations is filled from this array index for index, so any new posed bone must
            // be added here to be reset each frame.
            posedBones = new[] { spine, head, jaw, leftEar, rightEar, tail,
                leftArm[0], leftArm[1], leftArm[2], leftPaw, rightArm[0], rightArm[1], rightArm[2], rightPaw };
            restRotations = new Quaternion[posedBones.Length];
            for (var i = 0; i < posedBones.Length; i++) restRotations[i] = posedBones[i].localRotation;
            // Each paw's rotation relative to its grip at setup time; FollowGrip reapplies it so
            // the paw keeps that relative angle as the grip turns.
            leftPawOffset = Quaternion.Inverse(leftGrip.rotation) * leftPaw.rotation;
            rightPawOffset = Quaternion.Inverse(rightGrip.rotation) * rightPaw.rotation;
            initialized = true;
            return true;
        }

        bool MissingBindings()
        {
            invalid = true;
            Debug.LogError("RaccoonDriverRig needs its posed skeleton, two three-joint arms, paws and wheel grips.", this);
            return false;
        }

        void Awake() => Initialize();

        void OnDisable() => RestorePose();

        void RestorePose()
        {
            if (!initialized) return;
            for (var i = 0; i < posedBones.Length; i++)
            {
                if (posedBones[i] != null) posedBones[i].localRotation = restRotations[i];
            }
        }

        public void Present(float time, float speed, float steering, float acceleration, bool handbraking)
        {
            if (!isActiveAndEnabled || !Initialize()) return;
            // Resetting first makes every offset below relative to the rest pose, so rotations do
            // not accumulate from frame to frame.
            RestorePose();
            // Example: at time 21.5 the cycle is 3.5, halfway through the nod window from 2 to 5,
            // so nod peaks at 1.
            var cycle = Mathf.Repeat(time, 18f);
            var nod = Gesture(cycle, 2f, 5f);
            var brace = Gesture(cycle, 7f, 10f);
            var growl = Gesture(cycle, 11f, 14.5f);
            var startle = Gesture(cycle, 15.3f, 16.5f);
            var cheekyTilt = Gesture(cycle, 16.5f, 17.1f);
            // engine reaches 1 at a speed of 5 either way; engineShake is nonzero only inside the
            // growl window.
            var engine = Mathf.Clamp01(Mathf.Abs(speed) / 5f);
            var engineShake = Mathf.Sin(time * 9f) * growl * (0.35f + engine * 0.65f);
            // Example: steering 50 at speed 5 gives -50 * 5 * 0.004 = -1 degree of lean, capped to
            // ±2.
            var steeringLean = Mathf.Clamp(-steering * Mathf.Abs(speed) * 0.004f, -2f, 2f);
            var breath = Mathf.Sin(time * 2.6f) * 0.65f;

            Offset(spine, new Vector3(Mathf.Clamp(acceleration * 0.12f, -2f, 2f) + breath, 0f, steeringLean + engineShake * 2f));

            // Reversing turns the head back; at speed -2 or lower it looks back the full 38
            // degrees.
            var reversePeek = Mathf.Clamp01(-speed / 2f) * 38f;
            var neckTurn = steering * 0.28f - nod * 32f + brace * 28f + reversePeek;
            var neckTilt = engineShake * 7f - startle * 7f + cheekyTilt * 24f;
            Offset(head, new Vector3(
                neckTilt,
                Mathf.Clamp(neckTurn, -42f, 48f),
                nod * -7f + brace * 6f + engineShake * 3f));
            // Jaw, ears and tail rotate in their own local frames rather than through Offset.
            jaw.localRotation *= Quaternion.Euler(-12f * startle - 5f * cheekyTilt, 0f, 0f);

            var earTwitch = Mathf.Sin(time * 24f) * Gesture(cycle, 5.5f, 6.1f) + cheekyTilt;
            leftEar.localRotation *= Quaternion.Euler(earTwitch * 12f, 0f, -earTwitch * 7f);
            rightEar.localRotation *= Quaternion.Euler(earTwitch * 9f, 0f, earTwitch * 7f);

            // The tail swings with an amplitude of 10 degrees while handbraking and 4 otherwise.
            tail.localRotation *= Quaternion.Euler(0f, 0f, Mathf.Sin(time * 3.5f) * (handbraking ? 10 : 4));
            // Arms are solved last so they reach the grips from the already offset spine.
            FollowGrip(leftArm, leftPaw, leftGrip, leftPawOffset);
            FollowGrip(rightArm, rightPaw, rightGrip, rightPawOffset);
        }

        /// <summary>
        /// Applies Euler angles given in this object's frame as a world rotation. Conjugating by
        /// transform.rotation converts them, and the result is applied before the bone's current
        /// world rotation.
        /// </summary>
        void Offset(Transform bone, Vector3 angles)
        {
            var rotation = transform.rotation * Quaternion.Euler(angles) * Quaternion.Inverse(transform.rotation);
            bone.rotation = rotation * bone.rotation;
        }

        /// <summary>
        /// A smooth bump of sin² over the fraction of the window elapsed: 0 at and outside both
        /// ends, 1 at the midpoint.
        /// </summary>
        static float Gesture(float time, float start, float end)
        {
            if (time <= start || time >= end) return 0f;
            var value = Mathf.Sin((time - start) / (end - start) * Mathf.PI);
            return value * value;
        }

        /// <summary>
        /// Cyclic coordinate descent. Each pass turns joints from the last toward the root so the
        /// paw points at the grip. It stops after 20 passes or once the paw is within 0.001 units
        /// (squared distance below 1e-6).
        /// </summary>
        static void FollowGrip(Transform[] arm, Transform paw, Transform grip, Quaternion rotationOffset)
        {
            for (var iteration = 0; iteration < 20; iteration++)
            {
                if ((paw.position - grip.position).sqrMagnitude < 0.000001f) break;
                for (var i = arm.Length - 1; i >= 0; i--)
                {
                    var joint = arm[i];
                    joint.rotation = Quaternion.FromToRotation(paw.position - joint.position,
                        grip.position - joint.position) * joint.rotation;
                }
            }
            // Paw orientation follows the grip's rotation, whether or not the position converged.
            paw.rotation = grip.rotation * rotationOffset;
        }
    }
}
