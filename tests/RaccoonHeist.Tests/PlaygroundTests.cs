/*
 * Plays the standalone playground scene frame by frame at a fixed 1/60 s step, driving the raccoon
 * with key presses and mouse motion, then checks its motor, the rig's transform, scene objects and
 * the log. Each test calls Play, which resets the host, sends its output into log, registers the
 * scene with or without its environment, and loads it. Frames then runs further frames after Play
 * returns. Logged reads numbers back out of log lines such as PLAYGROUND_LAND, and Dispose shuts
 * the host down and fails the test if any exception text reached the log.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using RaccoonHeist.Host;
using RaccoonHeist.Security;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;
using Xunit;
using Assert = Xunit.Assert;

namespace RaccoonHeist.Tests
{
    /// <summary>The standalone raccoon scene (RaccoonEnvironment and its environment) played in-process with held keys.</summary>
    [Collection("Engine")]
    public sealed class PlaygroundTests : IDisposable
    {
        const float FrameTime = 1f / 60f;
        readonly StringWriter log = new StringWriter();
        GameObject rig;

        /// <summary>
        /// xUnit calls Dispose after each test. The log check runs after shutdown, so an exception
        /// written while shutting down also fails the test.
        /// </summary>
        public void Dispose()
        {
            EngineHost.Shutdown();
            EngineHost.Output = null;
            Assert.DoesNotContain("Exception:", log.ToString());
        }

        /// <summary>Loads the playground (its environment left out of the build when asked), then plays seconds holding each key from..to.</summary>
        RaccoonMotor Play(float seconds, bool environment, params (Key Key, float From, float To)[] keys)
        {
            EngineHost.Reset();
            EngineHost.Output = log;
            PlaygroundScene.Register(environment);
            rig = EngineHost.LoadScene(PlaygroundScene.PlaygroundPath).GetRootGameObjects().Single(r => r.GetComponent<RaccoonMotor>() != null);
            // Runs frames while frame * FrameTime is below seconds, so Play(0.2f) runs about 12
            // frames.
            for (var frame = 0; frame * FrameTime < seconds; frame++)
            {
                var time = frame * FrameTime;
                // A key goes down on the one frame whose time falls in [From, From + FrameTime).
                // For From 0.2 that is frame 12 or 13, depending on float rounding. Key.None
                // entries are never pressed.
                foreach (var key in keys.Where(k => k.Key != Key.None && k.From <= time && k.From > time - FrameTime)) EngineHost.PressKey(key.Key);
                // Releases follow the same rule, so a To at or past the end never fires. With
                // (Key.W, 0.2, 1f) in a 1 s play, the last frame is at about 0.983 s and W is
                // still held when Play returns.
                foreach (var key in keys.Where(k => k.Key != Key.None && k.To <= time && k.To > time - FrameTime)) EngineHost.ReleaseKey(key.Key);
                EngineHost.RunFrame(FrameTime);
            }

            return rig.GetComponent<RaccoonMotor>();
        }

        RaccoonMotor Play(float seconds, params (Key Key, float From, float To)[] keys) => Play(seconds, true, keys);

        static void Frames(float seconds)
        {
            for (var i = 0; i * FrameTime < seconds; i++) EngineHost.RunFrame(FrameTime);
        }

        string Log => log.ToString();

        /// <summary>The number after name= in the last log line starting with line.</summary>
        float Logged(string line, string name) =>
            float.Parse(Regex.Matches(Log, "^" + line + " .*" + name + "=(-?[0-9.]+)", RegexOptions.Multiline).Last().Groups[1].Value, CultureInfo.InvariantCulture);

        [Fact]
        public void TheEnvironmentLoadsWithItsCameraAndListenerOffAndThenTheRigActivates()
        {
            Play(0.2f);

            var environment = SceneManager.GetSceneByPath(PlaygroundScene.EnvironmentPath);
            Assert.True(environment.isLoaded);
            Assert.Equal(environment, SceneManager.GetActiveScene());
            var roots = environment.GetRootGameObjects();
            // Passing true searches inactive children too, so every camera and listener in the
            // environment must be switched off, whether or not its object is active.
            Assert.All(roots.SelectMany(r => r.GetComponentsInChildren<Camera>(true)), camera => Assert.False(camera.enabled));
            Assert.All(roots.SelectMany(r => r.GetComponentsInChildren<AudioListener>(true)), listener => Assert.False(listener.enabled));
            Assert.True(rig.activeSelf);
            Assert.True(rig.GetComponentInChildren<Camera>().enabled);
        }

        /// <summary>The follow camera faces north; a mouse look of -750 turns it 90 degrees left, so W then means west.</summary>
        [Theory]
        [InlineData(Key.W, Key.None, 0f, 1.4f, 0f)]
        [InlineData(Key.W, Key.LeftShift, 0f, 4.2f, 0f)]
        [InlineData(Key.A, Key.C, 0f, 0.45f, 270f)]
        [InlineData(Key.W, Key.None, -750f, 1.4f, 270f)]
        public void TheRaccoonWalksSprintsAndSneaksTurningTowardTheCameraRelativeInput(Key move, Key gait, float look, float speed, float yaw)
        {
            // A short play loads the scene with no keys. The keys pressed after it stay down
            // through the 1.5 s of frames, so the speed read afterwards is the settled one.
            var motor = Play(0.1f);
            EngineHost.MoveMouse(new Vector2(look, 0f));
            EngineHost.PressKey(move);
            if (gait != Key.None) EngineHost.PressKey(gait);
            Frames(1.5f);

            Assert.InRange(motor.Speed, speed - 0.05f, speed + 0.05f);
            Assert.Equal(gait == Key.C, motor.IsSneaking);
            Assert.InRange(Mathf.Abs(Mathf.DeltaAngle(rig.transform.eulerAngles.y, yaw)), 0f, 2f);
            // The planar velocity must point along the yaw's heading. For yaw 270, Euler(0, 270,
            // 0) * forward is (-1, 0, 0), west, and the velocity's component along it must exceed
            // 95% of the speed.
            Assert.True(Vector3.Dot(motor.PlanarVelocity, Quaternion.Euler(0f, yaw, 0f) * Vector3.forward) > 0.95f * motor.Speed);
        }

        [Fact]
        public void TheRaccoonJumpsAndLands()
        {
            var motor = Play(1.5f, (Key.Space, 0.2f, 0.5f));

            Assert.Contains("PLAYGROUND_JUMP assisted=False", Log);
            // The dot does not cross a newline here, so the landing on the floor must be logged on
            // the line right after a line holding the jump.
            Assert.Matches("PLAYGROUND_JUMP.*\n.*PLAYGROUND_LAND on=Floor", Log);
            // Falling back from the standing jump's 0.9 m: about sqrt(2 * 16 * 1.2 * 0.9) m/s.
            Assert.InRange(Logged("PLAYGROUND_LAND", "fall_speed"), 5f, 6.5f);
            Assert.True(motor.IsGrounded);
        }

        [Fact]
        public void AnAssistedJumpOntoTheLedgeIsPlannedAndTaken()
        {
            var motor = Play(2f, (Key.D, 0.2f, 1.7f), (Key.Space, 1.2f, 1.4f));

            Assert.Contains("PLAYGROUND_JUMP assisted=True", Log);
            Assert.Contains("PLAYGROUND_LAND on=Ledge", Log);
            Assert.True(motor.IsGrounded);
            Assert.InRange(rig.transform.position.y, 1f, 1.05f);
        }

        [Fact]
        public void StandingOnTheConveyorCarriesTheRaccoon()
        {
            // W and D are released at 3.2 s, 0.3 s before Play ends, so the raccoon has stopped
            // walking on the conveyor before its position is sampled.
            var motor = Play(3.5f, (Key.W, 0.2f, 3.2f), (Key.D, 0.2f, 3.2f));
            var before = rig.transform.position;
            Frames(1f);

            Assert.Equal(0f, motor.Speed, 2);
            Assert.Equal(1.5f, motor.SurfaceVelocity.z, 2);
            // One second on a belt moving at 1.5 m/s should carry it about 1.5 m along z, give or
            // take 0.1 m, while x stays put.
            Assert.InRange(rig.transform.position.z - before.z, 1.4f, 1.6f);
            Assert.Equal(before.x, rig.transform.position.x, 2);
        }

        [Fact]
        public void TheSwingDoorOpensWhenPushedAndClosesBehindTheRaccoon()
        {
            Play(3.5f, (Key.A, 0.2f, 2.7f));
            var door = UnityEngine.Object.FindFirstObjectByType<SwingDoor>();

            Assert.Contains("PLAYGROUND_DOOR opened", Log);
            Assert.True(rig.transform.position.x < -2.5f, "the raccoon went through the doorway");
            Assert.True(door.Angle < -80f);
            Frames(4f);
            Assert.Contains("PLAYGROUND_DOOR closed", Log);
            Assert.Equal(0f, door.Angle);

            // A left-hand door, its hinge mirrored, opens away from a body on its +Z side and stops at the wall behind it.
            var wall = new GameObject("Wall") { transform = { position = new Vector3(9.5f, 1f, 9.4f) } }.AddComponent<BoxCollider>();
            // A wall 1 m wide, 2 m tall and 0.1 m thick, centred at z 9.4, stands 0.6 m on the -Z
            // side of the hinge placed next.
            wall.size = new Vector3(1f, 2f, 0.1f);
            var hinge = new GameObject("Left-hand Door") { transform = { position = new Vector3(10f, 0f, 10f), localScale = new Vector3(-1f, 1f, 1f) } };
            var mirrored = hinge.AddComponent<SwingDoor>();
            hinge.GetComponent<BoxCollider>().center = Level.LeafCenter;
            hinge.GetComponent<BoxCollider>().size = Level.LeafExtents * 2f;
            // The body point at z 11 is on the +Z side of the hinge at z 10, so the leaf swings
            // toward -Z and meets the wall, stopping between -28 and -36 degrees.
            mirrored.OpenAwayFrom(new Vector3(9.5f, 1f, 11f));
            Frames(1f);
            Assert.InRange(mirrored.Angle, -36f, -28f);
            Assert.True(mirrored.IsBlocked);
        }

        [Fact]
        public void TheSecurityCameraSweepsAndCatchesTheRaccoonAfterASecondInView()
        {
            Play(2.5f, (Key.S, 0.2f, 2.5f));
            var sensor = UnityEngine.Object.FindFirstObjectByType<SecurityCameraSensor>();
            var target = rig.GetComponent<SecurityCameraTarget>();
            // seen holds the time the current unbroken spell of line of sight began. Losing sight
            // clears it, so caught - seen measures only the last spell.
            float? seen = null, caught = null;
            var sweep = sensor.SweepAngle;
            for (var i = 0; i < 240 && caught == null; i++)
            {
                EngineHost.RunFrame(FrameTime);
                if (seen == null && sensor.HasLineOfSight) seen = Time.time;
                if (!sensor.HasLineOfSight) seen = null;
                if (target.IsCaught) caught = Time.time;
            }

            Assert.NotEqual(sweep, sensor.SweepAngle);
            Assert.NotNull(caught);
            Assert.InRange(caught.Value - seen.Value, 0.95f, 1.05f);
            EngineHost.RunFrame(FrameTime);
            Assert.Contains(EngineHost.ScreenLines, line => line.Contains("CAUGHT!"));
        }

        [Fact]
        public void AMissingEnvironmentSceneLogsItsErrorAndStartsNothing()
        {
            // The environment is left out of the build. W is held from 0.2 s to the end, yet the
            // rig must stay inactive at its spawn.
            Play(1f, false, (Key.W, 0.2f, 1f));

            Assert.Contains("Error: Add the configured raccoon environment scene to Build Settings: Assets/Scenes/PlaygroundEnvironment.unity", Log);
            Assert.False(rig.activeSelf);
            Assert.Equal(PlaygroundScene.Spawn, rig.transform.position);
        }
    }
}
