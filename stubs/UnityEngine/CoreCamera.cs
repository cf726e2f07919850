// Stand-in for the engine's Camera and AudioListener: projection math and the values set on them; nothing is drawn.
namespace UnityEngine
{
    using System;

    public sealed class Camera : Behaviour
    {
        Matrix4x4? customProjection;

        public float fieldOfView { get; set; } = 60f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        public bool orthographic { get; set; }
        public float orthographicSize { get; set; } = 5f;
        public int cullingMask { get; set; } = -1;
        public RenderTexture targetTexture { get; set; }
        public Rect rect { get; set; } = new(0f, 0f, 1f, 1f);
        public float aspectOverride { get; set; }

        public Rect pixelRect
        {
            get
            {
                float w = targetTexture != null ? targetTexture.width : Screen.width;
                float h = targetTexture != null ? targetTexture.height : Screen.height;
                var r = rect;
                return new Rect(r.x * w, r.y * h, r.width * w, r.height * h);
            }
        }

        public float aspect
        {
            get
            {
                if (aspectOverride > 0f)
                {
                    return aspectOverride;
                }

                var p = pixelRect;
                return p.height > 0f ? p.width / p.height : 1f;
            }
            // A set aspect is stored in aspectOverride, and setting zero or less returns to the
            // pixel-rect ratio. Unity instead keeps a set aspect until ResetAspect is called.
            set => aspectOverride = value;
        }

        public Matrix4x4 projectionMatrix
        {
            get => customProjection ?? (orthographic
                ? Matrix4x4.Ortho(-orthographicSize * aspect, orthographicSize * aspect, -orthographicSize, orthographicSize, nearClipPlane, farClipPlane)
                : Matrix4x4.Perspective(fieldOfView, aspect, nearClipPlane, farClipPlane));
            set => customProjection = value;
        }

        public void ResetProjectionMatrix() => customProjection = null;

        // Camera space looks down -Z, as the engine's view matrices do.
        public Matrix4x4 worldToCameraMatrix =>
            Matrix4x4.Scale(new Vector3(1f, 1f, -1f)) * Matrix4x4.TRS(transform.position, transform.rotation, Vector3.one).inverse;

        public Vector3 WorldToViewportPoint(Vector3 position)
        {
            var clip = projectionMatrix * (worldToCameraMatrix * new Vector4(position.x, position.y, position.z, 1f));
            var w = MathF.Abs(clip.w) < 1e-12f ? 1e-12f : clip.w;
            var depthAlong = Vector3.Dot(position - transform.position, transform.forward);
            return new Vector3(clip.x / w * 0.5f + 0.5f, clip.y / w * 0.5f + 0.5f, depthAlong);
        }

        public Vector3 ViewportToScreenPoint(Vector3 v)
        {
            var p = pixelRect;
            return new Vector3(p.x + v.x * p.width, p.y + v.y * p.height, v.z);
        }

        public Vector3 WorldToScreenPoint(Vector3 position) => ViewportToScreenPoint(WorldToViewportPoint(position));

        // The points on the near and far planes under a viewport point.
        void NearFar(Vector3 viewport, out Vector3 near, out Vector3 far)
        {
            var inv = (projectionMatrix * worldToCameraMatrix).inverse;
            var x = viewport.x * 2f - 1f;
            var y = viewport.y * 2f - 1f;
            near = inv.MultiplyPoint(new Vector3(x, y, -1f));
            far = inv.MultiplyPoint(new Vector3(x, y, 1f));
        }

        public Ray ViewportPointToRay(Vector3 viewport)
        {
            NearFar(viewport, out var near, out var far);
            return new Ray(near, far - near);
        }
    }

    public sealed class AudioListener : Behaviour
    {
    }
}
