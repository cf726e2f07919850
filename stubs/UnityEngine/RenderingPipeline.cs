// Stand-in for the engine's render pipeline, render settings and lights: they keep the values set on them, raise the per-camera render callbacks, and draw nothing.
namespace UnityEngine
{
    using System.Collections.Generic;
    using UnityEngine.Rendering;

    public enum FogMode { Linear = 1, ExponentialSquared = 3 }
    public enum LightType { Spot = 0, Point = 2 }

    public static class RenderSettings
    {
        public static bool fog { get; set; }
        public static FogMode fogMode { get; set; } = FogMode.ExponentialSquared;
        public static float fogStartDistance { get; set; }
        public static float fogEndDistance { get; set; } = 300f;
    }

    /// <summary>Baked light probe positions; nothing samples them, so tetrahedralizing has nothing to build.</summary>
    public sealed class LightProbes : Object
    {
        Vector3[] probePositions = System.Array.Empty<Vector3>();

        public int count => probePositions.Length;

        public static void TetrahedralizeAsync() { }
    }

    public static class LightmapSettings
    {
        public static LightProbes lightProbes { get; set; }
    }

    public sealed class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public float intensity { get; set; } = 1f;
    }

    public sealed class TrailRenderer : Renderer
    {
        readonly List<Vector3> points = new List<Vector3>();

        public bool emitting { get; set; } = true;

        public void Clear() => points.Clear();
    }

    public sealed class TextMesh : Component
    {
        public string text { get; set; } = "";
    }
}

namespace UnityEngine.Rendering
{
    using System;
    using System.Collections.Generic;

    public enum RenderQueue { GeometryLast = 2500 }
    public enum BlendMode { Zero, One, SrcAlpha = 5 }
    public enum CullMode { Off, Back = 2 }

    /// <summary>Handle passed to the render callbacks; there is no GPU command list behind it.</summary>
    public struct ScriptableRenderContext { }

    public abstract class RenderPipelineAsset : ScriptableObject { }

    public static class GraphicsSettings
    {
        public static RenderPipelineAsset defaultRenderPipeline { get; set; }

        /// <summary>No per-quality-level pipeline is kept, so the default one is current.</summary>
        public static RenderPipelineAsset currentRenderPipeline => defaultRenderPipeline;
    }

    /// <summary>Requests that name a texture to render into.</summary>
    internal interface IRenderTargetRequest
    {
        RenderTexture Destination { get; }
    }

    public static class RenderPipelineManager
    {
        public static event Action<ScriptableRenderContext, Camera> beginCameraRendering;
        public static event Action<ScriptableRenderContext, Camera> endCameraRendering;

        /// <summary>One camera's render: the begin callback, the clear of the target (nothing else is drawn), then the end callback.</summary>
        internal static void RenderCamera(Camera camera, RenderTexture target = null)
        {
            var context = new ScriptableRenderContext();
            beginCameraRendering?.Invoke(context, camera);
            target?.Clear(Color.black);
            endCameraRendering?.Invoke(context, camera);
        }

        /// <summary>The frame's render of every enabled camera; the player loop calls this after LateUpdate.</summary>
        internal static void RenderFrame()
        {
            foreach (Camera camera in UnityEngine.Object.FindObjectsByType<Camera>(FindObjectsSortMode.None))
                if (camera.isActiveAndEnabled) RenderCamera(camera);
        }
    }

    public abstract class RenderPipeline
    {
        public static void SubmitRenderRequest<RequestData>(Camera camera, RequestData data)
        {
            if (camera == null) throw new ArgumentNullException(nameof(camera));
            if (data is not IRenderTargetRequest request)
            {
                Debug.LogWarning("The render pipeline does not support the request " + typeof(RequestData).Name + ".");
                return;
            }
            RenderPipelineManager.RenderCamera(camera, request.Destination);
        }
    }
}

namespace UnityEngine.Rendering.Universal
{
    public sealed class UniversalRenderPipelineAsset : RenderPipelineAsset
    {
        int cascades = 4;

        public int shadowCascadeCount { get => cascades; set => cascades = Mathf.Clamp(value, 1, 4); }
        public float shadowDistance { get; set; } = 50f;
        public float cascade2Split { get; set; } = 0.25f;
        public Vector2 cascade3Split { get; set; } = new Vector2(0.1f, 0.3f);
        public Vector3 cascade4Split { get; set; } = new Vector3(0.067f, 0.2f, 0.467f);
    }

    public sealed class UniversalRenderPipeline : RenderPipeline
    {
        UniversalRenderPipeline() { }

        public class SingleCameraRequest : IRenderTargetRequest
        {
            public RenderTexture destination;

            RenderTexture IRenderTargetRequest.Destination => destination;
        }
    }
}
