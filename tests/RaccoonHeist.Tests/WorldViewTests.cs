/*
 * Checks that the Unity-side views of a solo heist session mirror the deterministic simulation:
 * interaction prompts and outlines, the follow camera, doors and security cameras, the vehicle
 * station, vault streaming and the content catalog. The constructor routes the session's test
 * input through the mutable steer delegate, starts play and waits for the local raccoon view.
 * Helpers read components from the predicted frame and drive the raccoon by swapping steer for a
 * while (Hold), walking toward a point (WalkTo) or aiming from above its head (Aim). Each test
 * then compares simulation values with what the view objects show.
 */
using System;
using System.Linq;
using Photon.Deterministic;
using Quantum;
using RaccoonHeist.Content;
using RaccoonHeist.Host;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;
using Xunit;
using Assert = Xunit.Assert;
using SimInput = Quantum.Input;

namespace RaccoonHeist.Tests
{
    /// <summary>The world's views in the host's heist scene, played solo with the raccoon steered through HeistSession.TestInput.</summary>
    public sealed class WorldViewTests : HeistSceneTests
    {
        /// <summary>
        /// Read by the session on every input poll; default input means no movement and no buttons,
        /// so the raccoon idles until a helper assigns something else.
        /// </summary>
        Func<SimInput> steer = () => default;

        public WorldViewTests()
        {
            // The lambda reads the field at call time, so reassigning steer later takes effect
            // without re-registering; it is set before PLAY SOLO so the first simulated input
            // already comes from it.
            session.TestInput = _ => steer();
            EngineHost.ClickButton("PLAY SOLO");
            // Every helper below dereferences LocalView, so nothing may run before it exists.
            Until(() => session.LocalView != null);
        }

        /// <summary>
        /// The predicted frame gives locally predicted state; the catch check later reads the
        /// verified frame explicitly instead.
        /// </summary>
        Frame Frame => session.Runner.Game.Frames.Predicted;
        HeistRaccoon Raccoon => Frame.Get<HeistRaccoon>(session.LocalView.EntityRef);
        Vector3 Position => Frame.Get<Transform3D>(session.LocalView.EntityRef).Position.ToUnityVector3();

        /// <summary>Holds an input until the condition holds, then lets go.</summary>
        void Hold(Func<SimInput> input, Func<bool> condition, int frames = 300)
        {
            // The input stays active for every frame Until waits, up to the frame limit, and is
            // reset to idle input right after the condition holds.
            steer = input;
            Until(condition, frames);
            steer = () => default;
        }

        /// <summary>Steers the raccoon in a straight line to (x, z) and lets it settle there, or stops it once the condition holds.</summary>
        void WalkTo(float x, float z, Func<bool> until = null)
        {
            // Horizontal offset still to cover: projecting onto the ground plane drops the height
            // difference, so a target at another height still counts as reached; it is recomputed
            // on every poll as Position changes.
            Vector3 Left() => Vector3.ProjectOnPlane(new Vector3(x, 0f, z) - Position, Vector3.up);
            // The offset is doubled and clamped to length 1, giving full speed until 0.5 units
            // away and a proportional slowdown after (0.3 units away gives a move of length 0.6);
            // sprint holds only beyond 1 unit, and by default arrival means under 0.15 units, with
            // 1500 frames allowed.
            Hold(() => new SimInput { Move = Vector3.ClampMagnitude(Left() * 2f, 1f).ToFPVector3().XZ, Sprint = Left().magnitude > 1f }, until ?? (() => Left().magnitude < 0.15f), 1500);
            // A plain walk idles 10 frames to settle; with a custom condition the test continues
            // at once so it observes the state at the moment the condition held.
            Frames(until == null ? 10 : 0);
        }

