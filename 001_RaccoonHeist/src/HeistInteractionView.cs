/*
 * Each LateUpdate reads the predicted frame for the local raccoon and works out what the player
 * may interact with. It leaves the prompt text, a focus entity and that entity's mesh renderers
 * cached in fields. OnGUI draws a centre dot and a prompt panel from that state, and TryOutline
 * hands the cached renderers to a camera-side caller for outline drawing. With an execution order
 * of 400, its LateUpdate runs after scripts with the default order of 0 in the same frame.
 */
using System;
using Photon.Deterministic;
using Quantum;
using UnityEngine;
using UnityEngine.InputSystem;
using Photon.Analyzer;
namespace RaccoonHeist {
    /// Local focus outline and on-screen E prompt. Presentation only.
    [DefaultExecutionOrder(400)]
    public sealed class HeistInteractionView : MonoBehaviour {
        public HeistSession Session;
        public Material OutlineMaterial;
        /// <summary>
        /// Set on enable, and cleared on disable only while it still points at this instance, so
        /// disabling an older instance cannot clear a newer one.
        /// </summary>
        public static HeistInteractionView Local { get; private set; }
        /// <summary>
        /// Entity whose meshes are cached in the two arrays; when the raccoon's focus differs from
        /// it, the arrays are rebuilt.
        /// </summary>
        private EntityRef focused;
        private string prompt;
        /// <summary>
        /// Parallel to submeshes: index i holds the renderer and the submesh count of the same
        /// MeshFilter, with a count of 0 where it has no shared mesh.
        /// </summary>
        private MeshRenderer[] renderers = Array.Empty<MeshRenderer>();
        private int[] submeshes = Array.Empty<int>();
        private GUIStyle label, detail;
        private string secondary;
        /// <summary>
        /// Both are reset at the start of every LateUpdate; suppressVehicleOutline hides the
        /// outline while the raccoon stands on or inside the focused vehicle.
        /// </summary>
        private bool active, suppressVehicleOutline;
        private void OnEnable () => Local = this;
        private void OnDisable () { if (Local == this) Local = null; active = false; }
        /// <summary>
        /// The out arrays are filled even when this returns false. It succeeds only for the camera
        /// on the local view's follow camera, while a focus is valid and an outline material is
        /// set.
        /// </summary>
        public bool TryOutline (Camera camera, out MeshRenderer[] targets, out int[] counts, out Material material) {
            targets = renderers; counts = submeshes; material = OutlineMaterial;
            return active && !suppressVehicleOutline && focused.IsValid && material != null && Session.LocalView != null
                && Session.LocalView.FollowCamera.GetComponent<Camera>() == camera;
        }
        private void LateUpdate () {
            active = false;
            suppressVehicleOutline = false;
            var view = Session.LocalView;
            var game = Session.Runner?.Game;
            var frame = game?.Frames.Predicted;
            // No prompt and no dot when there is no local view or frame, the menu is open,
            // gameplay input is off, the raccoon component is missing, or the raccoon is riding or
            // caught.
            if (view == null || frame == null || Session.MenuOpen || !view.Input.GameplayActive
                || !frame.TryGet<HeistRaccoon>(view.EntityRef, out var actor) || actor.Vehicle.IsValid || actor.Caught) {
                focused = EntityRef.None; return;
            }
            active = true;
            // "X" is shown only when a gamepad exists and no keyboard does.
            var key = Gamepad.current != null && Keyboard.current == null ? "X" : "E";
            // The carried-item prompt is set before the focus checks, so it stays when nothing is
            // focused. A focused loot or vehicle overwrites it, and a weight of 3.0 formats with
            // "0.#" as "3 KG".
            var held = HeistInteractions.CarriedDefinition(frame, actor);
            prompt = held == null ? null : $"{key}  PUT DOWN  ·  {held.Name.ToUpperInvariant()}";
            secondary = held == null ? null : $"{(held.CarryMode == HeistCarryMode.Mouth ? "MOUTH CARRY" : held.CarryMode == HeistCarryMode.Overhead ? "OVERHEAD CARRY" : "TWO-PAW CARRY")}  /  {held.Weight.AsFloat:0.#} KG";
            if (!actor.Focus.IsValid) { focused = EntityRef.None; return; }
            var focusView = Session.ViewUpdater.GetView(actor.Focus);
            if (focusView == null) { focused = EntityRef.None; return; }
            // The child MeshFilter search, inactive children included, runs only when the focus
            // changes, not every frame.
            if (focused != actor.Focus) {
                focused = actor.Focus;
                var filters = focusView.GetComponentsInChildren<MeshFilter>(true);
                renderers = new MeshRenderer[filters.Length];
                submeshes = new int[filters.Length];
                for (int i = 0; i < filters.Length; ++i) {
                    renderers[i] = filters[i].GetComponent<MeshRenderer>();
                    submeshes[i] = filters[i].sharedMesh != null ? filters[i].sharedMesh.subMeshCount : 0;
                }
            }
            if (frame.TryGet(focused, out HeistLoot lootComponent)) {
                // The loot component's Index selects the entry in the HeistWorld asset's Loot list
                // that supplies the name and weight.
                var item = frame.FindAsset<HeistWorld>(frame.RuntimeConfig.HeistWorld).Loot[lootComponent.Index];
                prompt = $"{key}  STEAL  ·  {item.Name.ToUpperInvariant()}";
                secondary = $"{item.Weight.AsFloat:0.#} KG";
            } else if (frame.TryGet(focused, out HeistVehicle vehicle)) {
                var vehicleView = focusView.GetComponent<QuantumVehicleView>();
                var raccoonPosition = frame.Get<Transform3D>(view.EntityRef).Position;
                var vehicleAsset = frame.FindAsset<HeistVehicleConfig>(vehicle.Config);
                var vehicleTransform = frame.Get<Transform3D>(focused);
                // Moves the raccoon's position into vehicle space relative to the body centre so
                // it can be tested against half-size extents. For example, with X extent 1, a
                // local X of 0.8 passes on that axis.
                var raccoonLocal = FPQuaternion.Inverse(vehicleTransform.Rotation)
                    * (raccoonPosition - vehicleTransform.Position) - vehicleAsset.BodyCenter;
                suppressVehicleOutline = actor.SupportVehicle == focused
                    || (vehicleAsset.WalkableInterior && FPMath.Abs(raccoonLocal.X) <= vehicleAsset.BodyExtents.X
                        && FPMath.Abs(raccoonLocal.Y) <= vehicleAsset.BodyExtents.Y
                        && FPMath.Abs(raccoonLocal.Z) <= vehicleAsset.BodyExtents.Z);
                // Only atEntrance is used here; it chooses between the door prompt and the enter
                // prompt.
                HeistVehicles.TryInteraction(frame, view.EntityRef, focused, raccoonPosition,
                    out _, out _, out bool atEntrance);
                // At the entrance, a held door mask other than zero offers close; otherwise it
                // offers open. Away from the entrance the prompt is to enter.
                prompt = $"{key}{(atEntrance ? vehicle.HeldDoorMask != 0 ? "  CLOSE ENTRANCE" : "  OPEN ENTRANCE" : "  ENTER VEHICLE")}";
                secondary = vehicleView != null ? vehicleView.DisplayName : "VEHICLE";
            }
        }
        private void OnGUI () {
            if (!active || Session.MenuOpen) return;
            var old = GUI.color;
            // The dot is yellow while a prompt exists and translucent white otherwise.
            GUI.color = prompt == null ? new Color (1, 1, 1, .65f) : Comic.ComicGui.Yellow;
            GUI.DrawTexture(new Rect(Screen.width / 2f - 2, Screen.height / 2f - 2, 4, 4), Texture2D.whiteTexture);
            GUI.color = old;
            if (prompt == null) return;
            // The styles are built lazily here because GUI.skin can only be read inside OnGUI.
            label ??= new GUIStyle(GUI.skin.label) { alignment = TextAnchor.MiddleCenter,
                fontSize = 17, fontStyle = FontStyle.Bold, normal = { textColor = Comic.ComicGui.Ink } };
            detail ??= new GUIStyle(label) { fontSize = 12, fontStyle = FontStyle.Normal };
            // The panel is 420 by 68 pixels, centred horizontally, with its top 118 pixels above
            // the bottom edge.
            var panel = new Rect(Screen.width / 2f - 210, Screen.height - 118, 420, 68);
            Comic.ComicGui.Panel(panel, Comic.ComicGui.Paper, true);
            GUI.Label(new Rect(panel.x + 8, panel.y + 10, panel.width - 16, 25), prompt, label);
            GUI.Label(new Rect(panel.x + 8, panel.y + 37, panel.width - 16, 20), secondary, detail);
        }
    }
}
