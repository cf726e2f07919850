/*
 * Drives the heist menu through EngineHost clicks, key presses and typed text, then either waits
 * with Until for a session condition or steps a fixed number of Frames before asserting. The
 * checks pair the session's Runner, Client, RoomCode, Busy, MenuOpen and Status with the text
 * Shows finds on screen. The last test compares the local raccoon view's motor and traversal
 * values with the simulation's own components for the same entity.
 */
using System;
using System.Linq;
using Photon.Deterministic;
using Quantum;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;
using Assert = Xunit.Assert;

namespace RaccoonHeist.Tests
{
    /// <summary>The host's heist scene driven frame by frame through its menu, as a person would, without the smoke flow.</summary>
    public sealed class ConnectTests : HeistSceneTests
    {
        [Fact]
        public void PlaySoloStartsAGameWithTheLocalRaccoon()
        {
            // The skin and movement buttons, clicked in the same frame, reach the game it starts.
            EngineHost.ClickButton("SKIN*");
            EngineHost.ClickButton("MOVEMENT*");
            EngineHost.ClickButton("PLAY SOLO");
            Until(() => session.LocalView != null);

            Assert.NotNull(session.Runner);
            Assert.Null(session.Client);
            Assert.Null(session.RoomCode);
            Assert.False(session.MenuOpen);
            var frame = session.Runner.Game.Frames.Verified;
            // Both toggles clicked before PLAY SOLO show up in the verified frame: the skin flag
            // in player 0's data and animation-driven movement in the runtime config.
            Assert.True(frame.GetPlayerData(0).CleanRaccoonSkin && frame.RuntimeConfig.AnimationDrivenMovement);
            Frames(1);
            // The HUD text is checked only after one further frame has run since the view
            // appeared.
            Assert.True(Shows("SOLO HEIST"));
        }

        [Fact]
        public void CreateGivesARegionCodeAndTheCrewHud()
        {
            EngineHost.ClickButton("CREATE ONLINE HEIST");
            Until(() => session.LocalView != null);

            // The code is "us-" followed by exactly eight uppercase hex digits, as in
            // "us-0BADC0DE" below; "us-1A2B", with only four digits, is the malformed case.
            Assert.Matches("^us-[0-9A-F]{8}$", session.RoomCode);
            Assert.Equal(1, session.Client.CurrentRoom.PlayerCount);
            Frames(1);
            // The HUD line joins the room code with the player count out of four, with two spaces
            // on each side of the slash.
            Assert.True(Shows($"CREW {session.RoomCode}  /  1 OF 4"));
        }

        [Fact]
        public void AMalformedCodeShowsItsFormatMessage()
        {
            EngineHost.TypeText("", "us-1A2B");
            EngineHost.ClickButton("Join with code");
            // There is no wait on Busy here: within three frames the malformed code must have
            // failed without creating a client or runner.
            Frames(3);

            // The expected status is taken from the FormatException that ParseCode throws for the
            // same text, so the test follows that message's wording.
            Assert.Equal(Assert.Throws<FormatException>(() => HeistSession.ParseCode("us-1A2B", out _)).Message, session.Status);
            Assert.True(Shows(session.Status));
            Assert.False(session.Busy);
            Assert.Null(session.Client);
            Assert.Null(session.Runner);
        }

        [Fact]
        public void AnUnknownCodeIsRejectedLeavingNoRunnerAndNoClient()
        {
            EngineHost.TypeText("", "us-0BADC0DE");
            EngineHost.ClickButton("Join with code");
            // Waiting for Busy to rise and then fall makes the assertions run after the join
            // attempt ended, not before it began.
            Until(() => session.Busy);
            Until(() => !session.Busy);

            Assert.Null(session.Runner);
            Assert.Null(session.Client);
            Assert.Null(session.RoomCode);
            Assert.True(session.MenuOpen);
            Assert.Contains("does not exist", session.Status);
        }