        /// <summary>Aims from above the raccoon's head at a point, as the follow camera does.</summary>
        SimInput Aim(Vector3 point, bool interact = false)
        {
            // Aim origin sits one unit above the raccoon's position; the direction is the
            // normalized vector from there to the point.
            var origin = Position + Vector3.up;
            return new SimInput { AimOrigin = origin.ToFPVector3(), AimDirection = (point - origin).normalized.ToFPVector3(), Interact = interact };
        }

        /// <summary>
        /// Takes the first station state the filter yields, or the default state when there is
        /// none.
        /// </summary>
        HeistVehicleStationState Station() => Frame.Filter<HeistVehicleStationState>() is var f && f.Next(out _, out var state) ? state : default;

        /// <summary>
        /// Linear scan by Index; a missing index throws instead of returning a default door whose
        /// values would pass comparisons silently.
        /// </summary>
        HeistDoor SimDoor(int index)
        {
            var filter = Frame.Filter<HeistDoor>();
            while (filter.Next(out _, out var door)) if (door.Index == index) return door;
            throw new ArgumentException("No door " + index);
        }

        HeistCamera SimCamera(int index)
        {
            var filter = Frame.Filter<HeistCamera>();
            while (filter.Next(out _, out var camera)) if (camera.Index == index) return camera;
            throw new ArgumentException("No camera " + index);
        }

        /// <summary>The renderers of an entity view's mesh filters, as the outline takes them.</summary>
        MeshRenderer[] Outlined(EntityRef entity) => session.ViewUpdater.GetView(entity).GetComponentsInChildren<MeshFilter>(true).Select(f => f.GetComponent<MeshRenderer>()).ToArray();

        /// <summary>
        /// V is pressed for one frame then released; the 40 frames let the camera reach the new
        /// view before its position is asserted.
        /// </summary>
        static void Cycle()
        {
            EngineHost.PressKey(Key.V);
            Frames(1);
            EngineHost.ReleaseKey(Key.V);
            Frames(40);
        }

        [Fact]
        public void InteractionPromptsAndOutlineFollowTheFocusedTarget()
        {
            var pouch = new Vector3(-17f, 0.06f, -14f);
            var camera = session.LocalView.FollowCamera.GetComponent<Camera>();
            // Stands about 0.55 units east of the pouch so it is within reach while aimed at.
            WalkTo(-16.45f, -14f);
            steer = () => Aim(pouch);
            Until(() => Shows("E  STEAL  ·  JEWEL POUCH"));
            Assert.True(Shows("0.3 KG") && Frame.Has<HeistLoot>(Raccoon.Focus));
            Assert.True(HeistInteractionView.Local.TryOutline(camera, out var targets, out var counts, out var material));
            Assert.Equal(Outlined(Raccoon.Focus), targets);
            Assert.Equal(new[] { 1 }, counts);
            Assert.Equal("Outline", material.name);
            // The menu camera yields no outline even while the pouch is focused.
            Assert.False(HeistInteractionView.Local.TryOutline(session.MenuCamera, out _, out _, out _));

            // Interact is pressed while aiming until the pouch is carried; the two following
            // frames let the prompt text catch up.
            Hold(() => Aim(pouch, true), () => Raccoon.CarriedItem.IsValid);
            Frames(2);
            Assert.True(Shows("E  PUT DOWN  ·  JEWEL POUCH") && Shows("MOUTH CARRY  /  0.3 KG"));
            // Once carried, the pouch is no longer outlined.
            Assert.False(HeistInteractionView.Local.TryOutline(camera, out _, out _, out _));
            // Carried in the mouth, it pushes the shop door open as an empty mouth does.
            WalkTo(-7f, 2.5f);
            // Forward input along +z pushes into the door until the simulation reports it swung
            // past -30 degrees.
            Hold(() => new SimInput { Move = new FPVector2(0, 1) }, () => SimDoor(0).Angle.AsFloat < -30f);
            Assert.True(Raccoon.CarriedItem.IsValid);
            WalkTo(-7f, 2.5f);
            // Back at the doorway, Interact with no aim puts the pouch down, matching the PUT DOWN
            // prompt.
            Hold(() => new SimInput { Interact = true }, () => !Raccoon.CarriedItem.IsValid);

            // A car from the station, entered from its left side.
            WalkTo(-14f, -17.8f);
            // Interact at the station until a vehicle is spawned.
            Hold(() => new SimInput { Interact = true }, () => Station().Spawned.IsValid);
            WalkTo(-1.9f, -15.6f);
            steer = () => Aim(new Vector3(-1.9f, 0.8f, -17.5f));
            Until(() => Shows("E  ENTER VEHICLE"));
            // Focus must be the exact entity the station spawned.
            Assert.True(Shows("NIGHT RUNNER") && Raccoon.Focus == Station().Spawned);
            Assert.True(HeistInteractionView.Local.TryOutline(camera, out targets, out _, out _));
            Assert.Equal(Outlined(Raccoon.Focus), targets);
        }

