/*
 * Hides every renderer in the scene when the area wakes and later fades them back in, while
 * switching the area's doors and cameras to external simulation. Awake records each renderer's own
 * forceRenderingOff and forces it on. Reveal starts FadeIn, which assigns per-material copies,
 * drives a visibility value from 0 to 1 over the duration and then calls RestoreMaterials.
 * RestoreMaterials is the shared exit from Reveal, OnDisable and OnDestroy: it puts the original
 * material arrays back, returns each renderer to its recorded visibility and destroys the copies.
 * Bind and Unbind keep this side registered with one HeistSession at a time.
 */
using System.Collections;
using System.Collections.Generic;
using Quantum;
using UnityEngine;
using RaccoonHeist.Security;

namespace RaccoonHeist
{
    /// <summary>
    /// Presentation of one area. Its doors and cameras are driven externally, and the scene's renderers stay
    /// hidden until <see cref="Reveal"/> fades them in.
    /// </summary>
    [DisallowMultipleComponent]
    [DefaultExecutionOrder(-150)]
    public sealed class HeistArea : MonoBehaviour
    {
        [HideInInspector] public SwingDoor[] Doors = System.Array.Empty<SwingDoor>();
        [HideInInspector] public SecurityCameraSensor[] Cameras = System.Array.Empty<SecurityCameraSensor>();
        [HideInInspector] public int DoorOffset;
        [HideInInspector] public int CameraOffset;

        private HeistSession session;
        private Coroutine reveal;
        /// <summary>
        /// Holds one entry per renderer found in Awake. It is never cleared, so Reveal can run
        /// again later.
        /// </summary>
        private readonly List<RendererState> renderers = new List<RendererState>();
        /// <summary>
        /// Holds the copies made by the current fade. RestoreMaterials empties it after destroying
        /// them.
        /// </summary>
        private readonly List<FadingMaterial> materials = new List<FadingMaterial>();
        private static readonly int VisibilityId = Shader.PropertyToID("_AreaVisibility");

        private sealed class RendererState
        {
            public Renderer Renderer;
            public bool ForceOff;
            /// <summary>
            /// Holds the material array in place before the swap. It is null while the renderer
            /// shows its own materials.
            /// </summary>
            public Material[] Original;
        }

        private sealed class FadingMaterial
        {
            public Material Copy;
            /// <summary>
            /// A value of -1 means the fade sets the _AreaVisibility float. Otherwise this is the
            /// colour property whose alpha is scaled, and Color keeps the unscaled value.
            /// </summary>
            public int ColorProperty = -1;
            public Color Color;
        }

        private void Awake()
        {
            // With the flag set, each door's FixedUpdate skips its own Tick, so the leaf moves
            // only through ApplyExternalState.
            foreach (SwingDoor door in Doors)
            {
                if (door != null)
                {
                    door.ExternalSimulation = true;
                }
            }
            foreach (SecurityCameraSensor camera in Cameras)
            {
                if (camera != null)
                {
                    camera.ExternalSimulation = true;
                }
            }
            // Every renderer in the scene stays hidden, colliders untouched, until Reveal fades it in.
            foreach (GameObject root in gameObject.scene.GetRootGameObjects())
            {
                // The true argument includes inactive objects, and the walk covers every root of
                // the scene, not only this object's children.
                foreach (Renderer child in root.GetComponentsInChildren<Renderer>(true))
                {
                    // ForceOff keeps the renderer's own setting, so a renderer that was already
                    // forced off stays off after the reveal.
                    renderers.Add(new RendererState { Renderer = child, ForceOff = child.forceRenderingOff });
                    child.forceRenderingOff = true;
                }
            }
        }

        /// <summary>Fades the hidden renderers in through temporary copies of their materials.</summary>
        public void Reveal(float duration, Shader unlitFadeShader)
        {
            if (reveal != null)
            {
                StopCoroutine(reveal);
            }
            // Restoring first undoes a fade that is still running. It also unhides the renderers,
            // so a zero duration or an inactive component shows everything at once with no fade.
            RestoreMaterials();
            if (duration <= 0f || !isActiveAndEnabled)
            {
                return;
            }
            reveal = StartCoroutine(FadeIn(duration, unlitFadeShader));
        }

