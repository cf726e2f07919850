/*
 * Connects Unity input, scene views and the menu to a running Quantum session. Each Update reads
 * keyboard, gamepad and follow-camera state into fields, then services the runner. Quantum's poll
 * callback packs those fields into one Input per frame and clears the one-shot latches. The view
 * callback copies predicted door and camera state into scene components kept in slot arrays
 * indexed by each entity's Index, and streamed areas fill and clear their own slots. Leave,
 * ConnectionLost and OnDestroy share one teardown that stops the runner before the client, with
 * Busy, disconnecting and destroying preventing overlapping teardowns.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Photon.Client;
using Photon.Deterministic;
using Photon.Realtime;
using Quantum;
using RaccoonHeist.Comic;
using RaccoonHeist.Security;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;

namespace RaccoonHeist {
    [DefaultExecutionOrder(-140)]
    public sealed partial class HeistSession : MonoBehaviour, IQuantumViewContext {
        public PhotonServerSettings ServerSettings;
        public QuantumDeterministicSessionConfigAsset SessionConfig;
        public QuantumMapData Map;
        public HeistWorld World;
        /// <summary>
        /// Scene-placed views are copied into the first slots of the view arrays, so an area's
        /// offsets must start at or after these lengths.
        /// </summary>
        public SwingDoor[] Doors;
        /// <summary>
        /// Copied to the start of cameraViews in the same way as Doors.
        /// </summary>
        public SecurityCameraSensor[] Cameras;
        [Tooltip("Applies when creating a heist or playing solo. Joining uses the creator's movement mode.")]
        public bool AnimationDrivenMovement;
        public Camera MenuCamera;
        public AudioListener MenuListener;
        public QuantumEntityViewUpdater ViewUpdater;
        public HeistSceneStreaming Streaming;
        [SerializeField] global::UnityEngine.Font comicDisplayFont;
        /// <summary>
        /// Handed to the local follow camera as its VehicleOccluders while a local raccoon is
        /// bound.
        /// </summary>
        internal readonly List<QuantumVehicleView> VehicleViews = new();
        /// <summary>
        /// When set, PollInput sends this function's result for the frame number instead of device
        /// input.
        /// </summary>
        public Func<int, Input> TestInput;
        public string TestVersionSuffix;

        public string Status { get; private set; } = "Start a solo heist or invite up to three friends.";
        public bool MenuOpen { get; private set; } = true;
        public bool CleanRaccoonSkin { get; set; }
        public QuantumRunner Runner { get; private set; }
        public RealtimeClient Client { get; private set; }
        public QuantumRaccoonView LocalView { get; private set; }
        public string RoomCode { get; private set; }
        public bool Busy { get; private set; }
        /// <summary>
        /// Reports 0 when there is no client or peer.
        /// </summary>
        public int Ping => (int)(Client?.RealtimePeer?.Stats.RoundtripTime ?? 0);
        public double LastServiceMilliseconds { get; private set; }
        string nickname = "Raccoon";
        string joinCode = "";
        /// <summary>
        /// Cancelled by Leave while Busy, by the menu's Cancel button and by OnDestroy.
        /// </summary>
        global::System.Threading.CancellationTokenSource connectionCancellation;
        bool destroying;
        bool disconnecting;
        /// <summary>
        /// The Latched flags OR together presses over several rendered frames until PollInput reads
        /// them, so a press shorter than a simulation tick still reaches one input.
        /// </summary>
        bool jumpLatched;
        Vector2 movement;
        bool sprint;
        bool sneak;
        bool jump;
        Vector2 driving;
        Vector3 aimOrigin;
        Vector3 aimDirection;
        bool interact;
        bool interactLatched;
        bool handbrake;
        bool toggleWindows;
        bool toggleWindowsLatched;
        bool previousVehicle, previousVehicleLatched;
        bool nextVehicle, nextVehicleLatched;
        ComicGui comicGui;

        /// <summary>
        /// The view arrays are sized by the baked world's counts, so Doors and Cameras must not be
        /// longer than World.Doors and World.Cameras or Array.Copy throws.
        /// </summary>
        void Awake() {
            // Quantum callbacks keep advancing while this window is in the background; otherwise
            // a server waiting for a player (or a background map check) turns arriving input into a burst.
            Application.runInBackground = true;
            nickname = PlayerPrefs.GetString("Heist.Nickname", "Raccoon");
            doorViews = new SwingDoor[World.Doors.Length];
            cameraViews = new SecurityCameraSensor[World.Cameras.Length];
            Array.Copy(Doors, doorViews, Doors.Length);
            Array.Copy(Cameras, cameraViews, Cameras.Length);
            // ExternalSimulation hands door and camera behaviour to the state pushed in from
            // ApplyWorldView.
            foreach (var door in Doors) if (door != null) door.ExternalSimulation = true;
            foreach (var camera in Cameras) if (camera != null) camera.ExternalSimulation = true;
            // The subscriptions use this component as listener, and OnDestroy removes them all
            // with UnsubscribeListener.
            QuantumCallback.Subscribe<CallbackPollInput>(this, PollInput);
            QuantumCallback.Subscribe<CallbackUpdateView>(this, UpdateWorldView);
            QuantumCallback.Subscribe<CallbackPluginDisconnect>(this, callback => ConnectionLost(callback.Reason));
            QuantumCallback.Subscribe<CallbackChecksumError>(this,
                _ => ConnectionLost("Simulation mismatch. Rejoin using the same game build."));
        }

        void Update() {
            // Escape toggles the menu only while a runner exists; with no session the menu stays
            // open.
            if (Runner != null && Keyboard.current?.escapeKey.wasPressedThisFrame == true) SetMenu(!MenuOpen);
            if (LocalView != null && LocalView.Input.GameplayActive && !MenuOpen) {
                var input = LocalView.Input;
                // The stick is turned into a world direction on the camera's planar axes and then
                // reduced to x/z. Diagonal input (1,1) gives length 1.41, which the clamp cuts to
                // about (0.71,0.71).
                var move = LocalView.FollowCamera.PlanarForward * input.Move.y +
                           LocalView.FollowCamera.PlanarRight * input.Move.x;
                movement = Vector2.ClampMagnitude(new Vector2(move.x, move.z), 1f);
                sprint = input.SprintHeld;
                sneak = input.SneakHeld;
                jump = input.JumpHeld;
                jumpLatched |= input.JumpPressed;
                driving = input.Drive;
                var followCamera = LocalView.FollowCamera.GetComponent<Camera>();
                // The aim ray passes through the viewport centre of the follow camera.
                var aim = followCamera.ViewportPointToRay(new Vector3(0.5f, 0.5f, 0f));
                aimOrigin = aim.origin;
                aimDirection = aim.direction;
                var gamepad = Gamepad.current;
                // Triggers replace drive y only past a 0.05 dead zone; right 0.8 and left 0.2 give
                // 0.6, and left alone gives reverse.
                if (gamepad != null && (gamepad.rightTrigger.ReadValue() > 0.05f || gamepad.leftTrigger.ReadValue() > 0.05f))
                    driving.y = gamepad.rightTrigger.ReadValue() - gamepad.leftTrigger.ReadValue();
                interact = Keyboard.current?.eKey.isPressed == true || Gamepad.current?.buttonWest.isPressed == true;
                interactLatched |= Keyboard.current?.eKey.wasPressedThisFrame == true ||
                                   Gamepad.current?.buttonWest.wasPressedThisFrame == true;
                // The handbrake uses the same held button as jump.
                handbrake = input.JumpHeld;
                toggleWindows = Keyboard.current?.oKey.isPressed == true;
                toggleWindowsLatched |= Keyboard.current?.oKey.wasPressedThisFrame == true;
                previousVehicle = Keyboard.current?.leftBracketKey.isPressed == true ||
                                  Gamepad.current?.dpad.left.isPressed == true;
                nextVehicle = Keyboard.current?.rightBracketKey.isPressed == true ||
                              Gamepad.current?.dpad.right.isPressed == true;
                previousVehicleLatched |= Keyboard.current?.leftBracketKey.wasPressedThisFrame == true ||
                                          Gamepad.current?.dpad.left.wasPressedThisFrame == true;
                nextVehicleLatched |= Keyboard.current?.rightBracketKey.wasPressedThisFrame == true ||
                                      Gamepad.current?.dpad.right.wasPressedThisFrame == true;
            } else ClearInput();
            if (Runner != null) {
                // Stopwatch ticks are turned into milliseconds using Stopwatch.Frequency.
                var serviceStart = global::System.Diagnostics.Stopwatch.GetTimestamp();
                Runner.Service(Time.unscaledDeltaTime);
                LastServiceMilliseconds = (global::System.Diagnostics.Stopwatch.GetTimestamp() - serviceStart)
                    * 1000d / global::System.Diagnostics.Stopwatch.Frequency;
            }

            // A connection that drops outside a connect attempt or a teardown starts the
            // lost-connection path once; Busy and disconnecting keep this from running again
            // during the teardown.
            if (Runner != null && Client != null && !Client.IsConnected && !Busy && !disconnecting) {
                ConnectionLost("Connection lost. Create or join a heist to reconnect.");
            }
        }

        /// <summary>
        /// Clears held and latched values alike, so a pending press is thrown away too.
        /// </summary>
        void ClearInput() {
            movement = driving = default;
            sprint = sneak = jump = jumpLatched = interact = interactLatched = handbrake = toggleWindows =
                toggleWindowsLatched = previousVehicle = previousVehicleLatched = nextVehicle = nextVehicleLatched = false;
        }

        void PollInput(CallbackPollInput callback) {
            // Callbacks for any game other than this runner's are ignored.
            if (Runner == null || callback.Game != Runner.Game) return;
            if (TestInput != null) {
                callback.SetInput(TestInput(callback.Frame), DeterministicInputFlags.Repeatable);
                return;
            }

            var input = new Input {
                Move = new FPVector2(
                    FP.FromFloat_UNSAFE(movement.x), FP.FromFloat_UNSAFE(movement.y)),
                Sprint = sprint,
                Sneak = sneak,
                Jump = jump || jumpLatched,
                Drive = new FPVector2(FP.FromFloat_UNSAFE(driving.x), FP.FromFloat_UNSAFE(driving.y)),
                Interact = interact || interactLatched,
                Handbrake = handbrake,
                ToggleWindows = toggleWindows || toggleWindowsLatched,
                PreviousVehicle = previousVehicle || previousVehicleLatched,
                NextVehicle = nextVehicle || nextVehicleLatched,
                AimOrigin = aimOrigin.ToFPVector3(),
                AimDirection = aimDirection.ToFPVector3()
            };
            // Latches are cleared after being copied, so each press is sent in one polled frame
            // only.
            jumpLatched = default;
            interactLatched = default;
            toggleWindowsLatched = default;
            previousVehicleLatched = default;
            nextVehicleLatched = default;
            callback.SetInput(input, DeterministicInputFlags.Repeatable);
        }

        /// <summary>
        /// The menu camera and listener stay off while a local view is bound, and UnbindLocal turns
        /// them back on.
        /// </summary>
        public void BindLocal(QuantumRaccoonView view) {
            LocalView = view;
            view.FollowCamera.VehicleOccluders = VehicleViews;
            MenuCamera.enabled = false;
            MenuListener.enabled = false;
            view.Input.SetMenuOpen(MenuOpen);
        }

        public void UnbindLocal(QuantumRaccoonView view) {
            // Only the view that is bound can unbind, so a stale view going away after a newer one
            // is bound changes nothing.
            if (LocalView != view) return;
            view.FollowCamera.VehicleOccluders = null;
            LocalView = null;
            ClearInput();
            MenuCamera.enabled = true;
            MenuListener.enabled = true;
        }

        public void SetMenu(bool open) {
            MenuOpen = open;
            // Input is cleared so keys held when the menu toggles don't stay set. Only opening
            // frees the cursor; closing leaves the cursor to the view's input.
            ClearInput();
            if (LocalView != null) LocalView.Input.SetMenuOpen(open);
            if (open) { Cursor.lockState = CursorLockMode.None; Cursor.visible = true; }
        }

        /// <summary>
        /// Accepts REGION-CODE in any case with spaces around it. " eu-1a2b3c4d " gives region "eu"
        /// and returns "1A2B3C4D". The region needs 2 to 5 letters A–Z and the code exactly 8 hex
        /// digits. Null becomes "", which splits into one part and throws FormatException.
        /// </summary>
        public static string ParseCode(string code, out string region) {
            var parts = (code ?? "").Trim().ToUpperInvariant().Split('-');
            if (parts.Length != 2 || parts[0].Length < 2 || parts[0].Length > 5 || parts[1].Length != 8)
                throw new FormatException("Use the full room code, including the region prefix.");
            foreach (char c in parts[0]) if (c < 'A' || c > 'Z') throw new FormatException("Invalid region.");
            foreach (char c in parts[1]) if (!Uri.IsHexDigit(c)) throw new FormatException("Invalid room code.");

            region = parts[0].ToLowerInvariant();
            return parts[1];
        }

        public async Task Leave() {
            // During a connect attempt, leaving just cancels that attempt.
            if (Busy) {
                connectionCancellation?.Cancel();
                return;
            }

            // A teardown already running makes further calls return at once.
            if (disconnecting) return;
            Busy = true;
            disconnecting = true;
            ClearInput();
            try {
                await DisconnectResources();
                Status = "You left the heist.";
            } finally {
                Busy = false;
                disconnecting = false;
                SetMenu(true);
            }
        }

        async Task DisconnectResources() {
            // Runner and Client are cleared before any await, so Update, PollInput and
            // UpdateWorldView stop using them while shutdown runs.
            var runner = Runner; Runner = null;
            var client = Client; Client = null;
            try {
                if (runner != null) {
                    runner.IsSessionUpdateDisabled = false;
                    await runner.ShutdownAsync();
                }
            } finally {
                // The client disconnect sits in finally, so it still runs if runner shutdown
                // throws.
                if (client != null) await client.DisconnectAsync();

                RoomCode = null;
                // Scene objects are left alone while OnDestroy is running.
                if (!destroying) {
                    LocalView = null;
                    MenuCamera.enabled = true;
                    MenuListener.enabled = true;
                }
            }
        }

        /// <summary>
        /// The reason is written after Leave, replacing the "You left the heist." status that Leave
        /// sets.
        /// </summary>
        async void ConnectionLost(string reason) {
            if (destroying || disconnecting) return;
            await Leave();
            Status = reason;
        }

        async void OnDestroy() {
            comicGui?.Dispose();
            // destroying is set before cancelling, so ConnectionLost ignores anything the
            // cancellation or shutdown triggers.
            destroying = true;
            connectionCancellation?.Cancel();
            QuantumCallback.UnsubscribeListener(this);
            // This is async void, so errors are logged here instead of being thrown to Unity.
            try { await DisconnectResources(); } catch (Exception exception) { Debug.LogWarning(exception.Message); }
        }

        void UpdateWorldView(CallbackUpdateView callback) {
            if (Runner == null || callback.Game != Runner.Game) return;
            ApplyWorldView(callback.Game, true);
        }

        /// <summary>
        /// Door and camera poses come from the predicted frame. Caught comes from the verified
        /// frame, so a catch is shown only once confirmed. Slots with no view are skipped.
        /// </summary>
        void ApplyWorldView(QuantumGame game, bool playDoorAudio = true) {
            var frame = game?.Frames.Predicted;
            var verifiedFrame = game?.Frames.Verified;
            if (frame == null) return;
            var doors = frame.Filter<HeistDoor>();
            Quantum.EntityRef entity;
            HeistDoor door;
            while (doors.Next(out entity, out door)) {
                if (doorViews[door.Index] != null) {
                    doorViews[door.Index].ApplyExternalState(door.Angle.AsFloat, door.Locked, door.Blocked, playDoorAudio);
                }
            }

            var filter = frame.Filter<HeistCamera>();
            int slot = LocalView != null ? LocalView.PlayerSlot : -1;
            bool localCaught = LocalView != null &&
                verifiedFrame != null &&
                verifiedFrame.TryGet(LocalView.EntityRef, out HeistRaccoon local) &&
                local.Caught;
            HeistCamera camera;
            while (filter.Next(out entity, out camera)) {
                // Camera time is frame number times delta time, so frame 120 at 1/60 gives 2
                // seconds. Exposure is read at the local player's slot, or 0 with no local view.
                if (cameraViews[camera.Index] != null) cameraViews[camera.Index].ApplyExternalState(
                    (frame.Number * frame.DeltaTime).AsFloat, slot >= 0 ? camera.Exposure[slot].AsFloat : 0f,
                    localCaught, camera.Yaw.AsFloat);
            }
        }

        /// <summary>
        /// Indexed by the simulation's HeistDoor and HeistCamera Index. Scene views fill the first
        /// slots and bound areas fill the rest.
        /// </summary>
        SwingDoor[] doorViews;
        SecurityCameraSensor[] cameraViews;

        /// <summary>
        /// Offsets must sit after the scene-placed views and fit inside the baked arrays. Every
        /// slot is checked before any copy, so a failure leaves the arrays unchanged.
        /// </summary>
        public void BindArea(HeistArea area) {
            if (area.DoorOffset < Doors.Length || area.DoorOffset + area.Doors.Length > doorViews.Length ||
                area.CameraOffset < Cameras.Length || area.CameraOffset + area.Cameras.Length > cameraViews.Length) {
                throw new InvalidOperationException("Area view slots do not match the baked world: " + area.gameObject.scene.path);
            }

            for (int index = 0; index < area.Doors.Length; index++) if (area.Doors[index] == null || doorViews[area.DoorOffset + index] != null)
                    throw new InvalidOperationException("Missing or overlapping area door binding.");
            for (int index = 0; index < area.Cameras.Length; index++)
                if (area.Cameras[index] == null || cameraViews[area.CameraOffset + index] != null)
                    throw new InvalidOperationException("Missing or overlapping area camera binding.");
            Array.Copy(area.Doors, 0, doorViews, area.DoorOffset, area.Doors.Length);
            Array.Copy(area.Cameras, 0, cameraViews, area.CameraOffset, area.Cameras.Length);
            // Current state is applied right away without door audio, so newly loaded doors jump
            // to their pose silently.
            ApplyWorldView(Runner?.Game, false);
        }

        /// <summary>
        /// A slot is cleared only if it still holds this area's object, so a binding made since
        /// then stays in place.
        /// </summary>
        public void UnbindArea(HeistArea area) {
            for (int index = 0; index < area.Doors.Length; index++) if (doorViews[area.DoorOffset + index] == area.Doors[index])
                    doorViews[area.DoorOffset + index] = null;
            for (int index = 0; index < area.Cameras.Length; index++) if (cameraViews[area.CameraOffset + index] == area.Cameras[index])
                    cameraViews[area.CameraOffset + index] = null;
        }

        void OnGUI() {
            comicGui ??= new ComicGui(comicDisplayFont);
            var previousMatrix = GUI.matrix;
            // Scale follows screen height against 900, clamped to 0.65–1.6; 1080 gives 1.2. Layout
            // sizes are divided by it so the scaled GUI fills the screen.
            float uiScale = Mathf.Clamp(Screen.height / 900f, 0.65f, 1.6f);
            GUI.matrix = Matrix4x4.Scale(new Vector3(uiScale, uiScale, 1f));
            float uiWidth = Screen.width / uiScale;
            float uiHeight = Screen.height / uiScale;

            // During play only the HUD is drawn. GUI.matrix is restored before this early return
            // and again at the end.
            if (!MenuOpen && Runner != null) {
                var hud = new Rect(20, 20, 340, 57);
                ComicGui.Panel(hud, ComicGui.Paper);
                ComicGui.Fill(new Rect(20, 20, 5, 57), ComicGui.Yellow);
                GUI.Label(hud, RoomCode != null
                    ? $"CREW {RoomCode}  /  {Client?.CurrentRoom?.PlayerCount ?? 1} OF 4\n{Ping} ms to server  ·  Esc: menu"
                    : "SOLO HEIST  /  KEEP IT QUIET\nEsc: menu", comicGui.Hud);
                GUI.matrix = previousMatrix;
                return;
            }

            float width = Mathf.Min(480f, uiWidth - 40f);
            comicGui.Title.fontSize = 42;
            float titleWidth = comicGui.Title.CalcSize(new GUIContent("RACCOON HEIST")).x;
            // The title shrinks to fit the width. At width 480 it has 432 available; a 500-wide
            // title at size 42 becomes floor(42*432/500)=36, and never goes below 24.
            if (titleWidth > width - 48f)
                comicGui.Title.fontSize = Mathf.Max(24, Mathf.FloorToInt(42f * (width - 48f) / titleWidth));
            // The 590-high panel is centred vertically, with its top at least 26 from the screen
            // edge.
            var rect = new Rect((uiWidth - width) * .5f, Mathf.Max(26f, (uiHeight - 590f) * .5f), width, 590f);
            ComicGui.Fill(new Rect(0f, 0f, uiWidth, uiHeight), new global::UnityEngine.Color(.035f, .045f, .085f, .58f));
            ComicGui.Panel(rect, ComicGui.Paper);
            ComicGui.Panel(new Rect(rect.x + 22f, rect.y - 13f, 250f, 27f), ComicGui.Yellow, false);
            GUI.Label(new Rect(rect.x + 22f, rect.y - 13f, 250f, 27f), "1–4 PLAYERS  /  ONE BIG SCORE", comicGui.Caption);
            GUILayout.BeginArea(new Rect(rect.x + 24f, rect.y + 25f, width - 48f, rect.height - 42f));
            GUILayout.Label("RACCOON HEIST", comicGui.Title, GUILayout.Height(58f));
            GUILayout.Label("Bring a crew. Keep out of sight.", comicGui.Body);
            GUILayout.Space(18f);
            GUILayout.Label(Status, comicGui.Body, GUILayout.MinHeight(40f));
            GUILayout.Space(8f);
            if (Runner != null) {
                // The mode shown comes from the session's verified runtime config, not the local
                // AnimationDrivenMovement toggle.
                GUILayout.Label("Movement: " + (Runner.Game.Frames.Verified.RuntimeConfig.AnimationDrivenMovement ? "Animation-driven" : "Classic"), comicGui.Body);
                if (RoomCode != null) {
                    GUILayout.Label("Invite code: " + RoomCode, comicGui.Body);
                    if (GUILayout.Button("Copy invite code", comicGui.Secondary, GUILayout.Height(32f)))
                        GUIUtility.systemCopyBuffer = RoomCode;
                }
                if (GUILayout.Button("RETURN TO HEIST", comicGui.Button, GUILayout.Height(44f))) SetMenu(false);
                // Leave is started without awaiting; Busy and disconnecting block repeats.
                if (GUILayout.Button("Leave heist", comicGui.Secondary, GUILayout.Height(36f))) Leave();
            } else if (Busy) {
                if (GUILayout.Button("Cancel", comicGui.Secondary, GUILayout.Height(40f)))
                    connectionCancellation?.Cancel();
            } else {
                GUILayout.Label("YOUR NAME", comicGui.Body);
                // Nickname is limited to 24 characters, and the join field below to 16.
                nickname = GUILayout.TextField(nickname, 24, comicGui.Field, GUILayout.Height(32f));
                GUILayout.Space(8f);
                if (GUILayout.Button("SKIN: " + (CleanRaccoonSkin ? "CLEAN SHAPES" : "FLAT ARTWORK"), comicGui.Secondary, GUILayout.Height(34f)))
                    CleanRaccoonSkin = !CleanRaccoonSkin;
                GUILayout.Space(6f);
                if (GUILayout.Button("MOVEMENT: " + (AnimationDrivenMovement ? "ANIMATION-DRIVEN" : "CLASSIC"), comicGui.Secondary, GUILayout.Height(34f)))
                    AnimationDrivenMovement = !AnimationDrivenMovement;
                GUILayout.Label("Joining uses the crew's movement setting.", comicGui.Body, GUILayout.Height(24f));
                // Connect(true) creates an online room, joining: true joins the code typed below,
                // and Connect(false) starts solo play.
                if (GUILayout.Button("CREATE ONLINE HEIST", comicGui.Button, GUILayout.Height(44f)))
                    _ = Connect(true);
                GUILayout.BeginHorizontal();
                joinCode = GUILayout.TextField(joinCode, 16, comicGui.Field, GUILayout.Height(36f));
                if (GUILayout.Button("Join with code", comicGui.Secondary, GUILayout.Width(146f),
                    GUILayout.Height(36f))) _ = Connect(true, joining: true);
                GUILayout.EndHorizontal();
                GUILayout.Space(8f);
                if (GUILayout.Button("PLAY SOLO", comicGui.Secondary, GUILayout.Height(38f))) _ = Connect(false);
            }
            GUILayout.EndArea();
            GUI.matrix = previousMatrix;
        }
    }
}
