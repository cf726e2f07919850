using System;
using System.Linq;
using System.Reflection;
using Photon.Deterministic;
using Quantum;
using RaccoonHeist.Host;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;
using Assert = Xunit.Assert;

namespace RaccoonHeist.Tests
{
    /// <summary>
    /// The raccoon view's scripts in the host's heist scene, the simulation driven by test input: what each
    /// script sets (parameters, transforms, values) follows the simulated state. Art is a blank placeholder.
    /// </summary>
    public sealed class RaccoonViewTests : HeistSceneTests
    {
        static T Field<T>(object target, string name) => (T)target.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).GetValue(target);

        static Frame Predicted(HeistSession heist) => heist.Runner.Game.Frames.Predicted;

        static HeistRaccoon State(HeistSession heist, QuantumRaccoonView view) => Predicted(heist).Get<HeistRaccoon>(view.EntityRef);

        /// <summary>Every simulation tick of the session takes its input from the local raccoon's view.</summary>
        static void Drive(HeistSession heist, Func<QuantumRaccoonView, Input> input) =>
            heist.TestInput = _ => heist.LocalView != null ? input(heist.LocalView) : default;

        QuantumRaccoonView Play(bool animationDriven = false)
        {
            session.AnimationDrivenMovement = animationDriven;
            EngineHost.ClickButton("PLAY SOLO");
            Until(() => session.LocalView != null);
            return session.LocalView;
        }

        /// <summary>Aims from above the head at a point, as the camera does, and (unless there) moves toward it across the floor.</summary>
        static Input Toward(QuantumRaccoonView view, Vector3 target, bool move = true, bool sprint = false, bool interact = false)
        {
            var position = view.transform.position;
            var flat = Vector3.ProjectOnPlane(target - position, Vector3.up);
            var step = move && flat.magnitude > 0.15f ? flat.normalized : Vector3.zero;
            return new Input
            {
                Move = new FPVector2(FP.FromFloat_UNSAFE(step.x), FP.FromFloat_UNSAFE(step.z)), Sprint = sprint, Interact = interact,
                AimOrigin = (position + Vector3.up).ToFPVector3(), AimDirection = (target - position - Vector3.up).normalized.ToFPVector3(),
            };
        }

        static void Walk(HeistSession heist, Vector3 target, bool sprint = false)
        {
            Drive(heist, view => Toward(view, target, sprint: sprint));
            Until(() => Vector3.ProjectOnPlane(heist.LocalView.transform.position - target, Vector3.up).magnitude < 0.2f);
            Drive(heist, _ => default);
        }

        /// <summary>One press of Interact, standing, aimed at a point (or at nothing).</summary>
        static void Press(HeistSession heist, Vector3? aim)
        {
            var polls = 0;
            Drive(heist, view => polls++ > 0 ? default : aim is Vector3 at ? Toward(view, at, move: false, interact: true) : new Input { Interact = true });
            Frames(3);
        }

        /// <summary>From the spawn through the shop's swing door, inside.</summary>
        void EnterShop()
        {
            Walk(session, new Vector3(-7f, 0f, 2.5f), sprint: true);
            Walk(session, new Vector3(-7f, 0f, 5.5f));
        }

        static QuantumLootView Loot(HeistCarryMode mode) => UnityEngine.Object.FindObjectsByType<QuantumLootView>(FindObjectsSortMode.None).Single(loot => loot.CarryMode == mode);

