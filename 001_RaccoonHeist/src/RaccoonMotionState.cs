using UnityEngine;

namespace RaccoonHeist
{
    /// <summary>
    /// One view update of the simulated raccoon: QuantumRaccoonView fills it from the predicted
    /// frame and RaccoonMotor.ApplyExternalState reads it.
    /// </summary>
    public struct RaccoonMotionState
    {
        public bool hybridLocomotion;
        /// <summary>The simulation's motion id (RaccoonMotor.MotionMode) and clip variant.</summary>
        public int motion, motionVariant;
        public float motionPhase, motionDuration, motionRemainingTravel;
        public float gaitPhase, gaitRate;
        public Vector3 velocity;
        public float verticalSpeed;
        public Vector3 direction, groundNormal, surfaceVelocity;
        public float turnRate, turnIntent, braking, jumpPose, landingSpeed, landingApproach, jumpTravel;
        public bool grounded, sneaking, moving, preparing, pivoting, assisted;
        /// <summary>Counters that grow by one per event; the motor fires an event when one grows.</summary>
        public int jumpSequence, anticipationSequence, landingSequence;
    }
}