        [Fact]
        public void FollowCameraSnapsFollowsCyclesRevealsAndFramesTheInterior()
        {
            var follow = session.LocalView.FollowCamera;
            var camera = follow.GetComponent<Camera>();
            Vector3 Pivot() => session.LocalView.transform.position + new Vector3(0f, 0.58f, 0f);
            // Distance between the camera and the spot 2.8 units behind the pivot along the
            // camera's own forward; zero means it sits exactly at follow distance.
            float Behind() => Vector3.Distance(camera.transform.position, Pivot() - camera.transform.forward * 2.8f);
            Frames(1);
            // One frame is enough: the camera snaps to follow distance at a 16 degree pitch and
            // the raccoon's yaw rather than easing in.
            Assert.InRange(Behind(), 0f, 0.01f);
            Assert.InRange(Vector3.Angle(camera.transform.forward, Quaternion.Euler(16f, session.LocalView.transform.eulerAngles.y, 0f) * Vector3.forward), 0f, 0.1f);
            Assert.False(follow.IsViewObstructed(camera, Position));

            // The night bus from the station; walking along the south wall puts the wall between camera and raccoon.
            WalkTo(-14f, -17.8f);
            // Selection 1 is the night bus, as the station display test shows.
            Hold(() => new SimInput { NextVehicle = true }, () => Station().Selection == 1);
            Hold(() => new SimInput { Interact = true }, () => Station().Spawned.IsValid);
            WalkTo(-6f, -19.4f);
            // Even with the wall in between, the camera keeps its follow distance; obstruction is
            // handled by revealing scenery instead.
            Assert.InRange(Behind(), 0f, 0.05f);
            Assert.True(follow.IsViewObstructed(camera, Position));
            // Twenty frames, each feeding the current obstruction into UpdateSceneryReveal and
            // recording its return value.
            var reveal = Enumerable.Range(0, 20).Select(_ => { Frames(1); return follow.UpdateSceneryReveal(follow.IsViewObstructed(camera, Position)); }).ToArray();
            // The reveal must start above zero, still be below 1 on the ninth frame and reach
            // exactly 1 by the twentieth, so it fades rather than jumps.
            Assert.True(reveal[0] > 0f && reveal[8] < 1f && reveal[19] == 1f);

            // Opening the entrance, beside the foot of its ramp, leaves time to cycle the three views.
            WalkTo(-2f, -19f);
            var bus = Station().Spawned;
            // Interacting at the entrance until its door starts to open.
            Hold(() => Aim(new Vector3(-1f, 1.2f, -18.7f), true), () => Frame.Get<HeistVehicle>(bus).EntranceDoorAmount > 0);
            Cycle();
            Assert.Equal(RaccoonCamera.CameraView.TopDown, follow.View);
            // Top-down is orthographic and placed 12 units straight above the pivot.
            Assert.True(camera.orthographic && Vector3.Distance(camera.transform.position, Pivot() + Vector3.up * 12f) < 0.05f);
            Cycle();
            Assert.Equal(RaccoonCamera.CameraView.Isometric, follow.View);
            // Isometric uses the standard 35.264 degree pitch, arctan of 1 over root 2, at 45
            // degrees yaw.
            Assert.InRange(Vector3.Angle(camera.transform.forward, Quaternion.Euler(35.264f, 45f, 0f) * Vector3.forward), 0f, 0.5f);
            Cycle();
            Assert.True(follow.View == RaccoonCamera.CameraView.ThirdPerson && !camera.orthographic);
            // Waits until the ramp is fully extended before stepping onto it.
            Until(() => Frame.Get<HeistVehicle>(bus).EntranceRampAmount == FP._1);

            // On the lower part of the ramp the entrance stays open when asked to close; then up the ramp and inside, where the camera pulls in and widens.
            Hold(() => new SimInput { Move = new FPVector2(1, 0) }, () => Position.x > -1.5f);
            steer = () => Aim(new Vector3(-1f, 1.2f, -18.7f), true);
            Frames(10);
            // After ten frames of asking to close from the lower ramp, the held mask is expected
            // to be 2 and the ramp still fully out.
            Assert.Equal((2, FP._1), (Frame.Get<HeistVehicle>(bus).HeldDoorMask, Frame.Get<HeistVehicle>(bus).EntranceRampAmount));
            Hold(() => new SimInput { Move = new FPVector2(1, 0) }, () => Position.x > -0.75f);
            Hold(() => new SimInput { Move = new FPVector2(0, 1) }, () => Position.z > -18.3f);
            // Sixty frames let the camera blend to its interior framing.
            Frames(60);
            Assert.Equal(bus, Raccoon.SupportVehicle);
            // Inside, the camera sits 1.3 to 1.5 units from the pivot instead of 2.8, with a field
            // of view of 63 to 64.1 degrees.
            Assert.InRange(Vector3.Distance(camera.transform.position, Pivot()), 1.3f, 1.5f);
            Assert.InRange(camera.fieldOfView, 63f, 64.1f);
        }