        [Fact]
        public void TheViewTintsOnlineSlotsHidesASeatedRiderAndShowsTheVerifiedCatch()
        {
            // An online heist with the clean skin, and beside it (another process, as it were) a solo heist.
            session.CleanRaccoonSkin = true;
            EngineHost.ClickButton("CREATE ONLINE HEIST");
            Until(() => session.LocalView != null);
            var solo = GameScene.Load(LoadSceneMode.Additive);
            solo.ViewUpdater.SetCurrentGame(null);
            EngineHost.ClickButton("PLAY SOLO");
            Until(() => solo.LocalView != null);
            var online = session.LocalView;

            static (Color, float) Appearance(QuantumRaccoonView view)
            {
                var block = new MaterialPropertyBlock();
                view.VisualRenderer.GetPropertyBlock(block);
                return (block.GetColor("_PlayerTint"), block.GetFloat("_CleanSkin"));
            }

            Assert.Equal((new Color(.68f, .82f, 1f), 1f), Appearance(online));
            Assert.Equal((Color.white, 0f), Appearance(solo.LocalView));

            // The solo raccoon walks into the security camera's view while the online one spawns a car at the station and boards it.
            Drive(solo, view => Toward(view, new Vector3(11f, 0f, -4f), sprint: true));
            Walk(session, new Vector3(-14f, 0f, -17.5f));
            Press(session, null);
            var station = Predicted(session).Filter<HeistVehicleStationState>();
            Assert.True(station.Next(out _, out var pad) && pad.Spawned.IsValid);
            var pose = Predicted(session).Get<Transform3D>(pad.Spawned);
            var config = Predicted(session).FindAsset<HeistVehicleConfig>(Predicted(session).Get<HeistVehicle>(pad.Spawned).Config);
            var door = (pose.Position + pose.Rotation * config.EntryPoint(-1)).ToUnityVector3();
            Walk(session, new Vector3(door.x - 3f, 0f, door.z + 1f));
            Walk(session, new Vector3(door.x, 0f, door.z));
            Press(session, door);
            Until(() => State(session, online).Vehicle.IsValid);
            Frames(1);
            Assert.All(online.GetComponentsInChildren<Renderer>(true), renderer => Assert.False(renderer.enabled));
            Assert.True(solo.LocalView.VisualRenderer.enabled);

            Until(() => solo.LocalView.Target.IsCaught);
            Assert.True(solo.Runner.Game.Frames.Verified.Get<HeistRaccoon>(solo.LocalView.EntityRef).Caught);
            Assert.False(online.Target.IsCaught);
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void TheAnimatorFollowsTheMotorInClassicAndAnimationDrivenMovement(bool animationDriven)
        {
            var view = Play(animationDriven);
            var animator = view.GetComponentInChildren<Animator>();
            var motor = view.Motor;
            Drive(session, _ => new Input { Move = new FPVector2(0, 1) });
            Frames(10);
            var offset = animator.GetCurrentAnimatorStateInfo(0).normalizedTime - motor.GaitPhase;
            Frames(1);

            Assert.Equal(animationDriven ? "Raccoon Hybrid Locomotion" : "Raccoon Locomotion", animator.runtimeAnimatorController.name);
            Assert.True(animator.GetBool("Grounded"));
            Assert.InRange(animator.GetFloat("Speed"), 0.05f, motor.Speed);
            if (animationDriven)
            {
                // The locomotion clip is played at the simulated gait phase, and the motion variant passed on.
                Assert.True(animator.GetCurrentAnimatorStateInfo(0).IsName("Locomotion"));
                Assert.Equal(offset, animator.GetCurrentAnimatorStateInfo(0).normalizedTime - motor.GaitPhase, 4);
                Assert.Equal(motor.MotionVariant, animator.GetFloat("MotionVariant"));
            }
            else
            {
                Assert.True(animator.GetBool("Moving"));
                Assert.Equal(Mathf.Clamp(motor.Speed / 1.4f, 0.04f, 1f) / Mathf.Max(0.5f, view.Traversal.StrideScale), animator.GetFloat("StrideRate"), 4);
            }

            // Released, the classic graph stops moving; the animation-driven one plays Idle once the stop clip ends.
            Drive(session, _ => default);
            Until(() => animationDriven ? animator.GetCurrentAnimatorStateInfo(0).IsName("Idle") && motor.Motion == RaccoonMotor.MotionMode.Cruise : !animator.GetBool("Moving"));
            Drive(session, _ => new Input { Jump = true });
            Until(() => !motor.IsGrounded);
            Assert.False(animator.GetBool("Grounded"));
            Assert.True(animator.GetBool("Jump"));
            Assert.Equal(motor.VerticalSpeed, animator.GetFloat("VerticalSpeed"));
        }

        [Fact]
        public void TheRigPlantsPawsOnTheFloorTiltsAsTheBodySpeedsUpAndCrouchesUnderTheCounter()
        {
            var view = Play();
            var rig = view.GetComponent<RaccoonRig>();
            var cadence = view.GetComponent<RaccoonPoseCadence>();
            var visual = Field<Transform>(rig, "visual");
            var legs = Field<RaccoonRig.Leg[]>(rig, "legs");
            Drive(session, _ => new Input { Move = new FPVector2(0, 1) });
            Until(() => cadence.SampledThisFrame && view.Motor.Speed > 0.5f);
            Assert.InRange(visual.localEulerAngles.x, 0.2f, 4f);

            // On shown poses, paws planted on the floor stay back on it as the body walks over them.
            Until(() => cadence.SampledThisFrame && legs.Any(leg => leg.planted && view.transform.InverseTransformPoint(leg.paw.position).z < leg.restPaw.z - 0.03f));
            Assert.All(legs.Where(leg => leg.planted), leg => Assert.Equal(Mathf.Max(0.022f, leg.soleHeight), leg.paw.position.y, 2));
            Assert.All(legs.Where(leg => leg.planted), leg => Assert.Equal("Floor", leg.surface.name));

            EnterShop();
            Walk(session, new Vector3(-9f, 0f, 8f));
            Frames(20);
            Assert.InRange(view.Traversal.Crouch, 0.5f, 1f);
            Assert.Equal(-0.085f * view.Traversal.Crouch, visual.localPosition.y, 2);
        }

        [Fact]
        public void AStopSettlesThePawsWhenTheStopClipEndsAndPosesHoldTwelveTimesASecond()
        {
            var view = Play(animationDriven: true);
            var stop = view.GetComponent<RaccoonStopTransition>();
            var cadence = view.GetComponent<RaccoonPoseCadence>();
            var bones = Field<Transform[]>(cadence, "bones");
            Drive(session, _ => new Input { Move = new FPVector2(0, 1) });
            Until(() => cadence.SampledThisFrame && view.Motor.Speed > 0.5f);

            // Until the next sampled frame, a twelfth of a second on, every bone shows the pose of the last.
            (Vector3, Quaternion)[] Pose() => bones.Select(bone => (bone.localPosition, bone.localRotation)).ToArray();
            var held = Pose();
            var frames = 0;
            for (Frames(1); !cadence.SampledThisFrame; Frames(1), frames++) Assert.Equal(held, Pose());
            Assert.InRange(frames, 4, 5);
            Assert.NotEqual(held, Pose());

            // Released, the simulation plays its stop clip; near its end the view starts its stop, setting the paws on the floor.
            Drive(session, _ => default);
            Until(() => view.Motor.Motion == RaccoonMotor.MotionMode.Stop);
            Until(() => stop.IsStopping);
            Assert.InRange(view.Motor.MotionPhase, 0.5f, 1f);
            var paws = Field<RaccoonStopTransition.Paw[]>(stop, "paws");
            Assert.All(paws, paw => Assert.True(paw.active && paw.surface.name == "Floor"));
            Assert.All(paws, paw => Assert.Equal(paw.soleHeight, paw.surface.TransformPoint(paw.localTarget).y, 3));
            Drive(session, _ => new Input { Move = new FPVector2(0, 1) });
            Until(() => !stop.IsStopping);

            // With the full-rate pose restored, a script at default order that moves a bone on from its last transform moves it every frame, though poses are held.
            var poseRoot = new GameObject("Pose Root");
            poseRoot.SetActive(false);
            var drifting = new GameObject("Drifting Bone").AddComponent<Drift>().transform;
            drifting.SetParent(poseRoot.transform, false);
            var restoring = poseRoot.AddComponent<RaccoonPoseCadence>();
            typeof(RaccoonPoseCadence).GetField("visualRoot", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(restoring, drifting);
            typeof(RaccoonPoseCadence).GetField("restoreEvaluatedPose", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(restoring, true);
            poseRoot.SetActive(true);
            Frames(30);
            Assert.Equal(0.3f, drifting.localPosition.x, 3);
        }

        sealed class Drift : MonoBehaviour
        {
            void Update() => transform.localPosition += new Vector3(0.01f, 0f, 0f);
        }

        [Fact]
        public void CarriedLootSitsAtTheSocketOfItsCarryModeAndTheJawOpensOnTheBite()
        {
            var view = Play();
            var carry = view.GetComponent<RaccoonCarryRig>();
            var pouch = Loot(HeistCarryMode.Mouth);
            var closed = Vector3.Dot(carry.MouthSocket.position - carry.LowerBitePoint.position, carry.MouthSocket.up);
            Walk(session, Level.Loot[0].Position + new Vector3(0.7f, 0f, 0f));
            Press(session, Level.Loot[0].Position);
            Frames(10);

            // Bitten: the item's grip point is midway between the mouth socket and the lower bite point, the jaw open to the item's thickness or as wide as it goes.
            Assert.True(State(session, view).CarriedItem.IsValid);
            Assert.False(pouch.GetComponent<BoxCollider>().enabled);
            var bite = (carry.MouthSocket.position + carry.LowerBitePoint.position) / 2f;
            Assert.InRange(Vector3.Distance(pouch.transform.TransformPoint(pouch.MouthGripPoint), bite), 0f, 0.001f);
            var gap = Vector3.Dot(carry.MouthSocket.position - carry.LowerBitePoint.position, carry.MouthSocket.up);
            Assert.InRange(gap, closed + 0.04f, pouch.MouthGripThickness);

            // Put down, then the coin jar held in both paws against the chest.
            Press(session, null);
            Assert.False(State(session, view).CarriedItem.IsValid);
            var jar = Loot(HeistCarryMode.TwoPaws);
            Walk(session, Level.Loot[3].Position + new Vector3(0.7f, 0f, 0f));
            Press(session, Level.Loot[3].Position);
            Frames(10);
            Assert.True(State(session, view).CarriedItem.IsValid);
            Assert.InRange(Vector3.Distance(jar.transform.position, carry.CarrySocket.position + carry.CarrySocket.rotation * jar.CarryOffset), 0f, 0.001f);

            // Put down, then the gold bust in the shop: held on the overhead socket, resting on it by its half height.
            Press(session, null);
            Assert.False(State(session, view).CarriedItem.IsValid);
            EnterShop();
            var bust = Loot(HeistCarryMode.Overhead);
            Walk(session, Level.Loot[2].Position + new Vector3(0f, 0f, -0.75f));
            Press(session, Level.Loot[2].Position);
            Frames(10);
            Assert.True(State(session, view).CarriedItem.IsValid);
            var up = carry.OverheadSocket.rotation * Vector3.up * Level.Loot[2].Extents.y;
            Assert.InRange(Vector3.Distance(bust.transform.position, carry.OverheadSocket.position + up), 0f, 0.001f);
            Assert.InRange(Quaternion.Angle(carry.OverheadSocket.rotation, bust.transform.rotation), 0f, 0.1f);
        }

        [Fact]
        public void PawsStandOnTheRugsDrawnPileAndSneakingBlendsTheUprightSkin()
        {
            var view = Play();
            var legs = Field<RaccoonRig.Leg[]>(view.GetComponent<RaccoonRig>(), "legs");
            var cadence = view.GetComponent<RaccoonPoseCadence>();
            var carry = view.GetComponent<RaccoonCarryRig>();
            Walk(session, Level.RugCenter);
            Frames(30);

            // The rug's box is 2 cm high; the paws stand on its drawn pile above it, through the ground geometry.
            var pile = Level.RugCenter.y + Level.RugExtents.y + Level.RugPile;
            Until(() => cadence.SampledThisFrame);
            Assert.All(legs, leg => Assert.True(leg.planted && leg.surface.name == "Rug"));
            Assert.All(legs, leg => Assert.Equal(pile + Mathf.Max(0.022f, leg.soleHeight), leg.paw.position.y, 2));

            // Sneaking stands the raccoon up: the skin passes through blended shapes to the upright mesh, and back.
            var normal = carry.Skin.sharedMesh;
            Drive(session, _ => new Input { Sneak = true });
            Until(() => carry.Skin.sharedMesh != normal && carry.Skin.sharedMesh != carry.UprightMesh);
            var blend = carry.Skin.sharedMesh.vertices;
            var (from, to) = (normal.vertices, carry.UprightMesh.vertices);
            var moving = Enumerable.Range(0, from.Length).First(i => (to[i] - from[i]).sqrMagnitude > 1e-4f);
            var t = Vector3.Dot(blend[moving] - from[moving], to[moving] - from[moving]) / (to[moving] - from[moving]).sqrMagnitude;
            Assert.InRange(t, 0.01f, 0.99f);
            Assert.All(Enumerable.Range(0, from.Length), i => Assert.InRange(Vector3.Distance(Vector3.LerpUnclamped(from[i], to[i], t), blend[i]), 0f, 1e-4f));
            Until(() => carry.Skin.sharedMesh == carry.UprightMesh);
            Drive(session, _ => default);
            Until(() => carry.Skin.sharedMesh == normal);
        }
    }
}
