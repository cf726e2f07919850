/*
 * Morphs a skinned renderer between its mesh at construction and an upright mesh. It does this
 * through a dynamic copy whose vertices, normals and bone weights are interpolated per vertex.
 * SetBlend swaps in the source meshes directly at 0 and 1. For values in between, it rebuilds the
 * copy only when the value has moved at least 0.025 since the last applied value. Dispose restores
 * the starting mesh and destroys the copy.
 */
using UnityEngine;

namespace RaccoonHeist
{
    /// <summary>Blends between existing skinned meshes; requires both meshes to share bones and vertex order.</summary>
    internal sealed class RaccoonUprightSkin
    {
        private readonly SkinnedMeshRenderer renderer;
        private readonly Mesh normal;
        private readonly Mesh upright;
        /// <summary>
        /// Work buffers are sized from the normal mesh; upright arrays are read at the same
        /// indices, so upright needs at least as many vertices.
        /// </summary>
        private readonly Vector3[] normalVertices, uprightVertices, normalNormals, uprightNormals, vertices, normals;
        private readonly BoneWeight[] normalWeights, uprightWeights, weights;
        /// <summary>
        /// Scratch shared by BlendWeights and Add: two four-bone weights give at most eight
        /// distinct influences.
        /// </summary>
        private readonly int[] indices = new int[8];
        private readonly float[] influences = new float[8];
        private Mesh transition;
        /// <summary>
        /// -1 lies outside the clamped range, so the first call is never skipped.
        /// </summary>
        private float applied = -1f;

        public RaccoonUprightSkin(SkinnedMeshRenderer renderer, Mesh upright)
        {
            this.renderer = renderer;
            normal = renderer.sharedMesh;
            this.upright = upright;
            normalVertices = normal.vertices;
            uprightVertices = upright.vertices;
            normalNormals = normal.normals;
            uprightNormals = upright.normals;
            normalWeights = normal.boneWeights;
            uprightWeights = upright.boneWeights;
            vertices = new Vector3[normal.vertexCount];
            normals = new Vector3[normal.vertexCount];
            weights = new BoneWeight[normal.vertexCount];
        }

        public void SetBlend(float value)
        {
            value = Mathf.Clamp01(value);
            if (Mathf.Approximately(applied, value)) return;
            if (value == 0f) { renderer.sharedMesh = normal; applied = 0f; return; }
            if (value == 1f) { renderer.sharedMesh = upright; applied = 1f; return; }
            // Example: with 0 applied, a request of 0.01 is ignored and the normal mesh stays on.
            if (Mathf.Abs(applied - value) < 0.025f) return;
            if (transition == null)
            {
                // The copy is made lazily from the normal mesh, so it keeps that mesh's triangles
                // and other data.
                transition = Object.Instantiate(normal);
                transition.name = "Raccoon upright transition";
                transition.MarkDynamic();
            }
            for (var i = 0; i < vertices.Length; i++)
            {
                vertices[i] = Vector3.LerpUnclamped(normalVertices[i], uprightVertices[i], value);
                normals[i] = Vector3.LerpUnclamped(normalNormals[i], uprightNormals[i], value).normalized;
                weights[i] = BlendWeights(normalWeights[i], uprightWeights[i], value);
            }
            transition.vertices = vertices;
            transition.normals = normals;
            transition.boneWeights = weights;
            // Bounds cover both shapes, so culling stays correct at any blend.
            var bounds = normal.bounds;
            bounds.Encapsulate(upright.bounds);
            transition.bounds = bounds;
            renderer.sharedMesh = transition;
            applied = value;
        }

        /// <summary>
        /// Merges both weight sets, scaled by 1 - t and t, then keeps the four largest and
        /// renormalizes them to sum to 1.
        /// </summary>
        private BoneWeight BlendWeights(BoneWeight a, BoneWeight b, float t)
        {
            var count = 0;
            Add(a.boneIndex0, a.weight0 * (1f - t), ref count);
            Add(a.boneIndex1, a.weight1 * (1f - t), ref count);
            Add(a.boneIndex2, a.weight2 * (1f - t), ref count);
            Add(a.boneIndex3, a.weight3 * (1f - t), ref count);
            Add(b.boneIndex0, b.weight0 * t, ref count);
            Add(b.boneIndex1, b.weight1 * t, ref count);
            Add(b.boneIndex2, b.weight2 * t, ref count);
            Add(b.boneIndex3, b.weight3 * t, ref count);
            for (var i = count; i < influences.Length; i++) { indices[i] = 0; influences[i] = 0f; }
            // A partial selection sort moves the four largest influences to the front.
            for (var i = 0; i < 4; i++)
                for (var j = i + 1; j < count; j++)
                    if (influences[j] > influences[i]) { (influences[i], influences[j]) = (influences[j], influences[i]); (indices[i], indices[j]) = (indices[j], indices[i]); }
            var total = influences[0] + influences[1] + influences[2] + influences[3];
            return new BoneWeight
            {
                boneIndex0 = indices[0], boneIndex1 = indices[1], boneIndex2 = indices[2], boneIndex3 = indices[3],
                weight0 = influences[0] / total, weight1 = influences[1] / total, weight2 = influences[2] / total, weight3 = influences[3] / total
            };
        }

        private void Add(int index, float weight, ref int count)
        {
            // Zero weights take no slot, and a repeated bone index adds to its existing influence.
            if (weight <= 0f) return;
            for (var i = 0; i < count; i++) if (indices[i] == index) { influences[i] += weight; return; }
            indices[count] = index;
            influences[count++] = weight;
        }

        /// <summary>
        /// Puts the starting mesh back before destroying the transition copy.
        /// </summary>
        public void Dispose()
        {
            if (renderer != null) renderer.sharedMesh = normal;
            if (transition != null) Object.Destroy(transition);
        }
    }
}