        private IEnumerator FadeIn(float duration, Shader unlitFadeShader)
        {
            // Keyed by source material, so a material shared by many renderers gets one copy and
            // one entry in materials.
            var copies = new Dictionary<Material, Material>();
            foreach (RendererState state in renderers)
            {
                if (state.Renderer == null)
                {
                    continue;
                }
                state.Original = state.Renderer.sharedMaterials;
                // The clone is what gets edited. Original stays untouched for RestoreMaterials.
                Material[] assigned = (Material[])state.Original.Clone();
                for (int index = 0; index < assigned.Length; index++)
                {
                    Material source = assigned[index];
                    if (source == null)
                    {
                        continue;
                    }
                    if (!copies.TryGetValue(source, out Material copy))
                    {
                        copy = new Material(source) { name = source.name + " (area fade)", hideFlags = HideFlags.DontSave };
                        var fading = new FadingMaterial { Copy = copy };
                        if (!source.HasProperty(VisibilityId))
                        {
                            string colorProperty = source.HasProperty("_BaseColor") ? "_BaseColor"
                                : source.HasProperty("_TintColor") ? "_TintColor"
                                : source.HasProperty("_Color") ? "_Color"
                                : null;
                            // A queue above GeometryLast (2500), such as 3000, fades by alpha when
                            // a colour property exists. _BaseColor is chosen before _TintColor,
                            // which is chosen before _Color.
                            if (source.renderQueue > (int)UnityEngine.Rendering.RenderQueue.GeometryLast && colorProperty != null)
                            {
                                fading.ColorProperty = Shader.PropertyToID(colorProperty);
                                fading.Color = source.GetColor(colorProperty);
                            }
                            else if (unlitFadeShader != null)
                            {
                                // Other materials without their own visibility property switch to the fade shader,
                                // keeping their texture and colour. Particle sources get additive blending, vertex
                                // colours, no depth write and two-sided display.
                                copy.shader = unlitFadeShader;
                                copy.SetTexture("_MainTex", source.mainTexture);
                                copy.SetTextureScale("_MainTex", source.mainTextureScale);
                                copy.SetTextureOffset("_MainTex", source.mainTextureOffset);
                                copy.SetColor("_Color", colorProperty != null ? source.GetColor(colorProperty) : Color.white);
                                // Particle materials are detected only by the shader name
                                // containing "Particles/".
                                bool particle = source.shader.name.Contains("Particles/");
                                copy.SetFloat("_UseVertexColor", particle ? 1f : 0f);
                                copy.SetFloat("_SrcBlend", particle ? (float)UnityEngine.Rendering.BlendMode.SrcAlpha : (float)UnityEngine.Rendering.BlendMode.One);
                                copy.SetFloat("_DstBlend", particle ? (float)UnityEngine.Rendering.BlendMode.One : (float)UnityEngine.Rendering.BlendMode.Zero);
                                copy.SetFloat("_ZWrite", particle ? 0f : 1f);
                                copy.SetFloat("_Cull", particle ? (float)UnityEngine.Rendering.CullMode.Off : (float)UnityEngine.Rendering.CullMode.Back);
                                // Keeping the source queue keeps the copy's draw order relative to
                                // other objects.
                                copy.renderQueue = source.renderQueue;
                            }
                        }
                        copies.Add(source, copy);
                        materials.Add(fading);
                    }
                    assigned[index] = copy;
                }
                state.Renderer.sharedMaterials = assigned;
            }
            // The copies start fully invisible before the renderers are unhidden, so the first
            // drawn frame shows nothing of them.
            SetVisibility(0f);
            foreach (RendererState state in renderers)
            {
                if (state.Renderer != null)
                {
                    state.Renderer.forceRenderingOff = state.ForceOff;
                }
            }
            for (float elapsed = 0f; elapsed < duration;)
            {
                yield return null;
                // Unscaled time keeps the fade running while timeScale is zero. With a duration of
                // 2, elapsed 0.5 gives t 0.25 and SmoothStep about 0.156, and elapsed 1 gives 0.5.
                // The last pass clamps to 1.
                elapsed += Time.unscaledDeltaTime;
                SetVisibility(Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(elapsed / duration)));
            }
            // The originals go back once the fade ends, so the copies exist only while it runs.
            RestoreMaterials();
            reveal = null;
        }

        private void SetVisibility(float value)
        {
            foreach (FadingMaterial fading in materials)
            {
                // Color alpha 0.8 at value 0.5 sets alpha 0.4. The stored Color never changes, so
                // each call scales from the original.
                if (fading.ColorProperty < 0)
                {
                    fading.Copy.SetFloat(VisibilityId, value);
                    continue;
                }
                Color color = fading.Color;
                color.a *= value;
                fading.Copy.SetColor(fading.ColorProperty, color);
            }
        }

        private void RestoreMaterials()
        {
            foreach (RendererState state in renderers)
            {
                if (state.Renderer == null)
                {
                    continue;
                }
                // Original is cleared after use, so repeated calls do not reassign old arrays, and
                // renderers that were never swapped keep their materials.
                if (state.Original != null)
                {
                    state.Renderer.sharedMaterials = state.Original;
                }
                state.Original = null;
                // This ends the Awake hiding for each renderer whether or not a fade ran.
                state.Renderer.forceRenderingOff = state.ForceOff;
            }
            foreach (FadingMaterial fading in materials)
            {
                if (fading.Copy != null)
                {
                    Destroy(fading.Copy);
                }
            }
            materials.Clear();
        }

        public void Bind(HeistSession owner)
        {
            // Binding the same session again does nothing. A different session first unbinds the
            // old one. owner must not be null, since its BindArea is called before the field is
            // set.
            if (session == owner)
            {
                return;
            }
            if (session != null)
            {
                Unbind();
            }
            owner.BindArea(this);
            session = owner;
        }

        public void Unbind()
        {
            if (session != null)
            {
                session.UnbindArea(this);
            }
            session = null;
        }

        private void OnDisable()
        {
            // Stopping the fade and restoring here leaves no copies assigned or alive while the
            // area is disabled. It also unhides the renderers.
            if (reveal != null)
            {
                StopCoroutine(reveal);
            }
            reveal = null;
            RestoreMaterials();
        }

        private void OnDestroy()
        {
            // Unbinding first lets the session drop this area. The restore then covers an object
            // destroyed in the middle of a fade.
            Unbind();
            RestoreMaterials();
        }
    }
}
