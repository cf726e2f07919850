/*
 * Presents one raccoon entity from the Quantum simulation. OnActivate reads the raccoon's player,
 * skin flag and nickname from the frame, tints its renderer, and hands the motor and security
 * target over to external simulation. It enables input and owner-only components only for a local
 * player, and only a local raccoon binds itself to ViewContext. Each OnUpdateView reads the
 * predicted frame's HeistRaccoon and KCC, smooths gait and motion phases against the previous
 * predicted frame, and pushes the result into the motor and traversal. Remote raccoons draw a
 * nickname label in OnGUI through the local view's camera.
 */
namespace RaccoonHeist
{
    using Quantum;
    using Photon.Deterministic;
    using UnityEngine;
    using RaccoonHeist.Security;

    public sealed class QuantumRaccoonView : QuantumEntityViewComponent<HeistSession>
    {
        /// <summary>
        /// Stays -1 while no entity is bound; OnActivate sets it from the player ref and
        /// OnDeactivate restores it.
        /// </summary>
        public int PlayerSlot { get; private set; } = -1;
        public RaccoonMotor Motor;
        public RaccoonTraversal Traversal;
        public RaccoonInput Input;
        public RaccoonCamera FollowCamera;
        public CharacterController Capsule;
        public SecurityCameraTarget Target; public Behaviour[] OwnerOnly;
        public SkinnedMeshRenderer VisualRenderer;
        public bool CleanSkin { get; private set; }
        private bool local; private string displayName; private GUIStyle nameStyle;
        /// <summary>
        /// characterRenderers is gathered once in OnActivate, including inactive children; seated
        /// caches the last visibility so renderers are only toggled on a change.
        /// </summary>
        private Renderer[] characterRenderers; private bool seated;
        private static readonly int PlayerTintId=Shader.PropertyToID("_PlayerTint");
        private static readonly int CleanSkinId=Shader.PropertyToID("_CleanSkin");
        private MaterialPropertyBlock tintProperties;

        /// <summary>
        /// Offline, every slot is white; online, slot 0 is bluish, slot 1 reddish, and any other
        /// slot white.
        /// </summary>
        internal static Color PlayerTint(int slot,bool online)=>!online?Color.white:slot switch
        {
            0=>new Color(.68f,.82f,1),1=>new Color(1,.7f,.7f),_=>Color.white
        };

        /// <summary>
        /// Reads the renderer's existing block first so other overrides survive, writes the tint
        /// and a 1/0 skin flag, then clears the reused block. A null renderer is ignored, and the
        /// block is created on first use.
        /// </summary>
        internal static void ApplyPlayerAppearance(Renderer renderer,Color tint,bool cleanSkin,ref MaterialPropertyBlock properties)
        {
            if(renderer==null)return;
            properties??=new MaterialPropertyBlock();
            renderer.GetPropertyBlock(properties);
            properties.SetColor(PlayerTintId,tint);
            properties.SetFloat(CleanSkinId,cleanSkin?1:0);
            renderer.SetPropertyBlock(properties);
            properties.Clear();
        }
        public override void OnActivate(Frame frame)
        {
            // The slot is the player ref as an int; the label adds one, so slot 0 shows as "· 1".
            var raccoon=frame.Get<HeistRaccoon>(EntityRef); PlayerSlot=(int)raccoon.Player;
            CleanSkin=frame.GetPlayerData(raccoon.Player).CleanRaccoonSkin;
            ApplyPlayerAppearance(VisualRenderer,PlayerTint(PlayerSlot,Game.Session.GameMode==DeterministicGameMode.Multiplayer),CleanSkin,ref tintProperties);
            local=Game.PlayerIsLocal(raccoon.Player);
            displayName=$"{frame.GetPlayerData(raccoon.Player).PlayerNickname} · {PlayerSlot+1}";
            // The motor and capsule are switched off here; the motor instead receives its state
            // from OnUpdateView through ApplyExternalState.
            Motor.ExternalSimulation = true;
            characterRenderers=Motor.GetComponentsInChildren<Renderer>(true);
            Motor.enabled=false; Capsule.enabled=false;
            Target.ExternalSimulation=true; Target.ShowLocalHud=local;
            foreach(var c in OwnerOnly)if(c!=null)c.enabled=local;
            Input.enabled=local;
            // The immediate OnUpdateView call applies a first pose without waiting for the next
            // view update.
            if(local){ViewContext.BindLocal(this);if(FollowCamera!=null)FollowCamera.SnapToTarget();}
            OnUpdateView();
        }

