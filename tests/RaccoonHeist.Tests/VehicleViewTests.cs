/*
 * Drives the host's heist scene frame by frame with scripted input to put the local raccoon into
 * the station's car. It then compares what the car view shows (doors, rider, steering wheel,
 * wheels, lights, windows and on-screen labels) with the predicted simulation state. Every test
 * reads one shared `input` field, which the constructor hands to the session as its test input;
 * WalkTo, Press and PressEnter rewrite that field and advance frames. SpawnAndWalkUp must run
 * before PressEnter because it sets `car` and `view`, and Board chains both and waits for the
 * boarding transfer to end.
 */
using System;
using System.Linq;
using Photon.Deterministic;
using Quantum;
using RaccoonHeist.Host;
using UnityEngine;
using Xunit;
using Assert = Xunit.Assert;

namespace RaccoonHeist.Tests
{
    /// <summary>
    /// The vehicle view in the host's heist scene: the raccoon spawns the station's car, walks to its left
    /// door and boards; each test then checks what the view places or draws against the simulation.
    /// </summary>
    public sealed class VehicleViewTests : HeistSceneTests
    {
        /// <summary>The station's car faces +X, so its left door's entry point lies to the north.</summary>
        static readonly Vector3 LeftDoor = Level.StationSpawn + new Vector3(0f, 0.4f, 1.35f);
        /// <summary>
        /// Read by the session through the lambda set in the constructor, so assigning it changes
        /// what the raccoon does from the next simulated frame on.
        /// </summary>
        Quantum.Input input;
        EntityRef car;
        QuantumVehicleView view;

        public VehicleViewTests()
        {
            session.TestInput = _ => input;
            EngineHost.ClickButton("PLAY SOLO");
            // Waits until the solo game has created the local raccoon's view, which Feet and
            // PressEnter read.
            Until(() => session.LocalView != null);
        }

        Frame Frame => session.Runner.Game.Frames.Predicted;
        HeistVehicle Car => Frame.Get<HeistVehicle>(car);
        Vector3 Feet => Frame.Get<Transform3D>(session.LocalView.EntityRef).Position.ToUnityVector3();
        VehicleBoardingView Boarding => view.Boarding;
        /// <summary>
        /// Turns the car's elapsed transfer time into a fraction of the current enter or exit
        /// transfer using its config; tests wait for it to pass 0.5 or 0.8 to sample poses
        /// mid-transfer.
        /// </summary>
        float Progress => HeistVehicles.TransferProgress(Car.TransferElapsed, Car.DoorSide, Car.TransferPhase, Frame.FindAsset<HeistVehicleConfig>(Car.Config)).AsFloat;

        /// <summary>
        /// Matching up to the " @" that follows the text keeps a label of "1" from matching "10" or
        /// "100".
        /// </summary>
        static bool ShowsLabel(string text) => EngineHost.ScreenLines.Any(line => line.StartsWith("[Label] " + text + " @"));

        static FP F(float value) => FP.FromFloat_UNSAFE(value);

        void WalkTo(float x, float z)
        {
            var target = new Vector3(x, 0f, z);
            input = default;
            // Stops once the horizontal distance is 0.15 m or less, or after 900 frames, so an
            // unreachable target ends the walk instead of looping forever.
            for (var i = 0; i < 900 && Vector3.ProjectOnPlane(target - Feet, Vector3.up).magnitude > 0.15f; i++)
            {
                // Doubling the offset gives full stick beyond 0.5 m and a slower approach inside
                // it; sprint needs magnitude above 0.9, so the raccoon sprints only while more
                // than 0.45 m away, e.g. at 0.3 m the stick is 0.6 and it walks.
                var way = Vector2.ClampMagnitude(new Vector2(target.x - Feet.x, target.z - Feet.z) * 2f, 1f);
                input = new Quantum.Input { Move = new FPVector2(F(way.x), F(way.y)), Sprint = way.magnitude > 0.9f };
                Frames(1);
            }

            // Releasing the stick for 15 frames lets the raccoon come to rest before the caller
            // reads its position.
            input = default;
            Frames(15);
        }