        [Fact]
        public void CancelDuringAConnectLeavesCleanlyWithTheMenuOpen()
        {
            // Each network operation takes a frame here, so Cancel is clicked the first frame it shows.
            EngineHost.ClickButton("CREATE ONLINE HEIST");
            Frames(1);
            Assert.True(session.Busy);
            EngineHost.ClickButton("Cancel");
            Until(() => !session.Busy);

            Assert.Null(session.Runner);
            Assert.Null(session.Client);
            Assert.Null(session.RoomCode);
            Assert.True(session.MenuOpen);
            Assert.Equal("Connection cancelled.", session.Status);
        }

        [Fact]
        public void LeaveAfterAGameStartedLeavesCleanlyWithTheMenuOpen()
        {
            EngineHost.ClickButton("CREATE ONLINE HEIST");
            Until(() => session.LocalView != null);
            EngineHost.PressKey(Key.Escape);
            Frames(1);
            EngineHost.ReleaseKey(Key.Escape);
            EngineHost.ClickButton("Leave heist");
            // The wait ends only once the runner is gone and no operation is busy, so the
            // assertions see the finished leave.
            Until(() => session.Runner == null && !session.Busy);

            Assert.Null(session.Client);
            Assert.Null(session.LocalView);
            Assert.True(session.MenuOpen);
            Assert.Equal("You left the heist.", session.Status);
            Frames(1);
            // A frame after leaving, the PLAY SOLO button is on screen again.
            Assert.True(Shows("PLAY SOLO"));
        }

        [Fact]
        public void TheRaccoonViewShowsTheSimulatedState()
        {
            // Every tick gets a forward move of (0, 1), so after 30 frames the raccoon is moving,
            // which the velocity check below needs.
            session.TestInput = tick => new Quantum.Input { Move = new FPVector2(0, 1) };
            EngineHost.ClickButton("PLAY SOLO");
            Until(() => session.LocalView != null);
            Frames(30);
            var view = session.LocalView;
            // A posture the simulation never has, so the values read below can only have come from it.
            view.Traversal.ApplyExternalPosture(1f, 1f, 1f, 1f, 1f, Vector3.right, 0.3f);
            Frames(1);

            // The predicted frame is compared here, unlike the verified frame read in the solo
            // test.
            var frame = session.Runner.Game.Frames.Predicted;
            var raccoon = frame.Get<HeistRaccoon>(view.EntityRef);
            var kcc = frame.Get<KCC>(view.EntityRef);
            Assert.Same(view, session.ViewUpdater.GetView(view.EntityRef).GetComponent<QuantumRaccoonView>());
            // The motor is disabled and marked as externally simulated, so its values can only
            // have come from the simulation; slot 0 is the solo player.
            Assert.True(view.IsActive && view.Motor.ExternalSimulation && !view.Motor.enabled && view.PlayerSlot == 0);
            Assert.True(raccoon.Moving && raccoon.Velocity.Magnitude.AsFloat > 0.5f);
            Assert.Equal(raccoon.Velocity.ToUnityVector3(), view.Motor.Velocity);
            Assert.Equal(raccoon.Direction.ToUnityVector3(), view.Motor.MoveDirection);
            Assert.Equal(raccoon.Motion, view.Motor.Motion);
            Assert.Equal(kcc.Data.IsGrounded, view.Motor.IsGrounded);
            // Only the position gets a tolerance, of 0.1 units; every other value must be equal.
            Assert.InRange(Vector3.Distance(frame.Get<Transform3D>(view.EntityRef).Position.ToUnityVector3(), view.Motor.transform.position), 0f, 0.1f);
            Assert.Equal(raccoon.Crouch.AsFloat, view.Traversal.Crouch);
            Assert.Equal(raccoon.Narrowness.AsFloat, view.Traversal.Narrowness);
            Assert.Equal(raccoon.StepHeight.AsFloat, view.Traversal.StepHeight);
            Assert.Equal(raccoon.SupportNormal.ToUnityVector3(), view.Traversal.SupportNormal);
            Assert.Equal(kcc.Data.Height.AsFloat, view.Traversal.Height);
        }
    }
}