        public override void OnDeactivate()
        {
            // Only a raccoon that bound itself as local unbinds, so a remote view never clears the
            // local binding.
            if(local&&ViewContext!=null)ViewContext.UnbindLocal(this);
            Input.enabled=false; foreach(var c in OwnerOnly)if(c!=null)c.enabled=false;
            // Resets the tint to white with no clean skin, so the renderer no longer carries this
            // player's look.
            ApplyPlayerAppearance(VisualRenderer,Color.white,false,ref tintProperties);
            CleanSkin=false;
            PlayerSlot=-1; local=false;
        }

        public override void OnUpdateView()
        {
            // If the predicted frame is missing, or the entity lacks either component, nothing is
            // updated this pass.
            var frame=PredictedFrame; if(frame==null||!frame.TryGet(EntityRef,out HeistRaccoon state)||!frame.TryGet(EntityRef,out KCC kcc))return;
            var data=kcc.Data;
            bool seatedNow=state.Vehicle.IsValid;
            // Interior mode is used when the raccoon is not in a vehicle but has a valid support
            // vehicle.
            if(local)FollowCamera.SetInteriorMode(!seatedNow&&state.SupportVehicle.IsValid);
            if(seatedNow!=seated)
            {
                seated=seatedNow;
                foreach(var renderer in characterRenderers)if(renderer!=null)renderer.enabled=!seated;
            }
            // While seated, only grounding, direction and the sequence counters are sent, and the
            // return also skips posture and the caught flag.
            if(seatedNow)
            {
                Motor.ApplyExternalState(new RaccoonMotionState
                {
                    hybridLocomotion=frame.RuntimeConfig.AnimationDrivenMovement,
                    grounded=true,
                    groundNormal=Vector3.up,
                    direction=state.Direction.ToUnityVector3(),
                    jumpSequence=state.JumpSequence,
                    anticipationSequence=state.AnticipationSequence,
                    landingSequence=state.LandingSequence
                });
                return;
            }
            // Seconds since the last jump: at frame 600 with a 1/60 step the time is 10 s, so a
            // LastJump of 9.93 gives 0.07.
            float since=(frame.Number*frame.DeltaTime-state.LastJump).AsFloat;
            float gaitPhase=state.GaitPhase.AsFloat;
            // motionPhase is the elapsed fraction of the current motion and falls back to 0 when
            // its duration is zero.
            float gaitRate=0,motionPhase=state.MotionDuration>0?(state.MotionTime/state.MotionDuration).AsFloat:0,remainingTravel=0;
            if(frame.RuntimeConfig.AnimationDrivenMovement)
            {
                var previousFrame=PredictedPreviousFrame;
                if(previousFrame!=null&&previousFrame.TryGet(EntityRef,out HeistRaccoon previousState))
                {
                    bool freshMotion=state.Motion==(byte)HeistMotion.Start&&(previousState.Motion!=state.Motion||previousState.MotionTime>state.MotionTime);
                    // Measuring in degrees makes the difference wrap: a previous phase of 0.95 and
                    // a current one of 0.05 give DeltaAngle(342,18)=36, which is 0.1 of a cycle
                    // forward.
                    float gaitDelta=Mathf.DeltaAngle(previousState.GaitPhase.AsFloat*360,gaitPhase*360)/360;
                    // Interpolation is skipped when a start clip has just begun or restarted, or when
                    // the phase went backwards or moved a quarter cycle or more. Those steps are
                    // treated as jumps, and the raw predicted phase with a zero rate is used instead.
                    if(!freshMotion&&gaitDelta>=0&&gaitDelta<.25f)
                    {
                        // The rate is in cycles per second; the phase is blended from the previous
                        // value by InterpolationFactor and wrapped into [0,1).
                        gaitRate=gaitDelta/frame.DeltaTime.AsFloat;
                        gaitPhase=Mathf.Repeat(previousState.GaitPhase.AsFloat+gaitDelta*Game.InterpolationFactor,1);
                    }
                    // Motion phase is lerped only when the same motion and variant continue
                    // without time going backwards.
                    if(previousState.Motion==state.Motion&&previousState.MotionVariant==state.MotionVariant
                       &&previousState.MotionTime<=state.MotionTime&&previousState.MotionDuration>0)
                        motionPhase=Mathf.Lerp((previousState.MotionTime/previousState.MotionDuration).AsFloat,motionPhase,Game.InterpolationFactor);
                }
                if(state.Motion==(byte)HeistMotion.Stop)
                {
                    var locomotion=frame.FindAsset<HeistWorld>(frame.RuntimeConfig.HeistWorld).Locomotion;
                    var clip=locomotion.Clips[state.MotionVariant];
                    // Clip displacement from the current normalized time to the end, scaled by
                    // MotionSpeed/ReferenceSpeed: samples of 1.2 and 0.8, speed 3 and reference 2
                    // give 0.6.
                    remainingTravel=((clip.Sample(FP._1)-clip.Sample(state.MotionTime/state.MotionDuration))*state.MotionSpeed/clip.ReferenceSpeed).AsFloat;
                }
            }
            Motor.ApplyExternalState(new RaccoonMotionState
            {
                hybridLocomotion=frame.RuntimeConfig.AnimationDrivenMovement,
                motion=state.Motion,motionVariant=state.MotionVariant,motionPhase=motionPhase,
                motionDuration=state.MotionDuration.AsFloat,motionRemainingTravel=remainingTravel,
                gaitPhase=gaitPhase,gaitRate=gaitRate,
                velocity=(state.Assisting?data.RealVelocity:state.Velocity).ToUnityVector3(),verticalSpeed=state.VerticalSpeed.AsFloat,
                direction=state.Direction.ToUnityVector3(),
                groundNormal=data.IsGrounded?data.GroundNormal.ToUnityVector3():Vector3.up,
                surfaceVelocity=state.SurfaceVelocity.ToUnityVector3(),
                turnRate=state.TurnRate.AsFloat,turnIntent=state.TurnIntent.AsFloat,
                braking=state.Braking.AsFloat,
                jumpPose=state.Preparing?.32f*Mathf.Clamp01(state.Preparation.AsFloat/Mathf.Max(.001f,state.PreparationDuration.AsFloat)):Mathf.Lerp(.32f,1,Mathf.Clamp01(since/.14f)),
                landingSpeed=state.LandingSpeed.AsFloat,
                landingApproach=state.LandingApproach.AsFloat,
                jumpTravel=state.JumpTravel.AsFloat,
                grounded=data.IsGrounded,
                sneaking=state.Sneaking,moving=state.Moving,preparing=state.Preparing,pivoting=state.Pivoting,assisted=state.HasPlan||state.Assisting,
                jumpSequence=state.JumpSequence,
                anticipationSequence=state.AnticipationSequence,
                landingSequence=state.LandingSequence
            });
            Traversal.ApplyExternalPosture(state.Crouch.AsFloat,state.Narrowness.AsFloat,
                state.WallBias.AsFloat,state.BodyOffset.AsFloat,state.StepHeight.AsFloat,state.SupportNormal.ToUnityVector3(),data.Height.AsFloat);
            // The caught flag comes from the verified frame rather than the predicted one; without
            // a verified state it is left unchanged.
            if(VerifiedFrame!=null && VerifiedFrame.TryGet(EntityRef,out HeistRaccoon verifiedState))
                Target.ApplyExternalCaught(verifiedState.Caught);
        }

        private void OnGUI()
        {
            // Labels are drawn only for remote raccoons, and only while a local view exists and
            // the menu is closed.
            if(local||!IsActive||ViewContext==null||ViewContext.MenuOpen||ViewContext.LocalView==null)return;
            var camera=ViewContext.LocalView.FollowCamera.GetComponent<Camera>();
            var screen=camera.WorldToScreenPoint(Motor.transform.position+Vector3.up*.9f);
            // Points behind the camera or off-screen horizontally are skipped; the vertical
            // position is not checked.
            if(screen.z<=0||screen.x<0||screen.x>Screen.width)return;
            nameStyle??=new GUIStyle(GUI.skin.box){alignment=TextAnchor.MiddleCenter,fontSize=12};
            // GUI coordinates start at the top, so screen.y is flipped; the 130×24 box is centred
            // on the point.
            GUI.Label(new Rect(screen.x-65,Screen.height-screen.y-12,130,24),displayName,nameStyle);
        }
    }
}