        /// <summary>Holds the key down for a few frames (one press), then lets go.</summary>
        void Press(Func<Quantum.Input, Quantum.Input> key)
        {
            // The key is set on top of whatever input was held and then removed, so movement or
            // aim stays as it was.
            var held = input;
            input = key(held);
            Frames(3);
            input = held;
            Frames(1);
        }

        /// <summary>Spawns the car at the station and walks to just north of its left door.</summary>
        void SpawnAndWalkUp()
        {
            // Pressing interact from 1.4 m north of the station is what spawns the car read back
            // below.
            WalkTo(Level.StationPosition.x, Level.StationPosition.z + 1.4f);
            Press(i => { i.Interact = true; return i; });
            var filter = Frame.Filter<HeistVehicleStationState>();
            // The station's Spawned field names the car the press just created.
            Assert.True(filter.Next(out _, out var station));
            car = station.Spawned;
            // The car's view appears only after the simulation spawns the entity, so the test
            // waits for it before taking QuantumVehicleView.
            Until(() => session.ViewUpdater.GetView(car) != null);
            view = session.ViewUpdater.GetView(car).GetComponent<QuantumVehicleView>();
            // Stops 0.8 m north of the door entry point, beside the car.
            WalkTo(LeftDoor.x, LeftDoor.z + 0.8f);
        }

        /// <summary>Aims at the car's left door and presses E.</summary>
        void PressEnter()
        {
            var eye = Feet + Vector3.up;
            // Aiming from one metre above the feet at the door entry point is meant to make the
            // car the raccoon's Focus, which the interact press then acts on.
            input = new Quantum.Input { AimOrigin = eye.ToFPVector3(), AimDirection = (LeftDoor - eye).normalized.ToFPVector3() };
            Until(() => Frame.Get<HeistRaccoon>(session.LocalView.EntityRef).Focus == car, 30);
            Press(i => { i.Interact = true; return i; });
            input = default;
            // The press starts the transfer, so the car must already be in its Entering phase.
            Assert.Equal(HeistVehicles.Entering, Car.TransferPhase);
        }

        void Board()
        {
            SpawnAndWalkUp();
            PressEnter();
            // Transfer phase 0 marks a finished transfer; the 30 extra frames let the view settle
            // the rider into the seat.
            Until(() => Car.TransferPhase == 0);
            Frames(30);
        }

        /// <summary>
        /// DeltaAngle maps the 0–360 Euler reading into -180..180, so a door slightly past shut
        /// reads -1 rather than 359.
        /// </summary>
        static float Yaw(Transform t) => Mathf.DeltaAngle(0f, t.localEulerAngles.y);

        [Fact]
        public void BoardingAndExitMoveTheRiderAndSwingTheDoor()
        {
            SpawnAndWalkUp();
            PressEnter();
            // Pivot 0 is the left door the raccoon enters by; pivot 1 is checked to stay shut.
            var door = Boarding.DoorPivots[0];
            Assert.True(view.DriverSilhouette.activeSelf);
            // At the start of boarding the rider is drawn at the simulation's transfer point,
            // within 0.2 m.
            Assert.InRange(Vector3.Distance(Boarding.DriverRoot.position, Car.TransferPoint.ToUnityVector3()), 0f, 0.2f);
            Frames(1);
            Assert.True(Shows("CLIMBING IN…"));

            // The left door opens while the raccoon stands at it, and shuts once it is in the seat.
            Until(() => Progress > 0.5f);
            Assert.InRange(Yaw(door), 80f, 84f);
            Assert.InRange(Yaw(Boarding.DoorPivots[1]), -1f, 1f);
            Until(() => Car.TransferPhase == 0);
            Frames(90);
            Assert.InRange(Yaw(door), -2f, 2f);
            var seat = Frame.FindAsset<HeistVehicleConfig>(Car.Config).Seat.ToUnityVector3();
            // Seat is given in the car's local space, so it is compared with the rider root's
            // local position.
            Assert.InRange(Vector3.Distance(Boarding.DriverRoot.localPosition, seat), 0f, 0.01f);

            // Out through the same door: the rider leaves the seat for the transfer point, the door stays held open.
            Press(i => { i.Interact = true; return i; });
            Assert.Equal(HeistVehicles.Exiting, Car.TransferPhase);
            Assert.True(Shows("CLIMBING OUT…"));
            Until(() => Progress > 0.8f);
            // Late in exiting, the rider root converges on the raccoon's own feet, within 0.1 m.
            Assert.InRange(Vector3.Distance(Boarding.DriverRoot.position, Feet), 0f, 0.1f);
            Until(() => !Car.Driver.IsValid);
            Frames(30);
            Assert.False(view.DriverSilhouette.activeSelf);
            // Mask value 1 is bit 0, the left door, which stays held open after the exit, as the
            // 80–84° yaw confirms.
            Assert.Equal(1, Car.HeldDoorMask);
            Assert.InRange(Yaw(door), 80f, 84f);
        }