        [Fact]
        public void DoorsAndSecurityCamerasMirrorTheSimulation()
        {
            var door = session.Doors[0];
            var sensor = session.Cameras[0];
            Frames(30);
            Assert.Equal(SimCamera(0).Yaw.AsFloat, sensor.SweepAngle);
            // The head is pitched 30 degrees with its yaw offset by -90 plus the sweep angle.
            Assert.True(sensor.SweepAngle > 5f && Quaternion.Angle(sensor.Head.rotation, Quaternion.Euler(30f, -90f + sensor.SweepAngle, 0f)) < 0.01f);

            // The vision mesh: a cube around the sensing origin scaled by range, with the floor sampled into its cover texture.
            var vision = UnityEngine.Object.FindObjectsByType<MeshRenderer>(FindObjectsInactive.Include, FindObjectsSortMode.None).Single(r => r.sharedMaterial == sensor.VisionMaterial);
            // A cube with four vertices per face gives 24 vertices and 12 triangles, so 36
            // indices.
            Assert.Equal((24, 36), (vision.GetComponent<MeshFilter>().sharedMesh.vertexCount, vision.GetComponent<MeshFilter>().sharedMesh.triangles.Length));
            Assert.Equal((sensor.Origin, Vector3.one * 12f), (vision.transform.position, vision.transform.localScale));
            var block = new MaterialPropertyBlock();
            vision.GetPropertyBlock(block);
            // The first two components are half the 65 and 55 degree fields in radians; the 12 is
            // the range that also scales the cube.
            Assert.Equal(new Vector4(65f * Mathf.Deg2Rad * 0.5f, 55f * Mathf.Deg2Rad * 0.5f, 12f, 1f / 64f), block.GetVector("_VisionShape"));
            // At least one cover texel must have green above 0.9.
            Assert.Contains(((Texture2D)block.GetTexture("_Cover")).GetPixels(), texel => texel.g > 0.9f);

            // The shop door pushed open, then left to swing shut.
            var audio = door.GetComponent<AudioSource>();
            WalkTo(-7f, 2.5f);
            Hold(() => new SimInput { Move = new FPVector2(0, 1) }, () => SimDoor(0).Angle.AsFloat < -30f);
            // The view copies the simulated angle and applies it only as a yaw rotation.
            Assert.Equal(SimDoor(0).Angle.AsFloat, door.Angle);
            Assert.True(Quaternion.Angle(door.transform.rotation, Quaternion.Euler(0f, door.Angle, 0f)) < 0.01f);
            Assert.Equal("Door Unlatch", audio.lastOneShot.name);
            // Standing inside, in its path but out of its reach: it closes until it is blocked by the raccoon.
            WalkTo(-7f, 4.5f);
            var standing = Position;
            Until(() => SimDoor(0).Blocked, 400);
            // The door stays open past -30 degrees and the raccoon moved under 0.02 units, so the
            // door stopped against it rather than shoving it.
            Assert.True(SimDoor(0).Angle.AsFloat < -30f && Vector3.Distance(Position, standing) < 0.02f);
            WalkTo(-7f, 1f);
            Until(() => SimDoor(0).Angle == FP._0, 600);
            // One more frame lets the view play the latch sound after the simulation reaches zero.
            Frames(1);
            Assert.Equal((0f, "Door Latch"), (door.Angle, audio.lastOneShot.name));

            // In the security camera's view: exposure, then caught.
            WalkTo(12f, -2.5f, () => SimCamera(0).Exposure[0] > 0);
            Assert.Equal(SimCamera(0).Exposure[0].AsFloat, sensor.Exposure);
            Assert.True(sensor.VisionColor != new Color(1f, 0.82f, 0.52f, 0.23f));
            // Caught is read from the verified frame so the check rests on confirmed state, not a
            // prediction.
            WalkTo(12f, -2.5f, () => session.Runner.Game.Frames.Verified.Get<HeistRaccoon>(session.LocalView.EntityRef).Caught);
            Frames(1);
            Assert.True(sensor.VisionColor == new Color(1f, 0.13f, 0.08f, 0.42f));
        }

