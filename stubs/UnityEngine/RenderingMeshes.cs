// Stand-in for the engine's meshes and renderers: they keep the values set on them, compute bounds from them, and draw nothing.
namespace UnityEngine
{
    using System;
    using System.Collections.Generic;
    using UnityEngine.Rendering;

    public struct BoneWeight
    {
        public int boneIndex0, boneIndex1, boneIndex2, boneIndex3;
        public float weight0, weight1, weight2, weight3;
    }

    public sealed class Mesh : Object
    {
        Vector3[] vertexArray = Array.Empty<Vector3>();
        Vector3[] normalArray = Array.Empty<Vector3>();
        BoneWeight[] weightArray = Array.Empty<BoneWeight>();
        List<int[]> submeshes = new List<int[]> { Array.Empty<int>() };

        // Arrays are copied in and out, as the engine does, so callers never share the mesh's storage.
        static T[] Copy<T>(T[] source) => source == null ? Array.Empty<T>() : (T[])source.Clone();

        public int vertexCount => vertexArray.Length;

        /// <summary>Assigning vertices recomputes the bounds.</summary>
        public Vector3[] vertices { get => Copy(vertexArray); set { vertexArray = Copy(value); RecalculateBounds(); } }
        public Vector3[] normals { get => Copy(normalArray); set => normalArray = Copy(value); }
        public BoneWeight[] boneWeights { get => Copy(weightArray); set => weightArray = Copy(value); }
        public Bounds bounds { get; set; }

        public int subMeshCount
        {
            get => submeshes.Count;
            set
            {
                var resized = new List<int[]>();
                for (int i = 0; i < Math.Max(0, value); i++) resized.Add(i < submeshes.Count ? submeshes[i] : Array.Empty<int>());
                submeshes = resized;
            }
        }

        /// <summary>All submeshes' indices in order; assigning makes a single submesh.</summary>
        public int[] triangles
        {
            get
            {
                var all = new List<int>();
                foreach (int[] indices in submeshes) all.AddRange(indices);
                return all.ToArray();
            }
            set
            {
                subMeshCount = 1;
                SetTriangles(value ?? Array.Empty<int>(), 0);
            }
        }

        public void SetTriangles(int[] triangles, int submesh)
        {
            // An out-of-range submesh, an index count that is not a multiple of 3 or an index past
            // the vertex count throws here, where Unity logs an error and leaves the triangles
            // unchanged; Unity's SetTriangles and triangles setter also recalculate bounds by
            // default, while here only assigning vertices or calling RecalculateBounds does.
            if (submesh < 0 || submesh >= submeshes.Count) throw new IndexOutOfRangeException("Submesh index " + submesh + " is out of range.");
            if (triangles.Length % 3 != 0) throw new ArgumentException("Triangle index count must be a multiple of 3.");
            foreach (int index in triangles)
                if (index < 0 || index >= vertexArray.Length)
                    throw new ArgumentException("Triangle index " + index + " is out of bounds for " + vertexArray.Length + " vertices.");
            // A fresh list, so a cloned mesh never shares index storage with its source.
            submeshes = new List<int[]>(submeshes) { [submesh] = Copy(triangles) };
        }

        public void RecalculateBounds()
        {
            if (vertexArray.Length == 0)
            {
                bounds = default;
                return;
            }
            var result = new Bounds(vertexArray[0], Vector3.zero);
            for (int i = 1; i < vertexArray.Length; i++) result.Encapsulate(vertexArray[i]);
            bounds = result;
        }

        /// <summary>Only a GPU upload hint; nothing is uploaded here.</summary>
        public void MarkDynamic() { }
    }

    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    /// <summary>Base of everything that would draw: materials, per-renderer properties and bounds.</summary>
    public class Renderer : Component
    {
        Material[] materialArray = Array.Empty<Material>();
        PropertySheet block = new PropertySheet();
        Bounds? localOverride;

        public bool enabled { get; set; } = true;
        public bool forceRenderingOff { get; set; }
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
        public LightProbeUsage lightProbeUsage { get; set; } = LightProbeUsage.BlendProbes;
        public ReflectionProbeUsage reflectionProbeUsage { get; set; } = ReflectionProbeUsage.BlendProbes;

        public Material[] sharedMaterials
        {
            get => (Material[])materialArray.Clone();
            set => materialArray = value == null ? Array.Empty<Material>() : (Material[])value.Clone();
        }

        public Material sharedMaterial
        {
            get => materialArray.Length > 0 ? materialArray[0] : null;
            set
            {
                if (materialArray.Length == 0) materialArray = new Material[1];
                materialArray[0] = value;
            }
        }

        public void GetPropertyBlock(MaterialPropertyBlock properties) => properties.sheet.CopyFrom(block);

        public void SetPropertyBlock(MaterialPropertyBlock properties)
        {
            // Replaced rather than edited, so a cloned renderer keeps its own values.
            var values = new PropertySheet();
            if (properties != null) values.CopyFrom(properties.sheet);
            block = values;
        }

        /// <summary>Space the local bounds live in; skinned renderers use their root bone.</summary>
        internal virtual Transform BoundsSpace => transform;
        internal virtual Bounds ContentBounds => new Bounds(Vector3.zero, Vector3.zero);

        public Bounds localBounds { get => localOverride ?? ContentBounds; set => localOverride = value; }

        /// <summary>World-space box around the eight corners of the local bounds.</summary>
        public Bounds bounds
        {
            get
            {
                Bounds local = localBounds;
                Matrix4x4 toWorld = BoundsSpace.localToWorldMatrix;
                Bounds world = default;
                for (int i = 0; i < 8; i++)
                {
                    Vector3 corner = local.center + Vector3.Scale(local.extents,
                        new Vector3((i & 1) == 0 ? -1f : 1f, (i & 2) == 0 ? -1f : 1f, (i & 4) == 0 ? -1f : 1f));
                    Vector3 point = toWorld.MultiplyPoint3x4(corner);
                    if (i == 0) world = new Bounds(point, Vector3.zero);
                    else world.Encapsulate(point);
                }
                return world;
            }
        }
    }

    public sealed class MeshRenderer : Renderer
    {
        internal override Bounds ContentBounds
        {
            get
            {
                var filter = GetComponent<MeshFilter>();
                return filter != null && filter.sharedMesh != null ? filter.sharedMesh.bounds : base.ContentBounds;
            }
        }
    }

    public sealed class SkinnedMeshRenderer : Renderer
    {
        Transform[] boneArray = Array.Empty<Transform>();

        public Mesh sharedMesh { get; set; }
        public Transform rootBone { get; set; }

        public Transform[] bones
        {
            get => (Transform[])boneArray.Clone();
            set => boneArray = value == null ? Array.Empty<Transform>() : (Transform[])value.Clone();
        }

        internal override Transform BoundsSpace => rootBone != null ? rootBone : transform;
        internal override Bounds ContentBounds => sharedMesh != null ? sharedMesh.bounds : base.ContentBounds;
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On }
    public enum LightProbeUsage { Off, BlendProbes }
    public enum ReflectionProbeUsage { Off, BlendProbes }
}