        [Fact]
        public void TheSeatedDriverHoldsTheTurningWheel()
        {
            Board();
            var wheel = view.SteeringWheel;
            // Grips are taken by name prefix in hierarchy order, and index 0 and 1 are paired with
            // the left and right paws.
            var grips = wheel.GetComponentsInChildren<Transform>().Where(t => t.name.StartsWith("Grip")).ToArray();
            // Inactive children are included so the paws are found whether or not they are shown;
            // Single fails if a name is missing or repeated.
            var paws = new[] { "FrontPaw.L", "FrontPaw.R" }.Select(n => Boarding.DriverRoot.GetComponentsInChildren<Transform>(true).Single(t => t.name == n)).ToArray();
            Assert.InRange(Vector3.Distance(paws[0].position, grips[0].position), 0f, 0.005f);
            Assert.InRange(Vector3.Distance(paws[1].position, grips[1].position), 0f, 0.005f);

            // Full right steer with no throttle; after 30 frames Steering is expected between 30
            // and 42 degrees.
            input = new Quantum.Input { Drive = new FPVector2(1, 0) };
            Frames(30);
            Assert.InRange(Car.Steering.AsFloat, 30f, 42f);
            // The wheel turns 1.4 times the steering angle, e.g. 35° of steering gives about 49°
            // of wheel rotation, with 1° tolerance.
            Assert.InRange(Quaternion.Angle(Quaternion.identity, wheel.localRotation), Car.Steering.AsFloat * 1.4f - 1f, Car.Steering.AsFloat * 1.4f + 1f);
            Assert.InRange(Vector3.Distance(paws[0].position, grips[0].position), 0f, 0.005f);
            Assert.InRange(Vector3.Distance(paws[1].position, grips[1].position), 0f, 0.005f);
        }

        [Fact]
        public void WheelsSitOnTheirSuspensionSteerAndSpin()
        {
            Board();
            input = new Quantum.Input { Drive = new FPVector2(F(0.3f), 1) };
            Frames(45);
            var state = Car;
            var config = Frame.FindAsset<HeistVehicleConfig>(state.Config);
            // Wheel 2 does not steer, so nonzero rotation there shows the car is rolling, not only
            // steering.
            Assert.True(state.WheelRotation[2] != 0 && state.Steering != 0);
            for (var i = 0; i < view.Wheels.Length; i++)
            {
                var wheel = view.Wheels[i];
                // Each wheel hangs at its config height minus its current suspension value, within
                // 2 cm.
                Assert.InRange(wheel.localPosition.y, config.Wheels[i].Y.AsFloat - state.Suspension[i].AsFloat - 0.02f, config.Wheels[i].Y.AsFloat - state.Suspension[i].AsFloat + 0.02f);
                // Only the first two wheels steer; each wheel's spin, converted from radians, is
                // applied about X after the steering yaw about Y.
                var expected = Quaternion.Euler(0f, i < 2 ? state.Steering.AsFloat : 0f, 0f) * Quaternion.Euler(state.WheelRotation[i].AsFloat * Mathf.Rad2Deg, 0f, 0f);
                Assert.True(Quaternion.Angle(expected, wheel.localRotation) < 0.5f);
            }
        }

