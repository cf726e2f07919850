/*
 * Marks a catchable body and keeps a static registry of enabled instances, which cameras scan when
 * no target is assigned. Catch latches IsCaught once and raises Caught. Under ExternalSimulation,
 * local catches and resets are ignored, and only ApplyExternalCaught writes the flag. While
 * caught, OnGUI draws a scaled banner.
 */
using System;
using System.Collections.Generic;
using RaccoonHeist.Comic;
using UnityEngine;

namespace RaccoonHeist.Security
{
    /// <summary>
    /// Marker for the player's full catchable body. Detection consumes this contract without owning
    /// movement, input, networking, possession, or scene organization.
    /// </summary>
    [DisallowMultipleComponent, RequireComponent(typeof(Collider))]
    public sealed class SecurityCameraTarget : MonoBehaviour
    {
        /// <summary>
        /// Filled from the required Collider when left unassigned; BodyBounds uses a fallback box
        /// only when this is null.
        /// </summary>
        [SerializeField] private Collider body;
        [SerializeField] private Font comicDisplayFont;
        [SerializeField] private bool showDebugText = true;

        /// <summary>
        /// Added on enable without duplicates and removed on disable or destroy.
        /// </summary>
        internal static readonly List<SecurityCameraTarget> Active = new List<SecurityCameraTarget>();

        private GUIStyle label;

        /// <summary>Whether this client draws the local caught banner.</summary>
        public bool ShowLocalHud { get; set; } = true;
        public bool IsCaught { get; private set; }

        public event Action<SecurityCameraSensor> Caught;

        /// <summary>
        /// Fallback is a 0.4-unit cube centred 0.3 above the pivot.
        /// </summary>
        public Bounds BodyBounds => body != null
            ? body.bounds
            : new Bounds(transform.position + Vector3.up * 0.3f, Vector3.one * 0.4f);

        /// <summary>Quantum owns catch authority; the native Transform adapter must not self-catch.</summary>
        public bool ExternalSimulation { get; set; }

        private void Reset() => body = GetComponent<Collider>();

        private void Awake()
        {
            if (body == null) body = GetComponent<Collider>();
        }

        private void OnEnable()
        {
            if (!Active.Contains(this)) Active.Add(this);
        }

        private void OnDisable() => Active.Remove(this);
        private void OnDestroy() => Active.Remove(this);

        public void Catch(SecurityCameraSensor camera)
        {
            // Latched: Caught is raised once per catch until ResetCaught clears the flag.
            if (ExternalSimulation || IsCaught) return;
            IsCaught = true;
            Caught?.Invoke(camera);
        }

        public void ResetCaught()
        {
            if (!ExternalSimulation) IsCaught = false;
        }

        public void ApplyExternalCaught(bool caught)
        {
            if (ExternalSimulation) IsCaught = caught;
        }

        private void OnGUI()
        {
            if (!ShowLocalHud || !showDebugText || !IsCaught) return;
            // The style is built lazily inside OnGUI, where GUI.skin is available, and then
            // reused.
            if (label == null) label = new GUIStyle(GUI.skin.label) { fontSize = 24, fontStyle = FontStyle.BoldAndItalic,
                                                                     alignment = TextAnchor.MiddleCenter,
                                                                     normal = { textColor = ComicGui.Paper } };
            if (comicDisplayFont != null)
            {
                label.font = comicDisplayFont;
                label.fontStyle = FontStyle.Normal;
            }
            var previous = GUI.matrix;
            // Scaled against a 900-pixel-high screen and clamped: 1080 px gives 1.2.
            var scale = Mathf.Clamp(Screen.height / 900f, 0.65f, 1.6f);
            GUI.matrix = Matrix4x4.Scale(new Vector3(scale, scale, 1f));
            // Width is divided by the scale to centre the 180-wide panel in scaled coordinates.
            var rect = new Rect(Screen.width / scale / 2f - 90f, 24f, 180f, 48f);
            ComicGui.Panel(rect, ComicGui.Red, true);
            GUI.Label(rect, "CAUGHT!", label);
            // Restores the matrix so later GUI drawing is unaffected.
            GUI.matrix = previous;
        }
    }
}
