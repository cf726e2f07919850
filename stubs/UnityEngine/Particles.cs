// Stand-in for the engine's particle systems: modules keep the values set on them, particles are only those set on the system, and nothing is simulated or drawn.
namespace UnityEngine
{
    using System;

    public enum ParticleSystemSimulationSpace { Local }

    public struct MinMaxCurve
    {
        public float constant;

        public MinMaxCurve(float constant) => this.constant = constant;

        public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);
    }

    public sealed class ParticleSystem : Component
    {
        public struct Particle
        {
            public Vector3 position;
            public float startSize;

            /// <summary>No size-over-lifetime module is kept, so the current size is the start size.</summary>
            public float GetCurrentSize(ParticleSystem system) => startSize;
        }

        // Modules are views onto the system, so edits through a copied module reach it.
        public struct MainModule
        {
            readonly ParticleSystem system;

            internal MainModule(ParticleSystem system) => this.system = system;

            public ParticleSystemSimulationSpace simulationSpace { get => system.space; set => system.space = value; }
            public int maxParticles { get => system.capacity; set => system.capacity = Math.Max(0, value); }
        }

        public struct EmissionModule
        {
            readonly ParticleSystem system;

            internal EmissionModule(ParticleSystem system) => this.system = system;

            public MinMaxCurve rateOverTime { get => system.rateOverTime; set => system.rateOverTime = value; }
        }

        ParticleSystemSimulationSpace space;
        int capacity = 1000;
        MinMaxCurve rateOverTime = 10f;
        Particle[] alive = Array.Empty<Particle>();

        public MainModule main => new MainModule(this);
        public EmissionModule emission => new EmissionModule(this);

        /// <summary>Copies the live particles into the array and returns how many were copied.</summary>
        public int GetParticles(Particle[] particles)
        {
            int count = Math.Min(particles.Length, alive.Length);
            Array.Copy(alive, particles, count);
            return count;
        }

        internal Particle[] Alive => alive;
    }

    public sealed class ParticleSystemRenderer : Renderer
    {
        public Mesh mesh { get; set; }

        /// <summary>Box around the live particles, each a cube of its size (or the mesh bounds scaled by it).</summary>
        internal override Bounds ContentBounds
        {
            get
            {
                var system = GetComponent<ParticleSystem>();
                if (system == null || system.Alive.Length == 0) return base.ContentBounds;
                Bounds shape = mesh != null ? mesh.bounds : new Bounds(Vector3.zero, Vector3.one);
                Bounds result = default;
                for (int i = 0; i < system.Alive.Length; i++)
                {
                    float size = system.Alive[i].startSize;
                    Vector3 min = system.Alive[i].position + shape.min * size, max = system.Alive[i].position + shape.max * size;
                    if (i == 0) result.SetMinMax(min, max);
                    else
                    {
                        result.Encapsulate(min);
                        result.Encapsulate(max);
                    }
                }
                return result;
            }
        }
    }
}
