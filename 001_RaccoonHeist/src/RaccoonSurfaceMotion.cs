using UnityEngine;

namespace RaccoonHeist
{
    /// <summary>
    /// Supplies the local motion of a moving solid.
    /// </summary>
    [DisallowMultipleComponent]
    [RequireComponent(typeof(Collider))]
    public sealed class RaccoonSurfaceMotion : MonoBehaviour
    {
        [SerializeField] private Vector3 localVelocity = new Vector3(0, 0, -.4f);
        [SerializeField] private ParticleSystem visualSteps;
        private ParticleSystem.Particle[] particles;
        private Bounds treadBounds;
        private int particleCount;
        private int sampledFrame = -1;

        private void Awake()
        {
            if (GetComponent<Collider>().isTrigger)
            {
                Debug.LogError("RaccoonSurfaceMotion requires a solid support collider.", this);
                enabled = false;
            }
            if (visualSteps == null) return;
            var renderer = visualSteps.GetComponent<ParticleSystemRenderer>();
            // Contacts are worked out in the particle system's local space, so world-space
            // particles or particles without a mesh cannot be used.
            if (visualSteps.main.simulationSpace != ParticleSystemSimulationSpace.Local ||
                renderer == null || renderer.mesh == null)
            {
                Debug.LogError("Surface tread contacts require local-space mesh particles.", this);
                visualSteps = null;
                return;
            }
            particles = new ParticleSystem.Particle[visualSteps.main.maxParticles];
            treadBounds = renderer.mesh.bounds;
        }

        /// <summary>
        /// Converts support-local velocity into a projection along the
        /// raccoon's grounding normal, so sloped moving supports do not
        /// acquire a separate vertical elevator velocity.
        /// </summary>
        public Vector3 GetVelocity(Vector3 supportNormal)
        {
            if (!isActiveAndEnabled) return Vector3.zero;
            // Only the horizontal part of the authored velocity is kept, so tilting the object
            // cannot add lift of its own.
            Vector3 world = Vector3.ProjectOnPlane(transform.TransformVector(localVelocity),
                                                   Vector3.up);
            // The height is chosen so the velocity lies in the support plane: the dot product with
            // the normal comes out zero. The .1 floor stops near-vertical normals from making it
            // very large.
            world.y = -Vector3.Dot(world, supportNormal) / Mathf.Max(.1f, supportNormal.y);
            return world;
        }

        /// <summary>
        /// Promotes a contact on a visual tread to its corresponding element
        /// of the moving solid. This lets the riding step reuse the ordinary
        /// undercarriage contact, clearance and pose logic without creating
        /// dozens of cyclical per-tread collision bodies.
        /// </summary>
        public bool TryGetTreadContact(Vector3 worldPoint, out Vector3 contact)
        {
            contact = worldPoint;
            if (!isActiveAndEnabled || visualSteps == null || particles == null)
                return false;
            // Particles are read at most once per frame, however many paws ask.
            if (sampledFrame != Time.frameCount)
            {
                particleCount = visualSteps.GetParticles(particles);
                sampledFrame = Time.frameCount;
            }
            Vector3 local = visualSteps.transform.InverseTransformPoint(worldPoint);
            float top = float.NegativeInfinity;
            for (int i = 0; i < particleCount; i++)
            {
                Vector3 c = particles[i].position;
                float size = particles[i].GetCurrentSize(visualSteps);
                // Each tread's box is the mesh bounds scaled by the particle's current size and
                // placed around its local position.
                Vector3 min = c + treadBounds.min * size;
                Vector3 max = c + treadBounds.max * size;
                if (local.x < min.x || local.x > max.x || local.z < min.z || local.z > max.z ||
                    Mathf.Abs(max.y - local.y) > .35f) continue;
                top = Mathf.Max(top, max.y);
            }
            // When no tread matches, the point is returned unchanged with false.
            if (float.IsNegativeInfinity(top)) return false;
            local.y = top;
            contact = visualSteps.transform.TransformPoint(local);
            return true;
        }
    }
}
