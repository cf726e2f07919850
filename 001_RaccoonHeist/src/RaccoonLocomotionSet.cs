/*
 * Data asset holding a raccoon's locomotion clips, animator controller and the visual rig scale
 * used when extracting root travel.
 */
using UnityEngine;

namespace RaccoonHeist
{
    /// <summary>Species-owned clips.</summary>
    public sealed class RaccoonLocomotionSet : ScriptableObject
    {
        public AnimationClip WalkRoot;
        public AnimationClip RunRoot;
        public RuntimeAnimatorController Controller;
        [Tooltip("World scale of the raccoon's visual rig, used when extracting root travel.")]
        public float VisualScale = 2f;
        /// <summary>
        /// Eight slots, in the order the tooltip lists.
        /// </summary>
        [Tooltip("Walk/run starts, walk/run stops, left/right 90, left/right 180. Transition root curves use world metres.")]
        public AnimationClip[] Motion = new AnimationClip[8];
        /// <summary>
        /// Four pose slots.
        /// </summary>
        public AnimationClip[] PivotPoses = new AnimationClip[4];
    }
}