        [Fact]
        public void VehicleStationShowsItsSelectionAndFeedback()
        {
            var display = UnityEngine.Object.FindFirstObjectByType<HeistVehicleStation>().Display;
            // The display shows the car before any selection.
            Assert.Equal("VEHICLE TEST\nCAR", display.text);
            Assert.False(Shows("PARKING LOT"));
            WalkTo(-14f, -17.8f);
            // The station's help text only appears once the raccoon stands at the station.
            Assert.True(Shows("PARKING LOT  /  VEHICLE TEST") && Shows("Car   1 / 2") && Shows("[ / ]   CYCLE VEHICLE       E   SPAWN") && Shows("Spawning replaces the previous test vehicle."));
            Hold(() => new SimInput { NextVehicle = true }, () => Station().Selection == 1);
            Frames(1);
            Assert.True(Shows("Night Bus   2 / 2") && display.text == "VEHICLE TEST\nNIGHT BUS");
            Hold(() => new SimInput { Interact = true }, () => Station().Spawned.IsValid);
            Frames(1);
            Assert.True(Shows("Vehicle ready in the marked bay. Walk over and press E to enter."));
        }

        [Fact]
        public void TheVaultStreamsOutWhenFarAndBackInWithItsDoorAndCameraBound()
        {
            // Null unless the vault scene is loaded; SingleOrDefault fails if more than one root
            // carries a HeistArea.
            static HeistArea Area() => SceneManager.GetSceneByPath(GameScene.VaultPath) is var scene && scene.isLoaded
                ? scene.GetRootGameObjects().Select(root => root.GetComponent<HeistArea>()).SingleOrDefault(area => area != null) : null;
            void AssertMirrors(HeistArea area)
            {
                // Simulation door 2 and camera 1 are compared with the area's first door and
                // camera, whose rotation carries a -90 degree yaw offset.
                Assert.Equal((SimDoor(2).Angle.AsFloat, SimCamera(1).Yaw.AsFloat), (area.Doors[0].Angle, area.Cameras[0].SweepAngle));
                Assert.True(Quaternion.Angle(area.Doors[0].transform.rotation, Quaternion.Euler(0f, -90f + area.Doors[0].Angle, 0f)) < 0.01f);
            }

            // Loaded before play (the spawns are in range), without a fade.
            var first = Area();
            Frames(30);
            AssertMirrors(first);
            // Both area objects are flagged as driven by the external simulation rather than their
            // own.
            Assert.True(first.Cameras[0].SweepAngle != 0f && first.Cameras[0].ExternalSimulation && first.Doors[0].ExternalSimulation);
            Assert.Equal("Placeholder", first.GetComponentsInChildren<MeshRenderer>().First().sharedMaterial.name);

            WalkTo(7f, -19.5f);
            Until(() => Area() == null, 400);
            // Destroyed Unity objects compare equal to null, so this confirms the old instance was
            // destroyed on unload, not merely hidden.
            Assert.True(first == null);

            // Coming back within the load distance streams it in again, fading in during play.
            WalkTo(2f, -14f, () => Area() != null);
            var area = Area();
            var wall = area.GetComponentsInChildren<MeshRenderer>().First();
            Frames(1);
            Assert.Equal("RaccoonHeist/Area Unlit Fade", wall.sharedMaterial.shader.name);
            // Right after loading the wall uses the fade shader with visibility near zero, rising
            // by twenty frames later.
            Assert.InRange(wall.sharedMaterial.GetFloat("_AreaVisibility"), 0f, 0.2f);
            AssertMirrors(area);
            Frames(20);
            Assert.InRange(wall.sharedMaterial.GetFloat("_AreaVisibility"), 0.2f, 0.95f);
            Frames(30);
            // Once the fade finishes the placeholder material is back and rendering is not forced
            // off.
            Assert.Equal("Placeholder", wall.sharedMaterial.name);
            Assert.False(wall.forceRenderingOff);
            AssertMirrors(area);
        }

