/*
 * Draws a security camera's vision cone as a projected volume clipped by nearby geometry. Every
 * LateUpdate, including in edit mode, Refresh reads the sitting sensor's settings and hides the
 * preview when vision is off or has no material. Otherwise it lazily builds a hidden cube renderer
 * scaled to the sensor's range and rebuilds the 64x64 direction grid only when the view shape
 * changes. It casts all 4096 directions at most about 15 times a second unless forced, moved or
 * turned, and writes the hits into a float texture. It then passes the shape, the pose matrices
 * and that texture to the material through a property block. OnDisable destroys the generated
 * objects, and the next Refresh recreates them.
 */
using Quantum;
using UnityEngine;
using UnityEngine.Rendering;

namespace RaccoonHeist.Security
{
    /// <summary>Captures the actual nearby geometry in a low-resolution directional atlas for the projection.</summary>
    [ExecuteAlways, DisallowMultipleComponent, DefaultExecutionOrder(200)]
    public sealed class SecurityVisionMesh : MonoBehaviour
    {
        const int Resolution = 64;
        static readonly int ColorId = Shader.PropertyToID("_VisionColor"), ShapeId = Shader.PropertyToID("_VisionShape");
        static readonly int LimitsId = Shader.PropertyToID("_VisionLimits"), CoverShapeId = Shader.PropertyToID("_CoverShape");
        static readonly int WorldToVisionId = Shader.PropertyToID("_WorldToVision"), WorldToCoverId = Shader.PropertyToID("_WorldToCover");
        static readonly int CoverId = Shader.PropertyToID("_Cover");
        readonly Color[] samples = new Color[Resolution * Resolution];
        readonly Vector3[] directions = new Vector3[Resolution * Resolution];
        SecurityCameraSensor sensor;
        Mesh mesh;
        Texture2D cover;
        GameObject display;
        MeshRenderer meshRenderer;
        MaterialPropertyBlock properties;
        double nextUpdate;
        Vector3 sampledOrigin;
        Vector4 cachedShape;
        Vector2 coverAngles;
        Quaternion sampledRotation;
        Matrix4x4 worldToCover;
        bool blocked;

        void OnEnable()
        {
            sensor = GetComponent<SecurityCameraSensor>();
            // Resetting the timer makes the first Refresh after enabling sample immediately.
            nextUpdate = 0.0;
        }

        void LateUpdate() => Refresh(false);

        public void Refresh(bool force)
        {
            if (sensor == null) sensor = GetComponent<SecurityCameraSensor>();
            if (sensor == null || !sensor.ShowVision || sensor.VisionMaterial == null)
            {
                if (display != null) display.SetActive(false);
                return;
            }
            if (display == null) CreateDisplay();
            sensor.ApplyPose();

            // Packs half the horizontal field of view, half the vertical field of view (both in
            // radians), the range and the tilt in radians. For example, a 90 degree horizontal
            // field of view gives x = 0.785.
            var shape = new Vector4(sensor.HorizontalFov * Mathf.Deg2Rad * 0.5f, sensor.VerticalFov * Mathf.Deg2Rad * 0.5f, sensor.Range, sensor.Tilt * Mathf.Deg2Rad);
            bool shapeChanged = shape != cachedShape;
            if (shapeChanged) CacheDirections(shape);
            var origin = sensor.Origin;
            var rotation = sensor.CoverageRotation;
            display.transform.position = origin;
            display.transform.localScale = Vector3.one * sensor.Range;
            double now = Time.realtimeSinceStartupAsDouble;
            // Sampling is also triggered by a move larger than 0.05 units (0.0025 is that distance
            // squared) or a turn larger than 2 degrees. Otherwise the interval caps sampling at
            // about 66.7 ms.
            if (force || shapeChanged || now >= nextUpdate || (origin - sampledOrigin).sqrMagnitude > 0.0025f || Quaternion.Angle(rotation, sampledRotation) > 2f)
            {
                SampleCover(origin, rotation);
                nextUpdate = now + 1.0 / 15.0;
            }
            // blocked comes from the most recent sample, so a lens that becomes clear stays hidden
            // until the next sample runs.
            display.SetActive(!blocked);

            meshRenderer.sharedMaterial = sensor.VisionMaterial;
            properties.SetColor(ColorId, sensor.VisionColor);
            // The w component is one texel, 1/64, of the cover atlas.
            properties.SetVector(ShapeId, new Vector4(shape.x, shape.y, shape.z, 1.0f / Resolution));
            properties.SetVector(LimitsId, new Vector4(shape.w, sensor.VisionDistance, 0.0f, 0.0f));
            properties.SetVector(CoverShapeId, new Vector4(coverAngles.x, coverAngles.y, 0.0f, 0.0f));
            properties.SetMatrix(WorldToVisionId, Matrix4x4.TRS(origin, rotation, Vector3.one).inverse);
            // The cover matrix uses the pose at sampling time, while the vision matrix uses the
            // current pose, so the two may differ between samples.
            properties.SetMatrix(WorldToCoverId, worldToCover);
            properties.SetTexture(CoverId, cover);
            meshRenderer.SetPropertyBlock(properties);
        }

