using System;
using System.Threading.Tasks;
using Photon.Deterministic;
using Photon.Realtime;
using Quantum;
using UnityEngine;

namespace RaccoonHeist {
    public sealed partial class HeistSession {
        /// <summary>
        /// Starts a solo heist, or creates or joins an online room first. A code overrides the
        /// menu's join field (and, when creating, the random room); a region overrides the server
        /// settings' region when creating. Any failure or cancel leaves no runner and no client.
        /// </summary>
        public async Task Connect(bool online, bool joining = false, string code = null, string region = null) {
            if (Busy || Runner != null || destroying) return;
            Busy = true;
            connectionCancellation = new global::System.Threading.CancellationTokenSource();
            var token = connectionCancellation.Token;
            PlayerPrefs.SetString("Heist.Nickname", nickname);
            // What this connect shows; a reason set meanwhile (by ConnectionLost) is kept over it.
            var progress = Status;
            void Show(string text) => Status = progress = text;
            try {
                if (online) {
                    string room;
                    if (joining) {
                        try { room = ParseCode(code ?? joinCode, out region); }
                        catch (FormatException exception) { Show(exception.Message); return; }
                    } else {
                        region = (region ?? ServerSettings.AppSettings.FixedRegion).ToLowerInvariant();
                        room = code != null ? ParseCode(code, out _) : global::System.Random.Shared.NextInt64(1L << 32).ToString("X8");
                    }
                    Show(joining ? "Joining the crew..." : "Opening a room for the crew...");
                    Client = new RealtimeClient();
                    // The suffix keeps test builds in rooms of their own.
                    await Client.ConnectUsingSettingsAsync(new AppSettings {
                        AppVersion = ServerSettings.AppSettings.AppVersion + TestVersionSuffix, FixedRegion = region }, token);
                    if (joining) await Client.JoinRoomAsync(room, token);
                    else await Client.CreateRoomAsync(room, 4, token);
                    RoomCode = $"{region}-{room}";
                } else Show("Starting a solo heist...");

                // Gameplay waits until the areas around the spawns are loaded and bound.
                await Streaming.PrepareAsync(token);
                var runner = await QuantumRunner.StartGameAsync(new QuantumRunner.Arguments {
                    RuntimeConfig = new RuntimeConfig { Map = Map.Asset, HeistWorld = World, AnimationDrivenMovement = AnimationDrivenMovement },
                    SessionConfig = SessionConfig.Config,
                    GameMode = online ? DeterministicGameMode.Multiplayer : DeterministicGameMode.Local,
                    Client = Client
                }, token);
                // Update services the session itself so it can time each service.
                runner.IsSessionUpdateDisabled = true;
                Runner = runner;
                ViewUpdater.SetCurrentGame(runner.Game);
                runner.Game.Session.AddPlayer(0, new RuntimePlayer { PlayerNickname = nickname, CleanRaccoonSkin = CleanRaccoonSkin });
                Show(RoomCode != null ? "Crew heist running. Share the invite code." : "Solo heist running.");
                SetMenu(false);
            } catch (Exception exception) {
                var reason = exception is OperationCanceledException ? "Connection cancelled." : exception.Message;
                try { await DisconnectResources(); } catch (Exception cleanup) { Debug.LogWarning(cleanup.Message); }
                if (Status == progress) Status = reason;
            } finally {
                Busy = false;
            }
        }
    }
}