        [Fact]
        public void HeadlightsFollowTheDriverAndBrakeLightsTheBrakes()
        {
            SpawnAndWalkUp();
            Assert.All(view.Headlights, light => Assert.False(light.enabled));
            // Brake lights burn at 3.5 with no driver and during boarding, drop to 0.3 once the
            // driver is seated and off the brake, and return to 3.5 under the handbrake.
            Assert.All(view.BrakeLights, light => Assert.Equal(3.5f, light.intensity));
            PressEnter();
            Assert.All(view.Headlights, light => Assert.True(light.enabled));
            Assert.All(view.BrakeLights, light => Assert.Equal(3.5f, light.intensity));
            Until(() => Car.TransferPhase == 0);
            Frames(2);
            Assert.All(view.BrakeLights, light => Assert.Equal(0.3f, light.intensity));
            input = new Quantum.Input { Handbrake = true };
            Frames(3);
            Assert.All(view.BrakeLights, light => Assert.Equal(3.5f, light.intensity));
        }

        [Fact]
        public void WindowsDropWithTheSimulatedOpenAmount()
        {
            Board();
            Assert.All(view.DoorWindows, window => Assert.Equal(0f, window.localPosition.y));
            Press(i => { i.ToggleWindows = true; return i; });
            Assert.True(Car.WindowsOpen);
            Frames(20);
            // Sampled mid-movement: after 20 frames the open amount lies between 0.2 and 0.9, and
            // each window lowers by WindowDrop times that amount.
            var amount = Car.WindowOpenAmount.AsFloat;
            Assert.InRange(amount, 0.2f, 0.9f);
            Assert.All(view.DoorWindows, window => Assert.InRange(window.localPosition.y, -view.WindowDrop * amount - 0.05f, -view.WindowDrop * amount + 0.05f));
            Frames(60);
            // After 60 more frames the windows sit fully down at -WindowDrop.
            Assert.All(view.DoorWindows, window => Assert.InRange(window.localPosition.y, -view.WindowDrop - 0.001f, -view.WindowDrop + 0.001f));
        }

        [Fact]
        public void TheSpeedometerAndControlsPanelReadTheCar()
        {
            Board();
            // At rest the speedometer reads 000 and the gear reads 1.
            Assert.True(ShowsLabel("000") && ShowsLabel("1") && Shows("[ E ]  EXIT VEHICLE") && Shows("O  OPEN WINDOWS") && Shows("W  ACCELERATE"));
            input = new Quantum.Input { Drive = new FPVector2(0, 1) };
            Frames(60);
            var speed = Car.Speed.AsFloat;
            Assert.True(speed > 3f);
            // Speed is in metres per second; ×3.6 gives km/h padded to three digits, e.g. 10 m/s
            // shows 036, and the gear is 1 plus one step per 7.5 m/s, so 10 m/s shows gear 2.
            Assert.True(ShowsLabel(Mathf.RoundToInt(speed * 3.6f).ToString("000")));
            Assert.True(ShowsLabel((1 + Mathf.FloorToInt(speed / 7.5f)).ToString()));
            // While the car moves the panel shows BRAKE TO EXIT; the exit prompt is checked again
            // once speed falls below 0.5.
            Assert.True(Shows("BRAKE TO EXIT"));
            Press(i => { i.ToggleWindows = true; return i; });
            Assert.True(Shows("O  CLOSE WINDOWS"));
            input = new Quantum.Input { Handbrake = true };
            Frames(2);
            Assert.True(Shows("HANDBRAKE"));
            Until(() => Car.Speed.AsFloat < 0.5f);
            Frames(2);
            Assert.True(Shows("[ E ]  EXIT VEHICLE"));
        }
    }
}