        void CreateDisplay()
        {
            mesh = CreateBoundsMesh();
            // A linear float format with point filtering keeps signed normals and distances
            // unquantized and unblended between directions.
            cover = new Texture2D(Resolution, Resolution, TextureFormat.RGBAFloat, false, true)
            { name = "Security cover (transient)", hideFlags = HideFlags.HideAndDontSave, filterMode = FilterMode.Point, wrapMode = TextureWrapMode.Clamp };
            // Layer 2 is Unity's built-in Ignore Raycast layer.
            display = new GameObject("Security vision (preview)") { hideFlags = HideFlags.HideAndDontSave, layer = 2 };
            display.AddComponent<MeshFilter>().sharedMesh = mesh;
            meshRenderer = display.AddComponent<MeshRenderer>();
            meshRenderer.shadowCastingMode = ShadowCastingMode.Off;
            meshRenderer.receiveShadows = false;
            meshRenderer.lightProbeUsage = LightProbeUsage.Off;
            meshRenderer.reflectionProbeUsage = ReflectionProbeUsage.Off;
            properties = new MaterialPropertyBlock();
            // Zeroing the cached shape makes the next Refresh rebuild the direction grid.
            cachedShape = Vector4.zero;
        }

        /// <summary>
        /// Builds a cube with corners at plus and minus 1 on each axis. It has 24 unshared
        /// vertices, four per face. Scaled by range, it encloses the whole sphere of vision around
        /// the origin.
        /// </summary>
        static Mesh CreateBoundsMesh()
        {
            Vector3[] axes = { Vector3.right, Vector3.left, Vector3.up, Vector3.down, Vector3.forward, Vector3.back };
            var vertices = new Vector3[24]; var triangles = new int[36];
            for (int face = 0; face < 6; face++)
            {
                // Up and down faces take forward as their helper vector, because crossing up with
                // a vertical axis would give a zero vector.
                Vector3 axis = axes[face], across = Vector3.Cross(Mathf.Abs(axis.y) > 0.5f ? Vector3.forward : Vector3.up, axis).normalized, through = Vector3.Cross(axis, across);
                int v = face * 4, t = face * 6;
                vertices[v] = axis - across - through; vertices[v + 1] = axis + across - through; vertices[v + 2] = axis + across + through; vertices[v + 3] = axis - across + through;
                triangles[t] = v; triangles[t + 1] = v + 1; triangles[t + 2] = v + 2; triangles[t + 3] = v; triangles[t + 4] = v + 2; triangles[t + 5] = v + 3;
            }
            var boundsMesh = new Mesh { name = "Security projection bounds", hideFlags = HideFlags.HideAndDontSave, vertices = vertices, triangles = triangles };
            boundsMesh.RecalculateBounds(); return boundsMesh;
        }

        void CacheDirections(Vector4 shape)
        {
            cachedShape = shape;
            // Widens the horizontal coverage by 12 percent and extends the top pitch to the half
            // vertical field of view minus tilt, plus 0.12 rad, capped at straight up.
            coverAngles = new Vector2(shape.x * 1.12f, Mathf.Min(Mathf.PI * 0.5f, -shape.w + shape.y + 0.12f));
            for (int y = 0; y < Resolution; y++) for (int x = 0; x < Resolution; x++)
            {
                // Samples are taken at texel centres. For example, with half width 0.5, column 63
                // gives 0.984 x 0.56 = 0.551 rad of yaw.
                float yaw = ((x + 0.5f) / Resolution * 2.0f - 1.0f) * coverAngles.x;
                // Rows run from straight down at -pi/2 to the top limit, so the floor below the
                // camera is always covered.
                float pitch = Mathf.Lerp(-Mathf.PI * 0.5f, coverAngles.y, (y + 0.5f) / Resolution), flat = Mathf.Cos(pitch);
                directions[y * Resolution + x] = new Vector3(Mathf.Sin(yaw) * flat, Mathf.Sin(pitch), Mathf.Cos(yaw) * flat);
            }
        }

        void SampleCover(Vector3 origin, Quaternion rotation)
        {
            sampledOrigin = origin; sampledRotation = rotation; worldToCover = Matrix4x4.TRS(origin, rotation, Vector3.one).inverse;
            // The pose is recorded even when the lens is blocked, but the casts and the texture
            // upload are skipped.
            blocked = sensor.IsLensBlocked(); if (blocked) return;
            for (int i = 0; i < directions.Length; i++)
            {
                var direction = directions[i];
                if (sensor.Cast(rotation * direction, sensor.Range, out var hit))
                {
                    // The normal is stored in sensor space. Alpha is the dot product of that
                    // normal with the local hit point, which gives the hit plane's offset from the
                    // origin. A miss writes all zeros.
                    var n = Quaternion.Inverse(rotation) * hit.normal; samples[i] = new Color(n.x, n.y, n.z, Vector3.Dot(n, direction * hit.distance));
                }
                else samples[i] = Color.clear;
            }
            // Raw floats are uploaded without mipmaps, and the texture stays readable so it can be
            // written again.
            cover.SetPixelData(samples, 0); cover.Apply(false, false);
        }

        void OnDisable()
        {
            Release(display); Release(mesh); Release(cover);
            // Nulling these fields makes the next Refresh see display == null and rebuild
            // everything.
            display = null; mesh = null; cover = null;
        }

        static void Release(Object value)
        {
            if (value == null) return;
            // Destroy is used in play mode and DestroyImmediate in edit mode, because deferred
            // destruction is not available outside play mode.
            if (Application.isPlaying) Destroy(value); else DestroyImmediate(value);
        }
    }
}
