/*
 * Checks an online heist inside one process: the base scene creates a room, a second heist scene
 * loaded additively joins it by typing the room code, and each game then holds and draws the other
 * member's raccoon. Raccoons lists the views for the predicted frame's raccoon entities, and Tint
 * reads back the colour a view put in its renderer's property block. The test moves step by step
 * with Until, because joining, relaying input and leaving each take frames to show up.
 */
using System;
using System.Linq;
using Photon.Deterministic;
using Quantum;
using RaccoonHeist.Host;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;
using Assert = Xunit.Assert;

namespace RaccoonHeist.Tests
{
    /// <summary>Two of the host's heist scenes in one room: each game holds the other member's raccoon as a remote player.</summary>
    public sealed class OnlineTests : HeistSceneTests
    {
        /// <summary>
        /// Reads the predicted frame, so a raccoon counts as soon as its entity exists there. The
        /// ?. leaves a null entry for an entity that has no view yet, which is why the join wait
        /// below also checks for nulls.
        /// </summary>
        static unsafe QuantumRaccoonView[] Raccoons(HeistSession of)
        {
            var frame = of.Runner.Game.Frames.Predicted;
            var views = new System.Collections.Generic.List<QuantumRaccoonView>();
            var raccoons = frame.Filter<HeistRaccoon>();
            while (raccoons.NextUnsafe(out var entity, out _)) views.Add(of.ViewUpdater.GetView(entity)?.GetComponent<QuantumRaccoonView>());
            return views.ToArray();
        }

        static Color Tint(QuantumRaccoonView view)
        {
            var properties = new MaterialPropertyBlock();
            view.VisualRenderer.GetPropertyBlock(properties);
            return properties.GetColor(Shader.PropertyToID("_PlayerTint"));
        }

        [Fact]
        public void MembersSeeEachOthersRaccoonsUntilOneLeaves()
        {
            EngineHost.TypeText("Raccoon", "Robin");
            EngineHost.ClickButton("CREATE ONLINE HEIST");
            Until(() => session.LocalView != null);
            var joiner = GameScene.Load(LoadSceneMode.Additive);
            joiner.ViewUpdater.SetCurrentGame(null);
            EngineHost.TypeText("Robin", "Bandit");
            EngineHost.TypeText("", session.RoomCode);
            EngineHost.ClickButton("Join with code");
            // Waits on both games: the creator must see two raccoons, and every raccoon in the
            // joiner's game must have a view that is active.
            Until(() => joiner.LocalView != null && Raccoons(session).Length == 2 && Raccoons(joiner).All(v => v != null && v.IsActive));

            Assert.Equal(session.RoomCode, joiner.RoomCode);
            Assert.Same(session.Client.CurrentRoom, joiner.Client.CurrentRoom);
            Assert.Equal(2, joiner.Client.CurrentRoom.PlayerCount);
            Assert.Same(joiner.Runner.Game, joiner.LocalView.Game);
            Assert.Same(session.Runner.Game, session.LocalView.Game);
            Assert.Equal(2, Raccoons(joiner).Length);
            // The creator holds slot 0 and the joiner slot 1. The name tags checked below read one
            // above the slot, as in Robin · 1.
            Assert.Equal(1, joiner.LocalView.PlayerSlot);
            Assert.Equal(0, session.LocalView.PlayerSlot);
            Assert.False(joiner.Runner.Game.PlayerIsLocal(0));
            Assert.Equal("Bandit", session.Runner.Game.Frames.Predicted.GetPlayerData(1).PlayerNickname);
            var creatorInJoiner = Raccoons(joiner).Single(v => v != joiner.LocalView);
            Assert.Equal(0, creatorInJoiner.PlayerSlot);
            Assert.Equal(QuantumRaccoonView.PlayerTint(0, true), Tint(creatorInJoiner));
            Assert.Equal(QuantumRaccoonView.PlayerTint(1, true), Tint(joiner.LocalView));
            // The joiner's game draws the creator's name tag (and the creator's game the joiner's).
            Until(() => EngineHost.ScreenLines.Any(line => line.Contains("Robin · 1")) && EngineHost.ScreenLines.Any(line => line.Contains("Bandit · 2")));

            // The creator's input is relayed: its raccoon walks forward in the joiner's game too.
            session.TestInput = tick => new Quantum.Input { Move = new FPVector2(0, 1) };
            Until(() => creatorInJoiner.Motor.transform.position.z > -15f);

            // The task Leave returns is discarded; the wait that follows polls until the creator's
            // game is down to one raccoon.
            _ = joiner.Leave();
            Until(() => Raccoons(session).Length == 1);
            Assert.Same(session.LocalView, Raccoons(session).Single());
        }
    }
}