        [Fact]
        public void ContentCatalogResolvesTheRunningWorldsContentByKeyAndId()
        {
            var catalog = Resources.Load<ContentCatalog>(GameScene.ContentCatalogPath);
            var world = Frame.FindAsset<HeistWorld>(Frame.RuntimeConfig.HeistWorld);
            // The world asset's catalog must be the very instance held by the Unity catalog.
            Assert.Same(Frame.FindAsset<HeistContentCatalog>(world.ContentCatalog), catalog.Simulation);
            var pouch = catalog.Get("loot.jewel-pouch");
            Assert.Same(pouch, catalog.Get(1));
            Assert.Equal((1, "Jewel Pouch"), (pouch.Id, pouch.DisplayName));
            // This key is known to the simulation but has no Unity binding; an unknown key or id
            // also throws.
            Assert.Contains("Missing Unity binding", Assert.Throws<InvalidOperationException>(() => catalog.Get("prop.counter")).Message);
            Assert.Throws<InvalidOperationException>(() => catalog.Get("loot.old-pouch"));
            Assert.Throws<InvalidOperationException>(() => catalog.Get(4));

            // Spawned by id in the running game, it is drawn by the prefab the catalog names for that id.
            var entity = HeistContentSpawn.Create(Frame, 1, new FPVector3(-14, 0, -14), FPQuaternion.Identity);
            Frames(2);
            // Instantiated objects get suffixes appended to the prefab name, so only the prefix is
            // compared; two frames let the view be created.
            Assert.StartsWith(pouch.Prefab.name, session.ViewUpdater.GetView(entity).name);
        }
    }
}
